/*
 * Data holders for orders and pullback reports. TradeOrder carries an order's ids, prices, times,
 * status and message lists, plus helpers that build and split a sequence/symbol key and make a
 * copy. The Runtime types LevelInfo, PullbackLeg, ReactionSample and PullbackReport group counts,
 * flags, prices and text for a pullback. Only Clone, the key helpers, IsOpen, Remaining and Text
 * run any logic. Everything else is public fields with defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Resources;
using VelneFenLib.Auto;

namespace App.Guard
{
    /// <summary>
    /// Fields are public and mutable. Ids default to -1, prices to NaN and times to
    /// DateTime.MinValue, each meaning unset.
    /// </summary>
    public sealed class TradeOrder
    {
        public const int DefaultRevision = 1;
        public const string PendingEntryStatus = "PENDING_ENTRY";
        public const string OpenStatus = "OPEN";
        public const string ClosedStatus = "CLOSED";
        public long Ticket;
        public int RetryCount;
        public int Priority;
        public int Generation;
        public double Volume;
        public bool IsSimulated;
        public bool IsFilled;
        public double StopPrice;
        public double TargetPrice;
        public bool IsCancelled;
        public bool IsRejected;
        public bool IsExpired;
        public bool IsBreakEven;

        /// <summary>
        /// The sequence is written with the invariant culture, so the key does not vary with
        /// locale. A null symbol is replaced by the StringResources.B() value.
        /// </summary>
        public static string FormatKey(long entrySequence, string symbol)
        {
            return entrySequence.ToString(CultureInfo.InvariantCulture) + StringResources.Blg() + (symbol ?? StringResources.B());
        }

        /// <summary>
        /// Splits at the first '~'. Text before it is the sequence, and text after it is the
        /// symbol. With no '~', the whole string is the sequence and the symbol keeps its default.
        /// Null or empty input leaves entrySequence at -1. A sequence part that is not a number
        /// makes TryParse set entrySequence to 0. For example, "42~X" gives 42 and "X", and "abc"
        /// gives 0.
        /// </summary>
        public static void ParseKey(string signalId, out long entrySequence, out string symbol)
        {
            entrySequence = -1;
            symbol = StringResources.B();
            if (string.IsNullOrEmpty(signalId))
                return;
            int idx = signalId.IndexOf('~');
            string seqPart = idx < 0 ? signalId : signalId.Substring(0, idx);
            symbol = idx < 0 ? StringResources.B() : signalId.Substring(idx + 1);
            long.TryParse(seqPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out entrySequence);
        }

        /// <summary>
        /// True when Status equals either of two resource strings. One of them is Status's initial
        /// value, so a newly built order counts as open.
        /// </summary>
        public bool IsOpen
        {
            get { return Status == StringResources.axK() || Status == StringResources.ayL(); }
        }

        /// <summary>
        /// Reflection copies every public field that is neither const nor readonly. The readonly
        /// lists are skipped by that loop, so the copy keeps its own new lists and receives the
        /// same items, which leaves the two orders' lists independent.
        /// </summary>
        public TradeOrder Clone()
        {
            TradeOrder copy = new TradeOrder();
            FieldInfo[] fields = typeof(TradeOrder).GetFields();
            foreach (FieldInfo field in fields)
                if (!field.IsLiteral && !field.IsInitOnly)
                    field.SetValue(copy, field.GetValue(this));
            copy.Events.AddRange(Events);
            copy.Warnings.AddRange(Warnings);
            copy.Notes.AddRange(Notes);
            return copy;
        }

        public string Status = StringResources.ayL();
        public string Comment = StringResources.B();
        public string Symbol = StringResources.B();
        public string Account = StringResources.B();
        public string Side = StringResources.B();
        public string OrderType = StringResources.B();
        public string TimeInForce = StringResources.B();
        public string Note = StringResources.B();
        public string Exchange = StringResources.lC();
        public string Region = StringResources.lb();
        public string Tag = StringResources.B();
        public string Label = StringResources.B();
        public string Source = StringResources.B();
        public DateTime OpenedAt = DateTime.MinValue;
        public DateTime ClosedAt = DateTime.MinValue;
        public DateTime SubmittedAt = DateTime.MinValue;
        public DateTime UpdatedAt = DateTime.MinValue;
        public double EntryPrice = double.NaN;
        public string Broker = StringResources.B();
        public long BrokerId = -1;
        /// <summary>
        /// Events, Warnings and Notes are readonly, so Clone fills the copy's lists from them
        /// instead of sharing the list objects.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public string Strategy = StringResources.B();
        public long ParentId = -1;
        public double Limit = double.NaN;
        public double Trigger = double.NaN;
        public string Route = StringResources.B();
        public long ClientId = -1;
        public double Average = double.NaN;
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public double Ceiling = double.NaN;
        public double Floor = double.NaN;
        public double Spread = double.NaN;
        public double Slippage = double.NaN;
        public string Kind = StringResources.BlH();
        public string Venue = StringResources.B();
        public string Reason = StringResources.B();
        public string Tolerance = StringResources.B();
        public string Detail = StringResources.B();
        public DateTime ExpiresAt = DateTime.MinValue;
    }
}

namespace Runtime
{
    public sealed class LevelInfo
    {
        public int Depth;
        public double Ratio;
        public string Code = StringResources.B();
        public string Name = StringResources.B();
    }

    /// <summary>
    /// Remaining never goes below 0. For example, Total 5 and Done 7 give 0, not −2.
    /// </summary>
    public sealed class PullbackLeg
    {
        public object Payload;
        public int Count;
        public bool IsArmed;
        public bool IsActive;
        public bool IsConfirmed;
        public int Total;
        public int Done;
        public bool IsTriggered;

        public int Remaining
        {
            get { return Math.Max(0, Total - Done); }
        }

        public long Id = -1;
        public string Title = StringResources.B();
        public string Subtitle = StringResources.B();
        public string Description = StringResources.B();
        public string Footnote = StringResources.B();
        public string Prefix = StringResources.B();
        public string Suffix = StringResources.B();
        public double Low = double.NaN;
        public double High = double.NaN;
    }

    public sealed class ReactionSample
    {
        public int Bars;
        public double Distance;
        public DateTime Timestamp;
        public double Weight;
        public string Kind = StringResources.B();
        public string Tag = StringResources.B();
        public string Label = StringResources.B();
        public string Source = StringResources.B();
    }

    public sealed class PullbackReport
    {
        public ScRecState RecordState;
        public PullbackLeg Primary;
        public PullbackLeg Secondary;
        public LevelInfo Info;
        public int Attempts;
        public bool IsReady;
        public bool IsValid;

        /// <summary>
        /// Joins RecordState's text, then the Messages joined with a separator (only when there are
        /// any), then the Tags joined and wrapped between two resource strings (only when there are
        /// any). Empty lists add the StringResources.B() value instead.
        /// </summary>
        public string Text
        {
            get
            {
                return string.Concat(
                    RecordState,
                    Messages.Count > 0 ? StringResources.LP() + string.Join(StringResources.a(), Messages.ToArray()) : StringResources.B(),
                    Tags.Count > 0 ? StringResources.aM() + string.Join(StringResources.a(), Tags.ToArray()) + StringResources.aN() : StringResources.B());
            }
        }

        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Tags = new List<string>();
        public readonly List<PullbackLeg> Legs = new List<PullbackLeg>();
        public readonly List<PullbackLeg> Alerts = new List<PullbackLeg>();
        public readonly List<PullbackLeg> Records = new List<PullbackLeg>();
    }
}
