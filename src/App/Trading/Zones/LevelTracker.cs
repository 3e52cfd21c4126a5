/*
 * Keeps a rolling set of price levels from one stream of bars and answers which level lies nearest
 * beyond a price in a given direction. Update must be called bar by bar in time order. It folds
 * each bar's high and low into the current time-of-day session, and on a session change it stores
 * the finished session's extremes in the overnight, pre-market or regular-hours fields. It then
 * forwards the bar to the shared FvgDetector. CollectLevels later reads those fields, the
 * detector's swing points and zones, and an optional SessionContext, and FindNearest scans that
 * list for the closest candidate past a minimum distance.
 */
using System;
using System.Collections.Generic;
using App.Protection;

namespace App.Trading.Zones
{
    public sealed class LevelTracker {
        /// <summary>
        /// FindNearest uses this as the minimum distance when the caller passes zero or less, and
        /// every Update copies it into the detector's BaseGapUnit.
        /// </summary>
        public double TickSize = 0.25;

        /// <summary>
        /// CollectLevels leaves out swing points older than this many days before LastUpdate, so
        /// the window is measured from the last bar seen, not the clock.
        /// </summary>
        public int MaxLevelAgeDays = 3;

        public readonly FvgDetector Engine = new FvgDetector();

        /// <summary>
        /// Guards Update: a bar whose time is not after this value is ignored, so duplicate or
        /// replayed bars change nothing.
        /// </summary>
        public DateTime LastUpdate = DateTime.MinValue;

        public double LastPrice = double.NaN;

        /// <summary>
        /// Context from the last accepted bar; FindNearestLevel always uses it, and
        /// FindNearestLevelIn falls back to it when passed null.
        /// </summary>
        public global::Trading3.SessionContext LastContext;

        /// <summary>
        /// Extremes of the last finished session with index 2; NaN until such a session has ended
        /// once, and kept until the next one ends.
        /// </summary>
        public double RthHigh = double.NaN;

        public double RthLow = double.NaN;

        /// <summary>
        /// Extremes of the last finished session with index 0, set the same way.
        /// </summary>
        public double OvernightHigh = double.NaN;

        public double OvernightLow = double.NaN;

        /// <summary>
        /// Extremes of the last finished session with index 1, set the same way.
        /// </summary>
        public double PreMarketHigh = double.NaN;

        public double PreMarketLow = double.NaN;

        /// <summary>
        /// Running extremes of the session in progress; reset to NaN on each session change so the
        /// first bar of the new session seeds them.
        /// </summary>
        private double sessionHigh = double.NaN;

        private double sessionLow = double.NaN;

        /// <summary>
        /// Starts at -1, so the first Update counts as a session change but finds no finished
        /// session to store.
        /// </summary>
        private int currentSession = -1;

        public sealed class LevelCandidate
        {
            public double Price;

            public string Label = Resources.StringResources.B();

            public bool IsCurrent;
        }

        /// <summary>
        /// Gathers candidates into Levels and drops prices that are NaN or not positive, so unset
        /// levels never reach FindNearest.
        /// </summary>
        private sealed class LevelCollector
        {
            public List<LevelCandidate> Levels;

            public void Add(double price, string label, bool isCurrent) {
                if (double.IsNaN(price) || price <= 0) {
                    return;
                }

                Levels.Add(new LevelCandidate
                {
                    Price = price,
                    Label = label,
                    IsCurrent = isCurrent,
                });
            }
        }

        /// <summary>
        /// Maps time of day to a session index: after 18:00 or up to 3:00 is 0, up to 9:30 is 1, up
        /// to 16:00 is 2, and after 16:00 through 18:00 is 3. Each upper bound is inclusive, so
        /// 09:30:00 gives 1 and 09:30:01 gives 2. The date is ignored, so both sides of midnight
        /// fall in session 0.
        /// </summary>
        public static int SessionIndex(DateTime time) {
            TimeSpan timeOfDay = time.TimeOfDay;
            if (timeOfDay > new TimeSpan(18, 0, 0) || timeOfDay <= new TimeSpan(3, 0, 0)) {
                return 0;
            }

            if (timeOfDay <= new TimeSpan(9, 30, 0)) {
                return 1;
            }

            return timeOfDay <= new TimeSpan(16, 0, 0) ? 2 : 3;
        }

