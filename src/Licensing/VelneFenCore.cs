/*
 * Combines four per-series IndicatorEngine instances into one SignalState for each primary bar
 * time. ProcessTick adds a bar to one slot and runs Evaluate once every slot's last bar time
 * equals the newest slot-0 time, or when a later slot-0 bar arrives before that happens. Evaluate
 * builds per-slot snapshots and then calls UpdateLeader, UpdateTrigger, ComputeScore,
 * ApplyConfirmations, ApplyDivergence, ApplyAlignment and ApplyMomentumContext in that order,
 * because later steps read fields that earlier steps set. It then turns the warnings and the
 * persistent trade state into a decision. A change of decision creates a SnapshotRecord: records
 * with no direction go straight to the caller's closed list, and directional ones stay open and
 * keep being updated by later slot-0 bars until OverlapShortBars bars have passed or
 * DrainPendingTrades flushes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Resources;

namespace Licensing
{
    /// <summary>
    /// Instances are stateful: the trigger, the leader, the active trade, the last decision and the
    /// open records all persist across Evaluate calls, so results depend on the order in which bars
    /// arrive.
    /// </summary>
    public class TrendSignalEngine
    {
        /// <summary>
        /// Slot indices into the engine array and Symbols. Slot 0 is the primary series: it
        /// controls when evaluation happens and is the only slot that updates open records.
        /// </summary>
        public const int SlotZero = 0;
        public const int SlotOne = 1;
        public const int SlotTwo = 2;
        public const int SlotThree = 3;

        private readonly StrategySettings _settings;
        /// <summary>
        /// Copied into IsValid on every new SnapshotRecord.
        /// </summary>
        public bool OutputFlag;
        /// <summary>
        /// Replaced by every Evaluate call.
        /// </summary>
        public SignalState LastSnapshot;
        /// <summary>
        /// Holds +1, -1 or 0 for no trade. It is set from the trigger direction on entry and reset
        /// to 0 by any exit reason or by a flat result.
        /// </summary>
        private int _activeDirection;
        /// <summary>
        /// Counts evaluations since entry and is incremented before the exit checks. Going above
        /// TargetBars forces an exit.
        /// </summary>
        private int _barsInTrade;
        /// <summary>
        /// The trigger level at entry (state.Confidence), used as the reference for the
        /// RiskFactor*PullbackRatio stop distance.
        /// </summary>
        private double _entryLevel;
        private DateTime _entryTime;
        /// <summary>
        /// Latched trigger: its direction, the evaluations since it fired, and its reference level.
        /// It persists until StopBars evaluations pass or slot 0 stops holding beyond the level.
        /// </summary>
        private int _triggerDirection;
        private int _triggerAge;
        private double _triggerLevel;
        /// <summary>
        /// Number of consecutive evaluations with the same leader candidate. Two in a row promote
        /// the candidate to _leader.
        /// </summary>
        private int _leaderStreak;
        private readonly IndicatorEngine[] _engines = new IndicatorEngine[4];
        /// <summary>
        /// _lastEvaluated stops the same primary time from being evaluated twice. _lastPrimaryTime
        /// is the newest slot-0 bar time still waiting to be evaluated.
        /// </summary>
        private DateTime _lastEvaluated = DateTime.MinValue;
        private DateTime _lastPrimaryTime = DateTime.MinValue;
        /// <summary>
        /// The previous decision. It is compared with the new one to detect changes, and only
        /// changes produce records.
        /// </summary>
        private VelneFenLib.McDecision _lastDecision = VelneFenLib.McDecision.Mantener;
        private string _triggerReason = StringResources.B();
        private string _leader = StringResources.Bo();
        private string _leaderCandidate = StringResources.Bo();
        /// <summary>
        /// Records with a nonzero DetailLevel that are still collecting excursion ratios from later
        /// slot-0 bars.
        /// </summary>
        private readonly List<SnapshotRecord> _openRecords = new List<SnapshotRecord>();
        /// <summary>
        /// Starts as a clone of DefaultSymbols so that writes to this array leave the static
        /// defaults unchanged. An array supplied by the caller replaces it as given.
        /// </summary>
        public string[] Symbols = (string[])DefaultSymbols.Clone();

        /// <summary>
        /// The symbols argument is used only when it has exactly four entries; otherwise the
        /// defaults stay. Each engine receives the symbol for its slot and the shared settings.
        /// </summary>
        public TrendSignalEngine(StrategySettings settings, string[] symbols = null)
        {
            _settings = settings;
            if (symbols != null && symbols.Length == 4)
            {
                Symbols = symbols;
            }
            for (int vI = 0; vI < 4; vI++)
            {
                _engines[vI] = new IndicatorEngine(Symbols[vI], settings);
            }
        }

        public bool TryGetPrice(int slot, out double price)
        {
            // Always outputs the slot's Vwap. The return value is the engine's InSession flag, not
            // a test of whether the price is meaningful.
            price = _engines[slot].Vwap;
            return _engines[slot].InSession;
        }

        public DateTime GetLastTime(int slot)
        {
            return _engines[slot].LastTime;
        }

        /// <summary>
        /// Returns zero, one or two states. Example: the slot-0 bar at 10:01 arrives while slot 2
        /// is still at 10:00, so nothing is evaluated. When the slot-0 bar at 10:02 arrives, 10:01
        /// is evaluated first with whatever the lagging slots hold. Then 10:02 is added and is
        /// evaluated as well if every other slot already has a 10:02 bar.
        /// </summary>
        public List<SignalState> ProcessTick(int slot, TimeSample sample, List<SnapshotRecord> closed)
        {
            List<SignalState> vList = new List<SignalState>();
            // A newer slot-0 bar forces evaluation of the pending primary time, so a lagging
            // series can delay an evaluation by at most one primary bar.
            if (slot == 0 && _lastPrimaryTime != DateTime.MinValue && _lastPrimaryTime > _lastEvaluated && sample.Timestamp > _lastPrimaryTime)
            {
                vList.Add(Evaluate(_lastPrimaryTime, closed));
            }
            IndicatorEngine vG = _engines[slot];
            // Bars at or before the slot's last time are dropped. An evaluation already added
            // above is still returned.
            if (sample.Timestamp <= vG.LastTime)
            {
                return vList;
            }
            vG.AddBar(sample);
            if (slot == 0)
            {
                _lastPrimaryTime = sample.Timestamp;
                // Open records advance only on primary bars, so their DetailCount counts slot-0
                // bars.
                UpdateOpenRecords(sample, closed);
            }
            // Nothing is pending: either no slot-0 bar has arrived yet or its time has already
            // been evaluated.
            if (!(_lastPrimaryTime != DateTime.MinValue) || !(_lastPrimaryTime > _lastEvaluated))
            {
                return vList;
            }
            bool vFlag = true;
            // Evaluation needs every slot stamped exactly at the primary time. A gap in any series
            // defers the evaluation to the next slot-0 bar.
            for (int vJ = 0; vJ < 4; vJ++)
            {
                if (_engines[vJ].LastTime != _lastPrimaryTime)
                {
                    vFlag = false;
                }
            }
            if (vFlag)
            {
                vList.Add(Evaluate(_lastPrimaryTime, closed));
            }
            return vList;
        }

        /// <summary>
        /// Moves every open record into the given list, marks it confirmed, and empties the open
        /// list. Drained records receive no further excursion updates.
        /// </summary>
        public void DrainPendingTrades(List<SnapshotRecord> records)
        {
            foreach (SnapshotRecord vI in _openRecords)
            {
                vI.IsConfirmed = true;
                records.Add(vI);
            }
            _openRecords.Clear();
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt does not shift an unvisited record into the current
        /// index. Bars at or before a record's RecordDate are ignored.
        /// </summary>
        private void UpdateOpenRecords(TimeSample sample, List<SnapshotRecord> closed)
        {
            for (int vJ = _openRecords.Count - 1; vJ >= 0; vJ--)
            {
                SnapshotRecord vI = _openRecords[vJ];
                if (!(sample.Timestamp <= vI.RecordDate))
                {
                    vI.DetailCount++;
                    // For DetailLevel > 0, the first value is Secondary minus the record price and
                    // the second is the record price minus Tertiary; the negative side swaps them.
                    // Both are divided by PullbackRatio and kept as running maxima. Example: price
                    // 100, Secondary 103, PullbackRatio 2 gives ChangeRatio of at least 1.5.
                    double vNumber = ((vI.DetailLevel > 0) ? (sample.Secondary - vI.Price) : (vI.Price - sample.Tertiary));
                    double vNumber1 = ((vI.DetailLevel > 0) ? (vI.Price - sample.Tertiary) : (sample.Secondary - vI.Price));
                    vI.ChangeRatio = Math.Max(vI.ChangeRatio, vNumber / _settings.PullbackRatio);
                    vI.ScoreRatio = Math.Max(vI.ScoreRatio, vNumber1 / _settings.PullbackRatio);
                    // ExtraRatio is overwritten on each bar, so it reflects only the latest
                    // Quaternary, not a maximum.
                    vI.ExtraRatio = ((vI.DetailLevel > 0) ? (sample.Quaternary - vI.Price) : (vI.Price - sample.Quaternary)) / _settings.PullbackRatio;
                    // A record stays open until it has seen OverlapShortBars later primary bars,
                    // and then moves to the closed list.
                    if (vI.DetailCount < _settings.OverlapShortBars)
                    {
                        continue;
                    }
                    closed.Add(vI);
                    _openRecords.RemoveAt(vJ);
                }
            }
        }

        /// <summary>
        /// Builds the full SignalState for one primary time and updates the trade, trigger, leader
        /// and decision state. _lastEvaluated is set first so that ProcessTick will not evaluate
        /// this time again.
        /// </summary>
        private SignalState Evaluate(DateTime time, List<SnapshotRecord> closed)
        {
            _lastEvaluated = time;
            SignalState vF = new SignalState();
            vF.EntryDate = time;
            IndicatorEngine vG = _engines[0];
            TimeSample vE = vG.Bars[vG.Bars.Count - 1];
            // Price fields come from the last slot-0 bar even when other slots lag behind it.
            vF.EntryPrice = vE.Quaternary;
            vF.StopPrice = vE.Secondary;
            vF.TargetPrice = vE.Tertiary;
            vF.ExitPrice = vE.Primary;
            vF.PositionSize = vE.Quinary;
            for (int vJ = 0; vJ < 4; vJ++)
            {
                // A slot with no snapshot gets a new one carrying only its series name. Otherwise
                // the Clone of its latest snapshot is used, and the fields below are written onto
                // that.
                MarketSnapshot vF1 = ((_engines[vJ].LatestSnapshot == null) ? new MarketSnapshot()
				{
					SeriesName = Symbols[vJ]
				} : _engines[vJ].LatestSnapshot.Clone());
                // Sequence is the staleness in minutes between the evaluated time and the slot's
                // last bar, rounded. 9999 marks a slot with no bars. Example: evaluated at 10:05
                // with a slot's last bar at 10:02 gives 3.
                vF1.Sequence = ((!(_engines[vJ].LastTime == DateTime.MinValue)) ? (int)Math.Round((time - _engines[vJ].LastTime).TotalMinutes) : 9999);
                bool vFlag = time.TimeOfDay > new TimeSpan(9, 30, 0) && time.TimeOfDay <= new TimeSpan(16, 0, 0);
                // With ReverseSignals set and the time outside the window after 09:30 up to 16:00,
                // the allowed staleness is the larger of TrendConfirmBars and MaxSignalsPerDay;
                // otherwise it is TrendConfirmBars. Example: TrendConfirmBars 2 and Sequence 3
                // flags the slot.
                vF1.IsFlagged = vF1.Sequence > (_settings.ReverseSignals && !vFlag ? Math.Max(_settings.TrendConfirmBars, _settings.MaxSignalsPerDay) : _settings.TrendConfirmBars);
                // A stale slot's one-bar change is zeroed so it cannot count as current movement
                // in the trigger and scoring steps.
                if (vF1.Sequence > 0)
                {
                    vF1.ChangeOneBar = 0;
                }
                vF.Snapshots[vJ] = vF1;
                // Any slot without enough history, or flagged as stale, sets IsLong and is marked
                // SinDatos. That marking feeds the warning listing those series and makes
                // ApplyConfirmations skip the slot.
                if (!vF1.HasEnoughHistory || vF1.IsFlagged)
                {
                    vF.IsLong = true;
                    vF1.ConfirmationState = VelneFenLib.McConfirm.SinDatos;
                }
            }
            // IsShort works as a session test here. With ReverseSignals it is false only when the
            // previous minute falls in hour 17. Otherwise it is true strictly after SessionStart
            // and up to SessionEnd inclusive.
            vF.IsShort = (_settings.ReverseSignals ? time.AddMinutes(-1).Hour != 17 : (time.TimeOfDay <= _settings.SessionStart ? false : time.TimeOfDay <= _settings.SessionEnd));
            MarketSnapshot item = vF.Snapshots[0];
            double vNumber = 0;
            int vI = 0;
            // Score is slot 0's MomentumValue minus the mean MomentumValue of the usable slots
            // among 1-3. Example: 1.2 against 0.4 and 0.8 gives 0.6. With no usable slot, Score is
            // 0.
            for (int vJ = 1; vJ < 4; vJ++)
            {
                if (vF.Snapshots[vJ].HasEnoughHistory && !vF.Snapshots[vJ].IsFlagged)
                {
                    vNumber += vF.Snapshots[vJ].MomentumValue;
                    vI++;
                }
            }
            vF.Score = (vI > 0 ? item.MomentumValue - vNumber / vI : 0);
            // UpdateTrigger must run before the lines below, because it sets MaxBars and
            // Confidence, which the direction, scoring and entry logic read.
            UpdateLeader(vF);
            UpdateTrigger(vF);
            // Working direction: the latched trigger if there is one, otherwise the sign of slot
            // 0's CompositeScore.
            int vNumber1 = (vF.MaxBars == 0 ? Math.Sign(item.CompositeScore) : vF.MaxBars);
            // Both directional scores are always computed. Bars takes the one for the working
            // direction, or the larger of the two when the direction is 0.
            vF.Retries = ComputeScore(vF, 1);
            vF.Level = ComputeScore(vF, -1);
            vF.Shares = vNumber1;
            vF.Bars = (vNumber1 > 0 ? vF.Retries : (vNumber1 < 0 ? vF.Level : Math.Max(vF.Retries, vF.Level)));
            ApplyConfirmations(vF, vNumber1);
            ApplyDivergence(vF, vNumber1);
            // With a nonzero direction, Bars loses OverlapBars points on Alta divergence or
            // OpenRangeShort points on Media, floored at 0. The reduced value is then written back
            // into the matching directional score.
            if (vNumber1 != 0)
            {
                vF.Bars = Math.Max(0, vF.Bars - (vF.DivLevel == VelneFenLib.McDivLevel.Alta ? _settings.OverlapBars : (vF.DivLevel == VelneFenLib.McDivLevel.Media ? _settings.OpenRangeShort : 0)));
            }
            if (vNumber1 > 0)
            {
                vF.Retries = vF.Bars;
            }
            else if (vNumber1 < 0)
            {
                vF.Level = vF.Bars;
            }
            ApplyAlignment(vF, vNumber1);
            ApplyMomentumContext(vF, vNumber1);
            // Warnings are collected in a fixed order, and the first one becomes Notes when the
            // result is flat.
            if (vF.IsLong)
            {
                List<string> vSs = new List<string>();
                for (int vJ = 0; vJ < 4; vJ++)
                {
                    if (vF.Snapshots[vJ].ConfirmationState == VelneFenLib.McConfirm.SinDatos)
                    {
                        vSs.Add(Symbols[vJ]);
                    }
                }
                vF.Warnings.Add(StringResources.BT() + string.Join(StringResources.Bt(), vSs.ToArray()) + StringResources.aN());
            }
            // Outside the session test the volume-filter warning applies. Inside it, a separate
            // warning covers the first MinSignalsPerDay minutes after SessionStart.
            if (_settings.UseVolumeFilter && !vF.IsShort)
            {
                vF.Warnings.Add(StringResources.BU());
            }
            else if (_settings.UseVolumeFilter && (!_settings.ReverseSignals || time.TimeOfDay > _settings.SessionStart) && time.TimeOfDay <= _settings.SessionStart.Add(TimeSpan.FromMinutes((double)_settings.MinSignalsPerDay)))
            {
                vF.Warnings.Add(string.Concat(StringResources.Bu(), _settings.MinSignalsPerDay, StringResources.BV()));
            }
            if (!vF.IsLong && vNumber1 != 0 && vF.DivLevel == VelneFenLib.McDivLevel.Alta)
            {
                vF.Warnings.Add(StringResources.Bv());
            }
            if (!vF.IsLong && vNumber1 != 0 && vF.ExitBar > _settings.EntryDelayBars)
            {
                vF.Warnings.Add(StringResources.BW());
            }
            // Range check on the last primary bar. Example: Secondary minus Tertiary of 6, Atr 2
            // and CapMultiplier 2.5 gives a ratio of 3, which is above 2.5 and adds a warning
            // showing 3 in the resource format.
            if (item.Atr > 0 && vE.Secondary - vE.Tertiary > _settings.CapMultiplier * item.Atr)
            {
                vF.Warnings.Add(StringResources.Bw() + ((vE.Secondary - vE.Tertiary) / item.Atr).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.Bx());
            }
            // Any warning forces McDecision.NoOperar and drops the active trade without logging an
            // exit reason.
            vF.IsFlat = vF.Warnings.Count > 0;
            VelneFenLib.McDecision vMcDecision = _lastDecision;
            VelneFenLib.McDecision vMcDecision1;
            if (vF.IsFlat)
            {
                vMcDecision1 = VelneFenLib.McDecision.NoOperar;
                vF.Notes = vF.Warnings[0];
                _activeDirection = 0;
            }
            else
            {
                // Entry requires at least CooldownBars confirming slots, no strongly contradicting
                // slot, at most EntryDelayBars contradicting slots, and Bars at or above
                // HistoryLimit when that limit is positive.
                bool vCanEnter = vF.MinBars >= _settings.CooldownBars && vF.EntryBar == 0 && vF.ExitBar <= _settings.EntryDelayBars && (_settings.HistoryLimit <= 0 || !(vF.Bars < _settings.HistoryLimit));
                if (_activeDirection != 0)
                {
                    // The exit checks run in sequence, and the last one that matches supplies the
                    // reason: trend lost or close across SmoothedMean; close beyond the entry
                    // level by RiskFactor*PullbackRatio; an enterable opposite trigger; or more
                    // than TargetBars evaluations held.
                    _barsInTrade++;
                    bool vFlag1 = false;
                    string vBa = StringResources.B();
                    if (_activeDirection > 0 && (!item.IsTrendActive || item.ClosePrice < item.SmoothedMean))
                    {
                        vFlag1 = true;
                        vBa = StringResources.BY();
                    }
                    if (_activeDirection < 0 && (!item.IsTrendActive || item.ClosePrice > item.SmoothedMean))
                    {
                        vFlag1 = true;
                        vBa = StringResources.By();
                    }
                    if (_activeDirection > 0 && item.ClosePrice < _entryLevel - _settings.RiskFactor * _settings.PullbackRatio)
                    {
                        vFlag1 = true;
                        vBa = StringResources.BZ();
                    }
                    if (_activeDirection < 0 && item.ClosePrice > _entryLevel + _settings.RiskFactor * _settings.PullbackRatio)
                    {
                        vFlag1 = true;
                        vBa = StringResources.Bz();
                    }
                    if (vF.MaxBars == -_activeDirection && vCanEnter)
                    {
                        vFlag1 = true;
                        vBa = StringResources.bA();
                    }
                    if (_barsInTrade > _settings.TargetBars)
                    {
                        vFlag1 = true;
                        vBa = string.Concat(StringResources.ba(), _settings.TargetBars, StringResources.bB());
                    }
                    if (vFlag1)
                    {
                        _activeDirection = 0;
                        vF.Errors.Add(StringResources.bb() + vBa);
                    }
                }
                // Entry is checked after the exit checks in the same evaluation, so an enterable
                // opposite trigger closes the trade and opens the reverse one at once.
                if (_activeDirection == 0 && vF.MaxBars != 0 && vCanEnter)
                {
                    _activeDirection = vF.MaxBars;
                    _barsInTrade = 0;
                    // The trigger level becomes the stop reference that the exit checks use on
                    // later evaluations.
                    _entryLevel = vF.Confidence;
                    _entryTime = time;
                }
                if (_activeDirection != 0)
                {
                    vMcDecision1 = (_activeDirection > 0 ? VelneFenLib.McDecision.Comprar : VelneFenLib.McDecision.Vender);
                    vF.Notes = string.Concat(new object[] { StringResources.bC(), (_activeDirection > 0 ? StringResources.bD() : StringResources.bc()), StringResources.aM(), _triggerReason, StringResources.bd(), vF.MinBars, StringResources.bE() });
                    vF.Age = _barsInTrade;
                    vF.LastUpdate = _entryTime;
                }
                else
                {
                    vMcDecision1 = VelneFenLib.McDecision.Mantener;
                    // When holding, Notes states why there was no entry: no trigger, too few
                    // confirmations, Bars below a positive HistoryLimit, a strong contradiction,
                    // or a general note for the remaining case. If an exit fired, its reason is
                    // prefixed.
                    if (vF.MaxBars == 0)
                    {
                        vF.Notes = StringResources.be();
                    }
                    else if (vF.EntryBar <= 0)
                    {
                        if (vF.MinBars < _settings.CooldownBars)
                        {
                            vF.Notes = string.Concat(StringResources.bf(), vF.MinBars, StringResources.bG());
                        }
                        else if (_settings.HistoryLimit <= 0 || !(vF.Bars < _settings.HistoryLimit))
                        {
                            vF.Notes = StringResources.bh();
                        }
                        else
                        {
                            vF.Notes = string.Concat(new object[] { StringResources.bg(), vF.Bars, StringResources.bH(), _settings.HistoryLimit, StringResources.aN() });
                        }
                    }
                    else
                    {
                        vF.Notes = StringResources.bF();
                    }
                    if (vF.Errors.Count > 0)
                    {
                        vF.Notes = string.Concat(vF.Errors[0], StringResources.a(), vF.Notes);
                    }
                }
            }
            vF.Decision = vMcDecision1;
            // IsOpen marks a change of decision since the previous evaluation. Only a change
            // creates a record.
            vF.IsOpen = vMcDecision1 != vMcDecision;
            _lastDecision = vMcDecision1;
            // True only when the decision has just changed to NoOperar and Notes equals the text
            // added for Alta divergence.
            vF.IsPending = ((!vF.IsOpen || vMcDecision1 != VelneFenLib.McDecision.NoOperar ? false : vF.Notes == StringResources.Bv()));
            if (vF.IsOpen)
            {
                SnapshotRecord vRecord = new SnapshotRecord()
				{
					RecordDate = time,
					Exchange = DecisionText(vMcDecision1),
					Description = vF.Notes,
					Sequence = vF.Bars,
					Price = vF.EntryPrice,
					Category = (vF.MaxBars > 0 ? StringResources.bD() : (vF.MaxBars < 0 ? StringResources.bc() : StringResources.bI())),
					Tag = vF.Reason,
					Remarks = DescribeSnapshot(vF),
					Origin = vF.Symbol,
					Status = item.ChangeOneBar.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.bi() + item.ChangeThreeBars.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.bi() + item.ChangeFiveBars.ToString(StringResources.Bq(), CultureInfo.InvariantCulture),
					Owner = vF.Label,
					Volume = vF.Score,
					Reference = vF.Source,
					Extra = DivLevelText(vF.DivLevel),
					Count = vF.Streak
				};
                // DetailLevel carries the record's side: +1 for Comprar, -1 for Vender, 0
                // otherwise. Records at 0 close immediately; the others wait in _openRecords for
                // excursion updates.
                switch (vMcDecision1)
                {
                    case VelneFenLib.McDecision.Comprar:
                    {
                        vRecord.DetailLevel = 1;
                        break;
                    }
                    case VelneFenLib.McDecision.Vender:
                    {
                        vRecord.DetailLevel = -1;
                        break;
                    }
                    default:
                    {
                        vRecord.DetailLevel = 0;
                        break;
                    }
                }
                vRecord.IsValid = OutputFlag;
                if (vRecord.DetailLevel == 0)
                {
                    closed.Add(vRecord);
                }
                else
                {
                    _openRecords.Add(vRecord);
                }
            }
            LastSnapshot = vF;
            return vF;
        }

        /// <summary>
        /// Looks for a fresh trigger on slot 0, only when it has enough history, an active trend
        /// and more than RsiPeriod+1 bars. A long trigger needs CompositeScore of at least 1,
        /// positive one-bar and three-bar changes, and MeanState above 0. The first matching test
        /// wins: Quaternary crossing above the prior RsiPeriod HighestHigh plus the buffer,
        /// crossing above LastPH plus the buffer, or a recent close below Vwap with the previous
        /// bar under SmoothedMean plus MeanBandRatio*Atr. The short side mirrors this.
        /// </summary>
        private void UpdateTrigger(SignalState state)
        {
            IndicatorEngine item;
            item = _engines[0];
            MarketSnapshot vCuk = state.Snapshots[0];
            // The buffer is RiskFactor times PullbackRatio. Example: 0.5 * 4 requires a cross 2
            // beyond the level.
            double vNumber = _settings.RiskFactor * _settings.PullbackRatio;
            int vC = 0;
            double vLevel = double.NaN;
            string vBa = StringResources.B();
            if (vCuk.HasEnoughHistory && vCuk.IsTrendActive && item.Bars.Count > _settings.RsiPeriod + 1)
            {
                TimeSample vCwv = item.Bars[item.Bars.Count - 1];
                TimeSample cwv = item.Bars[item.Bars.Count - 2];
                double vNumber1 = item.HighestHigh(_settings.RsiPeriod, 1);
                double vNumber2 = item.LowestLow(_settings.RsiPeriod, 1);
                bool vFlag = vCuk.CompositeScore >= 1 && vCuk.ChangeOneBar > 0 && vCuk.ChangeThreeBars > 0;
                bool vFlag1 = vCuk.CompositeScore <= -1 && vCuk.ChangeOneBar < 0 && vCuk.ChangeThreeBars < 0;
                bool vFlag2 = vCuk.MeanState > 0;
                bool vFlag3 = vCuk.MeanState < 0;
                if (vFlag && vFlag2)
                {
                    // A cross needs the previous bar at or under the threshold and the current bar
                    // above it, so a bar already beyond the threshold does not fire again.
                    if (vCwv.Quaternary > vNumber1 + vNumber && cwv.Quaternary <= vNumber1 + vNumber)
                    {
                        vC = 1;
                        vLevel = vNumber1;
                        vBa = string.Concat(StringResources.bJ(), _settings.RsiPeriod, StringResources.bj());
                    }
                    else if (!double.IsNaN(item.LastPH) && vCwv.Quaternary > item.LastPH + vNumber && cwv.Quaternary <= item.LastPH + vNumber)
                    {
                        vC = 1;
                        vLevel = item.LastPH;
                        vBa = StringResources.bK();
                    }
                    else if (item.CloseBelowVwapWithin(_settings.MinSignalCount) && cwv.Quaternary < vCuk.SmoothedMean + _settings.MeanBandRatio * vCuk.Atr)
                    {
                        vC = 1;
                        vLevel = vCuk.SmoothedMean;
                        vBa = StringResources.bk();
                    }
                }
                // The short tests run only if no long trigger fired.
                if (vC == 0 && vFlag1 && vFlag3)
                {
                    if (vCwv.Quaternary < vNumber2 - vNumber && cwv.Quaternary >= vNumber2 - vNumber)
                    {
                        vC = -1;
                        vLevel = vNumber2;
                        vBa = string.Concat(StringResources.bL(), _settings.RsiPeriod, StringResources.bj());
                    }
                    else if (!double.IsNaN(item.LastPL) && vCwv.Quaternary < item.LastPL - vNumber && cwv.Quaternary >= item.LastPL - vNumber)
                    {
                        vC = -1;
                        vLevel = item.LastPL;
                        vBa = StringResources.bK();
                    }
                    else if (item.CloseAboveVwapWithin(_settings.MinSignalCount) && cwv.Quaternary > vCuk.SmoothedMean - _settings.MeanBandRatio * vCuk.Atr)
                    {
                        vC = -1;
                        vLevel = vCuk.SmoothedMean;
                        vBa = StringResources.bl();
                    }
                }
            }
            // A new trigger resets the age. An existing trigger ages by one and is dropped after
            // StopBars evaluations, or once slot 0 stops closing beyond both the trigger level and
            // SmoothedMean with an active trend.
            if (vC != 0)
            {
                _triggerDirection = vC;
                _triggerAge = 0;
                _triggerLevel = vLevel;
                _triggerReason = vBa;
                state.Alerted = true;
            }
            else if (_triggerDirection != 0)
            {
                _triggerAge++;
                bool vHolding = vCuk.IsTrendActive && (_triggerDirection > 0 ? vCuk.ClosePrice > _triggerLevel && vCuk.ClosePrice > vCuk.SmoothedMean : vCuk.ClosePrice < _triggerLevel && vCuk.ClosePrice < vCuk.SmoothedMean);
                if (_triggerAge >= _settings.StopBars || !vHolding)
                {
                    _triggerDirection = 0;
                }
            }
            // With no trigger, Confidence becomes NaN and Reason gets the default resource text.
            state.MaxBars = _triggerDirection;
            state.Confidence = (_triggerDirection == 0 ? double.NaN : _triggerLevel);
            state.Reason = (_triggerDirection == 0 ? StringResources.B() : _triggerReason);
        }

        /// <summary>
        /// Builds an additive score, clamps it to 0..100 and rounds it. Slot 0's composite in the
        /// given direction adds full ChannelLength weight at 2 or more and 0.6 at 1. Each usable
        /// slot from 1 to 3 adds its own weight times 1, 0.7 or 0.3 for composites of 2 or more, 1
        /// or 0. Trend alignment, change-sign agreement and Score bands follow. Example:
        /// ChannelLength 30 with a composite of 1 adds 18.
        /// </summary>
        private int ComputeScore(SignalState state, int direction)
        {
            MarketSnapshot vD = state.Snapshots[0];
            double vNumber = 0;
            int vCuz = vD.CompositeScore * direction;
            vNumber += _settings.ChannelLength * (vCuz >= 2 ? 1 : (vCuz == 1 ? 0.6 : 0));
            // Index 0 is a placeholder so that the weights line up with slots 1-3.
            int[] vNumber1 = new int[] { 0, _settings.ChannelShortLength, _settings.PivotSpan, _settings.PivotShortSpan };
            for (int vI = 1; vI < 4; vI++)
            {
                MarketSnapshot vF = state.Snapshots[vI];
                if (vF.HasEnoughHistory && !vF.IsFlagged)
                {
                    int vCuz1 = vF.CompositeScore * direction;
                    vNumber += vNumber1[vI] * (vCuz1 >= 2 ? 1 : (vCuz1 == 1 ? 0.7 : (vCuz1 == 0 ? 0.3 : 0)));
                }
            }
            int vJ = 0;
            for (int vI = 0; vI < 4; vI++)
            {
                if (state.Snapshots[vI].IsTrendActive && state.Snapshots[vI].MeanState == direction)
                {
                    vJ++;
                }
            }
            // Adds GapLookback times the fraction of the four slots with an active trend and
            // MeanState equal to the direction. Example: 3 of 4 with GapLookback 20 adds 15.
            vNumber += _settings.GapLookback * vJ / 4.0;
            int vNumber2 = (Math.Sign(vD.ChangeOneBar) == direction ? 1 : 0) + (Math.Sign(vD.ChangeThreeBars) == direction ? 1 : 0) + (Math.Sign(vD.ChangeFiveBars) == direction ? 1 : 0);
            vNumber += _settings.GapShortLookback * vNumber2 / 3.0;
            // Score bands: 0.5 or more gives full OpenRangeBars weight, 0 to 0.5 gives half, -0.5
            // to 0 gives a quarter, and below that gives nothing.
            double vNumber3 = state.Score * direction;
            vNumber += _settings.OpenRangeBars * (vNumber3 >= 0.5 ? 1 : (vNumber3 >= 0 ? 0.5 : (vNumber3 >= -0.5 ? 0.25 : 0)));
            return (int)Math.Round(Math.Max(0, Math.Min(100, vNumber)));
        }

        /// <summary>
        /// Classifies slots 1-3 against the direction, skipping SinDatos slots. Agreement by 1 or
        /// more increments MinBars, -1 or worse increments ExitBar, and -2 or worse increments
        /// EntryBar as well. With direction 0, each non-SinDatos slot becomes NoAplica and nothing
        /// is counted. Slot 0 becomes Confirma only when its own composite agrees by at least 1;
        /// otherwise it is set to SinDatos.
        /// </summary>
        private void ApplyConfirmations(SignalState state, int direction)
        {
            for (int vI = 1; vI < 4; vI++)
            {
                MarketSnapshot vF = state.Snapshots[vI];
                if (vF.ConfirmationState != VelneFenLib.McConfirm.SinDatos)
                {
                    if (direction == 0)
                    {
                        vF.ConfirmationState = VelneFenLib.McConfirm.NoAplica;
                    }
                    else
                    {
                        int vCuz = vF.CompositeScore * direction;
                        vF.ConfirmationState = (vCuz >= 1 ? VelneFenLib.McConfirm.Confirma : (vCuz == 0 ? VelneFenLib.McConfirm.Neutral : (vCuz == -1 ? VelneFenLib.McConfirm.Contradice : VelneFenLib.McConfirm.ContradiceFuerte)));
                        if (vCuz >= 1)
                        {
                            state.MinBars++;
                        }
                        if (vCuz <= -1)
                        {
                            state.ExitBar++;
                        }
                        if (vCuz <= -2)
                        {
                            state.EntryBar++;
                        }
                    }
                }
            }
            MarketSnapshot vD = state.Snapshots[0];
            VelneFenLib.McConfirm vC = ((direction == 0 || state.Snapshots[0].CompositeScore * direction < 1 ? true : false) ? VelneFenLib.McConfirm.SinDatos : VelneFenLib.McConfirm.Confirma);
            vD.ConfirmationState = vC;
        }

        /// <summary>
        /// Adds to each usable slot's Generation: 2 for a strongly opposite composite, 1 for a
        /// weakly opposite one, 1 for each slot-0 breakout the slot lacks on an allowed side, and 1
        /// when the slot moved at least ExtensionFactor over five bars but slot 0 moved less than
        /// MomentumThreshold in the same direction. The summed Generation values set Streak, and
        /// DivLevel is Alta at ExitBars or more and Media at RetraceBars or more.
        /// </summary>
        private void ApplyDivergence(SignalState state, int direction)
        {
            MarketSnapshot D;
            D = state.Snapshots[0];
            int vI = 0;
            for (int vJ = 1; vJ < 4; vJ++)
            {
                MarketSnapshot vF = state.Snapshots[vJ];
                if (vF.HasEnoughHistory && !vF.IsFlagged)
                {
                    List<string> vSs = new List<string>();
                    if (direction != 0)
                    {
                        int vCuz = vF.CompositeScore * direction;
                        if (vCuz <= -2)
                        {
                            vF.Generation = vF.Generation + 2;
                            vSs.Add(StringResources.bM());
                        }
                        else if (vCuz == -1)
                        {
                            vF.Generation++;
                            vSs.Add(StringResources.bm());
                        }
                    }
                    if (D.LongBreakout && !vF.RecentLongBreakout && direction >= 0)
                    {
                        vF.Generation++;
                        vSs.Add(StringResources.bN());
                    }
                    if (D.ShortBreakout && !vF.RecentShortBreakout && direction <= 0)
                    {
                        vF.Generation++;
                        vSs.Add(StringResources.bn());
                    }
                    if (Math.Abs(vF.ChangeFiveBars) >= _settings.ExtensionFactor && D.ChangeFiveBars * Math.Sign(vF.ChangeFiveBars) < _settings.MomentumThreshold)
                    {
                        vF.Generation++;
                        vSs.Add(StringResources.bO());
                    }
                    // Comment lists only the reasons that fired for this slot on this evaluation.
                    vF.Comment = string.Join(StringResources.Bt(), vSs.ToArray());
                    vI = vI + vF.Generation;
                }
            }
            state.Streak = vI;
            state.DivLevel = (vI >= _settings.ExitBars ? VelneFenLib.McDivLevel.Alta : (vI >= _settings.RetraceBars ? VelneFenLib.McDivLevel.Media : VelneFenLib.McDivLevel.Baja));
        }

        /// <summary>
        /// Rank counts trend-active slots whose MeanState matches the direction, or slot 0's
        /// MeanState when the direction is 0. Symbol gets one text if any slot lacks an active
        /// trend, another if the reference side is 0, and otherwise a text for 4, for 3, or for
        /// fewer aligned slots.
        /// </summary>
        private void ApplyAlignment(SignalState state, int direction)
        {
            int vCux = (direction != 0 ? direction : state.Snapshots[0].MeanState);
            int vJ = 0;
            int vI = 0;
            for (int vK = 0; vK < 4; vK++)
            {
                if (state.Snapshots[vK].IsTrendActive)
                {
                    vI++;
                    if (vCux != 0 && state.Snapshots[vK].MeanState == vCux)
                    {
                        vJ++;
                    }
                }
            }
            state.Rank = vJ;
            if (vI < 4)
            {
                state.Symbol = StringResources.bo();
                return;
            }
            if (vCux == 0)
            {
                state.Symbol = StringResources.bP();
                return;
            }
            state.Symbol = ((vJ == 4 ? StringResources.bq() : (vJ == 3 ? StringResources.bQ() : StringResources.bp())));
        }

        /// <summary>
        /// Falls back to slot 0's MomentumSignal when the direction is 0. The checks are ordered: a
        /// five-bar change of at least ScaleFactor with two or more of slots 1-3 agreeing over
        /// three bars; then a three-bar change on the side with at least one agreeing slot; then a
        /// five-bar change against the side; otherwise a default label.
        /// </summary>
        private void ApplyMomentumContext(SignalState state, int direction)
        {
            MarketSnapshot D;
            D = state.Snapshots[0];
            int vCuu = (direction != 0 ? direction : D.MomentumSignal);
            if (vCuu == 0)
            {
                state.Label = StringResources.bP();
                return;
            }
            int vJ = 0;
            for (int vK = 1; vK < 4; vK++)
            {
                if (state.Snapshots[vK].HasEnoughHistory && Math.Sign(state.Snapshots[vK].ChangeThreeBars) == vCuu)
                {
                    vJ++;
                }
            }
            if (D.ChangeFiveBars * vCuu >= _settings.ScaleFactor && vJ >= 2)
            {
                state.Label = StringResources.bR();
                return;
            }
            if (D.ChangeThreeBars * (double)vCuu > 0 && vJ >= 1)
            {
                state.Label = StringResources.br();
                return;
            }
            if (D.ChangeFiveBars * (double)vCuu < 0)
            {
                state.Label = StringResources.bS();
                return;
            }
            state.Label = StringResources.bs();
        }

        /// <summary>
        /// The sign of the summed usable MomentumValue picks the dominant side. The largest and
        /// second-largest signed values are then found. The top slot becomes the candidate only if
        /// it reaches StopMultiplier and leads the runner-up by at least TargetRatio. A candidate
        /// must repeat on two consecutive evaluations before it becomes _leader and sets Confirmed.
        /// Source always carries the current leader.
        /// </summary>
        private void UpdateLeader(SignalState state)
        {
            double vNumber = 0;
            for (int vI = 0; vI < 4; vI++)
            {
                if (state.Snapshots[vI].HasEnoughHistory && !state.Snapshots[vI].IsFlagged)
                {
                    vNumber += state.Snapshots[vI].MomentumValue;
                }
            }
            int vCwm = Math.Sign(vNumber);
            string vCp = StringResources.Bo();
            double vNumber1 = 0;
            double vNumber2 = 0;
            if (vCwm != 0)
            {
                for (int vI = 0; vI < 4; vI++)
                {
                    MarketSnapshot vF = state.Snapshots[vI];
                    if (vF.HasEnoughHistory && !vF.IsFlagged)
                    {
                        double vF1 = vF.MomentumValue * vCwm;
                        // Both trackers start at 0, so values at or below 0 never lead. Example:
                        // signed values 1.5, 0.4 and 0.9 leave 1.5 as best and 0.9 as second.
                        if (vF1 <= vNumber1)
                        {
                            if (vF1 > vNumber2)
                            {
                                vNumber2 = vF1;
                            }
                        }
                        else
                        {
                            vNumber2 = vNumber1;
                            vNumber1 = vF1;
                            vCp = Symbols[vI];
                        }
                    }
                }
            }
            string vBa = (vNumber1 >= _settings.StopMultiplier && vNumber1 - vNumber2 >= _settings.TargetRatio ? vCp : StringResources.Bo());
            if (vBa != _leaderCandidate)
            {
                _leaderCandidate = vBa;
                _leaderStreak = 1;
            }
            else
            {
                _leaderStreak++;
            }
            if (_leaderStreak >= 2 && _leaderCandidate != _leader)
            {
                state.Confirmed = true;
                _leader = _leaderCandidate;
            }
            state.Source = _leader;
        }

        /// <summary>
        /// Mantener and any unlisted value fall through to the last text.
        /// </summary>
        public static string DecisionText(VelneFenLib.McDecision decision)
        {
            switch (decision)
            {
                case VelneFenLib.McDecision.Comprar:
                {
                    return StringResources.bT();
                }
                case VelneFenLib.McDecision.Vender:
                {
                    return StringResources.bt();
                }
                case VelneFenLib.McDecision.NoOperar:
                {
                    return StringResources.bU();
                }
            }
            return StringResources.bu();
        }

        /// <summary>
        /// Five bands: 2 and up, 1, 0, -1, and -2 and below.
        /// </summary>
        public static string DirectionText(int value)
        {
            if (value >= 2)
            {
                return StringResources.bX();
            }
            if (value >= 1)
            {
                return StringResources.bw();
            }
            if (value > -2)
            {
                if (value > -1)
                {
                    return StringResources.bV();
                }
                return StringResources.bv();
            }
            return StringResources.bW();
        }

        public static string ConfirmText(VelneFenLib.McConfirm confirm)
        {
            switch (confirm)
            {
                case VelneFenLib.McConfirm.Confirma:
                {
                    return StringResources.bx();
                }
                case VelneFenLib.McConfirm.Neutral:
                {
                    return StringResources.bP();
                }
                case VelneFenLib.McConfirm.Contradice:
                {
                    return StringResources.bY();
                }
                case VelneFenLib.McConfirm.ContradiceFuerte:
                {
                    return StringResources.by();
                }
                case VelneFenLib.McConfirm.SinDatos:
                {
                    return StringResources.bZ();
                }
            }
            return StringResources.B();
        }

        public static string DivLevelText(VelneFenLib.McDivLevel level)
        {
            if (level == VelneFenLib.McDivLevel.Alta)
            {
                return StringResources.Ca();
            }
            if (level == VelneFenLib.McDivLevel.Media)
            {
                return StringResources.CA();
            }
            return StringResources.bz();
        }

        /// <summary>
        /// The base text comes from MomentumState, and a suffix is appended only for Acelerando or
        /// Desacelerando.
        /// </summary>
        public static string MomentumText(MarketSnapshot snapshot)
        {
            string str = (snapshot.MomentumState == VelneFenLib.McMom.Alcista ? StringResources.Cb() : (snapshot.MomentumState == VelneFenLib.McMom.Bajista ? StringResources.CB() : StringResources.bP()));
            if (snapshot.AccelerationState == VelneFenLib.McAccel.Acelerando)
            {
                str = string.Concat(str, StringResources.CC());
            }
            else if (snapshot.AccelerationState == VelneFenLib.McAccel.Desacelerando)
            {
                str = string.Concat(str, StringResources.Cc());
            }
            return str;
        }

        /// <summary>
        /// An inactive trend takes precedence over MeanState.
        /// </summary>
        public static string TrendText(MarketSnapshot snapshot)
        {
            if (!snapshot.IsTrendActive)
            {
                return StringResources.Ba();
            }
            if (snapshot.MeanState > 0)
            {
                return StringResources.Cd();
            }
            if (snapshot.MeanState >= 0)
            {
                return StringResources.bP();
            }
            return StringResources.CD();
        }

        /// <summary>
        /// Writes one separated segment per slot: the series name (falling back to the default
        /// symbol), then DirectionText of the composite or a placeholder when the slot is unusable,
        /// then the confirmation text for slots 1-3 when it is nonempty.
        /// </summary>
        public static string DescribeSnapshot(SignalState state)
        {
            StringBuilder vStringBuilder = new StringBuilder();
            for (int vI = 0; vI < 4; vI++)
            {
                MarketSnapshot vF = state.Snapshots[vI];
                if (vI > 0)
                {
                    vStringBuilder.Append(StringResources.CE());
                }
                vStringBuilder.Append(vF.SeriesName ?? DefaultSymbols[vI]).Append(' ').Append((vF.HasEnoughHistory && !vF.IsFlagged ? DirectionText(vF.CompositeScore) : StringResources.Ce()));
                string vA = ConfirmText(vF.ConfirmationState);
                if (vA.Length > 0 && vI > 0)
                {
                    vStringBuilder.Append(' ').Append(vA);
                }
            }
            return vStringBuilder.ToString();
        }

        /// <summary>
        /// Filled from resources in the static constructor. Each instance starts from a clone of
        /// it.
        /// </summary>
        public static readonly string[] DefaultSymbols;

        static TrendSignalEngine()
        {
            DefaultSymbols = new string[] { StringResources.CF(), StringResources.Cf(), StringResources.CG(), StringResources.Cg() };
        }
    }

    /// <summary>
    /// All defaults come from the field initializers; the constructor adds nothing.
    /// </summary>
    public sealed class SignalParameters
    {
        public double SlopeThreshold = 0.25;
        public int ConfirmBarCount = 3;
        public double ScaleFactor = 2.0;
        public int ReversalBars = 2;
        public int MaxHoldBars = 10;
        public int MinBarsBetween = 5;
        public double UpperBand = 8;
        public double LowerBand = 2;
        public int WindowMinutes = 45;
        public SignalParameters()
        {
        }
    }
}
