using System;
using System.Net;
using System.IO;
using System.Xml.XPath;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;
using System.Security.Principal;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Swaf.Logging;
using Swaf.Net;
using Swaf.Call;
using Swaf.Scheduler;
using Guid = Swaf.BGuid.Guid;


namespace BackupRestoreDeploy
{
    /// <summary>
    /// DataSyncBizRules - wraps biz rules
    /// </summary>
    public class DataSyncBizRules : BaseBizRules
    {
        public SyncStatusInfo doDataSyncWithPrimarySyncSettings(IApplication app, IRuleContext context)
        {
            IResults rc = context.RuleGroup.execute(context, "doDataSync", null);
            return rc.CallResults as SyncStatusInfo;
        }

        /// <summary>
        /// Syncs data with the site given by the sync info, or by the primary sync info when no id is given.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="syncInfoId"></param>
        /// <returns></returns>
        public SyncStatusInfo doDataSync(IApplication app, IRuleContext context, Guid syncInfoId)
        {
            // We will catch these times to return in the syncStatusInfo object and to update lastGoodSync date in the sync info in db,
            // but only if the whole operation completes successfully.
            DateTime timeStarted = DateTime.UtcNow;
            FlexiMap paramsMap = new FlexiMap();

            // For the database update last good sync date
            DateTime timeCompleteWithoutExceptionForLastGoodSync = DateTime.UtcNow;

            paramsMap.put("id", syncInfoId);
            paramsMap.put("companyId", ActiveCompanyId);

            IBizObj syncInfo = null;
            if (syncInfoId == null)
                syncInfo = app.appData.get("DA.BackupRestoreDeploy.GetPrimarySiteSync", paramsMap) as IBizObj;
            else
                syncInfo = app.appData.get("DA.BackupRestoreDeploy.GetSiteSync", paramsMap) as IBizObj;

            if (syncInfo == null)
                throw new BackupRestoreDeployException("Cannot find sync info in db");

            SyncStatusInfo syncStatus = new SyncStatusInfo(timeStarted, (string)syncInfo["serverUrl"]);

            paramsMap.put("id", syncInfoId = (Guid)syncInfo["id"]);

            bool uploadNotRequested = false;
            bool downloadNotRequested = false;

            string syncDirection = (string)syncInfo["direction"];
            if (Cmn.IsEmpty(syncDirection))
                syncDirection = "Both";

            // The scheme of every call to the remote site, the upload that carries the user's name and
            // password among them: macro SiteSyncProtocol ("https://" for a remote site served over TLS), else http.
            string protocol = app.resMgr.getMacro("SiteSyncProtocol") ?? "http://";
            string remoteBizRuleUri = string.Format("{0}{1}/webrm.rem", protocol, syncInfo["serverUrl"]);

            // We assume the server has already fixed with credentials for requests from here,
            // but could add authentication stuff here and remote side could receive the credentials
            // for validation.

            // This is the params to the backup and restore calls. Some of it could be customized earlier
            // as a filter of the backup
            IBizObj optionsData = (IBizObj)syncInfo["dataOptions"];

            // We clone this since we will use the same thing twice but specify both the local
            // and remote company.
            optionsData["backupSince"] = syncInfo["lastGoodSync"];
            IBizObj optionsDataForDownload = (IBizObj)optionsData.Clone();

            // "Local" here is the calling/current site regardless of push/pull mode.
            IResults rcLocal = context.RuleGroup.execute(context, "getCompany", syncInfo["localCompanyId"]);
            IBizObj localCompanyInfo = rcLocal.CallResults as IBizObj;
    
            // Execute full server backup async in background
            IRuleGroup backupRg = null;
            if (String.Compare(syncDirection, "upload", true) != 0)
            {
                backupRg = app.ruleMgr.remoteExecuteAsync("createCompanyBackup", remoteBizRuleUri, null, "", optionsData);
            }
            else
                downloadNotRequested = true;

            if (String.Compare(syncDirection, "download", true) != 0)
            {
                ((IBizObjList)optionsDataForDownload["backupCompanies"]).Add(localCompanyInfo);
                if (backupRg == null)
                    backupRg = app.ruleMgr.executeAsync("createCompanyBackup", null, "", optionsDataForDownload);
                else
                    backupRg.executeAsync("createCompanyBackup", null, "", optionsDataForDownload);
            }
            else 
                uploadNotRequested = true;


            if (backupRg != null)
                backupRg.waitForCompletion(true);

            string dataStoreRoot = app.resMgr.resolve(
                Cmn.pathCombine(app.resMgr.getMacro("BaseBackupStore"), 
                    (string)ActiveCompany["shortName"]));

            if (!uploadNotRequested)
            {
                // First get info about backup, which is result 1 of rule call
                optionsData = backupRg.getCallResults(1) as IBizObj;
                if (optionsData == null)
                    optionsData = backupRg.getCallResults(0) as IBizObj;


                string localZipFileName = Cmn.pathCombine(dataStoreRoot, (string)optionsData["id"]);

                bool backupContainsUploadableData = (((int)optionsData["filesInBackup"]) > 1);

                if (backupContainsUploadableData)
                {
                    IBizObj uploadCompanyInfo = app.bizObjMgr.create("Company");

                    object remoteCompanyId = syncInfo["remoteCompanyId"];
                    if (remoteCompanyId == null)
                        remoteCompanyId = syncInfo["localCompanyId"];
                    uploadCompanyInfo.put("id", remoteCompanyId);
                    ((IBizObjList)optionsData["restoreCompanies"]).Add(uploadCompanyInfo);

                    string localCompanyShortName = (string)ActiveCompany["shortName"];
                    string companyDomainName = (string)ActiveCompany["settings.domainNames"];
                    int cndx = companyDomainName.IndexOf(',');
                    if (cndx != -1)
                        companyDomainName = companyDomainName.Substring(0, cndx);
                    string remoteRestoreUri =
                        string.Format("{0}{1}/filesys/{3}/_sitebackups/{2}", protocol, syncInfo["serverUrl"], optionsData["id"],
                         localCompanyShortName);

                    Swaf.Net.WebClient.uploadFile(remoteRestoreUri, localZipFileName,
                        (string)CurrentUser["userName"], (string)CurrentUser["password"]);

                    // Initiate restore
                    IRuleGroup restoreRg = backupRg;

                    restoreRg.remoteExecuteAsync("uploadClientSyncBackup", remoteBizRuleUri, null, "", optionsData);
                }
            }

            // Note that if we restore remote site from uploaded file as above, the rest of this logic
            // comes from the bizrule call to uploadClientSyncBackup which is the reverse.
            // Also note that we must wait for download to finish (the call below) before we do the restore
            // on this side.
            if (!downloadNotRequested)
            {
                try
                {
                    IBizObj downloadCompanyInfo = backupRg.CallResults as IBizObj;
                    if (downloadCompanyInfo != null)
                    {
                        bool backupContainsDownloadableData = (((int)downloadCompanyInfo["filesInBackup"]) > 1);

                        if (backupContainsDownloadableData)
                        {
                            Uri remoteSiteUri = new Uri(remoteBizRuleUri);
                            string backupCompanyId = (string)downloadCompanyInfo["id"];

                            string companyRoot = "";
                            IBizObj company = downloadCompanyInfo["backupCompanies.[0]"] as IBizObj;
                            if (company != null)
                                companyRoot = "/" + company["shortName"];


                            string remoteDownloadUri =
                                string.Format("{0}{1}:{2}/filesys{4}/_sitebackups/{3}", protocol, remoteSiteUri.Host, remoteSiteUri.Port,
                                    backupCompanyId, companyRoot);

                            Directory.CreateDirectory(dataStoreRoot);

                            string restoreFileName = Cmn.pathCombine(dataStoreRoot, "server" + backupCompanyId);
                            Swaf.Net.WebClient.downloadFile(remoteDownloadUri, restoreFileName);

                            ZipFile zipFile = new ZipFile(restoreFileName);
                            try
                            {
                                if (localCompanyInfo != null)
                                {
                                    ((IBizObjList)downloadCompanyInfo["restoreCompanies"]).Add(localCompanyInfo);

                                    IResults rcRestore = context.RuleGroup.execute(context, "executeCompanyRestoreFromZip", downloadCompanyInfo, zipFile);
                                    if (rcRestore.ExceptionInfo != null)
                                        throw rcRestore.ExceptionInfo;
                                }
                            }
                            finally
                            {
                                context.RuleGroup.execute(context, "executeLastSetRestoreFromZip", downloadCompanyInfo, zipFile);

                                // Cleanup - close and delete
                                zipFile.Close();
                                File.Delete(restoreFileName);
                            }

                            // Update last good sync date in db
                            paramsMap.put("lastGoodSync", timeCompleteWithoutExceptionForLastGoodSync);
                            app.appData.put("DA.BackupRestoreDeploy.SetSiteSyncLastGoodSync", paramsMap);
                        }
                    }
                }
                finally
                {
                }

            }
            else
            {
                // Update last good sync date in db
                paramsMap.put("lastGoodSync", timeCompleteWithoutExceptionForLastGoodSync);
                app.appData.put("DA.BackupRestoreDeploy.SetSiteSyncLastGoodSync", paramsMap);
            }

            syncStatus.TimeCompleted = DateTime.UtcNow;

            return syncStatus;
        }

