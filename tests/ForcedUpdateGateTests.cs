using System;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// The update gate against the stand-in's manifest, whose release the test sets; the blocking
    /// dialog is replaced by the delegate RequireCurrentVersion takes.
    /// </summary>
    [Collection(ServiceFixture.Collection)]
    public sealed class ForcedUpdateGateTests
    {
        private readonly ServiceFixture service;

        public ForcedUpdateGateTests(ServiceFixture service) { this.service = service; }

        /// <summary>Null withdraws the release, and the manifest answers 503.</summary>
        private void Offer(string release) =>
            Assert.Equal(200, service.Send("POST", "/__admin/release" + (release == null ? "" : "?version=" + release)).Status);

        [Theory]
        [InlineData(ServiceFixture.Release, "Current", DialogResult.Cancel, true)]
        [InlineData(null, "Unavailable", DialogResult.Cancel, true)]
        [InlineData("0.8.0", "Required", DialogResult.Cancel, false)]
        [InlineData("0.8.0", "Required", DialogResult.Retry, true)]
        public void StartGateFollowsTheOfferedRelease(string release, string status, DialogResult answer, bool proceeds)
        {
            Offer(release);
            try
            {
                SpareUpdateCheck check = ForcedUpdateGate.Check();
                Assert.Equal(status, check.Status.ToString());
                // The running agent's periodic check interrupts only for a required update.
                Assert.Equal(status == "Required", ForcedUpdateGate.MustInterrupt(check));
                int shown = 0;
                bool result = ForcedUpdateGate.RequireCurrentVersion(ForcedUpdateGate.Check, required =>
                {
                    shown++;
                    Assert.Equal("0.8.0", required.Manifest.currentVersion);
                    // Meanwhile the user updated: a retry must check again and find it current.
                    Offer(ServiceFixture.Release);
                    return answer;
                });
                Assert.Equal(proceeds, result);
                Assert.Equal(status == "Required" ? 1 : 0, shown);
            }
            finally
            {
                Offer(ServiceFixture.Release);
            }
        }
    }
}
