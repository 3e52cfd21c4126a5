/*
 * Decides for each new signal whether it passes, is discarded or is held until the context
 * confirms it, and keeps counts and a bounded log of every decision. EvaluateSignal is the entry
 * point: it derives a code through ContextCodes and asks CapaResolver for the capa. Evidence capas
 * then go to DecisionEngine through EvaluateWithRule, and most others go to DecisionRules over the
 * flow from BarProvider. When QueueDeferred is on, waiting signals go into PendingEntries, and
 * ResolvePending, called on later bars, turns them into retry setups, discards them or rejects
 * them after the allowed bars. CurrentTime must be set before EvaluateSignal, because log rows,
 * decisions and queued entries take their time from it.
 */
using System;
using Indicators;
using Resources;
using VelneFenLib.Auto;
using Trading3;

namespace Trading2
{
    /// <summary>
    /// Registro de traza del contexto por señal: decide si una señal entra, se descarta o queda en
    /// espera de confirmación, y anota cada decisión.
    /// </summary>
    public sealed class SignalEngine2
    {
        public const string LogMarker = "|CTXW";

        /// <summary>Capa por señal. Sin conectar todo es REGISTRO.</summary>
        public Func<string, ScCtxCapa> CapaResolver = code => ScCtxCapa.REGISTRO;

        /// <summary>Lectura del flujo para una hora y una dirección.</summary>
        public Func<DateTime, int, SignalRecord> BarProvider;

        /// <summary>Si está activo, las señales en espera se encolan en lugar de dejarse pasar.</summary>
        public bool QueueDeferred;
        /// <summary>
        /// For entries queued by the flow rules, this is the number of later bars an entry may
        /// wait. Zero or less turns ESPERAR straight into ENTRAR in EvaluateSignal.
        /// </summary>
        public int MinWaitBars = 3;
        /// <summary>
        /// How far the close may run in the signal's direction while it waits, in multiples of the
        /// entry-to-risk distance, before ResolvePending discards the entry.
        /// </summary>
        public double RiskMultiplier = 1.0;

        /// <summary>Qué hacer cuando faltan los datos del flujo.</summary>
        public ScCtxSinDatos NoDataPolicy;

        /// <summary>Filtro de dirección de la capa.</summary>
        public ScCtxDir DirectionFilter;

        /// <summary>Señales esperando confirmación del contexto.</summary>
        public readonly System.Collections.Generic.List<PendingEntry> PendingEntries = new System.Collections.Generic.List<PendingEntry>();

        /// <summary>Últimas anotaciones a mostrar en el panel.</summary>
        public readonly System.Collections.Generic.List<LogRow> LogRows = new System.Collections.Generic.List<LogRow>();
        /// <summary>
        /// Latest row per setup code. Unlike LogRows, it is never trimmed.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, LogRow> LogByKey = new System.Collections.Generic.Dictionary<string, LogRow>();
        /// <summary>
        /// Bar time used by EvaluateSignal for log rows, decisions and each queued entry's
        /// ExpiresAt.
        /// </summary>
        public DateTime CurrentTime;
        /// <summary>
        /// Copied into each queued entry as its upper and lower limits. While these stay NaN, every
        /// comparison with the close is false, so no queued entry counts as past its limit.
        /// </summary>
        public double InitialUpper = double.NaN;
        public double InitialLower = double.NaN;
        /// <summary>
        /// Counters reported by Summary. ExpiredCount counts waits confirmed into a retry.
        /// RejectCount counts waits that ran out of bars, and those are also added to DiscardCount.
        /// </summary>
        public int EnterCount;
        public int WaitCount;
        public int DiscardCount;
        public int NoDataCount;
        public int ExpiredCount;
        public int RejectCount;

        /// <summary>Política de entrada por setup; null = la de la capa.</summary>
        public Func<string, EntryPolicy> RuleProvider;

