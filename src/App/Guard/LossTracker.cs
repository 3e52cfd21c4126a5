/*
 * Accumulates each account's realized P&L, fees and peak for one trading day, and keeps the
 * serialized fill records behind those totals in a file per account. RecordTrade is the entry
 * point: it appends a record line, and then Apply updates the totals and rewrites the file.
 * GetOrCreate returns the cached day, or rebuilds it from the file, or starts empty once the
 * trading day changes. CheckLimit and Describe turn the totals and a loss limit into blocking or
 * status text. Every shared dictionary is guarded by syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Licensing;
using Resources;

namespace App.Guard
{
	/// <summary>One account's realized P&amp;L figures for one trading day.</summary>
	public sealed class AccountDayStats
	{
		/// <summary>Net equity change today: realized minus fees.</summary>
		public double NetTotal;

		/// <summary>Summed realized P&amp;L before fees.</summary>
		public double GrossProfit;

		/// <summary>Summed positive fees.</summary>
		public double Fees;

		/// <summary>Highest net total reached today.</summary>
		public double PeakNet;

		/// <summary>Fills counted.</summary>
		public int TradeCount;

		/// <summary>Fills that carried a fee.</summary>
		public int ReportedCount;

		/// <summary>
		/// True only when at least one fill was counted and every fill carried a fee, so 3 trades
		/// with 3 reported gives true and 0 trades gives false.
		/// </summary>
		public bool AllNet { get { return TradeCount > 0 && ReportedCount == TradeCount; } }

		public string Account = StringResources.Empty();
		public DateTime Day = DateTime.MinValue;

		/// <summary>Fill ids already counted, so a replay cannot count a fill twice.</summary>
		public readonly HashSet<string> SeenIds = new HashSet<string>(StringComparer.Ordinal);
	}

	/// <summary>Per-account daily realized-loss tracking, persisted to one file per
	/// account and trading day. All state sits behind one lock.</summary>
	public static class LossTracker
	{
		public const string DailyLossBlockReason = "BLOCKED_ACCOUNT_DAILY_LOSS";

		private static readonly object syncRoot = new object();
		/// <summary>
		/// Each account has a single entry, matched case-insensitively, and it holds only the most
		/// recently used day.
		/// </summary>
		private static readonly Dictionary<string, AccountDayStats> days =
			new Dictionary<string, AccountDayStats>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// When this is empty, GetFilePath returns null, so nothing is loaded or saved.
		/// </summary>
		public static string StorageDirectory = StringResources.Empty();
		private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
		/// <summary>
		/// Keyed by object reference, because AccountDayStats does not override equality.
		/// </summary>
		private static readonly Dictionary<AccountDayStats, List<string>> records =
			new Dictionary<AccountDayStats, List<string>>();

		public static DateTime ToTradingDay(DateTime time)
		{
			return ProductInfo.RollToNextDayAfterCutoff(time);
		}

		/// <summary>
		/// Keeps letters, digits, '-' and '_' and turns every other character into '_', so "Sim
		/// 101" becomes "Sim_101" and null becomes empty.
		/// </summary>
		private static string SanitizeName(string name)
		{
			var builder = new StringBuilder();
			string text = name ?? StringResources.Empty();
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
			}
			return builder.ToString();
		}

		private static string GetFilePath(string account)
		{
			if (!string.IsNullOrEmpty(StorageDirectory))
				return Path.Combine(StorageDirectory, StringResources.LossFilePrefix() + SanitizeName(account) + StringResources.LossFileExtension());
			return null;
		}

		public static AccountDayStats GetStats(string account, DateTime time)
		{
			lock (syncRoot)
			{
				return GetOrCreate(account ?? StringResources.Empty(), ToTradingDay(time));
			}
		}

		private static AccountDayStats GetOrCreate(string account, DateTime day)
		{
			AccountDayStats stats;
			// A cached entry for an earlier day is replaced, first from the file and otherwise by
			// fresh zeroed stats.
			if (days.TryGetValue(account, out stats) && stats.Day == day)
				return stats;
			AccountDayStats loaded = Load(account, day);
			if (loaded == null)
			{
				var created = new AccountDayStats();
				created.Account = account;
				created.Day = day;
				loaded = created;
			}
			stats = loaded;
			days[account] = stats;
			return stats;
		}

		private static AccountDayStats Apply(string account, DateTime time, string id, double realized, double commission)
		{
			lock (syncRoot)
			{
				AccountDayStats stats = GetOrCreate(account ?? StringResources.Empty(), ToTradingDay(time));
				// A non-empty id already seen leaves the totals unchanged, but empty or null ids
				// are always counted.
				if (!string.IsNullOrEmpty(id) && !stats.SeenIds.Add(id))
					return stats;
				// A NaN, zero or negative commission counts as no fee. For example, realized 50
				// with commission 2.5 adds 50 to gross, 2.5 to fees and 47.5 to net, and raises
				// ReportedCount.
				bool hasFee = !double.IsNaN(commission) && commission > 0d;
				double fee = hasFee ? commission : 0d;
				stats.TradeCount++;
				if (hasFee)
					stats.ReportedCount++;
				stats.GrossProfit += realized;
				stats.Fees += fee;
				stats.NetTotal += realized - fee;
				// PeakNet starts at 0, so only a positive net ever raises it.
				if (stats.NetTotal > stats.PeakNet)
					stats.PeakNet = stats.NetTotal;
				Save(stats);
				return stats;
			}
		}

		public static double GetHeadroom(AccountDayStats stats, double limit)
		{
			// With no stats, the whole limit magnitude is headroom.
			if (stats == null)
				return Math.Abs(limit);
			return ProductInfo.ClampAmount(limit, stats.PeakNet, stats.NetTotal);
		}

		public static string CheckLimit(string account, DateTime time, double limit)
		{
			// A zero or NaN limit disables the check, because a NaN comparison is false.
			if (!(Math.Abs(limit) > 0d))
				return null;
			AccountDayStats stats = GetStats(account, time);
			// Any headroom above the 1e-09 tolerance passes. Otherwise the block text shows net,
			// the peak when it is positive, and the limit.
			if (GetHeadroom(stats, limit) > 1e-09)
				return null;
			return StringResources.DailyLossLimitPrefix() + stats.NetTotal.ToString(StringResources.SignedMoneyFormat(), Culture) + StringResources.DetailEnd()
				+ (stats.PeakNet > 0d ? StringResources.PeakLabel() + stats.PeakNet.ToString(StringResources.PeakFormat(), Culture) + StringResources.DetailEnd() : StringResources.Empty())
				+ StringResources.LimitLabel() + Math.Abs(limit).ToString(StringResources.MoneyFormat(), Culture) + StringResources.BlockSuffix();
		}

		public static string Describe(AccountDayStats stats, double limit)
		{
			if (stats == null)
				return StringResources.Empty();
			// Fee wording has three cases: every fill carried a fee, none did, or a "reported of
			// total" count.
			string netText = stats.TradeCount == 0
				? StringResources.NoTradesText()
				: stats.NetTotal.ToString(StringResources.NetFormat(), Culture) + StringResources.NetSuffix()
					+ (stats.AllNet ? StringResources.AllNetText()
						: stats.ReportedCount == 0 ? StringResources.NoFeesText()
						: StringResources.FeesPrefix() + stats.ReportedCount + StringResources.CountSeparator() + stats.TradeCount + StringResources.FeesSuffix());
			return netText + StringResources.TradesLabel() + stats.TradeCount + StringResources.HeadroomLabel()
				+ GetHeadroom(stats, limit).ToString(StringResources.MoneyFormat(), Culture) + StringResources.LimitSeparator()
				+ Math.Abs(limit).ToString(StringResources.MoneyFormat(), Culture) + StringResources.DetailEnd();
		}

		private static void Save(AccountDayStats stats)
		{
			string path = GetFilePath(stats.Account);
			if (path == null)
				return;
			try
			{
				Directory.CreateDirectory(StorageDirectory);
				if (File.Exists(path))
				{
					// A file whose header date is later than this day is left as it is, so stale
					// stats never overwrite a newer day.
					string firstLine = File.ReadAllText(path).Split('\n')[0];
					DateTime fileDay;
					if (firstLine.StartsWith(StringResources.DateHeader(), StringComparison.Ordinal)
						&& DateTime.TryParseExact(firstLine.Substring(4).Trim(), StringResources.DateFormat(), Culture, DateTimeStyles.None, out fileDay)
						&& fileDay > stats.Day)
						return;
				}
				var builder = new StringBuilder();
				builder.Append(StringResources.DateHeader()).Append(stats.Day.ToString(StringResources.DateFormat(), Culture)).Append('\n');
				foreach (string record in GetRecords(stats))
					builder.Append(record).Append('\n');
				// The text is written to a temporary file first, and that file is moved into place
				// after the old file is deleted.
				string tempPath = path + StringResources.TempFileSuffix();
				File.WriteAllText(tempPath, builder.ToString());
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tempPath, path);
			}
			catch
			{
			}
		}

		private static List<string> GetRecords(AccountDayStats stats)
		{
			List<string> list;
			// The list is created on first use.
			if (!records.TryGetValue(stats, out list))
			{
				list = new List<string>();
				records[stats] = list;
			}
			return list;
		}

		private static AccountDayStats Load(string account, DateTime day)
		{
			string path = GetFilePath(account);
			if (path == null || !File.Exists(path))
				return null;
			try
			{
				string[] lines = File.ReadAllText(path).Split('\n');
				// Without the date header, null is returned and the caller starts an empty day.
				if (lines.Length == 0 || !lines[0].StartsWith(StringResources.DateHeader(), StringComparison.Ordinal))
					return null;
				DateTime savedDay = DateTime.ParseExact(lines[0].Substring(4).Trim(), StringResources.DateFormat(), Culture);
				// A file saved for another trading day is ignored.
				if (savedDay != day)
					return null;
				var stats = new AccountDayStats();
				stats.Account = account;
				stats.Day = day;
				for (int i = 1; i < lines.Length; i++)
				{
					string[] parts = lines[i].Trim().Split('|');
					// A line is used only when it splits on '|' into at least 4 fields and starts
					// with the fill tag.
					if (parts.Length < 4 || parts[0] != StringResources.FillRecordTag())
						continue;
					double realized = double.Parse(parts[2], Culture);
					double commission = parts[3] == StringResources.NaNToken() ? double.NaN : double.Parse(parts[3], Culture);
					// Duplicate ids in the file are skipped, and the totals follow the same
					// arithmetic as Apply.
					if (parts[1].Length > 0 && !stats.SeenIds.Add(parts[1]))
						continue;
					bool hasFee = !double.IsNaN(commission) && commission > 0d;
					stats.TradeCount++;
					if (hasFee)
						stats.ReportedCount++;
					stats.GrossProfit += realized;
					stats.Fees += hasFee ? commission : 0d;
					stats.NetTotal += realized - (hasFee ? commission : 0d);
					if (stats.NetTotal > stats.PeakNet)
						stats.PeakNet = stats.NetTotal;
					// Kept lines go back into the record list, so the next Save rewrites the full
					// history.
					GetRecords(stats).Add(lines[i].Trim());
				}
				return stats;
			}
			catch
			{
				// A parse failure on any line discards the whole file, and the day starts empty.
				return null;
			}
		}

		public static AccountDayStats RecordTrade(string account, DateTime time, string id, double realized, double commission)
		{
			lock (syncRoot)
			{
				AccountDayStats stats = GetOrCreate(account ?? StringResources.Empty(), ToTradingDay(time));
				// A seen id returns before a record is appended, so the file gets no duplicate
				// line.
				if (!string.IsNullOrEmpty(id) && stats.SeenIds.Contains(id))
					return stats;
				// The id has separators and line breaks escaped, amounts use round-trip format,
				// and a NaN commission is written as its token.
				GetRecords(stats).Add(StringResources.FillRecordPrefix()
					+ (id ?? StringResources.Empty()).Replace(StringResources.FieldSeparator(), StringResources.EscapedSeparator()).Replace(StringResources.LineBreak(), StringResources.EscapedLineBreak())
					+ StringResources.FieldSeparator() + realized.ToString(StringResources.RoundTripFormat(), Culture)
					+ StringResources.FieldSeparator() + (double.IsNaN(commission) ? StringResources.NaNToken() : commission.ToString(StringResources.RoundTripFormat(), Culture)));
				// Apply takes the same lock again (Monitor is reentrant). The record is already in
				// the list, so the save it triggers includes this fill.
				return Apply(account, time, id, realized, commission);
			}
		}

		public static void ClearAll()
		{
			lock (syncRoot)
			{
				// Only the in-memory caches are dropped, and the files on disk remain.
				days.Clear();
				records.Clear();
			}
		}
	}
}
