/*
 * More plain data holders: ReportEntry describes one entry with its time parts and value,
 * ReportSummary holds counts and layout texts, and ErrorDetail pairs a code with message texts.
 * Their text fields start from StringResources values, and ErrorDetail's constructor replaces null
 * arguments with the same values used by its field initialisers.
 */
using Resources;

namespace Analysis
{
    public sealed class ReportEntry
    {
        /// <summary>
        /// Date parts are plain integers that start at 0.
        /// </summary>
        public int Year;
        public int Month;
        public int Day;
        public int Hour;
        public string Id = StringResources.B();
        public string Title = StringResources.B();
        public string Category = StringResources.B();
        public string Subtitle = StringResources.B();
        public string Status = StringResources.It();
        public string Footer = StringResources.It();
        public string Tag = StringResources.It();
        public string Unit = StringResources.Ky();
        public string Source = StringResources.B();
        public string Reference = StringResources.B();
        /// <summary>
        /// NaN marks an entry without a value.
        /// </summary>
        public double Value = double.NaN;
        public string Kind = StringResources.acg();
    }

    public sealed class ReportSummary
    {
        public int Total;
        public int Passed;
        public int Failed;
        public int Skipped;
        /// <summary>
        /// These three fields have no initialiser and stay null until set, unlike the other text
        /// fields.
        /// </summary>
        public string Header;
        public string Trailer;
        public string Notes;
        public string Name = StringResources.B();
        public string Alias = StringResources.B();
        public string Left = StringResources.It();
        public string Right = StringResources.It();
        public string Top = StringResources.It();
        public string Bottom = StringResources.It();
        public string Separator = StringResources.B();
    }

    public sealed class ErrorDetail
    {
        public int Code;
        public string Message = StringResources.B();
        public string Source = StringResources.B();
        public string Hint = StringResources.acg();

        public ErrorDetail(int code, string message, string source, string hint)
        {
            this.Code = code;
            // Null arguments fall back to the initialiser values, so no text field is null after
            // construction.
            Message = message ?? StringResources.B();
            this.Source = source ?? StringResources.B();
            this.Hint = hint ?? StringResources.acg();
        }
    }
}
