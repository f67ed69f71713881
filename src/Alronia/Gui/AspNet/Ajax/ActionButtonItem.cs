/*
 * Drives a button's visibility and enabled state from the availability of business-process
 * actions, given as a comma-separated list of "bizproc.perspective" pairs. The list is kept in a
 * field and, when the page supplies a coordinator, is also stored in this widget's offline state,
 * which later reads prefer. State creates and registers that offline state on first access, then
 * derives the parent business-process ids from the list. setupStateFromActions asks the
 * coordinator for the listed actions and applies the first one's availability to the button.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Swaf;
using Swaf.Gui.AspNet2;
using System.Web.Configuration;

using Pelvoto;
using Swaf.Gui;
using System.Xml.Serialization;
using Alronia.Gui.AspNet.Ajax;
using Swaf.Container;

namespace Alronia.Gui.AspNet.Ajax
{
    public partial class ActionButtonItem : ButtonItem, IActionTrigger, IWidget
    {
        public string Actions
        {
            get
            {
                // A value stored under "actions" in the offline state takes precedence; the field
                // is used only when the state has no such entry.
                string acts = (string)State.State.get("actions");
                return acts == null ? m_bizprocActions : acts;
            }
            set
            {
                m_bizprocActions = value;
                // Without a coordinator only the field is updated, because reading State needs
                // BPC.
                if (BPC != null)
                    State.State.put("actions", value);
            }
        }

        protected WidgetOfflineState State
        {
            get
            {
                WidgetOfflineState s = BPC.getWidgetOfflineState(WidgetId);
                if (s == null)
                {
                    // The new state is registered before setupParentBizProcs runs, because that
                    // method reads State again and the nested read can then find this instance.
                    BPC.addWidgetOfflineState(s = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
                    s.BizProcWidgetType = BizProcWidgetType;
                    setupParentBizProcs();
                }
                return s;
            }
        }
        protected void setupParentBizProcs()
        {
            if (m_bizprocActions != null)
            {
                State.ParentBizProcIds.Clear();
                // Each entry must split on '.' into exactly two parts, and only the first part
                // becomes a parent id: "Orders.list,Cart.edit" yields Orders and Cart, while
                // "Orders" or "A.b.c" throws BaseException.
                string[] bizProcList = m_bizprocActions.Split(',');
                foreach (string bizProc in bizProcList)
                {
                    string[] bpPerspPair = bizProc.Split('.');
                    if (bpPerspPair.Length == 2)
                        State.ParentBizProcIds.Add(bpPerspPair[0]);
                    else
                        throw new BaseException(string.Format("Invalid ActionButton.Actions property format: {0}", m_bizprocActions));
                }
            }
        }

        protected string m_actions = null;
        protected string m_bizprocActions = null;
        public BizProcCoordinator BPC
        {
            get
            {
                IPage page = Page as IPage;
                return page is IPage ? page.BPC : null;
            }
        }

        protected BizProcWidgetType m_procType = BizProcWidgetType.button;
        public string WidgetId { get { return ClientID; } }
        public string ParentBizProcIds { get { return Actions; } set { Actions = value; } }
        public BizProcWidgetType BizProcWidgetType { get { return m_procType; } set { m_procType = value; } }

        /// <summary>
        /// Shows or enables the item by the availability of its first action; without one it is hidden.
        /// </summary>
        public void setupStateFromActions()
        {
            if (BPC == null)
                return;
            System.Collections.Generic.List<IAction> actions = BPC.getBizProcActions(Actions);
            // With no actions the availability is none and the button is hidden; disabled leaves
            // it visible but not enabled; any other value makes it visible and enabled.
            ActionAvailability a = actions.Count > 0 ? actions[0].Availability : ActionAvailability.none;
            Enabled = a != ActionAvailability.disabled;
            Visible = a != ActionAvailability.none;
        }
    }
}
