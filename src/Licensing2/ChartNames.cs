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
        public static string NormalizeCode(string aa)
        {
            string ab = (aa ?? "").Trim().ToUpperInvariant();
            int ac = ab.IndexOf(' ');
            if (ac < 0) return ab;
            string ad = ab.Substring(0, ac);
            string ae = ab.Substring(ac + 1).Trim();
            int af = ae.IndexOf(' ');
            // Only the first word after the symbol counts, so any trailing text after the contract
            // is ignored.
            if (af > 0) ae = ae.Substring(0, af);
            // The month lookup runs only on a 4-character contract: a 2-character month prefix
            // followed by a 2-digit year.
            if (ae.Length == 4)
            {
                // The table holds 2-letter codes, matched against the 2-letter prefix taken here.
                int ag = Array.IndexOf(MonthCodes, ae.Substring(0, 2));
                int ah;
                // On a match the index becomes a 1-based month, so index 2 with year 25 gives
                // "0325".
                if (ag >= 0 && int.TryParse(ae.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out ah))
                    ae = (ag + 1).ToString("D2", CultureInfo.InvariantCulture) + "" + ah.ToString("D2", CultureInfo.InvariantCulture);
            }
            return ad + "" + ae;
        }

        /// <summary>True si dos grupos de instrumento son el mismo activo (id canonico igual).</summary>
        public static bool SameChart(string aa, string ab)
        {
            string ac = NormalizeCode(aa);
            string ad = NormalizeCode(ab);
            // The length check stops an empty canonical id from matching another empty one.
            return ac.Length > 0 && ac == ad;
        }

        /// <summary>
        /// Forma de comparacion del timeframe: unifica las variantes del nombre del periodo
        /// para que dos etiquetas equivalentes comparen igual.
        /// </summary>
        public static string NormalizeLabel(string aa)
        {
            string ab = (aa ?? "").Trim();
            if (ab.Length == 0) return "";
            string[] ac = ab.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (ac.Length < 2) return ab;
            // The lowered value is kept only for the remapped names; any other word keeps its
            // original case from the split.
            string ad = ac[1].ToLowerInvariant();
            if (ad.StartsWith("sept", StringComparison.Ordinal)) ad = "sep";
            else if (ad.StartsWith("june", StringComparison.Ordinal) || ad.StartsWith("juni", StringComparison.Ordinal)) ad = "jun";
            else if (ad.StartsWith("march", StringComparison.Ordinal)) ad = "mar";
            else if (ad.StartsWith("sept", StringComparison.Ordinal)) ad = "sep";
            else ad = ac[1];
            return ac[0] + " " + ad;
        }

        /// <summary>
        /// Fusiona los setups (<see cref="SessionReport"/>) con el inbox (<see cref="ScanSession"/>)
        /// en grupos por instrumento, y etiqueta cada modulo. Tolerante: listas nulas → vacia.
        /// </summary>
        public static List<AccountGroup> BuildCharts(IEnumerable<SessionReport> aa, IEnumerable<ScanSession> ab)
        {
            List<AccountGroup> ac = new List<AccountGroup>();
            List<ScanSession> ad = new List<ScanSession>();
            // Keys of sessions already bound to a setup module. It is shared between the setup
            // pass and the orphan pass so that one session is never shown twice.
            HashSet<string> ae = new HashSet<string>(StringComparer.Ordinal);
            if (ab != null)
                foreach (ScanSession af in ab)
                    if (af != null && af.Target != null) ad.Add(af);
            if (aa != null)
            {
                foreach (SessionReport ag in aa)
                {
                    if (ag == null) continue;
                    AccountGroup ah = new AccountGroup
                    {
                        Id = ag.Title,
                        Name = ag.Summary ?? "",
                        DisplayName = ag.Footer ?? "",
                        Notes = FamilyCatalog.ResolveKnownFamily(ag.Footer),
                        Subtitle = NormalizeLabel(ag.Footnote),
                        Created = ag.Generated
                    };
                    // Rows whose Code does not parse as a module are skipped and do not appear in
                    // the group.
                    foreach (SourceEntry ai in ag.Rows)
                    {
                        ScSuiteModule? aj = SuiteGuard.ParseModule(ai.Code);
                        if (!aj.HasValue) continue;
                        ModuleState ak = new ModuleState
                        {
                            Module = aj.Value,
                            Key = ai.Note ?? "",
                            Account = ai.Kind ?? "",
                            Label = ai.Group ?? "",
                            IsRegistered = aj.Value == ScSuiteModule.Auto ? SuiteGuard.IsKnownSuiteName(ai.Group) : true,
                            Notes = ai.Label ?? ""
                        };
                        // Must run before the orphan loop below, because it records the keys of
                        // claimed sessions in ae.
                        ScanSession al = MatchSession(ad, ak, ai, ae);
                        if (al != null) ApplySession(ak, al);
                        ah.Modules.Add(ak);
                    }
                    SortModules(ah.Modules);
                    ac.Add(ah);
                }
            }
            foreach (ScanSession ao in ad)
            {
                ChartIdMatcher au = new ChartIdMatcher();
                // Skips sessions already attached to a setup module.
                if (ae.Contains(ao.Target.Id)) continue;   // ya atada a un setup arriba
                string ap = NormalizeLabel(ao.Target.Variant);
                // The synthetic id joins the canonical instrument and the timeframe with nothing
                // between them. Setups use their Title as Id, so they are matched here only if a
                // Title has this same form.
                au.chartId = "meta:" + NormalizeCode(ao.Target.Product) + "" + ap;
                AccountGroup aq = ac.Find(au.Matches);
                if (aq == null)
                {
                    AccountGroup ar = new AccountGroup();
                    ar.Id = au.chartId;
                    ar.DisplayName = ao.Target.Product;
                    ar.Notes = FamilyCatalog.ResolveKnownFamily(ao.Target.Product);
                    ar.Subtitle = ap;
                    // Groups built only from the inbox are disabled, so FindMatchingCharts never
                    // offers them as launch targets.
                    ar.IsEnabled = false;
                    aq = ar;
                    ac.Add(aq);
                }
                ModuleState at = new ModuleState();
                at.Module = ao.Target.Module;
                at.IsRegistered = true;
                ModuleState @as = at;
                ApplySession(@as, ao);
                aq.Modules.Add(@as);
                // The list is sorted again after each add so it stays ordered as orphans
                // accumulate.
                SortModules(aq.Modules);
            }
            return ac;
        }

        /// <summary>Ordena modulos por familia y, dentro, por nombre de cuenta.</summary>
        static void SortModules(List<ModuleState> aa)
        {
            aa.Sort(CompareModules);
        }

        /// <summary>
        /// Rellena en un modulo lo que sale de la sesion que lo respalda: la marca de activo,
        /// la clave, la cuenta y las notas (si el modulo no tenia valor), la alerta y, si hay
        /// informe, si es de prueba y si caduca.
        /// </summary>
        static void ApplySession(ModuleState aa, ScanSession ab)
        {
            aa.IsActive = true;
            aa.Key = ab.Target.Id;
            if (aa.Account.Length == 0) aa.Account = (ab.Target.Account ?? "");
            aa.HasAlert = ab.IsCancelled;
            if (aa.Notes.Length == 0) aa.Notes = (ab.Target.Product ?? "");
            // Without a report, IsTrial and HasExpiry keep their previous values.
            if (ab.Report != null)
            {
                aa.IsTrial = ab.Report.IsApproved == true;
                aa.HasExpiry = ab.Report.IsLocked;
            }
        }

        /// <summary>
        /// A module with an explicit key binds only to the session with that exact key, even if
        /// that session is already claimed. Otherwise it takes the first unclaimed session with the
        /// same module and instrument; for Auto with an account set, the account must also match,
        /// ignoring case.
        /// </summary>
        static ScanSession MatchSession(List<ScanSession> aa, ModuleState ab, SourceEntry ac, HashSet<string> ad)
        {
            if (ab.Key.Length > 0)
            {
                foreach (ScanSession ae in aa)
                    if (ae.Target.Id == ab.Key) { ad.Add(ae.Target.Id); return ae; }
                // A keyed module that finds no session gets none; it does not fall back to fuzzy
                // matching.
                return null;
            }
            foreach (ScanSession af in aa)
            {
                if (ad.Contains(af.Target.Id)) continue;
                if (af.Target.Module != ab.Module) continue;
                if (!SameChart(af.Target.Product, ac.Label)) continue;
                if (ab.Account.Length > 0 && ab.Module == ScSuiteModule.Auto &&
                    !string.Equals(af.Target.Account, ab.Account, StringComparison.OrdinalIgnoreCase)) continue;
                ad.Add(af.Target.Id);
                return af;
            }
            return null;
        }

        /// <summary>
        /// La lista de familias de instrumento que tienen al menos un modulo, ordenada segun
        /// el catalogo de familias. Va en la cabecera del centro Analisis como selector.
        /// </summary>
        public static List<string> ChartLabels(IEnumerable<AccountGroup> aa)
        {
            List<string> ab = new List<string>();
            if (aa != null)
                foreach (AccountGroup ac in aa)
                    if (ac.Modules.Count > 0 && !ab.Contains(ac.Notes)) ab.Add(ac.Notes);
            ab.Sort(CompareFamilies);
            return ab;
        }

        /// <summary>
        /// Exact, case-sensitive Id match; the first matching group wins.
        /// </summary>
        public static AccountGroup FindChartById(IEnumerable<AccountGroup> aa, string ab)
        {
            if (aa != null)
                foreach (AccountGroup ac in aa)
                    if (ac.Id == ab) return ac;
            return null;
        }

        /// <summary>El grupo que contiene el modulo con esa clave.</summary>
        public static AccountGroup FindChartByModuleKey(IEnumerable<AccountGroup> aa, string ab)
        {
            if (aa != null && !string.IsNullOrEmpty(ab))
                foreach (AccountGroup ac in aa)
                    foreach (ModuleState ad in ac.Modules)
                        if (ad.Key == ab) return ac;
            return null;
        }

        static int CompareModules(ModuleState aa, ModuleState ab)
        {
            int ac = Array.IndexOf(ModuleOrder, aa.Module).CompareTo(Array.IndexOf(ModuleOrder, ab.Module));
            // Within the same module, rows are ordered by account name, ignoring case.
            if (ac == 0) return string.Compare(aa.Account, ab.Account, StringComparison.OrdinalIgnoreCase);
            return ac;
        }

        /// <summary>
        /// A family not in the catalog gets index -1 and sorts first.
        /// </summary>
        static int CompareFamilies(string aa, string ab)
            => Array.IndexOf(FamilyCatalog.KnownFamilies, aa).CompareTo(Array.IndexOf(FamilyCatalog.KnownFamilies, ab));

        static readonly string[] MonthCodes = new string[] { "EN", "FB", "MR", "AB", "MY", "JN", "JL", "AG", "ST", "OC", "NV", "DS" };

        /// <summary>
        /// Holds the id as a field so that List.Find can take Matches as its predicate.
        /// </summary>
        sealed class ChartIdMatcher
        {
            public string chartId;
            public bool Matches(AccountGroup aa) => aa.Id == chartId;
        }
    }
}
