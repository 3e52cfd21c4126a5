/*
 * Plain data holder of public mutable fields; the strings start from a resource call, and the rest
 * start at their type defaults.
 */
using System;

namespace Trading3
{
    public sealed class SessionOptions
    {
        /// <summary>
        /// Initializers run on each construction, so every new instance makes five B calls.
        /// </summary>
        public string LabelText = Resources.StringResources.B();

        public string Tag = Resources.StringResources.B();

        public string Title = Resources.StringResources.B();

        public string Prefix = Resources.StringResources.B();

        public string Suffix = Resources.StringResources.B();

        /// <summary>
        /// Starts at DateTime.MinValue until assigned; the numeric and bool fields below start at
        /// zero or false.
        /// </summary>
        public DateTime StartedAt;

        public int RetryCount;

        public double Speed;

        public double Acceleration;

        public double Drag;

        public double Width;

        public double Height;

        public bool IsEnabled;

        public bool IsVisible;

        public bool IsLocked;

        public int Priority;

        public bool IsActive;

        public double Depth;
    }
}
