using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// The device link through SpareTelemetryClient. Only its start can run here: Mono 6.8's shell
    /// execute finds xdg-open but never starts it, so opening the login page throws "Cannot find
    /// the specified file" and LinkAsync stops before the approval. The heartbeat, the refused
    /// token, re-authorization and Disconnect all need the credentials only a finished link saves.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class TelemetryClientTests
    {
        private readonly ServiceFixture service;

        public TelemetryClientTests(ServiceFixture service) { this.service = service; }

        private int PendingLinks() =>
            Regex.Matches(service.Send("GET", "/__admin/links").Body, "\"label\":\"Spare for Windows\",\"status\":\"pending\"").Count;

        [Fact]
        public void AccountLinkStartsAtTheServiceWithTheDeviceKey()
        {
            using (new TemporaryDataHome())
            using (SpareTelemetryClient client = new SpareTelemetryClient())
            {
                int pending = PendingLinks();
                client.BeginAccountLink();
                // Where a browser opens, the client waits for the approval; here it fails at once.
                Assert.True(SpinWait.SpinUntil(() => !client.IsConnecting || client.Status == "请在浏览器中确认当前账户", 10000));
                // The stand-in refuses a malformed public key, so a pending link means the
                // hand-built RSA key was taken and the start reply was read as a valid flow.
                Assert.Equal(pending + 1, PendingLinks());
                Assert.NotEqual("登录服务没有返回有效的设备授权流程。", client.LastError);
                Assert.False(client.IsConnected);
            }
        }
    }
}
