/*
 * Shows a flat list of business objects as a tree, nesting each object under the node whose value
 * equals its parent-id field. showBizObjs keeps the list's source for later lookups and, on first
 * page load only, rebuilds the nodes through populateTree, which uses findParentNode and
 * addChildNode. Later lookups (SelectedBizObj, getFullPath) turn node values back into objects by
 * searching that kept list by "id". setupBaseData sets which fields supply the node text, the
 * parent id and the full path; it should run before the tree is filled if those differ from
 * "name", "parentId" and "/".
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.Security;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;

using Alronia.Gui.AspNet;

namespace Alronia.Gui.AspNet
{
	[ToolboxData( "<{0}:BizObjListTreeDisplay runat=server><{/0}:BizObjListTreeDisplay" )]
	public class BizObjListTreeDisplay : TreeView, IBizObjListDisplay, IWidget
	{
		public string ParentBizProcIds
		{
			get { return m_parentIds; }
			set { m_parentIds = value; }
		}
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

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			this.SelectedNodeChanged += new EventHandler( BizObjListTreeDisplay_SelectedNodeChanged );
		}

		/// <summary>
		/// Selecting the node whose text equals m_rootName raises nothing, and the event fires only
		/// when a handler is attached.
		/// </summary>
		protected void BizObjListTreeDisplay_SelectedNodeChanged( object sender, EventArgs e )
		{
			if ( SelectedNode.Text != m_rootName && m_bizObjSelectedInfo != null )
			{ 
				m_treeNode = SelectedNode;
				m_bizObjSelectedInfo( this,
					SelectedBizObj, "");
			}
		}

		public void showBizObjs( IBusinessProcess bizproc,
			IBizObjCursor list, bool inContextOfOwnSelect )
		{
			// The source list is kept on every call, postback or not, because selection and path
			// lookups search it afterwards.
			m_objectList = list.Source;
			if (!this.Page.IsPostBack)
			{
				// since all the bizproc coordinators on the server use a single widget for all the browsers,
				// we have to make sure there are no extra nodes that remain from the previous bizproc
                // usage and probably have the wrong data 
				Nodes.Clear();

				while (!list.eof)
				{
					populateTree(list.currentElement);
					list.moveNext();
				}
				// Each added node was marked selected in turn, so this moves the selection back to
				// the first top-level node.
				if (Nodes.Count > 0)
					Nodes[0].Selected = true;
			}
		}

		public IBizObj SelectedBizObj
		{
			set {}
			get
			{
				// The node value is parsed as a Guid to search by "id", so a value that is not a
				// Guid string throws here; with nothing selected the result is null.
				return ((SelectedValue.Length > 0) && (m_objectList != null)) ?
					m_objectList.search( "id", new Swaf.BGuid.Guid( SelectedValue ) ) : null;
			}
		}

		public object SelectedBizObjKeyValue
		{
			set {}
			get
			{
				// Falls back to the raw SelectedValue string, which is empty when no node is
				// selected.
				return (SelectedBizObj != null) ? SelectedBizObj.KeyValue : SelectedValue;
			}
		}

		public void getSelectedBizObjs( IBizObjList selected )
		{

		}

		public void setSelectedBizObjs( IBizObjList selected )
		{

		}

		public void showBizObj( IBizObj bizObj )
		{
			// The full path is computed from the current selection, so the node for this object
			// must be the selected one.
			bizObj.put( m_fullPath, getFullPath() );
			updateTreeNode( bizObj, Nodes );
		}

		public void addBizObj( IBizObj bizObj )
		{
			TreeNode node = new TreeNode();
			node.Value = bizObj.get( "id" ).ToString();
			node.Text =	(string)bizObj.get( m_name );
			// An object with any parent-id value goes under the currently selected node, not under
			// the node matching that id.
			if (bizObj.get(m_parentId) != null)
				SelectedNode.ChildNodes.Add( node );
			else
				Nodes.Add( node );
			node.Selected = true;
		}

		public void removeBizObj( IBizObj bizObj )
		{
			// Only the selected node is removed, and only when its object's id matches the given
			// object's id.
			if (SelectedBizObj.get("id") == bizObj.get("id"))
				(SelectedNode.Parent == null ? Nodes : SelectedNode.Parent.ChildNodes).Remove(SelectedNode);
		}

		public virtual void updateBizObjs( IBizObjCursor cur )
		{
		}

		public virtual void refresh()
		{

		}

		public event BizObjSelectedInfo BizObjSelected
		{
			add { m_bizObjSelectedInfo += value; }
			remove { m_bizObjSelectedInfo -= value; }
		}

		public event BizObjChanged BizObjUpdated
		{
			add { m_bizObjUpdated += value; }
			remove { m_bizObjUpdated -= value; }
		}

		public event BizObjChanged BizObjDeleted
		{
			add { m_bizObjDeleted += value; }
			remove { m_bizObjDeleted -= value; }
		}

		public event BizObjChanged BizObjAdded
		{
			add { m_bizObjAdded += value; }
			remove { m_bizObjAdded -= value; }
		}

		public string WidgetId
		{
			get {return this.UniqueID;}
		}

		/// <summary>
		/// Objects already placed in the tree are skipped, which stops duplicates when a parent is
		/// added ahead of its turn. An object whose parent is not in the list becomes a top level node.
		/// </summary>
		protected void populateTree(IBizObj bo)
		{
			TreeNode parentNode = null;
			TreeNodeCollection nodes = Nodes;

			// The id check skips objects already placed, which happens when an earlier child
			// pulled its parent in ahead of time.
			if (bo != null && findParentNode(bo.get("id").ToString(), nodes) == null)
			{
                // An object counts as a root when it has no parent id, or when its id, its
                // parentHostId and its parent id are all equal.
                if (bo.get(m_parentId) == null ||
					(bo.get("id").Equals(bo.get(m_parentId)) && 
                     bo.get("parentHostId").Equals(bo.get(m_parentId))))
				{
					addChildNode(bo, null);
				}
				else
				{
					// Example: child C comes before its parent P; P is not found, so P is placed
					// first by recursion, then found again below and C is added under it.
					if ((parentNode = findParentNode(bo.get(m_parentId).ToString(), nodes)) == null)
						populateTree(m_objectList.search("id", bo.get(m_parentId)));
					if (parentNode == null)
						parentNode = findParentNode(bo.get(m_parentId).ToString(), nodes);
					System.Diagnostics.Debug.Assert(parentNode != null || m_objectList.search("id", bo.get(m_parentId)) == null);
					addChildNode(bo, parentNode);
				}
			}
		}

		/// <summary>
		/// Depth-first search by node value over all levels; returns the first match or null.
		/// </summary>
		protected TreeNode findParentNode(string parentId, TreeNodeCollection nodes)
		{
			TreeNode parentNode = null;
			foreach (TreeNode node in nodes)
				if (node.Value != parentId)
				{
					parentNode = findParentNode(parentId, node.ChildNodes);
					if (parentNode != null)
						break;
				}
				else
				{
					parentNode = node;
					break;
				}
			
			return parentNode;
		}

		protected void addChildNode(IBizObj bo, TreeNode parentNode)
		{
			TreeNode node = new TreeNode();
			node.Value = bo.get("id").ToString();
			node.Text =	bo.get(m_name).ToString();
			if (parentNode == null)
				Nodes.Add(node); 
			else
				parentNode.ChildNodes.Add(node);
			// Each new node takes the selection, so after a fill the last added node is selected
			// until showBizObjs changes it.
			node.Selected = true;
		}

		protected void updateTreeNode(IBizObj bo, TreeNodeCollection nodes)
		{
			foreach(TreeNode node in nodes)
			{
				if (node.Value == bo.get("id").ToString())
				{
					node.Text = bo.get(m_name).ToString();
					break;
				}
				else
					updateTreeNode(bo, node.ChildNodes);
			}
		}

		protected string getFullPath()
		{
			// Example: ValuePath "a/b" with names Docs and Img builds "/Docs/Img/", and the
			// trailing slash is cut to give "/Docs/Img".
			string valuePath = SelectedNode.ValuePath;
			string[] path = valuePath.Split('/');
			string fullPath = "/";
			foreach(string id in path)
				fullPath += m_objectList.search("id", new Swaf.BGuid.Guid(id)).get(m_name).ToString() + "/";
			return fullPath.Substring(0, fullPath.Length - 1);
		}

		public TreeNode GetTreeNode
		{
			get {return SelectedNode;}
		}

		public void setupBaseData(string fldName, string fullPathFldName, string parentIdFldName)
		{
			m_name = fldName;
			m_fullPath = fullPathFldName;
			m_parentId = parentIdFldName;
		}

		public Privileges EditPrivilege
		{
			get { return Privileges.Edit | Privileges.ReadOnly; }
			set { }
		}

		public string MaxElements 
		{
			get { return m_maxElements.ToString(); }
			// A value that is not a whole number throws from int.Parse.
			set { m_maxElements = int.Parse(value); }
		}

		protected IBizObjList m_objectList;
		protected IBizObj m_selectedObj;
		protected string m_rootName = "Root";
		protected string m_name = "name";
		protected string m_fullPath = "/";
		protected string m_parentId = "parentId";
		protected int m_maxElements = 0;

		protected TreeNode m_treeNode;

		protected string m_parentIds = null;
		protected BizProcWidgetType m_procWidgetType = BizProcWidgetType.list;
		protected bool m_drivenByBizProc = true;

		event BizObjSelectedInfo m_bizObjSelectedInfo = null;
		event BizObjChanged m_bizObjUpdated = null;
		event BizObjChanged m_bizObjDeleted = null;
		event BizObjChanged m_bizObjAdded = null;

	}
}
