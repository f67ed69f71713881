/*
 * Wraps its child controls in a decorated box written straight to the HTML writer, either as
 * nested divs with lettered CSS classes or as a three-by-three table of PNG images. UsageType
 * splits the box: headerOnly writes only the opening markup, footerOnly only the closing markup,
 * and normal writes both with the children in between. A headerOnly and a footerOnly instance with
 * matching settings therefore frame whatever lies between them. Children can be reordered and
 * styled through a JSON Sections map keyed by a cid attribute, and an optional jQuery resizable
 * call is emitted after the box.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

using Swaf;
using LitJson;

namespace Swaf.Gui.AspNet2
{
    [ParseChildren(false), Themeable(true)]
    public class DivLayers : Control
    {
        /// <summary>
        /// divs renders nested div layers; fullPngTable uses a separate edge image for each side;
        /// cornersPngTable uses corner images with one shared middle image for all four edges.
        /// </summary>
        public enum BoxTypes { divs, fullPngTable, cornersPngTable };
        
        /// <summary>
        /// Kept as a string; renderAsDivs passes it through the resource manager's resolve before
        /// parsing, and a value that does not parse counts as 0.
        /// </summary>
        protected string m_numLayers = "0";
        protected string m_cssClass = "DivLayers";
        protected string m_width = null;
        protected string m_baseImageName = null;
        protected string m_innerMargins = null;
        protected string m_innerPadding = null;
        protected string m_sections = null; // json with key = control ids and value = css class/class style info
        protected string m_resizable = null; // json used for backing jQuery resizable function
        protected int m_minWidth = 0;
        protected int m_minHeight = 0;
        protected int m_mainMinWidth = 0;
        protected int m_mainMinHeight = 0;
        protected bool m_allowResizable = false;

        protected BoxTypes m_type = BoxTypes.divs;
        protected DivLayerType m_usageType = DivLayerType.normal;

        [Category("Appearance")]
        public BoxTypes BoxType
        {
            get { return m_type; }
            set { m_type = value; }
        }

        [Category("Appearance"),]
        public string Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        [Category("Appearance"),]
        public string NumLayers
        {
            get { return m_numLayers; }
            set { m_numLayers = value; }
        }

        [Category("Appearance"),]
        public string CssClass
        {
            get { return m_cssClass; }
            set { m_cssClass = value; }
        }
        
        [Category("Appearance"),]
        public string Sections
        {
            get { return m_sections; }
            set { m_sections = value; }
        }

        
        [Category("Appearance"),]
        public string Resizable
        {
            get { return m_resizable; }
            set { m_resizable = value; }

        }

        [Category("Appearance"),]
        public int MainMinWidth
        {
            get { return m_mainMinWidth; }
            set { m_mainMinWidth = value; }

        }


        [Category("Appearance"),]
        public int MainMinHeight
        {
            get { return m_mainMinHeight; }
            set { m_mainMinHeight = value; }

        }

        [Category("Appearance"),]
        public bool AllowResizable
        {
            get { return m_allowResizable; }
            set { m_allowResizable = value; }

        }

        public DivLayerType UsageType
        {
            get { return m_usageType; }
            set { m_usageType = value; }
        }

        // for png kinds of boxes
        [Category("Appearance"),]
        public string BaseImageName
        {
            get { return m_baseImageName; }
            set { m_baseImageName = value; }
        }
        [Category("Appearance"),]
        public string InnerMargins
        {
            get { return m_innerMargins; }
            set { m_innerMargins = value; }
        }
        [Category("Appearance"),]
        public string InnerPadding
        {
            get { return m_innerPadding; }
            set { m_innerPadding = value; }
        }


        protected override void Render(HtmlTextWriter writer)
        {
            if (BoxType == BoxTypes.divs)
                renderAsDivs(writer);
            else if (BoxType == BoxTypes.fullPngTable || BoxType == BoxTypes.cornersPngTable)
                renderAsPngTable(writer, BoxType);
        }

        /// <summary>
        /// Builds a 3x3 table: the corners are BaseImageName plus TL, TR, BL and BR, and the centre
        /// cell uses MM and holds the content div. For fullPngTable the edges use TM, ML, MR and
        /// BM. For cornersPngTable every edge uses M. With BaseImageName "img/box", this gives
        /// img/boxTL.png and, for cornersPngTable, img/boxM.png on each edge.
        /// </summary>
        protected virtual void renderAsPngTable(HtmlTextWriter writer, BoxTypes type)
        {
            if (UsageType != DivLayerType.footerOnly)
            {
                string tmp = "";

                if (!Cmn.IsEmpty(CssClass))
                    tmp = string.Format(" class='{0}'", CssClass);

                if (Cmn.IsEmpty(Width))
                    writer.Write("<table id='{0}' cellpadding=\"0\" cellspacing=\"0\"{1}>", ClientID, tmp);
                else
                    writer.Write("<table id='{0}' cellpadding=\"0\" cellspacing=\"0\" style=\"width:{1};\"{2}>", ClientID, Width, tmp);

                writer.Write("<tr style='line-height:0px'><td style='vertical-align:bottom'><img src=\"{0}TL.png\" /></td>", BaseImageName);
                writer.Write("<td style='background:url({0}{1}M.png) repeat-x bottom;'></td>", BaseImageName,
                    (type == BoxTypes.fullPngTable ? "T" : ""));
                writer.Write("<td style='vertical-align:bottom'><img src=\"{0}TR.png\" /></td></tr>", BaseImageName);
                writer.Write("<tr><td style=\"background:url({0}M{1}.png) repeat-y left;\"></td>", BaseImageName,
                    (type == BoxTypes.fullPngTable ? "L" : ""));
                writer.Write("<td style=\"background:url({0}MM.png) repeat;\">", BaseImageName);

                // The content div's id is ClientID plus separator plus Cnt, the element
                // renderResizable targets; InnerMargins and InnerPadding are written as-is into
                // its margin and padding.
                writer.Write("<div id='{0}{1}Cnt' style=\"margin:{2};position:relative;z-index:2;padding:{3}\">",
                    ClientID, ClientIDSeparator, InnerMargins, InnerPadding);
            }

            if (UsageType == DivLayerType.normal)
                RenderChildren(writer);

            if (UsageType != DivLayerType.headerOnly)
            {
                // Closes the content div and centre cell opened by the header part, so this half
                // only forms valid markup after a matching opening from this instance or a
                // headerOnly one.
                writer.Write("</div></td>");
                writer.Write("<td style=\"background:url({0}M{1}.png) repeat-y right;\"></td></tr>", BaseImageName,
                    (type == BoxTypes.fullPngTable ? "R" : ""));
                writer.Write("<tr style='line-height:0px'><td valign='top'><img src=\"{0}BL.png\" /></td>", BaseImageName);
                writer.Write("<td valign='top' style=\"background:url({0}{1}M.png) repeat-x top;\"></td>", BaseImageName,
                    (type == BoxTypes.fullPngTable ? "B" : ""));
                writer.Write("<td valign='top'><img src=\"{0}BR.png\" /></td>", BaseImageName);
                writer.Write("</tr></table>");
            }

            renderResizable(writer);
        }

        /// <summary>
        /// With NumLayers "3" and CssClass DivLayers, this opens an Outer div of class DivLayers,
        /// then divs of class DivLayersa and DivLayersb, then a Cnt div of class DivLayers-c
        /// containing an empty DivLayers-w div. totalLayers is 4, so four closing tags follow. The
        /// -w div is closed at once and not counted.
        /// </summary>
        protected virtual void renderAsDivs(HtmlTextWriter writer)
        {
            int numLayers = 0;
            int.TryParse(Swaf.Application.currentApp.resMgr.resolve(NumLayers), out numLayers);
            int totalLayers = numLayers;
            string cssClass = Cmn.IsEmpty(m_cssClass) ? null : Swaf.Application.currentApp.resMgr.resolve(m_cssClass);

            // The outer div is written only when there is a class, so it counts toward the closing
            // tags only then.
            if (!Cmn.IsEmpty(cssClass))
                totalLayers++;
            
            if (UsageType != DivLayerType.footerOnly)
            {
                if (!Cmn.IsEmpty(cssClass))
                    writer.Write("<div id='{0}{1}Outer' class='{2}'>", ClientID, ClientIDSeparator, cssClass);

                // Writes numLayers - 1 lettered layers starting at a; the Cnt div below is the
                // last layer.
                for(char lName = 'a'; lName < 'a' + numLayers - 1; lName++)
                    writer.Write("<div class='{0}{1}'>", cssClass, lName);

                // With zero layers, only the optional outer div wraps the children.
                if (numLayers > 0)
                {
                    writer.Write("<div id='{0}{1}Cnt' class='{2}-c' >", ClientID, ClientIDSeparator, cssClass);
                    writer.Write("<div class='{0}-w'></div>", cssClass);
                }
            }
            
            if (UsageType == DivLayerType.normal)
                RenderChildren(writer);

            if (UsageType != DivLayerType.headerOnly)
            {
                // When numLayers is zero or more, this equals the divs opened above: the outer div
                // if any, plus numLayers.
                for (int i = 0; i < totalLayers; i++)
                    writer.Write("</div>");
            }

            renderResizable(writer);
        }

        /// <summary>
        /// Fills the Resizable template's placeholders and writes the result as the options
        /// argument of jQuery's resizable on the content div. For example,
        /// "{minWidth:$mainMinWidth$}" with MainMinWidth 200 becomes {minWidth:200}. The selector
        /// is ClientID followed by "_Cnt", which matches the content div id when ClientIDSeparator
        /// is '_'.
        /// </summary>
        protected void renderResizable(HtmlTextWriter writer)
        {
            if (AllowResizable && !Cmn.IsEmpty(Resizable))
            {
                string jScript = Resizable;
                jScript = jScript.Replace("$clientId$", ClientID + ClientIDSeparator)
                                .Replace("$mainMinWidth$", MainMinWidth.ToString())
                                .Replace("$mainMinHeight$", MainMinHeight.ToString());
                writer.Write("<script>$(\"#{0}_Cnt\").resizable({1});</script>", ClientID, jScript);
            }
        }

        /// <summary>
        /// With Sections set, children whose cid attribute matches a JSON key render first, in the
        /// JSON's key order. Each gets the key as its ID, and its style is set to its existing
        /// style text followed by the key's value. All other children then render in their usual
        /// order. For example, {"left":"float:left;"} and a div with cid=left and style width:50%;
        /// gives width:50%;float:left;. Only the first matching child is used for each key.
        /// </summary>
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            // if we have a sections specifier in the json, just display each.
            IDictionary idic = null;
            if (!Cmn.IsEmpty(Sections))
            {
                idic = JsonMapper.ToObject(Sections);
                List<Control> renderedCtls = new List<Control>();

                foreach (System.Collections.DictionaryEntry ent in idic)
                {
                    foreach (Control ctl in Controls)
                    {
                        string cid = null;
                        System.Web.UI.HtmlControls.HtmlControl htmlc = null;
                        if (ctl is System.Web.UI.HtmlControls.HtmlControl)
                        {
                            htmlc = (System.Web.UI.HtmlControls.HtmlControl)ctl;
                            cid = htmlc.Attributes["cid"];
                        }

                        if (cid != null && cid.CompareTo(ent.Key) == 0)
                        {
                            if (htmlc != null)
                                htmlc.Attributes.Add("style", htmlc.Attributes["style"] + idic[cid].ToString());

                            ctl.ID = cid;
                            ctl.RenderControl(writer);
                            renderedCtls.Add(ctl);
                            break;
                        }
                    }
                }

                foreach (Control ctl in Controls)
                {
                    // Controls already written for a section are skipped, so none is rendered
                    // twice.
                    if(!renderedCtls.Contains(ctl))
                        ctl.RenderControl(writer);
                }

            }
            else
            {
                // write out each child control
                foreach (Control ctl in Controls)
                    ctl.RenderControl(writer);
            }
        }
    }
}
