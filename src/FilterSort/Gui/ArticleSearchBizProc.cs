/*
 * Drives a search box whose criteria object is kept as the in-progress item in the process state
 * and is created on demand. On submit, if a parent process is linked as pushCriteria, criteria
 * built from the term are pushed into that parent. Without such a parent, a term that parses as an
 * id opens a product page, and any other term opens a search page. Cancelling clears the parent's
 * criteria and starts a fresh search, seeded from any configured searchTerm value.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

namespace FilterSort.Gui
{
    public class ArticleSearchBizProc : BaseBusinessProcess
    {
        public ArticleSearchBizProc(ActiveBizProc procState) : base(procState) { setupNewSearch(false); }

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get 
            {
                return Privileges.ReadOnly | Privileges.Edit;
            }
        }

        protected override string BizObjTypeName
        {
            get { return "SimpleSearchCriteria"; }
        }

        /// <summary>
        /// The obj argument is not read; the term comes from CurrentBizObj. A term needs at least
        /// three characters, so "ab" shows the min-length message and an empty term shows the
        /// no-criteria message.
        /// </summary>
        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
        {
            setupNewSearch(false);
            IResults ret = null;
            ActiveBizProc parent = m_procState.getParentBizProc("pushCriteria");
            string searchTerms = (string)CurrentBizObj["searchTerm"];
            if (!Cmn.IsEmpty(searchTerms) && searchTerms.Length > 2)
            {
                if (parent != null)
                {
                    ret = App.ruleMgr.execute("getArticleFilterSortCriteriaFromSearchTerm", searchTerms, CurrentBizObj["onlyCatagories"]);
                    parent.BizProc.FilterSortCriteria = ret.CallResults as IBizObj;
                    // Clearing the parent's retrieved data makes it fetch again under the new
                    // criteria.
                    parent.BizProc.clearRetrievedData();
                }
                else
                {
                    Swaf.BGuid.Guid id = null;
                    if (Swaf.BGuid.Guid.TryParse(searchTerms, out id))
                    {
                        string nav = m_procState.get("idNav") as string;
                        if (!Cmn.IsEmpty(nav))
                        {
                            ret = App.ruleMgr.execute("getProductDetail", id, null, !App.resMgr.UsingBuiltInCulture, DetailLevel.fullDetails, false, true);
                            IBizObj bo = ret.CallResults as IBizObj;
                            if (bo != null)
                            {
                                // The idNav pattern is resolved against the found product's
                                // fields, so the target view can carry values from that product.
                                nav = App.resMgr.resolve(nav, new NameAddressSupportDictionaryWrapper(bo));
                                m_procState.BPC.HostView.gotoView(nav);
                            }
                        }
                    }
                    else
                    {
                        string nav = m_procState.get("searchNav") as string;
                        if (!Cmn.IsEmpty(nav))
                        {
                            // Escaping lets the term sit inside the address, e.g. "red shoes"
                            // becomes "red%20shoes" before it replaces {0}.
                            searchTerms = Uri.EscapeDataString(searchTerms);
                            m_procState.BPC.HostView.gotoView(App.resMgr.resolve(nav).Replace("{0}", searchTerms));
                        }
                    }
                }
            }
            else if(Cmn.IsEmpty(searchTerms))
                displayMessage("Error-NoSearchCriteriaProvided");
            else
                displayMessage("Error-MinLengthSearch");
            // Holds rule results when a rule ran, and null when the term was rejected or only a
            // search page was opened.
            return ret;
        }

        public override void updateBizObj(bool refreshOnly)
        {
            // The criteria object is put back as the in-progress item after the base update, so
            // the CurrentBizObj getter finds it and does not create an empty one.
            IBizObj saveObj = CurrentBizObj;
            base.updateBizObj(refreshOnly);
            State.InProgressAddBizObj = saveObj; // keep in memory for future use
        }

        public override void cancelEdits()
        {
            base.cancelEdits();
            ActiveBizProc parent = m_procState.getParentBizProc("pushCriteria");
            if (parent != null)
            {
                parent.BizProc.FilterSortCriteria = null;
                parent.BizProc.clearRetrievedData();
            }
            // Forcing a new object drops the typed term; any searchTerm set in the process state
            // is applied again.
            setupNewSearch(true);
        }

        public override void updateActionState()
        {
            base.updateActionState();
            if (Cmn.IsEmpty(CurrentBizObj["searchTerm"]))
                ((GenericAction)Actions["CancelEdits"]).Availability = ActionAvailability.disabled;
        }

        public override IBizObj CurrentBizObj
        {
            get
            {
                setupNewSearch(false);
                return base.CurrentBizObj;
            }
        }

        protected void setupNewSearch(bool force)
        {
            // InProgressAddBizObj must be set before CurrentBizObj is read below, because that
            // getter calls back into this method and would otherwise recurse.
            if (force || State.InProgressAddBizObj == null)
            {
                State.InProgressAddBizObj = createNewBizObj();

                string val = m_procState.get("searchTerm") as string;
                if (!Cmn.IsEmpty(val))
                {
                    CurrentBizObj["searchTerm"] = val;
                    base.updateBizObj(CurrentBizObj);
                }
            }
        }
    }
}
