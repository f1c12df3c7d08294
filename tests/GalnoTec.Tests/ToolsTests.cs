/*
 * Opens the launcher window against local servers shared by the class fixture and clicks its tools
 * menu, shortcut buttons and header controls, one behaviour per test. Each dialog is handled by a
 * handler registered with Ui.WhenShown, or a reply queued with Ui.AnswerMessage, before the click
 * that opens it, because the click returns only after the dialog has closed. Outcomes are read
 * from the status label, collected message texts, saved settings and the dialogs' controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PritaTia;
using Xunit;

namespace GalnoTec.Tests {
    /// <summary>The launcher window's tools menu, shortcut buttons and header.</summary>
    public sealed class ToolsTests : IClassFixture<Servers> {
        /// <summary>
        /// Shared by every test in the class, so each test registers a fresh account name instead
        /// of reusing one.
        /// </summary>
        private readonly Servers servers;
        public ToolsTests(Servers value) { servers = value; }

        /// <summary>
        /// toolsMenu is private, so it is read by reflection. The first item with exactly this text
        /// is returned, and a missing item throws.
        /// </summary>
        private static ToolStripItem Tool(ReferenceMainForm form, string text) {
            ContextMenuStrip menu = (ContextMenuStrip)typeof(ReferenceMainForm).GetField("toolsMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return menu.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        [Fact]
        public void GraphicsSettingsAreSavedForTheNextLaunch() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                Ui.WhenShown<GraphicsSettingsForm>(dialog => {
                    Ui.Find<ComboBox>(dialog, c => c.AccessibleName == "Flash 质量").SelectedItem = "Low";
                    Ui.Find<ComboBox>(dialog, c => c.AccessibleName == "渲染模式").SelectedItem = "GPU";
                    Ui.Find<ComboBox>(dialog, c => c.AccessibleName == "画面倍率").SelectedItem = "150%";
                    // The first checkbox found is the background energy saving option, as the
                    // BackgroundEnergySaving assertion shows.
                    Ui.Find<CheckBox>(dialog, c => true).Checked = false;
                    Ui.Button(dialog, "保存设置").PerformClick();
                });
                Tool(form, "画质设置").PerformClick();
                ReferenceSettings saved = ReferenceSettings.Load();
                Assert.Equal("Low", saved.Quality);
                Assert.Equal("GPU", saved.RenderMode);
                Assert.False(saved.BackgroundEnergySaving);
                // The 150% scale is saved to the zoom file rather than the settings; it is put
                // back to 100 so later tests open unzoomed.
                Assert.Equal(150, SceneZoom.Load(100));
                SceneZoom.Save(100);
            });
        }

        [Fact]
        public void ResourceRouteDialogChecksAgain() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                string shown = null;
                // This dialog is matched by its title, since no form type is given.
                Ui.WhenShown(f => f.Text == "资源线路", async dialog => {
                    Button again = Ui.Button(dialog, "重新检测");
                    Label info = Ui.Find<Label>(dialog, l => l.Text == "已连接，可以登录。");
                    again.PerformClick();
                    // While the recheck runs, the label shows a checking text and the button is
                    // disabled. The test waits for the button to come back, then keeps the final
                    // text.
                    Assert.Equal("正在检测…", info.Text);
                    await Ui.Until(() => again.Enabled, "route check");
                    shown = info.Text;
                    dialog.Close();
                });
                Tool(form, "资源线路").PerformClick();
                Assert.Equal("已连接，可以登录。", shown);
            });
        }

        [Fact]
        public void DiagnosticsPassEveryCheckButTheRegistry() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                string[] rows = null;
                Ui.WhenShown<DiagnosticsForm>(async dialog => {
                    // The summary label is matched whether the check is still running or already
                    // done, since it may finish before the handler runs.
                    Label summary = Ui.Find<Label>(dialog, l => l.Text == "正在检测…" || l.Text.EndsWith("项正常"));
                    await Ui.Until(() => summary.Text.EndsWith("项正常"), "diagnostics");
                    rows = Ui.Find<ListBox>(dialog, l => true).Items.Cast<string>().ToArray();
                    dialog.Close();
                });
                Tool(form, "环境检测").PerformClick();
                Assert.Equal(6, rows.Length);
                // Six checks, all passing except the fourth, the Flash ActiveX registration, which
                // this machine lacks.
                Assert.Equal(new[] { true, true, true, false, true, true }, rows.Select(r => r.StartsWith("正常")).ToArray());
                Assert.Equal("异常  Flash ActiveX注册状态", rows[3]);
            });
        }

        [Fact]
        public void ChangePasswordForTheSignedInAccount() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                Ui.Button(form, "修改密码").PerformClick();
                // Before login the button only sets a status line asking to sign in; no dialog
                // opens.
                Assert.Equal("请先登录账号，再修改密码。", Ui.Status(form).Text);
                await Ui.LogIn(servers, form, account, "secret1");
                List<string> messages = new List<string>();
                Ui.WhenShown<ChangePasswordForm>(async dialog => {
                    // The dialog loads its captcha asynchronously; once its id is shown, the
                    // running server gives the answer for that id.
                    await Ui.Until(() => Ui.CaptchaShown(servers, dialog, "captchaId") != null, "dialog captcha");
                    Ui.Box(dialog, "当前密码").Text = "secret1";
                    Ui.Box(dialog, "新密码（3 至 32 位）").Text = "changed2";
                    Ui.Box(dialog, "确认新密码").Text = "changed2";
                    Ui.Box(dialog, "验证码").Text = Ui.CaptchaShown(servers, dialog, "captchaId");
                    // The success message box is answered OK, and its text is collected before the
                    // submit click shows it.
                    Ui.AnswerMessage(DialogResult.OK, messages);
                    Ui.Button(dialog, "确认修改密码").PerformClick();
                });
                Ui.Button(form, "修改密码").PerformClick();
                Assert.Contains("密码修改成功", messages.Single());
                Assert.Equal("密码修改成功，请重新登录。", Ui.Status(form).Text);
                // A login through a fresh client with the new password confirms the change on the
                // server side.
                ApiClient api = new ApiClient(new LauncherConfig());
                string id = Ui.NewCaptcha(api);
                Dictionary<string, object> login = await api.LoginAsync(account, "changed2", id, servers.Running.CaptchaAnswer(id), false);
                Assert.Equal(0, MainForm.IntValue(login, "code", 1));
            });
        }

        [Fact]
        public void ClearCachesEmptiesTheProtectedCacheAndIsRefusedWhileAGameRuns() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            // Opened for the launcher's own game base URL, so the launcher's clear reaches this
            // entry.
            ProtectedAssetCache cache = new ProtectedAssetCache(new Uri(new LauncherConfig().GameBaseUrl));
            byte[] payload = { 1, 2, 3 };
            cache.Write("game/a.bin", new ProtectedAssetCache.Record { ContentType = "application/octet-stream", Payload = payload, ETag = ProtectedAssetCache.ContentETag(payload, "application/octet-stream") });
            Assert.NotNull(cache.Read("game/a.bin"));
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // Yes confirms the clear, and the status then reports the encrypted assets
                // cleared.
                Ui.AnswerMessage(DialogResult.Yes);
                Ui.Button(form, "清理缓存").PerformClick();
                Assert.StartsWith("缓存清理完成：加密资源 ", Ui.Status(form).Text);
                Assert.Null(cache.Read("game/a.bin"));
                // Mono cannot show the game window, but the launcher holds it as open.
                await Ui.LogIn(servers, form, account, "secret1");
                Ui.Button(form, "清理缓存").PerformClick();
                // With a game window held open, the clear is refused.
                Assert.Equal("请先关闭所有游戏窗口再清理缓存。", Ui.Status(form).Text);
            });
        }

        [Fact]
        public void CheckForUpdatesAnswersWithTheManualUpdateMessage() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                List<string> messages = new List<string>();
                Ui.AnswerMessage(DialogResult.OK, messages);
                Ui.Button(form, "检查更新").PerformClick();
                // The update check runs asynchronously, so the test waits for the message instead
                // of asserting right after the click.
                await Ui.Until(() => messages.Count == 1, "update message");
                Assert.Contains("本地版 v1.0.29.0", messages[0]);
            });
        }

        [Fact]
        public void PortalPagesAreHandedToTheBrowser() {
            List<string> messages = new List<string>();
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // This machine has no browser that Mono can start, so the launcher copies the
                // address and says so, naming the page it was asked to open.
                Ui.AnswerMessage(DialogResult.OK, messages);
                Ui.Find<PortalShortcut>(form, p => p.Text == "幸运夺宝").PerformClick();
                Ui.AnswerMessage(DialogResult.OK, messages);
                Ui.Find<PortalShortcut>(form, p => p.Text == "爱心赞助").PerformClick();
                Ui.AnswerMessage(DialogResult.OK, messages);
                Tool(form, "官方网站").PerformClick();
                // Three replies were queued, one per click, and each message ends with the address
                // of the page it could not open.
                await Ui.Until(() => messages.Count == 3, "three pages");
            });
            Assert.EndsWith(LauncherConfig.PortalLotteryUrl, messages[0]);
            Assert.EndsWith(LauncherConfig.PortalSponsorUrl, messages[1]);
            Assert.EndsWith(LauncherConfig.PortalBaseUrl, messages[2]);
            // The lottery address is also fetched directly, to check that the local portal serves
            // it.
            using (System.Net.WebClient client = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 })
                Assert.Contains("本地官网", client.DownloadString(LauncherConfig.PortalLotteryUrl));
        }

        [Fact]
        public void NewsDialogListsTheGameHotkeys() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                string text = null;
                Ui.WhenShown<NewsForm>(dialog => {
                    text = string.Join("\n", Ui.All(dialog).Select(c => c.Text));
                    Ui.Button(dialog, "知道了").PerformClick();
                });
                // The header button opens the news dialog; its handler gathers the text of every
                // control and closes the dialog with its button.
                Ui.Find<SketchChromeButton>(form, b => b.Text == "忍界公告").PerformClick();
                // Every hotkey label, including the zoom combination, must appear in the gathered
                // text.
                foreach (string key in new[] { "F5", "F8", "F11", "Esc", "Ctrl + 加号 / 减号 / 0" }) Assert.Contains(key, text);
            });
        }

        [Fact]
        public void ZoomAndCloseWithTheRunningGamesPrompt() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // The item's text carries the current zoom, 100%, so it is found before any
                // change.
                ToolStripMenuItem zoom = (ToolStripMenuItem)Tool(form, "界面缩放  100%");
                // A click arrives as a window message; the message loop passes over the user32
                // calls Mono lacks while the fields are laid out again.
                form.BeginInvoke((Action)zoom.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "放大").PerformClick);
                // One zoom-in step takes ContentZoom from 1 to 1.1, and restore brings it back to
                // exactly 1.
                await Ui.Until(() => form.ContentZoom == 1.1f, "zoom in");
                form.BeginInvoke((Action)zoom.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "恢复原始大小").PerformClick);
                await Ui.Until(() => form.ContentZoom == 1f, "zoom restored");
                await Ui.LogIn(servers, form, account, "secret1");
                List<string> messages = new List<string>();
                // No at the running-games prompt keeps the window open; the Yes reply below closes
                // and disposes it.
                Ui.AnswerMessage(DialogResult.No, messages);
                Ui.Find<SketchChromeButton>(form, b => b.Text == "关闭").PerformClick();
                // One login leaves one game window held open, so the prompt counts 1.
                Assert.Contains("仍有 1 个游戏窗口运行", messages.Single());
                Assert.True(form.Visible);
                Ui.AnswerMessage(DialogResult.Yes);
                Ui.Find<SketchChromeButton>(form, b => b.Text == "关闭").PerformClick();
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void PosterTurnsAndTheBadgeCopiesTheGroupNumber() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                ClassicPoster poster = Ui.Find<ClassicPoster>(form, p => true);
                // Three posters, starting at the first. Previous wraps from 1 to 3, and two nexts
                // go from 3 to 1 to 2.
                Assert.Equal("一乐开张啦，鸣人和雏田的一乐拉面，第1张，共3张", poster.AccessibleDescription);
                Ui.Find<Button>(poster, b => b.AccessibleName == "上一张海报").PerformClick();
                Assert.Equal("雪夜来信，卡卡西与帕克 · 木叶邮便屋，第3张，共3张", poster.AccessibleDescription);
                Ui.Find<Button>(poster, b => b.AccessibleName == "下一张海报").PerformClick();
                Ui.Find<Button>(poster, b => b.AccessibleName == "下一张海报").PerformClick();
                Assert.Equal("沙子捏的小狸猫，我爱罗与手鞠 · 砂隐村，第2张，共3张", poster.AccessibleDescription);
                CommunityBadge badge = Ui.Find<CommunityBadge>(form, b => true);
                // The click copies the group number, and the badge's accessible name then ends
                // with a copied notice.
                badge.PerformClick();
                Assert.EndsWith("群号已复制", badge.AccessibleName);
            });
        }
    }
}
