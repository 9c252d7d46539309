using System;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Whether the machine runs on battery, from SystemInformation.PowerStatus. Mono's X11 driver
    /// does not implement that property; there the machine counts as on mains power.
    /// </summary>
    internal static class PowerSource
    {
        internal static bool OnBattery
        {
            get
            {
                try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
                catch (NotImplementedException) { return false; }
            }
        }
    }
}
