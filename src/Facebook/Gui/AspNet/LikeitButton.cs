/*
 * Renders a Facebook like button from the current business object. Options turns the object's ref,
 * layout, showFaces and href fields into HTML-encoded attributes. ContentName picks an option
 * editor, the base content or nothing, based on the edit privilege and the record's "show" field.
 * UsingFacebook also requires a current record.
 */
using System.Text;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using System.Web.UI;
using Swaf;

namespace Facebook.Gui.AspNet
{
    /// <summary>
    /// A cludge to render the like it button.
    /// </summary>
    [ToolboxData("<{0}:FacebookLikeitButton runat=server></{0}:FacebookLikeitButton>")]
    public class LikeitButton : BaseFacebookControl
    {
        public LikeitButton()
            : base()
        { }
        
        public LikeitButton(ActiveWidget widget)
            : base(widget)
        { }

        public string Options
        {
            get
            {
                if (CurrentBizObj != null)
                {
                    StringBuilder buff = new StringBuilder();
                    // Each entry maps a record field to the attribute name the like button
                    // expects. An empty field adds nothing, so an href of a&b gives "
                    // href='a&amp;b'".
                    addOption(buff, "ref", "ref");
                    addOption(buff, "layout", "layout");
                    addOption(buff, "showFaces", "show_faces");
                    addOption(buff, "href", "href");
                    return buff.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public override string ContentName
        {
            get
            {
                // Checked in order. Privilege at or above SecDef.ViewNoEditLevel gets the editor
                // even when "show" is off. Lower privilege needs a true "show" field and at least
                // SecDef.NoViewEditLevel, and anything else gets empty content.
                if (EditPrivilege >= SecDef.ViewNoEditLevel)
                    return "Facebook.Gui.AspNet.LikeitButtonOptionEdit";
                else if (CurrentBizObj != null && Cmn.IsTrue(CurrentBizObj.get("show")) && EditPrivilege >= SecDef.NoViewEditLevel)
                    return base.ContentName;
                else
                    return "";
            }
        }
        
        protected void addOption( StringBuilder buff, string fldName, string fbName )
        {
            // Called only from Options, after CurrentBizObj has been checked for null.
            if (!Cmn.IsEmpty(CurrentBizObj.get(fldName)))
                buff.Append(" ").Append(fbName).Append("='").Append(System.Web.HttpUtility.HtmlEncode(CurrentBizObj.get(fldName).ToString())).Append("'");
        }

        protected override bool UsingFacebook 
        {
            get 
            {
                return base.UsingFacebook && CurrentBizObj != null; 
            }
        }
    }
}
