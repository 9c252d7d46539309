using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// The account, reward, attention and market jobs through NativeAccountService against the
    /// stand-in Spare service; each test starts with no saved credentials.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class NativeAccountServiceTests : IDisposable
    {
        private const string Password = "correct-horse";
        private const string FormRefused = "请检查邮箱、密码确认及协议选项。";
        private readonly ServiceFixture service;
        private readonly TemporaryDataHome home = new TemporaryDataHome();
        private readonly NativeAccountService account = new NativeAccountService();

        public NativeAccountServiceTests(ServiceFixture service) { this.service = service; }

        public void Dispose() { account.Dispose(); home.Dispose(); }

        private static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@mail.test";

        private int Mails(string email) => Regex.Matches(service.Log, "mail to=" + Regex.Escape(email) + " ").Count;

        private static void Wait(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, 10000));

        /// <summary>Sends the form, then the code mailed for it, and expects to be signed in as that address.</summary>
        private async Task WithMailedCode(string email, string password, NativeAccountIntent intent)
        {
            int sent = Mails(email);
            await account.AuthenticateAsync(email, password, intent, password, true);
            Assert.True(account.State.VerificationRequired, account.State.Error);
            // The mail line may reach the fixture's log a moment after the reply.
            Wait(() => Mails(email) > sent);
            await account.VerifyAsync(service.MailedCode(email));
            Assert.Null(account.State.Error);
            Assert.False(account.State.IsGuest);
            Assert.Equal(email, account.State.AccountLabel);
        }

        [Fact]
        public async Task FirstStartMakesAGuestThatBindsToAnEmailWithTheMailedCode()
        {
            await account.StartAsync();
            Assert.True(account.State.IsGuest);
            Assert.False(account.State.EarningsEligible);
            Assert.Null(account.State.Error);
            string email = NewEmail();
            // The stand-in binds only with the guest's token and the guest device's own key.
            await WithMailedCode(email, Password, NativeAccountIntent.Bind);
            await account.RefreshOverviewAsync(false);
            Assert.True(account.State.EarningsEligible);
            Assert.Equal(email, account.State.Identities.email);
            Assert.Equal("0", account.State.Earnings.pendingMicros);
        }

        [Fact]
        public async Task RegisterThenSignOutMakesANewGuestAndSignInReturns()
        {
            string email = NewEmail();
            await WithMailedCode(email, Password, NativeAccountIntent.Register);
            account.SignOutToGuest();
            Wait(() => !account.State.IsBusy && account.State.Message == "建议绑定邮箱 · 未绑定邮箱无法获取收益");
            Assert.True(account.State.IsGuest);
            await WithMailedCode(email, Password, NativeAccountIntent.SignIn);
        }

        [Fact]
        public async Task ResetPasswordWithTheMailedCodeReplacesThePassword()
        {
            string email = NewEmail();
            await WithMailedCode(email, Password, NativeAccountIntent.Register);
            await WithMailedCode(email, "new-password", NativeAccountIntent.ResetPassword);
            await account.AuthenticateAsync(email, Password, NativeAccountIntent.SignIn, null, false);
            Assert.Equal("邮箱或密码不正确。", account.State.Error);
            await WithMailedCode(email, "new-password", NativeAccountIntent.SignIn);
        }

        [Theory]
        [InlineData("not-an-address", Password, Password, false, FormRefused)]
        [InlineData(null, "short", "short", false, FormRefused)]
        [InlineData(null, Password, "other-password", false, FormRefused)]
        [InlineData(null, Password, Password, true, "验证码不正确。")]
        public async Task RefusedFormsAndWrongCodesSayWhy(string email, string password, string confirmation, bool wrongCode, string message)
        {
            email = email ?? NewEmail();
            int sent = Mails(email);
            await account.AuthenticateAsync(email, password, NativeAccountIntent.Register, confirmation, true);
            if (wrongCode)
            {
                Wait(() => Mails(email) > sent);
                string code = service.MailedCode(email);
                await account.VerifyAsync((code[0] - '0' + 1) % 10 + code.Substring(1));
            }
            Assert.Equal(message, account.State.Error);
            // A wrong code keeps the code entry open for another try; a refused form asks for no code.
            Assert.Equal(wrongCode, account.State.VerificationRequired);
            Assert.True(account.State.IsGuest);
        }

        [Fact]
        public async Task RewardSessionEarnsOnceItsSignedThresholdIsAccepted()
        {
            await WithMailedCode(NewEmail(), Password, NativeAccountIntent.Register);
            NativeRewardSession session = await account.PrepareRewardAsync("kimi-desktop", "pane-1");
            Assert.NotNull(session);
            Assert.False(string.IsNullOrEmpty(session.DisplayCreative.Brand));
            // The threshold is 10 s of visible pulses on the session's own clock, which
            // PrepareRewardAsync does not let a caller replace: this takes real time.
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (account.State.Earnings == null && DateTime.UtcNow < deadline)
            {
                session.Pulse(true, 0);
                await Task.Delay(1000);
            }
            // The earnings were refreshed after the stand-in checked the signature and credited the view.
            Assert.True(long.Parse(account.State.Earnings?.pendingMicros ?? "0") > 0);
            Assert.Equal(account.State.Earnings.pendingMicros, account.State.Earnings.todayMicros);
            await session.EndAsync();
        }

        [Fact]
        public async Task EndedSessionsAttentionIsUploaded()
        {
            await account.StartAsync();
            string id = "att-" + Guid.NewGuid().ToString("N");
            await account.UploadAttentionAsync(new NativeAttentionCompletedEventArgs
            {
                ClientSessionId = id, PlatformId = "kimi-desktop", VisibleMilliseconds = 4000, DurationMilliseconds = 6000,
                InputIdleMilliseconds = 1000, ActionCount = 1, CloseReason = "generation-complete",
            });
            Assert.Contains(id, service.Send("GET", "/__admin/devices").Body);
        }

        [Fact]
        public void MarketHistoryLoadsForEachRange()
        {
            foreach (string range in new[] { "5h", "1d", "7d", "30d", "1h" })
            {
                account.SelectMarketRange(range);
                Wait(() => account.State.Market is MarketHistorySnapshot market && market.Range == range
                    && !market.IsLoading && (market.Series != null || market.ConnectionFailed));
                // A history RelativeMarketSeries.FromHistory refused would show as a failed load.
                Assert.False(account.State.Market.ConnectionFailed, range);
                Assert.Equal(range, account.State.Market.History.range);
            }
        }
    }
}
