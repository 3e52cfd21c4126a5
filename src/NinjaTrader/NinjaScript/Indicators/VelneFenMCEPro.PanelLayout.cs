/*
 * Lays out the signal panel for one report in a single method that runs in two modes, chosen by
 * the draw flag. With draw false it walks the whole layout, moving a vertical cursor down block by
 * block, and stores the final height in panelH. With draw true it reads that panelH for the
 * background box and also registers hit regions, the panel buttons and the clickable header
 * rectangles. The measuring call therefore has to come before a drawing call, or the background
 * uses an old height. The detallesVisibles and porQueVisible fields choose between the compact
 * rows and the detailed sections.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using DX1 = SharpDX.DirectWrite;
using NinjaTrader.NinjaScript;
using NT = NinjaTrader.NinjaScript;
using F = NinjaTrader.Gui.Tools.SimpleFont;
using MK = System.Windows.Input.Key;
using MM = System.Windows.Input.ModifierKeys;
using NinjaTrader.NinjaScript.Indicators;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using SharpDX.Direct2D1;
using SharpDX;
using Res = Resources.StringResources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class VelneFenMCEPro : Indicator
	{
#region Panel
/// <summary>
/// Returns the height from y0 down to the last block plus half the padding; s scales every size, W
/// is the panel width and (x0, y0) its top-left corner. Most text and box calls run in both passes,
/// so each block must move y the same way whether or not draw is set, or the measured and drawn
/// heights differ.
/// </summary>
private float LayoutPanel(Trading3.SignalReport v, List<SolidColorBrush> B, List<DX1.TextFormat> F, float s, float W, float x0, float y0, bool draw,
    SolidColorBrush bg, SolidColorBrush card, SolidColorBrush white, SolidColorBrush muted, SolidColorBrush dark,
    SolidColorBrush green, SolidColorBrush red, SolidColorBrush yellow, SolidColorBrush orange, SolidColorBrush blue,
    SolidColorBrush gray, SolidColorBrush track, SolidColorBrush purple, Func<int, SolidColorBrush> dirCol)
{
    // Kept in a field because the row helper L below checks drawPass, not the draw parameter,
    // before adding its hit region.
    drawPass = draw;
    // pad is the inner margin on each side and iw the usable content width; with s = 1 and W =
    // 300, pad is 12 and iw is 276.
    float pad = 12f * s, iw = W - 2f * pad;
    // Fixed label column; row values start at x0 + pad + lw and wrap within iw - lw.
    float lw = 86f * s;
    DX1.TextFormat fHead = Tf(F, 10f * s, true), fLbl = Tf(F, 9.5f * s, true), fVal = Tf(F, 15f * s, true),
        fSmall = Tf(F, 11.5f * s, true), fRow = Tf(F, 11.5f * s, true), fBody = Tf(F, 10.5f * s, false),
        fSign = Tf(F, 22f * s, true), fHint = Tf(F, 9.5f * s, false), fChip = Tf(F, 10f * s, true);

    // Uses panelH from the earlier measuring call, because the full height is known only after the
    // rest of this method has run.
    if (draw) Box(x0, y0, W, panelH, 12f * s, bg);

    Txt(PanelHead(), x0 + pad, y0 + pad, iw * 0.5f, 15f * s, fHead, muted);
    Txt(v.BarTime.ToString(Res.IF(), System.Globalization.CultureInfo.InvariantCulture) + Res.aqk() + Trading3.MarketSchedule.SessionNameAt(v.BarTime), x0 + pad + iw * 0.47f, y0 + pad, iw * 0.4f, 15f * s, fHead, muted);
    if (draw) PanelButtons(x0, y0, W, s, F, B, muted);
    // y is the running cursor; each block below draws at y and then moves it down by its own
    // height plus a small gap.
    float y = y0 + pad + 16f * s;
    if (v.Symbol.Length > 0) { Txt(v.Symbol, x0 + pad, y, iw, 14f * s, fHint, muted); y += 15f * s; }

    var exec = v.ExecState;
    // The flags below sort ExecState into groups; the three breakout states are split by
    // ExecDepth, counting as preparation when it is nonzero and as danger when it is zero.
    bool confirmed = exec == VelneFenLib.MpExec.LongConfirmado || exec == VelneFenLib.MpExec.ShortConfirmado;
    bool preparation = exec == VelneFenLib.MpExec.PrepararLong || exec == VelneFenLib.MpExec.PrepararShort
        || ((exec == VelneFenLib.MpExec.RupturaEnFormacion || exec == VelneFenLib.MpExec.RupturaConfirmada || exec == VelneFenLib.MpExec.EsperarRetesteo) && v.ExecDepth != 0);
    bool dangerState = exec == VelneFenLib.MpExec.PresionTren || exec == VelneFenLib.MpExec.PosibleSalida
        || ((exec == VelneFenLib.MpExec.RupturaEnFormacion || exec == VelneFenLib.MpExec.RupturaConfirmada || exec == VelneFenLib.MpExec.EsperarRetesteo) && v.ExecDepth == 0);
    // dangerState is folded into passiveWait, so the danger states also take the yellow styling
    // below.
    bool passiveWait = exec == VelneFenLib.MpExec.EsperarRetroceso || exec == VelneFenLib.MpExec.EsperarReaccion
        || exec == VelneFenLib.MpExec.EsperarRuptura || exec == VelneFenLib.MpExec.EsperarConfirmacion
        || exec == VelneFenLib.MpExec.EnVwap || exec == VelneFenLib.MpExec.Vigilar
        || exec == VelneFenLib.MpExec.RupturaFalsa || dangerState;
    // Hero colour: confirmed or preparation states are green for positive ExecDepth and red
    // otherwise; Invalidado and RupturaFalsa are tested next and get gray even though RupturaFalsa
    // is also in passiveWait; the remaining passive states and PosibleCambio are yellow; anything
    // else is gray.
    var failureStyle = confirmed || preparation
        ? (v.ExecDepth > 0 ? green : red)
        : ((exec == VelneFenLib.MpExec.Invalidado || exec == VelneFenLib.MpExec.RupturaFalsa) ? gray
           : (passiveWait || exec == VelneFenLib.MpExec.PosibleCambio ? yellow : gray));
    // Confirmed states prefix the caption with one of two strings, picked by whether ExecDepth is
    // positive.
    string heroText = confirmed ? ((v.ExecDepth > 0 ? Res.eI() : Res.eh()) + v.Caption) : v.Caption;
    bool yellowHero = !confirmed && !preparation && (passiveWait || exec == VelneFenLib.MpExec.PosibleCambio);
    // Dark text is used for the non-confirmed, non-preparing passive and PosibleCambio states; all
    // others use white.
    var heroTextBrush = yellowHero ? dark : white;

    // Hero text is inset 12*s on each side, so wrapping is measured against iw - 24*s.
    float heroIw = iw - 24f * s;
    float heroH = TxtH(heroText, fSign, heroIw), detH = TxtH(v.Prefix, fBody, heroIw);
    string heroSub = Res.B();
    float subH = heroSub.Length > 0 ? (TxtH(heroSub, fBody, heroIw) + 4f * s) : 0f;
    // Stacks 10*s of top padding, the caption, a 4*s gap, the prefix, the optional sub-line with
    // its own 4*s gap and 10*s of bottom padding; with s = 1, heroH 30, detH 14 and no sub-line
    // the box is 68 high.
    float heroBoxH = 10f * s + heroH + 4f * s + detH + subH + 10f * s;

    Box(x0 + pad, y, iw, heroBoxH, 10f * s, failureStyle);
    Txt(heroText, x0 + pad + 12f * s, y + 8f * s, heroIw, heroH + 2f, fSign, heroTextBrush);
    Txt(v.Prefix, x0 + pad + 12f * s, y + 10f * s + heroH + 2f * s, heroIw, detH + 4f, fBody, heroTextBrush);
    if (heroSub.Length > 0) Txt(heroSub, x0 + pad + 12f * s, y + 10f * s + heroH + 2f * s + detH + 4f * s, heroIw, subH, fBody, heroTextBrush);
    if (draw) Hit(x0 + pad, y, iw, heroBoxH, Res.bFS());
    y += heroBoxH + 6f * s;

    // The compact view hides Mode 0 kickers and the detailed view shows them; an empty Kicker is
    // skipped in both.
    if (v.Mode >= ((detallesVisibles) ? 0 : 1) && v.Kicker.Length > 0)
    {
        var st = v.Mode == 0 ? green : v.Mode == 1 ? yellow : v.Mode == 2 ? orange : red;
        // The chip is at least 22*s tall and grows when the kicker wraps.
        float sh = Math.Max(22f * s, TxtH(v.Kicker, fChip, iw - 40f * s) + 8f * s);
        Box(x0 + pad, y, iw, sh, 6f * s, card);
        Dot(x0 + pad + 14f * s, y + sh / 2f, 6f * s, st);
        Txt(v.Kicker, x0 + pad + 28f * s, y + 4f * s, iw - 34f * s, sh, fChip, st);
        if (draw) Hit(x0 + pad, y, iw, sh, Res.bFs());
        y += sh + 5f * s;
    }

    // The field is read once into a local, so the empty check and the drawing use the same value.
    string provSnap = provisional;
    if (!string.IsNullOrEmpty(provSnap))
    {
        float ph = TxtH(provSnap, fHint, iw - 16f * s) + 8f * s;
        Box(x0 + pad, y, iw, ph, 6f * s, card);
        // A narrow blue strip along the left edge of the note card.
        Box(x0 + pad, y, 4f * s, ph, 2f * s, blue);
        Txt(provSnap, x0 + pad + 10f * s, y + 4f * s, iw - 14f * s, ph, fHint, blue);
        if (draw) Hit(x0 + pad, y, iw, ph, Res.bFT());
        y += ph + 4f * s;
    }

    // Row helper: draws a label and a wrapped value, adds a hit region with the given hint during
    // the drawing pass, and moves the captured y down. Each row is at least 18*s tall, and the
    // value height is returned.
    Func<string, string, SolidColorBrush, string, float> L = (label, value, brush, hint) =>
    {
        float vh = Math.Max(18f * s, TxtH(value, fRow, iw - lw));
        Txt(label, x0 + pad, y + 1f * s, lw, 16f * s, fLbl, muted);
        Txt(value, x0 + pad + lw, y, iw - lw, vh + 2f, fRow, brush);
        if (drawPass) Hit(x0 + pad, y, iw, vh, hint);
        y += vh + 4f * s;
        return vh;
    };

    // The compact branch writes a fixed set of rows plus two optional ones; the detailed branch
    // replaces them with the longer list below.
    y += 2f * s;
    if (!detallesVisibles) {
        L(Res.Iz(), v.Text, v.SignedDirection == 0 ? yellow : dirCol(v.SignedDirection), Res.bFt());
        L(Res.bFU(), v.Summary, white, Res.bFu());
        L(Res.Ui(), v.Reason, white, Res.bFV());
        L(Res.Uh(), v.Conclusion, confirmed ? green : yellow, Res.bFv());
        // Comment colour follows the sign of Tally: positive green, negative red, zero white.
        if (v.Comment.Length > 0) L(Res.bFW(), v.Comment, v.Tally > 0 ? green : (v.Tally < 0 ? red : (v.Tally == 2 ? yellow : (v.Tally == 3 ? gray : white))), Res.bFw());
        if (v.Tooltip.Length > 0) L(Res.tx(), v.Tooltip, v.Rank > 0 ? green : v.Rank < 0 ? red : yellow, Res.bFX());
        L(Res.UJ(), v.Action, v.StatusCode > 0 ? green : (v.StatusCode < 0 ? red : (v.StatusCode == 9 ? muted : white)), Res.bFx());
    }
    else {
        // When any checklist entry starts with the given prefix, the raw-title row below is
        // suppressed.
        bool visualMacro = v.Checklist != null && v.Checklist.Exists(new Predicate<string>(delegate(string x){ return x.StartsWith(Res.blI()); }));
        // A matching prefix is removed by dropping the first seven characters of RawTitle.
        if (v.RawTitle.Length > 0 && !visualMacro) L(Res.bFY(), (v.RawTitle.StartsWith(Res.IT()) ? v.RawTitle.Substring(7) : v.RawTitle), confirmed ? green : yellow, Res.bFy());
        // Window codes map to colours: 1 green, -1 red, 2 blue, 3 yellow, 4 orange, 5 purple, any
        // other value white.
        var sc = v.Window == 1 ? green : v.Window == -1 ? red : v.Window == 2 ? blue : v.Window == 3 ? yellow
               : v.Window == 4 ? orange : v.Window == 5 ? purple : white;
        L(Res.mN(), v.Footer, sc, Res.bFZ());
        // A null Train or a zero Level both give yellow.
        if (v.Subject.Length > 0) L(Res.NW(), v.Subject, v.Train != null && v.Train.Level > 0 ? green : v.Train != null && v.Train.Level < 0 ? red : yellow, Res.bFz());
if (v.Structure != null && v.Structure.Summary.Length > 0)
{
    // Trend and confirmed change use the structure's direction colour; the two breakout states are
    // orange; no structure and false breakout are white; any other state is yellow.
    SolidColorBrush structBrush = v.Structure.State == VelneFenLib.MpStructState.Tendencia
            || v.Structure.State == VelneFenLib.MpStructState.CambioConfirmado
        ? dirCol(v.Structure.Direction)
        : (v.Structure.State == VelneFenLib.MpStructState.PrimeraRuptura
            || v.Structure.State == VelneFenLib.MpStructState.RupturaEnFormacion
                ? orange
                : ((v.Structure.State == VelneFenLib.MpStructState.SinEstructura
                    || v.Structure.State == VelneFenLib.MpStructState.RupturaFalsa)
                        ? white
                        : yellow));

    L(Res.bfA(),
      v.Structure.Summary + Res.hE() + v.Structure.Detail,
      structBrush,
      Res.bfa());
}

        // Zone colour comes from comparing Tag with two strings: the first match is green, the
        // second yellow, anything else orange.
        SolidColorBrush szonaCol = v.Tag == Res.bR() ? green : (v.Tag == Res.CA() ? yellow : orange);
        Txt(Res.tW(), x0 + pad, y + 1f * s, lw, 16f * s, fLbl, muted);
        Txt(v.Tag + Res.a() + v.Legend, x0 + pad + lw, y, iw * 0.45f, 18f * s, fRow, szonaCol);
        // The zone bar fills the space from 42% of iw past the label column to the right edge.
        Bar10(x0 + pad + lw + iw * 0.42f, y + 4f * s, iw - lw - iw * 0.42f, 10f * s, v.Ratio, szonaCol, track, s);
        if (draw) Hit(x0 + pad, y, iw, 18f * s, Res.bfB());
        y += 22f * s;
        // Gauge values within ±0.2 are yellow; beyond that they are green or red by sign.
        SolidColorBrush szPrice = v.Gauge > 0.2 ? green : (v.Gauge < -0.2 ? red : yellow);
        float prH = Math.Max(18f * s, TxtH(v.Kind, fBody, iw * 0.42f));
        Txt(Res.tX(), x0 + pad, y + 1f * s, lw, 16f * s, fLbl, muted);
        Txt(v.Kind, x0 + pad + lw, y, iw * 0.42f, prH + 2f, fBody, szPrice);
        float pBarX = x0 + pad + lw + iw * 0.44f, pBarW = iw - lw - iw * 0.44f, pCenterX = pBarX + pBarW / 2f;
        Box(pBarX, y + 4f * s, pBarW, 10f * s, 2f * s, track);
        // A centred bar: the magnitude is capped at 1 and spans half the bar width. With pBarW =
        // 100 and Gauge = -0.5 it fills 25 units to the left of centre; with Gauge = 2 it fills
        // all 50 units to the right.
        float pBarVal = (float)Math.Min(1, Math.Abs(v.Gauge)) * pBarW / 2f;
        if (v.Gauge >= 0) Box(pCenterX, y + 4f * s, pBarVal, 10f * s, 2f * s, szPrice);
        else Box(pCenterX - pBarVal, y + 4f * s, pBarVal, 10f * s, 2f * s, szPrice);
        // The hint text differs while the report is pending.
        if (draw) Hit(x0 + pad, y, iw, prH, v.IsPending ? Res.bfC() : Res.bfb());
        y += prH + 5f * s;

        // The title is yellow when marked, when it starts with one string or when it contains
        // another; the hint embeds Footnote only when Footnote is not empty.
        if (v.Title.Length > 0)
            L(Res.cW(), v.Title, v.IsMarked || v.Title.StartsWith(Res.IR()) || v.Title.Contains(Res.gs()) ? yellow : white,
                  Res.bfc() + (v.Footnote.Length > 0 ? Res.aM()+ v.Footnote + Res.aN() : Res.B()) + Res.bfD());

        // POC / VAH / VAL — resumen
        if (MostrarPoc)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            y += 2f * s;
            // The header gains a suffix only when a POC exists and IsUp is false.
            Txt(Res.bfd() + ((v.HasPoc && !v.IsUp) ? Res.bfE() : Res.B()), x0 + pad, y, iw, 16f * s, fLbl, blue);
            if (drawPass) Hit(x0 + pad, y, iw, 16f * s, Res.bfe() + v.Epilogue.ToLowerInvariant() + Res.bfF());
            y += 17f * s;
            if (!v.HasPoc) L(Res.hv(), Res.bff(), muted, Res.bfG());
            else {
                // A NaN Metric1 shows a placeholder; otherwise a sign string is chosen and the
                // absolute value is formatted with the invariant culture.
                string dsTxt = double.IsNaN(v.Metric1) ? Res.It() : ((v.Metric1 >= 0 ? Res.HK() : Res.Hj()) + Math.Abs(v.Metric1).ToString(Res.Bq(), ci) + Res.Hf());
                L(Res.bfg(), v.Coefficient.ToString(Res.Bq(), ci) + (v.IsUp ? Res.B() : Res.IO()) + Res.bfH() + (double.IsNaN(v.Metric4) ? Res.It() : v.Metric4.ToString(Res.Bq(), ci)), white, Res.bfh());
                L(Res.bfI(), dsTxt + Res.bfi() + v.Spread.ToString(Res.aCf(), ci) + (v.IsUp ? Res.B() : Res.KX()), white, Res.bfJ());
                L(Res.Uj(), v.Subtitle, v.PocState == VelneFenLib.MpPocState.EnPoc ? yellow : white, Res.bfj());
                // Recuperado is green, Perdido red, Rechazo orange, SinDecision and EnPoc yellow,
                // and any other state white.
                SolidColorBrush pRes = v.PocState == VelneFenLib.MpPocState.Recuperado ? green
                                    : v.PocState == VelneFenLib.MpPocState.Perdido   ? red
                                    : v.PocState == VelneFenLib.MpPocState.Rechazo   ? orange
                                    : (v.PocState == VelneFenLib.MpPocState.SinDecision || v.PocState == VelneFenLib.MpPocState.EnPoc) ? yellow : white;
                L(Res.rP(), v.Alert + (v.Remarks.Length > 0 ? (Res.a()+ v.Remarks) : Res.B()), pRes, Res.bfK());
                L(Res.bfk(), v.Epilogue + (v.IsAlert ? Res.bfL() + v.Metric2.ToString(Res.Bq(), ci) + Res.bfl() + v.Metric3.ToString(Res.Bq(), ci) : Res.B()), muted, Res.bfM());
                // An offset of 1 or -1 gives green or red; otherwise the hot-zone text colour is
                // used, as the orange brush when it matches (1, .6, .2) and through BrK when it
                // does not.
                L(Res.bfm(), v.Preface, v.Offset == 1 ? green : v.Offset == -1 ? red : (Trading2.ColorUtil.IsColorMatch(ZonaCalienteTextoColor, 1f, .6f, .2f) ? orange : BrK(B, ZonaCalienteTextoColor, 1f, .6f, .2f, 1f)),  Res.bfN());
            }
        }

        if (v.Hint.Length > 0) L(Res.aqG(), v.Hint, v.Hint.StartsWith(Res.beD()) ? orange : blue, Res.bfn());
        // When Description contains the separator, only the text before it appears here; the rest
        // is appended to the next row.
        L(Res.bfO(), v.Description.Contains(Res.iD()) ? v.Description.Substring(0, v.Description.IndexOf(Res.iD())) : v.Description, v.Strength == 0 ? yellow : dirCol(v.Strength), Res.bfo());

        // When any flagged item uses trailing, the next row gets an extra prefix.
        bool stale = v.FlaggedItems.Exists(new Predicate<Trading3.Threshold>(delegate(Trading3.Threshold k) { return k.UseTrailing; }));
        // The remainder starts three characters past the start of the separator.
        L(Res.ty(), (stale ? Res.bfP() : Res.B()) + v.Detail + (v.Description.Contains(Res.iD()) ? (Res.a()+v.Description.Substring(v.Description.IndexOf(Res.iD()) + 3)) : Res.B()),
            v.Pattern > 0 ? green : v.Pattern < 0 ? red : yellow, Res.bfp());

        if (v.Reference.Length > 0)
            L(Res.Bpt(), v.Reference, v.ReferenceIndex == 1 ? orange : v.ReferenceIndex == 2 ? blue : v.ReferenceIndex == 3 ? green : v.ReferenceIndex == -3 ? red : yellow, Res.bfQ());
    }

    // The six-step strip appears when any of these conditions holds; the loop reads Flags[0] to
    // Flags[5], so Flags must have at least six entries.
    if (v.ExecDepth != 0 || v.IsSecondary || v.IsPrimed || v.Flags[0] || v.Flags[1])
    {
        y += 3f * s;
        var names = new[] { Res.bfq(), Res.bfR(), Res.hu(), Res.bfr(), Res.cW(), Res.StringAt6116() };
        DX1.TextFormat fLblS = Tf(F, 8.5f * s, false);
        // Six equal columns across iw; each cell holds a 16*s checkbox over its step name within a
        // 38*s card.
        float passW = iw / 6f, rowH = 38f * s;
        Box(x0 + pad, y, iw, rowH, 6f * s, card);
        for (int i = 0; i < 6; i++)
        {
            bool done = v.Flags[i];
            float px = x0 + pad + i * passW, cx = px + passW / 2f;
            // Completed steps get a green square with a mark drawn over it; open steps use the
            // track colour.
            Box(cx - 8f * s, y + 4f * s, 16f * s, 16f * s, 3f * s, done ? green : track);
            Txt(done ? Res.bfS() : Res.B(), cx - 6f * s, y + 3f * s, 14f * s, 16f * s, fChip, dark);
            Txt(names[i], px + 1f * s, y + 5f * s + 16f * s, passW - 2f * s, 15f * s, fLblS, done ? white : muted);
        }
        if (draw) Hit(x0 + pad, y, iw, rowH, Res.bfs());
        y += rowH + 5f * s;
    }

    if (detallesVisibles)
    {
        Txt(Res.bfT(), x0 + pad, y, iw * 0.36f, 16f * s, fLbl, muted);
        // Two status pairs share one line, each with a label column and a value column sized by
        // fractions of iw.
        Txt(v.IsPrimed ? Res.abs() : Res.bI(), x0 + pad + iw * 0.36f, y - 1f * s, iw * 0.12f, 18f * s, fRow, v.IsPrimed ? green : white);
        Txt(Res.bft(), x0 + pad + iw * 0.5f, y, iw * 0.27f, 16f * s, fLbl, muted);
        Txt(v.IsSecondary ? (v.ExecDepth > 0 ? Res.bfu() : Res.bfU()) : Res.bI(), x0 + pad + iw * 0.76f, y - 1f * s, iw * 0.24f, 18f * s, fRow, v.IsSecondary ? (v.ExecDepth > 0 ? green : red) : white);
        y += 21f * s;
        string state = v.IsPrimed ? Res.bfv() : (v.IsSecondary ? Res.bfV() : Res.B());
        // The extra state line uses space only when its text is non-empty.
        if (state.Length > 0) { Txt(state, x0 + pad, y, iw, 20f * s, fSmall, v.IsPrimed ? (v.ExecDepth > 0 ? green : red) : white); y += 22f * s; }
    }

    // The checklist is preferred once it has three or more entries; otherwise Lines is shown.
    List<string> pyEv = (v.Checklist != null && v.Checklist.Count >= 3) ? v.Checklist : v.Lines;
    if (porQueVisible && pyEv.Count > 0)
    {
        y += 3f * s;
        // Recorded only in the drawing pass so the header can be clicked.
        if (draw) porQueRect = new SharpDX.RectangleF(x0 + pad, y, iw, 16f * s);
        Txt(Res.Tx(), x0 + pad, y, iw, 16f * s, fLbl, blue); y += 17f * s;
        // At most six reason lines are shown, each wrapped to its own height.
        int show = Math.Min(6, pyEv.Count);
        for (int i = 0; i < show; i++)
        {
            string line = Res.BSm() + pyEv[i];
            float lh = TxtH(line, fBody, iw - 6f * s);
            Txt(line, x0 + pad + 4f * s, y, iw - 6f * s, lh + 2f, fBody, white);
            y += lh + 3f * s;
        }
        y += 3f * s;
    }

    // Rectangle of the detail toggle header, recorded only in the drawing pass.
    if (draw) detHeadRect = new SharpDX.RectangleF(x0 + pad, y, iw, 16f * s);
    Txt(((detallesVisibles) ? Res.eI() : Res.eh()) + Res.YL() + ((MostrarBotonDetalles) ? Res.bfW() : Res.B()),
        x0 + pad, y, iw, 16f * s, fLbl, muted);
    y += 20f * s;

    if (detallesVisibles)
    {
        // Card height is 10*s plus the wrapped heights of the name and the stage text.
        float rkH = 10f * s + TxtH(v.PrimaryName, fVal, iw - 36f * s) + TxtH(v.Stage, fSmall, iw - 36f * s);
        Box(x0 + pad, y, iw, rkH, 8f * s, card);
        Dot(x0 + pad + 16f * s, y + rkH / 2f, 8f * s, dirCol(v.TrendDirection));
        float rkNameH = TxtH(v.PrimaryName, fVal, iw - 36f * s);
        Txt(v.PrimaryName, x0 + pad + 32f * s, y + 4f * s, iw - 36f * s, rkNameH + 2f, fVal, white);
        Txt(v.Stage, x0 + pad + 32f * s, y + 4f * s + rkNameH, iw - 36f * s, rkH - rkNameH, fSmall, v.StageCode == 2 ? blue : v.StageCode == 0 ? yellow : dirCol(v.StageCode));
        y += rkH + 6f * s;
        Txt(Res.bfw(), x0 + pad, y, iw, 15f * s, fLbl, muted); y += 16f * s;
        foreach (var vk in v.SignalItems)
        {
            // Trailing items are gray; otherwise priority 2 is blue, 0 is yellow and any other
            // value uses the direction colour.
            var vc = vk.UseTrailing ? gray : vk.Priority == 2 ? blue : vk.Priority == 0 ? yellow : dirCol(vk.Priority);
            Txt(vk.Name, x0 + pad, y, 36f * s, 18f * s, fRow, white);
            Dot(x0 + pad + 42f * s, y + 9f * s, 5f * s, vc);
            Txt(vk.Alias, x0 + pad + 52f * s, y, iw * 0.5f, 18f * s, fBody, vk.UseTrailing ? muted : white);
            // Trailing items show an empty bar.
            Bar10(x0 + pad + iw * 0.62f, y + 4f * s, iw * 0.38f, 10f * s, vk.UseTrailing ? 0 : vk.MinMove, vc, track, s);
            y += 20f * s;
        }
        var sig = v.Strength == 0 ? yellow : dirCol(v.Strength);
        float trH = TxtH(v.Code, fRow, iw - 18f * s);
        Dot(x0 + pad + 6f * s, y + 9f * s, 5f * s, sig);
        Txt(v.Code, x0 + pad + 18f * s, y, iw - 18f * s, trH + 2f, fRow, sig);
        y += trH + 5f * s;
        Txt(Res.bfX(), x0 + pad, y, iw, 15f * s, fLbl, muted); y += 16f * s;
        foreach (var k in v.FlaggedItems)
        {
            var c = k.UseTrailing ? gray : dirCol(k.MinBars);
            Txt(k.Name, x0 + pad, y, 38f * s, 18f * s, fRow, white);
            Dot(x0 + pad + 42f * s, y + 9f * s, 5f * s, c);
            Txt(k.Alias, x0 + pad + 52f * s, y, iw * 0.3f, 18f * s, fBody, k.UseTrailing ? muted : white);
            Bar10(x0 + pad + iw * 0.45f, y + 4f * s, iw * 0.38f, 10f * s, k.UseTrailing ? 0 : k.MinMove, c, track, s);
            // Trailing items get their own label and an item named by the matched string gets a
            // separate one; otherwise MaxBars picks the label by sign.
            string pLabel = k.UseTrailing ? Res.Ce() : (k.Name == Res.CF() ? Res.B() : (k.MaxBars > 0 ? Res.bfS() : (k.MaxBars < 0 ? Res.bfx() : Res.It())));
            Txt(pLabel, x0 + pad + iw * 0.88f, y, iw * 0.12f, 18f * s, fRow, k.MaxBars > 0 ? green : k.MaxBars < 0 ? red : muted);
            y += 20f * s;
        }

        Txt(Res.Ua(), x0 + pad, y, iw * 0.35f, 15f * s, fLbl, muted);
        // DistanceBand 0 is white, 1 orange and any other value red.
        Txt(v.RiskNote,
            x0 + pad + iw * 0.35f, y, iw * 0.65f, 18f * s, fRow,
            v.DistanceBand == 0 ? white : v.DistanceBand == 1 ? orange : red);
        y += 20f * s;

        Txt(Res.Dp(), x0 + pad, y, iw / 2f, 15f * s, fLbl, blue);
        Txt(Res.DQ(), x0 + pad + iw / 2f, y, iw / 2f, 15f * s, fLbl, red);
        // The segmented bar is drawn only in the drawing pass, but y still moves by 27*s in both
        // passes, so the heights match.
        if (drawPass)
        {
            float barY = y + 17f * s;
            float segs = 25f;
            // 25 segments with 24 gaps of 1.5*s; with s = 1 and iw = 276, each segment is (276 -
            // 36) / 25 = 9.6 wide.
            float segW = (iw - (segs - 1f) * 1.5f * s) / segs;
            for (int i = 0; i < segs; i++)
            {
                float t = i / (segs - 1f);
                // t runs from 0 to 1 across the segments: segments 0–4 are blue, 5–8 and 16–19
                // gray, 9–15 track and 20–24 red.
                var segCol = t < 0.2f ? blue : t > 0.8f ? red : (t < 0.35f || t > 0.65f) ? gray : track;
                Box(x0 + pad + i * (segW + 1.5f * s), barY, segW, 6f * s, 1f * s, segCol);
            }
            // Maps RiskValue from the range -1 to 1 onto 0 to iw: -1 is the left edge, 0 the
            // centre and 1 the right edge.
            float markX = x0 + pad + (float)((v.RiskValue + 1d) / 2d) * iw;
            Dot(markX, barY + 3f * s, 6f * s, white);
            Dot(markX, barY + 3f * s, 3f * s, dark);
        }
        y += 27f * s;

        // Positive RiskCount is red, negative blue and zero white.
        Txt(v.RiskDetail, x0 + pad, y, iw, 18f * s, fRow, v.RiskCount > 0 ? red : v.RiskCount < 0 ? blue : white);
        y += 20f * s;

        for (int i = 0; i < 4; i++)
        {
            int pv = v.LegendCounts[i];
            // The first legend row uses the direction colour; the others show ±3 as green or red,
            // 1 as orange and any other value as yellow, and the fourth row turns muted at 0.
            var pBr = i == 0 ? dirCol(pv) : (pv == 3 || pv == -3 ? (pv > 0 ? green : red) : pv == 1 ? orange : yellow);
            if (i == 3 && pv == 0) pBr = muted;
            Txt(v.LegendNames[i], x0 + pad, y, iw * 0.38f, 17f * s, fLbl, muted);
            Txt(v.LegendValues[i], x0 + pad + iw * 0.38f, y, iw * 0.62f, 17f * s, fRow, pBr);
            y += 18f * s;
        }
        y += 6f * s;
    }
    {
        // Half the padding is added below the last block.
        float totalH = y - y0 + pad * 0.5f;
        // Only the measuring pass updates panelH, so a drawing pass never resizes the box it has
        // just drawn.
        if (!draw) panelH = totalH;
        return totalH;
    }
}
#endregion
	}
}
