using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HarvestSaver
{
    /// <summary>
    /// The screensaver's window: borderless over the whole virtual screen for /s, or a child of
    /// the Screen Saver Settings preview for /p. Draws with OpenGL through Win on a timer.
    /// </summary>
    internal class SaverForm : Form
    {
        private readonly IntPtr parent;
        private readonly Choreo choreo;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Timer timer = new Timer { Interval = 15 };
        private IntPtr dc, rc;
        internal Renderer Gfx;
        private Point mouse = new Point(int.MinValue, 0);

        public SaverForm(IntPtr parent, Settings st)
        {
            this.parent = parent;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            // GL owns every pixel, so WinForms must not paint a background over it.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            if (parent == IntPtr.Zero)
            {
                Bounds = SystemInformation.VirtualScreen;
                TopMost = true;
            }
            choreo = new Choreo(1f, st);
            timer.Tick += delegate { Frame(clock.Elapsed.TotalSeconds); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (parent != IntPtr.Zero)
            {
                Win.SetWindowLong(Handle, Win.GWL_STYLE, Win.GetWindowLong(Handle, Win.GWL_STYLE) | Win.WS_CHILD);
                Win.SetParent(Handle, parent);
                Win.RECT r;
                Win.GetClientRect(parent, out r);
                Bounds = new Rectangle(0, 0, r.R - r.L, r.B - r.T);
            }
            dc = Win.GetDC(Handle);
            var pfd = new Win.PFD
            {
                nVersion = 1,
                dwFlags = Win.PFD_DRAW_TO_WINDOW | Win.PFD_SUPPORT_OPENGL | Win.PFD_DOUBLEBUFFER,
                cColorBits = 32,
                cDepthBits = 24
            };
            pfd.nSize = (ushort)Marshal.SizeOf(typeof(Win.PFD));
            Win.SetPixelFormat(dc, Win.ChoosePixelFormat(dc, ref pfd), ref pfd);
            rc = Win.wglCreateContext(dc);
            Win.wglMakeCurrent(dc, rc);
            Gfx = new Renderer();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (parent == IntPtr.Zero) Cursor.Hide();
            clock.Start();
            timer.Start();
        }

        /// <summary>Draws the scene at t seconds since start and shows it.</summary>
        internal void Frame(double t)
        {
            // The preview's host window is gone once the settings page closes or picks another
            // screensaver.
            if (parent != IntPtr.Zero && !Win.IsWindow(parent)) { Application.ExitThread(); return; }
            Gfx.Draw(choreo, t, ClientSize.Width, ClientSize.Height, Views());
            Win.SwapBuffers(dc);
        }

        /// <summary>
        /// Each screen the window covers is drawn as a scene of its own, in GL's bottom-up
        /// pixels; the preview is one.
        /// </summary>
        private Rectangle[] Views()
        {
            if (parent != IntPtr.Zero) return new[] { new Rectangle(Point.Empty, ClientSize) };
            Screen[] all = Screen.AllScreens;
            var v = new Rectangle[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                Rectangle b = all[i].Bounds;
                v[i] = new Rectangle(b.X - Left, ClientSize.Height - (b.Bottom - Top), b.Width, b.Height);
            }
            return v;
        }

        /// <summary>Only the full-screen saver ends on input; the preview leaves it to its host.</summary>
        private void Quit()
        {
            if (parent == IntPtr.Zero) Close();
        }
        protected override void OnKeyDown(KeyEventArgs e) { Quit(); }
        protected override void OnMouseDown(MouseEventArgs e) { Quit(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The first move only records where the pointer rests; a few pixels of jitter are
            // not the user.
            if (mouse.X == int.MinValue) mouse = e.Location;
            else if (Math.Abs(e.X - mouse.X) > 4 || Math.Abs(e.Y - mouse.Y) > 4) Quit();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            Win.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            Win.wglDeleteContext(rc);
            Win.ReleaseDC(Handle, dc);
            base.OnFormClosed(e);
        }
    }
}
