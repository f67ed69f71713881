using System.Collections.Generic;

namespace Alronia
{
	/// <summary>
	/// A menu control; its items ask it for their navigation urls.
	/// </summary>
	public interface IMenu
	{
		string getMenuItemNavUrl(IMenuItem item);
	}

	/// <summary>
	/// Anything placed in a menu. onLoadMenuSetup is called when the menu loads and setupMenuItem
	/// before it renders, so an item can build its child items from data.
	/// </summary>
	public interface IBasicMenuItem
	{
		bool Visible { get; }
		void onLoadMenuSetup(IMenu parent);
		void setupMenuItem(IMenu parent);
		string getMenuItemHtml(IMenu menu, bool includeImgSpan, string template);
	}

	/// <summary>
	/// A menu item with text, a navigation url and child items.
	/// </summary>
	public interface IMenuItem : IBasicMenuItem
	{
		string Text { get; set; }
		string NavigateUrl { get; set; }
		string CssClass { get; set; }
		List<IBasicMenuItem> Items { get; }
		string getCurrentNavigateUrl();
	}
}