        /// <summary>Paquete de contexto vivo. Sin conectar devuelve null.</summary>
        public Func<DateTime, SessionRow> ContextProvider;
        /// <summary>
        /// Returns a non-null reason to block a signal; an exception thrown by it counts as no
        /// block.
        /// </summary>
        public Func<TradeSetup, string, string> ExternalFilter;
        /// <summary>
        /// Receives every DecisionRecord produced by RunDecision; exceptions it throws are
        /// swallowed.
        /// </summary>
        public Action<DecisionRecord> ResultCallback;
        public DecisionRecord LastResult;

        /// <summary>Último resultado por setup.</summary>
        public readonly System.Collections.Generic.Dictionary<string, DecisionRecord> ResultsByKey = new System.Collections.Generic.Dictionary<string, DecisionRecord>();

        /// <summary>Capas que MANDAN sobre la entrada.</summary>
        public static bool IsEvidenceCapa(ScCtxCapa capa)
        {
            // These four capas are decided by DecisionEngine with an entry policy, and
            // DecisionRules.ResolveDecision lets them pass without looking at flow.
            return capa == ScCtxCapa.INFORMATIVO || capa == ScCtxCapa.EXIGIR_ES || capa == ScCtxCapa.EXIGIR_ES_FLUJO_NQ || capa == ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS;
        }

        public static ScCtx2Pol ToPolicy(ScCtxCapa capa)
        {
            // Capas outside the evidence set fall back to INFORMATIVO.
            switch (capa)
            {
                case ScCtxCapa.INFORMATIVO: return ScCtx2Pol.INFORMATIVO;
                case ScCtxCapa.EXIGIR_ES: return ScCtx2Pol.EXIGIR_ES;
                case ScCtxCapa.EXIGIR_ES_FLUJO_NQ: return ScCtx2Pol.EXIGIR_ES_FLUJO_NQ;
                case ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS: return ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS;
            }
            return ScCtx2Pol.INFORMATIVO;
        }

        private EntryPolicy GetRule(string code, ScCtxCapa capa)
        {
            // A policy from RuleProvider wins. When no provider is wired or it returns null, a
            // policy named after the code, with the capa's mode, is built.
            var rule = RuleProvider != null ? RuleProvider(code) : null;
            return rule ?? new EntryPolicy { Name = code, Mode = ToPolicy(capa) };
        }

        /// <summary>Paquete + motor de decisión; guarda y publica el resultado.</summary>
        private DecisionRecord RunDecision(EntryPolicy rule, TradeSetup setup, DateTime time, int step, string waitReason = null)
        {
            SessionRow context = null;
            // A failing context provider is treated as having no context, and
            // DecisionEngine.Decide still runs with null.
            try { context = ContextProvider != null ? ContextProvider(time) : null; } catch { context = null; }
            DecisionRecord result = DecisionEngine.Decide(rule, context, setup.Rank, setup.Headline, setup.Entry, setup.Risk, setup.TakeProfit);
            // The record is stamped with the bar time, the wait age as step and the policy name.
            // It then replaces any earlier result under that name in ResultsByKey.
            result.CutoffNy = time;
            result.DecideStep = step;
            result.SetupId = rule.Name;
            // A non-null waitReason marks the record as waiting and keeps that text as its wait
            // candle.
            if (waitReason != null) { result.Waiting = true; result.WaitCandle = waitReason; }
            LastResult = result;
            ResultsByKey[rule.Name] = result;
            // Callback failures are ignored, so a consumer cannot interrupt the evaluation.
            if (ResultCallback != null) { try { ResultCallback(result); } catch { } }
            return result;
        }

        private void RecordInformative(TradeSetup setup, string code, ScCtxCapa capa)
        {
            // Informative records are produced only when both a context source and a callback are
            // wired. Their result never changes whether the signal passes.
            if (ContextProvider == null || ResultCallback == null) return;
            try
            {
                EntryPolicy rule = new EntryPolicy { Name = code, Mode = ScCtx2Pol.INFORMATIVO };
                // The capa name, or BbV() for GENERICA, is passed as the wait reason, so the
                // record is flagged as waiting.
                RunDecision(rule, setup, CurrentTime, 0, capa == ScCtxCapa.GENERICA ? StringResources.BbV() : capa.ToString());
            }
            catch { }
        }

