/*
 * Turns a stream of minute bars into rolling indicator state for one series and builds a fresh
 * MarketSnapshot after each bar. AddBar alone advances state, updating ATR, EMA, session VWAP,
 * swing pivots with a direction vote and breakout flags before calling BuildSnapshot, which
 * derives ATR-scaled features and a composite score from that state. The other public methods only
 * read Bars and Vwap. Quaternary is used as the close, Secondary as the high, Tertiary as the low
 * and Quinary as volume.
 */
using System;
using System.Collections.Generic;
using VelneFenLib;

namespace Licensing {
    /// <summary>
    /// 單一標的分鐘狀態。
    /// </summary>
    internal class IndicatorEngine {
        public string Name;
        /// <summary>
        /// At most 600 bars, oldest first; once full, AddBar drops from the front, so indices shift
        /// and every lookback is measured from Bars.Count.
        /// </summary>
        public readonly List<TimeSample> Bars = new List<TimeSample>();
        public double Atr = double.NaN;
        public double Ema = double.NaN;
        private readonly List<double> emaHistory = new List<double>();
        public double Vwap = double.NaN;
        private readonly StrategySettings settings;
        private double sumPriceVolume;
        private double sumVolume;
        private double sumSquaredPriceVolume;
        /// <summary>
        /// Set true at the first reset and never cleared in this class, so bars before a later
        /// day's reset still add to the previous day's sums.
        /// </summary>
        public bool InSession;
        private DateTime sessionDate = DateTime.MinValue;
        private double lastPivotHigh = double.NaN;
        private double lastPivotLow = double.NaN;
        private double prevPivotHigh = double.NaN;
        private double prevPivotLow = double.NaN;
        public int Direction;
        public MarketSnapshot LatestSnapshot;
        /// <summary>
        /// Appended and trimmed together, so both lists always have the same length.
        /// </summary>
        private readonly List<bool> longBreakouts = new List<bool>();
        private readonly List<bool> shortBreakouts = new List<bool>();
        private readonly List<double> vwapHistory = new List<double>();
        public double StdDeviation;

        public IndicatorEngine(string name, StrategySettings settings) {
            Name = name;
            this.settings = settings;
        }

        public DateTime LastTime {
            get { return Bars.Count == 0 ? DateTime.MinValue : Bars[Bars.Count - 1].Timestamp; }
        }
        public double LastPH {
            get { return lastPivotHigh; }
        }
        public double LastPL {
            get { return lastPivotLow; }
        }

