/*
 * Turns option flags and zone-analysis candidates into evaluator settings, trade setups and
 * display text. ApplyOptions copies a ProtectionOptions instance onto a SetupEvaluator, and
 * ApplyDefaults fixes an AutoTrader's settings. IsSupportedSetup and DescribeSetup filter and
 * label existing TradeSetup objects. For ZoneRecord candidates, GradeOf buckets ZoneScore into A,
 * B or C, PickTopResults keeps one winner per direction by sorting with CompareHero, and
 * ToSetupRecord builds a TradeSetup from a winner, with DescribeDetails supplying its flag text.
 * The class keeps no state of its own beyond the HeaderLabels array.
 */
using Resources;
using VelneFenLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using Trading3;

namespace App.Trading.Zones
{
    public static class SetupAnalysis
    {
        /// <summary>
        /// These seven resource strings are the same ones, in the same order, that Summarize emits
        /// for its first seven options, and some also come back from DescribeSetup, so a header
        /// column and a row label can share text.
        /// </summary>
        public static readonly string[] HeaderLabels = new string[]
        {
            StringResources.Nz(),
            StringResources.sN(),
            StringResources.aNY(),
            StringResources.aNZ(),
            StringResources.anA(),
            StringResources.UN(),
            StringResources.aNv()
        };

        /// <summary>
        /// Uses the same separator as Summarize and the Detail line built in ToSetupRecord.
        /// </summary>
        public static string HeaderText()
        {
            return string.Join(StringResources.a(), HeaderLabels);
        }

        /// <summary>
        /// Works in two passes: every switch is turned off first, then only the ones tied to a
        /// filter are turned back on. MotorEnabled, StructureEnabled and useApertura5 are cleared
        /// and then overwritten, so the final value comes from filters. The slot arrays must hold
        /// at least 16 entries because indices 1 through 15 are written.
        /// </summary>
        public static void ApplyOptions(SetupEvaluator state, ProtectionOptions filters, double minMoveUnit)
        {
            state.useAperturaSignal = false;
            state.useApertura5 = false;
            state.MotorEnabled = false;
            state.VwapReactionEnabled = false;
            state.PocReactionEnabled = false;
            state.ZoneReactionEnabled = false;
            state.TrainEnabled = false;
            state.StructureEnabled = false;
            state.ReversionEnabled = false;
            // Slot 0 is never touched, so it keeps whatever value it already had.
            for (int i = 1; i <= 15; i++)
            {
                state.slotEnabled[i] = false;
                state.ReactionAllowedUp[i] = false;
                state.ReactionAllowedDown[i] = false;
            }
            // Only slots 1, 12, 4 and 15 can end up enabled; every other slot from 1 to 15 stays
            // off.
            state.slotEnabled[1] = filters.IncludeOptionOne;
            state.slotEnabled[12] = filters.IncludeOptionTwo;
            state.slotEnabled[4] = filters.IncludeOptionThree;
            state.ReactionAllowedUp[4] = false;
            state.ReactionAllowedDown[4] = filters.IncludeOptionThree;
            state.slotEnabled[15] = filters.IncludeSetupStatus;
            // For example, with IncludeSetupStatus and SetupFirstMode true but SetupSecondMode
            // false, slot 15 is on, up reactions are allowed and down reactions are not.
            state.ReactionAllowedUp[15] = filters.IncludeSetupStatus && filters.SetupFirstMode;
            state.ReactionAllowedDown[15] = filters.IncludeSetupStatus && filters.SetupSecondMode;
            state.P1Enabled = filters.IncludeOptionOne;
            state.P12Enabled = filters.IncludeOptionTwo;
            // P11 is forced off whatever the filters say.
            state.P11Enabled = false;
            state.OsE1Enabled = filters.IncludeBaseline;
            state.OsE2Enabled = filters.IncludeCbwAlt;
            state.OsE3Enabled = filters.IncludeAscItem;
            state.MotorEnabled = filters.IncludeNz;
            state.StructureEnabled = filters.IncludeAry;
            state.useApertura5 = filters.IncludeCbwPlain;
            state.MinMoveUnit = minMoveUnit;
        }

        /// <summary>
        /// Reads no input and overwrites these settings on every call, so any earlier values on the
        /// trader are lost.
        /// </summary>
        public static void ApplyDefaults(AutoTrader trader)
        {
            trader.LegacyMode = true;
            trader.PrioritizeByScore = true;
            trader.MinimumScore = 0;
            trader.OverlapScoreGap = int.MaxValue;
            trader.MaxConcurrentTrades = 1;
            trader.LicenseExempt = true;
            trader.ApplyNewsGuard2 = true;
        }

