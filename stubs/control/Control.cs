// Stand-in for the Windows Screen Saver settings page (control.exe desk.cpl,,@screensaver): shows the
// screensaver named by SCRNSAVE.EXE in HKCU\Control Panel\Desktop running with /p in a preview panel,
// with Settings (/c) and Preview (/s) buttons. The host's part of /p, and nothing more.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

static class ScreenSaverPage
{
    static void Run(string saver, string args)
    {
        if (saver != null) Process.Start(new ProcessStartInfo(saver, args) { UseShellExecute = false });
    }

    [STAThread]
    static void Main()
    {
        string saver;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            saver = k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
        var form = new Form { Text = "Screen Saver Settings", FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(360, 290) };
        var screen = new Panel { Bounds = new Rectangle(20, 20, 320, 180), BackColor = Color.Black };
        var name = new Label { Bounds = new Rectangle(20, 212, 320, 20), Text = saver == null ? "(None)" : System.IO.Path.GetFileNameWithoutExtension(saver) };
        var settings = new Button { Text = "Settings", Bounds = new Rectangle(150, 245, 90, 28), Enabled = saver != null };
        var preview = new Button { Text = "Preview", Bounds = new Rectangle(250, 245, 90, 28), Enabled = saver != null };
        settings.Click += delegate { Run(saver, "/c"); };
        preview.Click += delegate { Run(saver, "/s"); };
        form.Controls.AddRange(new Control[] { screen, name, settings, preview });
        form.Shown += delegate { Run(saver, "/p " + screen.Handle); };
        Application.Run(form);
    }
}
