using System.Drawing;
using System.Reflection;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using OFT.Rendering.Context;

namespace ZenrilioReverse.Tests;

/// <summary>
/// Plays the platform's part for a test: security, chart, candles, OnInitialize, and, for tests that
/// begin behind the licence check, a valid licence result put into the strategy by the test itself.
/// </summary>
internal sealed class Host
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private DateTime nextTime;

    public Host(DateTime? start = null)
    {
        nextTime = start ?? new DateTime(2026, 12, 1, 14, 0, 0, DateTimeKind.Utc);
        Chart = new ChartContainer { Region = new Rectangle(0, 0, 1200, 700), BarWidth = 10, MinPrice = 80m, MaxPrice = 120m };
        Strategy = new ATAS.Indicators.ZenrilioReverse
        {
            Security = new Security { TickSize = 0.25m, PointValue = 2m },
            Portfolio = new Portfolio(),
            ChartInfo = new ChartInfo { TimeFrame = "M1", PriceChartContainer = Chart },
            Container = new IndicatorContainer { Region = new Rectangle(0, 0, 1200, 700) },
        };
    }

    public ATAS.Indicators.ZenrilioReverse Strategy { get; }

    public ChartContainer Chart { get; }

    /// <summary>Adds a one-minute candle; volume and delta default to plain values.</summary>
    public IndicatorCandle Bar(decimal open, decimal high, decimal low, decimal close, decimal volume = 100m, decimal? delta = null)
    {
        var candle = new IndicatorCandle
        {
            Time = nextTime, Open = open, High = high, Low = low, Close = close,
            Volume = volume, Delta = delta ?? (close >= open ? 10m : -10m),
        };
        nextTime = nextTime.AddMinutes(1);
        Strategy.HostAddCandle(candle);
        return candle;
    }

    /// <summary>C1-C3 down, C4 up, C5 up closing above C1's open: a long from 100 (stop 96.5, entry 101).</summary>
    public void LongPattern(decimal basePrice = 100m)
    {
        decimal b = basePrice;
        Bar(b, b + 0.25m, b - 1.25m, b - 1m);
        Bar(b - 1m, b - 0.75m, b - 2.25m, b - 2m);
        Bar(b - 2m, b - 1.75m, b - 3.25m, b - 3m);
        Bar(b - 3m, b - 1.75m, b - 3.5m, b - 2m);
        Bar(b - 2m, b + 1.25m, b - 2.25m, b + 1m);
    }

    /// <summary>The mirror: C1-C3 up, C4 down, C5 down closing below C1's open (stop 103.5, entry 99).</summary>
    public void ShortPattern(decimal basePrice = 100m)
    {
        decimal b = basePrice;
        Bar(b, b + 1.25m, b - 0.25m, b + 1m);
        Bar(b + 1m, b + 2.25m, b + 0.75m, b + 2m);
        Bar(b + 2m, b + 3.25m, b + 1.75m, b + 3m);
        Bar(b + 3m, b + 3.5m, b + 1.75m, b + 2m);
        Bar(b + 2m, b + 2.25m, b - 1.25m, b - 1m);
    }

    /// <summary>The platform's OnInitialize; the licence stand-in refuses.</summary>
    public Host Initialize()
    {
        Strategy.HostInitialize();
        return this;
    }

    /// <summary>
    /// Begins behind the licence check: OnInitialize (refused), then the test puts a valid licence
    /// result into the strategy and runs the rest of OnInitialize, which calculates every bar.
    /// </summary>
    public Host Licensed()
    {
        Strategy.HostInitialize();
        Type statusType = typeof(ATAS.Indicators.ZenrilioReverse).GetNestedType("LicenseStatus", Any);
        object status = Activator.CreateInstance(statusType, true);
        statusType.GetProperty("IsValid").SetValue(status, true);
        statusType.GetProperty("Message").SetValue(status, "valid (set by the test)");
        Set("license", status);
        Call("UpdatePropertyDrivenValues", true);
        return this;
    }

    public RenderContext Render(DrawingLayouts layout = DrawingLayouts.Final)
    {
        var context = new RenderContext();
        Strategy.HostRender(context, layout);
        return context;
    }

    public T Get<T>(string name) => (T)Member(name);

    public object Member(string name)
    {
        Type type = Strategy.GetType();
        for (; type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, Any);
            if (field != null)
                return field.GetValue(Strategy);
            PropertyInfo property = type.GetProperty(name, Any);
            if (property != null)
                return property.GetValue(Strategy);
        }

        throw new MissingMemberException(name);
    }

    public void Set(string name, object value)
    {
        FieldInfo field = Strategy.GetType().GetField(name, Any);
        if (field != null)
            field.SetValue(Strategy, value);
        else
            Strategy.GetType().GetProperty(name, Any).SetValue(Strategy, value);
    }

    public object Call(string name, params object[] args) =>
        Strategy.GetType().GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Strategy, args);

    /// <summary>Reads a member of a private object (a trade, a card) by name.</summary>
    public static T Of<T>(object target, string name)
    {
        PropertyInfo property = target.GetType().GetProperty(name, Any);
        return (T)(property != null ? property.GetValue(target) : target.GetType().GetField(name, Any).GetValue(target));
    }

    /// <summary>The model trade cards, oldest first.</summary>
    public List<object> Cards => ((System.Collections.IEnumerable)Member("modelTradeAnnotations")).Cast<object>().ToList();
}
