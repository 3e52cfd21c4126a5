/*
 * Helpers for a strategy's partial class. They restore a saved panel offset, format the current
 * time, read the main instrument's point value and turn setup kinds into short labels. When the
 * platform reports a position as flat on the series the Auto trades, the handler closes and drops
 * that series' tracked live entries, then closes any trades the Auto still has open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using App.Trading.Zones;
using Trading3;
using Resources;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        private void LoadPanelPos()
        {
            try
            {
                // The file holds two numbers separated by ';', parsed with the invariant culture.
                // A missing part or a bad number throws, and the catch then sets both offsets to
                // zero, even if the first one had already parsed.
                if (File.Exists(PanelPosFile())) { string[] pz = File.ReadAllText(PanelPosFile()).Split(';'); panOffX = float.Parse(pz[0], CultureInfo.InvariantCulture); panOffY = float.Parse(pz[1], CultureInfo.InvariantCulture); }
            }
            catch { panOffX = panOffY = 0f; }
        }
        /// <summary>
        /// With no last bar, the machine clock is used and the suffix is left off.
        /// </summary>
        private string Now()
        {
            // Texto de hora de la ultima barra
            return last == null ? DateTime.Now.ToString(StringResources.IF(), CultureInfo.InvariantCulture)
                                : last.CurrentTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.ku();
        }
        /// <summary>
        /// Falls back to the strategy's own Instrument while mainInst is null.
        /// </summary>
        private Instrument MainInst { get { return mainInst ?? Instrument; } }

        private double PointValue()
        {
            // Any exception here, such as a missing master instrument, returns 20.0 instead.
            try { return MainInst.MasterInstrument.PointValue; }
            catch { return 20.0; }
        }

        protected override void OnPositionUpdate(Position position, double averagePrice, int quantity, MarketPosition marketPosition)
        {
            // Cierre autonomo: si la plataforma deja la posicion a cero y el Auto llevaba una operacion de
            // este activo, se registra el cierre.
            if (marketPosition != MarketPosition.Flat || auto == null) return;
            // Maps the position to a series index: 1 when its FullName matches the main
            // instrument, mnqPositionIndex when BipOf matches it and it is positive, otherwise -1.
            int posBip = position == null || position.Instrument == null || MainInst == null ? -1 :
                         position.Instrument.FullName == MainInst.FullName ? 1 : BipOf(position.Instrument) == mnqPositionIndex && mnqPositionIndex > 0 ? mnqPositionIndex : -1;
            // Only a flat position on the series the Auto trades is handled.
            if (posBip < 0 || posBip != AutoBip()) return;
            Live lv;
            // Iterates over a copy of the keys so that CloseLive can change the dictionary. Only
            // group leaders (Group null or equal to their own key) are closed.
            foreach (string k in new List<string>(live.Keys))
                if (live.TryGetValue(k, out lv) && (lv.Group ?? k) == k && lv.Bip == posBip)
                {
                    // An empty exit label gets a default before closing.
                    if (lv.Exit.Length == 0) lv.Exit = StringResources.arX();
                    CloseLive(k, lv, Times[1][0]);
                }
            // Removes every entry on this series, including group members that were not closed
            // above.
            foreach (string k in new List<string>(live.Keys))
                if (live[k].Bip == posBip) live.Remove(k);
            // Si quedan operaciones abiertas, se cierran todas.
            if (auto.OpenTrades.Count > 0) auto.CloseAllTrades(ToEt(Times[1][0]), 0.0, false);
        }

        // Nombre corto de cada setup
        private static string ShortName(MpSetupKind k)
        {
            switch (k)
            {
                case MpSetupKind.Apertura: return StringResources.arx();
                case MpSetupKind.Apertura5: return StringResources.arY();
                case MpSetupKind.P9: case MpSetupKind.P10: case MpSetupKind.P11: case MpSetupKind.P12:
                case MpSetupKind.P13: case MpSetupKind.P14: case MpSetupKind.P15:
                    { string __s = StringResources.QB(); return __s + ((int)k - 10 + 1).ToString(CultureInfo.InvariantCulture); }
                case MpSetupKind.RupturaEstructural: return StringResources.ary();
                case MpSetupKind.RupturaTren: return StringResources.NW();
                case MpSetupKind.ReaccionVwap: return StringResources.arZ();
                case MpSetupKind.ReaccionPoc: return StringResources.arz();
                case MpSetupKind.ReaccionZona: return StringResources.Ml();
                case MpSetupKind.Reversion: return StringResources.lN();
                case MpSetupKind.S11: return StringResources.aIw();
                case MpSetupKind.S12: return StringResources.aSA();
                case MpSetupKind.S11V2: return StringResources.aSa();
                case MpSetupKind.S12V2: return StringResources.aSB();
                case MpSetupKind.Motor: return StringResources.NZ();
                case MpSetupKind.OsE1: return StringResources.aSb();
                case MpSetupKind.OsE2: return StringResources.aSC();
                case MpSetupKind.OsE3A: return StringResources.aSc();
                // The suffix is (int)k - 1, so a value of 5 gives "4".
                default: return StringResources.Qa() + ((int)k - 2 + 1).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
