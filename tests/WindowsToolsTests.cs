using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using InstallerSupport;
using Xunit;
using Jobs = InstallerDatabaseFunctions.InstallerDatabaseFunctions;

// The jobs that run Windows programs, here through the stand-ins in stubs/tools (see README.md).
public class WindowsToolsTests : IDisposable
{
    /// <summary>
    /// True when at least one process with this name exists. The tests expect AMExecution2022 to
    /// show up as BPAS_EXEC, AMManagement2022 as BPAS_MAN, AMAgent2022 as BPA_TS and Automate2022
    /// as AMTS.
    /// </summary>
    static bool Running(string process)
    {
        return Process.GetProcessesByName(process).Length > 0;
    }

    static void Start(string service)
    {
        Helpers.Run("sc", "start " + service);
    }

    /// <summary>
    /// Overwrites the whole product list with one product per line, so each test sets its own
    /// starting state.
    /// </summary>
    static void Installed(params string[] products)
    {
        File.WriteAllLines(Helpers.StandInState("installed-products"), products);
    }

    static string[] InstalledProducts()
    {
        return File.ReadAllLines(Helpers.StandInState("installed-products"));
    }

    public void Dispose()
    {
        foreach (var service in new[] { "AMExecution2022", "AMManagement2022", "AMAgent2022", "Automate2022" })
            Helpers.Run("sc", "stop " + service);
    }

    [Fact]
    public void ExecutionAndManagementServicesAreStoppedWhenRunning()
    {
        Start("AMExecution2022");
        Start("AMManagement2022");
        // Stopping the execution service must leave the management service running.
        Jobs.ShutdownBPAS_EXEC();
        Assert.False(Running("BPAS_EXEC"));
        Assert.True(Running("BPAS_MAN"));
        Jobs.ShutdownBPAS_MAN();
        Assert.False(Running("BPAS_MAN"));

        // A second shutdown, with the process already gone, must still end with it stopped.
        Jobs.ShutdownBPAS_EXEC();
        Assert.False(Running("BPAS_EXEC"));
    }

    [Fact]
    public void AgentAndTaskServicesAreStoppedAsFlagsAndRestartedFromThem()
    {
        // Bit 1 stands for the agent service (BPA_TS) and bit 2 for the task service (AMTS). For
        // flags 2, only Automate2022 is started, ShutdownAMEM returns 2, and RestartAMEM(2) brings
        // back AMTS alone.
        foreach (int flags in new[] { 1, 2, 3 })
        {
            if ((flags & 1) != 0) Start("AMAgent2022");
            if ((flags & 2) != 0) Start("Automate2022");

            Assert.Equal(flags, Jobs.ShutdownAMEM());
            Assert.False(Running("BPA_TS") || Running("AMTS"));

            Jobs.RestartAMEM(flags);
            Assert.Equal((flags & 1) != 0, Running("BPA_TS"));
            Assert.Equal((flags & 2) != 0, Running("AMTS"));
            // Stops the restarted services again, so the next pass starts with nothing running.
            Assert.Equal(flags, Jobs.ShutdownAMEM());
        }
        // With no service running, the returned mask is 0.
        Assert.Equal(0, Jobs.ShutdownAMEM());
    }

    [Fact]
    public void UninstallPreviousVersionRemovesTheProduct()
    {
        // Only the entry for BPAPRODUCTKEY may be removed; the other product must stay in the
        // list.
        Installed("{00000000-0000-0000-0000-000000000001}", Jobs.BPAPRODUCTKEY);
        Jobs.UninstallPreviousBPAVersion();
        Assert.Equal(new[] { "{00000000-0000-0000-0000-000000000001}" }, InstalledProducts());
    }

    [Fact]
    public void RemoveInstalledItemsStopsAndUninstallsOnlyForTheUninstallAnswer()
    {
        Installed(Jobs.BPAPRODUCTKEY);
        Start("AMExecution2022");
        Start("AMAgent2022");

        // The answer "0" leaves both services running and the product installed, while "2" stops
        // them and removes the product.
        Jobs.RemoveInstalledItems("0");
        Assert.True(Running("BPAS_EXEC") && Running("BPA_TS"));
        Assert.Equal(new[] { Jobs.BPAPRODUCTKEY }, InstalledProducts());

        Jobs.RemoveInstalledItems("2");
        Assert.False(Running("BPAS_EXEC") || Running("BPA_TS"));
        Assert.Empty(InstalledProducts());
    }

    [Fact]
    public void LaunchUninstallerRunsTheUninstallerFoundAtEitherPath()
    {
        Helpers.InWorkingFolder(folder =>
        {
            // The uninstaller is a shell script at a Windows-style path relative to the working
            // folder; running it creates a marker file.
            string uninstaller = @"C:\Program Files (x86)\Automate Enterprise 2022\UninstallBPADatabase.exe";
            File.WriteAllText(uninstaller, "#!/bin/sh\ntouch uninstaller-ran\n");
            Helpers.Run("chmod", "+x \"" + uninstaller + "\"");

            Jobs.LaunchUninstaller("2");
            // Polls for up to 100 × 50 ms = 5 s, since the test does not wait for the launched
            // uninstaller to finish.
            for (int wait = 0; wait < 100 && !File.Exists("uninstaller-ran"); wait++)
                Thread.Sleep(50);
            Assert.True(File.Exists("uninstaller-ran"));
        });
    }

