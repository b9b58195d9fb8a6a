/*
 * Checks that each entry filter refuses or lets through the bar-4 signal of the test patterns by
 * reading the arrow left in the signal series at bar 4: the arrow price when the signal is
 * accepted, 0 when it is refused. Run builds a host, applies the settings, plays the pattern plus
 * one more bar, adds footprint levels if given, and only then calls Licensed, which calculates
 * every bar. Levels therefore have to be in place before that call. The filters covered are
 * session windows, volume and delta thresholds, VWAP zones, footprint imbalance and absorption
 * modes with their markers, and the handling of bars with no footprint data.
 */
using ATAS.Indicators;
using Strategy = ATAS.Indicators.ZenrilioReverse;

namespace ZenrilioReverse.Tests;

public class FilterTests
{
    // Host.LongPattern from 100: C5 is bar 4 (low 97.75, high 101.25), so an accepted long draws its
    // arrow at 97.75 - 3.5 * 0.4 = 96.35. ShortPattern: C5 high 102.25, arrow 102.25 + 1.4 = 103.65.
    private const decimal LongArrow = 96.35m, ShortArrow = 103.65m;

    private static Host Run(Action<Strategy> settings, bool isLong = true, DateTime? start = null, Action<Host> levels = null)
    {
        var host = new Host(start);
        settings(host.Strategy);
        if (isLong)
            host.LongPattern();
        else
            host.ShortPattern();
        // Bar 5 follows C5, so bar 4 is already a closed bar when the calculation reaches it.
        host.Bar(101m, 101.5m, 100.75m, 101.25m);
        levels?.Invoke(host);
        return host.Licensed();
    }

    /// <summary>
    /// Index 4 is C5, the bar the arrow is drawn on; 0 there means no signal was accepted.
    /// </summary>
    private static decimal Arrow(Host host, bool isLong = true) =>
        host.Get<ValueDataSeries>(isLong ? "longSignalSeries" : "shortSignalSeries")[4];

    /// <summary>
    /// Adds one price level to a candle's cluster data, which the footprint checks read.
    /// </summary>
    private static void Level(Host host, int bar, decimal price, decimal bid, decimal ask) =>
        host.Strategy.GetCandle(bar).Levels.Add(new PriceVolumeInfo { Price = price, Bid = bid, Ask = ask });

    /// <summary>
    /// Uses the third session slot and enables it; the times are GMT+8 clock times, as the session
    /// test below shows.
    /// </summary>
    private static void Session(Strategy s, string start, string end)
    {
        s.Session3Start = start;
        s.Session3End = end;
        s.Session3Enabled = true;
    }

    [Fact]
    public void EntriesOnlyInsideTheEnabledSessionWindows()
    {
        // Bar 4 is 14:04 UTC = 22:04 GMT+8; from a 16:30 UTC start it is 00:34 GMT+8 the next day.
        Assert.Equal(LongArrow, Arrow(Run(s => { })));
        // From a 16:30 UTC start, bar 4 is 16:34 UTC, which is 00:34 GMT+8 the next day, inside a
        // window that runs past midnight from 21:30 to 04:00.
        Assert.Equal(LongArrow, Arrow(Run(s => Session(s, "21:30", "04:00"), start: new DateTime(2026, 12, 1, 16, 30, 0, DateTimeKind.Utc))));
        // 22:04 GMT+8 lies outside 09:30-16:00, so the arrow stays 0.
        Assert.Equal(0m, Arrow(Run(s => Session(s, "09:30", "16:00"))));

        // A window starting at 22:05 misses bar 4 by one minute. Moving the start to 22:04 and
        // recalculating accepts it, so the start minute is inclusive.
        var host = Run(s => Session(s, "22:05", "23:00"));
        Assert.Equal(0m, Arrow(host));
        host.Strategy.Session3Start = "22:04";
        host.Strategy.RecalculateValues();
        Assert.Equal(LongArrow, Arrow(host));
    }

    [Fact]
    public void VolumeAndDeltaFiltersRefuseAtTheirThresholds()
    {
        // Five bars of volume 100 make 500; long window delta -10 * 3 + 10 * 2 = -10, short +10.
        Assert.Equal(0m, Arrow(Run(s => { s.EnableVolumeFilter = true; s.MinTotalVolume = 500m; })));
        Assert.Equal(LongArrow, Arrow(Run(s => { s.EnableVolumeFilter = true; s.MinTotalVolume = 499.75m; })));
        // A window delta of -10 passes a minimum of -10 and fails -9.75, so equality passes.
        Assert.Equal(LongArrow, Arrow(Run(s => { s.EnableDeltaLongFilter = true; s.DeltaLongMinThreshold = -10m; })));
        Assert.Equal(0m, Arrow(Run(s => { s.EnableDeltaLongFilter = true; s.DeltaLongMinThreshold = -9.75m; })));
        // The short-side delta filter leaves a long signal alone even at a maximum of -100.
        Assert.Equal(LongArrow, Arrow(Run(s => { s.EnableDeltaShortFilter = true; s.DeltaShortMaxThreshold = -100m; })));
        // A short window delta of +10 passes a maximum of 10 and fails 9.75.
        Assert.Equal(ShortArrow, Arrow(Run(s => { s.EnableDeltaShortFilter = true; s.DeltaShortMaxThreshold = 10m; }, isLong: false), isLong: false));
        Assert.Equal(0m, Arrow(Run(s => { s.EnableDeltaShortFilter = true; s.DeltaShortMaxThreshold = 9.75m; }, isLong: false), isLong: false));
    }