        /// <summary>
        /// Session bookkeeping runs before the running range is widened, so the new bar's extremes
        /// count toward its own session and not the one just ended.
        /// </summary>
        public void Update(DateTime time, DateTime endTime, double open, double high, double low, double close, double pivot, global::Trading3.SessionContext context) {
            if (time <= LastUpdate) {
                return;
            }

            int session = SessionIndex(time);
            if (session != currentSession) {
                // Only sessions 0, 1 and 2 are stored; session 3's extremes are dropped. For
                // example, bars at 15:55 and 16:05 move the index from 2 to 3, so RthHigh and
                // RthLow take the extremes gathered through the 15:55 bar.
                if (currentSession == 0 && !double.IsNaN(sessionHigh)) {
                    OvernightHigh = sessionHigh;
                    OvernightLow = sessionLow;
                }
                else if (currentSession == 1 && !double.IsNaN(sessionHigh)) {
                    PreMarketHigh = sessionHigh;
                    PreMarketLow = sessionLow;
                }
                else if (currentSession == 2 && !double.IsNaN(sessionHigh)) {
                    RthHigh = sessionHigh;
                    RthLow = sessionLow;
                }

                currentSession = session;
                sessionHigh = double.NaN;
                sessionLow = double.NaN;
            }

            // The first bar of a session supplies its own high and low; later bars only widen the
            // range.
            sessionHigh = double.IsNaN(sessionHigh) ? high : Math.Max(sessionHigh, high);
            sessionLow = double.IsNaN(sessionLow) ? low : Math.Min(sessionLow, low);
            LastUpdate = time;
            LastPrice = close;
            LastContext = context;
            FeatureVector features = new FeatureVector
            {
                PriceHigh = close
            };
            // Without a context, the vector carries only the close, and the other features are
            // left unset here.
            if (context != null) {
                features.PriceLow = context.IsActive ? context.Poc : double.NaN;
                features.Atr = context.IsClosing ? context.Ask : double.NaN;
                features.Vwap = context.Mid;
                features.Spread = context.Last;
            }

            Engine.BaseGapUnit = TickSize;
            FvgDetector detector = Engine;
            {
                DaySnapshot snapshot = new DaySnapshot();
                snapshot.StartTime = time;
                snapshot.EndTime = endTime;
                // The review time is placed one minute before the bar's end.
                snapshot.ReviewTime = endTime.AddMinutes(-1);
                snapshot.OpenPrice = open;
                snapshot.HighPrice = high;
                snapshot.LowPrice = low;
                snapshot.ClosePrice = close;
                snapshot.PivotPrice = pivot;
                detector.ProcessBar(snapshot, features);
            }
        }