    [Fact]
    public void NgenInstallsAnAssemblyThatExists()
    {
        string images = Helpers.StandInState("native-images");
        // Cleared so the log holds only the entries from this test.
        File.Delete(images);
        string folder = Helpers.InWorkingFolder(here => File.WriteAllText("Present.dll", ""));

        Jobs.Ngen(folder, "Present.dll");
        // A missing assembly must add nothing, so the log holds just the combined path of
        // Present.dll.
        Jobs.Ngen(folder, "Missing.dll");
        Assert.Equal(new[] { Path.Combine(folder, "Present.dll") }, File.ReadAllLines(images));
    }

    [Fact]
    public void PreviousFilesAreCopiedOnlyIntoANewFolderFromAnExistingOne()
    {
        Helpers.InWorkingFolder(folder =>
        {
            Directory.CreateDirectory("old/sub");
            File.WriteAllText("old/a.xml", "a");
            File.WriteAllText("old/sub/b.txt", "b");

            // CopyPreviousFiles copies subfolders too, while CopyPreviousFiles1 copies only
            // top-level files. Both return false when the target already exists or the source is
            // missing.
            Assert.True(Jobs.CopyPreviousFiles("old", "new"));
            Assert.Equal("b", File.ReadAllText("new/sub/b.txt"));
            Assert.True(Jobs.CopyPreviousFiles1("old", "new1"));
            Assert.Equal("a", File.ReadAllText("new1/a.xml"));
            Assert.False(Directory.Exists("new1/sub"));

            Assert.False(Jobs.CopyPreviousFiles("old", "new"));
            Assert.False(Jobs.CopyPreviousFiles1("old", "new1"));
            Assert.False(Jobs.CopyPreviousFiles("gone", "new2"));
            Assert.False(Jobs.CopyPreviousFiles1("gone", "new2"));
        });
    }

    [Fact]
    public void PreviousVersionFoldersAreCopiedToThe2022Folders()
    {
        Helpers.InWorkingFolder(folder =>
        {
            var previous = new[] { "Automate Enterprise 11", "Automate Agent 11", "Automate 11" };
            foreach (var name in previous)
            {
                Directory.CreateDirectory(@"C:\ProgramData\Automate\" + name);
                File.WriteAllText(@"C:\ProgramData\Automate\" + name + "/Settings.xml", name);
            }
            // The old timestamp lets the check below show that the copy does not keep the source's
            // write time.
            File.SetLastWriteTime(@"C:\ProgramData\Automate\Automate Enterprise 11/Settings.xml", new DateTime(2020, 1, 1));

            Jobs.CopyPreviousAMEFiles();
            Jobs.CopyPreviousAgentFiles();
            Jobs.CopyPreviousAMFiles();

            Assert.Equal("Automate Enterprise 11", File.ReadAllText(@"C:\ProgramData\Automate\Automate Enterprise 2022/Settings.xml"));
            Assert.Equal("Automate Agent 11", File.ReadAllText(@"C:\ProgramData\Automate\Automate Enterprise 2022 Agent/Settings.xml"));
            Assert.Equal("Automate 11", File.ReadAllText(@"C:\ProgramData\Automate\Automate 2022/Settings.xml"));
            Assert.Equal(DateTime.Today, File.GetLastWriteTime(@"C:\ProgramData\Automate\Automate Enterprise 2022/Settings.xml").Date);
        });
    }

    [Fact]
    public void TypeLibrariesThatArePresentAreRegistered()
    {
        string registered = Helpers.StandInState("registered-typelibs");
        File.Delete(registered);
        string tool = Environment.GetEnvironmentVariable("PATH").Split(':').Select(path => Path.Combine(path, "regtlibv12.exe")).First(File.Exists);
        string folder = Helpers.InWorkingFolder(here =>
        {
            File.Copy(tool, "regtlibv12.exe");
            foreach (var library in new[] { "PluginTemplate.tlb", "AutoMate.Licensing.Client.tlb", "AutoMate.Messages.WCF.AMTS.tlb" })
                File.WriteAllText(library, "");
        }) + "/";

        Assert.Equal(1, InstallerSupportFunctions.RegisterTypeLibrariesForBPA(folder));
        Assert.Equal(1, InstallerSupportFunctions.RegisterTypeLibrariesForAutoMate(folder));
        // BPA registration logs PluginTemplate and Licensing. AutoMate registration logs
        // PluginTemplate, AMTS and Licensing, in that order, and each call returns 1.
        Assert.Equal(new[] { "PluginTemplate.tlb", "AutoMate.Licensing.Client.tlb", "PluginTemplate.tlb", "AutoMate.Messages.WCF.AMTS.tlb", "AutoMate.Licensing.Client.tlb" }
            .Select(library => folder + library), File.ReadAllLines(registered));
    }
}
