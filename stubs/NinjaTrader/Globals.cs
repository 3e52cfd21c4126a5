// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no trading venue.
namespace NinjaTrader.Core
{
	public static class Globals
	{
		/// <summary>The platform's user-data folder; a test or the example points it at a folder of its own.</summary>
		public static string UserDataDir { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NinjaTrader 8") + System.IO.Path.DirectorySeparatorChar;

		public static string InstallDir { get; set; } = System.AppDomain.CurrentDomain.BaseDirectory;
	}
}
