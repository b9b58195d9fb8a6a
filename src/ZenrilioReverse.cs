/*
 * Holds the chart strategy's state and the settings shown in its parameter grid, together with
 * helpers that hide or restyle the plot series and push statistics to a floating WPF window.
 * Nearly every setting setter clamps its input, returns early when the clamped value equals the
 * stored one, and otherwise stores it and calls RecalculateValues. The run-mode setter calls
 * ResetStrategyState before recalculating, and the two card-visibility setters only redraw the
 * chart. The licence key setter checks keys longer than ten characters, then either recalculates
 * or calls DisableStrategyInternal, which hides every series and clears execution, marker and
 * subscription state. UpdateEquityCurveWindow builds its rows and equity values before its own
 * dispatcher call, while RefreshStatsWindow runs that whole method on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Strategies.Chart;
using OFT.Attributes;

namespace ATAS.Indicators
{
    [DisplayName("ZenrilioReverse")]
    [Category("Custom Indicators")]
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        /// <summary>
        /// Starts as a status whose message reads "Not initialized". It is replaced only when
        /// LicenseKey receives a key longer than ten characters. IsLicenseActive reads its IsValid
        /// flag on every access.
        /// </summary>
        private LicenseStatus license = new LicenseStatus { Message = "Not initialized" };
        /// <summary>
        /// Floating window that receives the stats rows, the equity curve and the live title. Each
        /// stats helper below checks it for null before touching it.
        /// </summary>
        private StatsWindow statsWindow;
        private StatsWindowMode statsWindowMode;
        private string _licenseKey;
        private Color statsAccentColor;
        private int statsWindowWidth;
        private int statsWindowHeight;
        private bool _enableLong;
        private bool _enableShort;
        private decimal _riskRewardRatio;
        private int _maxLookaheadBars;
        private int _minStopTicks;
        private int _maxStopTicks;
        private StrategyRunMode _strategyRunMode;
        private BacktestExecutionModel _backtestExecutionModel;
        private bool _usePredictiveRangeEntry;
        private int _trendCandleTicks;
        private int _reversalCandleTicks;
        private int _predictiveEntryOffsetTicks;
        private int _predictiveOrderExpiryBars;
        private bool _cancelPredictiveOrderOnOppositeBreak;
        private bool _cancelPredictiveOrderOnSessionEnd;
        private bool _cancelPredictiveOrderOnFilterInvalid;
        private int _maxPredictiveEntrySlippageTicks;
        private PredictiveEntryOrderType _predictiveEntryOrderType;
        private int _predictiveStopLimitOffsetTicks;
        private PredictiveVolumeDeltaScope _predictiveVolumeDeltaScope;
        private int _oppositeBreakBufferTicks;
        private bool _postFillValidationExit;
        private PredictiveFootprintMode _predictiveFootprintMode;
        private bool _showPredictivePendingCards;
        private bool _showCancelledPredictiveCards;
        /// <summary>
        /// Single pending predictive order, kept alongside the bar it belongs to and an active flag
        /// on the next two lines. DisableStrategyInternal sets this order to null.
        /// </summary>
        private PredictivePendingOrder predictiveEntryArm;
        private int predictiveEntryArmBar;
        private bool predictiveEntryArmActive;
        private ExitMode _exitMode;
        private int _reversalCandlesRequired;
        private int _trailingStopTicks;
        private int _entryBarBuffer;
        private int _lotSize;
        private int _maxPositionLots;
        private int _breakEvenTicks;
        private decimal _pricePerTick;
        private bool _autoDetectTickValue;
        private ProtectiveStopOrderType _slOrderType;
        private ProtectiveTargetOrderType _tpOrderType;
        private int _minBarsBetweenEntries;
        private bool _liveStatsUseBrokerFillsOnly;
        private SameBarFillPolicy _sameBarFillPolicy;
        private OcoMode _ocoMode;
        private bool _enableHealthCheck;
        private int _healthIntervalSec;
        private int _waitingFlatTimeoutSec;
        private int _exitSubmittedTimeoutSec;
        private int _maxFlattenRetries;
        private bool _flattenUnknownPositionOnStartup;
        private decimal _dailyMaxLoss;
        private decimal _dailyMaxProfit;
        private decimal _maxDrawdownLimit;
        private bool primaryNotificationEnabled;
        private string primaryNotificationTarget;
        private string primaryNotificationToken;
        private bool secondaryNotificationEnabled;
        private string secondaryNotificationTarget;
        private string secondaryNotificationToken;
        private bool tertiaryNotificationEnabled;
        private string tertiaryNotificationTarget;
        private string tertiaryNotificationToken;
        private readonly List<SessionWindow> tradingWindows;
        private SizingMode _sizingMode;
        private int _sizingContracts;
        private decimal _sizingRiskAmount;
        private int _sizingMaxContracts;
        private decimal _sizingRiskPercent;
        private bool _useFootprintFilter;
        private string _footprintProfileName;
        private FootprintFilterMode _footprintFilterMode;
        private decimal _footprintMinDelta;
        private decimal _footprintMinVolume;
        private int _footprintLookbackBars;
        private int _footprintMinLevels;
        private int _footprintMaxLevels;
        private decimal _footprintImbalanceRatio;
        private decimal _footprintAbsorptionRatio;
        private decimal _footprintDeltaRatio;
        private bool _footprintRequireDelta;
        private bool _footprintRequireVolume;
        private bool _footprintRequireImbalance;
        private int _footprintImbalanceLevels;
        private bool _footprintStrictMode;
        private int _footprintWindowStart;
        private int _footprintWindowEnd;
        private int _footprintMinTrades;
        private string _footprintNotes;
        /// <summary>
        /// Pending predictive orders grouped by bar index. Each bar maps to a list, so more than
        /// one order can be held for the same bar.
        /// </summary>
        private readonly Dictionary<int, List<PredictivePendingOrder>> predictiveEntryArmsByBar = new();
        /// <summary>
        /// Predictive entry orders currently tracked as in flight. DisableStrategyInternal empties
        /// this list.
        /// </summary>
        private readonly List<PredictivePendingOrder> predictiveEntryOrdersInFlight = new();
        /// <summary>
        /// Being static, this one empty list is shared by every instance of the strategy, so
        /// anything added to it would be seen by all of them.
        /// </summary>
        private static readonly List<PredictivePendingOrder> EmptyArms = new();
        private bool executionCallbacksSubscribed;
        private int footprintAdapterSubscriptionId;
        private int tradeEpisode;
        private int pendingBrokerLimitDeltaWarningSubscriptionId;
        private int pendingBrokerLimitDeltaWarningCount;
        private bool pendingBrokerLimitDeltaWarningSubscriptionLogged;
        private bool historicalPipelineStarted;
        private bool liveProcessingReady;
        /// <summary>
        /// Starting value for strategy subscription ids. Since int.MaxValue is 2,147,483,647, there
        /// are 147,483,647 values above this start before the int range ends.
        /// </summary>
        private int nextStrategySubscriptionId = 2_000_000_000;
        private readonly List<StrategySubscription> strategySubscriptions;
        /// <summary>
        /// Being HashSets, this set and the next hold each string at most once. Both are emptied by
        /// DisableStrategyInternal.
        /// </summary>
        private readonly HashSet<string> reportedDiagnostics = new();
        private readonly HashSet<string> outcomeReportedEntryOrderIds = new();
        private bool runModeChangeResetPending;
        private bool balanceSnapshotTaskRunning;
        private string lastSignalDirection;
        private string lastSignalReason;
        private decimal lastSignalEntry;
        private decimal lastSignalStop;
        private decimal lastSignalTarget;
        private decimal lastSignalRisk;
        private bool showSignalMarkers;
        private bool showEntryLines;
        private bool showStopLines;
        private bool showTargetLines;
        private bool showTradeCards;
        private bool showTradeLabels;
        private bool showPnlLabels;
        private bool showSessionSeparators;
        private bool showRangeBands;
        private bool showTrendBands;
        private bool showReversalMarkers;
        private bool showExitMarkers;
        private bool showBreakEvenMarkers;
        private bool showTrailingMarkers;
        private bool showStatusPill;
        private bool showHealthWarnings;
        private bool showDebugOverlay;
        private decimal cardOpacity;
        private bool useCustomCardScale;
        private decimal cardScale;
        private bool useCustomFontSize;
        private decimal fontSize;
        private StatsDisplayMode statsDisplayMode;
        private EquityCurveDisplayMode equityCurveDisplayMode;
        private int equityCurveLastBar;
        private int equityCurveMaxPoints;
        private bool annotateEntries;
        private bool annotateExits;
        private bool annotateStops;
        private bool annotateTargets;
        private bool annotateSignals;
        private bool annotateSkips;
        private int annotationFontSize;
        private AnnotationDetailMode annotationDetailMode;
        private bool debugLogging;
        private bool traceExecution;
        private bool traceFootprint;
        private int debugVerbosity;
        private decimal tickSize;
        private decimal resolvedTickValue;
        private TradeExecution execution;
        private Order entryOrder;
        private Order exitOrder;
        private string entryOrderComment;
        private string exitOrderComment;
        private bool positionTracked;
        private int positionDirection;
        private VirtualTrade openTrade;
        private string lastError;
        private DateTime lastSignalTimeUtc;
        private DateTime lastEntryTimeUtc;
        private DateTime lastExitTimeUtc;
        private string lastExitReason;
        private string lastEntryReason;
        private int lastEntryBar;
        private string lastOrderStatus;
        private int lastExitBar;
        /// <summary>
        /// A HashSet holds each bar index at most once, while the queue of ints on the next line
        /// keeps first-in, first-out order.
        /// </summary>
        private readonly HashSet<int> processedSignalBars;
        private readonly Queue<int> processedSignalBarOrder;
        private bool historyLoadCompleted;
        private int historyBarCount;
        private bool liveBarsStarted;
        private int totalTrades;
        private int wins;
        private int losses;
        private int breakevens;
        private int consecutiveLosses;
        private long totalTicksWon;
        private long totalTicksLost;
        private long netTicks;
        private decimal grossProfit;
        private decimal grossLoss;
        private decimal netProfit;
        private decimal peakEquity;
        private long maxDrawdownTicks;
        private int longTrades;
        private decimal maxDrawdown;
        private int shortTrades;
        private long longNetTicks;
        private int longWins;
        private long shortNetTicks;
        private int shortWins;
        private long stopExitTicks;
        private long targetExitTicks;
        private long closeExitTicks;
        private int stopExits;
        private int targetExits;
        private int closeExits;
        private int reversalExitSignals;
        private int eodFlattenCount;
        private long sessionNetTicks;
        private int sessionTradeCount;
        private int sessionLosses;
        private decimal sessionNetProfit;
        private decimal sessionPeakProfit;
        private decimal realizedPnlMoney;
        private decimal accountBalance;
        private int skippedSignals;
        private readonly Dictionary<int, int> skipReasonCounts;
        private int filteredLongSignals;
        private int filteredShortSignals;
        private readonly List<DateTime> entryTimesUtc;
        private readonly List<int> entryBars;
        private int footprintPasses;
        private int footprintFailures;
        private int volumeDeltaPasses;
        private int volumeDeltaFailures;
        private long calculateCalls;
        private long renderCalls;
        private long timerTicks;
        private long statusPublishes;
        private readonly Queue<bool> recentTradeOutcomes;
        private int recentOutcomeWindow;
        private decimal recentWinRate;
        private int currentWinStreak;
        private int currentLossStreak;
        private decimal averageRMultiple;
        private bool statsDirty;
        private bool statsWindowOpen;
        private readonly Dictionary<int, BarRecord> barRecords;
        private int barRecordCount;
        private bool markersDirty;
        private bool renderPending;
        private readonly List<FootprintMarker> markers;
        private readonly object markersLock;
        private readonly List<FootprintMarker> pendingMarkers;
        private int markerVersion;
        /// <summary>
        /// These plot series, together with the VWAP and equity curve series, are the targets of
        /// SetSeriesHidden. Most of them are also styled by ApplySeriesStyles.
        /// </summary>
        private readonly ValueDataSeries signalLineSeries;
        private readonly ValueDataSeries rangeHighSeries;
        private readonly ValueDataSeries rangeLowSeries;
        private readonly ValueDataSeries rangeMidSeries;
        private readonly ValueDataSeries trendHighSeries;
        private readonly ValueDataSeries trendLowSeries;
        private readonly ValueDataSeries trendMidSeries;
        private readonly ValueDataSeries hiddenAnchorSeries;
        private readonly ValueDataSeries signalOverlaySeries;
        private int lastCalculatedBar;
        private readonly ValueDataSeries longSignalSeries;
        private readonly ValueDataSeries shortSignalSeries;
        private readonly ValueDataSeries longEntrySeries;
        private readonly ValueDataSeries shortEntrySeries;
        private readonly ValueDataSeries longStopSeries;
        private readonly ValueDataSeries longTargetSeries;
        private readonly ValueDataSeries shortStopSeries;
        private readonly ValueDataSeries shortTargetSeries;

        /// <summary>
        /// A static constructor runs once for the type, before the first instance is built or any
        /// static member is used. The registration therefore happens once, not once per chart.
        /// </summary>
        static ZenrilioReverse()
        {
            // The licence client is bundled in this assembly, so its resolver must be in place
            // before the licence code first runs.
            WelleRex.EmbeddedAssemblyResolver.Register();
        }

        /// <summary>
        /// Redeclared with new and hidden from the property grid by Browsable(false). Reads and
        /// writes still go straight to the base period, so the value exists; only the grid stops
        /// showing it.
        /// </summary>
        [Browsable(false)]
        public new int ShortPeriod
        {
            get => base.ShortPeriod;
            set => base.ShortPeriod = value;
        }

        /// <summary>
        /// Hidden from the grid in the same way as ShortPeriod, with storage delegated to the base
        /// LongPeriod.
        /// </summary>
        [Browsable(false)]
        public new int LongPeriod
        {
            get => base.LongPeriod;
            set => base.LongPeriod = value;
        }

        /// <summary>
        /// Reads the current license object on each access, so it reflects the most recent key
        /// validation.
        /// </summary>
        private bool IsLicenseActive
        {
            get { return license.IsValid; }
        }

        /// <summary>
        /// LicenseKey calls this when a key of more than ten characters fails validation. It hides
        /// every plot series first, then drops the execution object and the pending predictive
        /// order. It also clears the marker, in-flight order, subscription and reported-id
        /// collections. Settings, trade counters and statistics fields are not touched here.
        /// </summary>
        private void DisableStrategyInternal()
        {
            SetSeriesHidden(true);
            execution = null;
            predictiveEntryArm = null;
            positionTracked = false;
            markers.Clear();
            pendingMarkers.Clear();
            predictiveEntryOrdersInFlight.Clear();
            strategySubscriptions.Clear();
            reportedDiagnostics.Clear();
            outcomeReportedEntryOrderIds.Clear();
        }

        /// <summary>
        /// Sets the same IsHidden flag on every series listed below, including the VWAP band series
        /// and the equity curve series. Passing false makes them visible again.
        /// </summary>
        private void SetSeriesHidden(bool hidden)
        {
            var allSeries = new[]
            {
                signalLineSeries, rangeHighSeries, rangeLowSeries, rangeMidSeries, trendHighSeries,
                trendLowSeries, trendMidSeries, hiddenAnchorSeries, signalOverlaySeries, longSignalSeries,
                shortSignalSeries, longEntrySeries, shortEntrySeries, longStopSeries, longTargetSeries,
                shortStopSeries, shortTargetSeries, _vwapSeries, _vwap1Series, _vwap2Series, _vwap3Series,
                _vwapNeg1Series, _vwapNeg2Series, _vwapNeg3Series, _vwapStdSeries, _equityCurveSeries
            };

            foreach (ValueDataSeries series in allSeries)
                series.IsHidden = hidden;
        }

        // ===============================================================
        // STATUS TAB LIVE UPDATER (UI THREAD)
        // ===============================================================
        private void UpdateStatsLabel()
        {
            // Returns without doing anything when there is no current WPF Application or it has no
            // dispatcher.
            System.Windows.Application app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;

            // Dispatcher.Invoke is synchronous, so this method returns only after the UI thread
            // has applied the title.
            app.Dispatcher.Invoke(UpdateStatsWindowTitleFromUiThread);
        }

        // Runs on the UI thread. The platform offers no status-pill hook, so the live status goes
        // to the title of the floating stats window while it is open.
        private void UpdateStatsWindowTitleFromUiThread()
        {
            // Counts every publish that reaches the UI thread, whether or not a stats window is
            // open to receive it.
            statusPublishes++;
            // Example: with 12 trades, 7 wins, 4 losses, 1 breakeven and 35 net ticks, the title
            // reads "ZenrilioReverse  Trades:12  W:7  L:4  BE:1  Net:35t".
            if (statsWindow != null)
                statsWindow.Title = $"ZenrilioReverse  Trades:{totalTrades}  W:{wins}  L:{losses}  BE:{breakevens}  Net:{netTicks}t";
        }

        /// <summary>
        /// Builds a stats snapshot and the equity curve points, derives a bar-count label and the
        /// last trade bar, then hands all of them to the stats window through the dispatcher.
        /// Returns at once when no window exists.
        /// </summary>
        private void UpdateEquityCurveWindow()
        {
            if (statsWindow == null)
                return;

            // Any exception raised while building or pushing the data is caught and dropped here,
            // so it never reaches the caller.
            try
            {
                // Auto mode is switched to Compact only around the BuildStatsRows call and
                // restored right after. The window thus gets compact rows when the setting is
                // Auto, while later readers of the field see Auto again.
                StatsDisplayMode savedMode = statsDisplayMode;
                if (statsDisplayMode == StatsDisplayMode.Auto)
                    statsDisplayMode = StatsDisplayMode.Compact;
                var statsSnapshot = BuildStatsRows();
                statsDisplayMode = savedMode;

                List<EquityPoint> points = BuildEquityCurvePoints();
                // Uses the platform's current bar when it is set, and the last calculated bar
                // otherwise, with a floor of 1. Example: CurrentBar 499 gives 500. CurrentBar -1
                // with lastCalculatedBar -1 gives 0, which becomes 1.
                int barCount = CurrentBar >= 0 ? CurrentBar + 1 : lastCalculatedBar + 1;
                if (barCount <= 0)
                    barCount = 1;

                // The label text comes from BarsAgoLabel, which is given the bar count computed
                // above.
                var barLabel = BarsAgoLabel(barCount);
                // Bar index of the last equity point, or 0 while the curve has no points.
                var lastTradeBar = points.Count > 0 ? points[points.Count - 1].BarIndex : 0;

                // Checked only after the snapshot and points are built. Without a dispatcher, that
                // work is discarded and nothing is shown.
                System.Windows.Application app = System.Windows.Application.Current;
                if (app?.Dispatcher == null)
                    return;

                // The window takes doubles, so the equity values are copied here, before the
                // dispatcher call, to avoid touching the point list from the UI thread.
                List<double> equityCurve = points.Select(point => point.Equity).ToList();
                // The lambda reads the statsWindow field when the UI thread runs it, so it uses
                // the window that exists at that moment.
                app.Dispatcher.Invoke(() => statsWindow.Update(statsSnapshot, equityCurve, lastTradeBar, barLabel));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the whole of UpdateEquityCurveWindow on the UI thread. There, its inner
        /// Dispatcher.Invoke is already on the dispatcher's own thread, so WPF executes that
        /// delegate directly instead of queuing it.
        /// </summary>
        private void RefreshStatsWindow()
        {
            System.Windows.Application app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;

            app.Dispatcher.Invoke(UpdateEquityCurveWindow);
        }

        /// <summary>
        /// Sets colors and widths for all plot series (the trade cards draw in these colours). The
        /// constructor runs it, so it sets the render colours only; a series' WPF colour follows its
        /// render colour.
        /// </summary>
        private void ApplySeriesStyles()
        {
            // Opaque accent colour, RGB 0, 191, 255. It is used for the first chart series, the
            // signal line and the signal overlay.
            Color accent = Color.FromArgb(255, 0, 191, 255);
            if (DataSeries.Count > 0)
            {
                // The first series is recoloured only when it is a ValueDataSeries. A first series
                // of any other type keeps its colour.
                if (DataSeries[0] is ValueDataSeries mainSeries)
                {
                    mainSeries.RenderColor = accent;
                }
            }

            ApplySeriesStyle(signalLineSeries, accent, 2);
            Color neutral = Color.FromArgb(255, 128, 128, 128);
            // The range and trend high, low and mid series all share one mid grey at width 1.
            ApplySeriesStyle(rangeHighSeries, neutral, 1);
            ApplySeriesStyle(rangeLowSeries, neutral, 1);
            ApplySeriesStyle(rangeMidSeries, neutral, 1);
            ApplySeriesStyle(trendHighSeries, neutral, 1);
            ApplySeriesStyle(trendLowSeries, neutral, 1);
            ApplySeriesStyle(trendMidSeries, neutral, 1);
            // Drawn with a transparent colour, so the anchor series stays plotted but cannot be
            // seen.
            ApplySeriesStyle(hiddenAnchorSeries, Color.Transparent, 1);
            ApplySeriesStyle(signalOverlaySeries, accent, 2);
            // Long signals are drawn green and short signals red, both at width 3, which is wider
            // than the signal line.
            ApplySeriesStyle(longSignalSeries, Color.FromArgb(255, 0, 230, 118), 3);
            ApplySeriesStyle(shortSignalSeries, Color.FromArgb(255, 255, 23, 68), 3);
            // Entry, stop and target lines all use the _tradeLineWidth field. Long and short lines
            // of the same kind share one colour, so colour alone does not tell the two sides
            // apart.
            ApplySeriesStyle(longEntrySeries, Color.FromArgb(255, 64, 196, 255), _tradeLineWidth);
            ApplySeriesStyle(shortEntrySeries, Color.FromArgb(255, 64, 196, 255), _tradeLineWidth);
            ApplySeriesStyle(longStopSeries, Color.FromArgb(255, 255, 82, 82), _tradeLineWidth);
            ApplySeriesStyle(longTargetSeries, Color.FromArgb(255, 105, 240, 174), _tradeLineWidth);
            ApplySeriesStyle(shortStopSeries, Color.FromArgb(255, 255, 82, 82), _tradeLineWidth);
            ApplySeriesStyle(shortTargetSeries, Color.FromArgb(255, 105, 240, 174), _tradeLineWidth);
        }

        [Display(Name = "License Key", Description = "Enter your Cryptolens license key. Saved automatically by ATAS.",
            GroupName = "License", Order = 0)]
        [Parameter]
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                // A null value is treated as an empty string, so assigning null while the key is
                // already empty returns here.
                if (_licenseKey == (value ?? "")) return;
                _licenseKey = value ?? "";
                // Keys of ten characters or fewer are stored but not validated. The license from
                // the last validation stays in place, so emptying the key leaves the previous
                // status as it was.
                if (_licenseKey.Length > 10)
                {
                    // Validation runs inside the setter, on whichever thread assigns the property.
                    license = LicenseValidator.Validate(_licenseKey);
                    LogDebug($"[License] Key updated: {license.Message}");
                    // A valid key triggers a recalculation. An invalid key hides the series and
                    // clears execution state through DisableStrategyInternal.
                    if (license.IsValid)
                        RecalculateValues();
                    else
                        DisableStrategyInternal();
                }
            }
        }

        [Display(Name = "Enable Long", GroupName = "Signal", Order = 10)]
        [Parameter]
        public bool EnableLong
        {
            get => _enableLong;
            set
            {
                // Reassigning the current value returns before RecalculateValues, so only a real
                // change in this flag or in EnableShort causes a recalculation.
                if (value == _enableLong) return;
                _enableLong = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Enable Short", GroupName = "Signal", Order = 11)]
        [Parameter]
        public bool EnableShort
        {
            get => _enableShort;
            set
            {
                if (value == _enableShort) return;
                _enableShort = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Risk:Reward (TP multiplier)", GroupName = "Signal", Order = 12)]
        [Parameter]
        public decimal RiskRewardRatio
        {
            get => _riskRewardRatio;
            set
            {
                // Zero or negative ratios become 1. For example, -2 is stored as 1; if 1 is
                // already stored, the call ends at the next line without recalculating.
                decimal safe = value <= 0m ? 1m : value;
                if (safe == _riskRewardRatio) return;
                _riskRewardRatio = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Max Lookahead Bars", GroupName = "Signal", Order = 13)]
        [Parameter]
        public int MaxLookaheadBars
        {
            get => _maxLookaheadBars;
            set
            {
                // Values below 1 are raised to 1, so 0 and -4 both store 1 and at least one bar is
                // always looked ahead through this setter.
                int safe = value < 1 ? 1 : value;
                if (safe == _maxLookaheadBars) return;
                _maxLookaheadBars = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Min Stop Ticks (0 = off)", GroupName = "Signal", Order = 14)]
        [Parameter]
        public int MinStopTicks
        {
            get => _minStopTicks;
            set
            {
                // Negative input becomes 0, the value the grid label marks as off. Setting -3
                // while 0 is stored therefore changes nothing.
                int safe = value < 0 ? 0 : value;
                if (safe == _minStopTicks) return;
                _minStopTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Max Stop Ticks (0 = off)", GroupName = "Signal", Order = 15)]
        [Parameter]
        public int MaxStopTicks
        {
            get => _maxStopTicks;
            set
            {
                // Negative input becomes 0. The setter does not compare this value with
                // MinStopTicks, so it accepts a maximum below the minimum.
                int safe = value < 0 ? 0 : value;
                if (safe == _maxStopTicks) return;
                _maxStopTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Strategy Run Mode", GroupName = "Run Mode", Order = 1)]
        [Parameter]
        public StrategyRunMode StrategyRunMode
        {
            get => _strategyRunMode;
            set
            {
                // ResetStrategyState runs before RecalculateValues, so whatever it resets has
                // already been reset when the recalculation begins. No other setter shown here
                // calls it.
                if (_strategyRunMode == value)
                    return;
                _strategyRunMode = value;
                ResetStrategyState();
                RecalculateValues();
            }
        }

        [Display(Name = "Backtest Execution Model", GroupName = "Run Mode", Order = 2)]
        [Browsable(false)]
        [Parameter]
        public BacktestExecutionModel BacktestExecutionModel
        {
            // Hidden from the property grid by Browsable(false), but still carrying the Parameter
            // attribute. Changing it in code still triggers a recalculation.
            get => _backtestExecutionModel;
            set
            {
                if (_backtestExecutionModel == value)
                    return;
                _backtestExecutionModel = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Use Predictive Range Entry", GroupName = "Run Mode", Order = 3)]
        [Browsable(false)]
        [Parameter]
        public bool UsePredictiveRangeEntry
        {
            get => _usePredictiveRangeEntry;
            set
            {
                // Like the other predictive settings that follow, it is hidden from the grid, and
                // a change still recalculates.
                if (_usePredictiveRangeEntry == value)
                    return;
                _usePredictiveRangeEntry = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Trend Candle Ticks (info)", GroupName = "Run Mode", Order = 4)]
        [Parameter]
        public int TrendCandleTicks
        {
            get => _trendCandleTicks;
            set
            {
                // Floored at 1, so 0 or -3 is stored as 1. The "(info)" label notwithstanding, a
                // change still recalculates.
                var safe = Math.Max(1, value);
                if (safe == _trendCandleTicks)
                    return;
                _trendCandleTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Reversal Candle Ticks (info)", GroupName = "Run Mode", Order = 5)]
        [Parameter]
        public int ReversalCandleTicks
        {
            get => _reversalCandleTicks;
            set
            {
                // Same floor of 1 as TrendCandleTicks. For example, 0 is stored as 1.
                var safe = Math.Max(1, value);
                if (safe == _reversalCandleTicks)
                    return;
                _reversalCandleTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Entry Offset Ticks", GroupName = "Run Mode", Order = 6)]
        [Browsable(false)]
        [Parameter]
        public int PredictiveEntryOffsetTicks
        {
            get => _predictiveEntryOffsetTicks;
            set
            {
                // Floored at 0, so a negative offset is stored as 0 ticks.
                var safe = Math.Max(0, value);
                if (safe == _predictiveEntryOffsetTicks)
                    return;
                _predictiveEntryOffsetTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Order Expiry Bars", GroupName = "Run Mode", Order = 7)]
        [Browsable(false)]
        [Parameter]
        public int PredictiveOrderExpiryBars
        {
            get => _predictiveOrderExpiryBars;
            set
            {
                // Floored at 1, so 0 bars is stored as 1.
                var safe = Math.Max(1, value);
                if (safe == _predictiveOrderExpiryBars)
                    return;
                _predictiveOrderExpiryBars = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Cancel Predictive On Opposite Break", GroupName = "Run Mode", Order = 8)]
        [Browsable(false)]
        [Parameter]
        public bool CancelPredictiveOrderOnOppositeBreak
        {
            get => _cancelPredictiveOrderOnOppositeBreak;
            set
            {
                // Toggling this flag, or either of the two cancel flags that follow, recalculates.
                // Reassigning the same value does nothing.
                if (_cancelPredictiveOrderOnOppositeBreak == value)
                    return;
                _cancelPredictiveOrderOnOppositeBreak = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Cancel Predictive On Session End", GroupName = "Run Mode", Order = 9)]
        [Browsable(false)]
        [Parameter]
        public bool CancelPredictiveOrderOnSessionEnd
        {
            get => _cancelPredictiveOrderOnSessionEnd;
            set
            {
                if (_cancelPredictiveOrderOnSessionEnd == value)
                    return;
                _cancelPredictiveOrderOnSessionEnd = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Cancel Predictive On Filter Invalid", GroupName = "Run Mode", Order = 10)]
        [Browsable(false)]
        [Parameter]
        public bool CancelPredictiveOrderOnFilterInvalid
        {
            get => _cancelPredictiveOrderOnFilterInvalid;
            set
            {
                if (_cancelPredictiveOrderOnFilterInvalid == value)
                    return;
                _cancelPredictiveOrderOnFilterInvalid = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Max Predictive Entry Slippage Ticks", GroupName = "Run Mode", Order = 11)]
        [Browsable(false)]
        [Parameter]
        public int MaxPredictiveEntrySlippageTicks
        {
            get => _maxPredictiveEntrySlippageTicks;
            set
            {
                // Floored at 0. For example, -2 is stored as 0 ticks.
                var safe = Math.Max(0, value);
                if (safe == _maxPredictiveEntrySlippageTicks)
                    return;
                _maxPredictiveEntrySlippageTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Entry Order Type", GroupName = "Run Mode", Order = 115)]
        [Browsable(false)]
        [Parameter]
        public PredictiveEntryOrderType PredictiveEntryOrderType
        {
            get => _predictiveEntryOrderType;
            set
            {
                // Enum settings are compared by value only. Any value of the enum type is stored,
                // including a number that matches none of its named members.
                if (_predictiveEntryOrderType == value)
                    return;
                _predictiveEntryOrderType = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Stop Limit Offset Ticks", GroupName = "Run Mode", Order = 116)]
        [Browsable(false)]
        [Parameter]
        public int PredictiveStopLimitOffsetTicks
        {
            get => _predictiveStopLimitOffsetTicks;
            set
            {
                // Floored at 0 before the comparison, so -1 while 0 is stored returns without
                // recalculating.
                var safe = Math.Max(0, value);
                if (_predictiveStopLimitOffsetTicks == safe)
                    return;
                _predictiveStopLimitOffsetTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Volume/Delta Scope", GroupName = "Run Mode", Order = 117)]
        [Browsable(false)]
        [Parameter]
        public PredictiveVolumeDeltaScope PredictiveVolumeDeltaScope
        {
            get => _predictiveVolumeDeltaScope;
            set
            {
                if (_predictiveVolumeDeltaScope == value)
                    return;
                _predictiveVolumeDeltaScope = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Opposite Break Buffer Ticks", GroupName = "Run Mode", Order = 118)]
        [Browsable(false)]
        [Parameter]
        public int OppositeBreakBufferTicks
        {
            get => _oppositeBreakBufferTicks;
            set
            {
                // Floored at 0, like the other tick offsets in this group.
                var safe = Math.Max(0, value);
                if (_oppositeBreakBufferTicks == safe)
                    return;
                _oppositeBreakBufferTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Post-Fill Validation Exit (C5 FP fail)", GroupName = "Run Mode", Order = 119)]
        [Browsable(false)]
        [Parameter]
        public bool PostFillValidationExit
        {
            get => _postFillValidationExit;
            set
            {
                if (_postFillValidationExit == value)
                    return;
                _postFillValidationExit = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Predictive Footprint Mode", GroupName = "Run Mode", Order = 12)]
        [Browsable(false)]
        [Parameter]
        public PredictiveFootprintMode PredictiveFootprintMode
        {
            get => _predictiveFootprintMode;
            set
            {
                if (_predictiveFootprintMode == value)
                    return;
                _predictiveFootprintMode = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Show Predictive Pending Cards", GroupName = "Run Mode", Order = 13)]
        [Browsable(false)]
        [Parameter]
        public bool ShowPredictivePendingCards
        {
            get => _showPredictivePendingCards;
            set
            {
                // Display-only: a change calls RedrawChart and never RecalculateValues.
                if (_showPredictivePendingCards == value)
                    return;
                _showPredictivePendingCards = value;
                RedrawChart();
            }
        }

        [Display(Name = "Show Cancelled Predictive Cards", GroupName = "Run Mode", Order = 14)]
        [Browsable(false)]
        [Parameter]
        public bool ShowCancelledPredictiveCards
        {
            get => _showCancelledPredictiveCards;
            set
            {
                // Also display-only, so it only redraws the chart.
                if (_showCancelledPredictiveCards == value)
                    return;
                _showCancelledPredictiveCards = value;
                RedrawChart();
            }
        }

        [Display(Name = "Exit Mode", GroupName = "Exit Mode", Order = 15)]
        [Parameter]
        public ExitMode ExitMode
        {
            get => _exitMode;
            set
            {
                // A change in exit mode recalculates. The same mode returns early.
                if (value == _exitMode) return;
                _exitMode = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Reversal Candles Required", GroupName = "Exit Mode", Order = 16)]
        [Parameter]
        public int ReversalCandlesRequired
        {
            get => _reversalCandlesRequired;
            set
            {
                // At least one reversal candle through this setter, so 0 is stored as 1.
                int safe = value < 1 ? 1 : value;
                if (safe == _reversalCandlesRequired) return;
                _reversalCandlesRequired = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Trailing Stop Ticks", GroupName = "Exit Mode", Order = 17)]
        [Parameter]
        public int TrailingStopTicks
        {
            get => _trailingStopTicks;
            set
            {
                // Floored at 1 tick. For example, 0 or -10 is stored as 1.
                int safe = value < 1 ? 1 : value;
                if (safe == _trailingStopTicks) return;
                _trailingStopTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Entry Bar Buffer (0=off, 1=skip entry bar)", GroupName = "Exit Mode", Order = 18)]
        [Parameter]
        public int EntryBarBuffer
        {
            get => _entryBarBuffer;
            set
            {
                // Negative input becomes 0. The label marks 0 as off and 1 as skipping the entry
                // bar.
                int safe = value < 0 ? 0 : value;
                if (safe == _entryBarBuffer) return;
                _entryBarBuffer = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Lot Size", GroupName = "Order Execution", Order = 20)]
        [Parameter]
        public int LotSize
        {
            get => _lotSize;
            set
            {
                // Floored at 1, so 0 lots is stored as 1.
                int safe = value < 1 ? 1 : value;
                if (safe == _lotSize) return;
                _lotSize = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Max Position Lots (0 = no limit)", GroupName = "Order Execution", Order = 21)]
        [Parameter]
        public int MaxPositionLots
        {
            get => _maxPositionLots;
            set
            {
                // Negative input becomes 0, which the label marks as no limit.
                int safe = value < 0 ? 0 : value;
                if (safe == _maxPositionLots) return;
                _maxPositionLots = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Break-Even Ticks (0 = off)", GroupName = "Order Execution", Order = 22)]
        [Range(0, 9999), Parameter]
        public int BreakEvenTicks
        {
            get => _breakEvenTicks;
            set
            {
                // The setter itself enforces only the lower bound of 0. The upper bound of 9999
                // appears only in the Range attribute.
                int safe = value < 0 ? 0 : value;
                if (safe == _breakEvenTicks) return;
                _breakEvenTicks = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Price per tick ($ / tick / contract)", GroupName = "Order Execution", Order = 23)]
        [Parameter]
        public decimal PricePerTick
        {
            get => _pricePerTick;
            set
            {
                // Non-positive input is stored as 0.01. For example, 0 or -1 becomes 0.01.
                if (value == _pricePerTick) return;
                _pricePerTick = value <= 0m ? 0.01m : value;
                RecalculateValues();
            }
        }

        [Display(Name = "Auto-detect Tick Value", GroupName = "Order Execution", Order = 24)]
        [Parameter]
        public bool AutoDetectTickValue
        {
            get => _autoDetectTickValue;
            set
            {
                // ApplyResolvedPricePerTick runs before RecalculateValues, so the recalculation
                // sees whatever price per tick it resolves for the new flag.
                if (value == _autoDetectTickValue) return;
                _autoDetectTickValue = value;
                ApplyResolvedPricePerTick();
                RecalculateValues();
            }
        }

        [Display(Name = "SL Order Type", GroupName = "Order Execution", Order = 25)]
        [Parameter]
        public ProtectiveStopOrderType SlOrderType
        {
            get => _slOrderType;
            set
            {
                if (value == _slOrderType) return;
                _slOrderType = value;
                RecalculateValues();
            }
        }

        [Display(Name = "TP Order Type", GroupName = "Order Execution", Order = 26)]
        [Parameter]
        public ProtectiveTargetOrderType TpOrderType
        {
            get => _tpOrderType;
            set
            {
                if (value == _tpOrderType) return;
                _tpOrderType = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Min Bars Between Entries", GroupName = "Order Execution", Order = 27)]
        [Parameter]
        public int MinBarsBetweenEntries
        {
            get => _minBarsBetweenEntries;
            set
            {
                // Floored at 0. For example, -1 is stored as 0 bars.
                int safe = value < 0 ? 0 : value;
                if (safe == _minBarsBetweenEntries) return;
                _minBarsBetweenEntries = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Live Stats Use Broker Fills Only", GroupName = "Order Execution", Order = 28)]
        [Parameter]
        public bool LiveStatsUseBrokerFillsOnly
        {
            get => _liveStatsUseBrokerFillsOnly;
            set
            {
                // Switching between broker fills only and the other source of live stats
                // recalculates.
                if (value == _liveStatsUseBrokerFillsOnly) return;
                _liveStatsUseBrokerFillsOnly = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Same-Bar Fill Policy", GroupName = "Order Execution", Order = 29)]
        [Parameter]
        public SameBarFillPolicy SameBarFillPolicy
        {
            get => _sameBarFillPolicy;
            set
            {
                // Each enum setting in this group stores its value unchanged and recalculates on a
                // change.
                if (value == _sameBarFillPolicy) return;
                _sameBarFillPolicy = value;
                RecalculateValues();
            }
        }

        [Display(Name = "OCO Mode", GroupName = "Order Execution", Order = 30)]
        [Parameter]
        public OcoMode OcoMode
        {
            get => _ocoMode;
            set
            {
                if (value == _ocoMode) return;
                _ocoMode = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Enable Health Check", GroupName = "Order Execution", Order = 31)]
        [Parameter]
        public bool EnableHealthCheck
        {
            get => _enableHealthCheck;
            set
            {
                // Toggling the health check recalculates. The interval and timeouts below are
                // separate settings.
                if (value == _enableHealthCheck) return;
                _enableHealthCheck = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Health Check Interval Seconds", GroupName = "Order Execution", Order = 32)]
        [Parameter]
        public int HealthCheckIntervalSeconds
        {
            get => _healthIntervalSec;
            set
            {
                // Floored at 1 second, so 0 is stored as 1.
                int safe = value < 1 ? 1 : value;
                if (safe == _healthIntervalSec) return;
                _healthIntervalSec = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Waiting Flat Timeout Seconds", GroupName = "Order Execution", Order = 33)]
        [Parameter]
        public int WaitingFlatTimeoutSeconds
        {
            get => _waitingFlatTimeoutSec;
            set
            {
                // Floored at 1 second, like the health interval.
                int safe = value < 1 ? 1 : value;
                if (safe == _waitingFlatTimeoutSec) return;
                _waitingFlatTimeoutSec = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Exit Submitted Timeout Seconds", GroupName = "Order Execution", Order = 34)]
        [Parameter]
        public int ExitSubmittedTimeoutSeconds
        {
            get => _exitSubmittedTimeoutSec;
            set
            {
                // Floored at 1 second. For example, -5 is stored as 1.
                int safe = value < 1 ? 1 : value;
                if (safe == _exitSubmittedTimeoutSec) return;
                _exitSubmittedTimeoutSec = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Max Flatten Retries", GroupName = "Order Execution", Order = 35)]
        [Parameter]
        public int MaxFlattenRetries
        {
            get => _maxFlattenRetries;
            set
            {
                // Floored at 0 retries, so a negative count is stored as 0.
                int safe = value < 0 ? 0 : value;
                if (safe == _maxFlattenRetries) return;
                _maxFlattenRetries = safe;
                RecalculateValues();
            }
        }

        [Display(Name = "Flatten Unknown Position On Startup", GroupName = "Order Execution", Order = 36)]
        [Parameter]
        public bool FlattenUnknownPositionOnStartup
        {
            get => _flattenUnknownPositionOnStartup;
            set
            {
                // Toggling this flag recalculates. Reassigning the same value does not.
                if (value == _flattenUnknownPositionOnStartup) return;
                _flattenUnknownPositionOnStartup = value;
                RecalculateValues();
            }
        }

        [Display(Name = "Daily Max Loss ($, 0 = off)", GroupName = "Risk Management", Order = 30)]
        [Parameter]
        public decimal DailyMaxLoss
        {
            get => _dailyMaxLoss;
            set
            {
                // The limit is entered as a positive amount. For example, -500 is stored as 0, the
                // label's off value, and not as 500.
                decimal safe = value < 0m ? 0m : value;
                if (safe == _dailyMaxLoss) return;
                _dailyMaxLoss = safe;
                RecalculateValues();
            }
        }
    }
}
