/*
 * Draws a dark, semi-transparent frame around another form and keeps the two windows lined up. The
 * frame sits Padding pixels outside mainForm on each side. SyncToMe pulls the frame's bounds from
 * the main form, and OnSizeChanged pushes the frame's own bounds back through FormSyncToMe.
 * isChanged is set between the base class's begin and end resize hooks, so SyncToMe cannot undo a
 * resize that is in progress. OnSizeChanged also rebuilds the four edge strips that OnMouseMove
 * hit-tests to choose a cursor and the resizeHitCode that the base OnMouseDown sends on the next
 * left press. OnDraw paints those strips as gradients that run from transparent at the outer edge
 * to Alpha at the main form's edge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ax.Windows.Forms {
    public class BorderForm : GdiForm {
        private IContainer components = null;

        /// <summary>
        /// Edge strips in client coordinates, keyed "Top", "Bottom", "Left" and "Right" and rebuilt
        /// on every size change; a corner point lies in two strips at once.
        /// </summary>
        private Dictionary<string, Rectangle> ranges;
        /// <summary>
        /// The form this frame wraps; every sync reads or writes its bounds, so it must be non-null
        /// before the frame is shown or synced.
        /// </summary>
        private Form mainForm;
        /// <summary>
        /// True only between OnBeginChangeFormSize and OnOverChangeFormSize, while the user is
        /// resizing the frame; SyncToMe does nothing then, so the main form's old bounds cannot
        /// snap the frame back.
        /// </summary>
        private bool isChanged;

        /// <summary>
        /// Opacity at the inner edge of every gradient; it goes to Color.FromArgb, so it must stay
        /// within 0 to 255 or drawing throws.
        /// </summary>
        private int alpha;
        private Color borderColor;
        private SizeChangedMode sizeChangedMode;

        /// <summary>
        /// UseMove is off, so a left press on the frame only resizes and never drags. ranges is
        /// created before InitializeComponent because setting ClientSize there can raise
        /// OnSizeChanged, which writes into ranges.
        /// </summary>
        public BorderForm(Form form) : base() {
            Alpha = 100;
            SizeChangedMode = SizeChangedMode.All;
            UseMove = false;

            mainForm = form;

            ranges = new Dictionary<string, Rectangle>();

            InitializeComponent();
        }

        public int Alpha {
            get { return alpha; }
            set { alpha = value; }
        }

        public Color BorderColor {
            get { return borderColor; }
            set { borderColor = value; }
        }

        [Description("窗体大小改变方式")]
        [Category("行为")]
        public virtual SizeChangedMode SizeChangedMode {
            get { return sizeChangedMode; }
            set { sizeChangedMode = value; }
        }

        /// <summary>
        /// Once shown, copies TopMost and Text from the main form and widens the minimum size by
        /// the padding; for example, a main minimum of 200x100 with Padding 10 on every side gives
        /// 220x120.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);

            TopMost = mainForm.TopMost;
            MinimumSize = new Size(mainForm.MinimumSize.Width + Padding.Horizontal, mainForm.MinimumSize.Height + Padding.Vertical);
            Text = mainForm.Text;
        }

        /// <summary>
        /// Places the frame around the main form when called from outside. It does nothing before
        /// the handle exists or while the frame itself is being resized, and it hides the frame
        /// whenever the main form is minimized or maximized.
        /// </summary>
        public void SyncToMe() {
            if (!IsHandleCreated) {
                return;
            }

            if (!isChanged) {
                Visible = mainForm.WindowState == FormWindowState.Normal;

                if (mainForm.WindowState == FormWindowState.Normal) {
                    // The minus one here is undone by the plus one in FormSyncToMe: a main form at
                    // (100,100) sized 400x300 with Padding 10 gives bounds (90,90,419,319), and
                    // FormSyncToMe maps that back to (100,100) and 400x300.
                    Bounds = new Rectangle(mainForm.Left - Padding.Left, mainForm.Top - Padding.Top, mainForm.Width + Padding.Horizontal - 1, mainForm.Height + Padding.Vertical - 1);
                }
            }
        }

        /// <summary>
        /// Inverse of SyncToMe, fitting the main form inside the padding; it is skipped while the
        /// frame is hidden, so a hidden frame never moves the main form.
        /// </summary>
        private void FormSyncToMe() {
            if (!Visible) {
                return;
            }

            mainForm.Location = new Point(Left + Padding.Left, Top + Padding.Top);
            mainForm.Size = new Size(Width - Padding.Horizontal + 1, Height - Padding.Vertical + 1);
        }

        protected override void OnBeginChangeFormSize() {
            isChanged = true;
        }

        protected override void OnOverChangeFormSize() {
            isChanged = false;
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);

            // The strips overlap at the corners; with Padding 10, point (5,5) is in both Top and
            // Left, and OnMouseMove relies on that overlap to detect a corner.
            ranges["Top"] = new Rectangle(0, 0, Width, Padding.Top);
            ranges["Bottom"] = new Rectangle(0, Height - Padding.Bottom, Width, Padding.Bottom);
            ranges["Left"] = new Rectangle(0, 0, Padding.Left, Height);
            ranges["Right"] = new Rectangle(Width - Padding.Right, 0, Padding.Right, Height);

            // Pushes the new size to the main form at once, so the main form follows a frame
            // resize as it happens.
            FormSyncToMe();

            Bounds = new Rectangle(Location, Size);
        }

        /// <summary>
        /// Only hovering with no button down updates the cursor and the hit code; during a drag,
        /// while maximized, or with SizeChangedMode None, the previous values stay.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);

            if (e.Button != MouseButtons.None) {
                return;
            }

            if (WindowState == FormWindowState.Maximized) {
                return;
            }

            if (SizeChangedMode == SizeChangedMode.None) {
                return;
            }

            // Reset to the arrow first, so a point outside every strip leaves the default cursor.
            Cursor = Cursors.Default;
            // Dictionary order is not guaranteed, so each case checks the perpendicular strips
            // itself. A corner point therefore gets the same result whichever strip matches first;
            // top-left gives SizeNWSE and 0xF004 from both the Top case and the Left case.
            foreach (var item in ranges) {
                if (item.Value.Contains(e.Location)) {
                    switch (item.Key) {
                        case "Top":
                            if (SizeChangedMode == SizeChangedMode.All) {
                                if (ranges["Left"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNWSE;
                                    resizeHitCode = 0xF004;
                                }
                                else if (ranges["Right"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNESW;
                                    resizeHitCode = 0xF005;
                                }
                                else {
                                    Cursor = Cursors.SizeNS;
                                    resizeHitCode = 0xF003;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.TopDown) {
                                // In TopDown mode a corner counts as the plain top edge, and the
                                // Left and Right cases set nothing, leaving the arrow.
                                Cursor = Cursors.SizeNS;
                                resizeHitCode = 0xF003;
                            }
                            break;

                        case "Bottom":
                            if (SizeChangedMode == SizeChangedMode.All) {
                                if (ranges["Left"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNESW;
                                    resizeHitCode = 0xF007;
                                }
                                else if (ranges["Right"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNWSE;
                                    resizeHitCode = 0xF008;
                                }
                                else {
                                    Cursor = Cursors.SizeNS;
                                    resizeHitCode = 0xF006;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.TopDown) {
                                Cursor = Cursors.SizeNS;
                                resizeHitCode = 0xF006;
                            }
                            break;

                        case "Left":
                            if (SizeChangedMode == SizeChangedMode.All) {
                                if (ranges["Top"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNWSE;
                                    resizeHitCode = 0xF004;
                                }
                                else if (ranges["Bottom"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNESW;
                                    resizeHitCode = 0xF007;
                                }
                                else {
                                    Cursor = Cursors.SizeWE;
                                    resizeHitCode = 0xF001;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.LeftRight) {
                                // In LeftRight mode a corner counts as the plain side edge, and
                                // the Top and Bottom cases set nothing.
                                Cursor = Cursors.SizeWE;
                                resizeHitCode = 0xF001;
                            }
                            break;

                        case "Right":
                            if (SizeChangedMode == SizeChangedMode.All) {
                                if (ranges["Top"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNESW;
                                    resizeHitCode = 0xF005;
                                }
                                else if (ranges["Bottom"].Contains(e.Location)) {
                                    Cursor = Cursors.SizeNWSE;
                                    resizeHitCode = 0xF008;
                                }
                                else {
                                    Cursor = Cursors.SizeWE;
                                    resizeHitCode = 0xF002;
                                }
                            }
                            else if (SizeChangedMode == SizeChangedMode.LeftRight) {
                                Cursor = Cursors.SizeWE;
                                resizeHitCode = 0xF002;
                            }
                            break;
                    }

                    // Stops after the first strip that contains the point, since its case has
                    // already handled the corner.
                    break;
                }
            }
        }

        /// <summary>
        /// Paints an optional 3-pixel outline at the main form's edge, then four linear gradient
        /// bands, then four corner fills. bkColor is a fixed dark gray whose alpha ramps from 0 at
        /// the outer edge to Alpha at the inner edge.
        /// </summary>
        protected override void OnDraw(Graphics g) {
            var bkColor = Color.FromArgb(64, 64, 64);
            Brush brush = null;

            // Color.Empty, the default, means no outline is drawn.
            if (BorderColor != Color.Empty) {
                using (var pen = new Pen(BorderColor, 3)) {
                    g.DrawRectangle(pen, Padding.Left, Padding.Top, Bounds.Width - Padding.Horizontal, Bounds.Height - Padding.Vertical);
                }
            }

            if (Padding.Top > 0) {
                // The gradient runs from transparent at y 0 to Alpha at y Padding.Top, and the
                // fill spans only between the side paddings so it leaves the corners free.
                brush = new LinearGradientBrush(new Point(0, 0), new Point(0, Padding.Top), Color.FromArgb(0, bkColor), Color.FromArgb(Alpha, bkColor));
                g.FillRectangle(brush, Padding.Left, 0, Bounds.Width - Padding.Horizontal - 1, Padding.Top);
                brush.Dispose();
            }

            if (Padding.Bottom > 0) {
                // Start and end are set from the bottom edge upward, so transparency again sits at
                // the outer edge, mirroring the top band.
                brush = new LinearGradientBrush(new Point(Bounds.X, Bounds.Height), new Point(Bounds.X, Bounds.Height - Padding.Bottom), Color.FromArgb(0, bkColor), Color.FromArgb(Alpha, bkColor));
                g.FillRectangle(brush, Padding.Left, Bounds.Height - Padding.Bottom + 1, Bounds.Width - Padding.Horizontal + 1, Padding.Bottom);
                brush.Dispose();
            }

            if (Padding.Left > 0) {
                // Horizontal gradient from transparent at x 0 to Alpha at Padding.Left, covering
                // only the height between the top and bottom paddings.
                brush = new LinearGradientBrush(new Point(0, 0), new Point(Padding.Left, 0), Color.FromArgb(0, bkColor), Color.FromArgb(Alpha, bkColor));
                g.FillRectangle(brush, 0, Padding.Top, Padding.Left, Bounds.Height - Padding.Vertical);
                brush.Dispose();
            }

            if (Padding.Right > 0) {
                // Mirrors the left band from the right edge inward.
                brush = new LinearGradientBrush(new Point(Bounds.Width, 0), new Point(Bounds.Width - Padding.Right, 0), Color.FromArgb(0, bkColor), Color.FromArgb(Alpha, bkColor));
                g.FillRectangle(brush, Bounds.Width - Padding.Right + 1, Padding.Top, Padding.Right, Bounds.Height - Padding.Vertical + 1);
                brush.Dispose();
            }

            // Each corner is a quarter of an ellipse, twice the padding in size, shaded from Alpha
            // at the main form's corner to transparent, joining the two edge gradients. A corner is
            // drawn only where both of its bands exist, since an empty ellipse has no gradient.
            if (Padding.Left > 0 && Padding.Top > 0) {
                using (var gp = new GraphicsPath()) {
                    Rectangle rectangle = new Rectangle(0, 0, Padding.Left * 2, Padding.Top * 2);
                    gp.AddEllipse(rectangle);
                    using (var pathGradientBrush = new PathGradientBrush(gp)) {
                        pathGradientBrush.CenterColor = Color.FromArgb(Alpha, bkColor);
                        pathGradientBrush.CenterPoint = new PointF(Padding.Left, Padding.Top);
                        pathGradientBrush.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pathGradientBrush, rectangle, 180.0f, 90.0f);
                    }
                }
            }

            if (Padding.Right > 0 && Padding.Top > 0) {
                using (var gp = new GraphicsPath()) {
                    Rectangle rectangle = new Rectangle(Bounds.Width - Padding.Right * 2 - 1, 0, Padding.Right * 2, Padding.Top * 2);
                    gp.AddEllipse(rectangle);
                    using (var pathGradientBrush = new PathGradientBrush(gp)) {
                        pathGradientBrush.CenterColor = Color.FromArgb(Alpha, bkColor);
                        pathGradientBrush.CenterPoint = new PointF(Bounds.Width - Padding.Right - 1, Padding.Top);
                        pathGradientBrush.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pathGradientBrush, rectangle, 270.0f, 90.0f);
                    }
                }
            }

            if (Padding.Left > 0 && Padding.Bottom > 0) {
                using (var gp = new GraphicsPath()) {
                    Rectangle rectangle = new Rectangle(0, Bounds.Height - Padding.Bottom * 2, Padding.Left * 2, Padding.Bottom * 2);
                    gp.AddEllipse(rectangle);
                    using (var pathGradientBrush = new PathGradientBrush(gp)) {
                        pathGradientBrush.CenterColor = Color.FromArgb(Alpha, bkColor);
                        pathGradientBrush.CenterPoint = new PointF(Padding.Left, Bounds.Height - Padding.Bottom - 1);
                        pathGradientBrush.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pathGradientBrush, rectangle, 90.0f, 90.0f);
                    }
                }
            }

            if (Padding.Right > 1 && Padding.Bottom > 1) {
                using (var gp = new GraphicsPath()) {
                    // This corner uses Padding minus one so it meets the bottom and right strips,
                    // which are drawn one pixel further out; so both paddings must exceed one.
                    Rectangle rectangle = new Rectangle(Bounds.Width - (Padding.Right - 1) * 2, Bounds.Height - (Padding.Bottom - 1) * 2, (Padding.Right - 1) * 2, (Padding.Bottom - 1) * 2);
                    gp.AddEllipse(rectangle);
                    using (var pathGradientBrush = new PathGradientBrush(gp)) {
                        pathGradientBrush.CenterColor = Color.FromArgb(Alpha, bkColor);
                        pathGradientBrush.CenterPoint = new PointF(Bounds.Width - Padding.Right, Bounds.Height - Padding.Bottom);
                        pathGradientBrush.SurroundColors = new Color[] { Color.Transparent };
                        g.FillPie(pathGradientBrush, rectangle, 0.0f, 90.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the designer components only on explicit disposal, then lets the base release
        /// the window.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Padding starts at zero, so no strips, bands or corners exist until the caller sets
        /// Padding. ShowInTaskbar is off, so only the main form appears in the taskbar.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BorderForm));
            this.SuspendLayout();
            // 
            // BorderForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.Name = "BorderForm";
            this.Padding = new System.Windows.Forms.Padding(0);
            this.ShowInTaskbar = false;
            this.Text = "BorderForm";
            this.ResumeLayout(false);

        }
    }
}
