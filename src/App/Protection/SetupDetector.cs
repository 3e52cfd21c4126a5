/*
 * Runs fifteen numbered setup detectors ("slots") against each incoming bar and returns the trade
 * setups confirmed on that bar. Evaluate first updates the levels the slots share: overnight,
 * pre-market and opening-range highs and lows, a 15-minute average range, and a history of up to
 * 60 bars. It then runs each slot through RunSlot, so an exception in one detector blanks only
 * that slot. Slots 1–9 are computed here from breakout, swing and Fibonacci trackers and from the
 * opening-drive and bias-retest logic; slots 10–15 delegate to the strategy objects exposed as
 * public fields. Every slot writes its state into a StatusReport, and FindActiveSlot picks the
 * most advanced one. Calls must arrive once per bar in time order, because the history, the
 * previous-bar high and low, and the session resets all assume it.
 */
#region Using declarations
using VelneFenLib;

using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing;
using Resources;
using Trading3;
#endregion

namespace App.Protection
{
    /// <summary>
    /// Holds per-slot detector state across calls, so one instance must be fed a single
    /// instrument's bars in sequence; nothing in it guards against concurrent calls.
    /// </summary>
    public sealed class SetupDetector
    {
        #region Detector activation
        /// <summary>
        /// The fixed number of slots; the loops below hard-code 1..15 rather than reading this
        /// constant.
        /// </summary>
        public const int SlotCount = 15;
        /// <summary>
        /// Has sixteen entries so it can be indexed directly by slot number; entry 0 is never read
        /// by the slot code. A false entry makes that slot call DisableSlot instead of evaluating.
        /// </summary>
        public readonly bool[] SlotEnabled = { true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true }; // index 1..15
        #endregion

        #region Parameters
        /// <summary>
        /// Slots 10–15 are driven by these six objects, in declaration order from Breakout (slot
        /// 10) to Pattern (slot 15), and they keep their own state between bars.
        /// </summary>
        public readonly RangeBreakoutStrategy Breakout = new RangeBreakoutStrategy();
        public readonly ReversalStrategy Trend = new ReversalStrategy();
        public readonly RangeRetestStrategy Channel = new RangeRetestStrategy();
        public readonly TrendContinuationStrategy Swing = new TrendContinuationStrategy();
        public readonly TrailingStopManager Momentum = new TrailingStopManager();
        public readonly ZoneBreakoutDetector Pattern = new ZoneBreakoutDetector();
        /// <summary>
        /// Floors every distance derived from baseDistance. For example, minDistance is at least 4
        /// ticks and toleranceDistance at least 2 ticks.
        /// </summary>
        public double TickSize = 0.25;
        /// <summary>
        /// End of the "early" window passed to the opening-range swing trackers in slot 1.
        /// </summary>
        public TimeSpan MiddayCutoff = new TimeSpan(12, 0, 0);
        /// <summary>
        /// End of the window in which slot 3 tests pre-market levels.
        /// </summary>
        public TimeSpan LateMorningCutoff = new TimeSpan(11, 0, 0);
        /// <summary>
        /// During pre-market, the overnight breakout in slot 7 is told it is early only before this
        /// time.
        /// </summary>
        public TimeSpan EarlyCutoff = new TimeSpan(7, 30, 0);
        /// <summary>
        /// Opening-drive thresholds. Per the code, these are the same-direction bar count, the
        /// number of opening bars examined, the drive distance in multiples of baseDistance, and
        /// the retracement band the pullback must reach.
        /// </summary>
        public int MinConfirmBars = 3;
        public int ObservationBars = 6;
        public double MinBreakoutRatio = 3.0;
        public double RetraceRatio = 0.382;
        /// <summary>
        /// A pullback deeper than GoldenRatio + 0.15 (0.768 with these defaults) ends the opening
        /// drive as invalid.
        /// </summary>
        public double GoldenRatio = 0.618;
        /// <summary>
        /// Slot 6 looks for a consolidation over the last TrendWindow bars whose height is at most
        /// RangeTolerance times the average 15-minute range.
        /// </summary>
        public int TrendWindow = 15;
        public double RangeTolerance = 0.75;
        /// <summary>
        /// Slot 8 takes its swing high and low from the last SwingWindow bars. This must not exceed
        /// the 60-bar history cap, or the window is never filled.
        /// </summary>
        public int SwingWindow = 30;
        /// <summary>
        /// Expiry in minutes passed to the opening-range and consolidation breakout trackers; the
        /// overnight tracker uses 120 instead.
        /// </summary>
        public int ExpiryMinutes = 30;
        #endregion

        #region State
        /// <summary>
        /// Indexed by slot number. Entry 0 stays null, and every loop in this class reads only
        /// 1..15.
        /// </summary>
        public readonly StatusReport[] Slots = new StatusReport[16];
        /// <summary>
        /// Slot 9 keeps one tracker for each direction. Both are reset together when the trading
        /// day changes.
        /// </summary>
        public readonly FibonacciEntryTracker BullishTracker = new FibonacciEntryTracker { Direction = 1 };
        public readonly FibonacciEntryTracker BearishTracker = new FibonacciEntryTracker { Direction = -1 };
        /// <summary>
        /// End of the window in which slot 9 adds overnight and pre-market levels to the Fibonacci
        /// trackers.
        /// </summary>
        public TimeSpan ExtendedSessionStart = new TimeSpan(15, 30, 0);
        /// <summary>
        /// Slots whose most recent run threw. RunSlot uses this set so that a slot failing on
        /// consecutive bars adds only one entry to Errors.
        /// </summary>
        public readonly HashSet<int> FailedSlots = new HashSet<int>();
        /// <summary>
        /// Reused by every Evaluate call; it is cleared at the start of the call and returned at
        /// the end.
        /// </summary>
        public readonly List<global::Trading3.TradeSetup> Alerts = new List<global::Trading3.TradeSetup>();

        /// <summary>
        /// Date of the current regular session. It is set by StartSession on the first bar at or
        /// after 9:30 on a new date.
        /// </summary>
        private DateTime sessionDate = DateTime.MinValue;
        /// <summary>
        /// Opening-range high and low, accumulated from 9:30 to 9:45. NaN means no opening range
        /// has been built for this session.
        /// </summary>
        private double openingHigh = double.NaN;
        private double openingLow = double.NaN;
        /// <summary>
        /// Pre-market high and low for 3:00–9:30. They are cleared to NaN during the overnight
        /// hours.
        /// </summary>
        private double preMarketHigh = double.NaN;
        private double preMarketLow = double.NaN;
        /// <summary>
        /// Overnight range, seeded by the first bar at or after 20:00 and extended until 3:00.
        /// overnightDate records which evening seeded it.
        /// </summary>
        private double overnightHigh = double.NaN;
        private double overnightLow = double.NaN;
        private DateTime overnightDate = DateTime.MinValue;

        /// <summary>
        /// One breakout tracker each for slot 2 (opening range), slot 6 (consolidation) and slot 7
        /// (overnight range).
        /// </summary>
        private readonly BreakoutTracker openingBreakout = new BreakoutTracker();
        private readonly BreakoutTracker consolidationBreakout = new BreakoutTracker();
        private readonly BreakoutTracker overnightBreakout = new BreakoutTracker();
        /// <summary>
        /// Direction +1 trackers watch a low level and -1 trackers watch a high level. The
        /// RequireSwing pair serves slot 8, and the others serve slots 1 and 3.
        /// </summary>
        private readonly SwingTracker openingLowSwing = new SwingTracker { Direction = 1 };
        private readonly SwingTracker openingHighSwing = new SwingTracker { Direction = -1 };
        private readonly SwingTracker preMarketLowSwing = new SwingTracker { Direction = 1 };
        private readonly SwingTracker preMarketHighSwing = new SwingTracker { Direction = -1 };
        private readonly SwingTracker swingLowTracker = new SwingTracker { Direction = 1, RequireSwing = true };
        private readonly SwingTracker swingHighTracker = new SwingTracker { Direction = -1, RequireSwing = true };

