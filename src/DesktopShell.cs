using System;
using System.Diagnostics;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Opens a web page (or a program) as the desktop does: the shell's own handler on Windows;
    /// elsewhere xdg-open, the desktop's opener, since Mono's shell execute gives up on a URL.
    /// </summary>
    internal static class DesktopShell
    {
        internal static void Open(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });
        }
    }
}
