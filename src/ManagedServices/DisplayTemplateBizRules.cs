/*
 * Resolves a managed service's details display template from the type object that the
 * ManagedServiceTypes factory builds from the service's type nickname.
 */
using System;
using Swaf.BizRule;
using Swaf;
using Swaf.BizObj;

namespace ManagedServices
{
    public class DisplayTemplateBizRules : Alronia.BaseBizRules
    {
        public string getManagedServiceDetailsDisplayTemplate(IApplication app, IRuleContext context, IBizObj managedService, Swaf.Security.Privileges editPriv, string parentBPIds, string pageName)
        {
            String displayTemplate = null;
            if (managedService != null)
            {
                // The direct cast throws if the factory returns another type; a null service or a
                // null factory result leaves the template null.
                IManagedServiceDetails ms = (IManagedServiceDetails)app.factories["ManagedServiceTypes"].createFromNickName((string)managedService.get("type"));
                if (ms != null)
                    displayTemplate = ms.DetailsDisplayTemplate;
            }
            return displayTemplate;
        }
    }
}
