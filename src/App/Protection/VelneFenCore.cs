/*
 * Builds higher-timeframe bars from one-minute DaySnapshot bars, keeps a smoothed average true
 * range, and tracks swing highs and lows together with close-based structure breaks. It also
 * declares the records for fair value gaps, order blocks, linked levels and feature vectors, each
 * with state, confluence flags and display text. BarAggregator emits closed bars of the same
 * DaySnapshot type that StructureTracker.ProcessBar consumes. AverageTrueRange and
 * StructureTracker both keep state across calls, so they expect bars in time order. A FairValueGap
 * can point to an OrderBlock through LinkedZone and to LevelLink entries through References.
 */
using System;
using System.Collections.Generic;
using VelneFenLib;
using Resources;

namespace App.Protection
{
    /// <summary>
    /// Agrega barras de 1 minuto em barras maiores (M5, M15, M30, H1).
    /// </summary>
    public sealed class BarAggregator
    {
        /// <summary>
        /// Bucket size in minutes, at least 1. It is also stamped into Version on every bar this
        /// aggregator builds.
        /// </summary>
        public readonly int Period;
        /// <summary>
        /// The partial bar. Forming exposes this live object, so it keeps changing until it closes.
        /// </summary>
        private DaySnapshot forming;
        /// <summary>
        /// Bucket-end key of the forming bar. Each incoming bar's key is compared with it to detect
        /// a bucket change.
        /// </summary>
        private DateTime formingWhistleTime = DateTime.MinValue;

        public BarAggregator(int tfMinutes)
        {
            // Zero or negative input becomes 1, so FloorToBucket never divides by zero when called
            // from Aggregate.
            Period = Math.Max(1, tfMinutes);
        }

        /// <summary>Fim do bucket de TF ao qual a barra pertence.</summary>
        public static DateTime FloorToBucket(DateTime t, int tfMinutes)
        {
            // Seconds and smaller parts of t are ignored; only hour and minute count.
            int dayMinutes = t.Hour * 60 + t.Minute;
            // Despite the name, this rounds up to the next multiple. For tf 5, 10:07 gives 607,
            // then (607+4)/5*5 = 610, which is 10:10, while 10:05 stays 10:05.
            int bucketEnd  = ((dayMinutes + tfMinutes - 1) / tfMinutes) * tfMinutes;
            // The bucket can roll over to the next midnight. For example, 23:58 with tf 5 gives
            // 1440 minutes.
            return t.Date.AddMinutes(bucketEnd);
        }

        /// <summary>
        /// Alimenta com uma barra de 1 minuto. Devolve a lista de barras que FECHARAM
        /// (0 a 2 por chamada).
        /// </summary>
        public List<DaySnapshot> Aggregate(DaySnapshot m1)
        {
            var closed   = new List<DaySnapshot>();
            DateTime key = FloorToBucket(m1.StartTime, Period);

            // The new minute belongs to a different bucket, for example after a missing minute.
            // The unfinished bar is emitted first and a new one is opened below.
            if (forming != null && key != formingWhistleTime)
            {
                closed.Add(forming);
                forming = null;
            }
            if (forming == null)
            {
                forming = new DaySnapshot();
                forming.Version = Period;
                // StartTime holds the bucket end, not the first minute's start time.
                forming.StartTime = key;
                forming.ReviewTime = m1.ReviewTime;
                forming.EndTime = m1.EndTime;
                forming.OpenPrice = m1.OpenPrice;
                forming.HighPrice = m1.HighPrice;
                forming.LowPrice = m1.LowPrice;
                forming.ClosePrice = m1.ClosePrice;
                // PivotPrice starts at the first minute's value and is summed across the minutes
                // of the bucket.
                forming.PivotPrice = m1.PivotPrice;
                formingWhistleTime = key;
            }
            else
            {
                // High and low keep the extremes. Close and EndTime follow the latest minute, and
                // OpenPrice stays from the first minute.
                forming.HighPrice   = Math.Max(forming.HighPrice, m1.HighPrice);
                forming.LowPrice    = Math.Min(forming.LowPrice, m1.LowPrice);
                forming.ClosePrice  = m1.ClosePrice;
                forming.PivotPrice += m1.PivotPrice;
                forming.EndTime     = m1.EndTime;
            }

            // a barra alcançou o fim do bucket → fecha na hora
            if (m1.StartTime >= formingWhistleTime)
            {
                // With tf 5, the 10:01 bar opens key 10:05, and 10:02 to 10:04 extend it. The
                // 10:05 bar starts at the key, so it closes here. Two bars close in one call when
                // the bucket changes and the new minute also sits on its own bucket end, such as a
                // 10:10 bar arriving while the 10:05 bucket is still open.
                closed.Add(forming);
                forming = null;
            }
            return closed;
        }

