/*
 * Holds three small helpers: a signal description whose title depends on its state, an immutable
 * set of hidden ids with static helpers for choosing and switching accounts, and a process-wide
 * string settings store. UserSettings keeps its map behind one lock. Load reads the file once.
 * Each SetValue snapshots the whole map with a rising sequence number and writes it to disk on the
 * thread pool. Under the same lock, the writer drops any snapshot older than the last one written,
 * so a late worker cannot bring back old settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Protection;
using Resources;
using VelneFenLib;
namespace Licensing2
{
	public sealed class SignalInfo
	{
		public static readonly SignalInfo Empty = new SignalInfo();

		public ScSkinState State;

		public int Count;

		public string Message = StringResources.B();

		public string Title
		{
			get
			{
				switch (this.State)
				{
				case ScSkinState.Senal:
					// For the signal state, the suffix depends on whether Count is positive,
					// matching the 1 and -1 counts that SessionAnalyzer gives its readings.
					return StringResources.wO() + ((this.Count > 0) ? StringResources.wP() : StringResources.wo());
				case ScSkinState.PosibleCompra:
					return StringResources.wp();
				case ScSkinState.PosibleVenta:
					return StringResources.wQ();
				default:
					return StringResources.Ht();
				}
			}
		}

		/// <summary>
		/// A null message is replaced by the resource default, so Message is never null after
		/// Create.
		/// </summary>
		public static SignalInfo Create(ScSkinState state, int count, string message)
		{
			SignalInfo info = new SignalInfo();
			info.State = state;
			info.Count = count;
			info.Message = (message ?? StringResources.B());
			return info;
		}
	}

	// Valor inmutable de marcas ocultas.
	public sealed class SymbolFilter
	{
		private readonly HashSet<string> hiddenIds;

		public readonly long Timestamp;

		public static readonly SymbolFilter Empty = new SymbolFilter(null, 0L);

		public SymbolFilter(IEnumerable<string> ids, long timestamp)
		{
			// Ids are compared ordinally, and a null list gives an empty set.
			this.hiddenIds = new HashSet<string>(ids ?? new string[0], StringComparer.Ordinal);
			this.Timestamp = timestamp;
		}

		public bool IsVisible(string id)
		{
			if (id == null)
			{
				return true;
			}
			// Default module ids work the other way: they count as visible only when the set holds
			// the prefixed form of the id.
			if (ModuleCatalog.IsDefaultModuleId(id))
			{
				return this.hiddenIds.Contains(StringResources.HK() + id);
			}
			return !this.hiddenIds.Contains(id);
		}

		public bool AnyHidden
		{
			get
			{
				// Also true when the protection state or the chart registry reports hidden
				// content, even with an empty set.
				return this.hiddenIds.Count > 0 || ProtectionState.Hidden || ChartRegistry.AnyChartHidden || (ProtectionState.Dedup && ChartRegistry.AnyLevels);
			}
		}

		public bool IsHidden(string id)
		{
			return id != null && this.hiddenIds.Contains(id);
		}

		public IEnumerable<string> Hidden
		{
			get
			{
				return this.hiddenIds;
			}
		}

		/// <summary>
		/// Accounts the order panel may offer: the suite's account list (class order, then name)
		/// without the blocked account and without those the licence restricts.
		/// </summary>
		public static List<string> SortSymbols(List<string> all, bool allowReal, bool liveFeature)
		{
			var entries = new List<Trading2.AccountEntry>();
			if (all != null) foreach (string name in all) entries.Add(new Trading2.AccountEntry { AccountId = name });
			var result = new List<string>();
			foreach (Trading2.AccountRow row in Trading2.AccountListBuilder.BuildAccountList(entries, allowReal, liveFeature, null, null, null))
				if (row.AccountClass != VelneFenLib.MCEPro.MpAcctClass.Bloqueada && row.IsRestricted) result.Add(row.AccountId);
			return result;
		}

		/// <summary>
		/// The account to start with: the saved one, else the configured one, when the list holds
		/// it; else the first simulation account, else the first; empty with no account.
		/// </summary>
		public static string PickPreferred(List<string> accounts, string saved, string configured)
		{
			// Saved is tried before configured, and either one is used only when the list contains
			// it.
			if (accounts == null || accounts.Count == 0) return string.Empty;
			if (!string.IsNullOrEmpty(saved) && accounts.Contains(saved)) return saved;
			if (!string.IsNullOrEmpty(configured) && accounts.Contains(configured)) return configured;
			foreach (string name in accounts) if (Overlays.SymbolRules.IsPrefixed(name)) return name;
			return accounts[0];
		}

		/// <summary>
		/// Null when the switch to target is allowed; else the reason. Fail-closed: the target must
		/// be authorized, and the current account must hold no position and no working order.
		/// </summary>
		public static string BuildAccessMessage(string current, string target, bool positioned, int working, List<string> authorized)
		{
			// Authorization is checked first, so an unauthorized target is reported even when the
			// current account is also positioned.
			if (string.IsNullOrEmpty(target) || authorized == null || !authorized.Contains(target))
				return "Cuenta '" + Overlays.SymbolRules.Normalize(target) + "' no autorizada.";
			if (positioned) return "La cuenta " + Overlays.SymbolRules.Normalize(current) + " tiene posición abierta: ciérrala antes de cambiar de cuenta.";
			if (working > 0) return "La cuenta " + Overlays.SymbolRules.Normalize(current) + " tiene " + working + " orden(es) vivas: cancélalas antes de cambiar de cuenta.";
			return null;
		}

		/// <summary>Display name of the account's class; empty with no account.</summary>
		public static string ClassLabel(string account)
		{
			if (string.IsNullOrEmpty(account)) return string.Empty;
			return Trading2.AccountClassifier.ClassDisplayName(Trading2.AccountClassifier.Classify(account, true, null, null));
		}

		/// <summary>Short state of the account for the panel header; null when it is flat with no working order.</summary>
		public static string BuildStatusTag(string account, bool positioned, int working)
		{
			if (string.IsNullOrEmpty(account) || (!positioned && working <= 0)) return null;
			// Example: positioned with 2 working orders gives "en posición · 2 orden(es) vivas",
			// and flat with 1 gives "plana · 1 orden(es) vivas".
			return (positioned ? "en posición" : "plana") + (working > 0 ? " · " + working + " orden(es) vivas" : string.Empty);
		}
	}

	public static class UserSettings
	{
		private static readonly object syncRoot = new object();

		private static readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

		private static bool loaded;

		/// <summary>
		/// Incremented under syncRoot for each SetValue snapshot; writtenSeq holds the newest
		/// snapshot that reached disk.
		/// </summary>
		private static long writeSeq;

		private static long writtenSeq;

		/// <summary>
		/// Load accepts only these values, compared after trimming and upper-casing; other lines
		/// are skipped.
		/// </summary>
		public static readonly string[] ValidValues = new string[]
		{
			StringResources.wr(),
			StringResources.Tv(),
			StringResources.wS()
		};

		public static string GetValue(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return null;
			}
			bool flag = false;
			string result;
			object lockObject = UserSettings.syncRoot;
			try
			{
				Monitor.Enter(lockObject = UserSettings.syncRoot, ref flag);
				string text;
				result = (UserSettings.values.TryGetValue(key, out text) ? text : null);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}

		/// <summary>
		/// A null value removes the key. The file text is built inside the lock so that it matches
		/// the map at this sequence number, and the disk write and TouchAll run after the lock is
		/// released.
		/// </summary>
		public static void SetValue(string key, string value)
		{
			if (string.IsNullOrEmpty(key))
			{
				return;
			}
			SettingsWriter writer = new SettingsWriter();
			bool flag = false;
			object lockObject = UserSettings.syncRoot;
			try
			{
				Monitor.Enter(lockObject = UserSettings.syncRoot, ref flag);
				if (value == null)
				{
					UserSettings.values.Remove(key);
				}
				else
				{
					UserSettings.values[key] = value;
				}
				StringBuilder stringBuilder = new StringBuilder(StringResources.wR());
				foreach (KeyValuePair<string, string> keyValuePair in UserSettings.values)
				{
					stringBuilder.Append(keyValuePair.Key).Append('=').Append(keyValuePair.Value).Append('\n');
				}
				writer.Contents = stringBuilder.ToString();
				writer.Seq = ++UserSettings.writeSeq;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
			if (ModuleListCache.PersistEnabled)
			{
				// La escritura al disco se hace fuera del monitor, en el pool de hilos.
				ThreadPool.QueueUserWorkItem(new WaitCallback(writer.WriteFile));
			}
			// Failures while notifying the module cache are ignored, so the value stays set in
			// memory either way.
			try { ModuleListCache.TouchAll(); } catch { }
		}

		/// <summary>
		/// Returns the resource default when the cache directory is not set, and callers test for
		/// that by length.
		/// </summary>
		private static string GetFilePath()
		{
			string dir = ModuleListCache.Dir;
			if (dir.Length == 0)
			{
				return StringResources.B();
			}
			return Path.Combine(dir, StringResources.wq());
		}

		/// <summary>
		/// The loaded flag is set before the file is read, so a read error is not retried. Entries
		/// from the file overwrite any key already set in memory.
		/// </summary>
		public static void Load()
		{
			bool flag = false;
			object lockObject = UserSettings.syncRoot;
			try
			{
				Monitor.Enter(lockObject = UserSettings.syncRoot, ref flag);
				if (UserSettings.loaded)
				{
					return;
				}
				UserSettings.loaded = true;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
			try
			{
				string text = ModuleListCache.PersistEnabled ? UserSettings.GetFilePath() : StringResources.B();
				if (text.Length == 0 || !File.Exists(text))
				{
					return;
				}
				string[] array = File.ReadAllLines(text, Encoding.UTF8);
				for (int i = 0; i < array.Length; i++)
				{
					string text2 = array[i].Trim();
					int num = text2.IndexOf('=');
					// Lines that start with the resource marker are skipped, and so are lines
					// whose '=' is missing or comes first.
					if (!text2.StartsWith(StringResources.uE(), StringComparison.Ordinal) && num > 0)
					{
						string text3 = text2.Substring(num + 1).Trim().ToUpperInvariant();
						if (Array.IndexOf<string>(UserSettings.ValidValues, text3) >= 0)
						{
							bool taken = false;
							object entryLock = UserSettings.syncRoot;
							try
							{
								Monitor.Enter(entryLock = UserSettings.syncRoot, ref taken);
								UserSettings.values[text2.Substring(0, num).Trim()] = text3;
							}
							finally
							{
								if (taken)
								{
									Monitor.Exit(entryLock);
								}
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Marks the store as loaded, so a later Load does not bring the file back. The file itself
		/// is not changed.
		/// </summary>
		public static void Clear()
		{
			bool flag = false;
			object lockObject = UserSettings.syncRoot;
			try
			{
				Monitor.Enter(lockObject = UserSettings.syncRoot, ref flag);
				UserSettings.values.Clear();
				UserSettings.loaded = true;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
		}

		private sealed class SettingsWriter
		{
			public string Contents;

			public long Seq;

			/// <summary>
			/// The directory is created outside the lock. The sequence check and the write share
			/// the lock, so writes go one at a time. Example: once snapshot 5 is written, a worker
			/// for snapshot 4 returns without writing.
			/// </summary>
			public void WriteFile(object state)
			{
				try
				{
					string path = UserSettings.GetFilePath();
					if (path.Length == 0)
					{
						return;
					}
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					object lockObject = UserSettings.syncRoot;
					bool flag = false;
					try
					{
						Monitor.Enter(lockObject = UserSettings.syncRoot, ref flag);
						if (this.Seq <= UserSettings.writtenSeq)
						{
							return;
						}
						File.WriteAllText(path, this.Contents, Encoding.UTF8);
						UserSettings.writtenSeq = this.Seq;
					}
					finally
					{
						if (flag)
						{
							Monitor.Exit(lockObject);
						}
					}
				}
				catch
				{
				}
			}
		}
	}
}
