/*
 * Loads a catalog of desktop app profiles and process names to skip, from an optional UTF-8 JSON
 * file, then merges in built-in profiles. It answers two questions: whether a process should be
 * skipped, and which profile a process belongs to. Construction order matters: built-in ignored
 * names go in first, file entries next, and built-in profiles last, so a built-in can extend a
 * file profile with the same Id. All name comparisons go through Normalize, so "Lm_Studio.EXE" and
 * "lmstudio" compare equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal sealed class ProfileCatalog
    {
        /// <summary>
        /// Holds file profiles in file order, then built-ins whose Id was absent. Match returns the
        /// first hit, so an earlier entry wins when two profiles share a process name.
        /// </summary>
        private readonly List<DesktopProfile> apps = new List<DesktopProfile>();
        /// <summary>
        /// Stores only names already passed through Normalize.
        /// </summary>
        private readonly HashSet<string> ignored =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ProfileCatalog(string path)
        {
            AddIgnored(new[]
            {
                "chrome", "msedge", "firefox", "brave", "opera", "explorer", "powershell",
                "pwsh", "cmd", "conhost", "sparedesktopagent", "applicationframehost",
                "searchhost", "shellexperiencehost"
            });

            // A missing, unreadable or malformed file leaves only the built-in ignored names and
            // profiles, because the exception is swallowed and AddDefaultsIfMissing still runs
            // afterwards.
            try
            {
                if (File.Exists(path))
                {
                    var document = new JavaScriptSerializer()
                        .Deserialize<ProfileDocument>(File.ReadAllText(path, Encoding.UTF8));
                    if (document != null)
                    {
                        AddIgnored(document.ignoredProcessNames);
                        if (document.apps != null)
                        {
                            foreach (var profile in document.apps)
                            {
                                // Profiles without an Id are dropped, since AddDefaultIfMissing
                                // finds existing entries by Id.
                                if (profile != null && !string.IsNullOrEmpty(profile.Id))
                                    apps.Add(profile);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            AddDefaultsIfMissing();
        }

        /// <summary>
        /// Skips a null list and any entry that normalizes to empty; duplicates collapse in the
        /// set.
        /// </summary>
        private void AddIgnored(IEnumerable<string> names)
        {
            if (names == null) return;
            foreach (string name in names)
            {
                string normalized = Normalize(name);
                if (!string.IsNullOrEmpty(normalized)) ignored.Add(normalized);
            }
        }

        /// <summary>
        /// A null or empty name is reported as ignored. The three hosts named below are ignored
        /// whatever the file says.
        /// </summary>
        public bool IsIgnored(string processName)
        {
            string normalized = Normalize(processName);
            if (string.IsNullOrEmpty(normalized)) return true;
            return ignored.Contains(normalized)
                || normalized == "msedgewebview2"
                || normalized == "webviewhost"
                || normalized == "runtimebroker";
        }

        /// <summary>
        /// Returns the first profile with a process name equal to the normalized process name, or
        /// null when none has one; title and executablePath play no part in the result.
        /// </summary>
        public DesktopProfile Match(string processName, string title, string executablePath)
        {
            string process = Normalize(processName);
            return apps.FirstOrDefault(app => (app.ProcessNames ?? new string[0])
                .Any(name => Normalize(name) == process));
        }

        public DesktopProfile Match(string processName, string title)
        {
            return Match(processName, title, "");
        }

        /// <summary>
        /// Each call either adds a built-in profile or, when a profile with that Id already exists
        /// (ignoring case), appends the built-in process names to it.
        /// </summary>
        private void AddDefaultsIfMissing()
        {
            AddDefaultIfMissing("codex-desktop", "Codex",
                new[] { "codex" }, new[] { "codex" }, new[] { "openai.codex" });
            AddDefaultIfMissing("spare-signal-harness", "Spare Signal Harness",
                new[] { "sparesignalharness" }, new[] { "Spare Signal Harness" }, null);
            AddDefaultIfMissing("doubao-desktop", "Doubao",
                new[] { "doubao", "doubaoapp", "doubao-desktop", "doubao browser", "豆包" },
                new[] { "doubao" }, new[] { "\\programs\\doubao\\doubao.exe" });
            AddDefaultIfMissing("claude-desktop", "Claude",
                new[] { "claude" }, new[] { "claude" }, null);
            AddDefaultIfMissing("deepseek-desktop", "DeepSeek",
                new[] { "deepseek", "deepseekapp" }, new[] { "deepseek" }, null);
            AddDefaultIfMissing("qwen-desktop", "Qwen",
                new[] { "qwen", "qwenapp", "qwenwork", "千问" }, new[] { "qwen" },
                new[] { "\\programs\\qwen\\qwen.exe" });
            AddDefaultIfMissing("kimi-desktop", "Kimi",
                new[] { "kimi", "kimiapp" }, new[] { "kimi" },
                new[] { "\\programs\\kimi\\kimi.exe" });
            AddDefaultIfMissing("glm-desktop", "GLM",
                new[] { "glm", "chatglm", "zhipu", "zcode" },
                new[] { "glm", "chatglm", "zcode" },
                new[] { "\\programs\\zcode\\zcode.exe" });
            AddDefaultIfMissing("minimax-desktop", "MiniMax",
                new[] { "minimax", "minimaxapp" }, new[] { "minimax" }, null);
            AddDefaultIfMissing("yuanbao-desktop", "Yuanbao",
                new[] { "yuanbao", "yuanbaoapp" }, new[] { "yuanbao" }, null);
            AddDefaultIfMissing("wenxiaoyan-desktop", "Wenxiaoyan",
                new[] { "wenxiaoyan", "yiyan" }, new[] { "wenxiaoyan" }, null);
            AddDefaultIfMissing("ollama-desktop", "Ollama",
                new[] { "ollama" }, new[] { "ollama" }, null);
            AddDefaultIfMissing("lmstudio-desktop", "LM Studio",
                new[] { "lm-studio", "lmstudio" }, new[] { "lm studio", "lmstudio" }, null);
        }

        private void AddDefaults()
        {
            apps.Add(new DesktopProfile
            {
                Id = "doubao-desktop",
                Label = "Doubao",
                ProcessNames = new[] { "doubao" },
                TitleKeywords = new[] { "doubao" }
            });
        }

        /// <summary>
        /// For an existing Id, only ProcessNames changes; the file's label, title and executable
        /// keywords are kept. Example: a file entry "kimi-desktop" with ["kimi2"] ends up as
        /// ["kimi2", "kimi", "kimiapp"].
        /// </summary>
        private void AddDefaultIfMissing(
            string id,
            string label,
            string[] processNames,
            string[] titleKeywords,
            string[] executableKeywords = null)
        {
            var profile = apps.FirstOrDefault(p =>
                string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (profile != null)
            {
                // Built-in entries repair stale user profiles without removing custom apps.
                profile.ProcessNames = (profile.ProcessNames ?? new string[0])
                    .Concat(processNames)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return;
            }
            if (profile == null)
            {
                apps.Add(new DesktopProfile
                {
                    Id = id,
                    Label = label,
            ProcessNames = processNames,
            TitleKeywords = titleKeywords,
            ExecutableKeywords = executableKeywords
                });
            }
        }

        /// <summary>
        /// True only when at least one executable keyword is non-empty.
        /// </summary>
        private static bool HasExecutableKeywords(DesktopProfile profile)
        {
            return profile != null && profile.ExecutableKeywords != null &&
                profile.ExecutableKeywords.Any(keyword => !string.IsNullOrEmpty(keyword));
        }

        /// <summary>
        /// Lowercases the value, strips one trailing ".exe", then removes hyphens, underscores and
        /// spaces; e.g. "Doubao-Desktop.EXE" becomes "doubaodesktop". Null yields "".
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            string result = value.ToLowerInvariant();
            if (result.EndsWith(".exe", StringComparison.Ordinal))
                result = result.Substring(0, result.Length - 4);
            return result.Replace("-", "").Replace("_", "").Replace(" ", "");
        }
    }

    /// <summary>
    /// JSON shape read by JavaScriptSerializer; field names are the JSON keys. The empty-array
    /// initializers remain when a key is absent, but an explicit null replaces them, hence the null
    /// checks in the constructor.
    /// </summary>
    internal sealed class ProfileDocument
    {
        public DesktopProfile[] apps = new DesktopProfile[0];
        public string[] ignoredProcessNames = new string[0];
    }
}
