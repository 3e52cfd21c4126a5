/*
 * Shows trade log records from LogEntryCache in one reusable tool window, either as a per-name
 * summary or as filtered record tables chosen by tab chips, with combo boxes and a sort chip
 * feeding a TradeFilter. Open hands back the live window held in a lock-guarded static field, or
 * builds and shows a new one. A 400 ms timer polls: every 15 seconds it asks the cache to refresh,
 * and on every tick it calls Refresh(false), which rebuilds rows only when a key of tab, filters,
 * cache sequence and busy flag has changed. Handlers run through RunSafely, so exceptions land in
 * errorCount and lastError instead of escaping. suppressEvents stops ApplyFilters from reacting
 * while code itself rewrites combo selections.
 */
#region მოდულის იმპორტი
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Gui.Tools;
using App.Guard;
using Licensing2;
using StringResources = Resources.StringResources;
#endregion

namespace Runtime
{
    public sealed class JournalWindow : NTWindow
    {
        /// <summary>
        /// RenderTable builds UI for at most this many rows per table; any further rows are still
        /// counted and reported in a warning line and in the footer.
        /// </summary>
        internal const int MaxRows = 400;

        #region ინსტანსის მართვა
        /// <summary>
        /// Every read and write of current happens under this lock; the window work that follows
        /// runs outside it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static JournalWindow current;

        public static JournalWindow Open(string symbol)
        {
            JournalWindow existing;
            // Copies the reference under the lock, then works on the copy so Activate and
            // ApplySymbol never run while the lock is held.
            lock (SyncRoot) existing = current;
            if (existing != null && !existing.isClosed)
            {
                try
                {
                    // An open window is reused: the new symbol replaces its symbol filter, and any
                    // exception from this or Activate is swallowed so the caller still gets the
                    // window.
                    existing.ApplySymbol(symbol);
                    existing.Activate();
                }
                catch { }
                return existing;
            }

            var created = new JournalWindow();
            // Stored before ApplySymbol and Show, so T_Current can already see the new window
            // while it is being filled.
            lock (SyncRoot) current = created;
            created.ApplySymbol(symbol);
            try { created.Show(); }
            catch { }
            return created;
        }

        /// <summary>
        /// Yields null both when no window was opened and when the tracked one has closed.
        /// </summary>
        internal static JournalWindow T_Current
        {
            get
            {
                lock (SyncRoot)
                    return current != null && !current.isClosed ? current : null;
            }
        }
        #endregion

        #region მოდულის სტრუქტურა
        /// <summary>
        /// Index 0 is the summary tab, 1 and 2 are category-filtered record lists, and 3 (the
        /// switch default in Refresh) lists every filtered record.
        /// </summary>
        internal static readonly string[] TabNames = { StringResources.Tz(), StringResources.BoL(), StringResources.Bol(), StringResources.BOU() };

        private bool isClosed;
        private int selectedTab;
        /// <summary>
        /// lastSeq and lastKey hold what the last rebuild showed; Refresh compares them to skip
        /// unforced rebuilds.
        /// </summary>
        private long lastSeq = -1;
        private string lastKey = StringResources.B();
        private readonly TradeFilter filter = new TradeFilter();
        /// <summary>
        /// Set while code changes combo items or selections, so the SelectionChanged handler
        /// returns without rewriting the filter.
        /// </summary>
        private bool suppressEvents;

        private readonly TextBlock subtitleText;
        private readonly TextBlock statusText;
        private readonly TextBlock countText;

        private readonly StackPanel rowsPanel = new StackPanel();
        private readonly List<SelectableChip> tabChips = new List<SelectableChip>();
        /// <summary>
        /// In each combo, index 0 holds the "all" entry, which ApplyFilters maps to an empty or
        /// zero filter value.
        /// </summary>
        private readonly ComboBox symbolCombo = new ComboBox { Width = 170 }, accountCombo = new ComboBox { Width = 130 }, ageCombo = new ComboBox { Width = 110 }, categoryCombo = new ComboBox { Width = 160 }, sideCombo = new ComboBox { Width = 120 };

        private readonly DispatcherTimer refreshTimer = new DispatcherTimer();
        /// <summary>
        /// MinValue makes the first Poll ask the cache to refresh at once.
        /// </summary>
        private DateTime lastReload = DateTime.MinValue;

