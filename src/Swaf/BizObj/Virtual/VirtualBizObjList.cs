/*
 * Presents business objects stored across a list of group objects as one flat, index-addressable
 * list. Each group holds a "numChildren" count and a "children" list that subclasses load on
 * demand through ensureChildrenAvailable. Counting and indexing read only the counts, so children
 * are loaded just for the group that is touched. Inserts go to the last group until it reaches the
 * target size, and then a new group is created. Subclasses must call initialize after setting
 * their own state, because every member that uses m_groups needs it loaded.
 */
using System;
using System.Xml;

using Swaf.Container;

namespace Swaf.BizObj.Virtual
{
	[Serializable]
	public abstract class VirtualBizObjList : BaseBizObjList, IGroupedBizObjList
	{
        protected abstract IBizObjList getBasicGroupList(object id);
        protected abstract void ensureChildrenAvailable(IBizObjList groups, IBizObj group);
        protected abstract IBizObj initializeNewGroup(IBizObjList groups);
        protected abstract void updateGroup(IBizObj group);
        protected abstract void updateStore(IBizObjList groups);

        /// <summary>
        /// Stays null until initialize runs.
        /// </summary>
        private IBizObjList m_groups = null;
        private object m_id = null;
        private IBizObjDefinition m_objType = null;
        private int m_targetGroupSize = -1;
        /// <summary>
        /// This default is kept when the constructor receives a null or empty group type.
        /// </summary>
        private string m_groupBizObjType = "BizObjListGroup";

		public VirtualBizObjList(object id, int targetGroupSize, string groupBizObjType, string bizObjType )
		{
            m_id = id;
            m_targetGroupSize = targetGroupSize;
            if(groupBizObjType!=null&&groupBizObjType.Length>0)
                m_groupBizObjType = groupBizObjType;
            // The definition is resolved once, at construction, through the current application's
            // business object manager.
            m_objType = Swaf.Application.currentApp.bizObjMgr.getDefinition(bizObjType);
		}

        protected void initialize()
        {
            m_groups = getBasicGroupList(m_id);
        }


        public override IBizObj this[int index]
        {
            get 
            {
                // Running total of the children in the groups already passed. Take counts of 3 and
                // 5 and index 4: the first group fails 0+3>4, so st becomes 3. The second group
                // passes 3+5>4 and returns its child at position 1.
                int st = 0;
                for(int i=0; i<m_groups.numElements; i++)
                {
                    IBizObj group = m_groups[i];
                    int numc = (int)group["numChildren"];
                    if(st+numc>index)
                    {
                        ensureChildrenAvailable(m_groups,group);
                        return ((IBizObjList)group["children"])[index-st];
                    }
                    st += numc;
                }
                // Reached when index is at or past the sum of all counts, for example 8 with the
                // counts above.
                throw new Exception("Out of range");
            }
            set { } // no setting!
        }

        private IBizObj getNextInsertGroup()
        {
            IBizObj group = null;
            if(m_groups.numElements>0) // something there...
            {
                group = m_groups[m_groups.numElements-1]; // last one
                // With a target of 3, a last group holding 2 children is loaded and reused, while
                // one holding 3 causes a new group.
                if((int)group["numChildren"]<m_targetGroupSize)
                {
                    ensureChildrenAvailable(m_groups,group);
                }
                else
                {
                    group = initializeNewGroup(m_groups);
                }
            }
            else // initialize new group
            {
                group = initializeNewGroup(m_groups);
            }
            return group;
        }


        public override IBizObj insertNew()
        {
            IBizObj group = getNextInsertGroup();
            if(group!=null)
            {
                IBizObj newobj = ((IBizObjList)group["children"]).insertNew();
                // The count is raised after the child is added so numElements and the indexer
                // include the new item.
                group["numChildren"] = (int)group["numChildren"] + 1;
                return newobj;
            }
            return null;
        }

       	public override  int Add(object value)
        {
            IBizObj group = getNextInsertGroup();
            if(group!=null)
            {
                // The returned position is within this group's children list, not within the whole
                // virtual list.
                int res = ((IBizObjList)group["children"]).Add(value);
                group["numChildren"] = (int)group["numChildren"] + 1;
                return res;
            }
            return 0;
        }

		public override int numElements
		{
			get
			{
                int count = 0;
                // Sums the stored counts without loading any children.
                foreach(IBizObj group in m_groups)
                {
                    count += (int)group["numChildren"];
                }
                return count;
			}
		}

		public override  IBizObj insertNewMakeCopy(IBizObj obj)
		{
            IBizObj group = getNextInsertGroup();
            if(group!=null)
            {
                IBizObj newobj = ((IBizObjList)group["children"]).insertNewMakeCopy(obj);
                group["numChildren"] = (int)group["numChildren"] + 1;
                return newobj;
            }
            return null;
        }

        public override IBizObjDefinition objectType 
        {
            get { return m_objType; }
        }

        public override void refresh() 
        { // don't do
        }

        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
            // Delegates with the fixed decoration value "ExternalUntrusted".
            return getXml(name,"ExternalUntrusted",setOnly, dirtyOnly,  newOnly,  getBasic,  getObjs, getILists, getSysVals, xmlOut);
		}
        
        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
			return "<NotDone/>";
        }
        
		public override void removeAt(int index)
		{ // NO!
		}

		public override void Clear()
		{ // NO!
		}
        
        public override IBizObjCursor createCursor()
        {
            return null;
        }

		public override IBizObj search(string fieldList, object matchValue)
		{
            return null;
		}

		public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
		{
            return null;
		}
    
        /// <summary>
        /// Allows interested caller to force the store to record current state of groups.
        /// </summary>
        public void updateStore()
        {
            // Hands the complete current group list to the subclass's store update.
            updateStore(m_groups);
        }


        public IBizObjList ListGroups
        {
            // Returns the live group list itself, so changes made through it affect counts and
            // indexing here.
            get { return m_groups; }
        }
    }
}
