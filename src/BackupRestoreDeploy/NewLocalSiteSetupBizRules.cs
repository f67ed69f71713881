using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using Swaf;
using Swaf.Xml;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Security;
using Alronia;
using UserManagement;
using Guid = Swaf.BGuid.Guid;

namespace BackupRestoreDeploy {
    /// <summary>
    /// Sets up a new local site from a starter backup, links it to the main site and pulls a full
    /// download. Failures surface as SiteSyncSetupFailure with a FailureType naming the step.
    /// </summary>
    public class NewLocalSiteSetupBizRules : BaseBizRules {
        protected static Regex s_urlInfo = new Regex(@"^\w{3,5}://(.+)");

        // We ask the main app to open our application, so we can run under the correct security context.
        public void setupNewLocalSite(IApplication app, IRuleContext context, IBizObj siteInfo) {
            Hashtable parms = new Hashtable();
            parms["DontLoginAnonUser"] = true;
            // A fresh session app with no anonymous login, so the later admin login becomes this
            // session's user.
            IApplication newSessionApp = ((IAppManagement)Application.globalApp).createSessionApplication(new Guid().ToString(), false, parms);
            // Makes the new session current before the inner rule runs, so that rule sees this
            // session's user and data.
            Application.currentApp = newSessionApp;
            IResults results = newSessionApp.ruleMgr.execute("internalSetupNewLocalSite", siteInfo);
            // The inner rule's failure is rethrown here, or it would be lost.
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;
        }

        /*************************************************************
         * 1. Get the company shortName for the new site.
         * 2. Restore a db. A location of DbBackupLocation holds a backup file.
         *    The backup file should be Starter<version>.bak. Thus we find any 
         *    file located using DbBackupLocation resource and pick the first
         *    file that matches this pattern.
         * 3. Update company connection info
         * 4. Get supporting info within new db
         * 5. Save supporting info and update need to know company info
         * 6. Setup site sync info
         * 7. Create admin
         * 8. login as admin
         * 9. Do a sync
         *************************************************************/
        public void internalSetupNewLocalSite(IApplication app, IRuleContext context, IBizObj siteInfo) {
            IResults results = null;
            String companyShortName = (String)siteInfo["companyShortName"];
            if (Cmn.IsEmpty(companyShortName)) {
                Match match;
                String siteSyncUrl = (String)siteInfo["siteSyncUrl"];
                match = s_urlInfo.Match(siteSyncUrl);
                if (match.Success) siteInfo.put("siteSyncUrl", match.Groups[1].Value);
                // The scheme is the one the site sync uses (macro SiteSyncProtocol), as the user's name and password go with it.
                String protocol = app.resMgr.getMacro("SiteSyncProtocol") ?? "http://";
                siteSyncUrl = protocol + siteInfo["siteSyncUrl"];
                String restUrl = String.Format("{0}{1}/webrm.rem", protocol, siteInfo["siteSyncUrl"]);
                // lets first check that DNS is valid and siteSync setup is valid
                try {
                    // A remote call doubles as a DNS and credentials check; its result is expected
                    // to be the company short name.
                    results = app.ruleMgr.remoteExecute("validateUserLogin", restUrl, siteSyncUrl, siteInfo["userId"], siteInfo["password"]);
                } catch (Exception ex) {
                    // Any transport error becomes one failure type, with the cause as inner
                    // exception.
                    throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotAccessSiteUsingSoap, ex);
                }
                
                companyShortName = results.CallResults as String;
            }

            // An empty short name means the remote login was refused or returned no name.
            if (Cmn.IsEmpty(companyShortName)) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.SiteUserIdPasswordFailure, null);
            siteInfo.put("companyShortName", companyShortName);

