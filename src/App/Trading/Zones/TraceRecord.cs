/*
 * Holds one stage-evaluation trace entry and formats it as a delimited text row. ToCsv joins
 * sixteen fields, the same count as ShortHeader's columns. ToLine appends three more for nineteen,
 * the same count as FullHeader's columns. Every string field starts from a resource default, so
 * none is null unless a caller assigns null.
 */
using System;
using System.Globalization;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public sealed class TraceRecord
    {
        public const string FullHeader = "Profile;Time;Unit;CandidateId;InstitutionalZoneId;OpportunityId;Direction;TouchBucket;StageNo;Stage;Gate;Result;Evaluated;RejectReason;RejectText;Values;HtfLiquidityClass;HtfLiquidityQuality;OriginType";
        public const string ShortHeader = "Profile;Time;Unit;CandidateId;InstitutionalZoneId;OpportunityId;Direction;TouchBucket;StageNo;Stage;Gate;Result;Evaluated;RejectReason;RejectText;Values";

        public DateTime Timestamp;
        public int Direction;
        public MpIzeStage Stage;
        public bool Passed;
        public MpIzeReject Reject;
        public string Profile = StringResources.B();
        public string Unit = StringResources.B();
        public string CandidateId = StringResources.B();
        public string InstitutionalZoneId = StringResources.B();
        public string OpportunityId = StringResources.B();
        public string TouchBucket = StringResources.B();
        public string Evaluated = StringResources.B();
        public string Values = StringResources.B();
        public string HtfLiquidity = StringResources.B();
        public string Gate = StringResources.aGy();
        public string RejectReason = StringResources.B();
        public string HtfLiquidityClass = StringResources.B();
        public string OriginType = StringResources.B();

        public string ToLine()
        {
            return ToCsv() + StringResources.Bp() + RejectReason + StringResources.Bp() + HtfLiquidityClass
                + StringResources.Bp() + OriginType;
        }

        public string ToCsv()
        {
            // Direction above zero gets one label, and zero or below gets the other. A NONE reject
            // prints empty, which ParseReject reads back as NONE. Semicolons inside Values and
            // HtfLiquidity become commas, so those free-text fields cannot add columns to a row
            // split on the ';' the headers use.
            return string.Join(StringResources.Bp(), new string[] {
                Profile,
                Timestamp.ToString(StringResources.BQ(), CultureInfo.InvariantCulture),
                Unit,
                CandidateId,
                InstitutionalZoneId,
                OpportunityId,
                Direction > 0 ? StringResources.bD() : StringResources.bc(),
                TouchBucket,
                ((int)Stage).ToString(CultureInfo.InvariantCulture),
                Stage.ToString(),
                Passed ? StringResources.NH() : StringResources.Ng(),
                Evaluated,
                Gate,
                Reject == MpIzeReject.NONE ? StringResources.B() : Reject.ToString(),
                Values.Replace(';', ','),
                HtfLiquidity.Replace(';', ',')
            });
        }
    }
}
