/*
 * Builds and refreshes one tab of a WPF suite window. The tab is a scrolling column of cards, one
 * per scan session of the tab's module: Auto, MCEPro, or anything else, which is treated as NQ. A
 * non-null client key narrows the tab to the sections named after that key. Render is the central
 * pass: it pulls session snapshots from CommandTracker, sorts them, settles the selected card and
 * builds a layout key from everything that shapes the tree. It then lets CachedElementFactory
 * decide, through BeginSection and its Rebuilding flag, whether containers are created afresh.
 * Chip handlers first change shared state (collapse dictionaries, open-panel sets, ToggleStore,
 * ModuleListCache, ProtectionState, UserSettings) and then call Render. The internal members
 * expose rendered text and selection, and trigger stored chips by id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Analysis;
using App.Guard;
using App.Protection;
using Licensing2;
using Runtime;
using VelneFenLib;
using Strings = Resources.StringResources;
using CatalogItem = Licensing2.CatalogItem;

namespace AccountsView
{
    /// <summary>
    /// Serves as an IRootHost whose Root is RootPanel. All visible content hangs off that panel: an
    /// optional chip row and a header docked at the top, then a scroll viewer around body that
    /// fills the rest.
    /// </summary>
    internal sealed class TabView : IRootHost
    {
        /// <summary>
        /// Supplies the instrument, the view width and compact flag read by Render, the RunSafely
        /// wrapper every click handler goes through, message boxes, the busy state and OpenViewFor.
        /// </summary>
        private readonly ScSuiteWindowBase host;
        public readonly ScSuiteModule Module;
        /// <summary>
        /// Null means the full module view, with chip row, host line, stats grid, symbol and add-on
        /// panels and Auto commands. Any other value gives a client view: those extras are skipped,
        /// every section starts expanded and only sections whose name equals this key and parses as
        /// a module are shown.
        /// </summary>
        private readonly string clientKeyFilter;
        private readonly TextBlock header;
        /// <summary>
        /// Card id that commands act on. Render keeps it while the id is still among the rendered
        /// cards and otherwise falls back to the first card, or to null when there are none.
        /// </summary>
        private string selectedId;
        /// <summary>
        /// Id of the last submitted CommandEntry. Its result text replaces ackText on the card
        /// named by commandTargetId, and it is cleared whenever the selection is reset or a command
        /// is cancelled or judged redundant.
        /// </summary>
        private string pendingCommandId;
        /// <summary>
        /// Card on which the acknowledgement line is shown. It is set even when no command is
        /// submitted, so a cancel or an "already" message lands under the card whose button was
        /// pressed.
        /// </summary>
        private string commandTargetId;
        private SelectableChip menuClientButton;
        private SelectableChip tutorialButton;
        private SelectableChip emptyClientButton;
        private SelectableChip vistaBeginnerButton;
        private SelectableChip vistaAdvancedButton;
        /// <summary>
        /// Column count and compact flag from the most recent Render, kept only for the T_Cols and
        /// T_Compact getters.
        /// </summary>
        private int lastColumns;
        private bool lastCompact;

        public readonly DockPanel RootPanel = new DockPanel { LastChildFill = true };
        private readonly StackPanel body = new StackPanel();
        /// <summary>
        /// Builds the card tree for body. Its Rebuilding flag decides whether containers are
        /// created, so most construction below produces null when it is false, and AddChild is then
        /// handed a null parent.
        /// </summary>
        private readonly CachedElementFactory elements = new CachedElementFactory();
        /// <summary>
        /// Ids of the rendered session cards in sorted order. SelectIndex and GetLabels index into
        /// this list, and it is rebuilt at the start of every Render.
        /// </summary>
        private readonly List<string> cardIds = new List<string>();
        /// <summary>
        /// Explicit expanded or collapsed choices for sections. The key is the module name,
        /// KeySeparator and the section name. Any entry here beats every default in
        /// IsSectionCollapsed.
        /// </summary>
        private readonly Dictionary<string, bool> sectionCollapse = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Same key shape as sectionCollapse, for the group of prefixed lines inside a section. A
        /// section with no entry counts as collapsed.
        /// </summary>
        private readonly Dictionary<string, bool> prefixedCollapse = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Plain-text mirrors of the selected card and the last command outcome, read through
        /// T_Target, T_Head and AckText. They are rewritten on every Render or command attempt.
        /// </summary>
        private string targetText = Strings.Empty();
        private string headText = Strings.Empty();
        private string ackText = Strings.Empty();
        /// <summary>
        /// Keyed by ScSuiteCommandKind.ToString(). It is filled for the selected session at the end
        /// of Render and cleared on every pass, so a kind missing from it reads as disabled.
        /// </summary>
        private readonly Dictionary<string, bool> commandEnabled = new Dictionary<string, bool>();
        /// <summary>
        /// Host chip of each card, keyed by card id. Entries are overwritten on rebuild and never
        /// removed, so an id from an earlier render can still resolve.
        /// </summary>
        private readonly Dictionary<string, SelectableChip> hostChips = new Dictionary<string, SelectableChip>(StringComparer.Ordinal);
        /// <summary>
        /// Account groups used to describe each card's host. A client view uses an empty list, so
        /// its cards always fall to the no-host text.
        /// </summary>
        private List<AccountGroup> hosts = new List<AccountGroup>();
        /// <summary>
        /// Current MCE view mode. Render sets it from VistaState only for full MCEPro views; every
        /// other view, including MCE client views, forces AVANZADO.
        /// </summary>
        private ScMceVista mceVista = ScMceVista.AVANZADO;
        /// <summary>
        /// Card ids whose symbol panel is open. A chip click adds or removes the id, and Render
        /// both builds the panel and encodes its state into the layout key for these ids.
        /// </summary>
        private readonly HashSet<string> openSymbolPanels = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, SelectableChip> symbolPanelChips = new Dictionary<string, SelectableChip>(StringComparer.Ordinal);
        /// <summary>
        /// Key is the module, KeySeparator, product key, KeySeparator and entry id.
        /// RefreshSubscription and IsSubscribed must build exactly this string to find a chip.
        /// </summary>
        private readonly Dictionary<string, SelectableChip> symbolEntryChips = new Dictionary<string, SelectableChip>(StringComparer.Ordinal);
        /// <summary>
        /// Card ids with an open add-on panel. Only MCEPro cards ever show the add-on chip that
        /// fills this set.
        /// </summary>
        private readonly HashSet<string> openAddOnPanels = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, SelectableChip> addOnPanelChips = new Dictionary<string, SelectableChip>(StringComparer.Ordinal);
        private readonly Dictionary<string, SelectableChip> addOnEntryChips = new Dictionary<string, SelectableChip>(StringComparer.Ordinal);
        /// <summary>
        /// UTC time of the last command submitted to each card id. IsRedundant uses it to decide
        /// whether a matching state still counts as redundant.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastCommandTimes = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Sections collapsed by default, one list per module. IsSectionCollapsed consults these
        /// only when the user has made no choice and the view is neither a client view, MCE
        /// beginner mode nor compact.
        /// </summary>
        private static readonly string[] AutoCollapsedSections = { Strings.AutoCollapsedSection1(), Strings.AutoCollapsedSection2(), Strings.AutoCollapsedSection3() };
        private static readonly string[] MceCollapsedSections = { Strings.MceCollapsedSection1(), Strings.MceCollapsedSection2(), Strings.MceCollapsedSection3(), Strings.MceCollapsedSection4(), Strings.KeyDirection(), Strings.MceCollapsedSection5() };
        private static readonly string[] NqCollapsedSections = { Strings.NqCollapsedSection() };

        /// <summary>
        /// A section with no stored choice counts as collapsed, so prefixed lines stay hidden until
        /// the user opens them.
        /// </summary>
        private bool IsPrefixedCollapsed(string section)
        {
            bool collapsed;
            if (prefixedCollapse.TryGetValue(string.Concat(Module, Strings.KeySeparator(), section), out collapsed)) return collapsed;
            return true;
        }

        UIElement IRootHost.Root { get { return RootPanel; } }

        /// <summary>
        /// Auto and MCEPro get their own names and every other module gets the NQ name. The same
        /// fallback is used by PrimarySection, ModuleTitle and the constructor's header switch.
        /// BuildCard also passes this name to OpenViewFor when there is no client key.
        /// </summary>
        public string TabName
        {
            get
            {
                if (Module != ScSuiteModule.Auto)
                {
                    if (Module != ScSuiteModule.MCEPro) return Strings.TabNameNq();
                    return Strings.TabNameMce();
                }
                return Strings.TabNameAuto();
            }
        }

        /// <summary>
        /// Builds the fixed frame of the tab; cards are added later by Render. Docking order
        /// matters: the optional chip row, then the header, are docked to the top, and the scroll
        /// viewer is added last so the DockPanel's LastChildFill gives it the remaining space.
        /// </summary>
        public TabView(ScSuiteWindowBase host, ScSuiteModule module, string clientKeyFilter)
        {
            this.host = host;
            this.Module = module;
            this.clientKeyFilter = clientKeyFilter;
            string moduleHeader;
            switch (module)
            {
                case ScSuiteModule.MCEPro: moduleHeader = Strings.HeaderMce(); break;
                case ScSuiteModule.Auto: moduleHeader = Strings.HeaderAuto(); break;
                default: moduleHeader = Strings.HeaderNq(); break;
            }
            // A client view shows the client key between a prefix and a suffix. Otherwise the
            // module header is used, which falls back to the NQ header for any module that is
            // neither MCEPro nor Auto.
            this.header = new TextBlock
            {
                Text = clientKeyFilter != null ? Strings.ClientHeaderPrefix() + clientKeyFilter + Strings.ClientHeaderSuffix() : moduleHeader,
                Foreground = ScSuiteWindowBase.SecondaryTextBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 6, 12, 0),
                FontSize = 11
            };
            // Only the full module view gets the chip row. In a client view menuClientButton,
            // tutorialButton and both vista buttons stay null.
            if (clientKeyFilter == null)
            {
                DockPanel vistaRow = new DockPanel { LastChildFill = true, Margin = new Thickness(12, 8, 12, 0) };
                StackPanel vistaButtons = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(vistaButtons, Dock.Right);
                vistaRow.Children.Add(vistaButtons);
                // Opens LaunchWindow for this module with no client. The tooltip gains an extra
                // accounts note only when the module is Auto.
                menuClientButton = UiFactory.CreateChip(Strings.ClientChipIcon(), Strings.ClientChipLabel(), SelectableChip.CompactStyle,
                    () => host.RunSafely(() => LaunchWindow.Open(Module, null)),
                    Strings.ClientChipTipPrefix() + SuiteLabels.ModuleName(Module) + Strings.ClientChipTipMiddle() + (Module == ScSuiteModule.Auto ? Strings.AutoAccountsNote() : Strings.Empty()) + Strings.CloseParen());
                vistaButtons.Children.Add(menuClientButton.Frame);
                tutorialButton = UiFactory.CreateChip(Strings.TutorialChipIcon(), Strings.TutorialChipLabel(), SelectableChip.DefaultStyle,
                    () => host.RunSafely(() => GuideWindow.Open(GuideContent.ModuleTopicId(Module))),
                    Strings.TutorialTipPrefix() + SuiteLabels.ModuleName(Module) + Strings.TutorialTipSuffix());
                tutorialButton.Frame.Margin = new Thickness(6, 0, 0, 0);
                vistaButtons.Children.Add(tutorialButton.Frame);
                // The beginner and advanced selector exists only for MCEPro. ScheduleLoad is
                // started here so that later Render calls can read the stored mode through
                // VistaState.GetCurrent.
                if (module == ScSuiteModule.MCEPro)
                {
                    WrapPanel vistaSelector = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                    vistaSelector.Children.Add(new TextBlock
                    {
                        Text = Strings.VistaLabel(),
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = ScSuiteWindowBase.SecondaryTextBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0)
                    });
                    TextBlock vistaBeginner = new TextBlock
                    {
                        Text = Strings.VistaBeginner(),
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.NoWrap
                    };
                    // Both vista chips go through ApplyVista. Which one is marked selected is
                    // decided in Render from mceVista, not here.
                    vistaBeginnerButton = new SelectableChip(vistaBeginner, SelectableChip.CompactStyle,
                        () => host.RunSafely(() => ApplyVista(ScMceVista.PRINCIPIANTE)),
                        Strings.VistaBeginnerTip()).AddLabels(new[] { vistaBeginner });
                    vistaBeginnerButton.Frame.Margin = new Thickness(0, 0, 4, 0);
                    vistaSelector.Children.Add(vistaBeginnerButton.Frame);
                    TextBlock vistaAdvanced = new TextBlock
                    {
                        Text = Strings.VistaAdvanced(),
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.NoWrap
                    };
                    vistaAdvancedButton = new SelectableChip(vistaAdvanced, SelectableChip.CompactStyle,
                        () => host.RunSafely(() => ApplyVista(ScMceVista.AVANZADO)),
                        Strings.VistaAdvancedTip()).AddLabels(new[] { vistaAdvanced });
                    vistaSelector.Children.Add(vistaAdvancedButton.Frame);
                    vistaRow.Children.Add(vistaSelector);
                    VistaState.ScheduleLoad();
                }
                // Docked above the header, which is added next. The DockPanel stacks top-docked
                // children in the order they are added.
                DockPanel.SetDock(vistaRow, Dock.Top);
                RootPanel.Children.Add(vistaRow);
            }
            DockPanel.SetDock(header, Dock.Top);
            RootPanel.Children.Add(header);
            // Added last so LastChildFill gives the scroll viewer around body all remaining space.
            RootPanel.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(body));
        }

        public string SelectedId { get { return selectedId; } }

        /// <summary>
        /// Triggers the client chip created in the constructor's full-view branch.
        /// </summary>
        internal void Refresh2()
        {
            menuClientButton.SimulateClick();
        }

        /// <summary>
        /// emptyClientButton exists only after an empty-state render in which nothing is pending or
        /// uncovered, so the null check makes this a no-op before then.
        /// </summary>
        internal void RefreshRun()
        {
            if (emptyClientButton != null) emptyClientButton.SimulateClick();
        }

        /// <summary>
        /// True only in a full view whose tutorial chip Render has left visible, which follows
        /// GuideContent.ContextVisible.
        /// </summary>
        internal bool T_TutVisible
        {
            get { return tutorialButton != null && tutorialButton.Frame.Visibility == Visibility.Visible; }
        }

        internal void RefreshCompact()
        {
            if (tutorialButton != null) tutorialButton.SimulateClick();
        }

        /// <summary>
        /// Unknown card ids are ignored. Chips are registered only while building full-view cards.
        /// </summary>
        internal void RefreshHost(string cardId)
        {
            SelectableChip chip;
            if (hostChips.TryGetValue(cardId, out chip)) chip.SimulateClick();
        }

        /// <summary>
        /// Stores the id without rendering. The next Render keeps it only if a card with that id is
        /// still present, and otherwise selects the first card.
        /// </summary>
        public void SelectCard(string cardId)
        {
            selectedId = cardId;
        }

        /// <summary>
        /// The view reports itself as always visible, and Refresh has no effect; redraws go through
        /// Render.
        /// </summary>
        public bool IsVisible() { return true; }

        public void Refresh() { }

        /// <summary>
        /// Re-renders whatever the flag value is; the parameter is not read.
        /// </summary>
        public void SetVisible(bool visible)
        {
            Render();
        }

        /// <summary>
        /// In compact mode this is the one section left expanded by default in each module. The
        /// Auto and MCEPro names are checked, and every other module uses the NQ name.
        /// </summary>
        private static string PrimarySection(ScSuiteModule module)
        {
            switch (module)
            {
                case ScSuiteModule.MCEPro: return Strings.MceMainSection();
                case ScSuiteModule.Auto: return Strings.AutoMainSection();
            }
            return Strings.NqMainSection();
        }

        /// <summary>
        /// The rules are checked in order and the first match wins: a stored user choice, then a
        /// client view (expanded), then MCEPro beginner mode (collapsed), then compact mode
        /// (everything but the primary section collapsed), then the module's default list. NQ
        /// sections whose names start with NqSectionPrefix and sort at or after NqSectionThreshold
        /// are also collapsed. For example, a compact NQ view with no stored choice collapses every
        /// section except NqMainSection.
        /// </summary>
        private bool IsSectionCollapsed(string section, bool compact)
        {
            bool collapsed;
            if (sectionCollapse.TryGetValue(string.Concat(Module, Strings.KeySeparator(), section), out collapsed)) return collapsed;
            if (clientKeyFilter != null) return false;
            if (Module == ScSuiteModule.MCEPro && mceVista == ScMceVista.PRINCIPIANTE) return true;
            if (compact) return section != PrimarySection(Module);
            string[] collapsedSections = Module == ScSuiteModule.Auto ? AutoCollapsedSections : Module == ScSuiteModule.MCEPro ? MceCollapsedSections : NqCollapsedSections;
            if (Array.IndexOf(collapsedSections, section) >= 0) return true;
            // string.CompareTo uses the current culture's ordering, unlike the ordinal StartsWith
            // before it, so which prefixed sections reach the threshold can depend on the culture.
            return Module == ScSuiteModule.NQ && section.StartsWith(Strings.NqSectionPrefix(), StringComparison.Ordinal) && section.CompareTo(Strings.NqSectionThreshold()) >= 0;
        }

        /// <summary>
        /// The raw and debug lines are left out of both the layout key and the rendered section
        /// lists.
        /// </summary>
        private static bool IsDisplayable(ReportLine line)
        {
            return line.Key != Strings.RawLineKey() && line.Key != Strings.DebugLineKey();
        }

        /// <summary>
        /// These keys are already shown in the card's stats grid (State, Signal, Detail and
        /// Position for MCE; Trend, Bias and Level for NQ), so they are skipped in the main
        /// section's line list. A client view has no stats grid and promotes nothing.
        /// </summary>
        private bool IsPromotedLine(string section, ReportLine line)
        {
            if (clientKeyFilter != null) return false;
            if (Module == ScSuiteModule.MCEPro && section == Strings.MceMainSection())
                return line.Key == Strings.LineKeyState() || line.Key == Strings.LineKeySignal() || line.Key == Strings.LineKeyDetail() || line.Key == Strings.LineKeyPosition();
            return Module == ScSuiteModule.NQ && section == Strings.NqMainSection() && (line.Key == Strings.LineKeyTrend() || line.Key == Strings.LineKeyBias() || line.Key == Strings.LineKeyLevel());
        }

        /// <summary>
        /// Sections whose names start with the hidden prefix are dropped in both cases. A null
        /// report yields an empty list, not null.
        /// </summary>
        /// <summary>
        /// The view a section opens in its own window: a section named like a module view (the
        /// key ScSuiteWindowBase turns into a TabView for that section), otherwise none.
        /// </summary>
        private static string FindGroupForKey(string sectionName)
        {
            return SuiteGuard.ParseModule(sectionName).HasValue ? sectionName : null;
        }

        /// <summary>The sections a view opened for one section key shows.</summary>
        private static List<ReportSection> GetPanelsForModule(ScanReport report, string key)
        {
            // When the key does not parse as a module, FindGroupForKey returns null for every
            // section, and nothing matches a non-null key.
            return report.Sections.FindAll(section => FindGroupForKey(section.Name) == key);
        }

        /// <summary>
        /// Keeps the report's section order. Both the layout key and BuildCard iterate this list,
        /// so they see the same sections in the same order.
        /// </summary>
        private List<ReportSection> VisibleSections(ScanReport report)
        {
            List<ReportSection> sections = new List<ReportSection>();
            if (report == null) return sections;
            // The full view copies the report's sections before filtering, and the client view
            // takes only the sections named after its key. Either way, names with the hidden
            // prefix are then dropped.
            foreach (ReportSection section in clientKeyFilter != null ? GetPanelsForModule(report, clientKeyFilter) : new List<ReportSection>(report.Sections))
            {
                if (!section.Name.StartsWith(Strings.HiddenSectionPrefix(), StringComparison.Ordinal)) sections.Add(section);
            }
            return sections;
        }

        /// <summary>
        /// Runs every time state changes. It refreshes the chip row, collects and sorts sessions,
        /// fixes the selection, computes the column layout and builds a key describing the tree's
        /// shape. It then builds the empty-state card or one card per session plus cards for
        /// uncovered and pending rows. Finally it refreshes the plain-text mirrors and the enabled
        /// state of the selected card's commands. Click handlers call it again after changing
        /// state, so it must not depend on state cleared elsewhere.
        /// </summary>
        public void Render()
        {
            string instrument = host.Instrument;
            // Reread on every pass, so a mode saved by ApplyVista, or loaded after ScheduleLoad,
            // takes effect on the next Render.
            mceVista = Module == ScSuiteModule.MCEPro && clientKeyFilter == null ? VistaState.GetCurrent() : ScMceVista.AVANZADO;
            if (vistaBeginnerButton != null)
            {
                vistaBeginnerButton.Selected = mceVista == ScMceVista.PRINCIPIANTE;
                vistaAdvancedButton.Selected = mceVista == ScMceVista.AVANZADO;
            }
            // The tutorial chip follows GuideContent.ContextVisible. Visibility is assigned only
            // when it differs, which avoids a redundant WPF property change on every render.
            if (tutorialButton != null)
            {
                Visibility tutorialVisibility = GuideContent.ContextVisible ? Visibility.Visible : Visibility.Collapsed;
                if (tutorialButton.Frame.Visibility != tutorialVisibility) tutorialButton.Frame.Visibility = tutorialVisibility;
            }
            // Host groups come from ScanMonitor for full views; client views use an empty list.
            hosts = clientKeyFilter == null ? ScanMonitor.Hosts : new List<AccountGroup>();
            List<ScanSession> sessions = SuiteGroups.FilterByModule(CommandTracker.GetSnapshots(Module), Module, instrument);
            // CompareSessions gives a stable order, so a card keeps its position between renders
            // while the set of sessions is unchanged.
            sessions.Sort(CompareSessions);
            cardIds.Clear();
            foreach (ScanSession session in sessions) cardIds.Add(session.Target.Id);
            // When the previous selection has disappeared, its pending command and acknowledgement
            // are dropped so they do not show under another card. A first-time null selection
            // keeps ackText and just takes the first card.
            if (selectedId == null || !cardIds.Contains(selectedId))
            {
                if (selectedId != null)
                {
                    pendingCommandId = null;
                    ackText = Strings.Empty();
                }
                selectedId = cardIds.Count > 0 ? cardIds[0] : null;
            }
            // Worked example: a ViewWidth of 1234 gives a width of 1200. If ClampSizeClass returns
            // 3 columns, each is 400 wide and the sections use GetSizeClass(370); compact mode
            // forces one section column. The session count passed in is at least 1 even when there
            // are no sessions.
            double width = Math.Max(0, host.ViewWidth - 34);
            bool compact = host.Compact;
            int columns = LayoutMetrics.ClampSizeClass(width, Math.Max(1, sessions.Count));
            lastColumns = columns;
            lastCompact = compact;
            double columnWidth = columns > 0 ? width / columns : width;
            int sectionColumns = compact ? 1 : LayoutMetrics.GetSizeClass(columnWidth - 30);
            Visibility headerVisibility = compact ? Visibility.Collapsed : Visibility.Visible;
            // The module header is hidden in compact mode. As with the tutorial chip, Visibility
            // is written only when it changes.
            if (header.Visibility != headerVisibility) header.Visibility = headerVisibility;
            // The key lists what determines the tree's structure: column counts, the compact flag,
            // the vista mode, uncovered and pending rows, open panels and their state, card ids,
            // report presence, which sections are open, and which line keys are shown. Line values
            // are not included, so a change in values alone leaves the key unchanged.
            StringBuilder key = new StringBuilder(Strings.RenderKeyPrefix()).Append(columns).Append('|').Append(sectionColumns).Append(compact ? Strings.YesFlag() : Strings.Empty()).Append(Strings.VistaKeyPrefix()).Append(mceVista);
            // Only Auto has uncovered rows: chart tools not covered by any Auto session, kept when
            // they match the instrument's family directly or after ResolveKnownFamily.
            List<SourceEntry> uncovered = Module == ScSuiteModule.Auto ? SuiteGuard.SelectUncoveredRows(ScanMonitor.ChartTools, CommandTracker.GetSnapshots(ScSuiteModule.Auto)) : new List<SourceEntry>();
            uncovered = uncovered.FindAll(entry => FamilyCatalog.MatchesFamily(instrument, entry.Label) || FamilyCatalog.ExtractFamily(instrument) == FamilyCatalog.ResolveKnownFamily(entry.Label));
            foreach (SourceEntry entry in uncovered)
                key.Append(Strings.UncoveredKeyPrefix()).Append(entry.Label).Append(entry.Kind);
            // Pending rows also exist only for Auto. Unlike uncovered rows, every pending row
            // passes when the instrument is an empty key.
            List<SourceEntry> pending = Module == ScSuiteModule.Auto ? SuiteGuard.SelectPendingSuiteRows(ScanMonitor.ChartTools, CommandTracker.GetSnapshots(ScSuiteModule.Auto)) : new List<SourceEntry>();
            pending = pending.FindAll(entry => FamilyCatalog.IsEmptyKey(instrument) || FamilyCatalog.ExtractFamily(instrument) == FamilyCatalog.ResolveKnownFamily(entry.Label));
            foreach (SourceEntry entry in pending)
                key.Append(Strings.PendingKeyPrefix()).Append(entry.Label).Append(entry.Kind).Append(entry.IsSecondary ? Strings.SecondaryFlag() : Strings.Empty());
            // Per card, the key records the symbol panel's cache timestamp, the ProtectionState
            // epoch, the origin setting (or a placeholder) and whether a chart owner exists, plus
            // the add-on ToggleStore version. These are the values the open panels display, so a
            // change in any of them changes the key.
            foreach (ScanSession session in sessions)
            {
                if (openSymbolPanels.Contains(session.Target.Id))
                {
                    string origin = ModuleListCache.GetOriginValue(session.Target.Id);
                    key.Append(Strings.SymbolKeyPrefix()).Append(ModuleListCache.PeekPathSet(Module, session.Target.Product, origin).Timestamp).Append('|').Append(ProtectionState.Epoch).Append('|').Append(UserSettings.GetValue(origin) ?? Strings.PlaceholderMark()).Append(ChartRegistry.FindOwnerByName(session.Target.Id) != null ? Strings.YesFlag() : Strings.NoFlag());
                }
                if (openAddOnPanels.Contains(session.Target.Id))
                    key.Append(Strings.AddOnKeyPrefix()).Append(ToggleStore.Get(session.Target.Product).Version);
                // For full Auto views, the limits description is part of the key, so a change in
                // limits changes the card's structure key.
                key.Append(Strings.CardKeyPrefix()).Append(session.Target.Id).Append(session.Report == null ? Strings.NoReportFlag() : Strings.ReportFlag()).Append(Module == ScSuiteModule.Auto && clientKeyFilter == null ? UiFactory.DescribeStats(FindLimits(session)) : Strings.Empty());
                if (Module == ScSuiteModule.MCEPro)
                    key.Append(FindSection(session.Report, Strings.MceOverviewSection()) != null ? Strings.MceOverviewFlag() : Strings.NoMceOverviewFlag());
                // Mirrors the section loop in BuildCard. It uses the same collapse rules, the same
                // displayable and promoted filters, and the same split between plain and prefixed
                // lines, so the key changes whenever the set of rendered rows would.
                foreach (ReportSection section in VisibleSections(session.Report))
                {
                    bool collapsed = IsSectionCollapsed(section.Name, compact);
                    key.Append('§').Append(section.Name).Append(collapsed ? Strings.PlaceholderMark() : Strings.OpenFlag());
                    if (collapsed) continue;
                    int prefixed = 0;
                    foreach (ReportLine line in section.Lines)
                    {
                        if (!IsDisplayable(line) || IsPromotedLine(section.Name, line)) continue;
                        if (MarkupText.HasPrefix(line.Key)) prefixed++;
                        else key.Append('¦').Append(line.Key);
                    }
                    if (prefixed > 0)
                    {
                        bool prefixedCollapsed = IsPrefixedCollapsed(section.Name);
                        key.Append(Strings.HiddenLinesKeyPrefix()).Append(prefixed).Append(prefixedCollapsed ? Strings.PlaceholderMark() : Strings.OpenFlag());
                        if (!prefixedCollapsed)
                        {
                            foreach (ReportLine line in section.Lines)
                            {
                                if (IsDisplayable(line) && !IsPromotedLine(section.Name, line) && MarkupText.HasPrefix(line.Key))
                                    key.Append('¦').Append(line.Key);
                            }
                        }
                    }
                }
            }
            // When BeginSection accepts the new key, the old cards are removed from body and the
            // Rebuilding branches below create new containers.
            if (elements.BeginSection(key.ToString())) body.Children.Clear();
            // An empty or family instrument key is shown as a display family. Any other instrument
            // is first resolved to a known family and then normalised.
            string family = FamilyCatalog.IsEmptyKey(instrument) || FamilyCatalog.IsFamilyKey(instrument) ? FamilyCatalog.ToDisplayFamily(instrument) : FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(instrument));
            // The empty state shows one card titled with the module name, plus the family when the
            // instrument is not empty. Pending and uncovered rows are listed in it. State from the
            // previous selection is reset, and the method returns before any command state is
            // computed.
            if (sessions.Count == 0)
            {
                StackPanel emptyPanel = null;
                Border emptyCard = elements.Rebuilding ? UiFactory.CreateCard(SuiteLabels.ModuleName(Module) + (FamilyCatalog.IsEmptyKey(instrument) ? Strings.Empty() : Strings.Separator() + family), out emptyPanel, new UIElement[0]) : null;
                if (pending.Count > 0)
                {
                    foreach (SourceEntry entry in pending)
                        CachedElementFactory.AddChild(emptyPanel, elements.CreateTextBlock(Strings.PendingRowPrefix() + SuiteGuard.FormatRowTag(entry), 2, 14, true));
                }
                // The else below is tied to this test, so the title, the guide text and the launch
                // chip appear only when there are neither uncovered nor pending rows.
                if (uncovered.Count > 0)
                {
                    foreach (SourceEntry entry in uncovered)
                        CachedElementFactory.AddChild(emptyPanel, elements.CreateTextBlock(Strings.BulletPrefix() + SuiteGuard.FormatRowDetail(entry), 2, 14, true));
                }
                else if (pending.Count == 0)
                {
                    CachedElementFactory.AddChild(emptyPanel, elements.CreateTextBlock(Strings.EmptyTitlePrefix() + SuiteLabels.ModuleName(Module) + Strings.EmptyTitleMiddle() + (FamilyCatalog.IsEmptyKey(instrument) ? Strings.Empty() : Strings.InstrumentSeparator() + family) + Strings.SentenceEnd(), 2, 15, true));
                    CachedElementFactory.AddChild(emptyPanel, elements.CreateSubtleText(GuideContent.ModuleLabel(Module), 11.5));
                    // The launch chip is created only while rebuilding. The field keeps the last
                    // one built, which RefreshRun uses.
                    if (elements.Rebuilding)
                    {
                        emptyClientButton = UiFactory.CreateChip(Strings.ClientChipIcon(), Strings.LaunchChipLabelPrefix() + SuiteLabels.ModuleName(Module), SelectableChip.CompactStyle,
                            () => host.RunSafely(() => LaunchWindow.Open(Module, null)),
                            Strings.LaunchTipPrefix() + (Module == ScSuiteModule.Auto ? Strings.AutoAccountsNote() : Strings.Empty()) + Strings.LaunchTipSuffix());
                        emptyClientButton.Selected = true;
                        emptyClientButton.Frame.HorizontalAlignment = HorizontalAlignment.Left;
                        emptyClientButton.Frame.Margin = new Thickness(0, 8, 0, 4);
                        emptyPanel.Children.Add(emptyClientButton.Frame);
                    }
                    elements.textLog.Add(Strings.EmptyLogPrefix() + SuiteLabels.ModuleName(Module) + Strings.EmptyLogSuffix());
                }
                if (elements.Rebuilding) body.Children.Add(emptyCard);
                // With no cards, the target text names the module and family, the head text is
                // emptied and commandEnabled is cleared, so IsCommandEnabled reports false for
                // every kind.
                targetText = Strings.EmptyTargetPrefix() + SuiteLabels.ModuleName(Module) + (FamilyCatalog.IsEmptyKey(instrument) ? Strings.Empty() : Strings.InstrumentSeparator() + family) + Strings.EmptyTargetSuffix();
                headText = Strings.Empty();
                commandEnabled.Clear();
                return;
            }
            List<UIElement> cards = new List<UIElement>();
            // Session cards come first. Cards for uncovered and then pending rows follow, and all
            // of them share one wrap grid with the computed column count.
            foreach (ScanSession session in sessions) cards.Add(BuildCard(session, compact, sectionColumns));
            foreach (SourceEntry entry in uncovered)
            {
                StackPanel entryPanel = null;
                Border entryCard = elements.Rebuilding ? UiFactory.CreateCard(Strings.StringAt6061() + entry.Label, out entryPanel, new UIElement[0]) : null;
                CachedElementFactory.AddChild(entryPanel, elements.CreateTextBlock(Strings.BulletPrefix() + SuiteGuard.FormatRowDetail(entry), 2, 13, true));
                cards.Add(entryCard);
            }
            foreach (SourceEntry entry in pending)
            {
                StackPanel entryPanel = null;
                Border entryCard = elements.Rebuilding ? UiFactory.CreateCard(Strings.StringAt6061() + entry.Label, out entryPanel, new UIElement[0]) : null;
                CachedElementFactory.AddChild(entryPanel, elements.CreateTextBlock(Strings.PendingRowPrefix() + SuiteGuard.FormatRowTag(entry), 2, 13, true));
                cards.Add(entryCard);
            }
            if (elements.Rebuilding) body.Children.Add(UiFactory.CreateWrapGrid(cards, columns));
            // Reread from CommandTracker rather than taken from sessions, so the texts reflect the
            // snapshot of the selected id at this moment.
            ScanSession selected = CommandTracker.GetSnapshot(selectedId);
            // Client views prefix the upper-cased client key and full views use TargetPrefix. Both
            // then show the label and short id.
            targetText = selected != null ? (clientKeyFilter != null ? clientKeyFilter.ToUpperInvariant() + Strings.Separator() : Strings.TargetPrefix()) + selected.Target.Label + Strings.ShortIdSeparator() + selected.Target.ShortId : Strings.Empty();
            headText = selected != null && selected.Report != null ? selected.Report.Region : Strings.NoReportText();
            commandEnabled.Clear();
            // Commands are enabled only for full Auto views and only when the session allows the
            // kind and IsRedundant does not rule it out. For any other view every kind is stored
            // as false.
            if (selected != null)
            {
                foreach (ScSuiteCommandKind kind in new[] { ScSuiteCommandKind.AutoOn, ScSuiteCommandKind.AutoOff, ScSuiteCommandKind.ClosePosition, ScSuiteCommandKind.StopAutomation })
                    commandEnabled[kind.ToString()] = Module == ScSuiteModule.Auto && clientKeyFilter == null && selected.IsCommandEnabled(kind) && !IsRedundant(selected, kind);
            }
        }

        /// <summary>
        /// Returns the text before the first Separator. Null becomes an empty string. A separator
        /// at index 0 or none at all returns the whole text; for example "A" + Separator + "B"
        /// gives "A".
        /// </summary>
        private static string FirstSegment(string text)
        {
            text = text ?? Strings.Empty();
            int index = text.IndexOf(Strings.Separator(), StringComparison.Ordinal);
            if (index <= 0) return text;
            return text.Substring(0, index);
        }

        /// <summary>
        /// Limits are shown only for Auto sessions with a non-empty limits value in the report. The
        /// latest scan is used when there is one, otherwise a scan is built on demand. The first
        /// setting whose code matches the account (case-insensitive) and whose Mode is set wins.
        /// </summary>
        private static LimitResult FindLimits(ScanSession session)
        {
            if (session == null || session.Target.Module != ScSuiteModule.Auto || session.Report == null || session.Report.LookupValue(Strings.LimitsKey()).Length == 0) return null;
            // BuildScanResult is reached only when ScanMonitor.Latest is null. A null result from
            // either source yields no limits.
            AnalysisResult analysis = ScanMonitor.Latest ?? ScanMonitor.BuildScanResult(Strings.LimitsScanKey());
            if (analysis != null)
            {
                foreach (TradeSettings settings in analysis.Items)
                {
                    if (string.Equals(settings.Code, session.Target.Account, StringComparison.OrdinalIgnoreCase) && settings.Mode != null) return settings.Mode;
                }
            }
            return null;
        }

        /// <summary>
        /// External entry to the same path as the vista chips.
        /// </summary>
        internal void SetVista(ScMceVista vista)
        {
            ApplyVista(vista);
        }

        internal ScMceVista T_CurVista { get { return mceVista; } }

        /// <summary>
        /// Returns early only when both the stored mode and this view's copy already match.
        /// Otherwise it saves the mode first, because Render reads mceVista back from VistaState.
        /// It then logs the change, clears the factory's key and renders.
        /// </summary>
        private void ApplyVista(ScMceVista vista)
        {
            if (VistaState.GetCurrent() == vista && mceVista == vista) return;
            VistaState.SaveCurrent(vista);
            TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.VistaLogAction(), vista == ScMceVista.PRINCIPIANTE ? Strings.VistaBeginner() : Strings.VistaAdvanced());
            elements.ClearKey();
            Render();
        }

        /// <summary>
        /// Exact, case-sensitive name match. The first section with that name wins.
        /// </summary>
        private static ReportSection FindSection(ScanReport report, string name)
        {
            if (report == null) return null;
            foreach (ReportSection section in report.Sections)
            {
                if (section.Name == name) return section;
            }
            return null;
        }

        /// <summary>
        /// Reads the first line with the key in the first section of that name. When the section or
        /// line is missing, the result is an empty string with order 0, and a null value also
        /// becomes empty. The order feeds DataFreshness.AdjustInterval.
        /// </summary>
        private static string LineValue(ScanReport report, string sectionName, string key, out int order)
        {
            order = 0;
            ReportSection section = FindSection(report, sectionName);
            if (section != null)
            {
                foreach (ReportLine line in section.Lines)
                {
                    if (line.Key == key)
                    {
                        order = line.Order;
                        return line.Value ?? Strings.Empty();
                    }
                }
            }
            return Strings.Empty();
        }

        private static string LineValue(ScanReport report, string sectionName, string key)
        {
            int order;
            return LineValue(report, sectionName, key, out order);
        }

        /// <summary>
        /// Order of the line, or 0 when it is missing.
        /// </summary>
        private static int LineOrder(ScanReport report, string sectionName, string key)
        {
            int order;
            LineValue(report, sectionName, key, out order);
            return order;
        }

        /// <summary>
        /// Draws the MCE overview block: eight stat cells, three badges and a summary. Beginner
        /// mode adds a headline, three notes, an action line, four mini tables and a footnote.
        /// Texts are added even when their value is empty, so the sequence of factory calls stays
        /// the same whether or not the report carries each line.
        /// </summary>
        private void RenderMceOverview(StackPanel panel, ScanReport report, ScFresh fresh, bool compact, bool beginner)
        {
            string overview = Strings.MceOverviewSection();
            string detail = Strings.MceDetailSection();
            // Worked example: a padding of 20 gives size 13. A padding of 16 gives 9, raised to
            // the floor of 11. The later cells subtract 1 to 3 from this size.
            double size = Math.Max(11, LayoutMetrics.GetPadding(compact) - 7);
            List<UIElement> stats = new List<UIElement>();
            // The first cell joins the last value and the change with Separator, and takes its
            // freshness from the order of the change line, not the last line.
            stats.Add(elements.CreateLabeledValue(Strings.KeyLast(), LineValue(report, overview, Strings.KeyLast()) + Strings.Separator() + LineValue(report, overview, Strings.KeyChange()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyChange()), fresh), size));
            stats.Add(elements.CreateLabeledValue(Strings.LabelSession(), LineValue(report, overview, Strings.KeySession()), DataFreshness.AdjustInterval(0, fresh), size - 1));
            stats.Add(elements.CreateLabeledValue(Strings.KeyDirection(), LineValue(report, overview, Strings.KeyDirection()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyDirection()), fresh), size));
            stats.Add(elements.CreateLabeledValue(Strings.KeyRange(), LineValue(report, overview, Strings.KeyRange()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyRange()), fresh), size - 1));
            stats.Add(elements.CreateLabeledValue(Strings.KeyVolume(), LineValue(report, overview, Strings.KeyVolume()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyVolume()), fresh), size - 1));
            stats.Add(elements.CreateLabeledValue(Strings.KeyVolatility(), LineValue(report, overview, Strings.KeyVolatility()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyVolatility()), fresh), size - 2));
            stats.Add(elements.CreateLabeledValue(Strings.KeyMomentum(), LineValue(report, overview, Strings.KeyMomentum()), DataFreshness.AdjustInterval(LineOrder(report, overview, Strings.KeyMomentum()), fresh), size - 2));
            stats.Add(elements.CreateLabeledValue(Strings.LabelLevels(), LineValue(report, overview, Strings.KeyHigh()) + Strings.LevelsSeparator() + LineValue(report, overview, Strings.KeyLow()), DataFreshness.AdjustInterval(0, fresh), size - 3));
            // The stat cells go into a two-column grid in compact mode and a four-column grid
            // otherwise.
            if (elements.Rebuilding) panel.Children.Add(UiFactory.CreateWrapGrid(stats, compact ? 2 : 4));
            // Badges read the detail section, not the overview section, and take their tone from
            // each line's order.
            WrapPanel badges = elements.Rebuilding ? new WrapPanel { Margin = new Thickness(0, 4, 0, 2) } : null;
            CachedElementFactory.AddChild(badges, elements.CreateBadge(Strings.BadgeBiasPrefix() + LineValue(report, detail, Strings.KeyBiasScore()), LineOrder(report, detail, Strings.KeyBiasScore())));
            CachedElementFactory.AddChild(badges, elements.CreateBadge(Strings.BadgePositionPrefix() + LineValue(report, detail, Strings.LineKeyPosition()), LineOrder(report, detail, Strings.LineKeyPosition())));
            CachedElementFactory.AddChild(badges, elements.CreateBadge(Strings.BadgeLastPrefix() + LineValue(report, detail, Strings.KeyLast()), LineOrder(report, detail, Strings.KeyLast())));
            CachedElementFactory.AddChild(panel, badges);
            string summary = LineValue(report, detail, Strings.KeySummary());
            // An empty summary still adds an empty text block rather than skipping it.
            CachedElementFactory.AddChild(panel, elements.CreateTextBlock(summary.Length > 0 ? Strings.BulletPrefix() + summary : Strings.Empty(), 3, 12.5, true));
            if (!beginner) return;
            CachedElementFactory.AddChild(panel, elements.CreateTextBlock(LineValue(report, detail, Strings.KeyHeadline()), DataFreshness.AdjustInterval(LineOrder(report, detail, Strings.KeyHeadline()), fresh), LayoutMetrics.GetPadding(compact), true));
            // Reads the keys KeyNotePrefix + "1", "2" and "3". The numbers are formatted with the
            // invariant culture so the keys match the report's regardless of the user's culture.
            for (int i = 1; i <= 3; i++)
            {
                string note = LineValue(report, detail, Strings.KeyNotePrefix() + i.ToString(CultureInfo.InvariantCulture));
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(note.Length > 0 ? Strings.NotePrefix() + note : Strings.Empty(), 0, 12, false));
            }
            CachedElementFactory.AddChild(panel, elements.CreateTextBlock(Strings.ActionPrefix() + LineValue(report, detail, Strings.KeyAction()), 2, 12, true));
            // The entry table reads the detail section, while the other three read the levels,
            // risk and flow sections. Each keys array and its labels array are paired by index.
            List<UIElement> tables = new List<UIElement>();
            tables.Add(BuildMiniTable(Strings.KeyEntry(), Strings.EntryTableTip(), report, detail,
                new[] { Strings.KeyEntry(), Strings.KeyAction(), Strings.KeyStop(), Strings.KeyTarget() },
                new[] { Strings.LabelEntry(), Strings.LabelAction(), Strings.LabelStop(), Strings.LabelTarget() }, fresh, compact));
            tables.Add(BuildMiniTable(Strings.KeyHigh(), Strings.LevelsTableTip(), report, Strings.LevelsSection(),
                new[] { Strings.KeyLevel1(), Strings.KeyLevel2(), Strings.KeyLevel3(), Strings.KeyLevel4(), Strings.KeyLevel5() },
                new[] { Strings.KeyLevel1(), Strings.LabelLevel2(), Strings.LabelLevel3(), Strings.LabelLevel4(), Strings.LabelLevel5() }, fresh, compact));
            tables.Add(BuildMiniTable(Strings.RiskTitle(), Strings.RiskTableTip(), report, Strings.RiskSection(),
                new[] { Strings.RiskKey1(), Strings.RiskKey2(), Strings.RiskKey3() },
                new[] { Strings.RiskLabel1(), Strings.RiskLabel2(), Strings.RiskLabel3() }, fresh, compact));
            tables.Add(BuildMiniTable(Strings.FlowTitle(), Strings.FlowTableTip(), report, Strings.FlowSection(),
                new[] { Strings.FlowKey1(), Strings.FlowKey2(), Strings.FlowKey3() },
                new[] { Strings.FlowLabel1(), Strings.FlowLabel2(), Strings.FlowLabel3() }, fresh, compact));
            if (elements.Rebuilding) panel.Children.Add(UiFactory.CreateWrapGrid(tables, compact ? 1 : 2));
            CachedElementFactory.AddChild(panel, elements.CreateSubtleText(Strings.OverviewFootnote(), 10.5));
        }

        /// <summary>
        /// Builds one titled two-column table. Each key is looked up in the section, token-replaced
        /// through StatusFactory and shown next to the label at the same index, so labels must have
        /// at least as many items as keys. Missing values show NoValue. When not rebuilding, the
        /// table, rows and grid are null, and the method returns null.
        /// </summary>
        private Border BuildMiniTable(string title, string tip, ScanReport report, string section, string[] keys, string[] labels, ScFresh fresh, bool compact)
        {
            Border table = elements.Rebuilding ? new Border { Background = ScSuiteWindowBase.CardBrush, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 6), Margin = new Thickness(0, 6, 8, 0), VerticalAlignment = VerticalAlignment.Top } : null;
            StackPanel rows = elements.Rebuilding ? new StackPanel() : null;
            if (table != null) table.Child = rows;
            TextBlock heading = elements.CreateTextBlock(title + Strings.TableTitleSuffix(), 4, 11.5, true);
            // The tooltip is set only on a freshly built heading.
            if (elements.Rebuilding) heading.ToolTip = tip;
            CachedElementFactory.AddChild(rows, heading);
            Grid grid = null;
            if (elements.Rebuilding) UiFactory.CreateTwoColumnGrid(out grid, compact ? 96 : 116);
            for (int i = 0; i < keys.Length; i++)
            {
                int order;
                string value = LineValue(report, section, keys[i], out order);
                UiFactory.AddLabeledRow(grid, elements, labels[i], value.Length > 0 ? StatusFactory.ReplaceTokens(value) : Strings.NoValue(), DataFreshness.AdjustInterval(order, fresh));
            }
            CachedElementFactory.AddChild(rows, grid);
            return table;
        }

        /// <summary>
        /// Searches every section in report order and returns the first line with the key, or null.
        /// The card stats use it, so a key found in an earlier section shadows the same key further
        /// down.
        /// </summary>
        private static ReportLine FindLine(ScanReport report, string key)
        {
            if (report == null) return null;
            foreach (ReportSection section in report.Sections)
            {
                foreach (ReportLine line in section.Lines)
                {
                    if (line.Key == key) return line;
                }
            }
            return null;
        }

        /// <summary>
        /// Both trigger stored add-on chips: the first takes a card id (the panel toggle), the
        /// second an item id (an entry toggle). Unknown ids do nothing.
        /// </summary>
        internal void RefreshFilter(string cardId)
        {
            SelectableChip chip;
            if (addOnPanelChips.TryGetValue(cardId, out chip)) chip.SimulateClick();
        }

        internal void RefreshTarget(string itemId)
        {
            SelectableChip chip;
            if (addOnEntryChips.TryGetValue(itemId, out chip)) chip.SimulateClick();
        }

        /// <summary>
        /// Builds the add-on panel for one product key, listing every AddOnCatalog item as a toggle
        /// chip. It is built from scratch on each call, and BuildCard calls it only while
        /// rebuilding.
        /// </summary>
        private Border BuildAddOnPanel(string hostKey)
        {
            Border panelBorder = new Border { Background = ScSuiteWindowBase.CardBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 6, 0, 8) };
            StackPanel content = new StackPanel();
            panelBorder.Child = content;
            string hostLabel = FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(hostKey));
            content.Children.Add(new TextBlock { Text = Strings.AddOnTitlePrefix() + hostLabel, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.InfoBrush, FontSize = 12 });
            content.Children.Add(new TextBlock { Text = Strings.AddOnIntroPrefix() + hostLabel + Strings.SentenceEnd(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) });
            ToggleSet toggles = ToggleStore.Get(hostKey);
            string group = null;
            WrapPanel row = null;
            // A new group heading and row start whenever an item's group differs from the previous
            // item's, so items of one group appear together only if the catalog lists them
            // consecutively.
            foreach (CatalogItem item in AddOnCatalog.Catalog)
            {
                if (item.Group != group)
                {
                    group = item.Group;
                    content.Children.Add(new TextBlock { Text = group, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 4, 0, 3) });
                    row = new WrapPanel { Orientation = Orientation.Horizontal };
                    content.Children.Add(row);
                }
                string itemId = item.Id;
                string itemLabel = item.Label;
                bool enabled = toggles.IsEnabled(itemId);
                TextBlock label = new TextBlock { Text = (enabled ? Strings.CheckedMark() : Strings.UncheckedMark()) + item.Label, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                // The handler rereads the toggle from ToggleStore at click time instead of using
                // the captured enabled flag, so a stale chip still flips the current value. It
                // logs the change and re-renders; the ToggleStore version is part of the layout
                // key.
                SelectableChip chip = new SelectableChip(label, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    bool wasEnabled = ToggleStore.Get(hostKey).IsEnabled(itemId);
                    ToggleStore.SetToggle(hostKey, itemId, !wasEnabled);
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText316(), string.Concat(new[] { hostLabel, Strings.Separator(), itemLabel, Strings.StatusSeparator(), wasEnabled ? Strings.GetCachedText319() : Strings.GetCachedText318() }));
                    Render();
                }), enabled ? Strings.AddOnOnTip() : Strings.AddOnOffTip()).AddLabels(new[] { label });
                chip.Selected = enabled;
                chip.Frame.Margin = new Thickness(0, 0, 5, 5);
                row.Children.Add(chip.Frame);
                // Keyed by item id alone, so when several add-on panels are open the most recently
                // built panel's chip is the one stored.
                addOnEntryChips[itemId] = chip;
            }
            StackPanel resetRow = UiFactory.CreateHorizontalPanel();
            resetRow.Margin = new Thickness(0, 6, 0, 0);
            TextBlock resetLabel = new TextBlock { Text = Strings.AddOnResetLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
            // Resets every toggle for this host key in ToggleStore, logs the reset and re-renders.
            SelectableChip resetChip = new SelectableChip(resetLabel, SelectableChip.DefaultStyle, () => host.RunSafely(() =>
            {
                ToggleStore.Reset(hostKey);
                TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText316(), string.Concat(hostLabel, Strings.GetCachedText317()));
                Render();
            }), Strings.AddOnResetTip()).AddLabels(new[] { resetLabel });
            resetRow.Children.Add(resetChip.Frame);
            content.Children.Add(resetRow);
            return panelBorder;
        }

        /// <summary>
        /// Builds the symbol panel for one card. It offers visibility chips for the module's
        /// catalog entries, an origin selector, chart protection toggles when a chart owner is
        /// found, global protection actions and a module footer. The origin, chart owner and
        /// selected origin are read once here, and the handlers capture them.
        /// </summary>
        private Border BuildSymbolPanel(string productKey, string cardId)
        {
            string origin = ModuleListCache.GetOriginValue(cardId);
            object chart = ChartRegistry.FindOwnerByName(cardId);
            // A null value means no explicit origin is chosen. The title then shows NoOriginText,
            // and the automatic origin chip is marked selected.
            string selectedOrigin = UserSettings.GetValue(origin);
            string moduleName = SuiteLabels.ModuleName(Module);
            Border panelBorder = new Border { Background = ScSuiteWindowBase.CardBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 6, 0, 8) };
            StackPanel content = new StackPanel();
            panelBorder.Child = content;
            content.Children.Add(new TextBlock
            {
                Text = string.Concat(new[] { Strings.SymbolTitlePrefix(), moduleName, Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.Separator(), selectedOrigin != null ? Strings.OriginPrefix() + selectedOrigin : Strings.NoOriginText() }),
                FontWeight = FontWeights.Bold,
                Foreground = ScSuiteWindowBase.InfoBrush,
                FontSize = 12
            });
            content.Children.Add(new TextBlock { Text = Strings.SymbolIntro(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
            // An empty origin gets a warning line, and the origin selector further down is left
            // out.
            if (origin.Length == 0)
                content.Children.Add(new TextBlock { Text = Strings.NoOriginWarning(), Foreground = ScSuiteWindowBase.WarningBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            // Supplies the current visibility of each entry for the chip labels and Selected
            // states.
            SymbolFilter filter = ModuleListCache.PeekPathSet(Module, productKey, origin);
            string category = null;
            WrapPanel row = null;
            foreach (ModuleEntry entry in App.Protection.ModuleCatalog.GetEntries(Module))
            {
                if (entry.Category != category)
                {
                    category = entry.Category;
                    content.Children.Add(new TextBlock { Text = category, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 4, 0, 3) });
                    row = new WrapPanel { Orientation = Orientation.Horizontal };
                    content.Children.Add(row);
                }
                string entryId = entry.Id;
                string entryName = entry.DisplayName;
                bool visible = filter.IsVisible(entryId);
                TextBlock label = new TextBlock { Text = (visible ? Strings.CheckedMark() : Strings.UncheckedMark()) + entry.DisplayName, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                // The handler fetches the current filter and passes !IsVisible as the hidden flag,
                // so a visible entry becomes hidden and the reverse. It then marks the chart as
                // custom, logs and re-renders.
                SelectableChip chip = new SelectableChip(label, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    SymbolFilter current = ModuleListCache.PeekPathSet(Module, productKey, origin);
                    ModuleListCache.SetHiddenEntry(Module, productKey, origin, entryId, !current.IsVisible(entryId));
                    // Failures from MarkEntryCustomFor are swallowed, so the visibility change and
                    // the re-render still happen.
                    try { ProtectionState.MarkEntryCustomFor(chart); } catch { }
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText320(), string.Concat(new[] { SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.Separator(), entryName, Strings.StatusSeparator(), current.IsVisible(entryId) ? Strings.GetCachedText328() : Strings.GetCachedText327(), selectedOrigin != null ? string.Concat(Strings.GetString12309(), selectedOrigin) : Strings.NoOriginLogSuffix() }));
                    Render();
                }), visible ? Strings.SymbolOnTip() : Strings.SymbolOffTip()).AddLabels(new[] { label });
                chip.Selected = visible;
                chip.Frame.Margin = new Thickness(0, 0, 5, 5);
                row.Children.Add(chip.Frame);
                // Same key format as RefreshSubscription and IsSubscribed.
                symbolEntryChips[string.Concat(new object[] { Module, Strings.KeySeparator(), productKey, Strings.KeySeparator(), entryId })] = chip;
            }
            StackPanel resetRow = UiFactory.CreateHorizontalPanel();
            resetRow.Margin = new Thickness(0, 6, 0, 0);
            TextBlock resetLabel = new TextBlock { Text = Strings.SymbolResetLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
            SelectableChip resetChip = new SelectableChip(resetLabel, SelectableChip.DefaultStyle, () => host.RunSafely(() =>
            {
                // The reset calls KeepHiddenPrefixed on this module, product and origin, marks the
                // chart custom the same way as the entry chips, logs and re-renders.
                ModuleListCache.KeepHiddenPrefixed(Module, productKey, origin);
                try { ProtectionState.MarkEntryCustomFor(chart); } catch { }
                TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText320(), string.Concat(SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.GetCachedText321()));
                Render();
            }), Strings.SymbolResetTip()).AddLabels(new[] { resetLabel });
            resetChip.Frame.Margin = new Thickness(0, 0, 5, 5);
            resetRow.Children.Add(resetChip.Frame);
            content.Children.Add(resetRow);
            // One chip per UserSettings.ValidValues entry, plus an automatic chip that stores
            // null. The selected mark and Selected state compare against the origin read when the
            // panel was built.
            if (origin.Length > 0)
            {
                content.Children.Add(new TextBlock { Text = Strings.OriginTitle(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 8, 0, 3) });
                StackPanel originRow = UiFactory.CreateHorizontalPanel();
                TextBlock autoLabel = new TextBlock { Text = (selectedOrigin == null ? Strings.SelectedMark() : Strings.Empty()) + Strings.OriginAutoLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip autoChip = new SelectableChip(autoLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    UserSettings.SetValue(origin, null);
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText320(), string.Concat(SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.GetCachedText322()));
                    Render();
                }), Strings.OriginAutoTip()).AddLabels(new[] { autoLabel });
                autoChip.Selected = selectedOrigin == null;
                autoChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                originRow.Children.Add(autoChip.Frame);
                foreach (string value in UserSettings.ValidValues)
                {
                    // Each chip's handler writes its own captured value.
                    string choice = value;
                    TextBlock choiceLabel = new TextBlock { Text = (selectedOrigin == choice ? Strings.SelectedMark() : Strings.Empty()) + Strings.OriginPrefix() + choice, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                    SelectableChip choiceChip = new SelectableChip(choiceLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                    {
                        UserSettings.SetValue(origin, choice);
                        TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.GetCachedText320(), string.Concat(new[] { SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.GetString12310(), choice }));
                        Render();
                    }), string.Concat(new[] { Strings.OriginTipPrefix(), moduleName, Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.OriginTipMiddle(), choice, Strings.OriginTipSuffix() })).AddLabels(new[] { choiceLabel });
                    choiceChip.Selected = selectedOrigin == choice;
                    choiceChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                    originRow.Children.Add(choiceChip.Frame);
                }
                content.Children.Add(originRow);
            }
            content.Children.Add(new TextBlock { Text = Strings.ChartTitle(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 8, 0, 3) });
            // Without a chart owner, only a note is shown, and none of the per-chart protection
            // chips exist.
            if (chart == null)
            {
                content.Children.Add(new TextBlock { Text = Strings.NoChartText(), Foreground = ScSuiteWindowBase.DisabledBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                StackPanel chartRow = UiFactory.CreateHorizontalPanel();
                // The lines chip is marked selected while the lines are not hidden, and its
                // handler flips the flag read at click time.
                bool hidden = ProtectionState.IsHiddenFor(chart);
                TextBlock linesLabel = new TextBlock { Text = hidden ? Strings.ShowLinesLabel() : Strings.HideLinesLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip linesChip = new SelectableChip(linesLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetHiddenFor(chart, !ProtectionState.IsHiddenFor(chart));
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), string.Concat(new[] { SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.Separator(), ProtectionState.IsHiddenFor(chart) ? Strings.GetCachedText324() : Strings.GetCachedText323() }));
                    Render();
                }), Strings.ToggleLinesTip()).AddLabels(new[] { linesLabel });
                linesChip.Selected = !hidden;
                linesChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(linesChip.Frame);
                // The two Limpio chips set the flag to true or false rather than toggling. Each is
                // marked by whether MatchesLimpioFor reports the chart as already in that state.
                TextBlock cleanOnLabel = new TextBlock { Text = (ProtectionState.MatchesLimpioFor(chart, true) ? Strings.SelectedMark() : Strings.Empty()) + Strings.CleanOnLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip cleanOnChip = new SelectableChip(cleanOnLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetLimpioFor(chart, true);
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), string.Concat(SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.GetCachedText325()));
                    Render();
                }), Strings.CleanOnTip()).AddLabels(new[] { cleanOnLabel });
                cleanOnChip.Selected = ProtectionState.MatchesLimpioFor(chart, true);
                cleanOnChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(cleanOnChip.Frame);
                TextBlock cleanOffLabel = new TextBlock { Text = (ProtectionState.MatchesLimpioFor(chart, false) ? Strings.SelectedMark() : Strings.Empty()) + Strings.CleanOffLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip cleanOffChip = new SelectableChip(cleanOffLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetLimpioFor(chart, false);
                    TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), string.Concat(SuiteLabels.ModuleName(Module), Strings.Separator(), SuiteGroups.CleanName(productKey), Strings.GetCachedText326()));
                    Render();
                }), Strings.CleanOffTip()).AddLabels(new[] { cleanOffLabel });
                cleanOffChip.Selected = ProtectionState.MatchesLimpioFor(chart, false);
                cleanOffChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(cleanOffChip.Frame);
                chartRow.Children.Add(new TextBlock { Text = Strings.ViewTextPrefix() + ProtectionState.GetViewTextFor(chart), Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 5) });
                content.Children.Add(chartRow);
                chartRow = UiFactory.CreateHorizontalPanel();
                chartRow.Margin = new Thickness(0, 4, 0, 0);
                // These three flags are read once for the labels. Each handler rereads and flips
                // its own flag, and unlike the other chart chips none of them writes a trace
                // entry.
                bool box = ProtectionState.IsOfCajaFor(chart);
                bool cvd = ProtectionState.IsCvdTextoFor(chart);
                bool force = ProtectionState.IsFuerzaFor(chart);
                TextBlock boxLabel = new TextBlock { Text = (box ? Strings.CheckedMark() : Strings.UncheckedMark()) + Strings.BoxLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip boxChip = new SelectableChip(boxLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetOfCajaFor(chart, !ProtectionState.IsOfCajaFor(chart));
                    Render();
                }), Strings.BoxTip()).AddLabels(new[] { boxLabel });
                boxChip.Selected = box;
                boxChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(boxChip.Frame);
                TextBlock cvdLabel = new TextBlock { Text = (cvd ? Strings.CheckedMark() : Strings.UncheckedMark()) + Strings.CvdLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip cvdChip = new SelectableChip(cvdLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetCvdTextoFor(chart, !ProtectionState.IsCvdTextoFor(chart));
                    Render();
                }), Strings.CvdTip()).AddLabels(new[] { cvdLabel });
                cvdChip.Selected = cvd;
                cvdChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(cvdChip.Frame);
                TextBlock forceLabel = new TextBlock { Text = (force ? Strings.CheckedMark() : Strings.UncheckedMark()) + Strings.ForceLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                SelectableChip forceChip = new SelectableChip(forceLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                {
                    ProtectionState.SetFuerzaFor(chart, !ProtectionState.IsFuerzaFor(chart));
                    Render();
                }), Strings.ForceTip()).AddLabels(new[] { forceLabel });
                forceChip.Selected = force;
                forceChip.Frame.Margin = new Thickness(0, 0, 5, 5);
                chartRow.Children.Add(forceChip.Frame);
                content.Children.Add(chartRow);
            }
            // The clean-all and show-all actions ask for confirmation before applying. The dedup
            // chip flips the global ProtectionState.Dedup flag at once.
            content.Children.Add(new TextBlock { Text = Strings.GlobalTitle(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 8, 0, 3) });
            StackPanel globalRow = UiFactory.CreateHorizontalPanel();
            TextBlock cleanAllLabel = new TextBlock { Text = Strings.CleanAllLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold };
            SelectableChip cleanAllChip = new SelectableChip(cleanAllLabel, SelectableChip.DefaultStyle, () => host.RunSafely(ConfirmCleanAll), Strings.GlobalTip());
            cleanAllChip.Frame.Margin = new Thickness(0, 0, 5, 5);
            globalRow.Children.Add(cleanAllChip.Frame);
            TextBlock showAllLabel = new TextBlock { Text = Strings.ShowAllLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold };
            SelectableChip showAllChip = new SelectableChip(showAllLabel, SelectableChip.DefaultStyle, () => host.RunSafely(ConfirmShowAll), Strings.GlobalTip());
            showAllChip.Frame.Margin = new Thickness(0, 0, 5, 5);
            globalRow.Children.Add(showAllChip.Frame);
            TextBlock dedupLabel = new TextBlock { Text = Strings.DedupLabelPrefix() + (ProtectionState.Dedup ? Strings.OnWord() : Strings.OffWord()), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
            SelectableChip dedupChip = new SelectableChip(dedupLabel, SelectableChip.CompactStyle, () => host.RunSafely(ToggleDedup), Strings.DedupTip()).AddLabels(new[] { dedupLabel });
            dedupChip.Selected = ProtectionState.Dedup;
            dedupChip.Frame.Margin = new Thickness(0, 0, 5, 5);
            globalRow.Children.Add(dedupChip.Frame);
            content.Children.Add(globalRow);
            content.Children.Add(new TextBlock { Text = ModuleTitle(Module), Foreground = ScSuiteWindowBase.DisabledBrush, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            return panelBorder;
        }

        /// <summary>
        /// MCEPro and Auto have their own footers; every other module uses the NQ footer.
        /// </summary>
        internal static string ModuleTitle(ScSuiteModule module)
        {
            switch (module)
            {
                case ScSuiteModule.MCEPro: return Strings.SymbolFooterMce();
                case ScSuiteModule.Auto: return Strings.SymbolFooterAuto();
            }
            return Strings.SymbolFooterNq();
        }

        /// <summary>
        /// Triggers a card's symbol panel toggle chip; unknown card ids are ignored.
        /// </summary>
        internal void RefreshPin(string cardId)
        {
            SelectableChip chip;
            if (symbolPanelChips.TryGetValue(cardId, out chip)) chip.SimulateClick();
        }

        /// <summary>
        /// Triggers the entry chip in the symbol panel for this module, product and entry. The chip
        /// exists only while that card's symbol panel has been built open.
        /// </summary>
        internal void RefreshSubscription(string productKey, string entryId)
        {
            SelectableChip chip;
            if (symbolEntryChips.TryGetValue(string.Concat(new object[] { Module, Strings.KeySeparator(), productKey, Strings.KeySeparator(), entryId }), out chip)) chip.SimulateClick();
        }

        /// <summary>
        /// Reports the chip's Selected state from when the panel was last built, which was the
        /// entry's visibility at that moment. A panel that was never built reports false.
        /// </summary>
        internal bool IsSubscribed(string productKey, string entryId)
        {
            SelectableChip chip;
            if (symbolEntryChips.TryGetValue(string.Concat(new object[] { Module, Strings.KeySeparator(), productKey, Strings.KeySeparator(), entryId }), out chip)) return chip.Selected;
            return false;
        }

        /// <summary>
        /// No report, or a report that is not archived, gives the no-data text. An archived,
        /// uncancelled session counts as running. Otherwise the text reads stopped, followed by the
        /// duration formatted from MaxScore when it is not NaN.
        /// </summary>
        internal static string StatusText(ScanSession session, ScanReport report)
        {
            if (report == null || !report.IsArchived) return Strings.StatusNoData();
            if (!session.IsCancelled) return Strings.StatusRunning();
            return Strings.StatusStopped() + (double.IsNaN(session.MaxScore) ? Strings.Empty() : Strings.DurationPrefix() + SuiteLabels.FormatDuration(session.MaxScore));
        }

        /// <summary>
        /// Builds one session card: a header with badges, chips and an open button; then the title
        /// lines; optional symbol and add-on panels; then report content (MCE overview, region,
        /// category line, stats, Auto commands and limits); and finally the collapsible sections.
        /// Every step runs even when the factory is not rebuilding, so the order of factory calls
        /// matches the previous build.
        /// </summary>
        private UIElement BuildCard(ScanSession session, bool compact, int sectionColumns)
        {
            ScanReport report = session.Report;
            string cardId = session.Target.Id;
            string product = SuiteGroups.CleanName(session.Target.Product);
            // An enabled session with a report is always shown as Quiet, whatever its MinScore
            // says.
            ScFresh fresh = DataFreshness.GetFreshness(session.MinScore, report != null);
            if (session.IsEnabled && report != null) fresh = ScFresh.Quiet;
            // Opens the client key's view when there is one, otherwise this tab's view, for the
            // cleaned product name.
            Button openButton = elements.Rebuilding ? ScSuiteWindowBase.CreateButton(Strings.OpenIcon(), () => host.RunSafely(() => host.OpenViewFor(clientKeyFilter ?? TabName, product))) : null;
            if (openButton != null)
                openButton.ToolTip = string.Concat(Strings.OpenTipPrefix(), SuiteLabels.ModuleName(Module), Strings.Separator(), product, Strings.OpenTipSuffix());
            StackPanel panel = null;
            Border card = elements.Rebuilding ? UiFactory.CreateCard(null, out panel, new UIElement[0]) : null;
            DockPanel headerRow = elements.Rebuilding ? new DockPanel { LastChildFill = true } : null;
            StackPanel actions = elements.Rebuilding ? UiFactory.CreateHorizontalPanel() : null;
            // The freshness badge strips FreshnessStrip from its label and takes its tone from the
            // refresh minutes. The status badge uses tone 2 for a stopped, archived session and 1
            // otherwise.
            CachedElementFactory.AddChild(actions, elements.CreateBadge(DataFreshness.FreshnessLabel(session.MinScore, report != null).Replace(Strings.FreshnessStrip(), Strings.Empty()), DataFreshness.GetRefreshMinutes(fresh)));
            CachedElementFactory.AddChild(actions, elements.CreateBadge(StatusText(session, report), session.IsCancelled && report != null && report.IsArchived ? 2 : 1));
            if (actions != null)
            {
                actions.Children.Add(openButton);
                DockPanel.SetDock(actions, Dock.Right);
                headerRow.Children.Add(actions);
            }
            StackPanel titles = elements.Rebuilding ? new StackPanel() : null;
            CachedElementFactory.AddChild(titles, elements.CreateTextBlock((clientKeyFilter != null ? clientKeyFilter.ToUpperInvariant() : SuiteLabels.ModuleName(Module)) + Strings.Separator() + product, 4, compact ? 14 : 16, true));
            CachedElementFactory.AddChild(titles, elements.CreateSubtleText(string.Concat(
                session.Target.Account.Length > 0 ? session.Target.Account + Strings.Separator() : Strings.Empty(),
                session.Target.Variant,
                Strings.StringAt6060(),
                session.Target.ShortId,
                report != null && !report.IsArchived ? Strings.InactiveSuffix() : Strings.Empty()), 11));
            // The host line shows a disabled note, full host details or a no-host note, matched
            // through ChartNames.FindChartByModuleKey on the card id.
            if (clientKeyFilter == null)
            {
                AccountGroup group = ChartNames.FindChartByModuleKey(hosts, cardId);
                string hostText;
                if (group != null)
                {
                    if (!group.IsEnabled) hostText = Strings.HostDisabledText();
                    else hostText = string.Concat(Strings.HostPrefix(), group.Id, Strings.Separator(), group.DisplayName, group.Subtitle.Length > 0 ? Strings.Separator() + group.Subtitle : Strings.Empty(), Strings.Separator(), group.ModulesText);
                }
                else
                {
                    hostText = Strings.NoHostText();
                }
                CachedElementFactory.AddChild(titles, elements.CreateSubtleText(hostText, 10.5));
                if (elements.Rebuilding)
                {
                    TextBlock hostLabel = new TextBlock { Text = Strings.HostChipLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                    // The handler looks the host up again in ScanMonitor.Hosts at click time and
                    // focuses its window only if the host still exists and is enabled.
                    SelectableChip hostChip = new SelectableChip(hostLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                    {
                        AccountGroup current = ChartNames.FindChartByModuleKey(ScanMonitor.Hosts, cardId);
                        if (current != null && current.IsEnabled) ChartLauncher.FocusWindow(current.Id);
                    }), Strings.HostChipTip()).AddLabels(new[] { hostLabel });
                    hostChip.Frame.Margin = new Thickness(0, 0, 6, 0);
                    // Each chip is inserted at index 0. The finished action row therefore reads:
                    // add-ons (MCEPro only), symbols, host, freshness badge, status badge, open
                    // button.
                    actions.Children.Insert(0, hostChip.Frame);
                    hostChips[cardId] = hostChip;
                }
            }
            if (headerRow != null)
            {
                headerRow.Children.Add(titles);
                panel.Children.Add(headerRow);
            }
            if (clientKeyFilter == null)
            {
                string productKey = session.Target.Product;
                bool symbolsOpen = openSymbolPanels.Contains(cardId);
                if (elements.Rebuilding)
                {
                    TextBlock symbolsLabel = new TextBlock { Text = symbolsOpen ? Strings.SymbolsOpenLabel() : Strings.SymbolsClosedLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                    SelectableChip symbolsChip = new SelectableChip(symbolsLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                    {
                        // HashSet.Remove returns false when the id is absent, so this line toggles
                        // membership: an open panel closes and a closed one opens.
                        if (!openSymbolPanels.Remove(cardId)) openSymbolPanels.Add(cardId);
                        Render();
                    }), string.Concat(Strings.SymbolsTipPrefix(), SuiteLabels.ModuleName(Module), Strings.SymbolsTipMiddle(), product, Strings.SymbolsTipSuffix())).AddLabels(new[] { symbolsLabel });
                    symbolsChip.Selected = symbolsOpen;
                    symbolsChip.Frame.Margin = new Thickness(0, 0, 6, 0);
                    actions.Children.Insert(0, symbolsChip.Frame);
                    symbolPanelChips[cardId] = symbolsChip;
                    // The panel is added straight after the header row, above all report content.
                    if (symbolsOpen) panel.Children.Add(BuildSymbolPanel(productKey, cardId));
                    if (Module == ScSuiteModule.MCEPro)
                    {
                        bool addOnsOpen = openAddOnPanels.Contains(cardId);
                        TextBlock addOnsLabel = new TextBlock { Text = addOnsOpen ? Strings.AddOnsOpenLabel() : Strings.AddOnsClosedLabel(), FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
                        SelectableChip addOnsChip = new SelectableChip(addOnsLabel, SelectableChip.CompactStyle, () => host.RunSafely(() =>
                        {
                            if (!openAddOnPanels.Remove(cardId)) openAddOnPanels.Add(cardId);
                            Render();
                        }), Strings.AddOnsTip()).AddLabels(new[] { addOnsLabel });
                        addOnsChip.Selected = addOnsOpen;
                        addOnsChip.Frame.Margin = new Thickness(0, 0, 6, 0);
                        actions.Children.Insert(0, addOnsChip.Frame);
                        addOnPanelChips[cardId] = addOnsChip;
                        if (addOnsOpen) panel.Children.Add(BuildAddOnPanel(productKey));
                    }
                }
                elements.textLog.Add(Strings.CardLogText());
            }
            // A card without a report shows only a note and stops here, so it has no stats,
            // commands or sections.
            if (report == null)
            {
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(Strings.NoReportText(), 2, 13, true));
                return card;
            }
            // The overview needs a full MCEPro view and a report with the overview section.
            // Beginner mode requires the overview, so an MCE report without it falls back to the
            // advanced layout.
            bool hasOverview = Module == ScSuiteModule.MCEPro && clientKeyFilter == null && FindSection(report, Strings.MceOverviewSection()) != null;
            bool beginner = hasOverview && mceVista == ScMceVista.PRINCIPIANTE;
            if (hasOverview) RenderMceOverview(panel, report, fresh, compact, beginner);
            // Beginner mode hides the region and notes. Compact mode keeps the notes element but
            // collapses it, and only when it is freshly built.
            if (!beginner)
            {
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(Module == ScSuiteModule.MCEPro ? StatusFactory.ReplaceTokens(report.Region) : report.Region, DataFreshness.AdjustInterval(report.Level, fresh), LayoutMetrics.GetPadding(compact), true));
                TextBlock notes = elements.CreateSubtleText(report.Notes, 11.5);
                if (elements.Rebuilding && compact) notes.Visibility = Visibility.Collapsed;
                CachedElementFactory.AddChild(panel, notes);
            }
            // A non-empty category that starts with neither known prefix adds a warning line.
            // Otherwise a one-point empty block stands in, so the same number of elements is added
            // either way.
            if (report.Category.Length > 0 && !report.Category.StartsWith(Strings.CategoryPrefixA(), StringComparison.Ordinal) && !report.Category.StartsWith(Strings.CategoryPrefixB(), StringComparison.Ordinal))
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(Strings.CategoryWarning(), 3, 11, true));
            else
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(Strings.Empty(), 0, 1, false));
            List<UIElement> stats = new List<UIElement>();
            // The stat cells shrink by 3 from the padding. The module-specific branches adjust
            // this further per cell.
            double statSize = LayoutMetrics.GetPadding(compact) - 3;
            // Auto shows four cells: the auto state from IsApproved (null counts as off), the
            // direction (the first segment of Contact), the account (the first segment of
            // Department) and the risk (Priority, else the risk line's value, else NoValue).
            if (Module == ScSuiteModule.Auto)
            {
                bool autoOn = report.IsApproved ?? false;
                stats.Add(elements.CreateLabeledValue(Strings.LabelAuto(), autoOn ? Strings.AutoOnText() : Strings.AutoOffText(), DataFreshness.AdjustInterval(autoOn ? 1 : 3, fresh), statSize));
                stats.Add(elements.CreateLabeledValue(Strings.KeyDirection(), FirstSegment(report.Contact), DataFreshness.AdjustInterval(report.IsLocked ? 4 : 5, fresh), statSize));
                ReportLine accountLine = FindLine(report, Strings.KeyAccountLine());
                stats.Add(elements.CreateLabeledValue(Strings.KeyAccount(), report.Department.Length > 0 ? FirstSegment(report.Department) : Strings.NoValue(), DataFreshness.AdjustInterval(accountLine != null ? accountLine.Order : 5, fresh), statSize));
                ReportLine riskLine = FindLine(report, Strings.KeyRisk());
                stats.Add(elements.CreateLabeledValue(Strings.KeyRisk(), report.Priority.Length > 0 ? report.Priority : riskLine != null ? riskLine.Value : Strings.NoValue(), DataFreshness.AdjustInterval(riskLine != null ? riskLine.Order : 0, fresh), statSize));
            }
            else if (Module == ScSuiteModule.MCEPro && !beginner)
            {
                // MCE in advanced mode shows five cells. A missing position line reads as flat.
                // The trend cell prefers the direction line over Contact and appends the account
                // value unless it is empty or the placeholder mark.
                ReportLine state = FindLine(report, Strings.LineKeyState());
                ReportLine signal = FindLine(report, Strings.LineKeySignal());
                ReportLine detail = FindLine(report, Strings.LineKeyDetail());
                ReportLine direction = FindLine(report, Strings.KeyDirection());
                ReportLine account = FindLine(report, Strings.KeyAccount());
                ReportLine position = FindLine(report, Strings.LineKeyPosition());
                stats.Add(elements.CreateLabeledValue(Strings.LabelPosition(), position != null ? position.Value : Strings.FlatText(), DataFreshness.AdjustInterval(position != null ? position.Order : 2, fresh), statSize + 2));
                stats.Add(elements.CreateLabeledValue(Strings.LineKeyState(), state != null ? state.Value : Strings.NoValue(), DataFreshness.AdjustInterval(state != null ? state.Order : 5, fresh), statSize));
                stats.Add(elements.CreateLabeledValue(Strings.LineKeySignal(), signal != null ? signal.Value : Strings.NoValue(), DataFreshness.AdjustInterval(signal != null ? signal.Order : 5, fresh), statSize));
                stats.Add(elements.CreateLabeledValue(Strings.LineKeyDetail(), detail != null ? detail.Value : Strings.NoValue(), DataFreshness.AdjustInterval(0, fresh), statSize - 4));
                stats.Add(elements.CreateLabeledValue(Strings.LabelTrendAccount(), (direction != null ? direction.Value : report.Contact) + (account != null && account.Value.Length > 0 && account.Value != Strings.PlaceholderMark() ? Strings.Separator() + account.Value : Strings.Empty()), DataFreshness.AdjustInterval(report.IsLocked ? 4 : 5, fresh), statSize - 2));
            }
            else if (Module != ScSuiteModule.MCEPro)
            {
                // Every other module shows bias, trend and level, falling back to NoValue and an
                // order of 5 for missing lines.
                ReportLine bias = FindLine(report, Strings.LineKeyBias());
                ReportLine trend = FindLine(report, Strings.LineKeyTrend());
                ReportLine level = FindLine(report, Strings.LineKeyLevel());
                stats.Add(elements.CreateLabeledValue(Strings.LineKeyBias(), bias != null ? bias.Value : Strings.NoValue(), DataFreshness.AdjustInterval(bias != null ? bias.Order : 5, fresh), statSize - 3));
                stats.Add(elements.CreateLabeledValue(Strings.LineKeyTrend(), trend != null ? trend.Value : Strings.NoValue(), DataFreshness.AdjustInterval(trend != null ? trend.Order : 5, fresh), statSize - 3));
                stats.Add(elements.CreateLabeledValue(Strings.LineKeyLevel(), level != null ? level.Value : Strings.NoValue(), DataFreshness.AdjustInterval(level != null ? level.Order : 5, fresh), statSize - 3));
            }
            // Worked example: five stats with one section column give min(5, max(2, 2)) = 2
            // columns. Three section columns give min(5, 6) = 5. Compact mode always uses 2
            // columns.
            if (elements.Rebuilding && clientKeyFilter == null && stats.Count > 0)
                panel.Children.Add(UiFactory.CreateWrapGrid(stats, compact ? 2 : Math.Min(stats.Count, Math.Max(2, sectionColumns * 2))));
            // The command row and limits exist only in full Auto views. Buttons are enabled by the
            // same test Render uses for commandEnabled.
            if (Module == ScSuiteModule.Auto && clientKeyFilter == null)
            {
                StackPanel commands = elements.Rebuilding ? UiFactory.CreateHorizontalPanel() : null;
                if (commands != null) commands.Margin = new Thickness(0, 6, 0, 2);
                bool autoOn = report.IsApproved ?? false;
                foreach (ScSuiteCommandKind kind in new[] { ScSuiteCommandKind.AutoOn, ScSuiteCommandKind.AutoOff, ScSuiteCommandKind.ClosePosition, ScSuiteCommandKind.StopAutomation })
                {
                    ScSuiteCommandKind command = kind;
                    int tone;
                    // Tones used: StopAutomation is always 3. AutoOff is 0 when automation is on
                    // and 3 when it is off. AutoOn is 1 when on and 0 when off. ClosePosition is
                    // 0.
                    switch (kind)
                    {
                        case ScSuiteCommandKind.StopAutomation: tone = 3; break;
                        case ScSuiteCommandKind.AutoOff: tone = autoOn ? 0 : 3; break;
                        case ScSuiteCommandKind.AutoOn: tone = autoOn ? 1 : 0; break;
                        default: tone = 0; break;
                    }
                    CachedElementFactory.AddChild(commands, elements.CreateActionButton(
                        compact && kind == ScSuiteCommandKind.StopAutomation ? Strings.StopShortLabel() : SuiteLabels.CommandName(kind),
                        () => host.RunSafely(() =>
                        {
                            // The clicked card becomes the selection before ExecuteCommand reads
                            // selectedId, so the command targets this card even when another one
                            // was selected.
                            selectedId = cardId;
                            ExecuteCommand(command);
                        }),
                        session.IsCommandEnabled(kind) && !IsRedundant(session, kind),
                        tone,
                        Strings.CommandTipPrefix() + session.Target.Label + Strings.LabelIdSeparator() + session.Target.ShortId));
                }
                CachedElementFactory.AddChild(panel, commands);
                // A live result shows only on the card the pending command targets. Its tone is 1
                // when executed, 2 for the enum's default status and 3 for any other status.
                // Without a result, the card shows ackText if it is the command target, or an
                // empty line with tone 5.
                CommandEntry result = pendingCommandId != null && commandTargetId == cardId ? CommandTracker.GetResult(pendingCommandId) : null;
                CachedElementFactory.AddChild(panel, elements.CreateTextBlock(
                    result != null ? Strings.AckPrefix() + result.Text : commandTargetId == cardId ? ackText : Strings.Empty(),
                    result == null ? 5 : result.Status == ScCommandStatus.Executed ? 1 : result.Status == default(ScCommandStatus) ? 2 : 3,
                    11, false));
                // FindLimits decides whether the block appears. The same value feeds the layout
                // key, so the block's presence matches the key.
                LimitResult limits = FindLimits(session);
                if (limits != null)
                {
                    StackPanel limitsPanel = elements.Rebuilding ? new StackPanel { Margin = new Thickness(0, 4, 0, 2) } : null;
                    CachedElementFactory.AddChild(limitsPanel, elements.CreateTextBlock(Strings.LimitsTitlePrefix() + session.Target.Account, 4, 11.5, true));
                    UiFactory.AppendStatLines(limitsPanel, elements, limits);
                    CachedElementFactory.AddChild(panel, limitsPanel);
                }
            }
            // Each visible section becomes a small card with a clickable title. Expanded sections
            // list their plain lines, followed by a toggle for prefixed lines.
            List<UIElement> sectionCards = new List<UIElement>();
            foreach (ReportSection section in VisibleSections(report))
            {
                bool collapsed = IsSectionCollapsed(section.Name, compact);
                string sectionName = section.Name;
                // Only full views link a section to its own view, and only when the section name
                // parses as a module.
                string linkedView = clientKeyFilter == null ? FindGroupForKey(section.Name) : null;
                Border sectionCard = elements.Rebuilding ? new Border { Background = ScSuiteWindowBase.CardBrush, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 6), Margin = new Thickness(0, 6, 8, 0), VerticalAlignment = VerticalAlignment.Top } : null;
                StackPanel sectionPanel = elements.Rebuilding ? new StackPanel() : null;
                if (sectionCard != null) sectionCard.Child = sectionPanel;
                DockPanel sectionHeader = elements.Rebuilding ? new DockPanel { LastChildFill = true } : null;
                if (linkedView != null && sectionHeader != null)
                {
                    Button linkButton = ScSuiteWindowBase.CreateButton(Strings.OpenIcon(), () => host.RunSafely(() => host.OpenViewFor(linkedView, product)));
                    linkButton.FontSize = 10;
                    linkButton.ToolTip = string.Concat(Strings.SectionLinkTipPrefix(), linkedView, Strings.SectionLinkTipMiddle(), product, Strings.SectionLinkTipSuffix());
                    DockPanel.SetDock(linkButton, Dock.Right);
                    sectionHeader.Children.Add(linkButton);
                }
                // A collapsed title also shows the section's total line count, including lines
                // that would be filtered out when it is expanded.
                TextBlock title = elements.CreateTextBlock((collapsed ? Strings.CollapsedMark() : Strings.ExpandedMark()) + section.Name + (collapsed ? string.Concat(Strings.CountPrefix(), section.Lines.Count, Strings.CloseParen()) : Strings.Empty()), 4, 11.5, true);
                elements.textLog.Add(Strings.StringAt6076() + section.Name + Strings.SectionLogSuffix());
                Button toggle = elements.CreateIconButton(title, () => host.RunSafely(() =>
                {
                    // Stores the opposite of the current effective state, computed with
                    // host.Compact at click time. From then on this choice beats every default for
                    // the section. The factory's key is cleared before re-rendering.
                    sectionCollapse[string.Concat(Module, Strings.KeySeparator(), sectionName)] = !IsSectionCollapsed(sectionName, host.Compact);
                    elements.ClearKey();
                    Render();
                }), collapsed ? Strings.ExpandSectionTip() : Strings.CollapseSectionTip());
                if (sectionHeader != null)
                {
                    sectionHeader.Children.Add(toggle);
                    sectionPanel.Children.Add(sectionHeader);
                }
                if (!collapsed)
                {
                    StackPanel lines = elements.Rebuilding ? new StackPanel { Margin = new Thickness(0, 2, 0, 0) } : null;
                    // The placeholder flag from CategoryResolver applies to the plain lines only.
                    // Prefixed lines are always drawn with it set to false.
                    bool placeholder = CategoryResolver.IsPlaceholder(section.Name);
                    double labelWidth = compact ? 118 : 158;
                    int prefixed = 0;
                    // Filters the same way as the layout key. Prefixed lines are only counted in
                    // this pass and are drawn after the toggle, with their prefix stripped.
                    foreach (ReportLine line in section.Lines)
                    {
                        if (!IsDisplayable(line) || IsPromotedLine(section.Name, line)) continue;
                        if (MarkupText.HasPrefix(line.Key)) prefixed++;
                        else CachedElementFactory.AddChild(lines, elements.CreateDetailRow(Module == ScSuiteModule.MCEPro ? StatusFactory.ReplaceTokens(line.Key) : line.Key, Module == ScSuiteModule.MCEPro ? StatusFactory.ReplaceTokens(line.Value) : line.Value, DataFreshness.AdjustInterval(line.Order, fresh), placeholder, labelWidth));
                    }
                    if (prefixed > 0)
                    {
                        // Same toggle pattern as the section title, stored in prefixedCollapse
                        // under the same key shape.
                        bool prefixedCollapsed = IsPrefixedCollapsed(sectionName);
                        TextBlock hiddenLabel = elements.CreateTextBlock(string.Concat(new object[] { prefixedCollapsed ? Strings.CollapsedMark() : Strings.ExpandedMark(), Strings.HiddenLinesLabel(), prefixed, Strings.CloseParen() }), 5, 10.5, true);
                        Button hiddenToggle = elements.CreateIconButton(hiddenLabel, () => host.RunSafely(() =>
                        {
                            prefixedCollapse[string.Concat(Module, Strings.KeySeparator(), sectionName)] = !IsPrefixedCollapsed(sectionName);
                            elements.ClearKey();
                            Render();
                        }), prefixedCollapsed ? Strings.ShowHiddenTip() : Strings.HideHiddenTip());
                        if (elements.Rebuilding) hiddenToggle.Margin = new Thickness(0, 4, 0, 2);
                        CachedElementFactory.AddChild(lines, hiddenToggle);
                        if (!prefixedCollapsed)
                        {
                            foreach (ReportLine line in section.Lines)
                            {
                                if (IsDisplayable(line) && !IsPromotedLine(section.Name, line) && MarkupText.HasPrefix(line.Key))
                                    CachedElementFactory.AddChild(lines, elements.CreateDetailRow(MarkupText.StripPrefix(Module == ScSuiteModule.MCEPro ? StatusFactory.ReplaceTokens(line.Key) : line.Key), Module == ScSuiteModule.MCEPro ? StatusFactory.ReplaceTokens(line.Value) : line.Value, DataFreshness.AdjustInterval(line.Order, fresh), false, labelWidth));
                            }
                        }
                    }
                    CachedElementFactory.AddChild(sectionPanel, lines);
                }
                sectionCards.Add(sectionCard);
            }
            // Section cards share a wrap grid with at least one column.
            if (elements.Rebuilding && sectionCards.Count > 0)
                panel.Children.Add(UiFactory.CreateWrapGrid(sectionCards, Math.Max(1, sectionColumns)));
            return card;
        }

        /// <summary>
        /// Only a command that matches the current auto state can be redundant. If no command was
        /// sent from this view to the session, it is redundant. If one was sent, it stays
        /// non-redundant for 1.5 seconds: a command sent 1.0 s ago gives false, and one sent 2.0 s
        /// ago gives true.
        /// </summary>
        private bool IsRedundant(ScanSession session, ScSuiteCommandKind kind)
        {
            if (!MatchesCurrentState(session, kind)) return false;
            DateTime sentAt;
            if (session != null && lastCommandTimes.TryGetValue(session.Target.Id, out sentAt))
                return (DateTime.UtcNow - sentAt).TotalSeconds >= 1.5;
            return true;
        }

        /// <summary>
        /// Only AutoOn while IsApproved is true, or AutoOff while it is false, matches. A missing
        /// report or a null IsApproved never matches, so ClosePosition and StopAutomation are never
        /// redundant.
        /// </summary>
        private static bool MatchesCurrentState(ScanSession session, ScSuiteCommandKind kind)
        {
            if (session == null || session.Report == null || !session.Report.IsApproved.HasValue) return false;
            bool autoOn = session.Report.IsApproved.Value;
            return kind == ScSuiteCommandKind.AutoOn && autoOn || kind == ScSuiteCommandKind.AutoOff && !autoOn;
        }

        /// <summary>
        /// Handles one command for the selected card. A missing session records a no-selection
        /// message. A redundant AutoOn or AutoOff records an "already" message without submitting.
        /// Otherwise the user confirms where required, the command is submitted and the time,
        /// pending id and acknowledgement are stored. It does not render; the caller's next Render
        /// shows the result.
        /// </summary>
        private void ExecuteCommand(ScSuiteCommandKind kind)
        {
            string id = selectedId;
            ScanSession session = id != null ? CommandTracker.GetSnapshot(id) : null;
            if (session == null)
            {
                ackText = Strings.NoSelectionText();
                commandTargetId = id;
                return;
            }
            string label = session.Target.Label + Strings.LabelIdSeparator() + session.Target.ShortId;
            string confirm = null;
            if (IsRedundant(session, kind))
            {
                commandTargetId = id;
                pendingCommandId = null;
                ackText = SuiteLabels.CommandName(kind) + Strings.StatusSeparator() + (kind == ScSuiteCommandKind.AutoOn ? Strings.AlreadyOnText() : Strings.AlreadyOffText()) + Strings.AlreadySuffix();
                return;
            }
            // ClosePosition, StopAutomation and AutoOn ask for confirmation; AutoOff is sent
            // without a dialog.
            if (kind == ScSuiteCommandKind.ClosePosition) confirm = Strings.ConfirmClosePrefix() + label + Strings.ConfirmCloseSuffix();
            else if (kind == ScSuiteCommandKind.StopAutomation) confirm = Strings.ConfirmStopPrefix() + label + Strings.ConfirmStopSuffix();
            else if (kind == ScSuiteCommandKind.AutoOn) confirm = Strings.ConfirmAutoOnPrefix() + label + Strings.ConfirmAutoOnSuffix();
            // Set before the dialog so that a cancel message also appears under this card.
            commandTargetId = id;
            if (confirm != null && host.ShowMessage(confirm, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                pendingCommandId = null;
                ackText = SuiteLabels.CommandName(kind) + Strings.CancelledSuffix();
                return;
            }
            // The send time is recorded right after submitting. For the next 1.5 seconds
            // IsRedundant lets another matching command through.
            CommandEntry entry = CommandTracker.Submit(id, kind, null, Strings.CommandSource());
            lastCommandTimes[id] = DateTime.UtcNow;
            pendingCommandId = entry.Id;
            ackText = Strings.AckPrefix() + entry.Text;
            host.SetBusyState(true);
        }

        /// <summary>
        /// Runs the command for the current selection inside the host's RunSafely wrapper, the same
        /// way a click handler does.
        /// </summary>
        internal void RequestCommand(ScSuiteCommandKind kind)
        {
            host.RunSafely(() => ExecuteCommand(kind));
        }

        internal string T_Target { get { return targetText; } }

        internal string T_Head { get { return headText; } }

        /// <summary>
        /// Prefers the live result text of the pending command. Before a result exists, or without
        /// a pending command, it returns the stored ackText.
        /// </summary>
        internal string AckText
        {
            get
            {
                CommandEntry entry = pendingCommandId != null ? CommandTracker.GetResult(pendingCommandId) : null;
                if (entry == null) return ackText;
                return Strings.AckPrefix() + entry.Text;
            }
        }

        /// <summary>
        /// One label per rendered card id, in display order. Ids whose snapshot has since vanished
        /// are skipped, and an empty list becomes a single no-cards entry naming the module.
        /// </summary>
        internal List<string> GetLabels()
        {
            List<string> labels = new List<string>();
            foreach (string id in cardIds)
            {
                ScanSession session = CommandTracker.GetSnapshot(id);
                if (session != null) labels.Add(session.Target.Label + Strings.ShortIdSeparator() + session.Target.ShortId);
            }
            if (labels.Count == 0) labels.Add(Strings.NoCardsPrefix() + SuiteLabels.ModuleName(Module) + Strings.CloseParen());
            return labels;
        }

        /// <summary>
        /// An out-of-range index is ignored. A valid one changes the selection, drops the pending
        /// command and acknowledgement, and re-renders.
        /// </summary>
        internal void SelectIndex(int index)
        {
            if (index >= 0 && index < cardIds.Count)
            {
                selectedId = cardIds[index];
                pendingCommandId = null;
                ackText = Strings.Empty();
                Render();
            }
        }

        /// <summary>
        /// Reflects the last Render. A kind missing from the dictionary reads as disabled.
        /// </summary>
        internal bool IsCommandEnabled(ScSuiteCommandKind kind)
        {
            bool enabled;
            if (commandEnabled.TryGetValue(kind.ToString(), out enabled)) return enabled;
            return false;
        }

        /// <summary>
        /// Returns the text the factory accumulated, including the entries added to textLog during
        /// card builds.
        /// </summary>
        internal string GetCardState()
        {
            return elements.ToText();
        }

        /// <summary>
        /// Card count, column count and compact flag as of the last Render.
        /// </summary>
        internal int T_Cards { get { return cardIds.Count; } }

        internal int T_Cols { get { return lastColumns; } }

        internal bool T_Compact { get { return lastCompact; } }

        /// <summary>
        /// The flag is stored as the section's collapsed state, overriding its default, and the
        /// view is rebuilt.
        /// </summary>
        internal void SetExpanded(string section, bool collapsed)
        {
            sectionCollapse[string.Concat(Module, Strings.KeySeparator(), section)] = collapsed;
            elements.ClearKey();
            Render();
        }

        /// <summary>
        /// Sessions are sorted by cleaned product name (case-insensitive), then by registration time.
        /// This keeps card positions stable across renders, which the cached tree relies on.
        /// </summary>
        private static int CompareSessions(ScanSession left, ScanSession right)
        {
            int result = string.Compare(SuiteGroups.CleanName(left.Target.Product), SuiteGroups.CleanName(right.Target.Product), StringComparison.OrdinalIgnoreCase);
            if (result == 0) return left.Target.Timestamp.CompareTo(right.Target.Timestamp);
            return result;
        }

        /// <summary>
        /// Applies the clean setting to every chart only after a Yes; any other answer leaves
        /// everything unchanged.
        /// </summary>
        private void ConfirmCleanAll()
        {
            if (host.ShowMessage(Strings.ConfirmCleanAll(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            ProtectionState.ApplyCleanToAll(true);
            TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), Strings.CleanAllLog());
            Render();
        }

        /// <summary>
        /// Same confirmation flow as ConfirmCleanAll, applying false to every chart.
        /// </summary>
        private void ConfirmShowAll()
        {
            if (host.ShowMessage(Strings.ConfirmShowAll(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            ProtectionState.ApplyCleanToAll(false);
            TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), Strings.ShowAllLog());
            Render();
        }

        /// <summary>
        /// Flips the global dedup flag, then logs the new value read back from ProtectionState
        /// before re-rendering.
        /// </summary>
        private void ToggleDedup()
        {
            ProtectionState.SetDedup(!ProtectionState.Dedup);
            TraceLog.Write(Strings.LogSource(), Strings.LogArea(), Strings.LogProtection(), Strings.DedupLogPrefix() + (ProtectionState.Dedup ? Strings.OnWord() : Strings.OffWord()));
            Render();
        }
    }
}