            // validate the version of db we plan on using
            string[] stBakfiles = Directory.GetFiles(app.resMgr.resolve("$DbBackupLocation$"), "Starter*.bak");
            // Only the first match is used; Directory.GetFiles gives no order promise, so with
            // several starter files the chosen one is not fixed.
            if (stBakfiles.Length == 0) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotFindStarterSiteDbBackupFile, null);
            string dbBakLocation = stBakfiles[0];

            IBizObj sqlCredInfo = app.bizObjMgr.create("SqlServerDbInfo");
            string dbInfo = (String)siteInfo["dbInfo"];
            bool bGenerateDbName = false;
            string syncProtocolVersion = "";
            bool bRestored = false;
            if (Cmn.IsEmpty(dbInfo)) {
                bGenerateDbName = true;
                // Takes the first "_digits.digits" in the path, so "Starter_2.3.bak" gives version
                // "2.3" and a db name like "acme_2.3".
                Regex regexDbProtocolInfo = new Regex(@".*?_(\d+\.\d+)", RegexOptions.IgnoreCase);
                Match match = regexDbProtocolInfo.Match(dbBakLocation); // should have a version like 2.3
                // With no version in the file name, dbInfo stays empty and the restore loop runs
                // with an empty first name.
                if (match.Success) dbInfo = String.Format("{0}_{1}", companyShortName, syncProtocolVersion = match.Groups[1].Value);
            }
            
            // A caller-supplied dbInfo is restored under that name only, with no other names tried.
            if (bGenerateDbName || !Cmn.IsEmpty(dbInfo)) {
                string dbDir = app.resMgr.resolve("$DbLocation$");
                Directory.CreateDirectory(dbDir);

                sqlCredInfo.put("backupLocation", dbBakLocation);
                // Up to 10 names are tried: "acme_2.3", then "acme_1_2.3" up to "acme_9_2.3", so a
                // name already in use moves on to the next.
                for (int i = 0; i < 10; i++) {
                    if (i > 0) {
                        if (!bGenerateDbName) break;
                        dbInfo = String.Format("{0}_{1}_{2}", companyShortName, i.ToString(), syncProtocolVersion);
                    }
                    sqlCredInfo.put("dbName", dbInfo);
                    sqlCredInfo.put("mdfLocation", String.Format(@"{0}\{1}.mdf", dbDir, dbInfo));
                    sqlCredInfo.put("ldfLocation", String.Format(@"{0}\{1}.ldf", dbDir, dbInfo));
                    results = context.RuleGroup.execute(context, "restoreSqlServerDb", sqlCredInfo);
                    if (results.ExceptionInfo == null)
                    {
                        bRestored = true;
                        siteInfo.put("dbInfo", dbInfo);
                        break;
                    }
                    else if (results.ExceptionInfo.InnerException != null && results.ExceptionInfo.InnerException.InnerException != null && results.ExceptionInfo.InnerException.InnerException.Message != null && results.ExceptionInfo.InnerException.InnerException.Message.StartsWith("Directory"))
                        throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.SqlServerCannotAccessDbBackupLocation, results.ExceptionInfo);
                }
            }

            // Reached when all 10 names fail or no restore was tried.
            if (!bRestored) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.GeneralSqlServerRestoreFailure, null);

            // update companyInfo with db parmeters
            siteInfo.put("id", new Guid());
            results = context.RuleGroup.execute(context, "updateActiveCompanyOption", siteInfo);

            // Later data access has to target the new database, so the active db name is switched
            // before the root company is read.
            ActiveCompanyDbNameMacro.setActionCompanyDbName(dbInfo);

            Swaf.Container.FlexiMap qm = new Swaf.Container.FlexiMap();
            qm["companyId"] = app.appData["userLoginOptions.rootCompanyId"];
            // need to read the root company from the new db
            IBizObj company = app.appData["DA.UserLogin.GetCompany", qm] as IBizObj;
            // A null here means the restored database has no root company under the configured id.
            if (company == null)
                throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotGetRootCompanyFromNewlyCreatedLocalDb, null);

            // update the short name of the new root company
            company["shortName"] = companyShortName;
            context.RuleGroup.execute(context, "updateCompany", company);

            #region SiteSync Setup
            IBizObj sync = app.bizObjMgr.create("SiteSync");
            sync["id"] = new Guid();
            sync["companyId"] = company["id"];
            // Local and remote ids match because the starter db uses the same root company id as
            // the main site.
            sync["remoteCompanyId"] = company["id"];
            sync["localCompanyId"] = company["id"];

            sync["name"] = "Main Site Sync"; // this is going to be the inital main site sync
            sync["serverUrl"] = siteInfo["siteSyncUrl"];
            sync["direction"] = "Download";
            sync["syncMode"] = "Manual";
            sync["conflictMode"] = "Overwrite";

            sync["isPrimarySync"] = true;
            sync["dataOptions.fullCompanyBackup"] = true;
            sync["dataOptions.excludeSitePages"] = true;
            // The first sync wipes the starter data and takes the main site's copy.
            sync["dataOptions.fullDeleteExistingDataBeforeRestore"] = true;
            sync["dataOptions.includeBasicCompanyInfo"] = true;

            results = context.RuleGroup.execute(context, "updateSiteSync", sync);
            if (results.ExceptionInfo != null) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotCreateNewSiteSyncSettingsInDb, results.ExceptionInfo);

            #endregion SiteSync Setup

            // login as admin
            IBizObj userLogin = app.bizObjMgr.create("User");
            userLogin["userName"] = "admin";
            // The admin sign-in only succeeds if the starter database holds this admin user and
            // password.
            userLogin["password"] = "admin";
            userLogin["companyId"] = sync["localCompanyId"];

            results = app.ruleMgr.execute("loginUser", userLogin);
            UserLogin.LoginResult lr = results.CallResults as UserLogin.LoginResult;
            // Anything but a valid user/password result, including a missing result, stops setup.
            if (lr == null || lr.UserLoginResultInfo != UserLogin.UserLoginResult.ValidUserPassword)
                throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotLoginToNewlyCreatedLocalDb, results.ExceptionInfo);

            // we need to do a full download so lets do that now
            results = context.RuleGroup.execute(context, "doDataSync", sync["id"]);
            if (results.ExceptionInfo != null) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.InitialFullSiteSyncDownloadFailed, results.ExceptionInfo);

            // save this for the main sync
            sync.isNew = false; // we need to mark this as old so that our settings changes save
            sync["lastGoodSync"] = DateTime.UtcNow;
            // After the first full download, the sync is two-way and no longer deletes local data
            // before restoring.
            sync["direction"] = "Both";
            sync["dataOptions.fullDeleteExistingDataBeforeRestore"] = false;
            results = context.RuleGroup.execute(context, "updateSiteSync", sync);
            if (results.ExceptionInfo != null) throw new SiteSyncSetupFailure(SiteSyncSetupFailure.FailureType.CannotUpdateSiteSyncSettingsInDb, results.ExceptionInfo);
        }
    }

}
