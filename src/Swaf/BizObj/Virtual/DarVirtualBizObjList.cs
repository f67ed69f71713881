/*
 * Backs a virtual list by fetching and saving its groups through named data requests on the
 * current application's appData. Each request name is "Data." plus the base name plus a fixed
 * suffix. The base class constructor does not load groups, so this constructor must set the base
 * name before calling initialize. Otherwise getBasicGroupList would build its request name from a
 * null base name.
 */
using System;
using System.Collections;

using Swaf.Container;

namespace Swaf.BizObj.Virtual
{
    [Serializable]
    public class DarVirtualBizObjList : VirtualBizObjList
	{
        string m_darBaseName;

		/// <summary>
		/// groupSize becomes the base class's target number of children per group before a new
		/// group is started.
		/// </summary>
		public DarVirtualBizObjList(object id, string groupBizObjType, int groupSize, string darBaseName, string bizObjType ) 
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
            foreach(IBizObj group in groups)
            {
                if (group.isNew)
                {
                }
                else if (group.isDirty())
                {
                }
            }
        }


        /// <summary>
        /// For a base name "Foo" this issues "Data.FooGetGroups" with the list id as the only
        /// parameter, and casts the result to a group list.
        /// </summary>
        protected override IBizObjList getBasicGroupList(object id)
        {
            IApplication app = Swaf.Application.currentApp;
            FlexiMap parms = new FlexiMap();
            parms["id"] = id; 
            return (IBizObjList)((INameAddressSupport)app.appData).get("Data."+m_darBaseName+"GetGroups",parms);
        }


        protected override void ensureChildrenAvailable(IBizObjList groups, IBizObj group)
        {
            // The field is checked once before taking the lock on the group and again inside it,
            // so concurrent callers issue the children request only once.
            if(!group.isFieldSet("children")) lock(group)
            {
                if(!group.isFieldSet("children")) 
                {
                    IApplication app = Swaf.Application.currentApp;
                    FlexiMap parms = new FlexiMap();
                    parms.put("id", group["id"]);

                    IBizObjList list = (IBizObjList)((INameAddressSupport)app.appData).get("Data."+m_darBaseName+"GetGroupChildren",parms);
                    // Children are copied only when the request returns exactly one group. Any
                    // other count leaves "children" unset, and the request runs again on the next
                    // call.
                    if(list.numElements==1)
                    {
                        IBizObjList merge = (IBizObjList)list[0]["children"];
                        Console.WriteLine("ensure got {0}",merge.numElements);
                        ((INameAddressSupport)group).put("children",list[0]["children"]);
                    }
                }
            }
        }

        protected override IBizObj initializeNewGroup(IBizObjList groups)
        {
            // The groups list creates and appends the new group itself.
            return groups.insertNew();
        }


        protected override void updateGroup(IBizObj group)
        {
            IApplication app = Swaf.Application.currentApp;
            IDictionary parms = new Hashtable();
			parms["source"] = group;
            // The group's new flag picks the request, for example "Data.FooInsertNewGroup" for a
            // new group and "Data.FooUpdateGroup" otherwise. The request result is discarded.
            string aname = "Data."+m_darBaseName+(group.isNew?"InsertNewGroup":"UpdateGroup");
			((INameAddressSupport)app.appData).get(aname,parms);
        }
	}
}
