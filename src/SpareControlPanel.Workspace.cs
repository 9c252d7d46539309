/*
 * Builds and runs the main panel window. The constructor creates a sidebar of navigation buttons
 * and a content host, then builds every page in a fixed order. It also wires debounced saves for
 * the frequency and ad-source pickers and starts a one-second refresh from the agent core that
 * runs only while the window is visible. Pages are kept by key in pages and shown through
 * ShowPage. The updating flag is raised during programmatic refreshes so change handlers do not
 * write stored values back to the core. With no core nothing refreshes or saves, and a user close
 * only hides the window unless closeDisposes is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The workspace frame of the panel: constructor, fields, colour roles, sidebar, hosts, the
    /// overview, installer and setup pages, and the helpers the other parts call.
    /// </summary>
    internal sealed partial class SpareControlPanel : Form
    {
        private readonly AgentCore core;
        private readonly NativeAccountService account;
        // False when the tray owns the panel: closing then only hides it, so the tray can open it again.
        private readonly bool closeDisposes;
        /// <summary>
        /// Keys are case-insensitive, so page and navigation keys that differ only in case find the
        /// same entry.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Button> navButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Button> styleButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ToggleSwitch> surfaceToggles = new Dictionary<string, ToggleSwitch>();
        private readonly Dictionary<string, Label> integrationStatusLabels = new Dictionary<string, Label>();
        /// <summary>
        /// RefreshAll reads toggles and statusLabels by surface id, so both have to be filled by
        /// the page builders before the constructor's first refresh.
        /// </summary>
        private Dictionary<string, Label> labels, detailLabels, statusLabels;
        private Dictionary<string, Button> actionButtons;
        private Dictionary<string, ToggleSwitch> toggles;
        /// <summary>
        /// A WinForms timer ticks on the UI thread. Its handler skips the refresh while the window
        /// is hidden or while a picker save is pending.
        /// </summary>
        private readonly Timer refreshTimer = new Timer { Interval = 1000 };
        private readonly Debounce frequencySaveDebounce = new Debounce(), adSourceSaveDebounce = new Debounce();
        private Panel contentHost, settingsScroll, historyHost;
        private Panel workspaceSidebar, workspaceRail, workspaceContext, workspaceAppList, workspaceBody, workspaceBrandHeader;
        private Dictionary<string, string> locatedApps;
        private string activePage = "overview", workspaceStatusKey;
        /// <summary>
        /// updating is raised while code sets controls from stored values, so handlers ignore those
        /// changes. arrangingIntegrationRows stops a resize raised during ArrangeIntegrationRows
        /// from running it again.
        /// </summary>
        private bool updating, accountUiInitialized, arrangingIntegrationRows;
        private DateTime nextThemeCheckUtc;
        private long renderedHistoryEventId = -1;
        private PageLayout overviewPage;
        private RelativeMarketSeries overviewSeries;
        private RelativeMarketView relativeMarketView;
        private WithdrawalPanel withdrawalPanel;
        private AdPreviewControl preview;
        private ToggleSwitch serviceToggle, settingsEnabled, settingsNotifications, settingsBattery, settingsStartup;
        private ComboBox frequencyPicker, adSourcePicker, languagePicker, settingsStyle, settingsFrequency, settingsLanguage;
        private Label statusLabel, heroStatus, heroServiceCopy, heroWaiting, heroIntegrations, earningsToday, overviewMarketPrice;
        private Label earningsQualified, earningsDuration, heroPlatform, earningsAccountName, earningsAccountStatus;
        private Label settledStatus, earningsEligibilityNotice, experienceHint, setupHint;
        private Label diagnosticSurface, diagnosticScore, diagnosticEvents, diagnosticHint, accountStatus;
        private bool diagnosticHintSet;
        private Label accountLabel, accountMessage, accountError;
        private Label[] settledAmounts;
        private Button accountConnectButton, accountDisconnectButton, accountSubmit;
        private TextBox accountEmail, accountPassword, accountConfirmation, accountCode;
        private CheckBox accountTerms;
        private FlowLayoutPanel accountLegal, accountActions;
        private NativeAccountIntent accountIntent = NativeAccountIntent.Bind;

        // Colour roles read the live palette, so a theme switch recolours whatever is built next.
        private static Color MainText => Palette.Text;
        private static Color Muted => Palette.TextSecondary;
        private static Color Surface => Palette.Surface;
        private static Color Canvas => Palette.Canvas;
        private static Color Border => Palette.Rule;
        private static Color Accent => Palette.Accent;
        private static Color AccentStrong => Palette.AccentStrong;
        private static Color AccentText => Color.White;
        private static Color PaleBlue => Palette.AccentSoft;
        private static Color Mint => Palette.Success;
        private static Color Danger => Palette.Danger;
        private static Color NavigationSurface => Palette.CanvasStrong;
        /// <summary>
        /// Derived from the sidebar colour and the accent on every read, so it follows a theme
        /// switch like the other roles.
        /// </summary>
        private static Color NavigationHover => Blend(Palette.CanvasStrong, Palette.Accent, 0.1f);

        /// <summary>
        /// Scales a value in 96-DPI design pixels to this window's DPI and rounds it. Examples: at
        /// 144 DPI, Dp(24) = 36; at 120 DPI, Dp(220) = 275.
        /// </summary>
        private int Dp(int value) { return (int)Math.Round(value * WorkspaceDpi.Of(this) / 96.0); }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Picker items are filled in the same order as these arrays, so index i of the frequency,
        /// source and language pickers maps to element i here.
        /// </summary>
        private static readonly int[] Frequencies = { 1, 3, 5, 10 };
        private static readonly string[] Sources = { "rotation", "local-demo", "house", "network-a" };
        private static readonly string[] Languages = { "system", "zh-Hans", "en", "fr" };

        /// <summary>
        /// With no core and no account the panel is built isolated for verification: every page
        /// exists, nothing refreshes and no setting is written.
        /// </summary>
        internal SpareControlPanel(AgentCore core, NativeAccountService account, bool closeDisposes)
        {
            this.core = core;
            this.account = account;
            this.closeDisposes = closeDisposes;
            Text = "Spare";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Dp(1180), Dp(780));
            MinimumSize = new Size(Dp(1000), Dp(620));
            BackColor = Canvas;
            ForeColor = MainText;
            Font = WorkspaceFont(9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The shell is built first: it creates contentHost, the sidebar panels and the
            // navigation buttons that LayoutWorkspaceSidebar positions at the end.
            BuildWorkspaceShell();
            BuildOverviewPage();
            BuildInstallerPage();
            BuildIntegrationsPage();
            BuildExperiencePage();
            BuildEarningsPage();
            BuildAccountPage();
            accountUiInitialized = true;
            // The device-link panel is built first and lays out its own labels; the diagnostics
            // page then takes the shared fields, and the device-link labels follow them.
            BuildSignalPage();
            // The labels BuildSignalPage left in accountStatus and diagnosticHint are captured
            // here, before BuildDiagnosticsPage reassigns the fields. The handlers below copy each
            // later text change onto them.
            Label linkStatus = accountStatus, linkHint = diagnosticHint;
            BuildSettingsPage();
            BuildDiagnosticsPage();
            accountStatus.TextChanged += delegate { linkStatus.Text = accountStatus.Text; };
            diagnosticHint.TextChanged += delegate { linkHint.Text = diagnosticHint.Text; };
            BuildSetupPage();
            BuildAiExperiencePage();
            // languagePicker is the settings language picker itself, not a second control.
            languagePicker = settingsLanguage;
            // Page columns start at the top edge; every page begins a little below it.
            foreach (Panel page in pages.Values) page.Controls[0].Top = Dp(24);
            frequencySaveDebounce.Tick += delegate
            {
                frequencySaveDebounce.Stop();
                // A refresh that only shows the stored value is not saved again.
                if (core != null && frequencyPicker.SelectedIndex >= 0 && FrequencyFromIndex(frequencyPicker.SelectedIndex) != core.GetPreferences().Frequency)
                    core.SetFrequency(FrequencyFromIndex(frequencyPicker.SelectedIndex));
            };
            adSourceSaveDebounce.Tick += delegate
            {
                adSourceSaveDebounce.Stop();
                // Nothing is saved when there is no core, nothing is selected, or the chosen
                // source already equals the stored one. Only a real change shows the saved hint.
                if (core == null || adSourcePicker.SelectedIndex < 0 || Sources[adSourcePicker.SelectedIndex] == core.GetDashboardSnapshot().AdSource) return;
                core.SetAdSource(Sources[adSourcePicker.SelectedIndex]);
                SetExperienceHint("广告源已保存，下一次等待会话生效。");
            };
            // A pending picker save is not undone by a refresh from the value still stored.
            refreshTimer.Tick += delegate { if (Visible && !frequencySaveDebounce.Enabled && !adSourceSaveDebounce.Enabled) RefreshAll(); };
            // Dispose removes this handler again, so the account service stops calling into a
            // disposed panel.
            if (account != null) account.StateChanged += HandleAccountStateChanged;
            if (core != null)
            {
                RefreshAll();
                refreshTimer.Start();
            }
            // Pickers filled while building must not be saved back over the stored settings.
            frequencySaveDebounce.Stop();
            adSourceSaveDebounce.Stop();
            ShowPage("overview");
            // This lays out the sidebar once, after all navigation buttons exist. Later the
            // sidebar's Resize handler repeats the layout.
            LayoutWorkspaceSidebar();
        }

        /// <summary>
        /// Restart pushes the 450 ms deadline back on every call, so a tick fires only 450 ms after
        /// the last change. Each Tick handler stops the timer first, so one burst of changes
        /// produces one save.
        /// </summary>
        private sealed class Debounce : Timer
        {
            public Debounce() { Interval = 450; }
            public void Restart() { Stop(); Start(); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The native window theme needs a window handle, so it is applied once the handle
            // exists, and again whenever the handle is recreated.
            ApplyNativeWindowTheme();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Becoming visible refreshes at once instead of waiting up to a second for the timer.
            if (Visible && core != null) RefreshAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close started by the user is turned into a hide. Closes for shutdown or
            // Application.Exit still go ahead, and so does every close when closeDisposes is true.
            if (!closeDisposes && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the timers first stops their ticks before the workspace controls are
                // torn down.
                refreshTimer.Dispose();
                frequencySaveDebounce.Dispose();
                adSourceSaveDebounce.Dispose();
                if (account != null) account.StateChanged -= HandleAccountStateChanged;
                DisposeWorkspace();
            }
            base.Dispose(disposing);
        }

        /// <summary>The once-a-second refresh: the dashboard, then the integration rows of the store page.</summary>
        private void RefreshAll()
        {
            RefreshFromCore();
            // Raised while the toggles are set, so change handlers that check updating treat this
            // as a refresh and do not write back.
            updating = true;
            foreach (SurfaceDefinition definition in SurfaceDefinitions)
            {
                ToggleSwitch toggle; Label status;
                if (toggles.TryGetValue(definition.Id, out toggle)) toggle.Checked = core.IsSurfaceEnabled(definition.Id);
                // Browser surfaces take their status from the extension check; all others take the
                // core's detection status. Both texts go through the localizer.
                if (statusLabels.TryGetValue(definition.Id, out status)) status.Text = Localizer.T(definition.BrowserMode
                    ? SpareSetupManager.BrowserExtensionStatus(definition.Id) : core.GetDetectionStatus(definition.Id));
            }
            updating = false;
        }

        private void BuildWorkspaceShell()
        {
            contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Canvas };
            // settingsScroll is the same panel as contentHost.
            settingsScroll = contentHost;
            workspaceSidebar = new Panel { Dock = DockStyle.Left, Width = Dp(220), BackColor = NavigationSurface };
            Panel edge = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Border };
            // Docked controls are laid out from the last added to the first. The sidebar therefore
            // takes the left edge first, the 1 px border sits next to it, and contentHost fills
            // the rest.
            Controls.Add(contentHost);
            Controls.Add(edge);
            Controls.Add(workspaceSidebar);
            workspaceBrandHeader = new Panel { BackColor = NavigationSurface };
            Control logo = WorkspaceBrandImages.Create("spare");
            logo.SetBounds(Dp(18), Dp(18), Dp(30), Dp(30));
            Label brand = MakeLabel("Spare", 15f, FontStyle.Bold, MainText);
            brand.Location = new Point(Dp(54), Dp(18));
            statusLabel = MakeLabel("", 8.5f, FontStyle.Regular, Muted);
            statusLabel.Text = "● " + Localizer.T("已开启");
            workspaceBrandHeader.Controls.AddRange(new Control[] { logo, brand, statusLabel });
            workspaceBody = new Panel { BackColor = NavigationSurface };
            workspaceRail = new Panel { BackColor = NavigationSurface };
            workspaceContext = new Panel { BackColor = NavigationSurface };
            workspaceAppList = new Panel { BackColor = NavigationSurface, AutoScroll = true };
            Label contextTitle = MakeLabel("已检测的 AI 应用", 8.5f, FontStyle.Bold, Muted);
            contextTitle.Location = new Point(Dp(8), 0);
            workspaceContext.Controls.AddRange(new Control[] { contextTitle, workspaceAppList });
            workspaceBody.Controls.AddRange(new Control[] { workspaceRail, workspaceContext });
            workspaceSidebar.Controls.AddRange(new Control[] { workspaceBrandHeader, workspaceBody });
            // Each tuple is a page key, a caption to localize and an icon.
            var items = new[]
            {
                Tuple.Create("overview", "概览", SpareMorphIconKind.Home),
                Tuple.Create("ai-center", "AI 应用", SpareMorphIconKind.Connect),
                Tuple.Create("earnings", "收益", SpareMorphIconKind.Wallet),
                Tuple.Create("account", "账户", SpareMorphIconKind.Person),
                Tuple.Create("settings", "设置", SpareMorphIconKind.Settings)
            };
            foreach (var item in items)
            {
                // At 96 DPI the Dp(46) left padding places the 18 px icon at x = 18, ending 10 px
                // before the text.
                MorphIconButton button = new MorphIconButton
                {
                    Name = "navigation." + item.Item1, IconKind = item.Item3, IconSize = 18, IconGap = 10, CornerRadius = 12,
                    Text = Localizer.T(item.Item2), AccessibleName = Localizer.T(item.Item2), TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(Dp(46), 0, Dp(8), 0), FlatStyle = FlatStyle.Flat, Font = WorkspaceFont(10.5f, FontStyle.Bold),
                    BackColor = NavigationSurface, ForeColor = MainText, Cursor = Cursors.Hand, TabStop = true
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = NavigationHover;
                button.FlatAppearance.MouseDownBackColor = PaleBlue;
                // The AI entry opens the installer or, for the international market, the integrations.
                string key = item.Item1;
                button.Click += delegate
                {
                    string page = key != "ai-center" ? key : ProductMarket.IsInternational ? "integrations" : "installer";
                    ShowPage(page);
                    AnimatePageEntrance(pages[page]);
                };
                navButtons[key] = button;
                workspaceRail.Controls.Add(button);
            }
            workspaceSidebar.Resize += delegate { LayoutWorkspaceSidebar(); };
        }

        /// <summary>
        /// Lays the sidebar out from the top: a Dp(66) brand header, the rail of Dp(60) buttons on
        /// a Dp(62) pitch, and the app list below. Example: five buttons give a rail Dp(310) tall.
        /// </summary>
        private void LayoutWorkspaceSidebar()
        {
            int width = workspaceSidebar.ClientSize.Width;
            workspaceBrandHeader.SetBounds(0, 0, width, Dp(66));
            // The status label is right-aligned Dp(14) from the edge but never placed left of
            // Dp(126).
            statusLabel.Location = new Point(Math.Max(Dp(126), width - statusLabel.PreferredWidth - Dp(14)), Dp(26));
            workspaceBody.SetBounds(0, workspaceBrandHeader.Bottom, width, Math.Max(0, workspaceSidebar.ClientSize.Height - workspaceBrandHeader.Bottom));
            int top = 0;
            foreach (Button button in navButtons.Values)
            {
                button.SetBounds(0, top, width - Dp(24), Dp(60));
                top += Dp(62);
            }
            workspaceRail.SetBounds(Dp(12), Dp(4), width - Dp(24), top);
            // Example at 96 DPI: a 600 px body with the rail ending at 4 + 310 = 314 gives
            // contextTop 332. The remaining 268 px is at least 90, so the list shows.
            int contextTop = workspaceRail.Bottom + Dp(18);
            // The app list is hidden rather than squeezed when the window is too short for it.
            workspaceContext.Visible = workspaceBody.Height - contextTop >= Dp(90);
            workspaceContext.SetBounds(Dp(12), contextTop, width - Dp(24), Math.Max(0, workspaceBody.Height - contextTop - Dp(12)));
            // The list starts Dp(24) down, below the context title at y 0.
            workspaceAppList.SetBounds(0, Dp(24), workspaceContext.Width, Math.Max(0, workspaceContext.Height - Dp(24)));
        }

        /// <summary>
        /// Lists the installed AI apps with their detection status; the list is rebuilt only when
        /// a status changes, so the rows are not recreated every second.
        /// </summary>
        private void RefreshWorkspaceApps(AgentDashboardSnapshot snapshot)
        {
            if (locatedApps == null)
            {
                // Finding executables touches the disk, so it happens once per panel.
                locatedApps = new Dictionary<string, string>();
                // Only non-browser surfaces are searched for an executable, by their product name.
                // The command-line entry is then added under its own key.
                foreach (SurfaceDefinition definition in SurfaceDefinitions.Where(item => !item.BrowserMode))
                    if (DesktopAppLocator.Find(AppProduct(definition)) != null) locatedApps[definition.Id] = AppProduct(definition);
                if (DesktopAppLocator.Find("claude.exe") != null) locatedApps["claude-code"] = "claude.exe";
            }
            // A paused surface shows a fixed paused text instead of the core's status. A row is
            // active only while the snapshot is active on that same surface.
            var rows = locatedApps.Select(item => new
            {
                Surface = item.Key, Product = item.Value,
                Title = item.Key == "claude-code" ? "Claude Code" : SurfaceDefinitions.First(definition => definition.Id == item.Key).Name,
                Status = core.IsSurfaceEnabled(item.Key) ? core.GetDetectionStatus(item.Key) : "识别已暂停"
            }).Select(row => new { row.Surface, row.Product, row.Title, row.Status, Active = snapshot.Active && row.Surface == snapshot.ActivePlatformId }).ToList();
            // The rows draw their texts in the language they were made in.
            string key = Localizer.Language + "|" + string.Join("|", rows.Select(row => row.Surface + row.Status + row.Active));
            // The key joins the language and every row's surface, status and active flag. Any
            // status change, activation change or language switch therefore rebuilds the list, and
            // an identical key returns before anything is disposed. Disposing a child also removes
            // it from Controls, which is what empties the list in the loop below.
            if (key == workspaceStatusKey) return;
            workspaceStatusKey = key;
            while (workspaceAppList.Controls.Count > 0) workspaceAppList.Controls[0].Dispose();
            // Rows stack on a Dp(56) pitch, so the third row sits at Dp(112).
            for (int index = 0; index < rows.Count; index++)
                AddWorkspaceAppRow(rows[index].Product, rows[index].Surface, rows[index].Title, rows[index].Status, rows[index].Active, Dp(index * 56), false);
            if (rows.Count == 0)
            {
                Label empty = MakeLabel("尚未检测到已安装的 AI 应用。", 9f, FontStyle.Regular, Muted);
                empty.AutoSize = false; empty.SetBounds(Dp(6), Dp(8), Dp(176), Dp(60));
                workspaceAppList.Controls.Add(empty);
            }
        }

        /// <summary>
        /// Two surfaces are looked up by a product name that differs from their display name; every
        /// other surface uses its Name.
        /// </summary>
        private static string AppProduct(SurfaceDefinition definition)
        {
            return definition.Id == "qwen-desktop" ? "QwenWork" : definition.Id == "doubao-desktop" ? "Doubao" : definition.Name;
        }

        private void BuildOverviewPage()
        {
            overviewPage = NewPage("overview", "概览", "");
            RoundedPanel hero = new RoundedPanel { BackColor = Surface, Radius = 18, Name = "overviewHero" };
            heroStatus = MakeLabel("Spare 已开启", 20f, FontStyle.Bold, MainText);
            heroServiceCopy = MakeLabel("AI 生成时自动工作", 10f, FontStyle.Regular, Muted);
            serviceToggle = new ToggleSwitch { Name = "serviceToggle", Size = new Size(Dp(50), Dp(26)), Checked = true,
                AccessibleName = Localizer.T("广告服务"), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            serviceToggle.CheckedChanged += delegate
            {
                // Ignored during a refresh and in the isolated panel. Otherwise the new state is
                // written and the dashboard is redrawn at once rather than on the next tick.
                if (updating || core == null) return;
                core.SetEnabled(serviceToggle.Checked);
                RefreshFromCore();
            };
            heroWaiting = MakeMetric("0", "等待中");
            heroIntegrations = MakeMetric("0", "已启用集成");
            heroPlatform = MakeMetric("待识别", "当前平台");
            overviewMarketPrice = MakeMetric("—", "注意力指数");
            Label[] metrics = { heroWaiting, heroIntegrations, heroPlatform, overviewMarketPrice };
            hero.Controls.AddRange(new Control[] { heroStatus, heroServiceCopy, serviceToggle });
            hero.Controls.AddRange(metrics);
            hero.Resize += delegate
            {
                heroStatus.Location = new Point(Dp(28), Dp(24));
                FitCopy(heroServiceCopy, Dp(28), Dp(66), Math.Max(1, hero.ClientSize.Width - Dp(140)));
                serviceToggle.Location = new Point(hero.ClientSize.Width - serviceToggle.Width - Dp(28), Dp(30));
                // The four metrics split the hero width, minus two Dp(28) margins, into equal
                // columns, each metric Dp(8) narrower than its column. Example at 96 DPI: a 900 px
                // hero gives (900 − 56) / 4 = 211 px columns, with metrics 203 px wide at x = 28,
                // 239, 450 and 661.
                int column = (hero.ClientSize.Width - Dp(56)) / metrics.Length;
                for (int index = 0; index < metrics.Length; index++)
                {
                    LayoutMetric(metrics[index], Dp(28) + index * column, column - Dp(8));
                    metrics[index].Top = Dp(108);
                }
            };
            overviewPage.Add(hero, Dp(196), 18);
            Panel tiles = new Panel { BackColor = Canvas };
            tiles.Controls.Add(BuildQuickTile(SpareMorphIconKind.Connect, "AI 集成", "选择要识别的应用", 0, delegate { ShowPage("integrations"); }));
            tiles.Controls.Add(BuildQuickTile(SpareMorphIconKind.Preview, "广告体验", "显示方式与频率", 1, delegate { ShowPage("experience"); }));
            tiles.Controls.Add(BuildQuickTile(SpareMorphIconKind.Configure, "快速设置", "本地服务与浏览器", 2, delegate { ShowPage("setup"); }));
            // Three equal tiles with 20 px gaps across whatever width the column has.
            tiles.Resize += delegate
            {
                // Example: a 700 px panel gives 220 px tiles at x = 0, 240 and 480.
                int width = (tiles.ClientSize.Width - 40) / 3;
                for (int index = 0; index < tiles.Controls.Count; index++) tiles.Controls[index].SetBounds(index * (width + 20), 0, width, 110);
            };
            overviewPage.Add(tiles, 110, 22);
        }

        private void BuildInstallerPage()
        {
            PageLayout page = NewPage("installer", "AI 应用", "安装常用的 AI 桌面应用；已安装的应用会出现在左侧列表。");
            // Each tuple is name, description, install target and the executable product to look
            // for. An empty product marks a web-only entry that is never checked as installed.
            var apps = new[]
            {
                Tuple.Create("Codex", "OpenAI 的桌面编程助手", "https://app-downloads.example/downloads/codex/CodexSetup.exe", "Codex"),
                Tuple.Create("Claude", "Anthropic 的桌面客户端", "https://app-downloads.example/downloads/claude/ClaudeSetup.msi", "Claude"),
                Tuple.Create("Claude Code", "在终端中使用的 Claude 编程助手", "claude-code", "claude.exe"),
                Tuple.Create("豆包", "字节跳动的 AI 助手", "https://app-downloads.example/downloads/doubao/DoubaoSetup.exe", "Doubao"),
                Tuple.Create("Kimi", "月之暗面的 AI 助手", "https://app-downloads.example/downloads/kimi/KimiSetup.exe", "Kimi"),
                Tuple.Create("通义千问", "阿里巴巴的 AI 助手", "https://app-downloads.example/downloads/qwen/QwenSetup.exe", "QwenWork"),
                Tuple.Create("DeepSeek", "网页版，通过 Chrome / Edge 扩展接入", "https://chat.deepseek.com/", "")
            };
            foreach (var app in apps)
            {
                bool webOnly = app.Item4.Length == 0;
                Panel row = InstallRow(app.Item1, app.Item2, app.Item3, webOnly, !webOnly && DesktopAppLocator.Find(app.Item4) != null);
                row.BackColor = Surface;
                page.Add(row, Dp(80), 10);
            }
            Button integrations = FlatCommand("管理 AI 集成", SpareMorphIconKind.Connect, Accent, AccentText);
            integrations.Click += delegate { ShowPage("integrations"); };
            Button store = FlatCommand("体验工坊", SpareMorphIconKind.Browser, PaleBlue, AccentStrong);
            store.Click += delegate { ShowPage("store"); };
            FlowLayoutPanel commands = CreateCommandFlow(integrations, store);
            // With wrapping off, the two commands stay on one line.
            commands.WrapContents = false;
            page.Add(commands, 52, 0);
        }

        private void BuildSetupPage()
        {
            PageLayout page = NewPage("setup", "快速设置", "一键检查本地服务、开机启动和浏览器扩展。");
            RoundedPanel card = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "setupCard" };
            Label title = MakeLabel("一键设置", 11f, FontStyle.Bold, MainText);
            title.Location = new Point(24, 20);
            Button run = FlatCommand("开始设置", SpareMorphIconKind.Configure, Accent, AccentText);
            run.Click += delegate { RunOneClickSetup(); };
            setupHint = MakeLabel("检查结果会显示在这里。", 9f, FontStyle.Regular, Muted);
            card.Controls.AddRange(new Control[] { title, run, setupHint });
            card.Resize += delegate
            {
                run.Location = new Point(card.ClientSize.Width - run.Width - 24, 16);
                FitCopy(setupHint, 24, 58, Math.Max(1, card.ClientSize.Width - 48));
                // The card height follows the wrapped hint, with a floor of 110. It is recomputed
                // on resize and whenever the hint text changes, since a longer result may need
                // more lines.
                card.Height = Math.Max(110, setupHint.Bottom + 20);
            };
            setupHint.TextChanged += delegate { FitCopy(setupHint, 24, 58, Math.Max(1, card.ClientSize.Width - 48)); card.Height = Math.Max(110, setupHint.Bottom + 20); };
            page.Add(card, 110, 18);
            // Rows use a fixed 840 px width, and the command's left edge below is computed from
            // the same 840.
            RoundedPanel rows = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "setupIntegrations", Width = 840 };
            var entries = new[] { Tuple.Create("chrome", "Chrome 扩展"), Tuple.Create("edge", "Microsoft Edge 扩展"), Tuple.Create("codex-desktop", "Codex 集成") };
            for (int index = 0; index < entries.Length; index++)
            {
                string id = entries[index].Item1;
                bool browser = id != "codex-desktop";
                Button open = FlatCommand(browser ? "安装扩展" : "配置集成", browser ? SpareMorphIconKind.Browser : SpareMorphIconKind.Settings, PaleBlue, AccentStrong);
                open.Click += delegate
                {
                    // Browser rows open the extension install page for their browser id. The
                    // integration row passes its surface definition to OpenIntegrationAction;
                    // First throws if SurfaceDefinitions has no entry with that id.
                    if (browser) SpareSetupManager.OpenBrowserInstallPage(id);
                    else OpenIntegrationAction(SurfaceDefinitions.First(item => item.Id == id));
                };
                // Each row is 58 px tall and offset by its index. The browser rows show the
                // extension status as it was when the page was built.
                rows.Controls.Add(BuildSettingRow(entries[index].Item2, browser ? SpareSetupManager.BrowserExtensionStatus(id) : "让 Codex 桌面任务进入等待识别", open, index * 58));
                // The row places its trailing control for a toggle; a command is wider, so it is right-aligned here.
                open.Left = 840 - open.Width - 18;
            }
            page.Add(rows, entries.Length * 58, 0);
        }

        private void RefreshMacSettings(AgentSettings settings)
        {
            // Returns before the settings page exists. Selections are assigned only when they
            // differ. An unknown style gives index −1, which clears that picker's selection.
            if (settings == null || settingsStyle == null) return;
            int style = Array.IndexOf(StyleKeys, settings.Style);
            if (settingsStyle.SelectedIndex != style) settingsStyle.SelectedIndex = style;
            if (settingsFrequency.SelectedIndex != IndexFromFrequency(settings.Frequency)) settingsFrequency.SelectedIndex = IndexFromFrequency(settings.Frequency);
            if (settingsLanguage.SelectedIndex != LanguageIndex(settings.Language)) settingsLanguage.SelectedIndex = LanguageIndex(settings.Language);
            settingsEnabled.Checked = settings.Enabled;
            settingsNotifications.Checked = settings.ShowNotifications;
            settingsBattery.Checked = settings.PauseOnBattery;
            if (settingsStartup.Enabled) settingsStartup.Checked = settings.LaunchAtLogin;
        }

        private void RefreshLocalizedPickerItems()
        {
            // Refilling a picker moves its selection; that is not a user choice to save.
            bool wasUpdating = updating;
            updating = true;
            LocalizePicker(settingsStyle, "通知横幅", "任务栏托盘", "AI 内部状态", "独立迷你窗口", "浏览器广告页");
            LocalizePicker(settingsFrequency, "每次生成", "每 3 次生成", "每 5 次生成", "每 10 次生成");
            LocalizePicker(frequencyPicker, "每次生成", "每 3 次生成", "每 5 次生成", "每 10 次生成");
            LocalizePicker(adSourcePicker, "自动轮播", "本地演示", "Spare 自营", "广告网络 A");
            LocalizePicker(settingsLanguage, "跟随系统", "简体中文", "English", "Français");
            // The previous flag is restored rather than cleared, so a call made during a refresh
            // keeps that refresh's guard in place.
            updating = wasUpdating;
        }

        /// <summary>
        /// Unknown values map to index 0 and out-of-range indices are clamped. Examples: frequency
        /// 7 gives index 0, and index 9 gives frequency 10.
        /// </summary>
        private static int IndexFromFrequency(int frequency) { return Math.Max(0, Array.IndexOf(Frequencies, frequency)); }
        private static int FrequencyFromIndex(int index) { return Frequencies[Math.Max(0, Math.Min(Frequencies.Length - 1, index))]; }
        private static int IndexFromSource(string source) { return Math.Max(0, Array.IndexOf(Sources, source)); }
        private static int LanguageIndex(string language) { return Math.Max(0, Array.IndexOf(Languages, language)); }
        private static string LanguageFromIndex(int index) { return Languages[Math.Max(0, Math.Min(Languages.Length - 1, index))]; }

        private static string FormatDuration(int milliseconds)
        {
            // Negative input counts as zero and the seconds are truncated. Examples: 59,999 ms
            // gives 59 seconds, 125,000 ms gives 2 minutes, and 3,725,000 ms gives 1 hour 2
            // minutes.
            int seconds = Math.Max(0, milliseconds) / 1000;
            if (seconds < 60) return string.Format(Localizer.T("{0} 秒"), seconds);
            if (seconds < 3600) return string.Format(Localizer.T("{0} 分钟"), seconds / 60);
            return string.Format(Localizer.T("{0} 小时 {1} 分钟"), seconds / 3600, seconds / 60 % 60);
        }

        private void RenderHistory(List<Dictionary<string, object>> events)
        {
            while (historyHost.Controls.Count > 0) historyHost.Controls[0].Dispose();
            // Old rows are disposed first, so a null or empty list leaves only the placeholder
            // label.
            if (events == null || events.Count == 0)
            {
                historyHost.Controls.Add(MakeLabel("暂无本机记录。", 9.5f, FontStyle.Regular, Muted));
                return;
            }
            int top = 0;
            foreach (Dictionary<string, object> item in events)
            {
                // Missing keys read as empty strings. An unparsable time shows blank, and an
                // unparsable visibleMs leaves 0.
                Func<string, string> read = name => { object value; return item.TryGetValue(name, out value) ? Convert.ToString(value) : ""; };
                DateTime created;
                string time = DateTime.TryParse(read("createdAt"), out created) ? created.ToLocalTime().ToString("g", Localizer.DisplayCulture) : "";
                int visible; int.TryParse(read("visibleMs"), out visible);
                // "waiting" opens a session and "idle" closes it with the time the card was seen.
                string state = read("state") == "idle" ? Localizer.T("等待结束") + " · " + string.Format(Localizer.T("可见 {0}"), FormatDuration(visible))
                    : read("state") == "waiting" ? Localizer.T("开始等待") : read("state");
                Label row = MakeLabel("", 9.5f, FontStyle.Regular, MainText);
                row.Text = time + "    " + read("platformLabel") + " · " + state;
                row.Location = new Point(0, top);
                historyHost.Controls.Add(row);
                top += 24;
            }
        }

        private static string WorkspacePageTitle(string page)
        {
            // Keys not listed fall back to the product name. settings-advanced and diagnostics
            // share one title.
            switch (page)
            {
                case "overview": return "概览";
                case "installer": return "AI 应用";
                case "integrations": return "AI 集成";
                case "experience": return "广告体验";
                case "earnings": return "收益";
                case "activity": return "本机记录";
                case "account": return "账户";
                case "account-link": return "设备连接";
                case "settings": return "设置";
                case "settings-advanced":
                case "diagnostics": return "连接与诊断";
                case "setup": return "快速设置";
                case "store": return "体验工坊";
                default: return "Spare";
            }
        }

        /// <summary>
        /// Gives labels the workspace font of the display language again, keeping size and style,
        /// so text measured after a language switch is measured in the font it is drawn with.
        /// </summary>
        private static void ApplyWorkspaceMeasuredFonts(Control control)
        {
            // Only a font with a different family is swapped in; otherwise the new font is
            // disposed at once. The method then recurses through every child.
            if (control is Label)
            {
                Font font = WorkspaceFont(control.Font.Size, control.Font.Style);
                if (font.Name != control.Font.Name) control.Font = font; else font.Dispose();
            }
            foreach (Control child in control.Controls) ApplyWorkspaceMeasuredFonts(child);
        }

        private void ArrangeChoiceButtons(Panel styles)
        {
            // Two columns when the card is wide enough, one otherwise; the card grows to the rows.
            int columns = styles.ClientSize.Width >= 560 ? 2 : 1;
            // Example: 600 px gives two columns of (600 − 40 − 12) / 2 = 274 px. Five options take
            // three rows, so the height is 18 + 3 × 68 + 10 = 232.
            int width = (styles.ClientSize.Width - 40 - (columns - 1) * 12) / columns;
            int index = 0;
            foreach (Control option in styles.Controls)
            {
                option.SetBounds(20 + index % columns * (width + 12), 18 + index / columns * 68, Math.Max(1, width), 58);
                index++;
            }
            int height = 18 + (index + columns - 1) / columns * 68 + 10;
            if (styles.Height != height) styles.Height = height;
        }

        private void ArrangeIntegrationRows(Panel rows)
        {
            // Setting the row bounds and the panel height can raise Resize and call back here; the
            // flag makes those nested calls return at once. Rows keep their own heights and are
            // spaced 12 px apart, with no gap after the last.
            if (arrangingIntegrationRows) return;
            arrangingIntegrationRows = true;
            int top = 0;
            foreach (Control row in rows.Controls)
            {
                row.SetBounds(0, top, rows.ClientSize.Width, row.Height);
                top += row.Height + 12;
            }
            rows.Height = Math.Max(0, top - 12);
            arrangingIntegrationRows = false;
        }

        private void AddSettingsGroup(PageLayout page, Panel row)
        {
            RoundedPanel group = SettingGroup(row);
            // The group takes at least Dp(72) of page height even when it measures shorter.
            page.Add(group, Math.Max(Dp(72), group.Height), 14);
        }

        private Button PillButton(string text, EventHandler click)
        {
            Button button = FlatCommand(text, SpareMorphIconKind.Connect, PaleBlue, AccentStrong);
            button.Click += click;
            // Pills grow with their caption, like the commands of CreateCommandFlow.
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = new Size(Dp(96), Dp(38));
            return button;
        }

        /// <summary>
        /// A fixed-size variant: AutoSize is turned off so the given bounds and background are
        /// kept.
        /// </summary>
        private static Label MakeLabel(string text, float size, FontStyle style, Color color, Color background, Point location, Size labelSize)
        {
            Label label = MakeLabel(text, size, style, color);
            label.AutoSize = false;
            label.BackColor = background;
            label.Bounds = new Rectangle(location, labelSize);
            return label;
        }

        private void OpenExternal(string target)
        {
            // Any failure to open is shown as a warning instead of propagating.
            try { DesktopShell.Open(target); }
            catch { MessageBox.Show(this, Localizer.T("无法打开链接。"), "Spare", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>Browsers get their extension page, Codex its setup, desktop apps are opened or installed.</summary>
        private void OpenIntegrationAction(SurfaceDefinition definition)
        {
            if (definition.BrowserMode) { SpareSetupManager.OpenBrowserInstallPage(definition.Id); return; }
            if (definition.CodexMode)
            {
                try { SpareSetupManager.OpenIntegrationSetup(); }
                catch { MessageBox.Show(this, Localizer.T("请使用完整安装包配置集成。"), "Spare"); }
                return;
            }
            string executable = DesktopAppLocator.Find(AppProduct(definition));
            if (executable != null) OpenExternal(executable);
            else if (definition.Id == "deepseek-desktop") OpenExternal("https://chat.deepseek.com/");
            else ShowPage(ProductMarket.IsInternational ? "setup" : "installer");
        }

        private void ShowRepresentativeAdPreview()
        {
            if (core == null) return;
            // Reading Handle creates the window handle if it does not exist yet.
            core.ShowPreview(Handle);
            SetExperienceHint("已打开 6 秒的本地原生预览。");
            SetDiagnosticHint("已打开 6 秒的本地原生预览。");
        }

        private void RefreshLifecycleStatus(string page)
        {
            if (core == null) return;
            // The core's snapshot is refreshed before RefreshFromCore reads it, so the redraw uses
            // fresh data rather than the last tick's.
            core.RefreshSnapshot();
            RefreshFromCore();
            if (page == "diagnostics") SetDiagnosticHint("已刷新当前前台窗口的检测信号。");
        }
    }
}
