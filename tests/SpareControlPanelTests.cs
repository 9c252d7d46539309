/*
 * Drives the control panel's WinForms UI inside the test process through its verification hooks
 * and by reflection on private fields, methods and timers. Isolated panels get no core or account
 * service. Live panels get an AgentCore and NativeAccountService over a temporary data home, so
 * anything saved lands in a throwaway folder. Tests in the ServiceFixture collection do not run in
 * parallel with each other. The shown page is whichever entry of the private pages dictionary is
 * visible. Timer-driven work is forced by invoking the refresh timer's tick and pumping messages
 * until the pickers' debounce timers stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    [Collection(ServiceFixture.Collection)]
    public class SpareControlPanelTests
    {
        /// <summary>
        /// Every page key the panel accepts; each must be openable on its own.
        /// </summary>
        private static readonly string[] PageKeys = { "overview", "installer", "integrations", "experience", "earnings", "activity",
            "account", "settings", "settings-advanced", "diagnostics", "setup", "store", "account-link" };

        private static SpareControlPanel Isolated()
        {
            // Null core and account with true as the third argument. The form is shown because a
            // child control only reports Visible when its parents are shown, and page detection
            // relies on that.
            SpareControlPanel panel = new SpareControlPanel(null, null, true);
            panel.Show();
            return panel;
        }

        internal static T Field<T>(SpareControlPanel panel, string name)
        {
            // Reads a private instance field by name. If the field is renamed, GetField returns
            // null and the call throws, failing the test rather than passing silently.
            return (T)typeof(SpareControlPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
        }

        private static string Shown(SpareControlPanel panel)
        {
            // Single requires exactly one visible page; none or two visible at once throws.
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
                    // The title is rebuilt per page with a fixed prefix, whichever page was
                    // opened.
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
                // In the reference layout the navigation rail holds five entries, with captions
                // and the brand header showing.
                Assert.Equal(5, panel.VerificationNavigationCount);
                Assert.True(panel.VerificationNavigationCaptionsVisible);
                Assert.True(panel.VerificationBrandHeaderVisible);
                Dictionary<string, Button> navigation = Field<Dictionary<string, Button>>(panel, "navButtons");
                navigation["settings"].PerformClick();
                Assert.Equal("settings", Shown(panel));
                // Navigation keys need not match page keys: "ai-center" opens the installer page.
                navigation["ai-center"].PerformClick();
                Assert.Equal("installer", Shown(panel));
                // ProcessCmdKey is protected, so it is invoked by reflection with an empty
                // message; Ctrl+3 must open the earnings page.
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
                // A guest who still needs verification is shown the code box, not the e-mail box.
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = true, VerificationRequired = true }, "account", 0);
                Assert.True(Field<TextBox>(panel, "accountCode").Visible);
                Assert.False(Field<TextBox>(panel, "accountEmail").Visible);
                // Amounts are in millionths: 1500000 shows as 1.50, "x" is not a number and shows
                // a dash, and "0" shows 0.00. Commas are replaced so cultures that use a decimal
                // comma still match.
                NativeEarnings earnings = new NativeEarnings { pendingMicros = "1500000", availableMicros = "x", paidMicros = "0", todayMicros = "0", accountStatus = "normal" };
                panel.PrepareUiVerification(new NativeAccountState { IsGuest = false, EarningsEligible = true, Earnings = earnings }, "earnings", 0);
                Label[] amounts = Field<Label[]>(panel, "settledAmounts");
                Assert.Equal(new[] { "¥1.50", "—", "¥0.00", "¥0.00" }, amounts.Select(label => label.Text.Replace(',', '.')).ToArray());
            }
        }

        /// <summary>
        /// Flattens the whole control tree depth first, each control before its own children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        [Fact]
        public void TheWideSignalsCardHoldsItsFourSignalsInOneRow()
        {
            using (SpareControlPanel panel = Isolated())
            {
                // A wide window gives the signals card room to lay all four signals out side by
                // side.
                panel.Width = 1600;
                panel.PrepareUiVerification(new NativeAccountState(), "account-link", 0);
                // Labels are matched by their localized text; Single requires each to occur once
                // on the page.
                Control first = Descendants(panel).Single(control => control.Text == Localizer.T("前台窗口"));
                Control last = Descendants(panel).Single(control => control.Text == Localizer.T("检测结论"));
                Assert.Equal(first.Top, last.Top);
                // Equal tops mean one row. The last label's right edge lies between the first's
                // right edge and its container's width, so it sits to the right and is not
                // clipped.
                Assert.InRange(last.Right, first.Right, last.Parent.ClientSize.Width);
            }
        }

        /// <summary>Runs the panel's one-second refresh now, as its timer does.</summary>
        private static void RefreshTick(SpareControlPanel panel)
        {
            // Timer.OnTick is protected. Invoking it on the panel's private refresh timer raises
            // Tick synchronously on this thread, without waiting a second.
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Field<System.Windows.Forms.Timer>(panel, "refreshTimer"), new object[] { EventArgs.Empty });
        }

        /// <summary>Runs the panel's timers until the pickers' pending saves (450 ms after a choice) have run.</summary>
        private static void PumpUntilSaved(SpareControlPanel panel)
        {
            // A five-second cap makes a debounce timer that never stops fail the test instead of
            // hanging it.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (Field<System.Windows.Forms.Timer>(panel, "frequencySaveDebounce").Enabled || Field<System.Windows.Forms.Timer>(panel, "adSourceSaveDebounce").Enabled)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                // DoEvents lets queued timer messages be handled so the debounced saves actually
                // run.
                Application.DoEvents();
                Thread.Sleep(20);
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
                // Moves to a specific language, changes the style, then goes back to index 0. The
                // asserts expect the language stored as "system" and the style preference to read
                // "notification".
                language.SelectedIndex = 2;
                ((ComboBox)panel.Controls.Find("settingsStyle", true).Single()).SelectedIndex = 0;
                language.SelectedIndex = 0;
                Assert.Equal("system", core.GetLanguage());
                Assert.Equal("notification", core.GetPreferences().Style);
            }
        }

        [Fact]
        public void SwitchingLanguageRelabelsComposedTextsAndTheAppList()
        {
            using (TemporaryDataHome home = new TemporaryDataHome())
            {
                // An installed Doubao gets a row in the sidebar's app list.
                Directory.CreateDirectory(Path.Combine(home.Folder, "Programs", "Doubao"));
                File.WriteAllText(Path.Combine(home.Folder, "Programs", "Doubao", "Doubao.exe"), "");
                // The starting language is saved before the core is created, so the panel first
                // draws everything in that language.
                new AgentSettings { Language = "zh-Hans" }.Save();
                // A local record drawn in Chinese on the activity page is drawn again after the switch.
                new EventStore().Append("idle", "kimi", "kimi-desktop", "Kimi", 5, null, 60000, 60000, 0);
                using (AgentCore core = new AgentCore())
                using (NativeAccountService account = new NativeAccountService())
                using (SpareControlPanel panel = new SpareControlPanel(core, account, true))
                {
                    panel.Show();
                    // ShowPage is private, so reflection opens the activity page; the tick that
                    // follows draws the stored record there.
                    typeof(SpareControlPanel).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { "activity" });
                    RefreshTick(panel);
                    ((ComboBox)panel.Controls.Find("settingsLanguage", true).Single()).SelectedIndex = 2;
                    // The language choice is saved after its debounce. Pumping until then and
                    // ticking again redraws the composed texts in the new language.
                    PumpUntilSaved(panel);
                    RefreshTick(panel);
                    var left = new List<string>();
                    // Collect gathers texts that are not yet in English; an empty list means every
                    // composed text was relabelled.
                    LocalizedPanelTests.Collect(panel, "en", left);
                    Assert.Empty(left);
                    Control row = Field<Panel>(panel, "workspaceAppList").Controls.Cast<Control>().Single();
                    // The row's accessible name joins the app name with its localized status, so
                    // it must change with the language too.
                    Assert.Equal("Doubao, " + Localizer.T("待检测 · 请打开 AI 客户端"), row.AccessibleName);
                }
            }
        }

        [Fact]
        public void LivePanelSavesSettingsAndPickerChoicesAndHidesOnClose()
        {
            using (TemporaryDataHome home = new TemporaryDataHome())
            using (AgentCore core = new AgentCore())
            using (NativeAccountService account = new NativeAccountService())
            using (SpareControlPanel panel = new SpareControlPanel(core, account, false))
            {
                panel.Show();
                // A refresh that finds an app switched on sets its switch and saves nothing.
                core.SetSurfaceEnabled("kimi-desktop", false);
                RefreshTick(panel);
                core.SetSurfaceEnabled("kimi-desktop", true);
                string settings = Path.Combine(home.Folder, "Spare", "desktop-agent", "settings.json");
                File.Delete(settings);
                RefreshTick(panel);
                Assert.True(Field<Dictionary<string, ToggleSwitch>>(panel, "surfaceToggles")["kimi-desktop"].Checked);
                Assert.False(File.Exists(settings));
                ((ComboBox)panel.Controls.Find("settingsFrequency", true).Single()).SelectedIndex = 1;
                // The settings page saves its frequency at once: index 1 stores 3.
                Assert.Equal(3, core.GetPreferences().Frequency);
                // The experience page saves a little after the choice; a refresh in between
                // must not put the stored values back.
                ((ComboBox)panel.Controls.Find("frequencyPicker", true).Single()).SelectedIndex = 3;
                ((ComboBox)panel.Controls.Find("adSourcePicker", true).Single()).SelectedIndex = 2;
                // A tick between the choice and its delayed save must not overwrite the pickers
                // with stored values.
                RefreshTick(panel);
                PumpUntilSaved(panel);
                // Once saved, frequency index 3 stores 10 and ad source index 2 stores "house".
                Assert.Equal(10, core.GetPreferences().Frequency);
                Assert.Equal("house", core.GetDashboardSnapshot().AdSource);
                // The tray owns the panel: closing only hides it so the tray can open it again.
                panel.Close();
                Assert.False(panel.IsDisposed);
                Assert.False(panel.Visible);
            }
        }
    }
}
