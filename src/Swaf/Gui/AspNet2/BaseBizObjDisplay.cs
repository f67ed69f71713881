/*
 * Displays a business object through a template of child controls. displayBizObj rebuilds or
 * reuses the controls and then fills each from the current object, while updateBizObj copies
 * control values back into the object. When the display is read-only, the template HTML can come
 * from a field of the object itself, with the object's key used as the template name. Visible and
 * the last template name are kept in the widget's offline state across requests: OnUnload saves
 * them, and the next displayBizObj compares against them to decide whether old controls must be
 * cleared. GenericBizObjDisplay adds a default macro and the template rule parameters.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Collections.Generic ;

using Swaf.Security;
using Swaf.BizObj;

namespace Swaf.Gui.AspNet2
{
	/// <summary>
	/// BaseBizObjDisplay is the most basic form of displaying.  It knows how to read html from either a string or
    ///   a <see cref="Swaf.BizObj.IBizObj"/> field.  It does NOT know how to display itself -- instead it takes 
    ///  all data available to it and expects the class that inherits from it to push its content to the class.
	/// </summary>
	public class BaseBizObjDisplay : BaseBizObjUserControl,  IBizObjDisplay , IWidget 
	{
        /// <summary>
        /// IDs of top-level controls that processControl reported as filled, with underscores
        /// turned into dots.
        /// </summary>
        protected List<string> m_processedFields = new List<string>();
		protected bool m_changedTemplates = false;
        protected string m_templateFromBizObjField = null;

		public BaseBizObjDisplay()
		{
		}

		public BaseBizObjDisplay(ActiveWidget widget) : base(widget)
		{
		}

        /// <summary>
        /// The current object is set before ContentName is read because ContentName can depend on
        /// it. Controls are cleared when the object's key changes, when a null current object gets
        /// a real one, or when the template name differs from the one saved at the last unload or
        /// the one held locally. A switch to null alone does not clear them.
        /// </summary>
        public virtual void displayBizObj(IBizObj bizObj)
        {
            bool clearLastFields = false;

            if (Page == null || !Visible)
                return;

            // if they switch bizobjs, we'll need to clear things
            if ((CurrentBizObj == null && bizObj != null) ||
                (CurrentBizObj != null && bizObj != null && CurrentBizObj.KeyValue != bizObj.KeyValue))
                clearLastFields = true;

            CurrentBizObj = bizObj;
            string prevContentName = m_contentName;
            string prevContentNameAtSess = (string) State.State.get("previousTemplateName");
            m_contentName = null;

            string currentContentName = ContentName;
            // String.Compare treats two nulls as equal, so a display that never had a template
            // does not count as changed. m_changedTemplates records only a change against the
            // session value.
            bool changedTemplates = (String.Compare(prevContentNameAtSess, currentContentName) != 0);
            bool changedTemplatesLocally = (String.Compare(prevContentName, currentContentName) != 0);

            if (changedTemplates || changedTemplatesLocally)
            {
                clearLastFields = true;
                m_changedTemplates = changedTemplates;
            }

            if (clearLastFields)
                clearControls();

            createControls();

            if (bizObj != null)
            {
                for (int i = 0; i < Controls.Count; i++)
                {
                    if (processControl(Controls[i]))
                        // create m_processedFields
                        m_processedFields.Add(Controls[i].ID.Replace('_','.'));
                }
            }
        }

        public bool isDisplayingContent
        {
            get
            {
                return (Visible && !Cmn.IsEmpty(ContentName));
            }
        }

        /// <summary>
        /// Makes sure the controls exist, then pushes their values back into bizObj, one top-level
        /// control at a time.
        /// </summary>
        public virtual void updateBizObj(IBizObj bizObj)
        {
            if (Page == null || !Visible)
                return;

            CurrentBizObj = bizObj;
            createControls();

            if (bizObj != null)
            {
                foreach (Control ctl in Controls)
                    updateBizObjField(ctl);
            }
        }

        /// <summary>
        /// Controls are created once, then every control is processed for each object in turn; the
        /// last object stays as CurrentBizObj.
        /// </summary>
        public virtual void displayBizObjs(params IBizObj[] objs)
        {
            if (Page == null || !Visible)
                return;
            
            createControls();

            foreach (IBizObj bizObj in objs)
            {
               	CurrentBizObj = bizObj;

				foreach (Control ctl in Controls)
					processControl(ctl);
			}
		}
        /// <summary>
        /// Every control maps to CurrentBizObj; baseCtlId is left unchanged.
        /// </summary>
        protected override IBizObj getBizObjFromControl(Control ctl, ref string baseCtlId)
        {
            return CurrentBizObj;
        }

        public virtual bool isSelected
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

		private BizObjSelectedInfo m_bizObjSelected = null;

        public event BizObjSelectedInfo Selected
        {
            add { m_bizObjSelected += value; }
            remove { m_bizObjSelected -= value; }
        }

        public string TemplateFromBizObjField
        {
            get { return (string)getOffline("m_templateFromBizObjField"); }
            set { putOffline("m_templateFromBizObjField", value); }
        }

        /// <summary>
        /// Runs after base loading, and seeds the template field setting only if the state does not
        /// have one yet.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (State != null && State.State.get("m_templateFromBizObjField") == null)
                State.State.put("m_templateFromBizObjField", m_templateFromBizObjField);
        }

        /// <summary>
        /// These values are read back on the next request: Visible by the Visible getter, and
        /// previousTemplateName by displayBizObj.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            if (State != null)
                State.State.put("Visible", Visible);

            if (BPC != null && State != null)
                State.State.put("previousTemplateName", ContentName);

            base.OnUnload(e);
        }

        /// <summary>
        /// A bool saved in the offline state wins over the control's own Visible; any other stored
        /// value, or no state, falls back to the base.
        /// </summary>
        public override bool Visible
        {
            get
            {
                if (State != null && State.State != null)
                {
                    object bval = State.State.get("Visible");
                    if (bval is bool)
                        return (bool)bval;
                }

                return base.Visible;
            }
            set
            {
                if (State != null && State.State != null)
                    State.State.put("Visible", value);
                base.Visible = value;
            }
        }

        /// <summary>
        /// With a template field set, an object present and read-only privilege, the object's key
        /// becomes the template name and is cached in m_contentName. Html uses the identical test,
        /// so the two must change together.
        /// </summary>
        public override string ContentName
        {
            get
            {
                // if the bizobj returned has a template contained in the content field pointed to by
                // TemplateFromBizObjField, then use that as the content name..
                if (TemplateFromBizObjField != null && CurrentBizObj != null && EditPrivilege == Privileges.ReadOnly)
                    return (m_contentName = CurrentBizObj.KeyValue.ToString()) ;
                else
                    return base.ContentName;
            }
        }

        /// <summary>
        /// Under that same test, the template HTML is the text of the object's field named by
        /// TemplateFromBizObjField.
        /// </summary>
        protected override TextReader Html
        {
            get
            {
                if (TemplateFromBizObjField != null && CurrentBizObj != null && EditPrivilege == Privileges.ReadOnly)
                    return new StringReader(CurrentBizObj.get(TemplateFromBizObjField).ToString());
                else
                    return base.Html;
            }
        }
	}

    [ParseChildren(false)]
    public class GenericBizObjDisplay : BaseBizObjDisplay
    {
        protected bool m_templateBizObjSpecfic = false;
        public GenericBizObjDisplay()
        {
        }

        public GenericBizObjDisplay(ActiveWidget widget)
            : base(widget)
        {
        }

        /// <summary>
        /// Arguments for the template business rule: current object, edit privilege, parent biz
        /// proc ids, and the page class name (null without a page).
        /// </summary>
        protected override object[] getParameterForTemplateBizRuleCall()
        {
            string pageName = (Page != null) ? Page.GetType().Name : null;

            return new object[] { CurrentBizObj, m_editPriv, ParentBizProcIds, pageName };
        }

        public bool TemplateBizObjSpecific
        {
            get { return m_templateBizObjSpecfic; }
            set { m_templateBizObjSpecfic = value; }
        }

        /// <summary>
        /// Always reports disp; the setter forwards to the base but does not affect this getter.
        /// </summary>
        public override BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.disp; }
            set { base.BizProcWidgetType = value;  }
        }

        /// <summary>
        /// Supplies SmallMedium as the imageRes macro only when none was set after the base built
        /// the controls; the base's result is returned unchanged.
        /// </summary>
        protected override bool createControls()
        {
            bool diff = base.createControls();

            if (LocalMacros["imageRes"] == null)
                LocalMacros["imageRes"] = "SmallMedium";

            return diff;
        }
    }
}
