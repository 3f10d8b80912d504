/*
 * Runs the saver's /p mode against a window the test owns and reads the screen to see whether the
 * saver draws there. It also checks that /p without a usable handle fails. The helpers here are
 * shared with SaverTests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PreviewTests
{
    // Distinct colours on screen inside r, which is black until the saver draws there.
    internal static int Colours(Rectangle r)
    {
        // Pixels are copied from the screen, so anything covering r counts too; a 140 x 70 area
        // gives 9800 pixels to compare.
        using (var bmp = new Bitmap(r.Width, r.Height))
        {
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return Enumerable.Range(0, r.Width * r.Height).Select(i => bmp.GetPixel(i % r.Width, i / r.Width).ToArgb()).Distinct().Count();
        }
    }

    internal static bool WaitFor(Func<bool> done)
    {
        // Polls every 200 ms for up to 60 s, pumping messages first so the test's own form can
        // paint and resize.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 60; Thread.Sleep(200))
        {
            Application.DoEvents();
            if (done()) return true;
        }
        return false;
    }

    [Fact]
    public void PreviewDrawsInTheHostWindowFollowsItsSizeAndEndsWithIt()
    {
        // Borderless at 0,0, so client coordinates equal the screen coordinates of the rectangles
        // sampled below.
        var host = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Black, StartPosition = FormStartPosition.Manual,
                              Location = new Point(0, 0), ClientSize = new Size(160, 90) };
        host.Show();
        Application.DoEvents();
        using (Process p = SaverTests.Start(SaverTests.Saver, "/p " + host.Handle))
        {
            Assert.True(WaitFor(() => Colours(new Rectangle(10, 10, 140, 70)) > 50), "nothing drawn in the host");
            host.ClientSize = new Size(320, 180);
            // This area starts at x 180, y 100, outside the old 160 x 90 client, so colours appear
            // there only if the preview followed the new size.
            Assert.True(WaitFor(() => Colours(new Rectangle(180, 100, 130, 70)) > 50), "the preview did not grow with the host");
            Assert.False(p.HasExited);
            host.Close();
            Assert.True(WaitFor(() => p.HasExited), "the preview outlived its host");
            Assert.Equal(0, p.ExitCode);
        }
    }

    [Fact]
    public void PreviewWithoutAUsableHandleEndsWithCodeOneAndALogLine()
    {
        string log = Path.Combine(Path.GetTempPath(), "mardigras_saver.log");
        // A bare /p, and a handle that is not a number.
        foreach (string args in new[] { "/p", "/p:abc" })
        {
            // Comparing lengths rather than existence still works when earlier runs have already
            // left a log.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            int code;
            SaverTests.Run(SaverTests.Saver, args, out code);
            Assert.Equal(1, code);
            Assert.True(new FileInfo(log).Length > before, args + " logged nothing");
        }
    }
}
