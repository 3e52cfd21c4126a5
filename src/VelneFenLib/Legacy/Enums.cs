namespace VelneFenLib.Legacy
{
    public enum McExec
    {
        PrepararLong,
        PrepararShort,
        EsperarRetroceso,
        EsperarConfirmacion,
        LongConfirmado,
        ShortConfirmado,
        NoOperar
    }

    public enum ScSlope
    {
        Up,
        Down,
        Flat
    }

    public enum ScTrendPhase
    {
        SinTendencia,
        Activa,
        Debilitandose,
        CambioConfirmado
    }

    public enum ScZoneState
    {
        Activa,
        Testeada,
        Debilitada,
        Invalidada,
        Confirmada
    }

    public enum ScZoneType
    {
        ObAlcista,
        ObBajista,
        Demanda,
        Oferta,
        AltoVolumen,
        Rechazo,
        Liquidez,
        RupturaMaquilladora,
        InversionInstitucional
    }
}
