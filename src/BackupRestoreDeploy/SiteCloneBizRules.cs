/*
 * Clones an existing company as a new child company by backing it up in full and restoring that
 * backup under new names. The source is fetched with getCompany, backed up with
 * createCompanyBackup, then one restore entry is filled with source settings and limits plus the
 * new names and domains before restoreCompanyBackup runs.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Alronia;

namespace BackupRestoreDeploy
{
    public class SiteCloneBizRules : BaseBizRules
    {
        public void cloneSubSite(IApplication app, IRuleContext context, IBizObj cloneInfo)
        {
            // The active company's limit is checked before any backup work starts.
            if (Cmn.IsFalse(ActiveCompany["limits.canCreateChildCompanies"])) throw new BackupRestoreDeployException("The company is not allowed to create new child companies");

            IBizObj fromCompany = context.RuleGroup.execute(context, "getCompany", cloneInfo["companyId"]).CallResults as IBizObj;

            IBizObj backupCompany = app.bizObjMgr.create("CompanyBackup");
            (backupCompany["backupCompanies"] as IBizObjList).Add(fromCompany);
            backupCompany["fullCompanyBackup"] = true;

            backupCompany = context.RuleGroup.execute(context, "createCompanyBackup", backupCompany).CallResults as IBizObj;

            // A null backup result ends the clone silently, with no restore and no error.
            if (backupCompany != null)
            {
                IBizObj restoreCompany = (backupCompany["restoreCompanies"] as IBizObjList).insertNew();
                restoreCompany["id"] = new Guid();
                restoreCompany["shortName"] = cloneInfo["newCompanyShortName"];
                restoreCompany["name"] = cloneInfo["newCompanyName"];
                restoreCompany["settings"] = fromCompany["settings"];
                restoreCompany["limits"] = fromCompany["limits"];
                // Set after settings is assigned, so the new domain names are not replaced by the
                // source's.
                restoreCompany["settings.domainNames"] = cloneInfo["newCompanyDomainNames"];
                context.RuleGroup.execute(context, "restoreCompanyBackup", backupCompany);
            }
        }
    }
}
