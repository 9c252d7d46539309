using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The market chart: time across the series window, level up the side, a dashed line at the
    /// 100% baseline, and one line per segment, so a gap in the data stays a gap.
    /// </summary>
    internal sealed class RelativeMarketPlot : Control
    {
        private RelativeMarketSeries series;

        public RelativeMarketPlot()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            AccessibleRole = AccessibleRole.Chart;
        }

        internal void SetSeries(RelativeMarketSeries value)
        {
            series = value;
            Invalidate();
        }

        /// <summary>
        /// Splits the points into the runs drawn as one line each: a run ends where the segment
        /// number changes.
        /// </summary>
        internal static List<List<RelativeMarketPoint>> Runs(IReadOnlyList<RelativeMarketPoint> points)
        {
            var runs = new List<List<RelativeMarketPoint>>();
            foreach (var point in points)
            {
                if (runs.Count == 0 || runs[runs.Count - 1][0].Segment != point.Segment) runs.Add(new List<RelativeMarketPoint>());
                runs[runs.Count - 1].Add(point);
            }
            return runs;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.Clear(BackColor);
            if (series == null) return;
            SpareForgePalette palette = WorkspaceAppearance.CurrentPalette;
            // In high contrast the owner's system colours are used for everything.
            Color muted = SystemInformation.HighContrast ? ForeColor : palette.TextSecondary;
            Color line = SystemInformation.HighContrast ? ForeColor : palette.Accent;
            // The scale always holds the baseline, and a flat series still gets one point of
            // height, so small moves are neither lost nor blown up.
            double low = 100, high = 100;
            foreach (var point in series.Points) { low = Math.Min(low, point.Level); high = Math.Max(high, point.Level); }
            if (high - low < 1) { low -= 0.5; high += 0.5; }
            using (Font font = WorkspaceFonts.Create(8, FontStyle.Regular, Localizer.DisplayCulture.Name))
            using (Pen rule = new Pen(palette.Rule) { DashStyle = DashStyle.Dash })
            using (Pen stroke = new Pen(line, 2 * graphics.DpiX / 96f) { LineJoin = LineJoin.Round })
            using (SolidBrush dot = new SolidBrush(line))
            {
                string highText = high.ToString("N1", Localizer.DisplayCulture) + "%";
                string lowText = low.ToString("N1", Localizer.DisplayCulture) + "%";
                int labelWidth = Math.Max(TextRenderer.MeasureText(highText, font).Width, TextRenderer.MeasureText(lowText, font).Width) + 4;
                Rectangle area = new Rectangle(labelWidth, font.Height / 2, Math.Max(1, Width - labelWidth - 2), Math.Max(1, Height - font.Height * 2));
                double span = Math.Max(1, (series.WindowEndUtc - series.WindowStartUtc).Ticks);
                Func<DateTime, double, PointF> place = (time, level) => new PointF(
                    area.Left + (float)((time - series.WindowStartUtc).Ticks / span * area.Width),
                    area.Bottom - (float)((level - low) / (high - low) * area.Height));
                float baseline = place(series.WindowStartUtc, 100).Y;
                graphics.DrawLine(rule, area.Left, baseline, area.Right, baseline);
                TextFormatFlags right = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
                TextRenderer.DrawText(graphics, highText, font, new Rectangle(0, area.Top - font.Height / 2, labelWidth - 4, font.Height), muted, right);
                TextRenderer.DrawText(graphics, lowText, font, new Rectangle(0, area.Bottom - font.Height / 2, labelWidth - 4, font.Height), muted, right);
                Rectangle times = new Rectangle(area.Left, area.Bottom + font.Height / 2, area.Width, font.Height);
                TextRenderer.DrawText(graphics, series.WindowStartUtc.ToString("g", Localizer.DisplayCulture), font, times, muted, TextFormatFlags.Left | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(graphics, series.WindowEndUtc.ToString("g", Localizer.DisplayCulture) + " UTC", font, times, muted, TextFormatFlags.Right | TextFormatFlags.SingleLine);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var run in Runs(series.Points))
                {
                    PointF[] points = run.ConvertAll(point => place(point.TimestampUtc, point.Level)).ToArray();
                    // A run of one point has no line, so it is shown as a dot.
                    if (points.Length == 1) graphics.FillEllipse(dot, points[0].X - stroke.Width, points[0].Y - stroke.Width, stroke.Width * 2, stroke.Width * 2);
                    else graphics.DrawLines(stroke, points);
                }
            }
        }
    }
}
