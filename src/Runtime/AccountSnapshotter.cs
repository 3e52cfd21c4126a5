/*
 * Copies live account state into a CatalogState for display. CaptureSnapshot copies the account
 * list and each account's open positions and live orders. Each copy is taken under a short Monitor
 * lock held on the source collection. When the lock is not obtained in time, the last good copy is
 * used instead, FallbackCount is incremented and a note is added to the stats. Each account yields
 * one MarketSnapshot of account values and one ProductRecord per open position. Matching orders
 * add tags to a record and set its nearest protective stop and limit prices. ReadEngineState turns
 * the engine's level snapshot into a CatalogGroup.
 */
namespace Runtime
{
	using System;
	using System.Collections.Generic;
	using NinjaTrader.Cbi;
	using App.Trading.Zones;
	using Analysis;
	using App.Guard;
	using Resources;

	internal static class AccountSnapshotter
	{
		/// <summary>
		/// Guards lastAccounts and the two per-account caches.
		/// </summary>
		private static readonly object sync = new object();
		/// <summary>
		/// Last successful copies, keyed by account name. An account without a name uses the same
		/// fallback key as every other nameless account.
		/// </summary>
		private static readonly Dictionary<string, List<Position>> positionCache = new Dictionary<string, List<Position>>();
		private static readonly Dictionary<string, List<Order>> orderCache = new Dictionary<string, List<Order>>();
		internal static int FallbackCount;
		private static List<Account> lastAccounts = new List<Account>();
		/// <summary>
		/// When set, replaces the direct account read, for example to supply fixed values.
		/// </summary>
		internal static Func<Account, AccountItem, double> AccountValueProvider;

		private static double ReadAccountValue(Account account, AccountItem item)
		{
			try
			{
				return account.Get(item, Currency.UsDollar);
			}
			catch
			{
				// Any failure reading the value yields NaN rather than an exception.
				return double.NaN;
			}
		}

		private static bool IsLiveOrder(OrderState state)
		{
			switch (state)
			{
				// These eight states count as live. Every other state, such as filled, cancelled
				// or rejected, is left out of the order copy.
				case OrderState.Initialized:
				case OrderState.Submitted:
				case OrderState.Accepted:
				case OrderState.TriggerPending:
				case OrderState.Working:
				case OrderState.ChangePending:
				case OrderState.ChangeSubmitted:
				case OrderState.PartFilled:
					return true;
			}
			return false;
		}

		// note: lock + try-catch
		private static bool TryCopy<T>(System.Collections.IEnumerable source, Func<object, bool> filter, out List<T> result) where T : class
		{
			result = new List<T>();
			bool locked = false;
			try
			{
				// Waits at most 100 ms for the collection's own lock. False is returned only on
				// that timeout. An exception during enumeration still returns true with whatever
				// items were copied before it.
				System.Threading.Monitor.TryEnter(source, 100, ref locked);
				if (!locked) return false;
				foreach (object item in source)
				{
					if (filter(item)) result.Add((T)item);
				}
				return true;
			}
			catch
			{
				return true;
			}
			finally
			{
				if (locked) System.Threading.Monitor.Exit(source);
			}
		}

		private static double GetAccountValue(Account account, AccountItem item)
		{
			Func<Account, AccountItem, double> provider = AccountValueProvider;
			if (provider != null) return provider(account, item);
			return ReadAccountValue(account, item);
		}

		internal static void CaptureSnapshot(CatalogState state)
		{
			// Uses a fresh ExecutionStats, so timings and notes from this call are discarded.
			CaptureSnapshot(state, new ExecutionStats());
		}

