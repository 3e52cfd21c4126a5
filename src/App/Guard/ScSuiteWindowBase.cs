using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Gui.Tools;
using VelneFenLib;
using VelneFenLib.Auto;
using Analysis;
using AccountsView;
using AccountBridge;
using App.Settings;
using Licensing2;

namespace App.Guard
{
    // Base de las ventanas standalone del suite: paleta oscura, navegación por paneles, control de errores,
    // timer de actualización y relleno del ComboBox de instrumento.
    public abstract partial class ScSuiteWindowBase : NTWindow
    {
        // Consuela al ponerse sola: un stop ya está en el bróker, así que cerrar/minimizar/perder esta ventana jamás
        // desprotege ninguna estrategia.
        internal const string StopsNotRequiredNote = "La interfaz NO hace falta para los stops: cerrar, minimizar o perder esta ventana no afecta a ninguna estrategia (cada stop está en el bróker). Cerrar la última ventana con el Copiador lo apaga (como siempre).";
        internal const string InterfaceOnlyLabel = "Solo interfaz · los stops están en el bróker";
        // Diálogo de confirmación: el llamador puede poner el suyo; si no hay, el de serie.
        public static Func<string, string, MessageBoxButton, MessageBoxResult> MessageBoxOverride;
        /// <summary>
        /// This is shared by every window of the suite, because it is static.
        /// </summary>
        internal static bool IsMuted;
        // Clave del desplegable de instrumento que no filtra por ninguno.
        internal static readonly string AllInstruments = global::Resources.StringResources.Yd();

        public string LastError = Loc.General_PendingData;
        public int ErrorCount;
        protected TextBlock StatusText;
        /// <summary>
        /// The timer is created with the window but does not start until a subclass sets an
        /// interval and calls Start.
        /// </summary>
        protected readonly System.Windows.Threading.DispatcherTimer RefreshTimer = new System.Windows.Threading.DispatcherTimer();

        protected ScSuiteWindowBase() { }

        internal abstract string Instrument { get; }

        internal abstract void SetBusyState(bool p0);

        internal static Brush BrushFromRgb(byte r, byte g, byte b)
        {
            var pincel = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only and can be shared across threads. This lets the static
            // palette below be used by every window.
            pincel.Freeze();
            return pincel;
        }

        // Pincel de texto según el nivel (1 positivo, 2 aviso, 3 negativo, 4 información, 5 deshabilitado).
        internal static Brush GetLevelBrush(int nivel)
        {
            switch (nivel)
            {
                case 5: return DisabledBrush;
                case 4: return InfoBrush;
                case 3: return NegativeBrush;
                case 2: return WarningBrush;
                case 1: return PositiveBrush;
            }
            // Level 0 and any unknown level use normal text.
            return PrimaryTextBrush;
        }

        // Pincel de fondo tintado según el nivel (1 positivo, 2 aviso, 3 negativo, 4 información).
        internal static Brush GetTintBrush(int nivel)
        {
            switch (nivel)
            {
                case 4: return InfoTintBrush;
                case 3: return NegativeTintBrush;
                case 2: return WarningTintBrush;
                case 1: return PositiveTintBrush;
            }
            // Levels 5 and above, and 0, have no tint and get the hover background.
            return HoverBrush;
        }

        // Ancho decidido por el tamaño real de la ventana.
        internal virtual double ViewWidth => ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? 0 : Width);
        internal virtual double ViewHeight => ActualHeight > 0 ? ActualHeight : (double.IsNaN(Height) ? 0 : Height);
        internal bool Compact => LayoutMetrics.IsCompactLayout(ViewWidth, ViewHeight);

