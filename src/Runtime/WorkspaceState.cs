using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Protection;
using Resources;

namespace Runtime
{
    /// <summary>
    /// Saved layout of the suite windows: whether the main window is open, the detached panels
    /// with their placement, the chosen layout name, options, the symbol order and the hidden or
    /// collapsed sections. Stored as one JSON object.
    /// </summary>
    internal sealed class WorkspaceState
    {
        public bool IsEnabled;
        public string LayoutName = StringResources.B();
        public readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        public readonly List<string> Symbols = new List<string>();
        public int ActiveIndex;
        public bool IsPinned;
        public readonly List<string> CollapsedSections = new List<string>();
        public readonly List<string> HiddenSections = new List<string>();
        public readonly List<ChartPanel2> Panels = new List<ChartPanel2>();

        /// <summary>A panel with the same id is replaced in place; a new one is added at the end.</summary>
        public void AddOrUpdatePanel(ChartPanel2 panel)
        {
            if (panel == null) return;
            int i = Panels.FindIndex(p => p.Id == panel.Id);
            if (i >= 0) Panels[i] = panel; else Panels.Add(panel);
        }

        /// <summary>Copies of the panels with each placement fitted into the given screen area.</summary>
        public List<ChartPanel2> ScalePanels(double left, double top, double width, double height)
        {
            List<ChartPanel2> r = new List<ChartPanel2>();
            foreach (ChartPanel2 p in Panels)
                r.Add(new ChartPanel2 { Id = p.Id, Module = p.Module, Anchor = p.Anchor, Layout = p.Layout.FitInto(left, top, width, height) });
            return r;
        }

        public string Serialize()
        {
            List<object> panels = new List<object>();
            foreach (ChartPanel2 p in Panels)
                panels.Add(new Dictionary<string, object> { { "id", p.Id }, { "module", p.Module }, { "anchor", p.Anchor }, { "layout", p.Layout.Serialize() } });
            Dictionary<string, object> options = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> kv in Options) options[kv.Key] = kv.Value;
            return global::Indicators.JsonWriter.Serialize(new Dictionary<string, object>
            {
                { "enabled", IsEnabled }, { "layout", LayoutName }, { "options", options },
                { "symbols", new List<object>(Symbols.ConvertAll(s => (object)s)) }, { "active", ActiveIndex }, { "pinned", IsPinned },
                { "collapsed", new List<object>(CollapsedSections.ConvertAll(s => (object)s)) },
                { "hidden", new List<object>(HiddenSections.ConvertAll(s => (object)s)) },
                { "panels", panels }
            });
        }

        /// <summary>Empty or unreadable text gives a fresh state; unknown or mistyped fields are skipped.</summary>
        public static WorkspaceState Deserialize(string text)
        {
            WorkspaceState s = new WorkspaceState();
            if (string.IsNullOrEmpty(text)) return s;
            Dictionary<string, object> d;
            try { d = global::Licensing.JsonReader.Parse(text) as Dictionary<string, object>; }
            catch { return s; }
            if (d == null) return s;
            object v;
            if (d.TryGetValue("enabled", out v) && v is bool) s.IsEnabled = (bool)v;
            if (d.TryGetValue("layout", out v) && v is string) s.LayoutName = (string)v;
            if (d.TryGetValue("active", out v) && v is double) s.ActiveIndex = (int)(double)v;
            if (d.TryGetValue("pinned", out v) && v is bool) s.IsPinned = (bool)v;
            Dictionary<string, object> o;
            if (d.TryGetValue("options", out v) && (o = v as Dictionary<string, object>) != null)
                foreach (KeyValuePair<string, object> kv in o) if (kv.Value is string) s.Options[kv.Key] = (string)kv.Value;
            AddStrings(d, "symbols", s.Symbols);
            AddStrings(d, "collapsed", s.CollapsedSections);
            AddStrings(d, "hidden", s.HiddenSections);
            IList panels;
            if (d.TryGetValue("panels", out v) && (panels = v as IList) != null)
                foreach (object item in panels)
                {
                    Dictionary<string, object> p = item as Dictionary<string, object>;
                    if (p == null) continue;
                    ChartPanel2 e = new ChartPanel2();
                    object f;
                    if (p.TryGetValue("id", out f) && f is string) e.Id = (string)f;
                    if (p.TryGetValue("module", out f) && f is string) e.Module = (string)f;
                    if (p.TryGetValue("anchor", out f) && f is string) e.Anchor = (string)f;
                    if (p.TryGetValue("layout", out f) && f is string) e.Layout = WindowPlacement.Parse((string)f);
                    s.AddOrUpdatePanel(e);
                }
            return s;
        }

        private static void AddStrings(Dictionary<string, object> d, string key, List<string> target)
        {
            object v; IList l;
            if (d.TryGetValue(key, out v) && (l = v as IList) != null)
                foreach (object item in l) if (item is string) target.Add((string)item);
        }
    }

    /// <summary>Layout changes made when windows close, skipped while the whole suite is shutting down.</summary>
    internal static class WorkspaceActions
    {
        /// <summary>The main window closed by the user is not reopened next time; during shutdown it stays marked open.</summary>
        public static void DisableEnabledUnless(WorkspaceState state, bool suspended)
        {
            if (state != null && !suspended) state.IsEnabled = false;
        }

        /// <summary>A detached panel closed by the user leaves the layout; during shutdown it is kept to be restored.</summary>
        public static void RemovePanelUnless(WorkspaceState state, string id, bool suspended)
        {
            if (state != null && !suspended) state.Panels.RemoveAll(p => p.Id == id);
        }
    }

    internal static class StorageHelper
    {
        /// <summary>Writes a temporary file first and then moves it over the target, so a crash never leaves half a file.</summary>
        public static void WriteFileAtomic(string path, string text)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text ?? string.Empty, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
