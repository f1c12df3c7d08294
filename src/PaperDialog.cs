/*
 * Provides a base for fixed-size launcher dialogs, plus static helpers that add paper-styled
 * children to any control. The constructor suspends layout and sets 96-dpi auto-scaling before it
 * sizes the client area. That makes the width and height it receives, and every bound a helper is
 * given afterwards, 96-dpi units that scale only when the subclass resumes layout. Each helper
 * creates one control, places it at the given bounds and adds it to the parent's Controls. Caption
 * and ActionButton return their control, so callers can change its font or make it the
 * AcceptButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia {
    /// <summary>
    /// Fixed dialog in the launcher's paper colours. Subclasses lay out their controls in 96-dpi
    /// units and end their constructor with ResumeLayout(true), which scales them to the screen.
    /// </summary>
    internal class PaperDialog : Form {
        internal static readonly Color Ink = NotebookPaper.Ink;
        internal static readonly Color Muted = NotebookPaper.Muted;
        internal static readonly Color Sheet = NotebookPaper.Field;
        internal static readonly Color Red = Color.FromArgb(164, 52, 39);

        internal PaperDialog(string title, int width, int height) {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            Font = ClassicInk.Type(10F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = NotebookPaper.Page;
            ForeColor = Ink;
            ClientSize = new Size(width, height);
        }

        internal static void Heading(Control parent, string text, Rectangle bounds) {
            Caption(parent, text, bounds, Ink).Font = ClassicInk.Type(17F, true);
        }

        internal static void Divider(Control parent, int x, int y, int width) {
            // A Panel one unit tall, filled with the rule colour, serves as a horizontal line.
            parent.Controls.Add(new Panel { Bounds = new Rectangle(x, y, width, 1), BackColor = NotebookPaper.Rule });
        }

        internal static Label Caption(Control parent, string text, Rectangle bounds, Color color) {
            Label label = new Label {
                Text = text, Bounds = bounds, ForeColor = color, BackColor = parent.BackColor,
                AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// The primary action carries the scroll artwork; the others are paper capsules.
        /// </summary>
        internal static Button ActionButton(Control parent, string text, Rectangle bounds, bool primary, DialogResult result) {
            // The DialogResult set here closes a modal dialog with that result when the button is
            // clicked, so callers need no click handler.
            ClassicButton button = new ClassicButton(text, primary ? ClassicAction.Submit : ClassicAction.Secondary) {
                Bounds = bounds, DialogResult = result
            };
            if (primary) button.Font = ClassicInk.Type(12F, true);
            parent.Controls.Add(button);
            return button;
        }
    }
}
