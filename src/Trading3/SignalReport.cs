/*
 * Builds a flat snapshot of one bar's trading signal for display, then derives summary text from
 * it. Create copies values from the signal state, execution info, confluence, momentum, range,
 * zone and position inputs into public fields. It also builds three timeframe items, four snapshot
 * items, a projection status with detail lines, and a list of diagnostic notes. Refresh reads
 * those fields, plus the trade, train, structure and POC fields that other code sets, and derives
 * Text, Summary, Reason, Conclusion, Action, StatusCode and SignedDirection. Create does not call
 * Refresh, so the derived fields keep their initial values until Refresh runs after all inputs are
 * set.
 */
namespace Trading3
{
    using Resources;
    using global::System;
    using System.Collections.Generic;
    using global::System.Globalization;
    using VelneFenLib;

    /// <summary>
    /// Mutable report whose public fields are filled by Create or by callers; every string field
    /// starts at the shared default resource, and the NaN doubles mark values that are not yet
    /// known.
    /// </summary>
    public sealed class SignalReport
    {
        public DateTime BarTime;
        public string Symbol = StringResources.B();
        public int TrendDirection;
        public string PrimaryName = StringResources.B();
        public string Stage = StringResources.B();
        public int StageCode;
        /// <summary>
        /// Create fills this with one Threshold per confluence analysis, in primary, secondary,
        /// tertiary order.
        /// </summary>
        public List<Threshold> SignalItems = new List<Threshold>();
        public string Code = StringResources.B();
        public int Strength;
        public string Reference = StringResources.B();
        public int ReferenceIndex;
        public bool IsInRange;
        /// <summary>
        /// Create fills this with one Threshold per entry in SnapshotIndices; Refresh checks
        /// whether any of them uses trailing to pick its second text part.
        /// </summary>
        public List<Threshold> FlaggedItems = new List<Threshold>();
        public string Detail = StringResources.B();
        public int Pattern;
        public string RiskNote = StringResources.B();
        public int DistanceBand;
        public string RiskDetail = StringResources.B();
        public double RiskValue;
        public int RiskCount;
        public double RiskLimit;
        public string Footer = StringResources.B();
        public int Window;
        /// <summary>
        /// The name, value and count arrays are parallel: Create fills all three with four entries
        /// in the same order, so index i of each describes the same item.
        /// </summary>
        public string[] LegendNames = new string[4];
        public string[] LegendValues = new string[4];
        public int[] LegendCounts = new int[4];
        public MpExec ExecState;
        public int ExecDepth;
        public string Caption = StringResources.B();
        public string Prefix = StringResources.B();
        public string Body = StringResources.B();
        public ProjectionData Projection;
        public string[] Details = new string[0];
        public string Status = StringResources.B();
        public int ProjectionCode;
        public List<string> Notes = new List<string>();
        public double Ratio;
        public string Tag = StringResources.B();
        public string Legend = StringResources.B();
        public string Hint = StringResources.B();
        public string Subject = StringResources.B();
        public string Title = StringResources.B();
        public string RawTitle = StringResources.B();
        public string Description = StringResources.B();
        public bool IsPrimed;
        public bool IsSecondary;
        public TrainInfo Train;
        /// <summary>
        /// Price and PriceAlt stay NaN until set; Refresh omits the price part while Price is NaN
        /// and prints one value when both are equal.
        /// </summary>
        public double Price = double.NaN;
        public double PriceAlt = double.NaN;
        public int Offset = -9;
        public double Level1 = double.NaN;
        public double Level2 = double.NaN;
        public int FlagCode = -9;
        public List<PriceBand> Levels = new List<PriceBand>();
        public bool IsReady;
        public double Gauge;
        public bool IsPending;
        public string Kind = StringResources.B();
        public bool[] Flags = new bool[6];
        /// <summary>
        /// Refresh treats a Mode of 2 or more as its own action branch, checked right after the
        /// confirmed states; Create copies it from the execution's selected index.
        /// </summary>
        public int Mode = -1;
        public string Kicker = StringResources.B();
        public List<string> Lines = new List<string>();
        public bool IsMarked;
        public MarketStructure Structure;
        public string Footnote = StringResources.B();
        public string Alias = StringResources.B();
        public double Coefficient = double.NaN;
        public bool HasPoc;
        public bool IsUp;
        public double Spread;
        public string Verdict = StringResources.B();
        public string Alert = StringResources.B();
        public string Remarks = StringResources.B();
        public double Metric1 = double.NaN;
        public double Metric2 = double.NaN;
        public double Metric3 = double.NaN;
        public double Metric4 = double.NaN;
        public double Metric5 = double.NaN;
        public bool IsAlert;
        public MpPocState PocState;
        public string Subtitle = StringResources.B();
        public string Heading = StringResources.B();
        public string Epilogue = StringResources.B();
        public string Preface = StringResources.B();
        public string Lede = StringResources.B();
        public List<string> Checklist = new List<string>();
        /// <summary>
        /// Score appears in the summary only when HasNote is set and Score is not NaN.
        /// </summary>
        public double Score = double.NaN;
        public bool HasNote;
        public SessionState OpenTrade;
        public int SignedDirection;
        public int StatusCode;
        public int Tally;
        public int Rank;
        public Rule Marker;
        public string Outcome = StringResources.B();
        public string Text = StringResources.B();
        public string Summary = StringResources.B();
        public string Reason = StringResources.B();
        public string Conclusion = StringResources.B();
        public string Action = StringResources.B();
        public string Comment = StringResources.B();
        public string Tooltip = StringResources.B();
        /// <summary>
        /// Indices into signal.Snapshots and the default symbol list, set once by the static
        /// constructor; Create walks them in this order to build FlaggedItems.
        /// </summary>
        private static readonly int[] SnapshotIndices;
        public readonly List<Signal> Annotations = new List<Signal>();

