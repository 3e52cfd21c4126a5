using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using App.Protection;
using App.Trading.Zones;
using NinjaTrader.Core;
using Resources;
using VelneFenLib.Auto;

namespace App.Guard
{
    // Panel de cuentas del suite: una sección por sesión del bridge (módulo, instrumento, cuenta,
    // estado del último latido y comandos pendientes).
    internal sealed class AccountsPanel : IRootHost
    {
        private readonly ScSuiteWindowBase owner;
        private readonly SummaryView summary = new SummaryView();
        private readonly UIElement root;
        private bool visible;
        private long renderedSeq = -1;

        public AccountsPanel(ScSuiteWindowBase window)
        {
            owner = window;
            root = ScSuiteWindowBase.WrapInScrollViewer(summary.ContentPanel);
        }

        public UIElement Root => root;

        public void SetVisible(bool force)
        {
            visible = true;
            if (force || renderedSeq != CommandTracker.ChangeSeq) Refresh();
        }

        public bool IsVisible() { return visible; }

        public void Refresh()
        {
            renderedSeq = CommandTracker.ChangeSeq;
            var sections = new List<ReportSection>();
            foreach (ScanSession session in CommandTracker.GetSnapshots(null))
            {
                if (session == null || session.Target == null) continue;
                ScanReport report = session.Report;
                var lines = new List<ReportLine>();
                lines.Add(new ReportLine(StringResources.BGK(), SuiteLabels.ModuleName(session.Target.Module), 0));
                lines.Add(new ReportLine(StringResources.tC(), session.Target.Account, 0));
                lines.Add(new ReportLine(StringResources.tD(), session.Target.Product, 0));
                lines.Add(new ReportLine(StringResources.Uj(), report != null ? report.Region : StringResources.It(), report != null ? report.Level : 5));
                lines.Add(new ReportLine(StringResources.StringAt6058(), session.Retries.ToString(CultureInfo.InvariantCulture), session.Retries > 0 ? 2 : 0));
                sections.Add(new ReportSection(session.Target.Label + StringResources.StringAt6060() + session.Target.ShortId, lines));
            }
            summary.Render(sections, StringResources.Cbt());
        }

        internal string GetCaption() { return summary.ToText(); }
    }

    // Editor de estrategias: muestra las reglas del motor LR1 con que arranca una estrategia nueva.
    internal sealed class StrategyEditor : IRootHost
    {
        private readonly ScSuiteWindowBase owner;
        private readonly SummaryView summary = new SummaryView();
        private readonly UIElement root;
        private bool visible;

        public StrategyEditor(ScSuiteWindowBase window)
        {
            owner = window;
            root = ScSuiteWindowBase.WrapInScrollViewer(summary.ContentPanel);
        }

        public UIElement Root => root;

        public void SetVisible(bool force) { visible = true; Refresh(); }

        // Nothing is edited in place, so the window may always close.
        public bool IsVisible() { return true; }

        public void Refresh()
        {
            var lines = new List<ReportLine> { new ReportLine(StringResources.Lr1RulesLabel(), new DetectorSettings().DescribeSettings(), 0) };
            summary.Render(new List<ReportSection> { new ReportSection(StringResources.Lr1SectionTitle(), lines) }, StringResources.B());
        }
    }

    // Zona de trabajo: carpeta de workspaces de la plataforma y carpeta de copias del suite.
    internal sealed class WorkspacePanel : IRootHost
    {
        private readonly ScSuiteWindowBase owner;
        private readonly SummaryView summary = new SummaryView();
        private readonly UIElement root;
        private bool visible;

        internal static string WorkspacesDir { get { return Path.Combine(Globals.UserDataDir, "workspaces"); } }

