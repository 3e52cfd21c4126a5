/*
 * Declares the settings of the VelneFenMCEPro chart indicator as public properties, and sets the
 * default look of its drawings. Colours, line styles, widths, sizes and on/off switches for the
 * panel, alerts, pressure train, 3m structure, POC and value area, opening setups, CSV logging and
 * pattern search each appear in the NinjaTrader property grid. The grid places them by the
 * GroupName and Order of each Display attribute, not by where they sit in the file. Each Brush is
 * marked XmlIgnore and paired with a hidden string property, so the colour is saved and restored
 * as text through Serialize. StyleDefaults assigns the starting values of the style properties.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml.Serialization;
    using NinjaTrader.Cbi;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Chart;
    using VelneFenLib;
    using VelneFenLib.MCEPro;
    using Trading2;
    using Trading3;

    public partial class VelneFenMCEPro : Indicator
    {
        #region Colores del panel (11)

        /// <summary>
        /// The Brush itself is left out of XML serialization. ColorVenderSerializable carries its
        /// value into saved templates and workspaces instead.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color SHORT", Order = 10, GroupName = "11. Panel")]
        public Brush ColorVender { get; set; }

        /// <summary>
        /// Hidden from the grid. The getter turns the current brush into text when settings are
        /// saved, and the setter rebuilds a brush from that text when they load. The XML serializer
        /// matches stored values by property name, so renaming this property stops earlier saved
        /// values from restoring.
        /// </summary>
        [Browsable(false)]
        public string ColorVenderSerializable
        {
            get { return Serialize.BrushToString(ColorVender); }
            // The setter replaces the whole brush object rather than editing the existing one.
            set { ColorVender = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Orders 10 to 16 place the seven colours of group "11. Panel" in the same sequence as
        /// they are declared here.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Color demanda", Order = 11, GroupName = "11. Panel")]
        public Brush ZonaDemandaColor { get; set; }

        /// <summary>
        /// Same save and restore pairing as ColorVenderSerializable, tied to ZonaDemandaColor.
        /// </summary>
        [Browsable(false)]
        public string ZonaDemandaColorSerializable
        {
            get { return Serialize.BrushToString(ZonaDemandaColor); }
            set { ZonaDemandaColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Color oferta", Order = 12, GroupName = "11. Panel")]
        public Brush ZonaOfertaColor { get; set; }

        /// <summary>
        /// Same text round-trip, tied to ZonaOfertaColor. Each Serializable property must read and
        /// write its own brush, or colours get swapped on load.
        /// </summary>
        [Browsable(false)]
        public string ZonaOfertaColorSerializable
        {
            get { return Serialize.BrushToString(ZonaOfertaColor); }
            set { ZonaOfertaColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Color posible Order Block", Order = 13, GroupName = "11. Panel")]
        public Brush ZonaObColor { get; set; }

        /// <summary>
        /// Text round-trip for ZonaObColor.
        /// </summary>
        [Browsable(false)]
        public string ZonaObColorSerializable
        {
            get { return Serialize.BrushToString(ZonaObColor); }
            set { ZonaObColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Color alto volumen", Order = 14, GroupName = "11. Panel")]
        public Brush ZonaVolumenColor { get; set; }

        /// <summary>
        /// Text round-trip for ZonaVolumenColor.
        /// </summary>
        [Browsable(false)]
        public string ZonaVolumenColorSerializable
        {
            get { return Serialize.BrushToString(ZonaVolumenColor); }
            set { ZonaVolumenColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Color rechazo importante", Order = 15, GroupName = "11. Panel")]
        public Brush ZonaRechazoColor { get; set; }

        /// <summary>
        /// Text round-trip for ZonaRechazoColor.
        /// </summary>
        [Browsable(false)]
        public string ZonaRechazoColorSerializable
        {
            get { return Serialize.BrushToString(ZonaRechazoColor); }
            set { ZonaRechazoColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Color liquidez", Order = 16, GroupName = "11. Panel")]
        public Brush ZonaLiquidezColor { get; set; }

        /// <summary>
        /// Text round-trip for ZonaLiquidezColor. It is the last of the seven panel colour pairs.
        /// </summary>
        [Browsable(false)]
        public string ZonaLiquidezColorSerializable
        {
            get { return Serialize.BrushToString(ZonaLiquidezColor); }
            set { ZonaLiquidezColor = Serialize.StringToBrush(value); }
        }

        #endregion

        #region Alertas (12)

        /// <summary>
        /// A plain bool with no XmlIgnore, so it is saved with the indicator and shown first in
        /// "12. Alertas".
        /// </summary>
        [Display(Name = "Alertas activas", Order = 1, GroupName = "12. Alertas")]
        public bool AlertasActivas { get; set; }

        [Display(Name = "Sonido", Order = 2, GroupName = "12. Alertas")]
        public bool AlertaSonido { get; set; }

        [Display(Name = "Alerta visual (ventana Alerts)", Order = 3, GroupName = "12. Alertas")]
        public bool AlertaVisual { get; set; }

        /// <summary>
        /// Has no Display attribute and is hidden from the grid, but it still takes part in XML
        /// serialization. Its value changes only from code or from saved settings.
        /// </summary>
        [Browsable(false)]
        public bool AlertaAvisoTemprano { get; set; }

        /// <summary>
        /// The Description shown to the user says alerts fire only on PREPARAR and ENTRAR and are
        /// not repeated.
        /// </summary>
        [Display(Name = "Alertar también PREPARAR LONG/SHORT", Description = "Las alertas solo saltan con PREPARAR y con ENTRAR, y no se repiten", Order = 4, GroupName = "12. Alertas")]
        public bool AlertaPreparar { get; set; }

        /// <summary>
        /// Free text with no check in this file. An empty or null value is accepted by the property
        /// itself.
        /// </summary>
        [Display(Name = "Fichero de sonido (carpeta sounds)", Order = 5, GroupName = "12. Alertas")]
        public string SonidoAlerta { get; set; }

        #endregion

        #region Tren (1)

        [Display(Name = "Usar el tren (canal de presión)", Order = 1, GroupName = "14. Tren y aviso provisional")]
        public bool MostrarTrenLogica { get; set; }

        [Display(Name = "Dibujar el tren", Order = 2, GroupName = "14. Tren y aviso provisional")]
        public bool MostrarTren { get; set; }

        /// <summary>
        /// The grid keeps input between 2 and 60. The auto-property does no clamping, so code can
        /// still assign values outside that range.
        /// </summary>
        [Range(2, 60)]
        [Display(Name = "Opacidad del tren (%)", Order = 3, GroupName = "14. Tren y aviso provisional")]
        public int TrenOpacidad { get; set; }

        /// <summary>
        /// Order 5 while AvisoProvisional, declared further down, has Order 4. The grid therefore
        /// shows the provisional warning between the opacity and the heatmap.
        /// </summary>
        [Display(Name = "Heatmap lateral de actividad", Order = 5, GroupName = "14. Tren y aviso provisional")]
        public bool MostrarHeatmap { get; set; }

        #endregion

        #region Estructura, POC, apertura y aviso provisional (14, 15, 16, 30)

        /// <summary>
        /// The group "15. Estructura 3m y POC" is split across this region. EstructuraEn15m (2),
        /// MostrarPoc (3) and PerfilAmbito (4) are declared after the opening settings, but they
        /// still sort between this entry and the filter at Order 5.
        /// </summary>
        [Display(Name = "Estructura 3m: HH / HL / LH / LL y nivel roto", Order = 1, GroupName = "15. Estructura 3m y POC")]
        public bool MostrarEstructura { get; set; }

        /// <summary>
        /// Its Description tells the user never to ENTER against an intact 3m structure, and
        /// recommends keeping this on.
        /// </summary>
        [Display(Name = "Filtro: no ENTRAR contra la estructura 3m", Description = "Nunca ENTRAR contra una estructura de 3m intacta; un giro necesita CAMBIO CONFIRMADO. Recomendado activado.", Order = 5, GroupName = "15. Estructura 3m y POC")]
        public bool FiltroEstructura3m { get; set; }

        /// <summary>
        /// Limited in the grid to 8 to 40, read as a percentage of the chart width according to its
        /// display name.
        /// </summary>
        [Range(8, 40)]
        [Display(Name = "Ancho del perfil de volumen (% del gráfico)", Order = 6, GroupName = "15. Estructura 3m y POC")]
        public int PerfilAncho { get; set; }

        /// <summary>
        /// Its display name ties the VAH / VAL lines to a 70 % value area.
        /// </summary>
        [Display(Name = "Mostrar VAH / VAL (área de valor 70 %)", Order = 7, GroupName = "15. Estructura 3m y POC")]
        public bool MostrarVaVal { get; set; }

        [Display(Name = "POC secundario del otro ámbito (discreto)", Order = 8, GroupName = "15. Estructura 3m y POC")]
        public bool MostrarPocSecundario { get; set; }

        /// <summary>
        /// Opens group "16. Apertura" at Order 1. The setup and pattern settings further down
        /// continue that group at Orders 11 to 15.
        /// </summary>
        [Display(Name = "Setup de apertura (primera vela + 5 velas)", Description = "Dibuja la primera vela (dominante), el rango de las 5 primeras velas y el estado: ruptura, retest, ruptura falsa…", Order = 1, GroupName = "16. Apertura")]
        public bool MostrarApertura { get; set; }

        /// <summary>
        /// Grid range 2 to 30 candles. The order of the Display and Range attributes makes no
        /// difference.
        /// </summary>
        [Display(Name = "Velas del rango de apertura", Order = 2, GroupName = "16. Apertura")]
        [Range(2, 30)]
        public int AperturaVelas { get; set; }

        /// <summary>
        /// The enum is written with its full VelneFenLib name, so no using directive is needed to
        /// resolve it.
        /// </summary>
        [Display(Name = "Nivel dominante", Description = "PrimeraVela: se rompe y retestea el máximo/mínimo de la primera vela. Rango: el de las N primeras velas.", Order = 3, GroupName = "16. Apertura")]
        public VelneFenLib.MpOpenLevel AperturaNivel { get; set; }

        /// <summary>
        /// Stored as plain text. Nothing here checks the time format, so a malformed entry passes
        /// through the grid unchanged.
        /// </summary>
        [Display(Name = "Buscar el setup hasta (hora NY)", Order = 4, GroupName = "16. Apertura")]
        public string AperturaHasta { get; set; }

        /// <summary>
        /// Also free text. Its Description states it does not depend on the VWAP anchor or on the
        /// signal start.
        /// </summary>
        [Display(Name = "Hora de la 1ª vela (hora NY)", Description = "Normalmente 09:30. Es independiente del VWAP y del inicio de señales.", Order = 5, GroupName = "16. Apertura")]
        public string AperturaHora { get; set; }

        [Display(Name = "Mostrar la estructura también en gráfico de 15m", Order = 2, GroupName = "15. Estructura 3m y POC")]
        public bool EstructuraEn15m { get; set; }

        [Display(Name = "Mostrar POC (precio de máxima actividad)", Order = 3, GroupName = "15. Estructura 3m y POC")]
        public bool MostrarPoc { get; set; }

        /// <summary>
        /// The enum choice selects the scope of the profile. The Description gives a session scope
        /// from the VWAP anchor, or only the last 60 minutes.
        /// </summary>
        [Display(Name = "Ámbito del perfil / POC", Description = "Sesion: desde el anclaje del VWAP (09:30 o 18:00 NY). Ultimos60Min: solo la última hora.", Order = 4, GroupName = "15. Estructura 3m y POC")]
        public VelneFenLib.MpPerfilAmbito PerfilAmbito { get; set; }

        /// <summary>
        /// Declared in this region, but it opens group "30. Estilo · Zona caliente" at Order 1,
        /// ahead of the style properties of that group declared below.
        /// </summary>
        [Display(Name = "Zona caliente: visible", Description = "ON/OFF de la zona caliente (barras del perfil y/o franja, borde y rótulo). Con forma 'Perfil' y el perfil lateral apagado se dibuja como franja.", Order = 1, GroupName = "30. Estilo · Zona caliente")]
        public bool MostrarZonaCaliente { get; set; }

        /// <summary>
        /// Its Description says CONFIRMADO, alerts and the log still happen only at bar close,
        /// while the panel may show PROVISIONAL during the bar.
        /// </summary>
        [Display(Name = "Aviso provisional durante la vela", Description = "El panel avisa de una posible ruptura mientras la vela se forma (marcado como PROVISIONAL). CONFIRMADO, alertas y registro siguen siendo solo al cierre.", Order = 4, GroupName = "14. Tren y aviso provisional")]
        public bool AvisoProvisional { get; set; }

        #endregion

        #region Registro A/B (13)

        /// <summary>
        /// Shown first in "13. Registro" and saved with the rest of the settings.
        /// </summary>
        [Display(Name = "Registrar en CSV (comparación A/B)", Order = 1, GroupName = "13. Registro")]
        public bool RegistroCsv { get; set; }

        [Display(Name = "Registrar también histórico", Order = 2, GroupName = "13. Registro")]
        public bool RegistrarHistorico { get; set; }

        /// <summary>
        /// Grid range 5 to 500 candles after a signal, used for measuring the result.
        /// </summary>
        [Range(5, 500)]
        [Display(Name = "Velas para medir el resultado", Order = 3, GroupName = "13. Registro")]
        public int BarrasResultado { get; set; }

        /// <summary>Última vista calculada.</summary>
        [XmlIgnore]
        [Browsable(false)]
        public SignalReport UltimaVista { get { return view; } }

        /// <summary>
        /// Shown in "02. General" at Order 11, even though it is declared among the logging
        /// settings.
        /// </summary>
        [Display(Name = "Analizar todas las sesiones (Asia · Europa · América)", Description = "El motor evalúa también fuera de la sesión de NY (salvo el mantenimiento 17:00–18:00). Desactivado: solo entre el inicio y el fin de señales.", Order = 11, GroupName = "02. General")]
        public bool TodasLasSesiones { get; set; }

        #endregion

        #region Setups de apertura (16)

        /// <summary>
        /// Its Description separates Confirmacion, where the break close is already the entry, from
        /// Retest, which waits for the return and the rejection.
        /// </summary>
        [Display(Name = "SETUP 1: modalidad", Description = "Confirmacion: la ruptura con cierre del máximo/mínimo de la 1ª vela ya es ENTRADA. Retest: espera el retorno y el rechazo.", Order = 11, GroupName = "16. Apertura")]
        public MpModalidadRuptura Setup1Modalidad { get; set; }

        /// <summary>
        /// Grid range 1 to 60 candles for the SETUP 1 break.
        /// </summary>
        [Range(1, 60)]
        [Display(Name = "SETUP 1: velas para la ruptura", Order = 12, GroupName = "16. Apertura")]
        public int Setup1VelasRuptura { get; set; }

        /// <summary>
        /// Uses the same enum as SETUP 1. Its Description marks Retest as preferred for the
        /// 5-candle range.
        /// </summary>
        [Display(Name = "SETUP 2: modalidad", Description = "Retest (preferente): rompe el rango de 5 velas, vuelve y el nivel aguanta. Confirmacion: la ruptura directa.", Order = 13, GroupName = "16. Apertura")]
        public MpModalidadRuptura Setup2Modalidad { get; set; }

        #endregion

        #region Patrones del SMC (14, 15)

        /// <summary>
        /// A single switch whose Description lists the eight patterns plus Setup 10.
        /// </summary>
        [Display(Name = "Reconocer los patrones 1–8 y el Setup 10", Description = "Sweep del OR, ORB + retest, sweep de Londres, opening drive, VWAP pullback, rango intradía, Asia→Europa, sweep + MSS y Setup 10 (sweep de liquidez + Fibonacci + MSS).", Order = 14, GroupName = "16. Apertura")]
        public bool MostrarPatrones { get; set; }

        /// <summary>
        /// Time cut-off kept as free text, like AperturaHasta, with no format check in this file.
        /// </summary>
        [Display(Name = "Patrones 1, 2 y 4: buscar hasta (hora NY)", Order = 15, GroupName = "16. Apertura")]
        public string PatronesNyHasta { get; set; }

        #endregion

        #region Memoria del panel (9)

        /// <summary>
        /// Hidden from the grid but not XmlIgnore'd, so the panel offset is kept with saved
        /// settings.
        /// </summary>
        [Browsable(false)]
        public int PanelOffsetX { get; set; }

        [Browsable(false)]
        public int PanelOffsetY { get; set; }

        /// <summary>
        /// Hidden and saved like the offsets, so the minimized state is kept with the other
        /// settings.
        /// </summary>
        [Browsable(false)]
        public bool PanelMinimizado { get; set; }

        #endregion

        #region Propiedades y apariencia

        /// <summary>
        /// Assigns a starting value to every style property: the volume profile, hot zone, POC and
        /// value area, levels, structure, opening, patterns, train, panel and map. Brushes are
        /// built either by ColorUtil.MakeBrush from three float components between 0 and 1, or
        /// taken from the WPF Brushes palette. It does not set the colours of group "11. Panel",
        /// the alert settings or the other behaviour switches.
        /// </summary>
        private void StyleDefaults()
        {
            // Perfil de volumen
            PerfilColor = ColorUtil.MakeBrush(0.55f, 0.63f, 0.74f);
            // 100 sits inside the grid range of 0 to 300 declared for PerfilOpacidad.
            PerfilOpacidad = 100;
            PerfilContornoColor = ColorUtil.MakeBrush(0.70f, 0.76f, 0.85f);
            // 1.0 lies within the declared 0.5 to 6.0 width range.
            PerfilContornoGrosor = 1.0;
            // Buy and sell flow use the same components as TrenAlcistaColor, PanelAlcistaColor and
            // MapaAlcistaColor, and likewise for the sell side, so the green and red match across
            // views. Each one is still a separate property.
            FlujoCompraColor = ColorUtil.MakeBrush(0.16f, 0.78f, 0.44f);
            FlujoVentaColor = ColorUtil.MakeBrush(0.93f, 0.30f, 0.30f);
            MostrarFlujoPerfil = true;
            MostrarLvn = true;
            MostrarLeyendaPerfil = true;
            PerfilTextoPct = 100;

            // Zona caliente
            ZonaCalienteColor = ColorUtil.MakeBrush(1.00f, 0.62f, 0.15f);
            ZonaCalienteOpacidad = 100;
            ZonaCalienteBordeColor = ColorUtil.MakeBrush(1.00f, 0.55f, 0.15f);
            // 1.6 lies within the 0.5 to 8.0 range of ZonaCalienteGrosor.
            ZonaCalienteGrosor = 1.6;
            ZonaCalienteEstilo = DashStyleHelper.Solid;
            // Perfil is the default shape, so by default the zone is drawn on the profile bars
            // rather than as a full-width band.
            ZonaCalienteForma = MpZonaCalienteForma.Perfil;
            ZonaCalienteEtiqueta = true;
            ZonaCalienteTextoColor = ColorUtil.MakeBrush(1.00f, 0.60f, 0.20f);
            ZonaCalienteTextoPct = 100;
            MostrarZonaSecundaria = true;
            ZonaSecundariaColor = ColorUtil.MakeBrush(1.00f, 0.72f, 0.30f);
            // 100 is the top of the 0 to 100 range of this opacity, unlike the fill opacity, which
            // allows up to 300.
            ZonaCalienteBordeOpacidad = 100;
            ZonaSecundariaEtiqueta = true;

            // POC y área de valor
            PocColor = ColorUtil.MakeBrush(0.10f, 0.85f, 1.00f);
            PocAproxColor = ColorUtil.MakeBrush(0.55f, 0.78f, 0.88f);
            // The POC line is solid at width 2.0. The approximate POC uses a dash so the two can
            // be told apart.
            PocGrosor = 2.0;
            PocEstilo = DashStyleHelper.Solid;
            PocAproxEstilo = DashStyleHelper.Dash;
            MostrarEtiquetaPoc = true;
            PocTextoPct = 100;
            VaColor = ColorUtil.MakeBrush(0.62f, 0.70f, 0.85f);
            VaGrosor = 1.0;
            VaEstilo = DashStyleHelper.Dot;
            VaRellenoOpacidad = 100;

            // Niveles
            Poc2Color = ColorUtil.MakeBrush(0.40f, 0.85f, 0.98f);
            // Named Brushes come from System.Windows.Media.Brushes, which returns shared frozen
            // instances.
            VwapEtiquetaColor = Brushes.Gold;
            MostrarEtiquetaVwap = true;
            RutaVwapColor = Brushes.DeepSkyBlue;
            RutaBloqueadaColor = Brushes.Orange;
            MostrarRutaVwap = true;

            // Panel y mapa
            ColorAlcista = Brushes.MediumSeaGreen;
            ColorBajista = Brushes.IndianRed;
            ColorNeutro = Brushes.Gray;
            ColorNeutroTenue = Brushes.DimGray;
            EstructuraNivelColor = Brushes.Orange;
            // Structure level, range, patterns and confirmation use dot or dash styles, with width
            // 1.
            EstructuraNivelEstilo = DashStyleHelper.Dot;
            EstructuraNivelGrosor = 1;
            RangoColor = Brushes.WhiteSmoke;
            RangoEstilo = DashStyleHelper.Dash;
            RangoGrosor = 1;
            AperturaColor = Brushes.DeepSkyBlue;
            AperturaEstilo = DashStyleHelper.Solid;
            AperturaGrosor = 2;
            AperturaCajaColor = Brushes.SteelBlue;
            // Opacity values of 8 and 18 here, against 100 for the profile and hot zone, keep the
            // opening box, overextension and preparation zone faint.
            AperturaCajaOpacidad = 8;
            PatronNeutroColor = Brushes.Goldenrod;
            PatronEstilo = DashStyleHelper.Dash;
            PatronGrosor = 1;
            Rango5Color = Brushes.SlateBlue;
            Rango5Estilo = DashStyleHelper.Dot;
            SobreextensionColor = Brushes.Gold;
            SobreextensionOpacidad = 8;
            MostrarSobreextension = true;
            ZonaPreparacionOpacidad = 18;
            MostrarZonaPreparacion = true;
            ConfirmacionColor = Brushes.DeepSkyBlue;
            ConfirmacionEstilo = DashStyleHelper.Dash;
            ConfirmacionGrosor = 1;
            MostrarConfirmacion = true;
            InvalidacionColor = Brushes.Red;
            InvalidacionEstilo = DashStyleHelper.Dot;
            InvalidacionGrosor = 1;
            EntradaEstilo = DashStyleHelper.Solid;
            EntradaGrosor = 1;
            RetesteoColor = Brushes.Orange;
            AvisoColor = Brushes.Orange;
            AtencionColor = Brushes.Gold;
            InfoColor = Brushes.DeepSkyBlue;
            EtiquetasTextoPct = 100;
            // The train colours reuse the bullish, bearish and wait components of the panel, so
            // matching states share a hue.
            TrenAlcistaColor = ColorUtil.MakeBrush(0.16f, 0.78f, 0.44f);
            TrenBajistaColor = ColorUtil.MakeBrush(0.93f, 0.30f, 0.30f);
            TrenCompresionColor = ColorUtil.MakeBrush(0.97f, 0.77f, 0.20f);
            TrenLateralColor = ColorUtil.MakeBrush(0.60f, 0.60f, 0.60f);
            TrenBordeGrosor = 1.0;
            TrenBordeEstilo = DashStyleHelper.Solid;
            TrenProvisionalColor = ColorUtil.MakeBrush(0.25f, 0.60f, 0.98f);
            MostrarEtiquetasTren = true;
            TrenNivelEstilo = DashStyleHelper.Dash;
            TrenNivelGrosor = 1;
            // The panel and the map use identical background and text components.
            PanelFondoColor = ColorUtil.MakeBrush(0.07f, 0.08f, 0.10f);
            PanelTarjetaColor = ColorUtil.MakeBrush(0.13f, 0.14f, 0.17f);
            PanelTextoColor = ColorUtil.MakeBrush(0.95f, 0.96f, 0.97f);
            PanelTextoSecundarioColor = ColorUtil.MakeBrush(0.62f, 0.65f, 0.70f);
            PanelAlcistaColor = ColorUtil.MakeBrush(0.16f, 0.78f, 0.44f);
            PanelBajistaColor = ColorUtil.MakeBrush(0.93f, 0.30f, 0.30f);
            PanelEsperarColor = ColorUtil.MakeBrush(0.97f, 0.77f, 0.20f);
            PanelAcentoColor = ColorUtil.MakeBrush(0.25f, 0.60f, 0.98f);
            PanelNaranjaColor = ColorUtil.MakeBrush(0.98f, 0.55f, 0.18f);
            MapaFondoColor = ColorUtil.MakeBrush(0.07f, 0.08f, 0.10f);
            MapaTextoColor = ColorUtil.MakeBrush(0.95f, 0.96f, 0.97f);
            MapaAlcistaColor = ColorUtil.MakeBrush(0.16f, 0.78f, 0.44f);
            MapaBajistaColor = ColorUtil.MakeBrush(0.93f, 0.30f, 0.30f);
            MapaNeutroColor = ColorUtil.MakeBrush(0.97f, 0.77f, 0.20f);
            MapaTextoPct = 100;
            // The map starts in the lower-left corner.
            MapaPosicion = MpMapaPosicion.AbajoIzquierda;
            CapaAnalisis = true;
            CapaEtiquetas = true;
            // The panel starts unpinned.
            FijarPanel = false;
        }

        #region Perfil de volumen y flujo (7)

        /// <summary>
        /// Opens group "30. Estilo · Perfil de volumen". Its string twin saves the colour.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Perfil: color", Order = 1, GroupName = "30. Estilo · Perfil de volumen")]
        public Brush PerfilColor { get; set; }

        [Browsable(false)]
        public string PerfilColorSerializable
        {
            get { return Serialize.BrushToString(PerfilColor); }
            set { PerfilColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Grid range 0 to 300 %.
        /// </summary>
        [Range(0, 300)]
        [Display(Name = "Perfil: opacidad (%)", Order = 2, GroupName = "30. Estilo · Perfil de volumen")]
        public int PerfilOpacidad { get; set; }

        [XmlIgnore]
        [Display(Name = "Perfil: color del contorno", Order = 3, GroupName = "30. Estilo · Perfil de volumen")]
        public Brush PerfilContornoColor { get; set; }

        [Browsable(false)]
        public string PerfilContornoColorSerializable
        {
            get { return Serialize.BrushToString(PerfilContornoColor); }
            set { PerfilContornoColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// A double with grid range 0.5 to 6.0. The auto-property itself accepts any value.
        /// </summary>
        [Range(0.5, 6.0)]
        [Display(Name = "Perfil: grosor del contorno", Order = 4, GroupName = "30. Estilo · Perfil de volumen")]
        public double PerfilContornoGrosor { get; set; }

        /// <summary>
        /// A switch for the buy/sell strip, whose colours follow at Orders 6 and 7.
        /// </summary>
        [Display(Name = "Perfil: tira compra/venta real", Order = 5, GroupName = "30. Estilo · Perfil de volumen")]
        public bool MostrarFlujoPerfil { get; set; }

        [XmlIgnore]
        [Display(Name = "Perfil: color compra", Order = 6, GroupName = "30. Estilo · Perfil de volumen")]
        public Brush FlujoCompraColor { get; set; }

        [Browsable(false)]
        public string FlujoCompraColorSerializable
        {
            get { return Serialize.BrushToString(FlujoCompraColor); }
            set { FlujoCompraColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Perfil: color venta", Order = 7, GroupName = "30. Estilo · Perfil de volumen")]
        public Brush FlujoVentaColor { get; set; }

        [Browsable(false)]
        public string FlujoVentaColorSerializable
        {
            get { return Serialize.BrushToString(FlujoVentaColor); }
            set { FlujoVentaColor = Serialize.StringToBrush(value); }
        }

        [Display(Name = "Perfil: rótulo LVN", Order = 8, GroupName = "30. Estilo · Perfil de volumen")]
        public bool MostrarLvn { get; set; }

        [Display(Name = "Perfil: leyenda inferior", Order = 9, GroupName = "30. Estilo · Perfil de volumen")]
        public bool MostrarLeyendaPerfil { get; set; }

        /// <summary>
        /// Grid range 50 to 250 %, with 100 set by StyleDefaults.
        /// </summary>
        [Range(50, 250)]
        [Display(Name = "Perfil: tamaño de texto (%)", Order = 10, GroupName = "30. Estilo · Perfil de volumen")]
        public int PerfilTextoPct { get; set; }

        #endregion

        #region Zona caliente (12)

        /// <summary>
        /// Its Description points to MostrarZonaCaliente as the visibility switch and names both
        /// the profile bars and the band as places this colour is used.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Zona caliente: color", Description = "Color del núcleo de volumen alrededor del POC (barras del perfil y franja). ON/OFF: 'Zona caliente: visible'.", Order = 3, GroupName = "30. Estilo · Zona caliente")]
        public Brush ZonaCalienteColor { get; set; }

        [Browsable(false)]
        public string ZonaCalienteColorSerializable
        {
            get { return Serialize.BrushToString(ZonaCalienteColor); }
            set { ZonaCalienteColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Grid range 0 to 300 %, the same range as the profile opacity.
        /// </summary>
        [Range(0, 300)]
        [Display(Name = "Zona caliente: opacidad (%)", Order = 4, GroupName = "30. Estilo · Zona caliente")]
        public int ZonaCalienteOpacidad { get; set; }

        [XmlIgnore]
        [Display(Name = "Zona caliente: color del borde", Order = 5, GroupName = "30. Estilo · Zona caliente")]
        public Brush ZonaCalienteBordeColor { get; set; }

        [Browsable(false)]
        public string ZonaCalienteBordeColorSerializable
        {
            get { return Serialize.BrushToString(ZonaCalienteBordeColor); }
            set { ZonaCalienteBordeColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Grid range 0.5 to 8.0, slightly wider than the profile outline.
        /// </summary>
        [Range(0.5, 8.0)]
        [Display(Name = "Zona caliente: grosor del borde", Order = 6, GroupName = "30. Estilo · Zona caliente")]
        public double ZonaCalienteGrosor { get; set; }

        [Display(Name = "Zona caliente: tipo de línea del borde", Order = 7, GroupName = "30. Estilo · Zona caliente")]
        public DashStyleHelper ZonaCalienteEstilo { get; set; }

        /// <summary>
        /// Its Description says the three shapes are Perfil, Franja, and PerfilYFranja for both.
        /// </summary>
        [Display(Name = "Zona caliente: forma", Description = "Perfil: las barras del perfil en naranja (como siempre) · Franja: banda horizontal a todo el ancho · PerfilYFranja: las dos.", Order = 2, GroupName = "30. Estilo · Zona caliente")]
        public MpZonaCalienteForma ZonaCalienteForma { get; set; }

        [Display(Name = "Zona caliente: etiqueta visible", Order = 9, GroupName = "30. Estilo · Zona caliente")]
        public bool ZonaCalienteEtiqueta { get; set; }

        [XmlIgnore]
        [Display(Name = "Zona caliente: color de la etiqueta", Order = 10, GroupName = "30. Estilo · Zona caliente")]
        public Brush ZonaCalienteTextoColor { get; set; }

        [Browsable(false)]
        public string ZonaCalienteTextoColorSerializable
        {
            get { return Serialize.BrushToString(ZonaCalienteTextoColor); }
            set { ZonaCalienteTextoColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Grid range 50 to 250 %.
        /// </summary>
        [Range(50, 250)]
        [Display(Name = "Zona caliente: tamaño de la etiqueta (%)", Order = 11, GroupName = "30. Estilo · Zona caliente")]
        public int ZonaCalienteTextoPct { get; set; }

        [Display(Name = "Zona secundaria: mostrar", Order = 12, GroupName = "30. Estilo · Zona caliente")]
        public bool MostrarZonaSecundaria { get; set; }

        /// <summary>
        /// Its string twin below saves it. StyleDefaults gives it a lighter orange than the main
        /// zone.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Zona secundaria: color", Order = 13, GroupName = "30. Estilo · Zona caliente")]
        public Brush ZonaSecundariaColor { get; set; }

        [Browsable(false)]
        public string ZonaSecundariaColorSerializable
        {
            get { return Serialize.BrushToString(ZonaSecundariaColor); }
            set { ZonaSecundariaColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Order 8 puts this between the border style at 7 and the label switch at 9, although it
        /// is declared later.
        /// </summary>
        [Range(0, 100)]
        [Display(Name = "Zona caliente: opacidad del borde (%)", Order = 8, GroupName = "30. Estilo · Zona caliente")]
        public int ZonaCalienteBordeOpacidad { get; set; }

        [Display(Name = "Zona secundaria: etiqueta visible", Order = 14, GroupName = "30. Estilo · Zona caliente")]
        public bool ZonaSecundariaEtiqueta { get; set; }
        #endregion

        #region POC y área de valor (5)

        /// <summary>
        /// Opens group "31. Estilo · POC y área de valor", saved through PocColorSerializable.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "POC: color", Order = 1, GroupName = "31. Estilo · POC y área de valor")]
        public Brush PocColor { get; set; }

        [Browsable(false)]
        public string PocColorSerializable
        {
            get { return Serialize.BrushToString(PocColor); }
            set { PocColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// The approximate POC colour, saved through its own string twin. Defaults to a muted blue
        /// next to the cyan of PocColor.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "POC aprox.: color", Order = 2, GroupName = "31. Estilo · POC y área de valor")]
        public Brush PocAproxColor { get; set; }

        [Browsable(false)]
        public string PocAproxColorSerializable
        {
            get { return Serialize.BrushToString(PocAproxColor); }
            set { PocAproxColor = Serialize.StringToBrush(value); }
        }
        #endregion
        #endregion
    }
}
