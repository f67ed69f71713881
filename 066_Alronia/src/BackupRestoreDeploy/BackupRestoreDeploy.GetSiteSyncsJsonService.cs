using Swaf;
using Swaf.Container;
using Swaf.Json;
using Swaf.BizObj;
using Swaf.BizRule;
using Alronia;

namespace BackupRestoreDeploy
{
    public class GetSiteSyncsJsonService : BaseDataSyncJsonService
    {
        #region IJsonWebServiceHandler Members
        public override JsonWebServiceResponse getResponse(JsonWebServiceRequest req)
        {
            IResults res = Application.currentApp.ruleMgr.execute("getSiteSyncs");
            IBizObjList syncs = res.CallResults as IBizObjList;

            string primarySiteUrl = Application.currentApp.resMgr.resolve("$PrimarySiteUrl$");

            Swaf.Json.JsonWriter writer = new JsonWriter();
            writer.WriteObjectStart();

            writer.WriteProperty("resourceUrl", primarySiteUrl);
            writer.WriteProperty("total", syncs.numElements.ToString());
            writer.WriteProperty("bizObjType", syncs.objectType.Name);

            writer.WritePropertyName("bizObjs");
            syncs.getJson(true, false, false, true, true, true, false, -1, -1, writer);

            writer.WriteObjectEnd();

            return new JsonWebServiceResponse(writer.ToString());
        }
        #endregion
    }
}
