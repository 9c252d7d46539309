using System;
using System.Collections.Generic;

namespace SpareDesktopAgent
{
    /// <summary>
    /// One capture of a window by the Detector: who it is, what its UI Automation pass counted,
    /// what changed since the previous capture of the same window, and the score the lifecycle
    /// and /snapshot read. AgentCore sets IsForeground itself for a candidate it did not track.
    /// </summary>
    internal sealed class SignalSnapshot
    {
        public bool IsTarget;
        public IntPtr WindowHandle;
        public int ProcessId;
        public string ProcessName = "";
        public string PlatformId = "";
        public string PlatformLabel = "";
        public bool IsForeground;
        public bool InspectionAvailable;
        public string InspectionFailure = "";
        public int StopSignals;
        public int BusySignals;
        public int ComposerSignals;
        public int DisabledComposerSignals;
        public bool OutputChanged;
        public bool ControlChanged;
        public bool UserInputRecently;
        public bool FocusedEdit;
        public int Score;
        public bool StartEligible;
        public bool GenerationMarker;
        public Dictionary<string, object> Evidence = new Dictionary<string, object>();

        public static SignalSnapshot Empty()
        {
            return new SignalSnapshot();
        }
    }
}
