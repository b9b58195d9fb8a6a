// Plain stand-in for the ATAS trading platform (not served by any registry): the chart strategy
// base classes, holding only the members the strategy in src/ calls plus a host surface
// (HostStart, HostStop, Orders) so a host program or a test can play the platform's part.
using System;
using System.Collections.Generic;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace ATAS.Strategies.Chart
{
    public enum StrategyStates
    {
        Stopped,
        Started,
    }

    public abstract class ChartStrategy : Indicator
    {
        private readonly List<Order> orders = new List<Order>();
        private decimal currentPosition;

        public Portfolio Portfolio { get; set; }
        public Security Security { get; set; }
        public StrategyStates State { get; private set; }

        /// <summary>Signed position: what filled buys added minus what filled sells took away.</summary>
        public decimal CurrentPosition
        {
            get { lock (orders) return currentPosition; }
        }

        /// <summary>Every order ever opened, in the order they were opened.</summary>
        public IReadOnlyList<Order> Orders
        {
            get { lock (orders) return orders.ToArray(); }
        }

        /// <summary>
        /// Records the order as working. A market order fills at once; stop, limit and stop-limit
        /// orders keep working until cancelled.
        /// </summary>
        protected void OpenOrder(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            lock (orders)
            {
                if (order.State != OrderStates.None)
                    throw new InvalidOperationException("This order was already opened.");
                orders.Add(order);
                order.State = OrderStates.Active;
                if (order.Type == OrderTypes.Market)
                    Fill(order);
            }
        }

        /// <summary>Cancels a working order of this strategy; any other order is left as it is.</summary>
        protected void CancelOrder(Order order)
        {
            if (order == null)
                return;
            lock (orders)
            {
                if (order.State == OrderStates.Active && orders.Contains(order))
                    order.State = OrderStates.Canceled;
            }
        }

        protected virtual void OnStopping()
        {
        }

        public void HostStart()
        {
            State = StrategyStates.Started;
        }

        public void HostStop()
        {
            OnStopping();
            State = StrategyStates.Stopped;
        }

        private void Fill(Order order)
        {
            order.State = OrderStates.Filled;
            currentPosition += order.Direction == OrderDirections.Buy ? order.QuantityToFill : -order.QuantityToFill;
        }
    }

    public abstract class SmaChartStrategy : ChartStrategy
    {
        public int ShortPeriod { get; set; }
        public int LongPeriod { get; set; }

        /// <summary>Order size.</summary>
        public decimal Volume { get; set; }

        /// <summary>When set, stopping sends a market order that flattens an open position.</summary>
        public bool ClosePositionOnStopping { get; set; }

        protected override void OnStopping()
        {
            decimal position = CurrentPosition;
            if (ClosePositionOnStopping && position != 0)
            {
                OpenOrder(new Order
                {
                    Portfolio = Portfolio,
                    Security = Security,
                    Direction = position > 0 ? OrderDirections.Sell : OrderDirections.Buy,
                    Type = OrderTypes.Market,
                    QuantityToFill = Math.Abs(position),
                    Comment = "Close position on stopping",
                });
            }

            base.OnStopping();
        }
    }
}

namespace ATAS.Strategies
{
    internal static class NamespacePlaceholder
    {
    }
}
