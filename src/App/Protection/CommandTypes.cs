using System;
using System.Collections.Generic;
using VelneFenLib;

namespace App.Protection {
/// <summary>
/// Outcome a module's command handler returns to CommandTracker.ProcessPending.
/// </summary>
public sealed class ValidationResult {
    public readonly bool IsSuccess;
    public readonly string Message;
    private ValidationResult(bool isSuccess, string message) { IsSuccess = isSuccess; Message = message ?? ""; }
    public static ValidationResult Success(string message) { return new ValidationResult(true, message); }
    public static ValidationResult Failure(string message) { return new ValidationResult(false, message); }
}

/// <summary>
/// One bridge session as registered by a chart or strategy: module, account, instrument, bars
/// label and qualifier, fixed at registration; CloneWith gives a copy with new details.
/// </summary>
public sealed class ScanIdentity {
    public readonly string Id;
    public readonly ScSuiteModule Module;
    public readonly string Account;
    public readonly string Product;
    public readonly string Variant;
    public readonly string Qualifier;
    public readonly DateTime Timestamp;

    public ScanIdentity(string id, ScSuiteModule module, string account, string product, string variant, string qualifier, DateTime timestamp) {
        Id = id ?? ""; Module = module; Account = account ?? ""; Product = product ?? ""; Variant = variant ?? ""; Qualifier = qualifier ?? ""; Timestamp = timestamp;
    }

    /// <summary>First 8 characters of the id, the form the trace lines show.</summary>
    public string ShortId { get { return Id.Substring(0, Math.Min(8, Id.Length)); } }

    public string Label { get { return SuiteLabels.ModuleName(Module) + (Product.Length > 0 ? " " + Product : ""); } }

    /// <summary>A null argument keeps the current value.</summary>
    public ScanIdentity CloneWith(string product, string account) {
        return new ScanIdentity(Id, Module, account ?? Account, product ?? Product, Variant, Qualifier, Timestamp);
    }
}

public sealed class ReportLine {
    public readonly string Key;
    public readonly string Value;
    /// <summary>Display level: 0 normal, 1 positive, 2 warning, 3 negative, 4 information, 5 disabled.</summary>
    public readonly int Order;
    public ReportLine(string key, string value, int order) { Key = key ?? ""; Value = value ?? ""; Order = order; }
}

public sealed class ReportSection {
    public readonly string Name;
    public readonly List<ReportLine> Lines;
    public ReportSection(string name, IEnumerable<ReportLine> lines) { Name = name ?? ""; Lines = new List<ReportLine>(lines ?? new ReportLine[0]); }
}

/// <summary>
/// Heartbeat a module publishes through CommandTracker.ApplyHeartbeat; Title carries the session id.
/// </summary>
public sealed class ScanReport {
    public string Title = "";
    public ScSuiteModule Module;
    public string Header = "";
    public string Owner = "";
    public string Location = "";
    public string Region = "";
    public int Level;
    public string Notes = "";
    public string Category = "";
    public string Tag = "";
    public string Source = "";
    public string Destination = "";
    public string Description = "";
    public string Contact = "";
    public string Department = "";
    public string Priority = "";
    public bool IsArchived;
    public bool IsLocked;
    public bool? IsApproved;
    public readonly List<ReportSection> Sections = new List<ReportSection>();

    public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The value published under the key, or "" when there is none.</summary>
    public string LookupValue(string key) {
        string value;
        return key != null && Values.TryGetValue(key, out value) && value != null ? value : "";
    }
}

/// <summary>
/// Collects a heartbeat section by section; lines added before any section go to an unnamed one.
/// </summary>
public sealed class ScanReportBuilder {
    private readonly string sessionId;
    private readonly ScSuiteModule module;
    private readonly List<ReportSection> sections = new List<ReportSection>();
    public string Owner = "";
    public string Location = "";
    public string Region = "";
    public int Level;
    public string Notes = "";
    public string Category = "";
    public string Tag = "";
    public string Destination = "";
    public bool IsArchived;
    public bool? IsApproved;
    public readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

    public ScanReportBuilder(string sessionId, ScSuiteModule module) { this.sessionId = sessionId ?? ""; this.module = module; }

    public void AddSection(string name) { sections.Add(new ReportSection(name, null)); }

    public void AddLine(string key, string value) { AddLine(key, value, 0); }

    public void AddLine(string key, string value, int order) {
        if (sections.Count == 0) AddSection("");
        sections[sections.Count - 1].Lines.Add(new ReportLine(key, value, order));
    }

    public ScanReport Build() {
        var report = new ScanReport {
            Title = sessionId, Module = module, Owner = Owner ?? "", Location = Location ?? "", Region = Region ?? "", Level = Level,
            Notes = Notes ?? "", Category = Category ?? "", Tag = Tag ?? "", Destination = Destination ?? "", IsArchived = IsArchived, IsApproved = IsApproved
        };
        foreach (ReportSection section in sections) report.Sections.Add(new ReportSection(section.Name, section.Lines));
        foreach (KeyValuePair<string, string> pair in values) report.Values[pair.Key] = pair.Value;
        return report;
    }
}

/// <summary>
/// A command waiting in a session's queue; Name carries the session id it was submitted for.
/// </summary>
public sealed class CommandRecord {
    public readonly string Id;
    public readonly string Name;
    public readonly ScSuiteCommandKind Kind;
    public readonly DateTime Timestamp;
    public readonly string Detail;
    public readonly string Reference;
    public CommandRecord(string id, string name, ScSuiteCommandKind kind, DateTime timestamp, string detail)
        : this(id, name, kind, timestamp, detail, null) { }
    public CommandRecord(string id, string name, ScSuiteCommandKind kind, DateTime timestamp, string detail, string reference) {
        Id = id ?? ""; Name = name; Kind = kind; Timestamp = timestamp; Detail = detail ?? ""; Reference = reference;
    }
}

/// <summary>
/// The latest known result of a command id.
/// </summary>
public sealed class CommandEntry {
    public readonly string Id;
    public readonly string Name;
    public readonly ScSuiteCommandKind Kind;
    public readonly ScCommandStatus Status;
    public readonly string Text;
    public readonly DateTime Timestamp;
    public CommandEntry(string id, string name, ScSuiteCommandKind kind, ScCommandStatus status, string text, DateTime timestamp) {
        Id = id; Name = name; Kind = kind; Status = status; Text = text ?? ""; Timestamp = timestamp;
    }
}
}
