/*
 * Entry point that either runs a one-shot diagnostics mode or keeps a single agent per session. A
 * second launch signals the running instance to show its panel, unless it was started with
 * "--background". Startup stops if the version gate refuses.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal static class Program
    {
        /// <summary>
        /// Set by a later launch to ask the running instance to show its panel.
        /// </summary>
        internal const string WakePanelEvent = @"Local\SpareDesktopAgent.ShowPanel";

        [STAThread]
        private static void Main(string[] args)
        {
            // Only the exact two-argument form "--diagnose-ai <value>" enters diagnostics, and it
            // skips the single-instance mutex.
            if (args != null && args.Length == 2 && args[0] == "--diagnose-ai")
            {
                DesktopAIDiagnostics.Write(args[1]);
                return;
            }
            // True unless some argument equals "--background", ignoring case; null args also show
            // the panel.
            bool showPanel = args == null ||
                !args.Any(item => string.Equals(item, "--background", StringComparison.OrdinalIgnoreCase));

            bool created;
            // The using keeps the mutex, and so its ownership, alive until Application.Run
            // returns.
            using (var oneInstance = new Mutex(true, @"Local\SpareDesktopAgent", out created))
            {
                if (!created)
                {
                    // A silent restart must not bring a new panel to the foreground
                    // over the user's work. Direct open/shortcut launches still reveal it.
                    if (showPanel)
                        RequestExistingPanel();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (!ForcedUpdateGate.RequireCurrentVersion()) return;
                Application.Run(new AgentContext(showPanel));
            }
        }

        private static void RequestExistingPanel()
        {
            try
            {
                using (var wake = EventWaitHandle.OpenExisting(WakePanelEvent))
                    wake.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The instance has not finished initialization yet.
            }
        }
    }
}
