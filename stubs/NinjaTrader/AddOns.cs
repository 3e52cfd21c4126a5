// Stand-in for the host platform (NinjaTrader 8): only what the suite calls.
using System.Windows;

namespace NinjaTrader.NinjaScript
{
	/// <summary>The base of add-ons: state life cycle and the host's window notifications.</summary>
	public abstract class AddOnBase
	{
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public State State { get; private set; } = State.SetDefaults;

		protected virtual void OnStateChange() { }
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }

		/// <summary>Moves the add-on to a state and calls OnStateChange.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>Hands the add-on a window the host created and calls OnWindowCreated.</summary>
		public void WindowCreated(Window window) { OnWindowCreated(window); }

		/// <summary>Tells the add-on a window of the host is gone and calls OnWindowDestroyed.</summary>
		public void WindowDestroyed(Window window) { OnWindowDestroyed(window); }
	}
}
