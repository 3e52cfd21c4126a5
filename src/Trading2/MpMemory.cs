/*
 * Converts panel settings to and from text, and turns the zone engine's per-bar output into a
 * display report. PanelSettings holds a threshold and a BoxStateStore; Parse reads key=value lines
 * split on '\n'. ZoneReporter must get Update once per bar. Each call feeds the bar to its
 * ZoneEngine and records the latest type, step, block reason and time for each zone id. It also
 * tracks the last pulse event, then rebuilds Report from the engine's zone list. Zones are matched
 * to those records through their Note field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using Trading;

namespace Trading2
{
	#region Ajustes

	/// <summary>Ajustes del panel MCE Pro: umbral y estado de las cajas.</summary>
	public sealed class PanelSettings {
		/// <summary>
		/// The key must have at least 4 characters, or Substring throws. For example, a
		/// 10-character key keeps its first 6 characters before the suffix is appended.
		/// </summary>
		public static string BuildOutputName(string first, string second) {
			string key = OverlayPlacement.BuildKey(first, second);
			return key.Substring(0, key.Length - 4) + StringResources.bNi();
		}
		/// <summary>
		/// NaN means unset, and ToText then writes a resource string instead of a number.
		/// </summary>
		public double Threshold = double.NaN;
		public readonly BoxStateStore Boxes = new BoxStateStore();
		public string ToText() {
			return StringResources.bNJ() + (double.IsNaN(Threshold) ? StringResources.B() : Threshold.ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture)) + StringResources.bNj() + Boxes.Serialize() + StringResources.BL();
		}
		public static PanelSettings Parse(string text) {
			PanelSettings settings = new PanelSettings();
			// Null or empty text yields defaults: a NaN threshold and no explicit box states, so
			// every box reads as open.
			if (string.IsNullOrEmpty(text)) return settings;
			foreach (string line in text.Split('\n')) {
				int separator = line.IndexOf('=');
				// Skips lines without '=' and lines whose key would be empty. Trim also removes a
				// trailing '\r' from CRLF text.
				if (separator <= 0) continue;
				string key = line.Substring(0, separator).Trim(), value = line.Substring(separator + 1).Trim();
				// A value is accepted only if it parses with invariant culture and is above zero.
				// Zero, negative or unparsable values keep the previous threshold. A repeated key
				// overwrites an earlier one, and a repeated box line replaces the earlier one
				// entirely, because Deserialize clears first.
				if (key == StringResources.bNK()) { double threshold; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out threshold) && threshold > 0.0) settings.Threshold = threshold; }
				else if (key == StringResources.bNk()) settings.Boxes.Deserialize(value);
			}
			return settings;
		}
	}
	#endregion

	#region Router (MpRouter)

	/// <summary>Informe de la zona más cercana al precio a partir del motor de zonas.</summary>
	public sealed class ZoneReporter {
		public readonly App.Trading.Zones.ZoneEngine Engine = new App.Trading.Zones.ZoneEngine();
		/// <summary>
		/// Replaced by a new object on every Update, so callers holding an old reference see stale
		/// data.
		/// </summary>
		public ZoneReport Report = new ZoneReport();
		public int updateCount = 0,  // barras procesadas
		zoneEventCount = 0;           // eventos de zona contados
		/// <summary>
		/// These maps are keyed by the record's zone id and are never cleared, so they grow with
		/// each distinct id seen.
		/// </summary>
		private readonly Dictionary<string, string> stepById = new Dictionary<string, string>();
		private readonly Dictionary<string, string> blockedById = new Dictionary<string, string>();
		private readonly Dictionary<string, string> typeById = new Dictionary<string, string>();
		private readonly Dictionary<string, DateTime> timeById = new Dictionary<string, DateTime>();
		/// <summary>
		/// Id and time of the last record of the three pulse types handled in Update. They are used
		/// only when no live zone exists.
		/// </summary>
		private string lastPulseId = StringResources.B();
		private DateTime lastPulseTime = DateTime.MinValue;
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		/// <summary>
		/// Reads and writes the engine's StopBufferRatio directly; nothing is stored here.
		/// </summary>
		public double Tick { get { return Engine.StopBufferRatio; } set { Engine.StopBufferRatio = value; } }

		public void Update(DateTime time, double open, double high, double low, double close, double volume) {
			List<App.Trading.Zones.ZoneRecord> records;
			// If the engine throws, the bar is still counted and the report is rebuilt from
			// whatever zone state the engine holds.
			try { records = Engine.ProcessBar(time, open, high, low, close, volume); } catch { records = new List<App.Trading.Zones.ZoneRecord>(); }
			updateCount++;
			foreach (App.Trading.Zones.ZoneRecord record in records) {
				// Records without a zone id are ignored entirely, including for the counters.
				if (string.IsNullOrEmpty(record.InstitutionalZoneId)) continue;
				// Type and time are overwritten by every record, while step and block reason
				// change only when non-empty, so they keep the last known value.
				typeById[record.InstitutionalZoneId] = record.Type; timeById[record.InstitutionalZoneId] = record.Time;
				if (!string.IsNullOrEmpty(record.Step)) stepById[record.InstitutionalZoneId] = record.Step;
				if (!string.IsNullOrEmpty(record.IZBlockedReason)) blockedById[record.InstitutionalZoneId] = record.IZBlockedReason;
				if (record.Type == StringResources.ajv()) zoneEventCount++;
				// último pulso: zona y hora del evento
				if (record.Type == StringResources.akT() || record.Type == StringResources.aKd() || record.Type == StringResources.aKj()) { lastPulseId = record.InstitutionalZoneId; lastPulseTime = record.Time; }
			}
			Report = BuildReport(time, close);
		}

		private static string FormatPrice(double value) { return double.IsNaN(value) ? StringResources.It() : value.ToString(StringResources.Bq(), Invariant); }
		private static string FormatTime(DateTime value) { return value == DateTime.MinValue ? StringResources.B() : value.ToString(StringResources.IF(), Invariant); }
		/// <summary>
		/// Falls back to the raw reason when StageRules yields empty text.
		/// </summary>
		private static string FormatReason(string reason) {
			if (string.IsNullOrEmpty(reason)) return StringResources.B();
			string text = StageRules.RejectText(StageRules.ParseReject(reason));
			return text.Length > 0 ? text : reason;
		}
		private string GetStep(string zoneId) { string step; return stepById.TryGetValue(zoneId, out step) ? step : StringResources.B(); }

		// Prioridad de la última acción de una zona.
		private static int ActionPriority(string action) {
			if (action == StringResources.aKG()) return 1;
			if (action == StringResources.alj()) return 2;
			if (action == StringResources.aKm()) return 3;
			if (action == StringResources.aKN()) return 4;
			if (action == StringResources.aKQ()) return 5;
			if (action == StringResources.aKs()) return 6;
			if (action == StringResources.alK()) return 7;
			if (action == StringResources.ajv()) return 8;
			if (action == StringResources.akJ()) return 7;
			return 0;
		}

		private ZoneReport BuildReport(DateTime time, double price) {
			// With no ATR yet from the engine, the report has no zone and returns early.
			ZoneReport report = new ZoneReport { HasZone = !double.IsNaN(Engine.BarAtr) };
			if (!report.HasZone) { report.WarningText = StringResources.amr(); report.FooterText = StringResources.bNL(); return report; }
			App.Trading.Zones.ZoneSnapshot nearest = null;
			double bestScore = double.MaxValue;
			// Grades 2–6 and 10 score -1e9 plus minutes since the zone's anchor, so any of them
			// beats every distance-scored zone. Among them, the most recent anchor wins: anchors
			// 30 and 90 minutes old score -1e9+30 and -1e9+90. Other zones score by distance
			// outside their band. At price 100, a 101–103 zone scores 1 and a zone containing 100
			// scores 0. On ties, the strict < keeps the first zone.
			foreach (App.Trading.Zones.ZoneSnapshot zone in Engine.Zones) if (!zone.Dead) {
				bool amp = (zone.Grade >= 2 && zone.Grade <= 6) || zone.Grade == 10;
				double distance = price > zone.Upper ? price - zone.Upper : (price < zone.Lower ? zone.Lower - price : 0.0);
				double score = amp ? (-1e9 + (time - zone.Anchor).TotalMinutes) : distance;
				if (nearest == null || score < bestScore) { nearest = zone; bestScore = score; }
			}
			// No live zones. The footer shows the last pulse only if a zone with that id is still
			// listed and the pulse is at most 60 minutes old; the last matching zone in the list
			// wins.
			if (nearest == null) {
				report.WarningText = StringResources.amr();
				App.Trading.Zones.ZoneSnapshot pulse = null;
				foreach (App.Trading.Zones.ZoneSnapshot zone in Engine.Zones) if (zone.Note == lastPulseId) pulse = zone;
				report.FooterText = (pulse != null && (time - lastPulseTime).TotalMinutes <= 60.0) ? StringResources.bNM() + (pulse.Touches > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bNm() + FormatTime(lastPulseTime) + StringResources.iv() + FormatReason(pulse.Summary) : StringResources.bNl();
				report.Headline = StringResources.It(); report.Status = StringResources.It(); report.Detail = StringResources.It(); report.Advice = StringResources.It(); report.Note = StringResources.It(); report.Alert = StringResources.It();
				return report;
			}
			report.IsActive = true;
			report.ZoneKind = nearest.Touches;
			report.UpperBound = nearest.Upper;
			report.LowerBound = nearest.Lower;
			report.Quality = nearest.Quality;
			report.Headline = nearest.Code + StringResources.Bs() + (nearest.Touches > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + FormatPrice(nearest.Lower) + StringResources.dr() + FormatPrice(nearest.Upper) + StringResources.bNN() + nearest.Quality + StringResources.a() + App.Trading.Zones.ZoneEngine.SideLabel(nearest.Grade);
			report.Status = nearest.HasFvg ? (nearest.HasStrongFvg ? StringResources.bNn() : StringResources.aVK()) : StringResources.dQ();
			report.Detail = nearest.Phase == 0 ? StringResources.bNo() : (nearest.Phase == 1 ? StringResources.bHQ() + FormatTime(nearest.ConfirmedAt) : StringResources.aoB() + nearest.Phase.ToString(Invariant) + StringResources.bNO() + FormatTime(nearest.Anchor) + StringResources.aN());
			string step = GetStep(nearest.Note);
			int priority = ActionPriority(step);
			// Uses the same grade test as the selection scoring above.
			bool isAmp = (nearest.Grade >= 2 && nearest.Grade <= 6) || nearest.Grade == 10;
			report.Advice = isAmp ? (priority >= 4 ? StringResources.aVK() : StringResources.bNP()) : StringResources.It();
			// An optional comment is followed, for those grades, by one of two texts chosen by
			// priority >= 6. An empty result is replaced by the placeholder.
			report.Note = (nearest.Comment.Length > 0 ? nearest.Comment + StringResources.bNp() : StringResources.B()) + (isAmp ? (nearest.Comment.Length > 0 ? StringResources.a() : StringResources.B()) + (priority >= 6 ? StringResources.bNq() : StringResources.bNQ()) : StringResources.B());
			if (report.Note.Length == 0) report.Note = StringResources.It();
			string recordType;
			// Missing ids leave null type and DateTime.MinValue time, which makes recent false and
			// routes to the final branch.
			typeById.TryGetValue(nearest.Note, out recordType);
			string blockedReason;
			blockedById.TryGetValue(nearest.Note, out blockedReason);
			DateTime eventTime;
			timeById.TryGetValue(nearest.Note, out eventTime);
			// Inclusive 15-minute window: an event at 10:00 is recent on a 10:15 bar but not on a
			// 10:16 bar.
			bool recent = eventTime != DateTime.MinValue && (time - eventTime).TotalMinutes <= 15.0;
			// The first matching branch wins, so a recent event of this type outranks the prefix
			// match and the later type.
			if (recordType == StringResources.ajv() && recent) {
				report.Alert = StringResources.bNR() + FormatTime(eventTime);
				report.WarningText = (nearest.Touches > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bNr();
				report.FooterText = StringResources.B();
			} else if (recordType != null && recordType.StartsWith(StringResources.mz(), StringComparison.Ordinal) && recent) {
				report.Alert = StringResources.bNS() + FormatTime(eventTime);
				report.WarningText = StringResources.amr();
				report.FooterText = FormatReason(blockedReason);
			} else if (recordType == StringResources.aKk() && recent) {
				report.Alert = StringResources.dQ();
				report.WarningText = StringResources.amr();
				report.FooterText = FormatReason(blockedReason);
			} else {
				report.Alert = isAmp ? (priority >= 7 ? StringResources.bNs() : StringResources.dQ()) : StringResources.It();
				report.WarningText = StringResources.amr();
				// The footer falls through grade 0, then phase 0, then non-matching grades, then
				// priority bands. For example, priority 5 selects the middle band (4–5).
				report.FooterText = nearest.Grade == 0 ? StringResources.bNv() : (nearest.Phase == 0 ? StringResources.bNV() : (!isAmp ? StringResources.bNu() : (priority < 4 ? StringResources.bNU() : (priority < 6 ? StringResources.bNt() : StringResources.bNT()))));
			}
			return report;
		}
	}

	#endregion
}
