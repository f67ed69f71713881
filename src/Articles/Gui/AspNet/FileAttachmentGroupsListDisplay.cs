using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf.Container;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet.Ajax;

namespace Articles.Gui.AspNet
{
    /// <summary>
    /// Lists grouped file attachments and renders nothing when there are none.
    /// </summary>
    public class FileAttachmentGroupsListDisplay : Alronia.Gui.AspNet.Ajax.ComplexBizObjListDisplay
    {
        public FileAttachmentGroupsListDisplay () : base () { }

        public FileAttachmentGroupsListDisplay (Swaf.Gui.ActiveWidget widget) : base (widget) { }

        // Support server only rendering, ensure we include own html (instead of relying on client rendering)
        // used for publishing
        protected override void Render (HtmlTextWriter writer)
        {
            // Contents are rendered only when attachments exist; this also serves rendering done
            // only on the server.
            m_reallyRenderContents = HasFileAttachments;
            base.Render (writer);
        }

        override public void getState (System.Xml.XmlElement clientState, string pageHtml)
        {
            base.getState (clientState, pageHtml);
            if (!HasFileAttachments)
                clientState.SetAttribute ("html", "<div></div>");
        }

        protected bool HasFileAttachments
        {
            // More than one element is required, so a cursor holding one element counts as having
            // no attachments.
            get { return m_bizObjCursor != null && m_bizObjCursor.numElements > 1; }
        }

        public bool IsAuthorizedForFile
        {
            get
            {
                // Use the authorized variable that was calculated early on for all article elements
                if (CurrentBizObj.isKindOf ("ArticleFileAttachment"))
                    return (bool) CurrentBizObj ["authorized"];
                else // Group element always shown
                    return true;
            }
        }

        public void processFileList (Swaf.Gui.AspNet2.HtmlBlockInfo info)
        {
            if (m_bizObjCursor == null)
                return;
            Swaf.BizObj.IBizObj curElement = m_bizObjCursor.currentElement;
            if (curElement == null)
                return;
            // Process each child - reuse the interior parent BizObj Replacement logic
            // instead of outer collection replacement logic that's standard
            int i = 0;
            foreach (Swaf.BizObj.IBizObj bizObj in (Swaf.BizObj.IBizObjList) curElement ["files"])
            {
                // Process variables again, but this time on the list child object
                // use the child object with the standard and mandatory inbuilt variables
                CurrentBizObj = bizObj;
                // The index suffix keeps keys distinct for every file within a group.
                string appendKey = generateClientObjectKey (bizObj, null) + "_" + i++;
                IList clientReplacements = info.generateBlock (appendKey);
                foreach (string [] varPair in clientReplacements)
                {
                    processField (varPair [1], varPair [0]);
                }
            }
            // Set back at the end with the right thing, so the standard header logic works using the cursor
            // after the collection element itself.
            CurrentBizObj = m_bizObjCursor.currentElement;
        }
    }
}
