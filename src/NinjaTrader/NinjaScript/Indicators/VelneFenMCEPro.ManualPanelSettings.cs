/*
 * Declares the user-editable settings for the trading panel, account safety, FVG and
 * institutional-zone styling, and the summary boxes, and builds the rows of the IZE / FVG / zones
 * box. Each setting is an auto-property whose Display attribute places it by group and order in
 * the property grid. Each Brush setting is paired with a hidden string property that carries it
 * through XML. IzeRows reads izeInfo.Report and fvgBook and turns them into header and body B7Row
 * entries, the List<B7Row> form that DrawBlock renders.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using SharpDX;
using SharpDX.DirectWrite;
using VelneFenLib.MCEPro;
using App.Protection;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro
    {
        [Display(Name = "Panel de operativa", Description = "Acoplado (por defecto, recomendado) = columna propia a la DERECHA del gráfico, donde va el Chart Trader de NinjaTrader; funciona con el Chart Trader oculto o cerrado y no tapa el gráfico. Ventana = el MISMO panel (cuenta, instrumento, cantidad, tipo, COMPRAR / VENDER / PROMEDIAR…) en una ventana propia ligada a ESTE gráfico, movible a otro monitor; mismas órdenes por el mismo camino; cerrarla solo la oculta («⧉ OPERATIVA» en la barra la vuelve a abrir). Flotante = el panel de la beta 6 encima del gráfico.", GroupName = "00. Herramienta MCE", Order = 7)]
        public MpPanelModo PanelModo { get; set; }

        /// <summary>
        /// The Range attribute keeps the value within 240–560 px. Per its Description, this sets
        /// only the starting width.
        /// </summary>
        [Range(240, 560)]
        [Display(Name = "Panel acoplado: ancho inicial (px)", Description = "Después se cambia arrastrando el borde izquierdo del panel y se recuerda por gráfico. Nunca más de la mitad de la ventana.", GroupName = "00. Herramienta MCE", Order = 8)]
        public int PanelAcopladoAncho { get; set; }

        /// <summary>
        /// Stored as one raw string. Splitting on ';' and the trailing '*' prefix rule belong to
        /// whatever reads it; this property holds the text as typed.
        /// </summary>
        [Display(Name = "Cuentas: forzar clase REAL (nombres)", Description = "Lista separada por ';' (un '*' final = empieza por). Esas cuentas se tratan como REAL (rojo + DOBLE CONFIRMACIÓN). Sirve para probar la doble confirmación en Sim (p. ej. Sim102). Solo puede hacer la clase MÁS estricta.", GroupName = "20. Operativa · seguridad", Order = 10)]
        public string CuentasForzarReal { get; set; }

        [Display(Name = "Cuentas: forzar clase EVAL / FONDEO (nombres)", Description = "Igual que la anterior para cuentas de evaluación / fondeo (naranja + DOBLE CONFIRMACIÓN). Sin esta lista se reconocen por el nombre (APEX, PA-, TPT, TOPSTEP, EVAL, FUNDED…).", GroupName = "20. Operativa · seguridad", Order = 11)]
        public string CuentasForzarEval { get; set; }

        /// <summary>
        /// The confirmation window is bounded to 3–15 seconds.
        /// </summary>
        [Range(3, 15)]
        [Display(Name = "Doble confirmación: caduca a los (s)", Description = "Cuentas que NO son de simulación: tras pulsar el envío aparece «Cuenta REAL …: confirmar envío»; si no se confirma en este tiempo, no se envía nada.", GroupName = "20. Operativa · seguridad", Order = 12)]
        public int DobleConfirmacionSeg { get; set; }

        [Display(Name="FVG: visibles", GroupName="41. Estilo · FVG", Order=1)] public bool FvgVisible { get; set; }
        [Display(Name="FVG 1M", GroupName="41. Estilo · FVG", Order=2)] public bool Fvg1M { get; set; }
        [Display(Name="FVG 5M", Description="Construidos con las velas de 1 minuto (no hace falta otra serie). En gráficos de más de 5 min no se dibujan.", GroupName="41. Estilo · FVG", Order=3)] public bool Fvg5M { get; set; }
        [Display(Name="FVG 15M", Description="Contexto: se dibujan con más protagonismo (borde más grueso, etiqueta en negrita) y se proyectan sobre el 1M.", GroupName="41. Estilo · FVG", Order=4)] public bool Fvg15M { get; set; }
        [Display(Name="SOLO FVG RELEVANTES", Description="Solo los FRESH / TOUCH_1 cercanos al precio, los estructurales de 15M y los relacionados con una oportunidad actual (cartera América, A+). Oculta los consumidos.", GroupName="41. Estilo · FVG", Order=5)] public bool FvgSoloRelevantes { get; set; }
        /// <summary>
        /// Bounded to 1–50. The unit is the 1-minute ATR, so the allowed distance grows and shrinks
        /// with that ATR instead of being a fixed price offset.
        /// </summary>
        [Display(Name="Relevantes: distancia máx. (ATR 1M)", GroupName="41. Estilo · FVG", Order=6)] [Range(1, 50)]
        public double FvgRelevantesAtr { get; set; }
        [Display(Name="Solo FVG con desplazamiento", Description="true (como el laboratorio, src/39c) = la vela central debe ser fuerte (cuerpo ≥ 60 % y rango ≥ 1 ATR).", GroupName="41. Estilo · FVG", Order=7)] public bool FvgSoloDesplazamiento { get; set; }
        /// <summary>
        /// Bounded to 1–400 ticks.
        /// </summary>
        [Display(Name="Tamaño mínimo (ticks)", GroupName="41. Estilo · FVG", Order=8)] [Range(1, 400)] public int FvgMinTicks { get; set; }
        /// <summary>
        /// A percentage of the gap, 10–90. For example, at 50 a 20-point gap reaches the threshold
        /// 10 points in, at its midpoint.
        /// </summary>
        [Display(Name="MITIGADO a partir de (%)", Description="Penetración del hueco a partir de la cual pasa de TOUCH_1 a MITIGADO (50 = el punto medio).", GroupName="41. Estilo · FVG", Order=9)] [Range(10, 90)]
        public int FvgMitigadoPct { get; set; }

        /// <summary>
        /// WPF Brush values are marked XmlIgnore because the XML serializer cannot store them. The
        /// hidden ...Serializable string beside each one carries the colour through
        /// Serialize.BrushToString and Serialize.StringToBrush.
        /// </summary>
        [Display(Name="Color alcista", GroupName="41. Estilo · FVG", Order=11)] [XmlIgnore] public System.Windows.Media.Brush FvgAlcistaColor { get; set; }
        /// <summary>
        /// Saved values are matched by this property's name, so renaming it drops stored colours.
        /// Browsable(false) keeps it out of the grid.
        /// </summary>
        [Browsable(false)] public string FvgAlcistaColorSerializable { get { return Serialize.BrushToString(FvgAlcistaColor); } set { FvgAlcistaColor = Serialize.StringToBrush(value); } }
        [Display(Name="Color bajista", GroupName="41. Estilo · FVG", Order=12)] [XmlIgnore] public System.Windows.Media.Brush FvgBajistaColor { get; set; }
        [Browsable(false)] public string FvgBajistaColorSerializable { get { return Serialize.BrushToString(FvgBajistaColor); } set { FvgBajistaColor = Serialize.StringToBrush(value); } }
        /// <summary>
        /// Active gaps allow 2–80 % opacity and consumed gaps 0–60 %, so only consumed gaps can be
        /// made fully transparent.
        /// </summary>
        [Range(2, 80)] [Display(Name="Opacidad FRESH / TOUCH_1 (%)", GroupName="41. Estilo · FVG", Order=13)] public int FvgOpacidad { get; set; }
        [Range(0, 60)] [Display(Name="Opacidad RELLENO / INVALIDADO (%)", GroupName="41. Estilo · FVG", Order=14)] public int FvgConsumidoOpacidad { get; set; }
        /// <summary>
        /// Bounded to 0–6, so a borderless gap is allowed.
        /// </summary>
        [Range(0, 6)] [Display(Name="Borde: grosor", GroupName="41. Estilo · FVG", Order=15)] public double FvgBordeGrosor { get; set; }
        [Display(Name="Borde: tipo de línea", Description="Los consumidos se dibujan siempre discontinuos.", GroupName="41. Estilo · FVG", Order=16)] public DashStyleHelper FvgBordeEstilo { get; set; }
        [Range(0, 6)] [Display(Name="15M: grosor extra del borde", GroupName="41. Estilo · FVG", Order=17)] public double FvgEnfasis15 { get; set; }
        [Display(Name="Punto medio: visible", GroupName="41. Estilo · FVG", Order=18)] public bool FvgLineaMedia { get; set; }
        [Display(Name="Punto medio: tipo de línea", GroupName="41. Estilo · FVG", Order=19)] public DashStyleHelper FvgLineaMediaEstilo { get; set; }
        [Display(Name="Etiquetas (FVG 15M ▲ FRESH…)", GroupName="41. Estilo · FVG", Order=20)] public bool FvgEtiquetas { get; set; }
        [Range(50, 250)] [Display(Name="Etiquetas: tamaño (%)", GroupName="41. Estilo · FVG", Order=21)] public int FvgTextoPct { get; set; }
        [Display(Name="TOUCH_1 → sweep / reacción / MSS / BOS / confirmación en el gráfico", Description="Marcas T1 · S · R · D · MSS/BOS · ✓ unidas al FVG que tocó el precio.", GroupName="41. Estilo · FVG", Order=22)] public bool FvgEventos { get; set; }
        /// <summary>
        /// Bounded to 1–40 per timeframe.
        /// </summary>
        [Range(1, 40)] [Display(Name="Máximo dibujado por temporalidad", Description="Los más cercanos al precio primero (rendimiento y gráfico limpio).", GroupName="41. Estilo · FVG", Order=23)] public int FvgMaxPorTf { get; set; }
        [Display(Name="Ver los consumidos (apagados) hasta que se purgan", GroupName="41. Estilo · FVG", Order=24)] public bool FvgVerConsumidos { get; set; }
        [Display(Name="Zonas institucionales: visibles", GroupName="42. Estilo · Zonas institucionales", Order=1)] public bool ZonasVisibles { get; set; }
        /// <summary>
        /// MpZonaNota sets the lowest grade drawn. Per the Description, A, B and C select
        /// progressively wider sets.
        /// </summary>
        [Display(Name="Nota mínima dibujada", Description="A = solo las A · B = A y B · C = todas.", GroupName="42. Estilo · Zonas institucionales", Order=2)] public MpZonaNota ZonasNotaMinima { get; set; }
        /// <summary>
        /// Uses the same Brush/string pairing as the FVG colours above.
        /// </summary>
        [Display(Name="Color LONG", GroupName="42. Estilo · Zonas institucionales", Order=3)][XmlIgnore] public System.Windows.Media.Brush ZonaLongColor { get; set; }
        [Browsable(false)] public string ZonaLongColorSerializable { get { return Serialize.BrushToString(ZonaLongColor); } set { ZonaLongColor = Serialize.StringToBrush(value); } }
        [Display(Name="Color SHORT", GroupName="42. Estilo · Zonas institucionales", Order=4)][XmlIgnore] public System.Windows.Media.Brush ZonaShortColor { get; set; }
        [Browsable(false)] public string ZonaShortColorSerializable { get { return Serialize.BrushToString(ZonaShortColor); } set { ZonaShortColor = Serialize.StringToBrush(value); } }
        /// <summary>
        /// Each grade has its own opacity (0–80 %) and border thickness (0–8).
        /// </summary>
        [Display(Name="Zona A: opacidad (%)", GroupName="42. Estilo · Zonas institucionales", Order=5)] [Range(0, 80)] public int ZonaAOpacidad { get; set; }
        [Range(0, 80)] [Display(Name="Zona B: opacidad (%)", GroupName="42. Estilo · Zonas institucionales", Order=6)] public int ZonaBOpacidad { get; set; }
        [Range(0, 80)] [Display(Name="Zona C: opacidad (%)", GroupName="42. Estilo · Zonas institucionales", Order=7)] public int ZonaCOpacidad { get; set; }
        [Range(0, 8)] [Display(Name="Zona A: grosor del borde", GroupName="42. Estilo · Zonas institucionales", Order=8)] public double ZonaAGrosor { get; set; }
        [Display(Name="Zona B: grosor del borde", GroupName="42. Estilo · Zonas institucionales", Order=9)] [Range(0, 8)] public double ZonaBGrosor { get; set; }
        [Range(0, 8)] [Display(Name="Zona C: grosor del borde", GroupName="42. Estilo · Zonas institucionales", Order=10)] public double ZonaCGrosor { get; set; }
        [Display(Name="Zonas B / C: tipo de línea", Description="Las A van siempre con borde continuo.", GroupName="42. Estilo · Zonas institucionales", Order=11)] public DashStyleHelper ZonaEstilo { get; set; }
        [Display(Name="Etiquetas (ZONA INST. A · 15M ▲…)", GroupName="42. Estilo · Zonas institucionales", Order=12)] public bool ZonasEtiquetas { get; set; }
        [Display(Name="Etiquetas: tamaño (%)", GroupName="42. Estilo · Zonas institucionales", Order=13)] [Range(50, 250)] public int ZonaTextoPct { get; set; }
        /// <summary>
        /// Bounded to 1–30 zones.
        /// </summary>
        [Range(1, 30)] [Display(Name="Máximo de zonas dibujadas", GroupName="42. Estilo · Zonas institucionales", Order=14)] public int ZonasMax { get; set; }
        [Display(Name="Distintivo A+ (FVG + zona A + estructura + liquidez + confluencia)", GroupName="42. Estilo · Zonas institucionales", Order=15)] public bool ZonaAPlusVisible { get; set; }

        [Display(Name="Cuadro 1 · CARTERA AMÉRICA", Description="OS1 · Setup 7 · P1 Segundo Retest · S4 Segundo Retest · P4 SHORT con INACTIVA / VIGILANDO / FORMÁNDOSE / CONFIRMADA / BLOQUEADA / FINALIZADA. Solo lectura.", GroupName="43. Cartera América / IZE", Order=1)]
        public bool CarteraVisible { get; set; }

        [Display(Name="Cuadro 2 · IZE / FVG / ZONAS INSTITUCIONALES", Description="IZE_PRO informativo (nunca ejecuta), FVG estructurales, TOUCH_1 → reacción → MSS/BOS → confirmación y zonas A/B.", GroupName="43. Cartera América / IZE", Order=2)]
        public bool IzeFvgVisible { get; set; }

        /// <summary>
        /// Bounded to 60–200 %.
        /// </summary>
        [Range(60, 200)]
        [Display(Name="Cuadros: tamaño de texto (%)", GroupName="43. Cartera América / IZE", Order=3)]
        public int CuadrosTextoPct { get; set; }

        /// <summary>
        /// Bounded to 30–100. DrawBlock also floors its background alpha at 0.3, so both lower
        /// limits agree.
        /// </summary>
        [Range(30, 100)]
        [Display(Name="Cuadros: opacidad del fondo (%)", GroupName="43. Cartera América / IZE", Order=4)]
        public int CuadrosOpacidad { get; set; }

        [Display(Name="Reabrir los cuadros cerrados al cargar", Description="Los cuadros cerrados con × no vuelven a salir solos. true = al cargar se abren todos (y se guarda). También desde CUADROS en el panel.", GroupName="43. Cartera América / IZE", Order=5)]
        public bool ReabrirCuadros { get; set; }

        /// <summary>
        /// Bounded to 1–3 sessions.
        /// </summary>
        [Range(1, 3)]
        [Display(Name="IZE: edad máxima de la zona (sesiones)", GroupName="43. Cartera América / IZE", Order=6)]
        public int IzeMaxSesiones { get; set; }

        /// <summary>
        /// Builds three sections in a fixed order: the IZE report, at most one extending FVG per
        /// timeframe, then graded zones. Each section opens with a Head row. An empty FVG or zone
        /// section gets a placeholder row, so no header is left without a body.
        /// </summary>
        private List<B7Row> IzeRows()
        {
            var rows = new List<B7Row>();
            var r = izeInfo.Report;
            // The warning colour is muted when WarningText equals a fixed resource text. Otherwise
            // it is green for ZoneKind > 0 and red for zero or negative.
            rows.Add(new B7Row { LeftText = StringResources.bHj(), LeftColors = CBlue, RightText = r.WarningText, RightColors = r.WarningText == StringResources.amr() ? CMuted : (r.ZoneKind > 0 ? CGreen : CRed), Bold = true, Head = true });
            // The headline is coloured by ZoneKind only while the report is active; an inactive
            // report stays muted.
            rows.Add(Row(StringResources.bHK(), CMuted, r.Headline, r.IsActive ? (r.ZoneKind > 0 ? CGreen : CRed) : CMuted, false));
            // Status, advice and alert rows appear only for an active report. An inactive one
            // yields just the header, the headline and the optional footer.
            if (r.IsActive)
            {
                rows.Add(Row(StringResources.bHk(), CMuted, r.Status + StringResources.a() + r.Detail, CWhite, false));
                rows.Add(Row(StringResources.bHL(), CMuted, r.Advice + StringResources.a() + r.Note, CWhite, false));
                rows.Add(Row(StringResources.bHl(), CMuted, r.Alert, CWhite, false));
            }
            // FooterText must be non-null. An empty footer adds no row.
            if (r.FooterText.Length > 0) rows.Add(Row(StringResources.bHM(), CMuted, r.FooterText, CYellow, false));

            // The header counts come from CountExtendingGaps called with 1, 5 and 15 in that
            // order, while the detail rows below run 15, 5, 1.
            rows.Add(new B7Row { LeftText = StringResources.bHm(), LeftColors = CBlue, RightText = StringResources.bHN() + fvgBook.CountExtendingGaps(1) + StringResources.bHn() + fvgBook.CountExtendingGaps(5) + StringResources.bHO() + fvgBook.CountExtendingGaps(15), RightColors = CMuted, Bold = true, Head = true });
            int shown = 0;
            // The 15 row comes first, and it is the only one drawn bold (tf == 15).
            foreach (int tf in new[] { 15, 5, 1 })
            {
                FairValueGap sel = null;
                // Picks the extending gap whose BarIndex equals tf and whose Score is lowest. The
                // comparison is strict, so ties keep the earliest in Gaps order. For example,
                // scores 2.4, 1.1, 1.1 select the first 1.1.
                foreach (var z in fvgBook.Gaps)
                    if (z.BarIndex == tf && z.Extending && (sel == null || z.Score < sel.Score)) sel = z;
                // A timeframe with no match adds no row and does not raise shown.
                if (sel == null) continue;
                shown++;
                var pb = sel.DescribeConfluences();
                // The left text holds the timeframe, a direction marker, bottom–top and mid, in
                // green for Direction > 0 and red otherwise. The right text holds the state, a
                // stale marker and the score, in gold when stale.
                rows.Add(Row(FvgDetector.FormatTimeframe(tf) + (sel.Direction > 0 ? StringResources.bHg() : StringResources.bHG()) + FormatNumber(sel.Bottom) + StringResources.dr() + FormatNumber(sel.Top) + StringResources.bHo() + FormatNumber(sel.Mid) + StringResources.aN(), sel.Direction > 0 ? CGreen : CRed, sel.StateName + (sel.IsStale ? StringResources.bHH() : StringResources.B()) + StringResources.HS() + FormatNumber(sel.Score) + StringResources.Hf(), sel.IsStale ? CGold : CWhite, tf == 15));
                // Confluences go on a separate muted sub-row, and only when DescribeConfluences
                // returns text.
                if (pb.Length > 0) rows.Add(Row(StringResources.bHP() + pb, CMuted, StringResources.B(), null, false));
            }
            if (shown == 0) rows.Add(Row(StringResources.bHp(), CMuted, StringResources.B(), null, false));

            // The latest formed gap, if any, gets a trace row. It shows LastTouch formatted with
            // the invariant culture, one marker for each set flag (filled, pinned, expired,
            // locked) and StructText when present. Locked turns the row green.
            var t = fvgBook.FindLatestFormedGap();
            if (t != null)
                rows.Add(Row(StringResources.bHs() + FvgDetector.FormatTimeframe(t.BarIndex) + (t.Direction > 0 ? StringResources.Nt() : StringResources.NT()), CMuted, StringResources.bHQ() + t.LastTouch.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + (t.IsFilled ? StringResources.bHq() : StringResources.B()) + (t.IsPinned ? StringResources.bHR() : StringResources.B()) + (t.IsExpired ? StringResources.bHr() : StringResources.B()) + (t.StructText.Length > 0 ? StringResources.Ee() + t.StructText : StringResources.B()) + (t.IsLocked ? StringResources.bHS() : StringResources.B()), t.IsLocked ? CGreen : CWhite, false));
            rows.Add(new B7Row { LeftText = StringResources.zH(), LeftColors = CBlue, RightText = StringResources.B(), Bold = true, Head = true });
            // Zones come from SelectZones with 'B' and 3. Each row shows grade, the timeframe
            // taken from Sequence, direction and bottom–top, in gold and bold for grade A and
            // white otherwise. The muted right side holds state, label, a fresh marker and the
            // factor text.
            var zs = fvgBook.SelectZones('B', 3);
            foreach (var z in zs)
                rows.Add(Row(z.Grade + StringResources.a() + FvgDetector.FormatTimeframe(z.Sequence) + (z.Direction > 0 ? StringResources.bHt() : StringResources.bHT()) + FormatNumber(z.Bottom) + StringResources.dr() + FormatNumber(z.Top), z.Grade == 'A' ? CGold : CWhite, z.StateName + (z.Label.Length > 0 ? StringResources.a() + z.Label : StringResources.B()) + (z.IsFresh ? StringResources.bHU() : StringResources.B()) + (z.Confluences > 0 ? StringResources.a() + z.DescribeFactors() : StringResources.B()), CMuted, z.Grade == 'A'));
            // An empty selection still gets one placeholder row under the zones header.
            if (zs.Count == 0) rows.Add(Row(StringResources.bHu(), CMuted, StringResources.B(), null, false));
            return rows;
        }
    }
}
