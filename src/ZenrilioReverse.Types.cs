/*
 * Defines the nested data types of a chart trading strategy: the changing state of a virtual
 * trade, session time windows, per-trade annotations that carry entry, exit and statistics values,
 * predictive pending orders, parsed footprint levels and markers, the state and reason enums,
 * equity points, queued signals, a licence check and a stats window. Most types are property bags
 * with no logic of their own. Logic lives in two places. The licence check turns a server reply,
 * or any exception from it, into a LicenseStatus. The stats window rebuilds its text rows and
 * equity curve from scratch on every Update call.
 */
using ATAS.Strategies.Chart;
using ATAS.Indicators;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ATAS.Indicators
{
    public partial class ZenrilioReverse : ATAS.Strategies.Chart.SmaChartStrategy
    {
        private sealed partial class VirtualTrade
        {
            /// <summary>
            /// TakeProfit and Lots are init-only, so they are fixed once the trade object is built.
            /// The break-even, trailing, reversal, bar and exit flags below stay settable and can
            /// change afterwards.
            /// </summary>
            public decimal TakeProfit { get => takeProfit; init => takeProfit = value; }
            public int Lots { get => lots; init => lots = value; }
            public bool BreakEvenApplied { get => breakEvenApplied; set => breakEvenApplied = value; }
            public decimal TrailingStopPrice { get => trailingStopPrice; set => trailingStopPrice = value; }
            public bool TrailingActivated { get => trailingActivated; set => trailingActivated = value; }
            public int ReversalCount { get => reversalCount; set => reversalCount = value; }
            public int LastProcessedBar { get => lastProcessedBar; set => lastProcessedBar = value; }

            /// <summary>
            /// SameBarExit starts false like every other flag here, because the backing fields have
            /// no initializers.
            /// </summary>
            public bool SameBarExit { get => sameBarExit; set => sameBarExit = value; }

            public bool ExitStatsRecorded { get => exitStatsRecorded; set => exitStatsRecorded = value; }
            public bool ExitOrderSubmitted { get => exitOrderSubmitted; set => exitOrderSubmitted = value; }

            /// <summary>
            /// These three values are whole ticks rather than prices.
            /// </summary>
            public int MfeTicks { get => mfeTicks; set => mfeTicks = value; }

            public int MaeTicks { get => maeTicks; set => maeTicks = value; }

            public int GivebackTicks { get => givebackTicks; set => givebackTicks = value; }

            /// <summary>
            /// Backing fields take default values. A new trade therefore starts with no break-even,
            /// no trailing stop price, zero reversals and LastProcessedBar 0 until a caller sets
            /// them.
            /// </summary>
            private decimal takeProfit;
            private int lots;
            private bool breakEvenApplied;
            private decimal trailingStopPrice;
            private bool trailingActivated;
            private int reversalCount;
            private int lastProcessedBar;
            private bool sameBarExit;
            private bool exitStatsRecorded;
            private bool exitOrderSubmitted;
            private int mfeTicks;
            private int maeTicks;
            private int givebackTicks;
        }

        /// <summary>
        /// Start and End are times of day held as TimeSpan. Nothing here checks their order, so End
        /// may be earlier than Start.
        /// </summary>
        private sealed class SessionWindow
        {
            public TimeSpan Start { get; set; }

            public TimeSpan End { get; set; }

            /// <summary>
            /// Defaults to true, so a new window is active unless it is switched off.
            /// </summary>
            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// Members marked required must be given in the object initializer, or the code does not
        /// compile. Of those, Direction, StopLoss, Lots, StopLossTicks and the two entry sums are
        /// init-only. EntryPrice, TakeProfit and TakeProfitTicks stay settable after creation.
        /// </summary>
        private sealed class TradeAnnotation
        {
            public string TradeId { get; set; } = "";

            public int TradeNo { get; set; }

            public AnnotationSource Source { get; set; }
            public AnnotationStatus Status { get; set; }

            public required int EntryBar { get; set; }
           
            public DateTime EntryTime { get; set; }

            public DateTime? ExitTime { get; set; }


            public required TradeDirection Direction { get; init; }
            public required decimal EntryPrice { get; set; }
            public required decimal StopLoss { get; init; }
            public required decimal TakeProfit { get; set; }
            public required int Lots { get; init; }
            public required int StopLossTicks { get; init; }
            public required int TakeProfitTicks { get; set; }
            /// <summary>
            /// Both entry sums are init-only longs. Their counterparts SumWinTicksAfter and
            /// SumLossTicksAfter are nullable and settable, so the entry snapshot cannot be
            /// overwritten later.
            /// </summary>
            public required long SumWinTicksAtEntry { get; init; }
            public required long SumLossTicksAtEntry { get; init; }


            /// <summary>
            /// The exit-side values are nullable and stay null until assigned. This separates a
            /// result that is not known yet from a real zero.
            /// </summary>
            public int? ExitBar { get; set; }
            public ExitReason? ExitType { get; set; }
            public int? ProfitLossTicksPerLot { get; set; }
            public int? ProfitLossTicksTotal { get; set; }
            public decimal? DollarProfit { get; set; }
            public decimal? ModelPnLUsd { get; set; }
            public decimal? FillPnLUsd { get; set; }
            public decimal? SlippageUsd { get; set; }
            public decimal? CommissionUsd { get; set; }
            /// <summary>
            /// Unlike the exit fields above, these three are plain ints that start at 0 rather than
            /// null.
            /// </summary>
            public int MfeTicks { get; set; }

            public int MaeTicks { get; set; }

            public int GivebackTicks { get; set; }

            public decimal MfeCapturePct { get; set; }
            public long? SumWinTicksAfter { get; set; }
            public long? SumLossTicksAfter { get; set; }
            public decimal? WinRateAfter { get; set; }

            public bool IsClosed { get; set; }

            public bool IsAmbiguousFill { get; set; }

            /// <summary>
            /// ErrorText, CardLabel and EntryOrderType start as empty strings, so they read as
            /// non-null unless a caller stores null.
            /// </summary>
            public string ErrorText { get; set; } = "";

            public StrategyRunMode RunModeUsed { get; set; }

            public string CardLabel { get; set; } = "";

            /// <summary>
            /// The predictive-entry values are nullable, so annotations for trades that did not
            /// come from a predictive order can leave them null.
            /// </summary>
            public decimal? PredictedEntryPrice { get; set; }
            public decimal? ActualFillPrice { get; set; }
            public decimal? C4ReferencePrice { get; set; }
            public int? SlippageTicks { get; set; }
            public string EntryOrderType { get; set; } = "";
            public int? ExpiryBar { get; set; }
            public PredictiveCancelReason CancelReason { get; set; }
            public string CancelReasonText { get; set; } = "";
            public DateTime? FillTimeUtc { get; set; }
            public bool IsPredictivePending { get; set; }
            public bool? PostFillC5FootprintOk { get; set; }
        }

        /// <summary>
        /// Status starts as Pending for every new order.
        /// </summary>
        private sealed class PredictivePendingOrder
        {
            public string Id { get; set; } = "";

            public string TradeId { get; set; } = "";
            public TradeDirection Direction { get; set; }
            public int SetupBarIndex { get; set; }
            public int ExpectedTriggerBarIndex { get; set; }
            public int ExpiryBar { get; set; }
            public int ExpiryBars { get; set; }
            public decimal C4High { get; set; }
            public decimal C4Low { get; set; }
            public decimal C4Close { get; set; }
            public decimal PredictedEntryPrice { get; set; }
            public decimal StopLossPrice { get; set; }
            public decimal TakeProfitPrice { get; set; }
            public decimal ArrowOffset { get; set; }
            public int PlannedLots { get; set; }
            /// <summary>
            /// EntryOrderId and Annotation have no initializer and stay null until set, unlike Id
            /// and TradeId, which start empty.
            /// </summary>
            public string EntryOrderId { get; set; }
            public TradeAnnotation Annotation { get; set; }
            public bool LiveOrderSubmitted { get; set; }
            public PredictivePendingStatus Status { get; set; } = PredictivePendingStatus.Pending;
            public PredictiveCancelReason CancelReason { get; set; }
            public string CancelReasonText { get; set; } = "";
            public bool? PostFillC5FootprintOk { get; set; }

            /// <summary>
            /// SetupBar, PredictedEntry, StopLoss and TakeProfit are aliases that read and write
            /// the same storage as SetupBarIndex, PredictedEntryPrice, StopLossPrice and
            /// TakeProfitPrice. A write through either name changes both.
            /// </summary>
            public int SetupBar
            {
                get => SetupBarIndex;
                set => SetupBarIndex = value;
            }

            public decimal PredictedEntry
            {
                get => PredictedEntryPrice;
                set => PredictedEntryPrice = value;
            }

            public decimal StopLoss
            {
                get => StopLossPrice;
                set => StopLossPrice = value;
            }

            public decimal TakeProfit
            {
                get => TakeProfitPrice;
                set => TakeProfitPrice = value;
            }
        }

        private sealed class BandSample
        {
            public int SegmentId { get; set; }

            public decimal TypicalPrice { get; set; }

            public decimal Volume { get; set; }
        }

        /// <summary>
        /// All inputs are init-only, so a parsed level cannot change after it is built.
        /// </summary>
        private sealed class ParsedPriceLevel
        {
            public decimal Price { get; init; }

            public decimal Bid { get; init; }

            public decimal Ask { get; init; }

            /// <summary>
            /// Volume is computed on each read rather than stored. For example, Bid 120 and Ask 80
            /// give 200.
            /// </summary>
            public decimal Volume
            {
                get => Bid + Ask;
            }
        }

        /// <summary>
        /// Every property is init-only, so a marker is fixed once created.
        /// </summary>
        private sealed class FootprintMarker
        {
            public int Bar { get; init; }

            public string Text { get; init; } = "";

            public Color Color { get; init; }

            public bool Top { get; init; }

            public int Priority { get; init; }
        }

        /// <summary>
        /// Handles the strategy keeps for platform subscriptions, executions and per-bar records;
        /// they are only held and cleared.
        /// </summary>
        private sealed class StrategySubscription
        {
        }

        private sealed class TradeExecution
        {
        }

        private sealed class BarRecord
        {
        }

        /// <summary>
        /// Long is the zero value. A TradeDirection property that is never assigned, such as
        /// PendingSignal.Direction or FootprintCheckResult.Direction, reads as Long.
        /// </summary>
        public enum TradeDirection
        {
            Long,
            Short,
        }

        /// <summary>
        /// Why a trade was closed. CandleExit is the candle-count exit and ForcedExit covers the
        /// timeout and the session-end close.
        /// </summary>
        private enum ExitReason
        {
            /// <summary>
            /// TakeProfit is the zero value. TradeAnnotation.ExitType is nullable, so an annotation
            /// without an exit holds null rather than reading as TakeProfit.
            /// </summary>
            TakeProfit,
            StopLoss,
            BreakEven,
            CandleExit,
            TrailingStop,
            ForcedExit,
            SlExternal,
        }

        /// <summary>
        /// Idle accepts new entries; InTrade holds one open trade; Halted blocks entries until a
        /// reset.
        /// </summary>
        private enum EngineState
        {
            /// <summary>
            /// Idle is the zero value, so an EngineState that has not been assigned means new
            /// entries are accepted.
            /// </summary>
            Idle,
            InTrade,
            Halted,
        }

        /// <summary>
        /// Lifecycle of the live trade, from the signal to its terminal state.
        /// </summary>
        private enum TradeState
        {
            Signal,
            EntrySubmitted,
            EntryFilled,
            Protected,
            Open,
            TakeProfitHit,
            StopLossHit,
            TimeStopHit,
            Cancelled,
            Error,
        }

        private enum TerminalTradeState
        {
            /// <summary>
            /// Open is the zero value and the default for an unassigned TerminalTradeState.
            /// </summary>
            Open,
            TrailingActive,
            ProtectedNoRisk,
            Error,
        }

        /// <summary>
        /// One point of the equity curve: the equity after trade TradeIndex closed on bar BarIndex.
        /// </summary>
        private sealed class EquityPoint
        {
            public int TradeIndex { get; init; }

            public int BarIndex { get; init; }

            /// <summary>
            /// Equity is a double, the same type as the equity list that StatsWindow.Update takes.
            /// </summary>
            public double Equity { get; init; }
        }

        /// <summary>
        /// Outcome of a footprint check over the signal window, with the patterns that were found.
        /// </summary>
        private sealed class FootprintCheckResult
        {
            public FootprintCheckStatus Status { get; set; }

            public string Reason { get; set; } = "";

            public int BarIndex { get; set; }

            public TradeDirection Direction { get; set; }

            /// <summary>
            /// HasAbsorption and HasImbalance are separate settable flags and are not derived from
            /// the directional flags. Each pair must be set together for the result to stay
            /// consistent.
            /// </summary>
            public bool HasLowAbsorption { get; set; }

            public bool HasHighAbsorption { get; set; }

            public bool HasBullishImbalance { get; set; }

            public bool HasBearishImbalance { get; set; }

            public bool HasAbsorption { get; set; }

            public bool HasImbalance { get; set; }
        }

        /// <summary>
        /// A signal whose footprint was not ready yet; it waits in the retry queue until the check
        /// passes, fails or runs out of time.
        /// </summary>
        private sealed class PendingSignal
        {
            public string Id { get; set; } = "";

            public int SignalBar { get; set; }

            public int CreatedAtBar { get; set; }

            public DateTime CreatedAtTime { get; set; }

            public TradeDirection Direction { get; set; }

            public decimal PlannedEntryPrice { get; set; }

            public decimal StopLossPrice { get; set; }

            public decimal TakeProfitPrice { get; set; }

            /// <summary>
            /// RetryCount starts at 0. LastRetryTime is DateTime.MinValue until it is first
            /// assigned.
            /// </summary>
            public int RetryCount { get; set; }

            public DateTime LastRetryTime { get; set; }

            public bool PatternConfirmed { get; set; }

            public string Reason { get; set; } = "";

            public decimal ArrowOffset { get; set; }

            /// <summary>
            /// PatternConfirmed, FootprintConfirmed and MarkerDrawn all start false.
            /// </summary>
            public bool FootprintConfirmed { get; set; }

            public bool MarkerDrawn { get; set; }
        }

        /// <summary>
        /// Result of a licence check. DaysLeft is int.MaxValue when the licence does not expire.
        /// </summary>
        private sealed class LicenseStatus
        {
            public bool IsValid { get; init; }

            public string Message { get; init; } = "";

            /// <summary>
            /// Failure results never set DaysLeft, so it reads 0 on any invalid status.
            /// </summary>
            public int DaysLeft { get; init; }
        }

        /// <summary>
        /// Asks the licence server about a key; a key it does not accept leaves the strategy
        /// unlicensed.
        /// </summary>
        private static class LicenseValidator
        {
            /// <summary>
            /// Never throws. Any exception from the server call is caught and returned as an
            /// invalid status whose message carries the exception text. A key the server accepts
            /// can still come back invalid if its expiry time has already passed.
            /// </summary>
            public static LicenseStatus Validate(string key)
            {
                try
                {
                    // A null key is sent as an empty string rather than passing null to the server
                    // call.
                    Cryptolens.Licensing.LicenseServerResponse response = Cryptolens.Licensing.LicenseServer.Activate(key ?? "");
                    if (!response.Accepted)
                        return new LicenseStatus { IsValid = false, Message = response.Message };

                    // Counts whole days only, truncating toward zero. An expiry 2.9 days ahead
                    // gives 2, and a past expiry is clamped to 0. With no expiry the value is
                    // int.MaxValue. The value is computed before the expiry test but only returned
                    // on the valid path.
                    int daysLeft = response.ExpiresUtc.HasValue ? Math.Max(0, (int)(response.ExpiresUtc.Value - DateTime.UtcNow).TotalDays) : int.MaxValue;
                    // An expiry at or before the current UTC time rejects the key even though the
                    // server accepted it.
                    if (response.ExpiresUtc.HasValue && response.ExpiresUtc.Value <= DateTime.UtcNow)
                        return new LicenseStatus { IsValid = false, Message = "License expired." };

                    return new LicenseStatus { IsValid = true, Message = "License active.", DaysLeft = daysLeft };
                }
                catch (Exception ex)
                {
                    return new LicenseStatus { IsValid = false, Message = "License check failed: " + ex.Message };
                }
            }
        }

        /// <summary>
        /// Floating stats window: Compact, Full and Close buttons over the stats rows and the
        /// equity curve. Built in code, so it needs no XAML. The WPF window is held in a field of
        /// its own, so the strategy can read and null-check this class where WPF is not loaded.
        /// </summary>
        private sealed class StatsWindow
        {
            /// <summary>
            /// All four controls are built once in the constructor and reused. Update only replaces
            /// their contents.
            /// </summary>
            private readonly Window window;
            private readonly StackPanel rowsPanel;
            private readonly System.Windows.Controls.Canvas curveCanvas;
            private readonly TextBlock footer;

            /// <summary>
            /// Each callback is wired to one button, and the window is created here but not shown
            /// until Show is called.
            /// </summary>
            public StatsWindow(string title, Action onCompact, Action onFull, Action onClose)
            {
                rowsPanel = new StackPanel();
                curveCanvas = new System.Windows.Controls.Canvas { Height = 120 };
                footer = new TextBlock();
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(MakeButton("Compact", onCompact));
                buttons.Children.Add(MakeButton("Full", onFull));
                buttons.Children.Add(MakeButton("Close", onClose));

                // DockPanel lays out children in the order they are added. The curve canvas is
                // docked bottom first and takes the bottom edge, and the footer, docked next, sits
                // just above it. The ScrollViewer is added last, so it fills the space that
                // remains.
                var root = new DockPanel();
                DockPanel.SetDock(buttons, Dock.Top);
                DockPanel.SetDock(curveCanvas, Dock.Bottom);
                DockPanel.SetDock(footer, Dock.Bottom);
                root.Children.Add(buttons);
                root.Children.Add(curveCanvas);
                root.Children.Add(footer);
                root.Children.Add(new ScrollViewer { Content = rowsPanel });
                // Topmost keeps the window above other windows. 360 by 520 is only the starting
                // size.
                window = new Window { Title = title, Width = 360, Height = 520, Topmost = true, Content = root };
            }

            public string Title
            {
                get => window.Title;
                set => window.Title = value;
            }

            /// <summary>
            /// Window.Show is non-modal and returns at once.
            /// </summary>
            public void Show() => window.Show();

            /// <summary>
            /// A WPF window that has been closed cannot be shown again, so after Close a new
            /// StatsWindow is needed.
            /// </summary>
            public void Close() => window.Close();

            private static Button MakeButton(string text, Action action)
            {
                var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
                // The null-conditional call makes a button with a null callback do nothing when
                // clicked.
                button.Click += (sender, args) => action?.Invoke();
                return button;
            }

            public void Update(List<(string Label, string Value)> rows, List<double> equityCurve, int lastTradeBar, string barLabel)
            {
                // Rows are cleared first so that repeated calls replace the list instead of
                // appending to it.
                rowsPanel.Children.Clear();
                foreach (var row in rows)
                    rowsPanel.Children.Add(new TextBlock { Text = row.Label + ": " + row.Value, FontFamily = new System.Windows.Media.FontFamily("Consolas") });

                footer.Text = $"Bars: {barLabel}  Last trade bar: {lastTradeBar}";
                curveCanvas.Children.Clear();
                // With fewer than two points no line can be drawn. This check also keeps Count - 1
                // below from being zero, and the canvas is left empty.
                if (equityCurve == null || equityCurve.Count < 2)
                    return;

                // ActualWidth is 0 before the window has been laid out, which makes the width 1,
                // so an early call draws the curve squeezed at the left edge.
                double width = Math.Max(1, window.ActualWidth - 20);
                double min = equityCurve.Min();
                double max = equityCurve.Max();
                // The floor avoids dividing by zero on a flat curve. In that case every point maps
                // to y = 2.
                double range = Math.Max(1e-9, max - min);
                var line = new System.Windows.Shapes.Polyline { Stroke = System.Windows.Media.Brushes.DeepSkyBlue, StrokeThickness = 1.5 };
                for (int index = 0; index < equityCurve.Count; index++)
                {
                    // Points are spread evenly across the width. For example, 3 points at width
                    // 340 land at x 0, 170 and 340.
                    double x = index * width / (equityCurve.Count - 1);
                    // The y axis is inverted so the maximum is at the top, inside a 2-pixel
                    // margin. With Height 120, values 10 and 20 give a range of 10, so 10 maps to
                    // y 118 and 20 maps to y 2.
                    double y = (max - equityCurve[index]) / range * (curveCanvas.Height - 4) + 2;
                    line.Points.Add(new System.Windows.Point(x, y));
                }

                curveCanvas.Children.Add(line);
            }
        }
    }
}
