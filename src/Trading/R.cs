/*
 * Holds the data records for orders, executions, lots, positions and risk settings, plus static
 * helpers that format numbers, snap prices to ticks, label order states and roles, and choose an
 * order type from a price against the quote. Position2 groups PositionLot entries, and its totals
 * walk those lots while averaging and symbol summaries go to PositionMath. PositionMath.Evaluate
 * does the central computation: it prices every lot with positive quantity at a scenario price and
 * an optional stop, applies the CostModel's commissions, margins and slippage ticks, and fills a
 * ScenarioOutcome. The exit, add-quantity and new-lot helpers build a fresh lot list from the
 * position's lots plus one synthetic lot and call Evaluate again, so the position's own list is
 * not changed. Display text comes from Resources.StringResources methods.
 */
namespace Trading {
using System;
using VelneFenLib.MCEPro;

/// <summary>
/// Plain quote and order descriptor with public fields and no behaviour. Text fields start from
/// resource strings and Tag uses a different resource method from the rest.
/// </summary>
public class OrderRecord
{
  public MpOppKind Kind;

  public int Revision;

  public string Symbol = Resources.StringResources.B();

  public string Name = Resources.StringResources.B();

  public string Exchange = Resources.StringResources.B();

  public string Currency = Resources.StringResources.B();

  public string Description = Resources.StringResources.B();

  public string Tag = Resources.StringResources.Bdb();

  /// <summary>
  /// Bid, ask and last start as NaN rather than 0, so an unset price can be told apart from a real
  /// zero. NaN fails every comparison, so code comparing these fields has to test IsNaN first.
  /// </summary>
  public double BidPrice = double.NaN;

  public double AskPrice = double.NaN;

  public double LastPrice = double.NaN;

  public string Group = Resources.StringResources.B();

  public string Region = Resources.StringResources.B();

  public DateTime Timestamp;

  /// <summary>
  /// Defaults to DateTime.MaxValue, so any real time compared against it counts as not yet reached
  /// until a caller sets a value.
  /// </summary>
  public DateTime ExpiresAt = DateTime.MaxValue;

  public string Reference = Resources.StringResources.B();
}
}
namespace Trading {
using System;
using VelneFenLib.MCEPro;

/// <summary>
/// Turns MpOrderState values into display text and marks which states still count as active.
/// </summary>
public static class OrderStateText
{
  /// <summary>
  /// Each of the six listed states has its own label. PendingSubmit and any other value fall to the
  /// default label.
  /// </summary>
  public static string StateLabel(MpOrderState state)
  {
    switch (state)
    {
      case MpOrderState.Rejected: return Resources.StringResources.Btr();
      case MpOrderState.Cancelled: return Resources.StringResources.BtS();
      case MpOrderState.PartFilled: return Resources.StringResources.Bts();
      case MpOrderState.Filled: return Resources.StringResources.StringAt6077();
      case MpOrderState.Working: return Resources.StringResources.BtT();
      case MpOrderState.Submitted: return Resources.StringResources.Btt();
      default: return Resources.StringResources.BtU();
    }
  }

  /// <summary>
  /// True for PendingSubmit, Submitted, Working and PartFilled. Filled, Cancelled, Rejected and any
  /// other value return false. Order2.Live delegates here.
  /// </summary>
  public static bool IsLive(MpOrderState state)
  {
    return state == MpOrderState.PendingSubmit || state == MpOrderState.Submitted || state == MpOrderState.Working || state == MpOrderState.PartFilled;
  }
}
}
namespace Trading {
using System;
using System.Globalization;

/// <summary>
/// Every formatter uses the invariant culture, so the decimal separator does not depend on the
/// machine's culture. Most return the Ba() text for NaN, while FormatDecimal and FormatGeneral
/// return B().
/// </summary>
public static class NumberFormat
{
  private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

  /// <summary>
  /// The decimal count is the number of times the tick must be multiplied by 10 before it becomes
  /// whole, capped at 6 and never below 2. For a tick of 0.25: 2.5, then 25, giving 2 decimals. For
  /// 0.03125 it takes 5 steps, giving 5. A tick that is zero, negative or NaN skips the loop and
  /// keeps 2. The resource prefix followed by the count forms the numeric format string.
  /// </summary>
  public static string FormatToTick(double value, double tickSize)
  {
    int decimals;
    double step;
    if (double.IsNaN(value))
      return Resources.StringResources.Ba();
    decimals = 2;
    step = tickSize;
    if (step > 0)
    {
      decimals = 0;
      // The 1E-09 tolerance absorbs the floating-point error that builds up when step is
      // multiplied by 10. The cap of 6 stops the loop for ticks that never become whole, such as
      // one third.
      while (decimals < 6 && System.Math.Abs(System.Math.Round(step) - step) > 1E-09)
      {
        step *= 10;
        decimals++;
      }
      decimals = System.Math.Max(decimals, 2);
    }
    return value.ToString(Resources.StringResources.BNC() + decimals, Invariant);
  }

  /// <summary>
  /// Math.Round rounds exact halves to even by default, so 2.5 prints as 2 and 3.5 as 4.
  /// </summary>
  public static string FormatRounded(double value)
  {
    if (!double.IsNaN(value))
      return System.Math.Round(value).ToString(Resources.StringResources.aCf(), Invariant);
    return Resources.StringResources.Ba();
  }

  /// <summary>
  /// The prefix is chosen from the rounded value. For -0.4, Math.Round gives negative zero, which
  /// is neither above nor below 0, so it takes the zero prefix B() rather than the negative one.
  /// </summary>
  public static string FormatSigned(double value)
  {
    double rounded;
    if (double.IsNaN(value))
      return Resources.StringResources.Ba();
    rounded = System.Math.Round(value);
    return (rounded > 0 ? Resources.StringResources.HK() : rounded < 0 ? Resources.StringResources.Ba() : Resources.StringResources.B()) + System.Math.Abs(rounded).ToString(Resources.StringResources.aCf(), Invariant);
  }

  /// <summary>
  /// Unlike FormatSigned, the prefix comes from the unrounded value, and the magnitude is printed
  /// with the Bq() format without rounding.
  /// </summary>
  public static string FormatSignedPrice(double value)
  {
    if (!double.IsNaN(value))
      return (value > 0 ? Resources.StringResources.HK() : value < 0 ? Resources.StringResources.Ba() : Resources.StringResources.B()) + System.Math.Abs(value).ToString(Resources.StringResources.Bq(), Invariant);
    return Resources.StringResources.Ba();
  }

