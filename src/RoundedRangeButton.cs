using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// One choice of the market range selector: a radio button drawn as a pill in its BackColor,
    /// ForeColor and FlatAppearance border, so the owner styles the checked one and arrow keys
    /// still move through the group.
    /// </summary>
    internal sealed class RoundedRangeButton : RadioButton
    {
        public RoundedRangeButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.Clear(WorkspaceAppearance.BackgroundBehind(this));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int border = FlatAppearance.BorderSize;
            RectangleF face = new RectangleF(border / 2f, border / 2f, Width - 1 - border, Height - 1 - border);
            using (GraphicsPath path = RoundedPanel.Outline(face, face.Height / 2))
            using (SolidBrush fill = new SolidBrush(BackColor))
            {
                graphics.FillPath(fill, path);
                if (border > 0) using (Pen pen = new Pen(FlatAppearance.BorderColor, border)) graphics.DrawPath(pen, path);
                if (Focused && ShowFocusCues)
                    using (Pen ring = new Pen(WorkspaceAppearance.CurrentPalette.Focus, 2)) graphics.DrawPath(ring, path);
            }
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis);
        }
    }
}
