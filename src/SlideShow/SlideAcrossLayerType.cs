/*
 * Builds and renders slide-show layers that move from a start box to an end box. It sets up layers
 * the same way as the fixed-position type. Its HTML also records end CSS, built in the same format
 * from the end fields, with opacity 0 when the layer is set to fade out.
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
    public class SlideAcrossLayerType : ISlideShowLayerType
    {
        /// <summary>
        /// In the first two entries, {0} is the opacity and {1} is the distance, added to left with
        /// "+=" or taken away with "-=".
        /// </summary>
        protected static string[] s_endCss = new String[]
        {
            "{{left: '+={1}', opacity:'{0}'}}",
            "{{left: '-={1}', opacity:'{0}'}}",
            "", ""
        };

        /// <summary>
        /// {0} is the element id, {1} the encoded title, {2} the business object type name and {3}
        /// the layer position. For example, position 2 adds the class "ksg-slide-layer2".
        /// </summary>
        public static String s_layerTemplate = "<div id='{0}' layerTitle='{1}' class='ksg-slide-layer "+
                "ksg-{2} ksg-slide-layer{3}' ";

        protected IApplication App
        {
            get { return Application.currentApp; }
        }
        
        public String EditorDisplayTemplate
        { get { return "SlideShow.Gui.AspNet.SlideAcrossLayerDetailsRWDisplay"; } }
        
        public String BizObjType
        { get { return "SlideAcrossSlideLayer"; } }

        public IBizObj createLayer()
        {
            IBizObj layer = App.bizObjMgr.create(BizObjType);
            layer.put("shortTitle", "Scroll Across");
            return layer;
        }

        public IBizObj createLayer(IBizObj slide, string layerId, string layerTitle,
            String otherClasses,
            String infoParams,
            String layerBody)
        {
            IBizObj layer = createLayer();
            layer.put("id", Cmn.IsEmpty(layerId) ? new Guid() : new Guid(layerId));
            layer.put("title", layerTitle);
            BaseSlideType.SetupBizObjFromInfoParams(layer, infoParams);
            layer.put("body", layerBody);
            return layer;
        }

        public String createHtml(IBizObj slide, IBizObj layer, int layerPosition)
        {
            StringBuilder htmlbuf = new StringBuilder();
            
            // Decides only the end opacity: "0" when set, "1" otherwise.
            bool fadeOut = Cmn.IsTrue(layer.get("fadeOut"));
            
            Guid layerId = (Guid)layer.get("id");
            String idstr = layerId.ToString().Replace("{", "").Replace("-", "");
            htmlbuf.AppendFormat(s_layerTemplate, idstr,
                WebUtility.HtmlEncode(Convert.ToString(layer.get("title"))), layer.type.Name, layerPosition);

            // Must run before setupAttributesFromBizObj so startCss is set when the layer's values
            // are written into the tag.
            FixedPosLayerType.SetupStartCss(layer, "1");
            
            // For example, endTop 50, endLeft 400, endWidth 300, endHeight 200 with fadeOut gives
            // "{top: '50px', left: '400px', width: '300px', height: '200px', opacity:'0'}".
            layer.put("endCss", String.Format(FixedPosLayerType.s_startCss,
                    layer.get("endTop"), layer.get("endLeft"), layer.get("endWidth"), layer.get("endHeight"),
                    fadeOut ? "0" : "1"));

            BaseSlideType.setupAttributesFromBizObj(htmlbuf, layer);
            // The div is closed after the unencoded body.
            htmlbuf.Append(">").
                Append(layer.get("body")).
                Append("</div><!--KL-->");

            return htmlbuf.ToString();
        }
    }
}
