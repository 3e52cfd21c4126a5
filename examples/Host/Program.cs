using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Strategies;

namespace Host
{
    /// <summary>
    /// Does the platform's part, and no more: creates the add-on and hands it a Control Center
    /// window, then takes the three indicators and the strategy through their states on the bars
    /// of bars.csv (most of them historical, the last few as real-time bars), and prints what
    /// they printed (the stand-in's output goes to the console) and drew.
    /// Runs where WPF is (Windows, .NET Framework 4.8).
    /// </summary>
    internal static class Program
    {
        private const int RealtimeBars = 5;

        [STAThread]
        private static int Main()
        {
            string data = Path.Combine(Path.GetTempPath(), "VelneFenHost");
            Directory.CreateDirectory(data);
            NinjaTrader.Core.Globals.UserDataDir = data + Path.DirectorySeparatorChar;

            // The platform knows its instruments and accounts.
            var instrument = new Instrument { FullName = "MNQ 03-26", MasterInstrument = new MasterInstrument { Name = "MNQ", TickSize = 0.25, PointValue = 2 } };
            Instrument.Register(instrument);
            lock (MasterInstrument.Sync) MasterInstrument.All.Add(instrument.MasterInstrument);
            var account = new Account("Sim101");
            Account.All.Add(account);
            List<string[]> rows = ReadRows(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bars.csv"));

            var addOn = new NinjaTrader.NinjaScript.AddOns.VelneFen();
            addOn.SetState(State.SetDefaults);
            addOn.SetState(State.Configure);
            var controlCenter = new ControlCenter();
            addOn.WindowCreated(controlCenter);

            Run(new VelneFenMCEPro(), instrument, rows);
            Run(new VelneFenNQ(), instrument, rows);
            Run(new VelneFenFuerza(), instrument, rows);
            Run(new VelneFenAuto(), instrument, rows, account);

            controlCenter.Close();
            addOn.WindowDestroyed(controlCenter);
            addOn.SetState(State.Terminated);
            return 0;
        }

        private static void Run(NinjaScriptBase script, Instrument instrument, List<string[]> rows, Account account = null)
        {
            Console.WriteLine("== " + script.GetType().Name);
            try
            {
                script.SetState(State.SetDefaults);
                var primary = new Bars(instrument, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 });
                primary.AddSession(new DateTime(2026, 3, 1, 18, 0, 0), new DateTime(2026, 3, 2, 17, 0, 0));
                script.SetBars(0, primary);
                if (script is Strategy) ((Strategy)script).Account = account;
                script.SetState(State.Configure);

                // The CSV holds 1-minute bars of the chart's instrument: the platform loads them into
                // every series of that instrument (the primary one and the 1-minute ones the script
                // added); series of other instruments get no data here.
                var fed = new List<int>();
                for (int i = 0; i < script.BarsArray.Length; i++)
                    if (script.BarsArray[i].Instrument == instrument) fed.Add(i);
                int historical = rows.Count - RealtimeBars;
                for (int r = 0; r < historical; r++)
                    foreach (int i in fed) AddBar(script.BarsArray[i], rows[r], r == 0);
                script.SetState(State.DataLoaded);

                script.SetState(State.Historical);
                for (int r = 0; r < historical; r++)
                    foreach (int i in fed) script.ProcessBar(i);
                script.SetState(State.Transition);
                script.SetState(State.Realtime);
                for (int r = historical; r < rows.Count; r++)
                    foreach (int i in fed) { AddBar(script.BarsArray[i], rows[r], false); script.ProcessBar(i); }

                foreach (IDrawingTool drawn in script.DrawObjects)
                    Console.WriteLine("drew " + drawn.GetType().Name + " " + drawn.Tag);
            }
            catch (Exception e)
            {
                // The platform logs a script's error and terminates it.
                Console.WriteLine("error: " + e);
            }
            try { script.SetState(State.Terminated); }
            catch (Exception e) { Console.WriteLine("error: " + e); }
        }

        private static void AddBar(Bars bars, string[] f, bool firstOfSession)
        {
            bars.Add(DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture),
                double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture),
                double.Parse(f[5], CultureInfo.InvariantCulture), firstOfSession);
        }

        private static List<string[]> ReadRows(string path)
        {
            var rows = new List<string[]>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(',');
                if (f.Length >= 6 && f[0] != "time") rows.Add(f);
            }
            return rows;
        }
    }
}
