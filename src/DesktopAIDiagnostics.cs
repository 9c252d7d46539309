/*
 * Builds a one-shot JSON support report without any UI. It loads the profile catalog from
 * profiles.json next to the executable and walks every running process. It keeps only processes
 * the catalog matches by name and does not ignore, and for each that has a window it runs the
 * Detector's capture and records every signal. The foreground window is read once up front and
 * serves two purposes: it fills in a missing main window, and it names the foreground process in
 * the report header. The result is serialized with JavaScriptSerializer and written as UTF-8 to
 * the given path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    /// <summary>
    /// `--diagnose-ai PATH`: writes, without any UI, a JSON report of the running processes the
    /// profile catalog matches and what the Detector captures of their windows, for support to
    /// read when an app is not detected.
    /// </summary>
    internal static class DesktopAIDiagnostics
    {
        /// <summary>
        /// Exceptions from loading the catalog, capturing a window or writing the file are not
        /// caught here and reach the caller. Only the per-process read of name and window handle is
        /// guarded.
        /// </summary>
        public static void Write(string path)
        {
            string profilesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles.json");
            ProfileCatalog profiles = new ProfileCatalog(profilesPath);
            Detector detector = new Detector(profiles);
            WindowIdentity foreground = WindowInspector.GetForegroundIdentity();
            var processes = new List<Dictionary<string, object>>();
            foreach (Process process in Process.GetProcesses())
            {
                string name;
                IntPtr window;
                try
                {
                    name = process.ProcessName;
                    window = process.MainWindowHandle;
                }
                catch
                {
                    continue; // exited or not ours to inspect
                }
                if (profiles.IsIgnored(name)) continue;
                DesktopProfile profile = profiles.Match(name, "");
                if (profile == null) continue;
                // Some runtimes report no main window; the foreground one still belongs to it.
                if (window == IntPtr.Zero && foreground.Valid && foreground.ProcessId == process.Id) window = foreground.Handle;
                var entry = new Dictionary<string, object>
                {
                    { "processId", process.Id },
                    { "processName", name },
                    { "platformId", profile.Id },
                    { "platformLabel", profile.Label ?? "" },
                    { "window", window.ToInt64().ToString("x") }
                };
                // A matched process without any window is still listed, with window "0" and no
                // title or capture. This lets support tell an app that was not matched from one
                // that has no window.
                if (window != IntPtr.Zero)
                {
                    SignalSnapshot snapshot = detector.Capture(window, process.Id);
                    entry["title"] = WindowInspector.GetTitle(window) ?? "";
                    entry["capture"] = new Dictionary<string, object>
                    {
                        { "isTarget", snapshot.IsTarget },
                        { "isForeground", snapshot.IsForeground },
                        { "inspectionAvailable", snapshot.InspectionAvailable },
                        { "inspectionFailure", snapshot.InspectionFailure },
                        { "score", snapshot.Score },
                        { "stopSignals", snapshot.StopSignals },
                        { "busySignals", snapshot.BusySignals },
                        { "composerSignals", snapshot.ComposerSignals },
                        { "disabledComposerSignals", snapshot.DisabledComposerSignals },
                        { "focusedEdit", snapshot.FocusedEdit },
                        { "userInputRecently", snapshot.UserInputRecently },
                        { "generationMarker", snapshot.GenerationMarker },
                        { "startEligible", snapshot.StartEligible },
                        { "evidence", snapshot.Evidence }
                    };
                }
                processes.Add(entry);
            }
            // generatedAt uses the round-trip "o" format in UTC. The nested dictionaries and lists
            // serialize as JSON objects and arrays.
            var report = new Dictionary<string, object>
            {
                { "generatedAt", DateTime.UtcNow.ToString("o") },
                { "profiles", profilesPath },
                { "foregroundProcess", foreground.Valid ? foreground.ProcessName : "" },
                { "processes", processes }
            };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(report), Encoding.UTF8);
        }
    }
}
