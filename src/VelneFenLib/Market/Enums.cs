namespace VelneFenLib.Market
{
    public enum RadMode
    {
        Off,
        SHADOW,
        ACTIVE
    }

    public enum ScGestionVar
    {
        G0
    }

    public enum ScGraficoModo
    {
        DEBUG
    }

    public enum ScRadRouting
    {

    }
}
