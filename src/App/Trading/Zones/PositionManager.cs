/*
 * Runs a bar-by-bar simulation that turns setup signals into simulated trades and manages them
 * until they close. Each EvaluateTick call first fills the orders queued on the previous call at
 * this bar's open. It then checks stops and management commands, first for the variant snapshots
 * and then for the main open trades. Next it advances the multi-phase state machine of pending
 * positions, and finally it queues new orders from the setup evaluator and the breakout scanner,
 * so an order created on one call is filled on the next. Closing a trade appends its result, in
 * multiples of initial risk, to the matching ReturnTracker. OutcomeHistory keeps per-variant
 * values for comparison reports, and LoadHistory rebuilds both from semicolon-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Resources;
using VelneFenLib;
using Trading3;

namespace App.Trading.Zones
{
    /// <summary>
    /// State persists between EvaluateTick calls, and Age and BarsInPhase count calls, so each call
    /// is expected to carry one new bar in time order.
    /// </summary>
    public sealed class PositionManager
    {
        public const double NoTrailOffset = 0.0;
        public const double DefaultStopOffset = -0.007;

        /// <summary>
        /// Overwritten by the constructor. It serves as the per-fill and per-exit slippage, the
        /// fallback spread factor, the stop offset and the duplicate-anchor distance.
        /// </summary>
        public double RiskUnit = 0.25;
        /// <summary>
        /// Limit applied to Commission and Slippage (risk distance times 20 and times 6) to pick a
        /// fill's Currency category.
        /// </summary>
        public double SmallMoveLimit = 500.0;
        /// <summary>
        /// Cost deducted from the money result for trades outside the Tv() category.
        /// </summary>
        public double BaseCost = 4.5;
        /// <summary>
        /// Cost unit for the Tv() category; it is counted three times, so the default deduction is
        /// 3.6.
        /// </summary>
        public double TrailCost = 1.2;
        /// <summary>
        /// Fraction of the spread used as the touch and breach tolerance around a pending
        /// position's anchor.
        /// </summary>
        public double TolerancePct = 0.25;
        /// <summary>
        /// Spread multiple a pending position must move away from its anchor before it arms (phase
        /// 0 to 1).
        /// </summary>
        public double EntryMultiplier = 1.5;
        /// <summary>
        /// Bar limit for phases 0 and 1; together with PullbackBars, RetraceBars and 30 it also
        /// forms the hard age cap (default 100).
        /// </summary>
        public int MaxAgeBars = 60;
        public int PullbackBars = 5;
        public int RetraceBars = 5;
        public int TotalTradesOpened;
        /// <summary>
        /// Counts fills classified in the wS() category, whose risk distance gives a Slippage above
        /// SmallMoveLimit.
        /// </summary>
        public int ProtectedStopCount;

        /// <summary>
        /// Trackers are matched by SetupKind plus IsLive for signal routing, and by Caption when
        /// recording returns.
        /// </summary>
        public readonly List<ReturnTracker> Setups = new List<ReturnTracker>();
        /// <summary>
        /// Trades filled and still managed; CloseTrade moves them to ClosedTrades.
        /// </summary>
        public readonly List<ReportRow> OpenTrades = new List<ReportRow>();
        /// <summary>
        /// Only the newest 500 closed trades are kept.
        /// </summary>
        public readonly List<ReportRow> ClosedTrades = new List<ReportRow>();
        public string LastStatus = StringResources.B();

        private readonly SetupEvaluator evaluator = new SetupEvaluator();
        /// <summary>
        /// Headlines of evaluator candidates already handled, so the same candidate reported on
        /// later bars is not queued again.
        /// </summary>
        private readonly HashSet<string> seenSetups = new HashSet<string>();
        /// <summary>
        /// Pending positions of setups whose tracker has IsLive true; they wait for move, retest
        /// and breakout before creating an order.
        /// </summary>
        private readonly List<ManagedPosition> pendingPositions = new List<ManagedPosition>();
        /// <summary>
        /// Orders created on this call, filled at the next call's open.
        /// </summary>
        private readonly List<ReportRow> pendingFills = new List<ReportRow>();
        /// <summary>
        /// Filled trades that still have variant snapshots to manage; a trade leaves this list only
        /// after its main trade and every snapshot are closed.
        /// </summary>
        private readonly List<ReportRow> variantTrades = new List<ReportRow>();
        /// <summary>
        /// Incremented before each use, so row numbers start at 1.
        /// </summary>
        private int nextRowNumber;
        public readonly OpeningRangeBreakout Scanner = new OpeningRangeBreakout();
        /// <summary>
        /// Base management settings; each fill and each variant works on its own Clone, so the
        /// template itself is never started.
        /// </summary>
        private readonly TradePosition template;

        public readonly List<KeyValuePair<string, TradePosition>> Variants = new List<KeyValuePair<string, TradePosition>>();
        public bool UseVariants = true;
        /// <summary>
        /// Keyed first by setup caption, then by variant name, holding the values in the order they
        /// were recorded.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, List<double>>> OutcomeHistory =
            new Dictionary<string, Dictionary<string, List<double>>>();

        public PositionManager(double riskUnit)
        {
            RiskUnit = riskUnit;

            evaluator.useAperturaSignal = true;
            evaluator.useApertura5 = true;
            // Slots 1 to 15 are switched on; index 0 is not touched here.
            for (int slot = 1; slot <= 15; slot++)
            {
                evaluator.slotEnabled[slot] = true;
                evaluator.ReactionAllowedUp[slot] = evaluator.ReactionAllowedDown[slot] = true;
            }
            evaluator.MotorEnabled = true;
            evaluator.VwapReactionEnabled = true;
            evaluator.PocReactionEnabled = true;
            evaluator.ZoneReactionEnabled = true;
            evaluator.TrainEnabled = true;
            evaluator.StructureEnabled = true;
            evaluator.RuptureMode = MpModalidadRuptura.Retest;
            evaluator.ReversionEnabled = true;
            evaluator.ReversionRiskFactor = 1.0;
            evaluator.RequireStructureCheck = true;
            evaluator.MinMoveUnit = riskUnit;

            // Atr is set to the risk unit here and again on every clone at fill time.
            template = new TradePosition
            {
                k = 1.0,
                l = 2.0,
                Atr = riskUnit,
                UseBreakeven = true,
                ProtectAtrMultiple = 2.0,
                UseMaxLossStop = true,
                eiv = true,
                ProfitLockMultiple = 1.5,
                ProfitLockOffset = 0.5,
                TrailMode = MpTrailModo.Hibrido,
                AtrStopMultiple = 1.5,
                AverageRange = 20.0
            };

            // Six variants are registered: one with level targets, then trailing stops with start
            // and ratio pairs of 3.0/0.25, 1.5/0.5, 2.0/0.5, 3.0/0.5 and 3.0/0.75, all with the
            // breakeven lock.
            var variant = template.Clone();
            variant.UseLevelTargets = true;
            Variants.Add(new KeyValuePair<string, TradePosition>(StringResources.aIB(), variant));

            variant = template.Clone();
            variant.UseTrailingStop = true;
            variant.TrailStartR = 3.0;
            variant.TrailStopRatio = 0.25;
            variant.UseBreakevenLock = true;
            Variants.Add(new KeyValuePair<string, TradePosition>(StringResources.aIb(), variant));

            // The trail start value is written into each variant's name, so the three variants
            // from this loop get distinct keys.
            foreach (var trailStart in new[] { 1.5, 2.0, 3.0 })
            {
                variant = template.Clone();
                variant.UseTrailingStop = true;
                variant.TrailStartR = trailStart;
                variant.TrailStopRatio = 0.5;
                variant.UseBreakevenLock = true;
                Variants.Add(new KeyValuePair<string, TradePosition>(StringResources.aIC() + trailStart.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.Ll(), variant));
            }

            variant = template.Clone();
            variant.UseTrailingStop = true;
            variant.TrailStartR = 3.0;
            variant.TrailStopRatio = 0.75;
            variant.UseBreakevenLock = true;
            Variants.Add(new KeyValuePair<string, TradePosition>(StringResources.aIc(), variant));
        }

        /// <summary>
        /// Registers ten trackers; the second and third flags set IsLive and IsPaused, and the last
        /// argument sets TargetReturn.
        /// </summary>
        public static PositionManager CreateDefault(double riskUnit)
        {
            var manager = new PositionManager(riskUnit);
            manager.AddSetup(MpSetupKind.P1, true, true, StringResources.ahu(), 0.298);
            manager.AddSetup(MpSetupKind.P11, true, true, StringResources.ahV(), 0.475);
            manager.AddSetup(MpSetupKind.P12, true, true, StringResources.ahv(), 0.123);
            manager.AddSetup(MpSetupKind.P10, true, false, StringResources.ahW(), 0.035);
            manager.AddSetup(MpSetupKind.P13, true, false, StringResources.ahw(), 0.056);
            manager.AddSetup(MpSetupKind.P14, true, false, StringResources.ahX(), 0.198);
            manager.AddSetup(MpSetupKind.Apertura5, false, false, StringResources.aab(), 0.022);
            manager.AddSetup(MpSetupKind.P9, false, false, StringResources.ahx(), -0.042);
            manager.AddSetup(MpSetupKind.S11, false, false, StringResources.ahY(), 0.0);
            manager.AddSetup(MpSetupKind.S12, false, false, StringResources.ahy(), -0.007);
            return manager;
        }

        /// <summary>
        /// Adds a tracker without checking for duplicates; FindSetup returns the first match, so a
        /// later tracker with the same kind and IsLive value is never routed signals.
        /// </summary>
        public void AddSetup(MpSetupKind kind, bool live, bool paused, string caption, double targetReturn)
        {
            Setups.Add(new ReturnTracker
            {
                SetupKind = kind,
                IsLive = live,
                IsPaused = paused,
                Caption = caption,
                TargetReturn = targetReturn
            });
        }

        public void AddSetup(MpSetupKind kind, bool live, bool paused, string caption)
        {
            AddSetup(kind, live, paused, caption, 0.0);
        }

        /// <summary>
        /// Only the generic stop reason Pw() is replaced by a label for the position's current
        /// phase; any other reason is returned unchanged.
        /// </summary>
        public static string TrailLabel(TradePosition position, string reason)
        {
            if (reason != StringResources.Pw())
            {
                return reason;
            }
            if (position.Phase == MpTradePhase.Trailing)
            {
                return StringResources.aIa();
            }
            if (position.Phase == MpTradePhase.ProfitLock)
            {
                return StringResources.aIA();
            }
            if (position.Phase == MpTradePhase.Protegida)
            {
                return StringResources.ahz();
            }
            return StringResources.ahZ();
        }

        /// <summary>
        /// True when nothing is pending, queued or open; snapshots still open on variantTrades are
        /// not considered.
        /// </summary>
        public bool Idle => pendingPositions.Count == 0 && pendingFills.Count == 0 && OpenTrades.Count == 0;

        /// <summary>
        /// Lists at most three pending positions, each with caption, side, anchor and phase label,
        /// prefixed by the total count, with an extra suffix when more than three exist.
        /// </summary>
        public string BuildSummary()
        {
            if (pendingPositions.Count == 0)
            {
                return StringResources.aID();
            }
            var parts = new List<string>();
            foreach (var position in pendingPositions)
            {
                var setup = FindSetup(position.Kind, true);
                // Phases 0, 1 and 2 get their own labels; phase 3 and any higher value share the
                // last one.
                var state = position.Phase == 0 ? StringResources.aIF() : position.Phase == 1 ? StringResources.aIe() : position.Phase == 2 ? StringResources.aIE() : StringResources.aId();
                parts.Add((setup != null ? setup.Caption.Replace(StringResources.aIf(), StringResources.B()) : position.Name) + StringResources.Bs() + (position.Direction > 0 ? StringResources.ahl() : StringResources.ahL()) + StringResources.Bs() + FormatPrice(position.Anchor) + StringResources.aM() + state + StringResources.aN());
            }
            return pendingPositions.Count + StringResources.a() + string.Join(StringResources.a(), parts.Take(3).ToArray()) + (parts.Count > 3 ? StringResources.aIG() : StringResources.B());
        }

        /// <summary>
        /// Returns the first tracker with this kind and IsLive value, or null when none matches.
        /// </summary>
        private ReturnTracker FindSetup(MpSetupKind kind, bool live)
            => Setups.Find(setup => setup.SetupKind == kind && setup.IsLive == live);

        /// <summary>
        /// Returns the report rows produced on this bar; when logging is false, pending positions
        /// and routed signals still advance, but no new orders or state-change rows are produced.
        /// </summary>
        public List<ReportGroup> EvaluateTick(SessionContext context, MarketSchedule schedule, bool logging)
        {
            var lines = new List<ReportGroup>();
            var now = context.CurrentTime;
            var bar = context.CurrentBar;
            double open = bar.Primary, high = bar.Secondary, low = bar.Tertiary, close = bar.Quaternary;

            // When no spread is supplied, four risk units are used instead; with RiskUnit 0.25 the
            // spread is 1.0, the tolerance is 0.25 and the stop offset is 0.5.
            double spread = context.Spread > 0.0 ? context.Spread : 4.0 * RiskUnit;
            double tolerance = TolerancePct * spread;
            double stopOffset = 2.0 * RiskUnit;

            // Iterates over a copy because each queued order is removed from the list inside the
            // loop.
            foreach (var trade in pendingFills.ToList())
            {
                pendingFills.Remove(trade);
                // The fill price is the bar open moved one risk unit against the trade, with
                // TradeCount used as the +1/-1 side; a long queued with open 100 and RiskUnit 0.25
                // fills at 100.25.
                trade.GrossProfit = open + trade.TradeCount * RiskUnit;
                trade.EndTime = now;

                // A stop level at or beyond the fill price leaves no risk distance, so the order
                // is marked rank 3 and dropped without opening a trade.
                if ((trade.GrossProfit - trade.NetProfit) * trade.TradeCount <= 0)
                {
                    trade.Rank = 3;
                    trade.Description = StringResources.aIg();
                    continue;
                }

                // Units is the risk distance and is strictly positive here. Example: Units 20
                // gives Commission 400, within 500, so wr(); Units 50 gives 1000 and 300, so Tv();
                // Units 100 gives 2000 and 600, so wS().
                trade.Units = Math.Abs(trade.GrossProfit - trade.NetProfit);
                trade.Commission = trade.Units * 20.0;
                trade.Slippage = trade.Units * 6.0;
                trade.Currency = trade.Commission <= SmallMoveLimit ? StringResources.wr() : trade.Slippage <= SmallMoveLimit ? StringResources.Tv() : StringResources.wS();
                trade.Comment = trade.Currency == StringResources.wr() ? StringResources.aII() : trade.Currency == StringResources.Tv() ? StringResources.aIh() : StringResources.aIH();

                // Remarks come from scanner signals; other sources leave them unset.
                if (trade.Remarks.Length > 0)
                {
                    trade.Comment = trade.Comment + StringResources.aIi() + trade.Remarks + StringResources.aN();
                }

                // The distance from the fill to FirstValue in the trade's favor, divided by the
                // risk distance into LastValue; a NaN FirstValue makes both NaN.
                var fillSpread = double.IsNaN(trade.FirstValue) ? double.NaN : (trade.FirstValue - trade.GrossProfit) * trade.TradeCount;
                trade.LastValue = double.IsNaN(fillSpread) ? double.NaN : fillSpread / trade.Units;

                // Margin holds the live stop level for the main trade and is compared with the bar
                // range on every later call.
                trade.Portfolio = template.Clone();
                trade.Portfolio.Atr = RiskUnit;
                trade.Portfolio.Start(trade.TradeCount, 1, trade.GrossProfit, trade.NetProfit, now, trade.Strategy, trade.Exchange);
                trade.Margin = trade.NetProfit;
                trade.Rank = 2;

                OpenTrades.Add(trade);

                if (UseVariants)
                {
                    foreach (var entry in Variants)
                    {
                        var snapshot = new Snapshot { Title = entry.Key, Owner = entry.Value.Clone() };
                        snapshot.Owner.Atr = RiskUnit;
                        snapshot.Owner.Start(trade.TradeCount, 1, trade.GrossProfit, trade.NetProfit, now, trade.Strategy, trade.Exchange);
                        snapshot.Weight = trade.NetProfit;
                        trade.Snapshots.Add(snapshot);
                    }
                }
                // Only trades that actually got snapshots are tracked for variant management.
                if (trade.Snapshots.Count > 0)
                {
                    variantTrades.Add(trade);
                }

                // ProtectedStopCount grows only for fills in the third category.
                if (trade.Currency == StringResources.wS())
                {
                    ProtectedStopCount++;
                }

                LastStatus = (trade.Currency == StringResources.wr() ? StringResources.aIK() : trade.Currency == StringResources.Tv() ? StringResources.aIj() : StringResources.aIJ()) + StringResources.a() + trade.Symbol + StringResources.Bs() + (trade.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + FormatPrice(trade.GrossProfit) + StringResources.MQ() + FormatPrice(trade.NetProfit) + StringResources.aM() + FormatPrice(trade.Units) + StringResources.aIk();

                lines.Add(new ReportGroup { Title = StringResources.adP(), Report = trade, Weight = trade.NetProfit, Label = LastStatus });
            }

            // Snapshots run ahead of the main trades; a trade closed later in this call therefore
            // becomes removable from variantTrades only on the next call.
            foreach (var trade in variantTrades.ToList())
            {
                foreach (var snapshot in trade.Snapshots)
                {
                    // Skips closed snapshots and bars more than one second before the fill, so the
                    // fill bar itself is already evaluated.
                    if (snapshot.IsClosed || now <= trade.EndTime.AddSeconds(-1.0))
                    {
                        continue;
                    }
                    // A long is stopped when the low reaches the snapshot stop, a short when the
                    // high does; the check uses the stop from before this bar's Evaluate.
                    var stopped = trade.TradeCount > 0 ? low <= snapshot.Weight : high >= snapshot.Weight;
                    // Peak is the largest adverse excursion from the fill price seen so far.
                    snapshot.Peak = Math.Max(snapshot.Peak, trade.TradeCount > 0 ? trade.GrossProfit - low : high - trade.GrossProfit);
                    if (stopped)
                    {
                        // A gap through the stop exits at the open instead, then slips one risk
                        // unit: long stop 100 with open 98 and RiskUnit 0.25 exits at 97.75.
                        var exitPrice = (trade.TradeCount > 0 ? Math.Min(snapshot.Weight, open) : Math.Max(snapshot.Weight, open)) - trade.TradeCount * RiskUnit;
                        CloseSnapshot(trade, snapshot, exitPrice, now, TrailLabel(snapshot.Owner, StringResources.Pw()));
                    }
                    else
                    {
                        // Opening keeps the largest favorable excursion, updated only on bars
                        // where the snapshot was not stopped.
                        snapshot.Opening = Math.Max(snapshot.Opening, trade.TradeCount > 0 ? high - trade.GrossProfit : trade.GrossProfit - low);
                        // A MoveStop command only replaces the stop for the following bars; an
                        // Exit command closes at this bar's close minus slippage.
                        var command = snapshot.Owner.Evaluate(context, schedule.GetPreCloseMessage(now));
                        if (command != null && command.Kind == MpCmdKind.MoveStop)
                        {
                            snapshot.Weight = command.MovedStop;
                        }
                        else if (command != null && command.Kind == MpCmdKind.Exit)
                        {
                            CloseSnapshot(trade, snapshot, close - trade.TradeCount * RiskUnit, now, command.Message);
                        }
                    }
                }
                // Rank 4 is set by CloseTrade, so the trade is reported as complete once its main
                // trade and every variant have finished.
                if (trade.Rank == 4 && trade.Snapshots.TrueForAll(snapshot => snapshot.IsClosed))
                {
                    variantTrades.Remove(trade);
                    trade.IsValid = true;
                    lines.Add(new ReportGroup { Title = StringResources.aIL(), Report = trade });
                }
            }

            // Copied because CloseTrade removes trades from OpenTrades during the loop.
            foreach (var trade in OpenTrades.ToList())
            {
                // Same stop test as for snapshots, using Margin; TotalSell keeps the largest
                // adverse excursion.
                var stopped = trade.TradeCount > 0 ? low <= trade.Margin : high >= trade.Margin;
                trade.TotalSell = Math.Max(trade.TotalSell, trade.TradeCount > 0 ? trade.GrossProfit - low : high - trade.GrossProfit);
                if (stopped)
                {
                    // IsHedged is set when the stopping bar also went beyond the best favorable
                    // excursion recorded so far; TotalBuy itself is not updated on that bar.
                    var favorable = trade.TradeCount > 0 ? high - trade.GrossProfit : trade.GrossProfit - low;
                    if (favorable > trade.TotalBuy + 1e-9 && favorable > 0.0)
                    {
                        trade.IsHedged = true;
                    }
                    // Gap and slippage handling matches the snapshot exit, so the main trade and
                    // its variants stopped on the same bar share one exit price rule.
                    var exitPrice = (trade.TradeCount > 0 ? Math.Min(trade.Margin, open) : Math.Max(trade.Margin, open)) - trade.TradeCount * RiskUnit;
                    CloseTrade(trade, exitPrice, now, StringResources.Pw());
                    lines.Add(new ReportGroup { Title = StringResources.aEr(), Report = trade, Label = LastStatus });
                }
                else
                {
                    // TotalBuy tracks the largest favorable excursion on bars where the stop was
                    // not hit, before the position evaluates the bar.
                    trade.TotalBuy = Math.Max(trade.TotalBuy, trade.TradeCount > 0 ? high - trade.GrossProfit : trade.GrossProfit - low);
                    // The pre-close message from the schedule is passed to the managed position
                    // with each evaluation.
                    var command = trade.Portfolio.Evaluate(context, schedule.GetPreCloseMessage(now));
                    if (command != null && command.Kind == MpCmdKind.MoveStop)
                    {
                        trade.Margin = command.MovedStop;
                        lines.Add(new ReportGroup { Title = StringResources.Pw(), Report = trade, Weight = command.MovedStop, Label = command.Message });
                    }
                    else if (command != null && command.Kind == MpCmdKind.Exit)
                    {
                        CloseTrade(trade, close - trade.TradeCount * RiskUnit, now, command.Message);
                        lines.Add(new ReportGroup { Title = StringResources.aEr(), Report = trade, Label = LastStatus });
                    }
                }
            }

            // Writes a status row for a pending position only when logging is on, so state changes
            // still happen silently without it.
            Action<ManagedPosition, string> append = (position, message) =>
            {
                if (!logging)
                {
                    return;
                }
                var setup = FindSetup(position.Kind, true);
                lines.Add(new ReportGroup
                {
                    Title = StringResources.aIW(),
                    Report = new ReportRow
                    {
                        Symbol = setup != null ? setup.Caption : position.Name,
                        Strategy = position.Name,
                        Exchange = position.Detail,
                        TradeCount = position.Direction,
                        SpreadValue = position.Anchor,
                        StartTime = now
                    },
                    Weight = position.Anchor,
                    Label = (setup != null ? setup.Caption : position.Name) + StringResources.Bs() + (position.Direction > 0 ? StringResources.ahl() : StringResources.ahL()) + StringResources.Bs() + FormatPrice(position.Anchor) + StringResources.a() + message
                });
            };

            // Copied because positions are removed while iterating; each call ages every pending
            // position by one.
            foreach (var position in pendingPositions.ToList())
            {
                position.Age++;
                // Hard cap regardless of phase; with defaults a position is dropped once Age
                // exceeds 100.
                if (position.Age > MaxAgeBars + PullbackBars + RetraceBars + 30)
                {
                    append(position, StringResources.aIl());
                    pendingPositions.Remove(position);
                    continue;
                }

                int direction = position.Direction;
                double anchor = position.Anchor;
                // Extreme is the best price reached in the trade direction: the highest high for
                // longs, the lowest low for shorts.
                position.Extreme = direction > 0 ? Math.Max(position.Extreme, high) : Math.Min(position.Extreme, low);

                // Phase 0 waits for price to run away from the anchor. Example: spread 1.0 and
                // InitialRisk 4 give a threshold of max(1.5, 2.0) = 2.0, so a long anchored at 100
                // arms once a high reaches 102.
                if (position.Phase == 0)
                {
                    if ((position.Extreme - anchor) * direction >= Math.Max(EntryMultiplier * spread, 0.5 * position.InitialRisk))
                    {
                        position.Phase = 1;
                        append(position, StringResources.aIM());
                    }
                    else if (position.Age > MaxAgeBars)
                    {
                        append(position, StringResources.aIm());
                        pendingPositions.Remove(position);
                    }
                    continue;
                }

                // Phase 1 waits for a pullback to within the tolerance of the anchor, and expires
                // after MaxAgeBars.
                if (position.Phase == 1)
                {
                    if (position.Age > MaxAgeBars)
                    {
                        append(position, StringResources.aIN());
                        pendingPositions.Remove(position);
                        continue;
                    }
                    // A long counts as touched when the low comes within the tolerance above the
                    // anchor, or goes below it; a short mirrors this with the high.
                    var touched = direction > 0 ? low <= anchor + tolerance : high >= anchor - tolerance;
                    if (!touched)
                    {
                        // Without a touch, BestPrice follows Extreme, so it keeps the run-up peak
                        // reached before the retest.
                        position.BestPrice = position.Extreme;
                        continue;
                    }
                    // On the touch, the bar's low (long) or high (short) becomes the lock price
                    // and the start of TrailPrice, and LockedProfit records how far it went past
                    // the anchor, floored at zero.
                    position.BestPrice = direction > 0 ? Math.Max(position.BestPrice, position.Extreme) : Math.Min(position.BestPrice, position.Extreme);
                    position.LockedAt = now;
                    position.LockPrice = direction > 0 ? low : high;
                    position.TrailPrice = position.LockPrice;
                    position.LockedProfit = Math.Max(0.0, (anchor - position.LockPrice) * direction);
                    position.Phase = 2;
                    position.BarsInPhase = 0;
                    // There is no continue here, so the touching bar is also checked by the phase
                    // 2 rules below.
                    append(position, StringResources.aIn() + FormatPrice(position.LockPrice) + StringResources.aIO());
                }

                // Phases 2 and 3 share the invalidation rules; TrailPrice keeps the deepest retest
                // price and LockedProfit its distance past the anchor.
                if (position.Phase >= 2)
                {
                    position.TrailPrice = direction > 0 ? Math.Min(position.TrailPrice, low) : Math.Max(position.TrailPrice, high);
                    position.LockedProfit = Math.Max(position.LockedProfit, (anchor - position.TrailPrice) * direction);
                    // Example with a long anchor at 100 and tolerance 0.25: a close at 99.7
                    // removes the position, a retest low of 99.4 (0.6 past) removes it, and a
                    // close at 99.9 counts as a breach.
                    if ((anchor - close) * direction > tolerance)
                    {
                        append(position, StringResources.aIo());
                        pendingPositions.Remove(position);
                    }
                    else if ((anchor - position.TrailPrice) * direction > 2.0 * tolerance)
                    {
                        append(position, StringResources.aIP());
                        pendingPositions.Remove(position);
                    }
                    else
                    {
                        // Closes past the anchor but within the tolerance are counted; BreachCount
                        // is never reset, so any second such close ends the position.
                        if ((anchor - close) * direction > 0.0)
                        {
                            position.BreachCount++;
                            if (position.BreachCount >= 2)
                            {
                                append(position, StringResources.aIp());
                                pendingPositions.Remove(position);
                                continue;
                            }
                        }
                        // BarsInPhase counts bars since the phase was entered or last reset.
                        position.BarsInPhase++;
                        if (position.Phase == 2)
                        {
                            // A bar that closes in the trade direction and on the right side of
                            // the anchor confirms the retest; its high and low become the breakout
                            // levels for phase 3.
                            if ((close - open) * direction > 0.0 && (close - anchor) * direction > 0.0)
                            {
                                position.Phase = 3;
                                position.BarsInPhase = 0;
                                position.FavorableLimit = high;
                                position.AdverseLimit = low;
                                append(position, StringResources.aIQ() + (direction > 0 ? StringResources.aIR() + FormatPrice(high) : StringResources.aIq() + FormatPrice(low)) + StringResources.aN());
                            }
                            else if (position.BarsInPhase > PullbackBars)
                            {
                                // Phase 2 gives up after more than PullbackBars bars without a
                                // confirming bar.
                                append(position, StringResources.aIr());
                                pendingPositions.Remove(position);
                            }
                        }
                        else if (direction > 0 ? close > position.FavorableLimit : close < position.AdverseLimit)
                        {
                            // Phase 3 triggers when a close breaks the confirming bar's high
                            // (long) or low (short). An order is queued only with a live tracker
                            // and logging on, but the position is removed either way.
                            var setup = FindSetup(position.Kind, true);
                            if (setup != null && logging)
                            {
                                // The stop sits one stop offset beyond the deepest retest: long
                                // TrailPrice 100 with RiskUnit 0.25 gives 99.5; FirstValue carries
                                // the run-up peak.
                                var trade = new ReportRow
                                {
                                    RowNumber = ++nextRowNumber,
                                    Symbol = setup.Caption,
                                    IsLong = setup.IsPaused,
                                    Market = StringResources.aIS(),
                                    Strategy = position.Name,
                                    Exchange = position.Detail + StringResources.mZ(),
                                    TradeCount = direction,
                                    NetProfit = position.TrailPrice - direction * stopOffset,
                                    FirstValue = position.BestPrice,
                                    StartTime = now,
                                    SpreadValue = anchor,
                                    Rank = 1,
                                    Tags = StringResources.aIs() + FormatPrice(anchor) + StringResources.aM() + position.LockedAt.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.aIT()
                                };
                                pendingFills.Add(trade);
                                TotalTradesOpened++;
                                lines.Add(new ReportGroup
                                {
                                    Title = StringResources.UK(),
                                    Report = trade,
                                    Weight = trade.NetProfit,
                                    Label = setup.Caption + StringResources.Bs() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aIt() + FormatPrice(trade.NetProfit)
                                });
                            }
                            pendingPositions.Remove(position);
                        }
                        else if (position.BarsInPhase > RetraceBars)
                        {
                            // Without a breakout within RetraceBars bars, the position drops back
                            // to phase 2 and waits for a new confirming bar.
                            position.Phase = 2;
                            position.BarsInPhase = 0;
                            append(position, StringResources.aIU());
                        }
                    }
                }
            }

            // New candidates are evaluated after the pending positions, so a position created here
            // is first aged and checked on the next call.
            foreach (var candidate in evaluator.Evaluate(context, null))
            {
                // HashSet.Add returns false for a headline already seen, so each candidate is
                // handled once; candidates with a NaN Risk are ignored.
                if (!seenSetups.Add(candidate.Headline) || double.IsNaN(candidate.Risk))
                {
                    continue;
                }
                var kindText = SetupDescriptor.KindToText(candidate.SetupKind);
                var stamp = TradeEngine.FormatSetupStamp(now, candidate.SetupKind, candidate.Rank);
                // Trackers with IsLive false get an immediate order with Risk as its stop;
                // trackers with IsLive true get a pending position below, and both paths run when
                // both trackers exist.
                var directSetup = FindSetup(candidate.SetupKind, false);
                if (directSetup != null && logging)
                {
                    var trade = new ReportRow
                    {
                        RowNumber = ++nextRowNumber,
                        Symbol = directSetup.Caption,
                        IsLong = directSetup.IsPaused,
                        Market = StringResources.aIu(),
                        Strategy = kindText,
                        Exchange = stamp,
                        TradeCount = candidate.Rank,
                        NetProfit = candidate.Risk,
                        FirstValue = candidate.TakeProfit,
                        StartTime = now,
                        SpreadValue = candidate.StopLoss,
                        Rank = 1,
                        Tags = candidate.Detail
                    };
                    pendingFills.Add(trade);
                    TotalTradesOpened++;
                    lines.Add(new ReportGroup
                    {
                        Title = StringResources.UK(),
                        Report = trade,
                        Weight = trade.NetProfit,
                        Label = directSetup.Caption + StringResources.Bs() + (candidate.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aIt() + FormatPrice(trade.NetProfit)
                    });
                }
                if (FindSetup(candidate.SetupKind, true) != null)
                {
                    // The anchor is the StopLoss when present, otherwise the entry price.
                    var anchor = !double.IsNaN(candidate.StopLoss) ? candidate.StopLoss : candidate.Entry;
                    // Avoids stacking positions: one of the same kind and direction whose anchor
                    // lies within two risk units (0.5 with RiskUnit 0.25) blocks the new one.
                    if (!pendingPositions.Exists(position => position.Kind == candidate.SetupKind && position.Direction == candidate.Rank && Math.Abs(position.Anchor - anchor) < 2.0 * RiskUnit))
                    {
                        pendingPositions.Add(new ManagedPosition
                        {
                            Name = kindText,
                            Kind = candidate.SetupKind,
                            Detail = stamp,
                            Direction = candidate.Rank,
                            Anchor = anchor,
                            Extreme = candidate.Entry,
                            BestPrice = candidate.Entry,
                            OpenedAt = now,
                            InitialPrice = candidate.Entry,
                            InitialRisk = Math.Abs(candidate.Entry - candidate.Risk)
                        });
                        if (logging)
                        {
                            // Cannot be null here, because the enclosing check found a tracker
                            // with the same arguments.
                            var trackedSetup = FindSetup(candidate.SetupKind, true);
                            lines.Add(new ReportGroup
                            {
                                Title = StringResources.aIV(),
                                Report = new ReportRow
                                {
                                    Symbol = trackedSetup.Caption,
                                    Strategy = kindText,
                                    Exchange = stamp,
                                    TradeCount = candidate.Rank,
                                    SpreadValue = anchor,
                                    StartTime = now
                                },
                                Weight = anchor,
                                Label = trackedSetup.Caption + StringResources.Bs() + (candidate.Rank > 0 ? StringResources.ahl() : StringResources.ahL()) + StringResources.aIv() + FormatPrice(anchor)
                            });
                        }
                    }
                }
            }

            // The scanner runs on every call with the current bar; its signals become immediate
            // orders only for trackers with IsLive false, and only when logging is on.
            Scanner.Tolerance = RiskUnit;
            foreach (var signal in Scanner.Evaluate(now, open, high, low, close, spread))
            {
                var setup = FindSetup(signal.Kind, false);
                if (setup != null && logging)
                {
                    var trade = new ReportRow
                    {
                        RowNumber = ++nextRowNumber,
                        Symbol = setup.Caption,
                        IsLong = false,
                        Market = StringResources.aIu(),
                        Strategy = SetupDescriptor.KindToText(signal.Kind),
                        Exchange = TradeEngine.FormatSetupStamp(now, signal.Kind, signal.Direction),
                        TradeCount = signal.Direction,
                        NetProfit = signal.StopPrice,
                        StartTime = now,
                        SpreadValue = signal.EntryPrice,
                        Rank = 1,
                        Tags = signal.Reason,
                        Remarks = signal.Note
                    };
                    pendingFills.Add(trade);
                    TotalTradesOpened++;
                    lines.Add(new ReportGroup
                    {
                        Title = StringResources.UK(),
                        Report = trade,
                        Weight = trade.NetProfit,
                        Label = setup.Caption + StringResources.Bs() + (signal.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aIt() + FormatPrice(trade.NetProfit) + (signal.Note.Length > 0 ? StringResources.a() + signal.Note : StringResources.B())
                    });
                }
            }

            if (logging)
            {
                // Scanner messages are attributed to one of two captions by their prefix.
                foreach (var message in Scanner.Messages)
                {
                    lines.Add(new ReportGroup
                    {
                        Title = StringResources.aIW(),
                        Report = new ReportRow
                        {
                            Symbol = message.StartsWith(StringResources.aIw(), StringComparison.Ordinal) ? StringResources.ahY() : StringResources.ahy(),
                            StartTime = now,
                            SpreadValue = close,
                            Exchange = StringResources.aIX() + now.Ticks
                        },
                        Weight = close,
                        Label = message
                    });
                }
            }

            // Bounds memory; after the clear, headlines seen before can be accepted again.
            if (seenSetups.Count > 100000)
            {
                seenSetups.Clear();
            }
            return lines;
        }

        /// <summary>
        /// Finalises a main trade: stores exit, time and reason, moves it to ClosedTrades and
        /// computes its results.
        /// </summary>
        private void CloseTrade(ReportRow trade, double exitPrice, DateTime closedAt, string reason)
        {
            trade.Exposure = exitPrice;
            trade.ClosedTime = closedAt;
            trade.Description = trade.Portfolio != null ? TrailLabel(trade.Portfolio, reason) : reason;
            trade.Rank = 4;
            OpenTrades.Remove(trade);
            ClosedTrades.Add(trade);
            // Drops the oldest closed trade so the list never holds more than 500.
            if (ClosedTrades.Count > 500)
            {
                ClosedTrades.RemoveAt(0);
            }

            // Results in R: long fill 100, stop 98 (Units 2), exit 104 gives result 4 and
            // BestValue 2.0; money is result times 6 for Tv(), otherwise times 20, minus 3.6 or
            // 4.5, here 80 - 4.5 = 75.5.
            var result = (exitPrice - trade.GrossProfit) * trade.TradeCount;
            trade.BestValue = trade.Units > 0 ? result / trade.Units : 0;
            trade.WorstValue = trade.Currency == StringResources.Tv() ? result * 6 : result * 20;
            trade.MedianValue = trade.Currency == StringResources.Tv() ? 3 * TrailCost : BaseCost;
            trade.AverageValue = trade.WorstValue - trade.MedianValue;

            // The tracker is found by caption, and the return is dated with the fill time, not the
            // close time.
            var setup = Setups.Find(candidate => candidate.Caption == trade.Symbol);
            if (setup != null)
            {
                setup.Returns.Add(new KeyValuePair<DateTime, double>(trade.EndTime, trade.BestValue));
            }

            LastStatus = StringResources.aIx() + trade.Symbol + StringResources.Bs() + (trade.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + trade.Comment + StringResources.a() + reason + StringResources.a() + trade.BestValue.ToString(StringResources.ahS(), CultureInfo.InvariantCulture) + StringResources.aIY() + trade.AverageValue.ToString(StringResources.aIy(), CultureInfo.InvariantCulture) + StringResources.Ls();
        }

        /// <summary>
        /// Stores a variant's exit and its result in multiples of the trade's risk distance, using
        /// the same formula as CloseTrade.
        /// </summary>
        private void CloseSnapshot(ReportRow trade, Snapshot snapshot, double exitPrice, DateTime closedAt, string reason)
        {
            snapshot.Trough = exitPrice;
            snapshot.OpenedOn = closedAt;
            snapshot.Memo = reason;
            snapshot.IsClosed = true;
            snapshot.Ending = trade.Units > 0 ? (exitPrice - trade.GrossProfit) * trade.TradeCount / trade.Units : 0;
        }

        public static string Separator()
        {
            return StringResources.aIZ();
        }

        /// <summary>
        /// Yields one line for the main trade and one per snapshot, each starting with the same
        /// header fields.
        /// </summary>
        public IEnumerable<string> ExportTrade(ReportRow trade)
        {
            var culture = CultureInfo.InvariantCulture;
            Func<double, string> format = value => double.IsNaN(value) ? StringResources.B() : value.ToString(StringResources.Eo(), culture);
            // Turns an R multiple back into money with the same factors and costs as CloseTrade,
            // so profitAt(BestValue) equals AverageValue.
            Func<double, double> profitAt = multiple =>
            {
                var move = multiple * trade.Units;
                return trade.Currency == StringResources.Tv() ? move * 6 - 3 * TrailCost : move * 20 - BaseCost;
            };

            var header = string.Join(StringResources.Bp(), new[]
            {
                trade.Symbol,
                trade.Exchange,
                trade.TradeCount > 0 ? StringResources.bD() : StringResources.bc(),
                trade.EndTime.ToString(StringResources.BQ(), culture),
                format(trade.GrossProfit),
                format(trade.NetProfit),
                format(trade.Units),
                trade.Currency,
                trade.Comment
            });

            // Separators inside the description are replaced so each line keeps its column count;
            // NaN values are written as empty fields.
            yield return header + StringResources.CBs() + trade.ClosedTime.ToString(StringResources.BQ(), culture) + StringResources.Bp() + format(trade.Exposure) + StringResources.Bp() + trade.Description.Replace(StringResources.Bp(), StringResources.BS()) + StringResources.Bp() + format(trade.BestValue) + StringResources.Bp() + format(profitAt(trade.BestValue)) + StringResources.Bp() + format(trade.Units > 0 ? trade.TotalBuy / trade.Units : 0) + StringResources.Bp() + format(trade.Units > 0 ? trade.TotalSell / trade.Units : 0);

            foreach (var snapshot in trade.Snapshots)
            {
                yield return header + StringResources.Bp() + snapshot.Title + StringResources.Bp() + snapshot.OpenedOn.ToString(StringResources.BQ(), culture) + StringResources.Bp() + format(snapshot.Trough) + StringResources.Bp() + snapshot.Memo.Replace(StringResources.Bp(), StringResources.BS()) + StringResources.Bp() + format(snapshot.Ending) + StringResources.Bp() + format(profitAt(snapshot.Ending)) + StringResources.Bp() + format(trade.Units > 0 ? snapshot.Opening / trade.Units : 0) + StringResources.Bp() + format(trade.Units > 0 ? snapshot.Peak / trade.Units : 0);
            }
        }

        /// <summary>
        /// Creates the inner dictionary and list on first use, then appends, so values stay in
        /// recording order.
        /// </summary>
        public void RecordOutcome(string setupName, string variantName, double value)
        {
            if (!OutcomeHistory.TryGetValue(setupName, out var byVariant))
            {
                OutcomeHistory[setupName] = byVariant = new Dictionary<string, List<double>>();
            }
            if (!byVariant.TryGetValue(variantName, out var values))
            {
                byVariant[variantName] = values = new List<double>();
            }
            values.Add(value);
        }

        /// <summary>
        /// Returns an empty string unless the tracker is Apto, and a fixed message when no baseline
        /// values exist under the aIz() key.
        /// </summary>
        public string SetupReport(ReturnTracker setup)
        {
            if (!setup.Apto)
            {
                return StringResources.B();
            }
            if (!OutcomeHistory.TryGetValue(setup.Caption, out var dict) || !dict.ContainsKey(StringResources.aIz()))
            {
                return StringResources.aiA();
            }
            var mainStates = dict[StringResources.aIz()];
            var sb = new StringBuilder(StringResources.aia() + setup.Caption + StringResources.aiB() + mainStates.Sum().ToString(StringResources.aib(), CultureInfo.InvariantCulture) + StringResources.Ll());
            foreach (var entry in dict)
            {
                if (entry.Key == StringResources.aIz())
                {
                    continue;
                }
                // Compares each variant with the baseline entry by entry over their common length;
                // differences within 1e-9 count as neither improvement nor regression.
                int count = Math.Min(entry.Value.Count, mainStates.Count);
                int improvement = 0, regression = 0;
                for (int i = 0; i < count; i++)
                {
                    if (entry.Value[i] > mainStates[i] + 1e-9)
                    {
                        improvement++;
                    }
                    else if (entry.Value[i] < mainStates[i] - 1e-9)
                    {
                        regression++;
                    }
                }
                // Only the part of the variant name before the first space is shown.
                sb.Append(StringResources.a() + entry.Key.Split(new[] { ' ' })[0] + StringResources.Bs() + entry.Value.Sum().ToString(StringResources.aib(), CultureInfo.InvariantCulture) + StringResources.LY() + improvement + StringResources.aiC() + regression + StringResources.aic());
            }
            return sb.ToString();
        }

        private static string FormatPrice(double price) => price.ToString(StringResources.aiD(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Skips trackers with a Count of zero and lists the others with their summed returns;
        /// trailing spaces and dot separators are trimmed.
        /// </summary>
        public string DescribeSetups()
        {
            var sb = new StringBuilder();
            foreach (var setup in Setups)
            {
                if (setup.Count == 0)
                {
                    continue;
                }
                sb.Append(setup.Caption + StringResources.Bs() + setup.Count + StringResources.aid() + setup.Returns.Sum(entry => entry.Value).ToString(StringResources.aib(), CultureInfo.InvariantCulture) + StringResources.aIY());
            }
            return sb.Length == 0 ? StringResources.aiE() : sb.ToString().TrimEnd(new[] { ' ', '·' });
        }

        public string SetupNames()
        {
            return string.Join(StringResources.a(), Setups.Select(setup =>
            {
                // Non-Apto trackers show their Count next to the constant 30.
                return setup.Caption.Replace(StringResources.aIf(), StringResources.aiG()) + StringResources.Bs() + (setup.Apto ? StringResources.aig() : setup.Count + StringResources.bi() + 30);
            }).ToArray());
        }

        /// <summary>
        /// Replaces all recorded returns and outcomes with the parsed lines; a null source leaves
        /// its part empty.
        /// </summary>
        public void LoadHistory(IEnumerable<string> returnLines, IEnumerable<string> outcomeLines)
        {
            var culture = CultureInfo.InvariantCulture;
            foreach (var setup in Setups)
            {
                setup.Returns.Clear();
            }
            OutcomeHistory.Clear();
            if (returnLines != null)
            {
                string[] header = null;
                foreach (var line in returnLines)
                {
                    var fields = line.Split(new[] { ';' });
                    // The first line of each source is taken as the header, and columns are found
                    // by name.
                    if (header == null)
                    {
                        header = fields;
                        continue;
                    }
                    int nameColumn = Array.IndexOf(header, StringResources.aie());
                    int dateColumn = Array.IndexOf(header, StringResources.aiF());
                    int valueColumn = Array.IndexOf(header, StringResources.Ll());
                    // Rows too short for the needed columns, or sources missing a column, are
                    // skipped row by row.
                    if (nameColumn < 0 || dateColumn < 0 || valueColumn < 0 || fields.Length <= Math.Max(nameColumn, Math.Max(dateColumn, valueColumn)))
                    {
                        continue;
                    }
                    var setup = Setups.Find(candidate => candidate.Caption == fields[nameColumn]);
                    // Rows for unknown captions, or with a date or value that does not parse, are
                    // dropped silently.
                    if (setup != null && DateTime.TryParseExact(fields[dateColumn], StringResources.BQ(), culture, DateTimeStyles.None, out var date) && double.TryParse(fields[valueColumn], NumberStyles.Float, culture, out var value))
                    {
                        setup.Returns.Add(new KeyValuePair<DateTime, double>(date, value));
                    }
                }
            }
            if (outcomeLines != null)
            {
                string[] header = null;
                foreach (var line in outcomeLines)
                {
                    var fields = line.Split(new[] { ';' });
                    if (header == null)
                    {
                        header = fields;
                        continue;
                    }
                    int nameColumn = Array.IndexOf(header, StringResources.aie());
                    int variantColumn = Array.IndexOf(header, StringResources.aif());
                    int valueColumn = Array.IndexOf(header, StringResources.Ll());
                    // Outcome rows are not matched against Setups, so captions without a tracker
                    // are still kept.
                    if (nameColumn >= 0 && variantColumn >= 0 && valueColumn >= 0 && fields.Length > Math.Max(nameColumn, Math.Max(variantColumn, valueColumn)) && double.TryParse(fields[valueColumn], NumberStyles.Float, culture, out var value))
                    {
                        RecordOutcome(fields[nameColumn], fields[variantColumn], value);
                    }
                }
            }
        }

        /// <summary>
        /// Phase 0 waits for the run away from the anchor, 1 for the retest touch, 2 for a
        /// confirming bar, and 3 for the breakout that creates an order; Direction is +1 or -1 as
        /// given by the candidate's Rank.
        /// </summary>
        private sealed class ManagedPosition
        {
            public string Name;
            public string Detail;
            public MpSetupKind Kind;
            public int Direction;
            public int Phase;
            public int Age;
            public int BarsInPhase;
            public int BreachCount;
            public double Anchor;
            public double Extreme;
            public double BestPrice;
            public double InitialPrice;
            public double InitialRisk;
            public double TrailPrice;
            public double FavorableLimit;
            public double AdverseLimit;
            public double LockPrice;
            public double LockedProfit;
            public DateTime OpenedAt;
            public DateTime LockedAt;
        }
    }
}
