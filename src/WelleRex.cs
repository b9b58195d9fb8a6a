/*
 * Declares the enumerations that name run modes, entry and exit choices, sizing, footprint
 * filters, display options, and annotation and pending-order states. Members with a Display
 * attribute from System.ComponentModel.DataAnnotations carry a readable label in its Name. Members
 * without one go by their identifiers. Only OcoMode sets an explicit value. In every other enum,
 * members are numbered from zero in declaration order, so the first member is the default value.
 */
namespace ATAS.Indicators;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Backtest is 0, so a zero-initialised field selects historical simulation. Going by their labels,
/// the two live members differ in whether a signal waits for C5 to close or fires on the C4
/// trigger.
/// </summary>
public enum StrategyRunMode
{
    [Display(Name = "Historical Simulation")]
    Backtest,
    [Display(Name = "Confirmed Signal (C5 close only)")]
    LiveStrict,
    [Display(Name = "Predictive Signal (C4 trigger)")]
    LivePredictive,
}

public enum AnnotationStatus
{
    [Display(Name = "Signal")]
    Signal,
    [Display(Name = "Entry Submitted")]
    EntrySubmitted,
    [Display(Name = "Entry Filled")]
    EntryFilled,
    [Display(Name = "Protected")]
    Protected,
    [Display(Name = "Open")]
    Open,
    [Display(Name = "Closing")]
    Closing,
    [Display(Name = "Closed")]
    Closed,
    [Display(Name = "Cancelled")]
    Cancelled,
    [Display(Name = "Error")]
    Error,
}

public enum PredictiveEntryOrderType
{
    [Display(Name = "Virtual Stop Market")]
    StopMarket,
    [Display(Name = "Virtual Stop Limit (cap slippage)")]
    StopLimit,
}

/// <summary>
/// None is 0, so an unset status reads as None rather than Pending. Because values follow
/// declaration order, reordering members changes any number already stored.
/// </summary>
public enum PredictivePendingStatus
{
    None,
    Pending,
    Submitted,
    Filled,
    Cancelled,
    Expired,
    Error,
}

/// <summary>
/// None lets a value exist when nothing was cancelled. Expired here is 2, while
/// PredictivePendingStatus.Expired is 5, so casting between the two enums by number does not match
/// names.
/// </summary>
public enum PredictiveCancelReason
{
    None,
    PatternInvalidated,
    Expired,
    SessionEnd,
    FilterInvalid,
    RiskLimit,
    OppositeBreak,
    SlippageExceeded,
}

/// <summary>
/// ClientSide is 2, and default(OcoMode) is 0, which names no member, so a field of this type left
/// unset does not equal ClientSide.
/// </summary>
public enum OcoMode
{
    [Display(Name = "n/a (simulation)")]
    ClientSide = 2,
}

public enum PredictiveFootprintMode
{
    [Display(Name = "Use C1-C4 Only")]
    UseC1ToC4Only,
    [Display(Name = "C1-C4 Entry + Validate C5 After Fill")]
    UseC1ToC4AndValidateAfterFill,
    [Display(Name = "Disable Footprint For Predictive")]
    DisableFootprintForPredictiveEntry,
    [Display(Name = "Require Realtime Ready Only")]
    RequireRealtimeReadyOnly,
}

public enum PredictiveVolumeDeltaScope
{
    [Display(Name = "C1-C4 Only")]
    C1ToC4Only,
    [Display(Name = "C1-C4 + Partial C5 (forming bar)")]
    C1ToC4PlusPartialC5,
    [Display(Name = "Disabled In Predictive")]
    DisabledInPredictive,
}

public enum ProtectiveStopOrderType
{
    [Display(Name = "Stop Market (display only)")]
    StopMarket,
    [Display(Name = "Stop Limit (display only)")]
    StopLimit,
}

public enum ProtectiveTargetOrderType
{
    [Display(Name = "Limit (display only)")]
    Limit,
}

public enum BacktestExecutionModel
{
    [Display(Name = "C5 Close Entry")]
    CloseEntry,
    [Display(Name = "Predictive Virtual Trigger (C4 setup)")]
    PredictiveStopOrder,
}

/// <summary>
/// ConservativeStopFirst is 0, so an unset policy resolves ambiguity toward the stop.
/// </summary>
public enum SameBarFillPolicy
{
    [Display(Name = "Conservative: Stop First")]
    ConservativeStopFirst,
    [Display(Name = "Optimistic: Target First")]
    OptimisticTargetFirst,
    [Display(Name = "Ignore Ambiguous")]
    IgnoreAmbiguous,
}

public enum ExitMode
{
    [Display(Name = "Fixed TP/SL")]
    FixedTpSl,
    [Display(Name = "Candle Count Exit")]
    CandleCount,
    [Display(Name = "Trailing Stop")]
    TrailingStop,
    [Display(Name = "Candle + Trailing")]
    CandleAndTrail,
}

public enum SizingMode
{
    [Display(Name = "Fixed Lots")]
    Fixed,
    [Display(Name = "Martingale")]
    Martingale,
    [Display(Name = "Kelly")]
    Kelly,
}

public enum FootprintFilterMode
{
    [Display(Name = "Off")]
    Off,
    [Display(Name = "Imbalance Only")]
    ImbalanceOnly,
    [Display(Name = "Absorption Only")]
    AbsorptionOnly,
    [Display(Name = "Imbalance OR Absorption")]
    ImbalanceOrAbsorption,
    [Display(Name = "Imbalance AND Absorption")]
    ImbalanceAndAbsorption,
}

/// <summary>
/// Pass is 0, so a zero-initialised result reads as Pass. DataNotReady is a third outcome kept
/// apart from Fail.
/// </summary>
public enum FootprintCheckStatus
{
    Pass,
    Fail,
    DataNotReady,
}

public enum EquityCurveDisplayMode
{
    [Display(Name = "Off")]
    Off,
    [Display(Name = "Embedded")]
    EmbeddedBelow,
    [Display(Name = "New Panel")]
    NewPanel,
}

public enum StatsDisplayMode
{
    [Display(Name = "Off")]
    Off,
    [Display(Name = "Compact")]
    Compact,
    [Display(Name = "Full")]
    Full,
    /// <summary>
    /// The chart panel shows the full rows for it; the floating window shows it as Compact.
    /// </summary>
    [Display(Name = "Auto")]
    Auto,
}

public enum StatsWindowMode
{
    [Display(Name = "Off")]
    Off,
    [Display(Name = "Floating")]
    Floating,
}

/// <summary>
/// Live is 0 and therefore the default source.
/// </summary>
public enum AnnotationSource
{
    Live,
    Model,
}

public enum AnnotationDetailMode
{
    [Display(Name = "Compact")]
    Compact,
    [Display(Name = "Full")]
    Full,
    [Display(Name = "Result Only")]
    ResultOnly,
}
