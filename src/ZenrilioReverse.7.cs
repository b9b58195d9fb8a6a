using System;
using System.Drawing;
using System.Linq;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse
    {
        private void EvaluateFootprintSignal(int bar, Direction direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, IndicatorCandle candle, decimal arrowOffset)
        {
            if (!IsLicenseActive)
                return;

            // ep holds every signal id already resolved, whether accepted, failed or expired, so
            // each bar and direction is decided only once.
            string signalId = ks(bar, direction);

            if (ep.Contains(signalId))
                return;

            FootprintCheckResult check = kt(bar, direction, candle);

            if (check.Status == FootprintCheckStatus.Pass)
            {
                AcceptFootprintSignal(bar, direction, entryPrice, stopLoss, takeProfit, arrowOffset, check, signalId);
                return;
            }

            if (check.Status == FootprintCheckStatus.Fail)
            {
                ep.Add(signalId);
                return;
            }

            // When data is not ready and dv is set, the signal is accepted without a footprint
            // confirmation; otherwise it is marked resolved without entering.
            if (check.Status == FootprintCheckStatus.DataNotReady)
            {
                if (dv)
                {
                    AcceptFootprintSignal(bar, direction, entryPrice, stopLoss, takeProfit, arrowOffset, check, signalId);
                    return;
                }

                ep.Add(signalId);
            }
        }

        private void AcceptFootprintSignal(int bar, Direction direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, decimal arrowOffset, FootprintCheckResult check, string signalId)
        {
            // Checked again here because the retry path calls this method directly, without going
            // through EvaluateFootprintSignal.
            if (!IsLicenseActive || ep.Contains(signalId))
                return;

            // The id is recorded before any order work, so a re-entrant or repeated call returns
            // early.
            ep.Add(signalId);

            if (direction == Direction.Buy)
                ((BaseDataSeries<decimal>)kj)[bar] = GetCandle(bar).Low - arrowOffset;
            else
                ((BaseDataSeries<decimal>)kk)[bar] = GetCandle(bar).High + arrowOffset;

            if (!ku(bar))
                return;

            IndicatorCandle candle = lo(bar);

            if (candle != null)
            {
                // Prices are recomputed from the candle: entry first, then take-profit from the
                // adjusted entry and stop, so that order must be kept.
                entryPrice = kr(direction, entryPrice, candle);
                stopLoss = ku(stopLoss);
                takeProfit = ku(kr(direction, entryPrice, stopLoss));
            }

            gt = bar;

            kr(bar, direction, entryPrice, stopLoss, takeProfit, null);
            kr(bar, direction, false);
        }

        private void QueuePendingSignal(int bar, Direction direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, decimal arrowOffset, string reason)
        {
            string signalId = ks(bar, direction);

            // Duplicates are rejected both for resolved ids and for ids already waiting in the
            // queue.
            if (ep.Contains(signalId) || eo.Any(pending => pending.Id == signalId))
                return;

            eo.Add(new PendingSignal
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
        /// Falls back to the previous bar when the current one is unavailable; 0 means no price,
        /// and the caller then skips the deviation check.
        /// </summary>
        private decimal GetLastClose()
        {
            try
            {
                if (ln(CurrentBar))
                    return GetCandle(CurrentBar).Close;

                if (CurrentBar > 0 && ln(CurrentBar - 1))
                    return GetCandle(CurrentBar - 1).Close;
            }
            catch
            {
            }

            return 0m;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the reason string shown to the
        /// caller.
        /// </summary>
        private bool CanSubmitDelayedEntry(PendingSignal signal, out string reason)
        {
            reason = "";

            if (gn != null || gs)
            {
                reason = "PositionOpen";
                return false;
            }

            if (jp)
            {
                reason = "DailyLimit";
                return false;
            }

            if (kw() && lm())
            {
                reason = "BrokerPosition";
                return false;
            }

            if (gu != Runtime.Ready)
            {
                reason = $"Runtime={gu}";
                return false;
            }

            if (DateTime.UtcNow < gw)
            {
                reason = "EntryLock";
                return false;
            }

            if (he.Contains(signal.SignalBar))
            {
                reason = "AlreadySubmitted";
                return false;
            }

            decimal tickSize = mb();

            if (tickSize > 0m && EffectiveMaxDelayedEntryDeviationTicks > 0)
            {
                decimal lastPrice = GetLastClose();

                if (lastPrice > 0m)
                {
                    // Deviation in ticks. Example: last 4512.25, planned 4510.00, tick 0.25 gives
                    // 9 ticks.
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

        private void SubmitDelayedEntry(PendingSignal signal, FootprintCheckResult check)
        {
            if (!IsLicenseActive || ep.Contains(signal.Id))
                return;

            IndicatorCandle candle = lo(signal.SignalBar);

            if (candle == null)
                return;

            if (signal.Direction == Direction.Buy)
                ((BaseDataSeries<decimal>)kj)[signal.SignalBar] = candle.Low - signal.ArrowOffset;
            else
                ((BaseDataSeries<decimal>)kk)[signal.SignalBar] = candle.High + signal.ArrowOffset;

            gt = signal.SignalBar;

            kr(signal.SignalBar, signal.Direction, signal.PlannedEntryPrice, signal.StopLossPrice, signal.TakeProfitPrice, null);
            // Here the id is added after the order, unlike AcceptFootprintSignal, so the guard at
            // the top is the only duplicate check before submission.
            ep.Add(signal.Id);
        }

        private void ProcessFootprintRetries()
        {
            if (!IsLicenseActive || !EffectiveEnableFastFootprintRetry || eo.Count == 0)
                return;

            DateTime now = DateTime.UtcNow;

            // The loop runs backwards so RemoveAt(index) does not shift entries that are still to
            // be visited.
            for (int index = eo.Count - 1; index >= 0; index--)
            {
                PendingSignal pending = eo[index];

                // Throttles each pending signal to one check per eg milliseconds;
                // DateTime.MinValue marks a signal that has never been retried, so its first pass
                // is immediate.
                if (pending.LastRetryTime != DateTime.MinValue &&
                    (now - pending.LastRetryTime).TotalMilliseconds < eg)
                {
                    continue;
                }

                pending.LastRetryTime = now;
                pending.RetryCount++;

                // Clamped at zero so a CurrentBar below CreatedAtBar does not produce a negative
                // delay.
                int barsSinceCreated = Math.Max(0, CurrentBar - pending.CreatedAtBar);

                lv(pending.SignalBar);

                IndicatorCandle candle = lo(pending.SignalBar);

                // A missing candle counts as a retry, and the signal is dropped only after the
                // retry budget is spent.
                if (candle == null)
                {
                    if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                    {
                        ep.Add(pending.Id);
                        eo.RemoveAt(index);
                    }

                    continue;
                }

                FootprintCheckResult check = kt(pending.SignalBar, pending.Direction, candle);

                // On Pass the signal leaves the queue whether or not an entry was made, so one
                // confirmed signal never triggers a second entry.
                if (check.Status == FootprintCheckStatus.Pass)
                {
                    pending.FootprintConfirmed = true;

                    if (el && !pending.MarkerDrawn)
                    {
                        kr(pending.SignalBar, pending.Direction, true);
                        pending.MarkerDrawn = true;
                    }

                    string reason = "";
                    bool canEnter = false;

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
                        // When kw() is true the order goes through SubmitDelayedEntry at the
                        // planned prices; otherwise AcceptFootprintSignal runs its normal flow.
                        if (kw())
                        {
                            SubmitDelayedEntry(pending, check);
                        }
                        else
                        {
                            AcceptFootprintSignal(pending.SignalBar, pending.Direction, pending.PlannedEntryPrice, pending.StopLossPrice, pending.TakeProfitPrice, pending.ArrowOffset, check, pending.Id);
                        }
                    }

                    // Marking the id in ep after submission also blocks QueuePendingSignal and
                    // EvaluateFootprintSignal from handling this bar and direction again.
                    ep.Add(pending.Id);
                    eo.RemoveAt(index);
                    continue;
                }

                if (check.Status == FootprintCheckStatus.Fail)
                {
                    ep.Add(pending.Id);
                    eo.RemoveAt(index);
                    continue;
                }

                if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                {
                    ep.Add(pending.Id);
                    eo.RemoveAt(index);
                }
            }
        }

        private int GetOrderQuantity(int stopTicks, int martingaleStopTicks)
        {
            // Base size is at least 1 even when bx is zero or negative.
            int baseQuantity = Math.Max(1, bx);

            return dc switch
            {
                SizingMode.Martingale => GetMartingaleQuantity(martingaleStopTicks, baseQuantity),
                SizingMode.Kelly => GetKellyQuantity(stopTicks),
                _ => baseQuantity
            };
        }

        private int GetKellyQuantity(int stopTicks)
        {
            // Equity is cq plus hr only when cq is positive; otherwise sizing cannot use equity
            // and falls back.
            decimal equity = cq > 0m ? cq + hr : 0m;

            if (equity <= 0m || stopTicks <= 0 || cb <= 0m)
            {
                jm = Math.Max(1, bx);
                return dh ? 0 : jm;
            }

            // A full window with no positive edge zeroes jm and either blocks the entry (dh) or
            // trades the base size.
            if (jj.Count >= dd && jl <= 0m)
            {
                jm = 0;
                return dh ? 0 : Math.Max(1, bx);
            }

            // Risk per contract is stop distance in ticks times cb. Example: 20 ticks at 12.5 is
            // 250 per contract; equity 10000 with a 2% cap allows 200, and Floor gives 0, lifted
            // to the minimum of 1.
            decimal riskPerContract = stopTicks * cb;
            decimal kellyRisk = equity * Math.Max(0m, jl);
            decimal maxRisk = equity * (de / 100m);
            decimal allowedRisk = jl > 0m ? Math.Min(kellyRisk, maxRisk) : maxRisk;
            int quantity = Math.Max(1, (int)Math.Floor(allowedRisk / riskPerContract));

            jm = quantity;

            return quantity;
        }

        private int GetMartingaleQuantity(int stopTicks, int baseQuantity)
        {
            if (iq <= 0m || stopTicks <= 0)
                return baseQuantity;

            // Once iq exceeds the cap dg, trading is halted and the daily-limit flag jp is set, so
            // CanSubmitDelayedEntry rejects later entries as well.
            if (dg > 0m && iq > dg)
            {
                jp = true;
                kr(Runtime.Halted, "martingale debt cap");
                kx("HALTED_ENTERED | Martingale debt cap");
                kw("⚠️ Martingale debt cap reached. Trading halted.");
                return 0;
            }

            decimal riskPerContract = stopTicks * cb;

            if (riskPerContract <= 0m)
                return baseQuantity;

            // Size is enough contracts to cover iq in one stop, never below the base size and
            // capped at df. Example: iq 600, 250 per contract gives Ceiling 2.4 = 3.
            return Math.Min(Math.Max(baseQuantity, (int)Math.Ceiling(iq / riskPerContract)), df);
        }

        private void UpdateKellyFraction()
        {
            // Below dd recorded trades the fraction stays 0, so Kelly sizing falls back to the
            // percentage cap in de.
            if (jj.Count < dd)
            {
                jl = 0m;
                return;
            }

            decimal winRate = (decimal)jk / jj.Count;

            // A non-positive payoff ratio would divide by zero or flip the sign, so it is treated
            // as 1.
            decimal payoff = at <= 0.0m
                ? 1m
                : at;

            // Kelly fraction f = (b*p - (1-p)) / b. Example: win rate 0.6 with payoff 1.5 gives
            // (0.9 - 0.4) / 1.5 ≈ 0.333; a negative result means no edge.
            jl = (payoff * winRate - (1m - winRate)) / payoff;
        }

        /// <summary>
        /// Keeps a rolling window of at most dd results: once full, the oldest is dequeued first
        /// and jk drops only if that oldest result was a win, so jk always equals the number of
        /// wins in the window.
        /// </summary>
        private void RecordTradeResult(bool isWin)
        {
            if (jj.Count >= dd && jj.Dequeue())
                jk--;

            jj.Enqueue(isWin);

            if (isWin)
                jk++;

            UpdateKellyFraction();
        }

        private void UpdateDeviationBands(int bar)
        {
            if (!er && !es)
            {
                ClearBands(bar);
                return;
            }

            IndicatorCandle candle = GetCandle(bar);

            // Sessions default to 21:30–04:00 when the setting cannot be parsed; this range
            // crosses midnight.
            DateTime candleTime = ks(candle.Time);

            if (!kr(et, out System.TimeSpan sessionStart))
                sessionStart = new System.TimeSpan(21, 30, 0);

            if (!kr(eu, out System.TimeSpan sessionEnd))
                sessionEnd = new System.TimeSpan(4, 0, 0);

            int segmentId = kr(candleTime, sessionStart, sessionEnd);

            // A negative segment id means the bar is outside the session, and the bands are zeroed
            // for it.
            if (segmentId < 0)
            {
                ClearBands(bar);
                return;
            }

            // A new session segment discards earlier samples, so the mean and deviation restart.
            if (segmentId != js)
            {
                jr.Clear();
                js = segmentId;
            }

            TrimBandSamples(segmentId);

            decimal volume = Math.Max(0m, candle.Volume);

            // Zero-volume bars add no sample but still get the current session's bands drawn.
            if (volume > 0m)
            {
                // Typical price is (H+L+C)/3, weighted by volume. Example: samples 100×10 and
                // 102×30 give mean 101.5 and variance (10·2.25+30·0.25)/40 = 0.75.
                decimal typicalPrice = (candle.High + candle.Low + candle.Close) / 3m;

                jr[bar] = new BandSample
                {
                    SegmentId = segmentId,
                    TypicalPrice = typicalPrice,
                    Volume = volume
                };
            }

            if (jr.Count == 0)
            {
                ClearBands(bar);
                return;
            }

            decimal totalVolume = 0m;
            decimal weightedSum = 0m;

            foreach (BandSample sample in jr.Values)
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

            decimal mean = weightedSum / totalVolume;

            decimal weightedSquares = 0m;

            foreach (BandSample sample in jr.Values)
            {
                if (sample.SegmentId != segmentId)
                    continue;

                decimal difference = sample.TypicalPrice - mean;

                weightedSquares += sample.Volume * difference * difference;
            }

            double deviation = Math.Sqrt((double)(weightedSquares / totalVolume));

            // Guards the decimal conversion below, which would throw on NaN or infinity.
            if (double.IsNaN(deviation) || double.IsInfinity(deviation))
                deviation = 0d;

            decimal stdDev = (decimal)deviation;

            GetBandMultipliers(out decimal first, out decimal second, out decimal third);

            ((BaseDataSeries<decimal>)jz)[bar] = mean;
            ((BaseDataSeries<decimal>)kg)[bar] = stdDev;

            ((BaseDataSeries<decimal>)ka)[bar] = mean + first * stdDev;
            ((BaseDataSeries<decimal>)kb)[bar] = mean + second * stdDev;
            ((BaseDataSeries<decimal>)kc)[bar] = mean + third * stdDev;

            ((BaseDataSeries<decimal>)kd)[bar] = mean - first * stdDev;
            ((BaseDataSeries<decimal>)ke)[bar] = mean - second * stdDev;
            ((BaseDataSeries<decimal>)kf)[bar] = mean - third * stdDev;
        }

        /// <summary>
        /// Runs only when 5000 or more samples are held, and removes keys below limit - 5000. The
        /// limit passed in is a segment id and is compared against bar keys.
        /// </summary>
        private void TrimBandSamples(int limit)
        {
            if (jr.Count < 5000)
                return;

            foreach (int key in jr.Where(sample => sample.Key < limit - 5000).Select(sample => sample.Key).ToList())
                jr.Remove(key);
        }

        private void ClearBands(int bar)
        {
            ((BaseDataSeries<decimal>)jz)[bar] =
            ((BaseDataSeries<decimal>)kg)[bar] =
            ((BaseDataSeries<decimal>)ka)[bar] =
            ((BaseDataSeries<decimal>)kb)[bar] =
            ((BaseDataSeries<decimal>)kc)[bar] =
            ((BaseDataSeries<decimal>)kd)[bar] =
            ((BaseDataSeries<decimal>)ke)[bar] =
            ((BaseDataSeries<decimal>)kf)[bar] = 0m;
        }

        private void GetBandMultipliers(out decimal first, out decimal second, out decimal third)
        {
            decimal low = ev;
            decimal middle = ew;
            decimal high = ex;

            // Three compare-swaps sort the multipliers so that first ≤ second ≤ third.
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

            // Forces strictly increasing positive multipliers. Example: 0, 0, 2 becomes 0.01,
            // 0.02, 2.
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
            // The bands draw on price scale, so they are hidden when the strategy moves to its own
            // panel; the deviation series is never shown.
            bool visible = es && fw != EquityCurveDisplayMode.NewPanel;

            ((BaseDataSeries<decimal>)jz).IsHidden =
            ((BaseDataSeries<decimal>)ka).IsHidden =
            ((BaseDataSeries<decimal>)kb).IsHidden =
            ((BaseDataSeries<decimal>)kc).IsHidden =
            ((BaseDataSeries<decimal>)kd).IsHidden =
            ((BaseDataSeries<decimal>)ke).IsHidden =
            ((BaseDataSeries<decimal>)kf).IsHidden = !visible;

            ((BaseDataSeries<decimal>)kg).IsHidden = true;
        }

        private void ApplyPanelLayout()
        {
            if (fw == EquityCurveDisplayMode.NewPanel)
            {
                Panel = "NewPanel";
                DenyToChangePanel = true;

                ((BaseDataSeries<decimal>)kh).IsHidden = false;

                // In a separate panel the price-scale markers and lines would distort the equity
                // scale, so they are hidden.
                foreach (ValueDataSeries series in new[]
                {
                    kj, kk, kl, km, kn, ko, kp, kq
                })
                {
                    ((BaseDataSeries<decimal>)series).IsHidden = true;
                }

                UpdateBandVisibility();
                return;
            }

            Panel = "Chart";
            DenyToChangePanel = false;

            ((BaseDataSeries<decimal>)kh).IsHidden = fw == EquityCurveDisplayMode.Off;
            ((BaseDataSeries<decimal>)kj).IsHidden = false;
            ((BaseDataSeries<decimal>)kk).IsHidden = false;
            ((BaseDataSeries<decimal>)kl).IsHidden = !fz;
            ((BaseDataSeries<decimal>)km).IsHidden = !fz;
            ((BaseDataSeries<decimal>)kn).IsHidden = !fz;
            ((BaseDataSeries<decimal>)ko).IsHidden = !fz;
            ((BaseDataSeries<decimal>)kp).IsHidden = !fz;
            ((BaseDataSeries<decimal>)kq).IsHidden = !fz;

            UpdateBandVisibility();
        }

        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Without a licence only kr and kt run, and nothing else is drawn.
            if (!IsLicenseActive)
            {
                kr();
                kt(context);
                return;
            }

            base.OnRender(context, layout);

            if (CurrentBar < 2 || ChartInfo == null)
            {
                return;
            }

            // The overlays use chart price coordinates, so they are skipped in panel mode.
            if (fw == EquityCurveDisplayMode.NewPanel)
            {
                return;
            }

            var chartRegion = Container?.Region;
            var originX = (chartRegion?.Left ?? 0) + 6;
            var originY = (chartRegion?.Top ?? 0) + 6;

            var font = new RenderFont("Arial", Math.Max(8, LabelSize - 1));

            string rev = hi ? (hg ? $" [{hh}-Range]" : " [Time]") : "";

            string positionText;

            if (gn != null)
            {
                string trailingText = gn.TrailingActivated ? $"  TR-SL:{gn.TrailingStopPrice:F2}" : "";
                string reversalText = bt == ExitMode.CandleCount || bt == ExitMode.CandleAndTrail ? $"  Rev:{gn.ReversalCount}/{bu}" : "";

                positionText = $"  ● VIRTUAL {gn.Direction} @{gn.EntryPrice:F2}  SL:{gn.StopLoss:F2}  TP:{gn.TakeProfit:F2}  BE:{gn.BreakEvenApplied}{trailingText}{reversalText}";
            }
            else
            {
                positionText = "  ○ Flat";
            }

            string realText = kw() ? $"  [REAL pos={CurrentPosition}]" : "";

            string limitText = jp
                ? "  ⚠ DAILY LIMIT HIT"
                : cp > 0m
                ? $"  DailyLoss:${jo:F0}/${cp:F0}"
                : "";

            context.DrawString($"ZenrilioReverse{rev}  Trades:{hj}  W:{hk}  L:{hl}  BE:{hm}  SimNet$:{hr:F0}{positionText}{realText}{limitText}", font, LabelColor, originX, originY);

            DrawStatsPanel(context, chartRegion);

            if (du)
                kr(context);

            if (ga)
                ks(context);

            // The embedded equity curve is drawn only on the final layout, so it is drawn once per
            // frame.
            if (fw == EquityCurveDisplayMode.EmbeddedBelow && layout == DrawingLayouts.Final && CurrentBar >= 1)
            {
                kr(context, chartRegion, font);
            }
        }

        private void DrawStatsPanel(RenderContext context, Rectangle? region)
        {
            // The floating window draws itself, so the panel is not drawn in that case.
            if (al == StatsWindowMode.Floating)
                return;

            if (fv == StatsDisplayMode.Off)
                return;

            var rows = ma();

            if (rows.Count == 0)
                return;

            var bounds = region ?? (Container as IIndicatorContainer)?.Region ?? Rectangle.Empty;

            if (bounds.IsEmpty)
                return;

            var lines = rows.Select(row => (row.Item1, row.Item2)).ToList();

            int maxHeight = Math.Max(60, bounds.Height / 2);
            int fontSize = LabelSize;
            int lineHeight = fontSize + 4;

            // The font shrinks, down to a minimum of 7, until the rows fit in half the region
            // height, with a floor of 60 px.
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
            // Width is capped at 420 for Full mode and 300 otherwise; longer text may overflow the
            // box.
            int width = Math.Min(labelWidth + valueWidth + columnGap + paddingX * 2, fv == StatsDisplayMode.Full ? 420 : 300);

            int height = lines.Count * lineHeight + paddingY * 2;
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
                // Rows whose label starts with "──" are drawn as dim separators with no value.
                bool isSeparator = label.StartsWith("──");

                Color labelColor = isSeparator ? separator : LabelColor;
                Color valueColor = isSeparator ? separator : Color.FromArgb(255, 200, 230, 255);

                context.DrawString(label, font, labelColor, left + paddingX, y);

                if (!isSeparator && value.Length > 0)
                {
                    context.DrawString(value, font, valueColor, left + paddingX + labelWidth + columnGap, y);
                }

                y += lineHeight;
            }
        }
    }
}
