/*
 * Provides a borderless black window that owns an OpenGL context and draws one Renderer frame per
 * Frame call. InitGL must run first. It sets the pixel format and context, creates the Renderer
 * and, when asked, tries an Hdr10 swapchain on this window, falling back to plain double-buffered
 * OpenGL if that fails. Frame then renders either into the HDR framebuffer, which Hdr10 presents,
 * or into the default framebuffer followed by SwapBuffers. It also lowers a render scale when
 * frames run long. Keys, clicks, mouse travel in fullscreen and closing only clear Running; the
 * form never stops its own loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MardiGrasSaver
{
    class GLForm : Form
    {
        public IntPtr Dc, Ctx;
        public Renderer R;
        public bool Running = true;
        public bool Fullscreen;
        public IntPtr PreviewParent = IntPtr.Zero;
        public Hdr10 Hdr;
        public string HdrInfo = "";
        /// <summary>
        /// One clock supplies both the animation time passed to Draw and the frame timing used by
        /// the adaptive scale.
        /// </summary>
        Stopwatch clock = Stopwatch.StartNew();
        List<Rectangle> viewports = new List<Rectangle>();
        Point? mouseStart;
        double lastFrame;
        double accum;
        int frames;
        /// <summary>
        /// Render scale handed to Draw. It starts at 1 and only ever drops, never below 0.55.
        /// </summary>
        float scale = 1.0f;
        /// <summary>
        /// Hidden window whose DC holds the GL context while HDR is attempted. It stays alive on
        /// HDR success and is disposed on fallback.
        /// </summary>
        Form glHost;

        public GLForm()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Text = "Laissez les Bons Temps";
        }

        /// <summary>
        /// Both paint handlers are empty and the form is Opaque, so WinForms never paints over what
        /// OpenGL draws.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        public void InitGL(Settings st, bool tryHdr)
        {
            // When trying HDR, create the context on a separate host window and only
            // commit this window to it if HDR setup fails.
            IntPtr target = Handle;
            if (tryHdr)
            {
                glHost = new Form();
                glHost.ShowInTaskbar = false;
                target = glHost.Handle;
            }
            Dc = Win.GetDC(target);
            Win.PFD pfd = new Win.PFD();
            pfd.nSize = (ushort)Marshal.SizeOf(typeof(Win.PFD));
            pfd.nVersion = 1;
            pfd.dwFlags = Win.PFD_DRAW_TO_WINDOW | Win.PFD_SUPPORT_OPENGL | Win.PFD_DOUBLEBUFFER;
            pfd.cColorBits = 32;
            pfd.cDepthBits = 24;
            pfd.cAlphaBits = 8;
            int pf = Win.ChoosePixelFormat(Dc, ref pfd);
            if (pf == 0 || !Win.SetPixelFormat(Dc, pf, ref pfd)) throw new Exception("no OpenGL pixel format");
            Ctx = GL.wglCreateContext(Dc);
            if (Ctx == IntPtr.Zero || !GL.wglMakeCurrent(Dc, Ctx)) throw new Exception("cannot create OpenGL context");
            R = new Renderer(st);
            R.Init();
            R.PeakNits = st.PeakNits;
            if (tryHdr)
            {
                Hdr10 h = new Hdr10();
                bool ok = false;
                try { ok = h.Init(Handle, ClientSize.Width, ClientSize.Height, st.PeakNits, R, false); }
                catch (Exception e) { h.Info += "HDR init error: " + e.Message + "\n"; }
                HdrInfo = h.Info;
                if (ok) Hdr = h;
                else
                {
                    h.Dispose();
                    // commit to the SDR window after all
                    IntPtr sdrDc = Win.GetDC(Handle);
                    // The same pixel format index and descriptor are applied to this window, so
                    // the existing context can be made current on its DC.
                    if (!Win.SetPixelFormat(sdrDc, pf, ref pfd) || !GL.wglMakeCurrent(sdrDc, Ctx)) throw new Exception("SDR fallback failed");
                    // The hidden host window and its DC are no longer used.
                    Win.ReleaseDC(target, Dc);
                    glHost.Dispose();
                    Dc = sdrDc;
                }
            }
            // Sync interval 1 ties SwapBuffers to the display refresh, but only when the driver
            // supplies the swap-interval function.
            if (GL.SwapInterval != null) GL.SwapInterval(1);
        }

        void Exit() { Running = false; }

        protected override void OnKeyDown(KeyEventArgs e) { if (Fullscreen) Exit(); base.OnKeyDown(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (Fullscreen) Exit(); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Fullscreen)
            {
                // The first move only records a start point. Exit needs more than 10 pixels of x
                // plus y travel: moving from (100,100) to (106,105) is 6+5=11 and exits.
                if (!mouseStart.HasValue) mouseStart = e.Location;
                else if (Math.Abs(e.X - mouseStart.Value.X) + Math.Abs(e.Y - mouseStart.Value.Y) > 10) Exit();
            }
            base.OnMouseMove(e);
        }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); }
        protected override void OnFormClosing(FormClosingEventArgs e) { Running = false; base.OnFormClosing(e); }

        public void SetViewports(List<Rectangle> v) { viewports = v; }

        public void Frame()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            if (PreviewParent != IntPtr.Zero)
            {
                Win.RECT rc;
                Win.GetClientRect(PreviewParent, out rc);
                w = rc.R - rc.L; h = rc.B - rc.T;
                if (ClientSize.Width != w || ClientSize.Height != h) ClientSize = new Size(w, h);
            }
            // A collapsed or minimised preview gives a size under 2 pixels, and the frame is
            // skipped.
            if (w < 2 || h < 2) return;
            // An empty viewport list means one viewport covering the whole client area.
            List<Rectangle> vp = viewports.Count > 0 ? viewports : new List<Rectangle> { new Rectangle(0, 0, w, h) };
            double t = clock.Elapsed.TotalSeconds;
            if (Hdr != null)
            {
                uint fbo = Hdr.Begin();
                R.Draw(w, h, vp, t, fbo, scale, true, true);
                Hdr.End();
            }
            else
            {
                R.Draw(w, h, vp, t, 0, scale, false, false);
                Win.SwapBuffers(Dc);
            }
            // dt runs from the end of the previous frame to now, so it includes both drawing and
            // the present or buffer swap.
            double dt = clock.Elapsed.TotalSeconds - lastFrame;
            lastFrame = clock.Elapsed.TotalSeconds;

            // adaptive resolution: keep GPU cost bounded across drivers/display speeds
            if (t > 2 && dt < 0.5)
            {
                // The first 2 seconds and any stall of half a second or more are left out of the
                // average.
                accum += dt; frames++;
                if (accum > 2)
                {
                    // Average over at least 2 seconds of frames; above 1000/45 (about 22.2 ms) the
                    // scale steps down by 0.15, from 1.0 to 0.85, 0.70 and then 0.55, where it
                    // stays. For example, 100 frames in 2.5 s average 25 ms and trigger one step.
                    double ms = accum / frames * 1000;
                    if (ms > 1000.0 / 45 && scale > 0.55f) scale = Math.Max(0.55f, scale - 0.15f);
                    accum = 0; frames = 0;
                }
            }
        }
    }
}
