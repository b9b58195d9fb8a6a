/*
 * These tests feed hand-built bars through Host into a strategy set up by Trading, call Licensed,
 * and then read private fields and series by name through Host.Get, Host.Member and Host.Of.
 * Trading sets both sides, 12.5 a tick with auto-detection off, 10000 capital, a 50-bar lookahead
 * and trade lines two bars long. Marked and EntryBars turn series and cards into bar lists, and
 * AssertCard checks one closed card field by field.
 */
using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

/// <summary>C1-C5 signals on closed history bars, the simulated trades they open and the ledger that closes them.</summary>
public class TradeTests
{
    /// <summary>
    /// Auto-detection is off, so every money figure is ticks × lots × 12.5. Only the risk-reward
    /// ratio and the lot size change between tests.
    /// </summary>
    private static Host Trading(decimal riskReward = 1m, int lots = 1)
    {
        var host = new Host();
        var s = host.Strategy;
        s.EnableLong = s.EnableShort = true;
        s.RiskRewardRatio = riskReward;
        s.LotSize = lots;
        s.AutoDetectTickValue = false;
        s.PricePerTick = 12.5m;
        s.InitialCapital = 10000m;
        s.MaxLookaheadBars = 50;
        s.ShowTradeLines = true;
        s.LineLength = 2;
        return host;
    }

    private static int[] Marked(Host host, string series)
    {
        var values = host.Get<ValueDataSeries>(series);
        // The scan runs from bar 0 through CurrentBar inclusive and counts a bar as marked when
        // its value is not zero, so a series value of exactly 0 never counts as a mark.
        return Enumerable.Range(0, host.Strategy.CurrentBar + 1).Where(bar => values[bar] != 0m).ToArray();
    }

    /// <summary>
    /// Entry bars come back in card order, which is the order the trades opened.
    /// </summary>
    private static int[] EntryBars(Host host) => host.Cards.Select(card => Host.Of<int>(card, "EntryBar")).ToArray();

    /// <summary>
    /// Lots are fixed at 2 and the card must be a closed MODEL card from the Model source, so this
    /// helper only fits tests run with lots: 2.
    /// </summary>
    private static void AssertCard(object card, string direction, decimal entry, decimal stop, decimal target, int stopTicks, int targetTicks,
        int exitBar, string exitType, int ticks, int totalTicks, decimal money)
    {
        Assert.Equal("MODEL", Host.Of<string>(card, "CardLabel"));
        Assert.Equal("Model", Host.Of<object>(card, "Source").ToString());
        Assert.Equal(direction, Host.Of<object>(card, "Direction").ToString());
        Assert.Equal((entry, stop, target), (Host.Of<decimal>(card, "EntryPrice"), Host.Of<decimal>(card, "StopLoss"), Host.Of<decimal>(card, "TakeProfit")));
        Assert.Equal((2, stopTicks, targetTicks), (Host.Of<int>(card, "Lots"), Host.Of<int>(card, "StopLossTicks"), Host.Of<int>(card, "TakeProfitTicks")));
        Assert.True(Host.Of<bool>(card, "IsClosed"));
        Assert.Equal(exitBar, Host.Of<int?>(card, "ExitBar"));
        Assert.Equal(exitType, Host.Of<object>(card, "ExitType").ToString());
        // The total is the per-lot ticks times 2 lots, and the money is that total × 12.5. For the
        // long, 23 × 2 = 46 ticks and 46 × 12.5 = 575.
        Assert.Equal((ticks, totalTicks, money), (Host.Of<int?>(card, "ProfitLossTicksPerLot"), Host.Of<int?>(card, "ProfitLossTicksTotal"), Host.Of<decimal?>(card, "DollarProfit")));
    }

