using System.Drawing;
using ATAS.Indicators;
using OFT.Rendering.Context;

namespace ZenrilioReverse.Tests;

/// <summary>
/// Chart drawing. Tick 0.25, point value 2: 0.50 $ a tick; capital 5000; risk:reward 2. Backtest: long 1-5
/// (entry 101, stop 96.5, target 110) wins on bar 6, +36t 18 $, high 110.5 = MFE 38t; short 7-11 (entry 109,
/// stop 113.5, target 100) loses on bar 12, -18t -9 $; long 13-17 (entry 115, stop 110.5, target 124) open.
/// </summary>
public class DrawingTests
{
    private static Host Backtest(Action<ATAS.Indicators.ZenrilioReverse> settings, Host host = null)
    {
        host ??= new Host();
        var s = host.Strategy;
        s.RiskRewardRatio = 2m;
        s.MaxLookaheadBars = 50;
        settings(s);
        host.Bar(100m, 100.5m, 99.5m, 100m);
        host.LongPattern();
        // Stacked buy imbalance on C5, 98.25 ask 50 > 3 x 98.00 bid 10: marker BIx1 under bar 5.
        s.GetCandle(5).Levels.Add(new PriceVolumeInfo { Price = 98m, Bid = 10m, Ask = 5m });
        s.GetCandle(5).Levels.Add(new PriceVolumeInfo { Price = 98.25m, Bid = 5m, Ask = 50m });
        host.Bar(101m, 110.5m, 100.75m, 110m);
        host.ShortPattern(110m);
        host.Bar(109m, 114m, 108.5m, 113.75m);
        host.LongPattern(114m);
        host.Bar(115m, 115.5m, 114.5m, 115.25m);
        return host.Licensed();
    }

    /// <summary>The stats panel rows as "label=value", read off the texts inside the panel box.</summary>
    private static List<string> StatsRows(RenderContext context)
    {
        Rectangle box = context.Calls.SingleOrDefault(c => c.Color == Color.FromArgb(180, 10, 10, 10))?.Bounds ?? Rectangle.Empty;
        return context.Calls.Where(c => c.Kind == DrawKind.Text && box.Contains(c.Bounds.Location))
            .GroupBy(c => c.Bounds.Y).Select(g => string.Join("=", g.Select(c => c.Text))).ToList();
    }

    private static List<string> CardTexts(Host host) =>
        host.Render().Texts.Where(t => !t.StartsWith("ZenrilioReverse") && t != "BIx1").ToList();

    [Fact]
    public void BacktestDrawsTheLedgerInStatusLineCompactStatsCardsMarkerAndEquityCurve()
    {
        var host = Backtest(s => (s.StatsDisplayMode, s.EquityCurveDisplay) = (StatsDisplayMode.Compact, EquityCurveDisplayMode.EmbeddedBelow));
        RenderContext context = host.Render();

        Assert.Equal("ZenrilioReverse [Time]  Trades:2  W:1  L:1  BE:0  SimNet$:9  ● VIRTUAL Long @115.00  SL:110.50  TP:124.00  BE:False",
            context.Texts.First());
        List<string> rows = StatsRows(context);
        Assert.Equal(new[] { "State=InTrade", "Pos=Long 1L", "Real Pos=n/a", "PnL=$9", "Trades=2 / WR 50.0%", "FP=Off" }, rows.Take(6));
        Assert.Equal(new[] { "L WIN  +36t  $+18  MFE:38t", "S LOSS -18t  $-9", "L 115.00 SL:110.50 TP:124.00" },
            context.Texts.Where(t => t.StartsWith("L ") || t.StartsWith("S ")));
        // Bar 5 at x 50, two ticks under the low 97.75 at y 700 - 17.25 / 40 x 700 = 398; 8 pt text.
        Assert.Equal(new Rectangle(40, 400, 20, 12), Assert.Single(context.Calls, c => c.Text == "BIx1").Bounds);
        // Equity 5000, 5018, 5009 over 1192 px, box 116 px high from y 582: 5018 at 584, 5000 at 696.
        Assert.Equal("Equity: $5009  (+0.2%)", context.Texts.Last());
        Assert.Equal(new[] { (new Point(4, 696), new Point(600, 584)), (new Point(600, 584), new Point(1196, 640)) },
            context.Calls.Where(c => c.Kind == DrawKind.Line && c.PenWidth == 2f).Select(c => (c.Points[0], c.Points[1])));
    }

