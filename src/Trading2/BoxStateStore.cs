using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Trading2
{
	/// <summary>
	/// Estado de cajas del panel MCE Pro y orden canónico de las 7 cajas.
	/// </summary>
	public sealed class BoxStateStore {
		public const string SummarySection = "RESUMEN", PortfolioSection = "CARTERA", FvgSizeSection = "IZE_FVG", ContextSection = "CONTEXTO",
			DetailsSection = "DETALLES", WhySection = "PORQUE", MapSection = "MAPA";

		public int changeCount = 0;
		private readonly Dictionary<string, VelneFenLib.MCEPro.MpBoxState> states =
			new Dictionary<string, VelneFenLib.MCEPro.MpBoxState>();

		/// <summary>
		/// Unmatched input comes back unchanged, so unknown names pass through.
		/// </summary>
		public static string Localize(string box) {
			if (box == StringResources.Tz()) return StringResources.BVu();
			if (box == StringResources.asS()) return StringResources.bNG();
			if (box == StringResources.bAU()) return StringResources.bNg();
			if (box == StringResources.BBC()) return StringResources.bNH();
			if (box == StringResources.YL()) return StringResources.Ym();
			if (box == StringResources.bAu()) return StringResources.Tx();
			if (box == StringResources.bAV()) return StringResources.Yl();
			return box;
		}
		public static string Canonicalize(string box) {
			if (box == StringResources.Tz()) return StringResources.Tz();
			if (box == StringResources.asS()) return StringResources.asS();
			if (box == StringResources.bAU()) return StringResources.bAv();
			if (box == StringResources.BBC()) return StringResources.BBC();
			if (box == StringResources.YL()) return StringResources.YL();
			if (box == StringResources.bAu()) return StringResources.Tx();
			if (box == StringResources.bAV()) return StringResources.bAV();
			return box;
		}
		// Orden canónico de las 7 cajas.
		public static readonly string[] KnownBoxes =
			new string[] { StringResources.Tz(), StringResources.asS(), StringResources.bAU(), StringResources.BBC(), StringResources.YL(), StringResources.bAu(), StringResources.bAV() };

		// Estado actual de una caja. Abierto por defecto si no se ha tocado.
		public VelneFenLib.MCEPro.MpBoxState GetState(string box) {
			VelneFenLib.MCEPro.MpBoxState state;
			// A box with no stored entry reports Abierto. Removing an entry is therefore the same
			// as reopening it.
			return (!states.TryGetValue(box, out state)) ? VelneFenLib.MCEPro.MpBoxState.Abierto : state;
		}

		// ¿La caja está abierta?
		public bool IsOpen(string box) { return GetState(box) == VelneFenLib.MCEPro.MpBoxState.Abierto; }

		// ¿Hay un estado explícito para la caja?
		public bool HasState(string box) { return states.ContainsKey(box); }

		// ¿La caja es visible en el panel? Solo 'Cerrado' oculta la tarjeta.
		public bool IsNotClosed(string box) { return GetState(box) != VelneFenLib.MCEPro.MpBoxState.Cerrado; }

		// Fija el estado de una caja (si es válida) y cuenta el cambio si es distinto.
		public void SetState(string box, VelneFenLib.MCEPro.MpBoxState state) {
			// Boxes outside KnownBoxes are ignored, so neither the dictionary nor changeCount
			// changes for them.
			if (Array.IndexOf(KnownBoxes, box) < 0) return;
			// changeCount only counts real transitions. Setting a box to the state it already has
			// stores the entry but does not count.
			if (GetState(box) != state) changeCount++;
			states[box] = state;
		}

		public void Close(string box) { SetState(box, VelneFenLib.MCEPro.MpBoxState.Cerrado); }
		public void Open(string box) { SetState(box, VelneFenLib.MCEPro.MpBoxState.Abierto); }
		// Alterna Minimizado <-> Abierto
		public void ToggleMinimized(string box) { SetState(box, (GetState(box) == VelneFenLib.MCEPro.MpBoxState.Minimizado) ? VelneFenLib.MCEPro.MpBoxState.Abierto : VelneFenLib.MCEPro.MpBoxState.Minimizado); }
		// Alterna Cerrado <-> Abierto
		public void ToggleClosed(string box) { SetState(box, (GetState(box) == VelneFenLib.MCEPro.MpBoxState.Cerrado) ? VelneFenLib.MCEPro.MpBoxState.Abierto : VelneFenLib.MCEPro.MpBoxState.Cerrado); }

		// Quita los estados explícitos distintos de Abierto.
		public void PruneDefaults() {
			// Removing an entry makes the box read as Abierto again. Each removal adds one to
			// changeCount.
			foreach (string box in KnownBoxes) if (states.ContainsKey(box) && states[box] != VelneFenLib.MCEPro.MpBoxState.Abierto) { states.Remove(box); changeCount++; }
		}

		// Acción estructurada "BOX_ID:action": abrir, cerrar, minimizar o alternar.
		public bool ApplyCommand(string command) {
			// A null command is split like the empty resource text. Anything after the second ':'
			// is ignored.
			string[] parts = (command ?? StringResources.B()).Split(':');
			if (parts.Length < 2) return false;
			// Both parts are upper-cased with the invariant culture, so the box only matches
			// KnownBoxes entries that are written in upper case.
			string box = parts[0].Trim().ToUpperInvariant(), action = parts[1].Trim().ToUpperInvariant();
			// Unknown boxes return false before any action is looked at, so a bad box never
			// changes state.
			if (Array.IndexOf(KnownBoxes, box) < 0) return false;
			if (action == StringResources.axK()) Open(box);
			else if (action == StringResources.BMt()) Close(box);
			else if (action == StringResources.bNh()) ToggleMinimized(box);
			else if (action == StringResources.bNI()) ToggleClosed(box);
			else return false;
			return true;
		}

		// Serialización estable: CLAVE=estado con índice 0..2, en el orden fijo de las 7 cajas.
		public string Serialize() {
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			// Only boxes with an explicit entry are written, always in KnownBoxes order. Two
			// stored boxes give two comma-separated KEY=n pairs whatever order they were set in.
			foreach (string box in KnownBoxes) if (states.ContainsKey(box)) {
				if (builder.Length > 0) builder.Append(',');
				// The number is the enum's integer value with the invariant culture, which
				// Deserialize reads back within 0..2.
				builder.Append(box).Append('=').Append(((int)GetState(box)).ToString(CultureInfo.InvariantCulture));
			}
			return builder.ToString();
		}

		public void Deserialize(string text) {
			// Clearing first means boxes missing from the text fall back to Abierto. Null or empty
			// text leaves every box open.
			states.Clear();
			if (string.IsNullOrEmpty(text)) return;
			foreach (string entry in text.Split(',')) {
				int separator = entry.IndexOf('=');
				// Entries with no '=' or with '=' first (empty key) are skipped.
				if (separator <= 0) continue;
				string box = entry.Substring(0, separator).Trim();
				if (Array.IndexOf(KnownBoxes, box) < 0) continue;
				int value;
				// Only integers 0..2 are accepted. Any other value is dropped and that box stays
				// at its default.
				if (int.TryParse(entry.Substring(separator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 2)
					states[box] = (VelneFenLib.MCEPro.MpBoxState)value;
			}
		}

		// Etiqueta del estado para los marcadores de los títulos de caja.
		public static string StateLabel(VelneFenLib.MCEPro.MpBoxState state) {
			switch (state) {
				case VelneFenLib.MCEPro.MpBoxState.Minimizado: return StringResources.Bzj();
				case VelneFenLib.MCEPro.MpBoxState.Abierto: return StringResources.BzJ();
				// Every value other than Minimizado and Abierto, Cerrado included, gets this
				// label.
				default: return StringResources.Bzl();
			}
		}
	}
}
