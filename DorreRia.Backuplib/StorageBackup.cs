/*
 * Copies file storage into a backup folder and back, in one of two layouts. AzureStorageBackup
 * downloads every blob container into a subfolder named after the container. On restore it deletes
 * all containers, then recreates them either from those subfolders or from a local-layout backup.
 * LocalStorageBackup copies a local folder tree as is and, on restore, either copies it back or
 * converts an Azure-layout backup into its own layout. Both restores call IsAzureZip to tell the
 * layouts apart, so a backup made by either class can be restored by the other.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace DorreRia.Backuplib
{
    /// <summary>
    /// Backup calls BackupStorage to write into, and RestoreStorage to read from, the same temp
    /// folder that holds backup.bacpac.
    /// </summary>
    public interface IStorageBackup
    {
        void BackupStorage(String destinationfolder);
        void RestoreStorage(String sourcefolder);
    }

    /// <summary>
    /// Works against a storage account given by name and access key; a new HTTPS blob client is
    /// built for each backup or restore.
    /// </summary>
    public class AzureStorageBackup : IStorageBackup
    {
        protected IProgress progress;
        protected String name;
        protected String accesskey;

        /// <summary>
        /// These are the container names of the Azure layout. The user and meeting names are
        /// prefixes followed by a numeric id, as in user42.
        /// </summary>
        public const String FolderName_NotesAttachments = "note-attachments";
        public const String FolderName_TaskAttachments = "task-attachments";
        public const String FolderName_TopicAttachments = "topic-attachments";
        public const String FolderName_Company = "company";
        public const String FolderName_Users = "user";
        public const String FolderName_Meetings = "meeting";

        public AzureStorageBackup(String name, String accesskey,IProgress progress)
        {
            this.name = name;
            this.accesskey = accesskey;
            this.progress = progress;
        }

        public void BackupStorage(String destinationfolder)
        {
            var cred = new StorageCredentials(name, accesskey);
            var account = new CloudStorageAccount(cred, useHttps: true);
            var client = account.CreateCloudBlobClient();
            var containerlist = client.ListContainers();
            foreach (var container in containerlist)
            {
                // Each container becomes a subfolder named after it, which is what IsAzureZip and
                // RestoreStorage look for later.
                BackupContainer(container, destinationfolder + Path.DirectorySeparatorChar + container.Name);
            }
        }

        public void RestoreStorage(String sourcefolder)
        {
            // first delete existing stuff in storage then add
            var cred = new StorageCredentials(name, accesskey);
            var account = new CloudStorageAccount(cred, useHttps: true);
            var client = account.CreateCloudBlobClient();
            progress.Log("Erasing old containers");
            // Every container is deleted first, so a restore replaces storage instead of merging
            // into it.
            EmptyStorage(client);

            // In the Azure layout every subfolder name is taken as a container name; otherwise
            // RestoreFromLocal translates the local folder names.
            if (LocalStorageBackup.IsAzureZip(sourcefolder))
            {
                var srcrootdir = new DirectoryInfo(sourcefolder);
                foreach (var dir in srcrootdir.GetDirectories())
                {
                    var cont = CreateContainer(client, dir.Name);
                    RestoreContainer(cont, dir.FullName);
                }
            }
            else
            {
                RestoreFromLocal(client, sourcefolder);
            }
        }

        /// <summary>
        /// The service removes deleted containers in the background, and creating one with the same
        /// name meanwhile fails with 409 Conflict. Such conflicts are retried once a second for
        /// about two minutes, then TimeoutException is thrown. Other storage errors are rethrown at
        /// once, and an existing container is returned without a create call.
        /// </summary>
        protected CloudBlobContainer CreateContainer(CloudBlobClient client, String name)
        {
            var container = client.GetContainerReference(name);
            DateTime timeout = DateTime.UtcNow + new TimeSpan(0, 2, 0);
            while (!container.Exists())
            {
                try
                {
                    container.CreateIfNotExists();
                    break;
                }
                catch (StorageException e)
                {
                    if (e.RequestInformation.HttpStatusCode != (int)HttpStatusCode.Conflict)
                        throw;
                }
                if (DateTime.UtcNow.Ticks > timeout.Ticks)
                    throw new TimeoutException("Timeout creating new container");
                System.Threading.Thread.Sleep(1000);
            }
            return container;
        }

        protected void BackupContainer(CloudBlobContainer container, String destfolder)
        {
            // A flat listing also returns blobs under virtual directories; any item that is not a
            // block blob is skipped.
            var blobs = container.ListBlobs(null, true, BlobListingDetails.Metadata);
            foreach (IListBlobItem blob in blobs)
            {
                var cloudblob = blob as CloudBlockBlob;
                if (cloudblob != null)
                {
                    var dest =  destfolder + Path.DirectorySeparatorChar + cloudblob.Name;
                    progress.Log("Downloading: "+container.Name +"/" + cloudblob.Name);
                    BackupBlob(cloudblob, dest);
                }
            }
        }

        /// <summary>
        /// The / separators in blob names become local subfolders. Example: blob logos/a.png in
        /// container company is saved as &lt;dest&gt;\company\logos\a.png, with the logos folder
        /// created first. FileMode.Create overwrites an existing file.
        /// </summary>
        protected void BackupBlob(CloudBlockBlob blob, String dest)
        {
            dest = dest.Replace('/', Path.DirectorySeparatorChar);
            var folder = dest.Substring(0, dest.LastIndexOf(Path.DirectorySeparatorChar));
            MakeDirectory(folder);
            blob.DownloadToFile(dest, FileMode.Create);
        }

        protected void EmptyStorage(CloudBlobClient client)
        {
            var containers = client.ListContainers();
            foreach (var container in containers)
            {
                container.Delete();
            }
        }

        /// <summary>
        /// This reverses BackupBlob. Files directly in the folder become blobs named root plus file
        /// name, and each subfolder recurses with its name and / added to root, so
        /// &lt;src&gt;\logos\a.png becomes blob logos/a.png.
        /// </summary>
        protected void RestoreContainer(CloudBlobContainer container, String source, String root = "")
        {
            var sourcedir = new DirectoryInfo(source);

            // handle files
            var files = sourcedir.GetFiles();
            foreach (var file in files)
            {
                var blob = container.GetBlockBlobReference(root + file.Name);
                progress.Log("Uploading : " + blob.Name);
                blob.UploadFromFile(file.FullName);
            }

            var dirs = sourcedir.GetDirectories();
            foreach (var dir in dirs)
            {
                RestoreContainer(container, dir.FullName, root + dir.Name + "/");
            }
        }

        /// <summary>
        /// The three attachment folders are flattened into one container each, Company keeps its
        /// subpaths, and each numeric Users or Meetings subfolder gets its own container. Missing
        /// source folders are skipped by the helpers, but the attachment and company containers are
        /// still created.
        /// </summary>
        protected void RestoreFromLocal(CloudBlobClient client, String sourcefolder)
        {
            // note attachments
            var cont = CreateContainer(client, FolderName_NotesAttachments);
            RestoreLocalFolderWithFileIds(cont, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_NotesAttachments);
            // task attachments
            cont = CreateContainer(client, FolderName_TaskAttachments);
            RestoreLocalFolderWithFileIds(cont, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_TaskAttachments);
            // topic attachments
            cont = CreateContainer(client, FolderName_TopicAttachments);
            RestoreLocalFolderWithFileIds(cont, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_TopicAttachments);
            // company attachments
            cont = CreateContainer(client, FolderName_Company);
            RestoreLocalFolder(cont, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Company);
            // users
            RestoreLocalFolderWithId(client, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Users, FolderName_Users);
            // meetings
            RestoreLocalFolderWithId(client, sourcefolder + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Meetings, FolderName_Meetings);
        }

        /// <summary>
        /// Only subfolders whose names parse as an int are restored; others are skipped silently.
        /// The container name is the prefix plus the parsed number, so folder 007 under Users goes
        /// to container user7.
        /// </summary>
        protected void RestoreLocalFolderWithId(CloudBlobClient client, String sourcefolder, String destfoldername)
        {
            if (!Directory.Exists(sourcefolder))
                return;
            var dir = new DirectoryInfo(sourcefolder);
            foreach (var foldr in dir.GetDirectories())
            {
                int id ;
                try
                {
                    id = Int32.Parse(foldr.Name);
                }
                catch
                {
                    continue;
                }
                var cont = CreateContainer(client, destfoldername + id);
                RestoreLocalFolder(cont, foldr.FullName);
            }
        }

        /// <summary>
        /// Uses the same naming as RestoreContainer, but a missing source folder is ignored, so
        /// callers can pass folders a backup may lack.
        /// </summary>
        protected void RestoreLocalFolder(CloudBlobContainer container, String sourcefolder, String root = "")
        {
            if (!Directory.Exists(sourcefolder))
                return;
            var sourcedir = new DirectoryInfo(sourcefolder);

            // handle files
            var files = sourcedir.GetFiles();
            foreach (var file in files)
            {
                var blob = container.GetBlockBlobReference(root + file.Name);
                progress.Log("Uploading : "+ container.Name +"/"+blob.Name);
                blob.UploadFromFile(file.FullName);
            }

            var dirs = sourcedir.GetDirectories();
            foreach (var dir in dirs)
            {
                RestoreLocalFolder(container, sourcefolder + Path.DirectorySeparatorChar + dir.Name, root + dir.Name + "/");
            }   
        }

        /// <summary>
        /// The part of a file name before the first dot must parse as an int; it is written without
        /// leading zeros and the rest is kept. So 0\00123.bin becomes blob 123.bin, and 12.tar.gz
        /// keeps its name. A name with no dot makes Substring throw inside the try, so it is logged
        /// and ignored. Subfolders recurse into the same container with no prefix, which flattens
        /// numbered buckets.
        /// </summary>
        protected void RestoreLocalFolderWithFileIds(CloudBlobContainer container, String sourcefolder)
        {
            if (!Directory.Exists(sourcefolder))
                return;
            var dir = new DirectoryInfo(sourcefolder);
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var dot = file.Name.IndexOf('.');
                int filenum   ;
                try
                {
                    // files are 'fileid'.ext
                    filenum = Int32.Parse(file.Name.Substring(0, dot));
                }
                catch
                {
                    progress.Log("Ignoring: " + container.Name + "/" + file.Name);
                    continue;
                }
                // now the new filename is fileid.ext
                var dest = filenum + file.Name.Substring(dot);
                var blob = container.GetBlockBlobReference(dest);
                progress.Log("Uploading : " + container.Name+"/"+blob.Name);
                blob.UploadFromFile(file.FullName);
            }
            
            var dirs = dir.GetDirectories();
            foreach (var d in dirs)
            {
                RestoreLocalFolderWithFileIds(container, sourcefolder + Path.DirectorySeparatorChar + d.Name);
            }  
        }

        /// <summary>
        /// Recurses on the part before the last separator, so folders are created from the nearest
        /// existing ancestor downward.
        /// </summary>
        protected void MakeDirectory(String dir)
        {
            if (Directory.Exists(dir))
                return;
            var parent = dir.Substring(0, dir.LastIndexOf(Path.DirectorySeparatorChar));
            MakeDirectory(parent);
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Backs up a local storage folder as a plain directory tree; the constants name that layout's
    /// top-level folders.
    /// </summary>
    public class LocalStorageBackup : IStorageBackup
    {
        protected String localfolder;
        protected IProgress progress;
        /// <summary>
        /// Bucket size used when converting Azure attachments: file n goes into subfolder n /
        /// 100000.
        /// </summary>
        public readonly int filesPerFolder = 100000;

        public const String FolderName_NotesAttachments = "NoteAttachments";
        public const String FolderName_TaskAttachments = "TaskAttachments";
        public const String FolderName_TopicAttachments = "TopicAttachments";
        public const String FolderName_Company = "Company";
        public const String FolderName_Users = "Users";
        public const String FolderName_Meetings = "Meetings";

        public LocalStorageBackup(String localfolder,IProgress progress)
        {
            this.localfolder = localfolder;
            this.progress = progress;
        }

        /// <summary>
        /// The tree is copied straight into the temp folder, so its top-level folders end up at the
        /// zip root beside backup.bacpac.
        /// </summary>
        public void BackupStorage(String destinationfolder)
        {
            CopyDir(localfolder, destinationfolder);
        }

        /// <summary>
        /// Returns true only when one of the three Azure attachment container folders exists. A
        /// folder with none of them, even an empty one, counts as the local layout.
        /// </summary>
        static public bool IsAzureZip(String sourcefolder)
        {
            if (Directory.Exists(sourcefolder + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_NotesAttachments))
                return true;
            if (Directory.Exists(sourcefolder + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_TopicAttachments))
                return true;
            if (Directory.Exists(sourcefolder + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_TaskAttachments))
                return true;
            if (Directory.Exists(sourcefolder + Path.DirectorySeparatorChar + FolderName_Users))
                return false;
            if (Directory.Exists(sourcefolder + Path.DirectorySeparatorChar + FolderName_Meetings))
                return false;
            return false;
        }

        public void RestoreStorage(String sourcefolder)
        {
            // The storage folder is emptied but kept. File.Copy in CopyDir does not overwrite, so
            // any file left behind would make the copy throw.
            Backup.DeleteDir(localfolder, false);
            if (IsAzureZip(sourcefolder))
            {
                progress.Log("Copying and converting from azure backup");
                RestoreFromAzure(sourcefolder, localfolder);
            }
            else
            {
                CopyDir(sourcefolder, localfolder);
            }
        }

        protected void CopyDir(String source, String dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }
            var dir = new DirectoryInfo(source);
            var dirs = dir.GetDirectories();
            foreach (var d in dirs)
            {
                CopyDir(d.FullName, dest + Path.DirectorySeparatorChar + d.Name);
            }

            var files = dir.GetFiles();
            foreach (var file in files)
            {
                progress.Log("Copying file: " + file.FullName);
                File.Copy(file.FullName, dest + Path.DirectorySeparatorChar + file.Name);
            }
        }

        /// <summary>
        /// Attachment containers are bucketed by id and the company container is copied as is. Each
        /// user&lt;n&gt; or meeting&lt;n&gt; folder becomes Users\&lt;n&gt; or Meetings\&lt;n&gt;,
        /// and both folders are created even when no such containers exist.
        /// </summary>
        protected void RestoreFromAzure(String source, String dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            // copy attachments
            RestoreAzureFolderWithIds(source + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_NotesAttachments,
                dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_NotesAttachments);
            RestoreAzureFolderWithIds(source + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_TaskAttachments,
                dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_TaskAttachments);
            RestoreAzureFolderWithIds(source + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_TopicAttachments,
                dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_TopicAttachments);
            // copy company
            var d = source + Path.DirectorySeparatorChar + AzureStorageBackup.FolderName_Company;
            if (Directory.Exists(d))
            {
                CopyDir(d, dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Company);
            }

            // Users
            var subfolder = dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Users;
            if (!Directory.Exists(subfolder))
            {
                Directory.CreateDirectory(subfolder);
            }
            var dir = new DirectoryInfo(source);
            // Matches folders whose names begin with user. The rest of the name must parse as an
            // int, so user042 becomes Users\42; otherwise Int32.Parse throws and the restore
            // stops.
            var dirs = dir.GetDirectories(AzureStorageBackup.FolderName_Users+"*");
            foreach (var dircopy in dirs)
            {
                // extract id from folder name
                var id = Int32.Parse(dircopy.Name.Substring(AzureStorageBackup.FolderName_Users.Length));
                var dcopy = subfolder + Path.DirectorySeparatorChar + id;
                CopyDir(dircopy.FullName, dcopy);
            }

            // Meetings
            subfolder = dest + Path.DirectorySeparatorChar + LocalStorageBackup.FolderName_Meetings;
            if (!Directory.Exists(subfolder))
            {
                Directory.CreateDirectory(subfolder);
            }
            // The meeting folders get the same conversion, so meeting7 becomes Meetings\7.
            foreach (var dircopy in dir.GetDirectories(AzureStorageBackup.FolderName_Meetings + "*"))
            {
                // extract id from folder name
                var id = Int32.Parse(dircopy.Name.Substring(AzureStorageBackup.FolderName_Meetings.Length));
                var dcopy = subfolder + Path.DirectorySeparatorChar + id;  
                CopyDir(dircopy.FullName, dcopy);
            }
        }

        /// <summary>
        /// Copies only top-level .bin files; others are logged and skipped, and a .bin name that is
        /// not a number makes int.Parse throw. The bucket comes from integer division: 250123.bin
        /// goes to &lt;dest&gt;\2\250123.bin and 00042.bin goes to &lt;dest&gt;\0\42.bin.
        /// </summary>
        protected void RestoreAzureFolderWithIds(String source, String dest)
        {
            if (!Directory.Exists(source))
                return;
            var dir = new DirectoryInfo(source);
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                if (!file.FullName.EndsWith(".bin"))
                {
                    progress.Log("IGNORING UNKNOWN FILE: " + file.FullName);
                    continue;
                }
                progress.Log("Copying file: " + file.FullName);
                var num = int.Parse(file.Name.Substring(0, file.Name.Length - 4));
                var folder = (int)Math.Floor((double)num / this.filesPerFolder);
                var newdest = dest + Path.DirectorySeparatorChar + folder;
                if (!Directory.Exists(newdest))
                {
                    Directory.CreateDirectory(newdest);
                }
                File.Copy(file.FullName, newdest + Path.DirectorySeparatorChar + num + ".bin" );
            }
        }
    }

}
