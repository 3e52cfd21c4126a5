/*
 * Carries one signal that SignalEngine2 has put on hold, with the limits, age and policy that
 * ResolvePending uses to confirm, reject or discard it on later bars.
 */
using System;
using Indicators;
using Resources;
using VelneFenLib.Auto;
using Trading3;

namespace Trading2
{
    /// <summary>Señal en espera de que el contexto la confirme.</summary>
    public sealed class PendingEntry
    {
        public TradeSetup SourceBar;
        public ScCtxCapa Capability;
        public DateTime ExpiresAt;
        public int Age;
        public double UpperLimit;
        public double LowerLimit;
        public double RiskDistance;
        /// <summary>
        /// Null for entries queued by the flow rules; when set, ResolvePending reruns
        /// DecisionEngine with it.
        /// </summary>
        public EntryPolicy Rule;
        public string CodeKey = StringResources.B();
        public string Detail = StringResources.B();
    }
}
