using System.Collections.Generic;

namespace Licensing2
{
    /// <summary>
    /// Resumen de un chart para el panel: recuentos, textos y lineas de detalle.
    /// </summary>
    public sealed class ChartSummary
    {
        /// <summary>
        /// All counts start at zero and the strings start empty, never null.
        /// </summary>
        public int chartCount;
        public int moduleCount;
        public int noteCount;
        public int warningCount;
        public string Label = "";
        public string Code = "";
        public string Text = "";
        public string Detail = "";
        public string Status = "";
        /// <summary>
        /// Read-only field: the list can be filled but not replaced.
        /// </summary>
        public readonly List<string> Items = new List<string>();
        public string Footer = "";
    }
}
