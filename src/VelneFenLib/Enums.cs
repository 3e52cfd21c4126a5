namespace VelneFenLib
{
    public enum McAccel
    {
        Acelerando,
        Desacelerando
    }

    public enum McConfirm
    {
        NoAplica,
        Confirma,
        Neutral,
        Contradice,
        ContradiceFuerte,
        SinDatos
    }

    public enum McDecision
    {
        Comprar,
        Vender,
        NoOperar,
        Mantener
    }

    public enum McDivLevel
    {
        Alta,
        Media,
        Baja
    }

    /// <summary>
    /// Cast from 1 (rising) and 2 (falling); 0 is neither.
    /// </summary>
    public enum McMom
    {
        Alcista = 1,
        Bajista = 2
    }

    public enum MpAnclajeVwap
    {
        Automatico,
        RTH_0930,
        ETH_1800
    }

    public enum MpAnticipacion
    {
        Normal,
        Agresivo,
        OcultarAnticipacion
    }

    public enum MpAutoEstado
    {
        EnOperacion,
        PendienteEntrada,
        PendienteConfirmacion,
        SinLicencia,
        Deliberando,
        Esperando,
        AutoApagado,
        Evitando,
        Detenido,
        Bloqueado,
        Desactivado
    }

    public enum MpAutoModo
    {
        ConConfirmacion,
        Automatico
    }

    public enum MpCartState
    {
        Inactiva,
        Bloqueada,
        Confirmada,
        Formandose,
        Vigilando,
        Finalizada,
        Candidata
    }

    /// <summary>
    /// Enter is 0: callers test (int)Kind == 0 for an entry command. Entry names the same kind.
    /// </summary>
    public enum MpCmdKind
    {
        Enter,
        CancelEntry,
        MoveStop,
        Partial,
        Exit,
        Entry = Enter
    }

    public enum MpContratosModo
    {
        NqOMnq,
        Fijos,
        PorRiesgo
    }

    public enum MpDireccion
    {
        // Zero, the value of a filter nobody set, lets both sides through; Any is the same value.
        Ambos,
        SoloLargos,
        SoloCortos,
        Any = Ambos
    }

    public enum MpExec
    {
        Ninguna,
        LongConfirmado,
        ShortConfirmado,
        Invalidado,
        NoOperar,
        PrepararLong,
        PrepararShort,
        EsperarReaccion,
        EsperarConfirmacion,
        RupturaEnFormacion,
        RupturaConfirmada,
        EsperarRetesteo,
        PosibleCambio,
        Vigilar,
        EsperarRetroceso,
        PresionTren,
        PosibleSalida,
        EsperarRuptura,
        EnVwap,
        RupturaFalsa
    }

    /// <summary>
    /// Fresh is 0, the default state of a new gap.
    /// </summary>
    public enum MpFvgState
    {
        Fresh,
        Relleno,
        Mitigado,
        Touch1,
        Invalidado
    }

    public enum MpHorario
    {
        PorSesiones,
        Personalizado,
        Globex
    }

    public enum MpModalidadRuptura
    {
        Retest,
        Confirmacion
    }

    public enum MpModo
    {
        Principiante,
        Avanzado
    }

    public enum MpNewsModo
    {
        Desactivado,
        SoloGrandes,
        Completo
    }

    public enum MpNivel
    {
        Alta,
        Media
    }

    public enum MpObjetivoModo
    {
        Ninguno,
        Ticks,
        R
    }

    public enum MpOpenLevel
    {
        PrimeraVela,
        Rango
    }

    public enum MpOpenState
    {
        Inactivo,
        PrimeraVela,
        RangoFormandose,
        RangoEsperar,
        PosibleRuptura,
        RupturaEnFormacion,
        EsperarRetest,
        PrecioEnZona,
        RetestConfirmado,
        Continuacion,
        RupturaFalsa,
        Invalidado,
        Caducado,
        RangoListo,
        NoDetectado
    }

    public enum MpOpenStop
    {
        PrimeraVela,
        IhSbVCloses
    }

    public enum MpOsKind
    {
        E2,
        E1,
        E3A
    }

    public enum MpPerfilAmbito
    {
        Sesion,
        Dia,
        Ultimos60Min
    }

    public enum MpPocState
    {
        SinDatos,
        Rechazo,
        Recuperado,
        Perdido,
        EnPoc,
        SinDecision,
        Encima,
        Debajo
    }

    public enum MpProj
    {
        Confirmada,
        Invalidada,
        SinRelacion,
        Proyeccion
    }

    public enum MpRangeState
    {
        NoRango,
        Rango,
        Compresion,
        Presion,
        PosibleRuptura,
        RupturaConfirmada,
        PrepararRetroceso,
        RupturaFallida
    }

    public enum MpScaleMode
    {
        PromediacionControlada,
        SoloEnBeneficio
    }

    /// <summary>
    /// P1 to P15 are 2 to 16 (slot + 1).
    /// </summary>
    public enum MpSetupKind
    {
        Apertura,
        Apertura5,
        P1,
        P2,
        P3,
        P4,
        P5,
        P6,
        P7,
        P8,
        P9,
        P10,
        P11,
        P12,
        P13,
        P14,
        P15,
        RupturaEstructural,
        RupturaTren,
        ReaccionVwap,
        ReaccionPoc,
        ReaccionZona,
        Reversion,
        S11,
        S12,
        S11V2,
        S12V2,
        OsE1,
        OsE2,
        OsE3A,
        Motor,
        ORMNew
    }

    public enum MpSetupPhase
    {
        NoDetectado,
        Preaviso,
        Preparando,
        Confirmado,
        Ejecutando,
        Invalidado,
        Inactivo
    }

    public enum MpStopModo
    {
        Ticks,
        Estructural
    }

    public enum MpStructState
    {
        SinEstructura,
        Tendencia,
        PierdeFuerza,
        Presion,
        RupturaEnFormacion,
        PrimeraRuptura,
        CambioConfirmado,
        RupturaFalsa
    }

    public enum MpTradePhase
    {
        Inicial,
        Trailing,
        ProfitLock,
        Protegida
    }

    public enum MpTrailModo
    {
        Estructural,
        Hibrido
    }

    public enum MpTrainState
    {
        SinDatos,
        Dentro,
        Compresion,
        PresionTren,
        SalidaVigilancia,
        RupturaSinFuerza,
        Ruptura,
        Retesteo,
        RetestConfirmado,
        RupturaFalsa,
        Invalidado,
        Seguimiento,
        EnrecorridoLento
    }

    public enum MpVolMode
    {
        Off,
        StrategyFilter,
        NewsOnly,
        External
    }

    /// <summary>
    /// 0 is an untouched zone, the default.
    /// </summary>
    public enum MpZoneState
    {
        Tocada = 1,
        Mitigada,
        Invalidada
    }

    public enum ScCloseStepKind
    {
        CopierFlatten,
        AutoStop,
        MceProClose,
        Skip
    }

    public enum ScCommandStatus
    {
        Queued,
        Executed,
        Rejected,
        Expired,
        Duplicate
    }

    /// <summary>
    /// 0 is the default mode, which needs a retest.
    /// </summary>
    public enum ScConfirmMode
    {
        CierreSostenido = 1,
        RetestOSostenido
    }

    /// <summary>
    /// Cast to and from the combo box index.
    /// </summary>
    public enum ScDrawdownMode
    {
        Trailing = 0
    }

    public enum ScFresh
    {
        None,
        Live,
        Stale,
        Quiet
    }

    public enum ScFundedSource
    {
        None,
        Unreadable
    }

    public enum ScLaunchKind
    {
        Focus,
        AddToHost,
        Refuse,
        NewChart,
        OpenExisting
    }

    public enum ScLevelEvent
    {
        Ninguno,
        Mecha,
        Rotura,
        RoturaConfirmada,
        FalseBreak,
        Retest
    }

    public enum ScLicenseKind
    {
        None,
        Full,
        Trial,
        Expired
    }

    public enum ScLicenseState
    {
        None,
        Checking,
        Offline,
        Valid,
        Invalid,
        NotConfigured
    }

    public enum ScMceVista
    {
        AVANZADO,
        PRINCIPIANTE
    }

    public enum ScPanelMode
    {
        Ninguno,
        Compacto,
        Completo
    }

    /// <summary>
    /// Ordered: Warning and above are highlighted.
    /// </summary>
    public enum ScSev
    {
        Info,
        Operativa,
        Warning,
        Critica
    }

    public enum ScSkinState
    {
        Neutral,
        Senal,
        PosibleCompra,
        PosibleVenta,
        Esperar,
        Long,
        Short,
        Activo
    }

    public enum ScSlope
    {
        Flat,
        Up,
        Down
    }

    /// <summary>
    /// Entry is 0, the default event.
    /// </summary>
    public enum ScSoundEvent
    {
        Entry,
        DailyLimit,
        Stop,
        Disconnect
    }

    public enum ScSuiteCommandKind
    {
        AutoOn,
        AutoOff,
        ClosePosition,
        CloseAll,
        StopAutomation
    }

    public enum ScSuiteModule
    {
        None,
        MCEPro,
        Auto,
        NQ,
        Pred
    }

    public enum ScTrendPhase
    {
        Ninguna,
        Activa,
        Debilitandose,
        Transicion,
        CambioConfirmado
    }

    public enum ScUpdPhase
    {
        Idle,
        Available,
        Error,
        Ready,
        WaitingSafe,
        Checking,
        UpToDate,
        LocalNewer,
        Offline,
        Downloading,
        Verifying,
        Installing,
        DevInstall,
        Success
    }

    public enum ScZoneState
    {
        Activa,
        Testeada,
        Debilitada,
        Invalidada,
        Fresca
    }

    public enum ScZoneType
    {
        ObAlcista,
        ObBajista,
        Demanda,
        Oferta,
        AltoVolumen,
        Rechazo,
        FVG,
        Liquidez,
        SolicitudAlcista
    }
}