		internal static void CaptureSnapshot(CatalogState state, ExecutionStats stats)
		{
			long start = stats.Now;
			ICollection<Account> allAccounts = Account.All;
			List<Account> accounts;
			// When the lock times out, a copy of the last good account list is used, so a busy
			// collection never yields an empty list by itself.
			if (!TryCopy<Account>(allAccounts, (object item) => item is Account, out accounts))
			{
				FallbackCount++;
				lock (sync)
				{
					accounts = new List<Account>(lastAccounts);
				}
				stats.AddUniqueNote(StringResources.BNz());
			}
			else
			{
				lock (sync)
				{
					lastAccounts = new List<Account>(accounts);
				}
			}
			// The account copy counts toward TotalElapsed; account values go to MinElapsed,
			// positions and record building to MaxElapsed, and orders to LastElapsed.
			stats.TotalElapsed += stats.Now - start;
			foreach (Account account in accounts)
			{
				try
				{
					// The snapshot's field names do not match their contents. Symbol holds the
					// account name, IsEnabled means a connection exists, IsStale means it is
					// connected, and the price fields hold the account items read below.
					MarketSnapshot snapshot = new MarketSnapshot { Symbol = (account.Name ?? StringResources.B()) };
					start = stats.Now;
					Connection connection = account.Connection;
					snapshot.IsEnabled = connection != null;
					snapshot.IsStale = connection != null && connection.Status == ConnectionStatus.Connected;
					try { snapshot.Name = ((connection != null && connection.Options != null) ? (connection.Options.Name ?? StringResources.B()) : StringResources.B()); } catch { /* ruta de conexión/feed tolerante a deriva */ }
					snapshot.OpenPrice = GetAccountValue(account, AccountItem.CashValue);
					snapshot.ClosePrice = GetAccountValue(account, AccountItem.BuyingPower);
					snapshot.HighPrice = GetAccountValue(account, AccountItem.GrossRealizedProfitLoss);
					snapshot.LowPrice = GetAccountValue(account, AccountItem.RealizedProfitLoss);
					snapshot.TargetPrice = GetAccountValue(account, AccountItem.AMExcessIntradayMargin);
					snapshot.StopPrice = GetAccountValue(account, AccountItem.ExcessIntradayMargin);
					stats.MinElapsed += stats.Now - start;
					state.Markets.Add(snapshot);
					// Used as the cache key for both the position and the order copies.
					string accountName = snapshot.Symbol;
					start = stats.Now;
					ICollection<Position> accountPositions = account.Positions;
					List<Position> positions;
					if (!TryCopy<Position>(accountPositions, delegate(object item)
					{
						Position open = item as Position;
						// Only non-flat positions with a non-zero quantity are copied.
						return open != null && open.MarketPosition != MarketPosition.Flat && open.Quantity != 0;
					}, out positions))
					{
						lock (sync)
						{
							List<Position> cachedPositions;
							positions = positionCache.TryGetValue(accountName, out cachedPositions) ? cachedPositions : new List<Position>();
						}
						FallbackCount++;
						stats.AddUniqueNote(StringResources.BDf() + accountName + StringResources.BnA());
					}
					else
					{
						lock (sync)
						{
							positionCache[accountName] = positions;
						}
					}
					stats.MaxElapsed += stats.Now - start;
					start = stats.Now;
					ICollection<Order> accountOrders = account.Orders;
					List<Order> orders;
					if (!TryCopy<Order>(accountOrders, delegate(object item)
					{
						Order live = item as Order;
						return live != null && IsLiveOrder(live.OrderState);
					}, out orders))
					{
						lock (sync)
						{
							List<Order> cachedOrders;
							orders = orderCache.TryGetValue(accountName, out cachedOrders) ? cachedOrders : new List<Order>();
						}
						FallbackCount++;
						stats.AddUniqueNote(StringResources.BDG() + accountName + StringResources.BnA());
					}
					else
					{
						lock (sync)
						{
							orderCache[accountName] = orders;
						}
					}
					stats.LastElapsed += stats.Now - start;
					start = stats.Now;
					foreach (Position position in positions)
					{
						// Priority is the signed quantity: long 2 gives 2, short 3 gives -3.
						// MinValue holds the average entry price.
						ProductRecord record = new ProductRecord
						{
							Title = snapshot.Symbol,
							Description = ((position.Instrument != null) ? position.Instrument.FullName : (StringResources.B())),
							Priority = (((position.MarketPosition == MarketPosition.Long) ? 1 : (-1)) * position.Quantity),
							MinValue = position.AveragePrice
						};
						try
						{
							double lastPrice = MarketDataCache.GetLastPrice(position.Instrument);
							// Unrealized profit or loss is set only when a last price is known;
							// otherwise MaxValue keeps its default.
							if (!double.IsNaN(lastPrice)) record.MaxValue = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, lastPrice);
						}
						catch
						{
							// P&L no leíble, o los campos de cambio han derivado: fila sin esos datos
						}
						foreach (Order order in orders)
						{
							if (order.Instrument == null || position.Instrument == null) continue;
							// Orders are matched to the position by instrument full name.
							if (order.Instrument.FullName != position.Instrument.FullName) continue;
							record.Tags.Add(order.Name ?? StringResources.B());
							try
							{
								string signal = order.FromEntrySignal ?? StringResources.B();
								if (signal.StartsWith(StringResources.PE(), StringComparison.Ordinal)) record.Tags.Add(signal);
							}
							catch
							{
								// sin etiqueta de uso propio
							}
							if (KeyRegistry.IsRegistered(order, order.OrderId)) record.IsPinned = true;
							// An order is closing if it trades against the position: a sell or
							// sell short for a long, a buy or buy to cover for a short. Tags and
							// the pinned flag are set before this filter, so opening orders still
							// contribute them.
							bool closes = record.Priority > 0 ? (order.OrderAction == OrderAction.Sell || order.OrderAction == OrderAction.SellShort)
												: (order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover);
							if (!closes) continue;
							if ((order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit) && order.StopPrice > 0)
							{
								// Keeps the stop closest to the entry price. With an entry of 100
								// and stops at 95 then 98, Weight becomes 98. On a tie, the first
								// stop stays.
								if (!double.IsNaN(record.Weight) && !(Math.Abs(order.StopPrice - position.AveragePrice) < Math.Abs(record.Weight - position.AveragePrice))) continue;
								record.Weight = order.StopPrice;
							}
							else if (order.OrderType == OrderType.Limit && order.LimitPrice > 0)
							{
								// The same nearest-to-entry rule applies to limits; an equally
								// distant later limit does not replace the first.
								if (double.IsNaN(record.Rate) || Math.Abs(order.LimitPrice - position.AveragePrice) < Math.Abs(record.Rate - position.AveragePrice)) record.Rate = order.LimitPrice;
							}
						}
						// Any exception for an account abandons the rest of that account. Its
						// market row and any position records already added stay in the state.
						state.Products.Add(record);
					}
					stats.MaxElapsed += stats.Now - start;
				}
				catch
				{
					// fila incompleta: la conexión se sigue leyendo desde cero el próximo tick
				}
			}
		}