        /// <summary>
        /// The checks run in order and the first match wins. A null setup is rejected before
        /// AutoTrader is consulted.
        /// </summary>
        public static bool IsSupportedSetup(TradeSetup setup)
        {
            if (setup == null)
            {
                return false;
            }
            if (AutoTrader.IsTradeable(setup))
            {
                return true;
            }
            if (setup.SetupKind == MpSetupKind.OsE1)
            {
                return true;
            }
            if (setup.SetupKind == MpSetupKind.P15 && setup.Timeframe == StringResources.lC())
            {
                return true;
            }
            // In records built by ToSetupRecord, Rank holds the candidate's Direction, so a
            // negative Rank there matches direction -1.
            if (setup.SetupKind == MpSetupKind.P4 && setup.Timeframe == StringResources.lC() && setup.Rank < 0)
            {
                return true;
            }
            if ((setup.SetupKind == MpSetupKind.P1 || setup.SetupKind == MpSetupKind.P12) && setup.Timeframe == StringResources.lH())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The core-signal and conflict checks run before the kind switch, so they override any
        /// label based on SetupKind.
        /// </summary>
        public static string DescribeSetup(TradeSetup setup)
        {
            if (AutoTrader.IsCoreSignal(setup))
            {
                return StringResources.aNV();
            }
            if (AutoTrader.IsConflictSignal(setup))
            {
                return StringResources.aNv();
            }
            switch (setup.SetupKind)
            {
                case MpSetupKind.OsE1:
                    return StringResources.Nz();
                case MpSetupKind.P15:
                    return StringResources.sN();
                case MpSetupKind.P4:
                    return StringResources.Ul();
                case MpSetupKind.P1:
                    return setup.Timeframe == StringResources.lH() ? StringResources.apU() : StringResources.Uk();
                case MpSetupKind.P12:
                    return setup.Timeframe == StringResources.lH() ? StringResources.apu() : StringResources.UL();
                default:
                    // The timeframe is appended only when it differs from the lC() value;
                    // otherwise the B() resource is appended instead.
                    return SetupDescriptor.KindToText(setup.SetupKind) + (setup.Timeframe != StringResources.lC() ? StringResources.Ba() + setup.Timeframe : StringResources.B());
            }
        }

        /// <summary>
        /// A null candidate scores 0 and grades 'C'. The bounds are inclusive: 70.0 gives 'A', 69.9
        /// gives 'B' and 49.9 gives 'C'. A NaN score fails both comparisons and also grades 'C'.
        /// </summary>
        public static char GradeOf(ZoneRecord candidate)
        {
            double score = candidate != null ? candidate.ZoneScore : 0.0;
            if (score >= 70.0)
            {
                return 'A';
            }
            if (score >= 50.0)
            {
                return 'B';
            }
            return 'C';
        }

        /// <summary>
        /// Returns the same B() string for a null candidate and for one with no flags set. A null
        /// Zone skips only the three zone flags, and the candidate-level flags are still checked.
        /// </summary>
        public static string DescribeDetails(ZoneRecord candidate)
        {
            if (candidate == null)
            {
                return StringResources.B();
            }
            List<string> flags = new List<string>();
            ZoneSnapshot zone = candidate.Zone;
            if (zone != null && zone.IsBull)
            {
                flags.Add(StringResources.apV());
            }
            if (zone != null && zone.IsBear)
            {
                flags.Add(StringResources.apv());
            }
            if (zone != null && zone.HasFvg)
            {
                flags.Add(StringResources.aoK());
            }
            if (candidate.IsVolumeConfirmed)
            {
                flags.Add(StringResources.apW());
            }
            if (candidate.HasLiquiditySweep)
            {
                flags.Add(StringResources.apw());
            }
            if (candidate.HasBOS)
            {
                flags.Add(StringResources.apX());
            }
            if (candidate.ZoneFresh)
            {
                flags.Add(StringResources.apx());
            }
            // The flags are joined in the fixed order they were tested, behind the apY() prefix.
            if (flags.Count != 0)
            {
                return StringResources.apY() + string.Join(StringResources.DI(), flags.ToArray());
            }
            return StringResources.B();
        }

        /// <summary>
        /// desktopCandidates must not be null. The result holds at most two records: the winner for
        /// direction 1 first, then the winner for -1. Candidates with any other Direction value are
        /// dropped and never reported in why.
        /// </summary>
        public static List<ZoneRecord> PickTopResults(List<ZoneRecord> desktopCandidates, List<KeyValuePair<ZoneRecord, string>> why)
        {
            List<ZoneRecord> hero = new List<ZoneRecord>();
            int[] dirs = new int[] { 1, -1 };
            foreach (int dir in dirs)
            {
                List<ZoneRecord> list = desktopCandidates.FindAll(p => p.Direction == dir);
                if (list.Count != 0)
                {
                    list.Sort(CompareHero);
                    // After the sort, index 0 is the best by grade, then score, then OpportunityId.
                    // Every later entry is a loser for this direction.
                    hero.Add(list[0]);
                    for (int i = 1; i < list.Count; i++)
                    {
                        if (why != null)
                        {
                            // Each loser entry records its own grade, score and flags next to the
                            // winner's grade, score and OpportunityId. Scores are formatted with
                            // the invariant culture so the text does not change with the machine's
                            // locale.
                            why.Add(new KeyValuePair<ZoneRecord, string>(list[i], StringResources.apy() + GradeOf(list[i]) + StringResources.aM() + list[i].ZoneScore.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aN() + DescribeDetails(list[i]) + StringResources.apZ() + GradeOf(list[0]) + StringResources.aM() + list[0].ZoneScore.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.apz() + list[0].OpportunityId));
                        }
                    }
                }
            }
            return hero;
        }

        /// <summary>
        /// candidate must not be null because it is dereferenced straight away. The entry, target
        /// and stop prices are copied as they stand, with no check that they form a consistent
        /// trade.
        /// </summary>
        public static TradeSetup ToSetupRecord(ZoneRecord candidate)
        {
            TradeSetup setup = new TradeSetup();
            setup.SetupKind = MpSetupKind.Motor;
            setup.Timeframe = StringResources.aoQ();
            setup.Rank = candidate.Direction;
            setup.Entry = candidate.EntryPrice;
            setup.Risk = candidate.StopPrice;
            setup.TakeProfit = candidate.TargetPrice;
            setup.StopLoss = candidate.StopPrice;
            setup.IsValid = true;
            // Time is formatted with the invariant culture, so the headline does not vary with the
            // locale.
            setup.Headline = StringResources.aQA() + candidate.OpportunityId + StringResources.p() + candidate.Time.ToString(StringResources.mJ(), CultureInfo.InvariantCulture);
            // A Direction of 0 takes the same text as -1, because only a value above 0 selects
            // bD(). A null Zone falls back to the B() resource instead of a tag.
            setup.Detail = StringResources.aQa() + ((candidate.Direction > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.a() + candidate.OpportunityId + StringResources.a() + (candidate.Zone != null ? candidate.Zone.Tag : StringResources.B()) + StringResources.aQB() + GradeOf(candidate) + StringResources.aM() + candidate.ZoneScore.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aN() + DescribeDetails(candidate) + StringResources.MQ() + candidate.StopPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aQb() + candidate.TargetPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
            return setup;
        }

        /// <summary>
        /// Grades compare as characters, so ascending order puts 'A' before 'B' before 'C'. Within
        /// a grade the higher ZoneScore comes first, and equal scores fall back to an ordinal
        /// OpportunityId comparison. List.Sort is not stable, so this last key keeps the winner the
        /// same from run to run.
        /// </summary>
        private static int CompareHero(ZoneRecord a, ZoneRecord b)
        {
            int dirCmp = GradeOf(a).CompareTo(GradeOf(b));
            if (dirCmp != 0)
            {
                return dirCmp;
            }
            dirCmp = b.ZoneScore.CompareTo(a.ZoneScore);
            if (dirCmp == 0)
            {
                return string.CompareOrdinal(a.OpportunityId, b.OpportunityId);
            }
            return dirCmp;
        }

        /// <summary>
        /// Five of the switches (IncludeNz, IncludeAry, IncludeCbwPlain, IncludeCbwAlt,
        /// IncludeAscItem) start off, and all the others start on.
        /// </summary>
        public sealed class ProtectionOptions
        {
            public bool IncludeNz;
            public bool IncludeAry;
            public bool IncludeCbwPlain;
            public bool IncludeCbwAlt;
            public bool IncludeAscItem;
            public bool IncludeBaseline = true;
            public bool IncludeSetupStatus = true;
            public bool SetupFirstMode = true;
            public bool SetupSecondMode = true;
            public bool IncludeOptionOne = true;
            public bool IncludeOptionTwo = true;
            public bool IncludeOptionThree = true;
            public bool IncludeOptionFour = true;
            public bool IncludeOptionFive = true;

            /// <summary>
            /// Lists each enabled switch as resource text, joined with the header separator, and
            /// returns Bo() when nothing is enabled.
            /// </summary>
            public string Summarize()
            {
                List<string> items = new List<string>();
                if (IncludeBaseline)
                {
                    items.Add(StringResources.Nz());
                }
                if (IncludeSetupStatus)
                {
                    // The suffix covers four cases: both modes give B(), only the first gives
                    // CBv(), only the second gives CBV(), and neither gives CBu().
                    items.Add(StringResources.sN() + (SetupFirstMode && SetupSecondMode ? StringResources.B() : SetupFirstMode ? StringResources.CBv() : SetupSecondMode ? StringResources.CBV() : StringResources.CBu()));
                }
                if (IncludeOptionOne)
                {
                    items.Add(StringResources.aNY());
                }
                if (IncludeOptionTwo)
                {
                    items.Add(StringResources.aNZ());
                }
                if (IncludeOptionThree)
                {
                    items.Add(StringResources.anA());
                }
                if (IncludeOptionFour)
                {
                    items.Add(StringResources.UN());
                }
                if (IncludeOptionFive)
                {
                    items.Add(StringResources.aNv());
                }
                if (IncludeNz)
                {
                    items.Add(StringResources.NZ());
                }
                if (IncludeAry)
                {
                    items.Add(StringResources.ary());
                }
                if (IncludeCbwPlain)
                {
                    items.Add(StringResources.CBW());
                }
                if (IncludeCbwAlt)
                {
                    items.Add(StringResources.CBw());
                }
                if (IncludeAscItem)
                {
                    items.Add(StringResources.aSc());
                }
                if (items.Count != 0)
                {
                    return string.Join(StringResources.a(), items.ToArray());
                }
                return StringResources.Bo();
            }
        }
    }
}
