/*
 * Builds and drives a tabbed control window. An emergency-stop header is docked at the top, a
 * status bar at the bottom, and a tab control fills the rest with twelve tabs, each backed by a
 * panel or view object. A 250 ms timer calls PollChanges, which re-renders through SetBusyState
 * when the command tracker, scan monitor or update manager reports something new, and at least
 * once per second in any case. SetBusyState blocks re-entry and hands the refresh to whichever tab
 * is selected. Tab header styling lives in six parallel lists indexed by tab position. Window
 * size, position and selected tab are loaded in the constructor and saved on closing.
 * RunLicenseActivation runs a confirm-then-execute close-all flow whose outcome is shown in the
 * status bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AccountBridge;
using AccountsView;
using Analysis;
using App.Guard;
using App.Protection;
using Licensing;
using Licensing2;
using Runtime;
using Trading;
using VelneFenLib;
using VelneFenLib.Auto;
using DockPanel = System.Windows.Controls.DockPanel;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using Path = System.IO.Path;
using TabControl = System.Windows.Controls.TabControl;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;
using StringResources = Resources.StringResources;
using LicenseManager = Licensing2.LicenseManager;

namespace App.Settings {
    /// <summary>
    /// Main suite window built on ScSuiteWindowBase. Its brushes, StatusText, RefreshTimer,
    /// RunSafely and ShowMessage come from the base class.
    /// </summary>
    public class SettingsWindow : ScSuiteWindowBase {
        /// <summary>
        /// Sizing inputs for OpenView and AddTab. TabFontSize scales the per-character width units,
        /// BaseWidth is the padding on each side of a header, TabPadding is extra width added to
        /// the TabItem, and IndicatorWidth is room for a status dot in front of a label.
        /// </summary>
        internal const double TabFontSize = 12.5;
        internal const double BaseWidth = 16;
        internal const double TabPadding = 6;
        internal const double IndicatorWidth = 17;
        readonly TabControl tabControl = new TabControl();
        /// <summary>
        /// tabItems and tabKeys, together with innerBorders, outerBorders, tabLabels and tabHovered
        /// further down, are appended together in AddTab. The same index therefore always refers to
        /// the same tab in all six lists.
        /// </summary>
        readonly List<TabItem> tabItems = new List<TabItem>();
        readonly List<string> tabKeys = new List<string>();
        readonly TabView autoView, mceView, nqView;
        readonly AccountsPanel accountsPanel;
        readonly LicenseView licenseView;
        readonly AccountPanel accountPanel;
        readonly AccountRiskPanel accountRiskPanel;
        readonly StrategyEditor strategyEditor;
        readonly SettingsTabView settingsTabView;
        /// <summary>
        /// Stays null if EngineWindowHost's constructor threw. Every use checks for null first.
        /// </summary>
        readonly EngineWindowHost engineHost;
        readonly WorkspacePanel workspacePanel;
        readonly UpdateStatusView updateStatusView;
        readonly EmergencyStopPanel emergencyStopPanel;
        /// <summary>
        /// Current instrument or family filter. It can be replaced by the saved layout name,
        /// ResolveView, ApplyMainFilter or NextSymbolPicker during a render.
        /// </summary>
        string mainFilter = StringResources.Yd();
        /// <summary>
        /// Values seen at the previous poll or render. PollChanges compares against them to decide
        /// whether a render is needed.
        /// </summary>
        long lastChangeSeq = -1, lastScanDuration = -1, lastUpdateSeq = -1;
        string lastTab = StringResources.B();
        /// <summary>
        /// MinValue makes the first PollChanges count as a heartbeat, so the first timer tick
        /// always renders.
        /// </summary>
        DateTime lastPollUtc = DateTime.MinValue;
        /// <summary>
        /// Outcome text from the last close-all attempt. When it is not empty, RenderCore shows it
        /// in the status bar with the warning brush.
        /// </summary>
        string closeAllText = StringResources.B();
        internal volatile bool isLoaded;
        internal readonly DateTime startedUtc = DateTime.UtcNow;
        readonly List<System.Windows.Controls.Border> innerBorders = new List<System.Windows.Controls.Border>();
        readonly List<System.Windows.Controls.Border> outerBorders = new List<System.Windows.Controls.Border>();
        readonly List<System.Windows.Controls.TextBlock> tabLabels = new List<System.Windows.Controls.TextBlock>();
        readonly List<bool> tabHovered = new List<bool>();
        /// <summary>
        /// Starts at -2, a value SelectedIndex never takes, so the first SyncSelection restyles
        /// every tab even when nothing is selected (-1).
        /// </summary>
        int lastSelectedIndex = -2;
        TextBlock licenseDot;
        TextBlock autoDot;
        /// <summary>
        /// Null when the engine host failed to construct.
        /// </summary>
        internal CopierPanel Replicador => engineHost == null ? (CopierPanel)null : engineHost.Engine;

        /// <summary>
        /// The order matters. SelectedIndex is set and SyncSelection run before SelectionChanged is
        /// subscribed, so the initial selection styles the tabs without starting a render through
        /// OnSelectionChanged. The timer starts only after every panel exists.
        /// </summary>
        public SettingsWindow() {
            ScSuiteUi.TraceEvent(StringResources.CbT(), StringResources.B());
            Loaded += OnLoaded;
            Caption = StringResources.BfI();
            WindowPlacement placement = LoadPlacement();
            Width = placement.Width;
            Height = placement.Height;
            // A NaN Left or Top means no saved position, so the default startup location is kept.
            if (!double.IsNaN(placement.Left) && !double.IsNaN(placement.Top)) {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = placement.Left;
                Top = placement.Top;
            }
            // IsPinned is what SavePlacement writes for a maximized window.
            if (placement.IsPinned) WindowState = WindowState.Maximized;
            // If the layout lookup fails, the default filter is kept.
            try {
                string layoutFilter = ScSuiteUi.Layout.LayoutName;
                if (!string.IsNullOrEmpty(layoutFilter)) mainFilter = layoutFilter;
            } catch { }

            // Children are added top header first, then the bottom status bar, then the tab
            // control last, so LastChildFill gives the tabs all the remaining space.
            DockPanel root = new DockPanel {
                Background = BackdropBrush,
                LastChildFill = true
            };

            emergencyStopPanel = new EmergencyStopPanel(this);
            DockPanel.SetDock(emergencyStopPanel.HeaderBorder, Dock.Top);
            root.Children.Add(emergencyStopPanel.HeaderBorder);

            Border statusBar = new Border {
                Background = HeaderBrush,
                BorderBrush = CardEdgeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 4, 12, 4)
            };
            StatusText = new TextBlock { Foreground = SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Text = StringResources.Cbt(), FontSize = 11 };
            statusBar.Child = StatusText;
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(statusBar);

            tabControl.Background = BackdropBrush;
            tabControl.Margin = new Thickness(6, 4, 6, 4);

            accountsPanel = new AccountsPanel(this);
            autoView = new TabView(this, ScSuiteModule.Auto, null);
            mceView = new TabView(this, ScSuiteModule.MCEPro, null);
            nqView = new TabView(this, ScSuiteModule.NQ, null);
            // A failure here does not stop the window from opening. The message goes into
            // LastError and the engine tab shows a message panel instead (see the AddTab call for
            // that tab).
            try {
                engineHost = new EngineWindowHost(this);
            } catch (Exception ex) {
                engineHost = null;
                LastError = ex.Message;
            }
            licenseView = new LicenseView(this);
            strategyEditor = new StrategyEditor(this);
            accountPanel = new AccountPanel(this);
            accountRiskPanel = new AccountRiskPanel(this);
            settingsTabView = new SettingsTabView(this);
            workspacePanel = new WorkspacePanel(this);
            updateStatusView = new UpdateStatusView(this);

            AddTab(StringResources.acg(), accountsPanel.Root);
            AddTab(StringResources.TL(), autoView.RootPanel);
            AddTab(StringResources.NZ(), mceView.RootPanel);
            AddTab(StringResources.CF(), nqView.RootPanel);
            AddTab(StringResources.Yp(), engineHost != null ? engineHost.Root : BuildMessagePanel(StringResources.Yp(), StringResources.CbU(), LastError));
            AddTab(StringResources.um(), strategyEditor.Root);
            AddTab(StringResources.BGc(), accountPanel.Root);
            AddTab(StringResources.BGD(), accountRiskPanel.Root);
            AddTab(StringResources.XO(), licenseView.Root);
            AddTab(StringResources.YQ(), settingsTabView.Root);
            AddTab(StringResources.BfT(), workspacePanel.Root);
            AddTab(StringResources.BGd(), updateStatusView.Root);

            // Clamps the saved tab slot into range. With 12 tabs, a saved 15 becomes 11 and a
            // saved -3 becomes 0.
            tabControl.SelectedIndex = Math.Max(0, Math.Min(tabItems.Count - 1, placement.Slot));
            SyncSelection();
            tabControl.SelectionChanged += OnSelectionChanged;
            root.Children.Add(tabControl);

            Content = root;

            ResourceInjector.ApplyTheme(this);
            Closing += OnClosing;
            Closed += OnClosed;
            // The timer ticks every 250 ms. PollChanges limits its heavier heartbeat work to once
            // per second.
            RefreshTimer.Interval = TimeSpan.FromMilliseconds(250);
            RefreshTimer.Tick += OnTimerTick;
            RefreshTimer.Start();
            // The first render runs through RunSafely, like every timer-driven render.
            RunSafely(InitialRender);
            ScSuiteUi.TraceEvent(StringResources.Cbu(), StringResources.B());
        }

        /// <summary>
        /// Estimates header text width in pixels. Each character adds width units: 0.92 for M or W,
        /// 0.32 for a space, 0.34 for I, and 0.74 for anything else. The total is multiplied by the
        /// font size, then 2*BaseWidth+2 = 34 is added and the result rounded up. For a
        /// four-character word with no special letters: 4*0.74 = 2.96, 2.96*12.5 = 37, 37+34 = 71.
        /// Null text gives 34.
        /// </summary>
        static internal double OpenView(string text) {
            double units = 0;
            string value = text ?? StringResources.B();
            for (int index = 0; index < value.Length; index++) {
                char ch = value[index];
                units += ch == 'M' || ch == 'W' ? 0.92 : ch == ' ' ? 0.32 : ch == 'I' ? 0.34 : 0.74;
            }
            return Math.Ceiling(units * TabFontSize + (2 * BaseWidth + 2));
        }

        /// <summary>
        /// Counts Auto-module sessions whose report has IsApproved equal to true. A null session,
        /// report or flag is not counted. If enumeration throws, the count reached so far is
        /// returned.
        /// </summary>
        internal static int CountActiveLicenses() {
            int count = 0;
            try {
                foreach (ScanSession session in CommandTracker.GetSnapshots(ScSuiteModule.Auto)) if (session != null && session.Report != null && session.Report.IsApproved == true) count++;
            } catch { }
            return count;
        }

        /// <summary>
        /// Shows the Auto tab's dot only when the count is positive. The tooltip changes between a
        /// singular and a plural suffix at exactly one. Properties are assigned only when the value
        /// differs, so the 250 ms renders do not reset them every time.
        /// </summary>
        void UpdateAutoDot() {
            if (autoDot == null) return;
            int count = CountActiveLicenses();
            Visibility visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (autoDot.Visibility != visibility) autoDot.Visibility = visibility;
            string tip = count > 0 ? StringResources.CbV() + count + (count == 1 ? StringResources.CbW() : StringResources.Cbv()) : null;
            if (!Equals(autoDot.ToolTip, tip)) autoDot.ToolTip = tip;
        }

        internal bool T_AutoDot => autoDot != null && autoDot.Visibility == Visibility.Visible;

        /// <summary>
        /// Colours the license dot by the banner level of the current license status and puts the
        /// banner text on the license tab's tooltip. The tab is found by its key, so this does
        /// nothing if that key is absent.
        /// </summary>
        void UpdateLicenseDot() {
            if (licenseDot == null) return;
            LicenseRecord record = LicenseManager.GetStatus();
            int level = LicenseBanner.GetBannerLevel(record);
            Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
            if (!ReferenceEquals(licenseDot.Foreground, brush)) licenseDot.Foreground = brush;

            string tip = LicenseBanner.BuildBanner(record, DateTime.UtcNow) + StringResources.Cbw();
            int licenseIndex = tabKeys.IndexOf(StringResources.XO());
            if (licenseIndex >= 0 && !Equals(tabItems[licenseIndex].ToolTip, tip)) tabItems[licenseIndex].ToolTip = tip;
        }

        /// <summary>
        /// Reports the dot colour as a code: -1 when there is no dot, 1 positive, 2 warning, 3
        /// negative, 5 disabled, 0 for any other brush. It compares brush instances by reference,
        /// so only those exact brush objects match.
        /// </summary>
        internal int T_LicenseDotColor => licenseDot == null ? -1 :
            ReferenceEquals(licenseDot.Foreground, PositiveBrush) ? 1 : ReferenceEquals(licenseDot.Foreground, WarningBrush) ? 2 :
            ReferenceEquals(licenseDot.Foreground, NegativeBrush) ? 3 : ReferenceEquals(licenseDot.Foreground, DisabledBrush) ? 5 : 0;

        /// <summary>
        /// Builds one tab header as a label, with a dot in front of it for the license and Auto
        /// tabs. The label sits inside an inner border with rounded bottom corners, which sits
        /// inside an outer border with a 2 px top stripe. The header's minimum width comes from
        /// OpenView plus IndicatorWidth when a dot is present. The TabItem adds TabPadding on top
        /// of that.
        /// </summary>
        void AddTab(string key, UIElement content) {
            TextBlock label = new TextBlock {
                Text = key, FontWeight = FontWeights.SemiBold, FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.NoWrap
            };
            double minWidth = OpenView(key);
            UIElement header = label;
            if (key == StringResources.XO()) {
                licenseDot = new TextBlock {
                    Text = StringResources.BNH(), FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0), Foreground = DisabledBrush
                };
                StackPanel licensePanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                licensePanel.Children.Add(licenseDot);
                licensePanel.Children.Add(label);
                header = licensePanel;
                minWidth += IndicatorWidth;
            }
            if (key == StringResources.TL()) {
                StackPanel autoPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                autoDot = new TextBlock {
                    Text = StringResources.BNH(), FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0), Foreground = PositiveBrush, Visibility = Visibility.Collapsed
                };
                autoPanel.Children.Add(autoDot);
                autoPanel.Children.Add(label);
                header = autoPanel;
                minWidth += IndicatorWidth;
            }
            System.Windows.Controls.Border inner = new Border {
                Child = header, Padding = new Thickness(16, 6, 16, 6),
                CornerRadius = new CornerRadius(0, 0, 4, 4), BorderThickness = new Thickness(1, 0, 1, 1), MinWidth = minWidth,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            System.Windows.Controls.Border outer = new Border {
                Child = inner, BorderThickness = new Thickness(0, 2, 0, 0), CornerRadius = new CornerRadius(4, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            TabItem item = new TabItem {
                Header = outer, Content = content, MinWidth = minWidth + TabPadding, MaxWidth = double.PositiveInfinity, Padding = new Thickness(0),
                Margin = new Thickness(1, 0, 1, 0), Background = Theme.TransparentBrush, BorderBrush = Theme.TransparentBrush, BorderThickness = new Thickness(0),
                ToolTip = key + StringResources.CbX()
            };
            // The index is captured before any list grows, so the hover closures point at this
            // tab's slot. All six parallel lists must be appended below in the same call to keep
            // that index valid.
            int index = tabItems.Count;
            outer.MouseEnter += (sender, e) => RunSafely(() => { tabHovered[index] = true; ApplyTabStyle(index); });
            outer.MouseLeave += (sender, e) => RunSafely(() => { tabHovered[index] = false; ApplyTabStyle(index); });
            tabItems.Add(item);
            tabKeys.Add(key);
            tabControl.Items.Add(item);
            innerBorders.Add(inner);
            outerBorders.Add(outer);
            tabLabels.Add(label);
            tabHovered.Add(false);
        }

        /// <summary>
        /// Restyles every tab only when the selected index has changed since the last call.
        /// Otherwise each render would repeat the work.
        /// </summary>
        void SyncSelection() {
            int selected = tabControl.SelectedIndex;
            if (selected == lastSelectedIndex) return;
            lastSelectedIndex = selected;
            for (int index = 0; index < innerBorders.Count; index++) ApplyTabStyle(index);
        }

        /// <summary>
        /// Returns the tab's state string from GetTabState, not a brush.
        /// </summary>
        internal string GetLevelBrush(int index) => GetTabState(index);
        /// <summary>
        /// Precedence is disabled, then selected, then hovered, then normal. A disabled tab never
        /// shows as selected, and a selected tab ignores hover.
        /// </summary>
        string GetTabState(int index) {
            if (!tabItems[index].IsEnabled) return StringResources.Cbx();
            if (index == tabControl.SelectedIndex) return StringResources.cI();
            if (tabHovered[index]) return StringResources.BNe();
            return StringResources.Fd();
        }

        /// <summary>
        /// Indices outside the lists are ignored. The selected state is the only one that uses a
        /// bold label.
        /// </summary>
        void ApplyTabStyle(int index) {
            if (index < 0 || index >= innerBorders.Count) return;
            Border inner = innerBorders[index], outer = outerBorders[index];
            System.Windows.Controls.TextBlock label = tabLabels[index];
            string state = GetTabState(index);
            if (state == StringResources.cI()) {
                inner.Background = Theme.HoverBrush;
                inner.BorderBrush = Theme.SelectedBrush;
                outer.BorderBrush = Theme.MutedBrush;
                label.Foreground = Theme.WhiteBrush;
                label.FontWeight = FontWeights.Bold;
            } else if (state == StringResources.BNe()) {
                inner.Background = Theme.DarkBrush;
                inner.BorderBrush = Theme.PanelBrush;
                outer.BorderBrush = Theme.BorderBrush;
                label.Foreground = Theme.AccentBrush;
                label.FontWeight = FontWeights.SemiBold;
            } else if (state == StringResources.Cbx()) {
                inner.Background = Theme.BackgroundBrush;
                inner.BorderBrush = Theme.PanelBrush;
                outer.BorderBrush = Theme.TransparentBrush;
                label.Foreground = Theme.ForegroundBrush;
                label.FontWeight = FontWeights.SemiBold;
            } else {
                inner.Background = Theme.BackgroundBrush;
                inner.BorderBrush = Theme.PanelBrush;
                outer.BorderBrush = Theme.TransparentBrush;
                label.Foreground = Theme.TextBrush;
                label.FontWeight = FontWeights.SemiBold;
            }
        }

        /// <summary>
        /// Unlike ApplyTabStyle, there is no range check here. An index outside tabHovered throws
        /// from the list indexer.
        /// </summary>
        internal void SetTabHighlighted(int index, bool hovered) {
            tabHovered[index] = hovered;
            ApplyTabStyle(index);
        }

        /// <summary>
        /// True only when the tab is both in the selected state and actually carries the three
        /// selected-state brush instances. This checks that ApplyTabStyle ran, not just that the
        /// tab is selected.
        /// </summary>
        internal bool IsTabStyled(int index) =>
            index >= 0 && index < innerBorders.Count && GetTabState(index) == StringResources.cI() &&
            ReferenceEquals(innerBorders[index].Background, Theme.HoverBrush) &&
            ReferenceEquals(outerBorders[index].BorderBrush, Theme.MutedBrush) &&
            ReferenceEquals(tabLabels[index].Foreground, Theme.WhiteBrush);

        /// <summary>
        /// Returns 0 for any index outside the tab list.
        /// </summary>
        internal double GetTabMinWidth(int index) => index < 0 || index >= tabItems.Count ? 0 : tabItems[index].MinWidth;

        /// <summary>
        /// A tab counts as not empty only when its header is an outer Border holding an inner
        /// Border whose child is a TextBlock, or a StackPanel containing nothing but TextBlocks.
        /// The dotted headers qualify because their dots are TextBlocks too.
        /// </summary>
        internal bool IsTabEmpty(int index) {
            if (index < 0 || index >= tabItems.Count) return true;
            Border outer = tabItems[index].Header as Border;
            Border inner = outer?.Child as Border;
            if (inner == null) return true;
            if (inner.Child is TextBlock) return false;
            StackPanel panel = inner.Child as StackPanel;
            if (panel == null) return true;
            foreach (UIElement child in panel.Children) if (!(child is TextBlock)) return true;
            return false;
        }

        /// <summary>
        /// Falls back to the default resource value whenever mainFilter is null or empty.
        /// </summary>
        internal override string Instrument => !string.IsNullOrEmpty(mainFilter) ? mainFilter : StringResources.Yd();

        /// <summary>
        /// Null or empty filters are ignored, so the current filter survives.
        /// </summary>
        internal void ResolveView(string filter) {
            if (!string.IsNullOrEmpty(filter)) mainFilter = filter;
        }

        /// <summary>
        /// Returns null, empty, empty-key and existing family-key filters unchanged. Any other
        /// filter is resolved to a known family and converted to its key, and the mapping is
        /// traced.
        /// </summary>
        internal static string NormalizeFilter(string filter) {
            if (string.IsNullOrEmpty(filter) || FamilyCatalog.IsEmptyKey(filter) || FamilyCatalog.IsFamilyKey(filter)) return filter;
            string key = FamilyCatalog.ToFamilyKey(FamilyCatalog.ResolveKnownFamily(filter));
            ScSuiteUi.TraceEvent(StringResources.CbY(), filter + StringResources.Ee() + FamilyCatalog.ToDisplayFamily(key));
            return key;
        }

        /// <summary>
        /// Converts the filter to a family key, announces it, and forces a render.
        /// </summary>
        internal void ApplyMainFilter(string filter) {
            mainFilter = FamilyCatalog.ToFamilyKey(filter);
            ScSuiteUi.MainFilterChanged(mainFilter);
            SetBusyState(true);
        }

        /// <summary>
        /// Asks for confirmation only when an engine host exists, its engine is on, and at most one
        /// host is registered. Every other case closes without asking.
        /// </summary>
        bool ConfirmClose() {
            if (engineHost == null || !engineHost.EngineOn || ScSuiteUi.ReplicadorHosts > 1) return true;
            return ShowMessage(StringResources.Cby(), MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Close-all flow. If earlier activations are still pending, it only reports them. If no
        /// steps produce actions, it describes the steps and stops. Otherwise it asks twice and
        /// executes only after two Yes answers. Every exit stores a status in closeAllText and
        /// forces a render so the status bar shows it at once.
        /// </summary>
        internal void RunLicenseActivation() {
            DateTime now = DateTime.UtcNow;
            string pending = ActivationTracker.BuildStatusMessage(now, id => CommandTracker.GetResult(id)?.Status);
            if (pending != null) {
                closeAllText = StringResources.CbZ() + pending + StringResources.Cbz();
                TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.aEu(), StringResources.CCA() + pending + StringResources.aN());
                SetBusyState(true);
                return;
            }
            // If reading the engine state throws, the engine is treated as off.
            bool engineOn = false; try { engineOn = MarketDataCache.Engine.Active; } catch { }
            var steps = EmergencyCloser.BuildCloseSteps(CommandTracker.GetSnapshots(null), engineOn);
            if (EmergencyCloser.CountActions(steps) == 0) {
                closeAllText = StringResources.CCa() + EmergencyCloser.DescribeSteps(steps);
                ShowMessage(closeAllText, MessageBoxButton.OK);
                SetBusyState(true);
                return;
            }
            if (ShowMessage(EmergencyCloser.BuildCloseMessage(steps), MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                closeAllText = StringResources.CCB();
                TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.aEt(), StringResources.CCb());
                SetBusyState(true);
                return;
            }
            if (ShowMessage(StringResources.CCC(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                closeAllText = StringResources.CCc();
                TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.aEt(), StringResources.CCD());
                SetBusyState(true);
                return;
            }
            // The callbacks submit one command per order id and kind, and flatten and stop the
            // engine when a step needs it. The result carries succeeded, failed and skipped
            // counts, order ids and messages.
            var result = EmergencyCloser.ExecuteCloseSteps(steps, (id, kind) => CommandTracker.Submit(id, kind, null, StringResources.CCg()), () => MarketDataCache.Engine.FlattenAndStopAsync());
            // Stores the submitted order ids with the current time in ActivationTracker.
            ActivationTracker.RecordActivation(DateTime.UtcNow, result.orderIds);
            // A failure prefix appears only when failed > 0, and the failed and skipped segments
            // appear only when their counts are positive. Then all result messages are appended.
            // For example, 3 succeeded, 0 failed and 1 skipped gives the success count, the
            // skipped count and the messages.
            closeAllText = (result.failed > 0 ? StringResources.BeS() : StringResources.B()) + StringResources.CCd() + result.succeeded + StringResources.CCE() + (result.failed > 0 ? StringResources.a() + result.failed + StringResources.CCe() : StringResources.B()) + (result.skipped > 0 ? StringResources.a() + result.skipped + StringResources.CCF() : StringResources.B()) + StringResources.a() + string.Join(StringResources.a(), result.messages.ToArray());
            foreach (string message in result.messages) TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.aEt(), message);
            SetBusyState(true);
        }

        internal string CloseAllText => closeAllText;

        /// <summary>
        /// Starts from a default placement, replaces it with the saved file if that exists and
        /// parses, then fits it into the virtual screen. A failure in either step keeps the
        /// placement from before that step.
        /// </summary>
        static WindowPlacement LoadPlacement() {
            WindowPlacement placement = new WindowPlacement();
            try {
                string path = ScSuiteUi.PlacementFile;
                if (File.Exists(path)) placement = WindowPlacement.Parse(File.ReadAllText(path));
            } catch { }
            try {
                placement = placement.FitInto(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            } catch { }
            return placement;
        }

        /// <summary>
        /// When maximized or minimized, RestoreBounds supplies the normal-window rectangle, so
        /// reopening restores a sensible size and then maximizes through IsPinned. A NaN Width or
        /// Height (auto-sized) falls back to the actual rendered size. The slot is clamped to at
        /// least 0. Any IO error is swallowed.
        /// </summary>
        internal void SavePlacement() {
            try {
                bool maximized = WindowState == WindowState.Maximized;
                Rect restore = RestoreBounds;
                WindowPlacement placement = new WindowPlacement { IsPinned = maximized, Slot = Math.Max(0, tabControl.SelectedIndex) };
                if (maximized && !restore.IsEmpty) {
                    placement.Left = restore.Left; placement.Top = restore.Top; placement.Width = restore.Width; placement.Height = restore.Height;
                } else {
                    placement.Left = Left; placement.Top = Top;
                    placement.Width = double.IsNaN(Width) ? ActualWidth : Width;
                    placement.Height = double.IsNaN(Height) ? ActualHeight : Height;
                }
                if (WindowState == WindowState.Minimized && !restore.IsEmpty) {
                    placement.Left = restore.Left; placement.Top = restore.Top; placement.Width = restore.Width; placement.Height = restore.Height;
                }
                string path = ScSuiteUi.PlacementFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, placement.Serialize());
            } catch { }
        }

        internal void OpenViewFor(string tabKey, string sessionId) { OpenSuiteWindow(tabKey, sessionId, null); }

        /// <summary>
        /// Restores and activates the window, then resolves the target tab. A session id switches
        /// the filter to the session's product family when the current filter does not match, and
        /// selects the session's card. Auto and MCEPro sessions use their own views and any other
        /// module uses the NQ view. When the tab key is null or unknown, the session's view tab is
        /// used instead. Opening the license tab also acknowledges it.
        /// </summary>
        internal void OpenSuiteWindow(string tabKey, string sessionId, string filter) {
            RunSafely(() => {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                tabKey = ScSuiteUi.Canon(tabKey);
                int index = tabKey != null ? tabKeys.IndexOf(tabKey) : -1;
                if (!string.IsNullOrEmpty(filter)) ResolveView(NormalizeFilter(filter));
                if (sessionId != null) {
                    ScanSession session = CommandTracker.GetSnapshot(sessionId);
                    if (session != null) {
                        if (!FamilyCatalog.MatchesFamily(mainFilter, session.Target.Product)) ResolveView(FamilyCatalog.ToFamilyKey(FamilyCatalog.ResolveKnownFamily(session.Target.Product)));
                        var view = session.Target.Module == ScSuiteModule.Auto ? autoView : session.Target.Module == ScSuiteModule.MCEPro ? mceView : nqView;
                        view.SelectCard(sessionId);
                        if (index < 0) index = tabKeys.IndexOf(view.TabName);
                    }
                }
                if (index >= 0) tabControl.SelectedIndex = index;
                if (tabKey == StringResources.XO()) licenseView.Acknowledge();
                SetBusyState(true);
            });
        }

        /// <summary>
        /// A heartbeat is due when at least 1000 ms have passed since the last one. With inline
        /// scanning it also prunes dead entries, publishes license state and requests a scan. A
        /// non-forced render runs on a heartbeat or when the change sequence, scan duration or
        /// update sequence differs from the last seen value. lastChangeSeq itself is updated in
        /// RenderCore, not here.
        /// </summary>
        void PollChanges() {
            DateTime now = DateTime.UtcNow;
            bool heartbeat = (now - lastPollUtc).TotalMilliseconds >= 1000;
            if (heartbeat) {
                lastPollUtc = now;
                if (ScanMonitor.Inline) { CommandTracker.PruneDeadEntries(); LicenseManager.Publish(); ScanMonitor.RequestScan(); }
            }
            long changeSeq = CommandTracker.ChangeSeq;
            var snapshot = ScanMonitor.Snapshot;
            long scanDuration = snapshot != null ? snapshot.Duration : 0L;
            long updateSeq = UpdateManager.Instance.Seq;
            if (changeSeq != lastChangeSeq || heartbeat || scanDuration != lastScanDuration || updateSeq != lastUpdateSeq) {
                lastScanDuration = scanDuration; lastUpdateSeq = updateSeq;
                Stopwatch stopwatch = Stopwatch.StartNew();
                SetBusyState(false);
                ScSuiteUi.UiRender(StringResources.dB(), stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Re-entrancy guard. A SetBusyState call made during a render is dropped, not queued.
        /// </summary>
        bool isRendering;

        /// <summary>
        /// The finally block clears the guard even when RenderCore throws, for example while muted,
        /// so later renders are not blocked.
        /// </summary>
        internal override void SetBusyState(bool force) {
            if (isRendering) return;
            isRendering = true;
            try { RenderCore(force); }
            finally { isRendering = false; }
        }

        /// <summary>
        /// Throws while the base window is muted. Callers go through RunSafely. The steps are: sync
        /// tab styling, possibly move to the next symbol, record the change sequence, refresh the
        /// header and dots, update the status text, then refresh only the selected tab's view.
        /// </summary>
        void RenderCore(bool force) {
            if (ScSuiteWindowBase.IsMuted) throw new InvalidOperationException(StringResources.CCf());
            SyncSelection();
            string next = NextSymbolPicker.PickNextSymbol(mainFilter, AlertSummary.FilterKnownNames(ScSuiteUi.LoadedInstruments()));
            if (next != mainFilter) { mainFilter = next; ScSuiteUi.MainFilterChanged(mainFilter); }
            lastChangeSeq = CommandTracker.ChangeSeq;
            emergencyStopPanel.Refresh(mainFilter, engineHost != null && engineHost.EngineOn);
            UpdateLicenseDot();
            UpdateAutoDot();
            // The status bar is written only when no errors are counted, so an error message shown
            // there is not overwritten.
            if (ErrorCount == 0) {
                StatusText.Text = closeAllText.Length > 0 ? closeAllText : StringResources.Cbt();
                StatusText.Foreground = closeAllText.Length > 0 ? WarningBrush : SecondaryTextBrush;
            }
            string selected = T_SelectedTab;
            // The update check runs once each time the updates tab becomes selected, not on every
            // render while it stays selected.
            if (selected == StringResources.BGd() && lastTab != StringResources.BGd()) updateStatusView.CheckForUpdates();
            lastTab = selected;
            // The engine tab has no case here, so renders do not refresh it.
            switch (selected) {
                case var key when key == StringResources.acg(): accountsPanel.SetVisible(force); break;
                case var key when key == StringResources.TL(): autoView.SetVisible(force); break;
                case var key when key == StringResources.NZ(): mceView.SetVisible(force); break;
                case var key when key == StringResources.CF(): nqView.SetVisible(force); break;
                case var key when key == StringResources.XO(): licenseView.SetVisible(force); break;
                case var key when key == StringResources.um(): strategyEditor.SetVisible(force); break;
                case var key when key == StringResources.BGc(): accountPanel.SetVisible(force); break;
                case var key when key == StringResources.BGD(): accountRiskPanel.SetVisible(force); break;
                case var key when key == StringResources.YQ(): settingsTabView.SetVisible(force); break;
                case var key when key == StringResources.BfT(): workspacePanel.SetVisible(force); break;
                case var key when key == StringResources.BGd(): updateStatusView.SetVisible(force); break;
            }
        }

        internal UpdateStatusView T_Updates => updateStatusView;
        internal int T_TabCount => tabItems.Count;
        /// <summary>
        /// Returns the resource default when nothing is selected or the index is out of range.
        /// </summary>
        internal string T_SelectedTab {
            get { int index = tabControl.SelectedIndex; return index >= 0 && index < tabKeys.Count ? tabKeys[index] : StringResources.B(); }
        }
        /// <summary>
        /// Throws for an index outside the tab list.
        /// </summary>
        internal string GetTabKey(int index) => tabKeys[index];

        /// <summary>
        /// An unknown key gives IndexOf -1, which clears the selection. The sub-tab check compares
        /// the raw key, not the canonical form. Two specific keys also select settings sub-tab 0 or
        /// 1.
        /// </summary>
        internal void SelectTab(string key) {
            tabControl.SelectedIndex = tabKeys.IndexOf(ScSuiteUi.Canon(key));
            if (key == StringResources.YN()) settingsTabView.SelectTab(0);
            else if (key == StringResources.Yn()) settingsTabView.SelectTab(1);
            RunSafely(() => SetBusyState(true));
        }

        internal void RequestRefresh() => RunSafely(PollChanges);
        internal void RequestRender() => RunSafely(() => SetBusyState(true));

        internal TabView T_Auto => autoView;
        internal TabView MceTab => mceView;
        internal TabView NqTab => nqView;
        internal LicenseView LicenseTabAccess => licenseView;
        internal AccountsPanel T_Dash => accountsPanel;
        internal LicenseView T_LicView => licenseView;
        internal SettingsTabView SystemTabAccess => settingsTabView;
        internal WorkspacePanel T_Zona => workspacePanel;
        internal EmergencyStopPanel T_Top => emergencyStopPanel;
        internal string T_Sub => emergencyStopPanel.GetReport();
        internal string T_Status => StatusText.Text;
        internal string T_Logs => settingsTabView.T_Logs;

        internal void SetSystemLogs(string logs) => settingsTabView.SetLogs(logs);
        internal string GetDashboardText() => accountsPanel.GetCaption();
        internal string GetLicenseText() => licenseView.GetSummary();
        internal string GetLogText() => settingsTabView.GetReport();

        /// <summary>
        /// Returns the resource default unless the tab content is a StackPanel. Otherwise it joins
        /// the text of its direct TextBlock children.
        /// </summary>
        internal string GetTabText(int index) {
            if (!(tabItems[index].Content is StackPanel panel)) return StringResources.B();
            List<string> texts = new List<string>();
            foreach (UIElement child in panel.Children) if (child is TextBlock text) texts.Add(text.Text);
            return string.Join(StringResources.CE(), texts.ToArray());
        }
        internal void RequestLicenseRefresh() => RunSafely(licenseView.ConfirmReset);
        internal List<string> GetInstrumentNames() => SuiteGroups.GroupNames(CommandTracker.GetSnapshots(null));

        internal void SetFilterAndRender(string filter) {
            ResolveView(filter);
            RunSafely(() => SetBusyState(true));
        }

        internal void ApplyFilterAsync(string filter) => RunSafely(() => ApplyMainFilter(filter));
        /// <summary>
        /// Calls the base class's OpenView with the message, not this class's static width helper
        /// of the same name.
        /// </summary>
        internal void ReportStatusAsync(string message) => RunSafely(() => base.OpenView(message));
        internal void RequestTabRefresh() => RunSafely(RunLicenseActivation);

        void OnLoaded(object sender, RoutedEventArgs e) { isLoaded = true; ScSuiteUi.TraceEvent(StringResources.CCG(), StringResources.B()); }

        /// <summary>
        /// SelectionChanged is a routed event, so selectors inside tab content bubble it up to
        /// here. Only events raised by the tab control itself restyle the tabs and render.
        /// </summary>
        void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            RunSafely(() => {
                if (e != null && e.OriginalSource != null && !ReferenceEquals(e.OriginalSource, tabControl)) return;
                SyncSelection();
                SetBusyState(true);
            });
        }

        /// <summary>
        /// Closing is cancelled if the user declines while the engine runs, or if the strategy
        /// editor's IsVisible returns false. Placement is saved only after both checks pass. An
        /// exception anywhere leaves e.Cancel as it was set up to that point, so the window may
        /// still close.
        /// </summary>
        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            try {
                if (!ConfirmClose()) { e.Cancel = true; return; }
                if (!strategyEditor.IsVisible()) { e.Cancel = true; return; }
                accountPanel.IsVisible();
                accountRiskPanel.IsVisible();
                SavePlacement();
                if (engineHost != null) engineHost.IsVisible();
            } catch { }
        }

        /// <summary>
        /// Stops the timer so no PollChanges runs against a closed window.
        /// </summary>
        void OnClosed(object sender, EventArgs e) {
            try {
                RefreshTimer.Stop();
                if (engineHost != null) engineHost.Refresh();
            } catch { }
        }

        /// <summary>
        /// Each tick runs PollChanges through RunSafely.
        /// </summary>
        void OnTimerTick(object sender, EventArgs e) => RunSafely(PollChanges);

        /// <summary>
        /// Forced render, used once at the end of the constructor.
        /// </summary>
        void InitialRender() => SetBusyState(true);
    }
}
