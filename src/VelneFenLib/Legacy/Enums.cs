namespace VelneFenLib.Legacy
{
    public enum McExec
    {
        NoOperar,
        PrepararLong,
        PrepararShort,
        EsperarRetroceso,
        EsperarConfirmacion,
        LongConfirmado,
        ShortConfirmado
    }

    public enum ScSlope
    {
        Flat,
        Up,
        Down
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
