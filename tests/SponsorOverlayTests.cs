/*
 * Checks how the sponsor overlay accounts visible time and how its buttons behave. Each card's
 * link points at a temporary file that does not exist. Pulse adds the time since the previous
 * pulse only while the card is shown and the pulse is active, and a long gap counts only up to a
 * cap. Once the close control dismisses the card, it neither counts time nor shows again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class SponsorOverlayTests
    {
        // A link to a file that is not there, so the call to action reaches no server.
        private static SponsorCreative Creative()
        {
            SponsorCreative creative = SponsorCreative.Default();
            creative.Url = Path.Combine(Path.GetTempPath(), "spare-missing-" + Guid.NewGuid().ToString("N") + ".html");
            return creative;
        }

        [Fact]
        public void VisibleTimeCountsOnlyWhileShownAndActiveAndAStalledGapIsCapped()
        {
            using (var overlay = new SponsorOverlay("Claude", "miniWindow", () => { }, Creative()))
            {
                // The card is not shown yet, so the first 50 ms add nothing.
                Thread.Sleep(50);
                overlay.Pulse(true);
                Assert.Equal(0, overlay.VisibleMilliseconds);

                overlay.ShowForTarget(IntPtr.Zero);
                Assert.True(overlay.IsPresentationVisible);
                // About 1200 ms pass before the next pulse, but only 1000 are counted because a
                // stalled gap is capped.
                Thread.Sleep(1200);
                overlay.Pulse(true);
                Assert.Equal(1000, overlay.VisibleMilliseconds);

                Thread.Sleep(50);
                // An inactive pulse adds nothing, even though the card is still shown.
                overlay.Pulse(false);
                Assert.Equal(1000, overlay.VisibleMilliseconds);
            }
        }

        [Fact]
        public void TheCallToActionCountsAndTheCloseControlDismissesTheCard()
        {
            int actions = 0;
            using (var overlay = new SponsorOverlay("Claude", "notification", () => actions++, Creative()))
            {
                overlay.ShowForTarget(IntPtr.Zero);
                Button[] buttons = overlay.Controls.OfType<Button>().ToArray();
                // The call-to-action button is found by its localized default label; one click
                // runs the callback exactly once.
                buttons.Single(button => button.Text == Localizer.T(SponsorCreative.Default().Cta)).PerformClick();
                Assert.Equal(1, actions);

                buttons.Single(button => button.Text == "×").PerformClick();
                Assert.True(overlay.IsDismissed);
                Assert.False(overlay.IsPresentationVisible);
                Thread.Sleep(50);
                // After dismissal, an active pulse adds no time and ShowForTarget leaves the card
                // hidden.
                overlay.Pulse(true);
                Assert.Equal(0, overlay.VisibleMilliseconds);
                overlay.ShowForTarget(IntPtr.Zero);
                Assert.False(overlay.IsPresentationVisible);
            }
        }
    }
}
