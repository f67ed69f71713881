/*
 * Reads, saves and deletes dynamic business object instances by passing argument maps, or the
 * object itself, to named data-access requests. The list is limited to one type name and the
 * active company, while single reads and deletes use only the instance id.
 */
using System;
using Alronia;
using Swaf;
using Swaf.Mapping;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace DynBizObj 
{
	public class DynBizObjValuesBizRules : BaseBizRules
	{
		public IBizObjList getDynBizObjInstances(IApplication app, IRuleContext context, string typeName)
		{
			FlexiMap args = new FlexiMap();
			args["typeName"] = typeName;
			args["companyId"] = ActiveCompanyId;


			return app.appData.get("DA.DynBizObj.GetDynBizObjInstances", args) as IBizObjList;
		}

		public IBizObj getDynBizObjInstance(IApplication app, IRuleContext context, Guid id)
		{
			FlexiMap args = new FlexiMap();
			args["id"] = id;


			return app.appData.get("DA.DynBizObj.GetDynBizObjInstance", args) as IBizObj;
		}

		public void updateBizObjInstance(IApplication app, IRuleContext context, IBizObj bizobj)
		{ 
			int result = 0;
			// isNew alone picks the add request over the update request, and the business object
			// itself is sent as the request arguments.
			if ( bizobj.isNew )
				result = (int)app.appData.get("DA.DynBizObj.AddNewBizObjInstance", bizobj);
			else
				result = (int)app.appData.get("DA.DynBizObj.UpdateBizObjInstance", bizobj);
		}

		public void deleteBizObjInstance(IApplication app, IRuleContext context, Guid id)
		{
			FlexiMap args = new FlexiMap();
			args["id"] = id;

			int result = (int)app.appData.get("DA.DynBizObj.DeleteBizObjInstance", args);
		}
	}
}
