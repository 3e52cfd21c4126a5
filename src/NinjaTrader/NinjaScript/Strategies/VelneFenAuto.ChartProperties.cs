/*
 * Holds the strategy's chart settings (layer limit, colors, line style, panel mode) and connects
 * the strategy to a shared control-center tracker and chart registry. Each color is a Brush kept
 * out of XML, with a hidden string twin that carries it through saving and loading.
 * SuiteCcRegister creates the tracker identity in ccInfo, starts a five-second heartbeat timer and
 * publishes state. The tracker's wake callback queues custom events that drain pending commands
 * through SuiteCcExec, recheck the license sequence and reapply the visibility filter.
 * SuiteCcUnregister undoes this: it releases the chart key and registry ownership, stops the timer
 * and removes the identity.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;                                  // UIElement/FrameworkElement (raíz del panel CC)
using System.Windows.Controls;                         // Button/TextBlock/CheckBox (botones de la barra)
using NinjaTrader.NinjaScript;                         // DrawPropertyCollection / ILongShortStrategy
using NinjaTrader.NinjaScript.Strategies;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;                           // ChartBar/ChartControl/ChartPanel/IChartBar + Chart/ChartTraderButtonManager
using System.Windows.Media;
using NinjaTrader.Gui.Tools;                           // SimpleFont (TextPosition.FontFamily)
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using VelneFenLib.Auto;
using App.Protection;
using Licensing2;
using Analysis;
using Resources;
using ValidationResult = App.Protection.ValidationResult;
using LicenseManager = Licensing2.LicenseManager;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        #region Capas del gráfico
        /// <summary>
        /// The Range attribute limits the property grid to values from 0 through 10.
        /// </summary>
        [Display(Name = "Máximo de fichas", Order = 20, GroupName = "16. Gráfico · capas")]
        [Range(0, 10)]
        public int VisMaxFichas { get; set; }
        #endregion

        #region Colores del gráfico
        /// <summary>
        /// A Brush can't be written to XML directly, so it is marked XmlIgnore and persisted
        /// through the string property that follows. The same pattern repeats for every color
        /// below.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Vigilado (neutro)", Order = 1, GroupName = "17. Gráfico · colores")]
        public Brush ColVigilado { get; set; }

        /// <summary>
        /// Hidden from the grid but public, so NinjaTrader serializes it. The getter turns the
        /// brush into text when saving, and the setter rebuilds the brush when loading.
        /// </summary>
        [Browsable(false)]
        public string ColVigiladoSerializable
        {
            get { return Serialize.BrushToString(ColVigilado); }
            set { ColVigilado = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Formándose / falta / confirmando", Order = 2, GroupName = "17. Gráfico · colores")]
        public Brush ColFormando { get; set; }

        [Browsable(false)]
        public string ColFormandoSerializable
        {
            get { return Serialize.BrushToString(ColFormando); }
            set { ColFormando = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Attribute order doesn't matter: Display and XmlIgnore act the same either way round.
        /// </summary>
        [Display(Name = "LONG confirmado", Order = 3, GroupName = "17. Gráfico · colores")]
        [XmlIgnore]
        public Brush ColLong { get; set; }

        [Browsable(false)]
        public string ColLongSerializable
        {
            get { return Serialize.BrushToString(ColLong); }
            set { ColLong = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "SHORT confirmado", Order = 4, GroupName = "17. Gráfico · colores")]
        public Brush ColShort { get; set; }

        [Browsable(false)]
        public string ColShortSerializable
        {
            get { return Serialize.BrushToString(ColShort); }
            set { ColShort = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Consumido / inactivo / bloqueado", Order = 5, GroupName = "17. Gráfico · colores")]
        public Brush ColConsumido { get; set; }

        [Browsable(false)]
        public string ColConsumidoSerializable
        {
            get { return Serialize.BrushToString(ColConsumido); }
            set { ColConsumido = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Invalidado", Order = 6, GroupName = "17. Gráfico · colores")]
        public Brush ColInvalidado { get; set; }

        [Browsable(false)]
        public string ColInvalidadoSerializable
        {
            get { return Serialize.BrushToString(ColInvalidado); }
            set { ColInvalidado = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "O5: caja OR", Order = 7, GroupName = "17. Gráfico · colores")]
        public Brush ColOR { get; set; }

        [Browsable(false)]
        public string ColORSerializable
        {
            get { return Serialize.BrushToString(ColOR); }
            set { ColOR = Serialize.StringToBrush(value); }
        }

        [Display(Name = "FVG alcista", Order = 8, GroupName = "17. Gráfico · colores")]
        [XmlIgnore]
        public Brush ColFvgAlcista { get; set; }

        [Browsable(false)]
        public string ColFvgAlcistaSerializable
        {
            get { return Serialize.BrushToString(ColFvgAlcista); }
            set { ColFvgAlcista = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "FVG bajista", Order = 9, GroupName = "17. Gráfico · colores")]
        public Brush ColFvgBajista { get; set; }

        [Browsable(false)]
        public string ColFvgBajistaSerializable
        {
            get { return Serialize.BrushToString(ColFvgBajista); }
            set { ColFvgBajista = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Zona institucional A", Order = 10, GroupName = "17. Gráfico · colores")]
        public Brush ColZonaA { get; set; }

        [Browsable(false)]
        public string ColZonaASerializable
        {
            get { return Serialize.BrushToString(ColZonaA); }
            set { ColZonaA = Serialize.StringToBrush(value); }
        }

        [Display(Name = "Zona institucional B", Order = 11, GroupName = "17. Gráfico · colores")]
        [XmlIgnore]
        public Brush ColZonaB { get; set; }

        [Browsable(false)]
        public string ColZonaBSerializable
        {
            get { return Serialize.BrushToString(ColZonaB); }
            set { ColZonaB = Serialize.StringToBrush(value); }
        }

        [Display(Name = "Zona institucional C", Order = 12, GroupName = "17. Gráfico · colores")]
        [XmlIgnore]
        public Brush ColZonaC { get; set; }

        [Browsable(false)]
        public string ColZonaCSerializable
        {
            get { return Serialize.BrushToString(ColZonaC); }
            set { ColZonaC = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "ANÁLISIS — NO OPERA", Order = 13, GroupName = "17. Gráfico · colores")]
        public Brush ColAnalisis { get; set; }

        [Browsable(false)]
        public string ColAnalisisSerializable
        {
            get { return Serialize.BrushToString(ColAnalisis); }
            set { ColAnalisis = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Entrada", Order = 14, GroupName = "17. Gráfico · colores")]
        public Brush ColEntrada { get; set; }

        [Browsable(false)]
        public string ColEntradaSerializable
        {
            get { return Serialize.BrushToString(ColEntrada); }
            set { ColEntrada = Serialize.StringToBrush(value); }
        }

        [Display(Name = "Stop", Order = 15, GroupName = "17. Gráfico · colores")]
        [XmlIgnore]
        public Brush ColStop { get; set; }

        [Browsable(false)]
        public string ColStopSerializable
        {
            get { return Serialize.BrushToString(ColStop); }
            set { ColStop = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Target", Order = 16, GroupName = "17. Gráfico · colores")]
        public Brush ColTarget { get; set; }

        [Browsable(false)]
        public string ColTargetSerializable
        {
            get { return Serialize.BrushToString(ColTarget); }
            set { ColTarget = Serialize.StringToBrush(value); }
        }
        #endregion

        #region Estilo del gráfico
        /// <summary>
        /// Line width in the range 1 to 6.
        /// </summary>
        [Range(1, 6)]
        [Display(Name = "Grosor de línea", Order = 1, GroupName = "18. Gráfico · estilo")]
        public int VisGrosor { get; set; }

        /// <summary>
        /// Zone fill opacity as a percentage, from 2 to 90.
        /// </summary>
        [Display(Name = "Opacidad de las zonas (%)", Order = 2, GroupName = "18. Gráfico · estilo")]
        [Range(2, 90)]
        public int VisOpacidadZonas { get; set; }

        /// <summary>
        /// Text scale as a percentage of normal size, from 60 to 200.
        /// </summary>
        [Display(Name = "Tamaño del texto (%)", Order = 3, GroupName = "18. Gráfico · estilo")]
        [Range(60, 200)]
        public int VisTextoPct { get; set; }

        [Display(Name = "Tipo de línea de los niveles", Order = 4, GroupName = "18. Gráfico · estilo")]
        public MpVisDash VisLineaNiveles { get; set; }

        [Display(Name = "Tipo de línea de lo invalidado", Order = 5, GroupName = "18. Gráfico · estilo")]
        public MpVisDash VisLineaInvalidado { get; set; }
        #endregion

        #region Panel
        /// <summary>
        /// Reads and writes the suitePanelMode field directly. The field is therefore saved and
        /// restored through this public property. The description states that lines, zones and bar
        /// buttons stay visible in every mode.
        /// </summary>
        [Display(Name = "Paneles en el gráfico", Description = "Ninguno (por defecto) = solo una franja de estado: versión, AUTO ON/OFF, posición, CERRAR y SUITE (el panel completo y el RESUMEN están en TalsaTec Suite · Control Center → AUTO) · Compacto = versión, AUTO ON/OFF, posición, beneficio, resultado del día, CERRAR y SUITE · Completo = el panel de siempre. Las líneas, zonas, OR, FVG, fichas, etiquetas y LR1 del gráfico y los botones CERRAR OPERACIÓN / AUTO ON-OFF de la barra se quedan SIEMPRE.", Order = 0, GroupName = "11. Panel")]
        public ScPanelMode PanelesEnGrafico
        {
            get { return suitePanelMode; }
            set { suitePanelMode = value; }
        }
        #endregion

        #region suite-integration
        /// <summary>
        /// Null until SuiteCcRegister succeeds, and null again after SuiteCcUnregister or while
        /// SuiteCcEnsureRegistered re-registers.
        /// </summary>
        public string SuiteInstanceId { get { return ccInfo == null ? null : ccInfo.Id; } }

        #region Clave de chart Auto
        /// <summary>
        /// Public and not XmlIgnore, so the chart key is saved with the strategy. SuiteCk can then
        /// try to reuse it on the next load.
        /// </summary>
        [Browsable(false)]
        public string SuiteChartKey { get; set; }

        /// <summary>
        /// First tries to claim the saved key for this instance. If the key is empty, or TryClaim
        /// returns false, a fresh unique id is generated, claimed and stored back in SuiteChartKey,
        /// so later calls reuse it. Example: when two charts load the same saved key and the first
        /// holds it, the second chart's claim fails and it switches to a new id.
        /// </summary>
        private string SuiteCk()
        {
            string chartKey = SuiteChartKey;
            if (string.IsNullOrEmpty(chartKey) || !ModuleListCache.TryClaim(chartKey, this))
            {
                chartKey = ModuleListCache.NewUniqueId();
                ModuleListCache.TryClaim(chartKey, this);
                SuiteChartKey = chartKey;
            }
            return chartKey;
        }
        #endregion

        #region Registro Control Center de Auto
        /// <summary>
        /// The default overload publishes state and applies visibility immediately after
        /// registering.
        /// </summary>
        private void SuiteCcRegister()
        {
            SuiteCcRegister(true);
        }

        /// <summary>
        /// The publish flag exists for SuiteCcEnsureRegistered. That caller passes false and queues
        /// the publish and visibility steps itself through TriggerCustomEvent.
        /// </summary>
        private void SuiteCcRegister(bool publish)
        {
            try
            {
                // Guard: registers at most once per identity, and never without an account or on a
                // backtest account. A second call while ccInfo is set does nothing.
                if (ccInfo != null || Account == null || IsBacktestAccount())
                    return;
                string barsLabel = BarsPeriod != null
                    ? SuiteLabels.FormatOrderLabel(BarsPeriod.Value, BarsPeriod.BarsPeriodType.ToString())
                    : StringResources.B();
                // The wake callback receives the registered object. The cast lets only a
                // VelneFenAuto be woken, and a null result is ignored.
                ccInfo = CommandTracker.Register(this, ScSuiteModule.Auto, Account.Name,
                    MainInst != null ? MainInst.FullName : StringResources.B(),
                    barsLabel, StringResources.uE() + suiteInst, CcCommands,
                    o =>
                    {
                        VelneFenAuto strategy = o as VelneFenAuto;
                        if (strategy != null)
                            strategy.SuiteCcWake();
                    });
                RecTr(StringResources.avE(), string.Concat(new object[]
                {
                    StringResources.ave(), ccInfo.ShortId,
                    StringResources.avF(), ccInfo.Account,
                    StringResources.avf(), LicenseAliases.AliasGroup(FamilyCatalog.ResolveKnownFamily(ccInfo.Product)),
                    StringResources.avG(), ccInfo.Product,
                    StringResources.avg(), State
                }));
                // The heartbeat starts before the publish check, so registration through
                // SuiteCcEnsureRegistered gets a heartbeat too.
                SuiteHeartbeatStart();
                // Without publish, the method stops here. The caller is then responsible for
                // SuiteCcPublish and SuiteVisApply.
                if (!publish)
                    return;
                SuiteCcPublish(true);
                SuiteVisApply(true);
            }
            catch (Exception ex)
            {
                // The print is wrapped on its own so that a failure while reporting can't escape
                // registration. Only the exception type name is printed.
                try
                {
                    Print(StringResources.avH() + ex.GetType().Name + StringResources.avh());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failure releasing the chart key or the registry
        /// entry doesn't skip stopping the timer or removing the tracker entry.
        /// </summary>
        private void SuiteCcUnregister()
        {
            try
            {
                ModuleListCache.Release(SuiteChartKey, this);
            }
            catch
            {
            }
            try
            {
                ChartRegistry.RemoveOwner(this);
            }
            catch
            {
            }
            try
            {
                // The timer is stopped before ccInfo is cleared. A tick that is already running
                // also checks ccInfo for null and returns.
                SuiteHeartbeatStop();
                // ccInfo is copied to a local and then cleared, so any callback reading the field
                // afterwards sees the strategy as unregistered. The copy still supplies the id and
                // the trace fields.
                ScanIdentity info = ccInfo;
                ccInfo = null;
                if (info != null)
                {
                    CommandTracker.Unregister(info.Id);
                    RecTr(StringResources.avI(), string.Concat(new object[]
                    {
                        StringResources.ave(), info.ShortId,
                        StringResources.avF(), info.Account,
                        StringResources.avG(), info.Product,
                        StringResources.avg(), State
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing if a timer already exists. When SuiteCcEnsureRegistered re-registers, the
        /// existing timer keeps running and simply picks up the new ccInfo. The first tick comes
        /// after 5000 ms, then one every 5000 ms.
        /// </summary>
        private void SuiteHeartbeatStart()
        {
            try
            {
                if (ccBeat != null)
                    return;
                ccBeat = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        // The field is read once into a local so that an unregister racing with
                        // this tick can't change it halfway through.
                        ScanIdentity info = ccInfo;
                        if (info == null)
                            return;
                        // Every tick refreshes the tracker entry, but the detailed trace below is
                        // throttled.
                        CommandTracker.Touch(info.Id);
                        DateTime now = DateTime.UtcNow;
                        // A trace is written only when at least five minutes have passed since the
                        // previous one. Example: a tick 4.9 minutes after the last trace returns
                        // here, while a tick at 5.0 minutes writes the trace and resets
                        // ccBeatTraceUtc.
                        if ((now - ccBeatTraceUtc).TotalMinutes < 5d)
                            return;
                        ccBeatTraceUtc = now;
                        ScanSession snapshot = CommandTracker.GetSnapshot(info.Id);
                        // Only an explicit true approval selects the first text. A missing
                        // snapshot, a missing report or any other value selects the second.
                        string reportText = snapshot != null && snapshot.Report != null && snapshot.Report.IsApproved == true
                            ? StringResources.aDe()
                            : StringResources.acG();
                        // Three cases: no snapshot, a cancelled session, or neither. For a
                        // cancelled session the score is appended when it isn't NaN. The int cast
                        // truncates it, so 7.9 shows as 7.
                        string sessionText = snapshot == null
                            ? StringResources.Ce()
                            : snapshot.IsCancelled
                                ? StringResources.BcH() + (double.IsNaN(snapshot.MaxScore)
                                    ? StringResources.B()
                                    : string.Concat(StringResources.Bs(), (int)snapshot.MaxScore, StringResources.Bch()))
                                : StringResources.Bcg();
                        RecTr(StringResources.BcF(), string.Concat(new object[]
                        {
                            StringResources.ave(), info.ShortId,
                            StringResources.avF(), info.Account,
                            StringResources.avG(), info.Product,
                            StringResources.avg(), State,
                            StringResources.Bcf(), reportText,
                            StringResources.BcG(), sessionText
                        }));
                    }
                    catch
                    {
                    }
                }, null, 5000, 5000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The field is swapped to null before disposal, so a later SuiteHeartbeatStart sees no
        /// timer and creates a new one.
        /// </summary>
        private void SuiteHeartbeatStop()
        {
            try
            {
                System.Threading.Timer timer = ccBeat;
                ccBeat = null;
                if (timer != null)
                    timer.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public entry point that returns the instance id. It re-registers only in Transition,
        /// Realtime or Terminated. In any other state it returns the current id unchanged.
        /// </summary>
        public string SuiteCcEnsureRegistered()
        {
            try
            {
                if (State != State.Transition && State != State.Realtime && State != State.Terminated)
                    return SuiteInstanceId;
                ScanIdentity info = ccInfo;
                // Already registered, and the tracker still holds a snapshot for the id, so
                // nothing needs doing.
                if (info != null && CommandTracker.GetSnapshot(info.Id) != null)
                    return info.Id;
                RecTr(StringResources.avi(), string.Concat(new object[]
                {
                    StringResources.ave(), info != null ? info.ShortId : StringResources.It(),
                    StringResources.avF(), MainInst != null ? MainInst.FullName : StringResources.Ce(),
                    StringResources.avG(), Account != null ? Account.Name : StringResources.Ce(),
                    StringResources.avg(), State,
                    StringResources.avJ()
                }));
                // ccInfo is cleared so that the guard in SuiteCcRegister lets a new registration
                // through. The old id isn't unregistered here.
                ccInfo = null;
                SuiteCcRegister(false);
                try
                {
                    // Publishing and visibility are queued to run through the strategy's event
                    // handling rather than directly on the calling thread.
                    TriggerCustomEvent(o =>
                    {
                        SuiteCcPublish(true);
                        SuiteVisApply(true);
                    }, null);
                }
                catch
                {
                }
                // Returns the new id, or null if the registration guard or an exception prevented
                // registration.
                return SuiteInstanceId;
            }
            catch
            {
                return SuiteInstanceId;
            }
        }

        /// <summary>
        /// Called from the tracker's callback. It does nothing when unregistered or finalized. It
        /// queues two separate custom events: command draining followed by the license check, then
        /// a non-forced visibility refresh.
        /// </summary>
        private void SuiteCcWake()
        {
            try
            {
                if (ccInfo == null || State == State.Finalized)
                    return;
                TriggerCustomEvent(o =>
                {
                    SuiteCcDrain();
                    SuiteLicWake();
                }, null);
                TriggerCustomEvent(o =>
                {
                    SuiteVisApply(false);
                }, null);
            }
            catch
            {
            }
        }
        #endregion

        #region visual-layer
        /// <summary>
        /// Prefers the product recorded at registration. Before registration it falls back to the
        /// main instrument's full name.
        /// </summary>
        private string SuiteVisInstrument
        {
            get
            {
                ScanIdentity info = ccInfo;
                if (info == null)
                    return MainInst == null ? StringResources.B() : MainInst.FullName;
                return info.Product;
            }
        }

        /// <summary>
        /// A key is visible only if both the suite filter and SkinAllow permit it.
        /// </summary>
        private bool VisOn(string key)
        {
            return suiteVis.IsVisible(key) && SkinAllow(key);
        }

        /// <summary>
        /// Reloads user settings, makes sure the chart key is claimed, fetches the current filter
        /// and records this instance as the origin. Drawing and invalidation then depend on whether
        /// the filter's timestamp changed or a redraw is forced.
        /// </summary>
        private void SuiteVisApply(bool force)
        {
            try
            {
                UserSettings.Load();
                string chartKey = SuiteCk();
                string instrument = SuiteVisInstrument;
                SymbolFilter filter = ModuleListCache.GetPathSet(ScSuiteModule.Auto, instrument, chartKey);
                ModuleListCache.SetOrigin(SuiteInstanceId, ScSuiteModule.Auto, instrument, chartKey);
                try
                {
                    // The predicate reads the suiteVis field each time it is called, not the local
                    // filter. Later filter changes are therefore seen by the registry without
                    // registering again.
                    ChartRegistry.RegisterChart(this, ChartControl, ScSuiteModule.Auto, instrument, chartKey, SuiteInstanceId,
                        k => suiteVis.IsVisible(k));
                }
                catch
                {
                }
                // A change is detected by comparing timestamps. suiteVis is assigned before
                // SuiteVisDraw runs, because VisOn reads that field.
                bool changed = filter.Timestamp != suiteVisSeen;
                suiteVis = filter;
                suiteVisSeen = filter.Timestamp;
                // A forced call redraws even when the timestamp is unchanged, but only a real
                // change invalidates the chart.
                if (changed || force)
                    SuiteVisDraw();
                if (changed)
                    InvalidateChart();
            }
            catch
            {
            }
        }

        /// <summary>
        /// WPF visuals must be touched on their dispatcher thread, so the repaint is posted
        /// asynchronously. When there is no chart control, nothing happens.
        /// </summary>
        private void InvalidateChart()
        {
            try
            {
                if (ChartControl != null)
                {
                    ChartControl.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            ChartControl.InvalidateVisual();
                        }
                        catch
                        {
                        }
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks a snapshot of the drawn objects so changes to the collection can't break the loop.
        /// Tools whose tag resolves to no module name are left unchanged. IsVisible is written only
        /// when its value actually differs.
        /// </summary>
        private void SuiteVisDraw()
        {
            try
            {
                foreach (IDrawingTool drawObject in DrawObjects.ToList())
                {
                    DrawingTool tool = drawObject as DrawingTool;
                    if (tool == null)
                        continue;
                    string key = ModuleCatalog.ResolveModuleName(ScSuiteModule.Auto, tool.Tag);
                    if (key == null)
                        continue;
                    bool visible = VisOn(key);
                    if (tool.IsVisible != visible)
                        tool.IsVisible = visible;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exposes the last seen filter timestamp through an explicit int cast.
        /// </summary>
        internal int T_VisVersion { get { return (int)suiteVisSeen; } }
        #endregion

        #region Estado vivo Auto
        /// <summary>
        /// Acts only when LicenseManager.Seq has moved since the last check. If auto is null it
        /// returns without recording the sequence, so a later wake tries again. A change in license
        /// state is logged, and the panel, published state and chart are refreshed.
        /// </summary>
        private void SuiteLicWake()
        {
            try
            {
                long seq = LicenseManager.Seq;
                if (seq == licSeqSeen || auto == null)
                    return;
                licSeqSeen = seq;
                bool wasLicensed = licensed;
                SuiteLicRead();
                if (wasLicensed != licensed)
                    Log(StringResources.XO(), licensed ? StringResources.avK() : StringResources.avj());
                if (last != null)
                    UpdatePanel(last, IsSimAccount());
                SuiteCcPublish(true);
                InvalidateChart();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cheap PendingCount check skips processing when nothing is queued. State is
        /// republished only when ProcessPending reports at least one command handled.
        /// </summary>
        private void SuiteCcDrain()
        {
            try
            {
                ScanIdentity info = ccInfo;
                if (info == null || CommandTracker.PendingCount(info.Id) == 0)
                    return;
                if (CommandTracker.ProcessPending(info.Id, SuiteCcExec) > 0)
                    SuiteCcPublish(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs one tracker command and returns its outcome. A null auto fails every command. On
        /// and off requests that match the current state are counted in AutoIgnored and reported as
        /// successes. Otherwise the state is changed and then re-read through AutoShown, so a
        /// switch that didn't take effect is reported as a failure.
        /// </summary>
        private ValidationResult SuiteCcExec(CommandRecord command)
        {
            if (auto == null)
                return ValidationResult.Failure(StringResources.avk());
            ValidationResult result;
            switch (command.Kind)
            {
                case ScSuiteCommandKind.AutoOn:
                    if (AutoShown())
                    {
                        AutoIgnored++;
                        result = ValidationResult.Success(StringResources.avL());
                    }
                    else
                    {
                        SetAuto(true, StringResources.aev());
                        result = AutoShown() ? ValidationResult.Success(StringResources.Tl()) : ValidationResult.Failure(StringResources.avl());
                    }
                    break;
                case ScSuiteCommandKind.AutoOff:
                    if (!AutoShown())
                    {
                        AutoIgnored++;
                        result = ValidationResult.Success(StringResources.avM());
                    }
                    else
                    {
                        SetAuto(false, StringResources.aev());
                        result = !AutoShown() ? ValidationResult.Success(StringResources.avN()) : ValidationResult.Failure(StringResources.avm());
                    }
                    break;
                case ScSuiteCommandKind.ClosePosition:
                    result = SuiteCcClose();
                    break;
                // Switches automation off first. If it is still on, the command fails without
                // closing anything. Otherwise the close runs, and its message is appended to a
                // text that depends on whether automation had been on.
                case ScSuiteCommandKind.StopAutomation:
                    bool wasOn = AutoShown();
                    if (wasOn)
                        SetAuto(false, StringResources.aev());
                    if (AutoShown())
                    {
                        result = ValidationResult.Failure(StringResources.avn());
                    }
                    else
                    {
                        ValidationResult closeResult = SuiteCcClose();
                        result = ValidationResult.Success((wasOn ? StringResources.TM() : StringResources.avO()) + StringResources.a() + closeResult.Message);
                    }
                    break;
                default:
                    result = ValidationResult.Failure(StringResources.avo());
                    break;
            }
            // The command id is cut to its first eight characters. Math.Min keeps shorter ids
            // whole, so "abc" is logged as "abc" instead of throwing.
            Log(StringResources.avP(), SuiteLabels.CommandName(command.Kind) + StringResources.Uz()
                + command.Id.Substring(0, Math.Min(8, command.Id.Length)) + StringResources.a()
                + (result.IsSuccess ? StringResources.To() : StringResources.TP()) + StringResources.a() + result.Message);
            return result;
        }

        /// <summary>
        /// Counts as open when there are live entries, a working entry order or open trades in
        /// auto. With none of these, it succeeds without calling ClientClose.
        /// </summary>
        private ValidationResult SuiteCcClose()
        {
            // The count is captured before ClientClose, so the message reports how many live
            // entries existed when the request arrived.
            int liveCount = live.Count;
            bool anyOpen = liveCount > 0 || AnyEntryWorking() || auto.OpenTrades.Count > 0;
            if (!anyOpen)
                return ValidationResult.Success(StringResources.avp());
            ClientClose();
            // Adds a plural suffix when the count is above one. For example, 3 live entries get
            // the suffix and 1 gets none.
            return ValidationResult.Success(StringResources.avQ() + (liveCount > 0
                ? string.Concat(new object[] { StringResources.aM(), liveCount, StringResources.avR(), liveCount > 1 ? StringResources.avr() : StringResources.B(), StringResources.aN() })
                : StringResources.avq()));
        }

        /// <summary>
        /// Tags trace lines with the instance label and short id when registered, and with a fixed
        /// text otherwise. Any failure while writing is swallowed.
        /// </summary>
        private void SuiteCcLog(string kind, string text)
        {
            try
            {
                ScanIdentity info = ccInfo;
                TraceLog.Write(StringResources.TL(), info != null ? info.Label + StringResources.ue() + info.ShortId : StringResources.afH(), kind, text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a panel color code to a tracker color index. Positive values give 1 and -9 gives 0.
        /// Because positives are already handled, the &gt;= 0 test only catches 0, which gives 2.
        /// Every other negative gives 3. Examples: 5→1, 0→2, -9→0, -1→3.
        /// </summary>
        private static int CcColor(int panelColor)
        {
            if (panelColor > 0)
                return 1;
            if (panelColor == -9)
                return 0;
            if (panelColor >= 0)
                return 2;
            return 3;
        }

        /// <summary>
        /// Compares the style with fixed resource texts. Two different texts both map to 3, and any
        /// unmatched style, null included, maps to 0.
        /// </summary>
        private static int CcStyleColor(string style)
        {
            if (style == StringResources.bD())
                return 1;
            if (style == StringResources.bc() || style == StringResources.QF())
                return 3;
            if (style == StringResources.amT())
                return 2;
            if (style == StringResources.amf())
                return 4;
            return 0;
        }

        /// <summary>
        /// Formats the license description from LicenseInfo and licId through LicenseManager.
        /// </summary>
        private string CcLicense()
        {
            return LicenseManager.Describe(LicenseInfo, licId);
        }

        /// <summary>
        /// With no account or connection, or on any exception, the method returns a fallback text.
        /// A disconnected status gets its own text, and any other status is shown as its upper-case
        /// name. The connection options name is appended when present.
        /// </summary>
        private string CcConnection()
        {
            try
            {
                Connection connection = Account != null ? Account.Connection : null;
                if (connection == null)
                    return StringResources.It();
                return (connection.Status == ConnectionStatus.Disconnected ? StringResources.acn() : connection.Status.ToString().ToUpperInvariant())
                    + (connection.Options != null ? StringResources.a() + connection.Options.Name : StringResources.B());
            }
            catch
            {
                return StringResources.It();
            }
        }
        #endregion
        #endregion
    }
}
