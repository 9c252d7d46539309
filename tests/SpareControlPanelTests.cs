using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    [Collection(ServiceFixture.Collection)]
    public class SpareControlPanelTests
    {
        private static readonly string[] PageKeys = { "overview", "installer", "integrations", "experience", "earnings", "activity",
            "account", "settings", "settings-advanced", "diagnostics", "setup", "store", "account-link" };

        private static SpareControlPanel Isolated()
        {
            SpareControlPanel panel = new SpareControlPanel(null, null, true);
            panel.Show();
            return panel;
        }

        private static T Field<T>(SpareControlPanel panel, string name)
        {
            return (T)typeof(SpareControlPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
        }

        private static string Shown(SpareControlPanel panel)
        {
            return Field<Dictionary<string, Panel>>(panel, "pages").Single(page => page.Value.Visible).Key;
        }

        [Fact]
        public void EveryPageOpensAloneByItsKey()
        {
            using (SpareControlPanel panel = Isolated())
                foreach (string key in PageKeys)
                {
                    panel.PrepareUiVerification(new NativeAccountState(), key, 0);
                    Assert.Equal(key, Shown(panel));
                    Assert.StartsWith("Spare — ", panel.Text);
                }
        }

        [Fact]
        public void NavigationAndShortcutsOpenTheirPages()
        {
            using (SpareControlPanel panel = Isolated())
            {
                panel.PrepareMacReferenceVerification();
                panel.PrepareUiVerification(new NativeAccountState(), "overview", 0);
                Assert.Equal(5, panel.VerificationNavigationCount);
                Assert.True(panel.VerificationNavigationCaptionsVisible);
                Assert.True(panel.VerificationBrandHeaderVisible);
                Dictionary<string, Button> navigation = Field<Dictionary<string, Button>>(panel, "navButtons");
                navigation["settings"].PerformClick();
                Assert.Equal("settings", Shown(panel));
                navigation["ai-center"].PerformClick();
                Assert.Equal("installer", Shown(panel));
                MethodInfo command = typeof(SpareControlPanel).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
                command.Invoke(panel, new object[] { new Message(), Keys.Control | Keys.D3 });
                Assert.Equal("earnings", Shown(panel));
            }
        }

        [Fact]
        public void ButtonsThatNameAPageOpenIt()
        {
            using (SpareControlPanel panel = Isolated())
            {
                panel.PrepareUiVerification(new NativeAccountState(), "diagnostics", 0);
                // The diagnostics account panel leads to the device link, not to the e-mail account page.
                Field<Button>(panel, "accountConnectButton").PerformClick();
                Assert.Equal("account-link", Shown(panel));
                panel.PrepareUiVerification(new NativeAccountState(), "settings-advanced", 0);
                ((Button)panel.Controls.Find("settingsDestination.setup", true).Single()).PerformClick();
                Assert.Equal("setup", Shown(panel));
            }
        }

        [Fact]
        public void AccountAndEarningsFollowTheState()
        {
            using (SpareControlPanel panel = Isolated())
            {
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = true, VerificationRequired = true }, "account", 0);
                Assert.True(Field<TextBox>(panel, "accountCode").Visible);
                Assert.False(Field<TextBox>(panel, "accountEmail").Visible);
                NativeEarnings earnings = new NativeEarnings { pendingMicros = "1500000", availableMicros = "x", paidMicros = "0", todayMicros = "0", accountStatus = "normal" };
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = false, EarningsEligible = true, Earnings = earnings }, "earnings", 0);
                Label[] amounts = Field<Label[]>(panel, "settledAmounts");
                Assert.Equal(new[] { "¥1.50", "—", "¥0.00", "¥0.00" }, amounts.Select(label => label.Text.Replace(',', '.')).ToArray());
            }
        }

        [Fact]
        public void AccountFieldLabelsShowOnlyBesideTheirInputsAndInsideTheCard()
        {
            using (SpareControlPanel panel = Isolated())
            {
                Control card = panel.Controls.Find("accountCard", true).Single();
                string[] captions = new[] { "邮箱地址", "密码（至少 8 位）", "确认密码", "6 位验证码" }.Select(Localizer.T).ToArray();
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = true }, "account", 0);
                Assert.All(card.Controls.OfType<Label>().Where(label => captions.Contains(label.Text) && label.Visible),
                    label => Assert.True(label.Right <= card.ClientSize.Width, label.Text));
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = true, VerificationRequired = true }, "account", 0);
                Label code = card.Controls.OfType<Label>().Single(label => captions.Contains(label.Text) && label.Visible);
                Assert.Equal(captions[3], code.Text);
                Assert.Equal(Field<TextBox>(panel, "accountCode").Top + 6, code.Top);
            }
        }

        [Fact]
        public void IntegrationTogglesSitInTheMiddleOfTheirRows()
        {
            using (SpareControlPanel panel = Isolated())
            {
                panel.PrepareUiVerification(new NativeAccountState(), "integrations", 0);
                foreach (ToggleSwitch toggle in Field<Dictionary<string, ToggleSwitch>>(panel, "surfaceToggles").Values)
                    Assert.Equal(toggle.Parent.Height - toggle.Bottom, toggle.Top);
            }
        }

        [Fact]
        public void LanguageSwitchSavesNothingElseAndCanGoBackToSystem()
        {
            using (new TemporaryDataHome())
            using (AgentCore core = new AgentCore())
            using (NativeAccountService account = new NativeAccountService())
            using (SpareControlPanel panel = new SpareControlPanel(core, account, true))
            {
                panel.Show();
                ComboBox language = (ComboBox)panel.Controls.Find("settingsLanguage", true).Single();
                language.SelectedIndex = 2;
                ((ComboBox)panel.Controls.Find("settingsStyle", true).Single()).SelectedIndex = 0;
                language.SelectedIndex = 0;
                Assert.Equal("system", core.GetLanguage());
                Assert.Equal("notification", core.GetPreferences().Style);
            }
        }

        [Fact]
        public void LivePanelSavesSettingsAndHidesOnClose()
        {
            using (AgentCore core = new AgentCore())
            using (NativeAccountService account = new NativeAccountService())
            using (SpareControlPanel panel = new SpareControlPanel(core, account, false))
            {
                panel.Show();
                int before = core.GetPreferences().Frequency;
                ComboBox frequency = (ComboBox)panel.Controls.Find("settingsFrequency", true).Single();
                frequency.SelectedIndex = before == 10 ? 0 : 3;
                Assert.Equal(before == 10 ? 1 : 10, core.GetPreferences().Frequency);
                core.SetFrequency(before);
                // The tray owns the panel: closing only hides it so the tray can open it again.
                panel.Close();
                Assert.False(panel.IsDisposed);
                Assert.False(panel.Visible);
            }
        }
    }
}
