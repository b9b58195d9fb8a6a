/*
 * Holds the user-editable settings of the ZenrilioReverse chart strategy as properties over
 * private backing fields. Most setters first force the incoming value into a fixed range, then
 * compare it with the stored value, and only when it changed store it and run one follow-up step.
 * Risk, sizing, VWAP, volume and display settings re-run RecalculateValues. Session settings run
 * RebuildSessionWindows, footprint filter settings run ResetFootprintCache, marker settings run
 * PruneOldMarkers, and the hidden retry settings only run RedrawChart. Which follow-up a setter
 * calls decides how much work one edit triggers, so a new setting should reuse the call of its
 * group.
 */
namespace ATAS.Indicators
{
    using ATAS.Strategies.Chart;
    using OFT.Attributes;
    using System;
    using System.Drawing;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    public partial class ZenrilioReverse : SmaChartStrategy
    {
        // Backing fields of the properties below, in the same order.
        private decimal _marginPerContract;
        /// <summary>
        /// The session flags and their HH:mm start and end texts are kept as typed. The setters
        /// only replace null with a per-field default and leave any parsing to
        /// RebuildSessionWindows.
        /// </summary>
        private bool _session1Enabled, _session2Enabled, _session3Enabled;
        private string _session1Start, _session1End, _session2Start, _session2End, _session3Start, _session3End;
        /// <summary>
        /// Through their setters, the Kelly lookback is never below 2 trades and the martingale lot
        /// cap is never below 1.
        /// </summary>
        private int _kellyLookbackTrades, _maxMartingaleLots;
        /// <summary>
        /// A zero or negative Kelly risk value is stored as 0.1 rather than 0, and the martingale
        /// debt cap is floored at 0.
        /// </summary>
        private decimal _kellyMaxRiskPct, _maxMartingaleDebtUsd;
        private bool _kellyCanSkipTrade;
        /// <summary>
        /// The VWAP session texts are independent of the three trading sessions and are handled by
        /// RecalculateValues, not RebuildSessionWindows.
        /// </summary>
        private bool _enableVwapFilter, _showVwap;
        private string _vwapSessionStart, _vwapSessionEnd;
        /// <summary>
        /// Each SD level is forced above zero (non-positive becomes 0.01), but the setters do not
        /// require level 1 &lt; level 2 &lt; level 3. Tolerance is floored at 0.
        /// </summary>
        private decimal _vwapStdLevel1, _vwapStdLevel2, _vwapStdLevel3, _vwapZoneTolerance;
        /// <summary>
        /// Sixteen zone switches: four bands (inner, 1-2 SD, 2-3 SD, beyond) times plus or minus
        /// side of VWAP times long or short entries.
        /// </summary>
        private bool _vwapPlusInnerLong, _vwapPlusInnerShort, _vwapMinusInnerLong, _vwapMinusInnerShort;
        private bool _vwapPlus12Long, _vwapPlus12Short, _vwapMinus12Long, _vwapMinus12Short;
        private bool _vwapPlus23Long, _vwapPlus23Short, _vwapMinus23Long, _vwapMinus23Short;
        private bool _vwapPlusBeyondLong, _vwapPlusBeyondShort, _vwapMinusBeyondLong, _vwapMinusBeyondShort;
        private bool _enableVolumeFilter, _enableDeltaLongFilter, _enableDeltaShortFilter;
        /// <summary>
        /// Min total volume is floored at 0. The two delta thresholds are stored unclamped and may
        /// carry either sign.
        /// </summary>
        private decimal _minTotalVolume, _deltaLongMinThreshold, _deltaShortMaxThreshold;
        /// <summary>
        /// Setter ranges: the imbalance ratio is at least 100, the absorption edge lies in (0, 50],
        /// the close-reject percentage lies in [0, 100], and both minimum volumes are at least 0.
        /// </summary>
        private decimal _imbalanceRatioPct, _minImbalanceVolume, _absorptionEdgePct, _minAbsorptionVolume, _absorptionCloseRejectPct;
        /// <summary>
        /// Stacked levels are kept in 1..20, both lookbacks are at least 1, and the marker lookback
        /// is at least 0.
        /// </summary>
        private int _stackedImbalanceLevels, _imbalanceLookbackBars, _absorptionLookbackBars, _footprintMarkerLookbackBars;
        private bool _useDeltaConfirmForAbsorption, _showFootprintMarkers, _footprintFailOpen;
        private bool _enableFastFootprintRetry, _treatEmptyClusterAsDataNotReady, _drawDelayedFootprintMarkers, _allowDelayedFootprintEntry;
        /// <summary>
        /// Setter ranges: retry interval 50..5000 ms, retry count 1..100, delayed bars 0..10,
        /// recent bars 1..50, deviation 0..100 ticks.
        /// </summary>
        private int _footprintRetryIntervalMs, _maxFootprintRetryCount, _maxDelayedEntryBars, _footprintRetryRecentBars, _maxDelayedEntryDeviationTicks;
        private Color _labelColor;
        /// <summary>
        /// Label size is stored unclamped. Trade line width is kept in 1..5 by its setter.
        /// </summary>
        private int _labelSize, _tradeLineWidth;
        private bool _showTradeLines;

        #region CONFIGURABLE PARAMETERS

        // ===== Public Properties =====

        [Display(Name = "Stats Window", GroupName = "Display", Order = 5), Parameter]
        public StatsWindowMode StatsWindowMode
        {
            get => statsWindowMode;
            set
            {
                // Returning early on an unchanged value skips both the mode switch and the redraw.
                if (statsWindowMode == value) return;
                statsWindowMode = value;
                // The mode is applied before the redraw so that the redraw already reflects the
                // new window mode.
                ApplyStatsWindowMode();
                RedrawChart();
            }
        }

        /// <summary>
        /// A negative capital is stored as 0. A value of 0 also drops the capital entry from
        /// AutoCapitalInfo.
        /// </summary>
        [Display(Name = "Initial Capital ($)", GroupName = "Risk Management", Order = 31), Parameter]
        public decimal InitialCapital
        {
            get => _initialCapital;
            set
            {
                if (value != _initialCapital)
                {
                    _initialCapital = value < 0 ? 0 : value;
                    // Changing capital re-runs RecalculateValues so that values depending on it
                    // are derived again from the new amount.
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// A negative margin is stored as 0. A margin of 0 is left out of the AutoCapitalInfo text.
        /// </summary>
        [Display(Name = "Margin per contract ($)", GroupName = "Risk Management", Order = 32), Parameter]
        public decimal MarginPerContract
        {
            get => _marginPerContract;
            set
            {
                if (value != _marginPerContract)
                {
                    _marginPerContract = value < 0 ? 0 : value;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Read-only status box. Shows the capital, margin and tick values as a label. To override,
        /// edit InitialCapital / MarginPerContract directly above.
        /// </summary>
        [Display(Name = "Auto Capital (read-only info)", GroupName = "Risk Management", Order = 33), Parameter]
        public string AutoCapitalInfo
        {
            // Builds the box text on each read from the current fields, so it never needs its own
            // storage. With capital 5000, margin 0 and a tick value of 12.5 it shows "Capital:
            // $5000  |  Tick$: $12.5"; with all three at 0 it shows "Not detected".
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                // F0 prints whole dollars, so a capital of 5000.6 shows as "Capital: $5001".
                if (_initialCapital > 0) parts.Add($"Capital: ${_initialCapital:F0}");
                if (_marginPerContract > 0) parts.Add($"Margin: ${_marginPerContract:F0}");
                // The tick value has no format string, so it prints with the digits the decimal
                // carries, for example 12.50 shows as "$12.50".
                if (_pricePerTick > 0) parts.Add($"Tick$: ${_pricePerTick}");
                return parts.Count > 0 ? string.Join("  |  ", parts) : "Not detected";
            }
            // Any assigned value, including one restored from saved settings, is dropped, because
            // the getter rebuilds the text from the live fields on every read.
            set { } // No-op; read-only
        }

        [Display(Name = "Enable Session 1", GroupName = "Trading Sessions (GMT+8)", Order = 40), Parameter]
        public bool Session1Enabled
        {
            get => _session1Enabled;
            // Every session setting re-runs RebuildSessionWindows rather than RecalculateValues,
            // so turning a session on or off goes through the same checking path as editing its
            // times.
            set { if (value != _session1Enabled) { _session1Enabled = value; RebuildSessionWindows(); } }
        }

        [Display(Name = "Session 1 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 41), Parameter]
        public string Session1Start
        {
            get => _session1Start;
            // A null assignment falls back to "21:30" instead of storing null. The text is kept
            // exactly as typed, and any checking of the HH:mm form is left to
            // RebuildSessionWindows.
            set { if (value != _session1Start) { _session1Start = value ?? "21:30"; RebuildSessionWindows(); } }
        }

        /// <summary>
        /// The default 04:00 end is earlier than the default 21:30 start, so this session can span
        /// midnight. RebuildSessionWindows has to accept an end that is earlier than the start.
        /// </summary>
        [Display(Name = "Session 1 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 42), Parameter]
        public string Session1End
        {
            get => _session1End;
            // String != compares text, so assigning the same text again skips the rebuild.
            // Assigning null while "04:00" is stored still stores "04:00" and rebuilds.
            set { if (value != _session1End) { _session1End = value ?? "04:00"; RebuildSessionWindows(); } }
        }

        [Display(Name = "Enable Session 2", GroupName = "Trading Sessions (GMT+8)", Order = 43), Parameter]
        public bool Session2Enabled
        {
            get => _session2Enabled;
            // Switching session 2 on or off rebuilds all session windows, just as its time fields
            // do.
            set { if (value != _session2Enabled) { _session2Enabled = value; RebuildSessionWindows(); } }
        }

        [Display(Name = "Session 2 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 44), Parameter]
        public string Session2Start
        {
            get => _session2Start;
            // Session 2 defaults to a same-day 09:30 to 16:00 window.
            set { if (value != _session2Start) { _session2Start = value ?? "09:30"; RebuildSessionWindows(); } }
        }

        [Display(Name = "Session 2 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 45), Parameter]
        public string Session2End
        {
            get => _session2End;
            set { if (value != _session2End) { _session2End = value ?? "16:00"; RebuildSessionWindows(); } }
        }

        [Display(Name = "Enable Session 3", GroupName = "Trading Sessions (GMT+8)", Order = 46), Parameter]
        public bool Session3Enabled
        {
            get => _session3Enabled;
            // Session 3 follows the same change-check-then-rebuild pattern as sessions 1 and 2.
            set { if (value != _session3Enabled) { _session3Enabled = value; RebuildSessionWindows(); } }
        }

        [Display(Name = "Session 3 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 47), Parameter]
        public string Session3Start
        {
            get => _session3Start;
            // Session 3 defaults to 00:00 to 08:00, which overlaps the early-morning tail of
            // session 1's default 21:30 to 04:00.
            set { if (value != _session3Start) { _session3Start = value ?? "00:00"; RebuildSessionWindows(); } }
        }

        [Display(Name = "Session 3 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 48), Parameter]
        public string Session3End
        {
            get => _session3End;
            set { if (value != _session3End) { _session3End = value ?? "08:00"; RebuildSessionWindows(); } }
        }

        // ===== Position Sizing =====

        [Display(Name = "Position Sizing Mode", GroupName = "Position Sizing", Order = 50), Parameter]
        public SizingMode SizingMode { get => _sizingMode; set { if (value != _sizingMode) { _sizingMode = value; RecalculateValues(); } } }

        [Display(Name = "Kelly Lookback Trades", GroupName = "Position Sizing", Order = 51), Parameter]
        public int KellyLookbackTrades
        {
            get => _kellyLookbackTrades;
            // The clamp runs before the comparison. Assigning 0 stores 2, and if 2 is already
            // stored, nothing is recalculated.
            set { int v = value < 2 ? 2 : value; if (v != _kellyLookbackTrades) { _kellyLookbackTrades = v; RecalculateValues(); } }
        }

        [Display(Name = "Kelly Max Risk % of Capital", GroupName = "Position Sizing", Order = 52), Parameter]
        public decimal KellyMaxRiskPct
        {
            get => _kellyMaxRiskPct;
            // Both 0 and -3 become 0.1, so the stored risk value is never zero or negative.
            set { decimal v = value <= 0 ? 0.1m : value; if (v != _kellyMaxRiskPct) { _kellyMaxRiskPct = v; RecalculateValues(); } }
        }

        [Display(Name = "Max Martingale Lots", GroupName = "Position Sizing", Order = 53), Parameter]
        public int MaxMartingaleLots
        {
            get => _maxMartingaleLots;
            // Assigning 0 or a negative number stores 1 lot.
            set { int v = value < 1 ? 1 : value; if (v != _maxMartingaleLots) { _maxMartingaleLots = v; RecalculateValues(); } }
        }

        [Display(Name = "Max Martingale Debt $", GroupName = "Position Sizing", Order = 54), Parameter]
        public decimal MaxMartingaleDebtUsd
        {
            get => _maxMartingaleDebtUsd;
            // Negative values are stored as 0, and the comparison uses the clamped value.
            set { decimal v = value < 0 ? 0 : value; if (v != _maxMartingaleDebtUsd) { _maxMartingaleDebtUsd = v; RecalculateValues(); } }
        }

        [Display(Name = "Kelly Can Skip Trade", GroupName = "Position Sizing", Order = 55), Parameter]
        public bool KellyCanSkipTrade
        { 
            get => _kellyCanSkipTrade; 
            // Toggling whether Kelly may skip a trade re-runs the full recalculation, like every
            // sizing setting.
            set { if (value != _kellyCanSkipTrade) { _kellyCanSkipTrade = value; RecalculateValues(); } } 
        }

        // ===== VWAP Zone Filter =====

        [Display(Name = "Enable VWAP Zone Filter", GroupName = "VWAP Filter", Order = 60), Parameter]
        public bool EnableVwapFilter { get => _enableVwapFilter; set { if (value != _enableVwapFilter) { _enableVwapFilter = value; RecalculateValues(); } } }

        [Display(Name = "Show VWAP + Bands", GroupName = "VWAP Filter", Order = 61), Parameter]
        public bool ShowVwap
        {
            get => _showVwap;
            set
            {
                if (value != _showVwap)
                {
                    _showVwap = value;
                    // Band visibility is updated before RecalculateValues, so the recalculation
                    // runs with the series already shown or hidden.
                    UpdateBandVisibility();
                    RecalculateValues();
                }
            }
        }

        [Display(Name = "Session Start (HH:mm GMT+8)", GroupName = "VWAP Filter", Order = 62), Parameter]
        public string VwapSessionStart { get => _vwapSessionStart; set { if (value != _vwapSessionStart) { _vwapSessionStart = value ?? "21:30"; RecalculateValues(); } } }

        [Display(Name = "Session End (HH:mm GMT+8)", GroupName = "VWAP Filter", Order = 63), Parameter]
        public string VwapSessionEnd { get => _vwapSessionEnd; set { if (value != _vwapSessionEnd) { _vwapSessionEnd = value ?? "04:00"; RecalculateValues(); } } }

        /// <summary>
        /// A non-positive level becomes 0.01 so that the band width is never zero or negative.
        /// </summary>
        [Display(Name = "SD Level 1 (σ)", GroupName = "VWAP Filter", Order = 64), Parameter]
        public decimal VwapStdLevel1 { get => _vwapStdLevel1; set { decimal v = value <= 0 ? 0.01m : value; if (v != _vwapStdLevel1) { _vwapStdLevel1 = v; RecalculateValues(); } } }

        [Display(Name = "SD Level 2 (σ)", GroupName = "VWAP Filter", Order = 65), Parameter]
        public decimal VwapStdLevel2 { get => _vwapStdLevel2; set { decimal v = value <= 0 ? 0.01m : value; if (v != _vwapStdLevel2) { _vwapStdLevel2 = v; RecalculateValues(); } } }

        [Display(Name = "SD Level 3 (σ)", GroupName = "VWAP Filter", Order = 66), Parameter]
        public decimal VwapStdLevel3 { get => _vwapStdLevel3; set { decimal v = value <= 0 ? 0.01m : value; if (v != _vwapStdLevel3) { _vwapStdLevel3 = v; RecalculateValues(); } } }

        /// <summary>
        /// A negative tolerance is stored as 0. Any positive value is kept as entered.
        /// </summary>
        [Display(Name = "VWAP Zone Tolerance (σ, for Range Chart)", GroupName = "VWAP Filter", Order = 67), Parameter]
        public decimal VwapZoneTolerance { get => _vwapZoneTolerance; set { decimal v = value < 0 ? 0 : value; if (v != _vwapZoneTolerance) { _vwapZoneTolerance = v; RecalculateValues(); } } }

        // VWAP zone toggles (16 independent switches)
        [Display(Name = "+Inner Long", GroupName = "VWAP Zones", Order = 70), Parameter]
        public bool VwapPlusInnerLong { get => _vwapPlusInnerLong; set { _vwapPlusInnerLong = value; RecalculateValues(); } }

        /// <summary>
        /// The zone toggles have no change check, so every assignment recalculates, even one that
        /// keeps the same value.
        /// </summary>
        [Display(Name = "+Inner Short", GroupName = "VWAP Zones", Order = 71), Parameter]
        public bool VwapPlusInnerShort { get => _vwapPlusInnerShort; set { _vwapPlusInnerShort = value; RecalculateValues(); } }

        [Display(Name = "-Inner Long", GroupName = "VWAP Zones", Order = 72), Parameter]
        public bool VwapMinusInnerLong { get => _vwapMinusInnerLong; set { _vwapMinusInnerLong = value; RecalculateValues(); } }

        [Display(Name = "-Inner Short", GroupName = "VWAP Zones", Order = 73), Parameter]
        public bool VwapMinusInnerShort { get => _vwapMinusInnerShort; set { _vwapMinusInnerShort = value; RecalculateValues(); } }

        /// <summary>
        /// The 1-2 SD toggles gate entries whose price sits between the first and second bands on
        /// the chosen side.
        /// </summary>
        [Display(Name = "+1-2 SD Long", GroupName = "VWAP Zones", Order = 74), Parameter]
        public bool VwapPlus12Long { get => _vwapPlus12Long; set { _vwapPlus12Long = value; RecalculateValues(); } }

        [Display(Name = "+1-2 SD Short", GroupName = "VWAP Zones", Order = 75), Parameter]
        public bool VwapPlus12Short { get => _vwapPlus12Short; set { _vwapPlus12Short = value; RecalculateValues(); } }

        [Display(Name = "-1-2 SD Long", GroupName = "VWAP Zones", Order = 76), Parameter]
        public bool VwapMinus12Long { get => _vwapMinus12Long; set { _vwapMinus12Long = value; RecalculateValues(); } }

        [Display(Name = "-1-2 SD Short", GroupName = "VWAP Zones", Order = 77), Parameter]
        public bool VwapMinus12Short { get => _vwapMinus12Short; set { _vwapMinus12Short = value; RecalculateValues(); } }

        [Display(Name = "+2-3 SD Long", GroupName = "VWAP Zones", Order = 78), Parameter]
        public bool VwapPlus23Long { get => _vwapPlus23Long; set { _vwapPlus23Long = value; RecalculateValues(); } }

        [Display(Name = "+2-3 SD Short", GroupName = "VWAP Zones", Order = 79), Parameter]
        public bool VwapPlus23Short { get => _vwapPlus23Short; set { _vwapPlus23Short = value; RecalculateValues(); } }

        [Display(Name = "-2-3 SD Long", GroupName = "VWAP Zones", Order = 80), Parameter]
        public bool VwapMinus23Long { get => _vwapMinus23Long; set { _vwapMinus23Long = value; RecalculateValues(); } }

        [Display(Name = "-2-3 SD Short", GroupName = "VWAP Zones", Order = 81), Parameter]
        public bool VwapMinus23Short { get => _vwapMinus23Short; set { _vwapMinus23Short = value; RecalculateValues(); } }

        /// <summary>
        /// The "Beyond" toggles cover the area outside the third band on each side.
        /// </summary>
        [Display(Name = "+Beyond Long", GroupName = "VWAP Zones", Order = 82), Parameter]
        public bool VwapPlusBeyondLong { get => _vwapPlusBeyondLong; set { _vwapPlusBeyondLong = value; RecalculateValues(); } }

        [Display(Name = "+Beyond Short", GroupName = "VWAP Zones", Order = 83), Parameter]
        public bool VwapPlusBeyondShort { get => _vwapPlusBeyondShort; set { _vwapPlusBeyondShort = value; RecalculateValues(); } }

        [Display(Name = "-Beyond Long", GroupName = "VWAP Zones", Order = 84), Parameter]
        public bool VwapMinusBeyondLong { get => _vwapMinusBeyondLong; set { _vwapMinusBeyondLong = value; RecalculateValues(); } }

        [Display(Name = "-Beyond Short", GroupName = "VWAP Zones", Order = 85), Parameter]
        public bool VwapMinusBeyondShort { get => _vwapMinusBeyondShort; set { _vwapMinusBeyondShort = value; RecalculateValues(); } }

        // ===== Volume/Delta Filter =====

        [Display(Name = "Enable Volume Filter", GroupName = "Volume & Delta", Order = 90), Parameter]
        public bool EnableVolumeFilter
        {
            get => _enableVolumeFilter;
            // Turning the volume filter on or off re-runs RecalculateValues even when
            // MinTotalVolume is unchanged.
            set { if (value != _enableVolumeFilter) { _enableVolumeFilter = value; RecalculateValues(); } }
        }

        [Display(Name = "Min Total Volume (bars 1-5)", GroupName = "Volume & Delta", Order = 91), Parameter]
        public decimal MinTotalVolume
        {
            get => _minTotalVolume;
            // The floor makes -100 store 0, which accepts any total volume.
            set { decimal v = value < 0 ? 0 : value; if (v != _minTotalVolume) { _minTotalVolume = v; RecalculateValues(); } }
        }

        [Display(Name = "Enable Delta Long Filter", GroupName = "Volume & Delta", Order = 92), Parameter]
        public bool EnableDeltaLongFilter
        {
            get => _enableDeltaLongFilter;
            set { if (value != _enableDeltaLongFilter) { _enableDeltaLongFilter = value; RecalculateValues(); } }
        }

        [Display(Name = "Delta Long Min Threshold (e.g. +500)", GroupName = "Volume & Delta", Order = 93), Parameter]
        public decimal DeltaLongMinThreshold
        {
            get => _deltaLongMinThreshold;
            // No clamp is applied here, so a negative minimum such as -200 is stored as is.
            set { if (value != _deltaLongMinThreshold) { _deltaLongMinThreshold = value; RecalculateValues(); } }
        }

        [Display(Name = "Enable Delta Short Filter", GroupName = "Volume & Delta", Order = 94), Parameter]
        public bool EnableDeltaShortFilter
        {
            get => _enableDeltaShortFilter;
            set { if (value != _enableDeltaShortFilter) { _enableDeltaShortFilter = value; RecalculateValues(); } }
        }

        [Display(Name = "Delta Short Max Threshold (e.g. -500)", GroupName = "Volume & Delta", Order = 95), Parameter]
        public decimal DeltaShortMaxThreshold
        {
            get => _deltaShortMaxThreshold;
            // This threshold is stored unclamped, so a positive value such as +300 is stored as
            // is.
            set { if (value != _deltaShortMaxThreshold) { _deltaShortMaxThreshold = value; RecalculateValues(); } }
        }

        // ===== Footprint Filters =====

        [Display(Name = "Footprint Filter Mode", GroupName = "Footprint Filters", Order = 130), Parameter]
        public FootprintFilterMode FootprintFilterMode
        {
            get => _footprintFilterMode;
            set
            {
                // Footprint settings call ResetFootprintCache instead of
                // RecalculateValues, so changing them does not trigger a full recalculation from
                // these setters.
                if (value != _footprintFilterMode)
                {
                    // The footprint mode is stored before the cache reset, so cached results are
                    // dropped only after the new mode is in place.
                    _footprintFilterMode = value;
                    ResetFootprintCache();
                }
            }
        }

        [Display(Name = "Imbalance Ratio %", GroupName = "Footprint Filters", Order = 131), Parameter]
        public decimal ImbalanceRatioPct
        {
            get => _imbalanceRatioPct;
            set
            {
                // A ratio below 100 is raised to 100, so 80 is stored as 100.
                decimal v = value < 100 ? 100 : value;
                if (v != _imbalanceRatioPct)
                {
                    _imbalanceRatioPct = v;
                    ResetFootprintCache();
                }
            }
        }

        [Display(Name = "Min Imbalance Volume", GroupName = "Footprint Filters", Order = 132), Parameter]
        public decimal MinImbalanceVolume
        {
            get => _minImbalanceVolume;
            set
            {
                // Negative minimum imbalance volumes are stored as 0 before the change check.
                decimal v = value < 0 ? 0 : value;
                if (v != _minImbalanceVolume)
                {
                    _minImbalanceVolume = v;
                    ResetFootprintCache();
                }
            }
        }

        /// <summary>
        /// The Range attribute states 1..20 for the property grid, and the setter enforces it as
        /// well: 25 stores 20 and 0 stores 1. The grid position follows Order 142, not the place in
        /// this file.
        /// </summary>
        [Display(Name = "Stacked Imbalance Levels", GroupName = "Footprint Filters", Order = 142), Parameter]
        [Range(1, 20)]
        public int StackedImbalanceLevels
        {
            get => _stackedImbalanceLevels;
            set
            {
                // Min(20, value) caps the value first and Max(1, ...) then floors it.
                int v = Math.Max(1, Math.Min(20, value));
                if (v != _stackedImbalanceLevels)
                {
                    _stackedImbalanceLevels = v;
                    ResetFootprintCache();
                }
            }
        }

        [Display(Name = "Imbalance Lookback Bars", GroupName = "Footprint Filters", Order = 134), Parameter]
        public int ImbalanceLookbackBars
        {
            get => _imbalanceLookbackBars;
            // A lookback of 0 or less becomes 1 bar, so at least the current bar is examined.
            set { int v = value < 1 ? 1 : value; if (v != _imbalanceLookbackBars) { _imbalanceLookbackBars = v; ResetFootprintCache(); } }
        }

        [Display(Name = "Absorption Lookback Bars", GroupName = "Footprint Filters", Order = 135), Parameter]
        public int AbsorptionLookbackBars
        {
            get => _absorptionLookbackBars;
            // The same 1-bar floor applies to the absorption lookback.
            set { int v = value < 1 ? 1 : value; if (v != _absorptionLookbackBars) { _absorptionLookbackBars = v; ResetFootprintCache(); } }
        }

        [Display(Name = "Absorption Edge %", GroupName = "Footprint Filters", Order = 136), Parameter]
        public decimal AbsorptionEdgePct
        {
            get => _absorptionEdgePct;
            set
            {
                // A non-positive value resets to the 25 default rather than to a minimum, and
                // values above 50 cap at 50. For example, 0 or -10 stores 25, 60 stores 50, and
                // 0.5 is kept.
                decimal v = value <= 0 ? 25m : value > 50 ? 50m : value;
                if (v != _absorptionEdgePct)
                {
                    _absorptionEdgePct = v;
                    ResetFootprintCache();
                }
            }
        }

        [Display(Name = "Min Absorption Volume", GroupName = "Footprint Filters", Order = 137), Parameter]
        public decimal MinAbsorptionVolume
        {
            get => _minAbsorptionVolume;
            // Negative minimum absorption volumes become 0.
            set { decimal v = value < 0 ? 0 : value; if (v != _minAbsorptionVolume) { _minAbsorptionVolume = v; ResetFootprintCache(); } }
        }

        [Display(Name = "Absorption Close Reject %", GroupName = "Footprint Filters", Order = 138), Parameter]
        public decimal AbsorptionCloseRejectPct
        {
            get => _absorptionCloseRejectPct;
            // The value is clamped to the percent range: -5 stores 0 and 120 stores 100.
            set { decimal v = value < 0 ? 0 : value > 100 ? 100 : value; if (v != _absorptionCloseRejectPct) { _absorptionCloseRejectPct = v; ResetFootprintCache(); } }
        }

        [Display(Name = "Use Delta Confirm For Absorption", GroupName = "Footprint Filters", Order = 139), Parameter]
        public bool UseDeltaConfirmForAbsorption
        {
            get => _useDeltaConfirmForAbsorption;
            set
            {
                if (value != _useDeltaConfirmForAbsorption)
                {
                    _useDeltaConfirmForAbsorption = value;
                    // Toggling delta confirmation clears cached footprint results so that bars are
                    // judged again under the new rule.
                    ResetFootprintCache();
                }
            }
        }

        [Display(Name = "Show Footprint Markers", GroupName = "Footprint Filters", Order = 140), Parameter]
        public bool ShowFootprintMarkers
        {
            get => _showFootprintMarkers;
            set
            {
                if (value != _showFootprintMarkers)
                {
                    _showFootprintMarkers = value;
                    // Showing or hiding markers only prunes the marker set and does not reset the
                    // footprint cache.
                    PruneOldMarkers();
                }
            }
        }


        [Display(Name = "Footprint Fail Open", GroupName = "Footprint Filters", Order = 141), Parameter]
        public bool FootprintFailOpen
        {
            get => _footprintFailOpen;
            set
            {
                if (value != _footprintFailOpen)
                {
                    _footprintFailOpen = value;
                    // Changing the fail-open choice clears the footprint cache so that earlier
                    // pass or fail results are not reused.
                    ResetFootprintCache();
                }
            }
        }


        /// <summary>
        /// The Range attribute gives 0..100000, but the setter enforces only the lower bound of 0.
        /// </summary>
        [Display(Name = "FP Marker Lookback Bars", GroupName = "Footprint Filters", Order = 180), Parameter]
        [Range(0, 100000)]
        public int FootprintMarkerLookbackBars
        {
            get => _footprintMarkerLookbackBars;
            set
            {
                int v = Math.Max(0, value);
                if (_footprintMarkerLookbackBars != v)
                {
                    _footprintMarkerLookbackBars = v;
                    // A new lookback immediately prunes markers against the new bar count.
                    PruneOldMarkers();
                }
            }
        }

        /// <summary>
        /// Browsable(false) hides this setting from the property grid while it stays a Parameter.
        /// Like the other retry settings, a change only redraws the chart.
        /// </summary>
        [Display(Name = "Enable Fast Footprint Retry", GroupName = "Footprint Filters", Order = 181), Parameter, Browsable(false)]
        public bool EnableFastFootprintRetry
        {
            get => _enableFastFootprintRetry;
            set { if (_enableFastFootprintRetry != value) { _enableFastFootprintRetry = value; RedrawChart(); } }
        }

        [Display(Name = "Footprint Retry Interval Ms", GroupName = "Footprint Filters", Order = 182), Parameter, Browsable(false)]
        [Range(50, 5000)]
        public int FootprintRetryIntervalMs
        {
            get => _footprintRetryIntervalMs;
            // Values are clamped to 50..5000 ms, so 10 stores 50 and 9000 stores 5000.
            set { int v = Math.Max(50, Math.Min(5000, value)); if (_footprintRetryIntervalMs != v) { _footprintRetryIntervalMs = v; RedrawChart(); } }
        }

        [Display(Name = "Max Footprint Retry Count", GroupName = "Footprint Filters", Order = 183), Parameter, Browsable(false)]
        [Range(1, 100)]
        public int MaxFootprintRetryCount
        {
            get => _maxFootprintRetryCount;
            // Values are clamped to 1..100 retries, so 0 stores 1.
            set { int v = Math.Max(1, Math.Min(100, value)); if (_maxFootprintRetryCount != v) { _maxFootprintRetryCount = v; RedrawChart(); } }
        }

        [Display(Name = "Max Delayed Entry Bars", GroupName = "Footprint Filters", Order = 184), Parameter, Browsable(false)]
        [Range(0, 10)]
        public int MaxDelayedEntryBars
        {
            get => _maxDelayedEntryBars;
            // 0 allows no delayed bars and 15 is capped at 10.
            set { int v = Math.Max(0, Math.Min(10, value)); if (_maxDelayedEntryBars != v) { _maxDelayedEntryBars = v; RedrawChart(); } }
        }

        [Display(Name = "Footprint Retry Recent Bars", GroupName = "Footprint Filters", Order = 185), Parameter, Browsable(false)]
        [Range(1, 50)]
        public int FootprintRetryRecentBars
        {
            get => _footprintRetryRecentBars;
            // Values are clamped to 1..50 recent bars.
            set { int v = Math.Max(1, Math.Min(50, value)); if (_footprintRetryRecentBars != v) { _footprintRetryRecentBars = v; RedrawChart(); } }
        }

        [Display(Name = "Empty Cluster = Data Not Ready", GroupName = "Footprint Filters", Order = 186), Parameter]
        public bool TreatEmptyClusterAsDataNotReady
        {
            get => _treatEmptyClusterAsDataNotReady;
            // This setting is visible in the grid, unlike its retry neighbours, but a change
            // likewise only redraws the chart.
            set { if (_treatEmptyClusterAsDataNotReady != value) { _treatEmptyClusterAsDataNotReady = value; RedrawChart(); } }
        }

        [Display(Name = "Draw Delayed Footprint Markers", GroupName = "Footprint Filters", Order = 187), Parameter, Browsable(false)]
        public bool DrawDelayedFootprintMarkers
        {
            get => _drawDelayedFootprintMarkers;
            set { if (_drawDelayedFootprintMarkers != value) { _drawDelayedFootprintMarkers = value; RedrawChart(); } }
        }

        [Display(Name = "Allow Delayed Footprint Entry", GroupName = "Footprint Filters", Order = 188), Parameter, Browsable(false)]
        public bool AllowDelayedFootprintEntry
        {
            get => _allowDelayedFootprintEntry;
            // A change only redraws the chart and does not recalculate or reset the footprint
            // cache.
            set { if (_allowDelayedFootprintEntry != value) { _allowDelayedFootprintEntry = value; RedrawChart(); } }
        }

        [Display(Name = "Max Delayed Entry Deviation Ticks", GroupName = "Footprint Filters", Order = 189), Parameter, Browsable(false)]
        [Range(0, 100)]
        public int MaxDelayedEntryDeviationTicks
        {
            get => _maxDelayedEntryDeviationTicks;
            // Values are clamped to 0..100 ticks, so -3 stores 0.
            set { int v = Math.Max(0, Math.Min(100, value)); if (_maxDelayedEntryDeviationTicks != v) { _maxDelayedEntryDeviationTicks = v; RedrawChart(); } }
        }

        // ===== Display Stats =====

        [Display(Name = "Stats Display Mode", GroupName = "Display", Order = 10), Parameter]
        public StatsDisplayMode StatsDisplayMode
        {
            get => statsDisplayMode;
            // A display-mode change only redraws and recalculates nothing.
            set { if (statsDisplayMode != value) { statsDisplayMode = value; RedrawChart(); } }
        }

        [Display(Name = "Label Color", GroupName = "Display", Order = 100), Parameter]
        public Color LabelColor { get => _labelColor; set => _labelColor = value; }

        [Display(Name = "Label Font Size", GroupName = "Display", Order = 101), Parameter]
        public int LabelSize { get => _labelSize; set => _labelSize = value; }

        [Display(Name = "Equity Curve", GroupName = "Display", Order = 102), Parameter]
        public EquityCurveDisplayMode EquityCurveDisplay
        {
            get => equityCurveDisplayMode;
            set
            {
                if (value != equityCurveDisplayMode)
                {
                    equityCurveDisplayMode = value;
                    // The panel layout is applied before RecalculateValues, so the recalculation
                    // runs with the new panel arrangement in place.
                    ApplyPanelLayout();
                    RecalculateValues();
                }
            }
        }




        [Display(Name = "Trade Line Width", GroupName = "Display", Order = 110), Parameter]
        public int TradeLineWidth
        {
            get => _tradeLineWidth;
            // Values are clamped to 1..5 pixels (0 stores 1, 9 stores 5). Series styles are
            // applied before the recalculation.
            set { int v = value < 1 ? 1 : (value > 5 ? 5 : value); if (v != _tradeLineWidth) { _tradeLineWidth = v; ApplySeriesStyles(); RecalculateValues(); } }
        }

        [Display(Name = "Line Length (bars)", GroupName = "Display", Order = 111), Parameter]
        public int LineLength
        {
            get => _lineLength;
            set
            {
                // A length below 1 is stored as 1 bar.
                int v = value < 1 ? 1 : value;
                if (_lineLength != v) { _lineLength = v; RecalculateValues(); }
            }
        }

        [Display(Name = "Show Trade Lines", GroupName = "Display", Order = 112), Parameter]
        public bool ShowTradeLines
        {
            get => _showTradeLines;
            // Like the equity curve setting, this one re-applies the panel layout before
            // recalculating.
            set { if (value != _showTradeLines) { _showTradeLines = value; ApplyPanelLayout(); RecalculateValues(); } }
        }

        #endregion

    }
}