        /// <summary>Barra em formação (parcial); null se não há.</summary>
        public DaySnapshot Forming { get { return forming; } }
    }

    /// <summary>ATR continuo (media do True Range).</summary>
    public sealed class AverageTrueRange
    {
        /// <summary>
        /// Public and mutable. The first Period updates use a simple mean, and later ones use
        /// recursive smoothing.
        /// </summary>
        public int Period = 14;
        private double sum;
        private int count;
        /// <summary>
        /// NaN until the first Update.
        /// </summary>
        private double value = double.NaN;
        /// <summary>
        /// A NaN value marks the first bar, which has no previous close.
        /// </summary>
        private double prevClose = double.NaN;

        public double Value { get { return value; } }

        public void Update(double high, double low, double close)
        {
            // The first bar's true range is just high minus low. After that, gaps count: with a
            // previous close of 10 and a bar of 12/11, the result is max(1, 2, 1) = 2.
            double tr = double.IsNaN(prevClose)
                ? (high - low)
                : Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
            prevClose = close;
            count++;
            if (count <= Period)
            {
                sum += tr;
                value = sum / count;
            }
            else
            {
                // Wilder-style smoothing. With Period 14, value 2.0 and tr 3.0, the new value is
                // (26+3)/14 ≈ 2.071.
                value = (value * (Period - 1) + tr) / Period;
            }
        }
    }

    /// <summary>
    /// A confirmed five-bar pivot. Time is the central bar's start and Anchor is its end.
    /// IsConsumed is set by a close beyond Price, and IsMitigated by a wick beyond it; the two
    /// flags are set independently.
    /// </summary>
    public sealed class SwingPoint
    {
        public int Direction;              // >0 topo, <0 fundo
        public double Price;
        public DateTime Time;
        public DateTime Anchor;
        public bool IsMitigated;
        public bool IsConsumed;
    }

    /// <summary>
    /// Takes bars one at a time. It reports structure breaks of the latest active swings, marks
    /// wick mitigation, then detects new pivots from a sliding window of five bars.
    /// </summary>
    public sealed class StructureTracker
    {
        // janela das ultimas 5 barras para detectar pivots
        private readonly List<DaySnapshot> recentBars = new List<DaySnapshot>();

        /// <summary>
        /// Ordered oldest to newest and capped at 40 entries, with the oldest removed first.
        /// </summary>
        public readonly List<SwingPoint> swingPoints = new List<SwingPoint>();

        // tendencia: 0 indefinida, >0 alta, <0 baixa
        public int trend;
        /// <summary>
        /// 1 means an upward break and -1 a downward break on the last processed bar, with 0 for
        /// none. It is reset on every ProcessBar call, unlike lastBreakLabel and lastBreakPrice,
        /// which persist until the next break.
        /// </summary>
        public int structureEvent;
        public string lastBreakLabel = StringResources.B();
        public double lastBreakPrice = double.NaN;
        public string currentLabel = StringResources.B();
        public double currentPrice = double.NaN;

        public SwingPoint LastHighBefore(DateTime time)
        {
            // Scans newest to oldest. The strict less-than excludes a swing whose Time equals the
            // argument. Returns null if no swing qualifies.
            for (int i = swingPoints.Count - 1; i >= 0; i--)
                if (swingPoints[i].Direction > 0 && swingPoints[i].Time < time)
                    return swingPoints[i];
            return null;
        }

        public SwingPoint LastLowBefore(DateTime time)
        {
            for (int i = swingPoints.Count - 1; i >= 0; i--)
                if (swingPoints[i].Direction < 0 && swingPoints[i].Time < time)
                    return swingPoints[i];
            return null;
        }

        /// <summary>Ultimo swing da direcao pedida, se ainda nao foi rompido.</summary>
        public SwingPoint FindActiveSwing(int direction)
        {
            // Only the newest swing of exactly this direction is checked. If that swing is
            // consumed, the result is null even when an older unconsumed one exists.
            for (int i = swingPoints.Count - 1; i >= 0; i--)
            {
                if (swingPoints[i].Direction == direction)
                    return swingPoints[i].IsConsumed ? null : swingPoints[i];
            }
            return null;
        }

