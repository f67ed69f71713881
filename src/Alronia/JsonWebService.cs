using System.Collections.Generic;
using LitJson;
using Swaf;
using Swaf.BizObj;

namespace Alronia
{
	/// <summary>
	/// A JSON web service call: the path parts after the service name (ListedParams) and the
	/// query string values (NamedParams).
	/// </summary>
	public class JsonWebServiceRequest
	{
		public JsonWebServiceRequest(List<string> listedParams, Dictionary<string, string> namedParams)
		{
			ListedParams = listedParams;
			NamedParams = namedParams;
		}

		public List<string> ListedParams;
		public Dictionary<string, string> NamedParams;
	}

	/// <summary>
	/// The JSON text a JSON web service handler answers with.
	/// </summary>
	public class JsonWebServiceResponse
	{
		public JsonWebServiceResponse(string json)
		{
			Json = json;
		}

		public string Json;
	}

	/// <summary>
	/// A decorator named in a JSON web service call; it may change the request before the response
	/// is made and add its own content to it.
	/// </summary>
	public interface IJsonWebServiceDecorator
	{
		string Name { get; }
		void preProcessResponse(JsonWebServiceRequest req);
		string processResponse(JsonWebServiceRequest req, JsonWebServiceResponse rsp);
	}

	/// <summary>
	/// Base of the JSON web service handlers.
	/// </summary>
	public abstract class BaseJsonWebServiceHandler
	{
		public abstract JsonWebServiceResponse getResponse(JsonWebServiceRequest req);

		protected static IApplication App { get { return Application.currentApp; } }

		protected static IBizObj ActiveCompany
		{
			get
			{
				IBizObj user = App.securityMgr.currentPrincipal == null ? null : App.securityMgr.currentPrincipal.additionalInfo as IBizObj;
				return user == null ? null : App.ruleMgr.execute("getCachedCompanyInfo", user.get("activeCompanyId")).CallResults as IBizObj;
			}
		}

		/// <summary>
		/// The list as a JSON array of objects holding the fields that are set.
		/// </summary>
		protected string writeBizObjList(IBizObjList list)
		{
			JsonWriter writer = new JsonWriter();
			writeList(writer, list);
			return writer.ToString();
		}

		protected internal static void writeList(JsonWriter writer, IBizObjList list)
		{
			writer.WriteArrayStart();
			if (list != null)
				foreach (IBizObj obj in list)
					writeBizObj(writer, obj);
			writer.WriteArrayEnd();
		}

		protected internal static void writeBizObj(JsonWriter writer, IBizObj obj)
		{
			writer.WriteObjectStart();
			foreach (IBizObjField fld in obj.type.OrderedFields)
			{
				if (fld.BizType == BizFieldType.Method || !obj.isFieldSet(fld.Name))
					continue;
				object val = obj.get(fld.Name);
				writer.WritePropertyName(fld.Name);
				if (val is IBizObj)
					writeBizObj(writer, (IBizObj)val);
				else if (val is IBizObjList)
					writeList(writer, (IBizObjList)val);
				else if (val is bool)
					writer.Write((bool)val);
				else if (val is int)
					writer.Write((int)val);
				else if (val is long)
					writer.Write((long)val);
				else if (val is double)
					writer.Write((double)val);
				else if (val is decimal)
					writer.Write((decimal)val);
				else
					writer.Write(val == null ? null : val.ToString());
			}
			writer.WriteObjectEnd();
		}
	}
}
