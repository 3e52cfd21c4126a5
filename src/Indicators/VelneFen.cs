/*
 * Holds the shared pieces of a trading context engine. There are reason codes and formatting
 * helpers, a parameter set with a hash fingerprint, and a Wilder ATR tracker feeding an
 * ATR-normalised close delta. A windowed flow ratio and a rolling 15-minute volume profile
 * classify trades by aggressor side. A locked order-book mirror, data-source status, risk
 * parameters and zone records complete the set. Trackers take timestamped bars or trades in
 * increasing time order and reject older ones. Gaps longer than 30 minutes by default reset their
 * windows, and readers get computed values or NaN plus a reason text. Formatting goes through the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

#pragma warning disable 1591

namespace Indicators
{
  /// Códigos de motivo y helpers de formato — cultura invariante como en toda la plataforma.
  public static class TradeReasons
  {
    /// <summary>
    /// The context version appears twice, as text and as a number, so the two constants have to be
    /// changed together.
    /// </summary>
    public const string ContextVersion = "CTX 2.0";
    public const int ContextVersionNumber = 2;
    public const string EsOpposite = "ES_OPPOSITE";
    public const string EsNeutral = "ES_NEUTRAL";
    public const string NqFlowOpposite = "NQ_FLOW_OPPOSITE";
    public const string EsFlowOpposite = "ES_FLOW_OPPOSITE";
    public const string PriceFlowDivergence = "PRICE_FLOW_DIVERGENCE";
    public const string WaitZoneConfirmation = "WAIT_ZONE_CONFIRMATION";
    public const string StaleData = "STALE_DATA";
    public const string MissingDepth = "MISSING_DEPTH";
    public const string SignalExpired = "SIGNAL_EXPIRED";
    public const string RiskRejected = "RISK_REJECTED";
    public const string ContextAllowed = "CONTEXT_ALLOWED";
    public const string NqFlowNeutral = "NQ_FLOW_NEUTRAL";
    public const string EsFlowNeutral = "ES_FLOW_NEUTRAL";
    public const string MissingEsPrice = "MISSING_ES_PRICE";
    public const string MissingNqFlow = "MISSING_NQ_FLOW";
    public const string MissingEsFlow = "MISSING_ES_FLOW";
    public const string InsufficientSpace = "INSUFFICIENT_SPACE";
    public const string Informative = "INFORMATIVE";
    public const string ExclusionOs1Osv = "EXCLUSION_OS1_OSV";
    public const string NoRearm = "NO_REARM";
    public const string ZoneRulesUndefined = "ZONE_RULES_UNDEFINED";

    // ─────────────── helpers internos de idioma / formato ───────────────

    internal static readonly CultureInfo InvariantFormat = CultureInfo.InvariantCulture;

    /// <summary>
    /// Label map is built lazily on the first non-null Localize call and then reused for every
    /// later call.
    /// </summary>
    private static Dictionary<string, string> labels;

    /// <summary>
    /// NaN and infinities are turned into the StringResources.B() value rather than formatted, so
    /// "NaN" and infinity symbols never reach the output.
    /// </summary>
    internal static string FormatNumber(double value, string format)
    {
      if (double.IsNaN(value) || double.IsInfinity(value)) return StringResources.B();
      return value.ToString(format, InvariantFormat);
    }
    /// <summary>
    /// DateTime.MinValue is the "unset" marker used by every tracker here, so it is rendered as the
    /// StringResources.B() value and never as a year-one date.
    /// </summary>
    internal static string FormatDate(DateTime value)
    {
      if (value == DateTime.MinValue) return StringResources.B();
      return value.ToString(StringResources.uk(), InvariantFormat);
    }
    /// <summary>
    /// A null input is replaced first so Replace never runs on null. The three replacements run in
    /// order, so a later pattern also sees text produced by an earlier one.
    /// </summary>
    internal static string Normalize(string text)
    {
      text = text ?? StringResources.B();
      return text.Replace(StringResources.Bp(), StringResources.BS()).Replace(StringResources.uj(), StringResources.Bs())
               .Replace(StringResources.BL(), StringResources.Bs());
    }

    /// Código canónico → etiqueta legible del panel; desconocido → tal cual.
    public static string Localize(string code)
    {
      // A null code skips the lookup and falls through to the StringResources.B() value at the
      // end.
      if (code != null)
      {
        Dictionary<string, string> map = labels;
        if (map == null)
        {
          // Dictionary.Add throws on a repeated key, so all 21 keys must be distinct or the first
          // Localize call fails with an ArgumentException.
          map = new Dictionary<string, string>(21);
          map.Add(StringResources.bTm(), StringResources.bTW());
          map.Add(StringResources.bTN(), StringResources.bTw());
          map.Add(StringResources.bTn(), StringResources.bTX());
          map.Add(StringResources.bTO(), StringResources.bTx());
          map.Add(StringResources.bTo(), StringResources.bTY());
          map.Add(StringResources.bTP(), StringResources.bTy());
          map.Add(StringResources.bTp(), StringResources.bTZ());
          map.Add(StringResources.bTQ(), StringResources.bTz());
          map.Add(StringResources.bTq(), StringResources.btA());
          map.Add(StringResources.bTR(), StringResources.bta());
          map.Add(StringResources.bTr(), StringResources.btB());
          map.Add(StringResources.BBy(), StringResources.btb());
          map.Add(StringResources.bTS(), StringResources.btC());
          map.Add(StringResources.bTs(), StringResources.btc());
          map.Add(StringResources.bTT(), StringResources.btD());
          map.Add(StringResources.bTt(), StringResources.btd());
          map.Add(StringResources.bTU(), StringResources.btE());
          map.Add(StringResources.bTu(), StringResources.bte());
          map.Add(StringResources.bTV(), StringResources.btF());
          map.Add(StringResources.bSr(), StringResources.btf());
          map.Add(StringResources.bTv(), StringResources.btG());
          // The map is published only after it is fully filled, so a reader never sees a partly
          // built map through this field.
          labels = map;
        }
        string label;
        if (map.TryGetValue(code, out label)) return label;
      }
      // Codes with no entry come back unchanged, so callers can pass any reason text through
      // Localize safely.
      return code ?? StringResources.B();
    }
  }

  // ══════════════════════════════════ CTX2 ═══════════════════════════════════
  /// Parámetros CTX2 con huella estable e identidad hash.
  public sealed class ContextGate
  {
    /// <summary>
    /// Every public field below goes into Describe, so any change to a value changes the
    /// fingerprint.
    /// </summary>
    public int FastPeriod = 5;
    public int SlowPeriod = 14;
    public int ShortWindow = 5;
    public double TickSize = 0.25;
    public double MaxSpread = 10.0;
    public int MediumWindow = 5;
    public VelneFenLib.Auto.ScCtx2Session Session;
    public string Label = StringResources.bto();
    public int FastWindow = 4;
    public int SlowWindow = 15;
    public int ConfirmBars = 20;
    public double MinRangePercent = 90.0;
    public double PriceLevel = double.NaN;
    public int StaleLimit;
    public int MaxScore = 65;

    /// Huella estable — mismo orden que el export.
    public string Describe()
    {
      // Doubles are written with the format from StringResources.Bew() in the invariant culture,
      // so the fingerprint does not depend on the machine's decimal separator. PriceLevel goes
      // through FormatNumber so that its default NaN gets a fixed text.
      CultureInfo culture = TradeReasons.InvariantFormat;
      return StringResources.btg() + FastPeriod + StringResources.btH() + SlowPeriod + StringResources.bth() + TickSize.ToString(StringResources.Bew(), culture) + StringResources.btI() + ShortWindow +
             StringResources.bti() + MaxSpread.ToString(StringResources.Bew(), culture) + StringResources.btJ() + MediumWindow + StringResources.btj() + Session + StringResources.btK() + Label + StringResources.btk() + FastWindow + StringResources.btL() + SlowWindow +
             StringResources.btl() + ConfirmBars + StringResources.btM() + MinRangePercent.ToString(StringResources.Bew(), culture) + StringResources.btm() + TradeReasons.FormatNumber(PriceLevel, StringResources.Bew()) + StringResources.btN() + StaleLimit + StringResources.btn() + MaxScore;
    }

    /// SHA-256 de la huella canónica; se formatean los primeros 8 bytes.
    public static string ComputeHash(string text)
    {
      // The SHA256 instance is disposed at the end of the using block, and each call makes its own
      // instance.
      using (var sha = System.Security.Cryptography.SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? StringResources.B()));
        var builder = new System.Text.StringBuilder();
        // Only the first 8 of the 32 hash bytes are used, each one formatted with the format from
        // StringResources.btO(). Two parameter sets that share those 8 bytes therefore get the
        // same identity.
        for (int index = 0; index < 8; index++) builder.Append(hash[index].ToString(StringResources.btO(), TradeReasons.InvariantFormat));
        return builder.ToString();
      }
    }
    /// <summary>
    /// Fingerprint is the hash of Describe, so the field order and formats in Describe decide the
    /// identity.
    /// </summary>
    public string Fingerprint() { return ComputeHash(Describe()); }
  }

  // ═══════════════════════════════ ATR (Wilder) ══════════════════════════════
  /// ATR Wilder con semilla SMA y cadena w=(w*(n-1)+TR)/n.
  public sealed class AtrTracker
  {
    /// <summary>
    /// AtrPeriod sets the close-delta span (AtrPeriod+1 closes). Period is the ATR smoothing
    /// length. The two are independent, so with the defaults Value spans 6 closes while ATR needs
    /// 14 true ranges before it exists.
    /// </summary>
    public int AtrPeriod = 5;
    public int Period = 14;
    public int ResetMinutes = 30;        // reinicio por hueco de timestamp (min)

    /// <summary>
    /// Rolling window holding at most AtrPeriod+1 closes, oldest first.
    /// </summary>
    private readonly System.Collections.Generic.List<double> closes = new System.Collections.Generic.List<double>();
    private double currentAtr = double.NaN;     // ATR actual
    private double prevClose = double.NaN;      // cierre previo
    private double seedSum;                     // acumulador de semilla
    private int seedCount;                      // TRs acumulados en semilla
    public DateTime LastTime = DateTime.MinValue;
    public double LastPrice = double.NaN;
    public string Note = StringResources.B();

    public void Reset() { closes.Clear(); currentAtr = double.NaN; prevClose = double.NaN; seedSum = 0.0; seedCount = 0;
                         LastTime = DateTime.MinValue; LastPrice = double.NaN; }

    public void Update(DateTime time, double high, double low, double close)
    {
      // Bars at or before the last accepted time are dropped, so duplicates and out-of-order bars
      // have no effect. A NaN or non-positive close is also dropped before any state changes.
      if (time <= LastTime || double.IsNaN(close) || close <= 0.0) return;
      // A gap longer than ResetMinutes clears only the close window and the previous close. The
      // seed sums and currentAtr carry across, so the ATR chain continues after the gap.
      if (LastTime != DateTime.MinValue && (time - LastTime).TotalMinutes > ResetMinutes) { closes.Clear(); prevClose = double.NaN; }
      LastTime = time;
      LastPrice = close;
      // TR barra a barra (primera del bloque: no cruza el hueco).
      double trueRange = double.IsNaN(prevClose) ? (high - low) : Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
      // The first Period true ranges are summed, and ATR becomes their mean once the count reaches
      // Period. After that each bar uses Wilder smoothing. Example with Period 14: ATR 2.0 and TR
      // 3.0 give (2.0*13+3.0)/14 ≈ 2.071.
      if (seedCount < Period) { seedSum += trueRange; seedCount++; if (seedCount == Period) currentAtr = seedSum / Period; }
      else currentAtr = (currentAtr * (Period - 1) + trueRange) / Period;
      // prevClose is set after the TR is computed, so each bar's TR uses the close of the bar
      // before it.
      prevClose = close;
      closes.Add(close);
      // Keeps the window at AtrPeriod+1 closes. For example, with AtrPeriod 5 and closes going
      // from 100 to 103 and ATR 1.5, Value is (103-100)/1.5 = 2.0.
      if (closes.Count > AtrPeriod + 1) closes.RemoveAt(0);
    }

    public double Atr { get { return currentAtr; } }
    /// Delta ATR-normalizado sobre los últimos cierres (AtrPeriod+1).
    public double Value { get { return closes.Count < AtrPeriod + 1 || double.IsNaN(currentAtr) || currentAtr <= 0.0 ? double.NaN : (closes[closes.Count - 1] - closes[0]) / currentAtr; } }
    /// Motivo bloqueante vigente ("" = válido): sin datos, ATR sin semilla,
    /// ATR≤0 o cierres insuficientes; cada causa tiene su propio motivo.
    public string Issue { get {
      // Checks run in a fixed order and the first failing one is the reported reason. Any
      // non-empty return means Value is NaN or should not be used.
      if (LastTime == DateTime.MinValue) return StringResources.btP();
      // While seeding, the text reports progress. For example, after 9 bars with Period 14 it
      // shows 14 and 9/14.
      if (double.IsNaN(currentAtr)) return StringResources.btp() + Period + StringResources.aM() + seedCount + StringResources.bi() + Period + StringResources.aN();
      if (currentAtr <= 0.0) return StringResources.btQ();
      if (closes.Count < AtrPeriod + 1) return StringResources.btq() + closes.Count + StringResources.bi() + (AtrPeriod + 1) + StringResources.aN();
      return StringResources.B(); } }

    /// Normalización operativa: +1/0/−1 frente a ±thr; 9 si no calculable.
    public static int Compare(double value, double threshold) { return double.IsNaN(value) ? 9 : (value > threshold ? 1 : (value < -threshold ? -1 : 0)); }
  }

  // ═════════════════════════════════ flujo ═══════════════════════════════════
  /// Cociente ponderado de las últimas barras de flujo; exige todas válidas.
  public sealed class FlowTracker
  {
    /// <summary>
    /// Number of most recent samples that Ratio needs. All of them must be present and valid.
    /// </summary>
    public int Window = 5;
    /// <summary>
    /// Each sample is a 3-slot array: validity flag (1 or 0), value and weight. Invalid samples
    /// store zeros but still take a window slot.
    /// </summary>
    private readonly System.Collections.Generic.List<double[]> samples = new System.Collections.Generic.List<double[]>(); // {valido, valor, peso}
    private readonly System.Collections.Generic.List<DateTime> times = new System.Collections.Generic.List<DateTime>();
    public DateTime LastTime = DateTime.MinValue;
    public string Note = StringResources.B();     // motivo vigente del input

    public void Reset() { samples.Clear(); times.Clear(); LastTime = DateTime.MinValue; Note = StringResources.B(); }

    public void Record(DateTime time, bool valid, double value, double weight, string issue)
    {
      // Only strictly newer timestamps are accepted, so a repeated bar time is ignored even if its
      // data differ.
      if (time <= LastTime) return;                       // solo barras nuevas
      // The gap limit here is fixed at 30 minutes and is not configurable like the ATR
      // ResetMinutes. Both lists are cleared together so they stay index-aligned.
      if (LastTime != DateTime.MinValue && (time - LastTime).TotalMinutes > 30.0) { samples.Clear(); times.Clear(); } // hueco > 30 min reinicia
      LastTime = time;
      // Note keeps only the issue of the latest recorded sample, so it can change while older
      // invalid samples are still in the window.
      Note = valid ? StringResources.B() : issue ?? StringResources.B();         // "" = base válida
      // An invalid sample is still stored, so it blocks Ratio until Window newer samples push it
      // out.
      samples.Add(new[] { valid ? 1.0 : 0.0, valid ? value : 0.0, valid ? weight : 0.0 });
      times.Add(time);
      // Samples and times are trimmed together to keep them aligned at Window entries.
      while (samples.Count > Window) { samples.RemoveAt(0); times.RemoveAt(0); }
    }

    /// Cociente 100·Σvalor/Σpeso de las válidas; NaN + motivo si no calculable.
    public double Ratio(out string issue)
    {
      issue = StringResources.B();
      // A window that is not yet full gives NaN with a count-of-Window message, so there is no
      // partial ratio after a reset or gap.
      if (samples.Count < Window) { issue = StringResources.btR() + samples.Count + StringResources.bi() + Window + StringResources.btr(); return double.NaN; }
      double sum = 0.0, weightSum = 0.0;
      int invalid = 0;
      foreach (var sample in samples)
      {
        // Any invalid sample is counted and skipped. The count is checked after the loop, so one
        // bad bar makes the whole ratio NaN.
        if (sample[0] < 1.0) { invalid++; continue; }
        sum += sample[1]; weightSum += sample[2];
      }
      // The message gives the invalid count against Window and adds the latest Note in brackets
      // only when Note is non-empty.
      if (invalid > 0) { issue = invalid + StringResources.gx() + Window + StringResources.btS() + (Note.Length > 0 ? StringResources.aM() + Note + StringResources.aN() : StringResources.B()); return double.NaN; }
      // A non-positive total weight would divide by zero or flip the sign, so it is reported as
      // its own reason.
      if (weightSum <= 0.0) { issue = StringResources.bts(); return double.NaN; }
      // Scaled to percent. For example, values 10, 20, -5, 15 and 10 with weight 100 each give
      // 100*50/500 = 10.
      return 100.0 * sum / weightSum;
    }

    /// Normalización operativa: +1/0/−1 frente a ±thr; 9 si no calculable.
    public static int Compare(double value, double threshold) { return double.IsNaN(value) ? 9 : (value > threshold ? 1 : (value < -threshold ? -1 : 0)); }
    /// <summary>
    /// Counts the valid samples now in the window, which can be below Window even when the window
    /// is full.
    /// </summary>
    public int ValidCount { get { int count = 0; foreach (var sample in samples) if (sample[0] >= 1.0) count++; return count; } }
  }

  // ══════════════════════════ estado de fuente de datos ══════════════════════
  public sealed class DataSource
  {
    public string Name = StringResources.B();
    public VelneFenLib.Auto.ScSrcState State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
    public string Detail = StringResources.B();
    public DateTime Timestamp = DateTime.MinValue;
    public double Age = double.NaN;
    public string Error = StringResources.B();

    /// <summary>
    /// Only OK and PARCIAL count as usable. CADUCADO, NO_CONFIGURADO and NO_DISPONIBLE do not.
    /// </summary>
    public bool Usable { get { return State == VelneFenLib.Auto.ScSrcState.OK || State == VelneFenLib.Auto.ScSrcState.PARCIAL; } }
    public string StatusText()
    {
      switch (State)
      {
        case VelneFenLib.Auto.ScSrcState.OK: return StringResources.btT();
        case VelneFenLib.Auto.ScSrcState.PARCIAL: return StringResources.bpg();
        case VelneFenLib.Auto.ScSrcState.CADUCADO: return StringResources.btt();
        case VelneFenLib.Auto.ScSrcState.NO_CONFIGURADO: return StringResources.btU();
        // Every state not listed above, including the NO_DISPONIBLE default, gets the same text.
        default: return StringResources.aAT();
      }
    }
    public string Summary()
    {
      // Name and status always appear. Detail, timestamp and error are added only when they are
      // set, and the timestamp is formatted in the invariant culture.
      return Name + StringResources.LP() + StatusText() +
        (Detail.Length > 0 ? StringResources.hE() + Detail : StringResources.B()) +
        (Timestamp != DateTime.MinValue ? StringResources.btu() + Timestamp.ToString(StringResources.adi(), TradeReasons.InvariantFormat) : StringResources.B()) +
        (Error.Length > 0 ? StringResources.a() + Error : StringResources.B());
    }
    /// <summary>
    /// Every field is a string, enum, DateTime or double, so the memberwise copy shares no mutable
    /// state with the original.
    /// </summary>
    public DataSource Copy() { return (DataSource)MemberwiseClone(); }
  }

  // ══════════════════════════ perfil de volumen ══════════════════════════════
  public sealed class DepthLevel
  {
    /// <summary>
    /// Price range covered by one bucket. PriceHigh is the last tick inside the bucket, not the
    /// start of the next bucket.
    /// </summary>
    public double PriceLow, PriceHigh;
    public double BuyVolume, SellVolume;
    public double BuyPercent, SellPercent;
    public bool BuySignal, SellSignal;
  }

  /// <summary>
  /// Read-only result of VolumeProfile2.Snapshot, built fresh on each call.
  /// </summary>
  public sealed class ProfileSnapshot
  {
    public double TotalVolume, NeutralVolume;
    public readonly System.Collections.Generic.List<DepthLevel> Levels = new System.Collections.Generic.List<DepthLevel>();
    public int BuyLevelCount, SellLevelCount;
    public double BuyValueArea = double.NaN, SellValueArea = double.NaN; // percentil por lado (NaN si insuficientes)
    /// <summary>
    /// True when either side has at least MinLevelCount buckets with volume. The other side may
    /// still have NaN for its value area.
    /// </summary>
    public bool HasProfile;                     // algún lado completo
    public DateTime WindowStart, Time;
    public string Status = StringResources.B();     // "" si hay perfil
  }

  /// <summary>
  /// Rolling time window of aggressor-classified trade volume, bucketed by price. All state changes
  /// and reads happen under one lock.
  /// </summary>
  public sealed class VolumeProfile2
  {
    /// <summary>
    /// TickSize and TicksPerBucket set the bucket height. Changing them while trades are queued
    /// makes new trades fall into buckets of another size.
    /// </summary>
    public double TickSize = 0.25;
    public int TicksPerBucket = 4;
    public int WindowMinutes = 15;
    public int MinLevelCount = 20;
    public double ValueAreaPercent = 90.0;

    /// <summary>
    /// Each event keeps what Prune needs to undo it: time in ticks stored as a double, bucket,
    /// direction and volume. Neutral trades use bucket 0 and direction 0.
    /// </summary>
    private readonly System.Collections.Generic.Queue<double[]> events = new System.Collections.Generic.Queue<double[]>(); // {ts,bucket,dir(+1/-1/0),vol}
    /// <summary>
    /// Only directional volume goes into buckets. Slot 0 holds buyer-initiated volume and slot 1
    /// holds seller-initiated volume.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, double[]> buckets = new System.Collections.Generic.Dictionary<long, double[]>(); // bucket → {compra, venta}
    private double neutralVolume;        // Σ volumen neutro
    private double totalVolume;          // Σ volumen total en ventana
    public DateTime LastTime = DateTime.MinValue;
    /// <summary>
    /// Lock object shared by Reset, AddTrade and Snapshot, so a snapshot never sees a half-applied
    /// trade or prune.
    /// </summary>
    private readonly object sync = new object();

    public void Reset() { lock (sync) { events.Clear(); buckets.Clear(); neutralVolume = 0; totalVolume = 0; LastTime = DateTime.MinValue; } }

    /// Alto de un bucket en precio: TickSize por TicksPerBucket (al menos 1).
    public double Step { get { return TickSize * Math.Max(1, TicksPerBucket); } }

    /// <summary>
    /// The small epsilon keeps prices that sit exactly on a bucket boundary from dropping a bucket
    /// through rounding. With TickSize 0.25 and 4 ticks per bucket, a price of 4500.75 goes to
    /// bucket 4500 and 4501.00 goes to bucket 4501.
    /// </summary>
    private long BucketOf(double price) { double bucketSize = TickSize * Math.Max(1, TicksPerBucket); return (long)Math.Floor(price / bucketSize + 1e-9); }

    /// Prune previo al ts entrante: la ventana está al día antes de añadir la operación.
    public void AddTrade(DateTime time, double price, double volume, double bid, double ask)
    {
      // Trades with zero or negative volume or price are ignored entirely, including for the
      // total.
      if (volume <= 0.0 || price <= 0.0) return;
      // A trade at or above the ask is buyer-initiated and one at or below the bid is
      // seller-initiated. If bid or ask is non-positive, that side is not used, and anything
      // between them counts as neutral.
      int direction = (ask > 0.0 && price >= ask) ? 1 : (bid > 0.0 && price <= bid) ? -1 : 0;
      lock (sync)
      {
        // Pruning against the incoming trade time keeps the window current before the new volume
        // is added.
        Prune(time);
        LastTime = time;
        totalVolume += volume;           // Σ volumen total (con dirección y neutro)
        // Neutral volume counts toward the total but goes into no bucket. It is still queued so
        // that Prune can subtract it later.
        if (direction == 0) { neutralVolume += volume; events.Enqueue(new[] { (double)time.Ticks, 0, 0.0, volume }); return; }
        long bucket = BucketOf(price);
        double[] counts;
        // A bucket is created the first time directional volume lands in it.
        if (!buckets.TryGetValue(bucket, out counts)) { counts = new double[2]; buckets[bucket] = counts; }
        if (direction > 0) counts[0] += volume; else counts[1] += volume;
        events.Enqueue(new[] { (double)time.Ticks, bucket, direction, volume });
      }
    }

    private void Prune(DateTime time)
    {
      // Events older than WindowMinutes before the given time expire. An event exactly at the
      // cutoff stays because the comparison is strict.
      long cutoff = time.AddMinutes(-WindowMinutes).Ticks;
      // The queue is in arrival order, so pruning stops at the first event that is not expired.
      // This assumes trades arrive in time order.
      while (events.Count > 0 && events.Peek()[0] < cutoff)
      {
        double[] expired = events.Dequeue();
        totalVolume -= expired[3];
        // Neutral events only lower the neutral and total sums, since they have no bucket.
        if (expired[2] == 0.0) { neutralVolume -= expired[3]; continue; }
        long bucket = (long)expired[1];
        double[] counts;
        if (buckets.TryGetValue(bucket, out counts))
        {
          if (expired[2] > 0) counts[0] -= expired[3]; else counts[1] -= expired[3];
          // A bucket is removed once both sides are effectively zero, so floating leftovers do not
          // keep empty levels in the snapshot.
          if (counts[0] <= 1e-9 && counts[1] <= 1e-9) buckets.Remove(bucket);
        }
      }
      // Repeated add and subtract can leave small negative sums, which are clamped to zero.
      if (totalVolume < 0) totalVolume = 0;                  // acumulador puede arrastrar deriva
      if (neutralVolume < 0) neutralVolume = 0;
    }

    /// Percentil por índice ceil(p%·N)−1 sobre la lista ordenada; NaN si vacía.
    private static double Percentile(System.Collections.Generic.List<double> values, double percent)
    {
      // An empty list gives NaN. Snapshot avoids this case by calling only for complete sides.
      if (values.Count == 0) return double.NaN;
      values.Sort();
      // Nearest-rank index. For example, 20 values at 90% give ceil(18)-1 = 17, the 18th smallest.
      // The clamps keep 0% and 100% inside the list.
      int index = (int)Math.Ceiling(percent / 100.0 * values.Count) - 1;
      if (index < 0) index = 0;
      if (index >= values.Count) index = values.Count - 1;
      return values[index];
    }

    /// Estado de la ventana al ts dado (prune primero). Un lado es completo
    /// cuando tiene al menos MinLevelCount buckets con volumen.
    public ProfileSnapshot Snapshot(DateTime time)
    {
      // The snapshot prunes to the requested time, so reading it also changes the window.
      var snapshot = new ProfileSnapshot();
      lock (sync)
      {
        Prune(time);
        snapshot.TotalVolume = totalVolume;
        snapshot.NeutralVolume = neutralVolume;
        snapshot.Time = time;
        snapshot.WindowStart = time.AddMinutes(-WindowMinutes);
        double bucketSize = TickSize * Math.Max(1, TicksPerBucket);
        var buyVolumes = new System.Collections.Generic.List<double>();
        var sellVolumes = new System.Collections.Generic.List<double>();
        // Keys are sorted so that Levels come out in ascending price order.
        var keys = new System.Collections.Generic.List<long>(buckets.Keys);
        keys.Sort();
        foreach (long key in keys)
        {
          double[] counts = buckets[key];
          if (counts[0] > 0) buyVolumes.Add(counts[0]);
          if (counts[1] > 0) sellVolumes.Add(counts[1]);
        }
        snapshot.BuyLevelCount = buyVolumes.Count;
        snapshot.SellLevelCount = sellVolumes.Count;
        // Each side is judged on its own. Only a side with at least MinLevelCount non-zero buckets
        // gets a value area and can raise signals.
        bool buyComplete = buyVolumes.Count >= MinLevelCount, sellComplete = sellVolumes.Count >= MinLevelCount;
        snapshot.HasProfile = buyComplete || sellComplete;
        // Percentile sorts the list it receives, so it is given a copy.
        snapshot.BuyValueArea = buyComplete ? Percentile(new System.Collections.Generic.List<double>(buyVolumes), ValueAreaPercent) : double.NaN;
        snapshot.SellValueArea = sellComplete ? Percentile(new System.Collections.Generic.List<double>(sellVolumes), ValueAreaPercent) : double.NaN;
        double buyTotal = 0, sellTotal = 0;           // totales de lado para los porcentajes
        // Side totals are the denominators for each level's percentage of its side's volume.
        foreach (long key in keys) { buyTotal += buckets[key][0]; sellTotal += buckets[key][1]; }
        foreach (long key in keys)
        {
          double[] counts = buckets[key];
          // PriceLow is the bucket index times the bucket height. For example, bucket 4500 with a
          // height of 1.0 and a tick of 0.25 covers 4500.00 to 4500.75.
          DepthLevel level = new DepthLevel { PriceLow = key * bucketSize, PriceHigh = key * bucketSize + bucketSize - TickSize, BuyVolume = counts[0], SellVolume = counts[1],
                         BuyPercent = buyTotal > 0 ? 100.0 * counts[0] / buyTotal : 0, SellPercent = sellTotal > 0 ? 100.0 * counts[1] / sellTotal : 0 };
          // Strictly greater than the percentile value, so with 20 distinct bucket volumes at 90%
          // only the top 2 are flagged. Ties at the threshold are not flagged.
          level.BuySignal = buyComplete && counts[0] > snapshot.BuyValueArea;   // umbral estricto
          level.SellSignal = sellComplete && counts[1] > snapshot.SellValueArea;
          snapshot.Levels.Add(level);
        }
        // When neither side is complete, the status reports the larger side's bucket count against
        // MinLevelCount.
        if (!snapshot.HasProfile) snapshot.Status = StringResources.btV() + Math.Max(buyVolumes.Count, sellVolumes.Count) + StringResources.gx() + MinLevelCount + StringResources.btv();
      }
      return snapshot;
    }
  }

  // ═════════════════════════════ profundidad ═════════════════════════════════
  public sealed class DepthEvent
  {
    public int Side;                     // lado (+1/-1)
    public double Price;
    public long Size;
    /// <summary>
    /// FirstSeen resets when the price at a position changes. LastSeen moves on every update to
    /// that position.
    /// </summary>
    public DateTime FirstSeen, LastSeen;
    public int Count;                    // updates
    public double AgeSeconds, SecondsSinceFirst; // calculados en el snapshot
    public bool IsLarge;                 // se fija por snapshot
  }

  /// <summary>
  /// Mirror of the order book built from positional insert, update and delete messages. Each side
  /// is a list indexed by book position, and every method locks the same object.
  /// </summary>
  public sealed class DepthBook
  {
    private readonly object sync = new object();
    private readonly System.Collections.Generic.List<DepthEvent> bids = new System.Collections.Generic.List<DepthEvent>();
    private readonly System.Collections.Generic.List<DepthEvent> asks = new System.Collections.Generic.List<DepthEvent>();
    /// <summary>
    /// MaxDepth only grows, and Reset does not clear it or Version.
    /// </summary>
    public int MaxDepth;                 // posición máxima vista + 1
    public long Version;                 // updates totales
    public DateTime LastUpdate = DateTime.MinValue;
    /// <summary>
    /// Set once both sides have at least one level and cleared only by Reset, so a side that
    /// empties later does not clear it.
    /// </summary>
    public bool IsPopulated;             // ambos lados con niveles (bid Y ask)
    public string Status = StringResources.btX();
    public readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Reset clears the levels but keeps Version, MaxDepth, LastUpdate and Log. A null status is
    /// replaced by the StringResources.Eb() value.
    /// </summary>
    public void Reset(string status) { lock (sync) { bids.Clear(); asks.Clear(); IsPopulated = false; Status = status ?? StringResources.Eb(); } }

    /// Aplica la operación tal como va llegando; un update con el mismo
    /// precio conserva la antigüedad del nivel.
    public void Apply(int side, VelneFenLib.Auto.ScDepthOp operation, int position, double price, long size, DateTime time)
    {
      // Side 0 and negative positions are ignored before any counters change.
      if (side == 0 || position < 0) return;
      lock (sync)
      {
        // Any positive side goes to bids and any negative side goes to asks.
        var book = side > 0 ? bids : asks;
        Version++;
        LastUpdate = time;
        // MaxDepth tracks the deepest position seen in any message, including deletes that remove
        // nothing.
        if (position + 1 > MaxDepth) MaxDepth = position + 1;
        if (operation == VelneFenLib.Auto.ScDepthOp.Insert)
        {
          // An insert past the end is clamped to an append, so a position gap does not throw.
          if (position > book.Count) position = book.Count;
          book.Insert(position, new DepthEvent { Side = side, Price = price, Size = size, FirstSeen = time, LastSeen = time, Count = 1 });
        }
        else if (operation == VelneFenLib.Auto.ScDepthOp.Update)
        {
          // An update past the end appends a new level instead of failing.
          if (position >= book.Count) { book.Add(new DepthEvent { Side = side, Price = price, Size = size, FirstSeen = time, LastSeen = time, Count = 1 }); }
          else
          {
            DepthEvent level = book[position];
            // A new price at the same position counts as a new level, so its age, size and update
            // count restart.
            if (Math.Abs(level.Price - price) > 1e-9) { level.Price = price; level.FirstSeen = time; level.Size = size; level.Count = 1; }
            else
            {
              // tamaño decreciente al mismo precio: solo se registra en el log.
              if (size < level.Size)
              {
                Log.Add(time.ToString(StringResources.adi(), TradeReasons.InvariantFormat) + StringResources.Bs() + (side > 0 ? StringResources.btw() : StringResources.btW()) + price.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.Bs() + level.Size + StringResources.bV() + size);
                // The log is capped at 50 entries by dropping the oldest.
                if (Log.Count > 50) Log.RemoveAt(0);   // tope de log: una tormenta descarga acotado
              }
              // A same-price update keeps FirstSeen, so the level's age counts from when that
              // price first appeared at that position.
              level.Size = size; level.Count++;
            }
            level.LastSeen = time;
          }
        }
        else if (position < book.Count) book.RemoveAt(position);
        // Leaving the initial status for the StringResources.B() value happens once, the first
        // time both sides hold levels.
        if (!IsPopulated && bids.Count > 0 && asks.Count > 0) { IsPopulated = true; Status = StringResources.B(); }
      }
    }

    /// Snapshot ordenado (bid, ask) con campos derivados calculados en lectura.
    public System.Collections.Generic.List<DepthEvent> Snapshot(DateTime now, double largeSize, int minSeconds)
    {
      var result = new System.Collections.Generic.List<DepthEvent>();
      lock (sync)
      {
        // Until both sides have been seen the list is empty, so callers cannot tell an unpopulated
        // book from an empty one by the list alone.
        if (!IsPopulated) return result;            // sin snapshot válido no hay niveles
        // Bids come first, then asks, each in book-position order, and each entry is a fresh copy
        // that the caller may change.
        foreach (var book in new[] { bids, asks })
          foreach (DepthEvent source in book)
          {
            DepthEvent copy = new DepthEvent { Side = source.Side, Price = source.Price, Size = source.Size, FirstSeen = source.FirstSeen, LastSeen = source.LastSeen,
                          Count = source.Count, AgeSeconds = (now - source.LastSeen).TotalSeconds, SecondsSinceFirst = (now - source.FirstSeen).TotalSeconds };
            // A NaN largeSize turns the flag off. For example, size 300 against largeSize 250,
            // first seen 12 s ago with minSeconds 10, is large.
            copy.IsLarge = !double.IsNaN(largeSize) && copy.Size >= largeSize && copy.SecondsSinceFirst >= minSeconds;
            result.Add(copy);
          }
      }
      return result;
    }

    /// <summary>
    /// Reads both counts under the lock, so the sum matches one consistent book state.
    /// </summary>
    public int Count { get { lock (sync) return bids.Count + asks.Count; } }
  }

  // ═════════════════════════════ riesgo ══════════════════════════════════════
  public sealed class RiskParameters
  {
    public double StopAtr = 2.0, TargetAtr = 4.0;
    public double TrailAtr = 4.0, MaxAtr = 8.0;
    public int EntryConfirmBars = 3;
    public int ExitBars = 2;
    public int MaxTrades = 5;
    public int CooldownMinutes = 120;
    public bool IsRearmed;

    public string Describe()
    {
      // The field order is fixed. The StringResources.bUa() text is appended only when IsRearmed
      // is false.
      return StringResources.btx() + StopAtr + StringResources.btY() + TargetAtr + StringResources.bi() + EntryConfirmBars + StringResources.bty() + ExitBars +
             StringResources.btZ() + TrailAtr + StringResources.btz() + MaxAtr + StringResources.bi() + MaxTrades + StringResources.bUA() + CooldownMinutes + StringResources.bj() + (IsRearmed ? StringResources.B() : StringResources.bUa());
    }
  }

  // ═════════════════════════════ zonas ═══════════════════════════════════════
  public sealed class ZoneSignal
  {
    public string Symbol = StringResources.B();
    public int Version = 1;
    public string Timeframe = StringResources.B();
    public int Sequence;
    public DateTime Updated = DateTime.MinValue;
    public string Source = StringResources.B();
    public string Reason = StringResources.B();
    public double Bottom, Top;
    public VelneFenLib.Auto.ScZ2State State;
    public double Strength, Midpoint;
    public DateTime Created;
    public DateTime Expires;
    /// <summary>
    /// Internal counters and indexes with -1 meaning "not set", for use by zone logic inside this
    /// assembly.
    /// </summary>
    internal int TouchCount, BarsAlive, MaxBars;
    internal int lastIndex = -1, anchorIndex = -1;
    internal bool IsConfirmed;

    /// Viva = estado no terminal.
    public bool Live { get { return State != VelneFenLib.Auto.ScZ2State.INVALIDADA && State != VelneFenLib.Auto.ScZ2State.CADUCADA && State != VelneFenLib.Auto.ScZ2State.ACEPTACION_FUERA; } }

    public string Describe()
    {
      // Bottom and Top are formatted in the invariant culture with the StringResources.Bq()
      // format, and the state enum is added by name.
      return Symbol + StringResources.Bbo() + Version + StringResources.Bs() + Timeframe + StringResources.Bs() + Bottom.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.dr() +
             Top.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.Bs() + State;
    }
    /// <summary>
    /// All fields are values or strings, so the clone can be changed without touching the original.
    /// </summary>
    public ZoneSignal Clone() { return (ZoneSignal)MemberwiseClone(); }
  }
}
