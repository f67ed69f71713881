/*
 * Answers a JSON web request with the site syncs returned by the getSiteSyncs rule. It wraps them
 * in an object that also carries the resolved primary site URL, the list's count and the business
 * object type name.
 */
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Alronia;
using LitJson;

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

            LitJson.JsonWriter writer = new JsonWriter();
            writer.WriteObjectStart();

            writer.WritePropertyName("resourceUrl");
            writer.Write(primarySiteUrl);
            writer.WritePropertyName("total");
            // The count is written as a string rather than a number, so three syncs give "total":
            // "3".
            writer.Write(syncs.numElements.ToString());
            writer.WritePropertyName("bizObjType");
            writer.Write(syncs.objectType.Name);

            writer.WritePropertyName("bizObjs");
            writeList(writer, syncs);

            writer.WriteObjectEnd();

            return new JsonWebServiceResponse(writer.ToString());
        }
        #endregion
    }
}
