/*
 * EntryPolicy holds one setup's entry requirements. Decide reads it, and it renders itself as a
 * compact id through PolicyId or a readable text through Describe.
 */
using Resources;
using VelneFenLib.Auto;

namespace Indicators
{
    /// <summary>
    /// Política de entrada por setup: exigencias de contexto ES y de flujos, contacto de zona, profundidad,
    /// R mínimo y rearme (como máximo 30).
    /// </summary>
    public sealed class EntryPolicy
    {
        public string Name = StringResources.B();
        public ScCtx2Pol Mode;
        /// <summary>
        /// The id puts the mode name first. Next comes the rearm count, plus a marker when
        /// RearmMode is CONFIRMACION_PRECIO, or a no-rearm marker when the count is 0. Then come
        /// the markers for each flag that is set and, when present, MinRatio.
        /// </summary>
        public string PolicyId { get { return Mode + (RearmCount > 0 ? StringResources.bUk() + RearmCount + (RearmMode == ScCtx2Rearm.CONFIRMACION_PRECIO ? StringResources.Ll() : StringResources.B()) : StringResources.bUK()) + (RequireZoneContact ? StringResources.bUL() : StringResources.B()) + (RequireDepth ? StringResources.bUl() : StringResources.B()) + (AllowPending ? StringResources.bUM() : StringResources.B()) + (double.IsNaN(MinRatio) ? StringResources.B() : StringResources.bUm() + MinRatio.ToString(StringResources.Bkb(), TradeReasons.InvariantFormat)); } }
        public int RearmCount;
        public ScCtx2Rearm RearmMode;
        public bool RequireZoneContact, RequireDepth, AllowPending;
        public double MinRatio = double.NaN;
        public string Notes = StringResources.B();
        /// <summary>
        /// INFORMATIVO with no zone, depth or MinRatio requirement is the only combination without
        /// filters, and Decide enters straight away for it.
        /// </summary>
        public bool Filters { get { return Mode != ScCtx2Pol.INFORMATIVO || RequireZoneContact || RequireDepth || !double.IsNaN(MinRatio); } }
        public string Describe()
        {
            if (!Filters)
                return StringResources.bUN();
            // Modes other than the three EXIGIR_ES variants add no mode text, so the requirements
            // that follow start the text without a leading separator.
            string text = Mode == ScCtx2Pol.EXIGIR_ES ? StringResources.bUo() : Mode == ScCtx2Pol.EXIGIR_ES_FLUJO_NQ ? StringResources.bUO() : Mode == ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS ? StringResources.bUn() : StringResources.B();
            if (RequireZoneContact)
                text = text + (text.Length > 0 ? StringResources.a() : StringResources.B()) + StringResources.bUP();
            if (RequireDepth)
                text = text + (text.Length > 0 ? StringResources.a() : StringResources.B()) + StringResources.bUp();
            if (!double.IsNaN(MinRatio))
                text = text + (text.Length > 0 ? StringResources.a() : StringResources.B()) + StringResources.bUQ() + MinRatio.ToString(StringResources.Bkb(), TradeReasons.InvariantFormat) + StringResources.aiG();
            // The rearm suffix shows the count when it is positive and a fixed text otherwise.
            return StringResources.bUq() + text + (RearmCount > 0 ? StringResources.bUr() + RearmCount + StringResources.cu() : StringResources.bUR());
        }
    }
}
