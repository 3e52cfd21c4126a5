/*
 * Enforces a daily loss limit and moves protective stops for an open position. Each
 * RiskState.Apply call resets on a new day key, then adds newly closed positions from the manager
 * into Realized, using processedCount as a cursor. It adds the floating P&L of the open lots and
 * pushes the remaining allowance into the manager's capital, risk ceiling and block reason.
 * TakeProfitPlanner remembers the best price since the position's Strategy last changed and turns
 * the ticks gained into a fixed or ladder stop target, which ApplyTarget sends through ModifyStop.
 * MoveToBreakEven places a stop one tick past the average entry.
 */
using System;
using VelneFenLib.MCEPro;

namespace Overlays
{
    /// <summary>
    /// Daily loss clamp state.
    /// </summary>
    public sealed class RiskState
    {
        public const string LimitTitle = "PÉRDIDA DIARIA MÁXIMA";
        public const string LimitWarning = "⚠ PÉRDIDA DIARIA MÁXIMA SUPERADA · solo aviso: las entradas manuales NO se bloquean";

        /// <summary>
        /// When set, Apply still updates LimitReached but does not hand the limit to the manager.
        /// Capital goes back to MaxPositionLoss, the ceiling becomes NaN, this class's own block
        /// reason is cleared, and Apply returns false.
        /// </summary>
        public bool Blocking;
        public double Realized;
        public double Unrealized;
        public bool LimitReached;
        /// <summary>
        /// Highest Realized value seen since the day key changed. Drawdown is measured from here,
        /// not from zero.
        /// </summary>
        public double PeakPnl;
        /// <summary>
        /// Number of manager.ClosedPositions entries already added to Realized. Apply only adds
        /// entries from this index on.
        /// </summary>
        private int processedCount;

        public double DayPnl
        {
            get { return Realized + Unrealized; }
        }

        public void Update(string symbol, double realized, bool limitReached, int processed)
        {
            Update(symbol, realized, limitReached, processed, double.NaN);
        }

        public void Update(string symbol, double realized, bool limitReached, int processed, double peak)
        {
            if (string.IsNullOrEmpty(symbol) || double.IsNaN(realized))
            {
                return;
            }

            Symbol = symbol;
            Realized = realized;
            LimitReached = limitReached;
            processedCount = processed;
            // The peak never drops below zero or below realized. For example, realized 300 with
            // peak 250 gives 300, and realized -200 with no peak (NaN) gives 0.
            PeakPnl = Math.Max(0.0, Math.Max(realized, double.IsNaN(peak) ? 0.0 : peak));
        }

        public static double ClampRemaining(double limit, double peak, double current)
        {
            // Remaining is the limit minus the drawdown from the peak, with a negative peak
            // counted as 0, then clamped to [0, limit]. For example, limit 1000, peak 400 and
            // current 100 give 700. Peak 0 with current 200 would give 1200, which is clamped to
            // 1000.
            var remaining = limit - (Math.Max(0.0, peak) - current);
            return Math.Max(0.0, Math.Min(limit, remaining));
        }

        public double RemainingRealized
        {
            get
            {
                return ClampRemaining(MaxDailyLoss, Math.Max(PeakPnl, Realized), Realized);
            }
        }

