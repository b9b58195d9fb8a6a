// Plain stand-in for the ATAS trading platform (not served by any registry). It holds only the
// members the strategy in src/ calls, written from those call sites, plus a small public host
// surface (Host*, settable chart objects) so a host program or a test can play the platform's part.
using System;
using System.Collections.Generic;
using System.Drawing;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;

namespace ATAS.Indicators
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ParameterAttribute : Attribute
    {
    }

    [Flags]
    public enum DrawingLayouts
    {
        LatestBar = 1,
        Final = 2,
    }

    public sealed class RedrawArg
    {
    }

    public static class IndicatorDataProvider
    {
        public const string CandlesPanel = "Candles";
    }

    public interface IDataSeries
    {
        /// <summary>Drops every value; the platform does this before it recalculates.</summary>
        void Clear();
    }

    /// <summary>One value per bar. Setting a bar past the end extends the series; reading past it gives default.</summary>
    public class BaseDataSeries<T> : IDataSeries
    {
        private readonly List<T> values = new List<T>();

        public string Name { get; set; }
        public bool IsHidden { get; set; }

        public void Clear()
        {
            lock (values)
                values.Clear();
        }

        public T this[int bar]
        {
            get
            {
                if (bar < 0)
                    throw new ArgumentOutOfRangeException(nameof(bar), bar, "A bar index is never negative.");
                lock (values)
                    return bar < values.Count ? values[bar] : default;
            }
            set
            {
                if (bar < 0)
                    throw new ArgumentOutOfRangeException(nameof(bar), bar, "A bar index is never negative.");
                lock (values)
                {
                    while (values.Count <= bar)
                        values.Add(default);
                    values[bar] = value;
                }
            }
        }
    }

    public class ValueDataSeries : BaseDataSeries<decimal>
    {
        public ValueDataSeries(string name)
        {
            Name = name;
        }

        public System.Drawing.Color RenderColor { get; set; }
        public int Width { get; set; } = 1;
        public bool DrawAbovePrice { get; set; }
        public LineDashStyle LineDashStyle { get; set; }
    }

    public class PriceVolumeInfo
    {
        public decimal Price { get; set; }
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
    }

    public class IndicatorCandle
    {
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
        public decimal Delta { get; set; }
        public DateTime Time { get; set; }

        /// <summary>Footprint levels of the candle, filled by the host.</summary>
        public List<PriceVolumeInfo> Levels { get; } = new List<PriceVolumeInfo>();

        public IEnumerable<PriceVolumeInfo> GetAllPriceLevels() => Levels.ToArray();
    }

    public interface IIndicatorContainer
    {
        Rectangle Region { get; }
    }

    public interface IChartContainer
    {
        Rectangle Region { get; }
        int GetXByBar(int bar, bool isStartOfBar = true);
        int GetYByPrice(decimal price, bool isStartOfBar = true);
    }

    public interface IChartInfo
    {
        string TimeFrame { get; }
        IChartContainer PriceChartContainer { get; }
    }

    public class IndicatorContainer : IIndicatorContainer
    {
        public Rectangle Region { get; set; }
    }

    /// <summary>
    /// Linear chart geometry: bar N starts BarWidth * N pixels right of Region.Left; MinPrice sits on
    /// Region.Bottom and MaxPrice on Region.Top.
    /// </summary>
    public class ChartContainer : IChartContainer
    {
        public Rectangle Region { get; set; }
        public int BarWidth { get; set; } = 10;
        public decimal MinPrice { get; set; }
        public decimal MaxPrice { get; set; }

        /// <summary>The left edge of the bar, or its centre when isStartOfBar is false.</summary>
        public int GetXByBar(int bar, bool isStartOfBar = true)
        {
            return Region.Left + bar * BarWidth + (isStartOfBar ? 0 : BarWidth / 2);
        }

        public int GetYByPrice(decimal price, bool isStartOfBar = true)
        {
            if (MaxPrice <= MinPrice)
                return Region.Top + Region.Height / 2;
            decimal above = (price - MinPrice) / (MaxPrice - MinPrice) * Region.Height;
            return Region.Bottom - (int)Math.Round(above, MidpointRounding.AwayFromZero);
        }
    }

    public class ChartInfo : IChartInfo
    {
        public string TimeFrame { get; set; }
        public IChartContainer PriceChartContainer { get; set; }
    }

    public abstract class Indicator
    {
        private readonly List<IndicatorCandle> candles = new List<IndicatorCandle>();
        private bool initialized;
        private bool recalculating;

        /// <summary>Index of the last (forming) bar: candle count - 1, so -1 with no candles.</summary>
        public int CurrentBar
        {
            get { lock (candles) return candles.Count - 1; }
        }

        public IList<IDataSeries> DataSeries { get; } = new List<IDataSeries>();
        public IChartInfo ChartInfo { get; set; }
        public IIndicatorContainer Container { get; set; }
        public string Panel { get; set; }
        public bool DenyToChangePanel { get; set; }
        public bool EnableCustomDrawing { get; set; }

        public IndicatorCandle GetCandle(int bar)
        {
            lock (candles)
            {
                if (bar < 0 || bar >= candles.Count)
                    throw new ArgumentOutOfRangeException(nameof(bar), bar, $"No candle at bar {bar}; there are {candles.Count}.");
                return candles[bar];
            }
        }

        /// <summary>No renderer here: the host calls HostRender with the layout it draws.</summary>
        protected void SubscribeToDrawingEvents(DrawingLayouts layouts)
        {
        }

        public void RedrawChart(RedrawArg arg = null)
        {
        }

        /// <summary>
        /// Clears every series, runs OnRecalculate, then OnCalculate for every bar 0..CurrentBar. An indicator the host has
        /// not initialized yet is on no chart, so there is nothing to recalculate; a call made while a
        /// recalculation runs is part of it.
        /// </summary>
        public void RecalculateValues()
        {
            if (!initialized || recalculating)
                return;
            recalculating = true;
            try
            {
                foreach (IDataSeries series in DataSeries)
                    series.Clear();
                OnRecalculate();
                for (int bar = 0; bar <= CurrentBar; bar++)
                    OnCalculate(bar, GetCandle(bar).Close);
            }
            finally
            {
                recalculating = false;
            }
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnRecalculate()
        {
        }

        protected abstract void OnCalculate(int bar, decimal value);

        protected virtual void OnRender(RenderContext context, DrawingLayouts layout)
        {
        }

        // ---- host surface: what the platform does ----

        public void HostAddCandle(IndicatorCandle candle)
        {
            if (candle == null)
                throw new ArgumentNullException(nameof(candle));
            lock (candles)
                candles.Add(candle);
        }

        public void HostInitialize()
        {
            OnInitialize();
            initialized = true;
        }

        public void HostCalculate(int bar)
        {
            OnCalculate(bar, GetCandle(bar).Close);
        }

        public void HostRender(RenderContext context, DrawingLayouts layout)
        {
            OnRender(context, layout);
        }
    }
}

namespace ATAS.Indicators.Filters
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace ATAS.Indicators.Attributes
{
    internal static class NamespacePlaceholder
    {
    }
}
