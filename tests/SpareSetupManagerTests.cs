/*
 * Runs the setup routine against a temporary data home with the report language fixed, so its
 * display text can be matched exactly. With default settings, the report enables launch at login,
 * lists two browsers and two ports in a set order, and prints five lines. With launch at login
 * saved as off first, no startup entry is made and the first line reports it as off.
 */
using System;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>The setup report, in Chinese, the language its texts are written in.</summary>
    public class SpareSetupManagerTests
    {
        [Fact]
        public void RunReportsStartupBrowsersAndPorts()
        {
            using (new TemporaryDataHome())
            {
                Localizer.SetLanguage("zh-Hans");
                SetupReport report = SpareSetupManager.Run();

                Assert.True(report.LaunchAtLogin);
                // Assert.Equal compares sequences, so both key collections must come out in
                // exactly this order.
                Assert.Equal(new[] { "chrome", "edge" }, report.Browsers.Keys);
                Assert.Equal(new[] { 17323, 17321 }, report.Ports.Keys);
                string[] lines = report.ToDisplayText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Equal(5, lines.Length);
                // The fourth line describes the first port, 17323.
                Assert.StartsWith("本地接口 17323：", lines[3]);
            }
        }

        [Fact]
        public void RunLeavesTheStartupEntryAloneWhenLaunchAtLoginIsOff()
        {
            using (new TemporaryDataHome())
            {
                Localizer.SetLanguage("zh-Hans");
                new AgentSettings { LaunchAtLogin = false }.Save();

                SetupReport report = SpareSetupManager.Run();

                Assert.False(report.StartupEntry);
                Assert.StartsWith("开机启动：已关闭", report.ToDisplayText());
            }
        }
    }
}
