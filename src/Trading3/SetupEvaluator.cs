/*
 * Works out, for each bar, a status for every setup kind and the list of setup events confirmed on
 * that bar. Evaluate is the single entry point. It clears the previous bar's marks, then walks
 * these sources in order: opening signals, time-slot reports, level setups, range-scanner and
 * OS-scanner events, structure and train breaks, VWAP/POC/zone reactions, reversals and the
 * execution engine. Every status is written into setupsByKind through SetState or Disable, and
 * events go into one list sorted by kind. Structure and train breaks, the detectors and the
 * scanners keep state between calls so retests can be followed over later bars, and GetBestState
 * reads whatever the last Evaluate left in the descriptors.
 */
#pragma warning disable 1570, 1572, 1573, 1574, 1584, 1591, 1573

using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Trading3 {
    /// <summary>
    /// Evalua en cada barra el estado de cada tipo de setup y devuelve
    /// los eventos recien confirmados.
    /// </summary>
    public sealed class SetupEvaluator {
        // --- Configuracion ---------------------------------------------------
        public bool useApertura5 = true;
        /// <summary>
        /// Indexed by slot number; the shown code only reads indexes 1 to 15, which Evaluate gets
        /// from the time-slot loop or as (int)SetupKind - 1 for level and range-scanner setups.
        /// </summary>
        public readonly bool[] slotEnabled = new bool[] { true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true };
        /// <summary>
        /// Read for a level setup whose Rank is positive; if the entry for its slot is false, the
        /// setup is not emitted and its descriptor is set to Preparando with an explanatory text
        /// instead.
        /// </summary>
        public readonly bool[] ReactionAllowedUp = new bool[] { true, true, true, true, true, true, true, true, true, true, true, false, true, false, true, false };
        /// <summary>
        /// Counterpart of ReactionAllowedUp, read when the level setup's Rank is zero or negative.
        /// </summary>
        public readonly bool[] ReactionAllowedDown = new bool[] { true, true, true, true, true, true, true, true, true, true, true, false, true, false, true, true };
        /// <summary>
        /// When false, the list of missing engine flags is cleared before the blocker is chosen, so
        /// unset flags alone never block a Motor event.
        /// </summary>
        public bool IncludeDetails;                   // Condiciones de ejecucion estricta del motor
        /// <summary>
        /// When false, Evaluate disables the Apertura descriptor instead of calling ApplyOpening
        /// with ohlcContext.Signal.
        /// </summary>
        public bool useAperturaSignal = true;

        /// <summary>
        /// This flag and the next two are read twice: combined with the level's availability to
        /// decide whether the reaction runs, and again in IsReactionEnabled to choose between
        /// Disable and a plain NoDetectado text.
        /// </summary>
        public bool VwapReactionEnabled = true;
        public bool PocReactionEnabled = true;
        public bool ZoneReactionEnabled = true;
        public bool TrainEnabled = true;
        public bool StructureEnabled = true;

        /// <summary>
        /// Copied into all five SetupDetector fields and both reversal detectors at the start of
        /// every Evaluate, so a change takes effect on the next bar.
        /// </summary>
        public VelneFenLib.MpAnticipacion Anticipation = VelneFenLib.MpAnticipacion.Normal;

        public bool ReversionEnabled = true;
        public bool MotorEnabled = true;
        /// <summary>
        /// Structure and train breaks are reported at once only when this equals Confirmacion; the
        /// bar-by-bar retest watch runs only when it equals the enum's default value.
        /// </summary>
        public VelneFenLib.MpModalidadRuptura RuptureMode;

        /// <summary>
        /// Kept across calls: Evaluate sets its Spacing to MinMoveUnit, takes its events, and
        /// registers tracked P1/P11/P12 levels on it afterwards.
        /// </summary>
        public readonly TrailingTracker RangeScanner = new TrailingTracker();

        /// <summary>
        /// Kept across calls; the three Enable*Leg switches are overwritten from
        /// OsE1Enabled..OsE3Enabled on every Evaluate where at least one of them is on.
        /// </summary>
        public readonly global::App.Protection.SignalEngine OsScanner = new global::App.Protection.SignalEngine { SecondLegArmed = true };

        public bool P1Enabled;
        public bool P11Enabled;
        public bool P12Enabled;
        public bool OsE1Enabled;
        public bool OsE2Enabled;
        public bool OsE3Enabled;

        /// <summary>
        /// Applies only where GetRejection is called with checkStructure true (train and
        /// reactions); structure-break checks pass false and skip it.
        /// </summary>
        public bool RequireStructureCheck = true;
        /// <summary>
        /// Written into Weight of every reversal event before it is added to the output.
        /// </summary>
        public double ReversionRiskFactor = 0.5;

        /// <summary>
        /// One detector per reaction or break type, so each keeps its own retest progress; Reset is
        /// called when its source becomes inactive or a new break starts.
        /// </summary>
        private readonly SetupDetector vwapDetector = new SetupDetector();
        private readonly SetupDetector pocDetector = new SetupDetector();
        private readonly SetupDetector zoneDetector = new SetupDetector();
        private readonly SetupDetector trainDetector = new SetupDetector();
        private readonly SetupDetector structureDetector = new SetupDetector();
        /// <summary>
        /// Long and short reversals are tracked separately and both are updated every bar while
        /// reversion is enabled.
        /// </summary>
        private readonly ReversalDetector longReversal = new ReversalDetector { Side = 1 };
        private readonly ReversalDetector shortReversal = new ReversalDetector { Side = -1 };
        /// <summary>
        /// Tolerance in GetRejection is this times slippage; with MinMoveUnit 0.25 and no slippage
        /// given, slippage defaults to 2.0, so the current price may be up to 2.4 away from the
        /// level.
        /// </summary>
        public double ToleranceMultiplier = 1.2;
        public double MinTrainStrength = 0.55;  // probabilidad minima del tren para mostrar ruptura
        /// <summary>
        /// The structure watch allows ten more bars than this (40 by default) before invalidating;
        /// the train watch uses it unchanged.
        /// </summary>
        public int MaxPendingBars = 30;       // barras de vigilancia tras una ruptura antes de darla por invalida
        /// <summary>
        /// Also sets defaults: spread falls back to 4 and slippage to 8 times this value when the
        /// context gives none, and most margins have a floor of 2 or 4 times it.
        /// </summary>
        public double MinMoveUnit = 0.25;  // tamaño del tic

        // --- Estado -----------------------------------------------------------
        private int trainDirection = 0, trainBarsSince = 0;   // ultima ruptura del tren (direccion, barras desde entonces)
        /// <summary>
        /// Set once an event for the current train break has been added, so the watch branch stops
        /// looking for a retest.
        /// </summary>
        private bool trainShown;                               // evento de ruptura del tren ya mostrado
        private System.DateTime trainTime;                     // instante de la deteccion de ruptura del tren
        /// <summary>
        /// Level of the pending train break; while watching, it follows train.Midpoint as long as
        /// the train keeps the same direction.
        /// </summary>
        private double trainLevel = double.NaN;
        /// <summary>
        /// A nonzero structureDirection means a break is pending; it goes back to 0 when the watch
        /// times out or the break turns false.
        /// </summary>
        private int structureDirection = 0, structureBarsSince = 0;   // ultima ruptura estructural (direccion, barras desde entonces)
        private bool structureShown;
        private System.DateTime structureTime;
        private double structureLevel = double.NaN;
        /// <summary>
        /// Ticks of the last ConfirmTime already handled, so a confirmation that stays in the
        /// context over several bars starts only one break.
        /// </summary>
        private long lastStructureTicks = 0;
        /// <summary>
        /// Filled with one descriptor per enum value in the constructor, so every indexer lookup on
        /// a defined kind finds an entry.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<VelneFenLib.MpSetupKind, SetupDescriptor> setupsByKind = new System.Collections.Generic.Dictionary<VelneFenLib.MpSetupKind, SetupDescriptor>();
        /// <summary>
        /// Rejection texts from the last Evaluate only; the list is cleared at the start of each
        /// call.
        /// </summary>
        public readonly System.Collections.Generic.List<string> messages = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Creates the descriptor table and gives four kinds the same description that Disable
        /// writes, so GetBestState skips them until a call sets other text.
        /// </summary>
        public SetupEvaluator() {
            foreach (VelneFenLib.MpSetupKind kind in Enum.GetValues(typeof(VelneFenLib.MpSetupKind)))
                this.setupsByKind[kind] = new SetupDescriptor { Kind = kind };
            this.setupsByKind[VelneFenLib.MpSetupKind.S11].Description = StringResources.MM();
            this.setupsByKind[VelneFenLib.MpSetupKind.S12].Description = StringResources.MM();
            this.setupsByKind[VelneFenLib.MpSetupKind.S11V2].Description = StringResources.MM();
            this.setupsByKind[VelneFenLib.MpSetupKind.S12V2].Description = StringResources.MM();
        }

        /// <summary>
        /// Sesgo del mercado: ultimo cambio de estructura confirmado (+1/-1) o, en su
        /// defecto, el del analisis secundario confirmado; 0 si no hay sesgo.
        /// </summary>
        public static int GetBiasDirection(SessionContext ohlcContext) {
            // Example: confirmed structure Direction +1 gives bias +1, but if PrimaryAnalysis is
            // ready with Bias -1 and Strength 0.7, the last check below turns it back to 0.
            int bias = 0;
            // A break still in PrimeraRuptura or RupturaEnFormacion is not yet trusted, so the
            // secondary analysis is used instead, and only from Strength 0.5 up.
            if (ohlcContext.Context != null && ohlcContext.Context.Direction != 0
                && ohlcContext.Context.State != VelneFenLib.MpStructState.PrimeraRuptura
                && ohlcContext.Context.State != VelneFenLib.MpStructState.RupturaEnFormacion)
                bias = ohlcContext.Context.Direction;
            else if (ohlcContext.Momentum != null && ohlcContext.Momentum.SecondaryAnalysis.IsReady && ohlcContext.Momentum.SecondaryAnalysis.Strength >= 0.5)
                bias = ohlcContext.Momentum.SecondaryAnalysis.Bias;
            // Se anula si el analisis principal confirma la direccion contraria
            if (bias != 0 && ohlcContext.Momentum != null && ohlcContext.Momentum.PrimaryAnalysis.IsReady && ohlcContext.Momentum.PrimaryAnalysis.Bias == -bias && ohlcContext.Momentum.PrimaryAnalysis.Strength >= 0.6)
                bias = 0;
            return bias;
        }

        /// <summary>
        /// Devuelve el motivo por el que un evento en la direccion dada no se
        /// confirma, o null si no hay motivo.
        /// </summary>
        private string GetRejection(SessionContext ohlcContext, int direction, double level, bool checkStructure) {
            // Same slippage default as in Evaluate and ComputeStop.
            double slippage = ohlcContext.Slippage > 0 ? ohlcContext.Slippage : 8.0 * this.MinMoveUnit;
            // Checks run in order and the first one that fails gives the reason: structure not
            // active for the direction, a strong opposing primary analysis (Strength 0.6 or more),
            // then distance from the level.
            if (checkStructure && this.RequireStructureCheck && ohlcContext.Context != null && !ohlcContext.Context.IsActiveFor(direction))
                return StringResources.Mm() + ohlcContext.Context.Summary.ToLowerInvariant() + StringResources.aN();
            if (ohlcContext.Momentum != null && ohlcContext.Momentum.PrimaryAnalysis.IsReady && ohlcContext.Momentum.PrimaryAnalysis.Bias == -direction && ohlcContext.Momentum.PrimaryAnalysis.Strength >= 0.6)
                return StringResources.MN();
            // A NaN level skips the distance test; otherwise Ceiling must lie within
            // ToleranceMultiplier times slippage of the level, for example 1.2 × 2.0 = 2.4.
            if (!double.IsNaN(level) && Math.Abs(ohlcContext.Ceiling - level) > this.ToleranceMultiplier * slippage)
                return StringResources.Mn();
            return null;
        }

        /// <summary>
        /// Calcula, para la barra mostrada, el estado, nivel y confirmacion
        /// de cada tipo de setup. Devuelve SOLO los eventos recien confirmados
        /// (marcas).
        /// </summary>
        public System.Collections.Generic.List<TradeSetup> Evaluate(SessionContext ohlcContext, System.Func<SessionContext, int, string> jLocal = null) {
            // Collects the events confirmed on this bar from every source; it is sorted by kind
            // before being returned.
            var locales = new System.Collections.Generic.List<TradeSetup>();

            this.messages.Clear();

            // Reset de estado de cada marca para que el panel refleje el presente
            foreach (SetupDescriptor descriptor in this.setupsByKind.Values) {
                // Captions hold rejection reasons, so they are cleared for every kind and refilled
                // only where a rejection happens on this bar.
                descriptor.Caption = StringResources.B();
                // Final phases last only for the bar that set them; Preaviso and Preparando stay
                // until a later step overwrites them.
                if (descriptor.Phase == VelneFenLib.MpSetupPhase.Confirmado
                    || descriptor.Phase == VelneFenLib.MpSetupPhase.Invalidado
                    || descriptor.Phase == VelneFenLib.MpSetupPhase.Ejecutando) {
                    descriptor.Phase = VelneFenLib.MpSetupPhase.NoDetectado;
                    descriptor.Description = StringResources.B();
                }
            }

            SetupDetector[] detectors = new SetupDetector[] { this.vwapDetector, this.pocDetector, this.zoneDetector, this.trainDetector, this.structureDetector };
            // Settings are pushed into the detectors on every call because they are public fields
            // that may change between bars.
            foreach (SetupDetector detector in detectors) { detector.Anticipation = this.Anticipation; detector.Tolerance = this.MinMoveUnit; }
            this.longReversal.Mode = this.shortReversal.Mode = this.Anticipation;
            this.longReversal.Tolerance = this.shortReversal.Tolerance = this.MinMoveUnit;

            // Passed to the OS scanner, the structure and train detectors and ComputeStop.
            global::Licensing.SlopeWindow bar = ohlcContext.CurrentBar;
            double spread = ohlcContext.Spread > 0 ? ohlcContext.Spread : 4.0 * this.MinMoveUnit;
            double slippage = ohlcContext.Slippage > 0 ? ohlcContext.Slippage : 8.0 * this.MinMoveUnit;
            // Computed once and shared by the three reactions and both reversal detectors.
            int bias = GetBiasDirection(ohlcContext);

            // Apertura
            SetupDescriptor opening = this.setupsByKind[VelneFenLib.MpSetupKind.Apertura];
            // ApplyOpening adds an event when the signal's default branch finds a nonzero Level
            // and sets the descriptor in every other case.
            if (this.useAperturaSignal) this.ApplyOpening(ohlcContext, ohlcContext.Signal, VelneFenLib.MpSetupKind.Apertura, opening, locales);
            else Disable(opening);

            // Apertura de 5 minutos
            SetupDescriptor opening5 = this.setupsByKind[VelneFenLib.MpSetupKind.Apertura5];
            // Uses the previous session's signal; with none available the five-minute opening is
            // disabled.
            if (this.useApertura5 && ohlcContext.PreviousSignal != null) this.ApplyOpening(ohlcContext, ohlcContext.PreviousSignal, VelneFenLib.MpSetupKind.Apertura5, opening5, locales);
            else Disable(opening5);

            // Estrategias por franja horaria
            if (ohlcContext.Calendar != null) {
                // Slots 1 to 15 map to setup kinds through ToSetupKind; Calendar.Slots is read at
                // the same index.
                for (int i = 1; i <= 15; i++) {
                    VelneFenLib.MpSetupKind kind = global::App.Protection.SetupDetector.ToSetupKind(i);
                    SetupDescriptor descriptor = this.setupsByKind[kind];
                    global::App.Protection.StatusReport report = ohlcContext.Calendar.Slots[i];
                    // A slot is disabled when it is switched off or when its report footer equals
                    // the text Disable itself writes.
                    if (!this.slotEnabled[i] || report.Footer == StringResources.MM()) { Disable(descriptor); continue; }
                    // The report suffix is appended only when it is non-empty.
                    SetState(descriptor, report.Side, report.SetupPhase, report.Footer + (report.Suffix.Length > 0 ? StringResources.MO() + report.Suffix : StringResources.B()));
                }
            }

            // Setups de niveles
            if (ohlcContext.Levels != null) {
                foreach (TradeSetup level in ohlcContext.Levels) {
                    // Slot is the kind's numeric value minus one, so value 2 gives slot 1 and 16
                    // gives slot 15; anything outside 1..15 is ignored.
                    int slot = (int)level.SetupKind - 2 + 1;
                    if (slot < 1 || slot > 15 || !this.slotEnabled[slot]) continue;
                    // Direction comes from Rank: positive reads the Up table, zero or negative
                    // reads the Down table.
                    bool allowed = level.Rank > 0 ? this.ReactionAllowedUp[slot] : this.ReactionAllowedDown[slot];
                    if (allowed) locales.Add(level);
                    else {
                        // A blocked level is not emitted; its descriptor shows it as Preparando
                        // with a text naming the blocked direction.
                        SetupDescriptor descriptor = this.setupsByKind[level.SetupKind];
                        descriptor.Description = StringResources.Mo() + (level.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.MP();
                        descriptor.Phase = VelneFenLib.MpSetupPhase.Preparando;
                    }
                }
            }

            // Eventos del rastreador de rangos
            this.RangeScanner.Spacing = this.MinMoveUnit;
            // Range-scanner events pass through the same slot filter as level setups but are not
            // checked against the reaction tables.
            foreach (TradeSetup found in this.RangeScanner.Evaluate(ohlcContext)) {
                int slot = (int)found.SetupKind - 2 + 1;
                if (slot >= 1 && slot <= 15 && this.slotEnabled[slot]) locales.Add(found);
            }

            // Seguimiento de los niveles P1/P11/P12
            if (ohlcContext.Levels != null) {
                foreach (TradeSetup level in ohlcContext.Levels) {
                    int slot = (int)level.SetupKind - 2 + 1;
                    if (slot < 1 || slot > 15 || !this.slotEnabled[slot]) continue;
                    // Only P1, P11 and P12 levels whose own switch is on are handed to the range
                    // scanner.
                    bool tracked = (level.SetupKind == VelneFenLib.MpSetupKind.P1 && this.P1Enabled) || (level.SetupKind == VelneFenLib.MpSetupKind.P11 && this.P11Enabled) || (level.SetupKind == VelneFenLib.MpSetupKind.P12 && this.P12Enabled);
                    // Track runs after RangeScanner.Evaluate in this call, so anything registered
                    // here is first seen by that Evaluate on a later call.
                    if (tracked) this.RangeScanner.Track(level, ohlcContext.CurrentTime);
                }
            }

            // OSE1/OSE2/OSE3A
            if (this.OsE1Enabled || this.OsE2Enabled || this.OsE3Enabled) {
                this.OsScanner.MinGap = this.MinMoveUnit;
                this.OsScanner.EnableFirstLeg = this.OsE1Enabled; this.OsScanner.EnableSecondLeg = this.OsE2Enabled; this.OsScanner.EnableThirdLeg = this.OsE3Enabled;
                foreach (global::App.Protection.Signal signal in this.OsScanner.Process(ohlcContext.CurrentTime, bar.Primary, bar.Secondary, bar.Tertiary, bar.Quaternary)) {
                    // E1 and E2 map to their own kinds; every other signal kind becomes OsE3A.
                    VelneFenLib.MpSetupKind kind = signal.Kind == VelneFenLib.MpOsKind.E1 ? VelneFenLib.MpSetupKind.OsE1 : signal.Kind == VelneFenLib.MpOsKind.E2 ? VelneFenLib.MpSetupKind.OsE2 : VelneFenLib.MpSetupKind.OsE3A;
                    // The stop is HighWater for long signals and LowWater otherwise; the event's
                    // Target and comment both use StopPrice.
                    locales.Add(new TradeSetup { SetupKind = kind, Rank = signal.Direction, Entry = signal.EntryPrice, Risk = signal.ExitPrice,
                        StopLoss = signal.Direction > 0 ? signal.HighWater : signal.LowWater, Target = signal.StopPrice, IsValid = true,
                        Comment = StringResources.Mp() + signal.StopPrice.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ll(),
                        Headline = signal.EntryText, Detail = SetupDescriptor.KindToText(kind) + StringResources.Bs() + (signal.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.MQ() + signal.ExitPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Mq() + signal.StopPrice.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.MR() });
                }
                // OS leg statuses are shown as NoDetectado with the scanner's own status text;
                // only the third leg carries a direction.
                if (this.OsE1Enabled) SetState(this.setupsByKind[VelneFenLib.MpSetupKind.OsE1], 0, VelneFenLib.MpSetupPhase.NoDetectado, this.OsScanner.LegOneStatus);
                else Disable(this.setupsByKind[VelneFenLib.MpSetupKind.OsE1]);
                if (this.OsE2Enabled) SetState(this.setupsByKind[VelneFenLib.MpSetupKind.OsE2], 0, VelneFenLib.MpSetupPhase.NoDetectado, this.OsScanner.LegTwoStatus);
                else Disable(this.setupsByKind[VelneFenLib.MpSetupKind.OsE2]);
                if (this.OsE3Enabled) SetState(this.setupsByKind[VelneFenLib.MpSetupKind.OsE3A], this.OsScanner.lastDirection, VelneFenLib.MpSetupPhase.NoDetectado, this.OsScanner.LegThreeStatus);
                else Disable(this.setupsByKind[VelneFenLib.MpSetupKind.OsE3A]);
            }

            // Ruptura de estructura - evento de confirmacion
            SetupDescriptor structureState = this.setupsByKind[VelneFenLib.MpSetupKind.RupturaEstructural];
            if (this.StructureEnabled) {
                MarketStructure marketStructure = ohlcContext.Context;
                // A new break starts only on a confirmed change with a valid BreakPrice and a
                // ConfirmTime not seen before.
                if (marketStructure != null && marketStructure.State == VelneFenLib.MpStructState.CambioConfirmado && !double.IsNaN(marketStructure.BreakPrice) && (marketStructure.ConfirmTime.Ticks != this.lastStructureTicks)) {
                    this.lastStructureTicks = marketStructure.ConfirmTime.Ticks;
                    // PreviousDirection wins when it is nonzero, so the break direction falls back
                    // to Direction only if no previous direction is known.
                    this.structureDirection = marketStructure.PreviousDirection != 0 ? marketStructure.PreviousDirection : marketStructure.Direction; this.structureLevel = marketStructure.BreakPrice; this.structureBarsSince = 0; this.structureShown = false;
                    this.structureTime = ohlcContext.CurrentTime; this.structureDetector.Reset();
                    if (this.RuptureMode == VelneFenLib.MpModalidadRuptura.Confirmacion && this.structureDirection != 0) {
                        // Structure breaks skip the structure-activity check of GetRejection,
                        // since the structure itself produced the break.
                        string reason = this.GetRejection(ohlcContext, this.structureDirection, this.structureLevel, false);
                        // While the session is open, Floor must be on the break's side by more
                        // than 0.05 (for example +0.1 with direction +1); otherwise the break is
                        // invalidated and the caption falls back to a fixed text because reason is
                        // null.
                        if (reason == null && (!ohlcContext.IsOpen || ohlcContext.Floor * this.structureDirection > 0.05)) {
                            this.structureShown = true;
                            // Entry is the current Ceiling, the stop comes from ComputeStop, and
                            // StopLoss holds the break level.
                            locales.Add(new TradeSetup { SetupKind = VelneFenLib.MpSetupKind.RupturaEstructural, Rank = this.structureDirection, Entry = ohlcContext.Ceiling, Risk = this.ComputeStop(ohlcContext, this.structureDirection, this.structureLevel), StopLoss = this.structureLevel,
                                Headline = StringResources.Mr() + marketStructure.ConfirmTime.Ticks + StringResources.Ba() + this.structureDirection,
                                Detail = StringResources.MS() + (this.structureDirection > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.Fw() });
                            SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Confirmado, StringResources.Ms());
                        } else { SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Invalidado, StringResources.MT()); structureState.Caption = reason ?? StringResources.Mt(); this.messages.Add(StringResources.MU() + structureState.Caption); }
                    } else SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Preparando, StringResources.Mu());
                } else if (this.structureDirection != 0 && !this.structureShown && this.RuptureMode == default(VelneFenLib.MpModalidadRuptura)) {
                    this.structureBarsSince++;
                    // The watch ends when the bar count passes MaxPendingBars + 10 or the
                    // structure reports a false break; clearing structureDirection stops further
                    // watching.
                    if (this.structureBarsSince > this.MaxPendingBars + 10 || (marketStructure != null && marketStructure.State == VelneFenLib.MpStructState.RupturaFalsa)) {
                        SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Invalidado, (marketStructure != null && marketStructure.State == VelneFenLib.MpStructState.RupturaFalsa) ? StringResources.Mv() : StringResources.MV());
                        this.structureDirection = 0;
                    } else {
                        // With MinMoveUnit 0.25 and slippage 2.0 the band is max(0.5, 0.2) = 0.5,
                        // so the detector looks for a retest between level − 0.5 and level + 0.5.
                        double margin = Math.Max(2.0 * this.MinMoveUnit, 0.1 * slippage);
                        TradeSetup retest = this.structureDetector.Detect(bar, this.structureDirection, this.structureLevel - margin, this.structureLevel + margin, spread, slippage, ohlcContext.Floor, ohlcContext.IsOpen, StringResources.MW(), VelneFenLib.MpSetupKind.RupturaEstructural);
                        // A retest that fails GetRejection invalidates the break, but
                        // structureShown stays false and the direction stays set, so later bars
                        // can still retest.
                        if (retest != null) {
                            string reason = this.GetRejection(ohlcContext, this.structureDirection, this.structureLevel, false);
                            if (reason == null) {
                                this.structureShown = true;
                                retest.Detail = StringResources.Mw() + retest.Detail;
                                locales.Add(retest);
                                SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Confirmado, StringResources.MX() + this.structureDetector.Message.ToLowerInvariant() + StringResources.aN());
                            } else { SetState(structureState, this.structureDirection, VelneFenLib.MpSetupPhase.Invalidado, StringResources.Mx()); structureState.Caption = reason; this.messages.Add(StringResources.MU() + reason); }
                        } else
                            SetState(structureState, this.structureDirection, this.structureDetector.Phase == VelneFenLib.MpSetupPhase.NoDetectado ? VelneFenLib.MpSetupPhase.Preparando : this.structureDetector.Phase,
                                this.structureDetector.Message.Length > 0 ? StringResources.MY() + this.structureDetector.Message : StringResources.Mu());
                    }
                } else {
                    // Preaviso mientras la ruptura se esta formando
                    if (marketStructure != null && (marketStructure.State == VelneFenLib.MpStructState.RupturaEnFormacion || marketStructure.State == VelneFenLib.MpStructState.PrimeraRuptura))
                        SetState(structureState, marketStructure.BreakDirection, VelneFenLib.MpSetupPhase.Preaviso, StringResources.My() + marketStructure.Summary.ToLowerInvariant() + StringResources.aN());
                    else if (structureState.Phase != VelneFenLib.MpSetupPhase.Invalidado) SetState(structureState, 0, VelneFenLib.MpSetupPhase.NoDetectado, StringResources.B());
                }
            } else { Disable(structureState); }

            // Ruptura del tren
            SetupDescriptor trainState = this.setupsByKind[VelneFenLib.MpSetupKind.RupturaTren];
            if (this.TrainEnabled) {
                TrainInfo train = ohlcContext.Sessions;
                // A train break is taken only in Ruptura state with nonzero Level, Range of at
                // least MinTrainStrength (0.55) and a valid Midpoint; a repeat in the stored
                // direction counts only when Anchor is 0.
                bool detected = train != null && train.TrainState == VelneFenLib.MpTrainState.Ruptura && train.Level != 0 && train.Range >= this.MinTrainStrength && !double.IsNaN(train.Midpoint) && (this.trainDirection != train.Level || train.Anchor == 0);
                if (detected) {
                    this.trainDirection = train.Level; this.trainLevel = train.Midpoint;
                    this.trainBarsSince = 0; this.trainShown = false;
                    this.trainTime = ohlcContext.CurrentTime;
                    this.trainDetector.Reset();
                    // As with structure breaks, immediate reporting happens only in Confirmacion
                    // mode.
                    if (this.RuptureMode == VelneFenLib.MpModalidadRuptura.Confirmacion) {
                        string reason = this.GetRejection(ohlcContext, this.trainDirection, this.trainLevel, true);
                        // Besides GetRejection, the price must be within 0.8 × slippage of the
                        // train level (1.6 with slippage 2.0), a tighter limit than the 2.4
                        // GetRejection allows.
                        if (reason == null && Math.Abs(ohlcContext.Ceiling - this.trainLevel) <= 0.8 * slippage && (!ohlcContext.IsOpen || ohlcContext.Floor * this.trainDirection > 0.05)) {
                            this.trainShown = true;
                            locales.Add(new TradeSetup { SetupKind = VelneFenLib.MpSetupKind.RupturaTren, Rank = this.trainDirection, Entry = ohlcContext.Ceiling, Risk = this.ComputeStop(ohlcContext, this.trainDirection, this.trainLevel), StopLoss = this.trainLevel,
                                Headline = StringResources.MZ() + this.trainTime.Ticks + StringResources.Ba() + this.trainDirection,
                                Detail = StringResources.Mz() + (this.trainDirection > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.mA() });
                            SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Confirmado, StringResources.ma());
                        } else { SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Invalidado, StringResources.mB()); trainState.Caption = reason ?? StringResources.mb(); this.messages.Add(StringResources.mC() + trainState.Caption); }
                    } else SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Preparando, StringResources.mc());
                } else if (this.trainDirection != 0 && !this.trainShown && this.RuptureMode == default(VelneFenLib.MpModalidadRuptura)) {
                    this.trainBarsSince++;
                    // The watched level moves with the train's midpoint while the direction stays
                    // the same.
                    if (train != null && !double.IsNaN(train.Midpoint) && train.Level == this.trainDirection) this.trainLevel = train.Midpoint;
                    // The train watch times out after MaxPendingBars bars, or earlier on a false
                    // or invalidated train.
                    if (this.trainBarsSince > this.MaxPendingBars || (train != null && (train.TrainState == VelneFenLib.MpTrainState.RupturaFalsa || train.TrainState == VelneFenLib.MpTrainState.Invalidado))) {
                        SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Invalidado, (train != null && train.TrainState == VelneFenLib.MpTrainState.RupturaFalsa) ? StringResources.md() : StringResources.mD());
                        // Resetting the direction also lets a later break in the same direction be
                        // detected again.
                        this.trainDirection = 0;
                    } else {
                        double margin = Math.Max(2.0 * this.MinMoveUnit, 0.1 * slippage);
                        TradeSetup retest = this.trainDetector.Detect(bar, this.trainDirection, this.trainLevel - margin, this.trainLevel + margin, spread, slippage, ohlcContext.Floor, ohlcContext.IsOpen, StringResources.mE(), VelneFenLib.MpSetupKind.RupturaTren);
                        if (retest != null) {
                            // Unlike structure retests, train retests also apply the
                            // structure-activity check.
                            string reason = this.GetRejection(ohlcContext, this.trainDirection, this.trainLevel, true);
                            if (reason == null) {
                                this.trainShown = true;
                                retest.Detail = StringResources.me() + retest.Detail;
                                locales.Add(retest);
                                SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Confirmado, StringResources.MX() + this.trainDetector.Message.ToLowerInvariant() + StringResources.aN());
                            } else { SetState(trainState, this.trainDirection, VelneFenLib.MpSetupPhase.Invalidado, StringResources.Mx()); trainState.Caption = reason; this.messages.Add(StringResources.mC() + reason); }
                        } else
                            SetState(trainState, this.trainDirection, this.trainDetector.Phase == VelneFenLib.MpSetupPhase.NoDetectado ? VelneFenLib.MpSetupPhase.Preparando : this.trainDetector.Phase,
                                this.trainDetector.Message.Length > 0 ? StringResources.MY() + this.trainDetector.Message : StringResources.mc());
                    }
                } else {
                    // Preaviso del tren: presion en aumento o salida de vigilancia
                    if (train != null && (train.TrainState == VelneFenLib.MpTrainState.PresionTren || train.TrainState == VelneFenLib.MpTrainState.SalidaVigilancia) && train.Streak != 0)
                        SetState(trainState, train.Streak, VelneFenLib.MpSetupPhase.Preaviso, StringResources.My() + train.Label.ToLowerInvariant() + StringResources.aN());
                    else if (trainState.Phase != VelneFenLib.MpSetupPhase.Invalidado) SetState(trainState, 0, VelneFenLib.MpSetupPhase.NoDetectado, StringResources.B());
                }
            } else { Disable(trainState); }

            // Reacciones a VWAP, POC y zona
            double vwapMargin = Math.Max(2.0 * this.MinMoveUnit, 0.15 * slippage);
            // VWAP uses 0.15 × slippage and POC 0.1 × slippage, each with a floor of 2 ticks; with
            // slippage 2.0 both come to 0.5.
            double pocMargin = Math.Max(2.0 * this.MinMoveUnit, 0.1 * slippage);
            // The zone counts only when both bounds exist and Last is at most 1.5 × slippage above
            // Mid (3.0 with slippage 2.0).
            bool zoneValid = !double.IsNaN(ohlcContext.Mid) && !double.IsNaN(ohlcContext.Last) && (ohlcContext.Last - ohlcContext.Mid) <= 1.5 * slippage;
            // The VWAP reaction band is built around ohlcContext.Poc and the POC band around
            // ohlcContext.Ask; the zone uses Mid and Last directly as its band.
            this.EvaluateReaction(ohlcContext, VelneFenLib.MpSetupKind.ReaccionVwap, this.VwapReactionEnabled && ohlcContext.IsActive, this.vwapDetector, bias, ohlcContext.Poc - vwapMargin, ohlcContext.Poc + vwapMargin, StringResources.cW(), locales, spread, slippage);
            this.EvaluateReaction(ohlcContext, VelneFenLib.MpSetupKind.ReaccionPoc, this.PocReactionEnabled && ohlcContext.IsClosing, this.pocDetector, bias, ohlcContext.Ask - pocMargin, ohlcContext.Ask + pocMargin, StringResources.hv(), locales, spread, slippage);
            this.EvaluateReaction(ohlcContext, VelneFenLib.MpSetupKind.ReaccionZona, this.ZoneReactionEnabled && zoneValid, this.zoneDetector, bias, ohlcContext.Mid, ohlcContext.Last, StringResources.Ml(), locales, spread, slippage);

            // Reversion
            SetupDescriptor reversionState = this.setupsByKind[VelneFenLib.MpSetupKind.Reversion];
            if (this.ReversionEnabled) {
                // Both detectors are always updated so each keeps its own progress, even though
                // the panel shows only one of them.
                TradeSetup longSetup = this.longReversal.Update(ohlcContext, bias);
                TradeSetup shortSetup = this.shortReversal.Update(ohlcContext, bias);
                foreach (TradeSetup candidate in new TradeSetup[] { longSetup, shortSetup }) if (candidate != null) { candidate.Weight = this.ReversionRiskFactor; locales.Add(candidate); }
                // The side with the higher PhaseRank is shown; on a tie the long side wins because
                // of >=.
                ReversalDetector chosen = (PhaseRank(this.longReversal.Phase) >= PhaseRank(this.shortReversal.Phase)) ? this.longReversal : this.shortReversal;
                // The direction shown is 0 when the chosen detector has found nothing.
                SetState(reversionState, chosen.Phase == VelneFenLib.MpSetupPhase.NoDetectado ? 0 : chosen.Side, chosen.Phase, chosen.Message);
            } else { Disable(reversionState); }

            // Motor de ejecucion
            SetupDescriptor motorState = this.setupsByKind[VelneFenLib.MpSetupKind.Motor];
            ExecutionInfo execution = ohlcContext.Trend;
            // A null Trend disables the Motor descriptor just like the MotorEnabled switch.
            if (this.MotorEnabled && execution != null) {
                if (execution.IsSent && (execution.Mode == VelneFenLib.MpExec.LongConfirmado || execution.Mode == VelneFenLib.MpExec.ShortConfirmado)) {
                    var missing = new System.Collections.Generic.List<string>();
                    string[] names = new string[] { StringResources.mF(), StringResources.mf(), StringResources.mG(), StringResources.mg(), StringResources.cW(), StringResources.mH() };
                    // The loop checks at most six flags and stops early if Flags is shorter; each
                    // false flag adds the name at the same index.
                    for (int i = 0; i < 6 && i < execution.Flags.Length; i++) if (!execution.Flags[i]) missing.Add(names[i]);
                    if (!this.IncludeDetails) missing.Clear();
                    // Blockers in priority order: missing flags, then a SelectedIndex above 0,
                    // then a missing or NaN projection; null means the event goes out.
                    string blocker = (missing.Count > 0) ? StringResources.mi() + string.Join(StringResources.Bt(), missing.ToArray()) : (execution.SelectedIndex > 0) ? StringResources.mI() + execution.Tooltip + StringResources.aN() : ((execution.Projection == null || double.IsNaN(execution.Projection.HighPrice)) ? StringResources.mh() : null);
                    // Projection is non-null here because a null projection would have produced a
                    // blocker; Entry is NetPnl unless that is NaN, in which case the current
                    // Ceiling is used.
                    if (blocker == null) locales.Add(new TradeSetup { SetupKind = VelneFenLib.MpSetupKind.Motor, Rank = execution.OrderCount, Entry = !double.IsNaN(execution.NetPnl) ? execution.NetPnl : ohlcContext.Ceiling, Risk = execution.Projection.HighPrice,
                        Headline = ohlcContext.CurrentTime.ToString(StringResources.mJ(), CultureInfo.InvariantCulture) + StringResources.mj() + execution.OrderCount, Detail = execution.Account });
                    if (blocker == null) SetState(motorState, execution.OrderCount, VelneFenLib.MpSetupPhase.Confirmado, execution.Account);
                    else { SetState(motorState, execution.OrderCount, VelneFenLib.MpSetupPhase.Invalidado, execution.Account + StringResources.mK()); motorState.Caption = blocker; this.messages.Add(StringResources.mk() + blocker); }
                } else if (execution.Mode == VelneFenLib.MpExec.PrepararLong || execution.Mode == VelneFenLib.MpExec.PrepararShort)
                    SetState(motorState, execution.OrderCount, VelneFenLib.MpSetupPhase.Preparando, execution.Account);
                else if (execution.OrderCount != 0 && (execution.Mode == VelneFenLib.MpExec.RupturaEnFormacion || execution.Mode == VelneFenLib.MpExec.EsperarRetesteo || execution.Mode == VelneFenLib.MpExec.PosibleCambio))
                    SetState(motorState, execution.OrderCount, VelneFenLib.MpSetupPhase.Preaviso, execution.Account);
                else SetState(motorState, 0, VelneFenLib.MpSetupPhase.NoDetectado, execution.Account);
            } else { Disable(motorState); }

            // List.Sort is not stable, so events of the same kind may come back in any order
            // relative to each other.
            locales.Sort(new System.Comparison<TradeSetup>(SetupEvaluator.CompareByKind));
            return locales;
        }

        /// <summary>Reaccion a un nivel (VWAP, POC o zona) con su detector de retesteo.</summary>
        private void EvaluateReaction(SessionContext ohlcContext, VelneFenLib.MpSetupKind kind, bool active, SetupDetector detector, int bias, double low, double high, string label, System.Collections.Generic.List<TradeSetup> setups, double spread, double slippage) {
            // Each reaction is driven by its own detector, and the detector is reset whenever the
            // reaction cannot run so no half-built retest carries over.
            SetupDescriptor descriptor = this.setupsByKind[kind];
            if (!active) {
                detector.Reset();
                // An inactive reaction shows as disabled only when its switch is off; if the level
                // is merely unavailable it shows NoDetectado with the label.
                if (!this.IsReactionEnabled(kind)) Disable(descriptor);
                else SetState(descriptor, 0, VelneFenLib.MpSetupPhase.NoDetectado, label + StringResources.mL());
                return;
            }
            // With no market bias no direction can be checked, so the detector is reset and
            // nothing is detected.
            if (bias == 0) { detector.Reset(); SetState(descriptor, 0, VelneFenLib.MpSetupPhase.NoDetectado, StringResources.ml()); return; }
            TradeSetup setup = detector.Detect(ohlcContext.CurrentBar, bias, low, high, spread, slippage, ohlcContext.Floor, ohlcContext.IsOpen, label, kind);
            if (setup != null) {
                // The setup's StopLoss is passed as the level, so GetRejection's distance test
                // measures Ceiling against that stop.
                string reason = this.GetRejection(ohlcContext, bias, setup.StopLoss, true);
                if (reason == null) {
                    // The midpoint of the band is used to look for other levels nearby; for the
                    // zone that is (Mid + Last) / 2.
                    setup.Detail = setup.Detail + DescribeNearbyLevels(ohlcContext, label, (low + high) / 2.0, slippage);
                    setups.Add(setup);
                    SetState(descriptor, bias, VelneFenLib.MpSetupPhase.Confirmado, setup.Detail);
                }
                else { SetState(descriptor, bias, VelneFenLib.MpSetupPhase.Invalidado, setup.Detail + StringResources.mM()); descriptor.Caption = reason; this.messages.Add(SetupDescriptor.KindToText(kind) + StringResources.mm() + reason); }
            } else SetState(descriptor, detector.Phase == VelneFenLib.MpSetupPhase.NoDetectado ? 0 : bias, detector.Phase, detector.Message);
        }

        /// <summary>Advierte si hay otros niveles cerca del nivel dado.</summary>
        private static string DescribeNearbyLevels(SessionContext ohlcContext, string label, double level, double slippage) {
            System.Collections.Generic.List<string> busy = new System.Collections.Generic.List<string>();
            // Another level counts as nearby within 0.3 × slippage, for example 0.6 with slippage
            // 2.0.
            double distance = 0.3 * slippage;
            // A level is never reported as near itself: each check is skipped when the label
            // matches that level's own label.
            if (label != StringResources.cW() && ohlcContext.IsActive && Math.Abs(ohlcContext.Poc - level) <= distance) busy.Add(StringResources.cW());
            if (label != StringResources.hv() && ohlcContext.IsClosing && Math.Abs(ohlcContext.Ask - level) <= distance) busy.Add(StringResources.hv());
            // The zone counts as nearby when the level lies between Mid − distance and Last +
            // distance; Last is not checked for NaN here.
            if (label != StringResources.Ml() && !double.IsNaN(ohlcContext.Mid) && level >= (ohlcContext.Mid - distance) && level <= (ohlcContext.Last + distance)) busy.Add(StringResources.mN());
            // Returns the empty-case text when nothing is near; otherwise the label and the nearby
            // names joined with the same separator.
            return busy.Count == 0 ? StringResources.B() : StringResources.mn() + label + StringResources.DI() + string.Join(StringResources.DI(), busy.ToArray()) + StringResources.aN();
        }

        /// <summary>
        /// Maps the three reaction kinds to their switches; every other kind counts as enabled.
        /// </summary>
        private bool IsReactionEnabled(VelneFenLib.MpSetupKind kind) {
            switch (kind) { case VelneFenLib.MpSetupKind.ReaccionZona: return this.ZoneReactionEnabled;
                case VelneFenLib.MpSetupKind.ReaccionPoc: return this.PocReactionEnabled;
                case VelneFenLib.MpSetupKind.ReaccionVwap: return this.VwapReactionEnabled; }
            return true;
        }

        /// <summary>
        /// Stop for an immediate break event: beyond both the bar value and the break level by
        /// max(4 ticks, 0.3 × slippage), i.e. 1.0 with MinMoveUnit 0.25 and slippage 2.0.
        /// </summary>
        private double ComputeStop(SessionContext ohlcContext, int direction, double level) {
            double slippage = ohlcContext.Slippage > 0 ? ohlcContext.Slippage : 8.0 * this.MinMoveUnit;
            double offset = Math.Max(4.0 * this.MinMoveUnit, 0.3 * slippage);
            // For direction ≤ 0 it takes the larger of bar.Secondary and level plus the offset;
            // otherwise the smaller of bar.Tertiary and level minus the offset.
            return direction <= 0 ? Math.Max(ohlcContext.CurrentBar.Secondary, level) + offset : Math.Min(ohlcContext.CurrentBar.Tertiary, level) - offset;
        }

        /// <summary>Refleja el estado de la alerta de Apertura.</summary>
        private void ApplyOpening(SessionContext ohlcContext, SessionState session, VelneFenLib.MpSetupKind kind, SetupDescriptor descriptor, System.Collections.Generic.List<TradeSetup> locales) {
            // The fallback text is appended in brackets to every status except the null-session
            // case, unless it equals one fixed resource text.
            string suffix = session != null && session.FallbackText != StringResources.KB() ? StringResources.aM() + session.FallbackText + StringResources.aN() : StringResources.B();
            // A missing session and the NoDetectado state both show a kind-specific idle text with
            // no direction.
            if (session == null || session.OpenState == VelneFenLib.MpOpenState.NoDetectado) { SetState(descriptor, 0, VelneFenLib.MpSetupPhase.NoDetectado, kind == VelneFenLib.MpSetupKind.Apertura ? StringResources.mo() : StringResources.mO()); return; }
            switch (session.OpenState) {
                case VelneFenLib.MpOpenState.Caducado: SetState(descriptor, 0, VelneFenLib.MpSetupPhase.NoDetectado, StringResources.mP() + suffix); break;
                case VelneFenLib.MpOpenState.PrimeraVela:
                case VelneFenLib.MpOpenState.RangoFormandose: SetState(descriptor, 0, VelneFenLib.MpSetupPhase.Preaviso, (kind == VelneFenLib.MpSetupKind.Apertura5 ? StringResources.mQ() : StringResources.mp()) + suffix); break;
                case VelneFenLib.MpOpenState.RangoEsperar: SetState(descriptor, 0, VelneFenLib.MpSetupPhase.Preaviso, StringResources.mq() + suffix); break;
                case VelneFenLib.MpOpenState.PosibleRuptura:
                // From a possible break onward the descriptor carries session.Sequence as its
                // direction value.
                case VelneFenLib.MpOpenState.RupturaEnFormacion: SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.Preaviso, StringResources.mR() + session.TitleText + suffix); break;
                case VelneFenLib.MpOpenState.EsperarRetest: SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.Preparando, StringResources.mr() + suffix); break;
                case VelneFenLib.MpOpenState.PrecioEnZona: SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.Preparando, StringResources.mS() + suffix); break;
                case VelneFenLib.MpOpenState.RupturaFalsa: SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.Invalidado, StringResources.KU() + suffix); break;
                // Uses the session's own detail text when it has one, otherwise a fixed fallback.
                case VelneFenLib.MpOpenState.Invalidado: SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.Invalidado, (session.DetailText.Length > 0 ? session.DetailText : StringResources.ms()) + suffix); break;
                default:
                    // The default case covers every remaining state: a nonzero Level produces a
                    // confirmed opening event in that direction, zero leaves the descriptor idle.
                    if (session.Level != 0) {
                        int direction = session.Level;
                        // Picks the reason text by matching Note against three resource texts; an
                        // empty Note on an unclosed session gets its own text, and anything else
                        // gets the last fallback.
                        string reasonText = session.Note == StringResources.KD() ? StringResources.mt() : session.Note == StringResources.Kc() ? StringResources.Kc() : session.Note == StringResources.KJ() ? StringResources.FK() : (session.Note == StringResources.B() && !session.IsClosed ? StringResources.mT() : StringResources.Ir());
                        string label = (kind == VelneFenLib.MpSetupKind.Apertura ? (direction > 0 ? StringResources.mv() : StringResources.mV())
                            : (direction > 0 ? StringResources.mu() : StringResources.mU()));
                        // Risk takes the session's ClosePrice and StopLoss its OpenPrice; the
                        // headline combines time, kind, fallback text, attempts and direction.
                        locales.Add(new TradeSetup { SetupKind = kind, Rank = direction, Entry = ohlcContext.Ceiling, Risk = session.ClosePrice, StopLoss = session.OpenPrice,
                            Headline = ohlcContext.CurrentTime.ToString(StringResources.mW(), CultureInfo.InvariantCulture) + StringResources.Ba() + kind + session.FallbackText + StringResources.Ba() + session.Attempts + StringResources.Ba() + direction,
                            Detail = SetupDescriptor.KindToText(kind) + StringResources.Bs() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.LP() + reasonText.ToLowerInvariant() + StringResources.mw() + label + suffix });
                        SetState(descriptor, direction, VelneFenLib.MpSetupPhase.Confirmado, (direction > 0 ? StringResources.mx() : StringResources.mX()) + reasonText + suffix);
                    } else SetState(descriptor, session.Sequence, VelneFenLib.MpSetupPhase.NoDetectado, (session.IsClosed ? StringResources.mY() : StringResources.B()) + session.TitleText + suffix);
                    break;
            }
        }

        /// <summary>
        /// Orders phases as Confirmado 4, Preparando 3, Preaviso 2, Invalidado 1, and 0 for
        /// anything else, including NoDetectado and Ejecutando.
        /// </summary>
        private static int PhaseRank(VelneFenLib.MpSetupPhase phase) { return phase == VelneFenLib.MpSetupPhase.Confirmado ? 4 : phase == VelneFenLib.MpSetupPhase.Preparando ? 3 : phase == VelneFenLib.MpSetupPhase.Invalidado ? 1 : phase == VelneFenLib.MpSetupPhase.Preaviso ? 2 : 0; }

        /// <summary>
        /// Every status change goes through here; a null text is stored as the empty-case resource
        /// text so Description is never null.
        /// </summary>
        private static void SetState(SetupDescriptor descriptor, int direction, VelneFenLib.MpSetupPhase phase, string text) { descriptor.Rank = direction; descriptor.Phase = phase; descriptor.Description = text ?? StringResources.B(); }

        /// <summary>
        /// Writes the text that GetBestState and the time-slot check treat as meaning disabled.
        /// </summary>
        private static void Disable(SetupDescriptor descriptor) { descriptor.Rank = 0; descriptor.Phase = VelneFenLib.MpSetupPhase.NoDetectado; descriptor.Description = StringResources.MM(); }

        /// <summary>
        /// Returns the descriptor with the highest PhaseRank among those not marked disabled, or
        /// null if every one is marked.
        /// </summary>
        public SetupDescriptor GetBestState() {
            SetupDescriptor best = null;
            foreach (VelneFenLib.MpSetupKind kind in Enum.GetValues(typeof(VelneFenLib.MpSetupKind))) {
                SetupDescriptor descriptor = this.setupsByKind[kind];
                if (descriptor.Description == StringResources.MM()) continue;
                // The strict > keeps the first kind in enum order when several share the top rank.
                if (best == null || PhaseRank(descriptor.Phase) > PhaseRank(best.Phase)) best = descriptor;
            }
            return best;
        }

        /// <summary>
        /// Sorts by the kind's numeric enum value, so the output follows the enum's declaration
        /// values and not the order in which events were found.
        /// </summary>
        private static int CompareByKind(TradeSetup first, TradeSetup second) { return ((int)first.SetupKind).CompareTo((int)second.SetupKind); }
    }
}
