/*
 * Builds read-only context readouts for the indicator: a fixed text strip on the chart and two
 * report sections written into a ScanReportBuilder. Mce23Draw and Mce23Cc both read the shared
 * fields now, last, gate and m23DecTxt, and Mce23Cc also reads view, p5, osv, rpc and the error
 * texts. EsDir and CvdDir turn the current record into direction codes (+1, -1, 0, or 9 for not
 * evaluable), and the report compares these codes to choose texts and colors. Mce23Cc calls Mce2Cc
 * last, which adds a section built from liquidityEngine's latest snapshot. Each drawing or
 * reporting method catches and discards every exception.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib.Auto;
using App.Protection;
using Indicators;
using Resources;
using Trading2;
using Trading3;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class VelneFenMCEPro : Indicator
	{
	#region Contexto ES/CVD · P5 · OSV · contexto en gráfico

		/// <summary>
		/// Mce2Cc reads this only when liquidityEngine is null, to choose between the OFF message
		/// and the message for the other modes.
		/// </summary>
		[Display(Name="Contexto ES/CVD (MCE)", Description="DISPLAY_AND_RECORD (por defecto): evalúa cada oportunidad del MCE con el MISMO evaluador del Auto y lo muestra en el Control Center; nunca emite órdenes · OFF.", Order=1, GroupName="21. Contexto ES/CVD · P5 · OSV (solo lectura)")]
		public ScCtxModo CtxModoMce { get; set; }

		/// <summary>
		/// The Range attribute limits the value to 1 through 50 percent in the property grid.
		/// </summary>
		[Display(Name="Contexto: umbral DN5 (%) (MCE)", Order=2, GroupName="21. Contexto ES/CVD · P5 · OSV (solo lectura)")]
		[Range(1, 50)]
		public double CtxUmbralDn5PctMce { get; set; }

		/// <summary>
		/// Mce23Cc prints the enum name through ToString at the start of the P5 line.
		/// </summary>
		[Display(Name="P5: modo mostrado (MCE)", Description="Siempre la señal y el stop estructural de P5: ORIGINAL · SOLO_FILTRO · SOLO_SALIDAS · VWAP_EMA9 (filtro EMA 9 5M + extensión ±2,7σ + salidas). Solo lectura.", Order=3, GroupName="21. Contexto ES/CVD · P5 · OSV (solo lectura)")]
		public MpP5Modo P5ModoMce { get; set; }

		[Display(Name="OSV E1 / E2 / E3_BASE (MCE)", Description="Estado del día de la familia One Shot del vídeo (solo lectura).", Order=4, GroupName="21. Contexto ES/CVD · P5 · OSV (solo lectura)")]
		public bool OsvMce { get; set; }

		/// <summary>
		/// When false, Mce23Draw deletes the strip on its next call instead of leaving the last one
		/// on the chart.
		/// </summary>
		[Display(Name="Contexto ES/CVD en el gráfico (MCE)", Description="Tira abajo a la izquierda con la lectura conjunta (valoración, ES, CVD con el precio, motivo) y aviso NO EVALUABLE. Solo lectura.", Order=5, GroupName="21. Contexto ES/CVD · P5 · OSV (solo lectura)")]
		public bool CtxEnGraficoMce { get; set; }

		/// <summary>
		/// Mce23Cc shows the account-limits line when this is true or when RpcFuenteMce is
		/// GUARDIAN.
		/// </summary>
		[Display(Name="Límites de la cuenta: activos (MCE)", Description="Los mismos límites que el Auto, COMPARTIDOS por todas las instancias de la cuenta. El MCE limita el riesgo de sus entradas al presupuesto disponible y no abre nada nuevo si la cuenta está bloqueada (lo abierto se sigue gestionando).", Order=1, GroupName="06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
		public bool RpcActivoMce { get; set; }

		// Tira de contexto abajo a la izquierda del gráfico (solo lectura).
		private void Mce23Draw()
		{
			// Any exception while building or drawing is swallowed, so the previous strip stays
			// visible and the caller continues.
			try
			{
				// The tag removed here is the same one drawn at the end, so only this strip is
				// deleted.
				if (!CtxEnGraficoMce || context == null)
				{
					RemoveDrawObject(StringResources.vq());
					return;
				}
				// In historical mode the strip is drawn only once the secondary series is within
				// its last three bars. For example, if BarsArray[1] has 1000 bars, it returns
				// while CurrentBars[1] is below 997. Real-time calls skip this check.
				if (State == State.Historical && CurrentBars != null && CurrentBars.Length > 1 && CurrentBars[1] < BarsArray[1].Count - 3)
					return;
				System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
				// Copies the shared references once, so each null check and the reads after it use
				// the same objects.
				SignalRecord contN = now, contL = last;
				// Joins four parts: the current ES/CVD reading, or a placeholder when now is null;
				// the last signal's time in invariant format, its setup, direction and detail; the
				// decision text if it is not empty; and the pending-entry count when the gate
				// holds any. A Direction of 0 gets the same label as a negative one.
				string txt = StringResources.bJr()
					+ (contN == null ? StringResources.bJS() : StringResources.BAr() + contN.StateFlag + StringResources.BAS() + contN.CvdState + (contN.CvdReason.Length > 0 ? StringResources.aM() + contN.CvdReason + StringResources.aN() : StringResources.B()) + StringResources.a() + contN.CvdAnchor)
					+ (contL == null ? StringResources.B() : StringResources.BL() + contL.SignalTime.ToString(StringResources.IF(), inv) + StringResources.Bs() + contL.Setup + StringResources.Bs() + (contL.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.LP() + contL.DetailText())
					+ (m23DecTxt.Length > 0 ? StringResources.bJs() + m23DecTxt : StringResources.B())
					+ (gate != null && gate.PendingEntries.Count > 0 ? StringResources.bJT() + gate.PendingEntries.Count : StringResources.B());
				// The color follows the last signal's State. Gainsboro means there is no signal,
				// green and red mark two specific states, silver covers two others, and goldenrod
				// covers every other state.
				System.Windows.Media.Brush brush = contL == null ? System.Windows.Media.Brushes.Gainsboro
					: contL.State == StringResources.BBa() ? System.Windows.Media.Brushes.MediumSeaGreen
					: contL.State == StringResources.BBB() ? System.Windows.Media.Brushes.IndianRed
					: contL.State == StringResources.BBb() || contL.State == StringResources.bP() ? System.Windows.Media.Brushes.Silver
					: System.Windows.Media.Brushes.Goldenrod;
				// Uses font size 10, a transparent outline and a black background at opacity 50.
				// Because the tag is fixed, each call replaces the previous strip instead of
				// adding another one.
				Draw.TextFixed(this, StringResources.vq(), txt, TextPosition.BottomLeft, brush, new SimpleFont(StringResources.aUW(), 10), System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Black, 50);
			}
			catch { }
		}

		/// <summary>
		/// Matches setup ids by exact string equality. A null id returns null, and an unknown id is
		/// returned unchanged as its own display name.
		/// </summary>
		private static string CtxSetupName(string id)
		{
			if (id == null) return id;
			if (id == StringResources.Nz()) return StringResources.sm();
			if (id == StringResources.sN()) return StringResources.bJt();
			if (id == StringResources.Uk()) return StringResources.bJU();
			if (id == StringResources.UL()) return StringResources.bJu();
			if (id == StringResources.Ul()) return StringResources.bJV();
			if (id == StringResources.Um()) return StringResources.bJv();
			if (id == StringResources.aPK()) return StringResources.bJW();
			if (id == StringResources.aVv()) return StringResources.bJw();
			if (id == StringResources.aVW()) return StringResources.bJX();
			if (id == StringResources.UN()) return StringResources.bJx();
			if (id == StringResources.Un()) return StringResources.bJY();
			return id;
		}

		// +1/-1/0/9 (9 = no evaluable)
		private static int CvdDir(SignalRecord n)
		{
			// A null CvdState is swapped for a default text before matching. Two exact values map
			// to +1 and -1, and a prefix match or one specific value maps to 0. Anything else, or
			// a null record, returns 9.
			if (n == null) return 9;
			string h = n.CvdState ?? StringResources.B();
			if (h == StringResources.bJy()) return 1;
			if (h == StringResources.bJZ()) return -1;
			if (h.StartsWith(StringResources.bJz(), StringComparison.Ordinal) || h == StringResources.bjA()) return 0;
			return 9;
		}

		/// <summary>
		/// Only three exact StateFlag values produce +1, -1 or 0. Any other flag, or a null record,
		/// returns 9, and callers treat 9 as not evaluable.
		/// </summary>
		private static int EsDir(SignalRecord n)
		{
			if (n == null) return 9;
			if (n.StateFlag == StringResources.Cb()) return 1;
			if (n.StateFlag == StringResources.CB()) return -1;
			if (n.StateFlag == StringResources.StringAt6095()) return 0;
			return 9;
		}

		/// <summary>
		/// AddLine calls run in display order. This section ends by calling Mce2Cc, so the
		/// liquidity section always comes after it, unless an exception stops it first.
		/// </summary>
		private void Mce23Cc(ScanReportBuilder b)
		{
			if (b == null) return;
			try
			{
				System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
				b.AddSection(StringResources.bja());
				SignalRecord contN = now, contL = last;
				// Three cases: no context at all, a context without a current record, or the full
				// breakdown below.
				if (context == null)
				{
					b.AddLine(StringResources.bjB(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(5, StringResources.MM()), StringResources.bjb()), 5);
				}
				else if (contN == null)
				{
					b.AddLine(StringResources.bjB(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(5, StringResources.bZ()), StringResources.bjC()), 5);
				}
				else
				{
					int esD = EsDir(contN), cvdD = CvdDir(contN); // +1/-1/0/9
					// Trend direction from view, or 0 when view is null. It is compared with the
					// ES code below to mark agreement.
					int cvdRss = view != null ? view.TrendDirection : 0;
					string valT = contN.State == StringResources.BBa() ? StringResources.Cb() : contN.State == StringResources.BBB() ? StringResources.CB() : contN.State == StringResources.BBb() ? StringResources.BBb() : contN.State;
					// Maps the record's State to a color: the first state gives 1, the second 3,
					// the third 5, and any other state gives 2. Any other state also shows its raw
					// text, as valT does.
					int valC = contN.State == StringResources.BBa() ? 1 : contN.State == StringResources.BBB() ? 3 : contN.State == StringResources.BBb() ? 5 : 2;
					// When ES is not evaluable, the raw StateFlag is shown in lower case between
					// two resource texts.
					string esT = esD == 1 ? StringResources.CH() : esD == -1 ? StringResources.Ch() : esD == 0 ? StringResources.bjD() : StringResources.bjc() + contN.StateFlag.ToLowerInvariant() + StringResources.aN();
					string cvT = cvdD == 1 ? StringResources.bjf() : cvdD == -1 ? StringResources.bjF() : contN.CvdState == StringResources.bjA() ? StringResources.bje() : cvdD == 0 ? StringResources.bjE() : StringResources.bjd();
					b.AddLine(StringResources.bjB(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(valC, valT) + StringResources.bjG() + esT + StringResources.F(), StringResources.bjg() + cvT + StringResources.F()), valC);
					// Empty when ES is not evaluable or the trend is 0. Otherwise it shows
					// agreement when the codes match, a neutral note when ES is 0, and
					// disagreement in the remaining cases.
					string esRel = esD == 9 || cvdRss == 0 ? StringResources.B() : esD == cvdRss ? StringResources.bjI() : esD == 0 ? StringResources.bjh() : StringResources.bjH();
					string esLine = esD == 1 ? StringResources.Ek() : esD == -1 ? StringResources.EK() : esD == 0 ? StringResources.Ii() : contN.StateFlag;
					// Uses the structure text, plus a VWAP note when IsVwap is not empty. If there
					// is no structure text, it falls back to References.
					string esDet = contN.IsStructure.Length > 0
						? contN.IsStructure + (contN.IsVwap.Length > 0 ? StringResources.amM() + contN.IsVwap.ToLowerInvariant() + StringResources.bjJ() : StringResources.B())
						: contN.References;
					// Line color: 5 when not evaluable and 2 when neutral. When the trend is 0 or
					// matches, up gives 1 and down gives 3, and any mismatch gives 3. For example,
					// esD=+1 with cvdRss=-1 gives 3, and esD=+1 with cvdRss=+1 gives 1.
					b.AddLine(StringResources.bji(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(esD == 1 ? 1 : esD == -1 ? 3 : esD == 0 ? 2 : 5, esLine) + esRel, esDet), esD == 9 ? 5 : esD == 0 ? 2 : (cvdRss == 0 || esD == cvdRss) ? (esD > 0 ? 1 : 3) : 3);
					string cvdLine = cvdD == 1 ? StringResources.bIP() : cvdD == -1 ? StringResources.bIo() : contN.CvdState == StringResources.bjA() ? StringResources.bjA() : cvdD == 0 ? StringResources.bjj() : StringResources.asf();
					// When CVD is not evaluable, this shows the reason or a default text.
					// Otherwise it shows a state lead, DN5 as a percent (0.034 becomes 3.4 before
					// formatting), the CVD value and an anchor marker. NaN values are left out.
					string cvdDet = cvdD == 9 ? (contN.CvdReason.Length > 0 ? contN.CvdReason : StringResources.bjm()) + StringResources.bjN()
						: (cvdD != 0 ? StringResources.bjL() : contN.CvdState == StringResources.bjA() ? StringResources.bjk() : StringResources.bjK())
							+ (double.IsNaN(contN.Dn5) ? StringResources.B() : StringResources.bjl() + (contN.Dn5 * 100.0).ToString(StringResources.aib(), inv) + StringResources.aWJ())
							+ (double.IsNaN(contN.Cvd) ? StringResources.B() : StringResources.BAS() + contN.Cvd.ToString(StringResources.wJ(), inv))
							+ (contN.CvdAnchor.Contains(StringResources.bQ()) ? StringResources.bjM() : StringResources.B());
					b.AddLine(StringResources.bjn(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(cvdD == 1 ? 1 : cvdD == -1 ? 3 : cvdD == 0 ? 2 : 5, cvdLine), cvdDet), cvdD == 1 ? 1 : cvdD == -1 ? 3 : cvdD == 0 ? 2 : 5);
					// Close and RTH VWAP are compared only when both are numbers. Otherwise the
					// line shows a placeholder next to References.
					if (!double.IsNaN(contN.IsVwapRth) && !double.IsNaN(contN.IsClose))
					{
						// A difference of 1.0 or less either way counts as level (color 2); above
						// gives 1 and below gives 3. For example, a close of 5012.5 against a VWAP
						// of 5011.0 is 1.5 above, so color 1, while a difference of -0.8 counts as
						// level.
						double hstDif = contN.IsClose - contN.IsVwapRth; bool hstPar = Math.Abs(hstDif) <= 1.0;
						b.AddLine(StringResources.bjO(), MarkupText.JoinField(hstPar ? MarkupText.TagText(2, StringResources.bjo()) : hstDif > 0 ? MarkupText.TagText(1, StringResources.Rg()) : MarkupText.TagText(3, StringResources.RG()), StringResources.BBA() + R2(contN.IsClose) + StringResources.bjP() + R2(contN.IsVwapRth) + StringResources.a() + hstDif.ToString(StringResources.ahS(), inv) + StringResources.Hf()), hstPar ? 2 : hstDif > 0 ? 1 : 3);
					}
					else
					{
						b.AddLine(StringResources.bjO(), MarkupText.JoinField(StringResources.asf(), contN.References), 5);
					}
					if (contN.Divergence.Length > 0)
					{
						b.AddLine(StringResources.BBd(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(2, StringResources.bjp()) + contN.Divergence, StringResources.bjQ() + contN.KnownDivergence), 2);
					}
					string trTx; int trC;
					// Combined reading. If either code is 9, the line is not evaluable (color 5),
					// and the text names ES when ES is the missing one. Equal non-zero codes are
					// aligned and take the color of that direction. For example, esD=-1 and
					// cvdD=-1 give color 3.
					if (esD == 9 || cvdD == 9)
					{
						trTx = StringResources.bjq() + (esD == 9 ? StringResources.bjr() : StringResources.bjR()) + StringResources.bjS();
						trC = 5;
					}
					else if (esD != 0 && cvdD == esD)
					{
						trTx = StringResources.bjs() + (esD > 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.F();
						trC = esD > 0 ? 1 : 3;
					}
					else if (esD != 0 && cvdD == -esD)
					{
						// ES and CVD point in opposite directions, for example +1 against -1. This
						// is shown as neutral color 2.
						trTx = StringResources.bjT(); trC = 2;
					}
					else
					{
						// Covers the remaining cases, where ES is 0 or ES has a direction while
						// CVD is 0. Both get color 2, and the text depends on which of the two is
						// neutral.
						trTx = StringResources.bjt() + (esD == 0 ? StringResources.bju() : StringResources.bjU()) + StringResources.F(); trC = 2;
					}
					b.AddLine(StringResources.bjV(), MarkupText.JoinField(trTx, StringResources.bjv()), trC);
					// One row per setup, classified by the layer that Mce23CapaOf returns.
					foreach (string setup in CtxSetupRows)
					{
						ScCtxCapa capa = Mce23CapaOf(setup);
						// isSrc is true for four layers and gateOp for five. ES_CVD and the two
						// EXIGIR_ES flow layers belong to both, so their texts are joined with a
						// separator. REGISTRO and INFORMATIVO instead get one fixed text.
						bool isSrc = capa == ScCtxCapa.CVD || capa == ScCtxCapa.ES_CVD
							|| capa == ScCtxCapa.EXIGIR_ES_FLUJO_NQ || capa == ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS;
						bool gateOp = capa == ScCtxCapa.ES || capa == ScCtxCapa.ES_CVD
							|| capa == ScCtxCapa.EXIGIR_ES || capa == ScCtxCapa.EXIGIR_ES_FLUJO_NQ
							|| capa == ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS;
						string gateTxt = capa == ScCtxCapa.REGISTRO || capa == ScCtxCapa.INFORMATIVO
							? StringResources.bjX()
							: (gateOp ? StringResources.bjW() : string.Empty)
								+ (gateOp && isSrc ? StringResources.DI() : string.Empty)
								+ (isSrc ? StringResources.bjw() : string.Empty);
						LogRow evG = null;
						// evG stays null when there is no gate or no log row for this setup.
						if (gate != null) gate.LogByKey.TryGetValue(setup, out evG);
						// Layers outside isSrc get a fixed color-5 label, and a missing row gets
						// plain text. When a row exists, the CVD code is compared with the row's
						// Direction: equal gives 1, opposite gives 3, and CVD 0 gives 2. For
						// example, Direction -1 with cvdD -1 gives 1.
						string estT = !isSrc ? MarkupText.TagText(5, StringResources.bjx())
							: evG == null ? StringResources.bjY()
							: cvdD == 9 ? MarkupText.TagText(5, StringResources.bjy())
							: (cvdD == evG.Direction ? MarkupText.TagText(1, StringResources.bKA()) : cvdD == -evG.Direction ? MarkupText.TagText(3, StringResources.bjz()) : MarkupText.TagText(2, StringResources.bjZ())) + StringResources.bKa() + (evG.Direction > 0 ? StringResources.bD() : StringResources.bc());
						string evLin = evG == null ? string.Empty : StringResources.aOX() + evG.Time.ToString(StringResources.aQs(), inv) + StringResources.Bs() + (evG.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Ee() + evG.Decision;
						// Row color is 0 without a log row, 1 or 3 for two specific Decision
						// values, and 2 for any other decision.
						b.AddLine(setup + StringResources.bhw() + CtxSetupName(setup),
							MarkupText.JoinField(MarkupText.TagTextWithPrefix(isSrc ? 4 : 5, isSrc ? StringResources.bKb() : StringResources.bKB()) + gateTxt, estT + evLin),
							evG == null ? 0 : evG.Decision == StringResources.BaN() ? 1 : evG.Decision == StringResources.Ban() ? 3 : 2);
					}
					// Raw one-line dump of the current record's flag, references, CVD state,
					// reason and anchor.
					b.AddLine(MarkupText.MarkPrefixed(StringResources.bKC()), StringResources.BBA() + contN.StateFlag + (contN.References.Length > 0 ? StringResources.aM() + contN.References + StringResources.aN() : string.Empty) + StringResources.BAS() + contN.CvdState + (contN.CvdReason.Length > 0 ? StringResources.aM() + contN.CvdReason + StringResources.aN() : string.Empty) + StringResources.a() + contN.CvdAnchor);
				}
				if (contL != null)
				{
					// The last signal is shown twice, as this colored summary and the prefixed
					// detail line below. Both take their color from SignalScore.ScoreOf(State).
					b.AddLine(StringResources.tl(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(SignalScore.ScoreOf(contL.State), contL.SignalTime.ToString(StringResources.IF(), inv) + StringResources.ku()) + contL.Setup + StringResources.a() + (contL.Direction > 0 ? StringResources.bD() : StringResources.bc()), StringResources.bKc() + contL.State.ToLowerInvariant() + StringResources.bKD()), SignalScore.ScoreOf(contL.State));
				}
				if (contL != null)
				{
					b.AddLine(MarkupText.MarkPrefixed(StringResources.bKd()), contL.SignalTime.ToString(StringResources.IF(), inv) + StringResources.aqk() + contL.Setup + StringResources.a() + (contL.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Ee() + contL.DetailText() + StringResources.bKE(), SignalScore.ScoreOf(contL.State));
				}
				// Added only when the last signal carries divergence text; always neutral color 2.
				if (contL != null && contL.Divergence.Length > 0)
				{
					b.AddLine(MarkupText.MarkPrefixed(StringResources.BBd()), contL.Divergence + StringResources.BBE() + contL.KnownDivergence + StringResources.aN(), 2);
				}
				if (p5 != null)
				{
					var basB = m23P5Base;
					var ultB = m23P5Last;
					// NaN close or EMA9 values show a placeholder instead of a number.
					b.AddLine(MarkupText.MarkPrefixed(StringResources.bKe()), P5ModoMce.ToString() + StringResources.bKF() + (double.IsNaN(p5.Aggregator.LastClose) ? StringResources.It() : p5.Aggregator.LastClose.ToString(StringResources.Bq(), inv)) + StringResources.BAn() + (double.IsNaN(p5.Aggregator.Ema9) ? StringResources.It() : p5.Aggregator.Ema9.ToString(StringResources.Bq(), inv)));
					if (basB != null)
					{
						// A positive Rank picks the first direction label; zero or negative picks
						// the other.
						b.AddLine(MarkupText.MarkPrefixed(StringResources.bKf()), (basB.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.su() + basB.Entry.ToString(StringResources.Bq(), inv) + StringResources.bKG() + basB.Risk.ToString(StringResources.Bq(), inv) + StringResources.bKg() + basB.Detail);
					}
					if (ultB != null)
					{
						// Color 1 when the last P5 record was triggered, 2 otherwise.
						b.AddLine(MarkupText.MarkPrefixed(StringResources.bKH()), ultB.Decision + (ultB.Reason.Length > 0 ? StringResources.a() + ultB.Reason : string.Empty), ultB.Triggered ? 1 : 2);
					}
				}
				// OSV de hoy.
				if (osv != null)
				{
					b.AddLine(MarkupText.MarkPrefixed(StringResources.ast()), osv.GetStatus());
				}
				// Guardián de Límites: el MCE solo lee y muestra el estado.
				if (RpcActivoMce || RpcFuenteMce == ScRpcFuente.GUARDIAN)
				{
					// rpc is read once into rM. A null holding gives a fixed message with color 0.
					Holding rM = rpc;
					// Formats values in invariant culture with a suffix, and turns NaN into the
					// placeholder.
					Func<double, string> dMce = v => double.IsNaN(v) ? StringResources.It() : v.ToString(StringResources.BR(), inv) + StringResources.Ls();
					// Color 3 when Label is not empty, otherwise 2 when Notes is not empty,
					// otherwise 1. Summary messages are added only when Summary exists and reports
					// Unknown.
					b.AddLine(MarkupText.MarkPrefixed(StringResources.aWB() + (RpcFuenteMce == ScRpcFuente.GUARDIAN ? StringResources.BaO() : string.Empty)), rM == null
						? StringResources.bKI()
						: StringResources.Baa() + dMce(rM.Ask) + StringResources.gx() + dMce(rM.Venue.MaxLoss) + StringResources.BaB() + dMce(rM.Bid)
							+ StringResources.afc() + dMce(rM.ExitPrice) + StringResources.Bt() + rM.Venue.DrawdownMode + StringResources.Bs() + rM.Venue.DrawdownCalc + StringResources.Bab() + dMce(rM.Price)
							+ StringResources.aM() + rM.OpenQuantity + StringResources.BAz() + rM.ClosedQuantity + StringResources.BaC() + rM.Ordinal + StringResources.Bac() + rM.Describe()
							+ StringResources.bKh()
							+ (rM.Comment.Length > 0 ? rM.Comment : StringResources.aID())
							+ (rM.Settlement == null ? string.Empty : StringResources.Bae() + rM.Settlement.Reference)
							+ (rM.Summary == null || !rM.Summary.Unknown ? string.Empty : StringResources.BaF() + string.Join(StringResources.Baf(), rM.Summary.Messages.ToArray()))
							+ (m23GuardTxt.Length > 0 ? StringResources.BaG() + m23GuardTxt : string.Empty)
							+ (rM.Notes.Length > 0 ? StringResources.BaF() + rM.Notes : string.Empty),
					rM == null ? 0 : rM.Label.Length > 0 ? 3 : rM.Notes.Length > 0 ? 2 : 1);
				}
				if (gate != null)
				{
					// An empty list of active items shows a fallback text. The line also carries
					// MinWaitBars, the pending count and the gate summary.
					string actMce = Mce23Activos();
					b.AddLine(MarkupText.MarkPrefixed(StringResources.asu()),
						(actMce.Length > 0 ? StringResources.StringAt6076() + actMce + StringResources.aps() : StringResources.bKi()) + StringResources.Baj() + gate.MinWaitBars + StringResources.bKJ() + gate.PendingEntries.Count + StringResources.a() + gate.Summary() + StringResources.BPd());
					// Lines follow the order of KnownCodes, and codes with no log row are skipped.
					// Colors use the same Decision mapping as the setup rows, but there is no 0
					// case because a row always exists here.
					foreach (string s in ContextCodes.KnownCodes)
					{
						LogRow ev;
						if (!gate.LogByKey.TryGetValue(s, out ev)) continue; // sin lectura
						b.AddLine(MarkupText.MarkPrefixed(s + StringResources.a() + Mce23CapaOf(s)),
							ev.Time.ToString(StringResources.aQs(), inv) + StringResources.Bs() + (ev.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + ev.Decision + StringResources.a() + ev.Reason + StringResources.Ee() + ev.Effect,
							ev.Decision == StringResources.BaN() ? 1 : ev.Decision == StringResources.Ban() ? 3 : 2);
					}
				}
				// Any stored context error is shown in color 3.
				if (contextError.Length > 0)
				{
					b.AddLine(StringResources.bKj(), contextError, 3);
				}
				// This runs inside the try block, so an exception earlier in this method also
				// skips the liquidity section.
				Mce2Cc(b);
			}
			catch { }
		}
		#endregion

		/// <summary>
		/// Maps source state to a color code: null and NO_CONFIGURADO give 5, OK gives 1, PARCIAL
		/// gives 2, and any other state, including CADUCADO, gives 3.
		/// </summary>
		private static int SrcColor(DataSource x)
		{
			if (x == null) return 5;
			if (x.State == ScSrcState.OK) return 1;
			if (x.State == ScSrcState.PARCIAL) return 2;
			if (x.State == ScSrcState.NO_CONFIGURADO) return 5;
			return 3;
		}

		/// <summary>
		/// Picks a short badge for the state. Null and unlisted states share the text that other
		/// lines use for unavailable.
		/// </summary>
		private static string SrcBadge(DataSource x)
		{
			if (x == null) return StringResources.asf();
			if (x.State == ScSrcState.OK) return StringResources.bKk();
			if (x.State == ScSrcState.PARCIAL) return StringResources.bQ();
			if (x.State == ScSrcState.CADUCADO) return StringResources.Tp();
			if (x.State == ScSrcState.NO_CONFIGURADO) return StringResources.bKK();
			return StringResources.asf();
		}

		void Mce2Cc(ScanReportBuilder b)
		{
			if (b == null) return;
			try
			{
				System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
				b.AddSection(StringResources.bKL());
				// With no engine, this writes a single line whose text depends on whether the mode
				// is OFF, and stops.
				if (liquidityEngine == null)
				{
					b.AddLine(StringResources.Uj(),
						CtxModoMce == ScCtxModo.OFF ? StringResources.MM() : StringResources.bKl(),
						0);
					return;
				}
				SessionRow l = liquidityEngine.LastSnapshot;
				if (l == null) { b.AddLine(StringResources.Uj(), StringResources.bKM(), 0); return; }
				// Stale only when the engine is live and the snapshot is over 90 seconds old in
				// UTC; for example, a snapshot taken 105 seconds ago is stale. Snapshots from an
				// engine that is not live are never marked stale.
				bool stale = liquidityEngine.IsLive && (DateTime.UtcNow - l.TimestampUtc).TotalSeconds > 90.0;
				b.AddLine(StringResources.bKm(),
					MarkupText.JoinField(MarkupText.TagTextWithPrefix(stale ? 2 : 1, l.CutoffNy.ToString(StringResources.IF(), inv) + StringResources.ku()), stale ? StringResources.bKn() : StringResources.bKN()),
					stale ? 2 : 1);
				int qES = l.DirNq, qCV = l.DirEs;
				// Both snapshot directions use the +1/-1/0/9 codes, and 9 in either makes the
				// reading not evaluable (color 5). Both up gives 1 and both down gives 3. Every
				// other combination, including both 0, gives 2, though both 0 has its own text.
				bool qOk = qES != 9 && qCV != 9;
				string qTxt = !qOk ? StringResources.bKp()
					: qES == qCV && qES > 0 ? StringResources.bKP()
					: qES == qCV && qES < 0 ? StringResources.bKo()
					: qES == 0 && qCV == 0 ? StringResources.hY()
					: StringResources.bKO();
				int qC = !qOk ? 5
					: qES == qCV && qES > 0 ? 1
					: qES == qCV && qES < 0 ? 3
					: 2;
				// Label for a direction code, with 9 getting its own text.
				Func<int, string> mDir = x => x == 9 ? StringResources.blQ() : x > 0 ? StringResources.CH() : x < 0 ? StringResources.Ch() : StringResources.blp();
				b.AddLine(StringResources.bKQ(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(qC, qTxt), StringResources.bC() + mDir(qES) + StringResources.bKq() + mDir(qCV) + StringResources.bKR()), qC);
				// Color 1 only when both price sources are OK. Otherwise the line lists each
				// non-empty source detail and uses color 3.
				bool fOk = l.NqPriceSource.State == ScSrcState.OK && l.EsPriceSource.State == ScSrcState.OK;
				b.AddLine(StringResources.bKr(),
					MarkupText.JoinField(MarkupText.TagText(SrcColor(l.NqPriceSource), StringResources.bKS() + l.NqPriceSource.StatusText())
					+ StringResources.bHi()
					+ MarkupText.TagText(SrcColor(l.EsPriceSource), StringResources.bKs() + l.EsPriceSource.StatusText()),
					fOk ? StringResources.bKU()
					: (l.NqPriceSource.Detail.Length > 0 ? StringResources.bKT() + l.NqPriceSource.Detail + StringResources.a() : string.Empty)
					+ (l.EsPriceSource.Detail.Length > 0 ? StringResources.bKt() + l.EsPriceSource.Detail : string.Empty)),
					fOk ? 1 : 3);
				Func<int, string> mEs = x => x == 9 ? StringResources.blq() : x > 0 ? StringResources.bjf() : x < 0 ? StringResources.bjF() : StringResources.Jx();
				// Handles the two flow sources together. A direction is shown only if the source
				// is Usable, and the detail text is trimmed before display.
				foreach (var it in new[] { new { L = StringResources.bKu(), S = l.NqFlowSource, V = l.FlowDirNq }, new { L = StringResources.bKV(), S = l.EsFlowSource, V = l.FlowDirEs } })
				{
					bool part = it.S.State == ScSrcState.PARCIAL;
					string pal = it.S.Usable ? mEs(it.V) : StringResources.JA();
					string det = (part ? StringResources.bKW() : it.S.State == ScSrcState.OK ? StringResources.bKv() : string.Empty)
						+ (it.S.Detail.Length > 0 ? it.S.Detail : string.Empty)
						+ (it.S.Error.Length > 0 ? StringResources.bKw() + it.S.Error : string.Empty);
					b.AddLine(it.L, MarkupText.JoinField(MarkupText.TagTextWithPrefix(SrcColor(it.S), SrcBadge(it.S)) + pal, det.Trim()), SrcColor(it.S));
				}
				// An OK depth source gets its own badge and text. Other states use SrcBadge plus
				// any detail in brackets.
				b.AddLine(StringResources.bKX(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(SrcColor(l.DepthSource), l.DepthSource.State == ScSrcState.OK ? StringResources.bKx() : SrcBadge(l.DepthSource)),
					l.DepthSource.State == ScSrcState.OK ? StringResources.bKy() : StringResources.bKY() + (l.DepthSource.Detail.Length > 0 ? StringResources.aM() + l.DepthSource.Detail + StringResources.aN() : string.Empty) + StringResources.F()), SrcColor(l.DepthSource));
				{
					bool capaOk = l.NqFlowSource.State == ScSrcState.OK && l.EsFlowSource.State == ScSrcState.OK;
					bool snUsable = l.NqFlowSource.Usable || l.EsFlowSource.Usable;
					// The interpretation follows qC: down, up, not evaluable, then mixed.
					string intLn = qC == 3 ? StringResources.bkA() : qC == 1 ? StringResources.bka() : !qOk ? StringResources.bKZ() : StringResources.bKz();
					// Checks run in order: price sources OK, at least one flow source usable, then
					// both flow sources OK. The first check that fails picks the text.
					string srLn = !fOk ? StringResources.bkc()
						: !snUsable ? StringResources.bkC()
						: !capaOk ? StringResources.bkb()
						: StringResources.bkB();
					// A not-evaluable color of 5 is shown as 4 on this line.
					b.AddLine(StringResources.bkD(), MarkupText.JoinField(intLn + StringResources.a() + srLn + StringResources.F(), StringResources.bkd()), qC == 5 ? 4 : qC);
					// Raw snapshot line with cutoff time, index state, and R5 and DN5 for both
					// instruments. Color 2 when either direction is 9.
					b.AddLine(MarkupText.MarkPrefixed(stale ? StringResources.BbD() : StringResources.Bbc()),
						l.CutoffNy.ToString(StringResources.IF(), inv) + StringResources.aqk() + l.IndexState
						+ StringResources.bkE() + TradeReasons.FormatNumber(l.R5Nq, StringResources.ahS()) + StringResources.bke() + TradeReasons.FormatNumber(l.R5Es, StringResources.ahS())
						+ StringResources.bkF() + TradeReasons.FormatNumber(l.Dn5Nq, StringResources.aIy()) + StringResources.bkf() + TradeReasons.FormatNumber(l.Dn5Es, StringResources.aIy()),
						l.DirNq == 9 || l.DirEs == 9 ? 2 : 1);
				}
				// One summary line per source. Unlike SrcColor, NO_CONFIGURADO gets color 0 here.
				foreach (DataSource x in new[] { l.NqPriceSource, l.EsPriceSource, l.NqFlowSource, l.EsFlowSource, l.DepthSource })
					b.AddLine(MarkupText.MarkPrefixed(x.Name.ToUpperInvariant()),
						x.Summary(),
						x.State == ScSrcState.OK ? 1 : x.State == ScSrcState.PARCIAL ? 2 : x.State == ScSrcState.NO_CONFIGURADO ? 0 : 3);
				// Shows the template name, the engine options and any matrix error.
				b.AddLine(MarkupText.MarkPrefixed(StringResources.tb()),
					string.Concat(StringResources.Bbh(), CtxPlantillaMce, StringResources.Bbi(), liquidityEngine.Options.Describe(), m2MatrixErr.Length > 0 ? StringResources.BaF() + m2MatrixErr : string.Empty),
					0);
				// Any stored error text is shown last, in color 3.
				if (m2Err.Length > 0) b.AddLine(StringResources.Up(), m2Err, 3);
			}
			catch { }
		}
	}
}
