/*
 * Holds the shared palette and font factory, a custom-painted button, and a framed input panel.
 * ClassicButton tracks hover and press state from mouse events. It paints header kinds (the
 * default kind, Menu, Minimize and Close) itself with glyphs scaled by DPI and the form's
 * ContentZoom, and hands every other kind to NotebookPaper.DrawAction. ClassicField hosts one
 * input control, draws its frame through NotebookPaper.DrawField, and lays the child out with
 * insets scaled by its own height. A ComboBox child is placed inside a clip panel and offset using
 * native combo metrics so that only its edit area shows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PritaTia {
    internal static class ClassicInk {
        internal static readonly Color Paper = Color.FromArgb(244, 247, 241);
        internal static readonly Color White = Color.FromArgb(255, 255, 252);
        internal static readonly Color Ink = Color.FromArgb(29, 45, 58);
        internal static readonly Color Muted = Color.FromArgb(80, 98, 103);
        internal static readonly Color Rule = Color.FromArgb(174, 194, 190);
        /// <summary>
        /// The hover fill of the close button.
        /// </summary>
        internal static readonly Color CloseHover = Color.FromArgb(36, 98, 113);

        /// <summary>
        /// Returns a new Font object on every call, with bold or regular style chosen by the flag.
        /// </summary>
        internal static Font Type(float points, bool bold = false) {
            return new Font("Microsoft YaHei UI", points, bold ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    internal sealed class ClassicButton : Button {
        private readonly ClassicAction kind;
        /// <summary>
        /// This is loaded only for Submit buttons, is passed to DrawAction when painting, and is
        /// disposed in Dispose.
        /// </summary>
        private readonly System.Drawing.Image scrollSkin;
        private bool hot;
        private bool down;

        internal ClassicButton(string caption, ClassicAction action) {
            kind = action;
            if (action == ClassicAction.Submit) {
                scrollSkin = NotebookPaper.LoadScroll();
            }
            Text = caption;
            AccessibleName = caption;
            Font = ClassicInk.Type(action == ClassicAction.Submit ? 16 : 9.5f, action == ClassicAction.Submit);
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            // For header kinds this is the resting fill, and OnPaint replaces it only while the
            // pointer hovers.
            BackColor = Header ? ClassicInk.Ink : ClassicInk.Paper;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// These are the kinds this class draws itself. Every other kind is painted by
        /// NotebookPaper.DrawAction.
        /// </summary>
        private bool Header {
            get { return kind == default(ClassicAction) || kind == ClassicAction.Menu || kind == ClassicAction.Minimize || kind == ClassicAction.Close; }
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            hot = true;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hot = down = false;
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            down = true;
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            down = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (!Header) {
                NotebookPaper.DrawAction(this, e.Graphics, kind, scrollSkin, hot, down, Focused && ShowFocusCues);
                return;
            }
            // A hot Close button uses CloseHover, any other hot header button uses a dark slate,
            // and a button that is not hot uses BackColor.
            Color fill = hot ? kind == ClassicAction.Close ? ClassicInk.CloseHover : Color.FromArgb(50, 65, 73) : BackColor;
            Color mark = ClassicInk.White;
            Graphics g = e.Graphics;
            g.Clear(fill);
            // At 144 dpi with ContentZoom 1 the zoom is 1.5, giving a 2.25 px pen and a 6.6 px
            // glyph half-size. A form that is not a ReferenceMainForm counts as zoom 1.
            float zoom = g.DpiX / 96f * ((FindForm() as ReferenceMainForm)?.ContentZoom ?? 1);
            // Math.Max keeps the stroke at least 1 px wide when the zoom is small.
            using (Pen pen = new Pen(mark, Math.Max(1, 1.5f * zoom))) {
                float cx = Width / 2f;
                float cy = Height / 2f;
                float r = 4.4f * zoom;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (kind == ClassicAction.Minimize) {
                    g.DrawLine(pen, cx - r, cy, cx + r, cy);
                } else if (kind == ClassicAction.Close) {
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                } else {
                    Rectangle rect = ClientRectangle;
                    if (kind == ClassicAction.Menu) {
                        // A Menu button draws a chevron 11 zoom from the right edge and narrows
                        // the text rectangle by 12 zoom so the caption and the chevron do not
                        // overlap.
                        float x = Width - 11 * zoom;
                        g.DrawLines(pen, new[] { new PointF(x - 3 * zoom, cy - zoom), new PointF(x, cy + 2 * zoom), new PointF(x + 3 * zoom, cy - zoom) });
                        rect.Width -= (int)(12 * zoom);
                    }
                    TextRenderer.DrawText(g, Text, Font, rect, mark, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            if (Focused && ShowFocusCues) {
                // The focus rectangle is inset 4 px and drawn in the glyph colour against the
                // current fill.
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -4, -4), mark, fill);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && scrollSkin != null) {
                scrollSkin.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class ClassicField : Panel {
        private readonly Control input;
        private readonly Panel editClip;
        private readonly ComboBox list;
        private readonly bool answer;

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { internal int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ComboInfo {
            internal int Size;
            internal NativeRect EditArea, ArrowArea;
            internal int ArrowState;
            internal IntPtr Combo, Edit, List;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetComboBoxInfo(IntPtr combo, ref ComboInfo info);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr param, string text);

        internal ClassicField(Control child) {
            input = child;
            list = child as ComboBox;
            // The flag is set when the child's accessible name contains "验证码", as on the captcha
            // box in ChangePasswordForm. It selects a narrower left inset and the extra message
            // sent on handle creation.
            answer = (child.AccessibleName ?? "").Contains("验证码");
            child.ForeColor = NotebookPaper.Ink;
            child.BackColor = NotebookPaper.Field;
            BackColor = NotebookPaper.Page;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            if (list != null) {
                // The combo is nested in this panel so that OnLayout can shift it and clip away
                // everything except its edit area.
                editClip = new Panel { BackColor = NotebookPaper.Field, TabStop = false };
                Controls.Add(editClip);
                editClip.Controls.Add(child);
                // Layout needs the combo's native handle and metrics, so it reruns once the handle
                // exists and whenever the font changes.
                list.HandleCreated += (sender, e) => PerformLayout();
                list.FontChanged += (sender, e) => PerformLayout();
                list.DropDownClosed += (sender, e) => Invalidate();
            } else {
                Controls.Add(child);
            }
            if (answer) {
                // SendMessage needs a real window handle, so the message is sent from
                // HandleCreated and not from the constructor.
                child.HandleCreated += (sender, e) => SendMessage(child.Handle, 0x1501, new IntPtr(1), "四位字母");
            }
            child.GotFocus += (sender, e) => Invalidate();
            child.LostFocus += (sender, e) => Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            input.Focus();
            // A click in the right-hand strip, Height × 0.82 wide, toggles the drop-down. At a
            // height of 38 that strip is about 31 px.
            if (list != null && e.X > Width - Height * .82f) {
                list.DroppedDown = !list.DroppedDown;
            }
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            if (input == null) {
                return;
            }
            // Insets are defined for a 42 px field. At a height of 34 the zoom is about 0.81,
            // giving a left inset of 41 px (10 px for a captcha field) and a right inset of 12 px
            // (23 px for a combo).
            float zoom = Height / 42f;
            int left = (int)((answer ? 13 : 51) * zoom);
            int right = (int)((list != null ? 29 : 15) * zoom);
            int controlHeight = input.PreferredSize.Height;
            int width = Math.Max(1, Width - left - right);
            if (editClip != null) {
                // This returns until the handle exists, and the HandleCreated handler triggers
                // layout again later.
                if (!list.IsHandleCreated) {
                    return;
                }
                ComboInfo info = new ComboInfo { Size = Marshal.SizeOf(typeof(ComboInfo)) };
                if (!GetComboBoxInfo(list.Handle, ref info)) {
                    return;
                }
                int textHeight = Math.Max(1, info.EditArea.Bottom - info.EditArea.Top);
                // This is the part of the combo's client width outside the native edit area, such
                // as the arrow button.
                int hiddenWidth = list.ClientSize.Width - (info.EditArea.Right - info.EditArea.Left);
                editClip.SetBounds(left, (Height - textHeight) / 2 - (int)zoom, width, textHeight);
                // Negative offsets move the edit area's top-left corner to the clip's origin.
                // Adding hiddenWidth makes the edit area exactly as wide as the clip, so the arrow
                // falls outside it.
                list.SetBounds(-info.EditArea.Left, -info.EditArea.Top, width + hiddenWidth, controlHeight);
            } else {
                // The plain input is centred vertically and then raised by one zoom unit, the same
                // as the combo clip.
                input.SetBounds(left, (Height - controlHeight) / 2 - (int)zoom, width, controlHeight);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // ContainsFocus is also true when focus is on the child, so the frame shows focus
            // while the user is typing.
            NotebookPaper.DrawField(e.Graphics, ClientSize, input.AccessibleName ?? "", ContainsFocus, list != null);
        }
    }
}
