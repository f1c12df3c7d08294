/*
 * Builds the borderless launcher window. The constructor creates the header, poster, shortcut
 * strip, the notebook login and registration pages and the footer. Arrange then places every
 * control from logical 96-DPI coordinates, multiplied by PageScale, which combines the monitor DPI
 * with the chosen zoom step. Zoom can change through the tools menu, through Ctrl with plus, minus
 * or zero, or through Ctrl plus the wheel; each change rescales fonts and runs Arrange again. The
 * window has no system frame, so WndProc, ChromeHitWindow and WindowHit answer hit tests
 * themselves: the header drags the window and the border resizes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace PritaTia {
    internal sealed partial class ReferenceMainForm : Form {
        /// <summary>
        /// Win32 message numbers handled by WndProc and ChromeHitWindow: WM_NCHITTEST,
        /// WM_NCCALCSIZE, WM_GETMINMAXINFO and WM_DPICHANGED.
        /// </summary>
        const int NonClientHitTest = 0x0084;
        const int CalcClientArea = 0x0083;
        const int GetMinMax = 0x0024;
        const int DpiChangedMessage = 0x02E0;

        /// <summary>
        /// Mirrors the Win32 MINMAXINFO layout field for field, so Marshal.PtrToStructure and
        /// StructureToPtr can read and write it in place; the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MinMaxInfo {
            internal Point reserved, maxSize, maxPosition, minTrackSize, maxTrackSize;
        }
        /// <summary>
        /// Allowed zoom percentages in ascending order. StepZoom moves one index at a time, and
        /// UpdateZoomMenu disables the zoom-out and zoom-in items at the first and last entries.
        /// </summary>
        static readonly int[] ZoomSteps = {80, 90, 100, 110, 125, 150};
        /// <summary>
        /// One signed-in account: its session token, its open game window (null when there is none)
        /// and the asset proxy that window uses. The proxy is disposed when the window closes or
        /// the account logs out.
        /// </summary>
        sealed class ActiveAccount {
            internal string Account;
            internal string Token;
            internal GameForm Window;
            internal AssetProxy Proxy;
        }
        /// <summary>
        /// Application-wide message filter that turns Ctrl plus the mouse wheel over the launcher
        /// into zoom steps.
        /// </summary>
        sealed class LauncherWheelFilter : IMessageFilter {
            readonly ReferenceMainForm form;
            internal LauncherWheelFilter(ReferenceMainForm value) { form = value; }
            public bool PreFilterMessage(ref Message m) {
                // Accepts only WM_MOUSEWHEEL with the MK_CONTROL flag, while the form has a handle
                // and is enabled. Every other message passes through untouched.
                if (m.Msg != 0x020A || ((long)m.WParam & 0x0008) == 0 ||
                    !form.IsHandleCreated || !form.Enabled) return false;
                // The message must target the form itself or one of its child windows; wheel input
                // over other top-level windows, such as a game window, is left alone.
                if (m.HWnd != form.Handle && !IsChild(form.Handle, m.HWnd)) return false;
                // The signed high word of WParam is the wheel delta. Fractions are carried in
                // wheelRemainder, so each full 120 units gives one step: two 60-unit notches from
                // a smooth wheel make a single step up. Returning true swallows the message, so
                // the scroll panel does not scroll as well.
                form.wheelRemainder += unchecked((short)((long)m.WParam >> 16)); while (Math.Abs(form.wheelRemainder) >= 120) { int direction = Math.Sign(form.wheelRemainder); form.wheelRemainder -= direction * 120; form.StepZoom(direction); } return true; }
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr child);
        /// <summary>
        /// Subclasses a passive child control. When the form's WindowHit reports a caption or
        /// resize area under it, the child answers HTTRANSPARENT and Windows passes the hit test on
        /// to the form, which then reports that area.
        /// </summary>
        sealed class ChromeHitWindow : NativeWindow {
            readonly ReferenceMainForm owner;
            readonly Control control;

            /// <summary>
            /// Follows handle recreation: the child's current handle is attached now if it exists,
            /// attached again whenever a new one is created, and released when it is destroyed.
            /// </summary>
            internal ChromeHitWindow(ReferenceMainForm owner, Control control) {
                this.owner = owner;
                this.control = control;
                control.HandleCreated += Created;
                control.HandleDestroyed += Destroyed;
                if (control.IsHandleCreated) AssignHandle(control.Handle);
            }

            void Created(object sender, EventArgs e) { AssignHandle(control.Handle); }

            void Destroyed(object sender, EventArgs e) {
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }

            /// <summary>
            /// WindowHit codes above 1 are the caption (2) or a resize edge (10–17). Returning -1
            /// makes the child transparent for this hit test only; every other message reaches the
            /// child normally.
            /// </summary>
            protected override void WndProc(ref Message m) {
                if (m.Msg == NonClientHitTest &&
                    owner.WindowHit(MousePoint(m.LParam)) > 1) {
                    m.Result = new IntPtr(-1);
                    return;
                }
                base.WndProc(ref m);
            }
        }

        readonly LauncherConfig config;
        readonly ApiClient api;
        readonly ReferenceSettings settings;
        readonly ComboBox accountBox;
        readonly TextBox passwordBox, loginCaptchaBox;
        readonly NotebookChallenge loginCaptchaQuestion;
        readonly CheckBox rememberBox;
        readonly Panel loginPanel, registerPanel;
        readonly TextBox regAccount, regEmail, regPassword, regConfirm, regCaptchaBox;
        readonly NotebookChallenge regCaptchaQuestion;
        readonly FlowLayoutPanel activePanel;
        readonly Label activeCount, statusLabel;
        readonly Button loginButton;
        /// <summary>
        /// Pending captcha requests. A new refresh cancels the source stored here, and only a
        /// request that is still the stored one may update its page.
        /// </summary>
        CancellationTokenSource loginCaptchaRequest, registerCaptchaRequest;
        /// <summary>
        /// Incremented by every SetStatus call; RefreshEnvironmentAsync compares it with its
        /// starting value to see whether a newer message has replaced its own.
        /// </summary>
        int statusRevision;
        /// <summary>
        /// busy blocks a second login, registration or logout while one runs. updateExitRequested
        /// skips the running-games prompt when an update closes the form. closing stops status,
        /// captcha and layout work once shutdown has begun.
        /// </summary>
        bool busy, updateExitRequested, closing;
        /// <summary>
        /// DPI of the monitor under the cursor at startup. U and the dialog branch of Box scale by
        /// it, while PageScale prefers currentDpi once WM_DPICHANGED has arrived.
        /// </summary>
        readonly int startupDpi;
        readonly Label pageTitle, brand, serverName, version;
        readonly CommunityBadge community;
        readonly PictureBox mark;
        readonly ClassicPoster poster;
        readonly ClassicButton tabSwitch, registerSubmit, savedRemove;
        readonly SketchChromeButton launchNews, toolsButton, minimize, close;
        readonly PortalShortcut lucky, sponsor;
        readonly LauncherUtility[] utilities;
        readonly ClassicField accountFrame, passwordFrame, captchaFrame;
        readonly ClassicField regAccountFrame, regEmailFrame, regPasswordFrame,
            regConfirmFrame, regCaptchaFrame;
        readonly Label accountLabel, passLabel, regAccountLabel, regEmailLabel, regPasswordLabel, regConfirmLabel, sessionsTitle;
        readonly ClassicButton captchaRefresh, regRefresh;
        readonly Label captchaTitle, regCaptchaTitle;
        bool registering, environmentError;
        /// <summary>
        /// currentDpi stays 0 until the first WM_DPICHANGED; wheelRemainder holds the Ctrl-wheel
        /// delta that has not yet reached a full step.
        /// </summary>
        int currentDpi, wheelRemainder;
        SketchChromeButton sizeButton;
        ToolStripMenuItem zoomMenu, zoomOutItem, zoomInItem, compactNews;

        readonly List<ActiveAccount> activeAccounts = new List<ActiveAccount>();
        string loginCaptchaId = "";
        /// <summary>
        /// Name of the step LoginAsync or StartGameAsync is currently in; it prefixes the failure
        /// message and the log entry when that step throws.
        /// </summary>
        string connectionStage = "账号验证";
        string registerCaptchaId = "";
        readonly Panel header = new Panel(), paper = new Panel(), footer = new Panel();
        readonly Panel headingLine = new Panel(), scroll = new Panel();
        readonly Panel brandDivider = new Panel();
        readonly Panel shortcutStrip = new Panel();
        readonly Panel accountSeparator = new Panel();
        readonly PictureBox greetingArt = new PictureBox();
        readonly ContextMenuStrip toolsMenu = new ContextMenuStrip();
        readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// Latest environment-check text and its error flag; SwitchPage shows them again whenever
        /// the page changes.
        /// </summary>
        string environmentText = "正在连接本地服务…";
        int zoomPercent = 100;
        /// <summary>
        /// normalFonts keeps each scaled control's font from before its first zoom, so every zoom
        /// level is computed from that font rather than from an already enlarged one. enlargedFonts
        /// holds the fonts this form created, which it must dispose.
        /// </summary>
        readonly Dictionary<Control, Font> normalFonts =
            new Dictionary<Control, Font>();
        readonly Dictionary<Control, Font> enlargedFonts =
            new Dictionary<Control, Font>();

        /// <summary>
        /// Scales a 96-DPI length to the startup DPI only, ignoring zoom; at 144 DPI, U(640) is
        /// 960.
        /// </summary>
        int U(int value) { return DpiSupport.Scale(value, startupDpi); }

        internal ReferenceMainForm() {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            config = LauncherConfig.Load(baseDirectory);
            api = new ApiClient(config);
            settings = ReferenceSettings.Load();
            startupDpi = DpiSupport.DpiAt(Cursor.Position);
            // Automatic scaling is off because every size is computed explicitly by U, Box and
            // PageUnits; layout stays suspended until the first Arrange has run.
            SuspendLayout(); AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Text = "GalnoTec"; Font = ClassicInk.Type(10f); BackColor = ClassicInk.Paper; DoubleBuffered = true;
            MaximizeBox = true;
            // The minimum size and the initial size are both capped to the working area under the
            // cursor, less a margin. At 96 DPI on a 1366×728 working area, the client becomes
            // 1144×716 and the minimum 794×495; the window is then centered in that area.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            int availableWidth = Math.Max(1, area.Width - U(16));
            int availableHeight = Math.Max(1, area.Height - U(12));
            MinimumSize = new Size(Math.Min(availableWidth, U(794)),
                Math.Min(availableHeight, U(495)));
            ClientSize = new Size(Math.Min(availableWidth, U(1144)),
                Math.Min(availableHeight, U(716)));
            Location = new Point(area.X + (area.Width - Width) / 2,
                area.Y + (area.Height - Height) / 2);
            string iconPath = Path.Combine(baseDirectory, "Assets", "Classic", "hinata.ico");
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);
            header.BackColor = SketchChromeButton.Paper;
            header.Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen rule = new Pen(SketchChromeButton.Rule))
                    e.Graphics.DrawLine(rule, 0, header.Height - 1,
                        header.Width, header.Height - 1);
            };
            footer.BackColor = Color.FromArgb(244, 234, 211);
            paper.BackColor = scroll.BackColor = NotebookPaper.Page;
            Controls.Add(header); Controls.Add(paper); Controls.Add(footer);
            poster = new ClassicPoster(baseDirectory); Controls.Add(poster);
            mark = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = header.BackColor };
            string markPath = Path.Combine(baseDirectory, "Assets", "Classic",
                "hinata.png");
            // The image is copied into a new Bitmap inside the using block so the source is
            // disposed at once; Image.FromFile keeps the file locked for as long as that image
            // lives.
            if (File.Exists(markPath)) using (Image source = Image.FromFile(markPath))
                mark.Image = new Bitmap(source);
            header.Controls.Add(mark);
            brand = Caption(header, "GalnoTec", 14f, SketchChromeButton.Ink, true);
            brandDivider.BackColor = Color.FromArgb(208, 177, 145);
            header.Controls.Add(brandDivider);
            serverName = Caption(header, config.ServerName, 9.5f,
                Color.FromArgb(121, 94, 73));
            launchNews = HeaderButton("忍界公告", ChromeMark.News, ShowNews);
            shortcutStrip.BackColor = Color.FromArgb(241, 226, 197);
            Controls.Add(shortcutStrip);
            lucky = new PortalShortcut("幸运夺宝", Path.Combine(baseDirectory,
                "Assets", "Classic", "treasure.png"), true);
            sponsor = new PortalShortcut("爱心赞助", Path.Combine(baseDirectory,
                "Assets", "Classic", "purse.png"), false);
            lucky.Click += delegate { OpenLuckyTreasure(); };
            sponsor.Click += delegate {
                MainForm.OpenUrl(LauncherConfig.PortalSponsorUrl);
            };
            shortcutStrip.Controls.Add(lucky); shortcutStrip.Controls.Add(sponsor);
            hints.SetToolTip(lucky, "打开官网的幸运夺宝");
            hints.SetToolTip(sponsor, "打开官网充值中心的赞助页");
            // The delegate reads toolsButton when it is clicked, after the assignment has
            // completed, and opens the menu just below the button's left edge.
            toolsButton = HeaderButton("工具", ChromeMark.Tools,
                delegate {
                    toolsMenu.Show(toolsButton,
                        new Point(2, toolsButton.Height - 3));
                });
            toolsMenu.ShowImageMargin = true;
            toolsMenu.Font = ClassicInk.Type(10f); toolsMenu.Renderer = new FieldNotesMenu();
            toolsMenu.BackColor = SketchChromeButton.Paper;
            toolsMenu.ForeColor = SketchChromeButton.Ink;
            hints.SetToolTip(launchNews, "查看忍界公告与游戏快捷键");
            hints.SetToolTip(toolsButton, "打开工具与界面缩放菜单");
            AddTool("画质设置", ShowGraphics);
            AddTool("资源线路", ShowRoutes); AddTool("环境检测", ShowDiagnostics);
            toolsMenu.Items.Add(new ToolStripSeparator());
            // These three menu items are also passed to LauncherUtility controls, which are added
            // to the shortcut strip under the two portal tiles.
            var passwordUtility = AddTool("修改密码", OpenPasswordChange);
            var cacheUtility = AddTool("清理缓存", ClearCaches); toolsMenu.Items.Add(new ToolStripSeparator()); var updateUtility = AddTool("检查更新",
                async delegate { await CheckForUpdatesAsync(false); }); AddTool("官方网站",
                delegate { MainForm.OpenUrl(LauncherConfig.PortalBaseUrl); });
            lucky.TabIndex = 0; sponsor.TabIndex = 1;
            utilities = new[] {
                new LauncherUtility(passwordUtility, 0),
                new LauncherUtility(cacheUtility, 1),
                new LauncherUtility(updateUtility, 2)
            };
            shortcutStrip.Controls.AddRange(utilities);
            minimize = HeaderButton("最小化", ChromeMark.Minimize,
                delegate { WindowState = FormWindowState.Minimized; });
            close = HeaderButton("关闭", ChromeMark.Close, Close);
            hints.SetToolTip(minimize, "最小化"); hints.SetToolTip(close, "关闭");
            version = Caption(footer, "v" + Assembly.GetExecutingAssembly().GetName()
                .Version.ToString(3), 9f, ClassicInk.Muted);
            community = new CommunityBadge();
            footer.Controls.Add(community);
            hints.SetToolTip(community, CommunityBadge.Description);
            statusLabel = Caption(footer, "正在连接本地服务…", 9f,
                ClassicInk.Muted);
            statusLabel.TextChanged += delegate {
                hints.SetToolTip(statusLabel, statusLabel.Text);
            };
            string artPath = Path.Combine(baseDirectory, "Assets", "Classic",
                "hinata-ribbon.png");
            if (File.Exists(artPath)) using (Image source = Image.FromFile(artPath))
                greetingArt.Image = new Bitmap(source);
            greetingArt.SizeMode = PictureBoxSizeMode.Zoom;
            greetingArt.BackColor = paper.BackColor;
            paper.Controls.Add(greetingArt);
            pageTitle = Caption(paper, "账号登录", 18f, NotebookPaper.Ink, true);
            pageTitle.Font = new Font("KaiTi", 23.0f, FontStyle.Bold);
            tabSwitch = ButtonIn(paper, "创建账号", ClassicAction.Quiet,
                delegate { SwitchPage(!registering, true); });
            tabSwitch.ForeColor = NotebookPaper.Teal;
            headingLine.BackColor = NotebookPaper.Rule; paper.Controls.Add(headingLine);
            scroll.AutoScroll = true; paper.Controls.Add(scroll);
            loginPanel = new Panel { BackColor = NotebookPaper.Page };
            registerPanel = new Panel { BackColor = NotebookPaper.Page, Visible = false };
            scroll.Controls.Add(loginPanel); scroll.Controls.Add(registerPanel);
            accountLabel = Caption(loginPanel, "游戏账号", 10f, NotebookPaper.Ink, true);
            savedRemove = ButtonIn(loginPanel, "移除记录", ClassicAction.Quiet,
                RemoveSelectedAccount);
            accountBox = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat,
                MaxLength = 32, Font = ClassicInk.Type(11f),
                BackColor = NotebookPaper.Field, ForeColor = NotebookPaper.Ink,
                AccessibleName = "游戏账号"
            };
            accountFrame = Field(loginPanel, accountBox);
            // Recent accounts are added before the TextChanged handler below exists. Setting
            // SelectedIndex afterwards raises that handler, so a remembered password is filled in
            // for the first account.
            foreach (string item in settings.RecentAccounts) accountBox.Items.Add(item);
            passLabel = Caption(loginPanel, "密码", 10f, NotebookPaper.Ink, true);
            passwordBox = Entry("密码", true);
            passwordFrame = Field(loginPanel, passwordBox);
            // Only text that exactly matches a saved entry loads that account's password from the
            // credential vault; typing any other name clears the password box.
            accountBox.TextChanged += delegate {
                passwordBox.Text = accountBox.Items.Contains(accountBox.Text)
                    ? CredentialVault.Read(accountBox.Text) : "";
            };
            if (accountBox.Items.Count > 0) accountBox.SelectedIndex = 0;
            captchaTitle = Caption(loginPanel, "验证码", 10f, NotebookPaper.Ink, true);
            loginCaptchaQuestion = new NotebookChallenge(loginPanel);
            loginCaptchaQuestion.TextChanged += delegate {
                hints.SetToolTip(loginCaptchaQuestion, loginCaptchaQuestion.Text);
            };
            // Captcha answers are limited to four characters and converted to upper case as they
            // are typed.
            loginCaptchaBox = Entry("登录验证码", false); loginCaptchaBox.MaxLength = 4;
            loginCaptchaBox.CharacterCasing = CharacterCasing.Upper;
            captchaFrame = Field(loginPanel, loginCaptchaBox);
            captchaRefresh = ButtonIn(loginPanel, "换一张", ClassicAction.Secondary,
                async delegate { await RefreshLoginCaptchaAsync(); });
            NotebookCheck remember = new NotebookCheck {
                Text = "记住密码", Checked = settings.RememberAccount,
                ForeColor = NotebookPaper.Muted, BackColor = NotebookPaper.Page,
                Font = ClassicInk.Type(9.5f)
            };
            rememberBox = remember; loginPanel.Controls.Add(remember);
            loginButton = ButtonIn(loginPanel, "进入忍界", ClassicAction.Submit,
                async delegate { await LoginAsync(); });
            sessionsTitle = Caption(loginPanel, "已登录账号", 10f, NotebookPaper.Ink, true);
            accountSeparator.BackColor = NotebookPaper.Rule;
            loginPanel.Controls.Add(accountSeparator);
            activeCount = Caption(loginPanel, "0 / 2", 9f, NotebookPaper.Muted);
            // The counter's denominator matches the two-session limit enforced in LoginAsync.
            activeCount.TextAlign = System.Drawing.ContentAlignment.MiddleRight; activePanel = new FlowLayoutPanel {
                AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown,
                BackColor = NotebookPaper.Page
            };
            activePanel.Margin = Padding.Empty; loginPanel.Controls.Add(activePanel);
            regAccountLabel = Caption(registerPanel, "游戏账号（3–32 位）", 10f, NotebookPaper.Ink, true);
            regAccount = Entry("注册账号", false); regAccount.MaxLength = 32;
            regAccountFrame = Field(registerPanel, regAccount);
            regEmailLabel = Caption(registerPanel, "邮箱（选填）", 10f, NotebookPaper.Ink, true);
            regEmail = Entry("邮箱", false); regEmailFrame = Field(registerPanel, regEmail);
            regPasswordLabel = Caption(registerPanel, "密码（3–32 位）", 10f, NotebookPaper.Ink, true);
            regPassword = Entry("注册密码", true);
            regPasswordFrame = Field(registerPanel, regPassword);
            regConfirmLabel = Caption(registerPanel, "确认密码", 10f, NotebookPaper.Ink, true);
            regConfirm = Entry("确认密码", true);
            regConfirmFrame = Field(registerPanel, regConfirm);
            regCaptchaTitle = Caption(registerPanel, "验证码", 10f, NotebookPaper.Ink, true);
            regCaptchaQuestion = new NotebookChallenge(registerPanel);
            regCaptchaQuestion.TextChanged += delegate {
                hints.SetToolTip(regCaptchaQuestion, regCaptchaQuestion.Text);
            };
            regCaptchaBox = Entry("注册验证码", false); regCaptchaBox.MaxLength = 4;
            regCaptchaBox.CharacterCasing = CharacterCasing.Upper;
            regCaptchaFrame = Field(registerPanel, regCaptchaBox);
            regRefresh = ButtonIn(registerPanel, "换一张", ClassicAction.Secondary,
                async delegate { await RefreshRegisterCaptchaAsync(); });
            registerSubmit = ButtonIn(registerPanel, "创建账号", ClassicAction.Submit,
                async delegate { await RegisterAsync(); });
            // Enter submits the login; SwitchPage moves AcceptButton to the registration submit
            // button and back.
            AcceptButton = loginButton;
            // Tab order is per container, so both pages start again at 0; each panel keeps its own
            // order.
            accountFrame.TabIndex = 0; passwordFrame.TabIndex = 1;
            captchaFrame.TabIndex = 2; captchaRefresh.TabIndex = 3;
            rememberBox.TabIndex = 4; loginButton.TabIndex = 5;
            activePanel.TabIndex = 6; savedRemove.TabIndex = 7;
            regAccountFrame.TabIndex = 0; regEmailFrame.TabIndex = 1;
            regPasswordFrame.TabIndex = 2; regConfirmFrame.TabIndex = 3;
            regCaptchaFrame.TabIndex = 4; regRefresh.TabIndex = 5;
            registerSubmit.TabIndex = 6; paper.TabIndex = 0; scroll.TabIndex = 0;
            tabSwitch.TabIndex = 1; header.TabIndex = 1; poster.TabIndex = 2;
            // The window buttons and the zoom menu must exist before the first Arrange, because
            // ArrangeWindowButtons returns early while sizeButton is null.
            InstallWindowControls();
            RefreshActiveAccounts();
            Resize += delegate { Arrange(); };
            Arrange(); ResumeLayout(true);
            // Focus goes to the first empty field. The login captcha and the environment check
            // then run in parallel, and the silent update check starts only after both finish and
            // only if the form is still open.
            Shown += async delegate {
                if (accountBox.Text.Length == 0) accountBox.Focus();
                else if (passwordBox.Text.Length == 0) passwordBox.Focus();
                else loginCaptchaBox.Focus();
                await Task.WhenAll(RefreshLoginCaptchaAsync(), RefreshEnvironmentAsync());
                if (!closing && !IsDisposed) await CheckForUpdatesAsync(true);
            };
            FormClosing += ReferenceMainForm_FormClosing;
            // These components and images are not owned by the form's Controls collection, so they
            // are released here.
            Disposed += delegate {
                toolsMenu.Dispose(); hints.Dispose();
                if (mark.Image != null) mark.Image.Dispose();
                if (greetingArt.Image != null) greetingArt.Image.Dispose();
            };
        }

        ToolStripItem AddTool(string title, Action action) {
            ToolStripItem item = toolsMenu.Items.Add(title);
            item.Click += delegate { action(); };
            return item;
        }

        SketchChromeButton HeaderButton(string text, ChromeMark markType, Action click) {
            SketchChromeButton button = new SketchChromeButton(text, markType);
            header.Controls.Add(button);
            button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// Labels are fixed-size with an ellipsis because Arrange sets every bound. UseMnemonic is
        /// off so an ampersand in an account or server name is shown literally.
        /// </summary>
        static Label Caption(Control parent, string text, float size, Color color, bool bold = false) {
            Label label = new Label { Text = text, Font = ClassicInk.Type(size, bold),
                BackColor = parent.BackColor, ForeColor = color, AutoSize = false,
                AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false };
            parent.Controls.Add(label); return label;
        }

        static ClassicButton ButtonIn(Control parent, string title, ClassicAction kind, Action click) {
            ClassicButton button = new ClassicButton(title, kind);
            button.Click += delegate { click(); };
            parent.Controls.Add(button); return button;
        }

        /// <summary>
        /// Password fields allow 32 characters and other fields 254; callers then lower the captcha
        /// boxes to 4 and the registration account to 32.
        /// </summary>
        static TextBox Entry(string name, bool password) {
            return new TextBox { AccessibleName = name, BorderStyle = BorderStyle.None,
                Font = ClassicInk.Type(11f), ForeColor = ClassicInk.Ink,
                BackColor = ClassicInk.White, UseSystemPasswordChar = password,
                MaxLength = password ? 32 : 254 };
        }

        static ClassicField Field(Control parent, Control input) {
            ClassicField field = new ClassicField(input); parent.Controls.Add(field); return field;
        }

        /// <summary>
        /// This is async void because click handlers and RegisterAsync call it without awaiting.
        /// Only the final captcha fetch is awaited, and it runs only when the registration page is
        /// shown while no registration captcha id is held.
        /// </summary>
        async void SwitchPage(bool register, bool focus) {
            registering = register;
            registerPanel.Visible = register; loginPanel.Visible = !register;
            pageTitle.Text = register ? "创建账号" : "账号登录"; tabSwitch.Text = register ? "返回登录" : "创建账号";
            tabSwitch.AccessibleName = tabSwitch.Text;
            AcceptButton = register ? registerSubmit : loginButton;
            SetStatus(environmentText, environmentError);
            // Scrolling back to the top before Arrange keeps the newly shown page from being
            // placed at the previous page's scroll offset.
            scroll.AutoScrollPosition = Point.Empty; Arrange();
            if (focus) if (register) regAccount.Focus(); else accountBox.Focus();
            if (register && string.IsNullOrEmpty(registerCaptchaId)) await RefreshRegisterCaptchaAsync();
        }

        /// <summary>
        /// Positions a control from logical 96-DPI values. Controls on this form use PageScale (DPI
        /// and zoom); controls on dialogs use the startup DPI only. At a scale of 1.5, Box(c, 10,
        /// 20, 100, 4) gives 15, 30, 150, 6. Width and height never drop below 1.
        /// </summary>
        void Box(Control c, int x, int y, int w, int h) {
            double scale = c.FindForm() == this ? PageScale : startupDpi / 96.0;
            c.SetBounds((int)Math.Round(x * scale), (int)Math.Round(y * scale),
                Math.Max(1, (int)Math.Round(w * scale)),
                Math.Max(1, (int)Math.Round(h * scale)));
        }
        /// <summary>
        /// Lays out the whole window in logical units derived from the current client size, so it
        /// can run on every resize, DPI change, zoom change and page switch. It does nothing while
        /// closing or before the constructor has created the registration controls.
        /// </summary>
        void Arrange() {
            if (closing || IsDisposed || regRefresh == null) return;
            int cw = Logical(ClientSize.Width), ch = Logical(ClientSize.Height);
            // Below 655 logical pixels of height the compact metrics apply: a shorter header,
            // footer and shortcut strip, and tighter title spacing.
            bool compact = ch < 655;
            int header = compact ? 46 : 52, footer = compact ? 39 : 45;
            // The notebook column takes about a third of the width, clamped to 340–444, or 345 (or
            // the whole width if smaller) below 730. At 1144 wide it is 383, which leaves 761 for
            // the poster area.
            int paperWidth = Math.Min(Math.Max(340, (int)(cw * .335)), 444);
            if (cw < 730) paperWidth = Math.Min(345, cw);
            int hint = Math.Max(0, cw - paperWidth);
            // When less than 290 remains beside the notebook, the shortcut strip moves under both
            // columns and the notebook gives up that height.
            bool narrowHint = hint < 290;
            int utilityHeight = compact ? 57 : 74;
            int utilityGap = compact ? 28 : 32;
            int utilityBand = utilityHeight + utilityGap;
            int fieldHeight = ch - header - footer - (narrowHint ? utilityBand : 0);
            int sideMargin = paperWidth < 365 ? 21 : 28;
            int inputWidth = paperWidth - sideMargin * 2;
            // Height beyond 670 is halved and used to push the title and body down, capped at 75.
            // With a field height of 619, (619 - 670) / 2 is -25, which clamps to 0.
            int paperBalance = Math.Min(75, Math.Max(0, (fieldHeight - 670) / 2));
            int paperTitle = (compact ? 9 : 20) + paperBalance;
            int paperBody = (compact ? 76 : 110) + paperBalance;
            Box(this.header, 0,0,cw,header); Box(this.footer, 0,ch-footer,cw,footer);
            // The poster fills the area left of the notebook, above the shortcut strip, and is
            // hidden when narrower than 130.
            Box(poster, 0,header,hint,ch-header-footer-utilityBand); poster.Visible = hint >= 130;
            // 小尺寸时改为主窗口底部横排，海报不会让游戏入口被遮住。
            int stripWidth = narrowHint ? cw : hint;
            // In the narrow case the strip's width is then set to ClientSize.Width in pixels, so
            // rounding of the scaled width cannot leave a gap at the right edge.
            Box(shortcutStrip, 0, ch - footer - utilityBand,
                stripWidth, utilityBand); if (narrowHint) shortcutStrip.Width = ClientSize.Width;
            int shortcutGap = compact ? 7 : 11;
            int shortcutMargin = compact ? 6 : 9;
            // The two tiles share the strip's top band. sponsor takes whatever lucky leaves after
            // the margins and the gap, so together they always fill the band.
            int shortcutWidth = Math.Max(1, (stripWidth - shortcutMargin * 2 - shortcutGap) / 2);
            Box(lucky, shortcutMargin, shortcutMargin, shortcutWidth,
                utilityHeight - shortcutMargin * 2);
            Box(sponsor, shortcutMargin + shortcutWidth + shortcutGap, shortcutMargin,
                Math.Max(1, stripWidth - shortcutMargin * 2 - shortcutWidth - shortcutGap),
                utilityHeight - shortcutMargin * 2);
            // The utilities split the area under the tiles into equal thirds in device pixels.
            // They use integer products, so the parts sum to the exact width: at 300 pixels they
            // span 0–100, 100–200 and 200–300.
            for (int index = 0; index < utilities.Length; index++) {
                int left = shortcutStrip.ClientSize.Width * index / utilities.Length;
                int right = shortcutStrip.ClientSize.Width * (index + 1) / utilities.Length;
                int top = PageUnits(utilityHeight);
                utilities[index].SetBounds(left, top, right - left,
                    Math.Max(1, shortcutStrip.ClientSize.Height - top));
            }
            Box(paper, hint, header, paperWidth, fieldHeight);
            int iconSize = compact ? 33 : 38;
            Box(mark, 16, (header - iconSize) / 2, iconSize, iconSize);
            // The header actions are right-aligned: launchNews in a 112-wide slot, toolsButton in
            // an 88-wide slot, then three 40-wide window buttons, 15 spare and a 12 margin. At
            // 1144 wide, actionsLeft is 797.
            int toolsWidth = 112, newsWidth = 88, buttonWidth = 40;
            int headerActions = toolsWidth + newsWidth + buttonWidth * 3 + 15;
            int actionsLeft = cw - 12 - headerActions;
            int brandLeft = 16 + iconSize + 9;
            int stackedWidth = Logical(TextRenderer.MeasureText(
                brand.Text, brand.Font).Width) + 12;
            // Below 615 wide, ArrangeWindowButtons hides launchNews, so the brand may also use
            // that button's slot.
            int brandWidth = (cw < 615 ? actionsLeft + toolsWidth : actionsLeft)
                - brandLeft - 3;
            Box(brand, brandLeft, 1, Math.Min(stackedWidth,
                Math.Max(1, brandWidth)), header - 3);
            int dividerLeft = brandLeft + stackedWidth + 2;
            // The divider and the server name appear only when at least 136 logical pixels lie
            // between them and the header actions.
            brandDivider.Visible = serverName.Visible = actionsLeft - dividerLeft >= 136;
            Box(brandDivider, dividerLeft, (header - 17) / 2, 1, 17);
            Box(serverName, dividerLeft + 14, 1,
                Math.Min(170, Math.Max(1, actionsLeft - dividerLeft - 20)), header - 3);
            Box(launchNews, actionsLeft, 0, toolsWidth, header);
            Box(toolsButton, actionsLeft + toolsWidth, 0, newsWidth, header);
            ArrangeWindowButtons(cw, header, buttonWidth);
            Box(pageTitle, sideMargin, paperTitle, inputWidth - 85, compact ? 33 : 38); Box(tabSwitch, sideMargin, paperTitle + (compact ? 34 : 41), 76, compact ? 22 : 25);
            // The hinata ribbon belongs in the unused headline band beside
            // the page title.
            int artHeight = paperBody - paperBalance - 9;
            // The ribbon art is kept at 3:4 and right-aligned in the title band. With a body
            // offset of 110 and no balance, it is 101 tall and 75 wide.
            Box(greetingArt, paperWidth - sideMargin - artHeight * 3 / 4, 3 + paperBalance,
                artHeight * 3 / 4, artHeight);
            Box(headingLine, sideMargin, paperBody - 7, inputWidth, 1);
            // The scroll viewport is at least 45 tall, however short the window is.
            int scrollHeight = Math.Max(45, fieldHeight - paperBody -
                (compact ? 7 : 14));
            Box(scroll, sideMargin, paperBody, inputWidth, scrollHeight);
            // Page height in logical units: 432 for registration, 416 with no sessions, otherwise
            // 388 plus 60 per session (448 for one, 508 for two). A page taller than the viewport
            // narrows the panel by the scroll bar width.
            int pageHeight = registering ? 432 :
                activeAccounts.Count < 1 ? 416 : 388 + activeAccounts.Count * 60;
            int panelWidth = inputWidth - (pageHeight > scrollHeight ?
                Logical(SystemInformation.VerticalScrollBarWidth) + 2 : 0);
            // AutoScrollMinSize is in device pixels, so the logical page height is converted
            // first.
            scroll.AutoScrollMinSize = new Size(0, PageUnits(pageHeight));
            Panel page = registering ? registerPanel : loginPanel;
            // Declare the document's full extent while the viewport is
            // offset. Otherwise WinForms computes the vertical scroll range
            // against the newly shortened viewport and leaks the original gap.
            Point scrollPosition = scroll.AutoScrollPosition;
            page.SetBounds(0, scrollPosition.Y,
                PageUnits(panelWidth), PageUnits(pageHeight));
            // The captcha question takes 53% of the width left after the 8-pixel gap. At a panel
            // width of 327 that is 169, and the answer field gets 150.
            int phraseSlotWidth = (int)Math.Round((panelWidth - 8) * 0.53);
            if (!registering) {
                Box(accountLabel, 1, 0, panelWidth - 82, 23);
                Box(savedRemove, panelWidth - 70, 0, 70, 23);
                Box(accountFrame, 0, 25, panelWidth, 42);
                Box(passLabel, 1, 77, panelWidth - 1, 22);
                Box(passwordFrame, 0, 102, panelWidth, 42);
                Box(captchaTitle, 1, 154, panelWidth - 82, 23);
                Box(captchaRefresh, panelWidth - 71, 152, 71, 25);
                Box(loginCaptchaQuestion, 0, 181, phraseSlotWidth, 42);
                Box(captchaFrame, phraseSlotWidth + 8, 181,
                    panelWidth - phraseSlotWidth - 8, 42);
                Box(rememberBox, 1, 233, panelWidth - 1, 26);
                Box(loginButton, 0, 267, panelWidth,
                    62);
                Box(accountSeparator, 1, 345, panelWidth - 2, 1);
                Box(sessionsTitle, 1, 354, panelWidth - 51, 25);
                Box(activeCount, panelWidth - 52, 354, 52, 25);
                Box(activePanel, 1, 384, panelWidth - 2,
                    Math.Max(32, pageHeight - 384));
                // Session rows and the empty-state label are refitted to the list width.
                // RefreshActiveAccounts creates them, and each row's Resize handler then lays out
                // its own children.
                foreach (Control item in activePanel.Controls) {
                    if (item is Panel) item.Size = new Size(
                        Math.Max(PageUnits(80), activePanel.Width - PageUnits(4)),
                        PageUnits(54));
                    else if (item is Label) item.Size = new Size(
                        Math.Max(PageUnits(80), activePanel.Width - PageUnits(6)),
                        PageUnits(26));
                }
            } else {
                Box(regAccountLabel, 0, 0, panelWidth, 22); Box(regAccountFrame, 0,25,panelWidth,36);
                Box(regEmailLabel, 0, 72, panelWidth, 22); Box(regEmailFrame, 0,97,panelWidth,36);
                Box(regPasswordLabel, 0, 144, panelWidth, 22); Box(regPasswordFrame, 0,169,panelWidth,36);
                Box(regConfirmLabel, 0, 216, panelWidth, 22); Box(regConfirmFrame, 0,241,panelWidth,36);
                Box(regCaptchaTitle, 1, 288, panelWidth - 76, 22);
                Box(regRefresh, panelWidth - 71, 285, 71, 25);
                Box(regCaptchaQuestion, 0, 314, phraseSlotWidth, 39);
                Box(regCaptchaFrame, phraseSlotWidth + 8, 314,
                    panelWidth - phraseSlotWidth - 8, 39);
                Box(registerSubmit, 0, 366, panelWidth,
                    62);
            }
            int foot = compact ? 8 : 13;
            // The community badge is half the width less 8, clamped to 168–248. The version shows
            // only when the poster area can hold the badge plus 100. The status text starts right
            // of the badge or at the notebook margin, whichever is further right (789 at 1144
            // wide).
            int badgeWidth = Math.Min(248, Math.Max(168, cw / 2 - 8));
            Box(community, foot, (footer - 33) / 2, badgeWidth, 33);
            version.Visible = hint >= foot + badgeWidth + 100;
            Box(version, Math.Max(1,hint-90), 0, 82, footer);
            int noticeLeft = Math.Max(foot + badgeWidth + 12, hint + sideMargin);
            Box(statusLabel, noticeLeft, 1,
                Math.Max(1, cw - noticeLeft - sideMargin), footer - 2);
        }

        internal float ContentZoom { get { return zoomPercent / 100f; } }
        /// <summary>
        /// Device pixels per logical pixel: the last WM_DPICHANGED value, or else the startup DPI
        /// (never below 96), times the zoom. For example, 144 DPI at 125% gives 1.875.
        /// </summary>
        double PageScale { get {
            int dpi = currentDpi > 0 ? currentDpi : Math.Max(96, startupDpi);
            return dpi * zoomPercent / (96.0 * 100.0);
        } }
        /// <summary>
        /// Converts logical units to device pixels; Logical performs the reverse conversion.
        /// </summary>
        int PageUnits(int logical) { return (int)Math.Round(logical * PageScale); }

        /// <summary>
        /// Adds the maximize/restore button, a tools-menu copy of the news command for narrow
        /// windows, and the zoom submenu. It installs the Ctrl-wheel filter, which Application
        /// holds until it is removed on dispose. It also subclasses the passive header, footer and
        /// page controls so they hand hit tests to the form.
        /// </summary>
        void InstallWindowControls() {
            sizeButton = HeaderButton("最大化", ChromeMark.Size, ToggleWindowSize);
            Resize += delegate { UpdateWindowGlyph(); };
            UpdateWindowGlyph();
            compactNews = new ToolStripMenuItem(launchNews.Text, null,
                delegate { ShowNews(); });
            // Inserted at the top so the news command stays first in the menu when the header
            // button is hidden.
            toolsMenu.Items.Insert(0, compactNews);
            zoomMenu = new ToolStripMenuItem();
            zoomOutItem = ZoomAction("缩小", "Ctrl+−", delegate { StepZoom(-1); });
            zoomInItem = ZoomAction("放大", "Ctrl++", delegate { StepZoom(1); });
            zoomMenu.DropDownItems.Add(zoomOutItem);
            zoomMenu.DropDownItems.Add(zoomInItem);
            zoomMenu.DropDownItems.Add(ZoomAction("恢复原始大小", "Ctrl+0",
                delegate { SetZoom(100); }));
            zoomMenu.DropDown.Renderer = toolsMenu.Renderer;
            ToolStripDropDownMenu zoomDropDown =
                zoomMenu.DropDown as ToolStripDropDownMenu;
            if (zoomDropDown != null) zoomDropDown.ShowImageMargin = false;
            toolsMenu.Items.Add(new ToolStripSeparator());
            toolsMenu.Items.Add(zoomMenu);
            UpdateZoomMenu();
            LauncherWheelFilter wheelFilter = new LauncherWheelFilter(this);
            Application.AddMessageFilter(wheelFilter);
            Disposed += delegate { Application.RemoveMessageFilter(wheelFilter); };
            foreach (Control item in new Control[] { header, mark, brand, brandDivider,
                    serverName, footer, paper, poster, version, statusLabel })
                new ChromeHitWindow(this, item);
        }

        static ToolStripMenuItem ZoomAction(string text, string shortcut, Action action) {
            return new ToolStripMenuItem(text, null, delegate { action(); }) {
                ShortcutKeyDisplayString = shortcut
            };
        }

        void UpdateZoomMenu() {
            zoomMenu.Text = "界面缩放  " + zoomPercent + "%";
            zoomOutItem.Enabled = zoomPercent > ZoomSteps[0];
            zoomInItem.Enabled = zoomPercent < ZoomSteps[ZoomSteps.Length - 1];
        }

        /// <summary>
        /// Moves one entry through ZoomSteps, clamped to the ends. From 100, a step up gives 110
        /// and a step down 90; a step past 150 stays at 150, and SetZoom then returns early.
        /// </summary>
        void StepZoom(int direction) {
            int current = Array.IndexOf(ZoomSteps, zoomPercent);
            SetZoom(ZoomSteps[Math.Max(0, Math.Min(ZoomSteps.Length - 1,
                current + direction))]);
        }

        /// <summary>
        /// Rescales in a fixed order. Fonts come first, so the brand text Arrange measures is
        /// current; then the scroll offset is reset, Arrange uses the new PageScale, and the poster
        /// lays itself out again. Layout is suspended throughout to avoid intermediate passes.
        /// </summary>
        void SetZoom(int value) {
            if (zoomPercent == value) return;
            zoomPercent = value; SuspendLayout(); ApplyZoomFonts(this);
            scroll.AutoScrollPosition = Point.Empty;
            Arrange(); poster.PerformLayout(); ResumeLayout(true); Invalidate(true);
            UpdateZoomMenu();
        }

        /// <summary>
        /// Recurses through every descendant but rescales only text-bearing controls. The first
        /// visit records the control's current font as its original and hooks Disposed; later
        /// visits always scale from that original, so an 11-point field becomes 13.75 points at
        /// 125%. Returning to 100% restores the original.
        /// </summary>
        void ApplyZoomFonts(Control parent) {
            foreach (Control child in parent.Controls) {
                ApplyZoomFonts(child);
                if (!(child is Label || child is ButtonBase || child is TextBoxBase ||
                        child is ComboBox)) continue;
                Font original;
                if (!normalFonts.TryGetValue(child, out original)) {
                    normalFonts[child] = original = child.Font;
                    child.Disposed += ForgetZoomFont;
                }
                Font previous;
                enlargedFonts.TryGetValue(child, out previous);
                if (zoomPercent == 100) {
                    child.Font = original;
                    enlargedFonts.Remove(child);
                } else {
                    Font enlarged = new Font(original.FontFamily,
                        original.Size * ContentZoom, original.Style, original.Unit,
                        original.GdiCharSet, original.GdiVerticalFont);
                    child.Font = enlarged;
                    enlargedFonts[child] = enlarged;
                }
                // The font created on the previous pass is disposed only after the control has
                // switched to its replacement.
                if (previous != null) previous.Dispose();
                // A ClassicField parent is asked to lay out again after its input's font changes.
                if (child.Parent is ClassicField) child.Parent.PerformLayout();
            }
        }

        /// <summary>
        /// Drops a disposed control from both caches and disposes the enlarged font this form
        /// created for it; the original font is not disposed here.
        /// </summary>
        void ForgetZoomFont(object sender, EventArgs e) {
            Control control = (Control)sender;
            normalFonts.Remove(control);
            Font enlarged;
            if (!enlargedFonts.TryGetValue(control, out enlarged)) return;
            enlargedFonts.Remove(control); enlarged.Dispose();
        }

        /// <summary>
        /// Ctrl or Ctrl+Shift with the main or keypad plus or minus steps the zoom, and Ctrl+0
        /// resets it to 100%. Handled keys return true, so the focused control never receives them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            Keys modifier = keyData & Keys.Modifiers, key = keyData & Keys.KeyCode;
            if (modifier == Keys.Control || modifier == (Keys.Shift | Keys.Control)) {
                if (key == Keys.Oemplus || key == Keys.Add) { StepZoom(1); return true; }
                if (key == Keys.OemMinus || key == Keys.Subtract) { StepZoom(-1); return true; }
                if (key == Keys.D0 || key == Keys.NumPad0) { SetZoom(100); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Below 615 wide, the header news button is hidden and its tools-menu copy is shown
        /// instead. The three window buttons are laid out right to left from a 12-pixel margin.
        /// </summary>
        void ArrangeWindowButtons(int width, int bar, int buttonWidth) {
            if (sizeButton == null) return;
            bool full = width >= 615;
            launchNews.Visible = full; compactNews.Visible = !full;
            Box(minimize, width - 12 - 3 * buttonWidth, 0, buttonWidth, bar);
            Box(sizeButton, width - 12 - 2 * buttonWidth, 0, buttonWidth, bar);
            Box(close, width - 12 - buttonWidth, 0, buttonWidth, bar);
        }

        void UpdateWindowGlyph() {
            bool maximized = WindowState == FormWindowState.Maximized;
            sizeButton.Maximized = maximized;
            sizeButton.Text = sizeButton.AccessibleName =
                maximized ? "还原" : "最大化";
            hints.SetToolTip(sizeButton, sizeButton.Text); sizeButton.Invalidate();
        }

        void ToggleWindowSize() {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Adds WS_SYSMENU, WS_THICKFRAME, WS_MINIMIZEBOX and WS_MAXIMIZEBOX to the borderless
        /// window, so Windows still supports resizing and minimizing or maximizing from the
        /// taskbar. WndProc suppresses the frame these styles would normally draw.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams parameters = base.CreateParams;
                parameters.Style |= 0x000F0000; return parameters;
            }
        }

        /// <summary>
        /// Splits an LPARAM into signed 16-bit X and Y values. Casting through short keeps negative
        /// coordinates on monitors left of or above the primary one, so a low word of 0xFFF6
        /// becomes -10.
        /// </summary>
        internal static Point MousePoint(IntPtr position) {
            long value = position.ToInt64();
            return new Point(unchecked((short)value), unchecked((short)(value >> 16)));
        }

        /// <summary>
        /// Classifies a screen point for WM_NCHITTEST. It returns 0 outside the client area; an
        /// EdgeHit resize code near the border when the window is normal; 1 (client) outside the
        /// header or over a visible button in it; and 2 (caption) elsewhere on the header, so that
        /// area drags the window. The edge band is max(5, round(6 × DPI / 96)), 9 pixels at 144
        /// DPI.
        /// </summary>
        int WindowHit(Point screen) {
            Point point = PointToClient(screen);
            if (!ClientRectangle.Contains(point)) return 0;
            if (WindowState == FormWindowState.Normal) {
                int edge = Math.Max(5, (int)Math.Round(
                    6.0 * (currentDpi > 0 ? currentDpi : startupDpi) / 96));
                int border = EdgeHit(point, ClientSize, edge);
                if (border != 0) return border;
            }
            if (header == null || !header.Bounds.Contains(point)) return 1;
            Control button = header.GetChildAtPoint(header.PointToClient(screen),
                GetChildAtPointSkip.Invisible);
            return button is ButtonBase ? 1 : 2;
        }

        /// <summary>
        /// The hit code of a resize edge or corner within edge pixels of the client border, or 0;
        /// the game window uses it too.
        /// </summary>
        internal static int EdgeHit(Point point, Size client, int edge) {
            // Corners take priority over sides because the top and bottom checks choose first: a
            // point in both the top and left bands returns 13. With a width of 100 and an edge of
            // 6, any X of 94 or more counts as right.
            bool left = point.X < edge, right = point.X >= client.Width - edge;
            bool top = point.Y < edge, bottom = point.Y >= client.Height - edge;
            if (top) return left ? 13 : right ? 14 : 12;
            if (bottom) return left ? 16 : right ? 17 : 15;
            if (left) return 10;
            if (right) return 11;
            return 0;
        }

        /// <summary>
        /// Preserves the normal-state size. Every resize in the normal state records the size.
        /// Leaving that state flags a correction if a size was recorded, and on return BeginInvoke
        /// reapplies the recorded size after the current message, if Windows restored a different
        /// one.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (WindowState != FormWindowState.Normal) {
                correctionPending = normalFrameSize.IsEmpty == false;
                return;
            }
            if (correctionPending && IsHandleCreated) {
                correctionPending = false;
                Size restored = normalFrameSize;
                BeginInvoke((Action)delegate {
                    if (!IsDisposed && WindowState == FormWindowState.Normal &&
                        Size != restored) Size = restored;
                });
            } else normalFrameSize = Size;
        }
        Size normalFrameSize; bool correctionPending;

        /// <summary>
        /// Suppresses the nonclient frame. WM_NCPAINT is answered without painting, WM_NCACTIVATE
        /// gets an lParam of -1 so the default handler does not redraw the frame, and WM_NCCALCSIZE
        /// returns 0 so the whole window becomes client area.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x0085) { m.Result = IntPtr.Zero; return; }
            if (m.Msg == 0x0086) m.LParam = new IntPtr(-1);
            if (m.Msg == CalcClientArea) { m.Result = IntPtr.Zero; return; }
            // WM_DPICHANGED carries the new DPI in the low word of WParam. It is stored before the
            // base handler runs, and Arrange runs after it once the window buttons exist.
            if (m.Msg == DpiChangedMessage) currentDpi = (int)((long)m.WParam & 0xffff);
            base.WndProc(ref m);
            // The default hit-test result survives only where WindowHit returns 0, that is,
            // outside the client rectangle.
            if (m.Msg == NonClientHitTest) {
                int result = WindowHit(MousePoint(m.LParam));
                if (result != 0) { m.Result = new IntPtr(result); return; }
            }
            // WM_GETMINMAXINFO is adjusted after the base handler so the values written here are
            // the ones Windows uses.
            if (m.Msg == GetMinMax && m.LParam != IntPtr.Zero) FitMaximizedToWorkArea(ref m);
            if (m.Msg == DpiChangedMessage && sizeButton != null) Arrange();
        }

        /// <summary>
        /// Answers WM_GETMINMAXINFO for a borderless window; the game window uses it too.
        /// </summary>
        internal static void FitMaximizedToWorkArea(ref Message m) {
            // maxPosition is relative to the monitor's top-left corner. A 40-pixel taskbar along
            // the top of a monitor therefore gives (0, 40), and the maximized window covers only
            // the working area.
            MinMaxInfo info = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
            Screen screen = Screen.FromHandle(m.HWnd);
            Rectangle work = screen.WorkingArea;
            info.maxSize = new Point(work.Width, work.Height);
            info.maxPosition = new Point(work.Left - screen.Bounds.Left, work.Top - screen.Bounds.Top);
            Marshal.StructureToPtr(info, m.LParam, false);
        }
    }}
