// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no trading venue.
namespace NinjaTrader.Core
{
	public static class Globals
	{
		/// <summary>The platform's user-data folder; a test or the example points it at a folder of its own.</summary>
		public static string UserDataDir { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NinjaTrader 8") + System.IO.Path.DirectorySeparatorChar;

		public static string InstallDir { get; set; } = System.AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>The latest date the platform accepts (orders good until then).</summary>
		public static System.DateTime MaxDate { get { return new System.DateTime(2099, 12, 1); } }

		public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();

		// The factories are made on first use only (they are native); held as object so this class loads without them.
		private static object directWriteFactory, d2dFactory;

		public static SharpDX.DirectWrite.Factory DirectWriteFactory
		{
			get { return (SharpDX.DirectWrite.Factory)(directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory())); }
		}

		public static SharpDX.Direct2D1.Factory D2DFactory
		{
			get { return (SharpDX.Direct2D1.Factory)(d2dFactory ?? (d2dFactory = new SharpDX.Direct2D1.Factory())); }
		}

		/// <summary>A UI dispatcher of the host.</summary>
		public static System.Windows.Threading.Dispatcher RandomDispatcher
		{
			get { return System.Windows.Application.Current != null ? System.Windows.Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher; }
		}
	}

	public class GeneralOptions
	{
		/// <summary>The time zone the platform shows times in.</summary>
		public System.TimeZoneInfo TimeZoneInfo { get; set; } = System.TimeZoneInfo.Local;
	}
}
