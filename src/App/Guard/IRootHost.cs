/*
 * Declares what a host offers: a WPF root element, visibility and refresh.
 */
namespace App.Guard
{
	internal interface IRootHost
	{
        System.Windows.UIElement Root { get; }
		void SetVisible(bool hostVisible);
		bool IsVisible();
		void Refresh();
	}
}
