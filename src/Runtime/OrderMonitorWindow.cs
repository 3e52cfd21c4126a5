/*
 * Shows one window per account name that lists captured trading data for that account in tabs,
 * with a filter bar and a summary card. Open and Find share a static, lock-guarded registry keyed
 * by account name, ignoring case. OnClosed removes the entry again. A 400 ms DispatcherTimer calls
 * OnTick, which asks AccountSnapshotCache for a new snapshot at most every 15 seconds and then
 * calls Refresh. Refresh rebuilds the content only when it is forced or when its state key has
 * changed. Every UI callback runs through RunSafely, which records an exception instead of letting
 * it escape.
 */
namespace Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using NinjaTrader.Gui.Tools;
    using App.Guard;
    using App.Protection;
    using Analysis;
    using Resources;

    /// <summary>
    /// Per-account window: tabs over the captured trading data with a filter bar
    /// (period / side / action / type / instrument / text) and an account summary.
    /// One instance per account name.
    /// </summary>
    public sealed class OrderMonitorWindow : NTWindow
    {
        /// <summary>
        /// Upper limit on the rows RenderTable draws per table. Rows past this limit are still
        /// counted, so the footer can report how many were hidden.
        /// </summary>
        internal const int MaxRows = 400;

        private static readonly object syncRoot = new object();
        /// <summary>
        /// Registry of open windows keyed by account name, ignoring case. Every read and write
        /// takes syncRoot. An entry may still point at a closed window until Open replaces it.
        /// </summary>
        private static readonly Dictionary<string, OrderMonitorWindow> openWindows = new Dictionary<string, OrderMonitorWindow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tab captions in tab-index order. Index 0 is the summary, and indices 1 to 5 match the
        /// cases of the switch in Refresh. The constructor builds one chip per entry.
        /// </summary>
        internal static readonly string[] tabTitles = new[] { "Markers", StringResources.tI(), StringResources.BPQ(), "Fills", "Brackets", "Order state" };

        private readonly string account;
        private bool isClosed;

        private int selectedTab;
        /// <summary>
        /// Starts at -1 so the first comparison in Refresh never matches the cache sequence.
        /// </summary>
        private long lastSequence = -1L;
        /// <summary>
        /// Last state key that Refresh rendered. Refresh compares it with the current key to skip
        /// redraws.
        /// </summary>
        private string lastKey = "";

        private readonly TradeFilter filter = new TradeFilter();

        private readonly TextBlock titleText;
        private readonly TextBlock subtitleText;
        private readonly TextBlock rangeText;
        private readonly TextBlock countText;
        private readonly StackPanel contentPanel = new StackPanel();
        private readonly List<SelectableChip> tabChips = new List<SelectableChip>();

        private readonly ComboBox boardCombo = new ComboBox { Width = 120 };
        private readonly ComboBox instrumentCombo = new ComboBox { Width = 140 };
        private readonly ComboBox sideCombo = new ComboBox { Width = 100 };
        private readonly ComboBox actionCombo = new ComboBox { Width = 120 };
        private readonly ComboBox typeCombo = new ComboBox { Width = 140 };
        private readonly TextBox searchBox = new TextBox { Width = 160 };
        private SelectableChip sortChip;
        private TextBlock sortLabel;

        private readonly StackPanel filterBar;

        private readonly DispatcherTimer refreshTimer = new DispatcherTimer();
        private DateTime lastRequest = DateTime.MinValue;

        private readonly List<string> knownInstruments = new List<string>();
        /// <summary>
        /// Set while Refresh repopulates the instrument combo. It stops the SelectionChanged events
        /// raised by that work from re-entering ApplyFilters and Refresh.
        /// </summary>
        private bool suppressFilter;

        /// <summary>
        /// Count and text of the last exception swallowed by RunSafely. The window itself never
        /// resets them.
        /// </summary>
        internal int errorCount;
        internal string lastError = "";

        /// <summary>
        /// Holds one tab index and its window. Each tab chip gets its own instance, so each click
        /// handler keeps the index of its own tab rather than the loop variable.
        /// </summary>
        private sealed class RowClick
        {
            public int index;
            public OrderMonitorWindow owner;

            public RowClick()
            {
            }

            public void Click()
            {
                this.owner.RunSafely(new System.Action(this.Select));
            }

            /// <summary>
            /// Switches to the stored tab and forces a redraw, because a tab change must rebuild
            /// the content even if the cached key would otherwise match.
            /// </summary>
            public void Select()
            {
                this.owner.selectedTab = this.index;
                this.owner.Refresh(true);
            }
        }

        /// <summary>
        /// Returns null for a null or empty name. If a registered window for the account is still
        /// open, it is activated and returned. Otherwise a new window is created, it replaces any
        /// closed entry in the registry, and it is shown. Failures in Activate and Show are
        /// ignored.
        /// </summary>
        public static OrderMonitorWindow Open(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            OrderMonitorWindow window;
            lock (syncRoot) openWindows.TryGetValue(account, out window);
            if (window != null && !window.isClosed)
            {
                try { window.Activate(); } catch { }
                return window;
            }
            window = new OrderMonitorWindow(account);
            lock (syncRoot) openWindows[account] = window;
            try { window.Show(); } catch { }
            return window;
        }

        /// <summary>
        /// A null account is looked up as an empty string. The result may be a window that has
        /// already closed.
        /// </summary>
        internal static OrderMonitorWindow Find(string account) { OrderMonitorWindow window; lock (syncRoot) openWindows.TryGetValue(account ?? "", out window); return window; }
        /// <summary>
        /// Counts only registered windows that are not closed.
        /// </summary>
        internal static int T_OpenCount { get { lock (syncRoot) return openWindows.Count(entry => !entry.Value.isClosed); } }
        internal string Account { get { return this.account; } }

        /// <summary>
        /// Builds, from top to bottom, a header with a title, subtitle, tab chips and reload chip,
        /// then the filter bar, then a footer with range and row-count text. The scrollable content
        /// panel goes last, so LastChildFill gives it the remaining space. At the end the
        /// constructor starts the timer, forces a snapshot request and forces a first render.
        /// </summary>
        private OrderMonitorWindow(string account)
        {
            this.account = account;
            this.Caption = "Secure markers — " + account;
            this.Width = 1100;
            this.Height = 640;

            DockPanel root = new DockPanel { Background = ScSuiteWindowBase.BackdropBrush, LastChildFill = true };

            Border header = new Border { Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 8, 14, 8) };
            StackPanel headerStack = new StackPanel();
            header.Child = headerStack;
            this.titleText = new TextBlock { Text = "Secure Markers — " + account, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.PrimaryTextBrush };
            this.subtitleText = new TextBlock { FontSize = 11, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            headerStack.Children.Add(this.titleText);
            headerStack.Children.Add(this.subtitleText);

            WrapPanel tabBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            for (int tab = 0; tab < tabTitles.Length; tab++)
            {
                RowClick click = new RowClick();
                click.owner = this;
                click.index = tab;
                TextBlock tabLabel = new TextBlock { Text = tabTitles[tab], FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip tabChip = new SelectableChip(tabLabel, SelectableChip.CompactStyle, new Action(click.Click), null).AddLabels(new[] { tabLabel });
                tabChip.Frame.Margin = new Thickness(0, 0, 6, 0);
                this.tabChips.Add(tabChip);
                tabBar.Children.Add(tabChip.Frame);
            }
            TextBlock reloadLabel = new TextBlock { Text = StringResources.BOs(), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            SelectableChip reloadChip = new SelectableChip(reloadLabel, SelectableChip.DefaultStyle, new Action(this.OnReloadClick), StringResources.Bor()).AddLabels(new[] { reloadLabel });
            reloadChip.Frame.Margin = new Thickness(12, 0, 0, 0);
            tabBar.Children.Add(reloadChip.Frame);
            headerStack.Children.Add(tabBar);

            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            this.filterBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 14, 4) };
            // Each combo starts at index 0, the "any/all" entry. ApplyFilters reads these combos
            // only by position, so the order of the items matters.
            FillCombo(this.boardCombo, new[] { "ALL boards", "LIVE", "SIM" });
            FillCombo(this.sideCombo, new[] { "Any side", "Long", "Short" });
            FillCombo(this.actionCombo, new[] { "Any action", "Entry", "Exit" });
            FillCombo(this.typeCombo, new[] { "Any type", StringResources.TL(), "Market", StringResources.Yp(), "Trigger" });
            FillCombo(this.instrumentCombo, new[] { "All instruments" });
            // All five combos share one handler, so any selection change rebuilds the whole filter
            // from the current positions of every control.
            foreach (Control control in new Control[] { this.boardCombo, this.instrumentCombo, this.sideCombo, this.actionCombo, this.typeCombo })
            {
                control.Margin = new Thickness(0, 0, 8, 0);
                (control as ComboBox).SelectionChanged += new SelectionChangedEventHandler(this.OnFilterSelectionChanged);
                this.filterBar.Children.Add(control);
            }
            this.filterBar.Children.Add(new TextBlock { Text = "contains", Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 10.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
            this.searchBox.TextChanged += new TextChangedEventHandler(this.OnSearchTextChanged);
            this.filterBar.Children.Add(this.searchBox);
            this.sortLabel = new TextBlock { Text = StringResources.BOX(), FontSize = 11, FontWeight = FontWeights.SemiBold };
            this.sortChip = new SelectableChip(this.sortLabel, SelectableChip.CompactStyle, new Action(this.OnSortClick), StringResources.BOx()).AddLabels(new[] { this.sortLabel });
            this.sortChip.Frame.Margin = new Thickness(10, 0, 0, 0);
            this.filterBar.Children.Add(this.sortChip.Frame);
            DockPanel.SetDock(this.filterBar, Dock.Top);
            root.Children.Add(this.filterBar);

            Border footer = new Border { Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 4, 14, 4) };
            DockPanel footerDock = new DockPanel();
            footer.Child = footerDock;
            this.countText = new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(this.countText, Dock.Right);
            footerDock.Children.Add(this.countText);
            this.rangeText = new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            footerDock.Children.Add(this.rangeText);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            // Added last with no dock setting, so it fills the space between the header, the
            // filter bar and the footer.
            root.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(this.contentPanel));
            this.Content = root;

            ResourceInjector.ApplyTheme(this);
            this.Closed += new EventHandler(this.OnClosed);
            this.refreshTimer.Interval = TimeSpan.FromMilliseconds(400);
            this.refreshTimer.Tick += new EventHandler(this.OnTimerTick);
            this.refreshTimer.Start();
            // Forced request at creation. OnTick sends only unforced requests after this.
            AccountSnapshotCache.TryRequest(account, true);
            this.Refresh(true);
        }

        /// <summary>
        /// Clearing before adding lets the method refill a combo. Setting SelectedIndex to 0 raises
        /// SelectionChanged if a handler is already attached.
        /// </summary>
        private static void FillCombo(ComboBox combo, string[] items)
        {
            combo.Items.Clear();
            foreach (string item in items) combo.Items.Add(item);
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs a UI callback and turns any exception into errorCount and lastError, for example
        /// "InvalidOperationException: …". Nothing is rethrown, so a failing render leaves the
        /// window in whatever partial state it reached.
        /// </summary>
        private void RunSafely(Action action)
        {
            try { action(); }
            catch (Exception ex) { this.errorCount++; this.lastError = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Copies every control into the filter from its selected index, then forces a redraw.
        /// Board index 1 gives MaxAgeDays 1, index 2 gives 7, and anything else gives 0. Side and
        /// action map to fixed strings. The type combo passes its selected item text, and index 0
        /// gives an empty string. The instrument is also bounds-checked, because its items are
        /// rebuilt during Refresh.
        /// </summary>
        private void ApplyFilters()
        {
            // Returns early while Refresh is rebuilding the instrument combo. Without this check,
            // that rebuild would recurse into a forced Refresh.
            if (this.suppressFilter) return;
            this.filter.MaxAgeDays = this.boardCombo.SelectedIndex == 1 ? 1 : this.boardCombo.SelectedIndex == 2 ? 7 : 0;
            this.filter.DirectionFilter = this.sideCombo.SelectedIndex == 1 ? "Long" : this.sideCombo.SelectedIndex == 2 ? "Short" : "";
            this.filter.ProfitFilter = this.actionCombo.SelectedIndex == 1 ? "Entry" : this.actionCombo.SelectedIndex == 2 ? "Exit" : "";
            this.filter.AccountFilter = this.typeCombo.SelectedIndex > 0 ? (string)this.typeCombo.Items[this.typeCombo.SelectedIndex] : "";
            this.filter.SymbolFilter = this.instrumentCombo.SelectedIndex > 0 && this.instrumentCombo.SelectedIndex < this.instrumentCombo.Items.Count ? (string)this.instrumentCombo.Items[this.instrumentCombo.SelectedIndex] : "";
            this.filter.SearchText = (this.searchBox.Text ?? "").Trim();
            this.Refresh(true);
        }

        /// <summary>
        /// lastRequest starts at DateTime.MinValue, so the first tick always sends a request. After
        /// that, unforced requests go out at most once per 15 seconds, while the redraw check still
        /// runs on every 400 ms tick.
        /// </summary>
        private void OnTick()
        {
            if ((DateTime.UtcNow - this.lastRequest).TotalSeconds >= 15)
            {
                this.lastRequest = DateTime.UtcNow;
                AccountSnapshotCache.TryRequest(this.account, false);
            }
            this.Refresh(false);
        }
        /// <summary>
        /// NaN and exactly zero both show as a dash. Other values get up to two decimals with
        /// invariant formatting, so 4512.5 prints as "4512.5" and 3 prints as "3".
        /// </summary>
        private static string FormatNumber(double value) { return double.IsNaN(value) || value == 0 ? "—" : value.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// DateTime.MinValue is treated as "no time" and shows as a dash. Other values show time of
        /// day only, to the millisecond.
        /// </summary>
        private static string FormatTime(DateTime value) { return value == DateTime.MinValue ? "—" : value.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        private static int RankOf(string value) { return ModeClassifier.ModeRank(value); }

        /// <summary>
        /// Adds a header grid and then one banded card per row to contentPanel. The loop keeps
        /// enumerating after MaxRows with continue rather than break, so matched becomes the full
        /// count. For example, 450 matching rows draw 400 cards and add the note "… 400 of 450
        /// rows". The "cell" tag lets the T_Rows and T_RowTexts members find the row cards. Cells
        /// past the widths array are dropped, and a missing level falls back to 0.
        /// </summary>
        private int RenderTable(string[] headers, double[] widths, IEnumerable<KeyValuePair<string[], int[]>> rows, string emptyText)
        {
            System.Windows.Controls.Grid headerGrid = UiFactory.CreateStarGrid(widths);
            headerGrid.Margin = new Thickness(8, 0, 8, 3);
            for (int column = 0; column < headers.Length; column++)
                UiFactory.AddToGridCell(headerGrid, new TextBlock { Text = headers[column], FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 0, 8, 0) }, 0, column);
            this.contentPanel.Children.Add(headerGrid);

            int shown = 0;
            int matched = 0;
            foreach (KeyValuePair<string[], int[]> row in rows)
            {
                matched++;
                if (shown >= OrderMonitorWindow.MaxRows) continue;
                // Even rows use the card brush and odd rows use a fixed darker RGB brush, which
                // gives alternating row bands.
                Border rowBorder = new Border { Background = shown % 2 == 0 ? ScSuiteWindowBase.CardBrush : ScSuiteWindowBase.BrushFromRgb(((byte)34), ((byte)38), ((byte)46)), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 0, 2), Tag = "cell" };
                System.Windows.Controls.Grid rowGrid = UiFactory.CreateStarGrid(widths);
                rowBorder.Child = rowGrid;
                for (int column = 0; column < row.Key.Length && column < widths.Length; column++)
                    UiFactory.AddToGridCell(rowGrid, new TextBlock { Text = row.Key[column] ?? "", FontSize = 11.5, Foreground = ScSuiteWindowBase.GetLevelBrush((row.Value != null && column < row.Value.Length) ? row.Value[column] : 0), Margin = new Thickness(0, 1, 8, 1), TextWrapping = TextWrapping.Wrap }, 0, column);
                this.contentPanel.Children.Add(rowBorder);
                shown++;
            }
            if (matched == 0) this.contentPanel.Children.Add(new TextBlock { Text = emptyText, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(8, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            if (matched > shown) this.contentPanel.Children.Add(new TextBlock { Text = "… " + shown + " of " + matched + " rows (refine the filter to see the rest)", Foreground = ScSuiteWindowBase.WarningBrush, Margin = new Thickness(8, 6, 0, 0) });
            // Stored so Refresh can write the footer count after the switch, because RenderTable's
            // return value is not used there.
            this.shownRows = shown;
            this.matchedRows = matched;
            return shown;
        }

        private int shownRows;
        private int matchedRows;
        internal string lastDetails = "";

        private static System.Collections.Generic.KeyValuePair<string[], int[]> MakeRow(string[] cells, int[] levels) { return new System.Collections.Generic.KeyValuePair<string[], int[]>(cells, levels); }
        /// <summary>
        /// Sorts by the given timestamp. The order is ascending when filter.ExcludeZero is true and
        /// descending otherwise, and ToggleSortOrder flips that flag.
        /// </summary>
        private System.Collections.Generic.IEnumerable<T> SortByTime<T>(System.Collections.Generic.IEnumerable<T> items, System.Func<T, System.DateTime> timeOf)
        {
            return this.filter.ExcludeZero ? items.OrderBy<T, System.DateTime>(timeOf) : items.OrderByDescending<T, System.DateTime>(timeOf);
        }

        /// <summary>
        /// Builds a state key from the tab, every filter field, the sort flag, the snapshot's
        /// GeneratedAt ticks and the pending flag. An unforced call redraws only when this key
        /// differs from lastKey. A change of AccountSnapshotCache.Seq on its own updates
        /// lastSequence but does not redraw, so new data is picked up through the snapshot
        /// timestamp or the pending flag in the key.
        /// </summary>
        internal void Refresh(bool force)
        {
            MatchResult snapshot = AccountSnapshotCache.GetSnapshot(this.account);
            long sequence = AccountSnapshotCache.Seq;
            bool pending = AccountSnapshotCache.IsPending(this.account);
            string key = this.selectedTab + StringResources.p() + this.filter.MaxAgeDays + this.filter.SymbolFilter + this.filter.DirectionFilter + this.filter.ProfitFilter + this.filter.AccountFilter + StringResources.p() + this.filter.SearchText + StringResources.p() + this.filter.ExcludeZero + StringResources.p() + (snapshot != null ? snapshot.GeneratedAt.Ticks.ToString() : "0") + StringResources.p() + pending;
            if (!force && sequence == this.lastSequence && key == this.lastKey) return;
            this.lastSequence = sequence;
            if (!force && key == this.lastKey) return;
            this.lastKey = key;

            // Highlights the chip of the active tab. The action combo shows only on tab 1, and the
            // whole filter bar is hidden on the summary tab. Visibility is set only when it
            // changes.
            for (int tab = 0; tab < this.tabChips.Count; tab++) this.tabChips[tab].Selected = tab == this.selectedTab;
            bool showAction = this.selectedTab == 1;
            Visibility actionVisibility = showAction ? Visibility.Visible : Visibility.Collapsed;
            if (this.actionCombo.Visibility != actionVisibility) this.actionCombo.Visibility = actionVisibility;
            Visibility barVisibility = this.selectedTab == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (this.filterBar.Visibility != barVisibility) this.filterBar.Visibility = barVisibility;

            if (snapshot != null)
            {
                // The instrument list is the union of trade symbols and record RecordAccount
                // values, with empty names dropped, duplicates removed and the result sorted. The
                // combo is rebuilt only when this list differs from the last one seen.
                List<string> instruments = snapshot.Trades.Select(lot => lot.Symbol).Concat(snapshot.TradeRecords.Select(record => record.RecordAccount)).Where(name => name.Length > 0).Distinct().OrderBy(name => name).ToList();
                if (!instruments.SequenceEqual(this.knownInstruments))
                {
                    this.suppressFilter = true;
                    try
                    {
                        string current = this.filter.SymbolFilter;
                        this.knownInstruments.Clear();
                        this.knownInstruments.AddRange(instruments);
                        this.instrumentCombo.Items.Clear();
                        this.instrumentCombo.Items.Add("All instruments");
                        foreach (string instrument in instruments) this.instrumentCombo.Items.Add(instrument);
                        // Keeps the previous choice if it still exists. The +1 skips the "All
                        // instruments" entry, so with [ES, NQ] and current NQ the combo moves to
                        // index 2. If the instrument has gone, the combo returns to index 0 and
                        // the symbol filter is cleared.
                        int position = current.Length > 0 ? instruments.IndexOf(current) : -1;
                        this.instrumentCombo.SelectedIndex = position >= 0 ? position + 1 : 0;
                        if (position < 0) this.filter.SymbolFilter = "";
                    }
                    finally { this.suppressFilter = false; }
                }
            }

            // The content is fully rebuilt on each redraw. One DateTime.Now value is shared by all
            // filter.Matches calls, so every row in a table is judged against the same moment.
            this.contentPanel.Children.Clear();
            System.DateTime now = DateTime.Now;
            this.subtitleText.Text = this.BuildSubtitle();
            this.rangeText.Text = snapshot == null ? (pending ? "Bootstrap in progress" : "Waiting for markers") : (snapshot.Caption.Length > 0 ? "Source " + snapshot.Caption + StringResources.a() : "") + snapshot.RangeText + (pending ? " — trades still loading…" : "");

            // Without a snapshot there is nothing to filter, so a placeholder is shown and the row
            // count is blanked.
            if (snapshot == null)
            {
                this.contentPanel.Children.Add(new TextBlock { Text = "No markers recorded for this account yet.", Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(14, 10, 0, 0) });
                this.countText.Text = "";
                return;
            }
            this.contentPanel.Margin = new Thickness(6, 6, 6, 6);

            switch (this.selectedTab)
            {
                // The summary tab does not use RenderTable, so the footer count is cleared and the
                // method returns before the shared count line.
                case 0: this.RenderSummary(snapshot); this.countText.Text = ""; return;
                case 1:
                    {
                        string[] headers = new[] { StringResources.aER(), StringResources.Oj(), StringResources.tD(), StringResources.Bod(), StringResources.BoE(), StringResources.Bou(), StringResources.BoV(), StringResources.tG(), StringResources.Qn(), StringResources.Bov() };
                        double[] widths = new[] { 1.3, 1.3, 1.2, 0.7, 0.5, 0.9, 0.9, 1d, 1.1, 2d };
                        this.RenderTable(headers, widths, this.SortByTime<ClosedPosition>(snapshot.ClosedPositions.Where(position => this.filter.Matches(position, now)), CloseDateOf).Select<ClosedPosition, KeyValuePair<string[], int[]>>(ClosedPositionRow), "No executions captured.");
                        break;
                    }
                case 2:
                case 3:
                    {
                        // Tabs 2 and 3 both show TradeLot items: tab 2 shows those with
                        // IsNewPosition true and tab 3 the rest. Both layouts have eight columns
                        // to match the eight levels that TradeLotRow builds.
                        bool isNew = this.selectedTab == 2;
                        string[] headers = isNew ? new[] { StringResources.Bob(), StringResources.tD(), StringResources.Iz(), StringResources.BoE(), StringResources.tu(), StringResources.Qn(), StringResources.Box(), StringResources.BoY() } : new[] { StringResources.Bob(), StringResources.tD(), StringResources.Bow(), StringResources.BoE(), StringResources.tu(), StringResources.tG(), StringResources.Qn(), StringResources.BoX() };
                        double[] widths = isNew ? new[] { 1.3, 1.2, 0.9, 0.5, 0.9, 1.1, 1.8, 1.2 } : new[] { 1.3, 1.2, 0.9, 0.5, 0.9, 1d, 1.1, 2d };
                        System.Collections.Generic.IEnumerable<TradeLot> lots = snapshot.Trades.Where(lot => lot.IsNewPosition == isNew && this.filter.Matches(lot, now));
                        this.RenderTable(headers, widths, this.SortByTime<TradeLot>(lots, TradeDateOf).Select(lot => TradeLotRow(lot, isNew)), isNew ? "No instruction lifetimes captured." : "No rejection markers.");
                        break;
                    }
                case 4:
                    {
                        string[] headers = new[] { StringResources.Bob(), StringResources.tD(), StringResources.Boz(), StringResources.BoC(), StringResources.BoE(), StringResources.BPA(), StringResources.nP(), StringResources.Pw(), StringResources.Uj(), StringResources.Qn(), StringResources.BPa() };
                        double[] widths = new[] { 1.3, 1.2, 0.9, 0.9, 0.5, 0.5, 0.8, 0.8, 1d, 1.1, 1.6 };
                        System.Collections.Generic.IEnumerable<TradeRecord> records = snapshot.TradeRecords.Where(record => this.filter.Matches(record, now));
                        this.RenderTable(headers, widths, this.SortByTime<TradeRecord>(records, RecordDateOf).Select<TradeRecord, KeyValuePair<string[], int[]>>(TradeRecordRow), "No order-state records captured.");
                        break;
                    }
                case 5:
                    {
                        string[] headers = new[] { StringResources.Bob(), StringResources.BGK(), StringResources.Qn(), StringResources.BoC(), StringResources.BPb() };
                        double[] widths = new[] { 1.2, 0.8, 1d, 0.9, 5d };
                        System.Collections.Generic.IEnumerable<LogRecord> logs = snapshot.Adjustments.Where(log => this.filter.Matches(log, now));
                        this.RenderTable(headers, widths, this.SortByTime<LogRecord>(logs, LogTimeOf).Select<LogRecord, KeyValuePair<string[], int[]>>(LogRecordRow), "No broker fills/rejections captured.");
                        break;
                    }
            }

            // Shows "N row(s)" when nothing was cut off, otherwise "shown of matched row(s)".
            this.countText.Text = this.shownRows == this.matchedRows ? this.matchedRows + " row(s)" : this.shownRows + " of " + this.matchedRows + " row(s)";
        }

        /// <summary>
        /// Finds the scan entry whose Code equals this account, ignoring case. Any exception from
        /// building the scan result yields null, which callers treat as having no session yet.
        /// </summary>
        private TradeSettings FindSettings()
        {
            try
            {
                AnalysisResult result = ScanMonitor.BuildScanResult(StringResources.Yd());
                return result.Items.FirstOrDefault(settings => string.Equals(settings.Code, this.account, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }
        /// <summary>
        /// Runs a scan lookup on every redraw. Parts are added only when their hour fields are
        /// positive, and a "*" marks a portfolio with UseCache off.
        /// </summary>
        private string BuildSubtitle()
        {
            TradeSettings settings = this.FindSettings();
            if (settings == null) return "Execution sync — no Broker session yet";
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string> { settings.Description, settings.IsEnabled ? "ON" : "off" };
            if (settings.StartHour > 0) parts.Add(settings.Template);
            if (settings.EndHour > 0) parts.Add(settings.Portfolio + (settings.UseCache ? "" : "*"));
            return string.Join(StringResources.a(), parts.ToArray()) + " — execution sync";
        }

        /// <summary>
        /// Fills one card with a two-column grid. Settings rows appear only when FindSettings finds
        /// an entry. The closed-position line counts wins as Profit &gt; 0 and losses as Profit
        /// &lt; 0, so NaN profits count in neither. The sum skips NaN, so profits 10, -4 and NaN
        /// give "3 … 1W 1L Σ" with a sum of 6. The text is also collected into lastDetails.
        /// </summary>
        private void RenderSummary(MatchResult result)
        {
            TradeSettings settings = this.FindSettings();
            System.Windows.Controls.StackPanel cardBody;
            Border card = UiFactory.CreateCard("Account — " + this.account, out cardBody, new UIElement[0]);
            this.contentPanel.Children.Add(card);
            CachedElementFactory details = new CachedElementFactory();
            details.BeginSection("Account");
            System.Windows.Controls.Grid grid;
            UiFactory.CreateTwoColumnGrid(out grid, 190);
            if (settings != null)
            {
                UiFactory.AddLabeledRow(grid, details, "Adapter", settings.Description, settings.MinLots);
                UiFactory.AddLabeledRow(grid, details, "Live", settings.Region, settings.MaxLots);
                UiFactory.AddLabeledRow(grid, details, "Provider", settings.Currency, 0);
                UiFactory.AddLabeledRow(grid, details, "Cash value", ValueFormatter.FormatSignedValue(settings.TakeProfit), settings.StepCount);
                UiFactory.AddLabeledRow(grid, details, "Cash / realized", ValueFormatter.FormatSignedValue(settings.Threshold) + StringResources.a() + ValueFormatter.FormatSignedValue(settings.StopLoss), ValueFormatter.GetTrendDirection(settings.TakeProfit));
                UiFactory.AddLabeledRow(grid, details, "Position", settings.Broker, 0);
                UiFactory.AddLabeledRow(grid, details, "Orders", settings.RetryCount == 0 ? StringResources.kp() : settings.RetryCount.ToString(CultureInfo.InvariantCulture), settings.RetryCount > 0 ? 4 : 5);
                UiFactory.AddLabeledRow(grid, details, StringResources.TL(), settings.StartHour > 0 ? settings.Template : "not supported", settings.StartHour > 0 ? 1 : 5);
                UiFactory.AddLabeledRow(grid, details, StringResources.Yp(), settings.EndHour == 0 ? "not wired" : settings.Portfolio + (settings.UseCache ? " (native)" : " (FlatRT)"), settings.EndHour == 0 ? 5 : 4);
                if (settings.Account.Length > 0) UiFactory.AddLabeledRow(grid, details, "Last error", settings.Account, 0);
            }
            else
                UiFactory.AddLabeledRow(grid, details, StringResources.Uj(), "no Broker session yet (Diag ▸ F5 from the OMNIA panel)", 2);
            int wins = result.ClosedPositions.Count(position => position.Profit > 0);
            int losses = result.ClosedPositions.Count(position => position.Profit < 0);
            double total = result.ClosedPositions.Where(position => !double.IsNaN(position.Profit)).Sum(position => position.Profit);
            UiFactory.AddLabeledRow(grid, details, StringResources.BPK(), result.ClosedPositions.Count == 0 ? "none captured" : result.ClosedPositions.Count + StringResources.a() + wins + "W " + losses + "L Σ" + ValueFormatter.FormatSignedValue(total) + "t )", result.ClosedPositions.Count == 0 ? 5 : ValueFormatter.GetTrendDirection(total));
            UiFactory.AddLabeledRow(grid, details, "Broker fills/rejections", result.TradeRecords.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), 0);
            UiFactory.AddLabeledRow(grid, details, "Capture range", result.RangeText, 5);
            cardBody.Children.Add(grid);
            this.lastDetails = details.ToText();
        }

        /// <summary>
        /// Goes through the chip's SimulateClick so that the tab switch follows the same handler
        /// path as a user click.
        /// </summary>
        internal void SelectTab(int index) { this.tabChips[index].SimulateClick(); }
        internal int T_SelectedTab { get { return this.selectedTab; } }
        /// <summary>
        /// Counts only the banded row cards tagged "cell", not headers or notes.
        /// </summary>
        internal int T_Rows { get { return this.contentPanel.Children.OfType<Border>().Count(border => Equals(border.Tag, "cell")); } }
        internal int T_Matched { get { return this.matchedRows; } }
        internal List<string> T_RowTexts
        {
            get
            {
                // Joins each tagged row's cell texts with a separator string from StringResources.
                return this.contentPanel.Children.OfType<Border>().Where(border => Equals(border.Tag, "cell")).Select(border => string.Join(StringResources.CE(), ((System.Windows.Controls.Grid)border.Child).Children.OfType<TextBlock>().Select(text => text.Text).ToArray())).ToList();
            }
        }
        internal string T_Head { get { return this.titleText.Text + StringResources.a() + this.subtitleText.Text; } }
        internal string T_Range { get { return this.rangeText.Text; } }
        internal TradeFilter T_Filter { get { return this.filter; } }
        /// <summary>
        /// Changes the filter directly and forces a redraw without moving any combo. The next
        /// ApplyFilters call overwrites these fields from the controls again.
        /// </summary>
        internal void UpdateFilter(Action<TradeFilter> change) { change(this.filter); this.Refresh(true); }
        internal void Reload() { this.RunSafely(new System.Action(this.OnTick)); }

        private void OnReloadClick() { this.RunSafely(new Action(this.ReloadNow)); }

        private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs args) { this.RunSafely(new Action(this.ApplyFilters)); }
        private void OnSearchTextChanged(object sender, TextChangedEventArgs args) { this.RunSafely(new Action(this.ApplyFilters)); }
        private void OnSortClick() { this.RunSafely(new Action(this.ToggleSortOrder)); }
        /// <summary>
        /// Marks the window closed and stops the timer. The registry entry is removed only if it
        /// still refers to this instance, so closing an old window cannot unregister a newer one
        /// for the same account.
        /// </summary>
        private void OnClosed(object sender, EventArgs args)
        {
            this.isClosed = true;
            try { this.refreshTimer.Stop(); } catch { }
            OrderMonitorWindow registered;
            lock (syncRoot)
                if (openWindows.TryGetValue(this.account, out registered) && object.ReferenceEquals(registered, this))
                    openWindows.Remove(this.account);
        }
        private void OnTimerTick(object sender, EventArgs args) { this.RunSafely(new System.Action(this.OnTick)); }
        /// <summary>
        /// Sends a forced snapshot request and redraws at once. lastRequest is not touched, so the
        /// timer's 15-second schedule continues unchanged.
        /// </summary>
        private void ReloadNow() { AccountSnapshotCache.TryRequest(this.account, true); this.Refresh(true); }
        /// <summary>
        /// Flips the sort direction used by SortByTime and updates the chip label to match. The
        /// flag is part of the Refresh key, and the redraw is forced anyway.
        /// </summary>
        private void ToggleSortOrder() { this.filter.ExcludeZero = !this.filter.ExcludeZero; this.sortLabel.Text = this.filter.ExcludeZero ? "↑ OLDEST FIRST  " : StringResources.BOX(); this.Refresh(true); }

        private static System.DateTime CloseDateOf(ClosedPosition position) { return position.CloseDate; }

        /// <summary>
        /// Builds ten cells with ten matching levels. With an unknown cost, the open-time and
        /// average-cost cells show resource placeholders instead of numbers. Direction gets level 1
        /// for "Long" and 3 for anything else, profit gets its trend level, and the account column
        /// always gets 5.
        /// </summary>
        private static KeyValuePair<string[], int[]> ClosedPositionRow(ClosedPosition position)
        {
            string[] cells = new string[] { FormatTime(position.CloseDate), position.HasUnknownCost ? StringResources.BPO() : FormatTime(position.OpenDate), position.Symbol, position.Direction, position.ClosedQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture), position.HasUnknownCost ? StringResources.Ky() : FormatNumber(position.AverageCost), FormatNumber(position.ExitPrice), double.IsNaN(position.Profit) ? StringResources.Ky() : ValueFormatter.FormatSignedValue(position.Profit), position.Category, position.Account.Length > 0 ? position.Account : "—" };
            int[] levels = new int[10]; levels[1] = (position.HasUnknownCost ? 5 : 0); levels[3] = ((position.Direction == "Long") ? 1 : 3); levels[7] = ValueFormatter.GetTrendDirection(position.Profit); levels[8] = RankOf(position.Category); levels[9] = 5;
            return MakeRow(cells, levels);
        }

        private static DateTime TradeDateOf(TradeLot lot) { return lot.TradeDate; }

        /// <summary>
        /// The non-new layout shows the matched quantity and matched PnL, where NaN PnL shows a
        /// placeholder. The new-position layout shows the raw quantity and the note instead. Both
        /// give direction level 1 for "Long" and 3 otherwise, and levels beyond index 7 do not
        /// exist.
        /// </summary>
        private static KeyValuePair<string[], int[]> TradeLotRow(TradeLot lot, bool isNew)
        {
            if (!isNew)
            {
                string[] cells = new[] { FormatTime(lot.TradeDate), lot.Symbol, lot.Direction, lot.MatchedQuantity.ToString(CultureInfo.InvariantCulture), FormatNumber(lot.Price), double.IsNaN(lot.MatchedPnl) ? StringResources.Ky() : ValueFormatter.FormatSignedValue(lot.MatchedPnl), lot.Group, lot.Account.Length > 0 ? lot.Account : "—" };
                int[] levels = new int[8]; levels[2] = lot.Direction == "Long" ? 1 : 3;
                levels[5] = ValueFormatter.GetTrendDirection(lot.MatchedPnl); levels[6] = RankOf(lot.Group); levels[7] = 5;
                return MakeRow(cells, levels);
            }
            string[] newCells = new[] { FormatTime(lot.TradeDate), lot.Symbol, lot.Direction, lot.Quantity.ToString(CultureInfo.InvariantCulture), FormatNumber(lot.Price), lot.Group, lot.Account.Length > 0 ? lot.Account : "—", lot.Note };
            int[] newLevels = new int[8]; newLevels[2] = lot.Direction == "Long" ? 1 : 3;
            newLevels[5] = RankOf(lot.Group); newLevels[6] = 5; newLevels[7] = 5;
            return MakeRow(newCells, newLevels);
        }

        private static DateTime RecordDateOf(TradeRecord record) { return record.RecordDate; }

        /// <summary>
        /// Category gets level 1 when it starts with "PX_CONFIRMED" and 3 otherwise. The group
        /// column gets 1 for "CONFIRMED", 5 for two resource-defined group names and 4 for anything
        /// else. An empty symbol shows a dash.
        /// </summary>
        private static KeyValuePair<string[], int[]> TradeRecordRow(TradeRecord record)
        {
            string[] cells = new[] { FormatTime(record.RecordDate), record.RecordAccount, record.RecordCategory, record.RecordNote, record.RecordCount.ToString(System.Globalization.CultureInfo.InvariantCulture), record.RecordSequence.ToString(System.Globalization.CultureInfo.InvariantCulture), FormatNumber(record.RecordAmount), FormatNumber(record.RecordFee), record.RecordGroup, record.RecordVenue, record.RecordSymbol.Length > 0 ? record.RecordSymbol : "—" };
            int[] levels = new int[11]; levels[2] = record.RecordCategory.StartsWith("PX_CONFIRMED") ? 1 : 3;
            levels[8] = ((record.RecordGroup == "CONFIRMED") ? 1 : ((record.RecordGroup == StringResources.BPP() || record.RecordGroup == StringResources.BPp()) ? 5 : 4));
            levels[9] = RankOf(record.RecordVenue); levels[10] = 5;
            return MakeRow(cells, levels);
        }

        private static System.DateTime LogTimeOf(LogRecord log) { return log.Timestamp; }

        /// <summary>
        /// Unlike the other row builders, the timestamp is formatted directly rather than through
        /// FormatTime, so DateTime.MinValue prints as "00:00:00.000" instead of a dash. Columns 1
        /// and 3 get fixed levels 4 and 5.
        /// </summary>
        private static System.Collections.Generic.KeyValuePair<string[], int[]> LogRecordRow(LogRecord log)
        {
            string[] cells = new[] { log.Timestamp.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture), log.Category, log.Message, log.Detail, log.Extra };
            int[] levels = new int[5]; levels[1] = 4;
            levels[3] = 5;
            return MakeRow(cells, levels);
        }
    }
}
