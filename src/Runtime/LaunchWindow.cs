/*
 * Runs a single-instance WPF tool window inside NinjaTrader. The user picks a template pattern, a
 * name, an interval and period, an optional account code and a target chart, and the window shows
 * the launch plan built from those choices before queuing a launch job. Open either hands back the
 * live registered window after re-preparing it, or creates, registers and shows a new one. Prepare
 * seeds the shared LaunchRequest, and Refresh recomputes the plan and rebuilds the body and button
 * bar, but only when a signature of all inputs has changed or the refresh is forced. A one-second
 * timer, chip clicks and text edits feed Refresh, and Execute re-plans and enqueues a job whose
 * status drives the footer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using App.Protection;
using Analysis;
using App.Guard;
using Licensing2;
using Resources;
using VelneFenLib;
using Runtime;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;

namespace Runtime
{
	public sealed class LaunchWindow : NTWindow
	{
		/// <summary>
		/// Guards reads and writes of current, shared by every caller of Open, T_Current and
		/// OnClosed.
		/// </summary>
		private static readonly object SyncRoot = new object();
		/// <summary>
		/// The registered window; OnClosed clears it only while it still points at the closing
		/// instance.
		/// </summary>
		private static LaunchWindow current;
		private readonly LaunchRequest request;
		/// <summary>
		/// Set once in OnClosed; Open and T_Current then treat the window as absent.
		/// </summary>
		private bool closed;
		/// <summary>
		/// Signature of the last rebuild; an unforced Refresh with an identical signature returns
		/// without touching the UI.
		/// </summary>
		private string lastSignature;
		/// <summary>
		/// Job from the latest Execute, cleared by Prepare; it drives the status text, the dismiss
		/// label and whether Execute is enabled.
		/// </summary>
		private LaunchJob job;
		private DateTime lastCheck;
		private readonly TextBox searchBox;
		private readonly TextBox periodBox;
		/// <summary>
		/// Key of the selected interval, compared against the first element of each
		/// IntervalCatalog.Indicators entry.
		/// </summary>
		private string interval;
		/// <summary>
		/// Empty while the period text is valid; otherwise it holds the validation message, shows a
		/// red hint and disables Execute.
		/// </summary>
		private string periodError;
		/// <summary>
		/// Last valid period; stays 1 until Prepare parses one or ApplyPeriodText accepts one.
		/// </summary>
		private int period;
		/// <summary>
		/// Raised around code-driven writes to periodBox so the text-changed handlers ignore them
		/// instead of re-validating and rebuilding.
		/// </summary>
		private bool suppressTextEvents;
		private readonly TextBlock titleText;
		private readonly TextBlock subtitleText;
		private readonly TextBlock statusText;
		private readonly StackPanel body;
		private readonly StackPanel buttonBar;
		private readonly global::System.Windows.Threading.DispatcherTimer timer;
		private LaunchResult plan;
		private List<AccountGroup> groups;
		/// <summary>
		/// Incremented by RunSafely for every swallowed exception, with LastError holding the
		/// latest type name and message.
		/// </summary>
		internal int ErrorCount;
		internal string LastError;
		/// <summary>
		/// Chips created by AddChip during the current rebuild; cleared at the start of each
		/// rebuild.
		/// </summary>
		internal readonly List<SelectableChip> ActionButtons;
		internal SelectableChip ExecuteButton;
		internal SelectableChip DismissButton;

		/// <summary>
		/// Reads current under the lock and checks closed outside it, so a window closed in between
		/// is replaced rather than reused.
		/// </summary>
		public static LaunchWindow Open(ScSuiteModule module, string chartId)
		{
			LaunchWindow window;
			bool taken = false;
			try { System.Threading.Monitor.Enter(SyncRoot, ref taken); window = current; }
			finally { if (taken) { System.Threading.Monitor.Exit(SyncRoot); } }
			if (window != null && !window.closed)
			{
				// Failures while re-preparing or activating are swallowed, so the caller still
				// receives the existing window.
				try { window.Prepare(module, chartId); window.Activate(); } catch { }
				return window;
			}
			// The new window is registered before Prepare and Show, so T_Current can return it
			// even if showing fails.
			window = new LaunchWindow();
			bool registered = false;
			try { System.Threading.Monitor.Enter(SyncRoot, ref registered); current = window; }
			finally { if (registered) { System.Threading.Monitor.Exit(SyncRoot); } }
			window.Prepare(module, chartId);
			try { window.Show(); } catch { }
			return window;
		}

		/// <summary>
		/// Returns the registered window only while it is still open, otherwise null.
		/// </summary>
		internal static LaunchWindow T_Current { get { lock (SyncRoot) { return current != null && !current.closed ? current : null; } } }

		/// <summary>
		/// Builds the layout once: a header docked top, a footer docked bottom and a scrolling body
		/// that fills the rest. The two text boxes are created here and re-parented into each
		/// rebuilt body instead of being recreated.
		/// </summary>
		private LaunchWindow()
		{
			request = new LaunchRequest();
			lastSignature = StringResources.B();
			lastCheck = DateTime.MinValue;
			searchBox = new TextBox { Width = 170, Margin = new Thickness(0, 0, 8, 6), FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = StringResources.BpO() };
			periodBox = new TextBox { Width = 64, Margin = new Thickness(0, 0, 8, 6), FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = StringResources.Bpo() };
			interval = StringResources.Tq();
			periodError = StringResources.B();
			period = 1;
			body = new StackPanel();
			buttonBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			timer = new global::System.Windows.Threading.DispatcherTimer();
			groups = new List<AccountGroup>();
			LastError = StringResources.B();
			ActionButtons = new List<SelectableChip>();
			Caption = StringResources.BpP();
			Width = 760;
			Height = 640;
			DockPanel root = new DockPanel { Background = ScSuiteWindowBase.BackdropBrush, LastChildFill = true };
			Border header = new Border { Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 8, 14, 8) };
			StackPanel headerPanel = new StackPanel();
			header.Child = headerPanel;
			titleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.PrimaryTextBrush };
			subtitleText = new TextBlock { FontSize = 11, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
			headerPanel.Children.Add(titleText);
			headerPanel.Children.Add(subtitleText);
			DockPanel.SetDock(header, Dock.Top);
			root.Children.Add(header);
			Border footer = new Border { Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
			DockPanel footerPanel = new DockPanel();
			footer.Child = footerPanel;
			// The button bar is docked right before the status text is added, so the status text
			// takes the remaining footer width.
			DockPanel.SetDock(buttonBar, Dock.Right);
			footerPanel.Children.Add(buttonBar);
			statusText = new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
			footerPanel.Children.Add(statusText);
			DockPanel.SetDock(footer, Dock.Bottom);
			root.Children.Add(footer);
			body.Margin = new Thickness(14, 10, 14, 10);
			// Added last so LastChildFill gives the body all space left between header and footer;
			// adding it earlier would break the docking.
			root.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(body));
			Content = root;
			ResourceInjector.ApplyTheme(this);
			Closed += OnClosed;
			// Each tick calls ReloadHosts, whose unforced Refresh rebuilds only when the signature
			// changed.
			timer.Interval = TimeSpan.FromMilliseconds(1000);
			timer.Tick += OnTimerTick;
			timer.Start();
			searchBox.TextChanged += OnSearchTextChanged;
			periodBox.TextChanged += OnPeriodTextChanged;
			InstrumentRolloverLoader.QueueRefresh();
		}

		/// <summary>
		/// Catches any exception from a UI callback, counts it and records its type name and
		/// message, so nothing propagates to the dispatcher.
		/// </summary>
		private void RunSafely(Action action)
		{
			try { action(); }
			catch (Exception ex) { ErrorCount++; LastError = ex.GetType().Name + StringResources.LP() + ex.Message; }
		}

		/// <summary>
		/// Resets the job, reloads hosts and fills the request either from an enabled chart
		/// matching chartId or from the active instrument's family.
		/// </summary>
		private void Prepare(ScSuiteModule module, string chartId)
		{
			request.Module = module; job = null; groups = ScanMonitor.Hosts; AccountGroup group = string.IsNullOrEmpty(chartId) ? null : ChartNames.FindChartById(groups, chartId);
			// From a chart: notes become the kind, the first token of the display name becomes the
			// pattern, the subtitle becomes the period (or a default when empty), and the chart id
			// becomes the target.
			if (group != null && group.IsEnabled) { request.Kind = group.Notes; request.Pattern = LicenseAliases.FirstToken(group.DisplayName); request.Name = group.DisplayName; request.Period = group.Subtitle.Length > 0 ? group.Subtitle : StringResources.yU(); request.TargetChartId = group.Id; }
			else
			{
				// Without a usable chart, a family missing from LaunchPlanner.ChartCodes falls
				// back to a default family, whose first parsed code becomes the pattern; name and
				// target are cleared.
				string family = FamilyCatalog.ExtractFamily(GetActiveInstrument()); if (Array.IndexOf(LaunchPlanner.ChartCodes, family) < 0) family = StringResources.CF(); request.Kind = family; request.Pattern = LaunchPlanner.ParseCodes(family)[0]; request.Name = StringResources.B(); request.TargetChartId = StringResources.B();
			}
			// An empty name takes the first name choice, or stays empty when there are none.
			if (request.Name.Length == 0) { List<string> names = GetNameChoices(); request.Name = names.Count > 0 ? names[0] : StringResources.B(); }
			// Only the Pred module needs an account code, and an existing one is kept.
			if (module == ScSuiteModule.Pred && request.Description.Length == 0) request.Description = GetDefaultCode();
			string parsedInterval; int parsedPeriod;
			// On a parse failure, interval and period keep their previous values.
			if (IntervalCatalog.TryParseInterval(request.Period, out parsedInterval, out parsedPeriod)) { interval = parsedInterval; period = parsedPeriod; }
			suppressTextEvents = true;
			try { periodBox.Text = period.ToString(CultureInfo.InvariantCulture); } finally { suppressTextEvents = false; }
			// Clears any old period error and forces a rebuild even if the signature matches.
			periodError = StringResources.B(); RunSafely(new Action(RefreshNow));
		}

		/// <summary>
		/// Yields an empty string when no current UI exists or reading it throws.
		/// </summary>
		private static string GetActiveInstrument()
		{
			try { var ui = VelneFenLib.Auto.ScSuiteUi.Current; return ui == null ? StringResources.B() : ui.Instrument; }
			catch { return StringResources.B(); }
		}

		/// <summary>
		/// Catalog lines for the pattern come first, then display names of enabled charts whose
		/// first token equals the pattern (case-insensitive) and that SameChart does not already
		/// match. So names[0] prefers a catalog line.
		/// </summary>
		private List<string> GetNameChoices() { List<string> names = TemplateCatalog.GetLinesFor(request.Pattern, DateTime.Now); foreach (AccountGroup group in groups) { if (group.IsEnabled && string.Equals(LicenseAliases.FirstToken(group.DisplayName), request.Pattern, StringComparison.OrdinalIgnoreCase) && !names.Any(name => ChartNames.SameChart(name, group.DisplayName))) names.Add(group.DisplayName); } return names; }

		/// <summary>
		/// Distinct codes from a scan, in scan order, skipping listed demo accounts; if the scan
		/// throws, whatever was collected so far (possibly nothing) is returned.
		/// </summary>
		internal static List<string> GetInstrumentNames()
		{
			List<string> names = new List<string>();
			try
			{
				AnalysisResult result = ScanMonitor.BuildScanResult(StringResources.Yd());
				foreach (TradeSettings settings in result.Items) if (!AccountAccess.IsListedDemoAccount(settings.Code) && !names.Contains(settings.Code)) names.Add(settings.Code);
			}
			catch { }
			return names;
		}

		/// <summary>
		/// Prefers the first code classified as a test code, then the first code, then a fixed
		/// default.
		/// </summary>
		private static string GetDefaultCode()
		{
			List<string> names = GetInstrumentNames();
			foreach (string name in names) if (AccountClassifier.IsTestCode(name)) return name;
			return names.Count > 0 ? names[0] : StringResources.aHI();
		}

		/// <summary>
		/// Used both by PlanLaunch and by the code chips to label and disable codes.
		/// </summary>
		private static bool IsBlocked(string code) { return AccountClassifier.Classify(code, true) == StringResources.sK(); }

		/// <summary>
		/// Refreshes hosts and lets the job queue match jobs to them before an unforced Refresh.
		/// </summary>
		private void ReloadHosts()
		{
			groups = ScanMonitor.Hosts;
			LaunchJobQueue.MatchJobs(groups);
			Refresh(false);
		}

		private static TextBlock CreateRowLabel(string text) { return new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Width = 110, VerticalAlignment = VerticalAlignment.Center }; }

		/// <summary>
		/// The click handler runs onSelect and then a forced Refresh inside RunSafely, so every
		/// chip choice rebuilds the window; callers place chip.Frame in a row.
		/// </summary>
		private SelectableChip AddChip(string text, bool selected, Action onSelect, string tooltip, bool enabled)
		{
			TextBlock label = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
			SelectableChip chip = new SelectableChip(label, SelectableChip.CompactStyle, delegate { RunSafely(delegate { onSelect(); Refresh(true); }); }, tooltip).AddLabels(new TextBlock[] { label });
			chip.Selected = selected; chip.Enabled = enabled; chip.Frame.Margin = new Thickness(0, 0, 6, 6); ActionButtons.Add(chip); return chip;
		}

		/// <summary>
		/// Lays out one row: a 110-wide label docked left and a WrapPanel of items filling the
		/// rest, appended to body.
		/// </summary>
		private void AddRow(string title, global::System.Collections.Generic.IEnumerable<UIElement> items)
		{
			DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
			TextBlock label = LaunchWindow.CreateRowLabel(title); DockPanel.SetDock(label, Dock.Left); row.Children.Add(label);
			WrapPanel wrap = new WrapPanel(); foreach (UIElement item in items) wrap.Children.Add(item); row.Children.Add(wrap); body.Children.Add(row);
		}

		internal LaunchResult T_Plan { get { return plan; } }

		internal LaunchRequest T_Req { get { return request; } }

		internal string T_Status { get { return statusText.Text; } }

		/// <summary>
		/// Joins every TextBlock text found under the body's children, in visual order.
		/// </summary>
		internal string T_Text { get { return string.Join(StringResources.CE(), body.Children.OfType<FrameworkElement>().SelectMany(LaunchWindow.CollectTexts).ToArray()); } }

		/// <summary>
		/// Walks depth-first: a TextBlock's own text, then a Panel's children, then a Border's
		/// child; other element types contribute nothing.
		/// </summary>
		private static global::System.Collections.Generic.IEnumerable<string> CollectTexts(FrameworkElement element) { var text = element as TextBlock; if (text != null) yield return text.Text; var panel = element as Panel; if (panel != null) foreach (UIElement child in panel.Children) { var childElement = child as FrameworkElement; if (childElement != null) foreach (string childText in LaunchWindow.CollectTexts(childElement)) yield return childText; } var border = element as Border; if (border != null && border.Child is FrameworkElement) foreach (string borderText in LaunchWindow.CollectTexts((FrameworkElement)border.Child)) yield return borderText; }

		internal void ScheduleReload() { RunSafely(new Action(ReloadHosts)); }

		/// <summary>
		/// The plan is recomputed on every call, even when the rebuild is then skipped.
		/// </summary>
		internal void Refresh(bool force)
		{
			plan = LaunchPlanner.PlanLaunch(groups, request, IsBlocked);
			// The signature covers the request, the plan, each chart's fields, search text,
			// interval, period, error, view mode, template refresh time, connections and job
			// state. State outside it cannot trigger an unforced rebuild.
			StringBuilder signature = new StringBuilder().Append(request.Module).Append('|').Append(request.Kind).Append(request.Pattern).Append(request.Name).Append(request.Period).Append(request.Description).Append(request.TargetChartId).Append('|').Append(plan.Kind).Append(plan.ChartId).Append(plan.Title).Append(plan.Message);
			foreach (AccountGroup group in groups) signature.Append('|').Append(group.Id).Append(group.DisplayName).Append(group.Subtitle).Append(group.ModulesText).Append(group.IsEnabled);
			bool advanced = VistaState.GetCurrent() == ScMceVista.AVANZADO; signature.Append(StringResources.BdV()).Append(searchBox.Text).Append(StringResources.Bpp()).Append(interval).Append(period).Append(periodError).Append(advanced ? StringResources.Bpq() : StringResources.BpQ()).Append(TemplateCatalog.LastRefreshUtc.Ticks).Append(DescribeConnections()); if (job != null) signature.Append(StringResources.BpR()).Append(job.StatusMessage).Append(job.IsResolved).Append(job.IsHandled);
			// lastSignature changes only when a rebuild actually happens.
			string text = signature.ToString(); if (!force && text == lastSignature) return; lastSignature = text;
			string moduleName = SuiteLabels.ModuleName(request.Module); titleText.Text = StringResources.Bpr() + moduleName; subtitleText.Text = request.Module == ScSuiteModule.Pred ? StringResources.BpT() : StringResources.BpS() + moduleName + StringResources.Bps();
			// Full teardown; ExecuteButton and DismissButton are reassigned below.
			body.Children.Clear(); ActionButtons.Clear(); buttonBar.Children.Clear();
			// The reused search box is still parented by the previous WrapPanel after body is
			// cleared, and a WPF element can have only one parent, so it is detached first.
			// Advanced view lists up to 16 templates with titles, basic view 10.
			LaunchWindow.Detach(searchBox); List<UIElement> templateChips = new List<UIElement> { searchBox }; foreach (Template template in TemplateCatalog.Search(searchBox.Text, advanced ? 16 : 10)) templateChips.Add(AddChip(template.Name + (advanced && template.Title.Length > 0 ? StringResources.a() + template.Title : StringResources.B()), string.Equals(request.Pattern, template.Name, StringComparison.OrdinalIgnoreCase), delegate { SelectPattern(template.Name); }, template.Title + (template.Description.Length > 0 ? StringResources.a() + template.Description : StringResources.B()), true).Frame);
			AddRow(advanced ? StringResources.BpU() : StringResources.Bpt(), templateChips); body.Children.Add(LaunchWindow.CreateHint(StringResources.Bpu() + TemplateCatalog.LastSource + StringResources.a() + DescribeConnections(), ScSuiteWindowBase.SecondaryTextBrush)); Template selectedTemplate = TemplateCatalog.FindByName(request.Pattern);
			// The current-pattern chip is always selected and its action does nothing, so clicking
			// it only forces a rebuild.
			AddRow(advanced ? StringResources.Bpv() : StringResources.BpV(), new UIElement[] { AddChip(request.Pattern + (selectedTemplate != null && selectedTemplate.Title.Length > 0 ? StringResources.a() + selectedTemplate.Title : StringResources.B()), true, DoNothing, StringResources.BpW(), true).Frame });
			// Choosing an interval clears the target chart and re-validates the existing period
			// text against the new interval; key is copied per iteration so each chip captures its
			// own value.
			if (!advanced) body.Children.Add(LaunchWindow.CreateHint(StringResources.Bpw(), ScSuiteWindowBase.SecondaryTextBrush)); List<string> names = GetNameChoices(); AddRow(StringResources.BpX(), names.Count == 0 ? new List<UIElement> { CreateHint(StringResources.Bpx() + request.Pattern, ScSuiteWindowBase.WarningBrush) } : names.Select(CreateNameChip).ToList()); List<UIElement> intervalChips = new List<UIElement>(); foreach (string[] entry in IntervalCatalog.Indicators) { string key = entry[0]; intervalChips.Add(AddChip(advanced ? entry[1] + StringResources.aM() + key + StringResources.aN() : entry[1], interval == key, delegate { interval = key; request.TargetChartId = StringResources.B(); ApplyPeriodText(); }, StringResources.BpY() + key, true).Frame); } AddRow(StringResources.Bpy(), intervalChips);
			// Quick period chips appear only for one specific interval key. Each writes the box
			// with events suppressed and then applies the text once, and a chip counts as selected
			// only when the period is valid and equal to it.
			body.Children.Add(LaunchWindow.CreateHint(StringResources.BpZ(), ScSuiteWindowBase.SecondaryTextBrush)); LaunchWindow.Detach(periodBox); List<UIElement> periodChips = new List<UIElement> { periodBox }; periodChips.Add(new TextBlock { Text = IntervalCatalog.GetDisplayName(interval).ToLowerInvariant(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) }); if (interval == StringResources.Tq()) foreach (int value in IntervalCatalog.CommonPeriods) { int choice = value; periodChips.Add(AddChip(choice.ToString(CultureInfo.InvariantCulture), periodError.Length == 0 && period == choice, delegate { suppressTextEvents = true; try { periodBox.Text = choice.ToString(CultureInfo.InvariantCulture); } finally { suppressTextEvents = false; } ApplyPeriodText(); }, StringResources.Bpz(), true).Frame); } AddRow(StringResources.BQA(), periodChips);
			if (periodError.Length > 0) body.Children.Add(LaunchWindow.CreateHint(StringResources.BeS() + periodError, ScSuiteWindowBase.NegativeBrush));
			// The current account code is inserted first when the scan did not return it.
			if (request.Module == ScSuiteModule.Pred) { List<string> codes = GetInstrumentNames(); if (!codes.Contains(request.Description) && request.Description.Length > 0) codes.Insert(0, request.Description); AddRow(StringResources.tC(), codes.Select(CreateCodeChip)); }
			ModuleSetup setup = ModuleSetup.Create(request.Module, request.Pattern, interval, period); StackPanel setupPanel; Border setupCard = UiFactory.CreateCard(StringResources.BQa() + SuiteLabels.ModuleName(request.Module), out setupPanel, new UIElement[0]); setupCard.Margin = new Thickness(0, 6, 0, 6); setupPanel.Children.Add(LaunchWindow.CreateLine(StringResources.BQB() + setup.Label, ScSuiteWindowBase.PositiveBrush)); setupPanel.Children.Add(LaunchWindow.CreateLine((setup.IsActive ? StringResources.BQC() : StringResources.BQb()) + setup.StatusText, setup.IsActive ? ScSuiteWindowBase.PositiveBrush : ScSuiteWindowBase.WarningBrush)); setupPanel.Children.Add(LaunchWindow.CreateLine((setup.IsAvailable ? StringResources.BQD() : StringResources.BQc()) + setup.Detail, setup.IsAvailable ? ScSuiteWindowBase.PositiveBrush : ScSuiteWindowBase.WarningBrush)); setupPanel.Children.Add(LaunchWindow.CreateLine(setup.Summary, ModuleSetup.IsSupported(request.Pattern) ? ScSuiteWindowBase.SecondaryTextBrush : ScSuiteWindowBase.WarningBrush)); setupPanel.Children.Add(LaunchWindow.CreateLine(setup.Tooltip, ScSuiteWindowBase.SecondaryTextBrush)); body.Children.Add(setupCard);
			// A chart chip is selected when explicitly targeted, or when no target is set and the
			// plan chose that chart. The new-chart chip works the same way using the new-chart
			// marker and plan kind NewChart. The no-match note is indented 110 to line up with row
			// content.
			List<AccountGroup> charts = LaunchPlanner.FindMatchingCharts(groups, request); List<UIElement> chartChips = new List<UIElement>(); foreach (AccountGroup chart in charts) chartChips.Add(AddChip(chart.Id + StringResources.a() + chart.Label + StringResources.a() + chart.ModulesText, request.TargetChartId == chart.Id || (request.TargetChartId.Length == 0 && plan.ChartId == chart.Id), delegate { request.TargetChartId = chart.Id; }, StringResources.BQd(), true).Frame); chartChips.Add(AddChip(StringResources.BQE(), request.TargetChartId == StringResources.yz() || (request.TargetChartId.Length == 0 && plan.Kind == ScLaunchKind.NewChart), SelectNewChart, StringResources.BQe() + request.Name + StringResources.a() + request.Period, true).Frame); AddRow(StringResources.BoD(), chartChips); if (charts.Count == 0) body.Children.Add(new TextBlock { Text = StringResources.Zf() + request.Name + StringResources.a() + request.Period + StringResources.BQF(), Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, Margin = new Thickness(110, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
			// Border colour follows the plan kind: Refuse is negative, OpenExisting is a warning,
			// and anything else is info. Notes are numbered from 1. Summary lines with a certain
			// prefix are highlighted when the account code is not a test code.
			StackPanel planPanel; Border planCard = UiFactory.CreateCard(plan.Title, out planPanel, new UIElement[0]); planCard.BorderBrush = plan.Kind == ScLaunchKind.Refuse ? ScSuiteWindowBase.NegativeBrush : (plan.Kind == ScLaunchKind.OpenExisting ? ScSuiteWindowBase.WarningBrush : ScSuiteWindowBase.InfoBrush); planCard.Margin = new Thickness(0, 8, 0, 0); planPanel.Children.Add(new TextBlock { Text = plan.Message, Foreground = ScSuiteWindowBase.PrimaryTextBrush, TextWrapping = TextWrapping.Wrap, FontSize = 12 }); int step = 0; foreach (string note in plan.Notes) planPanel.Children.Add(new TextBlock { Text = (++step) + StringResources.BQf() + note, Foreground = note == StringResources.Zj() ? ScSuiteWindowBase.WarningBrush : ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0) }); body.Children.Add(planCard); StackPanel summaryPanel; Border summaryCard = UiFactory.CreateCard(StringResources.Tz(), out summaryPanel, new UIElement[0]); summaryCard.Margin = new Thickness(0, 6, 0, 0); string accountKind = request.Description.Length == 0 ? StringResources.B() : (AccountClassifier.IsTestCode(request.Description) ? StringResources.BQG() : StringResources.aCN()); string patternLabel = request.Module == ScSuiteModule.Pred && ModuleSetup.IsSupported(request.Pattern) ? request.Pattern + StringResources.BQg() : request.Pattern; foreach (string line in SetupReport.BuildReport(request, accountKind, plan, patternLabel)) summaryPanel.Children.Add(LaunchWindow.CreateLine(line, line.StartsWith(StringResources.awc(), StringComparison.Ordinal) && accountKind == StringResources.aCN() ? ScSuiteWindowBase.WarningBrush : ScSuiteWindowBase.PrimaryTextBrush)); body.Children.Add(summaryCard);
			// Resolved jobs show positive, handled but unresolved jobs negative, and pending jobs
			// a warning.
			if (job != null) { statusText.Text = job.StatusMessage; statusText.Foreground = job.IsResolved ? ScSuiteWindowBase.PositiveBrush : (job.IsHandled ? ScSuiteWindowBase.NegativeBrush : ScSuiteWindowBase.WarningBrush); }
			else { statusText.Text = StringResources.BQH(); statusText.Foreground = ScSuiteWindowBase.SecondaryTextBrush; }
			TextBlock dismissLabel = new TextBlock { Text = job != null && job.IsResolved ? StringResources.atc() : StringResources.BDH(), FontSize = 12, FontWeight = FontWeights.SemiBold }; DismissButton = new SelectableChip(dismissLabel, SelectableChip.DefaultStyle, CloseSafely, StringResources.BQh()).AddLabels(new TextBlock[] { dismissLabel }); DismissButton.Frame.Margin = new Thickness(0, 0, 8, 0); buttonBar.Children.Add(DismissButton.Frame);
			// Execute appears only when the plan supplies a button label. It is enabled with no
			// job, a finished job (resolved or handled), or a Focus plan.
			if (plan.Button.Length > 0) { TextBlock executeLabel = new TextBlock { Text = plan.Button, FontSize = 12, FontWeight = FontWeights.Bold }; ExecuteButton = new SelectableChip(executeLabel, SelectableChip.CompactStyle, ExecuteSafely, plan.Kind == ScLaunchKind.OpenExisting ? StringResources.BQi() : StringResources.BQI() + plan.Target).AddLabels(new TextBlock[] { executeLabel }); ExecuteButton.Selected = true; ExecuteButton.Enabled = job == null || job.IsResolved || job.IsHandled || plan.Kind == ScLaunchKind.Focus; buttonBar.Children.Add(ExecuteButton.Frame); }
			else ExecuteButton = null;
			// An invalid period disables Execute whatever the job state.
			if (ExecuteButton != null && periodError.Length > 0) ExecuteButton.Enabled = false;
			// An OpenExisting plan also offers a button that forces a new chart instead.
			if (plan.Kind == ScLaunchKind.OpenExisting) { TextBlock newChartLabel = new TextBlock { Text = StringResources.BQJ(), FontSize = 12, FontWeight = FontWeights.SemiBold }; var newChartButton = new SelectableChip(newChartLabel, SelectableChip.DefaultStyle, OpenAsNewChart, StringResources.BQj()).AddLabels(new TextBlock[] { newChartLabel }); newChartButton.Frame.Margin = new Thickness(8, 0, 0, 0); buttonBar.Children.Add(newChartButton.Frame); }
		}

		private static void Detach(FrameworkElement element) { Panel parent = element.Parent as Panel; if (parent != null) parent.Children.Remove(element); }

		/// <summary>
		/// Puts focus back with the caret at the end after a rebuild re-parents the box, so typing
		/// can continue; failures are ignored.
		/// </summary>
		private static void RestoreFocus(TextBox box) { try { box.Focus(); box.CaretIndex = box.Text.Length; } catch { } }

		private static TextBlock CreateHint(string text, System.Windows.Media.Brush brush) { return new TextBlock { Text = text, Foreground = brush, FontSize = 11, Margin = new Thickness(110, 0, 0, 6), TextWrapping = TextWrapping.Wrap }; }

		private static TextBlock CreateLine(string text, System.Windows.Media.Brush brush) { return new TextBlock { Text = text, Foreground = brush, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) }; }

		/// <summary>
		/// Null becomes empty and the pattern is upper-cased before its family is resolved. The
		/// target chart is cleared and the name reset to the first choice.
		/// </summary>
		private void SelectPattern(string pattern) { request.Pattern = (pattern ?? StringResources.B()).ToUpperInvariant(); request.Kind = FamilyCatalog.ResolveKnownFamily(request.Pattern); request.TargetChartId = StringResources.B(); List<string> names = GetNameChoices(); request.Name = names.Count > 0 ? names[0] : StringResources.B(); }

		/// <summary>
		/// On failure only periodError changes, so period and request.Period keep their last valid
		/// values. For example, box text "5" that validates sets period to 5, formats
		/// request.Period from interval and 5, and clears the target.
		/// </summary>
		private void ApplyPeriodText() { int value; string error = IntervalCatalog.Validate(interval, periodBox.Text, out value); periodError = error ?? StringResources.B(); if (error == null) { period = value; request.Period = IntervalCatalog.FormatPeriod(interval, value); request.TargetChartId = StringResources.B(); } }

		/// <summary>
		/// Lists each connection's name with a connected marker or its status; a connection that
		/// throws is skipped. An empty list and a total failure each give a fixed text.
		/// </summary>
		private static string DescribeConnections() { try { List<string> names = new List<string>(); foreach (Connection connection in Connection.Connections) try { names.Add(connection.Options.Name + (connection.Status == ConnectionStatus.Connected ? StringResources.BQK() : StringResources.aM() + connection.Status + StringResources.aN())); } catch { } return names.Count == 0 ? StringResources.BQL() : StringResources.BQk() + string.Join(StringResources.Bt(), names.ToArray()); } catch { return StringResources.BQl(); } }

		/// <summary>
		/// Re-reads hosts and re-plans right before enqueuing, so a plan from the last rebuild is
		/// never reused; a Refuse plan only forces a rebuild.
		/// </summary>
		private void Execute()
		{
			groups = ScanMonitor.Hosts; plan = LaunchPlanner.PlanLaunch(groups, request, IsBlocked); if (plan.Kind == ScLaunchKind.Refuse) { Refresh(true); return; }
			// The queued job gets its own copy of the request, so later edits in the window do not
			// change it; the plan's chart id wins over the user's target when present.
			LaunchRequest launch = new LaunchRequest { Module = request.Module, Kind = request.Kind, Pattern = request.Pattern, Name = request.Name, Period = request.Period, Description = request.Description, TargetChartId = plan.ChartId.Length > 0 ? plan.ChartId : request.TargetChartId }; job = LaunchJobQueue.Enqueue(launch, plan, groups); Refresh(true);
		}

		/// <summary>
		/// Clears current only when it still refers to this window, so a newer registered window
		/// survives this one closing.
		/// </summary>
		private void OnClosed(object sender, EventArgs e) { closed = true; try { timer.Stop(); } catch { } lock (SyncRoot) if (object.ReferenceEquals(current, this)) current = null; }

		private void OnTimerTick(object sender, EventArgs e) { RunSafely(new Action(ReloadHosts)); }

		/// <summary>
		/// Each keystroke forces a rebuild, which re-parents the box, so focus is restored
		/// afterwards.
		/// </summary>
		private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { RunSafely(delegate { if (suppressTextEvents) return; Refresh(true); LaunchWindow.RestoreFocus(searchBox); }); }

		/// <summary>
		/// Validates first so the rebuild shows the new error state or period.
		/// </summary>
		private void OnPeriodTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { RunSafely(delegate { if (suppressTextEvents) return; ApplyPeriodText(); Refresh(true); LaunchWindow.RestoreFocus(periodBox); }); }

		private void RefreshNow() { Refresh(true); }

		private static void DoNothing() { }

		/// <summary>
		/// Picking a name clears the target chart, so the plan re-chooses one.
		/// </summary>
		private UIElement CreateNameChip(string name) { return AddChip(name, ChartNames.SameChart(name, request.Name), delegate { request.Name = name; request.TargetChartId = StringResources.B(); }, StringResources.BQM(), true).Frame; }

		/// <summary>
		/// Blocked codes get their own suffix and tooltip and are disabled; others are labeled as
		/// test or non-test.
		/// </summary>
		private UIElement CreateCodeChip(string code) { return AddChip(code + (IsBlocked(code) ? StringResources.BQn() : AccountClassifier.IsTestCode(code) ? StringResources.BQN() : StringResources.BQm()), code == request.Description, delegate { request.Description = code; }, IsBlocked(code) ? StringResources.BQo() : StringResources.BQO(), !IsBlocked(code)).Frame; }

		/// <summary>
		/// Refresh compares the target against this same marker to select the new-chart chip.
		/// </summary>
		private void SelectNewChart() { request.TargetChartId = StringResources.yz(); }

		private void CloseSafely() { RunSafely(new Action(Close)); }

		private void ExecuteSafely() { RunSafely(new Action(Execute)); }

		private void OpenAsNewChart() { RunSafely(delegate { request.TargetChartId = StringResources.yz(); Refresh(true); }); }

	}
}
