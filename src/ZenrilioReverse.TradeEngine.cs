/*
 * Runs the per-bar engine of a chart strategy that holds at most one trade (activeTrade) at a
 * time, either simulated or mirrored by live orders. OnCalculate clears per-run caches and ledger
 * totals at bar 0, runs the daily, band, predictive-fill and loss-limit updates on every bar, and
 * then takes one of two paths. If a trade is open, it updates excursion, break-even and exits
 * through ProcessTradeBounds. If the engine is flat, in session, not halted and not waiting on a
 * fill, it looks for a new entry. Every exit path ends in CloseTradeLedger, which books ticks and
 * dollars into realizedPnL, feeds the loss limit, streak, martingale, drawdown, milestone and
 * outcome counters, closes the annotation and sets activeTrade to null.
 */
using ATAS.Strategies.Chart;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        // Engine and virtual-trade state.
        private EngineState engineState = EngineState.Idle;
        /// <summary>
        /// Set once booked losses, or booked plus open losses, reach _dailyMaxLoss. While set,
        /// OnCalculate opens no new trades and every exit path moves the engine to Halted instead
        /// of Idle.
        /// </summary>
        private bool simHalted;
        /// <summary>
        /// Sum of realized losses only, kept as a positive amount. Winning trades never reduce it,
        /// so a loss limit of 500 is reached by losses of 300 and 250 even with a 400 win between
        /// them.
        /// </summary>
        private decimal dailyLossTotal;
        /// <summary>
        /// While true, OnCalculate skips new-entry evaluation unless the pending predictive setup
        /// has already submitted its live order. Every entry and close path in this file sets it
        /// back to false.
        /// </summary>
        private bool waitLiveFillConfirm;
        /// <summary>
        /// Counts entries and numbers them. The next trade's id and TradeNo both use the
        /// incremented value. The bar-0 reset leaves it alone, so numbering carries on across
        /// recalculations.
        /// </summary>
        private int tradeCounter;
        private string activeTradeId;
        /// <summary>
        /// Holds the reason the last entry got zero lots. It is cleared again as soon as sizing
        /// succeeds.
        /// </summary>
        private string lastSizingMessage = "";
        private string liveCheckStatus = "Not checked";
        private string lastAlertText = "";
        /// <summary>
        /// Reset to DateTime.MinValue on every CloseVirtualTrade and ForceExit exit.
        /// </summary>
        private DateTime lastProtectionCheckTime = DateTime.MinValue;
        /// <summary>
        /// Zeroed each time an entry passes the stop-distance checks in OpenVirtualTrade, before
        /// sizing.
        /// </summary>
        private int entryRetryCount;
        // When set, a live stop or target hit leaves the trade open for the broker's fill to close.
        private bool brokerOwnsExits;

        // Exit statistics.
        private int otherExitCount;
        /// <summary>
        /// Counts bars where stop and target were both touched. It counts under every same-bar
        /// policy, including the one that leaves the trade open.
        /// </summary>
        private int ambiguousBarCount;
        private int totalContractsTraded;
        private int maxLotsUsed;
        /// <summary>
        /// Fill-based gross dollars of live trades, before commission. Simulated trades never add
        /// to it.
        /// </summary>
        private decimal actualGrossPnl;
        /// <summary>
        /// Running sum of fill-based P/L minus model P/L per live trade. For example, a model
        /// result of 100 against a fill result of 87.50 adds -12.50.
        /// </summary>
        private decimal slippagePnl;
        private decimal totalCommission;
        /// <summary>
        /// Per-lot tick results summed over all exits. Divided by exitCount, it gives the average
        /// ticks per trade.
        /// </summary>
        private long sumExitTicks;
        private int exitCount;
        private decimal sumNetActualPnl;
        private int netActualPnlCount;
        /// <summary>
        /// Exits on the entry bar and exits on a later bar are summed separately, so the two groups
        /// can be averaged on their own.
        /// </summary>
        private long sameBarExitTicks;
        private int sameBarExitCount;
        private long laterBarExitTicks;
        private int laterBarExitCount;
        /// <summary>
        /// High-water excursions and giveback of each closed trade are summed here.
        /// excursionSampleCount is the divisor for their averages.
        /// </summary>
        private long sumMfeTicks;
        private long sumMaeTicks;
        private long sumGivebackTicks;
        private int excursionSampleCount;
        private int maxWinStreak;
        private int maxLossStreak;
        /// <summary>
        /// Length of the losing streak that the last non-stop exit ended. UpdateDrawdownRecovery
        /// uses it to file a recovery under its streak length.
        /// </summary>
        private int endedLossStreak;
        /// <summary>
        /// Dollars lost on stop-loss exits since the last win. It is only kept in martingale sizing
        /// mode.
        /// </summary>
        private decimal martingaleLossPool;
        /// <summary>
        /// Equity before the first loss of the current losing run. Together with drawdownDepth it
        /// gives the percentage drawdown when the run ends.
        /// </summary>
        private decimal drawdownPeakEquity;
        private decimal drawdownDepth;
        private decimal maxDrawdownPercent;

        // Per-run caches, dropped at bar 0 of every full pass.
        private readonly HashSet<int> signalBarCache = new HashSet<int>();
        private readonly HashSet<int> entryBarCache = new HashSet<int>();
        private readonly List<int> entryMarkers = new List<int>();
        private readonly List<int> exitMarkers = new List<int>();
        private readonly List<(int EntryBar, int ExitBar)> tradeSegments = new List<(int EntryBar, int ExitBar)>();

        // 15-minute base window polled at the top of OnCalculate (see update15mState).
        private bool needsMultiframeRecalc;
        private bool base15mValid = true;
        private int baseCandleCount;
        private int baseWindowStartBar = -1;

        /// <summary>
        /// Gets one call per bar in history and repeated calls for the last bar as ticks arrive.
        /// The order of steps matters. First come the resets at bar 0, then the per-bar updates on
        /// every bar, then trade management, which returns early, and only then new-entry checks.
        /// The finally block still writes the equity value on any return made inside the try.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            // This return sits before the try, so an inactive license also skips the equity-curve
            // write in the finally block.
            if (!IsLicenseActive) return;

            // Every early return below still runs the finally block, so the equity series gets a
            // value for each calculated bar.
            try
            {
                // The first call on the last bar (bar == CurrentBar) ends the history pass; a bar
                // past the history bars is realtime.
                if (!historyLoadCompleted && bar == CurrentBar)
                {
                    // For example, if history ends with CurrentBar at 499, historyBarCount becomes
                    // 500 and any call for bar 500 or later marks realtime.
                    historyLoadCompleted = true;
                    historyBarCount = CurrentBar + 1;
                }
                else if (historyLoadCompleted && bar >= historyBarCount)
                    liveBarsStarted = true;

                // A full recalculation restarts at bar 0. The ledger, statistics and order
                // references are cleared so results are not counted twice and old orders are not
                // tracked.
                if (bar == 0)
                {
                    signalBarCache.Clear();
                    entryBarCache.Clear();
                    entryMarkers.Clear();
                    exitMarkers.Clear();
                    tradeSegments.Clear();
                    baseCandleCount = 0;
                    baseWindowStartBar = -1;
                    _lastProcessedSetupBar = -1;
                    _isFirstCalculation = true;
                    liveCheckStatus = "Not checked";
                    // Protective and entry order references from the previous pass are dropped and
                    // not cancelled, so reconciliation starts with no orders known.
                    _slOrder = null;
                    _tpOrder = null;
                    entryOrder = null;
                    exitOrder = null;
                    // The ledger totals this file books start again from zero as well.
                    realizedPnL = martingaleLossPool = actualGrossPnl = slippagePnl = totalCommission = sumNetActualPnl = drawdownPeakEquity = drawdownDepth = maxDrawdownPercent = 0m;
                    losses = breakevens = otherExitCount = ambiguousBarCount = totalContractsTraded = maxLotsUsed = exitCount = netActualPnlCount = sameBarExitCount = laterBarExitCount = excursionSampleCount = currentLossStreak = endedLossStreak = 0;
                    sumExitTicks = sameBarExitTicks = laterBarExitTicks = sumMfeTicks = sumMaeTicks = sumGivebackTicks = 0L;
                    waitLiveFillConfirm = false;
                    engineState = EngineState.Idle;
                }

                // Gap flags are refreshed only for the last two bars, where a gap can still
                // change.
                if (needsMultiframeRecalc && IsValidBar(bar) && update15mState(bar))
                {
                    updateConfirmedCprLines(bar);
                    if (bar >= Math.Max(0, CurrentBar - 1))
                        updateGapFlags(bar);
                }

                // Catch-up.
                if (bar == base.CurrentBar)
                    updateConfirmedCprLines();

                if (!base15mValid)
                    evaluateNoTradeBase();

                // These updates run for every bar, the first four included, before the bar-4
                // cutoff below.
                refreshWickStatsCache();
                updateLiveSessionAnchor(false);
                UpdateDailyReset(bar);
                UpdateDeviationBands(bar);
                TryFillPredictiveVirtualOrder(bar);
                // This runs after TryFillPredictiveVirtualOrder, so a trade that call opens is
                // already counted in the unrealized part of the loss check on the same bar.
                CheckDailyLossIncludingUnrealized(bar);

                // Bars 0 to 3 get only the updates above. Session handling, trade management and
                // entries start at bar 4.
                if (bar < 4) return;

                // This runs before trade management, so a trade still open outside session hours
                // is closed at this bar's close before ProcessTradeBounds checks stop or target.
                EnforceVirtualSessionLifecycle(bar);

                // Active trade lifecycle takes priority over new entry decisions on the same-bar boundary.
                if (activeTrade != null && IsPrimaryTradeStateBar(bar))
                {
                    UpdateTradeRuntime(bar);
                    // Break-even only runs when no trailing mode is moving the stop, so the two
                    // never fight over the same stop price.
                    if (!(_exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail))
                        ApplyBreakEven(bar);
                    if (IsLiveExecution())
                        ReconcileFillsAndProtection("on-calculate");

                    ProcessTradeBounds(bar);
                    // ProcessTradeBounds books and clears the trade without changing engine state,
                    // so the state is updated here once the trade is gone.
                    if (activeTrade == null)
                        SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, "trade closed");
                    return; // lifecycle handled; skip new-entry evaluation below.
                }

                if (activeTrade != null && _maxLookaheadBars > 0 && bar - activeTrade.EntryBar > _maxLookaheadBars)
                {
                    CloseVirtualTrade(bar, activeTrade.EntryPrice, ExitReason.ForcedExit, "Timeout");
                    return;
                }

                // A pending predictive setup is evaluated before the flat checks. If it opens a
                // trade, the next check returns without a second entry.
                if (_pendingPredictive != null)
                {
                    EvaluatePredictiveOpenTrade(bar, _pendingPredictive);
                }

                if (activeTrade != null)
                    return;

                if (simHalted) return;

                // The fill-wait gate is skipped when the pending setup has already sent its live
                // order, so that order's fill can still be followed.
                bool liveOrderSubmitted = _pendingPredictive != null && _pendingPredictive.LiveOrderSubmitted;
                if (waitLiveFillConfirm && !liveOrderSubmitted)
                    return;

                ProcessFootprintRetries();

                // Only closed bars can create entries. The forming last bar (bar == CurrentBar)
                // returns here on every tick.
                if (bar >= base.CurrentBar)
                    return;

                IndicatorCandle candle = GetCandle(bar);

                if (!IsWithinSessionTime(candle.Time))
                    return;

                // Example: with _maxPositionLots = 1 and one lot open, entries are blocked. A
                // value of 0 disables the cap.
                if (_maxPositionLots > 0 && GetOpenPositionLots() >= _maxPositionLots)
                    return;

                // Bars already marked processed are skipped, so a bar calculated again does not
                // detect the same setup twice.
                if (UseLivePredictiveModel() && _pendingPredictive == null && !IsBarProcessed(bar) && bar >= 3)
                    TryDetectLivePredictiveSetup(bar);

                if (UsesCarriedPredictiveArtifacts())
                    TryOpenStraightPredictiveSignal(bar);
            }
            finally
            {
                // Equity tail and floating stats redraw live on every pass, BarsRequired or not.
                _equityCurveSeries[bar] = _initialCapital + realizedPnL;
                if (bar > equityCurveLastBar)
                    equityCurveLastBar = bar;
                // The floating window is redrawn only on the last two bars, which keeps the
                // history pass from redrawing it on every bar.
                if (statsWindowMode == StatsWindowMode.Floating && statsWindow != null && bar >= base.CurrentBar - 1)
                    UpdateEquityCurveWindow();
            }
        }

        // =================================================================================
        // HELPERS
        // =================================================================================

        // The 15-minute / CPR / gap hooks polled at the top of OnCalculate. This strategy keeps no
        // 15-minute base, CPR lines, gap flags or wick statistics, so no multiframe recalculation
        // is ever requested, the base always counts as valid and the hooks have nothing to update.
        private bool update15mState(int bar) => false;
        /// <summary>
        /// These hooks have empty bodies. Calling them has no effect, and the optional bar argument
        /// of -1 is never read.
        /// </summary>
        private void updateConfirmedCprLines(int bar = -1) { }
        private void updateGapFlags(int bar) { }
        private void evaluateNoTradeBase() { }
        private void refreshWickStatsCache() { }
        private void updateLiveSessionAnchor(bool force) { }

        // Builds the equity curve from closed model trades, ending at the current equity.
        private List<EquityPoint> BuildEquityCurvePoints()
        {
            try
            {
                List<EquityPoint> points = new List<EquityPoint>();
                List<TradeAnnotation> snapshot;
                // The list is copied under markersLock, the lock OpenVirtualTrade holds when it
                // adds model annotations, so the filtering below reads a stable copy.
                lock (markersLock) snapshot = modelTradeAnnotations.ToList();
                List<TradeAnnotation> ordered = snapshot.Where(t => t.Status == AnnotationStatus.Closed).OrderBy(t => t.TradeNo).ToList();

                double equity = (double)_initialCapital;
                int tradeIndex = 0;

                points.Add(new EquityPoint { Equity = equity, TradeIndex = 0 });

                if (ordered.Count == 0)
                {
                    double currentEquity = (double)(_initialCapital + realizedPnL);
                    if (Math.Abs(currentEquity - equity) > 0.01)
                        points.Add(new EquityPoint { Equity = currentEquity, TradeIndex = 0 });
                    return points;
                }

                foreach (TradeAnnotation trade in ordered)
                {
                    equity += (double)trade.DollarProfit.GetValueOrDefault();
                    tradeIndex++;
                    // A trade without an exit bar is plotted at its entry bar.
                    points.Add(new EquityPoint { Equity = equity, TradeIndex = tradeIndex, BarIndex = trade.ExitBar ?? trade.EntryBar });
                }

                points[points.Count - 1] = new EquityPoint { Equity = (double)(_initialCapital + realizedPnL), TradeIndex = tradeIndex, BarIndex = points[points.Count - 1].BarIndex };
                return points;
            }
            catch (Exception) { return new List<EquityPoint>(); }
        }

        // Converts a bar count to a human-readable age label.
        // Minutes-per-bar is read from the chart time frame's Periodicity/Period, 1 minute otherwise.
        private string BarsAgoLabel(int barsDiff)
        {
            try
            {
                int minutesPerBar = 1;
                string timeFrame = base.ChartInfo?.TimeFrame;
                if (timeFrame != null)
                {
                    // Period is accepted as int, short or byte. Any other type, or no value,
                    // counts as 1.
                    Type timeFrameType = timeFrame.GetType();
                    PropertyInfo periodicityProperty = timeFrameType.GetProperty("Periodicity");
                    PropertyInfo periodProperty = timeFrameType.GetProperty("Period");
                    if (periodicityProperty != null && periodProperty != null)
                    {
                        object periodicity = periodicityProperty.GetValue(timeFrame);
                        object periodValue = periodProperty.GetValue(timeFrame);
                        int period = periodValue is int intPeriod ? intPeriod
                                   : periodValue is short shortPeriod ? shortPeriod
                                   : periodValue is byte bytePeriod ? bytePeriod
                                   : 1;
                        string unit = periodicity?.ToString() ?? "";

                        if (unit.Contains("Minute", StringComparison.OrdinalIgnoreCase))
                            minutesPerBar = Math.Max(1, period);
                        else if (unit.Contains("Hour", StringComparison.OrdinalIgnoreCase))
                            minutesPerBar = Math.Max(1, period) * 60;
                        else if (unit.Contains("Day", StringComparison.OrdinalIgnoreCase))
                            minutesPerBar = Math.Max(1, period) * 1440;
                        else if (unit.Contains("Week", StringComparison.OrdinalIgnoreCase))
                            minutesPerBar = Math.Max(1, period) * 10080;
                    }
                }

                // For example, with 5 minutes per bar, 30 bars give 150 minutes. That is not below
                // 60 but is below 1440, so the label is 150 / 60, printed as "~2h". Integer
                // division always rounds down. A month is treated as 43200 minutes, which is 30
                // days.
                int minutes = barsDiff * minutesPerBar;

                // Render in the largest unit that yields a non-zero count.
                if (minutes < 60)    return $"~{minutes}min";
                if (minutes < 1440)  return $"~{minutes / 60}h";
                if (minutes < 10080) return $"~{minutes / 1440}d";
                if (minutes < 43200) return $"~{minutes / 10080}wk";
                return $"~{minutes / 43200}mo";
            }
            catch { return $"~{barsDiff}bars"; } // last-ditch fallback
        }

        // =================================================================================
        // VIRTUAL SESSION / POSITION
        // =================================================================================

        private void EnforceVirtualSessionLifecycle(int bar)
        {
            IndicatorCandle candle = GetCandle(bar);
            if (IsWithinSessionTime(candle.Time))
                return;

            if (_pendingPredictive != null && _cancelPredictiveOrderOnSessionEnd)
                CancelPredictivePendingOrTrade(PredictiveCancelReason.SessionEnd, "virtual session boundary");

            if (activeTrade != null)
            {
                LogStr($"VIRTUAL_SESSION_EXIT | bar={bar}");
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, candle.Close, ExitReason.ForcedExit);
                SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, "virtual session end");
                waitLiveFillConfirm = false;
                RedrawChart();
            }
        }

        /// <summary>
        /// Returns signed lots: positive for long, negative for short, and zero when flat. The
        /// helpers below read direction and size from this sign.
        /// </summary>
        private decimal GetNetPositionLots()
        {
            if (activeTrade == null)
                return 0m;
            return activeTrade.Direction == TradeDirection.Long ? activeTrade.Lots : -activeTrade.Lots;
        }

        private bool HasOpenPosition()
        {
            return Math.Abs(GetNetPositionLots()) > 0m;
        }

        private TradeDirection? GetPositionDirection()
        {
            decimal net = GetNetPositionLots();
            if (net > 0m)
                return TradeDirection.Long;
            if (net < 0m)
                return TradeDirection.Short;
            return null;
        }

        private int GetOpenPositionLots()
        {
            // The absolute lot count is cast to int, so any fraction is truncated.
            return (int)Math.Abs(GetNetPositionLots());
        }

        // =================================================================================
        // VIRTUAL ENTRY
        // =================================================================================

        private void OpenVirtualTrade(int bar, TradeDirection direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, decimal? predictedEntryPrice = null)
        {
            if (!IsLicenseActive)
                return;

            decimal tickSize = GetTickSize();
            int stopTicks = direction == TradeDirection.Long ? PriceToTicks(entryPrice - stopLoss, tickSize) : PriceToTicks(stopLoss - entryPrice, tickSize);
            int targetTicks = direction == TradeDirection.Long ? PriceToTicks(takeProfit - entryPrice, tickSize) : PriceToTicks(entryPrice - takeProfit, tickSize);

            if ((direction == TradeDirection.Long && stopLoss >= entryPrice) || (direction == TradeDirection.Short && stopLoss <= entryPrice) || stopTicks <= 0 || targetTicks <= 0)
                return;

            // Each bound is off when set to 0. For example, with _minStopTicks = 4, a 3-tick stop
            // is rejected. With _maxStopTicks = 0, there is no upper limit.
            if ((_minStopTicks > 0 && stopTicks < _minStopTicks) || (_maxStopTicks > 0 && stopTicks > _maxStopTicks))
                return;

            entryRetryCount = 0;
            // Sizing gets both distances, so risk-based modes can scale lots by stop size. A
            // result of 0 or less records the reason and opens nothing.
            int lots = GetOrderQuantity(stopTicks, targetTicks);
            if (lots <= 0)
            {
                lastSizingMessage = $"Sizing returned 0 lots | Mode={_sizingMode} SL={stopTicks} TP={targetTicks}";
                LogStr("ENTRY_SKIPPED | " + lastSizingMessage);
                return;
            }
            lastSizingMessage = "";

            // LastProcessedBar starts at the entry bar, so the trailing stop and the reversal
            // count skip the entry bar. The trail starts from the initial stop.
            activeTrade = new VirtualTrade
            {
                Direction = direction,
                EntryBar = bar,
                EntryPrice = entryPrice,
                ActualEntryPrice = entryPrice,
                ActualEntryAvgPrice = entryPrice,
                ActualFilledLots = lots,
                EntryFilledQty = lots,
                StopLoss = stopLoss,
                TakeProfit = takeProfit,
                Lots = lots,
                TrailingStopPrice = stopLoss,
                TrailingActivated = false,
                ReversalCount = 0,
                LastProcessedBar = bar,
                SameBarExit = false
            };

            if (_showTradeLines)
            {
                if (direction == TradeDirection.Long)
                    FillBracketSeries(longEntrySeries, longStopSeries, longTargetSeries, bar, entryPrice, stopLoss, takeProfit);
                else
                    FillBracketSeries(shortEntrySeries, shortStopSeries, shortTargetSeries, bar, entryPrice, stopLoss, takeProfit);
            }

            bool isLive = IsLiveExecution();
            TradeAnnotation annotation = new TradeAnnotation
            {
                TradeId = isLive ? $"LIVE-{bar}-{direction}-{tradeCounter + 1}" : $"HIST-{bar}-{direction}-{tradeCounter + 1}",
                EntryBar = bar,
                Direction = direction,
                EntryPrice = entryPrice,
                StopLoss = stopLoss,
                TakeProfit = takeProfit,
                Lots = lots,
                StopLossTicks = stopTicks,
                TakeProfitTicks = targetTicks,
                SumWinTicksAtEntry = totalTicksWon,
                SumLossTicksAtEntry = totalTicksLost
            };
            tradeCounter++;
            annotation.TradeNo = tradeCounter;
            annotation.Source = isLive ? AnnotationSource.Live : AnnotationSource.Model;
            annotation.Status = AnnotationStatus.Open;
            annotation.EntryTime = GetCandle(bar).Time;
            annotation.RunModeUsed = GetEffectiveRunMode();
            annotation.CardLabel = isLive ? "LIVE" : "MODEL";
            annotation.PredictedEntryPrice = predictedEntryPrice ?? entryPrice;
            annotation.ActualFillPrice = entryPrice;
            annotation.EntryOrderType = isLive ? "Market" : "Virtual";

            // Live annotations go to their own list. Model annotations are added under
            // markersLock, because BuildEquityCurvePoints reads them under that lock.
            if (isLive)
                liveTradeAnnotations.Add(annotation);
            else
                lock (markersLock) modelTradeAnnotations.Add(annotation);

            SetEngineState(EngineState.InTrade, "virtual entry");
            waitLiveFillConfirm = false;
            lastEntryBar = bar;
            activeTradeId = annotation.TradeId;
            LogStr($"VIRTUAL_ENTRY | {direction} | entry={entryPrice:F2} | sl={stopLoss:F2} | tp={takeProfit:F2} | lots={lots}");

            if (IsLiveExecution())
            {
                try
                {
                    // Keeps "OCO-" plus the first six hex digits of a new Guid, all in upper case,
                    // as a 10-character group id.
                    _activeOcoGroupId = $"OCO-{Guid.NewGuid():N}".Substring(0, 10).ToUpperInvariant();
                    Order order = new Order
                    {
                        Portfolio = base.Portfolio,
                        Security = base.Security,
                        Direction = direction == TradeDirection.Long ? OrderDirections.Buy : OrderDirections.Sell,
                        Type = OrderTypes.Market,
                        QuantityToFill = lots
                    };
                    SetOrderQuantity(order, lots);
                    LogStr($"REAL_ENTRY | {direction} | lots={lots}");
                    activeTrade.ActualFilledLots = lots;
                    // Protection is placed and then checked straight away. Any exception in this
                    // block marks the trade as an entry error.
                    SubmitProtectionOrders("entry-filled");
                    ReconcileFillsAndProtection("post-entry");
                }
                catch (Exception ex)
                {
                    LogStr("REAL_ENTRY_ERROR | " + ex.Message);
                    MarkTradeError(bar, entryPrice, TerminalTradeState.Error, "EntryFailed");
                }
            }

            RedrawChart();
        }

        /// <summary>
        /// Shows "n/a" outside live execution. In live mode it shows the open lots next to the stop
        /// and target quantities, labelled MISMATCH whenever ProtectionIsHealthy reports false.
        /// </summary>
        private string GetProtectionStatus()
        {
            if (!IsLiveExecution())
                return "n/a";

            int position = GetOpenPositionLots();
            int stopQty = GetRequestedQuantity(_slOrder);
            int targetQty = GetRequestedQuantity(_tpOrder);
            if (!ProtectionIsHealthy())
                return $"MISMATCH pos:{position} SL:{stopQty} TP:{targetQty}";
            return $"OK pos:{position} SL:{stopQty} TP:{targetQty}";
        }

        private bool IsBarProcessed(int bar)
        {
            return processedSignalBars.Contains(bar);
        }

        // Remembers a processed bar; the set is capped at the 2000 most recent bars.
        private void MarkBarProcessed(int bar)
        {
            // HashSet.Add returns false for a bar already stored, so each bar joins the queue only
            // once.
            if (processedSignalBars.Add(bar))
                processedSignalBarOrder.Enqueue(bar);

            // Removal follows insertion order, not bar number. After 2001 distinct bars are added,
            // the first one added is forgotten and could count as unprocessed again.
            while (processedSignalBarOrder.Count > 2000)
            {
                int oldest = processedSignalBarOrder.Dequeue();
                processedSignalBars.Remove(oldest);
            }
        }

        // =================================================================================
        // ACTIVE TRADE MANAGEMENT
        // =================================================================================

        // The open trade is managed on every bar from its entry bar on.
        private bool IsPrimaryTradeStateBar(int bar)
        {
            return activeTrade != null && bar >= activeTrade.EntryBar;
        }

        /// <summary>
        /// Fires once per trade, when the bar's high (long) or low (short) reaches the entry plus
        /// or minus _breakEvenTicks. For example, a long at 100.00 with 4 ticks of 0.25 triggers
        /// when the high reaches 101.00, and the stop moves to 100.00. A value of 0 or less turns
        /// it off. An intrabar touch is enough, and a close beyond the level is not needed.
        /// </summary>
        private void ApplyBreakEven(int bar)
        {
            if (activeTrade == null || _breakEvenTicks <= 0 || activeTrade.BreakEvenApplied)
                return;

            decimal tickSize = GetTickSize();
            IndicatorCandle candle = GetCandle(bar);
            bool reached = activeTrade.Direction == TradeDirection.Long
                ? candle.High >= activeTrade.EntryPrice + _breakEvenTicks * tickSize
                : candle.Low <= activeTrade.EntryPrice - _breakEvenTicks * tickSize;
            if (!reached)
                return;

            activeTrade.StopLoss = activeTrade.EntryPrice;
            activeTrade.BreakEvenApplied = true;
            if (IsLiveExecution())
                MoveStopToBreakEven();
            LogStr($"VIRTUAL_BE | bar={bar} | stop={activeTrade.StopLoss}");
            RedrawChart();
        }

        // Tracks maximum favourable / adverse excursion in ticks.
        private void UpdateTradeRuntime(int bar)
        {
            if (activeTrade == null)
                return;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return;

            IndicatorCandle candle = GetCandle(bar);
            int favourableTicks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(candle.High - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - candle.Low, tickSize);
            int adverseTicks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(activeTrade.EntryPrice - candle.Low, tickSize)
                : PriceToTicks(candle.High - activeTrade.EntryPrice, tickSize);

            if (favourableTicks > activeTrade.MfeTicks)
                activeTrade.MfeTicks = favourableTicks;
            if (adverseTicks > activeTrade.MaeTicks)
                activeTrade.MaeTicks = adverseTicks;
        }

        /// <summary>
        /// Runs at most once per bar, guarded by LastProcessedBar. The proposed stop is the bar's
        /// close minus (long) or plus (short) _trailingStopTicks ticks, and it is kept only if it
        /// tightens. For example, a long with an 8-tick trail on 0.25 ticks and a close at 102.00
        /// proposes 100.00. That replaces a 99.50 stop. A later close of 101.50 proposes 99.50,
        /// which is rejected. A change is also sent to the live stop.
        /// </summary>
        private void UpdateTrailingStop(int bar)
        {
            if (activeTrade == null || activeTrade.LastProcessedBar >= bar)
                return;

            activeTrade.LastProcessedBar = bar;
            decimal tickSize = GetTickSize();
            IndicatorCandle candle = GetCandle(bar);
            decimal newStop;
            bool improves;
            if (activeTrade.Direction == TradeDirection.Long)
            {
                newStop = candle.Close - _trailingStopTicks * tickSize;
                improves = newStop > activeTrade.TrailingStopPrice;
            }
            else
            {
                newStop = candle.Close + _trailingStopTicks * tickSize;
                improves = newStop < activeTrade.TrailingStopPrice;
            }

            if (!improves)
                return;

            activeTrade.TrailingStopPrice = newStop;
            activeTrade.TrailingActivated = true;
            activeTrade.StopLoss = newStop;
            if (IsLiveExecution())
                MoveStopToPrice(newStop);
            LogStr($"VIRTUAL_TRAIL | bar={bar} | stop={newStop}");
            RedrawChart();
        }

        /// <summary>
        /// Counts consecutive candles that close against the trade. A candle that closes with the
        /// trade, or closes where it opened, resets the count to 0. For example, a long that sees
        /// three red bars has a count of 3, and one green bar brings it back to 0.
        /// </summary>
        private void UpdateReversalCount(int bar)
        {
            if (activeTrade == null || activeTrade.LastProcessedBar >= bar)
                return;

            // With no trail to mark the bar as processed, the count marks it, so a bar
            // calculated again on each tick is counted once.
            if (_exitMode == ExitMode.CandleCount)
                activeTrade.LastProcessedBar = bar;
            IndicatorCandle candle = GetCandle(bar);
            bool against = activeTrade.Direction == TradeDirection.Long ? candle.Close < candle.Open : candle.Close > candle.Open;
            if (against)
            {
                activeTrade.ReversalCount++;
                return;
            }
            activeTrade.ReversalCount = 0;
        }

        // =================================================================================
        // EXIT LEDGER
        // =================================================================================

        private void CloseTradeLedger(int bar, decimal exitPrice, ExitReason reason)
        {
            if (activeTrade == null)
                return;

            // A live trade books the same ledger plus its fill P/L, commission and slippage.
            if (IsLiveExecution())
            {
                RecordLiveExitStats(bar, exitPrice, reason);
                activeTrade = null;
                return;
            }

            decimal tickSize = GetTickSize();
            int tradeTicks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(exitPrice - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - exitPrice, tickSize);
            // A trade with zero or negative lots is still booked as 1 lot.
            int lots = Math.Max(1, activeTrade.Lots);
            int totalTicks = tradeTicks * lots;
            totalContractsTraded += lots;
            if (lots > maxLotsUsed)
                maxLotsUsed = lots;

            decimal dollarPnl = totalTicks * _pricePerTick;
            // The closed trade's dollar result is added to realizedPnL, and equity is read as
            // _initialCapital + realizedPnL.
            realizedPnL += dollarPnl;
            if (bar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            // The order matters. UpdateStreaks must come before UpdateDrawdownRecovery, which
            // reads the updated streak fields. CheckCompoundMilestone reads realizedPnL after this
            // trade is added. CloseActiveAnnotation needs activeTrade, so it runs before the trade
            // is cleared.
            RegisterDailyLoss(dollarPnl);
            UpdateStreaks(reason);
            UpdateMartingaleState(reason, dollarPnl);
            UpdateDrawdownRecovery(reason, dollarPnl);
            CheckCompoundMilestone(bar);
            UpdateOutcomeCounters(reason, tradeTicks, totalTicks, dollarPnl);
            RecordExitMetrics(tradeTicks, dollarPnl, null);
            RecordExitStatistics(activeTrade.Direction, reason, tradeTicks);
            CloseActiveAnnotation(bar, reason, tradeTicks, totalTicks, dollarPnl);
            activeTrade = null;
        }

        // Records exit statistics once per live trade, including the actual fill PnL and commissions.
        private void RecordLiveExitStats(int bar, decimal exitPrice, ExitReason reason)
        {
            if (activeTrade == null || activeTrade.ExitStatsRecorded)
                return;

            activeTrade.ExitStatsRecorded = true;
            // With no exit fill price recorded, the requested exit price stands in as the actual
            // exit.
            if (activeTrade.ActualExitPrice <= 0m)
                activeTrade.ActualExitPrice = exitPrice;

            decimal tickSize = GetTickSize();
            int tradeTicks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(exitPrice - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - exitPrice, tickSize);
            int lots = Math.Max(1, activeTrade.Lots);
            int totalTicks = tradeTicks * lots;
            totalContractsTraded += lots;
            if (lots > maxLotsUsed)
                maxLotsUsed = lots;

            decimal dollarPnl = totalTicks * _pricePerTick;
            realizedPnL += dollarPnl;

            decimal actualPnl = CalculateActualDollarPnl(exitPrice);
            decimal commission = CalculateCommission(Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots));
            actualGrossPnl += actualPnl;
            totalCommission += commission;
            // Slippage is actual gross minus model result, before commission. Commission is
            // tracked only in totalCommission and the net figure.
            slippagePnl += actualPnl - dollarPnl;

            if (bar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            RegisterDailyLoss(dollarPnl);
            UpdateStreaks(reason);
            UpdateMartingaleState(reason, dollarPnl);
            UpdateDrawdownRecovery(reason, dollarPnl);
            CheckCompoundMilestone(bar);
            UpdateOutcomeCounters(reason, tradeTicks, totalTicks, dollarPnl);
            RecordExitMetrics(tradeTicks, dollarPnl, actualPnl - commission);
            RecordExitStatistics(activeTrade.Direction, reason, tradeTicks);
            CloseActiveAnnotation(bar, reason, tradeTicks, totalTicks, dollarPnl);
        }

        /// <summary>
        /// The full close sequence: drop protective order references, flatten any real position,
        /// book the ledger, then log, set the engine state, clear the fill wait and redraw.
        /// </summary>
        private void CloseVirtualTrade(int bar, decimal exitPrice, ExitReason reason, string label)
        {
            if (activeTrade == null)
                return;

            ClearProtectiveOrderReferences();
            ExitRealPositionIfNeeded();
            CloseTradeLedger(bar, exitPrice, reason);
            LogStr($"VIRTUAL_EXIT | Reason={label} | Type={reason}");
            SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, label);
            waitLiveFillConfirm = false;
            lastProtectionCheckTime = DateTime.MinValue;
            RedrawChart();
        }

        // Moves the engine to a new state and logs why; setting the current state again logs nothing.
        private void SetEngineState(EngineState state, string reason)
        {
            if (engineState == state)
                return;

            engineState = state;
            LogStr($"ENGINE_STATE | {state} | {reason}");
        }

        /// <summary>
        /// Prices are chosen in order: average fill, then single fill, then model or fallback
        /// price. Quantity is chosen in order: exit-filled, then entry-filled, then planned lots,
        /// with at least 1. The ticks between the chosen prices are multiplied by quantity and
        /// _pricePerTick. It returns 0 with no trade, or with a non-positive tick size or price per
        /// tick.
        /// </summary>
        private decimal CalculateActualDollarPnl(decimal fallbackExitPrice)
        {
            if (activeTrade == null || _pricePerTick <= 0m)
                return 0m;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return 0m;

            decimal entry = activeTrade.ActualEntryAvgPrice > 0m ? activeTrade.ActualEntryAvgPrice
                : activeTrade.ActualEntryPrice > 0m ? activeTrade.ActualEntryPrice
                : activeTrade.EntryPrice;
            decimal exit = activeTrade.ActualExitAvgPrice > 0m ? activeTrade.ActualExitAvgPrice
                : activeTrade.ActualExitPrice > 0m ? activeTrade.ActualExitPrice
                : fallbackExitPrice;
            int quantity = Math.Max(1, activeTrade.ExitFilledQty > 0 ? activeTrade.ExitFilledQty
                : activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots
                : activeTrade.Lots);

            int ticks = activeTrade.Direction == TradeDirection.Long ? PriceToTicks(exit - entry, tickSize) : PriceToTicks(entry - exit, tickSize);
            return ticks * quantity * _pricePerTick;
        }

        // Round-turn commission: both sides, per lot.
        private decimal CalculateCommission(int lots)
        {
            // For example, 2 lots at 2.00 commission and 1.50 fees per side cost 2 × 2 × 3.50 =
            // 14.00. A lot count below 1 is charged as 1.
            return Math.Max(1, lots) * 2m * (_commissionPerContractPerSideUsd + _exchangeFeesPerContractPerSideUsd);
        }

        /// <summary>
        /// Simulated trades pass null for netActualPnl, so the net-actual average covers live
        /// trades only. Giveback is the MFE minus the positive part of the result. For example, an
        /// MFE of 10 with an exit at +4 gives back 6, and with an exit at -3 it gives back 10.
        /// </summary>
        private void RecordExitMetrics(int tradeTicks, decimal dollarPnl, decimal? netActualPnl)
        {
            if (activeTrade == null)
                return;

            sumExitTicks += tradeTicks;
            exitCount++;
            if (netActualPnl.HasValue)
            {
                sumNetActualPnl += netActualPnl.Value;
                netActualPnlCount++;
            }

            if (activeTrade.SameBarExit)
            {
                sameBarExitTicks += tradeTicks;
                sameBarExitCount++;
            }
            else
            {
                laterBarExitTicks += tradeTicks;
                laterBarExitCount++;
            }

            activeTrade.GivebackTicks = Math.Max(0, activeTrade.MfeTicks - Math.Max(0, tradeTicks));
            sumMfeTicks += activeTrade.MfeTicks;
            sumMaeTicks += activeTrade.MaeTicks;
            sumGivebackTicks += activeTrade.GivebackTicks;
            excursionSampleCount++;
        }

        /// <summary>
        /// Closes the open trade at the current bar's close. If the bar is not valid or reading the
        /// candle throws, it uses the entry price, which books zero ticks. With no open trade it
        /// only logs the ignored request.
        /// </summary>
        private void ForceExit(string label, ExitReason reason)
        {
            if (activeTrade == null)
            {
                LogStr("VIRTUAL_EXIT_IGNORED | no active trade | Reason=" + label);
                return;
            }

            // A CurrentBar of 0 or below becomes 0.
            int bar = base.CurrentBar > 0 ? base.CurrentBar : 0;
            decimal exitPrice = activeTrade.EntryPrice;
            try
            {
                if (IsValidBar(bar))
                    exitPrice = GetCandle(bar).Close;
            }
            catch (Exception) { }

            ClearProtectiveOrderReferences();
            ExitRealPositionIfNeeded();
            CloseTradeLedger(bar, exitPrice, reason);
            LogStr($"VIRTUAL_EXIT | Reason={label} | Type={reason}");
            SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, label);
            waitLiveFillConfirm = false;
            lastProtectionCheckTime = DateTime.MinValue;
            RedrawChart();
        }

        /// <summary>
        /// Runs the same session, timeout, candle-count, stop and target checks as
        /// ProcessTradeBounds, but each exit goes through CloseVirtualTrade, so it also logs, moves
        /// the engine state and redraws. The stop is tested first: a bar touching both levels
        /// closes at the stop and never reaches the target test.
        /// </summary>
        private void ProcessLiveTradeExits(int bar)
        {
            if (activeTrade == null)
                return;

            IndicatorCandle candle = GetCandle(bar);
            if (!IsWithinSessionTime(candle.Time))
            {
                CloseVirtualTrade(bar, candle.Close, ExitReason.ForcedExit, "Session End");
                return;
            }

            if (_maxLookaheadBars > 0 && bar - activeTrade.EntryBar > _maxLookaheadBars)
            {
                CloseVirtualTrade(bar, activeTrade.EntryPrice, ExitReason.ForcedExit, "Timeout");
                return;
            }

            bool useTrailing = _exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail;
            bool useCandleExit = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail;
            if (useCandleExit)
                UpdateReversalCount(bar);
            if (useTrailing)
                UpdateTrailingStop(bar);

            if (activeTrade == null)
                return;

            IndicatorCandle current = GetCandle(bar);
            if (useCandleExit && activeTrade.ReversalCount >= _reversalCandlesRequired)
            {
                CloseVirtualTrade(bar, current.Close, ExitReason.CandleExit, "CandleExit");
                return;
            }

            if (activeTrade.Direction == TradeDirection.Long)
            {
                // Testing the open as well catches a bar that gaps through the stop. The exit is
                // still booked at the stop level, not at the open.
                if (current.Open <= activeTrade.StopLoss || current.Low <= activeTrade.StopLoss)
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.StopLoss, ClassifyStopExitOnClose(), "StopLoss");
                    return;
                }
                if (_exitMode == ExitMode.FixedTpSl && (current.Open >= activeTrade.TakeProfit || current.High >= activeTrade.TakeProfit))
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.TakeProfit, ExitReason.TakeProfit, "TakeProfit");
                    return;
                }
            }
            else
            {
                if (current.Open >= activeTrade.StopLoss || current.High >= activeTrade.StopLoss)
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.StopLoss, ClassifyStopExitOnClose(), "StopLoss");
                    return;
                }
                if (_exitMode == ExitMode.FixedTpSl && (current.Open <= activeTrade.TakeProfit || current.Low <= activeTrade.TakeProfit))
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.TakeProfit, ExitReason.TakeProfit, "TakeProfit");
                    return;
                }
            }
        }

        /// <summary>
        /// Stop is tested before target. When one bar touches both, _sameBarFillPolicy decides the
        /// outcome, and IgnoreAmbiguous leaves the trade open for the next bar. Every exit cancels
        /// protective orders and flattens before booking.
        /// </summary>
        private void ProcessTradeBounds(int bar)
        {
            // ProcessTradeBounds leaves engine state and the fill wait alone. OnCalculate sets the
            // state once it sees activeTrade is null.
            if (activeTrade == null)
                return;

            IndicatorCandle candle = GetCandle(bar);
            if (!IsWithinSessionTime(candle.Time))
            {
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, candle.Close, ExitReason.ForcedExit);
                return;
            }

            // For example, with _maxLookaheadBars = 20 and an entry on bar 100, bar 121 closes the
            // trade at the entry price, which books 0 ticks. A value of 0 turns the timeout off.
            if (_maxLookaheadBars > 0 && bar - activeTrade.EntryBar > _maxLookaheadBars)
            {
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, activeTrade.EntryPrice, ExitReason.ForcedExit);
                return;
            }

            bool useTrailing = _exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail;
            bool useCandleExit = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail;
            if (useCandleExit)
                UpdateReversalCount(bar);

            if (activeTrade == null)
                return;

            // The target only counts in FixedTpSl mode. Other modes exit through the stop, the
            // trail or the candle count.
            IndicatorCandle current = GetCandle(bar);
            if (useCandleExit && activeTrade.ReversalCount >= _reversalCandlesRequired)
            {
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, current.Close, ExitReason.CandleExit);
                return;
            }

            bool stopHit;
            bool targetHit;
            if (activeTrade.Direction == TradeDirection.Long)
            {
                stopHit = current.Open <= activeTrade.StopLoss || current.Low <= activeTrade.StopLoss;
                targetHit = _exitMode == ExitMode.FixedTpSl && (current.Open >= activeTrade.TakeProfit || current.High >= activeTrade.TakeProfit);
            }
            else
            {
                stopHit = current.Open >= activeTrade.StopLoss || current.High >= activeTrade.StopLoss;
                targetHit = _exitMode == ExitMode.FixedTpSl && (current.Open <= activeTrade.TakeProfit || current.Low <= activeTrade.TakeProfit);
            }

            // Under IgnoreAmbiguous the trade stays open and is tested again on the next bar.
            // Because of the return, the trail is not updated on this bar.
            if (stopHit && targetHit)
            {
                ambiguousBarCount++;
                if (_sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                    return;

                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                // OptimisticTargetFirst books the target. Any other non-ignore policy books the
                // stop.
                if (_sameBarFillPolicy == SameBarFillPolicy.OptimisticTargetFirst)
                    CloseTradeLedger(bar, activeTrade.TakeProfit, ExitReason.TakeProfit);
                else
                    CloseTradeLedger(bar, activeTrade.StopLoss, ClassifyStopExit());
                return;
            }

            if (stopHit)
            {
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, activeTrade.StopLoss, ClassifyStopExit());
                return;
            }

            // This branch has no return. UpdateTrailingStop below returns at once because the
            // trade has just been cleared.
            if (targetHit)
            {
                ClearProtectiveOrderReferences();
                ExitRealPositionIfNeeded();
                CloseTradeLedger(bar, activeTrade.TakeProfit, ExitReason.TakeProfit);
            }

            // The trail follows this bar's close, so it only guards the bars after it: the bar's
            // own low came before that close.
            if (useTrailing)
                UpdateTrailingStop(bar);
        }

        // =================================================================================
        // DAILY LOSS LIMIT
        // =================================================================================

        private void RegisterDailyLoss(decimal dollarPnl)
        {
            if (dollarPnl >= 0m)
                return;

            dailyLossTotal += -dollarPnl;
            if (_dailyMaxLoss > 0m && dailyLossTotal >= _dailyMaxLoss)
            {
                simHalted = true;
                ShowAlert($"⚠\uFE0F Sim daily loss limit ${_dailyMaxLoss:F0} reached.");
                LogStr("SIM_HALTED | Daily Max Loss");
            }
        }

        // Raises an alert: it is logged and kept as the last alert text.
        private void ShowAlert(string message)
        {
            lastAlertText = message;
            LogStr("ALERT | " + message);
        }

        /// <summary>
        /// Adds the open trade's current loss to booked losses. For example, 300 booked plus 250
        /// open reaches a 500 limit. It only sets the halt flag and does not close the open trade,
        /// so that trade is still managed to its exit.
        /// </summary>
        private void CheckDailyLossIncludingUnrealized(int bar)
        {
            if (_dailyMaxLoss <= 0m || simHalted)
                return;

            if (dailyLossTotal + GetUnrealizedLoss(bar) < _dailyMaxLoss)
                return;

            simHalted = true;
            ShowAlert($"⚠\uFE0F Sim daily loss limit ${_dailyMaxLoss:F0} reached incl. unrealized.");
            LogStr("SIM_HALTED | Daily Max Loss incl unrealized");
        }

        /// <summary>
        /// Marks the open trade at the bar's close and returns its loss as a positive amount. A
        /// profitable or flat trade gives 0, as do a non-positive tick size or price per tick.
        /// </summary>
        private decimal GetUnrealizedLoss(int bar)
        {
            if (activeTrade == null || _pricePerTick <= 0m)
                return 0m;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return 0m;

            decimal close = GetCandle(bar).Close;
            int ticks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(close - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - close, tickSize);
            decimal openPnl = ticks * Math.Max(1, activeTrade.Lots) * _pricePerTick;
            if (!(openPnl < 0m))
                return 0m;
            return -openPnl;
        }

        // =================================================================================
        // STATISTICS
        // =================================================================================

        private static bool IsWinningExit(ExitReason reason)
        {
            return reason == ExitReason.TakeProfit || reason == ExitReason.CandleExit || reason == ExitReason.TrailingStop;
        }

        /// <summary>
        /// A win ends any losing run and saves its length in endedLossStreak. For example, three
        /// stops and then a target leave endedLossStreak at 3. A stop extends the losing run and
        /// clears endedLossStreak. A neutral exit ends both runs.
        /// </summary>
        private void UpdateStreaks(ExitReason reason)
        {
            if (IsWinningExit(reason))
            {
                endedLossStreak = currentLossStreak;
                currentWinStreak++;
                currentLossStreak = 0;
                if (currentWinStreak > maxWinStreak)
                    maxWinStreak = currentWinStreak;
            }
            else if (reason == ExitReason.StopLoss)
            {
                endedLossStreak = 0;
                currentLossStreak++;
                currentWinStreak = 0;
                if (currentLossStreak > maxLossStreak)
                    maxLossStreak = currentLossStreak;
            }
            else
            {
                endedLossStreak = currentLossStreak;
                currentWinStreak = 0;
                currentLossStreak = 0;
            }
        }

        /// <summary>
        /// RecordTradeResult is called only for wins and stop losses, so neutral exits are not
        /// reported. In martingale mode, any win empties the loss pool, a losing stop adds its
        /// dollars to it, and neutral exits leave it as is.
        /// </summary>
        private void UpdateMartingaleState(ExitReason reason, decimal dollarPnl)
        {
            bool isWin = IsWinningExit(reason);
            bool isLoss = reason == ExitReason.StopLoss;
            if (isWin)
                RecordTradeResult(true);
            if (isLoss)
                RecordTradeResult(false);

            if (_sizingMode == SizingMode.Martingale)
            {
                if (isWin)
                {
                    martingaleLossPool = 0m;
                    return;
                }
                if (isLoss && dollarPnl < 0m)
                    martingaleLossPool += -dollarPnl;
            }
        }

        /// <summary>
        /// Runs after UpdateStreaks, so currentLossStreak == 1 marks the first loss of a run. The
        /// peak adds back this loss because CloseTradeLedger has already subtracted it from
        /// realizedPnL. The depth is recorded as a percentage once the streak ends.
        /// </summary>
        private void UpdateDrawdownRecovery(ExitReason reason, decimal dollarPnl)
        {
            if (reason == ExitReason.StopLoss && dollarPnl < 0m)
            {
                if (currentLossStreak == 1)
                {
                    // For example, with capital 10000, realizedPnL at 400 after a -200 loss gives
                    // a peak of 10000 + 600 = 10600.
                    drawdownPeakEquity = (_initialCapital > 0m ? _initialCapital : 0m) + (realizedPnL - dollarPnl);
                    drawdownDepth = 0m;
                }
                drawdownDepth += -dollarPnl;
                return;
            }

            // A neutral exit also sets currentLossStreak to 0, so it completes a recovery the same
            // way a win does.
            if (currentLossStreak == 0 && drawdownDepth > 0m)
            {
                recoveryCount++;
                int streakLength = Math.Max(1, endedLossStreak);
                // Recoveries are counted by the length of the losing run they ended, with a
                // minimum of 1.
                recoveriesByStreakLength[streakLength] = recoveriesByStreakLength.TryGetValue(streakLength, out int count) ? count + 1 : 1;
                if (drawdownPeakEquity > 0m)
                {
                    // For example, a depth of 636 against a peak of 10600 gives 6 percent. Only a
                    // new maximum is kept.
                    decimal drawdownPercent = 100m * drawdownDepth / drawdownPeakEquity;
                    if (drawdownPercent > maxDrawdownPercent)
                        maxDrawdownPercent = drawdownPercent;
                }
                drawdownPeakEquity = drawdownDepth = 0m;
            }
        }

        // Records each time equity doubles again relative to the starting equity.
        private void CheckCompoundMilestone(int bar)
        {
            if (_initialCapital <= 0m)
                return;

            decimal equity = _initialCapital + realizedPnL;
            // For example, with capital 10000, the first target is 20000 and the next is 40000.
            // Only one milestone is added per closed trade, even if equity passes more than one
            // level at once.
            decimal target = _initialCapital * (decimal)Math.Pow(2d, compoundDoublings + 1);
            if (equity >= target)
            {
                compoundDoublings++;
                compoundMilestoneTimes.Add(ToChinaTime(GetCandle(bar).Time));
                compoundMilestoneBars.Add(bar);
            }
        }

        private void UpdateOutcomeCounters(ExitReason reason, int tradeTicks, int totalTicks, decimal dollarPnl)
        {
            totalTrades++;
            // netTicks adds lot-weighted ticks, while totalTicksWon and totalTicksLost below add
            // per-lot ticks.
            netTicks += totalTicks;

            bool isWin = IsWinningExit(reason);
            bool isLoss = reason == ExitReason.StopLoss;
            // A winning exit with zero or negative ticks still counts as a win but adds nothing to
            // totalTicksWon.
            if (isWin && tradeTicks > 0)
                totalTicksWon += tradeTicks;
            // totalTicksLost collects negative values, so a loss of 6 ticks makes it 6 lower.
            if (isLoss && tradeTicks < 0)
                totalTicksLost += tradeTicks;

            if (isWin)
            {
                wins++;
                return;
            }
            if (isLoss)
            {
                losses++;
                return;
            }
            if (reason == ExitReason.BreakEven)
            {
                breakevens++;
                return;
            }
            // ForcedExit and any other reason that is not a win, loss or break-even lands here.
            otherExitCount++;
        }
    }
}