        /// <summary>
        /// Swing points must match the direction, while detector and opening-range zones must have
        /// the opposite direction. For direction &gt; 0 a zone gives its lower edge, otherwise its
        /// upper edge. Levels from swings, session fields and zones are marked current.
        /// Context-only levels are marked not current and are added only when includeContext is
        /// true. Duplicates are kept.
        /// </summary>
        public List<LevelCandidate> CollectLevels(int direction, bool includeContext, global::Trading3.SessionContext context) {
            Action<double, string, bool> add;
            StructureTracker tracker;
            LevelCollector collector = new LevelCollector();
            collector.Levels = new List<LevelCandidate>();
            add = collector.Add;

            // Only the swing tracker for argument 15 is read; a null tracker just skips swing
            // levels.
            tracker = Engine.GetSwingTracker(15);
            if (tracker != null) {
                foreach (SwingPoint swing in tracker.swingPoints) {
                    // With the default 3 days and LastUpdate at noon on day 10, an unmitigated
                    // swing from noon on day 7 still counts, and one a minute earlier does not.
                    if (!swing.IsMitigated && swing.Direction == direction && swing.Time >= LastUpdate.AddDays(-MaxLevelAgeDays)) {
                        add(swing.Price, direction > 0 ? Resources.StringResources.aMA() : Resources.StringResources.alz(), true);
                    }
                }
            }

            // The session extremes are offered for either direction; NaN ones are dropped by the
            // collector until their session has finished once.
            add(RthHigh, Resources.StringResources.aMa(), true);
            add(RthLow, Resources.StringResources.aMB(), true);
            add(OvernightHigh, Resources.StringResources.aMb(), true);
            add(OvernightLow, Resources.StringResources.aMC(), true);
            add(PreMarketHigh, Resources.StringResources.aMc(), true);
            add(PreMarketLow, Resources.StringResources.aMD(), true);
            foreach (OrderBlock block in Engine.Zones) {
                // Only alive zones graded A, B or C contribute; any other grade is ignored.
                if (block.Alive && block.Direction == -direction && (block.Grade == 'A' || block.Grade == 'B' || block.Grade == 'C')) {
                    add(direction > 0 ? block.Bottom : block.Top, Resources.StringResources.aMd() + block.Grade + Resources.StringResources.Bs() + FvgDetector.FormatTimeframe(block.Sequence), true);
                }
            }

            if (context != null && context.OpeningRange != null) {
                foreach (global::Licensing.ZoneRecord zone in context.OpeningRange.Zones) {
                    // Opening-range zones in the Invalidada state are skipped.
                    if (zone.Direction == -direction && zone.State != global::VelneFenLib.ScZoneState.Invalidada) {
                        add(direction > 0 ? zone.High : zone.Low, Resources.StringResources.aMd() + zone.TypeLabel().ToUpperInvariant(), true);
                    }
                }
            }

            if (includeContext && context != null) {
                foreach (global::Licensing.ZoneTouch touch in context.Children) {
                    // A touch is taken when its Flag equals whether direction is positive, so
                    // direction 0 matches only touches whose Flag is false.
                    if (touch.Flag == (direction > 0)) {
                        add(touch.Price, direction > 0 ? Resources.StringResources.aMe() : Resources.StringResources.aME(), false);
                    }
                }

                // POC and ask are offered only while IsActive and IsClosing hold, the same
                // conditions Update uses for these fields.
                if (context.IsActive) {
                    add(context.Poc, Resources.StringResources.cW(), false);
                }

                if (context.IsClosing) {
                    add(context.Ask, Resources.StringResources.hv(), false);
                }

                add(context.High, Resources.StringResources.aMF(), false);
                add(context.Low, Resources.StringResources.aMf(), false);
            }

            return collector.Levels;
        }

        /// <summary>
        /// Returns the closest candidate beyond price, or NaN with the default label when none
        /// qualifies. Distance is signed by direction, so levels on the wrong side are negative and
        /// fail the threshold. With price 100, direction +1, minDistance 0 and TickSize 0.25, a
        /// level at 100.25 is rejected because it equals the threshold, and a level at 100.5 beats
        /// one at 101.
        /// </summary>
        private double FindNearest(int direction, double price, double minDistance, bool includeContext, global::Trading3.SessionContext context, out string label) {
            label = Resources.StringResources.B();
            double nearest = double.NaN;
            double bestDistance = double.MaxValue;
            double threshold = minDistance > 0 ? minDistance : TickSize;
            foreach (LevelCandidate candidate in CollectLevels(direction, includeContext, context)) {
                if (includeContext || candidate.IsCurrent) {
                    double distance = (candidate.Price - price) * direction;
                    // The 1e-9 slack rejects a level sitting exactly at the threshold despite
                    // floating error; strict less-than keeps the first of two equally distant
                    // levels.
                    if (!(distance <= threshold + 1e-09) && distance < bestDistance) {
                        bestDistance = distance;
                        nearest = candidate.Price;
                        label = candidate.Label + Resources.StringResources.Bs() + candidate.Price.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            return nearest;
        }

        /// <summary>
        /// Leaves out the context-only levels but still reads opening-range zones from the context
        /// saved by the last Update.
        /// </summary>
        public double FindNearestLevel(int direction, double price, double minDistance, out string label) {
            return this.FindNearest(direction, price, minDistance, false, LastContext, out label);
        }

        /// <summary>
        /// Includes the context-only levels, taking the given context, or the one saved by the last
        /// Update when it is null.
        /// </summary>
        public double FindNearestLevelIn(int direction, double price, double minDistance, global::Trading3.SessionContext context, out string label) {
            return this.FindNearest(direction, price, minDistance, true, context ?? LastContext, out label);
        }
    }
}
