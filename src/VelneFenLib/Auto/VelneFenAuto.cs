/*
 * Runs a live-position recovery state machine for the strategy, so that after a restart or a
 * reconnect it adopts, protects or closes out a position it may own before trading resumes. RecBar
 * and RecTickPump both call RecPump. RecPump calls RecStart once, then tracks the connection
 * state. While recPending is set it goes to RecTryFirstDecision, which waits for a settle period
 * and a stable account snapshot. After that it hands off to RecEvaluate, which asks
 * PositionReconciler for a ScRecState and dispatches to the adopt, protect, orphan or
 * closed-during-outage handlers. All steps share the recState, recText, recPending, recT and
 * recOrphanSent fields. RecBlock and RecOwnsFamily read those fields to decide whether normal
 * trading on the family is blocked or claimed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Xml.Serialization;
using App.Guard;
using App.Trading.Zones;
using Licensing2;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using Resources;
using Runtime;
using LevelInfo = Runtime.LevelInfo;

#region Instrumentos
namespace VelneFenLib.Auto
{
    // F5/F10: máquina de estados determinista de RECUPERACIÓN DE POSICIÓN VIVA.
    public enum ScRecState
    {
        NONE = 0,                                 // sin posición viva en la familia
        WAITING_ACCOUNT_SYNC = 1,                 // posición viva pero snapshot de cuenta no estable todavía
        OWNED_EXACT_MATCH = 2,                    // ownership probado: adoptar intacto o acabar cierre
        OWNED_PARTIAL_OR_AMBIGUOUS = 3,           // señales parciales: bloqueo seguro, nada se toca
        EXTERNAL_OR_UNKNOWN = 4,                  // sin prueba de ownership
        POSITION_ALREADY_CLOSED = 5,              // el cierre pasó mientras estaba caído
        RECOVERY_CRITICAL_PROTECTION_MISSING = 6, // protección obligatoria ausente de la posición propia
        RECOVERY_ORPHAN_CANCEL_FAILED = 7,        // posición ya cerrada pero la orden restante no canceló
        RECOVERY_ERROR_SAFE_BLOCK = 8             // error: bloqueo seguro, no se toca nada
    }
}
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>
        /// Bounded to 0..30 in the property grid; the range attribute only constrains editing, so
        /// code that reads it should not assume clamping elsewhere.
        /// </summary>
        [Range(0, 30)]
        [Display(Name = "NQ-LR1: máximo de niveles de liquidez dibujados", Order = 31, GroupName = "16. Gráfico · capas")]
        public int Lr1VisMaxNiveles { get; set; }

        /// <summary>
        /// Brush is excluded from XML persistence; ColLr1NivelSerializable below carries the same
        /// colour as a string so the setting survives save and load.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "NQ-LR1: nivel de liquidez", Order = 30, GroupName = "17. Gráfico · colores")]
        public Brush ColLr1Nivel { get; set; }

        /// <summary>
        /// Hidden from the property grid; it exists only so the serializer has a string form of
        /// ColLr1Nivel, and setting it replaces the brush.
        /// </summary>
        [Browsable(false)]
        public string ColLr1NivelSerializable
        {
            get { return Serialize.BrushToString(ColLr1Nivel); }
            set { ColLr1Nivel = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// True as soon as one non-null order is in a state RecLive accepts; an empty list or a
        /// list of nulls and terminal orders gives false.
        /// </summary>
        private bool RecAnyLive(List<Order> orders)
        {
            foreach (Order o in orders)
                if (o != null && RecLive(o.OrderState)) return true;
            return false;
        }

        /// <summary>
        /// Returns a new list of the live orders and leaves the input untouched. With
        /// skipCancelPending set, CancelPending orders are dropped even though RecLive counts them,
        /// while CancelSubmitted ones are still kept.
        /// </summary>
        private List<Order> RecLiveOf(List<Order> orders, bool skipCancelPending)
        {
            List<Order> result = new List<Order>();
            foreach (Order o in orders)
            {
                if (o == null || !RecLive(o.OrderState)) continue;
                if (skipCancelPending && o.OrderState == OrderState.CancelPending) continue;
                result.Add(o);
            }
            return result;
        }

        /// <summary>
        /// Prefers the first live order in recStops; if none is live, it falls back to recStop,
        /// which may itself be null or in a terminal state.
        /// </summary>
        private Order RecStopRef()
        {
            foreach (Order o in recStops)
                if (o != null && RecLive(o.OrderState)) return o;
            return recStop;
        }

        /// <summary>
        /// Every recovery timer (the 3 s settle, the 1 s stability window, the 1000 ms tick
        /// throttle) reads this provider, so replacing TimeSource.NowProvider changes all of them
        /// together.
        /// </summary>
        private DateTime RecNow()
        {
            return TimeSource.NowProvider();
        }

        private string RecDirPath()
        {
            return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aXD());
        }

        /// <summary>
        /// Resolves the chart root through LicenseAliases once and caches it; while the cache is
        /// empty it is resolved again on every call.
        /// </summary>
        private string RecFam()
        {
            if (recFamCache.Length == 0)
                recFamCache = LicenseAliases.ResolveAlias(ChartRoot());
            return recFamCache;
        }

        /// <summary>
        /// Master switch for recovery: it needs a non-null Account that is not the backtest account
        /// and a non-null suiteAcct. Almost every Rec method returns early when this is false.
        /// </summary>
        private bool RecApplies()
        {
            return Account != null && !IsBacktestAccount() && suiteAcct != null;
        }

        /// <summary>
        /// If reading the tick size throws, 0.25 is used so reconciliation still gets a positive
        /// tick.
        /// </summary>
        private double RecTick()
        {
            try { return MainInst.MasterInstrument.TickSize; }
            catch { return 0.25; }
        }

        /// <summary>
        /// The state column joins recState with optional markers for recPending and for a non-null
        /// recT. The ticket is -1 when recRec is null. Every exception is swallowed so tracing can
        /// never interrupt recovery.
        /// </summary>
        private void RecTr(string ev, string detail)
        {
            try
            {
                string instName = StringResources.B();
                try { instName = MainInst != null ? MainInst.FullName : StringResources.B(); } catch { }
                DiagnosticLog.WriteLogEntry(ev, suiteInst,
                    suiteAcct ?? (Account != null ? Account.Name : StringResources.B()),
                    instName,
                    recRec != null ? recRec.Account : StringResources.B(),
                    recState.ToString() + (recPending ? StringResources.aXd() : StringResources.B()) + (recT != null ? StringResources.aXE() : StringResources.B()),
                    recRec != null ? recRec.Ticket : -1L,
                    detail);
            }
            catch { }
        }

        /// <summary>
        /// Makes sure DiagnosticLog has a directory before the first trace, then records the
        /// strategy State transition.
        /// </summary>
        private void RecTraceState()
        {
            try
            {
                if (string.IsNullOrEmpty(DiagnosticLog.LogDirectory))
                    DiagnosticLog.LogDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.uI());
            }
            catch { }
            RecTr(StringResources.aXe() + State, StringResources.B());
        }

        /// <summary>
        /// Returns the reason trading must wait, or null to allow it; outside realtime, or when
        /// recovery does not apply, it never blocks. Checks run in priority order: safe block, lost
        /// connection, pending first decision, missing critical protection, then the per-state
        /// cases.
        /// </summary>
        private string RecBlock()
        {
            if (!RecApplies() || State != State.Realtime) return null;
            if (recState == VelneFenLib.Auto.ScRecState.RECOVERY_ERROR_SAFE_BLOCK)
                return StringResources.aXF() + recText;
            if (recConnLost)
                return StringResources.aXf();
            if (recPending)
                return StringResources.aXG() + (recText.Length > 0 ? recText : StringResources.aXg()) + StringResources.aXH();
            if (recCritical != null)
                return StringResources.aXh() + recCritical;
            switch (recState)
            {
                case VelneFenLib.Auto.ScRecState.OWNED_EXACT_MATCH:
                    // In OWNED_EXACT_MATCH with recT null, blocking continues only while an orphan
                    // cancel is outstanding; once that clears, trading is allowed.
                    if (recT == null)
                        return recOrphanSent ? StringResources.aXI() : null;
                    return StringResources.aXi() + (recRec != null ? recRec.Tag : StringResources.B());
                case VelneFenLib.Auto.ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED:
                    return StringResources.aXJ() + recText;
                case VelneFenLib.Auto.ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS:
                    return StringResources.aXj() + recText;
                case VelneFenLib.Auto.ScRecState.RECOVERY_CRITICAL_PROTECTION_MISSING:
                    return StringResources.aXK() + recText;
                case VelneFenLib.Auto.ScRecState.EXTERNAL_OR_UNKNOWN:
                    return StringResources.aXk() + recText;
                case VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC:
                    return StringResources.aXG() + recText;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tells whether recovery claims the instrument family. Any of recT, recOrphanSent or
        /// recProtOrd claims it at once, whatever the state. NONE, EXTERNAL_OR_UNKNOWN and
        /// POSITION_ALREADY_CLOSED claim it only while a first decision is pending in realtime.
        /// </summary>
        private bool RecOwnsFamily()
        {
            if (!RecApplies()) return false;
            if (recT != null || recOrphanSent || recProtOrd != null) return true;
            switch (recState)
            {
                case VelneFenLib.Auto.ScRecState.OWNED_EXACT_MATCH:
                case VelneFenLib.Auto.ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS:
                case VelneFenLib.Auto.ScRecState.RECOVERY_CRITICAL_PROTECTION_MISSING:
                case VelneFenLib.Auto.ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED:
                case VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC:
                case VelneFenLib.Auto.ScRecState.RECOVERY_ERROR_SAFE_BLOCK:
                    return true;
                default:
                    return recPending && State == State.Realtime;
            }
        }

        /// <summary>
        /// Builds the de-duplication key from kind and text, so the same message under a different
        /// kind is still logged.
        /// </summary>
        private void RecLog(string kind, string text)
        {
            RecLogK(kind, text, kind + StringResources.p() + text);
        }

        /// <summary>
        /// Only the most recent key is remembered, so only back-to-back repeats are suppressed; the
        /// sequence A, B, A logs all three.
        /// </summary>
        private void RecLogK(string kind, string text, string key)
        {
            if (key == recLogged) return;
            recLogged = key;
            Log(kind, text);
            RecTr(StringResources.aXL() + kind, text);
        }

        /// <summary>
        /// Puts recovery into RECOVERY_ERROR_SAFE_BLOCK. It clears recPending, turns auto off when
        /// it is shown, and releases recT. The whole body is guarded so the error path itself
        /// cannot throw. RecPump returns before doing any work in this state, and RecStart does not
        /// overwrite it.
        /// </summary>
        private void RecSafeBlock(string where, Exception ex)
        {
            try
            {
                recState = VelneFenLib.Auto.ScRecState.RECOVERY_ERROR_SAFE_BLOCK;
                recPending = false;
                recText = StringResources.aXl() + where + StringResources.aM()
                        + (ex != null ? ex.GetType().Name + StringResources.LP() + ex.Message : StringResources.Ce())
                        + StringResources.aXM();
                if (auto != null && AutoShown())
                    SetAuto(false, StringResources.aEm());
                if (recT != null)
                    RecRelease(false);
                panelMotive = StringResources.aXm() + recText;
                RecTr(StringResources.aXN(), recText + (ex != null ? StringResources.a() + ex.StackTrace : StringResources.B()));
                Log(StringResources.aEm(), recText);
            }
            catch { }
        }

        /// <summary>
        /// Cancel-pending and cancel-submitted states count as live, so an order is still treated
        /// as working until it reaches a terminal state.
        /// </summary>
        private static bool RecLive(OrderState s)
        {
            return s == OrderState.Accepted
                || s == OrderState.Working
                || s == OrderState.Submitted
                || s == OrderState.TriggerPending
                || s == OrderState.ChangePending
                || s == OrderState.ChangeSubmitted
                || s == OrderState.PartFilled
                || s == OrderState.CancelPending
                || s == OrderState.CancelSubmitted;
        }

        /// <summary>
        /// Buy and BuyToCover map to +1; every other action, including Sell and SellShort, maps to
        /// -1.
        /// </summary>
        private static int RecSide(OrderAction action)
        {
            return action == OrderAction.Buy || action == OrderAction.BuyToCover ? 1 : -1;
        }

        /// <summary>
        /// Flattens an order into the PullbackLeg shape PositionReconciler consumes. Count holds
        /// the side sign, Low the stop price, High the limit price and Footnote the master
        /// instrument name. The three order-type flags split stop, limit and market orders. Null
        /// strings become StringResources.B().
        /// </summary>
        private static PullbackLeg RecOrd(Order o)
        {
            string fullName = o.Instrument != null ? o.Instrument.FullName : StringResources.B();
            string masterName = o.Instrument != null ? o.Instrument.MasterInstrument.Name : StringResources.B();
            PullbackLeg leg = new PullbackLeg();
            leg.Payload = o;
            leg.Id = o.Id;
            leg.Title = o.OrderId ?? StringResources.B();
            leg.Subtitle = o.Name ?? StringResources.B();
            leg.Description = fullName;
            leg.Footnote = masterName;
            leg.Prefix = o.Oco ?? StringResources.B();
            leg.Count = RecSide(o.OrderAction);
            leg.Suffix = o.FromEntrySignal ?? StringResources.B();
            leg.IsArmed = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
            leg.IsActive = o.OrderType == OrderType.Limit;
            leg.IsConfirmed = o.OrderType == OrderType.Market;
            leg.Total = o.Quantity;
            leg.Done = o.Filled;
            leg.Low = o.StopPrice;
            leg.High = o.LimitPrice;
            leg.IsTriggered = RecLive(o.OrderState);
            return leg;
        }

        /// <summary>
        /// Waits at most RecLockMs for the collection lock. If the lock is not taken, read is never
        /// run and false is returned. An exception thrown by read still releases the lock in the
        /// finally block and then propagates to the caller.
        /// </summary>
        private static bool RecTry(object gate, Action read)
        {
            bool taken = false;
            try
            {
                Monitor.TryEnter(gate, RecLockMs, ref taken);
                if (!taken) return false;
                read();
                return true;
            }
            finally
            {
                if (taken) Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// Case-insensitive set of names that belong to the family. It holds the root plus up to
        /// three candidate names, each added only if it is non-empty and LicenseAliases resolves it
        /// back to the same root.
        /// </summary>
        private HashSet<string> RecFamSet()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string fam = RecFam();
            set.Add(fam);
            string[] candidates =
            {
                StringResources.RR() + fam,
                fam == StringResources.CG() ? StringResources.xq() : StringResources.B(),
                fam == StringResources.Cg() ? StringResources.xQ() : StringResources.B()
            };
            foreach (string candidate in candidates)
                if (candidate.Length > 0 && LicenseAliases.ResolveAlias(candidate) == fam)
                    set.Add(candidate);
            return set;
        }

        /// <summary>
        /// Reads positions, then orders, then executions, each under its own lock with RecTry. The
        /// &amp;&amp; chain skips the later reads once one lock fails. The out lists are assigned
        /// before reading, so callers get whatever was collected even on failure.
        /// </summary>
        private bool RecSnapshot(out List<LevelInfo> pos, out List<PullbackLeg> ord, out List<ReactionSample> ex, out HashSet<string> fam)
        {
            List<LevelInfo> positions = new List<LevelInfo>();
            List<PullbackLeg> orders = new List<PullbackLeg>();
            List<ReactionSample> executions = new List<ReactionSample>();
            HashSet<string> family = RecFamSet();
            string root = RecFam();
            pos = positions;
            ord = orders;
            ex = executions;
            fam = family;
            RecTr(StringResources.aXn(), StringResources.B());

            bool positionsOk = RecTry(Account.Positions, () =>
            {
                foreach (NinjaTrader.Cbi.Position p in Account.Positions)
                {
                    // Positions are not filtered by family: every non-flat account position is
                    // collected, and only the family set is widened with matching master names.
                    if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat || p.Quantity == 0) continue;
                    string masterName = p.Instrument.MasterInstrument.Name;
                    if (LicenseAliases.ResolveAlias(masterName) == root) family.Add(masterName);
                    LevelInfo info = new LevelInfo();
                    info.Code = p.Instrument.FullName;
                    info.Name = masterName;
                    // Signed quantity: long 2 gives +2, short 3 gives -3.
                    info.Depth = (p.MarketPosition == MarketPosition.Long ? 1 : -1) * p.Quantity;
                    info.Ratio = p.AveragePrice;
                    positions.Add(info);
                }
            });

            // Orders are kept for any instrument as long as they are live; the family set again
            // grows with matching master names.
            bool ordersOk = positionsOk && RecTry(Account.Orders, () =>
            {
                foreach (Order o in Account.Orders)
                {
                    if (o == null || o.Instrument == null || !RecLive(o.OrderState)) continue;
                    PullbackLeg leg = RecOrd(o);
                    if (LicenseAliases.ResolveAlias(leg.Footnote) == root) family.Add(leg.Footnote);
                    orders.Add(leg);
                }
            });

            bool executionsOk = ordersOk && RecTry(Account.Executions, () =>
            {
                foreach (Execution e in Account.Executions)
                {
                    // Executions, unlike positions and orders, are kept only when their master
                    // instrument resolves to the family root.
                    if (e == null || e.Instrument == null || LicenseAliases.ResolveAlias(e.Instrument.MasterInstrument.Name) != root) continue;
                    double commission = 0d;
                    try { commission = e.Commission; } catch { }
                    ReactionSample sample = new ReactionSample();
                    sample.Kind = e.ExecutionId ?? StringResources.B();
                    sample.Tag = e.OrderId ?? StringResources.B();
                    sample.Label = e.Instrument.FullName;
                    sample.Source = e.Name ?? StringResources.B();
                    // Sign follows the execution's MarketPosition, so a 2-lot with a Long value
                    // becomes +2.
                    sample.Bars = (e.MarketPosition == MarketPosition.Long ? 1 : -1) * e.Quantity;
                    sample.Distance = e.Price;
                    sample.Timestamp = e.Time;
                    sample.Weight = commission;
                    executions.Add(sample);
                }
            });

            RecTr(StringResources.aXO(),
                StringResources.aXo() + positionsOk + StringResources.bi() + positions.Count
                + StringResources.aXP() + ordersOk + StringResources.bi() + orders.Count
                + StringResources.aXp() + executionsOk + StringResources.bi() + executions.Count);
            // Success means all three locks were taken; a partial read counts as a sync failure
            // for the caller.
            return positionsOk && ordersOk && executionsOk;
        }

        /// <summary>
        /// Looks up a non-flat position by exact full name. known is false when the lock could not
        /// be taken, so a null result with known true means flat, and a null result with known
        /// false means unknown.
        /// </summary>
        private NinjaTrader.Cbi.Position RecAcctPos(string instrument, out bool known)
        {
            NinjaTrader.Cbi.Position found = null;
            known = RecTry(Account.Positions, () =>
            {
                foreach (NinjaTrader.Cbi.Position p in Account.Positions)
                {
                    if (p != null && p.Instrument != null && p.Instrument.FullName == instrument
                        && p.MarketPosition != MarketPosition.Flat && p.Quantity != 0)
                    {
                        found = p;
                        break;
                    }
                }
            });
            return found;
        }

        /// <summary>
        /// Fingerprint used to detect a stable snapshot. It covers the record ticket and status,
        /// the positions in collection order, and the order keys sorted ordinally, so a different
        /// enumeration order of the same orders gives the same string.
        /// </summary>
        private static string RecSigOf(TradeOrder rec, List<LevelInfo> pos, List<PullbackLeg> ord)
        {
            StringBuilder sb = new StringBuilder();
            // Ticket and status are concatenated, so a status change on the same ticket alters the
            // signature.
            sb.Append(rec != null ? rec.Ticket.ToString(InvariantCulture) + rec.Status : StringResources.Ba()).Append('|');
            foreach (LevelInfo p in pos)
                sb.Append(p.Code).Append(':').Append(p.Depth).Append('@').Append(p.Ratio.ToString(StringResources.Ll(), InvariantCulture)).Append(';');
            sb.Append('|');
            List<string> keys = new List<string>();
            foreach (PullbackLeg o in ord)
                keys.Add(o.Id + StringResources.bi() + o.Title + StringResources.bi() + o.Total + StringResources.bi() + o.Done
                    + StringResources.bi() + o.Low.ToString(StringResources.Ll(), InvariantCulture)
                    + StringResources.bi() + o.High.ToString(StringResources.Ll(), InvariantCulture));
            keys.Sort(StringComparer.Ordinal);
            sb.Append(string.Join(StringResources.Bp(), keys.ToArray()));
            return sb.ToString();
        }

        /// <summary>
        /// Points RecordStore and LossTracker at the same recovery directory and sets the log
        /// directory only if none is set yet; failures are ignored.
        /// </summary>
        private void RecSetupDir()
        {
            try
            {
                RecordStore.StorageDirectory = RecDirPath();
                LossTracker.StorageDirectory = RecDirPath();
                if (string.IsNullOrEmpty(DiagnosticLog.LogDirectory))
                    DiagnosticLog.LogDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.uI());
            }
            catch { }
        }

        /// <summary>
        /// Resets per-session recovery tracking and marks the first decision as pending. recRtUtc
        /// starts the 3 s settle timer and recStableUtc is cleared.
        /// </summary>
        private void RecStart()
        {
            recStarted = true;
            recPending = true;
            recCritical = null;
            recNoStop = 0;
            recProtFailed = false;
            recSyncFails = 0;
            recSnapSig = null;
            recRtUtc = RecNow();
            recStableUtc = DateTime.MinValue;
            if (!RecApplies())
            {
                recPending = false;
                return;
            }
            RecSetupDir();
            // Without the suite lock, this instance does no recovery: the pending flag is dropped
            // and the state goes to NONE.
            if (!suiteLockHeld)
            {
                recPending = false;
                recState = VelneFenLib.Auto.ScRecState.NONE;
                RecTr(StringResources.aXQ(), StringResources.aXq());
                return;
            }
            // An existing safe block survives a restart of recovery; any other state becomes
            // WAITING_ACCOUNT_SYNC.
            if (recState != VelneFenLib.Auto.ScRecState.RECOVERY_ERROR_SAFE_BLOCK)
                recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
            recText = StringResources.aXR();
            RecTr(StringResources.aXQ(), StringResources.aXr());
        }

        /// <summary>
        /// Bar-driven pump; bar=true is what allows re-evaluation, RecAudit and RecSync.
        /// </summary>
        private void RecBar()
        {
            RecPump(StringResources.aXS(), true);
        }

        /// <summary>
        /// Tick-driven pump that only runs while something is outstanding: a pending decision, a
        /// non-null recT, an orphan cancel or a reconnect. It is throttled by recPumpUtc, so a tick
        /// 0.4 s after any pump, bar or tick, is skipped.
        /// </summary>
        private void RecTickPump()
        {
            if (State != State.Realtime || !RecApplies()) return;
            if (!recPending && recT == null && !recOrphanSent && !recReconnect) return;
            DateTime now = RecNow();
            if ((now - recPumpUtc).TotalMilliseconds < 1000d) return;
            RecPump(StringResources.yM(), false);
        }

        /// <summary>
        /// Central driver. It starts recovery lazily, refuses to act without the suite lock, and
        /// stamps recPumpUtc before the safe-block check so throttling holds even while blocked.
        /// </summary>
        private void RecPump(string why, bool bar)
        {
            if (!RecApplies() || State != State.Realtime) return;
            if (!recStarted) RecStart();
            if (!suiteLockHeld)
            {
                recPending = false;
                return;
            }
            recPumpUtc = RecNow();
            if (recState == VelneFenLib.Auto.ScRecState.RECOVERY_ERROR_SAFE_BLOCK) return;

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // While disconnected, only an idle family is reset to WAITING_ACCOUNT_SYNC. With
                // recT or an orphan cancel outstanding, the state is left as is. In both cases the
                // pump returns before any poll.
                if (recConnLost || Account.Connection == null || Account.Connection.Status != ConnectionStatus.Connected)
                {
                    if (recT == null && !recOrphanSent)
                    {
                        recPending = true;
                        if (recState != VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC)
                            RecTr(StringResources.aXs(), StringResources.aXT());
                        recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
                        recText = StringResources.aXt();
                    }
                    return;
                }
                // A reconnect consumes the flag once. When nothing is outstanding it restarts the
                // full settle cycle: a new recRtUtc, a cleared signature and pending set again.
                if (recReconnect)
                {
                    recReconnect = false;
                    if (recT == null && !recOrphanSent)
                    {
                        recPending = true;
                        recRtUtc = RecNow();
                        recSnapSig = null;
                        recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
                        recText = StringResources.aXU();
                        RecTr(StringResources.aXu(), StringResources.aXV());
                    }
                }
                // A pending decision takes precedence. Otherwise, on a bar with nothing live or
                // outstanding, any non-NONE state is re-evaluated so a lingering blocking state
                // can clear.
                if (recPending)
                    RecTryFirstDecision(why);
                else if (bar && recT == null && live.Count == 0 && !recOrphanSent && recState != VelneFenLib.Auto.ScRecState.NONE)
                    RecEvaluate(StringResources.aXv(), null);
                if (recOrphanSent)
                    RecOrphanPoll();
                if (recT != null)
                    RecManagePoll();
                if (bar)
                {
                    RecAudit();
                    RecSync(StringResources.aXS());
                }
            }
            catch (Exception ex)
            {
                // Any exception from the pump steps converts into a safe block that names the
                // caller's why.
                RecSafeBlock(StringResources.aXW() + why + StringResources.aN(), ex);
            }
            // Slow pumps over 250 ms are traced, including pumps that ended in an exception.
            if (watch.ElapsedMilliseconds > 250L)
                RecTr(StringResources.aXw(), StringResources.aXW() + why + StringResources.apz() + watch.ElapsedMilliseconds + StringResources.aXX());
        }

        /// <summary>
        /// Three gates must pass before acting. First, 3 s must have elapsed since recRtUtc.
        /// Second, the snapshot locks must be taken. Third, the signature must repeat unchanged for
        /// at least 1 s. Example: realtime at t=0, a pump at t=2 only waits, t=3.2 records the
        /// signature, t=3.8 sees it unchanged but too recent, t=4.3 proceeds.
        /// </summary>
        private void RecTryFirstDecision(string why)
        {
            DateTime now = RecNow();
            if ((now - recRtUtc).TotalSeconds < 3d)
            {
                recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
                recText = StringResources.aXR();
                return;
            }
            // TimeSource.ExitHandler, if one is set, runs before the record load and snapshot.
            Action exitHandler = TimeSource.ExitHandler;
            if (exitHandler != null) exitHandler();
            RecTr(StringResources.aXx(), StringResources.B());

            bool loadFlag;
            string loadNote;
            TradeOrder rec = RecordStore.Load(suiteAcct, RecFam(), out loadFlag, out loadNote);
            List<LevelInfo> pos;
            List<PullbackLeg> ord;
            List<ReactionSample> ex;
            HashSet<string> fam;
            if (!RecSnapshot(out pos, out ord, out ex, out fam))
            {
                recSyncFails++;
                recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
                recText = StringResources.aXY() + recSyncFails + StringResources.aN();
                // recSyncFails is reset only in RecStart, so the 30 counts failures since recovery
                // started, not consecutive ones; the 30th turns into a safe block.
                if (recSyncFails >= 30)
                    RecSafeBlock(StringResources.aXy(), null);
                return;
            }

            string sig = RecSigOf(rec, pos, ord);
            // A new or changed signature restarts the stability window, so an account that keeps
            // changing keeps recovery waiting.
            if (recSnapSig == null || sig != recSnapSig)
            {
                recSnapSig = sig;
                recStableUtc = now;
                recState = VelneFenLib.Auto.ScRecState.WAITING_ACCOUNT_SYNC;
                recText = StringResources.aXZ();
                RecTr(StringResources.aXs(), StringResources.aXz());
                return;
            }
            if ((now - recStableUtc).TotalSeconds < 1d) return;

            // The pending flag is cleared before evaluating, so an exception inside RecEvaluate
            // does not retry the first decision.
            recPending = false;
            RecTr(StringResources.axA(),
                StringResources.axa() + pos.Count + StringResources.axB() + ord.Count + StringResources.axb()
                + (rec != null ? rec.Status + StringResources.axD() + rec.Ticket : loadFlag ? StringResources.axc() : StringResources.axC()));
            // Passes the data already read so the decision uses exactly the snapshot that was
            // proven stable instead of a second read.
            RecEvaluate(StringResources.axd(), new object[] { rec, loadFlag, loadNote, pos, ord, ex, fam });
            RecTr(StringResources.axE(), recState.ToString() + StringResources.a() + recText);
        }

        /// <summary>
        /// Ctx2Disconnected runs on every loss or disconnect, even when recovery does not apply.
        /// When it does apply, a drop sets both recConnLost and recReconnect. Connected clears the
        /// loss only if one was recorded, and leaves recReconnect for RecPump to consume.
        /// </summary>
        protected override void OnConnectionStatusUpdate(ConnectionStatusEventArgs connectionStatusUpdate)
        {
            try
            {
                if (connectionStatusUpdate == null) return;
                bool down = connectionStatusUpdate.Status == ConnectionStatus.ConnectionLost
                         || connectionStatusUpdate.Status == ConnectionStatus.Disconnected;
                if (down)
                    Ctx2Disconnected();
                RecTr(StringResources.axe() + connectionStatusUpdate.Status, StringResources.axF() + connectionStatusUpdate.PreviousStatus);
                if (!RecApplies()) return;
                if (down)
                {
                    recConnLost = true;
                    recReconnect = true;
                }
                else if (connectionStatusUpdate.Status == ConnectionStatus.Connected && recConnLost)
                {
                    recConnLost = false;
                    recReconnect = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// pre must hold, in order: record, load flag, load note, positions, orders, executions,
        /// family. A mismatch throws on the cast, which RecPump turns into a safe block. Without
        /// pre, the data is loaded fresh, and a failed snapshot returns with the state unchanged.
        /// </summary>
        private void RecEvaluate(string origin, object[] pre)
        {
            TradeOrder rec;
            bool loadFlag;
            string loadNote;
            List<LevelInfo> pos;
            List<PullbackLeg> ord;
            List<ReactionSample> ex;
            HashSet<string> fam;
            if (pre != null)
            {
                rec = (TradeOrder)pre[0];
                loadFlag = (bool)pre[1];
                loadNote = (string)pre[2];
                pos = (List<LevelInfo>)pre[3];
                ord = (List<PullbackLeg>)pre[4];
                ex = (List<ReactionSample>)pre[5];
                fam = (HashSet<string>)pre[6];
            }
            else
            {
                rec = RecordStore.Load(suiteAcct, RecFam(), out loadFlag, out loadNote);
                if (!RecSnapshot(out pos, out ord, out ex, out fam)) return;
            }

            bool blocked = acctBlocked || AccountGuard.IsBlockedAccount(Account.Name);
            // No reconciliation runs while live is non-empty or recT is set, so recovery never
            // overrides a trade the strategy is already running.
            if (live.Count > 0 || recT != null) return;

            // Follows up a protection order sent earlier. If it was rejected or cancelled,
            // recCritical is set and recProtFailed is flagged. Otherwise the record is re-linked
            // to the order's Id and OrderId, its warnings are cleared and it is saved.
            if (recProtOrd != null && rec != null)
            {
                if (recProtOrd.OrderState == OrderState.Rejected || recProtOrd.OrderState == OrderState.Cancelled)
                {
                    RecLog(StringResources.axf(), StringResources.axG() + recProtOrd.OrderState + StringResources.axg());
                    recCritical = StringResources.axH() + recProtOrd.OrderState;
                    recProtOrd = null;
                    recProtFailed = true;
                }
                else if (rec.ParentId != recProtOrd.Id || rec.Strategy != (recProtOrd.OrderId ?? StringResources.B()))
                {
                    rec.ParentId = recProtOrd.Id;
                    rec.Strategy = recProtOrd.OrderId ?? StringResources.B();
                    rec.Warnings.Clear();
                    string saveNote;
                    RecordStore.Save(rec, out saveNote);
                }
            }

            // PositionReconciler alone decides the state. recState and recText are overwritten
            // from its report before dispatch.
            PullbackReport report = PositionReconciler.ReconcilePosition(rec, loadFlag, loadNote, pos, ord, ex, fam, RecTick(), blocked);
            RecTr(StringResources.axh() + report.RecordState, origin + StringResources.a() + report.Text);
            recState = report.RecordState;
            recText = report.Text;
            switch (report.RecordState)
            {
                // NONE clears the text so RecBlock and the panel show nothing.
                case VelneFenLib.Auto.ScRecState.NONE:
                    recText = StringResources.B();
                    return;
                case VelneFenLib.Auto.ScRecState.EXTERNAL_OR_UNKNOWN:
                    RecLog(StringResources.IS(), origin + StringResources.axI() + report.Text + StringResources.axi());
                    return;
                case VelneFenLib.Auto.ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS:
                    RecLog(StringResources.aEP(), origin + StringResources.a() + report.Text + StringResources.axJ());
                    panelMotive = StringResources.axj() + report.Text;
                    return;
                case VelneFenLib.Auto.ScRecState.POSITION_ALREADY_CLOSED:
                    RecClosedDuringOutage(rec, report, ex, origin);
                    return;
                case VelneFenLib.Auto.ScRecState.OWNED_EXACT_MATCH:
                    // An exact match with no position Info but leftover Records is treated as
                    // leftover orders to cancel, not as a position to adopt.
                    if (report.Info == null && report.Records.Count > 0)
                    {
                        RecOrphanStart(rec, report, ex, origin);
                        return;
                    }
                    RecAdopt(rec, report, ex, origin);
                    return;
                case VelneFenLib.Auto.ScRecState.RECOVERY_CRITICAL_PROTECTION_MISSING:
                    RecProtect(rec, report, origin);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Closes the record for a position that went flat while the strategy was down. When the
        /// record was open, it also rebuilds PnL from the executions and feeds LossTracker and the
        /// setup cooldown.
        /// </summary>
        private void RecClosedDuringOutage(TradeOrder rec, PullbackReport report, List<ReactionSample> ex, string origin)
        {
            double pointValue = PvOfName(rec.Account);
            double pnl = 0d;
            double commission = 0d;
            int closedQty = 0;
            bool matched = false;
            bool wasOpen = rec.Status == StringResources.axK();
            if (wasOpen)
            {
                foreach (ReactionSample e in ex)
                {
                    // RetryCount acts as the direction here: an execution matches only when its
                    // sign equals -RetryCount, so only a value of 1 or -1 can match. Executions
                    // must also be on rec.Account's instrument, at or after UpdatedAt, and not
                    // already listed in rec.Events.
                    if (e.Label != rec.Account || Math.Sign(e.Bars) != -rec.RetryCount
                        || e.Timestamp < rec.UpdatedAt || rec.Events.Contains(e.Kind)) continue;
                    // Generation caps the matched quantity. Example: long, Generation 3, entry
                    // 100, point value 20, sells 2 at 102 then 2 at 103 give 2*2*20=80 plus
                    // 3*1*20=60, so 140; a further sell gives qty 0 and the loop stops.
                    int qty = Math.Min(Math.Abs(e.Bars), rec.Generation - closedQty);
                    if (qty <= 0) break;
                    pnl += (e.Distance - rec.EntryPrice) * rec.RetryCount * qty * pointValue;
                    commission += e.Weight;
                    closedQty += qty;
                    matched = true;
                }
                // Any quantity not covered by executions is priced at Limit, or at Ceiling when
                // Limit is NaN, so PnL is an estimate when matched is false.
                if (closedQty < rec.Generation)
                {
                    double exitPrice = !double.IsNaN(rec.Limit) ? rec.Limit : rec.Ceiling;
                    pnl += (exitPrice - rec.EntryPrice) * rec.RetryCount * (rec.Generation - closedQty) * pointValue;
                }
                try
                {
                    // The key is built only from record fields and the account, so recording the
                    // same trade again produces the same key.
                    string tradeKey = suiteAcct + StringResources.p() + rec.TimeInForce + StringResources.p() + rec.UpdatedAt.Ticks
                                    + StringResources.p() + rec.EntryPrice.ToString(StringResources.Ll(), InvariantCulture);
                    // A commission total of 0 is passed as NaN instead of zero.
                    LossTracker.RecordTrade(suiteAcct, NowEt(), tradeKey, pnl, commission > 0d ? commission : double.NaN);
                }
                catch { }
                // Each bookkeeping step swallows its own errors so the record below is still
                // closed and saved.
                try
                {
                    auto.SetupCooldown.RecordTradeAt(NowEt(), pnl, false, rec.SubmittedAt);
                    SaveRisk();
                }
                catch { }
            }

            // The record is closed and saved even when it was not open. recRec is cleared and the
            // state returns to NONE so RecBlock stops blocking.
            rec.Status = StringResources.axk();
            rec.Comment = StringResources.axL() + origin + StringResources.aN()
                        + (!wasOpen ? StringResources.axm() : matched ? StringResources.axM() : StringResources.axl());
            rec.ExpiresAt = DateTime.UtcNow;
            string saveNote;
            RecordStore.Save(rec, out saveNote);
            recRec = null;
            recState = VelneFenLib.Auto.ScRecState.NONE;
            recText = StringResources.B();
            recOrphanFailed = false;
            Log(StringResources.IS(), StringResources.axN() + rec.Tag + StringResources.Bs() + rec.Account + StringResources.a() + report.Text
                + (wasOpen
                    ? StringResources.arV() + pnl.ToString(StringResources.ahS(), InvariantCulture) + StringResources.Ls() + (matched ? StringResources.B() : StringResources.axn())
                    : StringResources.B())
                + StringResources.axO());
        }
    }
}
