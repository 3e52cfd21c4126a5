using System;
using System.Collections.Generic;
using Resources;

namespace Licensing2
{
    public sealed class SettingsRecord
    {
        public string Key = StringResources.B();
        public string Title = StringResources.B();
        public string Value = StringResources.B();
        public string Description = StringResources.B();
        public string Category = StringResources.B();
    }
    /// <summary>
    /// Revision starts at -1, and every string field starts from the shared empty-value resource
    /// instead of null.
    /// </summary>
    public sealed class ModuleSnapshot
    {
        public bool IsSaved;
        public bool IsDirty;
        public bool IsValid;
        public bool IsEnabled;
        public DateTime LastModified;
        public int Revision = -1;
        public string Title = StringResources.B();
        public string Summary = StringResources.B();
        public string Owner = StringResources.B();
        public string Location = StringResources.B();
        public string Code = StringResources.B();
        public string Label = StringResources.B();
        public string Kind = StringResources.B();
        public string Group = StringResources.B();
        public string Status = StringResources.B();
        public string Notes = StringResources.B();
        public string Identifier = StringResources.B();
        /// <summary>
        /// Items and Warnings are readonly and created up front, so they are never null and can
        /// only be changed in place.
        /// </summary>
        public readonly List<SettingsRecord> Items = new List<SettingsRecord>();
        public readonly List<string> Warnings = new List<string>();
    }
}
