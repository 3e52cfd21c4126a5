/*
 * Holds small data carriers plus a static reflection helper that reads instance fields, public or
 * not, by name from arbitrary objects. GetCachedField caches each FieldInfo under the type's full
 * name joined with the field name, guarded by a lock; a missing field is cached as null too, so a
 * failed lookup is not repeated. The typed readers turn a null target, a missing field or a value
 * of another boxed type into a default (null, NaN, 0, false or MinValue) instead of throwing.
 * ValidateShape checks that a detector and a tracker expose every field those readers expect and
 * returns null when nothing is missing. ReadItems copies the tracker's enumerable field into a new
 * list.
 */
namespace App.Trading.Zones
{
    using App.Protection;
    using Resources;
    using Trading3;
    using SetupDetector = App.Protection.SetupDetector;

    public sealed class DetailBag
    {
        public int RowCount;
        public int ColumnCount;
        /// <summary>
        /// A null value is stored as the same placeholder that FormatPrice in BreakoutEngine shows
        /// for NaN.
        /// </summary>
        public void AddDetail(string key, string value)
        {
            Pairs.Add(new System.Collections.Generic.KeyValuePair<string, string>(key, value ?? StringResources.It()));
        }
        public string Caption = StringResources.B();
        public string Footer = StringResources.B();
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
    }
    public sealed class SetupRecord
    {
        public int Rank;
        public string Code = StringResources.B();
        public string Category = StringResources.B();
        public string Text = StringResources.B();
    }
    public sealed class TradeLog
    {
        public System.DateTime SessionDate;
        /// <summary>
        /// Uses ordinal, case-sensitive string equality; a null symbol matches entries whose Symbol
        /// is null.
        /// </summary>
        public int CountBySymbol(string symbol)
        {
            return System.Linq.Enumerable.Count(Trades, level => level.Symbol == symbol);
        }
        public double LastPrice = double.NaN;
        public readonly System.Collections.Generic.List<TrackedLevel> Trades = new System.Collections.Generic.List<TrackedLevel>();
        public readonly System.Collections.Generic.List<DetailBag> Notes = new System.Collections.Generic.List<DetailBag>();
        public readonly System.Collections.Generic.List<SetupRecord> Alerts = new System.Collections.Generic.List<SetupRecord>();
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
    }
    /// <summary>
    /// A settings holder whose defaults turn on every filter, both directions and all display and
    /// logging options.
    /// </summary>
    public sealed class StrategySettings
    {
        public bool UseBreakoutFilter = true;
        public bool UseTrendFilter = true;
        public bool UseVolumeFilter = true;
        public bool UseSpreadFilter = true;
        public bool UseTimeFilter = true;
        public bool UseStopFilter = true;
        public bool AllowLong = true;
        public bool AllowShort = true;
        public bool ShowStops = true;
        public bool ShowTargets = true;
        public bool ShowLevels = true;
        public bool ShowStatus = true;
        public bool LogSignals = true;
        public bool LogFills = true;
        public bool EnableAlerts = true;
        public int FastPeriod = 6;
        public int SlowPeriod = 8;
        public int SignalPeriod = 3;
        public int MaxOpenTrades = 4;
        public int MaxDailyTrades = 4;
        public int LookbackBars = 40;
        public int MaxBarsHeld = 30;
    }
    public static class ReflectionReader
    {
        private const System.Reflection.BindingFlags FieldFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        private static System.Reflection.FieldInfo GetCachedField(System.Type type, string name)
        {
            string key = type.FullName + StringResources.F() + name;
            System.Reflection.FieldInfo field;
            // The lock serializes cache reads and writes across threads.
            lock (FieldCache)
            {
                if (!FieldCache.TryGetValue(key, out field))
                {
                    field = type.GetField(name, FieldFlags);
                    // A null result is stored as well, so absent fields are looked up only once
                    // per type.
                    FieldCache[key] = field;
                }
            }
            return field;
        }

        public static bool HasField(object target, string name)
        {
            if (target == null)
            {
                return false;
            }
            return GetCachedField(target.GetType(), name) != null;
        }

        public static object ReadField(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            System.Reflection.FieldInfo field = GetCachedField(target.GetType(), name);
            if (field == null)
            {
                return null;
            }
            return field.GetValue(target);
        }

        public static double ReadDouble(object target, string name)
        {
            object value = ReadField(target, name);
            // The boxed value must be exactly a double: an int or float field yields NaN.
            return value is double ? (double)value : double.NaN;
        }

        public static int ReadInt(object target, string name)
        {
            object value = ReadField(target, name);
            // Only an exact int is accepted; a long or short field yields 0.
            return value is int ? (int)value : 0;
        }

        public static bool ReadBool(object target, string name)
        {
            object value = ReadField(target, name);
            // False for a missing field, a null target or any non-bool value.
            return value is bool && (bool)value;
        }

        public static System.DateTime ReadDateTime(object target, string name)
        {
            object value = ReadField(target, name);
            return value is System.DateTime ? (System.DateTime)value : System.DateTime.MinValue;
        }

        public static System.Collections.Generic.List<object> ReadItems(TrailingTracker tracker)
        {
            System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();
            // A null tracker, a missing field or a non-enumerable value all yield an empty list.
            System.Collections.IEnumerable source = ReadField(tracker, StringResources.vt()) as System.Collections.IEnumerable;
            if (source != null)
            {
                foreach (object item in source)
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// A null detector reports every host field as missing. Node fields are checked only when
        /// the tracker field and its nested type both exist. Problems are joined into one string.
        /// </summary>
        public static string ValidateShape(SetupDetector detector, TrailingTracker tracker)
        {
            System.Collections.Generic.List<string> problems = new System.Collections.Generic.List<string>();
            foreach (string name in RequiredHostFields)
            {
                if (!HasField(detector, name))
                {
                    problems.Add(StringResources.amY() + name);
                }
            }
            if (!HasField(tracker, StringResources.vt()))
            {
                problems.Add(StringResources.amy());
            }
            else
            {
                System.Type nodeType = tracker.GetType().GetNestedType(StringResources.YY(), FieldFlags);
                if (nodeType == null)
                {
                    problems.Add(StringResources.amZ());
                }
                else
                {
                    foreach (string name in RequiredNodeFields)
                    {
                        if (nodeType.GetField(name, FieldFlags) == null)
                        {
                            problems.Add(StringResources.amz() + name);
                        }
                    }
                }
            }
            if (problems.Count == 0)
            {
                return null;
            }
            return string.Join(StringResources.Bt(), problems.ToArray());
        }

        private static readonly System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> FieldCache = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>();
        /// <summary>
        /// Field names that ValidateShape requires on the detector and on the tracker's nested node
        /// type.
        /// </summary>
        public static readonly string[] RequiredHostFields = new string[] { StringResources.aNA(), StringResources.aNa(), StringResources.aNB(), StringResources.aNb(), StringResources.aNC(), StringResources.aNc(), StringResources.aND(), StringResources.aNd() };
        public static readonly string[] RequiredNodeFields = new string[] { StringResources.abX(), StringResources.aNE(), StringResources.aNe(), StringResources.aNF(), StringResources.aNf(), StringResources.aNG(), StringResources.aNg(), StringResources.aNH(), StringResources.aNh(), StringResources.aNI(), StringResources.aNi(), StringResources.aNJ() };
    }
}
