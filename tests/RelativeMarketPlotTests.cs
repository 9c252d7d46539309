using System;
using System.Linq;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class RelativeMarketPlotTests
    {
        [Fact]
        public void MissedSamplesAndUnavailableOnesSplitTheLine()
        {
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Minutes 0-2 and 5-6 are sampled, minute 7 is unavailable, minute 8 stands alone.
            var observations = new[] { 0, 1, 2, 5, 6, 8 }
                .Select(minute => new MarketObservation(now.AddMinutes(minute - 60), 1000000 + minute, true))
                .Concat(new[] { new MarketObservation(now.AddMinutes(-53), 0, false) })
                .ToList();
            var series = RelativeMarketSeries.Build(observations, TimeSpan.FromHours(1), now);
            Assert.Equal(new[] { 3, 2, 1 }, RelativeMarketPlot.Runs(series.Points).Select(run => run.Count));
        }
    }
}
