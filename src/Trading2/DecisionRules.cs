/*
 * Turns the flow readings of a SignalRecord into an ENTRAR, DESCARTAR, ESPERAR or SIN_DATOS
 * decision, with a reason text built alongside. ResolveDecision first settles the capas that need
 * no flow data. It then scores the ES reading and the CVD reading separately through EsScore and
 * CvdScore and combines the scores according to the capa: ES alone, CVD alone, or both. Score 9
 * marks a missing or unrecognised reading and always leads to SIN_DATOS for a capa that uses that
 * reading.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace Trading2
{
    /// <summary>
    /// Evaluación del contexto de flujo de un setup, sin dependencias de NT: clasificación de la
    /// lectura del flujo, decisión y texto.
    /// </summary>
    public static class DecisionRules
    {
        /// <summary>1, -1 o 0 según la lectura de ES; 9 sin dato del flujo.</summary>
        private static int EsScore(SignalRecord record)
        {
            // The ES reading is carried in IsRelative. Only three exact strings are recognised, so
            // any other text scores 9, the same as a missing reading.
            string reading = record.IsRelative;
            if (reading == null)
            {
                return 9;
            }
            if (reading == StringResources.StringAt6100())
            {
                return 1;
            }
            if (reading == StringResources.StringAt6099())
            {
                return -1;
            }
            if (reading == StringResources.bSi())
            {
                return 0;
            }
            return 9;
        }

        /// <summary>1, -1, 0 o 5 según la lectura del CVD; 9 sin dato del flujo.</summary>
        private static int CvdScore(SignalRecord record)
        {
            // CVD has a fourth recognised reading, bjA(), scored 5. It is kept apart from 0
            // because the combined rule treats it as a reason to wait even when ES is positive.
            string reading = record.CvdRelative;
            if (reading == null)
            {
                return 9;
            }
            if (reading == StringResources.bSJ())
            {
                return 1;
            }
            if (reading == StringResources.bY())
            {
                return -1;
            }
            if (reading == StringResources.bJz())
            {
                return 0;
            }
            if (reading == StringResources.bjA())
            {
                return 5;
            }
            return 9;
        }

        /// <summary>
        /// Decisión de la capa sobre los datos del flujo. Sin clasificar (GENERICA) se trata como ES_CVD.
        /// </summary>
        public static ScCtxDec ResolveDecision(ScCtxCapa capa, SignalRecord record, out string reason)
        {
            // reason is assigned first so that the out parameter holds a value on every return
            // path.
            reason = StringResources.B();
            if (capa == ScCtxCapa.GENERICA)
            {
                capa = ScCtxCapa.ES_CVD;
            }
            // Evidence capas are decided by DecisionEngine through SignalEngine2, so here they let
            // the signal in without reading the flow.
            if (SignalEngine2.IsEvidenceCapa(capa))
            {
                reason = StringResources.bSk() + capa + StringResources.bSL();
                return ScCtxDec.ENTRAR;
            }
            if (capa == ScCtxCapa.NINGUNO)
            {
                reason = StringResources.bSl();
                return ScCtxDec.ENTRAR;
            }
            // The null check comes after the capas that ignore flow data, so a missing record only
            // matters for ES, CVD and the combined rule.
            if (record == null)
            {
                reason = StringResources.azS();
                return ScCtxDec.SIN_DATOS;
            }
            int esScore = EsScore(record);
            int cvdScore = CvdScore(record);
            if (capa == ScCtxCapa.ES)
            {
                // The reason shows the ES reading with Bb() replaced by Bs(). A null reading is
                // first turned into string.Empty, so Replace never runs on null.
                reason = StringResources.BBA() + (record.IsRelative ?? string.Empty).Replace(StringResources.Bb(), StringResources.Bs());
                if (esScore == 9)
                {
                    return ScCtxDec.SIN_DATOS;
                }
                // Under the ES capa, a positive score enters, a negative score discards and a zero
                // score waits.
                if (esScore > 0)
                {
                    return ScCtxDec.ENTRAR;
                }
                if (esScore < 0)
                {
                    return ScCtxDec.DESCARTAR;
                }
                return ScCtxDec.ESPERAR;
            }
            if (capa == ScCtxCapa.CVD)
            {
                // Under the CVD capa, scores 0 and 5 both end in ESPERAR; only the reason suffix
                // tells them apart.
                reason = StringResources.bSD() + record.CvdRelative + (cvdScore == 5 ? StringResources.bSN() : cvdScore == 1 ? StringResources.bSm() : cvdScore == -1 ? StringResources.bSM() : StringResources.B());
                if (cvdScore == 9)
                {
                    return ScCtxDec.SIN_DATOS;
                }
                if (cvdScore == 1)
                {
                    return ScCtxDec.ENTRAR;
                }
                if (cvdScore == -1)
                {
                    return ScCtxDec.DESCARTAR;
                }
                return ScCtxDec.ESPERAR;
            }
            // Every capa not handled above, including GENERICA remapped at the start, uses both
            // readings. Precedence runs in this order: missing data, then any negative reading
            // discards, then CVD 5 waits, then any positive reading enters. Example: ES 1 with CVD
            // 5 gives ESPERAR, while ES 1 with CVD -1 gives DESCARTAR.
            reason = StringResources.BBA() + (record.IsRelative ?? string.Empty).Replace(StringResources.Bb(), StringResources.Bs()) + StringResources.bSn() + record.CvdRelative;
            if (esScore == 9 || cvdScore == 9)
            {
                return ScCtxDec.SIN_DATOS;
            }
            if (esScore < 0 || cvdScore == -1)
            {
                return ScCtxDec.DESCARTAR;
            }
            if (cvdScore == 5)
            {
                return ScCtxDec.ESPERAR;
            }
            if (esScore > 0 || cvdScore > 0)
            {
                return ScCtxDec.ENTRAR;
            }
            // Reached only when both scores are 0.
            return ScCtxDec.ESPERAR;
        }

        public static string DecisionText(ScCtxDec decision)
        {
            // Only SIN_DATOS gets its own text, bZ(); every other decision is written by its enum
            // name.
            return (decision == ScCtxDec.SIN_DATOS) ? StringResources.bZ() : decision.ToString();
        }
    }
}
