/*
 * DecisionEngine.Decide turns an entry policy, a session row and a candidate trade into a
 * DecisionRecord. It first uses NearestLevel to measure how much room in R lies before the nearest
 * live opposing or neutral zone. It then copies the row's ES and NQ readings into the record with
 * Load, and only after that runs the policy checks. The checks collect reason codes and raise two
 * local flags: missing data yields ESPERAR_DATOS, unconfirmed context yields ESPERAR, too little
 * room yields DESCARTAR, and everything else yields ENTRAR. The record then renders itself as a
 * row lined up with HeaderColumns through ToRow, or as a short text through ToSummary.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    /// <summary>
    /// Registro de una decisión N-2: niveles de la operación, R disponible, motivos y lecturas de contexto NQ/ES.
    /// </summary>
    public sealed class DecisionRecord
    {
        /// <summary>
        /// ToRow writes its 27 fields in exactly this order, and both sides must change together.
        /// DecideStep lands in the vela_espera column and Decider lands in the decide column.
        /// </summary>
        public const string HeaderColumns = "corte_ny;signal_id;setup_id;direccion;policy_id;decision;reason_codes;entrada;stop;objetivo;r_disponible;obstaculo;vela_espera;decide;es_lectura;r5_es;r5_nq;cvd_nq_lectura;dn5_nq;cvd_nq;cvd_es_lectura;dn5_es;cvd_es;divergencia;fuente_es;fuente_flujo_nq;fuente_flujo_es";
        public string SignalId = StringResources.B();
        public string SetupId = StringResources.B();
        /// <summary>
        /// A positive value makes NearestLevel look for obstacles above the entry, and a negative
        /// value makes it look below. ToRow writes 0 with the same label as a negative direction.
        /// </summary>
        public int Direction;
        public DateTime CutoffNy;
        public string PolicyLabel = StringResources.B(); public ScCtx2Dec Decision;
        /// <summary>
        /// Order matters here. Decide inserts the headline code at index 0 and appends every other
        /// code, and TopReasons shows only the first three.
        /// </summary>
        public readonly List<string> ReasonCodes = new List<string>();
        /// <summary>
        /// Joins every code, including those past the third, for the reason_codes column.
        /// </summary>
        public string Codes { get { return string.Join(StringResources.BS(), ReasonCodes.ToArray()); } }
        public string TopReasons()
        {
            List<string> reasons = new List<string>();
            int count = 0;
            foreach (string code in ReasonCodes)
            {
                // The post-increment lets the codes at positions 0, 1 and 2 through and stops on
                // the fourth. For example, five codes give three localized reasons.
                if (count++ >= 3)
                    break;
                reasons.Add(TradeReasons.Localize(code));
            }

            return string.Join(StringResources.a(), reasons.ToArray());
        }
        /// <summary>
        /// NaN means not supplied. NearestLevel gives up when Entry is NaN, and a NaN Stop leaves
        /// RAvailable as NaN.
        /// </summary>
        public double Entry = double.NaN, Stop = double.NaN, Target = double.NaN, RAvailable = double.NaN;
        public int DecideStep;
        /// <summary>
        /// Only ESPERAR_DATOS gets its own resource text. Every other decision is written as its
        /// enum member name, so renaming a member changes the output rows.
        /// </summary>
        public string DecisionText { get { return Decision == ScCtx2Dec.ESPERAR_DATOS ? StringResources.zf() : Decision.ToString(); } }
        public string Obstacle = StringResources.B(), WaitCandle = StringResources.B();
        /// <summary>
        /// With a null row, only the three source-state texts change, all to the same resource
        /// value. Directions keep 9, numbers stay NaN and the divergence flags stay false.
        /// </summary>
        public void Load(SessionRow row)
        {
            if (row == null)
            {
                PriceEsState = FlowNqState = FlowEsState = StringResources.bUS();
                return;

            }
            DirEs = row.DirEs; FlowDirNq = row.FlowDirNq; FlowDirEs = row.FlowDirEs;
            R5Es = row.R5Es;
            R5Nq = row.R5Nq; Dn5Nq = row.Dn5Nq; Dn5Es = row.Dn5Es; CvdNq = row.CvdNq; CvdEs = row.CvdEs;
            DivergenceNq = row.DivNq;
            DivergenceEs = row.DivEs;
            // The enum member names of the source states end up in the fuente_* columns.
            PriceEsState = row.EsPriceSource.State.ToString();
            FlowNqState = row.NqFlowSource.State.ToString();
            FlowEsState = row.EsFlowSource.State.ToString();
        }
        /// <summary>
        /// The cases are tested in order: the INVALIDO value, then 0, then agreement with
        /// direction, then anything else. For example, value -1 with direction 1 gives the fourth
        /// label. Because 0 is tested first, a direction of 0 never produces the agreement label.
        /// </summary>
        public static string ModeText(int value, int direction) { return value == (int)ScCtx2Bias.INVALIDO ? StringResources.Ky() : value == 0 ? StringResources.Dz() : value == direction ? StringResources.NN() : StringResources.bUs(); }
        public bool AutoEnter, Waiting;
        public string ToSummary()
        {
            // Each of the three readings is followed by its number only when that number is not
            // NaN. The divergence part is appended only when at least one flag is set, and it
            // names NQ, ES or both.
            return StringResources.BBA() + ModeText(DirEs, Direction) + (double.IsNaN(R5Es) ? StringResources.B() : StringResources.BbE() + R5Es.ToString(StringResources.dK(), TradeReasons.InvariantFormat) + StringResources.aN()) + StringResources.bUT() + ModeText(FlowDirNq, Direction) + (double.IsNaN(Dn5Nq) ? StringResources.B() : StringResources.bUt() + Dn5Nq.ToString(StringResources.aqN(), TradeReasons.InvariantFormat) + StringResources.amN()) + StringResources.bUU() + ModeText(FlowDirEs, Direction) + (double.IsNaN(Dn5Es) ? StringResources.B() : StringResources.bUt() + Dn5Es.ToString(StringResources.aqN(), TradeReasons.InvariantFormat) + StringResources.amN()) + (DivergenceNq || DivergenceEs ? StringResources.bUu() + (DivergenceNq ? StringResources.Bbg() : StringResources.B()) + (DivergenceEs ? StringResources.BbH() : StringResources.B()) : StringResources.B());
        }
        /// <summary>
        /// Waiting outranks AutoEnter. When Waiting is set, the candle text follows the label;
        /// otherwise, if AutoEnter is false, the policy label follows.
        /// </summary>
        public string Decider { get { return Waiting ? StringResources.bUW() + WaitCandle : AutoEnter ? StringResources.bUv() : StringResources.bUV() + PolicyLabel; } }
        public string ToRow()
        {
            // The same separator sits between all fields. SignalId, Obstacle and Decider pass
            // through Normalize first. In the divergence cell, when both flags are set the ES part
            // uses a different resource than ES alone, so the cell takes one of four forms.
            return TradeReasons.FormatDate(CutoffNy) + StringResources.Bp() + TradeReasons.Normalize(SignalId) + StringResources.Bp() + SetupId + StringResources.Bp() + (Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bp() + PolicyLabel + StringResources.Bp() + DecisionText + StringResources.Bp() + Codes + StringResources.Bp() + TradeReasons.FormatNumber(Entry, StringResources.Bq()) + StringResources.Bp() + TradeReasons.FormatNumber(Stop, StringResources.Bq()) + StringResources.Bp() + TradeReasons.FormatNumber(Target, StringResources.Bq()) + StringResources.Bp() + TradeReasons.FormatNumber(RAvailable, StringResources.Bq()) + StringResources.Bp() + TradeReasons.Normalize(Obstacle) + StringResources.Bp() + DecideStep + StringResources.Bp() + TradeReasons.Normalize(Decider) + StringResources.Bp() + ModeText(DirEs, Direction) + StringResources.Bp() + TradeReasons.FormatNumber(R5Es, StringResources.bUg()) + StringResources.Bp() + TradeReasons.FormatNumber(R5Nq, StringResources.bUg()) + StringResources.Bp() + ModeText(FlowDirNq, Direction) + StringResources.Bp() + TradeReasons.FormatNumber(Dn5Nq, StringResources.BX()) + StringResources.Bp() + TradeReasons.FormatNumber(CvdNq, StringResources.BR()) + StringResources.Bp() + ModeText(FlowDirEs, Direction) + StringResources.Bp() + TradeReasons.FormatNumber(Dn5Es, StringResources.BX()) + StringResources.Bp() + TradeReasons.FormatNumber(CvdEs, StringResources.BR()) + StringResources.Bp() + (DivergenceNq ? StringResources.CF() : StringResources.B()) + (DivergenceEs ? DivergenceNq ? StringResources.bUw() : StringResources.Cf() : StringResources.B()) + StringResources.Bp() + PriceEsState + StringResources.Bp() + FlowNqState + StringResources.Bp() + FlowEsState;
        }
        /// <summary>
        /// 9 is the same value StateLabel treats as invalid. These defaults survive when Load
        /// receives a null row.
        /// </summary>
        public int DirEs = 9, FlowDirNq = 9, FlowDirEs = 9;
        public double R5Es = double.NaN, R5Nq = double.NaN, Dn5Nq = double.NaN, Dn5Es = double.NaN, CvdNq = double.NaN, CvdEs = double.NaN;
        public bool DivergenceNq, DivergenceEs;
        public string PriceEsState = StringResources.B(), FlowNqState = StringResources.B(), FlowEsState = StringResources.B();
    }
    /// <summary>
    /// Holds no state, and each Decide call builds a fresh record.
    /// </summary>
    public static class DecisionEngine
    {
        /// <summary>
        /// Busca la zona viva más cercana en la dirección de la operación, antes del objetivo, y expresa la distancia
        /// hasta ella en R respecto al riesgo entrada-stop.
        /// </summary>
        public static void NearestLevel(SessionRow row, int direction, double entry, double stop, double target, out double ratio, out string description)
        {
            // These defaults are what callers get when the row is null, the entry is NaN or the
            // direction is 0.
            ratio = double.NaN;
            description = StringResources.B();
            if (row == null || double.IsNaN(entry) || direction == 0)
                return;
            ZoneSignal nearest = null;
            double bestDistance = double.MaxValue;
            foreach (ZoneSignal zone in row.Levels)
            {
                // Zones whose Sequence equals the trade direction are skipped. Zones with Sequence
                // 0 or the opposite sign count as obstacles.
                if (!zone.Live || zone.Sequence != 0 && zone.Sequence == direction)
                    continue;
                // The distance is measured to the near edge of the zone. For example, a long entry
                // at 100 with a zone spanning 104–106 gives 4.
                double distance = direction > 0 ? zone.Bottom - entry : entry - zone.Top;
                // Zones that touch or contain the entry, or lie behind it, give a distance of 0 or
                // less and are ignored.
                if (distance <= 0)
                    continue;
                // When a target exists, zones at or beyond it do not block. For example, a long
                // with target 103 skips a zone whose bottom is 104.
                if (!double.IsNaN(target) && (direction > 0 ? zone.Bottom >= target : zone.Top <= target))
                    continue;
                // The strict comparison keeps the earlier zone in Levels when two distances tie.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = zone;
                }
            }
            // The ratio stays NaN here, and Decide skips the MinRatio test on NaN, so having no
            // obstacle never discards a trade.
            if (nearest == null)
            {
                description = StringResources.bUX();
                return;
            }
            double risk = Math.Abs(entry - stop);
            // Example: entry 100 and stop 98 give a risk of 2, and a distance of 4 gives 2.0 R. A
            // stop equal to the entry, or a NaN stop, gives NaN.
            ratio = risk > 0 && !double.IsNaN(stop) ? bestDistance / risk : double.NaN;
            description = nearest.Timeframe + StringResources.Bs() + nearest.Bottom.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.dr() + nearest.Top.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.dF() + bestDistance.ToString(StringResources.Bq(), TradeReasons.InvariantFormat) + StringResources.Hf() + (double.IsNaN(ratio) ? StringResources.B() : StringResources.aM() + ratio.ToString(StringResources.BX(), TradeReasons.InvariantFormat) + StringResources.bUx());
        }
        public static DecisionRecord Decide(EntryPolicy policy, SessionRow row, int direction, string signalId, double entry, double stop, double target)
        {
            double available;
            string obstacle;
            if (policy == null)
                policy = new EntryPolicy();
            // CutoffNy falls back to DateTime.MinValue when there is no row.
            DecisionRecord result = new DecisionRecord
            {
                SignalId = signalId ?? StringResources.B(),
                SetupId = policy.Name,
                PolicyLabel = policy.PolicyId,
                Direction = direction,
                CutoffNy = row != null ? row.CutoffNy : DateTime.MinValue,
                Entry = entry,
                Stop = stop,

                Target = target
            };
            // This runs before any early return, so every record carries RAvailable and Obstacle
            // whatever the decision.
            NearestLevel(row, direction, entry, stop, target, out available, out obstacle);
            result.RAvailable = available;
            result.Obstacle = obstacle;
            // Load also runs before the checks, so context readings are recorded even when the
            // decision comes from an early return.
            result.Load(row);
            // The divergence code is appended first. Headline codes inserted later at index 0 go
            // ahead of it, while blocking and holding codes go after it.
            if (row != null && (row.DivNq || row.DivEs))
                result.ReasonCodes.Add(StringResources.bTp());
            // A policy without filters enters even when the row is null.
            if (!policy.Filters)
            {
                result.AutoEnter = true;
                result.Decision = ScCtx2Dec.ENTRAR;
                result.ReasonCodes.Insert(0, StringResources.bTu());
                return result;
            }
            if (row == null)
            {
                result.Decision = ScCtx2Dec.ESPERAR_DATOS;
                result.ReasonCodes.Insert(0, StringResources.bTq());
                return result;
            }
            // The two flags let every check run and record its reason before the decision is
            // chosen. Data problems outrank pending confirmations.
            bool dataPending = false, confirmPending = false;
            Action<string> blockData = delegate (string code) { dataPending = true; result.ReasonCodes.Add(code); };
            Action<string> holdOn = delegate (string code) { confirmPending = true; result.ReasonCodes.Add(code); };
            // Applies in every mode except INFORMATIVO. Invalid data blocks, an opposite reading
            // holds, and a zero reading holds unless AllowPending is set. For example, direction 1
            // with DirEs -1 holds.
            if (policy.Mode != ScCtx2Pol.INFORMATIVO)
            {
                // A stale (CADUCADO) source reuses the code emitted for a null row; any other
                // invalid state gets its own code.
                if (row.DirEs == (int)ScCtx2Bias.INVALIDO)
                    blockData(row.EsPriceSource.State == ScSrcState.CADUCADO ? StringResources.bTq() : StringResources.bTs()); else if (row.DirEs == -direction)
                    holdOn(StringResources.bTm()); else if (row.DirEs == 0 && !policy.AllowPending)
                    holdOn(StringResources.bTN());
            }
            // The NQ flow is checked in both flow modes, but the ES flow only in
            // EXIGIR_ES_AMBOS_FLUJOS.
            if (policy.Mode == ScCtx2Pol.EXIGIR_ES_FLUJO_NQ || policy.Mode == ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS)
            {
                if (row.FlowDirNq == (int)ScCtx2Bias.INVALIDO)
                    blockData(row.NqFlowSource.State == ScSrcState.CADUCADO ? StringResources.bTq() : StringResources.bTT()); else if (row.FlowDirNq == -direction)
                    holdOn(StringResources.bTn()); else if (row.FlowDirNq == 0 && !policy.AllowPending)
                    holdOn(StringResources.bTo());
            }
            if (policy.Mode == ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS)
            {
                if (row.FlowDirEs == (int)ScCtx2Bias.INVALIDO)
                    blockData(row.EsFlowSource.State == ScSrcState.CADUCADO ? StringResources.bTq() : StringResources.bTt()); else if (row.FlowDirEs == -direction)
                    holdOn(StringResources.bTO()); else if (row.FlowDirEs == 0 && !policy.AllowPending)
                    holdOn(StringResources.bTP());
            }
            // The depth requirement applies independently of Mode.
            if (policy.RequireDepth && !row.DepthSource.Usable)
                blockData(StringResources.bTR());
            if (policy.RequireZoneContact)
            {
                // A reaction counts when a neutral or same-direction zone is in RECHAZO or
                // BARRIDA_RECUPERADA. While ZonesReady is false, the trade holds whatever the
                // zones show.
                bool reacted = false, zonesReady = row.ZonesReady;
                foreach (ZoneSignal zone in row.Levels)
                    if ((zone.Sequence == 0 || zone.Sequence == direction) && (zone.State == ScZ2State.RECHAZO || zone.State == ScZ2State.BARRIDA_RECUPERADA))
                    {
                        reacted = true;
                        break;
                    }
                if (!zonesReady)
                    holdOn(StringResources.bTv());
                else if (!reacted)
                    holdOn(StringResources.bTQ());
            }
            if (dataPending)
            {
                result.Decision = ScCtx2Dec.ESPERAR_DATOS;
                return result;
            }
            if (confirmPending)
            {
                result.Decision = ScCtx2Dec.ESPERAR;
                return result;
            }
            // The room test is reached only after all context checks pass, and a NaN on either
            // side skips it. For example, 2.0 R against a MinRatio of 2.5 discards.
            if (!double.IsNaN(policy.MinRatio) && !double.IsNaN(available) && available < policy.MinRatio)
            {
                result.Decision = ScCtx2Dec.DESCARTAR;
                result.ReasonCodes.Add(StringResources.bTU());
                return result;
            }
            result.Decision = ScCtx2Dec.ENTRAR;
            // The approval code goes to index 0, ahead of any divergence code.
            result.ReasonCodes.Insert(0, StringResources.bTS());
            return result;
        }
    }
}
