/*
 * Builds the chart's analysis summary, draws the active pattern and range lines, keeps the panel
 * position, renders the overlay and handles mouse input for this indicator. SetupView ranks both
 * opening states through OpenLine and up to 15 pattern slots, filters them with the per-instrument
 * toggle set, and picks one headline by rank. Ana_OnRender rebuilds the hit areas through Hit on
 * every frame and publishes them to hits, which HitIndex reads for hover tooltips. OnPanelDown
 * tests clicks against the button rectangles that DrawUpdate and PanelButtons stored during the
 * last render, so clicks act on the layout last drawn. A drag runs from OnPanelDown through
 * OnChartMouseMove to OnPanelUp, and SavePanelPos then keeps the result.
 */
namespace NinjaTrader.NinjaScript.Indicators {
    public partial class VelneFenMCEPro : Indicator {
        /// <summary>
        /// Maps one opening-session state to a display line, a rank and a direction. The ranks are
        /// 0 (nothing to show), 1 (informational), 2 (breakout forming), 3 (retest or in zone) and
        /// 5 (leveled signal). rank and dir start at 0, so the null and inactive returns leave both
        /// at 0.
        /// </summary>
        static string OpenLine(Trading3.SessionState info, bool s2, out int rank, out int dir) {
            rank = 0;
            dir = 0;
            if (info == null) {
                return Resources.StringResources.B();
            }
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // For the second range (s2), Low and High are shown only when IsFlagged. For the first
            // range, Target and Stop are shown only when StopPrice is not NaN. Invariant culture
            // keeps the decimal separator the same on every machine locale.
            string rangeText = s2 ? info.IsFlagged ? Resources.StringResources.aM() + info.LowPrice.ToString(Resources.StringResources.Bq(), inv) + Resources.StringResources.dr() + info.HighPrice.ToString(Resources.StringResources.Bq(), inv) + Resources.StringResources.aN() : Resources.StringResources.B() : !double.IsNaN(info.StopPrice) ? Resources.StringResources.aM() + info.TargetPrice.ToString(Resources.StringResources.Bq(), inv) + Resources.StringResources.dr() + info.StopPrice.ToString(Resources.StringResources.Bq(), inv) + Resources.StringResources.aN() : Resources.StringResources.B();
            // A positive Sequence picks Cb(); zero or a negative value picks CB().
            string dirText = info.Sequence > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB();
            // dir takes the raw Sequence value, not a value clamped to ±1. RupturaFalsa and
            // Invalidado reset it to 0 below.
            dir = info.Sequence;
            VelneFenLib.MpOpenState state = info.OpenState;
            switch (state) {
                // Inactivo and Caducado keep rank 0, which SetupView reads as "add no annotation".
                case VelneFenLib.MpOpenState.Inactivo:
                    return Resources.StringResources.B();
                case VelneFenLib.MpOpenState.Caducado:
                    return Resources.StringResources.B();
                case VelneFenLib.MpOpenState.PrimeraVela:
                    rank = 1;
                    return Resources.StringResources.beK();
                case VelneFenLib.MpOpenState.RangoFormandose:
                    rank = 1;
                    if (!s2) {
                        return Resources.StringResources.bek() + rangeText;
                    }
                    return Resources.StringResources.beL() + rangeText;
                case VelneFenLib.MpOpenState.RangoEsperar:
                    rank = 1;
                    return (s2 ? Resources.StringResources.beM() : Resources.StringResources.bel()) + rangeText + Resources.StringResources.bem();
                case VelneFenLib.MpOpenState.PosibleRuptura:
                case VelneFenLib.MpOpenState.RupturaEnFormacion:
                    rank = 2;
                    return Resources.StringResources.qW() + dirText + Resources.StringResources.beN() + rangeText + Resources.StringResources.ben();
                case VelneFenLib.MpOpenState.EsperarRetest:
                    rank = 3;
                    return Resources.StringResources.qW() + dirText + Resources.StringResources.beO() + rangeText + Resources.StringResources.beo();
                case VelneFenLib.MpOpenState.PrecioEnZona:
                    rank = 3;
                    return Resources.StringResources.beP() + rangeText + Resources.StringResources.bep();
                case VelneFenLib.MpOpenState.RupturaFalsa:
                    rank = 1;
                    dir = 0;
                    return Resources.StringResources.beQ();
                case VelneFenLib.MpOpenState.Invalidado:
                    rank = 1;
                    dir = 0;
                    // DetailText is appended, lowercased, only when it is non-empty. It is read
                    // without a null check.
                    return Resources.StringResources.beq() + (info.DetailText.Length > 0 ? Resources.StringResources.hE() + info.DetailText.ToLowerInvariant() : Resources.StringResources.B());
                default:
                    // Every other state goes here. A nonzero Level gives rank 5 with dir equal to
                    // Level. Note is compared against KJ() and Ir() to pick one of three wordings.
                    if (info.Level != 0) {
                        rank = 5;
                        dir = info.Level;
                        return (info.Level > 0 ? Resources.StringResources.QX() : Resources.StringResources.Qw()) + Resources.StringResources.hE() + (info.Note == Resources.StringResources.KJ() ? Resources.StringResources.beS() : info.Note == Resources.StringResources.Ir() ? Resources.StringResources.ber() : Resources.StringResources.beR()) + rangeText;
                    }
                    // With Level zero the line drops to rank 1 and keeps the direction from
                    // Sequence.
                    rank = 1;
                    return Resources.StringResources.bes() + dirText.ToLowerInvariant() + Resources.StringResources.aN() + rangeText;
            }
        }
        /// <summary>
        /// The toggle set is keyed by Instrument.FullName, or by CF() when there is no instrument.
        /// Any exception yields ToggleSet.Empty, so SetupView still completes.
        /// </summary>
        private Licensing2.ToggleSet MceSetupSel() {
            try {
                return Licensing2.ToggleStore.Load(base.Instrument != null ? base.Instrument.FullName : Resources.StringResources.CF());
            }
            catch {
                return Licensing2.ToggleSet.Empty;
            }
        }
        /// <summary>
        /// Fills view with Annotations, Marker, Comment, Tally, Notes, Tooltip and Rank. It reads
        /// the openInfo, open2Info, patterns, pressure, trainInfo and structInfo fields. close and
        /// relVol are used only for the tooltip notes.
        /// </summary>
        private void SetupView(Trading3.SignalReport view, double close, double relVol) {
            int rank1, dir1, rank2, dir2;
            string line1 = OpenLine(openInfo, false, out rank1, out dir1), line2 = OpenLine(open2Info, true, out rank2, out dir2);
            Licensing2.ToggleSet toggles = MceSetupSel();
            // Annotations is rebuilt from scratch on each call. Notes is not cleared; lines are
            // inserted at its front further down.
            view.Annotations.Clear();
            // StartIndex and EndIndex carry the rank and the direction, not positions. Rank 0
            // means no annotation.
            if (rank1 > 0) {
                view.Annotations.Add(new Trading3.Signal {
                    Code = Resources.StringResources.aAY(),
                    StartIndex = rank1,
                    EndIndex = dir1,
                    Message = line1
                });
            }
            if (rank2 > 0) {
                view.Annotations.Add(new Trading3.Signal {
                    Code = Resources.StringResources.aAz(),
                    StartIndex = rank2,
                    EndIndex = dir2,
                    Message = line2
                });
            }
            App.Protection.StatusReport best = null;
            int bestRank = 0;
            if (MostrarPatrones && patterns != null) {
                // Reads slots 1 to 15 inclusive. Slots[0] is never read, so Slots needs at least
                // 16 entries.
                for (int slot = 1; slot <= 15; slot++) {
                    App.Protection.StatusReport report = patterns.Slots[slot];
                    if (report != null) {
                        // Annotation rank is Confirmado 5, Preparando 3, Preaviso 2, Invalidado 0.
                        // Any other phase gets 1 only when Footer is non-empty and differs from
                        // MM(). Example: a phase outside those four whose Footer equals MM() gets
                        // 0 and is skipped.
                        int rank = report.SetupPhase == VelneFenLib.MpSetupPhase.Confirmado ? 5 : report.SetupPhase == VelneFenLib.MpSetupPhase.Preparando ? 3 : report.SetupPhase == VelneFenLib.MpSetupPhase.Preaviso ? 2 : report.SetupPhase == VelneFenLib.MpSetupPhase.Invalidado || report.Footer.Length <= 0 || !(report.Footer != Resources.StringResources.MM()) ? 0 : 1;
                        if (rank != 0) {
                            string id = Licensing2.AddOnCatalog.MakeId(slot);
                            // A Confirmado message prefers Notes when it is non-empty and falls
                            // back to Footer.
                            view.Annotations.Add(new Trading3.Signal {
                                Code = id,
                                StartIndex = rank,
                                EndIndex = report.Side,
                                Message = report.SetupPhase == VelneFenLib.MpSetupPhase.Confirmado ? (report.Notes.Length > 0 ? report.Notes : report.Footer) : report.Footer,
                                Hint = report.Suffix
                            });
                        }
                    }
                }
            }
            if (MostrarPatrones && patterns != null) {
                // When OnCount equals the catalog size, every add-on is on and FindActiveSlot
                // chooses. Otherwise the loop below scores only the enabled slots.
                if (toggles.OnCount == Licensing2.AddOnCatalog.Catalog.Count) {
                    best = patterns.FindActiveSlot();
                }
                else {
                    int bestScore = -1;
                    for (int idx = 1; idx <= 15; idx++) {
                        App.Protection.StatusReport candidate = patterns.Slots[idx];
                        if (candidate != null && !(candidate.Footer == Resources.StringResources.MM()) && toggles.IsEnabled(Licensing2.AddOnCatalog.MakeId(idx))) {
                            // Scores are Confirmado 4, Preparando 3, Preaviso with a nonzero Side
                            // 2, Invalidado 1, anything else 0. bestScore starts at -1, so even a
                            // score-0 enabled slot can win. The strict > keeps the lowest slot on
                            // ties. Example: slot 3 is Preaviso with side 0 (score 0) and slot 7
                            // is Invalidado (score 1), so slot 7 wins.
                            int score = candidate.SetupPhase == VelneFenLib.MpSetupPhase.Confirmado ? 4 : candidate.SetupPhase == VelneFenLib.MpSetupPhase.Preparando ? 3 : candidate.SetupPhase == VelneFenLib.MpSetupPhase.Preaviso && candidate.Side != 0 ? 2 : candidate.SetupPhase == VelneFenLib.MpSetupPhase.Invalidado ? 1 : 0;
                            if (score > bestScore) {
                                bestScore = score;
                                best = candidate;
                            }
                        }
                    }
                }
                if (best != null) {
                    // Uses the same scale as OpenLine. Every phase other than Confirmado,
                    // Preparando or Preaviso, including Invalidado, maps to 1, so a chosen best
                    // always has a rank above 0.
                    bestRank = best.SetupPhase == VelneFenLib.MpSetupPhase.Confirmado ? 5 : best.SetupPhase == VelneFenLib.MpSetupPhase.Preparando ? 3 : best.SetupPhase == VelneFenLib.MpSetupPhase.Preaviso ? 2 : 1;
                }
            }
            // Toggles gate the opening ranges only for the headline. The annotations added above
            // include both ranges whatever the toggles say.
            int open1Rank = toggles.IsEnabled(Resources.StringResources.aAY()) ? rank1 : 0, open2Rank = toggles.IsEnabled(Resources.StringResources.aAz()) ? rank2 : 0;
            // Marker is summarized from every annotation, with toggles.IsEnabled passed as the
            // filter.
            view.Marker = Licensing2.SignalSummary.Summarize(view.Annotations, new System.Func<string, bool>(toggles.IsEnabled));
            int patternRank = best == null ? 0 : bestRank;
            // A Confirmado best shows the QX() or Qw() wording by side, with Notes between aM()
            // and aN(). Other phases show Footer, plus Suffix after MO() when Suffix is non-empty.
            string patternText = best == null ? Resources.StringResources.B() : best.Body + (best.Side > 0 ? Resources.StringResources.PL() : best.Side < 0 ? Resources.StringResources.Pk() : Resources.StringResources.B()) + Resources.StringResources.hE() + (best.SetupPhase == VelneFenLib.MpSetupPhase.Confirmado ? (best.Side > 0 ? Resources.StringResources.QX() : Resources.StringResources.Qw()) + Resources.StringResources.aM() + best.Notes + Resources.StringResources.aN() : best.Footer + (best.Suffix.Length > 0 ? Resources.StringResources.MO() + best.Suffix : Resources.StringResources.B())), headline = Resources.StringResources.B();
            int headRank = 0, headDir = 0;
            // Headline priority on equal ranks: the first range beats both others, and the second
            // range beats the pattern. Example: open1Rank 3, open2Rank 3, patternRank 5 gives the
            // pattern. open1Rank 3, open2Rank 0, patternRank 3 gives the first range.
            if (open1Rank > 0 && open1Rank >= open2Rank && open1Rank >= patternRank) {
                headline = Resources.StringResources.beT() + line1;
                headRank = rank1;
                headDir = dir1;
            }
            else if (open2Rank > 0 && open2Rank >= patternRank) {
                headline = Resources.StringResources.bet() + line2;
                headRank = rank2;
                headDir = dir2;
            }
            else if (patternRank > 0) {
                headline = patternText;
                headRank = patternRank;
                // best is non-null here because patternRank is above 0 only when best was found.
                headDir = best.Side;
            }
            view.Comment = headline;
            // Rank 5 gives +1 or -1 by direction, and a headDir of 0 gives -1. Ranks 2 to 4 give
            // 2, rank 1 gives 3, and no headline gives 0. Example: the second range in
            // EsperarRetest (rank 3) gives 2.
            view.Tally = headRank >= 5 ? (headDir > 0 ? 1 : -1) : headRank >= 2 ? 2 : headRank == 1 ? 3 : 0;
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            // Unlike the headline, these listing lines ignore the toggles.
            if (line1.Length > 0) {
                lines.Add(Resources.StringResources.beT() + line1);
            }
            if (line2.Length > 0) {
                lines.Add(Resources.StringResources.bet() + line2);
            }
            if (MostrarPatrones && patterns != null) {
                // Uses a looser filter than the annotations: any slot with a non-empty Footer
                // other than MM() is listed, Invalidado included.
                for (int i = 1; i <= 15; i++) {
                    App.Protection.StatusReport entry = patterns.Slots[i];
                    if (entry != null && entry.Footer.Length > 0 && entry.Footer != Resources.StringResources.MM()) {
                        lines.Add(entry.Body + (entry.Side > 0 ? Resources.StringResources.PL() : entry.Side < 0 ? Resources.StringResources.Pk() : Resources.StringResources.B()) + Resources.StringResources.LP() + entry.Footer + (entry.Suffix.Length > 0 ? Resources.StringResources.MO() + entry.Suffix : Resources.StringResources.B()));
                    }
                }
            }
            // Inserting in reverse at index 0 keeps the lines in order and places them above any
            // Notes already present.
            for (int i = lines.Count - 1; i >= 0; i--) {
                view.Notes.Insert(0, lines[i]);
            }
            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            int bias = 0;
            // The thresholds are ±0.15, and exactly 0.15 counts as neutral. bias ends up in
            // view.Rank.
            if (pressure.Value > 0.15) {
                notes.Add(Resources.StringResources.beU());
                bias = 1;
            }
            else if (pressure.Value < -0.15) {
                notes.Add(Resources.StringResources.beu());
                bias = -1;
            }
            else {
                notes.Add(Resources.StringResources.beV());
            }
            // The first note always exists at this point, so the alignment suffix is appended to
            // it.
            notes[0] = notes[0] + (pressure.IsAligned ? Resources.StringResources.beW() : Resources.StringResources.bev());
            // Requires close to lie between Price and PriceAlt inclusive and relVol to be at least
            // 1.5. A NaN Price skips the note. A NaN PriceAlt also fails, because the comparison
            // returns false.
            if (!double.IsNaN(view.Price) && close >= view.Price && close <= view.PriceAlt && relVol >= 1.5) {
                notes.Add(Resources.StringResources.bew());
            }
            // && binds tighter than ||, so the Anchor <= 2 test applies only to the train states.
            // Either train condition or the struct condition on its own counts as a breakout.
            bool breakout = trainInfo != null && (trainInfo.TrainState == VelneFenLib.MpTrainState.Ruptura || trainInfo.TrainState == VelneFenLib.MpTrainState.RupturaSinFuerza) && trainInfo.Anchor <= 2 || structInfo != null && (structInfo.State == VelneFenLib.MpStructState.PrimeraRuptura || structInfo.State == VelneFenLib.MpStructState.CambioConfirmado);
            // The low-volume breakout note needs relVol below 0.8.
            if (breakout && relVol < 0.8) {
                notes.Add(Resources.StringResources.beX());
            }
            view.Tooltip = string.Join(Resources.StringResources.a(), notes.ToArray());
            view.Rank = bias;
        }
        /// <summary>
        /// Each drawing uses a fixed tag, so every call replaces the previous line or label.
        /// Whenever its condition fails, the drawing is removed.
        /// </summary>
        private void DrawPattern(System.DateTime tl) {
            App.Protection.StatusReport report = MostrarPatrones && patterns != null ? patterns.FindActiveSlot() : null;
            // The pattern line needs a non-NaN Ratio and a phase other than Invalidado. Otherwise
            // both the line tag and the label tag are removed.
            if (report != null && !double.IsNaN(report.Ratio) && report.SetupPhase != VelneFenLib.MpSetupPhase.Invalidado) {
                System.Windows.Media.Brush brush = report.Side > 0 ? ColorAlcista : report.Side < 0 ? ColorBajista : PatronNeutroColor;
                DHLine(Resources.StringResources.ve(), report.Ratio, brush, PatronEstilo, PatronGrosor);
                // The label is placed at time tl on the Ratio price, and the sign of its vertical
                // offset follows the side.
                DText(Resources.StringResources.bex(), false, report.Body + (report.Tail.Length > 0 ? Resources.StringResources.a() + report.Tail : Resources.StringResources.B()), tl, report.Ratio, report.Side < 0 ? -12 : 12, brush, Fnt(8d), System.Windows.TextAlignment.Right, System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
            }
            else {
                RemoveD(Resources.StringResources.ve());
                RemoveD(Resources.StringResources.bex());
            }
            // The range lines need Active, IsFlagged and a non-NaN HighPrice. LowPrice is not
            // checked on its own.
            if (open2Info != null && open2Info.Active && open2Info.IsFlagged && !double.IsNaN(open2Info.HighPrice)) {
                DHLine(Resources.StringResources.beY(), open2Info.HighPrice, Rango5Color, Rango5Estilo, 1);
                DHLine(Resources.StringResources.bey(), open2Info.LowPrice, Rango5Color, Rango5Estilo, 1);
            }
            else {
                RemoveD(Resources.StringResources.beY());
                RemoveD(Resources.StringResources.bey());
            }
        }
        /// <summary>
        /// The path sits under the user data directory and is built from four resource segments. It
        /// is recomputed on each call.
        /// </summary>
        private string PanelPosFile() {
            return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, Resources.StringResources.afg(), Resources.StringResources.sz(), Resources.StringResources.beZ(), Resources.StringResources.arw());
        }
        /// <summary>
        /// The integer offsets and the minimized flag are copied into the properties first, so they
        /// stay with the indicator settings even if the file write fails. The file stores X, Y and
        /// 0 or 1 joined by Bp(). Write errors are swallowed.
        /// </summary>
        private void SavePanelPos() {
            PanelOffsetX = (int)panOffX;
            PanelOffsetY = (int)panOffY;
            PanelMinimizado = panelMin;
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PanelPosFile()));
                System.IO.File.WriteAllText(PanelPosFile(), (int)panOffX + Resources.StringResources.Bp() + (int)panOffY + Resources.StringResources.Bp() + (panelMin ? 1 : 0));
            }
            catch {
            }
        }
        /// <summary>
        /// The property values take precedence, and the file is read only when both offsets are
        /// zero. It is split on ';'. A missing third field leaves panelMin false. If parsing fails
        /// midway, any value already parsed stays assigned and the exception is swallowed.
        /// </summary>
        private void LoadPanelPos() {
            panOffX = PanelOffsetX;
            panOffY = PanelOffsetY;
            panelMin = PanelMinimizado;
            if (PanelOffsetX == 0 && PanelOffsetY == 0) {
                try {
                    if (System.IO.File.Exists(PanelPosFile())) {
                        string[] parts = System.IO.File.ReadAllText(PanelPosFile()).Split(';');
                        panOffX = float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                        panOffY = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                        panelMin = parts.Length > 2 && parts[2] == Resources.StringResources.Br();
                    }
                }
                catch {
                }
            }
        }
        /// <summary>
        /// The brushes and formats lists collect resources that the helpers create during the
        /// frame, and finally disposes them and restores the antialias mode. A fresh hitsBuild is
        /// started every frame. Only the first exception is printed, guarded by renderErrorLogged.
        /// </summary>
        private void Ana_OnRender(NinjaTrader.Gui.Chart.ChartControl chartControl, NinjaTrader.Gui.Chart.ChartScale chartScale) {
            if (base.RenderTarget == null || base.ChartPanel == null) {
                return;
            }
            System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> brushes = new System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush>();
            System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> formats = new System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat>();
            SharpDX.Direct2D1.AntialiasMode oldMode = base.RenderTarget.AntialiasMode;
            hitsBuild = new System.Collections.Generic.List<VelneFenMCEPro.HitArea>();
            try {
                base.RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;
                RenderHeat(chartControl, chartScale, brushes, formats);
                if (VisOn(Resources.StringResources.mG())) {
                    RenderTrain(chartControl, chartScale, brushes, formats);
                }
                if (MostrarPanel && VisOn(Resources.StringResources.vm())) {
                    RenderDashboard(brushes, formats);
                }
                // hits is published after the dashboard and before the tooltip, so the tooltip
                // tests against this frame's areas. An exception before this line leaves the
                // previous frame's list in place.
                hits = hitsBuild;
                RenderTooltip(brushes, formats);
            }
            catch (System.Exception ex) {
                if (!renderErrorLogged) {
                    renderErrorLogged = true;
                    base.Print(Resources.StringResources.bez() + ex.Message + Resources.StringResources.cR());
                }
            }
            finally {
                base.RenderTarget.AntialiasMode = oldMode;
                foreach (SharpDX.Direct2D1.SolidColorBrush brush in brushes) {
                    brush.Dispose();
                }
                foreach (SharpDX.DirectWrite.TextFormat format in formats) {
                    format.Dispose();
                }
            }
        }
        /// <summary>
        /// Records an area only when help is on, a frame is being built (hitsBuild not null) and
        /// the text is non-empty.
        /// </summary>
        void Hit(float x, float y, float w, float h, string text) {
            if (MostrarAyudas && hitsBuild != null && !string.IsNullOrEmpty(text)) {
                hitsBuild.Add(new VelneFenMCEPro.HitArea {
                    Bounds = new SharpDX.RectangleF(x, y, w, h),
                    Text = text
                });
            }
        }
        /// <summary>
        /// Searches from the last area added, so areas drawn later win where they overlap. A
        /// negative x is the "mouse outside" value set by OnChartMouseLeave. The result indexes
        /// into hits.
        /// </summary>
        private int HitIndex(float x, float y) {
            System.Collections.Generic.List<VelneFenMCEPro.HitArea> list = hits;
            if (list == null || x < 0f) {
                return -1;
            }
            for (int i = list.Count - 1; i >= 0; i--) {
                SharpDX.RectangleF rect = list[i].Bounds;
                if (x >= rect.X && x <= rect.X + rect.Width && y >= rect.Y && y <= rect.Y + rect.Height) {
                    return i;
                }
            }
            return -1;
        }
        private string PanelHead() {
            return Resources.StringResources.YK();
        }
        /// <summary>
        /// With no version to show, btnUpdR becomes zero-sized, so In() rejects clicks on it. The
        /// height is 24·s plus the wrapped height of msg, or of notice when msg is empty. Example:
        /// s = 1 and W = 300 wraps the text into 284 pixels.
        /// </summary>
        private void DrawUpdate(float x0, float yTop, float W, float s, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F, System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B) {
            string version = versionEnPanelOperativa ? Resources.StringResources.B() : updVersion;
            if (version.Length == 0) {
                btnUpdR = new SharpDX.RectangleF(0f, 0f, 0f, 0f);
                return;
            }
            string notice = Licensing.LicenseManager.GetRegisteredOwner(version);
            string msg = updMsg;
            string text = Resources.StringResources.bFA() + version + Resources.StringResources.bFa() + (msg.Length > 0 ? Resources.StringResources.BL() + msg : notice.Length > 0 ? Resources.StringResources.BL() + notice : Resources.StringResources.B());
            SharpDX.DirectWrite.TextFormat fmt = Tf(F, 10f * s, true);
            float height = 24f * s + (msg.Length > 0 || notice.Length > 0 ? TxtH(msg.Length > 0 ? msg : notice, fmt, W - 16f * s) : 0f);
            btnUpdR = new SharpDX.RectangleF(x0, yTop, W, height);
            Box(x0, yTop, W, height, 8f * s, Br(B, 0.16f, 0.42f, 0.85f, 0.95f));
            Txt(text, x0 + 8f * s, yTop + 4f * s, W - 16f * s, height - 6f * s, fmt, Br(B, 1f, 1f, 1f, 1f));
        }
        /// <summary>
        /// A fixed panel (panelFijo) zeroes the header and button rectangles, which disables
        /// dragging, reset and minimize, and draws only a right-aligned label. Hit areas are
        /// registered only while drawPass is set.
        /// </summary>
        private void PanelButtons(float x0, float y0, float W, float s, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F, System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B, SharpDX.Direct2D1.SolidColorBrush muted) {
            if (panelFijo) {
                headRect = btnResetR = btnMinR = new SharpDX.RectangleF(0f, 0f, 0f, 0f);
                SharpDX.DirectWrite.TextFormat fmt = Tf(F, 9f * s, false);
                fmt.TextAlignment = SharpDX.DirectWrite.TextAlignment.Trailing;
                Txt(Resources.StringResources.bFB(), x0 + W - 60f * s, y0 + 8f * s, 50f * s, 14f * s, fmt, muted);
                if (drawPass) {
                    Hit(x0 + W - 60f * s, y0 + 5f * s, 52f * s, 18f * s, Resources.StringResources.bFb());
                }
                return;
            }
            // Example with s = 1, W = 300 and x0 = 10: the header spans 10 to 228, reset starts at
            // 258 and minimize at 282, each 20 by 18.
            headRect = new SharpDX.RectangleF(x0, y0, W - 82f * s, 26f * s);
            btnResetR = new SharpDX.RectangleF(x0 + W - 52f * s, y0 + 5f * s, 20f * s, 18f * s);
            btnMinR = new SharpDX.RectangleF(x0 + W - 28f * s, y0 + 5f * s, 20f * s, 18f * s);
            SharpDX.Direct2D1.SolidColorBrush btnBrush = Br(B, 0.22f, 0.23f, 0.27f, 1f);
            SharpDX.DirectWrite.TextFormat btnFmt = Tf(F, 11f * s, true);
            btnFmt.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
            Box(btnResetR.X, btnResetR.Y, btnResetR.Width, btnResetR.Height, 4f * s, btnBrush);
            Box(btnMinR.X, btnMinR.Y, btnMinR.Width, btnMinR.Height, 4f * s, btnBrush);
            Txt(Resources.StringResources.atC(), btnResetR.X, btnResetR.Y + 1f * s, btnResetR.Width, btnResetR.Height, btnFmt, muted);
            Txt(panelMin ? Resources.StringResources.HK() : Resources.StringResources.dr(), btnMinR.X, btnMinR.Y + 1f * s, btnMinR.Width, btnMinR.Height, btnFmt, muted);
            if (drawPass) {
                Hit(btnResetR.X, btnResetR.Y, btnResetR.Width, btnResetR.Height, Resources.StringResources.bFC());
                Hit(btnMinR.X, btnMinR.Y, btnMinR.Width, btnMinR.Height, panelMin ? Resources.StringResources.bFD() : Resources.StringResources.bFc());
                Hit(headRect.X, headRect.Y, headRect.Width, headRect.Height, Resources.StringResources.bFd());
            }
        }
        /// <summary>
        /// A zero-width rectangle never matches, which is how hidden buttons are switched off. The
        /// edges count as inside.
        /// </summary>
        private static bool In(SharpDX.RectangleF r, float x, float y) {
            return r.Width > 0f && x >= r.X && x <= r.X + r.Width && y >= r.Y && y <= r.Y + r.Height;
        }
        /// <summary>
        /// Click order matters. The B7 handler gets the first chance, then the update notice,
        /// minimize, reset, the details header (expands or collapses the details), and finally a drag
        /// start on the header. Only the first match is
        /// handled.
        /// </summary>
        private void OnPanelDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                if (base.ChartControl == null) {
                    return;
                }
                System.Windows.Point pt = e.GetPosition(base.ChartControl);
                // The click position is converted to device pixels, the same space as the
                // rectangles stored during render.
                float px = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToHorizontalPixels(pt.X, base.ChartControl.PresentationSource), py = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToVerticalPixels(pt.Y, base.ChartControl.PresentationSource);
                // A click handled by B7Down stops here; nothing below runs.
                if (B7Down(px, py)) {
                    e.Handled = true;
                    base.ForceRefresh();
                    return;
                }
                // The panel controls react only when the panel is shown and B7ContextOpen()
                // returns true.
                if (!MostrarPanel || !B7ContextOpen()) {
                    return;
                }
                if (In(btnUpdR, px, py)) {
                    // updMsg shows atu() at once, and the callback replaces it with its own
                    // message when it runs. Printing is guarded so a failure there cannot escape
                    // the callback.
                    updMsg = Resources.StringResources.atu();
                    SuiteOpenDownload(delegate(string msg) {
                        updMsg = msg;
                        try {
                            base.Print(Resources.StringResources.bGd() + msg);
                        }
                        catch {
                        }
                    });
                    e.Handled = true;
                    base.ForceRefresh();
                    return;
                }
                if (In(btnMinR, px, py)) {
                    // Minimize toggles and is saved right away, not at drag end.
                    panelMin = !panelMin;
                    SavePanelPos();
                    e.Handled = true;
                    base.ForceRefresh();
                    return;
                }
                if (In(btnResetR, px, py)) {
                    // Reset puts both offsets back to zero and saves them.
                    panOffX = 0f;
                    panOffY = 0f;
                    SavePanelPos();
                    e.Handled = true;
                    base.ForceRefresh();
                    return;
                }
                if (In(detHeadRect, px, py)) {
                    // The details header click does not call ForceRefresh here.
                    OnDetallesClick(null, null);
                    e.Handled = true;
                    return;
                }
                if (In(headRect, px, py)) {
                    // A drag records the start pixel and the start offsets. CaptureMouse keeps
                    // move and up events arriving even when the cursor leaves the chart.
                    dragging = true;
                    dragSX = px;
                    dragSY = py;
                    dragOX = panOffX;
                    dragOY = panOffY;
                    base.ChartControl.CaptureMouse();
                    e.Handled = true;
                }
            }
            catch {
            }
        }
        private void OnPanelUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                // Releases only an active drag and saves once at the end, not on every move.
                if (!dragging) {
                    return;
                }
                dragging = false;
                base.ChartControl.ReleaseMouseCapture();
                SavePanelPos();
                e.Handled = true;
            }
            catch {
            }
        }
        private void OnPanelDrag(System.Windows.Input.MouseEventArgs e) {
            System.Windows.Point pt = e.GetPosition(base.ChartControl);
            float px = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToHorizontalPixels(pt.X, base.ChartControl.PresentationSource), py = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToVerticalPixels(pt.Y, base.ChartControl.PresentationSource);
            // New offset = start offset + mouse delta. Example: a drag that starts at px 100 with
            // offset 20, with the mouse now at 130, gives offset 50.
            panOffX = dragOX + (px - dragSX);
            panOffY = dragOY + (py - dragSY);
            base.ChartControl.InvalidateVisual();
        }
        private void AttachMouse() {
            try {
                if (base.ChartControl == null) {
                    return;
                }
                // Subscriptions run later on the chart's dispatcher thread through InvokeAsync,
                // and errors are swallowed.
                base.ChartControl.Dispatcher.InvokeAsync(delegate() {
                    try {
                        base.ChartControl.MouseMove += new System.Windows.Input.MouseEventHandler(OnChartMouseMove);
                        base.ChartControl.MouseLeave += new System.Windows.Input.MouseEventHandler(OnChartMouseLeave);
                        base.ChartControl.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(OnPanelDown);
                        base.ChartControl.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(OnPanelUp);
                    }
                    catch {
                    }
                });
            }
            catch {
            }
        }
        private void DetachMouse() {
            try {
                if (base.ChartControl == null) {
                    return;
                }
                // Removal uses new delegate instances, which still match the handlers because
                // delegate equality compares the target and the method.
                base.ChartControl.Dispatcher.InvokeAsync(delegate() {
                    try {
                        base.ChartControl.MouseMove -= new System.Windows.Input.MouseEventHandler(OnChartMouseMove);
                        base.ChartControl.MouseLeave -= new System.Windows.Input.MouseEventHandler(OnChartMouseLeave);
                        base.ChartControl.PreviewMouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(OnPanelDown);
                        base.ChartControl.PreviewMouseLeftButtonUp -= new System.Windows.Input.MouseButtonEventHandler(OnPanelUp);
                    }
                    catch {
                    }
                });
            }
            catch {
            }
        }
        void OnChartMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            try {
                // An active drag takes precedence over hover handling.
                if (dragging && base.ChartControl != null) {
                    OnPanelDrag(e);
                    return;
                }
                if (!MostrarAyudas || base.ChartControl == null) {
                    return;
                }
                System.Windows.Point pt = e.GetPosition(base.ChartControl);
                // The position is stored only when help is on. Then the hovered index is
                // recomputed.
                mouseX = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToHorizontalPixels(pt.X, base.ChartControl.PresentationSource);
                mouseY = NinjaTrader.Gui.Chart.ChartingExtensions.ConvertToVerticalPixels(pt.Y, base.ChartControl.PresentationSource);
                int idx = HitIndex(mouseX, mouseY);
                // Refreshes only when the hovered area changes, which avoids a redraw on every
                // mouse move.
                if (idx != hoverIdx) {
                    hoverIdx = idx;
                    base.ForceRefresh();
                }
            }
            catch {
            }
        }
        void OnChartMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            // -1 marks the cursor as outside; HitIndex and RenderTooltip treat that as no hover.
            mouseX = -1f;
            mouseY = -1f;
            if (hoverIdx != -1) {
                hoverIdx = -1;
                try {
                    base.ForceRefresh();
                }
                catch {
                }
            }
        }
        private void RenderTooltip(System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F) {
            if (!MostrarAyudas || mouseX < 0f) {
                return;
            }
            // The tooltip hit-tests the fresh hits list instead of relying on hoverIdx.
            int idx = HitIndex(mouseX, mouseY);
            if (idx < 0) {
                return;
            }
            string text = hits[idx].Text;
            // The scale never drops below 0.9. The box is 280·scale wide, and text wraps in that
            // width minus 16·scale, up to 400·scale high.
            float scale = System.Math.Max(0.9f, uiScale), width = 280f * scale;
            SharpDX.DirectWrite.TextFormat fmt = Tf(F, 10.5f * scale, false);
            using (SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, text, fmt, width - 16f * scale, 400f * scale)) {
                float height = layout.Metrics.Height + 12f * scale;
                float left = mouseX + 16f * scale;
                float top = mouseY + 14f * scale;
                // The box flips to the left of the cursor when it would pass the panel's right
                // edge. Example: scale 1, mouseX 900 and right edge 1000 give 916 + 280 > 1000, so
                // left becomes 610.
                if (left + width > base.ChartPanel.X + base.ChartPanel.W) {
                    left = mouseX - width - 10f * scale;
                }
                // The bottom is clamped 4 pixels inside the panel instead of flipping above the
                // cursor.
                if (top + height > base.ChartPanel.Y + base.ChartPanel.H) {
                    top = base.ChartPanel.Y + base.ChartPanel.H - height - 4f;
                }
                base.RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle {
                    Rect = new SharpDX.RectangleF(left, top, width, height),
                    RadiusX = 6f * scale,
                    RadiusY = 6f * scale
                }, Br(B, 0.1f, 0.11f, 0.14f, 0.97f));
                base.RenderTarget.DrawRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle {
                    Rect = new SharpDX.RectangleF(left, top, width, height),
                    RadiusX = 6f * scale,
                    RadiusY = 6f * scale
                }, Br(B, 0.25f, 0.6f, 0.98f, 0.9f), 1f);
                base.RenderTarget.DrawTextLayout(new SharpDX.Vector2(left + 8f * scale, top + 6f * scale), layout, Br(B, 0.95f, 0.96f, 0.97f, 1f));
            }
        }
    }
}
