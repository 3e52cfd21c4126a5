/*
 * Holds the scan sessions that share one product name, split into three lists by suite module.
 * ModulesFor returns the list for a module, sending every module other than MCEPro and Auto to
 * OtherModules, and Count sums the sizes of all three lists.
 */
using System.Collections.Generic;
using App.Protection;
using Resources;
using VelneFenLib;

namespace Licensing2
{
    public sealed class SuiteGroup
    {
        public List<ScanSession> ModulesFor(ScSuiteModule module)
        {
            switch (module)
            {
                case ScSuiteModule.MCEPro: return this.ProModules;
                case ScSuiteModule.Auto: return this.AutoModules;
            }
            return this.OtherModules;
        }

        public int Count { get { return this.AutoModules.Count + this.ProModules.Count + this.OtherModules.Count; } }

        public string Name = StringResources.B();
        public readonly List<ScanSession> AutoModules = new List<ScanSession>();
        public readonly List<ScanSession> ProModules = new List<ScanSession>();
        public readonly List<ScanSession> OtherModules = new List<ScanSession>();
    }
}
