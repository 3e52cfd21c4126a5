/*
 * Reconciles an open position (TradeOrder) against entry levels and triggered orders that belong
 * to the active sets, and returns a PullbackReport holding a RecordState, messages, tags and the
 * matched orders. Owned orders are sorted by key matching into stops (ParentId, Strategy,
 * Warnings), targets (ClientId, Route, Notes), an auxiliary broker match, or ignored.
 * AdoptSiblings then moves look-alike ignored orders into the stop and target groups. The checks
 * run in a fixed order: null position, closed position, timing suppression, flat status, no owned
 * entries, and finally the full comparison. That last step collects notes, and any note downgrades
 * the result to OWNED_PARTIAL_OR_AMBIGUOUS.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Guard;
using Resources;
using VelneFenLib.Auto;

namespace Runtime
{
    /// <summary>
    /// Riconciliazione automatica: confronta la posizione con gli ordini SC di entrata, stop e target.
    /// </summary>
    public static class PositionReconciler
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// NaN is rendered as a fixed resource placeholder; any other value is formatted with the
        /// invariant culture.
        /// </summary>
        private static string FormatPrice(double value)
        {
            if (!double.IsNaN(value)) return value.ToString(StringResources.Lp(), Invariant);
            return StringResources.Ky();
        }

        /// <summary>
        /// The allowed gap is half of tol plus 1e-9. With tol 0.25, 100.0 and 100.125 match (0.125
        /// &lt;= 0.125 + 1e-9), but 100.0 and 100.13 do not. A NaN on either side never matches,
        /// not even another NaN.
        /// </summary>
        private static bool PricesMatch(double first, double second, double tol)
        {
            return !double.IsNaN(first) && !double.IsNaN(second) && Math.Abs(first - second) <= tol * 0.5 + 1e-09;
        }

        /// <summary>
        /// An id counts as known only when both sides are &gt;= 0, and a title only when both are
        /// non-empty. If both match, the result is true with no note. If one matches while the
        /// other is known on both sides but differs, the result is still true and note describes
        /// the conflict. If one matches and the other is unknown, the result is true with no note.
        /// For example, order Id 5 and Title "A" matched with id 6 and title "A" returns true with
        /// an id-conflict note.
        /// </summary>
        public static bool MatchPosition(PullbackLeg order, long id, string title, out string note)
        {
            note = StringResources.B();
            bool idsKnown = id >= 0L && order.Id >= 0L;
            bool titlesKnown = !string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(order.Title);
            bool idMatch = idsKnown && order.Id == id;
            bool titleMatch = titlesKnown && order.Title == title;
            if (idMatch && titleMatch) return true;
            if (idMatch && titlesKnown)
            {
                note = StringResources.Blh() + title + StringResources.Ee() + order.Title + StringResources.BlI();
                return true;
            }
            if (titleMatch && idsKnown)
            {
                note = StringResources.Bli() + id + StringResources.Ee() + order.Id + StringResources.BlJ();
                return true;
            }
            return idMatch || titleMatch;
        }

        /// <summary>
        /// Confronta la posizione con gli ordini SC e restituisce il verdetto della riconciliazione con i motivi.
        /// </summary>
        public static PullbackReport ReconcilePosition(
            TradeOrder position,
            bool scOwns,
            string what,
            IList<LevelInfo> scEntry,
            IList<PullbackLeg> ordini,
            IList<ReactionSample> parents,
            ICollection<string> activeSets,
            double tol,
            bool suppressByTiming)
        {
            PullbackReport v = new PullbackReport();
            List<LevelInfo> entryOwned = new List<LevelInfo>();
            List<PullbackLeg> orderOwned = new List<PullbackLeg>();
            // Entries are kept only if non-null, with non-zero Depth and a Name in activeSets.
            // Orders are kept only if non-null, triggered and with a Footnote in activeSets.
            // activeSets is dereferenced whenever either list has items.
            if (scEntry != null) foreach (LevelInfo e in scEntry) if (e != null && e.Depth != 0 && activeSets.Contains(e.Name)) entryOwned.Add(e);
            if (ordini != null) foreach (PullbackLeg o in ordini) if (o != null && o.IsTriggered && activeSets.Contains(o.Footnote)) orderOwned.Add(o);

            bool hasScItems = entryOwned.Count > 0 || orderOwned.Count > 0;
            // Without a position: scOwns gives an ambiguous result; otherwise owned items give an
            // external result; otherwise the report keeps its initial RecordState and has no
            // messages.
            if (position == null)
            {
                if (scOwns)
                {
                    v.RecordState = ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;
                    v.Messages.Add(StringResources.Blj() + what + StringResources.BlK());
                    return v;
                }
                if (hasScItems)
                {
                    v.RecordState = ScRecState.EXTERNAL_OR_UNKNOWN;
                    v.Messages.Add(entryOwned.Count + StringResources.Blk() + orderOwned.Count + StringResources.BlL());
                }
                return v;
            }
            if (!position.IsOpen)
            {
                if (hasScItems)
                {
                    v.RecordState = ScRecState.EXTERNAL_OR_UNKNOWN;
                    v.Messages.Add(StringResources.Bll() + position.Comment + StringResources.BlM());
                }
                return v;
            }
            // Timing suppression is checked only after the null and closed cases, and before any
            // order matching.
            if (suppressByTiming)
            {
                v.RecordState = ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;
                v.Messages.Add(StringResources.Blm());
                return v;
            }

            LevelInfo declared = null;
            // The loop overwrites on each match, so when several entries share the position's
            // Side, the last one becomes the declared entry.
            foreach (LevelInfo e in entryOwned) if (e.Code == position.Side) declared = e;

            PullbackLeg entryOwnedStop = null, entryOwnedTarget = null, entryOwnedAux = null;
            string foundStopStr = StringResources.B(), targetFoundStr = StringResources.B();
            List<PullbackLeg> entryIgnored = new List<PullbackLeg>();
            List<PullbackLeg> entryConfirmedStops = new List<PullbackLeg>();
            List<PullbackLeg> entryConfirmedTargets = new List<PullbackLeg>();
            // Stop keys are tried before target keys, so an order matching both becomes a stop.
            // Broker keys are tried only when neither matches. entryOwnedAux keeps only the last
            // broker-matched order, and such orders are not put into entryIgnored.
            foreach (PullbackLeg o in orderOwned)
            {
                string nm;
                if (MatchAny(o, position.ParentId, position.Strategy, position.Warnings, out nm))
                {
                    entryConfirmedStops.Add(o);
                    // Only the first non-empty match note is kept for each group.
                    if (nm.Length > 0 && foundStopStr.Length == 0) foundStopStr = nm;
                }
                else if (MatchAny(o, position.ClientId, position.Route, position.Notes, out nm))
                {
                    entryConfirmedTargets.Add(o);
                    if (nm.Length > 0 && targetFoundStr.Length == 0) targetFoundStr = nm;
                }
                else
                {
                    if (position.BrokerId >= 0L || position.Broker.Length > 0)
                    {
                        if (MatchPosition(o, position.BrokerId, position.Broker, out nm)) { entryOwnedAux = o; continue; }
                    }
                    entryIgnored.Add(o);
                }
            }
            // Stops are adopted before targets from the same ignored list, so an order taken as a
            // stop sibling is no longer available to the target pass. noEntries is true when no
            // owned entries exist, which narrows the time-in-force rule.
            AdoptSiblings(position, entryIgnored, entryConfirmedStops, StringResources.arF(), true, tol, v, entryOwned.Count == 0);
            AdoptSiblings(position, entryIgnored, entryConfirmedTargets, StringResources.arS(), false, tol, v, entryOwned.Count == 0);

            // Adoption appends at the end, so the primary stop and target are always key-matched
            // orders, never adopted siblings.
            if (entryConfirmedStops.Count > 0) entryOwnedStop = entryConfirmedStops[0];
            if (entryConfirmedTargets.Count > 0) entryOwnedTarget = entryConfirmedTargets[0];
            if (foundStopStr.Length > 0) v.Tags.Add(StringResources.BlN() + foundStopStr);
            if (targetFoundStr.Length > 0) v.Tags.Add(StringResources.Bln() + targetFoundStr);

            v.Legs.AddRange(entryConfirmedStops);
            v.Alerts.AddRange(entryConfirmedTargets);

            int parentCount = 0;
            bool hasKnownParent = false;
            // Counts parents whose Label equals the position's Side. hasKnownParent is set when
            // any of them has a Kind listed in position.Events. IsValid is true only when no
            // parent exists for this side.
            if (parents != null) foreach (ReactionSample p in parents) if (p != null && p.Label == position.Side) { parentCount++; if (position.Events.Contains(p.Kind)) hasKnownParent = true; }
            v.IsReady = hasKnownParent;
            v.IsValid = parentCount == 0;

            v.Primary = entryOwnedStop;
            v.Secondary = entryOwnedTarget;
            v.Info = declared;

            // Stato flat.
            if (position.Status == StringResources.ayL())
            {
                // With a flat status and nothing owned, the position is treated as already closed.
                // If owned entries or orders remain, the result is ambiguous, and the message
                // mentions the auxiliary match when one exists.
                if (entryOwned.Count == 0 && orderOwned.Count == 0)
                {
                    v.RecordState = ScRecState.POSITION_ALREADY_CLOSED;
                    v.Messages.Add(StringResources.BlO());
                    return v;
                }
                // Mercato flat ma ordini propri ancora vivi.
                v.RecordState = ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;
                v.Messages.Add(StringResources.Blo() + (entryOwnedAux != null ? StringResources.BlP() : StringResources.B()) + StringResources.Blp());
                return v;
            }

            // This branch handles the case where no owned entry declares the position, so only
            // matched orders can be checked.
            if (entryOwned.Count == 0)
            {
                if (entryOwnedStop != null || entryOwnedTarget != null || entryOwnedAux != null)
                {
                    var pieces = new List<string>();
                    // Because an auxiliary match always adds a piece, a result built on an
                    // auxiliary order alone is never an exact match.
                    if (entryOwnedAux != null) pieces.Add(StringResources.BlQ());
                    var all = new List<PullbackLeg>(entryConfirmedStops); all.AddRange(entryConfirmedTargets);
                    foreach (PullbackLeg o in all)
                    {
                        if (o == null) continue;
                        bool isStop = entryConfirmedStops.Contains(o);
                        string side = isStop ? StringResources.Ig() : StringResources.Bby();
                        if (o.Description != position.Side) pieces.Add(side + StringResources.Blq() + o.Description + StringResources.aN());
                        if (o.Count != -position.RetryCount) pieces.Add(side + StringResources.BlR());
                        if (o.Done > 0) pieces.Add(side + StringResources.Blr() + o.Done + StringResources.bi() + o.Total + StringResources.aN());
                        if (isStop && !o.IsArmed) pieces.Add(StringResources.BlS());
                        if (!isStop && !o.IsActive) pieces.Add(StringResources.Bls());
                    }
                    if (entryIgnored.Count > 0) pieces.Add(entryIgnored.Count + StringResources.BlT());
                    // With no discrepancy pieces, the result is an exact match with Info cleared,
                    // Attempts 0 and every stop and target copied into Records.
                    if (pieces.Count == 0)
                    {
                        v.RecordState = ScRecState.OWNED_EXACT_MATCH;
                        v.Info = null;
                        v.Attempts = 0;
                        v.Records.AddRange(all);
                        v.Messages.Add(StringResources.Blt() + (entryOwnedStop != null ? DescribeOrders(StringResources.Ig(), entryConfirmedStops, true) : StringResources.B()) + (entryOwnedTarget != null ? (entryOwnedStop != null ? StringResources.a() : StringResources.B()) + DescribeOrders(StringResources.Bby(), entryConfirmedTargets, false) : StringResources.B()) + StringResources.BlU());
                        return v;
                    }
                    v.RecordState = ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;
                    v.Messages.Add(StringResources.Blu() + (entryOwnedStop != null ? StringResources.aYq() + FormatPrice(entryOwnedStop.Low) : StringResources.B()) + (entryOwnedTarget != null ? StringResources.BlV() + FormatPrice(entryOwnedTarget.High) : StringResources.B()) + (entryOwnedAux != null ? StringResources.Blv() : StringResources.B()) + StringResources.BlW() + string.Join(StringResources.a(), pieces.ToArray()) + StringResources.Blw());
                    return v;
                }
                // With no entries and no matched stop, target or auxiliary order, the position is
                // reported as already closed, and leftover ignored orders only add a tag.
                v.RecordState = ScRecState.POSITION_ALREADY_CLOSED;
                v.Messages.Add(StringResources.BlX());
                if (entryIgnored.Count > 0) v.Tags.Add(entryIgnored.Count + StringResources.Blx());
                return v;
            }

            // ---- Riconciliazione normale: posizione ed entry appartengono ai set attivi ----
            var notes = new List<string>();
            // entryOwned is non-empty here, so reading index 0 is safe; the note compares its Code
            // with the position's Side.
            if (declared == null)
                notes.Add(StringResources.BlY() + entryOwned[0].Code + StringResources.Bly() + position.Side);
            foreach (LevelInfo e in entryOwned) if (e != declared) notes.Add(StringResources.BlZ() + e.Depth + StringResources.Bs() + e.Code);

            int absQty = 0;
            if (declared != null)
            {
                // absQty is the expected protective quantity. For Depth -3, absQty is 3 and
                // Math.Sign gives -1, which must equal RetryCount.
                absQty = Math.Abs(declared.Depth);
                if (Math.Sign(declared.Depth) != position.RetryCount) notes.Add(StringResources.Blz() + (declared.Depth > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.BMA() + (position.RetryCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aN());
                if (!PricesMatch(declared.Ratio, position.EntryPrice, tol)) notes.Add(StringResources.BMa() + FormatPrice(declared.Ratio) + StringResources.BMA() + FormatPrice(position.EntryPrice) + StringResources.aN());
                if (absQty > position.Generation) notes.Add(StringResources.BMB() + absQty + StringResources.apl() + position.Generation + StringResources.aN());
            }

            if (!v.IsValid && !hasKnownParent) notes.Add(StringResources.BMb());
            foreach (PullbackLeg o in entryIgnored) notes.Add(StringResources.BMC() + o.Subtitle + StringResources.BMc() + o.Description);
            if (entryOwnedAux != null) notes.Add(StringResources.BMD());

            // A target is expected whenever the position carries a target id or route.
            bool expectsTarget = position.ClientId >= 0L || position.Route.Length > 0;
            if (expectsTarget && entryOwnedTarget == null) notes.Add(StringResources.BMd());
            if (entryOwnedTarget != null)
            {
                int targetQty = 0;
                bool targetMismatch = false;
                // Target Remaining values are summed and must equal absQty. For example, targets
                // with 2 and 1 remaining pass for absQty 3. Each target must also have Count
                // -RetryCount, be active and have a High within tolerance of the primary target.
                foreach (PullbackLeg o2 in entryConfirmedTargets)
                {
                    targetQty += o2.Remaining;
                    if (o2.Count != -position.RetryCount || !o2.IsActive || !PricesMatch(o2.High, entryOwnedTarget.High, tol)) targetMismatch = true;
                }
                if (targetMismatch || targetQty != absQty)
                    notes.Add(StringResources.BME() + targetQty + (entryConfirmedTargets.Count > 1 ? StringResources.aDC() + entryConfirmedTargets.Count + StringResources.aYu() : StringResources.B()) + StringResources.aN());
            }

            if (entryOwnedStop == null)
            {
                // flatOut is set when any owned order, classified or not, has the closing Count
                // -RetryCount.
                var flatOut = false; foreach (PullbackLeg o in orderOwned) { if (o.Count == -position.RetryCount) flatOut = true; }
                if (notes.Count == 0 && !flatOut && declared != null)
                {
                    // RECOVERY_CRITICAL_PROTECTION_MISSING requires all of these: no other notes,
                    // no closing order, a declared entry and a known parent. Attempts is then set
                    // to absQty.
                    if (hasKnownParent)
                    {
                        v.RecordState = ScRecState.RECOVERY_CRITICAL_PROTECTION_MISSING;
                        v.Attempts = absQty;
                        v.Messages.Add(StringResources.BMe() + string.Join(StringResources.BS(), position.Events.ToArray()) + StringResources.BMF());
                        return v;
                    }
                    notes.Add(StringResources.BMf());
                }
                else notes.Add(StringResources.BMG());
            }
            else
            {
                // Each stop's Low must match either the position's Limit or its Trigger. Only when
                // it does is it also compared with the primary stop's Low. Remaining values are
                // summed and must equal absQty.
                int stopQty = 0;
                foreach (PullbackLeg o in entryConfirmedStops)
                {
                    stopQty += o.Remaining;
                    if (o.Count != -position.RetryCount || !o.IsArmed) notes.Add(StringResources.BMg() + (entryConfirmedStops.Count > 1 ? StringResources.BMH() + o.Id + StringResources.aN() : StringResources.B()));
                    if (!PricesMatch(o.Low, position.Limit, tol) && !PricesMatch(o.Low, position.Trigger, tol)) notes.Add(StringResources.BMh() + FormatPrice(o.Low) + StringResources.BMA() + FormatPrice(position.Limit) + StringResources.dL() + FormatPrice(position.Trigger) + StringResources.aN());
                    else if (!PricesMatch(o.Low, entryOwnedStop.Low, tol)) notes.Add(StringResources.BMI() + FormatPrice(entryOwnedStop.Low) + StringResources.dL() + FormatPrice(o.Low) + StringResources.aN());
                }
                if (stopQty != absQty)
                    notes.Add(StringResources.BMi() + stopQty + (entryConfirmedStops.Count > 1 ? StringResources.aDC() + entryConfirmedStops.Count + StringResources.aYu() : StringResources.B()) + StringResources.BMJ() + absQty + StringResources.aN());
            }
            if (v.IsValid) v.Tags.Add(StringResources.BMj() + position.Side + StringResources.BMK());

            // Any single note turns the outcome into a partial or ambiguous result, and every note
            // becomes a message.
            if (notes.Count > 0)
            {
                v.RecordState = ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;
                v.Messages.AddRange(notes);
                return v;
            }
            // An exact match stores absQty in Attempts and builds a summary that includes the stop
            // and target descriptions.
            v.RecordState = ScRecState.OWNED_EXACT_MATCH;
            v.Attempts = absQty;
            if (absQty < position.Generation) v.Tags.Add(StringResources.BMk() + position.Generation + StringResources.Ee() + absQty + StringResources.BML());
            v.Messages.Add(StringResources.BMl() + position.Tag + StringResources.a() + position.Side + StringResources.Bs() + (position.RetryCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.ara() + absQty + StringResources.dF() + FormatPrice(position.EntryPrice) + StringResources.a() + DescribeOrders(StringResources.Ig(), entryConfirmedStops, true) + (entryOwnedTarget != null ? StringResources.a() + DescribeOrders(StringResources.Bby(), entryConfirmedTargets, false) : StringResources.B()));
            return v;
        }

        /// <summary>
        /// One order is shown with its price, Id and Title. Several are shown with the first
        /// order's price, the order count, the total Remaining and an Id/Remaining pair for each.
        /// Stops use Low and targets use High.
        /// </summary>
        private static string DescribeOrders(string label, List<PullbackLeg> confirmed, bool isStop)
        {
            if (confirmed.Count == 0) return StringResources.B();
            if (confirmed.Count == 1) return label + StringResources.Bs() + FormatPrice(isStop ? confirmed[0].Low : confirmed[0].High) + StringResources.BMH() + confirmed[0].Id + StringResources.dL() + confirmed[0].Title + StringResources.aN();
            var idPieces = new List<string>();
            int total = 0;
            foreach (PullbackLeg o in confirmed)
            {
                idPieces.Add(o.Id + StringResources.ara() + o.Remaining);
                total += o.Remaining;
            }
            return label + StringResources.Bs() + FormatPrice(isStop ? confirmed[0].Low : confirmed[0].High) + StringResources.aDC() + confirmed.Count + StringResources.BMM() + total + StringResources.BMm() + string.Join(StringResources.Bt(), idPieces.ToArray()) + StringResources.aN();
        }

        /// <summary>
        /// The direct id and title pair is tried first, then each key as parsed by
        /// TradeOrder.ParseKey; the first successful match returns with its note. title is read
        /// with .Length, so it is expected to be non-null.
        /// </summary>
        private static bool MatchAny(PullbackLeg order, long id, string title, List<string> keys, out string note)
        {
            note = StringResources.B();
            if (id >= 0L || title.Length > 0)
            {
                if (MatchPosition(order, id, title, out note)) return true;
            }
            foreach (string key in keys)
            {
                long keyId;
                string keyTitle;
                TradeOrder.ParseKey(key, out keyId, out keyTitle);
                if (keyId >= 0L || keyTitle.Length > 0)
                {
                    if (MatchPosition(order, keyId, keyTitle, out note)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves ignored orders into confirmed when they share the given Subtitle and
        /// time-in-force, have the same Description and Count as the first confirmed order, and are
        /// armed (stops) or active (targets) with a price within tolerance of that order.
        /// Time-in-force matches when Suffix equals a non-empty TimeInForce. When entries exist, a
        /// blank Suffix against a non-empty TimeInForce also matches.
        /// </summary>
        private static void AdoptSiblings(TradeOrder position, List<PullbackLeg> ignored, List<PullbackLeg> confirmed, string subtitle, bool isStop, double tol, PullbackReport report, bool noEntries)
        {
            if (confirmed.Count == 0 || ignored.Count == 0) return;
            PullbackLeg first = confirmed[0];
            int adopted = 0;
            // Iterates over a copy because the loop removes items from ignored, and changing a
            // List<T> while enumerating it would throw.
            foreach (PullbackLeg o in ignored.ToArray())
            {
                if (o.Subtitle != subtitle) continue;
                bool sameTimeInForce = (o.Suffix == position.TimeInForce && position.TimeInForce.Length > 0)
                    || (!noEntries && o.Suffix.Length == 0 && position.TimeInForce.Length > 0);
                if (!sameTimeInForce) continue;
                if (o.Description != first.Description || o.Count != first.Count) continue;
                bool priceOk = isStop
                    ? o.IsArmed && PricesMatch(o.Low, first.Low, tol)
                    : o.IsActive && PricesMatch(o.High, first.High, tol);
                if (!priceOk) continue;
                ignored.Remove(o);
                confirmed.Add(o);
                adopted++;
            }
            if (adopted > 0)
                report.Tags.Add(adopted + StringResources.Bs() + (isStop ? StringResources.BMn() : StringResources.BMN()) + StringResources.BMO());
        }
    }
}
