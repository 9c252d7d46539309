/*
 * Builds the control panel's widgets and keeps them in step with the core service. Factory helpers
 * create pages, labels, metric tiles, command buttons, setting rows and integration rows, and
 * record some of them in keyed dictionaries (pages, surfaceToggles, integrationStatusLabels) that
 * RefreshFromCore and ShowPage look up later. RefreshFromCore takes a dashboard snapshot from core
 * and writes it into those controls. It raises the shared updating flag while it sets toggles and
 * pickers, so the integration toggle handler returns without calling core. User actions such as
 * toggling a surface, choosing a style or clearing events call core first and then refresh or
 * restyle the affected controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed partial class SpareControlPanel : Form
    {
        /// <summary>
        /// Cancelling the save dialog does nothing. Otherwise core writes the CSV, and its boolean
        /// result picks both the message and the icon. The using block disposes the dialog
        /// whichever way it closes.
        /// </summary>
        private void ExportEvents()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = Localizer.T("导出 Spare 事件账本");
                dialog.Filter = Localizer.T("CSV 文件 (*.csv)|*.csv");
                // The default name uses local time to the minute: eight date digits, a hyphen,
                // then four time digits.
                dialog.FileName = "spare-events-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    var ok = core.ExportEventsToCsv(dialog.FileName);
                    MessageBox.Show(this, Localizer.T(ok ? "已导出本地事件账本。" : "导出失败，请选择可写入的位置。"), "Spare", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Nothing is cleared unless the user answers Yes. After clearing, the refresh redraws
        /// counters and history from the now empty ledger.
        /// </summary>
        private void ClearEvents()
        {
            if (MessageBox.Show(this, Localizer.T("这只会清除本机的测试和展示记录，不影响浏览器扩展或服务端结算。"), Localizer.T("清空本地记录"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                core.ClearEvents();
                RefreshFromCore();
            }
        }

        private void OpenDataFolder()
        {
            try
            {
                // The data folder path is passed to explorer as its argument. Any exception thrown
                // while starting the process becomes a warning box instead of escaping the UI
                // handler.
                Process.Start("explorer.exe", core.GetDataFolder());
            }
            catch
            {
                MessageBox.Show(this, Localizer.T("无法打开本地数据目录。"), "Spare", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SetExperienceHint(string message)
        {
            if (experienceHint != null) experienceHint.Text = Localizer.T(message ?? "");
        }
        /// <summary>
        /// A non-empty message sets diagnosticHintSet, which stops RefreshFromCore from overwriting
        /// the hint. Passing null or an empty string clears the flag and hands the hint back to the
        /// refresh.
        /// </summary>
        private void SetDiagnosticHint(string message)
        {
            diagnosticHintSet = !string.IsNullOrEmpty(message);
            if (diagnosticHint != null) diagnosticHint.Text = Localizer.T(message ?? "");
        }

        /// <summary>
        /// Creates a hidden, scrolling page holding a fixed 840-pixel inner panel and stores it in
        /// pages under key, replacing any page already stored under that key. The returned
        /// PageLayout stacks content into the inner panel.
        /// </summary>
        private PageLayout NewPage(string key, string title, string subtitle)
        {
            var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Canvas, Visible = false, Padding = new Padding(0) };
            var inner = new Panel { Width = 840, Height = 0, BackColor = Canvas };
            page.Controls.Add(inner);
            // Centres the inner panel but keeps it at least 28 pixels from the left edge. For
            // example, a client width of 1000 gives (1000 - 840) / 2 = 80, while 800 gives -20 and
            // is clamped to 28.
            page.Resize += (_, __) => inner.Left = Math.Max(28, (page.ClientSize.Width - inner.Width) / 2);
            contentHost.Controls.Add(page);
            pages[key] = page;
            PageLayout layout = new PageLayout(page, inner);
            // The overview page, and any page without a subtitle, gets no heading block and starts
            // with an empty inner panel.
            if (key == "overview" || string.IsNullOrEmpty(subtitle))
            {
                inner.Height = 0;
                inner.Tag = key;
                return layout;
            }

            var header = new Panel { BackColor = Canvas, Name = "pageHeader" };
            var heading = MakeLabel(title, 21f, FontStyle.Bold, MainText);
            heading.Name = "pageHeading";
            heading.Dock = DockStyle.Top;
            var description = MakeLabel(subtitle, 9.3f, FontStyle.Regular, Muted);
            description.Name = "pageDescription";
            description.AutoSize = false;
            description.Dock = DockStyle.Fill;
            description.Padding = new Padding(0, 6, 0, 0);
            // The description is added before the heading on purpose. Docking runs from the end of
            // the control collection, so the heading claims the top band first and the Fill
            // description takes what is left.
            header.Controls.Add(description);
            header.Controls.Add(heading);
            layout.Add(header, 88, 0);
            // Caps both labels at the header's current width (at least 1) so long text wraps. The
            // gap between them is Dp(14) at 520 pixels or wider and Dp(8) below that. It reruns on
            // resize and on description text or font changes, and once at the end to set the first
            // layout.
            void LayoutHeader()
            {
                heading.MaximumSize = new Size(Math.Max(1, header.ClientSize.Width), 0); description.MaximumSize = new Size(Math.Max(1, header.ClientSize.Width), 0);
                int spacing = header.ClientSize.Width >= 520 ? Dp(14) : Dp(8);
                heading.Margin = new Padding(0, 0, 0, spacing);
                description.Margin = new Padding(0, spacing, 0, 0);
            }
            header.SizeChanged += (_, __) => LayoutHeader();
            description.TextChanged += (_, __) => LayoutHeader();
            description.FontChanged += (_, __) => LayoutHeader();
            LayoutHeader();
            return layout;
        }

        /// <summary>
        /// The width has a floor of 96, so a request of 80 still gives 96. The first child, which
        /// is the host panel MakeMetric builds, is stretched to match so its labels are not
        /// clipped.
        /// </summary>
        private static void LayoutMetric(Label metric, int left, int width)
        {
            metric.Left = left;
            metric.Width = Math.Max(96, width);
            if (metric.Controls.Count > 0) metric.Controls[0].Width = metric.Width;
        }

        /// <summary>
        /// Puts a diagnostic heading and its value on the same left edge.
        /// </summary>
        private static void LayoutDiagnosticColumn(Label heading, Label value, int left)
        {
            heading.Left = left;
            value.Left = left;
        }

        /// <summary>
        /// Builds one rounded row per surface: name, detail, a status line, an on/off toggle and an
        /// action button. The status label and the toggle are registered under the surface id, so
        /// RefreshFromCore can update them later.
        /// </summary>
        private Control BuildIntegrationRow(SurfaceDefinition definition)
        {
            var row = new RoundedPanel { Height = 98, BackColor = Surface, Radius = 16, BorderColor = Border, BorderWidth = 0.6f };
            // The brand image is added to the row, but ArrangeRow does not position it.
            var brand = WorkspaceBrandImages.Create(definition.Id); row.Controls.Add(brand);
            var name = MakeLabel(definition.Name, 10.5f, FontStyle.Bold, MainText); name.Location = new Point(18, 12); row.Controls.Add(name);
            var detail = MakeLabel(definition.Detail, 9f, FontStyle.Regular, Muted); detail.AutoSize = false; detail.AutoEllipsis = true; detail.SetBounds(18, 34, 280, 22); row.Controls.Add(detail);
            var status = MakeLabel("待检测 · 请打开 AI 客户端", 9f, FontStyle.Regular, Muted); status.AutoSize = false; status.AutoEllipsis = true; status.SetBounds(18, 61, 280, 22); row.Controls.Add(status);
            integrationStatusLabels[definition.Id] = status;
            var toggle = new ToggleSwitch { AccessibleName = Localizer.T(definition.Name), AccessibleDescription = Localizer.T("等待状态识别"), AccessibleRole = AccessibleRole.CheckButton, Size = new Size(50, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Switching an integration on also requests a setup install. Switching it off only
            // updates the core setting. A refresh setting the toggle from core changes nothing.
            toggle.CheckedChanged += (_, __) => { if (updating) return; core.SetSurfaceEnabled(definition.Id, toggle.Checked); if (toggle.Checked) SmartSetupCoordinator.RequestInstall("desktop-toggle", false); RefreshFromCore(); };
            row.Controls.Add(toggle);
            // ArrangeRow places the toggle across only; it sits in the middle of the row's height.
            toggle.Top = (row.Height - toggle.Height) / 2;
            // Browser and codex rows get a configure-extension button. Only the browser rows use
            // the settings icon.
            bool browser = definition.Id == "chrome" || definition.Id == "edge";
            bool codex = definition.Id == "codex-desktop";
            var action = FlatCommand(browser || codex ? "配置扩展" : "打开", browser ? SpareMorphIconKind.Settings : SpareMorphIconKind.Browser, Palette.Surface, MainText);
            action.Size = new Size(116, 32); action.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            action.Click += (_, __) => OpenIntegrationAction(definition);
            row.Controls.Add(action);
            bool arranging = false;
            // The arranging flag blocks reentry while a layout pass is already running. For
            // browser or codex rows, the button sits 128 pixels left of the toggle. Other rows put
            // it 20 pixels from the right edge. A 700-wide browser row gives toggle 630, trailing
            // 502, button left 386 and text width 350. When trailing - 36 falls below Dp(152), the
            // button drops under the text at Dp(80), and the text takes that narrower width.
            void ArrangeRow() { if (!arranging) { arranging = true; name.Left = detail.Left = status.Left = 18; toggle.Left = Math.Max(18, row.ClientSize.Width - toggle.Width - 20); int trailing = browser ? toggle.Left - 128 : codex ? toggle.Left - 128 : row.ClientSize.Width - action.Width - 20; int availableText = trailing - 36; bool vertical = availableText < Dp(152); int textTop = vertical && availableText >= Dp(86) ? Dp(8) : Dp(14); if (vertical) action.Location = new Point(18, Dp(80)); else action.Location = new Point(Math.Max(18, trailing - action.Width), (row.Height - action.Height) / 2); int textWidth = vertical ? availableText : action.Left - 36; FitCopy(name, 18, textTop, textWidth); FitCopy(detail, 18, textTop + Dp(22), textWidth); FitCopy(status, 18, textTop + Dp(44), textWidth); arranging = false; } }
            row.Resize += (_, __) => ArrangeRow();
            // Text or font changes on any of the three labels rerun the layout, because FitCopy
            // heights depend on both.
            foreach (Label copy in new[] { name, detail, status }) { copy.TextChanged += (_, __) => ArrangeRow(); copy.FontChanged += (_, __) => ArrangeRow(); }
            ArrangeRow();
            surfaceToggles[definition.Id] = toggle;
            return row;
        }

        /// <summary>
        /// Adds a wrapping row of buttons, one for each fixed pair of display name and web address.
        /// Each button opens its address through OpenExternal.
        /// </summary>
        private void AddAIWebShortcuts(PageLayout page)
        {
            var flow = new FlowLayoutPanel { BackColor = Canvas, WrapContents = true, AutoScroll = true, Padding = new Padding(0, 4, 0, 4) };
            // Each tuple holds a display name, passed through Localizer, and the address that
            // name's button opens.
            var apps = new[] { ("DeepSeek", "https://chat.deepseek.com/"), ("豆包", "https://www.doubao.com/"), ("Kimi", "https://www.kimi.com/"), ("千问", "https://www.qianwen.com/") };
            foreach (var app in apps)
            {
                var button = FlatCommand(Localizer.T(app.Item1) + " · " + Localizer.T("网页版"), SpareMorphIconKind.Browser, Palette.Surface, MainText);
                button.Size = new Size(148, 36); button.Margin = new Padding(0, 0, 8, 8);
                button.Click += (_, __) => OpenExternal(app.Item2);
                flow.Controls.Add(button);
            }
            page.Add(flow, 98, 10);
        }

        /// <summary>
        /// The style key is kept in Tag and read back when the button is clicked. A click stores
        /// the style through core (skipped when core is null), repaints the preview in that style
        /// and re-highlights the buttons. The 46-pixel left padding leaves room for the icon before
        /// the two-line text.
        /// </summary>
        private Button StyleChoiceButton(string key, string title, string detail)
        {
            var choice = new MorphIconButton { IconKind = StyleIconKind(key), IconSize = 17, IconGap = 8, CornerRadius = 11 };
            choice.Tag = key;
            choice.Text = Localizer.T(title) + Environment.NewLine + Localizer.T(detail);
            choice.FlatStyle = FlatStyle.Flat;
            choice.TextAlign = ContentAlignment.MiddleLeft;
            choice.Font = WorkspaceFont(10.5f);
            choice.Padding = new Padding(46, 0, 12, 0);
            choice.ForeColor = MainText;
            choice.BackColor = Surface;
            choice.Height = 58;
            choice.AutoEllipsis = true;
            choice.UseCompatibleTextRendering = false;
            choice.Cursor = Cursors.Hand;
            choice.TabStop = true;
            choice.FlatAppearance.BorderSize = 0;
            choice.FlatAppearance.MouseOverBackColor = PaleBlue;
            choice.FlatAppearance.MouseDownBackColor = PaleBlue;
            choice.Click += (_, __) => { var style = Convert.ToString(choice.Tag); core?.SetAdStyle(style); preview.StyleKey = style; preview.Invalidate(); UpdateStyleSelection(style); };
            return choice;
        }

        /// <summary>
        /// Any key not listed, including null, falls back to the preview icon.
        /// </summary>
        private static SpareMorphIconKind StyleIconKind(string key)
        {
            switch (key)
            {
                case "notification": return SpareMorphIconKind.Diagnose;
                case "menuBar": return SpareMorphIconKind.Home;
                case "inline": return SpareMorphIconKind.Connect;
                case "browser": return SpareMorphIconKind.Browser;
                default: return SpareMorphIconKind.Preview;
            }
        }

        /// <summary>
        /// Builds a 58-high settings row with a title, a detail line and a trailing control pinned
        /// to the right. Only rows below the first (top &gt; 0) get a one-pixel divider at their
        /// top edge.
        /// </summary>
        private Control BuildSettingRow(string title, string detail, Control trailing, int top)
        {
            var row = new Panel { Height = 58, Width = 840, BackColor = Surface, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            row.Location = new Point(0, top);
            if (top > 0)
            {
                var divider = new Panel { BackColor = Border, Height = 1, Dock = DockStyle.Top };
                row.Controls.Add(divider);
            }
            var titleLabel = MakeLabel(title, 10f, FontStyle.Bold, MainText);
            titleLabel.Location = new Point(18, 11);
            row.Controls.Add(titleLabel);
            var detailLabel = MakeLabel(detail, 8.5f, FontStyle.Regular, Muted);
            detailLabel.Location = new Point(18, 32);
            row.Controls.Add(detailLabel);
            trailing.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The starting x of 782 matches the resize rule for a 40-wide control in an 840-wide
            // row: 840 - 40 - 18 = 782.
            trailing.Location = new Point(782, 15);
            row.Controls.Add(trailing);
            row.Resize += (_, __) => { trailing.Left = row.ClientSize.Width - trailing.Width - 18; };
            return row;
        }

        /// <summary>
        /// Tiles are 278 wide and laid out index * 300 apart, leaving a 22-pixel gap; index 2
        /// starts at x 600. The click action is wired to the tile and to every child it holds at
        /// that moment, so clicking the icon or the text runs it too.
        /// </summary>
        private RoundedPanel BuildQuickTile(SpareMorphIconKind kind, string title, string detail, int index, EventHandler action)
        {
            var tile = new RoundedPanel { BackColor = Surface, Radius = 16, Cursor = Cursors.Hand };
            tile.Size = new Size(278, 110);
            tile.Location = new Point(index * 300, 0);
            var icon = new MorphIconButton { IconKind = kind, IconPlacement = SpareMorphIconPlacement.Center, IconSize = 21 }; icon.Text = ""; icon.ForeColor = Accent; icon.BackColor = Surface; icon.FlatStyle = FlatStyle.Flat; icon.FlatAppearance.BorderSize = 0; icon.TabStop = false; icon.Cursor = Cursors.Hand; icon.Size = new Size(34, 30); icon.Location=new Point(10, 10); tile.Controls.Add(icon);
            var heading = MakeLabel(title, 10f, FontStyle.Bold, MainText); heading.AutoSize = false; heading.Size = new Size(240, 22); heading.Location = new Point(18, 52); tile.Controls.Add(heading);
            var copy = MakeLabel(detail, 8.5f, FontStyle.Regular, Muted); copy.AutoSize = false; copy.Size = new Size(240, 22); copy.Location = new Point(18, 75); tile.Controls.Add(copy);
            // Keeps both labels 36 pixels narrower than the tile, but never below 120. A 278-wide
            // tile gives 242.
            tile.Resize += (_, __) => { heading.Width = Math.Max(120, tile.ClientSize.Width - 36); copy.Width = Math.Max(120, tile.ClientSize.Width - 36); };
            tile.Click += action;
            foreach (Control child in tile.Controls) child.Click += action;
            return tile;
        }

        private Label MakeMetric(string value, string caption) { return MakeMetric(value, caption, MainText, Muted); }
        /// <summary>
        /// Returns a transparent proxy label that holds a host panel. The host's first child is the
        /// value label and its second is the caption. SetMetric depends on this order. Screen
        /// readers get the caption as the name and the value as the description.
        /// </summary>
        private Label MakeMetric(string value, string caption, Color valueColor, Color captionColor)
        {
            var host = new Panel { Size = new Size(122, 78), BackColor = Color.Transparent };
            var valueLabel = MakeLabel(value, 20f, FontStyle.Bold, valueColor); valueLabel.Name = "value"; valueLabel.Location = new Point(0, 0); host.Controls.Add(valueLabel);
            var captionLabel = MakeLabel(caption, 8.5f, FontStyle.Regular, captionColor); captionLabel.Location = new Point(1, 34); host.Controls.Add(captionLabel);
            var proxy = new Label { AutoSize = false, Size = host.Size, BackColor = Color.Transparent, Tag = host };
            proxy.AccessibleRole = AccessibleRole.StaticText;
            proxy.AccessibleName = Localizer.T(caption);
            proxy.AccessibleDescription = Localizer.T(value);
            proxy.Controls.Add(host);
            host.Location = Point.Empty;
            return proxy;
        }

        /// <summary>
        /// Follows proxy, then host, then value label through the first child at each level. It
        /// returns silently if any step is missing or has the wrong type. The value text is set as
        /// given, without passing through Localizer.
        /// </summary>
        private static void SetMetric(Label proxy, string value, Color color)
        {
            if (proxy == null || proxy.Controls.Count == 0) return;
            var host = proxy.Controls[0] as Panel;
            if (host == null || host.Controls.Count == 0) return;
            var valueLabel = host.Controls[0] as Label;
            if (valueLabel != null)
            {
                valueLabel.Text = value;
                valueLabel.ForeColor = color;
                proxy.AccessibleDescription = value;
            }
        }

        /// <summary>
        /// Every label made here runs its text through Localizer.T, so callers pass the
        /// untranslated source string. The font is chosen from the display culture.
        /// </summary>
        private static Label MakeLabel(string text, float size, FontStyle style, Color color)
        {
            return new WorkspaceLabel { Text = Localizer.T(text), ForeColor = color, Font = WorkspaceFont(size, style), AutoSize = true, BackColor = Color.Transparent };
        }
        private static Font WorkspaceFont(float size, FontStyle style = FontStyle.Regular)
        { return WorkspaceFonts.Create(size, style, Localizer.DisplayCulture.Name); }

        /// <summary>
        /// Unlike MakeLabel, this makes a plain Label with no background setting.
        /// </summary>
        private Label MakeValueLabel(string value)
        {
            return new Label { Text = Localizer.T(value), ForeColor = Muted, Font = WorkspaceFont(9f, FontStyle.Regular), AutoSize = true };
        }

        /// <summary>
        /// The 31-pixel left padding reserves space for the 16-pixel icon plus its gap. The 122x38
        /// size is a default that callers often override.
        /// </summary>
        private Button FlatCommand(string text, SpareMorphIconKind kind, Color backColor, Color foreColor)
        {
            return new MorphIconButton { IconKind = kind, IconSize = 16, IconGap = 7, CornerRadius = 11, Text = Localizer.T(text), FlatStyle = FlatStyle.Flat, BackColor = backColor, ForeColor = foreColor, Font = WorkspaceFont(9.5f), Padding=new Padding(31,0,7,0), Size = new Size(122, 38), AutoEllipsis=true, UseCompatibleTextRendering=false, Cursor = Cursors.Hand, TabStop=true, FlatAppearance = { BorderSize = 0, MouseOverBackColor = NavigationHover, MouseDownBackColor = PaleBlue } };
        }

        /// <summary>
        /// Fixes the width and sizes the height to the wrapped text, with a floor of one font line
        /// plus 2 pixels. For example, a 17-pixel font that wraps to 34 pixels gives a height of
        /// 36.
        /// </summary>
        private static void FitCopy(Label label,int left,int top,int width)
        {
            label.AutoSize=false; width=Math.Max(1,width);
            int h=Math.Max(label.Font.Height,label.GetPreferredSize(new Size(width,0)).Height);
            label.SetBounds(left,top,width,h+2);
        }

        /// <summary>
        /// Every control gets a right margin of Dp(12) and a bottom margin of Dp(10). Buttons
        /// switch to grow-and-shrink auto-sizing with a minimum of Dp(122) by Dp(38), so short
        /// labels stay full-size and long ones widen.
        /// </summary>
        private FlowLayoutPanel CreateCommandFlow(params Control[] controls)
        {
            var flow = new FlowLayoutPanel { BackColor = Color.Transparent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty };
            foreach (var control in controls)
            {
                control.Margin = new Padding(0, 0, Dp(12), Dp(10));
                if (control is Button button) { button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink; button.MinimumSize = new Size(Dp(122), Dp(38)); }
                flow.Controls.Add(control);
            }
            return flow;
        }

        /// <summary>
        /// Pins the flow to exactly width. It also caps each child at width minus its horizontal
        /// margin, so no button can grow past the row; a width of 300 with a 12-pixel right margin
        /// caps a child at 288. PerformLayout makes the rewrap happen at once.
        /// </summary>
        private static void FitCommands(FlowLayoutPanel flow, int left, int top, int width)
        {
            width = Math.Max(1, width);
            flow.MaximumSize = new Size(width, 0);
            flow.MinimumSize = new Size(width, 0);
            foreach (Control control in flow.Controls) control.MaximumSize = new Size(Math.Max(1, width - control.Margin.Horizontal), 0);
            flow.Location = new Point(left, top);
            flow.Width = width;
            flow.PerformLayout();
        }

        /// <summary>
        /// The amount is clamped to the range 0 to 1, and each channel is interpolated and
        /// truncated. For example, red 0 to 200 at 0.25 gives 50. The result is always opaque,
        /// because the alpha channel is dropped.
        /// </summary>
        private static Color Blend(Color source, Color target, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb((int)(source.R + (target.R - source.R) * amount), (int)(source.G + (target.G - source.G) * amount), (int)(source.B + (target.B - source.B) * amount));
        }

        /// <summary>
        /// Shows only the page whose key matches, ignoring case. It then highlights the navigation
        /// button that NavigationForPage maps this page to, and brings the page to the front with
        /// an immediate layout pass.
        /// </summary>
        private void ShowPage(string page)
        {
            activePage = page;
            Text = "Spare — " + Localizer.T(WorkspacePageTitle(page));
            var activeNavigation = NavigationForPage(page);
            foreach (var item in pages) item.Value.Visible = string.Equals(item.Key, page, StringComparison.OrdinalIgnoreCase);
            foreach (var item in navButtons)
            {
                var active = string.Equals(item.Key, activeNavigation, StringComparison.OrdinalIgnoreCase);
                item.Value.BackColor = active ? PaleBlue : NavigationSurface;
                item.Value.ForeColor = active ? AccentStrong : MainText;
                item.Value.FlatAppearance.BorderColor = Border;
                var icon = item.Value as MorphIconButton; if (icon != null) icon.PersistentActive = active;
                item.Value.AccessibleDescription = Localizer.T(active ? "当前页面" : "打开") + " " + item.Value.AccessibleName;
                item.Value.Invalidate();
            }
            Panel currentPage;
            if (pages.TryGetValue(page, out currentPage))
            {
                currentPage.BringToFront();
                currentPage.PerformLayout();
            }
        }

        /// <summary>
        /// Installer and integrations both fall under the AI-center tab. Any other key, activity
        /// included, highlights settings.
        /// </summary>
        private static string NavigationForPage(string page)
        {
            if (string.Equals(page, "overview", StringComparison.OrdinalIgnoreCase)) return "overview";
            if (string.Equals(page, "earnings", StringComparison.OrdinalIgnoreCase)) return "earnings";
            if (string.Equals(page, "account", StringComparison.OrdinalIgnoreCase)) return "account";
            if (string.Equals(page, "installer", StringComparison.OrdinalIgnoreCase)) return "ai-center";
            if (string.Equals(page, "integrations", StringComparison.OrdinalIgnoreCase)) return "ai-center";
            return "settings";
        }

        /// <summary>
        /// Slides the page's first child in from 18 pixels to the right over 11 ticks of 15 ms,
        /// with a cubic ease-out. On tick 1, progress 1/11 eases to about 0.249, so the offset is
        /// 18 - 4.5, which rounds to 14. It is skipped when menu animation is off, in high
        /// contrast, or when the page is empty. The timer disposes itself on the final frame.
        /// </summary>
        private static void AnimatePageEntrance(Panel page)
        {
            if (!SystemInformation.IsMenuAnimationEnabled || SystemInformation.HighContrast || page.Controls.Count == 0) return;
            var inner = page.Controls[0];
            int targetLeft = inner.Left;
            int startLeft = targetLeft + 18;
            inner.Left = startLeft;
            int frame = 0;
            var timer = new Timer { Interval = 15 };
            timer.Tick += (_, __) =>
            {
                frame++;
                float progress = Math.Min(1f, frame / 11f);
                float eased = 1f - (float)Math.Pow(1f - progress, 3d);
                inner.Left = (int)Math.Round(startLeft + (targetLeft - startLeft) * eased);
                if (progress >= 1f) { inner.Left = targetLeft; timer.Stop(); timer.Dispose(); }
            };
            timer.Start();
        }

        /// <summary>
        /// The theme is refreshed first, even when the snapshot turns out to be null; in that case
        /// nothing else is updated.
        /// </summary>
        private void RefreshFromCore()
        {
            RefreshWorkspaceTheme();
            var snapshot = core.GetDashboardSnapshot();
            if (snapshot == null) return;
            RefreshWorkspaceApps(snapshot);
            // Everything up to updating = false sets control state from core. The flag keeps the
            // integration toggle handler from writing those values back.
            updating = true;
            RefreshMacSettings(core.GetPreferences());
            serviceToggle.Checked = snapshot.Enabled;
            foreach (var definition in SurfaceDefinitions)
            {
                // Chrome and Edge take their status text from the setup manager's extension check.
                // Every other surface uses core's detection status.
                ToggleSwitch toggle; if (surfaceToggles.TryGetValue(definition.Id, out toggle)) { toggle.Checked = core.IsSurfaceEnabled(definition.Id); Label status; if (integrationStatusLabels.TryGetValue(definition.Id, out status)) status.Text = Localizer.T(definition.Id == "chrome" || definition.Id == "edge" ? SpareSetupManager.BrowserExtensionStatus(definition.Id) : core.GetDetectionStatus(definition.Id)); }
            }
            int frequencyIndex = IndexFromFrequency(snapshot.Frequency);
            // The index is assigned only when it differs, so an unchanged picker raises no
            // selection event.
            if (frequencyPicker != null && frequencyPicker.SelectedIndex != frequencyIndex) frequencyPicker.SelectedIndex = frequencyIndex;
            int source = IndexFromSource(snapshot.AdSource);
            if (adSourcePicker != null && adSourcePicker.SelectedIndex != source) adSourcePicker.SelectedIndex = source;
            int language = LanguageIndex(core.GetLanguage());
            if (languagePicker != null && languagePicker.SelectedIndex != language) languagePicker.SelectedIndex = language;
            updating = false;
            // A battery pause overrides the enabled state in the headline.
            if (heroStatus != null) heroStatus.Text = Localizer.T(snapshot.PausedOnBattery ? "使用电池时暂停" : snapshot.Enabled ? "Spare 已开启" : "Spare 已暂停");
            // The setup warning appears only when the service is on and Chrome or Edge is enabled
            // but still needs setup. The warning is drawn in the strong accent colour instead of
            // muted text.
            if (heroServiceCopy != null) { bool needsSetup = snapshot.Enabled && new[] { "chrome", "edge" }.Any(id => core.IsSurfaceEnabled(id) && SpareSetupManager.BrowserNeedsSetup(id)); heroServiceCopy.Text = Localizer.T(snapshot.PausedOnBattery ? "接通电源后自动恢复。" : needsSetup ? "浏览器扩展尚未配置。点击“管理 AI”添加。" : snapshot.Enabled ? "AI 生成时自动工作" : "打开开关即可继续。"); heroServiceCopy.ForeColor = needsSetup ? AccentStrong : Muted; }
            // The waiting metric is binary: 1 when the snapshot is active, otherwise 0.
            if (heroWaiting != null) SetMetric(heroWaiting, snapshot.Active ? "1" : "0", MainText);
            if (heroIntegrations != null) SetMetric(heroIntegrations, CountEnabledSurfaces().ToString(), MainText);
            if (earningsToday != null) SetMetric(earningsToday, snapshot.TodayQualifiedViews.ToString(), MainText);
            if (statusLabel != null) statusLabel.Text = "● " + Localizer.T(snapshot.Enabled ? "已开启" : "已暂停");
            if (earningsQualified != null) SetMetric(earningsQualified, snapshot.QualifiedViews.ToString(), MainText);
            if (earningsDuration != null) SetMetric(earningsDuration, FormatDuration(snapshot.TotalVisibleMilliseconds), MainText);
            if (heroPlatform != null) SetMetric(heroPlatform, snapshot.Active ? snapshot.ActivePlatform : Localizer.T("待识别"), MainText);
            UpdateRelativeMarket(account.State);
            if (diagnosticSurface != null) diagnosticSurface.Text = string.IsNullOrEmpty(snapshot.SnapshotPlatform) ? Localizer.T("未检测到支持的 AI 窗口") : snapshot.SnapshotPlatform;
            if (diagnosticScore != null) diagnosticScore.Text = snapshot.SnapshotScore + " / 9";
            if (diagnosticEvents != null) diagnosticEvents.Text = snapshot.LastEventId.ToString();
            // The refresh keeps the hint current until a message is set through SetDiagnosticHint,
            // which the periodic refresh does not overwrite.
            if (diagnosticHint != null && !diagnosticHintSet) diagnosticHint.Text = snapshot.Active ? Localizer.T("正在监听 ") + snapshot.ActivePlatform + Localizer.T(" 的等待会话。") : Localizer.T("每秒自动更新，不会读取对话内容。");
            if (accountStatus != null) accountStatus.Text = Localizer.T(core.GetAccountStatus());
            // The connect button is disabled while connected or while a connection is in progress.
            // The disconnect button is shown only when connected.
            if (accountConnectButton != null) { bool connected = core.IsAccountConnected(); bool inProgress = core.IsAccountConnecting(); accountConnectButton.Enabled = !connected && !inProgress; accountConnectButton.Text = Localizer.T(connected ? "已连接" : inProgress ? "正在连接…" : "登录 Spare"); accountDisconnectButton.Visible = connected; }
            // The preview is repainted only when its style key differs from the snapshot's,
            // ignoring case.
            if (preview != null && !string.Equals(preview.StyleKey, snapshot.Style, StringComparison.OrdinalIgnoreCase)) { preview.StyleKey = snapshot.Style; preview.Invalidate(); }
            UpdateStyleSelection(snapshot.Style);
            // The history list is rebuilt only on the activity page, and only when the last event
            // id has changed since it was last drawn.
            if (activePage == "activity" && snapshot.LastEventId != renderedHistoryEventId)
            {
                renderedHistoryEventId = snapshot.LastEventId;
                RenderHistory(snapshot.RecentEvents);
            }
        }

        /// <summary>
        /// Asks core about each defined surface in turn. The count is therefore between zero and
        /// the number of definitions.
        /// </summary>
        private int CountEnabledSurfaces()
        {
            int count = 0;
            foreach (var definition in SurfaceDefinitions) if (core.IsSurfaceEnabled(definition.Id)) count++;
            return count;
        }

        /// <summary>
        /// Highlights the style button whose key matches, ignoring case, and resets all others. An
        /// unknown or null style leaves every button unhighlighted.
        /// </summary>
        private void UpdateStyleSelection(string style) { foreach (var item in styleButtons) { var active = string.Equals(item.Key, style, StringComparison.OrdinalIgnoreCase); item.Value.BackColor = active ? PaleBlue : Surface; item.Value.ForeColor = active ? AccentStrong : MainText; var icon = item.Value as MorphIconButton; if (icon!=null) icon.PersistentActive=active; item.Value.Invalidate(); } }
    }
}
