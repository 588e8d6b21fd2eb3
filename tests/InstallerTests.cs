/*
 * Runs the built installer end to end and checks what it leaves behind. Each test passes a command
 * line to Run, which starts RiftSetup.exe, or the uninstall.exe it wrote, under mono and keeps its
 * standard output. The test then checks the files, the shortcut text files and the registry
 * values.xml under the per-test home folder. The path properties derive every expected location
 * from that folder, and Dispose deletes it, so no test sees another's install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each test runs the built RiftSetup.exe as a user would, under mono with a fresh HOME
// (registry, desktop, Start menu, %LocalAppData%) and the stand-ins on MONO_PATH and PATH.
public class InstallerTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Setup = Path.Combine(Bin, "RiftSetup.exe");
    /// <summary>
    /// Goes four levels up from the build output folder, so the stubs folder must sit that far
    /// above it.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    const string Lnk = "Последний квартал.lnk";
    /// <summary>
    /// The field initializer runs for each test instance, and the GUID in "N" form gives every test
    /// its own empty home.
    /// </summary>
    readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rift-test-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Holds the standard output of the most recent Run; the install-button test searches it.
    /// </summary>
    string output;

    /// <summary>
    /// On Linux Path.Combine does not split on backslashes, so the expected Start menu location is
    /// one folder under .config whose name contains them literally.
    /// </summary>
    string StartMenu { get { return Path.Combine(home, ".config", @"Microsoft\Windows\Start Menu\Programs", Lnk); } }
    string Desktop { get { return Path.Combine(home, "Desktop", Lnk); } }
    /// <summary>
    /// Mono's file-based registry keeps each key as a lowercase folder holding a values.xml, which
    /// the first test parses.
    /// </summary>
    string RegistryKey { get { return Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/riftnativegame"); } }

    public void Dispose() { Directory.Delete(home, true); }

    // Starts exe; where a key is given, presses it over the window in the middle of the screen until the program ends.
    int Run(string exe, string args, string key = null)
    {
        // Only exe is quoted here; args is appended as given, so callers quote their own /DIR=
        // argument.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["MONO_PATH"] = Path.Combine(Stubs, "WScript", "bin");
        psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var p = Process.Start(psi))
        {
            // With a key, this polls once a second for up to 60 seconds, sending the key at the
            // screen centre each time, so a dialog that opens late still receives it; with no key
            // it does not run.
            for (int i = 0; key != null && i < 60 && !p.WaitForExit(1000); i++)
                Process.Start("xdotool", "mousemove --polar 0 0 key " + key).WaitForExit();
            if (!p.WaitForExit(60000)) p.Kill();
            output = p.StandardOutput.ReadToEnd();
            // ExitCode can be read only after the process has fully exited, including after Kill.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void SilentInstallUnpacksGameAndWritesShortcutsRegistryEntryAndUninstaller()
    {
        string dir = Path.Combine(home, "Games", "Rift");
        Assert.Equal(0, Run(Setup, "/SILENT \"/DIR=" + dir + "\""));
        foreach (var f in new[] { "Rift.exe", "rift.ico", "game/data.txt", "uninstall.exe" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        foreach (var lnk in new[] { StartMenu, Desktop })
            Assert.Equal(new[] { "TargetPath=" + dir + "/Rift.exe", "IconLocation=" + dir + "/rift.ico,0", "WorkingDirectory=" + dir }, File.ReadAllLines(lnk));
        // Maps each value element's name attribute to its text; a repeated name would make
        // ToDictionary throw.
        var values = XDocument.Load(Path.Combine(RegistryKey, "values.xml")).Root.Elements().ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
        Assert.Equal(new Dictionary<string, string>
        {
            { "DisplayName", "Последний квартал" }, { "DisplayVersion", "1.7.0" }, { "Publisher", "publisher.example" },
            { "InstallLocation", dir + "\\" }, { "DisplayIcon", dir + "/Rift.exe" },
            { "UninstallString", "\"" + dir + "/uninstall.exe\"" }, { "QuietUninstallString", "\"" + dir + "/uninstall.exe\" /SILENT" },
        }, values);
    }

    [Fact]
    public void SilentInstallWithoutDirGoesToLocalAppDataAndReplacesFilesOnSecondRun()
    {
        // With no /DIR, the installer is expected to use LocalApplicationData, which mono places
        // at .local/share under HOME.
        string dir = Path.Combine(home, ".local/share/Rift");
        Assert.Equal(0, Run(Setup, "/SILENT"));
        File.WriteAllText(Path.Combine(dir, "game/data.txt"), "changed");
        File.WriteAllText(Path.Combine(dir, "Rift.exe"), "changed");
        Assert.Equal(0, Run(Setup, "/SILENT"));
        // The second silent run must overwrite both edited files with the payload copies.
        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "Rift/game/data.txt")), File.ReadAllText(Path.Combine(dir, "game/data.txt")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "Rift/bin/payload/Rift.exe")), File.ReadAllBytes(Path.Combine(dir, "Rift.exe")));
    }

    [Fact]
    public void SilentInstallThatFailsShowsReasonAndExitsWithOne()
    {
        string file = Path.Combine(home, "file");
        File.WriteAllText(file, "");
        // The parent of the target is a plain file, so the install fails; Return closes the error
        // dialog so the process can exit with 1.
        Assert.Equal(1, Run(Setup, "/SILENT \"/DIR=" + Path.Combine(file, "Rift") + "\"", "Return"));
        Assert.False(File.Exists(StartMenu));
    }

    [Fact]
    public void InstallButtonInstallsTheChosenFolderAndStartsTheGame()
    {
        string dir = Path.Combine(home, "Rift");
        // Return presses the default button, and the game's line in the captured output shows it
        // started with dir as its working folder.
        Assert.Equal(0, Run(Setup, "\"/DIR=" + dir + "\"", "Return"));
        Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
        Assert.Contains("started in " + dir, output);
    }

    [Fact]
    public void CancelButtonInstallsNothing()
    {
        string dir = Path.Combine(home, "Rift");
        // Cancelling still exits with 0.
        Assert.Equal(0, Run(Setup, "\"/DIR=" + dir + "\"", "Escape"));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void UninstallRemovesShortcutsRegistryEntryAndFolder()
    {
        string dir = Path.Combine(home, "Rift");
        Assert.Equal(0, Run(Setup, "/SILENT \"/DIR=" + dir + "\""));
        Assert.Equal(0, Run(Path.Combine(dir, "uninstall.exe"), "/SILENT"));
        Assert.False(File.Exists(StartMenu) || File.Exists(Desktop) || Directory.Exists(RegistryKey));
        // Allows up to five seconds, in 100 ms steps, for the folder to vanish after uninstall.exe
        // has exited.
        for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));

        // a folder shared with other files keeps them, and only them
        string shared = Path.Combine(home, "Games");
        Directory.CreateDirectory(Path.Combine(shared, "game"));
        File.WriteAllText(Path.Combine(shared, "notes.txt"), "");
        File.WriteAllText(Path.Combine(shared, "game", "save.dat"), "");
        Assert.Equal(0, Run(Setup, "/SILENT \"/DIR=" + shared + "\""));
        Assert.Equal(0, Run(Path.Combine(shared, "uninstall.exe"), "/SILENT"));
        for (int i = 0; i < 50 && File.Exists(Path.Combine(shared, "uninstall.exe")); i++) Thread.Sleep(100);
        // Only the entries made before the install may remain; game stays because it still holds
        // save.dat.
        Assert.Equal(new[] { "game", "game/save.dat", "notes.txt" },
            Directory.GetFileSystemEntries(shared, "*", SearchOption.AllDirectories).Select(f => f.Substring(shared.Length + 1)).OrderBy(f => f));
    }
}
