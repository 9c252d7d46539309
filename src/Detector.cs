using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Captures one window: matches its process to a profile, runs one bounded UI Automation pass
    /// over a matched window and scores what it saw against the previous capture of that window.
    /// Capture runs on thread-pool threads, so the per-window history is locked.
    /// </summary>
    internal sealed class Detector
    {
        // Large chat histories can hold thousands of nodes; the newest turn is enough to judge.
        private const int MaxNodes = 1500;
        // Input within this window means the user, not the app, may have moved the controls.
        private const int RecentInputMilliseconds = 2000;
        // Both markers, or one marker that just moved, before a start is allowed.
        private const int StartScore = 4;

        private static readonly string[] StopWords = { "stop", "cancel generat", "interrupt", "停止", "中止", "取消生成" };
        private static readonly string[] BusyWords = { "loading", "thinking", "generating", "spinner", "生成中", "正在生成", "思考", "加载" };

        private readonly ProfileCatalog profiles;
        private readonly Dictionary<IntPtr, RawMetrics> previous = new Dictionary<IntPtr, RawMetrics>();

        public Detector(ProfileCatalog profiles)
        {
            this.profiles = profiles;
        }

        public SignalSnapshot Capture(IntPtr handle, int processId)
        {
            SignalSnapshot snapshot = SignalSnapshot.Empty();
            WindowIdentity window = handle == IntPtr.Zero
                ? WindowInspector.GetForegroundIdentity()
                : WindowInspector.Identify(handle);
            // A tracked handle now owned by another process is a different window.
            if (!window.Valid || (handle != IntPtr.Zero && window.ProcessId != processId)) return snapshot;
            snapshot.WindowHandle = window.Handle;
            snapshot.ProcessId = window.ProcessId;
            snapshot.ProcessName = window.ProcessName ?? "";
            if (profiles.IsIgnored(window.ProcessName)) return snapshot;
            DesktopProfile profile = profiles.Match(window.ProcessName, WindowInspector.GetTitle(window.Handle));
            if (profile == null) return snapshot;

            snapshot.IsTarget = true;
            snapshot.PlatformId = profile.Id;
            snapshot.PlatformLabel = profile.Label ?? profile.Id;
            snapshot.IsForeground = handle == IntPtr.Zero || WindowInspector.GetForegroundIdentity().Handle == handle;

            RawMetrics metrics = new RawMetrics();
            bool focusedEdit = false;
            try
            {
                focusedEdit = Inspect(window.Handle, metrics);
                // Chromium-based apps expose no nodes until their accessibility tree is switched on.
                metrics.InspectionAvailable = metrics.TotalNodes > 0;
                if (!metrics.InspectionAvailable) metrics.InspectionFailure = "no-accessible-nodes";
            }
            catch (Exception error)
            {
                metrics = new RawMetrics { InspectionFailure = error.GetType().Name + ": " + error.Message };
            }

            RawMetrics before = null;
            lock (previous)
            {
                previous.TryGetValue(window.Handle, out before);
                if (metrics.InspectionAvailable) previous[window.Handle] = metrics;
            }
            if (before != null && metrics.InspectionAvailable)
            {
                snapshot.OutputChanged = before.OutputNodes != metrics.OutputNodes || before.OutputHeight != metrics.OutputHeight ||
                                         before.OutputArea != metrics.OutputArea;
                snapshot.ControlChanged = before.StopSignals != metrics.StopSignals || before.BusySignals != metrics.BusySignals ||
                                          before.ComposerSignals != metrics.ComposerSignals ||
                                          before.DisabledComposerSignals != metrics.DisabledComposerSignals;
            }

            int idle = WindowInspector.UserIdleMilliseconds();
            snapshot.InspectionAvailable = metrics.InspectionAvailable;
            snapshot.InspectionFailure = metrics.InspectionFailure;
            snapshot.StopSignals = metrics.StopSignals;
            snapshot.BusySignals = metrics.BusySignals;
            snapshot.ComposerSignals = metrics.ComposerSignals;
            snapshot.DisabledComposerSignals = metrics.DisabledComposerSignals;
            snapshot.FocusedEdit = focusedEdit;
            snapshot.UserInputRecently = idle < RecentInputMilliseconds;
            snapshot.GenerationMarker = metrics.StopSignals > 0 || metrics.BusySignals > 0;
            snapshot.Score = (metrics.StopSignals > 0 ? 3 : 0) + (metrics.BusySignals > 0 ? 2 : 0) +
                             (metrics.DisabledComposerSignals > 0 ? 1 : 0) +
                             (snapshot.OutputChanged ? 2 : 0) + (snapshot.ControlChanged ? 1 : 0);
            snapshot.StartEligible = snapshot.GenerationMarker && snapshot.Score >= StartScore;
            snapshot.Evidence["processName"] = snapshot.ProcessName;
            snapshot.Evidence["totalNodes"] = metrics.TotalNodes;
            snapshot.Evidence["outputNodes"] = metrics.OutputNodes;
            snapshot.Evidence["outputHeight"] = metrics.OutputHeight;
            snapshot.Evidence["outputArea"] = metrics.OutputArea;
            snapshot.Evidence["userIdleMs"] = idle;
            if (!metrics.InspectionAvailable) snapshot.Evidence["inspectionFailure"] = metrics.InspectionFailure;
            return snapshot;
        }

        // Kept apart from Capture so a missing UI Automation assembly fails here, inside the catch.
        private static bool Inspect(IntPtr handle, RawMetrics metrics)
        {
            bool focusedEdit = false;
            long area = 0;
            AutomationElementCollection nodes = AutomationElement.FromHandle(handle)
                .FindAll(TreeScope.Descendants, Condition.TrueCondition);
            foreach (AutomationElement node in nodes)
            {
                if (metrics.TotalNodes >= MaxNodes) break;
                metrics.TotalNodes++;
                AutomationElement.AutomationElementInformation info = node.Current;
                if (info.IsOffscreen) continue;
                string text = (info.Name + " " + info.AutomationId + " " + info.ClassName).ToLowerInvariant();
                if (info.ControlType == ControlType.Edit)
                {
                    metrics.ComposerSignals++;
                    if (!info.IsEnabled) metrics.DisabledComposerSignals++;
                    if (info.HasKeyboardFocus) focusedEdit = true;
                }
                // A disabled stop button is the idle state of apps that keep it on screen.
                else if (info.ControlType == ControlType.Button && info.IsEnabled && Contains(text, StopWords))
                    metrics.StopSignals++;
                else if (info.ControlType == ControlType.ProgressBar || Contains(text, BusyWords))
                    metrics.BusySignals++;
                else if (info.ControlType == ControlType.Text || info.ControlType == ControlType.ListItem)
                {
                    metrics.OutputNodes++;
                    Rect bounds = info.BoundingRectangle;
                    if (bounds.IsEmpty) continue;
                    metrics.OutputHeight += (int)bounds.Height;
                    area += (long)(bounds.Width * bounds.Height);
                }
            }
            metrics.OutputArea = (int)Math.Min(int.MaxValue, area);
            return focusedEdit;
        }

        private static bool Contains(string text, string[] words)
        {
            foreach (string word in words)
                if (text.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
