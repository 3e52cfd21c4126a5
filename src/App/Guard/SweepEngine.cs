/*
 * Advances a futures-style session model one bar at a time through ProcessBar. Each accepted bar
 * updates ATR, the volume ratio, the day and overnight extremes and the opening range, and settles
 * queued simulated exits. Inside the configured session, keyed price levels from many sources are
 * armed as TradeSetup objects. A bar that trades beyond levels by the sweep distance hands one
 * chosen armed setup per side that bar and resets the rest. LevelsByKey, usedKeys, usedLevelTimes
 * and activeTrades are shared by every step, and usedKeys is cleared on each new trading day.
 * SyncOrderState writes what happened to CurrentTrade's order back onto the setup, and
 * CompleteExit, RecordExitFill and LogTradeEvent write journal rows through BuildLogRow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Protection;
using App.Trading.Zones;
using Licensing;
using Resources;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading3;
using AverageTrueRange = App.Protection.AverageTrueRange;
using SwingPoint = App.Protection.SwingPoint;

namespace App.Guard
{
    /// <summary>
    /// Advances once per bar: maintains the liquidity levels of the session, arms setups on
    /// them, picks one setup per swept side and journals the outcome of each setup.
    /// </summary>
    public sealed class SweepEngine
    {
        /// <summary>
        /// Signature of SampleCallback: it receives an absolute bar index and that bar's ATR,
        /// returns a number and hands text back through zoneText.
        /// </summary>
        public delegate double SampleHandler(int bar, double atrOfBar, out string zoneText);

        public const string FormatVersion = "1.0";
        public const string StrategyId = "NQ_LR1";
        /// <summary>
        /// Holds 72 semicolon-separated names, and BuildLogRow emits 72 values in exactly this
        /// order; for example the 46th value is the P&amp;L figure. A column added or moved here
        /// must be added or moved there too.
        /// </summary>
        public const string ColumnHeaders = "Timestamp;SetupId;Direction;EventId;OpportunityId;LiquidityType;LiquidityPrice;SweepPrice;SweepDepthTicks;ReclaimPrice;ReclaimBars;ATR;DisplacementPoints;DisplacementATR;BodyRatio;MSSLevel;MSSConfirmed;FvgHigh;FvgLow;FvgSize;FirstPullbackPrice;PullbackDepthPct;ReactionHigh;ReactionLow;VWAPAlignment;POCConfluence;VolumeRatio;IntermarketState;Entry;Stop;Target;AvailableRR;Instrument;Quantity;RiskUSD;SignalValid;Executed;BlockedReason;SuppressedByOverlap;ExecutedBy;MFE;MAE;ExitPrice;ExitReason;FinalR;PnLUSD;State;InvalidationReason;LiquidityLevelId;SourceLiquidity;LiquidityClass;MachineId;SweepBar;ReclaimBar;MSSType;MSSBar;FvgId;FvgMid;PullbackZone;ReactionBullish;SignalBar;ConfirmationBar;EntryBar;VolRatioSweep;VolRatioReclaim;VolRatioDisplacement;VolRatioConfirmation;DisplacementVolumeHigh;Observation;TargetLabel;Detail;LR1Version";

        /// <summary>
        /// When set, SyncOrderState pulls the pending order from the trader and records the setup
        /// as not executed, whatever the trader decided.
        /// </summary>
        public bool IsHalted;
        public SampleHandler SampleCallback;
        /// <summary>
        /// Read in EvaluateTradeContext, where only its first two values are tested against the
        /// setup's price band. A throwing source is treated the same as a null one.
        /// </summary>
        public Func<double[]> LevelSource;
        /// <summary>
        /// Prototype that QueueTradeRecord clones for each queued record; while it is null, no
        /// records are queued.
        /// </summary>
        public TradePosition TradeRecorder;
        /// <summary>
        /// Absolute index of the latest accepted bar, raised by one per bar and never reset.
        /// GetBarFromEnd converts it into a position in the capped barHistory.
        /// </summary>
        private int barIndex;
        public SessionContext CurrentSnapshot;
        /// <summary>
        /// True only when the first bar of a trading day falls in (18:00, 18:15]. This gates
        /// carrying the day's range into PriorDayHigh/Low at the next rollover, and it gates
        /// offering the overnight high/low levels.
        /// </summary>
        private bool sessionStartedAtOpen;
        private int openingRangeBars;
        private bool openingRangeComplete;
        /// <summary>
        /// Cleared at the start of every ProcessBar, so it refers to a setup from the current bar
        /// only. If it is set by the end of the bar, its Order becomes LastOrder, and
        /// SyncOrderState acts on it.
        /// </summary>
        public TradeSetup CurrentTrade;
        public Trading3.TradeSetup LastOrder;
        public int SignalCount;
        /// <summary>
        /// Raised by RecordBlockedEvent only when its suppressed flag is true, and reported by
        /// SerializeState.
        /// </summary>
        public int SuppressedCount;

        public DetectorSettings Config = new DetectorSettings();
        /// <summary>
        /// Price step used to round level prices, to turn tick counts from Config into price
        /// distances and in the one-tick duplicate test.
        /// </summary>
        public double TickSize = 0.25;
        /// <summary>
        /// ComputeTradeSize compares this cap against riskPoints × PointValue and against
        /// riskPoints × ScaleFactor × ScaleContracts, so it shares their unit.
        /// </summary>
        public double RiskCapPoints = 500d;
        public double PointValue = 20d;
        public double ScaleFactor = 2d;
        public int ScaleContracts = 3;
        public bool AllowScaling = true;
        /// <summary>
        /// Fed one DaySnapshot per bar. Its trend is read before the update, so Sweep receives the
        /// trend as of the previous bar.
        /// </summary>
        public readonly StructureTracker DepthBook = new StructureTracker();
        private readonly AverageTrueRange atrCalculator = new AverageTrueRange();
        /// <summary>
        /// Taken from atrCalculator before the current bar is added, so it reflects completed
        /// earlier bars only. It stays NaN until the calculator yields a value, and ProcessBar
        /// stops before level work while it is NaN or not positive.
        /// </summary>
        public double currentAtr = double.NaN;
        /// <summary>
        /// Current volume divided by the mean volume of the previous LookbackBars bars, which
        /// excludes the current bar; NaN when history is short or that mean is zero.
        /// </summary>
        public double VolumeRatio = double.NaN;
        /// <summary>
        /// Capped at 400 entries. A LookbackBars above 400 therefore never produces a ratio.
        /// </summary>
        private readonly List<double> volumeHistory = new List<double>();
        private readonly List<Candle> barHistory = new List<Candle>();
        /// <summary>
        /// Bars stamped at or before this time are rejected by ProcessBar, so input must arrive in
        /// strictly increasing time order.
        /// </summary>
        public DateTime lastBarTime = DateTime.MinValue;
        public double lastClose = double.NaN;
        /// <summary>
        /// Levels keyed by the level name (with one substring replaced) joined to the tick-rounded
        /// price. The same name at the same rounded price is therefore one level, while different
        /// names at one price stay separate.
        /// </summary>
        public readonly Dictionary<string, SetupInfo> LevelsByKey = new Dictionary<string, SetupInfo>();
        /// <summary>
        /// Keys consumed during the current trading day. A key here blocks both AddLevel and
        /// candidate selection, and the set is cleared on each trading-day rollover.
        /// </summary>
        private readonly HashSet<string> usedKeys = new HashSet<string>();
        /// <summary>
        /// Time each key was last marked used. It survives rollovers and is only purged after 5
        /// days, so AddLevel cannot re-create a removed level for that long.
        /// </summary>
        private readonly Dictionary<string, DateTime> usedLevelTimes = new Dictionary<string, DateTime>();
        private DateTime tradingDay = DateTime.MinValue;
        private double dayHigh = double.NaN;
        private double dayLow = double.NaN;
        public double PriorDayHigh = double.NaN;
        public double PriorDayLow = double.NaN;
        /// <summary>
        /// Accumulates the high/low of bars after 18:00 or at or before 09:30, and overnightEndTime
        /// records the last such bar; both reset at each rollover.
        /// </summary>
        public double regularHoursHigh = double.NaN;
        public double regularHoursLow = double.NaN;
        private DateTime overnightEndTime = DateTime.MinValue;
        public double OpeningRangeHigh = double.NaN;
        public double OpeningRangeLow = double.NaN;
        private DateTime openingRangeTime = DateTime.MinValue;
        /// <summary>
        /// Cached copy of the tracker's RthHigh/RthLow. It keeps the last known values when the
        /// tracker reports NaN.
        /// </summary>
        private double rthHigh = double.NaN;
        private double rthLow = double.NaN;
        /// <summary>
        /// Setups being armed or worked; finished ones move to closedTrades at the end of
        /// ProcessBar.
        /// </summary>
        public readonly List<TradeSetup> activeTrades = new List<TradeSetup>();
        public readonly List<TradeSetup> closedTrades = new List<TradeSetup>();
        /// <summary>
        /// Searched before closedTrades by RecordExitFill; this class only reads it.
        /// </summary>
        public readonly List<TradeSetup> trackedTrades = new List<TradeSetup>();
        /// <summary>
        /// Cleared at the start of every ProcessBar, so it holds entries written since the latest
        /// bar began.
        /// </summary>
        public readonly List<AlertInfo> tradeLog = new List<AlertInfo>();
        public readonly Dictionary<string, int> eventCounts = new Dictionary<string, int>();
        public readonly Dictionary<string, int> blockedCounts = new Dictionary<string, int>();
        public string lastSignalNote = StringResources.B();
        /// <summary>
        /// Records queued by QueueTradeRecord and settled bar by bar in ProcessPendingExits;
        /// CompleteExit removes each one.
        /// </summary>
        private readonly List<PendingExit> pendingExits = new List<PendingExit>();
        /// <summary>
        /// When false, UpdateLevels adds nothing new, but existing levels are still armed and
        /// swept.
        /// </summary>
        public bool isEnabled = true;

        public static DateTime ToTradingDay(DateTime time)
        {
            // Times strictly after 18:00 belong to the next date's trading day. For example
            // 18:00:00 on a Monday maps to Monday, and 18:00:01 maps to Tuesday.
            if (!(time.TimeOfDay > new TimeSpan(18, 0, 0)))
                return time.Date;
            return time.Date.AddDays(1d);
        }

        public Candle GetBarFromEnd(int index)
        {
            // barHistory ends at barIndex, so an absolute index maps back from the end. With
            // barIndex 500 and 400 stored bars, index 499 gives position 398, and index 100 gives
            // -1, which returns null.
            int position = barHistory.Count - 1 - (barIndex - index);
            // Bars that fell out of the 400-bar window or lie in the future yield null instead of
            // throwing.
            if (position < 0 || position >= barHistory.Count || index > barIndex)
                return null;
            return barHistory[position];
        }

        public void IncrementEventCount(string key)
        {
            int count;
            // A missing key leaves count at zero, so the first call stores 1.
            eventCounts.TryGetValue(key, out count);
            eventCounts[key] = count + 1;
        }

        public void RecordBlockedEvent(string key, bool suppressed)
        {
            int count;
            blockedCounts.TryGetValue(key, out count);
            blockedCounts[key] = count + 1;
            if (suppressed)
                SuppressedCount++;
        }

        public int GetEventCount(string key)
        {
            int count;
            if (!eventCounts.TryGetValue(key, out count))
                return 0;
            return count;
        }

        public int GetBlockedCount(string key)
        {
            int count;
            if (!blockedCounts.TryGetValue(key, out count))
                return 0;
            return count;
        }

        public void RegisterLevelUse(SetupInfo level, DateTime time)
        {
            if (level == null)
                return;
            // Adding to usedKeys stops the level from being armed again until the next trading-day
            // rollover, beyond the marking done in MarkLevelUsed.
            usedKeys.Add(level.Symbol);
            MarkLevelUsed(level, time);
        }

        private void MarkLevelUsed(SetupInfo level, DateTime time)
        {
            // IsOpen is what excludes a level from arming and from sweep scanning; it is never
            // cleared here.
            level.IsOpen = true;
            // Only the first use stamps ExitTime, so the one-day stale removal in ProcessBar
            // counts from the first use, not the latest.
            if (level.ExitTime == DateTime.MinValue)
                level.ExitTime = time;
            usedLevelTimes[level.Symbol] = time;
        }

        public bool HasUsedKey(string key)
        {
            return usedKeys.Contains(key);
        }

        public bool HasOpenTradeOfSide(int direction)
        {
            // Only setups still InProgress count, so a finished setup of the same direction does
            // not block a new sweep.
            return activeTrades.Exists(t => t.Direction == direction && t.InProgress);
        }

        private bool IsInSession(DateTime time)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            // The open is exclusive and the close inclusive, and there is no wrap past midnight,
            // so SessionOpen must be earlier than SessionClose on the same day.
            return timeOfDay > Config.SessionOpen && timeOfDay <= Config.SessionClose;
        }

        public void LogTradeEvent(TradeSetup setup, DateTime time, string title, string message, string symbol)
        {
            AlertInfo entry = new AlertInfo();
            entry.Time = time;
            entry.Title = title;
            entry.Message = message ?? StringResources.B();
            entry.Symbol = symbol ?? StringResources.B();
            entry.Source = setup;
            // Every log entry carries a full journal row with the exit fields left NaN, so they
            // print as empty columns.
            entry.Detail = BuildLogRow(setup, time, title, symbol, message, double.NaN, double.NaN, double.NaN, StringResources.B(), double.NaN, double.NaN);
            tradeLog.Add(entry);
            // Two titles, and any entry without a setup, are kept out of lastSignalNote, which
            // GetSummary shows as the latest signal.
            if (setup != null && title != StringResources.awT() && title != StringResources.awt())
            {
                lastSignalNote = time.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs()
                    + (setup.Direction > 0 ? StringResources.awu() : StringResources.awU()) + title + StringResources.a()
                    + setup.Level.Strategy + StringResources.Bs()
                    + setup.Level.Price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)
                    + (message != null && message.Length > 0 ? StringResources.a() + message : StringResources.B());
            }
        }

        public void ComputeTradeSize(TradeSetup setup, double riskPoints)
        {
            // Sizing has three tiers. Example with PointValue 20, cap 500, ScaleFactor 2,
            // ScaleContracts 3: riskPoints 20 gives nominal 400 ≤ 500, so the first tier and code
            // 1. riskPoints 40 gives nominal 800 but scaled 240, so the scaled tier and code 3.
            // riskPoints 100 gives 2000 and 600, so code 0 with ExpectedRatio 2000.
            double nominalRisk = riskPoints * PointValue;
            double scaledRisk = riskPoints * ScaleFactor * ScaleContracts;
            // The 1e-09 slack lets a risk that equals the cap up to rounding error still pass.
            if (nominalRisk <= RiskCapPoints + 1e-09)
            {
                setup.RiskTier = StringResources.CF();
                setup.RiskCode = 1;
                setup.ExpectedRatio = nominalRisk;
                return;
            }
            if (scaledRisk <= RiskCapPoints + 1e-09 && AllowScaling)
            {
                setup.RiskTier = StringResources.PY();
                setup.RiskCode = ScaleContracts;
                setup.ExpectedRatio = scaledRisk;
                return;
            }
            setup.RiskTier = StringResources.Nf();
            setup.RiskCode = 0;
            // Code 0 means no tier fits. The stored figure is the scaled value only when it fits
            // the cap, which here happens only with AllowScaling off.
            setup.ExpectedRatio = scaledRisk <= RiskCapPoints ? scaledRisk : nominalRisk;
        }

        public void EvaluateTradeContext(TradeSetup setup)
        {
            SessionContext context = CurrentSnapshot;
            int direction = setup.Direction;
            // Config.CooldownBars is used as a tick count to form a price threshold around the
            // POC.
            double cooldown = Config.CooldownBars * TickSize;
            if (context == null || !context.IsActive || double.IsNaN(context.Poc))
            {
                setup.ChannelNote = StringResources.bP();
            }
            else
            {
                // Offset is signed by direction, so positive means the signal close sits on the
                // trade's side of the POC. Example: long, close 100.5, POC 100, threshold 0.25
                // gives offset 0.5, which selects the first label; within ±0.25 the neutral label
                // is used.
                double offset = (setup.SignalClose - context.Poc) * direction;
                setup.ChannelNote = offset > cooldown ? StringResources.Bki() : offset < -cooldown ? StringResources.BkI() : StringResources.bP();
            }
            // Math.Min and Math.Max return NaN when any input is NaN, so one missing zone value
            // makes the band NaN and every inBand test false.
            double bandLow = Math.Min(setup.RunningExtreme, Math.Min(setup.ZoneLow, setup.ZoneHigh));
            double bandHigh = Math.Max(setup.RunningExtreme, Math.Max(setup.ZoneLow, setup.ZoneHigh));
            double tolerance = Config.MinSignalGap * TickSize;
            if (setup.ZoneTwoTouched)
            {
                bandLow = Math.Min(bandLow, setup.Level.Price);
                bandHigh = Math.Max(bandHigh, setup.Level.Price);
            }
            List<string> tags = new List<string>();
            // Tolerance widens the band by MinSignalGap ticks on both sides, and a NaN price never
            // counts as inside.
            Func<double, bool> inBand = price => !double.IsNaN(price) && price >= bandLow - tolerance && price <= bandHigh + tolerance;
            if (context != null && context.IsClosing && inBand(context.Ask))
                tags.Add(StringResources.BkJ());
            double[] externalLevels = null;
            try
            {
                externalLevels = LevelSource != null ? LevelSource() : null;
            }
            catch
            {
                externalLevels = null;
            }
            // Only the first two external values are checked, and fewer than two means no external
            // tags.
            if (externalLevels != null && externalLevels.Length >= 2)
            {
                if (inBand(externalLevels[0]))
                    tags.Add(StringResources.Bkj());
                if (inBand(externalLevels[1]))
                    tags.Add(StringResources.BkK());
            }
            // All matching tags are joined; with none, a fixed placeholder is stored.
            setup.ChannelTag = tags.Count == 0 ? StringResources.ajR() : string.Join(StringResources.HK(), tags.ToArray());
            setup.ChannelLabel = ClassifyTrend(context, direction);
        }

        public static string ClassifyTrend(SessionContext context, int direction)
        {
            if (context == null || context.Instrument == null || context.Instrument.Snapshots == null)
                return StringResources.Bkk();
            int available = 0;
            int aligned = 0;
            // Index 0 is skipped and at most indexes 1 to 3 are examined, bounded by the array
            // length.
            for (int i = 1; i <= 3 && i < context.Instrument.Snapshots.Length; i++)
            {
                MarketSnapshot snapshot = context.Instrument.Snapshots[i];
                if (snapshot != null && snapshot.HasEnoughHistory)
                {
                    available++;
                    // Math.Sign of a zero change is 0, so a flat snapshot never counts as aligned
                    // with direction ±1.
                    if (Math.Sign(snapshot.ChangeFiveBars) == direction)
                        aligned++;
                }
            }
            if (available == 0)
                return StringResources.Bkk();
            // Full alignment needs all three snapshots available and aligned. None aligned with
            // all three available gives the opposite label, and every other mix gives the mixed
            // label.
            if (aligned == 3)
                return StringResources.StringAt6275();
            if (aligned == 0 && available == 3)
                return StringResources.BkL();
            return StringResources.Bkl();
        }

        private void AddLevel(string name, string source, char grade, int direction, int rank, double price, DateTime time)
        {
            if (double.IsNaN(price) || price <= 0d)
                return;
            // Each grade is switched off by its own Config flag: A by UseStructure, B by
            // UseMomentum, C by UseRiskCheck.
            if (grade == 'A' && !Config.UseStructure || (grade == 'B' && !Config.UseMomentum || grade == 'C' && !Config.UseRiskCheck))
                return;
            // Rounds to the nearest tick; with TickSize 0.25, 17012.37 becomes 68049 ticks, which
            // is 17012.25. Math.Round's default sends exact halves to the even tick.
            price = Math.Round(price / TickSize) * TickSize;
            string key = name.Replace(StringResources.Bs(), StringResources.Bb()) + StringResources.wv() + price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
            // A key that already exists, or was used today or within the last five days, is
            // ignored, so re-offering a level every bar is harmless and keeps the first level's
            // fields.
            if (LevelsByKey.ContainsKey(key) || usedLevelTimes.ContainsKey(key) || usedKeys.Contains(key))
                return;
            SetupInfo level = new SetupInfo();
            level.Symbol = key;
            level.Strategy = name;
            level.Timeframe = source;
            level.Grade = grade;
            level.Direction = direction;
            level.Rank = rank;
            level.Price = price;
            level.EntryTime = time;
            LevelsByKey[key] = level;
        }

        public SetupInfo FindLevel(string name, char grade, int direction, double price, DateTime time)
        {
            // Adds the level through the same path with rank 0, then reads it back by the
            // identical key. An existing level is returned unchanged, and null means the price was
            // invalid, the grade is disabled or the key is used but no longer stored.
            AddLevel(name, StringResources.adH(), grade, direction, 0, price, time);
            string key = name.Replace(StringResources.Bs(), StringResources.Bb()) + StringResources.wv() + (Math.Round(price / TickSize) * TickSize).ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
            SetupInfo level;
            if (!LevelsByKey.TryGetValue(key, out level))
                return null;
            return level;
        }

        private void UpdateLevels(Candle bar, LevelTracker tracker)
        {
            if (!isEnabled)
                return;
            DateTime now = bar.Time;
            TimeSpan timeOfDay = now.TimeOfDay;
            // Called every bar; AddLevel's duplicate check makes repeated offers no-ops, so each
            // level keeps the time of its first offer.
            if (!double.IsNaN(PriorDayHigh))
            {
                // Prior-day levels are stamped 17:00 on the day before the trading day, which is
                // earlier than any bar of this day, so they can be armed at once.
                AddLevel(StringResources.aLc(), StringResources.BkM(), 'A', 1, 1, PriorDayHigh, tradingDay.AddDays(-1d).AddHours(17d));
                AddLevel(StringResources.aLD(), StringResources.BkM(), 'A', -1, 1, PriorDayLow, tradingDay.AddDays(-1d).AddHours(17d));
            }
            // The overnight extremes are offered only after 09:30 and only on days that began at
            // the open. Before 09:30 they are still forming.
            if (timeOfDay > new TimeSpan(9, 30, 0) && timeOfDay <= new TimeSpan(18, 0, 0) && !double.IsNaN(regularHoursHigh) && sessionStartedAtOpen)
            {
                AddLevel(StringResources.StringAt6088(), StringResources.Bkm(), 'A', 1, 2, regularHoursHigh, overnightEndTime);
                AddLevel(StringResources.StringAt6089(), StringResources.Bkm(), 'A', -1, 2, regularHoursLow, overnightEndTime);
            }
            if (openingRangeComplete && !double.IsNaN(OpeningRangeHigh))
            {
                AddLevel(StringResources.StringAt6208(), StringResources.BkN(), 'B', 1, 7, OpeningRangeHigh, openingRangeTime);
                AddLevel(StringResources.StringAt6210(), StringResources.BkN(), 'B', -1, 7, OpeningRangeLow, openingRangeTime);
            }
            if (tracker == null)
                return;
            if (!double.IsNaN(tracker.RthHigh))
            {
                // The cached values change only when the tracker reports a non-NaN high that
                // differs, so a later NaN does not erase known levels.
                if (tracker.RthHigh != rthHigh || tracker.RthLow != rthLow)
                {
                    rthHigh = tracker.RthHigh;
                    rthLow = tracker.RthLow;
                }
            }
            if (!double.IsNaN(rthHigh))
            {
                if (timeOfDay <= new TimeSpan(16, 0, 0) || timeOfDay > new TimeSpan(18, 0, 0))
                {
                    // Stamping one second before the bar lets a level created on this bar satisfy
                    // EntryTime < time, so it can be armed and swept on the same bar.
                    AddLevel(StringResources.Bkn(), StringResources.BkO(), 'B', 1, 5, rthHigh, now.AddSeconds(-1d));
                    AddLevel(StringResources.Bko(), StringResources.BkO(), 'B', -1, 5, rthLow, now.AddSeconds(-1d));
                }
            }
            if (!double.IsNaN(tracker.OvernightHigh) && timeOfDay > new TimeSpan(3, 0, 0) && timeOfDay <= new TimeSpan(18, 0, 0))
            {
                AddLevel(StringResources.BkP(), StringResources.Bkp(), 'B', 1, 6, tracker.OvernightHigh, now.AddSeconds(-1d));
                AddLevel(StringResources.BkQ(), StringResources.Bkp(), 'B', -1, 6, tracker.OvernightLow, now.AddSeconds(-1d));
            }
            if (!double.IsNaN(tracker.PreMarketHigh) && timeOfDay > new TimeSpan(9, 30, 0) && timeOfDay <= new TimeSpan(18, 0, 0))
            {
                AddLevel(StringResources.Bkq(), StringResources.BkR(), 'B', 1, 6, tracker.PreMarketHigh, now.AddSeconds(-1d));
                AddLevel(StringResources.Bkr(), StringResources.BkR(), 'B', -1, 6, tracker.PreMarketLow, now.AddSeconds(-1d));
            }
            StructureTracker majorTracker = tracker.Engine.GetSwingTracker(15);
            if (majorTracker != null)
            {
                List<SwingPoint> swings = majorTracker.swingPoints
                    .Where(s => !s.IsMitigated && s.Time >= now.AddDays(-Config.SwingStrength))
                    .ToList();
                double majorAtr = tracker.Engine.GetRangeAverage(15);
                // Tolerance is the larger of ConfirmBars ticks and TolerancePct × the 15-period
                // range average; a NaN average falls back to the tick figure.
                double tolerance = Math.Max(Config.ConfirmBars * TickSize, double.IsNaN(majorAtr) ? 0d : Config.TolerancePct * majorAtr);
                for (int first = 0; first < swings.Count; first++)
                {
                    for (int second = first + 1; second < swings.Count; second++)
                    {
                        SwingPoint earlier = swings[first];
                        SwingPoint later = swings[second];
                        // Two swings of one direction pair up when their prices differ by no more
                        // than the tolerance.
                        if (earlier.Direction == later.Direction && !(Math.Abs(earlier.Price - later.Price) > tolerance + 1e-09))
                        {
                            // The swings must also be at least SwingWindow × 15 minutes apart.
                            // Example: tolerance 0.5 and SwingWindow 3 give 45 minutes, so highs
                            // at 100.25 and 100.5 an hour apart form a level at 100.5.
                            if (!(Math.Abs((later.Time - earlier.Time).TotalMinutes) < Config.SwingWindow * 15 - 1e-09))
                            {
                                // The more extreme price of the pair is used: the higher high or
                                // the lower low.
                                double price = earlier.Direction > 0 ? Math.Max(earlier.Price, later.Price) : Math.Min(earlier.Price, later.Price);
                                AddLevel(earlier.Direction > 0 ? StringResources.StringAt6214() : StringResources.StringAt6217(),
                                    string.Concat(new object[]
                                    {
                                        StringResources.BkS(), earlier.Direction > 0 ? StringResources.BkT() : StringResources.Bks(),
                                        StringResources.Bkt(), (tolerance / TickSize).ToString(StringResources.BR(), CultureInfo.InvariantCulture),
                                        StringResources.BkU(), Config.SwingWindow, StringResources.Bku()
                                    }),
                                    'A', earlier.Direction, 3, price, now);
                            }
                        }
                    }
                }
                foreach (SwingPoint swing in swings)
                {
                    // Every recent swing is also offered alone at rank 4. Its name differs from
                    // the paired level's, so both can exist at one price. Stamped with the bar
                    // time, swing levels cannot be armed or swept until the next bar.
                    AddLevel(swing.Direction > 0 ? StringResources.aMA() : StringResources.alz(), StringResources.BkV(), 'A', swing.Direction, 4, swing.Price, now);
                }
            }
            StructureTracker minorTracker = tracker.Engine.GetSwingTracker(5);
            if (minorTracker != null)
            {
                foreach (SwingPoint swing in minorTracker.swingPoints)
                {
                    // Config.MinSwingSize is used as a day count for the 5-period swings, which
                    // become grade B, rank 8 levels.
                    if (!swing.IsMitigated && swing.Time >= now.AddDays(-Config.MinSwingSize))
                        AddLevel(swing.Direction > 0 ? StringResources.BkW() : StringResources.Bkv(), StringResources.Bkw(), 'B', swing.Direction, 8, swing.Price, now);
                }
            }
        }

        private void UpdateSessionState(Candle bar)
        {
            DateTime day = ToTradingDay(bar.Time);
            TimeSpan timeOfDay = bar.Time.TimeOfDay;
            if (day != tradingDay)
            {
                // The day's range becomes the prior-day range only if the previous day was seen
                // from its open; otherwise the prior-day levels are cleared to NaN.
                if (tradingDay != DateTime.MinValue && sessionStartedAtOpen)
                {
                    PriorDayHigh = dayHigh;
                    PriorDayLow = dayLow;
                }
                else
                {
                    PriorDayHigh = PriorDayLow = double.NaN;
                }
                tradingDay = day;
                dayHigh = dayLow = double.NaN;
                regularHoursHigh = regularHoursLow = double.NaN;
                OpeningRangeHigh = OpeningRangeLow = double.NaN;
                openingRangeBars = 0;
                openingRangeComplete = false;
                usedKeys.Clear();
                // Whether the new day began at the open is judged from its first bar only.
                sessionStartedAtOpen = timeOfDay > new TimeSpan(18, 0, 0) && timeOfDay <= new TimeSpan(18, 15, 0);
                // The cutoff is 18:00 on the previous date, the start of this trading day, so
                // session-type levels created before the day began expire.
                DateTime cutoff = day.AddDays(-1d).AddHours(18d);
                List<string> expired = LevelsByKey.Values
                    .Where(l => l.EntryTime <= cutoff)
                    .Where(IsSessionLevel)
                    .Select(l => l.Symbol)
                    .ToList();
                // Used-level times older than five days are dropped here, which is when their keys
                // may be created again.
                foreach (string key in usedLevelTimes.Where(p => (bar.Time - p.Value).TotalDays > 5d).Select(p => p.Key).ToList())
                {
                    usedLevelTimes.Remove(key);
                }
                foreach (string key in expired)
                {
                    // A level still referenced by an active setup is kept, even when it has
                    // expired.
                    if (!activeTrades.Exists(t => t.Level.Symbol == key))
                        LevelsByKey.Remove(key);
                }
            }
            dayHigh = double.IsNaN(dayHigh) ? bar.High : Math.Max(dayHigh, bar.High);
            dayLow = double.IsNaN(dayLow) ? bar.Low : Math.Min(dayLow, bar.Low);
            // Runs after any reset, so the first bar of a new day seeds the new extremes.
            if (timeOfDay > new TimeSpan(18, 0, 0) || timeOfDay <= new TimeSpan(9, 30, 0))
            {
                regularHoursHigh = double.IsNaN(regularHoursHigh) ? bar.High : Math.Max(regularHoursHigh, bar.High);
                regularHoursLow = double.IsNaN(regularHoursLow) ? bar.Low : Math.Min(regularHoursLow, bar.Low);
                overnightEndTime = bar.Time;
            }
            // The opening range collects bars in (09:30, 09:35]. It closes on the bar stamped
            // exactly 09:35, or on the first later bar when at least one bar was collected. With
            // no bars in the window it never completes that day.
            if (!openingRangeComplete && timeOfDay > new TimeSpan(9, 30, 0))
            {
                if (timeOfDay <= new TimeSpan(9, 35, 0))
                {
                    OpeningRangeHigh = double.IsNaN(OpeningRangeHigh) ? bar.High : Math.Max(OpeningRangeHigh, bar.High);
                    OpeningRangeLow = double.IsNaN(OpeningRangeLow) ? bar.Low : Math.Min(OpeningRangeLow, bar.Low);
                    openingRangeBars++;
                    openingRangeTime = bar.Time;
                    if (timeOfDay == new TimeSpan(9, 35, 0))
                        openingRangeComplete = true;
                }
                else
                {
                    openingRangeComplete = openingRangeBars > 0;
                }
            }
        }

        public Trading3.TradeSetup ProcessBar(DateTime time, double open, double high, double low, double close, double volume, SessionContext context, LevelTracker tracker)
        {
            // The log and the outputs are cleared before the time check, so even a rejected bar
            // leaves them empty.
            tradeLog.Clear();
            LastOrder = null;
            CurrentTrade = null;
            if (time <= lastBarTime)
                return null;
            Candle bar = new Candle();
            // The index advances only for accepted bars.
            bar.Index = barIndex = barIndex + 1;
            bar.Time = time;
            bar.Open = open;
            bar.High = high;
            bar.Low = low;
            bar.Close = close;
            bar.Volume = volume;
            currentAtr = atrCalculator.Value;
            atrCalculator.Update(high, low, close);
            VolumeRatio = double.NaN;
            // Example with LookbackBars 3: previous volumes 100, 200 and 300 average 200, so a
            // current volume of 300 gives a ratio of 1.5.
            if (volumeHistory.Count >= Config.LookbackBars && Config.LookbackBars > 0)
            {
                double sum = 0d;
                for (int i = volumeHistory.Count - Config.LookbackBars; i < volumeHistory.Count; i++)
                    sum += volumeHistory[i];
                if (sum > 0d)
                    VolumeRatio = volume / (sum / Config.LookbackBars);
            }
            volumeHistory.Add(volume);
            if (volumeHistory.Count > 400)
                volumeHistory.RemoveAt(0);
            barHistory.Add(bar);
            if (barHistory.Count > 400)
                barHistory.RemoveAt(0);
            // The trend is captured before DepthBook sees this bar and is later passed to Sweep.
            int trend = DepthBook.trend;
            DaySnapshot snapshot = new DaySnapshot();
            snapshot.StartTime = time;
            snapshot.OpenPrice = open;
            snapshot.HighPrice = high;
            snapshot.LowPrice = low;
            snapshot.ClosePrice = close;
            snapshot.PivotPrice = volume;
            DepthBook.ProcessBar(snapshot);
            CurrentSnapshot = context;
            lastBarTime = time;
            lastClose = close;
            UpdateSessionState(bar);
            // Queued records are settled before the UseDisplacement and ATR gates, so they advance
            // even while detection is idle.
            ProcessPendingExits(bar, context);
            if (!Config.UseDisplacement)
                return null;
            if (double.IsNaN(currentAtr) || currentAtr <= 0d)
                return null;
            bool inSession = IsInSession(time);
            // The loop runs over a copy because OnBar may add setups to activeTrades or remove
            // them.
            foreach (TradeSetup setup in activeTrades.ToList())
            {
                setup.OnBar(bar);
            }
            if (!inSession)
            {
                foreach (TradeSetup setup in activeTrades.ToList())
                {
                    // Outside the session, working setups are invalidated unless they are at
                    // RISK_CHECK, and merely armed setups return to idle.
                    if (setup.InProgress && setup.State != MpLr1State.RISK_CHECK)
                        setup.Invalidate(time, StringResources.Bjg(), StringResources.BkX() + Config.SessionClose.ToString(StringResources.kz(), CultureInfo.InvariantCulture) + StringResources.kt());
                    else if (setup.State == MpLr1State.LIQUIDITY_ARMED)
                        setup.ResetToIdle(time, StringResources.Bkx(), false);
                }
            }
            UpdateLevels(bar, tracker);
            if (inSession)
            {
                // Candidates are unused, unclosed levels created before this bar. Grade char order
                // ('A' before 'B' before 'C') comes first, then rank, so stronger levels claim a
                // price before weaker ones.
                List<SetupInfo> candidates = LevelsByKey.Values
                    .Where(l => !l.IsOpen && !l.IsClosed && !usedKeys.Contains(l.Symbol) && l.EntryTime < time)
                    .OrderBy(l => l.Grade)
                    .ThenBy(l => l.Rank)
                    .ToList();
                foreach (SetupInfo level in candidates)
                {
                    if (activeTrades.Exists(t => ReferenceEquals(t.Level, level)))
                        continue;
                    // An armed setup of the same direction within one tick counts as the same
                    // liquidity.
                    TradeSetup similar = activeTrades.Find(t => t.Level.Direction == level.Direction
                        && Math.Abs(t.Level.Price - level.Price) <= TickSize + 1e-09
                        && t.State == MpLr1State.LIQUIDITY_ARMED);
                    // A new level with a better grade, or the same grade and a lower rank,
                    // replaces the armed setup. The old level is closed and its name is carried
                    // into the new level's comment.
                    if (similar != null
                        && (level.Grade < similar.Level.Grade || level.Grade == similar.Level.Grade && level.Rank < similar.Level.Rank))
                    {
                        similar.Level.IsClosed = true;
                        level.Comment = similar.Level.Strategy + (similar.Level.Comment.Length > 0 ? StringResources.HK() + similar.Level.Comment : StringResources.B());
                        similar.State = MpLr1State.IDLE;
                        activeTrades.Remove(similar);
                        TradeSetup replacement = new TradeSetup(this, level);
                        activeTrades.Add(replacement);
                        replacement.ArmLiquidity(time);
                        continue;
                    }
                    if (similar != null)
                    {
                        // Otherwise the new level is closed, and only its name is appended once to
                        // the existing setup's comment.
                        level.IsClosed = true;
                        if (!similar.Level.Comment.Contains(level.Strategy))
                            similar.Level.Comment = (similar.Level.Comment.Length > 0 ? similar.Level.Comment + StringResources.HK() : StringResources.B()) + level.Strategy;
                    }
                    else
                    {
                        TradeSetup setup = new TradeSetup(this, level);
                        activeTrades.Add(setup);
                        setup.ArmLiquidity(time);
                    }
                }
            }
            // Config.MinPullbacks is used as the tick distance price must trade beyond a level to
            // sweep it.
            double sweepDistance = Config.MinPullbacks * TickSize;
            List<SetupInfo> swept = new List<SetupInfo>();
            foreach (SetupInfo level in LevelsByKey.Values)
            {
                if (!level.IsOpen && !(level.EntryTime >= time))
                {
                    // A high-side level is swept when the bar's high reaches price plus the
                    // distance. Example: level 100, distance 0.5: a high of 100.5 sweeps it,
                    // 100.25 does not. Closed levels are not excluded here, so they are still
                    // marked used.
                    if (level.Direction > 0 ? high >= level.Price + sweepDistance - 1e-09 : low <= level.Price - sweepDistance + 1e-09)
                        swept.Add(level);
                }
            }
            int[] sides = new int[] { 1, -1 };
            for (int s = 0; s < sides.Length; s++)
            {
                int side = sides[s];
                List<SetupInfo> sideLevels = swept.Where(l => l.Direction == side).ToList();
                if (sideLevels.Count == 0)
                    continue;
                // Sweeping highs yields a short setup and sweeping lows a long one.
                int tradeDirection = -side;
                if (!inSession)
                {
                    // Outside the session, swept levels are only consumed, so they cannot fire
                    // later.
                    foreach (SetupInfo level in sideLevels)
                        MarkLevelUsed(level, time);
                    continue;
                }
                List<TradeSetup> armed = sideLevels
                    .Select(l => activeTrades.Find(t => ReferenceEquals(t.Level, l) && t.State == MpLr1State.LIQUIDITY_ARMED))
                    .Where(t => t != null)
                    .ToList();
                // When no swept level has an armed setup, or a trade in that direction is already
                // in progress, every armed one is consumed and dropped without firing.
                if (armed.Count == 0 || HasOpenTradeOfSide(tradeDirection))
                {
                    foreach (TradeSetup setup in armed)
                    {
                        RegisterLevelUse(setup.Level, time);
                        setup.ResetToIdle(time, StringResources.BkY() + (tradeDirection > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bky(), true);
                        activeTrades.Remove(setup);
                    }
                    foreach (SetupInfo level in sideLevels)
                        MarkLevelUsed(level, time);
                }
                else
                {
                    // The winner has the best grade, then the most extreme price for the side
                    // (Price × side descending: the highest high or the lowest low), then the
                    // lowest rank. For example, grade A highs at 100 and 101 give 101.
                    TradeSetup best = armed
                        .OrderBy(t => t.Level.Grade)
                        .ThenByDescending(t => t.Level.Price * side)
                        .ThenBy(t => t.Level.Rank)
                        .First();
                    foreach (TradeSetup setup in armed)
                    {
                        if (!ReferenceEquals(setup, best))
                        {
                            RegisterLevelUse(setup.Level, time);
                            setup.ResetToIdle(time, StringResources.BkZ() + best.Level.Label, true);
                            activeTrades.Remove(setup);
                        }
                    }
                    foreach (SetupInfo level in sideLevels)
                        MarkLevelUsed(level, time);
                    // Only the winner's key goes into usedKeys here; the losers were added through
                    // RegisterLevelUse.
                    usedKeys.Add(best.Level.Symbol);
                    best.Sweep(bar, trend);
                }
            }
            foreach (TradeSetup setup in activeTrades.Where(t => t.Finished).ToList())
            {
                activeTrades.Remove(setup);
                // A finished setup is kept for journaling only if it left IDLE or was swept;
                // setups reset before any sweep are discarded.
                if (setup.State != MpLr1State.IDLE || setup.SweepBarIndex >= 0)
                    closedTrades.Add(setup);
            }
            // Closed setups are dropped 90 minutes after their last state change and capped at the
            // 60 most recently added. After that, RecordExitFill no longer finds them.
            closedTrades.RemoveAll(t => t.StateTime != DateTime.MinValue && (time - t.StateTime).TotalMinutes > 90d);
            if (closedTrades.Count > 60)
                closedTrades.RemoveRange(0, closedTrades.Count - 60);
            // Used levels are removed one day after first use unless a setup still holds them.
            // Their keys stay in usedLevelTimes, so they are not re-created.
            List<string> staleKeys = LevelsByKey.Values
                .Where(l => l.IsOpen && l.ExitTime != DateTime.MinValue && (time - l.ExitTime).TotalDays > 1d
                    && !activeTrades.Exists(t => ReferenceEquals(t.Level, l)))
                .Select(l => l.Symbol)
                .ToList();
            foreach (string key in staleKeys)
            {
                LevelsByKey.Remove(key);
            }
            if (CurrentTrade != null)
                LastOrder = CurrentTrade.Order;
            return LastOrder;
        }

        public void SyncOrderState(DateTime time, AutoTrader trader, List<TradeCommand> commands)
        {
            // Relies on CurrentTrade from the same bar's ProcessBar, which clears it first.
            TradeSetup setup = CurrentTrade;
            if (setup == null || setup.Order == null)
                return;
            Trading3.TradeSetup order = setup.Order;
            if (IsHalted)
            {
                if (trader != null)
                    trader.PendingSignals.Remove(order);
                setup.ApplyRiskResult(time, false, StringResources.Bji(), StringResources.Bkz(), null, StringResources.B(), StringResources.B(), false);
                return;
            }
            // Matches the entry command by its Reason equalling the order's Headline, then falls
            // back to the trader's confirmation order under the same test.
            TradeCommand command = commands != null ? commands.Find(c => c.Kind == MpCmdKind.Entry && c.Reason == order.Headline) : null;
            if (command == null && trader != null && trader.ConfirmationOrder != null && trader.ConfirmationOrder.Reason == order.Headline)
                command = trader.ConfirmationOrder;
            // The candidate is found by reference to the order object, so it can only be non-null
            // when trader is non-null.
            AutoTrader.SetupCandidate candidate = trader != null ? trader.CandidateBuffer.Find(c => ReferenceEquals(c.Setup, order)) : null;
            // A matching command means the order went out: the setup is recorded as executed and
            // nothing is removed from the trader.
            if (command != null)
            {
                setup.ApplyRiskResult(time, true, StringResources.B(),
                    string.Concat(new object[]
                    {
                        StringResources.BLA(), command.IsHedge ? StringResources.PY() : StringResources.CF(),
                        StringResources.ara(), command.Lots, StringResources.BLa(),
                        trader != null ? trader.ChoiceReason : StringResources.B(), StringResources.aN()
                    }),
                    command, command.Summary, StringResources.Un(), false);
                return;
            }
            string chosenName = StringResources.B();
            bool overridden = false;
            string overrideText = StringResources.B();
            string reason;
            string detail;
            if (candidate == null)
            {
                // With no candidate, the reason depends only on whether the trader already had a
                // pending entry or open trades.
                bool busy = trader != null && (trader.PendingEntry != null || trader.OpenTrades.Count > 0);
                reason = busy ? StringResources.Bjh() : StringResources.BjG();
                detail = StringResources.BLB() + (trader != null ? trader.StatusText : StringResources.B());
            }
            else if (candidate.State == StringResources.aPt())
            {
                reason = StringResources.BjI();
                detail = StringResources.aPY();
            }
            else if (candidate.State == StringResources.amq())
            {
                reason = StringResources.oA();
                overridden = true;
                overrideText = candidate.OpportunityKey;
                // The trader is non-null here because a candidate was found; the rank-1 candidate
                // is reported as the one that won.
                AutoTrader.SetupCandidate chosen = trader.CandidateBuffer.Find(c => c.Rank == 1);
                chosenName = chosen != null ? chosen.DisplayName : StringResources.B();
                detail = StringResources.BLb() + chosenName + StringResources.aM() + trader.ChoiceReason + StringResources.aN();
            }
            else
            {
                string candidateReason = candidate.Reason ?? StringResources.B();
                string candidateDetail = candidate.Detail ?? StringResources.B();
                // Reason tests run in order and the first match wins; an unrecognised reason falls
                // back to the same label as the generic tests.
                if (candidateReason == StringResources.Oz())
                {
                    reason = StringResources.Bjh();
                }
                else if (candidateReason == StringResources.oA())
                {
                    reason = StringResources.oA();
                    overridden = true;
                    overrideText = candidate.OpportunityKey;
                }
                else if (candidateReason.StartsWith(StringResources.BLC(), StringComparison.Ordinal))
                {
                    reason = StringResources.BjH();
                }
                else if (candidateReason.Contains(StringResources.BLc()) || candidateReason.Contains(StringResources.BLD())
                    || candidateReason.Contains(StringResources.BLd()) || candidateDetail.ToUpperInvariant().Contains(StringResources.Is()))
                {
                    reason = StringResources.BjG();
                }
                else if (candidateDetail.Contains(StringResources.pB()) || candidateDetail.ToUpperInvariant().Contains(StringResources.nU()))
                {
                    reason = StringResources.Bjg();
                }
                else
                {
                    reason = StringResources.BjG();
                }
                detail = candidateReason + (candidateDetail.Length > 0 ? StringResources.a() + candidateDetail : StringResources.B());
            }
            // Every non-executed outcome removes the order from the trader's pending signals
            // before recording the result.
            if (trader != null)
                trader.PendingSignals.Remove(order);
            setup.ApplyRiskResult(time, false, reason, detail, candidate != null ? candidate.Command : null, overrideText, chosenName, overridden);
        }

        public void QueueTradeRecord(TradeSetup setup)
        {
            if (!Config.EnableLogging || TradeRecorder == null)
                return;
            // Each record gets its own clone, so its stops and excursions do not leak between
            // queued setups.
            TradePosition position = TradeRecorder.Clone();
            position.Atr = TickSize;
            // The setup's forecast becomes the clone's pending stop field, while
            // ProcessPendingExits uses the forecast as the target.
            position.PendingStop = setup.ExternalForecast;
            PendingExit pending = new PendingExit();
            pending.Trade = setup;
            pending.Position = position;
            pendingExits.Add(pending);
        }

        private void ProcessPendingExits(Candle bar, SessionContext context)
        {
            // Iterates a copy because CompleteExit removes entries during the loop.
            foreach (PendingExit pending in pendingExits.ToList())
            {
                TradeSetup setup = pending.Trade;
                TradePosition position = pending.Position;
                int direction = setup.Direction;
                // A record starts on the first bar after it was queued, entering one unit at that
                // bar's open.
                if (!pending.IsStarted)
                {
                    pending.IsStarted = true;
                    pending.EntryPrice = bar.Open;
                    pending.EntryTime = bar.Time;
                    position.Start(direction, 1, bar.Open, setup.StopPrice, bar.Time, StringResources.BLE(), setup.Order != null ? setup.Order.Headline : StringResources.B());
                    // If that open is already at or through the stop (for a long, open ≤ stop),
                    // the record exits at once at the open.
                    if ((bar.Open - setup.StopPrice) * direction <= 0d)
                    {
                        CompleteExit(pending, bar.Open, bar.Time, StringResources.BLe());
                        continue;
                    }
                }
                // The stop is checked before the target, so a bar touching both counts as a stop.
                // The test uses the position's stop, which Evaluate may have moved since entry.
                bool stopHit = direction > 0 ? bar.Low <= position.StopPrice : bar.High >= position.StopPrice;
                bool targetHit = !double.IsNaN(setup.ExternalForecast) && (direction > 0 ? bar.High >= setup.ExternalForecast : bar.Low <= setup.ExternalForecast);
                if (stopHit)
                {
                    // Gaps fill at the worse price: a long with stop 99 on a bar opening at 98.5
                    // exits at 98.5.
                    CompleteExit(pending, direction > 0 ? Math.Min(position.StopPrice, bar.Open) : Math.Max(position.StopPrice, bar.Open), bar.Time,
                        StringResources.BLF() + TradePosition.PhaseLabel(position.Phase) + StringResources.aN());
                }
                else if (targetHit)
                {
                    // A gap through the target fills at the open, as the better price.
                    CompleteExit(pending, direction > 0 ? Math.Max(setup.ExternalForecast, bar.Open) : Math.Min(setup.ExternalForecast, bar.Open), bar.Time, StringResources.amx());
                }
                else
                {
                    // Between SessionClose and 18:00, the position is given a close reason it may
                    // act on.
                    string closeReason = bar.Time.TimeOfDay >= Config.SessionClose && bar.Time.TimeOfDay < new TimeSpan(18, 0, 0) ? StringResources.alu() : null;
                    TradeCommand command = context != null ? position.Evaluate(context, closeReason) : null;
                    if (command != null && command.Kind == MpCmdKind.Exit)
                        CompleteExit(pending, bar.Close, bar.Time, command.Message);
                }
            }
        }

        private void CompleteExit(PendingExit pending, double exitPrice, DateTime time, string reason)
        {
            pendingExits.Remove(pending);
            TradeSetup setup = pending.Trade;
            TradePosition position = pending.Position;
            // Risk is measured from the actual entry to the setup's initial stop, so R values
            // ignore any later stop moves.
            double risk = Math.Abs(pending.EntryPrice - setup.StopPrice);
            IncrementEventCount(StringResources.BLf());
            AlertInfo entry = new AlertInfo();
            entry.Time = time;
            entry.Title = StringResources.BLf();
            entry.Message = StringResources.BLG() + reason;
            entry.Source = setup;
            // MFE, MAE and the result are in R, and P&L is points × PointValue for the single unit
            // entered. Example: long entry 100, stop 98, exit 104 gives 2R and 80 with PointValue
            // 20. Zero risk gives NaN R values.
            entry.Detail = BuildLogRow(setup, time, entry.Title, StringResources.B(), entry.Message,
                risk > 0d ? position.MaxFavorable / risk : double.NaN,
                risk > 0d ? position.MaxAdverse / risk : double.NaN,
                exitPrice, reason,
                risk > 0d ? (exitPrice - pending.EntryPrice) * setup.Direction / risk : double.NaN,
                (exitPrice - pending.EntryPrice) * setup.Direction * PointValue);
            tradeLog.Add(entry);
        }

        public string RecordExitFill(string orderName, DateTime time, double exitPrice, string exitReason, double finalR, double pnl, double mfe, double mae)
        {
            // Tracked setups are searched before closed ones, and matching is by order Headline,
            // so the first setup with that name wins.
            TradeSetup setup = trackedTrades.Find(t => t.Order != null && t.Order.Headline == orderName)
                ?? closedTrades.Find(t => t.Order != null && t.Order.Headline == orderName);
            // Null is returned once the setup has been pruned from closedTrades or was never given
            // an order.
            if (setup == null)
                return null;
            IncrementEventCount(StringResources.aEr());
            return BuildLogRow(setup, time, StringResources.aEr(), StringResources.B(), StringResources.BLg(), mfe, mae, exitPrice, exitReason, finalR, pnl);
        }

        private static string FormatPrice(double value)
        {
            // NaN prints as an empty field, so missing values keep their column without text.
            if (!double.IsNaN(value))
                return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
            return StringResources.B();
        }

        private static string FormatTime(DateTime time)
        {
            if (!(time == DateTime.MinValue))
                return time.ToString(StringResources.BQ(), CultureInfo.InvariantCulture);
            return StringResources.B();
        }

        private static string Sanitize(string text)
        {
            // Replaces the row delimiter and two other sequences in free text, so a reason or
            // message cannot add fields or break the row.
            return (text ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()).Replace(StringResources.BL(), StringResources.Bs()).Replace(StringResources.uj(), StringResources.Bs());
        }

        public string BuildLogRow(TradeSetup setup, DateTime time, string eventName, string note, string message, double mfeR, double maeR, double exitPrice, string exitReason, double finalR, double pnl)
        {
            // Without a setup no row is built, and callers receive an empty string.
            if (setup == null)
                return StringResources.B();
            bool hasOrder = !(setup.Order == null);
            // Entry order here must follow ColumnHeaders one for one; each expression fills the
            // header at the same position.
            List<string> columns = new List<string>()
            {
                FormatTime(time),
                StringResources.aPD(),
                setup.Direction > 0 ? StringResources.bD() : StringResources.bc(),
                setup.OrderKey.Length > 0 ? setup.OrderKey : setup.Title,
                setup.ExecutionNote,
                setup.Level.Strategy,
                FormatPrice(setup.Level.Price),
                FormatPrice(setup.InitialExtreme),
                FormatPrice(setup.RelativeDepth),
                FormatPrice(setup.ReclaimClose),
                setup.BarsToReclaim >= 0 ? setup.BarsToReclaim.ToString(CultureInfo.InvariantCulture) : StringResources.B(),
                FormatPrice(setup.ReferenceRange),
                FormatPrice(setup.MaxExcursion),
                FormatPrice(setup.ExcursionRatio),
                FormatPrice(setup.ExtensionRatio),
                FormatPrice(setup.RetestLevel),
                setup.SecondaryLevelHit ? StringResources.NH() : StringResources.Ng(),
                FormatPrice(setup.ZoneHigh),
                FormatPrice(setup.ZoneLow),
                double.IsNaN(setup.ZoneHigh) ? StringResources.B() : FormatPrice(Math.Abs(setup.ZoneHigh - setup.ZoneLow)),
                FormatPrice(setup.RunningExtreme),
                FormatPrice(setup.ReactionPercent),
                FormatPrice(setup.ReactionHigh),
                FormatPrice(setup.ReactionLow),
                setup.ChannelNote,
                setup.ChannelTag,
                FormatPrice(setup.ExtensionVolatility),
                setup.ChannelLabel,
                FormatPrice(setup.SignalClose),
                FormatPrice(setup.StopPrice),
                FormatPrice(setup.ExternalForecast),
                FormatPrice(setup.RiskRatio),
                setup.RiskTier,
                setup.RiskCode > 0 ? setup.RiskCode.ToString(CultureInfo.InvariantCulture) : StringResources.B(),
                FormatPrice(setup.ExpectedRatio),
                hasOrder || setup.InRiskBand ? StringResources.NH() : StringResources.Ng(),
                setup.WasExecuted ? StringResources.NH() : StringResources.Ng(),
                Sanitize(setup.RejectReason),
                setup.WasOverridden ? StringResources.NH() : StringResources.Ng(),
                Sanitize(setup.ExecutionTag),
                FormatPrice(mfeR),
                FormatPrice(maeR),
                FormatPrice(exitPrice),
                Sanitize(exitReason),
                FormatPrice(finalR),
                FormatPrice(pnl),
                eventName,
                note ?? StringResources.B(),
                setup.Level.Symbol,
                Sanitize(setup.Level.Timeframe),
                setup.Level.Grade.ToString(),
                setup.Title,
                FormatTime(setup.SweepTime),
                FormatTime(setup.ReclaimTime),
                setup.SetupTag,
                FormatTime(setup.RetestBrokenTime),
                setup.ZoneSummary,
                double.IsNaN(setup.ZoneHigh) ? StringResources.B() : FormatPrice((setup.ZoneHigh + setup.ZoneLow) / 2d),
                setup.ZoneText,
                setup.ReactionBarIndex >= 0 ? (setup.ClosedWithTrend ? StringResources.NH() : StringResources.Ng()) : StringResources.B(),
                FormatTime(setup.ReactionTime),
                FormatTime(setup.ConfirmTime),
                setup.ConfirmTime == DateTime.MinValue ? StringResources.B() : FormatTime(setup.ConfirmTime.AddMinutes(1d)),
                FormatPrice(setup.SweepVolatility),
                FormatPrice(setup.ReclaimVolatility),
                FormatPrice(setup.ExtensionVolatility),
                FormatPrice(setup.ConfirmVolatility),
                double.IsNaN(setup.ExtensionVolatility) ? StringResources.B() : setup.ExtensionVolatility >= Config.StopBufferRatio - 1e-09 ? StringResources.NH() : StringResources.Ng(),
                setup.InRiskBand ? StringResources.NH() : StringResources.Ng(),
                Sanitize(setup.RiskNote),
                Sanitize(message),
                StringResources.BLH()
            };
            // The row delimiter used here is the one Sanitize removes from free text.
            return string.Join(StringResources.Bp(), columns.ToArray());
        }

        public static int Columns
        {
            // Counts fields in a resource string each time it is read; a string with no ';' gives
            // 1.
            get { return StringResources.aXb().Split(new char[] { ';' }).Length; }
        }

        public string GetSummary()
        {
            if (!Config.UseDisplacement)
                return StringResources.MM();
            // Lists only setups still in progress, each with its state, level name and price,
            // after the count of armed setups.
            int armedCount = activeTrades.Count(t => t.State == MpLr1State.LIQUIDITY_ARMED);
            string[] inProgress = activeTrades
                .Where(t => t.InProgress)
                .Select(t => string.Concat(new object[]
                {
                    t.Direction > 0 ? StringResources.awu() : StringResources.awU(), t.State, StringResources.aM(),
                    t.Level.Strategy, StringResources.Bs(),
                    t.Level.Price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture), StringResources.aN()
                }))
                .ToArray();
            return string.Concat(new object[]
            {
                armedCount, StringResources.BLh(),
                inProgress.Length > 0 ? StringResources.a() + string.Join(StringResources.a(), inProgress) : StringResources.B(),
                lastSignalNote.Length > 0 ? StringResources.asA() + lastSignalNote : StringResources.B()
            });
        }

        public string SerializeState()
        {
            StringBuilder builder = new StringBuilder();
            string[] keys = new string[]
            {
                StringResources.awT(), StringResources.StringAt6225(), StringResources.BLI(), StringResources.BLi(),
                StringResources.BLJ(), StringResources.BLj(), StringResources.BLK(), StringResources.aKN(),
                StringResources.alI(), StringResources.BLk(), StringResources.awY(), StringResources.awt(),
                StringResources.BLf(), StringResources.aEr()
            };
            // Writes a fixed set of 14 event keys, with 0 for keys never counted; counts under
            // other keys are not reported.
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                builder.Append(key).Append('=').Append(GetEventCount(key)).Append(StringResources.a());
            }
            builder.Append(string.Concat(new object[] { StringResources.BLL(), SignalCount, StringResources.BLl(), SuppressedCount }));
            // Every reason label is written, including those with a zero count, so the layout does
            // not depend on what happened.
            foreach (string reason in ReasonCodes.ReasonLabels)
            {
                builder.Append(string.Concat(new object[] { StringResources.BLM(), reason, StringResources.azk(), GetBlockedCount(reason) }));
            }
            return builder.ToString();
        }

        private static bool IsSessionLevel(SetupInfo level)
        {
            // Used levels and those with the listed names or prefixes count as session levels.
            // Only these expire at rollover; the rest leave through the one-day stale rule or not
            // at all.
            return level.IsOpen
                || level.Strategy == StringResources.aLc()
                || level.Strategy == StringResources.aLD()
                || level.Strategy == StringResources.StringAt6088()
                || level.Strategy == StringResources.StringAt6089()
                || level.Strategy.StartsWith(StringResources.aMj())
                || level.Strategy.StartsWith(StringResources.km())
                || level.Strategy.StartsWith(StringResources.kn())
                || level.Strategy.StartsWith(StringResources.alk());
        }

        /// <summary>
        /// State of one queued record between bars: the setup, its private position clone, and the
        /// entry made on its first bar.
        /// </summary>
        private sealed class PendingExit
        {
            public TradeSetup Trade;
            public TradePosition Position;
            public bool IsStarted;
            public DateTime EntryTime;
            /// <summary>
            /// Remains NaN until the first bar starts the record; CompleteExit measures risk and
            /// results from it.
            /// </summary>
            public double EntryPrice = double.NaN;
        }
    }
}
