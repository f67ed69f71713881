/*
 * Scrapes records from web pages into business objects, driven by a configuration business object
 * (scarfInfo) that holds URLs, regexes and connector settings. startBizObjListDataScarf queues
 * startBizObjDataScarf for each configuration. startBizObjDataScarf does the optional pre-login,
 * login and post-login fetches, loads the start page and hands it to processConnectorDataScarf for
 * each connector. That method matches list elements with regexes, fills new objects through
 * setupBizObj and queues processBizObjDataScarf for them; that rule applies detail regexes and
 * data points, then recurses into child connectors, while later list pages re-enter
 * processConnectorDataScarf with a null page. callRule uses scarfInfo's useParallel flag to choose
 * between asynchronous rule groups and direct execution, and progress is recorded under "runtime."
 * fields of scarfInfo and the connector.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

// Swaf objects
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Logging;
using Swaf.Script;

namespace Alronia
{
    /// <summary>
    /// This is a collection of rules used to scarf data from another website.
    /// </summary>
    public class BizObjDataScarfBizRules : BaseDataScarfBizRules
    {
        /// <summary>
        /// Runs one scrape per configuration in the list, all joined to a single rule group so that
        /// one wait covers every configuration; an empty list creates no group and returns at once.
        /// </summary>
        public void startBizObjListDataScarf(IApplication app, IRuleContext context,
            IBizObjList scarfInfos, String saveRuntimeLocation) {

            IRuleGroup rg = null;
            foreach (IBizObj scarfInfo in scarfInfos) {

                // set the file name for the runtime information.
                if (!Cmn.IsEmpty(saveRuntimeLocation)) {
                    // Each configuration gets its own runtime file, named from the location plus
                    // its id and ".xml"; startBizObjDataScarf writes the file when its run
                    // finishes.
                    scarfInfo.put("saveRuntimeLocation",
                        Cmn.pathCombine(saveRuntimeLocation, scarfInfo.get("id") + ".xml"));
                }
                
                Object[] ruleParams = new Object[] { scarfInfo };
                
                // execute the information scarfing in parallel.
                if (rg == null) {
                    // The first configuration creates the group, and the later ones are added to
                    // it.
                    rg = app.ruleMgr.executeAsync(
                        "startBizObjDataScarf", null, "", ruleParams);
                }
                else {
                    rg.executeAsync(
                        "startBizObjDataScarf", null, "", ruleParams);
                }
            }
            if (rg != null) rg.waitForCompletion(true);
        }


        /// <summary>
        /// Runs one configuration in order: pre-login, login, post-login, the initial start page,
        /// connectors, logout, and then saving the runtime data. Each step after login relies on
        /// what the earlier fetches did.
        /// </summary>
        public void startBizObjDataScarf(IApplication app, IRuleContext context, IBizObj scarfInfo) {

            DateTime start = DateTime.Now;
            // The start time and the end time are both stored in the runtime sub-object, which is
            // serialized as a whole at the end.
            scarfInfo.put("runtime.startTime", start);

            // if required get the pre login page
            if (!Cmn.IsEmpty(scarfInfo.get("preLogin.url"))) {
                String tmp;
                // Only the fetch is wanted here; the returned page text is discarded.
                this.getPageText((IBizObj)scarfInfo.get("preLogin"), scarfInfo,
                    new NameAddressSupportDictionaryWrapper(scarfInfo), out tmp);
            }

            // if required do a login
            if (!Cmn.IsEmpty(scarfInfo.get("login.url"))) {
                // The first login response is scanned for values such as hidden form fields. Each
                // named group of loginFieldRegex becomes a key. For example, a group "token"
                // capturing "ab12" lets login.data be resolved with token = ab12, and the login is
                // then sent again.
                String tmp = loginUser(scarfInfo);
                if (!Cmn.IsEmpty(scarfInfo.get("loginFieldRegex"))) {
                    Regex rex = new Regex((string)scarfInfo.get("loginFieldRegex"),
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);

                    Match m = rex.Match(tmp);
                    if (m.Success) {
                        Hashtable ht = new Hashtable();
                        String[] grpNms = rex.GetGroupNames();
                        foreach (String grp in grpNms) {
                            // Group "0" is the whole match and is not a named field, so it is left
                            // out of the resolution map.
                            if (grp.CompareTo("0") != 0) {
                                ht[grp] = m.Groups[grp].Value;
                            }
                        }
                        scarfInfo.put("login.data",
                            app.resMgr.resolve((string)scarfInfo.get("login.data"), ht));
                    }
                    // The second login runs even when the regex finds no match, and then
                    // login.data is sent unchanged.
                    loginUser(scarfInfo);
                }
            }

            // if required get the post login page
            if (!Cmn.IsEmpty(scarfInfo.get("postLogin.url"))) {
                String tmp;
                this.getPageText((IBizObj)scarfInfo.get("postLogin"), scarfInfo,
                    new NameAddressSupportDictionaryWrapper(scarfInfo), out tmp);
            }

            // after login (if required) goto the initial start page.
            String parentUrl;
            // parentUrl receives the URL of the start page, and the connectors use it as their
            // page URL.
            String initialStart = getPageText((IBizObj)scarfInfo.get("initialStart"), scarfInfo,
                new NameAddressSupportDictionaryWrapper(scarfInfo), out parentUrl);

            IBizObjList connectors = (IBizObjList)scarfInfo.get("connectors");
            IRuleGroup rg = null;
            // Every top-level connector starts at depth 0, page 1 and page count -1, so the page
            // count is read from the start page itself.
            foreach (IBizObj connector in connectors) {
                this.callRule(app, scarfInfo, ref rg, "processConnectorDataScarf",
                    initialStart, parentUrl, null, connector, scarfInfo, 0, 1, -1);
            }
            // rg is set only in parallel mode, so a sequential run has already finished all
            // connectors at this point.
            if (rg != null) rg.waitForCompletion(true);

            // if required get logout information.
            if (!Cmn.IsEmpty(scarfInfo.get("logoutUrl"))) {
                String url = app.resMgr.resolve((string)scarfInfo.get("logoutUrl"),
                    new NameAddressSupportDictionaryWrapper(scarfInfo));
                getPageText(url, scarfInfo);
            }

            // save the scarf runtime information if required.
            DateTime end = DateTime.Now;
            scarfInfo.put("runtime.endTime", end);
            String loc = (string)scarfInfo.get("saveRuntimeLocation");
            if (!Cmn.IsEmpty(loc)) {
                // The location is resolved through the resource manager before the write, and an
                // existing file at that path is overwritten.
                System.IO.File.WriteAllText(app.resMgr.resolve(loc), ((IBizObj)scarfInfo.get("runtime")).Xml);
            }
        }

        /// <summary>
        /// Handles one page of a connector's list. A non-null page is the first list page, from
        /// which the page count is read. A null page means a later page, which is fetched through
        /// specificListPage using pageIndex. pageCount is -1 on page 1 and the run's count on later pages.
        /// </summary>
        public void processConnectorDataScarf(IApplication app, IRuleContext context,
            String page, String pageUrl, IBizObj parent, IBizObj connector,
            IBizObj scarfInfo, int curDepth, int pageIndex, int pageCount) {

            int totalPages = pageCount;

            if (page != null) {

                // The stored count is the fallback. When totalPagesRegex is set but does not
                // match, the value left by an earlier run on this connector is kept.
                totalPages = (int)connector.get("runtime.totalPages");

                if (!Cmn.IsEmpty(connector.get("totalPagesRegex"))) {
                    Regex rex = new Regex((string)connector.get("totalPagesRegex"),
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);

                    Match m = rex.Match(page);
                    if (m.Success) {
                        // The regex must have a group named lastPage. For example, a match of "12"
                        // sets 12 pages and stores the count on the connector.
                        connector.put("runtime.totalPages", totalPages =
                            int.Parse(m.Groups["lastPage"].Value));
                    }
                }
                else {
                    // A connector without totalPagesRegex is treated as a single page.
                    connector.put("runtime.totalPages", totalPages = 1);
                }
            }
            else if (totalPages < 0) {
                // A run started without a page uses the count stored on the connector. Later pages
                // get their run's count passed in, as one connector serves many parents at once.
                totalPages = (int)connector.get("runtime.totalPages");
            }

            // if there is no base page (i.e. it is a return immediately from another
            // call and paged and get the specific page for this page.
            if (page == null && pageIndex <= totalPages && !Cmn.IsEmpty(connector.get("specificListPage.url"))) {
                // pageIndex and parent sit first in the stack, ahead of the connector and
                // scarfInfo, so the specificListPage URL template can use the page number and the
                // parent object.
                FlexiMap dict = new FlexiMap();
                DictionaryStack ds;
                dict["pageIndex"] = pageIndex.ToString();
                dict["parent"] = parent;

                ds = new DictionaryStack(new IDictionary[]{dict,
                    new NameAddressSupportDictionaryWrapper(connector), 
                    new NameAddressSupportDictionaryWrapper(scarfInfo)});
                // pageUrl is replaced by the URL of the fetched page, and the detail rules queued
                // below get that URL.
                page = getPageText((IBizObj)connector.get("specificListPage"), scarfInfo, ds, out pageUrl);
            }
            
            if (page != null) {
                // sectionRegex narrows the search to its first group; if it does not match, the
                // whole page is searched.
                String curPage = page;

                if (!Cmn.IsEmpty(connector.get("sectionRegex"))) {
                    Regex rex = new Regex((string)connector.get("sectionRegex"),
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);

                    Match m = rex.Match(page);
                    if (m.Success) {
                        curPage = m.Groups[1].Value;
                    }
                }

                Regex regex = new Regex((string)connector.get("elementRegex"),
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);
                MatchCollection coll = regex.Matches(curPage);

                IRuleGroup rg = null;
                if (coll.Count > 0) {
                    // A list is created only when elements matched. Each match becomes a new
                    // object in it and starts with isNew set.
                    IBizObjList bizObjList = app.bizObjMgr.createList((string)connector.get("BizObjType"));
                    foreach (Match m in coll) {
                        IBizObj obj = setupBizObj(scarfInfo, bizObjList.insertNew(), m, regex.GetGroupNames());

                        // handle the getting detail of the object in a script language.
                        if (!Cmn.IsEmpty(connector.get("getScript"))) {
                            // The function name includes the connector id, so the script of each
                            // connector is defined once and reused on later calls.
                            Object result = callScript(app, "getScript" + connector.get("id"),
                                (string)connector.get("getScript"), scarfInfo, connector, obj, parent);
                            // A non-null result means the object already exists. With
                            // useGetBizRuleAsKeyValue set, the result becomes the object's key.
                            if (result != null) {
                                obj.isNew = false;
                                if (Cmn.IsTrue(connector.get("useGetBizRuleAsKeyValue"))) {
                                    obj.put(obj.type.KeyFieldNames, result);
                                }
                            }
                        }

                        // handle the getting of details via a biz rule call.
                        else if (!Cmn.IsEmpty(connector.get("getDetailBizRule"))) {

                            // The detail rule receives the key value, or the field named by
                            // getBizRuleParamFieldName when that is set.
                            Object param = obj.KeyValue;
                            if (!Cmn.IsEmpty(connector.get("getBizRuleParamFieldName"))) {
                                param = obj.get((string)connector.get("getBizRuleParamFieldName"));
                            }
                            IResults results = app.ruleMgr.execute(
                                (string)connector.get("getDetailBizRule"), param);
                            if (results.CallResults != null) {
                                obj.isNew = false;
                                if (Cmn.IsTrue(connector.get("useGetBizRuleAsKeyValue"))) {
                                    obj.put(obj.type.KeyFieldNames, results.CallResults);
                                }
                            }
                        }

                        // get the detail page (only if it is new or we want to if we already have it.
                        if (obj.isNew || (!obj.isNew && (bool)connector.get("getDetailsWhenHaveAlready"))) {
                            // Only objects still marked new get their detail page, unless
                            // getDetailsWhenHaveAlready asks for existing ones too. Depth grows by
                            // one for each level.
                            this.callRule(app, scarfInfo, ref rg, "processBizObjDataScarf",
                                pageUrl, obj, parent, connector, scarfInfo, curDepth + 1);
                        }
                    }
                }

                // The next page is queued after this page's elements. The count is passed on, so
                // with 3 pages, page 1 queues page 2 with count 3, page 2 queues page 3, and page
                // 3 stops.
                if (pageIndex < totalPages) {
                    // rg is cleared so that the next page starts its own rule group instead of
                    // joining the element group.
                    rg = null;
                    this.callRule(app, scarfInfo, ref rg, "processConnectorDataScarf",
                        null, null, parent, connector, scarfInfo, curDepth, pageIndex + 1, totalPages);
                }
            }
        }


        /// <summary>
        /// Runs a connector script in the jscript.NET engine, defining it the first time its name
        /// is used. The script sees the five objects in the order app, scarfInfo, connector, obj,
        /// parent.
        /// </summary>
        protected Object callScript(IApplication app, String name, String script, IBizObj scarfInfo,
            IBizObj connector, IBizObj obj, IBizObj parent) {
            Object ret = null;

            ScriptManager scriptMgr = ((BizObjManager)app.bizObjMgr).scripts;
            // When the script text is null, no definition happens, yet the invoke is still
            // attempted with the name.
            if (script != null && !scriptMgr.isScriptFunctionDefined("jscript.NET", name)) {
                scriptMgr.defineFunction("jscript.NET", name,
                    new String[] { "app", "scarfInfo", "connector", "obj", "parent" }, script);
            }
            ret = scriptMgr.invokeScriptFunction("jscript.NET", name,
                new Object[] { app, scarfInfo, connector, obj, parent });
            return ret;
        }


        /// <summary>
        /// Copies each non-empty named group of the match into the field of the same name, when obj
        /// has that field. Groups also listed in filterFields pass through content filtering first.
        /// For example, with "title,body", a group body is filtered and a group price is copied
        /// unchanged.
        /// </summary>
        protected IBizObj setupBizObj(IBizObj scarfInfo, IBizObj obj, Match m, String[] groupNames) {
            
            // setup the object for the match as specified in the bizobj pattern.
            String[] filterFields = ((String)scarfInfo.get("filterFields")).Split(',');
            IBizObj filter = (IBizObj)scarfInfo.get("filter");
            foreach (String grp in groupNames) {
                // A group that took no part in the match yields an empty string, so a failed match
                // copies nothing.
                String val = m.Groups[grp].Value;

                // setup value.
                if (val.Length > 0 && obj.containsField(grp)) {
                    
                    // check if the value should be filtered.
                    foreach (String fld in filterFields) {
                        if (fld.CompareTo(grp) == 0) {
                            val = Articles.ArticleContentFilteringBizRules.filterContent(BaseBizRule.App, val, filter);
                            break;
                        }
                    }
                    obj.put(grp, val);
                }
            }
            return obj;
        }


        /// <summary>
        /// Runs the named rule either asynchronously through rg or directly, depending on
        /// useParallel. On the first parallel call it creates rg, which the caller then owns and
        /// may wait on.
        /// </summary>
        protected Object callRule(IApplication app, IBizObj scarfInfo, ref IRuleGroup rg,
            String ruleName, params Object[] ruleParams) {

            Object results = null;
            if ((bool)scarfInfo.get("useParallel")) {
                if (rg == null) {
                    rg = app.ruleMgr.executeAsync(ruleName, null, "", ruleParams);
                }
                else {
                    rg.executeAsync(ruleName, null, "", ruleParams);
                }
            }
            else {
                results = app.ruleMgr.execute(ruleName, ruleParams);
            }
            // In parallel mode this returns the group. In sequential mode it returns the rule
            // result, or null when that result is null, since rg is still null then.
            return (results == null) ? rg : results;
        }


        /// <summary>
        /// Fills one scraped object from its detail page and its data points, runs the update
        /// script and the update rule on it, and then hands the detail page to any child
        /// connectors.
        /// </summary>
        public void processBizObjDataScarf(IApplication app, IRuleContext context,
            String parentUrl, IBizObj obj, IBizObj parent, IBizObj connector,
            IBizObj scarfInfo, int curDepth) {

            // get the element detail page if required.
            String detailUrl = null;
            String page = null;
            // With no elementDetails URL, page stays null, so the base regex below is skipped and
            // the data points without a page of their own match nothing.
            if (!Cmn.IsEmpty(connector.get("elementDetails.url"))) {
                DictionaryStack ds = new DictionaryStack(new System.Collections.IDictionary[]{
                    new NameAddressSupportDictionaryWrapper(obj), new NameAddressSupportDictionaryWrapper(scarfInfo)});
                // parentUrl is passed along with the fetch, and detailUrl receives the URL of the
                // fetched page for the child connectors.
                page = getPageText((IBizObj)connector.get("elementDetails"), scarfInfo,
                    ds, out detailUrl, parentUrl);
            }

            // check id
            if (obj.containsField("siteId")) obj.put("siteId", scarfInfo.get("id"));

            // Get the "BASE" article detail information.
            if (page != null && !Cmn.IsEmpty(connector.get("baseElementDetailRegex"))) {
                Regex rex = new Regex((string)connector.get("baseElementDetailRegex"),
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);

                Match m = rex.Match(page);
                // setupBizObj runs even when the regex fails; the groups are then empty, so no
                // field changes.
                setupBizObj(scarfInfo, obj, m, rex.GetGroupNames());
            }

            // get extra data points from the element detail Page.
            IBizObjList dataPoints = (IBizObjList)connector.get("dataPoints");
            foreach (IBizObj dp in dataPoints) {
                // Each data point may fetch a page of its own; otherwise it uses this detail page.
                getDataPoint(app, context, scarfInfo, dp, obj, parent, page);
            }

            // perform any required script processsing.
            if (!Cmn.IsEmpty(connector.get("updateScript"))) {
                callScript(app, "updateScript" + connector.get("id"), (string)connector.get("updateScript"),
                    scarfInfo, connector, obj, parent);
            }

            // perform any required biz rule processing.
            if (!Cmn.IsEmpty(connector.get("updateBizObjBizRule"))) {
                // The rule receives the object after the regexes, data points and script have
                // updated it.
                app.ruleMgr.execute((string)connector.get("updateBizObjBizRule"), obj);
            }

            // next connector.
            IBizObjList connectors = (IBizObjList)connector.get("connectors");
            IRuleGroup rg = null;
            foreach (IBizObj cn in connectors) {
                // Child connectors get the detail page as their first list page, with page 1,
                // count -1 and one level deeper. This method does not wait on their group.
                this.callRule(app, scarfInfo, ref rg, "processConnectorDataScarf",
                    page, detailUrl, obj, cn, scarfInfo, curDepth + 1, 1, -1);
            }
        }


        /// <summary>
        /// Sets fields on obj from one data-point definition: a regex over a page, then a resolved
        /// value template.
        /// </summary>
        public void getDataPoint(IApplication app, IRuleContext context, IBizObj scarfInfo,
            IBizObj dataPoint, IBizObj obj, IBizObj parent, String page) {

            String detailUrl = null;
            if (!Cmn.IsEmpty(dataPoint.get("detail.url"))) {
                DictionaryStack ds = new DictionaryStack(new System.Collections.IDictionary[]{
                    new NameAddressSupportDictionaryWrapper(obj),
                    new NameAddressSupportDictionaryWrapper(scarfInfo)});
                // A detail URL on the data point replaces the page it was given with its own
                // fetched page.
                page = getPageText((IBizObj)dataPoint.get("detail"), scarfInfo,
                        ds, out detailUrl);
            }

            // setup the object for the match as specified in the bizobj pattern.
            if (!Cmn.IsEmpty(dataPoint.get("elementRegex"))) {
                Regex rex = new Regex((string)dataPoint.get("elementRegex"),
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);

                // A missing page is matched as an empty string, so the regex can still run and
                // fails cleanly.
                Match m = rex.Match(page ?? "");
                if (m.Success) setupBizObj(scarfInfo, obj, m, rex.GetGroupNames());
            }

            // The value runs after the regex, so it overwrites a field of the same name. The
            // template can refer to parent, obj and scarfInfo fields, in that order of lookup.
            if (!Cmn.IsEmpty(dataPoint.get("value"))) {
                FlexiMap map = new FlexiMap();
                map["parent"] = parent;
                DictionaryStack ds = new DictionaryStack(new System.Collections.IDictionary[]{
                    map, new NameAddressSupportDictionaryWrapper(obj),
                    new NameAddressSupportDictionaryWrapper(scarfInfo)});
                String tmp = (string)dataPoint.get("value");
                tmp = app.resMgr.resolve(tmp, ds);
                obj.put((string)dataPoint.get("fieldName"), tmp);
            }
        }
    }
}
