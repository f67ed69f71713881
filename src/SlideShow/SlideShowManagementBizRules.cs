using Articles;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SlideShow
{
    /// <summary>
    /// This class is the alronia business rules used to manage slide show articles in the content management browser
    /// user interface.
    /// </summary>
    public class SlideShowManagementBizRules : Alronia.BaseBizRules
    {
        /// <summary>
        /// This method gets the SlideShow articles of the 
        /// SlideShow
        /// tree, filtered by the application's slide show categories and tops filter.
        /// </summary>
        /// <param name="app">This is a copy of the current application to use.</param>
        /// <param name="context">This is a copy of the rule execution context.</param>
        /// <returns>Returns a list of article info objects of SlideShow Articles.</returns>
        public IBizObjList getSlideShows(Swaf.IApplication app, IRuleContext context)
        {
            // Lists every slide show article of the "SlideShow" tree, the tree root included, with
            // full details; the list is narrowed by the "slideShowCategoriesAndTopsFilter"
            // application value passed as an extra argument to "getArticles".
            Articles.ArticleListOptions options = new Articles.ArticleListOptions();
            options.BizObjType = "SlideShow";
            options.Details = Swaf.DetailLevel.fullDetails;
            options.ObjectTreeName = "SlideShow";
            options.IsPaging = true;
            options.EntireTree = true;
            options.IncludeSelf = true;

            Swaf.IResults results = context.RuleGroup.execute(context, "getArticles", options, app.appData.get("slideShowCategoriesAndTopsFilter"));

            // Null when the "getArticles" call result is not a list.
            IBizObjList result = results.CallResults as IBizObjList;

            return result;
        }

        /// <summary>
        /// Returns at most 25 id/title rows for category articles of the active company's
        /// "SlideShow" tree that match the search string.
        /// </summary>
        public IBizObjList searchCompanySlideShowCategoriesForParent(Swaf.IApplication app, IRuleContext context, string searchString)
        {
            FlexiMap namedValues = new FlexiMap();

            namedValues.put("companyId", Alronia.BaseBizRules.ActiveCompanyId);
            namedValues.put("suggestedDisplayType", "-Category");
            namedValues.put("search", searchString);
            namedValues.put("stripLeading", true);
            namedValues.put("treeName", "SlideShow");
            namedValues.put("_maxRows", 25);

            IBizObjList results = app.appData.get("DA.Articles.SearchForCompanyArticleIdTitle", namedValues) as IBizObjList;

            return results;
        }

        /// <summary>
        /// Loads a slide show article and lifts the settings stored in its body's leading info div
        /// back into fields, so editors see only the HTML after the div.
        /// </summary>
        public IBizObj getSlideShowDetails(Swaf.IApplication app, IRuleContext context, Swaf.BGuid.Guid id, bool stripLeading)
        {
            ArticleDetailOptions options = new ArticleDetailOptions();

            options.ArticleId = id;
            options.IncludeTranslations = false;
            options.StripLeading = stripLeading;
            options.Details = Swaf.DetailLevel.fullDetails;
            options.BaseArticleType = "SlideShow";
            options.BizObjType = "SlideShow";
            options.IncrementCount = false;

            Swaf.IResults results = context.RuleGroup.execute(context, "getArticleDetailsFromInfo", options);
            IBizObj result = results.CallResults as IBizObj;

            // Categories are left alone because updateSlideShow never writes an info div into
            // them.
            if (result != null && !"-Category".Equals(result.get("suggestedDisplayType")))
            {
                string body = (string)result.get("body");
                Match match = s_slideShowBodyRegEx.Match(body);

                if (match.Success)
                {
                    string infoParams = match.Groups["infoParams"].Value;
                    MatchCollection paramMatches = s_infoParamsRegEx.Matches(infoParams);

                    // Attribute names that are not fields of the object are skipped; values are
                    // HTML-decoded to undo the attribute encoding done in updateSlideShow.
                    foreach (Match paramMatch in paramMatches)
                        if (result.canUseField(paramMatch.Groups["name"].Value))
                            result.putValidated(paramMatch.Groups["name"].Value, HttpUtility.HtmlDecode(paramMatch.Groups["val"].Value));

                    // Drops everything up to the end of the first info div. For example, "<div
                    // class='syrorel-slideshow-info' speed=\"5\"></div><p>x</p>" leaves
                    // "<p>x</p>".
                    body = body.Substring(match.Index + match.Length);
                    result.put("body", body);
                }
            }

            return result;
        }

        /// <summary>
        /// Counterpart of getSlideShowDetails: fields whose "useInUI" decorator is true are written
        /// as attributes of an empty div placed in front of the body, and the article is then
        /// saved.
        /// </summary>
        public void updateSlideShow(Swaf.IApplication app, IRuleContext context, IBizObj slideShow)
        {
            if (slideShow != null && !"-Category".Equals(slideShow.get("suggestedDisplayType")))
            {
                string body = (string)slideShow.get("body");
                StringBuilder builder = new StringBuilder("<div class='syrorel-slideshow-info'");

                // get all the fields marked useInUI and put them in the div start tag
                // that way, the only body element will be the raw html that artice management shows
                foreach (IBizObjField field in slideShow.type.FieldList)
                {
                    IDecorator decorator = (IDecorator)field.Decorators["useInUI"];
                    if (decorator != null && Cmn.IsTrue(decorator.Value))
                    {
                        // The encoding keeps quotes in a value from ending the attribute early;
                        // s_infoParamsRegEx reads values only up to the first double quote.
                        builder.AppendFormat(" {0}=\"{1}\"", field.Name, HttpUtility.HtmlAttributeEncode(Convert.ToString(slideShow.get(field.Name))));
                    }
                }

                builder.Append("></div>");
                builder.Append(body);

                slideShow.put("body", builder.ToString());
            }

            // The save runs for categories as well, just without an info div.
            Swaf.IResults results = context.RuleGroup.execute(context, "updateArticle", slideShow);
            object journalCalls = results.ExceptionInfo;
            if (journalCalls is Exception)
                throw (Exception)journalCalls;
        }

        public void deleteSlideShow(Swaf.IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
        {
            Swaf.IResults results = context.RuleGroup.execute(context, "deleteArticle", id);
        }

        /// <summary>
        /// The slides of a slide show: its child articles in the "SlideShow" tree, in the order of
        /// their "pos~!" titles, each turned by its slide type into the type and fields its body
        /// holds.
        /// </summary>
        public IBizObjList getSlideShowSlides(Swaf.IApplication app, IRuleContext context, object pid)
        {
            Articles.ArticleListOptions options = new Articles.ArticleListOptions();
            options.ParentId = pid;
            options.BizObjType = "SimpleImageSlideShowSlide";
            options.Details = Swaf.DetailLevel.fullDetails;
            options.ObjectTreeName = "SlideShow";

            IBizObjList slides = context.RuleGroup.execute(context, "getArticles", options, null).CallResults as IBizObjList;
            if (slides != null)
                foreach (IBizObj slide in slides)
                    slideType(app, slide).getProperties(slide);
            return slides;
        }

        /// <summary>Writes the slide's fields and layers into its body (see getSlideShowSlides) and saves it.</summary>
        public void updateSlideShowSlide(Swaf.IApplication app, IRuleContext context, IBizObj slide)
        {
            slideType(app, slide).setProperties(slide);
            Swaf.IResults results = context.RuleGroup.execute(context, "updateArticle", slide);
        }

        public void deleteSlideShowSlide(Swaf.IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
        {
            Swaf.IResults results = context.RuleGroup.execute(context, "deleteArticle", id);
        }

        private static BaseSlideType slideType(Swaf.IApplication app, IBizObj slide)
        {
            return (BaseSlideType)app.factories["SlideShowSlideTypes"].createFromNickName(slide.type.Name);
        }

        /// <summary>
        /// Only non-category slide shows get the detail editor; for categories this returns an
        /// empty string.
        /// </summary>
        public string getSlideShowDetailEditorTemplate(
            Swaf.IApplication app,
            IRuleContext context,
            IBizObj bizObj,
            Privileges editPriv,
            string parentBPIds,
            string pageName)
        {
            string result = "";

            if (bizObj != null && !"-Category".Equals(bizObj.get("suggestedDisplayType")))
                result = "SlideShow.Gui.AspNet.SlideShowDetailsRWDisplay";

            return result;
        }

        /// <summary>
        /// Must stay in step with the tag that updateSlideShow builds, including the single-quoted
        /// class value and the empty div.
        /// </summary>
        private static Regex s_slideShowBodyRegEx = new Regex(@"<div class='syrorel-slideshow-info'(?'infoParams'[^>]*)></div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Reads name="value" pairs. A name must be made only of word characters, and a value must
        /// not contain a raw double quote.
        /// </summary>
        private static Regex s_infoParamsRegEx = new Regex(@"\s+(?'name'\w+)=""(?'val'[^""]*)""");
    }
}
