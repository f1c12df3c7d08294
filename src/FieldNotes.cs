/*
 * Custom painting and saved preferences for a launcher window. FieldNotesMenu replaces the
 * professional renderer's menu drawing with a flat warm palette. When a drop-down shows its image
 * margin, it also paints a small vector glyph for each item, chosen by the item's text through
 * DrawGlyph. ThemePanel loads a background picture once when it is constructed and paints it, or a
 * gradient if the file is absent, under a translucent dark overlay. UserSettings round-trips
 * account and quality preferences through a JSON file under local application data, repairs
 * whatever it reads and falls back to defaults when reading or writing fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Win32;

namespace PritaTia
{
    sealed class FieldNotesMenu : ToolStripProfessionalRenderer
    {
        internal FieldNotesMenu()
        {
            // Turns off the rounded corner pixels the professional renderer would otherwise draw,
            // so the border below stays a plain rectangle.
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 249, 235)))
            {
                e.Graphics.FillRectangle(fill, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(SketchChromeButton.Rule))
            {
                // Width - 1 and Height - 1 keep the one-pixel outline inside the strip, because
                // DrawRectangle puts its right and bottom edges at x + width and y + height.
                e.Graphics.DrawRectangle(
                    pen,
                    0,
                    0,
                    e.ToolStrip.Width - 1,
                    e.ToolStrip.Height - 1);
            }
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The base method is never called, so unselected items get no fill of their own and
            // show the strip background, while hovered or pressed items get a tan block.
            if (e.Item.Selected || e.Item.Pressed)
            {
                // Item coordinates start at 0,0, so the highlight is the item's own size inset 3
                // px left and right and 1 px top and bottom.
                Rectangle bounds = Rectangle.Inflate(
                    new Rectangle(Point.Empty, e.Item.Size),
                    -3,
                    -1);
                using (SolidBrush fill = new SolidBrush(
                    Color.FromArgb(250, 220, 184)))
                {
                    e.Graphics.FillRectangle(fill, bounds);
                }
                // A 2 px accent bar along the highlight's left edge, shortened by 3 px at each
                // end.
                using (Pen accent = new Pen(
                    Color.FromArgb(177, 115, 75), 2f))
                {
                    e.Graphics.DrawLine(
                        accent,
                        bounds.Left + 1,
                        bounds.Top + 3,
                        bounds.Left + 1,
                        bounds.Bottom - 3);
                }
            }

            ToolStripDropDownMenu menu = e.ToolStrip as ToolStripDropDownMenu;
            // Glyphs take the place of item images and are drawn only for drop-down menus whose
            // image margin is visible, since OnRenderImageMargin paints nothing there.
            if (menu != null && menu.ShowImageMargin)
            {
                // Size is 19 px scaled by DPI, capped at the item height minus 5. For example, at
                // 96 DPI with a 22 px item, min(19, 17) gives 17, so the glyph sits at x 5 and y
                // (22 - 17) / 2 = 2.5.
                float diameter = Math.Min(
                    19f * e.Graphics.DpiX / 96f,
                    e.Item.Height - 5);
                DrawGlyph(
                    e.Graphics,
                    e.Item.Text,
                    new RectangleF(
                        5f * e.Graphics.DpiX / 96f,
                        (e.Item.Height - diameter) / 2f,
                        diameter,
                        diameter));
            }
        }

        /// <summary>
        /// Left empty so the default margin band is not painted and the strip background shows
        /// behind the glyphs.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        /// <summary>
        /// Draws an icon for a menu title inside bounds, using shapes laid out on an 18 by 18
        /// design grid.
        /// </summary>
        internal static void DrawGlyph(
            Graphics g,
            string title,
            RectangleF bounds)
        {
            // Saving and restoring the graphics state stops the anti-aliasing, translation and
            // scale from leaking into later drawing on the same Graphics.
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(bounds.X, bounds.Y);
            // Maps the 18-unit grid onto bounds. With a 17 px box, each unit is about 0.94 px, and
            // the 1.5 pen width shrinks with it because pen widths follow the world transform.
            g.ScaleTransform(bounds.Width / 18f, bounds.Height / 18f);
            using (Pen pen = new Pen(
                Color.FromArgb(117, 81, 61),
                1.5f)
            { StartCap = LineCap.Round, EndCap = LineCap.Round,
                LineJoin = LineJoin.Round })
            using (SolidBrush sage = new SolidBrush(
                Color.FromArgb(203, 217, 184)))
            using (SolidBrush tan = new SolidBrush(
                Color.FromArgb(245, 201, 156)))
            {
                // Matching is exact against the item text, so any text not listed falls through to
                // the default glyph.
                switch (title)
                {
                    case "画质设置":
                        g.FillRectangle(sage, 2, 3, 14, 10);
                        g.DrawRectangle(pen, 2, 3, 14, 10);
                        g.DrawLine(pen, 6, 16, 12, 16);
                        g.DrawLine(pen, 9, 13, 9, 16);
                        g.DrawLines(pen,
                            new PointF[] { new PointF(5, 10),
                                new PointF(8, 7), new PointF(10, 9),
                                new PointF(12, 7) });
                        break;
                    case "资源线路":
                        g.DrawLines(pen,
                            new PointF[] { new PointF(4, 5),
                                new PointF(9, 5), new PointF(9, 13),
                                new PointF(14, 13) });
                        g.FillEllipse(tan, 1.5f, 2.5f, 5f, 5f);
                        g.DrawEllipse(pen, 1.5f, 2.5f, 5f, 5f);
                        g.FillEllipse(sage, 11f, 10.5f, 5f, 5f);
                        g.DrawEllipse(pen, 11f, 10.5f, 5f, 5f);
                        break;
                    case "环境检测":
                        g.FillEllipse(sage, 2, 2, 10, 10);
                        g.DrawEllipse(pen, 2, 2, 10, 10);
                        g.DrawLine(pen, 10.8f, 10.8f, 16f, 16f);
                        g.DrawLines(pen, new PointF[] {
                            new PointF(4.5f, 7f), new PointF(6.3f, 8.8f),
                            new PointF(9.5f, 5.2f) });
                        break;
                    case "修改密码":
                        g.DrawArc(pen, 5f, 1.8f, 8f, 10f, 180f, 180f);
                        g.FillRectangle(tan, 3, 7, 12, 9);
                        g.DrawRectangle(pen, 3, 7, 12, 9);
                        g.DrawLine(pen, 9, 10, 9, 13);
                        break;
                    case "清理缓存":
                        g.DrawLine(pen, 14f, 2f, 9.5f, 8f);
                        PointF[] shard = new PointF[] {
                            new PointF(8f, 7f), new PointF(12f, 10f),
                            new PointF(8f, 16f), new PointF(2f, 12f)};
                        g.FillPolygon(tan, shard);
                        g.DrawPolygon(pen, shard);
                        g.DrawLine(pen, 5, 13, 7.5f, 10f);
                        break;
                    case "检查更新":
                        g.DrawArc(pen, 2.5f, 3f, 12f, 12f, 148f, 240f);
                        g.DrawLines(pen, new PointF[] {
                            new PointF(11.5f, 7f), new PointF(15f, 8f),
                            new PointF(15.5f, 4.5f)});
                        g.DrawLine(pen, 8.6f, 7f, 8.6f, 12f);
                        g.DrawLine(pen, 6.7f, 9f, 8.6f, 7f);
                        g.DrawLine(pen, 10.5f, 9f, 8.6f, 7f);
                        break;
                    case "官方网站":
                        PointF[] roof = new PointF[] {
                            new PointF(1f, 8f), new PointF(9f, 2f),
                            new PointF(17f, 8f) };
                        g.FillRectangle(sage, 4, 8, 10, 8);
                        g.DrawLines(pen, roof);
                        g.DrawLines(pen, new PointF[] {
                            new PointF(4, 8), new PointF(4, 16),
                            new PointF(14, 16), new PointF(14, 8)});
                        g.DrawLine(pen, 9, 12, 9, 16);
                        break;
                    case "忍界公告":
                        g.FillRectangle(tan, 4, 4, 11, 10);
                        g.DrawRectangle(pen, 4, 4, 11, 10);
                        g.DrawLine(pen, 3, 3, 16, 3);
                        g.DrawLine(pen, 2, 15, 15, 15);
                        g.DrawLine(pen, 6.5f, 7f, 12f, 7f);
                        break;
                    // Every other title, including null, gets a circle with a plus mark.
                    default:
                        g.FillEllipse(sage, 2, 2, 10, 10);
                        g.DrawEllipse(pen, 2, 2, 10, 10);
                        g.DrawLine(pen, 10.8f, 10.8f, 16f, 16f);
                        g.DrawLine(pen, 7f, 4.7f, 7f, 9.3f);
                        g.DrawLine(pen, 4.7f, 7f, 9.3f, 7f);
                        break;
                }
            }
            g.Restore(state);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (Pen pen = new Pen(Color.FromArgb(224, 201, 173)))
            {
                // A single line across the item's vertical middle, inset 9 px at each end.
                e.Graphics.DrawLine(
                    pen,
                    9,
                    e.Item.Height / 2,
                    e.Item.Width - 9,
                    e.Item.Height / 2);
            }
        }

        protected override void OnRenderItemText(
            ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items get a muted brown instead of the renderer's default gray, and the
            // base method then draws the text in the chosen color.
            e.TextColor = e.Item.Enabled
                ? SketchChromeButton.Ink
                : Color.FromArgb(157, 141, 126);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(
            ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = SketchChromeButton.Ink;
            base.OnRenderArrow(e);
        }
    }

    /// <summary>
    /// A panel whose whole background is an image stretched to the client area and darkened by an
    /// overlay.
    /// </summary>
    sealed class ThemePanel : Panel
    {
        private readonly Image background;

        internal ThemePanel(string path)
        {
            // Double buffering avoids flicker while the stretched image repaints during a resize.
            DoubleBuffered = true;
            // A missing file leaves background null, which is what makes OnPaintBackground draw
            // the gradient instead.
            if (!File.Exists(path))
            {
                return;
            }
            using (FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (Image source = Image.FromStream(stream))
            {
                // Copying into a new Bitmap detaches the picture from the stream that the using
                // blocks close, because an image from Image.FromStream needs its stream kept open.
                // A file that is not a readable image makes the constructor throw.
                background = new Bitmap(source);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The panel owns the copied bitmap, so it is released together with the control.
            if (disposing && background != null)
            {
                background.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Returns early for collapsed panels, because a LinearGradientBrush cannot be built
            // from an empty rectangle.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
            {
                return;
            }
            if (background != null)
            {
                // Stretched to fill the client area, ignoring the image's aspect ratio.
                e.Graphics.DrawImage(background, ClientRectangle);
            }
            else
            {
                // A horizontal gradient (angle 0) from near-black on the left to dark orange on
                // the right.
                using (LinearGradientBrush fallback = new LinearGradientBrush(
                    ClientRectangle,
                    Color.FromArgb(19, 18, 20),
                    Color.FromArgb(134, 55, 14),
                    0f))
                {
                    e.Graphics.FillRectangle(fallback, ClientRectangle);
                }
            }
            // Black at alpha 55 of 255 darkens either background by roughly a fifth.
            using (SolidBrush overlay = new SolidBrush(
                Color.FromArgb(55, 0, 0, 0)))
            {
                e.Graphics.FillRectangle(overlay, ClientRectangle);
            }
        }
    }

    /// <summary>
    /// JavaScriptSerializer writes these public fields and reads them back by name.
    /// </summary>
    sealed class UserSettings
    {
        public bool RememberAccount = false;
        public string Account = "";
        public string Quality = "High";
        public List<string> RecentAccounts = new List<string>();
        /// <summary>
        /// Each read creates the folder if it is missing, so Load and Save can use the path without
        /// checking for it first.
        /// </summary>
        private static string SettingsPath
        {
            get
            {
                string directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "4399NarutoLauncherGo");
                Directory.CreateDirectory(directory);
                return Path.Combine(directory, "player-settings.json");
            }
        }

        /// <summary>
        /// Always returns a usable instance. A missing, unparsable or null file gives defaults, and
        /// otherwise each field that fails its check is reset.
        /// </summary>
        internal static UserSettings Load()
        {
            try
            {
                // A file larger than 16 KiB is not read at all and gives defaults.
                if (!File.Exists(SettingsPath) ||
                    new FileInfo(SettingsPath).Length > 16 * 1024)
                {
                    return new UserSettings();
                }
                JavaScriptSerializer serializer =
                    new JavaScriptSerializer();
                UserSettings result = serializer.Deserialize<UserSettings>(
                    File.ReadAllText(SettingsPath, Encoding.UTF8));
                if (result == null) return new UserSettings();
                // A missing Account, or one longer than 32 characters, is dropped.
                if (result.Account == null ||
                    result.Account.Length > 32) result.Account = "";
                if (result.Quality != "High" &&
                    result.Quality != "Medium" &&
                    result.Quality != "Low")
                {
                    result.Quality = "High";
                }
                // Rebuilds the recent list: each entry is trimmed and kept only if it is 3 to 32
                // characters long, not a repeat, and among the first five kept. For example, ["
                // abc ", "abc", "ab", null] becomes ["abc"].
                List<string> ids = new List<string>();
                foreach (string raw in result.RecentAccounts ??
                    new List<string>())
                {
                    string id = (raw ?? "").Trim();
                    if (id.Length >= 3 && id.Length <= 32 &&
                        !ids.Contains(id) && ids.Count < 5) ids.Add(id);
                }
                result.RecentAccounts = ids;
                return result;
            }
            catch
            {
                // Any exception while reading or parsing, including malformed JSON, also gives
                // defaults.
                return new UserSettings();
            }
        }

        internal void Save()
        {
            try
            {
                // This clears the field on the instance itself, so after a Save with
                // RememberAccount false, Account is empty in memory too. The whole object is then
                // written as UTF-8 without a byte order mark, and failures are swallowed.
                if (!RememberAccount) Account = "";
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                File.WriteAllText(SettingsPath, serializer.Serialize(this),
                    new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trimmed names outside 3 to 32 characters are ignored. Otherwise the name moves to the
        /// front and the list is capped at five, e.g. adding "bob" to [amy, bob, cal] gives [bob,
        /// amy, cal]. Nothing is saved here.
        /// </summary>
        internal void AddRecentAccount(string account)
        {
            account = (account ?? "").Trim();
            if (account.Length < 3 || account.Length > 32) return;
            RecentAccounts.Remove(account);
            RecentAccounts.Insert(0, account);
            while (RecentAccounts.Count > 5)
            {
                RecentAccounts.RemoveAt(RecentAccounts.Count - 1);
            }
        }

        internal void RemoveRecentAccount(string account)
        {
            RecentAccounts.Remove((account ?? "").Trim());
            if (string.Equals(Account, account, StringComparison.Ordinal))
            {
                Account = "";
            }
            // Unlike AddRecentAccount, removal is persisted at once, and Save also blanks Account
            // when RememberAccount is false.
            Save();
        }
    }
}
