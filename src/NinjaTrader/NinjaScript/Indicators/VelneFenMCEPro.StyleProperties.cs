/*
 * Declares the style settings of the VelneFenMCEPro indicator as one piece of a partial class:
 * colors, dash styles, line widths, and text-size and opacity percentages for POC and value area,
 * VWAP, structure levels and highlights, analysis labels, the trend and the floating panel. Each
 * public setting carries a Display attribute, so NinjaTrader's property grid lists it under a
 * numbered group in the given Order, and the numeric ones also carry Range bounds. A WPF Brush
 * cannot be written to the saved XML directly, so each Brush is marked XmlIgnore and paired with a
 * hidden string property. That string property converts the brush through Serialize.BrushToString
 * and StringToBrush when settings are saved and restored. The file holds no logic beyond those
 * conversions.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
		/// <summary>Grosor de las líneas POC / VAH / VAL.</summary>
		[Display(Name = "POC: grosor", Order = 3, GroupName = "31. Estilo · POC y área de valor")]
		[Range(0.5, 8)]
		public double PocGrosor { get; set; }

		/// <summary>Estilo de línea del POC definitivo.</summary>
		[Display(Name = "POC: tipo de línea", Order = 4, GroupName = "31. Estilo · POC y área de valor")]
		public DashStyleHelper PocEstilo { get; set; }

		/// <summary>Estilo de línea del POC aproximado (cuando el nivel no está confirmado).</summary>
		[Display(Name = "POC aprox.: tipo de línea", Order = 5, GroupName = "31. Estilo · POC y área de valor")]
		public DashStyleHelper PocAproxEstilo { get; set; }

		/// <summary>Rótulos "POC" / "VAH" / "VAL" en las líneas.</summary>
		[Display(Name = "POC: etiqueta", Order = 6, GroupName = "31. Estilo · POC y área de valor")]
		public bool MostrarEtiquetaPoc { get; set; }

		/// <summary>TAMAÑO del texto de POC / VAH / VAL, en % (100 = normal).</summary>
		[Range(50, 250)]
		[Display(Name = "POC / VAH / VAL: tamaño de texto (%)", Order = 7, GroupName = "31. Estilo · POC y área de valor")]
		public int PocTextoPct { get; set; }

		/// <summary>Color de los bordes superior e inferior de la ÁREA DE VALOR y de los rótulos VAH / VAL.</summary>
		[XmlIgnore]
		[Display(Name = "VAH / VAL: color", Order = 8, GroupName = "31. Estilo · POC y área de valor")]
		public Brush VaColor { get; set; }
		/// <summary>
		/// Hidden twin of VaColor. Browsable(false) keeps it out of the property grid, while the
		/// XML serializer skips VaColor because of XmlIgnore and writes and reads this string
		/// instead.
		/// </summary>
		[Browsable(false)]
		public string VaColorSerializable
		{
			// On save, the current VaColor brush is turned into text, so the color survives in the
			// stored settings.
			get { return Serialize.BrushToString(VaColor); }
			// On load, the stored text is turned back into a brush and assigned to VaColor, which
			// the grid then shows as the restored color.
			set { VaColor = Serialize.StringToBrush(value); }
		}

		/// <summary>Grosor de las líneas VAH / VAL.</summary>
		[Display(Name = "VAH / VAL: grosor", Order = 9, GroupName = "31. Estilo · POC y área de valor")]
		[Range(0.5, 6)]
		public double VaGrosor { get; set; }

		/// <summary>Estilo de línea de los bordes de área de valor.</summary>
		[Display(Name = "VAH / VAL: tipo de línea", Order = 10, GroupName = "31. Estilo · POC y área de valor")]
		public DashStyleHelper VaEstilo { get; set; }

		/// <summary>OPACIDAD del relleno del área de valor, en % (0 = invisible, 100 = normal, hasta 400 = más marcada).</summary>
		[Display(Name = "Área de valor: opacidad del relleno (%)", Order = 11, GroupName = "31. Estilo · POC y área de valor")]
		[Range(0, 400)]
		public int VaRellenoOpacidad { get; set; }

		/// <summary>Color de los niveles POC SECUNDARIOS.</summary>
		[Display(Name = "POC secundario: color", Order = 12, GroupName = "31. Estilo · POC y área de valor")]
		[XmlIgnore]
		public Brush Poc2Color { get; set; }
		/// <summary>
		/// Same pairing for the secondary POC color: the string is what persists, and the Brush is
		/// what the user edits.
		/// </summary>
		[Browsable(false)]
		public string Poc2ColorSerializable
		{
			// Reads Poc2Color at save time, so whatever brush is set then is what gets stored.
			get { return Serialize.BrushToString(Poc2Color); }
			// Assigning here replaces Poc2Color outright, and it is the only path by which a saved
			// color reaches it.
			set { Poc2Color = Serialize.StringToBrush(value); }
		}

		// -------- VWAP (32. Estilo · VWAP) --------
		// La línea del VWAP se estila desde su plot ('VWAP NQ').
        [Display(Name = "VWAP bloqueado: color", Order = 5, GroupName = "32. Estilo · VWAP"), XmlIgnore]
        public Brush RutaBloqueadaColor { get; set; }
        /// <summary>
        /// Persisted form of RutaBloqueadaColor. That property is declared first in group 32 but
        /// appears fifth, because the grid sorts by Order, not by position in the source.
        /// </summary>
        [Browsable(false)]
        public string RutaBloqueadaColorSerializable
        {
            // Serializes the blocked-VWAP color with the same helper used for every other brush in
            // this file.
            get { return Serialize.BrushToString(RutaBloqueadaColor); }
            set { RutaBloqueadaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Order 1 puts the label color at the top of the VWAP group even though it is declared
        /// after RutaBloqueadaColor.
        /// </summary>
        [Display(Name = "VWAP: color de la etiqueta", GroupName = "32. Estilo · VWAP", Order = 1, Description = "La LÍNEA del VWAP es el plot 'VWAP NQ': color, grosor y tipo de línea en el apartado Plots."), XmlIgnore]
        public Brush VwapEtiquetaColor { get; set; }
        /// <summary>
        /// Hidden string twin that lets VwapEtiquetaColor be saved and restored.
        /// </summary>
        [Browsable(false)]
        public string VwapEtiquetaColorSerializable
        {
            get { return Serialize.BrushToString(VwapEtiquetaColor); }
            // Restoring the label color leaves the VWAP plot's own color untouched; the two are
            // stored separately.
            set { VwapEtiquetaColor = Serialize.StringToBrush(value); }
        }

        /// <summary>Mostrar la etiqueta del VWAP.</summary>
        [Display(Name = "VWAP: etiqueta", GroupName = "32. Estilo · VWAP", Order = 2)]
        public bool MostrarEtiquetaVwap { get; set; }

        /// <summary>Trazar la LÍNEA DE DIRECCIÓN hacia el VWAP.</summary>
        [Display(Name = "Ruta hacia el VWAP: mostrar", GroupName = "32. Estilo · VWAP", Order = 3)]
        public bool MostrarRutaVwap { get; set; }

        /// <summary>
        /// The path color is kept and saved even while MostrarRutaVwap is off, since nothing here
        /// ties the two settings together.
        /// </summary>
        [Display(Name = "Ruta hacia el VWAP: color", GroupName = "32. Estilo · VWAP", Order = 4), XmlIgnore]
        public Brush RutaVwapColor { get; set; }
        /// <summary>
        /// Hidden twin for RutaVwapColor, following the same XmlIgnore-plus-string pattern.
        /// </summary>
        [Browsable(false)]
        public string RutaVwapColorSerializable
        {
            get { return Serialize.BrushToString(RutaVwapColor); }
            // Rebuilds the path brush from its saved text when settings are loaded.
            set { RutaVwapColor = Serialize.StringToBrush(value); }
        }
		// -------- Niveles de la estructura --------
        [Display(Name = "Color alcista (HH/HL, tren, zonas de preparación, patrones)", Order = 1, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush ColorAlcista { get; set; }
        /// <summary>
        /// Persisted form of the shared bullish color. Its display name lists several uses, so one
        /// stored value covers all of them.
        /// </summary>
        [Browsable(false)]
        public string ColorAlcistaSerializable
        {
            // Converts ColorAlcista to text for storage.
            get { return Serialize.BrushToString(ColorAlcista); }
            set { ColorAlcista = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// The bearish counterpart sits at Order 2, right after the bullish color in group 33.
        /// </summary>
        [Display(Name = "Color bajista (LH/LL, tren, zonas de preparación, patrones)", Order = 2, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush ColorBajista { get; set; }
        /// <summary>
        /// Hidden string twin of ColorBajista.
        /// </summary>
        [Browsable(false)]
        public string ColorBajistaSerializable
        {
            get { return Serialize.BrushToString(ColorBajista); }
            // Restores ColorBajista from its stored text.
            set { ColorBajista = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// The neutral / provisional color shares group 33 with the directional colors, at Order 3.
        /// </summary>
        [Display(Name = "Color neutro / provisional", Order = 3, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush ColorNeutro { get; set; }
        /// <summary>
        /// Hidden string twin of ColorNeutro.
        /// </summary>
        [Browsable(false)]
        public string ColorNeutroSerializable
        {
            get { return Serialize.BrushToString(ColorNeutro); }
            set { ColorNeutro = Serialize.StringToBrush(value); }
        }

        /// <summary>COLOR ATENUADO de las líneas de nivel ya usadas.</summary>
        [Display(Name = "Color atenuado (nivel ya usado)", Order = 4, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush ColorNeutroTenue { get; set; }
        /// <summary>
        /// Persisted form of the dimmed color used for levels already used.
        /// </summary>
        [Browsable(false)]
        public string ColorNeutroTenueSerializable
        {
            get { return Serialize.BrushToString(ColorNeutroTenue); }
            // Restores ColorNeutroTenue when settings are loaded.
            set { ColorNeutroTenue = Serialize.StringToBrush(value); }
        }

		/// <summary>Color de la LÍNEA del nivel estructural roto.</summary>
		[Display(Name = "Nivel estructural roto: color", Order = 5, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		[XmlIgnore]
		public Brush EstructuraNivelColor { get; set; }
		/// <summary>
		/// Hidden twin for EstructuraNivelColor. The dash style and width that follow are plain
		/// values and need no twin.
		/// </summary>
		[Browsable(false)]
		public string EstructuraNivelColorSerializable
		{
			get { return Serialize.BrushToString(EstructuraNivelColor); }
			// Restores the broken-level line color from its saved text.
			set { EstructuraNivelColor = Serialize.StringToBrush(value); }
		}

		/// <summary>Estilo de línea del nivel estructural roto.</summary>
		[Display(Name = "Nivel estructural roto: tipo de línea", Order = 6, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public DashStyleHelper EstructuraNivelEstilo { get; set; }

		/// <summary>Grosor de la línea del nivel estructural roto.</summary>
		[Range(1, 10)]
		[Display(Name = "Nivel estructural roto: grosor", Order = 7, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public int EstructuraNivelGrosor { get; set; }
		// -------- Resaltados --------
        [Display(Name = "Rango lateral: color", Order = 8, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush RangoColor { get; set; }
        /// <summary>
        /// Persisted form of the sideways-range color.
        /// </summary>
        [Browsable(false)]
        public string RangoColorSerializable
        {
            // Converts RangoColor to text for storage.
            get { return Serialize.BrushToString(RangoColor); }
            set { RangoColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// DashStyleHelper is an enum, so it serializes as-is without a string twin.
        /// </summary>
        [Display(Name = "Rango lateral: tipo de línea", Order = 9, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
        public DashStyleHelper RangoEstilo { get; set; }
        /// <summary>
        /// Integer widths here accept whole steps from 1 to 10. The double-typed widths earlier in
        /// the file, such as PocGrosor, accept fractions such as 0.5.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = "Rango lateral: grosor", Order = 10, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
        public int RangoGrosor { get; set; }
        /// <summary>
        /// The first-candle opening line gets its own color, style and width, at Orders 11 to 13.
        /// </summary>
        [Display(Name = "Apertura (1ª vela): color", Order = 11, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush AperturaColor { get; set; }
        /// <summary>
        /// Hidden string twin of AperturaColor.
        /// </summary>
        [Browsable(false)]
        public string AperturaColorSerializable
        {
            get { return Serialize.BrushToString(AperturaColor); }
            // Restores AperturaColor from its saved text.
            set { AperturaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Line style for the opening line; as an enum it needs no conversion.
        /// </summary>
        [Display(Name = "Apertura (1ª vela): tipo de línea", Order = 12, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
        public DashStyleHelper AperturaEstilo { get; set; }
        /// <summary>
        /// Width of the opening line, bounded to whole values from 1 to 10.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = "Apertura (1ª vela): grosor", Order = 13, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
        public int AperturaGrosor { get; set; }

        /// <summary>Color de la CAJA del rango de apertura (5 velas).</summary>
        [Display(Name = "Apertura (rango 5 velas): color de la caja", Order = 14, GroupName = "33. Estilo · Estructura, niveles y resaltados"), XmlIgnore]
        public Brush AperturaCajaColor { get; set; }
        /// <summary>
        /// Persisted form of the opening-range box color. Its fill opacity is stored separately as
        /// a 0–100 integer in AperturaCajaOpacidad.
        /// </summary>
        [Browsable(false)]
        public string AperturaCajaColorSerializable
        {
            get { return Serialize.BrushToString(AperturaCajaColor); }
            // Restores AperturaCajaColor when settings are loaded.
            set { AperturaCajaColor = Serialize.StringToBrush(value); }
        }

        /// <summary>Opacidad del relleno de la caja del rango de apertura (0-100 %).</summary>
        [Display(Name = "Apertura (rango 5 velas): opacidad (%)", Order = 15, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
        [Range(0, 100)]
        public int AperturaCajaOpacidad { get; set; }

		/// <summary>COLOR del resaltado de patrones SIN dirección.</summary>
		[Display(Name = "Patrón sin dirección: color", Order = 16, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		[XmlIgnore]
		public Brush PatronNeutroColor { get; set; }
		/// <summary>
		/// Hidden twin of PatronNeutroColor. Patterns with a direction take their colors from
		/// ColorAlcista and ColorBajista, whose display names list patterns.
		/// </summary>
		[Browsable(false)]
		public string PatronNeutroColorSerializable
		{
			get { return Serialize.BrushToString(PatronNeutroColor); }
			// Restores the no-direction pattern color.
			set { PatronNeutroColor = Serialize.StringToBrush(value); }
		}

		/// <summary>Estilo de línea de los patrones.</summary>
		[Display(Name = "Patrón: tipo de línea", Order = 17, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public DashStyleHelper PatronEstilo { get; set; }

		/// <summary>
		/// Pattern line width, accepted in whole steps from 1 to 10 like the other integer widths
		/// in group 33.
		/// </summary>
		[Range(1, 10)]
		[Display(Name = "Patrón: grosor", Order = 18, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public int PatronGrosor { get; set; }

		/// <summary>COLOR de las líneas del Rango de 5 velas.</summary>
		[Display(Name = "Rango de 5 velas (líneas): color", Order = 19, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		[XmlIgnore]
		public Brush Rango5Color { get; set; }
		/// <summary>
		/// Persisted form of the 5-candle range line color. This group declares no width for those
		/// lines, only color and style.
		/// </summary>
		[Browsable(false)]
		public string Rango5ColorSerializable
		{
			get { return Serialize.BrushToString(Rango5Color); }
			// Restores Rango5Color from its saved text.
			set { Rango5Color = Serialize.StringToBrush(value); }
		}

		/// <summary>Estilo de las líneas del Rango de 5 velas.</summary>
		[Display(Name = "Rango de 5 velas (líneas): tipo de línea", Order = 20, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public DashStyleHelper Rango5Estilo { get; set; }

		/// <summary>Zona de SOBREEXTENSIÓN reciente.</summary>
		[Display(Name = "Zona de sobreextensión: mostrar", Order = 21, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public bool MostrarSobreextension { get; set; }
		/// <summary>
		/// Color for the overextension zone. It sits between its on/off switch (Order 21) and its
		/// opacity (Order 23), so the three show together in the grid.
		/// </summary>
		[Display(Name = "Zona de sobreextensión: color", Order = 22, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		[XmlIgnore]
		public Brush SobreextensionColor { get; set; }
		/// <summary>
		/// Hidden string twin of SobreextensionColor.
		/// </summary>
		[Browsable(false)]
		public string SobreextensionColorSerializable
		{
			get { return Serialize.BrushToString(SobreextensionColor); }
			// Restores the overextension zone color.
			set { SobreextensionColor = Serialize.StringToBrush(value); }
		}
		/// <summary>
		/// Capped at 100 %, unlike VaRellenoOpacidad, which allows up to 400 %.
		/// </summary>
		[Display(Name = "Zona de sobreextensión: opacidad (%)", Order = 23, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		[Range(0, 100)]
		public int SobreextensionOpacidad { get; set; }

		/// <summary>Zona de PREPARACIÓN.</summary>
		[Display(Name = "Zona de preparación: mostrar", Order = 24, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public bool MostrarZonaPreparacion { get; set; }
		/// <summary>
		/// The preparation zone has a switch and an opacity but no color of its own here. The
		/// bullish and bearish color names list preparation zones among their uses.
		/// </summary>
		[Range(0, 100)]
		[Display(Name = "Zona de preparación: opacidad (%)", Order = 25, GroupName = "33. Estilo · Estructura, niveles y resaltados")]
		public int ZonaPreparacionOpacidad { get; set; }
		// -------- Etiquetas del análisis en el gráfico --------
        [Display(Name = "CONFIRMACIÓN: mostrar", Order = 1, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)")]
        public bool MostrarConfirmacion { get; set; }
        /// <summary>
        /// Group 34 starts over at Order 1, since Order only ranks settings within their own group.
        /// </summary>
        [Display(Name = "CONFIRMACIÓN: color", Order = 2, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), XmlIgnore]
        public Brush ConfirmacionColor { get; set; }
        /// <summary>
        /// Hidden string twin of ConfirmacionColor.
        /// </summary>
        [Browsable(false)]
        public string ConfirmacionColorSerializable
        {
            get { return Serialize.BrushToString(ConfirmacionColor); }
            // Restores the confirmation color from its saved text.
            set { ConfirmacionColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Confirmation line style, stored as an enum.
        /// </summary>
        [Display(Name = "CONFIRMACIÓN: tipo de línea", Order = 3, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)")]
        public DashStyleHelper ConfirmacionEstilo { get; set; }
        /// <summary>
        /// Display and Range sit in one attribute list here; this is the same as writing them in
        /// separate brackets.
        /// </summary>
        [Display(Name = "CONFIRMACIÓN: grosor", Order = 4, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), Range(1, 10)]
        public int ConfirmacionGrosor { get; set; }

		/// <summary>COLOR de la línea de invalidación.</summary>
        [Display(Name = "INVALIDACIÓN: color", Order = 5, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)", Description = "ON/OFF de invalidación y entrada: 'Dibujar entrada e invalidación' (grupo 10)."), XmlIgnore]
        public Brush InvalidacionColor { get; set; }
        /// <summary>
        /// Persisted form of the invalidation color. Its on/off switch lives in another group, as
        /// the Description notes.
        /// </summary>
        [Browsable(false)]
        public string InvalidacionColorSerializable
        {
            get { return Serialize.BrushToString(InvalidacionColor); }
            // Restores InvalidacionColor when settings are loaded.
            set { InvalidacionColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Invalidation line style, an enum needing no conversion.
        /// </summary>
        [Display(Name = "INVALIDACIÓN: tipo de línea", Order = 6, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)")]
        public DashStyleHelper InvalidacionEstilo { get; set; }
        /// <summary>
        /// Invalidation line width, from 1 to 10.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = "INVALIDACIÓN: grosor", Order = 7, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)")]
        public int InvalidacionGrosor { get; set; }
		/// <summary>Estilo de la línea de ENTRADA del análisis; su color es el Color LONG / Color SHORT (grupo 11).</summary>
        [Display(Name = "Nivel de entrada del análisis: tipo de línea", Order = 8, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)", Description = "Color: Color LONG / Color SHORT (grupo 11).")]
        public DashStyleHelper EntradaEstilo { get; set; }
        /// <summary>
        /// Entry line width. The entry line has no brush in this group, so only its style and width
        /// are stored here.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = "Nivel de entrada del análisis: grosor", Order = 9, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)")]
        public int EntradaGrosor { get; set; }

		/// <summary>COLOR de la etiqueta "ESPERAR RETESTEO".</summary>
        [Display(Name = "ESPERAR RETESTEO: color", Order = 10, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), XmlIgnore]
        public Brush RetesteoColor { get; set; }
        /// <summary>
        /// Hidden twin of RetesteoColor, the "ESPERAR RETESTEO" label color.
        /// </summary>
        [Browsable(false)]
        public string RetesteoColorSerializable
        {
            get { return Serialize.BrushToString(RetesteoColor); }
            // Restores the retest label color.
            set { RetesteoColor = Serialize.StringToBrush(value); }
        }

		/// <summary>COLOR del aviso "ESPERAR…".</summary>
        [Display(Name = "ESPERAR… (aviso): color", Order = 11, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), XmlIgnore]
        public Brush AvisoColor { get; set; }
        /// <summary>
        /// Hidden twin of AvisoColor, kept apart from RetesteoColor so the two warnings can be
        /// colored differently.
        /// </summary>
        [Browsable(false)]
        public string AvisoColorSerializable
        {
            get { return Serialize.BrushToString(AvisoColor); }
            // Restores AvisoColor from its saved text.
            set { AvisoColor = Serialize.StringToBrush(value); }
        }

		/// <summary>COLOR de las etiquetas de AVISO: PRESIÓN / RUPTURA FALSA / EN FORMACIÓN.</summary>
        [Display(Name = "PRESIÓN / RUPTURA FALSA / EN FORMACIÓN: color", Order = 12, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), XmlIgnore]
        public Brush AtencionColor { get; set; }
        /// <summary>
        /// Hidden twin of AtencionColor. One stored brush serves all three warning labels named in
        /// its display text.
        /// </summary>
        [Browsable(false)]
        public string AtencionColorSerializable
        {
            get { return Serialize.BrushToString(AtencionColor); }
            // Restores AtencionColor when settings are loaded.
            set { AtencionColor = Serialize.StringToBrush(value); }
        }

		/// <summary>COLOR de la etiqueta de advertencia "PIERDE FUERZA".</summary>
        [Display(Name = "PIERDE FUERZA: color", Order = 13, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)"), XmlIgnore]
        public Brush InfoColor { get; set; }
        /// <summary>
        /// Hidden twin of InfoColor, used for the "PIERDE FUERZA" warning.
        /// </summary>
        [Browsable(false)]
        public string InfoColorSerializable
        {
            get { return Serialize.BrushToString(InfoColor); }
            // Restores InfoColor from its saved text.
            set { InfoColor = Serialize.StringToBrush(value); }
        }

		/// <summary>TAMAÑO del texto de las etiquetas del análisis en el gráfico, en % (100 = normal).</summary>
        [Range(50, 250)]
        [Display(Name = "Tamaño de texto de las etiquetas (%)", Order = 14, GroupName = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)", Description = "Todas las etiquetas del análisis en el gráfico (la de ENTRAR también con 'Tamaño de las etiquetas', grupo 11).")]
        public int EtiquetasTextoPct { get; set; }
		// -------- Tren en el gráfico --------
        [Display(Name = "Tren alcista: color", Order = 1, GroupName = "35. Estilo · Tren")]
        [XmlIgnore]
        public Brush TrenAlcistaColor { get; set; }
        /// <summary>
        /// Group 35 declares one brush per trend state; this is the persisted bullish one.
        /// </summary>
        [Browsable(false)]
        public string TrenAlcistaColorSerializable
        {
            // Converts TrenAlcistaColor to text for storage.
            get { return Serialize.BrushToString(TrenAlcistaColor); }
            set { TrenAlcistaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Bearish trend color, at Order 2.
        /// </summary>
        [Display(Name = "Tren bajista: color", Order = 2, GroupName = "35. Estilo · Tren")]
        [XmlIgnore]
        public Brush TrenBajistaColor { get; set; }
        /// <summary>
        /// Hidden string twin of TrenBajistaColor.
        /// </summary>
        [Browsable(false)]
        public string TrenBajistaColorSerializable
        {
            get { return Serialize.BrushToString(TrenBajistaColor); }
            set { TrenBajistaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Color for a trend in compression.
        /// </summary>
        [Display(Name = "Tren en compresión: color", Order = 3, GroupName = "35. Estilo · Tren")]
        [XmlIgnore]
        public Brush TrenCompresionColor { get; set; }
        /// <summary>
        /// Hidden string twin of TrenCompresionColor.
        /// </summary>
        [Browsable(false)]
        public string TrenCompresionColorSerializable
        {
            get { return Serialize.BrushToString(TrenCompresionColor); }
            set { TrenCompresionColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Color for a sideways trend, the fourth trend state.
        /// </summary>
        [Display(Name = "Tren lateral: color", Order = 4, GroupName = "35. Estilo · Tren")]
        [XmlIgnore]
        public Brush TrenLateralColor { get; set; }
        /// <summary>
        /// Hidden string twin of TrenLateralColor.
        /// </summary>
        [Browsable(false)]
        public string TrenLateralColorSerializable
        {
            get { return Serialize.BrushToString(TrenLateralColor); }
            set { TrenLateralColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// A double with a 0.5 to 6 bound, so the border can be thinner than 1 unit;
        /// TrenNivelGrosor below is an integer from 1 to 10.
        /// </summary>
        [Range(0.5, 6)]
        [Display(Name = "Tren: grosor del borde", Order = 5, GroupName = "35. Estilo · Tren")]
        public double TrenBordeGrosor { get; set; }
        /// <summary>
        /// One dash style is shared by the trend border whatever its state color.
        /// </summary>
        [Display(Name = "Tren: tipo de línea del borde", Order = 6, GroupName = "35. Estilo · Tren")]
        public DashStyleHelper TrenBordeEstilo { get; set; }
        /// <summary>
        /// Provisional trend color, declared after the border settings but still placed in group 35
        /// by Order 7.
        /// </summary>
        [Display(Name = "Tren provisional: color", Order = 7, GroupName = "35. Estilo · Tren")]
        [XmlIgnore]
        public Brush TrenProvisionalColor { get; set; }
        /// <summary>
        /// Hidden string twin of TrenProvisionalColor.
        /// </summary>
        [Browsable(false)]
        public string TrenProvisionalColorSerializable
        {
            get { return Serialize.BrushToString(TrenProvisionalColor); }
            // Restores TrenProvisionalColor from its saved text.
            set { TrenProvisionalColor = Serialize.StringToBrush(value); }
        }

        /// <summary>Etiquetas "TREN" / "RUPTURA" / "FUERZA".</summary>
        [Display(Name = "Tren: etiquetas (TREN / RUPTURA / FUERZA)", Order = 8, GroupName = "35. Estilo · Tren")]
        public bool MostrarEtiquetasTren { get; set; }

        /// <summary>Línea del límite estructural roto del tren.</summary>
        [Display(Name = "Tren: límite roto (tipo de línea)", Order = 9, GroupName = "35. Estilo · Tren")]
        public DashStyleHelper TrenNivelEstilo { get; set; }
        /// <summary>
        /// Width of the broken trend boundary line, separate from the structure group's
        /// EstructuraNivelGrosor.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = "Tren: límite roto (grosor)", Order = 10, GroupName = "35. Estilo · Tren")]
        public int TrenNivelGrosor { get; set; }
		// -------- Panel flotante (colores) --------
        [XmlIgnore]
        [Display(Name = "Panel: fondo", Order = 1, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelFondoColor { get; set; }
        /// <summary>
        /// Group 36 holds only panel colors, each with its own string twin; this is the background.
        /// </summary>
        [Browsable(false)]
        public string PanelFondoColorSerializable
        {
            // Converts PanelFondoColor to text for storage.
            get { return Serialize.BrushToString(PanelFondoColor); }
            set { PanelFondoColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Card color, drawn over the panel background.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Panel: tarjetas", Order = 2, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelTarjetaColor { get; set; }
        /// <summary>
        /// Hidden string twin of PanelTarjetaColor.
        /// </summary>
        [Browsable(false)]
        public string PanelTarjetaColorSerializable
        {
            get { return Serialize.BrushToString(PanelTarjetaColor); }
            set { PanelTarjetaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Main panel text color.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Panel: texto", Order = 3, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelTextoColor { get; set; }
        /// <summary>
        /// Hidden string twin of PanelTextoColor.
        /// </summary>
        [Browsable(false)]
        public string PanelTextoColorSerializable
        {
            get { return Serialize.BrushToString(PanelTextoColor); }
            set { PanelTextoColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Secondary text color, kept apart from PanelTextoColor.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Panel: texto secundario", Order = 4, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelTextoSecundarioColor { get; set; }
        /// <summary>
        /// Hidden string twin of PanelTextoSecundarioColor.
        /// </summary>
        [Browsable(false)]
        public string PanelTextoSecundarioColorSerializable
        {
            get { return Serialize.BrushToString(PanelTextoSecundarioColor); }
            set { PanelTextoSecundarioColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// One brush covers both the bullish state and the ENTRAR LONG text in the panel.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Panel: alcista / ENTRAR LONG", Order = 5, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelAlcistaColor { get; set; }
        /// <summary>
        /// Hidden string twin of PanelAlcistaColor.
        /// </summary>
        [Browsable(false)]
        public string PanelAlcistaColorSerializable
        {
            get { return Serialize.BrushToString(PanelAlcistaColor); }
            set { PanelAlcistaColor = Serialize.StringToBrush(value); }
        }
        /// <summary>
        /// Bearish counterpart, also used for ENTRAR SHORT.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Panel: bajista / ENTRAR SHORT", Order = 6, GroupName = "36. Estilo · Panel flotante")]
        public Brush PanelBajistaColor { get; set; }
        /// <summary>
        /// Hidden string twin of PanelBajistaColor, the last brush pair in this part of the class.
        /// </summary>
        [Browsable(false)]
        public string PanelBajistaColorSerializable
        {
            get { return Serialize.BrushToString(PanelBajistaColor); }
            // Restores PanelBajistaColor from its saved text, like every other twin setter in this
            // file.
            set { PanelBajistaColor = Serialize.StringToBrush(value); }
        }
    }
}
