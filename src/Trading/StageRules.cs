/*
 * Turns stage and reject enum values into display text, scores and successor stages. RejectText
 * and RejectShortText map reject codes to resource strings and fall back on the enum name;
 * ParseReject goes from text back to a code. StageScore gives an ordering value that NextStage
 * uses before it walks a fixed chain, while IsEarlyStage and AdvanceStage work on raw numeric enum
 * values instead.
 */
using System;

using VelneFenLib.MCEPro;

using Resources;

namespace Trading
{
    public static class StageRules
    {
        /// <summary>
        /// Lists the stages in the same order as the NextStage chain, with WAIT_NEW_PULLBACK placed
        /// after ANTI_CHASE and IZ_SCALEIN last.
        /// </summary>
        public static readonly MpIzeStage[] EarlyStages =
        {
            MpIzeStage.FIRST_TOUCH, MpIzeStage.LOCAL_SWEEP_1M, MpIzeStage.DISPLACEMENT_1M,
            MpIzeStage.MSS_1M, MpIzeStage.CONFIRMATION, MpIzeStage.ANTI_CHASE,
            MpIzeStage.WAIT_NEW_PULLBACK, MpIzeStage.ROOM_TO_TARGET, MpIzeStage.RISK_OK,
            MpIzeStage.IZ_ENTRY, MpIzeStage.IZ_SCALEIN
        };

        /// <summary>
        /// NextStage names none of these seven, so it sends each one to FIRST_TOUCH or IZ_ENTRY,
        /// depending on its score.
        /// </summary>
        public static readonly MpIzeStage[] ConceptStages =
        {
            MpIzeStage.LIQUIDITY, MpIzeStage.SWEEP, MpIzeStage.INSTITUTIONAL_ZONE,
            MpIzeStage.DISPLACEMENT, MpIzeStage.BOS_MSS, MpIzeStage.FVG, MpIzeStage.FRESH_MITIGATED
        };

        /// <summary>
        /// Each listed code returns its own resource text. Any other code, including a number with
        /// no named member, returns its ToString name.
        /// </summary>
        public static string RejectText(MpIzeReject reject)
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
                default: return reject.ToString();
            }
        }

        /// <summary>
        /// Covers only a subset of codes. Every other code falls back to its enum name, with each
        /// occurrence of the ajq() text replaced by the B() text.
        /// </summary>
        public static string RejectShortText(MpIzeReject reject)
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
                default: return reject.ToString().Replace(StringResources.ajq(), StringResources.B());
            }
        }

        /// <summary>
        /// Three stages have fixed scores of 95, 125 and 135. Every other stage scores its numeric
        /// enum value times ten, so a stage with value 4 scores 40.
        /// </summary>
        public static int StageScore(MpIzeStage stage)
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
            // This compares scores rather than raw values, so the three overridden stages are
            // judged by their fixed scores.
            if (StageScore(stage) < StageScore(MpIzeStage.FIRST_TOUCH))
                return MpIzeStage.FIRST_TOUCH;
            if (stage == MpIzeStage.FIRST_TOUCH)
                return MpIzeStage.LOCAL_SWEEP_1M;
            if (stage == MpIzeStage.LOCAL_SWEEP_1M)
                return MpIzeStage.DISPLACEMENT_1M;
            if (stage == MpIzeStage.DISPLACEMENT_1M)
                return MpIzeStage.MSS_1M;
            if (stage == MpIzeStage.MSS_1M)
                return MpIzeStage.CONFIRMATION;
            if (stage == MpIzeStage.CONFIRMATION)
                return MpIzeStage.ANTI_CHASE;
            // No input returns WAIT_NEW_PULLBACK, because ANTI_CHASE skips straight to
            // ROOM_TO_TARGET.
            if (stage == MpIzeStage.ANTI_CHASE || stage == MpIzeStage.WAIT_NEW_PULLBACK)
                return MpIzeStage.ROOM_TO_TARGET;
            if (stage == MpIzeStage.ROOM_TO_TARGET)
                return MpIzeStage.RISK_OK;
            // RISK_OK ends here, along with any unmatched stage that scores at least as high as
            // FIRST_TOUCH.
            return MpIzeStage.IZ_ENTRY;
        }

        public static MpIzeReject ParseReject(string text)
        {
            if (string.IsNullOrEmpty(text))
                return MpIzeReject.NONE;
            try
            {
                // Enum.Parse is case-sensitive and also accepts numeric strings. An unknown name
                // throws and is caught, so bad text and empty text both return NONE.
                return (MpIzeReject)Enum.Parse(typeof(MpIzeReject), text);
            }
            catch
            {
                return MpIzeReject.NONE;
            }
        }

        public static bool IsEarlyStage(MpIzeStage stage)
        {
            // Tests the raw value 1 through 7; it does not use StageScore or EarlyStages.
            return (int)stage >= 1 && (int)stage <= 7;
        }

        public static MpIzeStage AdvanceStage(MpIzeStage stage)
        {
            // Raw values 8 through 12 step up by one, so 10 becomes 11 and 12 becomes 13. Values
            // of 13 and above return IZ_ENTRY, and anything below 8, negatives included, returns
            // FIRST_TOUCH.
            if ((int)stage >= 8 && (int)stage < 13)
                return (MpIzeStage)((int)stage + 1);
            if ((int)stage >= 8)
                return MpIzeStage.IZ_ENTRY;
            return MpIzeStage.FIRST_TOUCH;
        }
    }
}
