using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// What the account holds for a withdrawal: the available and pending amounts, the bound
    /// WeChat and e-mail identities, and one line saying whether a withdrawal can go out. Spacing
    /// follows the font height, so the panel scales with the display like its text.
    /// </summary>
    internal sealed class WithdrawalPanel : RoundedPanel
    {
        private readonly Label availableCaption = new WorkspaceLabel();
        private readonly Label pendingCaption = new WorkspaceLabel();
        private readonly Label available = new WorkspaceLabel();
        private readonly Label pending = new WorkspaceLabel();
        private readonly Label wechat = new WorkspaceLabel();
        private readonly Label email = new WorkspaceLabel();
        private readonly Label hint = new WorkspaceLabel();
        private NativeAccountState state;

        internal WithdrawalPanel()
        {
            Radius = 12;
            Font small = WorkspaceFonts.Create(9, FontStyle.Regular, Localizer.DisplayCulture.Name);
            Font amount = WorkspaceFonts.Create(14, FontStyle.Bold, Localizer.DisplayCulture.Name);
            foreach (Label label in new[] { availableCaption, pendingCaption, available, pending, wechat, email, hint })
            {
                label.AutoSize = false;
                label.AutoEllipsis = true;
                label.BackColor = Color.Transparent;
                label.Font = label == available || label == pending ? amount : small;
                Controls.Add(label);
            }
            RefreshTheme(WorkspaceAppearance.CurrentPalette);
        }

        private int Gap { get { return hint.Font.Height * 3 / 4; } }

        internal int PreferredHeight
        {
            get { return Gap * 2 + Gap / 2 + availableCaption.Font.Height + available.Font.Height + wechat.Font.Height + hint.Font.Height + 8; }
        }

        internal void UpdateAccount(NativeAccountState state, SpareForgePalette palette)
        {
            this.state = state;
            RefreshTheme(palette);
        }

        internal void RefreshTheme(SpareForgePalette palette)
        {
            BackColor = palette.SurfaceRaised;
            BorderColor = palette.Rule;
            // Amounts are unknown while the account is busy, waiting for a code or cut off, as on
            // the settlement card.
            NativeEarnings earnings = state == null || state.IsBusy || state.VerificationRequired || state.EarningsConnectionFailed
                ? null : state.Earnings;
            NativeAccountIdentities identities = state == null ? null : state.Identities;
            string boundWechat = identities == null ? null : identities.wechat;
            string boundEmail = identities == null ? null : identities.email;
            availableCaption.Text = Localizer.T("可提现");
            pendingCaption.Text = Localizer.T("待结算");
            available.Text = NativeEarnings.Yuan(earnings == null ? null : earnings.availableMicros);
            pending.Text = NativeEarnings.Yuan(earnings == null ? null : earnings.pendingMicros);
            wechat.Text = Localizer.T("微信") + " · " + (string.IsNullOrEmpty(boundWechat) ? Localizer.T("未绑定") : boundWechat);
            email.Text = Localizer.T("邮箱") + " · " + (string.IsNullOrEmpty(boundEmail) ? Localizer.T("未绑定") : boundEmail);
            // The first thing missing is named: an e-mail account, then the WeChat payee, then a
            // normal account standing.
            bool ready = false;
            if (state == null || state.IsGuest || !state.EarningsEligible) hint.Text = Localizer.T("绑定邮箱后才能提现。");
            else if (string.IsNullOrEmpty(boundWechat)) hint.Text = Localizer.T("绑定微信后可提现到微信零钱。");
            else if (earnings == null) hint.Text = Localizer.T("正在同步收益…");
            else if (earnings.accountStatus != "normal") hint.Text = Localizer.T("账户审核中，提现暂不可用");
            else { hint.Text = Localizer.T("可提现金额会转入已绑定的微信。"); ready = true; }
            availableCaption.ForeColor = pendingCaption.ForeColor = palette.TextSecondary;
            available.ForeColor = pending.ForeColor = palette.Text;
            wechat.ForeColor = string.IsNullOrEmpty(boundWechat) ? palette.TextSecondary : palette.Text;
            email.ForeColor = string.IsNullOrEmpty(boundEmail) ? palette.TextSecondary : palette.Text;
            hint.ForeColor = ready ? palette.Success : palette.TextSecondary;
            Invalidate(true);
        }

        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            int gap = Gap;
            int column = Math.Max(1, (ClientSize.Width - gap * 2) / 2);
            // Two columns, available over WeChat and pending over e-mail, then the hint across.
            for (int side = 0; side < 2; side++)
            {
                int left = gap + side * column;
                Label caption = side == 0 ? availableCaption : pendingCaption;
                Label value = side == 0 ? available : pending;
                Label identity = side == 0 ? wechat : email;
                caption.SetBounds(left, gap, column - 4, caption.Font.Height + 2);
                value.SetBounds(left, caption.Bottom, column - 4, value.Font.Height + 2);
                identity.SetBounds(left, value.Bottom + gap / 2, column - 4, identity.Font.Height + 2);
            }
            hint.SetBounds(gap, wechat.Bottom, Math.Max(1, ClientSize.Width - gap * 2), hint.Font.Height + 2);
        }
    }
}
