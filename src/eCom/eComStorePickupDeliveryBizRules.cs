/*
 * Offers in-store pickup as the only delivery option, stamped with a new id and the given
 * provider; the order argument is accepted but not read.
 */
using System;
using Alronia;
using Swaf;
using Swaf.Mapping;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using eComShipping;
using BGuid = Swaf.BGuid;

namespace eCom
{
	/// <summary>
	/// Summary description for eComStorePickupDeliveryBizRules.
	/// </summary>
	public class eComStorePickupDeliveryBizRules
	{
		public IBizObj getStorePickupShippingMethods(IApplication app, IRuleContext context, IBizObj deliveryProviderInfo, IBizObj order)
		{
            IBizObj deliveryOption = app.bizObjMgr.create("eComDeliveryOptions");
            // The list belongs to the freshly created delivery options object, so inserting into
            // it fills the object that is returned.
            IBizObjList options = deliveryOption.get("options") as IBizObjList;

            IBizObj option = options.insertNew();
            option.put("id", new BGuid.Guid());
            option.put("provider", deliveryProviderInfo);
            option.put("deliveryMethodName", "In Store Pickup");

			return deliveryOption;
		}
	}
}
