using System;
using System.Collections.Generic;
using Licensing;
using VelneFenLib;

namespace Trading3
{
	/// <summary>
	/// Motor del Tren (MP-Train). Ajusta una recta ponderada sobre los cierres, detecta la
	/// salida del precio de su banda y sigue el tren resultante hasta que se confirma,
	/// se invalida o expira.
	/// </summary>
	public sealed class TrainDetector
	{
		/// <summary>Minimo de columnas que necesita la regresion.</summary>
		public int MinRegressionBars = 6;
		/// <summary>Ventana maxima de la regresion, en columnas.</summary>
		public int LookbackBars = 60;
		/// <summary>Columnas de soporte por debajo de las cuales el ajuste se considera joven.</summary>
		public int MaxRunBars = 15;
		/// <summary>Columnas del tren durante las que un cierre del otro lado de la recta es ruptura falsa.</summary>
		public int BreakoutConfirmBars = 3;
		/// <summary>Columnas maximas de un tren antes de expirar.</summary>
		public int MaxTrainBars = 30;
		/// <summary>Columnas recientes usadas para los residuos de la banda.</summary>
		public int RegressionWindow = 40;
		/// <summary>Media vida, en columnas, de la ponderacion exponencial de la regresion.</summary>
		public double HalfLifeBars = 12d;
		/// <summary>Margen de ruptura de la banda, en multiplos del rango tecnico.</summary>
		public double BandTolerance = 0.3;
		/// <summary>Cuerpo minimo de la columna de ruptura respecto a su rango.</summary>
		public double MinSeparationRatio = 0.5;
		/// <summary>Pendiente normalizada por debajo de la cual la recta se tiene por plana.</summary>
		public double FlatSlopeThreshold = 0.03;
		/// <summary>Factor de anchura, frente a la de hace 20 columnas, que marca compresion.</summary>
		public double MomentumFactor = 0.5;
		/// <summary>Tolerancia del retesteo a la recta del tren, en multiplos del rango tecnico.</summary>
		public double RetestTolerance = 0.15;
		/// <summary>Penetracion contraria, en multiplos de la anchura de la banda, que invalida el tren.</summary>
		public double InvalidationMultiplier = 0.5;
		/// <summary>Fraccion de la anchura de la banda con la que una columna cuenta como presion en un borde.</summary>
		public double TouchTolerance = 0.15;
		/// <summary>
		/// Closed bars in arrival order; indices into this list are the time axis of every
		/// regression line, so pruning must shift all stored indices together.
		/// </summary>
		private readonly List<SlopeWindow> bars = new List<SlopeWindow>();
		private readonly List<double> amplitudeHistory = new List<double>();
		/// <summary>
		/// Index of the bar that anchors the start of the regression; -1 means no anchor, so the
		/// lookback window alone decides the start.
		/// </summary>
		private int anchorIndex = -1;
		/// <summary>Ultimo dictamen emitido.</summary>
		public TrainInfo LastSignal = new TrainInfo();

		/// <summary>
		/// Direction of the train in progress: 1 up, -1 down, 0 none. Any nonzero value sends the
		/// next bar to tracking instead of breakout detection.
		/// </summary>
		private int trainDirection;
		private int trainStartIndex;
		private int barsInTrain;
		/// <summary>
		/// Train line in bar-index coordinates: value at index i is trainIntercept + trainSlope *
		/// i.
		/// </summary>
		private double trainIntercept;
		private double trainSlope;
		private bool isStrong;
		private bool isPowerful;
		private bool touchedCorridor;
		private bool previousTouchedCorridor;
		private double trainScore;
		private double fitIntercept;
		private double fitSlope;
		private double fitUpper;
		private double fitLower;
		private int fitStart;
		/// <summary>
		/// Set on every Update; CheckRetest and Preview return nothing while it is false.
		/// </summary>
		private bool hasFit;

		/// <summary>
		/// Fija el origen de la regresion en la ultima columna en o antes del instante dado.
		/// El origen solo avanza.
		/// </summary>
		public void UpdateTrainStart(System.DateTime time)
		{
			// Scans from newest to oldest, so the match is the latest bar starting at or before
			// the time; if every bar is later, the anchor stays unchanged.
			for (int index = bars.Count - 1; index >= 0; index--)
			{
				if (bars[index].StartStamp <= time) // la primera columna en o antes del evento actua de referencia
				{
					if (index > anchorIndex || anchorIndex < 0) anchorIndex = index; // no retrasar el origen, solo avanzar
					return;
				}
			}
		}

