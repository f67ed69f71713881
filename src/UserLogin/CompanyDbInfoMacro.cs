/*
 * Expands a macro to the database connection string for the current principal's company. The macro
 * parameter is the default. A per-company value replaces the default only when it is non-empty.
 * Results are cached across threads by company id. A thread-local flag makes a call that re-enters
 * on the same thread return the default without doing a lookup.
 */
using System;
using System.Collections.Generic;
using Swaf.Resource;
using Swaf.Container;
using System.Collections;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace UserLogin
{
    public class CompanyDbInfoMacro : IMacro
    {
        public CompanyDbInfoMacro(string regName)
        {
        }

        /// <summary>
        /// True while this thread is inside a lookup; a nested expansion, for example one started
        /// by the data access call below, returns macroParams unchanged.
        /// </summary>
        [ThreadStatic]
        private static bool s_inMe = false;
        /// <summary>
        /// Cache shared across threads, guarded by locking on itself. An empty value is cached too, so a company
        /// without its own database is not queried again.
        /// </summary>
        protected static Dictionary<Guid, string> s_companyDbInfo = new Dictionary<Guid, string>();

        /// <summary>
        /// Returns macroParams when there is no principal info, no company id, no record, an empty
        /// stored string, or any exception.
        /// </summary>
        public string calcValue(string macroName, string macroParams, IDictionary workset)
        {
            string connectString = macroParams;

            if (!s_inMe)
            {
                try
                {
                    s_inMe = true;
                    IApplication app = Application.currentApp;
                    IBizObj principalInfo = app.securityMgr.currentPrincipal.additionalInfo as IBizObj;
                    if (principalInfo != null)
                    {
                        Guid companyId = principalInfo["companyId"] as Guid;
                        if (companyId != null)
                        {
                            string cString;
                            bool cached;
                            // The lock covers only the dictionary access, not the query, so two
                            // threads can both query the same company and the last write wins.
                            lock (s_companyDbInfo)
                                cached = s_companyDbInfo.TryGetValue(companyId, out cString);
                            if (cached)
                            {
                                if (!Cmn.IsEmpty(cString))
                                    connectString = cString;
                            }
                            else
                            {
                                IFlexiMap criteria = new FlexiMap();
                                criteria["companyId"] = companyId;
                                IBizObj cDbInfo = app.appData["DA.UserLogin.GetCompanyDbConnectInfo", criteria] as IBizObj;
                                // A missing record is not cached, so that company is queried again
                                // on the next call.
                                if (cDbInfo != null)
                                {
                                    cString = (string)cDbInfo["dbConnectionInfo"];
                                    lock (s_companyDbInfo)
                                        s_companyDbInfo[companyId] = cString;
                                    if (!Cmn.IsEmpty(cString))
                                        connectString = cString;
                                }
                            }
                        }

                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Reset in finally so that an exception does not leave this thread blocked
                    // from further lookups.
                    s_inMe = false;
                }
            }

            return connectString;
        }
    }
}
