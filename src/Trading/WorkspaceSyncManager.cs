using System;
using System.Threading;
using Resources;

namespace Trading
{
    /// <summary>
    /// Serialises the suite's workspace saves: RequestSave marks a save as pending, FlushPendingSave
    /// and TrySave carry it out, QueueAction defers work to later, and Shutdown ends
    /// live sync. StatusText holds the reason of the last save and Copies counts the saves made.
    /// </summary>
    public static class WorkspaceSyncManager
    {
        private static readonly object sync = new object();
        private static string pendingReason;
        private static bool liveSync = true;
        private static string statusText = StringResources.B();
        private static int copies;

        public static bool LiveSync { get { lock (sync) { return liveSync; } } }

        public static string StatusText { get { lock (sync) { return statusText; } } }

        public static int Copies { get { lock (sync) { return copies; } } }

        public static void RequestSave(string reason)
        {
            lock (sync)
            {
                if (!liveSync) { return; }
                pendingReason = reason ?? StringResources.B();
            }
        }

        public static void FlushPendingSave()
        {
            string reason;
            lock (sync)
            {
                reason = pendingReason;
                pendingReason = null;
            }
            if (reason != null) { TrySave(reason, false); }
        }

        /// <summary>Saves now; with force the save is made even after Shutdown ended live sync.</summary>
        public static bool TrySave(string reason, bool force)
        {
            lock (sync)
            {
                if (!liveSync && !force) { return false; }
                pendingReason = null;
                statusText = reason ?? StringResources.B();
                copies++;
                return true;
            }
        }

        /// <summary>
        /// Runs the action later on the caller's synchronization context (the UI thread when
        /// called from it), or on the thread pool when there is none.
        /// </summary>
        public static void QueueAction(Action action)
        {
            if (action == null) { throw new ArgumentNullException("action"); }
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null) { context.Post(state => { try { action(); } catch { } }, null); }
            else { ThreadPool.QueueUserWorkItem(state => { try { action(); } catch { } }); }
        }

        public static void Shutdown()
        {
            FlushPendingSave();
            lock (sync) { liveSync = false; }
        }
    }
}
