using System;
using System.Collections.Generic;
using System.Globalization;
using Analysis;
using App.Protection;
using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// Vista unificada de los setups por instrumento para el panel central. Fusiona los
    /// setups guardados con las sesiones del inbox en grupos por activo: que modulos
    /// (Auto/MCE/NQ) tiene cada uno, en que cuenta y si estan activos. Solo LECTURA.
    /// </summary>
    public static class ChartNames
    {
        /// <summary>
        /// Order in which modules are listed inside a group; SortModules relies on it. A module not
        /// listed here gets index -1 and so sorts before Auto.
        /// </summary>
        public static readonly ScSuiteModule[] ModuleOrder = { ScSuiteModule.Auto, ScSuiteModule.MCEPro, ScSuiteModule.NQ };

        /// <summary>Normaliza un grupo de instrumento a su forma canonica para agrupar.</summary>
        public static string NormalizeCode(string code)
        {
            string text = (code ?? "").Trim().ToUpperInvariant();
            int space = text.IndexOf(' ');
            if (space < 0) return text;
            string symbol = text.Substring(0, space);
            string contract = text.Substring(space + 1).Trim();
            int wordEnd = contract.IndexOf(' ');
            // Only the first word after the symbol counts, so any trailing text after the contract
            // is ignored.
            if (wordEnd > 0) contract = contract.Substring(0, wordEnd);
            // The month lookup runs only on a 4-character contract: a 2-character month prefix
            // followed by a 2-digit year.
            if (contract.Length == 4)
            {
                // The table holds 2-letter codes, matched against the 2-letter prefix taken here.
                int monthIndex = Array.IndexOf(MonthCodes, contract.Substring(0, 2));
                int year;
                // On a match the index becomes a 1-based month, so index 2 with year 25 gives
                // "0325".
                if (monthIndex >= 0 && int.TryParse(contract.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out year))
                    contract = (monthIndex + 1).ToString("D2", CultureInfo.InvariantCulture) + "" + year.ToString("D2", CultureInfo.InvariantCulture);
            }
            return symbol + "" + contract;
        }

        /// <summary>True si dos grupos de instrumento son el mismo activo (id canonico igual).</summary>
        public static bool SameChart(string first, string second)
        {
            string firstId = NormalizeCode(first);
            string secondId = NormalizeCode(second);
            // The length check stops an empty canonical id from matching another empty one.
            return firstId.Length > 0 && firstId == secondId;
        }

        /// <summary>
        /// Forma de comparacion del timeframe: unifica las variantes del nombre del periodo
        /// para que dos etiquetas equivalentes comparen igual.
        /// </summary>
        public static string NormalizeLabel(string label)
        {
            string text = (label ?? "").Trim();
            if (text.Length == 0) return "";
            string[] words = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) return text;
            // The lowered value is kept only for the remapped names; any other word keeps its
            // original case from the split.
            string word = words[1].ToLowerInvariant();
            if (word.StartsWith("sept", StringComparison.Ordinal)) word = "sep";
            else if (word.StartsWith("june", StringComparison.Ordinal) || word.StartsWith("juni", StringComparison.Ordinal)) word = "jun";
            else if (word.StartsWith("march", StringComparison.Ordinal)) word = "mar";
            else if (word.StartsWith("sept", StringComparison.Ordinal)) word = "sep";
            else word = words[1];
            return words[0] + " " + word;
        }

        /// <summary>
        /// Fusiona los setups (<see cref="SessionReport"/>) con el inbox (<see cref="ScanSession"/>)
        /// en grupos por instrumento, y etiqueta cada modulo. Tolerante: listas nulas → vacia.
        /// </summary>
        public static List<AccountGroup> BuildCharts(IEnumerable<SessionReport> reports, IEnumerable<ScanSession> sessions)
        {
            List<AccountGroup> groups = new List<AccountGroup>();
            List<ScanSession> inbox = new List<ScanSession>();
            // Keys of sessions already bound to a setup module. It is shared between the setup
            // pass and the orphan pass so that one session is never shown twice.
            HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
            if (sessions != null)
                foreach (ScanSession session in sessions)
                    if (session != null && session.Target != null) inbox.Add(session);
            if (reports != null)
            {
                foreach (SessionReport report in reports)
                {
                    if (report == null) continue;
                    AccountGroup group = new AccountGroup
                    {
                        Id = report.Title,
                        Name = report.Summary ?? "",
                        DisplayName = report.Footer ?? "",
                        Notes = FamilyCatalog.ResolveKnownFamily(report.Footer),
                        Subtitle = NormalizeLabel(report.Footnote),
                        Created = report.Generated
                    };
                    // Rows whose Code does not parse as a module are skipped and do not appear in
                    // the group.
                    foreach (SourceEntry row in report.Rows)
                    {
                        ScSuiteModule? module = SuiteGuard.ParseModule(row.Code);
                        if (!module.HasValue) continue;
                        ModuleState state = new ModuleState
                        {
                            Module = module.Value,
                            Key = row.Note ?? "",
                            Account = row.Kind ?? "",
                            Label = row.Group ?? "",
                            IsRegistered = module.Value == ScSuiteModule.Auto ? SuiteGuard.IsKnownSuiteName(row.Group) : true,
                            Notes = row.Label ?? ""
                        };
                        // Must run before the orphan loop below, because it records the keys of
                        // claimed sessions.
                        ScanSession match = MatchSession(inbox, state, row, claimed);
                        if (match != null) ApplySession(state, match);
                        group.Modules.Add(state);
                    }
                    SortModules(group.Modules);
                    groups.Add(group);
                }
            }
            foreach (ScanSession session in inbox)
            {
                ChartIdMatcher matcher = new ChartIdMatcher();
                // Skips sessions already attached to a setup module.
                if (claimed.Contains(session.Target.Id)) continue;   // ya atada a un setup arriba
                string period = NormalizeLabel(session.Target.Variant);
                // The synthetic id joins the canonical instrument and the timeframe with nothing
                // between them. Setups use their Title as Id, so they are matched here only if a
                // Title has this same form.
                matcher.chartId = "meta:" + NormalizeCode(session.Target.Product) + "" + period;
                AccountGroup group = groups.Find(matcher.Matches);
                if (group == null)
                {
                    group = new AccountGroup();
                    group.Id = matcher.chartId;
                    group.DisplayName = session.Target.Product;
                    group.Notes = FamilyCatalog.ResolveKnownFamily(session.Target.Product);
                    group.Subtitle = period;
                    // Groups built only from the inbox are disabled, so FindMatchingCharts never
                    // offers them as launch targets.
                    group.IsEnabled = false;
                    groups.Add(group);
                }
                ModuleState state = new ModuleState();
                state.Module = session.Target.Module;
                state.IsRegistered = true;
                ApplySession(state, session);
                group.Modules.Add(state);
                // The list is sorted again after each add so it stays ordered as orphans
                // accumulate.
                SortModules(group.Modules);
            }
            return groups;
        }

        /// <summary>Ordena modulos por familia y, dentro, por nombre de cuenta.</summary>
        static void SortModules(List<ModuleState> modules)
        {
            modules.Sort(CompareModules);
        }

        /// <summary>
        /// Rellena en un modulo lo que sale de la sesion que lo respalda: la marca de activo,
        /// la clave, la cuenta y las notas (si el modulo no tenia valor), la alerta y, si hay
        /// informe, si es de prueba y si caduca.
        /// </summary>
        static void ApplySession(ModuleState state, ScanSession session)
        {
            state.IsActive = true;
            state.Key = session.Target.Id;
            if (state.Account.Length == 0) state.Account = (session.Target.Account ?? "");
            state.HasAlert = session.IsCancelled;
            if (state.Notes.Length == 0) state.Notes = (session.Target.Product ?? "");
            // Without a report, IsTrial and HasExpiry keep their previous values.
            if (session.Report != null)
            {
                state.IsTrial = session.Report.IsApproved == true;
                state.HasExpiry = session.Report.IsLocked;
            }
        }

        /// <summary>
        /// A module with an explicit key binds only to the session with that exact key, even if
        /// that session is already claimed. Otherwise it takes the first unclaimed session with the
        /// same module and instrument; for Auto with an account set, the account must also match,
        /// ignoring case.
        /// </summary>
        static ScanSession MatchSession(List<ScanSession> sessions, ModuleState state, SourceEntry row, HashSet<string> claimed)
        {
            if (state.Key.Length > 0)
            {
                foreach (ScanSession session in sessions)
                    if (session.Target.Id == state.Key) { claimed.Add(session.Target.Id); return session; }
                // A keyed module that finds no session gets none; it does not fall back to fuzzy
                // matching.
                return null;
            }
            foreach (ScanSession session in sessions)
            {
                if (claimed.Contains(session.Target.Id)) continue;
                if (session.Target.Module != state.Module) continue;
                if (!SameChart(session.Target.Product, row.Label)) continue;
                if (state.Account.Length > 0 && state.Module == ScSuiteModule.Auto &&
                    !string.Equals(session.Target.Account, state.Account, StringComparison.OrdinalIgnoreCase)) continue;
                claimed.Add(session.Target.Id);
                return session;
            }
            return null;
        }

        /// <summary>
        /// La lista de familias de instrumento que tienen al menos un modulo, ordenada segun
        /// el catalogo de familias. Va en la cabecera del centro Analisis como selector.
        /// </summary>
        public static List<string> ChartLabels(IEnumerable<AccountGroup> groups)
        {
            List<string> labels = new List<string>();
            if (groups != null)
                foreach (AccountGroup group in groups)
                    if (group.Modules.Count > 0 && !labels.Contains(group.Notes)) labels.Add(group.Notes);
            labels.Sort(CompareFamilies);
            return labels;
        }

        /// <summary>
        /// Exact, case-sensitive Id match; the first matching group wins.
        /// </summary>
        public static AccountGroup FindChartById(IEnumerable<AccountGroup> groups, string id)
        {
            if (groups != null)
                foreach (AccountGroup group in groups)
                    if (group.Id == id) return group;
            return null;
        }

        /// <summary>El grupo que contiene el modulo con esa clave.</summary>
        public static AccountGroup FindChartByModuleKey(IEnumerable<AccountGroup> groups, string key)
        {
            if (groups != null && !string.IsNullOrEmpty(key))
                foreach (AccountGroup group in groups)
                    foreach (ModuleState state in group.Modules)
                        if (state.Key == key) return group;
            return null;
        }

        static int CompareModules(ModuleState first, ModuleState second)
        {
            int order = Array.IndexOf(ModuleOrder, first.Module).CompareTo(Array.IndexOf(ModuleOrder, second.Module));
            // Within the same module, rows are ordered by account name, ignoring case.
            if (order == 0) return string.Compare(first.Account, second.Account, StringComparison.OrdinalIgnoreCase);
            return order;
        }

        /// <summary>
        /// A family not in the catalog gets index -1 and sorts first.
        /// </summary>
        static int CompareFamilies(string first, string second)
            => Array.IndexOf(FamilyCatalog.KnownFamilies, first).CompareTo(Array.IndexOf(FamilyCatalog.KnownFamilies, second));

        static readonly string[] MonthCodes = new string[] { "EN", "FB", "MR", "AB", "MY", "JN", "JL", "AG", "ST", "OC", "NV", "DS" };

        /// <summary>
        /// Holds the id as a field so that List.Find can take Matches as its predicate.
        /// </summary>
        sealed class ChartIdMatcher
        {
            public string chartId;
            public bool Matches(AccountGroup group) => group.Id == chartId;
        }
    }
}
