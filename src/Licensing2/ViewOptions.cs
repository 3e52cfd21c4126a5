using System.Collections.Generic;

namespace Licensing2
{
    /// <summary>
    /// Opciones de presentacion de la vista: que modulos incluir, que secciones mostrar
    /// y los textos que la enmarcan.
    /// </summary>
    public sealed class ViewOptions
    {
        public bool showLabels;
        public bool showModules;
        public bool showNotes;
        public bool showWarnings;
        public bool showTotals;
        public bool showFilters;
        /// <summary>
        /// All three modules are included by default; the show flags start false.
        /// </summary>
        public bool includeAuto = true;
        public bool includeMce = true;
        public bool includeNq = true;
        /// <summary>
        /// Title starts as "NEW", the same text as LaunchPlanner.NewChartCode.
        /// </summary>
        public string Title = "NEW";
        public string Header = "";
        public string Footer = "";
        public string Prefix = "";
        public string Suffix = "";
        public string Separator = "";
        public string EmptyText = "";
        public readonly List<string> Lines = new List<string>();
    }
}