		/// <summary>
		/// Regresion de nivel P(t) = a + b·t sobre el cierre, PONDERADA EXPONENCIALMENTE hacia
		/// las columnas recientes. Las desviaciones se miden como percentiles 90 de los residuos
		/// altos/bajos.
		/// </summary>
		/// <returns>true si hubo datos suficientes.</returns>
		private bool FitRegression(List<SlopeWindow> series, int start, int end, out double intercept, out double slope, out double upper, out double lower)
		{
			intercept = slope = upper = lower = 0;
			int count = end - start + 1;
			if (count < MinRegressionBars) return false;
			double sumW = 0, sumWX = 0, sumWY = 0, sumWXX = 0, sumWXY = 0;
			// decay = ln2 / half-life, so a bar HalfLifeBars old weighs 0.5; e.g. with 12, a bar
			// 24 bars back weighs 0.25. Clamped to 1 so a zero or negative half-life cannot divide
			// by zero.
			double decay = Math.Log(2.0) / Math.Max(1.0, HalfLifeBars); // media vida = HalfLifeBars columnas
			for (int i = start; i <= end; i++)
			{
				double weight = Math.Exp(-decay * (end - i));
				double x = i;
				double y = series[i].Quaternary;
				sumW += weight; sumWX += weight * x; sumWY += weight * y;
				sumWXX += weight * x * x; sumWXY += weight * x * y;
			}
			// Weighted normal-equation determinant; near zero when x has no spread, and the fit is
			// refused rather than dividing by it.
			double determinant = sumW * sumWXX - sumWX * sumWX;
			if (Math.Abs(determinant) < 1e-9) return false;
			slope = (sumW * sumWXY - sumWX * sumWY) / determinant;
			intercept = (sumWY - slope * sumWX) / sumW;
			var highResiduals = new List<double>();
			var lowResiduals = new List<double>();
			// Residuals use only the last RegressionWindow bars, even when the fitted line spans
			// more.
			for (int i = Math.Max(start, end - RegressionWindow + 1); i <= end; i++)
			{
				double line = intercept + slope * i;
				highResiduals.Add(series[i].Secondary - line); // residuo del maximo sobre la recta
				lowResiduals.Add(line - series[i].Tertiary);   // residuo del minimo bajo la recta
			}
			highResiduals.Sort();
			lowResiduals.Sort();
			// Index floor(0.9*(n-1)); e.g. 40 residuals give index 35. Never empty, because count
			// >= MinRegressionBars was checked above.
			upper = highResiduals[(int)Math.Floor(0.9 * (highResiduals.Count - 1))];
			lower = lowResiduals[(int)Math.Floor(0.9 * (lowResiduals.Count - 1))];
			return true;
		}

		/// <summary>
		/// Primera columna de la regresion: como mucho LookbackBars atras y nunca antes del
		/// origen fijado; si quedan menos de MinRegressionBars se retrocede lo necesario.
		/// </summary>
		private int FindStart(int end)
		{
			int start = anchorIndex < 0 ? Math.Max(0, end - this.LookbackBars) : Math.Max(anchorIndex, end - this.LookbackBars);
			// If the anchor leaves too few bars, it is ignored and the window is pushed back to
			// MinRegressionBars+1 bars, limited at index 0.
			if (end - start < MinRegressionBars) start = Math.Max(0, end - this.MinRegressionBars - 1); // la regresion necesita MinRegressionBars puntos
			return start;
		}

		private void ApplyFit(TrainInfo info, double intercept, double slope, double upper, double lower, int start, int end, double range, DateTime endTime, List<SlopeWindow> series)
		{
			// upper and lower are residual widths, not prices; they become prices here by
			// offsetting the line value at end.
			double level = intercept + slope * end; // P(t) en el ultimo punto de soporte
			info.Upper = level + upper;
			info.Lower = level - lower;
			info.Amplitude = upper + lower;
			// Assumes range > 0, which UpdateCore and Preview check before calling.
			info.Pivot = slope / range; // pendiente normalizada por el rango tecnico
			info.Sequence = info.Pivot > FlatSlopeThreshold ? 1 : info.Pivot < -FlatSlopeThreshold ? -1 : 0;
			info.StartedAt = series[start].StartStamp;
			info.EndedAt = endTime;
			info.Width = intercept + slope * start + upper;
			info.Depth = intercept + slope * start - lower;
			// Marks a fit built on fewer than MaxRunBars bars as young.
			info.IsBroken = end - start < this.MaxRunBars;
		}