        /// <summary>
        /// Per-bar update. Returns true when the limit is breached and the open position should be closed.
        /// </summary>
        public bool Apply(AccountBridge.PositionManager manager, string day, double price)
        {
            // Symbol holds the current day key. A new key starts a fresh day and moves the cursor
            // to the end of the list, so positions closed before it are never counted.
            if (day != Symbol)
            {
                Symbol = day ?? Resources.StringResources.B();
                Realized = 0.0;
                PeakPnl = 0.0;
                LimitReached = false;
                processedCount = manager.ClosedPositions.Count;
            }

            while (processedCount < manager.ClosedPositions.Count)
            {
                Realized += manager.ClosedPositions[processedCount].Value;
                // The peak is raised after each closed position, so it tracks the highest running
                // total within the day, not just the final value.
                if (Realized > PeakPnl) PeakPnl = Realized;
                processedCount++;
            }

            var position = manager.Position;
            double openValue = 0.0;
            double floating = 0.0;
            if (position != null)
            {
                openValue = position.Value;
                if (!double.IsNaN(price))
                {
                    foreach (var lot in position.Lots)
                    {
                        floating += lot.PnLAt(price, position.Sign);
                    }
                }
            }
            Unrealized = floating + openValue;

            var total = Realized + openValue;
            var peak = Math.Max(PeakPnl, total);
            var remaining = ClampRemaining(MaxDailyLoss, peak, total);
            // The 1e-09 tolerance makes an exact hit count as a breach. Floating P&L enters only
            // the first test. For example, limit 1000, PeakPnl 400, Realized -500 and floating
            // -150 give a remaining of 100, but -650 <= -600, so the limit is breached.
            var breached = total + floating <= peak - MaxDailyLoss + 1e-09 || remaining <= 1e-09;
            if (breached)
            {
                // Apply clears LimitReached only on a new day key, so once set it stays for the
                // rest of the day unless Update changes it.
                LimitReached = true;
            }

            if (Blocking)
            {
                manager.Exposure.Capital = MaxPositionLoss;
                manager.RiskCeiling = double.NaN;
                if (manager.BlockReason == Resources.StringResources.baA())
                {
                    manager.BlockReason = null;
                }
                return false;
            }

            manager.Exposure.Capital = Math.Min(MaxPositionLoss, remaining);
            manager.RiskCeiling = remaining;
            if (LimitReached)
            {
                // A block reason set by other code is never overwritten. Only this class's own
                // reason is ever cleared.
                if (manager.BlockReason == null) manager.BlockReason = Resources.StringResources.baA();
            }
            else if (manager.BlockReason == Resources.StringResources.baA())
            {
                manager.BlockReason = null;
            }

            // Closing is requested only when manual entry is allowed and an open quantity exists,
            // so a position already in Closing status is not asked again.
            return breached && AllowManualEntry
                   && position != null
                   && position.TotalQty > 0
                   && position.Status != VelneFenLib.MCEPro.MpPositionStatus.Closing;
        }

        public double MaxDailyLoss = 1000.0;
        public double MaxPositionLoss = 500.0;
        public bool AllowManualEntry = true;
        public string Symbol = Resources.StringResources.B();
    }

    /// <summary>
    /// Tracks the best price of the open position and derives protective target prices.
    /// </summary>
    public sealed class TakeProfitPlanner
    {
        public bool UseFixedTarget;
        public bool UseLadderTarget;

        public double Best
        {
            get { return bestPrice; }
        }

        /// <summary>
        /// Returns the new target price, or NaN when nothing should move.
        /// </summary>
        public double ComputeTarget(Trading.Position2 position, double price)
        {
            if (position == null
                || position.Status != VelneFenLib.MCEPro.MpPositionStatus.Open
                || position.TotalQty <= 0
                || double.IsNaN(price)
                || double.IsNaN(position.LastPrice))
            {
                return double.NaN;
            }

            // Reset when the position changes.
            if (position.Strategy != trackedStrategy)
            {
                // A different Strategy marks a new position, so the best price from the previous
                // one is dropped.
                trackedStrategy = position.Strategy;
                bestPrice = double.NaN;
            }

            // Track the price extreme in the profit direction.
            if (double.IsNaN(bestPrice)
                || (price - bestPrice) * position.Sign > 0.0)
            {
                // Multiplying by Sign makes higher prices better for longs and lower prices better
                // for shorts.
                bestPrice = price;
            }

            var tick = position.TickSize > 0.0 ? position.TickSize : 0.25;
            var average = position.SyntheticAvg;
            if (double.IsNaN(average))
            {
                return double.NaN;
            }

            // Profit at the best price, in ticks. For example, a long with average 100, best 113
            // and tick 0.25 gives 52.
            var gainedTicks = (bestPrice - average) * position.Sign / tick;
            double candidate = double.NaN;

            if (UseFixedTarget
                && FixedTargetTicks > 0
                && gainedTicks >= FixedTargetTicks - 1e-9)
            {
                // With the defaults, 50 ticks of gain put the stop FixedTargetSteps, that is one
                // tick, past the average.
                candidate = average + position.Sign * FixedTargetSteps * tick;
            }
            if (UseLadderTarget
                && LadderStepTicks > 0
                && LadderSizeTicks > 0
                && gainedTicks >= LadderStepTicks - 1e-9)
            {
                // Each LadderSizeTicks beyond LadderStepTicks adds one rung. For example, 160
                // ticks gained gives floor(60/50) = 1 rung, so the stop sits 50 ticks past the
                // average. Exactly 100 ticks gives 0 rungs, which is the average itself.
                int steps = (int)Math.Floor((gainedTicks - LadderStepTicks) / LadderSizeTicks + 1e-09);
                var candidateLadder = average + position.Sign * steps * LadderSizeTicks * tick;
                if (double.IsNaN(candidate) || (candidateLadder - candidate) * position.Sign > 0.0)
                {
                    candidate = candidateLadder;
                }
            }
            if (double.IsNaN(candidate))
            {
                return double.NaN;
            }

            // Snap to the tick grid and validate it moves the stop advantageously.
            candidate = Math.Round(candidate / tick) * tick;
            if ((candidate - position.LastPrice) * position.Sign <= tick * 0.5)
            {
                return double.NaN;  // candidate would not strictly improve current plan
            }
            if ((price - candidate) * position.Sign <= 0.0)
            {
                return double.NaN;  // candidate already breached by current bar
            }
            return candidate;
        }