        /// <summary>吞入下一分鐘（於庫函式內推進所有狀態：VWAP/ATR/EMA/【7】支撐壓力/衍生/歷史）。</summary>
        public void AddBar(TimeSample sample) {
            // The first bar has no prior close, so its own Primary value is used as prevClose.
            double prevClose = Bars.Count > 0 ? Bars[Bars.Count - 1].Quaternary : sample.Primary;
            Bars.Add(sample);
            if (Bars.Count > 600) {
                Bars.RemoveRange(0, Bars.Count - 600);
            }

            int count = Bars.Count;

            // ---- ATR(period)：Wilder，前收取自序列 ----
            double trueRange = System.Math.Max(sample.Secondary - sample.Tertiary,
                System.Math.Max(System.Math.Abs(sample.Secondary - prevClose), System.Math.Abs(sample.Tertiary - prevClose)));
            // The first true range seeds ATR, then Wilder smoothing applies: with period 14, ATR
            // 1.0 and true range 2.4, (13 + 2.4) / 14 = 1.1.
            if (double.IsNaN(Atr)) {
                Atr = trueRange;
            }
            else {
                Atr = (Atr * (settings.AtrPeriod - 1) + trueRange) / settings.AtrPeriod;
            }

            // ---- EMA(emaPeriod) ----
            {
                // With period 20, alpha is about 0.0952, so from EMA 100 and close 102.1 the EMA
                // becomes about 100.2. The first close seeds it.
                double alpha = 2.0 / (settings.EmaPeriod + 1);
                if (double.IsNaN(Ema)) {
                    Ema = sample.Quaternary;
                }
                else {
                    Ema = Ema + alpha * (sample.Quaternary - Ema);
                }
            }

            emaHistory.Add(Ema);
            if (emaHistory.Count > 50) {
                emaHistory.RemoveAt(0);
            }

            // ---- VWAP（每交易日開盤時間後重置）----
            DateTime previousMinute = sample.Timestamp.AddMinutes(-1);
            DateTime sessionStart = sample.Timestamp.Date + settings.SessionStart;
            // Resets on the first bar of a day whose previous minute is at or after SessionStart:
            // with 09:30, a bar at 09:31 resets but one at 09:30 does not; sessionDate blocks a
            // second reset that day.
            if (previousMinute >= sessionStart && sessionDate != sample.Timestamp.Date) {
                sessionDate = sample.Timestamp.Date;
                sumPriceVolume = sumVolume = sumSquaredPriceVolume = 0.0;
                InSession = true;
            }

            if (InSession) {
                double typical = (sample.Secondary + sample.Tertiary + sample.Quaternary) / 3.0;
                // Negative volume is clamped to zero so it cannot shrink the sums.
                double volume = System.Math.Max(sample.Quinary, 0.0);
                sumPriceVolume += typical * volume;
                sumVolume += volume;
                sumSquaredPriceVolume += typical * typical * volume;
                // With zero volume VWAP falls back to the typical price. Variance is E[p²] −
                // VWAP², floored at zero because rounding can push it slightly negative.
                Vwap = sumVolume > 0 ? sumPriceVolume / sumVolume : typical;
                StdDeviation = sumVolume > 0 ? System.Math.Sqrt(System.Math.Max(0.0, sumSquaredPriceVolume / sumVolume - Vwap * Vwap)) : 0;
            }

            vwapHistory.Add(InSession ? Vwap : double.NaN);
            if (vwapHistory.Count > 20) {
                vwapHistory.RemoveAt(0);
            }

            // ---- 【7】支撐壓力擺動點（N 根對稱左右確認）----
            int span = settings.SwingWindow;
            // center lies span bars before the newest bar, so a pivot is confirmed span bars late
            // and needs 2·span+1 bars: with span 3 and 10 bars, center is 6 and bars 3 to 9 are
            // compared.
            int center = count - 1 - span;
            if (center >= span) {
                bool isPivotHigh = true, isPivotLow = true;
                for (int i = center - span; i <= center + span; i++) {
                    if (i == center) {
                        continue;
                    }

                    // Ties disqualify: an equal or higher neighbour cancels a pivot high, an equal
                    // or lower one a pivot low.
                    if (Bars[i].Secondary >= Bars[center].Secondary) {
                        isPivotHigh = false;
                    }

                    if (Bars[i].Tertiary <= Bars[center].Tertiary) {
                        isPivotLow = false;
                    }
                }

                if (isPivotHigh) {
                    prevPivotHigh = lastPivotHigh;
                    lastPivotHigh = Bars[center].Secondary;
                }

                if (isPivotLow) {
                    prevPivotLow = lastPivotLow;
                    lastPivotLow = Bars[center].Tertiary;
                }
            }

            int upVotes = 0, downVotes = 0;
            // A higher pivot high and higher pivot low give two up votes, two lower ones give two
            // down votes; mixed or equal pairs leave Direction at 0.
            if (!double.IsNaN(prevPivotHigh) && !double.IsNaN(prevPivotLow)) {
                if (lastPivotHigh > prevPivotHigh) {
                    upVotes++;
                }
                else if (lastPivotHigh < prevPivotHigh) {
                    downVotes++;
                }

                if (lastPivotLow > prevPivotLow) {
                    upVotes++;
                }
                else if (lastPivotLow < prevPivotLow) {
                    downVotes++;
                }
            }

            // A close beyond the latest pivot overrides the structure vote; the low check runs
            // second, so it wins if both hold.
            if (!double.IsNaN(lastPivotHigh) && sample.Quaternary > lastPivotHigh) {
                upVotes = 2;
                downVotes = 0;
            }

            if (!double.IsNaN(lastPivotLow) && sample.Quaternary < lastPivotLow) {
                downVotes = 2;
                upVotes = 0;
            }

            Direction = upVotes == 2 ? 1 : downVotes == 2 ? -1 : 0;

            // ---- 突破/跌破（前 N 根極值，不含當根）----
            bool brokeUp = false, brokeDown = false;
            // Tests against the BreakoutLookback bars before the current one: with 20 and 25 bars,
            // indices 4 to 23 are scanned. With too few bars both flags stay false.
            if (count > settings.BreakoutLookback) {
                double highest = double.MinValue, lowest = double.MaxValue;
                for (int i = count - 1 - settings.BreakoutLookback; i < count - 1; i++) {
                    highest = System.Math.Max(highest, Bars[i].Secondary);
                    lowest = System.Math.Min(lowest, Bars[i].Tertiary);
                }

                brokeUp = sample.Secondary > highest;
                brokeDown = sample.Tertiary < lowest;
            }

            longBreakouts.Add(brokeUp);
            shortBreakouts.Add(brokeDown);
            if (longBreakouts.Count > 20) {
                longBreakouts.RemoveAt(0);
                shortBreakouts.RemoveAt(0);
            }

            LatestSnapshot = BuildSnapshot();
        }

