/*
 * Business rules for company memberships: reading option lists, memberships and their costs and
 * article limits, and adding, updating and deleting them through appData entries. Each membership
 * shares its id with a user group and with its ArticleLimit record, which is how the membership,
 * group and limit writes stay linked. Costs are stored separately and rewritten as a set on
 * update. Most write rules wrap any failure, including a failed nested rule, in
 * UserManagementException.
 */
using System;
using Alronia;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement
{
	public class MembershipsBizRules : BaseBizRules
	{
    public IBizObjList getCostsTimeType(IApplication app, IRuleContext context)
    {
      // Returns null when the stored value is missing or not an IBizObjList.
      return app.appData["membershipsOptions.costTimeTypes"] as IBizObjList;
    }

    public IBizObjList getMembershipVisibility(IApplication app, IRuleContext context)
    {
      return app.appData["membershipsOptions.visibilities"] as IBizObjList;
    }

    public IBizObjList getCompanyMemberships(IApplication app, IRuleContext context, Guid companyId, string userVisibility)
    {
      FlexiMap fm = new FlexiMap();
      fm["companyId"] = companyId;
      fm["userVisibility"] = userVisibility;
       
      IBizObjList l = null;
      // A non-empty visibility selects the filtered query; null and "" both fall back to all
      // memberships of the company.
      if (userVisibility != null && userVisibility != "")
        l = app.appData["Data.CompanyMembership.GetMembershipsForUserVisibility", fm] as IBizObjList;
      else
        l = app.appData["Data.CompanyMembership.GetMemberships", fm] as IBizObjList;

      return l;
    }

    public IBizObj getCompanyMembershipDetail(IApplication app, IRuleContext context, IBizObj membership)
    {
      try
      {
        // The limits come from the getArticleLimit rule and are stored on the membership under
        // "limits".
        IResults r = app.ruleMgr.execute("getArticleLimit", membership);
        if (r.ExceptionInfo != null)
          throw new UserManagementException("error executing getCompanyMembershipCostDetail", r.ExceptionInfo);
        membership.put("limits", r.CallResults);
        return membership;
      }
      catch(Exception ex)
      {
        // A failure raised inside the try, including the one thrown just above, is wrapped again
        // here, so a rule error arrives two levels deep.
        throw new UserManagementException("error executing getCompanyMembershipDetail", ex);
      }
    }


    /// <summary>The article limits of a membership (keyed by its id); new ones when none are stored.</summary>
    public IBizObj getArticleLimit(IApplication app, IRuleContext context, IBizObj membership)
    {
      FlexiMap fm = new FlexiMap();
      fm["id"] = membership["id"];
      IBizObj limits = app.appData["DA.CompanyMembership.GetArticleLimit", fm] as IBizObj;
      // With no stored limits, a fresh ArticleLimit keyed by the membership's id is returned, so
      // callers never get null.
      if (limits == null)
      {
        limits = app.bizObjMgr.create("ArticleLimit");
        limits.put("id", membership["id"]);
      }
      return limits;
    }


    /// <summary>Stores the article limits of a membership (rules updateArticleLimit and updateArticleLimits).</summary>
    public void updateArticleLimit(IApplication app, IRuleContext context, IBizObj limits)
    {
      app.appData.put("DA.CompanyMembership.UpdateArticleLimit", limits);
    }


    public IBizObj getCompanyMembershipCostDetail(IApplication app, IRuleContext context, IBizObj cost)
    {
      // Returns the cost unchanged; no lookup is done.
      return cost;
    }


    public IBizObjList getMembershipCosts(IApplication app, IRuleContext context, Guid membershipId)
    {
      FlexiMap map = new FlexiMap();
      map["id"] = membershipId;
      return app.appData["DA.CompanyMembership.GetMembershipCosts", map] as IBizObjList;
    }


    public void addNewCompanyMembership(IApplication app, IRuleContext context, IBizObj membership)
    {
      try
      {
        FlexiMap fm = new FlexiMap();
        // The new membership is always attached to the active company, not to a company carried on
        // the membership.
        fm["companyId"] = ActiveCompanyId;
        fm["membership"] = membership;
        app.appData.put("Data.CompanyMembership.AddMembership", fm);

        // One map is reused: each pass overwrites "cost" and keeps companyId and membership, so
        // every cost row is written against the same membership.
        foreach (IBizObj cost in (IBizObjList) membership["costs"])
        {
          fm["cost"] = cost;
          app.appData.put("Data.CompanyMembership.AddMembershipCost", fm);
        }

        // Unboxing a null createsNewCompany throws, and the error is wrapped below.
        if (!(bool) membership["createsNewCompany"])
        {
          // The group shares the membership's id, which lets updateCompanyMembership find it
          // again.
          IBizObj g = app.bizObjMgr.create("UserGroup");
          g.put("id", membership["id"]);
          g.put("name", membership["name"]);
          g.put("description", membership["description"]);

          IResults r = app.ruleMgr.execute("addGroup", g);
          if (r.ExceptionInfo != null) throw new UserManagementException("error executing addGroup in addNewCompanyMembership", r.ExceptionInfo);
        }

      }
      catch (Exception x)
      {
        throw new UserManagementException("error executing addnewCompanyMembership", x);
      }
    }


    public void updateCompanyMembership(IApplication app, IRuleContext context, IBizObj membership)
    {
      try
      {
        IBizObjList costs = membership["costs"] as IBizObjList;

        // Costs with a timeLength of 0 are dropped before saving; i-- rechecks the index after
        // removeAt shifts the list. Example: timeLengths [0, 0, 3] → remove at 0, i back to 0,
        // remove again, leaving [3].
        for (int i = 0; i < costs.numElements; i++)
          if (costs[i]["timeLength"].Equals(0))
            costs.removeAt(i--);

        app.appData.put("Data.CompanyMembership.UpdateMembership", membership);

        // This timestamp is set after the membership write and is what the matching user group
        // receives as its dateUpdated.
        membership.put("dateUpdated", DateTime.Now);
        // the membership's user group (same id; none when the membership creates a new company)
        FlexiMap gm = new FlexiMap();
        gm["userGroupId"] = membership["id"];
        IBizObj g = app.appData.get("DA.UserManagement.GetUserGroupDetails", gm) as IBizObj;
        if (g != null)
        {
          g.put("name", membership["name"]);
          g.put("description", membership["description"]);
          g.put("dateUpdated", membership["dateUpdated"]);
          // updatedBy is null when there is no current user.
          g.put("updatedBy", CurrentUser == null ? null : CurrentUser.get("id"));
          app.appData.put("Data.UserManagement.UpdateGroup", g);
        }
        // Costs are replaced as a set: all stored ones are cleared, then each remaining cost is
        // added again.
        app.appData.put("Data.CompanyMembership.ClearCosts", membership);
        if (costs.numElements > 0)
        {
          FlexiMap fm = new FlexiMap();

          fm["membership"] = membership;
          fm["companyId"] = ActiveCompanyId;

          foreach (IBizObj cost in costs)
          {
            fm["cost"] = cost;
            app.appData.put("Data.CompanyMembership.AddMembershipCost", fm);
          }
        }

        // Limits are saved only when the field exists and is non-null, and in the caller's rule
        // context.
        if (membership.containsField("limits") && membership["limits"] != null)
        {
          IResults r = app.ruleMgr.execute(context, "updateArticleLimit", membership["limits"] as IBizObj);
          if (r.ExceptionInfo != null) throw new Exception("error executing updateArticleLimit from updateCompanyMembership", r.ExceptionInfo);
        }
      }
      catch (Exception x)
      {
        throw new UserManagementException("error executing updateCompanyMembership", x);
      }
    }


    public void updateMembershipCost(IApplication app, Swaf.BizRule.IRuleContext context, IBizObj cost, Guid membershipId)
    {
      try
      {
        FlexiMap fm = new FlexiMap();
        fm["companyId"] = ActiveCompanyId;
        fm["membership.id"] = membershipId;
        fm["cost"] = cost;
        // A new cost is inserted and an existing one updated, both with the active company and the
        // given membership id.
        app.appData.put("Data.CompanyMembership." + (cost.isNew ? "AddMembershipCost" : "UpdateMembershipCost"), fm);
      }
      catch (Exception x)
      {
        throw new UserManagementException("error executing updateMembershipCost", x);
      }
    }


    public IBizObj postExtends_getUserMembershipDetail(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
    {
      IBizObj obj1 = returnValue as IBizObj;
      // Only a User result gets a membership attached; a non-IBizObj return value comes back as
      // null.
      if (obj1 != null && "User".Equals(obj1.type.Name))
      {
        IBizObj membership = app.appData["DA.CompanyMembership.GetUserMembership", obj1] as IBizObj; 
        if (membership == null)
          membership = app.appData["DA.CompanyMembership.GetUserDefaultMembership", obj1] as IBizObj;
        obj1.put("membership", membership);
      }

      return obj1;
    }

    public void postExtends_updateCompanyMembership(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
    {
      // The third input parameter is the membership that was updated; its "limits" field, if
      // present, is saved via updateArticleLimits.
      IBizObj obj1 = inputParams[2] as IBizObj;
      if (obj1 != null && obj1.containsField("limits"))
      {
        IResults r = app.ruleMgr.execute(context, "updateArticleLimits", obj1["limits"] as IBizObj);
        if (r.ExceptionInfo != null) throw new UserManagementException("error executing updateArticleLImits from updateCompanyLimits", r.ExceptionInfo);
      }
    }


    public void deleteAllCompanyMemberships(IApplication app, IRuleContext context, Guid companyId)
    {
      FlexiMap fm = new FlexiMap();
      fm["companyId"] = companyId;
      app.appData.put("Data.CompanyMembership.DeleteMemberships", fm);
    }


    public void deleteCompanyMembership(IApplication app, IRuleContext context, Guid membershipId)
    {
      FlexiMap fm = new FlexiMap();
      fm["id"] = membershipId;
      app.appData.put("Data.CompanyMembership.DeleteMembership", fm);
      // The membership row and its costs are removed with the same id map.
      app.appData.put("Data.CompanyMembership.ClearCosts", fm);
    }


    public void enrollUserInMembership(IApplication app, IRuleContext context, IBizObj user)
    {
      try
      {
        // The enrollment row is written first, then the user's groups are extended.
        app.appData.put("Data.CompanyMembership.EnrollUserInMembership", user);

        IBizObjList groups = user["groups"] as IBizObjList;
        // The membership's group is appended to the user's existing groups, and the whole list is
        // passed on, so earlier groups are kept.
        IBizObj g = groups.insertNew();
        g.put("id", user["membership.id"]);
        g.put("name", user["membership.name"]);

        IResults r = app.ruleMgr.execute("setUserUserGroupMembership", user["id"], null, groups);
        // A failed group assignment is rethrown and wrapped below.
        if (r.ExceptionInfo != null) throw r.ExceptionInfo;

      }
      catch (Exception x1)
      {
        throw new UserManagementException("error executing enrollUserInMembership", x1);
      }
    }
  }
}
