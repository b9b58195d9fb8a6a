/*
 * Draws the strategy's chart overlays and provides small helpers for the rest of the class.
 * DrawTradeCards merges live and model trade annotations, filters them by the visibility switches
 * and by on-screen position, and draws one box per card stacked near its entry candle; ExitLabel,
 * CompactLabel and ResultLabel supply the label text and colours. DrawEquityCurve scales equity
 * points into a strip along the chart bottom, and DrawLicenseOverlay dims the chart and centres a
 * status message on it. The tick helpers resolve the tick size by reflection with fallbacks and
 * convert prices to ticks, and the session helpers parse times and number session days. The
 * remaining members gate pending-order submission, manage the floating stats window and classify
 * stop exits.
 */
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
        /// <summary>
        /// DrawTradeCards concatenates these two lists before filtering, so a card in either list
        /// is drawn by the same code.
        /// </summary>
        private readonly List<TradeAnnotation> liveTradeAnnotations = new List<TradeAnnotation>();
        private readonly List<TradeAnnotation> modelTradeAnnotations = new List<TradeAnnotation>();
        /// <summary>
        /// Added to _initialCapital for the equity label in DrawEquityCurve, and divided by it for
        /// the percentage shown there.
        /// </summary>
        private decimal realizedPnL;
        /// <summary>
        /// Sets the baseline and colour split of the equity strip; when it is zero or below, the
        /// percentage is left out, which also avoids dividing by zero.
        /// </summary>
        private decimal _initialCapital;
        /// <summary>
        /// Number of bars past the start bar that FillBracketSeries extends the entry, stop and
        /// target lines.
        /// </summary>
        private int _lineLength;

        #region Trade cards

        /// <summary>
        /// Every visible card is laid out and painted on each call; no layout is kept between calls
        /// except through the annotation lists.
        /// </summary>
        private void DrawTradeCards(RenderContext context)
        {
            // Bars and prices can only be mapped to pixels through the price chart container, so
            // without one nothing is drawn.
            var container = ChartInfo?.PriceChartContainer;
            if (container == null)
                return;

            var mainFont = new RenderFont("Consolas", LabelSize);
            // The detail font is one point smaller than the label size but never below 7.
            var detailFont = new RenderFont("Consolas", Math.Max(7, LabelSize - 1));
            // The card colours come from the series so they match the plotted lines; the stop,
            // target and entry colours are always read from the long series, whichever direction
            // the card has.
            Color longColor = longSignalSeries.RenderColor;
            Color shortColor = shortSignalSeries.RenderColor;
            Color stopColor = longStopSeries.RenderColor;
            Color targetColor = longTargetSeries.RenderColor;
            Color entryColor = longEntrySeries.RenderColor;
            Color winColor = Color.FromArgb(255, 105, 240, 174);
            Color lossColor = Color.FromArgb(255, 255, 82, 82);
            Color breakEvenColor = Color.Yellow;
            Color trailColor = Color.FromArgb(255, 255, 200, 50);
            Color backgroundColor = Color.FromArgb(160, 15, 15, 15);

            Rectangle region = container.Region;
            // An empty region turns the horizontal filter off by using the full int range;
            // otherwise a card is kept if its entry X lies between 260 px left of the region and
            // 80 px right of it.
            int minX = region.IsEmpty ? int.MinValue : region.Left - 260;
            int maxX = region.IsEmpty ? int.MaxValue : region.Right + 80;

            // Both card lists are merged and filtered by the visibility switches first, then by
            // on-screen X, and sorted left to right. The cap in _maxVisibleTradeCards therefore keeps the leftmost
            // visible cards, not the newest.
            var visibleCards = liveTradeAnnotations.Concat(modelTradeAnnotations)
                .Where(IsCardVisible)
                .Select(card => (Card: card, X: container.GetXByBar(card.EntryBar)))
                .Where(item => item.X >= minX && item.X <= maxX)
                .OrderBy(item => item.X);
            // When _maxVisibleTradeCards is zero or negative, every visible card is drawn. Otherwise at most _maxVisibleTradeCards are
            // drawn.
            var cards = _maxVisibleTradeCards <= 0 ? visibleCards.ToList() : visibleCards.Take(_maxVisibleTradeCards).ToList();

            // When _autoCompactWhenCrowded is set and the card count reaches _autoCompactThreshold, compact mode is forced so dense charts
            // stay readable. Otherwise the configured mode annotationDetailMode applies.
            AnnotationDetailMode detailMode = _autoCompactWhenCrowded && cards.Count >= _autoCompactThreshold ? AnnotationDetailMode.Compact : annotationDetailMode;
            // Counts cards per stack key, so each later card in the same group is pushed further
            // from the candle.
            var stackCounts = new Dictionary<string, int>();

            foreach (var (card, cardX) in cards)
            {
                bool isLong = card.Direction == TradeDirection.Long;
                int textX = cardX + 10 + CardHorizontalOffset;
                int lineHeight = LabelSize + 3;
                // For example, with LabelSize 10, lineHeight is 13, and the heights below come out
                // as 13*3+14 = 53 for ResultOnly, 10+12 = 22 for Compact and 13*8+18 = 122 for
                // Full.
                int cardWidth = detailMode == AnnotationDetailMode.Compact ? 128 : 230;
                int cardHeight = detailMode switch
                {
                    AnnotationDetailMode.ResultOnly => lineHeight * 3 + 14,
                    AnnotationDetailMode.Compact => LabelSize + 12,
                    _ => lineHeight * 8 + 18
                };

                int anchorY;
                // Long cards hang 4 ticks below the candle low and short cards sit 4 ticks above
                // the high; with a 0.25 tick that is a 1.00 price offset.
                try
                {
                    IndicatorCandle candle = GetCandle(card.EntryBar);
                    decimal anchorPrice = isLong
                        ? candle.Low - 4m * GetTickSize()
                        : candle.High + 4m * GetTickSize();
                    anchorY = container.GetYByPrice(anchorPrice, false);
                }
                catch
                {
                    // If reading the candle throws for any reason, the card's stop-loss price
                    // becomes the anchor instead.
                    anchorY = container.GetYByPrice(card.StopLoss, false);
                }

                // Integer division groups entry bars in blocks of three, so bars 30, 31 and 32
                // share the key "10:Long" while bar 33 starts "11:Long"; long and short cards are
                // counted separately.
                string stackKey = $"{card.EntryBar / 3}:{card.Direction}";
                // For a new key, TryGetValue leaves stackIndex at 0, so the first card in a group
                // sits closest to the candle.
                stackCounts.TryGetValue(stackKey, out int stackIndex);
                stackCounts[stackKey] = stackIndex + 1;

                // Long cards grow downward and short cards grow upward, and each stacked card
                // moves by its height plus a 4 px gap; for example, with anchorY 300, cardHeight
                // 53 and stackIndex 1, a long card's top is 300+8+57 = 365.
                int top = isLong
                    ? anchorY + 8 + stackIndex * (cardHeight + 4)
                    : anchorY - cardHeight - 8 - stackIndex * (cardHeight + 4);
                // Keeps the card 4 px inside the region; if the card is taller than the region,
                // the outer Max wins and the top is pinned to region.Top + 4.
                if (!region.IsEmpty)
                    top = Math.Max(region.Top + 4, Math.Min(top, region.Bottom - cardHeight - 4));

                Color sideColor = isLong ? longColor : shortColor;
                var box = new Rectangle(textX - 4, top, cardWidth, cardHeight);
                context.FillRectangle(backgroundColor, box);
                context.DrawRectangle(new RenderPen(Color.FromArgb(150, sideColor), 2f), box);
                // A 4 px strip in the side colour marks the left edge of the box, under the 2 px
                // outline.
                context.FillRectangle(Color.FromArgb(190, sideColor), new Rectangle(textX - 4, top, 4, cardHeight));

                // Compact mode draws one line of text and nothing else.
                if (detailMode == AnnotationDetailMode.Compact)
                {
                    var (compactText, compactColor) = CompactLabel(card, isLong, winColor, lossColor, breakEvenColor, trailColor);
                    context.DrawString(compactText, mainFont, compactColor, textX + 3, top + 4);
                }
                else
                {
                    int y = top + 5;
                    // A non-empty CardLabel replaces the LIVE/MODEL source tag.
                    string source = !string.IsNullOrEmpty(card.CardLabel)
                        ? card.CardLabel
                        : card.Source == AnnotationSource.Live ? "LIVE" : "MODEL";
                    // The run mode is appended only when it is not the enum's default value.
                    string runMode = card.RunModeUsed != default ? $" {card.RunModeUsed}" : "";

                    string state;
                    // Precedence is cancelled first, then pending, then the exit label for closed
                    // cards, and otherwise the upper-cased status name.
                    if (card.Status == AnnotationStatus.Cancelled)
                        state = $"CANCEL {card.CancelReason}";
                    else if (card.IsPredictivePending)
                        state = "PENDING";
                    else if (card.IsClosed)
                        state = ExitLabel(card.ExitType);
                    else
                        state = card.Status.ToString().ToUpperInvariant();

                    string ambiguous = card.IsAmbiguousFill && _showAmbiguousMarker ? " AMB" : "";
                    string orderType = string.IsNullOrEmpty(card.EntryOrderType) ? "" : " " + card.EntryOrderType;

                    // The header line reads, for example, "LIVE LONG x2 LMT  WIN AMB" when every
                    // optional part is present.
                    context.DrawString($"{source}{runMode} {(isLong ? "LONG" : "SHORT")} x{card.Lots}{orderType}  {state}{ambiguous}",
                        mainFont, sideColor, textX, y);
                    y += lineHeight;

                    // The price lines are drawn only in Full mode; ResultOnly goes straight from
                    // the header to the result.
                    if (detailMode == AnnotationDetailMode.Full)
                    {
                        // One entry line is chosen: a pending card shows its predicted and C4
                        // reference prices, a card with both an actual fill and a prediction shows
                        // both, and otherwise the plain entry price is shown.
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

                        // The "Why" line needs both a non-default cancel reason and non-empty text
                        // for it.
                        if (card.CancelReason != default && !string.IsNullOrEmpty(card.CancelReasonText))
                        {
                            context.DrawString("Why  " + card.CancelReasonText, detailFont, LabelColor, textX, y);
                            y += lineHeight;
                        }
                    }

                    // A card with an exit type gets result lines; a card without one gets risk and
                    // state lines instead.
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

                        if (detailMode == AnnotationDetailMode.Full && _showModelVsFillOnCards && card.FillPnLUsd.HasValue)
                        {
                            // The format "+0;-0" rounds to whole dollars and always shows a sign,
                            // with zero using the first section, so 12.6 prints "+13" and a
                            // missing slippage prints "+0". This is the last line, so y is not
                            // advanced.
                            context.DrawString(
                                $"Fill ${card.FillPnLUsd.Value:+0;-0} Slip ${card.SlippageUsd.GetValueOrDefault():+0;-0} Fee ${card.CommissionUsd.GetValueOrDefault():0}",
                                detailFont, LabelColor, textX, y);
                        }
                    }
                    else
                    {
                        // The state line is the last one on an open card, so y is not advanced
                        // after it.
                        context.DrawString($"Risk  {card.StopLossTicks}t", detailFont, LabelColor, textX, y);
                        y += lineHeight;
                        context.DrawString($"State {card.Status}", mainFont, LabelColor, textX, y);
                    }
                }
            }
        }

        /// <summary>
        /// A card must pass every switch that applies to it. One cleared switch hides it. Open
        /// cards that are not pending depend on _showOpenTradeCards.
        /// </summary>
        private bool IsCardVisible(TradeAnnotation card)
        {
            if (card.IsPredictivePending && !_showPredictivePendingCards)
                return false;
            if (card.Status == AnnotationStatus.Cancelled && !ShowCancelledPredictiveCards)
                return false;
            if (card.Source == AnnotationSource.Live && !_showLiveTradeCards)
                return false;
            if (card.Source == AnnotationSource.Model && !_showHistoricalTradeCards)
                return false;
            if (card.IsClosed && !_showClosedTradeCards)
                return false;
            // Pending cards are exempt here, so among the open and closed switches only
            // _showPredictivePendingCards governs them.
            if (!card.IsClosed && !card.IsPredictivePending && !_showOpenTradeCards)
                return false;
            return true;
        }

        /// <summary>
        /// A null or unlisted exit reason falls through to "CLOSED".
        /// </summary>
        private static string ExitLabel(ExitReason? exitType)
        {
            if (exitType.HasValue)
            {
                switch (exitType.GetValueOrDefault())
                {
                    case ExitReason.TakeProfit:
                        return "WIN";
                    case ExitReason.StopLoss:
                        return "LOSS";
                    case ExitReason.BreakEven:
                        return "BE";
                    case ExitReason.ForcedExit:
                        return "TIMEOUT";
                    case ExitReason.CandleExit:
                        return "CANDLE";
                    case ExitReason.TrailingStop:
                        return "TRAIL";
                }
            }

            return "CLOSED";
        }

        /// <summary>
        /// For an open trade, winColor and lossColor serve as long and short colours; for a closed
        /// trade, the L or S prefix goes in front of the ResultLabel text and its colour.
        /// </summary>
        private static (string Text, Color Color) CompactLabel(TradeAnnotation card, bool isLong, Color winColor, Color lossColor, Color breakEvenColor, Color trailColor)
        {
            if (!card.ExitType.HasValue)
                return ($"{(isLong ? "L" : "S")} {card.EntryPrice:F2} SL:{card.StopLoss:F2} TP:{card.TakeProfit:F2}", isLong ? winColor : lossColor);

            var (result, color) = ResultLabel(card, winColor, lossColor, breakEvenColor, trailColor);
            return ((isLong ? "L" : "S") + " " + result, color);
        }

        /// <summary>
        /// A missing tick count counts as 0. Only zero and positive values get an explicit "+",
        /// since negative numbers carry their own minus. MFE is shown only for take-profit and
        /// trailing exits, and a candle exit is coloured by the sign of its ticks, so -3 ticks
        /// gives "CANDLE -3t" in the loss colour.
        /// </summary>
        private static (string Text, Color Color) ResultLabel(TradeAnnotation card, Color winColor, Color lossColor, Color breakEvenColor, Color trailColor)
        {
            if (!card.ExitType.HasValue)
                return ("Open", Color.White);

            int ticks = card.ProfitLossTicksPerLot.GetValueOrDefault();
            string sign = ticks >= 0 ? "+" : "";
            string dollars = card.DollarProfit.HasValue ? $"  ${card.DollarProfit.Value:+0;-0}" : "";
            string mfe = card.MfeTicks > 0 ? $"  MFE:{card.MfeTicks}t" : "";

            switch (card.ExitType.Value)
            {
                case ExitReason.TakeProfit:
                    return ($"WIN  {sign}{ticks}t{dollars}{mfe}", winColor);
                case ExitReason.StopLoss:
                    return ($"LOSS {sign}{ticks}t{dollars}", lossColor);
                case ExitReason.BreakEven:
                    return ($"BE   {sign}{ticks}t{dollars}", breakEvenColor);
                case ExitReason.TrailingStop:
                    return ($"TRAIL {sign}{ticks}t{dollars}{mfe}", trailColor);
                case ExitReason.CandleExit:
                    return ($"CANDLE {sign}{ticks}t{dollars}", ticks >= 0 ? winColor : lossColor);
                case ExitReason.ForcedExit:
                    return ($"TIMEOUT {sign}{ticks}t{dollars}", Color.Gray);
                default:
                    return ($"EXIT {sign}{ticks}t{dollars}", Color.White);
            }
        }

        #endregion

        #region Equity curve / license overlay

        /// <summary>
        /// At least two points are needed because x positions are spread over count - 1 intervals.
        /// </summary>
        private void DrawEquityCurve(RenderContext context, Rectangle? area, RenderFont font)
        {
            List<EquityPoint> points = BuildEquityCurvePoints();
            if (points.Count < 2)
                return;

            // An explicit area takes priority over the container region, and if both are missing
            // or empty nothing is drawn.
            Rectangle bounds = area ?? Container?.Region ?? Rectangle.Empty;
            if (bounds.IsEmpty)
                return;

            // The strip takes a sixth of the bounds height, but at least 40 px, and sits 2 px
            // above the bottom with 4 px side margins.
            int height = Math.Max(40, bounds.Height / 6);
            int top = bounds.Bottom - height - 2;
            int left = bounds.Left + 4;
            int width = bounds.Width - 8;
            Color backgroundColor = Color.FromArgb(120, 10, 10, 10);
            Color baselineColor = Color.FromArgb(80, 120, 120, 120);
            Color upColor = Color.FromArgb(200, 105, 240, 174);
            Color downColor = Color.FromArgb(200, 255, 82, 82);

            context.FillRectangle(backgroundColor, new Rectangle(left, top, width, height));

            double minEquity = points.Min(point => point.Equity);
            double maxEquity = points.Max(point => point.Equity);
            double range = maxEquity - minEquity;
            // A flat or nearly flat curve would otherwise divide by zero or exaggerate tiny moves,
            // so the range is floored at 1.
            if (range < 1d)
                range = 1d;

            double startEquity = (double)_initialCapital;
            // The baseline marks the initial capital using the same mapping as the points, and it
            // is clamped, so capital outside the curve's range is pinned to the strip edge.
            int baselineY = top + (int)((maxEquity - startEquity) / range * (height - 4)) + 2;
            baselineY = Math.Max(top + 2, Math.Min(top + height - 2, baselineY));
            context.DrawLine(new RenderPen(baselineColor, 1f), left, baselineY, left + width, baselineY);

            int count = points.Count;
            var coordinates = new Point[count];
            for (int index = 0; index < count; index++)
            {
                // Points are spaced evenly by index, not by time; with 5 points and a width of
                // 400, index 2 lands at left + 200.
                int x = left + (int)((double)index / (count - 1) * width);
                // Higher equity is drawn higher on screen; with max 11000, min 9000 and height
                // 100, an equity of 10000 maps to top + 1000/2000*96 + 2 = top + 50.
                int y = top + (int)((maxEquity - points[index].Equity) / range * (height - 4)) + 2;
                y = Math.Max(top + 2, Math.Min(top + height - 2, y));
                coordinates[index] = new Point(x, y);
            }

            for (int index = 1; index < coordinates.Length; index++)
            {
                // Each segment is coloured by whether its end point is at or above the starting
                // capital.
                Color segmentColor = points[index].Equity >= startEquity ? upColor : downColor;
                context.DrawLine(new RenderPen(segmentColor, 2f),
                    coordinates[index - 1].X, coordinates[index - 1].Y, coordinates[index].X, coordinates[index].Y);
            }

            // The label uses realizedPnL rather than the last curve point; for example, 10000
            // capital and 250 PnL give "Equity: $10250  (+2.5%)".
            decimal equity = _initialCapital + realizedPnL;
            string text = $"Equity: ${equity:F0}";
            if (_initialCapital > 0m)
            {
                decimal percent = 100m * realizedPnL / _initialCapital;
                string sign = percent >= 0m ? "+" : "";
                text += $"  ({sign}{percent:F1}%)";
            }

            context.DrawString(text, font, equity >= _initialCapital ? upColor : downColor, left + 4, top + 2);
        }

        /// <summary>
        /// Covers the whole chart region with a semi-transparent fill and centres the status text
        /// on it by its measured size.
        /// </summary>
        private void DrawLicenseOverlay(RenderContext context)
        {
            Rectangle? region = Container?.Region;
            if (!region.HasValue || region.Value.IsEmpty)
                return;

            Rectangle bounds = region.Value;
            context.FillRectangle(Color.FromArgb(180, 20, 20, 20), bounds);
            var font = new RenderFont("Arial", 14f);
            string text = "ZenrilioReverse — License required. Status: " + license.Message;
            Size size = context.MeasureString(text, font);
            context.DrawString(text, font, Color.OrangeRed,
                bounds.Left + (bounds.Width - size.Width) / 2,
                bounds.Top + (bounds.Height - size.Height) / 2);
        }

        #endregion

        #region Series / logging helpers

        /// <summary>
        /// Writes _lineLength + 1 bars from startBar. The loop also stops at CurrentBar + _lineLength, so no bar is
        /// written beyond that.
        /// </summary>
        private void FillBracketSeries(ValueDataSeries entrySeries, ValueDataSeries stopSeries, ValueDataSeries targetSeries,
            int startBar, decimal entryPrice, decimal stopPrice, decimal targetPrice)
        {
            // For example, with startBar 100, _lineLength 20 and CurrentBar 90, endBar is 120 but
            // the cap is 110, so bars 100 to 110 are written.
            int endBar = startBar + _lineLength;
            for (int bar = startBar; bar <= endBar && bar <= CurrentBar + _lineLength; bar++)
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

        // Session log, start-up and error lines are kept the way LogInfo and LogDebug keep theirs.
        private void LogStr(string message)
        {
        }

        /// <summary>
        /// Verbose messages go to the same place as debug messages.
        /// </summary>
        private void LogVerbose(string message) => LogDebug(message);

        /// <summary>
        /// The prefix marks the kind of line before it is handed to LogStr.
        /// </summary>
        private void LogStartup(string message) => LogStr("STARTUP | " + message);

        private void LogError(string message) => LogStr("ERROR | " + message);

        #endregion

        #region Tick helpers

        /// <summary>
        /// The tick size is resolved in order: the container's Step property read by reflection (a
        /// positive decimal, double or float), then the security's TickSize, then 0.25 when nothing
        /// positive is found or anything throws.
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
        /// Only runs when _autoDetectTickValue is set. The first property found among PointValue, TickValue and
        /// TickCost is used, and only a positive decimal value is accepted. Otherwise _pricePerTick is left
        /// unchanged.
        /// </summary>
        private void ApplyResolvedPricePerTick()
        {
            if (!_autoDetectTickValue)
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
                bool perTick = false;
                try
                {
                    var securityType = security.GetType();
                    var valueProperty = securityType.GetProperty("PointValue")
                        ?? securityType.GetProperty("TickValue")
                        ?? securityType.GetProperty("TickCost");
                    object value = valueProperty?.GetValue(security);
                    if (value is decimal detected && detected > 0m)
                    {
                        pointValue = detected;
                        // TickValue and TickCost count as already per tick; only PointValue is
                        // scaled by the tick size below.
                        perTick = valueProperty.Name != "PointValue";
                    }
                }
                catch
                {
                }

                if (pointValue > 0m)
                {
                    // Tick value is point value times tick size, for example 50 × 0.25 = 12.5;
                    // TickValue and TickCost are already per tick.
                    _pricePerTick = perTick ? pointValue : pointValue * tickSize;
                    LogDebug($"AutoDetect TickValue: {_pricePerTick:F4} (pointValue={pointValue} tick={tickSize})");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rounds half away from zero, so 1.125 / 0.25 = 4.5 gives 5 and -4.5 gives -5; a
        /// non-positive tick size gives 0.
        /// </summary>
        private static int PriceToTicks(decimal distance, decimal tickSize)
        {
            if (tickSize <= 0m)
                return 0;

            return (int)Math.Round(distance / tickSize, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// For example, 4501.13 / 0.25 = 18004.52, which rounds to 18005 and gives 4501.25.
        /// </summary>
        private decimal RoundToTick(decimal price)
        {
            decimal tickSize = GetTickSize();
            if (tickSize <= 0m)
                return price;

            return Math.Round(price / tickSize, MidpointRounding.AwayFromZero) * tickSize;
        }

        #endregion

        #region Session time helpers

        /// <summary>
        /// Accepts "09:30" or "9:30" after trimming; blank or any other form returns false with
        /// time left at zero.
        /// </summary>
        private static bool TryParseTime(string text, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return TimeSpan.TryParseExact(text.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out time)
                || TimeSpan.TryParseExact(text.Trim(), "h\\:mm", CultureInfo.InvariantCulture, out time);
        }

        private static DateTime ToChinaTime(DateTime time)
        {
            try
            {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                // A Local or Unspecified time is relabelled as UTC without shifting, so it is
                // treated as if it were already UTC.
                DateTime utc = time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            }
            catch
            {
                // If the zone lookup or conversion throws, a fixed 8-hour offset is added instead.
                return time.AddHours(8d);
            }
        }

        /// <summary>
        /// Returns -1 outside the session; the start is inclusive and the end exclusive. When the
        /// start is not before the end, the session wraps past midnight, and equal times count as
        /// the whole day.
        /// </summary>
        private static int GetSessionDayIndex(DateTime time, TimeSpan sessionStart, TimeSpan sessionEnd)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            bool inSession = sessionStart < sessionEnd
                ? timeOfDay >= sessionStart && timeOfDay < sessionEnd
                : timeOfDay >= sessionStart || timeOfDay < sessionEnd;
            if (!inSession)
                return -1;

            // In a wrapping session, times after midnight belong to the previous day's session;
            // with 22:00 to 06:00, 03:00 on day D is assigned to D-1.
            DateTime sessionDate = sessionStart < sessionEnd
                ? time.Date
                : timeOfDay >= sessionStart ? time.Date : time.Date.AddDays(-1d);
            // Counting days from a fixed reference date gives consecutive sessions consecutive
            // numbers.
            return (int)(sessionDate - new DateTime(2000, 1, 1)).TotalDays;
        }

        #endregion

        #region Pending orders

        /// <summary>
        /// The guards run in order: license, then IsLiveExecution(), then CanSubmitDelayedEntry. The order
        /// is marked Pass only after CanSubmitDelayedEntry accepts it.
        /// </summary>
        private void HandlePendingOrder(PendingSignal pending)
        {
            if (!IsLicenseActive)
                return;

            if (!IsLiveExecution())
                return;

            if (!CanSubmitDelayedEntry(pending, out string reason))
            {
                // A blocked order is only logged with its id and reason and is not submitted.
                LogDebug("PENDING_BLOCKED | " + pending.Id + " | " + reason);
                return;
            }

            // The footprint result is built as Pass here, so SubmitDelayedEntry receives an
            // accepted check on this path.
            SubmitDelayedEntry(pending, new FootprintCheckResult { Status = FootprintCheckStatus.Pass });
        }

        /// <summary>
        /// Real orders are sent only while the strategy is started and on realtime bars of a live run mode.
        /// </summary>
        private bool IsLiveExecution() => StateIsRunning() && GetEffectiveRunMode() != StrategyRunMode.Backtest;

        #endregion

        #region Stats window

        /// <summary>
        /// Any existing window is closed first, with errors ignored, and dropped. A new one is
        /// created and filled at once only in Floating mode, and its three callbacks are wired to
        /// the handlers below.
        /// </summary>
        private void ApplyStatsWindowMode()
        {
            if (statsWindow != null)
            {
                try
                {
                    statsWindow.Close();
                }
                catch
                {
                }

                statsWindow = null;
            }

            if (statsWindowMode != StatsWindowMode.Floating)
                return;

            statsWindow = new StatsWindow("ZenrilioReverse", OnStatsCompactRequested, OnStatsFullRequested, OnStatsCloseRequested);
            statsWindow.Show();
            RefreshStatsWindow();
        }

        /// <summary>
        /// Switches the display mode and redraws the window at once.
        /// </summary>
        private void OnStatsCompactRequested()
        {
            StatsDisplayMode = StatsDisplayMode.Compact;
            RefreshStatsWindow();
        }

        private void OnStatsFullRequested()
        {
            StatsDisplayMode = StatsDisplayMode.Full;
            RefreshStatsWindow();
        }

        /// <summary>
        /// Sets the mode to Off and closes the window, ignoring any error from Close.
        /// </summary>
        private void OnStatsCloseRequested()
        {
            StatsWindowMode = StatsWindowMode.Off;
            try
            {
                statsWindow?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when no window exists; the field is cleared after Close so later calls do
        /// not close the same window again.
        /// </summary>
        private void CloseStatsWindow()
        {
            if (statsWindow == null)
                return;

            try
            {
                statsWindow.Close();
            }
            catch
            {
            }

            statsWindow = null;
        }

        #endregion

        #region Styling

        internal static System.Windows.Media.Color ToMediaColor(Color color)
        {
            // The alpha, red, green and blue channels are copied across unchanged.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Only the render colour is set, so this path (run by the constructor) never loads WPF.
        /// </summary>
        internal static void ApplySeriesStyle(ValueDataSeries series, Color color, int width)
        {
            series.RenderColor = color;
            series.Width = width;
        }

        #endregion

        #region Stop exit classification

        /// <summary>
        /// A trailing stop takes precedence. Break-even is reported only when it was applied and
        /// the stop lies within half a tick of entry; with a 0.25 tick the tolerance is 0.125, so
        /// entry 4500 with stop 4500.10 gives BreakEven and stop 4500.25 gives StopLoss.
        /// </summary>
        private ExitReason ClassifyStopExit()
        {
            if (activeTrade.TrailingActivated)
                return ExitReason.TrailingStop;

            if (!activeTrade.BreakEvenApplied)
                return ExitReason.StopLoss;

            decimal tickSize = GetTickSize();
            decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
            if (!(Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= tolerance))
                return ExitReason.StopLoss;

            return ExitReason.BreakEven;
        }

        /// <summary>
        /// Applies the same three checks in the same order as ClassifyStopExit, with the same
        /// half-tick tolerance.
        /// </summary>
        private ExitReason ClassifyStopExitOnClose()
        {
            if (activeTrade.TrailingActivated)
                return ExitReason.TrailingStop;

            if (!activeTrade.BreakEvenApplied)
                return ExitReason.StopLoss;

            decimal tickSize = GetTickSize();
            decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
            if (!(Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= tolerance))
                return ExitReason.StopLoss;

            return ExitReason.BreakEven;
        }

        #endregion

        private sealed partial class VirtualTrade
        {
            /// <summary>
            /// Direction, EntryBar and EntryPrice are init-only, so they keep the values set when
            /// the trade is created, while the fill fields below are settable.
            /// </summary>
            public TradeDirection Direction { get; init; }

            public int EntryBar { get; init; }

            public decimal EntryPrice { get; init; }

            public decimal ActualEntryPrice { get; set; }

            public decimal ActualExitPrice { get; set; }

            public decimal ActualEntryAvgPrice { get; set; }

            public decimal ActualExitAvgPrice { get; set; }

            public int EntryFilledQty { get; set; }

            public int ExitFilledQty { get; set; }

            public int ActualFilledLots { get; set; }

            /// <summary>
            /// StopLoss is settable, so it can change after entry.
            /// </summary>
            public decimal StopLoss { get; set; }
        }
    }
}
