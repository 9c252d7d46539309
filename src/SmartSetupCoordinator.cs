using System.Threading;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Runs the one-click setup when a surface is switched on. Silent requests go to a worker thread
    /// so the panel stays responsive, and requests made while a setup runs are covered by that run.
    /// </summary>
    internal static class SmartSetupCoordinator
    {
        private static int running;

        internal static void RequestInstall(string reason, bool interactive)
        {
            if (Interlocked.Exchange(ref running, 1) == 1) return;
            WaitCallback setup = _ =>
            {
                try { SpareSetupManager.Run(); }
                catch { }
                finally { Interlocked.Exchange(ref running, 0); }
            };
            if (interactive) setup(null);
            else ThreadPool.QueueUserWorkItem(setup);
        }
    }
}
