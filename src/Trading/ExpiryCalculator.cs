using System;
using System.Threading;
using App.Protection;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading
{
    /// <summary>
    /// Licence expiry as the order panel, the strategy and the update banner read it, taken from
    /// the active licence result of Licensing2.LicenseManager.
    /// </summary>
    public static class ExpiryCalculator
    {
        /// <summary>Null while the licence has not expired; otherwise the text that blocks the action.</summary>
        public static string GetExpiredMessage()
        {
            LicenseRecord record = Licensing2.LicenseManager.GetStatus();
            if (LicenseReporter.GetLicenseKind(record) != ScLicenseKind.Expired) { return null; }
            return LicenseReporter.DescribeLicenseNow(record);
        }

        /// <summary>The trial countdown or the expired notice; the empty text for a full or missing licence.</summary>
        public static string GetStatusText()
        {
            LicenseRecord record = Licensing2.LicenseManager.GetStatus();
            ScLicenseKind kind = LicenseReporter.GetLicenseKind(record);
            if (kind == ScLicenseKind.Expired || kind == ScLicenseKind.Trial) { return LicenseReporter.DescribeLicenseNow(record); }
            return StringResources.B();
        }
    }

    /// <summary>
    /// The add-on's background tick while the Control Center is open: it lets the update manager
    /// start its automatic check when one is due (the manager's own delays decide when).
    /// </summary>
    public static class ExpiryTimer
    {
        private static readonly RepeatingTick tick = new RepeatingTick(TimeSpan.FromSeconds(5), () => UpdateManager.Instance.RunCheckIfDue(DateTime.UtcNow));

        public static void Start() { tick.Start(); }

        public static void Stop() { tick.Stop(); }
    }

    /// <summary>Refreshes the chart buttons' captions once a second while the add-on runs.</summary>
    public static class ChartRefreshTimer
    {
        private static readonly RepeatingTick tick = new RepeatingTick(TimeSpan.FromSeconds(1), () => Analytics.ChartButtons.RefreshButtons());

        public static void Start() { tick.Start(); }

        public static void Stop() { tick.Stop(); }
    }

    /// <summary>A thread-pool timer that runs an action every period between Start and Stop; a failing run is ignored.</summary>
    internal sealed class RepeatingTick
    {
        private readonly object sync = new object();
        private readonly TimeSpan period;
        private readonly Action action;
        private Timer timer;

        public RepeatingTick(TimeSpan period, Action action) { this.period = period; this.action = action; }

        public void Start()
        {
            lock (sync)
            {
                if (timer != null) { return; }
                timer = new Timer(_ => { try { action(); } catch { } }, null, period, period);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (timer == null) { return; }
                timer.Dispose();
                timer = null;
            }
        }
    }
}
