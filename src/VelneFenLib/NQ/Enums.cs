namespace VelneFenLib.NQ
{
    public enum ScBoStage
    {
        None,
        Failed,
        Detected,
        Confirmed,
        Retest,
        RetestConfirmed
    }

    public enum ScFlow
    {
        Unavailable,
        Full,
        Partial
    }

    public enum ScInvalidationMode
    {
        RetestExtremo,
        NivelOR,
        UltimoPivot
    }

    public enum ScPerfil
    {
        TalsaTec1MAnticipacion
    }

    public enum ScSessionMode
    {
        HorarioNuevaYork,
        TradingHoursDelGrafico
    }

    public enum ScState
    {
        Neutral,
        LongSetup,
        ShortSetup,
        WatchLong,
        WatchShort,
        NoTrade
    }

    public enum ScTrend
    {
        Range,
        Bear,
        Bull
    }

    public enum ScVolClass
    {
        Unknown,
        Low,
        Normal,
        High,
        VeryHigh
    }

    public enum ScVwapEvent
    {
        None,
        Reclaim,
        Loss,
        BullRejection,
        BearRejection,
        Trapped
    }
}
