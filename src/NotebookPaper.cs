/*
 * Paints a hand-drawn paper look for a form: a warm palette, a wobbly rounded "slip" outline, a
 * folded-corner tag outline, and routines that draw input fields and buttons onto a caller's
 * Graphics. Shapes are laid out against a reference height (42 units for fields and the plaque, 26
 * for the checkbox), so one set of constants serves every size. DrawAction can stretch a scroll
 * bitmap from LoadScroll with a three-slice routine, and fills a slip instead when that bitmap is
 * null. NotebookChallenge and NotebookCheck are owner-painted controls that reuse the palette and
 * Slip; the plaque shows either a decoded PNG or plain text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
namespace PritaTia
{
    // Native-scale asset and shape helpers.
    internal static class NotebookPaper
    {
        // Warm notebook palette.
        internal static readonly Color Page = Color.FromArgb(255, 247, 231);
        internal static readonly Color Field = Color.FromArgb(255, 253, 245);
        internal static readonly Color Ink = Color.FromArgb(73, 48, 36);
        internal static readonly Color Muted = Color.FromArgb(114, 91, 71);
        internal static readonly Color Teal = Color.FromArgb(57, 103, 88);
        internal static readonly Color Rule = Color.FromArgb(213, 190, 158);
        private static readonly Color Outline = Color.FromArgb(151, 114, 81);
        private static readonly Color Water = Color.FromArgb(208, 226, 210);
        private static readonly Color Apricot = Color.FromArgb(252, 219, 158);
        private static readonly Color Blush = Color.FromArgb(248, 212, 193);

        /// <summary>
        /// Returns null when the asset file is absent. The pixels are copied into a new Bitmap so
        /// the file-backed Image can be disposed at once; the caller owns the returned copy.
        /// </summary>
        internal static Image LoadScroll()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Classic", "launch-scroll.png");
            if (!File.Exists(path)) return null;
            using (Image original = Image.FromFile(path)) return new Bitmap(original);
        }

        internal static GraphicsPath Slip(float x, float y, float w, float h, float r)
        {
            // Clamps the corner size to a third of the shorter side so opposite corner curves
            // cannot cross; for example w=100, h=12, r=8 gives r=4.
            r = Math.Min(r, Math.Min(w, h) / 3f);
            float right = x + w, bottom = y + h;
            GraphicsPath path = new GraphicsPath();
            // The outline runs clockwise as alternating curves and lines: top, top-right corner,
            // right side, bottom-right corner, bottom, bottom-left corner, left side, top-left
            // corner. Each segment starts where the previous one ended. The small fixed offsets
            // such as .25 and -.55 are absolute units, not multiples of r, and give the edges
            // their slight wobble.
            path.AddBezier(x + r, y, x + (w * .32f), y + .25f, x + (w * .72f), y - .55f, right - r, y + .25f);
            path.AddBezier(right - r, y + .25f, right - (r * .25f), y, right, y + (r * .25f), right, y + r);
            path.AddLine(right, y + r, right - .45f, bottom - r);
            path.AddBezier(right - .45f, bottom - r, right - .5f, bottom - (r * .25f), right - (r * .55f), bottom, right - r, bottom);
            path.AddLine(right - r, bottom, x + (r * .85f), bottom - .55f);
            path.AddBezier(x + (r * .85f), bottom - .55f, x + (r * .3f), bottom - .7f, x, bottom - (r * .4f), x, bottom - r);
            path.AddLine(x, bottom - r, x + .4f, y + r);
            path.AddBezier(x + .4f, y + r, x + .4f, y + (r * .45f), x + (r * .4f), y, x + r, y);
            // The caller owns and must dispose the returned path.
            path.CloseFigure(); return path;
        }

        private static Pen Line(Color c, float w)
        {
            // The width is floored at .75 so that strokes stay visible when a small scale shrinks
            // them. Round caps and joins soften the ends of the hand-drawn strokes. The caller
            // disposes the pen.
            Pen p = new Pen(c, Math.Max(.75f, w));
            p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round; return p;
        }

        // Tag contour with one folded corner at the top right.
        private static GraphicsPath FoldedTag(float x, float y, float w, float h, float s)
        {
            float right = x + w, bottom = y + h;
            // small is the rounding of three corners and notch is the size of the cut corner; both
            // scale with s, so at s=1 the fold is 15 units.
            float small = 5f * s, notch = 15f * s;
            GraphicsPath p = new GraphicsPath();
            p.AddBezier(x + small, y, x + (w * .32f), y + .4f * s, x + (w * .76f), y - .5f * s, right - notch, y + .25f * s);
            // This straight diagonal cuts off the top-right corner. With the ink-tag arguments
            // from DrawField it runs from about (w-17.4s, 1.55s) to (w-2.4s, 16.3s), which is
            // where DrawField places the fold triangle.
            p.AddLine(right - notch, y + .25f * s, right, y + notch);
            p.AddLine(right, y + notch, right - .5f * s, bottom - small);
            p.AddBezier(right - .5f * s, bottom - small, right - .5f * s, bottom - 1.8f * s, right - 1.8f * s, bottom, right - small, bottom);
            p.AddLine(right - small, bottom, x + small, bottom - .6f * s);
            p.AddBezier(x + small, bottom - .6f * s, x + 1.8f * s, bottom - .7f * s, x, bottom - 2f * s, x, bottom - small);
            p.AddLine(x, bottom - small, x + .4f * s, y + small);
            p.AddBezier(x + .4f * s, y + small, x + .4f * s, y + 2f * s, x + 2f * s, y, x + small, y);
            p.CloseFigure();
            return p;
        }

        internal static void DrawField(Graphics g, Size size, string name, bool focused, bool dropdown)
        {
            // Everything is laid out for a 42-unit-high field and scaled by height, so a 63 px
            // field uses scale 1.5. Tiny sizes return without clearing or drawing anything.
            float scale = size.Height / 42f, w = size.Width, h = size.Height;
            if (h < 4 || w < 6) return;
            g.Clear(Page); g.SmoothingMode = SmoothingMode.AntiAlias;
            // The field style is chosen from substrings of name, which must not be null.
            // Containing 验证码 selects the plain slip without band or icon. Containing 密码 gives the
            // apricot band and key icon; 密码 is tested first, so it wins when 邮箱 is also present.
            // Containing 邮箱 gives the blush band and envelope, and any other name gets the water
            // band and the remaining icon.
            bool slip = name.Contains("验证码"), pass = name.Contains("密码"), mail = name.Contains("邮箱");
            Color band = pass ? Apricot : (mail ? Blush : Water);
            // The shadow shape is filled first and sits slightly offset from the ink shape. At
            // scale 1 its right edge is at w-2 against w-2.4, and its bottom is at 40.7 against
            // 38.3, so a strip shows mainly below the field.
            using (GraphicsPath shadowPath = slip ? Slip(2 * scale, 3.3f * scale, w - 4 * scale, h - 4.6f * scale, 8 * scale) : FoldedTag(2 * scale, 3.3f * scale, w - 4 * scale, h - 4.6f * scale, scale))
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(226, 207, 172))) g.FillPath(shadow, shadowPath);
            using (GraphicsPath ink = slip ? Slip(1.3f * scale, 1.3f * scale, w - 3.7f * scale, h - 5f * scale, 7.4f * scale) : FoldedTag(1.3f * scale, 1.3f * scale, w - 3.7f * scale, h - 5f * scale, scale))
            using (SolidBrush fill = new SolidBrush(Field)) using (Pen border = Line(focused ? Teal : Outline, (focused ? 1.95f : 1.25f) * scale))
            {
                g.FillPath(fill, ink);
                if (!slip)
                {
                    // Clipping to the tag keeps the square band and the fold triangle inside its
                    // curved outline. Save and Restore undo the clip before the border is drawn.
                    GraphicsState clip = g.Save(); g.SetClip(ink);
                    using (SolidBrush patch = new SolidBrush(Color.FromArgb(140, band))) g.FillRectangle(patch, 0, 0, 41.5f * scale, h);
                    // The dashed binding line sits at 42 units, just right of the 41.5-unit colour
                    // band, and stops short of both edges.
                    using (Pen binding = Line(Color.FromArgb(148, 124, 94), 1f * scale)) { binding.DashPattern = new[] { 2.4f, 2.4f }; g.DrawLine(binding, 42 * scale, 5 * scale, 42 * scale, h - 7 * scale); }
                    PointF[] tri = { new PointF(w - 17.4f * scale, 1.5f * scale), new PointF(w - 2.4f * scale, 16.5f * scale), new PointF(w - 14.1f * scale, 13.6f * scale) };
                    // The points are drawn in the order tri[0], tri[2], tri[1], so only the two
                    // inner edges of the fold are stroked. The outer diagonal is left to the
                    // border path drawn after Restore.
                    using (SolidBrush o = new SolidBrush(band)) g.FillPolygon(o, tri); using (Pen t = Line(Outline, 1.12f * scale)) g.DrawLines(t, new[] { tri[0], tri[2], tri[1] });
                    g.Restore(clip);
                }
                // The border is stroked last and without the clip, so the outline lies on top of
                // the band and the fold.
                g.DrawPath(border, ink);
            }
            if (!slip)
            {
                // The icon is drawn in unscaled 42-unit design coordinates: the origin moves to
                // the icon's slot, then everything is scaled. Restore drops this transform before
                // the chevron, which uses device units.
                GraphicsState s = g.Save(); g.TranslateTransform(8 * scale, 6.5f * scale); g.ScaleTransform(scale, scale);
                // Two overlapping ellipses of slightly different size form an irregular coloured
                // spot behind the icon.
                using (SolidBrush spot = new SolidBrush(band)) { g.FillEllipse(spot, 1, 1, 25, 25); g.FillEllipse(spot, 4, 1, 25, 23); }
                using (Pen vector = Line(Ink, 1.45f))
                {
                    if (pass)
                    {
                        using (SolidBrush o = new SolidBrush(Color.FromArgb(237, 182, 89))) g.FillEllipse(o, 4, 3, 10, 10);
                        g.DrawEllipse(vector, 4, 3, 10, 10); g.DrawEllipse(vector, 7.5f, 6.5f, 3, 3); g.DrawLines(vector, new[] { new PointF(12, 12), new PointF(21, 21), new PointF(24, 18), new PointF(22, 16), new PointF(20, 18) });
                    }
                    else if (mail)
                    {
                        using (SolidBrush fillPanel = new SolidBrush(Field)) g.FillRectangle(fillPanel, 5, 7, 19, 12);
                        g.DrawRectangle(vector, 5, 7, 19, 12); g.DrawLines(vector, new[] { new PointF(5, 7), new PointF(14, 15), new PointF(24, 7) });
                        using (SolidBrush seal = new SolidBrush(Color.FromArgb(190, 105, 73))) g.FillEllipse(seal, 12, 12, 5, 5);
                    }
                    else
                    {
                        using (SolidBrush strip = new SolidBrush(Teal)) g.FillRectangle(strip, 3.5f, 8f, 21f, 9f);
                        using (SolidBrush bar = new SolidBrush(Color.FromArgb(246, 237, 201))) g.FillRectangle(bar, 7f, 8.8f, 13f, 7f);
                        g.DrawRectangle(vector, 3.5f, 8f, 21f, 9f); g.DrawRectangle(vector, 7f, 8.8f, 13f, 7f); g.DrawArc(vector, 10.5f, 10f, 5.5f, 4f, 190, 265);
                        g.DrawLines(vector, new[] { new PointF(10.5f, 12), new PointF(9, 14), new PointF(12, 14) }); g.DrawLines(vector, new[] { new PointF(23, 16), new PointF(25, 21), new PointF(21, 19), new PointF(19, 20) });
                    }
                }
                g.Restore(s);
            }
            if (dropdown)
            {
                // The chevron is centred 16 units from the right edge at 45% of the height, and
                // spans 3 units each way.
                float x = w - 16 * scale, y = h * .45f;
                using (Pen chevron = Line(Teal, 1.8f * scale)) g.DrawLines(chevron, new[] { new PointF(x - 3 * scale, y), new PointF(x, y + 3 * scale), new PointF(x + 3 * scale, y) });
            }
        }

        // One main button owns the scroll artwork; secondaries share a compact paper capsule.
        internal static void DrawAction(Button button, Graphics g, ClassicAction kind, Image scroll, bool hot, bool down, bool focus)
        {
            int w = button.Width, h = button.Height;
            if (w < 6 || h < 4) return;
            ReferenceMainForm form = button.FindForm() as ReferenceMainForm;
            // Combines device DPI relative to 96 with the zoom of the hosting ReferenceMainForm,
            // using 1 when the host is some other form or there is none. For example, 144 DPI with
            // zoom 1.25 gives 1.875.
            float dpi = g.DpiX / 96f * (form == null ? 1f : form.ContentZoom);
            // The clear uses the parent's background so the area outside the curved shape blends
            // in.
            g.Clear(button.Parent == null ? Page : button.Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fore = Ink; Rectangle textRect = button.ClientRectangle;
            // These two exact captions force the secondary capsule even when kind is not
            // Secondary. The Submit branch is tested first, so it still takes precedence.
            bool auth = button.Text == "创建账号" || button.Text == "返回登录";
            if (kind == ClassicAction.Submit)
            {
                // edge is at least one pixel. When the button is pressed, the drawing is lowered
                // by two edges and shortened by the same amount, so its bottom stays put. For
                // example, dpi 1.5 gives edge 2 and lift 4; with h=40 the scroll is drawn at y=6
                // with height 32.
                int edge = Math.Max(1, (int)Math.Round(dpi));
                int lift = down ? edge * 2 : 0;
                Rectangle draw = new Rectangle(edge, edge + lift, w - (2 * edge), h - (2 * edge) - lift);
                // tone scales the scroll's RGB values in DrawScroll: .65 when disabled, .88 when
                // pressed, 1.1 when hovered, and 1 otherwise.
                float tone = !button.Enabled ? .65f : (down ? .88f : (hot ? 1.1f : 1f));
                if (scroll != null) DrawScroll(g, scroll, draw, tone);
                else using (SolidBrush fallback = new SolidBrush(Color.FromArgb(171, 72, 31)))
                using (GraphicsPath p = Slip(3 * dpi, 4 * dpi, w - 6 * dpi, h - 8 * dpi, 8 * dpi)) g.FillPath(fallback, p);
                // The text area starts 7% in from the left and follows the press lift, then is
                // nudged up by 1.5 dpi.
                textRect = new Rectangle((int)(w * .07f), lift - (int)(dpi * 1.5f), w - (int)(w * .07f), h);
                // A dark copy of the caption is drawn one scaled pixel lower, before the light
                // caption that is drawn at the end.
                Rectangle shadow = textRect; shadow.Offset(0, Math.Max(1, (int)Math.Round(dpi)));
                DrawText(g, button, shadow, Color.FromArgb(102, 47, 26)); fore = Color.FromArgb(255, 249, 223);
            }
            else if (kind == ClassicAction.Secondary || auth)
            {
                float inset = 1.8f * dpi;
                using (GraphicsPath p = Slip(inset, inset, w - 2f * inset, h - 2f * inset, 6 * dpi))
                using (SolidBrush b = new SolidBrush(hot ? Color.FromArgb(215, 231, 209) : (auth ? Color.FromArgb(235, 237, 211) : Color.FromArgb(244, 231, 200))))
                using (Pen line = Line(auth ? Color.FromArgb(151, 170, 141) : Rule, 1f * dpi)) { g.FillPath(b, p); g.DrawPath(line, p); }
                fore = auth ? Teal : Ink;
                if (button.Text == "换一题")
                {
                    // The refresh arrow sits at the start of a group about 51 dpi wide, centred in
                    // the button, but never closer than 6 dpi to the left edge.
                    float cx = Math.Max(6f * dpi, (w - 51f * dpi) / 2f), cy = h * .47f;
                    using (Pen arrow = Line(Teal, 1.45f * dpi)) { g.DrawArc(arrow, cx, cy - 3.4f * dpi, 7f * dpi, 7f * dpi, 38, 278); g.DrawLines(arrow, new[] { new PointF(cx + 7.2f * dpi, cy - 5f * dpi), new PointF(cx + 7.3f * dpi, cy - 1.5f * dpi), new PointF(cx + 4.1f * dpi, cy - 2.4f * dpi) }); }
                    // The caption is shifted right to leave room for the arrow.
                    textRect.X += (int)(9 * dpi); textRect.Width -= (int)(8 * dpi);
                }
            }
            else fore = hot ? Teal : Muted;
            // A disabled button overrides every branch's colour with the same greyish brown.
            DrawText(g, button, textRect, button.Enabled ? fore : Color.FromArgb(126, 112, 96));
            // The dotted focus frame is inset at least 3 px on each side. It uses the light Field
            // colour on the dark scroll and teal elsewhere.
            if (focus) { Rectangle f = Rectangle.Inflate(button.ClientRectangle, -(int)Math.Max(3, 6 * dpi), -(int)Math.Max(3, 5 * dpi)); using (Pen p = Line(kind == ClassicAction.Submit ? Field : Teal, 1f * dpi)) { p.DashStyle = DashStyle.Dot; g.DrawRectangle(p, f); } }
        }

        private static void DrawText(Graphics g, Button b, Rectangle r, Color color)
        {
            TextRenderer.DrawText(g, b.Text, b.Font, r, color, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // The end caps keep their source proportions; only the middle slice is stretched.
        private static void DrawScroll(Graphics g, Image image, Rectangle d, float tone)
        {
            // The left end cap is taken as 14.7% of the source width and the right end cap as
            // 6.7%.
            int cap = (int)(image.Width * .147), backCap = (int)(image.Width * .067);
            // Each end is resized to keep its source aspect ratio at the target height, and capped
            // at a quarter (left) or a sixth (right) of the target width. For a 1000×200 image
            // drawn into 300×40, cap=147 gives leftWidth=min(75, 29)=29, and backCap=67 gives
            // rightWidth=min(50, 13)=13. The middle 258 px then stretches 786 source pixels.
            int leftWidth = Math.Min(d.Width / 4, (int)Math.Round(cap * (double)d.Height / image.Height));
            int rightWidth = Math.Min(d.Width / 6, (int)Math.Round(backCap * (double)d.Height / image.Height));
            using (ImageAttributes attrs = new ImageAttributes())
            {
                // Mirrored wrapping makes bicubic sampling at each slice border reuse edge pixels
                // instead of blending in a transparent fringe, so the seams do not show.
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                // The default ColorMatrix is identity, so only the red, green and blue gains
                // change and alpha is kept. At tone 1 the matrix is skipped.
                if (tone != 1f) attrs.SetColorMatrix(new ColorMatrix { Matrix00 = tone, Matrix11 = tone, Matrix22 = tone });
                // This interpolation mode remains set on the caller's Graphics after the method
                // returns.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(d.X, d.Y, leftWidth, d.Height), 0, 0, cap, image.Height, GraphicsUnit.Pixel, attrs);
                g.DrawImage(image, new Rectangle(d.X + leftWidth, d.Y, d.Width - leftWidth - rightWidth, d.Height), cap, 0, image.Width - cap - backCap, image.Height, GraphicsUnit.Pixel, attrs);
                g.DrawImage(image, new Rectangle(d.Right - rightWidth, d.Y, rightWidth, d.Height), image.Width - backCap, 0, backCap, image.Height, GraphicsUnit.Pixel, attrs);
            }
        }
    }

    // A labelled plaque that shows either a bounded challenge image or its question text.
    internal sealed class NotebookChallenge : Label
    {
        /// <summary>
        /// A private copy of the decoded challenge. It is disposed when replaced, when Text
        /// changes, and when the control is disposed.
        /// </summary>
        private Bitmap challengeImage;

        internal NotebookChallenge(Control parent)
        {
            // UseMnemonic is off so an ampersand in question text is shown as written.
            AutoSize = false; UseMnemonic = false; Font = ClassicInk.Type(11, true);
            BackColor = NotebookPaper.Page; AccessibleRole = AccessibleRole.StaticText;
            Text = "验证码　加载中…";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            // The constructor adds the control to parent itself.
            parent.Controls.Add(this);
        }

        internal void ShowChallenge(System.Collections.Generic.Dictionary<string, object> data)
        {
            string image = MainForm.StringValue(data, "image", "");
            // Question text is used only when the data has no image and the question is not blank.
            // Every other case goes to ShowImage, which throws on an empty string.
            if (image.Length == 0 && !string.IsNullOrWhiteSpace(MainForm.StringValue(data, "question", "")))
            { Text = MainForm.StringValue(data, "question", ""); return; }
            ShowImage(image);
        }

        private void ShowImage(string uri)
        {
            // Only PNG data URIs of at most 32768 characters are accepted; anything else raises
            // InvalidDataException, as do bad base64 and undecodable bytes further down.
            if (uri == null || !uri.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || uri.Length > 32768)
                throw new InvalidDataException("验证码图片无效");
            // 22 is the length of the data URI prefix checked above.
            using (MemoryStream bytes = new MemoryStream(Convert.FromBase64String(uri.Substring(22))))
            using (Bitmap source = new Bitmap(bytes))
            {
                // Text must be set before the new image is stored, because a text change fires
                // OnTextChanged, which would dispose whatever image is current. The explicit
                // dispose on the next line covers the case where the text was already this value
                // and no event fired.
                Text = "四位字母，不分大小写";
                if (challengeImage != null) challengeImage.Dispose();
                // The decoded bitmap is copied so the stream and source bitmap can be disposed,
                // since a Bitmap read from a stream needs that stream kept open.
                challengeImage = new Bitmap(source);
            }
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        { if (disposing && challengeImage != null) challengeImage.Dispose(); base.Dispose(disposing); }

        /// <summary>
        /// Any text change discards the image, so setting a question afterwards switches the plaque
        /// back to text. It also keeps the accessible name in step with Text.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        { if (challengeImage != null) { challengeImage.Dispose(); challengeImage = null; } base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; float s = Height / 42f, w = Width, h = Height;
            // The background is always cleared, but the plaque is skipped below 10×6 px.
            g.Clear(NotebookPaper.Page); if (w < 10 || h < 6) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath plaque = NotebookPaper.Slip(s, 1.8f * s, w - 2.5f * s, h - 4.3f * s, 5 * s))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(248, 230, 181))) using (Pen line = new Pen(Color.FromArgb(168, 130, 77), Math.Max(1, s)))
            { g.FillPath(fill, plaque); g.DrawPath(line, plaque); }
            // Dotted perforations run near both ends of the plaque.
            using (Pen perforation = new Pen(Color.FromArgb(173, 137, 89), Math.Max(1, s))) { perforation.DashStyle = DashStyle.Dot; g.DrawLine(perforation, 11 * s, 6 * s, 11 * s, h - 7 * s); g.DrawLine(perforation, w - 9 * s, 6 * s, w - 9 * s, h - 7 * s); }
            // Page-coloured ellipses at mid-height on both ends cut notches into the plaque's
            // sides.
            using (SolidBrush paper = new SolidBrush(NotebookPaper.Page)) { g.FillEllipse(paper, -2.8f * s, h * .5f - 3f * s, 6.7f * s, 6f * s); g.FillEllipse(paper, w - 3.6f * s, h * .5f - 3f * s, 6.7f * s, 6f * s); }
            if (challengeImage != null)
            {
                // The image is fitted uniformly into the plaque minus 26 s across and 7 s down,
                // then centred. For example, w=200, h=42, s=1 and a 100×40 image give min(1.74,
                // .875)=.875, so it is drawn at 88×35 at (56, 3).
                float scale = Math.Min((w - 26 * s) / challengeImage.Width, (h - 7 * s) / challengeImage.Height);
                // Nearest-neighbour sampling with a half-pixel offset keeps the challenge's pixels
                // crisp when scaled.
                if (scale > 0) { int iw = (int)Math.Round(challengeImage.Width * scale), ih = (int)Math.Round(challengeImage.Height * scale); g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(challengeImage, new Rectangle((Width - iw) / 2, (Height - ih) / 2, iw, ih)); }
                return;
            }
            // A leading 验证码 label is dropped and whitespace trimmed, so the initial loading
            // caption shows only its remainder.
            string text = Text.StartsWith("验证码", StringComparison.Ordinal) ? Text.Substring(3).Trim() : Text;
            Rectangle r = new Rectangle((int)(14 * s), 0, (int)Math.Max(1, w - 26 * s), Height - (int)(2 * s));
            TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Text wider than the slot is redrawn in a font 82% of the size, but at least 6
            // points; it can still end in an ellipsis.
            if (TextRenderer.MeasureText(g, text, Font, Size.Empty, f).Width > r.Width)
            { using (Font small = ClassicInk.Type(Math.Max(6, Font.Size * .82f), true)) TextRenderer.DrawText(g, text, small, r, NotebookPaper.Ink, f); }
            else TextRenderer.DrawText(g, text, Font, r, NotebookPaper.Ink, f);
        }
    }

    // A true checkbox control with a crafted 15 px native-scale visual.
    internal sealed class NotebookCheck : CheckBox
    {
        /// <summary>
        /// User painting replaces the system checkbox look while keeping its checked state and
        /// keyboard behaviour.
        /// </summary>
        internal NotebookCheck()
        { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Layout targets a 26 px height; the box is 15 s square and vertically centred, so
            // Height 26 gives y=5.5.
            Graphics g = e.Graphics; float s = Height / 26f, size = 15 * s, y = (Height - size) * .5f;
            g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath box = NotebookPaper.Slip(1.3f * s, y, size, size, 3 * s))
            using (SolidBrush fill = new SolidBrush(Checked ? NotebookPaper.Teal : NotebookPaper.Field))
            using (Pen line = new Pen(Checked ? NotebookPaper.Teal : NotebookPaper.Muted, Math.Max(1, 1.25f * s))) { g.FillPath(fill, box); g.DrawPath(line, box); }
            // The tick is drawn in the light Field colour over the teal fill, using the same
            // box-relative coordinates at every scale.
            if (Checked) using (Pen tick = new Pen(NotebookPaper.Field, 2 * s)) { tick.StartCap = tick.EndCap = LineCap.Round; tick.LineJoin = LineJoin.Round; g.DrawLines(tick, new[] { new PointF(4.4f * s, y + 7.3f * s), new PointF(7.7f * s, y + 10.2f * s), new PointF(13 * s, y + 4.6f * s) }); }
            // The label starts 23 s from the left, clear of the box, and is at least 1 px wide.
            Rectangle textRect = new Rectangle((int)(23 * s), 0, Math.Max(1, Width - (int)(23 * s)), Height);
            TextRenderer.DrawText(g, Text, Font, textRect, ForeColor, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The focus frame covers the box plus the measured text, clipped to the control width,
            // and appears only when keyboard cues are shown.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 1, Math.Min(Width, (int)(23 * s) + TextRenderer.MeasureText(g, Text, Font).Width), Height - 2));
        }
    }
}
