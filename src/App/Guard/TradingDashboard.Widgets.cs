/*
 * Shows report sections as WPF cards, each with a bold title and a two-column grid of key and
 * value rows, and keeps a plain-text copy for export. Render builds a layout key from the section
 * names, line keys and, when there are no sections, the placeholder; only a changed key makes
 * Rebuild recreate the controls. Rebuild stores the value TextBlocks in the same order Render
 * later walks the lines, so the running index bi finds the right block. Each Render also refills
 * the export lines that ToText joins.
 */
using System.Windows.Controls;
using App.Protection;
using Resources;

namespace App.Guard
{
    // Section panel renderer. One TextBlock per line, grouped per section.
    // The layout is cached on a key built from the section names and line keys,
    // so steady-state refreshes only update the value texts and brushes.
    internal sealed class SummaryView
    {
        public readonly System.Windows.Controls.StackPanel ContentPanel = new System.Windows.Controls.StackPanel();
        /// <summary>
        /// Value blocks in section-then-line order; Render relies on this order matching its own
        /// loop.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Windows.Controls.TextBlock> _valueBlocks
            = new System.Collections.Generic.List<System.Windows.Controls.TextBlock>();
        // Plain-text capture of the last rendered state (section header + lines,
        // or the placeholder). Drives ToText.
        private readonly System.Collections.Generic.List<string> _exportLines
            = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Null at first, so the first Render always rebuilds.
        /// </summary>
        private string _lastKey;

        public void Render(System.Collections.Generic.IList<ReportSection> widgets, string placeholder)
        {
            System.Text.StringBuilder kb = new System.Text.StringBuilder();
            foreach (ReportSection w in widgets)
            {
                kb.Append('§').Append(w.Name);
                foreach (ReportLine r in w.Lines) { kb.Append('|').Append(r.Key); }
            }
            // The placeholder joins the key only when there are no sections, so changing it then
            // rebuilds the message, while values alone never change the key.
            string key = kb.ToString() + StringResources.uE() + (widgets.Count == 0 ? placeholder : StringResources.B());
            if (key != _lastKey)
            {
                Rebuild(widgets, placeholder);
                _lastKey = key;
            }
            int bi = 0;
            _exportLines.Clear();
            foreach (ReportSection w in widgets)
            {
                _exportLines.Add(StringResources.StringAt6076() + w.Name + StringResources.aps());
                foreach (ReportLine r in w.Lines)
                {
                    string val = MarkupText.CollapseMarkup(r.Value);
                    TextBlock tb = _valueBlocks[bi++];
                    // Text and brush are only assigned when they differ, so steady refreshes avoid
                    // needless property changes on the controls.
                    if (tb.Text != val) tb.Text = val;
                    System.Windows.Media.Brush br = ScSuiteWindowBase.GetLevelBrush(r.Order);
                    if (!ReferenceEquals(tb.Foreground, br)) tb.Foreground = br;
                    // Export lines use the key with its prefix stripped and the collapsed value;
                    // the section header line is added before its lines.
                    _exportLines.Add(MarkupText.StripPrefix(r.Key) + StringResources.LP() + val);
                }
            }
            // With no sections and an empty placeholder, both the panel and the export stay empty.
            if (widgets.Count == 0 && !string.IsNullOrEmpty(placeholder)) _exportLines.Add(placeholder);
        }

        private void Rebuild(System.Collections.Generic.IList<ReportSection> widgets, string placeholder)
        {
            // All old controls are discarded, so blocks from an earlier layout are never reused.
            ContentPanel.Children.Clear();
            _valueBlocks.Clear();
            if (widgets.Count == 0 && !string.IsNullOrEmpty(placeholder))
            {
                ContentPanel.Children.Add(new TextBlock { Text = placeholder, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(4) });
                return;
            }
            foreach (ReportSection w in widgets)
            {
                System.Windows.Controls.Border card = new System.Windows.Controls.Border
                {
                    Background = ScSuiteWindowBase.PanelBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush,
                    BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new System.Windows.Thickness(10, 6, 10, 8), Margin = new System.Windows.Thickness(0, 0, 0, 8)
                };
                System.Windows.Controls.StackPanel card2 = new System.Windows.Controls.StackPanel();
                card2.Children.Add(new TextBlock
                {
                    Text = w.Name, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = ScSuiteWindowBase.InfoBrush, Margin = new System.Windows.Thickness(0, 0, 0, 4),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                // One Grid per section: label column fixed, value column stretches.
                System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
                // The label column is fixed at 200 units and the value column takes the remaining
                // width.
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(200) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                int rowIdx = 0;
                foreach (ReportLine r in w.Lines)
                {
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                    TextBlock lbl = new TextBlock { Text = r.Key, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 1, 8, 1) };
                    // The value starts with the raw text; the Render that called Rebuild replaces
                    // it straight after with the collapsed value and its brush.
                    TextBlock val = new TextBlock { Text = r.Value, Foreground = ScSuiteWindowBase.GetLevelBrush(r.Order), FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                    System.Windows.Controls.Grid.SetRow(lbl, rowIdx); System.Windows.Controls.Grid.SetColumn(lbl, 0);
                    System.Windows.Controls.Grid.SetRow(val, rowIdx); System.Windows.Controls.Grid.SetColumn(val, 1);
                    grid.Children.Add(lbl); grid.Children.Add(val);
                    _valueBlocks.Add(val);
                    rowIdx++;
                }
                card2.Children.Add(grid);
                card.Child = card2;
                ContentPanel.Children.Add(card);
            }
        }

        // Plain-text dump of the currently rendered panel, as populated by the
        // most recent Render().
        internal string ToText()
        {
            // Reflects only the most recent Render; it is empty before the first one.
            return string.Join(StringResources.BL(), _exportLines.ToArray());
        }
    }
}