		// Ensancha las semiamplitudes de la banda para que cada una sea al menos la mitad
		// del rango tecnico y su anchura total no baje de ese rango.
		private void WidenBand(ref double upper, ref double lower, double range)
		{
			// With range 4, residuals 1 and 3 become 2 and 3, total 5 >= 4, so no rescaling is
			// needed.
			upper = Math.Max(upper, 0.5 * range);
			lower = Math.Max(lower, 0.5 * range);
			if (upper + lower < range)
			{
				// Proportional scaling keeps the upper/lower ratio and brings the total width to
				// exactly range.
				double factor = range / (upper + lower);
				upper = upper * factor;
				lower = lower * factor;
			}
		}

		/// <summary>
		/// Recibe una columna cerrada y emite el diagnostico del tren.
		/// bar — columna cerrada mas reciente.
		/// range — rango tecnico del movimiento actual.
		/// ratio — ratio auxiliar para la Senal 4.
		/// </summary>
		public TrainInfo Update(SlopeWindow bar, double range, double ratio) { return UpdateCore(bar, range, ratio, 0); }

		/// <summary>
		/// Igual que Update, con una direccion externa que suma a la puntuacion de la ruptura.
		/// </summary>
		public TrainInfo UpdateCore(SlopeWindow bar, double range, double ratio, int direction)
		{
			bars.Add(bar);
			// Poda del historial: por encima de 600 columnas se recortan las 200 mas antiguas
			// y se reubican los indices y el origen de la recta del tren.
			if (bars.Count > 600)
			{
				const int desp = 200;
				bars.RemoveRange(0, desp);
				// Pruning shifts every stored index down by desp. The anchor falls back to -1 if
				// it was among the removed bars.
				anchorIndex = Math.Max(-1, anchorIndex - desp);
				trainStartIndex -= desp;
				// The line is redefined on shifted x: old x = new x + desp, so the intercept
				// absorbs slope*desp and the prices stay the same.
				trainIntercept += trainSlope * desp; // el origen de la recta se reubica con los indices
			}
			int last = bars.Count - 1;
			var info = new TrainInfo();
			// The bar is already stored, so the history keeps growing even when range is unusable.
			if (double.IsNaN(range) || range <= 0) { LastSignal = info; return info; }

			int start = FindStart(last);
			double intercept = 0, slope = 0, upper = 0, lower = 0;
			// The fit ends at last-1, so the current bar is judged against a band it did not
			// shape.
			hasFit = last - start >= MinRegressionBars && FitRegression(bars, start, last - 1, out intercept, out slope, out upper, out lower);
			if (!hasFit)
			{
				LastSignal = info; // aun no hay soporte suficiente
				return info;
			}
			WidenBand(ref upper, ref lower, range);
			fitIntercept = intercept; fitSlope = slope; this.fitUpper = upper; fitLower = lower; fitStart = start;
			ApplyFit(info, intercept, slope, upper, lower, start, last, range, bar.StartStamp, bars);

			// Senal 4 — anchura de la banda frente a la de hace 20 columnas.
			amplitudeHistory.Add(info.Amplitude);
			// Keeps at most 60 widths; [Count-20] is the width from 19 updates ago, and updates
			// without a fit add nothing.
			if (amplitudeHistory.Count > 60) amplitudeHistory.RemoveAt(0);
			bool compressed = amplitudeHistory.Count >= 20 && info.Amplitude < MomentumFactor * amplitudeHistory[amplitudeHistory.Count - 20];

			// Seguimiento del tren en curso: compara el cierre con la recta del tren.
			if (trainDirection != 0) // hay un tren en curso
			{
				barsInTrain++;
				double line = trainIntercept + trainSlope * last;
				info.Midpoint = line;
				info.Level = trainDirection;
				info.Anchor = this.barsInTrain;
				info.IsConfirmed = isPowerful;
				bool crossed = trainDirection > 0 ? bar.Quaternary < line : bar.Quaternary > line;
				double penetration = trainDirection > 0 ? line - bar.Quaternary : bar.Quaternary - line;
				// Order matters: a false break is checked before invalidation, so an early cross
				// is always reported as a false break whatever its depth.
				if (crossed && this.barsInTrain <= this.BreakoutConfirmBars) // cierre del otro lado recien nacido el tren
				{
					info.TrainState = MpTrainState.RupturaFalsa;
					info.Remark = Resources.StringResources.fQ();
					trainDirection = 0;
				}
				else if (crossed && penetration > InvalidationMultiplier * (fitUpper + fitLower)) // supera el multiplo de la anchura de la banda
				{
					info.TrainState = MpTrainState.Invalidado;
					info.Remark = Resources.StringResources.Ja();
					trainDirection = 0;
				}
				else if (this.barsInTrain > MaxTrainBars) // demasiado tiempo en tren
				{
					trainDirection = 0;
					// On expiry the anchor jumps to this bar, so the next regressions start afresh
					// from here.
					anchorIndex = last;
					info.Remark = Resources.StringResources.JB();
				}
				else
				{
					double tolerance = RetestTolerance * range;
					bool touched = trainDirection > 0 ? bar.Tertiary <= line + tolerance : bar.Secondary >= line - tolerance;
					// recuperacion tras el retroceso: cierre a favor, por encima del extremo anterior y de la recta.
					bool recovered = trainDirection > 0 ? bar.Quaternary > bar.Primary && last > 0 && bar.Quaternary > bars[last - 1].Secondary && bar.Quaternary > line : bar.Quaternary < bar.Primary && last > 0 && bar.Quaternary < bars[last - 1].Tertiary && bar.Quaternary < line;
					// touchedCorridor stays true for the rest of the train, so a recovery on a
					// later bar still confirms the retest.
					if (touched) touchedCorridor = true;
					if (touchedCorridor && recovered && isStrong)
					{
						info.TrainState = MpTrainState.RetestConfirmado;
						info.Remark = Resources.StringResources.Jb();
					}
					else if (touched) // toco la recta pero aun no se recupera
					{
						info.TrainState = MpTrainState.Retesteo;
						// The remark is issued only on the first touch, not on every bar of the
						// retest.
						if (!previousTouchedCorridor) info.Remark = Resources.StringResources.JC();
					}
					else info.TrainState = isStrong ? MpTrainState.Seguimiento : MpTrainState.EnrecorridoLento;
					info.Range = trainScore;
				}
				previousTouchedCorridor = touchedCorridor;
				// Only expiry reaches here with no final state, and the bar then falls through to
				// breakout detection.
				if (trainDirection != 0 || info.TrainState == MpTrainState.RupturaFalsa || info.TrainState == MpTrainState.Invalidado)
				{
					Describe(info);
					LastSignal = info;
					return info; // hay dictamen final de este tren
				}
				// El tren expiro: la columna se lee con el mismo marco de abajo.
			}

			// Ruptura de la banda: el cierre debe salir de ella por mas del margen.
			double margin = BandTolerance * range;
			// A breakout needs the close beyond the band by BandTolerance*range; a wick outside
			// counts only as watching.
			int breakout = bar.Quaternary > info.Upper + margin ? 1 : bar.Quaternary < info.Lower - margin ? -1 : 0;
			bool outside = bar.Secondary > info.Upper || bar.Tertiary < info.Lower;

			if (breakout != 0)
			{
				double barRange = Math.Max(1e-9, bar.Secondary - bar.Tertiary);
				double body = Math.Abs(bar.Quaternary - bar.Primary);
				bool bodyOk = body >= MinSeparationRatio * barRange && Math.Sign(bar.Quaternary - bar.Primary) == breakout;   // Senal 3
				// Compares with the close three bars back, so it needs at least four bars.
				bool followOk = last >= 3 && Math.Sign(bar.Quaternary - bars[last - 3].Quaternary) == breakout;            // Senal 1
				bool ratioOk = double.IsNaN(ratio) || ratio <= 0 || ratio >= 1 || direction == breakout;                  // Senal 4
				double distance = breakout > 0 ? bar.Quaternary - info.Upper : info.Lower - bar.Quaternary;               // Senal 5
				// Weights 0.3+0.25+0.2+0.25+0.1 = 1.1 are capped at 1. The distance part reaches
				// 0.25 at one range beyond the band.
				trainScore = Math.Min(1d, (bodyOk ? 0.3 : 0d) + (followOk ? 0.25 : 0d) + (ratioOk ? 0.2 : 0d)
					+ Math.Min(0.25, 0.25 * distance / range) + (direction == breakout ? 0.1 : 0d));
				isStrong = bodyOk && followOk && ratioOk;
				// Unlike isStrong, this also needs a score >= 0.85, a distance >= 0.6 range, and
				// either ratio >= 1.5 or agreement with the external direction.
				isPowerful = isStrong && trainScore >= 0.85 && distance >= 0.6 * range && (!double.IsNaN(ratio) && ratio >= 1.5 || direction == breakout); // Senal 7
				trainDirection = breakout;
				trainStartIndex = last;
				barsInTrain = 0;
				touchedCorridor = false;
				previousTouchedCorridor = false;
				// The train line is the broken band edge: the regression line shifted by the upper
				// or lower half-width, with the same slope.
				trainIntercept = breakout > 0 ? intercept + upper : intercept - lower;
				trainSlope = slope;
				info.Level = breakout;
				info.Midpoint = trainIntercept + trainSlope * last;
				info.Anchor = 0;
				info.Range = trainScore;
				info.IsConfirmed = isPowerful;
				info.TrainState = isStrong ? MpTrainState.Seguimiento : MpTrainState.EnrecorridoLento;
				info.Remark = (breakout > 0 ? Resources.StringResources.JD() : Resources.StringResources.Jc()) + (isStrong ? Resources.StringResources.B() : Resources.StringResources.Jd());
			}
			else if (outside || bar.Quaternary > info.Upper || bar.Quaternary < info.Lower)
			{
				info.TrainState = MpTrainState.SalidaVigilancia;
			}
			else
			{
				// Senal 6 — las ultimas 3 columnas (incluida esta) cerca de cada borde de la banda.
				int upperTouches = 0, lowerTouches = 0;
				// Bands are rebuilt per bar from the current fit, so the last three bars are
				// judged against the same line.
				for (int i = Math.Max(0, last - 2); i <= last; i++)
				{
					double center = intercept + slope * i;
					double top = center + upper, bottom = center - lower, width = upper + lower;
					if (bars[i].Quaternary >= top - TouchTolerance * width) upperTouches++;
					if (bars[i].Quaternary <= bottom + TouchTolerance * width) lowerTouches++;
				}
				// Prolongacion de la presion anterior: basta con seguir cerca del mismo borde.
				double amplitude = info.Amplitude;
				// LastSignal is the previous bar's result; its Streak sign carries pressure on a
				// bar that keeps the close within a third of the band width from the same edge.
				int previousPressure = LastSignal != null && LastSignal.TrainState == MpTrainState.PresionTren ? LastSignal.Streak : 0;
				bool keepUp = previousPressure > 0 && bar.Quaternary >= info.Upper - 0.33 * amplitude;
				bool keepDown = previousPressure < 0 && bar.Quaternary <= info.Lower + 0.33 * amplitude;
				// Upward pressure wins a tie only if it has strictly more touches; otherwise a
				// lower touch count of 2 takes over.
				if ((upperTouches >= 2 && upperTouches > lowerTouches) || keepUp)
				{
					info.TrainState = MpTrainState.PresionTren;
					info.Streak = 1;
				}
				else if (lowerTouches >= 2 || keepDown)
				{
					info.TrainState = MpTrainState.PresionTren;
					info.Streak = -1;
				}
				else
				{
					info.TrainState = compressed ? MpTrainState.Compresion : MpTrainState.Dentro;
				}
			}

			Describe(info);
			LastSignal = info;
			return info;
		}

