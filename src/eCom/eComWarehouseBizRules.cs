/*
 * Ties a sales order to the warehouse it ships from. calculateSalesOrderSourceWarehouses picks the
 * first matching contact of the active company. The post-save extension fills a missing warehouse
 * that way and stores the link. The post-get extension reads the stored link back and replaces
 * sourceWarehouse with the full contact detail.
 */
#define DEBUG
using System;
using System.Web;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BGuid;
using Alronia;
using Swaf.BizRule;
using Guid = Swaf.BGuid.Guid;

namespace eCom
{
    public class eComWarehouseBizRules : BaseBizRules
    {
        public void calculateSalesOrderSourceWarehouses(IApplication app, IRuleContext context, IBizObj salesOrder)
        {
            // The filter from application data goes to getContacts with the company id and an
            // id-and-title detail level. The first contact returned becomes the order's warehouse;
            // with none, the order is left unchanged.
            IBizObj warehouseFilter = app.appData["eComWarehouseContactFilter"] as IBizObj;

            IFlexiMap warehouseContactListOpts = new FlexiMap();
            warehouseContactListOpts["listDetailLevel"] = DetailLevel.idAndTitle;
            warehouseContactListOpts["companyId"] = ActiveCompanyId;

            IResults results = context.RuleGroup.execute("getContacts", warehouseContactListOpts, warehouseFilter);
            IBizObjList warehouses = results.CallResults as IBizObjList;
            if (warehouses != null)
            {
                if (warehouses.numElements > 0)
                {
                    IBizObj warehouse = warehouses[0];
                    salesOrder["sourceWarehouse"] = warehouse;
                }
            }
        }

        public void postExtendSaveSalesOrderSourceWarehouses(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            // The order is taken from the third input of the extended save rule, and anything else
            // there makes this method do nothing.
            IBizObj order = inputParams[2] as IBizObj;
            if (order != null)
            {
                if (order["sourceWarehouse.id"] == null)
                    context.RuleGroup.execute(context, "calculateSalesOrderSourceWarehouses", order);

                // Update first and add only when the update returns 0, so saving an order again
                // updates its link instead of adding one more.
                int rc = (int)app.appData["DA.eComWarehouse.updateSalesOrderWarehouse", order];
                if (rc == 0)
                    rc = (int)app.appData["DA.eComWarehouse.addSalesOrderWarehouse", order];
            }
        }

        public IBizObj postExtendGetSalesOrderSourceWarehouses(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            // here we need to enrich the order with the source warehouse
            IBizObj salesOrder = resultValue as IBizObj;
            IBizObj warehouse = null;
            // An id already on the order wins; otherwise the stored link is read and its
            // sourceWarehouse.id is used.
            Guid warehouseId = salesOrder["sourceWarehouse.id"] as Guid;
            if (warehouseId == null)
            {
                warehouse = app.appData["DA.eComWarehouse.getSalesOrderWarehouse", salesOrder] as IBizObj;

                if (warehouse != null)
                    warehouseId = warehouse["sourceWarehouse.id"] as Guid;
            }
            // Without an id from either source, the order is returned as it came; with one,
            // sourceWarehouse is replaced by the contact detail when it is found.
            if (warehouseId != null)
            {
                IResults r = context.RuleGroup.execute(context, "getContactDetail", warehouseId);
                warehouse = r.CallResults as IBizObj;
                if (warehouse != null)
                    salesOrder["sourceWarehouse"] = warehouse;
            }
            return salesOrder;
        }
    }
}
