/*
 * Checks the licence gate. A refused key leaves every series hidden, with no signals, trades or
 * cards, and a single licence overlay as the only text drawn. Keys of ten characters or fewer are
 * never sent for validation. The licensing client is loaded without a DLL file beside the strategy
 * assembly.
 */
using ATAS.Indicators;

namespace ZenrilioReverse.Tests;

public class LicenseTests
{
    [Fact]
    public void RefusedKeyLeavesTheStrategyUnlicensed()
    {
        var host = new Host();
        host.LongPattern();
        host.Bar(101m, 103m, 100.75m, 102.75m);
        // Seventeen characters is long enough to be validated; with no reachable licence server
        // the result is refused as unavailable.
        host.Strategy.LicenseKey = "ABCDE-FGHIJ-KLMNO";
        host.Initialize();
        host.Strategy.RecalculateValues();

        Assert.All(host.Strategy.DataSeries.OfType<ValueDataSeries>(), series => Assert.True(series.IsHidden, series.Name));
        var longSignals = host.Get<ValueDataSeries>("longSignalSeries");
        Assert.All(Enumerable.Range(0, host.Strategy.CurrentBar + 1), bar => Assert.Equal(0m, longSignals[bar]));
        Assert.Equal(0, host.Get<int>("totalTrades"));
        Assert.Empty(host.Cards);

        string overlay = Assert.Single(host.Render().Texts);
        Assert.StartsWith("ZenrilioReverse — License required. Status: License server unavailable", overlay);
    }

    [Fact]
    public void OnlyKeysLongerThanTenCharactersAreValidated()
    {
        var host = new Host();
        // At ten characters the licence keeps its initial message; the eleven-character key below
        // is validated.
        host.Strategy.LicenseKey = "SHORT-KEY1";
        Assert.Equal("Not initialized", Host.Of<string>(host.Member("license"), "Message"));

        host.Strategy.LicenseKey = "SHORT-KEY12";
        Assert.StartsWith("License server unavailable", Host.Of<string>(host.Member("license"), "Message"));
        Assert.False(Host.Of<bool>(host.Member("license"), "IsValid"));
    }

    [Fact]
    public void LicenceClientLoadsFromTheStrategyAssembly()
    {
        string folder = Path.GetDirectoryName(typeof(ATAS.Indicators.ZenrilioReverse).Assembly.Location);
        Assert.False(File.Exists(Path.Combine(folder, "Cryptolens.Licensing.dll")));

        new Host().Initialize();

        var client = AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == "Cryptolens.Licensing");
        // An empty Location is what an assembly loaded from bytes in memory reports, as opposed to
        // one loaded from a file.
        Assert.Equal("", client.Location);
    }
}
