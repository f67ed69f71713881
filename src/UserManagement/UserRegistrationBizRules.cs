/*
 * Handles user registration: creating contact invitations, recording self-registrations,
 * completing a registration by creating the user and placing them in a group, and validating user
 * name and email. Invitation registrations and self-registrations follow different paths, chosen
 * by isContactInvitationRegistration. Completing a registration updates the stored record and goes
 * on to create the user only when that update reports exactly one row. Observers are notified
 * asynchronously at each stage.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement
{
  public class UserRegistrationBizRules : Alronia.BaseBizRules
	{
    public void createUserRegistrationInvitation(IApplication app, Swaf.BizRule.IRuleContext context, Swaf.BGuid.Guid contactId, string email)
    {
      IBizObj letter = app.bizObjMgr.create("UserRegistration");
      letter["id"] = new Guid();
      letter["dateCreated"] = DateTime.UtcNow;
      letter["sessionId"] = app.sessionId;
      letter["email"] = email;
      letter["contactId"] = contactId;
      // Marks the record as an invitation so later steps use the invitation update and keep the
      // existing contact.
      letter["isContactInvitationRegistration"] = true;

      int o = (int)app.appData["DA.UserManagement.AddUserRegistration", letter];

      // Observers are told only when the insert reports exactly one row.
      if (o == 1)
      {
        context.RuleGroup.executeAsync("notifyObservers", null, "", "userRegisterInvitationCreated", letter);
      }
    }


    public void setupUserRegistration(IApplication app, Swaf.BizRule.IRuleContext context, Swaf.BizObj.IBizObj userRegistration)
    {
      // Self-registrations are stored with the company's default contact type; invitation
      // registrations skip storage and complete at once, synchronously.
      if (!Cmn.IsTrue(userRegistration["isContactInvitationRegistration"]))
      {
        userRegistration.put("dateCreated", DateTime.UtcNow);
        userRegistration.put("sessionId", app.sessionId);
        userRegistration.put("contact.type.id", ActiveCompany["settings.defaultUserRegistrationContactType"]);
        int i = (int)app.appData["DA.UserManagement.AddUserRegistration", userRegistration];

        context.RuleGroup.executeAsync("notifyObservers", null, "", "userRegisteredWithSite", userRegistration);
      }
      else
        context.RuleGroup.execute(context, "completeUserRegistration", userRegistration);
  }


    public void completeUserRegistration(IApplication app, Swaf.BizRule.IRuleContext context, Swaf.BizObj.IBizObj userRegistration)
    {
      userRegistration.put("dateResponded", DateTime.UtcNow);
      int i;
      if (!Cmn.IsTrue(userRegistration["isContactInvitationRegistration"]))
      {
        // The update entry and the observer event both depend on the registration kind.
        i = (int)app.appData["DA.UserManagement.UpdateUserRegistration", userRegistration];
        context.RuleGroup.executeAsync("notifyObservers", null, "", "userRegistrationCompleted", userRegistration);
      }
      else
      {
        i = (int)app.appData["DA.UserManagement.UpdateUserRegistrationFromInvitation", userRegistration];
        context.RuleGroup.executeAsync("notifyObservers", null, "", "userRegistrationInvitationAccepted", userRegistration);
      }

      // The user is created only if exactly one registration row was updated.
      if (i == 1)
      {
        IBizObj user = app.bizObjMgr.create("User");   
        object contactId = userRegistration["contactId"];   
        // With no contact id, a new id is made and used for both the user and the contact; with an
        // invitation, the user takes the contact's id.
        if (contactId == null) contactId = new Guid();        
        user.put("id", contactId);
        user.put("userName", userRegistration["userName"]);
        user.put("password", userRegistration["password"]);
        user.put("enable", true);
        // Contact details are copied only for self-registrations; an invited user's contact
        // already exists.
        if (userRegistration["contactId"] == null)
        {
          user.put("contact", userRegistration["contact"]);
          user.put("contact.email", userRegistration["email"]);
        }
        user.put("contact.id", contactId);
        IResults r = context.RuleGroup.execute(context, "updateUserInfo", user);
        // Group assignment runs only when updateUserInfo succeeded.
        if (r.ExceptionInfo == null)
        {
          IBizObjList l = app.bizObjMgr.createList("UserGroup");
          IBizObj g = l.insertNew();
          // The registration's own group wins; otherwise the company default is used, and with
          // neither no group is set.
          if (userRegistration["userGroupId"] == null)
            g.put("id", ActiveCompany["settings.defaultUserRegistrationUserGroup"]);
          else
            g.put("id", userRegistration["userGroupId"]);
          if (g["id"] != null)
          {
            r = context.RuleGroup.execute(context, "setUserUserGroupMembership", user["id"], null, l);
          }
        }
      }
    }

    public IBizObj getUserRegistration(IApplication app, Swaf.BizRule.IRuleContext context, Guid userRegId)
    {
       FlexiMap letter = new FlexiMap();
      letter["id"] = userRegId;

      IBizObj userReg = app.appData["DA.UserManagement.GetUserRegistration", letter] as IBizObj;
      if (!Cmn.IsTrue(userReg["isContactInvitationRegistration"]))
      {
        DateTime dt = new DateTime();
        // An unanswered self-registration (dateResponded null or the default DateTime) that
        // already carries a user name and password is completed when it is read.
        if (dt.CompareTo(userReg["dateResponded"]) == 0 || userReg["dateResponded"] == null)
          if (!Cmn.IsEmpty(userReg["userName"]) && !Cmn.IsEmpty(userReg["password"]))
            context.RuleGroup.execute(context, "completeUserRegistration", userReg);
      }

      return userReg;
    }


    public List<string> validateUserRegistration(IApplication app, Swaf.BizRule.IRuleContext context, IBizObj userRegistration)
    {
      // Stays null when both checks pass, so a null return means no errors.
      List<string> @errors = null;
      string userName = (string)userRegistration["userName"];
      string password = (string)userRegistration["password"];
      
      IResults r = context.RuleGroup.execute(context, "isUserNameUnique", userName);
      // Each failed uniqueness check adds its error key, so both keys can appear.
      if (r.CallResults.IsFalse()) checkListAddOne(ref errors, "Error-UserIdAlreadyInUse");

      r = context.RuleGroup.execute(context, "isEmailUnique", userRegistration["email"]);
      if (r.CallResults.IsFalse()) checkListAddOne(ref errors, "Error-EmailAddressAlreadyInUse");

      return errors;
    }
      
    protected void checkListAddOne(ref List<string> l, string v)
    {
      // The list is created on first use; because of ref, the caller's variable receives it.
      if (l == null) l = new System.Collections.Generic.List<string>();
      l.Add(v);
    }
  }


}
