/*
 * Mutable record for one trade setup, covering its symbol, strategy, direction, price, grade, open
 * and closed flags and times, with a computed display label.
 */
using System;
using Resources;

namespace App.Guard
{
    public sealed class SetupInfo
    {
        public string Symbol = StringResources.B();
        public string Strategy = StringResources.B();
        public int Direction, Rank;
        public double Price;
        public string Timeframe = StringResources.B();
        public char Grade = 'A';
        public System.DateTime EntryTime;
        public bool IsOpen, IsClosed;
        public System.DateTime ExitTime = System.DateTime.MinValue;
        public string Comment = StringResources.B();

        /// <summary>
        /// Dir is Direction with its sign flipped, so Direction 1 reports Dir -1.
        /// </summary>
        public int Dir { get { return -Direction; } }
        /// <summary>
        /// Joins strategy, formatted price and grade, and adds the comment part only when Comment
        /// is non-empty.
        /// </summary>
        public string Label
        {
            get { return Strategy + StringResources.Bs() + Price.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aM() + Grade + StringResources.aN() + (Comment.Length > 0 ? StringResources.oR() + Comment : StringResources.B()); }
        }
    }
}
