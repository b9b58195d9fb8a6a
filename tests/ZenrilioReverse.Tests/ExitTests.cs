using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

/// <summary>
/// Exits of the simulated long from Host.LongPattern(): entry 101 on bar 4, stop 96.5 (18 ticks of
/// 0.25), target 101 + 4.5 * RiskRewardRatio. Money is at PricePerTick per tick and lot (1 lot).
/// </summary>
public class ExitTests
{
    private static Host Make(ExitMode mode, int breakEven = 0, int trail = 1, int reversals = 1, int barLimit = 20, bool isShort = false)
    {
        var host = new Host();
        var s = host.Strategy;
        s.ExitMode = mode;
        s.BreakEvenTicks = breakEven;
        s.TrailingStopTicks = trail;
        s.ReversalCandlesRequired = reversals;
        s.MaxLookaheadBars = barLimit;
        s.RiskRewardRatio = 1m;
        s.AutoDetectTickValue = false;
        s.PricePerTick = 5m;
        s.ShowHistoricalTradeCards = s.ShowClosedTradeCards = true;
        s.TradeCardDetail = AnnotationDetailMode.ResultOnly;
        s.AutoCompactWhenCrowded = false;
        if (isShort)
            host.ShortPattern();
        else
            host.LongPattern();
        return host;
    }

    /// <summary>A realtime bar, calculated as the platform does.</summary>
    private static void Live(Host host, decimal open, decimal high, decimal low, decimal close)
    {
        host.Bar(open, high, low, close);
        host.Strategy.HostCalculate(host.Strategy.CurrentBar);
    }

    private static object Trade(Host host) => host.Member("activeTrade");

    /// <summary>Asserts the single card: exit bar, exit type, ticks, money, and the label drawn on it.</summary>
    private static object AssertExit(Host host, int bar, string reason, int ticks, decimal dollars, string label, string side = "LONG")
    {
        Assert.Null(Trade(host));
        object card = Assert.Single(host.Cards);
        Assert.Equal(bar, Host.Of<int?>(card, "ExitBar"));
        Assert.Equal(reason, Host.Of<object>(card, "ExitType").ToString());
        Assert.Equal(ticks, Host.Of<int?>(card, "ProfitLossTicksPerLot"));
        Assert.Equal(dollars, Host.Of<decimal?>(card, "DollarProfit"));
        Assert.Contains($"MODEL {side} x1 Virtual  {label}", host.Render().Texts);
        return card;
    }

    [Fact]
    public void BreakEvenMovesTheStopToTheEntryAndItsHitBooksBreakEven()
    {
        var host = Make(ExitMode.FixedTpSl, breakEven: 4);
        host.Bar(101.25m, 102.5m, 101.25m, 102.25m); // high 102.5 >= 101 + 4 ticks
        host.Licensed();
        Assert.Equal(101m, Host.Of<decimal>(Trade(host), "StopLoss"));

        Live(host, 102.25m, 102.5m, 100.75m, 101m);

        AssertExit(host, 6, "BreakEven", 0, 0m, "BE");
        Assert.Equal(1, host.Get<int>("breakevens"));
        Assert.Equal(0, host.Get<int>("wins") + host.Get<int>("losses"));
    }

    [Fact]
    public void CandleCountClosesAtTheCloseOfTheLastOfTheReversalBarsInARow()
    {
        var host = Make(ExitMode.CandleCount, reversals: 2);
        host.Bar(101m, 101.5m, 100.75m, 100.75m);   // against: 1
        host.Licensed();
        host.Strategy.HostCalculate(5);              // the forming bar's next tick counts no second bar
        Assert.Equal(1, Host.Of<int>(Trade(host), "ReversalCount"));
        Live(host, 100.75m, 102.75m, 100.5m, 102.5m); // with: the run starts again
        Live(host, 102.5m, 102.75m, 101.75m, 102m);   // against: 1
        Live(host, 102m, 102.25m, 101.5m, 101.75m);   // against: 2 -> exit at 101.75

        object card = AssertExit(host, 8, "CandleExit", 3, 15m, "CANDLE");
        // Best high 102.75 (+7 ticks), worst low 100.5 (-2 ticks), 7 - 3 ticks given back.
        Assert.Equal(7, Host.Of<int>(card, "MfeTicks"));
        Assert.Equal(2, Host.Of<int>(card, "MaeTicks"));
        Assert.Equal(4, Host.Of<int>(card, "GivebackTicks"));
    }

