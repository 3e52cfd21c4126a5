/*
 * Builds WPF settings cards whose rows are typed items, loads a dictionary of values into their
 * controls and reads the controls back with validation. It also provides a status panel of keyed
 * value tiles and helpers for badges, buttons, the settings path, account names and combo box
 * refresh. Every SettingsForm item gets its control in BuildSettingsRow, so that call has to run
 * before LoadValues, ReadValues or SetEnabled, which cast each control by its kind. Numbers, times
 * and choice indexes are exchanged as doubles, and booleans as bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Guard;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using Resources;
using Runtime;

namespace Trading
{
    /// <summary>
    /// Items grows with every BuildSettingsRow call, so one form can span several cards, and
    /// loading, reading and enabling walk all items in the order they were registered.
    /// </summary>
    internal sealed class SettingsForm
    {
        private static readonly CultureInfo InvCulture = CultureInfo.InvariantCulture;
        internal enum ValueKind { Double, Integer, Boolean, Time, Choice }
        internal sealed class SettingItem
        {
            public string Key, Title, Description;
            public ValueKind Kind;
            public string[] Choices;
            /// <summary>
            /// Null until BuildSettingsRow assigns the control created for this item's kind.
            /// </summary>
            public FrameworkElement Control;
        }

        internal readonly List<SettingItem> Items = new List<SettingItem>();

        /// <summary>
        /// Each spec must be a SettingItem or the cast throws. Spec i goes on grid row i, with its
        /// label in the 1.25-star column and its control in the 1-star column. Boolean gives a
        /// CheckBox, Choice gives a ComboBox preset to its first entry, and Double, Integer and
        /// Time give a TextBox.
        /// </summary>
        internal Border BuildSettingsRow(string title, string tip, params object[] specs)
        {
            StackPanel body;
            Border card = UiFactory.CreateNotedCard(title, tip, out body, new UIElement[0]);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < specs.Length; i++)
            {
                SettingItem spec = (SettingItem)specs[i];
                Items.Add(spec);
                FrameworkElement ctrl;
                if (spec.Kind == ValueKind.Boolean)
                {
                    ctrl = new CheckBox { Foreground = ScSuiteWindowBase.PrimaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
                }
                else if (spec.Kind == ValueKind.Choice)
                {
                    ComboBox combo = new ComboBox { MinWidth = 150, Margin = new Thickness(0, 2, 0, 2) };
                    foreach (string item in spec.Choices) combo.Items.Add(item);
                    combo.SelectedIndex = 0;
                    ctrl = combo;
                }
                else
                {
                    ctrl = new TextBox
                    {
                        MinWidth = 110, MaxWidth = 160, HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(4, 1, 4, 1)
                    };
                }
                ctrl.ToolTip = spec.Description;
                // Stored so that LoadValues, ReadValues and SetEnabled can later reach the control
                // and cast it by Kind.
                spec.Control = ctrl;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock label = CreateLabel(spec.Title, spec.Description);
                Grid.SetRow(label, i); Grid.SetColumn(label, 0); grid.Children.Add(label);
                Grid.SetRow(ctrl, i); Grid.SetColumn(ctrl, 1); grid.Children.Add(ctrl);
            }
            body.Children.Add(grid);
            return card;
        }

        internal static TextBlock CreateLabel(string text, string tip)
        {
            return new TextBlock
            {
                Text = text, Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 10, 3), ToolTip = tip
            };
        }

        /// <summary>
        /// Only the choice factory fills Choices; the other kinds leave it null.
        /// </summary>
        internal static SettingItem CreateDoubleItem(string key, string label, string tip) { return new SettingItem { Key = key, Title = label, Description = tip, Kind = ValueKind.Double }; }
        internal static SettingItem CreateIntegerItem(string key, string label, string tip) { return new SettingItem { Key = key, Title = label, Description = tip, Kind = ValueKind.Integer }; }
        internal static SettingItem CreateBooleanItem(string key, string label, string tip) { return new SettingItem { Key = key, Title = label, Description = tip, Kind = ValueKind.Boolean }; }
        internal static SettingItem CreateTimeItem(string key, string label, string tip) { return new SettingItem { Key = key, Title = label, Description = tip, Kind = ValueKind.Time }; }
        internal static SettingItem CreateChoiceItem(string key, string label, string tip, params string[] items) { return new SettingItem { Key = key, Title = label, Description = tip, Kind = ValueKind.Choice, Choices = items }; }
        internal void SetEnabled(bool enabled)
        {
            foreach (SettingItem spec in Items)
            {
                // Assigns only when the state differs, so repeated calls leave unchanged controls
                // alone.
                if (spec.Control.IsEnabled != enabled) spec.Control.IsEnabled = enabled;
            }
        }

        /// <summary>Compact round-trip for config text boxes / review: whole numbers stay bare.</summary>
        private static string FormatNum(double value)
        {
            // Whole values print with no decimals, e.g. 3.0 gives "3". Fractions and very large
            // whole values use "G", e.g. 2.5 gives "2.5" and 1e13 gives "1E+13".
            if (value == Math.Floor(value) && Math.Abs(value) < 1e12) return value.ToString("0", InvCulture);
            return value.ToString("G", InvCulture);
        }

        /// <summary>
        /// A null dictionary, a missing key or a stored value that is not double or bool falls back
        /// to 0 or false, so every control still gets a value.
        /// </summary>
        internal void LoadValues(Dictionary<string, object> settings)
        {
            foreach (SettingItem spec in Items)
            {
                object raw = null;
                if (settings != null) settings.TryGetValue(spec.Key, out raw);
                double d = raw is double ? (double)raw : 0.0;
                bool b = raw is bool && (bool)raw;
                if (spec.Kind == ValueKind.Boolean)
                    ((CheckBox)spec.Control).IsChecked = b;
                else if (spec.Kind == ValueKind.Choice)
                    ((ComboBox)spec.Control).SelectedIndex = Math.Max(0, Math.Min(spec.Choices.Length - 1, (int)Math.Round(d)));
                else if (spec.Kind == ValueKind.Time)
                {
                    // Time values are minutes since midnight, e.g. 570 shows as "09:30".
                    int m = (int)Math.Round(d);
                    ((TextBox)spec.Control).Text = (m / 60).ToString("00", InvCulture) + ":" + (m % 60).ToString("00", InvCulture);
                }
                else
                    ((TextBox)spec.Control).Text = FormatNum(d);
            }
        }

        /// <summary>Returns null when valid; otherwise a user-facing error for this form.</summary>
        internal string ReadValues(Dictionary<string, object> settings)
        {
            foreach (SettingItem spec in Items)
            {
                if (spec.Kind == ValueKind.Boolean) { settings[spec.Key] = ((CheckBox)spec.Control).IsChecked == true; continue; }
                // A ComboBox with no selection reports -1, which is stored as index 0.
                if (spec.Kind == ValueKind.Choice) { settings[spec.Key] = (double)Math.Max(0, ((ComboBox)spec.Control).SelectedIndex); continue; }

                // Commas are removed before parsing, so "1,250" reads as 1250.
                string raw = (((TextBox)spec.Control).Text ?? string.Empty).Trim().Replace(",", string.Empty);
                if (spec.Kind == ValueKind.Time)
                {
                    TimeSpan clock;
                    // Accepts "9:30" or "09:30" and stores total minutes, e.g. "16:15" becomes
                    // 975. Anything that parses to 1440 minutes or more is rejected.
                    if (!TimeSpan.TryParseExact(raw, new[] { "hh\\:mm", "h\\:mm" }, InvCulture, out clock) || clock.TotalMinutes >= 1440)
                        return "'" + spec.Title + "' must be a session time in 24-hour format such as 09:30 or 16:15.";
                    settings[spec.Key] = (double)(int)clock.TotalMinutes;
                    continue;
                }

                // Replaces one resource string with another before numeric parsing.
                raw = raw.Replace(StringResources.BS(), StringResources.F());
                // An empty box counts as zero rather than as an error.
                if (raw.Length == 0) raw = "0";
                double value;
                // NumberStyles.Float allows a sign, a decimal point and an exponent. NaN and
                // infinity are rejected even when they parse.
                if (!double.TryParse(raw, NumberStyles.Float, InvCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
                    return "'" + spec.Title + "' must be a number.";
                // Negatives are refused for both Double and Integer items.
                if (value < 0) return "'" + spec.Title + "' cannot be negative.";
                // Integer items are rounded with Math.Round's default to-even rule, e.g. 2.5
                // becomes 2, but are still stored as double.
                settings[spec.Key] = spec.Kind == ValueKind.Integer ? Math.Round(value) : value;
            }
            return null;
        }
    }

    /// <summary>
    /// Each key gets a tile the first time SetStat sees it, and tiles are added in first-seen
    /// order. Later calls for that key update the same TextBlock in place.
    /// </summary>
    internal sealed class StatusPanel
    {
        internal readonly WrapPanel Container = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        private readonly Dictionary<string, TextBlock> _values = new Dictionary<string, TextBlock>();

        internal void SetStat(string key, string value, int mode)
        {
            TextBlock tb;
            if (!_values.TryGetValue(key, out tb))
            {
                StackPanel box = new StackPanel { Margin = new Thickness(0, 0, 22, 6) };
                box.Children.Add(new TextBlock { Text = key, FontSize = 10.5, Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontWeight = FontWeights.SemiBold });
                tb = new TextBlock { FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) };
                box.Children.Add(tb);
                Container.Children.Add(box);
                _values[key] = tb;
            }
            // A null value shows as empty text. Text and brush are assigned only when they differ
            // from the current ones.
            if (tb.Text != (value ?? string.Empty)) tb.Text = value ?? string.Empty;
            // The mode picks the brush through GetLevelBrush, and the reference comparison skips
            // reassigning the same brush instance.
            Brush foreground = ScSuiteWindowBase.GetLevelBrush(mode);
            if (!ReferenceEquals(tb.Foreground, foreground)) tb.Foreground = foreground;
        }

        /// <summary>
        /// Both the visual tiles and the lookup are dropped, so the next SetStat for any key builds
        /// a fresh tile.
        /// </summary>
        internal void Clear()
        {
            Container.Children.Clear();
            _values.Clear();
        }
    }

    internal static class UiHelpers
    {
        private static readonly CultureInfo InvCulture = CultureInfo.InvariantCulture;
        internal static string FormatSignedNumber(double value)
        {
            // NaN yields a resource string. Otherwise a resource prefix marks negatives, and the
            // absolute value is formatted with two decimals and invariant grouping (1234.5 gives
            // "1,234.50"), then passed through a resource replacement and given a resource suffix.
            return double.IsNaN(value) ? StringResources.It() : ((value < 0 ? StringResources.Hj() : string.Empty) + Math.Abs(value).ToString("N2", InvCulture).Replace(StringResources.BS(), StringResources.F()) + StringResources.Ls());
        }

        internal static Border CreateBadge(out TextBlock text)
        {
            // The badge starts uncoloured; UpdateBadge assigns its text and brushes.
            text = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            return new Border
            {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 3, 10, 4),
                Margin = new Thickness(0, 0, 8, 4), BorderThickness = new Thickness(1), Child = text
            };
        }

        internal static void UpdateBadge(Border pill, TextBlock text, string value, int mode)
        {
            if (text.Text != value) text.Text = value;
            // The foreground and the border share the level brush for the mode, while the
            // background uses the tint brush for the same mode.
            Brush fg = ScSuiteWindowBase.GetLevelBrush(mode), bg = ScSuiteWindowBase.GetTintBrush(mode);
            if (!ReferenceEquals(text.Foreground, fg)) text.Foreground = fg;
            if (!ReferenceEquals(pill.Background, bg)) pill.Background = bg;
            if (!ReferenceEquals(pill.BorderBrush, fg)) pill.BorderBrush = fg;
        }

        internal static Button CreateButton(string text, Action action, string tip, bool accent)
        {
            Button b = new Button { Content = text, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 6, 8, 0), FontWeight = FontWeights.SemiBold, ToolTip = tip };
            if (accent) { b.Background = ScSuiteWindowBase.InfoTintBrush; b.Foreground = Brushes.White; b.BorderBrush = ScSuiteWindowBase.InfoBrush; }
            // Any exception thrown by the action is caught here and discarded.
            b.Click += delegate { try { action(); } catch { } };
            return b;
        }

        internal static string GetSettingsPath()
        {
            // Combines the user data directory with three resource-supplied path segments.
            return Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.ayv());
        }

        internal static List<string> GetAccountNames()
        {
            List<string> names = new List<string>();
            try
            {
                // Names come first from the current ScanMonitor snapshot, skipping empty names and
                // duplicates.
                StatusRecord data = ScanMonitor.Snapshot;
                if (data != null && data.Messages != null)
                    foreach (string name in data.Messages)
                        if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
            }
            catch { }
            // Account.All is consulted only when the snapshot yielded no names.
            if (names.Count == 0)
            {
                object gate = Account.All;
                bool taken = false;
                try
                {
                    // Waits at most 50 ms for the lock on the account collection. If the lock is
                    // not obtained, the list stays empty, and the finally block exits the lock
                    // only when it was taken.
                    Monitor.TryEnter(gate, 50, ref taken);
                    if (taken)
                        foreach (Account account in Account.All)
                            if (account != null && !string.IsNullOrEmpty(account.Name) && !names.Contains(account.Name))
                                names.Add(account.Name);
                }
                catch { }
                finally { if (taken) Monitor.Exit(gate); }
            }
            // Sorting ignores case, so the order is the same whichever source supplied the names.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// The caller keeps a signature per combo box. When the joined items match it, the combo is
        /// left untouched and false is returned.
        /// </summary>
        internal static bool RefreshComboItems(ComboBox combo, List<string> items, ref string signature)
        {
            string next = string.Join(StringResources.p(), items.ToArray());
            if (next == signature) return false;
            signature = next;
            string preferred = combo.SelectedItem as string;
            combo.Items.Clear();
            foreach (string item in items) combo.Items.Add(item);
            // A previous selection that still exists is kept at its new index, e.g. B selected in
            // [A,B] becomes index 0 in [B,C]. Otherwise the first item is selected, or -1 when the
            // list is empty.
            int keep = preferred != null ? items.IndexOf(preferred) : -1;
            combo.SelectedIndex = keep >= 0 ? keep : items.Count > 0 ? 0 : -1;
            return true;
        }
    }
}
