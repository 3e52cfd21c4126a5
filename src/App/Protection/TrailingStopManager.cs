/*
 * Looks for a failed breakout of the overnight session range and returns a trade in the opposite
 * direction. Each call first feeds the bar to an aggregator. A bar at exactly ResetTime restarts
 * the session, bars from ResetTime to WindowStart widen SessionHigh and SessionLow, and between
 * WindowStart and WindowEnd a break beyond that range is followed. A break that keeps closing half
 * an ATR beyond the range is abandoned. An aggregated bar that closes back inside with a strong
 * body yields a stop beyond the impulse extreme and a target at the opposite side of the range.
 * Each side can be attempted once per session.
 */
using System;
using System.Globalization;
using Licensing;
using Resources;


namespace App.Protection
{
    public sealed class TrailingStopManager
    {
        public TimeSpan ResetTime = new TimeSpan(18, 0, 0);
        public TimeSpan WindowStart = new TimeSpan(3, 0, 0);
        public TimeSpan WindowEnd = new TimeSpan(11, 30, 0);
        /// <summary>
        /// Required reward-to-risk ratio. Smaller ratios are rejected even though the side has
        /// already been marked used.
        /// </summary>
        public double MinProfitRatio = 3.0;
        /// <summary>
        /// Share of the aggregated bar's high-low range that its body must cover toward the trade;
        /// 0.5 of a 2-point bar is 1 point.
        /// </summary>
        public double MinCloseRatio = 0.50;
        public int Direction = 0;
        public double SessionHigh = double.NaN;
        public double SessionLow = double.NaN;
        /// <summary>
        /// Farthest Secondary reached since an upside break, or lowest Tertiary since a downside
        /// one; the stop is placed beyond it.
        /// </summary>
        private double impulseExtreme = 0;
        public string StatusText = StringResources.B();
        public string DetailText = StringResources.B();
        private readonly BarAggregator2 aggregator = new BarAggregator2(5);
        private bool longUsed;
        private bool shortUsed;
        /// <summary>
        /// Aggregated closes beyond the range plus half an ATR since the break. It is reset only at
        /// a new break, so the two closes need not be consecutive.
        /// </summary>
        private int persistCount;
        private bool accumulating;
        // Devuelve +1 (LONG), -1 (SHORT), 0 (sin evento).
        public int Update(SlopeWindow bar, TimeSpan timeOfDay, double tick, out double stop, out double target, out string signalText)
        {
            stop = target = double.NaN;
            signalText = StringResources.B();
            SlopeWindow closed;
            // Aggregation runs before every early return, so reset and accumulation bars also
            // count toward the ATR history.
            bool barClosed = aggregator.TryAggregate(bar, out closed);

            // Only a bar whose time of day equals ResetTime exactly restarts the session, taking
            // that bar's Secondary and Tertiary as the starting high and low.
            if (timeOfDay == ResetTime) // apertura: reset
            {
                SessionHigh = bar.Secondary;
                SessionLow = bar.Tertiary;
                accumulating = true;
                longUsed = shortUsed = false;
                Direction = 0;
                StatusText = StringResources.rE();
                return 0;
            }

            if (accumulating && MarketMath.IsInWindow(timeOfDay, ResetTime, WindowStart))
            {
                SessionHigh = Math.Max(SessionHigh, bar.Secondary);
                SessionLow = Math.Min(SessionLow, bar.Tertiary);
                StatusText = StringResources.re() + MarketMath.FormatPrice(SessionLow) + StringResources.dr() + MarketMath.FormatPrice(SessionHigh) + StringResources.aN();
                return 0;
            }
            // Cleared the first time a bar falls outside the accumulation window, so the range
            // stays fixed until the next reset.
            accumulating = false;

            // Nothing trades before a first reset has set the range, or outside the trade window.
            // Status is cleared there except during accumulation.
            if (double.IsNaN(SessionHigh) || !MarketMath.IsInWindow(timeOfDay, WindowStart, WindowEnd))
            {
                if (!MarketMath.IsInWindow(timeOfDay, ResetTime, WindowStart)) StatusText = StringResources.B();
                return 0;
            }

            double atr = aggregator.AverageTrueRange(14);
            // Without enough aggregated history, ATR falls back to a quarter of the session range;
            // a 10-point range gives 2.5.
            if (double.IsNaN(atr)) atr = (SessionHigh - SessionLow) / 4.0;

            if (Direction == 0) // ARMED: buscar ruptura
            {
                // Upside is checked first and needs Secondary to clear SessionHigh by more than
                // one tick.
                if (!longUsed && bar.Secondary > SessionHigh + tick)
                {
                    Direction = 1;
                    impulseExtreme = bar.Secondary;
                    persistCount = 0;
                }
                else if (!shortUsed && bar.Tertiary < SessionLow - tick)
                {
                    Direction = -1;
                    impulseExtreme = bar.Tertiary;
                    persistCount = 0;
                }
                else
                {
                    StatusText = StringResources.rF() + MarketMath.FormatPrice(SessionLow) + StringResources.dr() + MarketMath.FormatPrice(SessionHigh) + StringResources.rf();
                    DetailText = StringResources.rG();
                    return 0;
                }
            }

            // Ruptura confirmada: seguir extremo del impulso
            impulseExtreme = Direction > 0 ? Math.Max(impulseExtreme, bar.Secondary) : Math.Min(impulseExtreme, bar.Tertiary);
            StatusText = StringResources.rg() + (Direction > 0 ? StringResources.pg() : StringResources.pH()) + StringResources.rH();
            DetailText = StringResources.rh();

            if (!barClosed) return 0; // persistencia exige barra de señal cerrada

            // Persistencia: 2 barras de cierre mas alla del extremo + 0.5 ATR
            bool beyondRange = Direction > 0 ? closed.Quaternary > SessionHigh + 0.5 * atr : closed.Quaternary < SessionLow - 0.5 * atr;
            // Two such closes, for example above 102 with SessionHigh 100 and ATR 4, count as a
            // real breakout. The side is spent and the manager rearms without a trade.
            if (beyondRange)
            {
                if (++persistCount >= 2)
                {
                    if (Direction > 0) longUsed = true; else shortUsed = true;
                    Direction = 0;
                    StatusText = StringResources.rI();
                }
                return 0;
            }

            // Vuelve dentro del rango con cuerpo minimo
            int sign = -Direction; // impulso LONG (Direction>0) -> operacion SHORT (sign=-1)
            // Fade entry: the aggregated close must be back inside the range, and its body must
            // move toward the trade by at least MinCloseRatio of the bar's range.
            bool velocity = (Direction > 0 ? closed.Quaternary < SessionHigh : closed.Quaternary > SessionLow)
                && (closed.Quaternary - closed.Primary) * sign >= MinCloseRatio * (closed.Secondary - closed.Tertiary);
            if (!velocity) return 0;

            double precio = closed.Quaternary;
            stop = impulseExtreme - sign * Math.Max(2 * tick, 0.10 * atr); // impulseExtreme = extremo del impulso
            target = sign > 0 ? SessionHigh : SessionLow;
            // Take a range of 90 to 100, an upside impulse to 102, ATR 4, tick 0.25 and close 99.
            // That gives stop 102.5, target 90 and grid 9 / 3.5 = 2.57, which fails a ratio of 3.
            // The tick floor keeps the divisor above zero.
            double grid = Math.Abs(target - precio) / Math.Max(tick, Math.Abs(precio - stop));
            // The side is spent before the ratio test, so a rejected setup still blocks that side
            // for the session.
            if (Direction > 0) longUsed = true; else shortUsed = true;
            Direction = 0;

            if (grid < MinProfitRatio)
            {
                StatusText = StringResources.ri() + grid.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.rJ() + MinProfitRatio.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.rj();
                // Outputs go back to NaN so a rejected setup returns no prices.
                stop = target = double.NaN;
                return 0;
            }

            signalText = StringResources.rK() + (sign < 0 ? StringResources.Hl() : StringResources.HL()) + StringResources.rk() + MarketMath.FormatPrice(target) + StringResources.rL() + grid.ToString(StringResources.BX(), CultureInfo.InvariantCulture);
            StatusText = sign > 0 ? StringResources.rM() : StringResources.rl();
            return sign;
        }
    }
}
