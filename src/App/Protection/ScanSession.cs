using System.Collections.Generic;
using VelneFenLib;

namespace App.Protection
{
    /// <summary>
    /// Read-only snapshot of one registered bridge session, as CommandTracker builds it: the
    /// session, its last published report, the commands still queued and the commands it accepts.
    /// MinScore is the seconds since the session was last active, MaxScore the seconds since its
    /// last response (NaN before any), IsEnabled marks an idle session and IsCancelled one that
    /// stopped answering.
    /// </summary>
    public sealed class ScanSession
    {
        public ScanIdentity Target;
        public ScanReport Report;
        public int Retries;
        public HashSet<ScSuiteCommandKind> EnabledCommands = new HashSet<ScSuiteCommandKind>();
        public double MinScore;
        public double MaxScore = double.NaN;
        public bool IsEnabled;
        public bool IsCancelled;

        public bool IsCommandEnabled(ScSuiteCommandKind kind)
        {
            return EnabledCommands != null && EnabledCommands.Contains(kind);
        }
    }
}
