/*
 * Collects market data for two price streams (a primary one fed by snapshots and trades, a
 * secondary one fed by cycles and carrier prints) plus order-book depth, then turns them into one
 * session report. Options go through ApplyOptions to the trackers. Trades, carrier prints and
 * depth updates arrive as they happen. ProcessSnapshot and StartCycle close bars, and BuildReport
 * marks each data source OK, partial, stale, unavailable or not configured depending on whether a
 * bar exists at the cutoff. Beside the monitor sit a process-wide result cache, a claim table that
 * lets only one owner handle a key and time, a small JSON writer and a status text builder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Indicators
{
    /// <summary>
    /// Holds all per-feed trackers and tells BuildReport whether each of them has data for a given
    /// cutoff. Bars are matched to the cutoff only by exact time equality with the trackers'
    /// LastTime values.
    /// </summary>
    public sealed class DataFeedMonitor
    {
        public readonly Trading2.SignalEngine Source;
        /// <summary>
        /// Replacing or editing this object changes nothing until ApplyOptions runs. Only
        /// ApplyOptions copies these settings into the trackers, while BuildReport and
        /// EvaluateFlowSource read Options directly each time.
        /// </summary>
        public ContextGate Options = new ContextGate();
        public readonly AtrTracker PrimarySeries = new AtrTracker();
        public readonly AtrTracker SecondarySeries = new AtrTracker();
        public readonly Trading2.CvdAccumulator PrimarySample = new Trading2.CvdAccumulator();
        public readonly FlowTracker PrimaryIndicator = new FlowTracker();
        public readonly FlowTracker SecondaryIndicator = new FlowTracker();
        public readonly VolumeProfile2 TickGauge = new VolumeProfile2();
        public readonly DepthBook ProfileState = new DepthBook();
        /// <summary>
        /// When false, depth updates are dropped and the report marks the depth source
        /// NO_CONFIGURADO.
        /// </summary>
        public bool IsEnabled = true;
        public readonly LevelTracker Journal = new LevelTracker();
        public readonly Trading2.SessionLevels DepthTracker = new Trading2.SessionLevels();
        
        public string SourceName = Resources.StringResources.B();
        public string SourceCode = Resources.StringResources.B();
        public string SourceRegion = Resources.StringResources.B();
        public string InstanceId = Resources.StringResources.B();
        /// <summary>
        /// Receipt times, not bar times. DateTime.MinValue means nothing has arrived yet, and the
        /// staleness checks skip a source in that state.
        /// </summary>
        public DateTime LastCarrierTime = DateTime.MinValue;
        public DateTime LastTickTime = DateTime.MinValue;
        public DateTime LastSyncUtc = DateTime.MinValue;
        public DateTime LastReportTime = DateTime.MinValue;
        /// <summary>
        /// Staleness (CADUCADO) is only judged when this is true, so replayed or historical runs
        /// never go stale.
        /// </summary>
        public bool IsLive;
        /// <summary>
        /// The last report built by BuildReport, kept for later readers.
        /// </summary>
        public SessionRow LastSnapshot;
        /// <summary>Notice the host hands to the context engine (for example a lost connection), with when it came.</summary>
        public readonly FeedNotice Bridge = new FeedNotice();
        /// <summary>
        /// The secondary bar's availability from the latest StartCycle call. BuildReport treats the
        /// secondary stream as usable only when this is true and secondaryBarTime equals the
        /// cutoff.
        /// </summary>
        private bool secondaryReady;
        private DateTime secondaryBarTime = DateTime.MinValue;
        /// <summary>
        /// The reason given for an unavailable secondary bar, shown as the report detail in that
        /// case.
        /// </summary>
        private string secondaryIssue = Resources.StringResources.B();
        /// <summary>
        /// The last value recorded for each named series, so RecordSeriesValue logs a level only
        /// when its value changes.
        /// </summary>
        private readonly Dictionary<string, double> seriesValues = new Dictionary<string, double>();

        public DataFeedMonitor(Trading2.SignalEngine engine)
        {
            // A null engine is replaced with a new one, so Source is never null.
            this.Source = engine ?? new Trading2.SignalEngine();
            // Pushes the default Options into the trackers so they are configured before the first
            // update.
            this.ApplyOptions();
        }

        public void ApplyOptions()
        {
            // Clamps keep the trackers' periods valid. For example, FastPeriod 0 becomes an ATR
            // period of 1, and SlowPeriod 1 becomes a period of 2. Both series always share the
            // same settings.
            this.PrimarySeries.AtrPeriod = (this.SecondarySeries.AtrPeriod = Math.Max(1, this.Options.FastPeriod));
            this.PrimarySeries.Period = (this.SecondarySeries.Period = Math.Max(2, this.Options.SlowPeriod));
            this.PrimaryIndicator.Window = (this.SecondaryIndicator.Window = Math.Max(1, this.Options.ShortWindow));
            this.TickGauge.TicksPerBucket = Math.Max(1, this.Options.FastWindow);
            this.TickGauge.WindowMinutes = Math.Max(1, this.Options.SlowWindow);
            this.TickGauge.MinLevelCount = Math.Max(1, this.Options.ConfirmBars);
            // Unlike the settings above, the value-area percentage is passed through without a
            // clamp.
            this.TickGauge.ValueAreaPercent = this.Options.MinRangePercent;
        }

        /// <summary>
        /// Write-only. One tick size drives both the profile bucket size and the journal's price
        /// tolerance, which also sets the width of the levels RecordSeriesValue logs.
        /// </summary>
        public double Tick
        {
            set
            {
                this.TickGauge.TickSize = value;
                this.Journal.PriceTolerance = value;
            }
        }

        /// <summary>
        /// Feeds trades into the volume profile and stamps the receipt time that BuildReport uses
        /// to judge staleness of the primary flow source.
        /// </summary>
        public void OnTickReceived(DateTime time, double price, double volume, double bid, double ask, DateTime received)
        {
            this.LastTickTime = received;
            this.TickGauge.AddTrade(time, price, volume, bid, ask);
        }

        /// <summary>
        /// Feeds carrier prints into the secondary delta accumulator. The receipt time stamped here
        /// drives the staleness checks of the secondary price and flow sources.
        /// </summary>
        public void OnCarrierReceived(DateTime time, double price, double volume, double bid, double ask, DateTime received)
        {
            this.LastCarrierTime = received;
            this.PrimarySample.AccumulateDelta(time, price, volume, bid, ask, received);
        }

        /// <summary>
        /// Depth updates are ignored while the monitor is disabled, so the book keeps its last
        /// state.
        /// </summary>
        public void RecordDepth(int position, VelneFenLib.Auto.ScDepthOp operation, int side, double price, long volume, DateTime time)
        {
            if (this.IsEnabled)
            {
                this.ProfileState.Apply(position, operation, side, price, volume, time);
            }
        }

        /// <summary>
        /// Closes a primary bar. ATR is updated first. The engine's delta is then recorded only if
        /// the engine has already processed this same bar time, which keeps flow aligned with
        /// price. After that the journal is evaluated, profile zones are recorded and session
        /// levels are updated.
        /// </summary>
        public void ProcessSnapshot(DateTime time, double open, double high, double low, double close)
        {
            this.PrimarySeries.Update(time, high, low, close);
            Trading2.CvdAccumulator v = this.Source.Cvd;
            if (v.LastProcessed == time)
            {
                this.PrimaryIndicator.Record(time, v.HasDeltaData, v.BarDelta, v.CurrentVolume, v.DeltaNote);
            }
            this.Journal.Evaluate(time, open, high, low, close);
            // Exceptions from zone recording are discarded, so the session-level step below still
            // runs for this bar.
            try
            {
                this.RecordProfileZones(time);
            }
            catch
            {
            }
            try
            {
                // Prior-session high and low are logged on every bar, while overnight high and low
                // are logged only during the regular session. RecordSeriesValue drops repeats and
                // non-positive values.
                this.DepthTracker.Update(time, open, high, low, close, 1.0);
                this.RecordSeriesValue(Resources.StringResources.buB(), this.DepthTracker.PriorHigh, time);
                this.RecordSeriesValue(Resources.StringResources.bub(), this.DepthTracker.PriorLow, time);
                if (this.DepthTracker.IsRegularSession(time))
                {
                    this.RecordSeriesValue(Resources.StringResources.buC(), this.DepthTracker.OvernightHigh, time);
                    this.RecordSeriesValue(Resources.StringResources.buc(), this.DepthTracker.OvernightLow, time);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes a secondary bar. Its time, availability and issue are always stored first, so
        /// that BuildReport can tell a missing bar from an unavailable one even when the method
        /// returns early.
        /// </summary>
        public void StartCycle(DateTime time, DateTime barEnd, bool available, double open, double high, double low, double close, double volume, string issue)
        {
            this.secondaryBarTime = time;
            this.secondaryReady = available;
            // A missing issue text on an unavailable bar is replaced by a default message, and
            // available bars clear the issue.
            this.secondaryIssue = ((!available) ? (issue ?? Resources.StringResources.buD()) : Resources.StringResources.B());
            if (!available)
            {
                return;
            }
            this.SecondarySeries.Update(time, high, low, close);
            this.LastSyncUtc = DateTime.UtcNow;
            // Processing the bar only when it is newer than the last one keeps the delta
            // accumulator and the secondary flow tracker from counting the same bar twice.
            if (this.PrimarySample.LastProcessed < time)
            {
                this.PrimarySample.ProcessBar(time, barEnd, high, low, close, volume);
                this.SecondaryIndicator.Record(time, this.PrimarySample.HasDeltaData, this.PrimarySample.BarDelta, this.PrimarySample.CurrentVolume, this.PrimarySample.DeltaNote);
            }
        }

        /// <summary>
        /// Turns the volume profile into buy and sell zones for the journal. Each run of adjacent
        /// flagged levels becomes one zone.
        /// </summary>
        private void RecordProfileZones(DateTime time)
        {
            // Takes the snapshot at the last trade time when trades have arrived, and otherwise at
            // the bar time.
            ProfileSnapshot snapshot = this.TickGauge.Snapshot((this.TickGauge.LastTime != DateTime.MinValue) ? this.TickGauge.LastTime : time);
            if (!snapshot.HasProfile)
            {
                return;
            }
            // Direction 1 picks buy flags, volumes and percentages, and -1 picks the sell ones.
            // The whole scan is repeated once per direction.
            int[] array = new int[]
            {
                1,
                -1
            };
            foreach (int num in array)
            {
                double pending = double.NaN;
                double startPx = double.NaN;
                double pendingVol = 0.0;
                double pendingAmt = 0.0;
                // Records the open run, if any, and then resets the accumulators. It runs on every
                // unflagged level and once more after the last level, so a run that reaches the
                // end of the list is not lost.
                Action flush = delegate
                {
                    if (!double.IsNaN(pending))
                    {
                        this.Journal.Record((num > 0) ? Resources.StringResources.bLw() : Resources.StringResources.bLX(), num, pending, startPx, time, pendingVol, pendingAmt, 
                        Resources.StringResources.cM() + ((num > 0) ? Resources.StringResources.GetCachedText304() : Resources.StringResources.GetCachedText303()) + Resources.StringResources.GetCachedText305() + this.Options.MinRangePercent.ToString(Resources.StringResources.BR(), TradeReasons.InvariantFormat) + Resources.StringResources.a() + this.Options.SlowWindow + Resources.StringResources.BV());
                    }
                    pending = double.NaN;
                    startPx = double.NaN;
                    pendingVol = 0.0;
                    pendingAmt = 0.0;
                };
                // Levels are read in list order. Example for buy: flags T,T,F,T give two zones.
                // The first spans level 0's PriceLow to level 1's PriceHigh with both volumes
                // summed, and the second covers level 3 alone.
                using (List<DepthLevel>.Enumerator enumerator = snapshot.Levels.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DepthLevel item = enumerator.Current;
                        if ((num > 0) ? item.BuySignal : item.SellSignal)
                        {
                            if (double.IsNaN(pending))
                            {
                                // Only the first level of a run sets the zone's lower price, while
                                // every flagged level moves the upper price and adds to the
                                // totals.
                                pending = item.PriceLow;
                            }
                            startPx = item.PriceHigh;
                            pendingVol += ((num > 0) ? item.BuyVolume : item.SellVolume);
                            pendingAmt += ((num > 0) ? item.BuyPercent : item.SellPercent);
                        }
                        else
                        {
                            flush();
                        }
                    }
                    flush();
                }
            }
        }

        /// <summary>
        /// Logs a named price level to the journal as a band one tick wide on each side of the
        /// value. Example: value 100.0 with tick 0.25 becomes 99.75 to 100.25, with direction 0.
        /// </summary>
        public void RecordSeriesValue(string name, double value, DateTime time)
        {
            // NaN, zero and negative values are treated as not yet known and are not logged.
            if (double.IsNaN(value) || value <= 0.0)
            {
                return;
            }
            double previous;
            // A value within 1E-09 of the last one logged under the same name is dropped, so an
            // unchanged level is journaled only once.
            if (this.seriesValues.TryGetValue(name, out previous) && Math.Abs(previous - value) < 1E-09)
            {
                return;
            }
            // The value is stored before journaling, so the next call compares against it.
            this.seriesValues[name] = value;
            double tick = this.TickGauge.TickSize;
            this.Journal.Record(Resources.StringResources.Bbj() + name, 0, value - tick, value + tick, time, 0.0, 0.0, Resources.StringResources.bud() + name + Resources.StringResources.buE());
        }

        /// <summary>
        /// Builds the report for one cutoff. A stream's data counts only when its tracker's last
        /// time equals the cutoff exactly. State checks run in order, and a later check can lower
        /// an earlier OK.
        /// </summary>
        public SessionRow BuildReport(DateTime cutoff, DateTime now)
        {
            SessionRow report = new SessionRow
            {
                CutoffNy = cutoff,
                TimestampUtc = now,
                CodeVersion = this.SourceName,
                ConfigHash = this.Options.Fingerprint(),
                NqContract = this.SourceCode,
                EsContract = this.SourceRegion,
                Execution = this.InstanceId,
                DefaultTolerance = this.Options.TickSize,
                DefaultSize = this.Options.MaxSpread
            };
            // Regular-session status at the cutoff picks the session id suffix and is passed on to
            // the flow-source checks.
            bool flag = this.Source.Levels.IsRegularSession(cutoff);
            report.SessionId = cutoff.ToString(Resources.StringResources.LB(), TradeReasons.InvariantFormat) + ((!flag) ? Resources.StringResources.brq() : Resources.StringResources.brR());
            // No primary bar at the cutoff gives NO_DISPONIBLE. Otherwise the state is OK, but it
            // becomes PARCIAL below if the ATR value is still NaN, for example during warm-up.
            if (this.PrimarySeries.LastTime != cutoff)
            {
                report.NqPriceSource.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                report.NqPriceSource.Detail = Resources.StringResources.bue();
            }
            else
            {
                report.NqPriceSource.State = VelneFenLib.Auto.ScSrcState.OK;
                report.NqPriceSource.Timestamp = cutoff;
            }
            report.R5Nq = ((this.PrimarySeries.LastTime == cutoff) ? this.PrimarySeries.Value : double.NaN);
            report.NqIndexLabel = this.PrimarySeries.Issue;
            if (report.NqPriceSource.State == VelneFenLib.Auto.ScSrcState.OK && double.IsNaN(report.R5Nq))
            {
                report.NqPriceSource.State = VelneFenLib.Auto.ScSrcState.PARCIAL;
                report.NqPriceSource.Detail = this.PrimarySeries.Issue;
            }
            // The detail tells a missing secondary bar apart from one that arrived but was marked
            // unavailable, using the issue stored by StartCycle.
            if (this.secondaryBarTime != cutoff || !this.secondaryReady)
            {
                report.EsPriceSource.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                report.EsPriceSource.Detail = ((this.secondaryBarTime != cutoff) ? Resources.StringResources.buF() : this.secondaryIssue);
            }
            else
            {
                report.EsPriceSource.State = VelneFenLib.Auto.ScSrcState.OK;
                report.EsPriceSource.Timestamp = cutoff;
                // Example: MaxScore 30 with the last carrier print 45 seconds before now marks the
                // stream CADUCADO and puts the age in seconds into the detail.
                if (this.IsLive && this.LastCarrierTime != DateTime.MinValue)
                {
                    TimeSpan t = now - this.LastCarrierTime;
                    if (t.TotalSeconds > this.Options.MaxScore)
                    {
                        report.EsPriceSource.State = VelneFenLib.Auto.ScSrcState.CADUCADO;
                        report.EsPriceSource.Detail = Resources.StringResources.buf() + (now - this.LastCarrierTime).TotalSeconds.ToString(Resources.StringResources.BR(), TradeReasons.InvariantFormat) + Resources.StringResources.Tu();
                    }
                }
            }
            // A value is only reported when the state is still OK, so a stale or unavailable
            // secondary stream always gives NaN here.
            report.R5Es = ((report.EsPriceSource.State == VelneFenLib.Auto.ScSrcState.OK && this.SecondarySeries.LastTime == cutoff) ? this.SecondarySeries.Value : double.NaN);
            report.EsIndexLabel = this.SecondarySeries.Issue;
            if (report.EsPriceSource.State == VelneFenLib.Auto.ScSrcState.OK && double.IsNaN(report.R5Es))
            {
                report.EsPriceSource.State = VelneFenLib.Auto.ScSrcState.PARCIAL;
                report.EsPriceSource.Detail = this.SecondarySeries.Issue;
            }
            // Directions come from comparing ATR values against Options.TickSize. Flow directions
            // are compared against Options.MaxSpread.
            report.DirNq = AtrTracker.Compare(report.R5Nq, this.Options.TickSize);
            report.DirEs = AtrTracker.Compare(report.R5Es, this.Options.TickSize);
            string note = Resources.StringResources.B();
            // The flow ratio is read only for a tracker recorded at the cutoff. Ratio fills note
            // through its out parameter, and the note is replaced with a default when there is no
            // bar at the cutoff.
            report.Dn5Nq = ((this.PrimaryIndicator.LastTime == cutoff) ? this.PrimaryIndicator.Ratio(out note) : double.NaN);
            if (this.PrimaryIndicator.LastTime != cutoff)
            {
                note = Resources.StringResources.buG();
            }
            report.CsvFormat = note;
            this.EvaluateFlowSource(report.NqFlowSource, report.Dn5Nq, note, this.Source.Cvd, flag, now, this.LastTickTime);
            report.Dn5Es = ((this.SecondaryIndicator.LastTime == cutoff) ? this.SecondaryIndicator.Ratio(out note) : double.NaN);
            if (this.SecondaryIndicator.LastTime != cutoff)
            {
                // Uses a different note when the secondary accumulator has never been updated, to
                // tell no data at all apart from no bar at this cutoff.
                note = ((this.PrimarySample.LastUpdate == DateTime.MinValue) ? Resources.StringResources.bug() : Resources.StringResources.buG());
            }
            report.EsZoneLabel = note;
            // Uses the accumulator and receipt time that belong to each stream: the engine's delta
            // with trade times, and the secondary accumulator with carrier times.
            this.EvaluateFlowSource(report.EsFlowSource, report.Dn5Es, note, this.PrimarySample, flag, now, this.LastCarrierTime);
            report.FlowDirNq = FlowTracker.Compare(report.Dn5Nq, this.Options.MaxSpread);
            report.FlowDirEs = FlowTracker.Compare(report.Dn5Es, this.Options.MaxSpread);
            // 9 is used as the direction value for an unusable flow source. It also blocks
            // divergence below.
            if (!report.NqFlowSource.Usable)
            {
                report.FlowDirNq = 9;
            }
            if (!report.EsFlowSource.Usable)
            {
                report.FlowDirEs = 9;
            }
            // The RTH_0930 session selects session-long delta, and any other session selects
            // overnight delta, for both streams.
            bool flag2 = this.Options.Session == VelneFenLib.Auto.ScCtx2Session.RTH_0930;
            report.CvdNq = (flag2 ? this.Source.Cvd.SessionDelta : this.Source.Cvd.OvernightDelta);
            report.CvdEs = (flag2 ? this.PrimarySample.SessionDelta : this.PrimarySample.OvernightDelta);
            // Divergence needs a real, non-zero direction on both sides pointing opposite ways.
            // Example: DirNq 1 and FlowDirNq -1 gives true, while either side being 0 or 9 gives
            // false.
            report.DivNq = (report.DirNq != 9 && report.FlowDirNq != 9 && report.DirNq != 0 && report.FlowDirNq != 0 && report.DirNq == -report.FlowDirNq);
            report.DivEs = (report.DirEs != 9 && report.FlowDirEs != 9 && report.DirEs != 0 && report.FlowDirEs != 0 && report.DirEs == -report.FlowDirEs);
            // Checked in order: disabled monitor, a book that has never changed (Version 0), a
            // book that is not populated yet, and only then OK.
            if (!this.IsEnabled)
            {
                report.DepthSource.State = VelneFenLib.Auto.ScSrcState.NO_CONFIGURADO;
                report.DepthSource.Detail = Resources.StringResources.buH();
            }
            else if (this.ProfileState.Version == 0L)
            {
                report.DepthSource.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                report.DepthSource.Detail = Resources.StringResources.buh();
            }
            else if (!this.ProfileState.IsPopulated)
            {
                report.DepthSource.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                report.DepthSource.Detail = this.ProfileState.Status;
            }
            else
            {
                report.DepthSource.State = VelneFenLib.Auto.ScSrcState.OK;
                report.DepthSource.Timestamp = this.ProfileState.LastUpdate;
                report.DepthSource.Error = this.ProfileState.MaxDepth + Resources.StringResources.buI();
            }
            // Copies journal entries since the cutoff into the report.
            foreach (ZoneSignal item in this.Journal.SnapshotSince(cutoff))
            {
                report.Levels.Add(item);
            }
            // Zones count as ready only when both the buy and sell zone configs, under the same
            // names RecordProfileZones records with, are rearmed.
            report.ZonesReady = (this.Journal.ConfigFor(Resources.StringResources.bLw()).IsRearmed && this.Journal.ConfigFor(Resources.StringResources.bLX()).IsRearmed);
            // Stamps when the last report was built and keeps the report itself.
            this.LastReportTime = cutoff;
            this.LastSnapshot = report;
            return report;
        }

        /// <summary>
        /// Sets a flow source's state, detail, timestamp and session label from a computed ratio
        /// and its delta accumulator. The order of checks decides which state wins.
        /// </summary>
        private void EvaluateFlowSource(DataSource source, double value, string note, Trading2.CvdAccumulator cvd, bool regular, DateTime now, DateTime lastReceived)
        {
            // Whether the delta for the selected session is incomplete. An incomplete delta lowers
            // an otherwise fresh source to PARCIAL.
            bool flag = ((this.Options.Session == VelneFenLib.Auto.ScCtx2Session.RTH_0930) ? cvd.OpeningDeltaIncomplete : cvd.OvernightDeltaIncomplete);
            // An accumulator that was never updated, outside live mode and with no value, is
            // unavailable. It returns before the timestamp and session label are set.
            if (cvd.LastUpdate == DateTime.MinValue && !this.IsLive && double.IsNaN(value))
            {
                source.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                source.Detail = Resources.StringResources.bui() + note;
                return;
            }
            if (double.IsNaN(value))
            {
                source.State = VelneFenLib.Auto.ScSrcState.NO_DISPONIBLE;
                source.Detail = note;
            }
            else
            {
                // Staleness is checked only for a real value, in live mode, after at least one
                // receipt, and it wins over the incomplete-delta check.
                if (this.IsLive && lastReceived != DateTime.MinValue && (now - lastReceived).TotalSeconds > this.Options.MaxScore)
                {
                    source.State = VelneFenLib.Auto.ScSrcState.CADUCADO;
                    source.Detail = Resources.StringResources.bSE() + (now - lastReceived).TotalSeconds.ToString(Resources.StringResources.BR(), TradeReasons.InvariantFormat) + Resources.StringResources.Tu();
                }
                else
                {
                    source.State = (flag ? VelneFenLib.Auto.ScSrcState.PARCIAL : VelneFenLib.Auto.ScSrcState.OK);
                    source.Detail = (flag ? Resources.StringResources.buJ() : Resources.StringResources.B());
                }
            }
            // The accumulator's last processed bar time is used as the timestamp, even when the
            // source is unavailable or stale.
            source.Timestamp = cvd.LastProcessed;
            source.Error = ((this.Options.Session == VelneFenLib.Auto.ScCtx2Session.RTH_0930) ? Resources.StringResources.buK() : Resources.StringResources.buj());
        }
    }

    /// <summary>
    /// Holds one notice text and the UTC time it was shown. Show replaces both, and a null text
    /// falls back to the default value.
    /// </summary>
    public sealed class FeedNotice
    {
        public string Text = Resources.StringResources.B();
        public DateTime ShownUtc = DateTime.MinValue;

        public void Show(string text)
        {
            this.Text = text ?? Resources.StringResources.B();
            this.ShownUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Process-wide decision records keyed case-insensitively. All access goes through a lock on
    /// the dictionary, so callers on different threads see one table.
    /// </summary>
    public static class ResultCache
    {
        public static void Store(string key, string label, DecisionRecord record, string detail)
        {
            // Null records and empty keys are ignored, so Lookup never returns a stored null.
            if (record == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            object obj = entries;
            lock (obj)
            {
                CacheEntry entry;
                // An entry with the TL label is protected from an entry with a different label if
                // it is under 30 minutes old and its cutoff is not earlier. Example: an entry 10
                // minutes old with an equal cutoff is kept, but a newer cutoff or an entry 31
                // minutes old is replaced.
                if (entries.TryGetValue(key, out entry) && entry.Label == Resources.StringResources.TL() && label != Resources.StringResources.TL() && (DateTime.UtcNow - entry.StoredAt).TotalMinutes < 30.0 && entry.Payload.CutoffNy >= record.CutoffNy)
                {
                    return;
                }
                // Otherwise the entry is replaced outright with a fresh timestamp, and null label
                // or detail fall back to the default value.
                entries[key] = new CacheEntry
                {
                    Payload = record,
                    Label = ((label != null) ? label : Resources.StringResources.B()),
                    Detail = ((detail != null) ? detail : Resources.StringResources.B()),
                    StoredAt = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Returns the stored record and fills label and detail. On a miss or an empty key it
        /// returns null and leaves both out values at their defaults.
        /// </summary>
        public static DecisionRecord Lookup(string key, out string label, out string detail)
        {
            label = Resources.StringResources.B();
            detail = Resources.StringResources.B();
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            object obj = entries;
            DecisionRecord result;
            lock (obj)
            {
                CacheEntry entry;
                if (!entries.TryGetValue(key, out entry))
                {
                    result = null;
                }
                else
                {
                    label = entry.Label;
                    detail = entry.Detail;
                    result = entry.Payload;
                }
            }
            return result;
        }

        /// <summary>
        /// OrdinalIgnoreCase makes keys that differ only in letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        private sealed class CacheEntry
        {
            public DecisionRecord Payload;
            public string Label = Resources.StringResources.B();
            public string Detail = Resources.StringResources.B();
            public DateTime StoredAt;
        }
    }
    /// <summary>
    /// Lets one source-and-owner pair claim a key at a bar time, so a second handler of the same
    /// request can see who holds it.
    /// </summary>
    public static class RequestDeduplicator
    {
        public static bool IsTrackedSource(string source)
        {
            return source == Resources.StringResources.Nz() || source == Resources.StringResources.aVv();
        }

        /// <summary>
        /// Returns true when the caller may go ahead: untracked sources and empty keys always pass,
        /// a new claim passes, and an existing claim passes only for the same source and owner. The
        /// current holder is returned in existing.
        /// </summary>
        public static bool TryClaim(string key, DateTime time, string source, string owner, out string existing)
        {
            existing = Resources.StringResources.B();
            if (!RequestDeduplicator.IsTrackedSource(source) || string.IsNullOrEmpty(key))
            {
                return true;
            }
            // The claim key joins the key and the formatted time, so the same key at different
            // times gives separate claims.
            string claimKey = key + Resources.StringResources.p() + time.ToString(Resources.StringResources.LB(), TradeReasons.InvariantFormat);
            object obj = claims;
            bool result;
            lock (obj)
            {
                string text;
                if (claims.TryGetValue(claimKey, out text))
                {
                    existing = text;
                    result = (text == source + Resources.StringResources.wv() + owner);
                }
                else
                {
                    claims[claimKey] = source + Resources.StringResources.wv() + owner;
                    // Once more than 500 claims are held, the whole table is emptied, including
                    // the claim just added, so the table never holds more than 501 entries.
                    if (claims.Count > 500)
                    {
                        claims.Clear();
                    }
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Removes a claim only when it is held by the same source and owner, so a caller cannot
        /// free another owner's claim.
        /// </summary>
        public static void Release(string key, DateTime time, string source, string owner)
        {
            if (!RequestDeduplicator.IsTrackedSource(source) || string.IsNullOrEmpty(key))
            {
                return;
            }
            string claimKey = key + Resources.StringResources.p() + time.ToString(Resources.StringResources.LB(), TradeReasons.InvariantFormat);
            object obj = claims;
            lock (obj)
            {
                string part;
                if (claims.TryGetValue(claimKey, out part) && part == source + Resources.StringResources.wv() + owner)
                {
                    claims.Remove(claimKey);
                }
            }
        }

        public static void ClearAll()
        {
            object obj = claims;
            lock (obj)
            {
                claims.Clear();
            }
        }

        private static readonly Dictionary<string, string> claims = new Dictionary<string, string>();
    }

    /// <summary>
    /// Writes strings, bools, ints, doubles, string-keyed object dictionaries and lists as JSON,
    /// recursing into nested values.
    /// </summary>
    public static class JsonWriter
    {
        public static string Serialize(object value)
        {
            StringBuilder stringBuilder = new StringBuilder();
            JsonWriter.WriteValue(stringBuilder, value);
            return stringBuilder.ToString();
        }

        private static void WriteValue(StringBuilder builder, object value)
        {
            if (value == null)
            {
                builder.Append(Resources.StringResources.h());
                return;
            }
            if (value is string)
            {
                builder.Append(Licensing.JsonReader.QuoteString((string)value));
                return;
            }
            if (value is bool)
            {
                builder.Append(((bool)value) ? Resources.StringResources.g() : Resources.StringResources.H());
                return;
            }
            // Only boxed int and double get number formatting. Other numeric types such as long or
            // decimal fall through to the last branch and are written as quoted strings.
            if (value is int)
            {
                builder.Append(((int)value).ToString(Culture));
                return;
            }
            // NaN and infinities have no JSON number form, so they are written as fixed text
            // instead. Finite values use invariant culture, so the decimal point does not depend
            // on the machine locale.
            if (value is double)
            {
                double num = (double)value;
                builder.Append((double.IsNaN(num) || double.IsInfinity(num)) ? Resources.StringResources.BR() : num.ToString(Resources.StringResources.Ll(), Culture));
                return;
            }
            // Only Dictionary<string, object> becomes an object. Dictionaries with other value
            // types are not IList either, so they end up as a quoted ToString.
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                builder.Append('{');
                bool flag = true;
                foreach (KeyValuePair<string, object> keyValuePair in dictionary)
                {
                    if (!flag)
                    {
                        builder.Append(',');
                    }
                    flag = false;
                    builder.Append(Licensing.JsonReader.QuoteString(keyValuePair.Key)).Append(':');
                    JsonWriter.WriteValue(builder, keyValuePair.Value);
                }
                builder.Append('}');
                return;
            }
            IList list = value as IList;
            if (list != null)
            {
                builder.Append('[');
                bool flag2 = true;
                foreach (object item in list)
                {
                    if (!flag2)
                    {
                        builder.Append(',');
                    }
                    flag2 = false;
                    JsonWriter.WriteValue(builder, item);
                }
                builder.Append(']');
                return;
            }
            // Any other value is written as its invariant-culture string, quoted.
            builder.Append(Licensing.JsonReader.QuoteString(Convert.ToString(value, Culture)));
        }

        /// <summary>
        /// Returns the value only when it is stored as a boxed double. A boxed int under the key,
        /// or a null dictionary, gives the fallback instead.
        /// </summary>
        public static double GetDouble(Dictionary<string, object> values, string key, double fallback)
        {
            object obj;
            if (values == null || !values.TryGetValue(key, out obj) || !(obj is double))
            {
                return fallback;
            }
            return (double)obj;
        }

        public static bool GetBool(Dictionary<string, object> values, string key, bool fallback)
        {
            object obj;
            if (values == null || !values.TryGetValue(key, out obj) || !(obj is bool))
            {
                return fallback;
            }
            return (bool)obj;
        }

        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Holds status values and turns the ones that are set into one readable line.
    /// </summary>
    public sealed class StatusSummary
    {
        public bool IsArmed;
        public string Note = Resources.StringResources.B();
        public bool IsActive;
        public bool IsFlagged;
        public bool IsMuted;
        public double Ratio = double.NaN;
        public double Threshold;
        public double Peak = double.NaN;
        public double Level = double.NaN;
        public double Limit;
        public double Cutoff;
        public double Margin;
        public double Reference;
        public int Repeat;
        public int Days;
        public int Hours;
        public int Minutes;
        public bool IsFinal;
        public bool IsCached;

        /// <summary>
        /// Adds parts in a fixed order: threshold, cutoff with repeat level, reference, then
        /// duration. Parts are skipped when zero or unset, and a fixed message is returned when
        /// none apply.
        /// </summary>
        public string Describe()
        {
            // The formatter is created on the first call and shared by all instances afterwards.
            if (formatter == null)
            {
                formatter = delegate(double at)
                {
                    return at.ToString(Resources.StringResources.aCf(), CultureInfo.InvariantCulture).Replace(Resources.StringResources.BS(), Resources.StringResources.F()) + Resources.StringResources.Ls();
                };
            }
            Func<double, string> func = formatter;
            List<string> list = new List<string>();
            if (this.Threshold > 0.0)
            {
                list.Add(Resources.StringResources.buk() + func(this.Threshold));
            }
            // The cutoff part needs both a non-zero repeat and a positive cutoff. The repeat and
            // IsFinal are described by GuardianBridge.DescribeLevel.
            if (this.Repeat != 0 && this.Cutoff > 0.0)
            {
                list.Add(Resources.StringResources.buL() + func(this.Cutoff) + Resources.StringResources.aM() + GuardianBridge.DescribeLevel(this.Repeat, this.IsFinal) + Resources.StringResources.aN());
            }
            if (this.Reference > 0.0)
            {
                list.Add(Resources.StringResources.bul() + func(this.Reference));
            }
            // Hours and minutes take precedence over days. Example: Hours 1 with Days 2 shows only
            // the hours-and-minutes part, while Hours 0, Minutes 0 and Days 2 shows the days part.
            if (this.Hours > 0 || this.Minutes > 0)
            {
                list.Add(Resources.StringResources.buM() + this.Hours + Resources.StringResources.BAz() + this.Minutes + Resources.StringResources.akH());
            }
            else if (this.Days > 0)
            {
                list.Add(Resources.StringResources.buM() + this.Days + Resources.StringResources.ik());
            }
            if (list.Count != 0)
            {
                return string.Join(Resources.StringResources.a(), list.ToArray());
            }
            return Resources.StringResources.bum();
        }

        private static Func<double, string> formatter;
    }
}
