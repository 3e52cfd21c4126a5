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
        public static string[] ParseCodes(string variant)
        {
            // The variant codes are hidden texts, not constants, so they are compared in turn.
            string code = (variant ?? "").ToUpperInvariant();
            if (code == VelneFen.ScSecureCSuite.VariantWatching)
                return new string[] { VelneFen.ScSecureCSuite.VariantWatching, VelneFen.ScSecureCSuite.VariantRoll };
            if (code == VelneFen.ScSecureCSuite.VariantCritical)
                return new string[] { VelneFen.ScSecureCSuite.VariantCritical, VelneFen.ScSecureCSuite.VariantCriticalRoll };
            if (code == VelneFen.ScSecureCSuite.VariantAlert)
                return new string[] { VelneFen.ScSecureCSuite.VariantAlert, VelneFen.ScSecureCSuite.VariantAlertRoll };
            if (code == VelneFen.ScSecureCSuite.VariantCaution)
                return new string[] { VelneFen.ScSecureCSuite.VariantCaution, VelneFen.ScSecureCSuite.VariantCautionRoll };
            return new string[] { code };
        }

        static readonly string[] MonthCodes = { "EN", "FB", "MR", "AB", "MY", "JN", "JL", "AG", "ST", "OC", "NV", "DS" };

        /// <summary>
        /// Candidatos de instrumento de un chart NUEVO por activo: los dos contratos trimestrales
        /// siguientes, desde el vencimiento actual hacia delante.
        /// </summary>
        public static List<string> BuildUpcomingCodes(string symbol, DateTime day)
        {
            List<string> codes = new List<string>();
            string root = (symbol ?? "").ToUpperInvariant();
            if (root.Length == 0) return codes;
            // Rounds up to the quarter's closing month: April to June gives 6, and December stays
            // 12.
            int year = day.Year, month = ((day.Month - 1) / 3 + 1) * 3;   // primer mes trimestral >= este mes
            //   Cruce de rol: si ya estamos a 8 dias o menos de la expiracion del contrato
            //   frontal (tercer viernes), usa el SIGUIENTE contrato como frente; si no, el actual.
            DateTime cutoff = ThirdFriday(year, month).AddDays(-8);       // 8 dias antes del 3er viernes
            // Example: the third Friday of March 2025 is the 21st, so the cutoff is the 13th. On
            // March 13 the front contract becomes June and the list is "SYM JN25", "SYM ST25".
            if (day.Date >= cutoff.Date)
            {
                month += 3;
                // Wraps into the next year, so a December roll gives March of the following year.
                if (month > 12) { month -= 12; year++; }
            }
            for (int i = 0; i < 2; i++)                       // dos contratos siguientes (rollover)
            {
                // The year keeps only its last two digits, so 2025 gives "25".
                codes.Add(root + " " + MonthCodes[month - 1] + (year % 100).ToString("D2", CultureInfo.InvariantCulture));
                month += 3;
                if (month > 12) { month -= 12; year++; }
            }
            return codes;
        }

        /// <summary>Tercer viernes del mes: la expiracion estandar de futuros trimestrales.</summary>
        static DateTime ThirdFriday(int year, int month)
        {
            DateTime day = new DateTime(year, month, 1);
            while (day.DayOfWeek != DayOfWeek.Friday) day = day.AddDays(1);
            // The first Friday falls on day 1 to 7, so the result always lands on day 15 to 21.
            return day.AddDays(14);
        }

        /// <summary>
        /// Setups habilitados que coinciden con el chart pedido: mismo grupo canonico
        /// (<see cref="ChartNames.SameChart(string,string)"/>) y misma forma de timeframe.
        /// IGNORA la fuente.
        /// </summary>
        public static List<AccountGroup> FindMatchingCharts(IEnumerable<AccountGroup> groups, LaunchRequest request)
        {
            List<AccountGroup> matches = new List<AccountGroup>();
            if (groups == null || request == null) return matches;
            foreach (AccountGroup group in groups)
            {
                // Disabled groups, including every group built only from the inbox, are never
                // considered as hosts.
                if (!group.IsEnabled) continue;
                if (ChartNames.SameChart(group.DisplayName, request.Name) &&
                    ChartNames.NormalizeLabel(group.Subtitle) == ChartNames.NormalizeLabel(request.Period))
                    matches.Add(group);
            }
            return matches;
        }

        /// <summary>
        /// El modulo Auto con esa variante dentro de los setups de esa familia, o NULL si no hay.
        /// </summary>
        public static ModuleState FindModuleEntry(IEnumerable<AccountGroup> groups, string family, string variant)
        {
            // The family must match exactly and the variant is compared ignoring case. A null or
            // empty variant always returns null.
            if (groups != null && !string.IsNullOrEmpty(variant))
                foreach (AccountGroup group in groups)
                    if (group.Notes == family)
                        foreach (ModuleState state in group.Modules)
                            if (state.Module == ScSuiteModule.Auto
                                && string.Equals(state.Account, variant, StringComparison.OrdinalIgnoreCase))
                                return state;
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
        public static LaunchResult PlanLaunch(IEnumerable<AccountGroup> groups, LaunchRequest request, Func<string, bool> isPending)
        {
            LaunchResult result = new LaunchResult();
            result.Target = SuiteGroups.ModuleTitle(request.Module);
            string moduleName = SuiteLabels.ModuleName(request.Module);

            if (string.IsNullOrEmpty(request.Name))
            {
                result.Kind = ScLaunchKind.Refuse;
                result.Title = "El chart no reporta instrumento";
                result.Message = "Sin instrumento no se sabe que reportar a SecureCSuite.";
                return result;
            }
            if (request.Module == ScSuiteModule.Auto)
            {
                if (string.IsNullOrEmpty(request.Description))
                {
                    result.Kind = ScLaunchKind.Refuse;
                    result.Title = "Auto sin variante";
                    result.Message = "Elige una variante (AUTO / MCL / ALERTA / CAUTELA) antes de pedir el chart.";
                    return result;
                }
                if (isPending != null && isPending(request.Description))
                {
                    result.Kind = ScLaunchKind.Refuse;
                    result.Title = "Variante con inbox pendiente";
                    result.Message = "SC seguiria sugiriendo " + request.Description + " aunque este chart se cierre sin guardar; " +
                           "liquidalo antes (+AUTO ON, Activar o Relegar) o elige otra variante.";
                    return result;
                }
            }

            List<AccountGroup> matches = FindMatchingCharts(groups, request);
            AccountGroup host = null;
            // The "-ninguno-" sentinel is checked before the non-empty branch, otherwise it would
            // be looked up as an Id and refused.
            if (request.TargetChartId == "-ninguno-")
            {
                host = null;                                            // pedido con "ninguno" explicito
            }
            else if (!string.IsNullOrEmpty(request.TargetChartId))
            {
                // The requested id is looked up only among enabled setups that match the
                // instrument and timeframe. A setup that exists but does not match is treated as
                // gone.
                host = matches.Find(g => g.Id == request.TargetChartId);
                if (host == null)
                {
                    result.Kind = ScLaunchKind.Refuse;
                    result.Title = "El setup ya no esta disponible";
                    result.Message = "Su archivo se ha retirado; " + request.Name + "+" + request.Period + " ya no tiene setup en este PC.";
                    return result;
                }
            }
            else
            {
                // A setup that already covers the request is preferred for Focus. Failing that,
                // the first setup lacking this module becomes the AddToHost candidate.
                foreach (AccountGroup group in matches)
                    if (CoversRequest(group, request)) { host = group; break; }
                if (host == null)
                    foreach (AccountGroup group in matches)
                        if (!group.HasModule(request.Module)) { host = group; break; }
            }

            // Checked again because an explicitly chosen host may already cover the request.
            if (host != null && CoversRequest(host, request))
            {
                result.Kind = ScLaunchKind.Focus;
                result.ChartId = host.Id;
                result.Title = moduleName + " ya atiende este activo";
                result.Message = host.Label + "+" + host.DisplayName + (host.Subtitle.Length > 0 ? "+" + host.Subtitle : "") + "+" + host.ModulesText +
                       " master -- abrirlo no duplica nada.";
                return result;
            }

            if (request.Module == ScSuiteModule.Auto)
            {
                // This check is per family, not per chart: the same Auto variant on any setup of
                // the family blocks launching it again.
                ModuleState bound = FindModuleEntry(groups, FamilyCatalog.ResolveKnownFamily(request.Name), request.Description);
                if (bound != null)
                {
                    result.Kind = ScLaunchKind.Refuse;
                    result.Title = "Auto " + FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(request.Name)) + "+" + request.Description;
                    result.Message = "Su evento de media h ya INMINENTE o emp si esAbierto con OCO sim y solved MGC. Abrir otro chart lo dobleria.";
                    // An empty AccountGroup stands in when the module is found in no group, so
                    // ChartId falls back to the default Id.
                    result.ChartId = ((ChartNames.FindChartByModuleKey(groups, bound.Key) ?? new AccountGroup()).Id);
                    return result;
                }
                // A host that already has an Auto with another variant cannot take a second Auto,
                // so this falls through to NewChart.
                if (host != null && host.HasModule(ScSuiteModule.Auto)) host = null;
            }

            if (host != null)
            {
                result.Kind = ScLaunchKind.AddToHost;
                result.ChartId = host.Id;
                result.Title = "setup " + moduleName + " cubre el instrumento, sin Auto ni MCE";
                result.Message = host.Label + " como " + host.ModulesText + " en el chart existente.";
            }
            else
            {
                result.Kind = ScLaunchKind.NewChart;
                result.Title = "todavia no atendido: setup nuevo para " + request.Name + "+" + request.Period;
                result.Message = "Chart nuevo para " + request.Name + "+" + request.Period +
                       (matches.Count > 0 ? "; SecureCSuite lo mete en chart nuevo como " + moduleName : "") + ".";
            }
            // Called only on the AddToHost and NewChart paths; refusals and Focus return before
            // it.
            AddNotes(result, request);
            return result;
        }

        static bool CoversRequest(AccountGroup group, LaunchRequest request)
        {
            foreach (ModuleState state in group.Modules)
                if (state.Module == request.Module)
                    if (request.Module != ScSuiteModule.Auto || state.Account.Length == 0 ||
                        string.Equals(state.Account, request.Description, StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        static void AddNotes(LaunchResult result, LaunchRequest request)
        {
            if (result.Kind == ScLaunchKind.NewChart)
                result.Notes.Add("ni inbox ni IA ni memoria: setup con origen manual " + request.Name + "+" + request.Period + ", MCL continuo");
            if (request.Module == ScSuiteModule.Auto)
            {
                result.Notes.Add(" Auto -> por OCO sim, MGC concreto, alerta periodica por minuto");
                result.Notes.Add("AUTO = " + request.Description + " por defecto: el usuario lo cambia luego o cambia de activo");
                result.Notes.Add("se crea loadPending (hasta pulsar +AUTO desde el chart)");
            }
            else
            {
                result.Notes.Add("modulo " + result.Target + " unico por setup; modelo de AUTO del CABALLO aqui? no");
                result.Notes.Add(request.Module == ScSuiteModule.MCEPro
                    ? "reportaHost=MCE y re-chequeo del symbol como predicado"
                    : "evento editable UTC, minutos antes como WAKE, PeriLock congela");
            }
            result.Notes.Add("Analisis centro y alerta warn de Auto quedan apagados en el chart bloqueado");
        }

        /// <summary>
        /// Aviso tras lanzar: NULL = la sugerencia por defecto coincide, nada que contar.
        /// </summary>
        public static string GetWarning(ModuleState state)
        {
            if (state == null) return "el chart de Auto aun no se cargo -- mira en NT8 la sugerencia por defecto";
            if (state.Module == ScSuiteModule.Auto && state.HasExpiry)
                return "SC ofrece otra variante de Auto por defecto -- el panel sigue a la que elijas, la opcion por defecto de SC te sorprende despues del +AUTO ON";
            return null;
        }
    }
}
