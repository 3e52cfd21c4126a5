using System;
using Trading;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class ZoneRecordTests
    {
        [Fact]
        public void EachCsvValueLandsUnderItsHeaderColumn()
        {
            var record = new ZoneRecord
            {
                Time = new DateTime(2026, 3, 10, 10, 15, 0), Direction = -1, Entry = 21000.5, ATR1M = double.NaN,
                Metrics = new Candidate2 { EntryPrice2 = 21010, StopPrice2 = 21000, HasFvg = true, FvgSize = 0.1 }
            };
            string[] header = ZoneRecord.ColumnHeaders.Split(';');
            string[] row = record.ToCsvLine().Split(';');
            Assert.Equal(header.Length, row.Length);
            Func<string, string> cell = name => row[Array.IndexOf(header, name)];
            Assert.Equal("2026-03-10 10:15:00", cell("Time"));
            Assert.Equal("Short", cell("Direction"));
            Assert.Equal("21000.5000", cell("Entry"));
            Assert.Equal("NA", cell("ATR1M"));
            Assert.Equal("21010.0000", cell("ZoneHigh"));
            Assert.Equal("21000.0000", cell("ZoneLow"));
            Assert.Equal("Y", cell("HasFVG"));
            Assert.Equal("Y", cell("FVG_A"));
        }
    }
}
