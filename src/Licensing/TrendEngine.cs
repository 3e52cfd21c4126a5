/*
 * Consumes one SlopeWindow bar per Update call and returns a TrendState that carries both the
 * structure readings and the display text. Each call keeps a capped bar history, smooths an ATR,
 * detects a pivot MinConfirmBars bars back through AddSwing, then compares the two latest highs
 * and lows to get the cycle direction. A phase machine held in _state and _phase moves through
 * Activa, Debilitandose, Transicion and CambioConfirmado. It uses an anchor pivot against the
 * trend, whose break followed by a retest, sustained closes or a counter swing confirms a
 * reversal. The result is then labeled by DescribeChange, SwingSequence and BuildNotes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Licensing {
// Tracks swing structure and the phase of the directional trend cycle.
public sealed class TrendEngine
{
	private readonly AnalyzerSettings _settings;
	/// <summary>
	/// Capped at the latest 1500 bars, so list positions shift when old bars are dropped; swings
	/// and the anchor store bar Index values instead.
	/// </summary>
	private readonly List<SlopeWindow> _bars = new List<SlopeWindow>();
	/// <summary>
	/// Swings in time order, capped near the latest 300; highs carry Flag true and lows Flag false.
	/// </summary>
	private readonly List<ZoneTouch> _swings = new List<ZoneTouch>();
	private int _state = 0;										// +1 alcista, -1 bajista
	public System.Collections.Generic.List<ZoneTouch> Swings { get { return _swings; } }
	private int _previousState = 0;								// Estado antes del último cambio confirmado
	private int _changeBar = -100000;							// Barra en la que se confirmó el último cambio
	private ScTrendPhase _phase;
	/// <summary>
	/// Running id written into each new swing's Strength.
	/// </summary>
	private int _nextSwingId = 1;
	private double _atr = double.NaN;
	private double _anchorPrice = double.NaN;					// Pivote vigente: último swing contrario a la tendencia
	private int _anchorIndex = -1;
	private int _anchorSetBar = -1;
	private bool _breakPending;									// El precio ha cerrado más allá del pivote
	private bool _retested;
	private int _breakStartBar;
	private int _closesBeyond;
	/// <summary>
	/// True only when weakening came from HasMomentumAgainst, with no counter swing and a cluster
	/// direction different from the trend; reported as IsReversal.
	/// </summary>
	private bool _weakeningByMomentum;
	/// <summary>
	/// Counter-trend swing price seen in Transicion. A close beyond it in the trend direction
	/// abandons the transition, and on a confirmed change it becomes the new anchor.
	/// </summary>
	private double _counterSwingPrice = double.NaN;
	private string _lastMessage = StringResources.B();
	/// <summary>
	/// Total bars seen, which keeps growing after _bars stops at 1500.
	/// </summary>
	private int _barCount;
	public TrendState LastSignal;
	public ZoneTouch LastNewSwing;

	public int Count { get { return this._barCount; } }

	public TrendEngine(AnalyzerSettings settings) {
		_settings = settings;
	}

	/// <summary>
	/// Walks the swings from newest to oldest and returns the (skip+1)-th swing of the given side,
	/// e.g. skip 1 gives the second-latest high; null when there are fewer.
	/// </summary>
	private ZoneTouch FindLast(bool isHigh, int skip) {
		for (int i = _swings.Count - 1; i >= 0; i--) {
			if (_swings[i].Flag == isHigh) {
				if (skip == 0)
					return _swings[i];
				skip--;
			}
		}
		return null;
	}

	// Analyzes the extremes in the latest complete bar and returns the final
	// state used by both visuals and decisions.
	public TrendState Update(SlopeWindow bar) { return this.Update(bar, 0); }
	public TrendState Update(SlopeWindow bar, int clusterDirection) {
		// On the first bar there is no earlier close, so the bar's Primary is used instead.
		double prevClose = _bars.Count > 0 ? _bars[_bars.Count - 1].Quaternary : bar.Primary;
		_bars.Add(bar);
		_barCount++;
		// Trimming happens before this call's swings are added, so the swing list can briefly
		// exceed 300.
		if (_bars.Count > 1500)
			_bars.RemoveRange(0, _bars.Count - 1500);
		if (_swings.Count > 300)
			_swings.RemoveRange(0, _swings.Count - 300);
		double tick = _settings.MinBodyRatio;
		double breakBuffer = _settings.BreakoutMultiple * tick;
		double touchBuffer = _settings.VolumeSpikeMultiple * tick;
		// Example: Secondary 101, Tertiary 99 and a previous close of 102 give max(2, 1, 3) = 3.
		double trueRange = Math.Max(bar.Secondary - bar.Tertiary, Math.Max(Math.Abs(bar.Secondary - prevClose), Math.Abs(bar.Tertiary - prevClose)));
		// Wilder-style smoothing over AtrPeriod bars, seeded with the first true range. Example: with
		// AtrPeriod 14, ATR 2.0 and true range 4.0, the new ATR is (2.0*13+4.0)/14 ≈ 2.14.
		_atr = double.IsNaN(_atr) ? trueRange : (_atr * (_settings.AtrPeriod - 1) + trueRange) / _settings.AtrPeriod;
		// Dynamic noise filter: high-volatility sessions require a larger move.
		double minSwing = _settings.ZoneWidthLimit * tick;
		// The ATR-based floor applies only after more than AtrPeriod bars, once the smoothed value has
		// settled; before that only the fixed tick-based minimum is used.
		if (_settings.UseTrendFilter && this._barCount > _settings.AtrPeriod)
			minSwing = Math.Max(minSwing, _settings.RetraceRatio * _atr);
		// Momentum carries this bar's minimum swing size, which BuildNotes later prints.
		TrendState result = new TrendState { Momentum = minSwing };
		LastNewSwing = null;
		ScTrendPhase phaseBefore = _phase;
		int stateBefore = _state;
		int wings = _settings.MinConfirmBars;
		int count = _bars.Count;
		// A pivot is judged only with wings bars on both sides: with MinConfirmBars 2 the
		// third-latest bar is tested, which needs at least 5 bars.
		int scanIndex = count - 1 - wings;
		if (scanIndex >= wings) {
			bool isHighSwing = true, isLowSwing = true;
			// Strict test: any neighbour with an equal or higher Secondary cancels the high, and
			// an equal or lower Tertiary cancels the low, so flat tops give no swing.
			for (int i = scanIndex - wings; i <= scanIndex + wings; i++) {
				if (i == scanIndex) continue;
				if (_bars[i].Secondary >= _bars[scanIndex].Secondary) { isHighSwing = false; }
				if (_bars[i].Tertiary <= _bars[scanIndex].Tertiary) { isLowSwing = false; }
			}
			if (isHighSwing) result.PivotLow = this.AddSwing(true, _bars[scanIndex], minSwing);
			// PivotLow holds the swing accepted on this bar; if both sides are accepted, the low
			// replaces the high.
			if (isLowSwing) { var lowSwing = this.AddSwing(false, _bars[scanIndex], minSwing); if (lowSwing != null) result.PivotLow = lowSwing; }
			// Non-null only when AddSwing inserted an opposite swing between two same-side swings.
			result.PivotClose = LastNewSwing;
		}

		ZoneTouch latestHigh = this.FindLast(true, 0);
		ZoneTouch prevHigh = this.FindLast(true, 1);
		ZoneTouch latestLow = this.FindLast(false, 0);
		ZoneTouch prevLow = this.FindLast(false, 1);
		// --- estructura del ciclo direccional (último high/low confirmado) ---
		int cycleState = 0;
		// All four swings are needed: +1 for a higher high and a higher low, -1 for a lower high
		// and a lower low, and 0 for mixed structure.
		if (latestHigh != null && latestLow != null && prevHigh != null && prevLow != null) {
			if (latestHigh.Price > prevHigh.Price && latestLow.Price > prevLow.Price)
				cycleState = 1;
			else if (latestHigh.Price < prevHigh.Price && latestLow.Price < prevLow.Price)
				cycleState = -1;
		}
		result.BarsSinceBreak = cycleState;
		// Uses a dead band of MinRelevance times tick: with tick 0.25 and relevance 2, a close
		// more than 0.5 above Weight gives 1.
		result.BarsSinceZone = !bar.IsActive ? 0 : (bar.Quaternary > bar.Weight + _settings.MinRelevance * tick ? 1 : bar.Quaternary < bar.Weight - _settings.MinRelevance * tick ? -1 : 0);
		result.Score = !bar.IsActive ? 0 : (bar.Slope == ScSlope.Up ? 1 : (bar.Slope == ScSlope.Down ? -1 : 0));
		int drift = 0;
		// Drift compares the close with the close MaxLevelsPerSide bars earlier, against a
		// threshold of MaxZoneWidth times tick.
		if (count > _settings.MaxLevelsPerSide) {
			double change = bar.Quaternary - _bars[count - 1 - _settings.MaxLevelsPerSide].Quaternary;
			drift = change >= _settings.MaxZoneWidth * tick ? 1 : (change <= -_settings.MaxZoneWidth * tick ? -1 : 0);
		}
		double flowSum = 0.0;
		double volumeSum = 0.0;
		bool allFlagged = true;
		for (int i = Math.Max(0, count - 3); i < count; i++) {
			if (!_bars[i].IsFlagged)
				allFlagged = false;
			flowSum += _bars[i].Senary;
			volumeSum += _bars[i].Quinary;
		}
		// When the last three bars are all flagged and the net Senary sum is at least 8% of the
		// Quinary sum, its sign sets and locks Rank; flow -9 against volume 100 gives -1.
		if (allFlagged && volumeSum > 0.0 && Math.Abs(flowSum) >= 0.08 * volumeSum) {
			result.Rank = Math.Sign(flowSum);
			result.IsLocked = true;
		} else {
			result.Rank = drift;
		}

		string message = StringResources.B();
		// With no trend yet, the first nonzero cycleState starts one in Activa with a fresh
		// anchor.
		if (_state == 0) {
			if (cycleState != 0) {
				_state = cycleState;
				_phase = ScTrendPhase.Activa;
				this.ResetAnchor();
				message = cycleState > 0 ? StringResources.dU() : StringResources.dt();
			}
		} else if (_phase == ScTrendPhase.CambioConfirmado && this._barCount - _changeBar < _settings.MaxZones) {
			this.UpdateAnchor(latestHigh, latestLow);
		} else {
			int trend = _state;
			if (_phase == ScTrendPhase.CambioConfirmado)
				_phase = ScTrendPhase.Activa;
			// While a break is pending the anchor is held, so the break stays judged against the
			// pivot that was crossed.
			if (!_breakPending)
				this.UpdateAnchor(latestHigh, latestLow);
			ZoneTouch extreme = trend < 0 ? latestLow : latestHigh;
			// In an uptrend both tests look at a newly accepted high: continuationSwing when
			// LabelSwing placed it above the previous high, counterSwing when not. In a downtrend
			// both look at lows in the same way.
			bool continuationSwing = result.PivotLow != null && result.PivotLow.Flag == (trend > 0) && result.PivotLow.Note == (trend < 0 ? StringResources.dV() : StringResources.du());
			// Both breaks need a close beyond by breakBuffer: with tick 0.25 and BreakoutMultiple
			// 2, an uptrend anchor at 100 breaks on a close below 99.5.
			bool extremeBroken = extreme != null && (trend < 0 ? bar.Quaternary < extreme.Price - breakBuffer : bar.Quaternary > extreme.Price + breakBuffer);
			bool anchorBroken = !double.IsNaN(_anchorPrice) && (trend < 0 ? bar.Quaternary > _anchorPrice + breakBuffer : bar.Quaternary < _anchorPrice - breakBuffer);
			bool counterSwing = result.PivotLow != null && result.PivotLow.Flag == (trend > 0) && result.PivotLow.Note == (trend < 0 ? StringResources.dW() : StringResources.dv());
			switch (_phase) {
			case ScTrendPhase.Activa:
				// An anchor break goes straight to Transicion with a pending break. Otherwise a
				// counter swing, momentum against the trend, or a cluster direction equal to the
				// trend starts weakening.
				if (anchorBroken && _settings.EnableLiquidity) {
					_phase = ScTrendPhase.Transicion;
					this.StartBreak(bar);
					message = StringResources.dw();
				} else if (_settings.EnableLiquidity && (counterSwing || this.HasMomentumAgainst(trend, count, minSwing) || clusterDirection == trend)) {
					_phase = ScTrendPhase.Debilitandose;
					_weakeningByMomentum = !counterSwing && clusterDirection != trend;
					message = clusterDirection == trend && !counterSwing ? StringResources.dY() : (trend < 0 ? StringResources.dx() : StringResources.dX());
					// A counter swing goes one step further, to Transicion, and stores its price
					// as the level whose break abandons the transition.
					if (counterSwing) {
						_phase = ScTrendPhase.Transicion;
						_counterSwingPrice = result.PivotLow.Price;
						message = trend < 0 ? StringResources.dZ() : StringResources.dy();
					}
				} else if (!_settings.EnableLiquidity && anchorBroken) {
					this.ConfirmChange(trend, bar, result);
					message = StringResources.DX();
				}
				break;
			case ScTrendPhase.Debilitandose:
				// The order of checks matters: a bar that both resumes the trend and breaks the
				// anchor counts as resumption.
				if (continuationSwing || extremeBroken) {
					_phase = ScTrendPhase.Activa;
					message = trend < 0 ? StringResources.EA() : StringResources.dz();
				} else if (anchorBroken) {
					_phase = ScTrendPhase.Transicion;
					this.StartBreak(bar);
					message = StringResources.dw();
				} else if (counterSwing) {
					_phase = ScTrendPhase.Transicion;
					_counterSwingPrice = result.PivotLow.Price;
					_weakeningByMomentum = false;
					message = trend < 0 ? StringResources.EB() : StringResources.Ea();
				}
				break;
			case ScTrendPhase.Transicion:
				// The anchor is recorded on the result as the reference, and every break counter
				// is cleared.
				if (!double.IsNaN(_counterSwingPrice) && (trend < 0 ? bar.Quaternary < _counterSwingPrice - breakBuffer : bar.Quaternary > _counterSwingPrice + breakBuffer)) {
					_phase = continuationSwing || extremeBroken ? ScTrendPhase.Activa : ScTrendPhase.Debilitandose;
					this.MarkAnchor(result, bar.Index, StringResources.Eb());
					_counterSwingPrice = double.NaN;
					_breakPending = false;
					_retested = false;
					_closesBeyond = 0;
					message = StringResources.EC();
				} else if (!_breakPending) {
					if (anchorBroken) {
						this.StartBreak(bar);
						message = StringResources.dw();
					} else if (counterSwing) {
						// Before a break, a later counter swing replaces the stored price only if
						// it lies further against the trend, e.g. a lower one in an uptrend.
						if (double.IsNaN(_counterSwingPrice) || (trend < 0 ? result.PivotLow.Price > _counterSwingPrice : result.PivotLow.Price < _counterSwingPrice))
							_counterSwingPrice = result.PivotLow.Price;
					}
				} else {
					// A close back beyond the anchor in the trend direction cancels the pending
					// break, but the phase stays Transicion.
					bool resumed = trend < 0 ? bar.Quaternary < _anchorPrice - breakBuffer : bar.Quaternary > _anchorPrice + breakBuffer;
					if (resumed) {
						_breakPending = false;
						message = StringResources.Ec();
					} else {
						// Closes beyond are counted cumulatively, not consecutively; StartBreak
						// counted the breaking bar as 1.
						if (trend < 0 ? bar.Quaternary > _anchorPrice : bar.Quaternary < _anchorPrice)
							_closesBeyond++;
						// A retest needs a later bar reaching within touchBuffer of the anchor
						// while its close stays on the broken side.
						if (!_retested && bar.Index > _breakStartBar) {
							if (trend < 0 ? bar.Tertiary <= _anchorPrice + touchBuffer && bar.Quaternary > _anchorPrice : bar.Secondary >= _anchorPrice - touchBuffer && bar.Quaternary < _anchorPrice) {
								_retested = true;
								message = StringResources.ED();
							}
						}
						bool counterAfterBreak = counterSwing && result.PivotLow.Index > _breakStartBar;
						// The default mode confirms on a retest alone and CierreSostenido on
						// MinSwingBars closes beyond. Any other mode accepts either of those, or a
						// counter swing formed after the break.
						bool confirmed = _settings.ConfirmMode == default(ScConfirmMode) ? _retested
							: _settings.ConfirmMode == ScConfirmMode.CierreSostenido ? _closesBeyond >= _settings.MinSwingBars
							: _retested || _closesBeyond >= _settings.MinSwingBars || counterAfterBreak;
						// With AllowRetest set, an active bar must also have BarsSinceZone
						// opposite to the old trend.
						bool openAgrees = !_settings.AllowRetest || !bar.IsActive || result.BarsSinceZone == -trend;
						if (confirmed && openAgrees) {
							this.ConfirmChange(trend, bar, result);
							message = StringResources.DX();
						}
					}
				}
				break;
			}
		}

		// Label keeps the latest nonempty message across quiet bars, while Detail holds only this
		// bar's.
		if (message.Length > 0)
			_lastMessage = message;
		result.Detail = message;
		result.Label = _lastMessage;
		// Several fields are reused: BarIndex carries the trend state, Direction the state before
		// the last change, and BarsSinceBreak the cycle state.
		result.BarIndex = _state;
		result.Phase = _phase;
		result.Direction = _previousState;
		result.IsReversal = _weakeningByMomentum && _phase == ScTrendPhase.Debilitandose;
		result.HasPullback = _phase == ScTrendPhase.Transicion;
		result.IsExhausted = _breakPending;
		result.LowerBound = _anchorPrice;
		result.LastSwingIndex = _anchorIndex;
		result.UpperBound = _breakPending ? _anchorPrice : double.NaN;
		result.StopPrice = _anchorPrice;
		result.TargetPrice = _counterSwingPrice;
		latestHigh = this.FindLast(true, 0);
		latestLow = this.FindLast(false, 0);
		// PivotHigh points to the trend-side swing while weakening, or in transition with a
		// counter price; otherwise it points to the opposite side, the one the anchor tracks.
		result.PivotHigh = _phase == ScTrendPhase.Transicion && !double.IsNaN(_counterSwingPrice) ? (_state < 0 ? latestLow : latestHigh)
			: _phase == ScTrendPhase.Debilitandose ? (_state < 0 ? latestLow : latestHigh)
			: (_state < 0 ? latestHigh : latestLow);
		// Any phase or state change on this bar sets IsBreakout, and only then is Message filled.
		result.IsBreakout = _phase != phaseBefore || _state != stateBefore;
		if (result.IsBreakout)
			result.Message = DescribeChange(result);
		result.Text = this.SwingSequence(4);
		this.BuildNotes(result, bar);
		LastSignal = result;
		return result;
	}

	/// <summary>
	/// _previousState and _changeBar are kept, so the last confirmed change is still reported.
	/// </summary>
	private void ResetAnchor() {
		_anchorPrice = double.NaN;
		_anchorIndex = -1;
		_breakPending = false;
		_retested = false;
		_closesBeyond = 0;
		_counterSwingPrice = double.NaN;
		_weakeningByMomentum = false;
	}

	// En alcista el pivote es el último low; en bajista, el último high.
	private void UpdateAnchor(ZoneTouch latestHigh, ZoneTouch latestLow) {
		ZoneTouch anchor = _state < 0 ? latestHigh : (_state > 0 ? latestLow : null);
		if (anchor != null) {
			// The price moves only when the pivot swing has a new Index or there is no anchor yet;
			// with no trend, nothing changes.
			if (_anchorIndex != anchor.Index || double.IsNaN(_anchorPrice)) {
				_anchorPrice = anchor.Price;
				_anchorIndex = anchor.Index;
				_anchorSetBar = _barCount;
			}
		}
	}

	/// <summary>
	/// The breaking bar counts as the first close beyond, and the retest search starts after it.
	/// </summary>
	private void StartBreak(SlopeWindow bar) {
		_breakPending = true;
		_breakStartBar = bar.Index;
		_closesBeyond = 1;
		_retested = false;
	}

	/// <summary>
	/// Without an anchor the result is left unchanged.
	/// </summary>
	private void MarkAnchor(TrendState state, int barIndex, string reason) {
		if (double.IsNaN(_anchorPrice))
			return;
		state.EntryPrice = _anchorPrice;
		state.HighIndex = _anchorIndex;
		state.LowIndex = barIndex;
		state.Reason = reason;
	}

	/// <summary>
	/// MarkAnchor runs first so it still reads the old anchor. The new anchor's index comes from
	/// the latest swing on the new trend's anchor side, or from the current bar when there is none.
	/// </summary>
	private void ConfirmChange(int trend, SlopeWindow bar, TrendState state) {
		this.MarkAnchor(state, bar.Index, StringResources.Ed());
		_previousState = trend;
		_state = -trend;
		_phase = ScTrendPhase.CambioConfirmado;
		_changeBar = _barCount;
		state.IsConfirmed = true;
		// Saved before ResetAnchor clears it.
		double counterSwing = _counterSwingPrice;
		this.ResetAnchor();
		if (!double.IsNaN(counterSwing)) {
			_anchorPrice = counterSwing;
			ZoneTouch swing = _state > 0 ? this.FindLast(false, 0) : this.FindLast(true, 0);
			_anchorIndex = swing != null ? swing.Index : bar.Index;
		}
	}

	// Impulso contra la tendencia desde el último swing, sin superar el extremo previo.
	private bool HasMomentumAgainst(int trend, int count, double minMove) {
		ZoneTouch last = _swings.Count > 0 ? _swings[_swings.Count - 1] : null;
		// Applies only when the latest swing is on the trend side (a high in an uptrend). Bars
		// after it are scanned for an extreme, which is compared with the reference swing and the
		// latest close.
		if (last == null || last.Flag != (trend < 0))
			return false;
		ZoneTouch reference = this.FindLast(trend > 0, 0);
		if (reference == null)
			return false;
		double extreme = trend < 0 ? double.MaxValue : double.MinValue;
		// The scan stops at the first bar not later than the swing; with no such bar the sentinel
		// stays and the result is false.
		for (int i = count - 1; i >= 0 && _bars[i].Index > last.Index; i--)
			extreme = trend < 0 ? Math.Min(extreme, _bars[i].Tertiary) : Math.Max(extreme, _bars[i].Secondary);
		if (extreme == double.MaxValue || extreme == double.MinValue)
			return false;
		double close = _bars[count - 1].Quaternary;
		if (trend >= 0)
			return extreme < reference.Price && extreme - close >= minMove;
		return extreme > reference.Price && close - extreme >= minMove;
	}

	// Adds a swing, inserting the opposite extreme between two swings of the same side.
	private ZoneTouch AddSwing(bool isHigh, SlopeWindow bar, double minSwing) {
		double price = isHigh ? bar.Secondary : bar.Tertiary;
		ZoneTouch last = _swings.Count > 0 ? _swings[_swings.Count - 1] : null;
		if (last != null && last.Flag == isHigh) {
			// A same-side swing must extend beyond the last one or it is dropped.
			if (!(isHigh ? price > last.Price : price < last.Price))
				return null;
			int between = -1;
			// Finds the most extreme opposite price among bars strictly between the two swings.
			for (int i = _bars.Count - 1; i >= 0 && _bars[i].Index > last.Index; i--) {
				if (_bars[i].Index >= bar.Index)
					continue;
				if (between < 0 || (isHigh ? _bars[i].Tertiary < _bars[between].Tertiary : _bars[i].Secondary > _bars[between].Secondary))
					between = i;
			}
			double betweenPrice = between < 0 ? double.NaN : (isHigh ? _bars[between].Tertiary : _bars[between].Secondary);
			// Example: highs 105 and 108 with a low of 103 between them and minSwing 2 insert 103.
			// Without an insertion, the new swing is added only if it clears the last one by
			// minSwing.
			if (between >= 0 && Math.Abs(last.Price - betweenPrice) >= minSwing && Math.Abs(price - betweenPrice) >= minSwing) {
				ZoneTouch inserted = new ZoneTouch();
				inserted.Index = _bars[between].Index;
				inserted.Time = _bars[between].StartStamp;
				inserted.Price = betweenPrice;
				inserted.Flag = !isHigh;
				inserted.Strength = _nextSwingId++;
				inserted.Note = this.LabelSwing(!isHigh, betweenPrice, _swings.Count);
				_swings.Add(inserted);
				LastNewSwing = inserted;
			} else if (!(isHigh ? price >= last.Price + minSwing : price <= last.Price - minSwing)) {
				return null;
			}
		} else if (last != null && Math.Abs(price - last.Price) < minSwing) {
			return null;
		}
		ZoneTouch swing = new ZoneTouch();
		swing.Index = bar.Index;
		swing.Time = bar.StartStamp;
		swing.Price = price;
		swing.Flag = isHigh;
		swing.Strength = _nextSwingId++;
		swing.Note = this.LabelSwing(isHigh, price, _swings.Count);
		_swings.Add(swing);
		return swing;
	}

	/// <summary>
	/// Compares with the latest earlier swing of the same side among the first count entries; an
	/// equal price gets the same label as a lower one.
	/// </summary>
	private string LabelSwing(bool isHigh, double price, int count) {
		for (int i = count - 1; i >= 0; i--) {
			if (_swings[i].Flag == isHigh) {
				if (!isHigh)
					return price > _swings[i].Price ? StringResources.dW() : StringResources.dV();
				return price > _swings[i].Price ? StringResources.du() : StringResources.dv();
			}
		}
		return StringResources.B();
	}

	// Secuencia de las últimas etiquetas, agrupando repeticiones.
	private string SwingSequence(int maxGroups) {
		List<string> parts = new List<string>();
		List<string> labels = new List<string>();
		List<int> counts = new List<int>();
		for (int i = _swings.Count - 1; i >= 0 && labels.Count < maxGroups; i--) {
			if (_swings[i].Note.Length == 0)
				continue;
			// Groups equal notes from newest to oldest. The loop ends once the maxGroups-th group
			// opens, so that oldest group shows 1. The groups are then emitted oldest first.
			if (labels.Count > 0 && labels[labels.Count - 1] == _swings[i].Note) {
				counts[counts.Count - 1]++;
			} else {
				labels.Add(_swings[i].Note);
				counts.Add(1);
			}
		}
		for (int i = labels.Count - 1; i >= 0; i--)
			parts.Add(counts[i] > 1 ? labels[i] + StringResources.EE() + counts[i] : labels[i]);
		return string.Join(StringResources.Ee(), parts.ToArray());
	}

	private static string FormatPrice(double value) {
		return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A null state or a zero trend state gives the neutral text; otherwise the direction text is
	/// combined according to the phase.
	/// </summary>
	public static string Describe(TrendState state) {
		if (state == null || state.BarIndex == 0)
			return StringResources.EF();
		string direction = state.BarIndex > 0 ? StringResources.Cb() : StringResources.CB();
		switch (state.Phase) {
		case ScTrendPhase.Debilitandose:
			return direction + StringResources.Ef();
		case ScTrendPhase.Transicion:
			return StringResources.EG() + (state.BarIndex > 0 ? StringResources.EH() : StringResources.Eg());
		case ScTrendPhase.CambioConfirmado:
			return StringResources.Eh() + direction;
		default:
			return direction;
		}
	}

	/// <summary>
	/// Text for the phase just entered; in CambioConfirmado and Activa, a state of zero or below
	/// picks the first of the two texts.
	/// </summary>
	private static string DescribeChange(TrendState state) {
		switch (state.Phase) {
		case ScTrendPhase.Debilitandose:
			return StringResources.EI();
		case ScTrendPhase.Transicion:
			return StringResources.Ei();
		case ScTrendPhase.CambioConfirmado:
			return state.BarIndex <= 0 ? StringResources.EJ() : StringResources.Ej();
		case ScTrendPhase.Activa:
			return state.BarIndex <= 0 ? StringResources.EK() : StringResources.Ek();
		default:
			return StringResources.B();
		}
	}

	/// <summary>
	/// Must run after Text, Momentum, LowerBound, TargetPrice and IsExhausted are set, since it
	/// reads them from the state.
	/// </summary>
	private void BuildNotes(TrendState state, SlopeWindow bar) {
		string trendSide = state.BarIndex > 0 ? StringResources.CH() : StringResources.Ch();
		string counterSide = state.BarIndex > 0 ? StringResources.Ch() : StringResources.CH();
		string openText = !bar.IsActive ? StringResources.B() : (state.BarsSinceZone == -1 ? StringResources.EM() : (state.BarsSinceZone == 1 ? StringResources.El() : StringResources.EL()));
		string slopeText = !bar.IsActive ? StringResources.B() : (state.Score < 0 ? StringResources.En() : (state.Score > 0 ? StringResources.EN() : StringResources.Em()));
		string sequence = state.Text.Length > 0 ? StringResources.aM() + state.Text + StringResources.aN() : StringResources.B();
		string anchor = double.IsNaN(state.LowerBound) ? StringResources.B() : FormatPrice(state.LowerBound);
		state.Source = StringResources.B();
		// With no trend, Tag reports a run of two or more same-side swings with the minimum swing
		// size, or else the swing sequence.
		if (state.BarIndex == 0) {
			int run = 0;
			for (int i = _swings.Count - 1; i >= 0 && _swings[i].Flag == _swings[_swings.Count - 1].Flag; i--)
				run++;
			bool lastIsHigh = _swings.Count > 0 && _swings[_swings.Count - 1].Flag;
			if (run >= 2 && lastIsHigh) {
				state.Tag = StringResources.EO() + state.Momentum.ToString(StringResources.Eo(), CultureInfo.InvariantCulture) + StringResources.EP();
				return;
			}
			if (run >= 2) {
				state.Tag = StringResources.Ep() + state.Momentum.ToString(StringResources.Eo(), CultureInfo.InvariantCulture) + StringResources.EQ();
				return;
			}
			state.Tag = StringResources.Eq() + sequence + StringResources.F();
			return;
		}
		switch (state.Phase) {
		case ScTrendPhase.CambioConfirmado:
			state.Tag = StringResources.CJ() + (state.Direction > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.Cj() + (state.BarIndex > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.ER() + (openText.Length > 0 ? StringResources.Bt() + openText : StringResources.B()) + StringResources.F();
			break;
		case ScTrendPhase.Transicion:
			state.Tag = StringResources.Er() + trendSide + StringResources.ES() + (state.BarIndex < 0 ? StringResources.ET() : StringResources.Es()) + sequence + StringResources.Et();
			// A pending break describes the confirmation rule. Otherwise an anchor alone adds its
			// text, and a counter-swing price appends a further part.
			if (state.IsExhausted)
				state.Source = StringResources.EU() + anchor + StringResources.Eu() + this.DescribeConfirmation(state) + StringResources.F();
			else if (anchor.Length > 0)
				state.Source = StringResources.EV() + anchor + StringResources.Ev() + (state.BarIndex < 0 ? StringResources.Ew() : StringResources.EW()) + StringResources.EX() + counterSide + StringResources.F();
			if (!double.IsNaN(state.TargetPrice))
				state.Source = state.Source + StringResources.Ex() + (state.BarIndex < 0 ? StringResources.Ey() : StringResources.EY()) + FormatPrice(state.TargetPrice) + StringResources.F();
			break;
		case ScTrendPhase.Debilitandose:
			state.Tag = StringResources.Cq() + trendSide + StringResources.EZ() + (state.BarIndex < 0 ? StringResources.eA() : StringResources.Ez()) + (state.IsReversal ? StringResources.ea() : StringResources.B()) + sequence + (slopeText == StringResources.Em() ? StringResources.eB() : StringResources.B()) + StringResources.F();
			if (anchor.Length > 0)
				state.Source = StringResources.EV() + anchor + StringResources.eb();
			break;
		default:
			state.Tag = StringResources.Cq() + trendSide + StringResources.eC() + (state.BarIndex > 0 ? StringResources.eD() : StringResources.ec()) + StringResources.ed() + (openText.Length > 0 ? StringResources.Bt() + openText : StringResources.B()) + (slopeText.Length > 0 ? StringResources.DK() + slopeText : StringResources.B()) + StringResources.F();
			if (anchor.Length > 0)
				state.Source = StringResources.eE() + anchor + StringResources.F();
			break;
		}
	}

	/// <summary>
	/// Follows the same ConfirmMode branches as the confirmation in Update, so the text matches
	/// MinSwingBars and AllowRetest.
	/// </summary>
	private string DescribeConfirmation(TrendState state) {
		string side = state.BarIndex < 0 ? StringResources.Ew() : StringResources.EW();
		string text = _settings.ConfirmMode == default(ScConfirmMode) ? StringResources.eG() + side
			: _settings.ConfirmMode == ScConfirmMode.CierreSostenido ? _settings.MinSwingBars + StringResources.eF() + side
			: StringResources.ee() + _settings.MinSwingBars + StringResources.eF() + side + StringResources.ef() + (state.BarIndex < 0 ? StringResources.dW() : StringResources.dv());
		if (_settings.AllowRetest)
			text = text + StringResources.eg() + (state.BarIndex < 0 ? StringResources.Cy() : StringResources.CZ()) + StringResources.eH();
		return text;
	}
}
}
