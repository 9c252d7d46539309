using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// The agent as AgentContext runs it: one core on the fixed local ports, polled on this thread
    /// with the Windows Forms queue pumped between polls. It joins the service collection so the
    /// server settings are in place before the core's clients read them.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class AgentCoreTests : IDisposable
    {
        private readonly TemporaryDataHome home = new TemporaryDataHome();
        private readonly List<Process> windows = new List<Process>();
        private AgentCore core = new AgentCore();

        public void Dispose()
        {
            core.Dispose();
            foreach (Process window in windows) { try { window.Kill(); } catch { } window.Dispose(); }
            Environment.SetEnvironmentVariable("SPARE_UIA_TREE", null);
            home.Dispose();
        }

        private void PollUntil(Func<bool> done, int seconds = 15)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                core.Poll();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private Dictionary<string, object> Call(int port, string pathAndQuery, string body = null)
        {
            Task<string> answer = Task.Run(async () =>
            {
                using (var client = new HttpClient())
                {
                    string url = "http://127.0.0.1:" + port + pathAndQuery;
                    HttpResponseMessage response = body == null ? await client.GetAsync(url)
                        : await client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                    return await response.Content.ReadAsStringAsync();
                }
            });
            PollUntil(() => answer.IsCompleted);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Result);
        }

        private List<Dictionary<string, object>> Events(long since = 0)
        {
            return ((System.Collections.IEnumerable)Call(17323, "/events?since=" + since)["events"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>An X11 window whose process is named like an AI app ("kimi"), made the foreground window.</summary>
        private IntPtr StartKimiWindow(string folder)
        {
            string exe = Path.Combine(folder, "kimi");
            File.Copy("/usr/bin/xclock", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            windows.Add(Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }));
            IntPtr handle = IntPtr.Zero;
            PollUntil(() => (handle = WindowInspector.GetForegroundIdentity().ProcessName == "kimi" ? WindowInspector.GetForegroundIdentity().Handle : IntPtr.Zero) != IntPtr.Zero);
            // With no window manager the topmost window counts as the foreground unless one has the
            // input focus; focused, the app stays in front of the card that does not take focus.
            Process.Start("xdotool", "windowfocus --sync " + handle.ToInt64()).WaitForExit();
            return handle;
        }

        private static void WriteTree(string path, bool generating)
        {
            string nodes = generating
                ? "{\"controlType\":\"Edit\",\"name\":\"Message\",\"isEnabled\":false},{\"controlType\":\"Button\",\"name\":\"Stop generating\"},{\"controlType\":\"Text\",\"name\":\"Answer\",\"bounds\":[0,0,400,60]}"
                : "{\"controlType\":\"Edit\",\"name\":\"Message\"},{\"controlType\":\"Text\",\"name\":\"Answer\",\"bounds\":[0,0,400,180]}";
            File.WriteAllText(path, "{\"kimi\":{\"children\":[" + nodes + "]}}");
        }

        /// <summary>A generating Kimi window the core has started a session for; its completions are collected.</summary>
        private List<NativeAttentionCompletedEventArgs> StartGeneratingSession(string tree)
        {
            WriteTree(tree, true);
            Environment.SetEnvironmentVariable("SPARE_UIA_TREE", tree);
            var completed = new List<NativeAttentionCompletedEventArgs>();
            core.AttentionCompleted += (sender, args) => completed.Add(args);
            StartKimiWindow(home.Folder);
            PollUntil(() => core.GetDashboardSnapshot().Active);
            return completed;
        }

        [Fact]
        public void LocalApiReportsConfiguresAndRecordsTestEvents()
        {
            Dictionary<string, object> health = Call(17323, "/health");
            Assert.Equal(true, health["ok"]);
            Assert.Equal(false, health["active"]);
            Assert.Equal("house", Call(17323, "/config?adSource=house")["adSource"]);
            Assert.Equal("house", core.GetDashboardSnapshot().AdSource);
            Assert.Equal(false, Call(17323, "/snapshot")["isTarget"]);

            var item = (Dictionary<string, object>)Call(17323, "/test?state=idle&durationMs=5000&visibleMs=2000")["event"];
            Assert.Equal(5000, item["durationMs"]);
            Assert.Equal(2000, item["visibleMs"]);
            long id = Convert.ToInt64(item["id"]);
            Assert.Equal(id, Convert.ToInt64(Call(17323, "/health")["lastEventId"]));
            Assert.Empty(Events(id));
            Assert.Equal("not-found", Call(17323, "/nothing")["reason"]);
        }

        [Fact]
        public void BrowserSessionShowsACardAndRecordsBothEventsUnlessPausedOrMissing()
        {
            Assert.Equal("native-session-missing", Call(17323, "/native-end?sourceId=none")["reason"]);
            using (var target = new Form { Text = "AI page", Bounds = new System.Drawing.Rectangle(100, 100, 900, 600) })
            {
                target.Show();
                PollUntil(() => WindowInspector.GetForegroundIdentity().Valid);
                Dictionary<string, object> started = Call(17323, "/native-start?sourceId=page-1&platformId=kimi-web&platformLabel=Kimi");
                Assert.Equal(true, started["nativeDisplay"]);
                Thread.Sleep(300);
                Dictionary<string, object> ended = Call(17323, "/native-end?sourceId=page-1&durationMs=4200");
                Assert.Equal("page-1", ended["sourceId"]);
                Assert.Equal(4200, ended["durationMs"]);
                Assert.Equal(new[] { "waiting", "idle" }, Events().Select(e => (string)e["state"]));
                Assert.Equal("web-native:page-1", Events()[1]["sourceId"]);

                core.SetEnabled(false);
                Assert.Equal("service-paused", Call(17323, "/native-start?sourceId=page-2")["reason"]);
            }
        }

        [Fact]
        public void TerminalBridgeTakesKnownStatesOnly()
        {
            Assert.Equal(17321, Call(17321, "/health")["port"]);
            Assert.Equal(false, Call(17321, "/event", "{\"state\":\"thinking\"}")["ok"]);
            Assert.Equal(true, Call(17321, "/event", "{\"state\":\"waiting\",\"source\":\"codex\"}")["ok"]);
            var events = ((System.Collections.IEnumerable)Call(17321, "/events?since=0")["events"]).Cast<object>();
            Assert.Equal("codex", ((Dictionary<string, object>)events.Single())["platformId"]);
        }

        [Fact]
        public void LedgerExportsCsvClearsAndContinuesItsIdsAfterARestart()
        {
            Call(17323, "/test?state=waiting&platformLabel=Kimi%2C%20\"web\"");
            string csv = Path.Combine(home.Folder, "events.csv");
            Assert.True(core.ExportEventsToCsv(csv));
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("id,state,platformId,platformLabel,createdAt,durationMs,visibleMs,actions", lines[0]);
            Assert.Contains("\"Kimi, \"\"web\"\"\"", lines[1]);

            core.ClearEvents();
            Assert.Empty(core.GetDashboardSnapshot().RecentEvents);
            core.Dispose();
            core = new AgentCore();
            var next = (Dictionary<string, object>)Call(17323, "/test?state=waiting")["event"];
            Assert.Equal(2L, Convert.ToInt64(next["id"]));
        }

        [Fact]
        public void DesktopGenerationStartsAShowingSessionAndEndsWhenTheAppIsDone()
        {
            string tree = Path.Combine(home.Folder, "tree.json");
            List<NativeAttentionCompletedEventArgs> completed = StartGeneratingSession(tree);
            Assert.Equal("kimi-desktop", Call(17323, "/health")["platformId"]);
            Thread.Sleep(700);
            WriteTree(tree, false);
            PollUntil(() => completed.Count == 1);

            Assert.Equal("generation-complete", completed[0].CloseReason);
            Assert.True(completed[0].VisibleMilliseconds > 0);
            List<Dictionary<string, object>> events = Events();
            Assert.Equal(new[] { "waiting", "idle" }, events.Select(e => (string)e["state"]));
            Assert.Equal("generation-complete", ((Dictionary<string, object>)events[1]["evidence"])["endReason"]);
        }

        [Theory]
        [InlineData("service-paused")]
        [InlineData("surface-disabled")]
        public void PausingTheServiceOrTheAppsSurfaceEndsARunningSession(string reason)
        {
            List<NativeAttentionCompletedEventArgs> completed = StartGeneratingSession(Path.Combine(home.Folder, "tree.json"));

            if (reason == "service-paused") core.SetEnabled(false);
            else core.SetSurfaceEnabled("kimi-desktop", false);
            PollUntil(() => completed.Count == 1);
            Assert.Equal(reason, completed[0].CloseReason);
            Assert.Equal("识别已暂停", core.GetDetectionStatus("kimi-desktop"));
            for (int i = 0; i < 10; i++) { core.Poll(); Thread.Sleep(50); }
            Assert.False(core.GetDashboardSnapshot().Active);
        }

        [Fact]
        public void DiagnoseAiWritesItsReportAndExits()
        {
            string tree = Path.Combine(home.Folder, "tree.json");
            WriteTree(tree, true);
            StartKimiWindow(home.Folder);
            string report = Path.Combine(home.Folder, "report.json");
            var start = new ProcessStartInfo("mono", "SpareDesktopAgent.exe --diagnose-ai \"" + report + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["SPARE_UIA_TREE"] = tree;
            using (Process run = Process.Start(start))
                Assert.True(run.WaitForExit(30000));
            string text = File.ReadAllText(report);
            Assert.Contains("kimi-desktop", text);
            Assert.Contains("\"stopSignals\":1", text);
        }
    }
}
