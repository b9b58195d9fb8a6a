/*
 * Holds the trade bookkeeping and entry gating for a chart strategy. It tallies per-direction wins
 * and losses, derives expectancy, and closes open trade annotations with model and fill P&L. It
 * also keeps session windows and a daily reset keyed to the date from ToChinaTime. Per bar,
 * EvaluateFootprintFilters applies volume, delta and VWAP z-score band checks, then footprint
 * imbalance and absorption checks over the five bars ending at the signal bar. Those checks read
 * bid/ask levels through GetPriceLevels, which shares footprintLevelCache with the marker-building
 * and cache-invalidation code. CheckFootprint gives the same footprint verdict as a three-way
 * Pass, Fail or DataNotReady result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ATAS.Strategies.Chart;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        // Parsed footprint levels per bar (non-empty only), the shared empty list, parse
        // bookkeeping, and the bar/direction keys whose markers were already built.
        private readonly Dictionary<int, List<ParsedPriceLevel>> footprintLevelCache = new Dictionary<int, List<ParsedPriceLevel>>();
        /// <summary>
        /// GetPriceLevels returns this one instance for invalid bars, so every caller shares it and
        /// none may add to it.
        /// </summary>
        private readonly List<ParsedPriceLevel> emptyPriceLevels = new List<ParsedPriceLevel>();
        /// <summary>
        /// Counts parses in GetPriceLevels that threw. Nothing here resets it, and
        /// ResetFootprintCache leaves it unchanged.
        /// </summary>
        private int footprintParseErrorCount;
        /// <summary>
        /// -1 means no bar has yet yielded a non-empty level list. It is set only on a successful
        /// parse.
        /// </summary>
        private int lastFootprintOkBar = -1;
        /// <summary>
        /// -1 means no parse has failed yet. It holds the bar of the latest failed parse.
        /// </summary>
        private int lastFootprintErrorBar = -1;
        /// <summary>
        /// Holds keys from BuildMarkerRefreshKey such as "250_Long". A key stops
        /// RefreshMarkersForSignal from rebuilding that bar and direction again unless forced.
        /// ResetFootprintCache clears them.
        /// </summary>
        private readonly HashSet<string> refreshedMarkerKeys = new HashSet<string>();

        #region Trade statistics and annotations

        /// <summary>
        /// Only four buckets move here: long or short, wins or losses. Wins sum positive ticks and
        /// losses sum negative ticks, so the loss tick totals stay at or below zero. A stop-loss
        /// exit with zero or positive ticks is counted in neither bucket.
        /// </summary>
        private void RecordExitStatistics(TradeDirection direction, ExitReason exitType, int ticks)
        {
            // TrailingStop and CandleExit count as profit exits only when ticks are positive. A
            // trailing stop that closes at a loss is recorded in neither bucket.
            bool isProfitExit = exitType == ExitReason.TakeProfit
                                || exitType == ExitReason.TrailingStop
                                || exitType == ExitReason.CandleExit;
            // Only StopLoss counts toward losses. A CandleExit or TakeProfit with non-positive
            // ticks adds to no counter.
            bool isStopExit = exitType == ExitReason.StopLoss;

            if (direction == TradeDirection.Long)
            {
                if (isProfitExit && ticks > 0)
                {
                    longWins++;
                    longWinTicks += ticks;
                }
                if (isStopExit && ticks < 0)
                {
                    longLosses++;
                    longLossTicks += ticks;
                }
            }
            else
            {
                if (isProfitExit && ticks > 0)
                {
                    shortWins++;
                    shortWinTicks += ticks;
                }
                if (isStopExit && ticks < 0)
                {
                    shortLosses++;
                    shortLossTicks += ticks;
                }
            }
        }

        /// <summary>
        /// Loss ticks arrive already negative from RecordExitStatistics, so AverageLoss is negative
        /// and pulls expectancy down. Example: 3 wins summing 30 and 1 loss summing -8 give winRate
        /// 0.75, averageWin 10, averageLoss -8, so expectancy is 0.75*10 + 0.25*(-8) = 5.5.
        /// WinRatePercent is 75.
        /// </summary>
        private (decimal Expectancy, decimal WinRatePercent, decimal AverageWin, decimal AverageLoss, int Count) ComputeExpectancy(
            int wins, int losses, long sumWinTicks, long sumLossTicks)
        {
            int total = wins + losses;
            // With no closed trades, every figure is zero, and there is no division by zero.
            if (total == 0)
                return (0m, 0m, 0m, 0m, 0);

            decimal winRate = (decimal)wins / total;
            // The guards keep a side with no trades at 0. For example, all wins and no losses
            // gives averageLoss 0 and expectancy equal to averageWin.
            decimal averageWin = wins > 0 ? (decimal)sumWinTicks / wins : 0m;
            decimal averageLoss = losses > 0 ? (decimal)sumLossTicks / losses : 0m;
            return (winRate * averageWin + (1m - winRate) * averageLoss, winRate * 100m, averageWin, averageLoss, total);
        }

        /// <summary>
        /// Finds the open annotation for the active trade and fills in its exit, P&amp;L, excursion
        /// and running-statistics fields. It does nothing when there is no active trade or no
        /// matching open annotation.
        /// </summary>
        private void CloseActiveAnnotation(int exitBar, ExitReason exitType, int ticksPerLot, int ticksTotal, decimal dollarProfit)
        {
            var trade = activeTrade;
            if (trade == null)
                return;

            // Model and live runs keep separate annotation lists. The list searched is the one for
            // the current execution mode.
            var annotations = !IsLiveExecution() ? modelTradeAnnotations : liveTradeAnnotations;
            // Scans newest first and closes only the first annotation that has the trade's entry
            // bar and no exit yet. Annotations that are already closed are skipped.
            for (int i = annotations.Count - 1; i >= 0; i--)
            {
                var annotation = annotations[i];
                if (annotation.EntryBar != trade.EntryBar || annotation.ExitBar.HasValue)
                    continue;

                annotation.ExitBar = exitBar;
                annotation.ExitTime = GetCandle(exitBar).Time;
                annotation.ExitType = exitType;
                annotation.Status = AnnotationStatus.Closed;
                annotation.IsClosed = true;
                // A fill is ambiguous when entry and exit fall on the same bar, because bar data
                // cannot order them.
                annotation.IsAmbiguousFill = trade.SameBarExit || exitBar == trade.EntryBar;
                annotation.ProfitLossTicksPerLot = ticksPerLot;
                annotation.ProfitLossTicksTotal = ticksTotal;
                annotation.DollarProfit = dollarProfit;

                // Falls back to the exit bar's close when no actual exit price was recorded, which
                // the code treats as 0 or less.
                decimal exitPrice = trade.ActualExitPrice > 0m ? trade.ActualExitPrice : GetCandle(exitBar).Close;
                decimal tickSize = GetTickSize();
                // Model P&L is measured from the predicted entry when one exists. Fill P&L is
                // measured from the actual entry, falling back to the planned entry price.
                decimal modelEntryPrice = annotation.PredictedEntryPrice ?? trade.EntryPrice;
                decimal fillEntryPrice = trade.ActualEntryPrice > 0m ? trade.ActualEntryPrice : trade.EntryPrice;
                bool isLong = trade.Direction == TradeDirection.Long;
                // Ticks are signed by direction. For a long, an exit above entry is positive. For
                // a short, an exit below entry is positive.
                int modelTicks = isLong ? PriceToTicks(exitPrice - modelEntryPrice, tickSize) : PriceToTicks(modelEntryPrice - exitPrice, tickSize);
                int fillTicks = isLong ? PriceToTicks(exitPrice - fillEntryPrice, tickSize) : PriceToTicks(fillEntryPrice - exitPrice, tickSize);
                // Uses actual filled lots when known, else planned lots. The result is floored at
                // 1, so P&L is never multiplied by zero lots.
                int lots = Math.Max(1, trade.ActualFilledLots > 0 ? trade.ActualFilledLots : trade.Lots);

                annotation.ModelPnLUsd = modelTicks * _pricePerTick * lots;
                // Fill P&L exists only for live-sourced annotations. For model annotations it
                // stays null, and the next line's subtraction then also yields null slippage
                // through nullable decimal arithmetic.
                annotation.FillPnLUsd = annotation.Source == AnnotationSource.Live ? fillTicks * _pricePerTick * lots : (decimal?)null;
                annotation.SlippageUsd = annotation.FillPnLUsd - annotation.ModelPnLUsd;
                annotation.CommissionUsd = annotation.Source == AnnotationSource.Live ? CalculateCommission(lots) : 0m;
                annotation.MfeTicks = trade.MfeTicks;
                annotation.MaeTicks = trade.MaeTicks;
                annotation.GivebackTicks = trade.GivebackTicks;
                // Shows what share of the best excursion was kept, with a losing result counted as
                // 0. Example: 6 ticks per lot against an MFE of 8 gives 75. Without any favourable
                // excursion the value is 0.
                annotation.MfeCapturePct = trade.MfeTicks > 0 ? 100m * Math.Max(0, ticksPerLot) / trade.MfeTicks : 0m;
                annotation.SumWinTicksAfter = totalTicksWon;
                annotation.SumLossTicksAfter = totalTicksLost;
                int closedTrades = wins + losses;
                // Unlike ComputeExpectancy, this stays a fraction from 0 to 1, not a percent. It
                // reflects the running totals at the moment this trade closes.
                annotation.WinRateAfter = closedTrades > 0 ? (decimal)wins / closedTrades : 0m;
                return;
            }
        }

        #endregion

        #region Session / daily reset

        /// <summary>
        /// Rebuilds from scratch so that a disabled or edited session drops out. Up to three
        /// windows are added, in session order.
        /// </summary>
        private void RebuildSessionWindows()
        {
            tradingWindows.Clear();
            AddSessionWindow(_session1Enabled, _session1Start, _session1End);
            AddSessionWindow(_session2Enabled, _session2Start, _session2End);
            AddSessionWindow(_session3Enabled, _session3Start, _session3End);
        }

        /// <summary>
        /// A disabled session, or one whose start or end fails TryParseTime, is skipped without any
        /// message. Such a session therefore imposes no window.
        /// </summary>
        private void AddSessionWindow(bool enabled, string start, string end)
        {
            if (!enabled)
                return;

            if (!TryParseTime(start, out TimeSpan startTime) || !TryParseTime(end, out TimeSpan endTime))
                return;

            tradingWindows.Add(new SessionWindow { Start = startTime, End = endTime, Enabled = true });
        }

        private bool IsWithinSessionTime(DateTime time)
        {
            // With no usable windows, time never restricts trading.
            if (tradingWindows.Count == 0) return true;

            DateTime marketTime = ToChinaTime(time);
            TimeSpan timeOfDay = marketTime.TimeOfDay;

            foreach (var window in tradingWindows)
            {
                // A window whose start is before its end is a same-day range that includes the
                // start and excludes the end. Any other window wraps midnight. Example: 22:00 to
                // 02:00 accepts 23:30 and 01:00 but rejects 03:00. A window with equal start and
                // end accepts every time of day.
                if (window.Start < window.End)
                {
                    if (timeOfDay >= window.Start && timeOfDay < window.End) return true;
                }
                else
                {
                    if (timeOfDay >= window.Start || timeOfDay < window.End) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the calendar date from ToChinaTime of the current bar with that of the last
        /// reset bar. The first bar of a later date clears the daily loss, the sim halt and the
        /// profit-target flag.
        /// </summary>
        private void UpdateDailyReset(int currentBar)
        {
            // Bar 0 only anchors the reset bar, so the first later bar on a new date triggers the
            // reset.
            if (currentBar == 0)
            {
                _lastSessionResetBar = 0;
                return;
            }

            DateTime lastResetTime = ToChinaTime(GetCandle(_lastSessionResetBar).Time);
            if (ToChinaTime(GetCandle(currentBar).Time).Date > lastResetTime.Date)
            {
                dailyLossTotal = 0m;
                simHalted = false;
                _todayProfitTargetReached = false;
                _lastSessionResetBar = currentBar;
                // The halt ends with the day: a halted (flat) engine goes back to Idle.
                if (engineState == EngineState.Halted)
                    SetEngineState(EngineState.Idle, "daily reset");
            }
        }

        #endregion

        #region Entry filters

        /// <summary>
        /// Returns false when neither side may trade. The volume check returns false while leaving
        /// both out flags true, so callers must read the return value rather than only the flags.
        /// The order of checks is volume, delta, VWAP bands, then footprint. Each stage can only
        /// clear flags, never set them.
        /// </summary>
        private bool EvaluateFootprintFilters(
            int currentBar,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            IndicatorCandle c5,
            out bool longOk,
            out bool shortOk)
        {
            longOk = true;
            shortOk = true;

            // Sums volume and delta over the five candles. The volume check rejects a total equal
            // to the minimum, not only one below it.
            decimal totalWindowVol = c1.Volume + c2.Volume + c3.Volume + c4.Volume + c5.Volume;
            if (_enableVolumeFilter && _minTotalVolume > 0m && totalWindowVol <= _minTotalVolume) return false;

            decimal totalWindowDelta = c1.Delta + c2.Delta + c3.Delta + c4.Delta + c5.Delta;
            // Long is blocked when combined delta is below the long threshold. Short is blocked
            // when it is above the short threshold. If both are blocked, the remaining stages are
            // skipped.
            if (_enableDeltaLongFilter && totalWindowDelta < _deltaLongMinThreshold)
                longOk = false;

            if (_enableDeltaShortFilter && totalWindowDelta > _deltaShortMaxThreshold)
                shortOk = false;

            if (!longOk && !shortOk) return false;

            ApplyZScoreBandFilter(currentBar, ref longOk, ref shortOk);

            // The footprint stage runs here only when EffectiveEnableFastFootprintRetry is false
            // or execution is live. Otherwise it is left out of this evaluation.
            if (!EffectiveEnableFastFootprintRetry || IsLiveExecution())
                ApplyFootprintFilter(currentBar, c1, c2, c3, c4, c5, ref longOk, ref shortOk);

            return longOk || shortOk;
        }

        // Each band (1..3 and beyond) has its own long/short permission per side of the mean.
        private void ApplyZScoreBandFilter(int bar, ref bool longOk, ref bool shortOk)
        {
            // The bands are measured in standard deviations from the VWAP series at this bar. A
            // zero or negative deviation skips the filter and leaves both flags unchanged.
            if (!_enableVwapFilter)
                return;

            decimal stdDev = _vwapStdSeries[bar];
            if (stdDev <= 0m)
                return;

            decimal mean = _vwapSeries[bar];
            // Example: mean 100, deviation 2, close 104 gives z = 2. With band1 1, band2 2 and
            // tolerance 0.1, z passes band1 + 0.1 but is within band2 + 0.1, so the Plus12
            // permissions apply.
            decimal zScore = (GetCandle(bar).Close - mean) / stdDev;
            decimal absZScore = Math.Abs(zScore);
            GetBandMultipliers(out decimal band1, out decimal band2, out decimal band3);
            decimal tolerance = _vwapZoneTolerance;

            // The branches are tested in order, and the first match wins. A z-score of exactly 0
            // always lands in the plus-inner branch. The tolerance widens every band edge outward.
            if (zScore >= 0m && absZScore <= band1 + tolerance)
            {
                if (!_vwapPlusInnerLong) longOk = false;
                if (!_vwapPlusInnerShort) shortOk = false;
            }
            else if (zScore < 0m && absZScore <= band1 + tolerance)
            {
                if (!_vwapMinusInnerLong) longOk = false;
                if (!_vwapMinusInnerShort) shortOk = false;
            }
            else if (zScore > 0m && absZScore <= band2 + tolerance)
            {
                if (!_vwapPlus12Long) longOk = false;
                if (!_vwapPlus12Short) shortOk = false;
            }
            else if (zScore < 0m && absZScore <= band2 + tolerance)
            {
                if (!_vwapMinus12Long) longOk = false;
                if (!_vwapMinus12Short) shortOk = false;
            }
            else if (zScore > 0m && absZScore <= band3 + tolerance)
            {
                if (!_vwapPlus23Long) longOk = false;
                if (!_vwapPlus23Short) shortOk = false;
            }
            else if (zScore < 0m && absZScore <= band3 + tolerance)
            {
                if (!_vwapMinus23Long) longOk = false;
                if (!_vwapMinus23Short) shortOk = false;
            }
            else if (zScore > 0m)
            {
                if (!_vwapPlusBeyondLong) longOk = false;
                if (!_vwapPlusBeyondShort) shortOk = false;
            }
            else
            {
                if (!_vwapMinusBeyondLong) longOk = false;
                if (!_vwapMinusBeyondShort) shortOk = false;
            }
        }

        #endregion

        #region Footprint cache

        /// <summary>
        /// Drops all parsed levels, markers and refresh keys together, so no marker survives from
        /// data that is no longer cached. It then redraws the chart.
        /// </summary>
        private void ResetFootprintCache()
        {
            footprintLevelCache.Clear();
            markers.Clear();
            refreshedMarkerKeys.Clear();
            SetFootprintStatus("FP reset");
            RedrawChart(null);
        }

        private void ResetFootprintCacheAndRecalculate()
        {
            ResetFootprintCache();
            // After the cache is emptied, a full recalculation reparses levels and rebuilds
            // markers from current data.
            RecalculateValues();
        }

        /// <summary>
        /// Flattens line breaks and caps the status at 36 characters. A longer text keeps its first
        /// 33 characters plus "...", for 36 in total.
        /// </summary>
        private void SetFootprintStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                footprintStatus = "";
                return;
            }

            status = status.Replace("\r", " ").Replace("\n", " ");
            footprintStatus = status.Length > 36 ? status.Substring(0, 33) + "..." : status;
        }

        /// <summary>
        /// Converts null to an empty string and flattens line breaks. Text over maxLength is cut to
        /// maxLength - 3 characters plus "...". With the default of 32, a 40-character value
        /// becomes 29 characters plus "...".
        /// </summary>
        private static string Truncate(object value, int maxLength = 32)
        {
            string text = value?.ToString() ?? "";
            text = text.Replace("\r", " ").Replace("\n", " ");
            if (text.Length > maxLength)
                return text.Substring(0, maxLength - 3) + "...";
            return text;
        }

        private bool IsValidBar(int bar)
        {
            // A bar is valid only from 0 up to the current bar. While CurrentBar is negative, no
            // bar is valid.
            return bar >= 0 && CurrentBar >= 0 && bar <= CurrentBar;
        }

        private IndicatorCandle TryGetCandle(int bar)
        {
            if (!IsValidBar(bar))
                return null;

            // Any exception from GetCandle becomes null, so callers only need a null check.
            try
            {
                return GetCandle(bar);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private List<ParsedPriceLevel> GetEmptyLevels()
        {
            return emptyPriceLevels;
        }

        /// <summary>
        /// Returns the bar's levels, sorted ascending by price, that have positive bid or ask. Only
        /// non-empty results are cached, so a bar without data is read again on every call until
        /// data appears.
        /// </summary>
        private List<ParsedPriceLevel> GetPriceLevels(int bar)
        {
            // An invalid bar gets the shared empty list, which is never cached.
            if (!IsValidBar(bar))
            {
                SetFootprintStatus($"Skip bar {bar}");
                return GetEmptyLevels();
            }

            // A cached list is returned as is. Invalidation code removes entries to force a fresh
            // read.
            if (footprintLevelCache.TryGetValue(bar, out var cached))
                return cached;

            var levels = new List<ParsedPriceLevel>();
            try
            {
                var candle = TryGetCandle(bar);
                if (candle == null)
                {
                    SetFootprintStatus($"No candle {bar}");
                    footprintLevelCache.Remove(bar);
                    return levels;
                }

                var priceLevels = candle.GetAllPriceLevels();
                if (priceLevels == null)
                {
                    SetFootprintStatus($"No FP {bar}");
                    footprintLevelCache.Remove(bar);
                    return levels;
                }

                foreach (var level in priceLevels)
                {
                    if (level == null)
                        continue;

                    try
                    {
                        // Levels with no positive bid and no positive ask are dropped. An
                        // exception from a single level skips only that level.
                        if (level.Bid <= 0m && level.Ask <= 0m)
                            continue;

                        levels.Add(new ParsedPriceLevel { Price = level.Price, Bid = level.Bid, Ask = level.Ask });
                    }
                    catch
                    {
                    }
                }

                levels = levels.OrderBy(l => l.Price).ToList();
                if (levels.Count > 0)
                {
                    // The flag is set once any bar parses with data, and nothing here clears it.
                    footprintDataAvailable = true;
                    lastFootprintOkBar = bar;
                    SetFootprintStatus($"OK {bar} lvls {levels.Count}");
                }
                else
                {
                    SetFootprintStatus($"No FP data {bar}");
                }
            }
            catch (Exception)
            {
                footprintParseErrorCount++;
                lastFootprintErrorBar = bar;
                SetFootprintStatus($"Err FP {bar}");
            }

            if (levels.Count > 0)
                footprintLevelCache[bar] = levels;
            else
                footprintLevelCache.Remove(bar);

            return levels;
        }

        #endregion

        #region Imbalance / absorption detection

        // Diagonal buy imbalance: ask at the upper level against bid at the level below.
        private bool HasBullishStackedImbalance(int bar, out int maxStack)
        {
            maxStack = 0;
            // Sorts again by price, so the adjacent-pair logic does not depend on the cache's
            // ordering.
            var levels = GetPriceLevels(bar).OrderBy(l => l.Price).ToList();
            if (levels.Count < 2)
                return false;

            // Ratio is a percentage. With _imbalanceRatioPct = 300, the ask must exceed 3 times the bid one level
            // down. _minImbalanceVolume is the minimum ask volume at the level.
            decimal ratio = _imbalanceRatioPct / 100m;
            // Example: with levels 100, 101 and 102, ratio 3 and minimum 10, pair (100, 101)
            // qualifies if bid at 100 is 5 and ask at 101 is 20, since 20 > 15. Two qualifying
            // pairs in a row give maxStack 2.
            int stack = 0;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                // The stack counts consecutive qualifying level pairs. Any break resets it, and
                // only the longest run is compared against _stackedImbalanceLevels.
                if (upper.Ask >= _minImbalanceVolume && lower.Bid > 0m && upper.Ask > lower.Bid * ratio)
                {
                    stack++;
                    maxStack = Math.Max(maxStack, stack);
                }
                else
                {
                    stack = 0;
                }
            }
            return maxStack >= _stackedImbalanceLevels;
        }

        // Diagonal sell imbalance: bid at the lower level against ask at the level above.
        private bool HasBearishStackedImbalance(int bar, out int maxStack)
        {
            // This mirrors the bullish check with the sides swapped. The lower level's bid must
            // exceed ratio times the upper level's ask, and the upper ask must be positive.
            maxStack = 0;
            var levels = GetPriceLevels(bar).OrderBy(l => l.Price).ToList();
            if (levels.Count < 2)
                return false;

            decimal ratio = _imbalanceRatioPct / 100m;
            int stack = 0;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                if (lower.Bid >= _minImbalanceVolume && upper.Ask > 0m && lower.Bid > upper.Ask * ratio)
                {
                    stack++;
                    maxStack = Math.Max(maxStack, stack);
                }
                else
                {
                    stack = 0;
                }
            }
            return maxStack >= _stackedImbalanceLevels;
        }

        /// <summary>
        /// Detects absorption at the bar's low. The ask-heavy check applies to the bottom zone of
        /// the range, and the close must sit away from the low. A zero-range bar, a bar without
        /// levels, or a non-positive tick size is never absorption.
        /// </summary>
        private bool HasLowAbsorption(int bar)
        {
            var candle = TryGetCandle(bar);
            if (candle == null)
                return false;

            var levels = GetPriceLevels(bar);
            if (levels.Count == 0)
                return false;

            decimal range = candle.High - candle.Low;
            if (range <= 0m)
                return false;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return false;

            // The zone is the bottom _absorptionEdgePct percent of the range. Example: low 100, high 110, _absorptionEdgePct 20
            // gives levels at or below 102.
            decimal zoneLimit = candle.Low + range * (_absorptionEdgePct / 100m);
            decimal zoneBid = 0m;
            decimal zoneAsk = 0m;
            decimal zoneVolume = 0m;
            foreach (var level in levels)
            {
                if (level.Price <= zoneLimit)
                {
                    zoneBid += level.Bid;
                    zoneAsk += level.Ask;
                    zoneVolume += level.Bid + level.Ask;
                }
            }

            // The point of control is the level with the most bid plus ask. If it lies within half
            // a tick of the low, it overrides the volume, side and delta tests, but not the close
            // test.
            var poc = levels.OrderByDescending(l => l.Bid + l.Ask).FirstOrDefault();
            bool pocAtExtreme = poc != null && Math.Abs(poc.Price - candle.Low) <= tickSize / 2m;
            bool volumeOk = zoneVolume >= _minAbsorptionVolume || pocAtExtreme;
            bool sideDominant = zoneBid > zoneAsk || pocAtExtreme;
            // The close must sit at least _absorptionCloseRejectPct percent up the range.
            bool closeOk = (candle.Close - candle.Low) / range >= _absorptionCloseRejectPct / 100m;
            // With the delta check enabled, positive candle delta passes only if zone bids are at
            // least 1.5 times zone asks.
            bool deltaOk = !_useDeltaConfirmForAbsorption || candle.Delta <= 0m || zoneBid >= zoneAsk * 1.5m || pocAtExtreme;
            return volumeOk && sideDominant && closeOk && deltaOk;
        }

        /// <summary>
        /// This mirrors HasLowAbsorption at the high. The zone is the top edge percent of the
        /// range, and asks must dominate there.
        /// </summary>
        private bool HasHighAbsorption(int bar)
        {
            var candle = TryGetCandle(bar);
            if (candle == null)
                return false;

            var levels = GetPriceLevels(bar);
            if (levels.Count == 0)
                return false;

            decimal range = candle.High - candle.Low;
            if (range <= 0m)
                return false;

            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return false;

            // Example: high 110, low 100 and an edge of 20 give a zone limit of 108. Levels at or
            // above 108 count.
            decimal zoneLimit = candle.High - range * (_absorptionEdgePct / 100m);
            decimal zoneBid = 0m;
            decimal zoneAsk = 0m;
            decimal zoneVolume = 0m;
            foreach (var level in levels)
            {
                if (level.Price >= zoneLimit)
                {
                    zoneBid += level.Bid;
                    zoneAsk += level.Ask;
                    zoneVolume += level.Bid + level.Ask;
                }
            }

            var poc = levels.OrderByDescending(l => l.Bid + l.Ask).FirstOrDefault();
            bool pocAtExtreme = poc != null && Math.Abs(poc.Price - candle.High) <= tickSize / 2m;
            bool volumeOk = zoneVolume >= _minAbsorptionVolume || pocAtExtreme;
            bool sideDominant = zoneAsk > zoneBid || pocAtExtreme;
            // This mirrors the low case. The close must be in the bottom (100 - _absorptionCloseRejectPct) percent of the
            // range, which means near the high end it is rejected.
            bool closeOk = (candle.Close - candle.Low) / range <= 1m - _absorptionCloseRejectPct / 100m;
            // With the delta check on, a negative candle delta still passes only if zone asks are
            // at least 1.5 times zone bids, or the point of control is at the high.
            bool deltaOk = !_useDeltaConfirmForAbsorption || candle.Delta >= 0m || zoneAsk >= zoneBid * 1.5m || pocAtExtreme;
            return volumeOk && sideDominant && closeOk && deltaOk;
        }

        /// <summary>
        /// Scans the bars in order C1 to C5 and stops at the first bar with a qualifying stack. The
        /// label and count therefore describe the earliest such bar, not the largest stack.
        /// </summary>
        private bool FindBullishImbalance(int c1, int c2, int c3, int c4, int c5, out string label, out int stackCount)
        {
            label = "none";
            stackCount = 0;
            foreach (var (bar, name) in new[] { (c1, "C1"), (c2, "C2"), (c3, "C3"), (c4, "C4"), (c5, "C5") })
            {
                if (HasBullishStackedImbalance(bar, out int count))
                {
                    label = $"{name} BIx{count}";
                    stackCount = count;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as the bullish version, labelled "SI". The earliest qualifying bar wins.
        /// </summary>
        private bool FindBearishImbalance(int c1, int c2, int c3, int c4, int c5, out string label, out int stackCount)
        {
            label = "none";
            stackCount = 0;
            foreach (var (bar, name) in new[] { (c1, "C1"), (c2, "C2"), (c3, "C3"), (c4, "C4"), (c5, "C5") })
            {
                if (HasBearishStackedImbalance(bar, out int count))
                {
                    label = $"{name} SIx{count}";
                    stackCount = count;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same first-hit scan over C1 to C5. The label names the earliest bar with low absorption.
        /// </summary>
        private bool FindLowAbsorption(int c1, int c2, int c3, int c4, int c5, out string label)
        {
            foreach (var (bar, name) in new[] { (c1, "C1"), (c2, "C2"), (c3, "C3"), (c4, "C4"), (c5, "C5") })
            {
                if (HasLowAbsorption(bar))
                {
                    label = name + " ABS-L";
                    return true;
                }
            }
            label = "none";
            return false;
        }

        /// <summary>
        /// Same first-hit scan over C1 to C5, for absorption at the high.
        /// </summary>
        private bool FindHighAbsorption(int c1, int c2, int c3, int c4, int c5, out string label)
        {
            foreach (var (bar, name) in new[] { (c1, "C1"), (c2, "C2"), (c3, "C3"), (c4, "C4"), (c5, "C5") })
            {
                if (HasHighAbsorption(bar))
                {
                    label = name + " ABS-H";
                    return true;
                }
            }
            label = "none";
            return false;
        }

        // Imbalance/absorption analysis window is C1-C5 (4 bars before the signal bar + signal bar).
        private void ApplyFootprintFilter(
            int currentBar,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            IndicatorCandle c5,
            ref bool longOk,
            ref bool shortOk)
        {
            // Can only clear longOk or shortOk. It never sets them back to true.
            if (_footprintFilterMode == FootprintFilterMode.Off)
                return;

            int bar1 = currentBar - 4;
            int bar2 = currentBar - 3;
            int bar3 = currentBar - 2;
            int bar4 = currentBar - 1;
            int bar5 = currentBar;
            // Before four prior bars exist, meaning the signal bar is under 4, the footprint stage
            // is skipped, and both flags are left as they came in.
            if (!IsValidBar(bar1) || !IsValidBar(bar5))
                return;

            // Stops at the first bar with levels. Only a window with no data on any of the five
            // bars counts as missing data.
            bool hasClusterData = GetPriceLevels(bar1).Count > 0
                                  || GetPriceLevels(bar2).Count > 0
                                  || GetPriceLevels(bar3).Count > 0
                                  || GetPriceLevels(bar4).Count > 0
                                  || GetPriceLevels(bar5).Count > 0;
            if (!hasClusterData)
            {
                LogDebug($"FOOTPRINT_BYPASS | no cluster data in C1-C5 | bar={currentBar}");
                // With no footprint data in the window, both sides are blocked unless _footprintFailOpen allows
                // entries to pass.
                if (!_footprintFailOpen)
                {
                    longOk = false;
                    shortOk = false;
                }
                return;
            }

            bool lowAbsorption = FindLowAbsorption(bar1, bar2, bar3, bar4, bar5, out _);
            bool highAbsorption = FindHighAbsorption(bar1, bar2, bar3, bar4, bar5, out _);
            bool bullishImbalance = FindBullishImbalance(bar1, bar2, bar3, bar4, bar5, out _, out _);
            bool bearishImbalance = FindBearishImbalance(bar1, bar2, bar3, bar4, bar5, out _, out _);
            // The delta fallback uses only the signal candle, C5. It matters only in
            // ImbalanceOrAbsorption mode.
            bool positiveDelta = c5.Delta > 0m;
            bool negativeDelta = c5.Delta < 0m;

            bool longPass = true;
            bool shortPass = true;
            // In that mode, a positive signal-candle delta alone lets long pass, and a negative
            // one lets short pass. A mode not listed in the switch leaves both sides passing.
            switch (_footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    longPass = bullishImbalance;
                    shortPass = bearishImbalance;
                    break;
                case FootprintFilterMode.AbsorptionOnly:
                    longPass = lowAbsorption;
                    shortPass = highAbsorption;
                    break;
                case FootprintFilterMode.ImbalanceOrAbsorption:
                    longPass = bullishImbalance || lowAbsorption || positiveDelta;
                    shortPass = bearishImbalance || highAbsorption || negativeDelta;
                    break;
                case FootprintFilterMode.ImbalanceAndAbsorption:
                    longPass = bullishImbalance && lowAbsorption;
                    shortPass = bearishImbalance && highAbsorption;
                    break;
            }

            if (!longPass)
                longOk = false;
            if (!shortPass)
                shortOk = false;
        }

        #endregion

        #region Footprint markers

        private bool IsWithinMarkerLookback(int bar)
        {
            // A lookback of 0 or less means no limit. Example: current bar 500 and lookback 100
            // accept bars from 400 up.
            return _footprintMarkerLookbackBars <= 0 || bar >= CurrentBar - _footprintMarkerLookbackBars;
        }

        private void PruneOldMarkers()
        {
            if (_footprintMarkerLookbackBars <= 0)
                return;

            // Uses the same cutoff as IsWithinMarkerLookback, so markers that are pruned are
            // exactly those the lookback would reject.
            int cutoff = CurrentBar - _footprintMarkerLookbackBars;
            markers.RemoveAll(marker => marker.Bar < cutoff);
        }

        private void RefreshRecentMarkers(int bar)
        {
            if (!IsLicenseActive || !_showFootprintMarkers || !IsValidBar(bar))
                return;

            // Example: bar 100 rebuilds bars 61 to 100. Each rebuild first evicts that bar's
            // cached levels, so markers reflect the latest footprint data.
            for (int i = Math.Max(0, bar - 40 + 1); i <= bar; i++)
            {
                if (IsValidBar(i) && IsWithinMarkerLookback(i))
                {
                    footprintLevelCache.Remove(i);
                    BuildMarkersForBar(i);
                }
            }
        }

        private void BuildMarkersForBar(int bar)
        {
            if (!IsLicenseActive || !_showFootprintMarkers || !IsValidBar(bar))
                return;

            // Existing markers for the bar are removed first, so rebuilding never duplicates them.
            // A bar outside the lookback loses its markers and gets none.
            markers.RemoveAll(marker => marker.Bar == bar);
            if (!IsWithinMarkerLookback(bar))
                return;

            bool bullishImbalance = HasBullishStackedImbalance(bar, out int bullishCount);
            bool bearishImbalance = HasBearishStackedImbalance(bar, out int bearishCount);
            bool lowAbsorption = HasLowAbsorption(bar);
            bool highAbsorption = HasHighAbsorption(bar);
            if (!bullishImbalance && !bearishImbalance && !lowAbsorption && !highAbsorption)
                return;

            Color bullishColor = Color.FromArgb(230, 0, 230, 118);
            Color bearishColor = Color.FromArgb(230, 255, 23, 68);
            Color highAbsorptionColor = Color.FromArgb(230, 64, 196, 255);
            Color lowAbsorptionColor = Color.FromArgb(230, 255, 193, 7);

            // Sell-side and high-absorption markers go on top. Buy-side and low-absorption markers
            // go below. One bar can carry up to four markers.
            if (bullishImbalance)
                markers.Add(new FootprintMarker { Bar = bar, Text = $"BIx{bullishCount}", Color = bullishColor, Top = false });
            if (bearishImbalance)
                markers.Add(new FootprintMarker { Bar = bar, Text = $"SIx{bearishCount}", Color = bearishColor, Top = true });
            if (lowAbsorption)
                markers.Add(new FootprintMarker { Bar = bar, Text = "ABS-L", Color = lowAbsorptionColor, Top = false });
            if (highAbsorption)
                markers.Add(new FootprintMarker { Bar = bar, Text = "ABS-H", Color = highAbsorptionColor, Top = true });
        }

        private static string BuildMarkerRefreshKey(int bar, TradeDirection direction)
        {
            return $"{bar}_{direction}";
        }

        /// <summary>
        /// Evicts the cached levels of the five-bar window ending at this bar. Negative indexes are
        /// skipped.
        /// </summary>
        private void InvalidateFootprintWindow(int bar)
        {
            for (int i = bar - 4; i <= bar; i++)
            {
                if (i >= 0)
                    footprintLevelCache.Remove(i);
            }
        }

        #endregion

        #region Footprint check

        /// <summary>
        /// Checks one bar in order: valid index, candle present, at least one level, then positive
        /// total bid plus ask. It reports the first failing check as the reason.
        /// </summary>
        private bool ValidateFootprintData(int bar, out string reason)
        {
            reason = "";
            if (!IsValidBar(bar))
            {
                reason = "InvalidBar";
                return false;
            }

            if (TryGetCandle(bar) == null)
            {
                reason = "CandleNull";
                return false;
            }

            var levels = GetPriceLevels(bar);
            if (levels.Count == 0)
            {
                reason = "ClusterLevelsEmpty";
                return false;
            }

            decimal totalBid = 0m;
            decimal totalAsk = 0m;
            foreach (var level in levels)
            {
                totalBid += level.Bid;
                totalAsk += level.Ask;
            }

            if (totalBid + totalAsk <= 0m)
            {
                reason = "BidAskAllZero";
                return false;
            }

            if (levels.OrderByDescending(l => l.Bid + l.Ask).FirstOrDefault() == null)
            {
                reason = "MaxVolumeLevelUnavailable";
                return false;
            }

            return true;
        }

        private void EvaluateFootprintComponents(
            int currentBar,
            IndicatorCandle signalCandle,
            out bool longPass,
            out bool shortPass,
            out bool lowAbsorption,
            out bool highAbsorption,
            out bool bullishImbalance,
            out bool bearishImbalance,
            out bool positiveDelta,
            out bool negativeDelta)
        {
            // Runs the same first-hit scans over the five bars ending at currentBar. It does no
            // validity checks, so CheckFootprint validates every bar first.
            int bar1 = currentBar - 4;
            int bar2 = currentBar - 3;
            int bar3 = currentBar - 2;
            int bar4 = currentBar - 1;

            lowAbsorption = FindLowAbsorption(bar1, bar2, bar3, bar4, currentBar, out _);
            highAbsorption = FindHighAbsorption(bar1, bar2, bar3, bar4, currentBar, out _);
            bullishImbalance = FindBullishImbalance(bar1, bar2, bar3, bar4, currentBar, out _, out _);
            bearishImbalance = FindBearishImbalance(bar1, bar2, bar3, bar4, currentBar, out _, out _);
            positiveDelta = signalCandle.Delta > 0m;
            negativeDelta = signalCandle.Delta < 0m;

            longPass = true;
            shortPass = true;
            // This mode table mirrors the one in ApplyFootprintFilter. Changing one does not
            // change the other.
            switch (_footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    longPass = bullishImbalance;
                    shortPass = bearishImbalance;
                    break;
                case FootprintFilterMode.AbsorptionOnly:
                    longPass = lowAbsorption;
                    shortPass = highAbsorption;
                    break;
                case FootprintFilterMode.ImbalanceOrAbsorption:
                    longPass = bullishImbalance || lowAbsorption || positiveDelta;
                    shortPass = bearishImbalance || highAbsorption || negativeDelta;
                    break;
                case FootprintFilterMode.ImbalanceAndAbsorption:
                    longPass = bullishImbalance && lowAbsorption;
                    shortPass = bearishImbalance && highAbsorption;
                    break;
            }
        }

        /// <summary>
        /// The order of outcomes is: filter off passes, then a window that starts before bar 0 is
        /// not ready, then handling for no data, then any bar failing validation is not ready. Only
        /// after that is the mode evaluated.
        /// </summary>
        private FootprintCheckResult CheckFootprint(int bar, TradeDirection direction, IndicatorCandle signalCandle)
        {
            var result = new FootprintCheckResult { BarIndex = bar, Direction = direction };

            if (_footprintFilterMode == FootprintFilterMode.Off)
                return new FootprintCheckResult { Status = FootprintCheckStatus.Pass, Reason = "FilterOff" };

            int firstBar = bar - 4;
            if (!IsValidBar(firstBar) || !IsValidBar(bar))
                return new FootprintCheckResult { Status = FootprintCheckStatus.DataNotReady, Reason = "InvalidBars" };

            bool hasClusterData = false;
            // Stops at the first bar in the window that has levels.
            for (int i = firstBar; i <= bar; i++)
            {
                if (GetPriceLevels(i).Count > 0)
                {
                    hasClusterData = true;
                    break;
                }
            }

            if (!hasClusterData)
            {
                // _treatEmptyClusterAsDataNotReady turns missing data into not-ready, for a later retry. This takes priority
                // over passing through with _footprintFailOpen.
                if (_treatEmptyClusterAsDataNotReady)
                    return new FootprintCheckResult { Status = FootprintCheckStatus.DataNotReady, Reason = "NoClusterData" };
                if (_footprintFailOpen)
                    return new FootprintCheckResult { Status = FootprintCheckStatus.Pass, Reason = "FailOpen" };
                return new FootprintCheckResult { Status = FootprintCheckStatus.Fail, Reason = "NoClusterData" };
            }

            // Every one of the five bars must validate. One empty bar in an otherwise populated
            // window therefore gives DataNotReady, not a pass or fail.
            for (int i = firstBar; i <= bar; i++)
            {
                if (!ValidateFootprintData(i, out string reason))
                    return new FootprintCheckResult { Status = FootprintCheckStatus.DataNotReady, Reason = $"Bar{i}:{reason}" };
            }

            EvaluateFootprintComponents(bar, signalCandle,
                out bool longPass, out bool shortPass,
                out bool lowAbsorption, out bool highAbsorption,
                out bool bullishImbalance, out bool bearishImbalance,
                out _, out _);

            bool isLong = direction == TradeDirection.Long;
            result.HasLowAbsorption = lowAbsorption;
            result.HasHighAbsorption = highAbsorption;
            result.HasBullishImbalance = bullishImbalance;
            result.HasBearishImbalance = bearishImbalance;
            // The direction-neutral flags report the side matching the trade direction. Long uses
            // low absorption and bullish imbalance.
            result.HasAbsorption = isLong ? lowAbsorption : highAbsorption;
            result.HasImbalance = isLong ? bullishImbalance : bearishImbalance;

            bool passed = isLong ? longPass : shortPass;
            result.Status = passed ? FootprintCheckStatus.Pass : FootprintCheckStatus.Fail;
            result.Reason = passed ? "Pass" : "ConditionsNotMet";
            return result;
        }

        /// <summary>
        /// Rebuilds markers at most once per bar and direction unless force is set. It evicts the
        /// five-bar window's cache first so the rebuild reads fresh levels.
        /// </summary>
        private void RefreshMarkersForSignal(int bar, TradeDirection direction, bool force)
        {
            if (!IsLicenseActive || !_showFootprintMarkers)
                return;

            string key = BuildMarkerRefreshKey(bar, direction);
            if (refreshedMarkerKeys.Contains(key) && !force)
                return;

            InvalidateFootprintWindow(bar);
            BuildMarkersForBar(bar);
            // After the signal bar itself, rebuilds the four preceding valid bars, skipping
            // indexes below 0.
            for (int i = Math.Max(0, bar - 4); i <= bar; i++)
            {
                if (i != bar && IsValidBar(i))
                    BuildMarkersForBar(i);
            }

            refreshedMarkerKeys.Add(key);
        }

        #endregion
    }
}
