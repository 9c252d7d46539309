using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// The device link as the panel starts it through AgentCore, against the stand-in. The test
    /// plays the browser: an xdg-open of its own, first on PATH, records the login page's URL, and
    /// the test signs in and approves on that page. A later heartbeat is reached as a restart
    /// reaches it: a new core reads the saved link and syncs at once.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class TelemetryClientTests : IDisposable
    {
        private const string Password = "correct-horse";
        private readonly ServiceFixture service;
        private readonly TemporaryDataHome home = new TemporaryDataHome();
        private readonly string previousPath = Environment.GetEnvironmentVariable("PATH");
        private readonly string opened;
        private AgentCore core;

        public TelemetryClientTests(ServiceFixture service)
        {
            this.service = service;
            string bin = Path.Combine(home.Folder, "bin");
            Directory.CreateDirectory(bin);
            opened = Path.Combine(home.Folder, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + previousPath);
            core = new AgentCore();
        }

        public void Dispose()
        {
            core.Dispose();
            Environment.SetEnvironmentVariable("PATH", previousPath);
            home.Dispose();
        }

        private string CredentialFile => Path.Combine(home.Folder, "Spare", "desktop-agent", "device-auth.dat");

        private void PollUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out: " + core.GetAccountStatus());
                core.Poll();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private void Restart()
        {
            core.Dispose();
            core = new AgentCore();
        }

        /// <summary>An event in the ledger through the local API's test endpoint.</summary>
        private static void Record(string query)
        {
            using (var client = new WebClient()) client.DownloadString("http://127.0.0.1:17323/test?" + query);
        }

        private const string IdleView = "state=idle&durationMs=5000&visibleMs=2000";

        private List<Dictionary<string, object>> Devices() =>
            new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(service.Send("GET", "/__admin/devices").Body);

        private Dictionary<string, object> Device(string id) => Devices().Single(device => (string)device["id"] == id);

        private static int Uploaded(Dictionary<string, object> device) => ((System.Collections.IEnumerable)device["attention"]).Cast<object>().Count();

        /// <summary>A user with an e-mail account links this core's device in the browser; gives the device's id.</summary>
        private async Task<string> LinkInTheBrowser()
        {
            string email = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@mail.test";
            using (var account = new NativeAccountService())
            {
                await account.AuthenticateAsync(email, Password, NativeAccountIntent.Register, Password, true);
                Assert.True(SpinWait.SpinUntil(() => service.Log.Contains("mail to=" + email + " "), 10000));
                await account.VerifyAsync(service.MailedCode(email));
                Assert.Null(account.State.Error);
            }
            core.BeginAccountLink();
            PollUntil(() => File.Exists(opened));
            string url = File.ReadAllLines(opened).Last();
            Assert.StartsWith(service.BaseUrl + "/login/user?next=", url);
            var page = service.Send("GET", url.Substring(service.BaseUrl.Length));
            string next = Regex.Match(page.Body, "name=\"next\" value=\"([^\"]+)\"").Groups[1].Value;
            var approved = service.Send("POST", "/login/user", "next=" + Uri.EscapeDataString(next) + "&email=" + Uri.EscapeDataString(email)
                + "&password=" + Password, "application/x-www-form-urlencoded");
            Assert.Equal(200, approved.Status);
            PollUntil(() => core.IsAccountConnected());
            return (string)Devices().Single(device => (string)device["email"] == email && (string)device["kind"] == "linked")["id"];
        }

        [Fact]
        public async Task LinkedInTheBrowserTheDeviceUploadsItsIdleViewsAndStatusUntilDisconnected()
        {
            Record(IdleView);
            Record("state=waiting");
            string device = await LinkInTheBrowser();
            Assert.True(File.Exists(CredentialFile));
            PollUntil(() => Device(device)["status"] != null);
            Dictionary<string, object> linked = Device(device);
            // Only the idle view is attention; the waiting event moves the watermark without an upload.
            Assert.Equal(1, Uploaded(linked));
            Assert.Equal(true, ((Dictionary<string, object>)linked["consent"])["base"]);
            Assert.Equal("0.7.0", ((Dictionary<string, object>)linked["status"])["appVersion"]);

            // The diagnostics page offers "Disconnect account" while linked; it ends the link and
            // keeps the e-mail account.
            using (var account = new NativeAccountService())
            using (var panel = new SpareControlPanel(core, account, true))
            {
                panel.Show();
                typeof(SpareControlPanel).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { "diagnostics" });
                Button disconnect = SpareControlPanelTests.Field<Button>(panel, "accountDisconnectButton");
                Assert.True(disconnect.Visible);
                disconnect.PerformClick();
                Assert.False(disconnect.Visible);
                Assert.False(account.State.IsGuest);
            }
            Assert.False(core.IsAccountConnected());
            Assert.False(File.Exists(CredentialFile));
            Restart();
            Assert.False(core.IsAccountConnected());
        }

        [Fact]
        public async Task ADisconnectDuringAnUploadIsNotUndoneByTheSync()
        {
            string device = await LinkInTheBrowser();
            PollUntil(() => Device(device)["status"] != null);
            // The saved link after a restart; the user disconnects while its sync holds a batch.
            using (var client = new SpareTelemetryClient())
            {
                var finished = new ManualResetEventSlim();
                client.Pulse(() => { finished.Set(); return null; }, (since, limit) =>
                {
                    client.Disconnect();
                    return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", since + 1 }, { "state", "idle" }, { "visibleMs", 2000 } } };
                });
                Assert.True(finished.Wait(20000));
            }
            Assert.False(File.Exists(CredentialFile));
        }

        [Fact]
        public async Task ARefusedTokenClearsTheLinkAndAReauthorizationIsSignedWithTheStoredKey()
        {
            string device = await LinkInTheBrowser();
            PollUntil(() => Device(device)["status"] != null);

            // 409: the next heartbeat re-authorizes with the device key saved at the link.
            service.Send("POST", "/__admin/reauthorize?device=" + device, "");
            Restart();
            PollUntil(() => core.GetAccountStatus() == "已连接 · 已恢复上报权限");
            Assert.Equal(false, Device(device)["reauthorize"]);
            // Re-authorized, it reports again after the next restart.
            Record(IdleView);
            Restart();
            PollUntil(() => Uploaded(Device(device)) == 1);

            // 401: the service no longer takes the token; the link and its file are cleared.
            service.Send("POST", "/__admin/revoke?device=" + device, "");
            Restart();
            // The link is dropped from memory first, then its file.
            PollUntil(() => !core.IsAccountConnected() && !File.Exists(CredentialFile));
            Assert.Equal("连接失效，请重新登录 · Spare 账户已移除后续上报权限。", core.GetAccountStatus());
            Localizer.SetLanguage("en");
            Assert.Equal("Connection expired; sign in again · The Spare account withdrew permission to report.", Localizer.T(core.GetAccountStatus()));
        }
    }
}
