using System;
using System.Drawing;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Picks the UI face for the display language: Chinese text needs a CJK face, the others use
    /// Segoe UI. GDI+ substitutes a face the system has where the named one is missing.
    /// </summary>
    internal static class WorkspaceFonts
    {
        internal static Font Create(float size, FontStyle style, string cultureName)
        {
            string family = (cultureName ?? "").StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "Microsoft YaHei UI"
                : "Segoe UI";
            return new Font(family, size, style, GraphicsUnit.Point);
        }
    }
}
