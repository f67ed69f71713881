/*
 * Serves client-side template files from the location the resource manager resolves for
 * $JqueryTmplLocation$, adding ".htm" to the requested name. The handler takes the name from the
 * request, refuses rooted or parent-relative names, and wraps the file text in a non-executing
 * script tag. The decorator instead loads the raw text for a name fixed when it is constructed, so
 * a value like "cart/item" maps to cart/item.htm under that location.
 */
using System;
using Swaf;
using Swaf.RestServices;

namespace Alronia
{

  /// <summary>
  /// Rest service handler that returns a jQuery template wrapped in a script tag.
  /// </summary>
  class TmplRestTemplateServiceHandler : IRestServiceHandler
  {
    public RestServiceCallResponse getResponse(RestServiceCallRequest req)
    {
      // A "name" parameter overrides the first listed parameter; with neither present, the empty
      // name falls through to the null return.
      string tmplName = "";
      if (req.ListedParams.Count > 0)
        tmplName = req.ListedParams[0];
      if (req.NamedParams.ContainsKey("name"))
        tmplName = req.NamedParams["name"];

      IApplication app = Swaf.Application.currentApp;

      // The name check runs before path resolution, so refused names never reach the file system.
      if (tmplName != null && tmplName.Length > 0 && isRelativeTemplateName(tmplName))
      {
        try
        {
          tmplName = app.resMgr.resolve(Cmn.pathCombine("$JqueryTmplLocation$", tmplName + ".htm"));
          string content = System.IO.File.ReadAllText(tmplName);
          // this tags this with the type, so the script doesnt get executed
          content = new System.Text.StringBuilder("<script  type='text/x-jquery-tmpl'>").Append(content).Append("</script>").ToString();

          return new RestServiceCallResponse(content);
        }
        catch (Exception e)
        {
          // Any resolution or read failure is logged and the method falls through to return null
          // instead of propagating.
          app.Log.write(e.Message, e);
        }
      }
      return null;
    }

    private static bool isRelativeTemplateName(string tmplName)
    {
      // Refuses names holding a colon or starting with a slash or backslash; for example "c:/x"
      // and "/x" both fail.
      if (tmplName.IndexOf(':') != -1 || tmplName.StartsWith("/") || tmplName.StartsWith("\\"))
        return false;
      // Segments are trimmed first, so the " .. " in "a/ .. /b" is also refused.
      foreach (string part in tmplName.Split('/', '\\'))
        if (part.Trim() == "..")
          return false;
      return true;
    }

    protected internal static string loadTemplate(string tmplName)
    {
      // Uses globalApp rather than currentApp, and has no name check or catch, so read failures
      // reach the caller.
      IApplication app = Swaf.Application.globalApp;
      string path = app.resMgr.resolve(Cmn.pathCombine("$JqueryTmplLocation$", tmplName + ".htm"));
      // we dont need the templating decoration to pull these files in -- they are client side
      path = System.IO.File.ReadAllText(path);
      return path;
    }

  }

  public class TmplRestWebServiceDecorator : IRestServiceDecorator
  {
    protected string m_name;
    protected string m_decoValue;

    public TmplRestWebServiceDecorator(string name, string value)
    {
      m_name = name;
      m_decoValue = value;
    }

    public string getName()
    {
      return m_name;
    }

    public bool contibutesContent()
    {
      return true;
    }

    public void preProcessResponse(Swaf.RestServices.RestServiceCallRequest req)
    {
    }

    public object processResponse(RestServiceCallRequest req, RestServiceCallResponse rsp)
    {
      // The value given at construction, not anything in the request or response, picks the
      // template.
      return TmplRestTemplateServiceHandler.loadTemplate(m_decoValue);
    }

  }



}
