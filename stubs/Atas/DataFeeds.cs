// Plain stand-in for the ATAS trading platform (not served by any registry): the order, portfolio
// and security types the strategy in src/ uses, and only the members it calls. No trading server
// is rebuilt; ChartStrategy records orders and the host says what was filled.
namespace ATAS.DataFeedsCore
{
    public enum OrderDirections
    {
        Buy,
        Sell,
    }

    public enum OrderTypes
    {
        Market,
        Limit,
        Stop,
        StopLimit,
    }

    /// <summary>None until the order is opened; Active while it works.</summary>
    public enum OrderStates
    {
        None,
        Active,
        Filled,
        Canceled,
    }

    public class Portfolio
    {
    }

    public class Security
    {
        public decimal TickSize { get; set; }

        /// <summary>Money per whole point of price.</summary>
        public decimal PointValue { get; set; }
    }

    public class Order
    {
        public Portfolio Portfolio { get; set; }
        public Security Security { get; set; }
        public OrderDirections Direction { get; set; }
        public OrderTypes Type { get; set; }
        public decimal Price { get; set; }
        public decimal QuantityToFill { get; set; }
        public string Comment { get; set; }
        public OrderStates State { get; internal set; }
    }
}
