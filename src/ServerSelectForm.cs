/*
 * A confirmation dialog that shows the server name on a tinted card and closes with OK from the
 * enter button or Cancel from the back button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed class ServerSelectForm : NotebookDialog {
        internal ServerSelectForm(string serverName) : base("选择区服", 498, 264) {
            Panel serverPanel = new Panel {
                Bounds = new Rectangle(26, 82, 446, 98),
                BackColor = Color.FromArgb(236, 240, 216)
            };
            Controls.Add(serverPanel);
            // A 4-pixel teal strip runs down the card's left edge.
            serverPanel.Controls.Add(new Panel {
                BackColor = NotebookPaper.Teal,
                Bounds = new Rectangle(0, 0, 4, 98)
            });
            Label prefix = PaperDialog.Caption(serverPanel, "一区", new Rectangle(18, 12, 70, 28), NotebookPaper.Teal);
            prefix.Font = ClassicInk.Type(10f, true);
            // A null or blank name shows the default label. AutoEllipsis trims names longer than
            // the 330-pixel box.
            Label name = PaperDialog.Caption(serverPanel,
                string.IsNullOrWhiteSpace(serverName) ? "木叶村" : serverName,
                new Rectangle(18, 39, 330, 44),
                NotebookPaper.Ink);
            name.TextAlign = ContentAlignment.MiddleLeft;
            name.Font = ClassicInk.Type(16f, true);
            name.AutoEllipsis = true;
            NotebookDialog.Picture(serverPanel, "leaf.png", new Rectangle(361, 19, 64, 60));
            // Setting CancelButton makes Esc close with Cancel. AcceptButton and ActiveControl
            // make Enter trigger the enter button and give it the initial focus.
            CancelButton = NotebookDialog.NotebookButton(this, "返回", new Rectangle(222, 200, 91, 43), false, DialogResult.Cancel);
            Button enter = NotebookDialog.NotebookButton(this, "进入游戏", new Rectangle(324, 196, 148, 50), true, DialogResult.OK);
            AcceptButton = enter;
            ActiveControl = enter;
            // Lays out the dialog now that all child controls are added.
            ResumeLayout(true);
        }
    }
}
