/*
 * Holds plain data for chart overlays (line settings, labels, change records, items, sections and
 * groups), plus the logic that turns a scaling state into a compensation verdict and text helpers.
 * CompensationInfo.Create reads a ScaleState and its Preview ExitScenario and checks the cases in
 * a fixed order. The first case that matches sets Status, Detail, Summary, Color and Compensation,
 * using ValueFormatter for numbers and canonical names. ValueFormatter is stateless, except that
 * CanonicalName builds a lookup table once and keeps it in the shared LookupTables.IndexMap18.
 * Every label text comes from StringResources accessors, so string fields start from a resource
 * value rather than null.
 */
using Resources;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using VelneFenLib.MCEPro;
using Trading;

namespace Overlays {
   public sealed class LineSettings {
      public string Caption = StringResources.B();
      public double Opacity;
      public MpLineKind LineKind;
      public string Title = StringResources.B();
      public MpOverlayColor FillColor;
      public string Tooltip = StringResources.B();
      public MpOverlayColor BorderColor;
      public bool IsVisible;
      public bool IsDashed;
      public bool IsBold;
   }

   public sealed class ColorLabel {
      public string Label = StringResources.B();
      public string Value = StringResources.B();
      public MpOverlayColor TextColor = MpOverlayColor.Text;
   }

   /// <summary>
   /// Previous and Current start as NaN, so a value that was never set can be told apart from a
   /// real zero.
   /// </summary>
   public sealed class ChangeRecord {
      public MpChangeKind ChangeKind;
      public double Previous = double.NaN;
      public double Current = double.NaN;
      public string Note = StringResources.B();
   }

   /// <summary>
   /// Limit and Price default to NaN to mean unset, and Phase defaults to Real, so a new item is
   /// neither preview nor pending.
   /// </summary>
   public sealed class OverlayItem {
      public double Limit = double.NaN;

      public MpLineKind LineKind;

      public string LabelPrefix = StringResources.B();

      public string Line1 = StringResources.B();

      public string Line2 = StringResources.B();

      public string Line3 = StringResources.B();

      public string Line4 = StringResources.B();

      public string Line5 = StringResources.B();

      public string Line6 = StringResources.B();

      public string Line7 = StringResources.B();

      public double Price = double.NaN;

      public bool IsPreview {
         get {
            return Phase == MpPhase.Preview;
         }
      }

      /// <summary>
      /// Fading takes priority over phase: IsFaded returns 0.3 whatever Phase is. Otherwise Preview
      /// gives 0.6, Pending gives 0.8 and any other phase gives 1. For example, Phase Pending with
      /// IsFaded false yields 0.8.
      /// </summary>
      public float Alpha {
         get {
            if (!IsFaded) {
               if (Phase == MpPhase.Preview) {
                  return 0.6f;
               }
               if (Phase == MpPhase.Pending) {
                  return 0.8f;
               }
               return 1f;
            } else {
               return 0.3f;
            }
         }
      }

      public MpPillIcon PillIcon;

      public MpOverlayColor Color;

      public MpOverlayColor BackColor = MpOverlayColor.Text;

      public MpOverlayColor BlockedColor = MpOverlayColor.Blocked;

      public MpPhase Phase = MpPhase.Real;

      public bool IsEditable;

      public bool IsEnabled = true;

      public bool IsFaded;

      public string Footer = StringResources.B();

      public string Footnote = StringResources.B();

      public string Detail = StringResources.B();

      public MpOverlayColor MutedColor = MpOverlayColor.Muted;

      public MpOverlayColor MutedTextColor = MpOverlayColor.Muted;

      public string Suffix = StringResources.B();

      public MpOverlayColor AccentColor = MpOverlayColor.Text;

      /// <summary>
      /// Starts from LabelPrefix and appends a separator plus the line for each non-empty entry
      /// among Line1, Line2, Line3, Line4 and Line6, in that order. Line5 and Line7 are not part of
      /// this text. With only Line1 and Line3 set, the result is prefix, separator, Line1,
      /// separator, Line3.
      /// </summary>
      public string LabelText {
         get {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(LabelPrefix);
            string[] array = new string[]{
               this.Line1,
               this.Line2,
               this.Line3,
               this.Line4,
               this.Line6
            };
            for (int i = 0; i < array.Length; i++) {
               string text = array[i];
               if (!string.IsNullOrEmpty(text)) {
                  stringBuilder.Append(StringResources.uh()).Append(text);
               }
            }
            return stringBuilder.ToString();
         }
      }
   }