  /// <summary>
  /// The magnitude is rounded but the prefix is chosen from the unrounded value, so -0.4 gets the
  /// negative prefix in front of a magnitude of 0.
  /// </summary>
  public static string FormatSignedRounded(double value)
  {
    if (!double.IsNaN(value))
      return (value > 0 ? Resources.StringResources.HK() : value < 0 ? Resources.StringResources.Ba() : Resources.StringResources.B()) + System.Math.Abs(System.Math.Round(value)).ToString(Resources.StringResources.BR(), Invariant);
    return Resources.StringResources.Ba();
  }

  /// <summary>
  /// Infinity is rejected as well as NaN, so both return the Ba() text.
  /// </summary>
  public static string FormatPlain(double value)
  {
    if (!double.IsNaN(value) && !double.IsInfinity(value))
      return value.ToString(Resources.StringResources.Bq(), Invariant);
    return Resources.StringResources.Ba();
  }

  /// <summary>
  /// Zero takes the positive prefix because the test is &gt;= 0. The Ll() suffix is added only to
  /// finite values, so NaN and infinity return Ba() with no suffix.
  /// </summary>
  public static string FormatSignedWithSuffix(double value)
  {
    if (!double.IsNaN(value) && !double.IsInfinity(value))
      return (value >= 0 ? Resources.StringResources.HK() : Resources.StringResources.Ba()) + System.Math.Abs(value).ToString(Resources.StringResources.Bq(), Invariant) + Resources.StringResources.Ll();
    return Resources.StringResources.Ba();
  }

  /// <summary>
  /// Position2.Key and DescribeStopRange use this, so a NaN price adds the B() text to those
  /// strings instead of a number.
  /// </summary>
  public static string FormatDecimal(double value)
  {
    if (!double.IsNaN(value))
      return value.ToString(Resources.StringResources.ql(), Invariant);
    return Resources.StringResources.B();
  }

  public static string FormatGeneral(double value)
  {
    if (!double.IsNaN(value))
      return value.ToString(Resources.StringResources.Bq(), Invariant);
    return Resources.StringResources.B();
  }
}
}
namespace Trading {
using System;

/// <summary>
/// The field defaults match CreateStandard: point value 20, tick 0.25 and the CF() symbol.
/// CreateMini keeps the same tick with point value 2.
/// </summary>
public sealed class ContractSpec
{
  public string Symbol = Resources.StringResources.CF();

  public double PointValue = 20;

  public double TickSize = 0.25;

  public static ContractSpec CreateStandard()
  {
    return new ContractSpec{Symbol = Resources.StringResources.CF(), PointValue = 20, TickSize = 0.25};
  }

  public static ContractSpec CreateMini()
  {
    return new ContractSpec{Symbol = Resources.StringResources.PY(), PointValue = 2, TickSize = 0.25};
  }

  /// <summary>
  /// For the standard spec, 4 ticks give 4 × 0.25 × 20 = 20, and for the mini spec they give 2.
  /// Negative tick counts give negative values.
  /// </summary>
  public double ValueForTicks(int ticks)
  {
    // Returns ticks times TickSize times PointValue.
    return ticks * TickSize * PointValue;
  }
}
}
namespace Trading {
using System;
using System.Collections.Generic;

/// <summary>
/// Per-symbol commission and margin tables plus slippage tick counts, all read by
/// PositionMath.Evaluate. The slippage counts start at 0 and IncludeUnfilledRisk starts false until
/// a caller sets them.
/// </summary>
public sealed class CostModel
{
  public readonly Dictionary<string, double> Commissions = new Dictionary<string, double>();

  public double StopSlippageTicks;

  public double MarketSlippageTicks;

  public double ExitSlippageTicks;

  public bool IncludeUnfilledRisk;

  public readonly Dictionary<string, double> Margins = new Dictionary<string, double>();

  /// <summary>
  /// A null symbol is swapped for the B() key because Dictionary lookups throw on a null key. A
  /// symbol with no entry costs 0 commission.
  /// </summary>
  public double CommissionFor(string symbol)
  {
    double value;
    if (!Commissions.TryGetValue(symbol ?? Resources.StringResources.B(), out value))
      return 0;
    return value;
  }

  /// <summary>
  /// Returns -1 for a missing symbol. Evaluate treats any negative result as "no margin" and falls
  /// back to the commission branch, so a stored margin of 0 still takes the margin branch.
  /// </summary>
  public double MarginFor(string symbol)
  {
    double value;
    if (!Margins.TryGetValue(symbol ?? Resources.StringResources.B(), out value))
      return -1;
    return value;
  }

  /// <summary>
  /// Only the two standard symbols, CF() and PY(), get margins. Commissions stay empty and slippage
  /// stays 0.
  /// </summary>
  public static CostModel CreateWithMargins(double standardMargin, double miniMargin)
  {
    CostModel model = new CostModel();
    model.Margins[Resources.StringResources.CF()] = standardMargin;
    model.Margins[Resources.StringResources.PY()] = miniMargin;
    return model;
  }
}
}
namespace Trading {
using System;

public static class PriceMath
{
  /// <summary>
  /// Snaps to the nearest tick, with exact halves going to the even tick count. For example,
  /// 100.125 with a 0.25 tick is 400.5 ticks, which rounds to 400 and gives 100.0. A NaN price, or
  /// a tick that is not positive (including NaN), returns the price unchanged.
  /// </summary>
  public static double RoundToTick(double price, double tickSize)
  {
    if (double.IsNaN(price) || !(tickSize > 0))
      return price;
    return System.Math.Round(price / tickSize) * tickSize;
  }