		/// <summary>
		/// Comprueba, sin tocar el estado, si una columna rompe la banda del ultimo ajuste con
		/// un cuerpo suficiente en el sentido de la ruptura. Solo sin tren en curso.
		/// </summary>
		/// <returns>1 ruptura alcista, -1 ruptura bajista, 0 ninguna.</returns>
		public int CheckRetest(double open, double high, double low, double close, double range)
		{
			// Uses the stored fit projected one bar ahead, at index bars.Count, the position the
			// bar would take if it were added.
			if (!hasFit || double.IsNaN(range) || range <= 0 || trainDirection != 0) return 0;
			int next = bars.Count;
			double center = fitIntercept + fitSlope * next, top = center + this.fitUpper, bottom = center - fitLower;
			double margin = BandTolerance * range;
			int breakout = close > top + margin ? 1 : close < bottom - margin ? -1 : 0;
			if (breakout == 0) return 0;
			double barRange = Math.Max(1e-9, high - low);
			double body = Math.Abs(close - open);
			if (!(body >= MinSeparationRatio * barRange) || Math.Sign(close - open) != breakout) return 0;
			return breakout;
		}

		/// <summary>
		/// Vista previa de una columna aun no cerrada: reajusta la banda con ella sobre una copia
		/// del historial y devuelve una copia del ultimo dictamen con los precios actualizados.
		/// No modifica el estado del motor.
		/// </summary>
		/// <returns>null si no hay ajuste vigente o datos suficientes.</returns>
		public TrainInfo Preview(System.DateTime time, double open, double high, double low, double close, double range)
		{
			if (!hasFit || double.IsNaN(range) || range <= 0) return null;

			// The shallow list copy keeps the shared history unchanged; the candidate bar is
			// fitted with the others, end included.
			var series = new List<SlopeWindow>(bars);
			series.Add(new SlopeWindow { StartStamp = time, Primary = open, Secondary = high, Tertiary = low, Quaternary = close });
			int last = series.Count - 1;
			int start = FindStart(last);
			double intercept, slope, upper, lower;
			if (!FitRegression(series, start, last, out intercept, out slope, out upper, out lower)) return null;
			WidenBand(ref upper, ref lower, range);
			TrainInfo preview = LastSignal.Copy();
			preview.IsRetested = true;
			// While a train runs, the band values are left as in the last signal and only the time
			// is updated.
			if (trainDirection == 0) ApplyFit(preview, intercept, slope, upper, lower, start, last, range, time, series);
			else preview.EndedAt = time;
			// Breakout is judged against the last committed fit, not the preview fit, as
			// CheckRetest also does.
			double center = fitIntercept + fitSlope * last;
			double top = center + this.fitUpper;
			double bottom = center - fitLower;
			if (trainDirection == 0)
			{
				if (close > top + BandTolerance * range || close < bottom - BandTolerance * range)
				{
					preview.Detail = Resources.StringResources.JE();
					preview.Level = close > top ? 1 : -1;
				}
				else if (high > top || low < bottom)
				{
					preview.Detail = Resources.StringResources.JE();
				}
			}
			return preview;
		}

