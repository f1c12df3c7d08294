using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PritaTia {
    /// <summary>
    /// A paper dialog that draws its own heading and rule; subclass content starts at y 75.
    /// </summary>
    internal class NotebookDialog : PaperDialog {
        internal NotebookDialog(string title, int width, int height) : base(title, width, height) {
            Heading(this, title, new Rectangle(26, 18, width - 52, 42));
            Divider(this, 26, 64, width - 52);
        }

        internal static Button NotebookButton(Control parent, string text, Rectangle bounds, bool primary, DialogResult result) {
            return ActionButton(parent, text, bounds, primary, result);
        }

        /// <summary>
        /// Shows Assets/Classic/fileName when that file exists; otherwise nothing is added.
        /// </summary>
        internal static void Picture(Control parent, string fileName, Rectangle bounds) {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Classic", fileName);
            if (!File.Exists(path)) return;
            PictureBox picture = new PictureBox { Bounds = bounds, SizeMode = PictureBoxSizeMode.Zoom, BackColor = parent.BackColor };
            // The copy lets the file be released at once, as elsewhere in the launcher.
            using (Image source = Image.FromFile(path)) picture.Image = new Bitmap(source);
            picture.Disposed += delegate { picture.Image.Dispose(); };
            parent.Controls.Add(picture);
        }
    }
}
