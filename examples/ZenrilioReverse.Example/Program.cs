// Plays the ATAS platform's part for one run of the strategy, and no more: loads candles.csv,
// creates ZenrilioReverse, initializes it with the licence key given as the first argument,
// calculates every bar, renders once and prints what was drawn and the strategy's series.
using System.Drawing;
using System.Globalization;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using OFT.Rendering.Context;

var strategy = new ZenrilioReverse
{
    Security = new Security { TickSize = 0.25m, PointValue = 2m },
    Portfolio = new Portfolio(),
    Container = new IndicatorContainer { Region = new Rectangle(0, 0, 1200, 700) },
};
var chart = new ChartContainer { Region = new Rectangle(0, 0, 1200, 700), BarWidth = 12 };
strategy.ChartInfo = new ChartInfo { TimeFrame = "M1", PriceChartContainer = chart };

// time, open, high, low, close, volume, delta[, footprint levels "price:bid:ask" separated by ';']
string file = Path.Combine(AppContext.BaseDirectory, "candles.csv");
foreach (string line in File.ReadLines(file).Skip(1).Where(line => line.Trim().Length > 0))
{
    string[] cells = line.Split(',');
    decimal Cell(int index) => decimal.Parse(cells[index], CultureInfo.InvariantCulture);
    var candle = new IndicatorCandle
    {
        Time = DateTime.Parse(cells[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        Open = Cell(1), High = Cell(2), Low = Cell(3), Close = Cell(4), Volume = Cell(5), Delta = Cell(6),
    };
    if (cells.Length > 7)
    {
        foreach (string level in cells[7].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            decimal[] parts = level.Split(':').Select(part => decimal.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            candle.Levels.Add(new PriceVolumeInfo { Price = parts[0], Bid = parts[1], Ask = parts[2] });
        }
    }

    strategy.HostAddCandle(candle);
}

chart.MinPrice = Enumerable.Range(0, strategy.CurrentBar + 1).Min(bar => strategy.GetCandle(bar).Low);
chart.MaxPrice = Enumerable.Range(0, strategy.CurrentBar + 1).Max(bar => strategy.GetCandle(bar).High);

strategy.LicenseKey = args.Length > 0 ? args[0] : "";
strategy.HostInitialize();
strategy.RecalculateValues();

var context = new RenderContext();
strategy.HostRender(context, DrawingLayouts.Final);

Console.WriteLine($"Bars: {strategy.CurrentBar + 1}");
Console.WriteLine("Drawn text:");
foreach (string text in context.Texts)
    Console.WriteLine("  " + text);

Console.WriteLine("Series:");
foreach (var series in strategy.DataSeries.OfType<ValueDataSeries>())
{
    var values = Enumerable.Range(0, strategy.CurrentBar + 1).Where(bar => series[bar] != 0m).Select(bar => $"{bar}:{series[bar]}").ToList();
    Console.WriteLine($"  {series.Name}{(series.IsHidden ? " (hidden)" : "")}: {(values.Count == 0 ? "-" : string.Join(" ", values))}");
}
