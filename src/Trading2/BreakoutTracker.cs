using Resources;

namespace Trading2 {
	// Seguimiento de la etapa de ruptura: etapa actual, índices de barra y niveles.
	internal sealed class BreakoutTracker {
		public VelneFenLib.NQ.ScBoStage Stage = VelneFenLib.NQ.ScBoStage.None;

		// Reinicia la etapa a ScBoStage.None, los índices a -1 y los niveles a NaN.
		public void Reset() {
			Stage = VelneFenLib.NQ.ScBoStage.None;
			// -1 marks a bar index not yet reached and NaN a level not yet set, matching the field
			// initialisers.
			FirstIndex = this.SecondIndex = this.ThirdIndex = -1;
			this.FourthIndex = this.FifthIndex = -1;
			Level1 = Level2 = Level3 = double.NaN;
		}

		public int FirstIndex = -1, SecondIndex = -1, ThirdIndex = -1, FourthIndex = -1, FifthIndex = -1;
		public double Level1 = double.NaN, Level2 = double.NaN, Level3 = double.NaN;
	}
}
