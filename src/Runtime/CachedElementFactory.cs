/*
 * Builds WPF elements for a panel-style view and reuses them across refreshes. A caller opens a
 * section with BeginSection. When the key differs from the previous one, or nothing is cached,
 * each Create* call builds a new element through a factory and appends it to cache. Otherwise each
 * call takes the next cached element in order and rewrites only the properties whose values
 * changed. Because reuse is by position, the sequence of Create* calls in a section must match the
 * pass that built it, or Obtain throws; every call also appends a plain-text line to textLog,
 * which ToText joins into one string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using App.Guard;
using App.Protection;
using Resources;

namespace Runtime
{
	/// <summary>
	/// Cache, cursor and textLog are shared by every Create* method, so sections interleaved on one
	/// instance would disturb each other's positions and log.
	/// </summary>
	internal sealed class CachedElementFactory
	{
		/// <summary>
		/// Set by BeginSection. While true, Obtain builds new elements; while false, it replays the
		/// cache. CreateIconButton also reads it to decide whether to assign content.
		/// </summary>
		internal bool Rebuilding;

		/// <summary>
		/// Index of the next cached element for a reuse pass; BeginSection resets it to 0, and
		/// Obtain advances it even when the following type check fails.
		/// </summary>
		private int cursor;

		/// <summary>
		/// Key of the section the cache belongs to; null after construction or ClearKey.
		/// </summary>
		private string currentKey = null;

		/// <summary>
		/// Elements in creation order; entry n is handed to the nth Obtain call of a reuse pass.
		/// </summary>
		private readonly List<object> cache = new List<object>();

		/// <summary>
		/// Plain-text mirror of the current pass, one entry per Create* call plus an extra note
		/// line from CreateCallout; cleared by every BeginSection.
		/// </summary>
		internal readonly List<string> textLog = new List<string>();

		/// <summary>
		/// The static factories build fixed element skeletons, and the Create* methods later find
		/// the parts by child index, so the order in which children are added here must stay in
		/// step with those casts.
		/// </summary>
		private static Func<Border> badgeFactory = delegate
		{
			return new Border
			{
				CornerRadius = new CornerRadius(9.0),
				Padding = new Thickness(8.0, 1.0, 8.0, 2.0),
				Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock
				{
					FontWeight = FontWeights.SemiBold,
					FontSize = 11.0
				}
			};
		};

		/// <summary>
		/// Child 0 is the label and child 1 the value, matching the indexes used in
		/// CreateLabeledValue.
		/// </summary>
		private static Func<StackPanel> labeledValueFactory = delegate
		{
			StackPanel stackPanel = new StackPanel
			{
				Margin = new Thickness(0.0, 0.0, 14.0, 4.0)
			};
			TextBlock element = new TextBlock
			{
				FontSize = 10.5,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				TextWrapping = TextWrapping.NoWrap
			};
			stackPanel.Children.Add(element);
			TextBlock element2 = new TextBlock
			{
				FontWeight = FontWeights.Bold,
				TextWrapping = TextWrapping.Wrap
			};
			stackPanel.Children.Add(element2);
			return stackPanel;
		};

		/// <summary>
		/// Tree is Border, StackPanel, then a DockPanel holding the value text (child 0) and the
		/// label (child 1), followed by a track Border whose Grid has two star columns. The columns
		/// start at 0 and 1, so the fill is empty until CreateProgressBar sets widths.
		/// </summary>
		private static Func<Border> progressBarFactory = delegate
		{
			Border border = new Border
			{
				Margin = new Thickness(0.0, 3.0, 0.0, 4.0)
			};
			StackPanel stackPanel = new StackPanel();
			border.Child = stackPanel;
			DockPanel dockPanel = new DockPanel
			{
				LastChildFill = true
			};
			TextBlock element = new TextBlock
			{
				FontSize = 11.0,
				FontWeight = FontWeights.SemiBold,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
			};
			// Docking the value text right before adding the label lets LastChildFill give the
			// remaining width to the label.
			DockPanel.SetDock(element, Dock.Right);
			dockPanel.Children.Add(element);
			TextBlock element2 = new TextBlock
			{
				FontSize = 10.5,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				TextWrapping = TextWrapping.NoWrap
			};
			dockPanel.Children.Add(element2);
			stackPanel.Children.Add(dockPanel);
			Border border2 = new Border
			{
				Height = 9.0,
				CornerRadius = new CornerRadius(4.0),
				Background = ScSuiteWindowBase.HoverBrush,
				Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
			};
			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(0.0, GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			Border border3 = new Border
			{
				CornerRadius = new CornerRadius(4.0)
			};
			Grid.SetColumn(border3, 0);
			grid.Children.Add(border3);
			border2.Child = grid;
			stackPanel.Children.Add(border2);
			return border;
		};

		/// <summary>
		/// Children of the inner StackPanel are title (0), value (1) and note (2), in the order
		/// CreateCallout reads them.
		/// </summary>
		private static Func<Border> calloutFactory = delegate
		{
			Border border = new Border
			{
				Background = ScSuiteWindowBase.CardBrush,
				BorderBrush = ScSuiteWindowBase.CardEdgeBrush,
				BorderThickness = new Thickness(1.0),
				CornerRadius = new CornerRadius(6.0),
				Padding = new Thickness(12.0, 7.0, 12.0, 8.0),
				Margin = new Thickness(0.0, 0.0, 8.0, 8.0)
			};
			StackPanel stackPanel = new StackPanel();
			border.Child = stackPanel;
			TextBlock element = new TextBlock
			{
				FontSize = 10.5,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				FontWeight = FontWeights.SemiBold,
				TextWrapping = TextWrapping.NoWrap
			};
			stackPanel.Children.Add(element);
			TextBlock element2 = new TextBlock
			{
				FontWeight = FontWeights.Bold,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
			};
			stackPanel.Children.Add(element2);
			TextBlock element3 = new TextBlock
			{
				FontSize = 10.5,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
			};
			stackPanel.Children.Add(element3);
			return border;
		};

		private static Func<Border> tagFactory = delegate
		{
			return new Border
			{
				CornerRadius = new CornerRadius(5.0),
				Padding = new Thickness(9.0, 3.0, 9.0, 4.0),
				Margin = new Thickness(0.0, 0.0, 6.0, 4.0),
				BorderThickness = new Thickness(1.0),
				Child = new TextBlock
				{
					FontSize = 12.0,
					FontWeight = FontWeights.SemiBold,
					TextWrapping = TextWrapping.Wrap
				}
			};
		};

		/// <summary>
		/// Starts a pass for key and returns whether it rebuilds. Example: a first call with "A"
		/// returns true; a second with "A" returns false if the first pass created anything; a call
		/// with "B" then returns true and clears the cache.
		/// </summary>
		internal bool BeginSection(string key)
		{
			// An empty cache forces a rebuild even for the same key, so a pass that created
			// nothing is rebuilt next time.
			bool flag = key != currentKey || cache.Count == 0;
			currentKey = key;
			Rebuilding = flag;
			cursor = 0;
			if (flag)
			{
				cache.Clear();
			}
			// The log is cleared on both paths, so it only reflects the pass now running.
			textLog.Clear();
			return flag;
		}

		/// <summary>
		/// Makes the next BeginSection rebuild for any non-null key; a null key would still compare
		/// equal to the cleared value.
		/// </summary>
		internal void ClearKey()
		{
			currentKey = null;
		}

		/// <summary>
		/// Central switch for all Create* methods: on a rebuild, it builds and records the element;
		/// on reuse, it returns the element at cursor.
		/// </summary>
		private T Obtain<T>(Func<T> factory) where T : class
		{
			if (Rebuilding)
			{
				T val = factory();
				cache.Add(val);
				return val;
			}
			// The pattern test fails both past the end of the cache and on a cached element of
			// another type; either one means this pass's call order differs from the building
			// pass.
			if (cursor < cache.Count && cache[cursor++] is T result)
			{
				return result;
			}
			throw new InvalidOperationException(StringResources.BmX());
		}

		/// <summary>
		/// Bold and fontSize are only captured by the factory, so they apply when the block is
		/// built; reuse passes update only text and foreground. A fontSize of 0 or less keeps the
		/// default size.
		/// </summary>
		internal TextBlock CreateTextBlock(string value, int level, double fontSize, bool bold)
		{
			string text = value ?? StringResources.B();
			TextBlock textBlock = Obtain<TextBlock>(delegate
			{
				TextBlock textBlock2 = new TextBlock
				{
					TextWrapping = TextWrapping.Wrap,
					FontWeight = (bold ? FontWeights.Bold : FontWeights.Normal)
				};
				if (fontSize > 0.0)
				{
					textBlock2.FontSize = fontSize;
				}
				return textBlock2;
			});
			// Properties are written only when they differ, here and in the other Create* methods.
			// Brushes are compared by reference, so only the same brush instance counts as
			// unchanged.
			if (textBlock.Text != text)
			{
				textBlock.Text = text;
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			if (textBlock.Foreground != brush)
			{
				textBlock.Foreground = brush;
			}
			textLog.Add(text);
			return textBlock;
		}

		/// <summary>
		/// Goes through CreateTextBlock at level 0 and then swaps the foreground, so on a reuse
		/// pass the block briefly gets the level-0 brush before the secondary brush is put back.
		/// </summary>
		internal TextBlock CreateSubtleText(string text, double fontSize)
		{
			TextBlock textBlock = CreateTextBlock(text, 0, fontSize, false);
			if (textBlock.Foreground != ScSuiteWindowBase.SecondaryTextBrush)
			{
				textBlock.Foreground = ScSuiteWindowBase.SecondaryTextBrush;
			}
			return textBlock;
		}

		/// <summary>
		/// Text takes the level brush and the pill background the level's tint brush; the log line
		/// wraps the text between two StringResources strings.
		/// </summary>
		internal Border CreateBadge(string text, int level)
		{
			text = text ?? StringResources.B();
			Border border = Obtain(badgeFactory);
			TextBlock textBlock = (TextBlock)border.Child;
			if (textBlock.Text != text)
			{
				textBlock.Text = text;
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			Brush brush2 = ScSuiteWindowBase.GetTintBrush(level);
			if (textBlock.Foreground != brush)
			{
				textBlock.Foreground = brush;
			}
			if (border.Background != brush2)
			{
				border.Background = brush2;
			}
			textLog.Add(StringResources.StringAt6076() + text + StringResources.aps());
			return border;
		}

		internal StackPanel CreateLabeledValue(string label, string value, int level, double fontSize)
		{
			StackPanel stackPanel = Obtain(labeledValueFactory);
			TextBlock textBlock = (TextBlock)stackPanel.Children[0];
			TextBlock textBlock2 = (TextBlock)stackPanel.Children[1];
			int num = (value ?? StringResources.B()).Length;
			// The size shrinks with the raw length, counted before CollapseMarkup: over 44
			// characters gives 62%, 27 to 44 gives 78%, otherwise full size. Example: fontSize 20
			// with a 30-character value gives 15.6.
			double valueSize = ((num > 44) ? (fontSize * 0.62) : ((num > 26) ? (fontSize * 0.78) : fontSize));
			value = MarkupText.CollapseMarkup(value);
			if (textBlock.Text != label)
			{
				textBlock.Text = label ?? StringResources.B();
			}
			if (textBlock2.Text != (value ?? StringResources.B()))
			{
				textBlock2.Text = value ?? StringResources.B();
			}
			if (textBlock2.FontSize != valueSize)
			{
				textBlock2.FontSize = valueSize;
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			if (textBlock2.Foreground != brush)
			{
				textBlock2.Foreground = brush;
			}
			// Logs the label as given next to the collapsed value, not the raw markup.
			textLog.Add(label + StringResources.LP() + value);
			return stackPanel;
		}

		/// <summary>
		/// Text, tooltip and onClick are captured only when the button is built; reuse passes
		/// update IsEnabled and Foreground, so a reused button keeps the caption and handler of the
		/// building pass.
		/// </summary>
		internal Button CreateActionButton(string text, Action onClick, bool enabled, int level, string tooltip)
		{
			Button button = Obtain(delegate
			{
				Button button2 = new Button
				{
					Content = text,
					Padding = new Thickness(10.0, 3.0, 10.0, 3.0),
					Margin = new Thickness(0.0, 0.0, 6.0, 4.0),
					FontWeight = FontWeights.SemiBold,
					ToolTip = tooltip
				};
				button2.Click += delegate
				{
					// Exceptions from the callback are swallowed inside the Click handler and go
					// no further.
					try
					{
						onClick?.Invoke();
					}
					catch
					{
					}
				};
				return button2;
			});
			if (button.IsEnabled != enabled)
			{
				button.IsEnabled = enabled;
			}
			// Level 0 uses the primary text brush instead of GetLevelBrush(0).
			Brush brush = ((level == 0) ? ScSuiteWindowBase.PrimaryTextBrush : ScSuiteWindowBase.GetLevelBrush(level));
			if (button.Foreground != brush)
			{
				button.Foreground = brush;
			}
			textLog.Add(StringResources.agV() + text + StringResources.agW());
			return button;
		}

		internal Button CreateIconButton(UIElement content, Action onClick, string tooltip)
		{
			Button button = Obtain(delegate
			{
				Button button2 = new Button
				{
					Background = Brushes.Transparent,
					BorderThickness = new Thickness(0.0),
					Padding = new Thickness(0.0),
					HorizontalContentAlignment = HorizontalAlignment.Stretch,
					ToolTip = tooltip,
					Cursor = Cursors.Hand
				};
				button2.Click += delegate
				{
					try
					{
						onClick?.Invoke();
					}
					catch
					{
					}
				};
				return button2;
			});
			// Content is assigned only on a rebuild; on reuse the content argument is ignored and
			// the earlier content stays.
			if (Rebuilding)
			{
				button.Content = content;
			}
			return button;
		}

		internal Border CreateProgressBar(string label, double fraction, int level, string valueText)
		{
			Border border = Obtain(progressBarFactory);
			StackPanel stackPanel = (StackPanel)border.Child;
			DockPanel dockPanel = (DockPanel)stackPanel.Children[0];
			TextBlock textBlock = (TextBlock)dockPanel.Children[0];
			TextBlock textBlock2 = (TextBlock)dockPanel.Children[1];
			Grid grid = (Grid)((Border)stackPanel.Children[1]).Child;
			Border border2 = (Border)grid.Children[0];
			// Clamps the fraction: NaN or infinity become 0, and other values are pinned to the
			// range 0 to 1. Example: 1.7 gives 1, -0.2 gives 0, 0.25 stays 0.25.
			double num = ((double.IsNaN(fraction) || double.IsInfinity(fraction)) ? 0.0 : Math.Max(0.0, Math.Min(1.0, fraction)));
			if (textBlock2.Text != (label ?? StringResources.B()))
			{
				textBlock2.Text = label ?? StringResources.B();
			}
			if (textBlock.Text != (valueText ?? StringResources.B()))
			{
				textBlock.Text = valueText ?? StringResources.B();
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			if (textBlock.Foreground != brush)
			{
				textBlock.Foreground = brush;
			}
			if (border2.Background != brush)
			{
				border2.Background = brush;
			}
			// Star widths split the track, so 0.25 gives columns of 0.25* and 0.75*, and the fill
			// in column 0 covers a quarter. These two widths are written on every pass without a
			// change check.
			grid.ColumnDefinitions[0].Width = new GridLength(num, GridUnitType.Star);
			grid.ColumnDefinitions[1].Width = new GridLength(1.0 - num, GridUnitType.Star);
			// The percentage is num times 100, formatted with StringResources.BR() in the
			// invariant culture, so 0.25 is logged from the value 25 whatever the user's locale.
			textLog.Add(label + StringResources.LP() + valueText + StringResources.apS() + (num * 100.0).ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bmx());
			return border;
		}

		internal Border CreateCallout(string title, string value, int level, double fontSize, string note, string tooltip)
		{
			Border border = Obtain(calloutFactory);
			StackPanel stackPanel = (StackPanel)border.Child;
			TextBlock textBlock = (TextBlock)stackPanel.Children[0];
			TextBlock textBlock2 = (TextBlock)stackPanel.Children[1];
			TextBlock textBlock3 = (TextBlock)stackPanel.Children[2];
			value = value ?? StringResources.B();
			note = note ?? StringResources.B();
			int num = value.Length;
			// Length is taken after the null fallback, without collapsing markup. Example:
			// fontSize 24 with a 20-character value gives 20.4; over 30 characters gives 70%; 18
			// or fewer stays 24.
			double valueSize = ((num > 30) ? (fontSize * 0.7) : ((num > 18) ? (fontSize * 0.85) : fontSize));
			if (textBlock.Text != (title ?? StringResources.B()))
			{
				textBlock.Text = title ?? StringResources.B();
			}
			if (textBlock2.Text != value)
			{
				textBlock2.Text = value;
			}
			if (textBlock2.FontSize != valueSize)
			{
				textBlock2.FontSize = valueSize;
			}
			if (textBlock3.Text != note)
			{
				textBlock3.Text = note;
			}
			// The note line collapses when empty, so an empty note takes no vertical space.
			Visibility visibility = ((note.Length > 0) ? Visibility.Visible : Visibility.Collapsed);
			if (textBlock3.Visibility != visibility)
			{
				textBlock3.Visibility = visibility;
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			if (textBlock2.Foreground != brush)
			{
				textBlock2.Foreground = brush;
			}
			// Level 3 switches both the background and the edge to the negative brushes; any other
			// level restores the card brushes on a reused border.
			Brush brush2 = ((level == 3) ? ScSuiteWindowBase.NegativeTintBrush : ScSuiteWindowBase.CardBrush);
			Brush brush3 = ((level == 3) ? ScSuiteWindowBase.NegativeBrush : ScSuiteWindowBase.CardEdgeBrush);
			if (border.Background != brush2)
			{
				border.Background = brush2;
			}
			if (border.BorderBrush != brush3)
			{
				border.BorderBrush = brush3;
			}
			// A null tooltip leaves whatever tooltip the reused border already had.
			if (tooltip != null && !object.Equals(border.ToolTip, tooltip))
			{
				border.ToolTip = tooltip;
			}
			textLog.Add(title + StringResources.LP() + value);
			// The note goes into the log as its own line, only when it is non-empty.
			if (note.Length > 0)
			{
				textLog.Add(note);
			}
			return border;
		}

		internal Border CreateTag(string text, int level)
		{
			text = text ?? StringResources.B();
			Border border = Obtain(tagFactory);
			TextBlock textBlock = (TextBlock)border.Child;
			if (textBlock.Text != text)
			{
				textBlock.Text = text;
			}
			Brush brush = ScSuiteWindowBase.GetLevelBrush(level);
			// Levels 0 and 5 get the neutral hover background and card-edge border; other levels
			// use their tint as background and the level brush as border.
			Brush brush2 = ((level == 0 || level == 5) ? ScSuiteWindowBase.HoverBrush : ScSuiteWindowBase.GetTintBrush(level));
			Brush brush3 = ((level == 0 || level == 5) ? ScSuiteWindowBase.CardEdgeBrush : brush);
			if (textBlock.Foreground != brush)
			{
				textBlock.Foreground = brush;
			}
			if (border.Background != brush2)
			{
				border.Background = brush2;
			}
			if (border.BorderBrush != brush3)
			{
				border.BorderBrush = brush3;
			}
			textLog.Add(text);
			return border;
		}

		internal Border CreateDetailRow(string label, string detail, int level, bool emphasize, double minWidth)
		{
			label = label ?? StringResources.B();
			detail = detail ?? StringResources.B();
			// minWidth is captured only when the row is built: the label column is max(80,
			// minWidth), so 60 gives 80, and later values are ignored on reuse.
			Border border = Obtain(delegate
			{
				Border border2 = new Border
				{
					Padding = new Thickness(6.0, 5.0, 6.0, 5.0),
					Margin = new Thickness(0.0, 0.0, 0.0, 2.0),
					CornerRadius = new CornerRadius(5.0)
				};
				Grid grid2 = new Grid();
				border2.Child = grid2;
				grid2.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(26.0)
				});
				grid2.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(Math.Max(80.0, minWidth))
				});
				grid2.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(1.0, GridUnitType.Star)
				});
				// The grid children are added as icon, label panel and detail panel, which the
				// restyle below reads as indexes 0, 1 and 2.
				TextBlock iconElement = new TextBlock
				{
					FontFamily = UiFactory.DisplayFont,
					FontSize = 15.0,
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0.0, 1.0, 6.0, 0.0)
				};
				StackPanel labelElement = new StackPanel
				{
					Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
				};
				labelElement.Children.Add(new TextBlock
				{
					FontSize = 11.5,
					FontWeight = FontWeights.SemiBold,
					TextWrapping = TextWrapping.Wrap
				});
				labelElement.Children.Add(new TextBlock
				{
					FontSize = 10.0,
					Foreground = ScSuiteWindowBase.SecondaryTextBrush,
					TextWrapping = TextWrapping.Wrap
				});
				StackPanel detailElement = new StackPanel();
				detailElement.Children.Add(new TextBlock
				{
					FontSize = 12.0,
					FontWeight = FontWeights.SemiBold,
					TextWrapping = TextWrapping.Wrap
				});
				detailElement.Children.Add(new TextBlock
				{
					FontSize = 11.0,
					Foreground = ScSuiteWindowBase.SecondaryTextBrush,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0.0, 1.0, 0.0, 0.0)
				});
				Grid.SetColumn(iconElement, 0);
				Grid.SetColumn(labelElement, 1);
				Grid.SetColumn(detailElement, 2);
				grid2.Children.Add(iconElement);
				grid2.Children.Add(labelElement);
				grid2.Children.Add(detailElement);
				return border2;
			});
			// Every input that shapes the row is folded into one string stored in border.Tag; when
			// it matches, the whole restyle below is skipped, so the row is rebuilt only when
			// label, detail, level or emphasize change.
			string stateTag = string.Concat(new object[]
			{
				label,
				StringResources.BmY(),
				detail,
				StringResources.BmY(),
				level,
				emphasize ? StringResources.BLp() : StringResources.B()
			});
			if (!object.Equals(border.Tag, stateTag))
			{
				border.Tag = stateTag;
				Grid grid = (Grid)border.Child;
				TextBlock iconText = (TextBlock)grid.Children[0];
				StackPanel labelPanel = (StackPanel)grid.Children[1];
				StackPanel detailPanel = (StackPanel)grid.Children[2];
				string[] labelParts = MarkupText.SplitField(label);
				// A row counts as info when the trimmed title part starts with
				// StringResources.Ty(), compared ordinally.
				bool isInfo = labelParts[0].Trim().StartsWith(StringResources.Ty(), StringComparison.Ordinal);
				// Info rows at level 0 or 5 are promoted to 4. Example: an info row at level 5
				// becomes 4, while a non-info row at level 5 stays 5.
				int rowLevel = ((isInfo && (level == 0 || level == 5)) ? 4 : level);
				// A rowLevel of 0 takes the level-4 brush for the icon.
				Brush iconBrush = ScSuiteWindowBase.GetLevelBrush((rowLevel == 0) ? 4 : rowLevel);
				iconText.Text = CategoryResolver.Resolve(label);
				iconText.Foreground = iconBrush;
				TextBlock titleText = (TextBlock)labelPanel.Children[0];
				titleText.Text = labelParts[0].Trim();
				// Title color precedence: info brush first, then the level brush for emphasized
				// rows at level 2 or 3, otherwise primary text.
				titleText.Foreground = (isInfo ? ScSuiteWindowBase.InfoBrush : ((emphasize && (rowLevel == 2 || rowLevel == 3)) ? ScSuiteWindowBase.GetLevelBrush(rowLevel) : ScSuiteWindowBase.PrimaryTextBrush));
				TextBlock noteText = (TextBlock)labelPanel.Children[1];
				noteText.Text = labelParts[1];
				noteText.Visibility = ((labelParts[1].Length > 0) ? Visibility.Visible : Visibility.Collapsed);
				// Pieces are split on the pilcrow: the first fills the main line in the row's
				// level brush, and the rest go to the secondary line.
				string[] detailLines = detail.Split(new char[] { '¶' });
				TextBlock mainText = (TextBlock)detailPanel.Children[0];
				mainText.Inlines.Clear();
				AppendMarkup(mainText, detailLines[0], ScSuiteWindowBase.GetLevelBrush(level));
				TextBlock extraText = (TextBlock)detailPanel.Children[1];
				extraText.Inlines.Clear();
				// Example: the detail "a¶b¶c" shows a on the main line, and b, a LineBreak, then c
				// on the extra line; a break goes before every piece after the first.
				for (int i = 1; i < detailLines.Length; i++)
				{
					if (i > 1)
					{
						extraText.Inlines.Add(new LineBreak());
					}
					AppendMarkup(extraText, detailLines[i], ScSuiteWindowBase.SecondaryTextBrush);
				}
				extraText.Visibility = ((detailLines.Length > 1) ? Visibility.Visible : Visibility.Collapsed);
				// Highlighting applies to info rows, and to emphasized rows whose rowLevel is 1 to
				// 4.
				bool highlight = isInfo || (emphasize && (rowLevel == 1 || rowLevel == 2 || rowLevel == 3 || rowLevel == 4));
				border.Background = (highlight ? ScSuiteWindowBase.GetTintBrush(rowLevel) : Brushes.Transparent);
				border.BorderBrush = (highlight ? ScSuiteWindowBase.GetLevelBrush(rowLevel) : ScSuiteWindowBase.CardEdgeBrush);
				// Highlighted rows get a 3-pixel left bar and rounded corners; others get a
				// 1-pixel bottom rule and square corners.
				border.BorderThickness = (highlight ? new Thickness(3.0, 0.0, 0.0, 0.0) : new Thickness(0.0, 0.0, 0.0, 1.0));
				border.CornerRadius = (highlight ? new CornerRadius(5.0) : new CornerRadius(0.0));
			}
			// Logging sits outside the Tag check, so every pass logs the row. The separator is
			// added only when the label is non-empty.
			textLog.Add(MarkupText.SplitField(label)[0] + ((label.Length > 0) ? StringResources.LP() : StringResources.B()) + MarkupText.CollapseMarkup(detail));
			return border;
		}

		/// <summary>
		/// Only appends, so callers clear Inlines first. Type 'T' tokens become runs in textBrush
		/// (empty ones are skipped), 'C' bold runs in the token's level brush, 'B' inline pills and
		/// '%' small inline bars; tokens of other kinds add nothing.
		/// </summary>
		private static void AppendMarkup(TextBlock target, string markup, Brush textBrush)
		{
			foreach (MarkupText.MarkupToken item in MarkupText.ParseTokens(markup))
			{
				if (item.Kind == 'T')
				{
					if (item.Text.Length > 0)
					{
						target.Inlines.Add(new Run(item.Text)
						{
							Foreground = textBrush
						});
					}
				}
				else if (item.Kind == 'C')
				{
					target.Inlines.Add(new Run(item.Text)
					{
						Foreground = ScSuiteWindowBase.GetLevelBrush(item.Number),
						FontWeight = FontWeights.Bold
					});
				}
				else if (item.Kind == 'B')
				{
					Border border = new Border
					{
						CornerRadius = new CornerRadius(4.0),
						Padding = new Thickness(7.0, 1.0, 7.0, 2.0),
						Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
						BorderThickness = new Thickness(1.0),
						Background = ((item.Number == 0 || item.Number == 5) ? ScSuiteWindowBase.HoverBrush : ScSuiteWindowBase.GetTintBrush(item.Number)),
						BorderBrush = ((item.Number == 0 || item.Number == 5) ? ScSuiteWindowBase.CardEdgeBrush : ScSuiteWindowBase.GetLevelBrush(item.Number)),
						Child = new TextBlock
						{
							Text = item.Text,
							FontSize = 11.0,
							FontWeight = FontWeights.Bold,
							Foreground = ScSuiteWindowBase.GetLevelBrush((item.Number != 0) ? item.Number : 0)
						}
					};
					target.Inlines.Add(new InlineUIContainer(border)
					{
						BaselineAlignment = BaselineAlignment.Center
					});
				}
				else
				{
					if (item.Kind != '%')
					{
						continue;
					}
					Border border2 = new Border
					{
						Width = 64.0,
						Height = 7.0,
						CornerRadius = new CornerRadius(3.0),
						Background = ScSuiteWindowBase.HoverBrush,
						Margin = new Thickness(2.0, 0.0, 6.0, 0.0)
					};
					// Same star-column split as CreateProgressBar, but on a fixed 64-wide bar and
					// with item.Fraction used as given.
					Grid grid = new Grid();
					grid.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(item.Fraction, GridUnitType.Star)
					});
					grid.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(1.0 - item.Fraction, GridUnitType.Star)
					});
					Border element = new Border
					{
						CornerRadius = new CornerRadius(3.0),
						Background = ScSuiteWindowBase.GetLevelBrush(item.Number)
					};
					grid.Children.Add(element);
					border2.Child = grid;
					target.Inlines.Add(new InlineUIContainer(border2)
					{
						BaselineAlignment = BaselineAlignment.Center
					});
				}
			}
		}

		/// <summary>
		/// A null panel or child is ignored instead of added.
		/// </summary>
		internal static void AddChild(Panel panel, UIElement child)
		{
			if (panel != null && child != null)
			{
				panel.Children.Add(child);
			}
		}

		/// <summary>
		/// Folds the newest log line into the one before it. Example: a log ending in "Size" and
		/// "12" ends in "Size" + LP() + "12". An empty earlier line gives B() + last. With fewer
		/// than two lines, nothing changes.
		/// </summary>
		internal void MergeLastEntry()
		{
			int count = textLog.Count;
			if (count >= 2)
			{
				string text = textLog[count - 1];
				string text2 = textLog[count - 2];
				textLog.RemoveAt(count - 1);
				textLog[count - 2] = ((text2.Length > 0) ? (text2 + StringResources.LP()) : StringResources.B()) + text;
			}
		}

		/// <summary>
		/// Joins textLog in order with StringResources.BL(); right after BeginSection, before any
		/// Create* call, the log is empty.
		/// </summary>
		internal string ToText()
		{
			return string.Join(StringResources.BL(), textLog.ToArray());
		}
	}
}
