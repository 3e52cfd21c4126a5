/*
 * Installs three buttons in the main menu of each chart window and keeps their captions in step
 * with ProtectionState. AddButtons creates one button group per chart with a reference count. It
 * records each button in shared collections under _lock and subscribes RefreshButtons to
 * ProtectionState.OnChange once. Each click writes per-key state for every key that ChartRegistry
 * groups with the chart. RefreshButtons, run on each OnChange, rebuilds every caption on its
 * button's own dispatcher. RemoveButtons takes a group out of the menu only when its count reaches
 * zero.
 */
using System;
using System.Collections.Generic;
using App.Protection;
using NinjaTrader.Gui.Chart;
using Resources;
using System.Windows;
using System.Windows.Controls;

namespace Analytics
{
	// ---------------------------------------------------------------------------
	//  ChartButtons — botones de control en la barra de menú de cada ventana
	//  de gráfico:
	//
	//     [ Ocultar/Mostrar ]  [ Vista 1 ]  [ Vista 2 ]
	//
	//  El primero alterna la visibilidad de los indicadores del gráfico; los
	//  otros dos fijan el modo de vista. Los textos se actualizan en vivo
	//  cuando el estado cambia desde cualquier otro punto.
	// ---------------------------------------------------------------------------

	public static class ChartButtons
	{
		// Mapeo botón → chart, para actualizar el Content en vivo.
		private static readonly Dictionary<Button, object> _btnToChart = new Dictionary<Button, object>();
		// Botones instalados por chart, con recuento de referencias.
		private static readonly Dictionary<object, ButtonGroup> _installed = new Dictionary<object, ButtonGroup>();
		// Todos los botones activos, para el refresco en vivo.
		private static readonly List<Button> _activeButtons = new List<Button>();
		/// <summary>
		/// Guards _activeButtons and _btnToChart, so RefreshButtons can read them from whichever
		/// thread raises OnChange.
		/// </summary>
		private static readonly object _lock = new object();

		// Un único suscriptor al evento OnChange.
		private static bool _refreshHooked;

		/// <summary>
		/// Returns the first key that ChartRegistry groups with the chart, or null when the group
		/// is empty. The caption and toggle methods read state from this one key and fall back to
		/// the global ProtectionState values when it is null.
		/// </summary>
		private static object FirstKey(object chart)
		{
			List<object> keys = ChartRegistry.GetKeysInGroup(chart);
			if (keys.Count <= 0) return null;
			return keys[0];
		}

		/// <summary>
		/// Yields Cad while the owner is visible and CaE while it is hidden; with no owner it
		/// follows the global Hidden flag.
		/// </summary>
		private static string Caption(object chart)
		{
			object owner = FirstKey(chart);
			if (!(owner != null ? ProtectionState.IsHiddenFor(owner) : ProtectionState.Hidden))
				return StringResources.Cad();
			return StringResources.CaE();
		}

		private static string CaptionE(object chart)
		{
			object owner = FirstKey(chart);
			// The prefix is BNL when MatchesLimpioFor(owner, true) holds and B otherwise, followed
			// by Cae; CaptionBE below does the same with false and CaF.
			return ((owner != null ? ProtectionState.MatchesLimpioFor(owner, true) : ProtectionState.MatchesClean(true)) ? StringResources.BNL() : StringResources.B()) + StringResources.Cae();
		}

		private static string CaptionBE(object chart)
		{
			object owner = FirstKey(chart);
			return ((owner != null ? ProtectionState.MatchesLimpioFor(owner, false) : ProtectionState.MatchesClean(false)) ? StringResources.BNL() : StringResources.B()) + StringResources.CaF();
		}

		// ---------------------------------------------------------------------
		//  Refresco en vivo de todos los botones activos.
		// ---------------------------------------------------------------------
		public static void RefreshButtons()
		{
			List<Button> buttons;
			lock (_lock)
			{
				// Copies the list under the lock, so the loop runs on a snapshot that buttons
				// added or removed meanwhile cannot disturb.
				buttons = new List<Button>(_activeButtons);
			}

			foreach (Button b in buttons)
			{
				try
				{
					Button button = b;
					object owner;
					lock (_lock)
					{
						// Looks up the chart the button was installed on; if RemoveButtons dropped
						// the button after the snapshot, owner stays null and the inner catch
						// absorbs any failure.
						_btnToChart.TryGetValue(button, out owner);
					}
					// Content and Opacity belong to the UI thread, so the update is queued on the
					// button's own Dispatcher instead of being set from the OnChange caller.
					button.Dispatcher.InvokeAsync(new Action(delegate
					{
						try
						{
							// The Tag set in AddButtons tells the buttons apart: CaG marks the
							// ShowAll button, wS the HideAll button, and the untagged primary
							// button falls through to the visibility caption.
							if (StringResources.CaG().Equals(button.Tag))
							{
								button.Content = CaptionE(owner);
							}
							else if (StringResources.wS().Equals(button.Tag))
							{
								button.Content = CaptionBE(owner);
							}
							else
							{
								button.Content = Caption(owner);
								// Dimming follows the global Hidden flag, not the per-key state
								// used for the caption.
								button.Opacity = ProtectionState.Hidden ? 0.75 : 1.0;
							}
						}
						catch { }
					}));
				}
				catch { }
			}
		}

