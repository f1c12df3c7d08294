using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PritaTia;
using Xunit;

namespace GalnoTec.Tests {
    public sealed class LauncherWindowTests : IClassFixture<Servers> {
        private readonly Servers servers;
        public LauncherWindowTests(Servers value) { servers = value; }

        [Fact]
        public void Job03_OpeningShowsTheEnvironmentStatus() {
            Ui.Run(async delegate {
                ReferenceMainForm form = await Ui.OpenLauncher();
                Assert.Equal("已连接，可以登录。", Ui.Status(form).Text);
            });
        }
    }
}
