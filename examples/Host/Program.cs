using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace Host
{
    /// <summary>
    /// Does the platform's part, and no more: creates the add-on and hands it a Control Center
    /// window, then takes the indicators and the strategy through their states on the bars of
    /// bars.csv, and prints what they printed (the stand-in's output goes to the console) and drew.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] Scripts =
        {
            "NinjaTrader.NinjaScript.Indicators.VelneFenMCEPro",
            "NinjaTrader.NinjaScript.Indicators.VelneFenNQ",
            "NinjaTrader.NinjaScript.Indicators.VelneFenFuerza",
            "NinjaTrader.NinjaScript.Strategies.VelneFenAuto"
        };

        [STAThread]
        private static int Main(string[] args)
        {
            string data = Path.Combine(Path.GetTempPath(), "VelneFenHost");
            Directory.CreateDirectory(data);
            NinjaTrader.Core.Globals.UserDataDir = data + Path.DirectorySeparatorChar;
            Bars bars = LoadBars(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bars.csv"));

            var addOn = new NinjaTrader.NinjaScript.AddOns.VelneFen();
            addOn.SetState(State.SetDefaults);
            addOn.SetState(State.Configure);
            var controlCenter = new ControlCenter();
            // The platform raises these itself; they are protected, so the example calls them by name.
            Raise(addOn, "OnWindowCreated", controlCenter);

            Assembly suite = typeof(NinjaTrader.NinjaScript.AddOns.VelneFen).Assembly;
            foreach (string name in Scripts)
            {
                Type type = suite.GetType(name);
                if (type == null) { Console.WriteLine(name + ": not in this build"); continue; }
                Run((NinjaScriptBase)Activator.CreateInstance(type), bars);
            }

            Raise(addOn, "OnWindowDestroyed", controlCenter);
            addOn.SetState(State.Terminated);
            return 0;
        }

        private static void Run(NinjaScriptBase script, Bars bars)
        {
            Console.WriteLine("== " + script.GetType().Name);
            script.SetState(State.SetDefaults);
            script.SetState(State.Configure);
            script.SetBars(0, bars);
            script.SetState(State.DataLoaded);
            script.SetState(State.Historical);
            for (int i = 0; i < bars.Count; i++) script.ProcessBar(0);
            script.SetState(State.Realtime);
            foreach (IDrawingTool drawn in script.DrawObjects) Console.WriteLine("drew " + drawn.GetType().Name + " " + drawn.Tag);
            script.SetState(State.Terminated);
        }

        private static void Raise(object target, string method, object window)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new[] { window });
        }

        private static Bars LoadBars(string path)
        {
            var bars = new Bars(Instrument.GetInstrument("MNQ 03-26", true), new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 });
            bool first = true;
            foreach (string line in File.ReadAllLines(path))
            {
                if (first) { first = false; continue; }
                string[] f = line.Split(',');
                if (f.Length < 6) continue;
                bars.Add(DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture),
                    double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture),
                    double.Parse(f[5], CultureInfo.InvariantCulture), bars.Count == 0);
            }
            return bars;
        }
    }
}
