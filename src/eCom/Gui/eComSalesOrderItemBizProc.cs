#region Using directives
using System;
using System.Collections.Generic;
using System.Security;

using Swaf;
using Swaf.Logging;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Security;


using Guid = Swaf.BGuid.Guid;
#endregion Using directives

namespace eCom.Gui
{
  /// <summary>
  /// Summary description for eComSalesOrderItemBizProc.
  /// </summary>
  public class eComSalesOrderItemBizProc : BaseBusinessProcess
  {
    protected bool m_createdNewOrderId = false;
    protected string m_masterListSearchRule = "searchCompanyProductsWithParent";
    #region BizProc boilerplate (proper implementation)
    public eComSalesOrderItemBizProc(ActiveBizProc procState) : base(procState)
    {
    }

    #endregion BizProc boilerplate (proper implementation)

    #region BizProc overrides

    protected override void setupRuleNames()
    {
      m_getBizObjListRule = "getSalesOrderItems";
      m_updateBizObjRule = "updateSalesOrderItem";
      m_deleteBizObjRule = "deleteSalesOrderItem";
      m_getMasterBizObjListRule = "getProducts";
    }

    /// <summary>
    /// With no "search" value the rule named by m_getMasterBizObjListRule gets a context stack of
    /// parentId, keyword and detail level; otherwise the rule is switched to m_masterListSearchRule
    /// and gets just the parent id and the search value.
    /// </summary>
    protected override object[] getMasterBizObjListBizRuleParams(object mlpid)
    {
      /// mlpid - contains masterlistparentid (not the same as mastedbizobjsourcelistname)

      object search = m_procState["search"];
      if (Cmn.IsEmpty(search))
      {
        FlexiMap pc = new FlexiMap();
        pc.put("parentId", m_procState["mlpid"]);
        pc.put("keyword", m_procState["keyword"]);
        // The detail level falls back to Standard when the state holds no DetailLevel under
        // "listDetailLevel".
        DetailLevel d = State.State.get("listDetailLevel") is DetailLevel ? (DetailLevel)State.State.get("listDetailLevel") : DetailLevel.basicDetails;
        pc.put("listDetailLevel", d);
        NameAddressStack ctxt = new NameAddressStack(State.State, pc);

        return new object[] { ctxt, m_filterSortCriteria };
      }
      else
      {
        object parentId = m_procState["mlpid"];
        // This overwrites the rule name set in setupRuleNames, so once a search has been run,
        // later non-search calls still name the search rule while passing the context-stack
        // parameters.
        m_getMasterBizObjListRule = m_masterListSearchRule;
        object[] ps = { parentId, search };
        return ps;
      }
    }

    public override IBizObj CurrentBizObj
    {
      get
      {
        // With no current item, a new one is created and recorded as the in-progress add, so the
        // page always has an item to bind.
        IBizObj bo = base.CurrentBizObj;
        if (bo == null)
        {
          // new order Item
          bo = createNewBizObj();
          State.InProgressAddBizObj = bo;
        }
        return bo;
      }
    }

    protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
    {
      object[] ps = { parentId };
      return ps;
    }

    /// <summary>
    /// Returning true reloads the cart items on every request rather than reusing a cached list.
    /// </summary>
    protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
    {
      // always call it - ie each request
      return true;
    }

    public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
    {
      // Returns null without saving when nothing changed or when a new item still has quantity 0,
      // so an untouched blank row never becomes a cart line.
      if (!obj.isDirty() || (obj.isNew && (int)obj.get("quantity") == 0))
      {   // not really an add to shopping cart
          return null;
      }

      IResults ret = base.updateBizObj(obj, callAfterUpdate);
      // Parent processes, such as the order, are refreshed after each saved item.
      forceParentBizProcUpdates();
      return ret;
    }

