using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

/// <summary>The footprint retry: a signal whose C1-C5 footprint is not ready is queued and entered once it arrives.</summary>
public class FootprintRetryTests
{
    [Fact]
    public void NotReadySignalIsQueuedAndEnteredWhenItsFootprintArrivesOnTheNextBar()
    {
        var host = new Host();
        var s = host.Strategy;
        s.EnableLong = true;
        s.RiskRewardRatio = 1.5m;
        s.LotSize = 1;
        s.MaxLookaheadBars = 50;
        s.FootprintFilterMode = FootprintFilterMode.ImbalanceOnly;
        s.MinImbalanceVolume = 20m;
        s.StackedImbalanceLevels = 3;
        s.TreatEmptyClusterAsDataNotReady = true;
        s.EnableFastFootprintRetry = true;
        s.FootprintRetryIntervalMs = 50;
        s.MaxFootprintRetryCount = 3;
        s.AllowDelayedFootprintEntry = true;
        s.MaxDelayedEntryBars = 1;
        host.LongPattern();                           // bars 0-4: C5 closes at 101, C4 low 96.5
        host.Bar(101m, 101.5m, 100.75m, 101.25m);     // 5, forming
        host.Licensed();

        // No clusters yet: the bar-4 signal waits in the queue (created at bar 5), tried once on the forming bar.
        var queue = (System.Collections.IList)host.Member("_footprintRetryQueue");
        Assert.Single(queue);
        Assert.Equal((4, 5, 1), (Host.Of<int>(queue[0], "SignalBar"), Host.Of<int>(queue[0], "CreatedAtBar"), Host.Of<int>(queue[0], "RetryCount")));
        Assert.Equal(0m, host.Get<ValueDataSeries>("longSignalSeries")[4]);
        Assert.Null(host.Member("activeTrade"));

        // The platform fills the footprint after the fact: one even level on C1-C4, three stacked buy
        // imbalances on C5 (asks 31 against bids 10 on the diagonal).
        for (int bar = 0; bar < 4; bar++)
            s.GetCandle(bar).Levels.Add(new PriceVolumeInfo { Price = 99.5m - bar, Bid = 5m, Ask = 5m });
        s.GetCandle(4).Levels.Add(new PriceVolumeInfo { Price = 98m, Bid = 10m, Ask = 5m });
        foreach (decimal price in new[] { 98.25m, 98.5m, 98.75m })
            s.GetCandle(4).Levels.Add(new PriceVolumeInfo { Price = price, Bid = 10m, Ask = 31m });

        // A realtime bar, past the retry interval: the retry passes one bar after creation and enters.
        Thread.Sleep(60);
        host.Bar(101.25m, 101.75m, 101m, 101.5m);     // 6
        s.HostCalculate(5);
        s.HostCalculate(6);

        Assert.Empty(queue);
        // Arrow 0.4 x the C5 range (3.5) under its low 97.75; stop 18 ticks, target 1.5 x 4.5 above 101.
        Assert.Equal(96.35m, host.Get<ValueDataSeries>("longSignalSeries")[4]);
        object trade = host.Member("activeTrade");
        Assert.Equal((4, 101m, 96.5m, 107.75m), (Host.Of<int>(trade, "EntryBar"), Host.Of<decimal>(trade, "EntryPrice"),
            Host.Of<decimal>(trade, "StopLoss"), Host.Of<decimal>(trade, "TakeProfit")));
    }
}
