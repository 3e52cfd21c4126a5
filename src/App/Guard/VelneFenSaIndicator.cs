/*
 * Builds two diagnostic panels for a suite window: a filterable log viewer and a sectioned report.
 * The log panel reads its filter from a combo box. It then shows recent TraceLog records, reads
 * the tail of today's log file inline, or hands that file read to a thread-pool worker that posts
 * the text back through the dispatcher. An interlocked flag allows one worker at a time, and a
 * sequence-plus-filter check skips redundant redraws. The report panel gathers the matching scan
 * sessions, the uncovered chart tools and a general section, then renders them through a
 * SummaryView whose text can be exported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Protection;
using Analysis;
using Licensing2;
using Runtime;
using Trading;
using Strings = global::Resources.StringResources;

namespace App.Guard
{
    // Log viewer with a source filter; the system log is read in the background
    // when the engine does not run inline.
    internal sealed class LogPanel
    {
        private readonly ScSuiteWindowBase owner;
        private readonly TextBox logBox;
        /// <summary>
        /// Holds 0 when no background system-log read is pending and 1 while one is queued or
        /// running. It is changed only through Interlocked, so the UI thread and the worker agree
        /// on it.
        /// </summary>
        private int loadingSystemLog;
        internal readonly DockPanel MainPanel = new DockPanel { LastChildFill = true };
        private readonly ComboBox filterCombo = new ComboBox { Width = 200 };
        /// <summary>
        /// Together with lastFilter, this records what the last rebuild showed, so RefreshLog can
        /// return early when neither the TraceLog sequence nor the filter has moved.
        /// </summary>
        private long lastSeq = -1;
        private string lastFilter = Strings.B();

        public LogPanel(ScSuiteWindowBase window)
        {
            owner = window;
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // RefreshLog passes null for the first item, so it shows every source. The last item
            // reads the log file instead of in-memory records. Every other item is passed to
            // TraceLog.GetRecent as the source filter.
            foreach (string filter in new[] { Strings.aae(), Strings.TL(), Strings.NZ(), Strings.CF(), Strings.Yp(), Strings.UT(), Strings.BGg() })
                filterCombo.Items.Add(filter);
            // The index is set before the SelectionChanged subscription, so construction does not
            // trigger a refresh.
            filterCombo.SelectedIndex = 0;
            filterCombo.SelectionChanged += OnFilterChanged;
            bar.Children.Add(new TextBlock { Text = Strings.BGH(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center });
            bar.Children.Add(filterCombo);
            // The directory is read once here, so the label does not follow later changes to
            // TraceLog.Dir.
            bar.Children.Add(new TextBlock { Text = Strings.BGh() + GetLogDirectory(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 });
            DockPanel.SetDock(bar, Dock.Top);
            MainPanel.Children.Add(bar);
            logBox = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily(Strings.Beq()),
                Background = ScSuiteWindowBase.PanelBrush,
                Foreground = ScSuiteWindowBase.PrimaryTextBrush,
                BorderBrush = ScSuiteWindowBase.CardEdgeBrush
            };
            MainPanel.Children.Add(logBox);
        }

        /// <summary>
        /// Returns a fixed resource string when TraceLog.Dir is empty or reading it throws.
        /// ReportPanel reuses this for its general section.
        /// </summary>
        internal static string GetLogDirectory()
        {
            try
            {
                string dir = TraceLog.Dir;
                return dir.Length > 0 ? dir : Strings.BGI();
            }
            catch
            {
                return Strings.BGI();
            }
        }

        public void RefreshLog(bool force)
        {
            // When nothing is selected, the panel behaves as if the first filter were chosen.
            string filter = filterCombo.SelectedItem as string ?? Strings.aae();
            long seq = TraceLog.Seq;
            // Example: two calls of RefreshLog(false) that both see Seq 42 and the same filter
            // make the second call return here. A forced call, as from the filter-change handler,
            // always rebuilds.
            if (!force && seq == lastSeq && filter == lastFilter) return;
            lastSeq = seq;
            lastFilter = filter;
            // When the engine is not inline, reading the file is moved off the UI thread. In
            // inline mode the same read happens synchronously further down.
            if (filter == Strings.BGg() && !ScanMonitor.Inline)
            {
                // CompareExchange sets the flag to 1 only if it was 0, so a second call while a
                // read is pending starts no extra worker.
                if (Interlocked.CompareExchange(ref loadingSystemLog, 1, 0) != 0)
                {
                    // Because a read is already in flight, resetting lastSeq makes the next
                    // RefreshLog call try again instead of being skipped as unchanged.
                    lastSeq = -1;
                    return;
                }
                ThreadPool.QueueUserWorkItem(LoadSystemLog);
                return;
            }
            var lines = new List<string>();
            if (filter == Strings.BGg())
            {
                lines.Add(Strings.BGi() + TraceLog.PathFor(DateTime.Now) + Strings.BGJ());
                // Shows a header naming today's log path, followed by at most 600 of that file's
                // last lines.
                lines.AddRange(TraceLog.ReadLastLines(600));
            }
            else
            {
                // Shows at most 800 recent records. The first filter maps to null, which asks for
                // every source.
                foreach (LogRecord record in TraceLog.GetRecent(filter == Strings.aae() ? null : filter, 800))
                    lines.Add(record.ToString());
            }
            string text = string.Join(Environment.NewLine, lines.ToArray());
            // The text is assigned only when it differs, so an identical refresh leaves the scroll
            // position alone. A failing ScrollToEnd is ignored.
            if (logBox.Text != text)
            {
                logBox.Text = text;
                try { logBox.ScrollToEnd(); } catch { }
            }
        }

        internal string T_Text => logBox.Text;

        /// <summary>
        /// Setting SelectedItem raises SelectionChanged, which leads to a forced refresh through
        /// OnFilterChanged.
        /// </summary>
        internal void SelectFilter(string filter)
        {
            filterCombo.SelectedItem = filter;
        }

        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // The forced refresh goes through the owner's RunSafely wrapper.
            owner.RunSafely(new Action(RefreshAll));
        }

        private void RefreshAll()
        {
            RefreshLog(true);
        }

        /// <summary>
        /// This runs on a thread-pool thread, so it only builds a string and hands any change to
        /// logBox to the UI thread's dispatcher.
        /// </summary>
        private void LoadSystemLog(object state)
        {
            string text;
            try
            {
                var lines = new List<string> { Strings.BGi() + TraceLog.PathFor(DateTime.Now) + Strings.BGJ() };
                lines.AddRange(TraceLog.ReadLastLines(600));
                text = string.Join(Environment.NewLine, lines.ToArray());
            }
            catch (Exception ex)
            {
                // If the read fails, the exception message replaces the log text.
                text = Strings.BGj() + ex.Message;
            }
            try
            {
                logBox.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // The filter is checked again on the UI thread, because the user may have
                        // switched filters during the read. Stale text is then dropped.
                        if (filterCombo.SelectedItem as string == Strings.BGg() && logBox.Text != text)
                        {
                            logBox.Text = text;
                            logBox.ScrollToEnd();
                        }
                    }
                    catch { }
                });
            }
            catch { }
            // The flag is cleared once the UI update is queued, even if queuing threw. A new read
            // may therefore start before the previous result has been applied.
            Interlocked.Exchange(ref loadingSystemLog, 0);
        }
    }

    // Diagnostic report: one section per session of the window's instrument,
    // one per uncovered chart tool, and a general section.
    internal sealed class ReportPanel
    {
        private readonly ScSuiteWindowBase owner;
        internal readonly UIElement Content;
        /// <summary>
        /// SummaryView owns the visible content. Content is fixed to its panel at construction, and
        /// each Render call replaces the sections inside it.
        /// </summary>
        private readonly SummaryView summary = new SummaryView();

        public ReportPanel(ScSuiteWindowBase window)
        {
            owner = window;
            Content = summary.ContentPanel;
        }

        /// <summary>
        /// Each call rebuilds every section from fresh CommandTracker snapshots.
        /// </summary>
        public void RefreshReport(bool force)
        {
            var sections = new List<ReportSection>();
            string instrument = owner.Instrument;
            // The snapshot list is fetched once with a null module. It is reused for the session
            // sections, the uncovered-tool check and the session count in the general section.
            List<ScanSession> sessions = CommandTracker.GetSnapshots(default(VelneFenLib.ScSuiteModule?));
            foreach (ScanSession session in sessions)
            {
                // Skips sessions whose product belongs to a different instrument family from the
                // owner's.
                if (!FamilyCatalog.MatchesFamily(instrument, session.Target.Product)) continue;
                ScanReport report = session.Report;
                var lines = new List<ReportLine>();
                lines.Add(new ReportLine(Strings.BGK(), SuiteLabels.ModuleName(session.Target.Module), 0));
                lines.Add(new ReportLine(Strings.tA(), report != null ? report.Header : Strings.UR(), 0));
                lines.Add(new ReportLine(Strings.tC(), OrDash(session.Target.Account), 0));
                // Shows the product, then the variant when present, then the alias group resolved
                // from the product.
                lines.Add(new ReportLine(Strings.tD(), OrDash(session.Target.Product) + (session.Target.Variant.Length > 0 ? Strings.a() + session.Target.Variant : Strings.B()) + Strings.StringAt6053() + LicenseAliases.AliasGroup(LicenseAliases.ResolveAlias(session.Target.Product)), 0));
                // The level argument is 1 when the tag starts with a fixed prefix, 2 for any other
                // non-empty tag, and 0 when there is no report or the tag is empty.
                lines.Add(new ReportLine(Strings.tP(), report != null ? OrDash(report.Tag) : Strings.It(), report != null && report.Tag.StartsWith(Strings.acn(), StringComparison.Ordinal) ? 1 : report != null && report.Tag.Length > 0 ? 2 : 0));
                lines.Add(new ReportLine(Strings.StringAt6054(), report != null ? OrDash(report.Source) : Strings.It(), report != null && report.Source.Length > 0 ? 3 : 0));
                lines.Add(new ReportLine(Strings.BbJ(), report != null ? OrDash(report.Destination) : Strings.It(), 0));
                lines.Add(new ReportLine(Strings.aTR(), report != null ? OrDash(report.Description) : Strings.It(), 0));
                // The level here is not a constant: it is the refresh-minute value DataFreshness
                // derives from the session's minimum score and from whether a report exists.
                lines.Add(new ReportLine(Strings.tO(),
                    report == null ? Strings.StringAt6057() : (report.IsArchived ? Strings.StringAt6056() : Strings.StringAt6055()) + Strings.a() + DataFreshness.FreshnessLabel(session.MinScore, true),
                    DataFreshness.GetRefreshMinutes(DataFreshness.GetFreshness(session.MinScore, report != null))));
                // Any retry count above zero raises this line to level 2.
                lines.Add(new ReportLine(Strings.StringAt6058(), session.Retries.ToString(CultureInfo.InvariantCulture), session.Retries > 0 ? 2 : 0));
                lines.Add(new ReportLine(Strings.Ut(), string.Concat(
                    session.Target.Id,
                    Strings.a(),
                    OrDash(session.Target.Qualifier),
                    Strings.StringAt6059(),
                    session.Target.Timestamp.ToLocalTime().ToString(Strings.uH(), CultureInfo.InvariantCulture)), 0));
                sections.Add(new ReportSection(session.Target.Label + Strings.StringAt6060() + session.Target.ShortId, lines));
            }
            // Chart tools that no session covers get a two-line section with a level-2 detail
            // line, but only when they match the instrument.
            foreach (SourceEntry tool in SuiteGuard.SelectUncoveredRows(ScanMonitor.ChartTools, sessions))
            {
                if (FamilyCatalog.MatchesFamily(instrument, tool.Label))
                {
                    sections.Add(new ReportSection(Strings.StringAt6061() + tool.Label + Strings.StringAt6062(), new[]
                    {
                        new ReportLine(Strings.Uj(), SuiteGuard.FormatRowDetail(tool), 2),
                        new ReportLine(Strings.StringAt6063(), tool.Name + Strings.StringAt6064() + tool.Group, 0)
                    }));
                }
            }
            var general = new List<ReportLine>();
            general.Add(new ReportLine(Strings.tA(), Strings.UR(), 0));
            // This count covers all sessions, not just the instrument's, followed by the number of
            // group names.
            general.Add(new ReportLine(Strings.StringAt6065(), string.Concat(sessions.Count.ToString(CultureInfo.InvariantCulture), Strings.StringAt6066(), SuiteGroups.GroupNames(sessions).Count), 0));
            string assemblyName = Strings.B();
            try
            {
                // Shows the name of the assembly that contains CommandTracker. If the lookup
                // throws, the name stays empty and the placeholder is shown instead.
                assemblyName = typeof(CommandTracker).Assembly.GetName().Name;
            }
            catch { }
            general.Add(new ReportLine(Strings.StringAt6067(), assemblyName.Length > 0 ? assemblyName : Strings.It(), 0));
            general.Add(new ReportLine(Strings.Bbu(), LogPanel.GetLogDirectory(), 0));
            general.Add(new ReportLine(Strings.BGa(), VelneFenLib.Auto.ScSuiteUi.PlacementFile, 0));
            general.Add(new ReportLine(Strings.StringAt6068(), string.Concat(VelneFenLib.Auto.ScSuiteUi.Detached.Count, Strings.StringAt6069(), VelneFenLib.Auto.ScSuiteUi.LayoutFile), 0));
            // Level 1 when no errors are recorded; otherwise level 2, with the count and the last
            // error.
            general.Add(new ReportLine(Strings.StringAt6070(), owner.ErrorCount == 0 ? Strings.aID() : string.Concat(owner.ErrorCount, Strings.asA(), owner.LastError), owner.ErrorCount == 0 ? 1 : 2));
            general.Add(new ReportLine(Strings.StringAt6071(), ScanMonitor.ScanText, 0));
            general.Add(new ReportLine(Strings.StringAt6072(), global::Licensing.MachineId.GetMachineId(), 0));
            // Negative copy counts are shown as 0.
            general.Add(new ReportLine(Strings.BfT(), string.Concat(new object[]
            {
                Strings.StringAt6073(),
                WorkspaceSyncManager.LiveSync ? Strings.abs() : Strings.bI(),
                Strings.a(),
                WorkspaceSyncManager.StatusText,
                Strings.StringAt6074(),
                Math.Max(0, WorkspaceSyncManager.Copies)
            }), 0));
            sections.Add(new ReportSection(Strings.StringAt6075(), general));
            summary.Render(sections, Strings.B());
        }

        internal string GetReportText()
        {
            return summary.ToText();
        }

        /// <summary>
        /// Null and empty values both become the same placeholder used for a missing report.
        /// </summary>
        private static string OrDash(string value)
        {
            if (!string.IsNullOrEmpty(value)) return value;
            return Strings.It();
        }
    }
}
