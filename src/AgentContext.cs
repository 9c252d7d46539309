/*
 * Runs the agent as a tray application. The constructor wires the core, account service, control
 * panel and tray menu together. A 350 ms timer polls the core and also watches a named wake event
 * that lets another launch bring the panel forward. A separate 15-minute timer checks for a
 * mandatory update, and when one is required it disables ads, shows the blocking dialog and exits.
 * ExitThreadCore unhooks the events, then disposes the timers, tray, panel, core and account.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SpareDesktopAgent
{
    internal sealed class AgentContext : ApplicationContext
    {
        private readonly Timer timer;
        private readonly Timer updateTimer;
        private bool updateCheckRunning;
        private readonly AgentCore core;
        private readonly NativeAccountService account;
        private readonly SpareControlPanel panel;
        private readonly NotifyIcon tray;
        private readonly EventWaitHandle showPanelRequest;
        private readonly ToolStripMenuItem openSpareItem;
        private readonly ToolStripMenuItem pauseServiceItem;
        private readonly ToolStripMenuItem resumeServiceItem;
        private readonly ToolStripMenuItem exitItem;
        public AgentContext(bool showPanel)
        {
            // A named auto-reset event can be signalled from outside this process. Each signal is
            // consumed by a single WaitOne, so one signal shows the panel once.
            showPanelRequest = new EventWaitHandle(false, EventResetMode.AutoReset, Program.WakePanelEvent);
            core = new AgentCore();
            try
            {
                SpareSetupManager.Run();
            }
            catch
            {
                // 环境补齐不得影响 Agent 继续运行。
            }
            account = new NativeAccountService();
            core.RewardAccount = account;
            core.AttentionCompleted += HandleAttentionCompleted;
            panel = new SpareControlPanel(core, account, false);
            account.StartAsync();
            tray = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
                Text = "Spare",
                Visible = true
            };
            core.StatusNotification += ShowStatusNotification;
            // Port failure is reported once at startup through the same balloon path that later
            // core notifications use.
            if (!core.LocalServersListening)
                ShowStatusNotification(Localizer.T("本机端口 17323 或 17321 无法监听，浏览器扩展或终端桥接不可用。"));
            tray.DoubleClick += (sender, args) => ShowPanel();
            ContextMenuStrip menu = new ContextMenuStrip();
            openSpareItem = new ToolStripMenuItem(Localizer.T("打开 Spare"), null, (sender, args) => ShowPanel());
            menu.Items.Add(openSpareItem);
            // Pause and resume stay in the menu together. Each one only calls core.SetEnabled.
            pauseServiceItem = new ToolStripMenuItem(Localizer.T("暂停广告服务"), null, (sender, args) => core.SetEnabled(false));
            menu.Items.Add(pauseServiceItem);
            resumeServiceItem = new ToolStripMenuItem(Localizer.T("恢复广告服务"), null, (sender, args) => core.SetEnabled(true));
            menu.Items.Add(resumeServiceItem);
            menu.Items.Add(new ToolStripSeparator());
            exitItem = new ToolStripMenuItem(Localizer.T("退出"), null, (sender, args) => ExitThread());
            menu.Items.Add(exitItem);
            tray.ContextMenuStrip = menu;
            core.LanguageChanged += HandleLanguageChanged;
            timer = new Timer();
            timer.Interval = 350;
            timer.Tick += (sender, args) =>
            {
                // WaitOne(0) checks the wake signal without blocking the UI thread. The core is
                // then polled on every tick, whether or not the panel opened.
                if (showPanelRequest.WaitOne(0)) ShowPanel();
                core.Poll();
            };
            timer.Start();
            updateTimer = new Timer();
            // 900000 ms is 15 minutes. Nothing calls the check at startup, so the first check
            // happens only after one full interval.
            updateTimer.Interval = 900000;
            updateTimer.Tick += CheckForRequiredUpdate;
            updateTimer.Start();
            if (showPanel) ShowPanel();
        }

        private async void HandleAttentionCompleted(object sender, NativeAttentionCompletedEventArgs args)
        {
            // The handler returns to whoever raised the event at this await. Nothing waits for the
            // upload to finish.
            await account.UploadAttentionAsync(args);
        }

        private void ShowStatusNotification(string message)
        {
            // 托盘不可显示属于外观故障；广告驱动和奖励结算不得因此中断。
            try
            {
                tray.ShowBalloonTip(2500, "Spare", message, ToolTipIcon.None);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private async void CheckForRequiredUpdate(object sender, EventArgs args)
        {
            // Tick keeps firing while an earlier check is still awaiting. The flag skips those
            // overlapping ticks, and finally clears it on every path, including the early return.
            if (updateCheckRunning) return;
            updateCheckRunning = true;
            try
            {
                SpareUpdateCheck result = await ForcedUpdateGate.CheckAsync();
                if (!ForcedUpdateGate.MustInterrupt(result)) return;
                // The timer is stopped first so no further checks start. Ads are then disabled and
                // the panel hidden before the update dialog is shown and the app exits.
                updateTimer.Stop();
                core.SetEnabled(false);
                panel.Hide();
                ForcedUpdateGate.ShowBlocking(result);
                ExitThread();
            }
            finally
            {
                updateCheckRunning = false;
            }
        }

        private void HandleLanguageChanged(object sender, EventArgs args)
        {
            // Only the menu texts are re-translated. The tray tooltip stays "Spare".
            openSpareItem.Text = Localizer.T("打开 Spare");
            pauseServiceItem.Text = Localizer.T("暂停广告服务");
            resumeServiceItem.Text = Localizer.T("恢复广告服务");
            exitItem.Text = Localizer.T("退出");
        }

        private void ShowPanel()
        {
            if (panel.IsDisposed) return;
            if (!panel.Visible) panel.Show();
            // Restores a minimized panel before bringing it to the front and activating it.
            if (panel.WindowState == FormWindowState.Minimized) panel.WindowState = FormWindowState.Normal;
            panel.BringToFront();
            panel.Activate();
        }

        protected override void ExitThreadCore()
        {
            // Core events are unhooked first so they cannot reach the tray or panel while these
            // are being disposed.
            core.LanguageChanged -= HandleLanguageChanged;
            core.AttentionCompleted -= HandleAttentionCompleted;
            core.StatusNotification -= ShowStatusNotification;
            // The timer is stopped before showPanelRequest is disposed, so no tick can call
            // WaitOne on a disposed handle.
            timer.Stop();
            timer.Dispose();
            updateTimer.Stop();
            updateTimer.Tick -= CheckForRequiredUpdate;
            updateTimer.Dispose();
            showPanelRequest.Dispose();
            // The icon is hidden before Dispose so it is taken off the notification area.
            tray.Visible = false;
            tray.Dispose();
            if (!panel.IsDisposed) panel.Dispose();
            core.Dispose();
            account.Dispose();
            base.ExitThreadCore();
        }
    }
}
