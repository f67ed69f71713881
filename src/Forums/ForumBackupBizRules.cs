/*
 * Adds forum content to company backups. When the settings ask for a full backup or a forum
 * backup, the backup hook runs the article backup rule twice into the same zip stream. The first
 * run covers Forum articles and the second covers DeletedForum articles, both limited to
 * company-only types and an optional since date. A template hook appends the forum options
 * template to any template list that was already produced.
 */
using System;
using System.Text;
using Swaf;
using Swaf.BGuid;
using Swaf.Xml;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using ICSharpCode.SharpZipLib.Zip;

namespace Forums {
	public class ForumBackupBizRules : Alronia.BaseBizRules {
		public void postExtendForumsexecuteCompanyBackup(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			try {
				INameAddressSupport backupSettings = inputParams[2] as INameAddressSupport;
				ZipOutputStream zipOutStrm = inputParams[3] as ZipOutputStream;

				// fullCompanyBackup is cast directly, so it must be present as a bool;
				// backupCompanyForums goes through Cmn.IsTrue instead.
				if ((bool)(backupSettings.get("fullCompanyBackup")) || Cmn.IsTrue(backupSettings.get("backupCompanyForums"))) {
					Articles.ArticleAdminBizRules.BackupArticleTypes artTypes = Articles.ArticleAdminBizRules.BackupArticleTypes.cmpOnly;

					bool hasBkupSince = backupSettings.get("backupSince") != null;
					// Without backupSince, DateTime.MinValue, the earliest value a DateTime can
					// hold, is sent as the since date.
					DateTime lastBackupDate = DateTime.MinValue;

					if (hasBkupSince)
						lastBackupDate = (DateTime)backupSettings.get("backupSince");

					IResults rslts = app.ruleMgr.execute(context, "backupCompanyArticles", "Forum", artTypes, lastBackupDate, backupSettings.get("backupCompanies") as IBizObjList, zipOutStrm);
					rslts = app.ruleMgr.execute(context, "backupCompanyArticles", "DeletedForum", artTypes, lastBackupDate, backupSettings.get("backupCompanies") as IBizObjList, zipOutStrm);
				}
			} catch (Exception ex) {
				throw new BaseException("error executing postExtendProductCreateDeployment.", ex);
			}
		}

		public void postExtendForumsexecuteCompanyRestore(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			try {
			} catch (Exception ex) {
				throw new BaseException("error executing postExtendProductCreateDeployment.", ex);
			}
		}

		public object getForumBackupRestoreTemplate(IApplication app, IRuleContext context, object resultValue, object[] inputParams) {
			string myTmplt = "Forums.Gui.AspNet.BaseDeploymentOptions";

			// An empty prior result yields just this template; otherwise this template is appended
			// after a comma, so "A.Options" becomes
			// "A.Options,Forums.Gui.AspNet.BaseDeploymentOptions".
			if (resultValue != null)
				return resultValue.ToString().Length == 0 ? myTmplt : new StringBuilder(50).Append(resultValue.ToString()).Append(",").Append(myTmplt).ToString();
			return myTmplt;
		}
	}
}
