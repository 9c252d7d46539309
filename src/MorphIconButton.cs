/*
 * Owner-drawn flat WinForms button that paints its own rounded face, a stroke icon from a fixed
 * set, wrapped text and a focus ring. OnPaint takes the face colour from the flat-appearance hover
 * and press colours. If that face is too close in brightness to the text, it falls back to
 * BackColor. It then fills and outlines the rounded path, places the icon left of Padding.Left or
 * in the centre, and draws the text inside Padding. GetPreferredSize and PreferredWrappedHeight
 * share one measuring rule, so auto-sizing and wrapping agree.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// A flat button with a rounded face and a vector icon drawn in its ForeColor. IconSize,
    /// IconGap and CornerRadius are pixels in the same units as Padding: a left-placed icon ends
    /// IconGap before the text, which starts at Padding.Left.
    /// </summary>
    internal sealed class MorphIconButton : Button
    {
        internal SpareMorphIconKind IconKind { get; set; }
        internal SpareMorphIconPlacement IconPlacement { get; set; }
        internal int IconSize { get; set; } = 16;
        internal int IconGap { get; set; } = 8;
        internal int CornerRadius { get; set; }
        /// <summary>Marks the current page or choice: the face ignores hover and the icon is drawn bolder.</summary>
        internal bool PersistentActive { get; set; }
        /// <summary>
        /// The initializer runs at construction, so the colour comes from the palette current at
        /// that moment and does not follow a later theme switch unless the owner sets it again.
        /// </summary>
        internal Color FocusRingColor { get; set; } = WorkspaceAppearance.CurrentPalette.Focus;

        public MorphIconButton()
        {
            // UserPaint with double buffering makes OnPaint draw the whole button. ResizeRedraw
            // repaints it on every size change, which wrapped text and a centred icon depend on.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>The height that shows the whole text wrapped at this width.</summary>
        internal int PreferredWrappedHeight(int width)
        {
            // The measuring width is clamped to at least 1, so a button narrower than its padding
            // still measures, as a one-pixel column. Example: width 120 with horizontal padding 20
            // measures in 100 px, and one 15 px line with no vertical padding and Font.Height 15
            // gives a height of 30.
            int textHeight = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(1, width - Padding.Horizontal), 0),
                TextFormatFlags.WordBreak).Height;
            // Half a line of air above and below the text.
            return textHeight + Padding.Vertical + Font.Height;
        }

        /// <summary>
        /// Auto-sized buttons grow with their text; once MaximumSize caps the width the text wraps
        /// and the height grows instead.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // One Font.Height is added to the width as margin. The MaximumSize cap is applied
            // before MinimumSize, so a minimum wider than the maximum wins. Example: text 200 +
            // padding 20 + font 15 = 235, capped at MaximumSize.Width 180, and the height is then
            // measured for wrapping at 180.
            int width = TextRenderer.MeasureText(Text, Font).Width + Padding.Horizontal + Font.Height;
            if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);
            width = Math.Max(width, MinimumSize.Width);
            return new Size(width, Math.Max(MinimumSize.Height, PreferredWrappedHeight(width)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // Clearing to the colour WorkspaceAppearance reports behind this control fills the
            // corners outside the rounded path.
            graphics.Clear(WorkspaceAppearance.BackgroundBehind(this));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Hover is read from the live cursor position at paint time. A PersistentActive button
            // never shows a hover or press face.
            bool over = Enabled && !PersistentActive && ClientRectangle.Contains(PointToClient(MousePosition));
            Color face = over && (MouseButtons & MouseButtons.Left) != 0 && !FlatAppearance.MouseDownBackColor.IsEmpty
                ? FlatAppearance.MouseDownBackColor
                : over && !FlatAppearance.MouseOverBackColor.IsEmpty ? FlatAppearance.MouseOverBackColor : BackColor;
            // Disabled buttons draw icon and text in the tertiary text colour. Example for the
            // check below: white ink (brightness 1.0) against a hover face of 0.8 differs by 0.2,
            // which is under 0.3, so the face reverts to BackColor.
            Color ink = Enabled ? ForeColor : WorkspaceAppearance.CurrentPalette.TextTertiary;
            // A hover or press face as light as the ink (white text on a pale face) would hide the caption.
            if (Math.Abs(face.GetBrightness() - ink.GetBrightness()) < 0.3f) face = BackColor;
            // One pixel is taken off the width and height so the outline stroke on the right and
            // bottom edges stays inside the client area.
            RectangleF bounds = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = RoundedPanel.Outline(bounds, CornerRadius))
            {
                using (SolidBrush fill = new SolidBrush(face)) graphics.FillPath(fill, path);
                if (FlatAppearance.BorderSize > 0 && !FlatAppearance.BorderColor.IsEmpty)
                    using (Pen pen = new Pen(FlatAppearance.BorderColor, FlatAppearance.BorderSize)) graphics.DrawPath(pen, path);
            }
            // A left icon ends IconGap before the text. Example: Padding.Left 46, IconGap 10 and
            // IconSize 18 put it at x = 18. Both placements centre the icon vertically.
            float left = IconPlacement == SpareMorphIconPlacement.Center
                ? (Width - IconSize) / 2f
                : Padding.Left - IconGap - IconSize;
            DrawIcon(graphics, IconKind, new RectangleF(left, (Height - IconSize) / 2f, IconSize, IconSize), ink, PersistentActive);
            if (!string.IsNullOrEmpty(Text))
            {
                Rectangle textBounds = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
                TextRenderer.DrawText(graphics, Text, Font, textBounds, ink,
                    Alignment(TextAlign) | TextFormatFlags.WordBreak | (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0));
            }
            // The ring is inset one pixel with a radius one smaller, so it sits inside the face
            // outline.
            if (Focused && ShowFocusCues)
                using (Pen ring = new Pen(FocusRingColor, 2))
                using (GraphicsPath path = RoundedPanel.Outline(RectangleF.Inflate(bounds, -1, -1), CornerRadius - 1))
                    graphics.DrawPath(ring, path);
        }

        /// <summary>
        /// The column sets the horizontal flag, left by default, and the row adds a vertical flag.
        /// The top row adds nothing because top is TextRenderer's default.
        /// </summary>
        private static TextFormatFlags Alignment(ContentAlignment align)
        {
            TextFormatFlags flags = TextFormatFlags.Left;
            if ((align & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0) flags = TextFormatFlags.HorizontalCenter;
            if ((align & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0) flags = TextFormatFlags.Right;
            if ((align & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0) flags |= TextFormatFlags.VerticalCenter;
            if ((align & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0) flags |= TextFormatFlags.Bottom;
            return flags;
        }

        /// <summary>
        /// Draws the icon as strokes on a 24-unit grid scaled into the box; the active form uses a
        /// heavier stroke.
        /// </summary>
        private static void DrawIcon(Graphics graphics, SpareMorphIconKind kind, RectangleF box, Color ink, bool active)
        {
            // Saving the state lets the translate, scale and any per-icon rotation be undone at
            // the end.
            GraphicsState saved = graphics.Save();
            graphics.TranslateTransform(box.X, box.Y);
            // Pen widths scale with the transform too. In a 16 px box the factor is 16/24, so the
            // 1.8 and 2.4 strokes draw at about 1.2 and 1.6 px.
            graphics.ScaleTransform(box.Width / 24f, box.Height / 24f);
            using (Pen pen = new Pen(ink, active ? 2.4f : 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush brush = new SolidBrush(ink))
            {
                // lines takes a flat x,y list and draws connected segments; for example,
                // {3,11,12,3,21,11} draws two segments meeting at (12,3). circle strokes a circle
                // and dot fills one, each given its centre and radius.
                Action<float[]> lines = delegate(float[] xy)
                {
                    PointF[] points = new PointF[xy.Length / 2];
                    for (int i = 0; i < points.Length; i++) points[i] = new PointF(xy[i * 2], xy[i * 2 + 1]);
                    graphics.DrawLines(pen, points);
                };
                Action<float, float, float> circle = delegate(float x, float y, float r) { graphics.DrawEllipse(pen, x - r, y - r, r * 2, r * 2); };
                Action<float, float, float> dot = delegate(float x, float y, float r) { graphics.FillEllipse(brush, x - r, y - r, r * 2, r * 2); };
                Action<RectangleF, float> rounded = delegate(RectangleF rect, float r) { using (GraphicsPath path = RoundedPanel.Outline(rect, r)) graphics.DrawPath(pen, path); };
                // A kind without a case draws no icon; the face and text are still painted.
                switch (kind)
                {
                    case SpareMorphIconKind.Home:
                        lines(new float[] { 3, 11, 12, 3, 21, 11 });
                        lines(new float[] { 5, 10, 5, 21, 19, 21, 19, 10 });
                        lines(new float[] { 10, 21, 10, 15, 14, 15, 14, 21 });
                        break;
                    case SpareMorphIconKind.Browser:
                        circle(12, 12, 9);
                        graphics.DrawEllipse(pen, 8, 3, 8, 18);
                        lines(new float[] { 3, 12, 21, 12 });
                        break;
                    case SpareMorphIconKind.Settings:
                        circle(12, 12, 3);
                        circle(12, 12, 6.5f);
                        // Eight teeth at 45-degree steps, each a radial stroke from the ring at
                        // radius 6.5 out to 9.5.
                        for (int tooth = 0; tooth < 8; tooth++)
                        {
                            double angle = tooth * Math.PI / 4;
                            lines(new float[] { 12 + 6.5f * (float)Math.Cos(angle), 12 + 6.5f * (float)Math.Sin(angle),
                                                12 + 9.5f * (float)Math.Cos(angle), 12 + 9.5f * (float)Math.Sin(angle) });
                        }
                        break;
                    case SpareMorphIconKind.Configure:
                        lines(new float[] { 4, 6, 20, 6 }); lines(new float[] { 4, 12, 20, 12 }); lines(new float[] { 4, 18, 20, 18 });
                        dot(9, 6, 2.5f); dot(15, 12, 2.5f); dot(7, 18, 2.5f);
                        break;
                    case SpareMorphIconKind.Connect:
                        // Two links of a chain, turned 45 degrees.
                        graphics.TranslateTransform(12, 12);
                        // The rotation turns about the grid centre because the origin was moved
                        // there first, so both links are placed around (0,0). Restoring the state
                        // at the end removes both transforms.
                        graphics.RotateTransform(-45);
                        rounded(new RectangleF(-10, -4, 12, 8), 4);
                        rounded(new RectangleF(-2, -4, 12, 8), 4);
                        break;
                    case SpareMorphIconKind.Preview:
                        using (GraphicsPath eye = new GraphicsPath())
                        {
                            eye.AddBezier(2, 12, 7, 4, 17, 4, 22, 12);
                            eye.AddBezier(22, 12, 17, 20, 7, 20, 2, 12);
                            graphics.DrawPath(pen, eye);
                        }
                        circle(12, 12, 3);
                        break;
                    case SpareMorphIconKind.Diagnose:
                        lines(new float[] { 2, 12, 7, 12, 10, 5, 14, 19, 17, 12, 22, 12 });
                        break;
                    case SpareMorphIconKind.Chart:
                        lines(new float[] { 3, 21, 21, 21 });
                        lines(new float[] { 6, 18, 6, 13 }); lines(new float[] { 12, 18, 12, 5 }); lines(new float[] { 18, 18, 18, 9 });
                        break;
                    case SpareMorphIconKind.Refresh:
                        graphics.DrawArc(pen, 4, 4, 16, 16, 40, 290);
                        lines(new float[] { 20, 3, 20, 8.5f, 14.5f, 8.5f });
                        break;
                    case SpareMorphIconKind.Folder:
                        lines(new float[] { 3, 6, 10, 6, 12, 9, 21, 9, 21, 19, 3, 19, 3, 6 });
                        break;
                    case SpareMorphIconKind.Wallet:
                        rounded(new RectangleF(3, 6, 18, 14), 3);
                        rounded(new RectangleF(14, 10, 7, 6), 2);
                        dot(17, 13, 1.2f);
                        break;
                    case SpareMorphIconKind.Download:
                        lines(new float[] { 12, 3, 12, 15 });
                        lines(new float[] { 7, 10, 12, 15, 17, 10 });
                        lines(new float[] { 4, 17, 4, 21, 20, 21, 20, 17 });
                        break;
                    case SpareMorphIconKind.Delete:
                        lines(new float[] { 4, 6, 20, 6 });
                        lines(new float[] { 9, 6, 9, 3, 15, 3, 15, 6 });
                        lines(new float[] { 6, 6, 7, 21, 17, 21, 18, 6 });
                        lines(new float[] { 10, 10, 10, 17 }); lines(new float[] { 14, 10, 14, 17 });
                        break;
                    case SpareMorphIconKind.Person:
                        circle(12, 8, 4);
                        graphics.DrawArc(pen, 4, 14, 16, 14, 180, 180);
                        break;
                }
            }
            graphics.Restore(saved);
        }
    }
}
