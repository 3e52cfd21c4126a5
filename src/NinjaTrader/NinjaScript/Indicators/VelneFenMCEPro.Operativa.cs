/*
 * Sets up one trading engine per account and instrument, feeds it from NinjaTrader bar and
 * market-data events, and tears it down again. SetupOperativa builds the pieces in a fixed order,
 * each taking the one before it: account gateway, PositionManager core, OrderLine model,
 * OrderPanel controller, then the chart overlay, whose clicks call back into the core. Reconcile
 * reloads the saved journal and account snapshot into the core. Price and bar updates flow into
 * Tick or OnSourceBar, which take opLock and then model.SyncRoot. OnMceProDecision takes the same
 * two locks in the same order. TeardownOperativa unhooks the gateway, flushes buffered IO and
 * releases the per-account registry key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.MCEPro;
using AccountBridge;
using Overlays;
using Trading;
using LicenseManager = global::Licensing2.LicenseManager;
using OrderRecord = global::Trading.OrderRecord;
using Trading2;
using Trading3;
using Licensing;
using Licensing2;
using App.Protection;
using Resources;
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        // ================================================================
        // OPERATIVA Y SUBSISTEMAS DEL MOTOR (setup, teardown, MCE, bares, render, ticks)
        // ================================================================

        #region Operativa (lifecycle del motor)

        // Construcción de la operativa (puente de cuenta, núcleo, overlay).
        private void SetupOperativa(string name)
        {
            // Working folder for the journal and audit files. A failure to create it is ignored,
            // and the path is still used for journalPath and auditDir further down.
            string e = Path.Combine(Globals.UserDataDir, StringResources.DataFolder(), StringResources.SuiteFolder(), StringResources.ProductFolder(), StringResources.OperativaFolder());
            try { Directory.CreateDirectory(e); } catch { }
            // FindAccount may return null. acctName then falls back to the empty text, and
            // cashValue stays NaN until the gateway reports a value.
            acct = FindAccount(name); acctName = acct != null ? acct.Name : StringResources.EmptyText(); cashValue = double.NaN;
            // The gateway is disabled when the account name contains the SymbolRules marker. A
            // disabled gateway skips registry locking and is never hooked at the end of setup.
            adapter = new AccountGateway(acct)
            {
                IsDisabled = SymbolRules.ContainsMarker(acctName),
                MessageHandler = m => Print(StringResources.LogPrefix() + m),
                OrderEntrySource = OrderEntry.Manual,
                TracksPositions = true
            };
            // The provider reads the acctName field each time it is called, not the value it had
            // at setup.
            adapter.AccountNameProvider = () => acctName;
            adapter.OrderValidator = B7PreSubmit;
            // Account updates only raise the acctEvent flag. No work is done inside the gateway
            // callback.
            adapter.UpdateCallback = () => acctEvent = true;
            adapter.OnCashValueChanged = v => cashValue = v;
            // Instancia única por cuenta e instrumento.
            instanceBlock = null; lockKey = null;
            if (acct != null)
            {
                // One instance per account and instrument. If another owner already holds the key,
                // the block message halts the gateway and lockKey is cleared, so teardown never
                // unregisters a key this instance does not own.
                lockKey = KeyRegistry.BuildKey(acctName, mainName);
                if (!adapter.IsDisabled && !KeyRegistry.TryRegister(lockKey, lockOwner, out string other))
                { instanceBlock = StringResources.InstanceBlockedPrefix() + SymbolRules.Normalize(acctName) + StringResources.InstanceBlockedSuffix(); adapter.HaltReason = instanceBlock; lockKey = null; }
            }
            else adapter.HaltReason = StringResources.NoAccountGate();
            core = new PositionManager(adapter);
            core.SessionId = PositionManager.MakeId(StringResources.SessionTag());
            // The ledger session tag is the first four characters of lockOwner.
            core.Ledger.sessionTag = lockOwner.Substring(0, 4);
            // Capital is the smaller of the per-trade and daily loss limits. For example, 500 per
            // trade and 1000 per day gives 500.
            core.Exposure.Capital = Math.Min(RiesgoMaxOperacionUSD, PerdidaMaxDiariaUSD);
            core.Orders.HedgeRatio = 3;
            // The main instrument is resolved again when it is missing or its master name no
            // longer matches mainName.
            if (mainInstr == null || mainInstr.MasterInstrument == null || mainInstr.MasterInstrument.Name != mainName) mainInstr = MainInstr();
            adapter.RegisterInstrument(mainName, mainInstr);
            // The second series instrument is registered only when a second bar series exists. Any
            // exception is swallowed and otherInstr keeps its previous value.
            if (bipOther > 0) try { otherInstr = BarsArray[bipOther].Instrument; adapter.RegisterInstrument(otherInstr.MasterInstrument.Name, otherInstr); } catch { }
            string cq = SymbolAliases.GetPrimary(mainName), mq = SymbolAliases.GetSecondary(mainName);
            // Each leg takes the main instrument when its alias equals mainName, and otherwise the
            // second series instrument.
            core.Orders.PrimaryLeg = SpecOf(cq, cq == mainName ? mainInstr : otherInstr);
            core.Orders.HedgeLeg = SpecOf(mq, mq == mainName ? mainInstr : otherInstr);
            // A leg is enabled only if the gateway has its symbol registered. An unresolved second
            // series therefore disables that leg.
            core.Orders.HedgeEnabled = adapter.HasInstrument(core.Orders.HedgeLeg.Symbol);
            core.Orders.PrimaryEnabled = adapter.HasInstrument(core.Orders.PrimaryLeg.Symbol);
            model = new OrderLine(core) { StopNote = acctName.Length > 0 ? StringResources.AccountPrefix() + SymbolRules.Normalize(acctName) : StringResources.EmptyText() };
            // Panel settings come from the indicator properties, clamped so that zero or negative
            // inputs become 1. BannerLines is clamped to 0 instead. For example, StopTicks 0 gives
            // SecondLevel 1.
            var cs = new AlertSettings
            {
                Note = mainName,
                Threshold = Math.Max(1, CantidadInicial),
                FirstLevel = Math.Max(1, MaxContratos),
                SecondLevel = Math.Max(1, StopTicks),
                ThirdLevel = Math.Max(1, TargetTicks),
                ShowBanner = TargetActivo,
                BannerLines = Math.Max(0, OffsetTicks),
                ShowAlert = ConfirmarAntesDeEnviar,
                Enabled = PasarAMicrosAuto
            };
            b7AcctClass = AcctClassOf(acctName);
            // On non-simulated accounts the confirmation alert is forced on, whatever
            // ConfirmarAntesDeEnviar says.
            if (AccountClassifier.IsNotSimulated(b7AcctClass)) cs.ShowAlert = true;
            Controller = new OrderPanel(core, model, cs) { PendingText = acctName, SymbolLabel = mainInstr != null ? mainInstr.FullName : mainName, IsActive = false };
            Controller.ScaleActive = true; Controller.ManualConfirmed = PasarAMicrosAuto; Controller.SendReady = true;
            // The sibling symbol is offered only when sibName is set, the other instrument
            // resolved, and the gateway knows the symbol.
            bool siblingEs = sibName != null && otherInstr != null && adapter.HasInstrument(sibName);
            Controller.Candidates.AddRange(SymbolAliases.ListAliases(mainName, siblingEs));
            Controller.Aliases[mainName] = mainInstr != null ? mainInstr.FullName : mainName;
            if (siblingEs) Controller.Aliases[sibName] = otherInstr.FullName;
            // Margins are keyed by the leg symbols resolved above. The cost model must therefore
            // be built after PrimaryLeg and HedgeLeg are set.
            var fp = new CostModel();
            fp.Margins[core.Orders.PrimaryLeg.Symbol] = CosteNQ; fp.Margins[core.Orders.HedgeLeg.Symbol] = CosteMNQ;
            core.Exposure.Costs = fp;
            Controller.RiskGuard.MaxDailyLoss = PerdidaMaxDiariaUSD;
            Controller.RiskGuard.MaxPositionLoss = RiesgoMaxOperacionUSD;
            Controller.RiskGuard.AllowManualEntry = true;
            Controller.RiskGuard.Blocking = false;
            Controller.ScaleSettings.UseFixedTarget = BreakEven;
            Controller.ScaleSettings.FixedTargetTicks = BreakEvenTicks;
            Controller.ScaleSettings.FixedTargetSteps = 1;
            Controller.ScaleSettings.UseLadderTarget = Trailing;
            Controller.ScaleSettings.LadderStepTicks = TrailingActivarTicks;
            Controller.ScaleSettings.LadderSizeTicks = TrailingPasoTicks;
            Controller.AutoTrade.AutoArm = false;
            // Auto is never the starting mode: it is downgraded to Assisted. Every other initial
            // mode is used as given.
            Controller.AutoTrade.SetTradeMode(ModoInicial == MpTradeMode.Auto ? MpTradeMode.Assisted : ModoInicial, StringResources.InitialModeReason());
            Controller.AutoTrade.StatusText = StringResources.EmptyText(); Controller.AutoTrade.LastReason = StringResources.EmptyText();
            Controller.AutoTrade.Generation = 0;
            Controller.AutoTrade.ScalingMode = MpIzeMode.LAB;
            Controller.AutoTrade.AccountPrefixed = SymbolRules.IsPrefixed(acctName);
            Controller.AutoTrade.Replay = false;
            // UTC → hora de Nueva York.
            Controller.AutoTrade.EtConverter = utc => TimeZoneHelper.ConvertToZone(utc, newYorkTimeZone);
            // The built-in entry engine is added only when FuenteMCEPRO is on. Its expiry is at
            // least one minute.
            if (FuenteMCEPRO)
            {
                mceSource = new EntryEngine { ExpiryMinutes = Math.Max(1, MceProCaducidadMin) };
                Controller.AutoTrade.AddEntry(mceSource);
            }
            else mceSource = null;
            // Each type found by FindSources is created through its parameterless constructor. A
            // failing constructor is logged and skipped, and the loop goes on with the next type.
            foreach (Type t in sourceTypes)
            {
                try { var src = (IBarFeed)Activator.CreateInstance(t); Controller.AutoTrade.AddEntry(src); Print(StringResources.SourceLoadedPrefix() + src.SourceId + StringResources.SourceIdSeparator() + t.Name + StringResources.CloseText()); }
                catch (Exception ex) { Print(StringResources.SourceFailedPrefix() + t.Name + StringResources.StatusSeparator() + ex.Message); }
            }
            // The connection options name becomes the symbol display. Null chains and exceptions
            // leave it unset.
            try { if (acct != null && acct.Connection != null && acct.Connection.Options != null) Controller.SymbolDisplay = acct.Connection.Options.Name; } catch { }
            Controller.TradingEnabled = ConnectionOk(acct, true);
            // ApplyGuard needs Controller and adapter, so it runs only after both exist.
            ApplyGuard();
            // One journal file per account and main instrument. Both names pass through Safe
            // before being joined into the file name.
            journalPath = Path.Combine(e, StringResources.JournalPrefix() + Safe(acctName) + StringResources.JournalSeparator() + Safe(mainName) + StringResources.FileExtension()); auditDir = e;
            string aacct = acctName;
            // Rows are only buffered under ioLock, and FlushIo writes them out at teardown. The
            // account name is copied into aacct, so rows keep the name from setup time.
            core.Journal.LineWriter = row => { lock (ioLock) auditBuf.Add(StateKeys.BuildKey(aacct, row)); };
            core.Changed += () => dirty = true;
            overlay = new OverlayRenderer(model) { UiScale = (float)EscalaUI, ShowGroups = MostrarResumen, LabelsOnLeft = MarcaSobreEje, OnError = m => Print(StringResources.LogPrefix() + m) };
            // RiskMultiple falls back to 1.5 when PromedioRRMinimo is zero or negative.
            model.RiskMultiple = PromedioRRMinimo > 0 ? PromedioRRMinimo : 1.5;
            ApplyOverlayStyle();
            // --- clicks: mutan el núcleo, no la UI ---
            overlay.DispatchAction = a => { lock (model.SyncRoot) { adapter.DispatchEvents(); core.RunWithReason(StringResources.PanelOrigin(), a); adapter.DispatchEvents(); } };
            overlay.OnChangeRequested = (req, why) =>
            {
                // Requests without a reason change nothing.
                if (why == null) return;
                lock (model.SyncRoot) Controller.StatusMessage = ValueFormatter.CanonicalName(why);
            };
            overlay.OnTertiaryAction = () => Command(StringResources.TertiaryCommand());
            overlay.OnQuaternaryAction = () => Command(StringResources.QuaternaryCommand());
            overlay.ConfirmScaleFunc = () => { lock (model.SyncRoot) return Controller.EntryArmed; };
            // The price is formatted with the invariant culture, so the command text does not
            // depend on the machine's decimal separator.
            overlay.ApplyScaleValue = px => Command(StringResources.ScalePriceCommand() + px.ToString(StringResources.PriceFormat(), CultureInfo.InvariantCulture), StringResources.PanelOrigin());
            overlay.OnPrimaryAction = () => Command(StringResources.PrimaryCommand(), StringResources.PanelOrigin());
            overlay.OnSecondaryAction = () => Command(StringResources.SecondaryCommand(), StringResources.PanelOrigin());
            // The early returns below leave the gateway unhooked when there is no account, the
            // account is disabled, or another instance holds the key. Only the last path hooks and
            // reads cash.
            reconciled = false; dirty = false;
            if (acct == null) { Print(StringResources.NoAccountMessage()); return; }
            if (adapter.IsDisabled) { Print(StringResources.DisabledAccountMessage()); return; }
            if (instanceBlock != null) { Print(StringResources.InstanceBlockedLogPrefix() + instanceBlock + StringResources.InstanceBlockedLogSuffix()); return; }
            adapter.Hook();
            // A NaN cash value keeps whatever the OnCashValueChanged callback may already have
            // stored.
            double cv = adapter.GetCashValue(); if (!double.IsNaN(cv)) cashValue = cv;
        }

        /// <summary>
        /// Releases resources in reverse order of setup: detach the overlay, stop and unhook the
        /// gateway, flush IO, then free the registry key. IO is flushed only when a core exists and
        /// this instance was not blocked. The overlay reference is kept while terminating.
        /// </summary>
        private void TeardownOperativa(bool terminating)
        {
            try { if (overlay != null) overlay.Detach(); } catch { }
            try { if (adapter != null) { adapter.IsLive = false; adapter.Unhook(); } } catch { }
            if (core != null && instanceBlock == null) FlushIo(true);
            if (lockKey != null) { KeyRegistry.Unregister(lockKey, lockOwner); lockKey = null; }
            if (!terminating) overlay = null;
        }

        /// <summary>
        /// Builds the trade panel and wires its commands, snapshots and refresh timer back into
        /// this class. It runs in full mode only if SetupOperativa has already created the core.
        /// </summary>
        private void SetupPanel()
        {
            // Layout and state files live one level above the operativa folder.
            string e = Path.Combine(Globals.UserDataDir, StringResources.DataFolder(), StringResources.SuiteFolder(), StringResources.ProductFolder());
            panel = new TradePanel
            {
                DefaultPanelWidth = PanelAnchoPx,
                IsFullMode = core != null,
                GroupingEnabled = true,
                ShowModeButtons = true,
                IsLocked = PanelModo == MpPanelModo.Acoplado,
                PreferFloating = PanelModo == MpPanelModo.Ventana,
                WindowCaption = StringResources.PanelCaptionPrefix() + (mainInstr != null ? mainInstr.FullName : StringResources.DefaultInstrument()) + (BarsPeriod != null ? StringResources.ListSeparator() + SuiteLabels.FormatOrderLabel(BarsPeriod.Value, BarsPeriod.BarsPeriodType.ToString()) : StringResources.EmptyText()),
                LayoutFilePath = Path.Combine(e, StringResources.LayoutFilePrefix() + OverlayPlacement.BuildKey(mainInstr != null ? mainInstr.FullName : StringResources.DefaultInstrument(), BarsPeriod != null ? BarsPeriod.ToString() : StringResources.EmptyText()) + StringResources.FileExtension()),
                PanelWidth = LayoutMath.ClampWidth(double.IsNaN(prefs.Threshold) ? PanelAcopladoAncho : prefs.Threshold, 0),
                WidthChanged = w =>
                {
                    // Each width change is saved immediately.
                    prefs.Threshold = w;
                    SavePrefs();
                },
                IsCompact = true,
                Settings = panelLayout,
                SettingsPath = panelLayoutFile,
                FrameOpacity = Math.Max(30, Math.Min(100, PanelManualOpacidad)) / 100.0,
                DefaultSelections = new[] { StringResources.PanelChoice1(), StringResources.PanelChoice2(), StringResources.PanelChoice3(), StringResources.PanelChoice4(), StringResources.PanelChoice5() },
                StatePath = Path.Combine(e, OverlayPlacement.BuildKeyTrimmed(mainInstr != null ? mainInstr.FullName : StringResources.DefaultInstrument(), BarsPeriod != null ? BarsPeriod.ToString() : StringResources.EmptyText())),
                FallbackStatePath = Path.Combine(e, StringResources.FallbackStateFile()),
                ErrorReported = m => Print(StringResources.LogPrefix() + m)
            };
            panel.CommandRequested = c => Command(c);
            panel.SnapshotProvider = SuiteCcView;
            panel.RefreshCompleted = OnUiTimer;
        }

        // Descubre las fuentes de señal disponibles en el ensamblado.
        private void FindSources()
        {
            // The list is rebuilt from scratch on each call, so repeated scans never add
            // duplicates.
            sourceTypes.Clear();
            try
            {
                Type @base = typeof(IBarFeed);
                Type[] types;
                // When some types fail to load, the exception's Types array holds null entries for
                // them. That is why the filter checks t != null.
                try { types = @base.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                // Keeps concrete classes that implement IBarFeed, sit in its namespace and have a
                // public parameterless constructor. EntryEngine is excluded because setup adds it
                // separately when FuenteMCEPRO is on.
                foreach (Type t in types)
                    if (t != null && t.IsClass && !t.IsAbstract && @base.IsAssignableFrom(t) && t.Namespace == @base.Namespace && t != typeof(EntryEngine) && t.GetConstructor(Type.EmptyTypes) != null)
                        sourceTypes.Add(t);
            }
            catch (Exception ex) { Print(StringResources.SourceScanFailed() + ex.Message); }
        }

        /// <summary>
        /// Returns the barsAgo index of the last closed bar on series bip, or -1 when none should
        /// be processed now. When intrabar calculation is active in realtime, only the first tick
        /// of a new bar returns 1, and it needs CurrentBars of at least 2. For example, CurrentBars
        /// 5 on a first tick gives 1, and a mid-bar tick gives -1. Otherwise any existing bar gives
        /// 0.
        /// </summary>
        private int ClosedBarOffset(int bip)
        {
            if (State == State.Realtime && Calculate != Calculate.OnBarClose)
            {
                return IsFirstTickOfBar && CurrentBars[bip] >= 2 ? 1 : -1;
            }
            return CurrentBars[bip] >= 0 ? 0 : -1;
        }

        private void OnSourceBar(int bip, int o)
        {
            // The bar time is converted to New York time before it reaches the entry sources.
            DateTime ts = ToEt(Times[bip][o]);
            double op = Opens[bip][o], hi = Highs[bip][o], lo = Lows[bip][o],
                   cl = Closes[bip][o], vo = Volumes[bip][o];
            // Lock order is opLock, then model.SyncRoot, as in Tick.
            lock (opLock) lock (model.SyncRoot) Controller.AutoTrade.TickEntries(ts, op, hi, lo, cl, vo);
        }

        private void OnMceProDecision(SignalState ev, ExecutionInfo x, SlopeWindow tz)
        {
            // OnB7Bar runs for every decision, before the null checks below.
            OnB7Bar(ev, x, tz);
            // mceSource is read once into a local, so the null check and the order call use the
            // same instance.
            var src = mceSource;
            if (src == null || model == null || x == null || ev == null) return;
            // Orders are armed only in realtime, with the last license check passing and Activar
            // on.
            bool arm = State == State.Realtime && lastLicensed && Activar;
            OrderRecord s;
            lock (opLock) lock (model.SyncRoot) s = src.CreateOrder(ev.EntryDate, x, tz.Quaternary, arm);
            // Logs only sent, confirmed long or short decisions that were armed. A null order logs
            // the source's block reason instead.
            if (x.IsSent && (x.Mode == MpExec.LongConfirmado || x.Mode == MpExec.ShortConfirmado) && arm)
                Print(StringResources.DecisionLogPrefix() + x.Account + (s != null ? StringResources.DecisionOrderPrefix() + s.Description + StringResources.DecisionRatioPrefix() + s.AskPrice.ToString(StringResources.RatioFormat(), CultureInfo.InvariantCulture) + StringResources.CloseText() : StringResources.DecisionSkipPrefix() + src.BlockReason));
        }

        private void ReadLicense()
        {
            ResolveEffectiveLicense(out string op, out string sel);
            // licSeqSeen records LicenseManager.Seq at the time of this read. Validity requires a
            // non-null status in the Valid state.
            var st = SuiteLicStatus(); license = st; licSeqSeen = LicenseManager.Seq; bool v = st != null && st.State == ScLicenseState.Valid;
            // EvaluateRequest fills licensed and liveFeature through out parameters. licReason
            // keeps its returned text for ApplyGuard.
            licReason = ProductAliases.EvaluateRequest(StringResources.SuiteProductCode(), StringResources.ProductModule(), v, st != null ? st.Features : null, out licensed, out liveFeature);
            licInfo = LicenseValidator.Validate(op, sel, st, StringResources.ProductModule());
        }

        // Texto del panel según el estado de la licencia
        private string LicensePanelText()
        {
            ResolveEffectiveLicense(out string op, out string sel);
            // Validates against the cached license from ReadLicense, not a fresh status.
            var i = LicenseValidator.Validate(op, sel, license, StringResources.ProductModule());
            if (i.Code == MpLicCode.Validating)
                return StringResources.ValidatingText();
            if (i.IsLicensed)
                return StringResources.LicensedPanelText();
            // Without a panel the detail text is shown. With a panel only a fixed message is
            // shown.
            return panel == null ? StringResources.UnlicensedPanelPrefix() + i.Detail : StringResources.PanelShownText();
        }

        /// <summary>
        /// Later assignments override earlier ones. A missing account beats an instance block,
        /// which beats the SymbolRules label, which beats the restriction notice. A null result
        /// means trading is not blocked.
        /// </summary>
        private void ApplyGuard()
        {
            if (Controller == null) return;
            string lbl = SymbolRules.Validate(acctName, licensed, PerdidaMaxDiariaUSD, RiesgoMaxOperacionUSD);
            // The license marker is replaced with the validator's detail, or with licReason when
            // that detail is empty.
            if (lbl == StringResources.LicenseIssueMarker()) lbl = StringResources.LicenseIssuePrefix() + (licInfo.Detail.Length > 0 ? licInfo.Detail : licReason);
            if (lbl == null) lbl = LicenseReporter.GetRestrictionNotice(licensed, liveFeature, SymbolRules.IsPrefixed(acctName));
            if (instanceBlock != null) lbl = instanceBlock;
            if (acct == null) lbl = StringResources.NoAccountGate();
            Controller.BlockReason = lbl;
            // With no block reason, the gateway still shows the mirror-tripped message while a
            // send status is set.
            adapter.ExposureMessage = lbl ?? (Controller.SendStatus != null ? StringResources.MirrorTrippedMessage() : null);
        }

        /// <summary>
        /// Returns a prefix plus ShortId for the first Auto snapshot on the same account whose
        /// product resolves to the default instrument family. A match counts only if the summary
        /// has a warning or the snapshot report is approved. Non-matching snapshots are skipped,
        /// and any exception gives the empty text.
        /// </summary>
        private string SiblingAuto(ChangeSummary v)
        {
            try { foreach (ScanSession s in CommandTracker.GetSnapshots(ScSuiteModule.Auto))
                    if (s != null && s.Target != null && global::Analysis.AccountClassifier.SameAccount(s.Target.Account, acctName) && global::Analysis.FamilyCatalog.ResolveKnownFamily(s.Target.Product) == StringResources.DefaultInstrument())
                    {
                        bool allowed = s.Report != null && s.Report.IsApproved == true;
                        if (v.HasWarning || allowed) return StringResources.SiblingAutoPrefix() + s.Target.ShortId;
                    }
            } catch { } return StringResources.EmptyText();
        }

        // Vigilante de posiciones ajenas en los pares operados.
        private void CheckForeign()
        {
            // Skipped whenever the engine cannot trade on this account.
            if (core == null || adapter == null || adapter.IsDisabled || instanceBlock != null || acct == null) return;
            var pos = new List<PriceLevel>();
            var ids = new List<Notice>();
            adapter.FillSnapshot(pairNames, pos, ids);
            var perm = new Dictionary<string, int>();
            Position2 led = core.Position;
            // Builds the signed quantity this engine believes it holds per symbol, adding lot
            // quantity times the position sign and skipping lots with zero or negative quantity.
            // For example, sign -1 with lots of 2 and 1 on one symbol gives -3.
            if (led != null) foreach (PositionLot c in led.Lots)
                { if (c.Quantity <= 0) continue; perm.TryGetValue(c.Symbol, out int q0); perm[c.Symbol] = q0 + led.Sign * c.Quantity; }
            // The previous status is kept so that logging and the gateway message update only on a
            // transition.
            string prev = Controller.SendStatus;
            var v = ChangeSummaryBuilder.Build(pos, perm, ids, pairNames);
            // The sibling note is looked up only when the summary reports changes.
            if (v.HasChanges) v.Note = SiblingAuto(v);
            Controller.ApplySignal(v);
            if (Controller.SendStatus != prev)
            {
                adapter.ExposureMessage = Controller.BlockReason ?? (Controller.SendStatus != null ? StringResources.MirrorTrippedMessage() : null);
                Print(StringResources.LogPrefix() + (Controller.SendStatus != null ? StringResources.ForeignDetectedPrefix() + SymbolRules.Normalize(acctName) + (Controller.PendingSignal != null ? StringResources.ListSeparator() + Controller.PendingSignal.Title : StringResources.EmptyText()) + StringResources.ListSeparator() + AccountAdvice() : StringResources.AccountPrefix() + SymbolRules.Normalize(acctName) + StringResources.ForeignClearedSuffix()));
            }
        }

        // Consejo de cuenta: otras cuentas autorizadas, ocupadas o conectadas.
        private string AccountAdvice()
        {
            // Lists other authorized accounts, sorted by name without regard to case. Each is
            // flagged as busy on the traded pairs or as connected. All account names, this one
            // included, go to DescribeCode. An exception leaves whatever was collected up to that
            // point.
            var sib = new List<ProductCodes.ProductEntry>();
            var names = new List<string>();
            List<string> authorized;
            try
            {
                authorized = AuthorizedAccounts();
                // Account.All is locked while it is iterated.
                lock (Account.All)
                {
                    foreach (Account a in Account.All)
                    {
                        if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                        names.Add(a.Name);
                        if (authorized.Contains(a.Name) && a.Name != acctName)
                        {
                            bool conn = false;
                            try { conn = a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; } catch { }
                            sib.Add(new ProductCodes.ProductEntry { Code = a.Name, IsHidden = PairBusy(a, pairNames), IsPrimary = conn });
                        }
                    }
                }
            }
            catch { }
            sib.Sort((x, y) => string.Compare(x.Code, y.Code, StringComparison.OrdinalIgnoreCase));
            return ProductCodes.DescribeCode(ProductCodes.FindReplacement(acctName, sib), names);
        }

        // Posición u orden viva en los pares por instrumento maestro
        private static bool PairBusy(Account a, string[] PairNames)
        {
            try
            {
                // True for any non-flat position with non-zero quantity, or any order in a
                // working-type state, on a pair's master instrument. Filled, cancelled or rejected
                // orders do not count. Exceptions return false.
                lock (a.Positions) foreach (Position p in a.Positions)
                    { if (p != null && p.Instrument != null && p.Instrument.MasterInstrument != null && Array.IndexOf(PairNames, p.Instrument.MasterInstrument.Name) >= 0 && p.MarketPosition != MarketPosition.Flat && p.Quantity != 0) return true; }
                lock (a.Orders) foreach (Order o in a.Orders)
                    { if (o != null && o.Instrument != null && o.Instrument.MasterInstrument != null && Array.IndexOf(PairNames, o.Instrument.MasterInstrument.Name) >= 0) { OrderState s = o.OrderState; switch (s) { case OrderState.Accepted: case OrderState.Submitted: case OrderState.PartFilled: case OrderState.ChangePending: case OrderState.Working: case OrderState.ChangeSubmitted: case OrderState.TriggerPending: return true; } } }
            }
            catch { }
            return false;
        }

        private void Reconcile(string why)
        {
            // When this instance cannot trade, the core is only unpaused and no state is loaded.
            if (adapter.IsDisabled || instanceBlock != null || acct == null) { core.IsPaused = false; return; }
            // A missing or unreadable journal leaves j null, and that null is still passed to
            // LoadStateLines.
            string j = null; try { if (File.Exists(journalPath)) j = File.ReadAllText(journalPath, Encoding.UTF8); } catch { }
            core.LoadStateLines(j);
            // Panel trade state is restored from the journal only on the first reconcile. Any
            // restored Auto mode is downgraded to Assisted.
            if (!reconciled && !string.IsNullOrEmpty(j))
            {
                List<string> b7w = TradeStateSerializer.ApplyLines(j, Controller);
                if (Controller.AutoTrade.TradeMode == MpTradeMode.Auto) Controller.AutoTrade.SetTradeMode(MpTradeMode.Assisted, StringResources.TakeoverModeReason());
                if (b7w.Count > 0) Print(StringResources.TakeoverWarningPrefix() + SymbolRules.Normalize(acctName) + StringResources.AccountSuffix() + string.Join(StringResources.ListSeparator(), b7w.ToArray()));
            }
            bool coreJournal = HasCoreJournal(j);
            // With no core journal and no live orders there is nothing to rebuild, so entries
            // resume directly.
            if (!coreJournal && !adapter.HasActiveOrders()) { core.ResumeEntries(); reconciled = true; return; }
            // Otherwise the core rebuilds from the account snapshot plus the journal, and the
            // gateway events queued by that load are dispatched before the panel refreshes.
            OrderRequestState r = core.LoadState(adapter.GetSnapshot(), j);
            adapter.DispatchEvents();
            reconciled = true;
            Controller.AutoTrade.Refresh();
            if (Controller.SelectSignalCandidate())
                Print(StringResources.SymbolSelectedPrefix() + Controller.SymbolLabel);
            Print(StringResources.ReconcilePrefix() + why + StringResources.ReconcileAccountSeparator() + SymbolRules.Normalize(acctName) + StringResources.AccountSuffix() + (core.Position != null && core.Position.TotalQty > 0 ? core.Position.QtyText + StringResources.PositionSeparator() + (core.Position.Sign > 0 ? StringResources.LongText() : StringResources.ShortText()) : core.Position != null ? StringResources.FlatText() : StringResources.NoPositionText()) + (r.Symbols.Count > 0 ? StringResources.ListSeparator() + string.Join(StringResources.ListSeparator(), r.Symbols.ToArray()) : StringResources.EmptyText()));
        }

        /// <summary>
        /// A core journal either starts with the header, compared by ordinal, or contains the
        /// marker anywhere.
        /// </summary>
        private static bool HasCoreJournal(string j) { return !string.IsNullOrEmpty(j) && (j.StartsWith(StringResources.CoreJournalHeader(), StringComparison.Ordinal) || j.Contains(StringResources.CoreJournalMarker())); }
        #endregion

        #region Motor NT8 (bares, render, ticks, poll)
        // =========================================================================
        // BARES Y TICKS
        // =========================================================================
        protected override void OnBarUpdate()
        {
            // Analysis and skin hooks run before the core null check, so they work even without a
            // trading engine.
            Ana_OnBarUpdate();
            if (BarsInProgress == 0) SkinOnBar();
            if (BarsInProgress == 0 && State == State.Realtime) { if (suiteVisDirty || suiteVis.AnyHidden || !suiteVisRt) { suiteVisRt = true; SuiteVisApply(false); } }
            // Últimas 14 barras de la serie principal.
            if (BarsInProgress == 0 && CurrentBars[0] >= 0)
            {
                // Keeps high and low pairs for the last 14 main-series bars, dropping the oldest
                // first.
                recentBars.Enqueue(new[] { Highs[0][0], Lows[0][0] });
                while (recentBars.Count > 14) recentBars.Dequeue();
                if (double.IsNaN(lastPx)) lastPx = Closes[0][0];
            }
            if (BarsInProgress == 0) SuiteCcIdle();
            if (core == null) return;
            int bip = BarsInProgress;
            // Bars from the source series feed the entry sources only when ClosedBarOffset finds a
            // closed bar. They never call Tick.
            if (primarySeriesBip > 0 && bip == primarySeriesBip)
            {
                int o = ClosedBarOffset(bip);
                if (o >= 0) OnSourceBar(bip, o);
                return;
            }
            if (bip != 0) return;
            if (double.IsNaN(lastPx) && CurrentBars[0] >= 0) lastPx = Closes[0][0];
            // Tick runs only in realtime, so historical bars never drive the controller.
            if (State == State.Realtime) Tick();
        }

        protected override void OnMarketData(MarketDataEventArgs e)
        {
            // Ticks from the esBarIndex series go only to Mce2EsTick and skip every other handler.
            if (BarsInProgress != 0 && BarsInProgress == esBarIndex) { Mce2EsTick(e); return; }
            Ana_OnMarketData(e);
            if (ccInfo != null) CommandTracker.MarkResponded(ccInfo.Id);
            if (BarsInProgress != 0 || core == null) return;
            // Only last, bid and ask prices update the cache. Other market data returns without a
            // Tick.
            if (e.MarketDataType == MarketDataType.Last) lastPx = e.Price;
            else if (e.MarketDataType == MarketDataType.Bid) lastBid = e.Price;
            else if (e.MarketDataType == MarketDataType.Ask) lastAsk = e.Price;
            else return;
            if (State == State.Realtime) Tick();
        }

        private void Tick()
        {
            // Lo llaman OnMarketData y OnBarUpdate; todo bajo opLock → model.SyncRoot.
            lock (opLock) lock (model.SyncRoot)
            {
                // Events are dispatched both before and after Update, so callbacks that Update
                // causes are handled in the same locked pass. CheckForeign sees the result.
                adapter.DispatchEvents();
                Controller.DisplayedPnl = cashValue;
                Controller.Update(lastPx, lastBid, lastAsk, DateTime.UtcNow, DayKey(DateTime.UtcNow));
                adapter.DispatchEvents();
                CheckForeign();
            }
            // Repaint runs after both locks are released.
            Repaint(false);
        }

        private void PollConnection()
        {
            if (core == null || acct == null) return;
            bool ok = ConnectionOk(acct, Controller.TradingEnabled);
            // Acts only on a change of connection state.
            if (ok == Controller.TradingEnabled) return;
            if (!ok && liquidityEngine != null) liquidityEngine.Bridge.Show(StringResources.ConnectionLostNotice());
            // The old state is kept so that a reconcile runs only on a false-to-true transition in
            // realtime.
            bool was = Controller.TradingEnabled;
            Controller.TradingEnabled = ok;
            adapter.DispatchEvents();
            // The core is enabled or disabled after queued gateway events are dispatched under the
            // old state.
            core.SetEnabled(ok);
            if (ok && !was && State == State.Realtime) Reconcile(StringResources.ReconnectReason());
            Print(StringResources.ConnectionLogPrefix() + SymbolRules.Normalize(acctName) + StringResources.StatusSeparator() + (ok ? StringResources.ConnectedText() : StringResources.DisconnectedText()));
        }

        protected override void OnRender(NinjaTrader.Gui.Chart.ChartControl chartControl, NinjaTrader.Gui.Chart.ChartScale chartScale)
        {
            if (b7Gone || RenderTarget == null) return;
            // b7Gone se comprueba de nuevo dentro del lock: puede cambiar entre el check de arriba y la toma.
            lock (b7DxLock)
            {
                if (b7Gone) return;
                // The frame start runs before the core render, inside the same lock.
                B7FrameStart();
                OnRenderCore(chartControl, chartScale);
            }
        }
        #endregion
    }
}
