using System;
using Resources;

namespace App.Protection
{
    /// <summary>
    /// One session level in a SessionAnalyzer frame. Order is the session index, IsVisible true for
    /// the high and false for the low, Scale the price, Created when it was set, IsLocked a level of
    /// the previous day, IsSelected a session still forming, IsDirty a broken level. IsPinned marks a
    /// confirmed pullback signal at Modified (with Threshold the RSI then) and IsCollapsed a level
    /// carrying the note in Title.
    /// </summary>
    public sealed class ChartSettings
    {
        public int Order;
        public bool IsVisible;
        public bool IsLocked;
        public bool IsSelected;
        public double Scale = double.NaN;
        public DateTime Created;
        public bool IsPinned;
        public DateTime Modified;
        public bool IsDirty;
        public bool IsCollapsed;
        public double Threshold = double.NaN;
        public string Title = StringResources.B();
    }
}
