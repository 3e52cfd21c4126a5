/*
 * Two independent detectors share this class. DetectZoneBreakout mirrors selected zones from a
 * ZoneSet into the zones dictionary and moves each through states held as resource strings:
 * waiting, a pullback into the zone, a rebound, then a close beyond it. On that close it returns
 * the zone's side with a stop and target; otherwise it describes the nearest live zone.
 * DetectRetest works only on aggregated bars. After a strong impulse that breaks the recent range,
 * it records the last opposite-bodied bar before the impulse as a candidate, and signals when
 * price touches that candidate and closes back out with a strong body. Both methods return +1, -1
 * or 0 and report text through Message and DetailMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Licensing;
using Resources;
using VelneFenLib;


namespace App.Protection
{
    public sealed class ZoneBreakoutDetector
    {
        public TimeSpan SessionStart = new TimeSpan(3, 0, 0);
        public TimeSpan SessionEnd = new TimeSpan(15, 30, 0);
        /// <summary>
        /// Impulse size, in ATRs, that DetectRetest needs over its last three aggregated bars.
        /// </summary>
        public double MinSlopeRatio = 2.0;
        /// <summary>
        /// Bars before the three-bar impulse whose extreme the close must break. DetectRetest also
        /// waits for LookbackBars + 5 aggregated bars.
        /// </summary>
        public int LookbackBars = 12;
        /// <summary>
        /// Candidate lifetime in in-session aggregated bars for DetectRetest; tracked zones get
        /// five times as many calls.
        /// </summary>
        public int MaxBarsAlive = 78;
        public bool UseLegacyZones;
        public bool AllowReversal;
        /// <summary>
        /// Spans one bar's Tertiary to Secondary. Once Touched, Extreme holds the farthest reach
        /// into it.
        /// </summary>
        public sealed class RetestCandidate
        {
            public int Direction;
            public double LowerBound;
            public double UpperBound;
            public int Age;
            public bool Touched;
            public double Extreme;
            public string State = StringResources.rN();
        }
        public readonly List<RetestCandidate> RetestCandidates = new List<RetestCandidate>();
        public string Message = StringResources.B();
        public string DetailMessage = StringResources.B();
        private readonly BarAggregator2 aggregator = new BarAggregator2(5);
        public int MaxPullbackBars = 5;
        public int MaxRetestBars = 5;
        /// <summary>
        /// State is compared as a string against the rm, rN, ro, rP, rp, rn and HV resources. Bars
        /// counts calls within the current state, and BestPrice the deepest reach since the
        /// pullback began.
        /// </summary>
        public sealed class TrackedZone
        {
            public int Id;
            public int Side;
            public int Age;
            public int Bars;
            public double LowerEdge;
            public double UpperEdge;
            public double BestPrice;
            public double EntryHigh;
            public double ReboundLow;
            public string State = StringResources.rm();
            public bool HasKeyword;
            public bool IsDone;
        }
        /// <summary>
        /// Keyed by the source zone's Index, so a zone reported again updates the same entry.
        /// </summary>
        public readonly Dictionary<int, TrackedZone> zones = new Dictionary<int, TrackedZone>();

        public int DetectZoneBreakout(SlopeWindow bar, TimeSpan timeOfDay, double tick, double atr, ZoneSet zoneSet,
            out double stop, out double target, out string signalText)
        {
            stop = target = double.NaN;
            signalText = StringResources.B();
            // A missing or non-positive ATR becomes four ticks. The margin is the larger of two
            // ticks and a tenth of ATR, so tick 0.25 and ATR 4 give 0.5.
            if (atr <= 0 || double.IsNaN(atr)) atr = 4.0 * tick;
            double margin = Math.Max(2.0 * tick, 0.10 * atr);

            if (zoneSet != null)
            {
                foreach (ZoneRecord zone in zoneSet.Zones)
                {
                    // Only FVG and ObBajista zones are tracked, and their edges are copied only
                    // when the zone is first seen.
                    if (zone.Kind == ScZoneType.FVG || zone.Kind == ScZoneType.ObBajista)
                    {
                        TrackedZone tracked;
                        if (!zones.TryGetValue(zone.Index, out tracked))
                        {
                            tracked = new TrackedZone
                            {
                                Id = zone.Index,
                                Side = zone.Direction,
                                LowerEdge = zone.High,
                                UpperEdge = zone.Low
                            };
                            zones[zone.Index] = tracked;
                        }
                        // HasKeyword is refreshed from the notes on every call, and a zone still
                        // in its initial rm state moves to rN once the keyword appears.
                        tracked.HasKeyword = zone.Notes.Exists(note => note.Contains(StringResources.Se()));
                        if (tracked.State == StringResources.rm() && tracked.HasKeyword)
                            tracked.State = StringResources.rN();
                        // Debilitada: neutraliza; Invalidada = cese
                        if (zone.State == ScZoneState.Debilitada)
                        {
                            // A Debilitada source zone turns a waiting rN or rm zone into rn. An
                            // Invalidada one marks it HV, and the loop below then removes it.
                            if (tracked.State == StringResources.rN() || tracked.State == StringResources.rm()) tracked.State = StringResources.rn();
                        }
                        if (zone.State == ScZoneState.Invalidada) tracked.State = StringResources.HV();
                    }
                }
            }

            int result = 0;
            // Iterates a copy because entries are removed inside the loop.
            foreach (TrackedZone tz in zones.Values.ToList())
            {
                tz.Age++;
                // Done, invalidated or expired zones are dropped; with MaxBarsAlive 78, a zone
                // lives at most 390 calls.
                if (tz.IsDone || tz.State == StringResources.HV() || tz.Age > MaxBarsAlive * 5)
                {
                    zones.Remove(tz.Id);
                }
                else if (tz.Side > 0 ? bar.Quaternary < tz.LowerEdge - margin : bar.Quaternary > tz.UpperEdge + margin)
                {
                    // A close beyond the zone's far edge by more than the margin invalidates it,
                    // and the next call removes it.
                    tz.State = StringResources.HV();
                    Message = StringResources.rO();
                }
                else if (tz.Age > 1)
                {
                    // A zone only acts from its second call, since Age is 1 on the call that
                    // creates it. Only rN, ro and rP zones act, plus rn zones when AllowReversal
                    // is set.
                    bool active = tz.State == StringResources.rN() || tz.State == StringResources.ro() || tz.State == StringResources.rP()
                        || AllowReversal && tz.State == StringResources.rn();
                    if (!active) continue;

                    bool overlaps = bar.Tertiary <= tz.UpperEdge && bar.Secondary >= tz.LowerEdge;
                    if (tz.State == StringResources.rN() && overlaps)
                    {
                        tz.State = StringResources.ro();
                        tz.Bars = 0;
                        // Entering the pullback restarts the bar count and seeds BestPrice with
                        // the bar's Tertiary for long zones or its Secondary for short ones.
                        tz.BestPrice = tz.Side > 0 ? bar.Tertiary : bar.Secondary;
                    }
                    if (tz.State == StringResources.ro())
                    {
                        tz.BestPrice = tz.Side > 0 ? Math.Min(tz.BestPrice, bar.Tertiary) : Math.Max(tz.BestPrice, bar.Secondary);
                        tz.Bars++;
                        // A rebound needs the bar to overlap the zone, have a body in the zone's
                        // direction and close past the zone midpoint; for a long zone from 10 to
                        // 12, that means a close above 11.
                        bool rebound = overlaps && (bar.Quaternary - bar.Primary) * tz.Side > 0
                            && (bar.Quaternary - (tz.LowerEdge + tz.UpperEdge) / 2.0) * tz.Side > 0;
                        if (rebound)
                        {
                            tz.State = StringResources.rP();
                            tz.Bars = 0;
                            tz.EntryHigh = bar.Secondary;
                            tz.ReboundLow = bar.Tertiary;
                            continue;
                        }
                        // A pullback lasting more than MaxPullbackBars calls without a rebound
                        // neutralises the zone to rn.
                        if (tz.Bars > MaxPullbackBars)
                        {
                            tz.State = StringResources.rn();
                            continue;
                        }
                    }
                    if (tz.State == StringResources.rP())
                    {
                        tz.BestPrice = tz.Side > 0 ? Math.Min(tz.BestPrice, bar.Tertiary) : Math.Max(tz.BestPrice, bar.Secondary);
                        tz.Bars++;
                        // The breakout close must clear both the rebound bar's extreme and the
                        // zone edge on the trade side.
                        bool breakout = tz.Side > 0
                            ? bar.Quaternary > tz.EntryHigh && bar.Quaternary > tz.UpperEdge
                            : bar.Quaternary < tz.ReboundLow && bar.Quaternary < tz.LowerEdge;
                        // Only the first zone to break out in a call, and only inside the session
                        // window, signals. A zone still waiting after more than MaxRetestBars
                        // calls falls back to the pullback state.
                        if (breakout && result == 0 && MarketMath.IsInWindow(timeOfDay, SessionStart, SessionEnd))
                        {
                            result = tz.Side;
                            tz.State = StringResources.rp();
                            tz.IsDone = true;
                            target = tz.Side > 0 ? tz.UpperEdge : tz.LowerEdge;
                            // For longs the stop goes below the lower of LowerEdge and BestPrice
                            // by the margin; for shorts it goes above the higher of UpperEdge and
                            // BestPrice.
                            stop = (tz.Side > 0 ? Math.Min(tz.LowerEdge, tz.BestPrice) : Math.Max(tz.UpperEdge, tz.BestPrice)) - tz.Side * margin;
                            signalText = StringResources.rQ() + (tz.Side > 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.Bs()
                                + MarketMath.FormatPrice(tz.LowerEdge) + StringResources.dr() + MarketMath.FormatPrice(tz.UpperEdge) + StringResources.rq();
                        }
                        else if (tz.Bars > MaxRetestBars)
                        {
                            tz.State = StringResources.ro();
                            tz.Bars = 0;
                        }
                    }
                }
            }
            if (result != 0)
            {
                Message = result > 0 ? StringResources.rr() : StringResources.rR();
                DetailMessage = StringResources.B();
                return result;
            }

            // With no signal, the zone reported is the live one whose midpoint lies closest to the
            // bar's Quaternary.
            TrackedZone nearest = null;
            foreach (TrackedZone tz in zones.Values)
            {
                if (tz.IsDone || tz.State == StringResources.HV()) continue;
                if (nearest == null || Math.Abs((tz.LowerEdge + tz.UpperEdge) / 2.0 - bar.Quaternary) < Math.Abs((nearest.LowerEdge + nearest.UpperEdge) / 2.0 - bar.Quaternary))
                    nearest = tz;
            }

            if (nearest == null)
            {
                Message = StringResources.rS();
                DetailMessage = StringResources.B();
                return 0;
            }

            string sideText = nearest.Side > 0 ? StringResources.CH() : StringResources.Ch();
            string rangeText = MarketMath.FormatPrice(nearest.LowerEdge) + StringResources.dr() + MarketMath.FormatPrice(nearest.UpperEdge);
            string state = nearest.State;
            if (state != null && state == StringResources.rm())
            {
                Message = StringResources.rs() + sideText + StringResources.Bs() + rangeText + StringResources.rT();
                DetailMessage = StringResources.rt();
            }
            else if (state != null && state == StringResources.rN())
            {
                Message = StringResources.rU() + sideText + StringResources.ru() + rangeText + StringResources.rV();
                DetailMessage = StringResources.RV();
            }
            else if (state != null && state == StringResources.ro())
            {
                Message = StringResources.rv() + rangeText + StringResources.rW();
                DetailMessage = StringResources.RJ();
            }
            else if (state != null && state == StringResources.rP())
            {
                Message = StringResources.rw() + rangeText + StringResources.rX();
                DetailMessage = StringResources.rx();
            }
            else
            {
                // States outside the four checked above, such as rn, share this text.
                Message = StringResources.rU() + sideText + StringResources.rY() + rangeText + (AllowReversal ? StringResources.B() : StringResources.ry());
                DetailMessage = StringResources.B();
            }
            return 0;
        }

        public int DetectRetest(SlopeWindow bar, TimeSpan timeOfDay, double tick,
            out double stop, out double target, out string signalText)
        {
            double tolerance = tick;
            stop = target = double.NaN;
            signalText = StringResources.B();
            SlopeWindow closed;
            // Nothing happens until the aggregator hands back a completed bar; all later logic
            // uses aggregated bars.
            if (!aggregator.TryAggregate(bar, out closed)) return 0;
            List<SlopeWindow> history = aggregator.Completed;
            double atr = aggregator.AverageTrueRange(14);
            // Needs LookbackBars + 5 completed bars, 17 with the defaults, and a positive ATR.
            if (history.Count < LookbackBars + 5 || double.IsNaN(atr) || atr <= 0) return 0;

            // The impulse runs over the last three completed bars, from the first one's Primary to
            // the last one's Quaternary, and its sign gives the direction.
            List<SlopeWindow> win = history.Skip(history.Count - 3).ToList();
            double dispW = win.Last().Quaternary - win.First().Primary;
            int impulso = Math.Sign(dispW);
            // These are the LookbackBars bars just before the impulse window. The closed bar must
            // close beyond their highest Secondary or lowest Tertiary.
            List<SlopeWindow> impTail = history.Skip(history.Count - 3 - LookbackBars).Take(LookbackBars).ToList();
            bool brokeOut = impulso > 0 ? closed.Quaternary > impTail.Max(x => x.Secondary)
                          : impulso < 0 ? closed.Quaternary < impTail.Min(x => x.Tertiary) : false;

            if (impulso != 0 && Math.Abs(dispW) >= MinSlopeRatio * atr && brokeOut)
            {
                // Searches back over up to six bars, starting just before the impulse window, for
                // the nearest bar with a body against the impulse. It stops at the first such bar
                // whether or not that bar is new.
                for (int i = history.Count - 4; i >= Math.Max(0, history.Count - 9); i--)
                {
                    SlopeWindow candidateBar = history[i];
                    if (Math.Sign(candidateBar.Quaternary - candidateBar.Primary) != -impulso) continue;
                    // A candidate already stored with both bounds within one tick is not added
                    // again.
                    bool known = RetestCandidates.Exists(c => c.Direction == impulso
                        && Math.Abs(c.LowerBound - candidateBar.Tertiary) < tolerance
                        && Math.Abs(c.UpperBound - candidateBar.Secondary) < tolerance);
                    if (!known)
                    {
                        RetestCandidates.Add(new RetestCandidate
                        {
                            Direction = impulso,
                            LowerBound = candidateBar.Tertiary,
                            UpperBound = candidateBar.Secondary
                        });
                    }
                    break;
                }
                // Removing index 0 drops the earliest added candidates until six remain.
                while (RetestCandidates.Count > 6)
                    RetestCandidates.RemoveAt(0);
            }

            // Outside the session window, candidates neither age nor trigger; only their count is
            // reported.
            if (timeOfDay < SessionStart || timeOfDay >= SessionEnd)
            {
                Message = RetestCandidates.Count > 0 ? RetestCandidates.Count.ToString() + StringResources.rZ() : StringResources.B();
                return 0;
            }

            int best = 0;
            foreach (RetestCandidate z in RetestCandidates.ToList())
            {
                z.Age++;
                // A candidate dies after MaxBarsAlive in-session bars, or when a close goes past
                // its far bound, such as below LowerBound for a long.
                if (z.Age > MaxBarsAlive) { RetestCandidates.Remove(z); continue; }
                if (z.Direction > 0 ? closed.Quaternary < z.LowerBound : closed.Quaternary > z.UpperBound)
                {
                    RetestCandidates.Remove(z);
                    Message = StringResources.rz();
                    continue;
                }
                // A touch is a low at or below the upper bound for longs, or a high at or above
                // the lower bound for shorts; Extreme then tracks the deepest reach.
                if (z.Direction > 0 ? closed.Tertiary <= z.UpperBound : closed.Secondary >= z.LowerBound)
                {
                    if (!z.Touched) z.Extreme = z.Direction > 0 ? closed.Tertiary : closed.Secondary;
                    z.Touched = true;
                    z.Extreme = z.Direction > 0 ? Math.Min(z.Extreme, closed.Tertiary) : Math.Max(z.Extreme, closed.Secondary);
                    z.State = StringResources.ro();
                }
                // Only one candidate can fire per call, and only after it has been touched. Later
                // candidates still age and may be removed.
                if (best != 0 || !z.Touched) continue;
                bool exterior = z.Direction > 0 ? closed.Quaternary > z.UpperBound : closed.Quaternary < z.LowerBound;
                // A candidate fires on a close back outside its trade-side bound, with a body of
                // at least half the bar's range toward the trade.
                bool full = (closed.Quaternary - closed.Primary) * z.Direction >= 0.50 * (closed.Secondary - closed.Tertiary);
                if (!exterior || !full) continue;
                best = z.Direction;
                // The stop goes beyond the worse of the far bound and Extreme by the larger of two
                // ticks and a tenth of ATR. The target is the trade-side bound.
                stop = (z.Direction > 0 ? Math.Min(z.LowerBound, z.Extreme) : Math.Max(z.UpperBound, z.Extreme)) - z.Direction * Math.Max(2.0 * tolerance, 0.10 * atr);
                target = z.Direction > 0 ? z.UpperBound : z.LowerBound;
                signalText = StringResources.SA() + (z.Direction > 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.Bs() + MarketMath.FormatPrice(z.LowerBound) + StringResources.dr() + MarketMath.FormatPrice(z.UpperBound) + StringResources.Sa();
                RetestCandidates.Remove(z);
            }
            if (best != 0) { Message = best > 0 ? StringResources.Sb() : StringResources.SB(); return best; }
            // Without a signal, the message describes the candidate whose midpoint lies closest to
            // the close.
            RetestCandidate fresh = RetestCandidates.OrderBy(c => Math.Abs((c.LowerBound + c.UpperBound) / 2.0 - closed.Quaternary)).FirstOrDefault();
            Message = fresh == null ? StringResources.SD() : (fresh.Touched ? StringResources.Sc() : StringResources.rU() + (fresh.Direction > 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.ru() + MarketMath.FormatPrice(fresh.LowerBound) + StringResources.dr() + MarketMath.FormatPrice(fresh.UpperBound) + StringResources.SC());
            DetailMessage = fresh == null ? StringResources.B() : (fresh.Touched ? StringResources.SE() : StringResources.Sd());
            return 0;
        }
    }
}
