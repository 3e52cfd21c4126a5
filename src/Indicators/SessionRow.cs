/*
 * SessionRow holds one session cut with NQ and ES readings, source states and zone levels.
 * DecisionEngine reads its directions, divergences, sources and Levels. ToRow writes it as a
 * 30-field line matching HeaderColumns, including the IndexState text and up to eight zone
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    /// <summary>
    /// Fila de sesión N-2 con lecturas NQ+ES, fuentes, flujos y zonas; se serializa como línea separada por punto y coma.
    /// </summary>
    public sealed class SessionRow
    {
        /// <summary>
        /// ToRow emits exactly these 30 fields in this order, so both must change together.
        /// </summary>
        public const string HeaderColumns = "schema_version;ctx;code_version;config_hash;timestamp_utc;corte_ny;session_id;nq_contract;es_contract;ejecucion;intrabar;precio_nq;precio_es;flujo_nq;flujo_es;profundidad;r5_nq;r5_es;dn5_nq;dn5_es;cvd_nq;cvd_es;dir_nq;dir_es;flujo_dir_nq;flujo_dir_es;div_nq;div_es;indices;zonas";
        public int SchemaVersion = 2;
        public string Context = StringResources.bUH();
        public string CodeVersion = StringResources.B(), ConfigHash = StringResources.B(), SessionId = StringResources.B(), NqContract = StringResources.B(), EsContract = StringResources.B(), Execution = StringResources.B();
        public DateTime CutoffNy, TimestampUtc;
        public bool Intrabar;
        public DataSource NqPriceSource = new DataSource { Name = StringResources.bUh() };
        public DataSource EsPriceSource = new DataSource { Name = StringResources.bUI() };
        public DataSource NqFlowSource = new DataSource { Name = StringResources.bUi() };
        public DataSource EsFlowSource = new DataSource { Name = StringResources.bUJ() };
        /// <summary>
        /// Depth starts as NO_CONFIGURADO, unlike the other sources; a policy with RequireDepth
        /// checks its Usable flag.
        /// </summary>
        public DataSource DepthSource = new DataSource { Name = StringResources.bUj(), State = ScSrcState.NO_CONFIGURADO };
        public double R5Nq = double.NaN, R5Es = double.NaN, Dn5Nq = double.NaN, Dn5Es = double.NaN, CvdNq = double.NaN, CvdEs = double.NaN;
        public double DefaultTolerance = .25, DefaultSize = 10;
        /// <summary>
        /// Direcciones de precio y flujo de NQ y ES (9 = inválida) y etiquetas auxiliares.
        /// </summary>
        public int DirNq = 9, DirEs = 9, FlowDirNq = 9, FlowDirEs = 9; public string NqIndexLabel = StringResources.B(), EsIndexLabel = StringResources.B(), CsvFormat = StringResources.B(), EsZoneLabel = StringResources.B();
        /// <summary>
        /// Divergencias de NQ y ES y disponibilidad de zonas.
        /// </summary>
        public bool DivNq, DivEs, ZonesReady;
        /// <summary>
        /// Invalid data on either index takes precedence. A zero or disagreeing NQ direction gives
        /// the mixed label. Otherwise the result is the aligned label for DirNq's sign, with a
        /// suffix when FlowDirNq agrees. For example, DirNq 1, DirEs 1 and FlowDirNq 1 give the
        /// aligned-up label plus the suffix.
        /// </summary>
        public string IndexState
        {
            get
            {
                if (DirNq == (int)ScCtx2Bias.INVALIDO || DirEs == (int)ScCtx2Bias.INVALIDO)
                    return StringResources.BBb();
                if (DirNq == 0 || DirNq != DirEs)
                    return StringResources.StringAt6095();
                return StringResources.bUD() + (DirNq > 0 ? StringResources.Fu() : StringResources.FU()) + (FlowDirNq == DirNq ? StringResources.bUd() : StringResources.B());
            }
        }
        public string DescribeIndex(int direction) //Describe el estado de los índices frente a la dirección del candidato.
        {
            // An ES reading against the candidate's direction outranks divergence, and divergence
            // outranks the plain index state. A direction of 0 never takes the first branch.
            if (direction != 0 && DirEs != (int)ScCtx2Bias.INVALIDO && DirEs == -direction)
                return direction > 0 ? StringResources.bUe() : StringResources.bUE();
            if (DivNq || DivEs)
                return StringResources.bUF() + (DivNq ? StringResources.bUf() : StringResources.B()) + (DivEs ? StringResources.bUG() : StringResources.B());
            return IndexState;
        }
        /// <summary>
        /// 9 maps to the same label ModeText uses for INVALIDO, and the other values map by sign,
        /// with 0 getting its own label.
        /// </summary>
        public static string StateLabel(int direction) { return direction == 9 ? StringResources.Ky() : direction > 0 ? StringResources.CH() : direction < 0 ? StringResources.Ch() : StringResources.Dz(); }
        public readonly List<ZoneSignal> Levels = new List<ZoneSignal>();
        public string ToRow()
        {
            StringBuilder zones = new StringBuilder();
            int count = 0;
            foreach (ZoneSignal zone in Levels)
            {
                // Only the first eight entries of Levels are described; the rest are silently left
                // out of the row.
                if (count++ >= 8)
                    break;
                if (zones.Length > 0)
                    zones.Append(StringResources.CE());
                zones.Append(zone.Describe());
            }

            // Directions are written as raw integers, and the divergence flags as 1 or 0.
            return SchemaVersion + StringResources.Bp() + Context + StringResources.Bp() + CodeVersion + StringResources.Bp() + ConfigHash + StringResources.Bp() + TimestampUtc.ToString(StringResources.aEY(), TradeReasons.InvariantFormat) + StringResources.Bp() + TradeReasons.FormatDate(CutoffNy) + StringResources.Bp() + TradeReasons.Normalize(SessionId) + StringResources.Bp() + TradeReasons.Normalize(NqContract) + StringResources.Bp() + TradeReasons.Normalize(EsContract) + StringResources.Bp() + TradeReasons.Normalize(Execution) + StringResources.Bp() + (Intrabar ? StringResources.Br() : StringResources.BR()) + StringResources.Bp() + TradeReasons.Normalize(NqPriceSource.Summary()) + StringResources.Bp() + TradeReasons.Normalize(EsPriceSource.Summary()) + StringResources.Bp() + TradeReasons.Normalize(NqFlowSource.Summary()) + StringResources.Bp() + TradeReasons.Normalize(EsFlowSource.Summary()) + StringResources.Bp() + TradeReasons.Normalize(DepthSource.Summary()) + StringResources.Bp() + TradeReasons.FormatNumber(R5Nq, StringResources.bUg()) + StringResources.Bp() + TradeReasons.FormatNumber(R5Es, StringResources.bUg()) + StringResources.Bp() + TradeReasons.FormatNumber(Dn5Nq, StringResources.BX()) + StringResources.Bp() + TradeReasons.FormatNumber(Dn5Es, StringResources.BX()) + StringResources.Bp() + TradeReasons.FormatNumber(CvdNq, StringResources.BR()) + StringResources.Bp() + TradeReasons.FormatNumber(CvdEs, StringResources.BR()) + StringResources.Bp() + DirNq + StringResources.Bp() + DirEs + StringResources.Bp() + FlowDirNq + StringResources.Bp() + FlowDirEs + StringResources.Bp() + (DivNq ? 1 : 0) + StringResources.Bp() + (DivEs ? 1 : 0) + StringResources.Bp() + TradeReasons.Normalize(IndexState) + StringResources.Bp() + TradeReasons.Normalize(zones.ToString());
        }

    }
}
