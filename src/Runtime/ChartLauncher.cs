using System.Windows;

namespace Runtime
{
    /// <summary>Brings a chart window the background monitor found to the front.</summary>
    internal static class ChartLauncher
    {
        /// <summary>Returns false when no live window stands behind the chart id.</summary>
        internal static bool FocusWindow(string chartId)
        {
            Window win;
            object tools;
            if (string.IsNullOrEmpty(chartId) || !ScanMonitor.TryFindWindow(chartId, out win, out tools) || win == null) return false;
            win.Dispatcher.InvokeAsync(delegate
            {
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                win.Activate();
            });
            return true;
        }
    }
}