        private double CloseAgo(int barsAgo) {
            int index = Bars.Count - 1 - barsAgo;
            return index < 0 ? double.NaN : Bars[index].Quaternary;
        }

        /// <summary>
        /// Needs at least one bar, which AddBar guarantees. Price features are divided by ATR, or
        /// by 1 while ATR is not positive, so they read in ATR units.
        /// </summary>
        private MarketSnapshot BuildSnapshot() {
            var snapshot = new MarketSnapshot();
            int count = Bars.Count;
            TimeSample last = Bars[count - 1];
            snapshot.SeriesName = Name;
            snapshot.BarCount = count;
            snapshot.BarTime = last.Timestamp;
            snapshot.ClosePrice = last.Quaternary;
            snapshot.HasEnoughHistory = count >= settings.AtrWarmup && Atr > 0;
            snapshot.Atr = Atr;
            snapshot.IsTrendActive = InSession;
            snapshot.SmoothedMean = Vwap;
            snapshot.StdDev = StdDeviation;
            double scale = Atr > 0 ? Atr : 1;

            // 衍生：vwap 斜率／分段收盤動能
            if (vwapHistory.Count > 5 && !double.IsNaN(vwapHistory[vwapHistory.Count - 6]) && InSession) {
                snapshot.SlopeChange = (Vwap - vwapHistory[vwapHistory.Count - 6]) / scale;
            }

            snapshot.ChangeTenBars = count > 10 ? (last.Quaternary - CloseAgo(10)) / scale : 0;

            // 三態特徵
            if (InSession) {
                snapshot.DeviationFromMean = (last.Quaternary - Vwap) / scale;
                snapshot.DeviationPercent = Vwap != 0 ? (last.Quaternary - Vwap) / Vwap * 100.0 : 0;
                // Close 101, VWAP 100.5 and ATR 1.6 give 0.3125, at or above a 0.25 band, so
                // MeanState is 1. Out of session these fields stay 0.
                snapshot.MeanState = snapshot.DeviationFromMean >= settings.MeanBandRatio ? 1 : snapshot.DeviationFromMean <= -settings.MeanBandRatio ? -1 : 0;
            }

            if (emaHistory.Count > 5) {
                snapshot.MeanSlope = (emaHistory[emaHistory.Count - 1] - emaHistory[emaHistory.Count - 6]) / scale;
            }

            snapshot.ChangeOneBar = count > 1 ? (last.Quaternary - CloseAgo(1)) / scale : 0;
            snapshot.ChangeThreeBars = count > 3 ? (last.Quaternary - CloseAgo(3)) / scale : 0;
            snapshot.ChangeFiveBars = count > 5 ? (last.Quaternary - CloseAgo(5)) / scale : 0;
            // Closes 100, 101 and 103 at six, three and zero bars back give (103 − 101) − (101 −
            // 100) = 1 before scaling.
            snapshot.AccelerationValue = count > 6 ? (last.Quaternary - CloseAgo(3) - (CloseAgo(3) - CloseAgo(6))) / scale : 0; // 二次差分
            snapshot.MomentumValue = count > settings.MomentumPeriod ? (last.Quaternary - CloseAgo(settings.MomentumPeriod)) / scale : 0;

            // 量比＝量/前 N 根平均（該根不納入基準）
            double volumeSum = 0;
            int volumeBars = 0;
            // Early in the series fewer bars are averaged. Twenty prior bars totalling 4000
            // average 200, so volume 500 gives 2.5; NaN when no prior bar exists or their volume
            // sums to zero.
            for (int i = System.Math.Max(0, count - 1 - settings.VolumeLookback); i < count - 1; i++) {
                volumeSum += Bars[i].Quinary;
                volumeBars++;
            }

            snapshot.VolumeRatio = volumeBars > 0 && volumeSum > 0 ? last.Quinary / (volumeSum / volumeBars) : double.NaN;

            snapshot.MomentumSignal = snapshot.ChangeFiveBars >= settings.MomentumThreshold ? 1 : snapshot.ChangeFiveBars <= -settings.MomentumThreshold ? -1 : 0;
            snapshot.MomentumState = (McMom)(snapshot.MomentumSignal > 0 ? 1 : snapshot.MomentumSignal < 0 ? 2 : 0);
            if (snapshot.MomentumSignal != 0) {
                // Multiplying by the signal aligns signs, so acceleration along the momentum
                // counts as Acelerando and against it as Desacelerando; otherwise the default
                // state is kept.
                if (snapshot.AccelerationValue * snapshot.MomentumSignal >= settings.AccelerationThreshold) {
                    snapshot.AccelerationState = McAccel.Acelerando;
                }
                else if (snapshot.AccelerationValue * snapshot.MomentumSignal <= -settings.AccelerationThreshold) {
                    snapshot.AccelerationState = McAccel.Desacelerando;
                }
            }

            snapshot.PivotSignal = Direction;

            // 三態合計
            int slopeState = snapshot.MeanSlope >= settings.SlopeThreshold ? 1 : snapshot.MeanSlope <= -settings.SlopeThreshold ? -1 : 0;
            // Four terms of -1, 0 or 1 give a total in -4..4: 1 + 1 + 1 + 0 = 3 maps to 2, while a
            // total of 1 or -1 maps to 0.
            int total = snapshot.MeanState + slopeState + snapshot.MomentumSignal + snapshot.PivotSignal;
            snapshot.CompositeScore = total >= 3 ? 2 : total >= 2 ? 1 : total <= -3 ? -2 : total <= -2 ? -1 : 0;

            // 突破跌破
            snapshot.LongBreakout = longBreakouts.Count > 0 && longBreakouts[longBreakouts.Count - 1];
            snapshot.ShortBreakout = shortBreakouts.Count > 0 && shortBreakouts[shortBreakouts.Count - 1];
            // Covers the last FlagWindow + 1 flags including the current one, four by default; one
            // index serves both lists because their lengths match.
            for (int i = System.Math.Max(0, longBreakouts.Count - 1 - settings.FlagWindow); i < longBreakouts.Count; i++) {
                if (longBreakouts[i]) {
                    snapshot.RecentLongBreakout = true;
                }

                if (shortBreakouts[i]) {
                    snapshot.RecentShortBreakout = true;
                }
            }

            return snapshot;
        }

