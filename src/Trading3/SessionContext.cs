/*
 * A data holder for session values with public fields and no behavior; callers fill and read its
 * fields directly.
 */
using System;
using System.Collections.Generic;
using App.Protection;
using Licensing;

namespace Trading3
{
    public sealed class SessionContext
    {
        public List<TradeSetup> Levels = new List<TradeSetup>();
        /// <summary>
        /// Poc and the price fields below start as NaN rather than 0.
        /// </summary>
        public double Poc = double.NaN;

        public SignalState Instrument;
        public SlopeWindow CurrentBar;
        public DateTime CurrentTime;
        public DateTime LastTime;

        /// <summary>
        /// Text fields start with the value of StringResources.B() instead of null.
        /// </summary>
        public string Label = Resources.StringResources.B();

        public ExecutionInfo Trend;
        public ConfluenceResult Momentum;
        public MomentumReport Structure;
        public RangeSnapshot Pivots;
        public ZoneSet OpeningRange;
        public MarketStructure Context;

        public TrainInfo Sessions;
        /// <summary>
        /// Signal and PreviousSignal hold the SessionState type that OpeningRangeTracker.Update
        /// returns.
        /// </summary>
        public SessionState Signal;
        public SessionState PreviousSignal;
        /// <summary>
        /// The global:: prefix resolves App.Protection from the root namespace, so a nearer
        /// namespace or type named App cannot capture it.
        /// </summary>
        public global::App.Protection.SetupDetector Calendar;

        public string Note = Resources.StringResources.B();
        public string Tag = Resources.StringResources.B();

        public double Bid = double.NaN;
        public double Ask = double.NaN;
        public string Comment = Resources.StringResources.B();
        public double Mid = double.NaN;
        public double Last = double.NaN;

        /// <summary>
        /// Priority starts at -9, unlike the other int fields, which start at 0.
        /// </summary>
        public int Priority = -9;
        public double High = double.NaN;
        public double Low = double.NaN;

        public double Spread;
        public double Slippage;
        public double Ceiling;
        public double Floor;

        public bool IsOpen;

        public double Margin;

        public bool IsActive;
        public int Generation;
        public int Revision;

        public bool IsReady;
        public double Threshold;

        public bool IsHalted;
        public bool IsClosing;
        public bool IsPaused;

        public VelneFenLib.MpPocState PocState;
        public int Attempts;
        public DateTime ExpiresAt;

        /// <summary>
        /// Levels and Children start as empty lists, so they can be appended to without a null
        /// check.
        /// </summary>
        public List<ZoneTouch> Children = new List<ZoneTouch>();
        public int Ordinal;
        public bool IsLocked;
        public bool IsDirty;
        public SignalReport Journal;
    }
}