   public sealed class OverlaySection {
      public string Name = StringResources.B();

      public string Description = StringResources.B();

      public MpOverlayColor HeaderColor = MpOverlayColor.Muted;

      public MpOverlayColor ValueColor = MpOverlayColor.Text;

      public double Weight = double.NaN;

      public bool IsActive;

      public bool IsMarked;
   }

   /// <summary>
   /// Items and Archive are readonly references, so the lists can be filled and cleared but never
   /// replaced.
   /// </summary>
   public sealed class OverlayGroup {
      public readonly System.Collections.Generic.List<OverlaySection> Items = new System.Collections.Generic.List<OverlaySection>();

      public readonly System.Collections.Generic.List<OverlaySection> Archive = new System.Collections.Generic.List<OverlaySection>();

      public string Title = StringResources.BVu();

      public string Summary = StringResources.B();

      public MpPhase Phase = MpPhase.Real;

      /// <summary>
      /// Returns the first section in Items order whose Name starts with prefix, using ordinal
      /// (case-sensitive, culture-independent) comparison. Archive is not searched, and the method
      /// returns null when nothing matches.
      /// </summary>
      public OverlaySection FindByPrefix(string prefix) {
         foreach (OverlaySection section in Items) {
            if (section.Name.StartsWith(prefix, StringComparison.Ordinal)) {
               OverlaySection result = section;
               return result;
            }
         }
         return null;
      }
   }

   /// <summary>
   /// Compensation is -1 when scaling is blocked, 0 when it is allowed but compensation is refused,
   /// and 1 when compensation is granted. Compensa is true only for 1.
   /// </summary>
   public sealed class CompensationInfo {
      public string Status = StringResources.B();

      public string Summary = StringResources.B();

      public string Detail = StringResources.B();

      public int Compensation;

      public double Limit = double.NaN;

      /// <summary>
      /// This default applies only to instances built directly; Create overwrites it with the
      /// tolerance passed in.
      /// </summary>
      public double Tolerance = 1.5;

      public double Target = double.NaN;

      public double Entry = double.NaN;

      public bool Compensa {
         get {
            return Compensation > 0;
         }
      }

      public MpOverlayColor Color = MpOverlayColor.Muted;

      /// <summary>
      /// Formats with invariant culture, so the decimal separator is always '.', and then swaps it
      /// for ','. The output therefore does not depend on the current culture.
      /// </summary>
      private static string FormatNumber(double value) {
         return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture).Replace('.', ',');
      }

      /// <summary>
      /// Uses exact string equality against three resource labels; the same three strings are also
      /// keys in the CanonicalName table.
      /// </summary>
      public static bool IsKnownLabel(string label) {
         return label == StringResources.Btz() || label == StringResources.BVV() || label == StringResources.BVv();
      }

