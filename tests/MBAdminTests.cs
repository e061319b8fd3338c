/*
 * Tests the admin window by clicking its private controls through reflection while a WinForms
 * timer answers whatever dialog a click opens. The timer ticks on the UI thread, and this still
 * happens while a modal dialog runs its own message loop. So PerformClick returns only after
 * Answer has filled in and confirmed the dialog. Message texts are collected in shown, which lets
 * each test assert how many messages appeared and how they begin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Drives the MBAdmin window as Program.Main builds it; a timer answers its dialogs and keeps what they say.
public class MBAdminTests : IDisposable
{
    readonly MBAdmin.MBAdmin form = new MBAdmin.MBAdmin();
    readonly List<string> shown = new List<string>();
    readonly Timer timer = new Timer { Interval = 100 };
    /// <summary>
    /// The file name that Answer types into a file dialog; PickWebConfig sets it before the click
    /// that opens that dialog.
    /// </summary>
    string pick;

    /// <summary>
    /// Runs once per test, so every test starts with a freshly seeded database, a new window and an
    /// empty shown list.
    /// </summary>
    public MBAdminTests()
    {
        StandIn.Seed();
        form.Show();
        timer.Tick += (s, e) => Answer();
        timer.Start();
    }

    public void Dispose()
    {
        timer.Dispose();
        form.Dispose();
    }

    void Answer()
    {
        // Iterates over a ToList snapshot, because clicking OK closes the dialog and so changes
        // Application.OpenForms.
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
        {
            // A dialog with a private msgbox_text field counts as a message box, and its text is
            // kept; any other dialog is treated as a file picker whose editable combo box takes
            // the file name.
            var text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null)
                shown.Add((string)text.GetValue(dialog));
            else
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = pick;
            // Both kinds of dialog are closed by the first button labelled OK or Open.
            All(dialog).OfType<Button>().First(b => b.Text == "OK" || b.Text == "Open").PerformClick();
        }
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    T Field<T>(string name) => (T)typeof(MBAdmin.MBAdmin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    void PickWebConfig(string path)
    {
        pick = path;
        Field<Button>("webconfigbrowser").PerformClick();
    }

    bool ButtonsEnabled => Field<Button>("EnableAdmin").Enabled && Field<Button>("DisableAD").Enabled;

    [Fact]
    public void PickingWebConfigFillsConnectionStringAndEnablesButtons()
    {
        Assert.False(ButtonsEnabled);
        PickWebConfig(StandIn.WebConfigPath);
        Assert.Equal(StandIn.ConnectionString, Field<TextBox>("DBConnectionString").Text);
        Assert.True(ButtonsEnabled);
        Assert.Empty(shown);
    }

    [Fact]
    public void UnreadableWebConfigShowsError()
    {
        var dir = Path.Combine(Path.GetTempPath(), "broken");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "web.config"), "not xml");
        PickWebConfig(Path.Combine(dir, "web.config"));
        Assert.StartsWith("Error reading web.config: ", Assert.Single(shown));
        Assert.False(ButtonsEnabled);
    }

    [Fact]
    public void LeavingConnectionStringChecksDatabase()
    {
        Field<TextBox>("DBConnectionString").Text = "Data Source=127.0.0.1,1;Initial Catalog=dorreria;User ID=sa;Password=x;Connect Timeout=2";
        // The Leave handler is invoked directly, with a null sender and null arguments, because no
        // focus change happens in the test.
        typeof(MBAdmin.MBAdmin).GetMethod("DBConnectionString_Leave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, null });
        Assert.StartsWith("Error connection to database: ", Assert.Single(shown));
        Assert.False(ButtonsEnabled);
    }

    [Fact]
    public void EnableAdminUpdatesRowOne()
    {
        PickWebConfig(StandIn.WebConfigPath);
        Field<Button>("EnableAdmin").PerformClick();
        Assert.StartsWith("admin@company.example is now enabled", Assert.Single(shown));
        Assert.Equal("admin@company.example|0", StandIn.Scalar("select email || '|' || userstatus from user_account where id = 1"));
        Assert.Equal("ann@company.example", StandIn.Scalar("select email from user_account where id = 2"));

        // With row 1 gone, the second click is expected to give the second message overall, an
        // error.
        StandIn.Scalar("delete from user_account where id = 1");
        Field<Button>("EnableAdmin").PerformClick();
        Assert.StartsWith("Error: ", shown[1]);
    }

    [Fact]
    public void DisableADDeletesTheFourSettings()
    {
        PickWebConfig(StandIn.WebConfigPath);
        Field<Button>("DisableAD").PerformClick();
        Assert.StartsWith("Active Directory has been disabled", Assert.Single(shown));
        // Of the five seeded settings, only SiteName is expected to remain.
        Assert.Equal("SiteName", StandIn.Scalar("select group_concat(setting_key) from settings"));
    }
}
