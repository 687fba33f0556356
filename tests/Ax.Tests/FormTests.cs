/*
 * These tests check the Ax form classes through small subclasses. Each subclass records its
 * overridden hook calls in a Calls list and exposes protected members to the test. TestForm covers
 * how the border-related properties are stored, window-state change events and left-button moves.
 * TestGdiForm covers the order of drawing calls when the bounds change. TestBorder wraps a main
 * form and covers bounds syncing, resize cursor bands and shadow painting into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ax.Windows.Forms;
using Xunit;
using AxForm = Ax.Windows.Forms.Form;

namespace Ax.Tests
{
    public class FormTests
    {
        /// <summary>
        /// The move hooks only record a string and do not call base, so a press adds entries to
        /// Calls and does nothing else.
        /// </summary>
        class TestForm : AxForm
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Builds a one-click MouseEventArgs at (5,5) and passes it straight to OnMouseDown, so
            /// no real input or focus is needed.
            /// </summary>
            public void Press(MouseButtons button) { OnMouseDown(new MouseEventArgs(button, 1, 5, 5, 0)); }
            public Rectangle Maximized { get { return MaximizedBounds; } }
            protected override void OnBeginMoveForm() { Calls.Add("begin move"); }
            protected override void OnOverMoveForm() { Calls.Add("over move"); }
        }

        class TestGdiForm : GdiForm
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// The entry is added before base.OnDraw runs, so it is always first in Calls for a
            /// paint pass.
            /// </summary>
            protected override void OnDraw(Graphics g)
            {
                Calls.Add("draw " + g.VisibleClipBounds.Size);
                base.OnDraw(g);
            }
            protected override void OnDrawOver() { Calls.Add("over"); }
        }

        /// <summary>
        /// Both size hooks record their entry and then call base, so the real resize logic still
        /// runs. PaintTo lets a test paint onto any Graphics, such as a bitmap.
        /// </summary>
        class TestBorder : BorderForm
        {
            public readonly List<string> Calls = new List<string>();
            public TestBorder(AxForm main) : base(main) { }
            public void RaiseShown() { OnShown(EventArgs.Empty); }
            public void MouseAt(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
            /// <summary>
            /// The press point is always (1,1). BorderBandsSetCursorByMode expects the result to
            /// follow the position of the last MouseAt, not this point.
            /// </summary>
            public void Press() { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)); }
            public void PaintTo(Graphics g) { OnDraw(g); }
            protected override void OnBeginChangeFormSize() { Calls.Add("begin size"); base.OnBeginChangeFormSize(); }
            protected override void OnOverChangeFormSize() { Calls.Add("over size"); base.OnOverChangeFormSize(); }
        }

        [Fact]
        public void FormIsBorderlessAndRaisesWindowStateChangedOnce()
        {
            using (var form = new TestForm())
            {
                form.Show();
                // Reading through the base type returns the System.Windows.Forms.Form values
                // rather than the AxForm members set below.
                var plain = (System.Windows.Forms.Form)form;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = true;
                form.ShowIcon = true;
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.True(form.MaximizeBox);
                // The underlying window stays borderless, with no maximize box and no icon, while
                // the AxForm properties report the values that were assigned.
                Assert.Equal(FormBorderStyle.None, plain.FormBorderStyle);
                Assert.False(plain.MaximizeBox);
                Assert.False(plain.ShowIcon);
            }
            // 没有窗口管理器时 X11 不执行最大化，所以在创建句柄前设置
            using (var form = new TestForm())
            {
                int changed = 0;
                form.WindowStateChanged += (s, e) => changed++;
                form.WindowState = FormWindowState.Maximized;
                form.WindowState = FormWindowState.Maximized;
                // Setting the same state twice raises WindowStateChanged only once, so the event
                // fires only when the value actually changes.
                Assert.Equal(1, changed);
                // MaximizedBounds equals the working area of the primary screen.
                Assert.Equal(Screen.PrimaryScreen.WorkingArea, form.Maximized);
                form.WindowState = FormWindowState.Normal;
                Assert.Equal(2, changed);
            }
        }

        [Fact]
        public void LeftPressMovesThroughTheWindowsCalls()
        {
            using (var form = new TestForm())
            {
                form.Show();
                // A right-button press starts no move. A left press records "begin move" and then
                // "over move".
                form.Press(MouseButtons.Right);
                Assert.Empty(form.Calls);
                form.Press(MouseButtons.Left);
                Assert.Equal(new[] { "begin move", "over move" }, form.Calls);
                // With UseMove off, a left press adds nothing, so the count stays at 2.
                form.UseMove = false;
                form.Press(MouseButtons.Left);
                Assert.Equal(2, form.Calls.Count);
            }
        }

        [Fact]
        public void GdiFormPaintsBoundsThroughDraw()
        {
            using (var form = new TestGdiForm())
            {
                Rectangle drawn = Rectangle.Empty;
                form.Draw += (s, e) => { drawn = e.ClipRectangle; form.Calls.Add("event"); };
                // Clearing removes entries from any painting done before the bounds change.
                form.Calls.Clear();
                // One paint pass follows: the clip size matches the new 200x100 size, while the
                // Draw event's ClipRectangle carries the full bounds, including the location
                // (10,20).
                form.Bounds = new Rectangle(10, 20, 200, 100);
                Assert.Equal(new[] { "draw {Width=200, Height=100}", "event", "over" }, form.Calls);
                Assert.Equal(new Rectangle(10, 20, 200, 100), drawn);
                // Refresh runs a second full pass of three entries, giving 6 in total.
                form.Refresh();
                Assert.Equal(6, form.Calls.Count);
            }
        }

        [Fact]
        public void BorderFollowsMainFormAndResizesItBack()
        {
            // The main form is at (100,100) with size 400x300, and the border padding is 10 on
            // every side.
            using (var main = new AxForm { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 400, 300), Text = "Main", TopMost = true, MinimumSize = new Size(200, 150) })
            using (var border = new TestBorder(main) { Padding = new Padding(10) })
            {
                border.SyncToMe();
                Assert.True(border.Visible);
                // Worked: x and y are 100-10=90, the width is 400+10+10-1=419 and the height is
                // 300+20-1=319.
                Assert.Equal(new Rectangle(90, 90, 419, 319), border.Bounds);

                border.Bounds = new Rectangle(50, 60, 519, 419);
                // The reverse mapping: the main form is at 50+10=60 and 60+10=70, with width
                // 519-20+1=500 and height 419-20+1=400.
                Assert.Equal(new Rectangle(60, 70, 500, 400), main.Bounds);

                border.RaiseShown();
                Assert.True(border.TopMost);
                Assert.Equal("Main", border.Text);
                // When shown, the border copies TopMost and Text, and its minimum size is the main
                // minimum plus the padding: 200+20=220 and 150+20=170.
                Assert.Equal(new Size(220, 170), border.MinimumSize);

                // After the main form is minimized, SyncToMe hides the border.
                main.WindowState = FormWindowState.Minimized;
                border.SyncToMe();
                Assert.False(border.Visible);
            }
        }

        [Fact]
        public void BorderBandsSetCursorByMode()
        {
            using (var main = new AxForm())
            using (var border = new TestBorder(main) { Padding = new Padding(10) })
            {
                // The border is 300x200 with 10-pixel bands. Point (150,100) is inside, so the
                // cursor is Default and a press starts no resize.
                border.Size = new Size(300, 200);
                border.MouseAt(150, 100);
                Assert.Equal(Cursors.Default, border.Cursor);
                border.Press();
                Assert.Empty(border.Calls);

                // Corners give diagonal cursors: (2,2) is top-left (SizeNWSE) and (298,2) is
                // top-right (SizeNESW). The bottom band (150,198) gives SizeNS.
                border.MouseAt(2, 2);
                Assert.Equal(Cursors.SizeNWSE, border.Cursor);
                border.MouseAt(298, 2);
                Assert.Equal(Cursors.SizeNESW, border.Cursor);
                border.MouseAt(150, 198);
                Assert.Equal(Cursors.SizeNS, border.Cursor);
                // A press while in a band runs "begin size" and then "over size".
                border.Press();
                Assert.Equal(new[] { "begin size", "over size" }, border.Calls);

                // In TopDown mode the left band gives no resize cursor, and even the corner gives
                // only SizeNS.
                border.SizeChangedMode = SizeChangedMode.TopDown;
                border.MouseAt(2, 100);
                Assert.Equal(Cursors.Default, border.Cursor);
                border.MouseAt(2, 2);
                Assert.Equal(Cursors.SizeNS, border.Cursor);

                // In LeftRight mode the right band gives SizeWE.
                border.SizeChangedMode = SizeChangedMode.LeftRight;
                border.MouseAt(298, 100);
                Assert.Equal(Cursors.SizeWE, border.Cursor);

                border.SizeChangedMode = SizeChangedMode.None;
                border.MouseAt(2, 2);
                Assert.Equal(Cursors.SizeWE, border.Cursor);
            }
        }

        [Fact]
        public void BorderShadowFadesOutward()
        {
            // Alpha 200 with 10-pixel bands on a 120x100 border.
            using (var main = new AxForm())
            using (var border = new TestBorder(main) { Padding = new Padding(10), Alpha = 200 })
            {
                border.Size = new Size(120, 100);
                using (var bmp = new Bitmap(border.Width, border.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) border.PaintTo(g);
                    // Row 9 is the innermost row of the top band and row 0 the outermost. The
                    // alpha must be near 200 inside and near 0 outside, so the shadow fades
                    // outward.
                    int inner = bmp.GetPixel(60, 9).A, outer = bmp.GetPixel(60, 0).A;
                    Assert.InRange(inner, 150, 200);
                    Assert.InRange(outer, 0, 30);
                    // The centre is not painted at all; only the bands carry shadow.
                    Assert.Equal(0, bmp.GetPixel(60, 50).A);
                }
                // 只有部分边有阴影时，角只画在两边都有阴影处
                foreach (var bands in new[] { new Padding(10, 0, 10, 0), new Padding(10, 10, 1, 1) })
                {
                    // The first case has only left and right bands. The second has a 10-pixel left
                    // and top and 1-pixel right and bottom bands.
                    border.Padding = bands;
                    using (var bmp = new Bitmap(border.Width, border.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bmp)) border.PaintTo(g);
                        // Pixel (9,50) is the inner edge of the left band halfway down, and it
                        // must keep the strong shadow in both cases.
                        Assert.InRange(bmp.GetPixel(9, 50).A, 150, 200);
                    }
                }
                // With a BorderColor set, the first pixel row past the top band (y=10) is exactly
                // that color.
                border.BorderColor = Color.Red;
                using (var bmp = new Bitmap(border.Width, border.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) border.PaintTo(g);
                    Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(60, 10).ToArgb());
                }
            }
        }
    }
}
