/*
 * Drives the settings dialog on the test thread: each test starts and ends with no stored
 * settings, changes every control, leaves through OK or Cancel, then reads the registry back with
 * Settings.Load.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MardiGrasSaver;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigFormTests : IDisposable
{
    /// <summary>
    /// Passing false makes the delete do nothing when the key is absent.
    /// </summary>
    public ConfigFormTests() { Registry.CurrentUser.DeleteSubKeyTree(@"Software\BonsTempsSaver", false); }
    public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(@"Software\BonsTempsSaver", false); }

    /// <summary>
    /// Recursive: collects every descendant of type T, placing deeper ones before their parent.
    /// </summary>
    internal static T[] All<T>(Control c) { return c.Controls.Cast<Control>().SelectMany(k => All<T>(k).Concat(k is T ? new[] { (T)(object)k } : new T[0])).ToArray(); }

    // Opens the dialog the way the program does, changes every value, and leaves through the button.
    static void ChangeAndLeave(string button)
    {
        using (var cfg = new ConfigForm(Settings.Load()))
        {
            cfg.Shown += delegate
            {
                All<ComboBox>(cfg).Single().SelectedIndex = 0;
                // Ordered by Maximum, so the box with the smaller range takes 45 and the larger
                // takes 1000; the OK test shows these land in SceneSeconds and PeakNits.
                NumericUpDown[] boxes = All<NumericUpDown>(cfg).OrderBy(b => b.Maximum).ToArray();
                boxes[0].Value = 45; boxes[1].Value = 1000;
                All<CheckBox>(cfg).Single().Checked = false;
                // Clicking inside Shown closes the modal dialog, so ShowDialog returns and the
                // using disposes it.
                All<Button>(cfg).Single(b => b.Text == button).PerformClick();
            };
            cfg.ShowDialog();
        }
    }

    [Fact]
    public void OkSavesWhatTheNextRunReads()
    {
        ChangeAndLeave("OK");
        Settings s = Settings.Load();
        Assert.Equal(new object[] { 0, 45, false, 1000 }, new object[] { s.Density, s.SceneSeconds, s.Hdr, s.PeakNits });
    }

    [Fact]
    public void CancelKeepsWhatWasStored()
    {
        // Hdr and PeakNits keep their defaults, true and 2000, which the assertion after Cancel
        // expects.
        new Settings { Density = 2, SceneSeconds = 30 }.Save();
        ChangeAndLeave("Cancel");
        Settings s = Settings.Load();
        Assert.Equal(new object[] { 2, 30, true, 2000 }, new object[] { s.Density, s.SceneSeconds, s.Hdr, s.PeakNits });
    }
}
