/*
 * Lists, saves and deletes order handling fees through named data requests. The list is scoped to
 * the active company. Saving picks the add or the update request from isNew alone, with no
 * fallback on affected rows, so an existing fee whose update touches nothing is not inserted.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

using Guid = Swaf.BGuid.Guid;

namespace eCom
{
   public class eComOrderHandlingFeeBizRules : Alronia.BaseBizRules
   {
      public IBizObjList getOrderHandlingFees(IApplication app, IRuleContext context)
      {
         FlexiMap fiMap = new FlexiMap();
         // Callers cannot choose the company. The list always belongs to whichever company is
         // active.
         fiMap["companyId"] = Alronia.BaseBizRules.ActiveCompanyId;

         return app.appData.get("DA.eCom.GetOrderHandlingFees", fiMap) as IBizObjList;
      }

      public void updateOrderHandlingFee(IApplication app, IRuleContext context, IBizObj handlingFee)
      {
         int rowsAffected = -1;

         if (handlingFee.isNew)
            rowsAffected = (int)app.appData.get("DA.eCom.AddOrderHandlingFee", handlingFee);
         else
            rowsAffected = (int)app.appData.get("DA.eCom.UpdateOrderHandlingFee", handlingFee);
      }

      public void deleteOrderHandlingFee(IApplication app, IRuleContext context, Guid id)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["id"] = id;
         int rowsAffected = (int)app.appData.get("DA.eCom.DeleteOrderHandlingFee", fiMap);
      }
   }
}
