using System.Drawing;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The colour roles of one appearance. A value type, so a verification override can be
    /// absent (SpareForgePalette?) and two palettes compare role by role.
    /// </summary>
    internal struct SpareForgePalette
    {
        public Color Canvas;
        public Color CanvasStrong;
        public Color Surface;
        public Color SurfaceRaised;
        public Color SurfaceInteractive;
        public Color SurfaceMuted;
        public Color Text;
        public Color TextSecondary;
        public Color TextTertiary;
        public Color Accent;
        public Color AccentStrong;
        public Color AccentSoft;
        public Color AccentBright;
        public Color Rule;
        public Color Success;
        public Color Danger;
        public Color Warning;
        public Color Focus;
    }
}
