namespace Licensing2
{
    /// <summary>
    /// Decision de lanzamiento para un candidato, comparando lo que se pide ahora con los
    /// setups ya guardados. La calcula el planificador y la UI se limita a pintarla y a
    /// ejecutarla con un gesto humano; cada decision lleva un texto explicativo.
    /// </summary>
    public sealed class LaunchResult
    {
        /// <summary>
        /// The default value of the enum is shown with the "+ CHART NUEVO" text, like NewChart.
        /// </summary>
        public VelneFenLib.ScLaunchKind Kind;

        /// <summary>Lo que va en el boton.</summary>
        public string Button
        {
            get
            {
                switch (Kind)
                {
                    case VelneFenLib.ScLaunchKind.Focus:       return "VER EN NT";
                    case VelneFenLib.ScLaunchKind.AddToHost:   return "+AUTO (NUEVO CHART)";
                    // Refuse has no button text; the UI shows only Title and Message.
                    case VelneFenLib.ScLaunchKind.Refuse:      return "";
                    default:                                          return "+ CHART NUEVO";
                }
            }
        }

        /// <summary>Clave (Id de <see cref="AccountGroup"/>) del setup existente sobre el que se actua, o vacia.</summary>
        public string ChartId = "";

        /// <summary>La primera linea: por que la UI ofrece o no el boton.</summary>
        public string Title = "";

        /// <summary>El detalle de lo que hara el boton.</summary>
        public string Message = "";
        public string Target = "";
        /// <summary>
        /// Filled only for AddToHost and NewChart; the early returns leave it empty.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Notes = new System.Collections.Generic.List<string>();
    }
}
