namespace VelneFenLib.Auto
{
    public enum MpEjecucion
    {
        Ambas,
        SoloLong,
        SoloShort,
        Ninguna
    }

    public enum MpFtAlcance
    {
        SoloTresPrincipales,
        LosOchoCandidatos
    }

    /// <summary>
    /// Three-value mode. Off, Registro and Opera are the same values as OFF, REGISTRO and OPERA.
    /// </summary>
    public enum MpIzeRegModo
    {
        OFF = 0,
        REGISTRO = 1,
        OPERA = 2,
        Off = OFF,
        Registro = REGISTRO,
        Opera = OPERA
    }

    public enum MpIzeReject
    {
        NONE,
        LIQ_NONE_AVAILABLE,
        SWEEP_NO_LIQUIDITY,
        SWEEP_ALREADY_TAKEN,
        SWEEP_NOT_REACHED,
        SWEEP_NO_CLOSE_BACK,
        ZONE_REJECTED_WIDTH,
        ZONE_OVERLAP_SUPPRESSED,
        DISP_NO_STRONG_BODY,
        BOS_NOT_IN_LEG,
        FVG_ABSENT,
        FVG_BELOW_A,
        TOUCH_NOT_FIRST,
        ZONE_INVALIDATED_STRUCTURAL,
        ZONE_OPPOSITE_BOS,
        ZONE_FULLY_MITIGATED,
        ZONE_TOO_MANY_TOUCHES,
        ZONE_EXPIRED,
        ZONE_NO_REACTION,
        ZONE_NO_MSS,
        ZONE_NO_CONFIRMATION,
        ZONE_ENTRY_EXTENDED,
        ZONE_NO_TARGET_ROOM,
        ZONE_RISK_BLOCKED,
        END_OF_DATA,
        NO_HTF_LIQUIDITY,
        WNP_EXPIRED,
        WNP_REACTION_LOST,
        ZONE_REJECTED_NOT_OB,
        ZONE_NO_SWING15_TARGET,
        FIRST_TOUCH_SPENT,
        ZONE_OVERLAP,
        NO_TARGET,
        ROOM_TO_TARGET_TOO_SMALL,
        FVG_TOO_SMALL,
        NO_FVG,
        SWEEP_NO_LEVEL,
        NO_LIQUIDITY_POOL,
        NO_LIQUIDITY,
        ZONE_TOO_WIDE,
        ZONE_PD_MISALIGNED
    }

    /// <summary>
    /// Setup stages are 1 to 7 and the post-touch chain 8 to 15; DISPLACEMENT_1M, WAIT_NEW_PULLBACK
    /// and RISK_OK come after them and are ranked in between.
    /// </summary>
    public enum MpIzeStage
    {
        LIQUIDITY = 1,
        SWEEP = 2,
        INSTITUTIONAL_ZONE = 3,
        DISPLACEMENT = 4,
        BOS_MSS = 5,
        FVG = 6,
        FRESH_MITIGATED = 7,
        FIRST_TOUCH = 8,
        LOCAL_SWEEP_1M = 9,
        MSS_1M = 10,
        CONFIRMATION = 11,
        ANTI_CHASE = 12,
        ROOM_TO_TARGET = 13,
        IZ_ENTRY = 14,
        IZ_SCALEIN = 15,
        DISPLACEMENT_1M = 16,
        WAIT_NEW_PULLBACK = 17,
        RISK_OK = 18
    }

    public enum MpIzeSweepDef
    {
        SWING15_V1,
        SESSION,
        SWING15_OR_SESSION
    }

    public enum MpIzeZoneGeom
    {
        V1_ORIGIN_PLUS_LEG1,
        ORIGIN_CANDLE,
        ORIGIN_BODY_FARWICK,
        BODY_PLUS_DISTAL_WICK
    }

    /// <summary>
    /// Three-value mode. Off, Registro and Opera are the same values as OFF, REGISTRO and OPERA.
    /// </summary>
    public enum MpLr1Modo
    {
        OFF = 0,
        REGISTRO = 1,
        OPERA = 2,
        Off = OFF,
        Registro = REGISTRO,
        Opera = OPERA
    }

    /// <summary>
    /// Pipeline order: SWEPT to RISK_CHECK is in progress, and CONFIRMED (11) and later show the
    /// side.
    /// </summary>
    public enum MpLr1State
    {
        IDLE,
        LIQUIDITY_ARMED,
        SWEPT,
        WAITING_RECLAIM,
        RECLAIMED,
        WAITING_DISPLACEMENT,
        MSS_CONFIRMED,
        FVG_CREATED,
        WAITING_FIRST_PULLBACK,
        FIRST_PULLBACK_ACTIVE,
        REACTION,
        CONFIRMED,
        RISK_CHECK,
        EXECUTED,
        INVALIDATED
    }

