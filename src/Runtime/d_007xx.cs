/*
 * Holds small runtime helpers: a timing and counter holder that formats itself into a resource
 * template, a plain status record, reflection-based actions that find a WPF window and run its
 * command or activation method on that window's dispatcher, and a sound player that either
 * forwards to a hook or plays a file on a pool thread. The UiInvoker actions report failure as a
 * returned message string and success as null, turning caught exceptions into messages. Its
 * lookups all go through GetMemberValue, which reads properties or fields by name. Target must be
 * set before ActivateMatchingItem can find anything.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using VelneFenLib;


namespace Runtime {
    /// <summary>
    /// The class never updates the counters itself; callers write the public fields, and it only
    /// supplies the clock, the note list and the text form.
    /// </summary>
    sealed class ExecutionStats {
        /// <summary>
        /// The stopwatch starts when the instance is constructed, so Now counts milliseconds since
        /// creation.
        /// </summary>
        readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        public readonly List<string> Notes = new List<string>();
        public long TotalElapsed;
        public long MinElapsed;
        public long MaxElapsed;
        public long LastElapsed;
        public long CallCount;
        public long ErrorCount;
        public long SkipCount;
        public long SampleCount;

        public long Now { get { return stopwatch.ElapsedMilliseconds; } }
        /// <summary>
        /// The Contains check keeps Notes free of duplicates, so adding the same note twice leaves
        /// one entry.
        /// </summary>
        public void AddUniqueNote(string note) { if (!Notes.Contains(note)) Notes.Add(note); }

        /// <summary>
        /// Invariant culture keeps locale separators out of the numbers. The eight counters fill
        /// the template's placeholders in the order shown, and the last argument is a fallback
        /// resource string when there are no notes, or else a prefix plus the notes joined by a
        /// separator.
        /// </summary>
        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture,
                Resources.StringResources.Bna(),
                this.SampleCount, TotalElapsed, this.MinElapsed, this.MaxElapsed, this.LastElapsed, this.CallCount, this.ErrorCount, this.SkipCount,
                Notes.Count > 0 ? Resources.StringResources.BnB() + string.Join(Resources.StringResources.Baf(), Notes.ToArray()) : Resources.StringResources.B());
        }
    }

    /// <summary>
    /// Messages, Title and Label start non-null so readers need no null checks, while the other
    /// reference fields start null.
    /// </summary>
    public sealed class StatusRecord {
        public global::App.Trading.Zones.LevelGroup Target;
        public System.DateTime Timestamp;
        public long Duration;
        public bool IsActive;
        public global::Analysis.CatalogState Stats;
        public global::Analysis.AnalysisResult Source;
        public List<string> Messages = new List<string>();
        public string Title = Resources.StringResources.B();
        public string Label = Resources.StringResources.B();
    }

    static class UiInvoker
    {
        /// <summary>
        /// This object is read by reflection as the application root, and ActivateMatchingItem
        /// returns a message without acting while it is null.
        /// </summary>
        internal static object Target;

        /// <summary>
        /// Picks the first window whose title contains any of three resource strings, or whose
        /// type-name member contains the first of them (case-insensitive), and schedules the open
        /// action for it. The null it returns means the action was queued, not that it succeeded.
        /// </summary>
        internal static string ActivateMatchingItem()
        {
            try
            {
                object app = Target;
                if (app == null) return Resources.StringResources.Bnb();
                // If the member is absent or not enumerable, `as` yields null and a message is
                // returned.
                IEnumerable windows = GetMemberValue(app, Resources.StringResources.BnC()) as IEnumerable;
                if (windows == null) return Resources.StringResources.Bnc();

                foreach (object window in windows)
                {
                    // Missing members read as null and are replaced with a fallback string, so
                    // IndexOf never runs on null.
                    string title = (GetMemberValue(window, Resources.StringResources.BnD()) ?? Resources.StringResources.B()).ToString();
                    string typeName = (GetMemberValue(window, Resources.StringResources.Bnd()) ?? Resources.StringResources.B()).ToString();
                    if (title.IndexOf(Resources.StringResources.ags(), StringComparison.OrdinalIgnoreCase) < 0
                        && title.IndexOf(Resources.StringResources.BnE(), StringComparison.OrdinalIgnoreCase) < 0
                        && title.IndexOf(Resources.StringResources.Bne(), StringComparison.OrdinalIgnoreCase) < 0
                        && typeName.IndexOf(Resources.StringResources.ags(), StringComparison.OrdinalIgnoreCase) < 0) continue;

                    object capturedWindow = window;
                    Dispatcher dispatcher = GetMemberValue(window, Resources.StringResources.BnF()) as Dispatcher;
                    // Tries the window's command member with the parameter member first. Only when
                    // there is no command or it cannot execute does it invoke a named method with
                    // a new RoutedEventArgs built from a public static MenuItem field. Errors are
                    // swallowed because nothing waits on the dispatcher's result.
                    Action open = delegate {
                        try {
                            object command = GetMemberValue(capturedWindow, Resources.StringResources.CfI());
                            object param = GetMemberValue(capturedWindow, Resources.StringResources.Cfi());
                            ICommand cmd = command as ICommand;
                            if (cmd != null && cmd.CanExecute(param)) { cmd.Execute(param); return; }
                            MethodInfo method = capturedWindow.GetType().GetMethod(Resources.StringResources.CfJ());
                            FieldInfo loaded = typeof(System.Windows.Controls.MenuItem).GetField(Resources.StringResources.Cfj(), BindingFlags.Static | BindingFlags.Public);
                            if (method != null && loaded != null) method.Invoke(capturedWindow, new object[]{Activator.CreateInstance(typeof(System.Windows.RoutedEventArgs), new object[]{loaded.GetValue(null)})});
                        } catch { }
                    };
                    // WPF objects must be touched on their owning thread, so the action is queued
                    // to the window's dispatcher when it exposes one, and otherwise runs inline on
                    // the calling thread.
                    if (dispatcher != null) dispatcher.InvokeAsync(open); else open();
                    // Returns after the first match, so later matching windows are ignored.
                    return null;
                }
                return Resources.StringResources.Bnf();
            } catch (Exception ex) { return Resources.StringResources.BnG() + ex.GetType().Name + Resources.StringResources.Bng(); }
        }

        /// <summary>
        /// Restores the found window if minimized, then invokes two parameterless methods found by
        /// name, each in its own try so that a failure in the first does not stop the second.
        /// </summary>
        internal static string ActivateWindow(string instrumentName)
        {
            try
            {
                Window ownerControl = ScanMonitor.FindWindowByInstrument(instrumentName);
                if (ownerControl == null) return Resources.StringResources.BnH() + instrumentName + Resources.StringResources.Bnh();

                ownerControl.Dispatcher.InvokeAsync(delegate {
                    try {
                        if (ownerControl.WindowState == System.Windows.WindowState.Minimized) ownerControl.WindowState = System.Windows.WindowState.Normal;
                        MethodInfo activate = ownerControl.GetType().GetMethod(Resources.StringResources.CfK(), Type.EmptyTypes);
                        if (activate != null) activate.Invoke(ownerControl, null);
                    } catch { }
                    try {
                        // The non-public binding reaches protected or private instance methods,
                        // unlike the public-only lookup above.
                        MethodInfo onActivated = ownerControl.GetType().GetMethod(Resources.StringResources.Cfk(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (onActivated != null) onActivated.Invoke(ownerControl, null);
                    } catch { }
                });
                return null;
            }
            catch (Exception ex) { return Resources.StringResources.BnI() + ex.GetType().Name + Resources.StringResources.Bni(); }
        }

        /// <summary>
        /// Prefers a public instance property over a public field of the same name and skips
        /// indexed properties, which need arguments. Null comes back for a null target, a missing
        /// member, a null value or a getter exception, so callers cannot tell these apart.
        /// </summary>
        internal static object GetMemberValue(object target, string memberName)
        {
            if (target == null) return null;
            try
            {
                Type t = target.GetType();
                PropertyInfo p = t.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target, null);
                FieldInfo f = t.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (f != null) return f.GetValue(target);
            }
            catch { }
            return null;
        }
    }

    internal static class SoundService
    {
        /// <summary>
        /// When set, this replaces built-in playback entirely: PlaySound hands it the event and
        /// returns.
        /// </summary>
        internal static Action<ScSoundEvent> SoundHook;

        /// <summary>
        /// Every event not listed uses the default file name. If building the path under the
        /// install directory throws, the bare file name is returned as a relative path.
        /// </summary>
        internal static string GetSoundPath(ScSoundEvent value)
        {
            string primaryCandidate;
            switch (value)
            {
                case ScSoundEvent.DailyLimit: primaryCandidate = Resources.StringResources.Bnj(); break;
                case ScSoundEvent.Stop: primaryCandidate = Resources.StringResources.BnK(); break;
                case ScSoundEvent.Entry: primaryCandidate = Resources.StringResources.Bnk(); break;
                default: primaryCandidate = Resources.StringResources.BnJ(); break;
            }
            try
            {
                return Path.Combine(Path.Combine(NinjaTrader.Core.Globals.InstallDir, Resources.StringResources.BnL()), primaryCandidate);
            }
            catch
            {
                return primaryCandidate;
            }
        }

        internal static void PlaySound(ScSoundEvent value)
        {
            // The hook is read into a local once, so a concurrent change to the field between the
            // null check and the call cannot cause a null invocation.
            Action<ScSoundEvent> player = SoundHook;
            if (player != null)
            {
                try { player(value); }
                catch { }
                return;
            }
            // PlaySync blocks until the sound ends, so it runs on a pool thread. A missing file
            // falls back to the system exclamation sound, and any exception is dropped.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
                try {
                    string file = SoundService.GetSoundPath(value);
                    if (File.Exists(file))
                    {
                        using (System.Media.SoundPlayer p = new System.Media.SoundPlayer(file)) p.PlaySync();
                    }
                    else System.Media.SystemSounds.Exclamation.Play();
                } catch { }
            });
        }
    }
}
