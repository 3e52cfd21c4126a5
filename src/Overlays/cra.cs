using System;using System.Collections.Generic;
namespace Overlays{public sealed class PriceLevel{public string Tag=Resources.StringResources.B();public int Units=0;public double Price;}
/// <summary>
/// The prices start as NaN rather than 0, so an unset price can be told apart from a real zero.
/// </summary>
public sealed class OrderRecord{public string Symbol=Resources.StringResources.B(),Account=Resources.StringResources.B(),Venue=Resources.StringResources.B(),ClientOrderId=Resources.StringResources.B();public VelneFenLib.MCEPro.MpSide Side;public VelneFenLib.MCEPro.MpOrderType OrderType;public double LimitPrice=double.NaN,StopPrice=double.NaN,AveragePrice=double.NaN;public int Quantity=0,Priority=0;public VelneFenLib.MCEPro.MpOrderState State=VelneFenLib.MCEPro.MpOrderState.Working;}
public sealed class OrderBook{public readonly List<PriceLevel>Levels=new List<PriceLevel>();public readonly List<OrderRecord>Orders=new List<OrderRecord>();}
/// <summary>
/// Every list here is created once and readonly, so callers clear or refill them rather than
/// replacing them.
/// </summary>
public sealed class OrderRequestState{public global::Trading.Position2 Request;public readonly List<global::Trading.Order2>WorkingOrders=new List<global::Trading.Order2>();public readonly List<global::Trading.ScaleState>Fills=new List<global::Trading.ScaleState>();public readonly List<string>Symbols=new List<string>();public int PlacedCount;public int Attempts;public bool IsComplete,IsBlocked;public readonly List<global::Trading.Order2>CancelledOrders=new List<global::Trading.Order2>();}}
