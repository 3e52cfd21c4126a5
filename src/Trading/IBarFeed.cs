/*
 * Contract for a feed that takes price bars, returns OrderRecord entries since a time, checks and
 * writes entries, and subscribes by key.
 */
using System;
using System.Collections.Generic;

namespace Trading
{
    public interface IBarFeed
    {
        string SourceId { get; }

        void AddBar(DateTime time, double open, double high, double low, double close, double volume);

        List<OrderRecord> GetBarsSince(DateTime since);

        bool HasBarAt(OrderRecord record, DateTime time);

        void WriteEntry(OrderRecord record, string first, string second, string third);

        string GetSourceLabel();

        void Subscribe(string key);
    }
}
