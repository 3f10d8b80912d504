/*
 * Entry point of a Windows screensaver that picks a run mode from the command line and drives a
 * GLForm render loop in that mode. Fullscreen (/s) spans every monitor with one window, gives each
 * monitor its own viewport, and may start HDR output. Preview (/p) embeds the form as a child of a
 * host window and renders SDR only. /shot renders offscreen stills to PNG and prints timing and
 * luminance statistics, and /probe reports GL and HDR support. Any other mode opens the settings
 * dialog. All modes load Settings once before dispatching, and any exception is logged and turns
 * into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MardiGrasSaver
{
    static class Program
    {
        // Diagnostics go to %TEMP%\mardigras_saver.log (the saver runs on
        // winlogon's secure desktop, so stderr is not available).
        static void Log(string msg)
        {
            // Every exception from writing the log is swallowed, so logging can never end a run or
            // hide the error that caused it.
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mardigras_saver.log"),
                    DateTime.Now.ToString() + " " + msg + Environment.NewLine);
            }
            catch { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Per-monitor v2 DPI awareness before any window is created, so
            // that the virtual screen, fullscreen windows and the preview
            // rectangle all share one physical-pixel coordinate space.
            try
            {
                // If the call returns false or throws, for example because the entry point does
                // not exist, the code falls back to system-wide DPI awareness.
                if (!Win.SetProcessDpiAwarenessContext(new IntPtr(-4))) Win.SetProcessDPIAware();
            }
            catch
            {
                try { Win.SetProcessDPIAware(); } catch { }
            }
            Application.EnableVisualStyles();

            // With no arguments the mode stays "/c", which reaches the settings dialog at the end
            // of the dispatch.
            string mode = "/c", hwnd = null;
            var pass = new List<string>();
            if (args.Length > 0)
            {
                string a = args[0].Trim();
                int colon = a.IndexOf(':');
                // Both "/p:1234" and "/p 1234" give mode "/p" and hwnd "1234"; the mode is
                // lower-cased, so "/S" also matches.
                mode = (colon > 0 ? a.Substring(0, colon) : a).ToLowerInvariant();
                if (colon > 0) hwnd = a.Substring(colon + 1);
                else if (args.Length > 1) hwnd = args[1];
                // Every argument after the first is kept, so for /shot the list is outdir, width,
                // height, times.
                for (int i = 1; i < args.Length; i++) pass.Add(args[i]);
            }
            Settings st = Settings.Load();

            try
            {
                if (mode == "/s") return RunFullscreen(st);
                // If no handle was given, hwnd is null and long.Parse throws, so the catch below
                // logs the error and returns 1.
                if (mode == "/p") return RunPreview(st, new IntPtr(long.Parse(hwnd)));
                if (mode == "/shot") return RunShots(st, pass);
                if (mode == "/probe") return RunProbe(st);
                // Every unrecognised mode, including "/c", shows the settings dialog; hwnd and
                // pass are not used here.
                using (var cfg = new ConfigForm(st)) cfg.ShowDialog();
                return 0;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Only fullscreen shows a message box and only /shot writes to stderr; preview and
                // probe failures reach only the log.
                if (mode == "/s")
                    MessageBox.Show("Laissez les Bons Temps could not start:\n\n" + ex.Message,
                        "Screensaver", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (mode == "/shot") Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Pumps window messages and renders one frame per pass until the form stops running or is
        /// disposed.
        /// </summary>
        static void Loop(GLForm f)
        {
            while (f.Running && !f.IsDisposed)
            {
                Application.DoEvents();
                // Running is checked again after DoEvents because message handlers may clear it. A
                // preview also stops once its host window is destroyed.
                if (!f.Running || (f.PreviewParent != IntPtr.Zero && !Win.IsWindow(f.PreviewParent))) break;
                f.Frame();
            }
        }

        static int RunFullscreen(Settings st)
        {
            var vs = SystemInformation.VirtualScreen;
            var f = new GLForm();
            f.Fullscreen = true;
            f.TopMost = true;
            // Cover the whole virtual desktop (all monitors).
            f.Bounds = vs;
            // Map each monitor to its viewport in GL coordinates:
            // x relative to the virtual-screen left edge, y from the
            // bottom edge (OpenGL's origin is bottom-left).
            var viewports = new List<Rectangle>();
            // Example: with the virtual screen at X=-1920, bottom 1200, a left monitor at
            // (-1920,120,1920,1080) gets viewport (0,0,1920,1080). A primary monitor at
            // (0,0,1920,1200) gets (1920,0,1920,1200).
            foreach (Screen s in Screen.AllScreens) viewports.Add(new Rectangle(
                s.Bounds.X - vs.X, vs.Bottom - s.Bounds.Bottom, s.Bounds.Width, s.Bounds.Height));
            f.SetViewports(viewports);
            f.Show();
            f.Bounds = vs;
            f.Activate();
            f.InitGL(st, st.Hdr);
            // An empty HdrInfo always logs the SDR message, whatever the reason HDR was not set
            // up.
            if (f.HdrInfo.Length > 0) Log(f.HdrInfo.TrimEnd()); else Log("SDR (HDR disabled in settings)");
            Cursor.Hide();
            Loop(f);
            f.Close();
            return 0;
        }

        static int RunPreview(Settings st, IntPtr parent)
        {
            var f = new GLForm();
            f.PreviewParent = parent;
            // Reading Handle creates the native window, so it can be reparented and restyled
            // before it is shown.
            IntPtr h = f.Handle;
            Win.SetParent(h, parent);
            const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;
            // The style is replaced outright with child and visible, which drops the border and
            // caption of a normal top-level window.
            Win.SetWindowLong(h, Win.GWL_STYLE, WS_CHILD | WS_VISIBLE);
            Win.RECT r;
            Win.GetClientRect(parent, out r);
            f.Location = new Point(0, 0);
            // Win.RECT holds edges, not a size, so width is R-L and height is B-T of the host's
            // client area.
            f.ClientSize = new Size(r.R - r.L, r.B - r.T);
            f.Show();
            f.InitGL(st, false);
            Loop(f);
            return 0;
        }

        static int RunProbe(Settings st)
        {
            var f = new GLForm();
            f.ClientSize = new Size(256, 144);
            IntPtr h = f.Handle;
            f.InitGL(st, true);
            Console.WriteLine("GL " + GL.Str(GL.GL_VERSION) + " | " + GL.Str(GL.GL_RENDERER));
            Console.WriteLine("interop functions: " + (GL.DXOpenDevice != null ? "present" : "missing"));
            Console.Write(f.HdrInfo);
            if (f.Hdr != null)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var all = new List<Rectangle> { new Rectangle(0, 0, 256, 144) };
                // Thirty frames are spaced 1/60 s apart starting at t=10. The printed figure is
                // total elapsed time divided by 30.
                for (int i = 0; i < 30; i++)
                {
                    uint t = f.Hdr.Begin();
                    f.R.Draw(256, 144, all, 10.0 + i / 60.0, t, 1f, true, true);
                    f.Hdr.End();
                }
                Console.WriteLine("30 HDR10 frames presented OK (" + (sw.Elapsed.TotalMilliseconds / 30.0).ToString("0.0") + " ms each)");
            }
            return 0;
        }

        // /shot <outdir> <width> <height> <t1[,t2,...]>
        // Renders offscreen at golden times and writes PNG stills, plus HDR10
        // luminance statistics of the PQ-encoded output.
        static int RunShots(Settings st, List<string> a)
        {
            string outdir = a[0];
            // Arguments are not checked: too few, or values that do not parse, throw and end in
            // exit code 1.
            int w = int.Parse(a[1]), ht = int.Parse(a[2]);
            // Stills always show the saver's own defaults so that
            // regression comparisons between builds are stable.
            st = new Settings();
            System.IO.Directory.CreateDirectory(outdir);
            var f = new GLForm();
            f.ClientSize = new Size(64, 64); // small window, render to FBO
            IntPtr h = f.Handle;
            f.InitGL(st, false);
            Console.WriteLine("GL " + GL.Str(GL.GL_VERSION) + " | " + GL.Str(GL.GL_RENDERER));
            uint fboSdr = f.R.FboForTexture(Renderer.MakeTexture(w, ht, GL.GL_RGBA8, GL.GL_RGBA, GL.GL_UNSIGNED_BYTE));
            uint fboHdr = f.R.FboForTexture(Renderer.MakeTexture(w, ht, GL.GL_RGBA32F, GL.GL_RGBA, GL.GL_FLOAT));
            var all = new List<Rectangle> { new Rectangle(0, 0, w, ht) };
            var px = new float[w * ht * 4];
            foreach (string ts in a[3].Split(','))
            {
                // Invariant culture makes "1.5" parse as 1.5 on every locale; the same string
                // gives the file name "t1_5.png".
                double t = double.Parse(ts, CultureInfo.InvariantCulture);
                // The first draw is a warm-up finished before the clock starts, so it is not
                // counted in the five timed frames.
                f.R.Draw(w, ht, all, t, fboSdr, 1f, false, false);
                GL.Finish();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < 5; i++) f.R.Draw(w, ht, all, t + i / 60.0, fboSdr, 1f, false, false);
                GL.Finish();
                double ms = sw.Elapsed.TotalMilliseconds / 5.0;
                // The timed loop left the frame for t+4/60 in the FBO, so t is drawn again before
                // readback.
                f.R.Draw(w, ht, all, t, fboSdr, 1f, false, false);
                using (Bitmap bmp = f.R.ReadBack(fboSdr, w, ht))
                    bmp.Save(System.IO.Path.Combine(outdir, "t" + ts.Replace('.', '_') + ".png"), ImageFormat.Png);
                // HDR10 PQ luminance stats: re-render display-encoded into
                // the HDR FBO and read it back as float.
                f.R.Draw(w, ht, all, t, fboHdr, 1f, true, false);
                GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fboHdr);
                // The array is pinned so its address stays fixed while ReadPixels writes w*h*4
                // floats into it.
                var hp = GCHandle.Alloc(px, GCHandleType.Pinned);
                GL.ReadPixels(0, 0, w, ht, GL.GL_RGBA, GL.GL_FLOAT, hp.AddrOfPinnedObject());
                hp.Free();
                var nits = new float[w * ht];
                double sum = 0; int n = 0; float peak = 0;
                for (int i = 0; i < w * ht; i++)
                {
                    float r = Pq(px[i * 4]), g = Pq(px[i * 4 + 1]), b = Pq(px[i * 4 + 2]);
                    peak = Math.Max(peak, Math.Max(r, Math.Max(g, b)));
                    nits[i] = 0.2627f * r + 0.6780f * g + 0.0593f * b;
                    sum += nits[i];
                    if (nits[i] > 1000f) n++;
                }
                // After sorting, index (int)(N*0.999) is the 99.9th percentile and N/2 the median.
                // For 1920x1080, N=2073600 gives indices 2071526 and 1036800.
                Array.Sort(nits);
                Console.WriteLine("t=" + ts + "  frame " + ms.ToString("0.0") + " ms | HDR10: peak channel " +
                    peak.ToString("0") + " nits, 99.9% luminance " + nits[(int)(nits.Length * 0.999)].ToString("0") +
                    " nits, median " + nits[nits.Length / 2].ToString("0.0") + ", mean " + (sum / nits.Length).ToString("0.0") +
                    ", >1000 nits " + (100.0 * n / nits.Length).ToString("0.00") + "% of pixels");
            }
            return 0;
        }

        /// <summary>
        /// Maps a PQ-coded value to nits, with input clamped at zero. e=0 gives 0. e=1 gives p=1,
        /// and because 1-c1 and c2-c3 both equal 672/4096, v=1 and the result is 10000 nits.
        /// </summary>
        static float Pq(float e)
        {
            const double m1 = 2610.0 / 16384.0, m2 = 2523.0 / 4096.0 * 128, c1 = 3424.0 / 4096.0, c2 = 2413.0 / 4096.0 * 32, c3 = 2392.0 / 4096.0 * 32;
            double p = Math.Pow(Math.Max(e, 0f), 1.0 / m2), v = Math.Pow(Math.Max(p - c1, 0.0) / (c2 - c3 * p), 1.0 / m1);
            return (float)(10000.0 * v);
        }
    }

    /// <summary>
    /// Value type made only of public fields with no methods, so assigning a Pose copies every
    /// field.
    /// </summary>
    struct Pose { public V3 P; public Q R; public float S, Glow, A, Calm, Tint; }
}
