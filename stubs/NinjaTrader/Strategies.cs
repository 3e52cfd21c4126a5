// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no trading venue: orders are handed to the account, never filled here.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript
{
	public enum EntryHandling { AllEntries, UniqueEntries }
	public enum StartBehavior { WaitUntilFlat }
	public enum RealtimeErrorHandling { StopCancelClose }
	public enum StopTargetHandling { ByStrategyPosition }
	public enum OrderFillResolution { High }
}

namespace NinjaTrader.NinjaScript.Strategies
{
	/// <summary>The base of the strategies. Order methods build the order and hand it to the strategy's account.</summary>
	public class Strategy : NinjaTrader.Gui.NinjaScript.StrategyRenderBase
	{
		public Account Account { get; set; }
		public Position Position { get { return Positions.Length > 0 ? Positions[0] : null; } }
		public Position[] Positions
		{
			get
			{
				Bars[] bars = BarsArray;
				while (positions.Count < bars.Length) positions.Add(new Position { MarketPosition = MarketPosition.Flat });
				for (int i = 0; i < bars.Length; i++) positions[i].Instrument = bars[i].Instrument;
				return positions.ToArray();
			}
		}
		private readonly List<Position> positions = new List<Position>();

		public EntryHandling EntryHandling { get; set; }
		public int EntriesPerDirection { get; set; } = 1;
		public bool IsExitOnSessionCloseStrategy { get; set; }
		public int ExitOnSessionCloseSeconds { get; set; }
		public bool IsFillLimitOnTouch { get; set; }
		public OrderFillResolution OrderFillResolution { get; set; }
		public int Slippage { get; set; }
		public StartBehavior StartBehavior { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public bool TraceOrders { get; set; }
		public RealtimeErrorHandling RealtimeErrorHandling { get; set; }
		public StopTargetHandling StopTargetHandling { get; set; }
		public int BarsRequiredToTrade { get; set; }
		public bool IsInstantiatedOnEachOptimizationIteration { get; set; }

		protected virtual void OnOrderUpdate(Order order, double limitPrice, double stopPrice, int quantity, int filled, double averageFillPrice,
			OrderState orderState, DateTime time, ErrorCode error, string nativeError) { }
		protected virtual void OnExecutionUpdate(Execution execution, string executionId, double price, int quantity, MarketPosition marketPosition,
			string orderId, DateTime time) { }
		protected virtual void OnPositionUpdate(Position position, double averagePrice, int quantity, MarketPosition marketPosition) { }

		private Order Place(int bip, OrderAction action, OrderType type, int quantity, double limitPrice, string signalName, string fromEntrySignal)
		{
			Bars[] bars = BarsArray;
			Instrument instrument = bip >= 0 && bip < bars.Length ? bars[bip].Instrument : Instrument;
			Order order = new Order
			{
				Account = Account, Instrument = instrument, OrderAction = action, OrderType = type, OrderEntry = OrderEntry.Automated,
				TimeInForce = TimeInForce, Quantity = quantity, LimitPrice = limitPrice, Name = signalName ?? string.Empty,
				FromEntrySignal = fromEntrySignal ?? string.Empty, OrderState = OrderState.Initialized, Time = DateTime.Now, Id = Order.NextId()
			};
			if (Account != null) Account.Submit(new[] { order });
			else order.OrderState = OrderState.Submitted;
			OnOrderUpdate(order, order.LimitPrice, order.StopPrice, order.Quantity, order.Filled, order.AverageFillPrice, order.OrderState, order.Time, ErrorCode.NoError, string.Empty);
			return order;
		}

		public Order EnterLong(int barsInProgressIndex, int quantity, string signalName)
		{ return Place(barsInProgressIndex, OrderAction.Buy, OrderType.Market, quantity, 0, signalName, null); }

		public Order EnterShort(int barsInProgressIndex, int quantity, string signalName)
		{ return Place(barsInProgressIndex, OrderAction.SellShort, OrderType.Market, quantity, 0, signalName, null); }

		public Order EnterLongLimit(int barsInProgressIndex, bool isLiveUntilCancelled, int quantity, double limitPrice, string signalName)
		{ return Place(barsInProgressIndex, OrderAction.Buy, OrderType.Limit, quantity, limitPrice, signalName, null); }

		public Order EnterShortLimit(int barsInProgressIndex, bool isLiveUntilCancelled, int quantity, double limitPrice, string signalName)
		{ return Place(barsInProgressIndex, OrderAction.SellShort, OrderType.Limit, quantity, limitPrice, signalName, null); }

		public Order ExitLong(int barsInProgressIndex, int quantity, string signalName, string fromEntrySignal)
		{ return Place(barsInProgressIndex, OrderAction.Sell, OrderType.Market, quantity, 0, signalName, fromEntrySignal); }

		public Order ExitShort(int barsInProgressIndex, int quantity, string signalName, string fromEntrySignal)
		{ return Place(barsInProgressIndex, OrderAction.BuyToCover, OrderType.Market, quantity, 0, signalName, fromEntrySignal); }

		public void CancelOrder(Order order)
		{
			if (order == null) return;
			if (order.Account != null) order.Account.Cancel(new[] { order });
			else order.OrderState = OrderState.Cancelled;
		}

		/// <summary>The host submits the stop when the entry fills; nothing fills here, so nothing is submitted.</summary>
		public void SetStopLoss(string fromEntrySignal, CalculationMode mode, double value, bool isSimulatedStop) { }

		/// <summary>The host submits the target when the entry fills; nothing fills here, so nothing is submitted.</summary>
		public void SetProfitTarget(string fromEntrySignal, CalculationMode mode, double value) { }
	}
}