    [Fact]
    public void LongAndShortPatternsTradeToTargetAndStop()
    {
        var host = Trading(riskReward: 1.25m, lots: 2);
        host.LongPattern();                              // bars 0-4: entry 101, stop 96.5 (18 ticks)
        host.Bar(101m, 103m, 100.5m, 102.5m);            // 5
        host.Bar(102.5m, 107m, 102.25m, 106.5m);         // 6: reaches the target 106.75
        host.Bar(106.5m, 107m, 106m, 106.75m);           // 7
        host.ShortPattern(106m);                         // bars 8-12: entry 105, stop 109.5 (18 ticks)
        host.Bar(105m, 106m, 103m, 104m);                // 13
        host.Bar(104m, 110m, 103.5m, 109.75m);           // 14: reaches the stop 109.5
        host.Bar(109.75m, 110m, 109.25m, 109.5m);        // 15, forming
        host.Licensed();

        // Arrows 0.4 x the C5 range (3.5) beyond the C5 extreme.
        Assert.Equal(new[] { 4 }, Marked(host, "longSignalSeries"));
        Assert.Equal(new[] { 12 }, Marked(host, "shortSignalSeries"));
        Assert.Equal(96.35m, host.Get<ValueDataSeries>("longSignalSeries")[4]);
        Assert.Equal(109.65m, host.Get<ValueDataSeries>("shortSignalSeries")[12]);

        // Lines from the entry bar over LineLength (2) more bars.
        Assert.Equal(new[] { 4, 5, 6 }, Marked(host, "longEntrySeries"));
        Assert.Equal(new[] { 12, 13, 14 }, Marked(host, "shortTargetSeries"));
        Assert.Equal((101m, 96.5m, 106.75m), (host.Get<ValueDataSeries>("longEntrySeries")[6], host.Get<ValueDataSeries>("longStopSeries")[6], host.Get<ValueDataSeries>("longTargetSeries")[6]));
        Assert.Equal((105m, 109.5m, 99.5m), (host.Get<ValueDataSeries>("shortEntrySeries")[12], host.Get<ValueDataSeries>("shortStopSeries")[12], host.Get<ValueDataSeries>("shortTargetSeries")[12]));

        // Targets 18 x 1.25 = 22.5 ticks away, rounded to the tick: long 106.625 -> 106.75, short 99.375 -> 99.5.
        Assert.Equal(2, host.Cards.Count);
        AssertCard(host.Cards[0], "Long", 101m, 96.5m, 106.75m, 18, 23, 6, "TakeProfit", 23, 46, 575m);
        AssertCard(host.Cards[1], "Short", 105m, 109.5m, 99.5m, 18, 22, 14, "StopLoss", -18, -36, -450m);

        // One win and one loss. The net ticks are 46 - 36 = 10, and the realized result is 575 -
        // 450 = 125.
        Assert.Equal((2, 1, 1, 0), (host.Get<int>("totalTrades"), host.Get<int>("wins"), host.Get<int>("losses"), host.Get<int>("breakevens")));
        Assert.Equal(10L, host.Get<long>("netTicks"));
        Assert.Equal(125m, host.Get<decimal>("realizedPnL"));
        // The short loss came last, so the current win streak is 0 and the current loss streak is
        // 1.
        Assert.Equal((1, 1, 0, 1), (host.Get<int>("maxWinStreak"), host.Get<int>("maxLossStreak"), host.Get<int>("currentWinStreak"), host.Get<int>("currentLossStreak")));
        // MFE long 24 (high 107), short 8 (low 103); MAE long 2 (low 100.5), short 20 (high 110); giveback 1 + 8.
        Assert.Equal((32L, 22L, 9L), (host.Get<long>("sumMfeTicks"), host.Get<long>("sumMaeTicks"), host.Get<long>("sumGivebackTicks")));
        Assert.Equal("Idle", host.Member("engineState").ToString());

        // Equity stays at 10000 through bar 5 and steps to 10575 on the exit bar 6. It holds there
        // for 8 bars, then drops to 10575 - 450 = 10125 on bars 14 and 15.
        var equity = host.Get<ValueDataSeries>("_equityCurveSeries");
        Assert.Equal(Enumerable.Repeat(10000m, 6).Concat(Enumerable.Repeat(10575m, 8)).Concat(Enumerable.Repeat(10125m, 2)),
            Enumerable.Range(0, 16).Select(bar => equity[bar]));
    }

    // A long (bars 0-4, 18-tick stop) and a short (bars 7-11, 18-tick stop), each reaching its target on the next bar.
    [Theory]
    [InlineData(false, true, 0, 0, new int[0], new[] { 11 }, new[] { 11 })]
    [InlineData(true, false, 0, 0, new[] { 4 }, new int[0], new[] { 4 })]
    [InlineData(true, true, 19, 0, new[] { 4 }, new[] { 11 }, new int[0])]
    [InlineData(true, true, 18, 0, new[] { 4 }, new[] { 11 }, new[] { 4, 11 })]
    [InlineData(true, true, 0, 17, new[] { 4 }, new[] { 11 }, new int[0])]
    public void SidesAndStopSizeRefuseEntries(bool enableLong, bool enableShort, int minStopTicks, int maxStopTicks,
        int[] longArrows, int[] shortArrows, int[] entries)
    {
        // The five rows test the sides and the stop size. With long only or short only, the
        // disabled side gets neither an arrow nor a trade. A minimum of 19 refuses both 18-tick
        // stops while the arrows still show. A minimum of 18 accepts them, so the minimum is
        // inclusive. A maximum of 17 refuses both trades, while a maximum of 0 allows them.
        var host = Trading();
        host.Strategy.EnableLong = enableLong;
        host.Strategy.EnableShort = enableShort;
        host.Strategy.MinStopTicks = minStopTicks;
        host.Strategy.MaxStopTicks = maxStopTicks;
        host.LongPattern();
        host.Bar(101m, 106m, 100.5m, 105.75m);
        host.Bar(105.75m, 106m, 105.5m, 106m);
        host.ShortPattern(106m);
        host.Bar(105m, 105.25m, 100m, 100.5m);
        host.Bar(100.5m, 101m, 100m, 100.75m);
        host.Licensed();

        Assert.Equal(longArrows, Marked(host, "longSignalSeries"));
        Assert.Equal(shortArrows, Marked(host, "shortSignalSeries"));
        Assert.Equal(entries, EntryBars(host));
        // Each accepted trade reaches its target on the next bar, so the win count equals the
        // number of entries.
        Assert.Equal(entries.Length, host.Get<int>("wins"));
    }

