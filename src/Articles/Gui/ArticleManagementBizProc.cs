/*
 * Backs article list and detail screens. It picks the rules that list, fetch, update and delete
 * articles, and turns process state values such as "pid", "id" and "search" into rule parameters.
 * The parent id comes from getActivePid, which returns either a root article resolved through an
 * association name (cached in m_realPid until clearRetrievedData resets it) or the raw "pid". A
 * string "pid" becomes a Guid when it parses as one. getBizObjListRuleParameters keeps its
 * ArticleListOptions in m_options, which getCurrentItemIndex reads afterwards. Rows reported by
 * bizObjCheckedChanged drive the bulk delete and move actions, and updateActionState sets action
 * availability from CanEdit, CurrentEditPrivilege and the in-progress add object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Gui;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace Articles.Gui
{
    public class ArticleManagementBizProc : BaseBusinessProcess
    {
        /// <summary>
        /// Defaults to true and is turned off only by an explicit false "checkForValidPid" value.
        /// While true, a missing "pid" gives an empty list without calling the list rule (see
        /// getBizObjList and shouldCallGetBizObjListRule).
        /// </summary>
        protected bool m_checkForValidPid = true;
        /// <summary>
        /// While true, getCurrentBizObj chooses between the template rule and the detail rule on
        /// every call. While false, the details rule name is left as it is.
        /// </summary>
        protected bool m_canChangeDetailsBizRule = true;
        /// <summary>
        /// Rule run by updateArtForm. An empty name turns form submission into a no-op.
        /// </summary>
        protected string m_updateArtFormBizRule = "updateUserArtFormData";
        /// <summary>
        /// Rows last reported as checked in the list. When it has elements, deleteBizObj and
        /// moveSelectedUnderParent act on all of them instead of only the current article.
        /// </summary>
        protected IBizObjList m_checkedArticles = null;
        /// <summary>
        /// Raw form data kept after a submission reported invalid values, so showData can push it
        /// back into the user form displays.
        /// </summary>
        protected string m_userArtFormData = null;

        /// <summary>
        /// Options built by the latest list rule call. getCurrentItemIndex prefers its
        /// CurrentItemIndex unless that is -1.
        /// </summary>
        protected ArticleListOptions m_options = null;

        /// <summary>
        /// Parent id resolved through the association name. getActivePid caches it here, and
        /// clearRetrievedData clears it so a changed pid is resolved again.
        /// </summary>
        protected Guid m_realPid = null;



        public ArticleManagementBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        public override void initialize()
        {
            base.initialize();
            m_checkForValidPid = !Cmn.IsFalse(m_procState["checkForValidPid"]);
        }

        public virtual string UseAssociationName
        {
            get
            {
                // The raw name lives in State.State, but the getter returns a composed key. For
                // example, name "Gallery" with pid "42" gives "SysRootCore_Gallery,Gallery42".
                // Because of this, reading the property back does not return what the setter
                // stored.
                if (State == null)
                    return null;
                string name = (string)State.State["useAssociationName"];

                if (!Cmn.IsEmpty(name))
                    return new StringBuilder(name.Length + 25)
                        .Append("SysRootCore_")
                        .Append(name)
                        .Append(',')
                        .Append(name)
                        .Append(m_procState["pid"])
                        .ToString();
                else
                    return null;
            }
            set { if (State != null) State.State["useAssociationName"] = value; }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getArticles";
            m_updateBizObjRule = "updateArticle";
            m_deleteBizObjRule = "deleteArticle";
        }

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                // Privilege lookup order: the key is the current article's id, or the "id" state
                // value when no article is loaded. If that key is not in the principal's
                // "AppFunctions" tree and an article is loaded, the article's parentId is tried,
                // then its rootId, then the ManageArticles privilege.
                object idName = m_procState["id"];
                string idKey = idName == null ? null : idName.ToString();

                Swaf.Security.Privileges priv = Swaf.Security.Privileges.NotSet;
                bool tryCurrentBizObj = m_currentBizObj != null;

                INameAddressSupport funcTree = (INameAddressSupport)CurrentPrincipal.get("AppFunctions");
                string rootKey = m_currentBizObj == null ? idKey : m_currentBizObj.get("id").ToString();
                // A null key (no article loaded and no "id") skips straight to the pid lookup
                // below.
                if (rootKey != null)
                {
                    if (funcTree.containsField(rootKey))
                        priv = (Swaf.Security.Privileges)funcTree.get(rootKey);
                    else if (m_currentBizObj != null)
                    {
                        // The assignment inside each condition rewrites rootKey, so the get that
                        // follows reads the key that was just matched.
                        if (m_currentBizObj.get("parentId") != null
                            && funcTree.containsField(rootKey = m_currentBizObj.get("parentId").ToString()))
                            priv = (Swaf.Security.Privileges)funcTree.get(rootKey);
                        else if (m_currentBizObj.get("rootId") != null
                            && funcTree.containsField(rootKey = m_currentBizObj.get("rootId").ToString()))
                            priv = (Swaf.Security.Privileges)funcTree.get(rootKey);
                        else
                            priv = this.CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles");
                    }
                }

                // Anything still unresolved gets a second lookup using "pid" as the key, falling
                // back to ManageArticles again.
                if (priv == Swaf.Security.Privileges.NotSet)
                {
                    idName = m_procState["pid"];
                    idKey = idName == null ? null : idName.ToString();

                    if (!Swaf.Cmn.IsEmpty(idKey) && funcTree.containsField(idKey))
                        priv = (Swaf.Security.Privileges)funcTree.get(idKey);
                    else
                        priv = this.CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles");
                }

                // Callers never see NotSet; an unresolved privilege is reported as None.
                return priv == Swaf.Security.Privileges.NotSet ? Swaf.Security.Privileges.None : priv;
            }
        }

        public override void clearRetrievedData(bool includingCurrentSelected)
        {
            base.clearRetrievedData(includingCurrentSelected);

            // Dropping the in-progress add object and the cached association parent makes both be
            // rebuilt on the next retrieval.
            State.InProgressAddBizObj = null;

            m_realPid = null;
        }

        public override IBizObj createNewBizObj()
        {
            return setupNewBizObj(this.App.bizObjMgr.create(BizObjTypeName));
        }

        protected override string BizObjTypeName
        {
            get { return "Article"; }
        }

        protected override IBizObj setupSelectedBizObj(object keyValue, object source)
        {
            // A Guid key is used as is. A string key is parsed as a Guid, and if that fails it is
            // looked up as a unique title in ArticleTreeName. A key of any other type reaches the
            // base call as null.
            Guid guidId = keyValue as Guid;
            if (guidId == null && keyValue is string)
            {
                guidId = Guid.TryParse((string)keyValue);
                if (guidId == null)
                {
                    IResults res = App.ruleMgr.execute("getArticleIdFromUniqueTitle", keyValue, ArticleTreeName);
                    guidId = res.CallResults as Guid;
                }
            }
            return base.setupSelectedBizObj(guidId, source);
        }

        protected virtual IBizObj setupNewBizObj(IBizObj obj)
        {
            // The parent comes from the active pid without forced creation. When there is none and
            // no association is in use, the current article's parent is reused, so the new article
            // becomes its sibling.
            object parentId = getActivePid(false);
            if (parentId == null && Cmn.IsEmpty(UseAssociationName))
            {
                if (CurrentBizObj != null)
                    parentId = CurrentBizObj.get("parentId");
            }
            // A string parent such as the unique title "news" is resolved to the id returned by
            // the title lookup. An empty string becomes no parent.
            if (parentId is string)
            {
                if (!Cmn.IsEmpty(parentId))
                {
                    IResults res = App.ruleMgr.execute("getArticleIdFromUniqueTitle", parentId, ArticleTreeName);
                    parentId = res.CallResults;
                }
                else
                    parentId = null;
            }

            obj.put("parentId", parentId);
            // artId copies the id just stored, so both fields start with the same value.
            obj.put("id", new Guid());
            obj.put("artId", obj.get("id"));
            obj.put("counts.author.id", CurrentUser.get("id"));
            obj.put("treeName", ArticleTreeName);
            obj.put("companyId", ActiveCompanyId);

            return obj;
        }

        protected override object convertValueToKeyType(object val)
        {
            // Order of checks: a Guid passes through, and any value whose text parses as a Guid
            // becomes that Guid. Any other string is looked up as a unique title. Any other value
            // is returned unchanged; for example, the int 5 fails the parse and comes back as 5.
            Guid gid;
            if (val is Guid)
                return val;
            if (val != null && Guid.TryParse(val.ToString(), out gid))
                return gid;
            else if (val is string)
            {
                IResults res = App.ruleMgr.execute("getArticleIdFromUniqueTitle", val, ArticleTreeName);
                return res.CallResults;
            }
            else
                return val;
        }


        protected override void getBizObjList()
        {
            object pid = m_procState["pid"];

            // With the check active and no pid, the list is recorded as retrieved and empty,
            // without calling the list rule.
            if (m_checkForValidPid && pid == null)
            {
                m_bizobjs = null;
                m_retrievedBizObjList = true;
            }
            else
            {
                base.getBizObjList();
            }
        }

        protected override int getCurrentItemIndex()
        {
            // A value of -1 means the last list call did not supply an index, so the base
            // calculation is used.
            if (m_options != null && m_options.CurrentItemIndex != -1)
                return m_options.CurrentItemIndex;

            return base.getCurrentItemIndex();
        }

        protected override object[] calculateParentBizObjIds()
        {
            object[] parentIds = base.calculateParentBizObjIds();

            // Since we modify the returned list (instead of creating a new one), rule tables that cache the call
            //  will see the same parameters regardless of the call site.
            if (parentIds != null && parentIds.Length == 1)
            {
                // A single parent id is replaced with the resolved active pid, so association and
                // unique-title pids reach the list rule in resolved form. Arrays of any other
                // length pass through unchanged.
                parentIds[0] = getActivePid(false);
            }

            return parentIds;
        }

        protected virtual string ArticleTreeName
        {
            get { return "Articles"; }
        }

        protected virtual bool CreateParentsIfNoExist
        {
            // Only an explicit true "autoCreateParents" value enables parent creation.
            get { return State != null && Cmn.IsTrue(State.State["autoCreateParents"]); }
        }

        protected virtual object getActivePid(bool forceCreate)
        {
            // Association logic
            if (m_realPid == null && !Cmn.IsEmpty(UseAssociationName))
            {
                // With an association name, the root is resolved only when pid is non-empty, and
                // the result is kept only when it is a Guid. A non-Guid result leaves m_realPid
                // null, so the rule runs again on the next call.
                object pid = m_procState["pid"];
                if (!Cmn.IsEmpty(pid))
                {
                    m_realPid = App.ruleMgr.execute("getRootAssociatedArticleId", UseAssociationName, forceCreate, ArticleTreeName).CallResults as Guid;
                }
            }

            object ret = m_realPid;

            // Base processing logic
            if (ret == null && Cmn.IsEmpty(UseAssociationName))
            {
                ret = m_procState["pid"];

                Guid gid = null;
                // A pid string that parses as a Guid is converted. Any other pid, for example
                // "docs", stays as it is unless parent creation is enabled, in which case the rule
                // resolves it with creation forced on.
                if (ret is string && (gid = Guid.TryParse(ret.ToString())) != null)
                    ret = gid;

                if (CreateParentsIfNoExist && !(ret is Guid))
                {
                    ret = App.ruleMgr.execute("getRootAssociatedArticleId", ret, true, ArticleTreeName).CallResults;
                }
            }

            return ret;
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort, bool fromRequestForParents)
        {
            // A fresh options object on each call replaces the one getCurrentItemIndex reads.
            m_options = new ArticleListOptions();

            object searchText = m_procState["search"];
            if (!Cmn.IsEmpty(searchText))
                m_options.SearchText = (string)searchText;

            object tempParentId = parentId;
            // An empty string parent is treated as no parent at all.
            if ("".Equals(tempParentId))
                tempParentId = null;
            // Only the "$PageName$" token is replaced. For example, host view
            // "/site/help/faq.aspx" gives page "faq", so "$PageName$-docs" becomes "faq-docs". A
            // "$" without that token leaves the text unchanged.
            if (tempParentId is string && ((string)tempParentId).Contains("$"))
            {
                string pageName = m_procState.BPC.HostView.ViewName;
                pageName = pageName.Substring(pageName.LastIndexOf('/') + 1);
                if (pageName.EndsWith(".aspx"))
                    pageName = pageName.Substring(0, pageName.Length - 5);
                tempParentId = ((string)tempParentId).Replace("$PageName$", pageName);
            }

            m_options.ParentId = tempParentId;

            // The level may be stored as the enum itself or as its name. Enum.Parse throws on a
            // name it does not know. Any other value falls back to idAndTitle.
            object listDetailLevel = State.State["listDetailLevel"];
            if (listDetailLevel is string)
                listDetailLevel = Enum.Parse(typeof(DetailLevel), (string)listDetailLevel);
            DetailLevel level = listDetailLevel is DetailLevel ? (DetailLevel)listDetailLevel : DetailLevel.idAndTitle;

            m_options.Details = level;
            m_options.StripLeading = !CanEdit;       // Strip leading should align with the editability given to the user

            if (fromRequestForParents)
            {
                // A request for parents lists only the ancestors, with their counts, not the
                // article itself or the whole tree.
                m_options.IncludeSelf = false;
                m_options.EntireTree = false;
                m_options.IncludeCounts = true;
            }
            // Only a Guid "id" is used. A string id leaves CurrentItemId null, which also turns
            // off the search for the item's index.
            m_options.CurrentItemId = m_procState["id"] as Guid;
            m_options.FindCurrentItemIndex = m_options.CurrentItemId != null;

            if (m_procState["editSessionId"] is Guid)
                m_options.EditSessionId = (Guid) m_procState["editSessionId"];

            setupGetArticleListMacros(m_options);

            // The process state and the options are passed together as a single parameter,
            // followed by the filter and sort object.
            NameAddressStack inheritStack = new NameAddressStack(State.State, m_options);

            return new object[] { inheritStack, filterSort };
        }

        /// <summary>
        /// Empty hook that subclasses override to set extra macros on the options before the list
        /// rule runs.
        /// </summary>
        protected virtual void setupGetArticleListMacros(ArticleListOptions options)
        {
        }

        protected override bool CanMoveNextPrev
        {
            get
            {
                bool can = false;
                string id = State.Id;
                // A non-empty list always allows moving. Before any retrieval, the answer is
                // estimated from state: a set pid that differs from id counts as movable. After a
                // retrieval that returned nothing, the answer is false.
                if (m_bizobjs != null && m_bizobjs.Count > 0)
                    can = true;
                else
                    if (!m_retrievedBizObjList)
                    {
                        // Optimize to prevent additional db hit
                        if (m_calcdCanMove != -1)
                            can = m_calcdCanMove == 1;
                        else
                        {
                            object oldPid = m_procState["pid"];
                            object oldId = m_procState["id"];
                            can = oldPid != null && !oldPid.Equals(oldId);
                            m_calcdCanMove = can ? 1 : 0;
                        }
                    }
                return can;
            }
        }

        /// <summary>
        /// Cached estimate for CanMoveNextPrev: -1 means not yet computed, 1 means can move, 0
        /// means cannot.
        /// </summary>
        private int m_calcdCanMove = -1;

        protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            string newid = State.Id;
            // Special case for new link element
            return parentBizObjId != null || ! m_checkForValidPid;
        }


        protected override object[] getDetailsBizRuleParameters(object bizObjKey)
        {
            DetailLevel details = DetailLevel.fullDetails;
            if (State.State["displayDetailLevel"] is DetailLevel)
                details = (DetailLevel)State.State["displayDetailLevel"];

            // Counts are incremented when "incrementCounts" is unset or true. A value such as
            // "false" turns counting off.
            bool incrementCounts = Cmn.IsEmpty(State.State["incrementCounts"]) || Cmn.IsTrue(State.State["incrementCounts"]);

            bool canIncludeeCheckedOut = true;      // Can always get this item - we'll show locked in the UI
            if (CanEdit)
                canIncludeeCheckedOut = false;      // Unless changing it. In which case, we want the validations applied

            // The position of each value is fixed for the details rule: key, null, true, detail
            // level, count flag, checked-out flag, null.
            return new object[] { bizObjKey, null, true, details, incrementCounts, canIncludeeCheckedOut, null };
        }

        protected override object[] getDeleteRuleParameters(object bizObjKey)
        {
            return new object[] { bizObjKey };
        }

        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            // A non-empty "objectTreeName" state value replaces the article's tree name just
            // before it is saved.
            string newTreeName = State.State["objectTreeName"] as string;
            if (!Cmn.IsEmpty(newTreeName))
                bizObj.put("treeName", newTreeName);

            return new object[] { bizObj };
        }

        public override void showData(ForceLevel level)
        {
            base.showData(level);
            // Form data is pushed only when a failed submission left data behind or "pushFormData"
            // is true. Data kept from the failed submission wins over the "formData" state value.
            if (m_userArtFormData != null || Cmn.IsTrue(m_procState["pushFormData"]))
            {
                object useData = m_userArtFormData != null ? m_userArtFormData : m_procState["formData"];
                if (useData != null)
                {
                    List<IBizObjDisplay> displays = m_procState.getDetailsDisplays();
                    if (displays != null)
                    {
                        foreach (IBizObjDisplay display in displays)
                            if (display is IUserFormDisplay)
                                ((IUserFormDisplay)display).showArtFormData(useData);
                    }
                }
            }
        }

        public void generateFromYouTube(object infoObj)
        {
            IBizObj info = infoObj as IBizObj;
            IBizObj currentBizObj = this.CurrentBizObj;
            if (info != null && currentBizObj != null)
            {
                // The base name is the article's unique title, or its id when the title is empty.
                // The info object reaches the rule wrapped in an array in the third position.
                info["baseArticleUniqueName"] = ((currentBizObj["uniqueTitle"]).ToString().Length == 0 ? currentBizObj["id"] : currentBizObj["uniqueTitle"]);
                App.ruleMgr.execute("uploadYoutubeArticles",
                    null,
                    null,
                    new object[] { info });
            }
        }

        public void clearPrimaryPicture()
        {
            // An empty URL clears the primary media. Only the current article is reloaded
            // afterwards, whereas setPrimaryPicture refreshes all data.
            IResults results = App.ruleMgr.execute("addPrimaryMedia", "", CurrentBizObj["id"]);
            getCurrentBizObj();
        }

        public void setPrimaryPicture(object picInfo)
        {
            if (picInfo != null)
            {
                // A null argument is ignored. A non-string argument becomes a null URL.
                string url = picInfo as string;
                IResults results = App.ruleMgr.execute("addPrimaryMedia", url, CurrentBizObj["id"]);
                refreshData();
            }
        }

        public void generateFromMedia(object medias)
        {
            IBizObjList medList = medias as IBizObjList;
            if (medList != null)
            {
                // The article id must be a Guid. On success, the child processes are cleared so
                // they reload the generated articles.
                Guid id = CurrentBizObj["id"] as Guid;
                if (id == null)
                {
                    base.displayMessageFromBizRuleException("Error-CannotFindArticle", new BaseException("Article Id not found."));
                    return;
                }
                IResults results = App.ruleMgr.execute("generateArticleFromMedia", id, medList);

                if (results.ExceptionInfo != null)
                    base.displayMessageFromBizRuleException("Error-GeneratingArticlesFromMediaList", results.ExceptionInfo);
                else
                    clearDependentChildBizProcs();
            }
        }

        public override void bizObjCheckedChanged(IBizObjList uncheckedElements, IBizObjList checkedElements)
        {
            // Replaces the previous selection rather than merging with it. The unchecked list is
            // not used.
            m_checkedArticles = checkedElements;
        }

        public void switchTranslationMode()
        {
            // Forcing a data retrieval makes the displays re-read the article.
            showData(ForceLevel.mustShowForceDataRetrieval);
        }

        public override void deleteBizObj()
        {
            // Pending edits are saved in refresh mode first. If rows are checked, each one is
            // deleted by key and the list and child processes are reset; otherwise only the
            // current article is deleted.
            updateBizObj(true);
            if (m_checkedArticles != null && m_checkedArticles.numElements > 0)
            {
                foreach (IBizObj bizObj in m_checkedArticles)
                    base.deleteBizObj(bizObj.KeyValue);

                clearRetrievedData();
                clearDependentChildBizProcs();
            }
            else
                base.deleteBizObj();
        }

        public void translateArticle()
        {
            // Edits are saved first so the translation rule works on the current values, then the
            // details are reloaded.
            updateBizObj(true);
            IResults results = App.ruleMgr.execute("translateArticle", CurrentBizObj, null);
            getCurrentBizObj();
        }

        protected override bool CanDefaultToFirstInList
        {
            get
            {
                bool noAutoAddParent = Cmn.IsEmpty(State.State["AutoAddParent"]);
                // Always allows defaulting to the first item in the list.
                return true;
            }
        }

        protected override void getCurrentBizObj()
        {
            IResults results = null;

            // The template rule is used only when the user cannot edit and "useTemplates" reads
            // "true", compared case-insensitively. Editors always get the full detail rule.
            if (m_canChangeDetailsBizRule)
                if (!this.CanEdit && State.State["useTemplates"] != null && State.State["useTemplates"].ToString().ToLower().CompareTo("true") == 0)
                    m_getBizObjDetailsRule = "getArticleTemplate";
                else
                    m_getBizObjDetailsRule = "getArticleDetail";

            base.getCurrentBizObj();

            // For new editor article we need to grab parent data for some fields from it
            if (m_currentBizObj == null && !Cmn.IsEmpty(State.State["AutoAddParent"]))
            {
                string title = State.State["AutoAddParent"].ToString();
                string treeName = m_procState["objectTreeName"] as string;
                if (treeName == null)
                    treeName = "Articles";
                object mainId = m_procState["id"];
                object parentId = m_procState["pid2"];
                if (Cmn.IsEmpty(parentId))
                    parentId = m_procState["pid"];
                else
                    if (mainId == null)
                        mainId = m_procState["pid"];
                if (parentId != null)
                {
                    string text = parentId.ToString();
                }

                if (parentId != null && mainId == null)
                {
                    mainId = parentId;
                }

                if (parentId != null)
                {
                    results = App.ruleMgr.execute("createArticleFromUniqueId", treeName, parentId, mainId, title);
                    // The built article is held as the in-progress add object. While it is set,
                    // updateActionState hides undelete and move, and selectBizObj discards it.
                    State.InProgressAddBizObj = results.CallResults as IBizObj;
                }
            }
        }

        protected Guid getArticleId(object uniqueTitle, string treeName)
        {
            IResults res = App.ruleMgr.execute("getArticleIdFromUniqueTitle", uniqueTitle, treeName);
            return res.CallResults as Guid;
        }

        public override void cancelEdits()
        {
            // Translation mode is reset in the session data that TranslationMode reads.
            App.sessionData["TranslationMode"] = false;
            base.cancelEdits();
        }

        public virtual void setPid(string newPid)
        {
            State.State.put("pid", newPid);
            // Clearing id keeps a selection from the old parent from carrying over to the new one.
            State.State.put("id", null);
            clearRetrievedData();       // Needed to rebuild linear list for move next/previous
            clearDependentChildBizProcs();
        }

        public override IBizObj selectBizObj(object keyValue, object source)
        {
            // Any selection abandons an article that was still being added.
            if (State.InProgressAddBizObj != null)
                State.InProgressAddBizObj = null;

            return base.selectBizObj(keyValue, source);
        }

        public override void updateBizObj(bool refreshOnly)
        {
            // With an association, a real save made with no article loaded first adds a new one.
            if (!refreshOnly && m_currentBizObj == null && !Cmn.IsEmpty(UseAssociationName))
                addNewBizObj();

            // A parentless article under an association gets its root parent resolved, created if
            // needed, and set up before saving.
            if (CurrentBizObj != null && CurrentBizObj.get("parentId") == null && !Cmn.IsEmpty(UseAssociationName))
                setupAssociatedBizObjParentId(true);

            base.updateBizObj(refreshOnly);
        }

        protected virtual Guid setupAssociatedBizObjParentId(bool setupParent)
        {
            // Creation is forced so the association root exists. The return value is null when the
            // resolved parent is not a Guid.
            object parentId = getActivePid(true);

            CurrentBizObj.put("parentId", parentId);

            if (setupParent)
            {
                object mainId = m_procState["pid"];

                App.ruleMgr.execute("setupNewlyCreatedParentArticleForArticleAssociation",
                    parentId,
                    mainId,
                    State.State["useAssociationName"]);
            }

            return parentId as Guid;
        }

        protected override bool validateBizObj(IBizObj obj)
        {
            bool success = true;
            object origParentId = obj["parentId"];

            // A non-empty string parent must parse as a Guid. If it does, the Guid is stored back;
            // if not, validation fails.
            if (origParentId is string && !Cmn.IsEmpty(origParentId))
            {
                Guid gid = Guid.TryParse((string)origParentId);
                if (gid == null)
                {
                    m_procState.BPC.Messenger.add("Error-InvalidArticleParent", obj);
                    success = false;
                }
                else
                    obj.put("parentId", gid);
            }

            string origUnique = (string)obj["uniqueTitle"];
            // The unique title is checked only when it is non-empty and was changed. Characters
            // other than word characters and hyphens are stripped, so "my title!" becomes
            // "mytitle", and the user is told about it.
            if (!Cmn.IsEmpty(origUnique) && obj.isDirty("uniqueTitle"))
            {
                string newUnique = s_invalidUniqueTitleChars.Replace(origUnique, "");
                if (newUnique.CompareTo(origUnique) != 0)
                {
                    obj["uniqueTitle"] = origUnique = newUnique;
                    m_procState.BPC.Messenger.add("Info-ArticleUniqueTitleHadInvalidCharacters", obj);
                }

                IResults results = App.ruleMgr.execute("getArticleIdFromUniqueTitle", origUnique, obj["treeName"]);
                // The title counts as in use only when the lookup finds an article whose id
                // differs from this one.
                if (results.CallResults != null && ((IComparable)obj["id"]).CompareTo(results.CallResults) != 0)
                {
                    m_procState.BPC.Messenger.add("Error-ArticleUniqueTitleInUse", obj);
                    success = false;
                }
            }

            // Base validation runs only after both local checks pass.
            if (success)
                return base.validateBizObj(obj);
            else
                return false;
        }

        public virtual void updateArtForm(object formData)
        {
            if (!Cmn.IsEmpty(m_updateArtFormBizRule))
            {
                object[] ruleParams = getUpdateArtFormBizRuleParams(formData);
                IResults results = App.ruleMgr.execute(m_updateArtFormBizRule, ruleParams);
                if (results.ExceptionInfo == null)
                {
                    // A non-null result is a list of [title, failureType] pairs, one per invalid
                    // value. Each pair is shown as a message, and the submitted data is kept for
                    // redisplay.
                    List<string[]> data = results.CallResults as List<string[]>;
                    if (data != null)
                    {
                        foreach (string[] info in data)
                        {
                            FlexiMap map = new FlexiMap();
                            map["title"] = info[0];
                            map["failureType"] = info[1];
                            displayMessage("Error-InvalidArtFormValue", map);
                        }
                        m_userArtFormData = ((IBizObj)ruleParams[0])["formData"].ToString();
                    }
                    else
                    {
                        // A null result means success. The user goes to the article's
                        // "readMoreJump" view, or sees a success message when that is empty.
                        string followupView = getArtFormSubmitNavigation(formData);
                        if (Cmn.IsEmpty(followupView))
                            displayMessage("Info-ArtFormSubmittedSuccessfully");
                        else
                            m_procState.BPC.HostView.gotoView(followupView);
                    }
                }
                else
                    displayMessage("Error-ArtFormSubmitGeneralFailure");
            }
        }

        protected override void showUpdateFailedMessage(IBizObj bizObj, Exception e)
        {
            // Only the two reparent lock exceptions produce a message here. Other failures show
            // nothing from this override.
            if (e is ArticleReparentLockedException)
                displayMessage("Error-CannotReparentArticle");
            else if (e is ArticleCantChangeReparentLockException)
                displayMessage("Error-CannotChangeReparentLockForArticle");
        }

        protected override void showUpdateSuccessfulMessage(IBizObj bizObj)
        {
            FlexiMap info = new FlexiMap();
            info["article"] = bizObj;
            m_procState.BPC.Messenger.add("Info-ArticleUpdatedSuccessfully", info);
        }

        protected virtual string getArtFormSubmitNavigation(object formData)
        {
            return (string)CurrentBizObj["readMoreJump"];
        }

        public virtual object[] getUpdateArtFormBizRuleParams(object formData)
        {
            // The form record carries a new id, the article's id and unique title, and the raw
            // data. updateArtForm reads its "formData" back from the first parameter.
            IBizObj bizObj = App.bizObjMgr.create("ArticleForm");
            bizObj["id"] = new Guid();
            bizObj["article.id"] = CurrentBizObj["id"];
            bizObj["article.uniqueTitle"] = CurrentBizObj["uniqueTitle"];
            bizObj["formData"] = formData;

            return new object[] { bizObj };
        }

        protected virtual void undeleteBizObj()
        {
            // Restores the article named by the "id" state value, not the currently loaded
            // article.
            object bizObjKey = m_procState["id"];
            IResults results = App.ruleMgr.execute("undeleteArticle", bizObjKey);
        }

        public void moveSelectedUnderParent(object parentId)
        {
            updateBizObj(true);
            if (m_checkedArticles != null && m_checkedArticles.numElements > 0)
            {
                this.App.Log.println(LoggingLevels.Medium, "moveSelectedUnderParent - {1} Products Selected. BizProc.Id='{0}''", this.Id, m_checkedArticles.numElements);
                // Moves every checked article under the given parent, then clears the list so the
                // next retrieval shows the new layout.
                IResults results = App.ruleMgr.execute("moveArticlesToNewParent", parentId, m_checkedArticles);
                clearRetrievedData();
            }
            else
                this.App.Log.println(LoggingLevels.Medium, "moveSelectedUnderParent - No Products Selected. BizProc.Id='{0}''", this.Id);
        }

        protected override void setupActions()
        {
            base.setupActions();
            // These action names are the keys updateActionState uses to set availability.
            this.Actions.addAction(new GenericAction("UndeleteBizObj", false, new ActionTrigger(undeleteBizObj), this));
            this.Actions.addAction(new GenericAction("MoveSelectUnderParent", false, false, this, new ActionParamTrigger(moveSelectedUnderParent)));
            this.Actions.addAction(new GenericAction("ClearArticlePicture", false, new ActionTrigger(clearPrimaryPicture), this));
            this.Actions.addAction(new GenericAction("GenerateFromYouTube", true, false, this, new ActionParamTrigger(generateFromYouTube)));
            this.Actions.addAction(new GenericAction("SetArticlePicture", true, false, this, new ActionParamTrigger(setPrimaryPicture)));
            this.Actions.addAction(new GenericAction("GenerateFromMedia", true, false, this, new ActionParamTrigger(generateFromMedia)));
            this.Actions.addAction(new GenericAction("SwitchTranslation", false, new ActionTrigger(switchTranslationMode), this));
            this.Actions.addAction(new GenericAction("TranslateArticle", true, new ActionTrigger(translateArticle), this));

            this.Actions.addAction(new GenericAction("UpdateArtForm", false, true, this, new ActionParamTrigger(updateArtForm)));
        }

        public override void updateActionState()
        {
            // Any state that is "base" should be done in super.updateActionState(). Do "special" states first, then call
            // the next level up.
            base.updateActionState();

            // Read once here, since each read walks the privilege lookup again.
            Swaf.Security.Privileges priv = this.CurrentEditPrivilege;

#pragma warning disable 618

            // To override the above "you cannot delete this guy" logic..
            if (((GenericAction)this.Actions["DeleteBizObj"]).Availability == ActionAvailability.enabled &&
                this.CurrentBizObj != null && Cmn.IsTrue(CurrentBizObj["reparentEditLocked"]))
                    ((GenericAction)this.Actions["DeleteBizObj"]).Availability = ActionAvailability.disabled;

            // While an article is being added, or when the privilege is 0, undelete and move are
            // hidden. Otherwise they are enabled at privilege value 8 or above and disabled below
            // it. Move is also hidden when the user cannot edit.
            bool reallyAdding = State.InProgressAddBizObj != null;
            ((GenericAction)this.Actions["UndeleteBizObj"]).Availability = (reallyAdding || priv == 0 ? ActionAvailability.none : priv >= (Swaf.Security.Privileges)8 ? ActionAvailability.enabled : ActionAvailability.disabled);
            ((GenericAction)this.Actions["MoveSelectUnderParent"]).Availability = ! CanEdit || reallyAdding || priv == 0 ? ActionAvailability.none : priv >= (Swaf.Security.Privileges)8 ? ActionAvailability.enabled : ActionAvailability.disabled;

            ((GenericAction)this.Actions["ClearArticlePicture"]).Availability = CanEdit? ActionAvailability.enabled : ActionAvailability.none;
            ((GenericAction)this.Actions["GenerateFromYouTube"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
            ((GenericAction)this.Actions["SetArticlePicture"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
            ((GenericAction)this.Actions["GenerateFromMedia"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
            ((GenericAction)this.Actions["SwitchTranslation"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
            ((GenericAction)this.Actions["TranslateArticle"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;

            // The art form action is enabled only when a content display is showing an article
            // whose suggestedDisplayType is exactly "-ArtForm". With no current article it is left
            // as the base set it.
            if (CurrentBizObj != null)
                ((GenericAction)this.Actions["UpdateArtForm"]).Availability =
                    HasBizObj && string.Compare((string)CurrentBizObj["suggestedDisplayType"], "-ArtForm") == 0
                        ? ActionAvailability.enabled : ActionAvailability.none;
#pragma warning restore 618
        }


        public bool TranslationMode
        {
            // An unset session value reads as false. A value that is not a bool makes the cast
            // throw.
            get { return App.sessionData["TranslationMode"] != null ? (bool)App.sessionData["TranslationMode"] : false; }
        }

        protected bool HasBizObj
        {
            get
            {
                // True only when at least one details display is showing content and an article is
                // loaded.
                List<IBizObjDisplay> displays = m_procState.getDetailsDisplays();
                bool canShow = displays != null && displays.Count > 0;
                if (canShow)
                {
                    bool contentDisplayer = false;
                    foreach (IBizObjDisplay displayer in displays)
                        if (displayer.isDisplayingContent)
                        {
                            contentDisplayer = true;
                            break;
                        }
                    canShow = contentDisplayer && CurrentBizObj != null;
                }
                return canShow;
            }
        }

        /// <summary>
        /// Matches any character that is neither a word character nor a hyphen; validateBizObj
        /// removes every match from unique titles.
        /// </summary>
        protected static Regex s_invalidUniqueTitleChars = new Regex(@"[^\w\-]");
    }
}
