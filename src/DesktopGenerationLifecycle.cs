using System;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Decides from successive captures when a desktop AI app starts and stops generating. Idle, it
    /// starts on a foreground target whose capture is start-eligible and then tracks that window
    /// alone; tracking, it stops for the first reason that holds. The stop reasons are the ones
    /// NativeAccountService.CloseReason maps.
    /// </summary>
    internal sealed class DesktopGenerationLifecycle
    {
        // A short switch away (a dialog, a glance at another window) is not the end of the wait.
        internal static readonly TimeSpan ForegroundGrace = TimeSpan.FromSeconds(2);
        // Apps with no marker that disappears cleanly end when nothing moved for this long.
        internal static readonly TimeSpan SettleAfter = TimeSpan.FromSeconds(4);
        // A marker stuck on screen must not hold a card open forever.
        internal static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(10);

        private DateTime startedAt;
        private DateTime lastActivityAt;
        private DateTime lastForegroundAt;
        private bool markerSeen;

        public IntPtr ActiveWindow { get; private set; }
        public int ActiveProcess { get; private set; }
        public string ActivePlatform { get; private set; } = "";
        public string StopReason { get; private set; } = "";

        public GenerationTransition Observe(SignalSnapshot snapshot, DateTime now, bool enabled)
        {
            if (ActiveWindow == IntPtr.Zero)
            {
                if (!enabled || !snapshot.IsTarget || !snapshot.IsForeground || !snapshot.StartEligible)
                    return GenerationTransition.None;
                ActiveWindow = snapshot.WindowHandle;
                ActiveProcess = snapshot.ProcessId;
                ActivePlatform = snapshot.PlatformId;
                startedAt = lastActivityAt = lastForegroundAt = now;
                markerSeen = snapshot.GenerationMarker;
                return GenerationTransition.Start;
            }

            // A surface switched off while tracked ends the session as a host-policy stop.
            if (!enabled) return Stop("surface-disabled");
            // A closed window or a reused handle captures as no target.
            if (!snapshot.IsTarget) return Stop("foreground-lost");
            if (snapshot.IsForeground) lastForegroundAt = now;
            else if (now - lastForegroundAt >= ForegroundGrace) return Stop("foreground-lost");

            if (snapshot.GenerationMarker || snapshot.OutputChanged) lastActivityAt = now;
            if (snapshot.GenerationMarker)
            {
                markerSeen = true;
                return GenerationTransition.None;
            }
            // The marker went away and the composer takes input again: the answer is done.
            if (markerSeen && snapshot.ComposerSignals > 0 && snapshot.DisabledComposerSignals == 0)
                return Stop("generation-complete");
            if (now - lastActivityAt >= SettleAfter) return Stop("signals-settled");
            return GenerationTransition.None;
        }

        public GenerationTransition Watchdog(DateTime now)
        {
            // Runs on every poll, so a hung UI Automation pass cannot keep a session open.
            if (ActiveWindow != IntPtr.Zero && now - startedAt >= MaxDuration) return Stop("max-duration");
            return GenerationTransition.None;
        }

        public void Reset()
        {
            ActiveWindow = IntPtr.Zero;
            ActiveProcess = 0;
            ActivePlatform = "";
            StopReason = "";
            markerSeen = false;
        }

        private GenerationTransition Stop(string reason)
        {
            Reset();
            // Kept after the reset: AgentCore reads it to close the session.
            StopReason = reason;
            return GenerationTransition.Stop;
        }
    }
}
