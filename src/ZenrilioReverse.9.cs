using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using global::OFT.Rendering.Context;
using global::OFT.Rendering.Tools;
using ATAS.DataFeedsCore;
using ATAS.Strategies.Chart;


namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : SmaChartStrategy
    {
        #region Trade cards

        private void DrawTradeCards(RenderContext context)
        {
            var container = ChartInfo?.PriceChartContainer;
            if (container == null)
                return;

            var mainFont = new RenderFont("Consolas", LabelSize);
            var detailFont = new RenderFont("Consolas", Math.Max(7, LabelSize - 1));
            Color longColor = kj.RenderColor;
            Color shortColor = kk.RenderColor;
            Color stopColor = kn.RenderColor;
            Color targetColor = ko.RenderColor;
            Color entryColor = kl.RenderColor;
            Color winColor = Color.FromArgb(255, 105, 240, 174);
            Color lossColor = Color.FromArgb(255, 255, 82, 82);
            Color breakEvenColor = Color.Yellow;
            Color trailColor = Color.FromArgb(255, 255, 200, 50);
            Color backgroundColor = Color.FromArgb(160, 15, 15, 15);

            Rectangle region = container.Region;
            // Cards whose entry bar sits up to 260 px left of the pane are still drawn, so a card
            // anchored just off-screen can extend into view. The right margin is 80 px. With an
            // empty region, no X filter applies.
            int minX = region.IsEmpty ? int.MinValue : region.Left - 260;
            int maxX = region.IsEmpty ? int.MaxValue : region.Right + 80;

            // Both card lists are merged and filtered by the visibility switches first, then by
            // on-screen X, and sorted left to right. The cap in gf therefore keeps the leftmost
            // visible cards, not the newest.
            var visibleCards = jv.Concat(jx)
                .Where(IsCardVisible)
                .Select(card => (Card: card, X: container.GetXByBar(card.EntryBar)))
                .Where(item => item.X >= minX && item.X <= maxX)
                .OrderBy(item => item.X);
            // When gf is zero or negative, every visible card is drawn. Otherwise at most gf are
            // drawn.
            var cards = gf <= 0 ? visibleCards.ToList() : visibleCards.Take(gf).ToList();

            // When gj is set and the card count reaches gk, compact mode is forced so dense charts
            // stay readable. Otherwise the configured mode gg applies.
            AnnotationDetailMode detailMode = gj && cards.Count >= gk ? AnnotationDetailMode.Compact : gg;
            var stackCounts = new Dictionary<string, int>();

            foreach (var (card, cardX) in cards)
            {
                bool isLong = card.Direction == d.Long;
                int textX = cardX + 10 + CardHorizontalOffset;
                int lineHeight = LabelSize + 3;
                int cardWidth = detailMode == AnnotationDetailMode.Compact ? 128 : 230;
                // ResultOnly needs room for a header, a result line and one spare. Full needs up
                // to eight text lines.
                int cardHeight = detailMode switch
                {
                    AnnotationDetailMode.ResultOnly => lineHeight * 3 + 14,
                    AnnotationDetailMode.Compact => LabelSize + 12,
                    _ => lineHeight * 8 + 18
                };

                int anchorY;
                try
                {
                    IndicatorCandle candle = GetCandle(card.EntryBar);
                    // The anchor sits four ticks beyond the entry bar's extreme: below the low for
                    // longs, above the high for shorts.
                    decimal anchorPrice = isLong
                        ? candle.Low - 4m * GetTickSize()
                        : candle.High + 4m * GetTickSize();
                    anchorY = container.GetYByPrice(anchorPrice, false);
                }
                catch
                {
                    anchorY = container.GetYByPrice(card.StopLoss, false);
                }

                // Cards are stacked per three-bar bucket and per direction. Entry bars 0–2 share a
                // bucket, as do bars 3–5, so cards on nearby bars offset instead of overlapping.
                string stackKey = $"{card.EntryBar / 3}:{card.Direction}";
                stackCounts.TryGetValue(stackKey, out int stackIndex);
                stackCounts[stackKey] = stackIndex + 1;

                // Long cards hang below the anchor and short cards sit above it. Each earlier card
                // in the same bucket pushes this one a further cardHeight + 4 px away. With a full
                // card, lineHeight 13 and height 122, the second card moves 126 px.
                int top = isLong
                    ? anchorY + 8 + stackIndex * (cardHeight + 4)
                    : anchorY - cardHeight - 8 - stackIndex * (cardHeight + 4);
                // The card is clamped to keep a 4 px margin inside the pane. This can pull stacked
                // cards back on top of each other near the edges.
                if (!region.IsEmpty)
                    top = Math.Max(region.Top + 4, Math.Min(top, region.Bottom - cardHeight - 4));

                Color sideColor = isLong ? longColor : shortColor;
                var box = new Rectangle(textX - 4, top, cardWidth, cardHeight);
                context.FillRectangle(backgroundColor, box);
                context.DrawRectangle(new RenderPen(Color.FromArgb(150, sideColor), 2f), box);
                context.FillRectangle(Color.FromArgb(190, sideColor), new Rectangle(textX - 4, top, 4, cardHeight));

                if (detailMode == AnnotationDetailMode.Compact)
                {
                    var (compactText, compactColor) = CompactLabel(card, isLong, winColor, lossColor, breakEvenColor, trailColor);
                    context.DrawString(compactText, mainFont, compactColor, textX + 3, top + 4);
                }
                else
                {
                    int y = top + 5;
                    string source = !string.IsNullOrEmpty(card.CardLabel)
                        ? card.CardLabel
                        : card.Source == AnnotationSource.Live ? "LIVE" : "MODEL";
                    string runMode = card.RunModeUsed != default ? $" {card.RunModeUsed}" : "";

                    // Cancelled takes precedence over pending, and pending over closed, when
                    // picking the header state.
                    string state;
                    if (card.Status == AnnotationStatus.Cancelled)
                        state = $"CANCEL {card.CancelReason}";
                    else if (card.IsPredictivePending)
                        state = "PENDING";
                    else if (card.IsClosed)
                        state = ExitLabel(card.ExitType);
                    else
                        state = card.Status.ToString().ToUpperInvariant();

                    string ambiguous = card.IsAmbiguousFill && gi ? " AMB" : "";
                    string orderType = string.IsNullOrEmpty(card.EntryOrderType) ? "" : " " + card.EntryOrderType;

                    context.DrawString($"{source}{runMode} {(isLong ? "LONG" : "SHORT")} x{card.Lots}{orderType}  {state}{ambiguous}",
                        mainFont, sideColor, textX, y);
                    y += lineHeight;

                    if (detailMode == AnnotationDetailMode.Full)
                    {
                        if (card.IsPredictivePending)
                        {
                            context.DrawString($"Pred  {card.PredictedEntryPrice:F2}  C4 {card.C4ReferencePrice:F2}", detailFont, entryColor, textX, y);
                            y += lineHeight;
                            if (card.ExpiryBar.HasValue)
                            {
                                context.DrawString($"Exp   bar {card.ExpiryBar}", detailFont, LabelColor, textX, y);
                                y += lineHeight;
                            }
                        }
                        else if (card.ActualFillPrice.HasValue && card.PredictedEntryPrice.HasValue)
                        {
                            context.DrawString($"Fill  {card.ActualFillPrice:F2}  Pred {card.PredictedEntryPrice:F2}", detailFont, entryColor, textX, y);
                            y += lineHeight;
                            if (card.SlippageTicks.HasValue)
                            {
                                context.DrawString($"Slip  {card.SlippageTicks}t", detailFont, LabelColor, textX, y);
                                y += lineHeight;
                            }
                        }
                        else
                        {
                            context.DrawString($"Entry {card.EntryPrice:F2}", detailFont, entryColor, textX, y);
                            y += lineHeight;
                        }

                        context.DrawString($"SL    {card.StopLoss:F2}  -{card.StopLossTicks}t", detailFont, stopColor, textX, y);
                        y += lineHeight;
                        context.DrawString($"TP    {card.TakeProfit:F2}  +{card.TakeProfitTicks}t", detailFont, targetColor, textX, y);
                        y += lineHeight;

                        // The reason text is shown only when a cancel reason is set and its text
                        // is non-empty.
                        if (card.CancelReason != default && !string.IsNullOrEmpty(card.CancelReasonText))
                        {
                            context.DrawString("Why  " + card.CancelReasonText, detailFont, LabelColor, textX, y);
                            y += lineHeight;
                        }
                    }

                    if (card.ExitType.HasValue)
                    {
                        var (resultText, resultColor) = ResultLabel(card, winColor, lossColor, breakEvenColor, trailColor);
                        context.DrawString(resultText, mainFont, resultColor, textX, y);
                        y += lineHeight;

                        if (detailMode == AnnotationDetailMode.Full && card.WinRateAfter.HasValue)
                        {
                            context.DrawString($"WR    {card.WinRateAfter.Value:P1}", detailFont, LabelColor, textX, y);
                            y += lineHeight;
                        }

                        // Slippage and fee default to 0 when absent. Only the fill PnL decides
                        // whether this line appears.
                        if (detailMode == AnnotationDetailMode.Full && gh && card.FillPnLUsd.HasValue)
                        {
                            context.DrawString(
                                $"Fill ${card.FillPnLUsd.Value:+0;-0} Slip ${card.SlippageUsd.GetValueOrDefault():+0;-0} Fee ${card.CommissionUsd.GetValueOrDefault():0}",
                                detailFont, LabelColor, textX, y);
                        }
                    }
                    else
                    {
                        context.DrawString($"Risk  {card.StopLossTicks}t", detailFont, LabelColor, textX, y);
                        y += lineHeight;
                        context.DrawString($"State {card.Status}", mainFont, LabelColor, textX, y);
                    }
                }
            }
        }

        /// <summary>
        /// A card must pass every switch that applies to it. One cleared switch hides it. Open
        /// cards that are not pending depend on gd.
        /// </summary>
        private bool IsCardVisible(i card)
        {
            if (card.IsPredictivePending && !bo)
                return false;
            if (card.Status == AnnotationStatus.Cancelled && !ShowCancelledPredictiveCards)
                return false;
            if (card.Source == AnnotationSource.Live && !gc)
                return false;
            if (card.Source == AnnotationSource.Model && !gb)
                return false;
            if (card.IsClosed && !ge)
                return false;
            if (!card.IsClosed && !card.IsPredictivePending && !gd)
                return false;
            return true;
        }

        /// <summary>
        /// A null exit type, or a value not listed, yields "CLOSED".
        /// </summary>
        private static string ExitLabel(e? exitType)
        {
            if (exitType.HasValue)
            {
                switch (exitType.GetValueOrDefault())
                {
                    case e.TakeProfit:
                        return "WIN";
                    case e.StopLoss:
                        return "LOSS";
                    case e.BreakEven:
                        return "BE";
                    case e.Timeout:
                        return "TIMEOUT";
                    case e.CandleClose:
                        return "CANDLE";
                    case e.Trailing:
                        return "TRAIL";
                }
            }

            return "CLOSED";
        }

        private static (string Text, Color Color) CompactLabel(i card, bool isLong, Color winColor, Color lossColor, Color breakEvenColor, Color trailColor)
        {
            // An open compact card is coloured win for long and loss for short. The colour shows
            // direction, not outcome.
            if (!card.ExitType.HasValue)
                return ($"{(isLong ? "L" : "S")} {card.EntryPrice:F2} SL:{card.StopLoss:F2} TP:{card.TakeProfit:F2}", isLong ? winColor : lossColor);

            var (result, color) = ResultLabel(card, winColor, lossColor, breakEvenColor, trailColor);
            return ((isLong ? "L" : "S") + " " + result, color);
        }

        private static (string Text, Color Color) ResultLabel(i card, Color winColor, Color lossColor, Color breakEvenColor, Color trailColor)
        {
            if (!card.ExitType.HasValue)
                return ("Open", Color.White);

            // A missing tick result shows as +0t. Zero counts as non-negative, so it gets a "+".
            int ticks = card.ProfitLossTicksPerLot.GetValueOrDefault();
            string sign = ticks >= 0 ? "+" : "";
            string dollars = card.DollarProfit.HasValue ? $"  ${card.DollarProfit.Value:+0;-0}" : "";
            string mfe = card.MfeTicks > 0 ? $"  MFE:{card.MfeTicks}t" : "";

            switch (card.ExitType.Value)
            {
                case e.TakeProfit:
                    return ($"WIN  {sign}{ticks}t{dollars}{mfe}", winColor);
                case e.StopLoss:
                    return ($"LOSS {sign}{ticks}t{dollars}", lossColor);
                case e.BreakEven:
                    return ($"BE   {sign}{ticks}t{dollars}", breakEvenColor);
                case e.Trailing:
                    return ($"TRAIL {sign}{ticks}t{dollars}{mfe}", trailColor);
                case e.CandleClose:
                    // Candle-close exits take their colour from the sign of the tick result, and
                    // zero counts as a win.
                    return ($"CANDLE {sign}{ticks}t{dollars}", ticks >= 0 ? winColor : lossColor);
                case e.Timeout:
                    return ($"TIMEOUT {sign}{ticks}t{dollars}", Color.Gray);
                default:
                    return ($"EXIT {sign}{ticks}t{dollars}", Color.White);
            }
        }

        #endregion

        #region Equity curve / license overlay

        /// <summary>
        /// A curve needs at least two points, because the X step divides by count - 1.
        /// </summary>
        private void DrawEquityCurve(RenderContext context, Rectangle? area, RenderFont font)
        {
            List<j> points = lk();
            if (points.Count < 2)
                return;

            Rectangle bounds = area ?? Container?.Region ?? Rectangle.Empty;
            if (bounds.IsEmpty)
                return;

            // The sparkline takes one sixth of the pane's height, but never less than 40 px.
            int height = Math.Max(40, bounds.Height / 6);
            int top = bounds.Bottom - height - 2;
            int left = bounds.Left + 4;
            int width = bounds.Width - 8;
            Color backgroundColor = Color.FromArgb(120, 10, 10, 10);
            Color baselineColor = Color.FromArgb(80, 120, 120, 120);
            Color upColor = Color.FromArgb(200, 105, 240, 174);
            Color downColor = Color.FromArgb(200, 255, 82, 82);

            context.FillRectangle(backgroundColor, new Rectangle(left, top, width, height));

            double minEquity = points.Min(point => point.qc);
            double maxEquity = points.Max(point => point.qc);
            double range = maxEquity - minEquity;
            // The range is floored at 1 so a flat curve does not divide by zero. It is then drawn
            // as a line at the top.
            if (range < 1d)
                range = 1d;

            double startEquity = (double)cq;
            // Y is inverted so the maximum maps to top + 2. With min 900, max 1100, start 1000 and
            // height 40, the baseline sits at top + 2 + 100/200·36 = top + 20.
            int baselineY = top + (int)((maxEquity - startEquity) / range * (height - 4)) + 2;
            baselineY = Math.Max(top + 2, Math.Min(top + height - 2, baselineY));
            context.DrawLine(new RenderPen(baselineColor, 1f), left, baselineY, left + width, baselineY);

            int count = points.Count;
            var coordinates = new Point[count];
            for (int index = 0; index < count; index++)
            {
                int x = left + (int)((double)index / (count - 1) * width);
                int y = top + (int)((maxEquity - points[index].qc) / range * (height - 4)) + 2;
                y = Math.Max(top + 2, Math.Min(top + height - 2, y));
                coordinates[index] = new Point(x, y);
            }

            for (int index = 1; index < coordinates.Length; index++)
            {
                // Each segment is coloured by whether its end point is at or above the starting
                // equity.
                Color segmentColor = points[index].qc >= startEquity ? upColor : downColor;
                context.DrawLine(new RenderPen(segmentColor, 2f),
                    coordinates[index - 1].X, coordinates[index - 1].Y, coordinates[index].X, coordinates[index].Y);
            }

            decimal equity = cq + hr;
            string text = $"Equity: ${equity:F0}";
            // The percentage is omitted when the starting equity is not positive, which avoids
            // dividing by zero.
            if (cq > 0m)
            {
                decimal percent = 100m * hr / cq;
                string sign = percent >= 0m ? "+" : "";
                text += $"  ({sign}{percent:F1}%)";
            }

            context.DrawString(text, font, equity >= cq ? upColor : downColor, left + 4, top + 2);
        }

        private void DrawLicenseOverlay(RenderContext context)
        {
            Rectangle? region = Container?.Region;
            if (!region.HasValue || region.Value.IsEmpty)
                return;

            Rectangle bounds = region.Value;
            context.FillRectangle(Color.FromArgb(180, 20, 20, 20), bounds);
            var font = new RenderFont("Arial", 14f);
            string text = "ZenrilioReverse — License required. Status: " + aj.Message;
            Size size = context.MeasureString(text, font);
            context.DrawString(text, font, Color.OrangeRed,
                bounds.Left + (bounds.Width - size.Width) / 2,
                bounds.Top + (bounds.Height - size.Height) / 2);
        }

        #endregion

        #region Series / logging helpers

        /// <summary>
        /// Writes fx + 1 bars from startBar. The loop also stops at CurrentBar + fx, so no bar is
        /// written beyond that.
        /// </summary>
        private void FillBracketSeries(ValueDataSeries entrySeries, ValueDataSeries stopSeries, ValueDataSeries targetSeries,
            int startBar, decimal entryPrice, decimal stopPrice, decimal targetPrice)
        {
            int endBar = startBar + fx;
            for (int bar = startBar; bar <= endBar && bar <= CurrentBar + fx; bar++)
            {
                entrySeries[bar] = entryPrice;
                stopSeries[bar] = stopPrice;
                targetSeries[bar] = targetPrice;
            }
        }

        private void LogInfo(string message)
        {
        }

        private void LogDebug(string message)
        {
        }

        #endregion

        #region Tick helpers

        /// <summary>
        /// Tries the container's Step by reflection, accepting decimal, double or float when
        /// positive. It then falls back to the security's tick size, and finally to 0.25. Any
        /// exception also ends in 0.25.
        /// </summary>
        private decimal GetTickSize()
        {
            try
            {
                var container = ChartInfo?.PriceChartContainer;
                if (container != null)
                {
                    var stepProperty = container.GetType().GetProperty("Step");
                    if (stepProperty != null)
                    {
                        object step = stepProperty.GetValue(container);
                        if (step is decimal stepDecimal && stepDecimal > 0m)
                            return stepDecimal;
                        if (step is double stepDouble && stepDouble > 0d)
                            return (decimal)stepDouble;
                        if (step is float stepFloat && stepFloat > 0f)
                            return (decimal)stepFloat;
                    }
                }

                decimal tickSize = Security?.TickSize ?? 0m;
                if (tickSize > 0m)
                    return tickSize;
            }
            catch
            {
            }

            return 0.25m;
        }

        /// <summary>
        /// Only runs when cc is set. The first property found among PointValue, TickValue and
        /// TickCost is used, and only a positive decimal value is accepted. Otherwise cb is left
        /// unchanged.
        /// </summary>
        private void AutoDetectTickValue()
        {
            if (!cc)
                return;

            try
            {
                decimal tickSize = GetTickSize();
                if (tickSize <= 0m)
                    return;

                Security security = Security;
                if (security == null)
                    return;

                decimal pointValue = 0m;
                try
                {
                    var securityType = security.GetType();
                    var valueProperty = securityType.GetProperty("PointValue")
                        ?? securityType.GetProperty("TickValue")
                        ?? securityType.GetProperty("TickCost");
                    object value = valueProperty?.GetValue(security);
                    if (value is decimal detected && detected > 0m)
                        pointValue = detected;
                }
                catch
                {
                }

                if (pointValue > 0m)
                {
                    // Tick value is point value times tick size, for example 50 × 0.25 = 12.5.
                    cb = pointValue * tickSize;
                    LogDebug($"AutoDetect TickValue: {cb:F4} (pointValue={pointValue} tick={tickSize})");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Halves round away from zero: 1.125 / 0.25 = 4.5 gives 5 ticks, and -4.5 gives -5. A tick
        /// size of zero or less gives 0.
        /// </summary>
        private static int PriceToTicks(decimal distance, decimal tickSize)
        {
            if (tickSize <= 0m)
                return 0;

            return (int)Math.Round(distance / tickSize, MidpointRounding.AwayFromZero);
        }

        private decimal RoundToTick(decimal price)
        {
            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return price;

            // Snaps to the nearest tick. For example, 100.13 / 0.25 = 400.52, which rounds to 401
            // and gives 100.25.
            return Math.Round(price / tickSize, MidpointRounding.AwayFromZero) * tickSize;
        }

        #endregion

        #region Session time helpers

        private static bool TryParseTime(string text, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Accepts "09:30" or "9:30" after trimming. The hh form is tried first, and on failure
            // time is left as TimeSpan.Zero.
            return TimeSpan.TryParseExact(text.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out time)
                || TimeSpan.TryParseExact(text.Trim(), "h\\:mm", CultureInfo.InvariantCulture, out time);
        }

        private static DateTime ToChinaTime(DateTime time)
        {
            try
            {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                // A non-UTC value is relabelled as UTC without shifting its clock time, so local
                // or unspecified input is read as if it were already UTC.
                DateTime utc = time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            }
            catch
            {
                // If the zone cannot be found or conversion fails, a fixed UTC+8 offset is
                // applied.
                return time.AddHours(8d);
            }
        }

        private static int GetSessionDayIndex(DateTime time, TimeSpan sessionStart, TimeSpan sessionEnd)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            // When start is not before end, the session wraps past midnight. Equal start and end
            // therefore make every time of day in-session.
            bool inSession = sessionStart < sessionEnd
                ? timeOfDay >= sessionStart && timeOfDay < sessionEnd
                : timeOfDay >= sessionStart || timeOfDay < sessionEnd;
            if (!inSession)
                return -1;

            // In a wrapped session, times after midnight belong to the previous day's session.
            // With 18:00–17:00, Tuesday 02:00 maps to Monday.
            DateTime sessionDate = sessionStart < sessionEnd
                ? time.Date
                : timeOfDay >= sessionStart ? time.Date : time.Date.AddDays(-1d);
            // The index is a day count from 2000-01-01, so consecutive sessions differ by 1. Times
            // outside the session return -1.
            return (int)(sessionDate - new DateTime(2000, 1, 1)).TotalDays;
        }

        #endregion

        #region Pending orders

        /// <summary>
        /// The guards run in order: license, then kw(), then kr. The order is marked Pass only
        /// after kr accepts it.
        /// </summary>
        private void HandlePendingOrder(p pending)
        {
            if (!IsLicenseActive)
                return;

            if (!kw())
                return;

            if (!kr(pending, out string reason))
            {
                LogDebug("PENDING_BLOCKED | " + pending.Id + " | " + reason);
                return;
            }

            kr(pending, new o { Status = FootprintCheckStatus.Pass });
        }

        #endregion

        #region Stats window

        /// <summary>
        /// Any existing window is closed and released first, so at most one window exists. A new
        /// one is created only in Floating mode.
        /// </summary>
        private void ApplyStatsWindowMode()
        {
            if (ak != null)
            {
                try
                {
                    ak.Close();
                }
                catch
                {
                }

                ak = null;
            }

            if (al != StatsWindowMode.Floating)
                return;

            ak = new t("ZenrilioReverse", OnStatsCompactRequested, OnStatsFullRequested, OnStatsCloseRequested);
            ak.Show();
            kt();
        }

        private void OnStatsCompactRequested()
        {
            StatsDisplayMode = StatsDisplayMode.Compact;
            kt();
        }

        private void OnStatsFullRequested()
        {
            StatsDisplayMode = StatsDisplayMode.Full;
            kt();
        }

        private void OnStatsCloseRequested()
        {
            // Switching the mode to Off before closing lets the mode change run its own handling
            // first. The Close call afterwards tolerates a window that is already closed.
            StatsWindowMode = StatsWindowMode.Off;
            try
            {
                ak?.Close();
            }
            catch
            {
            }
        }

        private void CloseStatsWindow()
        {
            if (ak == null)
                return;

            try
            {
                ak.Close();
            }
            catch
            {
            }

            ak = null;
        }

        #endregion

        #region Styling

        /// <summary>
        /// Copies the alpha channel as well, so translucent colours keep their transparency in WPF.
        /// </summary>
        internal static System.Windows.Media.Color ToMediaColor(Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Both the WPF colour and the render colour are set so the two stay in sync.
        /// </summary>
        internal static void ApplySeriesStyle(ValueDataSeries series, Color color, int width)
        {
            series.Color = ToMediaColor(color);
            series.RenderColor = color;
            series.Width = width;
        }

        #endregion

        #region Stop exit classification

        /// <summary>
        /// Trailing wins over break-even. A stop counts as break-even only when it lies within half
        /// a tick of entry, for example within 0.125 at a 0.25 tick. With no valid tick size, a
        /// tolerance of 0.0001 is used.
        /// </summary>
        private e ClassifyStopExit()
        {
            if (gn.TrailingActivated)
                return e.Trailing;

            if (!gn.BreakEvenApplied)
                return e.StopLoss;

            decimal tickSize = GetTickSize();
            decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
            if (!(Math.Abs(gn.StopLoss - gn.EntryPrice) <= tolerance))
                return e.StopLoss;

            return e.BreakEven;
        }

        private e ClassifyStopExitOnClose()
        {
            if (gn.TrailingActivated)
                return e.Trailing;

            if (!gn.BreakEvenApplied)
                return e.StopLoss;

            decimal tickSize = GetTickSize();
            decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
            if (!(Math.Abs(gn.StopLoss - gn.EntryPrice) <= tolerance))
                return e.StopLoss;

            return e.BreakEven;
        }

        #endregion

        private sealed partial class g
        {
            public d Direction { get; init; }

            public int EntryBar { get; init; }

            public decimal EntryPrice { get; init; }

            public decimal ActualEntryPrice { get; set; }

            public decimal ActualExitPrice { get; set; }

            public decimal ActualEntryAvgPrice { get; set; }

            public decimal ActualExitAvgPrice { get; set; }

            public int EntryFilledQty { get; set; }

            public int ExitFilledQty { get; set; }

            public int ActualFilledLots { get; set; }

            public decimal StopLoss { get; set; }
        }
    }
}
