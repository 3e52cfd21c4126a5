/*
 * Builds a multi-section text report on the current signal snapshot held in the view field and
 * writes it into a ScanReportBuilder as labelled lines, each with an integer tone code. The
 * lastLicensed and Activar fields are checked first, then whether a snapshot exists; when one of
 * these checks fails, the report ends after a single explanatory section. Otherwise the code
 * derives a few shared states from the snapshot: confirmed, blocked, entering, watching and a
 * working direction. Most later lines pick their text and tone from these states, across four
 * sections: a summary, a context breakdown, a detail list and a per-component table. Any exception
 * in the body becomes a single error line naming the exception type.
 */
#pragma warning disable CS1584,CS1658,CS0219
using System;
using System.Collections.Generic;
using App.Protection;
using Licensing2;
using Resources;
using Trading3;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Output order is the order of the AddSection and AddLine calls below. Moving a call moves
        /// its line in the report, and a line added after a section call lands under that section.
        /// </summary>
        private void CcAnalysis(ScanReportBuilder builder)
        {
            // If something throws after lines have been written, the builder keeps those partial
            // lines, and the catch adds one more line with the exception type name at tone 2. The
            // method itself never throws to its caller.
            try
            {
                // Every later read goes through this local. If the view field is reassigned while
                // the report is being built, lines from two different snapshots are not mixed.
                SignalReport signal = view;
                // Dates and numbers below are formatted with the invariant culture, so decimal
                // separators and date layout do not change with the machine's regional settings.
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

                builder.AddSection(StringResources.YK());
                // The three gates run in a fixed order: licence, then Activar, then a missing
                // snapshot. Only the first failing gate writes its message. The unlicensed case
                // writes two lines, the others one.
                if (!lastLicensed)
                {
                    builder.AddLine(StringResources.ams(), StringResources.bIA(), 3);
                    builder.AddLine(StringResources.bIa(), StringResources.xa(), 2);
                    return;
                }
                if (!Activar)
                {
                    builder.AddLine(StringResources.ams(), StringResources.bIB(), 2);
                    return;
                }
                if (signal == null)
                {
                    builder.AddLine(StringResources.ams(), StringResources.bIb(), 2);
                    return;
                }

                VelneFenLib.MpExec exec = signal.ExecState;
                // Only the two confirmed execution states count here; every other MpExec value
                // leaves confirmed false.
                bool confirmed = exec == VelneFenLib.MpExec.LongConfirmado || exec == VelneFenLib.MpExec.ShortConfirmado;
                // A missing Marker is replaced by a default Rule, so the many rule member reads
                // below need no null checks.
                Rule rule = signal.Marker ?? new Rule();
                // The execution depth takes priority and the trend is the fallback. Example:
                // ExecDepth 0 and TrendDirection -1 give direction -1, while ExecDepth 1 gives 1
                // whatever the trend is.
                int direction = signal.ExecDepth != 0 ? signal.ExecDepth : signal.TrendDirection;

                // Position in this array pairs with the same index in signal.Flags. Later code
                // reads Flags[1], Flags[2] and Flags[4] by position, so reordering these names
                // would mislabel those checks.
                string[] filterNames = { StringResources.bfq(), StringResources.bIC(), StringResources.hu(), StringResources.bIc(), StringResources.cW(), StringResources.StringAt6116() };
                bool blocked = exec == VelneFenLib.MpExec.Invalidado || exec == VelneFenLib.MpExec.NoOperar;
                bool entering = rule.Enter;
                // Watching is only possible when the rule does not enter, so entering and watching
                // are never both true.
                bool watching = !entering && (rule.Exclusions.Count > 0 || signal.IsSecondary);

                // Fallback chain for the displayed rule name: the rule pattern, then the signal
                // comment, then a fixed resource text.
                string ruleName = rule.Pattern.Length > 0 ? rule.Pattern : signal.Comment.Length > 0 ? signal.Comment : StringResources.bID();
                // The name is cut at the first separator only when the separator sits after
                // position 0. If it is at the very start or absent, the whole name is kept, e.g.
                // "AB" + separator + "cd" becomes "AB".
                int sepIndex = ruleName.IndexOf(StringResources.hE(), StringComparison.Ordinal); string ruleShort = sepIndex > 0 ? ruleName.Substring(0, sepIndex) : ruleName;

                // The symbol and its joiner are appended only when Symbol is non-empty, so an
                // empty symbol leaves no dangling separator.
                builder.AddLine(StringResources.tk(), signal.BarTime.ToString(StringResources.IF(), inv) + StringResources.aqk() + MarketSchedule.SessionNameAt(signal.BarTime) + (signal.Symbol.Length > 0 ? StringResources.a() + signal.Symbol : StringResources.B()));
                // The tone cascade is: entering gives 1 when EntryMode is positive and 3
                // otherwise, watching gives 2, anything else gives 5 on the tag and 0 on the line.
                // The direction suffix comes from EntryMode when entering, and from the sign of
                // ExecDepth only when watching with a non-zero depth.
                builder.AddLine(StringResources.bId(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(entering ? rule.EntryMode > 0 ? 1 : 3 : watching ? 2 : 5, entering ? StringResources.bIF() : watching ? StringResources.bIe() : StringResources.bIE()) + ruleShort + (entering ? rule.EntryMode > 0 ? StringResources.pc() : StringResources.pC() : signal.ExecDepth != 0 && watching ? signal.ExecDepth > 0 ? StringResources.pc() : StringResources.pC() : StringResources.B()), rule.Details.Length > 0 ? rule.Details : signal.Conclusion), entering ? rule.EntryMode > 0 ? 1 : 3 : watching ? 2 : 0);
                // When not entering, the tag always uses tone 3 and the line tone 0; only an
                // entering rule switches between 1 and 3 by EntryMode.
                builder.AddLine(StringResources.bIf(), MarkupText.JoinField(MarkupText.TagTextWithPrefix(entering ? rule.EntryMode > 0 ? 1 : 3 : 3, entering ? StringResources.bIG() : StringResources.bU()) + (entering ? rule.EntryMode > 0 ? StringResources.bIH() : StringResources.bIg() : signal.Caption), entering ? StringResources.bII() : StringResources.bIh()), entering ? rule.EntryMode > 0 ? 1 : 3 : 0);
                // The tone follows the sign of EntryMode: positive 1, negative 3, zero 2.
                builder.AddLine(StringResources.UK(), rule.Title + (rule.Pattern.Length > 0 ? StringResources.a() + rule.Pattern : StringResources.B()), rule.EntryMode > 0 ? 1 : rule.EntryMode < 0 ? 3 : 2);
                // The side prefix appears only for a confirmed state. An unconfirmed line is tone
                // 0 when invalidated and 2 otherwise, so NoOperar still shows as 2 here.
                builder.AddLine(StringResources.UG(), (confirmed ? signal.ExecDepth > 0 ? StringResources.eI() : StringResources.eh() : StringResources.B()) + signal.Caption, confirmed ? signal.ExecDepth > 0 ? 1 : 3 : exec == VelneFenLib.MpExec.Invalidado ? 0 : 2);
                builder.AddLine(StringResources.Iz(), Nz(signal.Text), signal.SignedDirection == 0 ? 2 : Dc(signal.SignedDirection));
                builder.AddLine(StringResources.bFU(), Nz(signal.Summary));
                builder.AddLine(StringResources.bIi(), MarkupText.JoinField(MarkupText.TagText(signal.SignedDirection == 0 ? 2 : Dc(signal.SignedDirection), Nz(signal.Text)), Nz(signal.Reason)), 0);

                // Conditions are listed in preference to exclusions, and a fixed text is used when
                // both are empty. The detail part counts each non-empty list, then shows how many
                // setup toggles are on out of the catalog size.
                builder.AddLine(StringResources.bIJ(), MarkupText.JoinField(rule.Conditions.Count > 0 ? string.Join(StringResources.a(), rule.Conditions.ToArray()) : rule.Exclusions.Count > 0 ? string.Join(StringResources.a(), rule.Exclusions.ToArray()) : StringResources.bIj(), (rule.Conditions.Count > 0 ? StringResources.bIK() + rule.Conditions.Count + StringResources.a() : StringResources.B()) + (rule.Exclusions.Count > 0 ? StringResources.bIk() + rule.Exclusions.Count + StringResources.a() : StringResources.B()) + StringResources.bIL() + MceSetupSel().OnCount + StringResources.gx() + AddOnCatalog.Catalog.Count), rule.Conditions.Count > 0 ? 1 : rule.Exclusions.Count > 0 ? 2 : 5);

                var onList = new List<string>();
                var offList = new List<string>();
                var showList = new List<string>();
                // The loop stops at the shorter of the two arrays, so a Flags array of a different
                // length never indexes out of range; extra names or flags are simply ignored.
                for (int i = 0; i < filterNames.Length && i < signal.Flags.Length; i++)
                {
                    // With no working direction every filter counts as off, even when its flag is
                    // set.
                    bool on = signal.Flags[i] && direction != 0;
                    if (on) onList.Add(filterNames[i]); else offList.Add(filterNames[i]);
                    // Marker tone: 1 when on, 3 when blocked or without direction, 2 otherwise.
                    // Example: flag true, direction 0 gives on = false and tone 3.
                    int st = on ? 1 : (blocked || direction == 0) ? 3 : 2;
                    showList.Add(MarkupText.TagText(st, StringResources.BNH()) + StringResources.Bs() + filterNames[i]);
                }
                builder.AddLine(StringResources.bIl(), onList.Count > 0
                    ? MarkupText.TagText(1, string.Join(StringResources.a(), onList.ToArray()))
                    : StringResources.aTr(), onList.Count > 0 ? 1 : 5);
                // The off list is tone 2 when anything is off and 1 when every filter passed.
                builder.AddLine(StringResources.bIM(), MarkupText.JoinField(offList.Count > 0 ? string.Join(StringResources.a(), offList.ToArray()) : StringResources.kp(), Nz(signal.Conclusion)), offList.Count > 0 ? 2 : 1);
                // The second field is a fixed legend that shows the marker in tones 1, 2 and 3,
                // one after another.
                builder.AddLine(StringResources.Uf(), MarkupText.JoinField(string.Join(
                    StringResources.bHi(), showList.ToArray()), MarkupText.TagText(1, StringResources.BNH()) + StringResources.bIm() + MarkupText.TagText(2, StringResources.BNH()) + StringResources.bIN() + MarkupText.TagText(3, StringResources.BNH()) + StringResources.bIn()), 0);

                string firstLabel = StringResources.B(), secondLabel = StringResources.B();
                // 9 is a sentinel meaning no bias to show; biasWord turns it into an empty string.
                // A trailing item also maps to 9.
                int firstBias = 9, secondBias = 9;
                foreach (var item in signal.FlaggedItems)
                {
                    // If an item with the same name appears more than once, the last one read
                    // decides the label and bias.
                    if (item.Name == StringResources.Cf()) { firstLabel = item.UseTrailing ? StringResources.JA() : item.Alias; firstBias = item.UseTrailing ? 9 : item.MaxBars; }
                    if (item.Name == StringResources.Cg()) { secondLabel = item.UseTrailing ? StringResources.JA() : item.Alias; secondBias = item.UseTrailing ? 9 : item.MaxBars; }
                }
                // The ±0.2 bounds are exclusive, so a gauge of exactly 0.2 or -0.2 is neutral.
                // Example: 0.25 gives the first word and tone 1 on the next line.
                string gaugeWord = signal.Gauge > 0.2 ? StringResources.bIP() : signal.Gauge < -0.2 ? StringResources.bIo() : StringResources.bIO();
                Func<int, string> biasWord = x => x == 9 ? StringResources.B() : (x > 0 ? StringResources.blm() : x < 0 ? StringResources.blM() : StringResources.bll());
                builder.AddLine(StringResources.tx(), MarkupText.JoinField(MarkupText.TagText(signal.Gauge > 0.2 ? 1 : signal.Gauge < -0.2 ? 3 : 2, gaugeWord) + (signal.IsPending ? StringResources.bIQ() : StringResources.bIp()),
                    StringResources.BBA() + (firstLabel.Length > 0 ? firstLabel : StringResources.It()) + biasWord(firstBias) + StringResources.bIq() + (secondLabel.Length > 0 ? secondLabel : StringResources.It()) + biasWord(secondBias) + (signal.Tooltip.Length > 0 ? StringResources.a() + signal.Tooltip : StringResources.B())), 0);
                builder.AddLine(StringResources.Uh(), Nz(signal.Conclusion), confirmed ? 1 : 2);
                // The line tone follows only the sign of StatusCode; the second field is left
                // empty when entering.
                builder.AddLine(StringResources.UJ(), MarkupText.JoinField(Nz(signal.Action), entering ? StringResources.B() : StringResources.bIR()), signal.StatusCode > 0 ? 1 : signal.StatusCode < 0 ? 3 : 0);
                // Kicker is shown only when it is non-empty and Mode is not negative. Mode 0 gives
                // tone 1, Mode 3 gives tone 3, and anything else gives 2.
                if (signal.Kicker.Length > 0 && signal.Mode >= 0) builder.AddLine(StringResources.bIr(), signal.Kicker, signal.Mode == 0 ? 1 : signal.Mode == 3 ? 3 : 2);
                // The provisional field is shown only when non-empty, always at tone 4.
                if (!string.IsNullOrEmpty(provisional)) builder.AddLine(StringResources.bIS(), provisional, 4);
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.aWa()), rule.Details.Length > 0 ? rule.Details : StringResources.It(), rule.Enter ? rule.EntryMode > 0 ? 1 : 3 : 0);
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.bIs()), rule.Conditions.Count > 0 ? string.Join(StringResources.a(), rule.Conditions.ToArray()) : StringResources.aID(), rule.Conditions.Count > 0 ? 1 : 5);
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.bIT()), rule.Exclusions.Count > 0 ? string.Join(StringResources.a(), rule.Exclusions.ToArray()) : StringResources.aID(), rule.Exclusions.Count > 0 ? 2 : 5);
                ToggleSet setup = MceSetupSel();
                // The suffix is added only when every catalog entry is switched on; no toggle on
                // gives tone 3.
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.bIt()), setup.OnCount + StringResources.gx() + AddOnCatalog.Catalog.Count + (setup.OnCount == AddOnCatalog.Catalog.Count ? StringResources.bIU() : StringResources.B()), setup.OnCount == 0 ? 3 : 0);
                if (signal.Prefix.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.Uo()), signal.Prefix);
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.Ui()), Nz(signal.Reason));
                if (signal.Comment.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bFW()), signal.Comment, signal.Tally > 0 ? 1 : signal.Tally < 0 ? 3 : signal.Tally == 2 ? 2 : 0);
                if (signal.Tooltip.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bIu()), signal.Tooltip, signal.Rank > 0 ? 1 : signal.Rank < 0 ? 3 : 2);
                var flagLines = new List<string>();
                // Unlike the earlier filter loop, these lines use each raw flag and ignore
                // direction and blocked state.
                for (int k = 0; k < filterNames.Length && k < signal.Flags.Length; k++) flagLines.Add((signal.Flags[k] ? StringResources.yi() : StringResources.aTt()) + filterNames[k]);
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.bIV()), string.Join(StringResources.bHi(), flagLines.ToArray()));
                // The secondary side is taken from the sign of ExecDepth; a zero depth falls to
                // the second word.
                builder.AddLine(MarkupText.MarkPrefixed(StringResources.bfT()), (signal.IsPrimed ? StringResources.abs() : StringResources.bI()) + StringResources.bIv() + (signal.IsSecondary ? (signal.ExecDepth > 0 ? StringResources.bfu() : StringResources.bfU()) : StringResources.bI()), signal.IsPrimed ? 1 : 0);
                builder.AddSection(StringResources.Tx());
                int pocTone; string pocHead, pocBody;
                // Without a POC the line reads as not available at tone 5, and no coefficient is
                // appended.
                if (!signal.HasPoc) { pocTone = 5; pocHead = StringResources.bIW(); pocBody = StringResources.bIw(); }
                else
                {
                    switch (signal.PocState)
                    {
                        case VelneFenLib.MpPocState.Rechazo:
                            // The side is the sign of Metric4 minus Coefficient, or 0 when Metric4
                            // is NaN. The heading is picked from the tone Fav returns.
                            pocTone = Fav(double.IsNaN(signal.Metric4) ? 0 : Math.Sign(signal.Metric4 - signal.Coefficient), direction); pocHead = pocTone == 3 ? StringResources.bIx() : pocTone == 1 ? StringResources.bIY() : StringResources.bIX(); pocBody = StringResources.bIy(); break;
                        case VelneFenLib.MpPocState.Recuperado: pocTone = Fav(1, direction); pocHead = StringResources.bIZ(); pocBody = StringResources.bIz(); break;
                        case VelneFenLib.MpPocState.Perdido: pocTone = Fav(-1, direction); pocHead = StringResources.biA(); pocBody = StringResources.bia(); break;
                        case VelneFenLib.MpPocState.EnPoc: pocTone = 2; pocHead = StringResources.biB(); pocBody = StringResources.bib(); break;
                        case VelneFenLib.MpPocState.SinDecision: pocTone = 3; pocHead = StringResources.biC(); pocBody = StringResources.bic(); break;
                        // Any other POC state takes its heading straight from the side sign. Its
                        // body is the signal's Alert when one is present.
                        default: int pocSide = double.IsNaN(signal.Metric4) ? 0 : Math.Sign(signal.Metric4 - signal.Coefficient); pocTone = Fav(pocSide, direction); pocHead = pocSide > 0 ? StringResources.bid() : pocSide < 0 ? StringResources.biD() : StringResources.biB(); pocBody = signal.Alert.Length > 0 ? signal.Alert : StringResources.biE(); break;
                    }
                    // The coefficient is always appended in the POC branch; Metric1 is appended
                    // only when it is a number, formatted with the invariant culture.
                    pocBody = pocBody + StringResources.bie() + R2(signal.Coefficient) + (double.IsNaN(signal.Metric1) ? StringResources.B() : StringResources.biF() + signal.Metric1.ToString(StringResources.ahS(), inv) + StringResources.aIk());
                }
                builder.AddLine(StringResources.hv(), MarkupText.JoinField(pocHead, pocBody), pocTone);
                int zoneTone; string zoneHead, zoneBody;
                // A NaN Price means there is no zone, so the zone line falls back to tone 5 with
                // fixed texts.
                if (double.IsNaN(signal.Price)) { zoneTone = 5; zoneHead = StringResources.bif(); zoneBody = StringResources.biG(); }
                else
                {
                    // The range test is inclusive on both ends and assumes Price ≤ PriceAlt; if
                    // Price were larger, the test could never be true.
                    bool insideZone = !double.IsNaN(signal.Metric4) && signal.Metric4 >= signal.Price && signal.Metric4 <= signal.PriceAlt;
                    // Offset is tested before the inside-zone check, so a non-zero Offset that
                    // agrees with or opposes the direction decides the tone even when Metric4 is
                    // inside the zone.
                    if (signal.Offset != 0 && direction != 0 && signal.Offset == direction) { zoneTone = 1; zoneHead = StringResources.big(); }
                    else if (signal.Offset != 0 && direction != 0 && signal.Offset == -direction) { zoneTone = 3; zoneHead = StringResources.biH(); }
                    else if (insideZone) { zoneTone = 2; zoneHead = StringResources.bih(); }
                    else { zoneTone = 3; zoneHead = StringResources.biI(); }
                    zoneBody = (signal.Preface.Length > 0 ? signal.Preface + StringResources.a() : StringResources.B()) + StringResources.bii() + R2(signal.Price) + StringResources.dr() + R2(signal.PriceAlt);
                }
                builder.AddLine(StringResources.Ml(), MarkupText.JoinField(zoneHead, zoneBody), zoneTone);
                // Precedence for this line: a primed signal first, then Mode 2 or above, then a
                // neutral fallback.
                if (signal.IsPrimed) builder.AddLine(StringResources.tu(), MarkupText.JoinField(StringResources.biJ(), Nz(signal.Reason)), signal.ExecDepth > 0 ? 1 : 3);
                else if (signal.Mode >= 2) builder.AddLine(StringResources.tu(), MarkupText.JoinField(StringResources.bij(), signal.Kicker), 3);
                else builder.AddLine(StringResources.tu(), MarkupText.JoinField(signal.Conclusion.Length > 0 ? StringResources.bik() + signal.Conclusion : StringResources.biK(), StringResources.biL()), 2);

                // Tone 2 when there is no structure, no structure direction or no working
                // direction. A set Flags[1] gives 1, an opposing structure direction gives 3, and
                // anything else gives 2. The length check lets a short Flags array fall through.
                int structureTone = signal.Structure == null || signal.Structure.Direction == 0 || direction == 0 ? 2 : (signal.Flags.Length > 1 && signal.Flags[1] ? 1 : (signal.Structure.Direction == -direction ? 3 : 2));
                builder.AddLine(StringResources.asI(), MarkupText.JoinField(structureTone == 3 ? StringResources.biM() : structureTone == 1 ? StringResources.bim() : StringResources.bil(), signal.Structure == null || signal.Structure.Summary.Length == 0 ? StringResources.biN() : signal.Structure.Summary.ToLowerInvariant() + (signal.Structure.Detail.Length > 0 ? StringResources.hE() + signal.Structure.Detail : StringResources.B())), structureTone);
                // The train side takes the pressure side (Streak) and falls back to the train direction (Level) when it is zero.
                int trainTone = signal.Train == null || direction == 0 ? 2 : (signal.Flags.Length > 2 && signal.Flags[2] ? 1 : ((signal.Train.Streak != 0 ? signal.Train.Streak : signal.Train.Level) == -direction ? 3 : 2));
                // The train tone is computed every time, but the line is written only when Subject
                // is non-empty.
                if (signal.Subject.Length > 0) builder.AddLine(StringResources.NW(), MarkupText.JoinField(trainTone == 3 ? StringResources.biM() : trainTone == 1 ? StringResources.biO() : StringResources.bin(), signal.Subject.ToLowerInvariant()), trainTone);
                // Tone 2 without a direction; Flags[4] set gives 1; otherwise 2 when marked and 3
                // when not.
                int markTone = direction == 0 ? 2 : (signal.Flags.Length > 4 && signal.Flags[4] ? 1 : (signal.IsMarked ? 2 : 3));
                builder.AddLine(StringResources.cW(), MarkupText.JoinField(markTone == 1 ? StringResources.biO() : (signal.IsMarked ? StringResources.bip() : (direction == 0 ? StringResources.biP() : StringResources.bio())), signal.Title.Length > 0 ? signal.Title : (signal.HasNote ? StringResources.IP() + R2(signal.Score) : StringResources.biQ())), markTone);
                // With no working direction, the pattern's own sign is used as the direction, so
                // Fav compares the sign with itself.
                int patternTone = Fav(Math.Sign(signal.Pattern), direction == 0 ? Math.Sign(signal.Pattern) : direction);
                // A zero pattern is forced to tone 2 afterwards, whatever Fav returned.
                if (signal.Pattern == 0) patternTone = 2;
                var pairList = new List<string>();
                // Only the two named items are listed, with aliases lower-cased; a trailing item
                // shows a fixed word instead of its alias.
                foreach (var pair in signal.FlaggedItems) if (pair.Name == StringResources.Cf() || pair.Name == StringResources.Cg()) pairList.Add(pair.Name + StringResources.Bs() + (pair.UseTrailing ? StringResources.JA() : pair.Alias.ToLowerInvariant()));
                // Ratio is multiplied by 10 before formatting with the invariant culture, e.g.
                // 0.65 is shown from 6.5.
                builder.AddLine(StringResources.biq(), MarkupText.JoinField(patternTone == 3 ? StringResources.bir() : patternTone == 1 ? StringResources.biS() : StringResources.biR(), string.Join(StringResources.a(), pairList.ToArray()) + StringResources.bis() + signal.Tag.ToLowerInvariant() + StringResources.Bs() + (signal.Ratio * 10).ToString(StringResources.BR(), inv) + StringResources.biT()), patternTone);

                if (signal.IsPrimed) builder.AddLine(StringResources.Ty(), MarkupText.JoinField((signal.ExecDepth > 0 ? StringResources.eI() : StringResources.eh()) + signal.Caption, Nz(signal.Action)), signal.ExecDepth > 0 ? 1 : 3);
                else builder.AddLine(StringResources.Ty(), MarkupText.JoinField(Nz(signal.Action), StringResources.bIR()), 4);
                // The checklist is used only when it holds at least three entries; otherwise Lines
                // is used. When the chosen list is null, no lines are added.
                var checkLines = signal.Checklist != null && signal.Checklist.Count >= 3 ? signal.Checklist : signal.Lines;
                if (checkLines != null) foreach (var line in checkLines) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bit()), line);
                builder.AddSection(StringResources.YL());
                // DistanceBand 2 or more and DistanceBand 1 each give a note; any lower band gives
                // an empty note. A non-empty note replaces PrimaryName in the next line.
                string tierNote = signal.DistanceBand >= 2 ? StringResources.biu() : (signal.DistanceBand == 1 ? StringResources.biU() : StringResources.B());
                builder.AddLine(StringResources.biV(), MarkupText.JoinField(DirWord(signal.TrendDirection) + (signal.Stage.Length > 0 ? StringResources.a() + signal.Stage : StringResources.B()), tierNote.Length > 0 ? tierNote : signal.PrimaryName), signal.TrendDirection == 0 ? 2 : Dc(signal.TrendDirection));
                // The zone tag and price range appear only when Price is a number. The tone reacts
                // only to Offset being exactly 1 or exactly -1 and is 0 otherwise.
                builder.AddLine(StringResources.biv(), MarkupText.JoinField((double.IsNaN(signal.Price) ? StringResources.B() : MarkupText.TagText(2, StringResources.Ml()) + StringResources.a()) + (signal.Footer.Length > 0 ? signal.Footer : StringResources.biW()), !double.IsNaN(signal.Price) ? StringResources.biw() + R2(signal.Price) + StringResources.iw() + R2(signal.PriceAlt) + (signal.Preface.Length > 0 ? StringResources.a() + signal.Preface : StringResources.B()) : StringResources.B()), signal.Offset == 1 ? 1 : signal.Offset == -1 ? 3 : 0);
                // The SinDecision state gets its own tag and tone 2; other states show the
                // subtitle in upper case, or a fixed text. When IsUp is false, an extra marker is
                // appended after the coefficient.
                builder.AddLine(StringResources.hv(), signal.HasPoc ? MarkupText.JoinField(MarkupText.TagText(signal.PocState == VelneFenLib.MpPocState.SinDecision ? 2 : 0, signal.PocState == VelneFenLib.MpPocState.SinDecision ? StringResources.gs() : (signal.Subtitle.Length > 0 ? signal.Subtitle.ToUpperInvariant() : StringResources.hv())) + StringResources.a() + R2(signal.Coefficient) + (signal.IsUp ? StringResources.B() : StringResources.IO()) + (double.IsNaN(signal.Metric1) ? StringResources.B() : StringResources.HS() + signal.Metric1.ToString(StringResources.ahS(), inv) + StringResources.Hf()), (signal.Alert.Length > 0 ? signal.Alert : StringResources.B()) + (signal.Heading.Length > 0 ? StringResources.a() + signal.Heading : StringResources.B())) : StringResources.aAT(), signal.HasPoc ? 0 : 5);
                builder.AddLine(StringResources.biX(), MarkupText.JoinField(signal.Structure != null && signal.Structure.Summary.Length > 0 ? signal.Structure.Summary : StringResources.bix(), (signal.Structure != null && signal.Structure.Detail.Length > 0 ? signal.Structure.Detail : StringResources.B()) + (signal.Subject.Length > 0 ? StringResources.biY() + signal.Subject.ToLowerInvariant() : StringResources.B())), signal.Structure != null ? Dc(signal.Structure.Direction) : 2);
                // A Tag equal to one fixed resource text gives tone 1 for both the progress token
                // and the line; any other tag gives 2.
                builder.AddLine(StringResources.biy(), MarkupText.JoinField(signal.Tag + StringResources.Bs() + MarkupText.BuildProgressToken(signal.Tag == StringResources.bR() ? 1 : 2, signal.Ratio) + (signal.Ratio * 10).ToString(StringResources.BR(), inv) + StringResources.biT(), (signal.Legend.Length > 0 ? signal.Legend + StringResources.a() : StringResources.B()) + (signal.Kind.Length > 0 ? signal.Kind + (signal.IsPending ? StringResources.biz() : StringResources.biZ()) : StringResources.B())), signal.Tag == StringResources.bR() ? 1 : 2);
                // noteSide is 0 when there is no note or Metric4 is NaN, and otherwise the sign of
                // Metric4 minus Score.
                int noteSide = !signal.HasNote || double.IsNaN(signal.Metric4) ? 0 : Math.Sign(signal.Metric4 - signal.Score);
                // With a note and a direction, the tone is 1 when noteSide matches the direction
                // and 3 otherwise. Example: direction 1 with Metric4 below Score gives -1 and tone
                // 3. Without a direction, a noteSide of 0 takes the second word.
                builder.AddLine(StringResources.cW(), MarkupText.JoinField(!signal.HasNote ? StringResources.asf() : direction == 0 ? (noteSide > 0 ? StringResources.bJa() : StringResources.bJA()) : noteSide == direction ? StringResources.BBa() : StringResources.BBB(), (signal.Title.Length > 0 ? signal.Title : StringResources.B()) + (signal.Footnote.Length > 0 ? StringResources.a() + signal.Footnote : StringResources.B())), !signal.HasNote ? 5 : direction == 0 ? 0 : noteSide == direction ? 1 : 3);
                if (signal.Detail.Length > 0) builder.AddLine(StringResources.ty(), MarkupText.JoinField(signal.Detail, signal.Reference), Dc(signal.Pattern));
                var itemList = new List<string>();
                // Each entry's MinMove is shown scaled by 10; trailing entries show a fixed word
                // instead of alias and weight.
                foreach (var entry in signal.SignalItems) itemList.Add(entry.Name + StringResources.LP() + (entry.UseTrailing ? StringResources.JA() : MarkupText.TagText(entry.Priority == 0 ? 2 : Dc(entry.Priority), entry.Alias) + StringResources.bis() + (entry.MinMove * 10).ToString(StringResources.BR(), inv) + StringResources.biT()));
                builder.AddLine(StringResources.tz(), MarkupText.JoinField(signal.Code.Length > 0 ? signal.Code : StringResources.It(), string.Join(StringResources.bhw(), itemList.ToArray())), signal.Strength == 0 ? 2 : Dc(signal.Strength));
                // Risk tone by DistanceBand: 0 gives 0, 1 gives 2, and any other value gives 3.
                if (signal.RiskNote.Length > 0) builder.AddLine(StringResources.Ua(), signal.RiskNote, signal.DistanceBand == 0 ? 0 : signal.DistanceBand == 1 ? 2 : 3);
                if (signal.RiskDetail.Length > 0) builder.AddLine(StringResources.bJB(), signal.RiskDetail, signal.RiskCount > 0 ? 3 : signal.RiskCount < 0 ? 4 : 0);
                if (signal.IsAlert) builder.AddLine(StringResources.Ub(), MarkupText.JoinField(StringResources.bJb() + R2(signal.Metric2) + StringResources.bfl() + R2(signal.Metric3), signal.Epilogue), 0);
                // Only legend slots 1 to 3 are read here, bounded by the length of LegendNames.
                // Slot 0 is written later as a prefixed line. Slot 2 is always tone 2, and the
                // others follow IsPrimed.
                for (int idx = 1; idx < 4 && idx < signal.LegendNames.Length; idx++)
                {
                    if (!string.IsNullOrEmpty(signal.LegendNames[idx])) builder.AddLine(signal.LegendNames[idx], signal.LegendValues[idx] ?? StringResources.B(), idx == 2 ? 2 : (signal.IsPrimed ? 1 : 2));
                }
                // When the title starts with the resource prefix, its first seven characters are
                // dropped.
                if (signal.RawTitle.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bFY()), signal.RawTitle.StartsWith(StringResources.IT(), StringComparison.Ordinal) ? signal.RawTitle.Substring(7) : signal.RawTitle, confirmed ? 1 : 2);
                if (signal.Hint.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.aqG()), signal.Hint);
                if (signal.Description.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bfO()), signal.Description, signal.Strength == 0 ? 2 : Dc(signal.Strength));
                if (signal.PrimaryName.Length > 0) builder.AddLine(MarkupText.MarkPrefixed(StringResources.ts()), signal.PrimaryName + (signal.Stage.Length > 0 ? StringResources.a() + signal.Stage : StringResources.B()), Dc(signal.TrendDirection));
                if (signal.LegendNames.Length > 0 && !string.IsNullOrEmpty(signal.LegendNames[0])) builder.AddLine(MarkupText.MarkPrefixed(signal.LegendNames[0]), signal.LegendValues[0] ?? StringResources.B());
                foreach (var note in signal.Notes) builder.AddLine(MarkupText.MarkPrefixed(StringResources.bJC()), note);

                builder.AddSection(StringResources.Yl());
                // The component written with the CF name is excluded from both counts. A trailing
                // component adds to total but can never add to aligned.
                int aligned = 0, total = 0;
                foreach (var comp in signal.FlaggedItems)
                {
                    // Only four component names get a tag; any other name gets an empty tag.
                    string compTag = comp.Name == StringResources.CF() ? StringResources.bJE() : (comp.Name == StringResources.Cf() ? StringResources.bJd() : (comp.Name == StringResources.CG() ? StringResources.bJD() : (comp.Name == StringResources.Cg() ? StringResources.bJc() : StringResources.B())));
                    if (comp.UseTrailing)
                    {
                        builder.AddLine(comp.Name + StringResources.bhw() + compTag, MarkupText.JoinField(MarkupText.TagTextWithPrefix(5, StringResources.bZ()), StringResources.bJe()), 0);
                        if (comp.Name != StringResources.CF()) total++;
                    }
                    else
                    {
                        // The tone follows the sign of MinBars. The weight is clamped to [0, 1],
                        // e.g. MinMove 1.3 becomes 1 and -0.2 becomes 0, so the progress token and
                        // the ×10 figure stay in range.
                        int tone = comp.MinBars > 0 ? 1 : comp.MinBars < 0 ? 3 : 2;
                        double weight = Math.Max(0, Math.Min(1, comp.MinMove));
                        // Weight bands: 0.7 and above, 0.4 up to 0.7, and below 0.4.
                        string weightWord = weight >= 0.7 ? StringResources.bR() : weight >= 0.4 ? StringResources.br() : StringResources.bs();
                        string biasText;
                        // The CF component always gets a fixed bias text; the others follow the
                        // sign of MaxBars, and only a positive MaxBars counts as aligned.
                        if (comp.Name == StringResources.CF()) biasText = StringResources.bJg();
                        else if (comp.MaxBars > 0) biasText = MarkupText.TagText(1, StringResources.bJG());
                        else if (comp.MaxBars < 0) biasText = MarkupText.TagText(3, StringResources.bJf());
                        else biasText = MarkupText.TagText(2, StringResources.bJF());
                        if (comp.Name != StringResources.CF())
                        {
                            total++;
                            if (comp.MaxBars > 0) aligned++;
                        }
                        builder.AddLine(comp.Name + StringResources.bhw() + compTag, MarkupText.JoinField(MarkupText.TagTextWithPrefix(tone, comp.Alias) + MarkupText.BuildProgressToken(tone, weight) + MarkupText.TagText(tone, (weight * 10).ToString(StringResources.BR(), inv) + StringResources.biT()) + StringResources.bJH() + weightWord, biasText), tone);
                    }
                }
                // Closing summary: a heading chosen by the sign of Pattern, then the aligned count
                // over the total, e.g. "2" + separator + "3" when two of three counted components
                // have a positive MaxBars.
                builder.AddLine(StringResources.nN(), MarkupText.JoinField((signal.Pattern > 0 ? MarkupText.TagTextWithPrefix(1, StringResources.Ca()) : signal.Pattern < 0 ? MarkupText.TagTextWithPrefix(3, StringResources.BBB()) : MarkupText.TagTextWithPrefix(2, StringResources.Ii())) + aligned + StringResources.gx() + total + StringResources.bJh(), StringResources.bJI()), Dc(signal.Pattern));
            }
            catch (Exception ex) { builder.AddLine(StringResources.bJi(), ex.GetType().Name, 2); }
        }
    }
}
