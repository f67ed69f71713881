/*
 * Builds a div-wrapped composite control whose children come from HTML template text. The text is
 * RawHtml if set, otherwise the output of a template biz rule, otherwise embedded .ascx resources
 * named by ContentName. HtmlControlHelper parses that text into an HtmlBlockContent, which
 * createControls turns into child controls and RenderContents later renders. Parsed resource
 * templates are shared through a static cache keyed on type and content name. Controls are built
 * in OnLoad, or in OnPreRender when DelayControlCreation is set, and settings and CssClass are
 * mirrored into the coordinator's per-widget offline state.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using System.Text;
using System.ComponentModel.Design;

namespace Swaf.Gui.AspNet2
{
	[ToolboxData("<{0}:UserControl runat=server></{0}:UserControl>")]
	public class UserControl : WebControl, INamingContainer, IWidget, IHtmlControlHost
	{
		private static bool s_defautlLocalize = false;
		public static bool DefaultLocalize
		{
			get {return s_defautlLocalize; }
			set {s_defautlLocalize = value; }
		}

		/// <summary>
		/// Shared by every instance and thread; holds parsed template content under createCacheKey
		/// keys.
		/// </summary>
		protected static IDictionary s_content = new ThreadSafeHashtable();

		public bool DelayControlCreation
		{
			// getOffline seeds the offline state from the field on first read, so the default
			// false is stored there too.
			get {return Cmn.IsTrue(getOffline("m_delayCreation")); }
			set {putOffline("m_delayCreation", value); }
		}

		public string TemplateBizrule
		{
			get {return (string) getOffline("m_templateBizRule");  }
			set {putOffline("m_templateBizRule" , value); }
		}
	
		public bool isInDesignMode()
		{
			return this.DesignMode;
		}

		public string m_contentName = null;

		protected IDesignerHost m_designHost=null;

		private IList m_htmlBlocks=null;


		public IDesignerHost DesignHost
		{
			get
			{
				// Fetched from Site only in design mode, then kept.
				if ((m_designHost == null) && this.DesignMode)
					m_designHost = (IDesignerHost)(this.Site.GetService(typeof(IDesignerHost)));

				return m_designHost;
			}
		}

		[System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Category("Localization")]
		public bool Localized
		{
			get
			{
				return m_localized;
			}
			set
			{
				m_localized = value;
			}
		}

		/// <summary>
		/// Stays initialized until parsing in createControls succeeds, then becomes created, and
		/// becomes rendered once cached content was written.
		/// </summary>
		protected enum ControlState : int
		{initialized=0, created=1, rendered=2}

		private IDictionary m_blockInfo=null;
		protected ControlState m_currentState = ControlState.initialized;
		protected bool m_delayCreation = false;
		protected IDictionary m_origionalControls = new Hashtable();
		/// <summary>
		/// Copied from the static default when the instance is constructed, so later changes to
		/// DefaultLocalize leave existing controls alone.
		/// </summary>
		protected bool m_localized = s_defautlLocalize ;
		/// <summary>
		/// When false, the cached path falls back to base rendering of the child controls.
		/// </summary>
		protected bool m_reallyRenderContents = true;
		protected IHtmlControlContent m_content = null;
		protected string m_rawHtml = null;
		protected BizProcWidgetType m_baseCtlType = BizProcWidgetType.other;
		protected string m_parentBizProcIds = null;
		/// <summary>
		/// When false, putOffline sets only the member.
		/// </summary>
		protected bool m_useOfflineState = true;

		protected string m_templateBizRule = null;
		protected string m_templateNameBizRule = null;

		public UserControl()
		{
		}
		
		public UserControl(ActiveWidget widget)
		{
			ID = widget.State.Id;
		}

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

		public override string CssClass
		{
			get { return base.CssClass; }
			set 
			{ 
				base.CssClass = value;  
				// State is null without a coordinator, so the value then lives only in the base
				// property.
				if (State != null && State.State != null)
					State.State.put("CssClass", value);
			}
		}
		
		
		
		
		public virtual string RawHtml
		{
			get { return m_rawHtml; }
			set
			{
				m_rawHtml = value;
				// Drops created content so the new HTML is used. HTML set here is not kept in the
				// static cache, which keys on ContentName.
				m_content = null;
			}
		}
		
		// ################################################################
		#region overide Control methods
		// ################################################################
		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			
			if (! DelayControlCreation)
				createControls();
		
			// Restores a CssClass that Render saved into the offline state, replacing the one from
			// markup.
			if (State != null && !Cmn.IsEmpty(State.State.get("CssClass")))
				CssClass = (string) State.State.get("CssClass");
		}
	
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (DelayControlCreation)
				createControls();
		}
	
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
			// Saved after rendering so OnLoad can read it back from the offline state.
			if (State != null)
				State.State.put("CssClass", CssClass);
		}
		
		// ----------------------------------------
		// HTML SPEC data retrieve and create
		// ----------------------------------------
		
		
		protected virtual bool ShouldCacheStructure
		{
			// Only resource-based templates are cached; RawHtml or a template biz rule turns
			// caching off.
			get {return RawHtml == null && m_templateBizRule == null; }
		}
		
		public HtmlBlockContent getPageAndRenderIfNeeded()
		{
			HtmlBlockContent content = null;
			string cacheKey = createCacheKey();
			if(ShouldCacheStructure)
			{
				if (cacheKey != null)
					content = (HtmlBlockContent) s_content[cacheKey];
			}
			
			if (content == null && cacheKey != null)
			{
				// Double-checked lookup under a per-type lock, so the template is parsed once per
				// key. The entry is published only after processContent has filled it.
				lock(GetType())
				{
					if (ShouldCacheStructure && (content = (HtmlBlockContent) s_content[cacheKey]) != null)
					{
					}
					else
					{
						// A null reader leaves content null and caches nothing, so the next call
						// tries again. Non-cacheable content is parsed on every call, still under
						// the lock.
						TextReader reader = Html;
						if (reader != null)
						{
							content = new HtmlBlockContent();
							new HtmlControlHelper(Page, this).processContent(content, reader, null);
							if (ShouldCacheStructure)
								s_content[cacheKey] = content;
						}
					}
				}
			}
			return content;
		}

		public IDictionary OrigionalControls
		{
			get { return m_origionalControls; }
		}


		protected virtual bool createControls()
		{
			try
			{
				// The second condition allows reruns while the content name is unresolved and the
				// template-name rule field is set.
				if (m_currentState == ControlState.initialized
					|| (m_contentName == null && m_templateNameBizRule != null))
					{
						IHtmlControlContent content = getPageAndRenderIfNeeded();
						m_currentState = ControlState.created;
						if (content != null)
							content.createControls(Application.currentApp, this, null, null, null);
						m_content = content;
						return true;
					}
			}catch(Exception e)
			{
				// Failures are logged and reported as false. If parsing failed, the state stays
				// initialized, so a later call retries.
				Application.currentApp.Log.write("Unable to create the controls of {0} '{1}': {2}", GetType().FullName, ID, e);
			}
			return false;
		}

		protected internal virtual void addControl(Control ctl)
		{
			Controls.Add(ctl);
			childControlAdded(ctl);
		}


		protected internal virtual void childControlAdded(Control ctl)
		{
			
		}

		protected void clearControls()
		{
			// Only created controls are reset. Clearing the content name makes ContentName resolve
			// again, for instance from the template-name rule.
			if (m_currentState == ControlState.created)
			{
				m_currentState = ControlState.initialized;
				m_contentName = null;
				Controls.Clear();
				m_blockInfo = null;
			}
		}
		

		protected internal virtual void processChildSkinId(Control child)
		{
		}

		protected virtual TextReader Html
		{
			get
			{
				if (null != RawHtml)
					return new StringReader(RawHtml);

				if (m_templateBizRule != null)
					return getHtmlFromBizRule();

				return getHtmlFromAssemblyResource();
			}
		}

		protected virtual TextReader getHtmlFromBizRule()
		{
			IResults results = Application.currentApp.ruleMgr.execute(m_templateBizRule);
			// A rule exception or a null result becomes a BaseException; any other result is
			// turned into text by concatenation.
			if (results.ExceptionInfo != null || results.CallResults == null)
				throw new BaseException(string.Format("failure to call bizrule named '{0}'", m_templateBizRule), results.ExceptionInfo);
			
			return new StringReader("" + results.CallResults);
		}

		protected virtual TextReader getHtmlFromAssemblyResource()
		{
			StringBuilder sb= new StringBuilder(1024);
			// Example: ContentName A.B, A.C reads A.B.ascx then A.C.ascx and joins them. Blank
			// names and missing resources are skipped, and null is returned when nothing was read.
			string[] names = ContentName == null ? new string[]{} : ContentName.Split(',');
			foreach (string name in names )
			{
			    string tname = name.Trim();
			    if (tname.Length != 0 )
			    {
			        System.IO.Stream resource = AssRez.Instance.getResource(tname + ".ascx");
			        if ( resource != null )
			        {
			            StreamReader sr = new StreamReader(resource);
			            sb.Append(sr.ReadToEnd());
			        }
			    }
			}

			return 0 == sb.Length ? null : new StringReader(sb.ToString());
		}
		
		public virtual string ContentName
		{
			get 
			{ 
				// Resolved while empty: the template-name rule's names, otherwise namespace plus
				// type name, such as Swaf.Gui.AspNet2.UserControl for this class.
				if (Cmn.IsEmpty(m_contentName))
				{
					if (TemplateNameBizRule != null)
						m_contentName = getTemplateNames();
					else
						m_contentName = GetType().Namespace + "." + GetType().Name;
				}
				return m_contentName; 
			}
			set { m_contentName = value; }
		}

        
        protected internal IList HtmlBlocks 
		{
			get
			{ 
				if (m_htmlBlocks == null)
					m_htmlBlocks = new ArrayList(); 
				return m_htmlBlocks;
			}
		}


		public IDictionary BlockInfo 
		{
			get
			{ 
				if (m_blockInfo == null)
					m_blockInfo = new Hashtable(); 
				return m_blockInfo;
			}
		}



		// ------------------------------------
		// override render methods
		// ------------------------------------
		
		
		protected override void RenderContents(HtmlTextWriter output)
		{
			String cacheKey = createCacheKey();
			// No cache key means no content name, and then nothing is rendered.
			if (cacheKey != null)
			{
				if (ShouldCacheStructure)
				{
					
					// ensure have valid structure
					if (m_currentState==ControlState.initialized)
						createControls();
					
					// now see if can get render contents from cache
					IHtmlControlContent content = (IHtmlControlContent) s_content[cacheKey];
					// Cached content is written only when allowed and when it has children;
					// otherwise the child controls render themselves.
					if (m_reallyRenderContents && content != null && content.ChildCount != 0)
					{
						content.renderContent(Application.currentApp, this, output, null, null);
						m_currentState = ControlState.rendered;
					}
					else
					{
						base.RenderContents(output);
					}
				}
				else
				{
					if (m_content == null)
						createControls();
					if (m_content != null)
						m_content.renderContent(Application.currentApp, this, output, null, null);
				}
			}
		}

		protected virtual string createCacheKey()
		{
			string name = ContentName;
			if (Cmn.IsEmpty(name))
				return null;
				
			// Type name and content name are joined with no separator, so subclasses sharing a
			// template get separate entries.
			return GetType().FullName + name;
		}

		protected object getViewState(string fieldName, object defaultValue)
		{
			object val = ViewState[fieldName];
			return val == null ? defaultValue : val;
		}



		// ----------------------------------------
		// content name related methods
		// ----------------------------------------
		
		protected string getTemplateNames()
		{
			string names = null;

			if (TemplateNameBizRule != null)
			{
				object [] calldata = getParameterForTemplateBizRuleCall();
				IResults result = null;
				if (calldata == null)
					result = Application.currentApp.ruleMgr.execute(TemplateNameBizRule);
				else
					result = Application.currentApp.ruleMgr.execute(TemplateNameBizRule, calldata);
				// names is null here, so += yields the result's text.
				if (result.CallResults != null)
					names += result.CallResults;
				
					
				// An empty result falls back to names that an earlier call saved in ViewState.
				if (!Cmn.IsEmpty(names))
				{
			 		ViewState["TemplateName"] = names;
				}
				else
				{
					names = ViewState["TemplateName"] as string;
				}
			}


			return names;
		}

		protected virtual object [] getParameterForTemplateBizRuleCall()
		{
			return null;
		}

		public string TemplateNameBizRule
		{
			get {return (string) getOffline("m_templateNameBizRule"); }
			set	{putOffline("m_templateNameBizRule", value); }
		}
	
		public virtual string WidgetId
		{ get { return ClientID; } }

		public string ParentBizProcIds
		{
			get {return (string) getOffline("m_parentBizProcIds"); }
			set {putOffline("m_parentBizProcIds", value); }
		}
		    
		public virtual BizProcWidgetType BizProcWidgetType
		{
			get { return m_baseCtlType; }
			set { m_baseCtlType = value; }
		}
		
		
		protected BizProcCoordinator BPC
		{
			get { return Page is IPage ? ((IPage)Page).BPC : null;  }
		}
		
		
		protected WidgetOfflineState State
		{
			get
			{
				// Null when the page has no coordinator. A new state starts with the
				// m_parentBizProcIds field and the widget type.
				WidgetOfflineState state = BPC == null ? null : BPC.getWidgetOfflineState(WidgetId); 
				if (null == state && BPC != null)
				{
					BPC.addWidgetOfflineState(state = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
					state.setParentBizProcIds(m_parentBizProcIds);
					state.BizProcWidgetType = BizProcWidgetType;
				}
				
				return state;
			}
		}
		
		protected void putOffline(string keyName, object val)
		{
			if (m_useOfflineState && BPC != null)
				State.State.put(keyName, val);
			Cmn.callPropertySet(this, keyName, val);
		}
		
		protected object getOffline(string keyName)
		{
			// A null in the offline state is filled from the member and written back through
			// putOffline, so the first read seeds the state.
			object val = BPC == null ? null : State.State.get(keyName);
			if (val == null)
			{
				val = Cmn.callPropertyGet(this, keyName);
				putOffline(keyName, val);
			}
			return val;
		}


        protected Control searchControl(string id, Control parent)
        {
            // Depth-first, pre-order: returns the first control with the ID at any nesting depth,
            // or null.
            foreach (Control child in parent.Controls)
            {
                if (id.Equals(child.ID))
                    return child;
                Control res = searchControl(id, child);
                if (res != null)
                    return res;
            }
            return null;
        }
        #endregion
	}
}
