/*
 * A borderless base form that starts a resize or a move on a left press by sending message 0x112
 * to its own window. Subclasses set resizeHitCode while the mouse hovers a resize zone.
 * OnMouseDown then sends that code, or the move code if UseMove is on, and wraps each send in
 * virtual begin and end hooks. The inherited border, icon and caption-box properties are hidden
 * behind stored-only replacements, and WindowState raises WindowStateChanged when it is changed
 * through it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ax.Windows.Forms {
    public class Form : System.Windows.Forms.Form {
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool SendMessage([In]IntPtr hwnd, int wMsg, int wParam, int lParam);

        /// <summary>
        /// A nonzero value makes the next left press resize instead of move; it is internal so
        /// subclasses in this assembly, such as BorderForm's mouse tracking, can set it.
        /// </summary>
        internal int resizeHitCode = 0;
        /// <summary>
        /// Client point of the last press that started a move.
        /// </summary>
        Point movePoint;
        EventHandler windowStateChenged;
        FormBorderStyle formBorderStyle;
        bool minimizeBox;
        bool maximizeBox;
        bool showIcon;
        bool useMove;
        Padding screePadding;

        /// <summary>
        /// Turns off the real window chrome through base. Later writes to the new properties below
        /// only store a value and leave the window unchanged.
        /// </summary>
        public Form()
            : base() {

            base.MinimizeBox = false;
            base.MaximizeBox = false;
            base.ShowIcon = false;
            base.FormBorderStyle = FormBorderStyle.None;

            ResumeLayout(false);

            UseMove = true;
            ScreePadding = new Padding(-1);
        }

        /// <summary>
        /// Hides the base property so that maximizing first limits MaximizedBounds to the primary
        /// screen's working area. The event fires only for changes made through this setter, and
        /// not when the value is unchanged.
        /// </summary>
        public FormWindowState WindowState {
            get {
                return base.WindowState;
            }
            set {
                if (base.WindowState == value) {
                    return;
                }

                if (value == FormWindowState.Maximized) {
                    MaximizedBounds = Screen.PrimaryScreen.WorkingArea;
                }

                base.WindowState = value;
                OnWindowStateChanged();
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new FormBorderStyle FormBorderStyle {
            get { return formBorderStyle; }
            set { formBorderStyle = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool MinimizeBox {
            get { return minimizeBox; }
            set { minimizeBox = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool MaximizeBox {
            get { return maximizeBox; }
            set { maximizeBox = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new bool ShowIcon {
            get { return showIcon; }
            set { showIcon = value; }
        }

        [Description("是否启用移动窗体")]
        [Category("行为")]
        public bool UseMove {
            get { return useMove; }
            set { useMove = value; }
        }

        [Description("桌面中不能移动到的区域")]
        [Category("行为")]
        public Padding ScreePadding {
            get { return screePadding; }
            set { screePadding = value; }
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;

                cp.Style = cp.Style | 0x20000; //append WS_MINIMIZEBOX

                return cp;
            }
        }

        /// <summary>
        /// Only the left button acts. ReleaseCapture first drops the mouse capture taken by the
        /// press. SendMessage blocks until the message is handled, so the Over hook runs after the
        /// resize or move finishes.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) {
                return;
            }

            if (resizeHitCode > 0) {
                OnBeginChangeFormSize();

                ReleaseCapture();
                SendMessage(Handle, 0x112, resizeHitCode, 0);

                OnOverChangeFormSize();
            }
            else if (UseMove && movePoint != e.Location) {
                OnBeginMoveForm();

                ReleaseCapture();
                SendMessage(Handle, 0x112, 0xF012, 0);

                OnOverMoveForm();

                movePoint = e.Location;
            }
        }

        protected virtual void OnBeginChangeFormSize() {
        }

        protected virtual void OnOverChangeFormSize() {
        }

        protected virtual void OnBeginMoveForm() {
        }

        protected virtual void OnOverMoveForm() {
        }

        /// <summary>
        /// Adds the handler with a compare-and-exchange loop that retries if another thread changed
        /// the delegate between the read and the swap, so concurrent subscriptions are not lost;
        /// remove works the same way.
        /// </summary>
        public event EventHandler WindowStateChanged {
            add {
                EventHandler handler, original;
                handler = windowStateChenged;
                do {
                    original = handler;
                    var updated = (EventHandler)Delegate.Combine(original, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref windowStateChenged, updated, original);
                } while (handler != original);
            }
            remove {
                EventHandler handler, original;
                handler = windowStateChenged;
                do {
                    original = handler;
                    var updated = (EventHandler)Delegate.Remove(original, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref windowStateChenged, updated, original);
                } while (handler != original);
            }
        }

        /// <summary>
        /// Raises the event with empty arguments; within this class it is called only from the
        /// WindowState setter.
        /// </summary>
        protected virtual void OnWindowStateChanged() {
            if (windowStateChenged != null) {
                windowStateChenged(this, new EventArgs());
            }
        }
    }
}
