using System.Web;
using System.Web.UI;
using System.IO;
using Swaf.BizObj;
using Swaf.Container;
using System.Collections.Generic;
using System.Collections;

namespace Swaf.Gui.AspNet2 {
	/// <summary>
	/// Closes the &lt;div&gt; elements of the nesting levels being left and renders the
	/// template once for each bizobj taken from the parent stack.
	/// </summary>
	public class EndContainingDiv : UserControl, IInnerTemplateControl {
		// the begining depth we are in
		protected int m_currentDepth = -1;
		// the depth that must be reach to create a new block and append the innercontrols
		protected int m_nextDepth = -1;
		// the html code to create for each child level to be embedded in the parent's </div>
		protected string m_ctlTemplate = null;

		/// <summary>
		/// the html code to create for each child level
		/// </summary>
		public string Template {
			get {
				return m_ctlTemplate;
			}
			set {
				m_ctlTemplate = value;
			}
		}

		/// <summary>
		/// Pops one bizobj per level being closed while the entry on top, relative to initialDepth,
		/// is still at or below nextDepth. Each popped object gets its own InnerUserCtl in pop
		/// order.
		/// </summary>
		public void setupDepths(int initialDepth, int currentDepth, int nextDepth, Stack<IBizObj> parentStack) {
			m_currentDepth = currentDepth;
			m_nextDepth = nextDepth;
			if (m_ctlTemplate != null &&
				m_currentDepth >= m_nextDepth) {
				// from that template
                IBizObj curRef = null;
				// The do loop pops at least once, so the stack must not be empty when the current
				// depth is at least the next depth.
				do {
					// we get the intended bizobj context
                    curRef = parentStack.Pop();
                    // create the server control to render the contents
					InnerUserCtl iuc = new InnerUserCtl(m_ctlTemplate, curRef);
					iuc.Page = this.Page;
					if (m_innerCtls == null)
						m_innerCtls = new List<Control>();
					m_innerCtls.Add(iuc);
					// The IDs are this control's ID plus a running count starting at 1, which
					// keeps sibling inner controls unique.
					iuc.ID = this.ID + m_innerCtls.Count;
					// loop until we reach the required depth
                } while ( 
                        parentStack.Count != 0 &&
                        (int)((INameAddressSupport) parentStack.Peek()).get("depth") - initialDepth >= m_nextDepth);
			}
		}

		/// <summary>
		/// a list of the innerusercontrols, each one of this will be rendered before a </div>
		/// </summary>
		protected List<Control> m_innerCtls;

		protected override void Render(HtmlTextWriter writer) {
			// first thing we may want to close the <div> that would correspond to
			// the parent of this BizObj
			if (m_currentDepth >= m_nextDepth) {
				int j = 0, z = 0;
				// Writes one </div> for each level closed. For example, currentDepth 3 and
				// nextDepth 1 give three closings, with a clearing div before every closing after
				// the first.
				for (int i = 0; 
					i < (j = m_currentDepth - m_nextDepth + 1); i++) {
					if (i > 0)
						writer.Write(@"<div style='clear:both'></div>");
					// render the next InnerUserCtl that was created
					// in setupDepths
					if (m_innerCtls != null &&
						m_innerCtls.Count > z)
						m_innerCtls[z++].RenderControl(writer);
					writer.Write(@"</div>");
				}
			}
		}

        #region InnerUserCtl class
        /// <summary>
        /// InnerUserCtl class... renders a template with a given bizobj as its current bizobj
        /// </summary>
		public class InnerUserCtl : BaseBizObjUserControl {
			// initialize with the template and the current instance
			public InnerUserCtl(string template, IBizObj bizobj) {
				m_template = template;
				CurrentBizObj = bizobj;
			}

			// our template
			protected string m_template;

			protected override TextReader Html {
				get {
					return new StringReader(m_template);
				}
			}
			/// <summary>
			/// walks the created control tree only if we have a current bizobj
			/// </summary>
			/// <returns>the result of the base implementation</returns>
			protected override bool createControls() {
				bool ret = base.createControls();
				if (CurrentBizObj != null) {
					// here's where the magic happens... we can modify the created controls
					for (int i = 0; i < Controls.Count; i++)
						processControl(Controls[i]);
				}
				return ret;
			}

			/// <summary>
			/// on first use sets up the macros from the local macros and the current bizobj,
			/// then resolves through the base implementation
			/// </summary>
			/// <param name="ctl">the control we're trying to resolve</param>
			/// <param name="fldName">the fieldname we'd like to resolve</param>
			/// <param name="defaultValue">a defaultValue to use if resolve fails</param>
			/// <returns></returns>
            protected override string resolve(Control ctl, string fldName, object defaultValue) {
				// The macro stack is built on first resolve, when CurrentBizObj is already set,
				// and is reused after that; CurrentBizObj must implement INameAddressSupport.
				if (m_macros == null)
					m_macros = new DictionaryStack(LocalMacros, new NameAddressSupportDictionaryWrapper((INameAddressSupport) CurrentBizObj));
				return base.resolve(ctl, fldName, defaultValue);
			}

			protected DictionaryStack m_macros = null;

			// always return the current bizobj
			protected override IBizObj getBizObjFromControl(Control ctl, ref string baseCtlId) {
				return CurrentBizObj;
			}

			protected override bool ShouldCacheStructure {
				get {
					// we shouldn't call caching in the InnerUserCtl : this is a programatic assigning of
                    // baseobjs
                    return false;
				}
			}
		}
        #endregion
    }
}