        private bool EvaluateWithRule(TradeSetup setup, string code, ScCtxCapa capa)
        {
            EntryPolicy rule = GetRule(code, capa);
            DecisionRecord result = RunDecision(rule, setup, CurrentTime, 0, null);
            // The detail joins the decision codes, the top reasons between aM() and aN(), and any
            // obstacle after bSo().
            string detail = result.Codes + (result.TopReasons().Length > 0 ? StringResources.aM() + result.TopReasons() + StringResources.aN() : StringResources.B()) + (result.Obstacle.Length > 0 ? StringResources.bSo() + result.Obstacle : StringResources.B());
            if (result.Decision == ScCtx2Dec.ENTRAR)
            {
                EnterCount++;
                // The effect text depends on AutoEnter and, when entry is not automatic, on
                // whether queueing is on.
                AddLogRow(CurrentTime, setup, code, capa, result.AutoEnter ? StringResources.bSP() : StringResources.BaN(), detail, 0, result.AutoEnter ? StringResources.bSQ() : (QueueDeferred ? StringResources.azs() : StringResources.bSp()));
                return true;
            }
            if (result.Decision == ScCtx2Dec.DESCARTAR)
            {
                DiscardCount++;
                AddLogRow(CurrentTime, setup, code, capa, StringResources.Ban(), detail, 0, QueueDeferred ? StringResources.bSR() : StringResources.bSq());
                // A discarded signal is blocked only when queueing is on; otherwise the discard is
                // logged and the signal still passes.
                return !QueueDeferred;
            }
            bool waitingData = result.Decision == ScCtx2Dec.ESPERAR_DATOS;
            // Both ESPERAR and ESPERAR_DATOS reach here. The first counts as a wait and the second
            // as missing data.
            if (waitingData) NoDataCount++; else WaitCount++;
            // A policy with no rearm bars cannot wait, so the wait becomes a discard with reason
            // code bSr(). It is counted both in WaitCount or NoDataCount and in DiscardCount.
            if (rule.RearmCount <= 0)
            {
                result.ReasonCodes.Add(StringResources.bSr());
                DiscardCount++;
                AddLogRow(CurrentTime, setup, code, capa, waitingData ? StringResources.zf() : StringResources.Ht(), detail + StringResources.bSS() + TradeReasons.Localize(StringResources.bSr()) + StringResources.aN(), 0, QueueDeferred ? StringResources.bST() : StringResources.bSs());
                return !QueueDeferred;
            }
            AddLogRow(CurrentTime, setup, code, capa, waitingData ? StringResources.zf() : StringResources.Ht(), detail, 0, QueueDeferred ? StringResources.bSU() + rule.RearmCount + StringResources.bB() : StringResources.bSt());
            // Without queueing, a waiting signal passes at once.
            if (!QueueDeferred) return true;
            // Queued together with its policy, so ResolvePending reruns DecisionEngine for it
            // instead of DecisionRules.
            PendingEntries.Add(new PendingEntry { SourceBar = setup, CodeKey = code, Capability = capa, ExpiresAt = CurrentTime, UpperLimit = InitialUpper, LowerLimit = InitialLower,
                            RiskDistance = Math.Abs(setup.Entry - setup.Risk), Detail = detail, Rule = rule });
            return false;
        }

        /// <summary>Señal generada por el propio registro al confirmar una espera.
        /// Nunca pasa otra vez por la entrada.</summary>
        public static bool HasRetrySuffix(TradeSetup setup)
        {
            // Retries built by ResolvePending carry bSu() in their Headline, and recognising it
            // keeps a confirmed retry from being evaluated and queued again. A null Headline is
            // replaced with B() before Contains runs.
            if (setup != null)
            {
                return (setup.Headline ?? StringResources.B()).Contains(StringResources.bSu());
            }
            return false;
        }

