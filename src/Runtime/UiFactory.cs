/*
 * Static builders for the suite windows' layout pieces. Cards return their inner stack panel
 * through an out parameter, so callers fill the body below an optional header. The limit status
 * section turns a LimitResult into texts and progress bars through a CachedElementFactory, and
 * DescribeStats summarizes the same conditions as one string. The grid helpers set up star or
 * fixed columns and place children by row and column, adding auto-height rows as needed.
 * CreateChip assembles a two-label SelectableChip whose labels follow the chip's state.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Analysis;
using App.Guard;
using Resources;
#endregion

namespace Runtime
{
    /// <summary>
    /// Shared visual primitives for the suite windows: section cards, grids, labeled rows,
    /// limit status lines and selectable chips.
    /// </summary>
    internal static class UiFactory
    {
        #region Constants
        /// <summary>
        /// The family name comes from a resource; CreateChip uses this font for chip labels.
        /// </summary>
        internal static readonly System.Windows.Media.FontFamily DisplayFont = new System.Windows.Media.FontFamily(StringResources.BNE());
        internal const string IconGlyphFirst = "\uE7B3";
        internal const string IconGlyphSecond = "\uE82D";
        internal const string IconGlyphThird = "\uE710";
        internal const string IconGlyphFourth = "\uE9D2";
        #endregion

        #region Card
        // A standard section card: a rounded panel with an optional title row (title on the left,
        // action elements docked right) and a body stack panel handed back through the out-var.
        // Returns the outer Border for embedding in a parent stack panel.
        internal static Border CreateCard(string title, out StackPanel body, params UIElement[] actions)
        {
            Border card = new Border
            {
                Background = ScSuiteWindowBase.PanelBrush,
                BorderBrush = ScSuiteWindowBase.CardEdgeBrush,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(12.0, 8.0, 12.0, 10.0),
                Margin = new Thickness(0.0, 0.0, 10.0, 10.0)
            };
            StackPanel content = new StackPanel();
            card.Child = content;

            // A header row is built when there is a title or at least one action. Because params
            // passes an empty array when no actions are given, a titled card still gets an empty
            // action panel. When only actions are given, the title falls back to
            // StringResources.B().
            if (title != null || (actions != null && actions.Length > 0))
            {
                DockPanel header = new DockPanel { LastChildFill = true, Margin = new Thickness(0.0, 0.0, 0.0, 6.0) };
                if (actions != null)
                {
                    StackPanel actionPanel = new StackPanel { Orientation = Orientation.Horizontal };
                    foreach (UIElement action in actions) { if (action != null) actionPanel.Children.Add(action); }
                    // The action panel is docked right and added before the title, so
                    // LastChildFill hands the title the remaining width and lets it wrap.
                    DockPanel.SetDock(actionPanel, Dock.Right);
                    header.Children.Add(actionPanel);
                }
                header.Children.Add(new TextBlock { Text = title ?? StringResources.B(), FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.InfoBrush, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                content.Children.Add(header);
            }
            // The body is the same panel that holds the header, so children a caller appends
            // appear below the header row.
            body = content;
            return card;
        }
        // Card with an optional one-line note beneath the header row.
        internal static Border CreateNotedCard(string title, string note, out StackPanel body, params UIElement[] actions)
        {
            Border card = CreateCard(title, out body, actions);
            // The note goes right after the header, and its top margin of -4 eats into the
            // header's 6-unit bottom margin, leaving a 2-unit gap. A null or empty note adds
            // nothing.
            if (!string.IsNullOrEmpty(note))
            {
                body.Children.Add(new TextBlock
                {
                    Text = note, Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0.0, -4.0, 0.0, 8.0)
                });
            }
            return card;
        }

        // A horizontal holder for card header actions.
        internal static StackPanel CreateHorizontalPanel() { return new StackPanel { Orientation = Orientation.Horizontal }; }
        #endregion

        #region StatusPanel
        // Appends the limit status lines (block notice, funding notice, drawdown, day target,
        // evaluation target) for an active limit result.
        internal static void AppendStatLines(Panel panel, CachedElementFactory factory, LimitResult result)
        {
            // Lines appear in a fixed order, and each only when its condition holds: the block
            // notice, then the funding notice, then one progress bar for each of drawdown, day
            // target and evaluation target whose amount is above zero.
            if (result == null || !result.IsActive) { return; }
            if (result.IsBlocked) { CachedElementFactory.AddChild(panel, factory.CreateTextBlock(StringResources.Bmy() + result.BlockReasons + StringResources.BmZ(), 3, 11.5, true)); }
            if (result.FundingMissing) { CachedElementFactory.AddChild(panel, factory.CreateSubtleText(StringResources.Bmz(), 10.5)); }
            // The bar level is 3 when breached or when the used ratio is at least 0.75, 2 from
            // 0.5, and otherwise 1; a NaN ratio fails both comparisons and gets 1, and a ratio of
            // 0.6 gives 2. The caption is the breached text, or a no-baseline text when there is
            // no baseline, or else the used, margin, amount and level values formatted by
            // ValueFormatter.
            if (result.DrawdownAmount > 0.0) { CachedElementFactory.AddChild(panel, factory.CreateProgressBar(StringResources.BNA() + DrawdownRule.ModeLabel(result.Mode) + StringResources.aN(), result.DrawdownUsedRatio, result.DrawdownBreached ? 3 : (!double.IsNaN(result.DrawdownUsedRatio) && result.DrawdownUsedRatio >= 0.75 ? 3 : (!double.IsNaN(result.DrawdownUsedRatio) && result.DrawdownUsedRatio >= 0.5 ? 2 : 1)), result.DrawdownBreached ? StringResources.afd() : (!result.HasBaseline ? StringResources.BNa() : StringResources.aco() + ValueFormatter.FormatNegativeMarked(result.DrawdownUsed) + StringResources.acQ() + ValueFormatter.FormatNegativeMarked(result.DrawdownMargin) + StringResources.gx() + ValueFormatter.FormatNegativeMarked(result.DrawdownAmount) + StringResources.aFt() + ValueFormatter.FormatNegativeMarked(result.DrawdownLevel)))); }
            // The day bar uses level 1 once its target is reached and 4 before that; until then
            // the caption shows the day's profit against the target amount.
            if (result.DayTargetAmount > 0.0) { CachedElementFactory.AddChild(panel, factory.CreateProgressBar(StringResources.BNB(), result.DayTargetProgress, result.DayTargetReached ? 1 : 4, result.DayTargetReached ? StringResources.afe() : ValueFormatter.FormatSignedValue(result.DayProfit) + StringResources.gx() + ValueFormatter.FormatNegativeMarked(result.DayTargetAmount))); }
            // Same level rule as the day bar, and the label also carries the effective floor.
            if (result.EvaluationTargetAmount > 0.0) { CachedElementFactory.AddChild(panel, factory.CreateProgressBar(StringResources.BNb() + ValueFormatter.FormatNegativeMarked(result.EffectiveFloor) + StringResources.aN(), result.EvaluationProgress, result.EvaluationTargetReached ? 1 : 4, result.EvaluationTargetReached ? StringResources.aff() : ValueFormatter.FormatSignedValue(result.EvaluationProfit) + StringResources.gx() + ValueFormatter.FormatNegativeMarked(result.EvaluationTargetAmount))); }
        }
        internal static string DescribeStats(LimitResult result)
        {
            // Uses the same conditions as AppendStatLines, so the summary names the same parts
            // that get lines, though in a different order: drawdown, day target, evaluation,
            // block, funding. An absent or inactive result yields StringResources.B(), as does
            // each missing part.
            if (result == null || !result.IsActive) { return StringResources.B(); }
            return StringResources.BNC() + (result.DrawdownAmount > 0.0 ? StringResources.yN() : StringResources.B()) + (result.DayTargetAmount > 0.0 ? StringResources.BLp() : StringResources.B()) + (result.EvaluationTargetAmount > 0.0 ? StringResources.BNc() : StringResources.B()) + (result.IsBlocked ? StringResources.BND() : StringResources.B()) + (result.FundingMissing ? StringResources.BNd() : StringResources.B());
        }
        #endregion

        #region BreakdownPanel
        // Lays the given elements out left-to-right, top-to-bottom over equal star columns.
        internal static Grid CreateWrapGrid(List<UIElement> items, int columns)
        {
            Grid grid = new Grid();
            // Column counts below one are clamped to one, which keeps the divisions below from
            // dividing by zero.
            columns = Math.Max(1, columns);
            for (int column = 0; column < columns; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            }
            // The row count is a ceiling division: 7 items over 3 columns gives (7 + 2) / 3 = 3
            // rows, and an empty list gives none.
            for (int rowCount = (items.Count + columns - 1) / columns, row = 0; row < rowCount; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int index = 0; index < items.Count; index++)
            {
                // Items fill row by row, so index 5 with 3 columns lands in row 1, column 2.
                Grid.SetRow(items[index], index / columns);
                Grid.SetColumn(items[index], index % columns);
                grid.Children.Add(items[index]);
            }
            return grid;
        }
        #endregion

        #region ReadinessGrid
        // A two-column grid: column 0 has the given fixed label width, column 1 stretches.
        internal static Grid CreateTwoColumnGrid(out Grid grid, double labelWidth)
        {
            // The same grid comes back through the out parameter and the return value, so a caller
            // can keep a reference and embed it in one expression.
            grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            return grid;
        }

        // Appends one label/value row into a grid from CreateTwoColumnGrid; nothing is added
        // when the factory is not rebuilding or the grid is null.
        internal static void AddLabeledRow(Grid grid, CachedElementFactory factory, string label, string value, int valueLevel)
        {
            // Both text blocks are requested and MergeLastEntry is called on every call, before
            // the Rebuilding check, so the factory gets the same sequence of calls whether or not
            // the grid changes.
            TextBlock labelText = factory.CreateSubtleText(label, 11.5);
            TextBlock valueText = factory.CreateTextBlock(value, valueLevel, 12.0, true);
            factory.MergeLastEntry();
            if (!factory.Rebuilding || grid == null) { return; }
            // The new row's index is the current row count, so each call appends below the
            // previous one; a grid holding two rows puts this pair in row 2.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            labelText.Margin = new Thickness(0.0, 1.0, 8.0, 1.0);
            valueText.Margin = new Thickness(0.0, 1.0, 0.0, 1.0);
            valueText.FontWeight = FontWeights.SemiBold;
            Grid.SetRow(labelText, row); Grid.SetColumn(labelText, 0);
            Grid.SetRow(valueText, row); Grid.SetColumn(valueText, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
        }
        #endregion

        #region Chips
        // A chip showing a label in the display font followed by a semi-bold value.
        internal static SelectableChip CreateChip(string label, string value, SelectableChip.ChipStyle style, Action onClick, string toolTip)
        {
            // Both text blocks are registered as chip labels, so their foreground follows the
            // selected and disabled states. The value does not wrap, so a long value widens the
            // chip instead of adding lines.
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock labelText = new TextBlock { Text = label, FontFamily = DisplayFont, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0.0, 0.0, 6.0, 0.0) };
            TextBlock valueText = new TextBlock { Text = value, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(labelText);
            content.Children.Add(valueText);
            return new SelectableChip(content, style, onClick, toolTip).AddLabels(labelText, valueText);
        }
        #endregion

        #region Grid helpers
        // A grid with one star column per given weight.
        internal static Grid CreateStarGrid(double[] weights)
        {
            Grid grid = new Grid();
            // Star widths share space in proportion to weight, so weights {2, 1} give the first
            // column two thirds of the width. No rows are created here; AddToGridCell adds them.
            foreach (double weight in weights)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
            }
            return grid;
        }

        // Places an element into a grid cell, adding auto-height rows until the row exists.
        internal static void AddToGridCell(Grid grid, UIElement element, int row, int column)
        {
            // A null grid or element is ignored.
            if (grid == null || element == null) { return; }
            // Rows are added up to the requested index, so placing into row 2 of an empty grid
            // creates three auto rows. The column is not created here.
            while (grid.RowDefinitions.Count <= row)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        #endregion
    }
}
