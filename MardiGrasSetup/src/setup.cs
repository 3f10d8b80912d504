/*
 * Installs or removes the screensaver from one executable that serves as both the dialog and its
 * own elevated helper. Main shows SetupForm unless the first argument starts with /elevated-, in
 * which case it goes straight to Admin and returns an exit code. The form relaunches this exe
 * through runas with the mode, the log path, the exe path and, for install, a temp copy of the
 * embedded .scr, and blocks until that process exits. Only after a zero exit code does the form
 * apply the per-user settings through User. Both processes append to one shared log file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// Laissez les Bons Temps installer.
//
// The .scr is embedded and copied to C:\Windows\System32\BonsTemps.scr. An elevated copy registers it
// under Programs and Features, and the user's own copy sets SCRNSAVE.EXE and the timeout. The elevated
// part runs in this same exe (/elevated-install, /elevated-uninstall) as a process elevated with runas.

namespace MardiGrasSetup
{

static class Paths
{
    public const string ScrName     = "BonsTemps.scr";
    public const string Version     = "1.0.0";
    /// <summary>
    /// Machine-wide key, so only the elevated process writes or deletes it. Its UninstallString
    /// calls AppSetup with /uninstall, which opens the form in uninstall mode.
    /// </summary>
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BonsTempsSaver";
    public const string DesktopKey  = @"Control Panel\Desktop";
    /// <summary>
    /// Per-user key that User.Remove deletes. Nothing in this installer writes to it.
    /// </summary>
    public const string SettingsKey = @"Software\BonsTempsSaver";

    // The full path starts the saver from any folder, also where the system folder is an empty string (Mono).
    public static string SystemScr  => Path.GetFullPath(Path.Combine(Environment.SystemDirectory, ScrName));
    /// <summary>
    /// Install folder under Program Files that holds the copy of this setup exe used for later
    /// uninstalls.
    /// </summary>
    public static string AppDir     => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BonsTempsSaver");
    public static string AppSetup   => Path.Combine(AppDir, "BonsTempsSetup.exe");
}

static class Log
{
    /// <summary>
    /// Left mutable so the elevated process can point it at the parent's file, which arrives as its
    /// second argument.
    /// </summary>
    public static string FilePath = Path.Combine(Path.GetTempPath(), "mardigras_setup.log");

    public static void Write(string msg)
    {
        // Entries from the elevated process are tagged [admin]. Write errors are ignored so that
        // logging can never abort a step.
        try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + (Program.Elevated ? " [admin] " : " ") + msg + Environment.NewLine); }
        catch { }
    }
}

static class Admin
{
    /// <summary>
    /// Overwrites dst, and clears a read-only attribute first so the overwrite is not refused. If
    /// the copy still fails, for example because the saver is running, the old file is renamed and
    /// scheduled for deletion at reboot. The copy is then retried under the free name.
    /// </summary>
    static void Replace(string src, string dst)
    {
        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
        try { File.Copy(src, dst, true); }
        catch (Exception e)
        {
            Log.Write("copy over " + dst + " failed (" + e.GetType().Name + ": " + e.Message + "), moving old copy aside");
            // The tick count makes the aside name unique, so repeated installs never collide on an
            // earlier .old file.
            string old = dst + ".old-" + DateTime.Now.Ticks;
            File.Move(dst, old);
            Native.MoveFileEx(old, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT);
            File.Copy(src, dst, true);
        }
    }

    /// <summary>
    /// Runs only in the elevated process. The order is the system .scr, then the setup copy, then
    /// the uninstall entry. An exception at any step stops the remaining steps and becomes exit
    /// code 2 in Main.
    /// </summary>
    public static void Install(string tmpScr, string setupExe)
    {
        string target = Paths.SystemScr;
        Log.Write("copying " + tmpScr + " -> " + target);
        Replace(tmpScr, target);

        Log.Write("copying setup -> " + Paths.AppSetup);
        Directory.CreateDirectory(Paths.AppDir);
        // Skips the copy when the running exe already is AppSetup, as in a Reinstall launched from
        // the install folder, since a file cannot be copied onto itself. When the exe was staged
        // in temp because it sat in OneDrive, setupExe is that temp copy.
        if (!string.Equals(Path.GetFullPath(setupExe), Path.GetFullPath(Paths.AppSetup), StringComparison.OrdinalIgnoreCase))
            Replace(setupExe, Paths.AppSetup);

        Log.Write("writing uninstall entry");
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Paths.UninstallKey))
        {
            k.SetValue("DisplayName",    "Laissez les Bons Temps Screensaver");
            k.SetValue("DisplayVersion", Paths.Version);
            k.SetValue("Publisher",      "Alex Sample (saver.example)");
            k.SetValue("URLInfoAbout",   "https://www.saver.example/bonstemps/");
            k.SetValue("DisplayIcon",    Paths.AppSetup);
            k.SetValue("InstallLocation", Paths.AppDir);
            k.SetValue("UninstallString", "\"" + Paths.AppSetup + "\" /uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is in kilobytes: the .scr length divided by 1024, plus a fixed 600. For
            // example, a 3,145,728-byte saver gives 3072 + 600 = 3672.
            k.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024 + 600), RegistryValueKind.DWord);
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        Log.Write("admin step done");
    }

    /// <summary>
    /// Runs elevated. A locked saver is renamed and deleted at reboot, as in Replace. Passing false
    /// to DeleteSubKeyTree means a missing key is not an error.
    /// </summary>
    public static void Uninstall()
    {
        string target = Paths.SystemScr;
        if (File.Exists(target))
        {
            try { File.Delete(target); }
            catch (Exception) { string old = target + ".old-" + DateTime.Now.Ticks; File.Move(target, old); Native.MoveFileEx(old, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT); }
        }
        Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
        // Our own files are locked while this process runs, so a detached cmd removes the folder a few seconds later.
        if (Directory.Exists(Paths.AppDir))
        {
            // The ping sends three echo requests about a second apart, which delays the rmdir by
            // roughly two seconds. The process is started without waiting, so Uninstall returns
            // and exits first.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.AppDir + "\"") { CreateNoWindow = true, UseShellExecute = false };
            System.Diagnostics.Process.Start(psi);
        }
    }
}

static class User
{
    /// <summary>
    /// Runs unelevated because these settings belong to the current user. The minutes are converted
    /// to seconds, so the allowed 1 to 120 gives 60 to 7200, and 5 gives 300. SPIF_UPDATE both
    /// saves the setting and broadcasts the change.
    /// </summary>
    public static void MakeCurrent(string scrPath, int minutes)
    {
        // tell the running screensaver immediately, then make it the saved one
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVETIMEOUT, (uint)(minutes * 60), IntPtr.Zero, Native.SPIF_UPDATE);
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, Native.SPIF_UPDATE);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
        {
            k.SetValue("SCRNSAVE.EXE", scrPath);
            Log.Write("screensaver path now: " + k.GetValue("SCRNSAVE.EXE") + ", wait " + minutes + " min");
        }
    }

    public static bool IsCurrent()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
        {
            string cur = k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
            // Matches the name anywhere in the path, ignoring case, so System32\BonsTemps.scr
            // counts as current. A missing key or value counts as not current.
            return cur != null && cur.IndexOf("BONSTEMPS", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static void Remove()
    {
        // The saver value is cleared, and the screensaver turned off, only when this saver is the
        // selected one. Any other user's choice is left alone.
        if (IsCurrent())
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                k.DeleteValue("SCRNSAVE.EXE", false);
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, Native.SPIF_UPDATE);
        }
        Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
    }
}

class SetupForm : Form
{
    /// <summary>
    /// Fixed at construction. It decides which controls exist, so makeCurrent, wait, preview and
    /// settings are null in uninstall mode.
    /// </summary>
    readonly bool uninstallMode;
    Label status;
    CheckBox makeCurrent;
    NumericUpDown wait;
    Button primary, preview, settings, close;

    public SetupForm(bool uninstall)
    {
        uninstallMode   = uninstall;
        Text            = uninstall ? "Uninstall Laissez les Bons Temps" : "Laissez les Bons Temps Screensaver Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;
        AutoScaleMode   = AutoScaleMode.Dpi;
        Font            = SystemFonts.MessageBoxFont;
        AutoSize        = true;
        AutoSizeMode    = AutoSizeMode.GrowAndShrink;
        Padding         = new Padding(16);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };

        var title = new Label { Text = "Laissez les Bons Temps", Font = new Font(Font.FontFamily, Font.Size * 1.8f, FontStyle.Bold), AutoSize = true };
        var blurb = new Label
        {
            AutoSize   = true,
            MaximumSize = new Size(440, 0),
            Margin     = new Padding(3, 6, 3, 12),
            Text       = uninstall
                ? "This removes the Laissez les Bons Temps screensaver from this PC."
                : "Masquerade masks, throw beads, king cakes, jester hats, trumpets, fleurs-de-lis, " +
                  "doubloons, feather plumes, crowns and drums strut in a second line, fly through " +
                  "the air in a bead toss from French Quarter balconies and gather into a giant mask, " +
                  "in purple, green and gold with 2000-nit HDR10 sparkle on HDR screens.\n\n" +
                  "Setup copies the screensaver into Windows and makes it your screensaver. " +
                  "Windows will ask once for permission."
        };

        layout.Controls.Add(title);
        layout.Controls.Add(blurb);

        if (!uninstall)
        {
            makeCurrent = new CheckBox { Text = "Make it my screensaver", Checked = true, AutoSize = true };
            var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(20, 2, 3, 6) };
            row.Controls.Add(new Label { Text = "Start after", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            wait = new NumericUpDown { Minimum = 1, Maximum = 120, Value = 5, Width = 60 };
            row.Controls.Add(wait);
            row.Controls.Add(new Label { Text = "minutes of idle time", AutoSize = true, Margin = new Padding(4, 6, 0, 0) });
            // Unchecking the box disables the whole minutes row. The value is still kept, and it
            // is ignored at install time.
            makeCurrent.CheckedChanged += (k, e) => row.Enabled = makeCurrent.Checked;
            layout.Controls.Add(makeCurrent);
            layout.Controls.Add(row);
        }

        status = new Label { AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 8, 3, 8), ForeColor = Color.FromArgb(0, 110, 50) };
        layout.Controls.Add(status);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        close   = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(84, 0), DialogResult = DialogResult.Cancel };
        // The label is chosen once from whether the .scr already sits in the system folder, then
        // set to Reinstall after a successful install.
        primary = new Button { Text = uninstall ? "Uninstall" : (File.Exists(Paths.SystemScr) ? "Reinstall" : "Install"),
                               AutoSize = true, MinimumSize = new Size(100, 0) };
        buttons.Controls.Add(close);
        buttons.Controls.Add(primary);
        if (!uninstall)
        {
            // Preview and settings stay hidden until DoInstall succeeds, because both rely on the
            // installed system copy.
            settings = new Button { Text = "Screen saver settings", AutoSize = true, Visible = false };
            preview  = new Button { Text = "Preview",               AutoSize = true, Visible = false };
            buttons.Controls.Add(settings);
            buttons.Controls.Add(preview);
            preview.Click  += (k, e) => Launch(Paths.SystemScr, "/s");
            settings.Click += (k, e) => Launch("control.exe", "desk.cpl,,@screensaver");
        }
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        AcceptButton = primary;
        CancelButton = close;

        primary.Click += (k, e) => { if (uninstallMode) DoUninstall(); else DoInstall(); };
        // The form runs with Application.Run, not ShowDialog, so the button's DialogResult alone
        // does not close it; Esc clicks it through CancelButton.
        close.Click   += (k, e) => Close();
    }

    static void Launch(string file, string args)
    {
        // With UseShellExecute off, the .scr is started directly as an executable, and /s runs it
        // full screen. Launch failures are silently ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false }); }
        catch { }
    }

    static bool InOneDrive(string path)
    {
        string full = Path.GetFullPath(path);
        foreach (string v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string dir = Environment.GetEnvironmentVariable(v);
            if (!string.IsNullOrEmpty(dir) && full.StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false only when the user declines the prompt (error 1223). A nonzero exit code from
    /// the helper throws with a pointer to the log, and other launch errors are rethrown.
    /// WaitForExit blocks the UI thread until the helper finishes.
    /// </summary>
    bool RunElevated(string mode, string extraArgs)
    {
        string self = Application.ExecutablePath;
        string tmp = null;
        // When this exe sits in a OneDrive folder, the elevated step runs from a copy in the temp folder.
        if (InOneDrive(self))
        {
            tmp = Path.Combine(Path.GetTempPath(), "BonsTempsSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(self, tmp, true);
            Log.Write("in OneDrive, running a copy from " + tmp);
        }
        string target = tmp ?? self;
        // The argument order must match Main: mode, then log path, then exe path, then the extra
        // arguments. Every path is quoted so that spaces survive.
        string args = mode + " \"" + Log.FilePath + "\" \"" + target + "\"" + extraArgs;
        // runas elevation requires the shell to launch the process, so UseShellExecute must be
        // true here.
        var psi = new System.Diagnostics.ProcessStartInfo(target, args) { Verb = "runas", UseShellExecute = true, WorkingDirectory = Path.GetTempPath() };
        try
        {
            Log.Write("asking for admin: " + mode);
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
            {
                p.WaitForExit();
                Log.Write("admin step exit code " + p.ExitCode);
                if (p.ExitCode != 0) throw new Exception("the admin step failed (code " + p.ExitCode + "). Details are in " + Log.FilePath);
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception w)
        {
            Log.Write("elevation error " + w.NativeErrorCode + ": " + w.Message);
            if (w.NativeErrorCode == 1223) return false; // they said no to the prompt
            throw;
        }
        finally { if (tmp != null) try { File.Delete(tmp); } catch { } }
    }

    void Busy(bool on)
    {
        UseWaitCursor   = on;
        primary.Enabled = !on;
        // Pumps pending messages so the wait cursor and the disabled button are painted before the
        // blocking work begins.
        Application.DoEvents();
    }

    void DoInstall()
    {
        Busy(true);
        // A fresh GUID name gives each attempt its own temp file, which the finally block deletes
        // whatever the outcome.
        string tmp = Path.Combine(Path.GetTempPath(), "BonsTemps-" + Guid.NewGuid().ToString("N") + ".scr");
        try
        {
            Log.Write("install from " + Application.ExecutablePath);
            // The saver is read from a manifest resource named exactly like ScrName. The elevated
            // process copies it from this temp path.
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(Paths.ScrName))
            using (FileStream dst = File.Create(tmp))
                src.CopyTo(dst);

            if (!RunElevated("/elevated-install", " \"" + tmp + "\""))
            {
                status.ForeColor = Color.DarkRed;
                status.Text = "Setup needs your permission to copy the screensaver into Windows. Click Install again and choose Yes.";
                return;
            }
            // The per-user settings are applied only after the elevated copy succeeded, and they
            // point at the system copy rather than the temp file.
            if (makeCurrent.Checked) User.MakeCurrent(Paths.SystemScr, (int)wait.Value);
            Log.Write("install complete");
            // The colour is reset to green because an earlier failed attempt may have left it red.
            status.ForeColor = Color.FromArgb(0, 110, 50);
            status.Text = makeCurrent.Checked
                ? "Installed. Laissez les Bons Temps is your screensaver and starts after " + wait.Value + " idle minute" + (wait.Value == 1 ? "" : "s") + ". Click Preview to see it now."
                : "Installed. Pick \"BonsTemps\" in Screen saver settings whenever you like.";
            primary.Text    = "Reinstall";
            preview.Visible  = true;
            settings.Visible = true;
        }
        catch (Exception e)
        {
            Log.Write("install failed: " + e);
            status.ForeColor = Color.DarkRed;
            status.Text = "Install failed: " + e.Message + "\nDetails: " + Log.FilePath;
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
            Busy(false);
        }
    }

    void DoUninstall()
    {
        Busy(true);
        try
        {
            Log.Write("uninstall from " + Application.ExecutablePath);
            // The elevated step runs before User.Remove, so declining the prompt leaves both the
            // system files and the user's settings untouched.
            if (!RunElevated("/elevated-uninstall", ""))
            {
                status.ForeColor = Color.DarkRed;
                status.Text = "Uninstall needs your permission to remove the screensaver from Windows. Click Uninstall again and choose Yes.";
                return;
            }
            User.Remove();
            status.ForeColor = Color.FromArgb(0, 110, 50);
            status.Text = "Laissez les Bons Temps has been removed.";
            primary.Enabled = false;
            primary.Visible = false;
            // Programs and Features runs this exe from AppDir, where it stays locked while the dialog
            // is open, so the dialog closes before the detached cmd removes that folder.
            if (string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Paths.AppSetup), StringComparison.OrdinalIgnoreCase))
                Close();
        }
        catch (Exception e)
        {
            Log.Write("uninstall failed: " + e);
            status.ForeColor = Color.DarkRed;
            status.Text = "Uninstall failed: " + e.Message + "\nDetails: " + Log.FilePath;
        }
        finally
        {
            // Busy(false) is not used here because it would unconditionally re-enable the button.
            // The button is re-enabled only while it is still visible, so a successful uninstall
            // keeps it off while a decline or failure allows a retry.
            UseWaitCursor = false;
            primary.Enabled = primary.Visible;
        }
    }
}

static class Program
{
    /// <summary>
    /// Set only in the helper process. Log.Write reads it to tag lines.
    /// </summary>
    public static bool Elevated;

    [STAThread]
    static int Main(string[] args)
    {
        // The mode is lowercased, so /UNINSTALL and /Elevated-Install match too.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (mode.StartsWith("/elevated-"))
        {
            Elevated = true;
            if (args.Length > 1) Log.FilePath = args[1];
            try
            {
                Log.Write("started " + mode);
                // args[3] is the temp .scr and args[2] is the exe path that RunElevated put on the
                // command line. Exit code 0 means success, 2 means an exception and 3 means an
                // unknown elevated mode.
                if (mode == "/elevated-install") { Admin.Install(args[3], args[2]); return 0; }
                if (mode == "/elevated-uninstall") { Admin.Uninstall(); return 0; }
                return 3;
            }
            catch (Exception e) { Log.Write("FAILED: " + e); return 2; }
        }
        // Failure is ignored, and the form still opens, only without that DPI setting.
        try { Native.SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(mode == "/uninstall"));
        return 0;
    }
}

static class Native
{
    public const uint SPI_SETSCREENSAVEACTIVE  = 17;
    public const uint SPI_SETSCREENSAVETIMEOUT = 15;
    /// <summary>
    /// This combines the flags to write the user profile and to broadcast the setting change.
    /// </summary>
    public const uint SPIF_UPDATE = 0x0003;
    public const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
    [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint winIni);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    /// <summary>
    /// With a null destination and the delay-until-reboot flag, the source file is deleted at the
    /// next restart instead of moved.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern bool MoveFileEx(string from, string to, int flags);
}

}
