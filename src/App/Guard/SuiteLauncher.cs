/*
 * Opens and closes the suite window through ScSuiteUi and reports failures to open it through
 * ErrorHandler.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace App.Guard
{
    public static class SuiteLauncher
    {
        public static Action<string> ErrorHandler;

        public static bool IsOpen { get { return ScSuiteUi.IsOpen; } }

        public static void OpenSuite()
        {
            try
            {
                // Installs ErrorHandler as the sink only when none is set, so a sink that already
                // exists is kept.
                if (ScSuiteUi.MessageSink == null)
                    ScSuiteUi.MessageSink = ErrorHandler;
                ScSuiteUi.Open(StringResources.Yp(), null);
            }
            catch (Exception ex)
            {
                Action<string> handler = ErrorHandler;
                if (handler != null) handler(StringResources.BEx() + ex.Message);
            }
        }

        public static void CloseSuite()
        {
            // Has no try block, so exceptions reach the caller, including
            // MarketDataCache.Shutdown.
            ScSuiteUi.Close();
        }
    }
}
