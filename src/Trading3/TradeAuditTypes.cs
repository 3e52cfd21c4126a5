/*
 * Trade records are handed to TradeTracker.AddTrade and then advanced once per bar by Update,
 * which builds up excursions, fixed-bar moves, the zone outcome, zone touch flags, a signal label
 * and a close time on each record. A record leaves the pending list in one of two ways. Update
 * removes it when it reaches MaxBars bars, marks it closed and appends it to the caller's list.
 * Flush drains whatever is still pending into a given list. Each record can then be written as one
 * CSV line by ToCsv, while Signal, Rule and Threshold only hold data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// Registro de outcome do trade sinalizado — uma linha de CSV.
    /// </summary>
    public sealed class TradeRecord
    {
        /// <summary>
        /// Update only advances a record on bars whose time is strictly later than OpenTime, so the
        /// opening bar itself is never counted.
        /// </summary>
        public DateTime OpenTime;
        public string Symbol = Resources.StringResources.B(), Description = Resources.StringResources.B();
        public int Direction;
        public double EntryPrice;
        public string Sector = Resources.StringResources.B(), Industry = Resources.StringResources.B(), Country = Resources.StringResources.B(), Currency = Resources.StringResources.B(), Broker = Resources.StringResources.B(), Account = Resources.StringResources.B(), Source = Resources.StringResources.B(), Reference = Resources.StringResources.B();
        /// <summary>
        /// Outcome starts at the If() resource value, and Update only resolves the zone outcome
        /// while it still equals that value, so it is set at most once.
        /// </summary>
        public string Outcome = Resources.StringResources.If();
        public int BarsElapsed;
        /// <summary>
        /// MaxAdverse and MaxFavorable start at zero and only grow through Math.Max, so a negative
        /// excursion leaves them unchanged; the Move fields stay NaN, written as a blank cell,
        /// until the record has lived 5, 15 or 30 bars.
        /// </summary>
        public double MaxAdverse, MaxFavorable, Move5Bars = double.NaN, Move15Bars = double.NaN, Move30Bars = double.NaN;
        public static string Header() => Resources.StringResources.Ie();

        public bool IsSignalled;
        /// <summary>
        /// Stays -1 until Update stores the BarsElapsed count at which the zone outcome resolved.
        /// </summary>
        public int OutcomeBar = -1;
        public string Label = Resources.StringResources.B();
        public bool IsHistorical;
        public ProjectionData Zone;
        /// <summary>
        /// Multiplier and Quantity scale the stop and target columns in ToCsv; with the defaults, a
        /// StopPrice of 2.5 is written as 2.5 × 20 × 1 = 50.
        /// </summary>
        public double Multiplier = 20;
        public int Quantity = 1;
        public int LabelBar = -1;
        /// <summary>
        /// DateTime.MinValue means no close yet, and ToCsv then leaves both the close time and the
        /// duration cells blank.
        /// </summary>
        public DateTime CloseTime = DateTime.MinValue;
        public string Comment = Resources.StringResources.B(), Note = Resources.StringResources.B(), Headline = Resources.StringResources.B(), Footnote = Resources.StringResources.B();
        public double Score = double.NaN;
        public string Remark = Resources.StringResources.B(), Annotation = Resources.StringResources.B();
        public bool IsClosed;

        /// <summary>
        /// Joins a fixed-order array with the Bp() separator. Zone columns are blank when Zone is
        /// null. Trail, stop and target also need the zone to be locked, and risk and target
        /// additionally need a non-NaN ClosePrice.
        /// </summary>
        public string ToCsv()
        {
            var tt = CultureInfo.InvariantCulture;
            var bb = Zone;
            var ds = bb == null ? Resources.StringResources.B() : bb.Projection.ToString().ToLowerInvariant();
            // Duration in minutes between open and close, formatted with the BR() format; for
            // example, an open at 10:00 and a close at 10:45 give 45.
            var pp = CloseTime == DateTime.MinValue ? Resources.StringResources.B() : (CloseTime - OpenTime).TotalMinutes.ToString(Resources.StringResources.BR(), tt);

            return string.Join(Resources.StringResources.Bp(), new[]
            {
                OpenTime.ToString(Resources.StringResources.BQ(), tt), Escape(Symbol), Escape(Sector), Escape(Description), Direction.ToString(tt), IsSignalled ? Resources.StringResources.Br() : Resources.StringResources.BR(), FormatNumber(EntryPrice),
                Escape(Industry), Escape(Country), Escape(Currency), Escape(Broker), Escape(Account), Escape(Source), Escape(Reference), ds,
                bb == null ? Resources.StringResources.B() : FormatNumber(bb.OpenPrice), bb == null ? Resources.StringResources.B() : FormatNumber(bb.HighPrice), bb == null ? Resources.StringResources.B() : FormatNumber(bb.LowPrice),
                bb == null ? Resources.StringResources.B() : FormatNumber(bb.ClosePrice), bb == null ? Resources.StringResources.B() : FormatNumber(bb.EntryPrice), bb == null || !bb.IsLocked ? Resources.StringResources.B() : FormatNumber(bb.TrailPrice),
                bb == null || !bb.IsLocked || double.IsNaN(bb.ClosePrice) ? Resources.StringResources.B() : FormatNumber(bb.RiskAmount), bb == null || !bb.IsLocked ? Resources.StringResources.B() : FormatNumber(bb.StopPrice * Multiplier * Quantity),
                bb == null || !bb.IsLocked || double.IsNaN(bb.ClosePrice) ? Resources.StringResources.B() : FormatNumber(bb.TargetPrice * Multiplier * Quantity), Outcome, OutcomeBar.ToString(tt),
                TouchedZoneEdge ? Resources.StringResources.Br() : Resources.StringResources.BR(), TouchedZoneMid ? Resources.StringResources.Br() : Resources.StringResources.BR(), CrossedZoneStart ? Resources.StringResources.Br() : Resources.StringResources.BR(),
                FormatNumber(MaxAdverse), FormatNumber(MaxFavorable), FormatNumber(Move5Bars), FormatNumber(Move15Bars), FormatNumber(Move30Bars), Label, LabelBar.ToString(tt), Escape(Comment), CloseTime == DateTime.MinValue ? Resources.StringResources.B() : CloseTime.ToString(Resources.StringResources.IF(), tt), pp, Escape(Note), Escape(Headline), Escape(Footnote), double.IsNaN(Score) ? Resources.StringResources.B() : Score.ToString(Resources.StringResources.BR(), tt),
                IsHistorical ? Resources.StringResources.Br() : Resources.StringResources.BR(), Escape(Remark), Escape(Annotation)
            });
        }

        /// <summary>
        /// Update sets these flags only on locked zones and never clears them; once
        /// CrossedZoneStart is set, neither touch flag can be set on that bar or on any later one.
        /// </summary>
        public bool TouchedZoneEdge;
        public bool TouchedZoneMid;
        public bool CrossedZoneStart;

        /// <summary>
        /// NaN becomes a blank cell rather than the text NaN.
        /// </summary>
        private static string FormatNumber(double aa) => double.IsNaN(aa) ? Resources.StringResources.B() : aa.ToString(Resources.StringResources.Bq(), CultureInfo.InvariantCulture);
        /// <summary>
        /// Null becomes B(), and occurrences of the Bp() separator and of BL() are replaced before
        /// the values are joined.
        /// </summary>
        private static string Escape(string aa) => (aa ?? Resources.StringResources.B()).Replace(Resources.StringResources.Bp(), Resources.StringResources.BS()).Replace(Resources.StringResources.BL(), Resources.StringResources.Bs());
    }

    /// <summary>
    /// Callers feed bars in time order, one Update call per bar, because each call after OpenTime
    /// increments BarsElapsed.
    /// </summary>
    public sealed class TradeTracker
    {
        /// <summary>
        /// Number of bars a record is tracked before Update closes it; with 60, the 60th bar after
        /// the open closes it.
        /// </summary>
        public int MaxBars = 60;

        // Aglomerar todos os lançamentos para processar os seus candles.
        private readonly List<TradeRecord> pending = new List<TradeRecord>();

        /// <summary>
        /// There is no null or duplicate check, so a record added twice is advanced twice per bar.
        /// </summary>
        public void AddTrade(TradeRecord trade)
        {
            pending.Add(trade);
        }

        /// <summary>
        /// Walks pending from the end so that RemoveAt(i) does not shift entries not yet visited;
        /// closed receives each record that reaches MaxBars on this bar.
        /// </summary>
        public void Update(global::Licensing.SlopeWindow bar, DateTime time, MpExec execution, int signalDirection, int positionDirection, List<TradeRecord> closed)
        {
            // Checar se os abertos ainda deveriam ser fechados
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                TradeRecord outcome = pending[i];
                if (time > outcome.OpenTime)
                {
                    outcome.BarsElapsed++;
                    int direction = outcome.Direction;
                    // For a long at 100 with Secondary 103 and Tertiary 98, favorable is 3 and
                    // adverse is 2; a short swaps the roles of Secondary and Tertiary.
                    double favorable = direction >= 0 ? bar.Secondary - outcome.EntryPrice : outcome.EntryPrice - bar.Tertiary;
                    double adverse = direction >= 0 ? outcome.EntryPrice - bar.Tertiary : bar.Secondary - outcome.EntryPrice;
                    // A direction of zero still counts bars and fixed-bar moves, but never updates
                    // the excursion peaks.
                    if (direction != 0)
                    { outcome.MaxAdverse = Math.Max(outcome.MaxAdverse, adverse); outcome.MaxFavorable = Math.Max(outcome.MaxFavorable, favorable); }

                    // Signed move of Quaternary from entry in the trade's direction; for example,
                    // a short at 100 with Quaternary 97 gives (97 - 100) × -1 = 3.
                    double rr = direction == 0 ? bar.Quaternary - outcome.EntryPrice : (bar.Quaternary - outcome.EntryPrice) * direction;
                    if (outcome.BarsElapsed == 5) outcome.Move5Bars = rr;
                    if (outcome.BarsElapsed == 15) outcome.Move15Bars = rr;
                    if (outcome.BarsElapsed == 30) outcome.Move30Bars = rr;

                    ProjectionData kz = outcome.Zone;
                    if (kz != null && kz.IsLocked && outcome.Outcome == Resources.StringResources.If())
                    {
                        // Any direction not above zero takes the short comparisons; when both
                        // checks hit on the same bar, IG() is recorded instead of either single
                        // result.
                        bool stop = direction > 0 ? bar.Tertiary <= kz.HighPrice : bar.Secondary >= kz.HighPrice;
                        bool target = direction > 0 ? bar.Secondary >= kz.LowPrice : bar.Tertiary <= kz.LowPrice;
                        if (stop && target)
                        { outcome.Outcome = Resources.StringResources.IG(); outcome.OutcomeBar = outcome.BarsElapsed; }
                        else if (stop) { outcome.Outcome = Resources.StringResources.Ig(); outcome.OutcomeBar = outcome.BarsElapsed; }
                        else if (target) { outcome.Outcome = Resources.StringResources.IH(); outcome.OutcomeBar = outcome.BarsElapsed; }
                    }
                    if (kz != null && kz.IsLocked)
                    {
                        if (direction > 0 ? bar.Tertiary <= kz.HighPrice : bar.Secondary >= kz.HighPrice) outcome.CrossedZoneStart = true;
                        if (!outcome.CrossedZoneStart && (direction > 0 ? bar.Secondary >= kz.LowPrice : bar.Tertiary <= kz.LowPrice)) outcome.TouchedZoneEdge = true;
                        // The mid touch is skipped while the zone's ClosePrice is NaN.
                        if (!outcome.CrossedZoneStart && !double.IsNaN(kz.ClosePrice) && (direction > 0 ? bar.Secondary >= kz.ClosePrice : bar.Tertiary <= kz.ClosePrice)) outcome.TouchedZoneMid = true;
                    }

                    // The label is given once, on the first bar where a confirmed execution agrees
                    // with the trade direction (Ed()) or opposes it (Ih()); other execution states
                    // leave it unset.
                    if (outcome.IsSignalled && outcome.Label.Length == 0)
                    {
                        if ((execution == MpExec.LongConfirmado || execution == MpExec.ShortConfirmado) && signalDirection == direction) { outcome.Label = Resources.StringResources.Ed(); outcome.LabelBar = outcome.BarsElapsed; }
                        else if (signalDirection == -direction && (execution == MpExec.LongConfirmado || execution == MpExec.ShortConfirmado)) { outcome.Label = Resources.StringResources.Ih(); outcome.LabelBar = outcome.BarsElapsed; }
                    }

                    // Only the first bar with a matching non-zero position sets CloseTime.
                    if (positionDirection != 0 && positionDirection == direction && outcome.CloseTime == DateTime.MinValue) outcome.CloseTime = time;
                    // Signalled records still unlabeled at the limit receive eW().
                    if (outcome.BarsElapsed >= MaxBars) { if (outcome.IsSignalled && outcome.Label.Length == 0) outcome.Label = Resources.StringResources.eW(); outcome.IsClosed = true; closed.Add(outcome); pending.RemoveAt(i); }
                }
            }
        }

        /// <summary>
        /// Moves every pending record into aa and gives unlabeled signalled ones II(); unlike
        /// Update, it does not set IsClosed.
        /// </summary>
        public void Flush(List<TradeRecord> aa)
        {
            foreach (TradeRecord outcome in pending)
            {
                if (outcome.IsSignalled && outcome.Label.Length == 0) outcome.Label = Resources.StringResources.II();
                aa.Add(outcome);
            }
            pending.Clear();
        }
    }

    public sealed class Signal
    {
        public int StartIndex;

        public string Code = Resources.StringResources.B(), Tag = Resources.StringResources.B(), Message = Resources.StringResources.B(), Hint = Resources.StringResources.B();
        public int EndIndex;
    }

    public sealed class Rule
    {
        public int EntryMode;

        public bool Enter
        {
            // Any non-zero EntryMode, including a negative one, counts as entering.
            get { return EntryMode != 0; }
        }

        public string Title = Resources.StringResources.Ht(), Pattern = Resources.StringResources.B(), Details = Resources.StringResources.B();
        public readonly List<string> Conditions = new List<string>(), Exclusions = new List<string>();
    }

    /// <summary>
    /// Plain settings holder; nothing here checks its values, so MinBars greater than MaxBars is
    /// not rejected.
    /// </summary>
    public sealed class Threshold
    {
        public string Name = Resources.StringResources.B(), Alias = Resources.StringResources.B(), Notes = Resources.StringResources.B();
        public int MinBars, MaxBars; public double MinMove; public bool UseTrailing; public int Priority;
    }
}
