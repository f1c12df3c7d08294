/*
 * Draws a flat, owner-painted button that mirrors one ToolStripItem: it copies the item's text and
 * performs the item's click on each click. Mouse, keyboard and focus events keep two flags, hover
 * and down, and each change repaints. Painting clears to a colour chosen from those flags and
 * draws a top rule plus an optional left divider. It adds a glyph from FieldNotesMenu.DrawGlyph
 * when the width allows, then centres the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed class LauncherUtility : Button {
        private static readonly Color Sheet = Color.FromArgb(252, 243, 223), Edge = Color.FromArgb(211, 186, 146), Ink = Color.FromArgb(83, 58, 43);
        /// <summary>
        /// The text is copied from this item only once, in the constructor.
        /// </summary>
        private readonly ToolStripItem command;
        private readonly bool leadingRule;
        private bool hover, down;
        /// <summary>
        /// An order of 0 gets no left divider; TabIndex is order plus 2, so order 1 gives 3.
        /// </summary>
        internal LauncherUtility(ToolStripItem command, int order) {
            this.command = command;
            leadingRule = order != 0;
            TabIndex = order + 2;
            Text = AccessibleName = command.Text;
            AccessibleRole = AccessibleRole.PushButton;
            Font = ClassicInk.Type(10f, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            // These styles route all drawing through OnPaint with double buffering and a repaint
            // on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnClick(EventArgs e) { base.OnClick(e); command.PerformClick(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        /// <summary>
        /// Only the left button sets the pressed look; any other button clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = e.Button == MouseButtons.Left; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        /// <summary>
        /// Losing capture, for example when released elsewhere, clears the pressed look.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) down = false; Invalidate(); }
        /// <summary>
        /// Space shows the pressed look; releasing any key clears it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) { down = true; Invalidate(); } }
        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); down = false; Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); down = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            // Pressed takes priority over hover, and hover over the default sheet colour.
            Graphics graphics = e.Graphics; Color back = down ? Color.FromArgb(238, 214, 174) : hover ? Color.FromArgb(247, 229, 194) : Sheet;
            graphics.Clear(back);
            // The divider runs from 27% to 73% of the height; height 40 gives 10.8 to 29.2.
            using (Pen pen = new Pen(Edge)) { graphics.DrawLine(pen, 0, 0, Width, 0); if (leadingRule) graphics.DrawLine(pen, 0, Height * .27f, 0, Height * .73f); }
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The glyph is the smaller of three fifths of the height and font height plus 2. For
            // example, height 40 and font height 18 give a 20-pixel glyph with a 6-pixel gap.
            int textWidth = TextRenderer.MeasureText(graphics, Text, Font, Size.Empty, flags).Width, glyphSize = Math.Min(Height * 3 / 5, Font.Height + 2);
            // The glyph is drawn only when text, gap, glyph and 6 spare pixels fit; 40-pixel text
            // then needs a width of 72.
            int gap = Math.Max(3, glyphSize / 3); bool hasGlyph = Width >= textWidth + gap + glyphSize + 6;
            // This centres the combined block: width 100 gives (100 - 40 - 26) / 2 = 17. Pressing
            // shifts the glyph and text down 1 pixel.
            int x = Math.Max(1, (Width - textWidth - (hasGlyph ? glyphSize + gap : 0)) / 2), pressOffset = down ? 1 : 0;
            if (hasGlyph) { FieldNotesMenu.DrawGlyph(graphics, Text, new RectangleF(x, (Height - glyphSize) / 2 + pressOffset, glyphSize, glyphSize)); x += glyphSize + gap; }
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, pressOffset, Math.Max(1, Width - x), Height), Enabled ? Ink : SystemColors.GrayText, flags);
            // The focus rectangle is inset 3 pixels and drawn only when focus cues are shown.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -3, -3), Ink, back);
        }
    }
}
