/*
 * Scrapes a forum website into the "Forum" article tree and reschedules itself. scarfForumSet
 * loads a cloned config, fetches the forum-groups page and uses config regexes to create group and
 * forum articles under a root forum. For each changed forum it hands off to
 * fullyScarfForumThreads, which chains page by page through scarfForumThreadPage; scarfThreads
 * picks threads with newer posts for scarfForumThreadPosts. That method rewrites post bodies with
 * filterBodyContent and maps each poster to a local user and contact with checkForUser. Every step
 * runs inline or through the rule manager's async calls, depending on "useParallel", and shares
 * the cloned scarfInfo (its "runtime" counters are updated under lock), the context's "lfp" list
 * and a static image map.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;
using Swaf.Call;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Scheduler;
using Swaf.Xml;
using Alronia;

using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Forums
{
    /// <summary>
    /// Rule methods are looked up by string name ("scarfForumSet", "fullyScarfForumThreads",
    /// "scarfForumThreadPage", "scarfForumThreadPosts") through the rule manager and scheduler, so
    /// their names and parameter order after (app, context) must stay in step with those string
    /// calls.
    /// </summary>
    public class ForumScarfBizRules : Alronia.BaseDataScarfBizRules
    {
        /// <summary>
        /// Writes two flags into the rule context: "doingArticleRestore" is always true and
        /// "delayTranslations" is the inverse of allowTranslations. It is re-run before every
        /// article save in this file, so the flags follow whichever caller ran last.
        /// </summary>
        protected void setupContext(IRuleContext context, bool allowTranslations)
        {
            context.put("doingArticleRestore", true);//this is a dirty hack, but it works
            context.put("delayTranslations", !allowTranslations);
        }

        /// <summary>
        /// sinfo is either the config biz obj itself or a string key read from app.appData as
        /// "ForumScarfs." + key. The original sinfo, not the clone, is what gets rescheduled, so a
        /// string key re-reads appData on every run.
        /// </summary>
        public void scarfForumSet(IApplication app, IRuleContext context, object sinfo)
        {
            IBizObj scarfInfo = null;
            if (sinfo is IBizObj)
                scarfInfo = (IBizObj)sinfo;
            else if (sinfo is string)
                scarfInfo = app.appData["ForumScarfs." + sinfo] as IBizObj;
            // This return comes before the try/finally, so an unknown key or wrong argument type
            // ends the run without scheduling the next one.
            if (scarfInfo == null)
                return;

            //make a clone
            scarfInfo = (IBizObj)scarfInfo.Clone();

            //setup building last known posts list if scarfs are save-able (e.g. not for samples)
            string lfpfile = null;
            // lfp holds per-forum last-post times. It stays null when "saveRuntimeLocation" is
            // empty, and then every forum is scanned with no change check.
            IBizObjList lfp = null;
            if (!Cmn.IsEmpty(scarfInfo["saveRuntimeLocation"]))
            {
                // The last-post file lives beside the runtime save file; for example, a save
                // location resolving to data/run.xml gives data/LastForumPosts.xml.
                FileInfo fi = new FileInfo(app.resMgr.resolve((string)scarfInfo["saveRuntimeLocation"]));
                DirectoryInfo di = fi.Directory;

                lfpfile = Cmn.pathCombine(di.FullName, "LastForumPosts.xml");
                if (File.Exists(lfpfile))
                {
                    string xmlData = File.ReadAllText(lfpfile);
                    // An existing file is parsed as an XML list of LastForumPostInfo objects;
                    // otherwise an empty list is started.
                    lfp = app.bizObjMgr.createList(SourceType.XmlSource, xmlData, "LastForumPostInfo", null);
                }
                else
                    lfp = app.bizObjMgr.createList("LastForumPostInfo");
                // The context gets a clone, so scarfThreads compares against the times from the
                // previous run while the loop below writes fresh times into the original list,
                // which is saved at the end.
                context.put("lfp", lfp.Clone());
            }

            //track how long this takes
            DateTime startTime;
            // The start time is kept in the runtime data and also seeds "lastSaveTime".
            startTime = DateTime.Now;
            setupContext(context, true);//cannot do translations in parallelized code flow yet

            // "runtime.*" keys live in the config's "runtime" sub object, which is the part
            // written to disk after the scan.
            scarfInfo.put("runtime.startTime", startTime);
            scarfInfo.put("lastSaveTime", startTime);
            writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='started' startTime='{1}' />",
                        scarfInfo["id"], startTime);

            // The finally block reschedules the next run even when scraping throws; the exception
            // still propagates to the caller.
            try
            {
                //start login if needed
                if (!Cmn.IsEmpty(scarfInfo["login.url"]))
                {
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='initiateLogin' userId='{1}' />",
                                scarfInfo["id"], scarfInfo["siteUserId"]);
                    // Login runs before the first page fetch, and only when "login.url" is set.
                    loginUser(scarfInfo);
                }

                //grab the url to the 'forum'
                string pageHtml = getPageText((string)scarfInfo["forumGroupsUrl"], scarfInfo);

                //make sure for root forum set exists in our system, if not add it
                IBizObjList forums = app.bizObjMgr.createList("Article");
                // The root forum is found by its unique title in the "Forum" tree; when none is
                // found, a depth-0 root article is created below.
                string forumUniqueTitle = (string)scarfInfo["id"];
                Guid forumId = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle", forumUniqueTitle, "Forum").CallResults as Guid;
                if (forumId == null)
                {
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='createNewForumSet' forumRootUniqueId='{1}' />",
                                scarfInfo["id"], forumUniqueTitle);
                    // With an empty extId and depth 0, setupForumBizObj gives the root the unique
                    // title id + "0_", the form filterExistingForumPosts looks up.
                    IBizObj forum = setupForumBizObj(context, app.bizObjMgr.create("Article"), scarfInfo,
                                        ""/*extId*/, null/*parentId will be filled in later*/, 0/*depth*/, (string)scarfInfo["id"],
                                        null/*summary*/, null/*body*/, null/*updatedDate*/,
                                        false, null/*userId*/, Cmn.IsTrue(scarfInfo["localizeContent"]));					
                    // The id comes from setupForumBizObj, which either reused a found id or
                    // generated a new Guid.
                    forumId = (Guid)forum["id"];
                }
                else
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='addToExistingForumSet' forumRootUniqueId='{1}' />",
                                scarfInfo["id"], forumUniqueTitle);

                //build regexs used in parsing posts
                bool fullForumScan = (bool)scarfInfo["fullForumScan"];
                // Ignore lists are matched as "," + value + ",", so they must start and end with
                // commas; for example, ",12,34," skips 12 and 34 but not 123.
                string ignoreForumGroups = (string)scarfInfo["ignoreForumGroups"];
                string ignoreForums = (string)scarfInfo["ignoreForums"];
                IRuleGroup ruleGroup = null;
                // Singleline lets "." span newlines in the HTML. groupRegex is read by numbered
                // groups (1 = type, 2 = title), while forumRegex uses the named groups id, title,
                // desc, subForums and lastPostDate.
                Regex forumGroupRegex = new Regex((string)scarfInfo["groupRegex"], RegexOptions.Singleline);
                Regex forumRegex = new Regex((string)scarfInfo["forumRegex"], RegexOptions.Singleline);
                // A null page becomes "", which yields zero groups and so no forum work.
                MatchCollection groupMatches = forumGroupRegex.Matches(pageHtml ?? "");
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='forumGroupsFound' count='{1}' />",
                            scarfInfo["id"], groupMatches.Count);
                for (int groupMatchIndex = 0; groupMatchIndex < groupMatches.Count; ++groupMatchIndex)
                {
                    Match groupMatch = groupMatches[groupMatchIndex];

                    string groupType = groupMatch.Groups[1].Value;
                    // The group title is its two-digit position plus "~!" plus the captured title;
                    // for example, the third match titled General becomes "02~!General", which
                    // keeps same-named groups apart.
                    string groupUniqueExtId = groupMatchIndex.ToString("D2") + "~!" + groupMatch.Groups[2].Value;
                    // A group's forums are searched only in the text from the end of its own
                    // header match to the start of the next group match; the last group runs to
                    // the end of the page (end == -1).
                    int start = groupMatch.Index + groupMatch.Length;
                    int end = (groupMatchIndex < groupMatches.Count - 1) ?
                        end = groupMatches[groupMatchIndex + 1].Index : -1;

                    // Ignored group types are skipped before any article is written, so they get
                    // no group article and none of their forums are scanned.
                    if (ignoreForumGroups.Contains("," + groupType + ","))
                    {
                        continue;
                    }

                    //we set the group title to be the unique ext id
                    IBizObj group = setupForumBizObj(context, forums.insertNew(), scarfInfo,
                                        groupType, forumId, 1/*depth*/, groupUniqueExtId,
                                        ""/*summary*/, null/*body*/, null/*updatedDate*/,
                                        true, null/*userId*/, Cmn.IsTrue(scarfInfo["localizeContent"]));

                    // The group article created just above has forceUpdate true, so it is saved on
                    // every run; its forums are matched only inside this group's slice.
                    MatchCollection forumMatches = forumRegex.Matches(end == -1 ?
                        pageHtml.Substring(start) : pageHtml.Substring(start, end - start));
                    for (int forumMatchIndex = 0; forumMatchIndex < forumMatches.Count; ++forumMatchIndex)
                    {
                        Match forumMatch = forumMatches[forumMatchIndex];

                        string forumExtId = forumMatch.Groups["id"].Value;
                        // Forum titles follow the same "NN~!title" pattern as groups, where NN is
                        // the position within the group.
                        string forumUniqueExtId = forumMatchIndex.ToString("D2") + "~!" + forumMatch.Groups["title"].Value;
                        string forumDesc = forumMatch.Groups["desc"].Value;
                        string extraData = forumMatch.Groups["subForums"].Value;
                        string lastPostTime = fixupDateStr(forumMatch.Groups["lastPostDate"].Value);
                        DateTime testV = DateTime.MinValue;
                        DateTime.TryParse(lastPostTime, out testV);

                        // The forum ignore check uses the captured forum id, not its title.
                        if (ignoreForums.Contains("," + forumExtId + ","))
                        {
                            continue;
                        }

                        //track last forum posts if needed
                        if (lfp != null)
                        {
                            // A forum is skipped entirely, with no article save and no thread
                            // scan, when its last-post text equals the stored text exactly. Any
                            // other text, including a reformatted date, counts as a change and is
                            // recorded for saving.
                            IBizObj lfpInfo = lfp.search("forumId", forumExtId, false);
                            if (lfpInfo != null && lastPostTime.CompareTo(lfpInfo["lastPostTime"]) == 0)
                            {
                                continue;//forum hasn't changed
                            }
                            else
                            {
                                // First-seen forums get a new entry keyed by their external id.
                                if (lfpInfo == null)
                                {
                                    lfpInfo = lfp.insertNew();
                                    lfpInfo.put("forumId", forumExtId);
                                }
                                lfpInfo.put("lastPostTime", lastPostTime);
                            }
                        }

                        // The forum article is parented to its group at depth 2, and forceUpdate
                        // true saves it on every run.
                        IBizObj forum = setupForumBizObj(context, forums.insertNew(), scarfInfo,
                                            forumExtId, group["id"], 2/*depth*/, forumUniqueExtId,
                                            forumDesc/*summary*/, null/*body*/, null/*updatedDate*/,
                                            true, null/*userId*/, Cmn.IsTrue(scarfInfo["localizeContent"]));

                        // Sequential mode scans threads inline. In parallel mode the first async
                        // call creates a rule group and later forums are added to it, so the
                        // single wait below covers them all.
                        if (Cmn.IsFalse(scarfInfo["useParallel"]))
                        {
                            app.ruleMgr.execute(context, "fullyScarfForumThreads",
                                                scarfInfo, forum, forumExtId);
                        }
                        else
                        {
                            if (ruleGroup == null)
                            {
                                ruleGroup = app.ruleMgr.executeAsync(
                                        context, "fullyScarfForumThreads",
                                        null/*parameters*/, null/*numThreads*/, scarfInfo, forum, forumExtId);
                            }
                            else
                            {
                                ruleGroup.executeAsync(
                                        context, "fullyScarfForumThreads",
                                        null/*parameters*/, null/*numThreads*/, scarfInfo, forum, forumExtId);
                            }
                        }
                    }
                }

                // Blocks until the queued forum tasks finish. With the true flag an error surfaces
                // here, skipping the saves below; the finally block still reschedules.
                if (ruleGroup != null)
                    ruleGroup.waitForCompletion(true);//true == exceptionOnError

                // The end time is set only after the parallel work has drained.
                DateTime endTime =  DateTime.Now;
                scarfInfo.put("runtime.endTime", endTime);

                //save forum lfp info
                if (!Cmn.IsEmpty(lfpfile) && lfp != null)
                    File.WriteAllText(lfpfile, lfp.Xml);

                //try a final save of the runtime data in case some failure above was in one of the tasks
                string fileToSaveTo = (string)scarfInfo["saveRuntimeLocation"];
                // The runtime counters are written as XML to the resolved "saveRuntimeLocation"
                // after the last-post list has been saved.
                File.WriteAllText(app.resMgr.resolve(fileToSaveTo),
                        ((IBizObj)scarfInfo["runtime"]).Xml);
            }
            finally
            {
                // "schedulerRange" is "min" or "min,max" in minutes. Random.Next excludes its
                // upper bound, so "10,30" gives 10 to 29 and "15" gives exactly 15.
                if (!Cmn.IsEmpty(scarfInfo["schedulerRange"]))
                {
                    //randomize next start time in the distributed range in minutes up to 1hr
                    string[] scarfRange = scarfInfo["schedulerRange"].ToString().Split(new char[] { ',' });
                    int min = int.Parse(scarfRange[0]);
                    int max = min;
                    if (scarfRange.Length > 1)
                        max = int.Parse(scarfRange[1]);
                    int range = min;
                    if (min != max)
                        range = (new Random()).Next(min, max);

                    IScheduleManager sm = (IScheduleManager)app.appData["sysObjs-Scheduler"];
                    string nextRun = String.Format("in {0} min", range);
                    // The task id is "scarfForum" + config id, so each config reuses one scheduler
                    // task id. The call replays scarfForumSet with the original sinfo.
                    string taskId = "scarfForum" + scarfInfo["id"];
                    ICall call = new RuleMgrCall(
                               taskId,
                               "scarfForumSet", new object[] { sinfo }
                    );
                    sm.createScheduledTask(taskId, nextRun, call);
                }
            }
        }

        /// <summary>
        /// Prepares an Article for a forum node and returns it for callers to reuse. For a new
        /// object it decides identity from a unique title and reuses an id already in "Forum" or
        /// "DeletedForum", or makes a new Guid. It then applies non-null fields, shifts a parsed
        /// date to UTC, and saves through updateArticle when the object is still new or forceUpdate
        /// is set.
        /// </summary>
        protected IBizObj setupForumBizObj(IRuleContext context, IBizObj obj, IBizObj scarfInfo,
                        string extId, object parentId, int depth, string title, string summary,
                        string body, string updatedDate, bool forceUpdate, Guid userId, bool allowTranslations)
        {
            // Calling this on every save makes the translation flag follow this call's
            // allowTranslations, which differs between callers (threads pass false).
            setupContext(context, allowTranslations);//we actually only need to call once, but this is more used then not...

            // Uses the current application rather than a passed-in app, so it can run from any
            // rule method here.
            IApplication app = Application.currentApp;

            if (obj.isNew)
            {
                // The unique title is config id + depth + "_" + extId; for example, config "abc",
                // depth 3 and extId "555" give "abc3_555". scarfForumThreadPosts later reads the
                // part after the last '_' back as the thread's external id.
                string uiId = scarfInfo["id"] + depth.ToString() + "_" + extId;
                // Live forum nodes are checked first, then deleted ones; a hit in either reuses
                // that id so rescans update the same article instead of adding duplicates.
                Guid id = app.ruleMgr.execute("getArticleIdFromUniqueTitle", uiId, "Forum").CallResults as Guid;
                bool doReplace = id != null;
                if(!doReplace)
                {
                    id = app.ruleMgr.execute("getArticleIdFromUniqueTitle", uiId, "DeletedForum").CallResults as Guid;
                    doReplace = id != null;
                    if (!doReplace)
                        id = new Guid();
                }
                if (doReplace)
                {//temp hack
                    // Clearing isNew means the save check at the end only writes a reused node
                    // when forceUpdate is true.
                    obj.isNew = false;
                }

                // The id and unique title are set only inside the isNew branch, so objects already
                // marked not new keep their existing identity.
                obj.put("id", id);
                obj.put("uniqueTitle", uiId);
                if (Cmn.IsEmpty(obj["treeName"]))
                    obj.put("treeName", "Forum");
                // parentId is written only when it differs from the current value; a null argument
                // clears an existing parent.
                if ((parentId == null && obj["parentId"] != null) ||
                    (parentId != null && ((IComparable)parentId).CompareTo(obj["parentId"]) != 0))
                        obj.put("parentId", parentId);

                if (doReplace)
                {
                    // For a reused node, the node is passed as "node" to the appData entry
                    // "DA.Alronia.GetNodeInfoInsert".
                    FlexiMap pms = new FlexiMap();
                    pms["node"] = obj;
                    IBizObj nodeInfo = app.appData
                                          .get("DA.Alronia.GetNodeInfoInsert", pms) as IBizObj;
                }
                else
                {
                    // Brand-new nodes get a fixed early date in their counts, so any real post
                    // date compares as newer when scarfThreads checks "counts.lastChildUpdated".
                    DateTime minDate = new DateTime(1753, 1, 1);//set to older then 'last topic'
                    obj.put("counts.dateUpdated", minDate);
                    obj.put("counts.dateCreated", minDate);
                    obj.put("counts.lastChildUpdated", minDate);
                }

                // Depth is only set for objects still new on entry; 0 root, 1 group, 2 forum, 3
                // thread, 4 reply.
                obj.put("depth", depth);
            }
            // A null title leaves the stored title alone, which is how the thread's first post
            // keeps the thread title.
            if (title != null && title.CompareTo(obj["title"]) != 0)
                obj.put("title", title);
            if(summary != null)
                obj.put("summary", summary);
            if(body != null)
                obj.put("body", body);
            if (userId != null)
                obj.put("counts.author.id", userId);
            // A parsable date is shifted by minus "timeDiffFromUTC" hours and used for updated,
            // created and publish dates. With timeDiffFromUTC 5, a parsed 14:00 becomes 09:00;
            // unparsable text leaves all three untouched.
            if (!Cmn.IsEmpty(updatedDate))
            {
                string date = updatedDate.Trim();
                DateTime dt;
                if (DateTime.TryParse(date, out dt))
                {
                    int timeDiffHr = (int)scarfInfo["timeDiffFromUTC"];
                    dt = dt.AddHours(timeDiffHr * -1);
                    obj.put("counts.dateUpdated", dt);
                    obj.put("counts.dateCreated", dt);
                    obj.put("publishDate", dt);
                }
            }

            // Saves through the current rule group only for still-new objects or when forced;
            // otherwise the caller gets the prepared but unsaved object.
            if (obj.isNew || forceUpdate)
            {
                IResults res = context.RuleGroup.execute(context, "updateArticle", obj);
            }

            return obj;//pass back to fork code
        }

        /// <summary>
        /// Scans one forum's thread list. It fills "$extId$" into "forumPageUrl", fetches page 1
        /// and reads the page count from the "lastPage" group of "forumPagesRegex". It processes
        /// page 1 inline, then starts the page chain at page 2 when more pages exist and either
        /// fullForumScan is set or page 1 reported new threads.
        /// </summary>
        public void fullyScarfForumThreads(IApplication app, IRuleContext context,
                                        IBizObj scarfInfo, IBizObj forumBizObj, string extId)
        {
            string forumPageUrl = (string)scarfInfo["forumPageUrl"];
            forumPageUrl = forumPageUrl.Replace("$extId$", extId);
            string pageHtml = getPageText(forumPageUrl, scarfInfo);
           
            //figure out total pages
            Regex forumPagesRegex = new Regex((string)scarfInfo["forumPagesRegex"], RegexOptions.Singleline);
            Match match = forumPagesRegex.Match(pageHtml ?? "");
            int totalPages = 1;
            // int.Parse throws on an empty or non-numeric "lastPage" capture, which ends this
            // forum's task; no match keeps one page.
            if (match.Success)
                totalPages = int.Parse(match.Groups["lastPage"].Value);

            writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='scanAllForumThreads' numPages='{1}' forumTitle='{2}' />",
                        scarfInfo["id"], totalPages, forumBizObj["title"]);

            //deal with page zero, which is the same as the page that the 'forumUrl' gives us
            bool foundNewThreads = scarfThreads(app, context, scarfInfo, forumBizObj["id"], pageHtml, true, 1, totalPages);
            bool fullForumScan = (bool)scarfInfo["fullForumScan"];
            //execute other pages if there are any, if we found new threads on page one or full forum scan, do all other pages
            if (totalPages > 1 && (fullForumScan || foundNewThreads))
            {
                // Sequential mode runs the chain inline; parallel mode queues it on the current
                // rule group.
                if (Cmn.IsFalse(scarfInfo["useParallel"]))
                {
                    context.RuleGroup.execute(context, "scarfForumThreadPage",
                        scarfInfo, 2, totalPages, forumBizObj, extId);
                }
                else
                {
                    context.RuleGroup.executeAsync(
                        context, "scarfForumThreadPage",
                        null/*parameters*/, null/*numThreads*/, scarfInfo, 2, totalPages, forumBizObj, extId);
                }
            }
        }

        /// <summary>
        /// Matches threads on one listing page, makes sure each has an article, and queues a post
        /// scan for those whose last post is newer than the baseline. The result is the flag set by
        /// the last non-ignored thread: true when it was newer. It starts as true, so a page with
        /// no (or only ignored) threads still asks for the next page.
        /// </summary>
        protected bool scarfThreads(IApplication app, IRuleContext context, IBizObj scarfInfo, object forumId,
                                    string html, bool pullPosts, int page, int totalPages)
        {
            string ignoreUsers = (string)scarfInfo["ignoreUsers"];
            //figure out last post
            string lastPostTime = null;
            DateTime lpt = DateTime.MinValue;
            // The baseline comes from the "lfp" clone placed in the context by scarfForumSet;
            // without it, or without an entry, each thread's own stored date is used instead.
            IBizObjList lfp = context["lfp"] as IBizObjList;
            if (lfp != null)
            {
                IBizObj forum = lfp.search("forumId", forumId, false);
                if (forum != null)
                {
                    lastPostTime = (string)forum["lastPostTime"];
                    // The stored last-post time is moved by plus "timeDiffFromUTC" hours before
                    // comparing, matching the comment's note that thread dates are local.
                    if (DateTime.TryParse(lastPostTime, out lpt))
                        lpt = lpt.AddHours((int)scarfInfo["timeDiffFromUTC"]);//local time!
                    //if we didn't find the forum, we have to process EVERYTHING
                }
            }

            IBizObjList threadList = app.bizObjMgr.createList("Article");
            Regex threadRegex = new Regex((string)scarfInfo["threadRegex"], RegexOptions.Singleline);
            MatchCollection threadMatches = threadRegex.Matches(html ?? "");
            bool doNextPage = true;

            // Only non-final pages are expected to be full, so a short last page does not log the
            // issue event.
            if ((int)scarfInfo["expectedThreadsPerPage"] != threadMatches.Count &&
                page != totalPages)
            {
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='forumThreadsFound-Issue' numThreads='{1}' expectedThreads='{2}' forumId='{3}' threadPage='{4}' totalPages='{5}' pageSize='{6}' />",
                        scarfInfo["id"], threadMatches.Count, scarfInfo["expectedThreadsPerPage"], forumId, page, totalPages, html.Length);
            }
            else
            {
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='forumThreadsFound' numThreads='{1}' forumId='{2}' threadPage='{3}' pageSize='{4}' />",
                        scarfInfo["id"], threadMatches.Count, forumId, page, html.Length);
            }
            // scarfInfo is shared by parallel tasks, so counter read-modify-writes are locked on
            // it.
            lock (scarfInfo)
            {
                scarfInfo.put("runtime.totalThreadsFound", (int)scarfInfo["runtime.totalThreadsFound"] + threadMatches.Count);
            }

            //track for logging various things
            string threadId = "Unknown";
            string threadName = "Unknown";
            // One failure, such as a non-numeric "replies" value in int.Parse, stops the rest of
            // this page, logs a trace and returns the flag as it stood.
            try
            {
                foreach (Match threadMatch in threadMatches)
                {
                    //check no-data users list
                    string noAvitarUserId = threadMatch.Groups["threadUserId"].Value;
                    // The thread starter's id is checked against the ignore list.
                    if (ignoreUsers.Contains("," + noAvitarUserId + ","))
                    {
                        continue;
                    }

                    threadId = threadMatch.Groups["id"].Value;
                    threadName = threadMatch.Groups["title"].Value.Trim();
                    string lastPostDate = fixupDateStr(threadMatch.Groups["lastUpdated"].Value.Trim());
                    // The expected post count handed on is replies + 1, counting the opening post;
                    // for example, 7 replies expects 8 posts.
                    int replies = int.Parse(threadMatch.Groups["replies"].Value);

                    DateTime lpd = DateTime.MinValue;
                    DateTime.TryParse(lastPostDate, out lpd);

                    // The thread is registered at depth 3 under the forum with forceUpdate false,
                    // so only brand-new threads are saved here.
                    IBizObj threadBizObj = setupForumBizObj(context, threadList.insertNew(), scarfInfo,
                                        threadId, forumId, 3/*depth*/, threadName,
                                        null/*summary*/, null/*body*/, null/*updatedDate*/,
                                        false, null/*userId*/, false);

                    // Without a stored forum time, the thread's own last-child date is shifted by
                    // plus "timeDiffFromUTC"; new threads carry the early date set in
                    // setupForumBizObj, so they always pass the test below.
                    DateTime childTime = (DateTime)threadBizObj["counts.lastChildUpdated"];//local time
                    if (lastPostTime != null)
                        childTime = lpt;
                    else//adjust from local -> utc time.
                        childTime = childTime.AddHours((int)scarfInfo["timeDiffFromUTC"]);//local time!

                    // Posts are pulled only when pullPosts is set and the page's last-post date is
                    // later than the baseline; an unparsable date stays at MinValue and never
                    // passes.
                    if (pullPosts && lpd > childTime)
                    {
                        doNextPage = true;
                        // Marking the thread not new makes setupForumBizObj skip its identity
                        // block when the first post reuses this object, and clearing dirty flags
                        // leaves only later changes pending.
                        threadBizObj.isNew = false;//temp hack
                        threadBizObj.clearDirtyFlags();//hack for now to make debugging easier below (before we put the author)
                        if (Cmn.IsFalse(scarfInfo["useParallel"]))
                        {
                            app.ruleMgr.execute(context, "scarfForumThreadPosts",
                                scarfInfo, threadBizObj, replies + 1);
                        }
                        else
                        {
                            // In parallel mode each thread's post scan is queued through the rule
                            // manager.
                            app.ruleMgr.executeAsync(
                                context, "scarfForumThreadPosts",
                                null/*parameters*/, null/*numThreads*/, scarfInfo, threadBizObj, replies + 1);
                        }
                    }
                    else
                    {
                        // An older thread sets the flag to false, but a later newer thread on the
                        // same page turns it true again.
                        doNextPage = false;//since we got to the point we hit the last access point
                    }
                }
            }
            catch (Exception /*ex*/)
            {
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='scarfThreadFailure' threadId='{1}' threadTitle='{2}' />",
                        scarfInfo["id"], threadId, threadName);
            }

            return doNextPage;
        }

        /// <summary>
        /// Scans one later page of a forum's thread list, then queues the next page, so pages run
        /// one after another as a chain. With "forumPageIndexMultiplier" above 1 the URL index is
        /// mult × (pageIndex − 1); for example, mult 25 and page 3 give 50. A multiplier of 0 or 1
        /// uses the page number itself.
        /// </summary>
        public void scarfForumThreadPage(IApplication app, IRuleContext context, IBizObj scarfInfo,
                                        int pageIndex, int totalPages, IBizObj forumBizObj, string extId)
        {
            int pageMult = (int)scarfInfo["forumPageIndexMultiplier"];

            int pi = pageIndex;
            if (pageMult > 1)
                pi = pageMult * (pageIndex - 1);
           
            string forumPageUrl = (string)scarfInfo["forumPageUrl"];
            forumPageUrl = forumPageUrl.Replace("$extId$", extId);
            // The page URL is the forum URL plus "forumPagePageIndexInfo" with "$pageIndex$"
            // filled in.
            string pageUrl = forumPageUrl +
                             ((string)scarfInfo["forumPagePageIndexInfo"]).Replace("$pageIndex$", pi.ToString());

            string pageHtml = getPageText(pageUrl, scarfInfo);
            // The real page number is passed for logging and the full-page check.
            bool foundNewThreads = scarfThreads(app, context, scarfInfo, forumBizObj["id"], pageHtml, true, pageIndex, totalPages);
            bool fullForumScan = (bool)scarfInfo["fullForumScan"];
            //do next page?
            if (pageIndex < totalPages && (fullForumScan || foundNewThreads))
            {
                if (Cmn.IsFalse(scarfInfo["useParallel"]))
                {
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='scarfForumThreadPage-NextPageSequential' forumId='{1}' pageIndex='{2}' totalPages='{3}' />",
                                scarfInfo["id"], extId, pageIndex, totalPages);
                    // The trace above logs the current page; ++pageIndex hands the next page to
                    // the recursive call.
                    context.RuleGroup.execute(context, "scarfForumThreadPage",
                                scarfInfo, ++pageIndex, totalPages, forumBizObj, extId);
                }
                else
                {
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='scarfForumThreadPage-NextPageParallel' forumId='{1}' pageIndex='{2}' totalPages='{3}' />",
                                scarfInfo["id"], extId, pageIndex, totalPages);
                    context.RuleGroup.executeAsync(
                        context, "scarfForumThreadPage",
                        null/*parameters*/, null/*numThreads*/, scarfInfo, ++pageIndex, totalPages, forumBizObj, extId);
                }
            }
            else
            {
                // The chain ends at the last page or at the first page that reports nothing newer.
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='scarfForumThreadPage-Done' forumId='{1}' pageIndex='{2}' totalPages='{3}' />",
                        scarfInfo["id"], extId, pageIndex, totalPages);
            }
        }

        /// <summary>
        /// Pulls every post of one thread. The external thread id is the text after the last '_' in
        /// the unique title; for example, "abc3_555" gives "555". The thread page count comes from
        /// "threadPagesRegex". The first post of page 1 fills the thread article itself, and the
        /// rest become depth-4 replies; the total found is compared with the expected count.
        /// </summary>
        public void scarfForumThreadPosts(IApplication app, IRuleContext context,
                                IBizObj scarfInfo, IBizObj threadBizObj, int expectedPosts)
        {
            string threadId = (string)threadBizObj["keyName"];
            string threadUniqueExtId = (string)threadBizObj["uniqueTitle"];
            threadUniqueExtId = threadUniqueExtId.Substring(threadUniqueExtId.LastIndexOf('_') + 1);
            string threadPageUrl = (string)scarfInfo["threadPageUrl"];
            threadPageUrl = threadPageUrl.Replace("$extId$", threadUniqueExtId);
            string pageHtml = getPageText(threadPageUrl, scarfInfo);
            string ignoreUsers = (string)scarfInfo["ignoreUsers"];

            //figure out total pages
            Regex threadPagesRegex = new Regex((string)scarfInfo["threadPagesRegex"], RegexOptions.Singleline);
            Match match = threadPagesRegex.Match(pageHtml ?? "");
            int totalPages = 1;
            if (match.Success)
            {
                // An empty or non-numeric "lastPage" capture keeps one page instead of throwing.
                if (!int.TryParse(match.Groups["lastPage"].Value, out totalPages))
                    totalPages = 1;//if empty, 1 is our lower bound (set above)
            }

            IBizObjList posts = app.bizObjMgr.createList("Article");
            // The thread page multiplier works like the forum one: above 1, page 3 with multiplier
            // 15 requests index 30.
            int threadPageMult = (int)scarfInfo["threadPageIndexMultiplier"];
            int postsFound = 0;
            for (int pageIndex = 1; pageIndex <= totalPages; ++pageIndex)
            {
                //NOTE: the first page of a thread (pageId== 1) is the same as the thread url
                //and doesn't contain the page index in the url!
                string localPageHtml = pageHtml;
                // Page 1 reuses the HTML fetched above; later pages append
                // "threadPagePageIndexInfo" to the thread URL.
                if (pageIndex > 1)
                {
                    int tpi = pageIndex;
                    if (threadPageMult > 1)
                        tpi = threadPageMult * (pageIndex - 1);
                    string threadPageUrl2 = threadPageUrl +
                                            ((string)scarfInfo["threadPagePageIndexInfo"]).Replace("$pageIndex$", tpi.ToString());
                    localPageHtml = getPageText(threadPageUrl2, scarfInfo);
                }

                //match text blobs
                Regex postRegex = new Regex((string)scarfInfo["postRegex"], RegexOptions.Singleline);
                MatchCollection postMatches = postRegex.Matches(localPageHtml ?? "");
                int postMatchCount = postMatches.Count;
                // The posts counter counts every regex match, including ignored users' posts.
                lock (scarfInfo)
                {
                    scarfInfo.put("runtime.totalPostsFound",
                        (int)scarfInfo["runtime.totalPostsFound"] + postMatchCount);
                }

                //quick test to see if we picked up all posts using regex
                if (pageIndex != totalPages &&
                    (int)scarfInfo["expectedPostsPerPage"] != postMatches.Count)
                {
                    writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='forumPostsFound-Issue1' numPosts='{1}' expectedPosts='{2}' url='{3}' pageSize='{4}' />",
                        scarfInfo["id"], postMatches.Count, scarfInfo["expectedPostsPerPage"], threadPageUrl, pageHtml.Length);
                }

                //build individual posts
                for (int postIndex = 0; postIndex < postMatchCount; ++postIndex)
                {
                    Match post = postMatches[postIndex];

                    // Posts by ignored users are dropped before any user lookup or save.
                    string userId = post.Groups["userId"].Value;
                    //check no-data users list
                    if (ignoreUsers.Contains("," + userId + ","))
                        continue;

                    string postId = post.Groups["postId"].Value;
                    string postDate = fixupDateStr(post.Groups["postDate"].Value.Trim());
                    string userName = fixupUserName(post.Groups["userName"].Value);
                    string joinDate = fixupDateStr(post.Groups["joinDate"].Value.Trim());
                    string avitar = post.Groups["avitar"].Value;
                    string location = post.Groups["location"].Value;
                    string title = post.Groups["title"].Value.Trim();//for comments only
                    // The thread's unique title keys the per-thread image counts inside
                    // filterBodyContent.
                    string content = filterBodyContent(app, context, scarfInfo, post.Groups["body"].Value,
                                            (string)threadBizObj["uniqueTitle"], userName);

                    //setup new post object
                    IBizObj postBizObj = null;
                    // The very first post of the thread reuses the thread object, so its body,
                    // author and date land on the thread article itself.
                    if (postIndex == 0 && pageIndex == 1)
                        postBizObj = threadBizObj;
                    else
                        postBizObj = posts.insertNew();

                    // The author is resolved, and created if needed, before the post is saved, so
                    // the post can carry the author id.
                    Guid author = checkForUser(app, scarfInfo, userName, userId, joinDate, location, avitar);
                    postBizObj.put("counts.author.id", author);//keep seperate for threadBizObj

                    // The first post keeps the thread's parent, depth 3 and title (null), and is
                    // force-saved. Because scarfThreads cleared isNew, postId does not change its
                    // unique title. Replies hang under the thread at depth 4 and are saved only
                    // when new.
                    if (postIndex == 0 && pageIndex == 1)
                        postBizObj = setupForumBizObj(context, postBizObj, scarfInfo,
                                    postId, threadBizObj["parentId"], 3/*depth*/, null/*title*/,
                                    null/*summary*/, content, postDate, true, author, Cmn.IsTrue(scarfInfo["localizeContent"]));
                    else
                        postBizObj = setupForumBizObj(context, postBizObj, scarfInfo,
                                    postId, threadBizObj["id"], 4/*depth*/, title,
                                    null/*summary*/, content, postDate, false, author, Cmn.IsTrue(scarfInfo["localizeContent"]));

                    // Only kept posts are counted, so ignored users or regex misses show up as the
                    // mismatch logged below.
                    ++postsFound;
                }
            }

            if (postsFound != expectedPosts)
            {
                writeTrace(app, scarfInfo, "<ForumScarf id='{0}' event='forumPostsFound-Issue2' numPosts='{1}' expectedPosts='{2}' url='{3}' />",
                        scarfInfo["id"], postsFound, expectedPosts, threadPageUrl);
            }
        }

        /// <summary>
        /// Rewrites a post body in three passes, each pass working on the previous one's output.
        /// First come configured "postReplacements": plain regex replaces, or "linc" entries built
        /// from s_lincImageMap. Next, site images from "postSiteImageRegex" are downloaded into the
        /// cache and replaced with the "newImageStructure" template. Last, any other &lt;img&gt;
        /// tags are cached and replaced the same way. filterExistingForumPosts reuses this on
        /// stored bodies.
        /// </summary>
        protected string filterBodyContent(IApplication app, IRuleContext context, IBizObj scarfInfo, string rawBody, string threadUniqueTitle, string userName)
        {
            //trim body
            string body = rawBody.Trim();

            //do simple post replacements as defined in xml scarfInfo.postReplacements
            MatchCollection matches = null;
            // Replacements run in list order, so a later rule sees the text produced by earlier
            // ones.
            foreach (IBizObj postReplacement in (IBizObjList)scarfInfo["postReplacements"])
            {
                Regex testevent = new Regex(postReplacement["regex"].ToString());
                // "linc" entries are rebuilt from s_lincImageMap instead of a fixed replacement
                // string.
                if ("linc".CompareTo(postReplacement["type"]) == 0)
                {//if we need special stuff
                    matches = testevent.Matches(body);
                    if (matches.Count != 0)
                    {
                        //use a faster string builder style replacement
                        //NOTE: This was about 3-4x faster in replacing a bunch of images.  I think Regex.Replace recompiled the replacement
                        //string via a reflection type process for each replacement.  When doing 10s to 100s of replaces,
                        //the resulting speed up seems to be worth the extra complexity.
                        int startIndex = 0;
                        StringBuilder sb = new StringBuilder(body.Length);
                        foreach (Match m in matches)
                        {
                            // The output is stitched as the gap before each match, then its
                            // replacement, with the tail added after the loop; for example,
                            // "a[X]b[Y]c" becomes "a" + r1 + "b" + r2 + "c". A "linc" match with
                            // no map entry is replaced by "", removing it.
                            string prefix = body.Substring(startIndex, (m.Index - startIndex));
                            sb.Append(prefix);
                            startIndex = m.Index + m.Length;
                            sb.Append(getLincReplacement(m));
                        }
                        sb.Append(body.Substring(startIndex));
                        body = sb.ToString();
                    }
                }
                else
                {//replace all matches with replacement
                    // Non-"linc" entries use the ordinary Regex.Replace with the entry's "replace"
                    // text, so $1-style references apply.
                    body = testevent.Replace(body, postReplacement["replace"].ToString());
                }
            }

            //process site images as needed
            string ourImageWebPath = "/" + scarfInfo["imageCache"] + "/";
            // The site image pass runs only when "postSiteImageRegex" is set.
            string imgRegexStr = (string)scarfInfo["postSiteImageRegex"];
            if (!Cmn.IsEmpty(imgRegexStr))
            {
                Regex imageRegexSite = new Regex((string)scarfInfo["postSiteImageRegex"], RegexOptions.Singleline);
                matches = imageRegexSite.Matches(body);
                if (matches.Count != 0)
                {
                    //use a faster string builder style replacement
                    //NOTE: This was about 3-4x faster in replacing a bunch of images.  I think Regex.Replace recompiled the replacement
                    //string via a reflection type process for each replacement.  When doing 10s to 100s of replaces,
                    //the resulting speed up seems to be worth the extra complexity.
                    StringBuilder sb = new StringBuilder(body.Length);
                    int startIndex = 0;
                    // Every matched site image is counted, including ones whose download later
                    // fails.
                    lock (scarfInfo)
                        scarfInfo.put("runtime.totalImagesFound", (int)scarfInfo["runtime.totalImagesFound"] + matches.Count);
                    foreach (Match m in matches)
                    {
                        string prefix = body.Substring(startIndex, (m.Index - startIndex));
                        sb.Append(prefix);
                        startIndex = m.Index + m.Length;
                        // The source URL is p1 + p2 + "." + p3 and the cache name is p2 + "." +
                        // p3; for example, p1 "site/img/", p2 "cat" and p3 "jpg" give
                        // "site/img/cat.jpg" and "cat.jpg".
                        string imageUrl = string.Format("{0}{1}.{2}",
                            m.Groups["p1"].Value,
                            m.Groups["p2"].Value,
                            m.Groups["p3"].Value);
                        string downloadAs = string.Format("{0}.{1}",
                            m.Groups["p2"].Value,
                            m.Groups["p3"].Value);

                        try
                        {
                            // The default cache folder is the poster's name without dots; the
                            // first "imageLocations" regex that matches the URL replaces it with
                            // that entry's "dir".
                            string siteUserName = cacheNameSegment(userName.Replace(".", ""));//for new image structure we want the dots removed
                            foreach (IBizObj siteUrlInfo in (IBizObjList)scarfInfo["imageLocations"])
                            {
                                Regex r = new Regex((string)siteUrlInfo["regex"]);
                                if (r.Match(imageUrl).Success)
                                {
                                    siteUserName = (string)siteUrlInfo["dir"];
                                    break;//stop at first success
                                }
                            }

                            //NOTE: Since we only allow downloading from 'imageLocations' (above), there can be no collisions...
                            downloadAs = siteUserName + "/" + cacheNameSegment(downloadAs.Substring(downloadAs.LastIndexOf("/") + 1));

                            // The cache name is the folder plus the cleaned last path segment; the
                            // download and the linc map entry both use it.
                            downloadImageIntoCache(app, scarfInfo, imageUrl, downloadAs);
                            // The original file name is recorded so later "linc" replacements can
                            // point at the cached copy.
                            setupImageForLincRef(app, scarfInfo, m, downloadAs);

                            // Site images always use the thumbnail form of "newImageStructure".
                            string imageRes = "Thumbnail/";

                            string imgResp = ((string)scarfInfo["newImageStructure"])
                                                .Replace("$ourImageName$", downloadAs)
                                                .Replace("$imageRes$", imageRes);
                            sb.Append(imgResp);

                            //track total images per thread
                            lock (scarfInfo)
                            {
                                // Per-thread image counts are kept in a map keyed by the thread's
                                // unique title; a first image sets 1.
                                IMap thread2Imgs = scarfInfo["runtime.threadsWithImages"] as IMap;
                                if (thread2Imgs.containsField(threadUniqueTitle))
                                    thread2Imgs[threadUniqueTitle] = ((int)thread2Imgs[threadUniqueTitle]) + 1;
                                else
                                    thread2Imgs[threadUniqueTitle] = 1;
                            }
                        }
                        catch (Exception /*ex*/)
                        {
                            //NOTE: since this is just about dealing with images, just add
                            //orig image back into the stream
                            sb.Append(body.Substring(m.Index, m.Length));
                        }
                    }
                    sb.Append(body.Substring(startIndex));
                    body = sb.ToString();
                }
            }

            //process non-site images as needed (for matages etc.)
            matches = s_generalImgRegex.Matches(body);
            // The general image pass uses the static <img> regex and runs on every body.
            if (matches.Count != 0)
            {
                //use a faster string builder style replacement
                //NOTE: This was about 3-4x faster in replacing a bunch of images.  I think Regex.Replace recompiled the replacement
                //string via a reflection type process for each replacement.  When doing 10s to 100s of replaces,
                //the resulting speed up seems to be worth the extra complexity.
                StringBuilder sb = new StringBuilder(body.Length);
                int startIndex = 0;
                lock (scarfInfo)
                    scarfInfo.put("runtime.totalImagesFound", (int)scarfInfo["runtime.totalImagesFound"] + matches.Count);
                // "leaveImageOrigSizeIfContains" is a comma list of substrings; an image URL
                // containing one is shown at full size without the thumbnail link.
                string[] leaveAlones = ((string)scarfInfo["leaveImageOrigSizeIfContains"]).Split(new char[] { ',' });
                foreach (Match m in matches)
                {
                    string prefix = body.Substring(startIndex, (m.Index - startIndex));
                    sb.Append(prefix);
                    startIndex = m.Index + m.Length;
                    string imageUrl = m.Groups["src"].Value;
                    string downloadAs = null;

                    // Images already under our "/" + imageCache + "/" path are copied through
                    // unchanged and not downloaded again.
                    if (imageUrl.Contains(ourImageWebPath))
                    {
                        sb.Append(m.Groups[0].Value);
                        continue;
                    }

                    // An absolute URL's cache name starts from host plus path; a relative src is
                    // both the cache name and a path appended to "baseSiteUrl". Only the last
                    // segment survives below, so "host/a/b/pic.jpg" becomes "pic.jpg".
                    if (imageUrl.StartsWith("http"))
                    {
                        Uri ownerCheck = new Uri(imageUrl);
                        downloadAs = string.Format("{0}/{1}", ownerCheck.Host, ownerCheck.LocalPath);
                    }
                    else
                    {
                        downloadAs = imageUrl;
                        imageUrl = (string)scarfInfo["baseSiteUrl"] + "/" + imageUrl;
                    }
                    try
                    {
                        // Here the user name keeps its dots, unlike the site image pass.
                        string siteUserName = cacheNameSegment(userName);//for user thread image
                        foreach (IBizObj siteUrlInfo in (IBizObjList)scarfInfo["imageLocations"])
                        {
                            Regex r = new Regex((string)siteUrlInfo["regex"]);
                            if (r.Match(imageUrl).Success)
                            {
                                siteUserName = (string)siteUrlInfo["dir"];
                                break;//stop at first success
                            }
                        }
                        downloadAs = siteUserName + "/" + cacheNameSegment(downloadAs.Substring(downloadAs.LastIndexOf("/") + 1));//for urls like: d.imageshack.us/img222/7108/290542577bd56d707e7naj7.jpg

                        downloadImageIntoCache(app, scarfInfo, imageUrl, downloadAs);

                        string imageRes = "Thumbnail/";//start as thumbnail by default
                        // The first contained substring wins, switching to full size and the
                        // "newImageStructureNoLink" template.
                        foreach (string leaveAloneIfContains in leaveAlones)
                            if (imageUrl.Contains(leaveAloneIfContains))
                            {
                                imageRes = "";
                                break;
                            }

                        string imgResp = null;
                        if (Cmn.IsEmpty(imageRes))
                            imgResp = ((string)scarfInfo["newImageStructureNoLink"])
                                        .Replace("$ourImageName$", downloadAs)
                                        .Replace("$imageRes$", imageRes);
                        else
                            imgResp = ((string)scarfInfo["newImageStructure"])
                                        .Replace("$ourImageName$", downloadAs)
                                        .Replace("$imageRes$", imageRes);
                        sb.Append(imgResp);

                        //track total images per thread
                        lock (scarfInfo)
                        {
                            IMap thread2Imgs = scarfInfo["runtime.threadsWithImages"] as IMap;
                            if (thread2Imgs.containsField(threadUniqueTitle))
                                thread2Imgs[threadUniqueTitle] = ((int)thread2Imgs[threadUniqueTitle]) + 1;
                            else
                                thread2Imgs[threadUniqueTitle] = 1;
                        }
                    }
                    catch (Exception /*ex*/)
                    {
                        //NOTE: since this is just about dealing with images, just add
                        //orig image back into the stream
                        sb.Append(body.Substring(m.Index, m.Length));
                    }
                }
                sb.Append(body.Substring(startIndex));
                body = sb.ToString();
            }

            return body;
        }

        /// <summary>
        /// Stores a cached image path under the original file name from the match's "title" group,
        /// taking the text before the last '-', trimmed, with dots turned into '@'. For example, a
        /// title "photo.jpg - 12 KB" stores "photo@jpg" → "/img/&lt;imageCache&gt;/&lt;ourImg&gt;".
        /// Entries are put with "expire in 5 min" in a static map shared across all configs.
        /// </summary>
        protected void setupImageForLincRef(IApplication app, IBizObj scarfInfo, Match matchInfo, string ourImg)
        {
            //NOTE:  our goal is to store the orig image name, so we can fixup lingering links if/when the
            //image gets downloaded at a later time (or perhaps never)

            string title = matchInfo.Groups["title"].Value;
            if (!Cmn.IsEmpty(title))
            {
                int index = title.LastIndexOf('-');
                if (index != -1)
                {
                    string fileName = title.Substring(0, index).Trim().Replace('.', '@');
                    s_lincImageMap.put(fileName, string.Format(
                                            "/img/{0}/{1}",
                                            scarfInfo["imageCache"],
                                            ourImg), "expire in 5 min");
                }
            }
        }
        /// <summary>
        /// Looks up the whole "title" group, dots turned into '@', in s_lincImageMap and returns an
        /// anchor from s_lincImgRef with the cached path as href and the title as text. It returns
        /// "" when the title is empty or no entry exists, which deletes the matched text in the
        /// caller.
        /// </summary>
        protected string getLincReplacement(Match matchInfo)
        {
            string repl = "";

            string title = matchInfo.Groups["title"].Value;
            string key = title.Replace('.', '@');
            if (!Cmn.IsEmpty(title) && s_lincImageMap.containsField(key))
            {
                string fileName = s_lincImageMap[key].ToString();
                repl = string.Format(s_lincImgRef,
                            fileName,
                            title);
            }

            return repl;
        }

        /// <summary>
        /// Reprocesses bodies already stored for a config. It finds the root by unique title id +
        /// "0_", the form setupForumBizObj gives a depth-0 root with an empty extId, and loads the
        /// entire tree beneath it with full details. Each body goes through filterBodyContent, and
        /// only articles whose body changed are reloaded in full and saved with the new body.
        /// </summary>
        public void filterExistingForumPosts(IApplication app, IRuleContext context, IBizObj scarfInfo)
        {
            //determine base forum id
            Guid forumId = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle",
                            scarfInfo["id"] + "0_", "Forum").CallResults as Guid;

            //query ALL forum posts
            FlexiMap pms = new FlexiMap();
            pms["objectTreeName"] = "Forum";
            pms["companyId"] = Alronia.BaseBizRules.ActiveCompanyId;
            pms["parentId"] = forumId;//the 'dump' forum
            pms["entireTree"] = true;
            pms["listDetailLevel"] = DetailLevel.fullDetails;
            IResults results = app.ruleMgr.execute("getArticles", pms, null);
            IBizObjList arts = results.CallResults as IBizObjList;

            //filter bodies;
            int count = 0;
            // The query result is used as a list without a null check.
            foreach (IBizObj art in arts)
            {
                string origBody = (string)art["body"];
                string newBody = filterBodyContent(app, context, scarfInfo,
                                    origBody, (string)art["uniqueTitle"], art["counts.author.userName"].ToString());
                // Unchanged bodies skip both the detail load and the save.
                if (newBody.CompareTo(origBody) != 0)
                {
                    IBizObj fullart = context.RuleGroup.execute(context, "getArticleDetail",
                                        art["id"], // articleID
                                        null,
                                        false,			// attachTrans
                                        DetailLevel.fullDetails,
                                        false, false, null
                                        ).CallResults as IBizObj;
                    fullart.put("body", newBody);

                    // The context flags are reset before every save so updateArticle sees
                    // translations allowed.
                    setupContext(context, true);//cannot do translations in parallelized code flow yet

                    app.ruleMgr.execute(context, "updateArticle", fullart);
                }
                ++count;
            }
        }

        /// <summary>
        /// Maps a forum poster to a local user and contact and returns the user id. Keys are
        /// prefixed with "userIdPrefix"; for example, prefix "fs", user "bob" and ext id "42" give
        /// "fs.bob" and "fs.42". The contact is looked up by ext id, then the user by name, and a
        /// new member is signed up when neither exists. The contact is then filled in, saved
        /// through "updateContact", and counted in the runtime stats.
        /// </summary>
        protected Guid checkForUser(IApplication app, IBizObj scarfInfo, string userName, string extUserId,
                                    string dateJoined, string location, string avitar)
        {
            Guid userId = null;
            //first, test to see if we have the user in our system...
            //NOTE: for the userName based check to have any meaning, it needs to be 
            //prefixed by the site... hence the scarfInfo.userIdPrefix in it (for uniqueness)
            string siteUserName = scarfInfo["userIdPrefix"] + "." + userName;
            string siteExtUserId = scarfInfo["userIdPrefix"] + "." + extUserId;
            IMap uniqueUsers = scarfInfo["runtime.uniqueUsers"] as IMap;
            IBizObj siteUserBizObj = null;
            IBizObj siteContactInfo = app.ruleMgr.execute("getContactDetailFromExtId",
                                        siteExtUserId).CallResults as IBizObj;

            if (siteContactInfo == null)
            {
                siteUserBizObj = app.ruleMgr.execute("getUserFromUserName",
                                        siteUserName).CallResults as IBizObj;
                if (siteUserBizObj == null)
                {
                    //call process sign up
                    IBizObj newUser = app.bizObjMgr.create("SignUpInfo");
                    //root user
                    newUser.put("productKey", "UM-BasicMember-NB");
                    // userId is set inside this call, and the contact id below reuses it, so user
                    // and contact share one id.
                    newUser.put("rootUserInfo.id", userId = new Guid());
                    newUser.put("rootUserInfo.userName", siteUserName);
                    // The new member gets a random 24-character password, written to both password
                    // fields.
                    string newPassword = new Alronia.Gui.RandomStringGenerator(24, 24, null, false).generateRandomString();
                    newUser.put("rootUserInfo.password", newPassword);
                    newUser.put("rootUserInfo.password2", newPassword);
                    //contact sib
                    newUser.put("contactInfo.id", newUser["rootUserInfo.id"]);
                    DateTime dd = DateTime.UtcNow;
                    // A present but unparsable dateJoined makes TryParse set dd to
                    // DateTime.MinValue; an empty one keeps the current UTC time.
                    if (!Cmn.IsEmpty(dateJoined))
                        DateTime.TryParse(dateJoined.Trim(), out dd);
                    newUser.put("rootUserInfo.dateCreated", dd);
                    newUser.put("rootUserInfo.dateUpdated", DateTime.UtcNow);
                    IResults res = app.ruleMgr.execute("processNewUserSignUp", newUser, null, false);
                }
                else
                    userId = siteUserBizObj["id"] as Guid;
            }
            else
            {
                userId = siteContactInfo["id"] as Guid;
            }

            if (siteContactInfo == null)
            {
                // Only an already existing user has its contact loaded; a new signup or a user
                // with no contact gets a fresh Contact below.
                if (siteUserBizObj != null && !siteUserBizObj.isNew)
                {
                    siteContactInfo = app.ruleMgr.execute("getContactDetail",
                                        userId).CallResults as IBizObj;
                }
                if (siteContactInfo == null)
                {
                    //fill out new contact
                    siteContactInfo = app.bizObjMgr.create("Contact");
                    siteContactInfo.put("id", userId);
                    // New contacts take the Customer type id from appData and the active company.
                    siteContactInfo.put("type.id", BaseBizRule.App.appData["contactOptions.types.(name:Customer).id"]);
                    siteContactInfo.put("companyId", Alronia.BaseBizRules.ActiveCompanyId);
                }
            }

            // The ext id is always written, so the next run finds this contact by ext id and skips
            // the name lookup.
            siteContactInfo.put("extId", siteExtUserId);

            //NOTE: we don't test if user id is 'anonymous' as each site will have a custom such thing...
            if (!((string)scarfInfo["leaveExtContactOptionsAlone"]).Contains("," + extUserId + ","))
            {
                siteContactInfo.put("isUser", true);
                siteContactInfo.put("location", location);

                //fixup avitar
                string gravitar = "";
                // Avatars starting with the gravatar URL are not downloaded and leave
                // "avitarImage" empty. A relative avatar is prefixed with "baseSiteUrl" and cached
                // as user name plus last path segment.
                if (!Cmn.IsEmpty(avitar) && !avitar.StartsWith("http://www.gravatar.com/"))
                {
                    if(!avitar.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
                        avitar = scarfInfo["baseSiteUrl"] + "/" + avitar;

                    gravitar = cacheNameSegment(userName) + "/" + cacheNameSegment(avitar.Substring(avitar.LastIndexOf('/') + 1));
                    downloadImageIntoCache(app, scarfInfo, avitar, gravitar);
                }
                siteContactInfo.put("avitarImage", gravitar);
            }

            IResults results = app.ruleMgr.execute("updateContact", siteContactInfo, false);

            lock (scarfInfo)
            {
                // Dots become underscores in the unique-user key, for example "fs.bob" → "fs_bob",
                // and each call adds one to that user's count.
                string uniqueKey = siteUserName.Replace('.', '_');
                if (uniqueUsers.containsField(uniqueKey))
                    uniqueUsers.put(uniqueKey, (int)uniqueUsers.get(uniqueKey) + 1);
                else
                    uniqueUsers.put(uniqueKey, 1);
                if (siteUserBizObj == null)
                    scarfInfo.put("runtime.totalNewUsersFound",
                        (int)scarfInfo["runtime.totalNewUsersFound"] + 1);
            }

            return userId;
        }

        /// <summary>
        /// Makes a string usable as one cache path segment: ':', '/' and '\' become '_'. A segment
        /// made only of dots and spaces has its dots replaced too, so ".." becomes "__". null is
        /// returned as is and "" stays "".
        /// </summary>
        private static string cacheNameSegment(string name)
        {
            if (name == null)
                return name;
            string seg = name.Replace(':', '_');
            foreach (char c in s_dirDiv)
                seg = seg.Replace(c, '_');
            if (seg.Length != 0 && seg.Trim().Trim('.').Length == 0)
                seg = seg.Replace('.', '_');
            return seg;
        }

        public static char[] s_dirDiv = new char[] { '/', '\\' };
        /// <summary>
        /// Matches &lt;img ...&gt; tags lazily up to the first "/&gt;", capturing the quoted src as
        /// "src" with either quote style, in any case; a tag without "/&gt;" after its src is not
        /// matched.
        /// </summary>
        public static Regex s_generalImgRegex = new Regex(@"<img.*?src=[""'](?'src'.*?)[""'].*?/>",
                                RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Static, so linc entries are shared across every config and thread until their
        /// five-minute expiry.
        /// </summary>
        private static FlexiMap s_lincImageMap = new FlexiMap();
        /// <summary>
        /// {0} is the cached image path used as href and {1} is the original title shown as link
        /// text.
        /// </summary>
        private static string s_lincImgRef = "<a href='{0}' target='_blank'>{1}</a>";
    }
}
