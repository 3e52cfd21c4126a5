/*
 * Plain data holder for one release: title, version, its notes, a latest flag, a chosen note and
 * two dates, with LastUpdated starting at DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using Resources;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace Runtime {
    public sealed class ReleaseEntry {
        public string Title = StringResources.B();
        public string Version = StringResources.B();
        public readonly List<ChangeNote> Notes = new List<ChangeNote>();
        public bool IsLatest;
        public ChangeNote Note;
        public System.DateTime ReleaseDate;
        public System.DateTime LastUpdated = System.DateTime.MinValue;
    }
}
