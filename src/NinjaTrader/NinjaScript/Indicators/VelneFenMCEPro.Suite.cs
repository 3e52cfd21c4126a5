using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using VelneFenLib.MCEPro;
using App.Protection;
using Licensing2;
using Overlays;
using Resources;
using ValidationResult = App.Protection.ValidationResult;
using RectangleF = SharpDX.RectangleF;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region Control Center de la suite
        /// <summary>
        /// Backed by suitePanelMode, so setting it changes the field the panel code reads.
        /// </summary>
        [Display(Name = "Paneles en el gráfico", Order = 0, GroupName = "36. Estilo · Panel flotante")]
        public ScPanelMode PanelesEnGrafico { get { return suitePanelMode; } set { suitePanelMode = value; } }

        [Browsable(false)]
        public string SuiteChartKey { get; set; }

        private static readonly ScSuiteCommandKind[] CcCommands = { ScSuiteCommandKind.CloseAll };

        public string SuiteInstanceId { get { ScanIdentity inf = ccInfo; return inf == null ? null : inf.Id; } }

        /// <summary>
        /// Registers this chart with the Control Center once. The only remote command it accepts
        /// is the emergency stop's CloseAll, which closes its position; its other orders go out
        /// only by an explicit action on the panel.
        /// </summary>
        private void SuiteCcRegister()
        {
            try
            {
                if (ccInfo != null) return;
                string tf = BarsPeriod != null ? SuiteLabels.FormatOrderLabel(BarsPeriod.Value, BarsPeriod.BarsPeriodType.ToString()) : StringResources.B();
                ccInfo = CommandTracker.Register(this, ScSuiteModule.MCEPro, acctName ?? StringResources.B(), Instrument != null ? Instrument.FullName : StringResources.B(), tf, StringResources.B(), CcCommands,
                    o => { var m = o as VelneFenMCEPro; if (m != null) m.SuiteCcWake(); });
                ccLastAcct = acctName ?? StringResources.B();
                SuiteVisApply(true);
            }
            catch { }
        }

        /// <summary>
        /// Each step has its own try, so one failure does not stop the rest of the cleanup.
        /// </summary>
        private void SuiteCcUnregister()
        {
            try { ModuleListCache.Release(SuiteChartKey, this); } catch { }
            try { ChartRegistry.RemoveOwner(this); } catch { }
            try { ScanIdentity inf = ccInfo; ccInfo = null; if (inf != null) CommandTracker.Unregister(inf.Id); } catch { }
        }

        /// <summary>
        /// Called from the tracker callback: the licence re-read, the visibility filter and the
        /// pending commands are queued onto the indicator's event thread.
        /// </summary>
        private void SuiteCcWake()
        {
            try
            {
                if (ccInfo == null || State == State.Terminated) return;
                licWake = true;
                suiteVisDirty = true;
                TriggerCustomEvent(OnSuiteVisChanged, null);
                TriggerCustomEvent(o => DrainSuiteCc(), null);
            }
            catch { }
        }

        /// <summary>
        /// Status is republished only if at least one command was processed.
        /// </summary>
        private void SuiteCcDrain()
        {
            try
            {
                ScanIdentity inf = ccInfo;
                if (inf == null || CommandTracker.PendingCount(inf.Id) == 0) return;
                if (CommandTracker.ProcessPending(inf.Id, SuiteCcExec) > 0) SuiteCcView();
            }
            catch { }
        }

        /// <summary>
        /// CloseAll runs the order panel's close-all under the model lock, as a panel command
        /// does. The emergency stop was confirmed in the settings window, so the panel's two-step
        /// confirmation is armed and confirmed at once. Any other command is refused.
        /// </summary>
        private ValidationResult SuiteCcExec(CommandRecord c)
        {
            if (c.Kind != ScSuiteCommandKind.CloseAll || Controller == null) return ValidationResult.Failure(StringResources.avo());
            bool closed;
            lock (model.SyncRoot) { adapter.DispatchEvents(); closed = Controller.CloseAllPositions() || Controller.CloseAllPositions(); adapter.DispatchEvents(); }
            return closed ? ValidationResult.Success(Controller.StatusMessage) : ValidationResult.Failure(Controller.StatusMessage);
        }

        /// <summary>
        /// Runs on each primary bar. Without the manual panel nothing else publishes, so the
        /// report is refreshed here when the account or status changed, or every 5 seconds.
        /// </summary>
        private void SuiteCcIdle()
        {
            ScanIdentity inf = ccInfo;
            if (inf == null) return;
            DateTime utc = DateTime.UtcNow;
            string acc = acctName ?? StringResources.B();
            string msg = Controller != null ? Controller.StatusMessage ?? StringResources.B() : StringResources.B();
            if (acc != ccLastAcct)
            {
                try { CommandTracker.UpdateDetails(inf.Id, Instrument != null ? Instrument.FullName : StringResources.B(), acc); } catch { }
                ccLastAcct = acc;
            }
            else if (panel != null || (msg == ccLastMsg && (utc - ccLastIdleUtc).TotalSeconds < 5d)) return;
            ccLastIdleUtc = utc; ccLastMsg = msg;
            SuiteCcDrain();
            SuiteCcView();
        }

        /// <summary>
        /// Builds the panel's view and publishes it with the analysis and context sections to the
        /// Control Center; the panel shows the view it returns.
        /// </summary>
        private OverlayLabels SuiteCcView()
        {
            OverlayLabels v = BuildView();
            ScanIdentity inf = ccInfo;
            if (inf == null) return v;
            try
            {
                string[] strip = StripTexts();
                var b = new ScanReportBuilder(inf.Id, ScSuiteModule.MCEPro) { Owner = Instrument != null ? Instrument.FullName : StringResources.B(), Location = inf.Variant, IsArchived = State == State.Realtime };
                b.Region = strip[0];
                b.Level = CcColor(v.StatusColor);
                b.Notes = v.StatusText;
                b.Category = Licensing2.LicenseManager.Describe(license, licSrc);
                b.Destination = strip[1].Length > 0 ? strip[1] : v.StatusText;
                CcAnalysis(b);
                Mce2VistaSections(b, v);
                Mce23Cc(b);
                CommandTracker.ApplyHeartbeat(b.Build());
            }
            catch { }
            return v;
        }
        #endregion

        #region Visibilidad de marcas según la suite
        private string SuiteCk()
        {
            string ck = SuiteChartKey;
            // A missing key, or one already claimed by another instance, is replaced by a new one.
            if (string.IsNullOrEmpty(ck) || !ModuleListCache.TryClaim(ck, this)) { ck = ModuleListCache.NewUniqueId(); ModuleListCache.TryClaim(ck, this); SuiteChartKey = ck; }
            return ck;
        }

        private string SuiteVisInstrument
        {
            get { ScanIdentity inf = ccInfo; if (inf != null) return inf.Product; return Instrument != null ? Instrument.FullName : StringResources.B(); }
        }

        /// <summary>
        /// Reloads the suite settings and this chart's filter; drawings are refreshed only when
        /// the filter's timestamp moved, when forced, or while something is hidden.
        /// </summary>
        private void SuiteVisApply(bool force)
        {
            try
            {
                UserSettings.Load();
                string ck = SuiteCk();
                string instr = SuiteVisInstrument;
                SymbolFilter st = ModuleListCache.GetPathSet(ScSuiteModule.MCEPro, instr, ck);
                ModuleListCache.SetOrigin(SuiteInstanceId, ScSuiteModule.MCEPro, instr, ck);
                try { ChartRegistry.RegisterChart(this, ChartControl, ScSuiteModule.MCEPro, instr, ck, SuiteInstanceId, k => suiteVis.IsVisible(k)); } catch { }
                bool changed = st.Timestamp != suiteVisSeen; suiteVis = st; suiteVisSeen = st.Timestamp; suiteVisDirty = false;
                if (changed || force || st.AnyHidden) SuiteVisDraw();
                if (changed) ForceRefresh();
            }
            catch { }
        }

        private void SuiteVisDraw()
        {
            try
            {
                foreach (IDrawingTool draw in DrawObjects.ToList())
                {
                    DrawingTool dt = draw as DrawingTool;
                    if (dt == null) continue;
                    string key = ModuleCatalog.ResolveModuleName(ScSuiteModule.MCEPro, dt.Tag); if (key == null) continue;
                    bool show = VisOn(key); if (dt.IsVisible != show) dt.IsVisible = show;
                }
            }
            catch { }
        }

        private bool VisOn(string key) { return suiteVis.IsVisible(key) && SkinAllow(key); }

        /// <summary>
        /// Help text for an element the Control Center can switch off: the name it carries there.
        /// </summary>
        private string VisEsOff(string key)
        {
            foreach (ModuleEntry e in ModuleCatalog.GetEntries(ScSuiteModule.MCEPro)) if (e.Id == key) return e.DisplayName;
            return key;
        }

        /// <summary>The analysis panel is drawn on the chart unless the panels live only in the Control Center.</summary>
        private bool SuiteShowAnalysis { get { return suitePanelMode != ScPanelMode.Ninguno; } }

        /// <summary>The detail boxes are drawn only with the full panel.</summary>
        private bool SuiteShowBoxes { get { return suitePanelMode == ScPanelMode.Completo; } }
        #endregion

        #region Cuadros (detalles, por qué, mapa)
        /// <summary>Account figures of the summary, tagged with the account they were read for.</summary>
        private void B9AccountFigures(OverlayLabels v)
        {
            T_FiguresAccount = acctName ?? StringResources.B();
            if (!double.IsNaN(cashValue)) v.TotalsNote = StringResources.Separator() + Trading.NumberFormat.FormatRounded(cashValue);
        }

        /// <summary>Takes the flags back from prefs once a box command has been applied.</summary>
        private void B9AfterBox()
        {
            detallesVisibles = prefs.Boxes.IsOpen(StringResources.YL());
            porQueVisible = prefs.Boxes.IsOpen(StringResources.bAu());
        }

        /// <summary>The box rects are rebuilt each frame, so clicks never land on a box not drawn.</summary>
        private void B9ResetRects()
        {
            detRect = detHeadRect = porQueRect = new RectangleF(0f, 0f, 0f, 0f);
        }

        private bool B9MapOpen() { return prefs.Boxes.IsNotClosed(StringResources.bAV()); }

        /// <summary>
        /// Close buttons of the details and "why" boxes, drawn regardless of licence state on the
        /// boxes drawn in this frame.
        /// </summary>
        private void RenderB9X()
        {
            float s = Math.Max(0.85f, uiScale);
            B9X(detRect, StringResources.bHY() + StringResources.BMt(), s);
            B9X(porQueRect, StringResources.bHy() + StringResources.BMt(), s);
        }

        private void B9X(RectangleF r, string cmd, float s)
        {
            if (r.Width <= 0 || RenderTarget == null) return;
            float w = 16 * s, x = r.X + r.Width - w - 6 * s, y = r.Y + 5 * s;
            B7Fill(x, y, w, w, 3 * s, GetSolidBrush(0.22f, 0.23f, 0.27f, 1f));
            var pen = GetSolidBrush(0.62f, 0.65f, 0.7f, 1f);
            RenderTarget.DrawLine(new SharpDX.Vector2(x + 4 * s, y + 4 * s), new SharpDX.Vector2(x + w - 4 * s, y + w - 4 * s), pen, 1.5f * s);
            RenderTarget.DrawLine(new SharpDX.Vector2(x + w - 4 * s, y + 4 * s), new SharpDX.Vector2(x + 4 * s, y + w - 4 * s), pen, 1.5f * s);
            B7Hit2(x, y, w, w, cmd);
        }
        #endregion

        #region Formato de las líneas del informe
        private static string Nz(string s) { return s ?? StringResources.B(); }

        private static string R2(double x) { return double.IsNaN(x) ? StringResources.It() : x.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>Line tone of a direction: 1 up, 3 down, 0 none.</summary>
        private static int Dc(int dir) { return dir > 0 ? 1 : dir < 0 ? 3 : 0; }

        /// <summary>Tone of a reading against the trade direction: 1 in favour, 3 against, 2 undecided.</summary>
        private static int Fav(int side, int dir) { return side == 0 || dir == 0 ? 2 : side == dir ? 1 : 3; }

        private static string DirWord(int dir) { return dir > 0 ? StringResources.Ca() : dir < 0 ? StringResources.BBB() : StringResources.Ii(); }

        /// <summary>Line tone of a panel colour: green, yellow, red, or muted.</summary>
        private static int CcColor(MpOverlayColor c)
        {
            if (c == MpOverlayColor.Allowed || c == MpOverlayColor.Protected) return 1;
            if (c == MpOverlayColor.NearLimit) return 2;
            if (c == MpOverlayColor.Blocked || c == MpOverlayColor.Stop) return 3;
            if (c == MpOverlayColor.Muted) return 5;
            return 0;
        }
        #endregion
    }
}
