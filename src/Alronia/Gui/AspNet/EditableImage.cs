using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf;

namespace Alronia.Gui.AspNet
{
    /// <summary>
    /// An updateable image field.
    /// </summary>
    [Themeable(true)]
    public class EditableImage : Image
    {
        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='OuterCssClass']/*" />
        private string m_outerClass;

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='SetButtonCssClass']/*" />
        private string m_setImageCssClass;

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='ClearButtonCssClass']/*" />
        private string m_clearImageCssClass;

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='OuterCssClass']/*" />
        [System.ComponentModel.Category("Appearance")]
        public string OuterCssClass
        {
            set { m_outerClass = value; }
            get { return m_outerClass; }
        }

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='SetButtonCssClass']/*" />
        [System.ComponentModel.Category("Appearance")]
        public string SetButtonCssClass
        {
            set { m_setImageCssClass = value; }
            get { return m_setImageCssClass; }
        }

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/Draggable/Class/PropertyData[@name='ClearButtonCssClass']/*" />
        [System.ComponentModel.Category("Appearance")]
        public string ClearButtonCssClass
        {
            set { m_clearImageCssClass = value; }
            get { return m_clearImageCssClass; }
        }

        /// <summary>
        /// The string to display in the button used to trigger the set.
        /// </summary>
        private string m_setImageButtonText = "Set";

        /// <summary>
        /// The string to display in the button used to trigger the set.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        public string SetImageButtonText
        {
            set { m_setImageButtonText = value; }
            get { return m_setImageButtonText; }
        }

        /// <summary>
        /// The string to display in the button used to trigger the clear.
        /// </summary>
        private string m_clearImageButtonText = "Clear";

        /// <summary>
        /// The string to display in the button used to trigger the clear.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        public string ClearImageButtonText
        {
            set { m_clearImageButtonText = value; }
            get { return m_clearImageButtonText; }
        }

        /// <summary>
        /// Write it to the HtmlTextWriter
        /// </summary>
        /// <param name="writer">The HTML writer.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // The image is wrapped in an outer div so that the set and clear buttons render beside
            // it inside one block.
            writer.Write("<div");
            if (!Cmn.IsEmpty(OuterCssClass))
            {
                // The class value is written as is, without escaping, inside single quotes.
                writer.Write(" class='");
                writer.Write(OuterCssClass);
                writer.Write("'");
            }
            writer.Write(">");
            base.Render(writer);
            writer.Write("<div class='InnerButtonArea'>");
            // The client ID tells the script which image to change; the site path is resolved from
            // the company setting on each render.
            writeButton(writer, SetImageButtonText, SetButtonCssClass, "setScsImage(\"" + ClientID + "\",\"" + Application.currentApp.resMgr.resolve("$CmpSetting(sitePath)$") + "\")");
            writeButton(writer, ClearImageButtonText, ClearButtonCssClass, "clearScsImage(\"" + ClientID + "\")");
            writer.Write("</div></div>");
        }

        /// <summary>
        /// A support method for Render to allow easier buttons.
        /// </summary>
        /// <param name="writer">the writer to write to</param>
        /// <param name="buttonText">Text to go on the button.</param>
        /// <param name="className">The CSS class the button should use, or null.</param>
        /// <param name="clickHandler">What to do OnClick</param>
        protected void writeButton(HtmlTextWriter writer, string buttonText, string className, string clickHandler)
        {
            // The handler sits inside single quotes, which is why the script arguments use double
            // quotes.
            writer.Write("<button type='button' onclick='");
            writer.Write(clickHandler);
            writer.Write("' ");
            // With an empty class name the class attribute is left out entirely.
            if (!Cmn.IsEmpty(className))
            {
                writer.Write(@"class='");
                writer.Write(className);
                writer.Write(@"'");
            }
            writer.Write(">");
            // The button text is written as is, without HTML encoding.
            writer.Write(buttonText);
            writer.Write("</button>");
        }
    }
}
