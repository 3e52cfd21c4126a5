/*
 * Follows trades opened from signals bar by bar and measures their outcome in R, which is price
 * gain divided by RiskPerUnit. AddSignal allows at most one open trade per instrument code.
 * ProcessTrades takes one bar at a time. On a trade's first bar it fills the trade at that bar's
 * open plus Size × TickSize ticks, then checks stop, target, session end and session change, in
 * that order. Closed trades move from OpenTrades to ClosedTrades and are also returned, and their
 * R fields feed TradeStats.FromTrades.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Analytics;
using Resources;

namespace Indicators
{
    /// <summary>Trade visible de la pasada de barras (con sus targets proyectados).</summary>
    public sealed class Trade
    {
        public TradeRecord Signal;
        public int Direction;
        public DateTime EntryTime;
        public DateTime EvaluatedAt;
        public DateTime ClosedAt;
        public double EntryPrice;
        public double TargetPrice;
        /// <summary>
        /// NaN means not yet filled; ProcessTrades fills the trade on the first bar it sees.
        /// </summary>
        public double FillPrice = double.NaN;
        public double ExitPrice = double.NaN;
        public double RiskPerUnit;
        public double MaxFavorableR;
        public double MaxAdverseR;
        /// <summary>
        /// Stays NaN for trades rejected at fill, so TradeStats leaves them out.
        /// </summary>
        public double ResultR = double.NaN;
        public bool IsClosed;
        public string Status = StringResources.B();
    }

    /// <summary>
    /// Sigue los trades abiertos barra a barra y devuelve los que se cierran
    /// (stop, target, fin de sesion o cambio de dia).
    /// </summary>
    public sealed class TradeTracker
    {
        public void AddSignal(TradeRecord signal)
        {
            if (signal == null)
            {
                return;
            }
            // A second signal for an instrument that already has an open trade is dropped, not
            // queued.
            if (OpenTrades.Exists(delegate(Trade open) { return open.Signal.Instrument.Code == signal.Instrument.Code; }))
            {
                return;
            }
            Trade trade = new Trade();
            trade.Signal = signal;
            trade.Direction = signal.Side;
            trade.EntryTime = signal.Timestamp;
            trade.EntryPrice = signal.EntryPrice;
            trade.TargetPrice = signal.TargetPrice;
            OpenTrades.Add(trade);
        }

        public List<Trade> ProcessTrades(DateTime time, double open, double high, double low, double close)
        {
            List<Trade> closed = new List<Trade>();
            int direction;
            double favorable, adverse;
            bool stopHit, targetHit;
            TimeSpan sessionEnd;
            // Iterates over a snapshot because trades are removed from OpenTrades inside the loop.
            foreach (Trade trade in OpenTrades.ToArray())
            {
                direction = trade.Direction;
                if (double.IsNaN(trade.FillPrice))
                {
                    // The fill is offset against the trade's direction. Long, open 100, Size 1,
                    // TickSize 0.25 gives a fill of 100.25; with EntryPrice 99, RiskPerUnit is
                    // 1.25.
                    trade.FillPrice = open + direction * Size * TickSize;
                    trade.EvaluatedAt = time;
                    trade.RiskPerUnit = (trade.FillPrice - trade.EntryPrice) * direction;
                    // A fill on the wrong side of EntryPrice gives zero or negative risk. The
                    // trade is dropped with a NaN result and never reaches ClosedTrades.
                    if (trade.RiskPerUnit <= 0)
                    {
                        trade.IsClosed = true;
                        trade.Status = StringResources.bZg();
                        trade.ResultR = double.NaN;
                        OpenTrades.Remove(trade);
                        continue;
                    }
                    if (trade.Signal.Instrument.Mode == StringResources.BbT() && trade.Signal.Instrument.Zone == StringResources.Ll())
                    {
                        // Replaces the signal's target with ZoneTimeout multiples of the measured
                        // risk from the fill: with a value of 2 and the figures above, the target
                        // is 102.75.
                        trade.TargetPrice = trade.FillPrice + direction * (trade.Signal.Instrument.ZoneTimeout) * trade.RiskPerUnit;
                    }
                }
                favorable = (direction > 0) ? (high - trade.FillPrice) : (trade.FillPrice - low);
                adverse = (direction > 0) ? (trade.FillPrice - low) : (high - trade.FillPrice);
                trade.MaxFavorableR = Math.Max(trade.MaxFavorableR, favorable / trade.RiskPerUnit);
                trade.MaxAdverseR = Math.Max(trade.MaxAdverseR, adverse / trade.RiskPerUnit);
                // EntryPrice acts as the stop level, the same level RiskPerUnit was measured from.
                stopHit = (direction > 0) ? low <= trade.EntryPrice : high >= trade.EntryPrice;
                targetHit = !double.IsNaN(trade.TargetPrice) && ((direction > 0) ? high >= trade.TargetPrice : low <= trade.TargetPrice);
                // An unparseable TimeWindow falls back to 16:00.
                if (!TimeSpan.TryParse(trade.Signal.Instrument.TimeWindow, (IFormatProvider)CultureInfo.InvariantCulture, out sessionEnd))
                {
                    sessionEnd = new TimeSpan(16, 0, 0);
                }
                // Stop is checked first, so a bar that touches both stop and target exits at the
                // stop; the status records that both were hit.
                if (stopHit)
                {
                    // Exits with slippage past the stop. Continuing the example: 99 - 0.25 =
                    // 98.75, so ResultR = (98.75 - 100.25) / 1.25 = -1.2.
                    trade.ExitPrice = trade.EntryPrice - direction * Size * TickSize;
                    trade.Status = (targetHit ? StringResources.bZH() : StringResources.Pw());
                }
                else if (targetHit)
                {
                    trade.ExitPrice = trade.TargetPrice;
                    trade.Status = StringResources.aES();
                }
                else if (time.TimeOfDay >= sessionEnd && PeriodicAnalyzer.SessionDate(time) == PeriodicAnalyzer.SessionDate(trade.EntryTime))
                {
                    trade.ExitPrice = close;
                    trade.Status = StringResources.BbU() + trade.Signal.Instrument.TimeWindow;
                }
                else if (PeriodicAnalyzer.SessionDate(time) != PeriodicAnalyzer.SessionDate(trade.EntryTime))
                {
                    trade.ExitPrice = open;
                    trade.Status = StringResources.bZh();
                }
                if (!double.IsNaN(trade.ExitPrice))
                {
                    trade.ClosedAt = time;
                    trade.ResultR = (trade.ExitPrice - trade.FillPrice) * direction / trade.RiskPerUnit;
                    trade.IsClosed = true;
                    OpenTrades.Remove(trade);
                    ClosedTrades.Add(trade);
                    closed.Add(trade);
                    // Keeps the history bounded: once it passes 5000 trades, the oldest 1000 are
                    // dropped.
                    if (ClosedTrades.Count > 5000)
                    {
                        ClosedTrades.RemoveRange(0, 1000);
                    }
                }
            }
            return closed;
        }

        public double TickSize = 0.25;
        public double Size = 1;
        public readonly List<Trade> OpenTrades = new List<Trade>();
        public readonly List<Trade> ClosedTrades = new List<Trade>();
    }
}
