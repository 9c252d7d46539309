/*
 * Mutable counters filled while inspecting another app's UI: node totals, composer, stop and busy
 * signals, output size, and whether inspection worked or why it failed.
 */
namespace SpareDesktopAgent
{
    internal sealed class RawMetrics
    {
        public int TotalNodes;
        public bool InspectionAvailable;
        public int ComposerSignals;
        public int DisabledComposerSignals;
        public int StopSignals;
        public int BusySignals;
        public string InspectionFailure = "";
        public int OutputNodes;
        public int OutputHeight;
        public int OutputArea;
    }
}