  /// <summary>
  /// A positive direction floors to the tick below and a negative one ceils to the tick above. With
  /// a 0.25 tick, 100.30 is 401.2 ticks, giving 100.25 going up and 100.5 going down. The 1E-07
  /// nudge keeps a price already on a tick, which may divide to 400.9999999, from slipping a tick.
  /// Rounding to 8 places removes noise from the multiplication. A direction of 0 falls back to the
  /// nearest tick.
  /// </summary>
  public static double RoundToTick(double price, double tickSize, int direction)
  {
    double ticks;
    double rounded;
    if (double.IsNaN(price) || !(tickSize > 0) || direction == 0)
      return RoundToTick(price, tickSize);
    ticks = price / tickSize;
    rounded = direction > 0 ? System.Math.Floor(ticks + 1E-07) : System.Math.Ceiling(ticks - 1E-07);
    return System.Math.Round(rounded * tickSize, 8);
  }
}
}
namespace Trading {
using System;

public static class ProtectiveOrders
{
  /// <summary>
  /// Null-safe wrapper around Order2.Protective, which is true only for the Stop and Target roles.
  /// </summary>
  public static bool IsProtective(Order2 order)
  {
    return order != null && order.Protective;
  }
}
}
namespace Trading {
using System;
using VelneFenLib.MCEPro;

public static class OrderTypeResolver
{
  /// <summary>
  /// The checks run in a fixed order: forceMarket first, then a reference-price comparison when
  /// there is no quote at all, then a comparison against the bid/ask band. With a one-sided quote,
  /// the missing side is replaced by the other side, so the band collapses to a single price. A
  /// crossed quote is swapped so that low is always at or below high.
  /// </summary>
  public static MpOrderType ResolveOrderType(int direction, double price, double referencePrice, double bid, double ask, bool forceMarket)
  {
    double distance;
    double low;
    double high;
    double swap;
    if (forceMarket)
      return MpOrderType.Market;
    if (double.IsNaN(bid) && double.IsNaN(ask))
    {
      if (double.IsNaN(referencePrice) || double.IsNaN(price))
        return MpOrderType.Limit;
      // The distance is signed by direction. For a buy with a reference of 100, a price of 99
      // gives -1 and a Limit order, 101 gives +1 and a StopMarket order, and a price within 1E-09
      // of 100 gives Market. If either price is NaN, the result is Limit.
      distance = (price - referencePrice) * direction;
      if (System.Math.Abs(distance) < 1E-09)
        return MpOrderType.Market;
      if (distance < 0)
        return MpOrderType.Limit;
      return MpOrderType.StopMarket;
    }
    low = double.IsNaN(bid) ? ask : bid;
    high = double.IsNaN(ask) ? bid : ask;
    if (high < low)
    {
      swap = high;
      high = low;
      low = swap;
    }
    // For a buy with bid 100 and ask 100.25: 99.75 gives Limit, 100.25 gives Market and 100.5
    // gives StopMarket. A direction of zero or below takes the mirrored sell rules. A NaN price
    // fails every comparison here and ends as StopMarket.
    if (direction > 0)
    {
      if (price <= low + 1E-09)
        return MpOrderType.Limit;
      if (price <= high + 1E-09)
        return MpOrderType.Market;
      return MpOrderType.StopMarket;
    }
    if (price >= high - 1E-09)
      return MpOrderType.Limit;
    if (price >= low - 1E-09)
      return MpOrderType.Market;
    return MpOrderType.StopMarket;
  }

  /// <summary>
  /// Returns text only for stop types, and only when a buy stop sits at or below the ask or a sell
  /// stop sits at or above the bid, within 1E-09. If the relevant quote side is NaN, it returns
  /// null.
  /// </summary>
  public static string DescribeStopRange(int direction, MpOrderType type, double stopPrice, double bid, double ask)
  {
    if (type != MpOrderType.StopMarket && type != MpOrderType.StopLimit)
      return null;
    if (direction > 0 && !double.IsNaN(ask) && stopPrice <= ask + 1E-09)
      return Resources.StringResources.Btu() + NumberFormat.FormatDecimal(stopPrice) + Resources.StringResources.BtV() + NumberFormat.FormatDecimal(ask);
    if (direction < 0 && !double.IsNaN(bid) && stopPrice >= bid - 1E-09)
      return Resources.StringResources.Btv() + NumberFormat.FormatDecimal(stopPrice) + Resources.StringResources.BtW() + NumberFormat.FormatDecimal(bid);
    return null;
  }

  /// <summary>
  /// Only Limit and Market have their own labels. StopMarket, StopLimit and every other type share
  /// the default label.
  /// </summary>
  public static string TypeLabel(MpOrderType type)
  {
    switch (type)
    {
      case MpOrderType.Limit: return Resources.StringResources.BtX();
      case MpOrderType.Market: return Resources.StringResources.Btx();
      default: return Resources.StringResources.Btw();
    }
  }
}
}
namespace Trading {
using System;

/// <summary>
/// One filled lot of a position. The default point value and tick match
/// ContractSpec.CreateStandard, and the entry and original prices stay NaN until set.
/// </summary>
public sealed class PositionLot
{
  public string Strategy = Resources.StringResources.B();

  public string Portfolio = Resources.StringResources.B();

  public string Instrument = Resources.StringResources.B();

  public string Venue = Resources.StringResources.amf();

  public string Label = Resources.StringResources.B();

  public string LotId = Resources.StringResources.B();

  public string Symbol = Resources.StringResources.CF();

  public int Quantity;

  public int InitialQuantity;

  public int PendingQuantity;

  public int StartQuantity;

  public double PendingRisk;

  public double MaxLoss;

  public int Sequence;

  public DateTime OpenedAt;

  public DateTime ClosedAt;

  public bool HasStopSlippage;

  public double PointValue = 20;

  public double TickSize = 0.25;

  public double EntryPrice = double.NaN;

  public double OriginalPrice = double.NaN;

  /// <summary>
  /// Not filtered by sign. For example, 3 standard lots give 3 × 20 = 60 per point, and a negative
  /// quantity gives negative exposure.
  /// </summary>
  public double ExposurePerPoint
  {
    get
    {
      return Quantity * PointValue;
    }
  }

  /// <summary>
  /// For entry 100, price 102, direction +1, point value 20 and quantity 3, the result is 2 × 1 ×
  /// 20 × 3 = 120. It returns 0 when the quantity is not positive or the entry is NaN. A NaN price
  /// gives NaN.
  /// </summary>
  public double PnLAt(double price, int direction)
  {
    if (Quantity > 0 && !double.IsNaN(EntryPrice))
      return (price - EntryPrice) * direction * PointValue * Quantity;
    return 0;
  }

  /// <summary>
  /// Uses InitialQuantity, not Quantity. Lots built by BuildLot and EvaluateNewLots set both prices
  /// equal and leave InitialQuantity at 0, so this returns 0 for them.
  /// </summary>
  public double PnLForMove(int direction)
  {
    if (!double.IsNaN(OriginalPrice) && !double.IsNaN(EntryPrice))
      return (EntryPrice - OriginalPrice) * direction * PointValue * InitialQuantity;
    return 0;
  }

