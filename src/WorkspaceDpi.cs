using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Control.DeviceDpi, where the framework has it. Mono's Windows Forms lacks the member (the
    /// call fails when it is compiled) and lays everything out at 96 DPI.
    /// </summary>
    internal static class WorkspaceDpi
    {
        private static bool missing;

        internal static int Of(Control control)
        {
            if (missing) return 96;
            try { return DeviceDpi(control); }
            catch (MissingMethodException) { missing = true; return 96; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int DeviceDpi(Control control) { return control.DeviceDpi; }
    }
}
