/*
 * Formats one stage-gate evaluation as a delimited row. ToCsvRow joins 16 fields in BasicHeader
 * order and fills the Result column from Passed. ToLogLine then appends the Result, Note and Tail
 * fields, giving 19 fields, the same count as FullHeader.
 */
using System;
using System.Globalization;

using VelneFenLib.MCEPro;

using Resources;

namespace Trading
{
    public sealed class TraceRecord
    {
        public const string FullHeader = "Profile;Time;Unit;CandidateId;InstitutionalZoneId;OpportunityId;"
            + "Direction;TouchBucket;StageNo;Stage;Gate;Result;Evaluated;RejectReason;RejectText;Values;"
            + "HtfLiquidityClass;HtfLiquidityQuality;OriginType";

        public const string BasicHeader = "Profile;Time;Unit;CandidateId;InstitutionalZoneId;OpportunityId;"
            + "Direction;TouchBucket;StageNo;Stage;Gate;Result;Evaluated;RejectReason;RejectText;Values";

        public System.DateTime Time;
        public int Direction;
        public MpIzeStage Stage;
        public bool Passed;
        public MpIzeReject RejectReason;
        public string Profile = StringResources.B(), Unit = StringResources.B(), CandidateId = StringResources.B(),
            InstitutionalZoneId = StringResources.B(), OpportunityId = StringResources.B(), TouchBucket = StringResources.B();
        public string Gate = StringResources.B(), RejectText = StringResources.B(), Values = StringResources.B(),
            Evaluated = StringResources.aGy();
        public string Result = StringResources.B(), Note = StringResources.B(), Tail = StringResources.B();

        public string ToLogLine()
        {
            return ToCsvRow() + StringResources.Bp() + Result + StringResources.Bp() + Note + StringResources.Bp() + Tail;
        }

        /// <summary>
        /// Stage is written twice, first as its number and then as its name. A Direction above zero
        /// gives bD() and zero or below gives bc(); NONE leaves the reject column as B().
        /// </summary>
        public string ToCsvRow()
        {
            // Only RejectText and Values have ';' replaced by ','; the other fields are joined as
            // they are.
            return string.Join(StringResources.Bp(), new string[]
            {
                Profile, Time.ToString(StringResources.BQ(), CultureInfo.InvariantCulture), Unit, CandidateId,
                InstitutionalZoneId, OpportunityId,
                Direction > 0 ? StringResources.bD() : StringResources.bc(), TouchBucket,
                ((int)Stage).ToString(CultureInfo.InvariantCulture),
                Stage.ToString(), Gate, Passed ? StringResources.NH() : StringResources.Ng(), Evaluated,
                RejectReason == MpIzeReject.NONE ? StringResources.B() : RejectReason.ToString(),
                RejectText.Replace(';', ','), Values.Replace(';', ',')
            });
        }
    }
}