        /// <summary>
        /// Opening-drive state for slot 4. It runs through the observation bars, then arms, then
        /// waits for the pullback and ends with driveFinished. StartSession resets all of it.
        /// </summary>
        private int driveDirection;
        private int driveBars;
        private int observedBars;
        private double driveOrigin = double.NaN;
        private double driveExtreme;
        private double driveBase;
        private double pullbackExtreme;
        private bool driveArmed;
        private bool pullbackStarted;
        private bool driveFinished;

        /// <summary>
        /// High and low of the bar from the previous Evaluate call. The slots compare against them
        /// before they are overwritten at the end of Evaluate.
        /// </summary>
        private double previousHigh;
        private double previousLow;
        private bool hasPrevious;

        /// <summary>
        /// Slot 5 state. This covers whether a retest of the reference level is armed, the bias it
        /// was armed for, the deepest point reached during the retest, and the earliest time
        /// another confirmation may fire.
        /// </summary>
        private bool retestArmed;
        private int lastBias;
        private double retestExtreme;
        private DateTime retestCooldownUntil = DateTime.MinValue;

        /// <summary>
        /// Up to 60 previous bars. The current bar is appended only after all slots run, so every
        /// window read from this list excludes the current bar.
        /// </summary>
        private readonly List<SlopeWindow> recentBars = new List<SlopeWindow>();
        /// <summary>
        /// The consolidation range slot 6 is currently tracking. NaN means none.
        /// </summary>
        private double rangeHigh = double.NaN;
        private double rangeLow = double.NaN;
        private DateTime rangeStart;

        /// <summary>
        /// State of the 15-minute average range: the running average, the current bucket's high and
        /// low, the last close seen, and the close of the previously finished bucket.
        /// </summary>
        private double averageRange = double.NaN;
        private double bucketHigh = double.NaN;
        private double bucketLow = double.NaN;
        private double lastClose = double.NaN;
        private double previousBucketClose = double.NaN;
        /// <summary>
        /// Starts at -1 so the first bar always opens a new bucket without finalizing an empty one.
        /// </summary>
        private int currentBucket = -1;

        /// <summary>
        /// One message per failure onset. Entries are added when a slot throws after having
        /// succeeded, or on its first failure, and this class never removes them.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Names of the slots confirmed since the caller last cleared the list.
        /// </summary>
        public readonly List<string> JustConfirmed = new List<string>();
        /// <summary>
        /// Trading day the Fibonacci trackers were last reset for.
        /// </summary>
        private DateTime fibDay = DateTime.MinValue;
        #endregion

        /// <summary>
        /// Sixteen names indexed by slot number. Entry 0 is not used by the slot loops.
        /// </summary>
        public static readonly string[] SlotNames = {
            StringResources.B(), StringResources.qE(), StringResources.qe(), StringResources.qF(),
            StringResources.qf(), StringResources.qG(), StringResources.qg(), StringResources.qH(),
            StringResources.qh(), StringResources.qI(), StringResources.qi(), StringResources.qJ(),
            StringResources.qj(), StringResources.qK(), StringResources.qk(), StringResources.qL()
        };

        /// <summary>
        /// Builds one StatusReport per slot.
        /// </summary>
        public SetupDetector()
        {
            for (int slot = 1; slot <= 15; slot++)
            {
                StatusReport report = new StatusReport();
                report.RetryCount = slot;
                report.Header = SlotNames[slot];
                // Slots 9–15 get a different body prefix numbered from 1. For example, slot 10
                // gets the QB text followed by 2, while slot 4 gets the Qa text followed by 4.
                report.Body = slot >= 9 ? StringResources.QB() + (slot - 8) : StringResources.Qa() + slot;
                Slots[slot] = report;
            }
        }

        /// <summary>
        /// Maps slot numbers onto consecutive enum values starting at 2: slot 1 gives 2 and slot 15
        /// gives 16. RunSlot relies on this mapping to find the alerts a failing slot created.
        /// </summary>
        public static MpSetupKind ToSetupKind(int slot)
        {
            return (MpSetupKind)(2 + slot - 1);
        }

        #region Public evaluation entry point

