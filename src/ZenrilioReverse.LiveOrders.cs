/*
 * Part of the chart strategy that holds its display and fee settings, its constructor defaults and
 * start-up steps, and the handling of real orders for the live trade. Once a trade exists,
 * SubmitProtectionOrders sends an opposite-side stop and, for the Limit target type, a limit
 * order. ReconcileFillsAndProtection resends both when their requested size no longer matches the
 * broker position, and the two MoveStop methods replace the stop order. Every trade-state change
 * goes through SetState, which logs it and copies a mapped status onto the trade's chart card.
 * EnsureChartMeta probes the chart type once by reflection. OnStopping sends a market close for
 * any open position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ATAS.DataFeedsCore;
using OFT.Attributes;
using ATAS.Indicators;

using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ATAS.Strategies;
using ATAS.Strategies.Chart;
using System.Text;
using System.Text.RegularExpressions;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        // Backing fields of the display and fee settings below.
        private bool _showHistoricalTradeCards = true;
        private bool _showLiveTradeCards = true;
        private bool _showOpenTradeCards = true;
        private bool _showClosedTradeCards = true;
        /// <summary>
        /// The setter clamps negative input to 0, so -5 is stored as 0; a change triggers a redraw.
        /// </summary>
        private int _maxVisibleTradeCards = 20;
        /// <summary>
        /// Unlike the other display settings, its setter stores any value, negatives included,
        /// without a change check or a redraw.
        /// </summary>
        private int _cardHorizontalOffset;
        private bool _showModelVsFillOnCards;
        private bool _showAmbiguousMarker = true;
        private bool _autoCompactWhenCrowded = true;
        /// <summary>
        /// The setter raises anything below 1 to 1.
        /// </summary>
        private int _autoCompactThreshold = 8;
        /// <summary>
        /// Both fee fields are per contract per side and are clamped to 0 or more by their setters;
        /// at the defaults one contract costs 0.35 + 0.37 = 0.72 USD per side.
        /// </summary>
        private decimal _commissionPerContractPerSideUsd = 0.35m;
        private decimal _exchangeFeesPerContractPerSideUsd = 0.37m;

        // VWAP mean, +/-1..3 sigma bands, sigma itself, and the equity curve.
        private readonly ValueDataSeries _vwapSeries = new ValueDataSeries("VWAP");
        private readonly ValueDataSeries _vwap1Series = new ValueDataSeries("VWAP +1SD");
        private readonly ValueDataSeries _vwap2Series = new ValueDataSeries("VWAP +2SD");
        private readonly ValueDataSeries _vwap3Series = new ValueDataSeries("VWAP +3SD");
        private readonly ValueDataSeries _vwapNeg1Series = new ValueDataSeries("VWAP -1SD");
        private readonly ValueDataSeries _vwapNeg2Series = new ValueDataSeries("VWAP -2SD");
        private readonly ValueDataSeries _vwapNeg3Series = new ValueDataSeries("VWAP -3SD");
        private readonly ValueDataSeries _vwapStdSeries = new ValueDataSeries("VWAP SD");
        private readonly ValueDataSeries _equityCurveSeries = new ValueDataSeries("Equity Curve");

        // Live trade and its real protective orders.
        private VirtualTrade activeTrade;
        /// <summary>
        /// Current stop and target orders of the live trade. SubmitProtectionOrders sets them, the
        /// MoveStop methods replace _slOrder, and ClearProtectiveOrderReferences cancels and nulls
        /// both. _tpOrder stays null unless the target type is Limit.
        /// </summary>
        private Order _slOrder;
        private Order _tpOrder;
        /// <summary>
        /// Broker-side ids read by reflection right after submission; null when no candidate
        /// property holds a non-blank value at that moment.
        /// </summary>
        private string _slNativeOrderId;
        private string _tpNativeOrderId;
        /// <summary>
        /// The first 8 hex characters of a new GUID, unique per strategy instance. Every order
        /// comment carries it, and FindActiveTradeAnnotation looks up the live card by it first.
        /// </summary>
        private readonly string _strategyInstanceId = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Put into each order comment, with "OCO-NA" written in its place while it is null.
        /// </summary>
        private string _activeOcoGroupId;
        /// <summary>
        /// Set to true after protection is submitted and when a reconcile finds the account flat.
        /// </summary>
        private bool _awaitingProtectionReconcile;
        /// <summary>
        /// Changed only through SetState, which skips repeats and keeps _lastStateChangedUtc in
        /// step.
        /// </summary>
        private TradeState _tradeState;
        private DateTime _lastStateChangedUtc;

        // Chart type probe (EnsureChartMeta).
        private bool _chartMetaResolved;
        private bool _chartIsRangeBars;
        private int _chartPeriod;

        /// <summary>
        /// The three properties below are hidden from the settings grid.
        /// MarkPastLabelsWithMarkerIcon is read in OnInitialize to decide whether
        /// LoadPastSignalIcons runs.
        /// </summary>
        [Browsable(false)]
        public bool MarkPastLabelsWithMarkerIcon { get; set; }

        [Browsable(false)]
        public bool UseTradingSession { get; set; } = true;

        [Browsable(false)]
        public bool AllowCriticalSlTpAdjustments { get; set; }

        #region === 3+4 Drawing Chart Additions (properties) ===
        
        #region === 3+4 Chart Annotation Visibility ===

        /// <summary>
        /// Each display setter below stores and redraws only when the value actually changes, so
        /// setting the same value again does nothing. Order sets the position inside the Display
        /// group.
        /// </summary>
        [Display(Name = "Show Trade Labels", GroupName = "Display", Order = 113)]
        [Parameter]
        public bool ShowTradeLabels
        {
            get => showTradeLabels;
            set
            {
                if (value != showTradeLabels)
                {
                    showTradeLabels = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Historical Trade Cards", GroupName = "Display", Order = 114)]
        [Parameter]
        public bool ShowHistoricalTradeCards
        {
            get => _showHistoricalTradeCards;
            set
            {
                if (value != _showHistoricalTradeCards)
                {
                    _showHistoricalTradeCards = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Live Trade Cards", GroupName = "Display", Order = 115)]
        [Parameter]
        public bool ShowLiveTradeCards
        {
            get => _showLiveTradeCards;
            set
            {
                if (value != _showLiveTradeCards)
                {
                    _showLiveTradeCards = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Open Trade Cards", GroupName = "Display", Order = 116)]
        [Parameter]
        public bool ShowOpenTradeCards
        {
            get => _showOpenTradeCards;
            set
            {
                if (value != _showOpenTradeCards)
                {
                    _showOpenTradeCards = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Closed Trade Cards", GroupName = "Display", Order = 117)]
        [Parameter]
        public bool ShowClosedTradeCards
        {
            get => _showClosedTradeCards;
            set
            {
                if (value != _showClosedTradeCards)
                {
                    _showClosedTradeCards = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Max Visible Trade Cards", GroupName = "Display", Order = 118)]
        [Parameter]
        public int MaxVisibleTradeCards
        {
            get => _maxVisibleTradeCards;
            set
            {
                // For example, -3 is stored as 0; the comparison uses the clamped value, so
                // repeated negative input causes no extra redraws.
                var v = value < 0 ? 0 : value;
                if (v != _maxVisibleTradeCards)
                {
                    _maxVisibleTradeCards = v;
                    RedrawChart();
                }
            }
        }

        /// <summary>
        /// No redraw is requested here, so a new offset shows only when the chart next renders for
        /// another reason.
        /// </summary>
        [Display(Name = "Card Horizontal Offset (px)", GroupName = "Display", Order = 119)]
        [Parameter]
        public int CardHorizontalOffset
        {
            get => _cardHorizontalOffset;
            set
            {
                _cardHorizontalOffset = value;
            }
        }

        [Display(Name = "Trade Card Detail", GroupName = "Display", Order = 120)]
        [Parameter]
        public AnnotationDetailMode TradeCardDetail
        {
            get => annotationDetailMode;
            set
            {
                if (value != annotationDetailMode)
                {
                    annotationDetailMode = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Model vs Fill On Cards", GroupName = "Display", Order = 121)]
        [Parameter]
        public bool ShowModelVsFillOnCards
        {
            get => _showModelVsFillOnCards;
            set
            {
                if (value != _showModelVsFillOnCards)
                {
                    _showModelVsFillOnCards = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Show Ambiguous Marker", GroupName = "Display", Order = 122)]
        [Parameter]
        public bool ShowAmbiguousMarker
        {
            get => _showAmbiguousMarker;
            set
            {
                if (value != _showAmbiguousMarker)
                {
                    _showAmbiguousMarker = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Auto Compact When Crowded", GroupName = "Display", Order = 123)]
        [Parameter]
        public bool AutoCompactWhenCrowded
        {
            get => _autoCompactWhenCrowded;
            set
            {
                if (value != _autoCompactWhenCrowded)
                {
                    _autoCompactWhenCrowded = value;
                    RedrawChart();
                }
            }
        }

        [Display(Name = "Auto Compact Threshold", GroupName = "Display", Order = 124)]
        [Parameter]
        public int AutoCompactThreshold
        {
            get => _autoCompactThreshold;
            set
            {
                // A threshold of 0 or less is stored as 1.
                var v = value < 1 ? 1 : value;
                if (v != _autoCompactThreshold)
                {
                    _autoCompactThreshold = v;
                    RedrawChart();
                }
            }
        }

        #endregion

        #region === 3+4 Commission & Exchange Fees (MNQ defaults) ===

        /// <summary>
        /// Commission per contract per side (per fill), in USD.
        /// </summary>
        [Display(Name = "Commission / Contract / Side $", GroupName = "Display", Order = 125)]
        [Parameter]
        public decimal CommissionPerContractPerSideUsd
        {
            get => _commissionPerContractPerSideUsd;
            set
            {
                // A negative fee is stored as 0. The fee setters call RecalculateValues instead of
                // RedrawChart, because values computed from the fees must be rebuilt and not only
                // repainted.
                var v = value < 0m ? 0m : value;
                if (v != _commissionPerContractPerSideUsd)
                {
                    _commissionPerContractPerSideUsd = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Exchange fees per contract per side in USD.
        /// </summary>
        [Display(Name = "Exchange Fees / Contract / Side $", GroupName = "Display", Order = 126)]
        [Parameter]
        public decimal ExchangeFeesPerContractPerSideUsd
        {
            get => _exchangeFeesPerContractPerSideUsd;
            set
            {
                var v = value < 0m ? 0m : value;
                if (v != _exchangeFeesPerContractPerSideUsd)
                {
                    _exchangeFeesPerContractPerSideUsd = v;
                    RecalculateValues();
                }
            }
        }

        #endregion
        #region === 3+4 Legal Parameters ===

        /// <summary>
        /// Read-only text parameters; Order 10000 and 10001 sort them after every other setting.
        /// </summary>
        [Display(Name = "Copyright", GroupName = "Legal", Order = 10000)]
        [ReadOnly(true)]
        [Parameter]
        public string Copyright => "© 2026 Example Author. All rights reserved.";

        [Display(Name = "Disclaimer", GroupName = "Legal", Order = 10001)]
        [ReadOnly(true)]
        [Parameter]
        public string Disclaimer => "This indicator is for informational purposes only and does not constitute financial advice. Trading involves substantial risk of loss. Past performance is not indicative of future results. The author assumes no liability for any trading decisions made based on this indicator.";
        #endregion

        #endregion

        #region === 3+4 License ===
        #endregion

        /// <summary>
        /// Sets the base strategy options, allocates the collections, writes the setting defaults,
        /// then creates and registers the plot series and turns on custom drawing. The series
        /// fields must exist before ApplySeriesStyles runs.
        /// </summary>
        public ZenrilioReverse()
            : base()
        {
            // Volume 1 is the base order size. ClosePositionOnStopping is set here as well, and
            // OnStopping also sends its own market close.
            Volume = 1m;
            ClosePositionOnStopping = true;
            Panel = IndicatorDataProvider.CandlesPanel;

            // The collections are allocated before the defaults and RebuildSessionWindows below,
            // and before the diagnostics and redraw at the end.
            tradingWindows = new List<SessionWindow>();
            strategySubscriptions = new List<StrategySubscription>();
            processedSignalBars = new HashSet<int>();
            processedSignalBarOrder = new Queue<int>();
            skipReasonCounts = new Dictionary<int, int>();
            entryTimesUtc = new List<DateTime>();
            entryBars = new List<int>();
            recentTradeOutcomes = new Queue<bool>();
            barRecords = new Dictionary<int, BarRecord>();
            markers = new List<FootprintMarker>();
            // Guard object for markers and pendingMarkers; ClearAllVisualCaches holds it while
            // clearing both lists.
            markersLock = new object();
            pendingMarkers = new List<FootprintMarker>();

            // Setting defaults, set on the backing fields so no setter side effect runs: both
            // sides on; the floors the setters clamp to; the times of the setters' null
            // fallbacks; display switches on. Filters, sessions, the footprint mode and the time
            // stop (Max Lookahead Bars 0) stay off.
            _licenseKey = "";
            _enableLong = _enableShort = true;
            _riskRewardRatio = 1m;
            _reversalCandlesRequired = _trailingStopTicks = _lotSize = 1;
            _trendCandleTicks = _reversalCandleTicks = _predictiveOrderExpiryBars = 1;
            _healthIntervalSec = _waitingFlatTimeoutSec = _exitSubmittedTimeoutSec = 1;
            _pricePerTick = 0.01m;
            _autoDetectTickValue = true;
            // default(OcoMode) is 0, which names no member.
            _ocoMode = OcoMode.ClientSide;
            _initialCapital = 5000m;
            // Session and VWAP times are "HH:mm" strings. Session 1 and the VWAP session run from
            // 21:30 to 04:00, so they cross midnight.
            _session1Start = "21:30"; _session1End = "04:00";
            _session2Start = "09:30"; _session2End = "16:00";
            _session3Start = "00:00"; _session3End = "08:00";
            _vwapSessionStart = "21:30"; _vwapSessionEnd = "04:00";
            _vwapStdLevel1 = 1m; _vwapStdLevel2 = 2m; _vwapStdLevel3 = 3m;
            _kellyLookbackTrades = 2;
            _kellyMaxRiskPct = 0.1m;
            _maxMartingaleLots = 1;
            _imbalanceRatioPct = 300m;
            _stackedImbalanceLevels = _imbalanceLookbackBars = _absorptionLookbackBars = 1;
            _absorptionEdgePct = 25m;
            _footprintRetryIntervalMs = 50;
            _maxFootprintRetryCount = _footprintRetryRecentBars = 1;
            // A chained assignment: all four switches become true.
            _showTradeLines = showTradeLabels = _showVwap = _showFootprintMarkers = true;
            _showPredictivePendingCards = _showCancelledPredictiveCards = _drawDelayedFootprintMarkers = true;
            _labelColor = Color.White;
            _labelSize = 10;
            _lineLength = 1;
            _tradeLineWidth = 2;
            // Builds tradingWindows from the session strings just assigned, so it has to run after
            // them.
            RebuildSessionWindows();

            // Of these series, only the signal, entry, stop and target ones are added to
            // DataSeries below. The range, trend, anchor and overlay series are created but never
            // registered in this constructor.
            signalLineSeries = new ValueDataSeries("Signal Line");
            rangeHighSeries = new ValueDataSeries("Range High");
            rangeLowSeries = new ValueDataSeries("Range Low");
            rangeMidSeries = new ValueDataSeries("Range Mid");
            trendHighSeries = new ValueDataSeries("Trend High");
            trendLowSeries = new ValueDataSeries("Trend Low");
            trendMidSeries = new ValueDataSeries("Trend Mid");
            hiddenAnchorSeries = new ValueDataSeries("Anchor");
            signalOverlaySeries = new ValueDataSeries("Signal Overlay");
            longSignalSeries = new ValueDataSeries("Long Signal");
            shortSignalSeries = new ValueDataSeries("Short Signal");
            longEntrySeries = new ValueDataSeries("Long Entry");
            shortEntrySeries = new ValueDataSeries("Short Entry");
            longStopSeries = new ValueDataSeries("Long SL");
            longTargetSeries = new ValueDataSeries("Long TP");
            shortStopSeries = new ValueDataSeries("Short SL");
            shortTargetSeries = new ValueDataSeries("Short TP");

            // Registration order fixes each series' position in DataSeries: the VWAP mean and
            // bands first, then sigma, the equity curve, and the signal and trade-level series.
            DataSeries.Add(_vwapSeries);
            DataSeries.Add(_vwap1Series);
            DataSeries.Add(_vwap2Series);
            DataSeries.Add(_vwap3Series);
            DataSeries.Add(_vwapNeg1Series);
            DataSeries.Add(_vwapNeg2Series);
            DataSeries.Add(_vwapNeg3Series);
            DataSeries.Add(_vwapStdSeries);
            DataSeries.Add(_equityCurveSeries);

            DataSeries.Add(longSignalSeries);
            DataSeries.Add(shortSignalSeries);
            DataSeries.Add(longEntrySeries);
            DataSeries.Add(shortEntrySeries);
            DataSeries.Add(longStopSeries);
            DataSeries.Add(longTargetSeries);
            DataSeries.Add(shortStopSeries);
            DataSeries.Add(shortTargetSeries);

            // Draws these series' markers on top of the candles rather than behind them.
            longSignalSeries.DrawAbovePrice  = true;
            shortSignalSeries.DrawAbovePrice = true;
            longEntrySeries.DrawAbovePrice   = true;
            shortEntrySeries.DrawAbovePrice  = true;
            longStopSeries.DrawAbovePrice    = true;
            longTargetSeries.DrawAbovePrice  = true;
            shortStopSeries.DrawAbovePrice   = true;
            shortTargetSeries.DrawAbovePrice = true;
            ApplySeriesStyles();

            EnableCustomDrawing = true;
            // Custom rendering is enabled, and the strategy subscribes to the latest-bar and final
            // drawing layouts.
            SubscribeToDrawingEvents(DrawingLayouts.LatestBar | DrawingLayouts.Final);

            // Logs a start-up snapshot and asks for one immediate redraw. Both run again from
            // OnInitialize.
            RunDiagnostics();
            QueueDelayedRedrawSequence();
        }

        /// <summary>
        /// True only in the Started state; every order-sending method below checks it first.
        /// </summary>
        private bool StateIsRunning() => State == StrategyStates.Started;

        /// <summary>
        /// Flattens the account with one market order for the absolute position, opposite to its
        /// sign. For example, a position of -3 sends a Buy of 3. It does nothing when the strategy
        /// is not running or is already flat. Errors are logged and not rethrown.
        /// </summary>
        private void ExitRealPositionIfNeeded()
        {
            if (!StateIsRunning())
                return;

            if (CurrentPosition == 0)
                return;

            try
            {
                var order = new Order
                {
                    Portfolio = Portfolio,
                    Security = Security,
                    Direction = CurrentPosition > 0 ? OrderDirections.Sell : OrderDirections.Buy,
                    Type = OrderTypes.Market,
                    QuantityToFill = Math.Abs(CurrentPosition)
                };

                OpenOrder(order);

                // The log line reads CurrentPosition again after OpenOrder, so it shows whatever
                // the position is at that point.
                LogStr($"REAL_EXIT | pos={CurrentPosition} | dir={order.Direction} | qty={order.QuantityToFill}");
            }
            catch (Exception ex)
            {
                LogStr("REAL_EXIT_ERROR | " + ex.Message);
            }
        }
        /// <summary>
        /// Reads an integer from the first listed property that exists and is non-null. Numeric
        /// types are cast, so decimal 2.9 gives 2; other types are parsed from their text. Returns
        /// 0 for a null order or when no property qualifies.
        /// </summary>
        private static int TryReadIntProperty(Order order, params string[] propertyNames)
        {
            if (order == null)
                return 0;

            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var property = order.GetType().GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public);

                    if (property == null)
                        continue;

                    var value = property.GetValue(order);

                    if (value == null)
                        continue;

                    if (value is int intValue)
                        return intValue;

                    if (value is long longValue)
                        return (int)longValue;

                    if (value is short shortValue)
                        return shortValue;

                    if (value is byte byteValue)
                        return byteValue;

                    if (value is decimal decimalValue)
                        return (int)decimalValue;

                    if (value is double doubleValue)
                        return (int)doubleValue;

                    if (value is float floatValue)
                        return (int)floatValue;

                    // An unparseable value returns 0 at once; the remaining names are not tried.
                    return int.TryParse(value.ToString(), out var parsed) ? parsed : 0;
                }
                catch
                {
                    // A property that throws on read is treated as absent, and the next name is
                    // tried.
                    continue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the text of the first candidate property that is non-blank, in the listed order
        /// (Id first), or null when none has one.
        /// </summary>
        private static string TryReadNativeOrderId(Order order)
        {
            if (order == null)
                return null;

            var candidates = new[] { "Id", "OrderId", "ExchangeId", "NativeId", "ClientOrderId" };

            foreach (var candidate in candidates)
            {
                try
                {
                    var prop = order.GetType().GetProperty(candidate, BindingFlags.Instance | BindingFlags.Public);

                    if (prop == null)
                        continue;

                    var value = prop.GetValue(order)?.ToString();

                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Besides fixing the size, this submits the order. Callers use it as their send step. The
        /// size is at least 1, so 0 becomes 1.
        /// </summary>
        private void SetOrderQuantity(Order order, int qty)
        {
            order.QuantityToFill = Math.Max(1, qty);
            OpenOrder(order);
        }

        /// <summary>
        /// Pipe-separated order tag: prefix, instance id, role, direction, OCO group and size. For
        /// example "3+4|a1b2c3d4|SL|Long|OCO-NA|Q2".
        /// </summary>
        private string BuildOrderComment(string role, ZenrilioReverse.TradeDirection direction, int qty)
        {
            return $"3+4|{_strategyInstanceId ?? "UNKNOWN"}|{role}|{direction}|{_activeOcoGroupId ?? "OCO-NA"}|Q{Math.Max(1, qty)}";
        }

        /// <summary>
        /// Builds the protective stop as a Stop or StopLimit order, chosen by SlOrderType. Both
        /// types put the trigger in Price, and TryApplyStopReferencePrice then copies it into any
        /// trigger property the Order type has.
        /// </summary>
        private Order BuildOrder(OrderDirections direction, decimal price, int qty)
        {
            Order order;

            if (SlOrderType == ProtectiveStopOrderType.StopLimit)
            {
                order = new Order
                {
                    Portfolio = Portfolio,
                    Security = Security,
                    Direction = direction,
                    Type = OrderTypes.StopLimit,
                    Price = price,           // stop trigger
                    QuantityToFill = qty
                };
            }
            else
            {
                order = new Order
                {
                    Portfolio = Portfolio,
                    Security = Security,
                    Direction = direction,
                    Type = OrderTypes.Stop,
                    Price = price,           // stop trigger
                    QuantityToFill = qty
                };
            }

            TryApplyStopReferencePrice(order, price);
            return order;
        }

        /// <summary>
        /// Writes the price into every listed property that exists, is writable and is of type
        /// decimal or decimal?, not just the first one. Failures are ignored silently.
        /// </summary>
        private static void TryApplyStopReferencePrice(Order order, decimal price)
        {
            var propertyNames = new[]
            {
                "StopPrice",
                "TriggerPrice",
                "ActivationPrice",
                "ConditionPrice"
            };

            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var property = order.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

                    if (property == null)
                        continue;
                    if (!property.CanWrite)
                        continue;

                    // Unwraps Nullable<decimal> so nullable trigger properties are also set.
                    var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    if (targetType != typeof(decimal))
                        continue;

                    property.SetValue(order, price);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Target order: a plain limit at the take-profit price, on the same side as the stop.
        /// </summary>
        private Order BuildLimitOrder(OrderDirections direction, decimal price, int qty)
        {
            return new Order
            {
                Portfolio = Portfolio,
                Security = Security,
                Direction = direction,
                Type = OrderTypes.Limit,
                Price = price,
                QuantityToFill = qty
            };
        }

        /// <summary>
        /// Reads the order's requested size (QuantityToFill first), not the
        /// executed amount. Negative values are raised to 0.
        /// </summary>
        private int GetRequestedQuantity(Order order)
        {
            if (order == null)
                return 0;

            return Math.Max(0, TryReadIntProperty(order, "QuantityToFill", "Quantity", "Volume", "Lots"));
        }

        /// <summary>
        /// True when not running, so ReconcileFillsAndProtection does nothing. When flat, it is
        /// true only if no protective order is still referenced. Otherwise, each referenced order's
        /// requested size must equal the position; a missing order counts as fine. For example,
        /// position 2 with a stop of size 1 is unhealthy.
        /// </summary>
        private bool ProtectionIsHealthy()
        {
            if (!StateIsRunning())
                return true;

            // The real position the protective orders must cover.
            var expected = (int)Math.Abs(CurrentPosition);

            if (expected <= 0)
                return _slOrder == null && _tpOrder == null;

            var slQty = GetRequestedQuantity(_slOrder);
            var tpQty = GetRequestedQuantity(_tpOrder);

            var slOk = _slOrder == null || slQty == expected;
            var tpOk = _tpOrder == null || tpQty == expected;

            return slOk && tpOk;
        }

        /// <summary>
        /// Cancels both protective orders and ignores cancel errors. The references and ids are
        /// cleared either way. Resetting ExitOrderSubmitted lets SubmitProtectionOrders send again.
        /// </summary>
        private void ClearProtectiveOrderReferences()
        {
            try
            {
                if (_slOrder != null)
                    CancelOrder(_slOrder);
            }
            catch
            {
            }

            try
            {
                if (_tpOrder != null)
                    CancelOrder(_tpOrder);
            }
            catch
            {
            }

            _slOrder = null;
            _tpOrder = null;
            _slNativeOrderId = null;
            _tpNativeOrderId = null;

            if (activeTrade != null)
                activeTrade.ExitOrderSubmitted = false;
        }

        /// <summary>
        /// Sends the stop and, for the Limit target type, the limit target, both sized to the
        /// filled lots. If a stop reference or the submitted flag already exists, it only sets
        /// state Protected. The state goes Protected, then Open, within this call. A throw leaves
        /// already-sent orders in place and marks the trade as an error.
        /// </summary>
        private void SubmitProtectionOrders(string reason)
        {
            if (!StateIsRunning() || activeTrade == null)
                return;

            if (_slOrder != null || activeTrade.ExitOrderSubmitted)
            {
                SetState(ZenrilioReverse.TradeState.Protected, "protection already present");
                return;
            }

            var side = activeTrade.Direction == ZenrilioReverse.TradeDirection.Long
                ? OrderDirections.Sell
                : OrderDirections.Buy;

            // Uses the filled lots when known, otherwise the planned lots, with a minimum of 1.
            // For example, filled 0 and planned 3 gives 3.
            var qty = Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots);

            try
            {
                SetState(ZenrilioReverse.TradeState.Protected, "submitting protection");

                var sl = BuildOrder(side, activeTrade.StopLoss, qty);
                sl.Comment = BuildOrderComment("SL", activeTrade.Direction, qty);

                SetOrderQuantity(sl, qty);
                _slOrder = sl;
                _slNativeOrderId = TryReadNativeOrderId(sl);

                if (TpOrderType == ProtectiveTargetOrderType.Limit)
                {
                    var tp = BuildLimitOrder(side, activeTrade.TakeProfit, qty);
                    tp.Comment = BuildOrderComment("TP", activeTrade.Direction, qty);

                    SetOrderQuantity(tp, qty);
                    _tpOrder = tp;
                    _tpNativeOrderId = TryReadNativeOrderId(tp);
                }

                activeTrade.ExitOrderSubmitted = true;
                _awaitingProtectionReconcile = true;

                SetState(ZenrilioReverse.TradeState.Open, "protection submitted");
                LogStr($"PROTECTION_SUBMITTED | {reason} | {_strategyInstanceId} | qty={qty}");
            }
            catch (Exception ex)
            {
                LogError("Protection order failed: " + ex.Message);
                // A negative CurrentBar is logged as bar 0.
                MarkTradeError(CurrentBar > 0 ? CurrentBar : 0, activeTrade.EntryPrice, TerminalTradeState.Error, "ProtectionFailed");
            }
        }

        /// <summary>
        /// Re-sizes protection to the real position when ProtectionIsHealthy fails. If the account
        /// is flat, it sets StopLossHit and the reconcile flag and leaves the order references
        /// alone. Otherwise, for example with position 3 and a stop for 2, it cancels both orders
        /// and resubmits them for 3.
        /// </summary>
        private void ReconcileFillsAndProtection(string reason)
        {
            if (!StateIsRunning() || activeTrade == null)
                return;

            if (ProtectionIsHealthy())
                return;

            var actual = (int)Math.Abs(CurrentPosition);

            if (actual <= 0)
            {
                SetState(ZenrilioReverse.TradeState.StopLossHit, "no actual lots during reconcile");
                _awaitingProtectionReconcile = true;
                return;
            }

            activeTrade.ActualFilledLots = actual;
            // Must run before SubmitProtectionOrders, which skips submission while _slOrder is set
            // or ExitOrderSubmitted is true.
            ClearProtectiveOrderReferences();
            SubmitProtectionOrders(reason);
        }

        /// <summary>
        /// Replaces the stop order with one at the entry price for the same size, tagged BE-SL. The
        /// target order is not touched.
        /// </summary>
        private void MoveStopToBreakEven()
        {
            if (activeTrade == null || !StateIsRunning())
                return;

            var qty = Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots);
            var side = activeTrade.Direction == ZenrilioReverse.TradeDirection.Long ? OrderDirections.Sell : OrderDirections.Buy;

            try
            {
                if (_slOrder != null)
                    CancelOrder(_slOrder);
            }
            catch
            {
            }

            // The replacement is sent even if the cancel above threw. activeTrade.StopLoss is
            // not updated here.
            var be = BuildOrder(side, activeTrade.EntryPrice, qty);
            be.Comment = BuildOrderComment("BE-SL", activeTrade.Direction, qty);

            SetOrderQuantity(be, qty);
            _slOrder = be;
            _slNativeOrderId = TryReadNativeOrderId(be);
        }

        /// <summary>
        /// Same replacement as MoveStopToBreakEven, but at the given price and tagged TR-SL.
        /// activeTrade.StopLoss is not changed here either, and a failed cancel does not stop the
        /// new order.
        /// </summary>
        private void MoveStopToPrice(decimal stopPrice)
        {
            if (activeTrade == null || !StateIsRunning())
                return;

            var qty = Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots);
            var side = activeTrade.Direction == ZenrilioReverse.TradeDirection.Long ? OrderDirections.Sell : OrderDirections.Buy;

            try
            {
                if (_slOrder != null)
                    CancelOrder(_slOrder);
            }
            catch
            {
            }

            var trailingOrder = BuildOrder(side, stopPrice, qty);
            trailingOrder.Comment = BuildOrderComment("TR-SL", activeTrade.Direction, qty);

            SetOrderQuantity(trailingOrder, qty);
            _slOrder = trailingOrder;
            _slNativeOrderId = TryReadNativeOrderId(trailingOrder);
        }

        /// <summary>
        /// Logs whether a position is open and, if so, tries to close it. Any exception is
        /// swallowed, and the finally block always clears the drawing caches and runs the base
        /// stop.
        /// </summary>
        protected override void OnStopping()
        {
            try
            {
                if (CurrentPosition != 0)
                {
                    LogStr($"STOPPING | open position detected pos={CurrentPosition} — sending real close");
                    ExitRealPositionIfNeeded();
                }
                else
                {
                    LogStr("STOPPING | flat — no action needed");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ClearAllVisualCaches();
                base.OnStopping();
            }
        }


        /// <summary>
        /// Probes ChartInfo and TimeFrame once to detect range/renko charts and the bar period.
        /// Silent on subsequent calls.
        /// </summary>
        private void EnsureChartMeta()
        {
            // After a successful run, or after a failure, later calls return at once. With
            // ChartInfo null it returns before setting the flag, so the next call probes again.
            if (_chartMetaResolved)
                return;

            try
            {
                var ci = ChartInfo;
                if (ci == null)
                    return;

                var tf = ci.TimeFrame;
                var tfStr = tf == null ? "(null)" : tf.ToString();

                var diag = new System.Text.StringBuilder();
                diag.AppendLine("[3+4] ── ChartInfo Dump ──");
                diag.AppendLine($"  TimeFrame.ToString()   = '{tfStr}'");
                diag.AppendLine($"  TimeFrame.GetType()    = '{tf?.GetType().FullName ?? "null"}'");

                // Dump every public property on TimeFrame
                if (tf != null)
                {
                    foreach (var p in tf.GetType()
                        .GetProperties(System.Reflection.BindingFlags.Instance |
                                       System.Reflection.BindingFlags.Public))
                    {
                        try { diag.AppendLine($"  tf.{p.Name} = '{p.GetValue(tf)}'"); }
                        catch { diag.AppendLine($"  tf.{p.Name} = [error]"); }
                    }
                }

                // Also dump every public property on ChartInfo itself
                foreach (var p in ci.GetType()
                    .GetProperties(System.Reflection.BindingFlags.Instance |
                                   System.Reflection.BindingFlags.Public))
                {
                    if (p.Name == "TimeFrame") continue;  // already dumped above
                    try { diag.AppendLine($"  ci.{p.Name} = '{p.GetValue(ci)}'"); }
                    catch { diag.AppendLine($"  ci.{p.Name} = [error]"); }
                }

                // Score: RANGE / RENKO / RNG keyword match
                var up = tfStr.ToUpperInvariant();
                // A chart counts as range-type when the TimeFrame text contains RANGE, RENKO or
                // RNG in any letter case.
                _chartIsRangeBars = up.Contains("RANGE") || up.Contains("RENKO") || up.Contains("RNG");
                _chartPeriod = 0;

                // Try to extract the numeric prefix (e.g., "200" from "200 RANGE")
                var m = Regex.Match(up, @"(\d+)\s*(RANGE|RENKO|RNG)");
                // Takes the digits directly before the keyword, so "125 RANGE" gives a period of
                // 125; without such a match the period stays 0.
                if (m.Success && int.TryParse(m.Groups[1].Value, out var parsedPeriod))
                    _chartPeriod = parsedPeriod;

                // Secondary heuristic: inspect every TimeFrame property for the same keywords
                if (tf != null)
                {
                    foreach (var p in tf.GetType().GetProperties(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public))
                    {
                        try
                        {
                            var val = p.GetValue(tf)?.ToString() ?? "";
                            var vu = val.ToUpperInvariant();
                            if (vu.Contains("RANGE") || vu.Contains("RENKO") || vu.Contains("RNG"))
                                _chartIsRangeBars = true;

                            // If any numeric property has a value that looks like a bar
                            // size (e.g., 125, 200, 400), use it as _chartPeriod
                            // unless we already captured one from the string parse.
                            if (_chartPeriod <= 0)
                            {
                                // The period comes from the first Value-, Period- or Range-named
                                // property whose text parses as an integer greater than 0. This is
                                // checked even when the chart is not range-type.
                                if (p.Name.Contains("Value", StringComparison.OrdinalIgnoreCase) ||
                                    p.Name.Contains("Period", StringComparison.OrdinalIgnoreCase) ||
                                    p.Name.Contains("Range",  StringComparison.OrdinalIgnoreCase))
                                {
                                    if (int.TryParse(val, out int fromProp))
                                        _chartPeriod = fromProp;
                                }
                            }
                        }
                        catch { }
                    }
                }

                LogStr(diag.ToString());
                // Set only after the dump is logged. The catch below also sets it, so a failed
                // probe is not repeated.
                _chartMetaResolved = true;
            }
            catch (Exception)
            {
                // If the whole probe blows up, keep defaults
                _chartIsRangeBars = false;
                _chartPeriod      = 0;
                _chartMetaResolved = true;
            }
        }
        /// <summary>
        /// This checks elapsed bars since entry. It is true once MaxLookaheadBars
        /// bars have passed, for example entry 100 with MaxLookaheadBars 5 gives true from bar 105. It
        /// is false when there is no trade.
        /// </summary>
        private bool MaxLookaheadBarsElapsed(int barIndex)
        {
            if (activeTrade == null)
                return false;

            return barIndex > activeTrade.EntryBar + (MaxLookaheadBars - 1);
        }
        /// <summary>
        /// Same result as MaxLookaheadBarsElapsed, so it is false whenever there is no active
        /// trade.
        /// </summary>
        private bool IsEntryContextWarmedUp(int barIndex)
        {
            return MaxLookaheadBarsElapsed(barIndex);
        }
        /// <summary>
        /// Start-up order: base init, diagnostics, dashed trade-level lines, chart-type probe,
        /// position log and optional past icons, then the license check. An invalid license
        /// disables the strategy and clears caches before any settings are applied or values
        /// recalculated.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            RunDiagnostics();

            foreach (var ls in new[]
            {
                longEntrySeries, shortEntrySeries,
                longStopSeries, shortStopSeries,
                longTargetSeries, shortTargetSeries
            })
                ls.LineDashStyle = OFT.Rendering.Settings.LineDashStyle.Dash;

            TryLoadAtsCapabilityCallback();
            ResetCachedChartGeometry();
            LoadPosition();

            if (MarkPastLabelsWithMarkerIcon)
                LoadPastSignalIcons();

            // LICENSE CHECK
            license = LicenseValidator.Validate(LicenseKey);
            LogStr($"[License] {license.Message}");
            // The warning appears only for a valid license with 7 or fewer days left; 8 days gives
            // none.
            if (license.IsValid && license.DaysLeft <= 7)
                LogStr($"[License] ⚠️ Expires in {license.DaysLeft} day(s) - please renew soon!");
            if (!license.IsValid)
            {
                DisableStrategyInternal();
                ClearAllVisualCaches();
                return;
            }

            RestorePersistedWeeklyOverlaySettings();
            
            // Applies session windows, tick value and panel layout, then recalculates all values.
            UpdatePropertyDrivenValues(recalculateStrategy: true);
            QueueDelayedRedrawSequence();
        }

        // Start-up steps. Nothing is persisted by this strategy, so the load/restore steps only
        // record what they found.
        private void RunDiagnostics()
        {
            // Runs from both the constructor and OnInitialize, so each instance logs two start-up
            // lines.
            LogStr($"STARTUP | instance={_strategyInstanceId} | state={State} | licensed={IsLicenseActive} | series={DataSeries.Count}");
        }

        /// <summary>
        /// Despite its name, it redraws immediately once and queues nothing.
        /// </summary>
        private void QueueDelayedRedrawSequence()
        {
            RedrawChart();
        }

        private void TryLoadAtsCapabilityCallback()
        {
            // No platform capability callback is used: chart geometry is read by reflection where
            // it is needed (GetTickSize, the visible-bar helpers).
        }

        /// <summary>
        /// Forgets the detected chart type (range/renko and bar period) and probes it again.
        /// </summary>
        private void ResetCachedChartGeometry()
        {
            // Clears the cached result and probes again at once. If ChartInfo is not yet
            // available, the probe stays unresolved and a later EnsureChartMeta call retries it.
            _chartMetaResolved = false;
            _chartIsRangeBars = false;
            _chartPeriod = 0;
            EnsureChartMeta();
        }

        /// <summary>
        /// Records the broker position found at start-up. It is not adopted as a trade: only
        /// positions opened by this instance are managed.
        /// </summary>
        private void LoadPosition()
        {
            LogStr($"POSITION | startup pos={CurrentPosition}");
        }

        private void LoadPastSignalIcons()
        {
            // Past signal icons are not stored; the history pass redraws the signal series.
            LogStr("PAST_SIGNALS | rebuilt by the history calculation");
        }

        private void RestorePersistedWeeklyOverlaySettings()
        {
            // There is no weekly overlay and nothing persisted to restore.
        }

        /// <summary>
        /// Applies the values that the property setters derive (session windows, tick value, panel
        /// and series visibility), then optionally recalculates.
        /// </summary>
        private void UpdatePropertyDrivenValues(bool recalculateStrategy)
        {
            // The session windows and tick value are applied before the panel layout, and the
            // optional recalculation comes last so it uses both.
            RebuildSessionWindows();
            ApplyResolvedPricePerTick();
            ApplyPanelLayout();
            if (recalculateStrategy)
                RecalculateValues();
        }

        /// <summary>
        /// Drops cached drawing inputs (footprint levels and markers) so nothing stale is drawn
        /// after a stop or while unlicensed.
        /// </summary>
        private void ClearAllVisualCaches()
        {
            // The footprint cache is reset outside the lock. Both marker lists are cleared
            // together under markersLock.
            ResetFootprintCache();
            lock (markersLock)
            {
                markers.Clear();
                pendingMarkers.Clear();
            }
        }
        

        
        /// <summary>
        /// Repeating the current state does nothing: no log, no timestamp and no card refresh. A
        /// real change records the UTC time, logs the reason and updates the live card's status.
        /// </summary>
        private void SetState(ZenrilioReverse.TradeState state, string reason = "")
        {
            if (_tradeState == state)
                return;

            _tradeState = state;
            _lastStateChangedUtc = DateTime.UtcNow;

            LogStr($"STATE | {state} | {reason}");
            RefreshCurrentTradeStatus();
        }

        /// <summary>
        /// Marks the live trade as failed: state Error, the reason on its card and in the log.
        /// The trade and any order already placed are left as they are.
        /// </summary>
        private void MarkTradeError(int bar, decimal price, TerminalTradeState terminalState, string reason)
        {
            // SetState runs first, so the card status becomes Error through
            // RefreshCurrentTradeStatus before the error text is added. terminalState is only
            // written to the log.
            SetState(TradeState.Error, reason);
            var annotation = FindActiveTradeAnnotation();
            if (annotation != null)
                annotation.ErrorText = reason;
            LogStr($"TRADE_ERROR | {terminalState} | {reason} | bar={bar} | price={price}");
        }

        /// <summary>
        /// Copies the trade state onto the live card. Take-profit, stop-loss and time-stop hits all
        /// show as Closing. Any state not listed keeps the card's current status.
        /// </summary>
        private void RefreshCurrentTradeStatus()
        {
            if (activeTrade == null)
                return;
            var annotation = FindActiveTradeAnnotation();
            if (annotation == null)
                return;

            AnnotationStatus mappedStatus;

            switch (_tradeState)
            {
                case ZenrilioReverse.TradeState.Signal:
                    mappedStatus = AnnotationStatus.Signal;
                    break;
                case ZenrilioReverse.TradeState.EntrySubmitted:
                    mappedStatus = AnnotationStatus.EntrySubmitted;
                    break;
                case ZenrilioReverse.TradeState.EntryFilled:
                    mappedStatus = AnnotationStatus.EntryFilled;
                    break;
                case ZenrilioReverse.TradeState.Protected:
                    mappedStatus = AnnotationStatus.Protected;
                    break;
                case ZenrilioReverse.TradeState.Open:
                    mappedStatus = AnnotationStatus.Open;
                    break;
                case ZenrilioReverse.TradeState.TakeProfitHit:
                    mappedStatus = AnnotationStatus.Closing;
                    break;
                case ZenrilioReverse.TradeState.StopLossHit:
                    mappedStatus = AnnotationStatus.Closing;
                    break;
                case ZenrilioReverse.TradeState.TimeStopHit:
                    mappedStatus = AnnotationStatus.Closing;
                    break;
                case ZenrilioReverse.TradeState.Cancelled:
                    mappedStatus = AnnotationStatus.Cancelled;
                    break;
                case ZenrilioReverse.TradeState.Error:
                    mappedStatus = AnnotationStatus.Error;
                    break;
                default:
                    mappedStatus = annotation.Status;
                    break;
            }

            annotation.Status = mappedStatus;
        }

        /// <summary>
        /// Looks up the card by the instance id first and accepts it only if it is still open.
        /// Otherwise it scans live cards newest first for an open one with the trade's entry bar,
        /// so of two open cards on the same bar the later one wins.
        /// </summary>
        private TradeAnnotation FindActiveTradeAnnotation()
        {
            if (activeTrade == null)
                return null;

            if (!string.IsNullOrWhiteSpace(_strategyInstanceId))
            {
                var annotation = FindTradeAnnotation(_strategyInstanceId);
                if (annotation != null && !annotation.IsClosed)
                    return annotation;
            }

            for (var i = liveTradeAnnotations.Count - 1; i >= 0; i--)
            {
                var candidate = liveTradeAnnotations[i];
                if (candidate.EntryBar == activeTrade.EntryBar && !candidate.IsClosed)
                    return candidate;
            }

            return null;
        }
            
        /// <summary>
        /// Card class for the live trade. Trailing beats everything else. ProtectedNoRisk requires
        /// break-even to be applied and the stop to be within half a tick of entry. For example,
        /// with tick 0.25 and entry 100.00, a stop at 100.10 qualifies and 100.25 gives Open.
        /// </summary>
        private ZenrilioReverse.TerminalTradeState ClassifyTradeForCompactViz()
        {
        	if (activeTrade == null)
            	return ZenrilioReverse.TerminalTradeState.Open;
        
        	if (activeTrade.TrailingActivated)
            	return ZenrilioReverse.TerminalTradeState.TrailingActive;
        
        	if (!activeTrade.BreakEvenApplied)
            	return ZenrilioReverse.TerminalTradeState.Open;
        
        	var tick = GetTickSize();
        	// If the tick size is unknown or not positive, a fixed tolerance of 0.0001 is used
        	// instead.
        	var tolerance = tick > 0m ? tick / 2m : 0.0001m;
        	if (Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= tolerance)
            	return ZenrilioReverse.TerminalTradeState.ProtectedNoRisk;
        
        	return ZenrilioReverse.TerminalTradeState.Open;
        }
    }
}