        /// <summary>
        /// These hold the values last written into the symbol and account combos, so SyncComboItems
        /// can skip a rebuild when the data has not changed.
        /// </summary>
        private readonly List<string> symbolCache = new List<string>();
        private readonly List<string> accountCache = new List<string>();
        internal int errorCount;
        internal string lastError = StringResources.B();
        /// <summary>
        /// Written by RenderTable and read by Refresh for the footer count.
        /// </summary>
        private int drawnRows, totalRows;
        #endregion

        private JournalWindow()
        {
            Caption = StringResources.BOR(); Width = 1180; Height = 660;
            var root = new DockPanel{ Background = ScSuiteWindowBase.BackdropBrush, LastChildFill = true };

            var header = new Border{ Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(14,8,14,8) };
            var hs = new StackPanel();
            header.Child = hs;
            hs.Children.Add(new TextBlock{ Text = StringResources.BOr(), FontSize = 16, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.PrimaryTextBrush });
            subtitleText = new TextBlock{ FontSize = 11, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,2,0,0), Text = StringResources.BOS() };
            hs.Children.Add(subtitleText);
            var srcRow = new WrapPanel{ Orientation = Orientation.Horizontal, Margin = new Thickness(0,8,0,0) };
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Each lambda needs its own copy of the index; capturing i would give every chip
                // the final loop value.
                int idx = i;
                var txt = new TextBlock { Text = TabNames[i], FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                var chip = new SelectableChip(txt, SelectableChip.CompactStyle, () => RunSafely(() => { selectedTab = idx; Refresh(true); }),
                    null).AddLabels(new[] { txt }); chip.Frame.Margin = new Thickness(0,0,6,0);
                tabChips.Add(chip); srcRow.Children.Add(chip.Frame);
            }
            var scopeS = new TextBlock { Text = StringResources.BOs(), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            // Unlike the tab chips, this one forces a cache refresh before redrawing.
            var scope = new SelectableChip(scopeS, SelectableChip.DefaultStyle, () => RunSafely(Reload), StringResources.BOT()).AddLabels(new[] { scopeS });
            scope.Frame.Margin = new Thickness(12,0,0,0);
            srcRow.Children.Add(scope.Frame);
            hs.Children.Add(srcRow);
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            var filterBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 14, 4) };
            FillCombo(symbolCombo, new[] { StringResources.BOt() });
            FillCombo(accountCombo, new[] { StringResources.aae() });
            FillCombo(ageCombo, new[] { StringResources.BOU(), StringResources.BOu(), StringResources.BOV(), StringResources.BOv() });
            // StatusOrder follows the "all" entry, so SelectedItem at index 1 or above is a status
            // string.
            FillCombo(categoryCombo, (new[] { StringResources.BOW() }).Concat(TradeLogParser.StatusOrder).ToArray());
            FillCombo(sideCombo, new[] { StringResources.BOw(), StringResources.bD(), StringResources.bc() });
            // SelectionChanged is subscribed after FillCombo has set index 0, so the initial fill
            // does not call ApplyFilters.
            foreach (var cb in new[] { symbolCombo, accountCombo, ageCombo, categoryCombo, sideCombo })
            { cb.Margin = new Thickness(0,0,8,4); cb.SelectionChanged += OnFilterSelectionChanged; filterBar.Children.Add(cb); }
            var sortLabel = new TextBlock { Text = StringResources.BOX(), FontSize = 11, FontWeight = FontWeights.SemiBold };
            // Flips ExcludeZero, swaps the chip label to match, and forces a redraw with the new
            // ordering.
            var sa = new SelectableChip(sortLabel, SelectableChip.CompactStyle, () => RunSafely(() => { filter.ExcludeZero = !filter.ExcludeZero; sortLabel.Text = filter.ExcludeZero ? StringResources.BPn() : StringResources.BOX(); Refresh(true); }), StringResources.BOx()).AddLabels(new[] { sortLabel });
            sa.Frame.Margin = new Thickness(6,0,0,4); filterBar.Children.Add(sa.Frame);
            DockPanel.SetDock(filterBar, Dock.Top); root.Children.Add(filterBar);

