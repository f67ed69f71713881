/*
 * Keeps a list of company switch options as XML in a dynamic configuration file and switches the
 * session to one of them. Update and delete each load the whole list through the
 * getActiveCompanySwitchOptions rule and write it all back. A switch stores the option's database
 * name in session data, where the database-name macro picks it up, and then logs in the option's
 * user. A second macro finds the SQL Server instance in configuration or in a runtime options
 * file.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Resource;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement
{
    public class ActiveCompanySwitchBizRules : BaseBizRules
    {
        protected string FullPathFileName
        {
            get
            {
                // Reads and writes of the option list both use this resolved path.
                return Application.currentApp.resMgr.resolve("$DynamicConfigHome$\\ActiveCompanySwitchOptions.xml");
            }
        }

        public IBizObjList getActiveCompanySwitchOptions(IApplication app, IRuleContext context)
        {
            IBizObjList list = null;
            // A missing file gives an empty list rather than an error, so the first update creates
            // the file when it saves.
            if (System.IO.File.Exists(FullPathFileName))
                list = app.bizObjMgr.createSource(SourceType.XmlSource, System.IO.File.ReadAllText(FullPathFileName)).getList("CompanySwitchOptions", "");
            else
                list = app.bizObjMgr.createList("CompanySwitchOptions");
            return list;
        }

        public void setActiveCompanyOption(IApplication app, IRuleContext context, IBizObj companyOption)
        {
            // Clears the cached info of the company that was active before the switch.
            if (ActiveCompanyId != null)
                context.RuleGroup.execute(context, "clearCachedCompanyInfo", ActiveCompanyId);
            // Stored before the logins, so the ActiveCompanyDbName macro returns this database for
            // the rest of this session.
            ActiveCompanyDbNameMacro.setActionCompanyDbName((string)companyOption.get("dbInfo"));
            // A short name with no matching company leaves company null, and the next lines then
            // throw.
            IBizObj company = app.ruleMgr.execute("getCompanyByShortName", companyOption.get("companyShortName")).CallResults as IBizObj;
            IBizObj user = app.bizObjMgr.create("User");
            user.put("userName", companyOption.get("userId"));
            user.put("password", companyOption.get("password"));
            user.put("companyId", company.get("id"));
            app.ruleMgr.execute("loginAnonymousUser", (Guid)company.get("id"));
            IResults result = app.ruleMgr.execute("loginUser", user);
            UserLogin.LoginResult login = result.CallResults as UserLogin.LoginResult;
            // A null result or any result other than ValidUserPassword is raised with the rule's
            // exception info attached, and the database name set above stays in the session.
            if (login == null || login.UserLoginResultInfo != UserLogin.UserLoginResult.ValidUserPassword)
                throw new UserManagementException("The company switch option's user could not log in.", result.ExceptionInfo);
        }

        /// <summary>
        /// A new option is appended. An existing option replaces the entry whose id compares equal,
        /// and if no id matches, the list is saved unchanged.
        /// </summary>
        public void updateActiveCompanyOption(IApplication app, IRuleContext context, IBizObj companyOption)
        {
            IResults result = context.RuleGroup.execute(context, "getActiveCompanySwitchOptions");
            IBizObjList options = result.CallResults as IBizObjList;
            if (options != null)
            {
                if (companyOption.isNew)
                    options.Add(companyOption);
                else
                {
                    for (int i = 0; i < options.numElements; i++)
                    {
                        if (((IComparable)options[i].get("id")).CompareTo(companyOption.get("id")) == 0)
                        {
                            options[i] = companyOption;
                            break;
                        }
                    }
                }
                // The whole list is rewritten in the setOnly XML form, and a null list from the
                // read rule means nothing is written.
                System.IO.File.WriteAllText(FullPathFileName, options.getXml("setOnly"));
            }
        }

        /// <summary>
        /// Removes only the first option whose id matches, and an unknown id still rewrites the
        /// file unchanged.
        /// </summary>
        public void deleteActiveCompanyOption(IApplication app, IRuleContext context, Guid optionId)
        {
            IResults result = context.RuleGroup.execute(context, "getActiveCompanySwitchOptions");
            IBizObjList options = result.CallResults as IBizObjList;
            if (options != null)
            {
                for (int i = 0; i < options.numElements; i++)
                {
                    if (optionId.CompareTo(options[i].get("id")) == 0)
                    {
                        options.removeAt(i);
                        break;
                    }
                }
                System.IO.File.WriteAllText(FullPathFileName, options.getXml("setOnly"));
            }
        }
    }

    /// <summary>
    /// The registration name passed to the constructor is ignored.
    /// </summary>
    class ActiveCompanyDbNameMacro : IMacro
    {
        public ActiveCompanyDbNameMacro(string regname)
        {
        }

        #region IMacro Members

        /// <summary>
        /// Returns the database name saved for the current session, or the site's configured
        /// database (SqlServerDatabase) when no switch has stored one.
        /// </summary>
        public string calcValue(string macroName, string macroParams, System.Collections.IDictionary workset)
        {
            string curSessionId = Application.currentApp.sessionId;
            string globalSessionId = Application.globalApp.sessionId;
            string dbName = Application.currentApp.sessionData.get("ActiveCompanyDbName") as string;
            return Cmn.IsEmpty(dbName) ? Application.globalApp.resMgr.getMacro("SqlServerDatabase") : dbName;
        }

        #endregion

        /// <summary>
        /// Writes the value that calcValue reads back, kept in the current application's session
        /// data.
        /// </summary>
        public static void setActionCompanyDbName(string name)
        {
            string curSessionId = Application.currentApp.sessionId;
            string globalSessionId = Application.globalApp.sessionId;
            Application.currentApp.sessionData.put("ActiveCompanyDbName", name);
        }
    }

    /// <summary>
    /// Gives the SqlServerInstance setting first, or else the defaultSqlServerInstance attribute
    /// from AppRuntimeOptions.xml.
    /// </summary>
    class ActiveSqlServerInstanceMacro : IMacro
    {
        public ActiveSqlServerInstanceMacro(string regname)
        {
        }

        #region IMacro Members

        public string calcValue(string macroName, string macroParams, System.Collections.IDictionary workset)
        {
            IApplication app = Application.globalApp;
            string sqlServer = app.resMgr.getMacro("SqlServerInstance");
            if (Cmn.IsEmpty(sqlServer))
            {
                string optionsFilePath = Application.globalApp.resMgr.resolve("$DynamicConfigHome$\\AppRuntimeOptions.xml");
                if (System.IO.File.Exists(optionsFilePath))
                {
                    string optionsFileContent = System.IO.File.ReadAllText(optionsFilePath);
                    // Matches the first defaultSqlServerInstance="..." attribute as plain text,
                    // not as XML, and needs at least one character, so an empty value does not
                    // match.
                    System.Text.RegularExpressions.Regex findPattern = new System.Text.RegularExpressions.Regex("defaultSqlServerInstance=\"([^\"]+)\"", 
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                    System.Text.RegularExpressions.Match match = findPattern.Match(optionsFileContent);
                    if (match.Success)
                        sqlServer = match.Groups[1].Value;
                }
            }
            // Still empty when the file is missing or has no match.
            return sqlServer;
        }
        #endregion
    }

}
