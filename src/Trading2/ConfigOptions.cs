namespace Trading2
{
    /// <summary>
    /// The account and gate state the MCE Pro panel hands to RestrictionMessages.GetNotice. A
    /// null text means the condition does not apply.
    /// </summary>
    public sealed class ConfigOptions
    {
        public string Prefix;
        public bool ShowNotes;
        public bool ShowStatus;
        public bool ShowCounters;
        public bool EnableAlerts;
        public bool ShowOverlay;
        public bool ShowTrailing;
        public string CaptionText;
        public string GateText;
        public string FooterText;
        public string TrailText;
        public string SideText;
        public string StopText;
        public bool LogEvents;
        public bool AutoClose;
        public string HeaderText;
        public string Title;
        public string Suffix;
    }
}