		private static void Describe(TrainInfo info)
		{
			string slopeText = info.Sequence > 0 ? Resources.StringResources.Cb() : info.Sequence < 0 ? Resources.StringResources.CB() : Resources.StringResources.eX();
			// Any Level that is not positive reads as down, including 0.
			string directionText = info.Level > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB();
			switch (info.TrainState)
			{
				case MpTrainState.Dentro:
					info.Label = (info.IsBroken ? Resources.StringResources.JF() : Resources.StringResources.Je()) + slopeText;
					info.Detail = info.IsBroken ? Resources.StringResources.JG() : Resources.StringResources.Jf();
					break;
				case MpTrainState.Compresion:
					info.Label = Resources.StringResources.Jg();
					info.Detail = Resources.StringResources.Jg();
					break;
				case MpTrainState.PresionTren:
					info.Label = Resources.StringResources.JH() + (info.Streak > 0 ? Resources.StringResources.hK() : Resources.StringResources.hj()) + Resources.StringResources.aN();
					info.Detail = Resources.StringResources.Jh();
					break;
				case MpTrainState.SalidaVigilancia:
					info.Label = Resources.StringResources.JI();
					info.Detail = Resources.StringResources.JI();
					break;
				case MpTrainState.RupturaSinFuerza:
					info.Label = Resources.StringResources.FW() + (info.Level > 0 ? Resources.StringResources.bw() : Resources.StringResources.bv()) + Resources.StringResources.Ji();
					info.Detail = Resources.StringResources.JI();
					break;
				case MpTrainState.Ruptura:
					info.Label = info.Anchor <= 0
						? Resources.StringResources.Jj() + (info.Level > 0 ? Resources.StringResources.bw() : Resources.StringResources.bv()) + Resources.StringResources.JK()
						: Resources.StringResources.FW() + directionText + Resources.StringResources.JJ();
					info.Detail = info.Anchor <= 0 ? Resources.StringResources.FK() : Resources.StringResources.Jk();
					break;
				case MpTrainState.Retesteo:
					info.Label = Resources.StringResources.JL();
					info.Detail = Resources.StringResources.Jk();
					break;
				case MpTrainState.RetestConfirmado:
					info.Label = Resources.StringResources.Jl();
					info.Detail = Resources.StringResources.Jl();
					break;
				case MpTrainState.RupturaFalsa:
					info.Label = Resources.StringResources.HW();
					info.Detail = Resources.StringResources.HW();
					break;
				case MpTrainState.Invalidado:
					info.Label = Resources.StringResources.fP();
					info.Detail = Resources.StringResources.fP();
					break;
				default:
					info.Label = Resources.StringResources.B();
					info.Detail = Resources.StringResources.B();
					break;
			}
		}
	}
}
