/*
 * Loads user-defined trading setups from catalog folders through SetupStore and holds them in a
 * TradeBook. On each bar it matches them against price data, records every resulting signal as a
 * hypothetical one-contract trade in a TradeTracker, and queues the eligible ones on the
 * AutoTrader as pending signals. UsrSetup must run first: it builds the engine and ledger and
 * chains two AutoTrader callbacks so that orders and exits tagged "USR:" take per-setup management
 * rules. UsrBar then resyncs the catalog, buffers the bar and emits signals, and UsrAfter reports
 * how each queued signal was turned into an order or rejected. The remaining methods write
 * decision CSV lines, per-setup JSON results and status rows, and set up and tear down the chart's
 * session-colour layer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using Analytics;
using App.Protection;
using App.Trading.Zones;
using Indicators;
using Licensing2;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading2;
using Trading3;
using TradeRecord = Indicators.TradeRecord;
using TradeSetup = Trading3.TradeSetup;
using TradeTracker = Indicators.TradeTracker;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        // ---------------- parámetros ----------------

        // ---------- setups del catálogo ----------
        private const int UsBufMax = 84000;
        /// <summary>
        /// AutoTrader that receives the setups' signals. UsrSetup assigns its OrderSubmitted and
        /// ExitGuard hooks, so it must exist before UsrSetup runs, or the failure is reported
        /// through UsFail and the hooks stay unset.
        /// </summary>
        private AutoTrader auto;
        /// <summary>
        /// Stays null when UsrSetups is off or UsrSetup fails before assigning it. The other setup
        /// methods check it against null and do nothing in that case.
        /// </summary>
        private TradeBook UsSessionEngine;
        /// <summary>
        /// Ledger of hypothetical trades built from every matched signal, whether or not the signal
        /// was sent as an order, always at a size of one contract. UsResults and BuildStatusRows
        /// read its closed trades.
        /// </summary>
        private TradeTracker usTheo;
        /// <summary>
        /// Set whenever the catalog or the ledger changes. UsResults clears it, and UsrBar rewrites
        /// results while it is set, at most every five seconds.
        /// </summary>
        private bool usDirty;
        // skin visual del gráfico donde corre la estrategia: niveles de sesión
        private SessionAnalyzer skinSes;
        /// <summary>
        /// Copied to a local and nulled in SkinStop before disposal, so a second stop finds null
        /// and disposes nothing.
        /// </summary>
        private SignalOverlayRenderer skinPainter;
        /// <summary>
        /// Chart window resolved on the UI thread in SkinStart; SkinStop uses it to remove the
        /// buttons added there.
        /// </summary>
        private NinjaTrader.Gui.Chart.Chart skinWin;

        /// <summary>
        /// Returns at once when UsrSetups is off, leaving UsSessionEngine null. The order matters:
        /// the store root must be set before defaults and scans, and the engine and ledger must
        /// exist before the first sync upserts into them.
        /// </summary>
        private void UsrSetup(double tick)
        {
            if (!UsrSetups)
                return;
            try
            {
                // SetupStore keeps the root as static state that EnsureDefaults and every later
                // Scan read.
                SetupStore.RootDir = UsDir();
                SetupStore.EnsureDefaults();
                UsSessionEngine = new TradeBook { Tick = tick };
                usTheo = new TradeTracker { TickSize = tick, Size = 1 };
                // Passing true forces a full load even when the scan counter has not moved, and it
                // suppresses the per-setup log lines and replays.
                UsSync(true);

                // Exceptions from a setup's order handling are caught and reported here, so they
                // do not propagate into the AutoTrader's order path.
                auto.OrderSubmitted = delegate (TradePosition t, TradeCommand c)
                {
                    try { UsTrade(t, c); } catch (Exception e) { UsFail("orden USR del setup", e); }
                };
                // The existing guard is captured so the two are chained. A non-null reason from
                // the earlier guard wins, and the setup check runs only when that guard returns
                // null.
                var prev = auto.ExitGuard;
                auto.ExitGuard = delegate (TradePosition t, SessionContext o)
                {
                    string m = prev != null ? prev(t, o) : null;
                    if (m != null)
                        return m;
                    // A failure is reported and null is returned, which here means no exit is
                    // requested.
                    try { return UsExit(t, o); } catch (Exception e) { UsFail("salida USR del setup", e); return null; }
                };

                Print("VelneFenAuto · setups: " + UsSessionEngine.Positions.Count
                    + " cargado(s) desde carpetas" + ChartRoot() + "\\" + UsDir() + "\\*\\*.txt");
            }
            catch (Exception e) { UsFail("configurar los setups", e); }
        }

        /// <summary>
        /// Accepts either a bare setup code or a tag with a "USR:" prefix. For example, "USR:abc"
        /// is stripped to "abc" and compared with Config.Code of each generator, and the first
        /// match wins. Returns null when the engine is absent, the input is null, or nothing
        /// matches.
        /// </summary>
        private SetupProfile FindSetup(string variantOrId)
        {
            if (UsSessionEngine == null || variantOrId == null)
                return null;
            string id = variantOrId.StartsWith("USR:") ? variantOrId.Substring(4) : variantOrId;
            var f = UsSessionEngine.Positions.Find(delegate (SignalGenerator x) { return x.Config.Code == id; });
            return f == null ? null : f.Config;
        }

        /// <summary>
        /// Scans the catalog on every call, but after the first load it returns early while
        /// SetupStore.ScanCount equals the stored usSeq. usKeyOf maps each code to
        /// "definitionHash|status". Example: stored "H1|SIM" and scanned "H1|REAL" differ, but the
        /// old key still starts with H1, so change is false: the setup is upserted and logged as a
        /// status change without a replay. A new hash H2 makes change true and triggers a replay.
        /// </summary>
        private void UsSync(bool first)
        {
            var all = SetupStore.Scan(false);
            if (!first && SetupStore.ScanCount == usSeq)
                return;
            usSeq = SetupStore.ScanCount;
            var ids = new HashSet<string>();
            int oculto = 0;
            foreach (var f in all)
            {
                // Files whose setup did not parse are counted only for the folder note.
                if (f.Setup == null) { oculto++; continue; }
                // Inactive setups are left out of ids, so a previously loaded one is retired by
                // the removal loop below.
                if (!UsActive(f.Setup))
                    continue;
                ids.Add(f.Setup.Code);
                string k = f.Setup.ComputeHash() + "|" + f.Setup.Status;
                string was;
                if (usKeyOf.TryGetValue(f.Setup.Code, out was) && was == k)
                    continue;
                bool change = was == null || !was.StartsWith(f.Setup.ComputeHash()); // cambio de definición (vs solo estado)
                UsSessionEngine.Upsert(f.Setup);
                usKeyOf[f.Setup.Code] = k;
                if (!first)
                    Log("Setup USR.", (was == null ? "Cargado " : change ? "Actualizado " : "Estado ")
                        + f.Setup.Label + " (" + f.Setup.Owner + ", " + f.Setup.Status + "). Definición: " + f.Setup.ComputeHash());
                // Replay needs buffered bars and is skipped on the first load. It rebuilds the
                // changed setup's trades as if it had been active over the whole buffer.
                if (change && !first && usBuf.Count > 0)
                    UsReplay(f.Setup); // entradas nuevas/cambiadas reproducidas contra las barras ya vistas
            }
            // The keys are copied to a list because removing from usKeyOf while enumerating its
            // own key collection would throw.
            foreach (var id in new List<string>(usKeyOf.Keys))
            {
                if (ids.Contains(id))
                    continue;
                UsSessionEngine.RemoveByName(id);
                usKeyOf.Remove(id);
                // A retired setup's hypothetical trades, open and closed, are dropped so results
                // and status rows no longer count them.
                usTheo.ClosedTrades.RemoveAll(delegate (Trade t) { return t.Signal.Instrument.Code == id; });
                usTheo.OpenTrades.RemoveAll(delegate (Trade t) { return t.Signal.Instrument.Code == id; });
                usDirty = true;
                if (!first)
                    Log("Setup USR.", "Retirado " + id);
            }
            // An empty string means no hidden files; BuildStatusRows shows the note only when it
            // is non-empty.
            usFolderNote = oculto > 0 ? oculto + " archivo(s) en subcarpetas de ocultos" : "";
            usDirty = true;
        }

        /// <summary>
        /// Runs only this setup, in a throwaway TradeBook and TradeTracker, over every buffered
        /// bar. Each bar uses the same order as UsrBar: open trades are advanced first, then that
        /// bar's new signals are added. The live ledger is touched only after the loop, so an
        /// exception during the replay leaves the setup's earlier trades in place.
        /// </summary>
        private void UsReplay(SetupProfile d)
        {
            try
            {
                var e = new TradeBook { Tick = UsSessionEngine.Tick };
                e.SetItems(new[] { d });
                var th = new TradeTracker { TickSize = UsSessionEngine.Tick, Size = 1 };
                foreach (var b in usBuf)
                {
                    th.ProcessTrades(b.Time, b.Open, b.High, b.Low, b.Close);
                    foreach (var s in e.GetMatchingSignals(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume))
                        th.AddSignal(s);
                }
                // Swaps this setup's entries in the live ledger for the replayed ones, matched by
                // setup code.
                usTheo.ClosedTrades.RemoveAll(delegate (Trade t) { return t.Signal.Instrument.Code == d.Code; });
                usTheo.OpenTrades.RemoveAll(delegate (Trade t) { return t.Signal.Instrument.Code == d.Code; });
                usTheo.ClosedTrades.AddRange(th.ClosedTrades);
                usTheo.OpenTrades.AddRange(th.OpenTrades);
                UsSessionEngine.Calendar.Smoothing = UsSessionEngine.Tick;
                usDirty = true;
            }
            catch (Exception e) { UsFail("reproducir el setup " + d.Code, e); }
        }

        /// <summary>
        /// Skips bars when the engine or context is missing or the close value (Quaternary) is not
        /// positive. Per bar it resyncs the catalog, buffers the bar, advances open hypothetical
        /// trades, then handles new signals. Advancing before adding signals keeps a new signal
        /// from being evaluated against the bar that produced it.
        /// </summary>
        private void UsrBar(SessionContext o)
        {
            if (UsSessionEngine == null || o == null || o.CurrentBar.Quaternary <= 0)
                return;
            try
            {
                UsSync(false);
                DateTime te = o.CurrentTime;
                usBuf.Add(new Bar { Time = te, Open = o.CurrentBar.Primary, High = o.CurrentBar.Secondary, Low = o.CurrentBar.Tertiary, Close = o.CurrentBar.Quaternary, Volume = o.CurrentBar.Quinary });
                // The buffer is trimmed in blocks. When an add brings it to 84,001 bars, the
                // oldest 1,400 are dropped, leaving 82,601, so it is not shifted on every bar.
                if (usBuf.Count > UsBufMax)
                    usBuf.RemoveRange(0, 1400);
                if (usTheo.ProcessTrades(te, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary).Count > 0)
                    usDirty = true;
                bool sim = IsSimAccount();
                // Every matched signal goes into the ledger. A REGISTRO setup is only logged, and
                // a SIM setup on a real account is not sent. Anything else is queued on the
                // AutoTrader, and its headline is mapped to the setup code so UsrAfter can find
                // the resulting command.
                foreach (TradeRecord s in UsSessionEngine.GetMatchingSignals(te, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary, o.CurrentBar.Quinary))
                {
                    usTheo.AddSignal(s);
                    usDirty = true;
                    string dec;
                    if (s.Instrument.Status == ScUsEstado.REGISTRO)
                    {
                        dec = "registro (solo simulación)";
                    }
                    else if (s.Instrument.Status == ScUsEstado.SIM && !sim)
                    {
                        dec = "simulación (esta cuenta es real: solo simulación)";
                    }
                    else
                    {
                        TradeSetup c = s.ToRecord();
                        auto.PendingSignals.Add(c);
                        usPending[c.Headline] = s.Instrument.Code;
                        dec = "emitida";
                    }
                    // Keeps the latest decision per setup for results and status, for example
                    // "09:31:00 long · emitida". UsrAfter later appends the order outcome to it.
                    usLastDec[s.Instrument.Code] = s.Timestamp.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + (s.Side > 0 ? "long" : "short") + " · " + dec;
                    UsWrite(s, dec, "");
                    // Logged only in realtime, so loading historical bars does not flood the log
                    // with past signals.
                    if (State == State.Realtime)
                        Log("Setup USR · " + s.Instrument.Label, (s.Side > 0 ? "long" : "short") + ". Entrada "
                            + FormatPrice(s.Quantity) + " con stop " + FormatPrice(s.EntryPrice)
                            + (double.IsNaN(s.TargetPrice) ? "" : " y objetivo " + FormatPrice(s.TargetPrice)) + ". " + dec + " · " + s.Reference);
                }
                // Results are rewritten at most once every five seconds, and only in realtime
                // while something has changed.
                if (usDirty && State == State.Realtime && (DateTime.UtcNow - usWriteUtc).TotalSeconds >= 5)
                    UsResults();
            }
            catch (Exception e) { UsFail("avanzar los setups", e); }
        }

        /// <summary>
        /// Called with the commands the AutoTrader produced. Each pending headline is matched to an
        /// Enter command whose Reason equals it. If none matches, the rejection text comes from the
        /// matching candidate's state and detail, then the AutoTrader's last block reason, then its
        /// status text. The CSV line is written only when virt is false. The pending map is cleared
        /// only after the loop succeeds, so after an exception the entries remain for the next
        /// call.
        /// </summary>
        private void UsrAfter(List<TradeCommand> cmds, bool virt)
        {
            // traduce las órdenes emitidas por los setups
            if (usPending.Count == 0)
                return;
            try
            {
                foreach (var kv in usPending)
                {
                    TradeCommand c = cmds.Find(delegate (TradeCommand x) { return x.Kind == VelneFenLib.MpCmdKind.Enter && x.Reason == kv.Key; });
                    var eval = auto.CandidateBuffer.Find(delegate (AutoTrader.SetupCandidate x) { return x.Setup != null && x.Setup.Headline == kv.Key; });
                    string ln = c != null
                        ? "VelneFenAuto · " + c.Lots + " " + (c.IsHedge ? auto.LongLabel : auto.ShortLabel) + " " + FormatPrice(c.MovedStop) + (double.IsNaN(c.LimitPrice) ? "" : " / stop " + FormatPrice(c.LimitPrice)) + (virt ? " · en simulación" : "")
                        : "VelneFenAuto · rechazada " + (eval != null ? eval.State + (eval.Detail.Length > 0 ? " · " + eval.Detail : "") : (auto.LastBlockReason.Length > 0 ? auto.LastBlockReason : auto.StatusText));
                    string lastd;
                    usLastDec.TryGetValue(kv.Value, out lastd);
                    // The outcome is appended after " | " to the decision text UsrBar stored, so
                    // both appear in one field.
                    usLastDec[kv.Value] = (lastd ?? "") + " | " + ln;
                    if (!virt)
                    {
                        var f = UsSessionEngine.Positions.Find(delegate (SignalGenerator x) { return x.Config.Code == kv.Value; });
                        if (f != null)
                            UsWriteRaw(f.Config, Formatting.FormatDate(NowEt()) + ";" + Formatting.Sanitize(f.Config.Code) + ";" + f.Config.Owner + ";" + f.Symbol + ";traducida;" + Formatting.Sanitize(ln));
                    }
                }
                usPending.Clear();
            }
            catch (Exception e) { UsFail("traducir las órdenes USR", e); }
        }

        /// <summary>
        /// Acts only on commands whose Notes start with "USR:" and name a known setup. An
        /// unparseable TimeWindow falls back to 16:00. Time mode turns off every other management
        /// feature and enables only the session window, with the flat time as its start. Risk mode
        /// copies the setup's switches and multiples onto the position. Any other mode leaves
        /// management as it was and only sets the entry tag.
        /// </summary>
        private void UsTrade(TradePosition t, TradeCommand c)
        {
            if (c == null || c.Notes == null || !c.Notes.StartsWith("USR:"))
                return;
            SetupProfile d = FindSetup(c.Notes);
            if (d == null)
                return;
            TimeSpan flatT;
            if (!TimeSpan.TryParse(d.TimeWindow, System.Globalization.CultureInfo.InvariantCulture, out flatT))
                flatT = new TimeSpan(16, 0, 0);
            if (d.Mode == "Cierre en tiempo")
            {
                t.UseSessionWindow = true;
                t.UseBreakeven = false;
                t.UseProtectStop = false;
                t.UseMaxLossStop = false;
                t.UseTrailingStop = false;
                t.UseLevelTargets = false;
                t.UsePartialExit = false;
                t.UseVolatilityTrail = false;
                t.UseRiskTrail = false;
                t.SessionStart = flatT;
            }
            else if (d.Mode == "Riesgo y beneficio")
            {
                t.UseSessionWindow = false;
                t.UseTrailingStop = false;
                t.UseLevelTargets = false;
                t.UseVolatilityTrail = false;
                t.UseRiskTrail = false;
                t.UseBreakeven = d.ModeEnabled;
                t.UseFixedPointBreakeven = false;
                t.ProtectFixedR = d.ModeRate;
                t.ProtectAtrMultiple = d.ModeLevel;
                t.UseProtectStop = d.ModeActive;
                t.ProfitLockMultiple = d.ModeFactor;
                t.ProfitLockOffset = d.ModeMargin;
                t.UseMaxLossStop = d.ModeVisible;
                t.MaxLossR = d.ModeWeight;
                t.UsePartialExit = d.ModeLocked;
                t.PartialTriggerR = d.ModeScale;
                // ModeLimit is a percentage clamped to the range 5% to 95%. For example, 50
                // becomes 0.5, 2 becomes 0.05, and 100 becomes 0.95.
                t.PartialFraction = Math.Max(0.05, Math.Min(0.95, d.ModeLimit / 100.0));
            }
            t.EntryTag = d.Label + " (" + d.Owner;
        }

        /// <summary>
        /// Skipped for positions using the session window, because time mode is already handled
        /// through the settings UsTrade applied. Unlike UsTrade, an unparseable TimeWindow here
        /// means no exit rather than 16:00. With a window of "15:50", a bar at 15:55 returns a
        /// reason, while 18:05 returns null because of the 18:00 upper bound.
        /// </summary>
        private string UsExit(TradePosition t, SessionContext o)
        {
            if (t == null || t.StatusNote == null || !t.StatusNote.StartsWith("USR:") || t.UseSessionWindow)
                return null;
            SetupProfile d = FindSetup(t.StatusNote);
            if (d == null)
                return null;
            TimeSpan flatT;
            if (!TimeSpan.TryParse(d.TimeWindow, System.Globalization.CultureInfo.InvariantCulture, out flatT))
                return null;
            TimeSpan et = o.CurrentTime.TimeOfDay;
            return et >= flatT && et < new TimeSpan(18, 0, 0) ? "Cierre en tiempo " + d.TimeWindow + " · " + d.Label + ")" : null;
        }

        /// <summary>
        /// Maps the setup's Locale text to a context layer. An unknown setup gives REGISTRO. Text
        /// that matches no case uses CtxGenerica, unless that is GENERICA, in which case it uses
        /// ES_CVD.
        /// </summary>
        private ScCtxCapa UsCapa(string id)
        {
            SetupProfile d = FindSetup(id);
            if (d == null)
                return ScCtxCapa.REGISTRO;
            switch (d.Locale)
            {
                case "Registro (sin compra automática)":
                    return ScCtxCapa.REGISTRO;
                case "Paquete completo":
                    return ScCtxCapa.ES;
                case "Solo orderflow (el script da las órdenes)":
                    return ScCtxCapa.CVD;
                case "Paquete completo con orderflow":
                    return ScCtxCapa.ES_CVD;
            }
            return CtxGenerica != ScCtxCapa.GENERICA ? CtxGenerica : ScCtxCapa.ES_CVD;
        }

        /// <summary>
        /// Builds one semicolon-separated line; free-text fields go through Formatting.Sanitize. A
        /// NaN target becomes an empty field, and the decision and extra text share the last field.
        /// </summary>
        private void UsWrite(TradeRecord s, string dec, string extra)
        {
            UsWriteRaw(s.Instrument, Formatting.FormatDate(s.Timestamp) + ";" + Formatting.Sanitize(s.Instrument.Code) + ";" + s.Instrument.Owner + ";" + s.Instrument.ComputeHash()
                + ";" + (s.Side > 0 ? "long" : "short") + ";" + FormatPrice(s.Quantity) + ";" + FormatPrice(s.EntryPrice) + ";" + (double.IsNaN(s.TargetPrice) ? "" : FormatPrice(s.TargetPrice))
                + ";" + Formatting.Sanitize(s.Reference) + ";" + Formatting.Sanitize(dec + extra));
        }

        /// <summary>
        /// Writes only in realtime. The directory is created on every call, which is a no-op when
        /// it exists. The file suffix keeps letters, digits, '-' and '_' and turns every other
        /// character into '_'; for example, account "Sim 101" with instrument "NQ" gives
        /// "Sim_101_NQ". Account and instrument are appended to every line, and any I/O error is
        /// swallowed so writing never interrupts bar processing.
        /// </summary>
        private void UsWriteRaw(SetupProfile d, string line)
        {
            if (State != State.Realtime)
                return; // en carga histórica seguiría los eventos y volvería a escribir TODO el histórico de golpe
            try
            {
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "VelneFenLib", "Txt", "setups", "decisiones");
                Directory.CreateDirectory(dir);
                char[] ok = (GetAccountName() + "_" + GetInstrumentName()).Select(delegate (char k) { return char.IsLetterOrDigit(k) || k == '-' || k == '_' ? k : '_'; }).ToArray();
                Utf8FileHelper.AppendLine(Path.Combine(dir, "VPS_SCE_PROD_TopStep_Setups_" + new string(ok) + ".csv"),
                    "setup_time_et;setup_id;nombre;definicion;direccion;entrada;stop;objetivo;diagnostico;decision;cuenta;cuenta_forex;instrumento",
                    line + ";" + Formatting.Sanitize(GetAccountName()) + ";" + Formatting.Sanitize(GetInstrumentName()));
            }
            catch { }
        }

        /// <summary>
        /// The timestamp and dirty flag are reset before the work, so a failure is reported once
        /// and not retried on every bar until the next change.
        /// </summary>
        private void UsResults()
        {
            if (UsSessionEngine == null)
                return;
            usWriteUtc = DateTime.UtcNow;
            usDirty = false;
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                foreach (SignalGenerator f in UsSessionEngine.Positions)
                {
                    // Trades count only when their definition hash equals the generator's current
                    // Symbol, so trades recorded under an earlier definition of the same code are
                    // left out.
                    List<Trade> ts = usTheo.ClosedTrades.FindAll(delegate (Trade t) { return t.Signal.Instrument.Code == f.Config.Code && t.Signal.Instrument.ComputeHash() == f.Symbol; });
                    TradeStats st = TradeStats.FromTrades(ts);
                    var lastTrades = new List<object>();
                    // Keeps at most the last 40 closed trades; with 55 trades, indices 15 through
                    // 54 are written.
                    for (int i = Math.Max(0, ts.Count - 40); i < ts.Count; i++)
                    {
                        Trade t = ts[i];
                        lastTrades.Add(new Dictionary<string, object> {
                            { "entrada_et", t.EntryTime.ToString("yyyy-MM-dd HH:mm:ss", inv) }, { "direccion", t.Direction > 0 ? "long" : "short" },
                            { "entrada", Math.Round(t.FillPrice, 2) }, { "stop", Math.Round(t.EntryPrice, 2) },
                            { "objetivo", double.IsNaN(t.TargetPrice) ? (object)null : Math.Round(t.TargetPrice, 2) }, { "salida_et", t.ClosedAt.ToString("yyyy-MM-dd HH:mm:ss", inv) },
                            { "resultado_r", Math.Round(t.ResultR, 2) },
                            { "salida_evento", t.Status }, { "resultado_ticks", Math.Round(t.MaxFavorableR, 2) }, { "resultado_importe", Math.Round(t.MaxAdverseR, 2) } });
                    }
                    string lastd;
                    usLastDec.TryGetValue(f.Config.Code, out lastd);
                    Dictionary<string, object> d = new Dictionary<string, object> {
                        { "id", f.Config.Code }, { "nombre", f.Config.Owner }, { "definicion", f.Symbol }, { "estado", f.Config.Status.ToString() }, { "instrumento", GetInstrumentName() },
                        { "cuenta", GetAccountName() }, { "actualizacion_utc", DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss\\Z", inv) },
                        { "barras", (double)usBuf.Count }, { "primera_barra_et", usBuf.Count > 0 ? usBuf[0].Time.ToString("yyyy-MM-dd HH:mm:ss", inv) : "" },
                        { "senales", (double)f.EmittedCount }, { "operaciones", (double)f.RejectedCount }, { "resultado_total", (double)f.AttemptCount },
                        { "en_posicion", usTheo.OpenTrades.Exists(delegate (Trade t) { return t.Signal.Instrument.Code == f.Config.Code; }) },
                        { "aviso", f.HaltReason },
                        { "ultimo_diagnostico", f.LastLogMessage },
                        { "ultima_decision", lastd ?? "" },
                        { "resumen", st.ToReport() }, { "ultimas_operaciones", lastTrades },
                        { "sesion_operativa_minutos", auto != null ? auto.PointValue : 20 }
                    };
                    // One JSON document per setup and instrument, handed to SetupStore to store.
                    SetupStore.SaveResult(f.Config.Code, GetInstrumentName(), JsonWriter.Serialize(d));
                }
            }
            catch (Exception e) { UsFail("escribir los resultados USR", e); }
        }

        /// <summary>
        /// Writes results once on the switch to realtime, so the files exist before any live bar
        /// arrives. Any exception is swallowed.
        /// </summary>
        private void UsrRealtime()
        {
            try
            {
                if (UsSessionEngine != null)
                    UsResults(); // al pasar a tiempo real, los resultados existen aunque no haya llegado una barra en directo
            }
            catch { }
        }

        /// <summary>
        /// Adds nothing when there is no builder or UsrSetups is off. Otherwise it adds one line
        /// per loaded setup, with a level that depends on its state: 3 when halted, 1 for REAL, 4
        /// for SIM and 0 otherwise. A halt reason replaces the statistics text. The folder note and
        /// error lines are added at levels 2 and 3, only when they are non-empty.
        /// </summary>
        private void BuildStatusRows(ScanReportBuilder b)
        {
            if (b == null || !UsrSetups)
                return;
            b.AddSection("Setups del catálogo (PineScript)");
            if (UsSessionEngine == null)
            {
                b.AddLine("Setups del catálogo", "No activo: en Interact, VPS_SCE_PROD_TopStep.");
                return;
            }
            if (UsSessionEngine.Positions.Count == 0)
                b.AddLine("Setups del catálogo", "Ninguno: carpetas" + ChartRoot() + "\\<subcarpeta>\\*.txt", 0);
            foreach (SignalGenerator f in UsSessionEngine.Positions)
            {
                List <Trade> ts = usTheo.ClosedTrades.FindAll(delegate (Trade t) { return t.Signal.Instrument.Code == f.Config.Code && t.Signal.Instrument.ComputeHash() == f.Symbol; });
                TradeStats st = TradeStats.FromTrades(ts);
                string lastd;
                usLastDec.TryGetValue(f.Config.Code, out lastd);
                int lv = f.HaltReason.Length > 0 ? 3 : f.Config.Status == ScUsEstado.REAL ? 1 : f.Config.Status == ScUsEstado.SIM ? 4 : 0;
                b.AddLine(f.Config.Label + " · " + f.Config.Owner + " · " + f.Config.Status,
                    f.HaltReason.Length > 0 ? "Leyendo: " + f.HaltReason
                        : f.DailyEntryCount + " señales · " + f.EmittedCount + " operaciones · resultado " + st.Count
                          + " · PF " + (double.IsNaN(st.WinRate) ? "-" : st.WinRate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%")
                          + " · WR " + st.SumR.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                          + (f.LastLogMessage.Length > 0 ? " · " + f.LastLogMessage : "") + (lastd != null ? " · " + lastd : ""), lv);
            }
            if (usFolderNote.Length > 0)
                b.AddLine("Setups · nota", usFolderNote, 2);
            if (usErr.Length > 0)
                b.AddLine("Setups · error", usErr, 3);
        }

        #region skin del gráfico
        [Display(Name = "Color Asia", Description = "Fondo, nombre y niveles de la sesión de Asia (por defecto violeta). Solo se usa si no hay un MCE en el mismo gráfico (si lo hay, pinta el MCE).", Order = 1, GroupName = "19. Capa visual (gráfico limpio)")]
        [XmlIgnore]
        public Brush CapaColorAsia { get; set; }
        /// <summary>
        /// The Brush property is excluded by XmlIgnore, so this string form, hidden from the
        /// property grid, carries the colour through Serialize.BrushToString and StringToBrush. The
        /// same pattern is used for the other two colours.
        /// </summary>
        [Browsable(false)]
        public string CapaColorAsiaSerializable { get { return Serialize.BrushToString(CapaColorAsia); } set { CapaColorAsia = Serialize.StringToBrush(value); } }
        [Display(Name = "Color Europa", Description = "Por defecto azul.", Order = 2, GroupName = "19. Capa visual (gráfico limpio)")]
        [XmlIgnore]
        public Brush CapaColorEuropa { get; set; }
        [Browsable(false)]
        public string CapaColorEuropaSerializable { get { return Serialize.BrushToString(CapaColorEuropa); } set { CapaColorEuropa = Serialize.StringToBrush(value); } }
        [Display(Name = "Color América", Description = "Por defecto verde.", Order = 3, GroupName = "19. Capa visual (gráfico limpio)")]
        [XmlIgnore]
        public Brush CapaColorAmerica { get; set; }
        [Browsable(false)]
        public string CapaColorAmericaSerializable { get { return Serialize.BrushToString(CapaColorAmerica); } set { CapaColorAmerica = Serialize.StringToBrush(value); } }
        /// <summary>
        /// Percentage used for the background fill intensity; the attribute keeps it between 0 and
        /// 40.
        /// </summary>
        [Range(0, 40), Display(Name = "Intensidad de los fondos (%)", Description = "0 = sin fondo · 8 = suave, transparente (por defecto) · 40 = muy marcado.", Order = 4, GroupName = "19. Capa visual (gráfico limpio)")]
        public int CapaOpacidadFondo { get; set; }
        /// <summary>
        /// Format is "start-end". SkinStart passes it to SessionAnalyzer.SetSessionWindow as window
        /// 0, so a change takes effect when SkinStart runs again.
        /// </summary>
        [Display(Name = "Horario Asia (hora NY)", Description = "inicio-fin en hora de Nueva York. Por defecto 18:00-03:00. Solo DIBUJO: no cambia el horario de operativa del Auto.", Order = 5, GroupName = "19. Capa visual (gráfico limpio)")]
        public string CapaHorarioAsia { get; set; }
        [Display(Name = "Horario Europa (hora NY)", Description = "Por defecto 03:00-09:30. Solo DIBUJO.", Order = 6, GroupName = "19. Capa visual (gráfico limpio)")]
        public string CapaHorarioEuropa { get; set; }
        [Display(Name = "Horario América (hora NY)", Description = "Por defecto 09:30-16:00. Solo DIBUJO.", Order = 7, GroupName = "19. Capa visual (gráfico limpio)")]
        public string CapaHorarioAmerica { get; set; }
        [Display(Name = "Grosor de los niveles", Order = 8, GroupName = "19. Capa visual (gráfico limpio)"), Range(1, 4)]
        public double CapaGrosorNiveles { get; set; }
        [Display(Name = "Tamaño del texto (%)", Order = 9, GroupName = "19. Capa visual (gráfico limpio)"), Range(70, 160)]
        public int CapaTextoPct { get; set; }

        /// <summary>
        /// Sets the defaults that the property descriptions mention: the three colours, an 8% fill,
        /// the three session ranges, a 1.3 level thickness and 100% text size.
        /// </summary>
        private void SkinDefaults()
        {
            CapaColorAsia = ChartHelpers.CreateSolidBrush(158, 107, 242);
            CapaColorEuropa = ChartHelpers.CreateSolidBrush(64, 140, 255);
            CapaColorAmerica = ChartHelpers.CreateSolidBrush(51, 204, 107);
            CapaOpacidadFondo = 8;
            CapaHorarioAsia = "18:00-03:00";
            CapaHorarioEuropa = "03:00-09:30";
            CapaHorarioAmerica = "09:30-16:00";
            CapaGrosorNiveles = 1.3;
            CapaTextoPct = 100;
        }

        /// <summary>
        /// Asks ChartRegistry whether the Auto module's element with this key is visible on the
        /// current chart.
        /// </summary>
        private bool SkinAllow(string key)
        {
            return ChartRegistry.IsVisible(ScSuiteModule.Auto, key, ChartControl);
        }

        /// <summary>
        /// True when this strategy draws the panel itself. Otherwise it draws only when dedup is
        /// on, the chart is not hidden for protection, and the registry filters accept the key. Any
        /// exception gives false, so drawing is the part that is dropped.
        /// </summary>
        private bool SkinVis(string k)
        {
            if (VisOn(k))
                return true; // este Auto dibuja este panel
            try
            {
                return ProtectionState.Dedup && !ProtectionState.IsHiddenFor(ChartControl) && ChartRegistry.RunFilters(this, ChartControl, k);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The analyzer falls back to a 0.25 tick when TickSize is not positive. It is stored in
        /// skinSes only after its three session windows are set. The window lookup and button setup
        /// are posted to the chart's dispatcher because WPF elements must be used on their own
        /// thread, and their errors are swallowed there.
        /// </summary>
        private void SkinStart()
        {
            try
            {
                ProtectionState.LoadSettings();
                var ses = new SessionAnalyzer { TickSize = TickSize > 0 ? TickSize : 0.25 };
                ses.SetSessionWindow(0, CapaHorarioAsia);
                ses.SetSessionWindow(1, CapaHorarioEuropa);
                ses.SetSessionWindow(2, CapaHorarioAmerica);
                skinSes = ses;
                ChartControl cc = ChartControl;
                if (cc != null)
                    cc.Dispatcher.InvokeAsync(delegate
                    {
                        try
                        {
                            skinWin = Window.GetWindow(cc.Parent) as NinjaTrader.Gui.Chart.Chart;
                            ChartRegistry.SetGroup(cc, skinWin);
                            ChartButtons.AddButtons(skinWin);
                        }
                        catch { }
                    });
            }
            catch { }
        }

        /// <summary>
        /// Each teardown step has its own try block, so a failure in one still lets the others run.
        /// Button removal is posted to the window's dispatcher for the same threading reason as in
        /// SkinStart.
        /// </summary>
        private void SkinStop()
        {
            try { ChartRegistry.RemoveOwner(this); } catch { }
            try
            {
                SignalOverlayRenderer p = skinPainter;
                skinPainter = null;
                if (p != null)
                    p.Dispose();
            }
            catch { }
            try
            {
                NinjaTrader.Gui.Chart.Chart w = skinWin;
                skinWin = null;
                if (w != null)
                    w.Dispatcher.InvokeAsync(delegate { ChartButtons.RemoveButtons(w); });
            }
            catch { }
        }

        /// <summary>
        /// The field is read into a local once, so the null check and the call use the same
        /// analyzer. Before SkinStart has run the sample is dropped, and errors are swallowed.
        /// </summary>
        private void SkinDelta(DateTime te, bool ok, double d, double cls)
        {
            try
            {
                SessionAnalyzer ses = skinSes;
                if (ses != null)
                    ses.StoreRsiSample(te, ok, d, cls);
            }
            catch { }
        }
        #endregion
    }
}
