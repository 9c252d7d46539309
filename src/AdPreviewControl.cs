/*
 * Draws a scaled mock-up of a sponsored card inside a fake app window, for use as a style preview.
 * OnPaint turns every layout constant into device pixels through the local Dp helper. It paints
 * the window frame and title bar first. It then measures the wrapped title and note to size the
 * card, and StyleKey decides the card's width and which edge it sits on. The card is filled and
 * outlined along the path from Rounded, and its text is drawn clipped to the card. Changing
 * StyleKey invalidates the control, so the preview redraws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed class AdPreviewControl : Control
    {
        private string styleKey = "miniWindow";
        /// <summary>
        /// OnPaint checks for "menuBar", "inline", "notification" and "browser". Any other value,
        /// including the default, gets a card at most 300 wide, anchored to the bottom-right.
        /// </summary>
        public string StyleKey
        {
            get { return styleKey; }
            set { styleKey = value; Invalidate(); }
        }

        public AdPreviewControl()
        {
            DoubleBuffered = true;
            // Layout depends on ClientRectangle, so ResizeRedraw repaints the whole control on
            // every resize instead of only the newly exposed strip.
            SetStyle(ControlStyles.ResizeRedraw, true);
            AccessibleRole = AccessibleRole.Graphic;
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            SpareForgePalette palette = WorkspaceAppearance.CurrentPalette;
            Graphics graphics = args.Graphics;
            // Scales from the 96 DPI baseline. At 144 DPI, Dp(18) = 27. The floor of 1 keeps small
            // values from rounding down to zero.
            int Dp(int value) { return Math.Max(1, (int)Math.Round(value * graphics.DpiX / 96f)); }
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(palette.Canvas);
            Rectangle host = Rectangle.Inflate(ClientRectangle, -Dp(18), -Dp(18));
            // After the canvas is cleared, nothing else is drawn when the inset host is too small.
            // Host is the client area minus 18 on every side, so the client must be at least about
            // 116 by 136 scaled units.
            if (host.Width < Dp(80) || host.Height < Dp(100)) return;
            using (SolidBrush cardBrush = new SolidBrush(palette.SurfaceRaised))
            using (Pen cardPen = new Pen(palette.Rule))
            {
                graphics.FillRectangle(cardBrush, host);
                graphics.DrawRectangle(cardPen, host);
                using (SolidBrush titleBrush = new SolidBrush(palette.SurfaceInteractive))
                using (SolidBrush dotBrush = new SolidBrush(palette.AccentStrong))
                using (Font labelFont = new Font("Segoe UI", 8.5f))
                using (Font titleFont = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (Font brandFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
                {
                    graphics.FillRectangle(titleBrush, host.X, host.Y, host.Width, Dp(30));
                    graphics.FillEllipse(dotBrush, host.X + Dp(12), host.Y + Dp(12), Dp(6), Dp(6));
                    TextRenderer.DrawText(graphics, Localizer.T("AI 正在生成"), labelFont, new Rectangle(host.X + Dp(30), host.Y + Dp(6), host.Width - Dp(40), Dp(22)), palette.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    // Surface starts below the 30-unit title bar plus a 12-unit gap, so 42 down.
                    // It keeps a 12-unit margin on the left, right and bottom, hence the minus 24
                    // and minus 54.
                    Rectangle surface = new Rectangle(host.X + Dp(12), host.Y + Dp(42), host.Width - Dp(24), host.Height - Dp(54));
                    int desiredWidth = StyleKey == "menuBar" ? Dp(260) : Dp(300);
                    int adWidth = Math.Min(surface.Width, desiredWidth);
                    // These styles ignore the 260/300 target and fill the whole surface width.
                    if (StyleKey == "inline" || StyleKey == "notification" || StyleKey == "browser") adWidth = surface.Width;
                    int contentWidth = Math.Max(1, adWidth - Dp(24));
                    string title = Localizer.T("等待期间的赞助内容");
                    string note = Localizer.T("不读取你的对话内容");
                    TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                    // Passing a fixed width with unbounded height makes WordBreak report the
                    // wrapped height. These heights set the card height and also the text boxes
                    // drawn later.
                    int titleHeight = TextRenderer.MeasureText(graphics, title, titleFont, new Size(contentWidth, int.MaxValue), flags).Height;
                    int noteHeight = TextRenderer.MeasureText(graphics, note, labelFont, new Size(contentWidth, int.MaxValue), flags).Height;
                    // Fixed padding plus the three text heights, capped at the surface height.
                    // When the cap applies, the text can run past the card, which is why drawing
                    // is clipped below.
                    int adHeight = Math.Min(surface.Height, Dp(44) + brandFont.Height + titleHeight + noteHeight);
                    // Inline and browser are centred horizontally. Every other style is flush
                    // right.
                    int adLeft = StyleKey == "inline" || StyleKey == "browser" ? surface.X + (surface.Width - adWidth) / 2 : surface.Right - adWidth;
                    // Menu bar and browser sit at the top of the surface. All other styles sit at
                    // the bottom.
                    int adTop = StyleKey == "menuBar" || StyleKey == "browser" ? surface.Y : surface.Bottom - adHeight;
                    Rectangle ad = new Rectangle(adLeft, adTop, adWidth, adHeight);
                    if (adWidth < Dp(30) || adHeight < Dp(30)) return;
                    using (GraphicsPath adPath = Rounded(ad, Math.Min(Dp(10), Math.Min(adWidth, adHeight) / 2)))
                    using (SolidBrush adBrush = new SolidBrush(palette.AccentSoft))
                    {
                        graphics.FillPath(adBrush, adPath);
                        graphics.DrawPath(cardPen, adPath);
                        // The clip keeps text that overflows a height-capped card inside it.
                        // Restoring afterwards stops the clip from affecting later painting.
                        GraphicsState state = graphics.Save();
                        graphics.SetClip(ad);
                        int y = ad.Y + Dp(10);
                        TextRenderer.DrawText(graphics, "SPARE", brandFont, new Rectangle(adLeft + Dp(12), y, contentWidth, brandFont.Height), palette.AccentStrong, flags);
                        y += brandFont.Height + Dp(6);
                        TextRenderer.DrawText(graphics, title, titleFont, new Rectangle(adLeft + Dp(12), y, contentWidth, titleHeight), palette.Text, flags);
                        y += titleHeight + Dp(6);
                        TextRenderer.DrawText(graphics, note, labelFont, new Rectangle(adLeft + Dp(12), y, contentWidth, noteHeight), palette.TextSecondary, flags);
                        graphics.Restore(state);
                    }
                }
            }
        }

        private static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            // Builds the four corner arcs clockwise from the top-left. CloseFigure joins them with
            // straight edges.
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
