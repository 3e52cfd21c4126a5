// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no trading venue.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
	public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangePending, ChangeSubmitted, CancelPending, CancelSubmitted, Cancelled, Rejected, PartFilled, Filled }
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderType { Limit, Market, StopMarket, StopLimit }
	public enum TimeInForce { Day, Gtc }
	public enum MarketPosition { Flat, Long, Short }
	public enum ErrorCode { NoError, OrderRejected, UnableToChangeOrder }
	public enum OrderEntry { Automated, Manual }
	public enum ConnectionStatus { Connected, ConnectionLost, Disconnected }
	public enum Currency { UsDollar }
	public enum CalculationMode { Price }
	public enum PerformanceUnit { Currency }
	public enum InstrumentType { Future }
	public enum AccountItem { AMExcessIntradayMargin, BuyingPower, CashValue, ExcessIntradayMargin, GrossRealizedProfitLoss, NetLiquidation, RealizedProfitLoss, TotalCashBalance, UnrealizedProfitLoss }

	/// <summary>A trading account: holds what was handed to it and raises its events when its own methods change it. No venue: nothing is filled.</summary>
	public class Account
	{
		public static List<Account> All { get; } = new List<Account>();

		public Account() { }
		public Account(string name) { Name = name; }

		public string Name { get; set; }
		public Connection Connection { get; set; }
		public List<Order> Orders { get; } = new List<Order>();
		public List<Position> Positions { get; } = new List<Position>();
		public List<Execution> Executions { get; } = new List<Execution>();

		private readonly Dictionary<AccountItem, double> items = new Dictionary<AccountItem, double>();

		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public event EventHandler<PositionEventArgs> PositionUpdate;
		public event EventHandler<AccountItemEventArgs> AccountItemUpdate;

		/// <summary>The value last handed to the account for this item (0 when none).</summary>
		public double Get(AccountItem item, Currency currency)
		{
			lock (items) { double v; return items.TryGetValue(item, out v) ? v : 0; }
		}

		/// <summary>Hands a value to the account and raises AccountItemUpdate.</summary>
		public void SetItem(AccountItem item, Currency currency, double value)
		{
			lock (items) items[item] = value;
			AccountItemUpdate?.Invoke(this, new AccountItemEventArgs(this, item, currency, value, DateTime.Now));
		}

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry, TimeInForce timeInForce,
			int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
		{
			return new Order
			{
				Account = this, Instrument = instrument, OrderAction = action, OrderType = orderType, OrderEntry = orderEntry, TimeInForce = timeInForce,
				Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? string.Empty, Name = name ?? string.Empty,
				OrderState = OrderState.Initialized, Time = DateTime.Now, Id = Order.NextId()
			};
		}

		/// <summary>Takes the orders in and marks them submitted; no venue accepts, works or fills them (SetState plays its answers).</summary>
		public void Submit(IEnumerable<Order> orders)
		{
			foreach (Order o in orders)
			{
				if (o == null) continue;
				o.Account = this;
				lock (Orders) if (!Orders.Contains(o)) Orders.Add(o);
				SetState(o, OrderState.Submitted);
			}
		}

		/// <summary>Applies the orders' changed quantity and prices and marks the change submitted.</summary>
		public void Change(IEnumerable<Order> orders)
		{
			foreach (Order o in orders)
			{
				if (o == null) continue;
				if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
				if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
				if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
				SetState(o, OrderState.ChangeSubmitted);
			}
		}

		/// <summary>Marks the live orders' cancel submitted; no venue confirms it (SetState plays the answer).</summary>
		public void Cancel(IEnumerable<Order> orders)
		{
			foreach (Order o in orders)
				if (o != null && o.OrderState != OrderState.Cancelled && o.OrderState != OrderState.Filled && o.OrderState != OrderState.Rejected)
					SetState(o, OrderState.CancelSubmitted);
		}

		/// <summary>Sets an order's state and raises OrderUpdate.</summary>
		public void SetState(Order order, OrderState state, ErrorCode error = ErrorCode.NoError, string nativeError = "")
		{
			order.OrderState = state;
			OrderUpdate?.Invoke(this, new OrderEventArgs(order, state, error, nativeError));
		}

		/// <summary>Hands an execution to the account and raises ExecutionUpdate.</summary>
		public void AddExecution(Execution execution)
		{
			execution.Account = this;
			lock (Executions) Executions.Add(execution);
			ExecutionUpdate?.Invoke(this, new ExecutionEventArgs(execution));
		}

		/// <summary>Hands a position to the account (replacing the one of its instrument) and raises PositionUpdate.</summary>
		public void SetPosition(Position position)
		{
			position.Account = this;
			lock (Positions)
			{
				Positions.RemoveAll(p => p.Instrument == position.Instrument);
				if (position.MarketPosition != MarketPosition.Flat) Positions.Add(position);
			}
			PositionUpdate?.Invoke(this, new PositionEventArgs(position));
		}

		public override string ToString() { return Name; }
	}

	public class Order
	{
		private static long lastId;
		internal static long NextId() { return System.Threading.Interlocked.Increment(ref lastId); }

		public long Id { get; set; }
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public string Name { get; set; } = string.Empty;
		public string OrderId { get; set; } = string.Empty;
		public string Oco { get; set; } = string.Empty;
		public OrderAction OrderAction { get; set; }
		public OrderType OrderType { get; set; }
		public OrderEntry OrderEntry { get; set; }
		public OrderState OrderState { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public int Quantity { get; set; }
		public int Filled { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public double AverageFillPrice { get; set; }
		public int QuantityChanged { get; set; }
		public double LimitPriceChanged { get; set; }
		public double StopPriceChanged { get; set; }
		public DateTime Time { get; set; }
		public string FromEntrySignal { get; set; } = string.Empty;

		public override string ToString() { return Name + " " + OrderAction + " " + Quantity + " " + OrderType + " " + OrderState; }
	}

	public class Position
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int Quantity { get; set; }
		public double AveragePrice { get; set; }

		/// <summary>The open profit at the given price, from the position's own average price and quantity.</summary>
		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			if (MarketPosition == MarketPosition.Flat || Quantity == 0) return 0;
			double points = (price - AveragePrice) * (MarketPosition == MarketPosition.Long ? 1 : -1);
			MasterInstrument m = Instrument != null ? Instrument.MasterInstrument : null;
			return points * Quantity * (m != null ? m.PointValue : 1);
		}
	}

	public class Execution
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public Order Order { get; set; }
		public string ExecutionId { get; set; } = string.Empty;
		public string OrderId { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public double Price { get; set; }
		public int Quantity { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public DateTime Time { get; set; }
		public double Commission { get; set; }
	}

	public class MasterInstrument
	{
		/// <summary>The master instruments handed to the stand-in; lock Sync while reading.</summary>
		public static List<MasterInstrument> All { get; } = new List<MasterInstrument>();
		public static object Sync { get; } = new object();

		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public double TickSize { get; set; }
		public double PointValue { get; set; }
		public InstrumentType InstrumentType { get; set; }
		public List<Exchange> Exchanges { get; } = new List<Exchange>();
		public List<Rollover> RolloverCollection { get; } = new List<Rollover>();

		public double RoundToTickSize(double price)
		{
			return TickSize > 0 ? Math.Round(price / TickSize) * TickSize : price;
		}
	}

	public enum Exchange { Default }

	public class Rollover
	{
		public DateTime ContractMonth { get; set; }
		public DateTime Date { get; set; }
	}

	public class Instrument
	{
		private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

		public string FullName { get; set; } = string.Empty;
		public MasterInstrument MasterInstrument { get; set; } = new MasterInstrument();
		public DateTime Expiry { get; set; }

		/// <summary>The instrument handed to the stand-in under this name, or null.</summary>
		public static Instrument GetInstrument(string name, bool createIfNotExists = false)
		{
			if (name == null) return null;
			lock (known) { Instrument i; return known.TryGetValue(name, out i) ? i : null; }
		}

		/// <summary>Hands an instrument to the stand-in so GetInstrument finds it.</summary>
		public static void Register(Instrument instrument)
		{
			lock (known) known[instrument.FullName] = instrument;
		}

		public override string ToString() { return FullName; }
	}

	public class Connection
	{
		public static List<Connection> Connections { get; } = new List<Connection>();
		public ConnectionStatus Status { get; set; }
		public ConnectionOptions Options { get; set; } = new ConnectionOptions();
	}

	public class ConnectionOptions
	{
		public string Name { get; set; } = string.Empty;
	}

	public class OrderEventArgs : EventArgs
	{
		public OrderEventArgs(Order order, OrderState orderState, ErrorCode error, string nativeError)
		{
			Order = order; OrderState = orderState; Error = error; Comment = nativeError ?? string.Empty;
			Quantity = order.Quantity; Filled = order.Filled; LimitPrice = order.LimitPrice; StopPrice = order.StopPrice; AverageFillPrice = order.AverageFillPrice;
			OrderId = order.OrderId; Time = DateTime.Now;
		}
		public Order Order { get; }
		public OrderState OrderState { get; }
		public ErrorCode Error { get; }
		public string Comment { get; }
		public int Quantity { get; }
		public int Filled { get; }
		public double LimitPrice { get; }
		public double StopPrice { get; }
		public double AverageFillPrice { get; }
		public string OrderId { get; }
		public DateTime Time { get; }
	}

	public class ExecutionEventArgs : EventArgs
	{
		public ExecutionEventArgs(Execution execution)
		{
			Execution = execution; ExecutionId = execution.ExecutionId; Price = execution.Price; Quantity = execution.Quantity;
			MarketPosition = execution.MarketPosition; OrderId = execution.OrderId; Time = execution.Time;
		}
		public Execution Execution { get; }
		public string ExecutionId { get; }
		public double Price { get; }
		public int Quantity { get; }
		public MarketPosition MarketPosition { get; }
		public string OrderId { get; }
		public DateTime Time { get; }
	}

	public class PositionEventArgs : EventArgs
	{
		public PositionEventArgs(Position position)
		{
			Position = position; AveragePrice = position.AveragePrice; Quantity = position.Quantity; MarketPosition = position.MarketPosition;
		}
		public Position Position { get; }
		public double AveragePrice { get; }
		public int Quantity { get; }
		public MarketPosition MarketPosition { get; }
	}

	public class AccountItemEventArgs : EventArgs
	{
		public AccountItemEventArgs(Account account, AccountItem accountItem, Currency currency, double value, DateTime time)
		{
			Account = account; AccountItem = accountItem; Currency = currency; Value = value; Time = time;
		}
		public Account Account { get; }
		public AccountItem AccountItem { get; }
		public Currency Currency { get; }
		public double Value { get; }
		public DateTime Time { get; }
	}

	public class ConnectionStatusEventArgs : EventArgs
	{
		public ConnectionStatusEventArgs(Connection connection, ConnectionStatus status, ConnectionStatus previousStatus)
		{
			Connection = connection; Status = status; PreviousStatus = previousStatus;
		}
		public Connection Connection { get; }
		public ConnectionStatus Status { get; }
		public ConnectionStatus PreviousStatus { get; }
	}
}
