/*
 * Builds the label/value rows of the strategy's statistics panel and draws footprint marker labels
 * over the visible bars of the price chart. BuildStatsRows only reads strategy state (trade
 * counts, PnL, footprint settings, sizing, streaks and equity-doubling milestones) and returns
 * rows in display order. Section headers are rows with an empty value. DrawFootprintMarkers keeps
 * only markers on visible bars, groups them by bar, and stacks their labels above or below each
 * candle. The visible range comes from container properties read by reflection, with fallbacks
 * when they are absent.
 */
#region Using declarations
using ATAS.Indicators.Filters;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Settings.Legacy;
using OFT.Rendering.Tools;
using ATAS.Indicators.Attributes;
using ATAS.DataFeedsCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Utils.Common;
using Cryptolens.Licensing;
using System.Text.RegularExpressions;
using ATAS.Strategies.Chart;
#endregion

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        // Footprint data seen at least once, and the last footprint status text.
        private bool footprintDataAvailable;
        /// <summary>
        /// Starts empty, so both panel modes show a dash until a status text is set.
        /// </summary>
        private string footprintStatus = "";
        // Per-side stop-loss counts and tick sums (winning ticks positive, losing ticks negative).
        private int longLosses;
        private int shortLosses;
        /// <summary>
        /// These sums are passed with the per-side win and loss counts to ComputeExpectancy for the
        /// EV Long and EV Short rows.
        /// </summary>
        private long longWinTicks;
        private long longLossTicks;
        private long shortWinTicks;
        private long shortLossTicks;
        // Drawdown recoveries by the length of the loss streak they ended, and their total.
        private readonly Dictionary<int, int> recoveriesByStreakLength = new Dictionary<int, int>();
        /// <summary>
        /// Divisor for every Loss Dist percentage; that section is built only when it is above
        /// zero, so the division cannot be by zero.
        /// </summary>
        private int recoveryCount;
        // Each doubling of the starting equity: count, time and bar.
        private int compoundDoublings;
        /// <summary>
        /// Parallel to compoundMilestoneBars; the panel takes dates from this list and bar gaps
        /// from the other, and caps its index at the shorter length.
        /// </summary>
        private readonly List<DateTime> compoundMilestoneTimes = new List<DateTime>();
        private readonly List<int> compoundMilestoneBars = new List<int>();

        #region Stats panel

        /// <summary>
        /// Row order is display order. Labels framed by "──" with an empty value act as section
        /// headers, and most sections appear only when their setting or counter is non-zero.
        /// </summary>
        private List<(string Label, string Value)> BuildStatsRows()
        {
            var rows = new List<(string Label, string Value)>();
            decimal capital = _initialCapital;
            // Breakevens are left out of the divisor, so 6 wins, 4 losses and 2 breakevens give
            // 60.0%, not 50%.
            int decided = wins + losses;
            decimal winRate = decided > 0 ? 100m * wins / decided : 0m;

            // Compact mode returns eight rows here and skips every full-mode section below.
            if (statsDisplayMode == StatsDisplayMode.Compact)
            {
                // An open tracked trade takes precedence; without one, live execution shows the
                // platform position prefixed "REAL:", and simulation shows "Flat".
                string compactPos = activeTrade != null
                    ? $"{activeTrade.Direction} {activeTrade.Lots}L"
                    : IsLiveExecution() ? $"REAL:{CurrentPosition}" : "Flat";

                rows.Add(("State", engineState.ToString()));
                rows.Add(("Pos", compactPos));
                rows.Add(("Real Pos", IsLiveExecution() ? CurrentPosition.ToString() : "n/a"));
                // F0 rounds PnL to whole dollars in compact mode; the full Stats section shows two
                // decimals.
                rows.Add(("PnL", $"${realizedPnL:F0}"));
                rows.Add(("Trades", $"{totalTrades} / WR {winRate:F1}%"));
                rows.Add(("FP", _footprintFilterMode.ToString()));
                // Unlike the full view, the status is not cut to 32 characters here.
                rows.Add(("FP Status", string.IsNullOrWhiteSpace(footprintStatus) ? "—" : footprintStatus));
                rows.Add(("FP Markers", markers.Count.ToString()));
                return rows;
            }

            // Chart
            rows.Add(("── Chart ──", ""));
            // The null-conditional chain prints "(null)" instead of throwing when chart info or
            // its time frame is not yet set.
            rows.Add(("TF Raw", ChartInfo?.TimeFrame?.ToString() ?? "(null)"));
            rows.Add(("TF Type", ChartInfo?.TimeFrame?.GetType().Name ?? "(null)"));
            // Shows "Detecting..." until the chart metadata is resolved; range bars then show
            // their period, for example "10-Range  Buffer:2".
            string chartType = _chartMetaResolved
                ? (_chartIsRangeBars ? $"{_chartPeriod}-Range  Buffer:{_entryBarBuffer}" : $"Time  Buffer:{_entryBarBuffer}")
                : "Detecting...";
            rows.Add(("Type", chartType));
            rows.Add(("IsRange", _chartIsRangeBars ? "YES ★" : "No"));
            rows.Add(("Run Mode", GetEffectiveRunMode().ToString()));
            // The execution model is shown only when the effective run mode is Backtest.
            rows.Add(("BT Exec", GetEffectiveRunMode() == StrategyRunMode.Backtest ? _backtestExecutionModel.ToString() : "—"));
            rows.Add(("Pred FP", _predictiveFootprintMode.ToString()));
            rows.Add(("Pred Vol/D", _predictiveVolumeDeltaScope.ToString()));
            rows.Add(("Pred Ord", _predictiveEntryOrderType.ToString()));
            rows.Add(("Pred LimOff", $"{_predictiveStopLimitOffsetTicks}t"));
            // A pending predictive setup shows its status and setup bar, for example "Armed B120";
            // otherwise "No".
            rows.Add(("Pred Pend", _pendingPredictive != null ? $"{_pendingPredictive.Status} B{_pendingPredictive.SetupBarIndex}" : "No"));
            rows.Add(("SameBar", _sameBarFillPolicy.ToString()));
            rows.Add(("Execution", IsLiveExecution() ? "LIVE (ChartStrategy)" : "Simulation"));
            rows.Add(("Real Pos", IsLiveExecution() ? CurrentPosition.ToString() : "n/a"));
            rows.Add(("VWAP Store", $"BarIdx {vwapSamples.Count}"));

            // Footprint
            rows.Add(("── Footprint ──", ""));
            rows.Add(("FP Mode", _footprintFilterMode.ToString()));
            rows.Add(("FP Data", footprintDataAvailable ? "OK" : "Unavailable"));
            rows.Add(("FP Status", string.IsNullOrWhiteSpace(footprintStatus) ? "—" : Truncate(footprintStatus, 32)));
            rows.Add(("FP FailOpen", _footprintFailOpen ? "Yes" : "No"));
            // A lookback of zero or less is shown as "Full".
            rows.Add(("FP Marker LB", _footprintMarkerLookbackBars <= 0 ? "Full" : _footprintMarkerLookbackBars.ToString()));
            rows.Add(("FP Markers", markers.Count.ToString()));
            rows.Add(("Imb", $"{_imbalanceRatioPct:F0}% / Vol {_minImbalanceVolume:F0} / Stack {_stackedImbalanceLevels}"));
            rows.Add(("Abs", $"Vol {_minAbsorptionVolume:F0} / Edge {_absorptionEdgePct:F0}% / Reject {_absorptionCloseRejectPct:F0}%"));

            // The five-bar diagnostics run only when footprint filtering is on. The catch turns
            // any failure into a single row naming the exception type, so the rest of the panel is
            // still built.
            if (CurrentBar >= 4 && _footprintFilterMode != FootprintFilterMode.Off)
            {
                try
                {
                    // The panel reads the five bars ending at the last closed bar (CurrentBar -
                    // 1), so C1 is four bars earlier; the CurrentBar >= 4 guard keeps C1 at index
                    // 0 or above only when CurrentBar >= 5, so at CurrentBar 4 C1 is -1 and the
                    // check relies on IsValidBar rejecting it.
                    int c5 = CurrentBar > 0 ? CurrentBar - 1 : CurrentBar;
                    int c1 = c5 - 4;
                    int c2 = c5 - 3;
                    int c3 = c5 - 2;
                    int c4 = c5 - 1;

                    // Only the ends of the window are checked to be valid bars; C2 to C4 are
                    // passed on without their own check, and any exception from the checks is
                    // caught below.
                    if (IsValidBar(c1) && IsValidBar(c5))
                    {
                        // Each Find call writes a text result through an out parameter. The
                        // imbalance finders' second out value is discarded, because only the texts
                        // appear on the panel.
                        FindLowAbsorption(c1, c2, c3, c4, c5, out string longAbsorption);
                        FindHighAbsorption(c1, c2, c3, c4, c5, out string shortAbsorption);
                        FindBullishImbalance(c1, c2, c3, c4, c5, out string buyImbalance, out _);
                        FindBearishImbalance(c1, c2, c3, c4, c5, out string sellImbalance, out _);

                        rows.Add(("FP C1-C5 L", "Abs:" + longAbsorption + " BI:" + buyImbalance));
                        rows.Add(("FP C1-C5 S", "Abs:" + shortAbsorption + " SI:" + sellImbalance));
                    }
                }
                catch (Exception ex)
                {
                    rows.Add(("FP C1-C5", "n/a (" + ex.GetType().Name + ")"));
                }
            }

            // Position
            rows.Add(("── Position ──", ""));
            rows.Add(("Runtime", engineState.ToString()));
            rows.Add(("Health", liveCheckStatus));
            // The guard reason row is added only when the reason is non-blank.
            if (!string.IsNullOrWhiteSpace(_lastEntryGuardReason))
                rows.Add(("Health Act", _lastEntryGuardReason));
            rows.Add(("Pending", waitLiveFillConfirm ? "YES" : "No"));
            rows.Add(("VirtualPos", $"{GetNetPositionLots()}"));
            rows.Add(("RealPos", IsLiveExecution() ? CurrentPosition.ToString() : "n/a"));
            rows.Add(("Protection", GetProtectionStatus()));
            // The lock is compared with UtcNow, so entryLockUntilUtc has to be held in UTC for
            // this row to be right.
            rows.Add(("Lock", DateTime.UtcNow < entryLockUntilUtc ? "ON" : "off"));
            if (!string.IsNullOrWhiteSpace(activeTradeId))
                rows.Add(("TradeId", activeTradeId.Length <= 24 ? activeTradeId : activeTradeId.Substring(activeTradeId.Length - 24)));

            if (activeTrade != null)
            {
                rows.Add(("Dir", activeTrade.Direction.ToString()));
                rows.Add(("Entry", $"{activeTrade.EntryPrice:F2}"));
                rows.Add(("SL", $"{activeTrade.StopLoss:F2}"));
                rows.Add(("TP", $"{activeTrade.TakeProfit:F2}"));
                rows.Add(("Lots", $"{activeTrade.Lots}"));
                rows.Add(("BE", activeTrade.BreakEvenApplied ? "✓" : "—"));
                // The trailing stop price is shown only after trailing has activated.
                if (activeTrade.TrailingActivated)
                    rows.Add(("Trail SL", $"{activeTrade.TrailingStopPrice:F2}"));
                if (activeTrade.SameBarExit)
                    rows.Add(("⚠ Same-bar", "Range exit"));
            }
            else
            {
                rows.Add(("Pos Status", "Flat"));
            }

            // Position limit
            if (_maxPositionLots > 0)
            {
                // The limit section appears only when a maximum is set. Remaining is clamped at
                // zero, so max 5 with 7 used shows 0, not -2.
                int usedLots = GetOpenPositionLots();
                rows.Add(("── Position Limit ──", ""));
                rows.Add(("Max Lots", $"{_maxPositionLots}"));
                rows.Add(("Used Lots", $"{usedLots}"));
                rows.Add(("Remaining", $"{Math.Max(0, _maxPositionLots - usedLots)}"));
            }

            // Daily risk
            if (_dailyMaxLoss > 0m)
            {
                // This section appears only when a daily loss limit is set; HALTED reflects
                // simHalted, which the Martingale rows below also read.
                rows.Add(("── Daily Risk ──", ""));
                rows.Add(("Daily Loss", $"${dailyLossTotal:F0}"));
                rows.Add(("Daily Limit", $"${_dailyMaxLoss:F0}"));
                rows.Add(("Risk Status", simHalted ? "⚠ HALTED" : "OK"));
            }

            // Sessions
            rows.Add(("── Sessions ──", ""));
            // With no trading windows configured, trading is treated as allowed at all hours.
            if (tradingWindows.Count == 0)
            {
                rows.Add(("Trading", "All hours"));
            }
            else
            {
                for (int i = 0; i < tradingWindows.Count; i++)
                {
                    var session = tradingWindows[i];
                    // Sessions are numbered from 1; the backslash escapes the colon so the value
                    // prints as hours and minutes, for example "09:30–11:00".
                    rows.Add(($"S{i + 1}", $"{session.Start:hh\\:mm}–{session.End:hh\\:mm}"));
                }
            }

            // Stats
            rows.Add(("── Stats ──", ""));
            rows.Add(("Trades", $"{totalTrades}"));
            rows.Add(("W / L / BE", $"{wins} / {losses} / {breakevens}"));
            rows.Add(("Timeout", $"{otherExitCount}"));
            // The ambiguous-bar share is computed only when trades exist, avoiding a zero divisor:
            // 3 of 40 trades gives 7.5%.
            rows.Add(("Ambiguous", totalTrades > 0 ? $"{ambiguousBarCount} / {totalTrades} = {100m * ambiguousBarCount / totalTrades:F1}%" : $"{ambiguousBarCount}"));
            rows.Add(("Win Rate", $"{winRate:F1}%"));
            rows.Add(("Net Ticks", $"{netTicks}  (total×lots)"));
            rows.Add(("Sim Net $", $"{realizedPnL:F2}"));
            rows.Add(("Fill Net $", $"{actualGrossPnl:F2}"));
            rows.Add(("Slippage $", $"{slippagePnl:F2}"));
            rows.Add(("Fees $", $"{totalCommission:F2}"));
            // Subtracts commission from the fill-based gross PnL, not from the simulated
            // realizedPnL.
            rows.Add(("Net Fees $", $"{actualGrossPnl - totalCommission:F2}"));
            if (capital > 0m)
            {
                string sign = realizedPnL >= 0m ? "+" : "";
                // A plus sign is added only for non-negative PnL, because negative values carry
                // their own minus sign. A profit of 250 on 5000 capital shows +5.00%.
                rows.Add(("Profit %", $"{sign}{100m * realizedPnL / capital:F2}%"));
            }

            // Expectancy (ticks per lot)
            var (evAll, _, avgWin, avgLoss, sampleAll) = ComputeExpectancy(wins, losses, totalTicksWon, totalTicksLost);
            // The same helper runs on the overall, long and short figures. The overall win rate it
            // returns is discarded, and winRate from above is used instead.
            var (evLong, wrLong, avgWinLong, avgLossLong, sampleLong) = ComputeExpectancy(longWins, longLosses, longWinTicks, longLossTicks);
            var (evShort, wrShort, avgWinShort, avgLossShort, sampleShort) = ComputeExpectancy(shortWins, shortLosses, shortWinTicks, shortLossTicks);

            // Flags samples under 30 trades with their size, for example " ⚠n=12".
            string sampleWarning = sampleAll < 30 ? $" ⚠n={sampleAll}" : "";
            rows.Add(("── EV (t/lot) ──", ""));
            rows.Add(("EV All", $"{evAll:F2}t{sampleWarning}"));
            // Each average in this block falls back to zero when its counter is zero, instead of
            // dividing.
            rows.Add(("EV All Model", exitCount > 0 ? $"{(decimal)sumExitTicks / exitCount:F2}t" : "0.00t"));
            rows.Add(("EV Fill", netActualPnlCount > 0 ? $"${sumNetActualPnl / netActualPnlCount:F2}/tr" : "$0.00/tr"));
            // Splits exits into those on a later bar and those on the entry bar, so results can be
            // compared with and without ambiguous same-bar fills.
            rows.Add(("EV Ex-Amb", laterBarExitCount > 0 ? $"{(decimal)laterBarExitTicks / laterBarExitCount:F2}t" : "0.00t"));
            rows.Add(("EV AmbOnly", sameBarExitCount > 0 ? $"{(decimal)sameBarExitTicks / sameBarExitCount:F2}t" : "0.00t"));
            // Only the win average gets a forced plus sign; the loss average prints with whatever
            // sign the helper returns.
            rows.Add(("AvgWin", $"+{avgWin:F1}t"));
            rows.Add(("AvgLoss", $"{avgLoss:F1}t"));

            // Excursion averages are shown only after at least one sample.
            if (excursionSampleCount > 0)
            {
                rows.Add(("Avg MFE", $"{(decimal)sumMfeTicks / excursionSampleCount:F1}t"));
                rows.Add(("Avg MAE", $"{(decimal)sumMaeTicks / excursionSampleCount:F1}t"));
                rows.Add(("Avg Giveback", $"{(decimal)sumGivebackTicks / excursionSampleCount:F1}t"));
                // Capture is the share of favourable excursion kept: MFE 200 ticks with 50 given
                // back shows 75.0%.
                rows.Add(("MFE Capture", sumMfeTicks > 0 ? $"{100m * (sumMfeTicks - sumGivebackTicks) / sumMfeTicks:F1}%" : "0.0%"));
            }

            // Per-side rows are omitted for a side that has no sample.
            if (sampleLong > 0)
            {
                string longWarning = sampleLong < 30 ? $" ⚠n={sampleLong}" : "";
                rows.Add(("EV Long", $"{evLong:F2}t{longWarning}"));
                rows.Add(("  L WR", $"{wrLong:F1}%  W:{longWins} L:{longLosses}"));
                rows.Add(("  L AvgW", $"+{avgWinLong:F1}t  AvgL:{avgLossLong:F1}t"));
            }

            if (sampleShort > 0)
            {
                string shortWarning = sampleShort < 30 ? $" ⚠n={sampleShort}" : "";
                rows.Add(("EV Short", $"{evShort:F2}t{shortWarning}"));
                rows.Add(("  S WR", $"{wrShort:F1}%  W:{shortWins} L:{shortLosses}"));
                rows.Add(("  S AvgW", $"+{avgWinShort:F1}t  AvgL:{avgLossShort:F1}t"));
            }

            // Sizing
            rows.Add(("── Sizing ──", ""));
            rows.Add(("Mode", _sizingMode.ToString()));
            // A bound of zero or less prints "off", so a minimum of 8 with no maximum reads
            // "8–off".
            rows.Add(("SL Ticks", (_minStopTicks > 0 ? _minStopTicks.ToString() : "off") + "–" + (_maxStopTicks > 0 ? _maxStopTicks.ToString() : "off")));
            if (_sizingMode == SizingMode.Martingale)
            {
                rows.Add(("Mart. Debt", $"${martingaleLossPool:F2}"));
                rows.Add(("Mart. Max", $"{_maxMartingaleLots} lots / ${_maxMartingaleDebtUsd:F0}"));
                rows.Add(("Mart. Halt", simHalted ? "YES" : "No"));
            }
            if (_sizingMode == SizingMode.Kelly)
            {
                // The Kelly win rate uses the recent-outcome window, not all trades. It is shown
                // against the configured lookback, for example "55.0% (20/50)".
                int kellySample = recentTradeOutcomes.Count;
                decimal kellyWinRate = kellySample > 0 ? 100m * kellyWindowWins / kellySample : 0m;
                rows.Add(("Kelly WR", $"{kellyWinRate:F1}% ({kellySample}/{_kellyLookbackTrades})"));
                rows.Add(("Kelly f*", $"{kellyFraction:F3}"));
                rows.Add(("Kelly Lots", $"{kellyLots}"));
                rows.Add(("Kelly Skip", _kellyCanSkipTrade ? "Allowed" : "Min 1 lot"));
            }
            if (!string.IsNullOrWhiteSpace(lastSizingMessage))
                rows.Add(("Sizing Skip", lastSizingMessage));
            rows.Add(("Peak Lots", $"{maxLotsUsed}"));
            rows.Add(("Total Lots", $"{totalContractsTraded}"));
            // Peak margin is shown only when a per-contract margin is set: 4 peak lots at 500
            // gives $2000.
            if (MarginPerContract > 0m)
                rows.Add(("Peak Margin", $"${maxLotsUsed * MarginPerContract:F0}"));

            // Streaks
            rows.Add(("── Streaks ──", ""));
            rows.Add(("Max Win Str.", $"{maxWinStreak}"));
            rows.Add(("Max Loss Str.", $"{maxLossStreak}"));
            // Drawdown percent is shown only when starting capital is positive.
            rows.Add(("Max DD%", capital > 0m ? $"{maxDrawdownPercent:F2}%" : "—"));

            // Loss streak distribution
            if (recoveryCount > 0)
            {
                // Five buckets by loss streak length: 1, 2–3, 4, 5–6 and 7 or more.
                int len1 = 0;
                int len2to3 = 0;
                int len4 = 0;
                int len5to6 = 0;
                int len7plus = 0;

                foreach (var entry in recoveriesByStreakLength)
                {
                    // Keys of 1 or less all fall into the first bucket, and every longer streak
                    // beyond 6 is pooled into 7+; each bucket is a share of the total in recoveryCount.
                    if (entry.Key <= 1) len1 += entry.Value;
                    else if (entry.Key <= 3) len2to3 += entry.Value;
                    else if (entry.Key == 4) len4 += entry.Value;
                    else if (entry.Key <= 6) len5to6 += entry.Value;
                    else len7plus += entry.Value;
                }

                rows.Add(("── Loss Dist ──", ""));
                // Each bucket is a share of all recoveries: 4 of 10 recoveries after a one-loss
                // streak shows 40.0%.
                rows.Add(("1", $"{100m * len1 / recoveryCount:F1}%"));
                rows.Add(("2–3", $"{100m * len2to3 / recoveryCount:F1}%"));
                rows.Add(("4", $"{100m * len4 / recoveryCount:F1}%"));
                rows.Add(("5–6", $"{100m * len5to6 / recoveryCount:F1}%"));
                rows.Add(("7+", $"{100m * len7plus / recoveryCount:F1}%"));
            }

            // Balance doublings
            if (capital > 0m && compoundDoublings > 0)
            {
                rows.Add(("── Doubling ──", ""));
                rows.Add(("# Doubles", $"{compoundDoublings}"));

                // An average gap needs at least two milestones.
                if (compoundMilestoneBars.Count >= 2)
                {
                    // The average is the mean gap between successive milestone bars: bars 100, 250
                    // and 460 give (150 + 210) / 2 = 180 bars.
                    double avgInterval = 0d;
                    for (int i = 1; i < compoundMilestoneBars.Count; i++)
                        avgInterval += compoundMilestoneBars[i] - compoundMilestoneBars[i - 1];
                    avgInterval /= compoundMilestoneBars.Count - 1;
                    rows.Add(("Avg Interval", $"{avgInterval:F0} bars"));
                }

                // At most the first six milestones are listed; the shorter list's length caps the
                // index.
                int shown = Math.Min(6, Math.Min(compoundMilestoneTimes.Count, compoundMilestoneBars.Count));
                for (int i = 0; i < shown; i++)
                    rows.Add(($"  x{i + 1}", compoundMilestoneTimes[i].ToString("MM/dd HH:mm")));

                // Any milestones beyond six are summarised as a count row with an empty value.
                if (compoundMilestoneTimes.Count > 6)
                    rows.Add(($"  +{compoundMilestoneTimes.Count - 6} more", ""));
            }

            return rows;
        }

        #endregion

        #region Footprint markers

        /// <summary>
        /// Returns without drawing when markers are hidden, the chart container is missing, or its
        /// region is empty.
        /// </summary>
        private void DrawFootprintMarkers(RenderContext context)
        {
            if (!_showFootprintMarkers)
                return;

            var container = ChartInfo?.PriceChartContainer;
            if (container == null)
                return;

            var region = container.Region;
            if (region.IsEmpty)
                return;

            // Labels use a font two points below LabelSize but never below 7.
            var font = new RenderFont("Consolas", Math.Max(7, LabelSize - 2));
            // A semi-transparent near-black fill keeps label text readable over candles.
            var background = System.Drawing.Color.FromArgb(130, 10, 10, 10);
            int firstVisible = GetFirstVisibleBar(container);
            int lastVisible = GetLastVisibleBar(container);
            decimal tickSize = GetTickSize();

            // Markers are narrowed to the visible bar range, then grouped by bar in ascending
            // order, so each bar's labels are stacked together.
            var groups = markers
                .Where(m => m.Bar >= firstVisible && m.Bar <= lastVisible)
                .GroupBy(m => m.Bar)
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                int bar = group.Key;
                int x;
                try
                {
                    // A bar the container cannot place is skipped instead of aborting the whole
                    // drawing pass.
                    x = container.GetXByBar(bar, true);
                }
                catch
                {
                    continue;
                }

                // Bars more than 50 pixels outside the region are skipped, while labels just
                // beyond the edge can still show partly.
                if (x < region.Left - 50 || x > region.Right + 50)
                    continue;

                var candle = GetCandle(bar);
                // Label stacks start two ticks above the high and two ticks below the low, so they
                // do not overlap the candle's wicks.
                int topY = container.GetYByPrice(candle.High + 2 * tickSize, false);
                int bottomY = container.GetYByPrice(candle.Low - 2 * tickSize, false);
                int topOffset = 0;
                int bottomOffset = 0;

                // Lower Priority values are drawn first and sit nearest the candle; ties are
                // ordered by text, so the stacking stays the same from frame to frame.
                foreach (var marker in group.OrderBy(m => m.Priority).ThenBy(m => m.Text))
                {
                    var textSize = context.MeasureString(marker.Text, font);
                    // Six extra pixels of width and four of height give the padding that the text
                    // offsets (+3, +2) centre within.
                    int width = textSize.Width + 6;
                    int height = textSize.Height + 4;
                    // Top labels grow upward from topY by the space already used; bottom labels
                    // grow downward from bottomY.
                    int y = marker.Top ? topY - height - topOffset : bottomY + bottomOffset;
                    int left = x - width / 2;
                    var rect = new Rectangle(left, y, width, height);

                    context.FillRectangle(background, rect);
                    context.DrawRectangle(new RenderPen(marker.Color, 1f), rect);
                    context.DrawString(marker.Text, font, marker.Color, left + 3, y + 2);

                    // Only the offset of the label's own side grows, by its height plus a 2-pixel
                    // gap.
                    if (marker.Top)
                        topOffset += height + 2;
                    else
                        bottomOffset += height + 2;
                }
            }
        }

        /// <summary>
        /// Reads the first visible bar by reflection, trying FirstVisibleBarNumber and then
        /// FirstVisibleBar. If neither gives an int or reading throws, it returns 0, so markers
        /// from the start of the chart pass the visibility filter.
        /// </summary>
        private static int GetFirstVisibleBar(object container)
        {
            try
            {
                PropertyInfo property = container.GetType().GetProperty("FirstVisibleBarNumber")
                    ?? container.GetType().GetProperty("FirstVisibleBar");
                if (property?.GetValue(container) is int bar)
                    return bar;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Same reflection lookup with the Last names. The fallback is CurrentBar, so the method
        /// reads instance state and is not static like its counterpart.
        /// </summary>
        private int GetLastVisibleBar(object container)
        {
            try
            {
                PropertyInfo property = container.GetType().GetProperty("LastVisibleBarNumber")
                    ?? container.GetType().GetProperty("LastVisibleBar");
                if (property?.GetValue(container) is int bar)
                    return bar;
            }
            catch
            {
            }
            return CurrentBar;
        }

        #endregion
    }
}
