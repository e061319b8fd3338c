/*
 * Runs the example program as a separate process and checks its exit codes, zip entries, database
 * rows and storage contents. Each test starts from an emptied temporary work folder and a freshly
 * seeded database. Storage folders are built from files whose content is their own relative path,
 * so after a layout conversion, reading a file shows where it came from. Local tests pass a
 * folder; Azure tests pass the Azurite account and inspect containers through a blob client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

// Runs the library's example as built (its folder holds sql/ and sqlpackage/) against the stand-ins.
public class BackupTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor deletes and recreates this
    /// folder before every test.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "backuptests");

    public BackupTests()
    {
        if (Directory.Exists(work))
            Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        StandIn.Seed();
    }

    public static int Example(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
        // Each argument is wrapped in double quotes so that paths with spaces stay one argument
        // for mono.
        var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false });
        process.WaitForExit();
        return process.ExitCode;
    }

    string Storage(string name, params string[] files)
    {
        var dir = Path.Combine(work, name);
        Directory.CreateDirectory(dir);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            // For example, Users/2/pic.png holds the text Users/2/pic.png, which later asserts use
            // to trace moved files.
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        return dir;
    }

    /// <summary>
    /// Cuts the folder and one separator from each path and sorts ordinally, so uppercase comes
    /// before lowercase and expected arrays have a fixed order.
    /// </summary>
    static string[] Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    [Fact]
    public void BackupThenRestoreBringsBackDatabaseAndStorage()
    {
        var storage = Storage("storage", "NoteAttachments/0/5.bin", "Users/2/pic.png", "Company/logo.png");
        var zip = Path.Combine(work, "backup.zip");
        Assert.Equal(0, Example("backup", StandIn.WebConfigPath, zip, storage));
        // The zip is expected to hold the storage files under their relative paths plus one
        // backup.bacpac entry for the database.
        Assert.Equal(new[] { "Company/logo.png", "NoteAttachments/0/5.bin", "Users/2/pic.png", "backup.bacpac" },
            ZipFile.Read(zip).Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).OrderBy(f => f, StringComparer.Ordinal));

        // Changes made after the backup, which the restore must undo: an edited email, a new
        // table, a new view and a deleted file.
        StandIn.Scalar("update user_account set email = 'changed' where id = 2; create table added (x int); create view v as select * from notes;");
        File.Delete(Path.Combine(storage, "Users/2/pic.png"));
        Assert.Equal(0, Example("restore", StandIn.WebConfigPath, zip, storage));

        Assert.Equal("ann@company.example", StandIn.Scalar("select email from user_account where id = 2"));
        Assert.Equal("First note", StandIn.Scalar("select body from notes where user_id = 2"));
        // Zero shows that the restore rebuilt the database rather than merging into it, because
        // both objects created after the backup are gone.
        Assert.Equal("0", StandIn.Scalar("select count(*) from sqlite_master where name in ('added', 'v')"));
        Assert.Equal(new[] { "Company/logo.png", "NoteAttachments/0/5.bin", "Users/2/pic.png" }, Files(storage));
    }

    [Fact]
    public void AzureLayoutBackupIsConvertedIntoLocalStorage()
    {
        var azure = Storage("azure", "note-attachments/5.bin", "note-attachments/150001.bin", "task-attachments/7.bin",
            "topic-attachments/8.bin", "company/logo.png", "user12/pic.png", "meeting3/agenda.txt");
        var zip = Path.Combine(work, "azure.zip");
        Assert.Equal(0, Example("backup", StandIn.WebConfigPath, zip, azure));
        var local = Storage("local", "old.txt");
        Assert.Equal(0, Example("restore", StandIn.WebConfigPath, zip, local));
        // Container folders map to local ones: note-attachments/5.bin goes to NoteAttachments/0
        // but 150001.bin goes to NoteAttachments/1, user12 to Users/12, meeting3 to Meetings/3,
        // and old.txt, present before the restore, is gone.
        Assert.Equal(new[] { "Company/logo.png", "Meetings/3/agenda.txt", "NoteAttachments/0/5.bin", "NoteAttachments/1/150001.bin",
            "TaskAttachments/0/7.bin", "TopicAttachments/0/8.bin", "Users/12/pic.png" }, Files(local));
        Assert.Equal("note-attachments/150001.bin", File.ReadAllText(Path.Combine(local, "NoteAttachments/1/150001.bin")));
    }

    [Fact]
    public void FailureReturnsFalseAndRemovesDestination()
    {
        var webconfig = Path.Combine(work, "web.config");
        var config = new DorreRia.Backuplib.WebConfig(StandIn.WebConfigPath);
        // Port 1 on loopback with a two-second timeout makes the database connection fail quickly.
        config.SetDBConnectionString("Data Source=127.0.0.1,1;Initial Catalog=dorreria;Connect Timeout=2");
        config.Save(webconfig);
        var zip = Path.Combine(work, "half-written.zip");
        File.WriteAllText(zip, "half");
        Assert.NotEqual(0, Example("backup", webconfig, zip, Storage("storage")));
        Assert.False(File.Exists(zip));
        // The web.config is passed where the zip belongs, so the restore reads a file that is not
        // a zip and must fail.
        Assert.NotEqual(0, Example("restore", StandIn.WebConfigPath, webconfig, Storage("storage")));
    }

    readonly CloudBlobClient azure = new CloudStorageAccount(new StorageCredentials(StandIn.Azurite("ACCOUNT"), StandIn.Azurite("KEY")), true).CreateCloudBlobClient();

    int AzureExample(string action, string zip) => Example(action, StandIn.WebConfigPath, zip, "azure", StandIn.Azurite("ACCOUNT"), StandIn.Azurite("KEY"));

    string[] Blobs() => azure.ListContainers().SelectMany(c => c.ListBlobs(null, true).Cast<CloudBlockBlob>().Select(b => c.Name + "/" + b.Name))
        .OrderBy(b => b, StringComparer.Ordinal).ToArray();

    void Upload(string container, string blob)
    {
        var reference = azure.GetContainerReference(container);
        reference.CreateIfNotExists();
        reference.GetBlockBlobReference(blob).UploadText(container + "/" + blob);
    }

    [Fact]
    public void AzureBackupThenRestoreBringsBackContainers()
    {
        // Deleting every container first gives a known starting set, because the Azurite account
        // is shared by all tests.
        foreach (var container in azure.ListContainers())
            container.Delete();
        Upload("company", "logos/big/a.png");
        Upload("note-attachments", "5.bin");
        Upload("note-attachments", "6.bin");
        var zip = Path.Combine(work, "azure.zip");
        Assert.Equal(0, AzureExample("backup", zip));

        azure.GetContainerReference("note-attachments").GetBlockBlobReference("6.bin").Delete();
        Upload("user7", "pic.png");
        Assert.Equal(0, AzureExample("restore", zip));

        // The restore is expected to bring back the deleted 6.bin and remove the user7 container,
        // which did not exist at backup time.
        Assert.Equal(new[] { "company/logos/big/a.png", "note-attachments/5.bin", "note-attachments/6.bin" }, Blobs());
        Assert.Equal("company/logos/big/a.png", azure.GetContainerReference("company").GetBlockBlobReference("logos/big/a.png").DownloadText());
    }

    [Fact]
    public void LocalLayoutBackupIsConvertedIntoAzure()
    {
        var local = Storage("local", "NoteAttachments/0/5.bin", "NoteAttachments/1/100001.bin", "NoteAttachments/0/notes.txt",
            "TaskAttachments/0/7.pdf", "Company/logos/a.png", "Users/12/pic.png", "Meetings/3/sub/agenda.txt");
        var zip = Path.Combine(work, "local.zip");
        Assert.Equal(0, Example("backup", StandIn.WebConfigPath, zip, local));
        Upload("user99", "old.png");
        Assert.Equal(0, AzureExample("restore", zip));
        // NoteAttachments/0/notes.txt is expected to be left out, the numbered NoteAttachments
        // subfolders are flattened into note-attachments, and user99, made before the restore, is
        // removed.
        Assert.Equal(new[] { "company/logos/a.png", "meeting3/sub/agenda.txt", "note-attachments/100001.bin", "note-attachments/5.bin",
            "task-attachments/7.pdf", "user12/pic.png" }, Blobs());
    }
}
