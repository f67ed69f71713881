/*
 * Turns a server control tag, held as four text parts, into a live control for each block and
 * renders it later. The constructor collects the opening tag's attributes into a dictionary with
 * lower-cased keys. createControls assembles the markup with the block's postfix inserted after
 * part 2, the id text. It obtains a control from an IParentCreateControlHelper host or by parsing
 * the markup, fixes up ids and localization data recursively in processControl, and adds the
 * control to the user control. renderContent finds the control again by its postfixed id,
 * localizes it when needed, and renders it.
 */
namespace Swaf.Gui.AspNet2
{
    using System;
    using System.Web.UI;
    using System.Web.UI.Design;
    using System.Collections;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Diagnostics;

    using Swaf;
    using Container;

    /// <summary>
    /// This content is filled with the server control to be generated at runtime.
    /// </summary>
    public class ServerControlPageContent : ServerControlLocalizer, IHtmlControlContent
    {
        protected string[] m_controlInfo;
        protected int m_initCapacity = 0;
        protected IDictionary m_controlAttributes = new Hashtable();
        protected LocalizationInfo m_localizatedFields = null;


        public ServerControlPageContent(string[] controlInfo)
        {
            Debug.Assert(controlInfo.Length == 4);
            m_controlInfo = controlInfo;
            // The extra 100 characters leave room for the postfix; parts of 0, 20, 5 and 30
            // characters give a capacity of 155.
            m_initCapacity = controlInfo[0].Length +
                                controlInfo[1].Length +
                                controlInfo[2].Length +
                                controlInfo[3].Length + 100;

            try
            {
                string ctrlDef = controlInfo[1] + controlInfo[2] + controlInfo[3];
                // The closing quote must match the opening one and must not follow a backslash; "
                // Text="x" CssClass='y'" yields text→x and cssclass→y.
                Regex matchAttr = new Regex(@"\s+([^=\s]+)\s*=\s*([""'])(.+?)(?<!\\)\2");
                // Only the text before the first ">" is scanned; if there is no ">", Substring
                // throws and the empty catch leaves no attributes.
                int caretIdx = ctrlDef.IndexOf(">");

                foreach (Match m in matchAttr.Matches(ctrlDef.Substring(0, caretIdx)))
                    m_controlAttributes[m.Groups[1].Value.ToLower()] = m.Groups[3].Value.Replace("%gt;", ">");
            }
            catch {}
        }

        public int ChildCount { get { return 1; } }

        protected bool IsContainedTemplateControl(string ctrlInfo)
        {
            if (ctrlInfo.StartsWith("<swf:EndContainingDiv"))
                return true;

            return false;
        }

