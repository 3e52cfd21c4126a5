using System;
using System.Collections.Generic;
using Resources;

namespace App.Trading.Zones
{
    public sealed class ScanSettings
    {
        public string Name = StringResources.DefaultText();
        public Boolean Enabled = true;
        public Boolean IsLocked = false;
        /// <summary>
        /// Shallow copy: value fields are copied, and the strings are shared, which is harmless
        /// because strings are immutable.
        /// </summary>
        public ScanSettings Clone() { return (ScanSettings)MemberwiseClone(); }
        public string Caption = StringResources.DefaultCaption();
        public Double Multiplier = 1.0;
        public Int32 Depth = 10;
        public Double Threshold = 1000.0;
        public Boolean ShowTop = true, ShowBottom = true,
             ShowLeft = true, ShowLeftEdge = true,
             ShowRight = true, ShowRightEdge = true,
             ShowMarkers = true, ShowMarkerEdges = true,
             Flag = false;
    }
    public sealed class SettingsList
    {
        public string Source = StringResources.DefaultText();
        public List<ScanSettings> Items = new List<ScanSettings>();
        public bool Dirty = false, Loaded = false;
        /// <summary>
        /// Matches by name ignoring case and returns the first match, so later entries with a
        /// duplicate name are never found; returns null when there is no match.
        /// </summary>
        public ScanSettings FindByName(String name) { foreach (var h in Items) if (String.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)) return h; return null; }
        public bool Active = true;
    }
    public sealed class LevelInfo
    {
        public string TagText = StringResources.DefaultText(), BodyText = StringResources.DefaultBodyText(), SourceName = StringResources.DefaultText(), Detail = StringResources.DefaultText(); public int Level; public double Low, High; public bool IsEdge;
        /// <summary>
        /// Min and Max start as NaN, meaning they have not been set.
        /// </summary>
        public string Mark = StringResources.DefaultText(), Note = StringResources.DefaultText(), Footer = StringResources.DefaultText(), Hint = StringResources.DefaultText(); public bool Visible = true; public double Min = double.NaN, Max = double.NaN; public double Weight;
    }
    /// <summary>
    /// Start and End start as NaN, meaning they have not been set.
    /// </summary>
    public sealed class LevelGroup { public string Heading = StringResources.DefaultText(), Summary = StringResources.DefaultText(), Origin = StringResources.DefaultText(), Remark = StringResources.DefaultText(), Status = StringResources.DefaultText(), Extra = StringResources.DefaultText(); public bool IsOpen; public double Start = double.NaN, End = double.NaN; public int Rank, Count; public List<LevelInfo> Entries = new List<LevelInfo>(); public List<string> Notes = new List<string>(); }
}
