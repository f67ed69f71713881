/*
 * Presents a virtual list whose groups, group children and group saves all go through application
 * data requests, each named "Data." plus a base name plus a fixed suffix. The constructor stores
 * the base name before calling initialize, because initialize runs getBasicGroupList, which builds
 * its request name from that field. A group's children are fetched only when the base list first
 * needs them, and groups are written back one at a time through updateGroup.
 */
using System;
using System.Collections;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.BizObj.Virtual
{
    [Serializable]
    public class DarVirtualBizObjList : VirtualBizObjList
    {
        /// <summary>
        /// Prefix for every request name; with a base name of Orders, the groups are read from
        /// Data.OrdersGetGroups.
        /// </summary>
        private string m_darBaseName;

        public DarVirtualBizObjList(object id, string groupBizObjType, int groupSize, string darBaseName, string bizObjType)
            : base(id, groupSize, groupBizObjType, bizObjType)
        {
            m_darBaseName = darBaseName;
            initialize();
        }

        public override object Clone()
        {
            return null;
        }

        protected override void updateStore(IBizObjList groups)
        {
            foreach (IBizObj grp in groups)
            {
                if (!grp.isNew)
                    grp.isDirty();
            }
        }

        protected override IBizObjList getBasicGroupList(object id)
        {
            IApplication app = Application.currentApp;
            FlexiMap parms = new FlexiMap();
            parms["id"] = id;
            return (IBizObjList)app.appData.get("Data." + m_darBaseName + "GetGroups", parms);
        }

        protected override void ensureChildrenAvailable(IBizObjList groups, IBizObj group)
        {
            // Checked once before locking so groups that are already loaded skip the lock, and
            // again inside it so a thread that waited does not fetch a second time.
            if (!((bool)group.isFieldSet("children")))
            {
                lock (group)
                {
                    if (!((bool)group.isFieldSet("children")))
                    {
                        IApplication app = Application.currentApp;
                        FlexiMap parms = new FlexiMap();
                        parms.put("id", group.get("id"));
                        IBizObjList groupChildren = (IBizObjList)app.appData.get("Data." + m_darBaseName + "GetGroupChildren", parms);
                        // The children are taken only when exactly one row comes back; with zero
                        // or several rows the field stays unset and the next call asks again.
                        if (groupChildren.numElements == 1)
                        {
                            IBizObjList children = (IBizObjList)groupChildren[0].get("children");
                            Console.WriteLine("ensure got {0}", children.numElements);
                            group.put("children", groupChildren[0].get("children"));
                        }
                    }
                }
            }
        }

        protected override IBizObj initializeNewGroup(IBizObjList groups)
        {
            IBizObj newGroup = groups.insertNew();

            return newGroup;
        }

        protected override void updateGroup(IBizObj group)
        {
            IApplication app = Application.currentApp;
            IDictionary args=new Hashtable();
            args["source"]=group;
            // New groups go to the InsertNewGroup request and existing ones to UpdateGroup, with
            // the group itself passed as the source argument.
            string methodName = "Data." + m_darBaseName + (group.isNew ? "InsertNewGroup" : "UpdateGroup");
            app.appData.get(methodName, args);
        }
    }
}
