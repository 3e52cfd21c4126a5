using System.Collections.Generic;
using Analysis;
using App.Protection;
using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// Resumen en lineas de un setup para el panel. Solo LECTURA: no toca el archivo,
    /// solo expone lo que ya esta leido.
    /// </summary>
    public static class SummaryBuilder
    {
        public static List<string> BuildSummary(TradeSettings aa, IEnumerable<ScanSession> ab, bool ac)
        {
            List<string> ad = new List<string>();
            if (aa == null) return ad;
            int ae = 0, af = 0;
            if (ab != null)
                foreach (ScanSession ag in ab)
                {
                    // Counts only Auto inbox sessions for this setup's account; a null setup gives
                    // an empty list.
                    if (ag == null || ag.Target == null) continue;
                    if (ag.Target.Module != ScSuiteModule.Auto) continue;
                    if (!AccountClassifier.SameAccount(ag.Target.Account, aa.Code)) continue;
                    ae++;
                    // The operational count includes only sessions whose report explicitly has IsApproved
                    // set to true.
                    if (ag.Report != null && ag.Report.IsApproved == true) af++;
                }
            // 1 - sesiones Auto del inbox para la cuenta de este setup
            if (ae > 0)
                ad.Add(ae + (ae == 1 ? " del inbox - pendiente" : " del inbox - pendientes") +
                    (af > 0 ? " - " + af + " operativos" : "") +
                    " que lo dan");
            // 2 - eventos del editor
            if (aa.RetryCount > 0)
                ad.Add(aa.RetryCount + (aa.RetryCount == 1 ? " evento" : " eventos") +
                    " del editor - los guarda el chart");
            // 3 - estado de guardado del setup
            if (aa.EndHour == 1) ad.Add("listo para mostrar en el chart");
            else if (aa.EndHour == 2 || ac) ad.Add("listo para guardar");
            return ad;
        }
    }
}
