using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Licensing;
using Resources;
using VelneFenLib;

namespace Analysis
{
    /// <summary>
    /// The per-account funding records (one file per account under the store root). A record is
    /// written through a temporary file, so a failed write leaves the previous one in place.
    /// </summary>
    public static class FundedSourceCache
    {
        private static readonly object Sync = new object();
        private static string storeRoot = "";

        public static string BuildFilePath(string userDataDir)
        {
            return Path.Combine(userDataDir ?? "", StringResources.afg(), StringResources.sz(), "funded");
        }

        public static void SetStoreRoot(string root)
        {
            lock (Sync) storeRoot = root ?? "";
        }

        private static string PathFor(string account)
        {
            string root;
            lock (Sync) root = storeRoot;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(account)) return null;
            StringBuilder name = new StringBuilder();
            foreach (char c in account) name.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return Path.Combine(root, name + ".txt");
        }

        /// <summary>The stored record of the account, or null when none is stored. Throws when the file cannot be read.</summary>
        public static FundingState FindRecord(string account)
        {
            string path = PathFor(account);
            if (path == null || !File.Exists(path)) return null;
            lock (Sync) return FundingState.Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>Like FindRecord, but never throws: source is Unreadable when a stored record cannot be read, else None.</summary>
        public static FundingState LoadRecord(string account, out ScFundedSource source)
        {
            try
            {
                FundingState state = FindRecord(account);
                source = ScFundedSource.None;
                return state;
            }
            catch
            {
                source = ScFundedSource.Unreadable;
                return null;
            }
        }

        private static void Save(string account, FundingState state)
        {
            string path = PathFor(account);
            if (path == null) throw new InvalidOperationException();
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, state.ToText(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }

        /// <summary>Raises the account's known maximum to at least value; an unreadable record is started anew.</summary>
        public static bool TryUpdateMinimum(string account, double value, DateTime utcNow, out string failure)
        {
            failure = null;
            try
            {
                ScFundedSource source;
                FundingState state = LoadRecord(account, out source) ?? new FundingState();
                if (double.IsNaN(state.KnownMaximum) || value > state.KnownMaximum) state.KnownMaximum = value;
                state.UpdatedUtc = utcNow;
                Save(account, state);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The day's profit: the realized figure when known, else the balance now minus the
        /// balance at the start of the same trading day; NaN otherwise.
        /// </summary>
        public static double ComputeDelta(FundingState funding, DateTime tradingDay, double balance, double realized)
        {
            if (!double.IsNaN(realized)) return realized;
            if (funding == null || funding.Day != tradingDay.Date || double.IsNaN(balance) || double.IsNaN(funding.DayStartBalance)) return double.NaN;
            return balance - funding.DayStartBalance;
        }

        /// <summary>
        /// Updates the account's record with the equity and balance now (first equity, high and
        /// low water marks, balance at the start of the trading day), stores it and evaluates
        /// the rule against it. Throws when the record cannot be stored.
        /// </summary>
        public static LimitResult EvaluateForTag(string account, DrawdownRule rule, double equity, double balance, double realized, DateTime utcNow, DateTime nowEt, string instrument)
        {
            DateTime tradingDay = ProductInfo.RollToNextDayAfterCutoff(nowEt);
            ScFundedSource source;
            FundingState state;
            lock (Sync)
            {
                state = LoadRecord(account, out source) ?? new FundingState();
                if (!double.IsNaN(equity))
                {
                    if (double.IsNaN(state.StartBalance)) state.StartBalance = equity;
                    if (double.IsNaN(state.PeakBalance) || equity > state.PeakBalance) state.PeakBalance = equity;
                    if (double.IsNaN(state.LowWaterMark) || equity < state.LowWaterMark) state.LowWaterMark = equity;
                }
                if (state.Day != tradingDay.Date)
                {
                    state.Day = tradingDay.Date;
                    state.DayStartBalance = balance;
                }
                state.UpdatedUtc = utcNow;
                state.Instrument = instrument ?? "";
                Save(account, state);
            }
            LimitResult result = LimitEvaluator.Evaluate(rule, state, equity, balance, ComputeDelta(state, tradingDay, balance, realized), tradingDay);
            result.FundedSource = source;
            return result;
        }
    }
}
