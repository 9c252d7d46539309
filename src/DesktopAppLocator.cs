using System;
using System.IO;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Finds an installed AI app's program by its product name ("Doubao", "QwenWork", "claude.exe"),
    /// in the per-user Programs folder where the installers of those apps put it (the layout the
    /// profiles' executable keywords name, \programs\doubao\doubao.exe), then in Program Files.
    /// </summary>
    internal static class DesktopAppLocator
    {
        internal static string Find(string product)
        {
            if (string.IsNullOrWhiteSpace(product)) return null;
            string name = product.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? product.Substring(0, product.Length - 4)
                : product;
            string[] roots =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            };
            foreach (string root in roots)
            {
                // Mono gives no Program Files folder; an empty root would look in the working directory.
                if (root.Length == 0) continue;
                string path = Path.Combine(root, name, name + ".exe");
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