        // Carpeta de copias de la zona de trabajo; vacía si no se puede crear.
        internal static string EnsureZonesDirectory()
        {
            try
            {
                string dir = SuiteStorage.GetSuitePath("zonas");
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch { return StringResources.B(); }
        }

        public WorkspacePanel(ScSuiteWindowBase window)
        {
            owner = window;
            root = ScSuiteWindowBase.WrapInScrollViewer(summary.ContentPanel);
        }

        public UIElement Root => root;

        public void SetVisible(bool force) { visible = true; Refresh(); }

        public bool IsVisible() { return visible; }

        public void Refresh()
        {
            var lines = new List<ReportLine>
            {
                new ReportLine(StringResources.BfT(), WorkspacesDir, Directory.Exists(WorkspacesDir) ? 0 : 2),
                new ReportLine(StringResources.Bbu(), EnsureZonesDirectory(), 0)
            };
            summary.Render(new List<ReportSection> { new ReportSection(StringResources.BfT(), lines) }, StringResources.B());
        }
    }

    // Panel del Replicador sobre el motor compartido de MarketDataCache: la cuenta maestra y las
    // seguidoras (editables con el motor apagado), los botones del motor y una fila de estado por
    // cuenta seguidora.
    internal sealed class CopierPanel
    {
        private readonly SummaryView summary = new SummaryView();
        private readonly StackPanel editor = new StackPanel(), followerRows = new StackPanel();
        private readonly TextBlock message = new TextBlock { Foreground = ScSuiteWindowBase.WarningBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        internal readonly UIElement RootView;
        internal Func<Window> OwnerWindowProvider;

        public CopierPanel()
        {
            SettingsList settings = MarketDataCache.Engine.Settings;
            var master = new StackPanel { Orientation = Orientation.Horizontal };
            master.Children.Add(Label(Loc.Copier_Master));
            master.Children.Add(AccountBox(settings.Source, name => settings.Source = name));
            editor.Children.Add(master);
            editor.Children.Add(followerRows);
            foreach (ScanSettings item in settings.Items) AddFollowerRow(item);
            editor.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_AddFollower, () => { var item = new ScanSettings(); settings.Items.Add(item); AddFollowerRow(item); }));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Start, Start));
            buttons.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Stop, () => { MarketDataCache.Engine.Stop(null); Refresh(); }));
            buttons.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Flatten, () => { if (Ask(Loc.Copier_FlattenQuestion, MessageBoxButton.YesNo) == MessageBoxResult.Yes) MarketDataCache.Engine.FlattenAndStopAsync(); Refresh(); }));
            buttons.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Resync, () => { MarketDataCache.Engine.ResyncAsync(); Refresh(); }));
            buttons.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Journal, () => Runtime.JournalWindow.Open(null)));
            var content = new StackPanel();
            foreach (UIElement part in new UIElement[] { editor, buttons, message, summary.ContentPanel }) content.Children.Add(part);
            RootView = ScSuiteWindowBase.WrapInScrollViewer(content);
            // Refresca el estado cada segundo hasta que StopCopy suelta la ventana.
            timer.Tick += (s, e) => { if (OwnerWindowProvider == null) timer.Stop(); else Refresh(); };
            timer.Start();
        }

        private static TextBlock Label(string text) { return new TextBlock { Text = text, Foreground = ScSuiteWindowBase.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }; }

        // Cuenta de la plataforma: se elige en la lista o se escribe.
        private static ComboBox AccountBox(string name, Action<string> set)
        {
            var box = new ComboBox { IsEditable = true, MinWidth = 200, ItemsSource = TradeMirror.GetAccountNames(), Text = name, Margin = new Thickness(0, 0, 8, 0) };
            box.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => set(box.Text)));
            return box;
        }

        private static void AddNumber(StackPanel row, string label, double value, Action<double> set)
        {
            row.Children.Add(Label(label));
            var box = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture), Width = 70, Margin = new Thickness(0, 0, 8, 0) };
            box.TextChanged += (s, e) => { double v; if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) set(v); };
            row.Children.Add(box);
        }

        // Una fila por cuenta seguidora con los campos que lee el motor.
        private void AddFollowerRow(ScanSettings item)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(AccountBox(item.Name, name => item.Name = name));
            var enabled = new CheckBox { Content = Loc.Copier_Enabled, IsChecked = item.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            enabled.Click += (s, e) => item.Enabled = enabled.IsChecked == true;
            row.Children.Add(enabled);
            AddNumber(row, Loc.Copier_Multiplier, item.Multiplier, v => item.Multiplier = v);
            AddNumber(row, Loc.Copier_Depth, item.Depth, v => item.Depth = (int)v);
            AddNumber(row, Loc.Copier_Threshold, item.Threshold, v => item.Threshold = v);
            row.Children.Add(ScSuiteWindowBase.CreateButton(Loc.Copier_Remove, () => { MarketDataCache.Engine.Settings.Items.Remove(item); followerRows.Children.Remove(row); }));
            followerRows.Children.Add(row);
        }

        // Enciende el motor con su Adopt: pregunta lo que el motor pide (cuentas reales; con la
        // maestra abierta, adoptar su posición o esperar a que cierre) y vuelve a llamarlo.
        private void Start()
        {
            ScAdopt mode = default(ScAdopt);
            bool confirmed = false;
            string result;
            MessageBoxResult answer;
            while ((result = MarketDataCache.Engine.Adopt(mode, confirmed)) != null)
            {
                if (!confirmed && result.StartsWith(StringResources.Bcx(), StringComparison.Ordinal) && Ask(result, MessageBoxButton.YesNo) == MessageBoxResult.Yes) confirmed = true;
                else if (mode == default(ScAdopt) && result == StringResources.BcY() && (answer = Ask(result + Loc.Copier_AdoptQuestion, MessageBoxButton.YesNoCancel)) != MessageBoxResult.Cancel) mode = answer == MessageBoxResult.Yes ? ScAdopt.Adopt : ScAdopt.Wait;
                else break;
            }
            message.Text = result ?? string.Empty;
            Refresh();
        }

        private MessageBoxResult Ask(string text, MessageBoxButton buttons)
        {
            var ask = ScSuiteWindowBase.MessageBoxOverride ?? ControlPanelWindow.MessageBoxFunc;
            return ask != null ? ask(text, Loc.StyledWindow_SuiteTitle, buttons) : MessageBox.Show(OwnerWindowProvider(), text, Loc.StyledWindow_SuiteTitle, buttons, MessageBoxImage.Warning);
        }

        internal bool EngineOn { get { try { return MarketDataCache.Engine.Active; } catch { return false; } } }

        internal List<string> GetFollowerAccounts()
        {
            var names = new List<string>();
            TradeMirror engine = MarketDataCache.Engine;
            if (engine.Settings == null) return names;
            foreach (var item in engine.Settings.Items)
                if (item != null && item.Enabled && !string.IsNullOrEmpty(item.Name)) names.Add(item.Name);
            return names;
        }

        internal string GetFollowerStatusText(string name) { return MarketDataCache.Engine.GetAccountStatus(name); }

        internal bool IsMasterSelectable() { return !EngineOn; }

        internal void HandleSectionAction(string name)
        {
            if (GetFollowerAccounts().Contains(name)) MarketDataCache.Engine.ResyncAsync();
            Refresh();
        }

        internal void Refresh()
        {
            editor.IsEnabled = IsMasterSelectable();
            var lines = new List<ReportLine> { new ReportLine(Loc.Copier_Master, MarketDataCache.Engine.Settings.Source, EngineOn ? 1 : 5) };
            foreach (string name in GetFollowerAccounts())
                lines.Add(new ReportLine(name, GetFollowerStatusText(name), 0));
            summary.Render(new List<ReportSection> { new ReportSection(StringResources.Yp(), lines) }, StringResources.B());
        }

        // Cierre de la ventana: guarda la configuración del motor.
        internal void StartCopy() { try { MarketDataCache.Engine.SaveSettings(); } catch { } }

        // Ventana cerrada: deja de pedir refrescos al motor.
        internal void StopCopy() { OwnerWindowProvider = null; }
    }
}
