using ATAS.Strategies.Chart;
using ATAS.Indicators;
using System;
using System.Collections.Concurrent;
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
        private sealed partial class g
        {
            /// <summary>
            /// Per-position state. TakeProfit and Lots are init-only, so they stay fixed for the
            /// life of the position; the remaining members change while it is managed.
            /// </summary>
            public decimal TakeProfit { get => no; init => no = value; }
            public int Lots { get => np; init => np = value; }
            public bool BreakEvenApplied { get => nq; set => nq = value; }
            public decimal TrailingStopPrice { get => nr; set => nr = value; }
            public bool TrailingActivated { get => ns; set => ns = value; }
            public int ReversalCount { get => nt; set => nt = value; }
            public int LastProcessedBar { get => nu; set => nu = value; }

            /// <summary>
            /// True when the position is closed on the same bar it was entered on.
            /// </summary>
            public bool SameBarExit { get => nv; set => nv = value; }

            /// <summary>
            /// Marks that exit statistics have already been recorded for this position, so a
            /// repeated exit event does not count the trade twice.
            /// </summary>
            public bool ExitStatsRecorded { get => nw; set => nw = value; }
            /// <summary>
            /// Marks that an exit order is already working, so it is not submitted a second time.
            /// </summary>
            public bool ExitOrderSubmitted { get => nx; set => nx = value; }

            public int MfeTicks { get => ny; set => ny = value; }

            public int MaeTicks { get => nz; set => nz = value; }

            public int GivebackTicks { get => oa; set => oa = value; }
        }

        /// <summary>
        /// A time-of-day window given by Start and End, which is enabled by default.
        /// </summary>
        private sealed class h
        {
            public TimeSpan Start { get; set; }

            public TimeSpan End { get; set; }

            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// Per-trade annotation record. Its required members have to be set when it is created. The
        /// nullable exit and statistics members stay null until the trade closes.
        /// </summary>
        private sealed class i
        {
            public string TradeId { get; set; } = "";

            public int TradeNo { get; set; }

            public AnnotationSource Source { get; set; }
            public AnnotationStatus Status { get; set; }

            public required int EntryBar { get; set; }
           
            public DateTime EntryTime { get; set; }

            public DateTime? ExitTime { get; set; }


            public required Direction Direction { get; init; }
            public required decimal EntryPrice { get; set; }
            public required decimal StopLoss { get; init; }
            public required decimal TakeProfit { get; set; }
            public required int Lots { get; init; }
            public required int StopLossTicks { get; init; }
            public required int TakeProfitTicks { get; set; }
            /// <summary>
            /// Win and loss tick totals as they stood at entry; the SumWinTicksAfter and
            /// SumLossTicksAfter members hold the totals after the exit.
            /// </summary>
            public required long SumWinTicksAtEntry { get; init; }
            public required long SumLossTicksAtEntry { get; init; }


            public int? ExitBar { get; set; }
            public ExitType? ExitType { get; set; }
            public int? ProfitLossTicksPerLot { get; set; }
            public int? ProfitLossTicksTotal { get; set; }
            public decimal? DollarProfit { get; set; }
            public decimal? ModelPnLUsd { get; set; }
            public decimal? FillPnLUsd { get; set; }
            public decimal? SlippageUsd { get; set; }
            public decimal? CommissionUsd { get; set; }
            /// <summary>
            /// Excursions are measured in ticks. GivebackTicks is the part of the favourable
            /// excursion that was not kept by the exit.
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

            public string ErrorText { get; set; } = "";

            public StrategyRunMode RunModeUsed { get; set; }

            public string CardLabel { get; set; } = "";

            /// <summary>
            /// These are filled in only for predictive entries. SlippageTicks compares the
            /// predicted entry price with the actual fill price.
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
        /// A predictive entry that is waiting to fill. It is set up from the C4 bar and points to
        /// its annotation through Annotation and TradeId.
        /// </summary>
        private sealed class k
        {
            public string Id { get; set; } = "";

            public string TradeId { get; set; } = "";
            public Direction Direction { get; set; }
            public int SetupBarIndex { get; set; }
            public int ExpectedTriggerBarIndex { get; set; }
            /// <summary>
            /// ExpiryBar is an absolute bar index, while ExpiryBars is a count of bars.
            /// </summary>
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
            /// This stays null until a live order is submitted, because it has no default value.
            /// </summary>
            public string EntryOrderId { get; set; }
            public i Annotation { get; set; }
            public bool LiveOrderSubmitted { get; set; }
            public PredictivePendingStatus Status { get; set; } = PredictivePendingStatus.Pending;
            public PredictiveCancelReason CancelReason { get; set; }
            public string CancelReasonText { get; set; } = "";
            public bool? PostFillC5FootprintOk { get; set; }

            /// <summary>
            /// SetupBar, PredictedEntry, StopLoss and TakeProfit are aliases. Writing through
            /// either name changes the same stored value.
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

        /// <summary>
        /// Price and volume for one segment, grouped by SegmentId.
        /// </summary>
        private sealed class l
        {
            public int SegmentId { get; set; }

            public decimal TypicalPrice { get; set; }

            public decimal Volume { get; set; }
        }

        /// <summary>
        /// One footprint price level. Volume is not stored separately; it is always worked out as
        /// Bid plus Ask, for example 12 + 30 = 42.
        /// </summary>
        private sealed class m
        {
            public decimal Price { get; init; }

            public decimal Bid { get; init; }

            public decimal Ask { get; init; }

            public decimal Volume
            {
                get => Bid + Ask;
            }
        }

        /// <summary>
        /// A text label for a given bar. Top chooses whether the label is drawn above or below the
        /// bar.
        /// </summary>
        private sealed class n
        {
            public int Bar { get; init; }

            public string Text { get; init; } = "";

            public Color Color { get; init; }

            public bool Top { get; init; }
        }
    }
}
