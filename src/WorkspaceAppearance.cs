using System.Drawing;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>Resolves Spare's own Light, Dark, or System appearance without changing the user's global Windows theme.</summary>
    internal static class WorkspaceAppearance
    {
        internal static SpareForgePalette? VerificationPalette { get; set; }

        internal static string UserAppearance
        {
            get { return SpareForgeTokens.AppearancePreference; }
            set { SpareForgeTokens.AppearancePreference = value; }
        }

        /// <summary>The active Forge palette: the verification override when set, otherwise the system palette.</summary>
        internal static SpareForgePalette CurrentPalette => VerificationPalette ?? SpareForgeTokens.SystemPalette;

        /// <summary>
        /// Walks up the parents until an opaque colour, then blends each translucent layer over
        /// what is below it.
        /// </summary>
        internal static Color BackgroundBehind(Control control)
        {
            Control parent = control.Parent;
            if (parent == null) return CurrentPalette.Canvas;
            Color behind = parent.BackColor;
            // Fully opaque parents end the recursion; a control with no parent shows the palette
            // canvas.
            if (behind.A == 255) return behind;
            Color below = BackgroundBehind(parent);
            // Integer alpha blend per channel, e.g. red 200 at alpha 128 over 0 gives 200*128/255
            // = 100.
            int alpha = behind.A;
            return Color.FromArgb(
                (behind.R * alpha + below.R * (255 - alpha)) / 255,
                (behind.G * alpha + below.G * (255 - alpha)) / 255,
                (behind.B * alpha + below.B * (255 - alpha)) / 255);
        }
    }
}
