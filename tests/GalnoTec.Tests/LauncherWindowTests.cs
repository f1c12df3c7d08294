/*
 * Drives the real launcher window through the Ui helpers against the servers fixture, clicking
 * buttons and filling boxes. It then checks the status line, the signed-in counter, the saved
 * settings and the credential vault. Captcha answers are read from the server side for whichever
 * captcha the form currently shows, so each login or registration waits for its captcha first.
 * Checks the form makes before any request are asserted straight after the click. Outcomes that
 * depend on a server reply are awaited with Ui.Until.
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
    public sealed class LauncherWindowTests : IClassFixture<Servers> {
        private readonly Servers servers;
        public LauncherWindowTests(Servers value) { servers = value; }

        /// <summary>
        /// Reads the signed-in counter, where "1 / 2" gives 1. The label is found by its " / 2"
        /// ending, so the cap of two is part of the lookup.
        /// </summary>
        private static int ActiveCount(Form form) { return int.Parse(Ui.Find<Label>(form, l => l.Text.EndsWith(" / 2")).Text.Split(' ')[0]); }

        [Fact]
        public void OpeningShowsTheEnvironmentStatus() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                Assert.Equal("已连接，可以登录。", Ui.Status(form).Text);
            });
        }

        [Fact]
        public void CaptchaIsShownAndRefreshedOnBothPages() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // The challenge text is read only once a captcha is shown, since it reads as
                // loading until then.
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "loginCaptchaId") != null, "login captcha");
                NotebookChallenge shown = Ui.Find<NotebookChallenge>(form, c => c.Visible);
                Assert.Equal("四位字母，不分大小写", shown.Text);
                // On a busy machine the new challenge can arrive before the click returns, so the
                // shown challenge is read as the page turns to loading.
                string loading = "not read";
                shown.TextChanged += delegate { if (shown.Text == "验证码　加载中…") loading = Ui.CaptchaShown(servers, form, "loginCaptchaId"); };
                Ui.Button(form, "换一张").PerformClick();
                // The old challenge is dropped at once; a new one replaces it.
                Assert.Null(loading);
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "loginCaptchaId") != null, "new captcha");
                Assert.Equal("四位字母，不分大小写", shown.Text);
                // The registration page loads its own captcha, which the server side tracks under
                // registerCaptchaId.
                Ui.Button(form, "创建账号").PerformClick();
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "registerCaptchaId") != null, "registration captcha");
                Assert.Equal("四位字母，不分大小写", Ui.Find<NotebookChallenge>(form, c => c.Visible).Text);
            });
        }

        [Fact]
        public void LoginRemembersTheAccountAndReachesTheGameWindow() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                await Ui.LogIn(servers, form, account, "secret1");
                // Mono cannot host the Flash control, so the last step, showing the game window,
                // is the one the status line reports.
                Assert.StartsWith("读取游戏运行配置失败", Ui.Status(form).Text);
                // The login itself counts: one account is signed in even though the game window
                // never opened.
                Assert.Equal(1, ActiveCount(form));
                Assert.Contains(account, Ui.Find<ComboBox>(form, c => c.AccessibleName == "游戏账号").Items.Cast<string>());
                // A successful login puts the account first among the recent accounts and stores
                // its password in the vault.
                Assert.Equal(account, ReferenceSettings.Load().RecentAccounts[0]);
                Assert.Equal("secret1", CredentialVault.Read(account));
            });
        }

        [Fact]
        public void FieldChecksWrongCaptchaAndWrongPasswordAreReported() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // "ab" is two characters, under the minimum of three. The form refuses at once
                // without a request, so the status is asserted with no wait.
                Ui.Find<ComboBox>(form, c => c.AccessibleName == "游戏账号").Text = "ab";
                Ui.Button(form, "进入忍界").PerformClick();
                Assert.Equal("账号和密码均需为 3-32 位，并填写验证码。", Ui.Status(form).Text);
                // A wrong password comes back as the server's message behind the form's own
                // prefix.
                await Ui.LogIn(servers, form, account, "wrong-password");
                Assert.Equal("账号验证失败：账号或密码错误。", Ui.Status(form).Text);
                // The failed attempt used up that captcha; the next try needs the fresh one to
                // have loaded.
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "loginCaptchaId") != null, "fresh captcha");
                Ui.Box(form, "密码").Text = "secret1";
                Ui.Box(form, "登录验证码").Text = "ZZZZ";
                Button login = Ui.Button(form, "进入忍界");
                login.PerformClick();
                // The button turns enabled again only after the request has finished, so this
                // marks when the status is final.
                await Ui.Until(() => login.Enabled, "login to finish");
                Assert.Equal("账号验证失败：验证码错误或已过期，请刷新后重试。", Ui.Status(form).Text);
                // Neither failed attempt left an account signed in.
                Assert.Equal(0, ActiveCount(form));
            });
        }

        [Fact]
        public void AtMostTwoAccountsAreSignedInAtOnce() {
            string[] accounts = { Ui.NewAccount(), Ui.NewAccount(), Ui.NewAccount() };
            foreach (string account in accounts) Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                await Ui.LogIn(servers, form, accounts[0], "secret1");
                await Ui.LogIn(servers, form, accounts[1], "secret1");
                Assert.Equal(2, ActiveCount(form));
                // A third login while two are active is refused, and the counter stays at two.
                await Ui.LogIn(servers, form, accounts[2], "secret1");
                Assert.Equal("最多同时登录 2 个账号，请先关闭一个游戏窗口。", Ui.Status(form).Text);
                Assert.Equal(2, ActiveCount(form));
            });
        }

        [Fact]
        public void RegistrationReturnsToLoginPrefilled() {
            string account = Ui.NewAccount();
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                await FillRegistration(form, account, "secret1");
                RegisterButton(form).PerformClick();
                await Ui.Until(() => Ui.Status(form).Text == "账号创建成功，请填写登录验证码进入游戏。", "registration");
                // The login button keeps its busy text until the fresh login captcha has arrived.
                await Ui.Until(() => Ui.All(form).OfType<Button>().Any(b => b.Text == "进入忍界"), "login page ready");
                // After registering, the login page is filled with the new account and its
                // password, so only the captcha is left to type.
                Assert.Equal(account, Ui.Find<ComboBox>(form, c => c.AccessibleName == "游戏账号").Text);
                Assert.Equal("secret1", Ui.Box(form, "密码").Text);
                Assert.True(Ui.Button(form, "进入忍界").Visible);
            });
        }

        /// <summary>Opens the registration page and fills it with password secret1 and the given confirmation.</summary>
        private async Task FillRegistration(Form form, string account, string confirm) {
            // The registration captcha has to load first, because its answer is read from the
            // server for the captcha the form shows.
            Ui.Button(form, "创建账号").PerformClick();
            await Ui.Until(() => Ui.CaptchaShown(servers, form, "registerCaptchaId") != null, "registration captcha");
            Ui.Box(form, "注册账号").Text = account;
            Ui.Box(form, "注册密码").Text = "secret1";
            Ui.Box(form, "确认密码").Text = confirm;
            Ui.Box(form, "注册验证码").Text = Ui.CaptchaShown(servers, form, "registerCaptchaId");
        }

        /// <summary>The registration page's submit button, not the page switch of the same name.</summary>
        private static Button RegisterButton(Form form) { return Ui.Find<Button>(form, b => b.Text == "创建账号" && b.Visible && b.Height > 40); }

        [Fact]
        public void RegistrationRefusesBadFieldsAndATakenAccount() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                // The confirmation "secret2" differs from "secret1", so the form refuses without a
                // request, and the message is there as soon as the click returns.
                await FillRegistration(form, account, "secret2");
                RegisterButton(form).PerformClick();
                Assert.Equal("账号和密码均需为 3-32 位，两次密码必须一致。", Ui.Status(form).Text);
                Ui.Box(form, "确认密码").Text = "secret1";
                // A malformed email is caught by the form as well, before any request.
                Ui.Box(form, "邮箱").Text = "not-an-address";
                RegisterButton(form).PerformClick();
                Assert.Equal("邮箱格式不正确。", Ui.Status(form).Text);
                // An empty email passes the form's checks, so this request reaches the server. The
                // server rejects the account registered above, and its reply is awaited.
                Ui.Box(form, "邮箱").Text = "";
                RegisterButton(form).PerformClick();
                await Ui.Until(() => Ui.Status(form).Text == "该账号已被注册。", "the server's refusal");
            });
        }

        [Fact]
        public void SignedInRowLogsOutAndTheServerRevokesTheToken() {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                await Ui.LogIn(servers, form, account, "secret1");
                Ui.Button(form, "退出").PerformClick();
                // Waits for either outcome's prefix, then asserts the server-side one. A logout
                // that only cleared local state therefore fails on the assertion instead of timing
                // out.
                await Ui.Until(() => Ui.Status(form).Text.StartsWith("已退出账号") || Ui.Status(form).Text.StartsWith("本机账号已退出"), "logout");
                Assert.Equal("已退出账号，请重新登录。", Ui.Status(form).Text);
                Assert.Equal(0, ActiveCount(form));
            });
        }

        [Fact]
        public void SavedAccountFillsItsPasswordAndCanBeRemoved() {
            string older = Ui.NewAccount(), recent = Ui.NewAccount();
            ReferenceSettings settings = ReferenceSettings.Load();
            // Both accounts are saved before the form opens, older first, so recent is the last
            // one added.
            settings.AddAccount(older); settings.AddAccount(recent); settings.Save();
            CredentialVault.Store(older, "older-pass");
            CredentialVault.Store(recent, "recent-pass");
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                ComboBox accounts = Ui.Find<ComboBox>(form, c => c.AccessibleName == "游戏账号");
                // The most recent saved account is picked on opening, with its password.
                Assert.Equal(recent, accounts.Text);
                Assert.Equal("recent-pass", Ui.Box(form, "密码").Text);
                // Choosing another saved account replaces the password box with that account's
                // stored password.
                accounts.SelectedIndex = accounts.Items.IndexOf(older);
                Assert.Equal("older-pass", Ui.Box(form, "密码").Text);
                // Removing clears the account from the list, the saved settings and the vault,
                // where it then reads as "". The other account's password stays.
                Ui.Button(form, "移除记录").PerformClick();
                Assert.DoesNotContain(older, accounts.Items.Cast<string>());
                Assert.DoesNotContain(older, ReferenceSettings.Load().RecentAccounts);
                Assert.Equal("", CredentialVault.Read(older));
                Assert.Equal("recent-pass", CredentialVault.Read(recent));
                Assert.Equal("已移除本机保存记录。", Ui.Status(form).Text);
            });
        }
    }
}