    [Fact]
    public void TrailingStopFollowsTheCloseOnlyUpwardAndGuardsTheFollowingBars()
    {
        // Break-even would move the stop to 101 at 101.5, but the trail owns the stop.
        var host = Make(ExitMode.TrailingStop, breakEven: 2, trail: 4);
        host.Bar(101m, 102.25m, 100.75m, 102m);   // trail 101; its own low 100.75 came before the close
        host.Bar(102m, 103.25m, 101.5m, 103m);    // trail 102
        host.Bar(103m, 103.25m, 102.25m, 102.5m); // 101.5 would lower it: stays 102
        host.Licensed();
        object trade = Trade(host);
        Assert.Equal(102m, Host.Of<decimal>(trade, "StopLoss"));
        Assert.False(Host.Of<bool>(trade, "BreakEvenApplied"));

        Live(host, 102.5m, 102.75m, 101.75m, 102m);

        AssertExit(host, 8, "TrailingStop", 4, 20m, "TRAIL");
    }

    [Fact]
    public void ShortTrailFollowsTheCloseOnlyDownward()
    {
        // Short from 99 (stop 103.5).
        var host = Make(ExitMode.TrailingStop, trail: 4, isShort: true);
        host.Bar(99m, 99.25m, 97.75m, 98m);     // trail 99
        host.Bar(98m, 98.5m, 97m, 97.25m);      // trail 98.25
        host.Bar(97.25m, 97.5m, 96.75m, 97.5m); // 98.5 would raise it: stays 98.25
        host.Licensed();
        Assert.Equal(98.25m, Host.Of<decimal>(Trade(host), "StopLoss"));

        Live(host, 97.5m, 98.5m, 97m, 98.25m);

        object card = AssertExit(host, 8, "TrailingStop", 3, 15m, "TRAIL", "SHORT");
        // Best low 96.75 (+9 ticks), worst high 99.25 (-1 tick).
        Assert.Equal((9, 1), (Host.Of<int>(card, "MfeTicks"), Host.Of<int>(card, "MaeTicks")));
    }

    [Fact]
    public void CandleAndTrailTrailsTheStopAndClosesOnTheReversalBars()
    {
        var host = Make(ExitMode.CandleAndTrail, reversals: 2, trail: 4);
        host.Bar(101m, 102.25m, 100.75m, 102m);     // with; trail 101
        host.Bar(102m, 102.25m, 101.25m, 101.75m);  // against: 1; 100.75 would lower the trail
        host.Licensed();
        Assert.Equal(101m, Host.Of<decimal>(Trade(host), "StopLoss"));
        Assert.Equal(1, Host.Of<int>(Trade(host), "ReversalCount"));

        Live(host, 101.75m, 102m, 101.25m, 101.5m); // against: 2 -> exit at 101.5

        AssertExit(host, 7, "CandleExit", 2, 10m, "CANDLE");
    }

    [Fact]
    public void ForcedExitsBookTheEntryAfterTheBarLimitAndTheCloseAtSessionEnd()
    {
        // Bar limit 3: bar 8 is the 4th after the entry bar; the code books it at the entry price.
        var timeout = Make(ExitMode.FixedTpSl, barLimit: 3);
        for (int i = 0; i < 4; i++)
            timeout.Bar(101m, 101.5m, 100.5m, 101.25m + i * 0.25m);
        timeout.Licensed();
        AssertExit(timeout, 8, "ForcedExit", 0, 0m, "TIMEOUT");
        Assert.Equal(1, timeout.Get<int>("otherExitCount"));

        // Bars from 22:00 China time (14:00 UTC); the session ends at 22:07, bar 7.
        var session = Make(ExitMode.FixedTpSl);
        session.Strategy.Session1Start = "22:00";
        session.Strategy.Session1End = "22:07";
        session.Strategy.Session1Enabled = true;
        for (int i = 0; i < 3; i++)
            session.Bar(101m, 101.5m, 100.5m, 101.25m + i * 0.25m);
        session.Licensed();
        AssertExit(session, 7, "ForcedExit", 3, 15m, "TIMEOUT");
    }

