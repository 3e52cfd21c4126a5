/*
 * Flattens one record into a single delimited text row for export, with Header supplying the
 * column line.
 */
using System;
using System.Globalization;
using Resources;

namespace Licensing {
    public class SnapshotRecord {
        public DateTime RecordDate;
        public string Exchange;
        public string Description;
        public string Category;
        public string Tag;
        public string Remarks;
        public string Origin;
        public string Status;
        public string Owner;
        public string Reference;
        public string Extra;
        public int Sequence;
        public int Count;
        public int DetailLevel;
        public int DetailCount;
        public double Price;
        public double Volume;
        public double ChangeRatio;
        public double ScoreRatio;
        public double ExtraRatio;
        public bool IsValid;
        public bool IsConfirmed;

        public static string Header() {
            return StringResources.BP();
        }

        /// <summary>
        /// The invariant culture keeps dates and numbers formatted the same on every machine.
        /// Fields are joined with the Bp() separator in a fixed order of 21 columns, and null
        /// strings become empty columns. The four detail columns are blank when DetailLevel is 0,
        /// and each flag maps to one of two resource strings.
        /// </summary>
        public string ToLine() {
            CultureInfo culture = CultureInfo.InvariantCulture;
            bool hasDetail = DetailLevel != 0;
            return string.Join(StringResources.Bp(), new[] {
                RecordDate.ToString(StringResources.BQ(), culture),
                Exchange,
                Escape(Description),
                Sequence.ToString(culture),
                Price.ToString(StringResources.Bq(), culture),
                Category,
                Escape(Tag),
                Escape(Remarks),
                Origin,
                Status,
                Owner,
                Volume.ToString(StringResources.Bq(), culture),
                Reference,
                Extra,
                Count.ToString(culture),
                hasDetail ? DetailCount.ToString(culture) : StringResources.B(),
                hasDetail ? ChangeRatio.ToString(StringResources.BR(), culture) : StringResources.B(),
                hasDetail ? ScoreRatio.ToString(StringResources.BR(), culture) : StringResources.B(),
                hasDetail ? ExtraRatio.ToString(StringResources.BR(), culture) : StringResources.B(),
                IsValid ? StringResources.Br() : StringResources.BR(),
                IsConfirmed ? StringResources.Br() : StringResources.BR()
            });
        }

        /// <summary>
        /// Only Description, Tag and Remarks pass through here; occurrences of the separator and of
        /// the BL() string are replaced so free text cannot split into extra columns. Other strings
        /// are written unescaped.
        /// </summary>
        private static string Escape(string value) {
            return (value ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()).Replace(StringResources.BL(), StringResources.Bs());
        }
    }
}
