/*
 * A borderless form that skips normal painting and draws itself into a 32-bit ARGB bitmap. It then
 * pushes that bitmap to the screen as a layered window with per-pixel alpha. Refresh, Invalidate
 * and the Bounds setter all redraw at once. Each redraw allocates a bitmap the size of Bounds and
 * raises Draw through OnDraw so subscribers paint into it. SetBitmap then selects it into a memory
 * DC, calls UpdateLayeredWindow at the form's position, frees the GDI objects, and finally calls
 * OnDrawOver.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Ax.Tools;

namespace Ax.Windows.Forms
{
    public class GdiForm : Form
    {
        private IContainer? components = null;

        public GdiForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides Form.Bounds rather than overriding it, so only assignments made through a GdiForm
        /// reference trigger the redraw.
        /// </summary>
        public new Rectangle Bounds
        {
            get
            {
                return base.Bounds;
            }
            set
            {
                base.Bounds = value;
                Invalidate();
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                if (DesignMode)
                    return base.CreateParams;
                var createParams = base.CreateParams;
                // Adds WS_EX_LAYERED so the window's contents come from UpdateLayeredWindow. This
                // is skipped at design time so the designer shows an ordinary form.
                createParams.ExStyle |= 0x00080000;
                return createParams;
            }
        }

        public override void Refresh()
        {
            // The new bitmap starts fully transparent and defaults to 32bpp ARGB, so it passes the
            // format check in SetBitmap. A zero width or height makes this constructor throw.
            Bitmap bitmap = new(Bounds.Width, Bounds.Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            OnDraw(graphics);
            graphics.Dispose();
            SetBitmap(bitmap);
        }

        /// <summary>
        /// Hides Control.Invalidate() and redraws synchronously instead of queuing a paint. Calls
        /// made through a Control reference still reach the base method.
        /// </summary>
        public void Invalidate()
        {
            Refresh();
        }

        private void SetBitmap(Bitmap bitmap)
        {
            // Only 32bpp ARGB carries per-pixel alpha. Any other format returns early, before the
            // window is updated and before OnDrawOver runs.
            if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
                return;
            IntPtr screenDc = Gdi32.GetDC(IntPtr.Zero);
            IntPtr hMemDc = Gdi32.CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr hPreBitmap = IntPtr.Zero;
            try
            {
                // Makes a GDI bitmap handle with a fully transparent background. The handle must
                // be released with DeleteObject, which the finally block does.
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                // The previous object is kept so it can be selected back in before the bitmap is
                // deleted.
                hPreBitmap = Gdi32.SelectObject(hMemDc, hBitmap);
                Gdi32.Size sizeWindow = new(Bounds.Width, Bounds.Height);
                Gdi32.Point pointSource = new(0, 0);
                Gdi32.Point topPos = new(Bounds.X, Bounds.Y);
                // AC_SRC_ALPHA with a constant alpha of 255 uses each pixel's own alpha without
                // scaling it.
                Gdi32.BLENDFUNCTION blend = new()
                {
                    BlendOp = Gdi32.AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = Gdi32.AC_SRC_ALPHA
                };
                // Moves and sizes the window to Bounds and replaces its contents in one call.
                // Source point (0,0) takes the whole bitmap, and the flag ULW_ALPHA applies the
                // blend.
                Gdi32.UpdateLayeredWindow(Handle, screenDc, ref topPos, ref sizeWindow, hMemDc, ref pointSource, 0U, ref blend, Gdi32.ULW_ALPHA);
            }
            finally
            {
                Gdi32.ReleaseDC(IntPtr.Zero, screenDc);
                if (hBitmap != IntPtr.Zero)
                {
                    Gdi32.SelectObject(hMemDc, hPreBitmap);
                    Gdi32.DeleteObject(hBitmap);
                }
                Gdi32.DeleteDC(hMemDc);
            }
            bitmap.Dispose();
            OnDrawOver();
        }

        /// <summary>
        /// The PaintEventArgs clip rectangle is Bounds, which is in screen coordinates rather than
        /// starting at (0,0). With no Draw subscriber the bitmap stays transparent.
        /// </summary>
        protected virtual void OnDraw(Graphics g)
        {
            if (Draw == null)
                return;
            Draw(this, new PaintEventArgs(g, Bounds));
        }

        /// <summary>
        /// Hook that runs after each bitmap has been pushed to the window; it does nothing by
        /// default.
        /// </summary>
        protected virtual void OnDrawOver()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        public event PaintEventHandler? Draw;

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.None;
            Name = nameof(GdiForm);
            Text = nameof(GdiForm);
            ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