		// ---------------------------------------------------------------------
		//  Instalación de los botones en el chart.
		// ---------------------------------------------------------------------
		public static void AddButtons(Chart chart)
		{
			if (chart == null) return;

			try
			{
				ButtonGroup existing;
				// A repeat install on the same chart only increases RefCount. For example, two
				// calls leave one button set with RefCount 2, so RemoveButtons must run twice
				// before the buttons go.
				if (_installed.TryGetValue(chart, out existing))
				{
					existing.RefCount++;
					return;
				}

				// Each click handler captures this chart, so the buttons always act on its
				// registry group.
				Button btn   = new Button { Content = Caption(chart), Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = StringResources.Caf() };
				btn.Click += (s, e) => ToggleVisibility(chart);
				Button btnE  = new Button { Content = CaptionE(chart), Tag = StringResources.CaG(), Margin = new Thickness(4, 0, 2, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = StringResources.Cag() };
				btnE.Click += (s, e) => ShowAll(chart);
				Button btnBE = new Button { Content = CaptionBE(chart), Tag = StringResources.wS(), Margin = new Thickness(2, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = StringResources.CaH() };
				btnBE.Click += (s, e) => HideAll(chart);

				chart.MainMenu.Add(btn);
				chart.MainMenu.Add(btnE);
				chart.MainMenu.Add(btnBE);

				// Keeps these exact three buttons so RemoveButtons can take them back out of the
				// menu.
				_installed[chart] = new ButtonGroup { Primary = btn, Secondary = btnE, Tertiary = btnBE, RefCount = 1 };

				lock (_lock)
				{
					_activeButtons.Add(btn);
					_activeButtons.Add(btnE);
					_activeButtons.Add(btnBE);
					_btnToChart[btn]   = chart;
					_btnToChart[btnE]  = chart;
					_btnToChart[btnBE] = chart;
				}

				// All charts share a single RefreshButtons subscription; RemoveButtons leaves the
				// flag set, so later installs do not subscribe again.
				if (!_refreshHooked)
				{
					_refreshHooked = true;
					ProtectionState.OnChange += RefreshButtons;
				}
			}
			catch { }
		}

		// ---------------------------------------------------------------------
		//  Retirada de los botones cuando ya nadie los usa.
		// ---------------------------------------------------------------------
		public static void RemoveButtons(Chart chart)
		{
			if (chart == null) return;

			try
			{
				ButtonGroup group;
				if (!_installed.TryGetValue(chart, out group)) return;
				// Decrements first: a count of 2 drops to 1 and returns, and only the call that
				// reaches 0 removes the group.
				if (--group.RefCount > 0) return;

				_installed.Remove(chart);

				// Dropping the buttons from both collections stops RefreshButtons from queuing
				// updates for them.
				lock (_lock)
				{
					_activeButtons.Remove(group.Primary);
					_activeButtons.Remove(group.Secondary);
					_activeButtons.Remove(group.Tertiary);
					_btnToChart.Remove(group.Primary);
					if (group.Secondary != null) _btnToChart.Remove(group.Secondary);
					if (group.Tertiary != null) _btnToChart.Remove(group.Tertiary);
				}

				chart.MainMenu.Remove(group.Primary);
				if (group.Secondary != null) chart.MainMenu.Remove(group.Secondary);
				if (group.Tertiary != null) chart.MainMenu.Remove(group.Tertiary);
			}
			catch { }
		}

		private static void ToggleVisibility(Chart chart)
		{
			// The new state is the inverse of the first key's state and is written to every key,
			// so keys that disagreed end up equal. For example, a hidden first key gives hide =
			// false and shows them all.
			bool hide = !(FirstKey(chart) != null ? ProtectionState.IsHiddenFor(FirstKey(chart)) : ProtectionState.Hidden);
			foreach (object key in ChartRegistry.GetKeysInGroup(chart))
				ProtectionState.SetHiddenFor(key, hide);
			// Requests a redraw so renderers that check this state pick up the change at once.
			try { chart.InvalidateVisual(); } catch { }
		}

		private static void ShowAll(Chart chart)
		{
			// Writes true through SetLimpioFor for each key in the group; HideAll below does the
			// same with false.
			foreach (object key in ChartRegistry.GetKeysInGroup(chart))
				ProtectionState.SetLimpioFor(key, true);
			try { chart.InvalidateVisual(); } catch { }
		}

		private static void HideAll(Chart chart)
		{
			foreach (object key in ChartRegistry.GetKeysInGroup(chart))
				ProtectionState.SetLimpioFor(key, false);
			try { chart.InvalidateVisual(); } catch { }
		}

		/// <summary>
		/// Per-chart install record: the three buttons plus how many AddButtons calls are still
		/// unmatched by RemoveButtons.
		/// </summary>
		private sealed class ButtonGroup
		{
			public Button Primary;
			public Button Secondary;
			public Button Tertiary;
			public int RefCount;
		}
	}
}
