using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Logging;
using static Swaf.Gui.AspNet2.ServerControlLocalizer;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Facilitates the setup of the localization system.
    /// </summary>
    public class BaseLocalizationBizRules : BaseBizRule
    {
        /// <summary>
        /// Gets default 'Local' text list.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="context">The context.</param>
        /// <param name="noOp">The no op.</param>
        /// <returns></returns>
        public IBizObjList loadStartupLocalText(IApplication app, IRuleContext context, string noOp)
        {
            try
            {
                IBizObjList bizObjList = App.bizObjMgr.createList("LocalString");
                // Leaving the list empty means take what ever the browser gives as its languge preference setting.
                // This technique handels the cold start scenario
                return bizObjList;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Calculates the list of languages supported by this application.
        /// Note: this is done this way, cause if we rely on calling the database at 
        /// app start up (before we know the browsers language preference), we run the 
        /// risk of having someone give us 'en' but we support 'en-US' and are unable to 
        /// then match this code given.
        /// </summary>
        /// <returns></returns>
        public IBizObjList getCultureList(IApplication app, IRuleContext context, string appId)
        {
            try
            {
                FlexiMap fm = new FlexiMap();
                if (string.IsNullOrEmpty(appId))
                    appId = app.resMgr.getMacro("ApplicationId");

                fm.put("defaultBrowserLangCode", appId);
                return (IBizObjList)app.appData.get("Data.Localization.GetAppLanguageAvail", fm);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public void setCurrentCulture(IApplication app, IRuleContext context, string culture)
        {
        }

        static bool s_setupState = false;
        static bool s_shouldShowCultureSelection = true;
        static bool s_shouldPrefixCultureName = false;

        public bool shouldShowCultureSelection(IApplication app, IRuleContext context)
        {
            if (s_setupState == false)
            {
                bool.TryParse(app.resMgr.getMacro("ShouldShowCultureSelection"), out s_shouldShowCultureSelection);
                bool.TryParse(app.resMgr.getMacro("PrefixControlTextWithCultureNameOnTrackingInsert"), out s_shouldPrefixCultureName);
                s_setupState = true;
            }
            return s_shouldShowCultureSelection;
        }

        public IBizObjList getApplicationPages(IApplication app, IRuleContext context, object dummy)
        {
            try
            {
                IBizObjList bizObjList = App.bizObjMgr.createList("PageInfo");
                app.appData["ApplicationPages"] = bizObjList;
                return bizObjList;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Adds the application pages.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="context">The context.</param>
        /// <param name="pageControlLocalizations">The page control localizations.</param>
        ///            
        /// Basic Database Data Insert Strategy:
        /// ------------------------------------
        /// Step 0.
        ///   Assume that there is only one application that we are dealing with
        ///   (a more robust version would look AT THE APP level)
        ///   
        /// Step 1.
        /// Maintain a list of application pages that exist and see if any of the 
        /// IUILocalizeEvent(s) come from pages that are not in that list. Ones that 
        /// are not in the list should have an insert done for them and loaded into the list.
        /// 
        /// Step 2.
        /// Once all the pages are established for this app, process the control information records 
        /// for each page.
        /// 
        /// - Check for the presence of a UI element (we only add values when IUILocalizeEvent indicates 
        ///   that the control was NOT localizable)
        /// - create a UI element property record
        /// - create a UI element (if UI element does not already exist)
        /// - create a page UI element link (if page link does not already exist)
        /// 
        public void addApplicationPage(IApplication app, IRuleContext context, Dictionary<string, List<LocalizeAttemptInfo>> pageControlLocalizations)
        {
            System.Collections.Generic.List<System.Exception> exceptions = new System.Collections.Generic.List<System.Exception>();
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<LocalizeAttemptInfo>> page in pageControlLocalizations)
            {
                try
                {
                    string[] parts = page.Key.Split('.');
                    string pageName = parts[parts.Length - 1];
                    string pageShortPath = string.Format("{0}.aspx", pageName);
                    // This is the FlexiMap that will become appParam to the insert methods
                    FlexiMap fm = new FlexiMap();
                    fm["APP_SHORT_NAME"] = BaseBizRule.App.resMgr.getMacro("ApplicationId");
                    fm["APPLICATION_PAGE_ID"] = 0;
                    fm["APPLICATION_PAGE_NAME"] = pageName;
                    fm["APPLICATION_PAGE_PATH"] = pageShortPath;
                    fm["APPLICATION_PAGE_SENSITIVE_IND"] = "Y";
                    fm["APP_PAGE_ENTRY_POINT_IND"] = "N";
                    fm["APP_PAGE_PRINTER_FRIENDLY_IND"] = "N";
                    fm["CREATED_DTTM"] = System.DateTime.Now;
                    app.appData.put("Data.Localization.InsertApplicationPage", fm);
                    foreach (LocalizeAttemptInfo attempt in page.Value)
                    {
                        try
                        {
                            if (!attempt.LocalizeSuccessful)
                            {
                                String strDefaultValue = (attempt.DefaultValue == null) ? "" : attempt.DefaultValue;
                                if (s_shouldPrefixCultureName)
                                    strDefaultValue = string.Format("{0}{1}", attempt.CultureName, strDefaultValue);
                                fm["UI_ELEMENT_ID"] = 0;  // Set = 0 so the rule depenency begins
                                fm["UI_ELEMENT_TYPE_CODE"] = "L";
                                fm["UI_ELEMENT_NAME"] = attempt.ControlId;
                                fm["UI_ELEMENT_DESCRIPTION"] = strDefaultValue;
                                app.appData.put("Data.Localization.InsertUIElement", fm);

                                // Note: The localization system is smart enough to only add UIElements for Labels (for now)
                                // but just to be safe we check we really got a UI_ELEMENT_ID afterwards
                                Object uiElementId = fm["UI_ELEMENT_ID"];
                                if ((uiElementId is Int32) || (uiElementId is Int16))
                                    app.appData.put("Data.Localization.InsertPageUIElement", fm);

                                if ((uiElementId is Int32) || (uiElementId is Int16))
                                {
                                    fm["UI_ELEMENT_PROPERTY_NAME"] = attempt.ControlPropertyName;
                                    fm["UI_ELEMENT_PROPERTY_DESCRIPTION"] = strDefaultValue;
                                    app.appData.put("Data.Localization.InsertUIElementProperty", fm);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(ex);
                        }
                    } // rof - localization attempts
                } // end of try for page level processing
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
        }

    }
}