        /// <summary>
        /// Moves the stop one tick beyond the average entry price.
        /// </summary>
        public static string MoveToBreakEven(AccountBridge.PositionManager manager, double price)
        {
            var position = manager.Position;
            if (position == null || !position.IsOpen || position.TotalQty <= 0)
            {
                return Resources.StringResources.BUj();
            }
            var tick = position.TickSize > 0.0 ? position.TickSize : 0.25;
            var average = position.SyntheticAvg;
            if (double.IsNaN(average))
            {
                return Resources.StringResources.BUA();
            }
            // The stop goes one tick past the average in the profit direction, rounded to the
            // grid. If rounding leaves it at or behind the average, it is pushed one more tick.
            double stop = Trading.PriceMath.RoundToTick(average + position.Sign * tick, tick, position.Sign);
            if ((stop - average) * position.Sign <= 0.0)
            {
                stop += position.Sign * tick;
            }
            // A message is returned instead of a move when the new stop is not more than half a
            // tick beyond LastPrice, or when the price has already reached it.
            if (!double.IsNaN(position.LastPrice) && (stop - position.LastPrice) * position.Sign <= tick * 0.5)
            {
                return Resources.StringResources.baa() + Trading.NumberFormat.FormatToTick(position.LastPrice, tick) + Resources.StringResources.baB();
            }
            if (!double.IsNaN(price) && (price - stop) * position.Sign <= 0.0)
            {
                return Resources.StringResources.bab() + Trading.NumberFormat.FormatToTick(stop, tick);
            }
            return manager.ModifyStop(stop, Resources.StringResources.baC());
        }

        public string ApplyTarget(AccountBridge.PositionManager manager, double price)
        {
            var position = manager.Position;
            var target = ComputeTarget(position, price);
            if (double.IsNaN(target))
            {
                return null;
            }
            var average = position.SyntheticAvg;
            // The first label is used only when the target equals the fixed-target price computed
            // with the position's own TickSize. Otherwise the second label is used.
            var label = UseFixedTarget && Math.Abs(target - (average + position.Sign * FixedTargetSteps * position.TickSize)) < 1e-9
                ? Resources.StringResources.Bmn()
                : Resources.StringResources.Bmo();
            var result = manager.ModifyStop(target, label);
            LastMessage = label + Resources.StringResources.Ee() + Trading.NumberFormat.FormatToTick(target, position.TickSize) + (result == null ? Resources.StringResources.B() : Resources.StringResources.aM() + result + Resources.StringResources.aN());
            return result;
        }

        /// <summary>
        /// All four settings are in ticks. The fixed target triggers at 50 ticks gained, and the
        /// ladder starts at 100 and adds a rung every 50.
        /// </summary>
        public int FixedTargetTicks = 50;
        public int FixedTargetSteps = 1;
        public int LadderStepTicks = 100;
        public int LadderSizeTicks = 50;

        private string trackedStrategy = Resources.StringResources.B();
        private double bestPrice = double.NaN;

        public string LastMessage = Resources.StringResources.B();
    }
}
