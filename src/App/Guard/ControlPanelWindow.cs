/*
 * Hosts a CopierPanel controller in a NinjaTrader window: the controller's view is the window
 * content, and the internal methods forward refreshes, follower-account queries, section actions
 * and readiness checks straight to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using NinjaTrader.Gui.Tools;
using Resources;

namespace App.Guard
{
	public class ControlPanelWindow : NTWindow
	{
		public static Func<string, string, MessageBoxButton, MessageBoxResult> MessageBoxFunc;
		internal readonly CopierPanel controller;

		public ControlPanelWindow()
		{
			controller = new CopierPanel();
			// Lets the controller reach this window whenever it asks its provider for an owner.
			controller.OwnerWindowProvider = GetOwnerWindow;
			Caption = StringResources.ControlPanelTitle();
			Width = 1180d;
			Height = 760d;
			Content = controller.RootView;
			// Both handlers call into the controller, at window closing and then after the window
			// has closed.
			Closing += OnWindowClosing;
			Closed += OnWindowClosed;
		}

		internal void RefreshView()
		{
			controller.Refresh();
		}

		internal List<string> GetItems()
		{
			return controller.GetFollowerAccounts();
		}

		internal void AddItem(string item)
		{
			controller.HandleSectionAction(item);
		}

		internal string Lookup(string item)
		{
			return controller.GetFollowerStatusText(item);
		}

		internal bool IsReady()
		{
			return controller.IsMasterSelectable();
		}

		private Window GetOwnerWindow()
		{
			return this;
		}

		private void OnWindowClosing(object sender, CancelEventArgs e)
		{
			controller.StartCopy();
		}

		private void OnWindowClosed(object sender, EventArgs e)
		{
			controller.StopCopy();
		}
	}
}
