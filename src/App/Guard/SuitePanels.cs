using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using App.Protection;
using App.Trading.Zones;
using NinjaTrader.Core;
using Resources;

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

    // Panel del Replicador sobre el motor compartido de MarketDataCache: una fila por cuenta
    // seguidora con su estado.
    internal sealed class CopierPanel
    {
        private readonly SummaryView summary = new SummaryView();
        internal readonly UIElement RootView;
        internal Func<Window> OwnerWindowProvider;

        public CopierPanel()
        {
            RootView = ScSuiteWindowBase.WrapInScrollViewer(summary.ContentPanel);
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
            var lines = new List<ReportLine>();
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
