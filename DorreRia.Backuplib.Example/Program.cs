// The backup library's example: the caller's part, with progress written to the console.
//   Example backup|restore <web.config> <zip> <storage folder>
//   Example backup|restore <web.config> <zip> azure <account> <key>
//   Example sql <web.config> <script>
using System;
using System.Data.SqlClient;

namespace DorreRia.Backuplib.Example
{
    /// <summary>
    /// Sends the library's status, log and done messages to standard output and failures to
    /// standard error; IncProgress and CloseLog do nothing, so no running count is shown.
    /// </summary>
    class ConsoleProgress : IProgress
    {
        public void IncProgress() { }
        public void SetStatusText(string txt) { Console.WriteLine("== " + txt); }
        public void Log(string txt) { Console.WriteLine(txt); }
        public void Done() { Console.WriteLine("Done"); }
        public void Failure(string txt) { Console.Error.WriteLine("Failure: " + txt); }
        public void CloseLog() { }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // Every mode needs a mode word, a web.config path and one more path; exit code 2 marks
            // wrong usage, 1 a backup or restore that reported failure.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example backup|restore <web.config> <zip> <storage folder>\n       Example backup|restore <web.config> <zip> azure <account> <key>\n       Example sql <web.config> <script>");
                return 2;
            }
            var connectionString = new WebConfig(args[1]).GetDBConnectionString();
            if (args[0] == "sql")
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    SqlExecutor.SqlExecutor.ExecuteSQLFile(conn, args[2]);
                }
                return 0;
            }
            var progress = new ConsoleProgress();
            var backup = new Backup { DBConnectionString = connectionString };
            // Azure is chosen only when all six arguments are present and the fourth is azure;
            // otherwise any fourth argument is taken as a local storage folder, and with just
            // three arguments StorageBackup is left unset.
            if (args.Length > 5 && args[3] == "azure")
                backup.StorageBackup = new AzureStorageBackup(args[4], args[5], progress);
            else if (args.Length > 3)
                backup.StorageBackup = new LocalStorageBackup(args[3], progress);
            // Any first word other than restore runs a backup, since sql has already returned
            // above.
            var ok = args[0] == "restore" ? backup.DoRestore(args[2], progress) : backup.DoBackup(args[2], progress);
            return ok ? 0 : 1;
        }
    }
}