  /// <summary>
  /// A shallow clone is enough here because every field is a string, number, bool or DateTime, so
  /// the copy shares no mutable state with the original.
  /// </summary>
  public PositionLot Copy()
  {
    return (PositionLot)MemberwiseClone();
  }
}
}
namespace Trading {
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using VelneFenLib.MCEPro;

public sealed class Position2
{
  public string Strategy = Resources.StringResources.B();

  public string Instrument = Resources.StringResources.B();

  public string Notes = Resources.StringResources.B();

  public string Portfolio = Resources.StringResources.lC();

  public string Venue = Resources.StringResources.B();

  public string Account = Resources.StringResources.B();

  public string Symbol = Resources.StringResources.B();

  /// <summary>
  /// The list reference is readonly but its contents are not. Clone skips readonly fields and
  /// rebuilds this list from lot copies.
  /// </summary>
  public readonly List<PositionLot> Lots = new List<PositionLot>();

  public MpTradeMode Mode;

  public int Sign;

  public double LastPrice = double.NaN;

  public double StopPrice = double.NaN;

  public double InitialPrice = double.NaN;

  public double TickSize = 0.25;

  public double AveragePrice = double.NaN;

  public double RiskPerContract = double.NaN;

  public double TargetPrice = double.NaN;

  public MpPositionStatus Status;

  public bool AutoStop;

  public bool AutoTarget;

  public bool ManualHold;

  public bool ReadOnly;

  public double MaxRisk = double.NaN;

  public string Remark = Resources.StringResources.B();

  public double RealizedPnl;

  public double MaxAdverse;

  public double Value;

  public int Generation;

  public int Revision;

  public bool IsPaused;

  public int Attempts;

  public DateTime FirstFillAt;

  public DateTime LastFillAt;

  /// <summary>
  /// &amp;&amp; binds tighter than ||, so Open and Closing always count as open, while NoPosition
  /// counts only when the lots sum above zero. Any other status is false.
  /// </summary>
  public bool IsOpen
  {
    get
    {
      return Status == MpPositionStatus.Open || Status == MpPositionStatus.Closing || Status == MpPositionStatus.NoPosition && TotalQty > 0;
    }
  }

  /// <summary>
  /// Sums every lot, including zero or negative quantities, unlike the PositionMath helpers, which
  /// skip lots with Quantity &lt;= 0.
  /// </summary>
  public int TotalQty
  {
    get
    {
      int total = 0;
      foreach (PositionLot lot in Lots)
        total += lot.Quantity;
      return total;
    }
  }

  /// <summary>
  /// Matches symbols with ordinal string equality. A symbol that no lot holds gives 0.
  /// </summary>
  public int QuantityFor(string symbol)
  {
    int total = 0;
    foreach (PositionLot lot in Lots)
    {
      if (lot.Symbol == symbol)
        total += lot.Quantity;
    }
    return total;
  }

  /// <summary>
  /// Adds every lot with no positive-quantity filter, unlike PositionMath.ExposureOf.
  /// </summary>
  public double ExposurePerPoint
  {
    get
    {
      double total = 0;
      foreach (PositionLot lot in Lots)
        total += lot.ExposurePerPoint;
      return total;
    }
  }

  /// <summary>
  /// Divides by 2, which is the point value of CreateMini's contract. For example, 1 standard lot
  /// (20) and 3 mini lots (6) give 26 / 2 = 13.
  /// </summary>
  public double MnqEquivalent
  {
    get
    {
      return ExposurePerPoint / 2;
    }
  }

  /// <summary>
  /// Distinct symbols in the order they first appear, including symbols held only by zero-quantity
  /// lots. Contains is a linear scan, which is fine for short lists.
  /// </summary>
  public List<string> Symbols()
  {
    List<string> symbols;
    symbols = new List<string>();
    foreach (PositionLot lot in Lots)
    {
      if (!symbols.Contains(lot.Symbol))
        symbols.Add(lot.Symbol);
    }
    return symbols;
  }

  /// <summary>
  /// Averages only lots with positive quantity and a known entry. It is NaN when there are none.
  /// </summary>
  public double SyntheticAvg
  {
    get
    {
      return PositionMath.AveragePrice(Lots);
    }
  }

  public string QtyText
  {
    get
    {
      return PositionMath.SymbolSummary(Lots);
    }
  }

  /// <summary>
  /// Returns the first lot whose LotId matches, or null if none does.
  /// </summary>
  public PositionLot FindLot(string lotId)
  {
    foreach (PositionLot lot in Lots)
    {
      if (lot.LotId == lotId)
        return lot;
    }
    return null;
  }

  /// <summary>
  /// GetFields returns only public fields, and all state here is public. Readonly fields and the
  /// one field whose name equals BtY() are left at the new instance's defaults. Lots is then
  /// refilled with copies, so changing the clone's lots does not touch this position.
  /// </summary>
  public Position2 Clone()
  {
    Position2 copy = new Position2();
    FieldInfo[] fields = typeof(Position2).GetFields();
    for (int index = 0; index < fields.Length; index++)
    {
      FieldInfo field = fields[index];
      if (field.Name != Resources.StringResources.BtY() && !field.IsInitOnly)
        field.SetValue(copy, field.GetValue(this));
    }
    foreach (PositionLot lot in Lots)
      copy.Lots.Add(lot.Copy());
    return copy;
  }

  /// <summary>
  /// Any change to the listed position fields, to lot order, or to any lot's strategy, symbol,
  /// quantity or entry changes the string. The four flags are appended with no separator between
  /// them.
  /// </summary>
  public string Key()
  {
    StringBuilder builder = new StringBuilder();
    builder.Append(Strategy).Append('|').Append(Instrument).Append('|').Append(Sign).Append('|').Append(NumberFormat.FormatDecimal(LastPrice)).Append('|').Append(NumberFormat.FormatDecimal(StopPrice)).Append('|').Append(NumberFormat.FormatDecimal(RiskPerContract)).Append('|').Append(AutoStop).Append(AutoTarget).Append(ManualHold).Append(ReadOnly).Append('|').Append(Status);
    foreach (PositionLot lot in Lots)
      builder.Append(Resources.StringResources.uE()).Append(lot.Strategy).Append(':').Append(lot.Symbol).Append(':').Append(lot.Quantity).Append('@').Append(NumberFormat.FormatDecimal(lot.EntryPrice));
    return builder.ToString();
  }
}
}
namespace Trading {
using System;

/// <summary>
/// Result of PositionMath.Evaluate. Fields that start as NaN are set only on a valid evaluation,
/// and the stop fields only when a stop price was given.
/// </summary>
public sealed class ScenarioOutcome
{
  public bool IsValid;

