/*
 * Hosts a settings area with five tabs: logs, report, sounds, templates and alert history. Each
 * tab button shows a panel in one shared content slot and then asks that panel to refresh. The
 * sounds tab is built here. Its checkboxes are written back to ScanMonitor whenever one is
 * clicked. SetVisible runs after every tab switch and after every sound change. It also reacts
 * once to RuntimeFlags.IsStopping by moving to the history tab. The internal members at the end
 * switch tabs and read or set panel state from code.
 */
namespace AccountsView
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using VelneFenLib;
	using Runtime;
	using App.Protection;
	using Analysis;
	using App.Guard;
	using Resources;

	// Tabs: logs, report, sounds, templates and the severity history.
	internal sealed class SettingsTabView : IRootHost
	{
		/// <summary>
		/// Owner window; every UI callback goes through its RunSafely.
		/// </summary>
		private readonly ScSuiteWindowBase window;
		private readonly LogPanel logPanel;
		private readonly DockPanel root = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };
		private readonly ContentControl tabContent = new ContentControl();
		private readonly List<SelectableChip> tabs = new List<SelectableChip>();
		/// <summary>
		/// Sound checkboxes keyed by setting key, so ApplySounds and SetOption can find them
		/// without walking the visual tree.
		/// </summary>
		private readonly Dictionary<string, CheckBox> soundOptions = new Dictionary<string, CheckBox>();
		private readonly ReportPanel reportPanel;
		private readonly Border soundsCard;
		private readonly TemplatePanel templatePanel;
		private readonly SeverityPanel severityPanel;
		/// <summary>
		/// Index of the shown tab, 0 to 4. SetVisible uses it to choose which panel to refresh.
		/// </summary>
		private int selectedTab;
		/// <summary>
		/// Status line under the sounds card; only the sounds branch of SetVisible writes to it.
		/// </summary>
		private readonly TextBlock soundsStatus;

		public SettingsTabView(ScSuiteWindowBase owner)
		{
			window = owner;
			logPanel = new LogPanel(owner);
			reportPanel = new ReportPanel(owner);
			templatePanel = new TemplatePanel(owner);
			severityPanel = new SeverityPanel(owner);
			StackPanel header = UiFactory.CreateHorizontalPanel();
			header.Margin = new Thickness(0, 0, 0, 8);
			// The order of the titles fixes the tab indexes that ShowTab and SetVisible rely on: 0
			// logs, 1 report, 2 sounds, 3 templates, 4 history.
			string[] titles = new string[] { StringResources.Bbu(), StringResources.Yn(), StringResources.CfA(), StringResources.BqB(), StringResources.BNx() };
			for (int i = 0; i < titles.Length; i++)
			{
				// A per-iteration copy, so each click handler keeps its own index instead of the
				// final loop value.
				int index = i;
				TextBlock label = new TextBlock { Text = titles[i], FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
				SelectableChip tab = new SelectableChip(label, SelectableChip.CompactStyle, delegate
				{
					window.RunSafely(delegate { ShowTab(index); });
				}, null).AddLabels(new TextBlock[] { label });
				tab.Frame.Margin = new Thickness(0, 0, 5, 0);
				tabs.Add(tab);
			}
			// The history tab (index 4) is placed first in the header, then tabs 0 to 3. Display
			// order differs from index order, so tab indexes stay unchanged.
			header.Children.Add(tabs[4].Frame);
			for (int position = 0; position < 4; position++) header.Children.Add(tabs[position].Frame);
			DockPanel.SetDock(header, Dock.Top);
			root.Children.Add(header);
			StackPanel soundsBody;
			// The sounds card is built once and reused; ShowTab only wraps it for display.
			soundsCard = UiFactory.CreateCard(StringResources.Cfa(), out soundsBody, new UIElement[0]);
			SoundSettings sounds = ScanMonitor.Sounds;
			// Creates one checkbox, registers it under its key and adds it to the card. The
			// initial check state comes from the current ScanMonitor.Sounds.
			Action<string, string, bool> addOption = delegate(string key, string text, bool isChecked)
			{
				CheckBox box = new CheckBox { Content = text, IsChecked = isChecked, Foreground = ScSuiteWindowBase.PrimaryTextBrush, Margin = new Thickness(0, 3, 0, 3) };
				box.Click += delegate { window.RunSafely(delegate { ApplySounds(); }); };
				soundOptions[key] = box;
				soundsBody.Children.Add(box);
			};
			addOption(StringResources.Wu(), StringResources.CfB(), sounds.Enabled);
			addOption(StringResources.Cfb(), StringResources.CfC(), sounds.EntrySound);
			addOption(StringResources.Ig(), StringResources.Cfc(), sounds.StopSound);
			addOption(StringResources.CfD(), StringResources.Cfd(), sounds.DailyLimitSound);
			addOption(StringResources.CfE(), StringResources.Cfe(), sounds.DisconnectSound);
			StackPanel testRow = UiFactory.CreateHorizontalPanel();
			testRow.Margin = new Thickness(0, 6, 0, 0);
			// One test button per event. The first entry is the enum's default value; each button
			// plays its event directly, whatever the checkboxes say.
			ScSoundEvent[] testEvents = new ScSoundEvent[] { default(ScSoundEvent), ScSoundEvent.Stop, ScSoundEvent.DailyLimit, ScSoundEvent.Disconnect };
			foreach (ScSoundEvent soundEvent in testEvents)
			{
				ScSoundEvent current = soundEvent;
				Button button = new Button { Content = StringResources.CfF() + SoundSettings.EventName(current), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), FontSize = 11 };
				button.Click += delegate { window.RunSafely(delegate { SoundService.PlaySound(current); }); };
				testRow.Children.Add(button);
			}
			soundsBody.Children.Add(testRow);
			soundsStatus = new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
			soundsBody.Children.Add(soundsStatus);
			root.Children.Add(tabContent);
			// Runs last because SetVisible may read soundsStatus and the content slot. Both must
			// exist before the first tab is shown.
			ShowTab(0);
		}

		/// <summary>
		/// Rebuilds the whole SoundSettings from the checkboxes, replaces ScanMonitor.Sounds, saves
		/// it and logs the settings text. It then calls SetVisible so the status line reflects the
		/// new state.
		/// </summary>
		private void ApplySounds()
		{
			SoundSettings settings = new SoundSettings
			{
				Enabled = IsOptionChecked(StringResources.Wu()), EntrySound = IsOptionChecked(StringResources.Cfb()), StopSound = IsOptionChecked(StringResources.Ig()), DailyLimitSound = IsOptionChecked(StringResources.CfD()), DisconnectSound = IsOptionChecked(StringResources.CfE())
			};
			ScanMonitor.Sounds = settings;
			ScanMonitor.SaveSounds();
			TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.Cff(), settings.ToSettingsText());
			SetVisible(true);
		}

		private bool IsOptionChecked(string key)
		{
			CheckBox box;
			// An unknown key, or a checkbox in the null or unchecked state, reads as false.
			return soundOptions.TryGetValue(key, out box) && box.IsChecked == true;
		}

		private void ShowTab(int index)
		{
			selectedTab = index;
			for (int i = 0; i < tabs.Count; i++) tabs[i].Selected = i == index;
			// Index 2, or any index outside 0 to 4, shows the sounds card. The report panel and
			// the sounds card are shown inside a scroll viewer.
			tabContent.Content = index == 4 ? severityPanel.Root : index == 3 ? templatePanel.ContentElement : index == 1 ? ScSuiteWindowBase.WrapInScrollViewer(reportPanel.Content) : index == 0 ? logPanel.MainPanel : (UIElement)ScSuiteWindowBase.WrapInScrollViewer(soundsCard);
			SetVisible(true);
		}

		public UIElement Root { get { return root; } }

		public bool IsVisible()
		{
			return true;
		}

		public void Refresh()
		{
		}

		public void SetVisible(bool rebuild)
		{
			// IsStopping is cleared when read, so it acts only once. If another tab is shown,
			// ShowTab(4) re-enters this method with the flag now false, and that call refreshes
			// the history panel. Returning here avoids a second refresh.
			if (RuntimeFlags.IsStopping)
			{
				RuntimeFlags.IsStopping = false;
				if (selectedTab != 4)
				{
					ShowTab(4);
					return;
				}
			}
			if (selectedTab == 0) logPanel.RefreshLog(rebuild);
			else if (selectedTab == 1) reportPanel.RefreshReport(rebuild);
			else if (selectedTab == 3) templatePanel.Rebuild(rebuild);
			else if (selectedTab == 4) severityPanel.Refresh(rebuild);
			else soundsStatus.Text = (ScanMonitor.Sounds.Enabled ? StringResources.Cfg() + ScanMonitor.Sounds.ToSettingsText() : StringResources.CfG()) + StringResources.CfH() + ScanMonitor.SoundsFile + StringResources.Cfh();
		}

		internal void SelectTab(int index)
		{
			ShowTab(index);
		}

		internal int T_Selected { get { return selectedTab; } }
		internal SeverityPanel T_History { get { return severityPanel; } }
		internal TemplatePanel T_Plantillas { get { ShowTab(3); return templatePanel; } }
		internal string T_Logs { get { ShowTab(0); return logPanel.T_Text; } }
		internal void SetLogs(string filter)
		{
			ShowTab(0);
			logPanel.SelectFilter(filter);
		}
		internal string GetReport()
		{
			ShowTab(1);
			return reportPanel.GetReportText();
		}
		/// <summary>
		/// Switches to the sounds tab even when the key is unknown. Setting IsChecked from code
		/// does not raise Click, so ApplySounds is called explicitly to save the change.
		/// </summary>
		internal void SetOption(string key, bool value)
		{
			ShowTab(2);
			CheckBox box;
			if (soundOptions.TryGetValue(key, out box))
			{
				box.IsChecked = value;
				window.RunSafely(ApplySounds);
			}
		}
	}
}
