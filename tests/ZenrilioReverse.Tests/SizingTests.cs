using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

/// <summary>
/// Position sizing (fixed, martingale, Kelly), the daily loss limit and the money figures, over
/// made trade sequences: each trade is a long from 101 with its stop at 96.5 (18 ticks of 0.25)
/// that the next bar closes at the stop or at a target up to 110.
/// </summary>
public class SizingTests
{
    private static void Trade(Host host, bool win)
    {
        host.LongPattern();
        if (win)
            host.Bar(101m, 110.25m, 100.75m, 110m);
        else
            host.Bar(101m, 101.25m, 96m, 96.25m);
    }

    private static Host Sequence(Action<ATAS.Indicators.ZenrilioReverse> settings, params bool[] wins)
    {
        var host = new Host();
        var s = host.Strategy;
        s.AutoDetectTickValue = false;
        s.PricePerTick = 12.5m;
        s.RiskRewardRatio = 2m;
        s.MaxLookaheadBars = 50;
        s.LotSize = 1;
        settings(s);
        foreach (bool win in wins)
            Trade(host, win);
        return host.Licensed();
    }

    private static List<int> Lots(Host host) => host.Cards.Select(card => Host.Of<int>(card, "Lots")).ToList();

    private static List<decimal?> Dollars(Host host) => host.Cards.Select(card => Host.Of<decimal?>(card, "DollarProfit")).ToList();

    [Fact]
    public void FixedSizeTradesTheLotSizeAndBooksTicksTimesPricePerTick()
    {
        var host = Sequence(s => { s.SizingMode = SizingMode.Fixed; s.LotSize = 3; }, false, true);

        Assert.Equal(new[] { 3, 3 }, Lots(host));
        // 3 lots × -18 ticks × 12.5 and 3 lots × 36 ticks × 12.5.
        Assert.Equal(new decimal?[] { -675m, 1350m }, Dollars(host));
    }

    [Fact]
    public void MartingaleWinsBackThePoolAtTheTargetWithinBaseAndMaxLots()
    {
        // Base 2 lots, at most 4; a win pays 36 ticks × 12.5 = 450 a lot.
        var host = Sequence(s => { s.SizingMode = SizingMode.Martingale; s.LotSize = 2; s.MaxMartingaleLots = 4; },
            false, false, false, false, true, false);

        // Pools before each trade: 0, 450 (1 lot would do: base 2), 900 (2), 1350 (3),
        // 2025 (4.5 → 5, capped at 4), then the win clears it: base 2.
        Assert.Equal(new[] { 2, 2, 2, 3, 4, 2 }, Lots(host));
        Assert.Equal(new decimal?[] { -450m, -450m, -450m, -675m, 1800m, -450m }, Dollars(host));
        Assert.Equal(450m, host.Get<decimal>("martingaleLossPool"));
    }

    [Fact]
    public void MartingaleDebtOverTheCapHaltsTradingWithAnAlert()
    {
        var host = Sequence(s => { s.SizingMode = SizingMode.Martingale; s.MaxMartingaleLots = 5; s.MaxMartingaleDebtUsd = 400m; },
            false, false, true, true);

        // A pool of 225 is within the cap; 450 is over it: the third and fourth signals trade nothing.
        Assert.Equal(new[] { 1, 1 }, Lots(host));
        Assert.True(host.Get<bool>("simHalted"));
        Assert.Equal("Halted", host.Member("engineState").ToString());
        Assert.Equal("⚠️ Martingale debt cap reached. Trading halted.", host.Get<string>("lastAlertText"));
    }

