/*
 * Builds the fixed-height game toolbar: a region label with an optional portrait on the left, then
 * a status label and reload button, with account, fullscreen, quality and zoom controls aligned
 * right. Reload, fullscreen, account and zoom clicks only call delegates supplied by the caller.
 * Quality is held here in QualityIndex and reported through QualityChanged only when the index
 * really changes. Zoom check marks move only when SetZoom is called, since a zoom click just
 * invokes changeZoom. Sizes are 96-dpi pixel values passed through S, and unless high contrast is
 * on, the nested renderer paints the paper background, a dark slanted panel behind the region
 * label and hover fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace PritaTia {
internal sealed class GameToolbar : ToolStrip {
    /// <summary>
    /// Chooses which glyph DrawMark paints for a command button.
    /// </summary>
    private enum Mark { Reload, Fullscreen, Account }
    /// <summary>
    /// Indexed by QualityIndex; the order matters because the constructor maps "Low" to 2, "High"
    /// to 1 and anything else to 0, and CycleQuality wraps modulo this length.
    /// </summary>
    private static readonly string[] Qualities = { "最佳质量", "高质量", "低质量" };
    private readonly ToolStripLabel region, status;
    private readonly ToolStripButton reconnect, fullscreen;
    private readonly ToolStripDropDownButton quality, zoom;
    private readonly int dpi;
    private readonly Font barFont, regionFont;
    private readonly Bitmap portrait;
    /// <summary>
    /// Remembers the last narrow/wide decision so OnSizeChanged rewrites button text only when the
    /// width crosses the threshold.
    /// </summary>
    private bool compact;
    internal int QualityIndex { get; private set; }
    internal string QualityName { get { return Qualities[QualityIndex]; } }
    internal event EventHandler QualityChanged;
    internal GameToolbar(int dpi, string portraitPath, string initialQuality,
        Action reload, Action toggleFullscreen, Action openAccount,
        int initialZoom, Action<int> changeZoom) {
        // dpi must be stored first because S, used just below, reads it; SuspendLayout pairs with
        // the ResumeLayout at the end so adding items costs one layout pass.
        this.dpi = dpi; SuspendLayout();
        Dock = DockStyle.None; AutoSize = false; Height = S(42);
        GripStyle = ToolStripGripStyle.Hidden;
        LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
        Padding = new Padding(S(5), 0, S(7), 0);
        // Both fonts are created here and released in Dispose.
        barFont = ClassicInk.Type(9.5f, false); regionFont = ClassicInk.Type(10, true); Font = barFont;
        BackColor = SystemInformation.HighContrast ? SystemColors.Control : SketchChromeButton.Paper;
        ForeColor = SystemInformation.HighContrast ? SystemColors.ControlText : SketchChromeButton.Ink;
        AccessibleName = "游戏工具栏";
        // In high contrast the default renderer and system colours are left in place.
        if (!SystemInformation.HighContrast) Renderer = new PaperRenderer(this);
        if (File.Exists(portraitPath)) {
            // Image.FromFile keeps the file open, so the picture is copied into a new S(32) square
            // bitmap and the source is disposed at once; if the file is missing, portrait stays
            // null and the label shows text only.
            using (Image source = Image.FromFile(portraitPath)) portrait = new Bitmap(source, S(32), S(32));
        }
        // Overflow.Never keeps the label visible on a narrow bar, and the wide right padding
        // leaves room for the slanted panel edge the renderer draws at the label's right bound;
        // white text sits on that dark panel.
        region = new ToolStripLabel("一区", portrait) { Font = regionFont, ImageScaling = ToolStripItemImageScaling.None, ForeColor = SystemInformation.HighContrast ? SystemColors.ControlText : Color.White, Margin = Padding.Empty, Padding = new Padding(S(2), 0, S(17), 0), Overflow = ToolStripItemOverflow.Never };
        status = new ToolStripLabel { Margin = new Padding(S(7), 0, S(12), 0) }; SetStatus("正在启动");
        reconnect = Command("重连  F5", "重新连接游戏（F5）", Mark.Reload, delegate { reload(); });
        zoom = new ToolStripDropDownButton {
            Alignment = ToolStripItemAlignment.Right,
            AccessibleName = "场景缩放",
            ToolTipText = "缩放人物和地图（Ctrl + 加号 / 减号，Ctrl + 0 还原）",
            Margin = new Padding(S(3), S(5), S(3), S(5)),
            Padding = new Padding(S(6), 0, S(5), 0)
        };
        // Each item stores its percent in Tag, which SetZoom reads back to place the check mark;
        // foreach gives each iteration its own percent, so every click passes its own value.
        foreach (int percent in SceneZoom.Steps) {
            ToolStripMenuItem percentItem = new ToolStripMenuItem(percent + "%") { Tag = percent };
            percentItem.Click += delegate { changeZoom(percent); };
            zoom.DropDownItems.Add(percentItem);
        }
        // If initialZoom is not one of the steps, no item gets a check mark but the button text
        // still shows the number.
        SetZoom(initialZoom);
        quality = new ToolStripDropDownButton { Alignment = ToolStripItemAlignment.Right, ShowDropDownArrow = true, AccessibleName = "选择游戏画质", ToolTipText = "选择游戏画质（F8 循环切换）", Margin = new Padding(S(3), S(5), S(3), S(5)), Padding = new Padding(S(6), 0, S(5), 0) };
        foreach (string name in Qualities) {
            ToolStripMenuItem choice = new ToolStripMenuItem(name);
            // The position is looked up at click time; it matches Qualities because the items are
            // added in that order.
            choice.Click += delegate { SelectQuality(quality.DropDownItems.IndexOf(choice)); };
            quality.DropDownItems.Add(choice);
        }
        // For example "High" selects index 1, while "Best", null or any unknown text selects 0; no
        // handler can be attached yet, so no event fires here.
        SelectQuality(initialQuality == "Low" ? 2 : initialQuality == "High" ? 1 : 0);
        // fullscreen is created late on purpose: OnSizeChanged treats it being null as "still
        // constructing", because setting Height above already raises a size change.
        fullscreen = Command("全屏  F11", "进入全屏（F11），按 Esc 返回", Mark.Fullscreen, delegate { toggleFullscreen(); });
        fullscreen.Alignment = ToolStripItemAlignment.Right;
        ToolStripButton account = Command("账号中心", "打开账号中心", Mark.Account, delegate { openAccount(); });
        account.Alignment = ToolStripItemAlignment.Right;
        Items.AddRange(new ToolStripItem[] { region, status, reconnect, account, fullscreen, quality, zoom });
        ResumeLayout();
    }
    /// <summary>
    /// Converts a 96-dpi design size to this bar's dpi.
    /// </summary>
    private int S(int pixels) { return DpiSupport.Scale(pixels, dpi); }
    internal void SetStatus(string text, bool error = false) {
        status.Text = text;
        // High contrast keeps the bar's text colour; otherwise errors show in a reddish tone and
        // normal status in green.
        status.ForeColor = SystemInformation.HighContrast ? ForeColor :
            error ? Color.FromArgb(151, 55, 43) : Color.FromArgb(49, 91, 82);
    }
    /// <summary>
    /// Wraps around: from index 2, (2 + 1) % 3 gives 0.
    /// </summary>
    internal void CycleQuality() { SelectQuality((QualityIndex + 1) % Qualities.Length); }
    internal void SetZoom(int percent) {
        zoom.Text = "缩放 · " + percent + "%";
        foreach (ToolStripItem item in zoom.DropDownItems) {
            ToolStripMenuItem choice = (ToolStripMenuItem)item;
            // Casting is valid because the constructor fills this menu only with menu items whose
            // Tag is an int percent.
            choice.Checked = (int)choice.Tag == percent;
        }
    }
    private void SelectQuality(int index) {
        // Computed before the assignment, so reselecting the current item refreshes checks and
        // text but raises no event.
        bool changed = index != QualityIndex;
        QualityIndex = index;
        for (int item = 0; item < quality.DropDownItems.Count; item++) {
            ((ToolStripMenuItem)quality.DropDownItems[item]).Checked = item == index;
        }
        quality.Text = "画质 · " + QualityName;
        // Raised after the index and text are updated, so handlers read the new QualityName.
        if (changed && QualityChanged != null) QualityChanged(this, EventArgs.Empty);
    }
    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        if (fullscreen == null) return;
        // Below the scaled 740-pixel width the shortcut hints are dropped from two labels to save
        // space.
        bool small = Width < S(740);
        if (small == compact) return;
        compact = small;
        reconnect.Text = small ? "重连" : "重连  F5";
        fullscreen.Text = small ? "全屏" : "全屏  F11";
    }
    private ToolStripButton Command(string title, string hint, Mark mark, Action action) {
        // The glyph uses the bar's ForeColor, already set in the constructor before any Command
        // call, and belongs to the button, which disposes it in its Disposed handler.
        Bitmap glyph = DrawMark(mark);
        ToolStripButton button = new ToolStripButton(title, glyph) { ToolTipText = hint, AccessibleName = hint, ImageScaling = ToolStripItemImageScaling.None, Padding = new Padding(S(5), 0, S(7), 0), Margin = new Padding(S(2), S(5), S(2), S(5)) };
        button.Disposed += delegate { glyph.Dispose(); };
        button.Click += delegate { action(); };
        return button;
    }
    private Bitmap DrawMark(Mark mark) {
        Bitmap bitmap = new Bitmap(S(19), S(16));
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
            // Drawing uses 96-dpi coordinates; at 144 dpi the scale is 1.5, so a 16-unit shape
            // covers 24 pixels.
            float scale = dpi / 96f; graphics.ScaleTransform(scale, scale);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(ForeColor, 1.5f)) {
                pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                switch (mark) {
                    case Mark.Reload:
                        // An open circle sweeping 290 degrees with an arrowhead at its upper right
                        // end.
                        graphics.DrawArc(pen, 2.5f, 3, 10, 10, 3, 290);
                        graphics.DrawLines(pen, new PointF[] { new PointF(9, 5), new PointF(13, 5), new PointF(13, 1.5f) });
                        break;
                    case Mark.Fullscreen:
                        // One L-shaped bracket is drawn four times; translating by 16 and rotating
                        // 90 degrees each pass moves it to the next corner of a 16-unit square, so
                        // the point (2, 2) lands on (14, 2) after one turn.
                        for (int corner = 0; corner < 4; corner++) {
                            graphics.DrawLines(pen, new PointF[] { new PointF(2, 6), new PointF(2, 2), new PointF(6, 2) });
                            graphics.TranslateTransform(16, 0); graphics.RotateTransform(90);
                        }
                        break;
                    case Mark.Account:
                        // Account mark: head plus shoulder arc.
                        graphics.DrawEllipse(pen, 5.2f, 1.8f, 5.6f, 5.6f);
                        graphics.DrawArc(pen, 2.5f, 8.7f, 11, 9, 185, 170);
                        break;
                }
            }
        }
        return bitmap;
    }
    protected override void Dispose(bool disposing) {
        // The base call tears down the items, and with them their glyphs, before the portrait and
        // fonts they show are released.
        base.Dispose(disposing);
        if (disposing) {
            if (portrait != null) portrait.Dispose();
            if (barFont != null) barFont.Dispose();
            if (regionFont != null) regionFont.Dispose();
        }
    }
    /// <summary>
    /// The renderer also sees the drop-down menus, which are separate strips, so each override
    /// checks for this bar and passes anything else to the stock professional look.
    /// </summary>
    private sealed class PaperRenderer : ToolStripProfessionalRenderer {
        private readonly GameToolbar bar;
        internal PaperRenderer(GameToolbar bar) { this.bar = bar; RoundedEdges = false; }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            if (!ReferenceEquals(e.ToolStrip, bar)) { base.OnRenderToolStripBackground(e); return; }
            Graphics graphics = e.Graphics;
            graphics.Clear(bar.BackColor);
            // The renderer is attached before region is created, so an early paint only clears the
            // background.
            if (bar.region == null) return;
            int split = bar.region.Bounds.Right, height = bar.Height;
            // A trapezoid from the left edge to the label's right bound, slanting in by S(7) at
            // the bottom; at 96 dpi with the label ending at 120 and height 42 the points are
            // (0,0), (120,0), (113,41) and (0,41).
            Point[] panel = { new Point(0, 0), new Point(split, 0), new Point(split - bar.S(7), height - 1), new Point(0, height - 1) };
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(44, 79, 82))) graphics.FillPolygon(fill, panel);
            // A light crease runs along the slanted edge, slightly inside the panel.
            using (Pen crease = new Pen(Color.FromArgb(168, 194, 171), bar.S(1))) graphics.DrawLine(crease, split - bar.S(5), 0, split - bar.S(12), height - 1);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            if (!ReferenceEquals(e.ToolStrip, bar)) { base.OnRenderToolStripBorder(e); return; }
            using (Pen rule = new Pen(SketchChromeButton.Rule)) e.Graphics.DrawLine(rule, 0, bar.Height - 1, bar.Width, bar.Height - 1);
        }
        private void Surface(ToolStripItemRenderEventArgs e) {
            // Nothing is drawn unless the item is hovered or pressed; pressed uses the darker
            // fill.
            ToolStripItem item = e.Item; if (!item.Selected && !item.Pressed) return;
            using (SolidBrush brush = new SolidBrush(item.Pressed ? Color.FromArgb(224, 201, 166) : Color.FromArgb(245, 228, 197))) e.Graphics.FillRectangle(brush, 0, 0, item.Width, item.Height);
            using (Pen rule = new Pen(SketchChromeButton.Rule)) e.Graphics.DrawLine(rule, 0, item.Height - 1, item.Width - 1, item.Height - 1);
        }
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) {
            // Drop-down buttons always get a sheet fill and an outline, with the hover or press
            // fill painted between them.
            if (!ReferenceEquals(e.Item.Owner, bar)) { base.OnRenderDropDownButtonBackground(e); return; }
            Rectangle bounds = new Rectangle(0, 0, e.Item.Width - 1, e.Item.Height - 1);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 252, 242))) e.Graphics.FillRectangle(fill, bounds);
            Surface(e);
            using (Pen rule = new Pen(SketchChromeButton.Rule)) e.Graphics.DrawRectangle(rule, bounds);
        }
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) {
            // Plain buttons stay transparent until hovered or pressed.
            if (ReferenceEquals(e.Item.Owner, bar)) Surface(e); else base.OnRenderButtonBackground(e);
        }
    }
}
}
