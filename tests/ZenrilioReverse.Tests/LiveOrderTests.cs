using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

// Live orders once the strategy runs on realtime bars. Tick 0.25, point value 2: 0.50 $ a tick.
public class LiveOrderTests
{
    // A realtime bar as the platform brings it: the bar that just closed is calculated once more
    // with its final values (entries are only weighed on closed bars), then the new forming bar.
    private static void Realtime(Host host, decimal open, decimal high, decimal low, decimal close)
    {
        host.Bar(open, high, low, close);
        host.Strategy.HostCalculate(host.Strategy.CurrentBar - 1);
        host.Strategy.HostCalculate(host.Strategy.CurrentBar);
    }

    // Six flat history bars, the history pass, the strategy started.
    private static Host StartedAfterHistory(int lots, ProtectiveStopOrderType stopType = ProtectiveStopOrderType.StopMarket)
    {
        var host = new Host();
        var s = host.Strategy;
        s.StrategyRunMode = StrategyRunMode.LiveStrict;
        s.SlOrderType = stopType;
        s.TpOrderType = ProtectiveTargetOrderType.Limit;
        s.RiskRewardRatio = 2m;
        s.LotSize = lots;
        s.MaxLookaheadBars = 50;
        s.CommissionPerContractPerSideUsd = 1m;
        s.ExchangeFeesPerContractPerSideUsd = 0.5m;
        for (int i = 0; i < 6; i++)
            host.Bar(100m, 100.5m, 99.5m, 100m);
        host.Licensed();
        s.HostStart();
        return host;
    }

    private static void RealtimeLongPattern(Host host)
    {
        // C1-C5 on bars 6-10 (host.LongPattern's candles): entry 101, stop C4 low 96.5, target 101 + 2 * 4.5 = 110.
        Realtime(host, 100m, 100.25m, 98.75m, 99m);
        Realtime(host, 99m, 99.25m, 97.75m, 98m);
        Realtime(host, 98m, 98.25m, 96.75m, 97m);
        Realtime(host, 97m, 98.25m, 96.5m, 98m);
        Realtime(host, 98m, 101.25m, 97.75m, 101m);
        // C5 closes when bar 11 opens: the entry.
        Realtime(host, 101m, 101.5m, 100.75m, 101.25m);
    }

    private static string Tag(Host host, string role, string side, int qty) =>
        $"3+4|{host.Get<string>("_strategyInstanceId")}|{role}|{side}|{host.Get<string>("_activeOcoGroupId")}|Q{qty}";

    private static void AssertOrder(Order order, OrderTypes type, OrderDirections side, decimal price, decimal qty, string comment, OrderStates state)
    {
        Assert.Equal((type, side, price, qty, comment, state), (order.Type, order.Direction, order.Price, order.QuantityToFill, order.Comment, order.State));
    }