    private static Host VwapRun(Action<Strategy> settings)
    {
        // Typical prices 99, 98, 97, 97, 99.5 at volume 100 (bar 4 closes at 100.5, arrow 97 - 4 * 0.4).
        var host = new Host();
        // ShowVwap is what makes the VWAP series visible, which is checked later through IsHidden.
        host.Strategy.EnableVwapFilter = true;
        host.Strategy.ShowVwap = true;
        settings(host.Strategy);
        host.Bar(100m, 100m, 98m, 99m);
        host.Bar(99m, 99m, 97m, 98m);
        host.Bar(98m, 98m, 96m, 97m);
        host.Bar(97m, 97.75m, 96m, 97.25m);
        // This bar is C5 in this run: low 97, range 4, close 100.5.
        host.Bar(97.25m, 101m, 97m, 100.5m);
        host.Bar(100.5m, 100.75m, 100.25m, 100.5m);
        return host.Licensed();
    }

    [Fact]
    public void VwapSeriesHoldTheSessionMeanAndBandsAndGateEachSideByZone()
    {
        // Bar 1: mean 98.5, SD 0.5. Bar 4: mean 490.5 / 5 = 98.1, SD sqrt(5.2 / 5) = 1.0198, so the
        // close 100.5 sits at z = 2.4 / 1.0198 = 2.35: in the +2..3 SD zone, or +1..2 with tolerance 0.5.
        var host = VwapRun(s => s.VwapPlus23Long = true);
        Assert.Equal(95.4m, Arrow(host));
        host.Strategy.RecalculateValues();
        // Bar 1 values: the mean of 99 and 98 is 98.5, the SD is 0.5, and each band is the mean
        // plus or minus k times 0.5, so +3SD is 100 and -3SD is 97.
        var expected = new[] { ("VWAP", 98.5m), ("VWAP SD", 0.5m), ("VWAP +1SD", 99m), ("VWAP +2SD", 99.5m), ("VWAP +3SD", 100m), ("VWAP -3SD", 97m) };
        var series = host.Strategy.DataSeries.OfType<ValueDataSeries>().ToDictionary(v => v.Name);
        foreach (var (name, value) in expected)
            Assert.Equal(value, series[name][1]);
        Assert.Equal(98.1m, series["VWAP"][4]);
        // The SD is irrational here, so the band is compared to six decimal places.
        Assert.Equal(98.1m - 2m * 1.0198039m, series["VWAP -2SD"][4], 6);
        Assert.False(series["VWAP"].IsHidden);

        // With tolerance 0.5, z = 2.35 counts in the +1..2 zone instead, so a filter allowing only
        // +2..3 refuses, and one allowing +1..2 accepts.
        Assert.Equal(0m, Arrow(VwapRun(s => { s.VwapPlus23Long = true; s.VwapZoneTolerance = 0.5m; })));
        Assert.Equal(95.4m, Arrow(VwapRun(s => { s.VwapPlus12Long = true; s.VwapZoneTolerance = 0.5m; })));
        // With only a short zone ticked, the long signal has no allowed zone and is refused.
        Assert.Equal(0m, Arrow(VwapRun(s => s.VwapPlus23Short = true)));
    }

