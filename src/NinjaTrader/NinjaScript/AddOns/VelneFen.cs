/*
 * A NinjaTrader add-on that runs its setup when the Control Center window opens. It routes suite
 * status messages to Output tab 1, starts license polling, the background services and timers, and
 * restores the layout. It then adds a menu entry that opens the suite UI. The static active field
 * records which instance did that setup, and only that instance shuts the services down on
 * Terminated. Each startup step has its own try, so one failure does not stop the rest.
 */
#region Using declarations
using System;
using App.Guard;
using App.Protection;
using Indicators;
using Licensing;
using Licensing2;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using Resources;
using Runtime;
using Trading;
using LicenseManager = Licensing2.LicenseManager;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	public class VelneFen : AddOnBase
	{
		NTMenuItem menuItem;
		NTMenuItem newMenu;
		private static VelneFen active;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = ProductInfo.FormatProductTag(StringResources.SuiteTag()) + StringResources.SuiteDescription();
				Name = StringResources.SuiteName();
			}
			else if (State == State.Terminated && ReferenceEquals(active, this))
			{
				// Clearing active first means a later Terminated call on this instance skips the
				// shutdown.
				active = null;
				MarketDataCache.Shutdown();
				VelneFenLib.Auto.ScSuiteUi.Shutdown();
				// The timer stops are guarded one by one, so a failure in one still lets the other
				// stop.
				try { ExpiryTimer.Stop(); } catch { }
				try { ChartRefreshTimer.Stop(); } catch { }
			}
		}

		protected override void OnWindowCreated(System.Windows.Window window)
		{
			try
			{
				var controlCenter = window as ControlCenter;
				// Windows other than the Control Center are ignored.
				if (controlCenter == null)
					return;

				active = this;
				// Output failures are swallowed. The same delegate also serves as the launcher's
				// error handler and the UI message sink.
				MarketDataCache.StatusListener = message =>
				{
				    try { NinjaTrader.Code.Output.Process(message, PrintTo.OutputTab1); } catch { }
				};
				SuiteLauncher.ErrorHandler = MarketDataCache.StatusListener;
				VelneFenLib.Auto.ScSuiteUi.MessageSink = MarketDataCache.StatusListener;
				CommandTracker.DetailsUpdater = (tab, id) =>
				{
				    VelneFenLib.Auto.ScSuiteUi.Open(tab, id);
				};
				try
				{
				    var ignored = MarketDataCache.BaseDir;
				    LicenseManager.StartPolling();
					VelneFenLib.Auto.ScSuiteUi.AttachApp(controlCenter);
					VelneFenLib.Auto.ScSuiteUi.isLayoutSuspended = false;
				}
				catch { }
				try { ScanMonitor.Start(); } catch { }
				try { MarketDataCache.StartTimer(); } catch { }
				try { GuardianInstaller.StartInstallInBackground(MarketDataCache.StatusListener); } catch { }
				try { ExpiryTimer.Start(); } catch { }
				try { ChartRefreshTimer.Start(); } catch { }
				// The layout restore is queued. If queuing throws, the restore runs directly.
				try { WorkspaceSyncManager.QueueAction(VelneFenLib.Auto.ScSuiteUi.RestoreLayout); }
				catch
				{
				    try { VelneFenLib.Auto.ScSuiteUi.RestoreLayout(); } catch { }
				}

				newMenu = controlCenter.FindFirst(StringResources.SuiteMenuId()) as NTMenuItem;
				// With no suite menu found, the services stay running but no menu entry is added.
				if (newMenu == null)
					return;
				UiInvoker.Target = newMenu;
				menuItem = new NTMenuItem { Header = StringResources.SuiteMenuHeader(), Style = System.Windows.Application.Current.TryFindResource(StringResources.MainMenuItemStyle()) as System.Windows.Style };
				newMenu.Items.Add(menuItem);
				menuItem.Click += OnMenuItemClick;
			}
			catch { }
		}

		protected override void OnWindowDestroyed(System.Windows.Window window)
		{
			try
			{
				// Only the Control Center's destruction removes the entry and detaches its click
				// handler.
				if (menuItem != null && window is ControlCenter)
				{
					if (newMenu != null && newMenu.Items.Contains(menuItem))
						newMenu.Items.Remove(menuItem);
					menuItem.Click -= OnMenuItemClick;
					menuItem = null;
				}
			}
			catch { }
		}

		private void OnMenuItemClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// Null tab and id open the suite UI with no specific tab or item.
			VelneFenLib.Auto.ScSuiteUi.Open(null, null);
		}
	}
}
