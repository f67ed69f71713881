/*
 * Looks up business object definitions under "BusinessObjects.<name>" in the current application's
 * data, and registers BizObjDef values from a dictionary by calling insert on each.
 */
using Swaf.Container;
using Swaf.BizRule;

namespace Swaf.BizObj
{
  public class ManagementRules
  {
    public ManagementRules()
    {
    }
    
    public IBizObjDefinition defineBizObj(string name)
    {
      IBizObjDefinition defn = ((INameAddressSupport)Application.currentApp.appData).get(string.Format("BusinessObjects.{0}", name)) as IBizObjDefinition;
      
      return defn;
    }

    public void defineBizObjsFromDictionary(IApplication app, IRuleContext context, System.Collections.IDictionary bizObjDefs)
    {
      foreach (object obj in bizObjDefs.Values)
      {
        // Values of any other type are skipped without error.
        if (obj is BizObjDef)
          ((BizObjDef) obj).insert();
      }
    }
  }
}
