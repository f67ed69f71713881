using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;
using LitJson;
using Swaf;
using Swaf.BizObj;
using Swaf.RestServices;

namespace Alronia
{
	/// <summary>
	/// Hands "/rest/SERVICE[/listed/params...]?name=value..." to the service registered as SERVICE in the
	/// "RestServiceHandlers" class factory (an IRestServiceHandler or a BaseJsonWebServiceHandler). A named
	/// parameter that is a nickname of the "RestServiceDecorators" factory names a decorator (created with
	/// its name and value); "format" picks the IRestServiceOutput of the "RestServiceOutputs" factory (json).
	/// </summary>
	public class RestServiceController : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// Reusable because it keeps no per-request fields.
		/// </summary>
		public bool IsReusable { get { return true; } }

		public void ProcessRequest(HttpContext context)
		{
			IApplication app = Application.currentApp;
			string path = context.Request.Path;
			// "/app/rest/tmpl/a/b" gives service "tmpl" and listed params ["a","b"]. Empty
			// segments from doubled slashes are dropped.
			List<string> listed = new List<string>(path.Substring(path.IndexOf("/rest/", StringComparison.OrdinalIgnoreCase) + 6).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
			string service = listed.Count == 0 ? "" : listed[0];
			if (listed.Count != 0)
				listed.RemoveAt(0);

			Dictionary<string, string> named = new Dictionary<string, string>();
			List<object> decorators = new List<object>();
			IClassFactory decoFactory = app.factories["RestServiceDecorators"];
			// Keys that name a decorator become decorators, created with the key and its value.
			// "format" is kept out of the named params. Null keys, from query items without "=",
			// are skipped.
			foreach (string key in context.Request.QueryString.AllKeys)
				if (key != null && decoFactory.entries.Contains(key))
					decorators.Add(decoFactory.createFromNickName(key, key, context.Request.QueryString[key]));
				else if (key != null && key != "format")
					named[key] = context.Request.QueryString[key];

			IClassFactory handlers = app.factories["RestServiceHandlers"];
			object handler = handlers.entries.Contains(service) ? handlers.createFromNickName(service) : null;
			string body = null;
			// Set before dispatch so that a 404 for an unknown service still carries a content
			// type.
			context.Response.ContentType = "application/json";
			if (handler is IRestServiceHandler)
			{
				RestServiceCallRequest req = new RestServiceCallRequest(listed, named);
				List<IRestServiceDecorator> decos = new List<IRestServiceDecorator>();
				foreach (object d in decorators)
					if (d is IRestServiceDecorator)
					{
						decos.Add((IRestServiceDecorator)d);
						((IRestServiceDecorator)d).preProcessResponse(req);
					}
				RestServiceCallResponse rsp = ((IRestServiceHandler)handler).getResponse(req);
				// A handler that returns null is reported as an unknown service, i.e. 404.
				if (rsp == null)
					rsp = new RestServiceCallResponse(null, RestServiceCallResponse.Result.unknownService);
				// The format's output may change the content type set above.
				IRestServiceOutput output = (IRestServiceOutput)app.factories["RestServiceOutputs"].createFromNickName(context.Request.QueryString["format"] ?? "json");
				context.Response.ContentType = output.getOutputMimeType();
				// Success and any other result leave the default status 200.
				switch (rsp.getCallResult())
				{
					case RestServiceCallResponse.Result.securityFailure: context.Response.StatusCode = 401; break;
					case RestServiceCallResponse.Result.unknownService: context.Response.StatusCode = 404; break;
					case RestServiceCallResponse.Result.generalFailure: context.Response.StatusCode = 500; break;
				}
				// TimeSpan.MinValue means no max-age header is sent.
				if (rsp.MaxAge != TimeSpan.MinValue)
					context.Response.Cache.SetMaxAge(rsp.MaxAge);
				body = output.getEntity(decos, req, rsp);
			}
			else if (handler is BaseJsonWebServiceHandler)
			{
				JsonWebServiceRequest req = new JsonWebServiceRequest(listed, named);
				List<IJsonWebServiceDecorator> decos = new List<IJsonWebServiceDecorator>();
				foreach (object d in decorators)
					if (d is IJsonWebServiceDecorator)
					{
						decos.Add((IJsonWebServiceDecorator)d);
						((IJsonWebServiceDecorator)d).preProcessResponse(req);
					}
				JsonWebServiceResponse rsp = ((BaseJsonWebServiceHandler)handler).getResponse(req);
				List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();
				// For these handlers every decorator adds a part, so any decorator wraps the
				// reply.
				foreach (IJsonWebServiceDecorator d in decos)
					parts.Add(new KeyValuePair<string, string>(d.Name, d.processResponse(req, rsp)));
				body = JsonRestServiceOutput.wrap(rsp == null ? "null" : rsp.Json, parts);
			}
			else
				context.Response.StatusCode = 404;
			if (body != null)
				context.Response.Write(body);
		}
	}

	/// <summary>
	/// The "json" output: the reply as JSON (business objects with their set fields); when decorators add
	/// content and the response allows it, {"data": reply, "decoratorName": content, ...}.
	/// </summary>
	public class JsonRestServiceOutput : IRestServiceOutput
	{
		public string getOutputMimeType()
		{
			return "application/json";
		}

		public string getEntity(List<IRestServiceDecorator> decorators, RestServiceCallRequest req, RestServiceCallResponse rsp)
		{
			// When the response holds an exception, its message is sent in place of the reply.
			object reply = rsp.getException() != null ? rsp.getException().Message : rsp.getReply();
			string json;
			// A reply flagged as a JSON string is passed through as-is, not quoted again.
			if (rsp.IsJsonString && reply is string)
				json = (string)reply;
			else if (reply is IBizObj || reply is IBizObjList)
			{
				JsonWriter writer = new JsonWriter();
				if (reply is IBizObj)
					BaseJsonWebServiceHandler.writeBizObj(writer, (IBizObj)reply);
				else
					BaseJsonWebServiceHandler.writeList(writer, (IBizObjList)reply);
				json = writer.ToString();
			}
			else
				json = literal(reply);
			List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();
			// Decorator content is added only when the response allows wrapping. Otherwise the
			// plain reply JSON is returned even if decorators were given.
			if (rsp.allowWrappedOutput())
				foreach (IRestServiceDecorator d in decorators)
					if (d.contibutesContent())
					{
						object content = d.processResponse(req, rsp);
						parts.Add(new KeyValuePair<string, string>(d.getName(), literal(content)));
					}
			return wrap(json, parts);
		}

		internal static string wrap(string json, List<KeyValuePair<string, string>> parts)
		{
			// No parts: the reply is returned unwrapped. With reply [1] and part ("tmpl", "\"x\"")
			// the result is {"data":[1],"tmpl":"x"}.
			if (parts.Count == 0)
				return json;
			StringBuilder sb = new StringBuilder("{\"data\":").Append(json);
			foreach (KeyValuePair<string, string> p in parts)
				sb.Append(',').Append(literal(p.Key)).Append(':').Append(p.Value);
			return sb.Append('}').ToString();
		}

		/// <summary>A JSON number, true/false, null or string (LitJson writes values only inside an array).</summary>
		static string literal(object val)
		{
			// Anything else, including float, enums and objects, is written as its ToString text
			// in quotes. E.g. 5 gives [5] and then 5, and "a" gives ["a"] and then "a".
			if (!(val == null || val is bool || val is int || val is long || val is double || val is decimal))
				val = val.ToString();
			string json = JsonMapper.ToJson(new object[] { val });
			return json.Substring(1, json.Length - 2);
		}
	}
}
