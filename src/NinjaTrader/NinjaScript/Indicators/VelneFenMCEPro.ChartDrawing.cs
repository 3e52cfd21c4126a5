/*
 * Turns the indicator's computed state into NinjaTrader drawing objects and alerts: the train
 * labels, market-structure swings, the opening box and levels, scenario marks and levels, range
 * bounds, supply and demand zones, and the EMA overextension band. Each Draw method reads a
 * snapshot field (trainInfo, structInfo, openInfo, rangeInfo, zoneInfo, oscInfo) and either draws
 * objects under fixed tags through DText, DLine, DRect and the arrow helpers, or removes those
 * tags with RemoveD when its feature is off or its data is missing. Fields such as trbLabel,
 * sigShown, entryShownDir and prepSinceLocal carry anchors and shown marks from one call to the
 * next, so labels stay pinned instead of following every bar. DrawStructure and DrawZones remember
 * the tags they drew last time and remove any they did not draw again. ApplyLayers replays cached
 * draw actions to show or hide whole layers without recomputing, and DoAlerts limits repeated
 * alerts.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using VelneFenLib;
using Licensing;
using Trading3;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class VelneFenMCEPro : Indicator
	{
		#region Capas de dibujo: rendimiento y visibilidad por tipo

		/// <summary>
		/// Replays every cached draw action, or removes its object, according to TagVisible.
		/// layersDirty is cleared before the replay, so a layer change made while it runs leaves
		/// the flag set again.
		/// </summary>
		void ApplyLayers()
		{
			layersDirty = false;
			List<KeyValuePair<string, System.Action>> keys;
			HashSet<string> isTextKeys;
			// Both collections are copied under drawLock and then walked outside it, so the draw
			// actions do not run while the lock is held and writes to the cache cannot break the
			// enumeration.
			lock (drawLock)
			{
				keys = new List<KeyValuePair<string, System.Action>>(drawCache);
				isTextKeys = new HashSet<string>(drawIsText);
			}
			foreach (var kv in keys)
			{
				bool text = isTextKeys.Contains(kv.Key);
				if (TagVisible(kv.Key, text))
				{
					// A failing cached action is swallowed so that one bad object does not stop
					// the rest of the replay.
					try { kv.Value(); } catch { }
				}
				else
				{
					// Hidden tags leave the chart but stay in drawCache, so turning the layer back
					// on can redraw them from the cache.
					RemoveDrawObject(kv.Key);
				}
			}
		}

		/// <summary>Cambia las tres capas de dibujo en caliente y repinta (sin recalcular
		/// la lógica: ApplyLayers respeta el caché y sólo muestra/oculta).</summary>
		public void SetAnalysisLayers(bool analisis, bool etiquetas, bool fijo)
		{
			capaAnalisis = analisis;
			capaEtiquetas = etiquetas;
			panelFijo = fijo;
			// The flag marks the layers for ApplyLayers. Any exception from the repaint request is
			// ignored.
			layersDirty = true;
			try { ForceRefresh(); } catch { }
		}
		#endregion

		#region Dibujo en objetos DrawingTool (líneas, rectángulos de fondo, texto)

		// Fuente del indicador. Helpers cortos para dibujar texto.
		// Fuente de una etiqueta de texto, escalada por el ajuste del usuario
		// (EtiquetasTextoPct: 100 = tamaño por defecto).
		SimpleFont Fnt(double size) { return Fnt(size, false); }
		/// <summary>
		/// The size is scaled by EtiquetasTextoPct: size 8 at 150 gives a 12-point font, and at 100
		/// it stays 8.
		/// </summary>
		SimpleFont Fnt(double size, bool bold)
		{ return new SimpleFont(StringResources.atf(), size * EtiquetasTextoPct / 100.0){ Bold = bold }; }
		/// <summary>
		/// A second font face with the same scaling, never bold. It is used for the force bar so
		/// its block characters line up.
		/// </summary>
		SimpleFont FntC(double size) { return new SimpleFont(StringResources.Beq(), size * EtiquetasTextoPct / 100.0); }
		/// <summary>
		/// Clamps f to [0,1], scales it to tenths and rounds: 0.64 gives 6 full and 4 light blocks,
		/// and -0.2 gives 10 light ones. Math.Round rounds halves to even, so 0.25 gives 2 full
		/// blocks.
		/// </summary>
		static string ForceBar(double f)
		{
			int steps = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, f)) * 10.0);
			return new string('█', steps) + new string('░', 10 - steps);
		}

		/// <summary>
		/// Draws up to four train objects, each under its own tag: the status text at the train
		/// start, a state note, a force bar under the note, and a sloped level line.
		/// </summary>
		void DrawTrainLabels(DateTime tl, SignalState ev)
		{
			TrainInfo tr = trainInfo;
			SimpleFont fNoticia = Fnt(9, true);
			if (!MostrarTren || tr == null || !tr.Active)
			{
				// With the train hidden, missing or inactive, all four train tags are removed.
				foreach (var k in new[] { StringResources.bEh(), StringResources.Vz(), StringResources.bEi(), StringResources.bEI() }) RemoveD(k);
				return;
			}
			// The status text shows compression first, then a fixed text whenever a level is set,
			// and otherwise a broken or intact prefix followed by the direction suffix chosen by
			// the sign of Sequence.
			string drv = tr.Sequence > 0 ? StringResources.Cb() : (tr.Sequence < 0 ? StringResources.CB() : StringResources.eX());
			string status = tr.TrainState == MpTrainState.Compresion ? StringResources.Jg()
				: (tr.Level != 0 ? StringResources.bEJ()
				: ((tr.IsBroken ? StringResources.JF() : StringResources.Je()) + drv));
			Brush bias = tr.TrainState == MpTrainState.Compresion ? AtencionColor
				: (tr.Sequence > 0 ? ColorAlcista : (tr.Sequence < 0 ? ColorBajista : ColorNeutro));
			DText(StringResources.bEh(), false, status, tr.StartedAt, tr.Width, 10, bias, Fnt(8, true),
				TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);

			string nota = null; Brush notaCol = ColorNeutro;
			// The side is taken from the first nonzero of Level and Streak. Otherwise it is found
			// by comparing the entry with the band midpoint: Upper 110 and Lower 100 give 105, so
			// an entry at 106 sets sideShort. The note is anchored at the stop on that side and at
			// the target otherwise.
			bool sideShort = tr.Level != 0 ? tr.Level > 0 : (tr.Streak != 0 ? tr.Streak > 0 : ev.EntryPrice >= (tr.Upper + tr.Lower) / 2.0);
			double anchorY = sideShort ? ev.StopPrice : ev.TargetPrice;
			bool skipReasonIfReal = false;
			switch (tr.TrainState)
			{
				case MpTrainState.PresionTren: nota = StringResources.Jh(); notaCol = AtencionColor; break;
				case MpTrainState.SalidaVigilancia: nota = StringResources.JI(); notaCol = AtencionColor; break;
				case MpTrainState.RupturaSinFuerza: nota = sideShort ? StringResources.bEK() : StringResources.bEj(); notaCol = ColorNeutro; skipReasonIfReal = true; break;
				case MpTrainState.Ruptura: nota = tr.Anchor <= 0 ? (sideShort ? StringResources.bEL() : StringResources.bEk()) : StringResources.Jk();
					notaCol = tr.Anchor <= 0 ? (sideShort ? ColorComprar : ColorVender) : RetesteoColor; skipReasonIfReal = true; break;
				case MpTrainState.Retesteo: nota = StringResources.bEl(); notaCol = RetesteoColor; break;
				case MpTrainState.RetestConfirmado: nota = StringResources.Jl(); notaCol = sideShort ? ColorComprar : ColorVender; break;
				case MpTrainState.RupturaFalsa: nota = StringResources.HW(); notaCol = AtencionColor; break;
				case MpTrainState.Invalidado: nota = StringResources.fP(); notaCol = ColorNeutro; break;
			}
			if (nota != null)
			{
				// Time, price and side are captured only when the note text changes. While the
				// state holds, the note stays where it first appeared.
				if (nota != trbLabel) { trbLabel = nota; trbTime = tl; trbY = anchorY; trbUp = sideShort; }
				DText(StringResources.Vz(), false, nota, trbTime, trbY, trbUp ? 16 : -16, notaCol,
					fNoticia, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
			}
			else if (tr.Level == 0 && (tr.TrainState == MpTrainState.Dentro || tr.TrainState == MpTrainState.Compresion))
			{
				// The note is cleared only inside the band or in compression with no level. In
				// other states with no note, the last note stays on the chart.
				RemoveD(StringResources.Vz()); trbLabel = StringResources.B();
			}
			// The force bar sits 30 px from the anchor, beyond the note's 16. With Range 0.7 it
			// takes the buy or sell colour by side, with 0.5 the attention colour, and below 0.40
			// the neutral one.
			if (skipReasonIfReal && tr.Level != 0 && trbLabel.Length > 0)
			{
				DText(StringResources.bEI(), false, StringResources.bEM() + ForceBar(tr.Range), trbTime, trbY,
					trbUp ? 30 : -30, tr.Range >= 0.65 ? (trbUp ? ColorComprar : ColorVender)
					: (tr.Range >= 0.40 ? AtencionColor : ColorNeutro), FntC(8), TextAlignment.Center,
					Brushes.Transparent, Brushes.Transparent, 0);
			}
			else if (tr.Level == 0 || tr.TrainState == MpTrainState.RupturaFalsa || tr.TrainState == MpTrainState.Invalidado)
			{
				RemoveD(StringResources.bEI());
			}

			// The line ends at Midpoint at tl and starts Anchor minutes earlier, at least one, at
			// Midpoint − Pivot·ATR·Anchor. For example Midpoint 100, Pivot 0.5, ATR 4 and Anchor 3
			// give a start 3 minutes back at 94. Anchor 0 gives a flat one-minute line.
			if (tr.Level != 0 && !double.IsNaN(tr.Midpoint) && tr.Anchor >= 0)
			{
				DateTime t0 = tl.AddMinutes(-Math.Max(1, tr.Anchor));
				double t0v = tr.Midpoint - tr.Pivot * tf1.Atr.Value * tr.Anchor;
				DLine(StringResources.bEi(), false, t0, t0v, tl, tr.Midpoint, ColorNeutro, TrenNivelEstilo, TrenNivelGrosor);
			}
			else RemoveD(StringResources.bEi());
		}

		bool StructureVisible()
		{
			// Structure is hidden on minute charts of 15 minutes or more unless EstructuraEn15m is
			// set. If reading BarsPeriod throws, MostrarEstructura alone decides.
			try { return MostrarEstructura && (EstructuraEn15m || BarsPeriod.BarsPeriodType != BarsPeriodType.Minute || BarsPeriod.Value < 15); }
			catch { return MostrarEstructura; }
		}

		void DrawStructure(DateTime tl)
		{
			// keep collects the tags drawn on this pass, and the tags from the last pass that are
			// not in it are removed at the end.
			HashSet<string> keep = new HashSet<string>();
			MarketStructure info = structInfo;
			if (StructureVisible() && info != null)
			{
				int idx = 0;
				foreach (SwingPoint se in info.Points)
				{
					// Confirmed swings get numbered tags in list order. Every provisional swing
					// shares one tag, so each one overwrites the last and only the final
					// provisional swing shows.
					string t = se.IsProvisional ? StringResources.bEN() : (StringResources.bEm() + (idx++));
					bool bull = se.Label == StringResources.du() || se.Label == StringResources.dW();
					Brush c = se.IsProvisional ? ColorNeutro : (bull ? ColorAlcista : ColorBajista);
					DText(t, false, se.Label + (se.IsProvisional ? StringResources.Ce() : StringResources.B()),
						se.Time, se.Price, se.IsHigh ? 11 : -11, c, Fnt(8, !se.IsProvisional),
						TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
					keep.Add(t);
				}
				if (!double.IsNaN(info.BreakPrice))
				{
					// Phase 2 is drawn neutral. Otherwise a recent break is drawn faint and an
					// older one in the level colour.
					Brush c = info.BreakPhase == 2 ? ColorNeutro : (info.IsRecent ? ColorNeutroTenue : EstructuraNivelColor);
					// The break line starts at BreakTime, or three minutes before tl when the
					// break is not earlier than tl, so the line never has zero length.
					DateTime t0 = info.BreakTime < tl ? info.BreakTime : tl.AddMinutes(-3);
					DLine(StringResources.bEn(), false, t0, info.BreakPrice, tl, info.BreakPrice, c, EstructuraNivelEstilo, EstructuraNivelGrosor);
					// Phase 2 and phase 0 each have a fixed text; phase 1 adds a suffix chosen by
					// the sign of PreviousDirection, which also sets whether the label sits above
					// or below the line.
					string lbl = info.BreakPhase == 2 ? StringResources.bEP() : (info.BreakPhase == 1 ? (StringResources.bEo() + (info.PreviousDirection < 0 ? StringResources.ja() : StringResources.jA())) : StringResources.bEO());
					DText(StringResources.bEp(), false, lbl, tl, info.BreakPrice, info.PreviousDirection < 0 ? -10 : 10, c, Fnt(8, !info.IsRecent),
						TextAlignment.Right, Brushes.Transparent, Brushes.Transparent, 0);
					keep.Add(StringResources.bEn()); keep.Add(StringResources.bEp());
				}
			}
			// Tags from the previous pass that were not redrawn are removed, then stTags becomes
			// this pass's set.
			foreach (string tag in stTags) if (!keep.Contains(tag)) RemoveD(tag);
			stTags.Clear(); foreach (string tag in keep) stTags.Add(tag);
		}

		void DrawOpening(DateTime tl)
		{
			SessionState info = openInfo;
			string[] tags = { StringResources.bEQ(), StringResources.bEq(), StringResources.bER(), StringResources.bEr(), StringResources.bES(), StringResources.bEs() };
			// A missing stop price counts as no data, and all six opening tags are removed.
			if (!MostrarApertura || info == null || !info.Active || double.IsNaN(info.StopPrice))
			{
				foreach (string k in tags) RemoveD(k);
				return;
			}
			// The start is looked up in nqLocalByEt for the open time plus one minute, falling
			// back to tl. Drawing then begins one minute before that bar.
			DateTime t0; if (!nqLocalByEt.TryGetValue(info.OpenTime.AddMinutes(1), out t0)) t0 = tl;
			DateTime drawT0 = t0.AddMinutes(-1);
			// The box needs both the flag and a known high; otherwise only its tag is removed.
			if (info.IsFlagged && !double.IsNaN(info.HighPrice))
				DRect(StringResources.bEQ(), false, drawT0, info.HighPrice, tl, info.LowPrice, AperturaCajaColor, AperturaCajaColor, AperturaCajaOpacidad);
			else RemoveD(StringResources.bEQ());
			SimpleFont fStats = Fnt(8, true);
			DLine(StringResources.bEq(), false, drawT0, info.StopPrice, tl, info.StopPrice, AperturaColor, AperturaEstilo, AperturaGrosor);
			DLine(StringResources.bER(), false, drawT0, info.TargetPrice, tl, info.TargetPrice, AperturaColor, AperturaEstilo, AperturaGrosor);
			DText(StringResources.bEr(), false, StringResources.bET(), drawT0, info.StopPrice, 9, AperturaColor, fStats,
				TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
			DText(StringResources.bES(), false, StringResources.bEt(), drawT0, info.TargetPrice, -9, AperturaColor, fStats,
				TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);

			// Only these states show the title. In the others the title is removed and the
			// function returns early, leaving the box and the two lines drawn.
			bool active = info.OpenState == MpOpenState.PosibleRuptura || info.OpenState == MpOpenState.RupturaEnFormacion
				|| info.OpenState == MpOpenState.EsperarRetest || info.OpenState == MpOpenState.PrecioEnZona
				|| info.OpenState == MpOpenState.RetestConfirmado || info.OpenState == MpOpenState.Continuacion
				|| info.OpenState == MpOpenState.RupturaFalsa || info.OpenState == MpOpenState.Invalidado
				|| info.OpenState == MpOpenState.RangoEsperar;
			if (!active) { RemoveD(StringResources.bEs()); return; }
			// The title sits at OpenPrice when it is known, otherwise at the stop for Sequence ≥ 0
			// and at the target for negative Sequence, 22 px above or below by sign.
			double p = !double.IsNaN(info.OpenPrice) ? info.OpenPrice : (info.Sequence >= 0 ? info.StopPrice : info.TargetPrice);
			Brush c = info.OpenState == MpOpenState.RetestConfirmado ? (info.Sequence > 0 ? ColorComprar : ColorVender)
				: (info.OpenState == MpOpenState.RupturaFalsa || info.OpenState == MpOpenState.Invalidado ? ColorNeutro
				: info.OpenState == MpOpenState.RangoEsperar ? AperturaCajaColor : AvisoColor);
			string lbl = info.OpenState == MpOpenState.RetestConfirmado ? (info.Sequence > 0 ? StringResources.eI() : StringResources.eh()) : StringResources.B();
			DText(StringResources.bEs(), false, lbl + info.TitleText, tl, p, info.Sequence < 0 ? -22 : 22, c,
				Fnt(9, true), TextAlignment.Right, Brushes.Transparent, Brushes.Transparent, 0);
		}

		void DrawScenario(SignalState ev, ExecutionInfo x, DateTime tl)
		{
			SimpleFont fLab = Fnt(9, true);

			// Marks change only on a pass where x.IsSent is set and marks are enabled. ErrorText
			// carries the signal text that picks the colour and the prefix.
			if (MostrarMarcas && x.IsSent)
			{
				if (x.ErrorText.Length > 0)
				{
					bool isEntry = x.ErrorText == StringResources.Fy() || x.ErrorText == StringResources.FZ();
					// A positive OrderCount means long. With a zero count the sign of
					// Projection.Index decides, and a null Projection means short.
					bool isLong = x.OrderCount > 0 || (x.OrderCount == 0 && x.Projection != null && x.Projection.Index > 0);
					Brush mc = isEntry ? (isLong ? ColorComprar : ColorVender)
						: (x.ErrorText == StringResources.HV() ? ColorNeutro
						: (x.ErrorText == StringResources.Ht() || x.ErrorText.StartsWith(StringResources.Ht()) ? AvisoColor
						: (x.ErrorText.StartsWith(StringResources.IZ()) ? InfoColor
						: (x.ErrorText == StringResources.HW() ? AtencionColor
						: (x.OrderCount > 0 ? ColorAlcista : ColorBajista)))));
					string ml = x.ErrorText == StringResources.HV() ? StringResources.bEv()
						: (x.ErrorText.StartsWith(StringResources.Ht()) ? StringResources.hU()
						: (x.ErrorText.StartsWith(StringResources.IZ()) ? StringResources.bEV()
						: (isEntry ? (isLong ? StringResources.eI() : StringResources.eh()) : (x.ErrorText == StringResources.HW() ? StringResources.B() : (x.OrderCount > 0 ? StringResources.bEu() : StringResources.bEU())))));
					// Entry marks use max(12, ⅔·MarcaTamano) and others max(9, ½·MarcaTamano):
					// MarcaTamano 24 gives 16 and 12 points.
					SimpleFont fm = Fnt(isEntry ? Math.Max(12, MarcaTamano * 2 / 3) : Math.Max(9, MarcaTamano / 2), true);
					double comboRef = isLong ? ev.TargetPrice : ev.StopPrice;
					int markDy = (isLong ? -1 : 1) * (isEntry ? MarcaTamano + 10 : 30);
					// Both arrow tags are removed first, so at most one arrow direction is ever on
					// the chart.
					RemoveD(StringResources.bEW()); RemoveD(StringResources.bEw());
					if (isEntry)
					{
						double arrowRef = !double.IsNaN(x.NetPnl) ? x.NetPnl : ev.EntryPrice;
						// The arrow sits two ticks below the lower of the reference and the target
						// for longs, and two ticks above the higher of the reference and the stop
						// for shorts.
						if (isLong) DArrowUp(StringResources.bEW(), false, tl, Math.Min(arrowRef, ev.TargetPrice) - 2 * TickSize, mc);
						else DArrowDown(StringResources.bEw(), false, tl, Math.Max(arrowRef, ev.StopPrice) + 2 * TickSize, mc);
						entryShownDir = isLong ? 1 : -1;
					}
					else entryShownDir = 0;
					DText(StringResources.vg(), false, ml + x.ErrorText, tl, comboRef, markDy, mc, fm,
						TextAlignment.Center, Brushes.Transparent, Brushes.Black, isEntry ? 60 : 35);
					sigShown = x.ErrorText;
				}
				else if (x.Mode == MpExec.Ninguna || x.Mode == MpExec.Vigilar
					|| (x.Mode == MpExec.EsperarRetroceso && sigShown != StringResources.Ht()))
				{
					RemoveD(StringResources.vg()); RemoveD(StringResources.bEW()); RemoveD(StringResources.bEw()); sigShown = StringResources.B(); entryShownDir = 0;
				}
			}
			// An entry arrow lasts only while the mode stays confirmed. When it drops, the arrow
			// goes, and so does the text if it was an entry text.
			if (entryShownDir != 0 && x.Mode != MpExec.LongConfirmado && x.Mode != MpExec.ShortConfirmado)
			{
				RemoveD(StringResources.bEW()); RemoveD(StringResources.bEw()); entryShownDir = 0;
				if (sigShown == StringResources.Fy() || sigShown == StringResources.FZ()) { RemoveD(StringResources.vg()); sigShown = StringResources.B(); }
			}

			// LastBar -9 means there is no preparation zone. The zone's start stays fixed until
			// its kind changes, and clearing resets both values so the next zone is anchored
			// afresh.
			if (x.LastBar != -9 && !double.IsNaN(x.Bid))
			{
				// El inicio se mantiene clavado mientras dure ese trigger; cambia sólo
				// si cambia su sentido o no hay anclaje vigente.
				if (prepKindDrawn != x.LastBar || prepSinceLocal == DateTime.MinValue)
					prepSinceLocal = tl.AddMinutes(-1);
				prepKindDrawn = x.LastBar;
				Brush pc = x.LastBar > 0 ? ColorAlcista : (x.LastBar < 0 ? ColorBajista : AtencionColor);
				DRect(StringResources.vI(), false, prepSinceLocal, x.Ask, tl, x.Bid, Brushes.Transparent, pc, ZonaPreparacionOpacidad);
				string plbl = x.LastBar > 0 ? StringResources.bEY() : (x.LastBar < 0 ? StringResources.bEx() : StringResources.bEX());
				DText(StringResources.bEy(), false, plbl, prepSinceLocal, x.LastBar < 0 ? x.Ask : x.Bid, x.LastBar < 0 ? 9 : -9, pc,
					Fnt(8, true), TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
			}
			else { RemoveD(StringResources.vI()); RemoveD(StringResources.bEy()); prepKindDrawn = -9; prepSinceLocal = DateTime.MinValue; }

			// Without a preparation anchor the levels start ten minutes back.
			DateTime t0 = prepSinceLocal != DateTime.MinValue ? prepSinceLocal : tl.AddMinutes(-10);
			if (x.Mode == MpExec.LongConfirmado || x.Mode == MpExec.ShortConfirmado)
			{
				// El ancla se fija en la 1ª barra confirmada y NO persigue las barras nuevas.
				if (x.IsSent) confStartLocal = tl; // estado nuevo → desde esta barra
				// Without a stored confirmation start, the levels span only the last minute.
				t0 = confStartLocal == DateTime.MinValue ? tl.AddMinutes(-1) : confStartLocal;
			}
			Level(StringResources.vh(), x.Notional, t0, tl, ConfirmacionColor, ConfirmacionEstilo, ConfirmacionGrosor, StringResources.sJ(), fLab);
			// Passing NaN when MostrarLineas is off makes Level remove both the line and its
			// label.
			Level(StringResources.vi(), MostrarLineas ? x.Commission : double.NaN, t0, tl, InvalidacionColor, InvalidacionEstilo, InvalidacionGrosor, StringResources.anL(), fLab);
			Level(StringResources.vH(), MostrarLineas ? x.NetPnl : double.NaN, t0, tl, x.OrderCount > 0 ? ColorComprar : ColorVender, EntradaEstilo, EntradaGrosor, StringResources.B(), fLab);

			MarketSnapshot vw = ev.Snapshots[0];
			if (MostrarVwapNq && vw.IsTrendActive)
			{
				// The first matching prefix picks the relation text, and the Contains test is
				// checked last.
				string rel = x.TargetText.StartsWith(StringResources.IR()) ? StringResources.bec()
					: (x.TargetText.StartsWith(StringResources.bEZ()) ? StringResources.beC()
					: (x.TargetText.StartsWith(StringResources.bEz()) ? StringResources.beb()
					: (x.TargetText.StartsWith(StringResources.IS()) ? StringResources.beB()
					: (x.TargetText.StartsWith(StringResources.Is()) ? StringResources.bea()
					: (x.TargetText.Contains(StringResources.gs()) ? StringResources.beA() : StringResources.cW())))));
				DText(StringResources.vk(), false, rel, tl, vw.SmoothedMean, 0, VwapEtiquetaColor, fLab,
					TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
			}
			else RemoveD(StringResources.vk());

			// The route label appears only for the two GroupName prefixes, 26 px below the entry
			// when the VWAP is above it and 26 px above otherwise.
			if (x.GroupName.StartsWith(StringResources.Hw()) || x.GroupName.StartsWith(StringResources.beD()))
			{
				bool blocked = x.GroupName.StartsWith(StringResources.beD());
				bool vwapAbove = vw.SmoothedMean > ev.EntryPrice;
				DText(StringResources.vK(), false, blocked ? StringResources.beE() : StringResources.bed(), tl, ev.EntryPrice,
					vwapAbove ? -26 : 26, blocked ? RutaBloqueadaColor : RutaVwapColor,
					fLab, TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
			}
			else RemoveD(StringResources.vK());

			// Franja de sobreextensión sobre la EMA.
			MomentumReport osc = oscInfo;
			// The band spans from EMA + ExtensionAtr·ATR to EMA + ExtensionMuyAtr·ATR on the side
			// of DistanceSign. With EMA 100, ATR 2, sign +1 and multipliers 1.5 and 2.5 it covers
			// 103 to 105. Min and max keep the rectangle ordered when the sign is negative.
			if (osc != null && osc.DistanceBand >= 1 && tf3.Atr.Value > 0)
			{
				double ema5 = tf3.Ema.Preview(ev.EntryPrice);
				double atr5 = tf3.Atr.Value;
				double dist = osc.DistanceSign;
				double warm = ema5 + dist * ExtensionAtr * atr5;
				double hard = ema5 + dist * ExtensionMuyAtr * atr5;
				DRect(StringResources.vM(), false, tl.AddMinutes(-20), Math.Max(warm, hard), tl, Math.Min(warm, hard),
					Brushes.Transparent, SobreextensionColor, SobreextensionOpacidad);
				DText(StringResources.bee(), false, StringResources.beF(), tl.AddMinutes(-20), dist > 0 ? Math.Max(warm, hard) : Math.Min(warm, hard),
					dist > 0 ? 9 : -9, SobreextensionColor, Fnt(8), TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
			}
			else { RemoveD(StringResources.vM()); RemoveD(StringResources.bee()); }
		}

		// Línea de cada nivel desde la fecha de contexto hasta ahora.
		void Level(string tag, double price, DateTime from, DateTime to,
			Brush c, DashStyleHelper ds, int width, string label, SimpleFont f)
		{
			// A NaN price removes both the line and its label tag, which is the tag plus a fixed
			// suffix.
			if (double.IsNaN(price)) { RemoveD(tag); RemoveD(tag + StringResources.aLC()); return; }
			// A span that is empty or reversed is replaced by the last minute before to.
			if (to <= from) from = to.AddMinutes(-1);
			DLine(tag, false, from, price, to, price, c, ds, Math.Max(1, width));
			if (string.IsNullOrEmpty(label)) { RemoveD(tag + StringResources.aLC()); return; }
			DText(tag + StringResources.aLC(), false, label, to, price, 0, c, f, TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
		}

		void DrawRange(DateTime tl)
		{
			RangeSnapshot rz = rangeInfo;
			// With no range state or an unknown high, all four range tags are removed.
			if (!MostrarRango || rz == null || rz.State == RangeKind.Ninguno || double.IsNaN(rz.High))
			{
				RemoveD(StringResources.bef()); RemoveD(StringResources.beG()); RemoveD(StringResources.beg()); RemoveD(StringResources.beH());
				return;
			}

			Brush Teal = RangoColor;
			SimpleFont fR = Fnt(8, true);
			DLine(StringResources.bef(), false, rz.RangeStart, rz.High, tl, rz.High, Teal, RangoEstilo, RangoGrosor);
			DLine(StringResources.beG(), false, rz.RangeStart, rz.Low, tl, rz.Low, Teal, RangoEstilo, RangoGrosor);
			DText(StringResources.beg(), false, StringResources.KZ(), rz.RangeStart, rz.High, 9, Teal, fR, TextAlignment.Left,
				Brushes.Transparent, Brushes.Transparent, 0);
			DText(StringResources.beH(), false, StringResources.Kz(), rz.RangeStart, rz.Low, -9, Teal, fR, TextAlignment.Left,
				Brushes.Transparent, Brushes.Transparent, 0);
		}

		void DrawZones(DateTime now)
		{
			HashSet<string> keep = new HashSet<string>();
			if (MostrarZonas && zoneInfo != null)
			{
				foreach (ZoneRecord z in zoneInfo.Zones)
				{
					// For these two kinds, only the most relevant zone of each kind is drawn.
					// Zones tied for the highest relevance are all kept.
					if ((z.Kind == ScZoneType.SolicitudAlcista || z.Kind == ScZoneType.ObBajista)
						&& zoneInfo.Zones.Exists(o2 => !object.ReferenceEquals(o2, z) && o2.Kind == z.Kind
							&& o2.Relevance > z.Relevance)) continue;
					string t = StringResources.Vs() + z.Index; keep.Add(t); keep.Add(t + StringResources.aLC());
					Brush c = ZoneBrush(z);
					// Fresca con la opacidad completa; testeada/agotada se atenúan a ⅔ y ⅓.
					int fill = z.State == ScZoneState.Fresca ? ZonaOpacidad
						: (z.State == ScZoneState.Testeada ? Math.Max(5, ZonaOpacidad * 2 / 3)
						: Math.Max(4, ZonaOpacidad / 3));
					DRect(t, false, z.CreatedAt, z.Low, now, z.High, Brushes.Transparent, c, fill);
					if (MostrarEtiquetasZona)
					{
						string st = z.State == ScZoneState.Fresca ? StringResources.BNL()
							: (z.State == ScZoneState.Testeada ? StringResources.beI() : StringResources.beh());
						// The first character of the type text is kept as it is, and the rest is
						// lowercased with the invariant culture.
						string zk = z.TypeDescription(); zk = zk.Substring(0, 1) + zk.Substring(1).ToLowerInvariant();
						DText(t + StringResources.aLC(), false, st + zk, z.CreatedAt,
							z.Direction > 0 ? z.High : z.Low, z.Direction > 0 ? -8 : 8, c, Fnt(8),
							TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
					}
				}
			}
			// Tags of zones no longer drawn are removed, then zoneTags is replaced with this
			// pass's set.
			foreach (string tag in zoneTags) if (!keep.Contains(tag)) RemoveD(tag);
			zoneTags.Clear(); foreach (string tag in keep) zoneTags.Add(tag);
		}

		Brush ZoneBrush(ZoneRecord z)
		{
			// Ranks 1, -1, 2, 3 and 4 map to their colours, and any other rank uses the liquidity
			// colour.
			switch (SignalEngine.ZoneRank(z))
			{
				case 1: return ZonaDemandaColor;
				case -1: return ZonaOfertaColor;
				case 2: return ZonaObColor;
				case 3: return ZonaVolumenColor;
				case 4: return ZonaRechazoColor;
				default: return ZonaLiquidezColor;
			}
		}
		#endregion

		void DoAlerts(SignalState ev, ExecutionInfo x)
		{
			if (!AlertasActivas || !x.IsSent) return;
			bool confirmed = x.Mode == MpExec.LongConfirmado || x.Mode == MpExec.ShortConfirmado;
			bool preparing = x.Mode == MpExec.PrepararLong || x.Mode == MpExec.PrepararShort;
			// Confirmed modes always alert. Preparing modes alert only when AlertaPreparar is set,
			// and every other mode is skipped.
			if (!confirmed && (!preparing || !AlertaPreparar)) return;
			string key = x.Mode + StringResources.LA() + x.OrderCount;
			// The same mode and order count within 15 minutes of bar time is suppressed.
			if (key == lastAlertKey && (ev.EntryDate - lastAlertEt).TotalMinutes < 15) return;
			// The key and time are stored before the Realtime check, so historical bars update the
			// limit but never alert.
			lastAlertKey = key; lastAlertEt = ev.EntryDate;
			if (State != State.Realtime) return;
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			string msg = StringResources.bei() + x.Account + StringResources.a() + x.Broker
				+ (confirmed ? StringResources.B() : StringResources.beJ());
			// The sound file path is built under the NinjaTrader install folder from a fixed
			// subfolder and SonidoAlerta.
			string snd = System.IO.Path.Combine(NinjaTrader.Core.Globals.InstallDir, StringResources.BnL(), SonidoAlerta);
			Print(ev.EntryDate.ToString(StringResources.BQ(), inv) + StringResources.aqk() + msg);
			Brush bg = x.Mode == MpExec.LongConfirmado ? Brushes.DarkGreen
				: (x.Mode == MpExec.ShortConfirmado ? Brushes.DarkRed : Brushes.DimGray);
			// A visual alert carries the sound when AlertaSonido is set. Without a visual alert,
			// the sound plays on its own.
			if (AlertaVisual)
				Alert(StringResources.bej() + x.Mode, Priority.High, msg, AlertaSonido ? snd : StringResources.B(),
					0, bg, Brushes.White);
			else if (AlertaSonido) PlaySound(snd);
		}
	}
}