        /// <summary>
        /// GetRemoteSiteCompanies
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="remoteSiteUrl"></param>
        /// <returns></returns>
        public IBizObjList getRemoteSiteCompaniesForDataSync(IApplication app, IRuleContext context, string remoteSiteUrl)
        {
            IResults rcRemote = app.ruleMgr.remoteExecute("getLocalCompaniesForDataSync", remoteSiteUrl);
            return rcRemote.CallResults as IBizObjList;
        }

        public void uploadClientSyncBackup(IApplication app, IRuleContext context, IBizObj backupInfo)
        {
            app.Log.println(LoggingLevels.Medium, "Upload of zip for restore started");

            string dataStoreRoot = app.resMgr.resolve(
                Cmn.pathCombine(app.resMgr.getMacro("BaseBackupStore"),
                    (string)ActiveCompany["shortName"]));

            string localZipFileName = Cmn.pathCombine(dataStoreRoot, (string)backupInfo["id"]);

            // Sometimes it appears the file does not exist on fast linux boxes while it is being copied
            // after the upload. This test/retry mechanism is not ideal but will have to do for now
            for (int loopCount = 0; loopCount < 200; loopCount++)
            {
                int waitTime = 300 * (loopCount + 1);

                if (File.Exists(localZipFileName))
                {
                    try
                    {
                        using (File.OpenRead(localZipFileName))
                        {
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        app.Log.println(LoggingLevels.Low, "Upload of zip for restore: File {0} cannot be opened yet, will wait {1}ms before trying to find it again.",
                            localZipFileName, waitTime);
                    }
                }
                else
                {
                    app.Log.println(LoggingLevels.Low, "Upload of zip for restore: File {0} not found yet, will wait {1}ms before trying to find it again.",
                            localZipFileName, waitTime);
                }
                Thread.Sleep(waitTime);
            }

            ZipFile zipFile = null;
            try
            {
                zipFile = new ZipFile(localZipFileName);
            }
            catch (Exception e)
            {
                app.Log.println(LoggingLevels.Medium, "Upload of zip for restore: Exception while trying to open the zip file. Error was: {0}", e.Message);
                return;
            }
            
            try
            {
                object remoteCompanyId = backupInfo["restoreCompanies.[0].id"];

                IResults rc = context.RuleGroup.execute(context, "getCompany", remoteCompanyId);
                IBizObj remoteCompany = rc.CallResults as IBizObj;
                if (remoteCompany != null)
                {
                    IBizObjList restoreCompanies = (IBizObjList)backupInfo["restoreCompanies"];
                    restoreCompanies.Clear();
                    restoreCompanies.Add(remoteCompany);

                    app.Log.println(LoggingLevels.Medium, "Upload of zip for restore: About to do do restore after upload. {0}", 
                        remoteCompanyId);

                    rc = context.RuleGroup.execute("executeCompanyRestoreFromZip", backupInfo, zipFile);

                    FlexiMap notifyObserverData = new FlexiMap();
                    notifyObserverData["server"] = app.resMgr.resolve("$EnvironmentName$");

                    if (rc.ExceptionInfo == null)
                    {
                        notifyObserverData["message"] = "Site sync completed successfully";
                        context.RuleGroup.executeAsync("notifyObservers", null, "", "SiteSyncSuccess", notifyObserverData);
                    }
                    else 
                    {
                        notifyObserverData["message"] = "Site sync failed: " + rc.ExceptionInfo.Message;
                        context.RuleGroup.executeAsync("notifyObservers", null, "", "SiteSyncFailure", notifyObserverData);
                    }
                }
                else
                {
                    app.Log.println(LoggingLevels.Medium, "Upload of zip for restore: Could not getCompanyInfo to do restore. {0}",
                        remoteCompanyId);
                }

                app.Log.println(LoggingLevels.Medium, "Upload of zip for restore: completed successfully.");
            }
            finally
            {
                zipFile.Close();
                File.Delete(localZipFileName);
            }
        }

        /// <summary>
        /// getSiteSyncDetail()
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="syncId"></param>
        /// <returns></returns>
        public IBizObj getSiteSyncDetail(IApplication app, IRuleContext context, Guid syncId)
        {
            FlexiMap paramsMap = new FlexiMap();
            paramsMap.put("id", syncId);
            IBizObj syncInfo = app.appData.get("DA.BackupRestoreDeploy.GetSiteSync", paramsMap) as IBizObj;
            syncInfo.put("dataOptions.backupSince", syncInfo["lastGoodSync"]);
            return syncInfo;
        }

        /// <summary>
        /// getSiteSyncs
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public IBizObjList getSiteSyncs(IApplication app, IRuleContext context)
        {
            FlexiMap paramsMap = new FlexiMap();
            paramsMap.put("companyId", ActiveCompanyId);
            return app.appData.get("DA.BackupRestoreDeploy.GetSiteSyncs", paramsMap) as IBizObjList;
        }

        /// <summary>
        /// updateSiteSync
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="siteSync"></param>
        public void updateSiteSync(IApplication app, IRuleContext context, IBizObj siteSync)
        {
            if (siteSync.isNew)
            {
                if (!siteSync.isDirty("id"))
                    siteSync.put("id", new Guid());
                if (!siteSync.isDirty("companyId") && ActiveCompanyId != null)
                    siteSync.put("companyId", ActiveCompanyId);
                app.appData.put("DA.BackupRestoreDeploy.AddSiteSync", siteSync);
            }
            else
                app.appData.put("DA.BackupRestoreDeploy.UpdateSiteSync", siteSync);

            if (Cmn.IsTrue(siteSync["isPrimarySync"]))
            {
                if (siteSync.isDirty("isPrimarySync"))
                {
                    app.appData.put("DA.BackupRestoreDeploy.ClearCompanyPrimarySync", siteSync);
                }
            }

            setupSyncSchedule(siteSync);
        }

        /// <summary>
        /// deleteSiteSync
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="id"></param>
        public void deleteSiteSync(IApplication app, IRuleContext context, Guid id)
        {
            FlexiMap paramsMap = new FlexiMap();
            paramsMap.put("id", id);
            app.appData.put("DA.BackupRestoreDeploy.DeleteSiteSync", paramsMap);
        }


        public IBizObjList getSyncModeOptions(IApplication app, IRuleContext context)
        {
            return app.appData.get("BackupRestoreDeploy.SyncModeOptions") as IBizObjList;
        }

        public IBizObjList getSyncDirectionOptions(IApplication app, IRuleContext context)
        {
            return app.appData.get("BackupRestoreDeploy.DirectionOptions") as IBizObjList;
        }

        public IBizObjList getConflictModeOptions(IApplication app, IRuleContext context)
        {
            return app.appData.get("BackupRestoreDeploy.ConflictModeOptions") as IBizObjList;
        }
        
        public IBizObjList getLocalCompaniesForDataSync(IApplication app, IRuleContext context)
        {
            IResults rc = context.RuleGroup.execute(context, "getChildCompanies", ActiveCompanyId, true);
            return rc.CallResults as IBizObjList;
        }

        /// <summary>
        /// Setup scheduled jobs when the app is up and running
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        public void setupSiteSyncScheduler(IApplication app, IRuleContext context)
        {
            IResults rc = context.RuleGroup.execute(context, "getSiteSyncs");
            IBizObjList syncs = rc.CallResults as IBizObjList;
            if (syncs != null)
            {
                foreach (IBizObj sync in syncs)
                    setupSyncSchedule(sync);
            }
        }

        /// <summary>
        /// Setup sync schedule
        /// </summary>
        /// <param name="sync"></param>
        protected void setupSyncSchedule(IBizObj sync)
        {
            IScheduleManager scheduler = (IScheduleManager)Application.globalApp.appData["sysObjs-Scheduler"];
            if (scheduler != null)
            {
                // Get schedule frequency flag, of possible options                    
                string mode = (string)sync["syncMode"];
                string jobName = "sync" + sync["id"];

                // See if it is running - if so stop it
                IScheduledTask existingTask =  scheduler.getTask(jobName);
                if (existingTask != null)
                    scheduler.removeTask(jobName);

                // Recreate new schedule for this sync
                if (String.Compare("manual", mode, true) != 0)
                {
                    ICall call = new RuleMgrCall(jobName, "doDataSync", sync["id"]);
                    scheduler.createScheduledTask(jobName, mode, call);
                }
            }
        }
    }

    public class SyncStatusInfo
    {
        public DateTime TimeStarted;
        public DateTime TimeCompleted;

        public string SyncSiteUrl;

        public SyncStatusInfo(DateTime timeStarted, string syncSiteUrl)
        {
            TimeStarted = timeStarted;
            TimeCompleted = DateTime.MaxValue;
            SyncSiteUrl = syncSiteUrl;
        }

        public bool IsCompleted
        {
            get { return TimeCompleted != DateTime.MaxValue; }
        }
    }
}