        public void ProcessBar(DaySnapshot bar)
        {
            // Clears the per-bar outputs so they describe only this bar.
            structureEvent = 0;
            currentLabel = StringResources.B();
            currentPrice = double.NaN;

            // Swings are fetched before this bar joins the window, so a pivot confirmed by this
            // bar is first tested on the next call.
            SwingPoint sHigh = FindActiveSwing(1);
            SwingPoint sLow  = FindActiveSwing(-1);

            // rompimento por fechamento; contra a tendencia => mudanca de carater
            if (sHigh != null && bar.ClosePrice > sHigh.Price)
            {
                // The close must be strictly beyond the swing price. Highs are checked first, so
                // at most one break is recorded per bar.
                sHigh.IsConsumed = true;
                structureEvent = 1;
                // Qy marks a break against the current trend, the same label
                // FairValueGap.StructText shows for IsChoch. A trend of 0 or the same direction
                // gets sd.
                currentLabel = trend < 0 ? StringResources.Qy() : StringResources.sd();
                currentPrice = sHigh.Price;
                trend = 1;
                lastBreakLabel = currentLabel;
                lastBreakPrice = sHigh.Price;
            }
            else if (sLow != null && bar.ClosePrice < sLow.Price)
            {
                sLow.IsConsumed = true;
                structureEvent = -1;
                currentLabel = trend > 0 ? StringResources.Qy() : StringResources.sd();
                currentPrice = sLow.Price;
                trend = -1;
                lastBreakLabel = currentLabel;
                lastBreakPrice = sLow.Price;
            }

            // mitigacao por pavio
            foreach (SwingPoint sp in swingPoints)
            {
                // Mitigation is one-way and also applies to consumed swings. A top needs the high
                // strictly above its price, and a bottom needs the low strictly below.
                if (sp.IsMitigated) continue;
                if (sp.Direction > 0 ? bar.HighPrice > sp.Price : bar.LowPrice < sp.Price)
                    sp.IsMitigated = true;
            }

            recentBars.Add(bar);
            // Keeps only the last five bars.
            if (recentBars.Count > 5) recentBars.RemoveAt(0);

            if (recentBars.Count == 5)
            {
                // The middle bar is judged against two bars on each side, so a pivot is confirmed
                // two bars after it formed.
                DaySnapshot central = recentBars[2];

                // The test is strict on the left and inclusive on the right. With equal highs at
                // positions 2 and 3, the earlier bar is recorded, and the later one fails when it
                // becomes central, so a flat top yields one swing.
                if (central.HighPrice > recentBars[0].HighPrice && central.HighPrice > recentBars[1].HighPrice
                    && central.HighPrice >= recentBars[3].HighPrice && central.HighPrice >= recentBars[4].HighPrice)
                {
                    var sw = new SwingPoint();
                    sw.Direction = 1;
                    sw.Price = central.HighPrice;
                    sw.Time = central.StartTime;
                    sw.Anchor = central.EndTime;
                    swingPoints.Add(sw);
                }

                // An outside bar can qualify as both a top and a bottom. In that case the top is
                // added first.
                if (central.LowPrice < recentBars[0].LowPrice && central.LowPrice < recentBars[1].LowPrice
                    && central.LowPrice <= recentBars[3].LowPrice && central.LowPrice <= recentBars[4].LowPrice)
                {
                    var sw = new SwingPoint();
                    sw.Direction = -1;
                    sw.Price = central.LowPrice;
                    sw.Time = central.StartTime;
                    sw.Anchor = central.EndTime;
                    swingPoints.Add(sw);
                }

                // The cap is only checked here because swings are only added inside this block.
                while (swingPoints.Count > 40)
                    swingPoints.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// A priced level with a time span and a label. FairValueGap.HasReference matches entries by
    /// Label.
    /// </summary>
    public sealed class LevelLink
    {
        public DateTime Since;
        public DateTime Until;
        public double Price;
        public string Label = StringResources.B();
    }

    public sealed class FairValueGap
    {
        public int StartIndex;
        public int BarIndex;
        public int Direction;
        public double Top;
        public double Bottom;
        public double Gap;
        public double Pivot;
        public bool IsMitigated;
        public DateTime CreatedAt;
        public DateTime TouchedAt;
        public DateTime ClosedAt;
        public MpFvgState State;
        public double Strength;
        public int TouchCount;
        public bool IsValid;
        public int Age;
        public bool IsFilled;
        public bool IsPinned;
        public bool IsExpired;
        public bool IsChoch;
        public bool IsBos;
        public bool IsLocked;
        public bool HasBias;
        public bool HasSweep;
        public bool HasKillZone;
        public bool HasVolumeSpike;
        public bool HasReferenceLevel;
        /// <summary>
        /// Stays null unless assigned.
        /// </summary>
        public OrderBlock LinkedZone;
        public bool IsStale;

        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;
        public DateTime LastTouch = DateTime.MinValue;
        public DateTime ActivationTime = DateTime.MinValue;
        public double MaxPenetration = double.NaN;
        public double MinPenetration = double.NaN;
        public double FillRatio = double.NaN;
        public readonly List<LevelLink> References = new List<LevelLink>();
        public string Suffix = StringResources.B();
        public double Score = double.NaN;

        public double Mid { get { return (Top + Bottom) / 2d; } }

        public bool Alive
        {
            get
            {
                // The default state, Touch1 and Mitigado count as alive; any other state does not.
                return State == default(MpFvgState) || State == MpFvgState.Touch1 || State == MpFvgState.Mitigado;
            }
        }

        public bool Extending
        {
            // A subset of Alive: a Mitigado gap is still alive but no longer extends.
            get { return State == default(MpFvgState) || State == MpFvgState.Touch1; }
        }

        public string StateName { get { return FvgDetector.DescribeZoneState(State); } }

        public string DirName
        {
            // A Direction of 0 gets the same label as a negative one.
            get { return Direction <= 0 ? StringResources.CB() : StringResources.Cb(); }
        }

        public string StructText
        {
            get
            {
                // IsChoch takes priority when both flags are set.
                if (IsChoch) return StringResources.Qy();
                if (IsBos) return StringResources.sd();
                return StringResources.B();
            }
        }

        public int Confluences
        {
            get
            {
                // Counts the five flags, so the result ranges from 0 to 5.
                return (HasBias ? 1 : 0) + (HasSweep ? 1 : 0) + (HasKillZone ? 1 : 0)
                     + (HasVolumeSpike ? 1 : 0) + (HasReferenceLevel ? 1 : 0);
            }
        }

        public string DescribeConfluences()
        {
            var parts = new List<string>();
            if (HasBias) parts.Add(StringResources.cW());
            if (HasSweep) parts.Add(StringResources.hv());
            if (HasKillZone) parts.Add(StringResources.Ml());
            if (HasVolumeSpike) parts.Add(StringResources.DU());
            // Only the reference-level entry carries Suffix. Entries keep a fixed order, and with
            // no flags set the join yields an empty string.
            if (HasReferenceLevel) parts.Add(StringResources.sE() + Suffix);
            return string.Join(StringResources.a(), parts.ToArray());
        }

        public bool HasReference(string label)
        {
            // Uses ordinal, case-sensitive string equality and stops at the first match.
            foreach (LevelLink link in References)
                if (link.Label == label) return true;
            return false;
        }
    }

    public sealed class OrderBlock
    {
        public int StartIndex;
        public int Sequence;
        public int Direction;
        public double Top;
        public double Bottom;
        public double Strength;
        public DateTime CreatedAt;
        public DateTime TouchedAt;
        public DateTime InvalidatedAt;
        public bool IsFresh;
        public bool IsDisplaced;
        public int TouchCount;
        public double Volume;
        public MpZoneState State;
        public int Rank;
        public bool IsInverted;
        public double Width;
        public int Age;
        public bool HasOrderFlow;
        public bool HasSweep;
        public bool HasKillZone;
        public bool HasVolumeSpike;
        public int Priority;

        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;
        public string Label = StringResources.B();
        public DateTime LastTouch = DateTime.MinValue;
        public DateTime ActivationTime = DateTime.MinValue;
        public char Grade = ' ';

        public double Mid { get { return (Top + Bottom) / 2d; } }

        /// <summary>
        /// Every state except Invalidada counts as alive.
        /// </summary>
        public bool Alive { get { return State != MpZoneState.Invalidada; } }

        public int Confluences
        {
            get
            {
                // Counts four flags, so the result ranges from 0 to 4.
                return (HasOrderFlow ? 1 : 0) + (HasSweep ? 1 : 0) + (HasKillZone ? 1 : 0) + (HasVolumeSpike ? 1 : 0);
            }
        }

        public string StateName
        {
            get
            {
                // Any state other than the three named ones falls through to cj, including
                // Invalidada.
                if (State == default(MpZoneState)) return StringResources.sf();
                if (State == MpZoneState.Tocada) return StringResources.sF();
                if (State == MpZoneState.Mitigada) return StringResources.se();
                return StringResources.cj();
            }
        }

        public string DescribeFactors()
        {
            var parts = new List<string>();
            // Order flow uses the same entry text as FairValueGap's bias flag. The volume spike
            // uses sG rather than DU.
            if (HasOrderFlow) parts.Add(StringResources.cW());
            if (HasSweep) parts.Add(StringResources.hv());
            if (HasKillZone) parts.Add(StringResources.Ml());
            if (HasVolumeSpike) parts.Add(StringResources.sG());
            return string.Join(StringResources.a(), parts.ToArray());
        }
    }

    /// <summary>
    /// NaN marks an unset value. Scores is a list, so duplicate keys are kept in insertion order.
    /// </summary>
    public sealed class FeatureVector
    {
        public double PriceHigh = double.NaN;
        public double PriceLow = double.NaN;
        public double Atr = double.NaN;
        public double Vwap = double.NaN;
        public double Spread = double.NaN;
        public readonly List<KeyValuePair<int, double>> Scores = new List<KeyValuePair<int, double>>();
        public readonly List<string> Notes = new List<string>();
    }
}