    public enum MpOsvEjecutor
    {
        Ninguno
    }

    public enum MpOsvFamilia
    {
        LEGACY,
        VIDEO
    }

    public enum MpOsvKind
    {
        E2,
        E1,
        E3_BASE
    }

    public enum MpP5Modo
    {
        OFF,
        SOLO_SALIDAS,
        SOLO_FILTRO,
        VWAP_EMA9,
        ORIGINAL
    }

    public enum MpSetupPlantilla
    {
        CUATRO_SETUPS,
        PERSONALIZADA
    }

    public enum MpVisDash
    {
        Solida,
        Discontinua,
        Puntos,
        Blanco
    }

    public enum MpVisKind
    {
        Line,
        Marker,
        Zone,
        Label,
        RectZone
    }

    /// <summary>
    /// 0 is the default mode, which refuses activation while the master is open.
    /// </summary>
    public enum ScAdopt
    {
        Wait = 1,
        Adopt
    }

    /// <summary>
    /// INVALIDO is 9, the value the direction readings give when data is missing.
    /// </summary>
    public enum ScCtx2Bias
    {
        INVALIDO = 9
    }

    /// <summary>
    /// ENTRAR is 0: a non-zero decision is shown as the status.
    /// </summary>
    public enum ScCtx2Dec
    {
        ENTRAR,
        ESPERAR_DATOS,
        ESPERAR,
        DESCARTAR
    }

    public enum ScCtx2Plantilla
    {
        ACTUAL,
        MATRIZ_V12
    }

    public enum ScCtx2Pol
    {
        EXIGIR_ES,
        EXIGIR_ES_FLUJO_NQ,
        EXIGIR_ES_AMBOS_FLUJOS,
        INFORMATIVO
    }

    public enum ScCtx2Rearm
    {
        CONFIRMACION_PRECIO,
        RECUPERACION_EXTREMO
    }

    public enum ScCtx2Session
    {
        RTH_0930
    }

    public enum ScCtxCapa
    {
        NINGUNO,
        GENERICA,
        ES,
        CVD,
        ES_CVD,
        SIN_ES,
        INFORMATIVO,
        EXIGIR_ES,
        EXIGIR_ES_FLUJO_NQ,
        EXIGIR_ES_AMBOS_FLUJOS,
        REGISTRO,
        NINGUNA,
        OFF
    }

    public enum ScCtxDec
    {
        SIN_DATOS,
        ENTRAR,
        DESCARTAR,
        ESPERAR
    }

    public enum ScCtxDir
    {
        AMBAS,
        SOLO_LARGOS,
        SOLO_CORTOS
    }

    public enum ScCtxModo
    {
        OFF,
        DISPLAY_AND_RECORD,
        FILTER
    }

    public enum ScCtxSinDatos
    {
        ENTRAR
    }

    /// <summary>
    /// Add, ADD, UPDATE and REMOVE name the same operations as Insert, Update and Remove, which the
    /// depth book applies.
    /// </summary>
    public enum ScDepthOp
    {
        Insert = 0,
        Update = 1,
        Remove = 2,
        Add = Insert,
        ADD = Insert,
        UPDATE = Update,
        REMOVE = Remove
    }

    public enum ScModoSetup
    {
        OFF,
        REGISTRO,
        SIM,
        REAL
    }

    /// <summary>
    /// Guardian rules are cast from 0 and 1.
    /// </summary>
    public enum ScRpcDdCalculo
    {
        INTRADIA = 0,
        FIN_DIA = 1
    }

    /// <summary>
    /// Guardian rules are cast from 0, 1 and 2.
    /// </summary>
    public enum ScRpcDdModo
    {
        FIJO = 0,
        MOVIL = 1,
        MOVIL_HASTA_CAPITAL = 2,
        PARADA = 3
    }

    public enum ScRpcFuente
    {
        SUITE,
        GUARDIAN
    }

    public enum ScSrcState
    {
        NO_DISPONIBLE,
        OK,
        PARCIAL,
        CADUCADO,
        NO_CONFIGURADO
    }

    public enum ScUsEstado
    {
        REGISTRO,
        REAL,
        SIM,
        DESACTIVADO,
        PAUSADO
    }

    public enum ScUsPk
    {
        NIVEL,
        INT,
        TF,
        HORA,
        OPC,
        NUM,
        TIEMPO
    }

    public enum ScZ2State
    {
        NUEVO,
        RECHAZO,
        BARRIDA_RECUPERADA,
        CADUCADA,
        ACEPTACION_FUERA,
        CONTACTO,
        INVALIDADA
    }
}
