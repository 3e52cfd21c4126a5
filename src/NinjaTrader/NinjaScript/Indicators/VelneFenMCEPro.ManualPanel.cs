/*
 * Declares the style settings for the operational lines and the summary pills, and sets the
 * factory values for the B7 block. It builds the B7 detectors, loads per-instrument and
 * per-timeframe preferences, runs each bar through the trackers, and holds the gate for commands
 * that would send to non-simulated accounts. B7Init must run before OnB7Bar, which does nothing
 * while fvgBook is null. OnB7Bar keeps r2Mirror, a list of watched setups that persists across
 * bars, and later bars use its counts. B7Command holds a sensitive command on a non-simulated
 * account until a matching confirmation arrives. RunConfirmed is the only code that opens
 * b7RealGate, and B7PreSubmit checks that gate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using VelneFenLib;
using VelneFenLib.MCEPro;
using Licensing;
using App.Protection;
using Trading;
using SetupDetector = global::App.Protection.SetupDetector;
using SignalEngine = global::App.Protection.SignalEngine;
using Trading2;
using Trading3;
using Overlays;
using Resources;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region B7 · parámetros

        /// <summary>
        /// A Brush cannot be written to XML, so the brush property is excluded and this hidden
        /// string carries it through Serialize.BrushToString and StringToBrush. Every color
        /// property below uses the same pattern.
        /// </summary>
        [Browsable(false)] public string PromediarLineaColorSerializable { get { return Serialize.BrushToString(PromediarLineaColor); } set { PromediarLineaColor = Serialize.StringToBrush(value); } }

        /// <summary>
        /// The Range attribute limits the thickness to 0.5 through 8 in the property grid. The
        /// other thickness settings below use the same limits.
        /// </summary>
        [Display(Name = "PROMEDIAR: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 32), Range(0.5, 8)]
        public double PromediarLineaGrosor { get; set; }

        [Display(Name = "PROMEDIAR: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 33)]
        public DashStyleHelper PromediarLineaEstilo { get; set; }

        [Display(Name = "PROMEDIAR: visible", GroupName = "39. Estilo · Líneas operativas", Order = 34)]
        public bool PromediarLineaVisible { get; set; }

        /// <summary>
        /// Text size is a percentage limited to 50 through 250. The other text-size settings use
        /// the same limits.
        /// </summary>
        [Display(Name = "PROMEDIAR: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 35), Range(50, 250)]
        public int PromediarLineaTextoPct { get; set; }

        /// <summary>
        /// The preview line is the draggable level shown before the add is confirmed. Its style is
        /// set apart from the PROMEDIAR order line so the two can look different.
        /// </summary>
        [Display(Name = "PROMEDIAR (PREVIEW): color", Description = "La línea PROMEDIAR arrastrable antes de CONFIRMAR AÑADIR.", GroupName = "39. Estilo · Líneas operativas", Order = 36)]
        [XmlIgnore] public Brush PromediarPreviewColor { get; set; }
        [Browsable(false)] public string PromediarPreviewColorSerializable { get { return Serialize.BrushToString(PromediarPreviewColor); } set { PromediarPreviewColor = Serialize.StringToBrush(value); } }

        [Display(Name = "PROMEDIAR (PREVIEW): grosor", GroupName = "39. Estilo · Líneas operativas", Order = 37), Range(0.5, 8)]
        public double PromediarPreviewGrosor { get; set; }

        [Display(Name = "PROMEDIAR (PREVIEW): tipo de línea", Description = "De fábrica punteada (para no confundirla con una orden real).", GroupName = "39. Estilo · Líneas operativas", Order = 38)]
        public DashStyleHelper PromediarPreviewEstilo { get; set; }

        [Display(Name = "PROMEDIAR (PREVIEW): visible", GroupName = "39. Estilo · Líneas operativas", Order = 39)]
        public bool PromediarPreviewVisible { get; set; }

        [Display(Name = "PRECIO MEDIO: color", GroupName = "39. Estilo · Líneas operativas", Order = 41)]
        [XmlIgnore] public Brush PrecioMedioLineaColor { get; set; }
        [Browsable(false)] public string PrecioMedioLineaColorSerializable { get { return Serialize.BrushToString(PrecioMedioLineaColor); } set { PrecioMedioLineaColor = Serialize.StringToBrush(value); } }

        [Display(Name = "PRECIO MEDIO: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 42), Range(0.5, 8)]
        public double PrecioMedioLineaGrosor { get; set; }

        [Display(Name = "PRECIO MEDIO: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 43)]
        public DashStyleHelper PrecioMedioLineaEstilo { get; set; }

        [Display(Name = "PRECIO MEDIO: visible", GroupName = "39. Estilo · Líneas operativas", Order = 44)]
        public bool PrecioMedioLineaVisible { get; set; }

        [Display(Name = "PRECIO MEDIO: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 45), Range(50, 250)]
        public int PrecioMedioLineaTextoPct { get; set; }

        /// <summary>
        /// Style for the Break Even activation level, which the description says is drawn only when
        /// BE is enabled and a position is open.
        /// </summary>
        [Display(Name = "BE (break even): color", Description = "Nivel al que se activa el Break Even (con BE activado y posición abierta).", GroupName = "39. Estilo · Líneas operativas", Order = 51)]
        [XmlIgnore] public Brush BeLineaColor { get; set; }
        [Browsable(false)] public string BeLineaColorSerializable { get { return Serialize.BrushToString(BeLineaColor); } set { BeLineaColor = Serialize.StringToBrush(value); } }

        [Display(Name = "BE: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 52), Range(0.5, 8)]
        public double BeLineaGrosor { get; set; }

        [Display(Name = "BE: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 53)]
        public DashStyleHelper BeLineaEstilo { get; set; }

        [Display(Name = "BE: visible", GroupName = "39. Estilo · Líneas operativas", Order = 54)]
        public bool BeLineaVisible { get; set; }

        [Display(Name = "BE: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 55), Range(50, 250)]
        public int BeLineaTextoPct { get; set; }

        [Display(Name = "Resumen y píldoras: fondo", GroupName = "40. Estilo · Resumen y píldoras", Order = 1)]
        [XmlIgnore] public Brush ResumenFondoColor { get; set; }
        [Browsable(false)] public string ResumenFondoColorSerializable { get { return Serialize.BrushToString(ResumenFondoColor); } set { ResumenFondoColor = Serialize.StringToBrush(value); } }

        [Display(Name = "Resumen y píldoras: texto", GroupName = "40. Estilo · Resumen y píldoras", Order = 2)]
        [XmlIgnore] public Brush ResumenTextoColor { get; set; }
        [Browsable(false)] public string ResumenTextoColorSerializable { get { return Serialize.BrushToString(ResumenTextoColor); } set { ResumenTextoColor = Serialize.StringToBrush(value); } }

        [Display(Name = "Resumen: tamaño de texto (%)", GroupName = "40. Estilo · Resumen y píldoras", Order = 3), Range(50, 250)]
        public int ResumenTextoPct { get; set; }

        /// <summary>
        /// When set to automatic, the summary goes in the first free spot that covers none of the
        /// listed chart elements.
        /// </summary>
        [Display(Name = "Resumen: posición", Description = "Automatica = el primer hueco que NO tapa el perfil lateral, las últimas velas / el precio actual, el panel flotante ni el panel manual.", GroupName = "40. Estilo · Resumen y píldoras", Order = 4)]
        public MpResumenPosicion ResumenPosicion { get; set; }

        [Display(Name = "Píldoras: tamaño de texto (%)", GroupName = "40. Estilo · Resumen y píldoras", Order = 5), Range(50, 250)]
        public int PildorasTextoPct { get; set; }

        /// <summary>
        /// Selects which side of the chart the ENTRY, STOP, TARGET and PROMEDIAR pills are drawn
        /// on.
        /// </summary>
        [Display(Name = "Píldoras: a la derecha (junto al eje)", Description = "SÍ = las píldoras ENTRADA / STOP / TARGET / PROMEDIAR se dibujan a la derecha, junto al eje de precios (como las órdenes de NinjaTrader) · NO = a la izquierda (como hasta ahora).", GroupName = "40. Estilo · Resumen y píldoras", Order = 6)]
        public bool PildorasDerecha { get; set; }

        /// <summary>
        /// Sets the factory values for the B7 block. None of the style properties declared above is
        /// assigned here.
        /// </summary>
        private void B7Defaults()
        {
            // El panel manual arranca EMBEBIDO por defecto (no flotante).
            PanelModo = MpPanelModo.Acoplado;
            PanelAcopladoAncho = 300;

            // B7Lists splits both forced-account texts again each time the text changes, so their
            // starting values only seed that cache.
            CuentasForzarReal = StringResources.B(); CuentasForzarEval = StringResources.B();
            // B7Init clamps this to 3 through 15 seconds before it reaches the confirmation
            // window.
            DobleConfirmacionSeg = 5;

            FvgVisible = true;
            Fvg1M = true; Fvg5M = true; Fvg15M = true;   // arranca todo on
            FvgSoloRelevantes = false; FvgRelevantesAtr = 6;
            // With these defaults B7Init sets MinGapMultiplier to max(1, 4) = 4 and
            // MitigationThreshold to 50/100 = 0.5.
            FvgSoloDesplazamiento = true; FvgMinTicks = 4; FvgMitigadoPct = 50;
            FvgAlcistaColor = ColorUtil.MakeBrush(0.2f, 0.78f, 0.62f);
            FvgBajistaColor = ColorUtil.MakeBrush(0.95f, 0.42f, 0.38f);
            FvgOpacidad = 20; FvgConsumidoOpacidad = 6;
            FvgBordeGrosor = 1; FvgBordeEstilo = DashStyleHelper.Dash;
            FvgEnfasis15 = 1.2; FvgLineaMedia = true;
            FvgLineaMediaEstilo = DashStyleHelper.Solid;
            FvgEtiquetas = true; FvgTextoPct = 100;
            FvgEventos = true; FvgMaxPorTf = 5; FvgVerConsumidos = true;
            ZonasVisibles = true;
            ZonasNotaMinima = MpZonaNota.B;
            ZonaLongColor = ColorUtil.MakeBrush(0.25f, 0.55f, 1f);
            ZonaShortColor = ColorUtil.MakeBrush(0.85f, 0.35f, 0.95f);
            ZonaAOpacidad = 16; ZonaBOpacidad = 8; ZonaCOpacidad = 4;
            ZonaAGrosor = 2.6; ZonaBGrosor = 1.2; ZonaCGrosor = 0.8;
            ZonaEstilo = DashStyleHelper.DashDot;
            ZonasEtiquetas = true; ZonaTextoPct = 100; ZonasMax = 6;
            ZonaAPlusVisible = true;
            CarteraVisible = true;
            IzeFvgVisible = true; CuadrosTextoPct = 100; CuadrosOpacidad = 92;
            ReabrirCuadros = false;
            // B7Init clamps this to 1 through 3 retests, so the default of 2 is used as is.
            IzeMaxSesiones = 2;
        }

        private void B7Init()
        {
            // Falls back to 0.25 whenever TickSize is not positive. Every detector below takes its
            // base unit from tk.
            double tk = TickSize > 0 ? TickSize : 0.25;
            // Worked clamps: FvgMinTicks 0 becomes 1; FvgMitigadoPct 5 becomes 0.05, raised to
            // 0.10; 95 becomes 0.95, lowered to 0.90.
            fvgBook = new FvgDetector
            {
                BaseGapUnit = tk,
                RequireDisplacement = FvgSoloDesplazamiento,
                MinGapMultiplier = Math.Max(1, FvgMinTicks),
                MitigationThreshold = Math.Max(0.10, Math.Min(0.90, FvgMitigadoPct / 100.0))
            };
            cartera = new CartScheduler();
            izeInfo = new ZoneReporter { Tick = tk };
            // Examples: IzeMaxSesiones 0 gives 1, 2 gives 2, 5 gives 3.
            izeInfo.Engine.MaxRetests = Math.Max(1, Math.Min(3, IzeMaxSesiones));
            // Only the first leg is evaluated. The second and third legs are switched off.
            b7Os = new SignalEngine { MinGap = tk, EnableFirstLeg = true, EnableSecondLeg = false, EnableThirdLeg = false };
            b7R2 = new TrailingTracker { Spacing = tk };
            // Clears the watch mirror so no entries carry over from a previous initialization into
            // the rebuilt b7R2 tracker.
            r2Mirror.Clear();
            // The window length is set before Reset, and Reset drops any pending real-send
            // challenge.
            realConfirm.WindowSeconds = Math.Max(3, Math.Min(15, DobleConfirmacionSeg));
            realConfirm.Reset();
            // Preferencias persistidas por instrumento Y timeframe
            // (cuadros y secciones plegadas se reabren donde quedaron).
            Instrument pIn = MainInstr();
            // The file name is built from the instrument's full name and the BarsPeriod text, with
            // resource fallbacks when either is null. Each instrument and timeframe pair therefore
            // gets its own preferences file under the user data folder.
            prefsFile = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir,
                StringResources.afg(), StringResources.sz(), StringResources.beZ(),
                PanelSettings.BuildOutputName(pIn != null ? pIn.FullName : StringResources.CF(),
                    BarsPeriod != null ? BarsPeriod.ToString() : StringResources.B()));
            // Parse receives null when the file does not exist. Any exception while reading or
            // parsing falls back to a new PanelSettings, so prefs is never left unset.
            try { prefs = PanelSettings.Parse(System.IO.File.Exists(prefsFile) ? System.IO.File.ReadAllText(prefsFile) : null); }
            catch { prefs = new PanelSettings(); }
            // When boxes should reopen, the default entries are pruned and the result is saved at
            // once, so the next load already sees the pruned state.
            if (ReabrirCuadros) { prefs.Boxes.PruneDefaults(); SavePrefs(); }
        }

        private void SavePrefs()
        {
            try
            {
                // An empty path means there is no preferences file, so nothing is written.
                if (prefsFile.Length == 0) return;
                // Creates the folder chain first, because WriteAllText fails when the directory
                // does not exist.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(prefsFile));
                System.IO.File.WriteAllText(prefsFile, prefs.ToText());
            }
            catch { /* persistencia no crítica */ }
        }

        /// <summary>
        /// Reads whether the context box is open from the persisted box state.
        /// </summary>
        private bool B7ContextOpen() { return prefs.Boxes.IsOpen(StringResources.BBC()); }
        #endregion

        #region B7 · alimentación y comandos de vigilancia

        /// <summary>
        /// Runs once per bar event and feeds the same bar through each B7 component in a fixed
        /// order. Patterns and the R2 tracker fill the setup dd; the cartera is updated, then
        /// collects fills; then the FVG book and izeInfo take the bar.
        /// </summary>
        private void OnB7Bar(SignalState ev, ExecutionInfo x, SlopeWindow tz)
        {
            if (fvgBook == null || ev == null) return;
            try
            {
                // b7Lock keeps this whole bar update in one piece with respect to other code that
                // holds the same lock.
                lock (b7Lock)
                {
                    DateTime et = ev.EntryDate;
                    // When the window has no start stamp, the snapshot end falls back to the entry
                    // time.
                    DateTime oe = tz.StartStamp == DateTime.MinValue ? et : tz.StartStamp;
                    // Field mapping: Primary becomes Open, Secondary High, Tertiary Low,
                    // Quaternary Close, Quinary Pivot. ReviewTime is one minute before the end
                    // time.
                    DaySnapshot ib = new DaySnapshot { StartTime = et, EndTime = oe, ReviewTime = oe.AddMinutes(-1), OpenPrice = tz.Primary, HighPrice = tz.Secondary, LowPrice = tz.Tertiary, ClosePrice = tz.Quaternary, PivotPrice = tz.Quinary };
                    // The setup is enabled only when patterns are shown and a pattern detector
                    // exists, so the slot reads below never touch a null patterns.
                    App.Protection.TradeSetup dd = new App.Protection.TradeSetup { StartTime = et, IsEnabled = MostrarPatrones && patterns != null, PeakValue = tz.Secondary, TroughValue = tz.Tertiary, AveragePrice = tz.Quaternary };
                    if (patterns != null) dd.LookbackWindow = patterns.MiddayCutoff;
                    if (dd.IsEnabled)
                    {
                        // Slots 1, 4, 12 and 15 are the same indexes CarteraBlock checks in
                        // FailedSlots.
                        dd.EntryLevel = patterns.Slots[1];
                        dd.StopLevel = patterns.Slots[4];
                        dd.TargetLevel = patterns.Slots[12];
                        dd.InvalidationLevel = patterns.Slots[15];
                        dd.Marks.AddRange(patterns.Alerts);
                    }
                    // ATR is NaN when tf1 is missing, and it is passed as Spread to the tracker.
                    double atrNow = tf1 != null ? tf1.Atr.Value : double.NaN;
                    List<Trading3.TradeSetup> fired = b7R2.Evaluate(new SessionContext { CurrentBar = tz, Spread = atrNow, CurrentTime = et, Ceiling = tz.Quaternary });
                    dd.Labels.AddRange(fired);
                    // Removes mirror entries for setups that fired, or that were resolved in the
                    // tracker log, before this bar adds new watches.
                    MirrorR2(fired, b7R2.Log);           // MIRROR de vigilancia
                    if (dd.IsEnabled)
                        foreach (Trading3.TradeSetup s in patterns.Alerts)
                            if ((s.SetupKind == MpSetupKind.P1 || s.SetupKind == MpSetupKind.P12) && (string.IsNullOrEmpty(s.Timeframe) || s.Timeframe == StringResources.lC()))
                            {
                                // Only P1 and P12 alerts are tracked, and only those whose
                                // timeframe is empty or equals the resource value. Each one is
                                // tracked from this bar's time and mirrored.
                                b7R2.Track(s, et);
                                MirrorWatch(s);             // espejo: inserta en la cartera
                            }
                    // r2Mirror keeps entries from earlier bars, so these counts cover every
                    // current watch. Entries whose stored kind code is 2 add to PriorityLevel, and
                    // all others add to SequenceNumber.
                    foreach (double[] e in r2Mirror) { if ((int)e[0] == 2) dd.PriorityLevel++; else dd.SequenceNumber++; }
                    dd.Signals.AddRange(b7Os.Process(et, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary));
                    // The opening high and low come from b7Os after it has processed this bar.
                    dd.HighWatermark = b7Os.OpeningHigh; dd.LowWatermark = b7Os.OpeningLow;
                    // The blocking reason is attached before UpdateCarts, so the cartera sees why
                    // it is blocked on this same bar.
                    dd.Notes = CarteraBlock();
                    cartera.UpdateCarts(dd);
                    // Feature mapping: PriceHigh is the close, PriceLow is the VWAP, Atr is the
                    // POC, and Vwap and Spread are the value-area low and high. A field stays
                    // unset when its source is missing or invalid.
                    FeatureVector lv = new FeatureVector { PriceHigh = tz.Quaternary };
                    if (vwapNq != null && vwapNq.IsValid) lv.PriceLow = vwapNq.Vwap;
                    if (poc != null && poc.hasPoc) { lv.Atr = poc.PocPrice; if (!double.IsNaN(poc.ValueAreaLow)) { lv.Vwap = poc.ValueAreaLow; lv.Spread = poc.ValueAreaHigh; } }
                    cartera.CollectFills(lv);
                    fvgBook.ProcessBar(ib, lv);
                    izeInfo.Update(et, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary, tz.Quinary);
                    // The catch below prints only the first exception. After b7ErrLogged is set,
                    // later errors are silent.
                    T_B7Bars++;
                }
            }
            catch (Exception err) { if (!b7ErrLogged) { b7ErrLogged = true; Print(StringResources.bgM() + err.Message); } }
        }

        // Espejo WATCHING: key triple kind+dir+precio con tolerancia 2t.
        private void MirrorWatch(Trading3.TradeSetup s)
        {
            // Setups with no risk value are never mirrored.
            if (double.IsNaN(s.Risk)) return;
            // The key price is the stop, or the entry when the stop is NaN.
            double price = !double.IsNaN(s.StopLoss) ? s.StopLoss : s.Entry;
            double tk = TickSize > 0 ? TickSize : 0.25;
            // A setup counts as a duplicate when kind and rank match and the price is within 2
            // ticks. With a tick of 0.25, an entry at 100.00 absorbs 100.25 (difference 0.25 <
            // 0.5) but not 100.50 (0.5 is not < 0.5).
            foreach (double[] e in r2Mirror)
                if ((int)e[0] == (int)s.SetupKind && (int)e[1] == s.Rank && Math.Abs(e[2] - price) < 2 * tk) return;
            // Stored layout: [0] kind code, [1] rank, [2] key price. DropMirror and the counting
            // in OnB7Bar rely on this layout.
            r2Mirror.Add(new double[] { (int)s.SetupKind, s.Rank, price });
        }

        // La dirección sale del texto del evento; se comprueban AMBOS patrones (P1 y P12).
        private void MirrorR2(List<Trading3.TradeSetup> fired, List<string> events)
        {
            // Each fired setup removes at most one entry with its kind and rank.
            foreach (Trading3.TradeSetup s in fired) DropMirror((int)s.SetupKind, s.Rank);
            foreach (string e in events)
                foreach (MpSetupKind k in new[] { MpSetupKind.P1, MpSetupKind.P12 })
                    if (e.StartsWith(SetupDescriptor.KindToText(k) + StringResources.Bs(), StringComparison.Ordinal)) DropMirror((int)k, e.Contains(StringResources.bgm()) ? +1 : -1);
        }
        /// <summary>
        /// Removes only the first entry that matches kind and direction, whatever its price.
        /// Returning right after RemoveAt avoids any index shifting.
        /// </summary>
        private void DropMirror(int kind, int dir)
        {
            for (int j = 0; j < r2Mirror.Count; j++)
                if ((int)r2Mirror[j][0] == kind && (int)r2Mirror[j][1] == dir) { r2Mirror.RemoveAt(j); return; }
        }

        /// <summary>Estado de cartera: devuelve el motivo de bloqueo, o vacío si no lo hay.</summary>
        private string CarteraBlock()
        {
            // Checks run in order, and the first reason found is returned: licence, Activar,
            // failed pattern slots, then the risk guard.
            if (!lastLicensed) return StringResources.bgN();
            if (!Activar) return StringResources.bgn();
            if (patterns != null)
                foreach (int ev in new[] { 1, 4, 12, 15 })
                    if (patterns.FailedSlots.Contains(ev)) return StringResources.bgO() + SetupDetector.SlotNames[ev] + StringResources.aN();
            var c = Controller;
            // This reason applies only when the limit is reached but the guard is not actively
            // blocking.
            if (c != null && c.RiskGuard.LimitReached && !c.RiskGuard.Blocking) return StringResources.bgo();
            return StringResources.B();
        }
        #endregion

        #region B7 · comandos externos y bypass de envío real

        private void B7Lists()
        {
            // Splits the text again only when it differs from the cached source. String !=
            // compares by value, so an unchanged text costs nothing.
            if (b7ForceRealSrc != CuentasForzarReal) { b7ForceRealSrc = CuentasForzarReal; b7ForceReal = AccountClassifier.SplitAccounts(CuentasForzarReal); }
            if (b7ForceEvalSrc != CuentasForzarEval) { b7ForceEvalSrc = CuentasForzarEval; b7ForceEval = AccountClassifier.SplitAccounts(CuentasForzarEval); }
        }

        private List<AccountRow> AccountDirectory()
        {
            List<AccountEntry> raw = new List<AccountEntry>();
            try
            {
                // Enumeration holds the Account.All lock so the collection stays stable while it
                // is read.
                lock (Account.All)
                    foreach (Account a in Account.All)
                    {
                        if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                        AccountEntry r = new AccountEntry { AccountId = a.Name, IsListed = false, AllowsRealClass = false };
                        try
                        {
                            // An account with a connection object may be in the real class. It is
                            // listed only while that connection is Connected.
                            if (a.Connection != null) { r.AllowsRealClass = true; r.IsListed = a.Connection.Status == ConnectionStatus.Connected; if (a.Connection.Options != null) r.AccountNote = a.Connection.Options.Name ?? StringResources.B(); }
                        }
                        catch { }
                        raw.Add(r);
                    }
            }
            catch { }
            // Refreshes the forced lists so the builder sees the current forced-real and
            // forced-eval settings.
            B7Lists();
            return AccountListBuilder.BuildAccountList(raw, PermitirCuentaReal, liveFeature, acctName, b7ForceReal, b7ForceEval);
        }

        private VelneFenLib.MCEPro.MpAcctClass AcctClassOf(string name)
        {
            // A null or empty name is classified as Otra without a lookup.
            if (string.IsNullOrEmpty(name)) return VelneFenLib.MCEPro.MpAcctClass.Otra;
            B7Lists();
            bool connected = true;
            Account a = FindAccount(name);
            // connected means the account was found and has a connection object.
            try { connected = a != null && a.Connection != null; } catch { }
            return AccountClassifier.Classify(name, connected, b7ForceReal, b7ForceEval);
        }

        /// <summary>Gate de envío por clase de cuenta antes de enviar una orden que aumenta la exposición.</summary>
        private string B7PreSubmit(Order2 o)
        {
            // Returns null, meaning no objection, for a null order or one that does not increase
            // exposure.
            if (o == null || !o.IncreasesExposure) return null;
            VelneFenLib.MCEPro.MpAcctClass cls = b7AcctClass;
            // Orders that increase exposure on a non-simulated account are blocked unless
            // b7RealGate is open, and only RunConfirmed opens it. Otherwise the result comes from
            // BuildExposureAlert using the last bid and ask.
            if (AccountClassifier.IsNotSimulated(cls) && !b7RealGate) return StringResources.acy() + AccountClassifier.ClassCode(cls) + StringResources.Bs() + SymbolRules.Normalize(acctName) + StringResources.bgP();
            return OrderAlerts.BuildExposureAlert(o, lastBid, lastAsk);
        }

        /// <summary>Vigilancia CONFIRMA/CANCELA + envío REAL (doble confirmación solo real).</summary>
        private bool B7Command(ref string cmd, string source)
        {
            // The box command is handled even when trading is off. The text after the first four
            // characters is passed to B7Box. Returning true means the command was consumed, and
            // false lets the caller go on with cmd, which may have been rewritten.
            if (cmd.StartsWith(StringResources.bgp(), StringComparison.Ordinal)) { B7Box(cmd.Substring(4)); return true; }  // cierre del cuadro
            if (!Operativa || core == null) return false;
            if (cmd.StartsWith(StringResources.bgQ(), StringComparison.Ordinal))
            {
                // The order kind is parsed from the text after six characters. The status message
                // adds a suffix only for a non-zero kind.
                orderKind = OrderAlerts.ParseOrderKind(cmd.Substring(6));
                lock (model.SyncRoot)
                {
                    Controller.StatusMessage = StringResources.bgq() + OrderAlerts.OrderKindLabel(orderKind) + (orderKind == 0 ? StringResources.B() : StringResources.bgR());
                    Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
                }
                Repaint(true);
                return true;
            }
            if (cmd == StringResources.bAi() || cmd == StringResources.bAJ())
            {
                // Buy and sell commands are rewritten through DescribeOrder with +1 or -1, then
                // returned unconsumed so the caller runs the rewritten command.
                cmd = OrderAlerts.DescribeOrder(orderKind, cmd == StringResources.bAi() ? +1 : -1);
                return false;
            }
            if (cmd == StringResources.bAs())                 // cancela la ventana de confirmación real
            {
                // Records whether a challenge was pending before Reset clears it, so the status
                // message can tell the two cases apart.
                bool hadPend = realConfirm.ExpectedCode.Length > 0;
                realConfirm.Reset();
                lock (model.SyncRoot)
                {
                    Controller.StatusMessage = hadPend ? StringResources.bgS() : StringResources.bgr();
                    Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
                    AuditReal(StringResources.bgs(), StringResources.bgT());
                }
                Repaint(true);
                return true;
            }
            if (cmd.StartsWith(StringResources.bAS(), StringComparison.Ordinal))    // envío REAL confirmado
            {
                // The text after twelve characters is checked against the pending challenge for
                // this account at the current UTC time. Verify returns null on success and outputs
                // the held command and source, or returns a rejection reason.
                string cmdActual = realConfirm.Verify(cmd.Substring(12), acctName,
                                             DateTime.UtcNow, out string realCmd, out string realSource);
                if (cmdActual != null)   // confirmación no válida
                {
                    lock (model.SyncRoot)
                    {
                        Controller.StatusMessage = StringResources.Bxi() + cmdActual;
                        Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
                        AuditReal(StringResources.bgt(), cmdActual);
                    }
                    Repaint(true);
                    return true;
                }
                lock (model.SyncRoot)
                {
                    AuditReal(StringResources.bgU(), realCmd);
                }
                // The source stored with the challenge wins, and the current source is used only
                // when that stored source is empty.
                RunConfirmed(realCmd, realSource.Length > 0 ? realSource : source);
                return true;
            }
            // A command counts as real when it is sensitive, or when it is the add command and an
            // add would actually send.
            bool real = ConfirmationChallenge.IsSensitiveAction(cmd) || (cmd == StringResources.bAq() && AddWouldSend());
            if (!real) return false;
            if (cmd == StringResources.bAk())
            {
                // This command is checked against the plan side before any challenge, so a blocked
                // plan never opens a confirmation window.
                string pb = PlanSideBlock();
                if (pb != null)
                {
                    lock (model.SyncRoot)
                    {
                        Controller.StatusMessage = StringResources.Bxi() + pb;
                        Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
                        AuditReal(StringResources.bbf(), StringResources.bgu() + pb);
                    }
                    Repaint(true);
                    return true;
                }
            }
            VelneFenLib.MCEPro.MpAcctClass cls = b7AcctClass;
            // Simulated accounts skip the confirmation and return false, so the normal command
            // path runs.
            if (!AccountClassifier.IsNotSimulated(cls)) return false;                            // SIM → cableado actual
            DateTime ud = DateTime.UtcNow;
            // While a challenge window is open, any further real command is refused rather than
            // starting a second challenge.
            if (realConfirm.IsWithinWindow(ud))
            {
                lock (model.SyncRoot)
                {
                    Controller.StatusMessage = StringResources.bgV();
                    Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
                }
                Repaint(true);
                return true;                                          // bloqueado a la espera
            }
            // Commands that would send nothing pass through without a challenge.
            if (!WouldSend(cmd, out string cmdlabel)) return false;
            // Stores the command, source, account, class and label. A later confirmation must
            // match these for Verify to release the command.
            realConfirm.Issue(cmd, source, acctName, cls, cmdlabel, ud);
            lock (model.SyncRoot)
            {
                // The status message shows the account class, the account and the window length,
                // with the seconds formatted in the invariant culture.
                Controller.StatusMessage = StringResources.ByS() + AccountClassifier.ClassCode(cls) + StringResources.Bs() + SymbolRules.Normalize(acctName) + StringResources.bgv() + realConfirm.WindowSeconds.ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.bgW();
                Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
                AuditReal(StringResources.bgw(), cmd + StringResources.a() + cmdlabel);
            }
            Print(StringResources.bgX() + AccountClassifier.ClassCode(cls) + StringResources.Bs() + SymbolRules.Normalize(acctName) + StringResources.bgx() + cmdlabel + StringResources.aN());
            Repaint(true);
            return true;
        }

        // Ejecución de un REAL confirmado.
        private void RunConfirmed(string cmd, string source)
        {
            // The plan side is checked again at confirmation time. A confirmed command is still
            // dropped if its plan became blocked during the window.
            if (cmd == StringResources.bAk())       // re-evaluación al confirmar (la confirmación NO salva una orden obsoleta)
            {
                string pb = PlanSideBlock();
                if (pb != null)
                {
                    lock (model.SyncRoot)
                    {
                        Controller.StatusMessage = StringResources.Bxi() + pb;
                        Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
                    }
                    Repaint(true);
                    return;
                }
            }
            // The lock order is opLock, then model.SyncRoot. Any other path that takes both locks must
            // follow the same order, or the two can deadlock.
            lock (opLock)
            {
                lock (model.SyncRoot)
                {
                    // Pending adapter events are dispatched before the command runs, and again
                    // after it, while both locks are held.
                    adapter.DispatchEvents();
                    Controller.DefaultSource = source;
                    // The gate and DefaultSource are set only around RunCommand. The finally block
                    // closes the gate and restores the source even when RunCommand throws.
                    b7RealGate = true;                        // ÚNICA apertura del gate
                    try { Controller.RunCommand(cmd); }
                    finally
                    {
                        b7RealGate = false;
                        Controller.DefaultSource = StringResources.baV();
                    }
                    adapter.DispatchEvents();
                }
            }
            Repaint(true);
        }

        /// <summary>
        /// Writes one journal entry per real-send event, adding an extra field for plan-side
        /// blocks. Exceptions are swallowed so auditing never interrupts command handling. Callers
        /// invoke it while holding model.SyncRoot.
        /// </summary>
        private void AuditReal(string evt, string detail)
        {
            try
            {
                Dictionary<string, string> rec = core.Journal.CreateEntry(evt, DateTime.UtcNow);
                rec[StringResources.aau()] = StringResources.Ng();
                rec[StringResources.BVc()] = detail ?? StringResources.B();
                rec[StringResources.aai()] = StringResources.baV();
                if (evt == StringResources.bbf()) rec[StringResources.aav()] = StringResources.bgY();
                core.Journal.Record(rec);
            }
            catch { }
        }

        private bool AddWouldSend()
        {
            lock (model.SyncRoot)
            {
                // True when auto-trade has a pending scale-in, or when an unlocked scale order has
                // a price set.
                return Controller.AutoTrade.HasPendingScaleIn || (model.ScaleOrder != null && !model.ScaleOrder.Locked && !double.IsNaN(model.ScaleInPrice));
            }
        }
        #endregion
    }
}
