using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;
using VelneFenLib.MCEPro;

namespace Trading
{
    /// <summary>
    /// The analysis' ENTER LONG / ENTER SHORT decision as a proposal source for the order panel's
    /// arbiter: a market entry at the decision price with the decision's technical stop and
    /// target, offered until it expires. Only armed proposals are offered.
    /// </summary>
    public sealed class EntryEngine : IBarFeed
    {
        public int ExpiryMinutes = 5;
        /// <summary>Why the last decision gave no proposal; null after one was made.</summary>
        public string BlockReason;
        /// <summary>The last lifecycle status the arbiter reported for a proposal.</summary>
        public string LastNote = StringResources.B();

        private readonly List<OrderRecord> offered = new List<OrderRecord>();
        private readonly HashSet<string> subscribed = new HashSet<string>(StringComparer.Ordinal);
        private DateTime lastBar = DateTime.MinValue;

        public string SourceId { get { return StringResources.NZ(); } }

        /// <summary>
        /// Turns a decision into a proposal. A decision that is not a confirmed long or short, or
        /// has no stop on the losing side of the price, is refused (null, with BlockReason set).
        /// An unarmed proposal is returned but never offered.
        /// </summary>
        public OrderRecord CreateOrder(DateTime time, Trading3.ExecutionInfo decision, double price, bool arm)
        {
            int dir = decision == null ? 0 : decision.Mode == MpExec.LongConfirmado ? 1 : decision.Mode == MpExec.ShortConfirmado ? -1 : 0;
            if (dir == 0 || !decision.IsSent) { BlockReason = decision == null ? StringResources.B() : decision.Mode.ToString(); return null; }
            Trading3.ProjectionData p = decision.Projection;
            double stop = p != null ? p.HighPrice : double.NaN;
            if (double.IsNaN(price) || double.IsNaN(stop) || stop == 0 || (stop - price) * dir >= 0) { BlockReason = decision.Mode.ToString(); return null; }
            var rec = new OrderRecord
            {
                Kind = MpOppKind.Entry,
                Revision = dir,
                Tag = null,
                BidPrice = price,
                AskPrice = stop,
                LastPrice = p.LowPrice,
                Description = decision.Account + " " + time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Timestamp = time,
                ExpiresAt = time.AddMinutes(Math.Max(1, ExpiryMinutes))
            };
            BlockReason = null;
            if (arm) { offered.RemoveAll(o => o.Revision != dir); offered.Add(rec); }
            return rec;
        }

        /// <summary>Bars only move the clock: proposals whose time has passed are dropped.</summary>
        public void AddBar(DateTime time, double open, double high, double low, double close, double volume)
        {
            lastBar = time;
            offered.RemoveAll(o => o.ExpiresAt <= time);
        }

        public List<OrderRecord> GetBarsSince(DateTime since)
        {
            return offered.FindAll(o => o.ExpiresAt > since);
        }

        public bool HasBarAt(OrderRecord record, DateTime time)
        {
            return record != null && offered.Contains(record) && record.ExpiresAt > time;
        }

        /// <summary>The arbiter reports a proposal's outcome; a reported proposal is not offered again.</summary>
        public void WriteEntry(OrderRecord record, string first, string second, string third)
        {
            LastNote = first ?? StringResources.B();
            offered.Remove(record);
        }

        public string GetSourceLabel() { return LastNote; }

        public void Subscribe(string key) { if (!string.IsNullOrEmpty(key)) subscribed.Add(key); }

        /// <summary>The trade mode's label with the number of proposal sources.</summary>
        public static string GetModeLabel(MpTradeMode mode, List<IBarFeed> entries)
        {
            string label = mode == MpTradeMode.Assisted ? StringResources.Byv() : mode == MpTradeMode.Auto ? StringResources.TL() : StringResources.Zw();
            return label + StringResources.a() + (entries != null ? entries.Count : 0).ToString(CultureInfo.InvariantCulture);
        }
    }
}
