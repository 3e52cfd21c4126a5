/*
 * Draws the details box and the bottom or top strip of futures cards and scenario, and manages the
 * chart toolbar buttons that toggle those panels. It also appends closed trade records to daily
 * CSV files, converts chart times to New York time, and declares the parameters shown in the
 * indicator's property grid. The DETALLES button handler flips detallesVisibles, which RenderSide
 * reads on the next redraw, so a click shows or hides the box once ForceRefresh repaints. Several
 * parameters here (MapaFuturos, PanelOpacidad, MostrarBotonDetalles, MostrarBotonPorQue) feed
 * straight into that drawing and button code. WriteCsv drains the shared finished list on every
 * call.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using VelneFenLib;
using VelneFenLib.MCEPro;
using Trading3;
using Resources;
using SolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class VelneFenMCEPro : Indicator
	{
		#region Exclusiva de MCEPro
		// Caja de DETALLES arriba a la derecha y, en la fila inferior (o superior),
		// las tarjetas del mapa de futuros seguidas del escenario.
		private void RenderSide(SignalReport a, List<SolidColorBrush> B, List<TextFormat> F, float s,
		                        SolidColorBrush bg, SolidColorBrush white, SolidColorBrush muted,
		                        SolidColorBrush green, SolidColorBrush red, SolidColorBrush yellow,
		                        SolidColorBrush gray, SolidColorBrush track, Func<int, SolidColorBrush> dirCol)
		{
			// 1) DETALLES — cajita arriba a la derecha
			drawPass = true;
			// All three formats scale with s; tSmall and tBody share the 9.5 size and differ only
			// in the bool passed to Tf.
			TextFormat tSmall = Tf(F, 9.5f * s, true), tBody = Tf(F, 9.5f * s, false),
			           tStrip = Tf(F, 11f * s, true);
			// The box is 360*s wide and right-aligned.
			float pw = 360f * s;
			// It leaves room for the heatmap when it is shown: with s=1, X=0 and W=1200, dx =
			// 1200-360-104 = 736 with the heatmap and 1200-360-10 = 830 without.
			float dx = ChartPanel.X + ChartPanel.W - pw - (MostrarHeatmap ? 104 : 10) * s;
			float dy = ChartPanel.Y + 10f * s;
			if (detallesVisibles && a.Notes.Count > 0)
			{
				// altura calculada con las MISMAS anchuras que el dibujo real (medida real),
				// para que las líneas lleguen al BORDE sin cortarse
				float textW = pw - 20f * s;
				// Height is a 26*s header plus each note's measured height and a 4*s gap; two
				// notes measuring 13 at s=1 give 26+17+17 = 60.
				float h = 26f * s;
				foreach (string line in a.Notes) h += TxtH(line, tBody, textW) + 4f * s;
				Box(dx, dy, pw, h, 10f * s, bg);
				// detRect is only updated when the box is drawn; it is not reset in this method.
				detRect = new RectangleF(dx, dy, pw, h);
				Txt(Resources.StringResources.Ym(), dx + 12f * s, dy + 6f * s, pw, 15f * s, tSmall, muted);
				// Notes start 24*s below the top, under the header text drawn at dy+6*s.
				float ty = dy + 24f * s;
				foreach (string line in a.Notes)
				{
					// Each line advances by th+4*s, the same step used for the height, so the last
					// line ends 2*s above the box's bottom edge.
					float th = TxtH(line, tBody, textW);
					Txt(line, dx + 12f * s, ty, textW, th + 2f, tBody, muted);
					ty += th + 4f * s;
				}
			}
			// sideDrawn is set before the map checks, so it is true even when the map is skipped
			// below.
			sideDrawn = true;
			// 2) MAPA DE FUTUROS — tarjetas a la izquierda, escenario a su derecha (sin tapar)
			mapRect = new RectangleF(0, 0, 0, 0);   // por defecto, click-through
			// The map needs all four conditions; any false one ends the method after the details
			// box.
			if (!MapaFuturos || !capaAnalisis || !B9MapOpen() || !VisOn(Resources.StringResources.vn())) return;
			// The final argument runs from 0.55 at PanelOpacidad 0, through 0.75 at 50, to 0.95 at
			// 100.
			bg = BrK(B, MapaFondoColor, 0.07f, 0.08f, 0.1f, 0.55f + 0.4f * PanelOpacidad / 100f);
			white = BrK(B, MapaTextoColor, 0.95f, 0.96f, 0.97f, 1f);
			green = BrK(B, MapaAlcistaColor, 0.16f, 0.78f, 0.44f, 1f);
			red = BrK(B, MapaBajistaColor, 0.93f, 0.3f, 0.3f, 1f);
			yellow = BrK(B, MapaNeutroColor, 0.97f, 0.77f, 0.2f, 1f);
			// Local copies are captured so the replacement dirCol maps positive to the map's
			// bullish brush, negative to bearish and zero to neutral, instead of using the
			// caller's colours.
			var g2 = green; var r2 = red; var yy = yellow;
			dirCol = d => d > 0 ? g2 : (d < 0 ? r2 : yy);
			// At 100 the strip font stays at 11*s; any other value rescales it through Pct.
			if (MapaTextoPct != 100) tStrip = Tf(F, 11f * s * Pct(MapaTextoPct), true);
			// At s=1 each card is 138 by 26.
			float sw = 138f * s, sh = 26f * s;
			// Fila inferior del gráfico.
			float sy = ChartPanel.Y + ChartPanel.H - sh - 8f * s;

			{
				// Las tarjetas ocupan la IZQUIERDA y el escenario va a continuación.
				float mesW = 4 * (sw + 6 * s) + 220 * s;       // 4 tarjetas + 220 del escenario
				// With the heatmap, cards start past the profile: W=1200 and PerfilAncho=10 give
				// max(60, 120)+8 = 128. For the right-hand positions that offset is mirrored: with
				// X=0, 1200-128-796 = 276, and the result is never left of X+10*s. Only
				// ArribaDerecha moves the strip to the top.
				float left = MostrarHeatmap ? Math.Max(60 * s, ChartPanel.W * PerfilAncho / 100f) + 8 * s : 10 * s;
				// A la derecha cuando la posición del mapa lo pide.
				if (MapaPosicion == MpMapaPosicion.AbajoDerecha || MapaPosicion == MpMapaPosicion.ArribaDerecha)
					left = Math.Max(ChartPanel.X + 10 * s, ChartPanel.X + ChartPanel.W - left - mesW);
				// Arriba cuando la posición del mapa lo pide.
				if (MapaPosicion == MpMapaPosicion.ArribaDerecha) sy = ChartPanel.Y + 10 * s;
				// mapRect always spans four card slots plus the 220*s scenario (796 at s=1),
				// whatever the number of flagged items.
				mapRect = new RectangleF(left, sy, mesW, sh);    // zona del mapa
				// Cards are placed one slot apart from left; the scenario box starts at the fifth
				// slot.
				for (int i = 0; i < a.FlaggedItems.Count; i++)
				{
					var f = a.FlaggedItems[i];
					// Trailing items are gray; otherwise the dot colour follows the sign of
					// MinBars.
					var col = f.UseTrailing ? gray : dirCol(f.MinBars);
					float tx = left + i * (sw + 6 * s);
					Box(tx, sy, sw, sh, 6 * s, bg);             // tarjeta translúcida de cada mercado
					Dot(tx + 12 * s, sy + sh / 2f, 5 * s, col);
					// The market name gets a 34*s-wide box between the dot and the strength bar.
					Txt(f.Name, tx + 22 * s, sy + 5 * s, 34 * s, 16 * s, tStrip, white);
					// barra de fuerza (8 segmentos)
					int n = f.UseTrailing ? 0 : (int)Math.Round(f.MinMove * 8);
					// Lit segments are round(MinMove*8): 0.6 lights 5, values of 1 or more light
					// all 8, and negatives light none. Math.Round rounds halves to even, so 2.5
					// gives 2. Eight 6*s segments with 1.5*s gaps span 58.5*s, ending before the
					// arrow at sw-18*s.
					float seg = 6f * s;
					for (int k = 0; k < 8; k++)
						Box(tx + 58 * s + k * (seg + 1.5f * s), sy + 9 * s, seg, 8 * s, 1f * s, k < n ? col : track);
					// "ES" uses its own symbols for each direction.
					string arrow = f.UseTrailing ? "?" : (f.Name == "ES" ? (f.MaxBars > 0 ? "▲" : f.MaxBars < 0 ? "▼" : "•") : f.MaxBars > 0 ? "↑" : f.MaxBars < 0 ? "↓" : "•");
					// The arrow comes from the sign of MaxBars, with "?" for trailing items and
					// "•" at zero. Its colour also follows MaxBars, so a trailing "?" can still be
					// green or red.
					Txt(arrow, tx + sw - 18 * s, sy + 4 * s, 14 * s, 16 * s, tStrip, f.MaxBars > 0 ? green : (f.MaxBars < 0 ? red : muted));
				}
				// escenario: LONG, SHORT o ESPERAR
				float sepX = left + 4 * (sw + 6 * s);   // separación visual entre las tarjetas y el escenario
				// The scenario box is the 220*s slack already counted in mesW, so it ends exactly
				// at mapRect's right edge.
				float ex = sepX; float ew = 220 * s;
				// The colour comes from the sign of Pattern: green above zero, red below, yellow
				// at zero.
				var esCol = a.Pattern > 0 ? green : (a.Pattern < 0 ? red : yellow);
				Box(ex, sy, ew, sh, 6 * s, bg);   // mismo fondo que las tarjetas
				Txt("ESCENARIO " + (a.Pattern > 0 ? "▲ LONG" : (a.Pattern < 0 ? "▼ SHORT" : "ESPERAR")), ex + 10 * s, sy + 5 * s, ew - 10 * s, 16 * s, tStrip, esCol);
				// The whole strip, cards and scenario, goes to Hit as one area of width mesW.
				Hit(left, sy, mesW, sh, VisEsOff(Resources.StringResources.vn()));
			}
		}

		/// <summary>
		/// Splits w into ten segments with 2*s gaps: 10*seg + 9*2*s = w-18*s+18*s = w, so the bar
		/// fills w exactly. Lit segments are round(strength*10), so 0.45 lights 4 under
		/// half-to-even rounding.
		/// </summary>
		private void Bar10(float x, float y, float w, float h, double strength, SharpDX.Direct2D1.Brush c, SharpDX.Direct2D1.Brush track, float s)
		{
			float seg = (w - 18 * s) / 10f;
			int n = (int)Math.Round(strength * 10);
			for (int i = 0; i < 10; i++)
				Box(x + i * (seg + 2 * s), y, seg, h, 1.5f * s, i < n ? c : track);
		}
		#endregion

		#region Botones de la barra

		/// <summary>
		/// Does nothing unless there is a chart control, neither button exists yet and
		/// SuiteShowAnalysis is on. MostrarBotonDetalles and MostrarBotonPorQue are read only when
		/// the buttons are created.
		/// </summary>
		private void AddToolbarButton()
		{
			try
			{
				// Solo en el chart donde corre el indicador de la Suite (con el análisis visible).
				if (ChartControl == null || detallesBtn != null || porQueBtn != null)
					return;
				if (!SuiteShowAnalysis) return;

				// Los botones se añaden en el hilo de la ventana del chart.
				Dispatcher dispatcher = ChartControl.Dispatcher;
				// WPF controls must be created and added on the chart window's dispatcher thread,
				// so the work is queued there asynchronously.
				dispatcher.InvokeAsync(new Action(() =>
				{
					try
					{
						chartWindow = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
						// The check is repeated because the queued callback can run after another
						// call has already created buttons.
						if (chartWindow == null || detallesBtn != null || porQueBtn != null)
							return;

						// Each button depends only on its own flag. If both flags are off, neither
						// field is set, so a later call tries again.
						if (MostrarBotonPorQue)
						{
							porQueBtn = new Button
							{
								Content = " ¿POR QUÉ? ",
								Margin = new Thickness(4, 0, 4, 0),
								Padding = new Thickness(6, 1, 6, 1),
								ToolTip = "Abrir/cerrar el panel \"POR QUÉ?\" con la explicación extendida"
							};
							porQueBtn.Click += OnPorQueClick;
							// The button goes into the chart window's MainMenu, the toolbar of the
							// host chart.
							chartWindow.MainMenu.Add(porQueBtn);
						}
						if (MostrarBotonDetalles)
						{
							detallesBtn = new Button
							{
								Content = " DETALLES ",
								Margin = new Thickness(4, 0, 4, 0),
								Padding = new Thickness(6, 1, 6, 1),
								ToolTip = "Abrir/cerrar el panel de detalles crudos (órdenes/delta/VIX/QQQ/AAPL en pleno)"
							};
							detallesBtn.Click += OnDetallesClick;
							chartWindow.MainMenu.Add(detallesBtn);
						}
					}
					catch (Exception ex)
					{
						// Errors on the UI thread are printed; the outer catch only covers the
						// scheduling step.
						Print("[TalsaTecMCEPro] AddToolbarButton error: " + ex.Message);
					}
				}));
			}
			catch { }
		}

		/// <summary>
		/// Removes the buttons and their handlers on the chart's dispatcher thread.
		/// </summary>
		private void RemoveToolbarButton()
		{
			try
			{
				if ((detallesBtn == null && porQueBtn == null) || ChartControl == null) return;
				// Captura local para evitar NRE si OnStateChange se dispara
				// re-entrantemente durante Remove.
				Button db = detallesBtn, qb = porQueBtn;
				// The locals matter because the fields are nulled right after queuing. A closure
				// over the fields would see null when it runs and leave the buttons in the menu.
				NinjaTrader.Gui.Chart.Chart cw = chartWindow;
				ChartControl.Dispatcher.InvokeAsync(new Action(() =>
				{
					// The Click handler is detached before removal so the removed button keeps no
					// reference to this indicator.
					try { if (db != null) { db.Click -= OnDetallesClick; if (cw != null) cw.MainMenu.Remove(db); } } catch { }
					try { if (qb != null) { qb.Click -= OnPorQueClick; if (cw != null) cw.MainMenu.Remove(qb); } } catch { }
				}));
				// The fields are cleared immediately, so AddToolbarButton can create new buttons
				// even before the queued removal has run.
				detallesBtn = null;
				porQueBtn = null;
			}
			catch { }
		}

		/// <summary>
		/// Flips the flag RenderSide reads to show the details box, then requests a repaint; a
		/// failing ForceRefresh is ignored.
		/// </summary>
		private void OnDetallesClick(object sender, RoutedEventArgs e)
		{
			detallesVisibles = !detallesVisibles;
			B9Toggled();
			try { ForceRefresh(); } catch { }
		}

		private void OnPorQueClick(object sender, RoutedEventArgs e)
		{
			// Flips porQueVisible, then requests a repaint the same way as the details toggle.
			porQueVisible = !porQueVisible;
			B9Toggled();
			try { ForceRefresh(); } catch { }
		}

		#endregion

		#region Registro de señales (CSV opcional)

		/// <summary>
		/// Appends each finished record to a daily file under
		/// UserDataDir/TalsaTecMCEPro/reports/signals and the CsvFolder subfolder.
		/// </summary>
		private void WriteCsv()
		{
			// Solo lo que realmente se cerró en este lote.
			if (finished.Count == 0)
				return;

			// With RegistroCsv off, nothing is written but the list is still cleared below.
			if (RegistroCsv)
			{
				try
				{
					// NinjaTrader.Core.Globals.UserDataDir es la carpeta de datos del usuario.
					string baseDir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "TalsaTecMCEPro", "reports", "signals", StringResources.CsvFolder());
					// CreateDirectory succeeds when the folder already exists, so this runs on
					// every call.
					Directory.CreateDirectory(baseDir);
					foreach (TradeRecord s in finished)
					{
						// Historical records are skipped when RegistrarHistorico is off.
						if (s.IsHistorical && !RegistrarHistorico)
							continue;

						// The instrument part comes from the first series name, defaulting to
						// "ES", with spaces replaced by underscores, so "A B" becomes "A_B".
						string inst = (seriesName[0] ?? "ES").Replace(' ', '_');
						// Files are split by the record's open date (invariant yyyyMMdd), so
						// records from different days in one batch go to different files.
						string path = Path.Combine(baseDir, StringResources.CsvPrefix() + inst + "_" + s.OpenTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");
						// The header is written only when the file is new; later batches append
						// rows only.
						bool writeHeader = !File.Exists(path);
						// Append mode with UTF-8 and no byte-order mark.
						using (StreamWriter sw = new StreamWriter(path, true, new UTF8Encoding(false)))
						{
							if (writeHeader)
								sw.WriteLine(TradeRecord.Header());
							sw.WriteLine(s.ToCsv());
						}
					}
				}
				catch (Exception ex)
				{
					Print("[TalsaTecMCEPro] Error al escribir CSV: " + ex.Message);
				}
			}
			// Cleared outside the try, so skipped historical records and records lost to a write
			// error are dropped, not retried.
			finished.Clear();
		}
		#endregion

		#region Sesión y horas

		/// <summary>
		/// Convierte la hora del gráfico a hora de Nueva York (etTz).
		/// </summary>
		private DateTime ToEt(DateTime t)
		{
			// Converts from NinjaTrader's configured zone to etTz. Any exception returns t
			// unchanged, for example when t's Kind is Utc or Local and does not match the source
			// zone.
			try { return TimeZoneInfo.ConvertTime(t, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo, etTz); }
			catch { return t; }
		}

		private static TimeZoneInfo FindEasternTz()
		{
			// Falls back first to the Windows id "US Eastern Standard Time", then to the machine's
			// local zone, so this never returns null.
			try { return TimeZoneInfo.FindSystemTimeZoneById(Resources.StringResources.PrimaryTimeZoneId()); } catch { }
			try { return TimeZoneInfo.FindSystemTimeZoneById("US Eastern Standard Time"); } catch { }
			return TimeZoneInfo.Local;
		}

		private static TimeSpan ParseTime(string s, TimeSpan def)
		{
			TimeSpan t;
			// Invariant parsing: "9:30" gives 09:30:00, but a bare integer such as "9" parses as
			// nine days. Null, empty or invalid text returns def.
			if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t)) return t;
			return def;
		}
		#endregion

		#region Parámetros
		/// <summary>
		/// IDs de la licencia; no se muestran como parámetros.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public string LicenseId { get; set; }

		/// <summary>
		/// XmlIgnore keeps these out of the saved workspace XML, and Browsable(false) keeps them
		/// out of the property grid.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public string LicenseKey { get; set; }

		#region General

		/// <summary>
		/// The property grid sorts by GroupName, then by Order within each group.
		/// </summary>
		[Display(Name = "Activar TalsaTecMCEPro", GroupName = "02. General", Order = 1)]
		public bool Activar { get; set; }

		[Display(Name = "Modo", Description = "Principiante: conclusión primero y detalles técnicos plegados. Avanzado: detalles visibles al cargar.", GroupName = "02. General", Order = 2)]
		public MpModo Modo { get; set; }

		[Display(Name = "Contrato ES (vacío = automático)", GroupName = "02. General", Order = 3)]
		public string ContratoES { get; set; }

		[Display(Name = "Contrato RTY (vacío = automático)", GroupName = "02. General", Order = 4)]
		public string ContratoRTY { get; set; }

		[Display(Name = "Contrato YM (vacío = automático)", GroupName = "02. General", Order = 5)]
		public string ContratoYM { get; set; }

		[Display(Name = "Inicio de señales del motor (hora NY)", Description = "Solo para las señales del motor. El VWAP tiene su propio anclaje y la 1ª vela su propia hora (grupo 16. Apertura).",
			GroupName = "02. General", Order = 6)]
		public string InicioSesionNY { get; set; }

	/// <summary>
	/// Declared between Order 6 and 7, but Order 10 places it last in the General group, after
	/// RetrasoApertura.
	/// </summary>
	[Display(Name = "Anclaje del VWAP", Description = "RTH_0930: estándar, desde la apertura de Nueva York (09:30 NY). ETH_1800: sesión completa desde las 18:00 NY. Automatico: 09:30 durante la sesión de NY y 18:00 fuera de ella (Asia/Europa).",
		GroupName = "02. General", Order = 10)]
	public MpAnclajeVwap AnclajeVwap { get; set; }

		[Display(Name = "Fin de señales (hora NY)", GroupName = "02. General", Order = 7)]
		public string FinSesionNY { get; set; }

		[Display(Name = "Señales solo en sesión", GroupName = "02. General", Order = 8)]
		public bool SoloEnSesion { get; set; }

		/// <summary>
		/// Range limits values entered in the property grid; assignments made directly in code are
		/// not checked by the attribute.
		/// </summary>
		[Range(0, 120), Display(Name = "Minutos sin operar tras la apertura", GroupName = "02. General", Order = 9)]
		public int RetrasoApertura { get; set; }

		#endregion

		#region Multitemporal

		[Display(Name = "Lectura multitemporal", GroupName = "03. Multitemporal", Order = 1)]
		public bool LecturaMultitemporal { get; set; }

		/// <summary>
		/// The three weights are bounded independently; nothing here requires them to sum to 100.
		/// </summary>
		[Range(0, 100), Display(Name = "Peso 15m (contexto)", GroupName = "03. Multitemporal", Order = 2)]
		public int Peso15 { get; set; }

		[Range(0, 100), Display(Name = "Peso 3m (estructura)", GroupName = "03. Multitemporal", Order = 3)]
		public int Peso3 { get; set; }

		[Range(0, 100), Display(Name = "Peso 1m (timing)", GroupName = "03. Multitemporal", Order = 4)]
		public int Peso1 { get; set; }

		#endregion

		#region Anticipación

		[Display(Name = "Anticipación", Description = "Qué pronto aparece el aviso temprano (ALTA = antes, con más falsos avisos)",
			GroupName = "04. Anticipación", Order = 1)]
		public MpNivel Anticipacion { get; set; }

		[Display(Name = "Sensibilidad al cambio de tendencia", GroupName = "04. Anticipación", Order = 2)]
		public MpNivel SensibilidadCambio { get; set; }

		#endregion

		#region Sobrecompra / Sobreventa

		[Range(2, 100), Display(Name = "RSI (velas de 3m)", GroupName = "05. Sobrecompra / sobreventa", Order = 1)]
		public int RsiPeriodo { get; set; }

		/// <summary>
		/// The ranges keep overbought at or above 50 and oversold at or below 50, but nothing here
		/// forces the strong levels beyond the normal ones.
		/// </summary>
		[Range(50, 100), Display(Name = "Sobrecompra", GroupName = "05. Sobrecompra / sobreventa", Order = 2)]
		public double Sobrecompra { get; set; }

		[Range(0, 50), Display(Name = "Sobreventa", GroupName = "05. Sobrecompra / sobreventa", Order = 3)]
		public double Sobreventa { get; set; }

		[Range(50, 100), Display(Name = "Sobrecompra fuerte", GroupName = "05. Sobrecompra / sobreventa", Order = 4)]
		public double SobrecompraFuerte { get; set; }

		[Range(0, 50), Display(Name = "Sobreventa fuerte", GroupName = "05. Sobrecompra / sobreventa", Order = 5)]
		public double SobreventaFuerte { get; set; }
		#endregion

		#region Extensión

		[Display(Name = "Extendido desde (ATR de 3m)", Description = "Distancia del precio a la media de 20 velas de 3m",
			GroupName = "06. Extensión", Order = 1)]
		[Range(0.2, 10.0)]
		public double ExtensionAtr { get; set; }

		/// <summary>
		/// Its upper bound (15) is larger than ExtensionAtr's (10); nothing here enforces that it
		/// exceeds ExtensionAtr.
		/// </summary>
		[Display(Name = "Muy extendido desde (ATR de 3m)", GroupName = "06. Extensión", Order = 2)]
		[Range(0.2, 15.0)]
		public double ExtensionMuyAtr { get; set; }

		[Range(2, 100), Display(Name = "ATR (velas)", GroupName = "06. Extensión", Order = 3)]
		public int AtrPeriodo { get; set; }

		[Display(Name = "Bloqueo por precio extendido", GroupName = "06. Extensión", Order = 4)]
		public bool BloqueoExtendido { get; set; }
		#endregion

		#region Rango lateral

		[Display(Name = "Detector de rango", GroupName = "07. Rango lateral", Order = 1)]
		public bool DetectorRango { get; set; }

		[Display(Name = "Confirmación de ruptura", GroupName = "07. Rango lateral", Order = 2)]
		public bool ConfirmacionRuptura { get; set; }

		[Range(8, 100), Display(Name = "Velas de 3m para detectar el rango", GroupName = "07. Rango lateral", Order = 3)]
		public int RangoVelas { get; set; }

		[Range(1, 20), Display(Name = "Anchura máxima del rango (ATR de 3m)", GroupName = "07. Rango lateral", Order = 4)]
		public double RangoAnchoMaxAtr { get; set; }

		[Range(0.5, 10.0), Display(Name = "Rango estrecho por debajo de (ATR de 3m)", GroupName = "07. Rango lateral", Order = 5)]
		public double RangoEstrechoAtr { get; set; }

		[Display(Name = "Dibujar soporte / resistencia del rango", GroupName = "07. Rango lateral", Order = 6)]
		public bool MostrarRango { get; set; }
		#endregion

		#region Mercados

		[Display(Name = "Confluencia ES / RTY / YM", GroupName = "08. Mercados", Order = 1)]
		public bool ConfluenciaMercados { get; set; }
		[Display(Name = "Bloqueo por contradicción", GroupName = "08. Mercados", Order = 2)]
		public bool BloqueoContradiccion { get; set; }
		/// <summary>
		/// The bound of 3 matches the three markets ES, RTY and YM.
		/// </summary>
		[Display(Name = "Confirmaciones mínimas (de ES/RTY/YM)", GroupName = "08. Mercados", Order = 3)]
		[Range(0, 3)] public int MinConfirmaciones { get; set; }
		#endregion

		#region Zonas

		[Display(Name = "Mostrar zonas", GroupName = "09. Zonas", Order = 1)]
		public bool MostrarZonas { get; set; }

		[Display(Name = "Etiquetas de zona", GroupName = "09. Zonas", Order = 2)]
		public bool MostrarEtiquetasZona { get; set; }

		[Range(0, 100), Display(Name = "Relevancia mínima", GroupName = "09. Zonas", Order = 3)]
		public int ZonaRelevanciaMin { get; set; }

		[Range(0, 100), Display(Name = "Relevancia de alto interés", GroupName = "09. Zonas", Order = 4)]
		public int ZonaAltoInteres { get; set; }

		[Range(1, 10), Display(Name = "Máx. zonas por lado", GroupName = "09. Zonas", Order = 5)]
		public int ZonasPorLado { get; set; }

		[Range(10, 5000), Display(Name = "Distancia máx. al precio (ticks)", GroupName = "09. Zonas", Order = 6)]
		public double ZonaDistanciaMax { get; set; }

		[Range(1, 100), Display(Name = "Opacidad (%)", GroupName = "09. Zonas", Order = 7)]
		public int ZonaOpacidad { get; set; }

		[Range(0.1, 10.0), Display(Name = "Distancia a zona para PREPARAR (ATR de 3m)", GroupName = "09. Zonas", Order = 8)]
		public double ZonaCercaAtr { get; set; }

		[Range(1, 60), Display(Name = "Velas para la reacción en la zona", GroupName = "09. Zonas", Order = 9)]
		public int ReaccionVelas { get; set; }

		[Range(5, 300), Display(Name = "Vida máx. de LONG/SHORT CONFIRMADO (velas)", GroupName = "09. Zonas", Order = 10)]
		public int ConfirmadoVelas { get; set; }
		#endregion

		#region Escenario

		[Display(Name = "Calcular el escenario (filtro de riesgo/beneficio)", Description = "Se usa para descartar escenarios pobres. En pantalla NO se muestran objetivos, puntos ni dinero",
			GroupName = "10. Escenario", Order = 1)]
		public bool Proyeccion { get; set; }

		/// <summary>
		/// Browsable(false) hides it from the grid, but without XmlIgnore it is still saved with
		/// the workspace; the same holds for Contratos and MostrarDinero.
		/// </summary>
		[Range(1, 2), Display(Name = "Objetivos visibles", GroupName = "10. Escenario", Order = 2), Browsable(false)]
		public int Objetivos { get; set; }

		[Range(0.5, 10.0), Display(Name = "R/B mínimo para proyectar", GroupName = "10. Escenario", Order = 3)]
		public double RbMinimo { get; set; }

		[Range(0.5, 10.0), Display(Name = "R/B preferente", GroupName = "10. Escenario", Order = 4)]
		public double RbPreferente { get; set; }

		[Range(0.5, 10.0), Display(Name = "Riesgo máximo (ATR de 3m)", GroupName = "10. Escenario", Order = 5)]
		public double RiesgoMaxAtr { get; set; }

		[Range(0, 40), Display(Name = "Margen del stop (ticks)", GroupName = "10. Escenario", Order = 6)]
		public int StopMargenTicks { get; set; }

		[Display(Name = "Dibujar entrada e invalidación", GroupName = "10. Escenario", Order = 7)]
		public bool MostrarLineas { get; set; }

		[Range(1, 100), Display(Name = "Contratos (para la estimación)", GroupName = "10. Escenario", Order = 9), Browsable(false)]
		public int Contratos { get; set; }
		[Display(Name = "Mostrar beneficio potencial en dinero", Description = "Estimación con el valor por punto del contrato del gráfico. Sin comisiones ni deslizamiento.",
			GroupName = "10. Escenario", Order = 8), Browsable(false)]
		public bool MostrarDinero { get; set; }
		#endregion

		#region Panel

		[Display(Name = "Mostrar panel", GroupName = "11. Panel", Order = 1)]
		public bool MostrarPanel { get; set; }

		[Range(15, 50), Display(Name = "Ancho del panel (% del gráfico)", Description = "La letra y los bloques crecen con el ancho. Si no cabe en altura se reduce solo.",
			GroupName = "11. Panel", Order = 2)]
		public int PanelAncho { get; set; }

		/// <summary>
		/// Order 18 places this after the Panel items numbered 1 to 9, followed by 19 and 20.
		/// </summary>
		[Range(60, 200), Display(Name = "Ajuste fino del tamaño de letra (%)", GroupName = "11. Panel", Order = 18)]
		public int PanelEscala { get; set; }

		[Range(0, 100), Display(Name = "Opacidad del fondo (%)", GroupName = "11. Panel", Order = 3)]
		public int PanelOpacidad { get; set; }

		/// <summary>
		/// RenderSide skips the whole map strip when this is off.
		/// </summary>
		[Display(Name = "Mapa de futuros abajo", GroupName = "11. Panel", Order = 4)]
		public bool MapaFuturos { get; set; }

		/// <summary>
		/// Read only when the toolbar buttons are first created.
		/// </summary>
		[Display(Name = "Botón DETALLES en la barra", GroupName = "11. Panel", Order = 5)]
		public bool MostrarBotonDetalles { get; set; }

		[Display(Name = "Botón ¿POR QUÉ? en la barra", GroupName = "11. Panel", Order = 19)]
		public bool MostrarBotonPorQue { get; set; }

		[Display(Name = "Ayudas al pasar el ratón", Description = "Explicación de cada bloque del panel, del heatmap y del tren al pasar el ratón por encima", GroupName = "11. Panel", Order = 20)]
		public bool MostrarAyudas { get; set; }


		[Display(Name = "Mostrar VWAP de NQ", GroupName = "11. Panel", Order = 6)]
		public bool MostrarVwapNq { get; set; }

		[Display(Name = "Etiquetas en el gráfico (PROYECTADO / CONFIRMADO / ESPERAR…)", GroupName = "11. Panel", Order = 7)]
		public bool MostrarMarcas { get; set; }

		[Range(10, 60), Display(Name = "Tamaño de las etiquetas", GroupName = "11. Panel", Order = 8)]
		public int MarcaTamano { get; set; }

		/// <summary>
		/// Brushes cannot be serialized to XML directly, so this is ignored and saved through the
		/// string property below.
		/// </summary>
		[XmlIgnore, Display(Name = "Color LONG", GroupName = "11. Panel", Order = 9)]
		public System.Windows.Media.Brush ColorComprar { get; set; }
		/// <summary>
		/// Hidden from the grid and round-trips the brush through Serialize.BrushToString and
		/// StringToBrush when the workspace is saved or loaded.
		/// </summary>
		[Browsable(false)]
		public string ColorComprarSerializable { get { return Serialize.BrushToString(ColorComprar); } set { ColorComprar = Serialize.StringToBrush(value); } }
		#endregion
		#endregion
	}
}
