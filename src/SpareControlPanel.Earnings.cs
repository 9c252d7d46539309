/*
 * Builds the earnings and activity pages of the control panel and keeps them in step with account
 * state. It also re-themes the whole window when the system palette changes, and adds hooks for
 * isolated UI verification. UpdateRelativeMarket takes each NativeAccountState and pushes amounts,
 * status text and market data into labels built by BuildEarningsPage and BuildMacEarningsSummary.
 * RefreshWorkspaceTheme swaps the shared static Palette and then walks every control, so that
 * previous-palette colours are remapped to the new tokens. PageLayout stacks rows vertically and
 * restacks them whenever any row changes size, which lets a label collapse or grow without manual
 * repositioning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SpareDesktopAgent {
  internal sealed partial class SpareControlPanel : Form {
    /// <summary>
    /// Ctrl+1 to Ctrl+4 jump between pages. The second slot opens a different page for the
    /// international market, and returning true consumes the key so it never reaches the focused
    /// control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
      // The comparison is an equality, so it matches only plain Ctrl. Ctrl+Shift or Ctrl+Alt
      // combinations fall through to the base handler.
      if ((keyData & Keys.Modifiers) == Keys.Control) {
        string page = null;
        switch (keyData & Keys.KeyCode) {
          case Keys.D1: page = "overview"; break;
          case Keys.D2: page = ProductMarket.IsInternational ? "integrations" : "installer"; break;
          case Keys.D3: page = "earnings"; break;
          case Keys.D4: page = "settings"; break;
        }
        if (page != null) { ShowPage(page); return true; }
      }
      return base.ProcessCmdKey(ref message, keyData);
    }
    /// <summary>
    /// This field is static and mutable, so every panel shares one palette. RefreshWorkspaceTheme
    /// replaces it, and Remap reads it as the target colours.
    /// </summary>
    private static SpareForgePalette Palette = SpareForgeTokens.SystemPalette;
    private static readonly SurfaceDefinition[] SurfaceDefinitions = {
      new SurfaceDefinition("codex-desktop", "Codex", "桌面任务生命周期识别"),
      new SurfaceDefinition("claude-desktop", "Claude", "桌面窗口等待状态"),
      new SurfaceDefinition("deepseek-desktop", "DeepSeek", "网页版请通过 Chrome / Edge 扩展接入"),
      new SurfaceDefinition("doubao-desktop", "豆包", "桌面窗口等待状态"),
      new SurfaceDefinition("qwen-desktop", "通义千问", "桌面窗口等待状态"),
      new SurfaceDefinition("kimi-desktop", "Kimi", "桌面窗口等待状态"),
      new SurfaceDefinition("glm-desktop", "智谱清言", "桌面窗口等待状态"),
      new SurfaceDefinition("minimax-desktop", "MiniMax", "桌面窗口等待状态"),
      new SurfaceDefinition("chrome", "Chrome", "浏览器扩展连接"),
      new SurfaceDefinition("edge", "Microsoft Edge", "浏览器扩展连接")
    };

    private static readonly string[] StyleKeys = {
      "notification", "menuBar", "inline", "miniWindow", "browser"
    };


    private void BuildEarningsPage() {
      // The page header is built with an empty subtitle.
      PageLayout page = NewPage("earnings", "收益", "");
      relativeMarketView = new RelativeMarketView();
      // Range changes are forwarded only when an account object exists; in isolated verification
      // builds it is null.
      relativeMarketView.RangeChanged += delegate(string range) { if (account != null) account.SelectMarketRange(range); };
      overviewPage.Add(relativeMarketView, 430, 20);
      BuildMacEarningsSummary(page);
      Panel recordBoundary = new Panel { BackColor = Border }; overviewPage.Add(recordBoundary, 1, 18);
      Label activityHead = MakeLabel("本机记录", 10.5f, FontStyle.Bold, MainText);
      overviewPage.Add(activityHead, 24, 8);
      Label recordBoundaryNote = MakeLabel("本机记录不代表已结算收益。", 9.3f, FontStyle.Regular, Muted);
      Panel metrics = new Panel { BackColor = Canvas };
      earningsQualified = MakeMetric("0", "有效观看"); earningsDuration = MakeMetric("0 秒", "可见时长"); earningsToday = MakeMetric("0", "今日完成");
      metrics.Controls.Add(earningsQualified); metrics.Controls.Add(earningsDuration); metrics.Controls.Add(earningsToday);
      // The three metrics split the strip evenly. For example, a width of 600 gives third = 200,
      // so the metrics start at x = 0, 200 and 400.
      metrics.Resize += delegate {
        int third = metrics.ClientSize.Width / 3;
        LayoutMetric(earningsQualified, 0, third);
        LayoutMetric(earningsDuration, third, third);
        LayoutMetric(earningsToday, third * 2, third);
      };
      // This loop depends on MakeMetric's child order. Each metric's first child holds two labels:
      // the first gets the large bold font at top 25, and the second gets the small font at top 0
      // above it.
      foreach (Label metric in new Label[] { earningsQualified, earningsDuration, earningsToday }) {
        Control holder = metric.Controls[0];
        holder.Controls[0].Top = 25; holder.Controls[0].Font = WorkspaceFont(18, FontStyle.Bold);
        holder.Controls[1].Top = 0; holder.Controls[1].Font = WorkspaceFont(9f, FontStyle.Regular);
      }
      overviewPage.Add(metrics, 65, 4);
      overviewPage.Add(recordBoundaryNote, 24, 0);
      earningsEligibilityNotice = MakeLabel("游客数据会保留，但绑定邮箱前不会产生可领取收益。", 9f, FontStyle.Regular, Muted);
      earningsEligibilityNotice.AutoSize = false;
      page.Add(earningsEligibilityNotice, 44, 8);
      FlowLayoutPanel actions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Canvas };
      Button accountButton = FlatCommand("账户", SpareMorphIconKind.Connect, PaleBlue, AccentStrong);
      accountButton.Click += delegate { ShowPage("account"); };
      Button export = FlatCommand("导出 CSV", SpareMorphIconKind.Download, Palette.Surface, MainText);
      export.Click += delegate { ExportEvents(); };
      Button clear = FlatCommand("清空记录", SpareMorphIconKind.Delete, Palette.Surface, MainText);
      // After ClearEvents, setting renderedHistoryEventId to -1 drops the record of the last
      // rendered event.
      clear.Click += delegate { ClearEvents(); renderedHistoryEventId = -1; };
      actions.Controls.Add(accountButton); actions.Controls.Add(export); actions.Controls.Add(clear);
      // A separate "activity" page holds the export and clear actions and the recent-events host.
      PageLayout activity = NewPage("activity", "本机记录", "本机记录不代表已结算收益。");
      activity.Add(actions, 48, 22);
      Label recentHead = MakeLabel("最近事件", 12f, FontStyle.Bold, MainText);
      activity.Add(recentHead, 28, 8);
      historyHost = new Panel { BackColor = Canvas };
      activity.Add(historyHost, 290, 0);
    }

    private void BuildMacEarningsSummary(PageLayout page) {
      Button account = FlatCommand("查看账户", SpareMorphIconKind.Person, Palette.SurfaceInteractive, MainText);
      account.Click += delegate { ShowPage("account"); };
      Panel accountGroup = SettingRow("游客账户", "正在同步收益…", account);
      // These two lookups depend on the order in which SettingRow adds its labels. The first
      // label is the name and the second is the status.
      earningsAccountName = accountGroup.Controls.OfType<Label>().First();
      earningsAccountStatus = accountGroup.Controls.OfType<Label>().Skip(1).First();
      AddSettingsGroup(page, accountGroup);

      // The card holds a title, a status line, four caption-and-amount columns, a divider and the
      // withdrawal panel. It sizes its own height from its contents.
      RoundedPanel settlementCard = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "earningsSettlementCard" };
      Label settlementTitle = MakeLabel("结算与提现", 11f, FontStyle.Bold, MainText);
      string[] names = { "待结算", "可提现", "已提现", "今日入账" };
      Label[] settlementCaptions = names.Select(name => MakeLabel(name, 9f, FontStyle.Regular, Muted)).ToArray();
      // The amounts array lines up index by index with names. UpdateRelativeMarket writes pending,
      // available, paid and today amounts into slots 0 to 3 in that order.
      settledAmounts = names.Select(_ => MakeLabel("—", 18f, FontStyle.Bold, MainText)).ToArray();
      settledStatus = MakeLabel("正在同步收益…", 9f, FontStyle.Regular, Muted);
      Label withdrawalTitle = MakeLabel("微信提现", 11f, FontStyle.Bold, MainText);
      Panel settlementDivider = new Panel { BackColor = Border, Height = 1 };
      withdrawalPanel = new WithdrawalPanel();
      settlementCard.Controls.AddRange(new Control[] { settlementTitle, settledStatus, settlementDivider, withdrawalTitle, withdrawalPanel });
      settlementCard.Controls.AddRange(settlementCaptions);
      settlementCard.Controls.AddRange(settledAmounts);

      // arrange sets settlementCard.Height, which raises SizeChanged and calls arrange again. The
      // flag makes that nested call return at once instead of recursing.
      bool arranging = false;
      Action arrange = delegate {
        if (arranging) return;
        arranging = true;
        try {
          int pad = Dp(24);
          // Math.Max keeps the text width at least 1 even when the card is narrower than its
          // padding.
          int copyWidth = Math.Max(1, settlementCard.Width - pad * 2);
          settlementTitle.Location = new Point(pad, pad);
          FitCopy(settledStatus, pad, settlementTitle.Bottom + Dp(5), copyWidth);
          // The four columns share the padded width. For example, if Dp(24) gives 24 and the card
          // is 548 wide, columnWidth is 500 / 4 = 125. Each amount is then 119 wide, with a 6 gap
          // before the next column.
          int columnWidth = (settlementCard.Width - pad * 2) / names.Length;
          for (int i = 0; i < names.Length; i++) {
            FitCopy(settlementCaptions[i], pad + i * columnWidth, settledStatus.Bottom + Dp(18), columnWidth - Dp(6));
            settledAmounts[i].SetBounds(pad + i * columnWidth, settlementCaptions[i].Bottom + Dp(4), columnWidth - Dp(6), Dp(36));
          }
          // The divider is placed under the first amount only, so all amounts are assumed to share
          // its height.
          settlementDivider.SetBounds(pad, settledAmounts[0].Bottom + Dp(14), settlementCard.Width - pad * 2, 1);
          withdrawalTitle.Location = new Point(pad, settlementDivider.Bottom + Dp(14));
          int available = Math.Max(1, settlementCard.Width - pad * 2);
          // The withdrawal panel is capped at Dp(350) and centred. For example, a 548-wide card
          // with panelWidth 350 places it at x = 99.
          int panelWidth = Math.Min(available, Dp(350));
          withdrawalPanel.SetBounds((settlementCard.Width - panelWidth) / 2, withdrawalTitle.Bottom + Dp(1), panelWidth, withdrawalPanel.PreferredHeight);
          settlementCard.Height = withdrawalPanel.Bottom + pad;
        } finally { arranging = false; }
      };
      page.Add(settlementCard, 500, 14);
      settlementCard.SizeChanged += delegate { arrange(); };
      withdrawalPanel.SizeChanged += delegate { arrange(); };
      // Text or font changes on any card label can change its wrapped height, so each one triggers
      // a new arrange.
      foreach (Control item in settlementCaptions.Cast<Control>().Concat(settledAmounts).Concat(new Control[] { settlementTitle, settledStatus, withdrawalTitle })) {
        item.TextChanged += delegate { arrange(); };
        item.FontChanged += delegate { arrange(); };
      }
      // One explicit call lays the card out before any size or text event has fired.
      arrange();
    }

    private void UpdateRelativeMarket(NativeAccountState state) {
      // A null state leaves every control as it is.
      if (state == null) return;
      if (earningsEligibilityNotice != null) {
        earningsEligibilityNotice.Visible = !state.EarningsEligible;
        // For eligible accounts the notice is hidden and given zero height. Its SizeChanged then
        // makes PageLayout close the gap it left.
        if (state.EarningsEligible) earningsEligibilityNotice.Height = 0;
        else {
          earningsEligibilityNotice.Text = Localizer.T("游客数据会保留，但绑定邮箱前不会产生可领取收益。");
          FitCopy(earningsEligibilityNotice, 0, earningsEligibilityNotice.Top, earningsEligibilityNotice.Width);
        }
      }
      if (settledAmounts != null) {
        // Amounts are shown only when the state is settled. While busy, awaiting verification or
        // disconnected, earnings is treated as null, so every slot gets NativeEarnings.Yuan(null).
        NativeEarnings earnings = state.IsBusy || state.VerificationRequired || state.EarningsConnectionFailed ? null : state.Earnings;
        settledAmounts[0].Text = NativeEarnings.Yuan(earnings == null ? null : earnings.pendingMicros);
        settledAmounts[1].Text = NativeEarnings.Yuan(earnings == null ? null : earnings.availableMicros);
        settledAmounts[2].Text = NativeEarnings.Yuan(earnings == null ? null : earnings.paidMicros);
        settledAmounts[3].Text = NativeEarnings.Yuan(earnings == null ? null : earnings.todayMicros);
        earningsAccountName.Text = Localizer.T(state.AccountLabel);
        earningsAccountStatus.Text = Localizer.T(state.Message);
        // The status text takes the first matching case in this order: connection failure, then no
        // earnings data, then an accountStatus other than "normal", then synced.
        settledStatus.Text = Localizer.T(state.EarningsConnectionFailed ? "收益连接中断，正在自动重试" : earnings == null ? "正在同步收益…" : earnings.accountStatus != "normal" ? "账户审核中，提现暂不可用" : "服务端已同步");
      }
      withdrawalPanel?.UpdateAccount(state, Palette);
      relativeMarketView?.UpdateMarket(state);
      overviewSeries = state.Market == null ? null : state.Market.Series;
      if (overviewMarketPrice != null) {
        // The current level is shown with one decimal and a percent sign in the display culture.
        // For example, 103.25 becomes "103.3%" under a culture that uses a dot. A missing series
        // or level shows a dash.
        string priceText = overviewSeries == null || !overviewSeries.CurrentLevel.HasValue ? "—" : overviewSeries.CurrentLevel.Value.ToString("N1", Localizer.DisplayCulture) + "%";
        // The price is drawn in the main colour only when history exists, the market connection is
        // up and the data is not stale. Otherwise it is muted.
        SetMetric(overviewMarketPrice, priceText, state.Market != null && state.Market.History != null && !state.Market.ConnectionFailed && !state.Market.IsStale(DateTime.UtcNow) ? MainText : Muted);
        overviewMarketPrice.AccessibleDescription = priceText + ". " + Localizer.T(state.Market != null && state.Market.ConnectionFailed ? "连接中断，正在自动重试。" : state.Market != null && state.Market.IsStale(DateTime.UtcNow) ? "数据已过期，等待更新。" : "首个有效记录为 100%");
      }
    }

    private void RefreshWorkspaceTheme() {
      // Palette checks are throttled to one every three seconds, however often this is called.
      if (DateTime.UtcNow < nextThemeCheckUtc) return;
      nextThemeCheckUtc = DateTime.UtcNow.AddSeconds(3);
      SpareForgePalette next = WorkspaceAppearance.CurrentPalette;
      // If the canvas colour is unchanged the refresh is skipped. In high contrast it always runs,
      // because Remap then ignores the palette and maps to system colours.
      if (next.Canvas == Palette.Canvas && !SystemInformation.HighContrast) return;
      SpareForgePalette previous = Palette;
      // Palette must be replaced before ApplyWorkspaceTheme runs, because Remap maps previous
      // colours onto the values it reads from Palette.
      Palette = next;
      ApplyWorkspaceTheme(this, previous);
      foreach (Control child in new Control[] { workspaceSidebar, workspaceRail, workspaceContext, workspaceAppList,
        workspaceBody, workspaceBrandHeader }) child.BackColor = NavigationSurface;
      relativeMarketView?.RefreshTheme();
      withdrawalPanel?.RefreshTheme(Palette);
      workspaceStatusKey = null;
      ApplyNativeWindowTheme();
      // The active page is shown again only if it is registered in pages.
      if (pages.ContainsKey(activePage)) ShowPage(activePage);
      Invalidate(true);
    }

    private static void ApplyWorkspaceTheme(Control control, SpareForgePalette previous) {
      // Colours are matched by exact equality against the previous palette's tokens, and the first
      // match wins. Both TextSecondary and TextTertiary map to TextSecondary. Any colour that
      // matches no token falls back to MainText for foregrounds and Surface for backgrounds.
      Color Remap(Color value, bool foreground) {
        // Fully transparent colours are kept, so see-through controls stay see-through.
        if (value == Color.Transparent || value.A == 0) return value;
        if (SystemInformation.HighContrast) return foreground ? SystemColors.WindowText : SystemColors.Window;
        if (value == previous.Text) return Palette.Text;
        if (value == previous.TextSecondary || value == previous.TextTertiary) return Palette.TextSecondary;
        if (value == previous.Success) return Palette.Success;
        if (value == previous.Danger) return Palette.Danger;
        if (value == previous.Accent) return Palette.Accent;
        if (value == previous.AccentStrong) return Palette.AccentStrong;
        if (value == previous.AccentSoft) return Palette.AccentSoft;
        if (value == previous.Rule) return Palette.Rule;
        if (value == previous.Canvas) return Palette.Canvas;
        if (value == previous.CanvasStrong) return Palette.CanvasStrong;
        if (value == previous.Surface) return Palette.Surface;
        if (value == previous.SurfaceRaised) return Palette.SurfaceRaised;
        if (value == previous.SurfaceInteractive) return Palette.SurfaceInteractive;
        if (value == Color.White || value == Color.FromArgb(20, 30, 42)) return foreground ? AccentText : Surface;
        return foreground ? MainText : Surface;
      }
      // The background is remapped as a background and the foreground as a foreground. This choice
      // decides the high-contrast system colour and the fallback each one gets.
      control.BackColor = Remap(control.BackColor, false);
      control.ForeColor = Remap(control.ForeColor, true);
      RoundedPanel rounded = control as RoundedPanel;
      if (rounded != null) rounded.BorderColor = Remap(rounded.BorderColor, false);
      Button buttonControl = control as Button;
      if (buttonControl != null) {
        buttonControl.FlatAppearance.MouseOverBackColor = SystemInformation.HighContrast ? SystemColors.Highlight : NavigationHover;
        buttonControl.FlatAppearance.MouseDownBackColor = SystemInformation.HighContrast ? SystemColors.Highlight : PaleBlue;
      }
      MorphIconButton iconControl = control as MorphIconButton;
      if (iconControl != null) iconControl.FocusRingColor = Palette.Focus;
      // The recursion covers the whole control tree below the starting control.
      foreach (Control child in control.Controls) ApplyWorkspaceTheme(child, previous);
    }

    private void ApplyNativeWindowTheme() {
      if (!IsHandleCreated) return;
      try {
        // A flag of 1 is sent when the new canvas brightness is below 0.5, and 0 when it is not or
        // when high contrast is on.
        int useDarkMode = SystemInformation.HighContrast ? 0 : Palette.Canvas.GetBrightness() < 0.5f ? 1 : 0;
        // Any exception from the native call is discarded, so the rest of the theme refresh still
        // completes.
        DwmSetWindowAttribute(Handle, 20, ref useDarkMode, sizeof(int));
      } catch { }
    }

    private void DisposeWorkspace() {
    }

    internal void PrepareUiVerification(NativeAccountState state, string destination, int range) {
      // Verification must run on an instance built without core or account, and it throws
      // otherwise.
      if (core != null || account != null) throw new InvalidOperationException("UI verification requires isolated construction.");
      // The calls run in this order so that the account state, the page and the chart range are
      // set before UpdateRelativeMarket fills the labels.
      RefreshAccountState(state);
      ShowPage(destination);
      relativeMarketView.SelectRangeForVerification(range);
      UpdateRelativeMarket(state);
      // An empty app list gets a fixed-size placeholder label, so layout checks always see content
      // in the sidebar.
      if (workspaceAppList.Controls.Count == 0) {
        Label empty = MakeLabel("尚未检测到已安装的 AI 应用。", 9f, FontStyle.Regular, Muted);
        empty.AutoSize = false; empty.SetBounds(6, 8, 176, 96);
        workspaceAppList.Controls.Add(empty);
      }
      PerformLayout();
      LayoutWorkspaceSidebar();
      // The layout passes are forced so that the verification properties read final bounds.
      foreach (Panel pagePanel in pages.Values) pagePanel.PerformLayout();
    }

    internal void PrepareMacReferenceVerification() {
      if (core != null || account != null) throw new InvalidOperationException("Isolated fixtures only.");
      heroStatus.Text = Localizer.T("Spare 已暂停"); heroServiceCopy.Text = Localizer.T("打开开关即可继续。"); serviceToggle.Checked = false; statusLabel.Text = "● " + Localizer.T("已暂停");
      while (workspaceAppList.Controls.Count > 0) workspaceAppList.Controls[0].Dispose();
      var rows = new[] { ("Codex", "codex-desktop", "Codex"), ("Claude", "claude-desktop", "Claude"), ("claude.exe", "claude-code", "Claude Code"), ("Doubao", "doubao-desktop", "豆包"), ("Kimi", "kimi-desktop", "Kimi") };
      for (int i = 0; i < rows.Length; i++) {
        string product = rows[i].Item1, surface = rows[i].Item2, title = rows[i].Item3;
        // Rows 0 and 2 get the needs-connection status and the other three get the connected
        // status. The rows are stacked at Dp(0), Dp(56), Dp(112) and so on.
        string status = i == 0 || i == 2 ? "需要接入" : "已接入";
        AddWorkspaceAppRow(product, surface, title, status, false, Dp(i * 56), true);
      }
      SetMetric(earningsQualified, "5", MainText);
      SetMetric(earningsDuration, Localizer.T("4 分钟"), MainText);
      SetMetric(earningsToday, "0", MainText);
    }

    private void AddWorkspaceAppRow(string product, string surface, string title, string status, bool active, int top, bool fixture) {
      // In fixtures only the connected status counts as connected. Otherwise a row is connected
      // when it is active or when it has the accessible-and-waiting status.
      bool connected = fixture ? status == "已接入" : active || status == "控件可访问 · 等待生成";
      // A row is dormant when its status is paused, or, outside fixtures, when it is the
      // claude-code surface.
      bool dormant = status == "识别已暂停" || (surface == "claude-code" && !fixture);
      // The dot colour is mint when connected, muted when dormant and the warning colour
      // otherwise. The last argument is true only in that third case.
      WorkspaceAppButton row = new WorkspaceAppButton(product, Localizer.T(title), Localizer.T(status), connected ? Mint : dormant ? Muted : Palette.Warning, !connected && !dormant) {
        BackColor = NavigationSurface, ForeColor = MainText,
        Bounds = new Rectangle(0, top, Math.Max(Dp(160), workspaceAppList.ClientSize.Width), Dp(54)),
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        AccessibleName = Localizer.T(title) + ", " + Localizer.T(status),
        AccessibleDescription = Localizer.T("管理 AI 集成")
      };
      // The claude-code row opens the setup page, and every other surface opens integrations.
      row.Click += delegate { ShowPage(surface == "claude-code" ? "setup" : "integrations"); };
      workspaceAppList.Controls.Add(row);
    }

    internal bool VerificationBrandHeaderVisible {
      // The header counts as visible only if it fills the sidebar width, has height, sits above
      // the body, and the status label, when shown, starts at least Dp(100) in.
      get { return workspaceBrandHeader.Visible && workspaceBrandHeader.Width == workspaceSidebar.ClientSize.Width
          && workspaceBrandHeader.Height > 0 && workspaceBody.Top >= workspaceBrandHeader.Bottom && (!statusLabel.Visible || statusLabel.Left >= Dp(100)); }
    }
    internal bool VerificationNavigationCaptionsVisible {
      // This holds only when every navigation button has non-blank text and is at least Dp(60)
      // tall. All() is true when there are no buttons.
      get { return navButtons.Values.All(button => !string.IsNullOrWhiteSpace(button.Text) && button.Height >= Dp(60)); }
    }
    internal bool VerificationContextVisible { get { return workspaceContext.Visible; } }
    internal int VerificationNavigationCount { get { return navButtons.Count; } }
    internal int VerificationPlotPointCount { get { return relativeMarketView.PlotPointCount; } }

    internal static void LocalizePicker(ComboBox picker, params string[] values) {
      if (picker == null) return;
      // The selection is restored by index, so the new values must keep the old order. When
      // nothing was selected (-1), index 0 is chosen.
      int selected = picker.SelectedIndex;
      picker.Items.Clear(); picker.Items.AddRange(values.Select(Localizer.T).ToArray());
      picker.SelectedIndex = Math.Max(0, selected);
    }

    private void AddAccountAction(Control control, bool breakAfter = false) {
      control.Margin = new Padding(0, 0, Dp(12), Dp(10));
      Button button = control as Button;
      // Buttons size to their text but never shrink below Dp(122) by Dp(38).
      if (button != null) { button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink; button.MinimumSize = new Size(Dp(122), Dp(38)); }
      accountActions.Controls.Add(control);
      // breakAfter makes the next action start on a new line of the flow.
      accountActions.SetFlowBreak(control, breakAfter);
    }
    private sealed class SurfaceDefinition {
      public string Id;
      public string Name;
      public string Detail;
      // The store rows read these; the integration rows test the same ids inline.
      public bool BrowserMode { get { return Id == "chrome" || Id == "edge"; } }
      public bool CodexMode { get { return Id == "codex-desktop"; } }
      public string DetailLine { get { return "待检测 · 请打开 AI 客户端"; } }
      public Color Color { get { return PaleBlue; } }

      public SurfaceDefinition(string id, string name, string detail) {
        Id = id;
        Name = name;
        Detail = detail;
      }
    }

    /// <summary>
    /// Rows stack top to bottom inside Inner, each with a gap given at 96 DPI. NextTop is the y
    /// just below the last row plus its gap.
    /// </summary>
    private sealed class PageLayout {
      public readonly Panel Page;
      public readonly Panel Inner;
      public int NextTop;
      private readonly List<Tuple<Control, int>> rows = new List<Tuple<Control, int>>();
      private bool arranging;

      public PageLayout(Panel page, Panel inner) { Page = page; Inner = inner; }

      public void Add(Control control, int height, int gap) {
        control.Location = new Point(0, NextTop);
        // The row takes Inner's current width and is anchored left and right, so it keeps tracking
        // Inner's width after that.
        control.Size = new Size(Inner.Width, height);
        control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Inner.Controls.Add(control);
        rows.Add(Tuple.Create(control, gap));
        // Any row that changes height, including one that collapses to 0, restacks every row.
        control.SizeChanged += delegate { Arrange(); };
        Arrange();
      }

      private void Arrange() {
        // The flag stops nested Arrange calls raised by SizeChanged events during a pass.
        if (arranging) return;
        arranging = true;
        try {
          NextTop = 0;
          foreach (Tuple<Control, int> row in rows) {
            row.Item1.Top = NextTop;
            // Gaps scale with DPI. For example, a gap of 14 at 144 DPI becomes round(14 × 1.5) =
            // 21 pixels.
            NextTop += row.Item1.Height + (int)Math.Round(row.Item2 * WorkspaceDpi.Of(Inner) / 96.0);
          }
          // Inner gets a scaled 28-pixel bottom margin, except when its Tag is "overview".
          Inner.Height = NextTop + (Inner.Tag as string == "overview" ? 0 : (int)Math.Round(28 * WorkspaceDpi.Of(Inner) / 96.0));
        } finally { arranging = false; }
      }
    }
  }
}
