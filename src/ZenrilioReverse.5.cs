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
    [DisplayName("ZenrilioReverse")]
    [Category("Custom Indicators")]
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        /// <summary>
        /// Runs once per bar pass. Open-trade management always wins over new entries, and new
        /// entries are only weighed on closed bars (bar &lt; CurrentBar).
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            if (!IsLicenseActive) return;

            try
            {
                // A pass starting again at bar 0 is a full recalculation. Every per-run cache and
                // order reference is dropped here so nothing from the previous run carries into
                // the rebuilt ledger.
                if (bar == 0)
                {
                    signalBarCache.Clear();
                    entryBarCache.Clear();
                    entryMarkers.Clear();
                    exitMarkers.Clear();
                    tradeSegments.Clear();
                    baseCandleCount = 0;
                    baseWindowStartBar = -1;
                    lastSignalBar = -1;
                    firstCalculationPass = true;
                    liveCheckStatus = "Not checked";
                    stopOrder = null;
                    takeProfitOrder = null;
                    entryOrder = null;
                    exitOrder = null;
                }

                if (needsMultiframeRecalc && IsIntrabarRefreshBar(bar) && update15mState(bar))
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

                refreshWickStatsCache();
                updateLiveSessionAnchor(false);
                ProcessFloatingReset(bar);
                PromoteNoFillPresetToOrderIfDue(bar);
                CheckDailyLossIncludingUnrealized(bar);

                // The exit and entry logic below reads earlier candles, so the first four bars
                // only get the bookkeeping above.
                if (bar < 4) return;

                // The session boundary is checked before the active-trade block. A trade left open
                // at window close is flattened and ledgered here, before any stop or target test
                // can run.
                EnforceVirtualSessionLifecycle(bar);

                // Active trade lifecycle takes priority over new entry decisions on the same-bar boundary.
                if (activeTrade != null && IsPrimaryTradeStateBar(bar))
                {
                    // Excursion tracking runs first so MFE and MAE include this bar before any
                    // exit records them.
                    UpdateTradeRuntime(bar);
                    // In trailing modes the trailing stop owns the stop price, so break-even is
                    // skipped to keep the two from fighting over StopLoss.
                    if (!(exitMode == ExitMode.TrailingStop || exitMode == ExitMode.CandleAndTrail))
                        ApplyBreakEven(bar);
                    if (IsLiveExecution())
                        EnforceLiveProtectiveTickBoundary("on-calculate");

                    ProcessTradeBounds(bar);
                    // Returning here means that on a bar that closes the trade, no new entry is
                    // evaluated in the same pass.
                    return; // lifecycle handled; skip new-entry evaluation below.
                }

                // This is only reached when the open trade is not handled by the primary block
                // above. The timeout exit then books at entry price, which is a zero-tick result.
                if (activeTrade != null && maxTradeBars > 0 && bar - activeTrade.EntryBar > maxTradeBars)
                {
                    CloseVirtualTrade(bar, activeTrade.EntryPrice, ExitReason.ForcedExit, "Timeout");
                    return;
                }

                if (predictivePreset != null)
                {
                    EvaluatePredictiveCancel(bar);
                }

                if (activeTrade != null)
                    return;

                if (simHalted) return;

                bool liveOrderSubmitted = predictivePreset != null && predictivePreset.LiveOrderSubmitted;
                // While a live fill is awaited and no preset order has been sent, new entries stay
                // blocked so a second position cannot open.
                if (waitLiveFillConfirm && !liveOrderSubmitted)
                    return;

                // The forming bar is excluded, so entries only act on closed candles.
                if (bar >= base.CurrentBar)
                    return;

                IndicatorCandle candle = GetCandle(bar);

                if (!IsTradeWindowOpen(candle.Time))
                    return;

                // Example: with maxConcurrentTrades = 1 and one lot open, entries are blocked. A
                // value of 0 disables the cap.
                if (maxConcurrentTrades > 0 && GetOpenPositionLots() >= maxConcurrentTrades)
                    return;

                if (IsPredictiveModeEnabled() && predictivePreset == null && !IsBarProcessed(bar) && bar >= 3)
                    TryPlacePredictivePreset(bar);

                if (ShouldEvaluateMarketEntry())
                    TryEnterOnBar(bar);
            }
            finally
            {
                // Equity tail and floating stats redraw live on every pass, BarsRequired or not.
                EquitySeries[bar] = realizedEquity + floatingPnL;
                if (bar > equityLatestBar)
                    equityLatestBar = bar;
                if (statsMode == StatsWindowMode.Floating && panelFrozen != null && bar >= base.CurrentBar - 1)
                    RefreshStatsFloatingLive();
            }
        }

        // =================================================================================
        // HELPERS
        // =================================================================================

        // Builds the equity curve from closed model trades, ending at the current equity.
        private List<EquityPoint> BuildEquityCurvePoints()
        {
            try
            {
                List<EquityPoint> points = new List<EquityPoint>();
                List<TradeAnnotation> snapshot;
                // The snapshot is taken under the lock so iteration is not disturbed by trades
                // being added elsewhere.
                lock (annotationLock) snapshot = modelTradeAnnotations.ToList();
                List<TradeAnnotation> ordered = snapshot.Where(t => t.Status == AnnotationStatus.Closed).OrderBy(t => t.TradeNo).ToList();

                double equity = (double)realizedEquity;
                int tradeIndex = 0;

                points.Add(new EquityPoint { Equity = equity, TradeIndex = 0 });

                // With no closed trades, a second point is added only when floating moves equity
                // by more than one cent. This keeps a flat curve from gaining a duplicate point.
                if (ordered.Count == 0)
                {
                    double currentEquity = (double)(realizedEquity + floatingPnL);
                    if (Math.Abs(currentEquity - equity) > 0.01)
                        points.Add(new EquityPoint { Equity = currentEquity, TradeIndex = 0 });
                    return points;
                }

                foreach (TradeAnnotation trade in ordered)
                {
                    // An annotation without a profit adds 0, so it still advances the trade index.
                    equity += (double)trade.DollarProfit.GetValueOrDefault();
                    tradeIndex++;
                    points.Add(new EquityPoint { Equity = equity, TradeIndex = tradeIndex });
                }

                points[points.Count - 1] = new EquityPoint { Equity = (double)(realizedEquity + floatingPnL), TradeIndex = tradeIndex };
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
                    Type timeFrameType = timeFrame.GetType();
                    PropertyInfo periodicityProperty = timeFrameType.GetProperty("Periodicity");
                    PropertyInfo periodProperty = timeFrameType.GetProperty("Period");
                    if (periodicityProperty != null && periodProperty != null)
                    {
                        object periodicity = periodicityProperty.GetValue(timeFrame);
                        object periodValue = periodProperty.GetValue(timeFrame);
                        // Only int, short and byte periods are read; any other type counts as 1.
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

                int minutes = barsDiff * minutesPerBar;

                // Render in the largest unit that yields a non-zero count.
                if (minutes < 60)    return $"~{minutes}min";
                if (minutes < 1440)  return $"~{minutes / 60}h";
                if (minutes < 10080) return $"~{minutes / 1440}d";
                // A month is treated as 30 days (43200 minutes).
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
            if (IsTradeWindowOpen(candle.Time))
                return;

            if (predictivePreset != null && cancelPresetOnSessionEnd)
                CancelPredictivePreset(PredictiveCancelReason.SessionEnd, "virtual session boundary");

            if (activeTrade != null)
            {
                LogStr($"VIRTUAL_SESSION_EXIT | bar={bar}");
                FlattenLivePosition();
                // The exit is booked at the candle close of the first bar outside the window.
                CloseTradeLedger(bar, candle.Close, ExitReason.ForcedExit);
                // The engine goes back to Halted rather than Idle if the daily loss limit tripped
                // during this close.
                SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, "virtual session end");
                waitLiveFillConfirm = false;
                RedrawChart();
            }
        }

        /// <summary>
        /// Long positions are positive and short positions negative. With no active trade the
        /// result is 0, which the helpers below read as flat.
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
            // Fractional lots are truncated toward zero by the int cast.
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

            if ((minStopTicks > 0 && stopTicks < minStopTicks) || (maxStopTicks > 0 && stopTicks > maxStopTicks))
                return;

            // The retry counter is reset once the levels pass validation, even if sizing then
            // returns 0.
            entryRetryCount = 0;
            int lots = CalculateLots(stopTicks, targetTicks);
            if (lots <= 0)
            {
                lastSizingMessage = $"Sizing returned 0 lots | Mode={sizingMode} SL={stopTicks} TP={targetTicks}";
                LogStr("ENTRY_SKIPPED | " + lastSizingMessage);
                return;
            }
            lastSizingMessage = "";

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

            if (showTradeLevels)
            {
                if (direction == TradeDirection.Long)
                    DrawTradeLevels(longEntrySeries, longStopSeries, longTargetSeries, bar, entryPrice, stopLoss, takeProfit);
                else
                    DrawTradeLevels(shortEntrySeries, shortStopSeries, shortTargetSeries, bar, entryPrice, stopLoss, takeProfit);
            }

            bool isLive = IsLiveExecution();
            TradeAnnotation annotation = new TradeAnnotation
            {
                TradeId = isLive ? $"LIVE-{bar}-{direction}-{tradeCounter + 1}" : $"HIST-{bar}-{direction}-{tradeCounter + 1}"
            };
            tradeCounter++;
            annotation.TradeNo = tradeCounter;
            annotation.Source = isLive ? AnnotationSource.Live : AnnotationSource.Model;
            annotation.Status = AnnotationStatus.Open;
            annotation.EntryBar = bar;
            annotation.EntryTime = GetCandle(bar).Time;
            annotation.Direction = direction;
            annotation.EntryPrice = entryPrice;
            annotation.StopLoss = stopLoss;
            annotation.TakeProfit = takeProfit;
            annotation.Lots = lots;
            annotation.StopLossTicks = stopTicks;
            annotation.TakeProfitTicks = targetTicks;
            annotation.SumWinTicksAtEntry = sumWinTicks;
            annotation.SumLossTicksAtEntry = sumLossTicks;
            annotation.RunModeUsed = GetRunMode();
            annotation.CardLabel = isLive ? "LIVE" : "MODEL";
            annotation.PredictedEntryPrice = predictedEntryPrice ?? entryPrice;
            annotation.ActualFillPrice = entryPrice;
            annotation.EntryOrderType = isLive ? "Market" : "Virtual";

            // Live and model trades go to separate lists. The equity curve only reads the model
            // list.
            if (isLive)
                liveTradeAnnotations.Add(annotation);
            else
                modelTradeAnnotations.Add(annotation);

            SetEngineState(EngineState.InTrade, "virtual entry");
            // The virtual trade now exists, so the fill wait that blocks new entries is released.
            waitLiveFillConfirm = false;
            lastEntryBar = bar;
            lastTradeBar = bar;
            activeTradeId = annotation.TradeId;
            LogStr($"VIRTUAL_ENTRY | {direction} | entry={entryPrice:F2} | sl={stopLoss:F2} | tp={takeProfit:F2} | lots={lots}");

            if (IsLiveExecution())
            {
                try
                {
                    ocoGroupId = $"OCO-{Guid.NewGuid():N}".Substring(0, 10).ToUpperInvariant();
                    Order order = new Order
                    {
                        Portfolio = base.Portfolio,
                        Security = base.Security,
                        Direction = direction == TradeDirection.Long ? OrderDirections.Buy : OrderDirections.Sell,
                        Type = OrderTypes.Market,
                        QuantityToFill = lots
                    };
                    SubmitEntryOrder(order, lots);
                    LogStr($"REAL_ENTRY | {direction} | lots={lots}");
                    // The fill is recorded as the full requested size right after submission.
                    // Protective orders are sized from this value.
                    activeTrade.ActualFilledLots = lots;
                    PlaceProtectiveOrders("entry-filled");
                    EnforceLiveProtectiveTickBoundary("post-entry");
                }
                catch (Exception ex)
                {
                    LogStr("REAL_ENTRY_ERROR | " + ex.Message);
                }
            }

            RedrawChart();
        }

        private string GetProtectionStatus()
        {
            if (!IsLiveExecution())
                return "n/a";

            int position = GetOpenPositionLots();
            int stopQty = GetOrderQuantity(stopOrder);
            int targetQty = GetOrderQuantity(takeProfitOrder);
            if (!AreProtectiveOrdersInSync())
                return $"MISMATCH pos:{position} SL:{stopQty} TP:{targetQty}";
            return $"OK pos:{position} SL:{stopQty} TP:{targetQty}";
        }

        // Remembers a processed bar; the set is capped at the 2000 most recent bars.
        private void MarkBarProcessed(int bar)
        {
            if (processedBars.Add(bar))
                processedBarQueue.Enqueue(bar);

            while (processedBarQueue.Count > 2000)
            {
                int oldest = processedBarQueue.Dequeue();
                processedBars.Remove(oldest);
            }
        }

        // =================================================================================
        // ACTIVE TRADE MANAGEMENT
        // =================================================================================

        private void ApplyBreakEven(int bar)
        {
            if (activeTrade == null || breakEvenTicks <= 0 || activeTrade.BreakEvenApplied)
                return;

            decimal tickSize = GetTickSize();
            IndicatorCandle candle = GetCandle(bar);
            bool reached = activeTrade.Direction == TradeDirection.Long
                ? candle.High >= activeTrade.EntryPrice + breakEvenTicks * tickSize
                : candle.Low <= activeTrade.EntryPrice - breakEvenTicks * tickSize;
            if (!reached)
                return;

            activeTrade.StopLoss = activeTrade.EntryPrice;
            activeTrade.BreakEvenApplied = true;
            if (IsLiveExecution())
                SyncLiveStopOrder();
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

        private void UpdateTrailingStop(int bar)
        {
            // Each bar is processed once. Setting LastProcessedBar here is also why callers must
            // count reversals before trailing; otherwise the reversal count would see this bar as
            // already done.
            if (activeTrade == null || activeTrade.LastProcessedBar >= bar)
                return;

            activeTrade.LastProcessedBar = bar;
            decimal tickSize = GetTickSize();
            IndicatorCandle candle = GetCandle(bar);
            decimal newStop;
            bool improves;
            if (activeTrade.Direction == TradeDirection.Long)
            {
                newStop = candle.Close - trailingStopTicks * tickSize;
                improves = newStop > activeTrade.TrailingStopPrice;
            }
            else
            {
                newStop = candle.Close + trailingStopTicks * tickSize;
                improves = newStop < activeTrade.TrailingStopPrice;
            }

            if (!improves)
                return;

            activeTrade.TrailingStopPrice = newStop;
            activeTrade.TrailingActivated = true;
            activeTrade.StopLoss = newStop;
            if (IsLiveExecution())
                MoveLiveStopOrder(newStop);
            LogStr($"VIRTUAL_TRAIL | bar={bar} | stop={newStop}");
            RedrawChart();
        }

        private void UpdateReversalCount(int bar)
        {
            if (activeTrade == null || activeTrade.LastProcessedBar >= bar)
                return;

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

            decimal tickSize = GetTickSize();
            int tradeTicks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(exitPrice - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - exitPrice, tickSize);
            // At least 1 lot is always counted, even if Lots is 0.
            int lots = Math.Max(1, activeTrade.Lots);
            int totalTicks = tradeTicks * lots;
            totalContractsTraded += lots;
            if (lots > maxLotsUsed)
                maxLotsUsed = lots;

            decimal dollarPnl = totalTicks * tickValue;
            // The closed trade's dollar result is added to floatingPnL, and equity is read as
            // realizedEquity + floatingPnL.
            floatingPnL += dollarPnl;
            if (bar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            RegisterDailyLoss(dollarPnl);
            UpdateStreaks(reason);
            UpdateMartingaleState(reason, dollarPnl);
            UpdateDrawdownRecovery(reason, dollarPnl);
            CheckCompoundMilestone(bar);
            UpdateOutcomeCounters(reason, tradeTicks, totalTicks, dollarPnl);
            RecordExitMetrics(tradeTicks, dollarPnl, null);
            RecordDirectionalResult(activeTrade.Direction, reason, tradeTicks);
            CloseTradeAnnotation(bar, reason, tradeTicks, totalTicks, dollarPnl);
            activeTrade = null;
        }

        // Records exit statistics once per live trade, including the actual fill PnL and commissions.
        private void RecordLiveExitStats(int bar, decimal exitPrice, ExitReason reason)
        {
            if (activeTrade == null || activeTrade.ExitStatsRecorded)
                return;

            activeTrade.ExitStatsRecorded = true;
            // A recorded exit fill price is kept. The given price only fills the gap when none
            // exists.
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

            decimal dollarPnl = totalTicks * tickValue;
            floatingPnL += dollarPnl;

            decimal actualPnl = CalculateActualDollarPnl(exitPrice);
            // Commission uses the filled lot count when known, otherwise the planned lots, and
            // never fewer than 1.
            decimal commission = CalculateCommission(Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots));
            actualGrossPnl += actualPnl;
            totalCommission += commission;
            slippagePnl += actualPnl - dollarPnl;

            if (bar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            RegisterDailyLoss(dollarPnl);
            UpdateStreaks(reason);
            UpdateMartingaleState(reason, dollarPnl);
            UpdateDrawdownRecovery(reason, dollarPnl);
            CheckCompoundMilestone(bar);
            UpdateOutcomeCounters(reason, tradeTicks, totalTicks, dollarPnl);
            // The net actual figure passed on here is after commissions, so live averages differ
            // from model averages.
            RecordExitMetrics(tradeTicks, dollarPnl, actualPnl - commission);
            RecordDirectionalResult(activeTrade.Direction, reason, tradeTicks);
            CloseTradeAnnotation(bar, reason, tradeTicks, totalTicks, dollarPnl);
        }

        private void CloseVirtualTrade(int bar, decimal exitPrice, ExitReason reason, string label)
        {
            if (activeTrade == null)
                return;

            CancelLiveProtectiveOrders();
            FlattenLivePosition();
            CloseTradeLedger(bar, exitPrice, reason);
            LogStr($"VIRTUAL_EXIT | Reason={label} | Type={reason}");
            SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, label);
            waitLiveFillConfirm = false;
            lastProtectionCheckTime = DateTime.MinValue;
            RedrawChart();
        }

        private decimal CalculateActualDollarPnl(decimal fallbackExitPrice)
        {
            if (activeTrade == null || tickValue <= 0m)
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
            return ticks * quantity * tickValue;
        }

        // Round-turn commission: both sides, per lot.
        private decimal CalculateCommission(int lots)
        {
            return Math.Max(1, lots) * 2m * (commissionPerSide + exchangeFeePerSide);
        }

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

            // Giveback is the favourable move not kept at exit, with losses floored at 0 ticks.
            // Example: MFE 20 and exit +8 gives 12. MFE 20 and exit -5 gives 20.
            activeTrade.GivebackTicks = Math.Max(0, activeTrade.MfeTicks - Math.Max(0, tradeTicks));
            sumMfeTicks += activeTrade.MfeTicks;
            sumMaeTicks += activeTrade.MaeTicks;
            sumGivebackTicks += activeTrade.GivebackTicks;
            excursionSampleCount++;
        }

        private void ForceExit(string label, ExitReason reason)
        {
            if (activeTrade == null)
            {
                LogStr("VIRTUAL_EXIT_IGNORED | no active trade | Reason=" + label);
                return;
            }

            // If the current candle cannot be read, the exit falls back to the entry price, which
            // books a zero-tick trade.
            int bar = base.CurrentBar > 0 ? base.CurrentBar : 0;
            decimal exitPrice = activeTrade.EntryPrice;
            try
            {
                if (IsIntrabarRefreshBar(bar))
                    exitPrice = GetCandle(bar).Close;
            }
            catch (Exception) { }

            CancelLiveProtectiveOrders();
            FlattenLivePosition();
            CloseTradeLedger(bar, exitPrice, reason);
            LogStr($"VIRTUAL_EXIT | Reason={label} | Type={reason}");
            SetEngineState(simHalted ? EngineState.Halted : EngineState.Idle, label);
            waitLiveFillConfirm = false;
            lastProtectionCheckTime = DateTime.MinValue;
            RedrawChart();
        }

        /// <summary>
        /// Live exit checks. When brokerOwnsExits is set, a hit stop or target only returns and
        /// leaves the trade open, so the broker's fill can close it.
        /// </summary>
        private void ProcessLiveTradeExits(int bar)
        {
            if (activeTrade == null)
                return;

            IndicatorCandle candle = GetCandle(bar);
            if (!IsTradeWindowOpen(candle.Time))
            {
                CloseVirtualTrade(bar, candle.Close, ExitReason.ForcedExit, "Session End");
                return;
            }

            if (maxTradeBars > 0 && bar - activeTrade.EntryBar > maxTradeBars)
            {
                CloseVirtualTrade(bar, activeTrade.EntryPrice, ExitReason.ForcedExit, "Timeout");
                return;
            }

            bool useTrailing = exitMode == ExitMode.TrailingStop || exitMode == ExitMode.CandleAndTrail;
            bool useCandleExit = exitMode == ExitMode.CandleCount || exitMode == ExitMode.CandleAndTrail;
            if (useCandleExit)
                UpdateReversalCount(bar);
            if (useTrailing)
                UpdateTrailingStop(bar);

            if (activeTrade == null)
                return;

            IndicatorCandle current = GetCandle(bar);
            if (useCandleExit && activeTrade.ReversalCount >= reversalCandlesToExit)
            {
                CloseVirtualTrade(bar, current.Close, ExitReason.CandleExit, "CandleExit");
                return;
            }

            if (activeTrade.Direction == TradeDirection.Long)
            {
                // Testing the open as well as the low books gaps through the stop at the stop
                // price.
                if (current.Open <= activeTrade.StopLoss || current.Low <= activeTrade.StopLoss)
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.StopLoss, GetLiveStopExitReason(), "StopLoss");
                    return;
                }
                if (exitMode == ExitMode.TakeProfit && (current.Open >= activeTrade.TakeProfit || current.High >= activeTrade.TakeProfit))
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
                        CloseVirtualTrade(bar, activeTrade.StopLoss, GetLiveStopExitReason(), "StopLoss");
                    return;
                }
                if (exitMode == ExitMode.TakeProfit && (current.Open <= activeTrade.TakeProfit || current.Low <= activeTrade.TakeProfit))
                {
                    if (!brokerOwnsExits)
                        CloseVirtualTrade(bar, activeTrade.TakeProfit, ExitReason.TakeProfit, "TakeProfit");
                    return;
                }
            }
        }

        /// <summary>
        /// Stop is tested before target. When one bar touches both, sameBarFillPolicy decides the
        /// outcome, and IgnoreAmbiguous leaves the trade open for the next bar. Every exit cancels
        /// protective orders and flattens before booking.
        /// </summary>
        private void ProcessTradeBounds(int bar)
        {
            if (activeTrade == null)
                return;

            IndicatorCandle candle = GetCandle(bar);
            if (!IsTradeWindowOpen(candle.Time))
            {
                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                CloseTradeLedger(bar, candle.Close, ExitReason.ForcedExit);
                return;
            }

            if (maxTradeBars > 0 && bar - activeTrade.EntryBar > maxTradeBars)
            {
                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                CloseTradeLedger(bar, activeTrade.EntryPrice, ExitReason.ForcedExit);
                return;
            }

            bool useTrailing = exitMode == ExitMode.TrailingStop || exitMode == ExitMode.CandleAndTrail;
            bool useCandleExit = exitMode == ExitMode.CandleCount || exitMode == ExitMode.CandleAndTrail;
            if (useCandleExit)
                UpdateReversalCount(bar);
            if (useTrailing)
                UpdateTrailingStop(bar);

            if (activeTrade == null)
                return;

            IndicatorCandle current = GetCandle(bar);
            if (useCandleExit && activeTrade.ReversalCount >= reversalCandlesToExit)
            {
                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                CloseTradeLedger(bar, current.Close, ExitReason.CandleExit);
                return;
            }

            bool stopHit;
            bool targetHit;
            if (activeTrade.Direction == TradeDirection.Long)
            {
                stopHit = current.Open <= activeTrade.StopLoss || current.Low <= activeTrade.StopLoss;
                targetHit = exitMode == ExitMode.TakeProfit && (current.Open >= activeTrade.TakeProfit || current.High >= activeTrade.TakeProfit);
            }
            else
            {
                stopHit = current.Open >= activeTrade.StopLoss || current.High >= activeTrade.StopLoss;
                targetHit = exitMode == ExitMode.TakeProfit && (current.Open <= activeTrade.TakeProfit || current.Low <= activeTrade.TakeProfit);
            }

            if (stopHit && targetHit)
            {
                // This is counted under every policy, including ignored bars, so the same
                // ambiguous trade can be counted on several bars.
                ambiguousBarCount++;
                if (sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                    return;

                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                if (sameBarFillPolicy == SameBarFillPolicy.OptimisticTargetFirst)
                    CloseTradeLedger(bar, activeTrade.TakeProfit, ExitReason.TakeProfit);
                else
                    CloseTradeLedger(bar, activeTrade.StopLoss, GetStopExitReason());
                return;
            }

            if (stopHit)
            {
                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                CloseTradeLedger(bar, activeTrade.StopLoss, GetStopExitReason());
                return;
            }

            if (targetHit)
            {
                CancelLiveProtectiveOrders();
                FlattenLivePosition();
                CloseTradeLedger(bar, activeTrade.TakeProfit, ExitReason.TakeProfit);
            }
        }

        // =================================================================================
        // DAILY LOSS LIMIT
        // =================================================================================

        private void RegisterDailyLoss(decimal dollarPnl)
        {
            if (dollarPnl >= 0m)
                return;

            dailyLossTotal += -dollarPnl;
            if (dailyMaxLoss > 0m && dailyLossTotal >= dailyMaxLoss)
            {
                simHalted = true;
                ShowAlert($"⚠\uFE0F Sim daily loss limit ${dailyMaxLoss:F0} reached.");
                LogStr("SIM_HALTED | Daily Max Loss");
            }
        }

        /// <summary>
        /// Adds the open trade's loss at the bar close to the booked losses. Example: 400 booked
        /// plus 120 open with a 500 limit halts. A limit of 0 disables the check.
        /// </summary>
        private void CheckDailyLossIncludingUnrealized(int bar)
        {
            if (dailyMaxLoss <= 0m || simHalted)
                return;

            if (dailyLossTotal + GetUnrealizedLoss(bar) < dailyMaxLoss)
                return;

            simHalted = true;
            ShowAlert($"⚠\uFE0F Sim daily loss limit ${dailyMaxLoss:F0} reached incl. unrealized.");
            LogStr("SIM_HALTED | Daily Max Loss incl unrealized");
        }

        private decimal GetUnrealizedLoss(int bar)
        {
            if (activeTrade == null || tickValue <= 0m)
                return 0m;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return 0m;

            decimal close = GetCandle(bar).Close;
            int ticks = activeTrade.Direction == TradeDirection.Long
                ? PriceToTicks(close - activeTrade.EntryPrice, tickSize)
                : PriceToTicks(activeTrade.EntryPrice - close, tickSize);
            decimal openPnl = ticks * Math.Max(1, activeTrade.Lots) * tickValue;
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
        /// Only StopLoss extends a losing streak. Break-even and forced exits end both streaks
        /// without counting, and endedLossStreak keeps the length of the streak just closed.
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
        /// Outcomes are recorded in every sizing mode. The loss pool only accumulates under
        /// Martingale and clears on any win.
        /// </summary>
        private void UpdateMartingaleState(ExitReason reason, decimal dollarPnl)
        {
            bool isWin = IsWinningExit(reason);
            bool isLoss = reason == ExitReason.StopLoss;
            if (isWin)
                RecordMartingaleOutcome(true);
            if (isLoss)
                RecordMartingaleOutcome(false);

            if (sizingMode == SizingMode.Martingale)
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
        /// floatingPnL. The depth is recorded as a percentage once the streak ends.
        /// </summary>
        private void UpdateDrawdownRecovery(ExitReason reason, decimal dollarPnl)
        {
            if (reason == ExitReason.StopLoss && dollarPnl < 0m)
            {
                if (currentLossStreak == 1)
                {
                    drawdownPeakEquity = (realizedEquity > 0m ? realizedEquity : 0m) + (floatingPnL - dollarPnl);
                    drawdownDepth = 0m;
                }
                drawdownDepth += -dollarPnl;
                return;
            }

            if (currentLossStreak == 0 && drawdownDepth > 0m)
            {
                recoveryCount++;
                // A recovery with no recorded streak length is filed under length 1.
                int streakLength = Math.Max(1, endedLossStreak);
                recoveriesByStreakLength[streakLength] = recoveriesByStreakLength.TryGetValue(streakLength, out int count) ? count + 1 : 1;
                if (drawdownPeakEquity > 0m)
                {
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
            if (realizedEquity <= 0m)
                return;

            decimal equity = realizedEquity + floatingPnL;
            decimal target = realizedEquity * (decimal)Math.Pow(2d, compoundDoublings + 1);
            if (equity >= target)
            {
                compoundDoublings++;
                compoundMilestoneTimes.Add(FormatMilestoneTime(GetCandle(bar).Time));
                compoundMilestoneBars.Add(bar);
            }
        }

        private void UpdateOutcomeCounters(ExitReason reason, int tradeTicks, int totalTicks, decimal dollarPnl)
        {
            totalTrades++;
            totalTradeTicks += totalTicks;

            bool isWin = IsWinningExit(reason);
            bool isLoss = reason == ExitReason.StopLoss;
            // A winning exit with zero or negative ticks still counts as a win but adds nothing to
            // sumWinTicks.
            if (isWin && tradeTicks > 0)
                sumWinTicks += tradeTicks;
            if (isLoss && tradeTicks < 0)
                sumLossTicks += tradeTicks;

            if (isWin)
            {
                winCount++;
                return;
            }
            if (isLoss)
            {
                lossCount++;
                return;
            }
            if (reason == ExitReason.BreakEven)
            {
                breakEvenCount++;
                return;
            }
            otherExitCount++;
        }
    }
}
