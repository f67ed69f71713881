/*
 * An ASP.NET drop-down list that shows a business-object list, with one item per object: the item
 * text is the configured display field and the item value is the object's key value. showBizObjs
 * rebuilds the items from a cursor and keeps the cursor's source list, which SelectedBizObj later
 * searches to turn the selected item's value back into an object. addBizObj and removeBizObj
 * change single items in place, and setSelectedBizObj selects an item by key. FieldNameDisplay
 * must be set before items are built, because each item's text is read from that field.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

namespace Alronia.Gui.AspNet
{
    [ToolboxData("<{0}:BizObjListDropDownDisplay runat=server></{0}:BizObjListDropDownDisplay>")]
    public class BizObjListDropDownDisplay: DropDownList, IBizObjListDisplay, IWidget
    {
        protected IBizObjList m_list;
		protected String m_resourceName;
		protected int m_maxElements = 0;		
        protected String m_fldName;
        protected IBizObj m_selectedBizObj;
		protected BizProcWidgetType m_procWidgetType = BizProcWidgetType.list;
		protected bool m_drivenByBizProc = true;
		protected String m_parentIds;

        public event BizObjSelectedInfo BizObjSelected = null;
        public event BizObjChanged BizObjUpdated = null;
        public event BizObjChanged BizObjDeleted = null;
        public event BizObjChanged BizObjAdded = null;

        public BizObjListDropDownDisplay()
        {
            // Wiring this in the constructor turns every postback selection change into a
            // BizObjSelected event.
            this.SelectedIndexChanged += new EventHandler(BOListDropDownDisplay_SelectedIndexChanged);
        }

        private void BOListDropDownDisplay_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(BizObjSelected != null)
                BizObjSelected(this, this.SelectedBizObj, 
                    this.SelectedBizObj == null ? "" : this.SelectedBizObj.type.Name);
        }

        public String ParentBizProcIds
        {
            get { return m_parentIds; }
            set { m_parentIds = value; }
        }

        #region IBizObjDisplay Members

		public BizProcWidgetType BizProcWidgetType
		{
			get { return m_procWidgetType; }
			set { m_procWidgetType = value; }
		}

		public bool DrivenByBizProc
		{
			get { return m_drivenByBizProc; }
			set { m_drivenByBizProc = value; }
		}

        /**
         * List display
         */
        public void showBizObjs(IBusinessProcess bizproc, IBizObjCursor list, bool inContextOfOwnSelect)
        {
            m_list = list.Source;
            // The selection to restore is the value posted for this control under its UniqueID. An
            // explicitly selected object's key overrides it: if "7" was posted but
            // m_selectedBizObj has key 12, the item valued "12" gets selected.
            String selected = Page.Request.Form[UniqueID];
            if (m_selectedBizObj != null) selected = m_selectedBizObj.KeyValue.ToString();
            // Items are cleared so that each call rebuilds the list rather than appending to it.
            Items.Clear();
            if (m_list != null)
            {
                while(!list.eof)
                {
                    IBizObj bizObj = list.currentElement;
                    // The cursor is advanced before the item is built, so the loop ends at eof and
                    // the cursor is fully consumed.
                    list.moveNext();

                    ListItem item = new ListItem();
                    item.Text = bizObj.get(m_fldName).ToString(); 
                    item.Value = bizObj.KeyValue.ToString(); 
                    if(item.Value == selected) item.Selected = true;                        
                    Items.Add(item);
                }
            }
        }

        /**
         * the caller is passing in one object added to the list
         */
        public void addBizObj(IBizObj bizObj)
        {
            if (bizObj != null)
            {
                ListItem item = new ListItem();
                item.Value = bizObj.KeyValue.ToString(); 
                item.Text = bizObj.get(m_fldName).ToString(); 
                Items.Add(item);
            }
        }

        /**
         * the caller is passing in one object deleted from the list
         */
        public void removeBizObj(IBizObj bizObj)
        {
            if (bizObj != null)
            {
                // The loop runs backwards so that RemoveAt does not shift items not yet visited.
                // Every item whose value equals the object's "id" field is removed.
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    if(Items[i].Value.Equals(bizObj.get("id").ToString()))
                        Items.RemoveAt(i);
                }
            }
        }

        public IBizObj SelectedBizObj
        {
            get
            {
                // The object is resolved lazily by converting the selected value to the list's key
                // type and searching the key fields. It is then cached in m_selectedBizObj, which
                // showBizObjs also uses to pick the selected item.
                if (m_selectedBizObj == null && SelectedItem != null && m_list != null)
					m_selectedBizObj = m_list.search(m_list.objectType.KeyFieldNames, 
						m_list.objectType.convertValueToKeyType(SelectedItem.Value));
                return m_selectedBizObj;
            }
            set
            {
                setSelectedBizObj(value);
            }
        }

        /// <summary>
        /// Returns the selected item's value string, not a key converted to the key type.
        /// </summary>
        public Object SelectedBizObjKeyValue
        {
            get { return SelectedValue; }
            set { }
        }

		public void getSelectedBizObjs(IBizObjList selected)
		{}

		public void setSelectedBizObjs(IBizObjList selected)
		{}

		public String ResourceName
		{
			get { return m_resourceName; }
			set { m_resourceName = value;}
		}
		
        public string FieldNameDisplay
        {
            get { return m_fldName; }
            set { m_fldName = value; }
        }

        #endregion

        protected void setSelectedBizObj(IBizObj obj)
        {
            m_selectedBizObj = obj;
            // Every item is checked, so if several match, the last one wins. The matched item's
            // text is refreshed from the object, which must be non-null because its KeyValue is
            // read.
            for (int i = 0; i <= Items.Count - 1; i++)
            {
                if (Items[i].Value == obj.KeyValue.ToString()) 
                {
                    SelectedIndex = i;
                    SelectedItem.Text = obj.get(m_fldName).ToString();
                }
            }
        }

        public virtual void updateBizObjs(IBizObjCursor cur)
        {}

        public virtual void refresh()
        {}

		public string WidgetId
		{
			get {return UniqueID;}
		}

		public string MaxElements
		{
			get { return m_maxElements.ToString(); }
			// The value is parsed as a whole number: "25" is stored as 25, while non-numeric text
			// makes Int32.Parse throw.
			set {m_maxElements = Int32.Parse(value);}
		}

		public Privileges EditPrivilege
		{
			// The getter always reports Edit, and the setter discards whatever it is given.
			get { return Privileges.Edit; }
			set {}
		}
	}
}
