/*
 * Computes an RSI of the input and plots it in its own panel with upper, lower and middle
 * reference lines. It also adds a menu button to the chart window that toggles a per-chart Fuerza
 * flag in ProtectionState. The work is split across OnStateChange states: defaults and lines in
 * SetDefaults, line levels in Configure and the RSI in DataLoaded. The button and OnChange hook
 * are created on the UI thread in Historical and removed in Terminated. OnRender draws only when
 * the chart is not hidden and its Fuerza flag is on.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using App.Protection;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using Resources;
using System.Windows;
using System.Windows.Controls;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// Oscilador de fuerza relativa (RSI) con líneas de zona alta y baja configurables
	/// y una línea media en 50.
	/// </summary>
	public class VelneFenFuerza : Indicator
	{
		/// <summary>
		/// Created in DataLoaded; OnBarUpdate does nothing until it exists.
		/// </summary>
		private RSI rsi;
		private System.Windows.Controls.Button btn;
		/// <summary>
		/// The chart window found in Historical, kept so Terminated can remove btn from its menu.
		/// </summary>
		private NinjaTrader.Gui.Chart.Chart win;

		// Hook guardado para poder quitarlo al terminar.
		private Action fzHook;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name      = StringResources.Cah();
				Description = StringResources.CaI();
				Calculate = Calculate.OnBarClose;
				IsOverlay = false;
				DrawOnPricePanel = false;
				DisplayInDataBox = true;
				PaintPriceMarkers = true;
				IsSuspendedWhileInactive = true;

				// Defaults
				Periodo   = 14;
				ZonaAlta  = 80.0;
				ZonaBaja  = 20.0;

				AddPlot(new Stroke(System.Windows.Media.Brushes.Gainsboro, 1.5f), PlotStyle.Line, StringResources.Cai());
				// The lines start at fixed levels of 80, 20 and 50; Configure then replaces the
				// first two with ZonaAlta and ZonaBaja, while the middle line stays at 50.
				AddLine(new Stroke(System.Windows.Media.Brushes.IndianRed,     DashStyleHelper.DashDot, 1.0f), 80, StringResources.CaJ());
				AddLine(new Stroke(System.Windows.Media.Brushes.SeaGreen,      DashStyleHelper.DashDot, 1.0f), 20, StringResources.Caj());
				AddLine(new Stroke(System.Windows.Media.Brushes.DimGray,  DashStyleHelper.Solid,   1.0f),          50, StringResources.CaK());
			}
			else if (State == State.Configure)
			{
				// Ajusta los niveles de las líneas a las zonas configuradas
				try
				{
					// The indexes follow the AddLine order above: 0 is the upper zone and 1 the
					// lower.
					Lines[0].Value = ZonaAlta;
					Lines[1].Value = ZonaBaja;
				}
				catch { }
			}
			else if (State == State.DataLoaded)
			{
				// Math.Max keeps the period at 2 or more whatever Periodo holds, and the last
				// argument 1 is the RSI smoothing.
				rsi = RSI(Input, Math.Max(2, Periodo), 1);
				try { ProtectionState.LoadSettings(); } catch { }
			}
            else if (State == State.Historical)
            {
                NinjaTrader.Gui.Chart.ChartControl chartControl = ChartControl;
                // Without a ChartControl there is no window, so no button is added.
                if (chartControl == null) return;

                // The window lookup and menu changes must run on the chart's UI thread, hence
                // InvokeAsync.
                chartControl.Dispatcher.InvokeAsync(new Action(delegate
                {
                    try
                    {
                        win = System.Windows.Window.GetWindow(chartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                        // The btn != null check prevents a second button if this code runs again
                        // on the same instance.
                        if (win == null || btn != null) return;

                        btn = new System.Windows.Controls.Button
                        {
                            Content         = Caption(chartControl),
                            Margin          = new Thickness(4, 0, 4, 0),
                            Padding         = new Thickness(6, 1, 6, 1),
                            ToolTip         = StringResources.GetCachedText311()
                        };
                        btn.Click += delegate
                        {
                            // Flips the flag for this chart control, shows the new caption at
                            // once, and ForceRefresh makes OnRender see the new flag.
                            ProtectionState.SetFuerzaFor(chartControl, !ProtectionState.IsFuerzaFor(chartControl));
                            try { btn.Content = Caption(chartControl); } catch { }
                            try { ForceRefresh(); } catch { }
                        };
                        win.MainMenu.Add(btn);

                        // Hook OnChange → refresh Content en vivo. Guarda el hook
                        // para quitarlo al terminar.
                        var btnRef = btn;
                        // Stored in a field so Terminated can unsubscribe this exact delegate.
                        // Because OnChange may fire off the UI thread, the caption is set through
                        // the button's Dispatcher.
                        fzHook = delegate
                        {
                            try
                            {
                                btnRef.Dispatcher.InvokeAsync(new Action(delegate
                                {
                                    try { btnRef.Content = Caption(chartControl); }
                                    catch { }
                                }));
                            }
                            catch { }
                        };
                        ProtectionState.OnChange += fzHook;
                    }
                    catch { }
                }));
            }
			else if (State == State.Terminated)
			{
				// Quitar el hook, el botón del menú y la referencia.
				if (fzHook != null) { try { ProtectionState.OnChange -= fzHook; } catch { } fzHook = null; }
				// The fields are cleared first and the queued removal uses the local copies, so it
				// still has the button and window after they are nulled.
				var bBtn = btn; var bWin = win; btn = null; win = null;
				if (bBtn != null && bWin != null)
				{
					try { bWin.Dispatcher.InvokeAsync(new Action(() => { try { bWin.MainMenu.Remove(bBtn); } catch { } })); } catch { }
				}
			}
		}

		#region Toolbar
		/// <summary>
		/// Returns CaL while the Fuerza flag is on for this chart control, Cak otherwise.
		/// </summary>
		private static string Caption(object cc) { return ProtectionState.IsFuerzaFor(cc) ? StringResources.CaL() : StringResources.Cak(); }
		#endregion

		protected override void OnBarUpdate()
		{
			// Bar 0 is left unset; from bar 1 on, the plot copies the current RSI value.
			if (rsi == null || CurrentBar < 1) return;
			try
			{
				Value[0] = rsi[0];
			}
			catch { }
		}

		#region Hide indicator
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			// Skipping base.OnRender leaves the plot and lines undrawn, so drawing needs this
			// chart both not hidden and with Fuerza on.
			if (ProtectionState.IsHiddenFor(chartControl) || !ProtectionState.IsFuerzaFor(chartControl)) return;
			base.OnRender(chartControl, chartScale);
		}
		#endregion

		#region Properties
		[Range(2, 100)]
		[Display(Name = "Periodo",
			Description = "Velas del cálculo (RSI). Por defecto 14.",
			GroupName   = "TalsaTec Fuerza relativa",
			Order       = 1)]
		public int Periodo { get; set; }

		/// <summary>
		/// The ranges let the upper zone go no lower than 50 and the lower zone no higher than 50,
		/// so the two can meet but not cross.
		/// </summary>
		[Range(50, 100)]
		[Display(Name = "Zona alta",
			Description = "Por defecto 80.",
			GroupName   = "TalsaTec Fuerza relativa",
			Order       = 2)]
		public double ZonaAlta { get; set; }

		[Range(0, 50)]
		[Display(Name = "Zona baja",
			Description = "Por defecto 20.",
			GroupName   = "TalsaTec Fuerza relativa",
			Order       = 3)]
		public double ZonaBaja { get; set; }
		#endregion
	}
}
