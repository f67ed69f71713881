/*
 * Builds a nested menu of articles under one parent article. Setting ArticleId runs the
 * "getArticles" rule and rebuilds the items from the returned rows, which must come in depth order
 * and carry a "depth" field. The first row sets up this item itself. Each later row becomes a
 * child MenuItem, placed by comparing its depth with the previous row's.
 */
using System.Collections.Generic;
using Swaf;
using Swaf.Gui.AspNet2;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public class ArticleListMenuItem : MenuItem
	{
        protected string m_pid;

		public ArticleListMenuItem()
		{
		}

        public string ArticleId
        {
            get { return m_pid; }
            // Each assignment calls the rule manager and adds items to Items again.
            set 
            {
                m_pid = value;
                setupMenuItems();
            }
        }

        protected IBizObjList getArticles()
        {
            FlexiMap map = new FlexiMap();
            map.put("parentId", ArticleId);
            map.put("listDetailLevel", DetailLevel.idAndTitle);
            map.put("includeSelf", true);
            map.put("stripLeading", true);
            map.put("resetDepth", true);
            IResults res = Application.currentApp.ruleMgr.execute("getArticles", map, null);
            // The "as" cast gives null when the rule returns anything other than an IBizObjList.
            return res.CallResults as IBizObjList;
        }

        /// <summary>
        /// Builds nested items from a depth-ordered list. The first article sets this item's own
        /// Text and NavigateUrl. Each deeper row pushes the current list and descends into the
        /// previous item, and each shallower row pops back to its own level.
        /// </summary>
        protected void setupMenuItems()
        {
            Stack<List<IBasicMenuItem>> mis = new Stack<List<IBasicMenuItem>>();
            List<IBasicMenuItem> curMis = Items;
            MenuItem parentItem = null;
            int lastDepth = 0;
            IBizObjList albo = getArticles();
            IBizObj prevBo = null;
            // Holds one URL-prefix article for each open level, pushed and popped in step with
            // mis.
            Stack<IBizObj> prevBos = new Stack<IBizObj>();
            for (int i = 0; i < albo.numElements; i++)
            {
                IBizObj bo = albo[i];
                int depth = (int) bo["depth"];
                if (parentItem != null)
                {
                    if (depth > lastDepth)
                    {
                        mis.Push(curMis);
                        curMis = parentItem.Items;
                        prevBos.Push(prevBo);
                        // The previous row is the item just descended into, so its uniqueId
                        // becomes the URL prefix for its children. A jump of several levels still
                        // pushes just one level.
                        prevBo = albo[i - 1];
                    }
                    else if (depth < lastDepth)
                    {
                        // One level, with its parent for the URLs, is popped for each depth level
                        // the list rises.
                        for (int d = depth; d < lastDepth; d++)
                        {
                            curMis = mis.Pop();
                            prevBo = prevBos.Pop();
                        }
                    }
                }
                // Example: a row with uniqueId "b", no readMoreJump and prefix article "a" gets
                // "/articles/a_b.aspx". With no prefix it gets "/articles/b.aspx".
                string url = (string) bo["readMoreJump"];
                if (Cmn.IsEmpty(url))
                {
                    string fileNameSpace = "";
                    if (prevBo != null)
                    {
                        fileNameSpace = prevBo["uniqueId"] + "_";
                    }
                    url = "/articles/" + fileNameSpace + bo["uniqueId"] + ".aspx";
				}

                // Only the first row lands here. It fills Text and NavigateUrl only where they are
                // unset, and lastDepth stays 0.
                if (parentItem == null)
                {
                    parentItem = this;
                    if (Cmn.IsEmpty(Text))
                    {
                        Text = (string) bo["title"];
                    }
                    if (NavigateUrl == null)
                    {
                        NavigateUrl = url;
                    }
                }
                else
                {
                    MenuItem item = new MenuItem((string) bo["title"], url);
                    curMis.Add(item);
                    // The new item becomes the parent a following deeper row descends into.
                    parentItem = item;
	                lastDepth = depth;
				}
			}
        }
	}
}
