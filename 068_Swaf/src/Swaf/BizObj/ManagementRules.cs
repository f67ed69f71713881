/*
 * Looks up business object definitions by name in the current application's data, and inserts each
 * definition object found among the values of a dictionary.
 */
using System;
using System.Collections; 

using Swaf.BizRule;
using Swaf.Container;
using Swaf.IO;

namespace Swaf.BizObj
{
    public class ManagementRules
    {
        public ManagementRules()
        {
        }

        public IBizObjDefinition defineBizObj(string name)
        {
            // The name is prefixed, so "Customer" is read from "BusinessObjects.Customer"; the
            // "as" cast yields null when that entry is not an IBizObjDefinition.
            return ((INameAddressSupport)Application.currentApp.appData).get(String.Format("BusinessObjects.{0}",name)) as IBizObjDefinition;
        }

        public void defineBizObjsFromDictionary(IApplication app, IRuleContext context, IDictionary bizObjDefs) 
        {
            foreach(object o in bizObjDefs.Values) 
            {
                // Values of any other type are skipped, and the dictionary keys are never read.
                if(o is BizObjDef) 
                {
                    ((BizObjDef) o).insert();
                }
            }
        }
    }
}