    [Fact]
    public void RangeChartFoundOnRenderFullStatsRowsShrinkToFitAndNoPanelWhenOffOrFloating()
    {
        var host = new Host();
        // No chart when the platform initializes the strategy; a 200 range chart by the first render.
        host.Strategy.ChartInfo = null;
        Backtest(s => s.StatsDisplayMode = StatsDisplayMode.Full, host);
        host.Strategy.ChartInfo = new ChartInfo { TimeFrame = "200 Range", PriceChartContainer = host.Chart };
        RenderContext context = host.Render();

        Assert.StartsWith("ZenrilioReverse [200-Range]  Trades:2  W:1  L:1", context.Texts.First());
        List<string> rows = StatsRows(context);
        Assert.Equal(new[] { "── Chart ──", "TF Raw=200 Range", "TF Type=String", "Type=200-Range  Buffer:0", "IsRange=YES ★" }, rows.Take(5));
        // 36 - 18 = 18 net ticks; 9 $ on 5000 is +0.18 %; EV (36 - 18) / 2 = 9 ticks.
        Assert.Equal(new[] { "Trades=2", "W / L / BE=1 / 1 / 0", "Timeout=0", "Ambiguous=0 / 2 = 0.0%", "Win Rate=50.0%",
            "Net Ticks=18  (total×lots)", "Sim Net $=9.00" }, rows.SkipWhile(r => r != "── Stats ──").Skip(1).Take(7));
        Assert.Contains("Profit %=+0.18%", rows);
        // Too many rows for half the pane: the font shrinks from 10 to its floor 7 (text 10 px high, rows 11 apart).
        var texts = context.Calls.Where(c => c.Text == "TF Raw" || c.Text == "TF Type").ToList();
        Assert.Equal((10, 11), (texts[0].Bounds.Height, texts[1].Bounds.Y - texts[0].Bounds.Y));

        host.Strategy.StatsDisplayMode = StatsDisplayMode.Off;
        Assert.Empty(StatsRows(host.Render()));
        host.Strategy.StatsDisplayMode = StatsDisplayMode.Compact;
        // The floating window draws the stats itself (not opened here: WPF).
        host.Set("statsWindowMode", StatsWindowMode.Floating);
        Assert.Empty(StatsRows(host.Render()));
    }

    [Fact]
    public void TradeCardsFollowDetailModeCrowdingCapAndVisibilitySwitches()
    {
        var host = Backtest(s => (s.StatsDisplayMode, s.TradeCardDetail) = (StatsDisplayMode.Off, AnnotationDetailMode.Full));
        var s = host.Strategy;
        RenderContext context = host.Render();
        Assert.Equal(new[]
        {
            "MODEL LONG x1 Virtual  WIN", "Fill  101.00  Pred 101.00", "SL    96.50  -18t", "TP    110.00  +36t",
            "WIN  +36t  $+18  MFE:38t", "WR    " + 1m.ToString("P1"),
            "MODEL SHORT x1 Virtual  LOSS", "Fill  109.00  Pred 109.00", "SL    113.50  -18t", "TP    100.00  +36t",
            "LOSS -18t  $-9", "WR    " + 0.5m.ToString("P1"), "MODEL LONG x1 Virtual  OPEN",
        }, CardTexts(host).Take(13));
        // Drawn in the series colours: long signal, stop.
        Assert.Equal(Color.FromArgb(255, 0, 230, 118), context.Calls.Single(c => c.Text == "MODEL LONG x1 Virtual  WIN").Color);
        Assert.Equal(Color.FromArgb(255, 255, 82, 82), context.Calls.Single(c => c.Text == "SL    96.50  -18t").Color);

        s.TradeCardDetail = AnnotationDetailMode.ResultOnly;
        string[] resultOnly = { "MODEL LONG x1 Virtual  WIN", "WIN  +36t  $+18  MFE:38t", "MODEL SHORT x1 Virtual  LOSS", "LOSS -18t  $-9",
            "MODEL LONG x1 Virtual  OPEN", "Risk  18t", "State Open" };
        Assert.Equal(resultOnly, CardTexts(host));
        s.ShowClosedTradeCards = false;
        Assert.Equal(resultOnly.Skip(4), CardTexts(host));
        (s.ShowClosedTradeCards, s.ShowOpenTradeCards) = (true, false);
        Assert.Equal(resultOnly.Take(4), CardTexts(host));
        s.ShowHistoricalTradeCards = false;
        Assert.Empty(CardTexts(host));
        (s.ShowHistoricalTradeCards, s.ShowOpenTradeCards, s.ShowTradeLabels) = (true, true, false);
        Assert.Empty(CardTexts(host));

        // Three cards reach a threshold of 3: compact whatever the mode; a cap of 2 keeps the leftmost, not crowded.
        (s.ShowTradeLabels, s.AutoCompactThreshold) = (true, 3);
        Assert.Equal(new[] { "L WIN  +36t  $+18  MFE:38t", "S LOSS -18t  $-9", "L 115.00 SL:110.50 TP:124.00" }, CardTexts(host));
        s.MaxVisibleTradeCards = 2;
        Assert.Equal(resultOnly.Take(4), CardTexts(host));
    }

