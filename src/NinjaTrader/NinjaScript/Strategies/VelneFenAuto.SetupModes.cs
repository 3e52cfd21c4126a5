/*
 * Supporting routines for the strategy. They append signal, parallel-engine and IZE rows to dated
 * CSV files under the user data folder, and read the license into capability flags. They also
 * compare the account's open positions with the script's own series positions, feed options and
 * frames to the chart layer, and turn each setup's mode into a block reason. Log, DrainShadow and
 * IzeBar build rows through EscapeCsv, and DrainShadow and IzeBar empty their queues even when a
 * write fails. ModoGateSetup chains a mode check in front of the existing auto.AcceptCandidate
 * predicate, so ModoBlock decides each candidate before the earlier filter runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.Auto;
using Resources;
using Licensing;
using Licensing2;
using Trading2;
using Trading3;
using App.Protection;
using App.Trading.Zones;
using LicenseManager = Licensing2.LicenseManager;
using TradeSetup = Trading3.TradeSetup;
using ZoneRecord = App.Trading.Zones.ZoneRecord;

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		// ---- Registro silencioso de las señales generadas ----
		private void Log(string kind, string text)
		{
			// Returning here also skips SuiteCcLog and Print, so bars replayed during the
			// historical load leave no trace anywhere.
			if (State == State.Historical) return; // sin consola durante la carga historica
			SuiteCcLog(kind, text);
			try
			{
				string dir = Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aVm());
				Directory.CreateDirectory(dir);
				// The file name embeds the current local date in invariant format, so rows go to
				// one file per day.
				string log = Path.Combine(dir, StringResources.aVN() + DateTime.Now.ToString(StringResources.aVn(), CultureInfo.InvariantCulture) + StringResources.aVC());
				// Copies the shared snapshot to a local once, so every null check and read below
				// sees the same object even if the field is replaced meanwhile.
				SessionContext snap = last;
				string head = StringResources.aVO();
				string sep = StringResources.Bp();
				// The column order here has to match the header row passed in as head, or the CSV
				// columns drift.
				string[] cols = new string[14];
				cols[0] = DateTime.Now.ToString(StringResources.uk(), CultureInfo.InvariantCulture);
				cols[1] = NowEt().ToString(StringResources.uk(), CultureInfo.InvariantCulture);
				cols[2] = kind;
				cols[3] = EscapeCsv(text);
				cols[4] = EscapeCsv(auto.ActiveSetupName);
				cols[5] = EscapeCsv(auto.ActiveSetupPhase);
				cols[6] = EscapeCsv(auto.SetupBook.setupsByKind[MpSetupKind.Apertura].Description);
				cols[7] = EscapeCsv(snap != null ? snap.Label : StringResources.B());
				// The POC is written only while the snapshot is active; otherwise the column gets
				// the same placeholder used for a missing snapshot.
				cols[8] = snap != null && snap.IsActive ? snap.Poc.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) : StringResources.B();
				cols[9] = EscapeCsv(snap != null ? snap.Comment : StringResources.B());
				cols[10] = EscapeCsv(snap != null && snap.Context != null ? snap.Context.Summary : StringResources.B());
				cols[11] = EscapeCsv(auto.LastBlockReason);
				cols[12] = EscapeCsv(auto.DecisionText);
				cols[13] = EscapeCsv(auto.LastBlockLine);
				Utf8FileHelper.AppendLine(log, head, string.Join(sep, cols));
			}
			catch { }
			// The console line gets the extra aqK marker only when ForwardTest2 exists and the
			// kind does not start with auU. A failed file write above does not stop this print.
			Print(StringResources.aqj() + (ForwardTest2 != null && !kind.StartsWith(StringResources.auU(), StringComparison.Ordinal) ? StringResources.aqK() : StringResources.B()) + kind + StringResources.a() + text);
		}

		// ---- Cola de muestras del motor PARALELO, drenadas tambien durante la carga ----
		private void DrainShadow()
		{
			// With nothing queued, returning early avoids creating the folder for no rows.
			if (auto.ClosedExcursions.Count == 0) return;
			// During the historical load without RegistrarHistorico the samples are dropped, so
			// load-time samples do not reach the file when realtime begins.
			if (State == State.Historical && !RegistrarHistorico) { auto.ClosedExcursions.Clear(); return; }
			try
			{
				string dir = Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aVm());
				Directory.CreateDirectory(dir);
				string path = Path.Combine(dir, StringResources.aVo() + DateTime.Now.ToString(StringResources.aVn(), CultureInfo.InvariantCulture) + StringResources.aVC());
				foreach (SessionOptions lg in auto.ClosedExcursions)
				{
					// One row per closed excursion. The last column flags whether the row was
					// written during the historical load.
					Utf8FileHelper.AppendLine(path, StringResources.aVP(), string.Join(StringResources.Bp(), new string[]
					{
						lg.StartedAt.ToString(StringResources.BQ(), CultureInfo.InvariantCulture), EscapeCsv(lg.LabelText),
						lg.RetryCount > 0 ? StringResources.bD() : StringResources.bc(), EscapeCsv(lg.Tag), EscapeCsv(lg.Title),
						FormatPrice(lg.Speed), FormatPrice(lg.Acceleration), FormatPrice(lg.Drag), lg.Width.ToString(StringResources.Bq(), CultureInfo.InvariantCulture),
						lg.Height.ToString(StringResources.Bq(), CultureInfo.InvariantCulture), lg.IsEnabled ? StringResources.Wz() : StringResources.dQ(), lg.IsVisible ? StringResources.Wz() : StringResources.dQ(), lg.IsLocked ? StringResources.Wz() : StringResources.dQ(), lg.Prefix, lg.Priority.ToString(CultureInfo.InvariantCulture),
						State == State.Historical ? StringResources.Wz() : StringResources.dQ()
					}));
				}
			}
			catch { }
			// Cleared after the try block whatever happened. A failed write loses those samples,
			// but the queue cannot grow without limit.
			auto.ClosedExcursions.Clear();
		}

		/// <summary>
		/// A null field becomes the B placeholder. The column separator and the BL sequence are
		/// then replaced, so free text cannot split a row into extra columns.
		/// </summary>
		private static string EscapeCsv(string s) { return (s ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()).Replace(StringResources.BL(), StringResources.Bs()); }
		/// <summary>
		/// Invariant culture keeps the decimal point independent of the machine's locale.
		/// </summary>
		private static string FormatPrice(double v) { return v.ToString(StringResources.Bq(), CultureInfo.InvariantCulture); }

		private void ResolveLicense()
		{
			// SuiteRoot runs before the identity lookup. The message is set only when the returned
			// source equals the value SuiteLicRead assigns for an empty id.
			SuiteRoot();
			string src;
			LicenseManager.GetActiveIdentity(out licId, out src, out licSrc);
			vaultDone = true;
			vaultMsg = StringResources.B();
			if (licSrc == StringResources.Bn()) vaultMsg = StringResources.xa();
		}

		// La licencia se lee una sola vez y fija las capacidades habilitadas.
		private void SuiteLicRead()
		{
			// Fills licId through the out parameter. The source then depends only on whether that
			// id is non-empty.
			LicenseInfo = LicenseManager.GetStatusWithKey(out licId);
			licSrc = licId.Length > 0 ? StringResources.BN() : StringResources.Bn();
			// Each capability needs both a Valid license state and its own feature string, so a
			// valid license without the feature leaves the flag false.
			licensed = LicenseInfo.State == ScLicenseState.Valid && LicenseInfo.Features.Contains(StringResources.xB());
			liveFeature = LicenseInfo.State == ScLicenseState.Valid && LicenseInfo.Features.Contains(StringResources.TE());
		}

		// Posiciones de la cuenta frente a las de las series del script.
		private string ForeignNqText()
		{
			try
			{
				// A null result means there is nothing to report, as on backtest accounts or when
				// there is no account.
				if (Account == null || IsBacktestAccount()) return null;
				List<PositionEntry> mine = new List<PositionEntry>();
				List<PositionEntry> others = new List<PositionEntry>();
				bool got = false;
				try
				{
					// TryEnter with the RecLockMs timeout avoids blocking on the account's
					// position collection. The got flag makes the finally block exit only a lock
					// that was actually taken.
					Monitor.TryEnter(Account.Positions, RecLockMs, ref got);
					if (!got) return StringResources.aVp(); // lock del Account ocupado: no fingir "sin pendiente"
					foreach (Position p in Account.Positions)
					{
						if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat || p.Quantity == 0) continue;
						// The weight is the signed quantity: a long of 2 gives +2, a short of 3
						// gives -3.
						mine.Add(new PositionEntry { Key = p.Instrument.FullName, Symbol = p.Instrument.MasterInstrument.Name, Weight = (p.MarketPosition == MarketPosition.Long ? 1 : -1) * p.Quantity });
					}
				}
				finally { if (got) Monitor.Exit(Account.Positions); }
				// Starts at 1, skipping the primary series, and stays within both BarsArray and
				// Positions.
				for (int i = 1; i < BarsArray.Length && i < Positions.Length; i++)
				{
					Position p = Positions[i];
					if (p == null || p.MarketPosition == MarketPosition.Flat) continue;
					Instrument x = BarsArray[i].Instrument;
					if (x == null) continue;
					bool dup = false;
					// Deduplicates by full contract name, so two series on the same contract count
					// once and the first series wins.
					foreach (PositionEntry q in others) { if (q.Key == x.FullName) dup = true; }
					if (!dup) others.Add(new PositionEntry { Key = x.FullName, Symbol = x.MasterInstrument.Name, Weight = (p.MarketPosition == MarketPosition.Long ? 1 : -1) * p.Quantity });
				}
				string fam = LicenseAliases.ResolveAlias(ChartRoot());
				// The predicate marks entries belonging to the chart's resolved product family.
				// Any exception in this method returns null, the same as having no account.
				return PositionReport.BuildSummary(mine, others, r => LicenseAliases.SameProduct(r, fam), LicenseAliases.AliasGroup(fam));
			}
			catch { return null; }
		}

		// IZE por barra cerrada: clones + rechazos al portfolio y tape a disco
		private void IzeBar(TimeSample b)
		{
			try
			{
				// The recorder writes its tape only in realtime or when historical logging is
				// enabled.
				izeRec.LogEnabled = State == State.Realtime || RegistrarHistorico; // tape vivo
				izeRec.ProcessBar(b.Timestamp, b.Primary, b.Secondary, b.Tertiary, b.Quaternary, b.Quinary);
				// clones + RECHAZO inyectados al portfolio SOLO si el rol IZE opera
				if (izeRec.UseExtendedReason && portfolio.IncludeOptionFour)
				{
					// PickTopResults returns the kept signals and fills rja with the rejected ones
					// and their reasons. Kept signals wait in izePend, keyed by signal time, until
					// InjectIze hands them to the engine.
					List<KeyValuePair<ZoneRecord, string>> rja = new List<KeyValuePair<ZoneRecord, string>>();
					foreach (ZoneRecord cl in SetupAnalysis.PickTopResults(izeRec.ValidatedSignals, rja))
						izePend.Add(new KeyValuePair<DateTime, TradeSetup>(cl.Time, SetupAnalysis.ToSetupRecord(cl)));
					foreach (KeyValuePair<ZoneRecord, string> rj in rja)
					{
						// The console line appears only in realtime, but the execution row below
						// is written in every state.
						if (State == State.Realtime)
							Log(StringResources.aNV(), rj.Key.OpportunityId + StringResources.Bs() + (rj.Key.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + rj.Value);
						AutoWrite(StringResources.abu(), StringResources.aqh(), AutoTrader.BuildExecutionRow(rj.Key.Time, StringResources.UN(), StringResources.aoQ(), rj.Key.Direction, 0,
							StringResources.aVQ(), StringResources.B(), StringResources.B(), rj.Key.EntryPrice, rj.Key.StopPrice, rj.Key.TargetPrice, double.NaN, double.NaN, double.NaN, 0, StringResources.B(), true, false, rj.Value, false, StringResources.B(), StringResources.B(), StringResources.B(), double.NaN, double.NaN, double.NaN, StringResources.B(), double.NaN, double.NaN));
					}
				}
				// Validated signals are cleared every bar, whether or not they were injected, so
				// the next bar does not reprocess them.
				izeRec.ValidatedSignals.Clear();
				// With both logs empty there is nothing to write and nothing left to clear.
				if (izeRec.SignalLog.Count == 0 && izeRec.TradeLog.Count == 0) return;
				if (State == State.Realtime || RegistrarHistorico)
				{
					string dir = Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aVq());
					StringBuilder key = new StringBuilder();
					// Builds a file-name key from the account and instrument names, replacing
					// anything other than letters, digits, '-' and '_' with '_'. For example, "NQ
					// 03-25" becomes "NQ_03-25".
					string rawKey = (Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce());
					for (int ki = 0; ki < rawKey.Length; ki++) { char kc = rawKey[ki]; key.Append((char.IsLetterOrDigit(kc) || kc == '-' || kc == '_') ? kc : '_'); }
					// Each line gets a trailing flag marking whether it was written during the
					// historical load.
					foreach (string l in izeRec.SignalLog) Utf8FileHelper.AppendLine(Path.Combine(dir, StringResources.aVR() + key + StringResources.aVC()), StringResources.aVr(), l + StringResources.Bp() + (State == State.Historical ? StringResources.Wz() : StringResources.dQ()));
					foreach (string m in izeRec.TradeLog) Utf8FileHelper.AppendLine(Path.Combine(dir, StringResources.aVS() + key + StringResources.aVC()), StringResources.aVs(), m + StringResources.Bp() + (State == State.Historical ? StringResources.Wz() : StringResources.dQ()));
				}
				izeRec.SignalLog.Clear(); izeRec.TradeLog.Clear(); // siempre vaciar, si no la cola crece sin limite
			}
			catch (Exception er)
			{
				try
				{
					// Clearing in the failure path too keeps a repeating error from letting the
					// queues grow on every bar.
					izeRec.SignalLog.Clear(); izeRec.TradeLog.Clear(); // al fallar tambien limpiar
					if (State == State.Realtime) Print(StringResources.aVT() + er.Message + StringResources.aVt());
				}
				catch { }
			}
		}
		// Inyecta los rechazos de IZE pendientes en orden cronologico; los de mas de 2 minutos se descartan.
		private void InjectIze(SessionContext o)
		{
			if (izePend.Count == 0) return;
			// Walks backwards, so RemoveAt does not shift entries that have not been visited yet.
			for (int i = izePend.Count - 1; i >= 0; i--)
			{
				DateTime rt = izePend[i].Key;
				// Entries stamped later than the current time stay queued for a later call.
				if (rt <= o.CurrentTime)
				{
					// The age limit is inclusive. A signal at 10:00:00 is injected at 10:02:00 but
					// dropped at 10:02:01, with a log line only in realtime.
					if ((o.CurrentTime - rt).TotalMinutes <= 2) auto.PendingSignals.Add(izePend[i].Value);
					else if (State == State.Realtime) Log(StringResources.aNV(), StringResources.amG() + izePend[i].Value.Detail + StringResources.gx() + rt.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.aVU());
					// Due entries are removed whether injected or discarded, so each one is
					// handled exactly once.
					izePend.RemoveAt(i);
				}
			}
		}

		// Grafico: opciones de visualizacion
		private void ApplyVisOptions()
		{
			if (VisualLayer == null) return;
			VisualLayer.Options.UseBreakoutFilter = VisOS1; VisualLayer.Options.UseTrendFilter = VisS7; VisualLayer.Options.UseVolumeFilter = VisP12R; VisualLayer.Options.UseSpreadFilter = VisS42R; VisualLayer.Options.UseTimeFilter = VisP4; VisualLayer.Options.UseStopFilter = VisIZE;
			VisualLayer.Options.AllowLong = VisO5; VisualLayer.Options.AllowShort = VisFvg1; VisualLayer.Options.ShowStops = VisFvg5; VisualLayer.Options.ShowTargets = VisFvg15; VisualLayer.Options.ShowLevels = VisZonas; VisualLayer.Options.ShowStatus = VisAnalisis;
			// Math.Max clamps negative user values to zero before they reach the chart layer.
			VisualLayer.Options.LogSignals = VisFichas; VisualLayer.Options.LogFills = VisSelector; VisualLayer.Options.EnableAlerts = VisEtiquetas; VisualLayer.Options.FastPeriod = Math.Max(0, VisMaxFvg); VisualLayer.Options.SlowPeriod = Math.Max(0, VisMaxZonas);
			VisualLayer.Options.MaxDailyTrades = Math.Max(0, VisMaxFichas);
		}

		// Construye el frame del grafico a partir de la ultima lectura
		private void BuildVisual(SessionContext o)
		{
			// When the layer is missing or hidden, the frame is nulled so nothing stale gets
			// drawn.
			if (VisualLayer == null || !VisMostrar) { visFrame = null; return; }
			if (State == State.Historical)
			{
				// During the load a frame is built only for the last three bars of series 1. With
				// Count 1000, bar 996 returns and bar 997 builds. If the check throws, the build
				// goes ahead.
				try { if (CurrentBars[1] < BarsArray[1].Count - 3) return; } catch { }
			}
			// The footer prefers the last IZE route when it is non-empty and otherwise falls back
			// to the recorder's last line.
			try { VisualLayer.ShowMultiples = auto.AllowScaling; VisualLayer.Footer = izeRec != null ? (lastIzeRoute.Length > 0 ? lastIzeRoute : izeRec.LastLine) : StringResources.B(); visFrame = VisualLayer.BuildReport(o.CurrentTime, o, auto.SetupBook, auto, ChartLevelState, levels, izeRec != null ? izeRec.Strategy : null); }
			catch (Exception er) { visFrame = null; if (stepErrors < 5) Print(StringResources.aVu() + er.Message + StringResources.aVV()); }
		}

		/// <summary>
		/// Maps an entry tag to a short setup code by its prefix. The first matching prefix wins,
		/// so the order of the checks matters.
		/// </summary>
		private static string TradeShort(TradePosition t)
		{
			string k = t.EntryTag ?? StringResources.B();
			if (k.StartsWith(StringResources.aNV())) return StringResources.UN();
			if (k.StartsWith(StringResources.aNv())) return StringResources.Um();
			if (k.StartsWith(StringResources.aNW())) return StringResources.Un();
			if (k.StartsWith(StringResources.aNw())) return StringResources.Nz();
			if (k.StartsWith(StringResources.aNX())) return StringResources.sN();
			// For these two prefixes the status note picks between two codes, and for the next one
			// the trade side does.
			if (k.StartsWith(StringResources.aNx())) return t.StatusNote == StringResources.lH() ? StringResources.aNY() : StringResources.Uk();
			if (k.StartsWith(StringResources.aNy())) return t.StatusNote == StringResources.lH() ? StringResources.aNZ() : StringResources.UL();
			if (k.StartsWith(StringResources.aNz())) return t.Side >= 0 ? StringResources.Ul() : StringResources.anA();
			// An unrecognised tag is cut at the first Bs separator. If the separator is missing or
			// at position 0, the whole tag is returned.
			int sp = k.IndexOf(StringResources.Bs(), StringComparison.Ordinal);
			return sp > 0 ? k.Substring(0, sp) : k;
		}

		/// <summary>
		/// Returns the attempt number from a '|'-separated key whose first part is the Um code. For
		/// example, Um|x|3 gives 3. Any other shape, or a third part that is not an integer, gives
		/// 0.
		/// </summary>
		private static int AttemptOfKey(string key)
		{
			string[] p = (key ?? StringResources.B()).Split('|');
			int n;
			return p.Length > 2 && p[0] == StringResources.Um() && int.TryParse(p[2], out n) ? n : 0;
		}

		/// <summary>
		/// Picks the highest-ranked pattern among slots 1, 4, 12 and 15. A strict greater-than
		/// means ties keep the earlier slot. If slot 4 is Preparando (3) and slot 12 Confirmado
		/// (4), slot 12 wins. The result is null when every weight is 0.
		/// </summary>
		private static StatusReport KeptPattern(SessionContext o)
		{
			if (o == null || o.Calendar == null) return null;
			StatusReport first = null;
			int firstW = -1;
			foreach (int ti in new int[] { 1, 4, 12, 15 })
			{
				if (ti > 15) break;
				StatusReport p = o.Calendar.Slots[ti];
				// Empty slots, and slots whose footer equals the MM marker, are not candidates.
				if (p == null || p.Footer == StringResources.MM()) continue;
				int w = p.SetupPhase == MpSetupPhase.Confirmado ? 4 : p.SetupPhase == MpSetupPhase.Preparando ? 3 :
					(p.SetupPhase == MpSetupPhase.Preaviso && p.Side != MpPhaseState.Ninguna) ? 2 : p.SetupPhase == MpSetupPhase.Invalidado ? 1 : 0;
				if (w > firstW) { firstW = w; first = p; }
			}
			return firstW > 0 ? first : null;
		}

		// Plantilla CUATRO_SETUPS: fija el conjunto de setups y sesiones.
		private void ApplySetupTemplate()
		{
			// Only the CUATRO_SETUPS template overwrites the user's settings; any other template
			// leaves them untouched.
			if (PlantillaSetups != MpSetupPlantilla.CUATRO_SETUPS) return;
			OsvE1Opera = false; OsvFamilia = MpOsvFamilia.LEGACY; OsvEjecutor = MpOsvEjecutor.Ninguno;
			Ret2Patron1 = true; Patron4 = true; SetupV7 = true; SetupV7Ejecucion = MpEjecucion.Ambas; OneShotE1 = true;
			Ret2Setup4 = false; O5Rebreak = false; OsvE2Opera = false; P5Opera = false; P5Modo = MpP5Modo.OFF; Lr1Modo = MpLr1Modo.REGISTRO; IzeModo = MpIzeRegModo.REGISTRO;
			Horario = MpHorario.PorSesiones; SesionAsia = false; SesionEuropa = false; SesionAmerica = true;
			Escalado = false; SimMinimo1Contrato = false;
		}

		// Portfolio limpio: setups, filtros y OneShots en su estado base.
		private void ForceCleanPortfolio()
		{
			// Resets setup switches, filters and limits to a fixed base, including a single
			// simultaneous trade and no minimum score.
			SetupApertura = false; SetupApertura5 = false; ConfluenciaAperturaBloquea = false;
			Patron1 = true; Patron2 = false; Patron3 = false; Patron5 = false; Patron6 = false; Patron7 = false; Patron8 = false;
			Setup10 = false; SetupV2 = false; SetupV3 = false; SetupV3Ejecucion = MpEjecucion.Ninguna; SetupV4 = true;
			SetupV5 = false; SetupV5Ejecucion = MpEjecucion.Ninguna; SetupV6 = false; Ret2Setup3 = false;
			OneShotE2 = false; OneShotE3A = false; SetupMotor = false; MotorExigirCasillas = false;
			SetupVwap = false; SetupPoc = false; SetupZona = false; SetupRupturaTren = false; SetupRupturaEstructural = false; SetupReversion = false;
			SelectorComoFiltro = true; ScoreMinimo = 0;
			MaxSimultaneas = 1; ForwardOrdenesSim = false; FtPruebaMnq = false;
		}

		// Valores por defecto de los modos por setup.
		private void ModosDefaults()
		{
			// Six setups default to REAL and the remaining four to REGISTRO.
			ModoOS1 = ScModoSetup.REAL; ModoS7 = ScModoSetup.REAL; ModoP1R2 = ScModoSetup.REAL; ModoS4R2 = ScModoSetup.REAL;
			ModoP4S = ScModoSetup.REAL; ModoO5 = ScModoSetup.REAL; ModoIze = ScModoSetup.REGISTRO; ModoLr1 = ScModoSetup.REGISTRO; ModoOsvE1 = ScModoSetup.REGISTRO; ModoOsvE2 = ScModoSetup.REGISTRO;
		}

		/// <summary>
		/// Turning a setup on lifts OFF to REAL, and turning it off forces OFF. Otherwise the mode
		/// is kept, so an enabled setup in SIM stays in SIM.
		/// </summary>
		private static ScModoSetup ModoDeBool(ScModoSetup m, bool on)
		{
			if (on && m == ScModoSetup.OFF) return ScModoSetup.REAL;
			if (!on && m != ScModoSetup.OFF) return ScModoSetup.OFF;
			return m;
		}

		/// <summary>
		/// OFF takes precedence. A setup that does not operate only records. An operating setup
		/// keeps SIM or REAL and otherwise becomes REAL.
		/// </summary>
		private static ScModoSetup ModoDeOpera(ScModoSetup m, bool off, bool opera)
		{
			if (off) return ScModoSetup.OFF;
			if (!opera) return ScModoSetup.REGISTRO;
			return (m == ScModoSetup.SIM || m == ScModoSetup.REAL) ? m : ScModoSetup.REAL;
		}

		// Alinea los modos con los campos bool de cada setup.
		private void ModosReconcile()
		{
			ModoOS1 = ModoDeBool(os1Setup, OneShotE1);
			ModoS7 = ModoDeBool(s7Setup, SetupV7);
			ModoP1R2 = ModoDeBool(p1r2Setup, Ret2Patron1);
			ModoS4R2 = ModoDeBool(s4r2Setup, Ret2Setup4);
			ModoP4S = ModoDeBool(p4sSetup, Patron4);
			ModoO5 = ModoDeBool(o5Setup, O5Rebreak);
			// IZE and LR1 take their modes from their three-way settings rather than from a bool.
			ModoIze = ModoDeOpera(izeSetup, IzeModo == MpIzeRegModo.OFF, IzeModo == MpIzeRegModo.OPERA);
			ModoLr1 = ModoDeOpera(lr1Setup, Lr1Modo == MpLr1Modo.OFF, Lr1Modo == MpLr1Modo.OPERA);
			// The two OSV modes are copied as they are, with no bool to reconcile against.
			ModoOsvE1 = osvE1Setup;
			ModoOsvE2 = osvE2Setup;
		}

		/// <summary>
		/// Unknown or null ids return false and leave the default REAL. Two different ids share the
		/// s7 mode.
		/// </summary>
		private bool ModoOf(string id, out ScModoSetup m)
		{
			m = ScModoSetup.REAL;
			if (id == null) return false;
			if (id == StringResources.Nz()) { m = os1Setup; return true; }
			if (id == StringResources.sN() || id == StringResources.aop()) { m = s7Setup; return true; }
			if (id == StringResources.Uk()) { m = p1r2Setup; return true; }
			if (id == StringResources.UL()) { m = s4r2Setup; return true; }
			if (id == StringResources.Ul()) { m = p4sSetup; return true; }
			if (id == StringResources.Um()) { m = o5Setup; return true; }
			if (id == StringResources.UN()) { m = izeSetup; return true; }
			if (id == StringResources.Un()) { m = lr1Setup; return true; }
			if (id == StringResources.aVv()) { m = osvE1Setup; return true; }
			if (id == StringResources.aVW()) { m = osvE2Setup; return true; }
			return false;
		}

		// Motivo si el modo bloquea esa emision ahora; null si no la bloquea.
		internal string ModoBlock(TradeSetup sg, bool sim)
		{
			// A null setup, or one whose context code has no mode, is never blocked here.
			if (sg == null) return null;
			ScModoSetup m;
			string id = ContextCodes.GetContextCode(sg);
			if (!ModoOf(id, out m)) return null;
			if (m == ScModoSetup.OFF) return StringResources.aVw();
			if (m == ScModoSetup.REGISTRO) return StringResources.aVX(); // nunca operativo: solo registro
			// SIM mode lets the setup trade only on a simulation account.
			if (m == ScModoSetup.SIM && !sim) return StringResources.aVx(); // solo operativo si la cuenta es SIM
			return null; // operativo: lo decide el selector como siempre
		}

		// Envuelve el filtro de candidatos: un setup bloqueado por su modo no se opera.
		private void ModoGateSetup()
		{
			// Counters reset on each call. The previous predicate is captured, so the mode check
			// runs in front of it.
			modoRegN = 0; modoLastTxt = StringResources.B();
			if (auto == null) return;
			Func<TradeSetup, bool> prev = auto.AcceptCandidate;
			auto.AcceptCandidate = sg => {
				string reason = null;
				// An exception while checking the mode counts as no block, so the candidate passes
				// on to the earlier filter.
				try { reason = ModoBlock(sg, IsSimAccount()); } catch { reason = null; }
				if (reason != null)
				{
					modoRegN++; modoLastTxt = ContextCodes.GetContextCode(sg) + StringResources.Bs() + (sg.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.CbH() + reason + StringResources.aN();
					// Console output is capped at 50 lines in realtime, while modoRegN keeps
					// counting every block.
					if (State == State.Realtime && modoRegN <= 50) Print(StringResources.aqj() + modoLastTxt + StringResources.Cbh());
					return false;
				}
				// A null earlier predicate means the candidate is accepted once its mode allows
				// it.
				return prev == null || prev(sg);
			};
			// Prints each setup's mode once, together with whether the account is simulated and
			// whether real accounts are allowed.
			Print(StringResources.aVY() + os1Setup + StringResources.aVy() + s7Setup + StringResources.aVZ() + p1r2Setup + StringResources.aVz() + s4r2Setup + StringResources.avA() + p4sSetup + StringResources.ava() + o5Setup + StringResources.avB() + izeSetup + StringResources.avb() + lr1Setup + StringResources.avC() + osvE1Setup + StringResources.avc() + osvE2Setup + StringResources.aQP()
				+ (IsSimAccount() ? StringResources.aCj() : StringResources.aCN()) + (PermitirCuentaReal ? StringResources.B() : StringResources.avD()));
		}

		// --- CONTRATO: nombre del contrato actual por slot ---
		// Si todavia no hay Instrument en el arranque -> null.
		private string AutoContract(int m)
		{
			try
			{
				string mn = Instrument.MasterInstrument.Name ?? StringResources.CF();
				// Micro instruments are detected by the RR prefix on a name longer than two
				// characters, and they take names from the second table.
				bool mic = mn.StartsWith(StringResources.RR(), StringComparison.OrdinalIgnoreCase) && mn.Length > 2;
				string[] micRoot = { StringResources.CF(), StringResources.Cf(), StringResources.CG(), StringResources.Cg() };
				string[] micName = { StringResources.PY(), StringResources.xp(), StringResources.xq(), StringResources.xQ() };
				// An index m outside 0 to 3 throws, and the catch turns that into null.
				string root = mic ? micName[m] : micRoot[m];
				// An instrument without an expiry yields only the root, with no date suffix.
				if (Instrument.Expiry == DateTime.MinValue) return root;
				return root + StringResources.Bs() + Instrument.Expiry.ToString(StringResources.aUs(), CultureInfo.InvariantCulture);
			}
			catch { return null; }
		}

		private string MissingText()
		{
			List<string> bad = new List<string>();
			// Checks series 1 to 3 only; index 0 is the primary series.
			for (int s = 1; s < 4; s++) if (seriesMissing[s]) bad.Add(TrendSignalEngine.DefaultSymbols[s]);
			return bad.Count == 0 ? StringResources.B() : StringResources.avd() + string.Join(StringResources.Bt(), bad.ToArray());
		}

		// Conteo de montajes caidos = suma de los 3 flags `missing`.
		private int MissingCount()
		{
			int n = 0; for (int s = 1; s < 4; s++) if (seriesMissing[s]) n++;
			return n;
		}

		// Conversion hora del grafico (bar.Time) -> ET.
		private DateTime ToEt(DateTime t)
		{
			// Marking the time Unspecified lets ConvertTime take the source zone from the argument
			// and avoids the mismatch exception for Local or Utc kinds. On failure the time is
			// returned unchanged.
			try { return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), Globals.GeneralOptions.TimeZoneInfo, etTimeZone); }
			catch { return t; }
		}

		// ET desde el UTC del SO.
		private DateTime NowEt()
		{
			// If the Eastern conversion fails, this falls back to converting the local clock
			// through ToEt.
			try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, etTimeZone); }
			catch { return ToEt(DateTime.Now); }
		}
		private DateTime ToUtcFromEt(DateTime et)
		{
			// The fallback adds a fixed 4 hours; 440 assumes the same fixed offset in reverse.
			try { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(et, DateTimeKind.Unspecified), etTimeZone); }
			catch { return et.AddHours(4); } // fallback: EDT sin DST-awareness
		}
		private DateTime EtOf(DateTime utc)
		{
			try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), etTimeZone); }
			catch { return utc.AddHours(-4); }
		}

		// Zona horaria de negocio (trading): US Eastern. Si no se encuentra, la hora local.
		private static TimeZoneInfo FindEasternTz()
		{
			// Tries two zone ids in turn, then falls back to the machine's local zone.
			try { return TimeZoneInfo.FindSystemTimeZoneById(StringResources.acl()); } catch { }
			try { return TimeZoneInfo.FindSystemTimeZoneById(StringResources.acM()); } catch { }
			return TimeZoneInfo.Local;
		}

		/// <summary>
		/// Parses with invariant culture and returns def when the text is null or invalid. For
		/// example, "9:30" gives 09:30.
		/// </summary>
		private static TimeSpan ParseTime(string s, TimeSpan def) { TimeSpan t; return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t) ? t : def; }

		[XmlIgnore, Browsable(false)] public string LicenseId { get; set; } // legacy
		[XmlIgnore, Browsable(false)] public string LicenseKey { get; set; } // legacy
		[XmlIgnore, Browsable(false)] public bool OlvidarLicenciaGuardada { get; set; } // legacy
		/// <summary>
		/// True only on a backtest account, so automation starts on load only there.
		/// </summary>
		private bool AutoOnAlCargar() { return IsBacktestAccount(); } // solo arranca solo en cuenta de backtest
		[Browsable(false)] public bool AutomatizacionAlArrancar { get; set; } // legacy

		// ---- 02. Automatización ----
		[Display(Name = "Modo", Description = "Automatico: entra solo. ConConfirmacion: pide pulsar CONFIRMAR.", Order = 2, GroupName = "02. Automatización")]
		public MpAutoModo Modo { get; set; }
		[Display(Name = "Dirección", Description = "Largos + cortos, solo largos o solo cortos.", Order = 3, GroupName = "02. Automatización")]
		public MpDireccion Direccion { get; set; }
		[Display(Name = "Anticipación", Description = "Conservador: rechazo + vela de confirmación. Normal: la vela de rechazo. Agresivo: el toque de la zona si no la atraviesa.", Order = 4, GroupName = "02. Automatización")]
		public MpAnticipacion Anticipacion { get; set; }
	}
}
