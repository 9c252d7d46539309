using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// A card with rounded corners and an optional border. Radius and BorderWidth are in pixels
    /// as given; a border is drawn only when BorderColor is set (not empty or transparent).
    /// </summary>
    internal class RoundedPanel : Panel
    {
        internal int Radius { get; set; }
        internal Color BorderColor { get; set; }
        internal float BorderWidth { get; set; } = 1;

        public RoundedPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The corners show whatever is behind the card, so it sits on any canvas; a
            // transparent card fills nothing and shows only its border.
            e.Graphics.Clear(WorkspaceAppearance.BackgroundBehind(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            bool border = BorderColor.A != 0 && BorderWidth > 0;
            // The border is stroked inside the bounds so its outer half is not clipped.
            float inset = border ? BorderWidth / 2 : 0;
            using (GraphicsPath path = Outline(new RectangleF(inset, inset, Width - 1 - inset * 2, Height - 1 - inset * 2), Radius))
            {
                using (SolidBrush fill = new SolidBrush(BackColor)) e.Graphics.FillPath(fill, path);
                if (border) using (Pen pen = new Pen(BorderColor, BorderWidth)) e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// A rounded rectangle; the radius is capped at half the shorter side, so a large radius
        /// gives a pill.
        /// </summary>
        internal static GraphicsPath Outline(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