        public void createControls(Swaf.IApplication app, IHtmlControlHost parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            UserControl userControl = (UserControl)parent;
            bool isContainedTemplate = IsContainedTemplateControl(m_controlInfo[1]);
            string serverControlDef = null;
            string innerBlock = null;

            //
            //we handle two cases: the contained templated control, that is
            //we generate the tag, generate the contained (innerBlock) and add them
            //in the tag's innerBlock property.
            //one control case...
            if (isContainedTemplate) 
            {
                //Another string builder, since we don't know if there will be a block.
                //we don't want to loose the current builder, since we're looping in it
                StringBuilder sb = new StringBuilder();

                sb.Append(m_controlInfo[1]);
                sb.Append(m_controlInfo[2]);
                if (postFixId != null)
                    sb.Append(postFixId);
                sb.Append(m_controlInfo[3]);

                serverControlDef = sb.ToString();

                // Splits the first element into its opening tag, its inner template and the
                // closing tag with the same name; the lazy match ends at the first such closing
                // tag.
                Regex r = new Regex("(?'startBraket'<(?'name'[^\\s]+)[^>]+>)(?'template'.*?)(?'endBraket'</\\k'name'>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Match m = r.Match(serverControlDef);

                if (m.Success) 
                {
                    sb = new StringBuilder();
                    // The control is rebuilt from part 0, the opening tag and the closing tag,
                    // with the template removed; the template is assigned after the control
                    // exists.
                    sb.Append(m_controlInfo[0]).Append(m.Groups["startBraket"].Value).Append(m.Groups["endBraket"].Value);

                    serverControlDef = sb.ToString();
                    innerBlock = m.Groups["template"].Value;
                }
            } 
            else //simple control only...
            {
                StringBuilder sb = new StringBuilder(m_controlInfo[0], m_initCapacity);

                sb.Append(m_controlInfo[1]);
                sb.Append(m_controlInfo[2]);
                if (postFixId != null)
                    sb.Append(postFixId);
                sb.Append(m_controlInfo[3]);

                serverControlDef = sb.ToString();
            }        

            Control newCtl = null;

            // A host implementing IParentCreateControlHelper can build the control itself, and
            // parsing is used only when it returns null.
            if (parent is IParentCreateControlHelper)
                newCtl = ((IParentCreateControlHelper)parent).createCreate(serverControlDef, m_controlAttributes);

            if (newCtl == null)
            {
                if (userControl.DesignHost == null)
                {
                    // Without a page, no control is created and nothing is added.
                    if (userControl.Page != null)
                        newCtl = userControl.Page.ParseControl(serverControlDef);
                }
                else
                {
                    newCtl = ControlParser.ParseControl(userControl.DesignHost, serverControlDef);
                }

                if (newCtl != null && !userControl.isInDesignMode())
                {
                    // Page.ParseControl returns a container, so its first child is taken as the
                    // actual control.
                    newCtl = newCtl.Controls[0];
                }
            }

            if (newCtl != null)
            {
                processControl(newCtl, controlsCreated, postFixId, userControl);

                try
                {
                    // The attributes are stored under the final, postfixed id that processControl
                    // assigned.
                    userControl.OrigionalControls[newCtl.ID] = m_controlAttributes;
                    userControl.addControl(newCtl);
                }
                catch
                {
                    // If adding fails, the add is retried with view state disabled, and view state
                    // is re-enabled afterwards.
                    newCtl.EnableViewState = false;
                    userControl.addControl(newCtl);
                    newCtl.EnableViewState = true;
                }
            }

            // The template is assigned only to controls implementing IInnerTemplateControl.
            if (innerBlock != null && newCtl is IInnerTemplateControl)
                ((IInnerTemplateControl)newCtl).Template = innerBlock;
        }

        protected void processControl(Control ctl, IList controlsCreated, string postFixId, UserControl parent)
        {
            // The local id keeps the base id without the postfix.
            string id = ctl.ID; //this id has no postfix...

            if (id != null)
            {
                // Skin ids are processed before the id is changed.
                if (!Cmn.IsEmpty(ctl.SkinID)) 
                    parent.processChildSkinId(ctl);

                // A postfix already present is kept and stripped off to get the base id; a null
                // postFixId leaves the plain id as it is.
                if (postFixId == null || !ctl.ID.EndsWith(postFixId))
                    ctl.ID = ctl.ID + postFixId;
            else
                    id = ctl.ID.Substring(0, ctl.ID.Length - postFixId.Length);

                // Localizable properties are computed once, from the first control processed, and
                // reused for every later block; the lock keeps concurrent calls from computing
                // them twice.
                lock (this)
                {
                    if (m_localizatedFields == null)
                        m_localizatedFields = calculateLocalizedProperties(ctl);
                }

                if (controlsCreated != null)
                {
                    // Each entry is a pair of final id and base id; "name" with postfix "3" gives
                    // {"name3","name"}.
                    if (postFixId != null)
                        controlsCreated.Add(new string[]{ctl.ID, id});
                    else //let's help a bit...
                        controlsCreated.Add(new string[]{m_controlInfo[2], m_controlInfo[2]}); 
                }
            }

            // Nested controls are processed too, so their ids also get the postfix and are
            // recorded.
            foreach (Control children in ctl.Controls)
                processControl(children, controlsCreated, postFixId, parent);
        }

        public void renderContent(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, TextWriter output, string postFixId, HtmlBlock parentBlock)
        {
            UserControl userControl = (UserControl)parent;
            string ctlId = m_controlInfo[2];
            
            if (postFixId != null)
                ctlId += postFixId;

            Control ctl = null;

            //this actually slows us down, but...
            foreach (Control c in userControl.Controls)
            {
                // A child matches when its id is exactly ctlId or starts with ctlId plus "_"; for
                // ctlId "name3", both "name3" and "name3_x" match, and the first one in child
                // order wins.
                if (c.ID != null && 
                        (c.ID.CompareTo(ctlId) == 0 ||
                         c.ID.StartsWith(ctlId + "_")))
                {
                    ctl = c; 
                    break;
                }
            }

            if (ctl != null)
            {
                // Localization is skipped when no localizable fields were computed or when the
                // session's "NoCulture" flag is true.
                if (m_localizatedFields != null && !Cmn.IsTrue(((IDictionary)app.sessionData)["NoCulture"]))
                    localizeControl(ctl, m_localizatedFields, userControl.Page, userControl.ID);

                ctl.RenderControl(output as HtmlTextWriter);
            }
        }
    }
}
