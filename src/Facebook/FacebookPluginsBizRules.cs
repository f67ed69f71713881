/*
 * Builds the options that drive a Facebook like button and Open Graph meta tags for an article,
 * product or contact page. getFacebookLikeitOptions first asks shouldShowLikeButton, which runs
 * the getFacebookOptionsForBizObj rule for the article and then for an associated object and falls
 * back to a per-type company setting. It then fills the title, image, href, layout and Open Graph
 * type, taking the type from the categories or from the getDefaultOpenGraphCategoryName rule. The
 * remaining rules add a "facebook" text column to the company settings fields and save a
 * per-object like option by trying an update before an insert.
 */
using System;
using Alronia;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace Facebook
{
    public class FacebookPluginsBizRules : BaseBizRules
    {
        /// <summary>
        /// Determine if likeit for this page
        /// </summary>
        public IBizObj getFacebookLikeitOptions(IApplication app, IRuleContext context, IBizObj article, IBizObj associated, IBizObjList categories, string optionType)
        {
            IBizObj fbOptions = null;
            string type = "article";
            IResults results = null;

            // With no article nothing is built, and the else branch returns fbOptions while it is
            // still null.
            if (article != null)
            {
                // If always include meta tags is true, we need this set for every page
                bool forceIt = Cmn.IsTrue(ActiveCompany["settings.facebook.alwaysIncludeMetaTags"]);

                // Now we see if the page should even show the like button
                int bizObjWithFBSetting;
                object bizObjId;
                // The out values hold the last nonzero per-object setting and the key of the
                // object that has it; both stay 0 and null when neither the article nor the
                // associated object has a nonzero setting.
                bool showLikeButton = shouldShowLikeButton(context, article, associated, optionType, out bizObjWithFBSetting, out bizObjId);

                // A company-wide alwaysIncludeMetaTags setting keeps the options object, so the
                // meta tags are still emitted, even when the button is hidden; in that case "show"
                // carries false.
                if (!forceIt && !showLikeButton)
                    return null;

                fbOptions = app.bizObjMgr.create("FacebookLikitOptions");
                fbOptions["show"] = showLikeButton;
                fbOptions["bizObjId"] = bizObjId;
                fbOptions["bizObjShowOption"] = bizObjWithFBSetting;

                // Open graph meta tags...
                fbOptions["tags.title"] = article["title"];

                // The image tag is added only when the article has a primary picture; otherwise
                // tags.image stays unset.
                if (!Cmn.IsEmpty(article["primaryPicture.name"]))
                {
                    string cacheName = null;

                    // The cache folder is fixed to the Medium size.
                    cacheName = "Medium/";

                    // Paths are repeated to aid in debugging, if needed...
                    string template = app.resMgr.resolve("http://$PrimarySiteUrl$/$mediaCacheName$/" + cacheName +
                        "$primaryPicture.name$",
                        new NameAddressSupportDictionaryWrapper(article));

                    // This trims a trailing ".image" of six characters, ignoring case, so
                    // ".../Medium/photo.jpg.image" becomes ".../Medium/photo.jpg".
                    if (template.EndsWith(".image", StringComparison.CurrentCultureIgnoreCase))
                        template = template.Substring(0, template.Length - 6);

                    fbOptions["tags.image"] = template;
                }

                // Get other values...
                fbOptions["ref"] = app.sessionId;
                // bizObjId is reassigned to the article's key here, replacing the value from
                // shouldShowLikeButton, which could have been the associated object's key or null.
                fbOptions["bizObjId"] = article.KeyValue;
                fbOptions["bizObjShowOption"] = bizObjWithFBSetting;
                fbOptions["layout"] = "standard";

                // When optionType is empty, href, tags.url and showFaces stay unset, and the Open
                // Graph type falls back to "article".
                if (!Cmn.IsEmpty(optionType))
                {
                    // Passing false to string.Compare makes the match case-sensitive, so "Product"
                    // lands in the article branch.
                    if (string.Compare(optionType, "product", false) == 0)
                    {
                        fbOptions["href"] = string.Format("http://{1}/Products/{0}.aspx", article["uniqueId"], app.resMgr.getMacro("PrimarySiteUrl"));
                        type = "product";
                    }
                    else if (string.Compare(optionType, "contact", false) == 0)
                    {
                        fbOptions["href"] = string.Format("http://{1}/Contact/{0}.aspx", article["uniqueId"], app.resMgr.getMacro("PrimarySiteUrl"));
                        type = "company";
                    }
                    else
                    {
                        fbOptions["href"] = string.Format("http://{1}/Articles/{0}.aspx", article["uniqueId"], app.resMgr.getMacro("PrimarySiteUrl"));
                        type = "article";
                    }

                    // The setting key is built from the option type, for example
                    // "settings.facebook.product.likeStyle".
                    string likeStyle = (string)ActiveCompany["settings.facebook." + optionType + ".likeStyle"];

                    // "standardNoPic" and "standard" keep the standard layout and only choose
                    // whether faces show; any other style switches to "button_count" and leaves
                    // showFaces unset.
                    if (likeStyle.CompareTo("standardNoPic") == 0)
                        fbOptions["showFaces"] = false;
                    else if (likeStyle.CompareTo("standard") == 0)
                        fbOptions["showFaces"] = true;
                    else
                        fbOptions["layout"] = "button_count";

                    fbOptions["tags.url"] = fbOptions["href"];
                }

                string mainType = null;

                // The loop stops at the first category for which Cmn.IsEmpty reports a non-empty
                // openGraphName, with mainType passed by ref to receive the value.
                if ((categories != null) && (categories.numElements > 0))   // Allowed to be null...
                {
                    foreach (IBizObj category in categories)
                        if (!Cmn.IsEmpty(category["openGraphName"], ref mainType))
                            break;

                    // When no category names an Open Graph type, a rule is asked for a default
                    // based on the first category's id.
                    if (mainType == null)
                    {
                        results = context.RuleGroup.execute(context, "getDefaultOpenGraphCategoryName", categories[0]["id"]);
                        Cmn.IsEmpty(results.CallResults, ref mainType);
                    }
                }

                // The page type chosen above ("article", "product" or "company") is the last
                // fallback.
                if (Cmn.IsEmpty(mainType))
                    mainType = type;

                fbOptions["tags.type"] = mainType;
                return fbOptions;
            }
            else
                return fbOptions;
        }

        /// <summary>
        /// The article's options are checked first and the associated object's second: -1 at either
        /// returns false at once, and 1 at either marks the button as shown. When neither gives 1,
        /// the company's "settings.facebook.&lt;optionType&gt;.showLike" decides. For example,
        /// article 0, no associated object and company false gives false, while company true gives
        /// true. A stored value other than -1, 0 or 1 on the last options fetched skips the company
        /// check and yields true.
        /// </summary>
        protected bool shouldShowLikeButton(IRuleContext context, IBizObj article, IBizObj associated, string optionType, out int bizObjSetting, out object bizObjId)
        {
            bool showLikeButton = false;
            bizObjSetting = 0;
            bizObjId = null;

            // The article is looked up by its "id" field, while the associated object is looked up
            // by its KeyValue.
            IResults results = context.RuleGroup.execute(context, "getFacebookOptionsForBizObj", article["id"]);

            IBizObj fbOptions = results.CallResults as IBizObj;
            int showLikeButtonSetting;

            if (fbOptions != null)
            {
                // Convert.ToInt32 turns a null field into 0, so a missing value counts as not set.
                showLikeButtonSetting = Convert.ToInt32(fbOptions["showLikeButton"]);

                if (showLikeButtonSetting != 0)
                {
                    bizObjSetting = showLikeButtonSetting;
                    bizObjId = article.KeyValue;
                }

                if (showLikeButtonSetting == -1)  // Explicitly hide
                    return false;

                if (showLikeButtonSetting == 1)   // Explicitly show
                    showLikeButton = true;
            }

            if (associated != null)
            {
                results = context.RuleGroup.execute(context, "getFacebookOptionsForBizObj", associated.KeyValue);
                fbOptions = results.CallResults as IBizObj;

                if (fbOptions != null)
                {
                    showLikeButtonSetting = Convert.ToInt32(fbOptions["showLikeButton"]);

                    if (showLikeButtonSetting != 0)
                    {
                        bizObjSetting = showLikeButtonSetting;
                        // A nonzero setting on the associated object overrides the article's out
                        // values.
                        bizObjId = associated.KeyValue;
                    }

                    if ((fbOptions != null) && (Convert.ToInt32(fbOptions["showLikeButton"]) == -1))  // Explicitly hide
                        return false;

                    if (showLikeButtonSetting == 1)   // Explicitly show
                        showLikeButton = true;
                }
            }

            // If not explicitly set either way, use Company level setting...
            if (!showLikeButton)
            {
                bool companyShowLikeIt = Cmn.IsTrue(ActiveCompany["settings.facebook." + optionType + ".showLike"]);

                if ((fbOptions == null || Convert.ToInt32(fbOptions["showLikeButton"]) == 0) && !companyShowLikeIt)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The result is cast with "as", so anything from the data call that is not an IBizObj
        /// comes back as null.
        /// </summary>
        public IBizObj getFacebookOptionsForBizObj(IApplication app, IRuleContext context, Guid bizObjId)
        {
            FlexiMap macros = new FlexiMap();
            macros["bizObjId"] = bizObjId;

            IBizObj fbLikeOption = app.appData["DA.Facebook.GetFacebookOptionsForBizObj", macros] as IBizObj;

            return fbLikeOption;
        }

        /// <summary>
        /// Adds the company's Facebook settings to the company settings columns: one column holding
        /// the settings object (app id, meta tags, like options per type) as its XML.
        /// </summary>
        public IBizObjList getFacebookCompanySettingsDbFields(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            IBizObjList fields = resultValue as IBizObjList;
            // insertNew adds the row to the incoming list itself, so the same list is returned
            // with one more column.
            IBizObj fld = fields.insertNew();
            fld.put("dbName", "facebook");
            fld.put("bizObjName", "facebook");
            fld.put("aliasName", "facebook");
            fld.put("dbType", "Text");
            return fields;
        }

        public void updateBizObjFacebookLikeOption(IApplication app, IRuleContext context, IBizObj option)
        {
            // An update that affects zero rows means no option row exists yet for the object, so
            // the option is inserted instead.
            int nOpt = (int)app.appData["DA.Facebook.UpdateBizObjFacebookLikeOption", option];

            if (nOpt == 0)
                nOpt = (int)app.appData["DA.Facebook.AddBizObjFacebookLikeOption", option];
        }
    }
}
