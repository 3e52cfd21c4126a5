using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// One chart setup (or inbox-only chart) with the modules it carries, as ChartNames.BuildCharts
    /// builds it. Groups built only from the inbox have IsEnabled false.
    /// </summary>
    public sealed class AccountGroup
    {
        public string Id = StringResources.B();
        public string Name = StringResources.B();
        public string DisplayName = StringResources.B();
        public string Notes = StringResources.B();
        public string Subtitle = StringResources.B();
        public DateTime Created;
        public bool IsEnabled = true;
        public readonly List<ModuleState> Modules = new List<ModuleState>();

        /// <summary>The setup's own name, or its Id when it has none.</summary>
        public string Label { get { return Name.Length > 0 ? Name : Id; } }

        /// <summary>The module titles in list order.</summary>
        public string ModulesText
        {
            get
            {
                List<string> names = new List<string>();
                foreach (ModuleState module in Modules) names.Add(SuiteGroups.ModuleTitle(module.Module));
                return string.Join(StringResources.Bt(), names.ToArray());
            }
        }

        public bool HasModule(ScSuiteModule module)
        {
            foreach (ModuleState entry in Modules)
                if (entry.Module == module) return true;
            return false;
        }
    }

    /// <summary>
    /// One module inside a setup; the session values are filled in when a live session backs it.
    /// </summary>
    public sealed class ModuleState
    {
        public ScSuiteModule Module;
        public string Key = StringResources.B();
        public string Account = StringResources.B();
        public string Label = StringResources.B();
        public string Notes = StringResources.B();
        public bool IsRegistered;
        public bool IsActive;
        public bool HasAlert;
        public bool IsTrial;
        public bool HasExpiry;
    }

    /// <summary>
    /// A saved setup or a chart window's tools as scanned: Title is its key, Summary the name,
    /// Footer the instrument, Footnote the period, Rows the module tools found on it.
    /// </summary>
    public sealed class SessionReport
    {
        public string Title = StringResources.B();
        public string Summary = StringResources.B();
        public string Footer = StringResources.B();
        public string Footnote = StringResources.B();
        public DateTime Generated;
        public readonly List<Analysis.SourceEntry> Rows = new List<Analysis.SourceEntry>();
    }
}
