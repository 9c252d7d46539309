/*
 * Builds several settings-window pages (detection signals with diagnostics and account status,
 * general preferences, earnings and withdrawal, the surface list) and the row and group helpers
 * they share. Each panel positions its children in a local arrange delegate hooked to Resize and
 * Layout, and sometimes to font or text changes. A captured bool flag in each delegate stops
 * re-entry, because resizing a child or setting the panel's Height raises those events again. Page
 * wraps finished content in a hidden scrolling page, stores it in pages under a key and adds it to
 * settingsScroll. Controls that show live state are kept in fields and dictionaries. Handlers skip
 * writes to core while updating is set, so programmatic refreshes are not echoed back.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed partial class SpareControlPanel : Form
    {
        /// <summary>
        /// Builds three stacked cards on one page registered as "account-link": four detection
        /// signals, diagnostic commands, and account status with public links.
        /// </summary>
        private void BuildSignalPage()
        {
            RoundedPanel signals = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            string[] names = { "前台窗口", "界面文字", "界面布局", "检测结论" };
            Label[] headings = new Label[4];
            Label[] values = new Label[4];
            // Created before the loop and added to the command flow first, so it stays the
            // leftmost command button.
            Button activity = PillButton("活动", delegate { ShowPage("activity"); });
            for (int i = 0; i < 4; i++)
            {
                // These locations and sizes are only starting values; arrangeSignals replaces them
                // through FitCopy once the panel has a real width.
                headings[i] = MakeLabel(Localizer.T(names[i]), 9.5f, FontStyle.Bold, AccentStrong, Color.Transparent,
                    new Point(Dp(20), Dp(18)), new Size(Dp(190), Dp(24)));
                values[i] = MakeLabel("等待快照", 9.25f, FontStyle.Regular, Muted, Color.Transparent, new Point(Dp(20), Dp(48)), new Size(Dp(210), Dp(24)));
                signals.Controls.Add(headings[i]);
                signals.Controls.Add(values[i]);
            }
            // Captured by arrangeSignals and reset in finally. Setting signals.Height or child
            // bounds raises Resize or Layout, which would otherwise call the delegate again while
            // it is running.
            bool arranging = false;
            // The evidence row has four columns when the settings window is
            // wide and becomes a readable stack at the minimum width.
            Action arrangeSignals = delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    // At 680 dp or wider the four signals share one row. For example, an 800 dp
                    // panel gives 760 dp of content and 190 dp per column. Below that width each
                    // signal gets the full width and stacks under the previous one.
                    bool wide = signals.Width >= Dp(680);
                    // Clamped to at least 1, so a panel that is not sized yet (width 0) still
                    // gives positive widths to FitCopy.
                    int contentWidth = Math.Max(1, signals.Width - Dp(40));
                    // One column per signal, so the fourth ends at the content's right edge.
                    int columnWidth = wide ? contentWidth / headings.Length : contentWidth;
                    // In wide mode every heading shares this top. In stacked mode it moves down
                    // after each signal.
                    int rowTop = Dp(18);
                    int height = 0;
                    for (int i = 0; i < headings.Length; i++)
                    {
                        // Wide mode offsets each column by its index; for example, with 190 dp
                        // columns the third signal (i = 2) starts at 20 + 380 = 400 dp. Stacked
                        // signals all start at the 20 dp inset.
                        int left = Dp(20) + (wide ? columnWidth * i : 0);
                        // Wide headings give up 16 dp as a gutter before the next column. Each
                        // value label then reuses the heading's resulting width, so the two lines
                        // stay aligned.
                        FitCopy(headings[i], left, rowTop, columnWidth - (wide ? Dp(16) : 0));
                        FitCopy(values[i], left, headings[i].Bottom + Dp(7), headings[i].Width);
                        // In wide mode this ends as the tallest column's bottom. In stacked mode
                        // it is the last value's bottom.
                        height = Math.Max(height, values[i].Bottom);
                        // The next stacked heading starts 18 dp below the lowest value placed so
                        // far.
                        if (!wide) rowTop = height + Dp(18);
                    }
                    // Leaves 20 dp of bottom padding. The Resize this raises returns early because
                    // arranging is still true.
                    signals.Height = height + Dp(20);
                }
                finally
                {
                    arranging = false;
                }
            };
            // Both events are needed: Resize covers width changes from docking, and Layout covers
            // invalidation from child changes.
            signals.Resize += delegate { arrangeSignals(); };
            signals.Layout += delegate { arrangeSignals(); };

            RoundedPanel actions = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            Label actionTitle = MakeLabel("诊断操作", 9.5f, FontStyle.Bold, AccentStrong, Color.Transparent,
                new Point(Dp(20), Dp(18)), new Size(Dp(180), Dp(24)));
            // Location and Size here are overwritten by FitCommands in arrangeActions.
            FlowLayoutPanel commands = new FlowLayoutPanel
            {
                Location = new Point(Dp(20), Dp(50)), Size = new Size(Dp(560), Dp(50)),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                BackColor = Color.Transparent
            };
            commands.Controls.Add(activity);
            // Takes a new snapshot in core, copies it into the UI through RefreshFromCore, then
            // writes the hint. Without core the button does nothing.
            commands.Controls.Add(PillButton("立即刷新", delegate
            {
                if (core == null) return;
                core.RefreshSnapshot();
                RefreshFromCore();
                SetDiagnosticHint("已刷新当前前台窗口的检测信号。");
            }));
            commands.Controls.Add(PillButton("预览", delegate
            {
                if (core == null) return;
                // Passes this form's window handle to core.ShowPreview before updating the hint.
                core.ShowPreview(Handle);
                SetDiagnosticHint("已打开 6 秒的本地原生预览。");
            }));
            commands.Controls.Add(PillButton("数据夹", delegate { if (core != null) OpenDataFolder(); }));
            // The chained assignment stores the label in the diagnosticHint field for other
            // methods and keeps a local that the layout closure captures.
            Label diagnosticHint = this.diagnosticHint = MakeLabel("结果会显示在这里。", 8.75f, FontStyle.Regular, Muted,
                Color.Transparent, new Point(Dp(20), Dp(104)), new Size(Dp(180), Dp(24)));
            actions.Controls.Add(actionTitle);
            actions.Controls.Add(commands);
            actions.Controls.Add(diagnosticHint);
            bool arrangingActions = false;
            // Keep the compact diagnostic tools with the evidence.
            Action arrangeActions = delegate
            {
                if (arrangingActions) return;
                arrangingActions = true;
                try
                {
                    // Leaves a 20 dp inset on each side of the card.
                    int contentWidth = actions.Width - Dp(40);
                    FitCopy(actionTitle, Dp(20), Dp(18), contentWidth);
                    // FitCommands fits the wrapping flow to the content width. Its Bottom
                    // therefore depends on how many rows the buttons wrap into, and the hint is
                    // placed from it.
                    FitCommands(commands, Dp(20), actionTitle.Bottom + Dp(16), contentWidth);
                    FitCopy(diagnosticHint, Dp(20), commands.Bottom + Dp(6), contentWidth);
                    // The card's height follows the hint, the lowest element, plus 20 dp.
                    actions.Height = diagnosticHint.Bottom + Dp(20);
                }
                finally
                {
                    arrangingActions = false;
                }
            };
            actions.Resize += delegate { arrangeActions(); };
            actions.Layout += delegate { arrangeActions(); };
            // A change in button wrapping, or a hint text that wraps to more lines, changes the
            // card's height, so both events re-run the arrangement.
            commands.Layout += delegate { arrangeActions(); };
            diagnosticHint.TextChanged += delegate { arrangeActions(); };

            RoundedPanel accountPanel = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            Label accountTitle = MakeLabel("账户状态", 9.5f, FontStyle.Bold, AccentStrong, Color.Transparent,
                new Point(Dp(20), Dp(18)), new Size(Dp(180), Dp(24)));
            Label accountCopy = MakeLabel("用户账户只读取官方 Account API，其余能力保持离线可用。", 9, FontStyle.Regular, Muted,
                Color.Transparent, new Point(Dp(20), Dp(50)), new Size(Dp(720), Dp(24)));
            // Stored in the accountStatus field, like diagnosticHint, so code outside this method
            // can change the displayed status.
            Label accountStatus = this.accountStatus = MakeLabel("未连接", 9f, FontStyle.Regular, MainText, Color.Transparent,
                new Point(Dp(20), Dp(84)), new Size(Dp(720), Dp(24)));
            FlowLayoutPanel accountCommands = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                BackColor = Color.Transparent
            };
            // The account buttons do nothing while core is null, because of the null-conditional
            // call. The three public-page buttons below work either way.
            accountCommands.Controls.Add(PillButton("使用邮件链接", delegate { core?.BeginAccountLink(); }));
            accountCommands.Controls.Add(PillButton("清除本机访问", delegate { core?.DisconnectAccount(); }));
            accountCommands.Controls.Add(PillButton("使用条款", delegate { OpenPublicPage("terms"); }));
            accountCommands.Controls.Add(PillButton("隐私政策", delegate { OpenPublicPage("privacy"); }));
            accountCommands.Controls.Add(PillButton("消费者信息", delegate { OpenPublicPage("consumer"); }));
            accountPanel.Controls.Add(accountTitle);
            accountPanel.Controls.Add(accountCopy);
            accountPanel.Controls.Add(accountStatus);
            accountPanel.Controls.Add(accountCommands);
            bool arrangingAccount = false;
            Action arrangeAccount = delegate
            {
                if (arrangingAccount) return;
                arrangingAccount = true;
                try
                {
                    // Same 20 dp side insets as the other cards. Title, explanation, status and
                    // commands stack with 10, 12 and 16 dp gaps.
                    int contentWidth = accountPanel.Width - Dp(40);
                    FitCopy(accountTitle, Dp(20), Dp(18), contentWidth);
                    FitCopy(accountCopy, Dp(20), accountTitle.Bottom + Dp(10), contentWidth);
                    FitCopy(accountStatus, Dp(20), accountCopy.Bottom + Dp(12), contentWidth);
                    FitCommands(accountCommands, Dp(20), accountStatus.Bottom + Dp(16), contentWidth);
                    // Only 10 dp of padding below the wrapped command buttons.
                    accountPanel.Height = accountCommands.Bottom + Dp(10);
                }
                finally
                {
                    arrangingAccount = false;
                }
            };
            accountPanel.Resize += delegate { arrangeAccount(); };
            accountPanel.Layout += delegate { arrangeAccount(); };
            accountCommands.Layout += delegate { arrangeAccount(); };
            // The order of the panels in this call becomes their top-to-bottom order on the page.
            Page("account-link", "账户", "账户会话由官方服务验证，本地状态不能单独创建用户。", signals, actions, accountPanel);
        }

        /// <summary>
        /// Wraps a title, a description and content controls into a hidden, scrollable page. The
        /// inner column is centred and capped in width, and the page is registered for lookup by
        /// key.
        /// </summary>
        private void Page(string key, string title, string copy, params Control[] content)
        {
            // Starts invisible. AutoScroll gives a scrollbar when the docked content is taller
            // than the viewport.
            Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Transparent, Visible = false };
            // AutoSize lets the inner column's height follow its docked children, so the outer
            // page knows how far to scroll.
            Panel inner = new Panel { BackColor = Color.Transparent, AutoSize = true };
            Panel header = new Panel { Dock = DockStyle.Top, BackColor = Color.Transparent };
            Label heading = MakeLabel(title, 15f, FontStyle.Bold, MainText);
            Label description = MakeLabel(copy, 9.25f, FontStyle.Regular, Muted);
            heading.Dock = DockStyle.Top;
            description.Dock = DockStyle.Fill;
            // WinForms docks children starting from the end of the Controls collection. Adding the
            // Fill description before the Top heading puts the heading on top and lets the
            // description take the rest.
            header.Controls.Add(description);
            header.Controls.Add(heading);
            // Because later-added Top-docked controls dock first and sit higher, adding content in
            // reverse and the header last gives the order header, content[0], content[1] and so
            // on, from the top down.
            for (int i = content.Length - 1; i >= 0; i--)
            {
                content[i].Dock = DockStyle.Top;
                inner.Controls.Add(content[i]);
            }
            inner.Controls.Add(header);
            page.Controls.Add(inner);
            page.Resize += delegate
            {
                // The column width is the viewport minus 56 dp, capped at 1080 dp. For example, a
                // 900 dp viewport gives 844 dp at left 28. A 1300 dp viewport gives 1080 dp
                // centred at left (1300 − 1080) / 2 = 110.
                int width = Math.Max(1, Math.Min(Dp(1080), page.ClientSize.Width - Dp(56)));
                inner.Width = width;
                // AutoScrollPosition is zero or negative once scrolled. Adding it keeps the column
                // in the scrolled coordinate space instead of jumping back to the top.
                inner.Left = Math.Max(Dp(28), (page.ClientSize.Width - width) / 2) + page.AutoScrollPosition.X;
                inner.Top = Dp(28) + page.AutoScrollPosition.Y;
            };
            Action arrangeHeader = delegate
            {
                // Reserves at least two lines of the description font plus padding, or the text's
                // wrapped height at the header width if that is taller.
                int descriptionHeight = Math.Max(description.Font.Height * 2 + description.Padding.Vertical,
                    description.GetPreferredSize(new Size(Math.Max(1, header.Width), 0)).Height);
                // Header height is the heading's own height plus the description area plus an 8 dp
                // gap.
                header.Height = heading.PreferredHeight + descriptionHeight + Dp(8);
            };
            header.Resize += delegate { arrangeHeader(); };
            heading.FontChanged += delegate { arrangeHeader(); };
            description.FontChanged += delegate { arrangeHeader(); };
            // Assigning by key replaces any earlier entry with the same key.
            pages[key] = page;
            settingsScroll.Controls.Add(page);
        }

        /// <summary>
        /// Builds one surface row: a colour swatch, name, detail, status line, enable toggle and
        /// action button. Its controls are recorded in the five dictionaries under definition.Id so
        /// refresh code can update them.
        /// </summary>
        private Control SurfaceRow(SurfaceDefinition definition)
        {
            bool browser = definition.BrowserMode;
            bool codex = definition.CodexMode;
            RoundedPanel row = new RoundedPanel { Radius = Dp(9), BackColor = Color.Transparent };
            PictureBox brand = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = definition.Color };
            Label name = MakeLabel(definition.Name, 10f, FontStyle.Bold, MainText);
            Label detail = MakeLabel(definition.Detail, 8.75f, FontStyle.Regular, Muted);
            Label status = MakeLabel(definition.DetailLine, 8.75f, FontStyle.Regular, Muted);
            // With no core the toggle starts checked. Otherwise it mirrors core's stored state for
            // this id.
            ToggleSwitch toggle = new ToggleSwitch { Size = new Size(Dp(44), Dp(28)), Checked = core == null || core.IsSurfaceEnabled(definition.Id) };
            toggle.CheckedChanged += delegate
            {
                // Only user changes reach core. Programmatic changes made while updating is true
                // are ignored.
                if (!updating && core != null) core.SetSurfaceEnabled(definition.Id, toggle.Checked);
            };
            // The action is chosen in order: browser-mode surfaces open their install page, and
            // integration surfaces open integration setup, showing a message if that throws. Other
            // surfaces launch a located desktop executable. Failing that, one id opens a web
            // address and the rest switch to the market's setup or installer page.
            Button action = PillButton("立即体验", delegate
            {
                if (browser)
                {
                    SpareSetupManager.OpenBrowserInstallPage(definition.Id);
                    return;
                }
                if (codex)
                {
                    try { SpareSetupManager.OpenIntegrationSetup(); }
                    catch { MessageBox.Show(this, Localizer.T("请使用完整安装包配置集成。"), "Spare"); }
                    return;
                }
                // Two ids use a fixed lookup name. Every other id searches by the definition's
                // display name.
                string executable = DesktopAppLocator.Find(definition.Id == "qwen-desktop" ? "QwenWork" : definition.Id == "doubao-desktop" ? "Doubao" : definition.Name);
                if (executable != null)
                {
                    OpenExternal(executable);
                    return;
                }
                if (definition.Id == "deepseek-desktop")
                {
                    OpenExternal("https://chat.deepseek.com/");
                    return;
                }
                ShowPage(ProductMarket.IsInternational ? "setup" : "installer");
            });
            bool arranging = false;
            Action arrangeRow = delegate {
                if (arranging) return;
                arranging = true;
                try {
                    // The toggle is pinned 68 dp from the right edge, so it ends 24 dp inside the
                    // 44 dp-wide control.
                    toggle.Location = new Point(row.ClientSize.Width - Dp(68), Dp(12));
                    int contentWidth = Math.Max(1, row.ClientSize.Width - Dp(36));
                    brand.SetBounds(Dp(18), Dp(12), Dp(36), Dp(36));
                    // The name starts at 66 dp (an 18 dp inset plus the 36 dp swatch plus a 12 dp
                    // gap) and ends 12 dp before the toggle, hence toggle.Left − 78.
                    FitCopy(name, Dp(66), Dp(16), Math.Max(1, toggle.Left - Dp(78)));
                    // The detail begins 8 dp under whichever of the swatch, name or toggle ends
                    // lowest.
                    FitCopy(detail, Dp(18), Math.Max(brand.Bottom, Math.Max(name.Bottom, toggle.Bottom)) + Dp(8), contentWidth);
                    // AutoEllipsis is forced off after each FitCopy call, so the detail and status
                    // labels keep their full text.
                    detail.AutoEllipsis = false;
                    FitCopy(status, Dp(18), detail.Bottom + Dp(8), contentWidth);
                    status.AutoEllipsis = false;
                    // The action button is right-aligned with an 18 dp margin under the status
                    // line, and the row ends 12 dp below it.
                    action.Location = new Point(row.ClientSize.Width - action.Width - Dp(18),
                        status.Bottom + Dp(10));
                    row.Height = action.Bottom + Dp(12);
                } finally { arranging = false; }
            };
            row.Resize += delegate { arrangeRow(); };
            row.Layout += delegate { arrangeRow(); };
            // Refresh code can change the status text, which may wrap to a different height, so
            // the row is re-measured.
            status.TextChanged += delegate { arrangeRow(); };
            row.Controls.Add(brand);
            row.Controls.Add(toggle);
            row.Controls.Add(name); row.Controls.Add(detail); row.Controls.Add(status);
            row.Controls.Add(action);
            // Keyed by definition id, so a repeated id overwrites the earlier row's entries.
            labels[definition.Id] = name;
            detailLabels[definition.Id] = detail;
            statusLabels[definition.Id] = status;
            actionButtons[definition.Id] = action;
            toggles[definition.Id] = toggle;
            return row;
        }

        /// <summary>
        /// Builds the "settings" page: an account link, style, frequency and language pickers,
        /// appearance choice and general toggles, grouped under section headings. Picker items are
        /// filled at the end.
        /// </summary>
        private void BuildMacSettingsPage()
        {
            Panel body = new Panel { BackColor = Color.Transparent };
            PageLayout page = new PageLayout(body, body);
            Action<string> section = delegate(string title)
            {
                Label label = MakeLabel(title, 10.5f, FontStyle.Bold, Muted);
                page.Add(label, label.PreferredHeight, 8);
                // Keeps each section heading's height in step with its font after localization or
                // theme changes.
                label.FontChanged += delegate { label.Height = label.PreferredHeight; };
            };
            // Each picker is an owner-drawn, non-editable list, so its items use the surface and
            // text colours instead of the system ones.
            Func<string, ComboBox> makePicker = delegate(string name)
            {
                ComboBox picker = new ComboBox
                {
                    Name = name, DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed,
                    FlatStyle = FlatStyle.Flat, Font = WorkspaceFont(9.5f, FontStyle.Regular),
                    BackColor = Surface, ForeColor = MainText, Width = 220
                };
                // ItemHeight is only applied once the handle exists, both at creation and on later
                // font changes, giving the font height plus 6 dp.
                picker.HandleCreated += delegate { picker.ItemHeight = picker.Font.Height + Dp(6); };
                picker.FontChanged += delegate
                {
                    if (picker.IsHandleCreated) picker.ItemHeight = picker.Font.Height + Dp(6);
                };
                picker.DrawItem += delegate(object sender, DrawItemEventArgs args)
                {
                    // Index is −1 when there is no item to draw; nothing is painted then.
                    if (args.Index < 0) return;
                    using (SolidBrush background = new SolidBrush(picker.BackColor))
                    {
                        args.Graphics.FillRectangle(background, args.Bounds);
                        // NoPrefix keeps an ampersand in an item as a literal character instead of
                        // an access-key marker.
                        TextRenderer.DrawText(args.Graphics, Convert.ToString(picker.Items[args.Index]), picker.Font,
                            args.Bounds, picker.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        args.DrawFocusRectangle();
                    }
                };
                return picker;
            };

            Button account = PillButton("管理账户", delegate { ShowPage("account"); });

            settingsStyle = makePicker("settingsStyle");
            settingsStyle.SelectedIndexChanged += delegate
            {
                // The selected index is used directly as an index into StyleKeys, so the picker's
                // items must follow that array's order.
                if (!updating && settingsStyle.SelectedIndex >= 0)
                    core?.SetAdStyle(StyleKeys[settingsStyle.SelectedIndex]);
            };
            settingsFrequency = makePicker("settingsFrequency");
            settingsFrequency.SelectedIndexChanged += delegate
            {
                if (!updating) core?.SetFrequency(FrequencyFromIndex(settingsFrequency.SelectedIndex));
            };
            settingsLanguage = makePicker("settingsLanguage");
            settingsLanguage.SelectedIndexChanged += delegate
            {
                // Applies the new language through core, or directly to Localizer when there is no
                // core. It then re-translates the whole form and refills the picker items in the
                // new language.
                if (updating) return;
                string language = LanguageFromIndex(settingsLanguage.SelectedIndex);
                if (core != null) core.SetLanguage(language);
                else Localizer.SetLanguage(language);
                Localizer.Apply(this);
                RefreshLocalizedPickerItems();
                renderedHistoryEventId = -1;
            };

            FlowLayoutPanel appearance = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                BackColor = Color.Transparent, Margin = new Padding(0)
            };
            // Parallel arrays: the key goes into each radio button's Tag for the handler, and the
            // name is translated for display.
            string[] appearanceKeys = { "system", "light", "dark" };
            string[] appearanceNames = { "跟随系统", "浅色", "深色" };
            for (int i = 0; i < appearanceKeys.Length; i++)
            {
                RadioButton choice = new RadioButton
                {
                    Text = Localizer.T(appearanceNames[i]), Tag = appearanceKeys[i], AutoSize = true,
                    Font = WorkspaceFont(9f, FontStyle.Regular), ForeColor = MainText, BackColor = Color.Transparent,
                    Checked = string.Equals(WorkspaceAppearance.UserAppearance, appearanceKeys[i], StringComparison.OrdinalIgnoreCase)
                };
                choice.CheckedChanged += delegate
                {
                    // CheckedChanged fires on both the button being cleared and the one being
                    // checked; only the newly checked one acts.
                    if (updating || !choice.Checked) return;
                    string value = (string)choice.Tag;
                    if (core != null) core.SetAppearance(value);
                    else WorkspaceAppearance.UserAppearance = value;
                    // Resetting nextThemeCheckUtc to DateTime.MinValue puts it before any current
                    // time, then the theme is refreshed at once.
                    nextThemeCheckUtc = DateTime.MinValue;
                    RefreshWorkspaceTheme();
                };
                appearance.Controls.Add(choice);
            }

            settingsEnabled = new ToggleSwitch { Size = new Size(Dp(44), Dp(28)) };
            settingsEnabled.CheckedChanged += delegate
            {
                if (!updating) core?.SetEnabled(settingsEnabled.Checked);
            };
            settingsNotifications = new ToggleSwitch { Size = new Size(Dp(44), Dp(28)) };
            settingsNotifications.CheckedChanged += delegate
            {
                if (!updating) core?.SetShowNotifications(settingsNotifications.Checked);
            };
            settingsBattery = new ToggleSwitch { Size = new Size(Dp(44), Dp(28)) };
            settingsBattery.CheckedChanged += delegate
            {
                if (!updating) core?.SetPauseOnBattery(settingsBattery.Checked);
            };
            settingsStartup = new ToggleSwitch { Size = new Size(Dp(44), Dp(28)) };
            // Runs the launch-at-login change off the UI thread. The switch is disabled meanwhile,
            // and the Enabled check ignores toggles made during that wait.
            settingsStartup.CheckedChanged += async delegate
            {
                if (updating || core == null || !settingsStartup.Enabled) return;
                bool requested = settingsStartup.Checked;
                settingsStartup.Enabled = false;
                bool applied = await Task.Run(() => core.SetLaunchAtLogin(requested));
                // The await resumes on the UI thread. If the form was closed during the call,
                // nothing more is touched.
                if (IsDisposed || Disposing) return;
                settingsStartup.Enabled = true;
                if (!applied)
                {
                    // On failure the switch is reset to the preference core reports. Setting
                    // updating stops this handler from acting on its own revert before the warning
                    // is shown.
                    updating = true;
                    settingsStartup.Checked = core.GetPreferences().LaunchAtLogin;
                    updating = false;
                    MessageBox.Show(this, Localizer.T("开机启动设置失败"), "Spare",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            };
            Button advanced = PillButton("高级诊断", delegate { ShowPage("settings-advanced"); });

            section(Localizer.T("账户"));
            RoundedPanel accountGroup = SettingGroup(SettingRow("账户", "查看连接状态和官方账户入口。", account));
            // The group's current Height is passed in together with a 16 dp spacing value.
            page.Add(accountGroup, accountGroup.Height, 16);
            section(Localizer.T("体验"));
            RoundedPanel experienceGroup = SettingGroup(
                SettingRow("体验风格", "", settingsStyle),
                SettingRow("出现频率", "", settingsFrequency),
                SettingRow("语言", "", settingsLanguage),
                SettingRow("外观", "", appearance));
            page.Add(experienceGroup, experienceGroup.Height, 16);
            section(Localizer.T("常规"));
            RoundedPanel generalGroup = SettingGroup(
                SettingRow("启用", "", settingsEnabled),
                SettingRow("显示通知", "", settingsNotifications),
                SettingRow("使用电池时暂停", "", settingsBattery),
                SettingRow("开机启动", "", settingsStartup),
                SettingRow("高级诊断", "检测依据、强制预览和本地数据。", advanced));
            page.Add(generalGroup, generalGroup.Height, 16);
            Page("settings", "常规设置", "偏好会立即保存到本机。", body);
            // Runs after all three pickers exist, so each one can receive its localized items.
            RefreshLocalizedPickerItems();
        }

        /// <summary>
        /// Builds one settings row with the title and optional detail on the left and the action
        /// control at the right. The action drops below the text when fewer than 235 dp would
        /// remain beside it.
        /// </summary>
        private Panel SettingRow(string title, string detail, Control action)
        {
            Panel row = new Panel { BackColor = Color.Transparent };
            Label heading = MakeLabel(title, 9.5f, FontStyle.Bold, MainText);
            Label copy = MakeLabel(detail ?? string.Empty, 8.75f, FontStyle.Regular, Muted);
            row.Controls.Add(heading);
            row.Controls.Add(copy);
            row.Controls.Add(action);
            bool arranging = false;
            Action arrangeRow = delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    int available = Math.Max(1, row.ClientSize.Width - Dp(36));
                    // Width depends on the control type. Toggles are 44 dp, and other controls get
                    // up to 236 dp. Pickers widen to their widest item plus 40 dp, and flow panels
                    // use the sum of their children's preferred widths; both are capped at the
                    // available width.
                    int actionWidth = action is ToggleSwitch ? Dp(44) : Math.Min(Dp(236), available);
                    ComboBox picker = action as ComboBox;
                    if (picker != null && picker.Items.Count > 0)
                    {
                        int widest = picker.Items.Cast<object>().Max(
                            item => TextRenderer.MeasureText(Convert.ToString(item), picker.Font).Width) + Dp(40);
                        // For example, with 600 dp available and a widest item of 180 + 40 = 220
                        // dp, the picker gets 236 dp. Then 364 dp remain, at least 235, so it sits
                        // beside text 344 dp wide.
                        actionWidth = Math.Min(available, Math.Max(Dp(236), widest));
                        // The drop-down list is never narrower than the widest item, even when the
                        // closed box is capped.
                        picker.DropDownWidth = Math.Max(actionWidth, widest);
                    }
                    FlowLayoutPanel choices = action as FlowLayoutPanel;
                    if (choices != null)
                    {
                        actionWidth = Math.Min(available, choices.Controls.Cast<Control>().Sum(
                            choice => choice.PreferredSize.Width + choice.Margin.Horizontal));
                    }
                    bool beside = available - actionWidth >= Dp(235);
                    FitCopy(heading, Dp(18), Dp(16), beside ? available - actionWidth - Dp(20) : available);
                    FitCopy(copy, Dp(18), heading.Bottom + Dp(5), beside ? available - actionWidth - Dp(20) : available);
                    // An empty detail hides the second label, and the action's vertical placement
                    // then follows the heading alone.
                    copy.Visible = !string.IsNullOrEmpty(copy.Text);
                    int textBottom = copy.Visible ? copy.Bottom : heading.Bottom;
                    action.Width = actionWidth;
                    if (choices != null)
                        choices.Height = choices.GetPreferredSize(new Size(actionWidth, 0)).Height;
                    MorphIconButton morph = action as MorphIconButton;
                    // Wrapping icon buttons get the height their text needs at this width, but at
                    // least 36 dp.
                    if (morph != null)
                        action.Height = Math.Max(Dp(36), morph.PreferredWrappedHeight(actionWidth));
                    // Right-aligned 18 dp from the edge. Beside the text it sits 18 dp from the
                    // top; otherwise 12 dp under the text.
                    action.Location = new Point(row.Width - Dp(18) - actionWidth, beside ? Dp(18) : textBottom + Dp(12));
                    row.Height = Math.Max(textBottom, action.Bottom) + Dp(16);
                }
                finally
                {
                    arranging = false;
                }
            };
            row.Resize += delegate { arrangeRow(); };
            row.Layout += delegate { arrangeRow(); };
            heading.FontChanged += delegate { arrangeRow(); };
            copy.FontChanged += delegate { arrangeRow(); };
            copy.TextChanged += delegate { arrangeRow(); };
            action.FontChanged += delegate { arrangeRow(); };
            return row;
        }

        /// <summary>
        /// Stacks the given rows edge to edge at the group's full width and sets the group's height
        /// to the sum of the row heights.
        /// </summary>
        private RoundedPanel SettingGroup(params Panel[] rows)
        {
            RoundedPanel group = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            foreach (Panel row in rows) group.Controls.Add(row);
            bool arranging = false;
            Action arrangeGroup = delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    int top = 0;
                    foreach (Panel row in rows)
                    {
                        // Width is set before Height is read. The row's Resize handler recomputes
                        // its height for the new width first, so the sum uses up-to-date heights.
                        row.Width = group.Width;
                        row.Top = top;
                        top += row.Height;
                    }
                    group.Height = top;
                }
                finally
                {
                    arranging = false;
                }
            };
            group.Resize += delegate { arrangeGroup(); };
            group.Layout += delegate { arrangeGroup(); };
            return group;
        }

        /// <summary>
        /// Builds the "earnings" page: one card with four amount tiles, a status note and a
        /// withdrawal panel. The amount labels, status and panel are kept in fields for later
        /// updates.
        /// </summary>
        private void BuildSettlementCardPage()
        {
            RoundedPanel card = new RoundedPanel { Radius = Dp(16), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            Label title = MakeLabel("入账与提现", 12f, FontStyle.Bold, MainText);
            title.Cursor = Cursors.Hand;
            // Clicking the card title switches to the "account" page.
            title.Click += delegate { ShowPage("account"); };
            string[] captionTexts = { "累计已入账", "本月待入账", "已结算", "可发起提现报价" };
            Label[] captions = new Label[4];
            settledAmounts = new Label[4];
            for (int i = 0; i < 4; i++)
            {
                captions[i] = MakeLabel(captionTexts[i], 8.5f, FontStyle.Regular, Muted);
                settledAmounts[i] = MakeLabel("¥0", 15f, FontStyle.Bold, MainText);
                card.Controls.Add(captions[i]);
                card.Controls.Add(settledAmounts[i]);
            }
            settledStatus = MakeLabel("入账不表示提现申请已通过。", 8.75f, FontStyle.Regular, Muted);
            Panel divider = new Panel { BackColor = Border, Height = 1 };
            Label withdrawalTitle = MakeLabel("提现", 12f, FontStyle.Bold, MainText);
            withdrawalPanel = new WithdrawalPanel { BackColor = Surface, Height = Dp(112) };
            card.Controls.Add(title);
            card.Controls.Add(settledStatus);
            card.Controls.Add(divider);
            card.Controls.Add(withdrawalTitle);
            card.Controls.Add(withdrawalPanel);
            bool arranging = false;
            Action arrangeCard = delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    int inset = Dp(20);
                    int contentWidth = Math.Max(1, card.Width - inset * 2);
                    FitCopy(title, inset, inset, contentWidth);
                    // Each tile column is at least 125 dp, or the widest current amount plus 16
                    // dp. Longer amounts can therefore reduce the tiles per row.
                    int columnWidth = Math.Max(Dp(125), settledAmounts.Max(
                        label => TextRenderer.MeasureText(label.Text, label.Font).Width) + Dp(16));
                    // Only 4, 2 or 1 tiles per row, never 3, so the four tiles always split into
                    // equal rows. With a 125 dp column, 560 dp of content gives 4 tiles of 140 dp;
                    // 400 dp gives 2 tiles of 200 dp.
                    int perRow = contentWidth >= columnWidth * 4 ? 4 : contentWidth >= columnWidth * 2 ? 2 : 1;
                    int cellWidth = Math.Max(1, contentWidth / perRow);
                    int top = title.Bottom + Dp(18);
                    int index = 0;
                    while (index < 4)
                    {
                        int rowBottom = top;
                        // The second condition stops at the fourth tile, even if perRow would not
                        // divide 4 evenly.
                        for (int offset = 0; offset < perRow && index + offset < 4; offset++)
                        {
                            int cell = index + offset;
                            int left = inset + cellWidth * offset;
                            FitCopy(captions[cell], left, top, cellWidth - Dp(12));
                            FitCopy(settledAmounts[cell], left, captions[cell].Bottom + Dp(6), cellWidth - Dp(12));
                            rowBottom = Math.Max(rowBottom, settledAmounts[cell].Bottom);
                        }
                        // Each tile row starts 12 dp below the tallest amount in the row above.
                        top = rowBottom + Dp(12);
                        index += perRow;
                    }
                    FitCopy(settledStatus, inset, top, contentWidth);
                    divider.SetBounds(inset, settledStatus.Bottom + Dp(12), contentWidth, 1);
                    FitCopy(withdrawalTitle, inset, divider.Bottom + Dp(16), contentWidth);
                    withdrawalPanel.Location = new Point(inset, withdrawalTitle.Bottom + Dp(14));
                    withdrawalPanel.Width = contentWidth;
                    // The card ends 20 dp below the withdrawal panel, whose height comes from the
                    // panel itself.
                    card.Height = withdrawalPanel.Bottom + inset;
                }
                finally
                {
                    arranging = false;
                }
            };
            card.Resize += delegate { arrangeCard(); };
            card.Layout += delegate { arrangeCard(); };
            title.FontChanged += delegate { arrangeCard(); };
            // If the withdrawal panel changes its own height, the card is re-measured.
            withdrawalPanel.Resize += delegate { arrangeCard(); };
            Page("earnings", "入账", "云端订阅把展示价、入账与提现方式拆开；入账不表示提现申请已通过。", card);
        }

        /// <summary>
        /// Recreates the five id-keyed dictionaries that SurfaceRow fills. It then builds a guide
        /// card with a browser-extension menu and one row per surface definition, and registers
        /// them as the "store" page.
        /// </summary>
        private void BuildAiExperiencePage()
        {
            labels = new Dictionary<string, Label>();
            detailLabels = new Dictionary<string, Label>();
            statusLabels = new Dictionary<string, Label>();
            actionButtons = new Dictionary<string, Button>();
            toggles = new Dictionary<string, ToggleSwitch>();

            RoundedPanel guide = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            Label guideTitle = MakeLabel("支持范围", 9.5f, FontStyle.Bold, AccentStrong);
            Label guideDetail = MakeLabel("开启拥有窗口 / 页面，或安装已知容器中的窗口 / 页面。", 9f, FontStyle.Regular, Muted);
            ContextMenuStrip browserMenu = new ContextMenuStrip();
            // The menu lists only browser-mode definitions. The id is copied into a per-iteration
            // local that each item's handler captures.
            foreach (SurfaceDefinition definition in SurfaceDefinitions)
            {
                if (!definition.BrowserMode) continue;
                string id = definition.Id;
                browserMenu.Items.Add(definition.Name, null, delegate { SpareSetupManager.OpenBrowserInstallPage(id); });
            }
            // Declared first so the click handler can refer to the button it belongs to when
            // positioning the menu.
            Button guideButton = null;
            guideButton = PillButton("安装浏览器扩展", delegate
            {
                // Opens the menu just under the button's bottom-left corner.
                browserMenu.Show(guideButton, new Point(0, guideButton.Height));
            });
            // The menu is not a child control of guide, so it is disposed explicitly together with
            // the card.
            guide.Disposed += delegate { browserMenu.Dispose(); };
            guide.Controls.Add(guideTitle);
            guide.Controls.Add(guideDetail);
            guide.Controls.Add(guideButton);
            bool arrangingGuide = false;
            Action arrangeGuide = delegate
            {
                if (arrangingGuide) return;
                arrangingGuide = true;
                try
                {
                    int contentWidth = Math.Max(1, guide.ClientSize.Width - Dp(40));
                    // The button needs its text width plus 52 dp, at least 150 dp, capped at the
                    // content width. It sits beside the text only if at least 270 dp remain for
                    // the text.
                    int buttonWidth = Math.Min(contentWidth, Math.Max(Dp(150),
                        TextRenderer.MeasureText(guideButton.Text, guideButton.Font).Width + Dp(52)));
                    bool beside = contentWidth - buttonWidth >= Dp(270);
                    FitCopy(guideTitle, Dp(20), Dp(20), beside ? contentWidth - buttonWidth - Dp(20) : contentWidth);
                    FitCopy(guideDetail, Dp(20), guideTitle.Bottom + Dp(6), beside ? contentWidth - buttonWidth - Dp(20) : contentWidth);
                    guideButton.SetBounds(beside ? guide.Width - Dp(20) - buttonWidth : Dp(20),
                        beside ? Dp(20) : guideDetail.Bottom + Dp(12), buttonWidth,
                        Math.Max(Dp(38), guideButton.Font.Height + Dp(18)));
                    guide.Height = Math.Max(guideDetail.Bottom, guideButton.Bottom) + Dp(20);
                }
                finally
                {
                    arrangingGuide = false;
                }
            };
            guide.Resize += delegate { arrangeGuide(); };
            guide.Layout += delegate { arrangeGuide(); };
            guideButton.FontChanged += delegate { arrangeGuide(); };

            RoundedPanel list = new RoundedPanel { Radius = Dp(9), BorderColor = Border, BorderWidth = 1, BackColor = Surface };
            foreach (SurfaceDefinition definition in SurfaceDefinitions)
                list.Controls.Add(SurfaceRow(definition));
            bool arrangingRows = false;
            Action arrangeRows = delegate
            {
                if (arrangingRows) return;
                arrangingRows = true;
                try
                {
                    int top = 0;
                    // Rows are stacked in Controls order, which is the order of
                    // SurfaceDefinitions.
                    foreach (Control row in list.Controls)
                    {
                        // Setting the width lets each row's own arrangement update its height
                        // before that height is added to top.
                        row.Width = list.ClientSize.Width;
                        row.Top = top;
                        top += row.Height;
                    }
                    list.Height = top;
                }
                finally
                {
                    arrangingRows = false;
                }
            };
            list.Resize += delegate { arrangeRows(); };
            list.Layout += delegate { arrangeRows(); };
            Page("store", "体验工坊", "官方桌面应用可以显示和购买。", guide, list);
        }

        /// <summary>
        /// Builds an install row with a coloured mark, a title, a description and one button. The
        /// button's label depends on whether the item is installed or web-only.
        /// </summary>
        private Panel InstallRow(string name, string detail, string action, bool webOnly, bool installed)
        {
            Panel row = new Panel { BackColor = Color.Transparent };
            RoundedPanel mark = new RoundedPanel { Radius = Dp(12), BackColor = AccentStrong };
            Label title = MakeLabel(name, 10f, FontStyle.Bold, MainText);
            Label description = MakeLabel(detail, 8.75f, FontStyle.Regular, Muted);
            Button button = null;
            // Declared first so the completion callbacks can relabel and disable this same button.
            button = PillButton(installed ? "已安装" : (webOnly ? "打开" : "安装"), delegate
            {
                if (installed) return;
                // This action key installs from a fixed script address instead of using action as
                // the source.
                if (string.Equals(action, "claude-code", StringComparison.OrdinalIgnoreCase))
                {
                    AIInstallationManager.Install(this, name, "https://app-downloads.example/downloads/claude-code-install.ps1", () =>
                    {
                        button.Text = Localizer.T("已安装");
                        button.Enabled = false;
                    });
                    return;
                }
                // For web-only entries the action string is opened externally. Other entries pass
                // it to AIInstallationManager.Install.
                if (webOnly)
                {
                    OpenExternal(action);
                    return;
                }
                AIInstallationManager.Install(this, name, action, () =>
                {
                    button.Text = Localizer.T("已安装");
                    button.Enabled = false;
                });
            });
            // An already-installed row starts disabled, in addition to the early return in the
            // click handler.
            button.Enabled = !installed;
            row.Controls.Add(mark);
            row.Controls.Add(title);
            row.Controls.Add(description);
            row.Controls.Add(button);
            bool arranging = false;
            Action arrangeRow = delegate
            {
                if (arranging) return;
                arranging = true;
                try
                {
                    int available = Math.Max(1, row.ClientSize.Width - Dp(36));
                    int buttonWidth = Math.Min(available, Math.Max(Dp(128),
                        TextRenderer.MeasureText(button.Text, button.Font).Width + Dp(52)));
                    // The button sits beside the text only if at least 300 dp of the available
                    // width remain.
                    bool beside = available - buttonWidth >= Dp(300);
                    mark.SetBounds(Dp(16), Dp(16), Dp(46), Dp(46));
                    // Text starts at 78 dp (a 16 dp inset, the 46 dp mark and a 16 dp gap). Its
                    // width also leaves room for the button and an 18 dp gap when they share a
                    // line.
                    int textWidth = Math.Max(1, row.Width - Dp(96) - (beside ? buttonWidth + Dp(18) : 0));
                    FitCopy(title, Dp(78), Dp(16), textWidth);
                    FitCopy(description, Dp(78), title.Bottom + Dp(6), textWidth);
                    button.SetBounds(row.Width - Dp(18) - buttonWidth,
                        beside ? Dp(19) : Math.Max(mark.Bottom, description.Bottom) + Dp(12),
                        buttonWidth, Math.Max(Dp(38), button.Font.Height + Dp(18)));
                    row.Height = Math.Max(Math.Max(mark.Bottom, description.Bottom), button.Bottom) + Dp(16);
                }
                finally
                {
                    arranging = false;
                }
            };
            row.Resize += delegate { arrangeRow(); };
            row.Layout += delegate { arrangeRow(); };
            // After an install the label changes, so the button width is re-measured from the new
            // text.
            button.TextChanged += delegate { arrangeRow(); };
            return row;
        }
    }
}
