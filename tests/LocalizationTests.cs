using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public sealed class LocalizationTests
    {
        // Chinese strings that stay as written in every language: the language picker's own name
        // for Chinese, and words the detector matches against AI apps' controls (never shown).
        private static readonly HashSet<string> KeptAsWritten = new HashSet<string>
        {
            "简体中文", "停止", "中止", "取消生成", "生成中", "正在生成", "思考", "加载"
        };

        [Fact]
        public void EveryChineseStringInTheSourceHasEnglishAndFrench()
        {
            string root = System.AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "Localizer.cs"))) root = Path.GetDirectoryName(root);
            var literal = new Regex("\"((?:[^\"\\\\\\n]|\\\\.)*)\"");
            var chinese = new Regex("[\\u3000-\\u303f\\u3400-\\u9fff\\uff00-\\uffef]");
            var missing = new List<string>();
            string found = Localizer.Language;
            try
            {
                foreach (string language in new[] { "en", "fr" })
                {
                    Localizer.SetLanguage(language);
                    foreach (string file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs"))
                        foreach (string line in File.ReadAllLines(file))
                        {
                            string code = line.TrimStart();
                            if (code.StartsWith("//") || code.StartsWith("*")) continue;
                            foreach (Match match in literal.Matches(line))
                            {
                                if (!chinese.IsMatch(match.Value)) continue;
                                string text = Regex.Unescape(match.Groups[1].Value);
                                if (!KeptAsWritten.Contains(text) && Localizer.T(text) == text)
                                    missing.Add(language + " " + Path.GetFileName(file) + ": " + text);
                            }
                        }
                }
            }
            finally
            {
                Localizer.SetLanguage(found);
            }
            Assert.Empty(missing);
        }
    }
}