  public bool HasStop;

  public int Quantity;

  public int LotCount;

  public string Summary = Resources.StringResources.B();

  public double AveragePrice = double.NaN;

  public double ScenarioPrice = double.NaN;

  public double StopPrice = double.NaN;

  public double TickSize = 0.25;

  public double TotalExposure;

  public double HalfExposure;

  public double PnlAtPrice;

  public double ScenarioCost;

  public double PendingRisk;

  public double NetOutcome;

  public double Shortfall;

  public double Surplus;

  public double PnlAtStop = double.NaN;

  public double NetPnlAtStop = double.NaN;

  public double GainAtPrice;

  public double RemainingBudget = double.NaN;

  public double StopCostAtStop;

  public double ScenarioPnl = double.NaN;

  public double Budget = double.NaN;

  public double StopScenarioPnl = double.NaN;

  public double StopCoverage = double.NaN;

  public double RiskPerContract = double.NaN;

  public double ScenarioRatio = double.NaN;

  public double StopRiskRatio = double.NaN;

  public double TargetPrice = double.NaN;

  /// <summary>
  /// NetOutcome must be strictly above zero, so a net result of exactly 0 is not protected.
  /// </summary>
  public bool Protected
  {
    get
    {
      return IsValid && NetOutcome > 0;
    }
  }

  /// <summary>
  /// HasStop is set by Evaluate when any lot with positive quantity has HasStopSlippage.
  /// </summary>
  public string Basis
  {
    get
    {
      if (!HasStop)
        return Resources.StringResources.aCN();
      return Resources.StringResources.Nv();
    }
  }
}
}
namespace Trading {
using System;

/// <summary>
/// Filled by PositionMath.EvaluateExit. It compares the position's own outcome with the outcome
/// after one synthetic lot is added.
/// </summary>
public sealed class ExitScenario
{
  public string ExitSymbol = Resources.StringResources.B();

  public double ExitTrigger = double.NaN;

  public double BaseAverage = double.NaN;

  public double ExitAverage = double.NaN;

  public double AverageShift = double.NaN;

  public int ExitQuantity;

  public double BaseShortfall;

  public double ShortfallChange;

  public double ExitShortfall;

  public double ExitPriceGap;

  public double ExitPrice;

  public bool IsFilled;

  public ScenarioOutcome BaseOutcome;

  public ScenarioOutcome ExitOutcome;

  public string Reason = Resources.StringResources.B();

  public double BaseNetPnlAtStop = double.NaN;

  public double ExitNetPnlAtStop = double.NaN;

  public double BaseStopCoverage = double.NaN;

  public double ExitStopCoverage = double.NaN;

  public bool MeetsThreshold;
}
}
namespace Trading {
using System;
using System.Collections.Generic;

/// <summary>
/// Capital, default 500, is the budget that shortfalls are taken from. ProfitThreshold, default
/// 0.9, scales the limit in EvaluateExit. Costs may be replaced or changed between calls.
/// </summary>
public sealed class PositionMath
{
  public double Capital = 500;

  public double ProfitThreshold = 0.9;

  public CostModel Costs = new CostModel();

  /// <summary>
  /// Weights by Quantity × PointValue, so mixed contracts weigh by value per point. For 1 standard
  /// lot at 100 (weight 20) and 5 mini lots at 110 (weight 10): (2000 + 1100) / 30 = 103.33.
  /// </summary>
  public static double AveragePrice(IList<PositionLot> lots)
  {
    double weightedSum;
    double weight;
    weightedSum = 0;
    weight = 0;
    foreach (PositionLot lot in lots)
    {
      if (lot.Quantity > 0 && !double.IsNaN(lot.EntryPrice))
      {
        weightedSum += lot.EntryPrice * lot.Quantity * lot.PointValue;
        weight += lot.Quantity * lot.PointValue;
      }
    }
    if (!(weight > 0))
      return double.NaN;
    return weightedSum / weight;
  }

  /// <summary>
  /// Quantities are totalled per symbol in first-seen order. For lots A 2, B 1, A 3, the parts are
  /// 5 for A and then 1 for B. Each part is the total, then Bs(), then the symbol, and parts are
  /// joined with DI(). With no positive lots the result is BR().
  /// </summary>
  public static string SymbolSummary(IList<PositionLot> lots)
  {
    List<string> order;
    Dictionary<string, int> totals;
    order = new List<string>();
    totals = new Dictionary<string, int>();
    foreach (PositionLot lot in lots)
    {
      if (lot.Quantity > 0)
      {
        if (!totals.ContainsKey(lot.Symbol))
        {
          totals[lot.Symbol] = 0;
          order.Add(lot.Symbol);
        }
        totals[lot.Symbol] += lot.Quantity;
      }
    }
    List<string> parts;
    parts = new List<string>();
    foreach (string symbol in order)
      parts.Add(totals[symbol] + Resources.StringResources.Bs() + symbol);
    if (parts.Count == 0)
      return Resources.StringResources.BR();
    return string.Join(Resources.StringResources.DI(), parts.ToArray());
  }

