/*
 * Turns a game launch address into a checked set of identity values, and draws a rounded,
 * semi-transparent card behind a panel's child controls. LaunchIdentity.FromUrl accepts only an
 * http or https address on LauncherConfig.GameHost at port 13001, reads four query values and
 * enforces length limits. LoginCard fills and outlines a rounded rectangle before the base panel
 * paints.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PritaTia {
    internal sealed class LaunchIdentity {
        internal string Username, CharacterId, LaunchToken, AssetToken;
        /// <summary>
        /// Any address that is not absolute, uses another scheme, host or port throws
        /// InvalidDataException. A missing query key becomes an empty string, except characterId,
        /// which defaults to "0".
        /// </summary>
        internal static LaunchIdentity FromUrl(string value) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host != LauncherConfig.GameHost || uri.Port != 13001)
                throw new InvalidDataException("游戏启动地址无效。");
            NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
            LaunchIdentity r = new LaunchIdentity();
            r.Username = q["username"] ?? "";
            r.CharacterId = q["characterId"] ?? "0";
            r.LaunchToken = q["launchToken"] ?? "";
            r.AssetToken = q["assetToken"] ?? "";
            // When assetToken is absent, it takes the launch token's value, so an address carrying
            // only launchToken passes both token checks.
            if (r.AssetToken.Length == 0) r.AssetToken = r.LaunchToken;
            // Username must be 3–32 characters and each token 16–512; for example a two-letter
            // username throws. CharacterId is not checked.
            if (r.Username.Length < 3 || r.Username.Length > 32 || r.LaunchToken.Length < 16 || r.LaunchToken.Length > 512 || r.AssetToken.Length < 16 || r.AssetToken.Length > 512) throw new InvalidDataException("游戏启动票据无效。");
            return r;
        }
    }

    internal sealed class LoginCard : Panel {
        internal LoginCard() { DoubleBuffered = true; }

        protected override void OnPaint(PaintEventArgs e) {
            // Below 4 pixels the inset rectangle would have zero or negative size, so only the
            // base paint runs.
            if (Width <= 3 || Height <= 3) { base.OnPaint(e); return; }
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The 1-pixel inset and the width minus 3 keep the 1-pixel outline inside the client
            // area.
            using (System.Drawing.Drawing2D.GraphicsPath path = Rounded(new Rectangle(1, 1, Width - 3, Height - 3), 12)) {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(224, 16, 17, 19)))
                using (Pen edge = new Pen(Color.FromArgb(170, 203, 115, 38), 1f)) { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(edge, path); }
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// The path has four 90-degree corner arcs in clockwise order; each sits in a box of twice
        /// the radius, so radius 12 gives 24-pixel boxes. Consecutive arcs are joined by straight
        /// lines, and CloseFigure joins the last arc to the first.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath Rounded(Rectangle rect, int radius) {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath(); int diameter = radius * 2;
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90); path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90); path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }
    }
}
