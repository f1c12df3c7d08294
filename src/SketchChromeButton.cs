/*
 * A custom-painted title-bar style button. For News and Tools it draws a ticket with a scroll or
 * shuriken icon and a text label; for other marks it draws a round stamp with a minimize, close or
 * size glyph. Hover and press state come from mouse and Space key events; they only change colors
 * and add a one-unit downward shift, and each change calls Invalidate so OnPaint redraws. OnPaint
 * scales shapes by the owning ReferenceMainForm's ContentZoom times DPI/96, so the drawing helpers
 * work in fixed logical units, while text, the focus cue and the bottom rule are placed in device
 * pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed class SketchChromeButton : Button {
        internal static readonly Color Paper = Color.FromArgb(255, 246, 226);
        internal static readonly Color Ink = Color.FromArgb(83, 54, 43);
        internal static readonly Color Rule = Color.FromArgb(181, 140, 108);
        private static readonly Color Vanilla = Color.FromArgb(255, 253, 237);
        private readonly ChromeMark mark;
        private bool hover;
        private bool down;
        /// <summary>
        /// Chooses the overlapping-squares glyph for the size mark. It is a plain field, so whoever
        /// changes it must call Invalidate to see the new glyph.
        /// </summary>
        internal bool Maximized;

        internal SketchChromeButton(string text, ChromeMark mark) {
            this.mark = mark;
            Text = AccessibleName = text;
            Font = ClassicInk.Type(10F, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            // UserPaint with double buffering hands all drawing to OnPaint; the flat style with
            // border 0 leaves no system frame.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        /// <summary>
        /// Leaving also clears down, so the button does not stay drawn as pressed when released
        /// outside it.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; down = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = e.Button == MouseButtons.Left; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        /// <summary>
        /// Space mirrors a mouse press, so keyboard activation shows the same pressed look.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) { down = true; Invalidate(); } }
        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (e.KeyCode == Keys.Space) { down = false; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Clearing to the parent's color lets the button blend into its bar.
            g.Clear(Parent == null ? Paper : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState state = g.Save();
            ReferenceMainForm owner = FindForm() as ReferenceMainForm;
            // For example, a zoom of 1.25 at 144 DPI gives factor 1.875, so a 60-pixel-wide button
            // has a logical width of 32.
            float factor = (owner == null ? 1F : owner.ContentZoom) * g.DpiX / 96F;
            g.ScaleTransform(factor, factor);
            float width = Width / factor, height = Height / factor;
            if (mark == ChromeMark.News || mark == ChromeMark.Tools) {
                // The ticket is about 32 units tall, so this centers it vertically; pressing moves
                // it down one unit.
                float top = (height - 32F) / 2F + (down ? 1 : 0);
                g.TranslateTransform(2F, top);
                DrawTicket(g, width - 5F, mark == ChromeMark.News);
                // Places the 24-unit icon 10 units in from the left edge and 4 units down inside
                // the ticket.
                g.TranslateTransform(8F, 4F);
                if (mark == ChromeMark.News) { DrawScroll(g); } else { DrawShuriken(g); }
                g.Restore(state);
                // State is restored before the text, so the label rectangle is computed in pixels
                // by multiplying logical offsets by factor. It starts 35 units in, past the icon,
                // and Tools reserves 15 more units on the right for its check mark. For example,
                // at factor 1 a 120-pixel Tools button gets a 67-pixel label.
                Rectangle label = new Rectangle((int)(35F * factor), (int)((top + 1F) * factor), Width - (int)((mark == ChromeMark.Tools ? 53 : 38) * factor), (int)(30F * factor));
                TextRenderer.DrawText(g, Text, Font, label, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } else {
                g.TranslateTransform((width - 28F) / 2F, (height - 28F) / 2F + (down ? 1 : 0));
                DrawToken(g);
                g.Restore(state);
            }
            // The focus rectangle appears only when keyboard cues are shown, inset by at least 2
            // pixels.
            if (Focused && ShowFocusCues) {
                int offset = Math.Max(2, (int)(2F * factor));
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -offset, -offset), Ink, Paper);
            }
            // A one-pixel rule along the bottom edge, drawn untransformed across the full width.
            using (Pen rule = new Pen(Rule)) { g.DrawLine(rule, 0, Height - 1, Width, Height - 1); }
        }
        /// <summary>
        /// Round caps and joins soften stroke ends so lines look hand-drawn.
        /// </summary>
        private static Pen Line(Color color, float width) {
            return new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }
        private static void FillOutline(Graphics g, GraphicsPath path, Color fill, Color outline, float weight) {
            using (SolidBrush brush = new SolidBrush(fill)) { g.FillPath(brush, path); }
            using (Pen pen = Line(outline, weight)) { g.DrawPath(pen, path); }
        }
        /// <summary>
        /// A closed, slightly uneven rounded rectangle of fixed height (about 0.6 to 31 units) and
        /// width w, built from curves so the edges wobble.
        /// </summary>
        private static GraphicsPath Ticket(float w) {
            GraphicsPath path = new GraphicsPath();
            path.AddBezier(2, 8, 2, 4, 5, 2, 10, 2);
            path.AddBezier(10, 2, w * .46F, .6F, w * .73F, 2.8F, w - 10, 1.9F);
            path.AddBezier(w - 10, 1.9F, w - 5, 1.5F, w - 2, 4, w - 2, 8);
            path.AddLine(w - 2, 8, w - 2.3F, 23);
            path.AddBezier(w - 2.3F, 23, w - 2, 27, w - 5, 30, w - 11, 30);
            path.AddLine(w - 11, 30, 10, 30.4F);
            path.AddBezier(10, 30.4F, 4, 31, 2, 27, 1.8F, 23);
            path.CloseFigure();
            return path;
        }
        private void DrawTicket(Graphics g, float w, bool news) {
            Color ring = news ? Color.FromArgb(155, 108, 83) : Color.FromArgb(114, 131, 111);
            Color fill = news ? (hover ? Color.FromArgb(255, 215, 179) : Color.FromArgb(255, 233, 203)) : (hover ? Color.FromArgb(211, 231, 200) : Color.FromArgb(232, 239, 214));
            using (GraphicsPath ticket = Ticket(w)) {
                // The translucent shadow is drawn 1.4 units lower, and the state is restored so
                // the main fill and outline sit on top of it.
                GraphicsState shadow = g.Save();
                g.TranslateTransform(0F, 1.4F);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(65, ring))) { g.FillPath(brush, ticket); }
                g.Restore(shadow);
                FillOutline(g, ticket, fill, ring, 1.25F);
            }
            // The Tools ticket gets a check mark near its right end.
            if (!news) {
                using (Pen check = Line(Ink, 1.7F)) { g.DrawLines(check, new PointF[] { new PointF(w - 13, 14), new PointF(w - 10, 17), new PointF(w - 7, 13.8F) }); }
            }
        }
        /// <summary>
        /// Rotates -13 degrees around (12, 12), the center of the 24-unit icon box. Save and
        /// Restore keep the rotation out of later drawing.
        /// </summary>
        internal static void DrawScroll(Graphics g) {
            GraphicsState before = g.Save();
            g.TranslateTransform(12, 12);
            g.RotateTransform(-13);
            g.TranslateTransform(-12, -12);
            using (GraphicsPath rolled = new GraphicsPath()) {
                rolled.AddBezier(5, 5, 8, 5, 18, 6, 21, 4);
                rolled.AddBezier(21, 4, 20, 9, 18, 17, 16.8F, 19.8F);
                rolled.AddBezier(16.8F, 19.8F, 12, 22, 6, 18, 3, 20);
                rolled.AddBezier(3, 20, 5, 17, 6, 10, 5, 5);
                rolled.CloseFigure();
                FillOutline(g, rolled, Color.FromArgb(255, 245, 203), Ink, 1.4F);
            }
            // Thick ink strokes with thinner colored strokes over the same coordinates give the
            // rolled ends an outlined look.
            using (Pen grip = Line(Ink, 3.7F)) {
                g.DrawLine(grip, 4, 5, 21, 4.7F);
                g.DrawLine(grip, 3, 20, 17, 19.7F);
            }
            using (Pen mark = Line(Color.FromArgb(195, 107, 73), 1.7F)) {
                g.DrawLine(mark, 4, 5, 21, 4.7F);
                g.DrawLine(mark, 3, 20, 17, 19.7F);
            }
            using (Pen handwriting = Line(Color.FromArgb(160, 129, 95), 1.1F)) {
                g.DrawLine(handwriting, 8, 9, 16, 9.3F);
                g.DrawLine(handwriting, 7.7F, 12, 12.2F, 12.1F);
            }
            using (SolidBrush seal = new SolidBrush(Color.FromArgb(185, 80, 66))) { g.FillEllipse(seal, 12, 13.6F, 3.6F, 3.6F); }
            g.Restore(before);
        }
        /// <summary>
        /// Eight connected curves, each starting where the previous one ends, form a four-bladed
        /// outline that is rotated 15 degrees around the icon center.
        /// </summary>
        private static void DrawShuriken(Graphics g) {
            GraphicsState before = g.Save();
            g.TranslateTransform(12, 12);
            g.RotateTransform(15);
            g.TranslateTransform(-12, -12);
            using (GraphicsPath blade = new GraphicsPath()) {
                blade.AddBezier(11.6F, .8F, 15, 4.8F, 13.6F, 7.2F, 15, 8.6F);
                blade.AddBezier(15, 8.6F, 17, 10.1F, 18.5F, 9.6F, 23, 11.7F);
                blade.AddBezier(23, 11.7F, 19.5F, 15, 16.8F, 13.5F, 15.3F, 15);
                blade.AddBezier(15.3F, 15, 13.7F, 16.3F, 14.2F, 19.4F, 12.2F, 23);
                blade.AddBezier(12.2F, 23, 9, 19.8F, 10.2F, 16.4F, 8.6F, 15.2F);
                blade.AddBezier(8.6F, 15.2F, 7, 13.7F, 3.9F, 14.5F, 1, 12.3F);
                blade.AddBezier(1, 12.3F, 4.5F, 9.3F, 7.2F, 10.5F, 8.8F, 8.8F);
                blade.AddBezier(8.8F, 8.8F, 10.3F, 7.2F, 9.3F, 4.8F, 11.6F, .8F);
                FillOutline(g, blade, Color.FromArgb(124, 158, 151), Ink, 1.45F);
            }
            // Pale strokes along three blades act as edge highlights.
            using (Pen edge = Line(Color.FromArgb(234, 240, 212), 1.1F)) {
                g.DrawLine(edge, 11.5F, 3.5F, 11, 8);
                g.DrawLine(edge, 20, 12, 16.2F, 12);
                g.DrawLine(edge, 12, 20, 12.9F, 16.4F);
            }
            // The center disc is filled, then outlined with the same ellipse bounds.
            using (SolidBrush center = new SolidBrush(Color.FromArgb(247, 222, 166))) { g.FillEllipse(center, 9.7F, 9.7F, 4.6F, 4.6F); }
            using (Pen centerOutline = Line(Ink, 1.3F)) { g.DrawEllipse(centerOutline, 9.7F, 9.7F, 4.6F, 4.6F); }
            g.Restore(before);
        }
        /// <summary>
        /// Draws inside a 28-unit box. Close gets a red fill, Size green and any other mark yellow;
        /// hover lightens the fill by 0.28.
        /// </summary>
        private void DrawToken(Graphics g) {
            Color fill = mark == ChromeMark.Close ? Color.FromArgb(245, 176, 161) : (mark == ChromeMark.Size ? Color.FromArgb(190, 215, 179) : Color.FromArgb(246, 213, 142));
            if (hover) { fill = ControlPaint.Light(fill, .28F); }
            using (GraphicsPath stamp = new GraphicsPath()) {
                stamp.AddBezier(14, 1.6F, 21, .8F, 26.1F, 6, 26.4F, 12.6F);
                stamp.AddBezier(26.4F, 12.6F, 27.3F, 20, 22.2F, 25.5F, 15, 26);
                stamp.AddBezier(15, 26, 7.2F, 27, 2.1F, 22, 1.9F, 15);
                stamp.AddBezier(1.9F, 15, .8F, 8.2F, 6.4F, 2.1F, 14, 1.6F);
                // A one-unit-lower translucent copy of the stamp serves as its shadow before the
                // real fill.
                GraphicsState state = g.Save();
                g.TranslateTransform(0, 1);
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(93, 125, 89, 67))) { g.FillPath(shade, stamp); }
                g.Restore(state);
                FillOutline(g, stamp, fill, Color.FromArgb(130, 96, 73), 1.35F);
            }
            // A short pale arc starting at 205 degrees and sweeping 51 degrees highlights the
            // upper-left rim.
            using (Pen highlight = Line(Vanilla, 1.25F)) { g.DrawArc(highlight, 4.5F, 4.5F, 19, 18, 205, 51); }
            using (Pen ink = Line(Ink, 1.9F)) {
                // Minimize draws a bar and Close an X; any other mark is drawn as the size glyph,
                // a single square or, when Maximized, two overlapping squares.
                if (mark == ChromeMark.Minimize) { g.DrawLine(ink, 9.1F, 15.7F, 18.8F, 15.4F); }
                else if (mark == ChromeMark.Close) { g.DrawLine(ink, 10.2F, 9.8F, 18.1F, 18.1F); g.DrawLine(ink, 18, 9.6F, 10.1F, 18.2F); }
                else if (!Maximized) { g.DrawPolygon(ink, new PointF[] { new PointF(9.5F, 9.4F), new PointF(18.4F, 9.1F), new PointF(18.7F, 18.2F), new PointF(9.7F, 18.5F) }); }
                else {
                    g.DrawLines(ink, new PointF[] { new PointF(11, 9.6F), new PointF(11, 8.1F), new PointF(19.8F, 8.1F), new PointF(19.8F, 16.2F), new PointF(18, 16.2F) });
                    g.DrawRectangle(ink, 8.2F, 11, 8.3F, 8.3F);
                }
            }
        }
    }
}
