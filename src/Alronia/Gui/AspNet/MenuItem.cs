using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Alronia.Gui.AspNet
{
	/// <summary>How an item's child items are shown: as its submenu, or as items following it on its own level.</summary>
	public enum ChildLayoutType { SubMenu, Sharing }

	/// <summary>
	/// A menu item linking Text to NavigateUrl, with child items shown as its submenu.
	/// </summary>
	[Serializable]
	[ParseChildren(true, "Items")]
	public class MenuItem : IMenuItem
	{
		/// <summary>
		/// The html of an item when the menu gives no MenuItemTemplate: {0} the url, {1} the text,
		/// {2} the click script, {3} the css class and {4} the image span of an item with a submenu.
		/// </summary>
		protected static string s_defaultTemplate = "<a href=\"{0}\" class=\"{3}\" onclick=\"{2}\">{1}{4}</a>";

		protected List<IBasicMenuItem> m_items = new List<IBasicMenuItem>();
		protected string m_text;
		protected string m_navigateUrl;
		protected string m_cssClass;
		protected string m_clientClick;
		protected bool m_visible = true;
		protected ChildLayoutType m_childLayout = ChildLayoutType.SubMenu;

		public MenuItem() { }

		public MenuItem(string text, string navigateUrl)
		{
			m_text = text;
			m_navigateUrl = navigateUrl;
		}

		public string ID { get; set; }
		public string Text { get { return m_text; } set { m_text = value; } }
		public string NavigateUrl { get { return m_navigateUrl; } set { m_navigateUrl = value; } }
		public string CssClass { get { return m_cssClass; } set { m_cssClass = value; } }
		public ChildLayoutType ChildLayout { get { return m_childLayout; } set { m_childLayout = value; } }
		public virtual string ClientClick { get { return m_clientClick; } set { m_clientClick = value; } }
		public virtual bool Visible { get { return m_visible; } set { m_visible = value; } }

		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public List<IBasicMenuItem> Items { get { return m_items; } }

		public virtual string getCurrentNavigateUrl()
		{
			return NavigateUrl;
		}

		public virtual void onLoadMenuSetup(IMenu parent) { }

		public virtual void setupMenuItem(IMenu parent) { }

		public virtual string getMenuItemHtml(IMenu menu, bool includeImgSpan, string template)
		{
			string url = menu == null ? getCurrentNavigateUrl() : menu.getMenuItemNavUrl(this);
			return string.Format(template == null ? s_defaultTemplate : template,
				HttpUtility.HtmlAttributeEncode(url == null ? "javascript:;" : url), Text,
				HttpUtility.HtmlAttributeEncode(ClientClick == null ? "" : ClientClick), CssClass,
				includeImgSpan ? "<span class=\"mi-img\"></span>" : "");
		}
	}
}
