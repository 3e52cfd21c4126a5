/*
 * Builds the chart panel's view model and runs the periodic UI tick for the indicator, next to the
 * settings NinjaTrader shows in its property grid. BuildView assembles an OverlayLabels in stages:
 * base labels from the controller (or an unavailable placeholder when core is null), then license
 * and update text, then account and position data filled by OverlayBuilder, and finally a tip card
 * from RestrictionMessages that overrides the caption and tip fields. OnUiTimer re-reads the
 * license when it is due or signalled, dispatches adapter events under model.SyncRoot, and counts
 * what changed. It then asks for a repaint only when something changed and persists state through
 * FlushIo. Most reads and writes of core, Controller and model happen inside lock(model.SyncRoot),
 * while the audit buffer uses its own ioLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using App.Protection;
using AccountBridge;
using Overlays;
using Resources;
using Trading;
using Trading2;
using SymbolFilter = Licensing2.SymbolFilter;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator    {
        /// <summary>
        /// Display sets the name, tooltip, group and order shown in NinjaTrader's property grid,
        /// and Range bounds what the grid accepts for the numeric settings below.
        /// </summary>
        [Display(Name="Operativa", Description="true = análisis + panel manual (órdenes SOLO por acción explícita tuya). false = SOLO LECTURA: análisis sin botones de orden; nunca envía órdenes.", GroupName="00. Herramienta MCE", Order=1)] public bool Operativa { get; set; }
        [Display(Name="Ancho inicial del panel manual (px)", Description="Después se cambia con el asa ◢ y se recuerda por gráfico. Tamaño 70–130 % con A− / A+.", GroupName="00. Herramienta MCE", Order=2), Range(220, 640)] public int PanelAnchoPx { get; set; }
        [Display(Name="Opacidad del panel manual (%)", Description="100 = opaco. Menos = deja ver el gráfico por debajo.", GroupName="00. Herramienta MCE", Order=6), Range(30, 100)] public int PanelManualOpacidad { get; set; }
        [Display(Name="Resumen de la operación en el gráfico", GroupName="00. Herramienta MCE", Order=3)] public bool MostrarResumen { get; set; }
        [Display(Name="Escala de líneas y resumen", GroupName="00. Herramienta MCE", Order=4), Range(0.70, 2.00)] public double EscalaUI { get; set; }
        [Display(Name="Marca de precio sobre el eje", Description="Si NinjaTrader recorta el eje y no se ve, desactívalo (se dibuja dentro del gráfico).", GroupName="00. Herramienta MCE", Order=5)] public bool MarcaSobreEje { get; set; }
        [Display(Name="Cuenta inicial", Description="Cuenta con la que arranca el panel (después se elige en el propio panel y se recuerda por gráfico). Cualquier cuenta (las que no son SIM con doble confirmación). La 1234567 nunca.", GroupName="20. Operativa · seguridad", Order=0)] public string CuentaInicial { get; set; }
        /// <summary>
        /// Browsable(false) hides this setting from the property grid; per its own description it
        /// no longer changes behaviour.
        /// </summary>
        [Display(Name="Permitir cuenta REAL (sin efecto)", Description="Desde 1.2.0-beta.10 no se usa: en MANUAL / ASSISTED se puede operar cualquier cuenta (salvo la bloqueada) con la doble confirmación.", GroupName="20. Operativa · seguridad", Order=1), Browsable(false)] public bool PermitirCuentaReal { get; set; }
        [Display(Name="Pérdida máxima diaria (USD)", Description="OBLIGATORIA. P/L propio (realizado + abierto) desde las 18:00 NY, POR CUENTA. Al alcanzarse se CIERRA la posición y se bloquean las entradas hasta el día siguiente.", GroupName="20. Operativa · seguridad", Order=2), Range(1, 1000000)] public double PerdidaMaxDiariaUSD { get; set; }
        [Display(Name="Riesgo máximo por operación (USD)", Description="Riesgo TOTAL de la posición en el stop (incluidos promedios y costes). El stop nunca se puede ampliar por encima.", GroupName="20. Operativa · seguridad", Order=3), Range(1, 1000000)] public double RiesgoMaxOperacionUSD { get; set; }
        [Display(Name="Máx. contratos por orden", GroupName="20. Operativa · seguridad", Order=4), Range(1, 200)] public int MaxContratos { get; set; }
        [Display(Name="PREVIEW antes de enviar", Description="true = cada botón muestra primero la PREVIEW en el gráfico y hay que pulsar ENVIAR A <cuenta>.", GroupName="20. Operativa · seguridad", Order=5)] public bool ConfirmarAntesDeEnviar { get; set; }
        [Display(Name="Coste NQ por contrato (USD)", Description="Incluido SIEMPRE en el riesgo (ida y vuelta).", GroupName="20. Operativa · seguridad", Order=6), Range(0, 100)] public double CosteNQ { get; set; }
        [Display(Name="Coste MNQ por contrato (USD)", Description="Incluido SIEMPRE en el riesgo (ida y vuelta).", GroupName="20. Operativa · seguridad", Order=7), Range(0, 100)] public double CosteMNQ { get; set; }
        [Display(Name="Cantidad inicial", GroupName="21. Operativa · orden", Order=1), Range(1, 200)] public int CantidadInicial { get; set; }
        [Display(Name="Stop (ticks)", GroupName="21. Operativa · orden", Order=2), Range(1, 4000)] public int StopTicks { get; set; }
        [Display(Name="Target (ticks)", GroupName="21. Operativa · orden", Order=3), Range(1, 8000)] public int TargetTicks { get; set; }
        [Display(Name="Target activo", GroupName="21. Operativa · orden", Order=4)] public bool TargetActivo { get; set; }
        [Display(Name="Distancia LMT/STP (ticks)", Description="Posición inicial de la entrada LMT/STP; después se coloca con un clic en el gráfico.", GroupName="21. Operativa · orden", Order=5), Range(0, 400)] public int OffsetTicks { get; set; }
        [Display(Name="Contrato hermano (NQ↔MNQ)", Description="Vacío = automático (mismo vencimiento).", GroupName="21. Operativa · orden", Order=6)] public string ContratoHermano { get; set; }
        /// <summary>
        /// Hidden from the property grid by Browsable(false), so it can only be set from code.
        /// </summary>
        [Browsable(false)] public bool AutoSizeEntrada { get; set; }
        [Display(Name = "Permitir pasar a micros automáticamente", Description = "false (recomendado) = la entrada y las propuestas van SIEMPRE con el instrumento y la cantidad del panel (si no caben en el riesgo: BLOQUEADO). true = AUTO SIZE de la entrada: 1 grande si cabe → si no 3 micro → si no BLOQUEADO (se avisa en la PREVIEW). Los PROMEDIOS van siempre en el instrumento de la posición.", GroupName = "21. Operativa · orden", Order = 7)] public bool PasarAMicrosAuto { get; set; }
        [Display(Name="Break Even", Description="Stop = precio medio + 1 tick al llegar a 'activar a'.", GroupName="22. Operativa · gestión", Order=1)] public bool BreakEven { get; set; }
        [Display(Name="Break Even: activar a (ticks)", GroupName="22. Operativa · gestión", Order=2), Range(1, 4000)] public int BreakEvenTicks { get; set; }
        [Display(Name="Trailing", GroupName="22. Operativa · gestión", Order=4)] public bool Trailing { get; set; }
        [Display(Name="Trailing: activar a (ticks)", GroupName="22. Operativa · gestión", Order=5), Range(1, 8000)] public int TrailingActivarTicks { get; set; }
        [Display(Name="Trailing: paso (ticks)", GroupName="22. Operativa · gestión", Order=6), Range(1, 4000)] public int TrailingPasoTicks { get; set; }
        [Display(Name="Promedio: R:R mínimo", Description="¿COMPENSA AÑADIR?: COMPENSA si, tras añadir, el R:R hasta el target (desde el NUEVO precio medio y con costes) es ≥ este valor y el riesgo total cabe en el máximo. Si supera el riesgo máximo: BLOQUEADO (BLOCKED_SCALEIN_RISK).", GroupName="22. Operativa · gestión", Order=7), Range(0.1, 20.0)] public double PromedioRRMinimo { get; set; }
        [Display(Name = "Modo inicial (MANUAL / ASSISTED)", Description = "MANUAL: tú lo haces todo · ASSISTED: el MCE propone (PREVIEW) y tú CONFIRMAS. No hay modo AUTO (si eliges AUTO se queda en ASSISTED).", GroupName = "23. Operativa · modo y fuentes", Order = 1)] public VelneFenLib.MCEPro.MpTradeMode ModoInicial { get; set; }
        [Display(Name = "Fuente MCE (decisión ENTRAR)", Description = "La decisión ENTRAR LONG/SHORT del análisis como PROPUESTA con su stop técnico y su objetivo (solo en ASSISTED, siempre con CONFIRMAR).", GroupName = "23. Operativa · modo y fuentes", Order = 5)] public bool FuenteMCEPRO { get; set; }
        [Display(Name = "Fuente MCE: caducidad de la propuesta (min)", GroupName = "23. Operativa · modo y fuentes", Order = 6), Range(1, 30)] public int MceProCaducidadMin { get; set; }
        [Display(Name = "Capa OPERATIVA visible", Description = "Líneas ENTRADA / STOP / TARGET / PROMEDIAR, píldoras y RESUMEN (ocultarla no cancela nada). También con el botón CAPAS del panel.", GroupName = "38. Capas", Order = 0)] public bool CapaOperativa { get; set; }
        /// <summary>
        /// WPF brushes are marked XmlIgnore and travel through the string companion on the next
        /// line instead.
        /// </summary>
        [Display(Name = "ENTRADA: color", GroupName = "39. Estilo · Líneas operativas", Order = 1), XmlIgnore] public System.Windows.Media.Brush EntradaLineaColor { get; set; }
        /// <summary>
        /// Hidden from the grid; the getter turns the brush into text with Serialize.BrushToString
        /// when settings are saved, and the setter rebuilds the brush with StringToBrush when they
        /// are loaded.
        /// </summary>
        [Browsable(false)] public string EntradaLineaColorSerializable { get { return Serialize.BrushToString(EntradaLineaColor); } set { EntradaLineaColor = Serialize.StringToBrush(value); } }
        [Display(Name = "ENTRADA: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 2), Range(0.5, 8.0)] public double EntradaLineaGrosor { get; set; }
        [Display(Name = "ENTRADA: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 3)] public DashStyleHelper EntradaLineaEstilo { get; set; }
        [Display(Name = "ENTRADA: visible", GroupName = "39. Estilo · Líneas operativas", Order = 4)] public bool EntradaLineaVisible { get; set; }
        [Display(Name = "ENTRADA: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 5), Range(50, 250)] public int EntradaLineaTextoPct { get; set; }
        [Display(Name = "STOP: color", GroupName = "39. Estilo · Líneas operativas", Order = 11), XmlIgnore] public System.Windows.Media.Brush StopLineaColor { get; set; }
        [Browsable(false)] public string StopLineaColorSerializable { get { return Serialize.BrushToString(StopLineaColor); } set { StopLineaColor = Serialize.StringToBrush(value); } }
        [Display(Name = "STOP: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 12), Range(0.5, 8.0)] public double StopLineaGrosor { get; set; }
        [Display(Name = "STOP: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 13)] public DashStyleHelper StopLineaEstilo { get; set; }
        /// <summary>
        /// Per its description, hiding this line is purely visual and leaves the broker-side stop
        /// in place.
        /// </summary>
        [Display(Name = "STOP: visible", Description = "Ocultar la línea no quita el stop: el stop sigue en el bróker (obligatorio).", GroupName = "39. Estilo · Líneas operativas", Order = 14)] public bool StopLineaVisible { get; set; }
        [Display(Name = "STOP: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 15), Range(50, 250)] public int StopLineaTextoPct { get; set; }
        [Display(Name = "TARGET: color", GroupName = "39. Estilo · Líneas operativas", Order = 21), XmlIgnore] public System.Windows.Media.Brush TargetLineaColor { get; set; }
        [Browsable(false)] public string TargetLineaColorSerializable { get { return Serialize.BrushToString(TargetLineaColor); } set { TargetLineaColor = Serialize.StringToBrush(value); } }
        [Display(Name = "TARGET: grosor", GroupName = "39. Estilo · Líneas operativas", Order = 22), Range(0.5, 8.0)] public double TargetLineaGrosor { get; set; }
        [Display(Name = "TARGET: tipo de línea", GroupName = "39. Estilo · Líneas operativas", Order = 23)] public DashStyleHelper TargetLineaEstilo { get; set; }
        [Display(Name = "TARGET: visible", GroupName = "39. Estilo · Líneas operativas", Order = 24)] public bool TargetLineaVisible { get; set; }
        [Display(Name = "TARGET: tamaño de texto (%)", GroupName = "39. Estilo · Líneas operativas", Order = 25), Range(50, 250)] public int TargetLineaTextoPct { get; set; }
        [Display(Name = "PROMEDIAR: color", GroupName = "39. Estilo · Líneas operativas", Order = 31), XmlIgnore] public System.Windows.Media.Brush PromediarLineaColor { get; set; }

        /// <summary>
        /// Returns a fresh OverlayLabels for the panel, built the same way on every call; the only
        /// side effects are writes to model.StopNote and model.BlockNote and the adapter events it
        /// dispatches.
        /// </summary>
        private OverlayLabels BuildView() {
            OverlayLabels v;
            // With no core, a placeholder with the unavailable caption is used, but license and
            // update text are still added before the early return further down.
            if (core == null) {
                v = new OverlayLabels { Title = AppInfo.Label, Caption = StringResources.UnavailableCaption(), TipText = StringResources.UnavailableTip(),
                    CaptionColor = VelneFenLib.MCEPro.MpOverlayColor.Muted, StatusText = StringResources.UnavailableCaption() };
                B7View(v);
            } else {
                // Events are dispatched just before BuildViewModel, inside the same lock, so the
                // base view includes everything the adapter had queued up to this point.
                lock (model.SyncRoot) { adapter.DispatchEvents(); v = Controller.BuildViewModel(); }
            }
            v.Title = StringResources.PanelTitle();
            // The analysis layer shows only when its flag is set and core exists; the other three
            // layers follow their flags directly.
            v.ShowAnalysis = layers.Flag0 && core != null;
            v.ShowPanel = layers.Flag1;
            v.ShowModel = layers.Flag2;
            v.ShowReference = layers.Flag3;
            v.IsUnlicensed = !licInfo.IsLicensed;
            v.IsLicensed = licInfo.IsLicensed;
            // An empty summary falls back to NoLicenseSummary, and a null LicenseKey is replaced
            // by StringResources.Empty(), so the Length checks that follow do not meet a null.
            v.LicenseText = licInfo.Summary.Length > 0 ? licInfo.Summary : StringResources.NoLicenseSummary();
            v.LicenseDetail = licInfo.LicenseKey ?? StringResources.Empty();
            { string src = licInfo.IsLicensed ? LicenseSourceText() : StringResources.Empty(); if (src.Length > 0) v.LicenseText += StringResources.Separator() + src; }
            // vaultMsg is appended to the detail, with a separator only if the detail already has
            // text: detail "K" plus message "M" gives K, separator, M, while an empty detail gives
            // just M.
            if (vaultMsg.Length > 0) v.LicenseDetail = (v.LicenseDetail.Length > 0 ? v.LicenseDetail + StringResources.Separator() : StringResources.Empty()) + vaultMsg;
            { string soc = LicenseReporter.DescribeLicenseNow(license); if (soc.Length > 0) v.LicenseText += StringResources.Separator() + soc; }
            v.UpdateNotice = UpdateText();
            // The unavailable view stops here, so its account, position and tip fields keep their
            // placeholder values.
            if (core == null) return v;
            v.AccountLabel = acct != null ? SymbolRules.Normalize(acctName) : StringResources.Empty();
            v.AccountClass = SymbolFilter.ClassLabel(acctName);
            v.AccountsListed = true;
            v.AccountList.AddRange(AuthorizedAccounts());
            bool nativeRunning; int tournamentCount; string gate; bool licenseSim;
            ConfigOptions ai;
            // Snapshot taken under the lock: nativeRunning, the live order count from
            // GetLive(null), and the block reason. licenseSim is true when that reason starts with
            // the license gate prefix, using an ordinal compare.
            lock (model.SyncRoot) {
                nativeRunning = core.Position != null;
                tournamentCount = core.Orders.GetLive(null).Count;
                gate = Controller.BlockReason; licenseSim = gate != null && gate.StartsWith(StringResources.LicenseGatePrefix(), StringComparison.Ordinal);
                // These options feed RestrictionMessages.GetNotice below. GateText gets the block
                // reason only for the license gate, and SideText gets it only when it is not the
                // license gate, the instance block or the neutral gate, so a reason lands in at
                // most one of them. StopText is null when core reports NoBlockReason.
                ai = new ConfigOptions { Prefix = acct != null ? SymbolRules.Normalize(acctName) : StringResources.Empty(), ShowNotes = acct != null,
                    ShowStatus = Controller.TradingEnabled, ShowCounters = Controller.IsActive, EnableAlerts = core.IsPaused, ShowOverlay = core.IsStopping, ShowTrailing = v.StepActive, CaptionText = v.PanelCaption,
                    GateText = licenseSim ? gate : null, FooterText = licInfo.LicenseKey ?? StringResources.Empty(), TrailText = instanceBlock,
                    SideText = licenseSim || gate == instanceBlock || gate == StringResources.NeutralGate() ? null : gate,
                    StopText = core.BlockReason == StringResources.NoBlockReason() ? null : core.BlockReason, LogEvents = Controller.SendStatus != null,
                    AutoClose = Controller.PendingSignal != null && Controller.PendingSignal.HasWarning, HeaderText = Controller.PendingSignal != null ? Controller.PendingSignal.Title : StringResources.Empty(), Title = Controller.PendingSignal != null ? Controller.PendingSignal.Details : StringResources.Empty() };
                // The source label is set only when an MCE source exists, and its last note is
                // appended after SourceSeparator when non-empty.
                if (mceSource != null) v.SourceText = EntryEngine.GetModeLabel(Controller.AutoTrade.TradeMode, Controller.AutoTrade.Entries) + (mceSource.LastNote.Length > 0 ? StringResources.SourceSeparator() + mceSource.LastNote : StringResources.Empty());
            }
            // AccountAdvice is computed only when a send status exists, an instance block is set,
            // or no account is selected.
            if (ai.LogEvents || ai.TrailText != null || !ai.ShowNotes) ai.Suffix = AccountAdvice();
            v.AccountStatusTag = SymbolFilter.BuildStatusTag(acctName, nativeRunning, tournamentCount) ?? StringResources.Empty();
            string label = SymbolRules.Normalize(acctName);
            if (v.AppendAccount) { v.HeaderLine += StringResources.AccountPrefix() + label; v.DetailLine = RestrictionMessages.NormalizeText(v.DetailLine) + StringResources.AccountJoiner() + label + StringResources.Separator() + v.DetailSuffix; }
            lock (model.SyncRoot) {
                // StopNote stays blank when the account name is empty; otherwise it joins the
                // prefix, the normalized account and the controller's symbol label.
                model.StopNote = acctName.Length > 0 ? StringResources.StopNotePrefix() + label + StringResources.Separator() + Controller.SymbolLabel : StringResources.Empty();
                // With an open position the symbol comes from ResolveInstrument; without one it
                // falls back to Controller.Settings.Note.
                Position2 open = core.Position; string symbol = open != null ? Controller.ResolveInstrument() : Controller.Settings.Note;
                // The && skips GetNetPosition when no account is selected; when nothing is seen,
                // the out values are reset to 0 and NaN on the next line so a partial result is
                // never shown.
                int qty = 0; double avg = double.NaN; bool liveSeen = acct != null && adapter.GetNetPosition(symbol, out qty, out avg);
                if (!liveSeen) { qty = 0; avg = double.NaN; }
                // When the symbol has no leg of its own, the primary leg supplies the point value
                // and tick size.
                ContractSpec spec = core.Orders.ResolveLeg(symbol) ?? core.Orders.PrimaryLeg;
                // The request combines the broker-side position (IsActive, Quantity, EntryPrice)
                // with the planned one from core. PlannedQuantity is signed by open.Sign, and
                // IsPlanned holds only while the open position's TotalQty is still 0.
                OverlayRequest req = new OverlayRequest { Status = label, Symbol = symbol, DisplayName = Controller.ResolveAlias(symbol),
                    IsActive = liveSeen, Quantity = qty, EntryPrice = avg,
                    PlannedQuantity = open != null ? open.Sign * open.QuantityFor(symbol) : 0,
                    PlannedPrice = open != null ? open.SyntheticAvg : double.NaN,
                    IsPlanned = open != null && open.TotalQty == 0,
                    StopPrice = open != null ? open.LastPrice : double.NaN,
                    TargetPrice = open != null ? open.StopPrice : double.NaN,
                    LastPrice = Controller.LastPrice, PointValue = spec.PointValue, TickSize = spec.TickSize, Calculator = core.Exposure };
                // Fill runs inside the lock because the request carries core.Exposure as its
                // calculator.
                OverlayBuilder.Fill(v, req);
            }
            B9AccountFigures(v);
            v.AccountTitle = StringResources.AccountTitlePrefix() + label;
            // Both totals are rounded through NumberFormat.FormatRounded before being framed by
            // the prefix, middle and suffix texts.
            v.TotalsText = StringResources.TotalsPrefix() + NumberFormat.FormatRounded(v.PrimaryTotal) + StringResources.TotalsMiddle() + NumberFormat.FormatRounded(v.SecondaryTotal) + StringResources.TotalsSuffix() + v.TotalsNote;
            // Only a ModeKey equal to ActiveMode gets the active text; any other key, including an
            // empty one, gets the inactive text.
            v.ModeText = v.ModeKey == StringResources.ActiveMode() ? StringResources.ActiveModeText() : StringResources.InactiveModeText();
            if (v.SignatureText.StartsWith(StringResources.LegacyPrefix(), StringComparison.Ordinal)) v.SignatureText = v.SignatureText.Substring(10);
            v.WarningText = RestrictionMessages.NormalizeText(v.WarningText); v.HintText = RestrictionMessages.NormalizeText(v.HintText);
            // The tip card built from the options overrides the caption, colour and tip fields
            // that BuildViewModel and OverlayBuilder set earlier.
            TipCard tip = RestrictionMessages.GetNotice(ai);
            // BlockNote is set whenever the tip is visible or a license gate text exists.
            lock (model.SyncRoot) { model.BlockNote = tip.IsVisible || ai.GateText != null ? StringResources.BlockNoteText() : StringResources.Empty(); }
            v.Caption = tip.Caption; v.CaptionColor = tip.AllowedColor; v.TipText = tip.Tip; v.TipVisible = tip.IsVisible; v.TipLabel = tip.Label; v.TipDescription = tip.Description; v.TipNote = tip.Note;
            v.TipFooter = tip.Footer; v.TipHeading = tip.Heading; v.TipSummary = tip.Tip; v.TipBlockedColor = tip.BlockedColor; v.TipPinned = false;
            // The combined category line is filled only for the TipCategoryKey category; any other
            // category leaves it empty.
            v.TipCategoryLine = tip.Category == StringResources.TipCategoryKey() ? tip.Label + StringResources.Separator() + tip.Description + StringResources.DetailSeparator() + tip.Note : StringResources.Empty();
            // A visible tip with the no-trade footer switches StepActive off; ai.ShowTrailing was
            // read before this, so it keeps the earlier value.
            if (tip.IsVisible && tip.Footer == StringResources.NoTradeFooter()) v.StepActive = false;
            // PreviousManagerText keeps the old text only when normalizing actually changed it.
            string prevMgr = v.ManagerText; v.ManagerText = RestrictionMessages.NormalizeUnlessMatched(prevMgr, tip); v.PreviousManagerText = prevMgr != v.ManagerText ? prevMgr : StringResources.Empty();
            // A copy is taken because SignalList is cleared and refilled with NormalizeAll's
            // result; SignalText is joined from the copy.
            List<string> sigList2 = new List<string>(v.SignalList);
            List<string> sigHist = RestrictionMessages.NormalizeAll(sigList2, tip); v.SignalList.Clear(); v.SignalList.AddRange(sigHist);
            v.SignalText = sigList2.Count > 0 ? string.Join(StringResources.ListSeparator(), sigList2.ToArray()) : StringResources.Empty();
            // B7View is applied last on this path, just as it was on the placeholder path.
            B7View(v); return v;
        }

        /// <summary>
        /// Returns empty when no update version is known; otherwise it returns prefix, version and
        /// suffix, followed by the update message if there is one, else by the registered owner if
        /// that has text.
        /// </summary>
        private string UpdateText() {
            string ver = updVersion ?? StringResources.Empty();
            if (ver.Length == 0) return StringResources.Empty();
            string note = updMsg ?? StringResources.Empty(); string board = global::Licensing.LicenseManager.GetRegisteredOwner(ver) ?? StringResources.Empty();
            return StringResources.UpdatePrefix() + ver + StringResources.UpdateSuffix() + (note.Length > 0 ? StringResources.Separator() + note : board.Length > 0 ? StringResources.Separator() + board : StringResources.Empty());
        }

        private void OnUiTimer() {
            DateTime utc = DateTime.UtcNow;
            // Re-check when due OR on a signal: a fresh token exists (seq moved), or it is awaited.
            if (utc >= nextLicCheck || licWake || licSeqSeen != global::Licensing2.LicenseManager.Seq) {
                // The wake flag is cleared before reading, so a wake that arrives during
                // ReadLicense triggers another check on the next tick.
                licWake = false;
                try {
                    ReadLicense();
                    if (Controller != null) lock (model.SyncRoot) { ApplyGuard(); }
                } catch { }
                // While the license is Validating it is polled every 2 seconds, otherwise every
                // 60.
                nextLicCheck = utc.AddSeconds(licInfo.Code == VelneFenLib.MCEPro.MpLicCode.Validating ? 2 : 60);
            }
            // The license check above runs even without core; everything below needs it.
            if (core == null) return;

            PollConnection();

            int mutations = 0;
            lock (model.SyncRoot) {
                // Events are dispatched once before Update and again after it, so anything queued
                // while Update ran also counts as a change on this tick.
                mutations = adapter.DispatchEvents();
                Controller.DisplayedPnl = cashValue;
                // Update runs only in the Realtime state, with NaN for its three price arguments
                // and the New York day key from DayKey.
                if (State == State.Realtime) Controller.Update(double.NaN, double.NaN, double.NaN, utc, DayKey(utc));
                mutations += adapter.DispatchEvents();
                string before = Controller.SendStatus; CheckForeign();
                if (before != Controller.SendStatus) mutations++;      // foreign set changed
                // acctEvent is consumed here, so each account event adds exactly one change.
                if (acctEvent) { acctEvent = false; mutations++; }
            }

            // A forced repaint skips the 100 ms throttle in Repaint.
            if (mutations > 0) Repaint(true);
            // Passing false means the journal is rewritten only when dirty, while buffered audit
            // lines are written on every tick.
            FlushIo(false);
        }

        /// <summary>
        /// Does nothing while an instance block is set or when core or the account is missing.
        /// Every exception is caught and printed, so a failed write never leaves the timer.
        /// </summary>
        private void FlushIo(bool force) {
            if (instanceBlock != null) return;
            if (core == null) return; if (acct == null) return;
            try {
                if (dirty || force) {
                    if (journalPath.Length > 0) {
                        // The export is taken and dirty cleared under the same lock, so any change
                        // after the snapshot sets dirty again and is written on a later call.
                        string txt; lock (model.SyncRoot) { txt = core.ExportState() + AppInfo.CleanLabel(TradeStateSerializer.Serialize(Controller)); dirty = false; }
                        // The whole journal file is replaced each time rather than appended to.
                        File.WriteAllText(journalPath, txt, Encoding.UTF8);
                    }
                }
                List<string> drained = null;
                // The buffer is copied and cleared under ioLock, and the copy is written outside
                // the lock so producers are not held up by file I/O.
                lock (ioLock) { if (auditBuf.Count > 0) { drained = new List<string>(auditBuf); auditBuf.Clear(); } }
                if (drained != null && auditDir.Length > 0) {
                    // The file name comes from the local time through StateKeys.FormatTimestamp,
                    // and lines are appended as UTF-8 without a byte order mark.
                    string path = Path.Combine(auditDir, StateKeys.FormatTimestamp(DateTime.Now));
                    bool fresh = !File.Exists(path);
                    using (StreamWriter w = new StreamWriter(path, true, new UTF8Encoding(false))) {
                        // A new file starts with the environment key line before any audit lines.
                        if (fresh) w.WriteLine(StateKeys.BuildEnvironmentKey());
                        foreach (string line in drained) w.WriteLine(line);
                    }
                }
            } catch (Exception x) { Print("TalsaTec flush: " + x.Message); }
        }

        /// <summary>
        /// Unforced calls within 100 ms of the last repaint are dropped: one 40 ms after the
        /// previous returns early, while one after 150 ms goes through.
        /// </summary>
        private void Repaint(bool force) {
            DateTime utc = DateTime.UtcNow; if (!force) { if ((utc - lastRepaint).TotalMilliseconds < 100) return; }
            lastRepaint = utc;
            // InvalidateVisual is posted through the chart's Dispatcher because the timer may not
            // run on the UI thread; errors on either side are swallowed.
            try { if (ChartControl != null) ChartControl.Dispatcher.InvokeAsync(delegate { try { ChartControl.InvalidateVisual(); } catch { } }); } catch { }
        }

        /// <summary>
        /// Converts the UTC time into the New York zone before formatting it as a business date.
        /// </summary>
        private string DayKey(DateTime utc) { return TimeZoneHelper.FormatBusinessDate(TimeZoneHelper.ConvertToZone(utc, newYorkTimeZone)); }

        /// <summary>
        /// Starts from the default spec for the root and takes the instrument's point value and
        /// tick size only when its master instrument name equals the root and the value is
        /// positive; a tick size of 0 keeps the default.
        /// </summary>
        private static ContractSpec SpecOf(string root, Instrument i) {
            ContractSpec s = SymbolAliases.CreateOrderInfo(root);
            try { if (i != null && i.MasterInstrument != null && i.MasterInstrument.Name == root) {
                if (i.MasterInstrument.PointValue > 0) s.PointValue = i.MasterInstrument.PointValue;
                if (i.MasterInstrument.TickSize > 0) s.TickSize = i.MasterInstrument.TickSize; } } catch { }
            return s;
        }
        /// <summary>
        /// Null becomes empty, and every character that is not a letter or digit becomes an
        /// underscore, so "a-b 1" becomes "a_b_1".
        /// </summary>
        private static string Safe(string s) { StringBuilder sb = new StringBuilder(); string v = s ?? StringResources.Empty();
            for (int j = 0; j < v.Length; j++) { char c = v[j]; sb.Append(char.IsLetterOrDigit(c) ? c : '_'); } return sb.ToString(); }
    }
}
