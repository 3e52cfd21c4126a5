/*
 * Shows recent alerts from the trace log as a table filtered by one chosen severity, with one chip
 * per severity in the header. Refresh builds a key from the severity, the alert count and each
 * alert's timestamp. CachedElementFactory uses that key to decide whether the list must be
 * rebuilt. When it is rebuilt, a new card, header grid and striped rows replace the old content.
 * When it is not, the element calls still run but no containers are made and AddCell does nothing.
 * Selecting a chip or calling SetSeverity forces a rebuild.
 */
namespace Runtime
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using VelneFenLib;
	using App.Protection;
	using Analysis;
	using App.Guard;
	using Resources;

	// History tab: recent alerts, filtered by severity.
	internal sealed class SeverityPanel
	{
		private readonly ScSuiteWindowBase window;
		internal readonly UIElement Root;
		private readonly StackPanel listPanel = new StackPanel();
		private readonly CachedElementFactory elements = new CachedElementFactory();
		/// <summary>
		/// Initial filter; the matching chip is highlighted on the first Refresh.
		/// </summary>
		private ScSev selectedSeverity = ScSev.Operativa;
		private readonly List<SelectableChip> chips = new List<SelectableChip>();
		/// <summary>
		/// The chips, their captions and this array share positions, so chip i selects
		/// severities[i].
		/// </summary>
		private readonly ScSev[] severities = new ScSev[] { ScSev.Info, ScSev.Operativa, ScSev.Warning, ScSev.Critica };

		internal SeverityPanel(ScSuiteWindowBase owner)
		{
			window = owner;
			DockPanel dock = new DockPanel { LastChildFill = true };
			StackPanel header = UiFactory.CreateHorizontalPanel();
			header.Margin = new Thickness(0, 0, 0, 8);
			header.Children.Add(new TextBlock { Text = StringResources.BNV(), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
			string[] captions = new string[] { StringResources.BNv(), StringResources.BNW(), StringResources.BNw(), StringResources.BNX() };
			for (int i = 0; i < severities.Length; i++)
			{
				ScSev severity = severities[i];
				TextBlock label = new TextBlock { Text = captions[i], FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
				SelectableChip chip = new SelectableChip(label, SelectableChip.CompactStyle, delegate
				{
					window.RunSafely(delegate
					{
						selectedSeverity = severity;
						Refresh(true);
					});
				}, null).AddLabels(new TextBlock[] { label });
				chip.Frame.Margin = new Thickness(0, 0, 5, 0);
				chips.Add(chip);
				header.Children.Add(chip.Frame);
			}
			DockPanel.SetDock(header, Dock.Top);
			dock.Children.Add(header);
			dock.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(listPanel));
			Root = dock;
		}

		internal void Refresh(bool rebuild)
		{
			int index;
			for (index = 0; index < chips.Count; index++)
			{
				chips[index].Selected = severities[index] == selectedSeverity;
			}
			List<AlertEntry> alerts = AlertCache.Snapshot(TraceLog.GetRecent(null, 600), selectedSeverity, 300);
			// The key changes whenever the severity, the count or any alert time changes. For
			// example, severity value 1 with two alerts gives the prefix followed by
			// 1|2|ticks|ticks.
			StringBuilder key = new StringBuilder(StringResources.aeI()).Append((int)selectedSeverity).Append('|').Append(alerts.Count);
			foreach (AlertEntry alert in alerts)
			{
				key.Append('|').Append(alert.Timestamp.Ticks);
			}
			// Clearing the stored key makes BeginSection treat any key as new, which forces a full
			// rebuild.
			if (rebuild) elements.ClearKey();
			if (elements.BeginSection(key.ToString())) listPanel.Children.Clear();
			StackPanel body = null;
			// The card and its body exist only while rebuilding; otherwise body stays null.
			Border card = elements.Rebuilding ? UiFactory.CreateNotedCard(StringResources.BNx(), StringResources.BNY(), out body, new UIElement[0]) : null;
			if (alerts.Count == 0)
			{
				CachedElementFactory.AddChild(body, elements.CreateTextBlock(StringResources.BNy(), 1, 12, false));
			}
			else
			{
				// Star widths for time, category, subject, severity, message and state. The
				// message column gets most of the space.
				double[] columns = new double[] { 0.9, 1, 1.1, 1, 5, 1.2 };
				Grid headerGrid = elements.Rebuilding ? UiFactory.CreateStarGrid(columns) : null;
				if (headerGrid != null) headerGrid.Margin = new Thickness(8, 0, 8, 3);
				string[] titles = new string[] { StringResources.tk(), StringResources.BGK(), StringResources.tC(), StringResources.BNZ(), StringResources.Uo(), StringResources.Uj() };
				for (int column = 0; column < titles.Length; column++)
				{
					TextBlock title = elements.CreateSubtleText(titles[column], 10);
					if (elements.Rebuilding) { title.FontWeight = FontWeights.SemiBold; UiFactory.AddToGridCell(headerGrid, title, 0, column); }
				}
				CachedElementFactory.AddChild(body, headerGrid);
				int rowIndex = 0;
				foreach (AlertEntry alert in alerts)
				{
					// Rows alternate between the card brush and a fixed darker colour, starting
					// with the card brush on row 0.
					Border rowBorder = elements.Rebuilding ? new Border { Background = (rowIndex % 2 == 0 ? ScSuiteWindowBase.CardBrush : ScSuiteWindowBase.BrushFromRgb(34, 38, 46)), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 0, 2) } : null;
					Grid row = elements.Rebuilding ? UiFactory.CreateStarGrid(columns) : null;
					if (rowBorder != null) rowBorder.Child = row;
					int rank = AlertCache.RankFor(alert.Severity);
					// Alerts from today use one time format, older ones another; both use the
					// invariant culture.
					AddCell(row, 0, elements.CreateTextBlock(alert.Timestamp.ToString(alert.Timestamp.Date == DateTime.Today ? StringResources.adi() : StringResources.aQs(), CultureInfo.InvariantCulture), 0, 11.5, false));
					AddCell(row, 1, elements.CreateTextBlock(alert.Category, 0, 11.5, true));
					// An empty subject shows a placeholder in tone 5 instead of the default tone.
					AddCell(row, 2, elements.CreateTextBlock(alert.Subject.Length > 0 ? alert.Subject : StringResources.It(), alert.Subject.Length > 0 ? 0 : 5, 11.5, false));
					AddCell(row, 3, elements.CreateTag(AlertCache.LabelFor(alert.Severity), rank));
					// The message takes the severity's colour rank only at Warning or above.
					AddCell(row, 4, elements.CreateTextBlock(alert.Message, alert.Severity >= ScSev.Warning ? rank : 0, 11.5, false));
					AddCell(row, 5, elements.CreateTextBlock(alert.State, alert.State == StringResources.cI() ? rank : 5, 11, alert.State == StringResources.cI()));
					CachedElementFactory.AddChild(body, rowBorder);
					rowIndex++;
				}
			}
			// The card is added only on a rebuild; otherwise the existing children stay as they
			// were.
			if (elements.Rebuilding) listPanel.Children.Add(card);
		}

		private void AddCell(Grid grid, int column, FrameworkElement element)
		{
			// The grid is null when not rebuilding, so nothing is placed.
			if (!elements.Rebuilding) return;
			element.Margin = new Thickness(0, 1, 8, 1);
			element.HorizontalAlignment = HorizontalAlignment.Left;
			UiFactory.AddToGridCell(grid, element, 0, column);
		}

		internal string GetText()
		{
			return elements.ToText();
		}

		internal void SetSeverity(ScSev severity)
		{
			selectedSeverity = severity;
			Refresh(true);
		}
	}
}
