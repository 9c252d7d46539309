using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    [Collection(ServiceFixture.Collection)]
    public sealed class LocalizedPanelTests
    {
        private static readonly Regex Chinese = new Regex("[\\u3400-\\u9fff\\uff00-\\uffef]");

        internal static void Collect(Control control, string page, List<string> left)
        {
            var texts = new List<string> { control.Text };
            if (control is ComboBox picker) foreach (object item in picker.Items) texts.Add(item.ToString());
            foreach (string text in texts)
                // The language picker names Chinese in Chinese, as every language picker does.
                if (text != null && Chinese.IsMatch(text.Replace("简体中文", "")))
                    left.Add(page + ": " + text);
            foreach (Control child in control.Controls) Collect(child, page, left);
        }

        [Theory]
        [InlineData("en")]
        [InlineData("fr")]
        public void EveryPageOfThePanelShowsNoChineseText(string language)
        {
            string[] pages = { "overview", "installer", "integrations", "experience", "earnings", "activity",
                "account", "settings", "settings-advanced", "diagnostics", "setup", "store", "account-link" };
            var left = new List<string>();
            string found = Localizer.Language;
            Localizer.SetLanguage(language);
            try
            {
                using (var panel = new SpareControlPanel(null, null, true))
                {
                    panel.Show();
                    foreach (string page in pages)
                    {
                        panel.PrepareUiVerification(new NativeAccountState(), page, 0);
                        Application.DoEvents();
                        Collect(panel, page, left);
                    }
                }
            }
            finally
            {
                Localizer.SetLanguage(found);
            }
            Assert.Empty(left);
        }
    }
}
