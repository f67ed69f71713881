/*
 * Base page for the web views. Before init it resets per-request show counts, redirects to the
 * error page when no application is running, calls setupSkins on every control and swaps in the
 * theme and master page from the user's settings. OnLoad checks page security and view access,
 * requires a BizProcCoordinator and picks a culture from the browser languages or the active
 * company. OnPreRender has every active business process show its data and builds the title.
 * Render then localizes controls and rewrites links and theme hrefs before writing output.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Guid = Swaf.BGuid.Guid;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Holds per-request state: m_localizer is made in the constructor, m_bpc is filled lazily by
    /// the BPC getter, and the security fields are read by checkPageSecurity during OnLoad.
    /// </summary>
    public class BasePage : Page, IPage, IBasicView
    {
        protected ServerControlLocalizer m_localizer;
        /// <summary>
        /// Shared empty arrays passed to Cmn.callMethod, so each setupSkins call is made with no
        /// arguments and no per-call allocation.
        /// </summary>
        private static Type[] s_emptyTypes = new Type[] { };
        private static object[] s_emptyObjs = new object[] { };

        protected BizProcCoordinator m_bpc = null;
        protected string m_securityAppPrivilege = null;
        /// <summary>
        /// NotSet means neither the page nor a SecurityAttribute chose a level, and
        /// RequiredPrivilegeLevel then reads it as ReadOnly.
        /// </summary>
        protected Privileges m_requiredAccess = Privileges.NotSet;

        /// <summary>
        /// Captures the name between a '$' and the next '.', so "$Product.name$" yields "Product".
        /// OnPreRender uses it to find the active processes that TitleFormat refers to.
        /// </summary>
        private static Regex s_bizProcRE = new Regex(@"\$(\w+)\."); 
        
        public BasePage()
        {
            m_localizer = new ServerControlLocalizer();
        }
        
        protected override void OnPreInit(EventArgs e)
        {
            // clear access counts at start of every page
            BaseBusinessProcess.resetShowDataCounts();
            // Redirects to SystemError.aspx when the application is not running, except on that
            // page itself so the redirect does not loop. Response.Redirect ends the request, so
            // the rest of the method does not run.
            bool fireException = (Swaf.Application.globalApp == null) && !ViewName.ToLower().EndsWith("systemerror.aspx");
            if (fireException)
            {
                Response.Redirect("SystemError.aspx");
            }
            base.OnPreInit(e);
            // Runs after base.OnPreInit and walks the whole control tree.
            setupChildSkins(this);
            
            // Set the theme
            if ((CurrentUser != null) && (CurrentUser.containsField("settings.themeName")) &&
                (Cmn.IsEmpty(Page.Theme) || Page.Theme.CompareTo("NoStyle") == 0))
            {
                // Only pages without a theme, or with "NoStyle", take the user's theme. ASP.NET
                // allows Theme and MasterPageFile to change only during PreInit, which is why this
                // happens here.
                string theme = CurrentUser.get("settings.themeName") as string;
                if (!Cmn.IsEmpty(theme))
                {
                    Page.Theme = theme;

                    // The master directory is the theme name up to its first hyphen: "Blue-Dark"
                    // gives "Blue", so "~/Masters/Site.master" becomes
                    // "/App_ThemeMasters/Blue/Site.master".
                    string newDir = theme;
                    int i = newDir.IndexOf("-");
                    if (i != -1) { newDir = newDir.Substring(0, i); }

                    string masterPage = Page.MasterPageFile;
                    if (!Cmn.IsEmpty(masterPage))
                    {
                        int lastSlash = masterPage.LastIndexOf('/');
                        Debug.Assert(lastSlash != -1);
                        masterPage = masterPage.Substring(lastSlash + 1);
                        masterPage = String.Format("/App_ThemeMasters/{0}/{1}", newDir, masterPage);
                        Page.MasterPageFile = masterPage;
                    }
                }
            }
        }
        
        public virtual string processUrl(string url)
        {
            // ApplyAppPathModifier adds the session id to the URL when cookieless sessions are in
            // use. Hyperlinks in Render and gotoView both go through this method.
            return Page.Response.ApplyAppPathModifier(url);
        }
        
        protected void setupChildSkins(Control ctl)
        {
            // Recurses depth-first. The method is found by name through reflection and called with
            // no arguments, so any control class can opt in by declaring a public setupSkins.
            foreach (Control childControl in ctl.Controls)
            {
                if (childControl.GetType().GetMethod("setupSkins") != null)
                {
                    Cmn.callMethod(childControl, "setupSkins", s_emptyTypes, s_emptyObjs); 
                }
                if (childControl.Controls.Count > 0)
                {
                    setupChildSkins(childControl);
                }
            }
        }
        
        public IWidget findWidget(string widgetId)
        {
            // Returns null both when no control has that ID and when the matching control does not
            // implement IWidget.
            return findControl(this, widgetId) as IWidget;
        }

        protected string callRule(string ruleName, params object[] p)
        {
            // Returns an empty string when the rule yields no result, otherwise the result's
            // ToString.
            string result = "";
            IResults tempResults = App.ruleMgr.execute(ruleName, p);
            if (tempResults.CallResults != null)
            {
                result = tempResults.CallResults.ToString();
            }
            return result;
        }

        /* Use 'id' when trying to find IWidgets also - the base WebControl class defines a 
           FindControl which does NOT search child controls - only direct descendants.
           We want Find to search children as well.
        */
        protected Control findControl(Control parent, string id)
        {
            Control result = null;
            // Checks all direct children before descending, so a shallow match wins over a deeper
            // one under an earlier sibling. It then searches each child subtree in order and stops
            // at the first hit.
            foreach (Control c in parent.Controls)
            {
                if (c.ID != null && c.ID.CompareTo(id) == 0) 
                {
                    result = c;
                    break; 
                }
            }
            if (result == null)
            {
                foreach (Control c in parent.Controls)
                {
                    if ((result = findControl(c, id)) != null) break;
                }
            }
            return result;
        }

        /// <summary>
        /// BizProcCoordinator is initialized here.  
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Security runs before the view access check and before the coordinator is touched. A
            // failing check redirects, which ends the request.
            checkPageSecurity();
            object usingCompanyUrl = App.sessionData["usingCompanyUrl"];
            
            // When this rule returns true, the request is redirected to its own path and query.
            IResults checkAccessResult = App.ruleMgr.execute("checkCurrentUserAgainstUiViewName", this.Page.GetType().Name);
            if (checkAccessResult.CallResults is bool && (bool)checkAccessResult.CallResults)
            {
                string newUrl = Request.Url.PathAndQuery;
                if (App.sessionData["usingCompanyUrl"] is bool && (bool)App.sessionData["usingCompanyUrl"])
                {
                    // With company URLs the first path segment is dropped, so
                    // "/acme/shop/cart.aspx?x=1" becomes "/shop/cart.aspx?x=1".
                    int i = newUrl.IndexOf('/', 1);
                    if (i != -1) newUrl = newUrl.Substring(i);
                }
                App.Log.println(LoggingLevels.Low, "About to redirect {0}:{1}", new object[] { Request.Url.PathAndQuery, newUrl } );
                Response.Redirect(newUrl);
            }
            
            // Reading BPC creates the coordinator on first use, so this throws only if the setter
            // has cleared it.
            if (BPC == null)
            {
                // This shouldn't happen
                throw new BaseException("Page must be have bizproccoordinator");
            }
            
            // Culture lookup is skipped once NoCulture is set or the user has picked a culture.
            // Setting NoCulture when the getAllTranslations rule is missing stops the lookup on
            // later requests and also turns off localization in Render.
            bool dontGetCulture = Cmn.IsTrue(App.sessionData["NoCulture"]) ||
                                  Cmn.IsTrue(App.sessionData["UserSelectedCulture"]);
            if (!dontGetCulture)
            {
                if (((IRuleManagerEx)App.ruleMgr).getRuleInfo("getAllTranslations", false) == null)
                {
                    App.sessionData["NoCulture"] = true;
                }
                else
                {
                    IBizObjList transList = null;
                    Guid language = null;
                    // Translations are loaded only when there is an active company, which also
                    // supplies the fallback translation id.
                    if (ActiveCompany != null)
                    {
                        language = ActiveCompany.get("settings.translationId") as Guid;
                        IResults results = App.ruleMgr.execute("getAllTranslations");
                        transList = results.CallResults as IBizObjList;
                    }
                    if (transList != null)
                    {
                        IBizObj translation = null;
                        if (Request.UserLanguages != null)
                        {
                            // Browser languages are tried in the order they were sent. "en-US" is
                            // searched as "en", and the first match wins before the company
                            // default is used.
                            foreach (string userLanguage in Request.UserLanguages)
                            {
                                string lang = userLanguage.Split('-')[0].ToLower();
                                translation = transList.search("language.iso6391", lang);
                                if (translation != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (translation == null && language != null) translation = transList.search("id", language);
                        
                        if (translation != null)
                        {
                            // The culture keeps the two-letter code as browserCode, while
                            // dotNetBaseCulture gets a full .NET culture name for the three
                            // languages that need one.
                            IBizObj culture = App.bizObjMgr.create("Culture");
                            string cultureCode = (string)translation.get("language.iso6391");
                            if (cultureCode == "zh") cultureCode = "zh-CHS"; // Simplified Chinese - there is also traditional which would be "zh-CHT"
                            else if (cultureCode == "ko") cultureCode = "ko-KR";
                            else if (cultureCode == "ja") cultureCode = "ja-JP";

                            culture.put("dotNetBaseCulture", cultureCode);
                            culture.put("browserCode", translation.get("language.iso6391"));
                            culture.put("translationId", translation.get("id"));

                            App.resMgr.CurrentCulture = culture;
                        }
                    }
                }
            }
        }

        protected string SecurityPrivilege
        {
            get { return m_securityAppPrivilege;  }
            set { m_securityAppPrivilege =  value; }
        }

        protected Privileges RequiredPrivilegeLevel
        {
            get { return m_requiredAccess == Privileges.NotSet ? Privileges.ReadOnly : m_requiredAccess;  }
            set { m_requiredAccess =  value; }
        }

        private void localizeAndResolveControls(ControlCollection controls, bool doLocalization)
        {
            // Containers are recursed into. Only leaf controls that have an ID and are not
            // literals get their hyperlinks resolved and get localized. Every HyperLink, leaf or
            // not, then goes through processUrl, and for leaves that happens after resolve.
            foreach (Control childControl in controls)
            {
                if (childControl.Controls.Count > 0)
                {
                    localizeAndResolveControls(childControl.Controls, doLocalization);
                }
                else if (!(childControl is LiteralControl) && (childControl.ID != null))
                {
                    if (childControl is HyperLink)
                    {
                        HyperLink hc = (HyperLink)childControl;
                        hc.NavigateUrl = App.resMgr.resolve(hc.NavigateUrl);
                    }
                    if (doLocalization) m_localizer.localizeControl(childControl, this, "");
                }
                if (childControl is HyperLink)
                {
                    HyperLink hc = (HyperLink)childControl;
                    hc.NavigateUrl = processUrl(hc.NavigateUrl);
                }
            }
        }
        
        protected override void OnPreRender(EventArgs e)
        {
            // Writes one trace record per request, with a placeholder name when no user is signed
            // in.
            string userName = "!No CurrentUser!";
            if (CurrentUser != null) userName = (string)CurrentUser.get("userName");
            App.Trace.write(TraceLevels.Low, "<PageRequest sessionId='{0}' userId='{1}' viewName='{2}' userIP='{3}' userClient='{4}' />",
                App.sessionId, userName, ViewName, Request.UserHostAddress, Request.UserAgent);

            // Flush out all active bizProcs that want to show data
            Dictionary<string, ActiveBizProc> tempBPCList = new Dictionary<string,ActiveBizProc>();
            // Each pass shows data only for processes not yet in tempBPCList. Repeating the pass
            // picks up processes that registered while earlier ones showed data, without showing
            // any process twice.
            cloneListAndShowData(tempBPCList); // no parents
            cloneListAndShowData(tempBPCList); // used for widget BPCs with company parents
            cloneListAndShowData(tempBPCList); // used for widget BPCs with storefront parents
            cloneListAndShowData(tempBPCList); // temporarily overcome deep nesting problems. 
            
            // Processes whose first parent is "_all" are shown last with ForceLevel.showIfHasData, after
            // every other process has shown data.
            foreach (BizProcOfflineState bpcs in BPC.PageState.BizProcStates.Values)
            {
                foreach (List<ParentBizProcInfo> parents in bpcs.ParentBizProcs.Values)
                {
                    if (parents[0].ParentId == "_all")
                    {
                        ActiveBizProc abp = BPC.getActiveBizProc(bpcs.Id);
                        abp.BizProc.showData(ForceLevel.showIfHasData);
                    }
                }
            }
            
            // TitleFormat is read through reflection, so only subclasses that declare it get a
            // computed title. "company" and every active process named as "$Name." in the format
            // are passed to resolve.
            object title = Cmn.callPropertyGet(this, "TitleFormat",  false);
            if ((title != null) && (title is String))
            {
                FlexiMap fm = new FlexiMap();
                fm.put("company", ActiveCompany);
                MatchCollection matches = s_bizProcRE.Matches((string)title);
                foreach (Match m in matches)
                {
                    string bizProcName = m.Groups[1].Value;
                    if (BPC.ActiveBizProcs.ContainsKey(bizProcName)) fm.put(bizProcName, BPC.ActiveBizProcs[bizProcName].BizProc.CurrentBizObj);
                }
                Title = App.resMgr.resolve((string)title, fm);
            }

            base.OnPreRender(e);
        }

        protected void cloneListAndShowData(Dictionary<string, ActiveBizProc> bpcs)
        {
            // Works on a copy of the active processes, so the coordinator's dictionary is not
            // being enumerated while showData runs. Processes whose id is "_all" are left for the
            // last step of OnPreRender.
            Dictionary<string, ActiveBizProc> tempList = new Dictionary<string, ActiveBizProc>();
            foreach(ActiveBizProc abp in BPC.ActiveBizProcs.Values)
            {
                tempList[abp.BizProc.Id] = abp;
            }
            foreach(ActiveBizProc abp in tempList.Values)
            {
                if ((!bpcs.ContainsKey(abp.BizProc.Id)) && (abp.BizProc.Id != "_all"))
                {
                    bpcs[abp.BizProc.Id] = abp; 
                    abp.BizProc.showData(ForceLevel.mustShowGetAllDataIfNeeded);
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Localization and link resolving happen at render time, after all data has been
            // shown. Both are skipped when the session has NoCulture set.
            localizeAndResolveControls(this.Controls, !Cmn.IsTrue(App.sessionData["NoCulture"]));
            // When field tracking is on, the page's localization info is stored through the
            // addApplicationView rule.
            if ((m_localizer != null) && (m_localizer.UiViewLocalizationInfo != null) && m_localizer.ShouldTrackPageFields)
            {
                IResults results = App.ruleMgr.execute("addApplicationView", m_localizer.UiViewLocalizationInfo.find(m_localizer.calcPageName(this), false));
            }

            // Theme stylesheet links such as "~/App_Themes/x.css" lose the tilde and become
            // "/App_Themes/x.css", a path from the site root.
            foreach (Control c in Header.Controls)
            {
                if (c is HtmlLink)
                {
                    HtmlLink hl = (HtmlLink)c;
                    if (hl.Href.StartsWith("~/App_Themes")) hl.Href = hl.Href.Substring(1);
                }
            }

            base.Render(writer);
        }

        private void checkPageSecurity()
        {
            string errMesg = "Invalid SecurityAttribute";
            string from = string.Format("{0}.OnLoad()", this.GetType().Name);
            object[] attrs; 
            // Check if object has a security attribute
            attrs = this.GetType().GetCustomAttributes(typeof(SecurityAttribute), true);
            decimal genUserAuthLevel = 0;
            decimal requiredAuthLevelDecimal = -1;
            // A check runs only if SecurityPrivilege is non-empty or the class carries a
            // SecurityAttribute; otherwise no privilege is required.
            if (!Cmn.IsEmpty(m_securityAppPrivilege) || ((attrs != null) && (attrs.Length != 0) && (attrs[0] is SecurityAttribute)))
            {
                // A non-null SecurityPrivilege wins. Otherwise the attribute supplies the resource
                // name and, when no level was set, the required level as well.
                string resourceName = m_securityAppPrivilege;
                if (resourceName == null)
                {
                    SecurityAttribute sa = (SecurityAttribute)attrs[0];
                    resourceName = sa.ResourceName;
                    if (m_requiredAccess == Privileges.NotSet) m_requiredAccess = sa.RequiredAccess;
                }
                // The resource name goes through resMgr.resolve before the principal's privilege
                // for it is read.
                Privileges userAuthLevel = App.securityMgr.currentPrincipal.getPrivilege(App.resMgr.resolve(resourceName));
                
                // Deal with unauthenticated user (redirect them to login)
                IBizObj currentUser = App.securityMgr.currentPrincipal.additionalInfo as IBizObj;
                // A principal without user info is sent to the access failure page before any
                // privileges are compared.
                if (currentUser == null)
                {
                    Response.Redirect(App.resMgr.resolve("$RedirectForPageAccessSecurityFailure$"));
                    return;
                }

                // Deal with low privilege user
                if (userAuthLevel < RequiredPrivilegeLevel)
                {
                    // Privileges are compared by their enum order. Authenticated users go to the
                    // failure page. Others have the requested URL stored as RedirectAfterLogin and
                    // are sent to the not-authenticated page.
                    errMesg = string.Format("Invalid Page Access User Priv : {0}. Required Access: {1}",
                        userAuthLevel.ToString(), RequiredPrivilegeLevel.ToString());
                    if (Cmn.IsTrue(currentUser.get("authenticated")))
                    {
                        Response.Redirect(App.resMgr.resolve("$RedirectForPageAccessSecurityFailure$"));
                    }
                    else
                    {
                        App.sessionData.put("RedirectAfterLogin", Request.Url.ToString());
                        Response.Redirect(App.resMgr.resolve("$RedirectSecurityFailureNotAuthenticated$"));
                    }
                }
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }

        public bool isNameOneOf(params string[] viewNames)
        {
            // ViewName taken from the URL is lower case, and the comparison is exact, so names
            // should be passed in lower case, e.g. "shop/cart.aspx".
            string currViewName = ViewName;
            foreach (string name in viewNames)
            {
                if (name.CompareTo(currViewName) == 0) return true;
            }
            return false;
        }

        public string ViewName
        {
            get
            {
                string viewName = null;
                try
                {
                    // The leading slash and any query are dropped, so "/Shop/Cart.aspx?x=1" gives
                    // "shop/cart.aspx". If reading the URL fails, the class name is used instead.
                    viewName = Request.RawUrl;
                    int i = viewName.IndexOf('?');
                    if (i != -1) viewName = viewName.Substring(1, i - 1).ToLower();
                    else viewName = viewName.Substring(1).ToLower();
                }
                catch (System.Exception) { }

                // If nothing above provides us with a view name, use the classname
                if (Cmn.IsEmpty(viewName))
                {
                    // Maps the class name to a path: "shop_cart_aspx" becomes "shop_cart.aspx" and
                    // then "shop/cart.aspx". A leading underscore is restored, so "_x_y_aspx"
                    // gives "_x/y.aspx".
                    string className = Page.GetType().Name;
                    StringBuilder sb = new StringBuilder(className);
                    bool startsWithHyphen = className[0] == '_';
                    sb[className.LastIndexOf('_')] = '.';
                    sb.Replace('_', '/');
                    if (startsWithHyphen) sb[0] = '_';
                    viewName = sb.ToString();
                }
                return viewName;
            }
        }

        public void gotoView(string viewName)
        {
            // Rewrites the URL through processUrl, then Response.Redirect ends the current
            // request.
            Response.Redirect(processUrl(viewName));
        }

        public void addEnvironmentVariable(string name, object val, DateTime expiresOn)
        {
            if (val != null)
            {
                HttpCookie cookie = new HttpCookie(name, val.ToString());
                // MinValue or MaxValue leaves Expires unset, so the cookie lasts only for the
                // browser session.
                if ((expiresOn != DateTime.MinValue) && (expiresOn != DateTime.MaxValue))
                {
                    cookie.Expires = expiresOn;
                }
                Response.Cookies.Add(cookie);
            }
            else
            {
                // A null value removes the cookie from those queued for this response, if it is
                // there.
                if (Response.Cookies.Get(name) != null)
                {
                    Response.Cookies.Remove(name);
                }
            }
        }

        public string getEnvironmentVariable(string name)
        {
            HttpCookie cookie = Request.Cookies[name];
            return cookie != null ? cookie.Value : null;
        }

        public Dictionary<string, string> getEnvironmentVariableSet(string name)
        {
            Dictionary<string, string> results = null;
            HttpCookie set = Request.Cookies[name];
            if (set != null)
            {
                results = new Dictionary<string, string>();
                // A multi-valued cookie maps each subkey to its value, and a single-valued cookie
                // is returned under its own name. The method returns null when the request did not
                // send the cookie.
                if (set.HasKeys) 
                {
                    foreach (string key in set.Values.AllKeys)
                    {
                        results[key] = set.Values[key];
                    }
                }
                else results[name] = set.Value;
            }
            return results;
        }
        
        public BizProcCoordinator BPC
        {
            get
            {
                if (m_bpc == null)
                {
                    // Saved state is deserialized only on a first, non-postback request, and only
                    // when the page's class name does not end in "child_aspx". The coordinator is
                    // then reused for the rest of the request.
                    bool shouldDeserialize = !IsPostBack && !Page.GetType().Name.EndsWith("child_aspx");
                    ViewOfflineState state = PageStateManager.getState(ViewName, shouldDeserialize);
                    m_bpc = new BizProcCoordinator(this, state);
                }
                return m_bpc; 
            }
            set { m_bpc = value; }
        }

        public Privileges currentPrincipalPrivilege(string resourceName)
        {
            // A null resource name yields ReadOnly without asking the security manager.
            Privileges result = Privileges.ReadOnly;
            if (resourceName != null) result = App.securityMgr.currentPrincipal.getPrivilege(resourceName);
            return result;
        }

        public IBizObj CurrentUser
        {
            get { return App.securityMgr.currentPrincipal.additionalInfo as IBizObj; }
        }

        public Guid CurrentCompanyId
        {
            // Both company ids are null when there is no user info; otherwise the stored field is
            // cast to Guid.
            get { return CurrentUser == null ? null : (Guid)CurrentUser.get("companyId"); }
        }

        public Guid ActiveCompanyId
        {
            get { return CurrentUser == null ? null : (Guid)CurrentUser.get("activeCompanyId"); }
        }

        public IBizObj ActiveCompany
        {
            // Each read runs the getCachedCompanyInfo rule again. It returns null when there is no
            // user or when the rule result is not an IBizObj.
            get { return CurrentUser != null ? App.ruleMgr.execute("getCachedCompanyInfo", ActiveCompanyId).CallResults as IBizObj : null; }
        }

        public string getThemeDir(string name)
        {
            // For example, theme "Blue" and "img/logo.png" give "/App_Themes/Blue/img/logo.png".
            return string.Format("/App_Themes/{0}/{1}", Theme, name);
        }

        public IApplication App { get { return Swaf.Application.currentApp; } }

        #region WidgetCreationListener Members
        
        public void BizProcCreated(ActiveBizProc bizProc)
        { }

        
        public void WidgetCreated(ActiveWidget widget)
        {
            // A widget created outside the page tree is added to the "form1" control if one is
            // found. This uses the Page's own FindControl, not the recursive findControl above.
            if (((Control)widget.Widget).Page == null)
            {
                Control form = FindControl("form1");
                if (form != null) form.Controls.Add(widget.Widget as Control);
            }
        }
        
        #endregion

    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SecurityAttribute : Attribute
    {
        /// <summary>
        /// checkPageSecurity reads this from the page class, inherited attributes included.
        /// RequiredAccess is used only when the page has not set RequiredPrivilegeLevel itself.
        /// </summary>
        public string ResourceName = "";
        public Privileges RequiredAccess = Privileges.None;
        public SecurityAttribute(string resourceName, Privileges requiredAccess)
        {
            ResourceName = resourceName;
            RequiredAccess = requiredAccess;
        }
    }
}
