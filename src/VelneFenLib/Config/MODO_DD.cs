using VelneFenLib.Auto;

namespace VelneFenLib.Config
{
    /// <summary>
    /// Drawdown calculation names used by the risk budget: MOVIL_SEGUN_BENEFICIO is the intraday
    /// trailing calculation, whose ceiling is the peak equity.
    /// </summary>
    public static class MODO_DD
    {
        public const ScRpcDdCalculo MOVIL_SEGUN_BENEFICIO = ScRpcDdCalculo.INTRADIA;
    }
}
