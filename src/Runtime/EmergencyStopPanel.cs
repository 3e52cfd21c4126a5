/*
 * Builds a WPF header strip with a title and version, a signed total, four status chips, three
 * session tiles, a row of instrument chips and two action controls, and keeps it current through
 * Refresh. Every control is created once in the constructor and held in fields or parallel lists.
 * Refresh reads the scan result, license status, session schedule, command snapshots and loaded
 * instruments, and writes to a control only when a value differs. It also builds a plain-text
 * report and a summary tooltip. The query methods read state back from those controls, so their
 * answers reflect the last Refresh. Clicks are routed back through the owning settings window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Analysis;
using App.Guard;
using App.Protection;
using App.Settings;
using Licensing;
using Licensing2;
using Resources;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading;
using LicenseManager = Licensing2.LicenseManager;

namespace Runtime
{
	internal sealed class EmergencyStopPanel
	{
		internal const string EmergencyStopTitle = "PARADA DE EMERGENCIA";
		internal const string EmergencyStopSubtitle = "cierra las operaciones de la Suite";
		internal const string EmergencyStopDetails = "PARADA DE EMERGENCIA · NO es cerrar la ventana.\n\nCierra las posiciones y cancela las órdenes de la SUITE en TODAS las cuentas, por el camino de siempre de cada herramienta:\n• cada Auto → DETENER AUTOMATIZACIÓN (queda en AUTO OFF y cierra su operación)\n• cada MCE con operativa → CANCELAR Y CERRAR\n• Copiador encendido → aplana los followers\n\nLo MANUAL hecho fuera de la Suite (Chart Trader, SuperDOM, ATM) no se toca. Pide DOBLE confirmación. Úsalo solo cuando quieras detenerlo todo.";

		/// <summary>
		/// Owning window; every click handler and instrument chip calls back through it, and
		/// Refresh reads its Compact value.
		/// </summary>
		private readonly SettingsWindow settingsWindow;
		internal readonly Border HeaderBorder;
		private readonly TextBlock versionText;
		private readonly TextBlock totalLabel;
		private readonly TextBlock totalValue;
		private readonly StackPanel titlePanel;
		private readonly Border statusChip;
		private readonly Border countChip;
		private readonly Border notesChip;
		private readonly Border licenseChip;
		private readonly TextBlock statusChipText;
		private readonly TextBlock countChipText;
		private readonly TextBlock notesChipText;
		private readonly TextBlock licenseChipText;
		private readonly TextBlock noInstrumentsText;
		internal readonly SelectableChip EmergencyButton;
		/// <summary>
		/// Updated from the license at the start of every Refresh, before any other state is read.
		/// </summary>
		internal readonly ExpiryBanner ConfirmStopButton;

		/// <summary>
		/// Parallel lists for the session tiles, filled together in the constructor loop. Index i
		/// refers to the same tile in all three, and their length (three) bounds the session loop
		/// in Refresh.
		/// </summary>
		private readonly List<Border> sessionBorders = new List<Border>();
		private readonly List<TextBlock> sessionLabels = new List<TextBlock>();
		private readonly List<TextBlock> sessionTimes = new List<TextBlock>();
		/// <summary>
		/// Parallel lists for the instrument chips, one entry per known family in catalog order.
		/// IndexOf on instrumentNames finds the matching chip, dot and label at the same index.
		/// </summary>
		private readonly List<SelectableChip> instrumentChips = new List<SelectableChip>();
		private readonly List<string> instrumentNames = new List<string>();
		private readonly List<TextBlock> instrumentDots = new List<TextBlock>();
		private readonly List<TextBlock> instrumentLabels = new List<TextBlock>();
		/// <summary>
		/// Text built at the end of the last Refresh; until the first Refresh it holds the initial
		/// resource value.
		/// </summary>
		private string report = StringResources.B();

		private static Brush Rgb(byte r, byte g, byte b)
		{
			// Builds a brush from RGB components through the shared window base; the static
			// session and instrument brushes below use it.
			return ScSuiteWindowBase.BrushFromRgb(r, g, b);
		}

		/// <summary>
		/// Creates the whole control tree once; Refresh later changes only text, brushes,
		/// visibility, tooltips and selection, never the structure.
		/// </summary>
		internal EmergencyStopPanel(SettingsWindow owner)
		{
			settingsWindow = owner;
			HeaderBorder = new Border
			{
				Background = ScSuiteWindowBase.HeaderBrush,
				BorderBrush = ScSuiteWindowBase.CardEdgeBrush,
				BorderThickness = new Thickness(0, 0, 0, 1),
				Padding = new Thickness(14, 8, 14, 8)
			};
			StackPanel root = new StackPanel();
			HeaderBorder.Child = root;

			DockPanel topRow = new DockPanel { LastChildFill = true };

			StackPanel actions = UiFactory.CreateHorizontalPanel();
			actions.Margin = new Thickness(12, 0, 6, 0);
			actions.VerticalAlignment = VerticalAlignment.Center;
			ConfirmStopButton = new ExpiryBanner(OnBannerClick);
			actions.Children.Add(ConfirmStopButton.RootBorder);
			EmergencyButton = CreateEmergencyButton(OnEmergencyClick);
			actions.Children.Add(EmergencyButton.Frame);
			// Actions are docked right and added before statusRow. With LastChildFill, statusRow,
			// added last, takes whatever width is left.
			DockPanel.SetDock(actions, Dock.Right);
			topRow.Children.Add(actions);

			WrapPanel statusRow = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

			titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 22, 2) };
			titlePanel.Children.Add(new TextBlock
			{
				Text = StringResources.StringAt6075(),
				FontSize = 16,
				FontWeight = FontWeights.Bold,
				Foreground = ScSuiteWindowBase.PrimaryTextBrush
			});
			StackPanel versionRow = UiFactory.CreateHorizontalPanel();
			versionRow.Children.Add(new TextBlock
			{
				Text = StringResources.aev(),
				FontSize = 10.5,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				Margin = new Thickness(0, 0, 6, 0)
			});
			versionText = new TextBlock
			{
				Text = VersionParser.NormalizeVersion(StringResources.UR()),
				FontSize = 10,
				Foreground = ScSuiteWindowBase.DisabledBrush
			};
			versionRow.Children.Add(versionText);
			titlePanel.Children.Add(versionRow);
			statusRow.Children.Add(titlePanel);

			StackPanel totalPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 2) };
			totalLabel = new TextBlock
			{
				Text = StringResources.BNg(),
				FontSize = 10,
				FontWeight = FontWeights.SemiBold,
				Foreground = ScSuiteWindowBase.SecondaryTextBrush
			};
			totalValue = new TextBlock
			{
				FontSize = 18,
				FontWeight = FontWeights.Bold,
				Foreground = ScSuiteWindowBase.PrimaryTextBrush
			};
			totalPanel.Children.Add(totalLabel);
			totalPanel.Children.Add(totalValue);
			statusRow.Children.Add(totalPanel);

			StackPanel chips = UiFactory.CreateHorizontalPanel();
			chips.VerticalAlignment = VerticalAlignment.Center;
			chips.Margin = new Thickness(0, 0, 18, 2);
			// The chips start visible with empty text; the first Refresh collapses any whose value
			// is empty.
			statusChip = CreateStatusChip(out statusChipText);
			countChip = CreateStatusChip(out countChipText);
			notesChip = CreateStatusChip(out notesChipText);
			licenseChip = CreateStatusChip(out licenseChipText);
			licenseChip.Cursor = Cursors.Hand;
			// Only the license chip is clickable; the other three are display-only.
			licenseChip.MouseLeftButtonUp += OnLicenseChipClick;
			chips.Children.Add(statusChip);
			chips.Children.Add(countChip);
			chips.Children.Add(notesChip);
			chips.Children.Add(licenseChip);
			statusRow.Children.Add(chips);

			StackPanel sessions = UiFactory.CreateHorizontalPanel();
			sessions.VerticalAlignment = VerticalAlignment.Center;
			sessions.Margin = new Thickness(0, 0, 0, 2);
			// Three fixed names give exactly three tiles, whatever number of rows the schedule
			// returns later.
			foreach (string sessionName in new string[] { StringResources.adq(), StringResources.kn(), StringResources.km() })
			{
				Border sessionBorder = new Border
				{
					CornerRadius = new CornerRadius(6),
					BorderThickness = new Thickness(1.5),
					Padding = new Thickness(9, 2, 9, 3),
					Margin = new Thickness(0, 0, 6, 0),
					MinWidth = 66
				};
				StackPanel sessionContent = new StackPanel();
				TextBlock sessionLabel = new TextBlock
				{
					Text = sessionName,
					FontSize = 9.5,
					FontWeight = FontWeights.Bold,
					HorizontalAlignment = HorizontalAlignment.Center
				};
				TextBlock sessionTime = new TextBlock
				{
					FontSize = 12.5,
					FontWeight = FontWeights.SemiBold,
					HorizontalAlignment = HorizontalAlignment.Center
				};
				sessionContent.Children.Add(sessionLabel);
				sessionContent.Children.Add(sessionTime);
				sessionBorder.Child = sessionContent;
				sessions.Children.Add(sessionBorder);
				sessionBorders.Add(sessionBorder);
				sessionLabels.Add(sessionLabel);
				sessionTimes.Add(sessionTime);
			}
			statusRow.Children.Add(sessions);
			topRow.Children.Add(statusRow);
			root.Children.Add(topRow);

			WrapPanel instrumentRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
			instrumentRow.Children.Add(new TextBlock
			{
				Text = StringResources.tD(),
				Foreground = ScSuiteWindowBase.SecondaryTextBrush,
				FontWeight = FontWeights.Bold,
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10.5,
				Margin = new Thickness(0, 0, 10, 0)
			});
			// Iterates a copy of the catalog's family list, so one chip exists per known family.
			// Chips for families that are not loaded are hidden in Refresh, not removed.
			foreach (string family in new List<string>(FamilyCatalog.KnownFamilies))
			{
				// Captured by the click lambda below, so each chip applies the filter for its own
				// family.
				string instrument = family;
				StackPanel content = UiFactory.CreateHorizontalPanel();
				TextBlock dot = new TextBlock
				{
					Text = StringResources.BNH(),
					FontSize = 9,
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(0, 0, 5, 0)
				};
				TextBlock label = new TextBlock
				{
					Text = FamilyCatalog.NormalizeFamily(instrument),
					FontSize = 11.5,
					FontWeight = FontWeights.SemiBold,
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.NoWrap
				};
				content.Children.Add(dot);
				content.Children.Add(label);
				// One family gets a dedicated tooltip. The others get a prefix plus the normalized
				// name, and one specific family also gets an extra suffix.
				string tooltip = instrument == StringResources.aae()
					? StringResources.BNi()
					: StringResources.BNh() + FamilyCatalog.NormalizeFamily(instrument) + (instrument == StringResources.CF() ? StringResources.BNI() : StringResources.B());
				// Clicking a chip asks the owner to apply the main filter for that family through
				// RunSafely; TurnOffInstrument reaches the same path.
				SelectableChip chip = new SelectableChip(content, SelectableChip.CompactStyle,
					() => settingsWindow.RunSafely(() => settingsWindow.ApplyMainFilter(instrument)),
					tooltip).AddLabels(new TextBlock[] { label });
				chip.Frame.Margin = new Thickness(0, 0, 5, 0);
				instrumentChips.Add(chip);
				instrumentNames.Add(instrument);
				instrumentDots.Add(dot);
				instrumentLabels.Add(label);
				instrumentRow.Children.Add(chip.Frame);
			}
			// Shown by Refresh only when no instrument is loaded.
			noInstrumentsText = new TextBlock
			{
				Text = StringResources.BNJ(),
				Foreground = ScSuiteWindowBase.DisabledBrush,
				FontSize = 11,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 0, 0)
			};
			instrumentRow.Children.Add(noInstrumentsText);
			root.Children.Add(instrumentRow);
		}

		/// <summary>
		/// Hands back the inner TextBlock so the caller can update it. Refresh relies on Child
		/// being this TextBlock when it casts it while building the report.
		/// </summary>
		private static Border CreateStatusChip(out TextBlock text)
		{
			text = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 11 };
			return new Border
			{
				CornerRadius = new CornerRadius(9),
				Padding = new Thickness(9, 2, 9, 3),
				Margin = new Thickness(0, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Child = text
			};
		}

		/// <summary>
		/// A null or empty value collapses the chip and returns early, so its text and colors keep
		/// their previous values. Otherwise it sets the text, a foreground brush for the level, and
		/// a background: the hover brush for levels 0 and 5, a level tint for the rest. Each
		/// property is written only when it differs, so repeated refreshes with unchanged data set
		/// nothing.
		/// </summary>
		private static void UpdateChip(Border chip, TextBlock text, string value, int level)
		{
			Visibility visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
			if (chip.Visibility != visibility)
			{
				chip.Visibility = visibility;
			}
			if (visibility == Visibility.Collapsed)
			{
				return;
			}
			if (text.Text != value)
			{
				text.Text = value;
			}
			Brush foreground = ScSuiteWindowBase.GetLevelBrush(level);
			Brush background = (level == 0 || level == 5) ? ScSuiteWindowBase.HoverBrush : ScSuiteWindowBase.GetTintBrush(level);
			if (text.Foreground != foreground)
			{
				text.Foreground = foreground;
			}
			if (chip.Background != background)
			{
				chip.Background = background;
			}
		}

		/// <summary>
		/// Draws a 30-px ring holding a 22-px disc holding a 9-px square. Each corner radius is
		/// half the size (15 of 30, 11 of 22), which makes the two outer borders circular.
		/// </summary>
		private static SelectableChip CreateEmergencyButton(Action onClick)
		{
			StackPanel content = UiFactory.CreateHorizontalPanel();
			Border square = new Border
			{
				Width = 9,
				Height = 9,
				CornerRadius = new CornerRadius(1.5),
				Background = Rgb(255, 246, 246),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			Border inner = new Border
			{
				Width = 22,
				Height = 22,
				CornerRadius = new CornerRadius(11),
				Background = Rgb(220, 38, 38),
				BorderBrush = Rgb(255, 150, 150),
				BorderThickness = new Thickness(1),
				Child = square
			};
			Border outer = new Border
			{
				Width = 30,
				Height = 30,
				CornerRadius = new CornerRadius(15),
				Background = Rgb(234, 179, 8),
				BorderBrush = Rgb(120, 86, 0),
				BorderThickness = new Thickness(1),
				Child = inner,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 9, 0)
			};
			inner.HorizontalAlignment = HorizontalAlignment.Center;
			inner.VerticalAlignment = VerticalAlignment.Center;
			StackPanel texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			TextBlock title = new TextBlock
			{
				Text = StringResources.aEu(),
				FontSize = 12.5,
				FontWeight = FontWeights.Bold,
				TextWrapping = TextWrapping.NoWrap
			};
			TextBlock subtitle = new TextBlock
			{
				Text = StringResources.BNj(),
				FontSize = 9.5,
				Foreground = Rgb(255, 196, 196),
				TextWrapping = TextWrapping.NoWrap
			};
			texts.Children.Add(title);
			texts.Children.Add(subtitle);
			content.Children.Add(outer);
			content.Children.Add(texts);
			SelectableChip button = new SelectableChip(content, SelectableChip.DangerStyle, onClick, StringResources.BNK()).AddLabels(new TextBlock[] { title });
			// Keeps the danger button at least 40 px tall even when the texts are shorter.
			button.Frame.MinHeight = 40;
			return button;
		}

		/// <summary>
		/// Call this repeatedly; it assumes the constructor's lists are fully built. The steps run
		/// in order: total, chips, session tiles, snapshot counts, instrument chips, summary
		/// tooltip, report. The report reads chip visibility after the chips are updated, so it
		/// matches what is displayed.
		/// </summary>
		internal void Refresh(string selectedInstrument, bool tradingEnabled)
		{
			ConfirmStopButton.UpdateFromLicense(settingsWindow.Compact);
			DateTime now = DateTime.UtcNow;
			LicenseRecord license = LicenseManager.GetStatus();
			AnalysisResult result = ScanMonitor.BuildScanResult(StringResources.Yd());

			// Signed total plus a suffix only when the result reports a full total.
			string totalText = ValueFormatter.FormatSignedValue(result.Total) + (result.HasFullTotal ? StringResources.BNk() : StringResources.B());
			if (totalValue.Text != totalText)
			{
				totalValue.Text = totalText;
			}
			// The text color follows the trend direction of the same total, so its sign and color
			// stay consistent.
			Brush totalBrush = ScSuiteWindowBase.GetLevelBrush(ValueFormatter.GetTrendDirection(result.Total));
			if (totalValue.Foreground != totalBrush)
			{
				totalValue.Foreground = totalBrush;
			}

			// The status chip hides only when there is at least one item and every item is valid.
			// With zero items the condition fails and the chip is shown with the uppercased
			// summary, colored by StatusCode.
			UpdateChip(statusChip, statusChipText,
				result.ItemCount > 0 && result.ValidItemCount == result.ItemCount ? StringResources.B() : StringResources.BNL() + result.SummaryText.ToUpperInvariant(),
				result.StatusCode);
			// Level 0, so the count chip uses the hover background, not a tint.
			UpdateChip(countChip, countChipText, Overlays.ValueFormatter.FormatCount(result.ItemCount), 0);
			UpdateChip(notesChip, notesChipText, result.Notes.Length > 0 ? StringResources.BNl() + result.Notes : StringResources.B(), 2);
			// The license chip appears only while the license is blocked. Its tooltip below is set
			// on every call, even while the chip is hidden.
			UpdateChip(licenseChip, licenseChipText, LicenseBanner.IsBlocked(license) ? StringResources.BNM() + LicenseText.DescribeLicense(license, now) : StringResources.B(), 3);
			string licenseTooltip = LicenseBanner.BuildBanner(license, now) + StringResources.BNm();
			// Equals(object, object) compares string contents here, so an identical tooltip is not
			// reassigned.
			if (!Equals(licenseChip.ToolTip, licenseTooltip))
			{
				licenseChip.ToolTip = licenseTooltip;
			}

			// The rows list may be shorter or longer than three. Missing tiles get status 0 and a
			// placeholder time, extra rows get no tile, but every row still goes into the report
			// below.
			List<SessionRow> rows = SessionSchedule.BuildSessionRows(now);
			for (int i = 0; i < sessionBorders.Count; i++)
			{
				SessionRow row = i < rows.Count ? rows[i] : null;
				int status = row != null ? row.Status : 0;
				string time = row != null ? row.Time : StringResources.It();
				if (sessionTimes[i].Text != time)
				{
					sessionTimes[i].Text = time;
				}
				// Status 2 means warning and 1 means active; any other value is styled as idle.
				// GetInstrumentState later decodes these exact border brush instances.
				Brush border = status == 2 ? ScSuiteWindowBase.WarningBrush : status == 1 ? sessionActiveBrush : sessionIdleBorder;
				Brush background = status == 2 ? sessionWarningBackground : status == 1 ? sessionActiveBackground : ScSuiteWindowBase.PanelBrush;
				Brush labelBrush = status == 2 ? ScSuiteWindowBase.WarningBrush : status == 1 ? sessionActiveBrush : ScSuiteWindowBase.DisabledBrush;
				Brush timeBrush = status == 0 ? ScSuiteWindowBase.SecondaryTextBrush : ScSuiteWindowBase.PrimaryTextBrush;
				if (sessionBorders[i].BorderBrush != border)
				{
					sessionBorders[i].BorderBrush = border;
				}
				if (sessionBorders[i].Background != background)
				{
					sessionBorders[i].Background = background;
				}
				if (sessionLabels[i].Foreground != labelBrush)
				{
					sessionLabels[i].Foreground = labelBrush;
				}
				if (sessionTimes[i].Foreground != timeBrush)
				{
					sessionTimes[i].Foreground = timeBrush;
				}
				string sessionTooltip = row == null
					? StringResources.B()
					: row.Name + StringResources.a() + row.Detail.ToUpperInvariant() + StringResources.BNN() + row.Time + StringResources.BNn() + row.Description;
				if (!Equals(sessionBorders[i].ToolTip, sessionTooltip))
				{
					sessionBorders[i].ToolTip = sessionTooltip;
				}
			}

			// Counts snapshots by module: the enum's default value, MCEPro, and everything else.
			// The counts are used only in the summary tooltip.
			List<ScanSession> snapshots = CommandTracker.GetSnapshots(null);
			int defaultCount = 0;
			int mceCount = 0;
			int otherCount = 0;
			foreach (ScanSession session in snapshots)
			{
				if (session.Target.Module == default(ScSuiteModule))
				{
					defaultCount++;
				}
				else if (session.Target.Module == ScSuiteModule.MCEPro)
				{
					mceCount++;
				}
				else
				{
					otherCount++;
				}
			}

			// Filters the loaded instruments to known names; selectedInstrument is reduced to its
			// family so it can be compared with the chip names.
			List<string> loaded = AlertSummary.FilterKnownNames(ScSuiteUi.LoadedInstruments());
			string selected = FamilyCatalog.ExtractFamily(selectedInstrument);
			for (int i = 0; i < instrumentChips.Count; i++)
			{
				string name = instrumentNames[i];
				bool isLoaded = loaded.Contains(name);
				Visibility visibility = isLoaded ? Visibility.Visible : Visibility.Collapsed;
				if (instrumentChips[i].Frame.Visibility != visibility)
				{
					instrumentChips[i].Frame.Visibility = visibility;
				}
				// A hidden chip is never left selected, because selection requires the family to
				// be loaded.
				instrumentChips[i].Selected = isLoaded && name == selected;
				// IsInstrumentActive checks this brush by reference, so the loaded state persists
				// in the dot color.
				Brush dotBrush = isLoaded ? instrumentLoadedBrush : instrumentMissingBrush;
				if (instrumentDots[i].Foreground != dotBrush)
				{
					instrumentDots[i].Foreground = dotBrush;
				}
			}

			Visibility emptyVisibility = loaded.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			if (noInstrumentsText.Visibility != emptyVisibility)
			{
				noInstrumentsText.Visibility = emptyVisibility;
			}

			// The tooltip lists the three snapshot counts, the trading flag, the detached count
			// and, when any exist, the loaded instruments.
			string summary = string.Concat(new object[]
			{
				StringResources.BNO(), defaultCount,
				StringResources.BNo(), mceCount,
				StringResources.Bbd(), otherCount,
				StringResources.BNP(), tradingEnabled ? StringResources.aDe() : StringResources.acG(),
				StringResources.BNp(), ScSuiteUi.Detached.Count,
				loaded.Count > 0 ? StringResources.BNQ() + string.Join(StringResources.Bt(), loaded.ToArray()) : StringResources.B()
			});
			if (!Equals(titlePanel.ToolTip, summary))
			{
				titlePanel.ToolTip = summary;
			}

			// Report layout: version and total, the bracketed text of each visible chip in fixed
			// order, every session row with a status marker, then the selected family and either
			// the loaded list or a placeholder.
			StringBuilder builder = new StringBuilder();
			builder.Append(StringResources.BNq()).Append(StringResources.UR()).Append(StringResources.BNR()).Append(totalText);
			foreach (Border chip in new Border[] { statusChip, countChip, notesChip, licenseChip })
			{
				if (chip.Visibility == Visibility.Visible)
				{
					builder.Append(StringResources.BNr()).Append(((TextBlock)chip.Child).Text).Append(']');
				}
			}
			foreach (SessionRow row in rows)
			{
				builder.Append(StringResources.a()).Append(row.Name).Append(' ').Append(row.Time)
					.Append(row.Status == 1 ? StringResources.BNT() : row.Status == 2 ? StringResources.BNs() : StringResources.BNS());
			}
			builder.Append(StringResources.BNt()).Append(FamilyCatalog.NormalizeFamily(selected)).Append(StringResources.BNU())
				.Append(loaded.Count == 0 ? StringResources.kp() : string.Join(StringResources.BS(), loaded.ToArray()));
			report = builder.ToString();
		}

		/// <summary>
		/// Returns the last built report; it goes stale until Refresh runs again.
		/// </summary>
		internal string GetReport()
		{
			return report;
		}

		internal string GetSummaryTooltip()
		{
			// Falls back to the empty resource when the tooltip is not a string, as happens before
			// the first Refresh.
			return titlePanel.ToolTip as string ?? StringResources.B();
		}

		/// <summary>
		/// The index addresses a session tile, not an instrument chip. The result comes from the
		/// border brush Refresh assigned: the active brush, the warning brush, or anything else. An
		/// index past the three tiles returns the fallback; the index must not be negative.
		/// </summary>
		internal string GetInstrumentState(int index)
		{
			if (index >= sessionBorders.Count)
			{
				return StringResources.B();
			}
			if (ReferenceEquals(sessionBorders[index].BorderBrush, sessionActiveBrush))
			{
				return StringResources.cI();
			}
			if (ReferenceEquals(sessionBorders[index].BorderBrush, ScSuiteWindowBase.WarningBrush))
			{
				return StringResources.BNu();
			}
			return StringResources.aEr();
		}

		/// <summary>
		/// True only when the name is a known family and its dot carries the loaded brush from the
		/// last Refresh. Unknown names give false.
		/// </summary>
		internal bool IsInstrumentActive(string name)
		{
			int index = instrumentNames.IndexOf(name);
			return index >= 0 && ReferenceEquals(instrumentDots[index].Foreground, instrumentLoadedBrush);
		}

		/// <summary>
		/// Lists the families whose chips the last Refresh left visible, in catalog order.
		/// </summary>
		internal List<string> GetVisibleInstruments()
		{
			List<string> visible = new List<string>();
			for (int i = 0; i < instrumentChips.Count; i++)
			{
				if (instrumentChips[i].Frame.Visibility == Visibility.Visible)
				{
					visible.Add(instrumentNames[i]);
				}
			}
			return visible;
		}

		internal bool T_HasSeparate
		{
			get { return false; }
		}

		/// <summary>
		/// Unknown names give false; otherwise it reports the selection set in the last Refresh.
		/// </summary>
		internal bool IsInstrumentSelected(string name)
		{
			int index = instrumentNames.IndexOf(name);
			return index >= 0 && instrumentChips[index].Selected;
		}

		/// <summary>
		/// Applies the main filter for any name directly, without checking that the name is one of
		/// the chips.
		/// </summary>
		internal void RequestTurnOff(string name)
		{
			settingsWindow.RunSafely(() => settingsWindow.ApplyMainFilter(name));
		}

		/// <summary>
		/// Goes through the chip's own click path; a name with no chip is ignored.
		/// </summary>
		internal void TurnOffInstrument(string name)
		{
			int index = instrumentNames.IndexOf(name);
			if (index >= 0)
			{
				instrumentChips[index].SimulateClick();
			}
		}

		/// <summary>
		/// Opens the same view key as OpenLicenseView.
		/// </summary>
		internal void RequestSuiteClose()
		{
			settingsWindow.RunSafely(OpenSuiteStatus);
		}

		internal bool T_LicenseChipVisible
		{
			// Reflects the visibility set by the last UpdateChip call for the license chip.
			get { return licenseChip.Visibility == Visibility.Visible; }
		}

		private void OnBannerClick()
		{
			settingsWindow.RunSafely(OpenBannerView);
		}

		/// <summary>
		/// Wired to EmergencyButton in the constructor. The owner's call runs first, then the flag
		/// is raised.
		/// </summary>
		private void OnEmergencyClick()
		{
			settingsWindow.RunLicenseActivation();
			// The system tab shows the alert history (with the close's log lines) next time.
			RuntimeFlags.IsStopping = true;
		}

		/// <summary>
		/// Attached to the license chip's MouseLeftButtonUp in the constructor; the event arguments
		/// are not used.
		/// </summary>
		private void OnLicenseChipClick(object sender, MouseButtonEventArgs e)
		{
			settingsWindow.RunSafely(OpenLicenseView);
		}

		private void OpenBannerView()
		{
			settingsWindow.OpenViewFor(StringResources.BGd(), null);
		}

		private void OpenLicenseView()
		{
			settingsWindow.OpenViewFor(StringResources.XO(), null);
		}

		private void OpenSuiteStatus()
		{
			settingsWindow.OpenViewFor(StringResources.XO(), null);
		}

		/// <summary>
		/// Static instances shared by every panel. The query methods compare brushes with
		/// ReferenceEquals, so Refresh must assign these exact objects and never equal copies.
		/// </summary>
		private static readonly Brush sessionActiveBrush = Rgb(74, 222, 128);
		private static readonly Brush sessionActiveBackground = Rgb(20, 52, 36);
		private static readonly Brush sessionWarningBackground = Rgb(62, 48, 16);
		private static readonly Brush sessionIdleBorder = Rgb(48, 53, 64);
		private static readonly Brush instrumentLoadedBrush = Rgb(74, 210, 120);
		private static readonly Brush instrumentMissingBrush = Rgb(70, 74, 84);
	}
}
