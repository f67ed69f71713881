/*
 * Menu that passes each item's HTML and navigation URL through the current application's resource
 * manager, so tokens in them are resolved before output.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using Utl = Swaf.Cmn;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public class Menu : Alronia.Gui.AspNet.Menu
	{
        protected IApplication m_app = null;
        protected IApplication App
        {
            get
            {
                // Caches Swaf.Application.currentApp on first use, so later reads return that same
                // instance.
                if (m_app == null)
                {
                    m_app = Swaf.Application.currentApp;
                }
                return m_app;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender (e);
        }

        protected override string getMenuItemHtml(bool includeImgSpan, IBasicMenuItem mi)
        {
            // Items implementing IMenuItem with null Text produce null instead of markup. All
            // other items render with MenuItemTemplate, and their HTML is then resolved.
            if (mi is IMenuItem && ((IMenuItem)mi).Text == null)
            {
                return null;
            }
            return App.resMgr.resolve(mi.getMenuItemHtml(this, includeImgSpan, MenuItemTemplate));
        }

        /// <summary>
        /// Relative URLs, those with no ':' and no sitePath prefix, get the site path token added
        /// before resolving. For example, "news.aspx" becomes "$CmpSetting(sitePath)$news.aspx".
        /// </summary>
        protected override string getMenuItemNavUrl(IMenuItem mi)
        {
            string url = mi.getCurrentNavigateUrl();

            if (url != null)
            {
                if (url.IndexOf(':') == -1 && !url.StartsWith("$CmpSetting(sitePath)$"))
                {
                    url = App.resMgr.resolve("$CmpSetting(sitePath)$" + url);
                }
                else
                {
                    url = App.resMgr.resolve(url);
                }
            }
            return url;
        }

		public Menu()
		{
		}
	}
}
