/*
 * Shows a change-password dialog that collects the current password, the new password twice and a
 * four-letter captcha answer, then submits them through ApiClient with the caller's token. A
 * captcha is fetched once the dialog is shown, again on each "换一张" click, and again after any
 * failed submit. A generation counter lets only the newest captcha request update the form. Submit
 * checks lengths, the match between the new passwords and captcha presence on the client before
 * calling the server. A nonzero response code becomes an exception whose text is shown in the red
 * message label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed class ChangePasswordForm : NotebookDialog {
        private readonly ApiClient api;
        private readonly string token;
        private readonly TextBox currentPassword;
        private readonly TextBox newPassword;
        private readonly TextBox confirmPassword;
        private readonly TextBox captchaAnswer;
        private readonly NotebookChallenge captchaQuestion;
        private readonly Label message;
        private readonly Button submit;
        /// <summary>
        /// Bumped by each RefreshCaptchaAsync call so that a late response from an older request
        /// can recognise itself and be dropped.
        /// </summary>
        private int captchaGeneration;
        /// <summary>
        /// Stays empty while a captcha is loading or after a failed load, and SubmitClicked refuses
        /// to send while it is blank.
        /// </summary>
        private string captchaId = "";

        internal ChangePasswordForm(ApiClient apiValue, string tokenValue, string account)
            : base("修改密码", 454, 493) {
            api = apiValue;
            token = tokenValue;
            Panel accountBar = new Panel {
                Bounds = new Rectangle(26, 75, 402, 39),
                BackColor = Color.FromArgb(233, 239, 216)
            };
            Controls.Add(accountBar);
            Label accountLabel = PaperDialog.Caption(accountBar, "游戏账号", new Rectangle(11, 0, 75, 39), NotebookPaper.Teal);
            accountLabel.TextAlign = ContentAlignment.MiddleLeft;
            Label accountText = PaperDialog.Caption(accountBar, account, new Rectangle(88, 0, 302, 39), NotebookPaper.Ink);
            accountText.Font = ClassicInk.Type(11, true);
            accountText.AutoEllipsis = true;
            accountText.TextAlign = ContentAlignment.MiddleLeft;
            // The three password rows are 59 px apart, because each caption sits at top and its
            // field at top + 22 with a height of 34.
            currentPassword = AddPasswordBox("当前密码", 128);
            newPassword = AddPasswordBox("新密码（3 至 32 位）", 187);
            confirmPassword = AddPasswordBox("确认新密码", 246);
            PaperDialog.Caption(this, "四位字母验证码", new Rectangle(26, 309, 245, 23), NotebookPaper.Muted);
            captchaQuestion = new NotebookChallenge(this) {
                Bounds = new Rectangle(26, 332, 132, 38)
            };
            captchaAnswer = new TextBox {
                AccessibleName = "验证码",
                MaxLength = 4,
                CharacterCasing = CharacterCasing.Upper,
                BorderStyle = BorderStyle.None,
                Font = ClassicInk.Type(11)
            };
            Controls.Add(new ClassicField(captchaAnswer) { Bounds = new Rectangle(166, 332, 161, 38) });
            Button refresh = NotebookDialog.NotebookButton(this, "换一张", new Rectangle(335, 334, 93, 35), false, DialogResult.None);
            refresh.Click += async (sender, e) => await RefreshCaptchaAsync();
            message = PaperDialog.Caption(this, "", new Rectangle(26, 379, 402, 43), PaperDialog.Red);
            PaperDialog.Divider(this, 26, 424, 402);
            Button cancel = NotebookDialog.NotebookButton(this, "取消", new Rectangle(191, 438, 86, 38), false, DialogResult.Cancel);
            submit = NotebookDialog.NotebookButton(this, "确认修改密码", new Rectangle(286, 434, 142, 47), true, DialogResult.None);
            submit.Click += (sender, e) => SubmitClicked();
            AcceptButton = submit;
            CancelButton = cancel;
            Shown += async (sender, e) => {
                currentPassword.Focus();
                await RefreshCaptchaAsync();
            };
            ResumeLayout(true);
        }

        /// <summary>
        /// The MaxLength of 32 matches the upper length bound that SubmitClicked checks.
        /// </summary>
        private TextBox AddPasswordBox(string label, int top) {
            PaperDialog.Caption(this, label, new Rectangle(26, top, 402, 23), NotebookPaper.Muted);
            TextBox box = new TextBox {
                AccessibleName = label,
                BorderStyle = BorderStyle.None,
                Font = ClassicInk.Type(11),
                UseSystemPasswordChar = true,
                MaxLength = 32
            };
            Controls.Add(new ClassicField(box) { Bounds = new Rectangle(26, top + 22, 402, 34) });
            return box;
        }

        private async System.Threading.Tasks.Task RefreshCaptchaAsync() {
            // Two quick refreshes take generations 1 and 2. If the first response arrives after
            // the second click, 1 != 2, so it returns without touching the form.
            int generation = ++captchaGeneration;
            // Clearing the id and the answer before awaiting means a submit during the fetch fails
            // validation instead of sending a stale captcha.
            captchaId = "";
            captchaAnswer.Clear();
            captchaQuestion.Text = "正在获取验证码…";
            try {
                Dictionary<string, object> payload = MainForm.DictValue(await api.GetCaptchaAsync(), "data");
                // The await can finish after the dialog has closed, or after a newer refresh has
                // started, and neither case may update the controls.
                if (IsDisposed || generation != captchaGeneration) {
                    return;
                }
                captchaQuestion.ShowChallenge(payload);
                captchaId = MainForm.StringValue(payload, "captchaId", "");
            } catch {
                if (!IsDisposed && generation == captchaGeneration) {
                    captchaQuestion.Text = "请换一张重试";
                }
            }
        }

        private async void SubmitClicked() {
            // This skips clicks while a change request is in flight, because the button stays
            // disabled until the finally block.
            if (!submit.Enabled) {
                return;
            }
            string oldValue = currentPassword.Text;
            string newValue = newPassword.Text;
            string confirmValue = confirmPassword.Text;
            // A 2-character old password fails here. If the new and confirm values differ, the
            // mismatch message wins over the generic length and captcha message.
            if (oldValue.Length < 3 || oldValue.Length > 32
                || newValue.Length < 3 || newValue.Length > 32
                || newValue != confirmValue || string.IsNullOrWhiteSpace(captchaId)
                || string.IsNullOrWhiteSpace(captchaAnswer.Text)) {
                message.Text = newValue != confirmValue ? "两次输入的新密码不一致。" : "密码需为3至32位，并填写验证码。";
                return;
            }
            submit.Enabled = false;
            submit.Text = "正在修改…";
            bool retryCaptcha = false;
            try {
                Dictionary<string, object> response = await api.ChangePasswordAsync(
                    token,
                    oldValue,
                    newValue,
                    confirmValue,
                    captchaId,
                    captchaAnswer.Text.Trim());
                // A missing "code" defaults to 1 and so counts as failure. The server's "message",
                // or a fallback, becomes the text shown by the catch block.
                if (MainForm.IntValue(response, "code", 1) != 0) {
                    throw new InvalidOperationException(MainForm.StringValue(response, "message", "修改密码失败。"));
                }
                MessageBox.Show("密码修改成功，请使用新密码重新登录。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            } catch (Exception ex) {
                message.Text = MainForm.VisibleError(ex);
                retryCaptcha = true;
            } finally {
                // This runs on success as well as on failure, so the button is re-enabled and
                // relabelled in every case.
                submit.Enabled = true;
                submit.Text = "确认修改密码";
            }
            // The refresh runs after the finally block, so a failed attempt always ends with a
            // cleared answer and a freshly requested captcha.
            if (retryCaptcha) {
                await RefreshCaptchaAsync();
            }
        }
    }
}
