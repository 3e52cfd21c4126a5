using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using App.Guard;
using App.Trading.Zones;
using Resources;
using Runtime;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class JournalTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-jr-" + Guid.NewGuid().ToString("N"));

        public JournalTests() { NinjaTrader.Core.Globals.UserDataDir = dir; }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private static void Write(string file, string kind, string follower, string quantity)
        {
            // The copier's audit line, as TradeMirror.Log writes it.
            Utf8FileHelper.AppendLine(file, StringResources.BcR(), string.Join(StringResources.Bp(), new[]
            { DateTime.Now.ToString(StringResources.yf()), "", kind, "Master", follower, "MNQ 03-26", quantity, "", "", "", "", "msg" }));
        }

        [Fact]
        public void CacheLoadsTheCopierAuditAndTheParserSumsItPerFollower()
        {
            string file = Path.Combine(MarketDataCache.Dir, StringResources.Bcq() + "20260105" + StringResources.aVC());
            Write(file, StringResources.yA(), "F1", "-2");
            Write(file, StringResources.yB(), "", "");
            Write(file, StringResources.yC(), "F1", "");

            Assert.True(LogEntryCache.TryRefresh(true));
            var sw = Stopwatch.StartNew();
            while (LogEntryCache.Busy && sw.ElapsedMilliseconds < 10000) Thread.Sleep(10);
            var rows = LogEntryCache.Last;
            Assert.Equal(3, rows.Count);
            Assert.Equal(-2, rows[0].RecordCount);
            // Picking the instrument keeps its rows. Every filter field is set: unset ones hold the hidden empty text, which the stand-in makes non-empty.
            var bySymbol = new TradeFilter { SymbolFilter = "MNQ 03-26", DirectionFilter = "", ProfitFilter = "", AccountFilter = "", SearchText = "", CategoryFilter = "" };
            Assert.Equal(3, rows.Count(r => bySymbol.Matches(r, DateTime.Now)));

            var summary = TradeLogParser.ParseTradeRows(rows);
            Assert.Equal(new[] { "F1", "Master" }, summary.Select(s => s.Name));
            Assert.Equal(new[] { 1, 1, 0 }, new[] { summary[0].CopiedCount, summary[0].ErrorCount, summary[0].InfoCount });
            Assert.Equal(StringResources.yC(), summary[0].Status);
            Assert.Equal(1, summary[1].InfoCount);
        }
    }
}