  /// <summary>
  /// Setup comes first. TickSize is overwritten by the last positive lot's tick size, which
  /// replaces the position's value. The outcome is invalid when there are no positive lots, sign is
  /// 0, or price is NaN. An invalid outcome still gets the average and exposure when lots exist,
  /// and keeps the full Capital as RemainingBudget.
  /// </summary>
  public ScenarioOutcome Evaluate(IList<PositionLot> lots, int sign, double price, double stopPrice, Position2 position)
  {
    int lotCount;
    ScenarioOutcome outcome;
    outcome = new ScenarioOutcome(){Quantity = sign, ScenarioPrice = price, StopPrice = stopPrice, Budget = Capital};
    if (position != null)
    {
      outcome.TickSize = position.TickSize;
      outcome.RiskPerContract = position.RiskPerContract;
      outcome.TargetPrice = position.TargetPrice;
    }
    lotCount = 0;
    foreach (PositionLot lot in lots)
    {
      if (lot.Quantity > 0)
      {
        lotCount++;
        if (lot.HasStopSlippage)
          outcome.HasStop = true;
        outcome.TickSize = lot.TickSize;
      }
    }
    outcome.LotCount = lotCount;
    outcome.Summary = SymbolSummary(lots);
    if (lotCount == 0 || sign == 0 || double.IsNaN(price))
    {
      outcome.IsValid = false;
      outcome.RemainingBudget = Capital;
      if (lotCount > 0)
      {
        outcome.AveragePrice = AveragePrice(lots);
        outcome.TotalExposure = ExposureOf(lots);
        outcome.HalfExposure = outcome.TotalExposure / 2;
      }
      return outcome;
    }
    outcome.IsValid = true;
    outcome.AveragePrice = AveragePrice(lots);
    outcome.TotalExposure = ExposureOf(lots);
    outcome.HalfExposure = outcome.TotalExposure / 2;
    {
      double pnl = 0;
      double cost = 0;
      double pendingRisk = 0;
      double stopPnl = 0;
      double stopCost = 0;
      // With a margin entry, cost is quantity × (margin + market slippage in money), plus stop
      // slippage for HasStopSlippage lots, and commission and PendingRisk are not used. Without
      // one, commission is charged once per lot and a second time for HasStopSlippage lots, and
      // lots without stop slippage add their PendingRisk. For example, 2 standard lots with
      // commission 5, market slippage 1 tick and no stop slippage cost 2 × (5 + 0.25 × 20) = 20.
      foreach (PositionLot lot in lots)
      {
        if (lot.Quantity > 0)
        {
          double commission = Costs.CommissionFor(lot.Symbol);
          double margin = Costs.MarginFor(lot.Symbol);
          pnl += lot.PnLAt(price, sign);
          if (margin >= 0)
          {
            cost += lot.Quantity * (margin + Costs.MarketSlippageTicks * lot.TickSize * lot.PointValue);
            if (lot.HasStopSlippage)
              cost += lot.Quantity * Costs.StopSlippageTicks * lot.TickSize * lot.PointValue;
            // The stop leg mirrors the scenario leg but uses ExitSlippageTicks instead of
            // MarketSlippageTicks.
            if (!double.IsNaN(stopPrice))
            {
              stopPnl += lot.PnLAt(stopPrice, sign);
              stopCost += lot.Quantity * (margin + Costs.ExitSlippageTicks * lot.TickSize * lot.PointValue);
              if (lot.HasStopSlippage)
                stopCost += lot.Quantity * Costs.StopSlippageTicks * lot.TickSize * lot.PointValue;
            }
          }
          else
          {
            cost += lot.Quantity * (commission + Costs.MarketSlippageTicks * lot.TickSize * lot.PointValue);
            if (lot.HasStopSlippage)
              cost += lot.Quantity * (commission + Costs.StopSlippageTicks * lot.TickSize * lot.PointValue);
            else
              pendingRisk += lot.PendingRisk;
            if (!double.IsNaN(stopPrice))
            {
              stopPnl += lot.PnLAt(stopPrice, sign);
              stopCost += lot.Quantity * (commission + Costs.ExitSlippageTicks * lot.TickSize * lot.PointValue);
              if (lot.HasStopSlippage)
                stopCost += lot.Quantity * (commission + Costs.StopSlippageTicks * lot.TickSize * lot.PointValue);
            }
          }
        }
      }
      outcome.PnlAtPrice = pnl;
      outcome.ScenarioCost = cost;
      outcome.PendingRisk = pendingRisk;
      // With default Capital, a net of -30 gives a Shortfall of 30, a Surplus of 0 and a
      // RemainingBudget of 470. PendingRisk is subtracted only when IncludeUnfilledRisk is set.
      outcome.NetOutcome = pnl - cost - (Costs.IncludeUnfilledRisk ? pendingRisk : 0);
      outcome.Shortfall = System.Math.Max(0, -outcome.NetOutcome);
      outcome.Surplus = System.Math.Max(0, outcome.NetOutcome);
      outcome.GainAtPrice = System.Math.Max(0, pnl);
      outcome.RemainingBudget = Capital - outcome.Shortfall;
      // This is a price distance, not money. With average 100, price 99.5, sign +1 and tick 0.25,
      // ScenarioPnl is -0.5 and ScenarioRatio is -2 ticks.
      outcome.ScenarioPnl = (price - outcome.AveragePrice) * sign;
      outcome.ScenarioRatio = outcome.TickSize > 0 ? outcome.ScenarioPnl / outcome.TickSize : double.NaN;
      if (!double.IsNaN(stopPrice))
      {
        outcome.PnlAtStop = stopPnl;
        outcome.StopCostAtStop = stopCost;
        outcome.NetPnlAtStop = stopPnl - stopCost - (Costs.IncludeUnfilledRisk ? pendingRisk : 0);
        outcome.StopScenarioPnl = (stopPrice - outcome.AveragePrice) * sign;
        // Coverage is defined only when there is a shortfall. The risk base is the adverse
        // scenario distance when there is one, otherwise RiskPerContract, which is NaN without a
        // position and so makes the ratio NaN. For example, average 100, price 99, stop 98 and
        // sign +1 give -2 / 1 = -2.
        outcome.StopCoverage = outcome.Shortfall > 0 ? outcome.NetPnlAtStop / outcome.Shortfall : double.NaN;
        double riskBase;
        riskBase = outcome.ScenarioPnl < 0 ? -outcome.ScenarioPnl : outcome.RiskPerContract;
        outcome.StopRiskRatio = riskBase > 0 ? outcome.StopScenarioPnl / riskBase : double.NaN;
      }
      return outcome;
    }
  }

  /// <summary>
  /// Counts only lots with positive quantity, unlike Position2.ExposurePerPoint.
  /// </summary>
  private static double ExposureOf(IList<PositionLot> lots)
  {
    double total;
    total = 0;
    foreach (PositionLot lot in lots)
    {
      if (lot.Quantity > 0)
        total += lot.ExposurePerPoint;
    }
    return total;
  }

  /// <summary>
  /// A null position gives an invalid outcome that still carries the budget fields.
  /// </summary>
  public ScenarioOutcome EvaluatePosition(Position2 position)
  {
    if (position != null)
      return Evaluate(position.Lots, position.Sign, position.LastPrice, position.StopPrice, position);
    return new ScenarioOutcome(){Budget = Capital, RemainingBudget = Capital};
  }