      /// <summary>
      /// A null state gives null. Otherwise the checks run in this order: blocked, no usable
      /// outcome, unknown stop price, protected, insufficient coverage, granted. Each check returns
      /// as soon as it matches.
      /// </summary>
      public static CompensationInfo Create(ScaleState state, double tolerance) {
         if (state == null) {
            return null;
         }
         CompensationInfo info = new CompensationInfo();
         info.Tolerance = tolerance;
         // Target, Entry and Limit are copied before any branch, so even blocked results carry the
         // preview figures; without a preview they stay NaN.
         ExitScenario scenario = state.Preview;
         if (scenario != null) {
            info.Target = scenario.ExitShortfall;
            info.Entry = scenario.ExitPrice;
            info.Limit = scenario.ExitStopCoverage;
         }
         // Any state other than Allowed is blocked: Compensation -1 and Blocked color whichever
         // text path follows.
         if (state.State != MpScaleState.Allowed) {
            info.Compensation = -1;
            info.Color = MpOverlayColor.Blocked;
            // Takes the special path for a known block label, or for an unfilled preview with a
            // valid outcome whose shortfall exceeds the price by more than 1e-9. Shortfall 101
            // with price 100 matches; equal values do not, because of the epsilon.
            if (IsKnownLabel(state.BlockReason) || (scenario != null && !scenario.IsFilled && scenario.ExitOutcome != null && scenario.ExitOutcome.IsValid && scenario.ExitShortfall > scenario.ExitPrice + 1e-09)) {
               info.Status = StringResources.BVV();
               // The shortfall and price figures are only shown when an outcome with IsValid set exists.
               // Otherwise a fixed text is used, because those values may be NaN or missing.
               info.Detail = (scenario != null && scenario.ExitOutcome != null && scenario.ExitOutcome.IsValid) ? (StringResources.BVw() + ValueFormatter.FormatValue(scenario.ExitShortfall) + StringResources.BVX() + ValueFormatter.FormatValue(scenario.ExitPrice)) : StringResources.BVW();
               info.Summary = StringResources.BVx() + info.Detail + StringResources.BVY();
            } else {
               // An empty or null reason is replaced by a default status. The detail is the
               // canonical name of that status, followed by BlockDetail only when it is non-empty.
               info.Status = string.IsNullOrEmpty(state.BlockReason) ? StringResources.aEq() : state.BlockReason;
               info.Detail = ValueFormatter.CanonicalName(info.Status) + ((state.BlockDetail.Length > 0) ? (StringResources.a() + state.BlockDetail) : StringResources.B());
               info.Summary = StringResources.BVx() + info.Detail;
            }
            return info;
         }
         // Allowed, but with no preview, no outcome or an outcome without IsValid: compensation is
         // 0 and the color is NearLimit.
         if (scenario == null || scenario.ExitOutcome == null || !scenario.ExitOutcome.IsValid) {
            info.Compensation = 0;
            info.Status = StringResources.BVy();
            info.Detail = StringResources.BVZ();
            info.Summary = StringResources.BVz() + info.Detail;
            info.Color = MpOverlayColor.NearLimit;
            return info;
         }
         // The outcome can be usable (IsValid set) while its StopPrice is still NaN. That case is reported
         // apart from the other cases and does not allow compensation.
         if (double.IsNaN(scenario.ExitOutcome.StopPrice)) {
            info.Compensation = 0;
            info.Status = StringResources.BvA();
            info.Detail = StringResources.Bva();
            info.Summary = StringResources.BvB();
            info.Color = MpOverlayColor.NearLimit;
            return info;
         }
         // For a protected outcome, compensation is granted only when the net PnL at the stop is
         // strictly positive; exactly 0.0 gives 0. Summary prefix and color both follow that
         // result.
         if (scenario.ExitOutcome.Protected) {
            info.Compensation = ((scenario.ExitNetPnlAtStop > 0.0) ? 1 : 0);
            info.Status = StringResources.Bvb();
            info.Detail = StringResources.BvC();
            info.Summary = ((info.Compensation > 0) ? StringResources.Bvc() : StringResources.BVz()) + info.Detail;
            info.Color = ((info.Compensation > 0) ? MpOverlayColor.Deviation : MpOverlayColor.Blocked);
            return info;
         }
         // Coverage must reach tolerance minus 1e-9. With tolerance 1.5, a coverage of
         // 1.4999999995 passes because the bound is 1.499999999, while 1.49 fails. NaN coverage
         // always fails.
         if (double.IsNaN(scenario.ExitStopCoverage) || scenario.ExitStopCoverage < tolerance - 1e-09) {
            info.Compensation = 0;
            info.Status = StringResources.BvD();
            // NaN coverage is shown with the placeholder text instead of being formatted, since
            // FormatNumber would print NaN.
            info.Detail = (StringResources.Bvd() + (double.IsNaN(scenario.ExitStopCoverage) ? StringResources.Ba() : FormatNumber(scenario.ExitStopCoverage)) + StringResources.bH() + FormatNumber(tolerance));
            info.Summary = StringResources.BVz() + info.Detail;
            info.Color = MpOverlayColor.NearLimit;
            return info;
         }
         // Reached only for an Allowed state with a valid outcome, a known stop price, no
         // protection and coverage at or above the tolerance bound.
         info.Compensation = 1;
         info.Status = StringResources.BvE();
         info.Detail = StringResources.Bvd() + FormatNumber(scenario.ExitStopCoverage) + StringResources.aFw() + FormatNumber(tolerance);
         info.Summary = StringResources.Bvc() + info.Detail;
         info.Color = MpOverlayColor.Allowed;
         return info;
      }
   }

   /// <summary>
   /// Each number formatter returns the same placeholder text for NaN instead of a formatted value.
   /// </summary>
   public static class ValueFormatter {
      public static string FormatValue(double value) {
         return double.IsNaN(value) ? StringResources.Ba() : (NumberFormat.FormatRounded(value) + StringResources.Ls());
      }

      public static string FormatPlain(double value) {
         return double.IsNaN(value) ? StringResources.Ba() : (NumberFormat.FormatSigned(value) + StringResources.Ls());
      }

      /// <summary>
      /// Unlike the two formatters above, this one also maps positive and negative infinity to the
      /// placeholder, so a ratio divided by zero is not printed.
      /// </summary>
      public static string FormatPercent(double value) {
         return (double.IsNaN(value) || double.IsInfinity(value)) ? StringResources.Ba() : (NumberFormat.FormatPlain(value) + StringResources.Bve());
      }

      /// <summary>
      /// The singular suffix is used only for exactly 1; zero and negative counts take the plural
      /// suffix.
      /// </summary>
      public static string FormatCount(int count) {
         return count.ToString() + ((count == 1) ? StringResources.iL() : StringResources.ik());
      }

      /// <summary>
      /// Any order type other than StopMarket, Limit and Market falls to the default label.
      /// </summary>
      public static string OrderTypeLabel(MpOrderType orderType) {
         switch (orderType) {
            case MpOrderType.StopMarket:
               return StringResources.Bvf();
            case MpOrderType.Limit:
               return StringResources.BvG();
            case MpOrderType.Market:
               return StringResources.Bdb();
            default:
               return StringResources.BvF();
         }
      }

      /// <summary>
      /// Maps a known internal name to its display text through an index table. Several keys share
      /// one output (indices 1 to 3 all return the same text). A null name is looked up as
      /// StringResources.B(), which is key 0. An unknown name is returned unchanged.
      /// </summary>
      public static string CanonicalName(string name) {
         string text = name ?? StringResources.B();
         if (text != null) {
            // The table is built on the first call and kept in a shared static. Dictionary.Add
            // throws on a duplicate key, so every resource key here must stay distinct.
            if (LookupTables.IndexMap18 == null) {
               System.Collections.Generic.Dictionary<string, int> map = new System.Collections.Generic.Dictionary<string, int>(24);
               map.Add(StringResources.B(), 0);
               map.Add(StringResources.Nf(), 1);
               map.Add(StringResources.Btz(), 2);
               map.Add(StringResources.Bvg(), 3);
               map.Add(StringResources.BvH(), 4);
               map.Add(StringResources.BUa(), 5);
               map.Add(StringResources.BUF(), 6);
               map.Add(StringResources.BVs(), 7);
               map.Add(StringResources.BUA(), 8);
               map.Add(StringResources.BVt(), 9);
               map.Add(StringResources.BUu(), 10);
               map.Add(StringResources.BUO(), 11);
               map.Add(StringResources.BUj(), 12);
               map.Add(StringResources.Bvh(), 13);
               map.Add(StringResources.BVV(), 14);
               map.Add(StringResources.BVv(), 15);
               map.Add(StringResources.BvI(), 16);
               map.Add(StringResources.BVT(), 17);
               map.Add(StringResources.BUC(), 18);
               map.Add(StringResources.BVU(), 19);
               map.Add(StringResources.BVS(), 20);
               map.Add(StringResources.Bvi(), 21);
               map.Add(StringResources.BvJ(), 22);
               map.Add(StringResources.Bvj(), 23);
               LookupTables.IndexMap18 = map;
            }
            int num;
            // Keys use the dictionary's default comparer, which is ordinal and case-sensitive, so
            // names must match exactly.
            if (LookupTables.IndexMap18.TryGetValue(text, out num)) {
               switch (num) {
                  case 0:
                     return StringResources.B();
                  case 1:
                  case 2:
                  case 3:
                     return StringResources.BvK();
                  case 4:
                     return StringResources.Bvk();
                  case 5:
                     return StringResources.BvL();
                  case 6:
                     return StringResources.Bvl();
                  case 7:
                     return StringResources.BvM();
                  case 8:
                     return StringResources.Bvm();
                  case 9:
                     return StringResources.BvN();
                  case 10:
                     return StringResources.Bvn();
                  case 11:
                     return StringResources.BvO();
                  case 12:
                     return StringResources.avS();
                  case 13:
                     return StringResources.Bvo();
                  case 14:
                     return StringResources.BvP();
                  case 15:
                     return StringResources.Bvp();
                  case 16:
                     return StringResources.BvQ();
                  case 17:
                     return StringResources.Bvq();
                  case 18:
                     return StringResources.BvR();
                  case 19:
                     return StringResources.Bvr();
                  case 20:
                     return StringResources.BvS();
                  case 21:
                     return StringResources.Bvs();
                  case 22:
                     return StringResources.BvT();
                  case 23:
                     return StringResources.Bvt();
               }
            }
         }
         return name;
      }

      /// <summary>
      /// Target, Stop, Entry and ScaleIn each have their own label; any other role gets the
      /// fallback label.
      /// </summary>
      public static string OrderRoleLabel(MpOrderRole role) {
         if (role != MpOrderRole.Target) {
            if (role == MpOrderRole.Stop) {
               return StringResources.Pw();
            }
            if (role == MpOrderRole.Entry) {
               return StringResources.Oj();
            }
            if (role == MpOrderRole.ScaleIn) {
               return StringResources.BvU();
            }
         }
         else {
            return StringResources.amx();
         }
         return StringResources.atI();
      }

      /// <summary>
      /// Uses ordinal substring search and stops at the first word found; an empty word list
      /// returns false.
      /// </summary>
      private static bool ContainsAny(string text, params string[] words) {
         foreach (string value in words) {
            if (text.Contains(value)) {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// A null message is treated as StringResources.B(). The text is lowered with the invariant
      /// culture before the eleven resource words are searched as they stand.
      /// </summary>
      public static bool IsTargetLike(string message) {
         string text = (message ?? StringResources.B()).ToLowerInvariant();
         return ContainsAny(text, new string[] {
            StringResources.Bvu(),
            StringResources.BvV(),
            StringResources.Bvv(),
            StringResources.BvW(),
            StringResources.Bvw(),
            StringResources.BvX(),
            StringResources.Bvx(),
            StringResources.BvY(),
            StringResources.Bvy(),
            StringResources.BvZ(),
            StringResources.Bvz()
         });
      }

      /// <summary>
      /// Both conditions must hold: the text contains the BWA word, and it also contains at least
      /// one of the seven qualifier words. Either alone gives false.
      /// </summary>
      public static bool IsTrailingWord(string message) {
         string text = (message ?? StringResources.B()).ToLowerInvariant();
         if (!text.Contains(StringResources.BWA())) {
            return false;
         }
         return ContainsAny(text, new string[] {
            StringResources.BWa(),
            StringResources.BWB(),
            StringResources.BWb(),
            StringResources.BWC(),
            StringResources.BWc(),
            StringResources.BWD(),
            StringResources.BWd()
         });
      }

      /// <summary>
      /// The prefix is the order's role label, or a fixed label when order is null. The message is
      /// trimmed and cut to 160 characters, then marked with a suffix; a 200-character message
      /// keeps its first 160.
      /// </summary>
      public static string BuildLabel(Order2 order, string message, bool detailed) {
         string text = (order != null) ? ValueFormatter.OrderRoleLabel(order.Role) : StringResources.Box();
         string text2 = (message ?? StringResources.B()).Trim();
         if (text2.Length > 160) {
            text2 = text2.Substring(0, 160) + StringResources.Bpi();
         }
         // The trailing check runs before the target check, so a message matching both gets the
         // trailing label. Both checks see the full original message, so words beyond the
         // 160-character cut are still detected.
         if (IsTrailingWord(message)) {
            return text + StringResources.BWE();
         }
         if (IsTargetLike(message)) {
            return text + StringResources.BWe();
         }
         // Only the separator differs between detailed and plain output; both append the trimmed,
         // possibly shortened message.
         if (detailed) {
            return text + StringResources.BWF() + text2;
         }
         return text + StringResources.BWf() + text2;
      }
   }
}