    [Fact]
    public void WithDefaultSettingsNoTimeStopEndsATradeThatRunsSeveralBarsToItsTarget()
    {
        var host = new Host();
        host.LongPattern(); // target 101 + 4.5 at the default risk:reward 1
        for (int i = 0; i < 4; i++)
            host.Bar(101m, 101.5m, 100.5m, 101.25m);
        host.Bar(101.25m, 106m, 101m, 105.75m); // bar 9: target 105.5
        host.Licensed();

        object card = Assert.Single(host.Cards);
        Assert.Equal((9, "TakeProfit", 18), (Host.Of<int?>(card, "ExitBar"), Host.Of<object>(card, "ExitType").ToString(), Host.Of<int?>(card, "ProfitLossTicksPerLot")));
    }

    [Fact]
    public void StopHitIsBreakEvenOnlyWithinHalfATickOfTheEntryAndTrailingWins()
    {
        var host = Make(ExitMode.FixedTpSl);
        host.Bar(101m, 101.5m, 100.5m, 101.25m);
        host.Licensed();
        object trade = Trade(host);
        void Set(string name, object value) => trade.GetType().GetProperty(name).SetValue(trade, value);
        string Classify() => host.Call("ClassifyStopExit").ToString();

        Assert.Equal("StopLoss", Classify());
        Set("BreakEvenApplied", true);
        Set("StopLoss", 101.125m);
        Assert.Equal("BreakEven", Classify());
        Set("StopLoss", 100.75m);
        Assert.Equal("StopLoss", Classify());
        Set("TrailingActivated", true);
        Assert.Equal("TrailingStop", Classify());
    }

    [Fact]
    public void StopsAndTargetFeedStreaksDrawdownRecoveryExcursionsAndDoublings()
    {
        // $1 a tick on 50 of capital, target 101 + 4.5 * 5 = 123.5 (+90 ticks).
        var host = Make(ExitMode.FixedTpSl);
        host.Strategy.RiskRewardRatio = 5m;
        host.Strategy.PricePerTick = 1m;
        host.Strategy.InitialCapital = 50m;
        host.Bar(101m, 101.25m, 96.25m, 96.5m); // bar 5: stop, -18 -> 32
        host.LongPattern();
        host.Bar(101m, 101.25m, 96.25m, 96.5m); // bar 11: stop, -18 -> 14
        host.LongPattern();
        host.Bar(101m, 124m, 100.5m, 123m);     // bar 17: target, +90 -> 104
        host.Bar(123m, 124m, 122m, 123m);
        host.Licensed();

        var cards = host.Cards;
        Assert.Equal(new int?[] { 5, 11, 17 }, cards.Select(c => Host.Of<int?>(c, "ExitBar")));
        Assert.Equal(new decimal?[] { -18m, -18m, 90m }, cards.Select(c => Host.Of<decimal?>(c, "DollarProfit")));
        Assert.Equal(new[] { "LOSS", "LOSS", "WIN" }, host.Render().Texts.Where(t => t.StartsWith("MODEL LONG")).Select(t => t.Split("  ").Last()));
        Assert.Equal(54m, host.Get<decimal>("realizedPnL"));
        Assert.Equal((1, 2, 0), (host.Get<int>("maxWinStreak"), host.Get<int>("maxLossStreak"), host.Get<int>("currentLossStreak")));

        // The two-loss run from 50 down 36 was recovered: one recovery of length 2, 72% deep.
        Assert.Equal(1, host.Get<int>("recoveryCount"));
        Assert.Equal(new Dictionary<int, int> { [2] = 1 }, host.Get<Dictionary<int, int>>("recoveriesByStreakLength"));
        Assert.Equal(72m, host.Get<decimal>("maxDrawdownPercent"));

        // 104 >= 2 x 50 on bar 17.
        Assert.Equal(1, host.Get<int>("compoundDoublings"));
        Assert.Equal(new[] { 17 }, host.Get<List<int>>("compoundMilestoneBars"));

        // MFE 1 + 1 + 92, MAE 19 + 19 + 2, giveback 1 + 1 + (92 - 90) ticks.
        Assert.Equal((94L, 40L, 4L), (host.Get<long>("sumMfeTicks"), host.Get<long>("sumMaeTicks"), host.Get<long>("sumGivebackTicks")));
        Assert.Equal((1, 2), (host.Get<int>("longWins"), host.Get<int>("longLosses")));
    }
}