        /// <summary>
        /// Processes one bar and returns the setups it confirmed. The returned list is the shared
        /// Alerts instance, so a caller that keeps it past the next call must copy it.
        /// </summary>
        public List<global::Trading3.TradeSetup> Evaluate(PriceBar context)
        {
            Alerts.Clear();

            SlopeWindow bar = context.Bar;
            // Session decisions use the minute before the context timestamp. For example, a
            // context stamped 9:31 is classified as 9:30 and belongs to the opening window.
            DateTime time = context.Timestamp.AddMinutes(-1);
            TimeSpan timeOfDay = time.TimeOfDay;

            // Scale for the distance thresholds. If context.High is not positive it falls back to
            // 4 ticks.
            double baseDistance = context.High > 0 ? context.High : 4 * TickSize;
            // Example with TickSize 0.25 and a base of 10: minDistance = max(1, 1.5) = 1.5 and
            // toleranceDistance = max(0.5, 2.5) = 2.5.
            double minDistance = Math.Max(4 * TickSize, 0.15 * baseDistance);
            double toleranceDistance = Math.Max(2 * TickSize, 0.25 * baseDistance);

            // Runs before the slots so slot 6 sees an average that includes every finished bucket
            // up to this bar.
            UpdateAverageRange(time, bar);

            bool isExtended = context.HasData || context.IsValid;
            double referenceLevel = context.HasData ? context.Level : context.Price;
            // Allows a side only when extended data is present and the close lies on that side of
            // the reference level. With side +1 the close must be above it; when isExtended is
            // false, every side is rejected.
            Func<int, bool> sideFilter = side => isExtended && (bar.Quaternary - referenceLevel) * side > 0;

            // Opening a session resets the opening range and opening-drive state. It waits until
            // 9:30, so bars before the open on a new date still belong to the previous session
            // state.
            if (time.Date != sessionDate && timeOfDay >= new TimeSpan(9, 30, 0))
                StartSession(time.Date);

            // A confirmation is reported for one call only. At the start of each call it is
            // demoted, and the suffix cleared, before the slots run again.
            for (int slot = 1; slot <= 15; slot++)
            {
                StatusReport report = Slots[slot];
                report.Suffix = StringResources.B();
                if (report.SetupPhase == MpSetupPhase.Confirmado)
                    report.SetupPhase = MpSetupPhase.NoDetectado;
            }

            // The first bar at or after 20:00 on a date starts a new overnight range from that bar
            // alone. It also resets the overnight breakout and clears the pre-market levels.
            if (timeOfDay >= new TimeSpan(20, 0, 0) && overnightDate != time.Date)
            {
                overnightDate = time.Date;
                overnightHigh = bar.Secondary;
                overnightLow = bar.Tertiary;
                overnightBreakout.Reset();
                preMarketHigh = preMarketLow = double.NaN;
            }
            else if (timeOfDay >= new TimeSpan(20, 0, 0) || timeOfDay < new TimeSpan(3, 0, 0))
            {
                preMarketHigh = preMarketLow = double.NaN;
                if (!double.IsNaN(overnightHigh))
                {
                    overnightHigh = Math.Max(overnightHigh, bar.Secondary);
                    overnightLow = Math.Min(overnightLow, bar.Tertiary);
                }
            }

            // Pre-market is 3:00–9:30. The range is reseeded on the 3:00 minute, or whenever it is
            // still NaN (for example, when the 3:00 bar was missing), and the pre-market swing
            // trackers are reset with it.
            if (timeOfDay >= new TimeSpan(3, 0, 0) && timeOfDay < new TimeSpan(9, 30, 0))
            {
                if (timeOfDay < new TimeSpan(3, 1, 0) || double.IsNaN(preMarketHigh))
                {
                    preMarketHigh = bar.Secondary;
                    preMarketLow = bar.Tertiary;
                    preMarketLowSwing.Reset();
                    preMarketHighSwing.Reset();
                }
                else
                {
                    preMarketHigh = Math.Max(preMarketHigh, bar.Secondary);
                    preMarketLow = Math.Min(preMarketLow, bar.Tertiary);
                }
            }

            // The opening range is built from session-date bars between 9:30 and 9:45. From 9:45
            // on, isPostOpen holds only if at least one such bar set openingHigh.
            bool isOpeningWindow = time.Date == sessionDate && timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < new TimeSpan(9, 45, 0);
            if (isOpeningWindow)
            {
                openingHigh = double.IsNaN(openingHigh) ? bar.Secondary : Math.Max(openingHigh, bar.Secondary);
                openingLow = double.IsNaN(openingLow) ? bar.Tertiary : Math.Min(openingLow, bar.Tertiary);
            }
            bool isPostOpen = time.Date == sessionDate && timeOfDay >= new TimeSpan(9, 45, 0) && !double.IsNaN(openingHigh);
            bool isEarlyWindow = isPostOpen && timeOfDay < MiddayCutoff;

            // Slot 1 tests swings off the opening-range low and high. During the opening window it
            // only pre-announces, and before a range exists it reports nothing.
            RunSlot(1, () =>
            {
                if (!SlotEnabled[1])
                {
                    DisableSlot(1);
                    return;
                }
                StatusReport report = Slots[1];
                if (isOpeningWindow)
                {
                    SetStatus(report, 0, MpSetupPhase.Preaviso, StringResources.CaT(), StringResources.B(), openingHigh, StringResources.Cat());
                    return;
                }
                if (!isPostOpen)
                {
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.B(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                double lowRisk;
                // The low and high trackers both run every bar, so a single bar can confirm both
                // sides and add two alerts for this slot.
                int lowSide = openingLowSwing.Update(bar, openingLow, isEarlyWindow, sideFilter, context.Swings, out lowRisk, toleranceDistance, TickSize);
                if (lowSide != 0)
                    Confirm(1, lowSide, bar, lowRisk, openingLow, StringResources.CaU());
                double highRisk;
                int highSide = openingHighSwing.Update(bar, openingHigh, isEarlyWindow, sideFilter, context.Swings, out highRisk, toleranceDistance, TickSize);
                if (highSide != 0)
                    Confirm(1, highSide, bar, highRisk, openingHigh, StringResources.Cau());
                // The combined status is written only when neither side confirmed, so the
                // Confirmado state set by Confirm is not overwritten.
                if (lowSide == 0 && highSide == 0)
                    ReportSwingPair(report, openingLowSwing, openingHighSwing, openingLow, openingHigh, StringResources.CaV(), StringResources.Cat());
            });

            // Slot 2 is a breakout of the opening range, tested from 9:45 onward. The early flag
            // stays set until MiddayCutoff.
            RunSlot(2, () =>
            {
                if (!SlotEnabled[2])
                {
                    DisableSlot(2);
                    return;
                }
                StatusReport report = Slots[2];
                if (isOpeningWindow)
                {
                    SetStatus(report, 0, MpSetupPhase.Preaviso, StringResources.CaT(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                if (isPostOpen)
                {
                    double risk;
                    int side = openingBreakout.Update(bar, openingHigh, openingLow, isEarlyWindow, sideFilter, minDistance, TickSize, ExpiryMinutes, out risk, toleranceDistance);
                    if (side != 0)
                    {
                        Confirm(2, side, bar, risk, openingBreakout.Anchor, StringResources.Cav());
                        return;
                    }
                    ReportBreakout(report, openingBreakout, StringResources.Cat(), StringResources.CaV(), openingHigh, openingLow, StringResources.B());
                    return;
                }
                SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.B(), StringResources.B(), double.NaN, StringResources.B());
            });

            // Slot 3 tests swings off the pre-market low and high between 9:30 and
            // LateMorningCutoff on the session date. During pre-market it only shows that the
            // levels are being built.
            RunSlot(3, () =>
            {
                if (!SlotEnabled[3])
                {
                    DisableSlot(3);
                    return;
                }
                StatusReport report = Slots[3];
                bool inWindow = timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < LateMorningCutoff
                                && !double.IsNaN(preMarketHigh) && time.Date == sessionDate;
                if (timeOfDay >= new TimeSpan(3, 0, 0) && timeOfDay < new TimeSpan(9, 30, 0))
                {
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.CaW(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                if (!inWindow)
                {
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.B(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                double lowRisk;
                // These trackers are always told the window is early, unlike slot 1, which passes
                // isEarlyWindow.
                int lowSide = preMarketLowSwing.Update(bar, preMarketLow, true, sideFilter, context.Swings, out lowRisk, toleranceDistance, TickSize);
                if (lowSide != 0)
                    Confirm(3, lowSide, bar, lowRisk, preMarketLow, StringResources.Caw());
                double highRisk;
                int highSide = preMarketHighSwing.Update(bar, preMarketHigh, true, sideFilter, context.Swings, out highRisk, toleranceDistance, TickSize);
                if (highSide != 0)
                    Confirm(3, highSide, bar, highRisk, preMarketHigh, StringResources.CaX());
                if (lowSide == 0 && highSide == 0)
                    ReportSwingPair(report, preMarketLowSwing, preMarketHighSwing, preMarketLow, preMarketHigh, StringResources.Cax(), StringResources.CaY());
            });

            RunSlot(4, () =>
            {
                if (!SlotEnabled[4])
                {
                    DisableSlot(4);
                    return;
                }
                EvaluateOpeningDrive(bar, time, timeOfDay, sideFilter, baseDistance, toleranceDistance);
            });

            // Slot 5 uses context.Index as the bias and the same reference level as sideFilter.
            RunSlot(5, () =>
            {
                if (!SlotEnabled[5])
                {
                    DisableSlot(5);
                    return;
                }
                EvaluateBiasRetest(context, bar, isExtended, referenceLevel, baseDistance, toleranceDistance);
            });

            // Slot 6 finds a tight consolidation in recent bars and trades its breakout.
            RunSlot(6, () =>
            {
                if (!SlotEnabled[6])
                {
                    DisableSlot(6);
                    return;
                }
                StatusReport report = Slots[6];
                // A finished tracker is reset, and its range dropped, so a fresh consolidation can
                // be searched on this same bar.
                if (consolidationBreakout.IsDone)
                {
                    consolidationBreakout.Reset();
                    rangeHigh = rangeLow = double.NaN;
                }
                // The range is recomputed on every bar while the tracker is not armed. Once armed,
                // the range is frozen until a confirmation, an invalidation or the tracker
                // finishing.
                if (consolidationBreakout.ArmedSide == 0)
                {
                    rangeHigh = rangeLow = double.NaN;
                    // Needs TrendWindow prior bars and at least one finished 15-minute bucket.
                    // Example: with averageRange 8 and RangeTolerance 0.75, a 15-bar range up to 6
                    // points qualifies.
                    if (recentBars.Count >= TrendWindow && !double.IsNaN(averageRange))
                    {
                        double high = double.MinValue;
                        double low = double.MaxValue;
                        for (int i = recentBars.Count - TrendWindow; i < recentBars.Count; i++)
                        {
                            high = Math.Max(high, recentBars[i].Secondary);
                            low = Math.Min(low, recentBars[i].Tertiary);
                        }
                        if (high - low <= RangeTolerance * averageRange)
                        {
                            rangeHigh = high;
                            rangeLow = low;
                            // Marks the range start as TrendWindow minutes before the bar time,
                            // which assumes one bar per minute.
                            rangeStart = time.AddMinutes(-TrendWindow);
                        }
                    }
                }
                if (double.IsNaN(rangeHigh))
                {
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.CBb(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                double risk;
                int side = consolidationBreakout.Update(bar, rangeHigh, rangeLow, true, sideFilter, minDistance, TickSize, ExpiryMinutes, out risk, toleranceDistance);
                if (side != 0)
                {
                    Confirm(6, side, bar, risk, consolidationBreakout.Anchor, StringResources.Cay());
                    rangeHigh = rangeLow = double.NaN;
                    return;
                }
                // A tracker that has disarmed with a status starting with the CaZ text is shown as
                // invalidated. The range is then dropped so a new one is searched next bar.
                if (consolidationBreakout.ArmedSide == 0 && consolidationBreakout.Status.StartsWith(StringResources.CaZ()))
                {
                    SetStatus(report, 0, MpSetupPhase.Invalidado, consolidationBreakout.Status, StringResources.Caz(), rangeHigh, StringResources.CBA());
                    rangeHigh = rangeLow = double.NaN;
                    return;
                }
                ReportBreakout(report, consolidationBreakout, StringResources.CBA(), StringResources.CBa(), rangeHigh, rangeLow,
                    StringResources.CBB() + rangeLow.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)
                    + StringResources.dr() + rangeHigh.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)
                    + StringResources.aM() + TrendWindow + StringResources.Bjp());
            });

            // Slot 7 trades a break of the overnight range. It runs only during pre-market, and
            // only after an overnight range was seeded.
            RunSlot(7, () =>
            {
                if (!SlotEnabled[7])
                {
                    DisableSlot(7);
                    return;
                }
                StatusReport report = Slots[7];
                bool overnight = timeOfDay >= new TimeSpan(20, 0, 0) || timeOfDay < new TimeSpan(3, 0, 0);
                bool preMarket = timeOfDay >= new TimeSpan(3, 0, 0) && timeOfDay < new TimeSpan(9, 30, 0) && !double.IsNaN(overnightHigh);
                if (overnight)
                {
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.CBC(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                if (preMarket)
                {
                    double risk;
                    // Early mode lasts until EarlyCutoff. The expiry is 120 minutes here instead
                    // of ExpiryMinutes.
                    int side = overnightBreakout.Update(bar, overnightHigh, overnightLow, timeOfDay < EarlyCutoff, sideFilter, minDistance, TickSize, 120, out risk, toleranceDistance);
                    if (side != 0)
                    {
                        Confirm(7, side, bar, risk, overnightBreakout.Anchor, StringResources.CBc());
                        return;
                    }
                    ReportBreakout(report, overnightBreakout, StringResources.Qc(), StringResources.QC(), overnightHigh, overnightLow, StringResources.B());
                    return;
                }
                SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.B(), StringResources.B(), double.NaN, StringResources.B());
            });

            // Slot 8 tests swings off the high and low of the last SwingWindow prior bars.
            RunSlot(8, () =>
            {
                if (!SlotEnabled[8])
                {
                    DisableSlot(8);
                    return;
                }
                StatusReport report = Slots[8];
                double swingLow = double.NaN;
                double swingHigh = double.NaN;
                // Until SwingWindow bars are stored, both levels stay NaN and are still passed to
                // the trackers.
                if (recentBars.Count >= SwingWindow)
                {
                    swingLow = double.MaxValue;
                    swingHigh = double.MinValue;
                    for (int i = recentBars.Count - SwingWindow; i < recentBars.Count; i++)
                    {
                        swingLow = Math.Min(swingLow, recentBars[i].Tertiary);
                        swingHigh = Math.Max(swingHigh, recentBars[i].Secondary);
                    }
                }
                // Finished trackers are reset at once, so slot 8 can arm again on the very next
                // bar, unlike slots 1 and 3, whose trackers reset only with the session or
                // pre-market.
                if (swingLowTracker.IsDone)
                    swingLowTracker.Reset();
                if (swingHighTracker.IsDone)
                    swingHighTracker.Reset();
                double lowRisk;
                int lowSide = swingLowTracker.Update(bar, swingLow, true, sideFilter, context.Swings, out lowRisk, toleranceDistance, TickSize);
                if (lowSide != 0)
                    Confirm(8, lowSide, bar, lowRisk, swingLow, StringResources.CBD());
                double highRisk;
                int highSide = swingHighTracker.Update(bar, swingHigh, true, sideFilter, context.Swings, out highRisk, toleranceDistance, TickSize);
                if (highSide != 0)
                    Confirm(8, highSide, bar, highRisk, swingHigh, StringResources.CBd());
                if (lowSide == 0 && highSide == 0)
                {
                    // If both trackers are preparing, the low tracker is reported and the high one
                    // is not shown.
                    bool lowPreparing = swingLowTracker.Status.StartsWith(StringResources.Qx()) || swingLowTracker.Status.StartsWith(StringResources.Qy()) || swingLowTracker.Status.StartsWith(StringResources.QY());
                    bool highPreparing = swingHighTracker.Status.StartsWith(StringResources.Qx()) || swingHighTracker.Status.StartsWith(StringResources.Qy()) || swingHighTracker.Status.StartsWith(StringResources.QY());
                    if (lowPreparing)
                    {
                        SetStatus(report, 1, MpSetupPhase.Preparando, swingLowTracker.Status, StringResources.CBE(), swingLow, StringResources.DU());
                        return;
                    }
                    if (highPreparing)
                    {
                        SetStatus(report, -1, MpSetupPhase.Preparando, swingHighTracker.Status, StringResources.CBe(), swingHigh, StringResources.DU());
                        return;
                    }
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.CBF() + SwingWindow + StringResources.CBf(), StringResources.B(), double.NaN, StringResources.B());
                }
            });

            RunSlot(9, () =>
            {
                if (!SlotEnabled[9])
                {
                    DisableSlot(9);
                    return;
                }
                EvaluateFibonacci(bar, timeOfDay, isExtended, referenceLevel, baseDistance, toleranceDistance);
            });

            // From here on, slots 10–15 receive currentBar, stamped with the context timestamp.
            // Confirm and the history still take bar.
            SlopeWindow currentBar = bar;
            currentBar.StartStamp = context.Timestamp;

            RunSlot(10, () =>
            {
                if (!SlotEnabled[10])
                {
                    DisableSlot(10);
                    return;
                }
                double risk;
                string detail;
                // Among other inputs, this evaluation receives the date, context.Low and
                // context.IsConfirmed. On confirmation, the range edge on the trade's side is
                // passed as the stop level.
                int side = Breakout.Evaluate(currentBar, timeOfDay, time.Date, baseDistance, TickSize, context.Low, context.IsConfirmed, out risk, out detail);
                if (side != 0)
                {
                    Confirm(10, side, bar, risk, side > 0 ? Breakout.RangeHigh : Breakout.RangeLow, detail);
                    return;
                }
                // The State >= 3 test decides whether ReportStrategy treats the strategy as
                // advanced (Preparando).
                ReportStrategy(10, Breakout.Status, Breakout.Detail, Breakout.Direction, Breakout.State >= 3, side > 0 ? Breakout.RangeHigh : Breakout.RangeLow);
            });

            RunSlot(11, () =>
            {
                if (!SlotEnabled[11])
                {
                    DisableSlot(11);
                    return;
                }
                double risk;
                string detail;
                int side = Trend.Evaluate(currentBar, timeOfDay, baseDistance, TickSize, context.Index, out risk, out detail);
                if (side != 0)
                {
                    Confirm(11, side, bar, risk, Trend.Level, detail);
                    return;
                }
                ReportStrategy(11, Trend.Status, Trend.Detail, Trend.Direction, Trend.State >= 3, Trend.Level);
            });

            RunSlot(12, () =>
            {
                if (!SlotEnabled[12])
                {
                    DisableSlot(12);
                    return;
                }
                double risk, stopLoss;
                string detail;
                int side = Channel.Evaluate(currentBar, timeOfDay, time.Date, TickSize, out risk, out stopLoss, out detail);
                if (side != 0)
                {
                    Confirm(12, side, bar, risk, stopLoss, detail);
                    return;
                }
                ReportStrategy(12, Channel.Status, Channel.Detail, 0, false, double.NaN);
            });

            RunSlot(13, () =>
            {
                if (!SlotEnabled[13])
                {
                    DisableSlot(13);
                    return;
                }
                double risk;
                string detail;
                // The reference level is passed only when extended data exists; otherwise the
                // strategy gets NaN.
                int side = Swing.Evaluate(currentBar, timeOfDay, TickSize, context.Sequence, context.Direction, context.HasData ? context.Level : double.NaN, out risk, out detail);
                if (side != 0)
                {
                    Confirm(13, side, bar, risk, Swing.trendLevel, detail);
                    return;
                }
                // The reported side is the opposite of Swing.Direction while State is above 0, and
                // 0 otherwise.
                ReportStrategy(13, Swing.Status, Swing.Detail, Swing.State > 0 ? -Swing.Direction : 0, Swing.State >= 2, Swing.trendLevel);
            });

            RunSlot(14, () =>
            {
                if (!SlotEnabled[14])
                {
                    DisableSlot(14);
                    return;
                }
                double risk, target;
                string detail;
                int side = Momentum.Update(currentBar, timeOfDay, TickSize, out risk, out target, out detail);
                if (side != 0)
                {
                    Confirm(14, side, bar, risk, side > 0 ? Momentum.SessionLow : Momentum.SessionHigh, detail);
                    // Confirm has just appended this slot's setup, so it is the last alert. The
                    // target from Momentum is attached to it here.
                    Alerts[Alerts.Count - 1].TakeProfit = target;
                    return;
                }
                // The level shown is the session high for Direction > 0, the session low for
                // Direction < 0, and NaN when there is no direction.
                ReportStrategy(14, Momentum.StatusText, Momentum.DetailText, -Momentum.Direction, Momentum.Direction != 0,
                    Momentum.Direction > 0 ? Momentum.SessionHigh : Momentum.Direction < 0 ? Momentum.SessionLow : double.NaN);
            });

            RunSlot(15, () =>
            {
                if (!SlotEnabled[15])
                {
                    DisableSlot(15);
                    return;
                }
                double risk, stopLoss;
                string detail;
                // UseLegacyZones selects which of the two detection methods runs. Only the
                // zone-breakout path receives baseDistance and context.Phase.
                int side = Pattern.UseLegacyZones
                    ? Pattern.DetectZoneBreakout(currentBar, timeOfDay, TickSize, baseDistance, context.Phase, out risk, out stopLoss, out detail)
                    : Pattern.DetectRetest(currentBar, timeOfDay, TickSize, out risk, out stopLoss, out detail);
                if (side != 0)
                {
                    Confirm(15, side, bar, risk, stopLoss, detail);
                    return;
                }
                // This slot counts as advanced when its message contains the ro text.
                ReportStrategy(15, Pattern.Message, Pattern.DetailMessage, 0, Pattern.Message.Contains(StringResources.ro()), double.NaN);
            });

            // Appended only after every slot has run, so windows read this bar's data from the
            // next call on. The list is capped at 60 by dropping the oldest bar.
            recentBars.Add(bar);
            if (recentBars.Count > 60)
                recentBars.RemoveAt(0);

            // Saved last so the slots compared against the previous bar's high and low, not this
            // one's.
            previousHigh = bar.Secondary;
            previousLow = bar.Tertiary;
            hasPrevious = true;
            return Alerts;
        }

        /// <summary>
        /// Returns the most advanced enabled slot, or null if none is at least Invalidado. Ranks
        /// run from Confirmado (4) down through Preparando (3), a Preaviso with a side (2) and
        /// Invalidado (1). Ties keep the lower slot number because the comparison is strict.
        /// </summary>
        public StatusReport FindActiveSlot()
        {
            StatusReport best = null;
            int bestRank = -1;
            for (int slot = 1; slot <= 15; slot++)
            {
                StatusReport report = Slots[slot];
                // Disabled slots carry the MM footer set by DisableSlot and are skipped.
                if (report.Footer == StringResources.MM())
                    continue;
                int rank = report.SetupPhase == MpSetupPhase.Confirmado ? 4
                    : report.SetupPhase == MpSetupPhase.Preparando ? 3
                    : report.SetupPhase == MpSetupPhase.Preaviso && report.Side != 0 ? 2
                    : report.SetupPhase == MpSetupPhase.Invalidado ? 1
                    : 0;
                if (rank > bestRank)
                {
                    bestRank = rank;
                    best = report;
                }
            }
            // Rank 0 covers NoDetectado and a Preaviso without a side. If that is the best found,
            // there is nothing worth showing.
            if (bestRank < 1)
                return null;
            return best;
        }

        #endregion

        #region Detectors

        /// <summary>
        /// Clears only opening-range, pre-market swing and opening-drive state. The pre-market
        /// levels, overnight range, consolidation, retest and Fibonacci state carry over.
        /// </summary>
        private void StartSession(DateTime day)
        {
            sessionDate = day;
            openingHigh = openingLow = double.NaN;
            openingBreakout.Reset();
            openingLowSwing.Reset();
            openingHighSwing.Reset();
            preMarketLowSwing.Reset();
            preMarketHighSwing.Reset();
            driveDirection = 0;
            driveBars = 0;
            observedBars = 0;
            driveOrigin = double.NaN;
            driveArmed = pullbackStarted = driveFinished = false;
        }

        /// <summary>
        /// Slot 4 runs one opening drive per session. It watches the opening bars for a strong
        /// one-directional move, then waits for a pullback of RetraceRatio to GoldenRatio + 0.15 of
        /// that move. It confirms when the close breaks the previous bar.
        /// </summary>
        private void EvaluateOpeningDrive(SlopeWindow bar, DateTime time, TimeSpan timeOfDay, Func<int, bool> sideFilter, double baseDistance, double toleranceDistance)
        {
            StatusReport report = Slots[4];
            // Active only from 9:30 to 11:00 on the session date. Once the drive has finished, the
            // report is left as it was last set.
            if (time.Date != sessionDate || timeOfDay < new TimeSpan(9, 30, 0) || timeOfDay >= new TimeSpan(11, 0, 0) || driveFinished)
            {
                if (driveFinished)
                    return;
                SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.B(), StringResources.B(), double.NaN, StringResources.B());
                return;
            }

            if (double.IsNaN(driveOrigin))
            {
                // The drive is measured from the open of the first bar in the window.
                driveOrigin = bar.Primary;
                driveExtreme = double.NaN;
            }

            if (!driveArmed)
            {
                // Only the first ObservationBars bars count towards the drive. The direction is
                // taken from the first bar that closes away from its open, and driveBars counts
                // bars that agree with it.
                observedBars++;
                if (observedBars <= ObservationBars)
                {
                    int barSide = Math.Sign(bar.Quaternary - bar.Primary);
                    if (driveDirection == 0 && barSide != 0)
                        driveDirection = barSide;
                    if (barSide == driveDirection)
                        driveBars++;
                }
                double driveDistance = driveDirection > 0 ? bar.Secondary - driveOrigin : driveOrigin - bar.Tertiary;
                // Arming must happen before 9:45 and needs sideFilter to accept the direction.
                // Example: with baseDistance 10 and MinBreakoutRatio 3, a long drive needs a high
                // at least 30 above the origin and at least 3 up bars.
                if (timeOfDay < new TimeSpan(9, 45, 0) && driveDirection != 0 && driveBars >= MinConfirmBars
                    && driveDistance >= MinBreakoutRatio * baseDistance && sideFilter(driveDirection))
                {
                    driveArmed = true;
                    driveExtreme = driveDirection > 0 ? bar.Secondary : bar.Tertiary;
                    // The base is the farther of the origin and the arming bar's opposite extreme.
                    // Pullbacks back to the base invalidate the drive.
                    driveBase = driveDirection > 0 ? Math.Min(driveOrigin, bar.Tertiary) : Math.Max(driveOrigin, bar.Secondary);
                    SetStatus(report, driveDirection, MpSetupPhase.Preaviso, StringResources.Qj(), StringResources.QK(), driveExtreme, StringResources.Qk());
                    return;
                }
                // No drive armed by 9:45 ends the opening drive for the session.
                if (timeOfDay >= new TimeSpan(9, 45, 0))
                {
                    driveFinished = true;
                    SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.QL(), StringResources.B(), double.NaN, StringResources.B());
                    return;
                }
                SetStatus(report, 0, MpSetupPhase.NoDetectado,
                    StringResources.Ql() + driveBars + StringResources.bi() + MinConfirmBars + StringResources.QM(),
                    StringResources.B(), double.NaN, StringResources.B());
                return;
            }

            int direction = driveDirection;

            if (!pullbackStarted)
            {
                // While bars keep extending the extreme, the drive is still running. The first bar
                // that fails to extend it starts the pullback and is measured on the same call.
                if (direction > 0 ? bar.Secondary > driveExtreme : bar.Tertiary < driveExtreme)
                {
                    driveExtreme = direction > 0 ? bar.Secondary : bar.Tertiary;
                    SetStatus(report, direction, MpSetupPhase.Preaviso, StringResources.Qm(), StringResources.QK(), driveExtreme, StringResources.Qk());
                    return;
                }
                pullbackStarted = true;
                pullbackExtreme = direction > 0 ? bar.Tertiary : bar.Secondary;
            }

            pullbackExtreme = direction > 0 ? Math.Min(pullbackExtreme, bar.Tertiary) : Math.Max(pullbackExtreme, bar.Secondary);

            double driveRange = Math.Abs(driveExtreme - driveBase);
            // Retracement as a fraction of the drive. Example: base 100 and extreme 120 give a
            // range of 20. A pullback low of 112 gives 0.40, which with defaults reaches the 0.362
            // threshold; a low of 104 gives 0.80, which exceeds 0.768 and invalidates.
            double retrace = driveRange > 0 ? Math.Abs(driveExtreme - pullbackExtreme) / driveRange : 0;

            if (direction > 0 ? pullbackExtreme <= driveBase : pullbackExtreme >= driveBase)
            {
                driveFinished = true;
                SetStatus(report, direction, MpSetupPhase.Invalidado, StringResources.QN(), StringResources.B(), driveBase, StringResources.Qn());
                return;
            }

            if (retrace > GoldenRatio + 0.15)
            {
                driveFinished = true;
                SetStatus(report, direction, MpSetupPhase.Invalidado,
                    StringResources.QO() + (retrace * 100).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Qo(),
                    StringResources.B(), double.NaN, StringResources.B());
                return;
            }

            // RetraceRatio − 0.02 allows a slightly shallow pullback. Confirmation also needs the
            // close beyond the previous bar's high (long) or low (short).
            bool retraceReached = retrace >= RetraceRatio - 0.02;
            bool breaksPrevious = hasPrevious && (direction > 0 ? bar.Quaternary > previousHigh : bar.Quaternary < previousLow);
            if (retraceReached)
            {
                if (breaksPrevious)
                {
                    driveFinished = true;
                    // The risk is set tolerance beyond the pullback extreme. The value passed as
                    // the stop level is the pullback extreme.
                    Confirm(4, direction, bar, pullbackExtreme - direction * toleranceDistance, pullbackExtreme,
                        StringResources.QP() + (retrace * 100).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Qp());
                    return;
                }
            }

            // While waiting, the displayed level is the midpoint of the drive.
            SetStatus(report, direction, MpSetupPhase.Preparando,
                retraceReached ? StringResources.QR() : StringResources.QQ() + (retrace * 100).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Qq(),
                StringResources.Qr(), driveExtreme - direction * driveRange * 0.5, StringResources.QS());
        }

        /// <summary>
        /// Slot 5 waits for price to pull back to the reference level in the direction of
        /// context.Index after a recent extreme, then confirms when the close breaks the previous
        /// bar. Invalidation comes from a close well through the level.
        /// </summary>
        private void EvaluateBiasRetest(PriceBar context, SlopeWindow bar, bool isExtended, double referenceLevel, double baseDistance, double toleranceDistance)
        {
            StatusReport report = Slots[5];
            int bias = context.Index;
            if (!isExtended || bias == 0)
            {
                retestArmed = false;
                SetStatus(report, 0, MpSetupPhase.NoDetectado, !isExtended ? StringResources.QT() : StringResources.Qs(),
                    StringResources.B(), double.NaN, StringResources.B());
                return;
            }
            // A change of bias drops any retest armed for the old one.
            if (bias != lastBias)
            {
                lastBias = bias;
                retestArmed = false;
            }

            // Example with base 10: near = 3 and far = 5. A bullish touch then needs a low between
            // reference − 5 and reference + 3, and a close below reference − 5 breaks the setup.
            double nearDistance = Math.Max(2 * TickSize, 0.3 * baseDistance);
            double farDistance = Math.Max(4 * TickSize, 0.5 * baseDistance);
            bool recentExtreme = false;
            // Needs 20 prior bars. The highest high (bullish) or lowest low (bearish) among them
            // must fall within the last 12; on ties, the earliest bar holds the extreme.
            if (recentBars.Count >= 20)
            {
                double extreme = bias > 0 ? double.MinValue : double.MaxValue;
                int extremeIndex = -1;
                for (int i = recentBars.Count - 20; i < recentBars.Count; i++)
                {
                    double value = bias > 0 ? recentBars[i].Secondary : recentBars[i].Tertiary;
                    if (bias > 0 ? value > extreme : value < extreme)
                    {
                        extreme = value;
                        extremeIndex = i;
                    }
                }
                recentExtreme = extremeIndex >= recentBars.Count - 12;
            }
            bool closedBeyond = bias > 0 ? bar.Quaternary > referenceLevel : bar.Quaternary < referenceLevel;
            bool touching = bias > 0
                ? bar.Tertiary <= referenceLevel + nearDistance && bar.Tertiary >= referenceLevel - farDistance
                : bar.Secondary >= referenceLevel - nearDistance && bar.Secondary <= referenceLevel + farDistance;

            bool broken = bias > 0 ? bar.Quaternary < referenceLevel - farDistance : bar.Quaternary > referenceLevel + farDistance;
            if (broken)
            {
                retestArmed = false;
                SetStatus(report, bias, MpSetupPhase.Invalidado, StringResources.Qt(), StringResources.B(), referenceLevel, StringResources.cW());
                return;
            }

            // Arming needs both a touch and a recent extreme. The arming bar then falls through to
            // the trigger test, so arming and confirming can happen on the same bar.
            if (!retestArmed)
            {
                if (touching && recentExtreme)
                {
                    retestArmed = true;
                    retestExtreme = bias > 0 ? bar.Tertiary : bar.Secondary;
                }
                else
                {
                    bool aligned = recentExtreme && closedBeyond;
                    SetStatus(report, aligned ? bias : 0,
                        aligned ? MpSetupPhase.Preaviso : MpSetupPhase.NoDetectado,
                        aligned ? StringResources.QU() + (bias > 0 ? StringResources.pg() : StringResources.pH()) + StringResources.Qu() : StringResources.B(),
                        StringResources.B(), referenceLevel, StringResources.cW());
                    return;
                }
            }

            retestExtreme = bias > 0 ? Math.Min(retestExtreme, bar.Tertiary) : Math.Max(retestExtreme, bar.Secondary);

            bool trigger = hasPrevious && closedBeyond
                           && (bias > 0 ? bar.Quaternary > previousHigh : bar.Quaternary < previousLow);
            // After a confirmation, further triggers are ignored for 10 minutes of bar time. A
            // trigger inside that window leaves the retest armed and reported as preparing.
            if (trigger && bar.StartStamp > retestCooldownUntil)
            {
                retestArmed = false;
                retestCooldownUntil = bar.StartStamp.AddMinutes(10);
                // Risk sits tolerance beyond the deepest retest point, and the reference level is
                // passed as the stop level.
                Confirm(5, bias, bar, retestExtreme - bias * toleranceDistance, referenceLevel, StringResources.QV());
                return;
            }
            SetStatus(report, bias, MpSetupPhase.Preparando, StringResources.Qv(), StringResources.QW(), referenceLevel, StringResources.cW());
        }

        /// <summary>
        /// Slot 9 feeds the day's overnight and pre-market levels to the bullish tracker (lows) and
        /// bearish tracker (highs), then reports whichever tracker is furthest along.
        /// </summary>
        private void EvaluateFibonacci(SlopeWindow bar, TimeSpan timeOfDay, bool requireSide, double referenceLevel, double baseDistance, double toleranceDistance)
        {
            StatusReport report = Slots[9];
            // The trading day comes from the bar start one minute earlier. Both trackers are reset
            // when it changes.
            DateTime day = DailyLimitTracker.GetTradingDay(bar.StartStamp.AddMinutes(-1));
            if (day != fibDay)
            {
                fibDay = day;
                BullishTracker.ResetAll();
                BearishTracker.ResetAll();
            }

            // Overnight levels are offered from 3:00, and pre-market levels from 9:30. Both stop
            // at ExtendedSessionStart.
            bool overnightReady = timeOfDay >= new TimeSpan(3, 0, 0) && timeOfDay < ExtendedSessionStart && !double.IsNaN(overnightHigh);
            bool preMarketReady = timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < ExtendedSessionStart && !double.IsNaN(preMarketHigh);
            List<KeyValuePair<string, double>> bullishLevels = new List<KeyValuePair<string, double>>();
            List<KeyValuePair<string, double>> bearishLevels = new List<KeyValuePair<string, double>>();
            if (overnightReady)
            {
                bullishLevels.Add(new KeyValuePair<string, double>(StringResources.QC(), overnightLow));
                bearishLevels.Add(new KeyValuePair<string, double>(StringResources.Qc(), overnightHigh));
            }
            if (preMarketReady)
            {
                bullishLevels.Add(new KeyValuePair<string, double>(StringResources.QD(), preMarketLow));
                bearishLevels.Add(new KeyValuePair<string, double>(StringResources.Qd(), preMarketHigh));
            }

            // Looser than sideFilter: a side is refused only when the close is more than half
            // baseDistance on the wrong side of the reference level. With requireSide false it
            // always passes.
            Func<int, bool> guard = side => !requireSide || (bar.Quaternary - referenceLevel) * side > -0.5 * baseDistance;

            // Trackers already in progress keep running after the level windows close.
            bool active = overnightReady || preMarketReady || BullishTracker.Stage > 0 || BearishTracker.Stage > 0;
            if (!active)
            {
                SetStatus(report, 0, MpSetupPhase.NoDetectado,
                    timeOfDay >= ExtendedSessionStart && timeOfDay < new TimeSpan(18, 0, 0)
                        ? StringResources.Qe() + ExtendedSessionStart.ToString(StringResources.kz(), CultureInfo.InvariantCulture) + StringResources.aN()
                        : StringResources.QE(),
                    StringResources.B(), double.NaN, StringResources.B());
                return;
            }

            double bullishRisk;
            // If the bullish tracker confirms, the bearish tracker is not updated on that bar.
            int bullishSide = BullishTracker.Update(bar, bullishLevels, guard, baseDistance, TickSize, toleranceDistance, out bullishRisk);
            if (bullishSide != 0)
            {
                Confirm(9, bullishSide, bar, bullishRisk, double.NaN, BullishTracker.Status);
                return;
            }
            double bearishRisk;
            int bearishSide = BearishTracker.Update(bar, bearishLevels, guard, baseDistance, TickSize, toleranceDistance, out bearishRisk);
            if (bearishSide != 0)
            {
                Confirm(9, bearishSide, bar, bearishRisk, double.NaN, BearishTracker.Status);
                return;
            }

            // Shows the tracker at the higher stage, with ties going to bullish. When both are
            // idle, the bullish one is chosen if it has status text.
            FibonacciEntryTracker tracker = BullishTracker.Stage >= BearishTracker.Stage ? BullishTracker : BearishTracker;
            if (tracker.Stage == 0)
                tracker = BullishTracker.Status.Length > 0 ? BullishTracker : BearishTracker;

            if (tracker.Stage == 0)
            {
                // A failure status is shown once as invalidated. The tracker's status is then
                // cleared so the next bar falls back to the level list.
                bool failed = tracker.Status.Contains(StringResources.QF()) || tracker.Status.Contains(StringResources.Qf())
                              || tracker.Status.Contains(StringResources.QG()) || tracker.Status.Contains(StringResources.mT());
                if (failed)
                {
                    SetStatus(report, tracker.Direction, MpSetupPhase.Invalidado, tracker.Status, StringResources.B(), tracker.TriggerLevel, tracker.SignalName);
                    tracker.Status = StringResources.B();
                    return;
                }
                string levels = StringResources.B();
                foreach (KeyValuePair<string, double> level in bullishLevels)
                {
                    levels = levels + (levels.Length > 0 ? StringResources.a() : StringResources.B()) + level.Key + StringResources.Bs()
                             + level.Value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
                }
                foreach (KeyValuePair<string, double> level in bearishLevels)
                {
                    levels = levels + StringResources.a() + level.Key + StringResources.Bs()
                             + level.Value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
                }
                SetStatus(report, 0, MpSetupPhase.NoDetectado, StringResources.Qg() + levels, StringResources.B(), double.NaN, StringResources.B());
                return;
            }

            // Stage 1 maps to Preaviso and higher stages to Preparando. At stage 3 the displayed
            // level is the 0.618 projection rather than the trigger.
            MpSetupPhase phase = tracker.Stage == 1 ? MpSetupPhase.Preaviso : MpSetupPhase.Preparando;
            SetStatus(report, tracker.Direction, phase, tracker.Status, StringResources.pY() + tracker.SignalName,
                tracker.Stage == 3 ? tracker.ProjectTarget(0.618) : tracker.TriggerLevel,
                tracker.Stage == 3 ? StringResources.QH() : tracker.SignalName);
            report.Suffix = tracker.Stage == 1 ? StringResources.QJ()
                : tracker.Stage == 2 ? StringResources.Qi() + tracker.ToleranceMultiple.ToString(StringResources.LL(), CultureInfo.InvariantCulture) + StringResources.dN()
                : !tracker.DeepEnough ? StringResources.QI()
                : StringResources.Qh();
        }

        /// <summary>
        /// Keeps a 14-period smoothed true range over 15-minute buckets. Buckets are numbered by
        /// whole minutes since DateTime.MinValue, divided by 15.
        /// </summary>
        private void UpdateAverageRange(DateTime time, SlopeWindow bar)
        {
            int bucket = (int)(time - DateTime.MinValue).TotalMinutes / 15;
            if (bucket != currentBucket)
            {
                // A bucket is finalized only when the next one starts. Its true range is the
                // largest of its own high-low span and the gaps from the previous bucket's close.
                if (currentBucket >= 0 && !double.IsNaN(bucketHigh))
                {
                    double range = double.IsNaN(previousBucketClose)
                        ? bucketHigh - bucketLow
                        : Math.Max(bucketHigh - bucketLow, Math.Max(Math.Abs(bucketHigh - previousBucketClose), Math.Abs(bucketLow - previousBucketClose)));
                    // Example: an average of 8 and a new range of 22 give (8·13 + 22)/14 = 9. The
                    // first finished bucket seeds the average directly.
                    averageRange = double.IsNaN(averageRange) ? range : (averageRange * 13 + range) / 14;
                    // lastClose still holds the finished bucket's final close here, because it is
                    // updated only after this block.
                    previousBucketClose = lastClose;
                }
                currentBucket = bucket;
                bucketHigh = bar.Secondary;
                bucketLow = bar.Tertiary;
            }
            else
            {
                bucketHigh = Math.Max(bucketHigh, bar.Secondary);
                bucketLow = Math.Min(bucketLow, bar.Tertiary);
            }
            lastClose = bar.Quaternary;
        }

        #endregion

        #region Shared helpers

        /// <summary>
        /// Contains any exception from a slot. On failure the slot's report is blanked and any
        /// alerts it added this call are removed, so a half-built confirmation is not returned.
        /// </summary>
        private void RunSlot(int slot, Action evaluate)
        {
            try
            {
                evaluate();
                // A success clears the failure flag, so the next failure is logged again.
                FailedSlots.Remove(slot);
            }
            catch (Exception ex)
            {
                StatusReport report = Slots[slot];
                report.Side = 0;
                report.SetupPhase = MpSetupPhase.NoDetectado;
                report.Footer = StringResources.Qb();
                report.Suffix = StringResources.B();
                // Removes every alert with this slot's kind, including both sides if the slot had
                // confirmed twice before throwing.
                Alerts.RemoveAll(setup => setup.SetupKind == ToSetupKind(slot));

                if (FailedSlots.Add(slot))
                    Errors.Add(SlotNames[slot] + StringResources.LP() + ex.GetType().Name + StringResources.hE() + ex.Message);
            }
        }

        /// <summary>
        /// Marks the slot confirmed and appends a TradeSetup entered at the bar's close. Rank
        /// carries the side, and Headline combines the slot, side and bar ticks.
        /// </summary>
        private void Confirm(int slot, int side, SlopeWindow bar, double risk, double stopLoss, string detail)
        {
            StatusReport report = Slots[slot];
            report.Side = side;
            report.SetupPhase = MpSetupPhase.Confirmado;
            report.Footer = side > 0 ? StringResources.QX() : StringResources.Qw();
            report.Notes = detail;
            report.Ratio = stopLoss;

            global::Trading3.TradeSetup setup = new global::Trading3.TradeSetup();
            setup.SetupKind = ToSetupKind(slot);
            setup.Rank = side;
            setup.Entry = bar.Quaternary;
            setup.Risk = risk;
            setup.StopLoss = stopLoss;
            setup.Headline = StringResources.nB() + slot + StringResources.Ba() + side + StringResources.Ba() + bar.StartStamp.Ticks;
            setup.Detail = report.Body + StringResources.Bs() + (side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.LP() + detail;
            Alerts.Add(setup);
            // JustConfirmed is only appended to here; clearing it is left to the caller.
            JustConfirmed.Add(SlotNames[slot]);
        }

        /// <summary>
        /// A preparing low tracker takes precedence, then a preparing high tracker, then a finished
        /// tracker whose status contains the HV text. Otherwise the slot reports nothing detected.
        /// </summary>
        private void ReportSwingPair(StatusReport report, SwingTracker lowTracker, SwingTracker highTracker, double lowLevel, double highLevel, string lowName, string highName)
        {
            bool lowPreparing = lowTracker.Status.StartsWith(StringResources.Qx()) || lowTracker.Status.StartsWith(StringResources.QY()) || lowTracker.Status.StartsWith(StringResources.Qy());
            bool highPreparing = highTracker.Status.StartsWith(StringResources.Qx()) || highTracker.Status.StartsWith(StringResources.QY()) || highTracker.Status.StartsWith(StringResources.Qy());
            if (lowPreparing)
            {
                SetStatus(report, 1, MpSetupPhase.Preparando, lowTracker.Status, StringResources.QZ() + lowName, lowLevel, lowName);
                return;
            }
            if (highPreparing)
            {
                SetStatus(report, -1, MpSetupPhase.Preparando, highTracker.Status, StringResources.QZ() + highName, highLevel, highName);
                return;
            }
            if (lowTracker.IsDone && lowTracker.Status.Contains(StringResources.HV()))
            {
                SetStatus(report, 1, MpSetupPhase.Invalidado, lowTracker.Status, StringResources.B(), lowLevel, lowName);
                return;
            }
            if (highTracker.IsDone && highTracker.Status.Contains(StringResources.HV()))
            {
                SetStatus(report, -1, MpSetupPhase.Invalidado, highTracker.Status, StringResources.B(), highLevel, highName);
                return;
            }
            SetStatus(report, 0, MpSetupPhase.NoDetectado,
                lowTracker.IsDone && highTracker.IsDone ? StringResources.qA() : StringResources.Qz() + lowName + StringResources.dL() + highName,
                StringResources.B(), double.NaN, StringResources.B());
        }

        /// <summary>
        /// Maps a breakout tracker's state to a report. An armed, unfinished tracker shows as
        /// preparing. A finished one shows as invalidated unless its status starts with the Mg
        /// text. A JI status is a pre-announcement, and anything else is a neutral summary listing
        /// both levels.
        /// </summary>
        private void ReportBreakout(StatusReport report, BreakoutTracker tracker, string highName, string lowName, double high, double low, string prefix = "")
        {
            if (tracker.ArmedSide != 0 && !tracker.IsDone)
            {
                SetStatus(report, tracker.ArmedSide, MpSetupPhase.Preparando, tracker.Status,
                    (prefix.Length > 0 ? prefix + StringResources.a() : StringResources.B()) + (tracker.ArmedSide > 0 ? highName : lowName) + StringResources.qa(),
                    tracker.Anchor, tracker.ArmedSide > 0 ? highName : lowName);
            }
            else if (tracker.IsDone && tracker.Status.Length > 0 && !tracker.Status.StartsWith(StringResources.Mg()))
            {
                SetStatus(report, tracker.ArmedSide, MpSetupPhase.Invalidado, tracker.Status, StringResources.B(), tracker.Anchor, StringResources.B());
            }
            else if (tracker.Status.StartsWith(StringResources.JI()))
            {
                SetStatus(report, 0, MpSetupPhase.Preaviso, tracker.Status, prefix, double.NaN, StringResources.B());
            }
            else
            {
                // Only an unfinished tracker with a known high and the fa status is promoted to
                // Preaviso.
                bool waiting = !tracker.IsDone && !double.IsNaN(high) && tracker.Status == StringResources.fa();
                string footer = tracker.IsDone
                    ? StringResources.qB()
                    : tracker.Status.Length > 0
                        ? tracker.Status + StringResources.aM() + lowName + StringResources.Bs()
                          + (double.IsNaN(low) ? StringResources.It() : low.ToString(StringResources.Bq(), CultureInfo.InvariantCulture))
                          + StringResources.a() + highName + StringResources.Bs()
                          + (double.IsNaN(high) ? StringResources.It() : high.ToString(StringResources.Bq(), CultureInfo.InvariantCulture))
                          + StringResources.aN()
                        : StringResources.B();
                SetStatus(report, 0, waiting ? MpSetupPhase.Preaviso : MpSetupPhase.NoDetectado, footer, prefix, double.NaN, StringResources.B());
            }
            // Only a preparing breakout gets a suffix, chosen by whether the status starts with
            // the qb text.
            if (report.SetupPhase == MpSetupPhase.Preparando)
                report.Suffix = tracker.Status.StartsWith(StringResources.qb()) ? StringResources.qc() : StringResources.qC();
        }

        /// <summary>
        /// Derives the phase for slots 10–15 from a strategy's status text. Empty text means
        /// nothing detected, and a qD prefix means invalidated, which outranks the advanced flag.
        /// Otherwise advanced means preparing, and a PZ or Pz prefix means pre-announced.
        /// </summary>
        private void ReportStrategy(int slot, string status, string detail, int side, bool advanced, double level)
        {
            StatusReport report = Slots[slot];
            string text = status ?? StringResources.B();
            MpSetupPhase phase;
            if (text.Length == 0)
                phase = MpSetupPhase.NoDetectado;
            else if (text.StartsWith(StringResources.qD()))
                phase = MpSetupPhase.Invalidado;
            else if (advanced)
                phase = MpSetupPhase.Preparando;
            else if (text.StartsWith(StringResources.PZ()) || text.StartsWith(StringResources.Pz()))
                phase = MpSetupPhase.Preaviso;
            else
                phase = MpSetupPhase.NoDetectado;

            SetStatus(report, side, phase, text, StringResources.B(), level, double.IsNaN(level) ? StringResources.B() : StringResources.qd());
            // The detail is shown as a suffix only for Preparando and Preaviso, so stale details
            // do not linger.
            report.Suffix = phase != MpSetupPhase.Preparando && phase != MpSetupPhase.Preaviso
                ? StringResources.B()
                : detail ?? StringResources.B();
        }

        /// <summary>
        /// The MM footer marks the slot as disabled for FindActiveSlot. Ratio, Tail and Suffix are
        /// left as they were.
        /// </summary>
        private void DisableSlot(int slot)
        {
            StatusReport report = Slots[slot];
            report.Side = 0;
            report.SetupPhase = MpSetupPhase.NoDetectado;
            report.Footer = StringResources.MM();
            report.Notes = StringResources.B();
        }

        /// <summary>
        /// Replaces null texts with the B text. Suffix is not touched, so callers set it afterwards
        /// when needed.
        /// </summary>
        private static void SetStatus(StatusReport report, int side, MpSetupPhase phase, string footer, string notes, double level, string tail)
        {
            report.Side = side;
            report.SetupPhase = phase;
            report.Footer = footer ?? StringResources.B();
            report.Notes = notes ?? StringResources.B();
            report.Ratio = level;
            report.Tail = tail ?? StringResources.B();
        }

        #endregion
    }
}
