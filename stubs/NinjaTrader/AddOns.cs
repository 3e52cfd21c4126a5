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
	}
}
