/*
 * Renders a tree of menu items as nested ul and li markup. Items get two setup passes, each depth
 * first through IMenuItem children: onLoadMenuSetup during OnLoad and setupMenuItem during
 * PreRender, so both finish before Render. Render calls renderMenuArea for the top level, and
 * renderItems calls it again for each item with a visible child. Item markup and urls come from
 * the virtual getMenuItemHtml and getMenuItemNavUrl, and items reach the url through the IMenu
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet
{
	/// <summary>
	/// Renders its items as nested lists inside layered divs: a div with PrimaryCssClass and
	/// CssClass holding NumLayers divs around a ul; each visible item is an li with ItemCssClass
	/// and ItemNumLayers divs around its html, and its visible child items as a vertical submenu.
	/// </summary>
	[ParseChildren(true, "Items")]
	public class Menu : WebControl, IMenu
	{
		/// <summary>
		/// Top-level items, filled from the inner markup because Items is the inner default
		/// property.
		/// </summary>
		protected List<IBasicMenuItem> m_items = new List<IBasicMenuItem>();
		/// <summary>
		/// Applies only to the top level; every nested submenu is rendered vertical.
		/// </summary>
		protected Orientation m_orientation = Orientation.Horizontal;
		/// <summary>
		/// Each layer is one extra div wrapper; 0 writes none.
		/// </summary>
		protected int m_numLayers = 0;
		protected int m_itemNumLayers = 0;
		protected string m_primaryCssClass = null;
		protected string m_itemCssClass = null;
		protected string m_menuItemTemplate = null;

		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public List<IBasicMenuItem> Items { get { return m_items; } }
		public Orientation Orientation { get { return m_orientation; } set { m_orientation = value; } }
		public int NumLayers { get { return m_numLayers; } set { m_numLayers = value; } }
		public int ItemNumLayers { get { return m_itemNumLayers; } set { m_itemNumLayers = value; } }
		public string PrimaryCssClass { get { return m_primaryCssClass; } set { m_primaryCssClass = value; } }
		public string ItemCssClass { get { return m_itemCssClass; } set { m_itemCssClass = value; } }
		/// <summary>The item html format, see MenuItem.getMenuItemHtml.</summary>
		public string MenuItemTemplate { get { return m_menuItemTemplate; } set { m_menuItemTemplate = value; } }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Runs onLoadMenuSetup on every item, each parent before its own children.
			setupItems(m_items, true);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// Second pass, setupMenuItem, so each item's setup is done before Render builds its
			// html.
			setupItems(m_items, false);
		}

		protected void setupItems(List<IBasicMenuItem> items, bool onLoad)
		{
			foreach (IBasicMenuItem bmi in items)
			{
				if (onLoad)
					bmi.onLoadMenuSetup(this);
				else
					bmi.setupMenuItem(this);
				// Only IMenuItem carries children; other IBasicMenuItem entries are leaves.
				if (bmi is IMenuItem)
					setupItems(((IMenuItem)bmi).Items, onLoad);
			}
		}

		/// <summary>
		/// Forwards to the protected virtual method, so an override also applies when an item calls
		/// back through IMenu.
		/// </summary>
		string IMenu.getMenuItemNavUrl(IMenuItem item)
		{
			return getMenuItemNavUrl(item);
		}

		protected virtual string getMenuItemNavUrl(IMenuItem mi)
		{
			return mi.getCurrentNavigateUrl();
		}

		/// <summary>The html of an item, or null to leave it out.</summary>
		protected virtual string getMenuItemHtml(bool includeImgSpan, IBasicMenuItem bmi)
		{
			return bmi.getMenuItemHtml(this, includeImgSpan, MenuItemTemplate);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			renderMenuArea(writer, Items, Orientation, NumLayers, PrimaryCssClass, CssClass, ItemNumLayers, ItemCssClass, ClientID);
		}

		protected void renderMenuArea(HtmlTextWriter writer, List<IBasicMenuItem> items, Orientation orientation, int numLayers,
			string primaryCssClass, string cssClass, int itemNumLayers, string itemCssClass, string clientId)
		{
			writer.Write("<div");
			if (clientId != null)
				writer.WriteAttribute("id", clientId);
			// Trim drops the joining space when one class is empty; for example, primary "mnu"
			// with an empty CssClass gives "mnu".
			writer.WriteAttribute("class", (primaryCssClass + " " + cssClass).Trim(), true);
			writer.Write(">");
			// Layer classes build on cssClass, not primaryCssClass: CssClass "top" with NumLayers
			// 2 opens divs "topa" and "topb".
			writeLayers(writer, numLayers, cssClass);
			writer.Write(orientation == Orientation.Horizontal ? "<ul class=\"mnu-h\">" : "<ul class=\"mnu-v\">");
			renderItems(writer, items, numLayers, primaryCssClass, cssClass, itemNumLayers, itemCssClass);
			writer.Write("</ul>");
			// Closes the layer divs from writeLayers, so both loops use the same count.
			for (int i = 0; i < numLayers; i++)
				writer.Write("</div>");
			writer.Write("</div>");
		}

		/// <summary>The child items of an item with ChildLayout Sharing follow it on its own level.</summary>
		protected void renderItems(HtmlTextWriter writer, List<IBasicMenuItem> items, int numLayers,
			string primaryCssClass, string cssClass, int itemNumLayers, string itemCssClass)
		{
			foreach (IBasicMenuItem bmi in items)
			{
				if (!bmi.Visible)
					continue;
				IMenuItem mi = bmi as IMenuItem;
				// Sharing is read only from concrete MenuItem; any other IMenuItem always lays
				// children out as a submenu.
				bool sharing = bmi is MenuItem && ((MenuItem)bmi).ChildLayout == ChildLayoutType.Sharing;
				// An item whose children are all hidden gets no submenu and no image span.
				bool subMenu = mi != null && !sharing && mi.Items.Exists(delegate(IBasicMenuItem c) { return c.Visible; });
				string html = getMenuItemHtml(subMenu, bmi);
				// A null html drops the li, but sharing children are still rendered, because that
				// check sits outside this block.
				if (html != null)
				{
					writer.Write("<li");
					// For example, ItemCssClass "mi" and item CssClass "sel" give "mi sel"; if
					// both are empty, no class attribute is written.
					string css = (itemCssClass + " " + (mi == null ? null : mi.CssClass)).Trim();
					if (css.Length > 0)
						writer.WriteAttribute("class", css, true);
					writer.Write(">");
					writeLayers(writer, itemNumLayers, itemCssClass);
					writer.Write(html);
					for (int i = 0; i < itemNumLayers; i++)
						writer.Write("</div>");
					if (subMenu)
						renderMenuArea(writer, mi.Items, Orientation.Vertical, numLayers, primaryCssClass, cssClass, itemNumLayers, itemCssClass, null);
					writer.Write("</li>");
				}
				// Sharing children become sibling li elements in the same ul, after their parent's
				// li.
				if (sharing)
					renderItems(writer, mi.Items, numLayers, primaryCssClass, cssClass, itemNumLayers, itemCssClass);
			}
		}

		/// <summary>Opens numLayers divs with the classes cssClass+"a", cssClass+"b", ...</summary>
		protected void writeLayers(HtmlTextWriter writer, int numLayers, string cssClass)
		{
			for (int i = 0; i < numLayers; i++)
				writer.Write("<div class=\"{0}{1}\">", cssClass, (char)('a' + i));
		}
	}
}
