using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// One open trade as the trade engine manages it: entry, stop, legs and the management rules
    /// (break-even, profit lock, trailing, partial exit, session window). Evaluate is called once
    /// per bar and returns at most one command (Exit, Partial or MoveStop); the stop only ever
    /// tightens. Distances in R are multiples of RiskPerUnit, the entry-to-initial-stop distance.
    /// Atr holds the tick size the engine sets on each new trade.
    /// </summary>
    public sealed class TradePosition
    {
        public sealed class Fill
        {
            public string Tag = StringResources.B();
            public int Lots;
            public double Price = double.NaN;
            public string Source = StringResources.B();
            public string Detail = StringResources.B();
        }

        public int Side;
        public int Quantity;
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public double InitialStop = double.NaN;
        public double RiskPerUnit;
        public double LastFill = double.NaN;
        public DateTime EntryTime;
        public DateTime LastUpdate;
        public MpTradePhase Phase = MpTradePhase.Inicial;
        public string PhaseText = StringResources.B();
        public string StatusText = StringResources.B();
        public string StatusNote = StringResources.B();
        public string DefaultNote = StringResources.B();
        public string EntryTag = StringResources.B();
        public string ExitTag = StringResources.B();
        public string FirstFillTag = StringResources.B();
        public string OpeningTag = StringResources.B();
        public string ClosingTag = StringResources.B();
        public double PendingStop = double.NaN;
        public double LastPriceCache = double.NaN;
        public double EntryBuffer = double.NaN;
        public bool IsAutoManaged;
        public double MaxFavorable;
        public double MaxAdverse;
        public double LockedR;
        public double TrailStopPrice = double.NaN;
        public bool PartialDone;
        public List<Fill> Fills = new List<Fill>();
        public List<string> Journal = new List<string>();

        // Management settings; the engine's template carries them and every trade is a clone.
        public double Atr = 0.25;
        public double AverageRange;
        public double k;
        public double l;
        public bool UseBreakeven;
        public bool UseFixedPointBreakeven;
        public double FixedBreakevenPoints;
        public double ProtectFixedR = 1.0;
        public double ProtectAtrMultiple;
        public bool UseProtectStop;
        public bool eiv;
        public double ProfitLockMultiple = 1.5;
        public double ProfitLockOffset = 0.5;
        public bool UseMaxLossStop;
        public double MaxLossR = 1.0;
        public double AtrStopMultiple = 1.0;
        public MpTrailModo TrailMode;
        public bool UseTrailingStop;
        public double TrailStartR = 3.0;
        public double TrailStopRatio = 0.25;
        public bool UseBreakevenLock;
        public bool UsePartialExit;
        public double PartialTriggerR = 1.0;
        public double PartialFraction = 0.5;
        public bool UseLevelTargets;
        public bool UseVolatilityTrail;
        public bool UseRiskTrail;
        public bool UseSessionWindow;
        /// <summary>Time of day at which a session-window trade is closed.</summary>
        public TimeSpan SessionStart = new TimeSpan(16, 0, 0);

        private double lastPrice = double.NaN;

        public static string PhaseLabel(MpTradePhase phase)
        {
            if (phase == MpTradePhase.Trailing) { return StringResources.aIa(); }
            if (phase == MpTradePhase.ProfitLock) { return StringResources.aIA(); }
            if (phase == MpTradePhase.Protegida) { return StringResources.ahz(); }
            return StringResources.ahZ();
        }

        public TradePosition Clone()
        {
            TradePosition copy = (TradePosition)MemberwiseClone();
            copy.Fills = new List<Fill>();
            foreach (Fill fill in Fills)
            {
                copy.Fills.Add(new Fill { Tag = fill.Tag, Lots = fill.Lots, Price = fill.Price, Source = fill.Source, Detail = fill.Detail });
            }
            copy.Journal = new List<string>(Journal);
            return copy;
        }

        public void Start(int side, int quantity, double price, double stop, DateTime time, string entryTag, string exitTag)
        {
            Side = side;
            Quantity = quantity;
            EntryPrice = price;
            StopPrice = stop;
            InitialStop = stop;
            RiskPerUnit = Math.Abs(price - stop);
            LastFill = price;
            lastPrice = price;
            EntryTime = time;
            EntryTag = entryTag ?? StringResources.B();
            ExitTag = exitTag ?? StringResources.B();
            Phase = MpTradePhase.Inicial;
            PhaseText = PhaseLabel(Phase);
            MaxFavorable = 0;
            MaxAdverse = 0;
            LockedR = 0;
            TrailStopPrice = double.NaN;
            PartialDone = false;
            Fills.Clear();
            Fills.Add(new Fill { Tag = DefaultNote, Lots = quantity, Price = price, Detail = EntryTag });
        }

        /// <summary>An add-on leg: the entry becomes the size-weighted average of all legs.</summary>
        public void AddFill(string tag, int quantity, double price, string source, string detail)
        {
            if (quantity <= 0) { return; }
            double total = Quantity + quantity;
            EntryPrice = Quantity > 0 && !double.IsNaN(EntryPrice) ? (EntryPrice * Quantity + price * quantity) / total : price;
            Quantity += quantity;
            LastFill = price;
            Fills.Add(new Fill { Tag = tag ?? StringResources.B(), Lots = quantity, Price = price, Source = source ?? StringResources.B(), Detail = detail ?? StringResources.B() });
        }

        /// <summary>Open profit at the last evaluated price; 0 before any price is known.</summary>
        public double FloatingPnl(double pointValue)
        {
            if (double.IsNaN(lastPrice) || double.IsNaN(EntryPrice)) { return 0; }
            return (lastPrice - EntryPrice) * Side * Quantity * pointValue;
        }

        public TradeCommand Evaluate(SessionContext context, string preCloseMessage)
        {
            if (Side == 0 || Quantity <= 0) { return null; }
            double high = context.CurrentBar.Secondary;
            double low = context.CurrentBar.Tertiary;
            double close = context.Ceiling;
            lastPrice = close;
            LastUpdate = context.CurrentTime;
            double favorable = Side > 0 ? high - EntryPrice : EntryPrice - low;
            double adverse = Side > 0 ? EntryPrice - low : high - EntryPrice;
            if (!double.IsNaN(favorable)) { MaxFavorable = Math.Max(MaxFavorable, favorable); }
            if (!double.IsNaN(adverse)) { MaxAdverse = Math.Max(MaxAdverse, adverse); }
            if (preCloseMessage != null) { return TradeCommand.Exit(preCloseMessage); }
            if (UseSessionWindow)
            {
                // Session-window trades run untouched until the flat time.
                return context.CurrentTime.TimeOfDay >= SessionStart ? TradeCommand.Exit(StringResources.ExpiredText()) : null;
            }
            if (RiskPerUnit <= 0) { return null; }
            if (UsePartialExit && !PartialDone && Quantity > 1 && MaxFavorable >= PartialTriggerR * RiskPerUnit)
            {
                PartialDone = true;
                int lots = Math.Max(1, Math.Min(Quantity - 1, (int)Math.Floor(Quantity * PartialFraction)));
                TradeCommand partial = new TradeCommand { Kind = MpCmdKind.Partial, Lots = lots, Message = PhaseText };
                return partial;
            }
            double best = EntryPrice + Side * MaxFavorable;
            double stop = StopPrice;
            MpTradePhase phase = Phase;
            double locked = LockedR;
            if (UseBreakeven)
            {
                double trigger = UseFixedPointBreakeven ? FixedBreakevenPoints * Atr : ProtectFixedR * RiskPerUnit;
                if (MaxFavorable >= trigger && Tighter(EntryPrice + Side * ProtectAtrMultiple * Atr, stop))
                {
                    stop = EntryPrice + Side * ProtectAtrMultiple * Atr;
                    if (phase == MpTradePhase.Inicial) { phase = MpTradePhase.Protegida; }
                }
            }
            if (eiv && MaxFavorable >= ProfitLockMultiple * RiskPerUnit && Tighter(EntryPrice + Side * ProfitLockOffset * RiskPerUnit, stop))
            {
                stop = EntryPrice + Side * ProfitLockOffset * RiskPerUnit;
                phase = MpTradePhase.ProfitLock;
                locked = ProfitLockOffset;
            }
            if (UseMaxLossStop && MaxFavorable >= MaxLossR * RiskPerUnit && Tighter(best - Side * AtrStopMultiple * RiskPerUnit, stop))
            {
                stop = best - Side * AtrStopMultiple * RiskPerUnit;
                phase = MpTradePhase.Trailing;
            }
            if (UseTrailingStop && MaxFavorable >= TrailStartR * RiskPerUnit)
            {
                double trail = best - Side * TrailStopRatio * MaxFavorable;
                // With the break-even lock the trailed stop never falls back behind the entry.
                if (UseBreakevenLock && (trail - EntryPrice) * Side < 0) { trail = EntryPrice; }
                if (Tighter(trail, stop)) { stop = trail; phase = MpTradePhase.Trailing; }
            }
            stop = Math.Round(stop / Atr) * Atr;
            // The stop moves only when it tightens and stays at least one tick behind the close.
            if (!Tighter(stop, StopPrice) || (close - stop) * Side <= Atr) { return null; }
            if (phase == MpTradePhase.Trailing) { TrailStopPrice = stop; }
            LockedR = phase == MpTradePhase.Trailing ? (stop - EntryPrice) * Side / RiskPerUnit : locked;
            Phase = phase;
            PhaseText = PhaseLabel(phase);
            StopPrice = stop;
            return TradeCommand.MoveStop(stop, PhaseText);
        }

        private bool Tighter(double candidate, double current)
        {
            return !double.IsNaN(candidate) && (double.IsNaN(current) || (candidate - current) * Side > 1e-9);
        }
    }
}
