using System;
using System.Collections.Generic;
using System.Globalization;
using Analysis;
using App.Protection;
using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// Decide que hacer al lanzar un candidato desde el panel y que tokens e instrumentos
    /// ofrecer para un chart nuevo.
    /// </summary>
    public static class LaunchPlanner
    {
        public const string NewChartCode = "NEW";
        public const string AutoOffWarning = "AUTO se carga en AUTO OFF: queda registrado y vigilando, pero NO abre operaciones hasta que pulses AUTO ON.";

        public static readonly string[] ChartCodes = new string[]
        {
            VelneFen.ScSecureCSuite.VariantWatching,
            VelneFen.ScSecureCSuite.VariantCritical,
            VelneFen.ScSecureCSuite.VariantAlert,
            VelneFen.ScSecureCSuite.VariantCaution
        };

        /// <summary>
        /// Five empty entries, with no reader in these files.
        /// </summary>
        public static readonly string[] TargetCodes = new string[] { "", "", "", "", "" };

        /// <summary>
        /// Tokens posibles para una variante, sin duplicados y empezando por el preferido.
        /// Una variante desconocida se devuelve sola, en mayusculas.
        /// </summary>
        public static string[] ParseCodes(string aa)
        {
            // The variant codes are hidden texts, not constants, so they are compared in turn.
            string ab = (aa ?? "").ToUpperInvariant();
            if (ab == VelneFen.ScSecureCSuite.VariantWatching)
                return new string[] { VelneFen.ScSecureCSuite.VariantWatching, VelneFen.ScSecureCSuite.VariantRoll };
            if (ab == VelneFen.ScSecureCSuite.VariantCritical)
                return new string[] { VelneFen.ScSecureCSuite.VariantCritical, VelneFen.ScSecureCSuite.VariantCriticalRoll };
            if (ab == VelneFen.ScSecureCSuite.VariantAlert)
                return new string[] { VelneFen.ScSecureCSuite.VariantAlert, VelneFen.ScSecureCSuite.VariantAlertRoll };
            if (ab == VelneFen.ScSecureCSuite.VariantCaution)
                return new string[] { VelneFen.ScSecureCSuite.VariantCaution, VelneFen.ScSecureCSuite.VariantCautionRoll };
            return new string[] { ab };
        }

        static readonly string[] MonthCodes = { "EN", "FB", "MR", "AB", "MY", "JN", "JL", "AG", "ST", "OC", "NV", "DS" };

        /// <summary>
        /// Candidatos de instrumento de un chart NUEVO por activo: los dos contratos trimestrales
        /// siguientes, desde el vencimiento actual hacia delante.
        /// </summary>
        public static List<string> BuildUpcomingCodes(string aa, DateTime ab)
        {
            List<string> ac = new List<string>();
            string ad = (aa ?? "").ToUpperInvariant();
            if (ad.Length == 0) return ac;
            // Rounds up to the quarter's closing month: April to June gives 6, and December stays
            // 12.
            int ae = ab.Year, af = ((ab.Month - 1) / 3 + 1) * 3;   // primer mes trimestral >= este mes
            //   Cruce de rol: si ya estamos a 8 dias o menos de la expiracion del contrato
            //   frontal (tercer viernes), usa el SIGUIENTE contrato como frente; si no, el actual.
            DateTime ag = ThirdFriday(ae, af).AddDays(-8);       // 8 dias antes del 3er viernes
            // Example: the third Friday of March 2025 is the 21st, so the cutoff is the 13th. On
            // March 13 the front contract becomes June and the list is "SYM JN25", "SYM ST25".
            if (ab.Date >= ag.Date)
            {
                af += 3;
                // Wraps into the next year, so a December roll gives March of the following year.
                if (af > 12) { af -= 12; ae++; }
            }
            for (int ah = 0; ah < 2; ah++)                       // dos contratos siguientes (rollover)
            {
                // The year keeps only its last two digits, so 2025 gives "25".
                ac.Add(ad + " " + MonthCodes[af - 1] + (ae % 100).ToString("D2", CultureInfo.InvariantCulture));
                af += 3;
                if (af > 12) { af -= 12; ae++; }
            }
            return ac;
        }

        /// <summary>Tercer viernes del mes: la expiracion estandar de futuros trimestrales.</summary>
        static DateTime ThirdFriday(int aa, int ab)
        {
            DateTime ac = new DateTime(aa, ab, 1);
            while (ac.DayOfWeek != DayOfWeek.Friday) ac = ac.AddDays(1);
            // The first Friday falls on day 1 to 7, so the result always lands on day 15 to 21.
            return ac.AddDays(14);
        }

        /// <summary>
        /// Setups habilitados que coinciden con el chart pedido: mismo grupo canonico
        /// (<see cref="ChartNames.SameChart(string,string)"/>) y misma forma de timeframe.
        /// IGNORA la fuente.
        /// </summary>
        public static List<AccountGroup> FindMatchingCharts(IEnumerable<AccountGroup> aa, LaunchRequest ab)
        {
            List<AccountGroup> ac = new List<AccountGroup>();
            if (aa == null || ab == null) return ac;
            foreach (AccountGroup ad in aa)
            {
                // Disabled groups, including every group built only from the inbox, are never
                // considered as hosts.
                if (!ad.IsEnabled) continue;
                if (ChartNames.SameChart(ad.DisplayName, ab.Name) &&
                    ChartNames.NormalizeLabel(ad.Subtitle) == ChartNames.NormalizeLabel(ab.Period))
                    ac.Add(ad);
            }
            return ac;
        }

        /// <summary>
        /// El modulo Auto con esa variante dentro de los setups de esa familia, o NULL si no hay.
        /// </summary>
        public static ModuleState FindModuleEntry(IEnumerable<AccountGroup> aa, string ab, string ac)
        {
            // The family must match exactly and the variant is compared ignoring case. A null or
            // empty variant always returns null.
            if (aa != null && !string.IsNullOrEmpty(ac))
                foreach (AccountGroup ad in aa)
                    if (ad.Notes == ab)
                        foreach (ModuleState ae in ad.Modules)
                            if (ae.Module == ScSuiteModule.Auto
                                && string.Equals(ae.Account, ac, StringComparison.OrdinalIgnoreCase))
                                return ae;
            return null;
        }

        /// <summary>
        /// La decision que gobierna el boton que la UI expone sobre los chart nuevos sin guardar:
        ///   0) errores de entrada (sin instrumento, Auto sin variante o con pendiente) -> Refuse, con la razon;
        ///   1) un setup que ya cubre el mismo activo, tf y modulo -> Focus (NO duplica);
        ///   2) Auto con esa variante ya atendida en la familia -> Refuse;
        ///   3) otro setup cubriendo el mismo activo -> AddToHost;
        ///   4) en cualquier otro caso -> NewChart.
        /// </summary>
        public static LaunchResult PlanLaunch(IEnumerable<AccountGroup> aa, LaunchRequest ab, Func<string, bool> ac)
        {
            LaunchResult ad = new LaunchResult();
            string ae = SuiteGroups.ModuleTitle(ab.Module);
            string af = SuiteLabels.ModuleName(ab.Module);
            ad.Target = ae;

            if (string.IsNullOrEmpty(ab.Name))
            {
                ad.Kind = ScLaunchKind.Refuse;
                ad.Title = "El chart no reporta instrumento";
                ad.Message = "Sin instrumento no se sabe que reportar a SecureCSuite.";
                return ad;
            }
            if (ab.Module == ScSuiteModule.Auto)
            {
                if (string.IsNullOrEmpty(ab.Description))
                {
                    ad.Kind = ScLaunchKind.Refuse;
                    ad.Title = "Auto sin variante";
                    ad.Message = "Elige una variante (AUTO / MCL / ALERTA / CAUTELA) antes de pedir el chart.";
                    return ad;
                }
                if (ac != null && ac(ab.Description))
                {
                    ad.Kind = ScLaunchKind.Refuse;
                    ad.Title = "Variante con inbox pendiente";
                    ad.Message = "SC seguiria sugiriendo " + ab.Description + " aunque este chart se cierre sin guardar; " +
                           "liquidalo antes (+AUTO ON, Activar o Relegar) o elige otra variante.";
                    return ad;
                }
            }

            List<AccountGroup> ag = FindMatchingCharts(aa, ab);
            AccountGroup ah = null;
            // The "-ninguno-" sentinel is checked before the non-empty branch, otherwise it would
            // be looked up as an Id and refused.
            if (ab.TargetChartId == "-ninguno-")
            {
                ah = null;                                            // pedido con "ninguno" explicito
            }
            else if (!string.IsNullOrEmpty(ab.TargetChartId))
            {
                // The requested id is looked up only among enabled setups that match the
                // instrument and timeframe. A setup that exists but does not match is treated as
                // gone.
                ah = ag.Find(g => g.Id == ab.TargetChartId);
                if (ah == null)
                {
                    ad.Kind = ScLaunchKind.Refuse;
                    ad.Title = "El setup ya no esta disponible";
                    ad.Message = "Su archivo se ha retirado; " + ab.Name + "+" + ab.Period + " ya no tiene setup en este PC.";
                    return ad;
                }
            }
            else
            {
                // A setup that already covers the request is preferred for Focus. Failing that,
                // the first setup lacking this module becomes the AddToHost candidate.
                foreach (AccountGroup a8 in ag)
                    if (CoversRequest(a8, ab)) { ah = a8; break; }
                if (ah == null)
                    foreach (AccountGroup a8 in ag)
                        if (!a8.HasModule(ab.Module)) { ah = a8; break; }
            }

            // Checked again because an explicitly chosen host may already cover the request.
            if (ah != null && CoversRequest(ah, ab))
            {
                ad.Kind = ScLaunchKind.Focus;
                ad.ChartId = ah.Id;
                ad.Title = af + " ya atiende este activo";
                ad.Message = ah.Label + "+" + ah.DisplayName + (ah.Subtitle.Length > 0 ? "+" + ah.Subtitle : "") + "+" + ah.ModulesText +
                       " master -- abrirlo no duplica nada.";
                return ad;
            }

            if (ab.Module == ScSuiteModule.Auto)
            {
                // This check is per family, not per chart: the same Auto variant on any setup of
                // the family blocks launching it again.
                ModuleState bound = FindModuleEntry(aa, FamilyCatalog.ResolveKnownFamily(ab.Name), ab.Description);
                if (bound != null)
                {
                    ad.Kind = ScLaunchKind.Refuse;
                    ad.Title = "Auto " + FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(ab.Name)) + "+" + ab.Description;
                    ad.Message = "Su evento de media h ya INMINENTE o emp si esAbierto con OCO sim y solved MGC. Abrir otro chart lo dobleria.";
                    // An empty AccountGroup stands in when the module is found in no group, so
                    // ChartId falls back to the default Id.
                    ad.ChartId = ((ChartNames.FindChartByModuleKey(aa, bound.Key) ?? new AccountGroup()).Id);
                    return ad;
                }
                // A host that already has an Auto with another variant cannot take a second Auto,
                // so this falls through to NewChart.
                if (ah != null && ah.HasModule(ScSuiteModule.Auto)) ah = null;
            }

            if (ah != null)
            {
                ad.Kind = ScLaunchKind.AddToHost;
                ad.ChartId = ah.Id;
                ad.Title = "setup " + af + " cubre el instrumento, sin Auto ni MCE";
                ad.Message = ah.Label + " como " + ah.ModulesText + " en el chart existente.";
            }
            else
            {
                ad.Kind = ScLaunchKind.NewChart;
                ad.Title = "todavia no atendido: setup nuevo para " + ab.Name + "+" + ab.Period;
                ad.Message = "Chart nuevo para " + ab.Name + "+" + ab.Period +
                       (ag.Count > 0 ? "; SecureCSuite lo mete en chart nuevo como " + af : "") + ".";
            }
            // Called only on the AddToHost and NewChart paths; refusals and Focus return before
            // it.
            AddNotes(ad, ab);
            return ad;
        }

        static bool CoversRequest(AccountGroup aa, LaunchRequest ab)
        {
            foreach (ModuleState ac in aa.Modules)
                if (ac.Module == ab.Module)
                    if (ab.Module != ScSuiteModule.Auto || ac.Account.Length == 0 ||
                        string.Equals(ac.Account, ab.Description, StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        static void AddNotes(LaunchResult aa, LaunchRequest ab)
        {
            if (aa.Kind == ScLaunchKind.NewChart)
                aa.Notes.Add("ni inbox ni IA ni memoria: setup con origen manual " + ab.Name + "+" + ab.Period + ", MCL continuo");
            if (ab.Module == ScSuiteModule.Auto)
            {
                aa.Notes.Add(" Auto -> por OCO sim, MGC concreto, alerta periodica por minuto");
                aa.Notes.Add("AUTO = " + ab.Description + " por defecto: el usuario lo cambia luego o cambia de activo");
                aa.Notes.Add("se crea loadPending (hasta pulsar +AUTO desde el chart)");
            }
            else
            {
                aa.Notes.Add("modulo " + aa.Target + " unico por setup; modelo de AUTO del CABALLO aqui? no");
                aa.Notes.Add(ab.Module == ScSuiteModule.MCEPro
                    ? "reportaHost=MCE y re-chequeo del symbol como predicado"
                    : "evento editable UTC, minutos antes como WAKE, PeriLock congela");
            }
            aa.Notes.Add("Analisis centro y alerta warn de Auto quedan apagados en el chart bloqueado");
        }

        /// <summary>
        /// Aviso tras lanzar: NULL = la sugerencia por defecto coincide, nada que contar.
        /// </summary>
        public static string GetWarning(ModuleState aa)
        {
            if (aa == null) return "el chart de Auto aun no se cargo -- mira en NT8 la sugerencia por defecto";
            if (aa.Module == ScSuiteModule.Auto && aa.HasExpiry)
                return "SC ofrece otra variante de Auto por defecto -- el panel sigue a la que elijas, la opcion por defecto de SC te sorprende despues del +AUTO ON";
            return null;
        }
    }
}
