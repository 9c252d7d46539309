using System;
using System.Collections.Generic;

namespace SpareDesktopAgent
{
    /// <summary>What one run of the setup found and did, for the setup page.</summary>
    internal sealed class SetupReport
    {
        internal bool LaunchAtLogin;
        internal bool StartupEntry;
        // Browser id (chrome, edge) to its extension status, as BrowserExtensionStatus words it.
        internal readonly Dictionary<string, string> Browsers = new Dictionary<string, string>();
        // Local port to whether the agent answered /health on it.
        internal readonly Dictionary<int, bool> Ports = new Dictionary<int, bool>();

        internal string ToDisplayText()
        {
            var lines = new List<string>();
            lines.Add(Localizer.T(!LaunchAtLogin ? "开机启动：已关闭" : StartupEntry ? "开机启动：已配置" : "开机启动：无法写入启动项"));
            foreach (KeyValuePair<string, string> browser in Browsers)
                lines.Add(string.Format(Localizer.T("{0}：{1}"), browser.Key == "edge" ? "Edge" : "Chrome", Localizer.T(browser.Value)));
            foreach (KeyValuePair<int, bool> port in Ports)
                lines.Add(string.Format(Localizer.T(port.Value ? "本地接口 {0}：正常" : "本地接口 {0}：未响应"), port.Key));
            return string.Join(Environment.NewLine, lines);
        }
    }
}
