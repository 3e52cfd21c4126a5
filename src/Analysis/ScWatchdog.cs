/*
 * These helpers back a trading panel. They sort source rows into uncovered and pending sets
 * against live scan sessions, plan and run an emergency close, track how long sent commands stay
 * queued, turn snapshot changes into sound events, and render license, market-session and symbol
 * choices. Most classes are static with no state; ActivationTracker keeps shared state behind a
 * lock, and SessionSchedule caches time zones after the first lookup. The close path takes the
 * step list from BuildCloseSteps through DescribeSteps or BuildCloseMessage to ExecuteCloseSteps,
 * whose orderIds match the id list RecordActivation takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelneFenLib;
using App.Protection;
using Licensing;
using Licensing2;
using Resources;
namespace Analysis
{
	public static class SuiteGuard
	{
		public const string ActivationHint = "actívalo: clic derecho en el gráfico → Estrategias… → VelneFenAuto → marca «Habilitada» → Aceptar";
		/// <summary>
		/// Maps a module code onto a module by case-insensitive prefix after trimming; a null text
		/// is replaced by a resource string first. The checks run Auto, MCEPro, NQ in that order,
		/// so a text matching more than one prefix gets the first. Text matching none gives null,
		/// which callers treat as no module.
		/// </summary>
		public static ScSuiteModule? ParseModule(string text)
		{
			string value = (text ?? StringResources.B()).Trim();
			if (value.StartsWith(StringResources.YC(), StringComparison.OrdinalIgnoreCase)) return ScSuiteModule.Auto;
			if (value.StartsWith(StringResources.Yb(), StringComparison.OrdinalIgnoreCase)) return ScSuiteModule.MCEPro;
			if (value.StartsWith(StringResources.YB(), StringComparison.OrdinalIgnoreCase)) return ScSuiteModule.NQ;
			return null;
		}
		/// <summary>
		/// This is an exact, case-sensitive comparison against four resource names, with no
		/// trimming, so a name with extra spaces or different case is not known. The result splits
		/// Auto rows between SelectUncoveredRows (group not known) and SelectPendingSuiteRows
		/// (group known), so a row goes to at most one of them.
		/// </summary>
		public static bool IsKnownSuiteName(string name)
		{
			string value = name ?? StringResources.B();
			return value == StringResources.aDK() || value == StringResources.aDk() || value == StringResources.aBI() || value == StringResources.aDL();
		}
		/// <summary>
		/// Returns primary Auto rows whose group is not a known suite name and that no Auto session
		/// covers, in input order. A null row list gives an empty list, a null session list leaves
		/// every candidate uncovered, and null entries are skipped.
		/// </summary>
		public static List<SourceEntry> SelectUncoveredRows(IEnumerable<SourceEntry> rows, IEnumerable<ScanSession> sessions)
		{
			List<SourceEntry> result = new List<SourceEntry>();
			if (rows == null) return result;
			foreach (SourceEntry entry in rows)
			{
				if (entry != null && entry.IsPrimary)
				{
					ScSuiteModule? module = ParseModule(entry.Code);
					if (module.HasValue && module.Value == ScSuiteModule.Auto && !IsKnownSuiteName(entry.Group))
					{
						// The flag only ever turns true, so one matching session is enough however
						// many others differ.
						bool covered = false;
						if (sessions != null)
						{
							foreach (ScanSession session in sessions)
							{
								// A row counts as covered when an Auto session's cleaned name
								// matches its label, compared without regard to case. If the row
								// has a Kind, the session's Account must match it as well.
								if (session.Target.Module == ScSuiteModule.Auto && string.Equals(SuiteGroups.CleanName(session.Target.Product), SuiteGroups.CleanName(entry.Label), StringComparison.OrdinalIgnoreCase))
								{
									if (entry.Kind.Length == 0 || string.Equals(session.Target.Account, entry.Kind, StringComparison.OrdinalIgnoreCase)) covered = true;
								}
							}
						}
						// A row already collected with the same Name, Label and Kind (ordinal,
						// case-sensitive) suppresses later copies, so the first occurrence wins.
						// The check scans the whole result each time.
						bool duplicate = false;
						foreach (SourceEntry existing in result)
						{
							if (existing.Name == entry.Name && existing.Label == entry.Label && existing.Kind == entry.Kind) duplicate = true;
						}
						if (!covered && !duplicate) result.Add(entry);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Makes the same selection as SelectUncoveredRows, but for rows whose group is a known
		/// suite name; here a Note on the row switches coverage to an exact session Id match.
		/// Sessions are copied into a list once because they are walked again for every row. Null
		/// sessions and null targets are skipped.
		/// </summary>
		public static List<SourceEntry> SelectPendingSuiteRows(IEnumerable<SourceEntry> rows, IEnumerable<ScanSession> sessions)
		{
			List<SourceEntry> result = new List<SourceEntry>();
			if (rows == null) return result;
			List<ScanSession> sessionList = sessions != null ? new List<ScanSession>(sessions) : new List<ScanSession>();
			foreach (SourceEntry entry in rows)
			{
				if (entry != null && entry.IsPrimary)
				{
					ScSuiteModule? module = ParseModule(entry.Code);
					if (module.HasValue && module.Value == ScSuiteModule.Auto && IsKnownSuiteName(entry.Group))
					{
						bool covered = false;
						foreach (ScanSession session in sessionList)
						{
							if (session != null && session.Target != null && session.Target.Module == ScSuiteModule.Auto)
							{
								// When the row carries a Note, only an exact, case-sensitive match
								// on Id counts. Otherwise the label and Kind are matched as in
								// SelectUncoveredRows.
								if (entry.Note.Length > 0 ? session.Target.Id == entry.Note : string.Equals(SuiteGroups.CleanName(session.Target.Product), SuiteGroups.CleanName(entry.Label), StringComparison.OrdinalIgnoreCase) && (entry.Kind.Length == 0 || string.Equals(session.Target.Account, entry.Kind, StringComparison.OrdinalIgnoreCase))) covered = true;
							}
						}
						bool duplicate = false;
						foreach (SourceEntry existing in result)
						{
							if (existing.Name == entry.Name && existing.Label == entry.Label && existing.Kind == entry.Kind) duplicate = true;
						}
						if (!covered && !duplicate) result.Add(entry);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Builds a short tag from the label, or a fallback resource when the label is empty,
		/// followed by the Kind when there is one. Secondary rows get one pair of wrapping
		/// resources; all others, a null entry included, get another pair.
		/// </summary>
		public static string FormatRowTag(SourceEntry entry)
		{
			string text = (entry != null && entry.Label.Length > 0 ? entry.Label : StringResources.Ce()) + (entry != null && entry.Kind.Length > 0 ? StringResources.a() + entry.Kind : StringResources.B());
			if (entry != null && entry.IsSecondary) return StringResources.aDl() + text + StringResources.aDM();
			return StringResources.aDm() + text + StringResources.aDN();
		}
		/// <summary>
		/// Uses the same label and Kind pieces as FormatRowTag, each added only when non-empty and
		/// preceded by the same resource, between fixed opening and closing resources.
		/// </summary>
		public static string FormatRowDetail(SourceEntry entry)
		{
			return StringResources.aDn() + (entry != null && entry.Label.Length > 0 ? StringResources.a() + entry.Label : StringResources.B()) + (entry != null && entry.Kind.Length > 0 ? StringResources.a() + entry.Kind : StringResources.B()) + StringResources.aDO();
		}
		public static string FormatSuiteLine(string name)
		{
			// A null or empty name, or one equal to a particular resource value, is replaced by a
			// placeholder text instead of being shown.
			string text = string.IsNullOrEmpty(name) || name == StringResources.aae() ? StringResources.aDP() : StringResources.aDo() + name;
			return StringResources.aDp() + text + StringResources.aDQ();
		}
		/// <summary>
		/// Lists distinct module descriptions for rows whose cleaned label matches the given label,
		/// ignoring case. Auto rows get one of two suffixes depending on IsKnownSuiteName(Group),
		/// so one label can yield both Auto variants. Parts keep first-seen order. If no row
		/// matches or none parses, a fixed resource text is returned.
		/// </summary>
		public static string DescribeModules(IEnumerable<SourceEntry> rows, string label)
		{
			List<string> parts = new List<string>();
			if (rows != null)
			{
				foreach (SourceEntry entry in rows)
				{
					if (string.Equals(SuiteGroups.CleanName(entry.Label), SuiteGroups.CleanName(label), StringComparison.OrdinalIgnoreCase))
					{
						ScSuiteModule? module = ParseModule(entry.Code);
						if (module.HasValue)
						{
							string part = SuiteLabels.ModuleName(module.Value) + (module.Value == ScSuiteModule.Auto ? IsKnownSuiteName(entry.Group) ? StringResources.aDq() : StringResources.yJ() : StringResources.B());
							if (!parts.Contains(part)) parts.Add(part);
						}
					}
				}
			}
			if (parts.Count == 0) return StringResources.aDR();
			return string.Join(StringResources.a(), parts.ToArray());
		}
	}
	/// <summary>
	/// Holds one planned action of the emergency close. Kind picks the branch in ExecuteCloseSteps,
	/// target is the session id handed to the send delegate, and label and reason feed the
	/// messages. The constructor turns null strings into a resource value, so later concatenation
	/// never meets null.
	/// </summary>
	public sealed class CloseStep
	{
		public ScCloseStepKind Kind;
		public string target = StringResources.B();
		public string label = StringResources.B();
		public string reason = StringResources.B();
		public CloseStep(ScCloseStepKind kind, string target, string label, string reason)
		{
			this.Kind = kind;
			this.target = target ?? StringResources.B();
			this.label = label ?? StringResources.B();
			this.reason = reason ?? StringResources.B();
		}
	}
	/// <summary>
	/// Tally filled by ExecuteCloseSteps: each step adds to at most one of succeeded, failed or
	/// skipped. orderIds holds ids of commands still Queued, and flattenRequested is set only after
	/// the copier delegate returned without throwing.
	/// </summary>
	public sealed class CloseResult
	{
		public int succeeded;
		public int failed;
		public int skipped;
		public bool flattenRequested;
		public readonly List<string> messages = new List<string>();
		public readonly List<string> orderIds = new List<string>();
	}
	/// <summary>
	/// Records, for the whole process, when the latest activation happened and which command ids it
	/// sent. Every field is read and written only inside lock(sync).
	/// </summary>
	public static class ActivationTracker
	{
		public const double QuietSeconds = 5.0;
		private static readonly object sync = new object();
		private static DateTime lastActivation = DateTime.MinValue;
		private static List<string> commandIds = new List<string>();
		private static int activationCount;
		public static int Activations
		{
			get
			{
				lock (sync) return activationCount;
			}
		}
		/// <summary>
		/// Replaces the tracked ids with a copy of the given ones rather than appending, so later
		/// changes to the caller's collection have no effect; null clears them. Each call also
		/// raises the activation count by one.
		/// </summary>
		public static void RecordActivation(DateTime now, IEnumerable<string> ids)
		{
			lock (sync)
			{
				lastActivation = now;
				commandIds = ids != null ? new List<string>(ids) : new List<string>();
				activationCount++;
			}
		}
		/// <summary>
		/// Returns null when nothing was recorded since start or Reset. Otherwise it counts tracked
		/// ids that getStatus reports as Queued; a null callback counts none, and the callback runs
		/// while the lock is held. Example: last activation at 10:00:00, now 10:00:03 with nothing
		/// queued gives a message showing 3 s. At 10:00:05 with nothing queued it gives null. At
		/// 10:00:20 with two still queued it gives a message starting with 2 and showing 20 s.
		/// </summary>
		public static string BuildStatusMessage(DateTime now, Func<string, ScCommandStatus?> getStatus)
		{
			lock (sync)
			{
				if (lastActivation == DateTime.MinValue) return null;
				int pending = 0;
				if (getStatus != null)
				{
					foreach (string id in commandIds)
					{
						ScCommandStatus? status = getStatus(id);
						if (status.HasValue && status.Value == ScCommandStatus.Queued) pending++;
					}
				}
				TimeSpan elapsedSpan = now - lastActivation;
				double elapsed = elapsedSpan.TotalSeconds;
				// The status stays visible while any tracked command is still Queued, or for
				// QuietSeconds (5 s) after the last activation. After that it returns null.
				if (pending == 0 && elapsed >= 5.0) return null;
				// Elapsed seconds are truncated toward zero and clamped at 0, so a now earlier
				// than the last activation shows 0, not a negative number.
				return (pending > 0 ? pending + StringResources.aDr() : StringResources.B()) + StringResources.aDS() + Math.Max(0, (int)elapsed) + StringResources.Tu();
			}
		}
		/// <summary>
		/// Restores the start state. After this BuildStatusMessage returns null and Activations
		/// reads 0 until the next RecordActivation.
		/// </summary>
		public static void Reset()
		{
			lock (sync)
			{
				lastActivation = DateTime.MinValue;
				commandIds.Clear();
				activationCount = 0;
			}
		}
	}
	public static class EmergencyCloser
	{
		public const string StopTitle = "⛔ PARADA DE EMERGENCIA";
		public const string ConfirmationText = "⛔ PARADA DE EMERGENCIA · SEGUNDA CONFIRMACIÓN\n\n¿Seguro que quieres CERRAR TODO? Esto NO se puede deshacer: las posiciones se cierran a mercado.\n\nPulsa SÍ para cerrar todo ahora.";
		/// <summary>
		/// Plans the emergency close in a fixed order: the copier flatten first when requested,
		/// then every Auto session, then every MCEPro session; sessions of other modules get no
		/// step. A session whose needed command is disabled still gets a Skip step with a reason,
		/// so the confirmation lists it. Sessions are copied into a list because they are walked
		/// twice.
		/// </summary>
		public static List<CloseStep> BuildCloseSteps(IEnumerable<ScanSession> sessions, bool flattenCopier)
		{
			List<CloseStep> steps = new List<CloseStep>();
			if (flattenCopier) steps.Add(new CloseStep(ScCloseStepKind.CopierFlatten, StringResources.B(), StringResources.Yp(), StringResources.aDs()));
			List<ScanSession> sessionList = sessions != null ? new List<ScanSession>(sessions) : new List<ScanSession>();
			foreach (ScanSession session in sessionList)
			{
				if (session.Target.Module == ScSuiteModule.Auto) steps.Add(session.IsCommandEnabled(ScSuiteCommandKind.StopAutomation) ? new CloseStep(ScCloseStepKind.AutoStop, session.Target.Id, session.Target.Label, StringResources.aDt()) : new CloseStep(ScCloseStepKind.Skip, session.Target.Id, session.Target.Label, StringResources.aDT()));
			}
			foreach (ScanSession session in sessionList)
			{
				if (session.Target.Module == ScSuiteModule.MCEPro) steps.Add(session.IsCommandEnabled(ScSuiteCommandKind.CloseAll) ? new CloseStep(ScCloseStepKind.MceProClose, session.Target.Id, session.Target.Label, StringResources.aDu()) : new CloseStep(ScCloseStepKind.Skip, session.Target.Id, session.Target.Label, StringResources.aDU()));
			}
			return steps;
		}
		/// <summary>
		/// Counts the steps that will send something; Skip steps are left out, and a null list
		/// gives 0.
		/// </summary>
		public static int CountActions(List<CloseStep> steps)
		{
			int count = 0;
			if (steps != null)
			{
				foreach (CloseStep step in steps)
				{
					if (step.Kind != ScCloseStepKind.Skip) count++;
				}
			}
			return count;
		}
		/// <summary>
		/// When there is nothing to act on (a null list or only Skip steps), a fixed resource text
		/// is returned instead of a list. Otherwise each step, Skip steps included, gets one line
		/// holding a marker (which differs for skips), its label and its reason. The last newline
		/// is trimmed.
		/// </summary>
		public static string DescribeSteps(List<CloseStep> steps)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			if (steps == null || CountActions(steps) == 0) return StringResources.aDV();
			foreach (CloseStep step in steps)
			{
				builder.Append(step.Kind == ScCloseStepKind.Skip ? StringResources.aDW() : StringResources.aDv()).Append(step.label).Append(StringResources.Ee()).Append(step.reason).Append('\n');
			}
			return builder.ToString().TrimEnd('\n');
		}
		public static string BuildCloseMessage(List<CloseStep> steps)
		{
			return StringResources.aDw() + DescribeSteps(steps) + StringResources.aDX();
		}
		/// <summary>
		/// Runs the steps in list order. Each step has its own try block, so an exception from a
		/// delegate counts that step as failed, records the exception type and message, and lets
		/// the remaining steps run. A CopierFlatten step with a null delegate is passed over with
		/// no count and no message. A null sendCommand makes every AutoStop and MceProClose step
		/// fail.
		/// </summary>
		public static CloseResult ExecuteCloseSteps(List<CloseStep> steps, Func<string, ScSuiteCommandKind, CommandEntry> sendCommand, Action flattenCopier)
		{
			CloseResult result = new CloseResult();
			if (steps == null) return result;
			foreach (CloseStep step in steps)
			{
				try
				{
					switch (step.Kind)
					{
						case ScCloseStepKind.CopierFlatten:
							if (flattenCopier != null)
							{
								flattenCopier();
								result.flattenRequested = true;
								result.succeeded++;
								result.messages.Add(StringResources.aDx());
							}
							break;
						case ScCloseStepKind.AutoStop:
						case ScCloseStepKind.MceProClose:
							CommandEntry entry = sendCommand != null ? sendCommand(step.target, step.Kind == ScCloseStepKind.AutoStop ? ScSuiteCommandKind.StopAutomation : ScSuiteCommandKind.CloseAll) : null;
							// Both Queued and Executed count as success. Only Queued ids are
							// recorded so their progress can be followed later. A Duplicate status
							// counts as skipped and anything else, including null, as failed.
							bool accepted = entry != null && (entry.Status == ScCommandStatus.Queued || entry.Status == ScCommandStatus.Executed);
							if (accepted)
							{
								result.succeeded++;
								if (entry.Status == ScCommandStatus.Queued) result.orderIds.Add(entry.Id);
							}
							else if (entry != null && entry.Status == ScCommandStatus.Duplicate) result.skipped++;
							else result.failed++;
							result.messages.Add(step.label + StringResources.a() + (entry != null ? entry.Text : StringResources.aDY()));
							break;
						// Skip steps, and any other kind, land here and are counted as skipped
						// along with their reason.
						default:
							result.skipped++;
							result.messages.Add(step.label + StringResources.aDy() + step.reason);
							break;
					}
				}
				catch (Exception ex)
				{
					result.failed++;
					result.messages.Add(step.label + StringResources.aDZ() + ex.GetType().Name + StringResources.LP() + ex.Message);
				}
			}
			return result;
		}
	}
	/// <summary>
	/// Enabled is the master switch and starts off. The per-event flags start on, so switching on
	/// Enabled alone makes every event audible.
	/// </summary>
	public sealed class SoundSettings
	{
		public bool Enabled;
		public bool EntrySound = true;
		public bool StopSound = true;
		public bool DailyLimitSound = true;
		public bool DisconnectSound = true;
		/// <summary>
		/// Any event other than DailyLimit, Stop or Entry is governed by DisconnectSound.
		/// </summary>
		public bool IsEnabledFor(ScSoundEvent soundEvent)
		{
			if (!Enabled) return false;
			if (soundEvent == ScSoundEvent.DailyLimit) return DailyLimitSound;
			if (soundEvent == ScSoundEvent.Stop) return StopSound;
			if (soundEvent == ScSoundEvent.Entry) return EntrySound;
			return DisconnectSound;
		}
		public string ToSettingsText()
		{
			return StringResources.aDz() + FormatFlag(Enabled) + StringResources.adA() + FormatFlag(EntrySound) + StringResources.ada() + FormatFlag(StopSound) + StringResources.adB() + FormatFlag(DailyLimitSound) + StringResources.adb() + FormatFlag(DisconnectSound);
		}
		private static string FormatFlag(bool value)
		{
			return value ? StringResources.Br() : StringResources.BR();
		}
		/// <summary>
		/// Splits the text on ';' after two resource replacements and cuts each part at its first
		/// '='; parts with no '=' or starting with it are ignored. Keys are trimmed and lower-cased
		/// invariantly, and unknown keys are ignored. A value is true only if, once trimmed, it
		/// equals exactly the resource FormatFlag writes for true. Keys not present keep their
		/// defaults, and any exception yields fresh default settings.
		/// </summary>
		public static SoundSettings FromSettingsText(string text)
		{
			SoundSettings settings = new SoundSettings();
			try
			{
				string[] parts = (text ?? StringResources.B()).Replace(StringResources.uj(), StringResources.B()).Replace(StringResources.BL(), StringResources.Bp()).Split(';');
				foreach (string part in parts)
				{
					int separator = part.IndexOf('=');
					if (separator > 0)
					{
						string key = part.Substring(0, separator).Trim().ToLowerInvariant();
						bool value = part.Substring(separator + 1).Trim() == StringResources.Br();
						if (key == StringResources.adC()) settings.Enabled = value;
						else if (key == StringResources.vV()) settings.EntrySound = value;
						else if (key == StringResources.Ig()) settings.StopSound = value;
						else if (key == StringResources.adc()) settings.DailyLimitSound = value;
						else if (key == StringResources.adD()) settings.DisconnectSound = value;
					}
				}
			}
			catch
			{
				return new SoundSettings();
			}
			return settings;
		}
		/// <summary>
		/// Entry shares its resource with the key FromSettingsText reads for EntrySound. Disconnect
		/// and any other event use one common fallback name.
		/// </summary>
		public static string EventName(ScSoundEvent soundEvent)
		{
			switch (soundEvent)
			{
				case ScSoundEvent.DailyLimit:
					return StringResources.adE();
				case ScSoundEvent.Stop:
					return StringResources.ade();
				case ScSoundEvent.Entry:
					return StringResources.vV();
			}
			return StringResources.add();
		}
	}
	public static class SoundEventPlanner
	{
		/// <summary>
		/// Compares two analysis snapshots and returns at most one of each event, in the order
		/// Entry, Stop, DailyLimit, Disconnect, keeping only those the settings allow. Nothing is
		/// returned if either snapshot or the settings is null, or if sound is disabled.
		/// </summary>
		public static List<ScSoundEvent> DetectSoundEvents(AnalysisResult previous, AnalysisResult current, SoundSettings settings)
		{
			List<ScSoundEvent> events = new List<ScSoundEvent>();
			if (previous == null || current == null || settings == null || !settings.Enabled) return events;
			// Rows are keyed by Source and Category joined with a resource string, and when two
			// previous rows share a key the later one wins. Example: previous keys {A·X} and
			// current keys {A·X, B·Y} give Entry, because B·Y is new.
			Dictionary<string, ReportEntry> previousRows = new Dictionary<string, ReportEntry>(StringComparer.Ordinal);
			foreach (ReportEntry row in previous.Rows)
			{
				previousRows[row.Source + StringResources.p() + row.Category] = row;
			}
			HashSet<string> currentKeys = new HashSet<string>(StringComparer.Ordinal);
			foreach (ReportEntry row in current.Rows)
			{
				currentKeys.Add(row.Source + StringResources.p() + row.Category);
			}
			foreach (string key in currentKeys)
			{
				if (!previousRows.ContainsKey(key))
				{
					AddIfEnabled(events, ScSoundEvent.Entry, settings);
					break;
				}
			}
			// A row that vanished counts as Stop only if its last known Value was negative;
			// vanished rows with a zero or positive Value make no sound.
			foreach (KeyValuePair<string, ReportEntry> pair in previousRows)
			{
				if (!currentKeys.Contains(pair.Key) && pair.Value.Value < 0.0)
				{
					AddIfEnabled(events, ScSoundEvent.Stop, settings);
					break;
				}
			}
			HashSet<string> previousIssues = new HashSet<string>(StringComparer.Ordinal);
			foreach (ErrorDetail issue in previous.Issues)
			{
				previousIssues.Add(issue.Source);
			}
			// DailyLimit fires only for a current issue whose Source starts with a particular
			// resource prefix and was not among the previous issue sources; both checks are
			// ordinal and case-sensitive.
			foreach (ErrorDetail issue in current.Issues)
			{
				if (issue.Source.StartsWith(StringResources.aDi(), StringComparison.Ordinal) && !previousIssues.Contains(issue.Source))
				{
					AddIfEnabled(events, ScSoundEvent.DailyLimit, settings);
					break;
				}
			}
			// Disconnect needs an item present in both snapshots that went from enabled to
			// disabled. Items new in the current snapshot are ignored, and a repeated Code in the
			// previous snapshot keeps its last flag.
			Dictionary<string, bool> previousEnabled = new Dictionary<string, bool>(StringComparer.Ordinal);
			foreach (TradeSettings item in previous.Items)
			{
				previousEnabled[item.Code] = item.IsEnabled;
			}
			bool wasEnabled;
			foreach (TradeSettings item in current.Items)
			{
				if (previousEnabled.TryGetValue(item.Code, out wasEnabled))
				{
					if (wasEnabled && !item.IsEnabled)
					{
						AddIfEnabled(events, ScSoundEvent.Disconnect, settings);
						break;
					}
				}
			}
			return events;
		}
		/// <summary>
		/// Checks both the per-event setting and the list, so each event appears once even if it is
		/// added twice.
		/// </summary>
		private static void AddIfEnabled(List<ScSoundEvent> events, ScSoundEvent soundEvent, SoundSettings settings)
		{
			if (settings.IsEnabledFor(soundEvent) && !events.Contains(soundEvent)) events.Add(soundEvent);
		}
	}
	public static class LicenseText
	{
		/// <summary>
		/// The Checking and Offline states are answered before the license kind is asked for, so
		/// those records never reach LicenseReporter. For a trial, a day count of 0 or more is
		/// shown, with a singular form for exactly 1 day; a negative count falls back to a separate
		/// text. Kinds the switch does not handle share one fallback text.
		/// </summary>
		public static string DescribeLicense(LicenseRecord record, DateTime now)
		{
			if (record == null || record.State == ScLicenseState.None) return StringResources.adF();
			if (record.State == ScLicenseState.Checking) return StringResources.adf();
			if (record.State == ScLicenseState.Offline) return StringResources.adG();
			switch (LicenseReporter.GetLicenseKind(record))
			{
				case ScLicenseKind.Full:
					return StringResources.Ws();
				case ScLicenseKind.Trial:
					int days = LicenseReporter.DaysRemaining(record, now);
					if (days >= 0) return StringResources.TG() + days + (days == 1 ? StringResources.adg() : StringResources.TI());
					return StringResources.adH();
				case ScLicenseKind.Expired:
					return StringResources.adh();
			}
			return StringResources.adI();
		}
		/// <summary>
		/// Returns 1 for a full license; 2 for a trial or the Checking and Offline states; and 3
		/// for null, None, expired or any other kind.
		/// </summary>
		public static int LicenseKindCode(LicenseRecord record)
		{
			if (record == null || record.State == ScLicenseState.None) return 3;
			if (record.State == ScLicenseState.Checking || record.State == ScLicenseState.Offline) return 2;
			switch (LicenseReporter.GetLicenseKind(record))
			{
				case ScLicenseKind.Trial:
					return 2;
				case ScLicenseKind.Full:
					return 1;
			}
			return 3;
		}
		/// <summary>
		/// Tries two zone ids in order and uses the first one the system knows. If neither
		/// resolves, or the conversion throws (for instance for a utcNow whose Kind is Local), a
		/// fixed resource text is returned.
		/// </summary>
		public static string FormatExchangeTime(DateTime utcNow)
		{
			try
			{
				TimeZoneInfo zone = null;
				string[] zoneIds = new string[] {StringResources.acl(), StringResources.acM()};
				foreach (string zoneId in zoneIds)
				{
					try
					{
						zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
						break;
					}
					catch
					{
					}
				}
				if (zone == null) return StringResources.It();
				return TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone).ToString(StringResources.adi(), CultureInfo.InvariantCulture) + StringResources.ku();
			}
			catch
			{
				return StringResources.It();
			}
		}
	}
	public static class LicenseBanner
	{
		/// <summary>
		/// Uses the same mapping as LicenseKindCode except that Checking and Offline give 5, which
		/// keeps a pending check apart from a trial. Level 3 means no usable license, and it is the
		/// level IsBlocked tests.
		/// </summary>
		public static int GetBannerLevel(LicenseRecord record)
		{
			if (record == null || record.State == ScLicenseState.None) return 3;
			if (record.State == ScLicenseState.Checking || record.State == ScLicenseState.Offline) return 5;
			switch (LicenseReporter.GetLicenseKind(record))
			{
				case ScLicenseKind.Trial:
					return 2;
				case ScLicenseKind.Full:
					return 1;
			}
			return 3;
		}
		/// <summary>
		/// Levels 5, 2 and 1 each wrap the DescribeLicense text in their own prefix. Level 3 falls
		/// through to the default, which uses a different prefix and suffix.
		/// </summary>
		public static string BuildBanner(LicenseRecord record, DateTime now)
		{
			int level = GetBannerLevel(record);
			string text = LicenseText.DescribeLicense(record, now);
			switch (level)
			{
				case 5:
					return StringResources.adK() + text + StringResources.aN();
				case 2:
					return StringResources.adk() + text + StringResources.aN();
				case 1:
					return StringResources.adL() + text + StringResources.aN();
			}
			return StringResources.adJ() + text + StringResources.adj();
		}
		/// <summary>
		/// True for a null record, the None state, an expired license or any kind GetBannerLevel
		/// does not list; a record still Checking or Offline is not blocked.
		/// </summary>
		public static bool IsBlocked(LicenseRecord record)
		{
			return GetBannerLevel(record) == 3;
		}
	}
	/// <summary>
	/// Status holds the value from GetSessionState: 0 closed, 1 open, 2 within the warning window
	/// before a close or an open.
	/// </summary>
	public sealed class SessionRow
	{
		public int Status;
		public string Name = StringResources.B();
		public string Time = StringResources.B();
		public string Description = StringResources.B();
		public string Detail = StringResources.B();
	}
	public static class SessionSchedule
	{
		/// <summary>
		/// Zones are looked up once and cached; a zone that cannot be found stays null, and ToLocal
		/// then uses a fixed hour offset.
		/// </summary>
		private static TimeZoneInfo usZone;
		private static TimeZoneInfo europeZone;
		private static TimeZoneInfo asiaZone;
		private static bool zonesLoaded;
		private static TimeZoneInfo FindZone(params string[] ids)
		{
			foreach (string id in ids)
			{
				try
				{
					return TimeZoneInfo.FindSystemTimeZoneById(id);
				}
				catch
				{
					continue;
				}
			}
			return null;
		}
		/// <summary>
		/// zonesLoaded is set even when lookups fail, so a missing zone is not searched for again
		/// in this process.
		/// </summary>
		private static void EnsureZones()
		{
			if (zonesLoaded) return;
			usZone = FindZone(StringResources.acl(), StringResources.acM());
			europeZone = FindZone(StringResources.adl(), StringResources.adM(), StringResources.adm(), StringResources.adN());
			asiaZone = FindZone(StringResources.adn(), StringResources.adO());
			zonesLoaded = true;
		}
		/// <summary>
		/// A missing zone or a failed conversion falls back to UTC plus a fixed number of hours,
		/// which ignores daylight saving.
		/// </summary>
		private static DateTime ToLocal(DateTime utcNow, TimeZoneInfo zone, double fallbackHours)
		{
			try
			{
				if (zone != null) return TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone);
			}
			catch
			{
			}
			return utcNow.AddHours(fallbackHours);
		}
		/// <summary>
		/// All three minute values count from midnight (0–1439). When open is before close the
		/// window is [open, close); otherwise it wraps midnight. Returns 1 when open, 2 when open
		/// with 15 minutes or fewer to close or closed with 30 minutes or fewer to open, else 0.
		/// Example with open 1080 and close 180: minute 1070 is closed with 10 to open, so 2;
		/// minute 120 is open with 60 to close, so 1; minute 170 gives 2.
		/// </summary>
		internal static int GetSessionState(int minutes, int openMinute, int closeMinute, out string detail)
		{
			bool isOpen = openMinute < closeMinute ? minutes >= openMinute && minutes < closeMinute : minutes >= openMinute || minutes < closeMinute;
			// Adding 1440 before the second modulo keeps the result in 0–1439 when the difference
			// is negative, since % in C# keeps the sign of its left operand. Example: open 570 at
			// minute 600 gives -30 % 1440 = -30, then 1410.
			int untilOpen = ((openMinute - minutes) % 1440 + 1440) % 1440;
			int untilClose = ((closeMinute - minutes) % 1440 + 1440) % 1440;
			if (isOpen)
			{
				if (untilClose <= 15)
				{
					detail = StringResources.ado() + untilClose + StringResources.BV();
					return 2;
				}
				detail = StringResources.adP();
				return 1;
			}
			if (untilOpen <= 30)
			{
				detail = StringResources.adp() + untilOpen + StringResources.BV();
				return 2;
			}
			detail = StringResources.adQ();
			return 0;
		}
		/// <summary>
		/// Every session's state is judged on the usTime minute of day, while each row's Time shows
		/// its own zone's clock. If anything throws, the rows built so far are returned, possibly
		/// none.
		/// </summary>
		public static List<SessionRow> BuildSessionRows(DateTime utcNow)
		{
			List<SessionRow> rows = new List<SessionRow>();
			try
			{
				EnsureZones();
				DateTime usTime = ToLocal(utcNow, usZone, -4.0);
				DateTime europeTime = ToLocal(utcNow, europeZone, 2.0);
				DateTime asiaTime = ToLocal(utcNow, asiaZone, 9.0);
				int minutes = usTime.Hour * 60 + usTime.Minute;
				DayOfWeek dayOfWeek = usTime.DayOfWeek;
				// The weekend closure is measured on the usTime clock: all of Saturday, Friday
				// from minute 1020 (17:00), and Sunday before minute 1080 (18:00).
				bool weekendClosed = dayOfWeek == DayOfWeek.Saturday || (dayOfWeek == DayOfWeek.Friday && minutes >= 1020) || (dayOfWeek == DayOfWeek.Sunday && minutes < 1080);
				// Each entry holds name, local time, open minute, close minute and description.
				// The windows are 570–960, 180–570 and 1080–180, and the last one wraps midnight.
				object[][] sessions = new object[][] {new object[] {StringResources.adq(), usTime, 570, 960, StringResources.adR()}, new object[] {StringResources.kn(), europeTime, 180, 570, StringResources.adr()}, new object[] {StringResources.km(), asiaTime, 1080, 180, StringResources.adS()}};
				foreach (object[] session in sessions)
				{
					SessionRow row = new SessionRow();
					row.Name = (string)session[0];
					row.Time = ((DateTime)session[1]).ToString(StringResources.IF(), CultureInfo.InvariantCulture);
					row.Description = (string)session[4];
					string detail;
					row.Status = GetSessionState(minutes, (int)session[2], (int)session[3], out detail);
					row.Detail = detail;
					// During the weekend closure every row is forced to closed with a fixed
					// detail. The one exception is the row named by StringResources.km() on Sunday
					// when its status is 2 and its detail starts with a given resource, so its
					// countdown before opening is kept.
					if (weekendClosed)
					{
						if (row.Name != StringResources.km() || dayOfWeek != DayOfWeek.Sunday || row.Status != 2 || !detail.StartsWith(StringResources.ads(), StringComparison.Ordinal))
						{
							row.Status = 0;
							row.Detail = StringResources.adT();
						}
					}
					rows.Add(row);
				}
			}
			catch
			{
			}
			return rows;
		}
	}
	public static class NextSymbolPicker
	{
		/// <summary>
		/// Returns current unchanged when its family is among the available families. Otherwise it
		/// takes, in the order of families, the first family that comes later in
		/// FamilyCatalog.KnownFamilies than the current one, or else the first available family. An
		/// empty or null list gives a fixed resource value. Example: with KnownFamilies A, B, C and
		/// current in B, families [A, C] gives C's key, and families [A] gives A's key.
		/// </summary>
		public static string PickNextSymbol(string current, List<string> families)
		{
			if (families == null || families.Count == 0) return StringResources.Yd();
			// An empty key gives no family, and a null family skips straight to the first
			// available family.
			string family = FamilyCatalog.IsEmptyKey(current) ? null : FamilyCatalog.IsFamilyKey(current) ? FamilyCatalog.ExtractFamily(current) : FamilyCatalog.ResolveKnownFamily(current);
			if (family != null && families.Contains(family)) return current;
			if (family != null)
			{
				int index = Array.IndexOf<string>(FamilyCatalog.KnownFamilies, family);
				foreach (string candidate in families)
				{
					// A candidate missing from KnownFamilies has index -1 and is never chosen
					// here. A current family missing from it also has index -1, so the first known
					// candidate is picked.
					if (Array.IndexOf<string>(FamilyCatalog.KnownFamilies, candidate) > index) return FamilyCatalog.ToFamilyKey(candidate);
				}
			}
			return FamilyCatalog.ToFamilyKey(families[0]);
		}
	}
}
