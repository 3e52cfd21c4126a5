/*
 * UI-side runtime helpers for account lists, futures templates, file dialogs, a template
 * export/import panel and a workspace snapshot. Account checks and updates go through ScSuiteUi's
 * two lists, selected by a demo flag. A background job copies NinjaTrader futures master
 * instruments into Template entries with rollover-month tags and publishes them to
 * TemplateCatalog. TemplatePanel keeps a status text and level that ExportTemplates and
 * ImportTemplates set before each calls Rebuild(true), so the next render shows the outcome.
 * WorkspaceInfo.Load gathers workspace names, the active workspace and backup files into one
 * object, and records a failure instead of throwing.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using VelneFenLib.Auto;
using AccountsView;
using App.Guard;
using App.Protection;
using App.Trading.Zones;
using Licensing2;
using Resources;

#endregion

namespace Runtime
{
    /// <summary>
    /// Both lookups read ScSuiteUi.AccountList, where true selects the demo list and false the
    /// other list, and share one matching rule.
    /// </summary>
    internal static class AccountAccess
    {
        internal static bool IsListedAccount(string acct)
        {
            return ContainsAccount(ScSuiteUi.AccountList(false), acct);
        }

        internal static bool IsListedDemoAccount(string acct)
        {
            return ContainsAccount(ScSuiteUi.AccountList(true), acct);
        }

        /// <summary>
        /// Returns false for a null or empty name without scanning. Otherwise it does a linear
        /// ordinal case-insensitive scan, so "sim101" matches a listed "Sim101".
        /// </summary>
        private static bool ContainsAccount(List<string> list, string acct)
        {
            if (string.IsNullOrEmpty(acct)) return false;
            foreach (string s in list) if (string.Equals(s, acct, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Passes the on flag through unchanged to ScSuiteUi.AccountListSet on the non-demo list,
        /// while SetDemoAccountListed targets the demo list.
        /// </summary>
        internal static void SetAccountListed(string acct, bool on)
        {
            ScSuiteUi.AccountListSet(false, acct, on);
        }

        internal static void SetDemoAccountListed(string acct, bool on)
        {
            ScSuiteUi.AccountListSet(true, acct, on);
        }
    }

    internal static class InstrumentRolloverLoader
    {
        // Background refresh: collects the futures roster with each symbol's 4 nearest
        // current rollover contract months and publishes it to the template catalog.
        // Guarded against concurrent runs.
        private static int _running;
        /// <summary>
        /// The delegate is created on first use and then reused for every queued run.
        /// </summary>
        private static WaitCallback _job;
        private static Comparison<Rollover> _byDate;

        /// <summary>
        /// The age check comes before the flag is claimed, so a rate-limited call never sets
        /// _running. Only the caller whose Exchange returns 0 queues the job, and Job clears the
        /// flag in its finally block.
        /// </summary>
        internal static void QueueRefresh()
        {
            // Rate-limit: skip when the catalog was refreshed within the last 10 minutes.
            if ((DateTime.UtcNow - TemplateCatalog.LastRefreshUtc).TotalMinutes < 10) return;
            if (Interlocked.Exchange(ref _running, 1) == 1) return;     // already running
            if (_job == null) _job = new WaitCallback(Job);
            ThreadPool.QueueUserWorkItem(_job);
        }

        // Runs on a ThreadPool thread; the list is only published when it is not empty.
        private static void Job(object _)
        {
            // Any exception escaping the body is traced with only its type name, and the finally
            // block resets _running so a later QueueRefresh can run again.
            try
            {
                List<Template> list = new List<Template>();
                DateTime now = DateTime.Now;
                // Rollover dates are compared against this local calendar date, not a UTC one.
                DateTime today = now.Date;

                // Futures are copied out under the lock so the lock is held only while
                // enumerating. The slower per-instrument work below then runs without holding it.
                List<MasterInstrument> fut = new List<MasterInstrument>();
                // locked enumeration: the collection is shared, mutable NT state
                bool locked = false;
                try
                {
                    // The ref overload sets locked only once the lock is actually taken, so the
                    // finally block exits only a lock that is held.
                    Monitor.Enter(MasterInstrument.Sync, ref locked);
                    foreach (MasterInstrument m in MasterInstrument.All)
                        if (m != null && m.InstrumentType == InstrumentType.Future)
                            fut.Add(m);
                }
                finally
                {
                    if (locked) Monitor.Exit(MasterInstrument.Sync);
                }

                foreach (MasterInstrument m in fut)
                {
                    Template en = new Template();
                    // A null Name or Description falls back to the same resource value, so later
                    // StartsWith and Length calls get a string.
                    en.Name = m.Name ?? StringResources.B();
                    en.Title = m.Description ?? StringResources.B();
                    // IsBuiltIn depends only on a case-insensitive prefix match of the title.
                    en.IsBuiltIn = en.Title.StartsWith(StringResources.zN(), StringComparison.OrdinalIgnoreCase);

                    // Only the first exchange is used. A failure here is ignored and leaves
                    // Description unset without dropping the instrument.
                    try
                    {
                        foreach (Exchange ex in m.Exchanges)
                        {
                            en.Description = ex.ToString();
                            break;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Rollovers are copied and sorted oldest first, and cur ends as the index
                        // of the last one dated on or before today. With Mar, Jun, Sep, Dec and
                        // next Mar entries and today in July, cur is 1, so tags come from Jun,
                        // Sep, Dec and next Mar. If none has passed, cur stays -1 and Max starts
                        // the scan at 0.
                        List<Rollover> ro = new List<Rollover>();
                        foreach (Rollover r in m.RolloverCollection) ro.Add(r);
                        if (_byDate == null) _byDate = new Comparison<Rollover>(CompareByDate);
                        ro.Sort(_byDate);
                        int cur = -1;
                        for (int k = 0; k < ro.Count; k++)
                            if (ro[k].Date.Date <= today) cur = k;
                        // A duplicate label is not added and does not count toward the limit of 4,
                        // so the scan moves on to later entries. An exception keeps the tags
                        // gathered so far.
                        for (int k = System.Math.Max(0, cur); k < ro.Count && en.Tags.Count < 4; k++)
                        {
                            string label = en.Name + StringResources.Bs() + ro[k].ContractMonth.ToString(StringResources.aUs(), System.Globalization.CultureInfo.InvariantCulture);
                            if (!en.Tags.Contains(label)) en.Tags.Add(label);
                        }
                    }
                    catch
                    {
                    }

                    // Instruments with an empty Name are left out of the published list.
                    if (en.Name.Length > 0) list.Add(en);
                }

                if (list.Count > 0)
                    TemplateCatalog.Publish(list, StringResources.BQP() + list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.BQp());
            }
            catch (Exception ex)
            {
                try { TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.Bpj(), StringResources.BQQ() + ex.GetType().Name + StringResources.BQq()); } catch { }
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        /// <summary>
        /// Orders by the full DateTime ascending, time of day included.
        /// </summary>
        private static int CompareByDate(Rollover a, Rollover b)
        {
            return a.Date.CompareTo(b.Date);
        }
    }

    /// <summary>
    /// The override delegates receive only title, initial file name and initial directory. Owner,
    /// filter and extension are not passed to them.
    /// </summary>
    internal static class FileDialogs
    {
        // optional replacements for the real dialogs; null = show the real dialog
        internal static Func<string, string, string, string> saveDialogOverride;
        internal static Func<string, string, string, string> openDialogOverride;

        /// <summary>
        /// Always turns on the overwrite prompt.
        /// </summary>
        internal static string ShowSaveFileDialog(Window owner, string title, string initialFileName, string initialDir, string filter, string defaultExt)
        {
            return ShowSaveFileDialogWithPrompt(owner, title, initialFileName, initialDir, filter, defaultExt, true);
        }

        /// <summary>
        /// Reading the field into a local once means the check and the call use the same delegate.
        /// The return value is the chosen path, or null when the dialog is cancelled or closed.
        /// </summary>
        internal static string ShowSaveFileDialogWithPrompt(Window owner, string title, string initialFileName, string initialDir, string filter, string defaultExt, bool overwritePrompt)
        {
            Func<string, string, string, string> handler = saveDialogOverride;
            if (handler != null) return handler(title, initialFileName, initialDir);
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = title;
            dlg.FileName = initialFileName;
            dlg.Filter = filter;
            dlg.DefaultExt = defaultExt;
            dlg.AddExtension = true;
            dlg.OverwritePrompt = overwritePrompt;
            // InitialDirectory is set only for an existing folder, and any failure is ignored, so
            // the dialog opens at its own default location.
            try { if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir; } catch { }
            // With a null owner the dialog is shown unowned.
            bool? ok = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            return (ok == true) ? dlg.FileName : null;
        }

        /// <summary>
        /// Permits a single existing file. The override gets a resource value in place of a file
        /// name.
        /// </summary>
        internal static string ShowOpenFileDialog(Window owner, string title, string initialDir, string filter)
        {
            Func<string, string, string, string> handler = openDialogOverride;
            if (handler != null) return handler(title, StringResources.B(), initialDir);
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = title;
            dlg.Filter = filter;
            dlg.CheckFileExists = true;
            dlg.Multiselect = false;
            try { if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir; } catch { }
            bool? ok = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            return (ok == true) ? dlg.FileName : null;
        }

        // Documents folder, or the resource default when it cannot be resolved
        internal static string Docs
        {
            get { try { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } catch { return StringResources.B(); } }
        }
    }

    /// <summary>
    /// Renders one card listing template files under TemplatesRoot by category, with export and
    /// import buttons and a status line. ContentElement is the scroll-wrapped root for the host to
    /// place. statusText and statusLevel persist between rebuilds.
    /// </summary>
    internal sealed class TemplatePanel
    {
        private readonly ScSuiteWindowBase owner;
        internal readonly UIElement ContentElement;
        /// <summary>
        /// Set to 0 on cancel, 1 on success, 2 when errors occurred or nothing could be exported,
        /// and 3 when reading or importing fails outright.
        /// </summary>
        private int statusLevel;

        internal static string TemplatesRoot
        {
            // Sits under Globals.UserDataDir, and falls back to a resource value if the path
            // cannot be combined.
            get { try { return Path.Combine(Globals.UserDataDir, StringResources.BQR()); } catch { return StringResources.B(); } }
        }

        private readonly StackPanel root = new StackPanel();
        private readonly CachedElementFactory elements = new CachedElementFactory();
        private string statusText = StringResources.B();

        public TemplatePanel(ScSuiteWindowBase host)
        {

            owner = host;

            ContentElement = ScSuiteWindowBase.WrapInScrollViewer((UIElement)root);

        }



        public void Rebuild(bool force)
        {

            // The signature joins every relative path with '|', so any change in the set or order
            // of files yields a different key. When BeginSection returns true, the root's children
            // are cleared.
            List<TemplateFile> entries = TemplateText.GatherTemplateFiles(TemplatesRoot);

            StringBuilder sig = new StringBuilder(StringResources.BQr());

            foreach (TemplateFile e in entries) sig.Append(e.RelativePath).Append('|');

            // Export and Import pass force true after changing the status text, so the cached key
            // is cleared before BeginSection compares signatures.
            if (force) elements.ClearKey();

            if (elements.BeginSection(sig.ToString())) root.Children.Clear();



            StackPanel secTpl = null, ioRow = null;

            // Containers are created only while elements.Rebuilding is true. Otherwise card,
            // secTpl, g and ioRow stay null, yet the same call sequence runs.
            Border card = elements.Rebuilding ? UiFactory.CreateCard(StringResources.BQS(), out secTpl, new UIElement[0]) : null;

            CachedElementFactory.AddChild(secTpl, elements.CreateTextBlock(StringResources.BQs(), 0, 12.5, false));

            Grid g = null; if (elements.Rebuilding) UiFactory.CreateTwoColumnGrid(out g, 170);

            string[] kinds = { StringResources.ago(), StringResources.agp(), StringResources.agq(), StringResources.agr() };
            foreach (string kd in kinds)
            {
                List<string> names = new List<string>();
                // Category must equal the kind exactly, which is a case-sensitive comparison. With
                // files a and b in one kind, the row shows 2, a separator, then "a" and "b"
                // joined. With none it shows a placeholder, and the level argument changes from 1
                // to 5.
                foreach (TemplateFile e in entries) if (e.Category == kd) names.Add(Path.GetFileNameWithoutExtension(e.RelativePath));
                UiFactory.AddLabeledRow(g, elements, kd.ToUpperInvariant(),
                                        names.Count == 0 ? StringResources.kp() : names.Count + StringResources.LP() + string.Join(StringResources.a(), names.ToArray()),
                                        names.Count > 0 ? 1 : 5);
            }

            UiFactory.AddLabeledRow(g, elements, StringResources.BQT(), TemplatesRoot, 0);

            CachedElementFactory.AddChild(secTpl, g);



            ioRow = elements.Rebuilding ? UiFactory.CreateHorizontalPanel() : null;

            if (ioRow != null) ioRow.Margin = new Thickness(0, 8, 0, 4);

            CachedElementFactory.AddChild(ioRow, elements.CreateActionButton(StringResources.BQt(), OnExportClick, entries.Count > 0, 4, StringResources.BQU())); // highlight when there is something to save

            CachedElementFactory.AddChild(ioRow, elements.CreateActionButton(StringResources.BQu(), OnImportClick, true, 0, StringResources.BQV()));

            CachedElementFactory.AddChild(secTpl, ioRow);



            CachedElementFactory.AddChild(secTpl, elements.CreateTextBlock(statusText, statusLevel, 12, true));

            CachedElementFactory.AddChild(secTpl, elements.CreateSubtleText(StringResources.BQv(), 11));

            // The card is attached only on a rebuild pass.
            if (elements.Rebuilding) root.Children.Add(card);

        }

        // ---- TEMPLATES: Export snapshot / Import file --------------------------------------

        internal void ExportTemplates()
        {

            // An empty folder ends with level 2 before any dialog opens. The suggested file name
            // embeds the current time formatted with the invariant culture.
            List<TemplateFile> entries = TemplateText.GatherTemplateFiles(TemplatesRoot);

            if (entries.Count == 0) { statusText = StringResources.BQW(); statusLevel = 2; Rebuild(true); return; }

            string savePath = FileDialogs.ShowSaveFileDialog((Window)owner, StringResources.BQw(), StringResources.BQX() + DateTime.Now.ToString(StringResources.mW(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.BQx(), FileDialogs.Docs, StringResources.BQY(), StringResources.BQx());

            // Cancelling the dialog is reported at level 0 with nothing written.
            if (string.IsNullOrEmpty(savePath)) { statusText = StringResources.BQy(); statusLevel = 0; Rebuild(true); return; }

            PackResult snap = TemplateText.BuildPackage(entries, DateTime.Now);

            // Write exceptions are not caught here, so they propagate to the caller. Button clicks
            // route through owner.RunSafely.
            File.WriteAllBytes(savePath, snap.Package);

            statusText = StringResources.BQZ() + snap.InstalledNames.Count + StringResources.BQz() + savePath
                 + (snap.Notes.Count > 0 ? StringResources.BqA() + string.Join(StringResources.a(), snap.Notes.ToArray()) : StringResources.B())
                 + (snap.Errors.Count > 0 ? StringResources.Bqa() + string.Join(StringResources.a(), snap.Errors.ToArray()) : StringResources.B());

            // Notes never raise the level, but any error makes it 2.
            statusLevel = (snap.Errors.Count > 0) ? 2 : 1;

            TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.BqB(), StringResources.Bqb() + snap.InstalledNames.Count + (snap.Errors.Count > 0 ? StringResources.BqC() + snap.Errors.Count : StringResources.B()) + StringResources.Ee() + Path.GetFileName(savePath));



            Rebuild(true);

        }



        internal void ImportTemplates()
        {

            // Both the cancel path and the read-failure path below rebuild with the new status and
            // return before any file is installed.
            string openPath = FileDialogs.ShowOpenFileDialog((Window)owner, StringResources.Bqc(), FileDialogs.Docs, StringResources.BQY());

            if (string.IsNullOrEmpty(openPath)) { statusText = StringResources.BqD(); statusLevel = 0; Rebuild(true); return; }

            List<ImportEntry> report;

            try { report = TemplateText.ReadPackageEntries(File.ReadAllBytes(openPath), TemplatesRoot); }

            catch (Exception ex) { statusText = StringResources.Bqd() + Path.GetFileName(openPath) + StringResources.LP() + ex.Message + StringResources.BqE(); statusLevel = 3; Rebuild(true); return; }



            int p1 = 0, ch = 0, bad = 0;

            List<string> chNames = new List<string>();

            // Tallies the report: entries with NeedsWrite false count as bad. Writable ones count
            // toward p1, and those whose target already exists also go to ch and chNames. For
            // example, 5 entries with one unwritable and two existing targets give p1 4, bad 1 and
            // ch 2.
            foreach (ImportEntry r in report)

            {

                if (!r.NeedsWrite) { bad++; continue; } p1++;

                if (r.TargetExists) { ch++; chNames.Add(r.TargetName); }

            }

            // Nothing writable ends at level 3, and the bad count is mentioned only when it is
            // non-zero.
            if (p1 == 0) { statusText = StringResources.XV() + Path.GetFileName(openPath) + StringResources.Bqe() + (bad > 0 ? StringResources.aM() + bad + StringResources.BqF() : StringResources.B()) + StringResources.BqE(); statusLevel = 3; Rebuild(true); return; }



            bool conflict = false;

            if (ch > 0)

            {

                // Only existing targets trigger the Yes/No/Cancel prompt, which names them. Cancel
                // exits with the same status as a cancelled file dialog.
                global::System.Windows.MessageBoxResult answer = owner.ShowMessage(StringResources.Bqf() + p1 + StringResources.BqG() + Path.GetFileName(openPath) + StringResources.Bqg() + string.Join(StringResources.BqH(), chNames.ToArray()) + StringResources.Bqh(), MessageBoxButton.YesNoCancel);

                if (answer == global::System.Windows.MessageBoxResult.Cancel) { statusText = StringResources.BqD(); statusLevel = 0; Rebuild(true); return; }

                // Yes sets conflict true and No leaves it false. Either way InstallEntries
                // receives the whole report, including unwritable entries.
                conflict = answer == global::System.Windows.MessageBoxResult.Yes;

            }



            ImportSummary res = TemplateText.InstallEntries(report, conflict);

            statusText = StringResources.BqI() + res.CreatedCount + StringResources.Bqi()

                 + (res.ReplacedCount > 0 ? StringResources.a() + res.ReplacedCount + StringResources.BqJ() : StringResources.B())

                 + (res.SkippedCount > 0 ? StringResources.a() + res.SkippedCount + StringResources.Bqj() : StringResources.B())

                 + (res.FailedCount > 0 ? StringResources.a() + res.FailedCount + StringResources.BqK() : StringResources.B())

                 + StringResources.a() + string.Join(StringResources.a(), res.Messages.ToArray());

            // Any failed entry lowers the outcome to level 2, while replaced and skipped counts
            // alone keep it at 1.
            statusLevel = (res.FailedCount > 0) ? 2 : 1;

            TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.BqB(), StringResources.Bqk() + res.CreatedCount + StringResources.BqL() + res.ReplacedCount + StringResources.Bql() + res.SkippedCount + StringResources.BqM() + res.FailedCount + StringResources.Bqm() + Path.GetFileName(openPath));



            Rebuild(true);

        }



        internal string GetHeaderText() { return elements.ToText(); }

        /// <summary>
        /// Exposes the current status text as set by the last export or import.
        /// </summary>
        internal string T_Msg
        {
            get { return statusText; }
        }

        /// <summary>
        /// Both button handlers run their action through owner.RunSafely instead of calling it
        /// directly.
        /// </summary>
        private void OnExportClick()
        {
            owner.RunSafely(ExportTemplates);
        }

        private void OnImportClick()
        {
            owner.RunSafely(ImportTemplates);
        }
    }

    /// <summary>
    /// Describes one file in the backup directory: its name without extension, full path and local
    /// last-write time.
    /// </summary>
    internal sealed class WorkspaceEntry
    {
        public System.DateTime LastWriteTime;

        public string Name = StringResources.B(), Path = StringResources.B();
    }

    /// <summary>
    /// A snapshot of workspace state built by Load. Fields start at defaults so a partly failed
    /// Load still returns usable values.
    /// </summary>
    internal sealed class WorkspaceInfo
    {

        public string ActiveFileName;

        public DateTime TimestampUtc;

        private static Comparison<WorkspaceEntry> _byNewest;

        /// <summary>
        /// Arguments are reversed relative to an ascending compare, so later write times sort
        /// first.
        /// </summary>
        private static int CompareNewestFirst(WorkspaceEntry a, WorkspaceEntry b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); }



        internal static WorkspaceInfo Load()
        {

            WorkspaceInfo s = new WorkspaceInfo();

            // The timestamp is taken before any file access, so it marks when loading started.
            s.TimestampUtc = DateTime.UtcNow;

            try

            {

                s.WorkspacesDir = WorkspacePanel.WorkspacesDir;

                s.WorkspaceNames = TemplateFiles.ListTemplateNames(s.WorkspacesDir);

                s.ActiveFileName = TemplateFiles.FindTemplateName(s.WorkspacesDir);

                // The active workspace text is read from the active name plus a resource
                // extension. Read or describe failures are ignored and leave the default value.
                if (s.ActiveFileName != null)
                    try { s.ActiveWorkspaceData = TemplateFiles.DescribeTemplate(File.ReadAllText(Path.Combine(s.WorkspacesDir, s.ActiveFileName + StringResources.aHD()))); } catch { }



                s.BackupDirectory = WorkspacePanel.EnsureZonesDirectory();

                // Backup files are listed only for a non-empty, existing directory. A file whose
                // details cannot be read is skipped.
                if (s.BackupDirectory.Length > 0 && Directory.Exists(s.BackupDirectory))

                    foreach (string f in Directory.GetFiles(s.BackupDirectory, StringResources.agS()))

                    {

                        try { s.WorkspaceEntries.Add(new WorkspaceEntry { Name = Path.GetFileNameWithoutExtension(f), Path = f, LastWriteTime = File.GetLastWriteTime(f) }); } catch { }

                    }

                {
                    // This block runs after the listing whether or not any files were found,
                    // sorting entries newest first.
                    List<WorkspaceEntry> wsl = s.WorkspaceEntries;
                    if (_byNewest == null) _byNewest = new Comparison<WorkspaceEntry>(CompareNewestFirst);
                    wsl.Sort(_byNewest);
                }
            }
            catch (Exception ex) { s.ErrorMessage = ex.Message; }

            // After a failure, ErrorMessage holds the message while fields filled before it keep
            // their values.
            return s;

        }

        public string ActiveWorkspaceData = StringResources.B();

        public string WorkspacesDir = StringResources.B(), BackupDirectory = StringResources.B();

        public List<string> WorkspaceNames = new List<string>();

        public List<WorkspaceEntry> WorkspaceEntries = new List<WorkspaceEntry>();

        public string ErrorMessage = StringResources.B();


    }
}