            var foot = new Border{ Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0,1,0,0), Padding = new Thickness(14,4,14,4) };
            var fs = new DockPanel(); foot.Child = fs;
            countText = new TextBlock{ Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, Margin = new Thickness(12,0,0,0) };
            DockPanel.SetDock(countText, Dock.Right);
            fs.Children.Add(countText);
            statusText = new TextBlock{ Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            fs.Children.Add(statusText);
            DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);

            // Added last to a DockPanel with LastChildFill, so the scrolling rows area takes the
            // space left between header, filter bar and footer.
            rowsPanel.Margin = new Thickness(6); root.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(rowsPanel)); Content = root; ResourceInjector.ApplyTheme(this);

            Closed += OnClosed;
            refreshTimer.Interval = TimeSpan.FromMilliseconds(400);
            refreshTimer.Tick += OnTimerTick;
            // The timer starts here, and the cache gets a forced refresh so data can arrive before
            // the first poll.
            refreshTimer.Start(); LogEntryCache.TryRefresh(true);
        }

        private static void FillCombo(ComboBox cb, string[] items)
        { cb.Items.Clear(); foreach (var s in items) cb.Items.Add(s); cb.SelectedIndex = 0; }

        /// <summary>
        /// Callers get no signal of failure; the exception type name and message are kept in
        /// lastError, and errorCount grows by one per failure.
        /// </summary>
        private void RunSafely(Action work)
        { try { work(); } catch (Exception ex) { errorCount++; lastError = ex.GetType().Name + StringResources.LP() + ex.Message; } }

        /// <summary>
        /// A null symbol becomes an empty filter. For example, Open("X") from the summary tab adds
        /// "X" to the symbol combo if it is missing, selects it, and switches to tab 3.
        /// </summary>
        private void ApplySymbol(string symbol)
        {
            filter.SymbolFilter = symbol ?? StringResources.B();
            // Without suppression, selecting the item would fire ApplyFilters, which rereads every
            // combo and forces its own refresh.
            suppressEvents = true;
            try
            {
                if (filter.SymbolFilter.Length > 0 && !symbolCombo.Items.Contains(filter.SymbolFilter)) symbolCombo.Items.Add(filter.SymbolFilter);
                symbolCombo.SelectedItem = filter.SymbolFilter.Length > 0 ? filter.SymbolFilter : symbolCombo.Items[0];
            }
            finally { suppressEvents = false; }
            // A symbol has no row view on the summary tab, so the window moves to the all-records
            // tab; tabs 1 and 2 are left as they are.
            if (filter.SymbolFilter.Length > 0 && selectedTab == 0) selectedTab = 3;
            RunSafely(() => Refresh(true));
        }

        /// <summary>
        /// Rebuilds all five filter fields from the combos on any single change. Age index 1, 2 and
        /// 3 give 1, 7 and 30 days, and anything else gives 0. Side index 1 and 2 pick the two
        /// direction strings, and index 0 clears the direction filter.
        /// </summary>
        private void ApplyFilters()
        {
            if (suppressEvents) return;
            filter.SymbolFilter = symbolCombo.SelectedIndex > 0 ? (string)symbolCombo.SelectedItem : StringResources.B();
            filter.AccountFilter = accountCombo.SelectedIndex > 0 ? (string)accountCombo.SelectedItem : StringResources.B();
            filter.MaxAgeDays = ageCombo.SelectedIndex == 1 ? 1 : ageCombo.SelectedIndex == 2 ? 7 : ageCombo.SelectedIndex == 3 ? 30 : 0;
            filter.CategoryFilter = categoryCombo.SelectedIndex > 0 ? (string)categoryCombo.SelectedItem : StringResources.B();
            filter.DirectionFilter = sideCombo.SelectedIndex == 1 ? StringResources.bD() : sideCombo.SelectedIndex == 2 ? StringResources.bc() : StringResources.B();
            Refresh(true);
        }

        /// <summary>
        /// Runs on each timer tick; the cache is asked for a non-forced refresh at most once per 15
        /// seconds of UTC time, while Refresh(false) runs every time and returns early when nothing
        /// changed.
        /// </summary>
        private void Poll()
        {
            if ((DateTime.UtcNow - lastReload).TotalSeconds >= 15)
            { lastReload = DateTime.UtcNow; LogEntryCache.TryRefresh(false); }
            Refresh(false);
        }

        /// <summary>
        /// Example: values "b", "A", "a", "" give "A", "b", because empty strings are dropped and
        /// case variants keep the first seen. A current selection "c" is appended, giving index 3
        /// after the "all" entry. The cache check is case-sensitive, so a change of case alone
        /// rebuilds the combo.
        /// </summary>
        private void SyncComboItems(ComboBox cb, List<string> cache, IEnumerable<string> values, string allLabel, ref string currentSelection)
        {
            var distinct = values.Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            // Keeps the active selection listed even when no current record carries it, so the
            // filter the user chose stays visible.
            if (currentSelection.Length > 0 && !distinct.Contains(currentSelection)) distinct.Add(currentSelection);
            if (distinct.SequenceEqual(cache)) return;
            suppressEvents = true;
            try
            {
                cache.Clear(); cache.AddRange(distinct);
                cb.Items.Clear(); cb.Items.Add(allLabel);
                foreach (var v in distinct) cb.Items.Add(v);
                // Offset by one because index 0 is allLabel; a missing or empty selection falls
                // back to "all".
                int keep = currentSelection.Length > 0 ? distinct.IndexOf(currentSelection) : -1;
                cb.SelectedIndex = keep >= 0 ? keep + 1 : 0;
            }
            finally { suppressEvents = false; }
        }

        /// <summary>
        /// DateTime.MinValue is shown as the placeholder text instead of a formatted date.
        /// </summary>
        private static string FormatTime(DateTime t) => t == DateTime.MinValue ? StringResources.It() : t.ToString(StringResources.uH(), CultureInfo.InvariantCulture);
        /// <summary>
        /// Maps the four known category strings to level codes 1, 3, 2 and 4, and any other value
        /// to 5; Refresh passes these codes to GetLevelBrush for the category column.
        /// </summary>
        private static int StatusRank(string status) => status == StringResources.yA() ? 1 : status == StringResources.yC() ? 3 : status == StringResources.ye() ? 2 : status == StringResources.yB() ? 4 : 5;

        /// <summary>
        /// A header row is drawn first, then one bordered grid per row with alternating
        /// backgrounds. Each data row is tagged with BOY() so T_Rows and T_RowTexts can tell it
        /// from header and message lines. Example: 450 rows give 400 drawn rows plus a warning
        /// showing 400 of 450.
        /// </summary>
        private void RenderTable(string[] headers, double[] widths, IEnumerable<KeyValuePair<string[], int[]>> rows, string emptyMessage)
        {
            var hr = UiFactory.CreateStarGrid(widths);
            hr.Margin = new Thickness(8,0,8,3);
            for (int i = 0; i < headers.Length; i++)
                UiFactory.AddToGridCell(hr, new TextBlock { Text = headers[i], FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0,0,8,0) }, 0, i);
            rowsPanel.Children.Add(hr);
            int drawn = 0, total = 0;
            foreach (var kv in rows)
            {
                total++;
                // continue, not break, so total still counts every row for the warning and the
                // footer.
                if (drawn >= MaxRows) continue;
                var cells = kv.Key; var kinds = kv.Value;
                var rowG = new Border{ Background = drawn % 2 == 0 ? ScSuiteWindowBase.CardBrush : ScSuiteWindowBase.BrushFromRgb((byte)34,(byte)38,(byte)46), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8,3,8,3), Margin = new Thickness(0,0,0,2), Tag = StringResources.BOY() };
                var gridR = UiFactory.CreateStarGrid(widths); rowG.Child = gridR;
                // Cells beyond the column count are dropped; a missing kinds entry uses level 0.
                for (int i = 0; i < cells.Length && i < widths.Length; i++)
                    UiFactory.AddToGridCell(gridR, new TextBlock { Text = cells[i] ?? StringResources.B(), FontSize = 11.5,
                        Foreground = ScSuiteWindowBase.GetLevelBrush(kinds != null && i < kinds.Length ? kinds[i] : 0), Margin = new Thickness(0,1,8,1),
                        TextWrapping = TextWrapping.Wrap }, 0, i);
                rowsPanel.Children.Add(rowG); drawn++;
            }
            if (total == 0) rowsPanel.Children.Add(new TextBlock { Text = emptyMessage, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(8,6,0,0), TextWrapping = TextWrapping.Wrap });
            if (total > drawn) rowsPanel.Children.Add(new TextBlock { Text = StringResources.BOy() + drawn + StringResources.gx() + total + StringResources.BOZ(),
                Foreground = ScSuiteWindowBase.WarningBrush, Margin = new Thickness(8,6,0,0) });
            drawnRows = drawn; totalRows = total;
        }

        private static KeyValuePair<string[], int[]> Row(string[] c, int[] k) => new KeyValuePair<string[], int[]>(c, k);

        internal void Refresh(bool force)
        {
            // The cache fields are read once, so the key, status text and rows all come from the
            // same snapshot.
            var rows = LogEntryCache.Last; long seq = LogEntryCache.Seq; bool busy = LogEntryCache.Busy;
            string key = selectedTab + StringResources.p() + filter.MaxAgeDays + filter.SymbolFilter + StringResources.p() + filter.AccountFilter + filter.CategoryFilter + filter.DirectionFilter + filter.ExcludeZero + StringResources.p() + seq + StringResources.p() + busy;
            // A forced call always rebuilds; an unforced poll rebuilds only after a filter, tab,
            // sequence or busy change.
            if (!force && key == lastKey && seq == lastSeq) return;
            lastKey = key; lastSeq = seq;

            for (int i = 0; i < tabChips.Count; i++) tabChips[i].Selected = i == selectedTab;
            rowsPanel.Children.Clear();
            // With no rows yet, the status shows one of two messages depending on Busy; otherwise
            // it shows the cache Range with a suffix while loading.
            statusText.Text = rows == null ? busy ? StringResources.Boa() : StringResources.BoA() : LogEntryCache.Range + (busy ? StringResources.BOz() : StringResources.B());
            if (rows == null) { rowsPanel.Children.Add(new TextBlock { Text = StringResources.BoB(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(14,10,0,0) }); countText.Text = StringResources.B(); return; }

            string keepS = filter.SymbolFilter, keepA = filter.AccountFilter;
            // The symbol list is built from the RecordAccount field (the instrument) that the symbol
            // filter compares, and the account list from RecordVenue, so these combos offer
            // whatever those fields hold.
            SyncComboItems(symbolCombo, symbolCache, from o in rows select o.RecordAccount, StringResources.BOt(), ref keepS);
            SyncComboItems(accountCombo, accountCache, from o in rows select o.RecordVenue, StringResources.aae(), ref keepA);

            // Taken once so every record is judged against the same moment.
            var now0 = DateTime.Now;
            IEnumerable<TradeRecord> filtered = rows.Where(qq => filter.Matches(qq, now0));
            // ExcludeZero flips the order: off shows newest first, on shows oldest first; the sort
            // chip label follows the same flag.
            filtered = !filter.ExcludeZero ? filtered.OrderByDescending(qq => qq.RecordDate) : filtered.OrderBy(qq => qq.RecordDate);
            var hdr = new[] { StringResources.Bob(), StringResources.BoC(), StringResources.Boc(), StringResources.BoD(), StringResources.tD(), StringResources.Bod(), StringResources.BoE(), StringResources.tu(), StringResources.Boe(), StringResources.BoF(), StringResources.Uj(), StringResources.ta() };
            // Twelve weights, one for each of the twelve headers above, also used by toRow's
            // twelve cells.
            var wid = new double[] { 1.1, 1.1, 1.1, 1.1, .9, .6, .45, .8, .8, .45, 1, 3 };
            // The count column shows the absolute value and stays blank at zero. The sign of the
            // count sets the level of the column before it: 1 when positive, 3 when negative, 0
            // when zero.
            Func<TradeRecord, KeyValuePair<string[], int[]>> toRow = qq => Row(
                new[] { FormatTime(qq.RecordDate), qq.RecordSymbol, qq.RecordAccount.Length > 0 ? qq.RecordAccount : StringResources.It(), qq.Target, qq.RecordVenue, qq.RecordCategory,
                        qq.RecordCount != 0 ? Math.Abs(qq.RecordCount).ToString(CultureInfo.InvariantCulture) : StringResources.B(),
                        qq.Comment, qq.RecordNote, qq.Reason, qq.Category, qq.Details },
                new[] { 0, 0, 4, 0, 0, qq.RecordCount > 0 ? 1 : qq.RecordCount < 0 ? 3 : 0, 0, 0, 5, 5, StatusRank(qq.Category), 5 }
            );

            switch (selectedTab)
            {
                case 0:
                    // The summary is built from the filtered, ordered records. Count columns get
                    // levels 1, 3 or 2 when nonzero and 5 when zero.
                    var summary = TradeLogParser.ParseTradeRows(filtered.ToList());
                    RenderTable(new[] { StringResources.tC(), StringResources.Bof(), StringResources.BoG(), StringResources.Bog(), StringResources.BoH(), StringResources.Boh(), StringResources.BoI() },
                        new[] { 1.6, 1.2, 1.2, 1.1, .9, 1.2, 1.3 }, from ii in summary select Row(
                            new[] { ii.Name, ii.Status, ii.ErrorCount.ToString(CultureInfo.InvariantCulture), ii.CopiedCount.ToString(CultureInfo.InvariantCulture), ii.InfoCount.ToString(CultureInfo.InvariantCulture), ii.WarningCount.ToString(CultureInfo.InvariantCulture), FormatTime(ii.LastSeen) },
                            new[] { 0, ii.Status == StringResources.yB() ? 4 : 0, 0, ii.CopiedCount > 0 ? 1 : 5, ii.InfoCount > 0 ? 3 : 5, ii.WarningCount > 0 ? 2 : 5, 5 }), StringResources.Boi());
                    break;
                // Tab 1 keeps two of the categories ranked by StatusRank, and tab 2 keeps the
                // other two.
                case 1: RenderTable(hdr, wid, from it in filtered where it.Category == StringResources.yA() || it.Category == StringResources.yB() select toRow(it), StringResources.BoJ()); break;
                case 2: RenderTable(hdr, wid, from it in filtered where it.Category == StringResources.yC() || it.Category == StringResources.ye() select toRow(it), StringResources.Boj()); break;
                default: RenderTable(hdr, wid, from it in filtered select toRow(it), StringResources.BoK()); break;
            }
            // Shows the total alone when all rows were drawn; otherwise it shows drawn rows
            // against the total.
            countText.Text = drawnRows == totalRows ? totalRows + StringResources.Bok() : drawnRows + StringResources.gx() + totalRows + StringResources.Bok();
        }

        /// <summary>
        /// Goes through the chip's click path, so the change uses RunSafely and a forced Refresh
        /// just like a user click. An out-of-range index throws from the list indexer here.
        /// </summary>
        internal void SelectTab(int index)
        {
            tabChips[index].SimulateClick();
        }

        internal TradeFilter T_Filter => filter;

        /// <summary>
        /// Changes the filter directly without updating the combos, and the forced Refresh is not
        /// wrapped in RunSafely.
        /// </summary>
        internal void ModifyFilter(Action<TradeFilter> m) { m(filter); Refresh(true); }

        internal int T_Rows => rowsPanel.Children.OfType<Border>().Count(b => object.Equals(b.Tag, StringResources.BOY()));
        /// <summary>
        /// Joins each tagged row's cell texts with the CE() separator, in grid child order.
        /// </summary>
        internal List<string> T_RowTexts => rowsPanel.Children.OfType<Border>().Where(b => object.Equals(b.Tag, StringResources.BOY())).Select(b => string.Join(StringResources.CE(), ((Grid)b.Child).Children.OfType<TextBlock>().Select(t => t.Text).ToArray())).ToList();

        internal void NotifyChanged() => RunSafely(Poll);
        private void ReloadSafely() => RunSafely(Reload);

        private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e) => RunSafely(ApplyFilters);
        /// <summary>
        /// current is cleared only if it still points at this window, so closing an older window
        /// cannot drop a newer one.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            isClosed = true; try { refreshTimer.Stop(); } catch { }
            lock (SyncRoot) { if (ReferenceEquals(current, this)) current = null; }
        }
        private void OnTimerTick(object sender, EventArgs e) => RunSafely(Poll);

        /// <summary>
        /// Forces a cache refresh, then redraws from whatever the cache now holds.
        /// </summary>
        private void Reload() { LogEntryCache.TryRefresh(true); Refresh(true); }
    }
}
