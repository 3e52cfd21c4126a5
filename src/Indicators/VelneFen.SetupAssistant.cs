/*
 * Holds one setup profile as plain fields and converts it to and from a JSON object tree built
 * from dictionaries and lists. ToDictionary and ToJson write identity fields, the settings
 * produced by SettingsToDictionary, and a short hash of those settings. Load reads them back,
 * applying defaults for missing keys and normalising case. When a stored hash does not match, Load
 * tags the Group field instead of rejecting the profile. Validate walks the ConfigNode trees
 * (Payload, SiteRule and the rule templates) against SetupCatalog and splits problems into errors
 * and warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Resources;
using VelneFenLib.Auto;

namespace Indicators {
	/// <summary>
	/// Identity fields are written at the top level of the JSON, and settings fields go through
	/// SettingsToDictionary, so only the settings take part in ComputeHash.
	/// </summary>
	public sealed class SetupProfile {
		public const string FormatTag = "scsetup/1";
		public string Code = StringResources.B();
		public string Label = StringResources.B();
		public string Owner = StringResources.BLH();
		public string Region = StringResources.B();
		public string Branch = StringResources.B();
		public string Group = StringResources.B();
		/// <summary>
		/// Tags and Aliases are readonly references, so Load adds to them rather than replacing
		/// them; Load upper-cases each alias as it reads it.
		/// </summary>
		public readonly List<string> Tags = new List<string>();
		public readonly List<string> Aliases = new List<string>();
		/// <summary>
		/// Load falls back to this value when the stored status is missing or is not a name of
		/// ScUsEstado.
		/// </summary>
		public ScUsEstado Status = ScUsEstado.REGISTRO;
		public string Kind = StringResources.bYw();
		/// <summary>
		/// These defaults match the fallback values Load passes to GetDouble and GetBool, so a
		/// missing key reloads as the value a new profile starts with. Payload starts as a node of
		/// the default kind with no children, which ValidateNode reports because it contains no
		/// group reference.
		/// </summary>
		public int IntervalMinutes = 1; public string Calendar = StringResources.bYX(); public string Schedule = StringResources.bYx(); public int Priority = 1; public ConfigNode Payload = ConfigNode.CreateWithChildren(StringResources.bxy(), new ConfigNode[0]); public string SiteCode = StringResources.bxV(); public int SiteLevel = 5; public int SiteOffset; public ConfigNode SiteRule = ConfigNode.CreateWithValues(StringResources.bwv(), new object[]{StringResources.bQV(), StringResources.cW()}); public string DeviceType = StringResources.bxv(); public int DeviceCount; public int DeviceMax; public int DeviceMin; public int DeviceWeight = 5; public int DeviceRatio = 1; public int DeviceLimit = 2; public double DeviceFactor = 1.5d; public bool DeviceEnabled = true; public ConfigNode DeviceRuleTemplate = ConfigNode.CreateWithValues(StringResources.bwm(), new object[]{StringResources.bQV(), StringResources.cW()}); public string Zone = StringResources.Ll(); public double ZoneTimeout = 2d; public int ZoneLevel; public ConfigNode ZoneRuleTemplate = ConfigNode.CreateWithValues(StringResources.bwm(), new object[]{StringResources.bQV(), StringResources.aLc()}); public string Mode = StringResources.BbT(); public double ModeRate = 1d; public double ModeFactor = 1.5d; public double ModeMargin = .5d; public double ModeWeight = 2d; public double ModeScale = 2d; public double ModeLimit = 50d; public int ModeLevel = 2; public bool ModeEnabled = true; public bool ModeActive = true; public bool ModeVisible = true; public bool ModeLocked; public string TimeWindow = StringResources.ati(); public string Locale = StringResources.bxw();
		public DateTime CreatedAt = DateTime.UtcNow; public DateTime UpdatedAt = DateTime.UtcNow; public string Notes = StringResources.B(); public string Reference = StringResources.B();
		/// <summary>
		/// Used for every number, date and string conversion, so the output and the parsing do not
		/// depend on the machine's culture.
		/// </summary>
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

		/// <summary>
		/// Nodes of kind bxX are group references: they become one flat dictionary of the
		/// group-name key plus their Values, with no kind or children. Every other node writes its
		/// kind and a list of its children. Only bxY nodes also write scale, weights, parent and
		/// margin.
		/// </summary>
		private static Dictionary<string, object> NodeToDictionary(ConfigNode node) {
			Dictionary<string, object> result = new Dictionary<string, object>();
			if (node.Kind == StringResources.bxX()) {
				result[StringResources.bYb()] = node.GroupName;
				foreach (KeyValuePair<string, object> pair in node.Values) {
					result[pair.Key] = pair.Value;
				}
				return result;
			}

			result[StringResources.bYC()] = node.Kind;
			if (node.Kind == StringResources.bxY()) {
				result[StringResources.bYc()] = (double)node.Scale;
			}
			if (node.Kind == StringResources.bxY()) {
				bool any = false;
				// Weights are written only if at least one is positive. The list is then sized to
				// the child count, padding with 0 or dropping extras. For example, weights [0,3]
				// with three children become [0,3,0].
				foreach (int hold in node.Weights) {
					if (hold > 0) any = true;
				}
				if (any) {
					List<object> holds = new List<object>();
					for (int ho = 0; ho < node.Children.Count; ho++) {
						holds.Add((double)(ho < node.Weights.Count ? node.Weights[ho] : 0));
					}
					result[StringResources.bYD()] = holds;
				}
				if (node.Parent != null && node.Parent.Children.Count > 0) {
					result[StringResources.bYd()] = NodeToDictionary(node.Parent);
				}
				// 20 is the default NodeFromObject applies when the margin key is absent, so
				// leaving it out still round-trips to the same value.
				if (node.Margin != 20) {
					result[StringResources.bYE()] = (double)node.Margin;
				}
			}

			List<object> childrenObjects = new List<object>();
			foreach (ConfigNode child in node.Children) {
				childrenObjects.Add(NodeToDictionary(child));
			}
			result[StringResources.bYe()] = childrenObjects;
			return result;
		}

		/// <summary>
		/// Anything that is not a dictionary, such as null or a list, becomes an empty node of the
		/// default kind. The presence of the group-name key alone decides that the entry is a
		/// reference node.
		/// </summary>
		private static ConfigNode NodeFromObject(object value) {
			Dictionary<string, object> dictionary = value as Dictionary<string, object>;
			if (dictionary == null) {
				return ConfigNode.CreateWithChildren(StringResources.bxy(), new ConfigNode[0]);
			}

			object result;
			if (dictionary.TryGetValue(StringResources.bYb(), out result)) {
				ConfigNode nodeRef = new ConfigNode();
				nodeRef.Kind = StringResources.bxX();
				nodeRef.GroupName = Convert.ToString(result, Invariant);
				foreach (KeyValuePair<string, object> refPair in dictionary) {
					if (refPair.Key != StringResources.bYb()) {
						nodeRef.Values[refPair.Key] = refPair.Value;
					}
				}
				return nodeRef;
			}

			ConfigNode item = new ConfigNode();
			item.Kind = (JsonReader.GetStringValue(dictionary, StringResources.bYC()) ?? StringResources.bxy()).ToUpperInvariant();
			// Scale is only written for bxY nodes, so other kinds reload with scale 30.
			item.Scale = (int)JsonWriter.GetDouble(dictionary, StringResources.bYc(), 30d);
			if (dictionary.TryGetValue(StringResources.bYD(), out result) && result is List<object>) {
				foreach (object hold in (List<object>)result) {
					// A weight that cannot be converted becomes 0, and negative weights are
					// clamped to 0. Bad entries therefore keep their position instead of shifting
					// the later weights.
					int weight = 0; try { weight = (int)Convert.ToDouble(hold, Invariant); } catch { }
					item.Weights.Add(Math.Max(0, weight));
				}
			}
			if (dictionary.TryGetValue(StringResources.bYd(), out result) && result is Dictionary<string, object>) {
				item.Parent = NodeFromObject(result);
			}
			// Clamped to at least 1, so a stored 0 or negative margin reloads as 1.
			item.Margin = Math.Max(1, (int)JsonWriter.GetDouble(dictionary, StringResources.bYE(), 20d));
			if (dictionary.TryGetValue(StringResources.bYe(), out result) && result is List<object>) {
				foreach (object child in (List<object>)result) {
					item.Children.Add(NodeFromObject(child));
				}
			}
			return item;
		}

		/// <summary>
		/// Everything written here is covered by ComputeHash. Site, device, zone and mode fields
		/// are grouped into nested sections whose keys Load reads back through GetSection. Integers
		/// are stored as doubles, matching how Load reads them back with GetDouble.
		/// </summary>
		private Dictionary<string, object> SettingsToDictionary() {
			Dictionary<string, object> settings = new Dictionary<string, object>();
			settings[StringResources.bYF()] = Kind;
			settings[StringResources.bYf()] = (double)IntervalMinutes;
			settings[StringResources.Bfy()] = Calendar;
			settings[StringResources.bYG()] = Schedule;
			settings[StringResources.bYg()] = (double)Priority;
			List<object> aliasList = new List<object>();
			foreach (string item in Aliases) aliasList.Add(item);
			settings[StringResources.bYH()] = aliasList;
			settings[StringResources.bYh()] = NodeToDictionary(Payload);
			settings[StringResources.bYI()] = new Dictionary<string, object>(){{ StringResources.bXJ(), SiteCode }, { StringResources.BCd(), (double)SiteLevel }, { StringResources.bJK(), (double)SiteOffset }, { StringResources.bQV(), NodeToDictionary(SiteRule) }};
			settings[StringResources.Ig()] = new Dictionary<string, object>(){{ StringResources.bXJ(), DeviceType }, { StringResources.bYi(), (double)DeviceCount }, { StringResources.bYJ(), (double)DeviceMax }, { StringResources.bYj(), (double)DeviceMin }, { StringResources.BCd(), (double)DeviceWeight }, { StringResources.bWI(), (double)DeviceRatio }, { StringResources.mH(), (double)DeviceLimit }, { StringResources.bYK(), DeviceFactor }, { StringResources.bYk(), DeviceEnabled }, { StringResources.bQV(), NodeToDictionary(DeviceRuleTemplate) }};
			settings[StringResources.Bby()] = new Dictionary<string, object>(){{ StringResources.bXJ(), Zone }, { StringResources.BbZ(), ZoneTimeout }, { StringResources.bYi(), (double)ZoneLevel }, { StringResources.bQV(), NodeToDictionary(ZoneRuleTemplate) }};
			settings[StringResources.aif()] = new Dictionary<string, object>(){{ StringResources.bYL(), Mode }, { StringResources.bYl(), ModeEnabled }, { StringResources.bYM(), ModeRate }, { StringResources.bYm(), (double)ModeLevel }, { StringResources.bYN(), ModeActive }, { StringResources.bYn(), ModeFactor }, { StringResources.bYO(), ModeMargin }, { StringResources.bYo(), ModeVisible }, { StringResources.bYP(), ModeWeight }, { StringResources.bpg(), ModeLocked }, { StringResources.bYp(), ModeScale }, { StringResources.bYQ(), ModeLimit }, { StringResources.BAk(), TimeWindow }};
			settings[StringResources.vm()] = Locale;
			return settings;
		}

		/// <summary>
		/// The settings are merged in after the identity fields, and the hash is added last, so it
		/// reflects the settings as they are at that moment.
		/// </summary>
		public Dictionary<string, object> ToDictionary() {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data[StringResources.bYq()] = StringResources.bYR();
			data[StringResources.BCB()] = Code;
			data[StringResources.bYr()] = Label;
			data[StringResources.aq()] = Owner;
			data[StringResources.bYS()] = Region;
			data[StringResources.bYs()] = Branch;
			data[StringResources.bYT()] = Group;
			List<object> tagList = new List<object>();
			foreach (string item in Tags) tagList.Add(item);
			data[StringResources.up()] = tagList;
			data[StringResources.aVD()] = Status.ToString();
			data[StringResources.bYE()] = Reference;
			data[StringResources.bYt()] = CreatedAt.ToString(StringResources.aEY(), Invariant);
			data[StringResources.bYU()] = UpdatedAt.ToString(StringResources.aEY(), Invariant);
			foreach (KeyValuePair<string, object> pair in SettingsToDictionary()) data[pair.Key] = pair.Value;
			data[StringResources.BCb()] = ComputeHash();
			return data;
		}

		/// <summary>
		/// Serialises the same dictionary that ToDictionary returns, then indents it with
		/// PrettyPrint.
		/// </summary>
		public string ToJson() { return PrettyPrint(JsonWriter.Serialize(ToDictionary())); }

		/// <summary>
		/// Hashes the compact serialisation of the settings only. Changing Code, Label, Owner,
		/// tags, status or dates therefore does not change the result. The first six bytes of the
		/// SHA-256 digest are each formatted with a resource format string and joined.
		/// </summary>
		public string ComputeHash() {
			using (SHA256 sha = SHA256.Create()) {
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonWriter.Serialize(SettingsToDictionary())));
				StringBuilder result = new StringBuilder();
				for (int index = 0; index < 6; index++) result.Append(hash[index].ToString(StringResources.btO()));
				return result.ToString();
			}
		}

		/// <summary>
		/// Returns null and sets error when the text is not a JSON object, when the version key
		/// lacks the required prefix, or when any exception is thrown. Otherwise error stays null.
		/// Missing keys take the same defaults as a new profile.
		/// </summary>
		public static SetupProfile Load(string text, out string error) {
			error = null;
			try {
				Dictionary<string, object> json = JsonReader.Parse(text) as Dictionary<string, object>;
				if (json == null) {
					error = StringResources.bYu();
					return null;
				}

				string version = JsonReader.GetStringValue(json, StringResources.bYq()) ?? StringResources.B();
				if (!version.StartsWith(StringResources.bYV())) {
					error = StringResources.bYv() + version + StringResources.bYW();
					return null;
				}

				SetupProfile profile = new SetupProfile();
				// Code is always slugged on load, and Label falls back to that slug when it is
				// absent.
				profile.Code = ToSlug(JsonReader.GetStringValue(json, StringResources.BCB()) ?? StringResources.B());
				profile.Label = JsonReader.GetStringValue(json, StringResources.bYr()) ?? profile.Code;
				profile.Owner = JsonReader.GetStringValue(json, StringResources.aq()) ?? StringResources.BLH();
				profile.Region = JsonReader.GetStringValue(json, StringResources.bYS()) ?? StringResources.B();
				profile.Branch = JsonReader.GetStringValue(json, StringResources.bYs()) ?? StringResources.B();
				profile.Group = JsonReader.GetStringValue(json, StringResources.bYT()) ?? StringResources.B();
				profile.Reference = JsonReader.GetStringValue(json, StringResources.bYE()) ?? StringResources.B();
				object holidays;
				if (json.TryGetValue(StringResources.up(), out holidays) && holidays is List<object>) {
					foreach (object item in (List<object>)holidays) profile.Tags.Add(Convert.ToString(item, Invariant));
				}
				if (json.TryGetValue(StringResources.bYH(), out holidays) && holidays is List<object>) {
					foreach (object item in (List<object>)holidays) profile.Aliases.Add(Convert.ToString(item, Invariant).ToUpperInvariant());
				}

				// Parsing ignores case; an unknown name throws and is caught, leaving REGISTRO.
				try { profile.Status = (ScUsEstado)Enum.Parse(typeof(ScUsEstado), JsonReader.GetStringValue(json, StringResources.aVD()) ?? StringResources.Bbu(), true); }
				catch { profile.Status = ScUsEstado.REGISTRO; }

				profile.Kind = (JsonReader.GetStringValue(json, StringResources.bYF()) ?? StringResources.bYw()).ToUpperInvariant();
				profile.IntervalMinutes = (int)JsonWriter.GetDouble(json, StringResources.bYf(), 1d);
				profile.Calendar = JsonReader.GetStringValue(json, StringResources.Bfy()) ?? StringResources.bYX();
				profile.Schedule = JsonReader.GetStringValue(json, StringResources.bYG()) ?? StringResources.bYx();
				profile.Priority = (int)JsonWriter.GetDouble(json, StringResources.bYg(), 1d);
				DateTime stamp;
				// Timestamps are read as UTC. If a value is missing or unparseable, the field
				// keeps the load-time UtcNow set by the constructor.
				if (DateTime.TryParse(JsonReader.GetStringValue(json, StringResources.bYt()) ?? StringResources.B(), Invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out stamp)) profile.CreatedAt = stamp;
				if (DateTime.TryParse(JsonReader.GetStringValue(json, StringResources.bYU()) ?? StringResources.B(), Invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out stamp)) profile.UpdatedAt = stamp;
				if (json.TryGetValue(StringResources.bYh(), out holidays)) profile.Payload = NodeFromObject(holidays);

				// GetSection returns null when a section is absent or is not an object. The rule
				// nodes are only replaced when their section exists and has the rule key, so
				// otherwise the constructor's template stays.
				Dictionary<string, object> session = GetSection(json, StringResources.bYI());
				profile.SiteCode = (JsonReader.GetStringValue(session, StringResources.bXJ()) ?? StringResources.bxV()).ToUpperInvariant();
				profile.SiteLevel = (int)JsonWriter.GetDouble(session, StringResources.BCd(), 5d);
				profile.SiteOffset = (int)JsonWriter.GetDouble(session, StringResources.bJK(), 0d);
				if (session != null && session.ContainsKey(StringResources.bQV())) profile.SiteRule = NodeFromObject(session[StringResources.bQV()]);

				Dictionary<string, object> long2 = GetSection(json, StringResources.Ig());
				profile.DeviceType = (JsonReader.GetStringValue(long2, StringResources.bXJ()) ?? StringResources.bxv()).ToUpperInvariant();
				profile.DeviceCount = (int)JsonWriter.GetDouble(long2, StringResources.bYi(), 0d);
				profile.DeviceMax = (int)JsonWriter.GetDouble(long2, StringResources.bYJ(), 0d);
				profile.DeviceMin = (int)JsonWriter.GetDouble(long2, StringResources.bYj(), 0d);
				profile.DeviceWeight = (int)JsonWriter.GetDouble(long2, StringResources.BCd(), 5d);
				profile.DeviceRatio = (int)JsonWriter.GetDouble(long2, StringResources.bWI(), 1d);
				profile.DeviceLimit = (int)JsonWriter.GetDouble(long2, StringResources.mH(), 2d);
				profile.DeviceFactor = JsonWriter.GetDouble(long2, StringResources.bYK(), 1.5d);
				profile.DeviceEnabled = JsonWriter.GetBool(long2, StringResources.bYk(), true);
				if (long2 != null && long2.ContainsKey(StringResources.bQV())) profile.DeviceRuleTemplate = NodeFromObject(long2[StringResources.bQV()]);

				Dictionary<string, object> short2 = GetSection(json, StringResources.Bby());
				profile.Zone = (JsonReader.GetStringValue(short2, StringResources.bXJ()) ?? StringResources.Ll()).ToUpperInvariant();
				profile.ZoneTimeout = JsonWriter.GetDouble(short2, StringResources.BbZ(), 2d);
				profile.ZoneLevel = (int)JsonWriter.GetDouble(short2, StringResources.bYi(), 0d);
				if (short2 != null && short2.ContainsKey(StringResources.bQV())) profile.ZoneRuleTemplate = NodeFromObject(short2[StringResources.bQV()]);

				Dictionary<string, object> test = GetSection(json, StringResources.aif());
				profile.Mode = (JsonReader.GetStringValue(test, StringResources.bYL()) ?? StringResources.BbT()).ToUpperInvariant();
				profile.ModeEnabled = JsonWriter.GetBool(test, StringResources.bYl(), true);
				profile.ModeRate = JsonWriter.GetDouble(test, StringResources.bYM(), 1d);
				profile.ModeLevel = (int)JsonWriter.GetDouble(test, StringResources.bYm(), 2d);
				profile.ModeActive = JsonWriter.GetBool(test, StringResources.bYN(), true);
				profile.ModeFactor = JsonWriter.GetDouble(test, StringResources.bYn(), 1.5d);
				profile.ModeMargin = JsonWriter.GetDouble(test, StringResources.bYO(), .5d);
				profile.ModeVisible = JsonWriter.GetBool(test, StringResources.bYo(), true);
				profile.ModeWeight = JsonWriter.GetDouble(test, StringResources.bYP(), 2d);
				profile.ModeLocked = JsonWriter.GetBool(test, StringResources.bpg(), false);
				profile.ModeScale = JsonWriter.GetDouble(test, StringResources.bYp(), 2d);
				profile.ModeLimit = JsonWriter.GetDouble(test, StringResources.bYQ(), 50d);
				profile.TimeWindow = JsonReader.GetStringValue(test, StringResources.BAk()) ?? StringResources.ati();
				profile.Locale = (JsonReader.GetStringValue(json, StringResources.vm()) ?? StringResources.bxw()).ToUpperInvariant();
				// An empty or absent hash skips the check. On a mismatch the profile is still
				// returned, but a marker string is appended to Group, joined with a separator only
				// when Group already has text.
				string expectedHash = JsonReader.GetStringValue(json, StringResources.BCb());
				if (!string.IsNullOrEmpty(expectedHash) && expectedHash != profile.ComputeHash()) profile.Group = (profile.Group.Length > 0 ? profile.Group + StringResources.a() : StringResources.B()) + StringResources.bYY();
				return profile;
			} catch (Exception exception) {
				error = StringResources.bYy() + exception.Message;
				return null;
			}
		}

		/// <summary>
		/// Returns null both when the key is missing and when its value is not a nested object.
		/// </summary>
		private static Dictionary<string, object> GetSection(Dictionary<string, object> parent, string key) {
			object child;
			if (!parent.TryGetValue(key, out child)) return null;
			return child as Dictionary<string, object>;
		}
		/// <summary>
		/// Copies the profile through a full ToJson/Load round trip. Notes is not serialised, so it
		/// is copied by hand afterwards.
		/// </summary>
		public SetupProfile Clone() { string ignored; SetupProfile revisar = Load(ToJson(), out ignored); revisar.Notes = Notes; return revisar; }

		/// <summary>
		/// Lower-cases the text and decomposes it with FormD so accents become separate non-spacing
		/// marks, which are then dropped. Only a-z and 0-9 are kept, and every run of other
		/// characters becomes one '-'. No hyphen is emitted before the first kept character. The
		/// result is cut to 48 characters and trimmed again so the cut cannot end on a hyphen.
		/// Example: "Café Ñu 2" becomes "cafe-nu-2".
		/// </summary>
		public static string ToSlug(string text) {
			StringBuilder normalized = new StringBuilder();
			string source = (text ?? StringResources.B()).ToLowerInvariant().Normalize(NormalizationForm.FormD);
			foreach (char ch in source) {
				if (CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
				if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) normalized.Append(ch);
				else if (normalized.Length > 0 && normalized[normalized.Length - 1] != '-') normalized.Append('-');
			}
			string result = normalized.ToString().Trim('-');
			return result.Length > 48 ? result.Substring(0, 48).Trim('-') : result;
		}

		public static string PrettyPrint(string json) {
			StringBuilder builder = new StringBuilder();
			int depth = 0;
			bool inString = false;
			// A single pass keeps track of whether it is inside a string literal, so braces,
			// commas and colons inside strings are copied unchanged. An escaped character is
			// copied together with its backslash, so an escaped quote does not end the string.
			for (int index = 0; index < json.Length; index++) {
				char ch = json[index];
				if (inString) {
					builder.Append(ch);
					if (ch == '\\' && index + 1 < json.Length) {
						builder.Append(json[++index]);
					} else if (ch == '"') {
						inString = false;
					}
					continue;
				}
				if (ch == '"') {
					inString = true;
					builder.Append(ch);
					continue;
				}
				if (ch == '{' || ch == '[') {
					char closing = ch == '{' ? '}' : ']';
					// An empty object or array is kept together as "{}" or "[]" and does not
					// change the depth. Otherwise the depth rises and the next line is indented by
					// two spaces per level.
					if (index + 1 < json.Length && json[index + 1] == closing) {
						builder.Append(ch).Append(closing);
						index++;
					} else {
						builder.Append(ch).Append('\n');
						depth++;
						builder.Append(' ', depth * 2);
					}
					continue;
				}
				if (ch == '}' || ch == ']') {
					builder.Append('\n');
					depth--;
					builder.Append(' ', depth * 2);
					builder.Append(ch);
					continue;
				}
				// After a comma the resource separator is appended, then indentation for the
				// current depth. Whitespace outside strings is copied as it is.
				if (ch == ',') {
					builder.Append(StringResources.bYZ());
					builder.Append(' ', depth * 2);
					continue;
				}
				if (ch == ':') {
					builder.Append(StringResources.LP());
					continue;
				}
				builder.Append(ch);
			}
			return builder.ToString();
		}


		/// <summary>
		/// Returns the list of errors and fills warnings separately. An empty error list means the
		/// profile passed every check. Each check is independent, so all problems are reported
		/// together.
		/// </summary>
		public List<string> Validate(out List<string> warnings) {
			List<string> errores = new List<string>();
			warnings = new List<string>();
			if (Code.Length == 0) errores.Add(StringResources.bYz());
			if (Label.Trim().Length == 0) errores.Add(StringResources.byA());
			if (Kind != StringResources.bYw() && Kind != StringResources.bya() && Kind != StringResources.byB()) errores.Add(StringResources.byb());
			// Only 1, 3, 5, 15 or 60 minutes are accepted; for example, 10 adds an error.
			if (Array.IndexOf(new[] { 1, 3, 5, 15, 60 }, IntervalMinutes) < 0) errores.Add(StringResources.byC());
			string fechaVigencia;
			if (ParseTimeRanges(Calendar, out fechaVigencia) == null) errores.Add(StringResources.byc() + fechaVigencia);
			if (Schedule.Trim().Length == 0) errores.Add(StringResources.byD());
			int apagados = 0;
			// ValidateNode counts the group-reference nodes in Payload into apagados; a payload
			// with none is reported below.
			ValidateNode(Payload, errores, ref apagados, StringResources.bYh());
			CollectWarnings(Payload, false, warnings);
			// True when the device or the zone uses type qd and its rule template has either a
			// placeholder rule or the bvL rule with bWW set to bWx. In that case a warning is
			// added if Payload contains no bxY node.
			bool necesitaDll = (DeviceType == StringResources.qd() && DeviceRuleTemplate != null && (SetupCatalog.IsPlaceholder(DeviceRuleTemplate.GetText(StringResources.bQV(), StringResources.B())) || DeviceRuleTemplate.GetText(StringResources.bQV(), StringResources.B()) == StringResources.bvL() && DeviceRuleTemplate.GetText(StringResources.bWW(), StringResources.StringAt6213()) == StringResources.bWx())) || (Zone == StringResources.qd() && ZoneRuleTemplate != null && (SetupCatalog.IsPlaceholder(ZoneRuleTemplate.GetText(StringResources.bQV(), StringResources.B())) || ZoneRuleTemplate.GetText(StringResources.bQV(), StringResources.B()) == StringResources.bvL() && ZoneRuleTemplate.GetText(StringResources.bWW(), StringResources.StringAt6213()) == StringResources.bWx()));
			if (necesitaDll && !HasGroupNode(Payload)) warnings.Add(StringResources.byd());
			if (apagados == 0) errores.Add(StringResources.byE());
			if (Array.IndexOf(SetupCatalog.VariantKeys, SiteCode) < 0) errores.Add(StringResources.bye());
			// SiteRule is only checked for the bwf site code, and it uses its own counter so its
			// references do not count toward the payload total.
			if (SiteCode == StringResources.bwf()) {
				int ids = 0;
				ValidateNode(SiteRule, errores, ref ids, StringResources.bYI());
			}
			if (Array.IndexOf(SetupCatalog.ReciprocalKeys, DeviceType) < 0) errores.Add(StringResources.byF());
			if (DeviceType == StringResources.bwi() && DeviceCount <= 0) errores.Add(StringResources.byf());
			if (DeviceType == StringResources.aBL() && DeviceFactor <= 0) errores.Add(StringResources.byG());
			if (DeviceMin > 0 && DeviceMax > DeviceMin) errores.Add(StringResources.byg());
			if (Array.IndexOf(SetupCatalog.TypeCodes, Zone) < 0) errores.Add(StringResources.byH());
			if (Zone == StringResources.Ll() && ZoneTimeout <= 0) errores.Add(StringResources.byh());
			if (Array.IndexOf(SetupCatalog.TimeKeys, Mode) < 0) errores.Add(StringResources.byI());
			if (Mode == StringResources.BbT() && Zone == StringResources.Bo()) warnings.Add(StringResources.byi());
			{ TimeSpan windowTime;
			// The colon is required because TimeSpan.TryParse would otherwise accept a bare number
			// such as "8" as days. A value such as "1.02:00" parses as 26 hours and is rejected by
			// the 24-hour limit.
			if (TimeWindow.IndexOf(':') < 0 || !TimeSpan.TryParse(TimeWindow, Invariant, out windowTime) || windowTime.TotalHours >= 24) errores.Add(StringResources.byJ()); }
			if (Array.IndexOf(SetupCatalog.ScaleKeys, Locale) < 0) errores.Add(StringResources.byj());
			if (Status == ScUsEstado.REAL) warnings.Add(StringResources.byK());
			if (Mode == StringResources.bxW()) warnings.Add(StringResources.byk());
			return errores;
		}

		/// <summary>
		/// Group-reference nodes increment count and are checked item by item against their
		/// catalogue group. An unknown group adds one error and stops checking that node.
		/// Structural nodes must be one of four kinds; bI needs exactly one child and bxY at least
		/// two. Children share the caller's counter. A bxY parent is checked with a separate
		/// counter, so references there do not count.
		/// </summary>
		private static void ValidateNode(ConfigNode node, List<string> errors, ref int count, string prefix) {
			if (node == null) return;
			if (node.Kind == StringResources.bxX()) {
				count++;
				GuardedItemGroup plantilla = SetupCatalog.FindGroup(node.GroupName);
				if (plantilla == null) { errors.Add(prefix + StringResources.byL() + node.GroupName + StringResources.byl()); return; }
				foreach (GuardedItem parametro in plantilla.Items) {
					if (parametro.Kind == ScUsPk.OPC && Array.IndexOf(parametro.Options, node.GetText(parametro.Name, StringResources.B())) < 0) errors.Add(plantilla.Title + StringResources.bUZ() + parametro.Source + StringResources.byM());
					if (parametro.Kind == ScUsPk.NIVEL && Array.IndexOf(SetupCatalog.KnownKeys, node.GetText(parametro.Name, StringResources.B())) < 0) errors.Add(plantilla.Title + StringResources.bym() + node.GetText(parametro.Name, StringResources.B()) + StringResources.iz());
					if (parametro.Kind == ScUsPk.TF && Array.IndexOf(SetupCatalog.TrackedKeys, node.GetText(parametro.Name, StringResources.B())) < 0) errors.Add(plantilla.Title + StringResources.byN());
					if (parametro.Kind == ScUsPk.HORA) { string timeText = node.GetText(parametro.Name, StringResources.B()); TimeSpan time; if (timeText.IndexOf(':') < 0 || !TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out time) || time.TotalHours >= 24) errors.Add(plantilla.Title + StringResources.bUZ() + parametro.Source + StringResources.byn()); }
					// INT and TIEMPO items fail only when negative. A missing value reads as 0 and
					// passes.
					if (parametro.Kind == ScUsPk.INT || parametro.Kind == ScUsPk.TIEMPO) if (node.GetNumber(parametro.Name, 0d) < 0) errors.Add(plantilla.Title + StringResources.bUZ() + parametro.Source + StringResources.byO());
				}
				return;
			}
			if (node.Kind != StringResources.bxy() && node.Kind != StringResources.Bdf() && node.Kind != StringResources.bI() && node.Kind != StringResources.bxY()) { errors.Add(prefix + StringResources.byo() + node.Kind + StringResources.iz()); return; }
			if (node.Kind == StringResources.bI() && node.Children.Count != 1) errors.Add(StringResources.byP());
			if (node.Kind == StringResources.bxY() && node.Children.Count < 2) errors.Add(StringResources.byp());
			if (node.Kind == StringResources.bxY() && node.Parent != null && node.Parent.Children.Count > 0) {
				int holds = 0;
				ValidateNode(node.Parent, errors, ref holds, StringResources.byQ());
			}
			foreach (ConfigNode hijo in node.Children) ValidateNode(hijo, errors, ref count, prefix);
		}

		/// <summary>
		/// Looks only at the node and its children, never at a bxY node's Parent subtree.
		/// </summary>
		private static bool HasGroupNode(ConfigNode node) {
			if (node == null) return false;
			if (node.Kind == StringResources.bxY()) return true;
			foreach (ConfigNode hijo in node.Children) if (HasGroupNode(hijo)) return true;
			return false;
		}
		/// <summary>
		/// insideGroup becomes true below any bxY node and for every Parent subtree, so placeholder
		/// and bvL/bWx warnings are raised only for references outside those groups.
		/// </summary>
		private void CollectWarnings(ConfigNode node, bool insideGroup, List<string> warnings) {
			if (node == null) return;
			if (node.Kind == StringResources.bxX()) {
				GuardedItemGroup plantilla = SetupCatalog.FindGroup(node.GroupName);
				if (plantilla == null) return;
				if (plantilla.FindItem(StringResources.bQV()) != null) {
					string mode = node.GetText(StringResources.bQV(), StringResources.B());
					if (!insideGroup && SetupCatalog.IsPlaceholder(mode)) warnings.Add(plantilla.Title + StringResources.bUZ() + SetupCatalog.ResolveLabel(mode) + StringResources.byq());
					if (!insideGroup && mode == StringResources.bvL() && node.GetText(StringResources.bWW(), StringResources.StringAt6213()) == StringResources.bWx()) warnings.Add(plantilla.Title + StringResources.byR());
					string pspFamily = node.GetText(StringResources.bwB(), StringResources.Od());
					int pspSequence;
					// Warns when the item holds an integer below IntervalMinutes; for example, a
					// value of "3" with a 5-minute interval. Values equal to the Od default, or
					// values that are not numbers, are skipped.
					if (pspFamily != StringResources.Od() && int.TryParse(pspFamily, out pspSequence) && pspSequence < IntervalMinutes) warnings.Add(plantilla.Title + StringResources.byr() + pspFamily + StringResources.byS() + IntervalMinutes + StringResources.bys() + IntervalMinutes + StringResources.RR());
				}
				if (node.GroupName == StringResources.bxl() && !insideGroup && node.GetText(StringResources.cx(), StringResources.bxo()) == StringResources.bWx()) warnings.Add(StringResources.byT());
				return;
			}
			bool dentroHold = insideGroup || node.Kind == StringResources.bxY();
			foreach (ConfigNode hijo in node.Children) CollectWarnings(hijo, dentroHold, warnings);
			if (node.Parent != null) CollectWarnings(node.Parent, true, warnings);
		}

		/// <summary>
		/// Splits on ';' and ',' and ignores empty pieces. Each piece must be exactly two
		/// colon-bearing times joined by '-', so "09:00-17:30;18:00-20:00" gives two pairs. The
		/// first bad piece returns null with the piece quoted in error, and so does an input with
		/// no pieces. Start and end are not compared.
		/// </summary>
		public static List<KeyValuePair<TimeSpan, TimeSpan>> ParseTimeRanges(string text, out string error) {
			error = StringResources.B();
			List<KeyValuePair<TimeSpan, TimeSpan>> ranges = new List<KeyValuePair<TimeSpan, TimeSpan>>();
			string[] partes = (text ?? StringResources.B()).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string raw in partes) {
				string[] rango = raw.Trim().Split('-');
				TimeSpan desde, hasta;
				if (rango.Length != 2 || rango[0].IndexOf(':') < 0 || rango[1].IndexOf(':') < 0 || !TimeSpan.TryParse(rango[0].Trim(), CultureInfo.InvariantCulture, out desde) || !TimeSpan.TryParse(rango[1].Trim(), CultureInfo.InvariantCulture, out hasta)) { error = StringResources.BtN() + raw.Trim() + StringResources.byt(); return null; }
				ranges.Add(new KeyValuePair<TimeSpan, TimeSpan>(desde, hasta));
			}
			if (ranges.Count == 0) { error = StringResources.byU(); return null; }
			return ranges;
		}
		/// <summary>
		/// Builds a one-line summary from the kind, interval, calendar, site and device labels, a
		/// zone part and the mode. The zone part is the formatted timeout for the Ll zone, the
		/// resolved label of the rule template for qd, and a fixed text otherwise.
		/// </summary>
		public string Fingerprint() { return (Kind == StringResources.bYw() ? StringResources.byv() : (Kind == StringResources.bya() ? StringResources.byV() : StringResources.byu())) + StringResources.a() + IntervalMinutes + StringResources.BJs() + Calendar + StringResources.aqk() + SetupCatalog.PickLabelVariant(SiteCode).ToLowerInvariant() + StringResources.MQ() + SetupCatalog.MapCategoryLabel(DeviceType).ToLowerInvariant() + StringResources.Mq() + (Zone == StringResources.Ll() ? ZoneTimeout.ToString(StringResources.Eo(), Invariant) + StringResources.Ll() : (Zone == StringResources.qd() ? SetupCatalog.ResolveLabel(ZoneRuleTemplate.GetText(StringResources.bQV(), StringResources.B())) : StringResources.byW())) + StringResources.aWi() + Mode.ToLowerInvariant(); }
	}
}
