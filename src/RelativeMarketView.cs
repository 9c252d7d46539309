/*
 * Shows a relative market series as headline figures, status and coverage text, five range buttons
 * and a plot. UpdateMarket stores the account's market snapshot and rebuilds the displayed series
 * only when the snapshot's series object or range key changes; otherwise it just refreshes the
 * text. Choosing a range rebuilds the series and raises RangeChanged with that range's key. A
 * server series is used only when its range key matches the selected button, so until then the
 * plot shows an empty locally built series. RenderText derives labels, colours and accessible
 * descriptions from the series and snapshot, and RefreshTheme reapplies palette colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed class RelativeMarketView : UserControl
    {
        /// <summary>
        /// Last snapshot passed in by UpdateMarket; null until a state with market data arrives.
        /// </summary>
        private MarketHistorySnapshot marketState;
        private RelativeMarketSeries series;
        /// <summary>
        /// Index into intervals, rangeLabels and rangeKeys, which must stay parallel; the default 0
        /// selects the first range at startup.
        /// </summary>
        private int selectedRange;
        /// <summary>
        /// Set while RenderText restyles the buttons so the CheckedChanged handler ignores any
        /// events raised during that pass.
        /// </summary>
        private bool updatingButtons;
        private readonly Label title = new WorkspaceLabel();
        private readonly Label current = new WorkspaceLabel();
        private readonly Label change = new WorkspaceLabel();
        private readonly Label changeCaption = new WorkspaceLabel();
        private readonly Label coverage = new WorkspaceLabel();
        private readonly Label status = new WorkspaceLabel();
        private readonly FlowLayoutPanel ranges = new FlowLayoutPanel();
        private readonly RelativeMarketPlot plot = new RelativeMarketPlot();
        private readonly List<RadioButton> rangeButtons = new List<RadioButton>();
        private readonly TimeSpan[] intervals =
        {
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(5),
            TimeSpan.FromDays(1),
            TimeSpan.FromDays(7),
            TimeSpan.FromDays(30)
        };
        private readonly string[] rangeLabels = { "1 小时", "5 小时", "1 天", "7 天", "30 天" };
        private readonly string[] rangeKeys = { "1h", "5h", "1d", "7d", "30d" };
        /// <summary>
        /// Raised with the selected range key, for example "5h", after the series has been rebuilt.
        /// </summary>
        internal event Action<string> RangeChanged;

        internal RelativeMarketView()
        {
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.Grouping;
            Height = 420;
            title.Font = WorkspaceFonts.Create(13.5f, FontStyle.Bold, Localizer.DisplayCulture.Name);
            current.Font = WorkspaceFonts.Create(33, FontStyle.Regular, Localizer.DisplayCulture.Name);
            change.Font = WorkspaceFonts.Create(16.5f, FontStyle.Bold, Localizer.DisplayCulture.Name);
            coverage.Font = status.Font = WorkspaceFonts.Create(9, FontStyle.Regular, Localizer.DisplayCulture.Name);
            changeCaption.Font = WorkspaceFonts.Create(9, FontStyle.Regular, Localizer.DisplayCulture.Name);
            change.TextAlign = changeCaption.TextAlign = ContentAlignment.MiddleRight;
            foreach (var label in new[] { title, current, change, changeCaption, coverage, status })
            {
                label.BackColor = Color.Transparent;
                label.AutoSize = false;
                Controls.Add(label);
            }
            ranges.WrapContents = false;
            ranges.FlowDirection = FlowDirection.LeftToRight;
            ranges.Padding = Padding.Empty;
            for (var index = 0; index < intervals.Length; ++index)
            {
                // Copies the loop index so each handler keeps its own button's position.
                var choice = index;
                // Only the selected button is checked and reachable by Tab, so focus enters the
                // group at the current choice. Checked is set before the handler is attached, so
                // no event fires here.
                var button = new RoundedRangeButton
                {
                    Appearance = Appearance.Button,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = WorkspaceFonts.Create(9, FontStyle.Regular, Localizer.DisplayCulture.Name),
                    AutoSize = false,
                    Checked = index == selectedRange,
                    Margin = Padding.Empty,
                    TabStop = index == selectedRange,
                    Cursor = Cursors.Hand
                };
                button.FlatAppearance.BorderSize = 1;
                button.CheckedChanged += delegate
                {
                    // Unchecking the previous button also raises CheckedChanged; only the newly
                    // checked one acts.
                    if (updatingButtons || !button.Checked) return;
                    selectedRange = choice;
                    foreach (var other in rangeButtons) other.TabStop = other.Checked;
                    RebuildSeries();
                    // The handler list is copied to a local before the null check and call.
                    var changed = RangeChanged;
                    if (changed != null) changed(rangeKeys[selectedRange]);
                };
                rangeButtons.Add(button);
                ranges.Controls.Add(button);
            }
            Controls.Add(ranges);
            Controls.Add(plot);
            RefreshTheme();
            RenderText();
        }

        /// <summary>
        /// Counts points after thinning, not the raw samples.
        /// </summary>
        internal int PlotPointCount { get { return series == null ? 0 : series.Points.Count; } }

        internal void SelectRangeForVerification(int index)
        {
            if (index < 0 || index >= intervals.Length) throw new ArgumentOutOfRangeException("index");
            // Checking the button runs the same handler as a click; if it is already checked, no
            // event fires.
            rangeButtons[index].Checked = true;
        }

        internal void UpdateMarket(NativeAccountState state)
        {
            var previous = marketState == null ? null : marketState.Series;
            var previousRange = marketState == null ? null : marketState.Range;
            marketState = state == null ? null : state.Market;
            // A new Series reference or range key triggers a rebuild. Otherwise only the text is
            // redrawn, since staleness and connection state can change while the series stays the
            // same.
            if (!ReferenceEquals(previous, marketState == null ? null : marketState.Series) ||
                previousRange != (marketState == null ? null : marketState.Range))
            {
                RebuildSeries();
                return;
            }
            RenderText();
        }

        private void RebuildSeries()
        {
            // A snapshot for another range is ignored and an empty series is built over the
            // selected interval instead, so the plot has no points and the text falls back to
            // placeholders.
            series = marketState != null && marketState.Range == rangeKeys[selectedRange]
                ? marketState.Series
                : null;
            series = series ?? RelativeMarketSeries.Build(Array.Empty<MarketObservation>(),
                intervals[selectedRange], DateTime.UtcNow, 600);
            plot.SetSeries(series);
            RenderText();
        }

        private void RenderText()
        {
            title.Text = Localizer.T("注意力行情");
            AccessibleName = title.Text;
            // A level of 105 renders as "105.0%" in the display culture; a missing level shows a
            // dash.
            current.Text = series == null || series.CurrentLevel == null
                ? "—"
                : series.CurrentLevel.Value.ToString("N1", Localizer.DisplayCulture) + "%";
            current.AccessibleName = Localizer.T("相对行情");
            current.AccessibleDescription = current.Text;
            // Positive changes get an explicit plus sign, so 5 renders as "+5.00%"; negative
            // values carry the minus from formatting.
            change.Text = series == null || series.ChangePercent == null
                ? Localizer.T("等待有效行情记录")
                : (series.ChangePercent.Value > 0 ? "+" : "") +
                  series.ChangePercent.Value.ToString("N2", Localizer.DisplayCulture) + "%";
            changeCaption.Text = Localizer.T("较区间起点");
            // Live means history has arrived, the connection has not failed and the snapshot is
            // not stale now; otherwise figures use the secondary colour.
            var marketLive = marketState != null && marketState.History != null &&
                             !marketState.ConnectionFailed &&
                             !marketState.IsStale(DateTime.UtcNow);
            var palette = WorkspaceAppearance.CurrentPalette;
            current.ForeColor = marketLive ? palette.Text : palette.TextSecondary;
            // Outside High Contrast, gains use the success colour and losses the danger colour,
            // but only while live.
            change.ForeColor = SystemInformation.HighContrast
                ? SystemColors.WindowText
                : !marketLive
                    ? palette.TextSecondary
                    : series != null && series.ChangePercent > 0
                        ? palette.Success
                        : series != null && series.ChangePercent < 0
                            ? palette.Danger
                            : palette.TextSecondary;
            // Formatted with the culture's short date and time pattern and marked UTC.
            var baseline = series == null || series.BaselineTimestampUtc == null
                ? "—"
                : series.BaselineTimestampUtc.Value.ToString("g", Localizer.DisplayCulture) + " UTC";
            coverage.Text = Localizer.T("首个有效记录为 100%") + " · " + baseline + "\n" +
                            Localizer.T("各平台共用服务器行情 · UTC") + " · " +
                            Localizer.T((series == null || series.HasPartialCoverage)
                                ? "仅显示已收到的记录，历史覆盖不完整。"
                                : "历史覆盖完整。");
            // Checks run in order: no snapshot, connection failure, no history yet, stale data, no
            // current level, then the live message.
            status.Text = marketState == null
                ? Localizer.T("正在连接行情")
                : marketState.ConnectionFailed
                    ? Localizer.T("连接中断，正在自动重试。")
                    : marketState.History == null
                        ? Localizer.T("正在连接行情")
                        : marketState.IsStale(DateTime.UtcNow)
                            ? Localizer.T("数据已过期，等待更新。")
                            : series == null || series.CurrentLevel == null
                                ? Localizer.T("暂无有效行情，已有记录会保留。")
                                : Localizer.T("服务端数据 · 约每分钟更新");
            status.ForeColor = marketLive ? palette.TextSecondary : palette.Warning;
            // High Contrast mode overrides palette section colors.
            if (SystemInformation.HighContrast)
            {
                current.ForeColor = status.ForeColor = SystemColors.WindowText;
            }
            AccessibleDescription = current.Text + ". " + change.Text + ". " +
                                    coverage.Text + ". " + status.Text;
            updatingButtons = true;
            for (var index = 0; index < rangeButtons.Count; ++index)
            {
                var button = rangeButtons[index];
                button.Text = Localizer.T(rangeLabels[index]);
                button.AccessibleName = button.Text;
                button.AccessibleDescription = Localizer.T("行情时间范围") + ": " + button.Text;
                // The selected range gets a fixed blue fill with white text, independent of the
                // palette; High Contrast replaces both with system colours.
                button.BackColor = index == selectedRange ? Color.FromArgb(0, 122, 255) : palette.SurfaceMuted;
                button.ForeColor = index == selectedRange ? Color.White : palette.TextSecondary;
                button.FlatAppearance.BorderColor = palette.Rule;
                if (SystemInformation.HighContrast)
                {
                    button.BackColor = SystemColors.Window;
                    button.ForeColor = SystemColors.WindowText;
                }
            }
            updatingButtons = false;
        }

        /// <summary>
        /// Reapplies palette or High Contrast colours to the control and plot, then reruns
        /// RenderText because label colours also come from the palette.
        /// </summary>
        internal void RefreshTheme()
        {
            var palette = WorkspaceAppearance.CurrentPalette;
            BackColor = SystemInformation.HighContrast ? SystemColors.Window : palette.Canvas;
            ranges.BackColor = SystemInformation.HighContrast ? SystemColors.Window : palette.SurfaceMuted;
            ForeColor = title.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : palette.Text;
            coverage.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : palette.TextSecondary;
            plot.BackColor = BackColor;
            plot.ForeColor = ForeColor;
            plot.Invalidate();
            RenderText();
        }

        protected override void OnLayout(LayoutEventArgs args)
        {
            // Scales a 96-DPI design value to this control's DPI; at 144 DPI, Dp(28) is 42 pixels.
            int Dp(int value) { return (int)Math.Round(value * WorkspaceDpi.Of(this) / 96.0); }
            base.OnLayout(args);
            if (plot == null) return;
            title.SetBounds(0, 0, Width, Dp(28));
            current.SetBounds(0, Dp(34), Math.Max(Dp(230), Width / 2), Dp(58));
            change.SetBounds(Width / 2, Dp(38), Width / 2, Dp(32));
            changeCaption.SetBounds(Width / 2, Dp(72), Width / 2, Dp(22));
            status.SetBounds(0, Dp(94), Width, Dp(22));
            ranges.SetBounds(0, Dp(128), Math.Min(Width, Dp(280)), Dp(25));
            // The strip is at most 280 scaled pixels, split into five equal buttons; any remainder
            // from the division stays empty.
            var buttonWidth = ranges.Width / 5;
            foreach (var button in rangeButtons) button.Size = new Size(buttonWidth, Dp(25));
            plot.SetBounds(0, Dp(198), Width, Dp(190));
            coverage.SetBounds(0, Dp(395), Width, Dp(35));
            // The coverage label ends at Dp(395) + Dp(35), so the control grows to at least
            // Dp(430) to keep it in view.
            if (Height < Dp(430)) Height = Dp(430);
        }

        /// <summary>
        /// Disposes fonts created per label in the constructor; status shares the coverage font.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                title.Font.Dispose();
                current.Font.Dispose();
                change.Font.Dispose();
                changeCaption.Font.Dispose();
                coverage.Font.Dispose();
                // Each range button also received its own font in the constructor.
                foreach (var button in rangeButtons) button.Font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
