/*
 * Runs BonsTempsSetup.exe and its types in a fresh work folder per test. The tests cover the
 * elevated install and failure modes, the uninstall dialog driven by keystrokes, SetupForm's Close
 * button and the per-user cleanup in User. Each process gets the work folder as its working and
 * temp directory, with the stubs folder first on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MardiGrasSetup;
using Microsoft.Win32;
using Xunit;

public class SetupTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Setup = Path.Combine(Bin, "BonsTempsSetup.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own folder, removed with its
    /// contents in Dispose.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
    string Log { get { return Path.Combine(work, "setup.log"); } }

    public SetupTests() { Directory.CreateDirectory(work); }
    public void Dispose() { Directory.Delete(work, true); }

    // Setup in the work folder, which is also its temp folder, with the stand-ins on PATH.
    Process Start(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = work };
        // The stubs folder lies four levels above the test output and goes in front, with ':' as
        // separator, so its programs are found before others of the same name.
        psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["TMPDIR"] = work;
        return Process.Start(psi);
    }

    // An elevated step as RunElevated starts it: mode, log, setup exe, [temp .scr], in the temp folder.
    int Elevated(string args)
    {
        using (Process p = Start(Setup, args))
        {
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Returns null once the uninstall entry is gone, which the check after uninstalling relies on.
    /// </summary>
    static RegistryKey Entry() { return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BonsTempsSaver"); }

    [Fact]
    public void InstallThenUninstallLeaveAndRemoveTheFilesAndTheEntry()
    {
        string scr = Path.Combine(work, "extracted.scr");
        File.Copy(SaverTests.Saver, scr);
        // Expects exit code 0 and, as the checks below show, the .scr and the app folder placed in
        // the work folder.
        Assert.Equal(0, Elevated("/elevated-install \"" + Log + "\" \"" + Setup + "\" \"" + scr + "\""));
        string installed = Path.Combine(work, "BonsTemps.scr"), app = Path.Combine(work, "BonsTempsSaver");
        Assert.Equal(File.ReadAllBytes(scr), File.ReadAllBytes(installed));
        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Path.Combine(app, "BonsTempsSetup.exe")));
        using (RegistryKey k = Entry())
        {
            Assert.Equal("Laissez les Bons Temps Screensaver", k.GetValue("DisplayName"));
            Assert.Equal("\"" + Path.Combine("BonsTempsSaver", "BonsTempsSetup.exe") + "\" /uninstall", k.GetValue("UninstallString"));
            // The size in KB of the .scr plus 600: a 204800-byte file would give 200 + 600 = 800.
            Assert.Equal((int)(new FileInfo(scr).Length / 1024 + 600), k.GetValue("EstimatedSize"));
        }

        // As Programs and Features runs it: the installed copy with /uninstall, then its Uninstall button
        // (Tab from Close). The dialog must end, as its exe in the app folder is locked while it runs.
        using (Process p = Start(Path.Combine(app, "BonsTempsSetup.exe"), "/uninstall"))
        {
            // Waits for a window whose title starts with "Uninstall Laissez", focuses it, then
            // sends Tab and Return.
            Process.Start("xdotool", "search --sync --name \"^Uninstall Laissez\" windowfocus --sync key Tab Return").WaitForExit(30000);
            bool ended = p.WaitForExit(30000);
            // Killed so that a dialog left open does not keep its exe locked when Dispose deletes
            // the folder.
            if (!ended) p.Kill();
            Assert.True(ended, "the dialog stayed open after uninstalling");
        }
        Assert.False(File.Exists(installed));
        Assert.Null(Entry());
        // Polls up to 100 times at 100 ms, 10 s in all.
        for (int i = 0; i < 100 && Directory.Exists(app); i++) Thread.Sleep(100);   // cmd removes it after a pause
        Assert.False(Directory.Exists(app));
    }

    [Fact]
    public void ElevatedStepsReportFailureAndUnknownModes()
    {
        // An unknown mode exits with 3; an install whose .scr is missing exits with 2 and appends
        // a FAILED line to the log.
        Assert.Equal(3, Elevated("/elevated-repair \"" + Log + "\""));
        Assert.Equal(2, Elevated("/elevated-install \"" + Log + "\" \"" + Setup + "\" \"" + Path.Combine(work, "missing.scr") + "\""));
        Assert.Contains("[admin] FAILED: ", File.ReadAllText(Log));
    }

    [Fact]
    public void CloseEndsTheDialog()
    {
        var form = new SetupForm(false);
        bool stuck = false;
        // After 15 s the timer closes the form itself and records that, so a Close that does
        // nothing fails the test instead of hanging it.
        var timeout = new System.Windows.Forms.Timer { Interval = 15000 };
        timeout.Tick += delegate { stuck = true; form.Close(); };
        form.Shown += delegate { timeout.Start(); ConfigFormTests.All<Button>(form).Single(b => b.Text == "Close").PerformClick(); };
        // Returns once the form closes, whoever closes it.
        Application.Run(form);   // as Program.Main runs it
        timeout.Dispose();
        Assert.False(stuck, "Close left the dialog open");
    }

    /// <summary>
    /// With set null nothing is written; the value read back is null when SCRNSAVE.EXE is absent.
    /// </summary>
    static object ScreenSaver(string set = null)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
        {
            if (set != null) k.SetValue("SCRNSAVE.EXE", set);
            return k.GetValue("SCRNSAVE.EXE");
        }
    }

    [Fact]
    public void UninstallClearsTheScreensaverOnlyWhenItIsThisOne()
    {
        // With no screensaver or another one chosen, Remove must leave SCRNSAVE.EXE as it was but
        // still delete the settings key created just before.
        foreach (string other in new[] { null, @"C:\Windows\system32\Ribbons.scr" })
        {
            ScreenSaver(other);
            Registry.CurrentUser.CreateSubKey(@"Software\BonsTempsSaver").Dispose();
            User.Remove();
            Assert.Equal(other, ScreenSaver());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\BonsTempsSaver"));
        }
        // Case and folder do not matter: an upper-case system path with a lower-case name and a
        // Unix-style path both count as this saver.
        foreach (string ours in new[] { @"C:\WINDOWS\system32\bonstemps.scr", "/tmp/BonsTemps.scr" })
        {
            ScreenSaver(ours);
            Assert.True(User.IsCurrent());
            User.Remove();
            Assert.Null(ScreenSaver());
        }
    }
}
