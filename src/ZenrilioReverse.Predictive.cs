/*
 * Implements the predictive reversal entries of the strategy: three candles one way and a fourth
 * the other way (C1 to C4) make a setup, and C4 sets the stop and the entry trigger. Each setup
 * passes through volume and delta filters, a z-score band and footprint checks before it becomes a
 * single virtual stop order, held in _pendingPredictive. That order is then filled, cancelled or
 * expired bar by bar. A filled order opens a virtual trade, and lastEntryBar and
 * _lastProcessedSetupBar then space out later setups. A second path enters at the C5 close once C5
 * confirms the break, and a delayed footprint entry can fire a bar later. OnRecalculate clears all
 * of this run state, so each recalculation replays the chart from a clean start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Strategies.Chart;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using OFT.Attributes;
using OFT.Attributes.Editors;
using ATAS.Indicators.Filters;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        /// <summary>
        /// The one virtual predictive order waiting for a trigger; null when nothing is pending.
        /// Every cancel and fill path sets it back to null, so callers check it again after each
        /// evaluation step.
        /// </summary>
        private PredictivePendingOrder _pendingPredictive;
        /// <summary>
        /// Ids from BuildSetupId for setups already queued, so a C4 bar and direction is queued at
        /// most once. The carried-order path also reads it to find which setups were taken.
        /// </summary>
        private readonly HashSet<string> _handledSignalIds = new();
        /// <summary>
        /// Keys are "DELAY-" plus a marker refresh key for a bar and direction. A key stops a
        /// second delayed entry attempt on that bar.
        /// </summary>
        private readonly HashSet<string> _livePredictiveDelayedEntryCooldown = new();
        private readonly List<PendingSignal> _footprintRetryQueue = new();
        private readonly HashSet<string> _passedSetups = new();
        /// <summary>
        /// Bar of the last fill (-1 when none). HasMinimumBarsBetweenTrades measures the spacing of
        /// new setups from it.
        /// </summary>
        private int _lastProcessedSetupBar = -1;
        private bool _isFirstCalculation = true;
        private bool _modeStartupLogged;
        private readonly HashSet<string> _startupLoggedReasons = new();
        private PendingSignal _activeSignal;
        private bool _startTradingAllowed;
        private Order _shortStopOrder;
        private Order _stopBuyOrder;
        private Order _stopSellOrder;
        private DateTime _brokerServerTimeEstimate;
        private DateTime _brokerTimeSampleUtc;
        private DateTime _lastBrokerTimeSource;
        private string _lastEntryGuardReason = "";
        private int _entryGuardLogCount;
        private string _lastPositionIdWithoutTradeId;
        private bool _alwaysOnline;
        private int _sessionWinCount;
        private int _lastSessionResetBar = -1;
        private decimal _dailyDrawdown;
        private long _dailyTicksNet;
        private int _dailyTradeCount;
        private decimal _weeklyRealizedPnl;
        private int _weeklyTradeCount;
        private long _weeklyTicksNet;
        private int _monthlyTradeCount;
        private long _monthlyTicksNet;
        private decimal _largestWin;
        private decimal _largestLoss;
        private int _cancelledSetupCount;
        private readonly Dictionary<int, decimal> _dailyStatsByDay = new();
        private readonly List<int> _longSetupBars = new();
        private readonly List<int> _shortSetupBars = new();
        private readonly List<FootprintMarker> _tradeMarkers = new();
        private int _todayTradeCount;
        private decimal _todayPnl;
        private int _todayDayIndex;
        private int _lastTradeDayIndex = -1;
        private decimal _todayPeakPnl;
        private bool _todayProfitTargetReached;
        private bool _predictiveDailyCounterInitialized;
        private bool _predictiveDailyCounterLogged;
        /// <summary>
        /// Count of filtered setups per day index; the day comes from
        /// CountValidPredictiveSetupsPassingFiltersForL1Day.
        /// </summary>
        private readonly Dictionary<int, int> _predictivePassSeqByDay = new();
        /// <summary>
        /// Day index of the bar counted last. int.MinValue never matches a real day, so the first
        /// bar always opens a new day entry.
        /// </summary>
        private int _predictivePassSeqDay = int.MinValue;
        private int _predictiveLongSetupCount;
        private int _predictiveShortSetupCount;
        private int _predictiveFilledCount;
        private int _predictiveCancelledCount;
        private long _predictiveLongTicks;
        private long _predictiveShortTicks;
        private long _predictiveWinTicks;
        private long _predictiveLossTicks;
        private string _lastStatusMessage = "";
        private int _licenseCheckCount;
        private decimal _licenseBalanceLimit = -1;
        private int _licenseDaysLeft = -1;
        private string _licenseStatus = "Not checked";
        private readonly Dictionary<string, string> _writtenTakeProfitKeyByTradeId = new();
        private readonly Dictionary<string, System.Drawing.Rectangle> _chartRectanglesByTakeProfitKey = new();
        private readonly Dictionary<int, string> _writtenFinalPredictiveSkipByBar = new();

        /// <summary>
        /// When the licence is inactive, state is cleared and the base recalculation is skipped.
        /// Otherwise the base runs first and the reset follows, so the replay starts from empty
        /// counters.
        /// </summary>
        protected override void OnRecalculate()
        {
            if (!IsLicenseActive) { ResetStrategyState(); return; }
            base.OnRecalculate();
            ResetStrategyState();
        }

        private void ResetStrategyState()
        {
            // Clears every open-order reference, counter and collection this strategy builds up
            // over a run. Resetting _predictiveDailyCounterInitialized makes the next
            // EnsurePredictiveL1DailyCounterFromHistory call rebuild the per-day counts.
            // _startupLoggedReasons and _predictivePassSeqByDay are not touched here.
            activeTrade = null;
            _shortStopOrder = null;
            _stopBuyOrder = null;
            _stopSellOrder = null;
            entryOrder = null;
            _startTradingAllowed = false;
            lastEntryBar = -1;
            // Goes through LogStartupOnce, so the "recalculate" line is written only the first
            // time, not on every recalculation.
            LogStartupOnce("recalculate");
            _activeSignal = null;
            // MinValue marks the broker time estimate as not yet sampled, and the sample clock
            // restarts at the current UTC time.
            _brokerServerTimeEstimate = DateTime.MinValue;
            _brokerTimeSampleUtc = DateTime.UtcNow;
            _lastBrokerTimeSource = DateTime.MinValue;
            liveCheckStatus = "OK";
            _lastEntryGuardReason = "";
            _entryGuardLogCount = 0;
            _lastPositionIdWithoutTradeId = null;
            lastEntryBar = -1;
            // The footprint retry queue and the passed setups go too, so signals queued before a
            // recalculation cannot fire against the replayed bars.
            _footprintRetryQueue.Clear();
            _passedSetups.Clear();
            _alwaysOnline = false;
            sessionTradeCount = _sessionWinCount = sessionLosses = currentWinStreak = consecutiveLosses = 0;
            sessionNetTicks = totalTicksWon = totalTicksLost = 0L;
            sessionNetProfit = default(decimal);
            _lastSessionResetBar = -1;
            dailyLossTotal = default(decimal);
            sessionPeakProfit = default(decimal);
            _dailyDrawdown = default(decimal);
            _dailyTicksNet = 0L;
            _dailyTradeCount = 0;
            _weeklyRealizedPnl = default(decimal);
            _weeklyTradeCount = 0;
            _weeklyTicksNet = 0L;
            _monthlyTradeCount = 0;
            _monthlyTicksNet = 0L;
            totalTrades = 0;
            totalTicksWon = 0L;
            totalTicksLost = 0L;
            netTicks = 0L;
            wins = 0;
            longTrades = shortTrades = 0;
            longWins = shortWins = 0;
            maxDrawdownTicks = 0L;
            maxWinStreak = 0;
            maxLossStreak = 0;
            grossProfit = default(decimal);
            grossLoss = default(decimal);
            _largestWin = _largestLoss = decimal.Zero;
            _cancelledSetupCount = 0;
            _dailyStatsByDay.Clear();
            skippedSignals = 0;
            filteredLongSignals = filteredShortSignals = 0;
            _longSetupBars.Clear();
            _shortSetupBars.Clear();
            _tradeMarkers.Clear();
            _todayTradeCount = 0;
            _todayPnl = default(decimal);
            _todayDayIndex = 0;
            _lastTradeDayIndex = -1;
            _todayPeakPnl = default(decimal);
            // Lifting simHalted and the profit-target flag lets the replay trade again from the
            // first bar, whatever the daily limit reached before.
            simHalted = false;
            _todayProfitTargetReached = false;
            liveTradeAnnotations.Clear();
            modelTradeAnnotations.Clear();
            // tradeCounter numbers the trade cards; the history trade ids built in
            // TryQueueLivePredictiveSetup use it as well, so numbering starts over at 1.
            tradeCounter = 0;
            _predictiveDailyCounterInitialized = false;
            _predictiveDailyCounterLogged = false;
            _predictiveLongSetupCount = 0;
            _predictiveShortSetupCount = 0;
            _predictiveFilledCount = 0;
            _predictiveCancelledCount = 0;
            _predictiveLongTicks = _predictiveShortTicks = 0L;
            _predictiveWinTicks = _predictiveLossTicks = 0L;
            _lastStatusMessage = "";
            _isFirstCalculation = true;
            _licenseCheckCount = 0;
            _licenseBalanceLimit = -1;
            _licenseDaysLeft = -1;
            _licenseStatus = "Not checked";
            _writtenTakeProfitKeyByTradeId.Clear();
            _chartRectanglesByTakeProfitKey.Clear();
            _writtenFinalPredictiveSkipByBar.Clear();
            _handledSignalIds.Clear();
            _livePredictiveDelayedEntryCooldown.Clear();
            // Dropping the pending order and the handled ids together means that setups seen
            // before the reset can be queued again during the replay.
            _pendingPredictive = null;
            _lastProcessedSetupBar = -1;
            _modeStartupLogged = false;
            // Run state that the exits, sizing, VWAP bands and markers build up. The ledger sums
            // reset by the bar-0 block of OnCalculate are not repeated here.
            processedSignalBars.Clear();
            processedSignalBarOrder.Clear();
            recentTradeOutcomes.Clear();
            kellyWindowWins = kellyLots = 0;
            kellyFraction = 0m;
            vwapSamples.Clear();
            vwapSegmentId = -1;
            longLosses = shortLosses = 0;
            longWinTicks = longLossTicks = shortWinTicks = shortLossTicks = 0L;
            recoveriesByStreakLength.Clear();
            recoveryCount = compoundDoublings = 0;
            compoundMilestoneTimes.Clear();
            compoundMilestoneBars.Clear();
            // The marker lists are cleared under markersLock, the same lock taken when model
            // annotations are added, so they are not changed halfway through another use.
            lock (markersLock)
            {
                markers.Clear();
                pendingMarkers.Clear();
            }
            refreshedMarkerKeys.Clear();
            lastSizingMessage = lastAlertText = "";
            activeTradeId = null;
            // The replay is history again; OnCalculate marks where it ends and live bars begin.
            historyLoadCompleted = liveBarsStarted = false;
        }

        /// <summary>
        /// Rebuilds the per-day pass counts once after each reset by replaying bars 0 to CurrentBar
        /// - 1 through the counter. The current bar is left out of the replay. Later calls return
        /// at once until ResetStrategyState clears the flag.
        /// </summary>
        private void EnsurePredictiveL1DailyCounterFromHistory()
        {
            if (_predictiveDailyCounterInitialized)
                return;

            // The map is cleared before the replay, so counts from an earlier run cannot add to
            // the rebuilt ones.
            _predictivePassSeqByDay.Clear();
            _predictivePassSeqDay = int.MinValue;

            for (var i = 0; i < CurrentBar; i++)
                CountValidPredictiveSetupsPassingFiltersForL1Day(i);

            _predictiveDailyCounterInitialized = true;
        }

        /// <summary>
        /// Counts, per session day, the C4 bars whose predictive setup passes the filters and has
        /// the C1 to C4 candle pattern on a side that passed.
        /// </summary>
        private void CountValidPredictiveSetupsPassingFiltersForL1Day(int barIndex)
        {
            var c4 = GetCandle(barIndex);
            // The day index is the date from ToChinaTime divided by ticks per day, so bars with
            // the same converted date share one counter. When the index changes, the new day's
            // count starts at zero, even for the first three bars, which can never form a setup.
            var day = (int)(ToChinaTime(c4.Time).Date.Ticks / TimeSpan.TicksPerDay);
            if (day != _predictivePassSeqDay)
            {
                _predictivePassSeqDay = day;
                _predictivePassSeqByDay[day] = 0;
            }

            // A setup needs three bars before C4; bars 0 to 2 only register their day.
            if (barIndex < 3)
                return;

            var c1 = GetCandle(barIndex - 3);
            var c2 = GetCandle(barIndex - 2);
            var c3 = GetCandle(barIndex - 1);
            if (!TryValidatePredictiveSetup(barIndex, c1, c2, c3, c4, out var longOk, out var shortOk))
                return;

            // A side counts only if the filters passed it and its candle pattern is present. At
            // most one increment is made per bar, even when both sides would qualify.
            if ((longOk && IsClearBullishC1ToC4DownCandles(c1, c2, c3, c4)) || (shortOk && IsClearBearishC1ToC4UpCandles(c1, c2, c3, c4)))
                _predictivePassSeqByDay[day]++;
        }

        /// <summary>
        /// History bars are always treated as Backtest whatever StrategyRunMode says; only bars in
        /// the realtime portion use the configured mode.
        /// </summary>
        private StrategyRunMode GetEffectiveRunMode()
        {
            return !IsRealtimePortionOfMixedProcess() ? StrategyRunMode.Backtest : StrategyRunMode;
        }

        /// <summary>
        /// True when the bar being processed is a realtime bar that arrived after the history
        /// pass. OnCalculate sets historyLoadCompleted and historyBarCount (the number of history
        /// bars) when the history pass reaches its last bar, and liveBarsStarted on the first bar
        /// past it; a recalculation clears both flags.
        /// </summary>
        private bool IsRealtimePortionOfMixedProcess()
        {
            // All three conditions must hold. After a recalculation both flags are false, so the
            // whole replay is history until OnCalculate sets them again.
            return historyLoadCompleted && liveBarsStarted && CurrentBar >= historyBarCount;
        }

        private bool UseLivePredictiveModel()
        {
            return false;
        }

        private bool UsesCarriedPredictiveArtifacts()
        {
            return true;
        }

        /// <summary>
        /// Both live modes turn delayed footprint entries off; every other mode uses the
        /// AllowDelayedFootprintEntry setting.
        /// </summary>
        private bool EffectiveAllowDelayedFootprintEntry
        {
            get
            {
                switch (GetEffectiveRunMode())
                {
                    case StrategyRunMode.LiveStrict:
                    case StrategyRunMode.LivePredictive:
                        return false;
                    default:
                        return AllowDelayedFootprintEntry;
                }
            }
        }

        /// <summary>
        /// The live modes force zero delayed-entry bars; other modes use MaxDelayedEntryBars.
        /// </summary>
        private int EffectiveMaxDelayedEntryBars
        {
            get
            {
                switch (GetEffectiveRunMode())
                {
                    case StrategyRunMode.LiveStrict:
                    case StrategyRunMode.LivePredictive:
                        return 0;
                    default:
                        return MaxDelayedEntryBars;
                }
            }
        }

        /// <summary>
        /// The live modes allow no deviation for delayed entries; other modes use
        /// MaxDelayedEntryDeviationTicks.
        /// </summary>
        private int EffectiveMaxDelayedEntryDeviationTicks
        {
            get
            {
                switch (GetEffectiveRunMode())
                {
                    case StrategyRunMode.LiveStrict:
                    case StrategyRunMode.LivePredictive:
                        return 0;
                    default:
                        return MaxDelayedEntryDeviationTicks;
                }
            }
        }

        /// <summary>
        /// Only LiveStrict turns footprint retries off. LivePredictive keeps
        /// MaxFootprintRetryCount, unlike the other effective settings.
        /// </summary>
        private int EffectiveMaxFootprintRetryCount
        {
            get
            {
                if (GetEffectiveRunMode() == StrategyRunMode.LiveStrict)
                    return 0;
                return MaxFootprintRetryCount;
            }
        }

        /// <summary>
        /// Both live modes turn the fast footprint retry off; other modes use
        /// EnableFastFootprintRetry.
        /// </summary>
        private bool EffectiveEnableFastFootprintRetry
        {
            get
            {
                switch (GetEffectiveRunMode())
                {
                    case StrategyRunMode.LiveStrict:
                    case StrategyRunMode.LivePredictive:
                        return false;
                    default:
                        return EnableFastFootprintRetry;
                }
            }
        }

        private bool AllowsDelayedFootprintMarketEntry
        {
            // UsesCarriedPredictiveArtifacts returns true, so this follows
            // EffectiveAllowDelayedFootprintEntry.
            get { return EffectiveAllowDelayedFootprintEntry && UsesCarriedPredictiveArtifacts(); }
        }

        /// <summary>
        /// A configured LivePredictive is rewritten to LiveStrict on the property itself, and the
        /// mode that ends up applied is logged either way.
        /// </summary>
        private void ApplyRunModeAndRemapLivePredictive()
        {
            if (StrategyRunMode == StrategyRunMode.LivePredictive)
            {
                StrategyRunMode = StrategyRunMode.LiveStrict;
                LogStartup("RunMode remapped: LivePredictive -> LiveStrict");
            }
            LogStartup($"RunMode applied: {StrategyRunMode}");
        }

        /// <summary>
        /// Logs the effective mode once per reset, or again when forceDetectionLabel is set. The
        /// backtest model appears only when the mode is Backtest; otherwise the line shows "n/a".
        /// </summary>
        private void LogModeStartup(bool forceDetectionLabel = false)
        {
            if (_modeStartupLogged && !forceDetectionLabel)
                return;
            _modeStartupLogged = true;
            var mode = GetEffectiveRunMode();
            var detection = mode == StrategyRunMode.Backtest ? BacktestExecutionModel.ToString() : "n/a";
            LogPredictive(
                $"Mode selected: {mode} | BacktestModel={detection} | FootprintMode={PredictiveFootprintMode}");
        }

        /// <summary>
        /// For example, a long setup whose C4 is bar 120 gets the id "PRED-C4-120-Long". Bar and
        /// direction together make the key for _handledSignalIds.
        /// </summary>
        private static string BuildSetupId(int setupBarIndex, TradeDirection direction)
        {
            return $"PRED-C4-{setupBarIndex}-{direction}";
        }

        /// <summary>
        /// Places the stop beyond the C4 close by PredictiveEntryOffsetTicks. Example: a tick of 0.25, 2
        /// offset ticks and a long C4 close of 100 give an entry of 100.50.
        /// </summary>
        private decimal CalculatePredictedEntryPrice(TradeDirection direction, decimal c4Price)
        {
            // A short uses the same offset below the close. The sum is passed through RoundToTick.
            var tickSize = GetTickSize();
            var offset = PredictiveEntryOffsetTicks * tickSize;
            return RoundToTick(direction == TradeDirection.Long
                ? c4Price + offset
                : c4Price - offset);
        }

        /// <summary>
        /// The target sits RiskRewardRatio times the entry-to-stop distance beyond the entry.
        /// Example for a long: entry 100.50, stop 99.75 and a ratio of 2 give 100.50 + 0.75 × 2 =
        /// 102.00. For a short with entry 99.50 and stop 100.25, the target is 98.00. The result is
        /// not rounded here.
        /// </summary>
        private decimal CalculatePredictedTakeProfitPrice(TradeDirection direction, decimal predictedEntryPrice, decimal stopPrice)
        {
            if (direction == TradeDirection.Long)
                return predictedEntryPrice + (predictedEntryPrice - stopPrice) * RiskRewardRatio;

            return predictedEntryPrice - (stopPrice - predictedEntryPrice) * RiskRewardRatio;
        }

        /// <summary>
        /// The stop-limit price lies beyond the trigger by PredictiveStopLimitOffsetTicks. When
        /// that setting is 0 or less, MaxPredictiveEntrySlippageTicks is used instead, and a
        /// negative value is clamped to 0. Example: 4 ticks at 0.25 puts a long limit 1.00 above
        /// the entry.
        /// </summary>
        private decimal ComputePredictiveStopLimitPrice(TradeDirection direction, decimal predictedEntryPrice)
        {
            var tickSize = GetTickSize();
            var limitTicks = PredictiveStopLimitOffsetTicks > 0 ? PredictiveStopLimitOffsetTicks : MaxPredictiveEntrySlippageTicks;
            var offset = (decimal)Math.Max(0, limitTicks) * tickSize;
            return RoundToTick(direction == TradeDirection.Long
                ? predictedEntryPrice + offset
                : predictedEntryPrice - offset);
        }

        private decimal AdjustStopEntryPriceToTickSize(TradeDirection direction, decimal entryPrice, IndicatorCandle c4)
        {
            var tickSize = GetTickSize();
            // With no usable tick size, the price comes back unadjusted and unrounded.
            if (tickSize <= 0m)
                return entryPrice;

            var adjustedPrice = entryPrice;
            // Only on realtime bars with AllowCriticalSlTpAdjustments set is the entry pulled to
            // one tick inside the C4 range. Example: a long entry of 100.50, a C4 low of 99.00 and
            // a tick of 0.25 give min(100.50, 99.25) = 99.25.
            if (AllowCriticalSlTpAdjustments && IsRealtimePortionOfMixedProcess())
            {
                adjustedPrice = direction == TradeDirection.Long
                    ? Math.Min(entryPrice, c4.Low + tickSize)
                    : Math.Max(entryPrice, c4.High - tickSize);
            }

            return RoundToTick(adjustedPrice);
        }

        private bool IsClearBullishC1ToC4DownCandles(IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4)
        {
            // C1 to C3 must each close below their open and C4 above its open. A candle with an
            // equal open and close fails the pattern.
            return c1.Close < c1.Open && c2.Close < c2.Open && c3.Close < c3.Open && c4.Close > c4.Open;
        }

        private bool IsClearBearishC1ToC4UpCandles(IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4)
        {
            // Mirror of the long pattern: three candles closing above their open, then a C4
            // closing below its open.
            return c1.Close > c1.Open && c2.Close > c2.Open && c3.Close > c3.Open && c4.Close < c4.Open;
        }

        private bool IsC5ConfirmingLongBreak(IndicatorCandle c1, IndicatorCandle c5)
        {
            // C5 must close above its own open and above the open of C1. Example: C1 opens at
            // 101.00, so a green C5 closing at 100.75 does not confirm.
            return c5.Close > c5.Open && c5.Close > c1.Open;
        }

        private bool IsC5ConfirmingShortBreak(IndicatorCandle c1, IndicatorCandle c5)
        {
            // C5 must close below its own open and below the open of C1.
            return c5.Close < c5.Open && c5.Close < c1.Open;
        }

        private bool IsC1ToC5ReversalPattern(int barIndex)
        {
            // barIndex is C5 here, so four earlier bars are needed.
            if (barIndex < 4)
                return false;

            var c1 = GetCandle(barIndex - 4);
            var c2 = GetCandle(barIndex - 3);
            var c3 = GetCandle(barIndex - 2);
            var c4 = GetCandle(barIndex - 1);
            var c5 = GetCandle(barIndex);

            var longPattern = IsClearBullishC1ToC4DownCandles(c1, c2, c3, c4) && IsC5ConfirmingLongBreak(c1, c5);
            var shortPattern = IsClearBearishC1ToC4UpCandles(c1, c2, c3, c4) && IsC5ConfirmingShortBreak(c1, c5);
            return longPattern || shortPattern;
        }

        private bool HasMinimumBarsBetweenTrades(int barIndex)
        {
            // A difference of exactly MinBarsBetweenEntries still counts as too close; the
            // gap must be strictly greater.
            if (_lastProcessedSetupBar >= 0 && barIndex - _lastProcessedSetupBar <= MinBarsBetweenEntries)
                return false;

            if (IsRealtimePortionOfMixedProcess())
            {
                if (lastEntryBar >= 0 && barIndex - lastEntryBar <= MinBarsBetweenEntries)
                    return false;
            }
            else if (lastEntryBar >= 0 && barIndex - lastEntryBar <= MinBarsBetweenEntries)
                return false;

            return true;
        }

        /// <summary>
        /// True once no new entry may start: the daily limit has halted trading, or a trade is
        /// already open.
        /// </summary>
        private bool IsNewEntryBlocked()
        {
            // Only one trade may be open at a time; a halted day blocks entries until a reset
            // clears simHalted.
            return simHalted || activeTrade != null;
        }

        private bool TryValidatePredictiveSetup(
            int barIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            out bool longSideValidPass,
            out bool shortSideValidPass)
        {
            // Both sides start as passing, and each filter can only clear them. The method returns
            // true when at least one side survives every filter.
            longSideValidPass = true;
            shortSideValidPass = true;

            if (PredictiveVolumeDeltaScope != PredictiveVolumeDeltaScope.DisabledInPredictive)
            {
                var totalVolume = c1.Volume + c2.Volume + c3.Volume + c4.Volume;
                var totalDelta = c1.Delta + c2.Delta + c3.Delta + c4.Delta;
                // With the partial-C5 scope, the bar after C4 is added to the sums only when it
                // exists. While C5 is still forming, its volume and delta so far are included.
                if (PredictiveVolumeDeltaScope == PredictiveVolumeDeltaScope.C1ToC4PlusPartialC5
                    && IsValidBar(barIndex + 1))
                {
                    var c5 = GetCandle(barIndex + 1);
                    totalVolume += c5.Volume;
                    totalDelta += c5.Delta;
                }

                // The volume limit applies to both sides at once. A total equal to MinTotalVolume
                // also rejects, for example 1000 against a limit of 1000, and a limit of 0 turns
                // the check off.
                if (EnableVolumeFilter
                    && MinTotalVolume > 0m
                    && totalVolume <= MinTotalVolume)
                {
                    return false;
                }

                // Delta decides each side on its own: a total below DeltaLongMinThreshold clears
                // long, and one above DeltaShortMaxThreshold clears short.
                if (EnableDeltaLongFilter && totalDelta < DeltaLongMinThreshold)
                    longSideValidPass = false;
                if (EnableDeltaShortFilter && totalDelta > DeltaShortMaxThreshold)
                    shortSideValidPass = false;
            }

            // Returning here when both sides already failed skips the z-score and footprint work.
            if (!longSideValidPass && !shortSideValidPass)
                return false;

            ApplyZScoreBandFilter(barIndex, ref longSideValidPass, ref shortSideValidPass);
            ApplyFootprintModeAdjustment(barIndex, c1, c2, c3, c4, ref longSideValidPass, ref shortSideValidPass);
            return longSideValidPass || shortSideValidPass;
        }

        private void ApplyFootprintModeAdjustment(
            int c4BarIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            ref bool longSideValidPass,
            ref bool shortSideValidPass)
        {
            // With the footprint filter off, every predictive footprint mode is skipped.
            if (FootprintFilterMode == FootprintFilterMode.Off)
                return;

            // The C1ToC4 modes judge the four setup bars right away. RequireRealtimeReadyOnly does
            // the same on history bars. On realtime bars it runs the full readiness check instead,
            // where DataNotReady counts as a failure just like Fail.
            switch (PredictiveFootprintMode)
            {
                case PredictiveFootprintMode.DisableFootprintForPredictiveEntry:
                    LogPredictive($"Footprint mode used: {PredictiveFootprintMode.DisableFootprintForPredictiveEntry} (skipped)");
                    break;
                case PredictiveFootprintMode.UseC1ToC4Only:
                case PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill:
                    ApplyC1ToC4HistoricalFootprintFilters(c4BarIndex, c1, c2, c3, c4, ref longSideValidPass, ref shortSideValidPass);
                    LogPredictive($"Footprint mode used: {PredictiveFootprintMode} | C4bar={c4BarIndex}");
                    break;
                case PredictiveFootprintMode.RequireRealtimeReadyOnly:
                    if (!IsRealtimePortionOfMixedProcess())
                    {
                        ApplyC1ToC4HistoricalFootprintFilters(c4BarIndex, c1, c2, c3, c4, ref longSideValidPass, ref shortSideValidPass);
                        return;
                    }

                    var longFoot = BuildC4FootprintPatternCheck(c4BarIndex, TradeDirection.Long, c4);
                    var shortFoot = BuildC4FootprintPatternCheck(c4BarIndex, TradeDirection.Short, c4);
                    if (longFoot.Status != FootprintCheckStatus.Pass)
                        longSideValidPass = false;
                    if (shortFoot.Status != FootprintCheckStatus.Pass)
                        shortSideValidPass = false;
                    LogPredictive($"Footprint mode used: RequireRealtimeReadyOnly | L={longFoot.Status} S={shortFoot.Status}");
                    break;
            }
        }

        private void ApplyC1ToC4HistoricalFootprintFilters(
            int c4BarIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            ref bool longSideValidPass,
            ref bool shortSideValidPass)
        {
            if (FootprintFilterMode == FootprintFilterMode.Off)
                return;

            // C2 and C3 bar indices only feed the profile and pattern lookups; the candles passed
            // in are used only for the C4 delta.
            var c1Bar = c4BarIndex - 3;
            var c2Bar = c4BarIndex - 2;
            var c3Bar = c4BarIndex - 1;
            if (!IsValidBar(c1Bar) || !IsValidBar(c4BarIndex))
                return;

            // Having any price levels on any of the four bars is enough to run the pattern checks.
            var anyProfile = GetPriceLevels(c1Bar).Count > 0
                || GetPriceLevels(c2Bar).Count > 0
                || GetPriceLevels(c3Bar).Count > 0
                || GetPriceLevels(c4BarIndex).Count > 0;
            // When none of the four bars has a profile, both sides fail unless
            // FootprintFailOpen is set, in which case both are left as they were.
            if (!anyProfile)
            {
                if (!FootprintFailOpen)
                {
                    longSideValidPass = false;
                    shortSideValidPass = false;
                }
                return;
            }

            // Each side is looked for across all four bars, absorption at lows and highs and
            // imbalances in each direction. The discarded out values are not needed here.
            var longAbsorption = FindLowAbsorption(c1Bar, c2Bar, c3Bar, c4BarIndex, c4BarIndex, out _);
            var shortAbsorption = FindHighAbsorption(c1Bar, c2Bar, c3Bar, c4BarIndex, c4BarIndex, out _);
            var longImbalance = FindBullishImbalance(c1Bar, c2Bar, c3Bar, c4BarIndex, c4BarIndex, out _, out _);
            var shortImbalance = FindBearishImbalance(c1Bar, c2Bar, c3Bar, c4BarIndex, c4BarIndex, out _, out _);
            // The C4 delta sign acts as a third way to pass, but only in the ImbalanceOrAbsorption
            // mode.
            var longPa = c4.Delta > 0m;
            var shortPa = c4.Delta < 0m;

            var longOk = true;
            var shortOk = true;
            // A FootprintFilterMode not listed here leaves both sides passing. The results can
            // only clear the flags passed in, never set them back to true.
            switch (FootprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    longOk = longImbalance;
                    shortOk = shortImbalance;
                    break;
                case FootprintFilterMode.AbsorptionOnly:
                    longOk = longAbsorption;
                    shortOk = shortAbsorption;
                    break;
                case FootprintFilterMode.ImbalanceOrAbsorption:
                    longOk = longImbalance || longAbsorption || longPa;
                    shortOk = shortImbalance || shortAbsorption || shortPa;
                    break;
                case FootprintFilterMode.ImbalanceAndAbsorption:
                    longOk = longImbalance && longAbsorption;
                    shortOk = shortImbalance && shortAbsorption;
                    break;
            }

            if (!longOk)
                longSideValidPass = false;
            if (!shortOk)
                shortSideValidPass = false;
        }

        /// <summary>
        /// Gives a Pass, Fail or DataNotReady verdict for one direction, so callers can tell
        /// missing data apart from a failed pattern.
        /// </summary>
        private FootprintCheckResult BuildC4FootprintPatternCheck(int c4BarIndex, TradeDirection direction, IndicatorCandle c4)
        {
            var result = new FootprintCheckResult
            {
                BarIndex = c4BarIndex,
                Direction = direction
            };

            if (FootprintFilterMode == FootprintFilterMode.Off)
            {
                // The Off result does not set BarIndex or Direction.
                return new FootprintCheckResult { Status = FootprintCheckStatus.Pass, Reason = "FilterOff" };
            }

            var c1Bar = c4BarIndex - 3;
            if (!IsValidBar(c1Bar) || !IsValidBar(c4BarIndex))
                return new FootprintCheckResult { Status = FootprintCheckStatus.DataNotReady, Reason = "InvalidBars" };

            // Predictive setup context must wait for C1-C4 to be ready, not only C4.
            for (var b = c1Bar; b <= c4BarIndex; b++)
            {
                string reason;
                if (!ValidateFootprintData(b, out reason))
                    return new FootprintCheckResult { Status = FootprintCheckStatus.DataNotReady, Reason = $"Bar{b}:{reason}" };
            }

            var longOk = true;
            var shortOk = true;
            ApplyC1ToC4HistoricalFootprintFilters(
                c4BarIndex,
                GetCandle(c1Bar),
                GetCandle(c4BarIndex - 2),
                GetCandle(c4BarIndex - 1),
                c4,
                ref longOk,
                ref shortOk);

            // The historical filter judges both sides, and only the one asked for decides the
            // result.
            var passed = direction == TradeDirection.Long ? longOk : shortOk;
            result.Status = passed ? FootprintCheckStatus.Pass : FootprintCheckStatus.Fail;
            result.Reason = passed ? "Pass" : "ConditionsNotMet";
            return result;
        }

        /// <summary>
        /// Looks at the bar just completed as C4. It returns early when an order is already
        /// pending, so a second setup cannot replace it. When both sides pass, the long side is
        /// checked first, so a long takes precedence.
        /// </summary>
        private void TryDetectLivePredictiveSetup(int barIndex)
        {
            if (!IsLicenseActive) return;
            if (!UseLivePredictiveModel())
                return;

            if (_pendingPredictive != null)
                return;

            if (barIndex < 3)
                return;

            var c1 = GetCandle(barIndex - 3);
            var c2 = GetCandle(barIndex - 2);
            var c3 = GetCandle(barIndex - 1);
            var c4 = GetCandle(barIndex);

            bool longSideValid;
            bool shortSideValid;
            if (!TryValidatePredictiveSetup(barIndex, c1, c2, c3, c4, out longSideValid, out shortSideValid))
            {
                LogPredictive($"Filters fail at C4 bar={barIndex}");
                return;
            }

            if (EnableLong && longSideValid && IsClearBullishC1ToC4DownCandles(c1, c2, c3, c4))
            {
                LogPredictive("Predictive setup detected | LONG");
                TryQueueLivePredictiveSetup(barIndex, TradeDirection.Long, c4);
                return;
            }

            if (EnableShort && shortSideValid && IsClearBearishC1ToC4UpCandles(c1, c2, c3, c4))
            {
                LogPredictive("Predictive setup detected | SHORT");
                TryQueueLivePredictiveSetup(barIndex, TradeDirection.Short, c4);
            }
        }

        /// <summary>
        /// Turns a detected setup into the single virtual pending order. The checks run in this
        /// order: duplicate id, bar spacing, entry block, geometry, stop bounds, size. Any failed
        /// check leaves no trace except the skip log.
        /// </summary>
        private void TryQueueLivePredictiveSetup(int setupBarIndex, TradeDirection direction, IndicatorCandle c4)
        {
            if (!IsLicenseActive) return;
            var setupId = BuildSetupId(setupBarIndex, direction);

            if (_handledSignalIds.Contains(setupId))
                return;

            if (!HasMinimumBarsBetweenTrades(setupBarIndex))
            {
                LogPredictive($"Predictive skipped: MinBarBetweenEntries | bar={setupBarIndex}");
                return;
            }

            if (IsNewEntryBlocked())
                return;

            // The entry is computed from the close and then possibly tightened. The stop is the C4
            // extreme, and the target is measured from the adjusted entry. Example: entry 100.50,
            // stop 99.00, tick 0.25 and a ratio of 2 give 6 stop ticks and 12 target ticks.
            var predictedEntryPrice = CalculatePredictedEntryPrice(direction, c4.Close);
            var predictedStopPrice = direction == TradeDirection.Long ? c4.Low : c4.High;
            predictedEntryPrice = AdjustStopEntryPriceToTickSize(direction, predictedEntryPrice, c4);
            predictedStopPrice = RoundToTick(predictedStopPrice);
            var predictedTakeProfitPrice = RoundToTick(CalculatePredictedTakeProfitPrice(direction, predictedEntryPrice, predictedStopPrice));

            // Cancel the virtual model instead of drawing 0-tick geometry.
            var tickSize = GetTickSize();
            var slTicks = direction == TradeDirection.Long
                ? PriceToTicks(predictedEntryPrice - predictedStopPrice, tickSize)
                : PriceToTicks(predictedStopPrice - predictedEntryPrice, tickSize);
            var tpTicks = direction == TradeDirection.Long
                ? PriceToTicks(predictedTakeProfitPrice - predictedEntryPrice, tickSize)
                : PriceToTicks(predictedEntryPrice - predictedTakeProfitPrice, tickSize);
            if (slTicks <= 0 || tpTicks <= 0)
                return;

            // A stop shorter than MinStopTicks, or longer than MaxStopTicks, rejects the setup; 0
            // disables either bound.
            if (MinStopTicks > 0 && slTicks < MinStopTicks)
                return;
            if (MaxStopTicks > 0 && slTicks > MaxStopTicks)
                return;

            // The lot count comes from the tick distances; a size of zero or less rejects the
            // setup.
            var plannedLots = GetOrderQuantity(slTicks, tpTicks);
            if (plannedLots <= 0)
                return;

            // The signal arrow sits 40% of the C4 range beyond the extreme. Example: a range of
            // 2.00 places a long arrow 0.80 below the C4 low.
            var barHeight      = c4.High - c4.Low;
            var arrowOffset    = barHeight * 0.4m;

            // ExpiryBar is the setup bar plus PredictiveOrderExpiryBars; with setup bar 50 and 3
            // expiry bars, the order lives through bar 53. The trigger is first expected on the
            // bar after the setup.
            var virtualOrder = new PredictivePendingOrder
            {
                Id                 = setupId,
                Direction          = direction,
                SetupBarIndex      = setupBarIndex,
                ExpectedTriggerBarIndex = setupBarIndex + 1,
                ExpiryBar          = setupBarIndex + PredictiveOrderExpiryBars,
                ExpiryBars         = PredictiveOrderExpiryBars,
                C4High             = c4.High,
                C4Low              = c4.Low,
                C4Close            = c4.Close,
                PredictedEntryPrice= predictedEntryPrice,
                StopLossPrice      = predictedStopPrice,
                TakeProfitPrice    = predictedTakeProfitPrice,
                ArrowOffset        = arrowOffset,
                PlannedLots        = plannedLots,
                Status             = PredictivePendingStatus.Pending,
                TradeId            = IsRealtimePortionOfMixedProcess()
                    ? $"3+4-PRED-{DateTime.UtcNow:yyyyMMddHHmmssfff}-B{setupBarIndex}"
                    : $"HIST-PRED-{setupBarIndex}-{direction}-{tradeCounter + 1}"
            };

            // The id is recorded together with the order, so a repeat call on the same bar and
            // direction returns at the first check.
            _pendingPredictive = virtualOrder;
            _handledSignalIds.Add(setupId);

            if (direction == TradeDirection.Long)
                longSignalSeries[setupBarIndex] = c4.Low - arrowOffset;
            else
                shortSignalSeries[setupBarIndex] = c4.High + arrowOffset;

            UpdatePredictiveDebugCounters(setupBarIndex, direction, false);
            QueueOrUpdatePredictiveModelCard(virtualOrder);
            LogPredictive($"Virtual predictive pending | fill watch from bar {setupBarIndex + 1}");
            RedrawChart();
        }

        private void QueueOrUpdatePredictiveModelCard(PredictivePendingOrder order)
        {
            if (!ShowPredictivePendingCards)
                return;

            // Both tick counts are measured from the order's predicted entry. The target ticks are
            // overwritten after a fill, because the target is then recomputed from the real fill.
            var tickSize = GetTickSize();
            var slTicks = order.Direction == TradeDirection.Long
                ? PriceToTicks(order.PredictedEntry - order.StopLoss, tickSize)
                : PriceToTicks(order.StopLoss - order.PredictedEntry, tickSize);
            var tpTicks = order.Direction == TradeDirection.Long
                ? PriceToTicks(order.TakeProfit - order.PredictedEntry, tickSize)
                : PriceToTicks(order.PredictedEntry - order.TakeProfit, tickSize);
            var annotation = new TradeAnnotation
            {
                TradeId = order.TradeId,
                TradeNo = ++tradeCounter,
                Source = AnnotationSource.Model,
                Status = AnnotationStatus.EntrySubmitted,
                EntryBar = order.SetupBar,
                EntryTime = GetCandle(order.SetupBar).Time,
                Direction = order.Direction,
                EntryPrice = order.PredictedEntry,
                StopLoss = order.StopLoss,
                TakeProfit = order.TakeProfit,
                Lots = order.PlannedLots,
                StopLossTicks = slTicks,
                TakeProfitTicks = tpTicks,
                SumWinTicksAtEntry = totalTicksWon,
                SumLossTicksAtEntry = totalTicksLost,
                RunModeUsed = StrategyRunMode.LivePredictive,
                CardLabel = "MODEL",
                PredictedEntryPrice = order.PredictedEntryPrice,
                C4ReferencePrice = order.C4Close,
                EntryOrderType = $"Virtual {(order.Direction == TradeDirection.Long ? "Buy Stop" : "Sell Stop")}",
                ExpiryBar = order.ExpiryBar,
                IsPredictivePending = true
            };

            // The order keeps the annotation so that later fills and cancels can update this card
            // directly.
            order.Annotation = annotation;
            // The add is made under markersLock, like the other marker collections.
            lock (markersLock) modelTradeAnnotations.Add(annotation);
            RedrawChart();
        }

        /// <summary>
        /// A fill call counts only the fill; otherwise the setup counter for the direction is
        /// raised.
        /// </summary>
        private void UpdatePredictiveDebugCounters(int setupBarIndex, TradeDirection direction, bool filled)
        {
            if (filled)
                _predictiveFilledCount++;
            else if (direction == TradeDirection.Long)
                _predictiveLongSetupCount++;
            else
                _predictiveShortSetupCount++;
            LogPredictive($"Predictive counters | bar={setupBarIndex} L={_predictiveLongSetupCount} S={_predictiveShortSetupCount} F={_predictiveFilledCount}");
        }

        /// <summary>
        /// Runs on each bar while an order is pending. Realtime bars first pass the session, risk,
        /// expiry and structure checks. No bar at or before the setup bar can fill the order. On
        /// later bars the trigger, the limit and an opposite break are all tested against the
        /// candle's high and low.
        /// </summary>
        private void TryFillPredictiveVirtualOrder(int barIndex)
        {
            if (!IsLicenseActive) return;
            if (_pendingPredictive == null)
                return;

            var pending = _pendingPredictive;

            if (IsRealtimePortionOfMixedProcess())
            {
                EvaluatePredictivePendingCandle(barIndex, pending);
                // Each check may cancel the order; stopping as soon as _pendingPredictive is null
                // keeps a cancelled order from being filled.
                if (_pendingPredictive == null)
                    return;

                EvaluatePredictivePendingStructureBreak(barIndex, pending);
                if (_pendingPredictive == null)
                    return;
            }

            if (barIndex <= pending.SetupBar)
                return;

            EvaluatePredictivePendingCandle(barIndex, pending);
            if (_pendingPredictive == null)
                return;

            var candle = TryGetCandle(barIndex);
            if (candle == null)
                return;

            var tickSize = GetTickSize();
            // An opposite break is a move through the other C4 extreme by the buffer. Example: a
            // C4 low of 99.00, 2 buffer ticks and a tick of 0.25 break a long at a low of 98.50 or
            // below.
            var breakClearance = (decimal)OppositeBreakBufferTicks * tickSize;
            var opposite = CancelPredictiveOrderOnOppositeBreak
                && (pending.Direction == TradeDirection.Long
                    ? candle.Low <= pending.C4Low - breakClearance
                    : candle.High >= pending.C4High + breakClearance);

            bool trigger;
            bool limitReachable;
            decimal limitPrice;
            if (pending.Direction == TradeDirection.Long)
            {
                // A long triggers when the high reaches the entry. For a stop-limit, the low must
                // also reach the limit. For example, with an entry of 100.50 and 4 limit ticks,
                // the limit is 101.50.
                trigger = candle.High >= pending.PredictedEntry;
                limitPrice = pending.PredictedEntry + (decimal)PredictiveStopLimitOffsetTicks * tickSize;
                limitReachable = candle.Low <= limitPrice;
            }
            else
            {
                trigger = candle.Low <= pending.PredictedEntry;
                limitPrice = pending.PredictedEntry - (decimal)PredictiveStopLimitOffsetTicks * tickSize;
                limitReachable = candle.High >= limitPrice;
            }

            var isStopLimit = PredictiveEntryOrderType == PredictiveEntryOrderType.StopLimit;
            // A stop-market order fills on the trigger alone; a stop-limit needs both the trigger
            // and a reachable limit.
            var fillLeg = isStopLimit ? trigger && limitReachable : trigger;

            // A break on a bar without a fill always cancels. When break and fill share a bar, the
            // Conservative and IgnoreAmbiguous policies cancel, and any other policy lets the fill
            // go ahead.
            if (opposite)
            {
                if (!fillLeg)
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.OppositeBreak, "backtest structure break");
                    return;
                }

                if (SameBarFillPolicy == SameBarFillPolicy.ConservativeStopFirst)
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (Conservative)");
                    return;
                }

                if (SameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (IgnoreAmbiguous)");
                    return;
                }
            }

            if (!fillLeg)
            {
                // A stop-limit that triggered but could not reach its limit is cancelled at once
                // as slippage and does not stay open.
                if (isStopLimit && trigger && !limitReachable)
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.SlippageExceeded, $"backtest StopLimit not fillable @ bar {barIndex}");
                    return;
                }

                // Here an unfilled order expires already on its expiry bar.
                // EvaluatePredictivePendingCandle only cancels on the bar after it.
                if (barIndex >= pending.ExpiryBar)
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.Expired, "backtest expiry");
                }
                return;
            }

            // A bar that opens beyond the entry fills at the open. Example: a long entry of 100.50
            // with an open of 100.75 fills at 100.75. A stop-limit caps this at the limit, so with
            // a limit of 101.00, an open of 101.25 fills at 101.00.
            var fillPrice = pending.PredictedEntry;
            if (pending.Direction == TradeDirection.Long && candle.Open > pending.PredictedEntry)
                fillPrice = candle.Open;
            if (pending.Direction == TradeDirection.Short && candle.Open < pending.PredictedEntry)
                fillPrice = candle.Open;
            if (isStopLimit)
            {
                fillPrice = pending.Direction == TradeDirection.Long
                    ? Math.Min(fillPrice, limitPrice)
                    : Math.Max(fillPrice, limitPrice);
            }
            fillPrice = RoundToTick(fillPrice);
            ExecutePredictiveVirtualOrder(barIndex, pending, fillPrice, carried: false);
        }

        /// <summary>
        /// Cancels the pending order when the candle is outside the trading session, when the daily
        /// limit has halted trading, or when the order is past its expiry bar. Each cancel returns
        /// so that only one reason is recorded.
        /// </summary>
        private void EvaluatePredictivePendingCandle(int barIndex, PredictivePendingOrder pending)
        {
            var candle = GetCandle(barIndex);
            if (UseTradingSession && !IsWithinSessionTime(candle.Time))
            {
                CancelPredictivePendingOrTrade(PredictiveCancelReason.SessionEnd, "session end");
                return;
            }

            if (simHalted)
            {
                CancelPredictivePendingOrTrade(PredictiveCancelReason.RiskLimit, "daily limit");
                return;
            }

            // The order stays valid through its expiry bar, so a fill on that bar is still
            // checked; it expires on the bar after, and never on the bar that created it.
            if (barIndex > pending.ExpiryBar && barIndex > pending.SetupBar)
                CancelPredictivePendingOrTrade(PredictiveCancelReason.Expired, $"bar>{pending.ExpiryBar}");
        }

        private void EvaluatePredictivePendingStructureBreak(int barIndex, PredictivePendingOrder pending)
        {
            // Only orders marked LiveOrderSubmitted are checked; other orders are handled by the
            // break test inside TryFillPredictiveVirtualOrder.
            if (!CancelPredictiveOrderOnOppositeBreak)
                return;
            if (!pending.LiveOrderSubmitted)
                return;

            var candle = GetCandle(barIndex);
            var breakClearance = (decimal)OppositeBreakBufferTicks * GetTickSize();
            if (pending.Direction == TradeDirection.Long && candle.Low <= pending.C4Low - breakClearance)
            {
                CancelPredictivePendingOrTrade(PredictiveCancelReason.OppositeBreak, "structure break");
            }
            else if (pending.Direction == TradeDirection.Short && candle.High >= pending.C4High + breakClearance)
            {
                CancelPredictivePendingOrTrade(PredictiveCancelReason.OppositeBreak, "structure break");
            }
        }

        /// <summary>
        /// Runs the candle checks, then the structure break, and stops as soon as the order is
        /// gone.
        /// </summary>
        private void EvaluatePredictiveOpenTrade(int barIndex, PredictivePendingOrder pending)
        {
            EvaluatePredictivePendingCandle(barIndex, pending);
            if (_pendingPredictive == null)
                return;

            EvaluatePredictivePendingStructureBreak(barIndex, pending);
        }

        /// <summary>
        /// Does nothing when no order is pending. Expiry gets the Expired status, and every other
        /// reason gets Cancelled.
        /// </summary>
        private void CancelPredictivePendingOrTrade(PredictiveCancelReason reason, string detail)
        {
            if (_pendingPredictive == null)
                return;

            var pending = _pendingPredictive;
            LogPredictive($"Virtual pending cancelled: {reason} | {detail}");
            LogStartup($"PRED_CANCELLED | {pending.TradeId} | {reason} | {detail}");
            pending.Status = reason == PredictiveCancelReason.Expired
                ? PredictivePendingStatus.Expired
                : PredictivePendingStatus.Cancelled;
            pending.CancelReason = reason;
            pending.CancelReasonText = detail;

            // The card is closed and marked with the reason. It stays on the chart only when
            // ShowCancelledPredictiveCards is set.
            if (pending.Annotation != null)
            {
                pending.Annotation.Status = AnnotationStatus.Cancelled;
                pending.Annotation.CancelReason = reason;
                pending.Annotation.CancelReasonText = detail;
                pending.Annotation.IsPredictivePending = false;
                pending.Annotation.IsClosed = true;
                if (!ShowCancelledPredictiveCards)
                    modelTradeAnnotations.Remove(pending.Annotation);
            }

            // Clearing the pending order also clears _activeSignal and the start-trading flag.
            _pendingPredictive = null;
            _startTradingAllowed = false;
            LogStartupOnce("virtual predictive cancelled");
            _activeSignal = null;
            RedrawChart();
        }

        /// <summary>
        /// Turns a triggered order into a fill. Too much slippage cancels it, except for carried
        /// stop-market orders. The target is recomputed from the actual fill, and the entry markers
        /// are updated. A fill that is not carried then opens the virtual trade.
        /// </summary>
        private void ExecutePredictiveVirtualOrder(int barIndex, PredictivePendingOrder pending, decimal fillPrice, bool carried)
        {
            if (!IsLicenseActive) return;
            var actualFill = fillPrice;
            var tickSize = GetTickSize();
            // Slippage is the absolute tick distance from the predicted entry. Example: a
            // predicted 100.50 filled at 101.00 with a tick of 0.25 gives 2 ticks, and a maximum
            // of 1 cancels the order. A maximum of 0 turns the check off.
            var slippageTicks = tickSize > 0m
                ? PriceToTicks(Math.Abs(actualFill - pending.PredictedEntry), tickSize)
                : 0;
            if (MaxPredictiveEntrySlippageTicks > 0 && slippageTicks > MaxPredictiveEntrySlippageTicks)
            {
                if (carried && PredictiveEntryOrderType == PredictiveEntryOrderType.StopMarket)
                {
                    // Accept slippage at real fill — do not cancel / reverse signal.
                    LogPredictive($"Slippage {slippageTicks}t exceeds max (StopMarket — post-fill only)");
                }
                else
                {
                    CancelPredictivePendingOrTrade(PredictiveCancelReason.SlippageExceeded, $"slippage {slippageTicks}t");
                    return;
                }
            }

            // The stop stays at the C4 extreme and the target moves with the fill. Example: a long
            // fill of 100.75, a stop of 99.75 and a ratio of 2 give 102.75.
            var tpPrice = CalculatePredictedTakeProfitPrice(pending.Direction, actualFill, pending.StopLoss);
            pending.TakeProfit = tpPrice;

            if (pending.Annotation != null)
            {
                pending.Annotation.Status = AnnotationStatus.EntryFilled;
                pending.Annotation.IsPredictivePending = false;
                pending.Annotation.ActualFillPrice = actualFill;
                pending.Annotation.PredictedEntryPrice = pending.PredictedEntry;
                pending.Annotation.SlippageTicks = slippageTicks;
                pending.Annotation.FillTimeUtc = DateTime.UtcNow;
                pending.Annotation.EntryPrice = actualFill;
                pending.Annotation.EntryBar = barIndex;
                pending.Annotation.TakeProfit = tpPrice;
                pending.Annotation.TakeProfitTicks = pending.Direction == TradeDirection.Long
                    ? PriceToTicks(tpPrice - actualFill, tickSize)
                    : PriceToTicks(actualFill - tpPrice, tickSize);
            }

            pending.Status = PredictivePendingStatus.Filled;
            // These bar markers feed HasMinimumBarsBetweenTrades, so the next setup is suppressed
            // for MinBarsBetweenEntries bars after this fill.
            lastEntryBar = barIndex;
            _lastProcessedSetupBar = barIndex;
            _pendingPredictive = null;
            // A carried fill ends here: the order is recorded as filled, but no virtual trade is
            // opened.
            if (carried)
                return;

            OpenVirtualTrade(barIndex, pending.Direction, actualFill, pending.StopLoss, tpPrice, pending.PredictedEntry);
            UpdateFillBaseline(barIndex);
            if (PredictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
            {
                RunPostFillPredictiveFootprintValidationNow(barIndex, pending);
            }
        }

        /// <summary>
        /// OpenVirtualTrade already starts the new trade at its fill bar (LastProcessedBar), so
        /// there is nothing more to set here.
        /// </summary>
        private void UpdateFillBaseline(int fillBarIndex)
        {
        }

        /// <summary>
        /// Checks the footprint on the fill bar (C5) and writes the result to the order and its
        /// card. When the card is no longer linked to the order, it is looked up by trade id.
        /// </summary>
        private void RunPostFillPredictiveFootprintValidationNow(int fillBarIndex, PredictivePendingOrder pending)
        {
            var c5 = TryGetCandle(fillBarIndex);
            if (c5 == null)
                return;

            var check = CheckFootprint(fillBarIndex, pending.Direction, c5);
            var passed = check.Status == FootprintCheckStatus.Pass;
            pending.PostFillC5FootprintOk = passed;

            var annotation = pending.Annotation ?? FindTradeAnnotation(pending.TradeId);
            if (annotation != null)
                annotation.PostFillC5FootprintOk = passed;

            // A failed check leads to an exit only when PostFillValidationExit is set and a
            // trade is actually open.
            if (!passed && PostFillValidationExit)
            {
                if (activeTrade != null)
                {
                    LogPredictive("PostFillValidationExit enabled — requesting exit (C5 FP fail)");
                    // The exit is taken at the close of the fill bar with an external stop reason.
                    CloseVirtualTrade(fillBarIndex, GetCandle(fillBarIndex).Close, ExitReason.SlExternal, "C5 FP Validation Fail");
                }
            }
        }

        private TradeAnnotation FindTradeAnnotation(string tradeId)
        {
            // Searches newest first, model cards before live ones, so the latest card with a
            // matching id wins.
            for (var i = modelTradeAnnotations.Count - 1; i >= 0; i--)
            {
                if (modelTradeAnnotations[i].TradeId == tradeId)
                    return modelTradeAnnotations[i];
            }

            for (var i = liveTradeAnnotations.Count - 1; i >= 0; i--)
            {
                if (liveTradeAnnotations[i].TradeId == tradeId)
                    return liveTradeAnnotations[i];
            }

            return null;
        }

        /// <summary>
        /// Handles delayed entries for setups already queued, one bar after their C4. It needs
        /// LivePredictive as the effective mode, the footprint filter, delayed entry allowed and a
        /// bar that has closed.
        /// </summary>
        private void ProcessLivePredictiveCarriedOrder(int barIndex)
        {
            if (!IsLicenseActive) return;
            if (GetEffectiveRunMode() != StrategyRunMode.LivePredictive)
                return;
            if (!_useFootprintFilter || !AllowDelayedFootprintEntry)
                return;
            // Bars from CurrentBar on are still forming and are skipped, and at least bars 0 to 3
            // must exist as C1 to C4.
            if (barIndex < 4 || barIndex >= CurrentBar)
                return;

            // Do not process the in-progress bar — only closed C5 / later history.
            var confirmBar = barIndex - 1;
            if (confirmBar < 3)
                return;

            foreach (var direction in new[] { TradeDirection.Long, TradeDirection.Short })
            {
                var setupId = BuildSetupId(confirmBar, direction);
                // Only setups queued by TryQueueLivePredictiveSetup count, looked up by the id of
                // their C4 bar.
                if (!_handledSignalIds.Contains(setupId))
                    continue;

                var cooldownKey = BuildMarkerRefreshKey(barIndex, direction);
                if (_livePredictiveDelayedEntryCooldown.Contains("DELAY-" + cooldownKey))
                    continue;

                var c5 = TryGetCandle(barIndex);
                if (c5 == null)
                    continue;

                var realtimeCheck = CheckFootprint(barIndex, direction, c5);
                // Missing footprint data leaves the bar for a later call, with no entry and no
                // cooldown. Both Pass and Fail go on to the entry.
                if (realtimeCheck.Status == FootprintCheckStatus.DataNotReady)
                {
                    LogVerbose($"FP delay wait B{barIndex}");
                    continue;
                }

                TryOpenDelayedFootprintMarketEntry(barIndex, direction, true);
                // The cooldown is recorded after the attempt even when the entry was blocked, so
                // the bar and direction are not tried again.
                _livePredictiveDelayedEntryCooldown.Add("DELAY-" + cooldownKey);

                if (PredictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
                {
                    var annotation = FindActiveTradeAnnotation();
                    // The footprint result is written only to the card of a trade opened on this
                    // same bar and still open.
                    if (annotation != null && annotation.EntryBar == barIndex && !annotation.IsClosed)
                        annotation.PostFillC5FootprintOk = realtimeCheck.Status == FootprintCheckStatus.Pass;
                }
            }
        }

        /// <summary>
        /// Opens the delayed footprint entry at market on the closed C5 bar: entry at the C5 close,
        /// stop at the C4 extreme and the target at RiskRewardRatio times that risk.
        /// </summary>
        private void TryOpenDelayedFootprintMarketEntry(int barIndex, TradeDirection direction, bool livePredictive)
        {
            var c4 = TryGetCandle(barIndex - 1);
            var c5 = TryGetCandle(barIndex);
            // A missing C4 or C5, an open trade or a halted day means no entry.
            if (c4 == null || c5 == null || IsNewEntryBlocked())
                return;

            var entry = c5.Close;
            var sl = direction == TradeDirection.Long ? c4.Low : c4.High;
            // Only the target is rounded; the entry and stop are raw candle prices.
            var tp = RoundToTick(CalculatePredictedTakeProfitPrice(direction, entry, sl));
            LogPredictive($"Delayed FP market entry | {direction} | bar={barIndex} | live={livePredictive}");
            OpenVirtualTrade(barIndex, direction, entry, sl, tp);
        }

        /// <summary>
        /// barIndex is C5 here. Footprint filters cover all five bars, C5 must confirm the break,
        /// and the long side is tried first, so a short is taken only when the long case fails.
        /// </summary>
        private void TryOpenStraightPredictiveSignal(int barIndex)
        {
            if (!IsLicenseActive) return;
            if (!UsesCarriedPredictiveArtifacts())
                return;

            var c1 = GetCandle(barIndex - 4);
            var c2 = GetCandle(barIndex - 3);
            var c3 = GetCandle(barIndex - 2);
            var c4 = GetCandle(barIndex - 1);
            var c5 = GetCandle(barIndex);

            bool longSideValid;
            bool shortSideValid;
            if (!EvaluateFootprintFilters(barIndex, c1, c2, c3, c4, c5, out longSideValid, out shortSideValid))
                return;

            if (EnableLong && longSideValid && IsClearBullishC1ToC4DownCandles(c1, c2, c3, c4) && IsC5ConfirmingLongBreak(c1, c5))
            {
                if (IsNewEntryBlocked())
                    return;

                var entry    = c5.Close;
                var sl       = c4.Low;                                // Long SL uses C4.Low, not C5.Low
                // The target is left unrounded. Example: entry 101.00, C4 low 100.00 and a ratio
                // of 2 give 103.00.
                var tp       = entry + (entry - sl) * RiskRewardRatio;
                var barHeight= c5.High - c5.Low;

                EvaluateFootprintSignal(barIndex, TradeDirection.Long, entry, sl, tp, c5, barHeight * 0.4m);
            }
            else if (EnableShort && shortSideValid && IsClearBearishC1ToC4UpCandles(c1, c2, c3, c4) && IsC5ConfirmingShortBreak(c1, c5))
            {
                if (IsNewEntryBlocked())
                    return;

                var entry     = c5.Close;
                var sl        = c4.High;                               // Short SL uses C4.High, not C5.High
                var tp        = entry - (sl - entry) * RiskRewardRatio;
                var barHeight = c5.High - c5.Low;

                EvaluateFootprintSignal(barIndex, TradeDirection.Short, entry, sl, tp, c5, barHeight * 0.4m);
            }
        }

        private void LogPredictive(string message)
        {
        }

        /// <summary>
        /// Writes a startup log line the first time a reason is seen.
        /// </summary>
        private void LogStartupOnce(string reason)
        {
            // HashSet.Add returns false for a reason already present, which makes the call a
            // no-op. ResetStrategyState leaves the set as it is.
            if (_startupLoggedReasons.Add(reason))
                LogStartup(reason);
        }
    }
}