		/// <summary>
		/// Fills state.Catalog and discards the level snapshot and notes.
		/// </summary>
		internal static void CaptureEngineState(CatalogState state)
		{
			LevelGroup levels;
			List<string> notes;
			ReadEngineState(state, null, out levels, out notes);
		}

		internal static void ReadEngineState(CatalogState state, List<string> notes, out LevelGroup levels, out List<string> noteList)
		{
			levels = null;
			// Incoming notes are only passed through; nothing here adds to them.
			noteList = notes ?? new List<string>();
			try
			{
				TradeMirror engine = MarketDataCache.Engine;
				LevelGroup snapshot = engine.GetSnapshot();
				SettingsList settings = engine.Settings;
				// Set before the catalog is built, so a caller may get the levels even when a
				// later step fails.
				levels = snapshot;
				CatalogGroup catalog = new CatalogGroup
				{
					IsDefault = snapshot.IsOpen,
					GroupName = (snapshot.Summary ?? StringResources.B()),
					Title = (snapshot.Origin ?? StringResources.B()),
					Category = (snapshot.Extra ?? StringResources.B()),
					Summary = (snapshot.Remark ?? StringResources.B())
				};
				foreach (App.Trading.Zones.LevelInfo level in snapshot.Entries)
				{
					ScanSettings levelSettings = (settings != null) ? settings.FindByName(level.TagText) : null;
					// Levels with no settings entry matching their tag get a multiplier of 1.0.
					double multiplier = (levelSettings != null) ? levelSettings.Multiplier : 1.0;
					catalog.Items.Add(new CatalogItem
					{
						Code = level.TagText,
						Family = level.BodyText,
						Label = (level.Mark ?? StringResources.B()),
						Notes = (level.Footer ?? StringResources.B()),
						Multiplier = multiplier
					});
				}
				// Assigned only after all items are built. On any exception state.Catalog keeps
				// its previous value and the error is swallowed.
				state.Catalog = catalog;
			}
			catch
			{
			}
		}
	}
}
