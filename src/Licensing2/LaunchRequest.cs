using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// Lo que se pide al lanzar un candidato: modulo, instrumento, timeframe, variante y,
    /// si la persona lo escogio, el setup sobre el que actuar.
    /// </summary>
    public sealed class LaunchRequest
    {
        public ScSuiteModule Module;
        /// <summary>
        /// Kind and Pattern both default to the first ChartCodes variant.
        /// </summary>
        public string Kind = VelneFen.ScSecureCSuite.VariantWatching;
        public string Pattern = VelneFen.ScSecureCSuite.VariantWatching;
        public string Name = "";
        public string Period = "";
        public string Description = "";
        /// <summary>
        /// Empty means let the planner choose. "-ninguno-" forces no host, and any other value must
        /// name an enabled matching setup, or the request is refused.
        /// </summary>
        public string TargetChartId = "";
    }
}
