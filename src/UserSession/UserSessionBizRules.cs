/*
 * Business rules that list and inspect user sessions through the application's DA.UserSession data
 * queries. getUserSessions normalises the info map and wraps the chunk and count rules below in a
 * virtual list, giving it their names, the page size and the info and criteria pair.
 * getUserSessionDetail builds a UserSession from one stored login and adds geographic information
 * for its IP addresses when the getIpAddressGeoInfo rule is registered. getUserSessionArticleViews
 * returns one session's article views.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Alronia;

namespace UserSession
{
    public class UserSessionBizRules : BaseBizRules
    {
        public IBizObjList getUserSessions(IApplication app, IRuleContext context, INameAddressSupport info, IBizObj criteria)
        {
            // Used when info has no pageSize field; if that field is present but doesn't parse,
            // TryParse sets pageSize to 0 instead.
            int pageSize = 25;

            // default company id to active company
            if (info.get("companyId") == null)
                info.put("companyId", ActiveCompanyId);

            // check parameters
            if (info.get("listDetailLevel") is string)
                info.put("listDetailLevel", (DetailLevel)Enum.Parse(typeof(DetailLevel), (string)info.get("listDetailLevel")));

            if (info.containsField("pageSize"))
                int.TryParse(info.get("pageSize").ToString(), out pageSize);

            // This pair matches the trailing info and criteria parameters of both
            // getChunkOfUserSessions and getUserSessionsCount.
            object[] param = new object[] { info, criteria };

            IBizObjList retVal = new Swaf.BizObj.Virtual.SimpleVirtualBizObjList("UserSession", "getChunkOfUserSessions", "getUserSessionsCount", pageSize, param);

            int numElements = retVal.numElements; // just to trigger loading of the collection

            return retVal;
        }

        public int getUserSessionsCount(IApplication app, IRuleContext context, INameAddressSupport info, IBizObj criteria)
        {
            FlexiMap inObj = new FlexiMap();
            inObj.put("criteria", criteria);
            // Only the criteria reach the count query; the info map isn't passed on.
            IBizObj countObj = app.appData.get("DA.UserSession.GetUserLoginsCount", inObj) as IBizObj;
            // Returns 0 when the query gives no business object.
            return countObj != null ? (int)countObj.get("count") : 0;
        }

        public IBizObjList getChunkOfUserSessions(IApplication app, IRuleContext context, int pageSize, int currentPage, INameAddressSupport info, IBizObj criteria)
        {
            // These writes change the info map passed in, not a copy.
            info.put("criteria", criteria);
            info.put("pageSize", pageSize);
            info.put("currentPage", currentPage);

            return app.appData.get("DA.UserSession.GetUserLogins", info) as IBizObjList;
        }

        public IBizObj getUserSessionDetail(IApplication app, IRuleContext context, object sessionId)
        {
            try
            {
                IBizObj retVal = app.bizObjMgr.create("UserSession");
                FlexiMap info = new FlexiMap();
                info.put("sessionId", sessionId);
                IBizObj login = app.appData.get("DA.UserSession.GetSession", info) as IBizObj;
                // When no login is found, the new UserSession is returned with no session id or
                // login set.
                if(login != null)
                {
                    retVal.put("sessionId", login.get("sessionId"));
                    retVal.put("userLogin", login);
                    // userIPAddresses holds comma-separated addresses, so a value such as "a,b"
                    // gives two lookups, each made only if the geo rule is registered.
                    string[] userIPAddresses = login.get("userIPAddresses").ToString().Split(',');
                    IBizObjList geoInformations = (IBizObjList)retVal.get("geoInformations");
                    foreach(string ipAddress in userIPAddresses)
                    {
                        if(((IRuleManagerEx)(object)app.ruleMgr).getRuleInfo("getIpAddressGeoInfo", false) != null)
                        {
                            IResults r = app.ruleMgr.execute("getIpAddressGeoInfo", new object[] { app.appData.get("AppName"), ipAddress });
                            // Results that aren't a business object are skipped, so
                            // geoInformations may hold fewer entries than there are addresses.
                            if (r.CallResults is IBizObj)
                            {
                                IBizObj geoInfo = r.CallResults as IBizObj;
                                geoInformations.Add(geoInfo);
                            }
                        }
                    }
                }
                return retVal;
            }
            catch(Exception e)
            {
                throw e;
            }
        }


        public IBizObjList getUserSessionArticleViews(IApplication app, IRuleContext context, object sessionId)
        {
            try
            {
                // A null session id returns null without querying.
                if(sessionId != null)
                {
                    FlexiMap info = new FlexiMap();
                    info.put("sessionId", sessionId);
                    return app.appData.get("DA.UserSession.GetSessionArticleViews", info) as IBizObjList;
                }
                else
                {
                    return null;
                }
            }
            catch(Exception e)
            {
                throw e;
            }
        }

    } // End of class UserSessionBizRules
} // End of UserSession namespace