    [Fact]
    public void EquityCurveOnlyWhenEmbeddedOnTheFinalLayoutAndNewPanelHidesThePriceSeries()
    {
        var host = Backtest(s => s.EquityCurveDisplay = EquityCurveDisplayMode.Off);
        var s = host.Strategy;
        bool Hidden(string series) => host.Get<ValueDataSeries>(series).IsHidden;
        Assert.True(Hidden("_equityCurveSeries"));
        Assert.DoesNotContain(host.Render().Texts, t => t.StartsWith("Equity"));
        s.EquityCurveDisplay = EquityCurveDisplayMode.EmbeddedBelow;
        Assert.DoesNotContain(host.Render(DrawingLayouts.LatestBar).Texts, t => t.StartsWith("Equity"));

        s.EquityCurveDisplay = EquityCurveDisplayMode.NewPanel;
        Assert.Equal(("NewPanel", true, false), (s.Panel, s.DenyToChangePanel, Hidden("_equityCurveSeries")));
        Assert.All(new[] { "longSignalSeries", "shortEntrySeries", "longStopSeries", "_vwapSeries" }, n => Assert.True(Hidden(n), n));
        // Overlays use price coordinates: nothing is drawn in the strategy's own panel.
        Assert.Empty(host.Render().Calls);

        // Back on the candles panel the strategy started on.
        s.EquityCurveDisplay = EquityCurveDisplayMode.EmbeddedBelow;
        Assert.Equal((IndicatorDataProvider.CandlesPanel, false, false, false), (s.Panel, s.DenyToChangePanel, Hidden("longSignalSeries"), Hidden("longStopSeries")));
    }

    [Fact]
    public void TradeLineWidthSettingReachesTheSixTradeLineSeries()
    {
        var host = new Host();
        string[] names = { "longEntrySeries", "shortEntrySeries", "longStopSeries", "longTargetSeries", "shortStopSeries", "shortTargetSeries" };
        Assert.All(names, n => Assert.Equal(2, host.Get<ValueDataSeries>(n).Width));
        host.Strategy.TradeLineWidth = 5;
        Assert.All(names, n => Assert.Equal(5, host.Get<ValueDataSeries>(n).Width));
    }

    [Fact]
    public void LiveStatusLineShowsTheRealPositionAndTheDailyLoss()
    {
        var host = new Host();
        var s = host.Strategy;
        (s.StrategyRunMode, s.RiskRewardRatio, s.LotSize, s.MaxLookaheadBars, s.DailyMaxLoss) = (StrategyRunMode.LiveStrict, 2m, 2, 50, 100m);
        s.TradeCardDetail = AnnotationDetailMode.Full;
        // History: a short from 99 stopped at 103.5 on bar 6, -18t x 2 lots = -18 $.
        host.Bar(100m, 100.5m, 99.5m, 100m);
        host.ShortPattern();
        host.Bar(99m, 104m, 98.75m, 103.75m);
        host.Licensed();
        s.HostStart();
        // Realtime long 7-11 (entry 105, stop 100.5, target 114), bar 12; a closed bar is calculated again.
        foreach (decimal[] b in new[] { new[] { 104, 104.25m, 102.75m, 103 }, new[] { 103, 103.25m, 101.75m, 102 }, new[] { 102, 102.25m, 100.75m, 101 },
            new[] { 101, 102.25m, 100.5m, 102 }, new[] { 102, 105.25m, 101.75m, 105 }, new[] { 105, 105.5m, 104.75m, 105.25m } })
        {
            host.Bar(b[0], b[1], b[2], b[3]);
            s.HostCalculate(s.CurrentBar - 1);
            s.HostCalculate(s.CurrentBar);
        }

        RenderContext context = host.Render();
        Assert.Equal("ZenrilioReverse [Time]  Trades:1  W:0  L:1  BE:0  SimNet$:-18  ● VIRTUAL Long @105.00  SL:100.50  TP:114.00  BE:False" +
            "  [REAL pos=2]  DailyLoss:$18/$100", context.Texts.First());
        Assert.Contains("LIVE LiveStrict LONG x2 Market  OPEN", context.Texts);
        s.ShowLiveTradeCards = false;
        Assert.DoesNotContain("LIVE LiveStrict LONG x2 Market  OPEN", host.Render().Texts);
    }
}
