/*
 * Holds one SignalGenerator per setup profile and a shared PeriodicAnalyzer. GetMatchingSignals
 * feeds each bar to the analyzer, which returns a list of period values. Only the generators whose
 * IntervalMinutes is in that list are asked for signals, and they read the same analyzer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Analytics;

namespace Indicators
{
    public sealed class TradeBook
    {
        /// <summary>
        /// Reads and writes the shared Calendar's Smoothing value.
        /// </summary>
        public double Tick
        {
            get { return Calendar.Smoothing; }
            set { Calendar.Smoothing = value; }
        }

        public void SetItems(IEnumerable<SetupProfile> profiles)
        {
            Positions.Clear();
            foreach (SetupProfile profile in profiles)
            {
                Positions.Add(new SignalGenerator(profile));
            }
        }

        public SignalGenerator Upsert(SetupProfile profile)
        {
            // Matches by Code and replaces the generator at the same position, so list order is
            // kept. The old generator instance is discarded.
            int index = Positions.FindIndex(delegate(SignalGenerator generator) { return generator.Config.Code == profile.Code; });
            SignalGenerator created = new SignalGenerator(profile);
            if (index >= 0)
            {
                Positions[index] = created;
            }
            else
            {
                Positions.Add(created);
            }
            return created;
        }

        public void RemoveByName(string name)
        {
            Positions.RemoveAll(delegate(SignalGenerator generator) { return generator.Config.Code == name; });
        }

        public List<TradeRecord> GetMatchingSignals(DateTime time, double open, double high, double low, double close, double volume)
        {
            List<TradeRecord> signals = new List<TradeRecord>();
            PeriodicAnalyzer calendar = Calendar;
            Bar bar = new Bar();
            bar.Time = time;
            bar.Open = open;
            bar.High = high;
            bar.Low = low;
            bar.Close = close;
            bar.Volume = volume;
            // The bar is always added, even when no generator will fire, so the analyzer never
            // misses a bar.
            List<int> periods = calendar.AddBar(bar);
            foreach (SignalGenerator generator in Positions)
            {
                if (periods.Contains(generator.Config.IntervalMinutes))
                {
                    signals.AddRange(generator.GenerateSignals(Calendar));
                }
            }
            return signals;
        }

        public readonly PeriodicAnalyzer Calendar = new PeriodicAnalyzer();
        public readonly List<SignalGenerator> Positions = new List<SignalGenerator>();
    }
}
