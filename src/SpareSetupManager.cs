using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    /// <summary>
    /// One-click setup: the startup entry, the browsers that take the Spare extension, and the two
    /// local ports. The extension is loaded by hand in the browser, so its status is only what the
    /// agent can see: whether the browser is installed and whether its extension page was opened.
    /// </summary>
    internal static class SpareSetupManager
    {
        private const string StartupEntryName = "Spare Desktop Agent";
        private static readonly string[] BrowserIds = { "chrome", "edge" };
        // Browser id to its program, or null where it is not installed; filled by RecheckBrowsers.
        private static Dictionary<string, string> browsers;

        internal static SetupReport Run()
        {
            var report = new SetupReport();
            // A user who turned launch at login off keeps it off; an entry already there is kept.
            report.LaunchAtLogin = AgentSettings.Load().LaunchAtLogin;
            if (report.LaunchAtLogin) report.StartupEntry = InstallStartup(AppDomain.CurrentDomain.BaseDirectory, false);
            RecheckBrowsers();
            foreach (string id in BrowserIds) report.Browsers[id] = BrowserExtensionStatus(id);
            foreach (int port in new[] { 17323, 17321 }) report.Ports[port] = Answers(port);
            return report;
        }

        /// <summary>
        /// Writes the entry AgentCore.SetLaunchAtLogin deletes. Without overwrite an entry already
        /// there (the installer's shortcut or an earlier one) is left as it is.
        /// </summary>
        internal static bool InstallStartup(string baseDirectory, bool overwrite)
        {
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Mono off Windows has no Startup folder and answers an empty path.
            if (string.IsNullOrEmpty(startup)) return false;
            return WriteStartupEntry(startup, baseDirectory, overwrite);
        }

        internal static bool WriteStartupEntry(string startupFolder, string baseDirectory, bool overwrite)
        {
            try
            {
                string script = Path.Combine(startupFolder, StartupEntryName + ".cmd");
                if (!overwrite && (File.Exists(script) || File.Exists(Path.Combine(startupFolder, StartupEntryName + ".lnk"))))
                    return true;
                Directory.CreateDirectory(startupFolder);
                string exe = Path.Combine(baseDirectory, "SpareDesktopAgent.exe");
                // UTF-8 code page first, so a user folder with Chinese characters reaches cmd intact.
                File.WriteAllText(script,
                    "@echo off\r\nchcp 65001 >nul\r\nstart \"\" \"" + exe + "\" --background\r\n",
                    new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        internal static void RecheckBrowsers()
        {
            var found = new Dictionary<string, string>();
            foreach (string id in BrowserIds) found[id] = FindBrowser(id);
            browsers = found;
        }

        internal static string BrowserExtensionStatus(string browser)
        {
            if (BrowserProgram(browser) == null) return "未检测到此浏览器";
            return File.Exists(SetupMarker(browser)) ? "已打开扩展管理页 · 加载扩展后即可识别网页" : "扩展尚未配置";
        }

        internal static bool BrowserNeedsSetup(string browser)
        {
            return BrowserProgram(browser) != null && !File.Exists(SetupMarker(browser));
        }

        internal static void OpenBrowserInstallPage(string browser)
        {
            string managerUrl = browser == "edge" ? "edge://extensions/" : "chrome://extensions/";
            string extensionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser-extension");
            new BrowserExtensionSetupForm(browser, extensionPath, () =>
            {
                // Where no program was found the name is left to the shell's App Paths.
                Process.Start(BrowserProgram(browser) ?? (browser == "edge" ? "msedge" : "chrome"), managerUrl);
                string marker = SetupMarker(browser);
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            }).Show();
        }

        /// <summary>The Codex lifecycle plugin ships beside the agent in the full package.</summary>
        internal static void OpenIntegrationSetup()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrations");
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            Process.Start(folder);
        }

        private static string BrowserProgram(string browser)
        {
            if (browsers == null) RecheckBrowsers();
            string path;
            return browsers.TryGetValue(browser ?? "", out path) ? path : null;
        }

        private static string FindBrowser(string browser)
        {
            string[] relative = browser == "edge"
                ? new[] { "Microsoft", "Edge", "Application", "msedge.exe" }
                : new[] { "Google", "Chrome", "Application", "chrome.exe" };
            foreach (Environment.SpecialFolder root in new[] {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.LocalApplicationData })
            {
                string folder = Environment.GetFolderPath(root);
                if (folder.Length == 0) continue;
                string path = Path.Combine(folder, Path.Combine(relative));
                if (File.Exists(path)) return path;
            }
            return null;
        }

        // Kept in the agent's data folder, so a finished setup is not asked for again after a restart.
        private static string SetupMarker(string browser)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Spare", "desktop-agent", "extension-page-" + browser);
        }

        private static bool Answers(int port)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/health");
                request.Proxy = null;
                request.Timeout = 1500;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var health = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    object ok;
                    return health != null && health.TryGetValue("ok", out ok) && Equals(ok, true);
                }
            }
            catch { return false; }
        }
    }
}
