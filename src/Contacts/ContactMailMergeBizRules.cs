/*
 * Sends one notification email per contact that matches the criteria. The sender, body and subject
 * come from the "mail" bizobj. The body goes through the processContent rule, and then the body
 * and subject have their macros resolved against each contact's own fields.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using System.Collections;
using Alronia;

namespace Contacts
{
    public class ContactMailMergeBizRules : BaseBizRules
    {
        public void processMailMerge(IApplication app, IRuleContext context, IMap info)
        {
            // Does nothing unless info carries a "mail" bizobj; the contact query also needs
            // info["criteria"].
            if (info.containsField("mail") && info["mail"] is IBizObj)
            {
                IBizObj valuesToUse = info["mail"] as IBizObj;
                if (valuesToUse == null)
                    return;
                // Limits getContacts to the active company.
                info["companyId"] = ActiveCompanyId;
                IResults results = context.RuleGroup.execute("getContacts", info, info["criteria"]);
                IBizObjList contactList = results.CallResults as IBizObjList;
                if (contactList == null)
                    return;
                IFlexiMap mailData = new FlexiMap();
                mailData["emailFrom"] = "admin@site.example";

                // A non-empty summary field replaces the default sender.
                if (!Cmn.IsEmpty(valuesToUse["summary"]))
                    mailData["emailFrom"] = valuesToUse["summary"];

                foreach (IBizObj contactData in contactList)
                {
                    // Contacts without an email address are skipped.
                    if (!Cmn.IsEmpty(contactData["email"]))
                    {
                        // The wrapper exposes the contact's fields as macro values, so the body
                        // and title can be filled in for each person.
                        IDictionary workSet = new NameAddressSupportDictionaryWrapper(contactData);
                        results = context.RuleGroup.execute("processContent", info, valuesToUse["body"].ToString());
                        string contentString = results.CallResults as string;
                        // The same mailData map is reused for every contact, so body, emailTo and
                        // subject are overwritten on each pass before it is assigned.
                        mailData["body"] = app.resMgr.resolve(contentString, workSet);
                        mailData["emailTo"] = contactData["email"];
                        mailData["subject"] = app.resMgr.resolve(valuesToUse["title"].ToString(), workSet);
                        try
                        {
                            // Assigning the map to this appData key hands it off as a
                            // notification; a failure here skips only this contact and the loop
                            // goes on.
                            BaseBizRule.App.appData["Messages.Notification.Basic"] = mailData;
                        }
                        catch (Exception)
                        { // eat it
                        }
                    }
                }
            }
        }
    }
}
