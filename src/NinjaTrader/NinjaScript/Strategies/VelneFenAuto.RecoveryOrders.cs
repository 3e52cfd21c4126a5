/*
 * Keeps one saved recovery record for the Auto's current trade in recRec and updates it from
 * order-state events, entry fills, trade syncs and close events, calling RecSave when a tracked
 * field changes. RecGroupAdd and RecGroupRemove store each group of protective orders as a primary
 * id/order-id pair plus an overflow list of at most 16 keyed strings. The funded-account rules
 * come from saved per-account settings or, failing that, from the hidden properties. They are
 * evaluated at most once a second against live account values, cached in fundLast, and can trigger
 * one close of the Auto's position per breach. The analysis filter wraps auto.AcceptCandidate so
 * that configured context checks can veto candidates, and it counts checks, failures, blocks and
 * missing data for the status row.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.ComponentModel.DataAnnotations; using System.Globalization; using System.IO; using System.Linq; using System.Windows.Media; using NinjaTrader.Cbi; using NinjaTrader.NinjaScript; using NinjaTrader.NinjaScript.DrawingTools; using VelneFenLib; using VelneFenLib.Auto; using System.Timers; using Analysis; using App.Guard; using App.Protection; using App.Trading.Zones; using Indicators; using Resources; using Runtime; using Trading2; using Trading3; using SignalEngine = Trading2.SignalEngine; using TradeSetup = Trading3.TradeSetup; namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        // ===================== Modo recuperacion / reconexion =====================
        private void RecOnOrder(Order order, OrderState st, double stopPrice, double limitPrice)
        {
            // Any exception is caught and passed to RecTr, so a failure in this bookkeeping does
            // not escape the order callback.
            try
            {
                // recSawOrders is set before the filters below, so it records any realtime order
                // activity even when no record is tracked or recT is set.
                if (order != null && State == State.Realtime)
                    recSawOrders = true;
                // The record is only touched in realtime, only while a record exists, and only
                // while recT is null; while recT is set, RecSync reads its trade from recT
                // instead.
                if (recRec == null || recT != null || order == null || State != State.Realtime)
                    return;

                // Null Name and FromEntrySignal fall back to the same resource default, so the
                // comparisons below need no null checks.
                string name = order.Name ?? StringResources.B();
                string fromEntry = order.FromEntrySignal ?? StringResources.B();
                // changed gathers every field update, so RecSave runs at most once per event
                // instead of once per field.
                bool changed = false;

                // The entry order itself (named by the record's TimeInForce, with no
                // FromEntrySignal) ends the record when it is cancelled or rejected with zero
                // fills while Status still holds the ayL value. Status becomes the axk value, the
                // order state goes into Comment, the record is saved, and recRec is cleared, so
                // later events are ignored.
                if (name == recRec.TimeInForce && fromEntry.Length == 0
                    && (st == OrderState.Cancelled || st == OrderState.Rejected)
                    && order.Filled == 0 && recRec.Status == StringResources.ayL())
                {
                    recRec.Status = StringResources.axk();
                    recRec.Comment = StringResources.ayO() + st + StringResources.ayo();
                    RecSave();
                    recRec = null;
                    return;
                }

                // Any other event on the entry order refreshes the stored Id and broker OrderId.
                // They are rewritten only when either one differs, so a repeated identical event
                // causes no save.
                if (name == recRec.TimeInForce && fromEntry.Length == 0)
                {
                    string orderId = order.OrderId ?? StringResources.B();
                    if (order.Id != recRec.BrokerId || orderId != recRec.Broker)
                    {
                        recRec.BrokerId = order.Id;
                        recRec.Broker = orderId;
                        changed = true;
                    }
                }
                else if (fromEntry == recRec.TimeInForce && name == StringResources.arF())
                {
                    // Orders tied to the entry and named by the arF resource form the group held
                    // in ParentId, Strategy and Warnings. Live states add or refresh the member,
                    // and terminal states remove it.
                    if (RecLive(st))
                    {
                        if (RecGroupAdd(ref recRec.ParentId, ref recRec.Strategy, recRec.Warnings, order))
                            changed = true;
                        // Limit follows stopPrice only in Accepted or Working, and only when the
                        // difference is at least 1e-9. For example, a stored 4500.25 and an
                        // incoming 4500.25 give no change and no save.
                        if ((st == OrderState.Accepted || st == OrderState.Working) && !(Math.Abs(stopPrice - recRec.Limit) < 1e-09))
                        {
                            recRec.Limit = stopPrice;
                            changed = true;
                        }
                    }
                    else if (st == OrderState.Cancelled || st == OrderState.Rejected || st == OrderState.Filled)
                    {
                        // clearLast is false here, so removing the last remaining primary leaves
                        // its ids stored and returns false.
                        if (RecGroupRemove(ref recRec.ParentId, ref recRec.Strategy, recRec.Warnings, order, false))
                            changed = true;
                    }
                }
                else if (fromEntry == recRec.TimeInForce && name == StringResources.arS())
                {
                    // The arS-named group lives in ClientId, Route and Notes. Only a Cancelled
                    // member is removed from it, with clearLast true, so Filled or Rejected events
                    // leave its members in place.
                    if (RecLive(st))
                    {
                        if (RecGroupAdd(ref recRec.ClientId, ref recRec.Route, recRec.Notes, order))
                            changed = true;
                        // Unlike Limit above, Average follows limitPrice in any live state, again
                        // ignoring differences below 1e-9.
                        if (!(Math.Abs(limitPrice - recRec.Average) < 1e-09))
                        {
                            recRec.Average = limitPrice;
                            changed = true;
                        }
                    }
                    else if (st == OrderState.Cancelled && RecGroupRemove(ref recRec.ClientId, ref recRec.Route, recRec.Notes, order, true))
                    {
                        changed = true;
                    }
                }

                if (changed)
                    RecSave();
            }
            catch (Exception ex)
            {
                RecTr(StringResources.ayN(), ex.Message);
            }
        }

        /// <summary>
        /// Adds or refreshes order o in a group stored as a primary (db, oid) plus the overflow
        /// list extra, and returns true only when something changed. An unset primary is db below
        /// zero together with a zero-length oid. A match on Id updates the order id, a match on a
        /// non-empty order id updates the Id, and otherwise the overflow list is searched.
        /// </summary>
        private static bool RecGroupAdd(ref long db, ref string oid, List<string> extra, Order o)
        {
            string orderId = o.OrderId ?? StringResources.B();
            if (db < 0 && oid.Length == 0)
            {
                db = o.Id;
                oid = orderId;
                return true;
            }
            // Same numeric Id, so only the broker order id can differ. For example, db 12 with oid
            // "" and an event with Id 12 and OrderId "ABC" sets oid to "ABC" and returns true.
            if (db == o.Id)
            {
                if (oid == orderId)
                    return false;
                oid = orderId;
                return true;
            }
            // The order id must be non-empty, so an order without a broker id cannot match the
            // primary through its order id.
            if (orderId.Length > 0 && oid == orderId)
            {
                db = o.Id;
                return true;
            }
            // Overflow entries are text built by TradeOrder.FormatKey and read back with ParseKey.
            // A matching entry is rewritten only if its formatted text differs, so a repeat event
            // returns false.
            for (int i = 0; i < extra.Count; i++)
            {
                long id;
                string key;
                TradeOrder.ParseKey(extra[i], out id, out key);
                if (id == o.Id || (orderId.Length > 0 && key == orderId))
                {
                    string entry = TradeOrder.FormatKey(o.Id, orderId);
                    if (extra[i] == entry)
                        return false;
                    extra[i] = entry;
                    return true;
                }
            }
            // The overflow list is capped at 16 entries, so a further distinct order is not
            // recorded and false is returned.
            if (extra.Count >= 16)
                return false;
            extra.Add(TradeOrder.FormatKey(o.Id, orderId));
            return true;
        }

        /// <summary>
        /// Removes o from the group. If o is the primary and overflow entries exist, the first one
        /// is promoted. For example, primary 10 with extra [11, 12] becomes primary 11 with extra
        /// [12]. With an empty list, clearLast decides whether the primary resets to -1 or stays as
        /// it is.
        /// </summary>
        private static bool RecGroupRemove(ref long db, ref string oid, List<string> extra, Order o, bool clearLast)
        {
            string orderId = o.OrderId ?? StringResources.B();
            if (db == o.Id || (orderId.Length > 0 && oid == orderId))
            {
                if (extra.Count == 0)
                {
                    if (!clearLast)
                        return false;
                    db = -1;
                    oid = StringResources.B();
                    return true;
                }
                long nextId;
                string nextKey;
                TradeOrder.ParseKey(extra[0], out nextId, out nextKey);
                extra.RemoveAt(0);
                db = nextId;
                oid = nextKey;
                return true;
            }
            // A non-primary member is found by Id or non-empty order id and removed from the
            // overflow list. No match returns false, so the caller does not save.
            for (int i = 0; i < extra.Count; i++)
            {
                long id;
                string key;
                TradeOrder.ParseKey(extra[i], out id, out key);
                if (id == o.Id || (orderId.Length > 0 && key == orderId))
                {
                    extra.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records executions and fill data for the entry order named by the record, under the same
        /// realtime and recT gates as RecOnOrder.
        /// </summary>
        private void RecOnEntryFill(Order o, string executionId, DateTime time)
        {
            try
            {
                if (recRec == null || recT != null || o == null || o.Name != recRec.TimeInForce || State != State.Realtime)
                    return;
                // Each execution id is stored once, so a repeated callback for the same execution
                // adds nothing.
                if (!string.IsNullOrEmpty(executionId) && !recRec.Events.Contains(executionId))
                    recRec.Events.Add(executionId);
                // Only Filled or PartFilled states update status and size. Generation takes the
                // cumulative filled quantity, and EntryPrice takes the average fill price.
                if (o.OrderState == OrderState.Filled || o.OrderState == OrderState.PartFilled)
                {
                    recRec.Status = StringResources.axK();
                    recRec.Generation = o.Filled;
                    recRec.EntryPrice = o.AverageFillPrice;
                    recRec.UpdatedAt = time;
                    // Three clocks are stored: the execution time as given, the current UTC time
                    // at processing, and the execution time converted by ToEt.
                    recRec.ClosedAt = DateTime.UtcNow;
                    recRec.SubmittedAt = ToEt(time);
                    recRec.BrokerId = o.Id;
                    recRec.Broker = o.OrderId ?? StringResources.B();
                    // The matching trade is looked up by DefaultNote. If it is not in OpenTrades
                    // yet, the risk and stop fields keep their previous values.
                    TradePosition t = auto.OpenTrades.Find(x => x.DefaultNote == recRec.TimeInForce);
                    if (t != null)
                    {
                        recRec.Spread = t.RiskPerUnit;
                        recRec.Ceiling = t.InitialStop;
                        recRec.Trigger = t.StopPrice;
                        // A NaN PendingStop means no pending stop, so Average keeps the value
                        // taken from limit order events.
                        if (!double.IsNaN(t.PendingStop))
                            recRec.Average = t.PendingStop;
                    }
                }
                // The record is saved on every call that passes the gate, even one that neither
                // adds an execution nor reports a fill.
                RecSave();
            }
            catch (Exception ex)
            {
                RecTr(StringResources.ayN(), ex.Message);
            }
        }

        /// <summary>
        /// Copies the trade's current management state into the record and saves only when the
        /// serialized form changed. The trade is recT when set, otherwise the open trade whose
        /// DefaultNote matches the record.
        /// </summary>
        private void RecSync(string why)
        {
            if (recRec == null || !RecApplies() || State != State.Realtime)
                return;
            TradePosition t = recT ?? auto.OpenTrades.Find(x => x.DefaultNote == recRec.TimeInForce);
            if (t == null)
                return;

            int qty = 0;
            if (recT == null)
            {
                // Without recT, the quantity is the sum of Left over live entries whose Group, or
                // their key when Group is null, names the record. For example, {Group T, Left 2}
                // and {key T, Group null, Left 1} give 3.
                foreach (KeyValuePair<string, Live> kv in live)
                {
                    if ((kv.Value.Group ?? kv.Key) == recRec.TimeInForce)
                        qty += kv.Value.Left;
                }
            }
            else
            {
                qty = recRec.Generation;
            }

            // The signature is taken before the updates, and RecSig ignores Ticket and ExpiresAt,
            // so changes to those two alone never trigger a save.
            string before = RecSig(recRec);
            recRec.Trigger = t.StopPrice;
            recRec.StopPrice = t.MaxFavorable;
            recRec.TargetPrice = t.MaxAdverse;
            recRec.Kind = t.Phase.ToString();
            recRec.Slippage = t.TrailStopPrice;
            recRec.IsBreakEven = t.PartialDone;
            // The phase maps onto three flags: IsCancelled for any phase other than Inicial,
            // IsRejected for ProfitLock or Trailing, and IsExpired for Trailing only.
            recRec.IsCancelled = t.Phase != MpTradePhase.Inicial;
            recRec.IsRejected = t.Phase == MpTradePhase.ProfitLock || t.Phase == MpTradePhase.Trailing;
            recRec.IsExpired = t.Phase == MpTradePhase.Trailing;
            // Generation is overwritten only when Status holds the axK value and some quantity is
            // open, so a zero count never erases the filled size.
            if (recRec.Status == StringResources.axK() && qty > 0)
                recRec.Generation = qty;
            if (RecSig(recRec) != before)
                RecSave();
        }

        /// <summary>
        /// Serializes the record with Ticket zeroed and ExpiresAt set to MinValue, then puts both
        /// values back. The record is changed in place for the duration of the call.
        /// </summary>
        private static string RecSig(TradeOrder r)
        {
            long ticket = r.Ticket;
            DateTime expires = r.ExpiresAt;
            r.Ticket = 0;
            r.ExpiresAt = DateTime.MinValue;
            string sig = RecordStore.Serialize(r);
            r.Ticket = ticket;
            r.ExpiresAt = expires;
            return sig;
        }

        private void RecOnClosed(string name, string exit)
        {
            try
            {
                // Only the close of the trade named by the record counts, and only while recT is
                // null.
                if (recRec == null || recT != null || name != recRec.TimeInForce)
                    return;
                recRec.Status = StringResources.axk();
                recRec.Comment = exit ?? StringResources.B();
                // Generation is set to 0 before saving so that the stored record shows no open
                // quantity. recRec is then cleared so that later events are ignored.
                recRec.Generation = 0;
                RecSave();
                recRec = null;
            }
            catch (Exception ex)
            {
                RecTr(StringResources.ayN(), ex.Message);
            }
        }

        /// <summary>
        /// Builds the recovery panel line and its color code (0, 2, 3 or 4), or returns null when
        /// nothing should show. The checks run in priority order and the first match wins: safe
        /// block, critical message, an active recT, specific states, then waiting conditions.
        /// </summary>
        private string RecPanelText(out int color)
        {
            color = 0;
            if (!RecApplies())
                return null;
            if (recState == ScRecState.RECOVERY_ERROR_SAFE_BLOCK)
            {
                color = 3;
                return StringResources.ayP() + recText;
            }
            if (recCritical != null)
            {
                color = 3;
                return StringResources.ayp() + recCritical;
            }
            if (recT != null)
            {
                color = 4;
                string where = recRec != null ? recRec.Tag + StringResources.a() + recRec.Side : StringResources.B();
                // The stop text shows the price from RecStopRef, with the count appended when
                // recStops holds more than one stop. Without recStop, a resource placeholder is
                // shown.
                string stop = recStop != null
                    ? FormatPrice(RecStopRef().StopPrice) + (recStops.Count > 1 ? StringResources.aM() + recStops.Count + StringResources.ayq() : StringResources.B())
                    : StringResources.Ce();
                return StringResources.ayQ() + where + StringResources.MQ() + stop + (recChangePending ? StringResources.ayR() : StringResources.B()) + StringResources.ayr();
            }
            // OWNED_EXACT_MATCH returns text only when recOrphanSent is set; otherwise it falls
            // through to the waiting check below.
            switch (recState)
            {
                case ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS:
                    color = 3;
                    return StringResources.ayS() + recText;
                case ScRecState.RECOVERY_CRITICAL_PROTECTION_MISSING:
                    color = 3;
                    return StringResources.ays() + recText;
                case ScRecState.EXTERNAL_OR_UNKNOWN:
                    color = 2;
                    return StringResources.ayT() + recText;
                case ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED:
                    color = 3;
                    return StringResources.ayt() + recText;
                case ScRecState.OWNED_EXACT_MATCH:
                    if (recOrphanSent)
                    {
                        color = 2;
                        return StringResources.ayU();
                    }
                    break;
            }
            // Pending, lost connection or account sync all share one amber line, which uses
            // recText when it has text and a resource fallback otherwise.
            if (recPending || recConnLost || recState == ScRecState.WAITING_ACCOUNT_SYNC)
            {
                color = 2;
                return StringResources.ayu() + (recText.Length > 0 ? recText : StringResources.ayV());
            }
            return null;
        }

        // ===================== Reglas de fondeo =====================
        [Display(Name = "Drawdown máximo de la cuenta $ (0 = apagado)", Description = "Regla de la empresa de fondeo para la CUENTA ENTERA (también lo manual y el Copiador). Cuando la equity de la cuenta (NetLiquidation de NinjaTrader = saldo + P/L abierto) llega al suelo, el Auto no abre nada nuevo el resto del día: «DRAWDOWN DE CUENTA ALCANZADO». Nunca mueve stops ni bloquea lo manual. 0 = apagado.", Order = 1, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        [Browsable(false)]
        [Range(0, 10000000)]
        public double FondeoDrawdownMax
        {
            get { return fundDd; }
            // Negative input is stored as 0, which is the off value for this rule.
            set { fundDd = Math.Max(0d, value); }
        }

        [Display(Name = "Modo del drawdown", Description = "Trailing: suelo = máximo de la equity − drawdown (sube con cada máximo, P/L abierto incluido). Fijo: suelo = saldo inicial − drawdown (no sube). TrailingHastaSaldoInicial: sube con el máximo hasta llegar al saldo inicial y ahí se queda.", Order = 2, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        [Browsable(false)]
        public ScDrawdownMode FondeoModo
        {
            get { return fundMode; }
            set { fundMode = value; }
        }

        [Display(Name = "Cerrar posición del Auto al alcanzarlo", Description = "Al llegar al drawdown, cierra la operación del Auto (y cancela su entrada pendiente) por el camino de siempre del botón CERRAR. Lo manual no se toca. Por defecto SÍ.", Order = 3, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        [Browsable(false)]
        public bool FondeoCerrarAlAlcanzar
        {
            get { return fundClose; }
            set { fundClose = value; }
        }

        [Range(0, 100000000)]
        [Browsable(false)]
        [Display(Name = "Saldo inicial de la cuenta $ (0 = el primero que se vea)", Description = "El saldo con el que empezó la cuenta de fondeo (p. ej. 50000). Lo usan el drawdown Fijo / Trailing hasta saldo inicial y el objetivo de la evaluación. 0 = la primera equity que vea el Auto (se guarda).", Order = 4, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        public double FondeoSaldoInicial
        {
            get { return fundStart; }
            set { fundStart = Math.Max(0d, value); }
        }

        [Browsable(false)]
        [Range(0, 10000000)]
        [Display(Name = "Objetivo de beneficio del día $ (0 = apagado)", Description = "Cuando el REALIZADO del día de la cuenta (NinjaTrader, neto de comisiones del bróker) llega a esta cifra, el Auto no abre nada nuevo hasta el día siguiente: «OBJETIVO DEL DÍA ALCANZADO». Lo abierto sigue con su gestión. 0 = apagado.", Order = 5, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        public double FondeoObjetivoDia
        {
            get { return fundDay; }
            set { fundDay = Math.Max(0d, value); }
        }

        [Range(0, 100000000)]
        [Display(Name = "Objetivo de la evaluación $ (0 = apagado)", Description = "Beneficio de la evaluación desde el saldo inicial (saldo realizado − saldo inicial). Al llegar, el Auto no abre nada nuevo: «OBJETIVO DE LA EVALUACIÓN ALCANZADO». 0 = apagado.", Order = 6, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        [Browsable(false)]
        public double FondeoObjetivoEvaluacion
        {
            get { return fundEval; }
            set { fundEval = Math.Max(0d, value); }
        }

        [Display(Name = "Máximo conocido de la cuenta $ (0 = no)", Description = "El máximo (high-water mark) que dice tu empresa de fondeo para esta cuenta, si lo sabes (p. ej. 52500). La Suite usa el MAYOR entre este y el que ha guardado ella: solo puede subir el suelo, nunca bajarlo. Se guarda con la cuenta: bajarlo después NO reduce el máximo guardado. 0 = no se usa.", Order = 7, GroupName = "06b. (oculto) reglas de fondeo de plantillas antiguas")]
        [Range(0, 100000000)]
        [Browsable(false)]
        public double FondeoMaximoConocido
        {
            get { return fundKnown; }
            set { fundKnown = Math.Max(0d, value); }
        }

        [Browsable(false)]
        public string PerfilTalsaTec
        {
            // The getter returns a resource value and the setter discards its input, so a value
            // from a saved template is not kept.
            get { return StringResources.B(); }
            set { }
        }

        [Browsable(false)]
        public string PerfilTalsaTecUltimo
        {
            get { return StringResources.B(); }
            set { }
        }

        /// <summary>
        /// Returns the saved settings for suiteAcct (or Account.Name) when they load and report
        /// Any. Otherwise it builds a rule from the hidden properties, including when loading
        /// throws. Every read loads again, and the settings root is set under UserDataDir the first
        /// time it is empty.
        /// </summary>
        public DrawdownRule FundedConfig
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(SettingsFile.RootDirectory))
                        SettingsFile.RootDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.ayv());
                    DrawdownRule saved = SettingsFile.LoadSettings(suiteAcct ?? (Account != null ? Account.Name : null));
                    if (saved != null && saved.Any)
                        return saved;
                }
                catch
                {
                }
                DrawdownRule rule = new DrawdownRule();
                rule.AccountDrawdown = fundDd;
                rule.Mode = fundMode;
                rule.Enabled = fundClose;
                // fundStart goes into DrawdownLimit, fundKnown into TrailingFloor and fundClose
                // into Enabled.
                rule.DrawdownLimit = fundStart;
                rule.DayTarget = fundDay;
                rule.EvaluationTarget = fundEval;
                rule.TrailingFloor = fundKnown;
                return rule;
            }
        }

        public LimitResult FundedLast
        {
            get { return fundLast; }
        }

        /// <summary>
        /// Returns NaN for a null account or for any exception, so missing values reach the
        /// evaluator as NaN rather than as zero.
        /// </summary>
        private static double AcctGet(Account a, AccountItem i)
        {
            try { return a != null ? a.Get(i, Currency.UsDollar) : double.NaN; }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Returns the current funded-rule message text, or null. It does nothing unless a rule is
        /// active, suiteAcct is set and the strategy is realtime.
        /// </summary>
        private string SuiteFundedBlock(DateTime nowEt)
        {
            DrawdownRule rule = FundedConfig;
            if (!rule.Any || suiteAcct == null || State != State.Realtime)
                return null;

            LimitResult result;
            try
            {
                SuiteFundedDir();
                if (Account == null)
                    throw new InvalidOperationException(StringResources.ayW());
                double netLiquidation = AcctGet(Account, AccountItem.NetLiquidation);
                double cash = AcctGet(Account, AccountItem.CashValue);
                double unrealized = AcctGet(Account, AccountItem.UnrealizedProfitLoss);
                double realized = AcctGet(Account, AccountItem.RealizedProfitLoss);
                // The equity figure comes from LimitEvaluator.ResolveLimit over net liquidation,
                // cash and unrealized P/L. The evaluation is keyed by suiteAcct and receives both
                // UTC and ET times.
                result = FundedSourceCache.EvaluateForTag(suiteAcct, rule, LimitEvaluator.ResolveLimit(netLiquidation, cash, unrealized), cash, realized, DateTime.UtcNow, nowEt, suiteInst);
            }
            catch (Exception ex)
            {
                // On any failure the result is built as active, with the rule's amounts and a
                // block message carrying the exception text, so a failed evaluation still reports
                // as a block.
                result = new LimitResult();
                result.IsActive = true;
                result.Mode = rule.Mode;
                result.DrawdownAmount = rule.AccountDrawdown;
                result.DayTargetAmount = rule.DayTarget;
                result.EvaluationTargetAmount = rule.EvaluationTarget;
                LimitEvaluator.AddBlock(result, StringResources.ayw() + ex.Message, null);
                try
                {
                    TraceLog.Write(StringResources.TL(), StringResources.aEL(), StringResources.aEO(), StringResources.aGM() + suiteAcct + StringResources.ayX() + ex.Message + StringResources.aGQ() + DateTime.UtcNow.ToString(StringResources.aEY(), CultureInfo.InvariantCulture));
                }
                catch
                {
                }
            }

            // The result is stored for FundedLast and for the report rows, whether it came from
            // evaluation or from the failure path.
            fundLast = result;
            // A message is logged only when its text changes, so repeated ticks with the same
            // block log once. Clearing the text when there are no messages lets the same message
            // log again if it comes back.
            if (result.Messages != null && fundLoggedText != result.Messages)
            {
                fundLoggedText = result.Messages;
                Log(StringResources.ayx(), result.Messages);
            }
            else if (result.Messages == null)
            {
                fundLoggedText = null;
            }

            // A breach calls SuiteFundedClose only when rule.Enabled is true. fundCloseSent resets
            // only when there is no breach, so at most one close is sent per breach episode.
            if (result.DrawdownBreached)
            {
                if (rule.Enabled)
                    SuiteFundedClose();
            }
            else
            {
                fundCloseSent = false;
            }
            return result.Messages;
        }

        private static void SuiteFundedDir()
        {
            FundedSourceCache.SetStoreRoot(FundedSourceCache.BuildFilePath(NinjaTrader.Core.Globals.UserDataDir));
        }

        private void SuiteFundedClose()
        {
            // If there are no live entries and no working entry, the method returns before setting
            // fundCloseSent. A later entry during the same breach can therefore still be closed.
            if (fundCloseSent || auto == null)
                return;
            if (live.Count == 0 && !AnyEntryWorking())
                return;
            fundCloseSent = true;
            ClientClose();
            Log(StringResources.ayx(), StringResources.ayY());
        }

        /// <summary>
        /// Runs the funded evaluation at most once per 1000 ms of UTC time. For example, a previous
        /// tick at 10:00:00.400 and a current time of 10:00:01.200 are only 800 ms apart, so the
        /// call returns.
        /// </summary>
        private void SuiteFundedTick()
        {
            if (State != State.Realtime)
                return;
            DateTime now = DateTime.UtcNow;
            if ((now - fundTickUtc).TotalMilliseconds < 1000d)
                return;
            // With no active rule, the timestamp still advances, so the settings load inside
            // FundedConfig happens at most once a second.
            if (!FundedConfig.Any)
            {
                fundTickUtc = now;
                return;
            }
            DateTime again = DateTime.UtcNow;
            if ((again - fundTickUtc).TotalMilliseconds < 1000d)
                return;
            fundTickUtc = again;
            SuiteFundedBlock(NowEt());
        }

        /// <summary>
        /// Adds the funded-rules section to the report: the rule's settings text under a values
        /// key, then a rule summary, the last status, any messages and the floor.
        /// </summary>
        private void SuiteCcFundedRows(ScanReportBuilder b)
        {
            DrawdownRule rule = FundedConfig;
            if (!rule.Any)
                return;
            b.values[StringResources.ack()] = rule.ToSettingsText();
            LimitResult last = fundLast;
            b.AddSection(StringResources.ayy());

            // Only positive amounts appear in the summary. The drawdown part falls back to a
            // resource text when the drawdown is 0, and the close marker is added when Enabled is
            // set.
            string rules =
                (rule.AccountDrawdown > 0d
                    ? StringResources.ayz() + rule.AccountDrawdown.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aRQ() + DrawdownRule.ModeLabel(rule.Mode) + (rule.Enabled ? StringResources.aZA() : StringResources.B()) + StringResources.aN()
                    : StringResources.ayZ())
                + (rule.DayTarget > 0d ? StringResources.aZa() + rule.DayTarget.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() : StringResources.B())
                + (rule.EvaluationTarget > 0d ? StringResources.aZB() + rule.EvaluationTarget.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() : StringResources.B())
                + (rule.DrawdownLimit > 0d ? StringResources.aZb() + rule.DrawdownLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() : StringResources.B())
                + (rule.TrailingFloor > 0d ? StringResources.aZC() + rule.TrailingFloor.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() : StringResources.B());
            b.AddLine(StringResources.aGa(), rules);

            // Before any evaluation there is no status code, and the text depends on whether the
            // strategy is realtime.
            string status = last == null
                ? (State == State.Realtime ? StringResources.xn() : StringResources.aZc())
                : LimitEvaluator.DescribeStatus(last);
            b.AddLine(StringResources.Uj(), status, last == null ? 0 : LimitEvaluator.GetStatusCode(last));

            // Messages get severity 3 when the drawdown is breached or the result is blocked, and
            // 1 otherwise.
            if (last != null && last.Messages != null)
                b.AddLine(StringResources.aEQ(), last.Messages, last.DrawdownBreached || last.IsBlocked ? 3 : 1);
            // The floor line appears only for an active result with a known ActiveFloor. The
            // drawdown level is appended when it is not NaN.
            if (last != null && last.IsActive && !double.IsNaN(last.ActiveFloor))
                b.AddLine(StringResources.aZD(), LimitEvaluator.FormatAmount(last.ActiveFloor) + (double.IsNaN(last.DrawdownLevel) ? StringResources.B() : StringResources.aFt() + LimitEvaluator.FormatAmount(last.DrawdownLevel)) + StringResources.aZd(), 0);
            b.AddLine(StringResources.aZE(), StringResources.aZe(), 0);
        }

        public OsvSession OsvEngine { get { return OsvFeed; } }
        public P5Session P5vEngine { get { return P5VwapFeed; } }
        public SignalEngine CtxEngine { get { return ctx; } }
        /// <summary>
        /// True when the setup's Timeframe is a code known to OsvSession or P5Session; a null setup
        /// gives false.
        /// </summary>
        public static bool IsCand23(TradeSetup s) { return s != null && (OsvSession.IsKnownCode(s.Timeframe) || P5Session.IsP5Code(s.Timeframe)); }

        /// <summary>
        /// Counts every failure and keeps the latest text in c23Err, but prints only the first
        /// three, which limits output when a failure repeats.
        /// </summary>
        private void C23Fail(string donde, Exception ex)
        {
            c23Errors++;
            c23Err = donde + ": " + ex.GetType().Name + " — " + ex.Message;
            if (c23Errors <= 3) Print("R5F3- FALLO al " + donde + ": " + ex.Message + " (SALTA_FIX_BIT_FALLA_R8=true para apagarlo)");
        }

        // ===================== Analisis (filtro de entrada + diagnostico) =====================
        private static bool AnaIn(string list, string id)
        {
            // The list may be separated by commas, semicolons or spaces, and ids match
            // case-insensitively. For example, "A1; b2" contains "B2", and an empty list or id
            // gives false.
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(id))
                return false;
            foreach (string part in list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(part.Trim(), id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool AnaHasText(string s)
        {
            // A string of only whitespace counts as not set.
            return !string.IsNullOrEmpty(s) && s.Trim().Length > 0;
        }

        private bool AnaAny()
        {
            // The filter is active when any of the six check lists has text.
            return AnaHasText(AnaEstEn) || AnaHasText(AnaTrenEn) || AnaHasText(AnaVwapEn) || AnaHasText(AnaPocEn) || AnaHasText(AnaExtEn) || AnaHasText(AnaMceEn);
        }

        private bool AnaHas(string id)
        {
            // True when id appears in any of the six lists; only those lists are then checked by
            // AnaCheck.
            return AnaIn(AnaEstEn, id) || AnaIn(AnaTrenEn, id) || AnaIn(AnaVwapEn, id) || AnaIn(AnaPocEn, id) || AnaIn(AnaExtEn, id) || AnaIn(AnaMceEn, id);
        }

        /// <summary>
        /// Checks id against each list that names it, using the snapshot in anaLast and d as the
        /// signed setup direction. Missing data sets nd without adding a failure. It returns the
        /// joined failure texts, so an empty result means every check passed or had no data.
        /// </summary>
        private string AnaCheck(string id, int d, out bool nd)
        {
            nd = false;
            List<string> fails = new List<string>();
            SessionContext snap = anaLast;
            // anaLast is read once into snap, so every check uses the same snapshot. With no
            // snapshot at all, the result is no data and no failures.
            if (snap == null)
            {
                nd = true;
                return StringResources.B();
            }

            if (AnaIn(AnaEstEn, id))
            {
                // A Context State of 0 counts as no data. Otherwise any direction other than d
                // fails, with a separate text when the direction is 0.
                if (snap.Context == null || snap.Context.State == 0)
                    nd = true;
                else if (snap.Context.Direction != d)
                    fails.Add(snap.Context.Direction == 0 ? StringResources.aZg() : StringResources.aZG());
            }

            if (AnaIn(AnaTrenEn, id))
            {
                if (snap.Sessions == null || snap.Sessions.TrainState == 0)
                {
                    nd = true;
                }
                else
                {
                    // The trend uses Level when it is non-zero and falls back to Sequence.
                    int trend = snap.Sessions.Level != 0 ? snap.Sessions.Level : snap.Sessions.Sequence;
                    if (trend != d)
                        fails.Add(trend == 0 ? StringResources.aZh() : StringResources.aZH());
                }
            }

            if (AnaIn(AnaVwapEn, id))
            {
                // The sign of (Ceiling − Poc) · d must be positive, and zero fails. With d = 1,
                // Ceiling 100 and Poc 101, the product is −1 and the check fails; with d = −1 the
                // product is +1 and it passes.
                if (!snap.IsActive || double.IsNaN(snap.Poc) || double.IsNaN(snap.Ceiling))
                    nd = true;
                else if ((snap.Ceiling - snap.Poc) * d <= 0d)
                    fails.Add(StringResources.Nk());
            }

            if (AnaIn(AnaPocEn, id))
            {
                // Same sign test with Ask in place of Poc, and it needs IsClosing and both values.
                if (!snap.IsClosing || double.IsNaN(snap.Ask) || double.IsNaN(snap.Ceiling))
                    nd = true;
                else if ((snap.Ceiling - snap.Ask) * d <= 0d)
                    fails.Add(StringResources.aZI());
            }

            if (AnaIn(AnaExtEn, id))
            {
                // Fails only when DistanceBand is at least 2 and DistanceSign equals d.
                if (snap.Structure == null)
                    nd = true;
                else if (snap.Structure.DistanceBand >= 2 && snap.Structure.DistanceSign == d)
                    fails.Add(StringResources.aZi());
            }

            if (AnaIn(AnaMceEn, id))
            {
                // Fails only when the journal trend is exactly opposite to d, so a trend of 0
                // passes.
                if (snap.Journal == null)
                    nd = true;
                else if (snap.Journal.TrendDirection == -d)
                    fails.Add(StringResources.aZJ());
            }

            return string.Join(StringResources.a(), fails.ToArray());
        }

        /// <summary>
        /// Decides whether a candidate may proceed. It passes without counting when the setup is
        /// null, Rank is 0, no list is set, or the setup's context code is in no list.
        /// </summary>
        private bool AnaAllow(TradeSetup sg)
        {
            if (sg == null || sg.Rank == 0 || !AnaAny())
                return true;
            string id = ContextCodes.GetContextCode(sg);
            if (!AnaHas(id))
                return true;

            bool noData;
            string fails = AnaCheck(id, sg.Rank, out noData);
            anaChk++;
            // Missing data alone never blocks; it only increments anaNoData.
            if (noData)
                anaNoData++;

            string when = anaLast != null ? anaLast.CurrentTime.ToString(StringResources.aQs(), CultureInfo.InvariantCulture) + StringResources.Bs() : StringResources.B();
            string what = id + StringResources.Bs() + (sg.Rank > 0 ? StringResources.bD() : StringResources.bc());
            if (fails.Length == 0)
            {
                anaLastTxt = when + what + StringResources.aZj() + (noData ? StringResources.aZK() : StringResources.B());
                return true;
            }

            anaFail++;
            // With AnaExigir off, failures are counted and recorded in the last-check text, but
            // the candidate is still allowed.
            if (!AnaExigir)
            {
                anaLastTxt = when + what + StringResources.aZk() + fails + StringResources.aZL();
                return true;
            }

            anaBlock++;
            anaLastTxt = when + what + StringResources.aZl() + fails + StringResources.aN();
            // Blocks are always counted, but only the first 20 are printed, and only in realtime.
            if (anaBlock <= 20 && State == State.Realtime)
                Print(StringResources.aZM() + anaLastTxt);
            return false;
        }

        /// <summary>
        /// Resets the counters and chains the analysis filter in front of any existing
        /// AcceptCandidate.
        /// </summary>
        private void AnaSetup()
        {
            anaChk = 0;
            anaFail = 0;
            anaBlock = 0;
            anaNoData = 0;
            anaLastTxt = StringResources.B();
            // The existing filter is captured before the early return, but it is replaced only
            // when some list is set.
            Func<TradeSetup, bool> prev = auto.AcceptCandidate;
            if (!AnaAny())
                return;
            auto.AcceptCandidate = sg =>
            {
                bool ok;
                try
                {
                    ok = AnaAllow(sg);
                }
                catch (Exception ex)
                {
                    // An exception in the check is counted through C23Fail and treated as allowed,
                    // so a failing filter does not stop entries.
                    C23Fail(StringResources.Cbi(), ex);
                    ok = true;
                }
                // The previous filter runs only when this one allows the candidate, and a null
                // previous filter counts as allowing.
                return ok && (prev == null || prev(sg));
            };
        }

        /// <summary>
        /// Builds the analysis status row: a resource text when nothing is configured, otherwise
        /// the configured lists, the counters and the last decision. The color is 2 when AnaExigir
        /// is on and 0 otherwise.
        /// </summary>
        private string AnaRow(out int color)
        {
            color = 0;
            if (!AnaAny())
                return StringResources.aZm();

            List<string> parts = new List<string>();
            if (AnaHasText(AnaEstEn))
                parts.Add(StringResources.aZN() + AnaEstEn.Trim() + StringResources.aps());
            if (AnaHasText(AnaTrenEn))
                parts.Add(StringResources.aZn() + AnaTrenEn.Trim() + StringResources.aps());
            if (AnaHasText(AnaVwapEn))
                parts.Add(StringResources.aZO() + AnaVwapEn.Trim() + StringResources.aps());
            if (AnaHasText(AnaPocEn))
                parts.Add(StringResources.aZo() + AnaPocEn.Trim() + StringResources.aps());
            if (AnaHasText(AnaExtEn))
                parts.Add(StringResources.aZP() + AnaExtEn.Trim() + StringResources.aps());
            if (AnaHasText(AnaMceEn))
                parts.Add(StringResources.aZp() + AnaMceEn.Trim() + StringResources.aps());
            if (AnaExigir)
                color = 2;

            return (AnaExigir ? StringResources.aZq() : StringResources.aZQ())
                + string.Join(StringResources.a(), parts.ToArray())
                + StringResources.aZR() + anaChk
                + StringResources.aZr() + anaFail
                + StringResources.aZS() + anaBlock
                + StringResources.aZs() + anaNoData
                + (anaLastTxt.Length > 0 ? StringResources.aOX() + anaLastTxt : StringResources.B());
        }
    }
}
