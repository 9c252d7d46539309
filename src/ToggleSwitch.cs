using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// An on/off switch: a check box drawn as a pill track with a round knob, so Checked,
    /// CheckedChanged, the space key and the accessibility of a check box all stay.
    /// </summary>
    internal sealed class ToggleSwitch : CheckBox
    {
        public ToggleSwitch()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            AutoSize = false;
            Text = "";
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            SpareForgePalette palette = WorkspaceAppearance.CurrentPalette;
            Graphics graphics = e.Graphics;
            graphics.Clear(WorkspaceAppearance.BackgroundBehind(this));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Two pixels at 96 DPI are left around the track for the focus ring.
            float ring = 2 * graphics.DpiX / 96f;
            RectangleF track = new RectangleF(ring, ring, Width - 1 - ring * 2, Height - 1 - ring * 2);
            float knob = track.Height - ring * 2;
            // A disabled switch keeps its state visible at half strength.
            int alpha = Enabled ? 255 : 128;
            using (GraphicsPath path = RoundedPanel.Outline(track, track.Height / 2))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(alpha, Checked ? palette.Accent : palette.TextTertiary)))
            using (SolidBrush thumb = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            {
                graphics.FillPath(fill, path);
                graphics.FillEllipse(thumb, Checked ? track.Right - ring - knob : track.Left + ring, track.Top + ring, knob, knob);
                if (Focused && ShowFocusCues)
                    using (Pen pen = new Pen(palette.Focus, ring / 2))
                    using (GraphicsPath outline = RoundedPanel.Outline(RectangleF.Inflate(track, ring / 2, ring / 2), track.Height / 2 + ring / 2))
                        graphics.DrawPath(pen, outline);
            }
        }
    }
}
