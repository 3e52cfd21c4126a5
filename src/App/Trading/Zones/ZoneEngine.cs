/*
 * Builds fifteen-minute bars from a stream of one-minute bars and finds price zones at the origin
 * of strong fifteen-minute legs. Each live zone then goes through a one-minute sequence of touch,
 * sweep, reaction, displacement, structure shift and confirmation, which ends in entry, chase or
 * rejection events. ProcessBar is the only bar entry point: it updates the one-minute ATR and
 * swings, advances zone lifecycles, and closes the fifteen-minute bar whenever its quarter-hour
 * bucket ends. Closing that bar in turn updates session levels and breaks, then confirms, detects
 * and invalidates zones. Both timeframes share the zones list, the swing lists and the two ATRs,
 * so the order of steps inside ProcessBar and Close15mBar matters. When TrackingEnabled is set,
 * each stage decision is also appended to Signals and Setups, and ExportState/ImportState carry
 * zones from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones {
    /// <summary>
    /// Every bar-driven method mutates shared lists, counters and ATRs, so calls must arrive from
    /// one caller in time order; ProcessBar drops any bar whose time is not later than the last one
    /// accepted.
    /// </summary>
    public sealed class ZoneEngine {
        /// <summary>
        /// Period of the Wilder-style ATR on both timeframes: the first 14 true ranges are averaged
        /// to seed it, and after that each new range is blended in as (atr * 13 + tr) / 14.
        /// </summary>
        public const int AtrLength = 14;
        /// <summary>
        /// Minimum leg move, measured from the leg's first open to the current close, in
        /// fifteen-minute ATRs; with an ATR of 10 a leg must move at least 8 points before
        /// DetectZones looks at it.
        /// </summary>
        public const double ImpulseRatio = 0.8;
        public const int ReactionCheckBars = 3;
        /// <summary>
        /// Minimum body of a displacement bar inside a leg, in ATRs; FindDisplacementBar also
        /// requires the body to be at least 0.6 of the bar's range.
        /// </summary>
        public const double MinBodyRatio = 0.55;
        public const double LegRatioThreshold = 0.6;
        /// <summary>
        /// A fifteen-minute close must clear a swing level by this many ATRs to count as a break;
        /// with ATR 20, a swing high at 100 needs a close of 102 or more.
        /// </summary>
        public const double BreakBufferRatio = 0.1;
        public const double FvgMinGapRatio = 0.08;
        public const double DisplacementRatio = 0.6;
        public const int SwingLookback = 2;
        /// <summary>
        /// Number of fifteen-minute bars, ending at the detection bar, whose high-low range is used
        /// to place a new zone's midpoint in CreateZone.
        /// </summary>
        public const int ZoneLookbackBars = 96;
        /// <summary>
        /// How far back, in fifteen-minute bars before the origin, the sweep and displacement scans
        /// look for levels; session levels are also pruned at this age plus 10 bars.
        /// </summary>
        public const int SweepLookbackBars = 96;
        /// <summary>
        /// Count of fifteen-minute bars before the leg whose median volume normalises leg volume;
        /// CreateZone takes the median as the mean of sorted elements 9 and 10, which is only the
        /// median while this stays 20.
        /// </summary>
        public const int MedianWindow = 20;
        /// <summary>
        /// Age limit, in fifteen-minute bars, for swing levels that FindTarget may use; swings
        /// older than this plus 10 bars are removed after each fifteen-minute close.
        /// </summary>
        public const int LevelLookbackBars = 480;
        public const double WickRatioLimit = 1.2;
        /// <summary>
        /// Distance, in creation-time ATRs, that a close must move away from a zone's near edge
        /// before a later return counts as a touch; with SlopeValue 10 that is 2 points.
        /// </summary>
        public const double TouchThresholdRatio = 0.2;
        /// <summary>
        /// A touch whose count exceeds this kills the zone instead of starting a lifecycle, so the
        /// sixth touch is fatal.
        /// </summary>
        public const int MaxTouches = 5;
        /// <summary>
        /// One-minute bars allowed in phases 4 and 5, counted from the reaction bar, before
        /// AdvanceLifecycle resets the zone.
        /// </summary>
        public const int ZoneMaxAgeBars = 30;
        /// <summary>
        /// One-minute bars allowed from the touch bar while the zone is still in phase 2 or 3.
        /// </summary>
        public const int NoReactionBars = 30;
        /// <summary>
        /// One-minute bars allowed after the structure-shift bar for a confirmation bar to appear
        /// in phase 6.
        /// </summary>
        public const int ConfirmationBars = 3;
        public const double ZoneRiskRatio = 0.6;
        public const double MinRiskRewardRatio = 0.6;
        public const double ZoneEntryFraction = 0.3;
        public const double SwingRangeMultiplier = 2d;
        public const int SweepClusterSize = 2;
        public const double MaxRiskPoints = 500d;
        public const double ReactionTolerancePoints = 20d;
        public const double SpreadMultiplier = 2d;
        public const int LegBarCount = 3;
        public const int ZoneStatusNew = 0;
        public const int ZoneStatusActive = 1;
        public const int PhaseTwo = 2;
        public const int PhaseThree = 3;
        public const int PhaseFour = 4;
        public const int PhaseFive = 5;
        public const int PhaseSix = 6;
        public const int PhaseSeven = 7;
        public const int PhaseEight = 8;
        public const int PhaseNine = 9;
        public const int PhaseTen = 10;
        public const int SlotZero = 0;
        public const int SlotOne = 1;
        public const int SlotTwo = 2;
        public const int SlotThree = 3;
        public const int SlotFour = 4;
        public const int SlotFive = 5;
        public const int SlotSix = 6;
        public const int SlotSeven = 7;
        public const int SlotEight = 8;
        public const int SlotNine = 9;
        /// <summary>
        /// Capacity of the one-minute ring buffer; Bar1At returns null for bars more than 256
        /// behind the newest, so any one-minute lookback has to stay inside this window.
        /// </summary>
        private const int BarRingSize = 256;

        /// <summary>
        /// Caller-set direction; when it is non-zero and equals the zone direction, EvaluateEntry
        /// can label an entry with the StringResources.ajw() event type, together with
        /// ReferenceTime and ReferenceZoneKey.
        /// </summary>
        public int ActiveSide;
        /// <summary>
        /// Turns on trace output into Signals and Setups; a zone only gets a Label, and so passes
        /// IsTraced, when this is set at the time CreateZone builds it.
        /// </summary>
        public bool TrackingEnabled;
        /// <summary>
        /// Either this flag or Options.ConfirmedMss switches on StrictGating, which changes stage
        /// bookkeeping and which risk traces are written.
        /// </summary>
        public bool SessionOverride;
        /// <summary>
        /// Absolute number of the first element still held in bars15 after trimming; Bar15At
        /// subtracts it to turn a bar number into a list slot.
        /// </summary>
        private int barOffset;
        private int barCount15;
        /// <summary>
        /// Fifteen-minute bar being built from one-minute bars; it is null between a close and the
        /// next one-minute bar.
        /// </summary>
        private ZoneMetrics pending15;
        /// <summary>
        /// Quarter-hour end time that pending15 belongs to; a one-minute bar with a different
        /// bucket forces the pending bar to close first.
        /// </summary>
        private DateTime pendingBucket;
        /// <summary>
        /// Seed sum and count for the fifteen-minute ATR, used only until 14 ranges have been
        /// collected.
        /// </summary>
        private double atrSeedSum15;
        private int atrSeedCount15;
        /// <summary>
        /// Side of the most recent fifteen-minute break; a break on the opposite side gets
        /// StringResources.Qy() as its reason, a repeat on the same side gets sd().
        /// </summary>
        private int lastBreakDirection;
        /// <summary>
        /// Number of one-minute bars stored so far, which is also the index the next bar receives.
        /// </summary>
        private int barCount1;
        private double atrSeedSum1;
        private int atrSeedCount1;
        /// <summary>
        /// Code of the session whose high and low are being accumulated; UpdateSessionLevels
        /// publishes them as levels when the code or session date changes.
        /// </summary>
        private int sessionCode;
        private double sessionHigh;
        private double sessionLow;
        /// <summary>
        /// Running high and low of the current session day, published as a pair of levels when the
        /// session date changes.
        /// </summary>
        private double dayHigh;
        private double dayLow;
        private bool sessionOpen;
        private bool dayOpen;

        /// <summary>
        /// EvaluateEntry places the stop twice this many price units beyond the deepest anchor, so
        /// the default 0.25 puts it 0.5 beyond.
        /// </summary>
        public double StopBufferRatio = 0.25;
        /// <summary>
        /// Multipliers used by RiskTier and by the entry event's reported risk figures: risk times
        /// RiskTierOne, and risk times RiskTierTwo times 3.
        /// </summary>
        public double RiskTierOne = 20d;
        public double RiskTierTwo = 2d;
        /// <summary>
        /// Number of session days a zone may live through; MssCount (one-minute side) and Offset
        /// (fifteen-minute side) both start at 1, and a zone is killed or closed when either
        /// exceeds this.
        /// </summary>
        public int MaxRetests = 2;
        /// <summary>
        /// Only zones whose sweep time (Reference) is later than this can produce a scale-in event
        /// type.
        /// </summary>
        public DateTime ReferenceTime = DateTime.MinValue;
        /// <summary>
        /// Id of a zone looked up with FindZone; if that zone was killed with grade 7 by one of the
        /// two close-through reasons, the scale-in event type is suppressed.
        /// </summary>
        public string ReferenceZoneKey = StringResources.B();
        /// <summary>
        /// Copied into scale-in entry events as the opportunity id; SecondaryNote becomes the leg
        /// id and SequenceNumber + 1 is appended to the category.
        /// </summary>
        public string PrimaryNote = StringResources.B();
        public string SecondaryNote = StringResources.B();
        public int SequenceNumber = 1;
        /// <summary>
        /// Risk budget that both tier tests compare against; with the defaults, risks up to 25
        /// points fall in the first tier and up to about 83.3 in the second.
        /// </summary>
        public double RiskThreshold = 500d;
        public EntryPreset Options = EntryPreset.Create();
        /// <summary>
        /// Trace records appended by AddTrace; this class only ever appends to Signals and Setups
        /// and never clears them.
        /// </summary>
        public readonly List<TraceRecord> Signals = new List<TraceRecord>();
        public readonly List<ZoneEvaluation> Setups = new List<ZoneEvaluation>();
        /// <summary>
        /// Published session and day highs and lows, marked taken by later fifteen-minute bars and
        /// pruned after SweepLookbackBars plus 10 bars.
        /// </summary>
        private readonly List<TouchState> sessionLevels = new List<TouchState>();
        /// <summary>
        /// Zones that passed CreateZone's gates, plus imported ones; zones with Dead set stay here
        /// until four days after their ReactionAt.
        /// </summary>
        private readonly List<ZoneSnapshot> zones = new List<ZoneSnapshot>();
        /// <summary>
        /// Closed fifteen-minute bars, trimmed in blocks of 500 once more than 1500 are held.
        /// </summary>
        private readonly List<ZoneMetrics> bars15 = new List<ZoneMetrics>();
        /// <summary>
        /// NaN until 14 fifteen-minute true ranges have been seen; consumers check for NaN rather
        /// than for zero.
        /// </summary>
        private double atr15 = double.NaN;
        private double prevClose15 = double.NaN;
        /// <summary>
        /// Fifteen-minute swing highs (Phase 1) and lows (Phase -1); LastIndex marks the first bar
        /// that traded through a swing, PrevIndex the bar whose close broke it by the buffer.
        /// </summary>
        private readonly List<TouchState> swings15 = new List<TouchState>();
        /// <summary>
        /// The last 20 fifteen-minute breaks, searched by FindBreak for a break inside a candidate
        /// leg.
        /// </summary>
        private readonly List<BreakCandidate> breaks = new List<BreakCandidate>();
        /// <summary>
        /// Per side (index 1 bullish, 0 bearish), the fifteen-minute bar where a zone was last
        /// created; DetectZones will not build a leg that starts at or before it.
        /// </summary>
        private readonly int[] lastZoneBar = new int[] { -1, -1 };
        /// <summary>
        /// Ring of the last 256 one-minute bars, indexed by bar index modulo the size; Bar1At
        /// guards against reading a slot that has already been overwritten.
        /// </summary>
        private readonly ZoneMetrics[] bars1 = new ZoneMetrics[BarRingSize];
        private double atr1 = double.NaN;
        private double prevClose1 = double.NaN;
        /// <summary>
        /// One-minute swing highs and lows, each capped at the 60 most recent; phase 2 sweeps and
        /// phase 5 structure levels are taken from them.
        /// </summary>
        private readonly List<TouchState> swingHighs1 = new List<TouchState>();
        private readonly List<TouchState> swingLows1 = new List<TouchState>();
        private DateTime lastBarTime = DateTime.MinValue;
        /// <summary>
        /// Time read from the ImportState header; imported zones carry HasDisplacement and are
        /// skipped until a bar later than this arrives.
        /// </summary>
        private DateTime restoreTime = DateTime.MinValue;
        private DateTime sessionDate = DateTime.MinValue;
        private DateTime dayDate = DateTime.MinValue;

        /// <summary>
        /// Labels for zone Grade values 0 to 10, read through StageLabel.
        /// </summary>
        private static readonly string[] stateLabels = new string[] {
            StringResources.yz(), StringResources.alg(), StringResources.alH(), StringResources.SY(),
            StringResources.aKN(), StringResources.alh(), StringResources.alI(), StringResources.ali(),
            StringResources.alJ(), StringResources.abp(), StringResources.akJ()
        };
        /// <summary>
        /// Labels for lifecycle phases 0 to 9, read through ReasonLabel.
        /// </summary>
        private static readonly string[] phaseLabels = new string[] {
            StringResources.B(), StringResources.aKG(), StringResources.alj(), StringResources.aKm(),
            StringResources.aKN(), StringResources.aKQ(), StringResources.aKs(), StringResources.alK(),
            StringResources.ajv(), StringResources.akJ()
        };
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public ZoneEngine() {
        }

        /// <summary>
        /// Buckets a risk in points into three tiers. With the defaults, risk 4 gives 80 &lt;= 500
        /// and returns wr(); risk 40 gives 800 &gt; 500 but 240 &lt;= 500 and returns Tv(); risk 90
        /// gives 540 and 540, so it returns wS().
        /// </summary>
        private string RiskTier(double risk) {
            if (risk * RiskTierOne <= RiskThreshold) return StringResources.wr();
            if (risk * RiskTierTwo * 3d <= RiskThreshold) return StringResources.Tv();
            return StringResources.wS();
        }

        /// <summary>
        /// True when SessionOverride or Options.ConfirmedMss is set; it picks the stage bookkeeping
        /// in CurrentStage, gates the displacement and risk traces, and stops ReportEntryRejections
        /// from tracing risk-blocked events twice.
        /// </summary>
        private bool StrictGating {
            get { return SessionOverride || Options.ConfirmedMss; }
        }

        public List<TouchState> SessionLevels { get { return sessionLevels; } }

        /// <summary>
        /// Static form of RiskTier with the default multipliers 20 and 2 written in and the
        /// threshold passed in; it gives different tiers from RiskTier once RiskTierOne or
        /// RiskTierTwo are changed.
        /// </summary>
        public static string RiskTierLabel(double risk, double threshold) {
            if (risk * 20d <= threshold) return StringResources.wr();
            if (risk * 2d * 3d <= threshold) return StringResources.Tv();
            return StringResources.wS();
        }

        /// <summary>
        /// Any grade outside 0..10 falls back to StringResources.Ce() instead of throwing.
        /// </summary>
        public static string StageLabel(int state) {
            if (state < 0 || state >= stateLabels.Length) return StringResources.Ce();
            return stateLabels[state];
        }

        /// <summary>
        /// Any phase outside 0..9 falls back to StringResources.Ce().
        /// </summary>
        public static string ReasonLabel(int phase) {
            if (phase < 0 || phase >= phaseLabels.Length) return StringResources.Ce();
            return phaseLabels[phase];
        }

        /// <summary>
        /// Maps a lifecycle phase to the zone Grade stored by SetPhase: 9 gives 10, 1 gives 2, 2
        /// and 3 (and anything lower) give 3, 4 gives 4, 5 and 6 give 5, and 7, 8 and everything
        /// above 9 give 6.
        /// </summary>
        private static int GradeForPhase(int phase) {
            if (phase == 9) return 10;
            if (phase == 1) return 2;
            if (phase <= 3) return 3;
            if (phase == 4) return 4;
            if (phase <= 6) return 5;
            return 6;
        }

        /// <summary>
        /// Maps a touch number to a label: zero or below gives B(), 1 and 2 have their own labels,
        /// and every touch from 3 upward shares ajs().
        /// </summary>
        public static string SideLabel(int touch) {
            if (touch <= 0) return StringResources.B();
            switch (touch) {
                case 2: return StringResources.ajT();
                case 1: return StringResources.sF();
            }
            return StringResources.ajs();
        }

        public List<ZoneSnapshot> Zones { get { return zones; } }
        public double BarAtr { get { return atr15; } }
        public double PeriodAtr { get { return atr1; } }
        public DateTime LastBarTime { get { return lastBarTime; } }

        /// <summary>
        /// Sessions roll at 18:00: a bar strictly after 18:00 belongs to the next calendar date, so
        /// 18:15 on one day and 10:00 on the following day share a session date, while exactly
        /// 18:00 stays on its own date.
        /// </summary>
        public static DateTime SessionDate(DateTime t) {
            return t.TimeOfDay > new TimeSpan(18, 0, 0) ? t.Date.AddDays(1) : t.Date;
        }

        /// <summary>
        /// Rounds the time of day up to the next quarter hour and ignores seconds: 09:01 gives
        /// 09:15, 09:15 stays 09:15, 09:15:30 also gives 09:15, and 23:50 gives 1440 minutes, i.e.
        /// midnight of the next day.
        /// </summary>
        private static DateTime CeilToQuarterHour(DateTime t) {
            int minutes = t.Hour * 60 + t.Minute;
            int rounded = (minutes + 14) / 15 * 15;
            return t.Date.AddMinutes(rounded);
        }

        public static DateTime QuarterHourBucket(DateTime t) {
            return CeilToQuarterHour(t);
        }

        /// <summary>
        /// Bar numbers are absolute; this returns null for bars trimmed from the front of bars15 or
        /// not yet closed, so every caller that may reach that far must check for null.
        /// </summary>
        private ZoneMetrics Bar15At(int index) {
            int slot = index - barOffset;
            if (slot < 0 || slot >= bars15.Count) return null;
            return bars15[slot];
        }

        /// <summary>
        /// Returns null for indices not yet stored and for bars more than BarRingSize behind the
        /// newest, whose slot has already been reused.
        /// </summary>
        private ZoneMetrics Bar1At(int index) {
            if (index < 0 || index >= barCount1 || barCount1 - index > BarRingSize) return null;
            return bars1[index % BarRingSize];
        }

        /// <summary>
        /// Picks the value furthest against a zone: the lower for a bullish zone (direction &gt; 0)
        /// and the higher otherwise; a NaN current value is replaced by the new one, e.g. for a
        /// bullish zone MoreExtreme(1, 99, 98.5) gives 98.5.
        /// </summary>
        private static double MoreExtreme(int direction, double current, double value) {
            if (double.IsNaN(current)) return value;
            return direction <= 0 ? Math.Max(current, value) : Math.Min(current, value);
        }

        /// <summary>
        /// Linear search by the zone id kept in Note; it returns the first match and null when
        /// there is none.
        /// </summary>
        private ZoneSnapshot FindZone(string id) {
            for (int i = 0; i < zones.Count; i++) {
                if (zones[i].Note == id) return zones[i];
            }
            return null;
        }

        /// <summary>
        /// Main per-bar entry point; it returns the events produced by this one-minute bar,
        /// including any produced by the fifteen-minute bar it closes.
        /// </summary>
        public List<ZoneRecord> ProcessBar(DateTime time, double open, double high, double low, double close, double volume) {
            List<ZoneRecord> events = new List<ZoneRecord>();
            // Duplicate or out-of-order bars are dropped with an empty event list, so replaying
            // bars already seen does nothing.
            if (time <= lastBarTime) return events;
            lastBarTime = time;
            DateTime bucket = CeilToQuarterHour(time);
            // If the new bar belongs to a later bucket than the pending one, the pending bar is
            // closed first so two quarter hours are never merged.
            if (pending15 != null && pendingBucket != bucket) Close15mBar(events);

            // Throughout the engine, ZoneMetrics stores Span as the open, MinPrice as the high,
            // MaxPrice as the low, MidPrice as the close and Width as the volume; every comparison
            // below relies on that mapping.
            int index = barCount1++;
            ZoneMetrics bar = new ZoneMetrics();
            bar.Rank = index;
            bar.StartTime = time;
            bar.Span = open;
            bar.MinPrice = high;
            bar.MaxPrice = low;
            bar.MidPrice = close;
            bar.Width = volume;
            bars1[index % BarRingSize] = bar;

            bool atrReady = !double.IsNaN(atr1);
            double atrBefore = atr1;
            // Zones are judged against the ATR from before this bar, so the bar's own range never
            // inflates its thresholds; atrReady stays false until 14 one-minute ranges exist, and
            // lifecycles do not advance before then.
            UpdateZonesOnBar1(events, bar, atrReady, atrBefore);

            // The true range of the very first bar is just high minus low, because there is no
            // previous close yet.
            double trueRange = double.IsNaN(prevClose1)
                ? high - low
                : Math.Max(high - low, Math.Max(Math.Abs(high - prevClose1), Math.Abs(low - prevClose1)));
            prevClose1 = close;
            // Seeding: the first 14 ranges are summed and averaged once; after that the Wilder
            // update takes over, e.g. ATR 10 and a range of 24 give (130 + 24) / 14 = 11.
            if (double.IsNaN(atr1)) {
                atrSeedSum1 += trueRange;
                atrSeedCount1++;
                if (atrSeedCount1 >= AtrLength) atr1 = atrSeedSum1 / AtrLength;
            } else {
                atr1 = (atr1 * (AtrLength - 1) + trueRange) / AtrLength;
            }
            // Each bar keeps the ATR as of its own close in Slope, and IsValid records whether
            // that ATR was seeded.
            bar.Slope = atr1;
            bar.IsValid = !double.IsNaN(atr1);

            // A swing is marked taken by the first later bar whose high exceeds it (or whose low
            // undercuts it); only swings that have not been taken can be swept in phase 2.
            for (int i = 0; i < swingHighs1.Count; i++) {
                if (swingHighs1[i].LastIndex < 0 && high > swingHighs1[i].Elapsed) swingHighs1[i].LastIndex = index;
            }
            for (int i = 0; i < swingLows1.Count; i++) {
                if (swingLows1[i].LastIndex < 0 && low < swingLows1[i].Elapsed) swingLows1[i].LastIndex = index;
            }

            // The bar two back becomes a swing high when its high is strictly above the two bars
            // before it and at least as high as the next bar and the current bar, so a swing is
            // known two bars after it prints; highs 10, 11, 13, 12, 12 make 13 a swing high.
            if (index >= 4) {
                ZoneMetrics pivot = Bar1At(index - 2);
                ZoneMetrics left1 = Bar1At(index - 3);
                ZoneMetrics left2 = Bar1At(index - 4);
                ZoneMetrics right = Bar1At(index - 1);
                if (pivot.MinPrice > left1.MinPrice && pivot.MinPrice > left2.MinPrice && pivot.MinPrice >= right.MinPrice && pivot.MinPrice >= high) {
                    TouchState swing = new TouchState();
                    swing.BarIndex = pivot.Rank;
                    swing.Phase = 1;
                    swing.LastSeen = pivot.StartTime;
                    swing.Elapsed = pivot.MinPrice;
                    swingHighs1.Add(swing);
                    // Only the 60 most recent swings per side are kept, oldest first out.
                    if (swingHighs1.Count > 60) swingHighs1.RemoveAt(0);
                }
                if (pivot.MaxPrice < left1.MaxPrice && pivot.MaxPrice < left2.MaxPrice && pivot.MaxPrice <= right.MaxPrice && pivot.MaxPrice <= low) {
                    TouchState swing = new TouchState();
                    swing.BarIndex = pivot.Rank;
                    swing.Phase = -1;
                    swing.LastSeen = pivot.StartTime;
                    swing.Elapsed = pivot.MaxPrice;
                    swingLows1.Add(swing);
                    if (swingLows1.Count > 60) swingLows1.RemoveAt(0);
                }
            }

            // A new fifteen-minute bar is stamped with its bucket end time and starts from this
            // one-minute bar's values.
            if (pending15 == null) {
                ZoneMetrics pending = new ZoneMetrics();
                pending.StartTime = bucket;
                pending.Span = open;
                pending.MinPrice = high;
                pending.MaxPrice = low;
                pending.MidPrice = close;
                pending.Width = volume;
                pending15 = pending;
                pendingBucket = bucket;
            } else {
                // Later bars widen the high and low, overwrite the close and add up the volume;
                // the open stays that of the bucket's first bar.
                pending15.MinPrice = Math.Max(pending15.MinPrice, high);
                pending15.MaxPrice = Math.Min(pending15.MaxPrice, low);
                pending15.MidPrice = close;
                pending15.Width += volume;
            }
            // A bar stamped exactly on a quarter hour is the last of its bucket, so the
            // fifteen-minute bar closes right away; a bar with seconds never matches, and its
            // bucket closes only when the first bar of another bucket arrives.
            if (time == bucket) Close15mBar(events);

            // Competing same-side entries are reduced to one before the rejection traces are
            // written, so the traces see the final event types.
            ResolveCompetingEntries(events);
            if (TrackingEnabled) ReportEntryRejections(events);
            return events;
        }

        /// <summary>
        /// NaN is written as StringResources.B(); other doubles use the ajS() format with the
        /// invariant culture, so log lines do not depend on the machine's locale.
        /// </summary>
        private static string FormatValue(double value) {
            if (double.IsNaN(value)) return StringResources.B();
            return value.ToString(StringResources.ajS(), Invariant);
        }

        /// <summary>
        /// Joins alternating key/value arguments as key=value pairs separated by '|'; a trailing
        /// unpaired argument is ignored. Doubles go through FormatValue, bools become Br()/BR(),
        /// DateTime.MinValue becomes B(), and anything else uses invariant Convert.ToString.
        /// </summary>
        public static string BuildLogLine(params object[] pairs) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2) {
                if (sb.Length > 0) sb.Append('|');
                object value = pairs[i + 1];
                string text;
                if (value is double) {
                    text = FormatValue((double)value);
                } else if (value is bool) {
                    text = (bool)value ? StringResources.Br() : StringResources.BR();
                } else if (value is DateTime) {
                    DateTime stamp = (DateTime)value;
                    text = stamp == DateTime.MinValue ? StringResources.B() : stamp.ToString(StringResources.BQ(), Invariant);
                } else {
                    text = Convert.ToString(value, Invariant);
                }
                sb.Append(pairs[i]).Append('=').Append(text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds one trace record from the profile name and the stage outcome and appends it to
        /// Signals. A passed record always carries MpIzeReject.NONE, and a failed record with no
        /// note falls back to EntryRules.DescribeReject for its text.
        /// </summary>
        private TraceRecord AddTrace(DateTime time, string unit, string candidateId, string zoneId, string opportunityId,
            int direction, string touchLabel, MpIzeStage stage, bool evaluated, bool passed, MpIzeReject reject,
            string note, string values, bool afterFailure) {
            TraceRecord record = new TraceRecord();
            record.Profile = Options.PresetName;
            record.Timestamp = time;
            record.Unit = unit;
            record.CandidateId = candidateId;
            record.InstitutionalZoneId = zoneId;
            record.OpportunityId = opportunityId;
            record.Direction = direction;
            record.TouchBucket = touchLabel;
            record.Stage = stage;
            record.Passed = evaluated;
            record.Evaluated = passed ? StringResources.ajU() : evaluated ? StringResources.ajt() : StringResources.Yy();
            record.Reject = passed ? MpIzeReject.NONE : reject;
            // Gate separates records written after an earlier stage of the same candidate already
            // failed (w()) from the rest (aGy()).
            record.Gate = afterFailure ? StringResources.w() : StringResources.aGy();
            record.HtfLiquidity = values ?? StringResources.B();
            if (passed) {
                record.Values = note ?? StringResources.B();
            } else {
                record.Values = string.IsNullOrEmpty(note) ? EntryRules.DescribeReject(reject) : note;
            }
            Signals.Add(record);
            return record;
        }

        /// <summary>
        /// Tracing is per zone: only zones that received a non-empty Label at creation, while
        /// tracking was on, are traced.
        /// </summary>
        private bool IsTraced(ZoneSnapshot zone) {
            return TrackingEnabled && zone.Label.Length > 0;
        }

        /// <summary>
        /// Copies the zone's quality, liquidity and origin labels onto a trace record so that zone
        /// and touch traces can be grouped by them.
        /// </summary>
        private static TraceRecord AttachZoneInfo(TraceRecord record, ZoneSnapshot zone) {
            record.RejectReason = zone.Marker;
            record.HtfLiquidityClass = zone.Hint;
            record.OriginType = zone.Tag;
            return record;
        }

        /// <summary>
        /// Trace at zone level (unit aju()), carrying no opportunity key or touch label.
        /// </summary>
        private TraceRecord TraceZone(DateTime time, ZoneSnapshot zone, MpIzeStage stage, bool evaluated, bool passed,
            MpIzeReject reject, string note, string values) {
            return AttachZoneInfo(AddTrace(time, StringResources.aju(), zone.Label, zone.Note, StringResources.B(),
                zone.Touches, StringResources.B(), stage, evaluated, passed, reject, note, values, false), zone);
        }

        /// <summary>
        /// Trace at touch level (unit ajV()), keyed by BuildZoneKey of the zone id and the current
        /// touch number Step.
        /// </summary>
        private TraceRecord TraceTouch(DateTime time, ZoneSnapshot zone, MpIzeStage stage, bool evaluated, bool passed,
            MpIzeReject reject, string note, string values) {
            TraceRecord record = AttachZoneInfo(AddTrace(time, StringResources.ajV(), zone.Label, zone.Note,
                BuildZoneKey(zone.Note, zone.Step), zone.Touches, SideLabel(zone.Step), stage, evaluated, passed,
                reject, note, values, false), zone);
            // The zone's Stage moves forward on a pass or on a record that was not evaluated, but
            // stays put on an evaluated failure, so a failed stage does not count as reached.
            if (passed || !evaluated) zone.Stage = stage;
            return record;
        }

        /// <summary>
        /// Writes an entry-stage trace for each entry, risk-blocked or superseded event in the list
        /// that belongs to a labelled zone; ProcessBar calls it after ResolveCompetingEntries so
        /// superseded entries are reported as overlaps.
        /// </summary>
        public void ReportEntryRejections(List<ZoneRecord> events) {
            for (int i = 0; i < events.Count; i++) {
                ZoneRecord ev = events[i];
                if (ev.Zone == null || ev.Zone.Label.Length == 0) continue;
                bool isEntry = ev.Type == StringResources.ajv();
                bool isBlocked = ev.Type == StringResources.Nf();
                bool isSuperseded = ev.Type == StringResources.ajW();
                if (!isEntry && !isBlocked && !isSuperseded) continue;
                // Under StrictGating, EvaluateEntry has already written a RISK_OK failure for
                // blocked entries, so they are skipped here to avoid a second trace.
                if (isBlocked && StrictGating) continue;
                // Events typed as scale-ins by EvaluateEntry are traced at IZ_SCALEIN and get the
                // ajX() note when accepted; all others are traced at IZ_ENTRY.
                bool scaleIn = ev.IZEventType == StringResources.ajw();
                MpIzeReject reject = isEntry ? MpIzeReject.NONE : isBlocked ? MpIzeReject.ZONE_RISK_BLOCKED : MpIzeReject.ZONE_OVERLAP;
                string note = isSuperseded
                    ? StringResources.ajx()
                    : scaleIn && reject == MpIzeReject.NONE ? StringResources.ajX() : StringResources.B();
                string values = BuildLogLine(
                    StringResources.aaY(), ev.EntryPrice, StringResources.aaZ(), ev.StopPrice, StringResources.ajY(), ev.RiskPoints,
                    StringResources.ajy(), ev.Instrument, StringResources.aaJ(), ev.RiskFullUSD,
                    StringResources.ajZ(), ev.IZEventType, StringResources.ajz(), ev.RiskCategory,
                    StringResources.aKA(), ev.LegId);
                AttachZoneInfo(AddTrace(ev.Time, StringResources.ajV(), ev.Zone.Label, ev.InstitutionalZoneId, ev.OpportunityId,
                    ev.Direction, ev.TouchBucket, scaleIn ? MpIzeStage.IZ_SCALEIN : MpIzeStage.IZ_ENTRY, true,
                    reject == MpIzeReject.NONE, reject, note, values, false), ev.Zone);
            }
        }

        /// <summary>
        /// Stage to blame when a lifecycle fails. Without strict gating it is the stage after the
        /// touch, according to EntryRules; with it, a zone waiting for a pullback (phase 9) is
        /// blamed on WAIT_NEW_PULLBACK, and any other zone on the stage after its last recorded
        /// one.
        /// </summary>
        private MpIzeStage CurrentStage(ZoneSnapshot zone) {
            if (!StrictGating) return EntryRules.AdvanceAfterTouch(zone.Stage);
            if (zone.Phase == 9) return MpIzeStage.WAIT_NEW_PULLBACK;
            return EntryRules.NextStage(zone.Stage);
        }

        /// <summary>
        /// Compares stages by EntryRules' rank, so a stage trace is written only while the zone has
        /// not yet recorded that stage or a later one.
        /// </summary>
        private static bool IsBefore(MpIzeStage stage, MpIzeStage other) {
            return EntryRules.StageRank(stage) < EntryRules.StageRank(other);
        }

        /// <summary>
        /// Closes every zone not already closed, using reason aKa(), and returns the resulting
        /// events; zones are marked closed but stay in the list.
        /// </summary>
        public List<ZoneRecord> CollectIdleZones(DateTime time) {
            List<ZoneRecord> events = new List<ZoneRecord>();
            for (int i = 0; i < zones.Count; i++) {
                ZoneSnapshot zone = zones[i];
                if (!zone.IsLate) CloseZone(events, zone, time, StringResources.aKa());
            }
            return events;
        }

        /// <summary>
        /// Closing only sets IsLate and the reason; it does not change Grade, Phase or Dead, and
        /// the event is emitted only when Options.ConfirmedBos is set.
        /// </summary>
        private void CloseZone(List<ZoneRecord> events, ZoneSnapshot zone, DateTime time, string reason) {
            zone.IsLate = true;
            zone.Comment = reason;
            if (Options.ConfirmedBos) {
                ZoneRecord record = AddEvent(events, zone, time, StringResources.aKB(), reason, atr1);
                record.Step = StringResources.B();
            }
        }

        /// <summary>
        /// Writes END_OF_DATA traces for traced zones that are still live. A zone in a lifecycle is
        /// traced at its current stage, a zone never retested at the FVG stage, and a retested zone
        /// that is not locked at FRESH_MITIGATED.
        /// </summary>
        public void ExpireStaleZones(DateTime time) {
            if (!TrackingEnabled) return;
            for (int i = 0; i < zones.Count; i++) {
                ZoneSnapshot zone = zones[i];
                if (zone.Dead || !IsTraced(zone)) continue;
                if (zone.Phase != 0) {
                    TraceTouch(time, zone, CurrentStage(zone), true, false, MpIzeReject.END_OF_DATA, StringResources.B(),
                        BuildLogLine(StringResources.aKb(), ReasonLabel(zone.Phase)));
                    // Setting Stage to IZ_SCALEIN pushes the zone past every touch stage that the
                    // stage comparisons test.
                    zone.Stage = MpIzeStage.IZ_SCALEIN;
                } else if (!zone.IsRetested) {
                    TraceZone(time, zone, MpIzeStage.FVG, true, false, MpIzeReject.END_OF_DATA, StringResources.B(),
                        BuildLogLine(StringResources.aaN(), StageLabel(zone.Grade)));
                    // Both flags are set so a later call does not repeat the FVG or the
                    // FRESH_MITIGATED trace for this zone.
                    zone.IsRetested = zone.IsLocked = true;
                } else if (!zone.IsLocked) {
                    TraceZone(time, zone, MpIzeStage.FRESH_MITIGATED, true, false, MpIzeReject.END_OF_DATA, StringResources.B(),
                        BuildLogLine(StringResources.aaN(), StageLabel(zone.Grade), StringResources.aKC(), zone.Momentum));
                    zone.IsLocked = true;
                }
            }
        }

        /// <summary>
        /// For each side, when a batch holds two or more StringResources.ajv() entries, keeps only
        /// the one with the fewest prior touches; ties keep the earliest in the list because the
        /// comparison is strict.
        /// </summary>
        public void ResolveCompetingEntries(List<ZoneRecord> events) {
            for (int side = 1; side >= -1; side -= 2) {
                ZoneRecord best = null;
                int count = 0;
                for (int i = 0; i < events.Count; i++) {
                    ZoneRecord ev = events[i];
                    if (ev.Type == StringResources.ajv() && ev.Direction == side) {
                        count++;
                        // Example: long entries with TouchCount 2, 0, 0 keep the first of the two
                        // zeros and turn the other two into superseded events.
                        if (best == null || ev.TouchCount < best.TouchCount) best = ev;
                    }
                }
                if (count < 2) continue;
                for (int i = 0; i < events.Count; i++) {
                    ZoneRecord ev = events[i];
                    if (ev.Type != StringResources.ajv() || ev.Direction != side || ReferenceEquals(ev, best)) continue;
                    // Losers are retyped as StringResources.ajW() with the aKc() reason and the
                    // phase-7 step label, which ReportEntryRejections traces as ZONE_OVERLAP.
                    ev.Type = StringResources.ajW();
                    ev.IZBlockedReason = StringResources.aKc();
                    ev.Step = ReasonLabel(7);
                    ZoneSnapshot live = FindZone(ev.InstitutionalZoneId);
                    // EvaluateEntry incremented Bars for each entry it produced; these decrements
                    // undo that for the superseded entries, on the zone found by id and on the
                    // zone object attached to the event.
                    if (live != null && live.Bars > 0) live.Bars--;
                    if (ev.Zone.Bars > 0) ev.Zone.Bars--;
                }
            }
        }

        /// <summary>
        /// Runs the one-minute side of every live zone: restore suspension, session-day limit,
        /// close-through invalidation, penetration tracking, touch detection and then lifecycle
        /// advance.
        /// </summary>
        private void UpdateZonesOnBar1(List<ZoneRecord> events, ZoneMetrics bar, bool atrReady, double atr) {
            DateTime time = bar.StartTime;
            DateTime session = SessionDate(time);
            for (int z = 0; z < zones.Count; z++) {
                ZoneSnapshot zone = zones[z];
                if (zone.Dead) continue;
                // Zones restored by ImportState are frozen until a bar later than restoreTime
                // arrives, so bars already seen in the previous run do not touch them again.
                if (zone.HasDisplacement) {
                    if (time <= restoreTime) continue;
                    zone.HasDisplacement = false;
                }
                // With ExtraGateB, a zone that has been touched at least once and is idle again is
                // killed on its next bar, so each zone gets a single lifecycle.
                if (Options.ExtraGateB && zone.Age >= 1 && zone.Phase == 0) {
                    KillZone(events, zone, time, 8, StringResources.aKD(), atr);
                    continue;
                }
                // Zones start at MssCount 1 in their creation session day; the first new session
                // day makes it 2, and the second makes 3, which exceeds MaxRetests 2 and kills the
                // zone with grade 9.
                if (session != zone.ClosedAt) {
                    zone.ClosedAt = session;
                    zone.MssCount++;
                    if (zone.MssCount > MaxRetests) {
                        KillZone(events, zone, time, 9, StringResources.aKd(), atr);
                        continue;
                    }
                }
                int dir = zone.Touches;
                // A one-minute close beyond the far edge kills the zone with reason aKE() even in
                // the middle of a lifecycle: below Lower for a bullish zone, above Upper for a
                // bearish one.
                if (dir > 0 ? bar.MidPrice < zone.Lower : bar.MidPrice > zone.Upper) {
                    KillZone(events, zone, time, 7, StringResources.aKE(), atr);
                    continue;
                }
                // Zones still at grade 0 have not been confirmed by a later fifteen-minute close,
                // which is where Close15mBar sets grade 1, so they cannot be touched yet.
                if (zone.Grade == 0) continue;

                // Penetration is the share of the zone's height reached by the bar, kept as a
                // running maximum in Momentum.
                double height = zone.Upper - zone.Lower;
                double penetration;
                if (height > 0d) {
                    // Bullish zone with Upper 100 and Lower 90: a low of 97 gives (100 - 97) / 10
                    // * 100 = 30, and a low of 88 gives 120, which is clamped to 100.
                    penetration = (dir > 0 ? (zone.Upper - bar.MaxPrice) / height : (bar.MinPrice - zone.Lower) / height) * 100d;
                } else {
                    // A zone with no height counts as fully penetrated as soon as the bar reaches
                    // it, and as untouched otherwise.
                    penetration = (dir > 0 ? bar.MaxPrice <= zone.Upper : bar.MinPrice >= zone.Lower) ? 100d : 0d;
                }
                penetration = Math.Max(0d, Math.Min(100d, penetration));
                if (penetration > zone.Momentum) zone.Momentum = penetration;
                // With ConfirmedBos, reaching full penetration emits the aKe() event once per
                // zone, guarded by IsCoherent.
                if (Options.ConfirmedBos && zone.Momentum >= 100d && !zone.IsCoherent) {
                    zone.IsCoherent = true;
                    AddEvent(events, zone, time, StringResources.aKe(), StringResources.B(), atr);
                }

                // Touches are counted only while the zone is idle. The zone must first be armed by
                // a close far enough away, and the next bar that comes back into it is a touch, so
                // consecutive bars inside the zone count once.
                if (zone.Phase == 0) {
                    if (!zone.HasSweep) {
                        // Arming for a bullish zone needs close - Upper >= 0.2 * SlopeValue; with
                        // Upper 100 and SlopeValue 10, a close of 102 arms it.
                        if ((dir > 0 ? bar.MidPrice - zone.Upper : zone.Lower - bar.MidPrice) >= TouchThresholdRatio * zone.SlopeValue) {
                            zone.HasSweep = true;
                        }
                    } else if (dir > 0 ? bar.MaxPrice <= zone.Upper : bar.MinPrice >= zone.Lower) {
                        zone.Age++;
                        zone.HasSweep = false;
                        // ExpiredAt keeps the time of the first touch ever, and LastTouchAt the
                        // latest.
                        if (zone.ExpiredAt == DateTime.MinValue) zone.ExpiredAt = time;
                        zone.LastTouchAt = time;
                        // Age is already incremented here, so a zone survives five touches and
                        // dies on the sixth; that touch is traced as ZONE_TOO_MANY_TOUCHES.
                        if (zone.Age > MaxTouches) {
                            if (IsTraced(zone)) {
                                AttachZoneInfo(AddTrace(time, StringResources.ajV(), zone.Label, zone.Note,
                                    BuildZoneKey(zone.Note, zone.Age), dir, SideLabel(zone.Age), MpIzeStage.FIRST_TOUCH,
                                    true, false, MpIzeReject.ZONE_TOO_MANY_TOUCHES, StringResources.B(),
                                    BuildLogLine(StringResources.aKF(), zone.Age, StringResources.aJn(), MaxTouches), false), zone);
                            }
                            KillZone(events, zone, time, 7, StringResources.aKf(), atr);
                            continue;
                        }
                        // Starts a lifecycle. Rank holds the touch bar for the timeouts, Step the
                        // touch number, and every sweep, reaction, displacement and structure
                        // field is cleared to NaN or -1 so no value from an earlier lifecycle
                        // leaks in.
                        zone.Phase = 1;
                        zone.Rank = bar.Rank;
                        zone.Step = zone.Age;
                        zone.Anchor = time;
                        zone.OpenPrice = zone.ClosePrice = zone.BasePrice = zone.PeakPrice = zone.FloorPrice = double.NaN;
                        zone.Mode = zone.Level = zone.Window = zone.Limit = -1;
                        zone.Reference = DateTime.MinValue;
                        zone.Grade = 2;
                        AddEvent(events, zone, time, StringResources.aKG(), StringResources.B(), atr);
                        if (IsTraced(zone)) {
                            // The first touch of a traced zone also closes its zone-level trace,
                            // with FRESH_MITIGATED passed, reporting penetration, session days and
                            // minutes since confirmation (NaN if it never had a confirmation
                            // time).
                            if (!zone.IsLocked) {
                                zone.IsLocked = true;
                                double minutesSinceActive = zone.ConfirmedAt == DateTime.MinValue
                                    ? double.NaN
                                    : (time - zone.ConfirmedAt).TotalMinutes;
                                TraceZone(time, zone, MpIzeStage.FRESH_MITIGATED, true, true, MpIzeReject.NONE, StringResources.aKg(),
                                    BuildLogLine(StringResources.aKC(), zone.Momentum, StringResources.aKH(), zone.MssCount,
                                        StringResources.aKh(), minutesSinceActive));
                            }
                            // The FIRST_TOUCH trace is written as not evaluated and passes only
                            // for touch 1, so later touches are reported as TOUCH_NOT_FIRST
                            // without counting as a failure.
                            bool firstTouch = zone.Step == 1;
                            TraceTouch(time, zone, MpIzeStage.FIRST_TOUCH, false, firstTouch, MpIzeReject.TOUCH_NOT_FIRST,
                                firstTouch ? StringResources.aKI() : StringResources.B(),
                                BuildLogLine(StringResources.aKF(), zone.Step, StringResources.aKi(), SideLabel(zone.Step),
                                    StringResources.aKJ(), firstTouch, StringResources.aKC(), zone.Momentum,
                                    StringResources.aKH(), zone.MssCount));
                        }
                        // Phase 1 exists only for the event and traces above; the zone moves
                        // straight on to phase 2 (waiting for a sweep) on the same bar.
                        zone.Phase = 2;
                        zone.Grade = 3;
                    }
                }
                // A zone that was just touched can advance further on the same bar, since
                // AdvanceLifecycle runs right after the touch.
                if (zone.Phase != 0 && atrReady) AdvanceLifecycle(events, zone, bar, atr);
                // Without ConfirmedBos, an idle zone whose penetration has reached its far edge is
                // killed: grade 8 if it has already produced an entry (Bars > 0), grade 7
                // otherwise.
                if (zone.Phase == 0 && zone.Momentum >= 100d && !Options.ConfirmedBos) {
                    if (zone.Bars > 0) {
                        KillZone(events, zone, time, 8, StringResources.aKj(), atr);
                    } else {
                        KillZone(events, zone, time, 7, StringResources.aKK(), atr);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps Grade in step with Phase through GradeForPhase; phase changes inside a lifecycle
        /// go through here.
        /// </summary>
        private void SetPhase(ZoneSnapshot zone, int phase) {
            zone.Phase = phase;
            zone.Grade = GradeForPhase(phase);
        }

        /// <summary>
        /// Returns a zone to idle; a zone whose Dead flag is set keeps its grade, any other goes
        /// back to grade 1.
        /// </summary>
        private void ResetPhase(ZoneSnapshot zone) {
            zone.Phase = 0;
            if (!zone.Dead) zone.Grade = 1;
        }

        /// <summary>
        /// Steps a touched zone through phases 2 to 7 and the wait phase 9. Timeouts are checked
        /// before any progress, and the phase blocks run one after another, so several phases can
        /// complete on a single bar until one returns.
        /// </summary>
        private void AdvanceLifecycle(List<ZoneRecord> events, ZoneSnapshot zone, ZoneMetrics bar, double atr) {
            int dir = zone.Touches;
            int index = bar.Rank;
            DateTime time = bar.StartTime;
            // The extreme is the bar's side that moves against the zone: the low for a bullish
            // zone, the high for a bearish one.
            double extreme = dir > 0 ? bar.MaxPrice : bar.MinPrice;
            double close = bar.MidPrice;

            // While in phase 3 the deepest sweep price is tracked in ClosePrice; from phase 4 on,
            // including the wait phase, the deepest price is tracked in BasePrice. Both feed the
            // stop anchor.
            if (zone.Phase == 3) {
                zone.ClosePrice = MoreExtreme(dir, zone.ClosePrice, extreme);
            } else if (zone.Phase >= 4) {
                zone.BasePrice = MoreExtreme(dir, zone.BasePrice, extreme);
            }

            // Timeouts use bar indices; a touch at bar 100 still in phase 2 or 3 resets at bar
            // 131, because 131 - 100 = 31 > 30.
            if (zone.Phase <= 3 && index - zone.Rank > NoReactionBars) {
                AddEvent(events, zone, time, StringResources.aKk(), StringResources.aKL(), atr);
                TraceLifecycleReject(zone, time, MpIzeReject.ZONE_NO_REACTION, index);
                ResetPhase(zone);
                return;
            }
            // Phases 4 and 5 count from the reaction bar (Level), not from the touch.
            if ((zone.Phase == 4 || zone.Phase == 5) && index - zone.Level > ZoneMaxAgeBars) {
                AddEvent(events, zone, time, StringResources.aKk(), StringResources.aKl(), atr);
                TraceLifecycleReject(zone, time, MpIzeReject.ZONE_NO_MSS, index);
                ResetPhase(zone);
                return;
            }
            // Phase 6 allows three bars after the structure-shift bar; the fourth bar without
            // confirmation resets.
            if (zone.Phase == 6 && index - zone.Limit > ConfirmationBars) {
                AddEvent(events, zone, time, StringResources.aKk(), StringResources.aKM(), atr);
                TraceLifecycleReject(zone, time, MpIzeReject.ZONE_NO_CONFIRMATION, index);
                ResetPhase(zone);
                return;
            }

            // Phase 2 sweep: the level is the latest one-minute swing on the opposite side (a low
            // for a bullish zone) that has not been taken and formed before this bar.
            if (zone.Phase == 2) {
                List<TouchState> swings = dir > 0 ? swingLows1 : swingHighs1;
                TouchState level = null;
                for (int i = swings.Count - 1; i >= 0; i--) {
                    if (swings[i].LastIndex < 0 && swings[i].BarIndex < index) {
                        level = swings[i];
                        break;
                    }
                }
                // The bar must go strictly beyond the level; for a bullish zone with a swing low
                // at 100, a low of 99.5 sweeps it and a low of exactly 100 does not.
                if (level == null || !(dir > 0 ? bar.MaxPrice < level.Elapsed : bar.MinPrice > level.Elapsed)) return;
                // OpenPrice keeps the swept level, ClosePrice the sweep extreme, and Mode and
                // Reference the sweep bar and time; Mode >= 0 is later reported as
                // HasLiquiditySweep.
                zone.OpenPrice = level.Elapsed;
                zone.ClosePrice = extreme;
                zone.Mode = index;
                zone.Reference = time;
                SetPhase(zone, 3);
                AddEvent(events, zone, time, StringResources.aKm(), StringResources.B(), atr);
            }

            if (zone.Phase == 3) {
                // Reaction needs the close back on the zone's side of the swept level; a bar that
                // sweeps and closes back moves from phase 2 to phase 4 in one call.
                if ((close - zone.OpenPrice) * dir <= 0d) return;
                zone.Level = index;
                zone.BasePrice = extreme;
                SetPhase(zone, 4);
                AddEvent(events, zone, time, StringResources.aKN(), StringResources.B(), atr);
                // The LOCAL_SWEEP_1M trace is written once, when the reaction completes, and
                // reports both the bars since the touch and the bars from touch to sweep.
                if (IsTraced(zone) && IsBefore(zone.Stage, MpIzeStage.LOCAL_SWEEP_1M)) {
                    TraceTouch(time, zone, MpIzeStage.LOCAL_SWEEP_1M, true, true, MpIzeReject.NONE, StringResources.aKn(),
                        BuildLogLine(StringResources.aKO(), zone.OpenPrice, StringResources.aKo(), zone.ClosePrice,
                            StringResources.aKP(), index - zone.Rank, StringResources.aKp(), zone.Mode - zone.Rank));
                }
            }

            if (zone.Phase == 4) {
                // index > Level keeps the reaction bar itself from reverting; a later close back
                // through the swept level sends the zone back to phase 3.
                if (index > zone.Level && (close - zone.OpenPrice) * dir <= 0d) {
                    RevertToSweep(events, zone, time, atr);
                    return;
                }
                // Displacement needs a body in the zone direction of at least 0.6 ATR; with ATR 5,
                // a bullish bar opening at 100 and closing at 103.2 qualifies (3.2 >= 3).
                double body = (close - bar.Span) * dir;
                // With no usable ATR (NaN or zero) the comparison fails and the zone waits in
                // phase 4.
                if (!(atr > 0d) || !(body >= 0.6 * atr)) return;
                zone.Window = index;
                // FloorPrice keeps the displacement size in ATRs, not a price, and AddEvent
                // reports it as Displacement1MAtr.
                zone.FloorPrice = body / atr;
                SetPhase(zone, 5);
                AddEvent(events, zone, time, StringResources.aKQ(), StringResources.B(), atr);
                if (IsTraced(zone) && StrictGating && IsBefore(zone.Stage, MpIzeStage.DISPLACEMENT_1M)) {
                    TraceTouch(time, zone, MpIzeStage.DISPLACEMENT_1M, true, true, MpIzeReject.NONE, StringResources.aKq(),
                        BuildLogLine(StringResources.aKR(), zone.FloorPrice, StringResources.aKr(), 0.6,
                            StringResources.aKS(), index - zone.Level));
                }
            }

            if (zone.Phase == 5) {
                // As in phase 4, a close back through the swept level after the displacement bar
                // reverts to phase 3.
                if (index > zone.Window && (close - zone.OpenPrice) * dir <= 0d) {
                    RevertToSweep(events, zone, time, atr);
                    return;
                }
                // Structure level: the latest one-minute swing on the zone's side (a high for a
                // bullish zone) formed before the sweep bar Mode, whether taken or not.
                List<TouchState> swings = dir > 0 ? swingHighs1 : swingLows1;
                TouchState level = null;
                for (int i = swings.Count - 1; i >= 0; i--) {
                    if (swings[i].BarIndex < zone.Mode) {
                        level = swings[i];
                        break;
                    }
                }
                // Structure shift needs a close strictly beyond that level; with no such swing the
                // zone waits until the phase 4/5 timeout.
                if (level == null || (close - level.Elapsed) * dir <= 0d) return;
                zone.PeakPrice = level.Elapsed;
                zone.Limit = index;
                SetPhase(zone, 6);
                AddEvent(events, zone, time, StringResources.aKs(), StringResources.B(), atr);
                if (IsTraced(zone) && IsBefore(zone.Stage, MpIzeStage.MSS_1M)) {
                    TraceTouch(time, zone, MpIzeStage.MSS_1M, true, true, MpIzeReject.NONE, StringResources.aKT(),
                        BuildLogLine(StringResources.aKR(), zone.FloorPrice, StringResources.aKt(), zone.PeakPrice,
                            StringResources.aKS(), index - zone.Level));
                }
            }

            if (zone.Phase == 6) {
                double range = bar.MinPrice - bar.MaxPrice;
                double body = (close - bar.Span) * dir;
                // Confirmation bar: body in the zone direction, body at least 60 percent of range,
                // close beyond PeakPrice. Bullish example: open 100, high 104, low 99.5, close 103
                // gives body 3, range 4.5, ratio 0.67, which passes if PeakPrice is below 103.
                if (!(body > 0d) || !(range > 0d) || !(body / range >= 0.6) || !((close - zone.PeakPrice) * dir > 0d)) return;
                SetPhase(zone, 7);
                EvaluateEntry(events, zone, bar, atr);
                return;
            }

            // Wait phase entered after a chased confirmation; ZoneIndex is the chase bar and Count
            // the number of chase repeats.
            if (zone.Phase == 9) {
                // The wait expires 31 one-minute bars after the chase bar, matching the literal 30
                // used in the expiry trace.
                if (index - zone.ZoneIndex > 30) {
                    AddEvent(events, zone, time, StringResources.aKk(), StringResources.aKU(), atr);
                    TraceLifecycleReject(zone, time, MpIzeReject.WNP_EXPIRED, index);
                    ResetPhase(zone);
                    return;
                }
                // The wait ends as soon as a close falls back through the swept level.
                if ((close - zone.OpenPrice) * dir <= 0d) {
                    AddEvent(events, zone, time, StringResources.aKk(), StringResources.aKu(), atr);
                    TraceLifecycleReject(zone, time, MpIzeReject.WNP_REACTION_LOST, index);
                    ResetPhase(zone);
                    return;
                }
                // The pullback must happen after the chase bar. For a bullish zone with PeakPrice
                // 110, Ratio 0.5 and ATR 4, the level is 112, and the bar's low has to reach 112
                // or lower.
                if (!zone.IsPending && index > zone.ZoneIndex) {
                    double pullbackLevel = zone.PeakPrice + dir * Options.Ratio * atr;
                    if (dir > 0 ? bar.MaxPrice <= pullbackLevel : bar.MinPrice >= pullbackLevel) {
                        zone.IsPending = true;
                        AddEvent(events, zone, time, StringResources.aKV(), StringResources.B(), atr);
                    }
                }
                if (!zone.IsPending) return;
                double range = bar.MinPrice - bar.MaxPrice;
                double body = (close - bar.Span) * dir;
                // Once the pullback is seen, the same confirmation test as phase 6 re-runs
                // EvaluateEntry, which can chase again, increasing Count, or produce a final
                // event.
                if (!(body > 0d) || !(range > 0d) || !(body / range >= 0.6) || !((close - zone.PeakPrice) * dir > 0d)) return;
                EvaluateEntry(events, zone, bar, atr);
            }
        }

        /// <summary>
        /// Writes the failure trace for a lifecycle timeout or a lost wait; the numbers 30 and 3
        /// put into the notes match the timeout limits in AdvanceLifecycle.
        /// </summary>
        private void TraceLifecycleReject(ZoneSnapshot zone, DateTime time, MpIzeReject reject, int index) {
            if (!IsTraced(zone)) return;
            MpIzeStage stage = CurrentStage(zone);
            string note = StringResources.B();
            // Wait-phase failures report the bars since the chase, the chase count, the pullback
            // flag and the key prices, and skip the generic trace below.
            if (reject == MpIzeReject.WNP_EXPIRED || reject == MpIzeReject.WNP_REACTION_LOST) {
                TraceTouch(time, zone, stage, true, false, reject, EntryRules.DescribeReject(reject),
                    BuildLogLine(StringResources.aKv(), index - zone.ZoneIndex, StringResources.aKW(), zone.Count,
                        StringResources.aKw(), zone.IsPending, StringResources.aKt(), zone.PeakPrice,
                        StringResources.aKO(), zone.OpenPrice, StringResources.aKX(), zone.LastRefresh));
                return;
            }
            // The no-reaction note depends on how far the zone got: past the local sweep stage,
            // never swept (Mode < 0), or swept without a reaction.
            if (reject == MpIzeReject.ZONE_NO_REACTION) {
                if (!IsBefore(zone.Stage, MpIzeStage.LOCAL_SWEEP_1M)) {
                    note = StringResources.aKy() + 30 + StringResources.cu();
                } else if (zone.Mode < 0) {
                    note = StringResources.aKY() + 30 + StringResources.cu();
                } else {
                    note = StringResources.aKx() + 30 + StringResources.cu();
                }
            } else if (reject == MpIzeReject.ZONE_NO_MSS) {
                note = zone.Phase == 4
                    ? StringResources.aKz() + 30 + StringResources.cu()
                    : StringResources.aKZ() + 30 + StringResources.cu();
            } else if (reject == MpIzeReject.ZONE_NO_CONFIRMATION) {
                note = StringResources.akA() + 3 + StringResources.cu();
            }
            TraceTouch(time, zone, stage, true, false, reject, note,
                BuildLogLine(StringResources.aKb(), ReasonLabel(zone.Phase), StringResources.aKP(), index - zone.Rank,
                    StringResources.aKO(), zone.OpenPrice, StringResources.aKR(), zone.FloorPrice,
                    StringResources.aKt(), zone.PeakPrice));
        }

        /// <summary>
        /// Folds the reaction's deepest price into the sweep extreme, so the stop anchor still
        /// covers it, then clears the reaction and displacement fields and drops back to phase 3.
        /// </summary>
        private void RevertToSweep(List<ZoneRecord> events, ZoneSnapshot zone, DateTime time, double atr) {
            zone.ClosePrice = MoreExtreme(zone.Touches, zone.ClosePrice, zone.BasePrice);
            zone.BasePrice = double.NaN;
            zone.Level = zone.Window = -1;
            zone.FloorPrice = double.NaN;
            SetPhase(zone, 3);
            AddEvent(events, zone, time, StringResources.aka(), StringResources.B(), atr);
        }

        /// <summary>
        /// Turns a confirmation bar into a chase, wait or final entry event. It computes entry,
        /// stop, risk, chase distance, target and room, writes the stage traces, and then
        /// ResetPhase returns the zone to idle unless it chased.
        /// </summary>
        private void EvaluateEntry(List<ZoneRecord> events, ZoneSnapshot zone, ZoneMetrics bar, double atr) {
            int dir = zone.Touches;
            double entry = bar.MidPrice;
            double zoneEdge = dir > 0 ? zone.Lower : zone.Upper;
            // The stop anchor is the deepest of the zone's far edge, the sweep extreme and the
            // reaction extreme. Bullish example: Lower 100, ClosePrice 98.5, BasePrice 99 gives
            // anchor 98.5, stop 98.0, and an entry at 102 gives risk 4.
            double stopAnchor = MoreExtreme(dir, MoreExtreme(dir, zoneEdge, zone.ClosePrice), zone.BasePrice);
            double stop = stopAnchor - dir * 2 * StopBufferRatio;
            double risk = (entry - stop) * dir;
            // Chase distance is how far the entry sits beyond the structure level in ATRs; it is
            // NaN when ATR is not positive.
            double extension = atr > 0d ? (entry - zone.PeakPrice) * dir / atr : double.NaN;
            string targetSource;
            double target = FindTarget(dir, entry, bar, out targetSource, Options.ExtraGateC);
            // Room in R multiples: a target 12 points beyond a 4-point risk gives 3; it is NaN
            // when there is no target or the risk is not positive.
            double roomR = double.IsNaN(target) || risk <= 0d ? double.NaN : (target - entry) * dir / risk;

            // Largest one-minute three-bar gap in the zone direction between the sweep bar and the
            // entry bar; windows whose neighbours have left the ring are skipped. ZoneFresh and
            // MicroFvgSizeAtr1M report it.
            double fvgGap = double.NaN;
            for (int i = zone.Mode + 1; i <= bar.Rank - 1; i++) {
                ZoneMetrics before = Bar1At(i - 1);
                ZoneMetrics after = Bar1At(i + 1);
                if (before == null || after == null) continue;
                double gap = dir > 0 ? after.MaxPrice - before.MinPrice : before.MaxPrice - after.MinPrice;
                if (gap > 0d && (double.IsNaN(fvgGap) || gap > fvgGap)) fvgGap = gap;
            }

            string riskTier = RiskTier(risk);
            bool waiting = zone.Phase == 9;
            // A NaN chase distance compares false, so it counts as outside the chase limit.
            bool withinChase = extension <= Options.Ratio;
            // Chasing, meaning deferral to the wait phase, only happens with ConfirmedMss; without
            // it an extended entry becomes a final aJH() event below.
            bool chased = Options.ConfirmedMss && !withinChase;

            // Trace order follows the stage order: CONFIRMATION and ANTI_CHASE on a fresh
            // confirmation, or WAIT_NEW_PULLBACK on a passed wait; then ROOM_TO_TARGET, and
            // RISK_OK under strict gating.
            if (IsTraced(zone)) {
                double range = bar.MinPrice - bar.MaxPrice;
                double bodyRatio = range > 0d ? (entry - bar.Span) * dir / range : double.NaN;
                if (!waiting) {
                    TraceTouch(bar.StartTime, zone, MpIzeStage.CONFIRMATION, true, true, MpIzeReject.NONE, StringResources.akB(),
                        BuildLogLine(StringResources.akb(), bodyRatio, StringResources.aKt(), zone.PeakPrice,
                            StringResources.akC(), bar.Rank - zone.Limit));
                    string chaseValues = BuildLogLine(StringResources.akD(), extension, StringResources.akd(), Options.Ratio,
                        StringResources.aaY(), entry, StringResources.aKt(), zone.PeakPrice, StringResources.akE(), atr);
                    if (chased) {
                        TraceTouch(bar.StartTime, zone, MpIzeStage.ANTI_CHASE, false, false, MpIzeReject.ZONE_ENTRY_EXTENDED,
                            StringResources.akc(), chaseValues);
                    } else {
                        TraceTouch(bar.StartTime, zone, MpIzeStage.ANTI_CHASE, true, withinChase, MpIzeReject.ZONE_ENTRY_EXTENDED,
                            StringResources.B(), chaseValues);
                    }
                } else if (!chased) {
                    TraceTouch(bar.StartTime, zone, MpIzeStage.WAIT_NEW_PULLBACK, true, true, MpIzeReject.NONE, StringResources.ake(),
                        BuildLogLine(StringResources.aKv(), bar.Rank - zone.ZoneIndex, StringResources.aKW(), zone.Count,
                            StringResources.akD(), extension, StringResources.akb(), bodyRatio,
                            StringResources.aKt(), zone.PeakPrice, StringResources.aKX(), zone.LastRefresh));
                }
                // With ExtraGateC a target must exist and give at least Options.Multiplier R;
                // without it, a missing target passes and only a known, too-small room fails.
                if (withinChase) {
                    bool requireTarget = Options.ExtraGateC;
                    bool roomOk = requireTarget
                        ? !double.IsNaN(roomR) && roomR >= Options.Multiplier
                        : double.IsNaN(roomR) || roomR >= Options.Multiplier;
                    bool noTarget = requireTarget && double.IsNaN(target);
                    TraceTouch(bar.StartTime, zone, MpIzeStage.ROOM_TO_TARGET, true, roomOk,
                        noTarget ? MpIzeReject.NO_TARGET : MpIzeReject.ROOM_TO_TARGET_TOO_SMALL,
                        noTarget ? StringResources.B() : double.IsNaN(roomR) ? StringResources.akF() : StringResources.B(),
                        BuildLogLine(StringResources.akf(), roomR, StringResources.aJR(), Options.Multiplier,
                            StringResources.aaz(), target, StringResources.akG(), targetSource,
                            StringResources.aaY(), entry, StringResources.aaZ(), stop, StringResources.ajY(), risk));
                    if (roomOk && StrictGating) {
                        string riskNote;
                        if (riskTier == StringResources.wr()) {
                            riskNote = StringResources.akh();
                        } else if (riskTier == StringResources.Tv()) {
                            riskNote = StringResources.akg() + 3 + StringResources.akH();
                        } else {
                            riskNote = StringResources.B();
                        }
                        TraceTouch(bar.StartTime, zone, MpIzeStage.RISK_OK, true, riskTier != StringResources.wS(),
                            MpIzeReject.ZONE_RISK_BLOCKED, riskNote,
                            BuildLogLine(StringResources.ajY(), risk, StringResources.akI(), risk * RiskTierOne,
                                StringResources.aki(), risk * RiskTierTwo * 3d, StringResources.aJS(), RiskThreshold,
                                StringResources.ajy(), riskTier));
                    }
                }
            }

            // A chased confirmation does not enter. The first chase starts the wait phase,
            // recording the chase bar and time and clearing Count; a chase while already waiting
            // only increments Count. Either way the event carries the prices computed above.
            if (chased) {
                ZoneRecord record;
                if (!waiting) {
                    zone.ZoneIndex = bar.Rank;
                    zone.LastRefresh = bar.StartTime;
                    zone.IsPending = false;
                    zone.Count = 0;
                    zone.Cycle++;
                    SetPhase(zone, 9);
                    record = AddEvent(events, zone, bar.StartTime, StringResources.akJ(), StringResources.akj(), atr);
                } else {
                    zone.Count++;
                    zone.IsPending = false;
                    record = AddEvent(events, zone, bar.StartTime, StringResources.akK(), StringResources.akj(), atr);
                }
                record.ConfirmationTime = bar.StartTime;
                record.EntryPrice = entry;
                record.StopPrice = stop;
                record.RiskPoints = risk;
                record.TargetPrice = target;
                record.TargetType = targetSource;
                record.RoomToTargetR = roomR;
                record.ChaseDistanceAtr = extension;
                record.Instrument = riskTier;
                record.OpportunityId = ZoneKey(zone);
                record.ResultIndex = bar.Rank - zone.ZoneIndex;
                record.ChaseCount = zone.Count;
                return;
            }

            // A passed wait goes back to phase 7 so the final event's grade and phase fields match
            // a normal confirmation rather than the wait phase.
            if (waiting) SetPhase(zone, 7);

            string type;
            string reason;
            // The first failing check decides the event type, in the order chase distance, missing
            // required target, too little room, risk tier; only when all pass is it the entry type
            // ajv().
            if (!(extension <= Options.Ratio)) {
                type = StringResources.aJH();
                reason = StringResources.akj();
            } else if (Options.ExtraGateC && double.IsNaN(target)) {
                type = StringResources.akk();
                reason = StringResources.akL();
            } else if (!double.IsNaN(roomR) && roomR < Options.Multiplier) {
                type = StringResources.akl();
                reason = StringResources.akM();
            } else if (riskTier == StringResources.wS()) {
                type = StringResources.Nf();
                reason = StringResources.akm();
            } else {
                type = StringResources.ajv();
                reason = StringResources.B();
            }

            string eventType = StringResources.akN();
            // Scale-in labelling needs ActiveSide equal to this zone's direction and a sweep later
            // than ReferenceTime. The reference zone counts as alive unless it exists, has grade 7
            // and was killed for aKE() or akn().
            if (ActiveSide != 0 && ActiveSide == dir && zone.Reference > ReferenceTime) {
                ZoneSnapshot reference = string.IsNullOrEmpty(ReferenceZoneKey) ? null : FindZone(ReferenceZoneKey);
                bool referenceAlive = reference == null || reference.Grade != 7
                    || (reference.Summary != StringResources.aKE() && reference.Summary != StringResources.akn());
                if (referenceAlive) eventType = StringResources.ajw();
            }

            // Bars counts the entries a zone has produced; it decides the kill grade in
            // UpdateZonesOnBar1 and is decremented again when ResolveCompetingEntries supersedes
            // the entry.
            if (type == StringResources.ajv()) zone.Bars++;
            ZoneRecord entryEvent = AddEvent(events, zone, bar.StartTime, type, reason, atr);
            entryEvent.Step = type == StringResources.ajv() ? ReasonLabel(8) : ReasonLabel(7);
            entryEvent.IZEventType = eventType;
            entryEvent.ConfirmationTime = bar.StartTime;
            entryEvent.EntryPrice = entry;
            entryEvent.StopPrice = stop;
            entryEvent.RiskPoints = risk;
            entryEvent.TargetPrice = target;
            entryEvent.TargetType = targetSource;
            entryEvent.RoomToTargetR = roomR;
            entryEvent.ChaseDistanceAtr = extension;
            entryEvent.ZoneFresh = !double.IsNaN(fvgGap);
            entryEvent.MicroFvgSizeAtr1M = double.IsNaN(fvgGap) || !(atr > 0d) ? double.NaN : fvgGap / atr;
            entryEvent.Instrument = riskTier;
            if (riskTier == StringResources.wr()) {
                entryEvent.RiskFullUSD = StringResources.aII();
            } else if (riskTier == StringResources.Tv()) {
                entryEvent.RiskFullUSD = 3 + StringResources.akH();
            } else {
                entryEvent.RiskFullUSD = StringResources.ajR();
            }
            // Risk expressed in the two tier units for reporting; with risk 4 and the defaults, 80
            // and 24.
            entryEvent.RiskMicroUSD = risk * RiskTierOne;
            entryEvent.Entry = risk * RiskTierTwo * 3d;
            // Scale-ins take their opportunity and leg ids from the caller-supplied notes; other
            // events use this zone's own touch key.
            if (eventType == StringResources.ajw()) {
                entryEvent.OpportunityId = PrimaryNote;
                entryEvent.LegId = SecondaryNote;
                entryEvent.RiskCategory = StringResources.nc() + (SequenceNumber + 1).ToString(Invariant);
            } else {
                entryEvent.OpportunityId = ZoneKey(zone);
                entryEvent.RiskCategory = StringResources.akO();
            }
            if (waiting) {
                entryEvent.HasFVG = true;
                entryEvent.ResultIndex = bar.Rank - zone.ZoneIndex;
                entryEvent.ChaseCount = zone.Count;
            }
            // After any final outcome the zone is idle again and needs a new touch to start
            // another lifecycle.
            ResetPhase(zone);
        }

        /// <summary>
        /// Key for one touch of a zone: the first three characters are dropped when the id starts
        /// with akP() (the prefix CreateZone uses), then the rest is wrapped with ako() and akp()
        /// and followed by the touch number.
        /// </summary>
        public static string BuildZoneKey(string zoneId, int touch) {
            string core = zoneId.StartsWith(StringResources.akP()) ? zoneId.Substring(3) : zoneId;
            return StringResources.ako() + core + StringResources.akp() + touch.ToString(Invariant);
        }

        private static string ZoneKey(ZoneSnapshot zone) {
            return BuildZoneKey(zone.Note, zone.Step);
        }

        /// <summary>
        /// Nearest objective beyond the entry. It looks first at untaken fifteen-minute swings on
        /// the zone's side within LevelLookbackBars, then, unless swingsOnly, at the near edge of
        /// live opposite-direction zones; the closest one wins. Returns NaN when nothing is found.
        /// </summary>
        private double FindTarget(int dir, double entry, ZoneMetrics bar, out string source, bool swingsOnly) {
            double target = double.NaN;
            source = StringResources.ajR();
            // Swing targets must also lie beyond the higher of this bar's high and the developing
            // fifteen-minute high (for a bullish zone), so a level the current bucket has already
            // traded through is not used; with no pending bar only the one-minute high counts.
            double reference = dir > 0
                ? Math.Max(bar.MinPrice, pending15 != null ? pending15.MinPrice : double.MinValue)
                : Math.Min(bar.MaxPrice, pending15 != null ? pending15.MaxPrice : double.MaxValue);
            for (int i = 0; i < swings15.Count; i++) {
                TouchState level = swings15[i];
                if (level.Phase == dir && level.LastIndex < 0 && level.BarIndex >= barCount15 - LevelLookbackBars
                    && (level.Elapsed - entry) * dir > 0d && (level.Elapsed - reference) * dir > 0d) {
                    // The closest level wins: for a bullish entry at 100, swing highs at 108 and
                    // 104 give 104.
                    if (double.IsNaN(target) || (level.Elapsed - target) * dir < 0d) {
                        target = level.Elapsed;
                        source = StringResources.akQ();
                    }
                }
            }
            // Opposite-zone edges only need to lie beyond the entry, not beyond the reference
            // high, and they replace a swing target when they are closer.
            for (int i = 0; i < zones.Count && !swingsOnly; i++) {
                ZoneSnapshot zone = zones[i];
                if (zone.Dead || zone.Touches != -dir) continue;
                double edge = dir > 0 ? zone.Lower : zone.Upper;
                if ((edge - entry) * dir > 0d && (double.IsNaN(target) || (edge - target) * dir < 0d)) {
                    target = edge;
                    source = StringResources.akq();
                }
            }
            return target;
        }

        /// <summary>
        /// Kills a zone: writes a failure trace for the stage it reached (once per stage thanks to
        /// the IsRetested/IsLocked flags), sets grade, reason and kill time, emits an event and
        /// returns the zone to idle.
        /// </summary>
        private void KillZone(List<ZoneRecord> events, ZoneSnapshot zone, DateTime time, int grade, string reason, double atr) {
            if (IsTraced(zone)) {
                MpIzeReject reject = EntryRules.ParseReject(reason);
                if (zone.Phase != 0) {
                    TraceTouch(time, zone, CurrentStage(zone), true, false, reject,
                        StringResources.akR() + EntryRules.DescribeReject(reject),
                        BuildLogLine(StringResources.aKb(), ReasonLabel(zone.Phase), StringResources.aKC(), zone.Momentum));
                } else if (!zone.IsRetested && zone.Grade == 0) {
                    zone.IsRetested = zone.IsLocked = true;
                    TraceZone(time, zone, MpIzeStage.FVG, true, false, reject,
                        StringResources.akr() + EntryRules.DescribeReject(reject),
                        BuildLogLine(StringResources.aaN(), StageLabel(zone.Grade)));
                } else if (!zone.IsLocked) {
                    zone.IsLocked = true;
                    TraceZone(time, zone, MpIzeStage.FRESH_MITIGATED, true, false, reject,
                        StringResources.akS() + EntryRules.DescribeReject(reject),
                        BuildLogLine(StringResources.aKC(), zone.Momentum, StringResources.aKH(), zone.MssCount,
                            StringResources.aks(), zone.HasSweep));
                }
            }
            // Callers pass grade 7 for ordinary invalidation, 8 when the zone had a touch or entry
            // history, and 9 for the session-day limit; the event type follows the grade.
            zone.Grade = grade;
            zone.Summary = reason;
            // ReactionAt is the kill time, and Close15mBar removes dead zones four days after it.
            zone.ReactionAt = time;
            if (reason == StringResources.aKE()) zone.Inval15MTime = time;
            string type = grade == 9 ? StringResources.aKd() : grade == 8 ? StringResources.aKj() : StringResources.akT();
            AddEvent(events, zone, time, type, reason, atr);
            zone.Phase = 0;
            // The close-through reason aKE() does not close the zone here; CheckInvalidations15m
            // closes it later on a fifteen-minute close beyond the far edge.
            if (!zone.IsLate && reason != StringResources.aKE()) CloseZone(events, zone, time, reason);
        }

        /// <summary>
        /// Builds the event record from the zone's current state and a snapshot of the zone; fields
        /// that describe a lifecycle are filled only while the zone is in one (Phase != 0).
        /// </summary>
        private ZoneRecord AddEvent(List<ZoneRecord> events, ZoneSnapshot zone, DateTime time, string type, string reason, double atr) {
            ZoneRecord record = new ZoneRecord();
            record.Time = time;
            record.Type = type;
            record.InstitutionalZoneId = zone.Note;
            record.Direction = zone.Touches;
            record.ZoneState = StageLabel(zone.Grade);
            record.IZBlockedReason = reason;
            record.Atr1M = atr;
            record.Zone = zone.Snapshot();
            bool touched = zone.Phase != 0;
            record.Step = touched ? ReasonLabel(zone.Phase) : StringResources.B();
            record.TouchBucket = touched ? SideLabel(zone.Step) : StringResources.B();
            // In a lifecycle, the event counts as first-touch when Step is 1; when idle, when the
            // zone has never been touched. TouchCount is then the number of earlier touches, Step
            // - 1 or Age.
            record.IsVolumeConfirmed = touched ? zone.Step == 1 : zone.Age == 0;
            record.TouchCount = touched ? zone.Step - 1 : zone.Age;
            // Score is the zone's Extent plus 10 for a first touch, rounded to two places; a zone
            // with Extent 55.4 scores 65.4 on its first touch and 55.4 afterwards.
            record.ZoneScore = Math.Round(zone.Extent + (record.IsVolumeConfirmed ? 10 : 0), 2);
            if (touched) {
                record.CandidateTime = zone.Anchor;
                // Lifecycle markers -1 and NaN set in UpdateZonesOnBar1 make HasLiquiditySweep and
                // HasBOS false until the sweep and structure-shift phases fill them in.
                record.HasLiquiditySweep = zone.Mode >= 0;
                record.SweepLevel1M = zone.OpenPrice;
                record.SweepExt1M = zone.ClosePrice;
                record.ReactionExt1M = zone.BasePrice;
                record.Displacement1MAtr = zone.FloorPrice;
                record.HasBOS = zone.Limit >= 0;
                record.MssLevel1M = zone.PeakPrice;
                record.OpportunityId = ZoneKey(zone);
            }
            events.Add(record);
            return record;
        }

        /// <summary>
        /// Finishes the pending fifteen-minute bar. In order it updates the ATR, session levels and
        /// taken levels, breaks and break kills, zone confirmation, zone detection, swing
        /// detection, session-day invalidation and pruning; the order decides which data each step
        /// can see.
        /// </summary>
        private void Close15mBar(List<ZoneRecord> events) {
            ZoneMetrics bar = pending15;
            pending15 = null;
            int barNumber = barCount15++;
            bar.Rank = barNumber;

            // Same true range and Wilder ATR as the one-minute side, but on fifteen-minute bars.
            double trueRange = double.IsNaN(prevClose15)
                ? bar.MinPrice - bar.MaxPrice
                : Math.Max(bar.MinPrice - bar.MaxPrice, Math.Max(Math.Abs(bar.MinPrice - prevClose15), Math.Abs(bar.MaxPrice - prevClose15)));
            prevClose15 = bar.MidPrice;
            if (double.IsNaN(atr15)) {
                atrSeedSum15 += trueRange;
                atrSeedCount15++;
                if (atrSeedCount15 >= AtrLength) atr15 = atrSeedSum15 / AtrLength;
            } else {
                atr15 = (atr15 * (AtrLength - 1) + trueRange) / AtrLength;
            }
            bar.Slope = atr15;
            bar.IsValid = !double.IsNaN(atr15);
            bars15.Add(bar);
            // Once 1501 bars are held, the oldest 500 are dropped and barOffset grows by 500, so
            // absolute bar numbers stay stable while Bar15At returns null for trimmed bars.
            if (bars15.Count > 1500) {
                bars15.RemoveRange(0, 500);
                barOffset += 500;
            }

            // Decisions on this bar use the ATR as of the previous bar; atrReady needs that bar to
            // still exist and to have had a seeded ATR.
            ZoneMetrics previous = Bar15At(barNumber - 1);
            bool atrReady = previous != null && previous.IsValid;
            double atr = atrReady ? previous.Slope : double.NaN;

            // Levels published here carry this bar's number and are checked against this same bar
            // in the next loop, so the first bar of a new session can already take the prior
            // session's high or low.
            UpdateSessionLevels(bar, barNumber);
            // A level is taken by the first later bar that trades strictly through it: above a
            // high, below a low.
            for (int i = 0; i < swings15.Count; i++) {
                TouchState level = swings15[i];
                if (level.LastIndex < 0 && (level.Phase > 0 ? bar.MinPrice > level.Elapsed : bar.MaxPrice < level.Elapsed)) {
                    level.LastIndex = barNumber;
                }
            }
            for (int i = 0; i < sessionLevels.Count; i++) {
                TouchState level = sessionLevels[i];
                if (level.LastIndex < 0 && (level.Phase > 0 ? bar.MinPrice > level.Elapsed : bar.MaxPrice < level.Elapsed)) {
                    level.LastIndex = barNumber;
                }
            }

            // Break detection tests only the latest swing of each side, and only once; PrevIndex
            // records the breaking bar so that swing cannot break again.
            if (atrReady) {
                for (int side = 1; side >= -1; side -= 2) {
                    TouchState last = null;
                    for (int j = swings15.Count - 1; j >= 0; j--) {
                        if (swings15[j].Phase == side) {
                            last = swings15[j];
                            break;
                        }
                    }
                    if (last == null || last.PrevIndex >= 0) continue;
                    bool broken = side > 0
                        ? bar.MidPrice >= last.Elapsed + BreakBufferRatio * atr
                        : bar.MidPrice <= last.Elapsed - BreakBufferRatio * atr;
                    if (!broken) continue;
                    last.PrevIndex = barNumber;
                    BreakCandidate brk = new BreakCandidate();
                    brk.BreakBar = barNumber;
                    brk.Direction = side;
                    brk.BrokenLevel = last;
                    // BreakRatio is how far the close cleared the level in ATRs; a close of 104
                    // over a high of 100 with ATR 20 gives 0.2.
                    brk.BreakRatio = (bar.MidPrice - last.Elapsed) * side / atr;
                    brk.BreakReason = lastBreakDirection == -side ? StringResources.Qy() : StringResources.sd();
                    lastBreakDirection = side;
                    breaks.Add(brk);
                    if (breaks.Count > 20) breaks.RemoveAt(0);
                    // A break kills opposite-direction zones created before this bar: for an
                    // up-break, bearish zones whose lower edge is at or below the broken swing
                    // high; for a down-break, bullish zones whose upper edge is at or above the
                    // broken swing low. Restored zones that are still frozen are spared.
                    for (int z = 0; z < zones.Count; z++) {
                        ZoneSnapshot zone = zones[z];
                        if (zone.Dead || zone.Touches != -side) continue;
                        if (zone.HasDisplacement && bar.StartTime <= restoreTime) continue;
                        if (zone.AnchorBar < barNumber && (zone.Touches > 0 ? last.Elapsed <= zone.Upper : last.Elapsed >= zone.Lower)) {
                            KillZone(events, zone, bar.StartTime, 7, StringResources.akn(), atr1);
                        }
                    }
                }
            }

            // Confirms zones created on an earlier fifteen-minute bar that are still at grade 0.
            // AnchorBar < 0 leaves out imported zones, and DetectZones adds new zones only after
            // this loop, so confirmation comes at the earliest on the next fifteen-minute close.
            for (int z = 0; z < zones.Count; z++) {
                ZoneSnapshot zone = zones[z];
                if (zone.Grade != 0 || zone.AnchorBar < 0 || zone.AnchorBar >= barNumber) continue;
                // Re-measuring now includes the gap window centred on the creation bar, whose
                // right neighbour did not exist when the zone was created.
                MeasureFvg(zone, barNumber);
                // A zone created with the akt() hint (a displacement-quality zone still lacking a
                // gap) is settled now: a gap upgrades it to akU(); otherwise it becomes ajR(), and
                // with RequireDistal it is also killed.
                if (zone.Hint == StringResources.akt()) {
                    if (zone.HasFvg) {
                        zone.Hint = StringResources.akU();
                    } else if (Options.RequireDistal) {
                        zone.Hint = StringResources.ajR();
                        if (zone.Parent != null) zone.Parent.AlignmentLabel = StringResources.ajR();
                        if (IsTraced(zone) && !zone.IsRetested) {
                            zone.IsRetested = zone.IsLocked = true;
                            TraceZone(bar.StartTime, zone, MpIzeStage.FVG, true, false, MpIzeReject.NO_HTF_LIQUIDITY, StringResources.aku(),
                                BuildLogLine(StringResources.akV(), zone.HasFvg, StringResources.akv(), zone.FvgRatio,
                                    StringResources.akW(), zone.Marker, StringResources.akw(), zone.Tail));
                        }
                        KillZone(events, zone, bar.StartTime, 7, StringResources.akX(), atr1);
                        continue;
                    } else {
                        zone.Hint = StringResources.ajR();
                    }
                    if (zone.Parent != null) zone.Parent.AlignmentLabel = zone.Hint;
                }
                // A confirmed zone becomes grade 1 and can be touched from the next one-minute bar
                // on.
                zone.Grade = 1;
                zone.ConfirmedAt = bar.StartTime;
                // If price has already moved far enough from the zone, it is armed at once, so the
                // first return counts as a touch without waiting for a new departure.
                zone.HasSweep = (zone.Touches > 0 ? bar.MidPrice - zone.Upper : zone.Lower - bar.MidPrice) >= TouchThresholdRatio * zone.SlopeValue;
                zone.Extent = ScoreZone(zone);
                AddEvent(events, zone, bar.StartTime, StringResources.akx(), StringResources.B(), atr1);
                if (IsTraced(zone) && !zone.IsRetested) {
                    zone.IsRetested = true;
                    if (Options.RequireDistal && zone.Hint == StringResources.akU()) {
                        TraceZone(bar.StartTime, zone, MpIzeStage.FVG, true, zone.HasFvg, MpIzeReject.NO_HTF_LIQUIDITY, StringResources.akY(),
                            BuildLogLine(StringResources.akV(), zone.HasFvg, StringResources.akv(), zone.FvgRatio,
                                StringResources.aky(), FvgMinGapRatio, StringResources.aks(), zone.HasSweep,
                                StringResources.akZ(), zone.Hint));
                    } else {
                        TraceZone(bar.StartTime, zone, MpIzeStage.FVG, false, zone.HasStrongFvg,
                            zone.HasFvg ? MpIzeReject.FVG_TOO_SMALL : MpIzeReject.NO_FVG,
                            zone.HasStrongFvg ? StringResources.akz() : StringResources.B(),
                            BuildLogLine(StringResources.akV(), zone.HasFvg, StringResources.akv(), zone.FvgRatio,
                                StringResources.aky(), FvgMinGapRatio, StringResources.aks(), zone.HasSweep));
                    }
                }
            }

            // Both directions are scanned each bar; without a positive ATR no zones can form.
            if (atrReady && atr > 0d) {
                DetectZones(events, 1, barNumber, atr);
                DetectZones(events, -1, barNumber, atr);
            }

            // Swing detection runs after DetectZones, so a swing confirmed on this bar is not yet
            // available to this bar's sweep scans or break tests. Unlike the one-minute version it
            // checks for null because the needed bars may have been trimmed.
            if (barNumber >= 4) {
                ZoneMetrics pivot = Bar15At(barNumber - 2);
                ZoneMetrics left1 = Bar15At(barNumber - 3);
                ZoneMetrics left2 = Bar15At(barNumber - 4);
                ZoneMetrics right = Bar15At(barNumber - 1);
                if (pivot != null && left1 != null && left2 != null && right != null) {
                    if (pivot.MinPrice > left1.MinPrice && pivot.MinPrice > left2.MinPrice && pivot.MinPrice >= right.MinPrice && pivot.MinPrice >= bar.MinPrice) {
                        TouchState swing = new TouchState();
                        swing.BarIndex = pivot.Rank;
                        swing.Phase = 1;
                        swing.LastSeen = pivot.StartTime;
                        swing.Elapsed = pivot.MinPrice;
                        swings15.Add(swing);
                    }
                    if (pivot.MaxPrice < left1.MaxPrice && pivot.MaxPrice < left2.MaxPrice && pivot.MaxPrice <= right.MaxPrice && pivot.MaxPrice <= bar.MaxPrice) {
                        TouchState swing = new TouchState();
                        swing.BarIndex = pivot.Rank;
                        swing.Phase = -1;
                        swing.LastSeen = pivot.StartTime;
                        swing.Elapsed = pivot.MaxPrice;
                        swings15.Add(swing);
                    }
                }
            }

            // Runs after detection, but skips zones created on this bar because their AnchorBar
            // equals barNumber.
            CheckInvalidations15m(events, bar, barNumber);

            // Swings are kept 10 bars longer than the target lookback; session levels 10 bars
            // longer than the sweep lookback.
            int levelCutoff = barNumber - LevelLookbackBars - 10;
            swings15.RemoveAll(level => level.BarIndex < levelCutoff);
            sessionLevels.RemoveAll(level => level.BarIndex < barNumber - SweepLookbackBars - 10);
            // Dead zones are closed if they are not yet closed, and removed four days after they
            // were killed.
            DateTime zoneCutoff = bar.StartTime.AddDays(-4);
            for (int z = 0; z < zones.Count; z++) {
                ZoneSnapshot zone = zones[z];
                if (zone.Dead && zone.ReactionAt < zoneCutoff && !zone.IsLate) {
                    CloseZone(events, zone, bar.StartTime, StringResources.aLA());
                }
            }
            zones.RemoveAll(zone => zone.Dead && zone.ReactionAt < zoneCutoff);
        }

        /// <summary>
        /// Fifteen-minute invalidation: limits how many session days a zone stays open and closes
        /// it on a fifteen-minute close beyond its far edge. Closing sets IsLate but does not kill.
        /// </summary>
        private void CheckInvalidations15m(List<ZoneRecord> events, ZoneMetrics bar, int barNumber) {
            DateTime session = SessionDate(bar.StartTime);
            for (int z = 0; z < zones.Count; z++) {
                ZoneSnapshot zone = zones[z];
                if (zone.IsLate || zone.AnchorBar >= barNumber) continue;
                if (zone.HasDisplacement && bar.StartTime <= restoreTime) continue;
                // Offset counts session days like MssCount on the one-minute side; it starts at 1
                // in CreateZone, and passing MaxRetests closes the zone with abp().
                if (session != zone.ResetAt) {
                    zone.ResetAt = session;
                    zone.Offset++;
                    if (zone.Offset > MaxRetests) {
                        CloseZone(events, zone, bar.StartTime, StringResources.abp());
                        continue;
                    }
                }
                // For a bullish zone, a fifteen-minute close below Lower closes it and records the
                // check time; this is the step that closes zones killed by the one-minute
                // close-through reason.
                if (zone.Touches > 0 ? bar.MidPrice < zone.Lower : bar.MidPrice > zone.Upper) {
                    zone.Inval15MCheckTime = bar.StartTime;
                    CloseZone(events, zone, bar.StartTime, StringResources.aLa());
                }
            }
        }

        /// <summary>
        /// Splits the clock into four session codes with inclusive upper bounds: after 18:00 up to
        /// 03:00 is 1, up to 09:30 is 2, up to 16:00 is 3, and the rest of the afternoon up to
        /// 18:00 is 4; exactly 09:30 is still 2.
        /// </summary>
        public static int SessionCode(DateTime t) {
            TimeSpan timeOfDay = t.TimeOfDay;
            if (timeOfDay > new TimeSpan(18, 0, 0) || timeOfDay <= new TimeSpan(3, 0, 0)) return 1;
            if (timeOfDay <= new TimeSpan(9, 30, 0)) return 2;
            if (timeOfDay <= new TimeSpan(16, 0, 0)) return 3;
            return 4;
        }

        /// <summary>
        /// Levels use Phase 1 for highs and -1 for lows, the same convention as swings, so the
        /// sweep and target scans can treat both kinds alike.
        /// </summary>
        private void AddSessionLevel(int barIndex, int direction, double price, string label, DateTime time) {
            TouchState level = new TouchState();
            level.BarIndex = barIndex;
            level.Phase = direction;
            level.Elapsed = price;
            level.Note = label;
            level.LastSeen = time;
            sessionLevels.Add(level);
        }

        /// <summary>
        /// Tracks the current session's and the session day's high and low and publishes them as
        /// levels when they end; only sessions with codes 1 and 2 produce session levels, while
        /// every day produces a day high and low.
        /// </summary>
        private void UpdateSessionLevels(ZoneMetrics bar, int barNumber) {
            DateTime session = SessionDate(bar.StartTime);
            int code = SessionCode(bar.StartTime);
            // A session ends when its code or its session date changes, so a gap that skips a
            // whole session still closes the previous one.
            if (sessionOpen && (code != sessionCode || session != sessionDate)) {
                if (sessionCode == 1 || sessionCode == 2) {
                    string prefix = sessionCode == 1 ? StringResources.km() : StringResources.aLB();
                    // Published levels get the current bar's number, not the bar where the extreme
                    // printed, which matters for the lookback windows in ScanLiquiditySweeps.
                    AddSessionLevel(barNumber, 1, sessionHigh, prefix + StringResources.aLb(), bar.StartTime);
                    AddSessionLevel(barNumber, -1, sessionLow, prefix + StringResources.aLC(), bar.StartTime);
                }
                sessionOpen = false;
            }
            if (dayOpen && session != dayDate) {
                AddSessionLevel(barNumber, 1, dayHigh, StringResources.aLc(), bar.StartTime);
                AddSessionLevel(barNumber, -1, dayLow, StringResources.aLD(), bar.StartTime);
                dayOpen = false;
            }
            // A new session or day starts from this bar's own high and low.
            if (!sessionOpen) {
                sessionCode = code;
                sessionDate = session;
                sessionHigh = bar.MinPrice;
                sessionLow = bar.MaxPrice;
                sessionOpen = true;
            } else {
                sessionHigh = Math.Max(sessionHigh, bar.MinPrice);
                sessionLow = Math.Min(sessionLow, bar.MaxPrice);
            }
            if (!dayOpen) {
                dayDate = session;
                dayHigh = bar.MinPrice;
                dayLow = bar.MaxPrice;
                dayOpen = true;
                return;
            }
            dayHigh = Math.Max(dayHigh, bar.MinPrice);
            dayLow = Math.Min(dayLow, bar.MaxPrice);
        }

        /// <summary>
        /// Looks for a level on the opposite side, within lookback bars before the origin, that the
        /// origin or first leg bar traded through while the current close is back beyond it. It
        /// reports the swept or nearest level and a reject code ranked from full sweep to no level
        /// at all.
        /// </summary>
        public static StageOutcome ScanLiquiditySweeps(List<TouchState> levels, int direction, int originBar, int legBar,
            double extreme, double close, double atr, int lookback, bool includeOrigin) {
            StageOutcome outcome = new StageOutcome();
            TouchState swept = null;
            TouchState nearest = null;
            // Swing levels must be formed strictly before the origin; session levels, published on
            // the first bar of the following session, may also carry the origin's own bar number.
            int lastBar = includeOrigin ? originBar : originBar - 1;
            for (int i = levels.Count - 1; i >= 0; i--) {
                TouchState level = levels[i];
                if (level.Phase != -direction || level.BarIndex > lastBar || level.BarIndex < originBar - lookback) continue;
                // Levels already taken before the origin are counted as spent and are not
                // candidates.
                if (level.LastIndex >= 0 && level.LastIndex < originBar) {
                    outcome.BarCount++;
                    continue;
                }
                outcome.Attempts++;
                // Each candidate's distance from the leg extreme, in ATRs, goes into EntryPrice,
                // and the closest one is kept as the fallback level.
                double distance = atr > 0d ? (level.Elapsed - extreme) * direction / atr : double.NaN;
                if (nearest == null || Math.Abs(distance) < Math.Abs(outcome.EntryPrice)) {
                    nearest = level;
                    outcome.EntryPrice = distance;
                }
                // Only a level taken on the origin bar or the first leg bar counts; a close back
                // beyond it is a sweep (the most recent one is kept), otherwise the level was
                // taken without a close back.
                if (level.LastIndex == originBar || level.LastIndex == legBar) {
                    if ((close - level.Elapsed) * direction > 0d) {
                        if (swept == null) swept = level;
                    } else {
                        outcome.IsArmed = true;
                    }
                }
            }
            outcome.IsRejected = swept != null;
            TouchState chosen = swept ?? nearest;
            if (chosen != null) {
                outcome.StopPrice = chosen.Elapsed;
                outcome.Note = chosen.Note;
            }
            // Priority of outcomes: a sweep, then taken without close back, then levels present
            // but not reached, then levels already taken, then no level in range.
            if (outcome.IsRejected) {
                outcome.Reject = MpIzeReject.NONE;
            } else if (outcome.IsArmed) {
                outcome.Reject = MpIzeReject.SWEEP_NO_CLOSE_BACK;
            } else if (outcome.Attempts > 0) {
                outcome.Reject = MpIzeReject.SWEEP_NOT_REACHED;
            } else if (outcome.BarCount > 0) {
                outcome.Reject = MpIzeReject.SWEEP_ALREADY_TAKEN;
            } else {
                outcome.Reject = MpIzeReject.SWEEP_NO_LEVEL;
            }
            return outcome;
        }

        /// <summary>
        /// Checks whether the leg's extreme, passed as entry, reached an opposite-side swing formed
        /// before the origin and still untaken then. The most recent one reached sets IsValid,
        /// Target, the label and the distance in ATRs; otherwise the closest unreached level is
        /// reported.
        /// </summary>
        public static TouchOutcome ScanDisplacement(List<TouchState> levels, int direction, int originBar, double entry, double atr, int lookback) {
            TouchOutcome outcome = new TouchOutcome();
            outcome.Entry = entry;
            bool found = false;
            double closest = double.MaxValue;
            for (int i = levels.Count - 1; i >= 0; i--) {
                TouchState level = levels[i];
                if (level.Phase != -direction || level.BarIndex > originBar - 1 || level.BarIndex < originBar - lookback) continue;
                // Levels taken after the origin still count, because the leg itself may be what
                // took them.
                if (!(level.LastIndex < 0 || level.LastIndex >= originBar)) continue;
                outcome.Count++;
                double distance = (level.Elapsed - entry) * direction;
                // A zero distance (the leg touched the level exactly) counts as reached but gets
                // the aLd() label instead of aLE().
                if (distance >= 0d) {
                    if (!found) {
                        found = true;
                        outcome.Label = distance > 0d ? StringResources.aLE() : StringResources.aLd();
                        outcome.Target = level.Elapsed;
                        outcome.Stop = atr > 0d ? distance / atr : double.NaN;
                    }
                } else if (!found && -distance < closest) {
                    closest = -distance;
                    outcome.Target = level.Elapsed;
                    outcome.Stop = atr > 0d ? distance / atr : double.NaN;
                }
            }
            outcome.IsValid = found;
            return outcome;
        }

        /// <summary>
        /// Ranks sweep outcomes so the better of the swing and session results can be chosen: NONE
        /// 4, SWEEP_NO_CLOSE_BACK 3, SWEEP_NOT_REACHED 2, SWEEP_ALREADY_TAKEN 1, anything else 0.
        /// </summary>
        private static int SweepRejectRank(MpIzeReject reject) {
            switch (reject) {
                case MpIzeReject.SWEEP_NO_CLOSE_BACK: return 3;
                case MpIzeReject.NONE: return 4;
                case MpIzeReject.SWEEP_NOT_REACHED: return 2;
                case MpIzeReject.SWEEP_ALREADY_TAKEN: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Zone edges for each geometry, remembering MinPrice is the high and MaxPrice the low. For
        /// a bullish origin bar with open 101, high 103, low 99 and close 100, and a first leg bar
        /// low of 98.5: candle gives 103/99, body-far-wick gives 101/99, and the default gives
        /// 103/98.5.
        /// </summary>
        public static void GetZoneBounds(MpIzeZoneGeom geom, int direction, ZoneMetrics origin, ZoneMetrics leg, out double top, out double bottom) {
            if (geom == MpIzeZoneGeom.ORIGIN_CANDLE) {
                top = origin.MinPrice;
                bottom = origin.MaxPrice;
                return;
            }
            // These body-based geometries use the body edge on the near side and the full wick on
            // the far side.
            if (geom == MpIzeZoneGeom.ORIGIN_BODY_FARWICK || geom == MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK) {
                if (direction > 0) {
                    top = Math.Max(origin.Span, origin.MidPrice);
                    bottom = origin.MaxPrice;
                    return;
                }
                top = origin.MinPrice;
                bottom = Math.Min(origin.Span, origin.MidPrice);
                return;
            }
            // Every other geometry, including the leg-based one EvaluateCandidate measures first,
            // widens the far side to include the first leg bar's extreme.
            top = direction > 0 ? origin.MinPrice : Math.Max(origin.MinPrice, leg.MinPrice);
            bottom = direction > 0 ? Math.Min(origin.MaxPrice, leg.MaxPrice) : origin.MaxPrice;
        }

        /// <summary>
        /// Strongest qualifying body in the leg: in the zone direction, at least MinBodyRatio ATR
        /// and at least 60 percent of the range; the largest body wins. Returns null when none
        /// qualifies.
        /// </summary>
        private ZoneMetrics FindDisplacementBar(int direction, int from, int to, double atr) {
            ZoneMetrics best = null;
            double bestBody = 0d;
            for (int i = from; i <= to; i++) {
                ZoneMetrics bar = Bar15At(i);
                double body = (bar.MidPrice - bar.Span) * direction;
                double range = bar.MinPrice - bar.MaxPrice;
                if (body > 0d && range > 0d && body >= MinBodyRatio * atr && body / range >= 0.6 && body > bestBody) {
                    best = bar;
                    bestBody = body;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the oldest stored break in this direction that happened inside the leg and broke
        /// a level formed before the leg started, so a level created by the leg itself does not
        /// count.
        /// </summary>
        private BreakCandidate FindBreak(int direction, int from, int to) {
            for (int i = 0; i < breaks.Count; i++) {
                BreakCandidate brk = breaks[i];
                if (brk.Direction == direction && brk.BreakBar >= from && brk.BreakBar <= to && brk.BrokenLevel.BarIndex < from) {
                    return brk;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries leg lengths 1 to 3 ending at this bar and creates a zone from the shortest leg
        /// that has the required move, a displacement bar and a break. Failing that, with tracking
        /// on, it traces the furthest-reaching partial candidate.
        /// </summary>
        private void DetectZones(List<ZoneRecord> events, int direction, int barNumber, double atr) {
            // Index into lastZoneBar: 1 for bullish, 0 for bearish.
            int side = direction > 0 ? 1 : 0;
            ZoneMetrics current = Bar15At(barNumber);
            int foundLength = -1;
            int displacedLength = -1;
            int impulseLength = -1;
            double foundMove = 0d;
            double displacedMove = 0d;
            double impulseMove = 0d;
            ZoneMetrics foundBar = null;
            ZoneMetrics displacedBar = null;
            BreakCandidate foundBreak = null;
            for (int length = 1; length <= LegBarCount; length++) {
                int legStart = barNumber - length + 1;
                int origin = legStart - 1;
                // A leg may not start at or before the bar that created the previous zone on this
                // side, so zones on one side never share leg bars; reaching that bar ends the
                // search.
                if (legStart <= lastZoneBar[side]) break;
                ZoneMetrics originBar = Bar15At(origin);
                ZoneMetrics startBar = Bar15At(legStart);
                if (originBar == null || startBar == null) break;
                // With ATR 10, a one-bar leg opening at 100 and closing at 106 moves 6 < 8 and is
                // skipped, while a two-bar leg opening at 97 moves 9 and is considered.
                double move = (current.MidPrice - startBar.Span) * direction;
                if (move < ImpulseRatio * atr) continue;
                if (impulseLength < 0) {
                    impulseLength = length;
                    impulseMove = move;
                }
                // The first length with enough move and the first with a displacement bar are
                // remembered for the diagnostic trace, even if no length yields a break.
                ZoneMetrics displacement = FindDisplacementBar(direction, legStart, barNumber, atr);
                if (displacement == null) continue;
                if (displacedLength < 0) {
                    displacedLength = length;
                    displacedMove = move;
                    displacedBar = displacement;
                }
                BreakCandidate brk = FindBreak(direction, legStart, barNumber);
                if (brk == null) continue;
                foundLength = length;
                foundMove = move;
                foundBar = displacement;
                foundBreak = brk;
                break;
            }
            // lastZoneBar is set before CreateZone runs, so this leg blocks overlapping legs even
            // when CreateZone rejects or skips the zone.
            if (foundLength >= 0) {
                lastZoneBar[side] = barNumber;
                CreateZone(events, direction, barNumber, foundLength, atr, foundMove, foundBar, foundBreak);
                return;
            }
            if (!TrackingEnabled || impulseLength < 0) return;
            bool displaced = displacedLength >= 0;
            ZoneEvaluation evaluation = EvaluateCandidate(direction, barNumber, displaced ? displacedLength : impulseLength, atr,
                displaced ? displacedMove : impulseMove, displaced ? displacedBar : null, null);
            TraceCandidate(evaluation, current.StartTime, StringResources.B());
        }

        /// <summary>
        /// Measures every attribute of a candidate leg: labels, widths under several geometries,
        /// swing and session sweep checks, whether the leg reached an older swing, gaps, overlap
        /// with live zones, displacement and break. It returns them without changing any engine
        /// state.
        /// </summary>
        private ZoneEvaluation EvaluateCandidate(int direction, int barNumber, int legLength, double atr, double move,
            ZoneMetrics displacementBar, BreakCandidate brk) {
            int legStart = barNumber - legLength + 1;
            int origin = legStart - 1;
            ZoneMetrics originBar = Bar15At(origin);
            ZoneMetrics startBar = Bar15At(legStart);
            ZoneMetrics current = Bar15At(barNumber);

            ZoneEvaluation eval = new ZoneEvaluation();
            // The candidate label is built from the fifteen-minute close time, whereas zone ids in
            // CreateZone use the origin bar's time.
            eval.Label = StringResources.aLe() + (direction > 0 ? StringResources.nc() : StringResources.NV()) + StringResources.Bb()
                + current.StartTime.ToString(StringResources.mJ(), Invariant);
            eval.Index = direction;
            eval.Touches = legLength;
            eval.FirstTouchTime = current.StartTime;
            eval.LastTouchTime = originBar.StartTime;
            eval.LowPrice = atr;
            eval.HighPrice = move / atr;
            // Origin type: aLF() when the origin bar closed against the leg direction (a down bar
            // before a bullish leg), lC() otherwise.
            eval.Detail = (originBar.MidPrice - originBar.Span) * direction < 0d ? StringResources.aLF() : StringResources.lC();

            double top;
            double bottom;
            // Volume, Drift and Pressure hold the zone width in ATRs under three fixed geometries;
            // the configured geometry below gives the actual edges, stored in Width and Depth.
            GetZoneBounds(MpIzeZoneGeom.V1_ORIGIN_PLUS_LEG1, direction, originBar, startBar, out top, out bottom);
            eval.Volume = (top - bottom) / atr;
            GetZoneBounds(MpIzeZoneGeom.ORIGIN_CANDLE, direction, originBar, startBar, out top, out bottom);
            eval.Drift = (top - bottom) / atr;
            GetZoneBounds(MpIzeZoneGeom.ORIGIN_BODY_FARWICK, direction, originBar, startBar, out top, out bottom);
            eval.Pressure = (top - bottom) / atr;
            // The top and bottom left by this last call are the ones used further down for the
            // overlap test.
            GetZoneBounds(Options.GeomKind, direction, originBar, startBar, out top, out bottom);
            eval.Width = top;
            eval.Depth = bottom;
            eval.Slope = (top - bottom) / atr;
            // PdPosition is the origin bar's full range in ATRs; VolumeRatio is how far the first
            // leg bar reaches past the origin on the far side, in ATRs, clamped at 0.
            eval.PdPosition = (originBar.MinPrice - originBar.MaxPrice) / atr;
            eval.VolumeRatio = Math.Max(0d, direction > 0 ? originBar.MaxPrice - startBar.MaxPrice : startBar.MinPrice - originBar.MinPrice) / atr;

            // The sweep is judged at the deeper of the origin and first leg bar: the lower low for
            // a bullish leg.
            double sweepExtreme = direction > 0
                ? Math.Min(originBar.MaxPrice, startBar.MaxPrice)
                : Math.Max(originBar.MinPrice, startBar.MinPrice);
            // Swing levels must predate the origin, while session levels may carry the origin's
            // own bar number, because session levels are numbered by the bar that published them.
            eval.FirstCheck = ScanLiquiditySweeps(swings15, direction, origin, legStart, sweepExtreme, current.MidPrice, atr, SweepLookbackBars, false);
            eval.LastCheck = ScanLiquiditySweeps(sessionLevels, direction, origin, legStart, sweepExtreme, current.MidPrice, atr, SweepLookbackBars, true);
            // Options.SweepKind picks which check counts as the sweep: swing only, session only,
            // or either one.
            if (Options.SweepKind == MpIzeSweepDef.SWING15_V1) {
                eval.HasDisplacement = eval.FirstCheck.IsRejected;
            } else if (Options.SweepKind == MpIzeSweepDef.SESSION) {
                eval.HasDisplacement = eval.LastCheck.IsRejected;
            } else {
                eval.HasDisplacement = eval.FirstCheck.IsRejected || eval.LastCheck.IsRejected;
            }

            // Deepest price across origin and leg, passed to ScanDisplacement to see whether the
            // leg reached an older opposite swing.
            double legExtreme = direction > 0 ? double.MaxValue : double.MinValue;
            for (int i = origin; i <= barNumber; i++) {
                ZoneMetrics bar = Bar15At(i);
                legExtreme = direction > 0 ? Math.Min(legExtreme, bar.MaxPrice) : Math.Max(legExtreme, bar.MinPrice);
            }
            eval.Inval15M = ScanDisplacement(swings15, direction, origin, legExtreme, atr, SweepLookbackBars);

            // Flags the leg when any three-bar window centred on a leg bar leaves a gap in the leg
            // direction: for a bullish leg, a later low above an earlier high.
            for (int i = legStart; i <= barNumber - 1; i++) {
                ZoneMetrics before = Bar15At(i - 1);
                ZoneMetrics after = Bar15At(i + 1);
                if (before == null || after == null) continue;
                if ((direction > 0 ? after.MaxPrice - before.MinPrice : before.MaxPrice - after.MinPrice) > 0d) {
                    eval.IsMitigated = true;
                    break;
                }
            }

            // Quality: aLf() when a fifteen-minute swing was swept, akU() when the leg reached an
            // older swing, ajR() otherwise; akU() zones without a gap get akt(), which Close15mBar
            // settles later.
            if (eval.FirstCheck.IsRejected) {
                eval.QualityLabel = StringResources.aLf();
            } else if (eval.Inval15M.IsValid) {
                eval.QualityLabel = StringResources.akU();
            } else {
                eval.QualityLabel = StringResources.ajR();
            }
            if (eval.QualityLabel == StringResources.akU()) {
                eval.AlignmentLabel = eval.IsMitigated ? StringResources.akU() : StringResources.akt();
            } else {
                eval.AlignmentLabel = eval.QualityLabel;
            }
            // Freshness, used by the RequireDistal gate, accepts a swing-sweep quality only with
            // UseBos and a reached-swing quality only with UseMss.
            eval.IsFresh = (Options.UseBos && eval.QualityLabel == StringResources.aLf())
                || (Options.UseMss && eval.QualityLabel == StringResources.akU());

            // Overlap with any live zone of the same direction, using the configured geometry's
            // edges; CreateZone rejects on it.
            for (int z = 0; z < zones.Count; z++) {
                ZoneSnapshot zone = zones[z];
                if (!zone.Dead && zone.Touches == direction && zone.Lower <= top && zone.Upper >= bottom) {
                    eval.HasSweep = true;
                    break;
                }
            }

            // Displacement size is reported as body over ATR (Top) and body over range (Bottom).
            eval.IsBull = displacementBar != null;
            if (displacementBar != null) {
                eval.Top = Math.Abs(displacementBar.MidPrice - displacementBar.Span) / atr;
                eval.Bottom = Math.Abs(displacementBar.MidPrice - displacementBar.Span) / (displacementBar.MinPrice - displacementBar.MaxPrice);
            }
            eval.HasFvg = brk != null;
            if (brk != null) {
                eval.Tag = brk.BreakReason;
                eval.Mid = brk.BreakRatio;
            }
            return eval;
        }

        /// <summary>
        /// Writes one trace per candidate stage in the fixed order liquidity, sweep, zone,
        /// displacement, break, and marks every record after the first evaluated failure; that
        /// first failure is stored on the evaluation, which is then appended to Setups.
        /// </summary>
        private void TraceCandidate(ZoneEvaluation eval, DateTime time, string zoneId) {
            MpIzeSweepDef sweepDef = Options.SweepKind;
            bool requireSweep = Options.RequireSweep;

            bool hasLiquidity;
            MpIzeReject sweepReject;
            switch (sweepDef) {
                case MpIzeSweepDef.SESSION:
                    hasLiquidity = eval.LastCheck.Attempts > 0;
                    sweepReject = eval.LastCheck.Reject;
                    break;
                case MpIzeSweepDef.SWING15_V1:
                    hasLiquidity = eval.FirstCheck.Attempts > 0;
                    sweepReject = eval.FirstCheck.Reject;
                    break;
                default:
                    hasLiquidity = eval.FirstCheck.Attempts > 0 || eval.LastCheck.Attempts > 0;
                    // In the combined mode, the reject comes from whichever check ranks higher in
                    // SweepRejectRank, the session result only when strictly higher; a swing
                    // NOT_REACHED against a session NO_CLOSE_BACK reports NO_CLOSE_BACK.
                    sweepReject = SweepRejectRank(eval.FirstCheck.Reject) < SweepRejectRank(eval.LastCheck.Reject)
                        ? eval.LastCheck.Reject
                        : eval.FirstCheck.Reject;
                    break;
            }

            // The zone stage fails when it is too wide in ATRs, when the origin type is wrong
            // while ExtraGateA is set, or when it overlaps a live zone; the reject names the first
            // of these that applies.
            bool widthOk = eval.Slope <= Options.Threshold;
            bool htfMode = Options.RequireDistal;
            bool pdAligned = !Options.ExtraGateA || eval.Detail == StringResources.aLF();
            MpIzeStage[] stages = new MpIzeStage[] {
                MpIzeStage.LIQUIDITY, MpIzeStage.SWEEP, MpIzeStage.INSTITUTIONAL_ZONE, MpIzeStage.DISPLACEMENT, MpIzeStage.BOS_MSS
            };
            // Liquidity and sweep are only evaluated when a sweep or higher-timeframe liquidity is
            // required; otherwise they are traced as informational.
            bool[] evaluated = new bool[] { requireSweep || htfMode, requireSweep || htfMode, true, true, true };
            // In higher-timeframe mode the sweep stage passes on freshness instead of on the sweep
            // itself.
            bool[] passed = new bool[] {
                hasLiquidity,
                htfMode ? eval.IsFresh : eval.HasDisplacement,
                widthOk && pdAligned && !eval.HasSweep,
                eval.IsBull,
                eval.HasFvg
            };
            MpIzeReject[] rejects = new MpIzeReject[] {
                htfMode ? MpIzeReject.NO_LIQUIDITY_POOL : MpIzeReject.NO_LIQUIDITY,
                htfMode ? MpIzeReject.NO_HTF_LIQUIDITY : sweepReject,
                !widthOk ? MpIzeReject.ZONE_TOO_WIDE : !pdAligned ? MpIzeReject.ZONE_PD_MISALIGNED : MpIzeReject.ZONE_OVERLAP,
                MpIzeReject.DISP_NO_STRONG_BODY,
                MpIzeReject.BOS_NOT_IN_LEG
            };

            string[] notes = new string[5];
            if (htfMode) {
                notes[0] = hasLiquidity ? StringResources.B() : StringResources.aLG();
                if (eval.IsFresh) {
                    notes[1] = eval.QualityLabel;
                } else if (eval.QualityLabel == StringResources.ajR()) {
                    notes[1] = StringResources.aLh() + eval.FirstCheck.Reject;
                } else if (eval.QualityLabel == StringResources.aLf()) {
                    notes[1] = StringResources.aLH();
                } else {
                    notes[1] = StringResources.aLg();
                }
            }

            string[] values = new string[5];
            values[0] = BuildLogLine(StringResources.aLI(), sweepDef, StringResources.aLi(), eval.FirstCheck.Attempts,
                StringResources.aLJ(), eval.FirstCheck.BarCount, StringResources.aLj(), eval.LastCheck.Attempts,
                StringResources.aLK(), eval.LastCheck.BarCount);
            string sweepValues = BuildLogLine(StringResources.aLI(), sweepDef,
                StringResources.aLk(), eval.FirstCheck.IsRejected, StringResources.aLL(), eval.FirstCheck.Reject,
                StringResources.aLl(), eval.FirstCheck.EntryPrice, StringResources.aLM(), eval.FirstCheck.StopPrice,
                StringResources.aLm(), eval.LastCheck.IsRejected, StringResources.aLN(), eval.LastCheck.Reject,
                StringResources.aLn(), eval.LastCheck.Note, StringResources.aLO(), eval.LastCheck.EntryPrice,
                StringResources.aLo(), eval.LastCheck.StopPrice);
            string htfValues = htfMode
                ? StringResources.p() + BuildLogLine(StringResources.akW(), eval.QualityLabel, StringResources.akZ(), eval.AlignmentLabel,
                    StringResources.aLP(), eval.Inval15M.IsValid, StringResources.akw(), eval.Inval15M.Label,
                    StringResources.aLp(), eval.Inval15M.Target, StringResources.aLQ(), eval.Inval15M.Stop,
                    StringResources.aLq(), eval.Inval15M.Entry, StringResources.aLR(), eval.IsMitigated)
                : StringResources.B();
            values[1] = sweepValues + htfValues;
            values[2] = BuildLogLine(StringResources.aLr(), Options.GeomKind, StringResources.aLS(), eval.Width,
                StringResources.aLs(), eval.Depth, StringResources.aLT(), eval.Slope, StringResources.aLt(), Options.Threshold,
                StringResources.aLU(), eval.HasSweep, StringResources.aLu(), eval.Detail, StringResources.aLV(), eval.Volume,
                StringResources.aLv(), eval.Drift, StringResources.aLW(), eval.Pressure, StringResources.aLw(), eval.PdPosition,
                StringResources.aLX(), eval.VolumeRatio, StringResources.aLx(), eval.LastTouchTime);
            values[3] = BuildLogLine(StringResources.aLY(), eval.HighPrice, StringResources.aLy(), eval.Touches,
                StringResources.aLZ(), eval.Top, StringResources.aLz(), eval.Bottom);
            values[4] = BuildLogLine(StringResources.alA(), eval.HasFvg, StringResources.ala(), eval.Tag,
                StringResources.alB(), eval.Mid);

            // Records at or after the first failure still get written, with the afterFailure gate,
            // so every stage's values stay visible.
            int firstFailure = -1;
            for (int i = 0; i < stages.Length; i++) {
                bool afterFailure = firstFailure >= 0;
                TraceRecord record = AddTrace(time, StringResources.aju(), eval.Label, zoneId, StringResources.B(), eval.Index,
                    StringResources.B(), stages[i], evaluated[i], passed[i], rejects[i],
                    notes[i] ?? (passed[i] ? StringResources.B() : null), values[i], afterFailure);
                record.RejectReason = eval.QualityLabel;
                record.HtfLiquidityClass = eval.AlignmentLabel;
                record.OriginType = eval.Detail;
                if (!afterFailure && evaluated[i] && !passed[i]) {
                    firstFailure = i;
                    eval.Stage = stages[i];
                    eval.Reject = rejects[i];
                }
            }
            Setups.Add(eval);
        }

        /// <summary>
        /// Builds a zone from a leg that passed DetectZones, fills its measured attributes and
        /// score, traces it, and then applies the creation gates; a zone that fails any gate gets
        /// grade 7 and an event but is not added to zones.
        /// </summary>
        private void CreateZone(List<ZoneRecord> events, int direction, int barNumber, int legLength, double atr, double move,
            ZoneMetrics displacementBar, BreakCandidate brk) {
            int legStart = barNumber - legLength + 1;
            int origin = legStart - 1;
            ZoneMetrics originBar = Bar15At(origin);
            ZoneMetrics current = Bar15At(barNumber);
            // The id depends on direction and the origin bar's time, so a second leg from the same
            // origin in the same direction is ignored while the first zone is still in the list.
            string id = StringResources.akP() + (direction > 0 ? StringResources.nc() : StringResources.NV()) + StringResources.Bb()
                + originBar.StartTime.ToString(StringResources.mJ(), Invariant);
            if (FindZone(id) != null) return;

            ZoneEvaluation eval = EvaluateCandidate(direction, barNumber, legLength, atr, move, displacementBar, brk);
            ZoneSnapshot zone = new ZoneSnapshot();
            zone.Note = id;
            zone.Touches = direction;
            zone.StartedAt = originBar.StartTime;
            zone.FirstTouchAt = current.StartTime;
            zone.AnchorBar = barNumber;
            zone.ReferenceBar = legStart;
            zone.SlopeValue = atr;
            zone.Grade = 0;
            zone.ClosedAt = SessionDate(current.StartTime);
            zone.MssCount = 1;
            zone.Upper = eval.Width;
            zone.Lower = eval.Depth;
            zone.Tag = eval.Detail;
            zone.MidLevel = move / atr;
            zone.BosCount = legLength;
            // DetectZones only calls this with a displacement bar and a break, so both are
            // dereferenced without null checks.
            zone.Gap = Math.Abs(displacementBar.MidPrice - displacementBar.Span) / atr;
            zone.Swing = Math.Abs(displacementBar.MidPrice - displacementBar.Span) / (displacementBar.MinPrice - displacementBar.MaxPrice);
            zone.IsBear = true;
            zone.Header = brk.BreakReason;
            zone.DepthRatio = brk.BreakRatio;
            zone.BottomOffset = brk.BrokenLevel.Elapsed;
            zone.Pressure = (zone.Upper - zone.Lower) / atr;
            zone.IsDisplaced = eval.FirstCheck.IsRejected;
            zone.IsSwept = eval.LastCheck.IsRejected;
            zone.Detail = eval.LastCheck.IsRejected ? eval.LastCheck.Note : StringResources.B();
            zone.IsBull = eval.HasDisplacement;
            // The recorded sweep level follows SweepKind: session levels for session mode, or in
            // the combined mode when the swing check failed; otherwise the swing level.
            if (eval.HasDisplacement) {
                bool useSession = Options.SweepKind == MpIzeSweepDef.SESSION
                    || (Options.SweepKind == MpIzeSweepDef.SWING15_OR_SESSION && !eval.FirstCheck.IsRejected);
                zone.TopOffset = useSession ? eval.LastCheck.StopPrice : eval.FirstCheck.StopPrice;
            }
            zone.Marker = eval.QualityLabel;
            zone.Parent = eval;
            zone.Tail = eval.QualityLabel == StringResources.akU() ? eval.Inval15M.Label : StringResources.B();
            // Pivot is the swept swing for swing-sweep quality, the reached swing for
            // reached-swing quality, and NaN otherwise.
            if (eval.QualityLabel == StringResources.aLf()) {
                zone.Pivot = eval.FirstCheck.StopPrice;
            } else if (eval.QualityLabel == StringResources.akU()) {
                zone.Pivot = eval.Inval15M.Target;
            } else {
                zone.Pivot = double.NaN;
            }

            // Places the zone midpoint in the recent range: with a range of 100 to 200 and a zone
            // midpoint of 130, Atr is 0.3 and Reason is alC(); 0.5 or more gives alb(). A flat or
            // empty range leaves both unset.
            double rangeHigh = double.MinValue;
            double rangeLow = double.MaxValue;
            for (int i = barNumber - ZoneLookbackBars + 1; i <= barNumber; i++) {
                ZoneMetrics bar = Bar15At(i);
                if (bar == null) continue;
                rangeHigh = Math.Max(rangeHigh, bar.MinPrice);
                rangeLow = Math.Min(rangeLow, bar.MaxPrice);
            }
            if (rangeHigh > rangeLow) {
                zone.Atr = ((zone.Upper + zone.Lower) / 2d - rangeLow) / (rangeHigh - rangeLow);
                zone.Reason = zone.Atr < 0.5 ? StringResources.alC() : StringResources.alb();
            }

            // Volume confirmation needs all 20 bars before the leg; if any was trimmed, or the
            // history is shorter, VolumeRatioValue is left unset.
            List<double> volumes = new List<double>();
            bool complete = true;
            for (int i = legStart - MedianWindow; i <= legStart - 1; i++) {
                ZoneMetrics bar = Bar15At(i);
                if (bar == null) {
                    complete = false;
                    break;
                }
                volumes.Add(bar.Width);
            }
            if (complete && volumes.Count == MedianWindow) {
                volumes.Sort();
                // Sorted volumes with 400 and 500 at positions 9 and 10 give a median of 450; a
                // two-bar leg with volumes 900 and 1800 then gives 2700 / 2 / 450 = 3.
                double median = (volumes[9] + volumes[10]) / 2d;
                double legVolume = 0d;
                for (int i = legStart; i <= barNumber; i++) legVolume += Bar15At(i).Width;
                if (median > 0d) zone.VolumeRatioValue = legVolume / legLength / median;
            }

            // At creation the gap window centred on the creation bar cannot be measured yet, so
            // Hint may be akt() here and change at confirmation.
            MeasureFvg(zone, barNumber);
            if (eval.QualityLabel == StringResources.akU()) {
                zone.Hint = zone.HasFvg ? StringResources.akU() : StringResources.akt();
            } else {
                zone.Hint = eval.QualityLabel;
            }
            eval.AlignmentLabel = zone.Hint;
            zone.Extent = ScoreZone(zone);
            if (TrackingEnabled) {
                zone.Label = eval.Label;
                eval.Source = id;
                TraceCandidate(eval, current.StartTime, id);
            }

            // Gate order: required sweep, required freshness, width against Options.Threshold,
            // origin type with ExtraGateA, then overlap; the first failure decides the summary and
            // event.
            if (Options.RequireSweep && !eval.HasDisplacement) {
                zone.Grade = 7;
                zone.Summary = StringResources.alc();
                AddEvent(events, zone, current.StartTime, StringResources.alc(), StringResources.alc(), atr1);
                return;
            }
            if (Options.RequireDistal && !eval.IsFresh) {
                zone.Grade = 7;
                zone.Summary = StringResources.akX();
                AddEvent(events, zone, current.StartTime, StringResources.alD(), StringResources.akX(), atr1);
                return;
            }
            if (zone.Pressure > Options.Threshold) {
                zone.Grade = 7;
                zone.Summary = StringResources.ald();
                AddEvent(events, zone, current.StartTime, StringResources.ald(), StringResources.ald(), atr1);
                return;
            }
            if (Options.ExtraGateA && eval.Detail != StringResources.aLF()) {
                zone.Grade = 7;
                zone.Summary = StringResources.alE();
                AddEvent(events, zone, current.StartTime, StringResources.alE(), StringResources.alE(), atr1);
                return;
            }
            if (eval.HasSweep) {
                zone.Grade = 7;
                zone.Summary = StringResources.aKc();
                AddEvent(events, zone, current.StartTime, StringResources.aKc(), StringResources.aKc(), atr1);
                return;
            }
            // An accepted zone starts both session-day counters at 1 in its creation session day
            // and stays at grade 0 until the next fifteen-minute close confirms it.
            zone.ResetAt = zone.ClosedAt;
            zone.Offset = 1;
            zones.Add(zone);
            AddEvent(events, zone, current.StartTime, StringResources.ale(), StringResources.B(), atr1);
        }

        /// <summary>
        /// Largest three-bar gap in the zone direction across the leg, in creation-time ATRs.
        /// Windows whose right neighbour lies past limitBar are skipped, and imported zones, with
        /// bar numbers of -1, are skipped entirely.
        /// </summary>
        private void MeasureFvg(ZoneSnapshot zone, int limitBar) {
            if (zone.ReferenceBar < 0 || zone.AnchorBar < 0) return;
            double best = double.NaN;
            for (int i = zone.ReferenceBar; i <= zone.AnchorBar; i++) {
                if (i + 1 > limitBar) break;
                ZoneMetrics before = Bar15At(i - 1);
                ZoneMetrics after = Bar15At(i + 1);
                if (before == null || after == null) continue;
                double gap = zone.Touches > 0 ? after.MaxPrice - before.MinPrice : before.MaxPrice - after.MinPrice;
                if (gap > 0d && (double.IsNaN(best) || gap > best)) best = gap;
            }
            zone.HasFvg = !double.IsNaN(best);
            // With no gap, FvgRatio is 0; a gap of 3 with SlopeValue 10 gives 0.3.
            zone.FvgRatio = zone.HasFvg ? best / zone.SlopeValue : 0d;
        }

        private static double Clamp01(double value) {
            if (value < 0d) return 0d;
            if (value > 1d) return 1d;
            return value;
        }

        /// <summary>
        /// Weighted score up to 90: sweep 20, move 15 (full at 1.6 ATR), displacement body 10 (full
        /// at 1.1 ATR), break 10 (full at 0.5 ATR), gap 15 or 7, narrowness 10 (full at zero width,
        /// none at 0.6 ATR or wider), and 5 each for two flags. A move of 0.8 ATR adds 7.5.
        /// </summary>
        private static double ScoreZone(ZoneSnapshot zone) {
            double score = (zone.IsBull ? 20 : 0)
                + 15d * Clamp01(zone.MidLevel / 1.6)
                + 10d * Clamp01(zone.Gap / 1.1)
                + (zone.IsBear ? 10d * Clamp01(zone.DepthRatio / 0.5) : 0d)
                + (zone.HasStrongFvg ? 15 : zone.HasFvg ? 7 : 0)
                + 10d * Clamp01(1d - zone.Pressure / 0.6)
                + (zone.PDAligned ? 5 : 0)
                + (zone.VolumeConfirmation ? 5 : 0);
            return Math.Round(score, 2);
        }

        /// <summary>
        /// State values use the Ll() format and the invariant culture so that ParseState reads them
        /// back the same way on any machine.
        /// </summary>
        private static string FormatState(double value) {
            return value.ToString(StringResources.Ll(), Invariant);
        }

        private static double ParseState(string text) {
            return double.Parse(text, Invariant);
        }

        /// <summary>
        /// Saves only lastBarTime and each zone's persistent fields; lifecycle phase, bars, swings,
        /// levels and ATRs are not written, which is why ImportState returns zones to idle and
        /// freezes them until restoreTime.
        /// </summary>
        public string ExportState() {
            StringBuilder sb = new StringBuilder();
            sb.Append(StringResources.alF()).Append(lastBarTime.Ticks.ToString(Invariant)).Append('\n');
            foreach (ZoneSnapshot z in zones) {
                // Field order here must match the reads in ImportState one for one; the record tag
                // plus 36 fields makes the 37 parts that ImportState requires.
                sb.Append(string.Join(StringResources.Bp(), new string[] {
                    StringResources.alf(),
                    z.Note,
                    z.Touches.ToString(Invariant),
                    FormatState(z.Upper),
                    FormatState(z.Lower),
                    z.StartedAt.Ticks.ToString(Invariant),
                    z.Tag,
                    z.FirstTouchAt.Ticks.ToString(Invariant),
                    z.ConfirmedAt.Ticks.ToString(Invariant),
                    z.IsBull ? StringResources.Br() : StringResources.BR(),
                    FormatState(z.TopOffset),
                    FormatState(z.MidLevel),
                    z.BosCount.ToString(Invariant),
                    FormatState(z.Gap),
                    FormatState(z.Swing),
                    z.IsBear ? StringResources.Br() : StringResources.BR(),
                    z.Header,
                    FormatState(z.DepthRatio),
                    FormatState(z.BottomOffset),
                    z.HasFvg ? StringResources.Br() : StringResources.BR(),
                    FormatState(z.FvgRatio),
                    FormatState(z.Pressure),
                    FormatState(z.SlopeValue),
                    z.MssCount.ToString(Invariant),
                    z.ClosedAt.Ticks.ToString(Invariant),
                    z.Age.ToString(Invariant),
                    FormatState(z.Momentum),
                    z.Grade.ToString(Invariant),
                    z.Bars.ToString(Invariant),
                    z.ExpiredAt.Ticks.ToString(Invariant),
                    z.LastTouchAt.Ticks.ToString(Invariant),
                    z.Reason,
                    FormatState(z.Atr),
                    FormatState(z.VolumeRatioValue),
                    z.Summary,
                    z.ReactionAt.Ticks.ToString(Invariant),
                    FormatState(z.Extent)
                })).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds zones from exported text, one record per line; unrecognised lines and lines
        /// with too few parts are skipped, and a malformed number throws from the Parse calls.
        /// </summary>
        public void ImportState(string markerText) {
            if (string.IsNullOrEmpty(markerText)) return;
            string[] lines = markerText.Split(new char[] { '\n' });
            for (int li = 0; li < lines.Length; li++) {
                string[] p = lines[li].Split(new char[] { ';' });
                // The header line sets restoreTime from its tick count, and zones stay frozen
                // until a later bar arrives.
                if (p.Length >= 2 && p[0] == StringResources.alG()) {
                    long tick = long.Parse(p[1], Invariant);
                    restoreTime = new DateTime(tick);
                } else if (p.Length >= 37 && p[0] == StringResources.alf()) {
                    int i = 1;
                    ZoneSnapshot z = new ZoneSnapshot();
                    z.Note = p[i++];
                    z.Touches = int.Parse(p[i++], Invariant);
                    z.Upper = ParseState(p[i++]);
                    z.Lower = ParseState(p[i++]);
                    z.StartedAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.Tag = p[i++];
                    z.FirstTouchAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.ConfirmedAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.IsBull = p[i++] == StringResources.Br();
                    z.TopOffset = ParseState(p[i++]);
                    z.MidLevel = ParseState(p[i++]);
                    z.BosCount = int.Parse(p[i++], Invariant);
                    z.Gap = ParseState(p[i++]);
                    z.Swing = ParseState(p[i++]);
                    z.IsBear = p[i++] == StringResources.Br();
                    z.Header = p[i++];
                    z.DepthRatio = ParseState(p[i++]);
                    z.BottomOffset = ParseState(p[i++]);
                    z.HasFvg = p[i++] == StringResources.Br();
                    z.FvgRatio = ParseState(p[i++]);
                    z.Pressure = ParseState(p[i++]);
                    z.SlopeValue = ParseState(p[i++]);
                    z.MssCount = int.Parse(p[i++], Invariant);
                    z.ClosedAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.Age = int.Parse(p[i++], Invariant);
                    z.Momentum = ParseState(p[i++]);
                    z.Grade = int.Parse(p[i++], Invariant);
                    z.Bars = int.Parse(p[i++], Invariant);
                    z.ExpiredAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.LastTouchAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.Reason = p[i++];
                    z.Atr = ParseState(p[i++]);
                    z.VolumeRatioValue = ParseState(p[i++]);
                    z.Summary = p[i++];
                    z.ReactionAt = new DateTime(long.Parse(p[i++], Invariant));
                    z.Extent = ParseState(p[i++]);
                    // Imported zones come back as confirmed idle zones: grade 0 becomes 1 with
                    // FirstTouchAt as its confirmation time, and any other grade on a zone not
                    // flagged Dead is forced to 1.
                    if (z.Grade == 0) {
                        z.Grade = 1;
                        z.ConfirmedAt = z.FirstTouchAt;
                    } else if (!z.Dead && z.Grade != 1) {
                        z.Grade = 1;
                    }
                    // Touch arming and lifecycle state are not saved, so every imported zone
                    // restarts idle and unarmed.
                    z.Phase = 0;
                    z.HasSweep = false;
                    z.HasDisplacement = true;
                    // Bar numbers of -1 keep imported zones out of the fifteen-minute confirmation
                    // loop and MeasureFvg, since exported zones carry no bar numbers for this run.
                    z.AnchorBar = -1;
                    z.ReferenceBar = -1;
                    z.ResetAt = z.ClosedAt;
                    // Both session-day counters resume from the exported MssCount, and ResetAt
                    // equals ClosedAt, so the next new session day increments them as usual.
                    z.Offset = z.MssCount;
                    z.IsLate = z.Dead;
                    // A record with an id already present replaces that zone instead of adding a
                    // duplicate.
                    ZoneSnapshot existing = FindZone(z.Note);
                    if (existing != null) zones.Remove(existing);
                    zones.Add(z);
                }
            }
        }

        /// <summary>
        /// One fifteen-minute break: the bar number, the side, the swing level broken, how far the
        /// close cleared it in ATRs, and whether it reversed the previous break's side.
        /// </summary>
        private sealed class BreakCandidate {
            public int BreakBar;
            public int Direction;
            public TouchState BrokenLevel;
            public double BreakRatio;
            public string BreakReason = StringResources.B();
        }
    }
}
