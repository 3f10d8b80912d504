/*
 * Runs BonsTemps.exe as a child process in its still-shot, full-screen and probe modes. The tests
 * check exit codes, printed output, written images and screen pixels. Start and Run are the launch
 * helpers that the preview tests use too.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SaverTests
{
    /// <summary>
    /// The saver exe is expected next to the test assembly.
    /// </summary>
    public static string Saver = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BonsTemps.exe");

    public static Process Start(string exe, string args)
    {
        // Standard output is redirected, so a caller that never reads it can stall the child once
        // the pipe fills; Run reads all of it.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
        return Process.Start(psi);
    }

    public static string Run(string exe, string args, out int code)
    {
        using (Process p = Start(exe, args))
        {
            // Reading to the end before waiting keeps the child from stalling on a full pipe, so
            // the 120 s wait only covers its exit.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "still running: " + args);
            code = p.ExitCode;
            return output;
        }
    }

    [Fact]
    public void ShotWritesStillsAndFiguresForEachTime()
    {
        string dir = Path.Combine(Path.GetTempPath(), "shots-" + Guid.NewGuid().ToString("N"));
        int code;
        // Arguments are the folder, width 160, height 90 and a comma-separated list of times in
        // seconds.
        string output = Run(Saver, "/shot \"" + dir + "\" 160 90 5,25.5", out code);
        Assert.Equal(0, code);
        Assert.StartsWith("GL ", output);
        foreach (string t in new[] { "5", "25.5" })
        {
            Assert.Contains("t=" + t + "  frame ", output);
            // Each image is named after its time with the point turned into an underscore, so 25.5
            // gives t25_5.png.
            using (var bmp = new Bitmap(Path.Combine(dir, "t" + t.Replace('.', '_') + ".png")))
            {
                Assert.Equal(new Size(160, 90), bmp.Size);
                int colours = Enumerable.Range(0, 160 * 90).Select(i => bmp.GetPixel(i % 160, i / 160).ToArgb()).Distinct().Count();
                Assert.True(colours > 100, "only " + colours + " colours");
            }
        }
        // One HDR10 line per requested time, so two here.
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("| HDR10: peak channel ")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FullscreenDrawsOnTheScreenAndEndsOnAMouseMoveOfMoreThanTenPixels()
    {
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        // The cursor starts at the screen centre, inside the 200 x 200 area sampled for drawing.
        var at = new Point(screen.Width / 2, screen.Height / 2);
        Cursor.Position = at;
        using (Process p = Start(Saver, "/s"))
        {
            Assert.True(PreviewTests.WaitFor(() => PreviewTests.Colours(new Rectangle(at.X - 100, at.Y - 100, 200, 200)) > 100), "nothing drawn on the screen");
            Cursor.Position = new Point(at.X + 4, at.Y);   // the first move is only the baseline
            Thread.Sleep(500);
            // 4 px past the baseline, within the 10 px allowance, so the saver must keep running.
            Cursor.Position = new Point(at.X + 8, at.Y);
            Thread.Sleep(1000);
            Assert.False(p.HasExited, "a move of 10 px or less ended the saver");
            // 56 px past the baseline, well over 10.
            Cursor.Position = new Point(at.X + 60, at.Y);
            Assert.True(p.WaitForExit(30000), "a move of more than 10 px did not end the saver");
            Assert.Equal(0, p.ExitCode);
        }
    }

    [Fact]
    public void ProbePresentsHdr10FramesOnAnHdrDisplayAndFallsBackToSdrWithout()
    {
        int code;
        // With no stored settings the probe uses the default peak of 2000 nits that the swapchain
        // line expects.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\BonsTempsSaver", false);   // the default settings
        try
        {
            // Set in this process before Start, so the child inherits it; the finally clears it so
            // the SDR run below and later tests see no HDR display.
            Environment.SetEnvironmentVariable("STUB_HDR_DISPLAY", "1");
            string hdr = Run(Saver, "/probe", out code);
            Assert.Equal(0, code);
            Assert.Contains(": HDR on, panel peak ~", hdr);
            Assert.Contains("HDR10 swapchain 256x144 (BT.2020 PQ, peak 2000 nits), readback copy", hdr);
            Assert.Contains("30 HDR10 frames presented OK", hdr);
        }
        finally { Environment.SetEnvironmentVariable("STUB_HDR_DISPLAY", null); }
        // Without the variable the probe must report the interop functions missing and fall back
        // to SDR, presenting no HDR10 frames.
        string sdr = Run(Saver, "/probe", out code);
        Assert.Equal(0, code);
        Assert.Contains("interop functions: missing", sdr);
        Assert.Contains("no display has Windows HDR on -> SDR", sdr);
        Assert.DoesNotContain("HDR10 frames", sdr);
    }
}
