using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using Swaf;
using Swaf.Logging;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Alronia;
using ScsCore.SalesForcePartner;

namespace SalesForce
{
    public class SalesForceBizRules : Alronia.BaseBizRules
    {
        // This is called after registering a user or adding a contact to the database. We have to extend it like this because otherwise the whole add process
        // had to contact SalesForce and wait for a websevice response before it was done so it took too long.

        public Object updateSalesForceContactPostExtend(IApplication app, IRuleContext context, Object resultValue, object[] inputParams) {
            // The third input of the extended rule holds the contact; anything else aborts the
            // add.
            IBizObj contact = inputParams[2] as IBizObj;
            if (contact == null)
                throw new Swaf.BaseException("Invalid parameter, no contact provided");
            // Runs in the background so the add is not kept waiting on the CRM call; the contact
            // is linked to the user and sent as a contact, not a lead.
            context.RuleGroup.executeAsync(context, "updateSalesForceContact", null, "", new object[] { contact, true, false });
            return resultValue;
        }





        // The data in 'contact' should be like the columns from the DA.Contact.QueryContact_cpnyId table.

        public void updateSalesForceContact(IApplication app, IRuleContext context, IBizObj contact, bool associateWithUser, bool createAsLead) {
            FlexiMap resultMap = new FlexiMap();
            resultMap["contact"] = contact;

            // Nothing is sent unless the active company has a CRM user configured.
            if (contact != null && !Cmn.IsEmpty(BaseBizRules.ActiveCompany["settings.salesForceUserId"])) {
                SforceService cli = new SforceService();
                LoginResult lr = null;
                try {
                    lr = cli.login((string)BaseBizRules.ActiveCompany["settings.salesForceUserId"], (string)BaseBizRules.ActiveCompany["settings.salesForcePassword"]);
                } catch (Exception e) {
                    resultMap["message"] = e.Message;
                }

                // A failed login, or an expired password, falls to stage 3 below.
                if (lr != null && !lr.passwordExpired) {
                    // Calls after login must go to the server the login returned.
                    cli.Url = lr.serverUrl; // This code is modified from the code generated with the wsdl.exe for the web service in sforce.wsdl. That file points to the test server.
                    cli.SessionHeaderValue = new SessionHeader();
                    cli.SessionHeaderValue.sessionId = lr.sessionId;

                    sObject fred = new sObject();
                    fred.type = createAsLead ? "Lead" : "Contact";

                    // using XML in BizObj as a lazy way to generate the xml elements
                    XmlDocument bogusDoc = new XmlDocument();
                    bogusDoc.LoadXml("<sforceInfo/>");
                    XmlElement xmlEle = bogusDoc.DocumentElement;
                    createElement(bogusDoc, "Company", contact.get("companyName"));
                    createElement(bogusDoc, "FirstName", contact.get("firstName"));
                    createElement(bogusDoc, "LastName", contact.get("lastName"));
                    createElement(bogusDoc, "Email", contact.get("email"));
                    createElement(bogusDoc, "Phone", contact.get("phone"));
                    createElement(bogusDoc, "Street", contact.get("defaultAddress.street1"));
                    createElement(bogusDoc, "City", contact.get("defaultAddress.city"));
                    createElement(bogusDoc, "State", contact.get("defaultAddress.stateProvince"));
                    createElement(bogusDoc, "PostalCode", contact.get("defaultAddress.zipCode"));
                    createElement(bogusDoc, "Country", contact.get("defaultAddress.Country.englishName"));

                    FlexiMap fm = contact.get("extra") as FlexiMap;
                    if (fm != null) {
                        foreach (System.Collections.DictionaryEntry de in fm) {
                            // Extra fields with an sf_ prefix are passed on with the prefix
                            // removed, e.g. sf_Title becomes Title.
                            if (de.Key.ToString().StartsWith("sf_")) {
                                createElement(bogusDoc, de.Key.ToString().Substring(3), de.Value);
                            }
                        }
                    }
                    XmlElement[] anyThing = new XmlElement[bogusDoc.DocumentElement.ChildNodes.Count];
                    for (int i = 0; i < anyThing.Length; i++)
                        anyThing[i] = (XmlElement)bogusDoc.DocumentElement.ChildNodes[i];

                    fred.Any = anyThing;

                    try {
                        SaveResult[] lsr = null;
                        // Without a stored CRM id a new record is made; otherwise the stored id is
                        // updated.
                        if (Cmn.IsEmpty(contact["salesForceId"])) {
                            // new record
                            lsr = cli.create(new sObject[] { fred });
                            if (associateWithUser) {
                                // A null id is stored as an empty string.
                                object salesForceId = (lsr[0].id == null) ? "" : lsr[0].id;
                                contact.put("salesForceId", salesForceId);
                                app.appData.put("DA.SalesForce.UpdateSalesForceContactInfo", contact);
                            }
                        } else {
                            // update existing record
                            fred.Id = (String)contact["salesForceId"];
                            lsr = cli.update(new sObject[] { fred });
                        }

                        if (lsr != null && lsr.Length > 0) {

                            if (lsr[0].success) {
                                resultMap["message"] = lsr[0].id;
                                context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "SalesForceUpdateSuccess", resultMap });
                                app.Log.println(LoggingLevels.Low, "Sales Force Update Success. Contact fileAs: {0}. Sales Force Code: {1}", contact["fileAs"], resultMap["message"]);
                            } else {
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < lsr[0].errors.Length; i++)
                                    sb.Append(lsr[0].errors[i].message).Append(" - ");
                                // Stage 1 means the CRM rejected the record; stage 2 means the
                                // call threw; stage 3 means login failed.
                                resultMap["message"] = sb.ToString(); resultMap["stage"] = 1;
                                app.Log.println(LoggingLevels.High, "Sales Force Update Failure. Contact fileAs: {0}. Stage {1}. Message: {2}", contact["fileAs"], resultMap["stage"], resultMap["message"]);
                                context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "SalesForceUpdateFailure", resultMap });
                            }
                        }
                    } catch (Exception e) {
                        resultMap["stage"] = 2; resultMap["message"] = e.Message;
                        app.Log.println(LoggingLevels.High, "Sales Force Update Failure. Contact fileAs: {0}. Stage {1}. Message: {2}", contact["fileAs"], resultMap["stage"], resultMap["message"]);
                        context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "SalesForceUpdateFailure", resultMap });
                    }
                } else {
                    resultMap["stage"] = 3; 
                    app.Log.println(LoggingLevels.High, "Sales Force Update Failure. Contact fileAs: {0}. Stage {1}. Message: {2}", contact["fileAs"], resultMap["stage"], resultMap["message"]);
                    context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "SalesForceUpdateFailure", resultMap });
                }
            }
        }

        private XmlElement createElement(XmlDocument doc, string name, object val) {
            XmlElement xe = doc.CreateElement(name);
            // A null value throws here, so each field passed in must not be null.
            xe.InnerText = val.ToString();
            doc.DocumentElement.AppendChild(xe);
            return xe;
        }

        // using the email address in the contact, set the contact's salesforce id 

        // This is primaraly called on a post extend of adding a new contact, so that we get the id of the matching SalesForce record and store it locally
        // In theory we could do this when we update the SalesForce record, as we have it available to us, and keep in in sync that way.
        // however it is possible (although probably not likely) that the two records could become out of sync (A Salesforce csv import for example).
        // in which case we continually want to try and update the record based on the emailId. 

        public IBizObj getSalesForceContactInfo(IApplication app, IRuleContext context, object resultValue, object[] inputParams) {
            IBizObj contact = resultValue as IBizObj;
            if (contact != null) {
                IBizObj result = app.appData.get("DA.SalesForce.GetSalesForceContactInfo", contact) as IBizObj;
                if (result != null) 
                    contact.put("salesForceId", result.get("salesForceId"));
            }
            return contact;
        }


        public Object checkAddSalesForceContactFromArtForm(IApplication app, IRuleContext context, Object resultValue, object[] inputParams) {
            List<string[]> msg = resultValue as List<string[]>;
            // Only runs when the form produced no validation messages.
            if (msg == null || msg.Count <= 0) {
                IBizObj data = inputParams[2] as IBizObj;
                if (data != null) {
                    string uid = data["article.uniqueId"].ToString().ToLower();
                    // Forms whose unique id holds "salesforce" feed the CRM; "lead" in it makes a
                    // lead.
                    if (uid != null && uid.Contains("salesforce")) {
                        XmlDocument formData = new XmlDocument();
                        // External entities are not resolved when parsing form data.
                        formData.XmlResolver = null;
                        formData.LoadXml((string)data["formData"]);
                        IBizObj contactObj = app.bizObjMgr.create("Contact");
                        foreach (XmlAttribute attr in formData.DocumentElement.Attributes) {
                            // Attributes ending in .title are skipped and not copied into the
                            // contact.
                            if (attr.Name.EndsWith(".title"))
                                continue;
                            // Single underscores become dots and double underscores become one
                            // underscore, e.g. a__b_c becomes a_b.c.
                            string cname = attr.Name.Replace("__", "~").Replace('_', '.').Replace('~', '_');
                            if (contactObj.canUseField(cname))
                                contactObj.put(cname, attr.Value);
                        }
                        List<ValidationError> errors = contactObj.validate();
                        bool useDateUpdated = false;
                        bool createLead = uid.Contains("lead");
                        // Runs synchronously, unlike the post-extend path, and does not link the
                        // contact to a user.
                        context.RuleGroup.execute(context, "updateSalesForceContact", contactObj, useDateUpdated, createLead);
                    }
                }
            }

            return resultValue;
        }

    }


}