    [Fact]
    public void KellySizesFromTheRollingWindowCappedByCapitalPlusResult()
    {
        // Auto-detected tick value: point value 2 × tick 0.25 = 0.5, so a lot risks 18 × 0.5 = 9
        // and wins 36 × 0.5 = 18. Capital 1000, cap 30 %, window of 2, payoff 2: f = (3p - 1) / 2.
        void Kelly(ATAS.Indicators.ZenrilioReverse s)
        {
            s.AutoDetectTickValue = true;
            s.SizingMode = SizingMode.Kelly;
            s.InitialCapital = 1000m;
            s.KellyMaxRiskPct = 30m;
            s.KellyLookbackTrades = 2;
            s.LotSize = 3;
        }

        var host = Sequence(Kelly, false, true, true, false, false, true);

        // 1: window short, cap 300 / 9 → 33.  2: equity 703, cap 210.9 / 9 → 23.
        // 3: [L W] f 0.25 < cap: 1117 × 0.25 / 9 → 31.  4: [W W] f 1, cap 1675 × 0.3 / 9 → 55.
        // 5: [W L] f 0.25: 1180 × 0.25 / 9 → 32.  6: [L L] no edge: the base 3 lots.
        Assert.Equal(new[] { 33, 23, 31, 55, 32, 3 }, Lots(host));
        Assert.Equal(new decimal?[] { -297m, 414m, 558m, -495m, -288m, 54m }, Dollars(host));

        var skipping = Sequence(s => { Kelly(s); s.KellyCanSkipTrade = true; }, false, true, true, false, false, true);
        Assert.Equal(new[] { 33, 23, 31, 55, 32 }, Lots(skipping));
        Assert.Equal("Sizing returned 0 lots | Mode=Kelly SL=18 TP=36", skipping.Get<string>("lastSizingMessage"));
    }

    [Fact]
    public void DailyLossCountsTheOpenLossHaltsAndResetsOnTheNextGmt8Day()
    {
        // 15:42 UTC is 23:42 in GMT+8; bar 18 (16:00 UTC) opens the next session day.
        var host = new Host(new DateTime(2026, 12, 1, 15, 42, 0, DateTimeKind.Utc));
        var s = host.Strategy;
        s.AutoDetectTickValue = false;
        s.PricePerTick = 12.5m;
        s.RiskRewardRatio = 1m;
        s.MaxLookaheadBars = 50;
        s.LotSize = 1;
        s.DailyMaxLoss = 400m;

        Trade(host, false);                          // bars 0-5: -225 booked
        host.LongPattern();                          // bars 6-10: long from 101
        host.Bar(101m, 101.25m, 97m, 97.25m);        // bar 11: open loss 15 ticks = 187.5, 412.5 in all
        host.Bar(97.25m, 105.75m, 97m, 105.5m);      // bar 12: target 105.5, +225
        host.LongPattern();                          // bars 13-17: halted, no trade
        host.LongPattern();                          // bars 18-22: a new day, trades again
        host.Bar(101m, 101.5m, 100.75m, 101.25m);    // bar 23: the trade stays open
        host.Licensed();

        Assert.Equal(new[] { 4, 10, 22 }, host.Cards.Select(card => Host.Of<int>(card, "EntryBar")));
        Assert.Equal(new decimal?[] { -225m, 225m, null }, Dollars(host));
        Assert.Equal("⚠\uFE0F Sim daily loss limit $400 reached incl. unrealized.", host.Get<string>("lastAlertText"));
        Assert.False(host.Get<bool>("simHalted"));
        Assert.Equal(0m, host.Get<decimal>("dailyLossTotal"));
    }

    [Fact]
    public void MoneyFiguresUseCapitalMarginAndTheDetectedTickValue()
    {
        var host = Sequence(s =>
        {
            s.AutoDetectTickValue = true;
            s.InitialCapital = 1000m;
            s.MarginPerContract = 500m;
            s.LotSize = 2;
            s.StatsDisplayMode = StatsDisplayMode.Full;
        }, true);

        // 2 lots × 36 ticks × 0.5 = 36 on 1000 capital.
        Assert.Equal(new decimal?[] { 36m }, Dollars(host));
        Assert.Equal("Capital: $1000  |  Margin: $500  |  Tick$: $0.50", host.Strategy.AutoCapitalInfo);
        var texts = host.Render().Texts.ToList();
        int profit = texts.IndexOf("Profit %");
        Assert.Equal("+3.60%", texts[profit + 1]);
        Assert.Equal("$1000", texts[texts.IndexOf("Peak Margin") + 1]);
    }
}
