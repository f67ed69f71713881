using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Xml;
using Swaf.Container;

using Alronia;

namespace PageEditing
{
    public class CssPageEditBizRules : BaseBizRules
    {
        /// <summary>
        /// gets the list of skin ids in the current theme that allow sal
        /// </summary>
        /// <param name="app">The app object</param>
        /// <param name="context">The rule context</param>
        /// <returns>List of SalSkin biz objects</returns>
        public IBizObjList getSkinIdsForSalFromCurrentTheme(IApplication app, IRuleContext context)
        {
            string themeName = (string)ActiveCompany["settings.themeName"];
            IResults res = context.RuleGroup.execute(context, "getSkinIdsForSalFromTheme", themeName);
            return res.CallResults as IBizObjList;
        }

        /// <summary>
        /// gets the skins for the given theme that allow sal
        /// </summary>
        /// <param name="app">The app object</param>
        /// <param name="context">The rule context</param>
        /// <param name="themeName">The theme to check</param>
        /// <returns>List of SalSkin biz objects</returns>
        public IBizObjList getSkinIdsForSalFromTheme(IApplication app, IRuleContext context, string themeName)
        {           
            IBizObjList ret = app.bizObjMgr.createList("SalSkin");
            string baseDir = app.resMgr.resolve("$ConfigParam1$");
            string skinPath = Cmn.pathCombine(baseDir, "App_Themes", themeName, "ArticleBoxSkins.skin");

            // Resolved paths can come back as a file URL, and File.Exists needs a plain path, so
            // the first seven characters of the prefix are cut off here.
            if (skinPath.StartsWith("file:\\\\", StringComparison.CurrentCultureIgnoreCase))
                skinPath = skinPath.Substring(7);

            // always add an empty item for the default
            IBizObj newObj = ret.insertNew();
            // The empty name always comes first, so the list is never empty and picking it means
            // using the default skin.
            newObj.put("name", "");

            // If the theme has no skin file, only the empty default item is returned, and no error
            // is raised.
            if (System.IO.File.Exists(skinPath))
            {
                string fileContents = System.IO.File.ReadAllText(skinPath);
                // Each DivLayers tag that carries a SkinID adds one entry, in file order.
                // Duplicate ids are kept as they are.
                MatchCollection matches = s_skinRegex.Matches(fileContents);

                foreach (Match match in matches)
                {
                    IBizObj bo = ret.insertNew();
                    bo.put("name", match.Groups[1].Value);
                }
            }

            return ret;
        }

        /// <summary>
        /// gets the list of image cache image adjustments for the default company cache
        /// </summary>
        /// <param name="app">The app object</param>
        /// <param name="context">The rule context</param>
        /// <returns>List of ImageSize biz objects</returns>
        public IBizObjList getImageSizesForSal(IApplication app, IRuleContext context)
        {
            IBizObjList ret = null;

            IResults detailsRes = app.ruleMgr.execute("getImageCacheDetails", ActiveCompany["settings.defaultMediaCatalogName"], true);
            IBizObj details = detailsRes.CallResults as IBizObj;

            // Only the first scaling's adjustments are used. If there are no details or no such
            // list, null is returned and no default item is added.
            if (details != null)
                ret = details["scalings.[0].adjustments"] as IBizObjList;

            if (ret != null)
            {
                // always add an empty item for the default
                IBizObj newObj = ret.insertNew();
                // This adds the default entry to the list taken from the cache details, rather
                // than to a copy.
                newObj.put("name", "");
            }

            return ret;
        }

        /// <summary>
        /// Singleline lets the lazy match run across line breaks inside one tag. The id must be
        /// double-quoted and the tag must end with "/&gt;".
        /// </summary>
        protected Regex s_skinRegex = new Regex("<swf:DivLayers.*?SkinID=\"([^\"]+)\"/>", RegexOptions.Singleline);
    }
}
