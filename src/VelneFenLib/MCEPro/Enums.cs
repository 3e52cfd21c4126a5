namespace VelneFenLib.MCEPro
{
    public enum MpAcctClass
    {
        Otra,
        Bloqueada,
        Real,
        EvalFondeo,
        Sim
    }

    /// <summary>
    /// Stored as 0 to 2; a box with no stored state is open.
    /// </summary>
    public enum MpBoxState
    {
        Abierto = 0,
        Minimizado = 1,
        Cerrado = 2
    }

    public enum MpChangeEvent
    {
        None,
        Rejected,
        Changed,
        Ack
    }

    public enum MpChangeKind
    {
        None,
        PlanEntry,
        PlanStop,
        PlanTarget,
        MoveStop,
        MoveTarget,
        MoveAdd,
        MoveEntry,
        SetScaleInPrice,
        Reject
    }

    public enum MpCloseStage
    {
        None,
        WaitingFlat,
        Done,
        Flattening,
        CancellingAdds,
        Failed
    }

    public enum MpIzeMode
    {
        LAB,
        EXT,
        AUTO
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
        WNP_REACTION_LOST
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
        BREAK_2_SWINGS_15M,
        SESSION,
        SWING15_OR_SESSION
    }

    public enum MpIzeZoneGeom
    {
        UPSTREAM_CANDLE_BODY_EXCLUSIVE,
        ORIGIN_CANDLE,
        ORIGIN_BODY_FARWICK,
        BODY_PLUS_DISTAL_WICK
    }

    public enum MpLicCode
    {
        Validating,
        Valid,
        Invalid
    }

    public enum MpLineKind
    {
        Stop,
        Entry,
        Target,
        ScaleIn,
        BreakEven,
        Avg,
        PendingAdd
    }

    public enum MpMapaPosicion
    {
        AbajoDerecha,
        ArribaDerecha,
        AbajoIzquierda
    }

    public enum MpOppKind
    {
        ScaleIn,
        Order,
        Entry
    }

    public enum MpOrderKind
    {
        Limite,
        Mercado,
        Stop
    }

    public enum MpOrderRole
    {
        Entry,
        ScaleIn,
        Stop,
        Target,
        Close
    }

    public enum MpOrderState
    {
        None,
        Rejected,
        Cancelled,
        PartFilled,
        Filled,
        Working,
        Submitted,
        Partial,
        PendingSubmit
    }

    public enum MpOrderType
    {
        Market,
        Limit,
        StopMarket,
        StopLimit,
        Stop
    }

    public enum MpOverlayColor
    {
        Entry,
        Avg,
        ScaleIn,
        Target,
        Stop,
        Allowed,
        NearLimit,
        Blocked,
        Protected,
        Muted,
        ScaleInPreview,
        BreakEven,
        BoxBack,
        Attention,
        Text,
        Exit,
        Gain,
        Deviation
    }

    public enum MpPanelModo
    {
        Ventana,
        Acoplado
    }

    public enum MpPhase
    {
        Pending,
        Preview,
        Real
    }

    public enum MpPillIcon
    {
        Avg,
        Stop,
        Target,
        Entry,
        ScaleIn
    }

    public enum MpPositionStatus
    {
        NoPosition,
        Closed,
        Closing,
        Opening,
        Open
    }

    public enum MpResumenPosicion
    {
        Automatica,
        ArribaDerecha,
        ArribaIzquierda,
        AbajoDerecha
    }

    public enum MpScaleState
    {
        Consumed,
        Cancelled,
        Rejected,
        Blocked,
        Allowed,
        Pending,
        Filled,
        Partial,
        CancelledPartial,
        Disabled,
        Armed,
        Candidate,
        Preview
    }

    public enum MpSide
    {
        Buy,
        Sell
    }

    public enum MpTradeMode
    {
        Manual,
        Assisted,
        Auto
    }

    public enum MpUnprotectedPolicy
    {
        Immediate,
        Flatten
    }

    /// <summary>
    /// Perfil is 0: the profile rows carry the zone colour.
    /// </summary>
    public enum MpZonaCalienteForma
    {
        Perfil,
        Franja
    }

    public enum MpZonaNota
    {
        A,
        B
    }
}
