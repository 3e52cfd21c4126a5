/*
 * Maps the MpIzeStage and MpIzeReject enums to ranks, successor stages and display strings.
 * StageRank gives each stage a sort key, and NextStage uses it to send every earlier stage to
 * FIRST_TOUCH before walking the entry chain case by case. AdvanceAfterTouch does a similar walk
 * by enum arithmetic instead. ParseReject turns a reject name, as TraceRecord writes it, back into
 * the enum, with empty text meaning NONE.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public static class EntryRules
    {
        /// <summary>
        /// The entry chain in order. NextStage follows it but never returns WAIT_NEW_PULLBACK or
        /// IZ_SCALEIN.
        /// </summary>
        public static readonly MpIzeStage[] EntryStageOrder = {
            MpIzeStage.FIRST_TOUCH, MpIzeStage.LOCAL_SWEEP_1M, MpIzeStage.DISPLACEMENT_1M,
            MpIzeStage.MSS_1M, MpIzeStage.CONFIRMATION, MpIzeStage.ANTI_CHASE,
            MpIzeStage.WAIT_NEW_PULLBACK, MpIzeStage.ROOM_TO_TARGET, MpIzeStage.RISK_OK,
            MpIzeStage.IZ_ENTRY, MpIzeStage.IZ_SCALEIN
        };

        /// <summary>
        /// The setup stages. IsSetupStage does not read this array; it tests the LIQUIDITY to
        /// FRESH_MITIGATED range by enum value.
        /// </summary>
        public static readonly MpIzeStage[] LiquidityStages = {
            MpIzeStage.LIQUIDITY, MpIzeStage.SWEEP, MpIzeStage.INSTITUTIONAL_ZONE,
            MpIzeStage.DISPLACEMENT, MpIzeStage.BOS_MSS, MpIzeStage.FVG, MpIzeStage.FRESH_MITIGATED
        };

        /// <summary>
        /// Returns long text for each listed reason, and any value without a case returns its enum
        /// name.
        /// </summary>
        public static string DescribeReject(MpIzeReject reject)
        {
            switch (reject)
            {
                case MpIzeReject.NONE: return StringResources.B();
                case MpIzeReject.LIQ_NONE_AVAILABLE: return StringResources.aJw();
                case MpIzeReject.SWEEP_NO_LIQUIDITY: return StringResources.aJX();
                case MpIzeReject.SWEEP_ALREADY_TAKEN: return StringResources.aJx();
                case MpIzeReject.SWEEP_NOT_REACHED: return StringResources.aJY();
                case MpIzeReject.SWEEP_NO_CLOSE_BACK: return StringResources.aJy();
                case MpIzeReject.ZONE_REJECTED_WIDTH: return StringResources.aJZ();
                case MpIzeReject.ZONE_OVERLAP_SUPPRESSED: return StringResources.aJz();
                case MpIzeReject.DISP_NO_STRONG_BODY: return StringResources.ajA();
                case MpIzeReject.BOS_NOT_IN_LEG: return StringResources.aja();
                case MpIzeReject.FVG_ABSENT: return StringResources.ajB();
                case MpIzeReject.FVG_BELOW_A: return StringResources.ajb();
                case MpIzeReject.TOUCH_NOT_FIRST: return StringResources.ajC();
                case MpIzeReject.ZONE_INVALIDATED_STRUCTURAL: return StringResources.ajc();
                case MpIzeReject.ZONE_OPPOSITE_BOS: return StringResources.ajD();
                case MpIzeReject.ZONE_FULLY_MITIGATED: return StringResources.ajd();
                case MpIzeReject.ZONE_TOO_MANY_TOUCHES: return StringResources.ajE();
                case MpIzeReject.ZONE_EXPIRED: return StringResources.aje();
                case MpIzeReject.ZONE_NO_REACTION: return StringResources.ajF();
                case MpIzeReject.ZONE_NO_MSS: return StringResources.ajf();
                case MpIzeReject.ZONE_NO_CONFIRMATION: return StringResources.ajG();
                case MpIzeReject.ZONE_ENTRY_EXTENDED: return StringResources.ajg();
                case MpIzeReject.ZONE_NO_TARGET_ROOM: return StringResources.ajH();
                case MpIzeReject.ZONE_RISK_BLOCKED: return StringResources.ajh();
                case MpIzeReject.END_OF_DATA: return StringResources.ajI();
                case MpIzeReject.NO_HTF_LIQUIDITY: return StringResources.aji();
                case MpIzeReject.WNP_EXPIRED: return StringResources.ajJ();
                case MpIzeReject.WNP_REACTION_LOST: return StringResources.ajj();
                case MpIzeReject.ZONE_REJECTED_NOT_OB: return StringResources.ajK();
                case MpIzeReject.ZONE_NO_SWING15_TARGET: return StringResources.ajk();
                case MpIzeReject.FIRST_TOUCH_SPENT: return StringResources.ajL();
                default: return reject.ToString();
            }
        }

        /// <summary>
        /// Gives short labels for twelve reasons besides NONE. NONE maps to the same resource
        /// string as in DescribeReject.
        /// </summary>
        public static string ShortReject(MpIzeReject reject)
        {
            switch (reject)
            {
                case MpIzeReject.NONE: return StringResources.B();
                case MpIzeReject.ZONE_ENTRY_EXTENDED: return StringResources.ajl();
                case MpIzeReject.ZONE_NO_TARGET_ROOM: return StringResources.ajM();
                case MpIzeReject.ZONE_RISK_BLOCKED: return StringResources.nO();
                case MpIzeReject.ZONE_NO_REACTION: return StringResources.ajm();
                case MpIzeReject.ZONE_NO_MSS: return StringResources.ajN();
                case MpIzeReject.ZONE_NO_CONFIRMATION: return StringResources.ajn();
                case MpIzeReject.ZONE_OVERLAP_SUPPRESSED: return StringResources.ajO();
                case MpIzeReject.WNP_EXPIRED: return StringResources.ajo();
                case MpIzeReject.WNP_REACTION_LOST: return StringResources.ajP();
                case MpIzeReject.ZONE_INVALIDATED_STRUCTURAL: return StringResources.cj();
                case MpIzeReject.ZONE_OPPOSITE_BOS: return StringResources.ajp();
                case MpIzeReject.ZONE_EXPIRED: return StringResources.ajQ();
                // Every other reason uses its enum name with each occurrence of one resource
                // substring replaced by another.
                default: return reject.ToString().Replace(StringResources.ajq(), StringResources.B());
            }
        }

        /// <summary>
        /// Rank is the enum value times ten, except for three stages with fixed ranks that fall
        /// between multiples of ten. For example, a stage with underlying value 12 ranks 120, so
        /// WAIT_NEW_PULLBACK at 125 sorts after it and before a stage ranked 130.
        /// </summary>
        public static int StageRank(MpIzeStage stage)
        {
            switch (stage)
            {
                case MpIzeStage.DISPLACEMENT_1M: return 95;
                case MpIzeStage.WAIT_NEW_PULLBACK: return 125;
                case MpIzeStage.RISK_OK: return 135;
                default: return (int)stage * 10;
            }
        }

        public static MpIzeStage NextStage(MpIzeStage stage)
        {
            // Any stage ranked below FIRST_TOUCH enters the entry chain at FIRST_TOUCH.
            if (StageRank(stage) < StageRank(MpIzeStage.FIRST_TOUCH))
            {
                return MpIzeStage.FIRST_TOUCH;
            }
            if (stage == MpIzeStage.FIRST_TOUCH)
            {
                return MpIzeStage.LOCAL_SWEEP_1M;
            }
            if (stage == MpIzeStage.LOCAL_SWEEP_1M)
            {
                return MpIzeStage.DISPLACEMENT_1M;
            }
            if (stage == MpIzeStage.DISPLACEMENT_1M)
            {
                return MpIzeStage.MSS_1M;
            }
            if (stage == MpIzeStage.MSS_1M)
            {
                return MpIzeStage.CONFIRMATION;
            }
            if (stage == MpIzeStage.CONFIRMATION)
            {
                return MpIzeStage.ANTI_CHASE;
            }
            // WAIT_NEW_PULLBACK is skipped on the way forward. A stage already in it also moves on
            // to ROOM_TO_TARGET.
            if (stage == MpIzeStage.ANTI_CHASE || stage == MpIzeStage.WAIT_NEW_PULLBACK)
            {
                return MpIzeStage.ROOM_TO_TARGET;
            }
            if (stage == MpIzeStage.ROOM_TO_TARGET)
            {
                return MpIzeStage.RISK_OK;
            }
            // Everything else goes to IZ_ENTRY. That includes RISK_OK, IZ_ENTRY, IZ_SCALEIN and
            // any other stage ranked at or above FIRST_TOUCH.
            return MpIzeStage.IZ_ENTRY;
        }

        /// <summary>
        /// Returns NONE for null, empty or unparsable text. Enum.Parse is case-sensitive here and
        /// also accepts a numeric string, which yields that number cast to MpIzeReject even when no
        /// member has it.
        /// </summary>
        public static MpIzeReject ParseReject(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return MpIzeReject.NONE;
            }
            try
            {
                return (MpIzeReject)Enum.Parse(typeof(MpIzeReject), text);
            }
            catch
            {
                return MpIzeReject.NONE;
            }
        }

        /// <summary>
        /// Relies on declaration order: returns true for every stage whose value lies between
        /// LIQUIDITY and FRESH_MITIGATED inclusive.
        /// </summary>
        public static bool IsSetupStage(MpIzeStage stage)
        {
            return stage >= MpIzeStage.LIQUIDITY && stage <= MpIzeStage.FRESH_MITIGATED;
        }

        /// <summary>
        /// Unlike NextStage, this compares raw enum values and steps with stage + 1, so the result
        /// follows declaration order. Stages below FIRST_TOUCH go to FIRST_TOUCH, stages from
        /// FIRST_TOUCH up to the one before ROOM_TO_TARGET move one value up, and ROOM_TO_TARGET or
        /// later goes to IZ_ENTRY.
        /// </summary>
        public static MpIzeStage AdvanceAfterTouch(MpIzeStage stage)
        {
            if (stage >= MpIzeStage.FIRST_TOUCH)
            {
                if (stage < MpIzeStage.ROOM_TO_TARGET)
                {
                    return stage + 1;
                }
                return MpIzeStage.IZ_ENTRY;
            }
            return MpIzeStage.FIRST_TOUCH;
        }
    }
}
