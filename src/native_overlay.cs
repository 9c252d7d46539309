using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed class WorkspaceAppButton : Button
    {
        private readonly Image brand;
        private readonly string caption;
        private readonly string status;
        private readonly Color tone;
        private readonly bool actionable;
        private bool hovered;

        public WorkspaceAppButton(string product, string caption, string status, Color tone, bool actionable)
        {
            this.caption = caption;
            this.status = status;
            this.tone = tone;
            this.actionable = actionable;
            this.DoubleBuffered = true;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.Cursor = Cursors.Hand;
            this.TabStop = true;
            brand = WorkspaceBrandImages.Load(product);
            // If there is no built-in brand image, the icon of the located program is used. Any
            // failure is swallowed and leaves brand null, which draws the plain circle instead.
            if (brand == null)
            {
                try
                {
                    var path = DesktopAppLocator.Find(product);
                    if (path != null)
                    {
                        // Only the bitmap is kept; the icon is disposed here, and the bitmap is
                        // freed in Dispose.
                        using (var icon = Icon.ExtractAssociatedIcon(path)) brand = icon?.ToBitmap();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Invalidate repaints the hover background right away.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hovered = true; this.Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; this.Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // DeviceDpi makes every D() value track the monitor; at 120 DPI the scale is 1.25, so
            // D(30) becomes 38 after rounding.
            var scale = this.DeviceDpi / 96f;
            int D(int value) { return (int)Math.Round(value * scale); }
            e.Graphics.Clear(hovered ? WorkspaceAppearance.CurrentPalette.SurfaceInteractive : this.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (brand != null)
            {
                var state = e.Graphics.Save();
                var rect = new Rectangle(D(5), D(12), D(30), D(30));
                int radius = D(12);
                using (var clip = new GraphicsPath())
                {
                    // Each arc's box is radius wide, so the corners round by half of D(12).
                    clip.AddArc(rect.Left, rect.Top, radius, radius, 180.0f, 90.0f);
                    clip.AddArc(rect.Right - radius, rect.Top, radius, radius, 270.0f, 90.0f);
                    clip.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0.0f, 90.0f);
                    clip.AddArc(rect.Left, rect.Bottom - radius, radius, radius, 90.0f, 90.0f);
                    clip.CloseFigure();
                    e.Graphics.SetClip(clip, CombineMode.Intersect);
                    e.Graphics.DrawImage(brand, rect);
                    // Restore runs before the text is drawn, so the rounded clip only limits the
                    // icon and never cuts off the caption or status.
                    e.Graphics.Restore(state);
                }
            }
            else using (var halo = new SolidBrush(WorkspaceAppearance.CurrentPalette.SurfaceInteractive)) e.Graphics.FillEllipse(halo, D(5), D(12), D(30), D(30));
            using (var title = WorkspaceFonts.Create(9.5f, FontStyle.Bold, Localizer.DisplayCulture.Name))
            using (var detail = WorkspaceFonts.Create(8.2f, FontStyle.Regular, Localizer.DisplayCulture.Name))
            {
                // When actionable, D(102) keeps the caption clear of the hint drawn at Width -
                // D(48). Math.Max keeps the width at least 1 on very narrow buttons.
                int textWidth = Math.Max(1, this.Width - D(actionable ? 102 : 50));
                DrawRowText(e.Graphics, caption, title, new Rectangle(D(44), D(7), textWidth, D(22)), this.ForeColor);
                using (var dot = new SolidBrush(tone)) e.Graphics.FillEllipse(dot, D(45), D(33), D(5), D(5));
                DrawRowText(e.Graphics, status, detail, new Rectangle(D(54), D(27), Math.Max(1, this.Width - D(58)), D(21)), WorkspaceAppearance.CurrentPalette.TextSecondary);
                if (actionable) DrawRowText(e.Graphics, Localizer.T("处理"), detail, new Rectangle(this.Width - D(48), D(8), D(44), D(20)), WorkspaceAppearance.CurrentPalette.Accent, StringAlignment.Far);
                // The focus rectangle only shows when keyboard cues are enabled.
                if (this.Focused && this.ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, this.ClientRectangle);
            }
        }

        private static void DrawRowText(Graphics graphics, string text, Font font, Rectangle bounds, Color color, StringAlignment alignment = StringAlignment.Near)
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat()) { format.Alignment = alignment; format.LineAlignment = StringAlignment.Center; format.Trimming = StringTrimming.EllipsisCharacter; format.FormatFlags = StringFormatFlags.NoWrap; graphics.DrawString(text, font, brush, bounds, format); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) brand?.Dispose();
            base.Dispose(disposing);
        }
    }

    internal sealed class SpareLogoMark : Control
    {
        public SpareLogoMark()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The plate is dark on dark backgrounds and light on light ones, so it keeps its
            // contrast.
            using (var plate = new SolidBrush(BackColor.GetBrightness() < 0.5f
                ? Color.FromArgb(70, 72, 80)
                : Color.FromArgb(205, 209, 214)))
            e.Graphics.FillEllipse(plate, 0, 0, Width - 1, Height - 1);
            // The shape is laid out for a 46-pixel width. Arcs are centred at (9, 23) with radii
            // 8, 14 and 20 and sweep from -42 to 42 degrees.
            float scale = Width / 46f;
            using (var pen = new Pen(ForeColor, 2.2f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            })
            {
                for (int index = 0; index < 3; index++)
                {
                    var radius = (8 + index * 6) * scale;
                    e.Graphics.DrawArc(pen, 9f * scale - radius, 23f * scale - radius,
                        radius * 2f, radius * 2f, -42f, 84f);
                }
            }
        }
    }
    internal sealed class WorkspaceLabel : Label
    {
        public WorkspaceLabel()
        {
            // Compatible rendering draws through GDI+, which is what makes the TextRenderingHint
            // set in OnPaint take effect.
            this.UseCompatibleTextRendering = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            base.OnPaint(e);
        }
    }

    internal sealed class SponsorCreative
    {
        public string Label;
        public string Brand;
        public string Title;
        public string Body;
        public string Cta;
        public string Url;

        public static SponsorCreative Default()
        {
            return new SponsorCreative { Label = "广告", Brand = "SPARE MEDIA", Title = "注意力，不必被浪费。", Body = "品牌内容只在 AI 等待期间展示。", Cta = "了解更多", Url = "https://sponsor.example/" };
        }

    }

}
