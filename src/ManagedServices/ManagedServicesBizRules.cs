/*
 * Reads, saves and deletes managed services through data calls. Each is paired with a
 * type-specific handler created from the service's "type" through the "ManagedServiceTypes"
 * factory. A handler names optional rules for fetching details, updating and deleting. When a name
 * is null, only the generic data step runs. Contacts for assignment come from the
 * getCompanyUserList rule.
 */
using System;
using Alronia;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace ManagedServices
{
    public class ManagedServicesBizRules : BaseBizRules
    {
        /// <summary>
        /// A null contactId is replaced by ActiveCompanyId, so the call then lists the services
        /// held by the company itself.
        /// </summary>
        public IBizObjList getManagedServicesForContact(IApplication app, IRuleContext context, Guid contactId)
        {
            // First get this contact's managed services...
            if (contactId == null) contactId = ActiveCompanyId;

            FlexiMap macros = new FlexiMap();
            macros["contactId"] = contactId;

            IBizObjList services = (IBizObjList)app.appData["DA.ManagedServices.GetServicesForContact", macros];

            return services;
        }

        public IBizObj getManagedServiceDetails(IApplication app, IRuleContext context, Guid serviceId)
        {
            // Now get this service's basic info/details...
            FlexiMap macros = new FlexiMap();
            macros["serviceId"] = serviceId;
            IBizObj service = (IBizObj)app.appData["DA.ManagedServices.GetManagedServiceDetails", macros];

            // The service's stored type selects the handler; when the handler names a details
            // rule, that rule's result replaces the service, and a result that is not an IBizObj
            // turns it into null.
            IManagedServiceDetails svc = (IManagedServiceDetails)app.factories["ManagedServiceTypes"].createFromNickName((string)service["type"]);
            if (svc.GetDetailsBizRule != null)
            {
                IResults results = context.RuleGroup.execute(context, svc.GetDetailsBizRule, service);
                service = results.CallResults as IBizObj;
            }

            return service;
        }

        public void updateManagedService(IApplication app, IRuleContext context, IBizObj managedService)
        {
            IManagedServiceDetails svc = (IManagedServiceDetails)app.factories["ManagedServiceTypes"].createFromNickName((string)managedService["type"]);
            // The update rule's result replaces the object, so a rule that returns null or a
            // non-IBizObj prevents anything from being saved.
            if (svc.UpdateBizRule != null)
            {
                IResults results = context.RuleGroup.execute(context, svc.UpdateBizRule, managedService);
                managedService = results.CallResults as IBizObj;
            }

            if (managedService != null)
            {
                int nRows = 0;
                // isNew chooses between an insert and an update of the same object.
                if (managedService.isNew)   // Adding it for the first time...
                    nRows = (int)app.appData["DA.ManagedServices.AddManagedService", managedService];
                else
                    nRows = (int)app.appData["DA.ManagedServices.UpdateManagedService", managedService];
            }
        }

        public void deleteManagedService(IApplication app, IRuleContext context, Guid serviceId)
        {
            FlexiMap macros = new FlexiMap();
            macros["serviceId"] = serviceId;

            // The basic details are read before the delete because the service's type is needed
            // afterwards to pick the handler.
            IBizObj service = (IBizObj)app.appData["DA.ManagedServices.GetManagedServiceBasicDetails", macros];

            // Delete is synchronous - need to know errors
            int nRows = (int)app.appData["DA.ManagedServices.DeleteManagedService", macros];

            IManagedServiceDetails svc = (IManagedServiceDetails)app.factories["ManagedServiceTypes"].createFromNickName((string)service["type"]);
            // The type-specific delete rule runs after the row is removed and receives the details
            // read beforehand.
            IResults results = context.RuleGroup.execute(context, svc.DeleteBizRule, service);
        }

        public IBizObjList getContactsForManagedServices(IApplication app, IRuleContext context)
        {
            // The company id and a null second argument are passed; the trailing comment says this
            // covers both host and company.
            IResults results = context.RuleGroup.execute(context, "getCompanyUserList", ActiveCompanyId, null);   // Gets for host, or company...
            return results.CallResults as IBizObjList;
        }
    }
}