        // El panel abierto no se cierra por un error puntual: el fallo se cuenta y se muestra en la línea de estado.
        internal void RunSafely(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                // Only the first failure's cause is not kept: LastError holds the latest message,
                // while ErrorCount keeps the running total.
                ErrorCount++;
                LastError = ex.GetType().Name + ": " + ex.Message;
                // This is wrapped in its own try so that a failure while updating the status line,
                // such as a closed window or a wrong thread, cannot escape from the error handler.
                // The error is still counted and kept in LastError.
                try { if (StatusText != null) { StatusText.Text = Loc.StyledWindow_PanelNotice + LastError + Loc.PanelsCommon_Sep10; StatusText.Foreground = WarningBrush; } } catch { }
            }
        }

        internal MessageBoxResult ShowMessage(string mensaje, MessageBoxButton botones)
        {
            // The precedence is: this class's override, then the control panel's function, then a
            // standard warning MessageBox owned by this window.
            var apuntar = MessageBoxOverride ?? ControlPanelWindow.MessageBoxFunc;
            if (apuntar != null) return apuntar(mensaje, Loc.StyledWindow_SuiteTitle, botones);
            return MessageBox.Show(this, mensaje, Loc.StyledWindow_SuiteTitle, botones, MessageBoxImage.Warning);
        }

        // Navegación entre paneles con el instrumento de esta ventana.
        internal void OpenView(string clave) { ScSuiteUi.OpenView(clave, Instrument == AllInstruments ? "MNQ" : Instrument); }

        // A la sección indicada sin filtrar por el activo de esta ventana.
        internal void OpenViewFor(string clave, string instrumento) { ScSuiteUi.OpenView(clave, instrumento ?? "MNQ"); }

        internal void OpenSuiteWindow(string clave, string catalogoKey, string instrumento) { ScSuiteUi.Open(clave, instrumento, catalogoKey); }

        internal static ScrollViewer WrapInScrollViewer(UIElement contenido)
        {
            return new ScrollViewer { Content = contenido,
                                       VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                       HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                       Padding = new Thickness(10) };
        }

        // Cabecera explicativa en miniatura, para que un panel incompleto señale desde la base el dato que le falta.
        internal static UIElement BuildMessagePanel(string antetitulo, string valor, string leyenda)
        {
            var cuadro = new StackPanel { Margin = new Thickness(24) };
            cuadro.Children.Add(new TextBlock { Text = antetitulo, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = InfoBrush });
            cuadro.Children.Add(new TextBlock { Text = valor, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = PrimaryTextBrush, Margin = new Thickness(0, 10, 0, 6) });
            cuadro.Children.Add(new TextBlock { Text = leyenda, Foreground = SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            return cuadro;
        }

        // Botón pequeño con estética de barra.
        internal static Button CreateButton(string texto, Action alPulsar)
        {
            var b = new Button { Content = texto, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), ToolTip = Loc.StyledWindow_RefreshTooltip };
            // Exceptions from the click action are dropped here, so a failing button never reaches
            // the dispatcher's unhandled-exception path.
            b.Click += (s, ev) => { try { alPulsar(); } catch { } };
            return b;
        }

        // Relleno de TODOS los desplegables de instrumento con la misma matriz (Todos, las familias conocidas,
        // los instrumentos activos y el actual). Devuelve el instrumento a mostrar.
        // El instrumento propio siempre figura, activo o no: una ventana siempre tiene que poder verse a sí misma.
        internal static string PopulateInstrumentCombo(ComboBox combo, List<string> activos, string actual, List<string> instrumentos, ref string matrizPrevia, ref bool visibilidadBloqueada)
        {
            var claves = new List<string> { AllInstruments };
            var textos = new List<string> { Loc.ValuesSL_All };
            foreach (var familia in FamilyCatalog.KnownFamilies) { claves.Add(FamilyCatalog.ToFamilyKey(familia)); textos.Add(FamilyCatalog.NormalizeFamily(familia)); }
            // Active instruments already present as a family key are skipped, so no key appears
            // twice and IndexOf stays unambiguous.
            foreach (var act in activos) if (!claves.Contains(act)) { claves.Add(act); textos.Add(act); }
            // Only this entry uses the display form of the family, because its key may not match
            // any known family or active instrument.
            if (!string.IsNullOrEmpty(actual) && !claves.Contains(actual)) { claves.Add(actual); textos.Add(FamilyCatalog.ToDisplayFamily(actual)); }
            var mostrar = string.IsNullOrEmpty(actual) ? AllInstruments : actual;
            // For example, "ALL|F1|F2|ES§ES" changes when the list changes and also when only the
            // shown instrument changes. This assumes keys never contain "|" or "§".
            var matriz = string.Join("|", claves.ToArray()) + "§" + mostrar;
            // The key list plus the chosen entry form a fingerprint. When it matches the last one,
            // the combo is left alone, so a refresh tick does not reset an open drop-down or the
            // user's pick.
            if (matriz == matrizPrevia) return mostrar;   // misma lista y selección: no tocar nada (el usuario estaba eligiendo)
            matrizPrevia = matriz;
            // Setting SelectedIndex raises SelectionChanged. Callers check this flag to ignore
            // that event and not store it as a user choice. The finally block clears it even if
            // filling the combo throws.
            visibilidadBloqueada = true;   // SelectedIndex dispara el cambio de selección del combo: no guardes ahí
            try
            {
                combo.Items.Clear(); instrumentos.Clear();
                for (int i = 0; i < claves.Count; i++) { combo.Items.Add(textos[i]); instrumentos.Add(claves[i]); }
                // The shown value is always in the list: either it is AllInstruments, which is
                // always added first, or "actual" was appended above. So IndexOf never returns -1
                // here.
                combo.SelectedIndex = instrumentos.IndexOf(mostrar);
            }
            finally { visibilidadBloqueada = false; }
            return mostrar;
        }

        // Toda clave se reduce a un anfitrión de vista; una clave de módulo abre su pestaña y, si no hay nada que la abra,
        // queda un aviso con la clave pedida.
        internal IRootHost ResolveView(string clave)
        {
            string canon;
            if ((canon = ScSuiteUi.Canon(clave)) != null)
            {
                // The view-key table is built on first use and then reused. It is keyed by
                // localised strings, so it must be built after Loc is available.
                if (LookupTables.IndexMap11 == null)
                {
                    var indices = new Dictionary<string, int>(12);
                    indices.Add(Loc.ViewKey_Accounts, 0);
                    indices.Add(Loc.ViewKey_Auto, 1);
                    indices.Add(Loc.ViewKey_MCEPro, 2);
                    indices.Add(Loc.ViewKey_NQ, 3);
                    indices.Add(Loc.ViewKey_Engine, 4);
                    indices.Add(Loc.ViewKey_License, 5);
                    indices.Add(Loc.ViewKey_StrategyEditor, 6);
                    indices.Add(Loc.ViewKey_Account, 7);
                    indices.Add(Loc.ViewKey_AccountRisk, 8);
                    indices.Add(Loc.ViewKey_Settings, 9);
                    indices.Add(Loc.ViewKey_Workspace, 10);
                    indices.Add(Loc.ViewKey_Updates, 11);
                    LookupTables.IndexMap11 = indices;
                }
                int indice;
                // Canonical keys not in the table, and raw keys that fail Canon, fall through to
                // the module catalogue. Anything still unresolved becomes a message panel that
                // shows the requested key.
                if (LookupTables.IndexMap11.TryGetValue(canon, out indice))
                    switch (indice)
                    {
                        case 0: return new AccountsPanel(this);
                        case 1: return new TabView(this, ScSuiteModule.Auto, null);
                        case 2: return new TabView(this, ScSuiteModule.MCEPro, null);
                        case 3: return new TabView(this, ScSuiteModule.NQ, null);
                        case 4: return new EngineWindowHost(this);
                        case 5: return new LicenseView(this);
                        case 6: return new StrategyEditor(this);
                        case 7: return new AccountPanel(this);
                        case 8: return new AccountRiskPanel(this);
                        case 9: return new SettingsTabView(this);
                        case 10: return new WorkspacePanel(this);
                        case 11: return new UpdateStatusView(this);
                    }
            }
            ScSuiteModule? mod = SuiteGuard.ParseModule(clave);
            // The original key, not the canonical one, is passed on so the tab can open the
            // specific section that was asked for.
            if (mod.HasValue) return new TabView(this, mod.Value, clave);
            return new ContentHost(BuildMessagePanel(Loc.PanelsCommon_PilotNotep, clave, Loc.PanelsCommon_NotepadHint));
        }

        /// <summary>
        /// These static fields use BrushFromRgb, which is a method, so their position after the
        /// methods does not affect initialisation.
        /// </summary>
        internal static readonly Brush BackdropBrush = BrushFromRgb(22, 24, 29);
        internal static readonly Brush PanelBrush = BrushFromRgb(31, 34, 41);
        internal static readonly Brush CardBrush = BrushFromRgb(38, 42, 51);
        internal static readonly Brush CardEdgeBrush = BrushFromRgb(52, 57, 68);
        internal static readonly Brush PrimaryTextBrush = BrushFromRgb(226, 229, 234);
        internal static readonly Brush SecondaryTextBrush = BrushFromRgb(146, 152, 163);
        internal static readonly Brush PositiveBrush = BrushFromRgb(74, 210, 120);
        internal static readonly Brush NegativeBrush = BrushFromRgb(242, 96, 96);
        internal static readonly Brush WarningBrush = BrushFromRgb(246, 190, 64);
        internal static readonly Brush InfoBrush = BrushFromRgb(104, 166, 250);
        internal static readonly Brush HeaderBrush = BrushFromRgb(28, 31, 38);
        internal static readonly Brush DisabledBrush = BrushFromRgb(112, 117, 128);
        internal static readonly Brush PositiveTintBrush = BrushFromRgb(22, 70, 44);
        internal static readonly Brush NegativeTintBrush = BrushFromRgb(92, 30, 32);
        internal static readonly Brush WarningTintBrush = BrushFromRgb(84, 64, 18);
        internal static readonly Brush InfoTintBrush = BrushFromRgb(26, 50, 88);
        internal static readonly Brush HoverBrush = BrushFromRgb(44, 47, 55);
    }
}