    [Fact]
    public void LiveLongSendsEntryAndProtectionMovesStopToBreakEvenAndFlattensAtTarget()
    {
        var host = StartedAfterHistory(lots: 2);
        host.Strategy.BreakEvenTicks = 4;
        RealtimeLongPattern(host);

        var orders = host.Strategy.Orders;
        Assert.Equal(3, orders.Count);
        Assert.Matches("^OCO-[0-9A-F]{6}$", host.Get<string>("_activeOcoGroupId"));
        AssertOrder(orders[0], OrderTypes.Market, OrderDirections.Buy, 0m, 2m, null, OrderStates.Filled);
        AssertOrder(orders[1], OrderTypes.Stop, OrderDirections.Sell, 96.5m, 2m, Tag(host, "SL", "Long", 2), OrderStates.Active);
        AssertOrder(orders[2], OrderTypes.Limit, OrderDirections.Sell, 110m, 2m, Tag(host, "TP", "Long", 2), OrderStates.Active);
        Assert.Equal(2m, host.Strategy.CurrentPosition);

        // Bar 12 reaches 101 + 4 ticks = 102: the stop is cancelled and sent again at 101.
        Realtime(host, 101.25m, 102.25m, 101.25m, 102m);
        orders = host.Strategy.Orders;
        Assert.Equal(4, orders.Count);
        Assert.Equal(OrderStates.Canceled, orders[1].State);
        AssertOrder(orders[3], OrderTypes.Stop, OrderDirections.Sell, 101m, 2m, Tag(host, "BE-SL", "Long", 2), OrderStates.Active);

        // Bar 13 reaches the target 110: protection cancelled, the position sold at market.
        Realtime(host, 102m, 110.25m, 101.75m, 110m);
        orders = host.Strategy.Orders;
        Assert.Equal(5, orders.Count);
        Assert.Equal(OrderStates.Canceled, orders[2].State);
        Assert.Equal(OrderStates.Canceled, orders[3].State);
        AssertOrder(orders[4], OrderTypes.Market, OrderDirections.Sell, 0m, 2m, null, OrderStates.Filled);
        Assert.Equal(0m, host.Strategy.CurrentPosition);

        // 36 ticks x 2 lots x 0.50 = 36 $; commission and fees 2 lots x 2 sides x (1 + 0.5) = 6 $.
        Assert.Equal(36m, host.Get<decimal>("actualGrossPnl"));
        Assert.Equal(6m, host.Get<decimal>("totalCommission"));
        Assert.Equal(0m, host.Get<decimal>("slippagePnl"));
        Assert.Equal(30m, host.Get<decimal>("sumNetActualPnl"));
        Assert.Empty(host.Cards);
        object card = Assert.Single(((System.Collections.IEnumerable)host.Member("liveTradeAnnotations")).Cast<object>());
        Assert.Equal("LIVE", Host.Of<string>(card, "CardLabel"));
        Assert.Equal("LIVE-10-Long-1", Host.Of<string>(card, "TradeId"));
        Assert.Equal(13, Host.Of<int?>(card, "ExitBar"));
        Assert.Equal(36m, Host.Of<decimal?>(card, "FillPnLUsd"));
        Assert.Equal(6m, Host.Of<decimal?>(card, "CommissionUsd"));
        Assert.Equal(0m, Host.Of<decimal?>(card, "SlippageUsd"));
    }

    [Fact]
    public void PositionGrownUnderTheProtectionIsReprotectedAndTheStopFlattensAll()
    {
        var host = StartedAfterHistory(lots: 2);
        RealtimeLongPattern(host);

        // A fill the protection does not cover: one more contract bought on the account.
        host.Call("OpenOrder", new Order { Direction = OrderDirections.Buy, Type = OrderTypes.Market, QuantityToFill = 1m });
        Assert.Equal(3m, host.Strategy.CurrentPosition);

        Realtime(host, 101.25m, 101.5m, 100.5m, 101m);
        var orders = host.Strategy.Orders;
        Assert.Equal(6, orders.Count);
        Assert.Equal(OrderStates.Canceled, orders[1].State);
        Assert.Equal(OrderStates.Canceled, orders[2].State);
        AssertOrder(orders[4], OrderTypes.Stop, OrderDirections.Sell, 96.5m, 3m, Tag(host, "SL", "Long", 3), OrderStates.Active);
        AssertOrder(orders[5], OrderTypes.Limit, OrderDirections.Sell, 110m, 3m, Tag(host, "TP", "Long", 3), OrderStates.Active);

        // Bar 13 falls through the stop 96.5: protection cancelled, all three contracts sold.
        Realtime(host, 101m, 101.25m, 96m, 96.25m);
        orders = host.Strategy.Orders;
        Assert.Equal(7, orders.Count);
        Assert.Equal(OrderStates.Canceled, orders[4].State);
        Assert.Equal(OrderStates.Canceled, orders[5].State);
        AssertOrder(orders[6], OrderTypes.Market, OrderDirections.Sell, 0m, 3m, null, OrderStates.Filled);
        Assert.Equal(0m, host.Strategy.CurrentPosition);
        // -18 ticks x 3 filled lots x 0.50 = -27 $; 3 lots x 2 sides x 1.5 = 9 $.
        Assert.Equal(-27m, host.Get<decimal>("actualGrossPnl"));
        Assert.Equal(9m, host.Get<decimal>("totalCommission"));
    }

