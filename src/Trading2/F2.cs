/*
 * Turns one-minute bars and trade ticks into a per-minute signal record. SessionLevels tracks
 * volume-weighted averages and ranges for regular hours (9:30–16:00) and for an 18:00-anchored
 * session, plus a five-minute opening range, and feeds five-minute buckets into its own
 * SwingTracker so trend can be judged from the last two swing highs and lows. CvdAccumulator sorts
 * ticks into per-minute buy, sell and neutral volume buckets and consumes each bucket when its
 * minute's bar is processed; it keeps cumulative delta, a five-bar delta ratio and one-minute
 * swings tagged with that delta. SignalEngine runs the accumulator bar by bar and detects
 * price/delta divergence between consecutive pivots, and BuildRecord combines structure, VWAP side
 * and delta into a SignalRecord that renders itself as a CSV row or as text. Every bar timestamp
 * is treated as the bar's end: one minute is subtracted to get its start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib.Auto;

namespace Trading2
{
    /// <summary>
    /// Pivotes de cinco velas (máximo o mínimo de la vela central).
    /// El pivote se publica 2 velas después, así que la señal llega siempre con
    /// retardo (no repinta y no puede anticipar).
    /// </summary>
    public sealed class SwingTracker
    {
        /// <summary>
        /// Sliding window of at most five bars stored as {high, low}; the four lists stay
        /// index-aligned because AddBar appends to and trims all of them together.
        /// </summary>
        private readonly List<double[]> bars = new List<double[]>(); // [alto, bajo]
        private readonly List<DateTime> barTimes = new List<DateTime>();
        private readonly List<double> barValues = new List<double>();
        private readonly List<string> barNotes = new List<string>();

        /// <summary>
        /// Cleared at the start of every AddBar and set only by the call that confirms a pivot, so
        /// it is non-null for exactly the one bar on which the pivot became known.
        /// </summary>
        public MarketSnapshot LastSignal; // pivote publicado en la vela actual
        /// <summary>
        /// Each list keeps at most the two most recent pivots, older at index 0; GetTrend and the
        /// divergence check compare exactly these two.
        /// </summary>
        public readonly List<MarketSnapshot> SwingHighs = new List<MarketSnapshot>();
        public readonly List<MarketSnapshot> SwingLows = new List<MarketSnapshot>();

        public void AddBar(DateTime time, double high, double low, double value, string note)
        {
            LastSignal = null;
            bars.Add(new[] { high, low });
            barTimes.Add(time);
            barValues.Add(value);
            barNotes.Add(note ?? StringResources.EmptyText());
            // The trim runs before the count test, so from the fifth bar on, each call evaluates a
            // fresh five-bar window whose centre is two bars back.
            if (bars.Count > 5) { bars.RemoveAt(0); barTimes.RemoveAt(0); barValues.RemoveAt(0); barNotes.RemoveAt(0); }
            if (bars.Count < 5) return;

            // Pivote en la vela central (indice 2): sus vecinas +/-1 y +/-2.
            double pivote_alto = bars[2][0];
            double pivote_bajo = bars[2][1];

            // Strict comparisons against all four neighbours: a tie with any of them yields no
            // pivot; for example, highs 10, 12, 12, 11, 9 produce none.
            if (pivote_alto > bars[0][0] && pivote_alto > bars[1][0] && pivote_alto > bars[3][0] && pivote_alto > bars[4][0])
            {
                // Time, Level, Value and Note come from the centre bar, while UpdatedAt is the
                // newest bar's time, the moment the pivot could first be known.
                var snapshot = new MarketSnapshot
                {
                    Time = barTimes[2],
                    Level = pivote_alto,
                    Value = barValues[2],
                    Flagged = true,
                    UpdatedAt = time,
                    Note = barNotes[2]
                };
                SwingHighs.Add(snapshot);
                // Dropping the oldest keeps only the last two pivots, enough for a higher/lower
                // comparison.
                if (SwingHighs.Count > 2) SwingHighs.RemoveAt(0);
                LastSignal = snapshot;
            }

            // Tested independently of the high, so one wide bar can be both a swing high and a
            // swing low; LastSignal then ends up holding the low snapshot.
            if (pivote_bajo < bars[0][1] && pivote_bajo < bars[1][1] && pivote_bajo < bars[3][1] && pivote_bajo < bars[4][1])
            {
                var snapshot = new MarketSnapshot
                {
                    Time = barTimes[2],
                    Level = pivote_bajo,
                    Value = barValues[2],
                    Flagged = false,
                    UpdatedAt = time,
                    Note = barNotes[2]
                };
                SwingLows.Add(snapshot);
                if (SwingLows.Count > 2) SwingLows.RemoveAt(0);
                LastSignal = snapshot;
            }
        }

        /// <summary>
        /// Empties the window and both pivot lists, so no pivot can be confirmed until five new
        /// bars arrive.
        /// </summary>
        public void Reset()
        {
            bars.Clear();
            barTimes.Clear();
            barValues.Clear();
            barNotes.Clear();
            SwingHighs.Clear();
            SwingLows.Clear();
            LastSignal = null;
        }
    }

    /// <summary>Niveles de sesión (RTH, sesión global desde las 18:00 y apertura) y dirección de la estructura.</summary>
    public sealed class SessionLevels
    {
        public string StatusText = StringResources.EmptyText();
        public DateTime LastBarTime = DateTime.MinValue;
        public double LastClose = double.NaN;
        /// <summary>
        /// Counts five-minute buckets handed to the swing tracker.
        /// </summary>
        public int WindowCount;
        public bool OpeningRangeClosed;
        public DateTime SessionDate = DateTime.MinValue;
        public double SessionVwap = double.NaN, OvernightVwap = double.NaN;
        public double PriorHigh = double.NaN, PriorLow = double.NaN;
        public double SessionHigh = double.NaN, SessionLow = double.NaN;
        public double OvernightHigh = double.NaN, OvernightLow = double.NaN;
        public double OpeningHigh = double.NaN, OpeningLow = double.NaN;

        /// <summary>
        /// Receives five-minute highs and lows rather than one-minute bars; GetTrend reads its
        /// pivot lists.
        /// </summary>
        private readonly SwingTracker swings = new SwingTracker();
        /// <summary>
        /// Running high and low of the five-minute bucket being built; bucketBars counts minutes
        /// added since the bucket was last pushed.
        /// </summary>
        private DateTime bucketTime = DateTime.MinValue;
        private double bucketHigh, bucketLow, bucketClose;
        private int bucketBars;
        private DateTime rthDate = DateTime.MinValue, globalDate = DateTime.MinValue;
        /// <summary>
        /// Running sums of typical price times volume and of volume, one pair per session kind,
        /// reset when that session's date changes.
        /// </summary>
        private double rthPriceVolume, rthVolume, globalPriceVolume, globalVolume;

        /// <summary>
        /// Feeds one closed minute into both session accumulators and the five-minute bucket; bars
        /// must arrive in increasing time order.
        /// </summary>
        public void Update(DateTime time, double open, double high, double low, double close, double volume)
        {
            // Bars not strictly newer than the last accepted one are ignored, so duplicates and
            // replays cannot add volume twice.
            if (time <= LastBarTime) return;
            LastBarTime = time;
            LastClose = close;
            // The bar stamped 9:31 started at 9:30 and counts as regular; the bar stamped 16:00
            // started at 15:59 and is still regular, while 16:01 is not.
            DateTime barStart = time.AddMinutes(-1);
            TimeSpan timeOfDay = barStart.TimeOfDay;
            bool regular = timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < new TimeSpan(16, 0, 0);
            double typical = (high + low + close) / 3.0;
            // Negative volume is treated as zero, so it can neither reduce the weighted sums nor
            // make them negative.
            double barVolume = Math.Max(0.0, volume);
            if (regular)
            {
                // The first regular bar of a new date starts a fresh regular session; everything
                // below the reset depends on it running first.
                if (barStart.Date != rthDate)
                {
                    // El rango del dia anterior queda como referencia.
                    if (!double.IsNaN(SessionHigh)) { PriorHigh = SessionHigh; PriorLow = SessionLow; }
                    rthDate = barStart.Date;
                    rthPriceVolume = rthVolume = 0.0;
                    SessionHigh = high;
                    SessionLow = low;
                    // The opening range is seeded from the first regular bar of the day.
                    OpeningHigh = high;
                    OpeningLow = low;
                    SessionDate = barStart.Date;
                    OpeningRangeClosed = false;
                }
                rthPriceVolume += typical * barVolume;
                rthVolume += barVolume;
                // Typical price weighted by volume: bars with typical 100 at volume 10 and 102 at
                // volume 30 give (1000 + 3060) / 40 = 101.5; with zero volume so far, the bar's
                // typical price is used instead.
                SessionVwap = rthVolume > 0.0 ? rthPriceVolume / rthVolume : typical;
                SessionHigh = Math.Max(SessionHigh, high);
                SessionLow = Math.Min(SessionLow, low);
                // Only bars starting 9:30 through 9:34 extend the opening range; the first regular
                // bar starting at 9:35 or later marks it closed.
                if (timeOfDay < new TimeSpan(9, 35, 0))
                {
                    OpeningHigh = Math.Max(OpeningHigh, high);
                    OpeningLow = Math.Min(OpeningLow, low);
                }
                else OpeningRangeClosed = true;
            }
            // La sesion VWAP empieza 18:00 ET del dia anterior.
            DateTime globalSession = timeOfDay >= new TimeSpan(18, 0, 0) ? barStart.Date.AddDays(1.0) : barStart.Date;
            if (globalSession != globalDate)
            {
                globalDate = globalSession;
                globalPriceVolume = globalVolume = 0.0;
                // On a new session key, the overnight range restarts as NaN so the first
                // qualifying bar can seed it.
                OvernightHigh = OvernightLow = double.NaN;
            }
            globalPriceVolume += typical * barVolume;
            globalVolume += barVolume;
            OvernightVwap = globalVolume > 0.0 ? globalPriceVolume / globalVolume : typical;
            // The overnight range takes only bars starting 18:00 through 9:29; bars starting
            // 16:00–17:59 still feed the session VWAP but not this range.
            if (!regular && (timeOfDay >= new TimeSpan(18, 0, 0) || timeOfDay < new TimeSpan(9, 30, 0)))
            {
                OvernightHigh = double.IsNaN(OvernightHigh) ? high : Math.Max(OvernightHigh, high);
                OvernightLow = double.IsNaN(OvernightLow) ? low : Math.Min(OvernightLow, low);
            }
            DateTime bucket = BarAggregator.CeilToFiveMinutes(time);
            if (bucket != bucketTime)
            {
                // When the key changes while the previous bucket still holds minutes that were
                // never pushed, that bucket is flushed first; the bucketBars check skips a bucket
                // already pushed on its boundary.
                if (bucketBars > 0 && bucketTime != DateTime.MinValue)
                {
                    swings.AddBar(bucketTime, bucketHigh, bucketLow, double.NaN, StringResources.EmptyText());
                    WindowCount++;
                }
                bucketTime = bucket;
                bucketHigh = high;
                bucketLow = low;
                bucketBars = 0;
            }
            bucketHigh = Math.Max(bucketHigh, high);
            bucketLow = Math.Min(bucketLow, low);
            bucketClose = close;
            bucketBars++;
            // Fires when the bar's time has reached the bucket key; zeroing bucketBars stops the
            // key change on the next bar from pushing the same bucket a second time.
            if (time >= bucketTime)
            {
                // El bucket queda cerrado y se procesa su pivote.
                swings.AddBar(bucketTime, bucketHigh, bucketLow, double.NaN, StringResources.EmptyText());
                WindowCount++;
                bucketBars = 0;
            }
        }

        /// <summary>
        /// 1 = alcista, -1 = bajista, 0 = mixta, null = sin pivotes suficientes; el motivo explica por que.
        /// </summary>
        public int? GetTrend(out string reason)
        {
            // Reads the two newest five-minute swing highs and lows, older at index 0.
            var highs = swings.SwingHighs;
            var lows = swings.SwingLows;
            if (highs.Count < 2 || lows.Count < 2)
            {
                reason = StringResources.TrendPending();
                return null;
            }
            // Equal levels are neither higher nor lower, so a double top with a rising low falls
            // through to mixed (0).
            bool higherHigh = highs[1].Level > highs[0].Level;
            bool higherLow = lows[1].Level > lows[0].Level;
            bool lowerHigh = highs[1].Level < highs[0].Level;
            bool lowerLow = lows[1].Level < lows[0].Level;
            if (higherHigh && higherLow) { reason = StringResources.TrendUp(); return 1; }
            if (lowerHigh && lowerLow) { reason = StringResources.TrendDown(); return -1; }
            reason = StringResources.TrendMixed();
            return 0;
        }

        /// <summary>
        /// Applies the same one-minute start shift and 9:30–16:00 test that Update uses.
        /// </summary>
        public bool IsRegularSession(DateTime time)
        {
            TimeSpan timeOfDay = time.AddMinutes(-1).TimeOfDay;
            return timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < new TimeSpan(16, 0, 0);
        }
    }

    /// <summary>
    /// Delta de volumen por minuto cerrado. Los ticks se acumulan en cubetas por minuto
    /// (compra en el ask, venta en el bid) y cada minuto se procesa al cerrar su vela.
    /// </summary>
    public sealed class CvdAccumulator
    {
        public string StatusText = StringResources.EmptyText();
        /// <summary>
        /// Share of the bar's volume the tick bucket must cover: at 0.95, a 1000-lot bar needs at
        /// least 950 lots of ticks.
        /// </summary>
        public double CoverageThreshold = 0.95;
        /// <summary>
        /// Highest allowed share of neutral volume: at 0.10, 150 neutral out of 1000 total rejects
        /// the minute.
        /// </summary>
        public double ImbalanceThreshold = 0.10;

        /// <summary>
        /// Guards the bucket dictionary and LastUpdate; the other fields are written by ProcessBar
        /// outside the lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Keyed by the minute a bar ends on; each array holds {signed volume, directional volume,
        /// neutral volume, total volume}.
        /// </summary>
        private readonly Dictionary<DateTime, double[]> buckets = new Dictionary<DateTime, double[]>();
        public DateTime LastUpdate = DateTime.MinValue;
        public double SessionDelta = double.NaN, OvernightDelta = double.NaN;
        /// <summary>
        /// True when a session's running delta is missing at least one minute, either because it
        /// began after the session's first minute or because a minute had no usable data.
        /// </summary>
        public bool OpeningDeltaIncomplete = true, OvernightDeltaIncomplete = true;
        private DateTime rthDate = DateTime.MinValue, sessionDate = DateTime.MinValue;
        public double BarDelta = double.NaN;
        public double CurrentVolume;
        public bool HasDeltaData;
        public string DeltaNote = StringResources.EmptyText();

        /// <summary>
        /// The last six processed minutes as {delta, directional volume, close, 1 if delta was
        /// usable else 0}, with times in the parallel recentTimes list.
        /// </summary>
        private readonly List<double[]> recent = new List<double[]>();
        private readonly List<DateTime> recentTimes = new List<DateTime>();
        /// <summary>
        /// One-minute regular-hours swings whose Value is the session delta at the pivot; reset on
        /// each new regular day.
        /// </summary>
        public readonly SwingTracker Swings = new SwingTracker();
        public DateTime LastProcessed = DateTime.MinValue;

        /// <summary>
        /// Adds one trade to the bucket of the minute whose bar will contain it.
        /// </summary>
        public void AccumulateDelta(DateTime time, double price, double volume, double bid, double ask, DateTime receivedAt)
        {
            // Zero or negative volume is ignored and leaves no trace in any bucket.
            if (volume <= 0) return;
            DateTime minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            // Ticks round up to the bar's end stamp: 10:03:20 goes to the 10:04 bucket, while a
            // tick at exactly 10:03:00 stays in 10:03.
            if (time > minute) minute = minute.AddMinutes(1);
            // A print at or above the ask counts as buying (+1) and one at or below the bid counts
            // as selling (−1); anything else, or a non-positive quote, is neutral.
            int side = ask > 0 && price >= ask ? 1 : (bid > 0 && price <= bid ? -1 : 0);
            lock (sync)
            {
                if (!buckets.TryGetValue(minute, out var bucket))
                {
                    bucket = new double[4];
                    buckets[minute] = bucket;
                    // Once more than 3000 keys exist, the whole dictionary is emptied, dropping
                    // every pending minute.
                    if (buckets.Count > 3000) buckets.Clear();
                }
                if (side != 0) { bucket[0] += side * volume; bucket[1] += volume; }
                else bucket[2] += volume;
                bucket[3] += volume;
                LastUpdate = receivedAt;
            }
        }

        /// <summary>
        /// Writes a whole precomputed bucket, replacing any ticks already gathered for that key;
        /// the cap here is 5000 keys.
        /// </summary>
        public void StoreBucket(DateTime time, double signedVolume, double directionalVolume, double neutralVolume, double totalVolume)
        {
            lock (sync)
            {
                buckets[time] = new[] { signedVolume, directionalVolume, neutralVolume, totalVolume };
                if (buckets.Count > 5000) buckets.Clear();
            }
        }

        /// <summary>
        /// Consumes the tick bucket for one closed bar, validates it, then updates the session
        /// deltas, the six-bar history and the swings.
        /// </summary>
        public void ProcessBar(DateTime barTime, DateTime bucketTime, double high, double low, double close, double volume)
        {
            // Only strictly newer bars are processed; LastProcessed is also what BuildRecord
            // matches against its time.
            if (barTime <= LastProcessed) return;
            LastProcessed = barTime;
            double[] bucket = null;
            lock (sync)
            {
                // Copy and removal happen under the lock, so each bucket is read at most once and
                // later ticks for that key start a new entry.
                if (buckets.TryGetValue(bucketTime, out var stored))
                {
                    bucket = (double[])stored.Clone();
                    buckets.Remove(bucketTime);
                }
            }
            // Per-bar outputs are cleared first, so a rejected minute leaves BarDelta as NaN and
            // CurrentVolume as 0.
            DeltaNote = StringResources.EmptyText();
            HasDeltaData = false;
            BarDelta = double.NaN;
            CurrentVolume = 0.0;
            if (bucket == null)
            {
                DeltaNote = StringResources.DeltaMissing();
            }
            else if (volume > 0 && bucket[3] < CoverageThreshold * volume)
            {
                DeltaNote = StringResources.CoveragePrefix() + (100.0 * bucket[3] / volume).ToString(StringResources.NumberFormat(), Formatting.Culture) + StringResources.CoverageSuffix(); // cobertura incompleta
            }
            else if (bucket[3] > 0 && bucket[2] / bucket[3] > ImbalanceThreshold)
            {
                DeltaNote = StringResources.NeutralPrefix() + (100.0 * bucket[2] / bucket[3]).ToString(StringResources.NumberFormat(), Formatting.Culture) + StringResources.NeutralSuffix(); // demasiado volumen neutro
            }
            else
            {
                HasDeltaData = true;
                BarDelta = bucket[0];
                CurrentVolume = bucket[1];
            }
            TimeSpan timeOfDay = barTime.AddMinutes(-1).TimeOfDay;
            bool regular = timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < new TimeSpan(16, 0, 0);
            if (regular)
            {
                DateTime day = barTime.AddMinutes(-1).Date;
                // On the first regular bar of a new day, the session delta restarts; it counts as
                // complete only if that bar started exactly at 9:30, and the swings are reset so
                // pivots never span days.
                if (day != rthDate) { rthDate = day; SessionDelta = 0.0; OpeningDeltaIncomplete = timeOfDay != new TimeSpan(9, 30, 0); Swings.Reset(); }
                // A minute without usable delta marks the running total incomplete until the next
                // day's reset.
                if (HasDeltaData) SessionDelta += BarDelta; else OpeningDeltaIncomplete = true;
            }
            DateTime session = timeOfDay >= new TimeSpan(18, 0, 0) ? barTime.AddMinutes(-1).Date.AddDays(1.0) : barTime.AddMinutes(-1).Date;
            // The same rule for the 18:00 session: it is complete only if its first bar started
            // exactly at 18:00.
            if (session != sessionDate) { sessionDate = session; OvernightDelta = 0.0; OvernightDeltaIncomplete = timeOfDay != new TimeSpan(18, 0, 0); }
            if (HasDeltaData) OvernightDelta += BarDelta; else OvernightDeltaIncomplete = true;
            // Unusable minutes still take a slot with zero delta and flag 0, so GetDeltaRatio can
            // see the gap.
            recent.Add(new[] { HasDeltaData ? BarDelta : 0.0, HasDeltaData && bucket != null ? bucket[1] : 0.0, close, HasDeltaData ? 1 : 0 });
            recentTimes.Add(barTime);
            if (recent.Count > 6) { recent.RemoveAt(0); recentTimes.RemoveAt(0); }
            // Each pivot's Value is the session delta, or NaN while that delta is incomplete; the
            // note carries the regular date so pivots from different days can be told apart.
            if (regular) Swings.AddBar(barTime, high, low, OpeningDeltaIncomplete ? double.NaN : SessionDelta, StringResources.SwingNotePrefix() + rthDate.ToString(StringResources.DateFormat(), Formatting.Culture));
        }

        /// <summary>
        /// Returns summed delta over directional volume for the last five minutes, plus that delta
        /// sum and the closes bounding the window.
        /// </summary>
        public double GetDeltaRatio(out double deltaSum, out double startClose, out double endClose)
        {
            deltaSum = startClose = endClose = double.NaN;
            // Six entries are needed: five for the sums and the one before them for the starting
            // close.
            if (recent.Count < 6) return double.NaN;
            double delta = 0.0, directional = 0.0;
            for (int index = recent.Count - 5; index < recent.Count; index++)
            {
                // Any of the five minutes lacking usable delta makes the whole ratio NaN.
                if (recent[index][3] < 1) return double.NaN;
                delta += recent[index][0];
                directional += recent[index][1];
            }
            // With zero directional volume the ratio has no meaning and NaN is returned; for
            // example, delta 300 over 2000 directional gives 0.15.
            if (directional <= 0) return double.NaN;
            deltaSum = delta;
            // Price change is measured from the close just before the five-minute window to the
            // latest close.
            startClose = recent[recent.Count - 6][2];
            endClose = recent[recent.Count - 1][2];
            return delta / directional;
        }
    }

    /// <summary>CSV de señales: registro completo de cada decisión.</summary>
    public sealed class SignalRecord
    {
        /// <summary>
        /// 34 columns; ToCsvRow writes its fields in exactly this order, so any change here must be
        /// mirrored there.
        /// </summary>
        public const string ColumnNames = "fecha_ny_senal;setup;direccion;id_senal;estado;motivos;modo;decision;es_contrato;es_hora;es_cierre;es_vwap_rth;es_estructura;es_vwap;es_estado;es_referencias;nq_es_rangos;cvd_fuente;cvd_anclaje;cvd;delta_vela;delta_5;dn5;cvd_estado;cvd_motivo;divergencia;divergencia_conocida;ejecucion;sesion;calculo_utc;provisional;version;es_relativo;cvd_relativo";

        public int Direction;
        public string Version = StringResources.VersionText(), Mode = StringResources.EmptyText();
        public DateTime SignalTime = DateTime.MinValue, PreviousBarTime = DateTime.MinValue, CalculatedAtUtc = DateTime.MinValue;
        public bool Provisional;
        public string Setup = StringResources.EmptyText(), SignalId = StringResources.EmptyText(), CvdSource = StringResources.EmptyText(), Execution = StringResources.EmptyText(), IsContract = StringResources.EmptyText(), Session = StringResources.EmptyText(), IsStructure = StringResources.EmptyText(), IsVwap = StringResources.EmptyText(), StateFlag = StringResources.EmptyText(), References = StringResources.EmptyText(), HasReferences = StringResources.EmptyText();
        public double IsClose = double.NaN, IsVwapRth = double.NaN;
        public string CvdAnchor = StringResources.EmptyText(), CvdState = StringResources.EmptyText(), CvdReason = StringResources.EmptyText(), Divergence = StringResources.EmptyText(), KnownDivergence = StringResources.EmptyText();
        public double Cvd = double.NaN, DeltaCandle = double.NaN, Delta5 = double.NaN, Dn5 = double.NaN;
        public string NqRanges = StringResources.EmptyText(), State = StringResources.NoSignalState(), Reasons = StringResources.EmptyText(), Decision = StringResources.EmptyText(), IsRelative = StringResources.UnsetMark(), CvdRelative = StringResources.UnsetMark();

        /// <summary>
        /// es_referencias is filled from HasReferences; References appears only in DetailText.
        /// </summary>
        public string ToCsvRow()
        {
            CultureInfo ci = Formatting.Culture;
            string separator = StringResources.CsvSeparator();
            // The direction column is the long text for a positive value, the short text for a
            // negative one, and empty for zero.
            return Formatting.FormatDate(SignalTime) + separator + Formatting.Sanitize(Setup) + separator + (Direction > 0 ? StringResources.LongText() : Direction < 0 ? StringResources.ShortText() : StringResources.EmptyText()) + separator + Formatting.Sanitize(SignalId) + separator + State + separator + Formatting.Sanitize(Reasons) + separator + Mode + separator + Formatting.Sanitize(Decision) + separator + Formatting.Sanitize(IsContract) + separator + Formatting.FormatDate(PreviousBarTime) + separator + Formatting.FormatPrice(IsClose) + separator + Formatting.FormatPrice(IsVwapRth) + separator + Formatting.Sanitize(IsStructure) + separator + IsVwap + separator + StateFlag + separator + Formatting.Sanitize(HasReferences) + separator + Formatting.Sanitize(NqRanges) + separator + Formatting.Sanitize(CvdSource) + separator + Formatting.Sanitize(CvdAnchor) + separator
                + (double.IsNaN(Cvd) ? StringResources.EmptyText() : Cvd.ToString(StringResources.NumberFormat(), ci)) + separator + (double.IsNaN(DeltaCandle) ? StringResources.EmptyText() : DeltaCandle.ToString(StringResources.NumberFormat(), ci)) + separator
                + (double.IsNaN(Delta5) ? StringResources.EmptyText() : Delta5.ToString(StringResources.NumberFormat(), ci)) + separator + Formatting.FormatVolume(Dn5) + separator + CvdState + separator + Formatting.Sanitize(CvdReason) + separator + Formatting.Sanitize(Divergence) + separator + Formatting.Sanitize(KnownDivergence) + separator + Formatting.Sanitize(Execution) + separator + Formatting.Sanitize(Session) + separator + CalculatedAtUtc.ToString(StringResources.UtcTimestampFormat(), ci) + separator + (Provisional ? StringResources.ProvisionalFlag() : StringResources.NumberFormat()) + separator + Version + separator + IsRelative + separator + CvdRelative;
        }

        /// <summary>
        /// One-line form: state, direction when non-zero, both relative marks, then the reasons.
        /// </summary>
        public string SummaryText()
        {
            return State + (Direction != 0 ? StringResources.ListSeparator() + (Direction > 0 ? StringResources.LongText() : StringResources.ShortText()) : StringResources.EmptyText()) + StringResources.StateSeparator() + IsRelative + StringResources.CvdSeparator() + CvdRelative + StringResources.ListSeparator() + Reasons;
        }

        /// <summary>
        /// Records with the no-signal state get a fixed frame around their reasons; all others list
        /// structure, references, CVD and any divergence.
        /// </summary>
        public string DetailText()
        {
            if (State == StringResources.NoSignalState()) return StringResources.NoSignalPrefix() + (Reasons.Length > 0 ? Reasons : StringResources.NoReasons()) + StringResources.NoSignalSuffix();
            return State + StringResources.StateSeparator() + IsRelative.Replace(StringResources.RelativeFind(), StringResources.RelativeReplace()) + (References.Length > 0 ? StringResources.DetailOpen() + References + StringResources.DetailClose() : StringResources.EmptyText()) + StringResources.CvdSeparator() + CvdRelative + (CvdReason.Length > 0 ? StringResources.DetailOpen() + CvdReason + StringResources.DetailClose() : StringResources.EmptyText()) + (Divergence.Length > 0 ? StringResources.DivergencePrefix() + Divergence : StringResources.EmptyText());
        }
    }

    /// <summary>Señal completa por minuto cerrado (dirección, estado y métricas).</summary>
    public sealed class SignalEngine
    {
        /// <summary>
        /// Process does not call Levels.Update; Levels changes only through its own Update.
        /// </summary>
        public readonly SessionLevels Levels = new SessionLevels();
        public readonly CvdAccumulator Cvd = new CvdAccumulator();

        /// <summary>
        /// Minimum absolute five-bar delta ratio for a CVD side: at 0.10, ratios between −0.10 and
        /// 0.10 are neutral.
        /// </summary>
        public double DeltaThreshold = 0.10;
        public int MaxGapMinutes = 2;
        /// <summary>
        /// When the check is enabled, tick data older than this many seconds plus 60 marks CVD as
        /// timed out (65 seconds by default).
        /// </summary>
        public int DeltaTimeoutSeconds = 5;
        public bool IsDeltaCheckEnabled = false;

        /// <summary>
        /// An opening range kept separately from Levels and built from the same bars passed to
        /// Process; BuildRecord compares the two.
        /// </summary>
        public double OpeningHigh = double.NaN, OpeningLow = double.NaN;
        private DateTime openingDate = DateTime.MinValue;
        public double CurrentPrice = double.NaN;

        /// <summary>Marca temporal de la última barra.</summary>
        public DateTime LastBarTime = DateTime.MinValue;
        /// <summary>Divergencia entre los dos últimos pivotes y su CVD.</summary>
        public string DivergenceNote = StringResources.EmptyText();
        /// <summary>Instante de la divergencia.</summary>
        public DateTime DivergenceTime = DateTime.MinValue;
        public int PendingDirection = 0;

        /// <summary>
        /// Must run for a bar before BuildRecord is called with the same time, otherwise the
        /// record's CVD state is not-updated.
        /// </summary>
        public void Process(DateTime barTime, DateTime bucketTime, double open, double high, double low, double close, double volume)
        {
            Cvd.ProcessBar(barTime, bucketTime, high, low, close, volume);
            LastBarTime = barTime;
            CurrentPrice = close;
            TimeSpan timeOfDay = barTime.AddMinutes(-1).TimeOfDay;
            // Covers bars starting 9:30 through 9:34, which are the ones stamped 9:31 through
            // 9:35.
            bool openingRange = timeOfDay >= new TimeSpan(9, 30, 0) && timeOfDay < new TimeSpan(9, 35, 0);
            if (openingRange)
            {
                // The bar's end date is used; for opening-range bars it equals the start date that
                // Levels.SessionDate uses.
                DateTime day = barTime.Date;
                if (day != openingDate)
                {
                    openingDate = day;
                    OpeningHigh = high;
                    OpeningLow = low;
                }
                else
                {
                    OpeningHigh = Math.Max(OpeningHigh, high);
                    OpeningLow = Math.Min(OpeningLow, low);
                }
            }
            // Divergencia: dos pivotes seguidos de la misma sesion con precio y CVD en sentido opuesto.
            MarketSnapshot pivot = Cvd.Swings.LastSignal;
            if (pivot != null)
            {
                List<MarketSnapshot> pivots = pivot.Flagged ? Cvd.Swings.SwingHighs : Cvd.Swings.SwingLows;
                // Both pivots need a complete session delta and the same date note, meaning they
                // come from the same regular day.
                if (pivots.Count == 2 && !double.IsNaN(pivots[0].Value) && !double.IsNaN(pivots[1].Value) && pivots[0].Note == pivots[1].Note)
                {
                    // Bullish: the newer low is lower in price but its session delta is higher,
                    // e.g. lows 100 then 98 with delta −500 then −200.
                    if (!pivot.Flagged && pivots[1].Level < pivots[0].Level && pivots[1].Value > pivots[0].Value)
                    {
                        DivergenceNote = StringResources.BullishDivergencePrefix() + Formatting.FormatPrice(pivots[1].Level) + StringResources.BullishDivergenceMiddle() + Formatting.FormatPrice(pivots[0].Level) + StringResources.BullishDivergenceSuffix();
                        DivergenceTime = pivot.UpdatedAt;
                        PendingDirection = 1;
                    }
                    // Bearish: the newer high is higher in price but its session delta is lower.
                    if (pivot.Flagged && pivots[1].Level > pivots[0].Level && pivots[1].Value < pivots[0].Value)
                    {
                        DivergenceNote = StringResources.BearishDivergencePrefix() + Formatting.FormatPrice(pivots[1].Level) + StringResources.BearishDivergenceMiddle() + Formatting.FormatPrice(pivots[0].Level) + StringResources.BearishDivergenceSuffix();
                        DivergenceTime = pivot.UpdatedAt;
                        PendingDirection = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a complete record for one minute; structure and CVD are each judged on their own,
        /// then merged into a state relative to the requested direction.
        /// </summary>
        public SignalRecord BuildRecord(DateTime time, int direction, string setup, string signalId, string execution, ScCtxModo mode, DateTime calculatedAtUtc)
        {
            SignalRecord record = new SignalRecord
            {
                Mode = mode.ToString(),
                Setup = setup ?? StringResources.EmptyText(),
                SignalId = signalId ?? StringResources.EmptyText(),
                Direction = direction,
                SignalTime = time,
                CalculatedAtUtc = calculatedAtUtc,
                Execution = execution ?? StringResources.EmptyText(),
                CvdSource = Cvd.StatusText,
                IsContract = Levels.StatusText,
                PreviousBarTime = Levels.LastBarTime,
                Session = time.ToString(StringResources.DateFormat(), Formatting.Culture) + (Levels.IsRegularSession(time) ? StringResources.RegularSessionTag() : StringResources.ExtendedSessionTag())
            };
            List<string> reasons = new List<string>();
            // 9 means structure was never evaluated; it becomes −1, 0 or 1 only when every gate
            // below passes.
            int structure = 9;
            string trendReason;
            int? trend = Levels.GetTrend(out trendReason);
            record.IsStructure = trendReason;
            bool regular = Levels.IsRegularSession(time);
            double vwap = regular ? Levels.SessionVwap : Levels.OvernightVwap;
            record.IsVwapRth = vwap;
            record.IsClose = Levels.LastClose;
            // Gates run in order and the first failure sets the state flag; for example, a request
            // at 10:05 with the last bar at 10:02 is 3 minutes old, above the 2-minute limit, so
            // it is stale.
            if (Levels.LastBarTime == DateTime.MinValue)
            {
                record.StateFlag = StringResources.NoDataState();
                reasons.Add(StringResources.NoDataReason());
            }
            else if ((time - Levels.LastBarTime).TotalMinutes > MaxGapMinutes)
            {
                // Mercado cerrado o datos parados: no se emite nada obsoleto.
                record.StateFlag = StringResources.StaleState();
                reasons.Add(StringResources.StaleReasonPrefix() + Levels.LastBarTime.ToString(StringResources.TimeFormat(), Formatting.Culture) + StringResources.DetailClose());
            }
            else if (trend == null)
            {
                record.StateFlag = StringResources.NoTrendState();
                reasons.Add(StringResources.StructureReasonPrefix() + trendReason);
            }
            else if (double.IsNaN(vwap))
            {
                record.StateFlag = StringResources.NoVwapState();
                reasons.Add(StringResources.NoVwapReasonPrefix() + (regular ? StringResources.RthVwapName() : StringResources.SessionVwapName()));
            }
            else
            {
                // VWAP side of the last close: above is 1, below is −1, exactly equal is 0.
                int vwapSide = Levels.LastClose > vwap ? 1 : (Levels.LastClose < vwap ? -1 : 0);
                record.IsVwap = vwapSide > 0 ? StringResources.AboveVwap() : (vwapSide < 0 ? StringResources.BelowVwap() : StringResources.AtVwap());
                // Structure is directional only when trend and VWAP side agree; a rising trend
                // below VWAP gives 0.
                structure = trend.Value == 1 && vwapSide == 1 ? 1 : (trend.Value == -1 && vwapSide == -1 ? -1 : 0);
                record.StateFlag = structure > 0 ? StringResources.LongState() : (structure < 0 ? StringResources.ShortState() : StringResources.StringAt6095());
                record.References = trendReason + StringResources.ReferenceSeparator() + record.IsVwap + StringResources.VwapConnector() + (regular ? StringResources.RthLabel() : StringResources.SessionLabel());
            }
            // The NaN defaults for prior and overnight values pass straight to FormatPrice; the
            // opening parts appear only after the opening range has closed.
            record.HasReferences = StringResources.PriorRangePrefix() + Formatting.FormatPrice(Levels.PriorHigh) + StringResources.RangeSeparator() + Formatting.FormatPrice(Levels.PriorLow)
                + StringResources.OvernightRangePrefix() + Formatting.FormatPrice(Levels.OvernightHigh) + StringResources.RangeSeparator() + Formatting.FormatPrice(Levels.OvernightLow)
                + (Levels.OpeningRangeClosed ? StringResources.OpeningRangePrefix() + Formatting.FormatPrice(Levels.OpeningLow) + StringResources.OpeningRangeSeparator() + Formatting.FormatPrice(Levels.OpeningHigh) : StringResources.EmptyText())
                + (!double.IsNaN(Levels.LastClose) && Levels.OpeningRangeClosed ? StringResources.OpeningDistancePrefix() + Formatting.FormatPrice(Levels.LastClose - Levels.OpeningHigh) + StringResources.RangeSeparator() + Formatting.FormatPrice(Levels.LastClose - Levels.OpeningLow) + StringResources.OpeningDistanceSuffix() : StringResources.EmptyText());
            // Compares the engine's range with Levels' range only when both were built for the
            // same date.
            if (Levels.OpeningRangeClosed && !double.IsNaN(OpeningHigh) && Levels.SessionDate == openingDate)
            {
                int priceSide = CurrentPrice > OpeningHigh ? 1 : (CurrentPrice < OpeningLow ? -1 : 0);
                int levelSide = Levels.LastClose > Levels.OpeningHigh ? 1 : (Levels.LastClose < Levels.OpeningLow ? -1 : 0);
                record.NqRanges = StringResources.RangesPrefix() + (priceSide > 0 ? StringResources.BreakUp() : (priceSide < 0 ? StringResources.BreakDown() : StringResources.InsideRange())) + StringResources.RangesSeparator() + (levelSide > 0 ? StringResources.BreakUp() : (levelSide < 0 ? StringResources.BreakDown() : StringResources.InsideRange())) + StringResources.RangesConnector() + (priceSide != 0 && levelSide == priceSide ? StringResources.RangesAgree() : (priceSide != 0 && levelSide != priceSide ? StringResources.RangesDisagree() : StringResources.EmptyText()));
            }
            // 9 means CVD was never evaluated; divergence is tracked separately in cvdDivergent.
            int cvdSignal = 9;
            bool cvdDivergent = false;
            // The anchor uses the running delta of the session that applies at the requested time,
            // with its completeness flag.
            record.CvdAnchor = (regular ? StringResources.RthLabel() : StringResources.SessionLabel()) + ((regular ? Cvd.OpeningDeltaIncomplete : Cvd.OvernightDeltaIncomplete) ? StringResources.AnchorIncomplete() : StringResources.AnchorComplete());
            record.Cvd = regular ? Cvd.SessionDelta : Cvd.OvernightDelta;
            record.DeltaCandle = Cvd.BarDelta;
            double ratio = Cvd.GetDeltaRatio(out double deltaSum, out double startClose, out double endClose);
            record.Delta5 = deltaSum;
            record.Dn5 = ratio;
            // The bar for this exact time must already have gone through ProcessBar; otherwise CVD
            // is not used.
            if (Cvd.LastProcessed != time)
            {
                record.CvdState = StringResources.CvdNotUpdatedState();
                record.CvdReason = StringResources.CvdNotUpdatedReason();
                reasons.Add(record.CvdReason);
            }
            else if (double.IsNaN(ratio))
            {
                record.CvdState = StringResources.CvdUnavailableState();
                record.CvdReason = StringResources.CvdUnavailableReason() + (Cvd.DeltaNote.Length > 0 ? StringResources.DetailOpen() + Cvd.DeltaNote + StringResources.DetailClose() : StringResources.EmptyText());
                reasons.Add(StringResources.CvdReasonPrefix() + record.CvdReason);
            }
            else if (IsDeltaCheckEnabled && (calculatedAtUtc - Cvd.LastUpdate).TotalSeconds > DeltaTimeoutSeconds + 60)
            {
                // LastUpdate holds the receivedAt of the last tick, so it and calculatedAtUtc must
                // come from the same clock.
                record.CvdState = StringResources.CvdTimeoutState();
                record.CvdReason = StringResources.CvdTimeoutPrefix() + (calculatedAtUtc - Cvd.LastUpdate).TotalSeconds.ToString(StringResources.NumberFormat(), Formatting.Culture) + StringResources.SecondsSuffix();
                reasons.Add(StringResources.CvdReasonPrefix() + record.CvdReason);
            }
            else
            {
                // Example: a ratio of 0.15 over the 0.10 threshold with rising closes gives a buy
                // signal (1).
                int ratioSide = ratio > DeltaThreshold ? 1 : (ratio < -DeltaThreshold ? -1 : 0);
                int priceTrend = endClose > startClose ? 1 : (endClose < startClose ? -1 : 0);
                if (ratioSide == 0)
                {
                    cvdSignal = 0;
                    record.CvdState = StringResources.CvdNeutralState();
                }
                else if (ratioSide == priceTrend)
                {
                    cvdSignal = ratioSide;
                    record.CvdState = ratioSide > 0 ? StringResources.CvdBuyState() : StringResources.CvdSellState();
                }
                else
                {
                    // The ratio has a side but price moved the other way or stayed flat, e.g.
                    // ratio −0.20 while closes rose; this counts as divergence, not a signal.
                    cvdSignal = 0;
                    cvdDivergent = true;
                    record.CvdState = StringResources.CvdDivergentState();
                }
                record.CvdReason = StringResources.CvdRatioPrefix() + (ratio * 100.0).ToString(StringResources.PercentFormat(), Formatting.Culture) + StringResources.ThresholdPrefix() + (DeltaThreshold * 100.0).ToString(StringResources.NumberFormat(), Formatting.Culture) + StringResources.TrendPrefix() + (priceTrend > 0 ? StringResources.RisingText() : (priceTrend < 0 ? StringResources.FallingText() : StringResources.FlatText())) + StringResources.CvdRatioSuffix();
            }
            // A pivot divergence is reported only from the moment it became known until 30 minutes
            // after it.
            if (DivergenceNote.Length > 0 && DivergenceTime <= time && (time - DivergenceTime).TotalMinutes <= 30.0)
            {
                record.Divergence = DivergenceNote;
                record.KnownDivergence = Formatting.FormatDate(DivergenceTime);
            }
            // Multiplying by direction gives alignment: structure 1 with direction 1 is with, with
            // direction −1 is against, and direction 0 gives the neutral mark.
            record.IsRelative = structure == 9 ? StringResources.UnsetMark() : (structure * direction > 0 ? StringResources.StringAt6100() : (structure * direction < 0 ? StringResources.StringAt6099() : StringResources.NeutralRelative()));
            record.CvdRelative = cvdDivergent ? StringResources.CvdDivergentState() : (cvdSignal == 9 ? StringResources.UnsetMark() : (cvdSignal * direction > 0 ? StringResources.CvdWith() : (cvdSignal * direction < 0 ? StringResources.CvdAgainst() : StringResources.CvdNeutralRelative())));
            // No signal if structure is unset, or if CVD is unset and not divergent; divergence
            // then outranks the structure and CVD combination.
            if (structure == 9 || (cvdSignal == 9 && !cvdDivergent))
            {
                record.State = StringResources.NoSignalState();
            }
            else if (cvdDivergent || record.Divergence.Length > 0)
            {
                record.State = StringResources.DivergenceState();
                reasons.Add(cvdDivergent ? StringResources.CvdDivergenceReason() : record.Divergence);
            }
            else
            {
                int structureSide = structure * direction;
                int cvdSide = cvdSignal * direction;
                // Both aligned gives confirmed, both opposed gives opposed, both zero gives
                // neutral; any other mix gets StringAt6095.
                record.State = structureSide > 0 && cvdSide > 0 ? StringResources.ConfirmedState() : (structureSide < 0 && cvdSide < 0 ? StringResources.OpposedState() : (structureSide == 0 && cvdSide == 0 ? StringResources.NeutralState() : StringResources.StringAt6095()));
            }
            // The structure flag goes first and the CVD state second; Math.Min handles a list that
            // is still empty.
            if (structure != 9) reasons.Insert(0, StringResources.StructureReasonPrefix() + record.StateFlag);
            if (cvdSignal != 9 || cvdDivergent) reasons.Insert(Math.Min(1, reasons.Count), StringResources.CvdReasonPrefix() + record.CvdState);
            record.Reasons = string.Join(StringResources.ListSeparator(), reasons.ToArray());
            return record;
        }

        /// <summary>
        /// Accepts confirmed, neutral or StringAt6095 states; opposed, divergence, no-signal and
        /// null records all return false.
        /// </summary>
        public static bool IsActionable(SignalRecord record)
        {
            return record != null && (record.State == StringResources.ConfirmedState() || record.State == StringResources.NeutralState() || record.State == StringResources.StringAt6095());
        }

        public static bool IsContextAligned(SignalRecord record)
        {
            // True for StringAt6100 or the neutral relative mark; the unset mark and null return
            // false.
            return record != null && (record.IsRelative == StringResources.StringAt6100() || record.IsRelative == StringResources.NeutralRelative());
        }

        public static bool IsCvdAligned(SignalRecord record)
        {
            // True when CVD is with the direction or neutral relative to it; against, divergent,
            // unset and null return false.
            return record != null && (record.CvdRelative == StringResources.CvdWith() || record.CvdRelative == StringResources.CvdNeutralRelative());
        }
    }
}
