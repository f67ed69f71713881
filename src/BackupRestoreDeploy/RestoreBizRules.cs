/*
 * Restores a backed-up company from a zip archive. executeCompanyRestore opens the archive named
 * by the backup's filePath and passes the same open ZipFile to two rule steps through the
 * context's rule group, in a fixed order. The company step creates a new child company when the
 * target short name is not in use yet. It then copies that company's site page entries out of the
 * archive into the restored site folder. isWithinFolder decides which resolved paths may be
 * written.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Security;
using Alronia;
using Swaf.Container;
using System.Text.RegularExpressions;

namespace BackupRestoreDeploy
{
	public class RestoreBizRules : BaseBizRules
	{
		/// <summary>
		/// Executes the company restore for active company. This runs executeCompanyRestoreFromZip followed by executeLastSetRestoreFromZip
		/// </summary>
		public void executeCompanyRestore(IApplication app, IRuleContext context, IBizObj backup)
		{
			// This runs before the file check, so it happens even when the backup file is missing
			// and no restore step runs.
			BackupHelper.setInRestoreOperation(context);
			
			string strFilePath = backup["filePath"].ToString();
			// A missing file ends the call quietly, with no exception.
			if(File.Exists(strFilePath))
			{
				// The using block keeps one archive open across both rule calls and disposes it
				// after the second returns or either throws.
				using(ZipFile zipFile = new ZipFile(strFilePath))
				{
					context.RuleGroup.execute(context, "executeCompanyRestoreFromZip", backup, zipFile);
					context.RuleGroup.execute(context, "executeLastSetRestoreFromZip", backup, zipFile);
				}
			}
		}
		/// <see cref="executeCompanyRestore"/>
		public void executeLastSetRestoreFromZip(IApplication app, IRuleContext context, IBizObj backup, ZipFile zipFile)
		{ }
		/// <see cref="executeCompanyRestore"/>
		public void executeCompanyRestoreFromZip(IApplication app, IRuleContext context, IBizObj backup, ZipFile zipFile)
		{
			string baseDir = app.resMgr.resolve("$ConfigParam1$");
			if(baseDir.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			    baseDir = baseDir.Substring(7);
			// Only the first row of each list is used: the backed-up row names the archive folder
			// to read, the restore row is the target company.
			IBizObj backedUpCompRow = ((IBizObjList)backup["backupCompanies"])[0];
			IBizObj restoreCompRow = ((IBizObjList)backup["restoreCompanies"])[0];
			bool canOverrideExisting = string.Compare((string)backedUpCompRow["shortName"], (string)restoreCompRow["shortName"]) == 0;
			IResults results	= app.ruleMgr.execute("isShortNameUnique", restoreCompRow["shortName"].ToString());
			// A rule failure counts as "not unique", so no company is created in that case.
			bool isShortNameUnique = results.ExceptionInfo == null && (bool)results.CallResults;
			if(isShortNameUnique)
			{
				if(Cmn.IsFalse(ActiveCompany["limits.canCreateChildCompanies"]))
					throw new BackupRestoreDeployException("The company is not allowed to create new child companies");
				if(isShortNameUnique)
				{
					Swaf.BGuid.Guid rootCompanyId = (Swaf.BGuid.Guid)app.appData.get("userLoginOptions.rootCompanyId"); // Sets a root (master owner) company or web site as parent company.
					restoreCompRow["parentId"] = rootCompanyId; // Sets a root (master owner) company or web site as parent company.
					restoreCompRow["settings.sitePath"] = restoreCompRow["shortName"];
				}
				
			    // This creates the company. The row is then marked not new, and a fresh contact
			    // tied to the new company id is attached before updateCompany stores it.
			    results = app.ruleMgr.execute(context, "newCompanySignUp", restoreCompRow, null, null, true);
			    if(results.ExceptionInfo != null)
			        throw new BackupRestoreDeployException("error ecreating company on processNewSignup.", results.ExceptionInfo);
			    restoreCompRow.isNew = false;
			    restoreCompRow["contact.id"] = new Swaf.BGuid.Guid();
			    restoreCompRow["contact.companyId"] = restoreCompRow["id"];
			    IBizObj companyContactType = BaseBizRule.App.appData["contactOptions.types.(name:Company)"] as IBizObj;
			    restoreCompRow["contact.type.id"] = companyContactType["id"];
			    results = app.ruleMgr.execute(context, "updateCompany", restoreCompRow);
			    if(results.ExceptionInfo != null)
			        throw new BackupRestoreDeployException("error on updateCompany from processNewSignup.", results.ExceptionInfo);
			}
			if(BackupHelper.shouldPerform(backup, "includeSitePages", "excludeSitePages"))
			{
				// Matches entries such as "bu/oldco/pages/home.html" (either slash style): group 1
				// is "oldco", the company folder, and group 2 is "pages/home.html", the path
				// inside it.
				Regex re = new Regex(@"^bu[\\/]([^/\\]+)[/\\](.*)", RegexOptions.IgnoreCase);
				string pagesDir = Cmn.pathCombine(baseDir, (string)restoreCompRow["settings.sitePath"]);
				for (int i = 0; i < zipFile.Count; i++)
				{
					try
					{
						ZipEntry zipEntry = zipFile[i];
						string entryFileName = zipEntry.Name;
						Match match;
						// Skips directories, names outside the pattern, and folders of other
						// companies (case-sensitive compare with the backed-up short name).
						if(!zipEntry.IsFile
						   || !(match = re.Match(entryFileName)).Success
						   || match.Groups[1].Value.CompareTo((string)backedUpCompRow["shortName"])!=0)
							continue;
						string subPath = Cmn.pathCombine(pagesDir, match.Groups[2].Value);
						// Skips any entry whose combined path resolves outside pagesDir, such as
						// one containing "..".
						if(!isWithinFolder(pagesDir, subPath))
							continue;
						FileInfo fi = new FileInfo(subPath);
						Directory.CreateDirectory(fi.DirectoryName);
						// File.Create overwrites an existing page, and the bytes are copied one at
						// a time until ReadByte returns -1.
						using(Stream inStream = zipFile.GetInputStream(i))
						using(FileStream out1 = File.Create(subPath))
						{
							int character;
							while((character = inStream.ReadByte())!=-1)
								out1.WriteByte((byte)character);
						}
					}
					catch (Exception)
					{
					}
				}
			}
			// Leaves isNew true only when this call created the company.
			restoreCompRow.isNew = isShortNameUnique;
		}

		/// <summary>
		/// Both paths are made absolute, and the folder gets a trailing separator so "/web/abc"
		/// does not count as containing "/web/abcd/x". An empty folder means the current directory,
		/// and the prefix test ignores case.
		/// </summary>
		private static bool isWithinFolder(string folder, string path)
		{
			string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			if(!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				fullFolder += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}
	}
}
