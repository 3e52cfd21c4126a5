/*
 * Simulates trades from one ZoneEngine's signals, one bar at a time, and records signal and trade
 * rows as delimited text. The constructor picks tick size, point value, minimum room and
 * instrument names by market symbol, then builds the engine. ProcessBar settles any pending or
 * open trade against the new bar, then runs the engine and, when LogEnabled, may turn a signal
 * into a pending trade that fills on a later bar's open. At most one trade is pending or open at a
 * time. CloseTrade moves it into ClosedTrades with its result in R.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace App.Trading.Zones
{
    /// <summary>
    /// Mutable record of one trade from signal to exit. Quantity holds the signal's direction and
    /// is used as the side sign in every price calculation.
    /// </summary>
    public sealed class TradeState {
        public string OriginType = Resources.StringResources.B();

        public string ExitReason = Resources.StringResources.B();

        public string EntrySession = Resources.StringResources.B();

        public ZoneRecord Signal;

        public DateTime SignalTime;

        public DateTime FillTime;

        /// <summary>
        /// From this time on, an open trade is closed at the bar's close.
        /// </summary>
        public DateTime TimeoutTime;

        public DateTime BarTime;

        public DateTime ExitTime;

        public DateTime EntrySessionTime;

        public int Quantity;

        public double EntryPrice;

        /// <summary>
        /// Points at risk per unit: fill minus stop, signed by side. It is positive for every
        /// active trade because a non-positive risk cancels the fill.
        /// </summary>
        public double RiskAmount;

        public double ExitPrice;

        /// <summary>
        /// Exit minus entry, signed by side, divided by RiskAmount.
        /// </summary>
        public double FinalR;

        public double StopPrice;

        /// <summary>
        /// Set to NaN at fill when the target is not beyond the fill price, which disables the
        /// target exit.
        /// </summary>
        public double TargetPrice;

        /// <summary>
        /// Largest favourable and adverse moves in points, taken from each bar's extremes; they
        /// start at zero and never decrease.
        /// </summary>
        public double MaxFavorable;

        public double MaxAdverse;
    }

    public sealed class TradeSimulator {
        public const string IZE12_C2_ALLRELAX = "IZE12_C2_ALLRELAX";

        public readonly ZoneEngine Strategy;

        public readonly double TickSize;

        public readonly double PointValue;

        public readonly double MinimumRoomPoints;

        public readonly string Symbol;

        public readonly string SuggestedInstrument;

        public readonly string Instrument;

        /// <summary>
        /// Gates trade simulation, counters and logs. When it is false, ProcessBar only runs the
        /// engine and fills ValidatedSignals.
        /// </summary>
        public bool LogEnabled;

        /// <summary>
        /// A signal accepted on an earlier bar that waits to fill at the next bar's open;
        /// UpdateTrades clears it whether it fills or is cancelled.
        /// </summary>
        public TradeState PendingTrade;

        public TradeState ActiveTrade;

        public readonly List<TradeState> ClosedTrades = new List<TradeState>();

        public readonly List<string> SignalLog = new List<string>();

        public readonly List<string> TradeLog = new List<string>();

        /// <summary>
        /// Counters move only while LogEnabled. Each entry-type signal adds to SignalCount and then
        /// to exactly one of RejectedCount, SkippedCount or EntryCount, so ValidatedCount equals
        /// SkippedCount plus EntryCount. CancelledCount counts pending trades dropped later.
        /// </summary>
        public int SignalCount;

        public int ValidatedCount;

        public int EntryCount;

        public int SkippedCount;

        public int RejectedCount;

        public int CancelledCount;

        public const string T1SW_ORIGINAL = "T1SW_ORIGINAL";

        /// <summary>
        /// Every entry-type signal passing IsValidSignal, collected even when LogEnabled is false
        /// and whether or not a trade was taken.
        /// </summary>
        public readonly List<ZoneRecord> ValidatedSignals = new List<ZoneRecord>();

        public bool UseExtendedReason;

        public const string NotValidated = "NO VALIDADO";

        public const string SignalHeaderColumns = "SignalTimeNY;Market;Rule;Validation;Type;OpportunityId;ZoneId;Direction;TouchBucket;TargetType;Entry;Stop;Target;RoomToTargetR;RiskPts;RiskCategory;InstrumentSuggested;OriginType;HtfLiquidityQuality;Decision;Detail";

        public const string TradeHeaderColumns = "SignalTimeNY;Market;Rule;Validation;OpportunityId;ZoneId;Direction;EntryTimeNY;Fill;Stop;Target;RiskPts;RiskCategory;Instrument;Qty;ExitTimeNY;ExitPrice;ExitReason;FinalR;OriginType";

        public string LastLine = Resources.StringResources.B();
        /// <summary>
        /// The market is upper-cased; a null or empty market falls back to a default symbol.
        /// Unknown symbols get tick 0.25, point value 20 and minimum room 2, and each pair of table
        /// keys shares one settings block.
        /// </summary>
        public TradeSimulator(string market) {
            Symbol = string.IsNullOrEmpty(market) ? Resources.StringResources.CF() : market.ToUpperInvariant();
            EntryPreset preset;
            string key;
            if ((key = Symbol) != null) {
                // The six-entry table is built on first use and kept in a static, so later
                // simulators reuse it.
                if (LookupTables.IndexMap07 == null) {
                    Dictionary<string, int> map = new Dictionary<string, int>(6);
                    map.Add(Resources.StringResources.Cf(), 0);
                    map.Add(Resources.StringResources.xp(), 1);
                    map.Add(Resources.StringResources.Cg(), 2);
                    map.Add(Resources.StringResources.xQ(), 3);
                    map.Add(Resources.StringResources.CG(), 4);
                    map.Add(Resources.StringResources.xq(), 5);
                    LookupTables.IndexMap07 = map;
                }

                int index;
                if (LookupTables.IndexMap07.TryGetValue(key, out index)) {
                    switch (index) {
                        case 0:
                        case 1:
                        {
                            TickSize = 0.25;
                            PointValue = 50;
                            MinimumRoomPoints = 5;
                            SuggestedInstrument = Resources.StringResources.Cf();
                            Instrument = Resources.StringResources.xp();
                            break;
                        }

                        case 2:
                        case 3:
                        {
                            TickSize = 1;
                            PointValue = 5;
                            MinimumRoomPoints = 0.5;
                            SuggestedInstrument = Resources.StringResources.Cg();
                            Instrument = Resources.StringResources.xQ();
                            break;
                        }

                        case 4:
                        case 5:
                        {
                            TickSize = 0.1;
                            PointValue = 50;
                            MinimumRoomPoints = 5;
                            SuggestedInstrument = Resources.StringResources.CG();
                            Instrument = Resources.StringResources.xq();
                            break;
                        }
                    }
                } else {
                    TickSize = 0.25;
                    PointValue = 20;
                    MinimumRoomPoints = 2;
                    SuggestedInstrument = Resources.StringResources.CF();
                    Instrument = Resources.StringResources.PY();
                }
            } else {
                TickSize = 0.25;
                PointValue = 20;
                MinimumRoomPoints = 2;
                SuggestedInstrument = Resources.StringResources.CF();
                Instrument = Resources.StringResources.PY();
            }

            preset = EntryPreset.FromPreset(Resources.StringResources.aiQ());
            // Market settings become the engine's StopBufferRatio, RiskTierOne and RiskTierTwo;
            // the preset supplies MaxRetests and Options.
            Strategy = new ZoneEngine
            {
                StopBufferRatio = TickSize,
                RiskTierOne = PointValue,
                RiskTierTwo = MinimumRoomPoints,
                MaxRetests = preset.Count,
                Options = preset,
            };
        }

        /// <summary>
        /// Both fields must match exactly, with ordinal, case-sensitive string equality.
        /// </summary>
        public static bool IsValidSignal(ZoneRecord signal) {
            return signal.TouchBucket == Resources.StringResources.sF() && signal.TargetType == Resources.StringResources.akQ();
        }

        /// <summary>
        /// NaN prints as the default text instead of a number; invariant culture keeps the decimal
        /// separator fixed across machines.
        /// </summary>
        private static string FormatPrice(double value) {
            return !double.IsNaN(value) ? value.ToString(Resources.StringResources.ajS(), Invariant) : Resources.StringResources.B();
        }

        private static string FormatTime(DateTime value) {
            return value != DateTime.MinValue ? value.ToString(Resources.StringResources.BQ(), Invariant) : Resources.StringResources.B();
        }

        /// <summary>
        /// Buckets time of day: after 9:30 through 16:00, after 16:00 through 18:00, after 3:00
        /// through 9:30, and everything else. The first bucket gives a 16:00 timeout in
        /// UpdateTrades; every other bucket gives 16:55.
        /// </summary>
        private static string SessionLabel(DateTime time) {
            TimeSpan timeOfDay = time.TimeOfDay;
            if (timeOfDay > new TimeSpan(9, 30, 0) && timeOfDay <= new TimeSpan(16, 0, 0)) {
                return Resources.StringResources.alk();
            }

            if (timeOfDay > new TimeSpan(16, 0, 0) && timeOfDay <= new TimeSpan(18, 0, 0)) {
                return Resources.StringResources.alL();
            }

            return timeOfDay > new TimeSpan(3, 0, 0) && timeOfDay <= new TimeSpan(9, 30, 0) ? Resources.StringResources.kn() : Resources.StringResources.km();
        }

        /// <summary>
        /// Gives one text for the first risk category (a prefix plus SuggestedInstrument), another
        /// for the second (the figure 3 plus Instrument), and a fallback for any other value.
        /// </summary>
        private string InstrumentLabel(string riskCategory) {
            return riskCategory == Resources.StringResources.wr() ? Resources.StringResources.oZ() + SuggestedInstrument : riskCategory == Resources.StringResources.Tv() ? 3.ToString() + Resources.StringResources.Bs() + Instrument : Resources.StringResources.all();
        }

        /// <summary>
        /// Trades are settled against this bar before the engine sees it. A signal produced on this
        /// bar can therefore only become pending, and it fills no earlier than the next bar.
        /// </summary>
        public List<ZoneRecord> ProcessBar(DateTime time, double open, double high, double low, double close, double volume) {
            DateTime sessionDate = ZoneEngine.SessionDate(time);
            if (LogEnabled) {
                UpdateTrades(time, open, high, low, close, sessionDate);
            }

            List<ZoneRecord> signals = Strategy.ProcessBar(time, open, high, low, close, volume);
            foreach (ZoneRecord signal in signals) {
                if (signal.Type == Resources.StringResources.ajv() && IsValidSignal(signal)) {
                    ValidatedSignals.Add(signal);
                }
            }

            if (LogEnabled) {
                this.HandleSignals(signals, sessionDate);
            }

            return signals;
        }

        /// <summary>
        /// Writes one value per SignalHeaderColumns column, in that order. signal.Instrument fills
        /// RiskCategory, and the zone's Tag and Hint fill the two columns before Decision. LastLine
        /// is also refreshed.
        /// </summary>
        private void LogSignal(ZoneRecord signal, string decision, string detail) {
            ContractInfo info = new ContractInfo(signal);
            SignalLog.Add(
                string.Join(Resources.StringResources.Bp(), new string[]
                {
                    FormatTime(signal.Time),
                    Symbol,
                    Resources.StringResources.alM(),
                    Resources.StringResources.alm(),
                    signal.Type,
                    signal.OpportunityId,
                    signal.InstitutionalZoneId,
                    signal.Direction > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc(),
                    signal.TouchBucket,
                    signal.TargetType,
                    FormatPrice(signal.EntryPrice),
                    FormatPrice(signal.StopPrice),
                    FormatPrice(signal.TargetPrice),
                    FormatPrice(signal.RoomToTargetR),
                    FormatPrice(signal.RiskPoints),
                    signal.Instrument,
                    signal.Type == Resources.StringResources.ajv() ? InstrumentLabel(signal.Instrument) : Resources.StringResources.B(),
                    info.Name,
                    info.Description,
                    decision,
                    Utf8FileHelper.NormalizeText(detail),
                }));
            LastLine = FormatTime(signal.Time) + Resources.StringResources.Bs() + (signal.Direction > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc()) + Resources.StringResources.Bs() + signal.OpportunityId + Resources.StringResources.Ee() + decision;
        }

        /// <summary>
        /// Types starting with one prefix are logged as blocked with their own reason and are not
        /// counted. Other non-entry types are ignored. Because the first accepted signal sets
        /// PendingTrade, any later valid signal on the same bar is skipped.
        /// </summary>
        private void HandleSignals(List<ZoneRecord> signals, DateTime sessionDate) {
            TradeState trade;
            foreach (ZoneRecord signal in signals) {
                if (signal.Type.StartsWith(Resources.StringResources.aEq(), StringComparison.Ordinal)) {
                    this.LogSignal(signal, Resources.StringResources.alN(), signal.IZBlockedReason);
                    continue;
                }

                if (signal.Type != Resources.StringResources.ajv()) {
                    continue;
                }

                SignalCount = SignalCount + 1;
                if (!IsValidSignal(signal)) {
                    RejectedCount = RejectedCount + 1;
                    // The decision names the failed check: the touch-bucket label when TouchBucket
                    // fails, otherwise the target-type label followed by the actual TargetType.
                    this.LogSignal(signal, signal.TouchBucket != Resources.StringResources.sF() ? Resources.StringResources.alO() : Resources.StringResources.aln() + signal.TargetType, Resources.StringResources.alo());
                    continue;
                }

                ValidatedCount = ValidatedCount + 1;
                if (ActiveTrade != null || PendingTrade != null) {
                    SkippedCount = SkippedCount + 1;
                    this.LogSignal(signal, Resources.StringResources.alP(), Resources.StringResources.alp());
                    continue;
                }

                EntryCount = EntryCount + 1;
                TradeSimulator simulator = this;
                trade = new TradeState();
                trade.Signal = signal;
                trade.SignalTime = signal.Time;
                // BarTime keeps the signal's session date, and UpdateTrades cancels the fill if
                // the next bar falls on another session date.
                trade.BarTime = sessionDate;
                trade.Quantity = signal.Direction;
                trade.StopPrice = signal.StopPrice;
                trade.TargetPrice = signal.TargetPrice;
                trade.OriginType = signal.Instrument;
                simulator.PendingTrade = trade;
                this.LogSignal(signal, Resources.StringResources.alQ(), UseExtendedReason ? Resources.StringResources.alr() : Resources.StringResources.alq() + InstrumentLabel(signal.Instrument) + Resources.StringResources.alR());
            }
        }

        /// <summary>
        /// A pending trade is resolved first. If it fills, the same bar is then checked for stop,
        /// target and timeout.
        /// </summary>
        private void UpdateTrades(DateTime time, double open, double high, double low, double close, DateTime sessionDate) {
            if (PendingTrade != null) {
                TradeState pending = PendingTrade;
                PendingTrade = null;
                int direction = pending.Quantity;
                string session = SessionLabel(time);
                DateTime timeout = sessionDate.Add(session == Resources.StringResources.alk() ? new TimeSpan(16, 0, 0) : new TimeSpan(16, 55, 0));
                // The fill is the open worsened by one tick. With direction +1, open 100 and
                // TickSize 0.25, the fill is 100.25; a stop at 99 then gives risk 1.25.
                double fill = open + (direction * TickSize);
                double risk = (fill - pending.StopPrice) * direction;
                // Checks run in order: a different session date, then a time at or past the
                // timeout, then non-positive risk. Only the first matching reason is logged.
                string cancelReason = sessionDate != pending.BarTime ? Resources.StringResources.alT() : time >= timeout ? Resources.StringResources.als() : risk <= 0 ? Resources.StringResources.alS() : null;
                if (cancelReason != null) {
                    CancelledCount = CancelledCount + 1;
                    this.LogSignal(pending.Signal, cancelReason, Resources.StringResources.alt() + FormatTime(time) + Resources.StringResources.aN());
                } else {
                    pending.FillTime = time;
                    pending.EntryPrice = fill;
                    pending.RiskAmount = risk;
                    pending.EntrySessionTime = sessionDate;
                    pending.TimeoutTime = timeout;
                    pending.EntrySession = session;
                    // A target at or behind the fill is dropped rather than cancelling the trade,
                    // leaving stop and timeout as the only exits.
                    if ((pending.TargetPrice - fill) * direction <= 0) {
                        pending.TargetPrice = double.NaN;
                    }

                    ActiveTrade = pending;
                }
            }

            if (ActiveTrade != null) {
                TradeState trade = ActiveTrade;
                int side = trade.Quantity;
                // Excursions use the bar's extremes before exits are checked, so the exit bar
                // still counts toward them.
                trade.MaxFavorable = Math.Max(trade.MaxFavorable, ((side > 0 ? high : low) - trade.EntryPrice) * side);
                trade.MaxAdverse = Math.Max(trade.MaxAdverse, (trade.EntryPrice - (side > 0 ? low : high)) * side);
                // On the fill bar the open is already the entry, so stop and target exits there
                // use their exact prices and are not adjusted to the open.
                bool isFillBar = time == trade.FillTime;
                double stop = trade.StopPrice;
                // Stop is checked before target, so a bar touching both closes as a stop.
                bool stopHit = side > 0 ? low <= stop : high >= stop;
                bool targetHit = !double.IsNaN(trade.TargetPrice) && (side > 0 ? high >= trade.TargetPrice : low <= trade.TargetPrice);
                if (stopHit) {
                    // Every stop exit loses one extra tick. After the fill bar, a gap through the
                    // stop exits at the worse open: a long trade with stop 99 and open 98.5 exits
                    // at 98.5 - 0.25 = 98.25.
                    this.CloseTrade((isFillBar ? stop : (side > 0 ? Math.Min(stop, open) : Math.Max(stop, open))) - (side * TickSize), time, Resources.StringResources.Pw());
                    return;
                }

                if (targetHit) {
                    // A gap past the target exits at the better open, with no tick deducted.
                    this.CloseTrade(isFillBar ? trade.TargetPrice : (side > 0 ? Math.Max(trade.TargetPrice, open) : Math.Min(trade.TargetPrice, open)), time, Resources.StringResources.alU());
                    return;
                }

                // A timeout or a change of session date exits at the close, minus one tick in the
                // trade's direction.
                if (time >= trade.TimeoutTime || sessionDate != trade.EntrySessionTime) {
                    this.CloseTrade(close - (side * TickSize), time, Resources.StringResources.alu());
                }
            }
        }

        /// <summary>
        /// Needs ActiveTrade set, and RiskAmount is kept above zero at fill. With entry 100.25,
        /// risk 1.25 and exit 98.25, FinalR is (98.25 - 100.25) / 1.25 = -1.6.
        /// </summary>
        private void CloseTrade(double exitPrice, DateTime exitTime, string reason) {
            TradeState trade = ActiveTrade;
            ActiveTrade = null;
            trade.ExitPrice = exitPrice;
            trade.ExitTime = exitTime;
            trade.ExitReason = reason;
            trade.FinalR = ((exitPrice - trade.EntryPrice) * trade.Quantity) / trade.RiskAmount;
            ClosedTrades.Add(trade);
            // Trades whose OriginType matches the first risk category are logged with
            // SuggestedInstrument and quantity 1; all others with Instrument and quantity 3. These
            // quantities appear only in the log, and FinalR stays per unit.
            bool isPrimary = trade.OriginType == Resources.StringResources.wr();
            TradeLog.Add(
                string.Join(Resources.StringResources.Bp(), new string[]
                {
                    FormatTime(trade.SignalTime),
                    Symbol,
                    Resources.StringResources.alM(),
                    Resources.StringResources.alm(),
                    trade.Signal.OpportunityId,
                    trade.Signal.InstitutionalZoneId,
                    trade.Quantity > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc(),
                    FormatTime(trade.FillTime),
                    FormatPrice(trade.EntryPrice),
                    FormatPrice(trade.StopPrice),
                    FormatPrice(trade.TargetPrice),
                    FormatPrice(trade.RiskAmount),
                    trade.OriginType,
                    isPrimary ? SuggestedInstrument : Instrument,
                    (isPrimary ? 1 : 3).ToString(Invariant),
                    FormatTime(trade.ExitTime),
                    FormatPrice(trade.ExitPrice),
                    reason,
                    trade.FinalR.ToString(Resources.StringResources.alV(), Invariant),
                    trade.Signal.Zone != null ? trade.Signal.Zone.Tag : Resources.StringResources.B(),
                })
            );
            LastLine = Resources.StringResources.alv() + trade.Signal.OpportunityId + Resources.StringResources.alW() + reason + Resources.StringResources.Bs() + trade.FinalR.ToString(Resources.StringResources.ahS(), Invariant) + Resources.StringResources.alw();
        }

        /// <summary>
        /// Flattens at the entry price, so a trade closed here records FinalR 0. A pending trade is
        /// dropped without a log row or a cancel count.
        /// </summary>
        public void CloseAtTime(DateTime time) {
            if (ActiveTrade != null) {
                this.CloseTrade(ActiveTrade.EntryPrice, time, Resources.StringResources.aKa());
            }

            PendingTrade = null;
        }

        /// <summary>
        /// Reports signal, validated, entry and skipped counts plus closed trades; rejected and
        /// cancelled counts are left out.
        /// </summary>
        public string GetSummary() {
            return SignalCount + Resources.StringResources.alX() + ValidatedCount + Resources.StringResources.alx() + EntryCount + Resources.StringResources.alY() + SkippedCount + Resources.StringResources.aly() + ClosedTrades.Count + Resources.StringResources.alZ();
        }

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Takes the zone's Tag and Hint from a signal, using the default text when the signal has
        /// no zone.
        /// </summary>
        private struct ContractInfo {
            public string Name;

            public string Description;

            public ContractInfo(ZoneRecord signal) {
                Name = signal.Zone != null ? signal.Zone.Tag : Resources.StringResources.B();
                Description = signal.Zone != null ? signal.Zone.Hint : Resources.StringResources.B();
            }
        }
    }
}