  /// <summary>
  /// The argument becomes the scenario price and the position's StopPrice is used as the stop. The
  /// position must not be null.
  /// </summary>
  public ScenarioOutcome EvaluateWithStop(Position2 position, double price)
  {
    return Evaluate(position.Lots, position.Sign, price, position.StopPrice, position);
  }

  /// <summary>
  /// Uses the position's LastPrice as the scenario price and the argument as the stop price. The
  /// position must not be null.
  /// </summary>
  public ScenarioOutcome EvaluateWithPrice(Position2 position, double stopPrice)
  {
    return Evaluate(position.Lots, position.Sign, position.LastPrice, stopPrice, position);
  }

  /// <summary>
  /// HasStopSlippage is true, so Evaluate charges stop slippage for this lot and never adds its
  /// PendingRisk. InitialQuantity stays 0.
  /// </summary>
  public static PositionLot BuildLot(Position2 position, ContractSpec contract, int quantity, double price)
  {
    return new PositionLot(){Strategy = Resources.StringResources.Bty(), Portfolio = position.Strategy, Instrument = position.Instrument, Venue = Resources.StringResources.BtZ(), Symbol = contract.Symbol, PointValue = contract.PointValue, TickSize = contract.TickSize, Quantity = quantity, StartQuantity = quantity, EntryPrice = price, OriginalPrice = price, HasStopSlippage = true};
  }

  /// <summary>
  /// When quantity &gt; 0, the exit lot at the trigger price is added to a copied list, and both
  /// outcomes are priced at the position's LastPrice and StopPrice. For a long position, a base
  /// average of 100 and an exit average of 99 give an AverageShift of +1. With limit 100 and
  /// threshold 0.9, a filled exit meets the threshold when its shortfall is between 90 and about
  /// 100. Reason is set only when the exit is not filled.
  /// </summary>
  public ExitScenario EvaluateExit(Position2 position, ContractSpec contract, int quantity, double triggerPrice, double limit)
  {
    ExitScenario scenario;
    List<PositionLot> lots;
    ExitScenario created = new ExitScenario();
    created.ExitSymbol = contract.Symbol;
    created.ExitQuantity = quantity;
    created.ExitTrigger = triggerPrice;
    created.ExitPrice = limit;
    scenario = created;
    scenario.BaseOutcome = EvaluatePosition(position);
    lots = new List<PositionLot>(position.Lots);
    if (quantity > 0)
      lots.Add(BuildLot(position, contract, quantity, triggerPrice));
    scenario.ExitOutcome = Evaluate(lots, position.Sign, position.LastPrice, position.StopPrice, position);
    scenario.BaseAverage = scenario.BaseOutcome.AveragePrice;
    scenario.ExitAverage = scenario.ExitOutcome.AveragePrice;
    scenario.AverageShift = (scenario.BaseAverage - scenario.ExitAverage) * position.Sign;
    scenario.BaseShortfall = scenario.BaseOutcome.Shortfall;
    scenario.ExitShortfall = scenario.ExitOutcome.Shortfall;
    scenario.ShortfallChange = scenario.ExitShortfall - scenario.BaseShortfall;
    scenario.ExitPriceGap = limit - scenario.ExitShortfall;
    scenario.BaseNetPnlAtStop = scenario.BaseOutcome.NetPnlAtStop;
    scenario.ExitNetPnlAtStop = scenario.ExitOutcome.NetPnlAtStop;
    scenario.BaseStopCoverage = scenario.BaseOutcome.StopCoverage;
    scenario.ExitStopCoverage = scenario.ExitOutcome.StopCoverage;
    scenario.IsFilled = quantity > 0 && scenario.ExitOutcome.IsValid && scenario.ExitShortfall <= limit + 1E-09;
    scenario.MeetsThreshold = scenario.IsFilled && limit > 0 && scenario.ExitShortfall >= ProfitThreshold * limit;
    if (!scenario.IsFilled)
      scenario.Reason = Resources.StringResources.Btz();
    return scenario;
  }

  /// <summary>
  /// Prices the new lot alone with no stop. Any invalid case returns positive infinity, so a
  /// comparison against a finite limit fails.
  /// </summary>
  public double ShortfallIfAdded(ContractSpec contract, int quantity, double entryPrice, double price, int sign)
  {
    ScenarioOutcome outcome;
    outcome = EvaluateNewLots(contract, quantity, entryPrice, price, double.NaN, sign);
    if (!outcome.IsValid)
      return double.PositiveInfinity;
    return outcome.Shortfall;
  }

  /// <summary>
  /// A null contract or a quantity of 0 or less leaves the list empty, which makes the outcome
  /// invalid. Passing no position leaves RiskPerContract as NaN.
  /// </summary>
  public ScenarioOutcome EvaluateNewLots(ContractSpec contract, int quantity, double entryPrice, double price, double stopPrice, int sign)
  {
    List<PositionLot> lots;
    lots = new List<PositionLot>();
    if (contract != null && quantity > 0)
    {
      lots.Add(new PositionLot(){Strategy = Resources.StringResources.Bty(), Venue = Resources.StringResources.amf(), Symbol = contract.Symbol, PointValue = contract.PointValue, TickSize = contract.TickSize, Quantity = quantity, StartQuantity = quantity, EntryPrice = entryPrice, OriginalPrice = entryPrice, HasStopSlippage = true});
    }
    return Evaluate(lots, sign, price, stopPrice, null);
  }

  /// <summary>
  /// Tries quantities 1 to maxQuantity, rebuilding the lot list each time, and stops at the first
  /// quantity that is invalid or whose shortfall exceeds maxShortfall. Larger quantities are never
  /// tried after that. It returns 0 if quantity 1 fails, maxQuantity is below 1, or maxShortfall is
  /// NaN.
  /// </summary>
  public int MaxAddableQuantity(Position2 position, ContractSpec contract, double price, double maxShortfall, int maxQuantity)
  {
    int allowed;
    allowed = 0;
    for (int quantity = 1; quantity <= maxQuantity; quantity++)
    {
      List<PositionLot> lots;
      lots = new List<PositionLot>(position.Lots);
      lots.Add(BuildLot(position, contract, quantity, price));
      ScenarioOutcome outcome;
      outcome = Evaluate(lots, position.Sign, position.LastPrice, position.StopPrice, position);
      if (!outcome.IsValid || !(outcome.Shortfall <= maxShortfall + 1E-09))
        break;
      allowed = quantity;
    }
    return allowed;
  }

