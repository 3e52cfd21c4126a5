/*
 * Holds a dated record with two text fields, start and end indexes, and a score that starts as
 * NaN.
 */
using System;

namespace App.Trading.Zones
{
    public sealed class SessionRecord {
        public string Tag = Resources.StringResources.B();

        public string Note = Resources.StringResources.B();

        public DateTime Date;

        public int StartIndex;

        public int EndIndex = 0;

        public double Score = double.NaN;
    }
}
