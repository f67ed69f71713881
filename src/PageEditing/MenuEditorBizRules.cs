/*
 * Loads and saves the menus defined in a site's SiteControls/<menuType>.ascx file.
 * getMenuDetailsForEditing finds each saj:Menu block with s_menu and loads it as XML into a menu
 * business object. processMenuItem and per-tag IMenuItemBuilder instances flatten the nested items
 * into one list with row and depth. The same method reads the page menu check region to fill each
 * menu's pagesAppliedTo. updateMenuForEditing works the other way: it regenerates that region from
 * pagesAppliedTo and rebuilds each menu's markup from the flat list, using depth to restore
 * nesting. It puts the result in place of the old blocks and writes the file. The two directions
 * share the static regexes, and the row/depth fields link them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Swaf.Container;
using Swaf.BizRule;
using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BGuid;
using Swaf.Messaging;
using Swaf.Gui;
using Alronia;

using System.Text.RegularExpressions;
namespace PageEditing
{
    public class MenuEditorBizRules : BaseBizRules
    {
        public IBizObjList getMenuTypes(IApplication app, IRuleContext context)
        {
            // The "as" cast gives null when the configured value is not a list.
            return app.appData.get("SiteMenuTypes") as IBizObjList;
        }
        public IBizObj getMenuDetailsForEditing(IApplication app, IRuleContext context, string menuType)
        {
            // When the file is missing, the result holds only menuType and an empty menus list,
            // still marked not new and clean.
            IBizObj menuInfo = app.bizObjMgr.create("SiteMenuControl");
            menuInfo.put("menuType", menuType);
            string sitePath = PageEditBizRules.getBaseDir(app, true);
            // E.g. menuType "MainMenu" gives <sitePath>/SiteControls/MainMenu.ascx.
            string localPath = Cmn.pathCombine(sitePath, "SiteControls", menuType + ".ascx");
            if (File.Exists(localPath))
            {
                IBizObjList menus = (IBizObjList)menuInfo.get("menus");
                IBizObj menu = null;

                string script = File.ReadAllText(localPath);
                // The lazy match with Singleline takes each saj:Menu start and end pair
                // separately, even across lines.
                MatchCollection matches = s_menu.Matches(script);
                foreach (Match m in matches)
                {
                    try
                    {
                        menu = menus.insertNew();
                        menu.put("startPos", m.Index);
                        IBizObjList menuItems = (IBizObjList)menu.get("menuItems");
                        XmlDocument doc = new XmlDocument();
                        // A bare & in page markup is not legal XML, so it is escaped before
                        // loading; updateMenuForEditing turns &amp; back into & on output.
                        string s = m.Groups[0].Value.Replace("&", "&amp;");
                        using (XmlTextReader tr = new XmlTextReader(new System.IO.StringReader(s)))
                        {
                            // With namespaces off, prefixed names such as saj:Menu load without a
                            // declared namespace and keep their prefix in Name.
                            tr.Namespaces = false;
                            tr.Normalization = false;
                            doc.Load(tr);
                            menu.put("tagName", doc.DocumentElement.Name);
                            IBizObjDefinition bizDef = menu.type;
                            foreach (XmlAttribute a in doc.DocumentElement.Attributes)
                            {
                                // Attributes naming a field of the menu type are stored validated,
                                // and a value that fails validation is dropped. Any other
                                // attribute goes to unknownAttributes so generateMenuStartTag can
                                // write it back.
                                IBizObjField field = bizDef.getField(a.Name, false);
                                if (field != null)
                                {
                                    try
                                    {
                                        string val = a.Value;
                                        menu.putValidated(field.Name, val);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                    menu.put("unknownAttributes." + a.Name, a.Value);
                            }
                            // Direct children of the menu element start at depth 0.
                            processMenuItem(app, menuItems, doc.DocumentElement, 0);
                        }
                        menu.isNew = false;
                        // The loaded menu is treated as unchanged until edited.
                        menu.clearDirtyFlags();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                Match pageCheckRegionMatch = s_menuCheckCode.Match(script);
                if (pageCheckRegionMatch.Success)
                {
                    // Each match is one if branch: group 1 captures every page name, group 2 the
                    // menu id assigned in the branch.
                    matches = s_ifBlocks.Matches(pageCheckRegionMatch.Groups[1].Value);
                    foreach (Match m in matches)
                    {
                        sitePath = m.Groups[2].Value;
                        // sitePath now holds the menu id. Branches naming an id that matches no
                        // parsed menu are ignored.
                        menu = menus.search("id", sitePath);
                        if (menu != null)
                        {
                            StringBuilder sb = new StringBuilder(200);
                            foreach (Capture c in m.Groups[1].Captures)
                                sb.Append(c.Value).Append(",");
                            // Joins the captured names with commas and drops the trailing one,
                            // e.g. captures "home" and "shop/" give "home,shop/".
                            menu.put("pagesAppliedTo", sb.ToString(0, sb.Length - 1));
                        }
                    }
                }
            }
            menuInfo.isNew = false;
            menuInfo.clearDirtyFlags();
            return menuInfo;
        }
        /// <summary>
        /// Flattens the element tree depth-first into menuItems, each item before its children.
        /// Only prefixed elements (a colon in the name) count, so text, comments and unprefixed
        /// elements are skipped along with their subtrees. row and rid are the list position before
        /// the add: a first item gets row 0 at depth 0, and its child gets row 1 at depth 1. When a
        /// builder returns null, that element and its subtree are left out.
        /// </summary>
        protected void processMenuItem(IApplication app, IBizObjList menuItems, XmlElement el, int depth)
        {
            foreach (XmlNode node in el.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                if (e != null && e.Name.IndexOf(':') != -1)
                {
                    IMenuItemBuilder builder = getMenuItemBuilder(app, e.Name);
                    IBizObj menuItem = builder.getBizObjFromMenuItemXml(app, e);
                    if (menuItem != null)
                    {
                        menuItem.put("depth", depth);
                        menuItem.put("row", menuItems.numElements);
                        menuItem.put("rid", menuItems.numElements);
                        menuItems.Add(menuItem);
                        processMenuItem(app, menuItems, e, depth + 1);
                    }
                }
            }
        }
        protected IMenuItemBuilder getMenuItemBuilder(IApplication app, string name)
        {
            IMenuItemBuilder builder = null;
            // Tag names with no registered builder fall back to the "prisator:MenuItem" builder.
            if (app.factories["MenuItemBuilders"].entries.Contains(name))
                builder = app.factories["MenuItemBuilders"].createFromNickName(name) as IMenuItemBuilder;
            else
                builder = app.factories["MenuItemBuilders"].createFromNickName("prisator:MenuItem") as IMenuItemBuilder;
            return builder;
        }
        public void updateMenuForEditing(IApplication app, IRuleContext context, IBizObj menuInfo)
        {
            string menuType = (string)menuInfo.get("menuType");
            string groupName = menuType.CompareTo("MainMenu") == 0 ? "" : (menuType.EndsWith("Menu")) ? menuType.Substring(0, menuType.Length - 4) : menuType;
            string sitePath = PageEditBizRules.getBaseDir(app, true);
            string localPath = Cmn.pathCombine(sitePath, "SiteControls", menuType + ".ascx");

            // When the file is missing, nothing is written.
            if (File.Exists(localPath))
            {
                string oldScript = File.ReadAllText(localPath);
                StringBuilder sb = new StringBuilder(oldScript.Length + 1024);
                int lastIndex = 0;
                IBizObjList menus = (IBizObjList)menuInfo.get("menus");
                Match m = s_menuCheckCode.Match(oldScript);
                // The check region is replaced as a whole: text before it is copied, the marker
                // lines are rewritten, and lastIndex moves past the old region.
                if (m.Success)
                {
                    sb.Append(oldScript.Substring(lastIndex, m.Index - lastIndex));
                    sb.AppendLine("//Page menu check area");
                    lastIndex = m.Index + m.Length;
                    bool first = true;
                    foreach (object em in menus)
                    {
                        IBizObj menu = (IBizObj)em;
                        string apply = (string)menu.get("pagesAppliedTo");
                        // Menus with empty pagesAppliedTo get no branch. The first branch written
                        // starts with "if(" and later ones with "else if(", so in the generated
                        // code the earliest menu in list order wins.
                        if (!Cmn.IsEmpty(apply))
                        {
                            if (first)
                                sb.Append("\t\tif(");
                            else
                                sb.Append("\t\telse if(");
                            first = false;
                            string[] tokens = apply.Split(',');
                            for (int i = 0; i < tokens.Length; i++)
                            {
                                string pageName = tokens[i];
                                // These characters are refused because the page name is placed
                                // inside a string literal in the generated code.
                                if (pageName.IndexOfAny(new char[] { '"', '\\', '\r', '\n' }) != -1)
                                    throw new BaseException("Invalid page name in pagesAppliedTo");
                                // A trailing slash means a prefix match, otherwise an exact match:
                                // "shop/,about" becomes if(vn.StartsWith("shop/") ||
                                // vn.CompareTo("about")== 0).
                                if (pageName.EndsWith("/"))
                                    sb.Append("vn.StartsWith(\"").Append(pageName).Append("\")");
                                else
                                    sb.Append("vn.CompareTo(\"").Append(pageName).Append("\")== 0");
                                if (i < tokens.Length - 1)
                                {
                                    sb.Append(" || ");
                                }
                            }
                            sb.AppendLine(")");
                            string menuId = Convert.ToString(menu.get("id")).Replace(" ", "");
                            // The id is written as a variable name, so after spaces are removed it
                            // must be a plain identifier such as "SideMenu2".
                            if (!s_menuId.IsMatch(menuId))
                                throw new BaseException("Invalid menu id in updateMenuForEditing");
                            sb.Append("\t\t\tmainMenu = ");
                            sb.Append(menuId).AppendLine(";");
                        }
                    }
                    // No line break follows the end marker; the copied text after the old region
                    // continues from lastIndex.
                    sb.Append("\t\t//End page menu check area");
                }
                MatchCollection matches = s_menu.Matches(oldScript);
                // The file is rewritten only when at least one menu block exists.
                if (matches.Count > 0)
                {
                    IBizObj menu = menus[0];
                    int topMenuMixIndex = matches[0].Index;
                    // The end point is just past the last block and one following line break;
                    // everything from there is appended unchanged at the end.
                    int endBlockIndex = skipLineBreak(oldScript, matches[matches.Count - 1].Index + matches[matches.Count - 1].Length);
                    // Copies from lastIndex to the first block, which assumes any check region
                    // lies before the first menu block.
                    sb.Append(oldScript.Substring(lastIndex, topMenuMixIndex - lastIndex));
                    int i = 0;
                    int j = 0;
                    foreach (object e in menus)
                    {
                        // The nth menu takes the place of the nth old block, and the text between
                        // old blocks is kept. Menus beyond the old block count get no gap text.
                        // Old blocks beyond the menu count are dropped, since the tail is copied
                        // from after the last block.
                        if (j > 0 && j < matches.Count)
                        {
                            int gapStart = skipLineBreak(oldScript, matches[j - 1].Index + matches[j - 1].Length);
                            if (gapStart < matches[j].Index)
                                sb.Append(oldScript.Substring(gapStart, matches[j].Index - gapStart));
                        }
                        j++;
                        menu = (IBizObj)e;
                        Stack<IBizObj> recGuard = new Stack<IBizObj>();
                        StringBuilder menuSb = new StringBuilder();
                        string menuName = (string)menu.get("id");
                        if (menuName == null)
                            throw new BaseException("Unexpected null for menuName in updateMenuForEditing");
                        // The id without spaces is also written back to the menu.
                        menu.put("id", menuName = menuName.Replace(" ", ""));
                        string tag = generateMenuStartTag(app, menu);
                        menuSb.Append(tag);
                        IBizObjList menuItems = (IBizObjList)menu.get("menuItems");
                        // The items are emitted in row sequence, the order processMenuItem
                        // assigned.
                        menuItems = menuItems.getIndex("row");
                        for (i = 0; i < menuItems.numElements; i++)
                        {
                            IBizObj menuItem = menuItems[i];
                            IMenuItemBuilder builder = getMenuItemBuilder(app, (string)menuItem.get("tagName"));
                            bool hasChildren = false;

                            // When the next item is deeper, this item has children: its closing
                            // tag is postponed by pushing it, and the builder is told hasChildren.
                            if (i < menuItems.numElements - 1 && (int)(menuItems[i + 1].get("depth")) > (int)(menuItem.get("depth")))
                            {
                                hasChildren = true;
                                recGuard.Push(menuItem);
                            }

                            tag = builder.getMenuItemFromBizObj(app, menuItem, hasChildren);
                            menuSb.Append(tag);

                            // When the next item is shallower, open items are popped and closed
                            // until one no deeper than the next item is closed. E.g. depths A0,
                            // B1, C2, D0: at C the stack holds A and B, so B is closed (1 > 0, so
                            // continue), then A is closed (0 > 0 is false, so stop).
                            if (i < menuItems.numElements - 1 && (int)(menuItems[i + 1].get("depth")) < (int)(menuItem.get("depth")))
                            {
                                int lastPopedElmDepth = 0;
                                do
                                {
                                    IBizObj menuItem2 = recGuard.Pop();
                                    lastPopedElmDepth = (int)(menuItem2.get("depth"));
                                    // Indents the close tag with depth+1 units of three spaces.
                                    Cmn.padBuffer(menuSb, "   ", ((int)menuItem2.get("depth") + 1));
                                    menuSb.Append("</").Append(menuItem2.get("tagName")).AppendLine(">");
                                }
                                while (recGuard.Count > 0 && lastPopedElmDepth > (int)(menuItems[i + 1].get("depth")));
                            }
                        }
                        // Closes items still open after the last one.
                        while (recGuard.Count != 0)
                        {
                            IBizObj menuItem2 = recGuard.Pop();
                            Cmn.padBuffer(menuSb, "   ", ((int)menuItem2.get("depth") + 1));
                            menuSb.Append("</").Append(menuItem2.get("tagName")).AppendLine(">");
                        }
                        menuSb.Append("</").Append(menu.get("tagName")).AppendLine(">");
                        // Reverses the &amp; escaping applied when the block was loaded.
                        sb.Append(menuSb.Replace("&amp;", "&"));
                    }

                    sb.Append(oldScript.Substring(endBlockIndex));

                    System.IO.File.WriteAllText(localPath, sb.ToString());
                }

            }
        }
        static string s_cmpSettingsStartoff = "$CmpSetting(sitePath)$/";
        static Regex s_menu = new Regex(@"<saj:Menu\s+[^>]+>.*?</saj:Menu>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the text between the markers. updateMenuForEditing writes the same marker
        /// text, so a saved file can be read again.
        /// </summary>
        static Regex s_menuCheckCode = new Regex("//Page menu check area(.+?)//End page menu check area", RegexOptions.Singleline);
        /// <summary>
        /// Matches a generated branch such as if(vn.CompareTo("home")== 0 ||
        /// vn.StartsWith("shop/")) mainMenu = SideMenu; capturing every page name in group 1 and
        /// the id in group 2.
        /// </summary>
        static Regex s_ifBlocks = new Regex(@"if\((?:vn.(?:CompareTo|StartsWith)\(""([^""]+)""\).*?(?:\|\|)?\s*)+\)\s*mainMenu = ([^;]+);");
        static Regex s_menuId = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");
        /// <summary>
        /// Moves past one line break (\r\n, \r or \n) at index, e.g. from the \r of
        /// "&lt;/saj:Menu&gt;\r\nX" to X. A index at or past the end is returned unchanged.
        /// </summary>
        private static int skipLineBreak(string s, int index)
        {
            if (index < s.Length && s[index] == '\r')
                index++;
            if (index < s.Length && s[index] == '\n')
                index++;
            return index;
        }
        /// <summary>
        /// Generates the start of the menu tag including all attributes with non-empty values.
        /// </summary>
        /// <param name="app">Application object</param>
        /// <param name="menu">The menu biz object</param>
        /// <returns>The start tag text</returns>
        protected string generateMenuStartTag(IApplication app, IBizObj menu)
        {
            // Unknown attributes come first, then set fields whose XmlOut decorator is "attrib"
            // (case-insensitive). Empty values are omitted, and each attribute ends with a space
            // before ">".
            StringBuilder sb = new StringBuilder();
            sb.Append("<").Append(menu.get("tagName")).Append(" ");
            // Print the unknown attributes
            FlexiMap unk = (FlexiMap)menu.get("unknownAttributes");
            foreach (DictionaryEntry entr in unk)
                if (!Cmn.IsEmpty(entr.Value))
                    sb.Append(entr.Key).Append("=\"").Append(entr.Value).Append("\" ");
            // Print the known attributes
            foreach (IBizObjField field in menu.type.FieldList)
            {
                if (menu.isFieldSet(field.Name))
                {
                    IDecorator dec = (IDecorator)field.Decorators["XmlOut"];
                    if (dec != null && String.Compare(dec.Value, "attrib", true) == 0)
                    {
                        object val = menu.get(field.Name);
                        if (!Cmn.IsEmpty(val))
                            sb.Append(field.Name).Append("=\"").Append(menu.get(field.Name)).Append("\" ");
                    }
                }
            }
            sb.AppendLine(">");
            return sb.ToString();
        }
        /// <summary>
        /// Retrieves the details editor template of the given menu item
        /// </summary>
        /// <param name="app">Application object</param>
        /// <param name="context">The bizrule context</param>
        /// <param name="menuItem">The menu item biz object to retrieve from</param>
        /// <param name="editPriv">Current page edit privilege</param>
        /// <returns>Script text for the details editor control</returns>
        public string getMenuItemDetailsEditorTemplate(IApplication app, IRuleContext context, IBizObj menuItem, Privileges editPriv, string parentBPIds, string pageName)
        {
            // A null item gives an empty string.
            return menuItem == null ? "" : (string)(menuItem.get("detailsEditor"));
        }
        /// <summary>
        /// Retrieves the valid menu item types
        /// </summary>
        /// <param name="app">Application object</param>
        /// <param name="context">bizrule context</param>
        /// <returns>the menu item type list</returns>
        public IBizObjList getMenuItemTypes(IApplication app, IRuleContext context)
        {
            // Adds one option per registered builder: the id is the builder's nickname and the
            // name its MenuItemType, read from a new builder instance for each entry.
            IBizObjList menuItemTypes = app.bizObjMgr.createList("StrOptionListOption");
            IClassFactory builderFactory = app.factories["MenuItemBuilders"];
            foreach (DictionaryEntry entr in builderFactory.entries)
            {
                IBizObj bizObj = menuItemTypes.insertNew();
                string nickName = ((DotNetClassInfo)(entr.Value)).nickName;
                bizObj.put("id", nickName);
                IMenuItemBuilder builder = (IMenuItemBuilder)builderFactory.createFromNickName(nickName);
                bizObj.put("name", builder.MenuItemType);
            }
            return menuItemTypes;
        }
    }
}
