/*
 * Sets up a chart indicator: its style and layer settings, its lifecycle, and switching between
 * trading accounts. Each panel or map colour is a WPF brush paired with a hidden string property,
 * so the colour can be saved in the XML workspace. OnStateChange runs the stages in the platform's
 * order. SetDefaults fills in defaults, Configure resolves the licence and adds the sibling data
 * series, DataLoaded loads the panel layout and builds the engine, Historical attaches the
 * overlays, Realtime starts the engine, and Terminated tears everything down. Account switches
 * come from the panel thread, take opLock, and rebuild the engine on the new account while keeping
 * alert and scaling settings.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using AccountBridge;
using Overlays;
using Trading2;
using App.Protection;
using LicenseManager = global::Licensing.LicenseManager;
using StringResources = global::Resources.StringResources;
using NT = VelneFenLib.MCEPro;
using SymbolFilter = Licensing2.SymbolFilter;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region Style settings (v3.0: editable panel look)
        /// <summary>
        /// The brush is marked XmlIgnore because WPF brushes do not serialize to XML directly. The
        /// paired string property below carries the colour in the saved workspace instead.
        /// </summary>
        [Display(Name = "Panel: ESPERAR (amarillo)", Order = 7, GroupName = "36. Estilo · Panel flotante")]
        [XmlIgnore]
        public System.Windows.Media.Brush PanelEsperarColor { get; set; }
        /// <summary>
        /// Browsable(false) hides this string twin from the property grid. The getter converts the
        /// brush with Serialize.BrushToString and the setter rebuilds it when loading. Every colour
        /// property that follows uses the same pair.
        /// </summary>
        [Browsable(false)]
        public string PanelEsperarColorSerializable
        {
            get { return Serialize.BrushToString(PanelEsperarColor); }
            set { PanelEsperarColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Panel: acento (azul)", Order = 8, GroupName = "36. Estilo · Panel flotante")]
        [XmlIgnore]
        public System.Windows.Media.Brush PanelAcentoColor { get; set; }
        [Browsable(false)]
        public string PanelAcentoColorSerializable
        {
            get { return Serialize.BrushToString(PanelAcentoColor); }
            set { PanelAcentoColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Panel: aviso (naranja)", Order = 9, GroupName = "36. Estilo · Panel flotante")]
        [XmlIgnore]
        public System.Windows.Media.Brush PanelNaranjaColor { get; set; }
        [Browsable(false)]
        public string PanelNaranjaColorSerializable
        {
            get { return Serialize.BrushToString(PanelNaranjaColor); }
            set { PanelNaranjaColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Mapa: fondo", Order = 1, GroupName = "37. Estilo · Mapa de futuros")]
        [XmlIgnore]
        public System.Windows.Media.Brush MapaFondoColor { get; set; }
        [Browsable(false)]
        public string MapaFondoColorSerializable
        {
            get { return Serialize.BrushToString(MapaFondoColor); }
            set { MapaFondoColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Mapa: texto", Order = 2, GroupName = "37. Estilo · Mapa de futuros")]
        [XmlIgnore]
        public System.Windows.Media.Brush MapaTextoColor { get; set; }
        [Browsable(false)]
        public string MapaTextoColorSerializable
        {
            get { return Serialize.BrushToString(MapaTextoColor); }
            set { MapaTextoColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Mapa: alcista / confirma", Order = 3, GroupName = "37. Estilo · Mapa de futuros")]
        [XmlIgnore]
        public System.Windows.Media.Brush MapaAlcistaColor { get; set; }
        [Browsable(false)]
        public string MapaAlcistaColorSerializable
        {
            get { return Serialize.BrushToString(MapaAlcistaColor); }
            set { MapaAlcistaColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Mapa: bajista / en contra", Order = 4, GroupName = "37. Estilo · Mapa de futuros")]
        [XmlIgnore]
        public System.Windows.Media.Brush MapaBajistaColor { get; set; }
        [Browsable(false)]
        public string MapaBajistaColorSerializable
        {
            get { return Serialize.BrushToString(MapaBajistaColor); }
            set { MapaBajistaColor = Serialize.StringToBrush(value); }
        }
        [Display(Name = "Mapa: neutro / mixto", Order = 5, GroupName = "37. Estilo · Mapa de futuros")]
        [XmlIgnore]
        public System.Windows.Media.Brush MapaNeutroColor { get; set; }
        [Browsable(false)]
        public string MapaNeutroColorSerializable
        {
            get { return Serialize.BrushToString(MapaNeutroColor); }
            set { MapaNeutroColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// The Range attribute makes the property grid reject values below 50 or above 250.
        /// </summary>
        [Display(Name = "Mapa: tamaño de texto (%)", Order = 6, GroupName = "37. Estilo · Mapa de futuros")]
        [Range(50, 250)]
        public int MapaTextoPct { get; set; }
        [Display(Name = "Mapa: posición", Order = 7, GroupName = "37. Estilo · Mapa de futuros")]
        public NT.MpMapaPosicion MapaPosicion { get; set; }
        #endregion

        #region Overlay layer toggles (v3.0, shared pattern)
        /// <summary>
        /// Hiding this layer does not hide the floating panel, which is controlled by its own
        /// setting.
        /// </summary>
        [Display(Name = "Capa ANÁLISIS visible", Description = "Perfil, zona caliente, POC, tren, estructura, zonas, etiquetas y mapa. El panel flotante tiene su propio ajuste (Mostrar panel).", Order = 1, GroupName = "38. Capas")]
        public bool CapaAnalisis { get; set; }
        [Display(Name = "ETIQUETAS visibles", Description = "Textos del análisis en el gráfico.", Order = 2, GroupName = "38. Capas")]
        public bool CapaEtiquetas { get; set; }
        [Display(Name = "Fijar panel flotante", Description = "true = el panel flotante no se mueve ni se pliega.", Order = 3, GroupName = "38. Capas")]
        public bool FijarPanel { get; set; }
        #endregion

        #region OnStateChange
        /// <summary>
        /// Ana_OnStateChange runs first on every state change, so the analysis part sees each
        /// transition before the operative setup below reacts to it.
        /// </summary>
        protected override void OnStateChange()
        {
            Ana_OnStateChange();
            if (State == State.SetDefaults)
            {
                Description = "Análisis MCE 3.0: perfil de volumen, estructura, alertas y mapa de correlación compacto. No compra ni vende.";
                Name = "MCEPro (ex MCanvaPRO) - Análisis";
                // Operativa gates three later steps: ConfigureOperativa in Configure, and
                // SetupOperativa and SetupPanel in DataLoaded.
                Operativa = true;
                CapaOperativa = true;
                PromedioRRMinimo = 1.5;
                OperativeStyleDefaults();
                FuenteMCEPRO = true;
                MceProCaducidadMin = 3;
                PermitirCuentaReal = false;
                PerdidaMaxDiariaUSD = 1000;
                RiesgoMaxOperacionUSD = 500;
                MaxContratos = 20;
                ConfirmarAntesDeEnviar = true;
                CosteNQ = 4.5;
                CosteMNQ = 1.2;
                // An empty CuentaInicial is passed to SymbolFilter.PickPreferred in DataLoaded,
                // together with the account saved in the panel layout.
                CuentaInicial = string.Empty;
                CantidadInicial = 1;
                StopTicks = 40;
                TargetTicks = 80;
                TargetActivo = true;
                OffsetTicks = 4;
                ContratoHermano = string.Empty;
                AutoSizeEntrada = false;
                PasarAMicrosAuto = false;
                BreakEven = false;
                BreakEvenTicks = 50;
                Trailing = false;
                TrailingActivarTicks = 100;
                TrailingPasoTicks = 50;
                ModoInicial = NT.MpTradeMode.Manual;
                PanelAnchoPx = 290;
                PanelManualOpacidad = 100;
                MostrarResumen = true;
                EscalaUI = 1.0;
                MarcaSobreEje = true;
                B7Defaults();
            }
            else if (State == State.Configure)
            {
                // The product version and cache directory are assigned before ResolveLicense runs.
                // Any exception in this block is swallowed, so ConfigureOperativa still runs.
                try
                {
                    LicenseManager.ProductVersion = StringResources.ProductVersionText();
                    SuiteRoot();
                    LicenseManager.CacheDirectory = SuiteStorage.SuiteDir;
                    ResolveLicense();
                    SuiteLicStatus();
                }
                catch { }
                // ConfigureOperativa calls AddDataSeries, which the platform only accepts during
                // the Configure state.
                if (Operativa) ConfigureOperativa();
            }
            else if (State == State.DataLoaded)
            {
                newYorkTimeZone = TimeZoneHelper.FindTimeZone();
                LoadLayers();

                mainInstr = MainInstr();
                // The layout file name is built from the instrument's full name and the bar
                // period, so each instrument and timeframe pair keeps its own panel placement. A
                // null instrument or period contributes an empty string.
                panelLayoutFile = System.IO.Path.Combine(new[] { NinjaTrader.Core.Globals.UserDataDir,
                    "Panel", "TalsaTecColoso", "layout",
                    OverlayPlacement.BuildKey(mainInstr != null ? mainInstr.FullName : "", BarsPeriod != null ? BarsPeriod.ToString() : "") });
                // A missing file passes null to Parse. A read or parse exception falls back to a
                // fresh OverlayPlacement.
                try { panelLayout = OverlayPlacement.Parse(System.IO.File.Exists(panelLayoutFile) ? System.IO.File.ReadAllText(panelLayoutFile) : null); }
                catch { panelLayout = new OverlayPlacement(); }
                // The configured width applies only when the layout has no saved Left position
                // (NaN), so a saved placement keeps its stored width.
                if (PanelAnchoPx > 0 && double.IsNaN(panelLayout.Left)) panelLayout.Width = PanelAnchoPx;
                B7Init();
                B9InitBoxes();

                if (Operativa)
                {
                    // ReadLicense runs before AuthorizedAccounts, which filters the account names
                    // using PermitirCuentaReal and liveFeature.
                    ReadLicense();
                    var accounts = AuthorizedAccounts();
                    string initial = SymbolFilter.PickPreferred(accounts, panelLayout.Extra, CuentaInicial);
                    SetupOperativa(initial);
                    Print("[MCE] OPERATIVA: menú completo. Layout cuarzo encendido por defecto (Mapa/Globos/Dogs/INFO activos; P y H opcionales).");
                }
                else
                {
                    Print("[MCE] ANÁLISIS: sin motor (modo informativo; la capa Operativa aporta el motor).");
                }

                if (Operativa) SetupPanel();
                // This flag records whether a panel exists after the optional SetupPanel call.
                versionEnPanelOperativa = panel != null;
                SuiteCcRegister();
            }
            else if (State == State.Historical)
            {
                // Overlays can only attach to a chart control. When the indicator runs without a
                // chart, neither the overlay nor the panel is attached.
                if (ChartControl != null)
                {
                    if (overlay != null) overlay.Attach(ChartControl);
                    if (panel != null) panel.Attach(ChartControl);
                }
                SuiteCcToolbar(true);
            }
            else if (State == State.Realtime)
            {
                // core is null when the engine was never built, for example with Operativa off. In
                // that case Realtime changes nothing.
                if (core != null)
                {
                    lock (model.SyncRoot)
                    {
                        // The adapter goes live only when instanceBlock is null.
                        adapter.IsLive = instanceBlock == null;
                        Controller.IsActive = true;
                        Controller.AutoTrade.ValidationEnabled = true;
                        // Reconcile and CheckForeign run in the same lock as the activation, so no
                        // other thread changes the model between these steps.
                        Reconcile("arranque");
                        CheckForeign();
                    }
                    Print("[MCE] Motor listo en " + SymbolRules.Normalize(acctName) + ". Modo " +
                        Controller.AutoTrade.TradeMode.ToString().ToUpperInvariant() + " - " +
                        (Controller.CanSend ? "enviar permitido." : "enviar bloqueado: " + Controller.SendWhyText));
                }
            }
            else if (State == State.Terminated)
            {
                // Panel detach and cache disposal are each wrapped in try/catch, so a failure in
                // one does not stop the toolbar, registration and engine teardown.
                try { if (panel != null) panel.Detach(); } catch { }
                SuiteCcToolbar(false);
                SuiteCcUnregister();
                TeardownOperativa(true);
                try { B7DisposeCache(); } catch { }
            }
        }
        #endregion

        #region Account (only authorized sim accounts are ever offered)
        /// <summary>
        /// Account names are collected while holding the lock on Account.All. Null accounts and
        /// empty names are skipped, and an enumeration error is printed. SortSymbols then filters
        /// and orders the list using PermitirCuentaReal and liveFeature.
        /// </summary>
        List<string> AuthorizedAccounts()
        {
            var all = new List<string>();
            try { lock (Account.All) foreach (var a in Account.All) if (a != null && !string.IsNullOrEmpty(a.Name)) all.Add(a.Name); }
            catch (Exception e) { Print("[MCE] ERROR cuentas: " + e.Message); }
            return SymbolFilter.SortSymbols(all, PermitirCuentaReal, liveFeature);
        }

        /// <summary>
        /// Returns the first account whose name matches exactly. It returns null for an empty name,
        /// when nothing matches, or when enumeration throws.
        /// </summary>
        static Account FindAccount(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try { lock (Account.All) foreach (var a in Account.All) if (a != null && a.Name == name) return a; }
            catch { }
            return null;
        }

        // Panel thread: null on success, else the refusal reason. Fail-closed: the
        // switch happens only with an authorized target, no position and no
        // working order.
        string SwitchAccount(string target)
        {
            // opLock serializes account switches, so two panel requests cannot interleave their
            // teardown and setup.
            lock (opLock) { return SwitchAccountLocked(target); }
        }

        string SwitchAccountLocked(string target)
        {
            var authorized = AuthorizedAccounts();
            bool positioned = false; int inflight = 0;
            // DispatchEvents runs first so that queued order and position events are applied
            // before the position and the count of live orders are read.
            if (core != null) lock (model.SyncRoot) { adapter.DispatchEvents(); positioned = core.Position != null; inflight = core.Orders.GetLive(null).Count; }
            string refusal = SymbolFilter.BuildAccessMessage(acctName, target, positioned, inflight, authorized);
            if (refusal != null)
            {
                if (Controller != null) lock (model.SyncRoot) { Controller.StatusMessage = refusal; Controller.StatusColor = NT.MpOverlayColor.NearLimit; }
                Print("[MCE] C9 cambio refusado: " + refusal);
                T_AccountLog.Add("refusado " + target + ": " + refusal);
                return refusal;
            }
            // The same-account check comes after the refusal check, so an invalid state is still
            // reported even when the target is the current account.
            if (target == acctName) return null;  // same account, nothing to change
            realConfirm.Reset();

            // A name can pass authorization yet no longer exist in Account.All. In that case the
            // switch stops before any teardown.
            if (FindAccount(target) == null)
            {
                string nf = "Cuenta '" + SymbolRules.Normalize(target) + "' no encontrada.";
                if (Controller != null) lock (model.SyncRoot) { Controller.StatusMessage = nf; Controller.StatusColor = NT.MpOverlayColor.NearLimit; }
                return nf;
            }

            // These start from the indicator properties and are replaced by the controller's live
            // values when a controller exists. The restore step below runs only if those live
            // values were captured.
            AlertSettings preBe = null;
            bool preBeOn = BreakEven, preTrailOn = Trailing;
            int preBeTicks = BreakEvenTicks, preTrigger = TrailingActivarTicks, preStep = TrailingPasoTicks;
            var preMode = ModoInicial;
            if (Controller != null) lock (model.SyncRoot)
            {
                // The pending opportunity, armed plan, scale-in state and entry flag are cleared
                // before teardown, so nothing queued for the old account reaches the new one.
                if (Controller.AutoTrade.PendingOpp != null) Controller.AutoTrade.CancelPending("Cambio de cuenta");
                model.ClearPlan();   // drop any armed order: it belonged to the account we left
                model.ResetScaleIn();
                Controller.EntryArmed = false;
                preBe = Controller.Settings;
                preBeOn = Controller.ScaleSettings.UseFixedTarget; preBeTicks = Controller.ScaleSettings.FixedTargetTicks;
                preTrailOn = Controller.ScaleSettings.UseLadderTarget;
                preTrigger = Controller.ScaleSettings.LadderStepTicks; preStep = Controller.ScaleSettings.LadderSizeTicks;
                preMode = Controller.AutoTrade.TradeMode;
            }
            string fromName = acctName;

            TeardownOperativa(false);
            SetupOperativa(target);

            // SelectCandidate runs before the field writes, so the copied thresholds and banner
            // settings land on the candidate just selected. For example, a fixed target on at 50
            // ticks before the switch is on at 50 ticks after it.
            if (preBe != null && Controller != null) lock (model.SyncRoot)
            {
                Controller.SelectCandidate(preBe.Note);
                Controller.Settings.Threshold = preBe.Threshold; Controller.Settings.SecondLevel = preBe.SecondLevel; Controller.Settings.ThirdLevel = preBe.ThirdLevel; Controller.Settings.ShowBanner = preBe.ShowBanner;
                Controller.Settings.BannerLines = preBe.BannerLines; Controller.Settings.Enabled = preBe.Enabled;
                Controller.ScaleSettings.UseFixedTarget = preBeOn; Controller.ScaleSettings.FixedTargetTicks = preBeTicks;
                Controller.ScaleSettings.UseLadderTarget = preTrailOn; Controller.ScaleSettings.LadderStepTicks = preTrigger; Controller.ScaleSettings.LadderSizeTicks = preStep;
            }
            // The overlay is reattached only in Historical or Realtime with a chart present, which
            // are the states where the lifecycle attaches it.
            if (overlay != null && ChartControl != null && (State == State.Historical || State == State.Realtime))
                overlay.Attach(ChartControl);

            if (State == State.Realtime && core != null) lock (model.SyncRoot)
            {
                Controller.IsActive = true;
                Controller.AutoTrade.ValidationEnabled = true;
                // Trading is enabled when the account's connection reports Connected. When the
                // status cannot be read, it defaults to true.
                Controller.TradingEnabled = ConnectionOk(acct, true);
                // Auto mode is lowered to Assisted after a switch. Manual and Assisted are kept as
                // they were.
                Controller.AutoTrade.SetTradeMode(preMode == NT.MpTradeMode.Auto ? NT.MpTradeMode.Assisted : preMode, "Cambio de cuenta");  // Auto -> Asistido
                Reconcile("Cambio de cuenta");
                CheckForeign();
                adapter.IsLive = instanceBlock == null;
                Controller.StatusMessage = "Cuenta activa: " + SymbolRules.Normalize(acctName) + (Controller.CanSend ? " - enviar permitido." : " - enviar bloqueado: " + Controller.SendWhyText);
                Controller.StatusColor = Controller.CanSend ? NT.MpOverlayColor.Allowed : NT.MpOverlayColor.Blocked;
            }

            // The new account is saved in the layout's Extra field, which PickPreferred reads on
            // the next DataLoaded. The layout is saved through the panel if one exists, otherwise
            // it is written to the file directly.
            panelLayout.Extra = acctName;
            if (panel != null) panel.SaveSettings();
            else SaveLayoutFile();
            Print("[MCE] Cuenta activa: " + SymbolRules.Normalize(fromName) + " -> " + SymbolRules.Normalize(acctName));
            T_AccountLog.Add(fromName + " -> " + acctName);
            Repaint(true);
            return null;
        }

        /// <summary>
        /// The directory is created before writing. Any IO error is ignored.
        /// </summary>
        void SaveLayoutFile()
        {
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(panelLayoutFile)); System.IO.File.WriteAllText(panelLayoutFile, panelLayout.Serialize()); }
            catch { }
        }

        /// <summary>
        /// Returns whether the connection status is Connected. It returns fallback for a null
        /// account or connection, or when reading throws. Only the first exception is printed,
        /// guarded by connLogged.
        /// </summary>
        bool ConnectionOk(Account a, bool fallback)
        {
            try { if (a != null && a.Connection != null) return a.Connection.Status == ConnectionStatus.Connected; }
            catch (Exception e) { if (!connLogged) { connLogged = true; Print("[MCE] AVISO status conexión: " + e.Message); } }
            return fallback;
        }
        #endregion

        #region helpers
        /// <summary>
        /// Uses the primary series instrument when available. Otherwise it returns the cached
        /// mainInstr when called from a secondary series, and Instrument from the primary.
        /// </summary>
        Instrument MainInstr()
        {
            try { if (BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null && BarsArray[0].Instrument != null) return BarsArray[0].Instrument; }
            catch { }
            return BarsInProgress != 0 ? mainInstr : Instrument;
        }
        #endregion

        #region Setup
        void ConfigureOperativa()
        {
            // next starts at 2 and moves past the highest index b with bipToMarket[b] >= 0. For
            // example, entries at 1 and 3 give next = 4, so the sibling series would get index 4.
            int next = 2;
            for (int b = 1; b < bipToMarket.Length; b++) if (bipToMarket[b] >= 0) next = Math.Max(next, b + 1);

            Instrument mainI = MainInstr();
            // The name falls back to an empty string when the instrument or its master is
            // unavailable.
            string mainMaster = mainI != null && mainI.MasterInstrument != null ? mainI.MasterInstrument.Name : "";
            mainName = mainMaster;                     // business identity = Master instrument
            sibName = SymbolAliases.GetCanonical(mainMaster);
            // With a sibling, the pair is the primary and secondary aliases. Without one, it is
            // just the master name.
            pairNames = sibName != null
                ? new[] { SymbolAliases.GetPrimary(mainMaster), SymbolAliases.GetSecondary(mainMaster) }
                : new[] { mainMaster };
            if (sibName != null)
            {
                // The trader can override the sibling contract with the extra field.
                string sib = string.IsNullOrWhiteSpace(ContratoHermano)
                    ? SymbolAliases.BuildRelation(mainI != null ? mainI.FullName : "", mainMaster)
                    : ContratoHermano.Trim();
                // A lookup that throws is treated the same as an instrument that was not found.
                bool exists;
                try { exists = !string.IsNullOrEmpty(sib) && Instrument.GetInstrument(sib, false) != null; }
                catch { exists = false; }
                // The sibling is added as a 1-minute series. Its bar index is taken from next, and
                // its name is stored in otherFull.
                if (exists) { AddDataSeries(sib, BarsPeriodType.Minute, 1); bipOther = next++; otherFull = sib; }
                else Print("[MCE] AVISO: no se encontró el hermano " + sibName + " (" + sib + "); el sello de pareja de " + mainMaster + " queda en espera. Indica el contrato a mano en la casilla.");
            }

            FindSources();
            // primarySeriesBip is set to 1 only when FuenteMCEPRO is on or at least one source was
            // found. Otherwise it is left unchanged.
            if (FuenteMCEPRO || sourceTypes.Count > 0) primarySeriesBip = 1;
        }
        #endregion
    }
}