  /// <summary>
  /// Uses the stored AveragePrice field, not SyntheticAvg. For average 100, price 103, sign +1 and
  /// risk 1.5, the result is 2. A null position, or a risk that is NaN or not positive, gives NaN.
  /// </summary>
  public static double RiskMultiple(Position2 position, double price)
  {
    if (position != null && !double.IsNaN(position.RiskPerContract) && !(position.RiskPerContract <= 0))
      return (price - position.AveragePrice) * position.Sign / position.RiskPerContract;
    return double.NaN;
  }
}
}
namespace Trading {
using System;
using VelneFenLib.MCEPro;

/// <summary>
/// Order record that keeps the requested quantity and prices alongside confirmed copies of them.
/// </summary>
public sealed class Order2
{
  public MpOrderRole Role;

  public string ClientOrderId = Resources.StringResources.B();

  public string Account = Resources.StringResources.B();

  public string Route = Resources.StringResources.B();

  public string Venue = Resources.StringResources.B();

  public string Strategy = Resources.StringResources.B();

  public MpSide Side;

  public MpOrderType OrderType;

  public int Quantity;

  public int FilledQuantity;

  public double LimitPrice = double.NaN;

  public double StopPrice = double.NaN;

  public double AverageFill = double.NaN;

  public double LastFillPrice = double.NaN;

  public string Instrument = Resources.StringResources.CF();

  public string Comment = Resources.StringResources.B();

  public bool Enabled = true;

  public MpOrderState State;

  public DateTime UpdatedAt;

  public bool IsConfirmed;

  public bool IsCancelRequested;

  public bool IsAccepted;

  public int GroupId;

  public int ConfirmedQuantity;

  public double ConfirmedLimitPrice = double.NaN;

  public double ConfirmedStopPrice = double.NaN;

  public bool IsHidden;

  public bool Live
  {
    get
    {
      return OrderStateText.IsLive(State);
    }
  }

  /// <summary>
  /// Clamps to 0 when the order is overfilled: quantity 5 with 7 filled gives 0.
  /// </summary>
  public int Remaining
  {
    get
    {
      return System.Math.Max(0, Quantity - FilledQuantity);
    }
  }

  /// <summary>
  /// ConfirmedQuantity is used only when IsConfirmed is set. For quantity 10, confirmed 8 and
  /// filled 3, the result is 5 if confirmed and 7 otherwise.
  /// </summary>
  public int ConfirmedRemaining
  {
    get
    {
      return System.Math.Max(0, (IsConfirmed ? ConfirmedQuantity : Quantity) - FilledQuantity);
    }
  }

  public const string TagPrefix = "SC|";

  /// <summary>
  /// Copies the current values into the confirmed fields but does not set IsConfirmed, so
  /// ConfirmedRemaining keeps using Quantity until a caller sets that flag.
  /// </summary>
  public void ConfirmQuantities()
  {
    ConfirmedQuantity = Quantity;
    ConfirmedLimitPrice = LimitPrice;
    ConfirmedStopPrice = StopPrice;
  }

  public bool IncreasesExposure
  {
    get
    {
      return Role == MpOrderRole.Entry || Role == MpOrderRole.ScaleIn;
    }
  }

  public bool Protective
  {
    get
    {
      return Role == MpOrderRole.Stop || Role == MpOrderRole.Target;
    }
  }

  /// <summary>
  /// RoleText and ParseRole round-trip for Entry, ScaleIn, Stop and Target. Any other text,
  /// including null, parses as Close.
  /// </summary>
  public static string RoleText(MpOrderRole role)
  {
    switch (role)
    {
      case MpOrderRole.Target: return Resources.StringResources.nk();
      case MpOrderRole.Stop: return Resources.StringResources.NV();
      case MpOrderRole.ScaleIn: return Resources.StringResources.wr();
      case MpOrderRole.Entry: return Resources.StringResources.afZ();
      default: return Resources.StringResources.wS();
    }
  }

  public static MpOrderRole ParseRole(string text)
  {
    if (text == Resources.StringResources.afZ())
      return MpOrderRole.Entry;
    if (text == Resources.StringResources.wr())
      return MpOrderRole.ScaleIn;
    if (text == Resources.StringResources.NV())
      return MpOrderRole.Stop;
    if (text == Resources.StringResources.nk())
      return MpOrderRole.Target;
    return MpOrderRole.Close;
  }

  /// <summary>
  /// The prefix test is ordinal and case-sensitive, and null gives false.
  /// </summary>
  public static bool HasTagPrefix(string text)
  {
    return text != null && text.StartsWith(Resources.StringResources.acJ(), StringComparison.Ordinal);
  }
}
}
namespace Trading {
using System;
using VelneFenLib.MCEPro;

/// <summary>
/// A single order event. Price stays NaN when the event carries no price.
/// </summary>
public sealed class OrderChange
{
  public string OrderId = Resources.StringResources.B();

  public string Reason = Resources.StringResources.B();

  public string Message = Resources.StringResources.B();

  public MpOrderState NewState;

  public int ChangedQuantity;

  public double Price = double.NaN;

  public MpChangeEvent EventKind;
}
}
namespace Trading {
using System;

/// <summary>
/// Fill record. Unlike most prices in this code, Price and Commission default to 0, not NaN.
/// </summary>
public sealed class Execution2
{
  public string ExecutionId = Resources.StringResources.B();

  public string OrderId = Resources.StringResources.B();

  public string Venue = Resources.StringResources.B();

  public int Quantity;

  public double Price;

  public double Commission;

  public DateTime Time;
}
}
namespace Trading {
/// <summary>
/// Limit settings. Contract starts null and every numeric limit starts at 0 until a caller sets
/// them.
/// </summary>
public sealed class RiskLimits
{
  public bool IsEnabled;

  public string Name = Resources.StringResources.B();

  public ContractSpec Contract;

  public int MaxContracts;

  public double MaxLoss;

  public double MaxExposure;

  public double MaxDailyLoss;

  public string Account = Resources.StringResources.B();

  public string Group = Resources.StringResources.B();

  public double WarnLevel;

  public double Threshold;
}
}
