using System;
using System.IO;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class SpareSetupManagerTests
    {
        [Fact]
        public void RunReportsStartupBrowsersAndPorts()
        {
            using (new TemporaryDataHome())
            {
                SetupReport report = SpareSetupManager.Run();

                Assert.True(report.LaunchAtLogin);
                Assert.Equal(new[] { "chrome", "edge" }, report.Browsers.Keys);
                Assert.Equal(new[] { 17323, 17321 }, report.Ports.Keys);
                string[] lines = report.ToDisplayText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Equal(5, lines.Length);
                Assert.StartsWith("本地接口 17323：", lines[3]);
            }
        }

        [Fact]
        public void RunLeavesTheStartupEntryAloneWhenLaunchAtLoginIsOff()
        {
            using (new TemporaryDataHome())
            {
                new AgentSettings { LaunchAtLogin = false }.Save();

                SetupReport report = SpareSetupManager.Run();

                Assert.False(report.StartupEntry);
                Assert.StartsWith("开机启动：已关闭", report.ToDisplayText());
            }
        }

        [Fact]
        public void StartupEntryIsTheOneSetLaunchAtLoginDeletes()
        {
            string startup = Path.Combine(Path.GetTempPath(), "spare-startup-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.True(SpareSetupManager.WriteStartupEntry(startup, @"C:\Spare", true));
                string script = File.ReadAllText(Path.Combine(startup, "Spare Desktop Agent.cmd"));
                Assert.Contains("\"" + Path.Combine(@"C:\Spare", "SpareDesktopAgent.exe") + "\" --background", script);

                // The two names AgentCore.SetLaunchAtLogin(false) deletes.
                File.Delete(Path.Combine(startup, "Spare Desktop Agent.lnk"));
                File.Delete(Path.Combine(startup, "Spare Desktop Agent.cmd"));
                Assert.Empty(Directory.GetFiles(startup));
            }
            finally { Directory.Delete(startup, true); }
        }

        [Fact]
        public void AnExistingShortcutIsKeptUnlessOverwriteIsAsked()
        {
            string startup = Path.Combine(Path.GetTempPath(), "spare-startup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(startup);
            try
            {
                File.WriteAllText(Path.Combine(startup, "Spare Desktop Agent.lnk"), "");
                Assert.True(SpareSetupManager.WriteStartupEntry(startup, "/opt/spare", false));
                Assert.False(File.Exists(Path.Combine(startup, "Spare Desktop Agent.cmd")));

                Assert.True(SpareSetupManager.WriteStartupEntry(startup, "/opt/spare", true));
                Assert.True(File.Exists(Path.Combine(startup, "Spare Desktop Agent.cmd")));
            }
            finally { Directory.Delete(startup, true); }
        }
    }
}