        private LogRow AddLogRow(DateTime time, TradeSetup setup, string code, ScCtxCapa capa, string decision, string reason, int waitBars, string effect)
        {
            var row = new LogRow { Time = time, SetupId = code, SignalId = setup.Headline, Setup = setup.Detail ?? StringResources.B(),
                           Direction = setup.Rank, Capability = capa, Decision = decision, Reason = reason, WaitBars = waitBars, Effect = effect };
            LogRows.Add(row);
            // The list is trimmed in halves: when the 2001st row arrives, the oldest 1000 rows are
            // dropped and 1001 remain.
            if (LogRows.Count > 2000) LogRows.RemoveRange(0, 1000);
            LogByKey[code] = row;
            return row;
        }

        /// <summary>true = dejar pasar.</summary>
        public bool EvaluateSignal(TradeSetup setup)
        {
            // Null setups and retries pass without a log row or any counter change.
            if (setup == null) return true;
            if (HasRetrySuffix(setup)) return true;
            string code = ContextCodes.GetContextCode(setup);
            // The same code keys the capa, the policy, ResultsByKey and LogByKey.
            ScCtxCapa capa = CapaResolver(code);
            if (ExternalFilter != null)
            {
                string blocked = null;
                try { blocked = ExternalFilter(setup, code); } catch { blocked = null; }
                // A signal blocked by the external filter is logged and stopped in either queueing
                // mode.
                if (blocked != null)
                {
                    DiscardCount++;
                    AddLogRow(CurrentTime, setup, code, capa, StringResources.Ban(), StringResources.bSV() + blocked, 0, StringResources.bSv());
                    return false;
                }
            }
            // Evidence capas never reach the flow rules or the direction filter.
            if (IsEvidenceCapa(capa)) return EvaluateWithRule(setup, code, capa);
            RecordInformative(setup, code, capa);
            // NINGUNO passes after the informative record, without a log row.
            if (capa == ScCtxCapa.NINGUNO) return true;
            // A signal against the direction filter passes unchecked: under SOLO_LARGOS shorts
            // pass, and under SOLO_CORTOS longs pass.
            if ((DirectionFilter == ScCtxDir.SOLO_LARGOS && setup.Rank < 0) || (DirectionFilter == ScCtxDir.SOLO_CORTOS && setup.Rank > 0)) return true;
            // With no provider the record is null, which ResolveDecision reports as SIN_DATOS for
            // capas that read flow.
            SignalRecord flow = BarProvider != null ? BarProvider(CurrentTime, setup.Rank) : null;
            var decision = DecisionRules.ResolveDecision(capa, flow, out string reason);
            if (decision == ScCtxDec.SIN_DATOS)
            {
                NoDataCount++;
                // NoDataPolicy matters only when queueing is on; without queueing the signal
                // always passes.
                bool enterWithoutData = NoDataPolicy == ScCtxSinDatos.ENTRAR;
                AddLogRow(CurrentTime, setup, code, capa, StringResources.bZ(), reason + (flow != null && flow.Reasons.Length > 0 ? StringResources.a() + flow.Reasons : StringResources.B()), 0,
                  !QueueDeferred ? StringResources.bSp() : enterWithoutData ? StringResources.bSw() : StringResources.bSW());
                if (QueueDeferred) return enterWithoutData;
                return true;
            }
            // With MinWaitBars at zero or below there are no bars to wait for, so a wait becomes
            // an entry and bSX() is appended to the reason.
            if (decision == ScCtxDec.ESPERAR && MinWaitBars <= 0) { decision = ScCtxDec.ENTRAR; reason += StringResources.bSX(); }
            if (decision == ScCtxDec.ENTRAR)
            {
                EnterCount++;
                AddLogRow(CurrentTime, setup, code, capa, StringResources.BaN(), reason, 0, QueueDeferred ? StringResources.azs() : StringResources.bSp());
                return true;
            }
            if (decision == ScCtxDec.DESCARTAR)
            {
                DiscardCount++;
                AddLogRow(CurrentTime, setup, code, capa, StringResources.Ban(), reason, 0, QueueDeferred ? StringResources.bSR() : StringResources.bSq());
                return !QueueDeferred;
            }
            WaitCount++;
            AddLogRow(CurrentTime, setup, code, capa, StringResources.Ht(), reason, 0, QueueDeferred ? StringResources.bSU() + MinWaitBars + StringResources.bB() : StringResources.bSt());
            if (!QueueDeferred) return true;
            // Queued without a policy, so ResolvePending judges it with DecisionRules and
            // MinWaitBars. ExpiresAt is the current bar, so the first check happens at a later
            // time.
            PendingEntries.Add(new PendingEntry { SourceBar = setup, CodeKey = code, Capability = capa, ExpiresAt = CurrentTime, UpperLimit = InitialUpper, LowerLimit = InitialLower,
                            RiskDistance = Math.Abs(setup.Entry - setup.Risk), Detail = reason });
            return false;
        }

