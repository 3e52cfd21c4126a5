/*
 * Calls the public static methods of a separately loaded add-on type through reflection and
 * exposes the results as typed properties and parsed JSON dictionaries. Bridge finds the type by
 * scanning the loaded assemblies, and Call dispatches to a method by name, or to DirectInvoker
 * when a test stub is set. GetGuardianStatus merges the license reply and the user reply into a
 * StatusSummary, cached for 2 s per account, and ApplyGuardianSettings copies that summary's
 * nonzero limits onto a PositionSizing. SettingsFile keeps one rule file per account under
 * RootDirectory, also cached for 2 s. _bridgeLock guards the bridge type, the probe time and the
 * status cache together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Analysis;
using Licensing;
using Resources;
using VelneFenLib.Auto;
using Trading2;

namespace Indicators
{
    public static class GuardianBridge
    {
        public const string AddOnTypeName = "NinjaTrader.NinjaScript.AddOns.TalsaTecGuardianBridge";
        public const string HelpUrl = "https://guardian-tools.example/herramientas-trading/guardian/";

        // ----- Resolucion perezosa del puente (con reintento si falta) --------
        private static Type _bridgeType;
        /// <summary>
        /// When set, Call sends the method name and arguments here instead of to the reflected
        /// type, PingBridge does nothing, and Present reports true without probing.
        /// </summary>
        public static Func<string, object[], object> DirectInvoker;

        /// <summary>
        /// Returns the cached type once it has been found. While the type is missing, a scan runs
        /// at most once per 10 s and calls in between get null. Each assembly's GetType is wrapped
        /// on its own, so one assembly that throws does not stop the scan, and the first match is
        /// kept.
        /// </summary>
        private static Type Bridge()
        {
            lock (_bridgeLock)
            {
                if (_bridgeType != null) return _bridgeType;
                // Example: if a scan at time t finds nothing, every call before t+10 s returns
                // null without scanning again.
                if ((DateTime.UtcNow - _lastProbe).TotalSeconds < 10) return null; // reintento acotado
                // The probe time is stamped before scanning, so a scan that fails or throws still
                // starts the 10 s wait.
                _lastProbe = DateTime.UtcNow;
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type t = null;
                        try { t = asm.GetType(StringResources.buN(), false); } catch { }
                        if (t != null) { _bridgeType = t; break; }
                    }
                }
                catch { }
                return _bridgeType;
            }
        }

        /// <summary>
        /// Looks up only public static methods, by name alone. It returns null when the type or
        /// method is missing or the call throws. The innermost message (the real error behind a
        /// TargetInvocationException) is kept in _lastError for LastError and PushSettings.
        /// </summary>
        private static object Call(string method, params object[] args)
        {
            var stub = DirectInvoker;
            if (stub != null) return stub(method, args); // tests: stub aislado del Guardian real instalado
            Type t = Bridge();
            if (t == null) return null;
            try
            {
                var m = t.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
                return m == null ? null : m.Invoke(null, args);
            }
            catch (Exception ex) { _lastError = (ex.InnerException ?? ex).Message; return null; }
        }

        /// <summary>
        /// Any result that is not a string, such as a boxed bool, becomes null.
        /// </summary>
        private static string CallString(string method, params object[] args)
        {
            return Call(method, args) as string;
        }

        /// <summary>Invalida la cache de resolucion del puente (para forzar re-resolver).</summary>
        public static void ResetCache()
        {
            // Setting _lastProbe back to MinValue lets the next Bridge call scan at once instead
            // of waiting out the 10 s window. Cached account statuses are dropped as well.
            lock (_bridgeLock) { _bridgeType = null; _lastProbe = DateTime.MinValue; _profileCache.Clear(); }
        }

        /// <summary>Aviso best-effort al Guardian por el mismo puente generico,
        /// como mucho una vez cada 15 s.</summary>
        public static void PingBridge()
        {
            if (DirectInvoker != null) return;
            // The timestamp is updated only after the bridge resolves, so an absent bridge does
            // not use up the 15 s window.
            if ((DateTime.UtcNow - _lastThemeNudge).TotalSeconds < 15) return;
            if (Bridge() == null) return;
            _lastThemeNudge = DateTime.UtcNow;
            Call(StringResources.bun(), true);
        }

        #region Estado / sesion

        /// <summary>
        /// True only when the resolved type has the method that PingBridge calls. DirectInvoker is
        /// not consulted here.
        /// </summary>
        public static bool SuiteAware
        {
            get {
                Type t = Bridge();
                return t != null && t.GetMethod(StringResources.bun(), BindingFlags.Public | BindingFlags.Static) != null;
            }
        }

        public static bool Present { get { return DirectInvoker != null || Bridge() != null; } }

        public static bool Running
        {
            // Any reply other than a boxed true, including null from a missing bridge, reads as
            // false. CanEdit follows the same rule.
            get { object o = Call(StringResources.buO()); return o is bool && (bool)o; }
        }

        public static string Version { get { return CallString(StringResources.buo()) ?? StringResources.B(); } }

        public static string LastError { get { return _lastError; } }

        public static bool CanEdit
        {
            get { object o = Call(StringResources.buP()); return o is bool && (bool)o; }
        }

        public static string LicenseText { get { return CallString(StringResources.bup()) ?? StringResources.B(); } }

        /// <summary>Nombres con sus dos flags, leidos del puente. Lista vacia si no hay
        /// respuesta legible.</summary>
        public static List<KeyValuePair<string, bool[]>> GetProductFlags()
        {
            var list = new List<KeyValuePair<string, bool[]>>();
            try
            {
                // With no reply, a fallback JSON text from StringResources is parsed instead. A
                // reply that is not a JSON array, or one that fails to parse, gives an empty list.
                // Entries that are not objects or have no name are skipped, and each kept entry's
                // two flags are stored in a fixed order.
                var arr = JsonReader.Parse(CallString(StringResources.buQ()) ?? StringResources.buq()) as List<object>;
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var d = o as Dictionary<string, object>; if (d == null) continue;
                        var name = JsonReader.GetStringValue(d, StringResources.kg());
                        if (string.IsNullOrEmpty(name)) continue;
                        list.Add(new KeyValuePair<string, bool[]>(name, new bool[] { JsonReader.GetBoolValue(d, StringResources.buR()), JsonReader.GetBoolValue(d, StringResources.bur()) }));
                    }
            }
            catch { }
            return list;
        }

        /// <summary>Datos de licencia de una cuenta, o null si no hay respuesta legible.</summary>
        public static Dictionary<string, object> GetLicenseInfo(string perfil)
        {
            // GetLicenseDetails and GetUserInfo follow the same pattern: a null account is sent as
            // the default string, and an empty reply, a parse failure or a non-object JSON value
            // gives null.
            string r = CallString(StringResources.buS(), perfil ?? StringResources.B());
            if (string.IsNullOrEmpty(r)) return null;
            try { return JsonReader.Parse(r) as Dictionary<string, object>; } catch { return null; }
        }

        /// <summary>Detalle de licencia de una cuenta, o null si no hay respuesta legible.</summary>
        public static Dictionary<string, object> GetLicenseDetails(string perfil)
        {
            string r = CallString(StringResources.bus(), perfil ?? StringResources.B());
            if (string.IsNullOrEmpty(r)) return null;
            try { return JsonReader.Parse(r) as Dictionary<string, object>; } catch { return null; }
        }

        /// <summary>Envia los ajustes al Guardian. Devuelve la respuesta del puente,
        /// o el error si no la hay.</summary>
        public static string PushSettings(string perfil, Dictionary<string, object> d)
        {
            // A missing profile or missing settings return an error text without calling the
            // bridge.
            if (d == null || string.IsNullOrEmpty(perfil)) return StringResources.buT();
            string r = CallString(StringResources.but(), perfil, JsonWriter.Serialize(d));
            // The entry is dropped even when the push failed, so the next GetGuardianStatus call
            // asks the bridge again.
            lock (_bridgeLock) { _profileCache.Remove(perfil); } // el proximo timer lee los limites nuevos
            // With no reply, the result is a fixed error text followed by the last exception
            // message, wrapped in two delimiters, when _lastError is non-empty.
            return r ?? (StringResources.buU() + (_lastError.Length > 0 ? StringResources.aM() + _lastError + StringResources.aN() : StringResources.B()));
        }

        /// <summary>Datos de usuario de una cuenta, o null (cuenta desconocida).</summary>
        public static Dictionary<string, object> GetUserInfo(string cuenta)
        {
            string r = CallString(StringResources.buu(), cuenta ?? StringResources.B());
            if (string.IsNullOrEmpty(r)) return null;
            try { return JsonReader.Parse(r) as Dictionary<string, object>; } catch { return null; }
        }

        private static readonly object _bridgeLock = new object();
        private static DateTime _lastProbe = DateTime.MinValue;
        private static string _lastError = StringResources.B();
        /// <summary>
        /// Keyed ordinally by account. Each value pairs the UTC fetch time with the summary, which
        /// may be null, so a failed lookup is also cached for 2 s.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, StatusSummary>> _profileCache = new Dictionary<string, KeyValuePair<DateTime, StatusSummary>>(StringComparer.Ordinal);
        private static DateTime _lastThemeNudge = DateTime.MinValue; // throttle de PingBridge

        /// <summary>Estado efectivo con cache de 2 s. Null = sin datos (puente ausente
        /// o perfil desconocido).</summary>
        public static StatusSummary GetGuardianStatus(string cuenta)
        {
            if (string.IsNullOrEmpty(cuenta)) return null;
            // The lock is released during the bridge calls below, so two threads can both miss and
            // both fetch; the later write replaces the earlier one.
            lock (_bridgeLock)
            {
                KeyValuePair<DateTime, StatusSummary> hit;
                // Example: an entry stored at time T is returned until T+2 s, then refetched.
                if (_profileCache.TryGetValue(cuenta, out hit) && (DateTime.UtcNow - hit.Key).TotalSeconds < 2) return hit.Value;
            }
            StatusSummary result = null;
            try
            {
                // License info is required. User info is optional, and when it is null the fields
                // read from it keep their StatusSummary defaults.
                var perfil = GetLicenseInfo(cuenta);
                if (perfil != null)
                {
                    var loc = GetUserInfo(cuenta);
                    var d = new StatusSummary();
                    d.IsArmed = JsonReader.GetBoolValue(perfil, StringResources.buV());
                    d.Threshold = JsonWriter.GetDouble(perfil, StringResources.buv(), 0);
                    d.Repeat = (int)JsonWriter.GetDouble(perfil, StringResources.buW(), 0);
                    d.Limit = JsonWriter.GetDouble(perfil, StringResources.buw(), 0);
                    d.Cutoff = JsonWriter.GetDouble(perfil, StringResources.buX(), 0);
                    d.IsFinal = JsonReader.GetBoolValue(perfil, StringResources.bux());
                    d.Margin = JsonWriter.GetDouble(perfil, StringResources.buY(), 0);
                    d.Reference = JsonWriter.GetDouble(perfil, StringResources.buy(), 0);
                    d.Days = (int)JsonWriter.GetDouble(perfil, StringResources.buZ(), 0);
                    d.Hours = (int)JsonWriter.GetDouble(perfil, StringResources.buz(), 0);
                    d.Minutes = (int)JsonWriter.GetDouble(perfil, StringResources.bVA(), 0);
                    // Unlike the other flags, IsCached defaults to true when its key is absent.
                    d.IsCached = JsonWriter.GetBool(perfil, StringResources.bVa(), true);
                    result = d;
                    if (loc != null)
                    {
                        result.IsFlagged = JsonReader.GetBoolValue(loc, StringResources.bVB());
                        result.Note = JsonReader.GetStringValue(loc, StringResources.bVb()) ?? StringResources.B();
                        result.IsMuted = JsonReader.GetBoolValue(loc, StringResources.buR());
                        // These default to NaN, so an absent value can be told apart from a real
                        // zero.
                        result.Ratio = JsonWriter.GetDouble(loc, StringResources.bVC(), double.NaN);
                        result.Peak = JsonWriter.GetDouble(loc, StringResources.bVc(), double.NaN);
                        result.Level = JsonWriter.GetDouble(loc, StringResources.bVD(), double.NaN);
                    }
                    // Running makes one more bridge call, and IsActive needs both an armed profile
                    // and a true reply.
                    result.IsActive = result.IsArmed && Running;
                }
            }
            catch { result = null; }
            lock (_bridgeLock) { _profileCache[cuenta] = new KeyValuePair<DateTime, StatusSummary>(DateTime.UtcNow, result); }
            return result;
        }

        /// <summary>Texto de depuracion del nivel para el Output de NT.</summary>
        public static string DescribeLevel(int modo, bool detalle)
        {
            // Modes 1 to 3 each have their own text, and every other value, including 0 and
            // negatives, gets the default. The suffix is added only for modes 2 and 3 when detalle
            // is true: (3, true) returns the mode-3 text plus the suffix, while (1, true) returns
            // the mode-1 text alone.
            string text;
            switch (modo)
            {
                case 3: text = StringResources.bVE(); break;
                case 2: text = StringResources.bVe(); break;
                case 1: text = StringResources.bVF(); break;
                default: text = StringResources.bVd(); break;
            }
            if (modo < 2 || !detalle) return text;
            return text + StringResources.bVf();
        }

        /// <summary>Aplica sobre el dimensionado solo lo que dicta el Guardian
        /// (0/ausente = sin dictamen). Devuelve false si no hay datos o no esta armado;
        /// el motivo va en el ultimo parametro.</summary>
        public static bool ApplyGuardianSettings(PositionSizing dd, string cuenta, out bool activa, out string aviso, out string motivo)
        {
            // The out values are set first, so both early returns leave activa false and aviso
            // null.
            activa = false;
            aviso = null;
            motivo = StringResources.B();
            StatusSummary p = GetGuardianStatus(cuenta);
            if (p == null)
            {
                // The reason separates a bridge that is absent from one that is present but has no
                // data for this account.
                motivo = Present ? StringResources.bVg() : StringResources.bVG();
                return false;
            }
            if (!p.IsArmed)
            {
                motivo = StringResources.bVH();
                return false;
            }
            // Protecciones: 0/ausente = sin dictamen.
            if (p.Threshold > 0) dd.MaxLoss = p.Threshold;
            // Drawdown rules apply only when Repeat is nonzero and Cutoff is positive. Repeat 1
            // maps to mode 0, and any other Repeat maps to mode 2 if IsFinal is set, otherwise 1;
            // only Repeat 3 selects calculation 1. Example: Repeat 3, IsFinal true and Cutoff 500
            // give Stop 500, mode 2 and calculation 1.
            if (p.Repeat != 0 && p.Cutoff > 0)
            {
                dd.Stop = p.Cutoff;
                if (p.Limit > 0) dd.Target = p.Limit;
                dd.DrawdownMode = (ScRpcDdModo)(p.Repeat == 1 ? 0 : p.IsFinal ? 2 : 1);
                dd.DrawdownCalc = (ScRpcDdCalculo)(p.Repeat == 3 ? 1 : 0);
            }
            // Reference can only tighten MaxGain. An existing 800 with Reference 500 becomes 500,
            // an existing 300 stays 300, and an existing 0 takes 500.
            if (p.Reference > 0) dd.MaxGain = dd.MaxGain > 0 ? Math.Min(dd.MaxGain, p.Reference) : p.Reference;
            // Hours and Minutes replace MinQuantity and MaxQuantity outright; otherwise Days caps
            // both. Example: Hours 0, Days 2 and MinQuantity 5 give MinQuantity 2.
            if (p.Hours > 0) dd.MinQuantity = p.Hours;
            else if (p.Days > 0) dd.MinQuantity = Math.Min(dd.MinQuantity, p.Days);
            if (p.Minutes > 0) dd.MaxQuantity = p.Minutes;
            else if (p.Days > 0) dd.MaxQuantity = Math.Min(dd.MaxQuantity, p.Days);
            if (p.Margin > 0) dd.Capital = p.Margin;
            activa = p.IsActive;
            if (p.IsFlagged)
                aviso = StringResources.bVh() + (p.Note.Length > 0 ? StringResources.hE() + p.Note : StringResources.B());
            // The reason is filled on success too, from the summary's Describe text plus an active
            // or inactive marker.
            motivo = StringResources.bVI() + p.Describe() + StringResources.aN() + (p.IsActive ? StringResources.bVJ() : StringResources.bVi());
            return true;
        }

        #endregion
    }

    /// <summary>Config local por cuenta en disco, con cache de 2 s por fichero.</summary>
    public static class SettingsFile
    {
        /// <summary>
        /// Each character that is not a letter, digit, '-' or '_' becomes '_', so "a b/c" becomes
        /// "a_b_c".
        /// </summary>
        private static string Sanitize(string a)
        {
            var sb = new StringBuilder();
            string s = (a ?? StringResources.B());
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when RootDirectory or the account is empty; LoadSettings then gives null
        /// and SaveSettings gives an error text.
        /// </summary>
        public static string GetSettingsPath(string cu)
        {
            if (!string.IsNullOrEmpty(RootDirectory) && !string.IsNullOrEmpty(cu))
                return Path.Combine(RootDirectory, StringResources.bVj() + Sanitize(cu) + StringResources.bVK());
            return null;
        }

        /// <summary>Config local de una cuenta, o null (sin fichero o ilegible).
        /// Cacheado 2 s por fichero.</summary>
        public static DrawdownRule LoadSettings(string cu)
        {
            string f = GetSettingsPath(cu);
            if (f == null) return null;
            lock (_cacheLock)
            {
                KeyValuePair<DateTime, DrawdownRule> hit;
                // The cache is keyed by full path and also stores null results, so a file created
                // in the meantime is seen within 2 s.
                if (_cache.TryGetValue(f, out hit) && (DateTime.UtcNow - hit.Key).TotalSeconds < 2) return hit.Value;
            }
            DrawdownRule result = null;
            try
            {
                if (File.Exists(f))
                {
                    string s = File.ReadAllText(f, Encoding.UTF8).Trim();
                    // A file holding only whitespace counts as having no config.
                    if (s.Length > 0) result = DrawdownRule.Parse(s);
                }
            }
            catch { result = null; }
            lock (_cacheLock) { _cache[f] = new KeyValuePair<DateTime, DrawdownRule>(DateTime.UtcNow, result); }
            return result;
        }

        /// <summary>Guarda (o borra, si no hay nada que guardar) la config local de una
        /// cuenta, via fichero temporal. Devuelve el error o null. Invalida su entrada
        /// de cache.</summary>
        public static string SaveSettings(string cu, DrawdownRule cfg)
        {
            string f = GetSettingsPath(cu);
            if (f == null) return StringResources.bVk();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                if (cfg == null || !cfg.Any)
                {
                    // With nothing to save, the existing file is copied to the backup name and
                    // then deleted.
                    if (File.Exists(f)) { File.Copy(f, f + StringResources.aGf(), true); File.Delete(f); }
                }
                else
                {
                    // The new text goes to a temporary file first. The old file is then backed up
                    // and deleted so that File.Move, which fails when the target exists, can put
                    // the temporary file in place.
                    string tmp = f + StringResources.Bl();
                    // UTF8Encoding(false) writes the text without a byte-order mark.
                    File.WriteAllText(tmp, cfg.ToSettingsText(), new UTF8Encoding(false));
                    if (File.Exists(f)) { File.Copy(f, f + StringResources.aGf(), true); File.Delete(f); } // backup del anterior
                    File.Move(tmp, f);
                }
                // Reached only when every step succeeded; after an exception the message is
                // returned and the cache entry is kept.
                lock (_cacheLock) { _cache.Remove(f); }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        public static void ClearSettingsCache()
        {
            lock (_cacheLock) { _cache.Clear(); }
        }

        private static readonly object _cacheLock = new object();
        private static readonly Dictionary<string, KeyValuePair<DateTime, DrawdownRule>> _cache = new Dictionary<string, KeyValuePair<DateTime, DrawdownRule>>(StringComparer.Ordinal);

        /// <summary>
        /// Until this is set to a non-empty path, GetSettingsPath returns null for every account.
        /// </summary>
        public static string RootDirectory = StringResources.B();
    }
}