    [Fact]
    public void StoppingFlattensAnOpenLiveShortProtectedByAStopLimit()
    {
        var host = StartedAfterHistory(lots: 1, ProtectiveStopOrderType.StopLimit);
        // C1-C5 on bars 6-10 (host.ShortPattern's candles): entry 99, stop C4 high 103.5, target 99 - 2 * 4.5 = 90.
        Realtime(host, 100m, 101.25m, 99.75m, 101m);
        Realtime(host, 101m, 102.25m, 100.75m, 102m);
        Realtime(host, 102m, 103.25m, 101.75m, 103m);
        Realtime(host, 103m, 103.5m, 101.75m, 102m);
        Realtime(host, 102m, 102.25m, 98.75m, 99m);
        Realtime(host, 99m, 99.25m, 98.5m, 98.75m);

        var orders = host.Strategy.Orders;
        Assert.Equal(3, orders.Count);
        AssertOrder(orders[0], OrderTypes.Market, OrderDirections.Sell, 0m, 1m, null, OrderStates.Filled);
        AssertOrder(orders[1], OrderTypes.StopLimit, OrderDirections.Buy, 103.5m, 1m, Tag(host, "SL", "Short", 1), OrderStates.Active);
        AssertOrder(orders[2], OrderTypes.Limit, OrderDirections.Buy, 90m, 1m, Tag(host, "TP", "Short", 1), OrderStates.Active);
        Assert.Equal(-1m, host.Strategy.CurrentPosition);

        host.Strategy.HostStop();

        orders = host.Strategy.Orders;
        Assert.Equal(4, orders.Count);
        AssertOrder(orders[3], OrderTypes.Market, OrderDirections.Buy, 0m, 1m, null, OrderStates.Filled);
        Assert.Equal(0m, host.Strategy.CurrentPosition);
    }

    [Fact]
    public void OnlyRealtimeBarsOfALiveRunModeSendOrders()
    {
        var host = new Host();
        var s = host.Strategy;
        s.StrategyRunMode = StrategyRunMode.LiveStrict;
        s.AllowDelayedFootprintEntry = true;
        s.RiskRewardRatio = 2m;
        s.LotSize = 1;
        s.MaxLookaheadBars = 50;
        // Started before the history pass: a history trade (bars 1-5, out at 110 on bar 7) stays a model trade.
        s.HostStart();
        host.Bar(100m, 100.5m, 99.5m, 100m);
        host.LongPattern();
        host.Bar(101m, 101.5m, 100.75m, 101.25m);
        host.Bar(101.25m, 110.25m, 101m, 110m);
        host.Bar(110m, 110.25m, 109.75m, 110m);
        host.Licensed();
        Assert.Empty(s.Orders);
        Assert.Equal("MODEL", Host.Of<string>(Assert.Single(host.Cards), "CardLabel"));
        Assert.True(host.Get<bool>("EffectiveAllowDelayedFootprintEntry"));

        Realtime(host, 110m, 110.25m, 109.75m, 110m);
        Assert.False(host.Get<bool>("EffectiveAllowDelayedFootprintEntry"));

        // Backtest: the run state is reset and recalculated, every bar is history again, and a
        // realtime pattern (bars 10-14, C5 closing at bar 15) trades without orders.
        s.StrategyRunMode = StrategyRunMode.Backtest;
        Assert.True(host.Get<bool>("EffectiveAllowDelayedFootprintEntry"));
        Realtime(host, 110m, 110.25m, 108.75m, 109m);
        Realtime(host, 109m, 109.25m, 107.75m, 108m);
        Realtime(host, 108m, 108.25m, 106.75m, 107m);
        Realtime(host, 107m, 108.25m, 106.5m, 108m);
        Realtime(host, 108m, 111.25m, 107.75m, 111m);
        Realtime(host, 111m, 111.5m, 110.75m, 111.25m);
        Assert.NotNull(host.Member("activeTrade"));
        Assert.Empty(s.Orders);
    }
}
