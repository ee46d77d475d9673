/*
 * Each test prepares registry keys, environment variables or files, calls one job and checks what
 * it left behind. Registry tests first delete the subtree they use, so keys from an earlier run
 * can't change the outcome. File tests that name Windows paths run in a fresh working folder,
 * where those paths are literal names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using Jobs = InstallerDatabaseFunctions.InstallerDatabaseFunctions;

// The OS version, registry and file jobs; the registry is Mono's, in files under STANDIN_STATE.
public class RegistryAndFilesTests
{
    /// <summary>
    /// Passing false makes a missing subtree no error; returning the root lets the caller chain the
    /// call.
    /// </summary>
    static RegistryKey Clean(RegistryKey root, string path)
    {
        root.DeleteSubKeyTree(path, false);
        return root;
    }

    [Fact]
    public void OSVersionIsMappedFromTheVersionCalls()
    {
        // Each row sets WINDOWS_VERSION and WINDOWS_SM_SERVERR2 and expects one OSType: for
        // example 5.2.3 gives Server 2003 with 0 and Server 2003 R2 with 1, while 10.0 and an
        // unset version give Unknown.
        var cases = new[]
        {
            Tuple.Create("5.0.1", "0", Jobs.OSType.Windows_2000),
            Tuple.Create("5.1.1", "0", Jobs.OSType.Windows_XP),
            Tuple.Create("5.2.3", "0", Jobs.OSType.Windows_Server_2003),
            Tuple.Create("5.2.3", "1", Jobs.OSType.Windows_Server_2003_R2),
            Tuple.Create("6.0.1", "0", Jobs.OSType.Windows_Vista),
            Tuple.Create("6.0.3", "0", Jobs.OSType.Windows_Server_2008),
            Tuple.Create("6.1.1", "0", Jobs.OSType.Windows_7),
            Tuple.Create("6.1.3", "0", Jobs.OSType.Windows_Server_2008_R2),
            Tuple.Create("6.2.1", "0", Jobs.OSType.Windows_8),
            Tuple.Create("6.2.2", "0", Jobs.OSType.Windows_Server_2012),
            Tuple.Create("10.0.1", "0", Jobs.OSType.Unknown),
            Tuple.Create((string)null, "0", Jobs.OSType.Unknown),
        };
        try
        {
            foreach (var version in cases)
            {
                Environment.SetEnvironmentVariable("WINDOWS_VERSION", version.Item1);
                Environment.SetEnvironmentVariable("WINDOWS_SM_SERVERR2", version.Item2);
                Assert.Equal(version.Item3, Jobs.GetOSVersion());
            }
        }
        finally
        {
            // Clearing the version in finally keeps a failing case from leaving it set for later
            // tests.
            Environment.SetEnvironmentVariable("WINDOWS_VERSION", null);
        }
    }

    [Fact]
    public void CopyPreviousRegistryCopiesValuesWithTheirKindsAndSubKeys()
    {
        var root = Clean(Registry.CurrentUser, @"SOFTWARE\RegistryCopyTest");
        using (var old = root.CreateSubKey(@"SOFTWARE\RegistryCopyTest\Old"))
        {
            old.SetValue("Name", "agent");
            old.SetValue("Port", 8080, RegistryValueKind.DWord);
            old.SetValue("Hosts", new[] { "a", "b" }, RegistryValueKind.MultiString);
            old.SetValue("Home", "%ProgramData%", RegistryValueKind.ExpandString);
            old.CreateSubKey(@"Sub\Deeper").SetValue("Level", 2, RegistryValueKind.DWord);
        }

        // The root is passed in, so the job copies within whatever hive the caller chooses.
        Jobs.CopyPreviousRegistry(@"SOFTWARE\RegistryCopyTest\Old", @"SOFTWARE\RegistryCopyTest\New", root);

        using (var copy = root.OpenSubKey(@"SOFTWARE\RegistryCopyTest\New"))
        {
            Assert.Equal("agent", copy.GetValue("Name"));
            // Kinds are checked as well as values: a DWord must stay a DWord and an ExpandString
            // must not become a plain string.
            Assert.Equal(RegistryValueKind.DWord, copy.GetValueKind("Port"));
            Assert.Equal(new[] { "a", "b" }, (string[])copy.GetValue("Hosts"));
            Assert.Equal(RegistryValueKind.ExpandString, copy.GetValueKind("Home"));
            // The value two levels down shows that subkeys are copied recursively.
            Assert.Equal(2, copy.OpenSubKey(@"Sub\Deeper").GetValue("Level"));
        }
    }

    [Fact]
    public void PreviousVersionRegistryIsCopiedOnlyWhereThe2022KeyIsMissing()
    {
        // The jobs read the 64-bit view of the machine hive, so the test opens the same view.
        var machine = Clean(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), @"SOFTWARE\AutoMate");
        var pairs = new[]
        {
            Tuple.Create("Automate Agent 11", "Automate Enterprise 2022 Agent", (Action)Jobs.CopyPreviousAgentRegistry),
            Tuple.Create("Automate 11", "Automate 2022", (Action)Jobs.CopyPreviousAMRegistry),
            Tuple.Create("Automate Enterprise 11", "Automate Enterprise 2022", (Action)Jobs.CopyPreviousAMERegistry),
        };
        foreach (var pair in pairs)
        {
            // First the 2022 key is missing, so the job copies the old key's Version into it.
            machine.CreateSubKey(@"SOFTWARE\AutoMate\" + pair.Item1).SetValue("Version", pair.Item1);
            pair.Item3();
            Assert.Equal(pair.Item1, machine.OpenSubKey(@"SOFTWARE\AutoMate\" + pair.Item2).GetValue("Version"));

            // Now the 2022 key exists with its own Version, and a second call must leave it
            // untouched.
            machine.CreateSubKey(@"SOFTWARE\AutoMate\" + pair.Item2).SetValue("Version", "2022");
            pair.Item3();
            Assert.Equal("2022", machine.OpenSubKey(@"SOFTWARE\AutoMate\" + pair.Item2).GetValue("Version"));
        }
    }

    [Fact]
    public void TaskBuilderRegistryEntriesAreRemovedPastAMissingOne()
    {
        var user = Clean(Registry.CurrentUser, Jobs.x86RegistryPath);
        foreach (var product in new[] { "Automate 2022", "BPA Agent 2022" })
        {
            user.CreateSubKey(Jobs.x86RegistryPath + @"\" + product + @"\TaskBuilder\Toolbars").SetValue("Flags", 1);
            user.CreateSubKey(Jobs.x86RegistryPath + @"\" + product + @"\TaskBuilder\Windows").SetValue("Flags", 1);
        }

        Jobs.RemoveAMTBRegistryEntries_AM8();
        Jobs.RemoveAMTBRegistryEntries_BPA8();

        // The TaskBuilder keys stay, but both jobs must have removed all their subkeys.
        foreach (var product in new[] { "Automate 2022", "BPA Agent 2022" })
            Assert.Empty(user.OpenSubKey(Jobs.x86RegistryPath + @"\" + product + @"\TaskBuilder").GetSubKeyNames());
    }

    [Fact]
    public void TaskFileIsRestoredFromItsBackupOnlyWhenMissing()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Automate\Automate 2022\";
        // The backup ends in ~bk without the .atl extension; the job copies it over only when the
        // .atl file is absent.
        string taskFile = folder + Jobs.ATLFILENAME + ".atl", backup = folder + Jobs.ATLFILENAME + "~bk";
        try
        {
            File.WriteAllText(backup, "backup");
            File.Delete(taskFile);
            Jobs.HandleATLRemoval();
            Assert.Equal("backup", File.ReadAllText(taskFile));

            // An existing file, even an empty one, is not replaced by the backup.
            File.WriteAllText(taskFile, "");
            Jobs.HandleATLRemoval();
            Assert.Equal("", File.ReadAllText(taskFile));
        }
        finally
        {
            File.Delete(taskFile);
            File.Delete(backup);
        }
    }

    [Fact]
    public void TaskAndConfigFilesAreRewrittenTo2022Paths()
    {
        Helpers.InWorkingFolder(folder =>
        {
            // In the working folder this whole Windows path is a literal file name, so no folders
            // need creating.
            const string prefix = @"C:\ProgramData\Automate\Automate 2022\";
            File.WriteAllText(prefix + "AutoMate11TaskFile.atl", @"<Task Path=""C:\ProgramData\AutoMate\AutoMate 11\a"" Url=""C:/ProgramData/AutoMate/AutoMate 11/b""/>");
            File.WriteAllText(prefix + "TaskService.config.xml", @"<Folder>C:\ProgramData\AutoMate\AutoMate 11</Folder>");

            Assert.True(Jobs.UpgradeATLFileTo2022Paths());
            Assert.True(Jobs.UpgradeConfigTo2022Paths());

            Assert.False(File.Exists(prefix + "AutoMate11TaskFile.atl"));
            // The 11 task file is renamed to the 2022 name, and both backslash and forward-slash
            // paths are rewritten, with the folder casing changed from AutoMate to Automate; the
            // rewritten file ends with a newline.
            Assert.Equal(@"<Task Path=""C:\ProgramData\Automate\Automate 2022\a"" Url=""C:/ProgramData/Automate/Automate 2022/b""/>" + Environment.NewLine,
                File.ReadAllText(prefix + "AutoMate2022TaskFile.atl"));
            Assert.Equal(@"<Folder>C:\ProgramData\Automate\Automate 2022</Folder>" + Environment.NewLine, File.ReadAllText(prefix + "TaskService.config.xml"));
        });
    }

    [Fact]
    public void HtmlHelpIsUnzippedOverTheOldOneAndUninstalled()
    {
        var start = DateTime.Now;
        // The folder is returned after the working folder is restored, so the jobs below get an
        // explicit install path.
        string install = Helpers.InWorkingFolder(folder =>
        {
            using (var archive = ZipFile.Open("Help.zip", ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("index.htm").Open()))
                writer.Write("new help");
            Directory.CreateDirectory("Help");
            File.WriteAllText("Help/old.htm", "old help");
        });

        Jobs.UnzipHelpFile(install, "Help.zip");
        // Only index.htm remains: unzipping replaces the old Help folder instead of adding to it.
        Assert.Equal(new[] { "index.htm" }, Directory.GetFiles(Path.Combine(install, "Help")).Select(Path.GetFileName));

        Jobs.UninstallHTMLHelp(install);
        Assert.False(Directory.Exists(Path.Combine(install, "Help")));

        // A missing archive is logged with its full path rather than thrown.
        Jobs.UnzipHelpFile(install, "Gone.zip");
        Assert.Contains(String.Format("Help archive [{0}] not found.", Path.Combine(install, "Gone.zip")), Helpers.EventLogMessagesSince(start));
    }

    [Fact]
    public void SqlServerLogIsNotShownWithoutItsFolder()
    {
        // In an empty folder there is no SQL Server log folder, so the job shows nothing and
        // returns 0.
        Helpers.InWorkingFolder(folder => Assert.Equal(0, Jobs.DisplaySQLServerLog()));
    }
}