    // C1-C3 and a plain C4 carry one even level each; C5 stacks three diagonal buy imbalances when its
    // asks are 31 against bids of 10 (300 % needs more than 30); C4's low zone (up to 96.9375) holds
    // bid 70 / ask 20 = volume 90 under a POC of 60 at 97.5, closing 86 % up the range: a low absorption.
    private static Host FootprintRun(FootprintFilterMode mode, decimal c5Ask, bool c4Absorption, decimal c5Delta, Action<Strategy> more = null) =>
        Run(s =>
        {
            s.FootprintFilterMode = mode;
            s.MinImbalanceVolume = 20m;
            s.StackedImbalanceLevels = 3;
            s.MinAbsorptionVolume = 90m;
            s.AbsorptionCloseRejectPct = 50m;
            s.UseDeltaConfirmForAbsorption = true;
            more?.Invoke(s);
        }, levels: host =>
        {
            Level(host, 0, 99.5m, 5m, 5m);
            Level(host, 1, 98.5m, 5m, 5m);
            Level(host, 2, 97.5m, 5m, 5m);
            // With absorption on, C4's level at 97.5 holds volume 60, the POC named above;
            // otherwise it is a plain level of 5 and 5.
            Level(host, 3, 97.5m, c4Absorption ? 30m : 5m, c4Absorption ? 30m : 5m);
            if (c4Absorption)
            {
                // These two low levels sum to bid 70, ask 20 and volume 90, exactly the minimum
                // absorption volume set above.
                Level(host, 3, 96.5m, 40m, 10m);
                Level(host, 3, 96.75m, 30m, 10m);
            }

            // The bid of 10 at 98 lies on the diagonal under the 98.25 ask, so each of the three
            // upper asks has a bid of 10 one level below it.
            Level(host, 4, 98m, 10m, 5m);
            foreach (decimal price in new[] { 98.25m, 98.5m, 98.75m })
                Level(host, 4, price, 10m, c5Ask);
            // Overrides the delta that Host.Bar gave C5.
            host.Strategy.GetCandle(4).Delta = c5Delta;
        });

    /// <summary>
    /// An ask of 31 makes the stacked imbalance and 30 does not. In the Or rows with ask 30 and no
    /// C4 absorption, the result turns on C5's delta alone: 10 passes and 0 fails. Ask 31 passes
    /// even at delta 0.
    /// </summary>
    [Theory]
    [InlineData(FootprintFilterMode.ImbalanceOnly, 31, false, 10, true)]
    [InlineData(FootprintFilterMode.ImbalanceOnly, 30, true, 10, false)]
    [InlineData(FootprintFilterMode.AbsorptionOnly, 30, true, 10, true)]
    [InlineData(FootprintFilterMode.AbsorptionOnly, 31, false, 10, false)]
    [InlineData(FootprintFilterMode.ImbalanceOrAbsorption, 30, false, 10, true)]
    [InlineData(FootprintFilterMode.ImbalanceOrAbsorption, 30, false, 0, false)]
    [InlineData(FootprintFilterMode.ImbalanceOrAbsorption, 31, false, 0, true)]
    [InlineData(FootprintFilterMode.ImbalanceAndAbsorption, 31, false, 10, false)]
    [InlineData(FootprintFilterMode.ImbalanceAndAbsorption, 31, true, 10, true)]
    public void FootprintModesPassOnlyWhatTheirRuleFinds(FootprintFilterMode mode, int c5Ask, bool c4Absorption, int c5Delta, bool passes)
    {
        Assert.Equal(passes ? LongArrow : 0m, Arrow(FootprintRun(mode, c5Ask, c4Absorption, c5Delta)));
    }

    [Fact]
    public void MarkersAreBuiltForTheSignalWindowWithinTheLookback()
    {
        // Sorts the bar:text pairs, so the assertion does not depend on marker order.
        string Markers(Host host) => string.Join(" ", ((IEnumerable<object>)host.Member("markers"))
            .Select(m => $"{Host.Of<int>(m, "Bar")}:{Host.Of<string>(m, "Text")}").OrderBy(t => t));

        Assert.Equal("3:ABS-L 4:BIx3", Markers(FootprintRun(FootprintFilterMode.ImbalanceAndAbsorption, 31m, true, 10m)));
        // Markers are built even with the filter Off. A lookback of 1 keeps C5's imbalance marker
        // and drops C4's absorption marker.
        Assert.Equal("4:BIx3", Markers(FootprintRun(FootprintFilterMode.Off, 31m, true, 10m, s => s.FootprintMarkerLookbackBars = 1)));
    }

    [Fact]
    public void WithoutFootprintDataFailOpenDecidesAndEmptyClustersCanMeanNotReady()
    {
        // With no levels on any bar, FailOpen accepts the signal, and without it the signal is
        // refused.
        Assert.Equal(LongArrow, Arrow(Run(s => { s.FootprintFilterMode = FootprintFilterMode.ImbalanceOnly; s.FootprintFailOpen = true; })));
        var host = Run(s => s.FootprintFilterMode = FootprintFilterMode.ImbalanceOnly);
        Assert.Equal(0m, Arrow(host));

        // Calls the footprint check directly on bar 4 to read its status rather than the arrow.
        FootprintCheckStatus Check() =>
            Host.Of<FootprintCheckStatus>(host.Call("CheckFootprint", 4, Strategy.TradeDirection.Long, host.Strategy.GetCandle(4)), "Status");
        Assert.Equal(FootprintCheckStatus.Fail, Check());
        // The same empty clusters then report DataNotReady instead of Fail.
        host.Strategy.TreatEmptyClusterAsDataNotReady = true;
        Assert.Equal(FootprintCheckStatus.DataNotReady, Check());
    }
}
