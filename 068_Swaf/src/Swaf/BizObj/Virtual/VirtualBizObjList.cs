/*
 * Presents the children of a list of group objects as one flat list, where each group carries an
 * integer numChildren count and a children list that a subclass may load lazily. Counting and
 * indexing walk the groups summing numChildren, so only the group holding the wanted position has
 * its children loaded. Inserts go to the last group until it reaches the target size, then to a
 * new group from initializeNewGroup, and each insert raises that group's numChildren by one. The
 * subclass supplies how groups are read, loaded, created and saved, and must call initialize from
 * its own constructor once its fields are set, since the groups stay null until then.
 */
using System;
using System.Xml;
using Swaf;

namespace Swaf.BizObj.Virtual
{
    [Serializable]
    abstract public class VirtualBizObjList : BaseBizObjList, IGroupedBizObjList
    {
        private IBizObjList m_groups;
        /// <summary>
        /// Largest numChildren a group may reach before inserts start a new group; a value of zero
        /// or less sends every insert to a new group.
        /// </summary>
        private int m_targetGroupSize = -1;
        /// <summary>
        /// Stays BizObjListGroup when the constructor is given a null or empty name.
        /// </summary>
        private string m_groupBizObjType = "BizObjListGroup";
        private object m_id;
        private IBizObjDefinition m_objType;

        public VirtualBizObjList(object id, int targetGroupSize, string groupBizObjType, string bizObjType)
            : base()
        {
            m_id = id;
            m_targetGroupSize = targetGroupSize;
            if (groupBizObjType != null && groupBizObjType.Length > 0)
                m_groupBizObjType = groupBizObjType;
            m_objType = Application.currentApp.bizObjMgr.getDefinition(bizObjType);
        }

        protected void initialize()
        {
            m_groups = getBasicGroupList(m_id);
        }

        abstract protected IBizObjList getBasicGroupList(object id);
        abstract protected void ensureChildrenAvailable(IBizObjList groups, IBizObj group);
        abstract protected IBizObj initializeNewGroup(IBizObjList groups);
        abstract protected void updateGroup(IBizObj group);
        abstract protected void updateStore(IBizObjList groups);

        public override IBizObj this[int index]
        {
            get
            {
                int groupSum = 0;
                for (int i = 0; i < m_groups.numElements; i++)
                {
                    IBizObj grp = m_groups[i];
                    int listSize = (int)grp.get("numChildren");
                    // Example: with groups counting 3 and 5, index 4 skips the first (0+3 is not
                    // above 4), then picks the second and returns its child at 4-3=1; index 8 or
                    // more falls through to the exception.
                    if ((groupSum + listSize) > index)
                    {
                        // Ensure children are loaded
                        ensureChildrenAvailable(m_groups, grp);

                        return ((IBizObjList)grp.get("children"))[index - groupSum];
                    }
                    else
                        groupSum += listSize;
                }
                throw new Exception("Out of range");
            }
            set
            {
            }
        }

        private IBizObj getNextInsertGroup()
        {
            IBizObj grp = null;
            if (m_groups.numElements > 0)
            {
                grp = m_groups[m_groups.numElements - 1];
                int listSize = (int)grp.get("numChildren");
                // A group below the target size takes the insert, but its children are loaded
                // first so the caller can read its children list.
                if (listSize < m_targetGroupSize)
                {
                    ensureChildrenAvailable(m_groups, grp);
                }
                else
                {
                    grp = initializeNewGroup(m_groups);
                }
            }
            else
            {
                grp = initializeNewGroup(m_groups);
            }
            return grp;
        }

        public override IBizObj insertNew()
        {
            IBizObj grp = getNextInsertGroup();
            if (grp != null)
            {
                IBizObjList children = (IBizObjList)grp.get("children");
                IBizObj newObj = (IBizObj)children.insertNew();
                // The count is raised by hand because numElements and the indexer read
                // numChildren, not the children list's own length.
                grp.put("numChildren", (int)grp.get("numChildren") + 1);
                return newObj;
            }
            else
                return null;
        }

        public override int Add(object value)
        {
            IBizObj grp = getNextInsertGroup();
            if (grp != null)
            {
                IBizObjList children = (IBizObjList)grp.get("children");
                int res = children.Add(value);
                grp.put("numChildren", (int)grp.get("numChildren") + 1);
                return res;
            }
            else
                return 0;
        }

        public override int numElements
        {
            get
            {
                int numElements = 0;

                // Sums the stored counts, so counting never loads any group's children.
                foreach (IBizObj grp in m_groups)
                {
                    int listSize = (int)grp.get("numChildren");
                    numElements += listSize;
                }
                return numElements;
            }
        }

        public override IBizObj insertNewMakeCopy(IBizObj obj)
        {
            IBizObj grp = getNextInsertGroup();
            if (grp != null)
            {
                IBizObjList children = (IBizObjList)grp.get("children");
                IBizObj newObj = children.insertNewMakeCopy(obj);
                grp.put("numChildren", (int)grp.get("numChildren") + 1);
                return newObj;
            }
            else
                return null;
        }

        public override IBizObjDefinition objectType { get { return m_objType; } }

        public override void refresh()
        {

        }

        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return getXml(name, "ExternalUntrusted", setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }

        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return "<NotDone/>";
        }

        public override void removeAt(int index)
        {
        }

        public override void Clear()
        {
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
        /// Hands the whole group list to the subclass's updateStore to persist.
        /// </summary>
        public void updateStore()
        {
            updateStore(m_groups);
        }

        public IBizObjList ListGroups
        {
            get
            {
                return m_groups;
            }
        }
    }
}