    /// <summary>
    /// Manage cart is allowed to add 1 to items, purchase additional.
    /// </summary>
    public void addOneToCart(object itemId)
    {
      bool cachedCurrent = false;
      IBizObj item = null;

      // first check if itemId is a guid
      Guid id = itemId as Guid;
      // Ids that are neither a Guid nor parse as one are taken as a uniqueId, looked up among the
      // source items and cached as the current item.
      if (id == null && !Guid.TryParse(itemId.ToString(), out id))
      {
        App.Log.println(LoggingLevels.Low, "addOneToCart: {0}", itemId);
        // search using uniqueId since this action is usually triggered by a guide like a navigate to URL, which can't pass a guid
        item = m_currentBizObj = SourceBizObjs.search("uniqueId", itemId.ToString(), false);
        m_retrievedCurrentBizObj = true;
        cachedCurrent = true;
      }
      else
      {
          item = selectBizObj(id, null);
      }
      
      if (item != null)
      {
        // When the user has no current order, a cart is created from this item and its id is used;
        // orderId stays null if that creation returns nothing.
        Guid orderId = App.ruleMgr.execute("getCurrentSalesOrderId").CallResults as Guid;
        if (orderId == null)
        {
          // add this item to order
          IBizObj tmp = App.ruleMgr.execute("createNewUserShoppingCart", item).CallResults as IBizObj;
          if (tmp != null)
            orderId = tmp["id"] as Guid;
        }

        if (item["orderId"] == null)
          item.put("orderId", orderId);

        // +1 qty
        item.put("quantity", ((int)item["quantity"]) + 1);
        // The one-unit increment is saved through the base update, skipping the dirty and
        // zero-quantity check in this class's updateBizObj.
        base.updateBizObj(item); /// Suits the use case when customer  change the quantity directly on the shopping cart.

        if (Cmn.IsTrue(ActiveCompany["settings.checkoutOnAddToCart"]))
        {
          // When the company setting is on, the parent "checkout" process's MoveNext action is
          // triggered; nothing happens if either is absent.
          if( m_procState.getParentBizProc("checkout") is ActiveBizProc proc )
            if( proc.BizProc.Actions["MoveNext"] is {} action )
              action.trigger();
        }
        else
        {   //bugfix for use case add item to shopping cart and then add the same item again. Clearing the data cache so the item will be automatically refreshed.
          // Without clearing cached data, adding the same item again would work from the stale
          // quantity.
          this.clearRetrievedData();
        }
      }
      else
      {
        App.Log.println(LoggingLevels.Low, "addOneToCart: could not find itemid:{0}", itemId);
      }

      // unregister from state so that another clone of item can be added
      if (cachedCurrent)
        // clear depChildren to ensure a new salesOrderItem is created for new add to cart
        this.clearDependentChildBizProcs();

      // Only the guid path refreshes the parents here; the uniqueId path leaves id null.
      if (id != null)
      {
          forceParentBizProcUpdates();
      }
    }

    public override bool CanEdit
    {
        get
        {
            return true; // always allow this
        }
    }

    public override void updateActionState()
    {
      // With CanEdit always true, AddBizObj is always enabled.
      base.updateActionState();
      ((GenericAction)Actions["AddBizObj"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.disabled;
      // not authenticated you only get to addOne ...no direct edit rights
      ((GenericAction)Actions["NotAuthAddOne"]).Availability = Cmn.IsFalse(CurrentUser["authenticated"]) ? ActionAvailability.enabled : ActionAvailability.disabled;
    }
    #endregion BizProc overrides


    #region Smart Content Override methods

    protected override void prepareForMasterList(ref IBizObjList masterList, ref IBizObjList baseList)
    {
      if (baseList != null)
      {
        // Cart items get their product replaced with the matching master-list product so both
        // lists refer to the same product object.
        foreach (IBizObj o in baseList)
        {
          IBizObj p = null;
          if (o["product.id"] != null)
            p = masterList.search("id", o["product.id"]);
          if (p != null)
            o.put("product", p);
        }
      }
    }
    #endregion Smart Content Override methods

    #region BaseBusinessProcess overrides
    protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
    {
      // New items get a fresh id just before saving, replacing any id given at creation.
      if (bizObj.isNew)
        bizObj.put("id", new Guid());
      object[] ps = { bizObj };
      return ps;
    }

    public override IBizObj createNewBizObj()
    {
      IBizObj obj = App.bizObjMgr.create("eComSalesOrderItem");
      obj.put("id", new Guid());
      // A new item belongs to the order held in the process state under "pid".
      obj.put("orderId", m_procState["pid"]);
      return obj;
    }

    public override Privileges CurrentEditPrivilege
    {
      get
      {
        return Privileges.Delete;
      }
    }
    #endregion BaseBusinessProcess overrides


    #region BizProc setup functions

    protected override void setupActions()
    {
      base.setupActions();
      // Both actions route to addOneToCart; they differ only in their availability rules.
      Actions.addAction(new GenericAction("AddOne", true, true, this, new ActionParamTrigger(addOneToCart)));
      Actions.addAction(new GenericAction("NotAuthAddOne", true, true, this, new ActionParamTrigger(addOneToCart)));
    }

    protected override bool validateBizObj(IBizObj obj)
    {
      IResults ruleResult = App.ruleMgr.execute("validateOrderItem", obj);

      List<UserMessage> msgs = ruleResult.CallResults as List<UserMessage>;
      // A null or non-list result from the rule means the item is valid; any message list fails
      // validation and is shown to the user.
      if (msgs == null)
        return true;

      m_procState.BPC.Messenger.addRange(msgs);
      return false;
    }

    #endregion BizProc setup functions
  }

}//end namespace eCom.Gui
