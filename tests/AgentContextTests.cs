using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>The tray as the program builds it; its menu is reached through the context's own items.</summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class AgentContextTests
    {
        [Fact]
        public void TrayMenuOpensThePanelPausesAndResumesTheServiceAndExits()
        {
            using (new TemporaryDataHome())
            {
                var context = new AgentContext(false);
                T Field<T>(string name) => (T)typeof(AgentContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                var panel = Field<SpareControlPanel>("panel");
                var core = Field<AgentCore>("core");
                Assert.False(panel.Visible);

                Field<ToolStripMenuItem>("openSpareItem").PerformClick();
                Assert.True(panel.Visible);
                Field<ToolStripMenuItem>("pauseServiceItem").PerformClick();
                Assert.False(core.GetDashboardSnapshot().Enabled);
                Field<ToolStripMenuItem>("resumeServiceItem").PerformClick();
                Assert.True(core.GetDashboardSnapshot().Enabled);
                Field<ToolStripMenuItem>("exitItem").PerformClick();
                Assert.True(panel.IsDisposed);
                Assert.False(Field<NotifyIcon>("tray").Visible);
            }
        }
    }
}
