/*
 * Backs up and restores a SQL database plus optional file storage through one zip archive.
 * DoBackup exports the database with sqlpackage into a fixed temp folder, lets the IStorageBackup
 * copy storage into that same folder, then zips the folder. DoRestore unzips into it, empties and
 * re-imports the database, and hands the remaining files to the storage restore. Both runs keep
 * their progress sink and temp folder in fields, so Initialize must run before any step that uses
 * the folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using Ionic.Zip;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using SqlExecutor;

namespace DorreRia.Backuplib
{
    /// <summary>
    /// Progress sink for one run: Backup sets a status per stage, logs detail lines including
    /// sqlpackage output, calls IncProgress three times on success, and finishes with either Done
    /// or Failure.
    /// </summary>
    public interface IProgress
    {
        void IncProgress();
        void SetStatusText(string txt);
        void Log(string txt);
        void Done();
        void Failure(string txt);
        void CloseLog();
    }

    public class Backup
    {
        public String DBConnectionString { get; set; }
        /// <summary>
        /// Optional; when null only the database is handled, yet IncProgress is still called for
        /// the storage step, so a successful run counts three steps.
        /// </summary>
        public IStorageBackup StorageBackup { get; set; }

        protected IProgress progress;
        protected String tempfolder;

        /// <summary>
        /// The finally block removes the temp folder before either return, so Done comes after
        /// cleanup and only on success. On failure the partial zip is deleted, errors from that
        /// deletion are swallowed, and Failure receives the original message.
        /// </summary>
        public bool DoBackup(String destinationfile, IProgress progress)
        {
            this.progress = progress;
            try
            {
                progress.SetStatusText("Initializing backup");
                Initialize();
                progress.SetStatusText("Creating backup of database");
                // Order matters here: storage is copied into the folder that already holds
                // backup.bacpac, and the zip step then packs everything in it.
                BackupDatabase(Path.Combine(tempfolder, "backup.bacpac"));
                progress.IncProgress();
                if (StorageBackup != null)
                {
                    progress.SetStatusText("Creating backup of storage");
                    progress.Log("Copying storage files");
                    StorageBackup.BackupStorage(tempfolder);
                }
                progress.IncProgress();
                progress.SetStatusText("Ziping backup");
                progress.Log("Ziping files");
                ZipIt(destinationfile);
                progress.IncProgress();
                progress.SetStatusText("Done");
            }
            catch (Exception e)
            {
                try
                {
                    File.Delete(destinationfile);
                }
                catch
                {
                }
                progress.Failure(e.Message);
                return false;
            }
            finally
            {
                try
                {
                    // Cleanup errors are ignored so they do not replace the result; the folder
                    // name is fixed, so leftovers would be picked up by the next run.
                    Backup.DeleteDir(tempfolder);
                }
                catch
                {
                }
            }

            progress.Done();
            return true;
        }

        public bool DoRestore(String sourcefile, IProgress progress)
        {
            this.progress = progress;
            try
            {
                progress.SetStatusText("Initializing backup");
                Initialize();
                progress.SetStatusText("Unzipping backup");
                UnZipIt(sourcefile);
                progress.IncProgress();
                progress.SetStatusText("Restoring database");
                RestoreDatabase(Path.Combine(tempfolder, "backup.bacpac"));
                // The bacpac is removed before the storage restore because RestoreStorage gets the
                // whole temp folder; a local restore would otherwise copy the bacpac into the
                // storage folder.
                File.Delete(Path.Combine(tempfolder, "backup.bacpac"));
                progress.IncProgress();
                if (StorageBackup != null)
                {
                    progress.SetStatusText("Restoring storage");
                    StorageBackup.RestoreStorage(tempfolder);
                }
                progress.IncProgress();
            }
            catch (Exception e)
            {
                progress.Failure(e.Message);
                return false;
            }
            finally
            {
                try
                {
                    Backup.DeleteDir(tempfolder);
                }
                catch
                {
                }
            }

            progress.Done();
            return true;
        }

        /// <summary>
        /// This is a fixed folder under the user temp path. CreateDirectory keeps an existing
        /// folder and its contents, so the folder relies on each run deleting it afterwards.
        /// </summary>
        protected void Initialize()
        {
            tempfolder = Path.GetTempPath();
            tempfolder = Path.Combine(tempfolder, "_mbbackup_");
            Directory.CreateDirectory(tempfolder);            
        }

        protected String GetProcessDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Runs sqlpackage.exe from the sqlpackage subfolder of the application directory; a
        /// non-zero exit code and a missing output file both count as failure.
        /// </summary>
        protected void BackupDatabase(String dest)
        {
            var dacpath = GetProcessDir() ;

            var args = String.Format("/a:Export /scs:{0} /tf:{1}",
                QuoteArgument(DBConnectionString), QuoteArgument(dest));

            var ret = ShellExecuteWait(Path.Combine(dacpath, "sqlpackage", "sqlpackage.exe"), args);

            if (ret != 0)
                throw new Exception("Failed making database backup");

            if (!File.Exists(dest))
                throw new Exception("Failed making database backup");
        }

        protected void RestoreDatabase(String source)
        {
            // Checked before EmptyDatabase so that a missing bacpac fails while the current
            // database is still intact.
            if (!File.Exists(source))
                throw new Exception("database backup does not exist");
            EmptyDatabase();
            var dacpath = GetProcessDir();
            var args = String.Format("/a:Import /tcs:{0} /sf:{1}",
                QuoteArgument(DBConnectionString), QuoteArgument(source));

            var ret = ShellExecuteWait(Path.Combine(dacpath, "sqlpackage", "sqlpackage.exe"), args);

            if (ret != 0)
                throw new Exception("Failed restoring database backup");
        }

        /// <summary>
        /// Quotes one argument by Windows command-line parsing rules: backslashes are literal
        /// unless a quote follows, so n backslashes before a quote become 2n+1 and a trailing run
        /// becomes 2n before the closing quote. Example: C:\dir\ becomes "C:\dir\\" and a\"b
        /// becomes "a\\\"b". Null yields an empty quoted argument.
        /// </summary>
        protected static String QuoteArgument(String value)
        {
            var sb = new StringBuilder("\"");
            if (value != null)
            {
                var backslashes = 0;
                foreach (var c in value)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    if (c == '"')
                        sb.Append('\\', backslashes * 2 + 1);
                    else
                        sb.Append('\\', backslashes);
                    sb.Append(c);
                    backslashes = 0;
                }
                sb.Append('\\', backslashes * 2);
            }
            sb.Append('"');
            return sb.ToString();
        }

        protected void EmptyDatabase()
        {
            using (var conn = new SqlConnection(DBConnectionString))
            {
                conn.Open();

                var modulepath = GetProcessDir();
 
                // GetSchema("Tables") gives one row per base table or view, with TABLE_SCHEMA,
                // TABLE_NAME and TABLE_TYPE; with no rows the constraint script is skipped.
                var schema = conn.GetSchema("Tables");
                if (schema.Rows.Count > 0)
                {
                    // first drop the constraints
                    SqlExecutor.SqlExecutor.ExecuteSQLFile(conn, Path.Combine(modulepath, "sql", "dropallconstraints.sql"));
                    // now drop the tables
                    foreach (DataRow rw in schema.Rows)
                    {
                        var name = (String)rw["TABLE_NAME"];
                        var schemaname = (String)rw["TABLE_SCHEMA"];
                        // Names are bracket-quoted with ] doubled, so table a]b in schema dbo
                        // gives DROP TABLE [dbo].[a]]b]. Rows of type VIEW get DROP VIEW instead.
                        var sqlCmd = String.Format("DROP {0} [{1}].[{2}]", (String)rw["TABLE_TYPE"] == "VIEW" ? "VIEW" : "TABLE",
                            schemaname.Replace("]", "]]"), name.Replace("]", "]]"));
                        SqlExecutor.SqlExecutor.ExecuteSqlCmd(conn, sqlCmd);
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// The old destination is deleted so Save writes a fresh archive. AddDirectory puts the
        /// temp folder's contents at the archive root, the layout UnZipIt extracts back into the
        /// same folder.
        /// </summary>
        protected void ZipIt(String destinationfile)
        {
            if (File.Exists(destinationfile))
                File.Delete(destinationfile);
            
            using (var zip = new ZipFile())
            {
                zip.StatusMessageTextWriter = Console.Out;
                zip.AddDirectory(tempfolder);
                zip.Save(destinationfile);
            }
        }

        protected void UnZipIt(String sourcefile)
        {
            var zro = new ReadOptions { StatusMessageWriter = Console.Out };
            using (ZipFile zip = ZipFile.Read(sourcefile, zro))
            {
                // Every entry is resolved against the temp folder plus a trailing separator before
                // anything is extracted. An entry like ../x resolves outside and aborts the
                // restore, and the separator stops a sibling such as _mbbackup_x from passing the
                // prefix test.
                var basepath = Path.GetFullPath(tempfolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ZipEntry entry in zip)
                {
                    var target = Path.GetFullPath(Path.Combine(basepath, entry.FileName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(basepath, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid entry in backup: " + entry.FileName);
                }
                zip.ExtractAll(tempfolder);
            }
        }

        /// <summary>
        /// Deletes depth-first, with subfolders always removed. With deletemaindir false the top
        /// folder is only emptied, which LocalStorageBackup uses for its live storage folder.
        /// </summary>
        public static void DeleteDir(String path, bool deletemaindir = true)
        {
            var dir = new DirectoryInfo(path);
            foreach (var subdir in dir.GetDirectories())
            {
                DeleteDir(subdir.FullName);
            }
            foreach (var file in dir.GetFiles())
            {
                File.Delete(file.FullName);
            }
            if (deletemaindir)
                Directory.Delete(path);
        }

        /// <summary>
        /// Both output streams are read asynchronously and every line goes to the progress log, so
        /// the child cannot stall on a full pipe. The parameterless WaitForExit also waits for
        /// those readers to finish, and the exit code is read before Close.
        /// </summary>
        protected int ShellExecuteWait(String exe, String arguments)
        {
            var startinfo = new ProcessStartInfo
            {
                FileName = exe,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process process = new Process();
            process.StartInfo = startinfo;
            process.OutputDataReceived += ShellOutputDataReceived;
            process.ErrorDataReceived += ShellOutputDataReceived;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            var exitcode = process.ExitCode;
            process.Close();
            return exitcode;
        }

        void ShellOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            progress.Log(e.Data);
        }
    }
}
