/*
 * Shows a fixed announcement dialog with a welcome line, a teal heading and one row per
 * game-window hotkey, then a rule and one button that closes the dialog with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia {
    /// <summary>
    /// Announcement dialog with the game window's hotkeys, as GameToolbar and GameForm define them.
    /// </summary>
    internal sealed class NewsForm : NotebookDialog {
        internal NewsForm() : base("忍界公告", 470, 380) {
            string[] hotkeys = { "F5　重连游戏", "F8　循环切换画质", "F11　全屏，Esc 返回", "Ctrl + 加号 / 减号 / 0　缩放场景" };
            Caption(this, "欢迎回到木叶村！本地服已开放，登录后选择区服即可进入游戏。", new Rectangle(26, 75, 418, 48), Ink);
            Caption(this, "游戏窗口快捷键", new Rectangle(26, 130, 418, 26), NotebookPaper.Teal).Font = ClassicInk.Type(10F, true);
            // Rows step 30 units down from y 160, so the fourth row spans 250 to 278 and stays
            // above the divider at 294; a fifth hotkey would overlap it.
            for (int index = 0; index < hotkeys.Length; index++)
                Caption(this, hotkeys[index], new Rectangle(38, 160 + index * 30, 406, 28), Muted);
            Divider(this, 26, 294, 418);
            Button close = NotebookButton(this, "知道了", new Rectangle(314, 310, 130, 48), true, DialogResult.OK);
            AcceptButton = close;
            // Enter and Esc both press the same button, so either one closes the dialog with OK.
            CancelButton = close;
            ResumeLayout(true);
        }
    }
}
