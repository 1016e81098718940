using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DinoSaver
{
    /// <summary>
    /// The saver's window: full screen over every monitor (/s), or a child of the host's preview
    /// window (/p), drawing with its own GL context on a Timer.
    /// </summary>
    internal class SaverForm : Form
    {
        const int GWL_STYLE = -16, WS_CHILD = 0x40000000;
        const uint PFD_DOUBLEBUFFER = 1, PFD_DRAW_TO_WINDOW = 4, PFD_SUPPORT_OPENGL = 0x20;
        readonly Settings st;
        readonly nint parent;
        readonly Timer timer = new Timer { Interval = 16 };   // about 60 frames a second
        readonly Stopwatch clock = new Stopwatch();
        nint hwnd, dc, rc;
        Renderer renderer;
        Point? mouse;

        /// <summary>
        /// parent 0: full screen; else the preview inside that window.
        /// </summary>
        public SaverForm(Settings st, nint parent)
        {
            this.st = st; this.parent = parent;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // WinForms never paints over the GL frame.
            SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            if (parent == 0)
            {
                Bounds = SystemInformation.VirtualScreen;
                TopMost = true;
                Cursor.Hide();
            }
            else
            {
                Win.GetClientRect(parent, out Win.RECT r);
                Bounds = new Rectangle(0, 0, r.R, r.B);
            }
            timer.Tick += (s, e) => Tick();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (parent != 0)
            {
                Win.SetParent(Handle, parent);
                Win.SetWindowLong(Handle, GWL_STYLE, Win.GetWindowLong(Handle, GWL_STYLE) | WS_CHILD);
            }
            hwnd = Handle;
            dc = Win.GetDC(hwnd);
            var pfd = new Win.PFD
            {
                nSize = 40, nVersion = 1, dwFlags = PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER,
                iPixelType = 0, cColorBits = 32, cDepthBits = 24,   // RGBA
            };
            Win.SetPixelFormat(dc, Win.ChoosePixelFormat(dc, ref pfd), ref pfd);
            rc = GL.wglCreateContext(dc);
            GL.wglMakeCurrent(dc, rc);
            GL.Load();
            renderer = new Renderer(st);
            clock.Start();
            timer.Start();
        }

        void Tick()
        {
            if (parent != 0 && !Win.IsWindow(parent)) { Close(); return; }
            Draw((float)clock.Elapsed.TotalSeconds);
            Win.SwapBuffers(dc);
        }

        /// <summary>
        /// Renders the frame at t seconds into the back buffer: one viewport per monitor, or the
        /// whole preview.
        /// </summary>
        public void Draw(float t)
        {
            Size c = ClientSize;
            Rectangle all = SystemInformation.VirtualScreen;
            Rectangle[] views = parent != 0 ? new[] { new Rectangle(Point.Empty, c) }
                : Screen.AllScreens.Select(s => new Rectangle(s.Bounds.X - all.X, all.Bottom - s.Bounds.Bottom,
                                                               s.Bounds.Width, s.Bounds.Height)).ToArray();
            renderer.Frame(t, c.Width, c.Height, views);
        }

        // Full screen ends on a key, a click, or a mouse move of more than a few pixels.
        void End() { if (parent == 0) Close(); }
        protected override void OnKeyDown(KeyEventArgs e) { End(); }
        protected override void OnMouseDown(MouseEventArgs e) { End(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mouse == null) mouse = e.Location;
            else if (Math.Abs(e.X - mouse.Value.X) + Math.Abs(e.Y - mouse.Value.Y) > 8) End();
        }

        // Closed, or gone with the host's window: the context and the DC go back.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                if (rc != 0) { GL.wglMakeCurrent(0, 0); GL.wglDeleteContext(rc); Win.ReleaseDC(hwnd, dc); rc = 0; }
            }
            base.Dispose(disposing);
        }
    }
}