    [Theory]
    [InlineData(5, new[] { 4, 10 })]
    [InlineData(6, new[] { 4 })]
    public void MinBarsBetweenEntriesCountsFromTheLastEntry(int minBars, int[] entries)
    {
        // Both rows draw an arrow on bar 10, which is 10 - 4 = 6 bars after the first entry. A
        // setting of 5 lets the second trade open, but a setting of 6 refuses it, so the gap must
        // be larger than the setting.
        var host = Trading();
        host.Strategy.MinBarsBetweenEntries = minBars;
        host.LongPattern();                              // entry bar 4, target 105.5
        host.Bar(101m, 106m, 100.5m, 105.75m);           // 5: target
        host.LongPattern(106m);                          // C5 on bar 10, six bars after the entry
        host.Bar(107m, 112m, 106.5m, 111.75m);
        host.Bar(111.75m, 112m, 111.5m, 112m);
        host.Licensed();

        Assert.Equal(new[] { 4, 10 }, Marked(host, "longSignalSeries"));
        Assert.Equal(entries, EntryBars(host));
    }

    [Fact]
    public void OnlyOneTradeAtATime()
    {
        // A ratio of 5 puts the target 90 ticks away, at 101 + 22.5 = 123.5, so the long stays
        // open through every later bar.
        var host = Trading(riskReward: 5m);
        host.LongPattern();                              // target 123.5, far away
        host.Bar(101m, 102m, 100.5m, 101.75m);
        host.ShortPattern(102m);                         // complete short pattern on bar 10 while the long is open
        host.Bar(101m, 101.25m, 99m, 99.5m);
        host.Bar(99.5m, 100m, 99m, 99.75m);
        host.Licensed();

        // While the long is open, the complete short pattern gets no arrow and no card.
        Assert.Empty(Marked(host, "shortSignalSeries"));
        Assert.Equal(new[] { 4 }, EntryBars(host));
        Assert.False(Host.Of<bool>(host.Cards[0], "IsClosed"));
        Assert.Equal("InTrade", host.Member("engineState").ToString());
        // No trade has closed, and the equity curve at the last bar still shows 10000, so the open
        // result is not in the curve.
        Assert.Equal(0, host.Get<int>("totalTrades"));
        Assert.Equal(10000m, host.Get<ValueDataSeries>("_equityCurveSeries")[host.Strategy.CurrentBar]);
    }

    [Fact]
    public void NoEntryOnTheFormingBar()
    {
        var host = Trading();
        // This lead bar shifts the pattern by one, so C5 falls on bar 5, the last bar fed.
        host.Bar(100m, 100.5m, 99.5m, 100m);
        host.LongPattern();                              // C5 is bar 5, the forming bar
        host.Licensed();

        Assert.Empty(Marked(host, "longSignalSeries"));
        Assert.Empty(host.Cards);
    }

    // Bar 5 reaches both the stop 96.5 and the target 105.5 of the long; bar 6 reaches only the target.
    [Theory]
    [InlineData(SameBarFillPolicy.ConservativeStopFirst, 5, "StopLoss", -18)]
    [InlineData(SameBarFillPolicy.OptimisticTargetFirst, 5, "TakeProfit", 18)]
    [InlineData(SameBarFillPolicy.IgnoreAmbiguous, 6, "TakeProfit", 18)]
    public void SameBarPolicyDecidesABarThatReachesStopAndTarget(SameBarFillPolicy policy, int exitBar, string exitType, int ticks)
    {
        // With a ratio of 1, the target is 18 ticks up at 105.5. Bar 5's low of 96 reaches the
        // 96.5 stop and its high of 106 reaches the target, so the policy decides the exit.
        // IgnoreAmbiguous lets bar 5 pass, and bar 6 then hits only the target.
        var host = Trading();
        host.Strategy.SameBarFillPolicy = policy;
        host.LongPattern();
        host.Bar(101m, 106m, 96m, 101m);
        host.Bar(101m, 106m, 100.5m, 105.75m);
        host.Bar(105.75m, 106m, 105.5m, 106m);
        host.Licensed();

        object card = Assert.Single(host.Cards);
        Assert.Equal(exitBar, Host.Of<int?>(card, "ExitBar"));
        Assert.Equal(exitType, Host.Of<object>(card, "ExitType").ToString());
        Assert.Equal(ticks, Host.Of<int?>(card, "ProfitLossTicksPerLot"));
        // The bar that reaches both levels is counted once under every policy, even the one that
        // skips it.
        Assert.Equal(1, host.Get<int>("ambiguousBarCount"));
        // With one lot, the realized result is ±18 ticks × 12.5 = ±225.
        Assert.Equal(ticks * 12.5m, host.Get<decimal>("realizedPnL"));
    }
}
