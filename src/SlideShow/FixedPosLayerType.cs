/*
 * Builds and renders slide-show layers that stay at one position. A layer business object gets its
 * id, title, settings and body from the parsed parameters. It is then written as a div whose start
 * CSS places it from its position fields at full opacity. The shared CSS format and the start-CSS
 * helper are also used by the scroll-across layer type.
 */
using System;
using System.Net;
using System.Text;
using Swaf;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;
using Swaf.BizObj;
using Swaf.Container;

namespace SlideShow
{
    public class FixedPosLayerType : ISlideShowLayerType
    {
        /// <summary>
        /// Doubled braces give literal braces. For example, top 10, left 20, width 300, height 200
        /// and opacity "1" give "{top: '10px', left: '20px', width: '300px', height: '200px',
        /// opacity:'1'}".
        /// </summary>
        protected internal static string s_startCss =
            "{{top: '{0}px', left: '{1}px', width: '{2}px', height: '{3}px', opacity:'{4}'}}";

        public String EditorDisplayTemplate
        { get { return ""; } }

        public String BizObjType
        { get { return "FixedPosSlideLayer"; } }

        public IBizObj createLayer()
        {
            IBizObj layer = Application.currentApp.bizObjMgr.create(BizObjType);
            layer.put("shortTitle", "Fixed Position");
            return layer;
        }

        public IBizObj createLayer(IBizObj slide, string layerId, string layerTitle,
            String otherClasses,
            String infoParams,
            String layerBody)
        {
            IBizObj layer = createLayer();
            // An empty id gets a new Guid; otherwise the given text is parsed as one.
            layer.put("id", Cmn.IsEmpty(layerId) ? new Guid() : new Guid(layerId));
            layer.put("title", layerTitle);
            BaseSlideType.SetupBizObjFromInfoParams(layer, infoParams);
            layer.put("body", layerBody);
            return layer;
        }

        public String createHtml(IBizObj slide, IBizObj layer, int layerPosition)
        {
            StringBuilder htmlbuf = new StringBuilder();
            Guid layerId = (Guid)layer.get("id");
            // The id text, minus '{' and '-', becomes the div's id.
            String idstr = layerId.ToString().Replace("{", "").Replace("-", "");
            // The template leaves the opening tag unclosed so attributes can be added before the
            // '>' below.
            htmlbuf.AppendFormat(SlideAcrossLayerType.s_layerTemplate, idstr,
                WebUtility.HtmlEncode(Convert.ToString(layer.get("title"))), layer.type.Name, layerPosition);

            FixedPosLayerType.SetupStartCss(layer, "1");
            
            BaseSlideType.setupAttributesFromBizObj(htmlbuf, layer);
            // The title is HTML-encoded above, but the body is appended as raw markup.
            htmlbuf.Append(">").
                Append(layer.get("body")).
                Append("</div><!--KL-->");

            return htmlbuf.ToString();
        }

        /// <summary>
        /// The position fields are placed as they are, so the resulting CSS depends on them holding
        /// plain numbers.
        /// </summary>
        static public void SetupStartCss(IBizObj layer, String opacity)
        {
            layer.put("startCss", String.Format(s_startCss,
                    layer.get("posTop"), layer.get("posLeft"), layer.get("posWidth"), layer.get("posHeight"),
                    opacity)
                );
        }
    }
}