        // 純值查詢（無狀態推進：取指定位移的 lookback 極值）
        public double HighestHigh(int length, int offset) {
            double highest = double.MinValue;
            int count = Bars.Count;
            // Scans the length bars ending offset bars before the newest: offset 0 includes the
            // current bar, offset 1 excludes it. An empty range returns double.MinValue, and
            // LowestLow returns double.MaxValue.
            for (int i = System.Math.Max(0, count - offset - length); i < count - offset; i++) {
                highest = System.Math.Max(highest, Bars[i].Secondary);
            }

            return highest;
        }

        public double LowestLow(int length, int offset) {
            double lowest = double.MaxValue;
            int count = Bars.Count;
            for (int i = System.Math.Max(0, count - offset - length); i < count - offset; i++) {
                lowest = System.Math.Min(lowest, Bars[i].Tertiary);
            }

            return lowest;
        }

        public bool CloseBelowVwapWithin(int bars) {
            if (!InSession) {
                return false;
            }

            int count = Bars.Count;
            // Checks up to bars closes before the current one against the current VWAP, not the
            // VWAP at each bar's time.
            for (int i = System.Math.Max(0, count - 1 - bars); i < count - 1; i++) {
                if (Bars[i].Quaternary < Vwap) {
                    return true;
                }
            }

            return false;
        }

        public bool CloseAboveVwapWithin(int bars) {
            if (!InSession) {
                return false;
            }

            int count = Bars.Count;
            for (int i = System.Math.Max(0, count - 1 - bars); i < count - 1; i++) {
                if (Bars[i].Quaternary > Vwap) {
                    return true;
                }
            }

            return false;
        }
    }
}
