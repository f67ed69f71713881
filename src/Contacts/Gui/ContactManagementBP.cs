/*
 * Drives the contact list and editing screen, mapping list, detail, save and delete to the contact
 * rules. The edit privilege depends on the contact type held in process state. The list rule
 * receives one name/address lookup that combines process state with computed values (detail level,
 * address flag, page size, company), plus filter/sort options that default to sorting by fileAs.
 * New contacts get fresh ids and the type id found in application data for the current contact
 * type. Saves take a missing id from process state and pass the contact's isUser flag.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Security;
using Contacts;

namespace Contacts.Gui
{
    public class ContactManagementBP : BaseBusinessProcess
    {
        public ContactManagementBP(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
            m_deleteBizObjRule = "deleteContact";
            m_updateBizObjRule = "updateContact";
            m_getBizObjListRule = "getContacts";
            m_getBizObjDetailsRule = "getContactDetail";
        }

        public override Privileges CurrentEditPrivilege
        {
            // The privilege name ends with the contact type. With no contactType set it is
            // "AppFunctions.ManageContactCustomer".
            get{ return CurrentPrincipal.getPrivilege("AppFunctions.ManageContact" + ContactType); }
        }

        protected override string BizObjTypeName
        {
            get { return "Contact"; }
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // Create a wrapper container for now in case caller intends to update state data.
            FlexiMap data = new FlexiMap();

            // listDetailLevel may be stored as an enum or as its name. A name is parsed with
            // Enum.Parse, which throws on an unknown name, and any other value falls back to
            // idOnly.
            object detailObj = State.State["listDetailLevel"];
            if (detailObj is string)
                detailObj = (DetailLevel)Enum.Parse(typeof(DetailLevel), (string)detailObj);
            DetailLevel listDetailLevel = (detailObj is DetailLevel) ? (DetailLevel)detailObj : DetailLevel.idOnly;
            data.put("listDetailLevel", listDetailLevel);
            data.put("includeAddresses", Cmn.IsTrue(State.State["includeAddresses"]));

            //Use the PageSize in m_procState, otherwise use 25 as default
            int pageSize = 25;
            //Get PageSize from State, if it's not none
            if (m_procState["pageSize"] != null)
                Int32.TryParse(m_procState["pageSize"].ToString(), out pageSize);
            // With no pageSize in state the default is 25. A value that fails to parse gives 0,
            // because TryParse sets its out argument to 0 on failure.
            data.put("pageSize", pageSize);
            data.put("companyId", ActiveCompanyId);
            
            // A null filterSort is replaced by an empty FilterSortOptions so that sortOptions can
            // be read from it.
            if(filterSort == null)
                filterSort = App.bizObjMgr.create("FilterSortOptions");

            //Get/setup sort options
            IBizObjList sortOptions = (IBizObjList)filterSort["sortOptions"];
            // A default sort is added only when the caller supplied none. The field is sortBy, or
            // fileAs when that is empty, and the order stays ascending unless sortAsc counts as
            // false.
            if(sortOptions.numElements == 0)
            {
                IBizObj sortCriteria = sortOptions.insertNew();
                
                string field = m_procState["sortBy"] as string;
                sortCriteria.put("field", Cmn.IsEmpty(field) ? "fileAs" : field);
                if(Cmn.IsFalse(m_procState["sortAsc"]))
                    sortCriteria.put("isAsc", false);
            }
            // The rule reads state values and the computed values through this one lookup.
            NameAddressStack stack = new NameAddressStack(
                                new INameAddressSupport[] { State.State, data });
            return new object[] { stack, filterSort };
        }

        protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            // A true forceGetList in state reloads the list whatever the base would decide.
            bool result = Cmn.IsTrue(State.State["forceGetList"]);
            if (!result)
                result = base.shouldCallGetBizObjListRule(parentBizObjId);
            return result;
        }

        protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams)
        {
            // The detail rule runs only for exactly one non-null parameter.
            return ruleParams != null && ruleParams.Length == 1 &&
                ruleParams[0] != null;
        }

        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            // An id in process state is copied onto a contact that has none, so the save targets
            // that contact. An id already on the contact is kept.
            object id = m_procState["id"];
            if (id != null && bizObj != null && bizObj["id"] == null)
                bizObj.put("id", id);
            return new object[] { bizObj, Cmn.IsTrue(bizObj["isUser"])};
        }
       
        #region Helper Methods
        protected string ContactType
        {
            get
            {
                // Any missing or non-string contactType falls back to "Customer".
                string typeName = m_procState["contactType"] as string;
                if (typeName == null)
                    typeName = "Customer";
                return typeName;
            }
        }

        public override void showData(ForceLevel level)
        {
            base.showData(level);
        }

        protected virtual IBizObj ContactTypeBizObj
        {
            get
            {
                // Selects the entry of contactOptions.types whose name matches, for example
                // "contactOptions.types.(name:Customer)". The result is null when that entry is
                // not an IBizObj.
                string typeString = "contactOptions.types.(name:" + ContactType + ")";
                return App.appData[typeString] as IBizObj;
            }
        }


        public override IBizObj createNewBizObj()
        {
            IBizObj newContact = App.bizObjMgr.create("Contact");
            // The contact and its default address each get a new BGuid id before the first save.
            newContact.put("id", new Swaf.BGuid.Guid());
            newContact.put("defaultAddress.id", new Swaf.BGuid.Guid());
            newContact.put("type.id", ContactTypeBizObj["id"]);
            return newContact;
        }

        #endregion

    }
}