        static SignalReport()
        {
            SnapshotIndices = new[] { 0, 1, 2, 3 };
        }

        /// <summary>
        /// Recomputes the derived text fields from the current field values; it only reads the
        /// other fields, so calling it again after a change replaces the earlier results.
        /// </summary>
        public void Refresh()
        {
            var culture = CultureInfo.InvariantCulture;
            // Code is upper-cased before the search, so the match ignores case; a match appends an
            // extra marker to Text.
            var hasCodeFlag = Code.ToUpperInvariant().Contains(StringResources.Ii());
            // Range takes precedence over trend: with IsInRange true the trend sign is ignored;
            // otherwise positive, negative and zero TrendDirection each pick their own text.
            Text = IsInRange ? StringResources.Ij() : TrendDirection > 0 ? StringResources.Ek() : TrendDirection < 0 ? StringResources.EK() : StringResources.IJ();

            if (hasCodeFlag)
            {
                Text += StringResources.IK();
            }

            // Any flagged item with trailing set overrides Pattern; only when there is none does
            // the sign of Pattern choose the appended text.
            var hasTrailing = FlaggedItems.Exists((item) => item.UseTrailing);
            Text += hasTrailing ? StringResources.IM() : Pattern > 0 ? StringResources.Il() : Pattern < 0 ? StringResources.IL() : StringResources.Ik();

            // Example: TrendDirection 1 with IsInRange true gives 0; TrendDirection -1 outside a
            // range gives -1.
            SignedDirection = IsInRange || TrendDirection == 0 ? 0 : TrendDirection;
            var parts = new List<string>();
            // Target and stop are shown only for an active open trade whose stop price is known.
            if (OpenTrade != null && OpenTrade.Active && !double.IsNaN(OpenTrade.StopPrice))
            {
                parts.Add(StringResources.Im() + OpenTrade.TargetPrice.ToString(StringResources.Bq(), culture) + StringResources.dr() + OpenTrade.StopPrice.ToString(StringResources.Bq(), culture));
            }

            // The POC part is always added, in one of two forms, so Summary always has at least
            // one part.
            parts.Add(HasPoc ? StringResources.In() + Coefficient.ToString(StringResources.Bq(), culture) + (IsUp ? StringResources.B() : StringResources.IO()) : StringResources.IN());
            if (!double.IsNaN(Price))
            {
                // Prices are compared exactly; if PriceAlt is NaN the comparison fails and both
                // values are printed.
                parts.Add(StringResources.Io() + (Price == PriceAlt ? Price.ToString(StringResources.Bq(), culture) : Price.ToString(StringResources.Bq(), culture) + StringResources.dr() + PriceAlt.ToString(StringResources.Bq(), culture)));
            }

            if (HasNote && !double.IsNaN(Score))
            {
                parts.Add(StringResources.IP() + Score.ToString(StringResources.Bq(), culture));
            }

            Summary = string.Join(StringResources.a(), parts.ToArray());

            var reason = StringResources.B();
            // The first match wins down this chain, so an active trade outranks train, structure,
            // POC, title, reference and subject. An active trade still in one of the three listed
            // opening states falls through to later branches. If nothing matches, Reason keeps the
            // default resource.
            if (OpenTrade != null && OpenTrade.Active && OpenTrade.OpenState != MpOpenState.RangoEsperar && OpenTrade.OpenState != MpOpenState.RangoFormandose && OpenTrade.OpenState != MpOpenState.PrimeraVela)
            {
                reason = StringResources.Ip() + OpenTrade.TitleText;
            }
            else if (Train != null && Train.Level != 0 && (Train.TrainState == MpTrainState.Ruptura || Train.TrainState == MpTrainState.RupturaSinFuerza || Train.TrainState == MpTrainState.Retesteo || Train.TrainState == MpTrainState.RetestConfirmado))
            {
                // This branch needs a non-zero Level and a breakout or retest state; the next
                // branch accepts the PresionTren, SalidaVigilancia and RupturaFalsa states
                // regardless of Level and gives the same text.
                reason = StringResources.IQ() + Subject;
            }
            else if (Train != null && (Train.TrainState == MpTrainState.PresionTren || Train.TrainState == MpTrainState.SalidaVigilancia || Train.TrainState == MpTrainState.RupturaFalsa))
            {
                reason = StringResources.IQ() + Subject;
            }
            else if (Structure != null && (Structure.State == MpStructState.RupturaEnFormacion || Structure.State == MpStructState.PrimeraRuptura || Structure.State == MpStructState.CambioConfirmado || Structure.State == MpStructState.RupturaFalsa || Structure.State == MpStructState.Presion))
            {
                // Structure needs one of the five listed states here; a structure in any other
                // state is used only by the last fallback, after reference and subject.
                reason = StringResources.Iq() + Structure.Summary;
            }
            else if (HasPoc && (PocState == MpPocState.EnPoc || PocState == MpPocState.Recuperado || PocState == MpPocState.Perdido || PocState == MpPocState.Rechazo || PocState == MpPocState.SinDecision))
            {
                // In these POC states the reason is the Alert text as is, with no prefix.
                reason = Alert;
            }
            else if (Title.StartsWith(StringResources.IR()) || Title.StartsWith(StringResources.Ir()) || Title.StartsWith(StringResources.IS()) || Title.StartsWith(StringResources.Is()) || Title.Contains(StringResources.gs()))
            {
                // Title qualifies by starting with any of four prefixes or containing one marker
                // text.
                reason = StringResources.hG() + Title;
            }
            else if (Reference.Length > 0)
            {
                // Reference is non-empty only when Create saw a range with a non-zero state, or
                // when a caller set it.
                reason = Reference;
            }
            else if (Subject.Length > 0)
            {
                reason = StringResources.IQ() + Subject;
            }
            else if (Structure != null)
            {
                reason = StringResources.Iq() + Structure.Summary;
            }

            Reason = reason;

            // Confirmed means either the long or the short confirmed execution state.
            var confirmed = ExecState == MpExec.LongConfirmado || ExecState == MpExec.ShortConfirmado;
            // When RawTitle starts with the IT resource, the first seven characters are dropped,
            // so a title of length 12 keeps its last five; an empty RawTitle falls back to the It
            // resource.
            Conclusion = confirmed ? StringResources.IU() : RawTitle.StartsWith(StringResources.IT()) ? RawTitle.Substring(7) : RawTitle.Length > 0 ? RawTitle : StringResources.It();

            if (confirmed)
            {
                // In the confirmed case StatusCode carries ExecDepth itself. Every other branch
                // sets 0, except the default, RupturaFalsa and Invalidado states, which set 9.
                Action = ExecDepth > 0 ? StringResources.IV() : StringResources.Iu();
                StatusCode = ExecDepth;
            }
            else if (Mode >= 2)
            {
                Action = StringResources.Iv();
                StatusCode = 0;
            }
            else if (ExecState == MpExec.PrepararLong || ExecState == MpExec.PrepararShort || ExecState == MpExec.RupturaEnFormacion || ExecState == MpExec.RupturaConfirmada || ExecState == MpExec.EsperarRetesteo)
            {
                // The side word follows the sign of ExecDepth: above zero picks bD, while zero or
                // below picks bc.
                Action = StringResources.IW() + (ExecDepth > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Iw();
                StatusCode = 0;
            }
            else if (ExecState == default(MpExec) || ExecState == MpExec.RupturaFalsa || ExecState == MpExec.Invalidado)
            {
                // default(MpExec) is the enum's zero value, so an execution state that was never
                // set lands here together with RupturaFalsa and Invalidado.
                Action = StringResources.IX();
                StatusCode = 9;
            }
            else
            {
                Action = StringResources.Ix();
                StatusCode = 0;
            }
        }

        /// <summary>
        /// The price and ratio helpers format with the invariant culture and resource-held format
        /// strings, so output does not depend on the machine's culture.
        /// </summary>
        private static string FormatPrice(
            double value)
        {
            return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
        }

        private static string FormatRatio(
            double value)
        {
            return value.ToString(StringResources.Eo(), CultureInfo.InvariantCulture);
        }

        private static string FormatMoney(
            double value)
        {
            // Money is formatted in its own culture, named by the Iy resource, and the IY resource
            // is prepended.
            return StringResources.IY() + value.ToString(StringResources.BX(), CultureInfo.GetCultureInfo(StringResources.Iy()));
        }

        /// <summary>
        /// Every reference parameter except range, zones and position is dereferenced without a
        /// null check, note included. signal.Snapshots must have at least four entries, because
        /// indices 0 to 3 are read.
        /// </summary>
        public static SignalReport Create(
            Licensing.SignalState signal,
            ExecutionInfo exec,
            ConfluenceResult confluence,
            MomentumReport momentum,
            RangeSnapshot range,
            Licensing.ZoneSet zones,
            Licensing.PositionState position,
            double atr,
            double pointValue,
            int quantity,
            bool showMoney,
            string symbol,
            string note,
            MarketStateEngine primaryEngine,
            MarketStateEngine secondaryEngine,
            MarketStateEngine tertiaryEngine)
        {
            var culture = CultureInfo.InvariantCulture;
            // TrendDirection takes FillCount. StageCode copies FillCount when Currency equals the
            // cI or DX resource; otherwise a Currency starting with the IZ resource gives 2 and
            // anything else gives 0.
            var report = new SignalReport
            {
                BarTime = signal.EntryDate,
                Symbol = symbol,
                TrendDirection = exec.FillCount,
                PrimaryName = exec.Symbol,
                Stage = exec.Currency,
                StageCode = exec.Currency == StringResources.cI() || exec.Currency == StringResources.DX() ? exec.FillCount : exec.Currency.StartsWith(StringResources.IZ()) ? 2 : 0
            };

            // Each analysis yields one item: UseTrailing marks analyses that are not ready,
            // MinBars carries bias and MinMove carries strength.
            foreach (var analysis in new[] { confluence.PrimaryAnalysis, confluence.SecondaryAnalysis, confluence.TertiaryAnalysis })
            {
                var item = new Threshold
                {
                    Name = analysis.BarId + StringResources.bj(),
                    UseTrailing = !analysis.IsReady,
                    MinBars = analysis.Bias,
                    MinMove = analysis.Strength
                };

                // The label is chosen by BarId: 15 takes the primary label, 3 the secondary, and
                // any other value the tertiary.
                item.Alias = analysis.BarId == 15 ? confluence.PrimaryLabel : analysis.BarId == 3 ? confluence.SecondaryLabel : confluence.TertiaryLabel;
                // Priority chain: not ready gives 9; an alias with the IZ prefix gives 2; one of
                // four listed aliases gives 0; otherwise the analysis bias is used.
                item.Priority = !analysis.IsReady ? 9 : item.Alias.StartsWith(StringResources.IZ()) ? 2 : item.Alias == StringResources.ey() || item.Alias == StringResources.eX() || item.Alias == StringResources.ez() || item.Alias == StringResources.eZ() ? 0 : analysis.Bias;

                report.SignalItems.Add(item);
            }

            report.Code = confluence.Summary;
            report.Strength = confluence.DominantBias;

            // A null range, or one with State 0, leaves Reference, ReferenceIndex and IsInRange at
            // their defaults.
            if (range != null && range.State != 0)
            {
                report.Reference = range.Headline;
                report.ReferenceIndex = range.Bias;
                report.IsInRange = range.InRange;
            }

            // The direction used for alignment falls back to the primary analysis bias when the
            // execution reports no fill count.
            var direction = exec.FillCount != 0 ? exec.FillCount : confluence.PrimaryAnalysis.Bias;

            foreach (var index in SnapshotIndices)
            {
                var snapshot = signal.Snapshots[index];
                var item = new Threshold
                {
                    Name = Licensing.TrendSignalEngine.DefaultSymbols[index]
                };

                // A missing snapshot, one without enough history, or a flagged one becomes a
                // trailing item with the Dx alias and no score values.
                if (snapshot == null || !snapshot.HasEnoughHistory || snapshot.IsFlagged)
                {
                    item.UseTrailing = true;
                    item.Alias = StringResources.Dx();
                }
                else
                {
                    item.MinBars = System.Math.Sign(snapshot.CompositeScore);
                    item.Alias = item.MinBars > 0 ? StringResources.Cb() : item.MinBars < 0 ? StringResources.CB() : StringResources.bP();
                    // MinMove is clamped to 0.1 through 1.0. Example: CompositeScore 1.5 and
                    // MomentumValue 0.6 give max(1.5/2*0.8, 0.6/3) = max(0.6, 0.2) = 0.6. Both at
                    // zero give the 0.1 floor, and a CompositeScore of 3 gives 1.2, capped at 1.0.
                    item.MinMove = System.Math.Max(0.1, System.Math.Min(1.0, System.Math.Max(System.Math.Abs(snapshot.CompositeScore) / 2.0 * 0.8, System.Math.Abs(snapshot.MomentumValue) / 3.0)));

                    // Index 0 never gets an alignment value; the other snapshots compare their
                    // score with direction.
                    if (index != 0 && direction != 0)
                    {
                        var alignment = snapshot.CompositeScore * direction;
                        // Example: a score of 1.2 with direction 1 gives 1.2, so 1; with direction
                        // -1 it gives -1.2, so -1; a score of 0.5 with direction 1 gives 0.
                        item.MaxBars = alignment >= 1 ? 1 : alignment <= -1 ? -1 : 0;
                    }

                    item.Priority = item.MinBars;
                }

                report.FlaggedItems.Add(item);
            }

            report.Detail = exec.OrderId;
            report.Pattern = exec.TicksSlipped;
            report.RiskNote = momentum.EmaDescription;
            report.DistanceBand = momentum.DistanceBand;
            report.RiskDetail = momentum.IsReady ? momentum.RsiDescription : StringResources.ew();
            report.RiskValue = momentum.NormalizedScore;
            report.RiskCount = momentum.Zone;
            report.RiskLimit = momentum.RsiValue;
            report.Footer = exec.StatusMessage;
            report.Window = exec.Sequence;
            report.LegendNames = new[] { StringResources.Iz(), StringResources.iA(), StringResources.ia(), StringResources.iB() };
            report.LegendValues = new[] { exec.ClientId, exec.Venue, exec.Route, exec.Reference };
            report.LegendCounts = new[] { exec.Priority, exec.Quantity, exec.Counter, exec.ErrorCode };
            report.ExecState = exec.Mode;
            report.ExecDepth = exec.OrderCount;
            report.Caption = exec.Account;
            report.Prefix = exec.Broker;
            report.Body = exec.Exchange;
            report.Ratio = exec.LimitPrice;
            report.Tag = exec.LinkedId;
            report.Legend = exec.LabelText;
            report.Hint = exec.GroupName;
            report.Subject = exec.SourceText;
            report.Title = exec.TargetText;
            report.RawTitle = exec.Exchange;
            report.IsPrimed = exec.IsMarket;
            report.IsSecondary = exec.IsFilledFully;
            // Cloned so that later changes to exec.Flags do not reach the report; Lines below
            // likewise gets its own list.
            report.Flags = (bool[])exec.Flags.Clone();
            report.Mode = exec.SelectedIndex;
            report.Kicker = exec.Tooltip ?? StringResources.B();
            report.Lines = new List<string>(exec.Warnings);

            // A ready analysis gives a sign marker (none for zero bias) followed by the label; a
            // not-ready analysis gives the JA resource and drops the label.
            Func<Licensing.BarAnalysis, string, string> func = (analysis, label) => analysis.IsReady ? (analysis.Bias > 0 ? StringResources.eI() : analysis.Bias < 0 ? StringResources.eh() : StringResources.B()) + label : StringResources.JA();

            // Counts ready snapshots among indices 1 to 3 only, so readyCount ranges from 0 to 3
            // and ignores index 0.
            var readyCount = 0;
            for (var index = 1; index < 4; index++)
            {
                var snapshot = signal.Snapshots[index];
                if (snapshot != null && snapshot.HasEnoughHistory && !snapshot.IsFlagged)
                {
                    readyCount++;
                }
            }

            // The tertiary label is used as is, without the readiness check applied to the first
            // two; the retry limit part appears only when MaxRetries is positive.
            report.Description = StringResources.ib() + func(confluence.PrimaryAnalysis, confluence.PrimaryLabel) + StringResources.iC() + func(confluence.SecondaryAnalysis, confluence.SecondaryLabel) + StringResources.ic() + confluence.TertiaryLabel + StringResources.iD() + exec.RetryCount + StringResources.bi() + readyCount + (exec.MaxRetries > 0 ? StringResources.aM() + exec.MaxRetries + StringResources.id() : StringResources.B());

            var projection = exec.Projection;
            report.Projection = projection;

            {
                // With no projection, Status, Details and ProjectionCode keep their defaults.
                if (projection != null)
                {
                    // An Index of zero counts as the bc side, the same as a negative one.
                    var side = projection.Index > 0 ? StringResources.bD() : StringResources.bc();
                    // ProjectionCode: Confirmada gives 1 or -1 by side, Invalidada 9, SinRelacion
                    // 3, and any other state 2.
                    if (projection.Projection == MpProj.Confirmada)
                    {
                        report.Status = side + StringResources.iE();
                        report.ProjectionCode = projection.Index > 0 ? 1 : -1;
                    }
                    else if (projection.Projection == MpProj.Invalidada)
                    {
                        report.Status = StringResources.fP();
                        report.ProjectionCode = 9;
                    }
                    else if (projection.Projection == MpProj.SinRelacion)
                    {
                        report.Status = StringResources.ie() + side + StringResources.iF();
                        report.ProjectionCode = 3;
                    }
                    else
                    {
                        report.Status = side + StringResources.@if();
                        report.ProjectionCode = 2;
                    }

                    var details = new List<string>();
                    // SinRelacion projections carry only their detail text; all other states build
                    // price lines.
                    if (projection.Projection == MpProj.SinRelacion)
                    {
                        details.Add(projection.DetailText);
                    }
                    else
                    {
                        details.Add(StringResources.iG() + FormatPrice(projection.OpenPrice));
                        // The second ratio divides EntryPrice by atr, for example an EntryPrice of
                        // 6 with atr 4 shows 1.5.
                        details.Add(StringResources.ig() + FormatPrice(projection.HighPrice) + StringResources.iH() + FormatRatio(projection.EntryPrice) + StringResources.ih() + FormatRatio(projection.EntryPrice / atr) + StringResources.iI() + projection.ReasonText);

                        // The stop line and the target line are each skipped while their price is
                        // NaN.
                        if (!double.IsNaN(projection.LowPrice))
                        {
                            details.Add(StringResources.ii() + FormatPrice(projection.LowPrice) + StringResources.iJ() + FormatRatio(projection.StopPrice) + StringResources.ij() + FormatMoney(projection.TrailPrice) + StringResources.a() + projection.StatusText);
                        }

                        if (!double.IsNaN(projection.ClosePrice))
                        {
                            details.Add(StringResources.iK() + FormatPrice(projection.ClosePrice) + StringResources.iJ() + FormatRatio(projection.TargetPrice) + StringResources.ij() + FormatMoney(projection.RiskAmount) + StringResources.a() + projection.ActionText);
                        }

                        // Money lines need showMoney and a known LowPrice; amounts are points
                        // times pointValue times quantity, so a StopPrice of 4.5 with pointValue
                        // 50 and quantity 2 gives 450.
                        if (showMoney && !double.IsNaN(projection.LowPrice))
                        {
                            // A quantity of exactly 1 takes the singular resource; any other count
                            // takes the plural one.
                            var contracts = string.Concat(quantity, quantity == 1 ? StringResources.iL() : StringResources.ik());
                            details.Add(StringResources.il() + (projection.StopPrice * pointValue * quantity).ToString(StringResources.BR(), culture) + StringResources.dL() + contracts + (!double.IsNaN(projection.ClosePrice) ? StringResources.iM() + (projection.TargetPrice * pointValue * quantity).ToString(StringResources.BR(), culture) : StringResources.B()));
                            details.Add(StringResources.im() + (projection.EntryPrice * pointValue * quantity).ToString(StringResources.BR(), culture) + StringResources.iN());
                        }

                        if (projection.Projection == MpProj.Proyeccion)
                        {
                            details.Add(StringResources.@in());
                        }
                    }

                    report.Details = details.ToArray();
                }

                // The primary snapshot may be null, so the notes below that read it check it
                // first.
                var primarySnapshot = signal.Snapshots[0];

                if (note.Length > 0)
                {
                    // Leading spaces and middle dots are stripped, and the caller's note goes
                    // first in Notes.
                    report.Notes.Add(note.TrimStart(' ', '·'));
                }

                {
                    // Notes are appended in a fixed order: caller note, scores, momentum, trend
                    // and change lines when a primary snapshot exists, signal, tags, range,
                    // secondary trend, position, then one line per zone.
                    var notes = report.Notes;
                    // Strength is shown as a percentage, so 0.42 is formatted from 42.
                    notes.Add(StringResources.iO() + FormatScore(confluence.PrimaryAnalysis) + StringResources.iC() + FormatScore(confluence.SecondaryAnalysis) + StringResources.ic() + FormatScore(confluence.TertiaryAnalysis) + StringResources.io() + confluence.Confluence.ToString(StringResources.dK(), culture) + StringResources.iP() + (confluence.Strength * 100.0).ToString(StringResources.BR(), culture) + StringResources.ip());

                    notes.Add(StringResources.iQ() + momentum.RsiValue.ToString(StringResources.BX(), culture) + StringResources.iq() + momentum.SecondaryRsi.ToString(StringResources.BX(), culture) + StringResources.iR() + momentum.EmaDistance.ToString(StringResources.dK(), culture) + StringResources.ir());

                    if (primarySnapshot != null && primarySnapshot.IsTrendActive)
                    {
                        // This is the only place primaryEngine is read, so it matters only when
                        // the primary snapshot is trend-active.
                        notes.Add(StringResources.dI() + FormatPrice(primarySnapshot.SmoothedMean) + StringResources.iS() + primarySnapshot.SlopeChange.ToString(StringResources.dK(), culture) + StringResources.@is() + FormatPrice(primaryEngine.Atr.Value) + StringResources.iT() + FormatPrice(secondaryEngine.Atr.Value));
                    }

                    if (primarySnapshot != null)
                    {
                        notes.Add(StringResources.dk() + primarySnapshot.ChangeOneBar.ToString(StringResources.dJ(), culture) + StringResources.dL() + primarySnapshot.ChangeThreeBars.ToString(StringResources.dJ(), culture) + StringResources.dL() + primarySnapshot.ChangeFiveBars.ToString(StringResources.dJ(), culture) + StringResources.it() + primarySnapshot.VolumeRatio.ToString(StringResources.BX(), culture) + StringResources.cm());
                    }

                    notes.Add(StringResources.@do() + Licensing.TrendSignalEngine.DivLevelText(signal.DivLevel) + StringResources.iU() + signal.Score.ToString(StringResources.dK(), culture) + StringResources.iu() + signal.Source);

                    if (exec.Tags.Count > 0)
                    {
                        // The tag count and the joined tags appear only when there is at least one
                        // tag.
                        notes.Add(StringResources.iV() + exec.Tags.Count + StringResources.iv() + string.Join(StringResources.Bt(), exec.Tags.ToArray()));
                    }

                    if (range != null && range.State != 0)
                    {
                        notes.Add(StringResources.iW() + FormatPrice(range.Low) + StringResources.iw() + FormatPrice(range.High) + StringResources.iX() + range.UpperTouches + StringResources.ix() + range.LowerTouches + StringResources.iY());
                    }

                    // secondaryEngine is read here unconditionally, so it must not be null even
                    // when the primary snapshot is absent.
                    if (secondaryEngine.LastAnalysis.TrendSnapshot != null)
                    {
                        notes.Add(StringResources.iy() + secondaryEngine.LastAnalysis.TrendSnapshot.Text);
                    }

                    if (position != null)
                    {
                        notes.Add(StringResources.iZ() + Licensing.ZoneSignalEngine.StateText(position.Executor) + StringResources.iz());
                    }

                    if (zones != null)
                    {
                        foreach (var zone in zones.Zones)
                        {
                            notes.Add(StringResources.dR() + zone.TypeDescription() + StringResources.Bs() + FormatPrice(zone.High) + StringResources.dr() + FormatPrice(zone.Low) + StringResources.a() + Licensing.ZoneRecord.StateLabel(zone.State) + StringResources.dS() + zone.Relevance);
                        }
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// A not-ready analysis prints the same JA placeholder the description uses, instead of a
        /// score.
        /// </summary>
        private static string FormatScore(Licensing.BarAnalysis analysis)
        {
            return analysis.IsReady ? analysis.Score.ToString(StringResources.dK(), CultureInfo.InvariantCulture) : StringResources.JA();
        }
    }

    /// <summary>
    /// Holds one train pattern's state; Refresh reads TrainState and Level from it to pick a
    /// reason.
    /// </summary>
    public sealed class TrainInfo
    {
        public MpTrainState TrainState;
        public int Sequence;
        public int Level;
        public int Streak;
        public double Upper = double.NaN;
        public double Lower = double.NaN;
        public double Amplitude;
        public double Pivot;
        public double Range;
        public double Midpoint = double.NaN;
        public bool IsConfirmed;
        public bool IsBroken;
        public bool IsRetested;
        public DateTime StartedAt;
        public DateTime EndedAt;
        public double Width;
        public double Depth;
        public int Anchor = -1;
        public string Label = StringResources.B();
        public string Detail = StringResources.B();
        public string Remark = StringResources.B();

        /// <summary>
        /// Any state other than SinDatos counts as active.
        /// </summary>
        public bool Active => TrainState != MpTrainState.SinDatos;

        /// <summary>
        /// A shallow copy gives an independent object, because every field is a value type or an
        /// immutable string.
        /// </summary>
        public TrainInfo Copy() => (TrainInfo)MemberwiseClone();
    }
}
