using System;
using System.Collections.Generic;
using App.Protection;

namespace Licensing2
{
    /// <summary>
    /// One complete frame published by SessionAnalyzer for the renderer: the sessions, two level
    /// entries per session (high, then low) and the delta readings. A frame is built once and then
    /// only read; Instance is the empty frame shown before the first bar.
    /// </summary>
    public sealed class ChartDataHub
    {
        public static readonly ChartDataHub Instance = new ChartDataHub();

        public DateTime LastSync = DateTime.MinValue;
        public readonly List<SessionRange> Sessions = new List<SessionRange>();
        public readonly List<ChartSettings> Settings = new List<ChartSettings>();
        public readonly List<ReadingRecord> Readings = new List<ReadingRecord>();
    }

    /// <summary>
    /// One session window of a trading day. IsActive is true while the session is still forming;
    /// Updated is the last time the window was drawn up to.
    /// </summary>
    public sealed class SessionRange
    {
        public int Index;
        public bool IsActive;
        public DateTime Start;
        public DateTime End;
        public DateTime Updated;
    }

    /// <summary>
    /// A strong synthetic-delta move at a level: Count is +1 at a low, -1 at a high.
    /// </summary>
    public sealed class ReadingRecord
    {
        public DateTime Timestamp;
        public int Count;
        public double Value;
        public string Label = Resources.StringResources.B();
    }
}
