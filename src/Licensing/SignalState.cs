/*
 * Mutable record for one signal's entry, stop, target, exit, flags and notes, with defaults set at
 * construction.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;

namespace Licensing {
    public class SignalState {
        public DateTime EntryDate;
        public double EntryPrice;
        public double StopPrice;
        public double TargetPrice;
        public double ExitPrice;
        public double PositionSize;
        public McDecision Decision = McDecision.Mantener;
        public bool IsOpen;
        public int Shares;
        public int Bars;
        public int Retries;
        public int Level;
        /// <summary>
        /// Fixed array of four slots, all null until assigned.
        /// </summary>
        public MarketSnapshot[] Snapshots = new MarketSnapshot[4];
        public int Rank;
        public string Symbol = StringResources.Ba();
        public McDivLevel DivLevel;
        public string Label = StringResources.Ba();
        public string Source = StringResources.Bo();
        public int Streak;
        public bool Confirmed;
        public double Score;
        public int MaxBars;
        public bool Alerted;
        public int MinBars;
        public int ExitBar;
        public int EntryBar;
        public bool IsLong;
        public bool IsShort;
        public bool IsFlat;
        public string Reason = StringResources.B();
        /// <summary>
        /// Starts as NaN, so an unset confidence differs from a real 0 and any arithmetic on it
        /// stays NaN until assigned.
        /// </summary>
        public double Confidence = double.NaN;
        public string Notes = StringResources.B();
        public bool IsPending;
        /// <summary>
        /// Each instance gets its own Warnings and Errors lists, so adding to one state never
        /// affects another.
        /// </summary>
        public List<string> Warnings = new List<string>();
        public List<string> Errors = new List<string>();
        public int Age;
        public DateTime LastUpdate;
    }
}
