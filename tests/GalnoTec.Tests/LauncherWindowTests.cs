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

        private static int ActiveCount(Form form) { return int.Parse(Ui.Find<Label>(form, l => l.Text.EndsWith(" / 2")).Text.Split(' ')[0]); }

        [Fact]
        public void Job03_OpeningShowsTheEnvironmentStatus() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                Assert.Equal("已连接，可以登录。", Ui.Status(form).Text);
            });
        }

        [Fact]
        public void Job04_CaptchaIsShownAndRefreshedOnBothPages() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "loginCaptchaId") != null, "login captcha");
                string first = Ui.CaptchaShown(servers, form, "loginCaptchaId");
                NotebookChallenge shown = Ui.Find<NotebookChallenge>(form, c => c.Visible);
                Assert.Equal("四位字母，不分大小写", shown.Text);
                Ui.Button(form, "换一张").PerformClick();
                // The old challenge is dropped at once; a new one replaces it.
                Assert.Null(Ui.CaptchaShown(servers, form, "loginCaptchaId"));
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "loginCaptchaId") != null, "new captcha");
                Assert.Equal("四位字母，不分大小写", shown.Text);
                Ui.Button(form, "创建账号").PerformClick();
                await Ui.Until(() => Ui.CaptchaShown(servers, form, "registerCaptchaId") != null, "registration captcha");
                Assert.Equal("四位字母，不分大小写", Ui.Find<NotebookChallenge>(form, c => c.Visible).Text);
            });
        }
    }
}
