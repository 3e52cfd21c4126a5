/*
 * Holds one annotation of the context trace and writes it as a single line separated by Bp(), with
 * fields in the same order as ColumnHeader. SignalEngine2 creates each row through AddLogRow and
 * keeps it both in its panel list and under its setup code.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace Trading2
{
    /// <summary>Fila de la traza de contexto, exportable como CSV separado por ';'.</summary>
    public sealed class LogRow
    {
        public const string ColumnHeader = "fecha_ny;setup_id;setup;direccion;id_senal;capa;decision;motivo;vela_espera;efecto;version";

        public DateTime Time;
        public int Direction;
        public ScCtxCapa Capability;
        public int WaitBars;

        /// <summary>
        /// Free-text fields pass through Formatting.Sanitize, while the setup id, enums and numbers
        /// are written directly. Any positive Direction writes bD(), and zero or negative writes
        /// bc(). Each field is followed by Bp(), except the last, which is followed by bSO().
        /// </summary>
        public string ToCsvRow()
        {
            return string.Concat(new object[]
            {
                Formatting.FormatDate(Time), StringResources.Bp(),
                SetupId, StringResources.Bp(),
                Formatting.Sanitize(Setup), StringResources.Bp(),
                Direction > 0 ? StringResources.bD() : StringResources.bc(), StringResources.Bp(),
                Formatting.Sanitize(SignalId), StringResources.Bp(),
                Capability, StringResources.Bp(),
                Decision, StringResources.Bp(),
                Formatting.Sanitize(Reason), StringResources.Bp(),
                WaitBars, StringResources.Bp(),
                Formatting.Sanitize(Effect), StringResources.bSO()
            });
        }

        /// <summary>
        /// The string fields start as B() rather than null, so ToCsvRow never receives a null from
        /// a row that left them unset.
        /// </summary>
        public string SetupId = StringResources.B();
        public string SignalId = StringResources.B();
        public string Setup = StringResources.B();
        public string Decision = StringResources.B();
        public string Reason = StringResources.B();
        public string Effect = StringResources.B();
    }
}
