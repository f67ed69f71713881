/*
 * Extends the Pelvoto tree with the business-process list-display, widget and Pelvoto
 * client-control interfaces. Its working parts are the two constructors and DrivenByBizProc.
 */
using System;
using Swaf.Gui.AspNet2;
using Pelvoto;
using Swaf;
using System.Xml;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Container;
using Swaf.BizRule;

namespace Alronia.Gui.AspNet.Pelvoto2
{
    /// <summary>
    /// Tree placeholder for the business-process widget and Pelvoto client interfaces. Every
    /// interface member throws NotImplementedException, so it must not be registered with a
    /// coordinator or used as an AJAX client control. Only the constructors and DrivenByBizProc
    /// work.
    /// </summary>
    public class Tree : Pelvoto.Tree, IBizObjListDisplay2, IPelvotoClientControl
    {
        /// <summary>
        /// Held only on this instance in an ordinary field, not in coordinator offline state as
        /// Combo keeps its own copy.
        /// </summary>
        protected bool m_drivenByBizProc = true;

        public Tree()
            : base()
        {
        }

        /// <summary>
        /// Used when a coordinator builds the widget. The control is named after the widget's
        /// offline-state id.
        /// </summary>
        public Tree(ActiveWidget widget)
            : base()
        {
            this.ID = widget.State.Id;
        }

        public bool DrivenByBizProc
        {
            get { return m_drivenByBizProc; }
            set { m_drivenByBizProc = value; }
        }

        #region IBizObjListDisplay2 Members

        public string DataDetailBizRule
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string DataSourceBizRule
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string DataSourceBizRuleParam
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region IBizObjListDisplay Members

        public event BizObjChanged BizObjAdded;

        public event BizObjChanged BizObjDeleted;

        public event BizObjSelectedInfo BizObjSelected;

        public event BizObjChanged BizObjUpdated;

        public Swaf.Security.Privileges EditPrivilege
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string MaxElements
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public Swaf.BizObj.IBizObj SelectedBizObj
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public object SelectedBizObjKeyValue
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public void getSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
        {
            throw new NotImplementedException();
        }

        public void refresh()
        {
            throw new NotImplementedException();
        }

        public void setSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
        {
            throw new NotImplementedException();
        }

        public void showBizObjs(Swaf.Gui.IBusinessProcess bizproc, Swaf.BizObj.IBizObjCursor list, bool inContextOfOwnSelect)
        {
            throw new NotImplementedException();
        }

        public void updateBizObjs(Swaf.BizObj.IBizObjCursor cur)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IWidget Members

        public Swaf.Gui.BizProcWidgetType BizProcWidgetType
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string ParentBizProcIds
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string WidgetId
        {
            get { throw new NotImplementedException();}
        }

        #endregion

        #region IPelvotoClientControl Members

        public bool CreateOnLoad
        {
            set { throw new NotImplementedException(); }
        }

        public void setState(XmlElement clientState)
        {
            throw new NotImplementedException();
        }

        public void getState(XmlElement clientState, string pageHtml)
        {
            throw new NotImplementedException();
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
            throw new NotImplementedException();
        }

        public bool NeedToGenerateHtmlWithServerControls
        {
            get { throw new NotImplementedException();}
        }

        #endregion
    }
}