        /// <summary>
        /// Call once per bar with its time, high, low and close; it returns the retry setups to
        /// submit. Each entry is checked in order: stop touched, price run too far, then the
        /// decision. A stop hit therefore discards the entry even when the context would enter.
        /// </summary>
        public System.Collections.Generic.List<TradeSetup> ResolvePending(DateTime time, double high, double low, double close)
        {
            var entered = new System.Collections.Generic.List<TradeSetup>();
            // Iterates over a copy, so entries can be removed from PendingEntries inside the loop.
            foreach (PendingEntry pending in PendingEntries.ToArray())
            {
                // Entries queued at this same time or later are skipped, so Age counts only later
                // bars.
                if (time <= pending.ExpiresAt) continue;
                pending.Age++;
                TradeSetup setup = pending.SourceBar;
                int direction = setup.Rank;
                // A long is stopped when the low reaches Risk, and a short when the high reaches
                // it. A Rank of zero takes the short branch.
                bool stopped = direction > 0 ? low <= setup.Risk : high >= setup.Risk;
                if (stopped) { PendingEntries.Remove(pending); DiscardCount++;
                          AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), StringResources.bSx(), pending.Age, StringResources.bSR()); continue; }
                // Example: a long with Entry 100 and Risk 98 has RiskDistance 2. With
                // RiskMultiplier 1, a close of 102.5 is 2.5 past entry, which is more than 2, so
                // the entry is discarded. A RiskDistance of zero skips this check.
                if (pending.RiskDistance > 0 && (close - setup.Entry) * direction > RiskMultiplier * pending.RiskDistance)
                {
                    PendingEntries.Remove(pending); DiscardCount++;
                    AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), StringResources.bSY() + RiskMultiplier.ToString(StringResources.Bkb(), Formatting.Culture)
                        + StringResources.bSy(), pending.Age, StringResources.bSR());
                    continue;
                }
                // Entering needs both an ENTRAR decision and a close beyond the limit for its
                // direction. ENTRAR alone keeps the entry waiting.
                bool pastLimit = direction > 0 ? close > pending.UpperLimit : close < pending.LowerLimit;
                if (pending.Rule != null)
                {
                    // The entry's age is passed as the decision step.
                    DecisionRecord result = RunDecision(pending.Rule, setup, time, pending.Age);
                    string codes = result.Codes;
                    if (result.Decision == ScCtx2Dec.DESCARTAR)
                    { PendingEntries.Remove(pending); DiscardCount++;
                      AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), codes + StringResources.bSZ(), pending.Age, StringResources.bSR()); }
                    else if (result.Decision == ScCtx2Dec.ENTRAR && pastLimit)
                    {
                        PendingEntries.Remove(pending); ExpiredCount++;
                        // The retry copies the setup but enters at this bar's close. Its Headline
                        // gains bSu() and the age, so EvaluateSignal lets it through.
                        var retry = new TradeSetup
                        {
                            SetupKind = setup.SetupKind, Rank = direction, Entry = close, Risk = setup.Risk, StopLoss = setup.StopLoss, TakeProfit = setup.TakeProfit,
                            Headline = setup.Headline + StringResources.bSu() + pending.Age, Detail = setup.Detail, Reason = setup.Reason, Score = setup.Score,
                            Weight = setup.Weight, Timeframe = setup.Timeframe, Target = setup.Target, IsValid = setup.IsValid, Comment = setup.Comment
                        };
                        // Notes are copied one by one into the retry's own collection.
                        foreach (string note in setup.Notes) retry.Notes.Add(note);
                        AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.BaN(), codes + StringResources.bSz(), pending.Age,
                          StringResources.bsA() + pending.Age + StringResources.bsa());
                        entered.Add(retry);
                    }
                    else if (pending.Age >= pending.Rule.RearmCount)
                    { PendingEntries.Remove(pending); RejectCount++; DiscardCount++;
                      // After RearmCount aged bars with no entry or discard, the entry is
                      // rejected. bsb() is added to the reason when the close never passed the
                      // limit.
                      AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), StringResources.bsB() + codes + (pastLimit ? StringResources.B() : StringResources.bsb()), pending.Age, StringResources.bsC()); }
                    continue;
                }
                // Entries queued without a policy are judged by the flow rules on each later bar.
                SignalRecord flow = BarProvider != null ? BarProvider(time, direction) : null;
                var decision = DecisionRules.ResolveDecision(pending.Capability, flow, out string reason);
                if (decision == ScCtxDec.DESCARTAR)
                { PendingEntries.Remove(pending); DiscardCount++;
                  AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), reason + StringResources.bSZ(), pending.Age, StringResources.bSR()); }
                else if (decision == ScCtxDec.ENTRAR && pastLimit)
                {
                    PendingEntries.Remove(pending); ExpiredCount++;
                    var retry = new TradeSetup
                    {
                        SetupKind = setup.SetupKind, Rank = direction, Entry = close, Risk = setup.Risk, StopLoss = setup.StopLoss, TakeProfit = setup.TakeProfit,
                        Headline = setup.Headline + StringResources.bSu() + pending.Age, Detail = setup.Detail, Reason = setup.Reason, Score = setup.Score, Weight = setup.Weight,
                        Timeframe = setup.Timeframe, Target = setup.Target, IsValid = setup.IsValid, Comment = setup.Comment
                    };
                    foreach (string note in setup.Notes) retry.Notes.Add(note);
                    AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.BaN(), reason + StringResources.bSz(), pending.Age,
                      StringResources.bsA() + pending.Age + StringResources.bsa());
                    entered.Add(retry);
                }
                else if (pending.Age >= MinWaitBars)
                { PendingEntries.Remove(pending); RejectCount++; DiscardCount++;
                  // Example: with MinWaitBars 3, an entry queued at one bar is checked on the next
                  // three bars with Age 1, 2 and 3, and is rejected at Age 3 if it has neither
                  // entered nor been discarded. SIN_DATOS and ESPERAR only keep it waiting.
                  AddLogRow(time, setup, pending.CodeKey, pending.Capability, StringResources.Ban(), StringResources.bsc() + MinWaitBars + StringResources.bsD() + reason + (pastLimit ? StringResources.B() : StringResources.bsb()) + StringResources.aN(), pending.Age, StringResources.bSR()); }
            }
            // Only retries are returned; discards and rejections appear only in the log and the
            // counters.
            return entered;
        }

        public string Summary() => StringResources.bsd() + EnterCount + StringResources.bsE() + WaitCount + StringResources.bse() + ExpiredCount
               + StringResources.bsF() + RejectCount + StringResources.bsf() + DiscardCount + StringResources.bsG() + NoDataCount;
    }
}
