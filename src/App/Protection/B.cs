/*
 * Keeps five fixed trading carts in step with each incoming setup, stores and resolves a
 * name/value session against a per-product license vault, and turns license records, suite enums,
 * durations and markup strings into console text. CartScheduler holds its state in the Carts list:
 * UpdateCarts rewrites that list, and CollectFills reads it afterwards, so CollectFills should
 * follow UpdateCarts. SuiteStorage shares its active pair through lock-guarded static fields and
 * calls LicenseManager.Invalidate after each change to that pair or to the vault.
 * LegacyReplicatorDetector looks for known type names among loaded assemblies. MarkupText writes
 * and parses bracket tokens for colored log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Licensing;
using Licensing2;
using Resources;
using VelneFenLib;
using LicenseManager = Licensing2.LicenseManager;

namespace App.Protection
{
	// Cartas OR fijas, evaluadas en orden: la primera que cumple se pinta.
	public sealed class CartScheduler
	{
		public const string OsTagOne = "OS1";
		public const string OsTagTwo = "S7";
		public const string ProfileTagOne = "P1R2";
		public const string ProfileTagTwo = "S4R2";
		public const string ProfileTagThree = "P4S";
		/// <summary>
		/// FindCart returns the first cart whose NameLabel matches, so if two carts shared a label
		/// the second could never be found by name.
		/// </summary>
		public readonly List<CartDescriptor> Carts = new List<CartDescriptor>();
		/// <summary>
		/// The start bound is exclusive and the end bound inclusive: a setup stamped exactly
		/// 09:30:00 is outside the session, while one at 16:00:00 is still inside.
		/// </summary>
		public TimeSpan SessionStart = new TimeSpan(9, 30, 0);                // apertura RTH
		public TimeSpan SessionEnd = new TimeSpan(16, 0, 0);
		/// <summary>
		/// A cart anchored at 10:00 stays Confirmada through 10:05, with a 1e-9 slack for rounding;
		/// from 10:05:01 on it falls through to the per-cart checks.
		/// </summary>
		public double ToleranceMinutes = 5.0;                                 // ventana de confirmación
		/// <summary>
		/// Starts at MinValue, so the first in-session update always clears the carts; each new
		/// trading date clears them once more.
		/// </summary>
		private DateTime lastSessionDate = DateTime.MinValue;

		/// <summary>
		/// The five carts are added in a fixed order, and every later lookup finds them again by
		/// the NameLabel resource given here.
		/// </summary>
		public CartScheduler()
		{
			Carts.Add(new CartDescriptor { NameLabel = StringResources.Nz(), Title = StringResources.sm(), Subtitle = StringResources.Nz() });
			Carts.Add(new CartDescriptor { NameLabel = StringResources.sN(), Title = StringResources.sn(), Subtitle = StringResources.sn() });
			Carts.Add(new CartDescriptor { NameLabel = StringResources.sO(), Title = StringResources.so(), Subtitle = StringResources.sP() });
			Carts.Add(new CartDescriptor { NameLabel = StringResources.sp(), Title = StringResources.sQ(), Subtitle = StringResources.sq() });
			Carts.Add(new CartDescriptor { NameLabel = StringResources.sR(), Title = StringResources.sr(), Subtitle = StringResources.sS() });
		}
		/// <summary>
		/// A linear search with ordinal string equality that returns null when no label matches;
		/// Anchor ignores a null cart.
		/// </summary>
		public CartDescriptor FindCart(string name) { foreach (CartDescriptor cart in Carts) { if (cart.NameLabel == name) { return cart; } } return null; }
		/// <summary>
		/// A null report counts as not preparing, so the callers can pass optional levels without
		/// checking them first.
		/// </summary>
		private static bool IsPreparing(StatusReport report) { return report != null && (report.SetupPhase == VelneFenLib.MpSetupPhase.Preaviso || report.SetupPhase == VelneFenLib.MpSetupPhase.Preparando); }
		/// <summary>
		/// A mark matches only when its kind is equal and its timeframe is empty or equal to the
		/// one resource timeframe.
		/// </summary>
		private static bool Matches(Trading3.TradeSetup setup, MpSetupKind kind) { return setup != null && setup.SetupKind == kind && (string.IsNullOrEmpty(setup.Timeframe) || setup.Timeframe == StringResources.lC()); }

		/// <summary>
		/// Works in two passes: the received signals, marks and labels anchor their carts first,
		/// and then every cart gets a state and a comment.
		/// </summary>
		public void UpdateCarts(TradeSetup setup) {
			// The clock comes from setup.StartTime, not from the system time, so the same setup
			// always produces the same states.
			DateTime now = setup.StartTime;
			TimeSpan time = now.TimeOfDay;
			// Saturday and Sunday are never in session, whatever the time of day.
			bool weekday = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;
			bool inSession = weekday && time > SessionStart && time <= SessionEnd;
			// The reset runs only inside a session, so updates outside the session keep the
			// previous day's anchors until the next session opens.
			if (inSession && now.Date != lastSessionDate) { lastSessionDate = now.Date; foreach (CartDescriptor cart in Carts) { cart.IsActive = false; cart.CreatedAt = DateTime.MinValue; cart.Direction = 0; cart.StopPrice = cart.TargetPrice = cart.EntryPrice = double.NaN; } }

			// 1) Señales y marcas recibidas: anclan su carta.
			foreach (Signal signal in setup.Signals) {
				// E1 signals anchor the first cart and also mark it active. The entry level is the
				// midpoint of the water marks: high 105 and low 95 give 100.
				if (signal.Kind == MpOsKind.E1)
					Anchor(FindCart(StringResources.Nz()), signal.Direction, signal.EntryPrice, signal.ExitPrice, (signal.HighWater + signal.LowWater) / 2.0, now, true);
			}
			// For P15 and P4 marks, a NaN StopLoss falls back to the entry value. A P4 mark with
			// negative rank anchors and activates the reverse cart. Any other P4 rank only
			// activates that cart and sets its comment, so CreatedAt is left unchanged.
			foreach (Trading3.TradeSetup mark in setup.Marks)
				{ if (Matches(mark, MpSetupKind.P15)) Anchor(FindCart(StringResources.sN()), mark.Rank, mark.Entry, mark.Risk, double.IsNaN(mark.StopLoss) ? mark.Entry : mark.StopLoss, now, false);
				  if (Matches(mark, MpSetupKind.P4)) { CartDescriptor reverse = FindCart(StringResources.sR()); if (mark.Rank < 0) Anchor(reverse, mark.Rank, mark.Entry, mark.Risk, double.IsNaN(mark.StopLoss) ? mark.Entry : mark.StopLoss, now, true); else { reverse.IsActive = true; reverse.Comment = StringResources.ss(); } } }
			// P1 and P12 labels anchor the third and fourth carts without activating them, so
			// those carts finish only by the lookback rule.
			foreach (Trading3.TradeSetup label in setup.Labels)
				{ if (label.SetupKind == MpSetupKind.P1) Anchor(FindCart(StringResources.sO()), label.Rank, label.Entry, label.Risk, label.StopLoss, now, false);
				  if (label.SetupKind == MpSetupKind.P12) Anchor(FindCart(StringResources.sp()), label.Rank, label.Entry, label.Risk, label.StopLoss, now, false); }

			// 2) Estado de cada carta.
			bool pastLookback = time >= setup.LookbackWindow;
			// The checks run in order of precedence: disabled, out of session, blocking notes, the
			// confirmation window, then the cart's own block check and the finished test. Each
			// earlier check ends evaluation with continue.
			foreach (CartDescriptor cart in Carts) {
				// When the setup is disabled, only the first cart goes on to be evaluated; every
				// other cart is made Inactiva.
				if (!setup.IsEnabled && cart.NameLabel != StringResources.Nz()) { cart.CurrentState = MpCartState.Inactiva; cart.Comment = StringResources.sT(); continue; }
				if (!inSession) { cart.CurrentState = MpCartState.Inactiva; cart.Comment = weekday ? StringResources.sU() : StringResources.st(); continue; }
				// Any non-empty Notes text blocks every cart and becomes its comment.
				if (!string.IsNullOrEmpty(setup.Notes)) { cart.CurrentState = MpCartState.Bloqueada; cart.Comment = setup.Notes; continue; }
				// dentro de la ventana de confirmación la carta sigue confirmada
				if (cart.CreatedAt != DateTime.MinValue && (now - cart.CreatedAt).TotalMinutes <= ToleranceMinutes + 1e-9) { cart.CurrentState = MpCartState.Confirmada; cart.Comment = cart.DirName + StringResources.su() + FormatLevel(cart.StopPrice) + StringResources.MQ() + FormatLevel(cart.TargetPrice) + StringResources.aM() + cart.CreatedAt.ToString(StringResources.IF(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aN(); continue; }
				// The branches below each set blocked and detail for one cart. The second cart
				// blocks while its invalidation report is preparing and takes that report's
				// non-zero side as its direction. The third and fourth carts block on a positive
				// PriorityLevel or SequenceNumber. An inactive reverse cart blocks while its stop
				// report is preparing with side at or below zero.
				bool blocked = false; string detail = StringResources.B();
				// An inactive first cart is blocked when the peak breaks above the high watermark
				// while the average stays at or below it, or the mirror case at the low side. For
				// example, high 100, peak 102 and average 99 block it. A NaN high watermark
				// selects a different detail text.
				if (cart.NameLabel == StringResources.Nz()) { if (!cart.IsActive) { if (!double.IsNaN(setup.HighWatermark) && !double.IsNaN(setup.PeakValue) && !double.IsNaN(setup.AveragePrice) && ((setup.PeakValue > setup.HighWatermark && setup.AveragePrice <= setup.HighWatermark) || (setup.TroughValue < setup.LowWatermark && setup.AveragePrice >= setup.LowWatermark))) { blocked = true; detail = StringResources.sV(); } else if (double.IsNaN(setup.HighWatermark)) detail = StringResources.sv(); else detail = StringResources.sW() + FormatLevel(setup.LowWatermark) + StringResources.dr() + FormatLevel(setup.HighWatermark) + StringResources.sw(); } }
				else if (cart.NameLabel == StringResources.sN()) { blocked = IsPreparing(setup.InvalidationLevel); detail = setup.InvalidationLevel != null ? setup.InvalidationLevel.Footer : StringResources.B(); if (blocked && setup.InvalidationLevel.Side != 0) cart.Direction = setup.InvalidationLevel.Side; }
				else if (cart.NameLabel == StringResources.sO()) { blocked = setup.PriorityLevel > 0; detail = blocked ? StringResources.sx() + setup.PriorityLevel + StringResources.aN() : (IsPreparing(setup.EntryLevel) ? StringResources.sX() + setup.EntryLevel.Footer : StringResources.B()); }
				else if (cart.NameLabel == StringResources.sp()) { blocked = setup.SequenceNumber > 0; detail = blocked ? StringResources.sx() + setup.SequenceNumber + StringResources.aN() : (IsPreparing(setup.TargetLevel) ? StringResources.sX() + setup.TargetLevel.Footer : StringResources.B()); }
				else if (cart.NameLabel == StringResources.sR()) { if (!cart.IsActive) { blocked = IsPreparing(setup.StopLevel) && setup.StopLevel.Side <= 0; detail = setup.StopLevel != null ? setup.StopLevel.Footer : StringResources.B(); if (IsPreparing(setup.StopLevel) && setup.StopLevel.Side > 0) detail = StringResources.sY(); } }
				// A cart is finished when it is active. The third and fourth carts are also
				// finished once past the lookback if they are not blocked, and the reverse cart
				// once past the lookback even when blocked.
				bool finished = cart.IsActive || ((cart.NameLabel == StringResources.sO() || cart.NameLabel == StringResources.sp()) && pastLookback && !blocked) || (cart.NameLabel == StringResources.sR() && pastLookback);
				// The comment is rewritten only when it is empty or the cart is anchored, so a
				// finished, unanchored cart keeps a comment it already has, such as the one the P4
				// branch sets.
				if (finished) { cart.CurrentState = MpCartState.Finalizada; if (cart.Comment.Length == 0 || cart.CreatedAt != DateTime.MinValue) cart.Comment = cart.CreatedAt == DateTime.MinValue ? StringResources.sy() : StringResources.sZ() + cart.DirName + StringResources.Bs() + cart.CreatedAt.ToString(StringResources.IF(), System.Globalization.CultureInfo.InvariantCulture); }
				else { cart.CurrentState = blocked ? MpCartState.Bloqueada : MpCartState.Candidata; cart.Comment = detail ?? StringResources.B(); }
			}
		}
		/// <summary>
		/// Overwrites every level and the timestamp. IsActive is only ever set here, never cleared;
		/// only the daily reset clears it.
		/// </summary>
		private void Anchor(CartDescriptor cart, int direction, double stop, double target, double entry, DateTime at, bool close)
		{
			if (cart == null) return; cart.Direction = direction; cart.StopPrice = stop; cart.TargetPrice = target; cart.EntryPrice = entry; cart.CreatedAt = at; if (close) cart.IsActive = true; cart.Comment = StringResources.B();
		}
		/// <summary>
		/// NaN prints a placeholder resource; any other level uses an invariant-culture format, so
		/// the decimal separator does not depend on the machine locale.
		/// </summary>
		private static string FormatLevel(double value) { return double.IsNaN(value) ? StringResources.It() : value.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture); }
		/// <summary>
		/// Only Confirmada or Formandose carts with a direction and an entry price contribute. Each
		/// adds one score and one note together, keeping the two lists in step.
		/// </summary>
		public void CollectFills(FeatureVector features) { foreach (CartDescriptor cart in Carts) { if (cart.CurrentState != MpCartState.Confirmada && cart.CurrentState != MpCartState.Formandose) continue; if (cart.Direction == 0 || double.IsNaN(cart.EntryPrice)) continue; features.Scores.Add(new KeyValuePair<int, double>(cart.Direction, cart.EntryPrice)); features.Notes.Add(cart.Subtitle); } }
	}
	public static class SuiteStorage
	{
		/// <summary>
		/// The lock keeps activeName and activeValue changing together, so a reader never sees a
		/// name from one session paired with the value of another.
		/// </summary>
		private static readonly object syncRoot = new object();
		private static string activeName = StringResources.B();
		private static string activeValue = StringResources.B();
		public const string Campos = "CAMPOS";
		public const string Guardada = "GUARDADA";
		public const string Ninguna = "NINGUNA";
		/// <summary>
		/// SuiteDir treats null here as the resource default, because Path.Combine throws on a null
		/// argument.
		/// </summary>
		public static string DefaultDirectory = StringResources.B();    // ruta de instalación del NinjaTrader
		/// <summary>
		/// Empty input after trimming is ignored rather than clearing the session. The license
		/// cache is invalidated outside the lock.
		/// </summary>
		public static void SetActiveSession(string name, string value) { name = Normalize(name); value = Normalize(value); if (name.Length == 0 || value.Length == 0) return; lock (syncRoot) { activeName = name; activeValue = value; } LicenseManager.Invalidate(); }
		/// <summary>
		/// Reports success only when both parts are non-empty, though the out values are filled in
		/// either way.
		/// </summary>
		public static bool TryGetActiveSession(out string name, out string value) { lock (syncRoot) { name = activeName; value = activeValue; } return name.Length > 0 && value.Length > 0; }
		public static void ClearActiveSession() { lock (syncRoot) { activeName = StringResources.B(); activeValue = StringResources.B(); } LicenseManager.Invalidate(); }
		/// <summary>
		/// Recomputed on every access, so a later change to DefaultDirectory moves the vault with
		/// it.
		/// </summary>
		public static string SuiteDir { get { return Path.Combine(DefaultDirectory ?? StringResources.B(), StringResources.sz()); } }
		public static string GetSuitePath(string name) { return string.IsNullOrEmpty(name) ? SuiteDir : Path.Combine(SuiteDir, name); }
		public const string AnteriorPrefix = "ANTERIOR:";
		public const string SesionLabel = "SESION";
		public static string VaultProduct { get { return StringResources.U(); } }
		/// <summary>
		/// The vault file path comes from LicenseStore, built from the suite directory and the
		/// product tag.
		/// </summary>
		public static string VaultFile { get { return LicenseStore.GetLicensePath(SuiteDir, VaultProduct); } }
		/// <summary>
		/// Null becomes the resource default and the result is trimmed, so callers only need to
		/// test Length.
		/// </summary>
		private static string Normalize(string text) { return (text ?? StringResources.B()).Trim(); }

		// Con valor propio se toma tal cual; si no, el vault del producto, luego la sesión activa y,
		// sin nombre, el vault de los productos conocidos.
		public static void ResolveSession(string name, string value, out string resolvedName, out string resolvedValue, out string source)
		{
			// Both inputs are normalized first, so padding spaces never decide which source wins.
			name = Normalize(name); value = Normalize(value);
			// An explicit value wins outright, and the name is kept as given even if it is empty.
			if (value.Length > 0) { resolvedName = name; resolvedValue = value; source = StringResources.Bm(); return; }

			string storedName, storedValue;
			// The product vault is used when no name was asked for or when its stored name
			// matches, ignoring case.
			if (LicenseStore.TryLoadLicense(SuiteDir, VaultProduct, out storedName, out storedValue) && (name.Length == 0 || string.Equals(storedName, name, StringComparison.OrdinalIgnoreCase)))
			{ resolvedName = storedName; resolvedValue = storedValue; source = StringResources.BN(); return; }
			// Next comes the in-memory active session, under the same name rule.
			if (TryGetActiveSession(out storedName, out storedValue) && (name.Length == 0 || string.Equals(storedName, name, StringComparison.OrdinalIgnoreCase))) { resolvedName = storedName; resolvedValue = storedValue; source = StringResources.TA(); return; }
			// Only without a name are the other known products searched. This search uses
			// DefaultDirectory instead of SuiteDir, and the source is tagged with the product that
			// matched.
			if (name.Length == 0)
				foreach (string tag in ProductInfo.ProductTags) if (LicenseStore.TryLoadLicense(DefaultDirectory, tag, out storedName, out storedValue)) { resolvedName = storedName; resolvedValue = storedValue; source = StringResources.Ta() + tag; return; }
			// When nothing is found, the value is the resource default and the source records
			// whether a name had been given.
			resolvedName = name; resolvedValue = StringResources.B();
			source = name.Length > 0 ? StringResources.Bm() : StringResources.Bn();
		}

		/// <summary>
		/// Reports whether the given pair should be written to the vault.
		/// </summary>
		public static bool IsVaultChanged(string source, string name, string value)
		{
			// Only explicit, active-session or other-product sources can count as changes; a pair
			// already loaded from this vault never does.
			if (source != StringResources.Bm() && source != StringResources.TA() && !(source ?? StringResources.B()).StartsWith(StringResources.Ta(), StringComparison.Ordinal)) return false;
			if (Normalize(name).Length == 0 || Normalize(value).Length == 0) return false;
			// A missing vault, a different name (ignoring case) or a different value (exact match)
			// all count as a change.
			string storedName, storedValue; return !LicenseStore.TryLoadLicense(SuiteDir, VaultProduct, out storedName, out storedValue) || !string.Equals(storedName, Normalize(name), StringComparison.OrdinalIgnoreCase) || !string.Equals(storedValue, Normalize(value), StringComparison.Ordinal);
		}

		/// <summary>
		/// The active session is set before saving and the cache is invalidated again after it, so
		/// readers pick up both the new session and the new file.
		/// </summary>
		public static string ProtectSecret(string name, string value) { SetActiveSession(name, value); var result = LicenseStore.SaveLicense(SuiteDir, VaultProduct, name, value); LicenseManager.Invalidate(); return result; }

		// Quita solo los ficheros de este producto.
		public static bool ResetVault() { ClearActiveSession(); var deleted = LicenseStore.DeleteLicense(SuiteDir, VaultProduct); LicenseManager.Invalidate(); return deleted; }

		/// <summary>
		/// Only checks that the product's license exists; nothing is loaded or validated.
		/// </summary>
		public static bool HasVault() { return LicenseStore.LicenseExists(SuiteDir, VaultProduct); }

		/// <summary>
		/// The active session is always updated; the vault is written only when IsVaultChanged
		/// agrees. A null save result is turned into a message built from the name's short code and
		/// the product.
		/// </summary>
		public static string ResolveVaultSecret(string source, string name, string value) { SetActiveSession(name, value); if (!IsVaultChanged(source, name, value)) return StringResources.B(); var saved = ProtectSecret(name, value); return saved == null ? StringResources.TB() + LicenseStore.GetShortCode(name) + StringResources.Tb() + VaultProduct + StringResources.TC() : saved; }
		/// <summary>
		/// Chooses a description by source: this vault, the active session, or another product,
		/// whose tag is cut out of the source after its prefix. Any other source gives the resource
		/// default.
		/// </summary>
		public static string DescribeSessionSource(string source, string name) { return source == StringResources.BN() ? LicenseStore.GetShortCode(name) + StringResources.Tc() : source == StringResources.TA() ? LicenseStore.GetShortCode(name) + StringResources.TD() : (source ?? StringResources.B()).StartsWith(StringResources.Ta(), StringComparison.Ordinal) ? LicenseStore.GetShortCode(name) + StringResources.Td() + source.Substring(StringResources.Ta().Length) + StringResources.aN() : StringResources.B(); }
		/// <summary>
		/// True only for an explicitly given pair that exactly matches what the vault already
		/// holds.
		/// </summary>
		public static bool IsVaultOwnedBy(string source, string name, string value)
		{
			if (source != StringResources.Bm()) return false;
			string storedName, storedValue; return LicenseStore.TryLoadLicense(SuiteDir, VaultProduct, out storedName, out storedValue) && string.Equals(storedName, Normalize(name), StringComparison.OrdinalIgnoreCase) && string.Equals(storedValue, Normalize(value), StringComparison.Ordinal);
		}
		public static string UnprotectSecret(string name) { return LicenseStore.GetShortCode(name); }
	}
	public static class LicenseReporter
	{
		public const string FullLicenseLabel = "LICENCIA COMPLETA";
		public const string TrialLabel = "PRUEBA";
		public const string ExpiredLabel = "LICENCIA CADUCADA";
		public const string TrialNotice = "PRUEBA: solo cuentas Sim/Playback (la licencia completa incluye las cuentas reales)";
		/// <summary>
		/// A valid license is Full when its features include the full-license resource, and Trial
		/// otherwise. An invalid one counts as Expired only for one resource key. Anything else,
		/// null included, is None.
		/// </summary>
		public static VelneFenLib.ScLicenseKind GetLicenseKind(LicenseRecord license) { if (license == null) return VelneFenLib.ScLicenseKind.None; if (license.State == VelneFenLib.ScLicenseState.Valid) return license.Features.Contains(StringResources.TE()) ? VelneFenLib.ScLicenseKind.Full : VelneFenLib.ScLicenseKind.Trial; if (license.State == VelneFenLib.ScLicenseState.Invalid && license.Key == StringResources.al()) return VelneFenLib.ScLicenseKind.Expired; return VelneFenLib.ScLicenseKind.None; }
		public static bool IsTrial(LicenseRecord license) { return GetLicenseKind(license) == VelneFenLib.ScLicenseKind.Trial; }
		/// <summary>
		/// Returns -1 for a null or inactive license. Otherwise counts whole days to LastCheckedOn,
		/// clamped at zero: three days ahead gives 3, and a past date gives 0.
		/// </summary>
		public static int DaysRemaining(LicenseRecord license, DateTime now) { if (license == null || !license.IsActive) return -1; return Math.Max(0, (license.LastCheckedOn.Date - now.Date).Days); }
		/// <summary>
		/// For a trial, -1 days gets its own text, 2 or more days shows the count, and 1 or 0 days
		/// use fixed texts.
		/// </summary>
		public static string DescribeLicense(LicenseRecord license, DateTime now) { switch (GetLicenseKind(license)) { case VelneFenLib.ScLicenseKind.Full: return StringResources.Te() + (license.IsActive ? StringResources.TF() + license.LastCheckedOn.ToString(StringResources.am(), System.Globalization.CultureInfo.InvariantCulture) : StringResources.B()); case VelneFenLib.ScLicenseKind.Trial: int days = DaysRemaining(license, now); return days < 0 ? StringResources.Tf() : StringResources.TG() + (days >= 2 ? StringResources.Th() + days + StringResources.TI() : days == 1 ? StringResources.TH() : StringResources.Tg()); case VelneFenLib.ScLicenseKind.Expired: return StringResources.Ti(); default: return StringResources.B(); } }
		/// <summary>
		/// Uses UTC, so the day count can differ from a local-time calculation near midnight.
		/// </summary>
		public static string DescribeLicenseNow(LicenseRecord license) { return DescribeLicense(license, DateTime.UtcNow); }
		/// <summary>
		/// Higher ranks mean more restriction: Expired 3, Trial 2, Full 1, none 0.
		/// </summary>
		public static int GetLicenseRank(LicenseRecord license) { switch (GetLicenseKind(license)) { case VelneFenLib.ScLicenseKind.Expired: return 3; case VelneFenLib.ScLicenseKind.Trial: return 2; case VelneFenLib.ScLicenseKind.Full: return 1; default: return 0; } }
		/// <summary>
		/// A notice is returned only for a trial on an account that is neither simulated nor
		/// playback.
		/// </summary>
		public static string GetRestrictionNotice(bool trial, bool simulated, bool playback) { return !trial || simulated || playback ? null : StringResources.TJ(); }
	}
	public static class LegacyReplicatorDetector
	{
		public const string LegacyReplicatorTypeName = "NinjaTrader.NinjaScript.AddOns.TalsaTecReplicador";
		public const string LegacyAutoTypeName = "NinjaTrader.NinjaScript.Strategies.TalsaTecAuto";
		public const string LegacyWarningMessage = "REPLICADOR ANTIGUO CARGADO: el AddOn «TalsaTec Replicador» del producto antiguo TalsaTec Auto está instalado en este NinjaTrader. Dos copiadores a la vez duplicarían órdenes en los followers → el COPIADOR de la Suite NO se enciende. Usa uno solo: quita el producto antiguo (Tools → Remove NinjaScript Assembly → TalsaTecAuto) o sigue con el replicador antiguo.";

		// Los tipos se buscan por nombre en los ensamblados ya cargados; el proveedor puede sustituir la búsqueda.
		public static Func<IEnumerable<string>> TypeNamesProvider;
		/// <summary>
		/// Dynamic assemblies are skipped. Each type lookup has its own try, so one assembly that
		/// throws does not hide matches in the others.
		/// </summary>
		static IEnumerable<string> FindLoadedLegacyTypes()
		{
			List<string> found = new List<string>();
			foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.IsDynamic) continue;
				try
				{
					string[] typeNames = { StringResources.Tj(), StringResources.TK() };
					foreach (string typeName in typeNames)
					{
						Type match = null;
						try { match = assembly.GetType(typeName, false); } catch { }
						if (match != null)
							found.Add(typeName);
					}
				}
				catch { }
			}
			return found;
		}
		/// <summary>
		/// The provider is read once into a local before it is tested and called. Any exception
		/// during detection is treated as not loaded.
		/// </summary>
		public static bool IsLegacyTypeLoaded(string typeName)
		{
			try
			{
				Func<IEnumerable<string>> detection = TypeNamesProvider;
				foreach (string nombre in (detection != null) ? detection() : FindLoadedLegacyTypes()) if (nombre == typeName) return true;
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Returns null when the legacy type is absent, so callers can test the result for null
		/// alone.
		/// </summary>
		public static string GetLegacyWarning() { return (IsLegacyTypeLoaded(StringResources.Tj())) ? StringResources.Tk() : null; }
	}
	public static class SuiteLabels                                           // nombres para la consola
	{
		/// <summary>
		/// Unknown modules fall back to a generic name resource.
		/// </summary>
		public static string ModuleName(VelneFenLib.ScSuiteModule module) { switch (module) { case VelneFenLib.ScSuiteModule.MCEPro: return StringResources.NZ(); case VelneFenLib.ScSuiteModule.Auto: return StringResources.TL(); default: return StringResources.CF(); } }
		/// <summary>
		/// Any command kind not listed gets a default name.
		/// </summary>
		public static string CommandName(VelneFenLib.ScSuiteCommandKind kind) { switch (kind) { case VelneFenLib.ScSuiteCommandKind.AutoOn: return StringResources.Tl(); case VelneFenLib.ScSuiteCommandKind.AutoOff: return StringResources.TM(); case VelneFenLib.ScSuiteCommandKind.ClosePosition: return StringResources.Tm(); case VelneFenLib.ScSuiteCommandKind.CloseAll: return StringResources.TN(); default: return StringResources.Tn(); } }
		/// <summary>
		/// Any status not listed gets a default text.
		/// </summary>
		public static string StatusText(VelneFenLib.ScCommandStatus status) { switch (status) { case VelneFenLib.ScCommandStatus.Queued: return StringResources.TO(); case VelneFenLib.ScCommandStatus.Executed: return StringResources.To(); case VelneFenLib.ScCommandStatus.Rejected: return StringResources.TP(); case VelneFenLib.ScCommandStatus.Expired: return StringResources.Tp(); default: return StringResources.TQ(); } }
		/// <summary>
		/// Three known sides are renamed, ignoring case, and any other side is kept trimmed. An
		/// empty side leaves only the number, so 3 with a null side gives "3".
		/// </summary>
		public static string FormatOrderLabel(int number, string side) { string label = (side ?? StringResources.B()).Trim(); if (label.Equals(StringResources.Tq(), StringComparison.OrdinalIgnoreCase)) label = StringResources.TR(); else if (label.Equals(StringResources.Tr(), StringComparison.OrdinalIgnoreCase)) label = StringResources.TS(); else if (label.Equals(StringResources.Ts(), StringComparison.OrdinalIgnoreCase)) label = StringResources.TT(); return number.ToString(System.Globalization.CultureInfo.InvariantCulture) + (label.Length > 0 ? StringResources.Bs() + label : StringResources.B()); }
		/// <summary>
		/// Under 2 s gives a fixed text. Under 90 s gives truncated seconds (75 gives 75), under 90
		/// min gives truncated minutes (600 gives 10), and longer gives formatted hours (7200 gives
		/// 2). NaN and negative values give the placeholder.
		/// </summary>
		public static string FormatDuration(double seconds) { if (double.IsNaN(seconds) || seconds < 0) return StringResources.It(); if (seconds < 2) return StringResources.Tt(); return seconds < 90 ? StringResources.TU() + ((int)seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.Tu() : seconds < 90 * 60 ? StringResources.TU() + ((int)(seconds / 60.0)).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.BV() : StringResources.TU() + (seconds / 3600.0).ToString(StringResources.LL(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.TV(); }
	}
	// Codificación de líneas con color para los logs de texto: ⟦…⟧ acota un tramo de color o una barrita,
	// y ¶ separa la línea de su detalle. Un marcador incompleto se pinta tal cual.
	public static class MarkupText
	{
		public const char FieldSeparator = '¶';
		public const char TokenOpen = '⟦';
		public const char TokenClose = '⟧';
		public const string EllipsisPrefix = "⋯ ";
		static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
		/// <summary>
		/// Empty text gives no token at all, and the text is sanitized so it cannot end the token
		/// early.
		/// </summary>
		public static string TagText(int color, string text) { return string.IsNullOrEmpty(text) ? StringResources.B() : TokenOpen + color.ToString(Invariant) + StringResources.p() + Sanitize(text) + TokenClose; }
		public static string TagTextWithPrefix(int color, string text) { return string.IsNullOrEmpty(text) ? StringResources.B() : TokenOpen + StringResources.Tv() + color.ToString(Invariant) + StringResources.p() + Sanitize(text) + TokenClose; }
		/// <summary>
		/// NaN and infinite fractions become 0, and every fraction is clamped to 0..1 before
		/// formatting.
		/// </summary>
		public static string BuildProgressToken(int color, double fraction) { if (double.IsNaN(fraction) || double.IsInfinity(fraction)) fraction = 0; return TokenOpen + StringResources.ip() + color.ToString(Invariant) + StringResources.p() + Math.Max(0, Math.Min(1, fraction)).ToString(StringResources.Bq(), Invariant) + TokenClose; }
		// «línea¶detalle»
		public static string JoinField(string line, string detail) { return string.IsNullOrEmpty(detail) ? line ?? StringResources.B() : (line ?? StringResources.B()) + FieldSeparator + detail; }
		public static string MarkPrefixed(string text) { return StringResources.TW() + (text ?? StringResources.B()); }
		public static bool HasPrefix(string text) { return text != null && text.StartsWith(StringResources.TW(), StringComparison.Ordinal); }
		public static string StripPrefix(string text) { return HasPrefix(text) ? text.Substring(StringResources.TW().Length) : text ?? StringResources.B(); }
		/// <summary>
		/// The parser ends a tag at the first '|' and the token at the first '⟧', so these
		/// characters are replaced inside user text.
		/// </summary>
		static string Sanitize(string text) { return (text ?? StringResources.B()).Replace('⟦', '[').Replace('⟧', ']').Replace('|', '/'); }

		// Lexer compartido para salidas que pintan y salidas solo-texto.
		public sealed class MarkupToken { public char Kind; public int Number; public double Fraction; public string Text = StringResources.B(); }
		/// <summary>
		/// Splits text into 'T' runs of plain text and tagged tokens. A tag starting with 'B' or
		/// '%' takes that letter as its kind; any other tag is kind 'C' with the whole tag as the
		/// number. So "⟦3|hi⟧" gives kind C, number 3, text "hi".
		/// </summary>
		public static List<MarkupToken> ParseTokens(string text)
		{
			List<MarkupToken> tokens = new List<MarkupToken>();
			string s = text ?? StringResources.B();
			int i = 0;
			while (i < s.Length)
			{
				int open = s.IndexOf('⟦', i);
				if (open < 0) { tokens.Add(new MarkupToken { Kind = 'T', Text = s.Substring(i) }); break; }
				if (open > i) tokens.Add(new MarkupToken { Kind = 'T', Text = s.Substring(i, open - i) });
				int close = s.IndexOf('⟧', open + 1);
				int sep = s.IndexOf('|', open + 1);
				// A token with no close, no '|', or a '|' after the close keeps the rest of the
				// string as plain text and stops parsing.
				if (close < 0 || sep < 0 || sep > close) { tokens.Add(new MarkupToken { Kind = 'T', Text = s.Substring(open) }); break; }
				string tag = s.Substring(open + 1, sep - open - 1);
				string texto = s.Substring(sep + 1, close - sep - 1);
				char modo = tag.Length > 0 && (tag[0] == 'B' || tag[0] == '%') ? tag[0] : 'C';
				string num = modo == 'C' ? tag : tag.Substring(1);
				int col;
				// A number that cannot be parsed becomes 0, so a bad color still produces a token.
				if (!int.TryParse(num, System.Globalization.NumberStyles.Integer, Invariant, out col)) col = 0;
				MarkupToken tk = new MarkupToken { Kind = modo, Number = col, Text = texto };
				if (modo == '%')
				{
					double frac;
					// For progress tokens the text is a fraction clamped to 0..1 (bad text gives
					// 0), and the token keeps no text.
					tk.Fraction = double.TryParse(texto, System.Globalization.NumberStyles.Float, Invariant, out frac) ? Math.Max(0, Math.Min(1, frac)) : 0;
					tk.Text = StringResources.B();
				}
				tokens.Add(tk);
				i = close + 1;
			}
			return tokens;
		}

		// Texto plano de una cadena codificada: los tramos de cada campo, sin barritas, unidos en una línea.
		public static string CollapseMarkup(string text)
		{
			// Strings with no token and no field separator are returned unchanged, skipping the
			// split and the parse.
			if (string.IsNullOrEmpty(text) || (text.IndexOf('⟦') < 0 && text.IndexOf('¶') < 0)) return text ?? StringResources.B();
			System.Text.StringBuilder bb = new System.Text.StringBuilder();
			string[] parts = text.Split('¶');
			for (int k = 0; k < parts.Length; k++)
			{
				System.Text.StringBuilder seg = new System.Text.StringBuilder();
				// Progress tokens are dropped; the text of every other token is kept.
				foreach (MarkupToken tk in ParseTokens(parts[k])) if (tk.Kind != '%') seg.Append(tk.Text);
				string txt = seg.ToString().Trim();
				// Fields that are empty after trimming are skipped, so no joiner is left doubled
				// or dangling.
				if (txt.Length == 0) continue;
				if (bb.Length > 0) bb.Append(StringResources.a());
				bb.Append(txt);
			}
			return bb.ToString();
		}

		// «línea» y «detalle» como dos campos; sin separador → (texto, "").
		public static string[] SplitField(string text) { string s = StripPrefix(text); int k = s.IndexOf('¶'); return k >= 0 ? new string[] { s.Substring(0, k), s.Substring(k + 1) } : new string[] { s, StringResources.B() }; }

		// Barrita continua (0..1): ▮ lleno y ▯ hueco.
		public static string RenderBar(double fraction, int width) { int c = (int)Math.Round(Math.Max(0, Math.Min(1, double.IsNaN(fraction) ? 0 : fraction)) * width); return new string('▮', c) + new string('▯', Math.Max(0, width - c)); }
	}

}
