using System;
using System.Collections.Generic;
using Licensing2;
using VelneFenLib;

namespace App.Protection
{
    /// <summary>
    /// Charts on which suite modules draw, keyed by chart control (by reference): who is registered
    /// on each chart with which instrument, chart key and visibility filter, the chart window it
    /// belongs to, the per-chart display switches, the published signal and the height the
    /// drawing skin reached. All access goes through one lock.
    /// </summary>
    public static class ChartRegistry
    {
        public sealed class ChartState
        {
            /// <summary>True once the state has been resolved from the saved set or the globals.</summary>
            public bool Hidden;
            public bool Selected;
            public bool ShowLabels;
            public bool ShowLegend;
            public bool ShowGrid;
            public bool Expanded;
            public bool Collapsed;
            public bool Pinned;
        }

        private sealed class OwnerEntry
        {
            public object Owner;
            public ScSuiteModule Module;
            public string Instrument = "";
            public string ChartKey = "";
            public string InstanceId = "";
            public Func<string, bool> Filter;
            public bool IsChartRegistration;
        }

        private sealed class ChartEntry
        {
            public readonly List<OwnerEntry> Owners = new List<OwnerEntry>();
            public ChartState State;
            public object Group;
            public SignalInfo Signal;
            public float Level;
            public bool ShowLines;
        }

        private static readonly object Sync = new object();
        private static readonly List<KeyValuePair<object, ChartEntry>> Charts = new List<KeyValuePair<object, ChartEntry>>();

        private static ChartEntry Find(object chart)
        {
            foreach (KeyValuePair<object, ChartEntry> pair in Charts) if (ReferenceEquals(pair.Key, chart)) return pair.Value;
            return null;
        }

        private static ChartEntry FindOrAdd(object chart)
        {
            ChartEntry entry = Find(chart);
            if (entry == null) { entry = new ChartEntry(); Charts.Add(new KeyValuePair<object, ChartEntry>(chart, entry)); }
            return entry;
        }

        /// <summary>Registers a module instance on a chart with its instrument, chart key, instance id and visibility filter; a repeat call replaces the earlier one.</summary>
        public static void RegisterChart(object owner, object chart, ScSuiteModule module, string instrument, string chartKey, string instanceId, Func<string, bool> filter)
        {
            if (owner == null || chart == null) return;
            lock (Sync)
            {
                ChartEntry entry = FindOrAdd(chart);
                entry.Owners.RemoveAll(o => ReferenceEquals(o.Owner, owner) && o.IsChartRegistration);
                entry.Owners.Add(new OwnerEntry { Owner = owner, Module = module, Instrument = instrument ?? "", ChartKey = chartKey ?? "", InstanceId = instanceId ?? "", Filter = filter, IsChartRegistration = true });
            }
        }

        /// <summary>Registers a drawing skin on a chart; the first one registered on a chart is the one that draws.</summary>
        public static void Register(object owner, object chart, ScSuiteModule module)
        {
            if (owner == null || chart == null) return;
            lock (Sync)
            {
                ChartEntry entry = FindOrAdd(chart);
                if (entry.Owners.Exists(o => ReferenceEquals(o.Owner, owner) && !o.IsChartRegistration)) return;
                entry.Owners.Add(new OwnerEntry { Owner = owner, Module = module });
            }
        }

        public static bool CanDisplay(object owner, object chart, ScSuiteModule module)
        {
            lock (Sync)
            {
                ChartEntry entry = chart != null ? Find(chart) : null;
                if (entry == null) return true;
                OwnerEntry first = entry.Owners.Find(o => !o.IsChartRegistration);
                return first == null || ReferenceEquals(first.Owner, owner);
            }
        }

        /// <summary>Drops every registration of the owner; a chart left without owners is forgotten.</summary>
        public static void RemoveOwner(object owner)
        {
            if (owner == null) return;
            lock (Sync)
            {
                foreach (KeyValuePair<object, ChartEntry> pair in Charts) pair.Value.Owners.RemoveAll(o => ReferenceEquals(o.Owner, owner));
                Charts.RemoveAll(pair => pair.Value.Owners.Count == 0);
            }
        }

