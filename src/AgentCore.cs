using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal sealed class AgentCore : IDisposable
    {
        private readonly object gate = new object();
        private readonly ProfileCatalog profiles;
        private readonly Detector detector;
        private readonly EventStore events;
        private readonly TerminalBridgeStore bridgeEvents;
        private readonly SpareTelemetryClient telemetry;
        internal NativeAccountService RewardAccount { get; set; }
        private readonly LocalHttpServer server;
        private readonly LocalHttpServer bridgeServer;
        private readonly AgentSettings settings;
        private readonly DateTime startedAt = DateTime.UtcNow;
        private readonly object nativeBrowserRequestGate = new object();
        private readonly Queue<NativeBrowserRequest> nativeBrowserRequests = new Queue<NativeBrowserRequest>();
        private readonly Dictionary<string, NativeBrowserSession> nativeBrowserSessions = new Dictionary<string, NativeBrowserSession>(StringComparer.OrdinalIgnoreCase);

        private int sessionOrdinal;
        private bool monitoringWasEnabled;
        private SponsorOverlay previewOverlay;
        private DateTime previewEndsAt = DateTime.MinValue;
        private readonly DesktopGenerationLifecycle lifecycle = new DesktopGenerationLifecycle();
        private SignalSnapshot lastSnapshot = SignalSnapshot.Empty();
        private Session session;
        private Task<SignalSnapshot> inspectionTask;
        private int detectionEpoch;
        private int inspectionEpoch;
        private bool disposed;

        private bool MonitoringEnabled
        {
            get { return settings.ShouldMonitor(PowerSource.OnBattery); }
        }

        public event EventHandler LanguageChanged;
        public event EventHandler<NativeAttentionCompletedEventArgs> AttentionCompleted;
        public event Action<string> StatusNotification;

        public AgentCore()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            settings = AgentSettings.Load();
            WorkspaceAppearance.UserAppearance = settings.Appearance;
            monitoringWasEnabled = MonitoringEnabled;
            Localizer.SetLanguage(settings.Language);
            profiles = new ProfileCatalog(Path.Combine(baseDirectory, "profiles.json"));
            detector = new Detector(profiles);
            events = new EventStore();
            bridgeEvents = new TerminalBridgeStore();
            telemetry = new SpareTelemetryClient();
            server = new LocalHttpServer(17323, HandleRequest);
            bridgeServer = new LocalHttpServer(17321, HandleBridgeRequest);
            // Both are started; the tray reports a port that could not be listened on.
            LocalServersListening = server.Start() & bridgeServer.Start();
        }

        internal bool LocalServersListening { get; private set; }

        public void Poll()
        {
            if (disposed) return;
            lock (gate)
            {
                DateTime now = DateTime.UtcNow;
                if (monitoringWasEnabled != MonitoringEnabled)
                {
                    monitoringWasEnabled = MonitoringEnabled;
                    detectionEpoch++;
                    lifecycle.Reset();
                }
                ProcessNativeBrowserRequests(now);
                PulseNativeBrowserSessions();
                PulsePreview(now);

                if (session != null && session.Overlay != null)
                {
                    WindowIdentity foreground = WindowInspector.GetForegroundIdentity();
                    session.Overlay.Pulse(foreground.Valid && foreground.Handle == session.WindowHandle);
                    AdvanceRewardSession(foreground.Valid && foreground.Handle == session.WindowHandle);
                }
                if (!MonitoringEnabled)
                {
                    lifecycle.Reset();
                    if (session != null) EndSession(now, "service-paused");
                    EndAllNativeBrowserSessions(now, "service-paused");
                }

                if (inspectionTask != null && inspectionTask.IsCompleted)
                {
                    SignalSnapshot observed = inspectionTask.Status == TaskStatus.RanToCompletion
                        ? inspectionTask.Result
                        : SignalSnapshot.Empty();
                    if (inspectionTask.IsFaulted) GC.KeepAlive(inspectionTask.Exception);
                    inspectionTask = null;

                    if (inspectionEpoch == detectionEpoch)
                    {
                        if (lifecycle.ActiveWindow == IntPtr.Zero && observed.IsTarget)
                        {
                            WindowIdentity foreground = WindowInspector.GetForegroundIdentity();
                            observed.IsForeground = foreground.Valid && foreground.Handle == observed.WindowHandle && foreground.ProcessId == observed.ProcessId;
                        }
                        lastSnapshot = observed;
                        bool enabled = MonitoringEnabled &&
                                       (!observed.IsTarget || settings.IsSurfaceEnabled(observed.PlatformId));
                        GenerationTransition transition = lifecycle.Observe(observed, now, enabled);
                        if (transition == GenerationTransition.Start) BeginSession(observed, now);
                        else if (transition == GenerationTransition.Stop) EndSession(now, lifecycle.StopReason);
                    }
                }

                GenerationTransition watchdog = lifecycle.Watchdog(now);
                if (watchdog == GenerationTransition.Stop) EndSession(now, lifecycle.StopReason);

                if (inspectionTask == null && MonitoringEnabled)
                {
                    IntPtr handle = lifecycle.ActiveWindow;
                    int process = lifecycle.ActiveProcess;
                    inspectionEpoch = detectionEpoch;
                    // UIA can block COM/Electron for hundreds of ms; keep the detection
                    // clock independent from accessibility provider exceptions.
                    inspectionTask = Task.Run(() => detector.Capture(handle, process));
                }
            }
            telemetry.Pulse(BuildTelemetryStatus, events.Since);
        }

        private Dictionary<string, object> BuildTelemetryStatus()
        {
            var integrations = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var permissions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] platformIds = {
                "codex-desktop", "claude-desktop", "deepseek-desktop", "doubao-desktop",
                "qwen-desktop", "kimi-desktop", "glm-desktop", "minimax-desktop", "chrome", "edge"
            };
            bool enabled;
            string style;
            int frequency;
            bool active;
            lock (gate)
            {
                enabled = MonitoringEnabled;
                style = settings.Style;
                frequency = settings.Frequency;
                active = session != null || nativeBrowserSessions.Count > 0;
                foreach (string id in platformIds)
                {
                    bool on = settings.IsSurfaceEnabled(id);
                    integrations[id] = on;
                    permissions[id] = on ? "unknown" : "disabled";
                }
            }
            return new Dictionary<string, object> {
                { "enabled", enabled },
                { "style", style },
                { "frequency", frequency },
                { "integrations", integrations },
                { "permissions", permissions },
                { "activeSessions", active ? 1 : 0 }
            };
        }

        public string GetAccountStatus()
        {
            string error = telemetry.LastError;
            if (!string.IsNullOrWhiteSpace(error)) return telemetry.Status + " · " + error;
            return telemetry.Status;
        }

        public bool IsAccountConnected() { return telemetry.IsConnected; }
        public bool IsAccountConnecting() { return telemetry.IsConnecting; }

        public void BeginAccountLink() { telemetry.BeginAccountLink(); }

        public void DisconnectAccount() { telemetry.Disconnect(); }

        private void BeginSession(SignalSnapshot snap, DateTime now)
        {
            string sourceId = "desktop:" + snap.PlatformId + ":" + snap.WindowHandle.ToInt64().ToString("x");
            session = new Session
            {
                ClientSessionId = Guid.NewGuid().ToString("N"),
                SourceId = sourceId,
                PlatformId = snap.PlatformId,
                PlatformLabel = snap.PlatformLabel,
                WindowHandle = snap.WindowHandle,
                StartedAt = now,
                MarkerWasDynamic = snap.ControlChanged &&
                                   (snap.StopSignals > 0 || snap.BusySignals > 0 || snap.DisabledComposerSignals > 0),
                LastDynamicAt = now
            };
            events.Append("waiting", session.SourceId, session.PlatformId, session.PlatformLabel,
                          snap.Score, snap.Evidence, 0, 0, 0);
            NotifyStatus("AI 正在生成");

            sessionOrdinal++;
            if (settings.Frequency <= 1 || sessionOrdinal % settings.Frequency == 0)
            {
                Session displaying = session;
                if (settings.Style != "menuBar")
                {
                    displaying.PendingReward = RewardAccount == null ? null : RewardAccount.PrepareRewardAsync(displaying.PlatformId, displaying.ClientSessionId);
                }
                SponsorOverlay overlay = new SponsorOverlay(session.PlatformLabel, settings.Style, () => { displaying.Actions++; });
                session.Overlay = overlay;
                overlay.ShowForTarget(session.WindowHandle);
            }
        }

        private void AdvanceRewardSession(bool targetForeground)
        {
            if (session.PendingReward != null && session.PendingReward.IsCompleted)
            {
                Session displaying = session;
                NativeRewardSession prepared = displaying.PendingReward.Status == TaskStatus.RanToCompletion ? displaying.PendingReward.Result : null;
                displaying.PendingReward = null;
                if (prepared != null)
                {
                    if (displaying.Overlay != null && !displaying.Overlay.IsDismissed && MonitoringEnabled)
                    {
                        displaying.Overlay.CloseForAgent();
                        displaying.Overlay.Dispose();
                        displaying.Overlay = new SponsorOverlay(displaying.PlatformLabel, settings.Style, () => { displaying.Actions++; }, prepared.DisplayCreative);
                        displaying.Reward = prepared;
                        displaying.Overlay.ShowForTarget(displaying.WindowHandle);
                    }
                    else
                    {
                        prepared.EndAsync();
                    }
                }
            }

            NativeRewardSession reward = session.Reward;
            if (reward == null) return;
            bool observable = MonitoringEnabled && settings.IsSurfaceEnabled(session.PlatformId) && targetForeground &&
                              session.Overlay != null && session.Overlay.IsPresentationVisible && !session.Overlay.IsDismissed;
            reward.Pulse(observable, WindowInspector.UserIdleMilliseconds());
        }

        private void EndSession(DateTime now, string reason)
        {
            detectionEpoch++;
            if (session != null)
            {
                if (session.Reward != null) session.Reward.EndAsync();
                if (session.PendingReward != null) EndPendingRewardAsync(session.PendingReward);
                int duration = ToIntMilliseconds(now - session.StartedAt);
                int visible = session.Overlay == null ? 0 : session.Overlay.VisibleMilliseconds;
                int actions = session.Actions;
                var evidence = new Dictionary<string, object>();
                evidence["endReason"] = reason;
                evidence["actions"] = actions;
                if (session.Overlay != null)
                {
                    session.Overlay.CloseForAgent();
                    session.Overlay.Dispose();
                    session.Overlay = null;
                }
                events.Append("idle", session.SourceId, session.PlatformId, session.PlatformLabel,
                              0, evidence, duration, visible, actions);
                if (AttentionCompleted != null)
                {
                    AttentionCompleted(this, new NativeAttentionCompletedEventArgs
                    {
                        ClientSessionId = session.ClientSessionId,
                        PlatformId = session.PlatformId,
                        DurationMilliseconds = duration,
                        VisibleMilliseconds = visible,
                        ActionCount = actions,
                        CloseReason = reason,
                        InputIdleMilliseconds = WindowInspector.UserIdleMilliseconds()
                    });
                }
                session = null;
                NotifyStatus("生成已结束");
                lifecycle.Reset();
            }
        }

        private static async Task EndPendingRewardAsync(Task<NativeRewardSession> pending)
        {
            try
            {
                NativeRewardSession reward = await pending;
                if (reward != null) await reward.EndAsync();
            }
            catch
            {
            }
        }

        private object HandleRequest(string path, Dictionary<string, string> query, string body)
        {
            switch (path)
            {
                case "/health":
                    lock (gate)
                    {
                        var health = new Dictionary<string, object>();
                        health["ok"] = true;
                        health["version"] = "0.7.0-stable";
                        health["pid"] = Process.GetCurrentProcess().Id;
                        health["uptimeMs"] = ToIntMilliseconds(DateTime.UtcNow - startedAt);
                        health["active"] = session != null;
                        health["platformId"] = session == null ? "" : session.PlatformId;
                        health["lastEventId"] = events.LastId;
                        return health;
                    }
                case "/config":
                {
                    string adSource = Get(query, "adSource", "");
                    if (!string.IsNullOrEmpty(adSource)) SetAdSource(adSource);
                    return ConfigPayload();
                }
                case "/snapshot":
                    return SnapshotPayload();
                case "/events":
                {
                    long since = ParseLong(query, "since", 0);
                    return new Dictionary<string, object>
                    {
                        { "events", events.Since(since, 200) },
                        { "lastEventId", events.LastId }
                    };
                }
                case "/native-start":
                    return QueueNativeBrowserRequest("start", query);
                case "/native-end":
                    return QueueNativeBrowserRequest("end", query);
                case "/test":
                    return InjectTest(query);
                default:
                    return new Dictionary<string, object> { { "ok", false }, { "reason", "not-found" } };
            }
        }

        private object HandleBridgeRequest(string path, Dictionary<string, string> query, string body)
        {
            switch (path)
            {
                case "/health":
                    return new Dictionary<string, object> {
                        { "ok", true },
                        { "port", 17321 },
                        { "eventCount", bridgeEvents.Count }
                    };
                case "/events":
                    return new Dictionary<string, object> { { "events", bridgeEvents.Since(ParseLong(query, "since", 0)) } };
                case "/event":
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(body ?? "{}");
                        string state = GetObjectString(data, "state", "");
                        if (state != "waiting" && state != "start" && state != "idle" && state != "end" && state != "done")
                            return new Dictionary<string, object> { { "ok", false }, { "error", "state must be waiting, start, idle, end, or done" } };
                        return new Dictionary<string, object> {
                            { "ok", true }, { "event", bridgeEvents.Append(state,
                                GetObjectString(data, "sourceId", GetObjectString(data, "source", "terminal")),
                                GetObjectString(data, "platformId", GetObjectString(data, "source", "terminal")),
                                GetObjectString(data, "platformLabel", GetObjectString(data, "platformId", "Terminal"))) }
                        };
                    }
                default:
                    return new Dictionary<string, object> { { "ok", false }, { "error", "not found" } };
            }
        }

        private static string GetObjectString(Dictionary<string, object> value, string key, string fallback)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) return fallback;
            return Convert.ToString(item);
        }

        private object ConfigPayload()
        {
            lock (gate)
            {
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "enabled", MonitoringEnabled },
                    { "adSource", settings.AdSource },
                    { "style", settings.Style },
                    { "frequency", settings.Frequency }
                };
            }
        }

        private object SnapshotPayload()
        {
            SignalSnapshot snapshot = lastSnapshot ?? SignalSnapshot.Empty();
            return new Dictionary<string, object>
            {
                { "isTarget", snapshot.IsTarget },
                { "processId", snapshot.ProcessId },
                { "processName", snapshot.ProcessName ?? "" },
                { "platformId", snapshot.PlatformId ?? "" },
                { "platformLabel", snapshot.PlatformLabel ?? "" },
                { "score", snapshot.Score },
                { "stopSignals", snapshot.StopSignals },
                { "busySignals", snapshot.BusySignals },
                { "composerSignals", snapshot.ComposerSignals },
                { "disabledComposerSignals", snapshot.DisabledComposerSignals },
                { "outputChanged", snapshot.OutputChanged },
                { "controlChanged", snapshot.ControlChanged },
                { "userInputRecently", snapshot.UserInputRecently },
                { "focusedEdit", snapshot.FocusedEdit },
                { "startEligible", snapshot.StartEligible },
                { "generationMarker", snapshot.GenerationMarker },
                { "evidence", snapshot.Evidence ?? new Dictionary<string, object>() }
            };
        }

        private object InjectTest(Dictionary<string, string> query)
        {
            string state = Get(query, "state", "waiting");
            string platformId = Get(query, "platformId", "spare-signal-harness");
            string label = Get(query, "platformLabel", "Spare Signal Harness");
            string sourceId = Get(query, "sourceId", "test:" + platformId);
            int duration = ParseInt(query, "durationMs", 4000);
            int visible = ParseInt(query, "visibleMs", 3000);
            int actions = ParseInt(query, "actions", 1);
            Dictionary<string, object> evidence = new Dictionary<string, object>();
            evidence["test"] = true;
            evidence["source"] = "local-http";
            bool ended = state == "idle" || state == "end" || state == "done";
            var item = events.Append(state, sourceId, platformId, label, 5, evidence,
                                     ended ? duration : 0, ended ? visible : 0, ended ? actions : 0);
            return new Dictionary<string, object> { { "ok", true }, { "event", item } };
        }

        private object QueueNativeBrowserRequest(string action, Dictionary<string, string> query)
        {
            var request = new NativeBrowserRequest(action, query);
            lock (nativeBrowserRequestGate)
            {
                nativeBrowserRequests.Enqueue(request);
            }
            if (!request.Completed.WaitOne(1400))
                return new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "native-ui-timeout" } };
            Dictionary<string, object> response = request.Response;
            if (response == null) response = new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "native-ui-unavailable" } };
            return response;
        }

        private void ProcessNativeBrowserRequests(DateTime now)
        {
            List<NativeBrowserRequest> pending = new List<NativeBrowserRequest>();
            lock (nativeBrowserRequestGate)
            {
                while (nativeBrowserRequests.Count > 0)
                    pending.Add(nativeBrowserRequests.Dequeue());
            }
            foreach (NativeBrowserRequest request in pending)
            {
                try
                {
                    if (string.Equals(request.Action, "start", StringComparison.OrdinalIgnoreCase))
                        request.Response = BeginNativeBrowserSession(request, now);
                    else if (string.Equals(request.Action, "end", StringComparison.OrdinalIgnoreCase))
                        request.Response = EndNativeBrowserSession(request, now, "browser-complete");
                    else
                        request.Response = new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "unknown-native-action" } };
                }
                catch (Exception exception)
                {
                    request.Response = new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", exception.Message } };
                }
                finally
                {
                    request.Completed.Set();
                }
            }
        }

        private Dictionary<string, object> BeginNativeBrowserSession(NativeBrowserRequest request, DateTime now)
        {
            if (!MonitoringEnabled)
                return new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "service-paused" } };
            string sourceId = Get(request.Query, "sourceId", "web-" + Guid.NewGuid().ToString("N"));
            NativeBrowserSession existing;
            if (nativeBrowserSessions.TryGetValue(sourceId, out existing))
                return NativeBrowserResponse(existing, true);

            WindowIdentity identity = WindowInspector.GetForegroundIdentity();
            if (!identity.Valid)
                return new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "browser-window-not-foreground" } };
            string surface = BrowserSurfaceId(identity.ProcessName);
            if (!string.IsNullOrEmpty(surface) && !settings.IsSurfaceEnabled(surface))
                return new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "browser-surface-disabled" } };

            var session = new NativeBrowserSession
            {
                SourceId = sourceId,
                PlatformId = Get(request.Query, "platformId", "web-ai"),
                PlatformLabel = Get(request.Query, "platformLabel", "AI 网页"),
                WindowHandle = identity.Handle,
                StartedAt = now,
                BrowserSurface = surface
            };
            var creative = new SponsorCreative
            {
                Label = Get(request.Query, "campaignLabel", "广告"),
                Brand = Get(request.Query, "brand", "SPARE MEDIA"),
                Title = Get(request.Query, "title", "注意力，不必被浪费。"),
                Body = Get(request.Query, "body", "品牌内容仅在 AI 等待期间展示。"),
                Cta = Get(request.Query, "cta", "了解更多"),
                Url = Get(request.Query, "url", "https://brand.example/")
            };
            session.Overlay = new SponsorOverlay(session.PlatformLabel, settings.Style, () => { session.Actions++; }, creative);
            session.Overlay.ShowForTarget(session.WindowHandle);
            nativeBrowserSessions[sourceId] = session;
            NotifyStatus("AI 正在生成");
            var evidence = new Dictionary<string, object>();
            evidence["nativeDisplayOnly"] = true;
            evidence["channel"] = "browser-extension";
            evidence["browserSurface"] = surface ?? "";
            events.Append("waiting", "web-native:" + sourceId, session.PlatformId, session.PlatformLabel,
                          5, evidence, 0, 0, 0);
            return NativeBrowserResponse(session, true);
        }

        private Dictionary<string, object> EndNativeBrowserSession(NativeBrowserRequest request, DateTime now, string reason)
        {
            string sourceId = Get(request.Query, "sourceId", "");
            NativeBrowserSession session;
            if (string.IsNullOrEmpty(sourceId) || !nativeBrowserSessions.TryGetValue(sourceId, out session))
                return new Dictionary<string, object> { { "ok", false }, { "nativeDisplay", false }, { "reason", "native-session-missing" } };
            return FinishNativeBrowserSession(session, now, reason, ParseInt(request.Query, "durationMs", 0));
        }

        private Dictionary<string, object> FinishNativeBrowserSession(NativeBrowserSession session, DateTime now, string reason, int requestedDuration)
        {
            int duration = requestedDuration > 0 ? requestedDuration : ToIntMilliseconds(now - session.StartedAt);
            int visible = session.Overlay == null ? 0 : session.Overlay.VisibleMilliseconds;
            int actions = session.Actions;
            if (session.Overlay != null)
            {
                session.Overlay.CloseForAgent();
                session.Overlay.Dispose();
                session.Overlay = null;
            }
            nativeBrowserSessions.Remove(session.SourceId);
            NotifyStatus("生成已结束");
            var evidence = new Dictionary<string, object>();
            evidence["nativeDisplayOnly"] = true;
            evidence["channel"] = "browser-extension";
            evidence["endReason"] = reason;
            evidence["actions"] = actions;
            events.Append("idle", "web-native:" + session.SourceId, session.PlatformId, session.PlatformLabel,
                          0, evidence, duration, visible, actions);
            return NativeBrowserResponse(session, true, duration, visible, actions);
        }

        private static Dictionary<string, object> NativeBrowserResponse(NativeBrowserSession session, bool ok)
        {
            int visible = session.Overlay == null ? 0 : session.Overlay.VisibleMilliseconds;
            return NativeBrowserResponse(session, ok, 0, visible, session.Actions);
        }

        private static Dictionary<string, object> NativeBrowserResponse(NativeBrowserSession session, bool ok, int duration, int visible, int actions)
        {
            return new Dictionary<string, object>
            {
                { "ok", ok }, { "nativeDisplay", ok }, { "sourceId", session.SourceId },
                { "durationMs", duration }, { "visibleMs", visible }, { "actions", actions }
            };
        }

        private void PulseNativeBrowserSessions()
        {
            if (nativeBrowserSessions.Count == 0) return;
            WindowIdentity foreground = WindowInspector.GetForegroundIdentity();
            foreach (NativeBrowserSession session in nativeBrowserSessions.Values.ToArray())
            {
                if (session.Overlay == null) continue;
                bool active = foreground.Valid && foreground.Handle == session.WindowHandle;
                session.Overlay.Pulse(active);
            }
        }

        private void EndAllNativeBrowserSessions(DateTime now, string reason)
        {
            foreach (NativeBrowserSession session in nativeBrowserSessions.Values.ToArray())
                FinishNativeBrowserSession(session, now, reason, 0);
        }

        private static string BrowserSurfaceId(string processName)
        {
            string name = (processName ?? "").ToLowerInvariant();
            if (name.IndexOf("edge", StringComparison.OrdinalIgnoreCase) >= 0) return "edge";
            if (name.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0) return "chrome";
            return "";
        }

        public AgentDashboardSnapshot GetDashboardSnapshot()
        {
            List<Dictionary<string, object>> recent = events.Snapshot();
            AgentDashboardSnapshot result = new AgentDashboardSnapshot();
            lock (gate)
            {
                result.Enabled = settings.Enabled;
                result.PausedOnBattery = settings.Enabled && !MonitoringEnabled;
                result.Active = session != null;
                result.ActivePlatform = session == null ? "" : session.PlatformLabel;
                result.ActivePlatformId = session == null ? "" : session.PlatformId;
                result.ActiveVisibleMilliseconds = session != null && session.Overlay != null ? session.Overlay.VisibleMilliseconds : 0;
                result.SnapshotPlatform = lastSnapshot == null ? "" : lastSnapshot.PlatformLabel;
                result.SnapshotScore = lastSnapshot != null ? lastSnapshot.Score : 0;
                result.Frequency = settings.Frequency;
                result.Style = settings.Style;
                result.AdSource = settings.AdSource;
                result.LastEventId = events.LastId;
            }

            DateTime today = DateTime.Today;
            foreach (Dictionary<string, object> item in recent)
            {
                int visible = GetDictionaryInt(item, "visibleMs");
                if (visible > 0) result.TotalVisibleMilliseconds += visible;
                string state = GetDictionaryString(item, "state");
                if (string.Equals(state, "idle", StringComparison.OrdinalIgnoreCase) && visible > 0)
                {
                    result.QualifiedViews++;
                    DateTime createdAt;
                    if (DateTime.TryParse(GetDictionaryString(item, "createdAt"), out createdAt))
                    {
                        if (createdAt.ToLocalTime().Date == today) result.TodayQualifiedViews++;
                    }
                }
            }
            result.RecentEvents = recent
                .OrderByDescending(item => GetDictionaryString(item, "createdAt"))
                .Take(12)
                .Select(item => new Dictionary<string, object>(item))
                .ToList();
            return result;
        }

        public bool IsSurfaceEnabled(string surfaceId)
        {
            lock (gate) { return settings.IsSurfaceEnabled(surfaceId); }
        }

        public void SetEnabled(bool enabled)
        {
            lock (gate)
            {
                settings.Enabled = enabled;
                detectionEpoch++;
                if (!enabled) lifecycle.Reset();
                settings.Save();
                if (!enabled && session != null) EndSession(DateTime.UtcNow, "service-paused");
            }
        }

        private void NotifyStatus(string message)
        {
            if (settings.ShowNotifications && StatusNotification != null)
                StatusNotification(Localizer.T(message));
        }

        internal AgentSettings GetPreferences()
        {
            lock (gate)
            {
                return new AgentSettings
                {
                    Enabled = settings.Enabled,
                    Style = settings.Style,
                    Frequency = settings.Frequency,
                    Language = settings.Language,
                    Appearance = settings.Appearance,
                    LaunchAtLogin = settings.LaunchAtLogin,
                    ShowNotifications = settings.ShowNotifications,
                    PauseOnBattery = settings.PauseOnBattery
                };
            }
        }

        internal void SetAppearance(string appearance)
        {
            lock (gate)
            {
                settings.Appearance = appearance;
                settings.Save();
                WorkspaceAppearance.UserAppearance = settings.Appearance;
            }
        }

        internal void SetShowNotifications(bool enabled)
        {
            lock (gate) { settings.ShowNotifications = enabled; settings.Save(); }
        }

        internal void SetPauseOnBattery(bool enabled)
        {
            lock (gate) { settings.PauseOnBattery = enabled; detectionEpoch++; settings.Save(); }
        }

        internal bool SetLaunchAtLogin(bool enabled)
        {
            try
            {
                if (enabled && !SpareSetupManager.InstallStartup(AppDomain.CurrentDomain.BaseDirectory, true))
                    return false;
                if (!enabled)
                {
                    string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                    File.Delete(Path.Combine(startup, "Spare Desktop Agent.lnk"));
                    File.Delete(Path.Combine(startup, "Spare Desktop Agent.cmd"));
                }
                lock (gate) { settings.LaunchAtLogin = enabled; settings.Save(); }
                return true;
            }
            catch { return false; }
        }

        public void SetSurfaceEnabled(string surfaceId, bool enabled)
        {
            lock (gate)
            {
                settings.SetSurfaceEnabled(surfaceId, enabled);
                detectionEpoch++;
                if (!enabled)
                {
                    if (lifecycle.ActiveWindow == IntPtr.Zero || lifecycle.ActivePlatform == surfaceId)
                        lifecycle.Reset();
                }
                settings.Save();
                if (!enabled && session != null && string.Equals(session.PlatformId, surfaceId, StringComparison.OrdinalIgnoreCase))
                    EndSession(DateTime.UtcNow, "surface-disabled");
            }
        }

        public void SetAdStyle(string style)
        {
            lock (gate) { settings.Style = string.IsNullOrEmpty(style) ? "miniWindow" : style; settings.Save(); }
        }

        public void SetFrequency(int frequency)
        {
            lock (gate) { settings.Frequency = frequency; settings.Save(); }
        }

        public string GetLanguage()
        {
            lock (gate) { return settings.Language; }
        }

        public void SetLanguage(string language)
        {
            EventHandler changed;
            lock (gate)
            {
                settings.Language = string.IsNullOrEmpty(language) ? "system" : language;
                settings.Save();
                Localizer.SetLanguage(settings.Language);
                if (session != null && session.Overlay != null) session.Overlay.RefreshLanguage();
                if (previewOverlay != null) previewOverlay.RefreshLanguage();
                foreach (NativeBrowserSession nativeSession in nativeBrowserSessions.Values)
                    if (nativeSession.Overlay != null) nativeSession.Overlay.RefreshLanguage();
                changed = LanguageChanged;
            }
            if (changed != null) changed(this, EventArgs.Empty);
        }

        public void SetAdSource(string source)
        {
            lock (gate) { settings.AdSource = source; settings.Save(); }
        }

        public void RefreshSnapshot()
        {
        }

        public string GetDetectionStatus(string surface)
        {
            lock (gate)
            {
                if (!MonitoringEnabled || !settings.IsSurfaceEnabled(surface)) return "识别已暂停";
                if (surface == "codex-desktop") return "通过 Codex 生命周期插件接入";
                if (session != null && session.PlatformId == surface) return "等待会话进行中";
                if (lastSnapshot.PlatformId == surface) return lastSnapshot.InspectionAvailable ? "控件可访问 · 等待生成" : "控件不可访问 · 请检查客户端";
                return "待检测 · 请打开 AI 客户端";
            }
        }

        public void ShowPreview(IntPtr targetHandle)
        {
            lock (gate)
            {
                ClosePreview();
                IntPtr target = targetHandle;
                if (target == IntPtr.Zero)
                {
                    WindowIdentity foreground = WindowInspector.GetForegroundIdentity();
                    target = foreground.Valid ? foreground.Handle : IntPtr.Zero;
                }
                if (target == IntPtr.Zero) return;
                previewOverlay = new SponsorOverlay("Spare Preview", settings.Style, () => { }, CreateCreativeForSource(settings.AdSource));
                previewOverlay.ShowForTarget(target);
                previewEndsAt = DateTime.UtcNow.AddSeconds(6);
            }
        }

        public bool ExportEventsToCsv(string exportPath)
        {
            if (string.IsNullOrEmpty(exportPath)) return false;
            try
            {
                List<Dictionary<string, object>> recent = events.Snapshot();
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("id,state,platformId,platformLabel,createdAt,durationMs,visibleMs,actions");
                foreach (Dictionary<string, object> item in recent)
                {
                    builder.Append(CsvCell(GetDictionaryString(item, "id"))).Append(',');
                    builder.Append(CsvCell(GetDictionaryString(item, "state"))).Append(',');
                    builder.Append(CsvCell(GetDictionaryString(item, "platformId"))).Append(',');
                    builder.Append(CsvCell(GetDictionaryString(item, "platformLabel"))).Append(',');
                    builder.Append(CsvCell(GetDictionaryString(item, "createdAt"))).Append(',');
                    builder.Append(GetDictionaryInt(item, "durationMs")).Append(',');
                    builder.Append(GetDictionaryInt(item, "visibleMs")).Append(',');
                    builder.Append(GetDictionaryInt(item, "actions")).AppendLine();
                }
                File.WriteAllText(exportPath, builder.ToString(), Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }

        public void ClearEvents()
        {
            events.Clear();
        }

        public string GetDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "desktop-agent");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private void PulsePreview(DateTime now)
        {
            if (previewOverlay == null) return;
            if (now >= previewEndsAt)
            {
                ClosePreview();
                return;
            }
            previewOverlay.Pulse(true);
        }

        private void ClosePreview()
        {
            if (previewOverlay == null) return;
            try { previewOverlay.CloseForAgent(); } catch { }
            try { previewOverlay.Dispose(); } catch { }
            previewOverlay = null;
            previewEndsAt = DateTime.MinValue;
        }

        private static SponsorCreative CreateCreativeForSource(string source)
        {
            if (string.Equals(source, "local-demo", StringComparison.OrdinalIgnoreCase))
                return new SponsorCreative { Label = "广告", Brand = "NORTHSTAR STUDIO", Title = "把等待变成一段有价值的时间", Body = "仅在 AI 生成的空档显示。", Cta = "查看方案", Url = "https://brand.example/" };
            if (string.Equals(source, "network-a", StringComparison.OrdinalIgnoreCase))
                return new SponsorCreative { Label = "广告", Brand = "FIELD NOTES", Title = "给灵感留一个轻量入口", Body = "等待时间也能继续探索。", Cta = "了解更多", Url = "https://brand.example/" };
            if (string.Equals(source, "house", StringComparison.OrdinalIgnoreCase))
                return new SponsorCreative { Label = "广告", Brand = "SPARE MEDIA", Title = "注意力，不必被浪费。", Body = "品牌内容只在 AI 等待期间展示。", Cta = "了解 Spare", Url = "https://brand.example/" };
            return SponsorCreative.Default();
        }

        private static string CsvCell(string value)
        {
            string text = value ?? "";
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static string GetDictionaryString(Dictionary<string, object> item, string key)
        {
            object value;
            if (item == null || !item.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value);
        }

        private static int GetDictionaryInt(Dictionary<string, object> item, string key)
        {
            object value;
            if (item == null || !item.TryGetValue(key, out value) || value == null) return 0;
            try { return Convert.ToInt32(value); } catch { return 0; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (gate)
            {
                if (session != null) EndSession(DateTime.UtcNow, "agent-shutdown");
                EndAllNativeBrowserSessions(DateTime.UtcNow, "agent-shutdown");
                ClosePreview();
            }
            server.Stop();
            bridgeServer.Stop();
            telemetry.Dispose();
        }

        private static string Get(Dictionary<string, string> query, string key, string fallback)
        {
            string value;
            return query != null && query.TryGetValue(key, out value) && !String.IsNullOrEmpty(value) ? value : fallback;
        }

        private static int ParseInt(Dictionary<string, string> query, string key, int fallback)
        {
            int value;
            return Int32.TryParse(Get(query, key, ""), out value) ? Math.Max(0, value) : fallback;
        }

        private static long ParseLong(Dictionary<string, string> query, string key, long fallback)
        {
            long value;
            return Int64.TryParse(Get(query, key, ""), out value) ? Math.Max(0, value) : fallback;
        }

        internal static int ToIntMilliseconds(TimeSpan value)
        {
            double milliseconds = Math.Max(0, value.TotalMilliseconds);
            return milliseconds > Int32.MaxValue ? Int32.MaxValue : (int)milliseconds;
        }
    }
}
