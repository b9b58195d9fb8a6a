/*
 * Decides whether a footprint-checked reversal signal becomes a virtual trade, sizes the order,
 * builds session VWAP deviation bands and draws the on-chart status line and stats panel. A signal
 * goes from EvaluateFootprintSignal through CheckFootprint. A pass enters at once through
 * AcceptFootprintSignal, while a not-ready result can be queued in _footprintRetryQueue for
 * ProcessFootprintRetries to recheck and enter later through SubmitDelayedEntry or
 * AcceptFootprintSignal. _handledSignalIds is the state shared by both paths, and it keeps each
 * bar and direction from being decided twice. GetOrderQuantity chooses fixed, martingale or Kelly
 * size, and RecordTradeResult feeds the win window that UpdateKellyFraction turns into f*.
 * UpdateDeviationBands writes the mean and three upper and three lower band series, and
 * ApplyPanelLayout with UpdateBandVisibility decides which series are visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse
    {
        // Delayed entries are refused until this time (UTC); MinValue means no lock.
        private DateTime entryLockUntilUtc = DateTime.MinValue;
        // Kelly state: wins in the rolling window, the Kelly fraction f* and the last lot count.
        private int kellyWindowWins;
        /// <summary>
        /// Set only by UpdateKellyFraction; it goes negative when the full window shows no edge,
        /// and GetKellyQuantity treats zero or below as no edge.
        /// </summary>
        private decimal kellyFraction;
        /// <summary>
        /// Written by GetKellyQuantity on each call; 0 means a full window was found with no
        /// positive edge.
        /// </summary>
        private int kellyLots;
        // VWAP band samples by bar, and the session segment they belong to.
        private readonly Dictionary<int, BandSample> vwapSamples = new Dictionary<int, BandSample>();
        /// <summary>
        /// Starts at -1 so the first in-session segment always differs and clears vwapSamples;
        /// out-of-session ids below zero return before this field is compared, so -1 is never
        /// stored from a real segment.
        /// </summary>
        private int vwapSegmentId = -1;

        /// <summary>
        /// Routes a new setup by its CheckFootprint status. Pass enters at once, Fail is recorded
        /// as handled, and DataNotReady follows the fail-open and retry settings. A status outside
        /// these three records nothing, so a later call for the same bar and direction is checked
        /// again.
        /// </summary>
        private void EvaluateFootprintSignal(int bar, TradeDirection direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, IndicatorCandle candle, decimal arrowOffset)
        {
            // Returning before the id is recorded means a signal seen while the licence is
            // inactive can still be evaluated once it becomes active.
            if (!IsLicenseActive)
                return;

            // _handledSignalIds holds every signal id already resolved, whether accepted, failed or expired, so
            // each bar and direction is decided only once.
            string signalId = BuildMarkerRefreshKey(bar, direction);

            if (_handledSignalIds.Contains(signalId))
                return;

            FootprintCheckResult check = CheckFootprint(bar, direction, candle);

            if (check.Status == FootprintCheckStatus.Pass)
            {
                AcceptFootprintSignal(bar, direction, entryPrice, stopLoss, takeProfit, arrowOffset, check, signalId);
                return;
            }

            if (check.Status == FootprintCheckStatus.Fail)
            {
                // Recording a failed signal stops later updates of the same bar from re-running
                // CheckFootprint on it.
                _handledSignalIds.Add(signalId);
                return;
            }

            // When data is not ready and _footprintFailOpen is set, the signal is accepted without a footprint
            // confirmation; otherwise it is queued for the footprint retry when that is enabled, or marked
            // resolved without entering.
            if (check.Status == FootprintCheckStatus.DataNotReady)
            {
                if (_footprintFailOpen)
                {
                    AcceptFootprintSignal(bar, direction, entryPrice, stopLoss, takeProfit, arrowOffset, check, signalId);
                    return;
                }

                // QueuePendingSignal does not add the id to _handledSignalIds, so later calls for
                // the same bar can still run CheckFootprint and enter directly while the item
                // waits in the queue.
                if (EffectiveEnableFastFootprintRetry)
                    QueuePendingSignal(bar, direction, entryPrice, stopLoss, takeProfit, arrowOffset, check.Reason);
                else
                    _handledSignalIds.Add(signalId);
            }
        }

        /// <summary>
        /// Marks the id handled and draws the arrow before the spacing check. A signal too close to
        /// the previous trade therefore still shows its arrow, but it opens no trade and can never
        /// be retried.
        /// </summary>
        private void AcceptFootprintSignal(int bar, TradeDirection direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, decimal arrowOffset, FootprintCheckResult check, string signalId)
        {
            if (!IsLicenseActive || _handledSignalIds.Contains(signalId))
                return;

            _handledSignalIds.Add(signalId);

            // Long arrows sit arrowOffset below the bar low and short arrows sit arrowOffset above
            // the bar high.
            if (direction == TradeDirection.Long)
                longSignalSeries[bar] = GetCandle(bar).Low - arrowOffset;
            else
                shortSignalSeries[bar] = GetCandle(bar).High + arrowOffset;

            // When the minimum bar spacing is not met the signal ends here, with its arrow drawn
            // and its id consumed.
            if (!HasMinimumBarsBetweenTrades(bar))
                return;

            IndicatorCandle candle = TryGetCandle(bar);

            // Without a candle the caller's prices are used exactly as passed, with no tick
            // adjustment.
            if (candle != null)
            {
                entryPrice = AdjustStopEntryPriceToTickSize(direction, entryPrice, candle);
                stopLoss = RoundToTick(stopLoss);
                // The caller's takeProfit is replaced by one recomputed from the tick-adjusted
                // entry and rounded stop, so the target follows any entry shift.
                takeProfit = RoundToTick(CalculatePredictedTakeProfitPrice(direction, entryPrice, stopLoss));
            }

            _lastProcessedSetupBar = bar;

            OpenVirtualTrade(bar, direction, entryPrice, stopLoss, takeProfit, null);
            // Passes false here, whereas ProcessFootprintRetries passes true when it draws a
            // delayed marker.
            RefreshMarkersForSignal(bar, direction, false);
        }

        /// <summary>
        /// Adds nothing if the bar and direction is already handled or already queued, so repeated
        /// DataNotReady results keep a single queue item with one retry count.
        /// </summary>
        private void QueuePendingSignal(int bar, TradeDirection direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, decimal arrowOffset, string reason)
        {
            string signalId = BuildMarkerRefreshKey(bar, direction);

            if (_handledSignalIds.Contains(signalId) || _footprintRetryQueue.Any(pending => pending.Id == signalId))
                return;

            // CreatedAtBar stores the bar count at queue time, which ProcessFootprintRetries
            // compares with CurrentBar to limit how many bars late an entry may come.
            _footprintRetryQueue.Add(new PendingSignal
            {
                Id = signalId,
                SignalBar = bar,
                CreatedAtBar = CurrentBar,
                CreatedAtTime = DateTime.UtcNow,
                Direction = direction,
                PlannedEntryPrice = entryPrice,
                StopLossPrice = stopLoss,
                TakeProfitPrice = takeProfit,
                RetryCount = 0,
                LastRetryTime = DateTime.MinValue,
                PatternConfirmed = true,
                Reason = reason,
                ArrowOffset = arrowOffset
            });
        }

        /// <summary>
        /// Returns the current bar's close, or the previous bar's close if the current bar is not
        /// valid, and 0 when neither is usable or a candle read throws. CanSubmitDelayedEntry
        /// treats 0 as no price.
        /// </summary>
        private decimal GetLastClose()
        {
            try
            {
                if (IsValidBar(CurrentBar))
                    return GetCandle(CurrentBar).Close;

                if (CurrentBar > 0 && IsValidBar(CurrentBar - 1))
                    return GetCandle(CurrentBar - 1).Close;
            }
            catch
            {
            }

            return 0m;
        }

        /// <summary>
        /// Checks the gates in a fixed order and returns false at the first one that blocks, so
        /// reason names only the earliest blocking condition.
        /// </summary>
        private bool CanSubmitDelayedEntry(PendingSignal signal, out string reason)
        {
            reason = "";

            // A trade waiting for live fill confirmation blocks an entry just as an open virtual
            // trade does.
            if (activeTrade != null || waitLiveFillConfirm)
            {
                reason = "PositionOpen";
                return false;
            }

            if (simHalted)
            {
                reason = "DailyLimit";
                return false;
            }

            // The broker position is only consulted in live execution; in simulation only the
            // virtual trade state matters.
            if (IsLiveExecution() && CurrentPosition != 0)
            {
                reason = "BrokerPosition";
                return false;
            }

            if (engineState != EngineState.Idle)
            {
                reason = $"Runtime={engineState}";
                return false;
            }

            if (DateTime.UtcNow < entryLockUntilUtc)
            {
                reason = "EntryLock";
                return false;
            }

            // processedSignalBars is keyed by bar alone, so a bar already submitted blocks a
            // delayed entry in either direction.
            if (processedSignalBars.Contains(signal.SignalBar))
            {
                reason = "AlreadySubmitted";
                return false;
            }

            decimal tickSize = GetTickSize();

            // The price-drift check is skipped when the tick size is not positive or the maximum
            // deviation is zero or below.
            if (tickSize > 0m && EffectiveMaxDelayedEntryDeviationTicks > 0)
            {
                decimal lastPrice = GetLastClose();

                // When GetLastClose finds no price it returns 0, and the entry is allowed without
                // a drift check.
                if (lastPrice > 0m)
                {
                    // Example: last close 5012.25, planned entry 5010.00 and tick 0.25 give 9
                    // ticks; with a maximum of 8 the entry is refused as PriceDev9t.
                    decimal deviationTicks = Math.Abs(lastPrice - signal.PlannedEntryPrice) / tickSize;

                    if (deviationTicks > EffectiveMaxDelayedEntryDeviationTicks)
                    {
                        reason = $"PriceDev{deviationTicks:F0}t";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the virtual trade at the prices stored when the signal was queued. It skips the
        /// tick rounding, take-profit recomputation and minimum-bar spacing that
        /// AcceptFootprintSignal applies.
        /// </summary>
        private void SubmitDelayedEntry(PendingSignal signal, FootprintCheckResult check)
        {
            if (!IsLicenseActive || _handledSignalIds.Contains(signal.Id))
                return;

            IndicatorCandle candle = TryGetCandle(signal.SignalBar);

            // Returning here opens nothing, yet ProcessFootprintRetries still marks the id handled
            // and drops the item afterwards.
            if (candle == null)
                return;

            if (signal.Direction == TradeDirection.Long)
                longSignalSeries[signal.SignalBar] = candle.Low - signal.ArrowOffset;
            else
                shortSignalSeries[signal.SignalBar] = candle.High + signal.ArrowOffset;

            _lastProcessedSetupBar = signal.SignalBar;

            OpenVirtualTrade(signal.SignalBar, signal.Direction, signal.PlannedEntryPrice, signal.StopLossPrice, signal.TakeProfitPrice, null);
            _handledSignalIds.Add(signal.Id);
        }

        /// <summary>
        /// Walks the queue from the end, so RemoveAt(index) never shifts an item that has not yet
        /// been visited. A due item is rechecked and then leaves the queue, marked handled, on a
        /// pass, a fail or when the retry limit is reached. A DataNotReady result under the limit
        /// keeps the item for a later call.
        /// </summary>
        private void ProcessFootprintRetries()
        {
            if (!IsLicenseActive || !EffectiveEnableFastFootprintRetry || _footprintRetryQueue.Count == 0)
                return;

            DateTime now = DateTime.UtcNow;

            for (int index = _footprintRetryQueue.Count - 1; index >= 0; index--)
            {
                PendingSignal pending = _footprintRetryQueue[index];

                // Throttles each pending signal to one check per _footprintRetryIntervalMs milliseconds;
                // DateTime.MinValue marks a signal that has never been retried, so its first pass
                // is immediate.
                if (pending.LastRetryTime != DateTime.MinValue &&
                    (now - pending.LastRetryTime).TotalMilliseconds < _footprintRetryIntervalMs)
                {
                    continue;
                }

                // The time and count are updated before the candle lookup, so a missing candle
                // still uses up one retry.
                pending.LastRetryTime = now;
                pending.RetryCount++;

                // Clamped at 0 in case CurrentBar is below the bar recorded at queue time.
                // Example: queued at bar 100 and now 103 gives 3, which must not exceed
                // EffectiveMaxDelayedEntryBars.
                int barsSinceCreated = Math.Max(0, CurrentBar - pending.CreatedAtBar);

                InvalidateFootprintWindow(pending.SignalBar);

                IndicatorCandle candle = TryGetCandle(pending.SignalBar);

                // A missing candle does not end the item at once; it stays queued until the retry
                // limit is reached.
                if (candle == null)
                {
                    if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                    {
                        _handledSignalIds.Add(pending.Id);
                        _footprintRetryQueue.RemoveAt(index);
                    }

                    continue;
                }

                FootprintCheckResult check = CheckFootprint(pending.SignalBar, pending.Direction, candle);

                if (check.Status == FootprintCheckStatus.Pass)
                {
                    // The confirmation and delayed marker are recorded on a pass whether or not an
                    // entry follows.
                    pending.FootprintConfirmed = true;

                    if (_drawDelayedFootprintMarkers && !pending.MarkerDrawn)
                    {
                        RefreshMarkersForSignal(pending.SignalBar, pending.Direction, true);
                        pending.MarkerDrawn = true;
                    }

                    string reason = "";
                    bool canEnter = false;

                    // A pass can be refused for three reasons, checked in this order: delayed
                    // entries are disabled, the pass came too many bars after queueing, or a
                    // CanSubmitDelayedEntry gate blocks.
                    if (!AllowsDelayedFootprintMarketEntry)
                    {
                        reason = "DelayedEntryDisabled";
                    }
                    else if (barsSinceCreated > EffectiveMaxDelayedEntryBars)
                    {
                        reason = "DelayTooLarge";
                    }
                    else
                    {
                        canEnter = CanSubmitDelayedEntry(pending, out reason);
                    }

                    if (canEnter)
                    {
                        // When IsLiveExecution() is true the order goes through SubmitDelayedEntry at the
                        // planned prices; otherwise AcceptFootprintSignal runs its normal flow.
                        if (IsLiveExecution())
                        {
                            SubmitDelayedEntry(pending, check);
                        }
                        else
                        {
                            // This runs before the id is added below; AcceptFootprintSignal
                            // returns at once for a handled id, so the order matters.
                            AcceptFootprintSignal(pending.SignalBar, pending.Direction, pending.PlannedEntryPrice, pending.StopLossPrice, pending.TakeProfitPrice, pending.ArrowOffset, check, pending.Id);
                        }
                    }

                    // Marking the id in _handledSignalIds after submission also blocks QueuePendingSignal and
                    // EvaluateFootprintSignal from handling this bar and direction again.
                    _handledSignalIds.Add(pending.Id);
                    // A pass always removes the item, whether it entered or was refused, so a
                    // refused pass is not checked again.
                    _footprintRetryQueue.RemoveAt(index);
                    continue;
                }

                if (check.Status == FootprintCheckStatus.Fail)
                {
                    _handledSignalIds.Add(pending.Id);
                    _footprintRetryQueue.RemoveAt(index);
                    continue;
                }

                // Any status other than Pass or Fail keeps the item until the count reaches the
                // limit. Example: with a limit of 5, the item is removed on its fifth check.
                if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                {
                    _handledSignalIds.Add(pending.Id);
                    _footprintRetryQueue.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// stopTicks matters only for Kelly and targetTicks only for martingale; any other mode
        /// returns the base size. The Kelly and martingale paths may return 0.
        /// </summary>
        private int GetOrderQuantity(int stopTicks, int targetTicks)
        {
            // Base size is at least 1 even when _lotSize is zero or negative.
            int baseQuantity = Math.Max(1, _lotSize);

            return _sizingMode switch
            {
                SizingMode.Martingale => GetMartingaleQuantity(targetTicks, baseQuantity),
                SizingMode.Kelly => GetKellyQuantity(stopTicks),
                _ => baseQuantity
            };
        }

        private int GetKellyQuantity(int stopTicks)
        {
            // Equity is _initialCapital plus realizedPnL only when _initialCapital is positive; otherwise sizing cannot use equity
            // and falls back.
            decimal equity = _initialCapital > 0m ? _initialCapital + realizedPnL : 0m;

            // Falls back when equity, stop distance or tick value is missing. With
            // _kellyCanSkipTrade set it returns 0, even though kellyLots records the base size.
            if (equity <= 0m || stopTicks <= 0 || _pricePerTick <= 0m)
            {
                kellyLots = Math.Max(1, _lotSize);
                return _kellyCanSkipTrade ? 0 : kellyLots;
            }

            // A full window with no positive edge zeroes kellyLots and either blocks the entry (_kellyCanSkipTrade) or
            // trades the base size.
            if (recentTradeOutcomes.Count >= _kellyLookbackTrades && kellyFraction <= 0m)
            {
                kellyLots = 0;
                return _kellyCanSkipTrade ? 0 : Math.Max(1, _lotSize);
            }

            // Risk per contract is stop distance in ticks times _pricePerTick. Example: 20 ticks at 12.5 is
            // 250 per contract; equity 10000 with a 2% cap allows 200, and Floor gives 0, lifted
            // to the minimum of 1.
            decimal riskPerContract = stopTicks * _pricePerTick;
            decimal kellyRisk = equity * Math.Max(0m, kellyFraction);
            decimal maxRisk = equity * (_kellyMaxRiskPct / 100m);
            // With no positive fraction only the percentage cap applies; otherwise the smaller
            // amount wins. Example: fraction 0.1 and equity 10000 give 1000 against a 2% cap of
            // 200, so 200 is used.
            decimal allowedRisk = kellyFraction > 0m ? Math.Min(kellyRisk, maxRisk) : maxRisk;
            // Lots have no upper limit apart from this division, while the lower limit of 1 holds
            // even when one contract risks more than allowedRisk.
            int quantity = Math.Max(1, (int)Math.Floor(allowedRisk / riskPerContract));

            kellyLots = quantity;

            return quantity;
        }

        private int GetMartingaleQuantity(int targetTicks, int baseQuantity)
        {
            // With no accumulated loss or no target distance, martingale sizing is the plain base
            // size.
            if (martingaleLossPool <= 0m || targetTicks <= 0)
                return baseQuantity;

            // Once martingaleLossPool exceeds the cap _maxMartingaleDebtUsd, trading is halted and the daily-limit flag simHalted is set, so
            // CanSubmitDelayedEntry rejects later entries as well.
            if (_maxMartingaleDebtUsd > 0m && martingaleLossPool > _maxMartingaleDebtUsd)
            {
                // Returns 0 after halting, and every later call halts again while the pool stays
                // above the cap.
                simHalted = true;
                SetEngineState(EngineState.Halted, "martingale debt cap");
                LogStr("HALTED_ENTERED | Martingale debt cap");
                ShowAlert("⚠️ Martingale debt cap reached. Trading halted.");
                return 0;
            }

            decimal rewardPerContract = targetTicks * _pricePerTick;

            // targetTicks is positive here, so this only triggers when _pricePerTick is zero or
            // below. If _maxMartingaleLots is smaller than baseQuantity the cap wins, and the
            // result falls below the base size.
            if (rewardPerContract <= 0m)
                return baseQuantity;

            // Size is enough contracts to cover martingaleLossPool in one target hit, never below the base size and
            // capped at _maxMartingaleLots. Example: martingaleLossPool 600, 250 per contract gives Ceiling 2.4 = 3.
            return Math.Min(Math.Max(baseQuantity, (int)Math.Ceiling(martingaleLossPool / rewardPerContract)), _maxMartingaleLots);
        }

        private void UpdateKellyFraction()
        {
            // Below _kellyLookbackTrades recorded trades the fraction stays 0, so Kelly sizing falls back to the
            // percentage cap in _kellyMaxRiskPct.
            if (recentTradeOutcomes.Count < _kellyLookbackTrades)
            {
                kellyFraction = 0m;
                return;
            }

            // winRate is the share of wins in the window, which holds exactly _kellyLookbackTrades
            // results once RecordTradeResult has filled it.
            decimal winRate = (decimal)kellyWindowWins / recentTradeOutcomes.Count;

            // _riskRewardRatio is the payoff b in the formula, and a non-positive ratio is treated
            // as 1.
            decimal payoff = _riskRewardRatio <= 0.0m
                ? 1m
                : _riskRewardRatio;

            // f* = (b*p - (1-p)) / b. Example: p 0.4 and b 2 give (0.8 - 0.6) / 2 = 0.1, while p
            // 0.3 gives -0.05, which GetKellyQuantity treats as no edge.
            kellyFraction = (payoff * winRate - (1m - winRate)) / payoff;
        }

        /// <summary>
        /// Keeps a rolling window of at most _kellyLookbackTrades results: once full, the oldest is dequeued first
        /// and kellyWindowWins drops only if that oldest result was a win, so kellyWindowWins always equals the number of
        /// wins in the window.
        /// </summary>
        private void RecordTradeResult(bool isWin)
        {
            if (recentTradeOutcomes.Count >= _kellyLookbackTrades && recentTradeOutcomes.Dequeue())
                kellyWindowWins--;

            recentTradeOutcomes.Enqueue(isWin);

            if (isWin)
                kellyWindowWins++;

            // The fraction is recomputed after every recorded result, so sizing always uses the
            // current window.
            UpdateKellyFraction();
        }

        /// <summary>
        /// Builds a session VWAP from every sample held for the current segment, then a
        /// volume-weighted standard deviation around it, and writes the mean, the deviation and the
        /// six band series for this bar. Samples are keyed by bar, so recalculating a bar replaces
        /// its sample instead of counting it twice.
        /// </summary>
        private void UpdateDeviationBands(int bar)
        {
            // When neither the VWAP filter nor the VWAP display is on, the bar's series are zeroed
            // and nothing is sampled.
            if (!_enableVwapFilter && !_showVwap)
            {
                ClearBands(bar);
                return;
            }

            IndicatorCandle candle = GetCandle(bar);

            // Session boundaries are compared against the time returned by ToChinaTime, not the
            // raw candle time.
            DateTime candleTime = ToChinaTime(candle.Time);

            // If parsing fails the defaults are 21:30 start and 04:00 end, a window that crosses
            // midnight.
            if (!TryParseTime(_vwapSessionStart, out System.TimeSpan sessionStart))
                sessionStart = new System.TimeSpan(21, 30, 0);

            if (!TryParseTime(_vwapSessionEnd, out System.TimeSpan sessionEnd))
                sessionEnd = new System.TimeSpan(4, 0, 0);

            // A negative segment id means the bar lies outside the session, and its bands are
            // zeroed.
            int segmentId = GetSessionDayIndex(candleTime, sessionStart, sessionEnd);

            if (segmentId < 0)
            {
                ClearBands(bar);
                return;
            }

            // Entering a new segment discards every earlier sample, so the VWAP restarts at each
            // session.
            if (segmentId != vwapSegmentId)
            {
                vwapSamples.Clear();
                vwapSegmentId = segmentId;
            }

            TrimBandSamples(bar);

            // Negative volume is clamped to 0, and a zero-volume bar adds no sample but still
            // receives bands built from earlier samples.
            decimal volume = Math.Max(0m, candle.Volume);

            if (volume > 0m)
            {
                // Typical price example: high 10, low 8 and close 9 give (10 + 8 + 9) / 3 = 9.
                decimal typicalPrice = (candle.High + candle.Low + candle.Close) / 3m;

                vwapSamples[bar] = new BandSample
                {
                    SegmentId = segmentId,
                    TypicalPrice = typicalPrice,
                    Volume = volume
                };
            }

            if (vwapSamples.Count == 0)
            {
                ClearBands(bar);
                return;
            }

            decimal totalVolume = 0m;
            decimal weightedSum = 0m;

            foreach (BandSample sample in vwapSamples.Values)
            {
                if (sample.SegmentId != segmentId)
                    continue;

                totalVolume += sample.Volume;
                weightedSum += sample.TypicalPrice * sample.Volume;
            }

            if (totalVolume <= 0m)
            {
                ClearBands(bar);
                return;
            }

            // Example: samples (9, volume 100) and (11, volume 300) give (900 + 3300) / 400 =
            // 10.5.
            decimal mean = weightedSum / totalVolume;

            decimal weightedSquares = 0m;

            foreach (BandSample sample in vwapSamples.Values)
            {
                if (sample.SegmentId != segmentId)
                    continue;

                decimal difference = sample.TypicalPrice - mean;

                weightedSquares += sample.Volume * difference * difference;
            }

            // Continuing the example: 100 * 2.25 + 300 * 0.25 = 300, and 300 / 400 = 0.75, whose
            // square root is about 0.866. The root is taken in double because decimal has no
            // square root.
            double deviation = Math.Sqrt((double)(weightedSquares / totalVolume));

            // A non-finite result is stored as a zero deviation, so all bands collapse onto the
            // mean.
            if (double.IsNaN(deviation) || double.IsInfinity(deviation))
                deviation = 0d;

            decimal stdDev = (decimal)deviation;

            // With multipliers 1, 2 and 3 the example gives bands at 10.5 ± 0.866, ± 1.732 and ±
            // 2.598.
            GetBandMultipliers(out decimal first, out decimal second, out decimal third);

            _vwapSeries[bar] = mean;
            _vwapStdSeries[bar] = stdDev;

            _vwap1Series[bar] = mean + first * stdDev;
            _vwap2Series[bar] = mean + second * stdDev;
            _vwap3Series[bar] = mean + third * stdDev;

            _vwapNeg1Series[bar] = mean - first * stdDev;
            _vwapNeg2Series[bar] = mean - second * stdDev;
            _vwapNeg3Series[bar] = mean - third * stdDev;
        }

        /// <summary>
        /// Runs only when 5000 or more samples are held, and removes the samples of bars below
        /// limit - 5000, where limit is the current bar.
        /// </summary>
        private void TrimBandSamples(int limit)
        {
            if (vwapSamples.Count < 5000)
                return;

            // The keys are copied with ToList first, because a Dictionary cannot be changed while
            // it is being enumerated. Example: with 5000 samples and limit 7000, keys below 2000
            // are removed.
            foreach (int key in vwapSamples.Where(sample => sample.Key < limit - 5000).Select(sample => sample.Key).ToList())
                vwapSamples.Remove(key);
        }

        private void ClearBands(int bar)
        {
            _vwapSeries[bar] =
            _vwapStdSeries[bar] =
            _vwap1Series[bar] =
            _vwap2Series[bar] =
            _vwap3Series[bar] =
            _vwapNeg1Series[bar] =
            _vwapNeg2Series[bar] =
            _vwapNeg3Series[bar] = 0m;
        }

        /// <summary>
        /// Three compare-and-swap steps sort the levels into ascending order. First is then raised
        /// to 0.01 if it is not positive, and second and third are each pushed 0.01 above the one
        /// before if needed. Example: levels 2, 0 and 2 sort to 0, 2 and 2, which gives 0.01, 2 and
        /// 2.01.
        /// </summary>
        private void GetBandMultipliers(out decimal first, out decimal second, out decimal third)
        {
            decimal low = _vwapStdLevel1;
            decimal middle = _vwapStdLevel2;
            decimal high = _vwapStdLevel3;

            if (low > middle)
            {
                decimal swap = middle;
                middle = low;
                low = swap;
            }

            if (middle > high)
            {
                decimal swap = high;
                high = middle;
                middle = swap;
            }

            if (low > middle)
            {
                decimal swap = middle;
                middle = low;
                low = swap;
            }

            first = low <= 0m ? 0.01m : low;

            second = middle <= first
                ? first + 0.01m
                : middle;

            third = high <= second
                ? second + 0.01m
                : high;
        }

        private void UpdateBandVisibility()
        {
            // The bands are also hidden in NewPanel mode, where the indicator is drawn in its own
            // panel away from price.
            bool visible = _showVwap && equityCurveDisplayMode != EquityCurveDisplayMode.NewPanel;

            _vwapSeries.IsHidden =
            _vwap1Series.IsHidden =
            _vwap2Series.IsHidden =
            _vwap3Series.IsHidden =
            _vwapNeg1Series.IsHidden =
            _vwapNeg2Series.IsHidden =
            _vwapNeg3Series.IsHidden = !visible;

            // The deviation series is always hidden, though UpdateDeviationBands still writes it
            // for every bar.
            _vwapStdSeries.IsHidden = true;
        }

        /// <summary>
        /// In NewPanel mode the indicator moves to its own locked panel and shows only the equity
        /// curve. Otherwise it sits on the candles panel, with signal arrows always visible and
        /// trade lines controlled by _showTradeLines.
        /// </summary>
        private void ApplyPanelLayout()
        {
            if (equityCurveDisplayMode == EquityCurveDisplayMode.NewPanel)
            {
                Panel = "NewPanel";
                DenyToChangePanel = true;

                _equityCurveSeries.IsHidden = false;

                foreach (ValueDataSeries series in new[]
                {
                    longSignalSeries, shortSignalSeries, longEntrySeries, shortEntrySeries, longStopSeries, longTargetSeries, shortStopSeries, shortTargetSeries
                })
                {
                    series.IsHidden = true;
                }

                UpdateBandVisibility();
                return;
            }

            Panel = IndicatorDataProvider.CandlesPanel;
            DenyToChangePanel = false;

            // On the candle panel the equity curve is hidden only when its display mode is Off.
            _equityCurveSeries.IsHidden = equityCurveDisplayMode == EquityCurveDisplayMode.Off;
            longSignalSeries.IsHidden = false;
            shortSignalSeries.IsHidden = false;
            longEntrySeries.IsHidden = !_showTradeLines;
            shortEntrySeries.IsHidden = !_showTradeLines;
            longStopSeries.IsHidden = !_showTradeLines;
            longTargetSeries.IsHidden = !_showTradeLines;
            shortStopSeries.IsHidden = !_showTradeLines;
            shortTargetSeries.IsHidden = !_showTradeLines;

            UpdateBandVisibility();
        }

        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Without a licence only DisableStrategyInternal and DrawLicenseOverlay run, and nothing else is drawn.
            if (!IsLicenseActive)
            {
                // Runs on every render pass while the licence is inactive, not only once.
                DisableStrategyInternal();
                DrawLicenseOverlay(context);
                return;
            }

            base.OnRender(context, layout);

            // Text drawing needs at least two bars and chart information; the base render has
            // already run by this point.
            if (CurrentBar < 2 || ChartInfo == null)
            {
                return;
            }

            EnsureChartMeta();

            // In NewPanel mode the header, stats panel, markers and cards are not drawn on the
            // price chart.
            if (equityCurveDisplayMode == EquityCurveDisplayMode.NewPanel)
            {
                return;
            }

            var chartRegion = Container?.Region;
            var originX = (chartRegion?.Left ?? 0) + 6;
            var originY = (chartRegion?.Top ?? 0) + 6;

            // The header font is one point smaller than LabelSize, but never below 8.
            var font = new RenderFont("Arial", Math.Max(8, LabelSize - 1));

            // The chart-type tag stays blank until the chart metadata has been resolved.
            string chartTypeText = _chartMetaResolved ? (_chartIsRangeBars ? $" [{_chartPeriod}-Range]" : " [Time]") : "";

            string positionText;

            if (activeTrade != null)
            {
                string trailingText = activeTrade.TrailingActivated ? $"  TR-SL:{activeTrade.TrailingStopPrice:F2}" : "";
                string reversalText = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail ? $"  Rev:{activeTrade.ReversalCount}/{_reversalCandlesRequired}" : "";

                positionText = $"  ● VIRTUAL {activeTrade.Direction} @{activeTrade.EntryPrice:F2}  SL:{activeTrade.StopLoss:F2}  TP:{activeTrade.TakeProfit:F2}  BE:{activeTrade.BreakEvenApplied}{trailingText}{reversalText}";
            }
            else
            {
                positionText = "  ○ Flat";
            }

            string realText = IsLiveExecution() ? $"  [REAL pos={CurrentPosition}]" : "";

            // A halt overrides the loss readout, and the daily loss is shown only when a positive
            // daily limit is set.
            string limitText = simHalted
                ? "  ⚠ DAILY LIMIT HIT"
                : _dailyMaxLoss > 0m
                ? $"  DailyLoss:${dailyLossTotal:F0}/${_dailyMaxLoss:F0}"
                : "";

            context.DrawString($"ZenrilioReverse{chartTypeText}  Trades:{totalTrades}  W:{wins}  L:{losses}  BE:{breakevens}  SimNet$:{realizedPnL:F0}{positionText}{realText}{limitText}", font, LabelColor, originX, originY);

            DrawStatsPanel(context, chartRegion);

            if (_showFootprintMarkers)
                DrawFootprintMarkers(context);

            if (showTradeLabels)
                DrawTradeCards(context);

            // The embedded equity curve is drawn only in the final layout pass, so it lies over
            // the other drawings.
            if (equityCurveDisplayMode == EquityCurveDisplayMode.EmbeddedBelow && layout == DrawingLayouts.Final && CurrentBar >= 1)
            {
                DrawEquityCurve(context, chartRegion, font);
            }
        }

        /// <summary>
        /// Draws a docked panel at the top right of the region. The font shrinks one point at a
        /// time until the rows fit into half the region height, with at least 60 px allowed, or
        /// until the font reaches 7. Example: 20 rows in a 400 px region leave 200 px, and even at
        /// size 7 they need 230 px, so 7 is used.
        /// </summary>
        private void DrawStatsPanel(RenderContext context, Rectangle? region)
        {
            if (statsWindowMode == StatsWindowMode.Floating)
                return;

            if (statsDisplayMode == StatsDisplayMode.Off)
                return;

            var rows = BuildStatsRows();

            if (rows.Count == 0)
                return;

            var bounds = region ?? Container?.Region ?? Rectangle.Empty;

            if (bounds.IsEmpty)
                return;

            var lines = rows.Select(row => (row.Item1, row.Item2)).ToList();

            int maxHeight = Math.Max(60, bounds.Height / 2);
            int fontSize = LabelSize;
            int lineHeight = fontSize + 4;

            while (lines.Count * lineHeight + 10 > maxHeight && fontSize > 7)
            {
                fontSize--;
                lineHeight = fontSize + 4;
            }

            var font = new RenderFont("Consolas", fontSize);

            int labelWidth = 0;
            int valueWidth = 0;

            foreach ((string label, string value) in lines)
            {
                Size labelSize = context.MeasureString(label, font);
                Size valueSize = context.MeasureString(value, font);

                if (labelSize.Width > labelWidth)
                    labelWidth = labelSize.Width;

                if (valueSize.Width > valueWidth)
                    valueWidth = valueSize.Width;
            }

            int columnGap = 8;
            int paddingX = 6;
            int paddingY = 4;
            // The panel width is capped at 420 px in Full mode and at 300 px otherwise, whatever
            // the measured text width.
            int width = Math.Min(labelWidth + valueWidth + columnGap + paddingX * 2, statsDisplayMode == StatsDisplayMode.Full ? 420 : 300);

            int height = lines.Count * lineHeight + paddingY * 2;
            // The panel's right edge sits 8 px inside the region and its top 28 px below the
            // region top.
            int left = bounds.Right - width - 8;
            int top = bounds.Top + 28;

            Color background = Color.FromArgb(180, 10, 10, 10);
            Color border = Color.FromArgb(80, 120, 120, 120);
            Color separator = Color.FromArgb(255, 80, 80, 80);

            context.FillRectangle(background, new Rectangle(left, top, width, height));
            context.DrawRectangle(new RenderPen(border, 1f), new Rectangle(left, top, width, height));

            int y = top + paddingY;

            foreach ((string label, string value) in lines)
            {
                // Rows whose label starts with the separator glyphs are drawn grey, and their
                // value is not drawn.
                bool isSeparator = label.StartsWith("──");

                Color labelColor = isSeparator ? separator : LabelColor;
                Color valueColor = isSeparator ? separator : Color.FromArgb(255, 200, 230, 255);

                context.DrawString(label, font, labelColor, left + paddingX, y);

                if (!isSeparator && value.Length > 0)
                {
                    // Values start at one column after the widest label plus the gap, so all
                    // values line up.
                    context.DrawString(value, font, valueColor, left + paddingX + labelWidth + columnGap, y);
                }

                y += lineHeight;
            }
        }
    }
}
