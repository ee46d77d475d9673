/*
 * Tests the jobs that need no server: message boxes and dialogs are driven through Helpers, and
 * the rest check timing, paths, the event log, the XML helpers and the admin-text encryption. Each
 * dialog test answers a form by clicking a button or closing it, then checks the value the job
 * returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using InstallerSupport;
using Xunit;
using Jobs = InstallerDatabaseFunctions.InstallerDatabaseFunctions;

public class PlainJobsTests
{
    [Fact]
    public void ShowDialogShowsTheMessage()
    {
        var shown = Helpers.MessageBoxOf(() => Jobs.ShowDialog("Setup is ready."));
        Assert.Equal("Setup is ready.", shown.Item1);
    }

    [Fact]
    public void PauseWaitsTheGivenSeconds()
    {
        var clock = Stopwatch.StartNew();
        Jobs.Pause(1);
        // The lower bound leaves room for timer granularity; the upper one for a slow machine.
        Assert.InRange(clock.ElapsedMilliseconds, 950, 5000);
    }

    [Fact]
    public void SupportFilesLieInTheProductFolderUnderTemp()
    {
        // The location is a file path, the dll inside the product folder under temp, not the
        // folder itself.
        Assert.Equal(Path.Combine(Path.GetTempPath(), Jobs.BPAPRODUCTKEY, "CreateBPADatabase.dll"), Jobs.GetSupportFilesLocation());
    }

    [Fact]
    public void SafelyWriteToEventlogWritesTheEntry()
    {
        var start = DateTime.Now;
        Jobs.SafelyWriteToEventlog(Jobs.SOURCENAME, "entry from the event log test", EventLogEntryType.Warning);
        Assert.Contains("entry from the event log test", Helpers.EventLogMessagesSince(start));
    }

    [Fact]
    public void OleDbConnectionEditorReturnsTheTypedStringOrNothingOnCancel()
    {
        string typed = null;
        Helpers.Answer(() => typed = Jobs.ShowOleDbConnectionEditor(), dialog =>
        {
            dialog.Controls["ConnectionString"].Text = "Provider=SQLOLEDB;Data Source=db1";
            Helpers.ButtonOf(dialog, "OK").PerformClick();
        });
        Assert.Equal("Provider=SQLOLEDB;Data Source=db1", typed);

        Helpers.Answer(() => typed = Jobs.ShowOleDbConnectionEditor(), dialog => Helpers.ButtonOf(dialog, "Cancel").PerformClick());
        Assert.Equal(string.Empty, typed);
    }

    [Fact]
    public void UninstallPromptReturnsTheChosenButtonAndCancelOnClose()
    {
        foreach (var choice in new[] { Tuple.Create("Uninstall", 2), Tuple.Create("Install", 0), Tuple.Create("Cancel", 1) })
        {
            int result = -1;
            Helpers.Answer(() => result = Jobs.ShowBPAUninstallPrompt(), prompt => Helpers.ButtonOf(prompt, choice.Item1).PerformClick());
            Assert.Equal(choice.Item2, result);
        }

        int closed = -1;
        // Closing without a button leaves the prompt's Result at its initial 1, the cancel answer.
        Helpers.Answer(() => closed = Jobs.ShowBPAUninstallPrompt(), prompt => prompt.Close());
        Assert.Equal(1, closed);
    }

    [Fact]
    public void ElementValueIsReadFromTheFileOrEmpty()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<config><Port>8080</Port><Host/></config>");

        Assert.Equal("8080", Jobs.GetElementValueFromXmlFile(file, "Port"));
        // A missing element and a missing file both give an empty string rather than an exception.
        Assert.Equal(string.Empty, Jobs.GetElementValueFromXmlFile(file, "Missing"));
        Assert.Equal(string.Empty, Jobs.GetElementValueFromXmlFile(file + ".gone", "Port"));
    }

    [Fact]
    public void EscapeForXmlEscapesMarkup()
    {
        Assert.Equal("a&lt;b &amp; c&gt;d", Jobs.EscapeForXml("a<b & c>d"));
    }

    [Fact]
    public void AdminTextIsEncryptedPerPassphraseAndEmptyTextIsKept()
    {
        string remote = InstallerSupportFunctions.EncryptRemoteAdmin("secret");
        string bpa = InstallerSupportFunctions.EncryptBPAAdmin("secret");

        Assert.NotEqual("secret", remote);
        Assert.NotEqual(remote, bpa);
        Assert.Equal(remote, InstallerSupportFunctions.EncryptRemoteAdmin("secret"));
        Assert.Equal(string.Empty, InstallerSupportFunctions.EncryptBPAAdmin(string.Empty));
        Assert.Equal("  ", InstallerSupportFunctions.EncryptBPAAdmin("  "));
    }
}