        /// <summary>The filter of the first instance of the module registered on the chart decides; with none the key is visible.</summary>
        public static bool IsVisible(ScSuiteModule module, string key, object chart)
        {
            Func<string, bool> filter = null;
            lock (Sync)
            {
                ChartEntry entry = chart != null ? Find(chart) : null;
                OwnerEntry owner = entry != null ? entry.Owners.Find(o => o.IsChartRegistration && o.Module == module && o.Filter != null) : null;
                if (owner != null) filter = owner.Filter;
            }
            return filter == null || filter(key);
        }

        /// <summary>True when the filter of any other instance registered on the chart shows the key.</summary>
        public static bool RunFilters(object owner, object chart, string key)
        {
            var filters = new List<Func<string, bool>>();
            lock (Sync)
            {
                ChartEntry entry = chart != null ? Find(chart) : null;
                if (entry != null)
                    foreach (OwnerEntry o in entry.Owners)
                        if (o.IsChartRegistration && o.Filter != null && !ReferenceEquals(o.Owner, owner)) filters.Add(o.Filter);
            }
            foreach (Func<string, bool> filter in filters) if (filter(key)) return true;
            return false;
        }

        public static void SetGroup(object chart, object group)
        {
            if (chart == null) return;
            lock (Sync) FindOrAdd(chart).Group = group;
        }

        /// <summary>Chart keys whose window is the given one, in registration order.</summary>
        public static List<object> GetKeysInGroup(object group)
        {
            var keys = new List<object>();
            if (group == null) return keys;
            lock (Sync) foreach (KeyValuePair<object, ChartEntry> pair in Charts) if (ReferenceEquals(pair.Value.Group, group)) keys.Add(pair.Key);
            return keys;
        }

        public static List<object> GetAllKeys()
        {
            var keys = new List<object>();
            lock (Sync) foreach (KeyValuePair<object, ChartEntry> pair in Charts) keys.Add(pair.Key);
            return keys;
        }

        /// <summary>Chart on which the instance with this id is registered, or null.</summary>
        public static object FindOwnerByName(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId)) return null;
            lock (Sync)
                foreach (KeyValuePair<object, ChartEntry> pair in Charts)
                    if (pair.Value.Owners.Exists(o => o.IsChartRegistration && o.InstanceId == instanceId)) return pair.Key;
            return null;
        }

        /// <summary>{ module name, instrument, chart key } of each instance registered on the chart.</summary>
        public static List<string[]> GetChartLabels(object chart)
        {
            var labels = new List<string[]>();
            lock (Sync)
            {
                ChartEntry entry = chart != null ? Find(chart) : null;
                if (entry != null)
                    foreach (OwnerEntry o in entry.Owners)
                        if (o.IsChartRegistration) labels.Add(new[] { o.Module.ToString(), o.Instrument, o.ChartKey });
            }
            return labels;
        }

        public static ChartState GetOrCreateState(object chart)
        {
            if (chart == null) return null;
            lock (Sync)
            {
                ChartEntry entry = FindOrAdd(chart);
                if (entry.State == null) entry.State = new ChartState();
                return entry.State;
            }
        }

        public static void SetChart(object chart, SignalInfo signal)
        {
            if (chart == null) return;
            lock (Sync) FindOrAdd(chart).Signal = signal;
        }

        public static SignalInfo GetChart(object chart)
        {
            lock (Sync) { ChartEntry entry = chart != null ? Find(chart) : null; return entry != null ? entry.Signal : null; }
        }

        public static void SetLevel(object chart, float level, bool showLines)
        {
            if (chart == null) return;
            lock (Sync) { ChartEntry entry = FindOrAdd(chart); entry.Level = level; entry.ShowLines = showLines; }
        }

        public static float GetLevel(object chart)
        {
            lock (Sync) { ChartEntry entry = chart != null ? Find(chart) : null; return entry != null ? entry.Level : 0f; }
        }

        /// <summary>True when some chart's own saved state hides the suite.</summary>
        public static bool AnyChartHidden
        {
            get { lock (Sync) return Charts.Exists(pair => pair.Value.State != null && pair.Value.State.Hidden && pair.Value.State.Selected); }
        }

        /// <summary>True when some chart's skin draws its signal lines.</summary>
        public static bool AnyLevels
        {
            get { lock (Sync) return Charts.Exists(pair => pair.Value.ShowLines && pair.Value.Level > 0f); }
        }
    }
}
