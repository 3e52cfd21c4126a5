using Resources;

namespace App.Guard
{
    // Textos de las ventanas del suite. Las claves de vista son las mismas claves de pestaña que
    // ScSuiteUi.Canon devuelve y que la ventana principal usa en AddTab.
    internal static class Loc
    {
        internal static string ViewKey_Accounts { get { return StringResources.acg(); } }
        internal static string ViewKey_Auto { get { return StringResources.TL(); } }
        internal static string ViewKey_MCEPro { get { return StringResources.NZ(); } }
        internal static string ViewKey_NQ { get { return StringResources.CF(); } }
        internal static string ViewKey_Engine { get { return StringResources.Yp(); } }
        internal static string ViewKey_StrategyEditor { get { return StringResources.um(); } }
        internal static string ViewKey_Account { get { return StringResources.BGc(); } }
        internal static string ViewKey_AccountRisk { get { return StringResources.BGD(); } }
        internal static string ViewKey_License { get { return StringResources.XO(); } }
        internal static string ViewKey_Settings { get { return StringResources.YQ(); } }
        internal static string ViewKey_Workspace { get { return StringResources.BfT(); } }
        internal static string ViewKey_Updates { get { return StringResources.BGd(); } }

        internal const string General_PendingData = "Sin datos todavía";
        internal const string StyledWindow_SuiteTitle = "VelneFen Suite";
        internal const string StyledWindow_PanelNotice = "Aviso del panel: ";
        internal const string StyledWindow_RefreshTooltip = "Pulsa para ejecutar";
        internal const string PanelsCommon_Sep10 = " · el panel sigue abierto";
        internal const string PanelsCommon_PilotNotep = "Vista no disponible";
        internal const string PanelsCommon_NotepadHint = "Ningún panel del suite atiende esta clave.";
        internal const string ValuesSL_All = "Todos";
        internal const string Copier_Master = "Cuenta maestra";
        internal const string Copier_Enabled = "Activa";
        internal const string Copier_Multiplier = "Multiplicador";
        internal const string Copier_Depth = "Máx. contratos";
        internal const string Copier_Threshold = "Pérdida diaria máx.";
        internal const string Copier_AddFollower = "Añadir seguidora";
        internal const string Copier_Remove = "Quitar";
        internal const string Copier_Start = "Encender";
        internal const string Copier_Stop = "Apagar";
        internal const string Copier_Flatten = "Cerrar posiciones y parar";
        internal const string Copier_FlattenQuestion = "¿Cerrar las posiciones de la cuenta maestra y de sus seguidoras y parar las copias?";
        internal const string Copier_Resync = "Resincronizar";
        internal const string Copier_Journal = "Diario";
        internal const string Copier_AdoptQuestion = "\n\nSí: las seguidoras adoptan la posición abierta. No: se espera a que la maestra cierre.";
        internal const string Accounts_OrderMonitor = "Órdenes";
    }
}
