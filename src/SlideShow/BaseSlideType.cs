using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;

namespace SlideShow
{
  public abstract class BaseSlideType : ISlideShowSlideType
  {
    public static Regex SlideLayerRexEx = new Regex(@"<div( id='(?'id'[^']+)?')?( layerTitle='(?'title'[^']+)?')? class='ksg-slide-layer ksg-(?'typeClass'[^\s]+)(?'otherClasses'[^']*?)'(?'infoParams'[^>]*)>(?'layerBody'.*?)</div><!--KL-->",
        RegexOptions.Singleline | RegexOptions.IgnoreCase);

    public virtual Swaf.BizObj.IBizObj createBizObj()
    {
      return App.bizObjMgr.create(BizObjType);
    }


    static Regex s_slideBodyRegEx = new Regex(
      @"<div class='ksg-slide-info(\s*ksg-(?'typeClass'[^']*?))?'(?'infoParams'[^>]*)></div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static Regex s_infoParamsRegEx = new Regex(@"\s+(?'name'\w+)=(?'q'""|')(?'val'.*?)\k'q'");

    public void getProperties(IBizObj slide)
    {
      string body = (string)slide["body"];
      Match m = s_slideBodyRegEx.Match(body);
      if (m.Success)
      {
        string type = m.Groups["typeClass"].Value;
        if (!type.IsEmpty())
          slide.changeType(type);
        slide.put("suggestedDisplayType", type);
        SetupBizObjFromInfoParams(slide, m.Groups["infoParams"].Value);

        body = body.Substring(m.Index + m.Length);

        // this method is meant to be overridden by derived types to do something special with the remaining portion of the body
        advancedGetProperties(slide, ref body);

        IBizObjList layers = (IBizObjList)slide["layers"];
        layers.Clear();
        MatchCollection layerMatches = SlideLayerRexEx.Matches(body);
        int pos = 1;
        foreach (Match layerM in layerMatches)
        {
          string layerType = layerM.Groups["typeClass"].Value;
          ISlideShowLayerType layerTypeObj = null;
          try
          {
            // catching any exception and just skipping the layer because this is parsing html and we never know what weird stuff may be on it.
            layerTypeObj = (ISlideShowLayerType)LayerFactory.createFromNickName(layerType);
            IBizObj layer = layerTypeObj.createLayer(slide, layerM.Groups["id"].Value, WebUtility.HtmlDecode(layerM.Groups["title"].Value), layerM.Groups["otherClasses"].Value, layerM.Groups["infoParams"].Value,
              layerM.Groups["layerBody"].Value);
            layer.put("pos", pos++);
            layers.Add(layer);
          }
          catch (Exception)
          {
          }
        }

        int endLayersIndex = body.IndexOf("<!--EL-->");
        if (endLayersIndex != -1)
          body = body.Substring(endLayersIndex + "<!--EL-->".Length);
        slide.put("body", body);
      }
    }

    private IClassFactory LayerFactory
    {
      get
      {
        return App.factories["SlideShowLayerTypes"];
      }
    }

    public static void SetupBizObjFromInfoParams(IBizObj obj, string infoParams)
    {
      foreach (Match m in s_infoParamsRegEx.Matches(infoParams))
        if (obj.canUseField(m.Groups["name"].Value))
          // doing a putValidated here allows all the new fields to be placed by name
          obj.putValidated(m.Groups["name"].Value, m.Groups["val"].Value);
    }

    protected virtual void advancedGetProperties(IBizObj slide, ref string body)
    {
      // this method is meant to be overridden by derived types to do something special with the remaining portion of the body
    }

    public void setProperties(IBizObj slide)
    {
      string body = (string)slide["body"];
      slide.put("title", string.Format("{0}~!", slide["pos"]));
      slide.put("suggestedDisplayType", slide["type"]);

      StringBuilder buff = new StringBuilder("<div class='ksg-slide-info");
      buff.Append(" ksg-").Append(slide.type.Name).Append("'");
      setupAttributesFromBizObj(buff, slide);
      buff.Append("></div>");

      advancedSetProperties(slide, ref body);

      IBizObjList layers = (IBizObjList)slide["layers"];
      int pos = 1;
      foreach (IBizObj layer in layers)
      {
        string layerType = layer.type.Name;
        ISlideShowLayerType layerTypeObj = (ISlideShowLayerType)LayerFactory.createFromNickName(layerType);
        buff.Append(layerTypeObj.createHtml(slide, layer, pos++));
      }
      buff.Append("<!--EL-->");
      buff.Append(body);
      slide["body"] = buff.ToString();
    }

    public static void setupAttributesFromBizObj(StringBuilder buff, IBizObj obj)
    {
      IDecorator deco = null;
      foreach (IBizObjField f in obj.type.FieldList)
      {
        IDecorator uiD = (IDecorator)f.Decorators["useInUI"];
        deco = uiD;
        if (uiD != null && Cmn.IsTrue(deco.Value))
          if (obj.isFieldSet(f.Name))
            buff.AppendFormat(" {0}=\"{1}\"", f.Name, obj[f.Name]);
      }
    }

    protected IApplication App
    {
      get
      {
        return Application.currentApp;
      }
    }

    protected virtual void advancedSetProperties(IBizObj slide, ref string body)
    {
      // this method is meant to be overridden by derived types to do something special with the remaining portion of the body
    }

    public abstract string EditorDisplayTemplate
    {
      get;
    }

    public abstract string BizObjType
    {
      get;
    }
  }
}
