using System;

namespace Overlays
{
    public static class LayoutMath
    {
        /// <summary>Limits of the docked panel's width, as offered in the settings.</summary>
        public const double MinWidth = 240d, MaxWidth = 560d;

        /// <summary>
        /// Keeps a docked panel width within the limits and, when the window width is known
        /// (positive), never wider than half the window. A NaN width gives the minimum.
        /// </summary>
        public static double ClampWidth(double width, double windowWidth)
        {
            double w = double.IsNaN(width) ? MinWidth : Math.Max(MinWidth, Math.Min(MaxWidth, width));
            if (windowWidth > 0) w = Math.Min(w, windowWidth / 2d);
            return w;
        }
    }
}
