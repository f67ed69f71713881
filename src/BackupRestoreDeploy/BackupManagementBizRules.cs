using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Swaf;
using Swaf.BizObj;
using Swaf.BizObj.basic;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Alronia;

namespace BackupRestoreDeploy
{
	public class BackupManagementBizRules : BaseBizRules 
	{
		public static string DeploymentInfoFileName = "DeploymentInfo.xml";

		/// <summary>
		/// Returns the bizobj available backups.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public IBizObjList getCompanyBackups (IApplication app, IRuleContext context)
		{
			// Each zip file in the active company's backup folder becomes one entry; the id is the
			// bare file name, which the other rules combine with the same folder again.
			IBizObjList backups = app.bizObjMgr.createList("CompanyBackup");
			string baseStorePath = app.resMgr.resolve(Cmn.pathCombine(
				app.resMgr.getMacro("BaseBackupStore"),
				(string)ActiveCompany["shortName"]));

			DirectoryInfo dirInfo = new DirectoryInfo(baseStorePath);
			// Create is a no-op when the folder exists and lets a company with no backups get an
			// empty list instead of an exception.
			dirInfo.Create();
			FileInfo[] foundFiles = dirInfo.GetFiles("*.zip");
			foreach (FileInfo  file in foundFiles)
			{
				IBizObj newBackup = backups.insertNew();
				newBackup["id"] = file.Name;
				newBackup["dateCreated"] = file.CreationTimeUtc;

			}
			// The returned list is keyed and ordered by dateCreated, taken from the file's
			// creation time.
			
			return new IndexedFullBizObjList(backups, "dateCreated", null);
		}
		/// <summary>
		/// Populates a bizObj with the deployment file that describes the backup.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public IBizObj getCompanyBackupDetails (IApplication app, IRuleContext context, string backupId)
		{
			IBizObj retVal = null;;
			string baseStorePath = app.resMgr.resolve(Cmn.pathCombine(
				app.resMgr.getMacro("BaseBackupStore"),
				(string)ActiveCompany["shortName"]));
			string backupFile = Cmn.pathCombine(baseStorePath, backupId);
			// The id comes from the caller, so a value like "..\\other\\x.zip" could reach another
			// company's folder; the check keeps reads inside this company's store, and null is
			// returned when it fails or the file is gone.
			if (isInsideFolder(baseStorePath, backupFile) && File.Exists(backupFile))
			{
				using (ZipFile zipFile = new ZipFile(backupFile))
				{
					ZipEntry deploymentStruct = zipFile.GetEntry(DeploymentInfoFileName);
					using (TextReader sr = new StreamReader(zipFile.GetInputStream(deploymentStruct)))
					{
						// The deployment Xml holds a single Deployment element, so the first item
						// of the parsed list is the backup description.
						retVal = app.bizObjMgr.createSource(SourceType.XmlSource, sr.ReadToEnd()).getList("Deployment", "")[0];
						// add the origional backup company info to determine if this is an import or overwrite
						retVal["origionalBackupCompanies"] = ((IBizObjList)retVal["backupCompanies"]).Clone();

					}
				}
			}
			return retVal;
		}
	
		/// <summary>
		/// Deletes the company backup.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <param name="backupId">The backup id.</param>
		public void deleteCompanyBackup (IApplication app, IRuleContext context, string backupId)
		{
			string baseStorePath = app.resMgr.resolve(Cmn.pathCombine(
				app.resMgr.getMacro("BaseBackupStore"),
				(string)ActiveCompany["shortName"]));

			string backupFile = Cmn.pathCombine(baseStorePath, backupId);
			// The same containment check guards the delete, so an id can only name a file under
			// the company's own folder.
			if (isInsideFolder(baseStorePath, backupFile))
				File.Delete(backupFile);
		}

		private static bool isInsideFolder(string baseFolder, string filePath)
		{
			// The base gets exactly one trailing separator so that a sibling such as "acme2" does
			// not pass as inside "acme"; the comparison ignores case to match Windows paths.
			string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Deploys (restores) a backup to this server, for the specified company.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <param name="backup">The backup.</param>
		public void restoreCompanyBackup (IApplication app, IRuleContext context, IBizObj backup)
		{
			string baseStorePath = app.resMgr.resolve(Cmn.pathCombine(
				app.resMgr.getMacro("BaseBackupStore"),
				(string)ActiveCompany["shortName"]));
			string backupFile = Cmn.pathCombine(baseStorePath, (string)backup["id"]);
			if (!isInsideFolder(baseStorePath, backupFile))
				throw new ArgumentException("The backup id does not name a backup of the active company.");
			
			// set the default ids
			// if the backup was empty (did not include any company ids it will assume a new import
			// check for that an set to the restoreCompanies id list (which will be overriden without this)
			IBizObjList backupCompanies =  (IBizObjList)backup["backupCompanies"];
			// A Guid.Empty id in the first backup company is treated the same as an empty or null
			// list.
			if (backupCompanies == null || backupCompanies.numElements == 0 || 
				((IComparable)backupCompanies[0]["id"]).CompareTo(Guid.Empty) == 0 )
				backup["backupCompanies"] = backup["restoreCompanies"];
		
        // The restore rule reads the archive from filePath, which holds the checked path and not
        // the raw id.
        backup ["filePath"] = backupFile;

        IResults results = context.RuleGroup.execute (context, "executeCompanyRestore", new object [] {backup});
		}

		/// <summary>
		/// Creates a company backup.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <param name="backup">The backup.</param>
		/// <returns></returns>
		public IBizObj createCompanyBackup (IApplication app, IRuleContext context, IBizObj backup)
		{
			DateTime now = DateTime.Now;
			DateTime utcNow = now.ToUniversalTime();
			// The name has a UTC time prefix plus a new Guid, so two backups made in the same
			// minute still differ; "yyMdhm" has no zero padding, so the prefix length varies and
			// does not sort by time.
			string fileName = utcNow.ToString("yyMdhm.") + Guid.NewGuid().ToString() + ".zip";
			
			backup["id"] = fileName;
			backup["dateCreated"] = utcNow;
			
			string baseStorePath = app.resMgr.resolve(Cmn.pathCombine(
				app.resMgr.getMacro("BaseBackupStore"),
				(string)ActiveCompany["shortName"]));
      // Creating the folder must come before File.Create, which fails when the folder is missing.
      Directory.CreateDirectory (baseStorePath);
			
			string backupArchive = Cmn.pathCombine(baseStorePath, fileName);
			
			IBizObjList backupCompanies = (IBizObjList)backup["backupCompanies"];

			// if the backup companies is emtpty, include the active company
			if (backupCompanies.numElements == 0)
				backupCompanies.Add(ActiveCompany);
			
			IResults results = null;
			// Both streams are disposed before the archive is opened again, so the zip central
			// directory is written and ZipFile can read its entry count.
			using (FileStream fs = File.Create(backupArchive))
			{
				using (ZipOutputStream zOut = new ZipOutputStream(fs))
				{
					results = context.RuleGroup.execute (context, "executeCompanyBackup", new object[] {backup, zOut});
				}
			}				
			ZipFile file = new ZipFile(backupArchive);
			// The count includes the DeploymentInfo.xml entry as well as the page files.
			backup["filesInBackup"] = Convert.ToInt32(file.Count);
			file.Close();
			
			return backup;
		}

        /// <summary>
        /// Returns the name of the module to be  displayed for the selected  
        /// option in the backup and restore UI
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="context">The context.</param>
        /// <param name="bizObj">The bizObj.</param>
        /// <param name="editPriv">The edit priv.</param>
        /// <param name="parentBPIds">Shouldn't be used -  it  is  a helper string for any  dependencies</param>
        /// <param name="pageName">Shouldn't be used -  it  is  the name of the aspx  page displaying the module</param>
        /// <returns></returns>
        public string getBackupRestoreDeploymentOtionDisplay(IApplication app, IRuleContext context, IBizObj bizObj, Privileges editPriv, string parentBPIds, string pageName)
        {
            return "BackupRestoreDeploy.Gui.AspNet.BaseDeploymentOptions";
        }
		/// <summary>
		/// Inject into the standard delete flow to remove the backups of the deleted company.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <param name="returnValue">The return value.</param>
		/// <param name="inputParams">The input params.</param>
		public void postExtendBackupDeleteCompany (IApplication app, IRuleContext context, Object returnValue, Object[] inputParams)
		{
			// This uses the context's deleted company and not ActiveCompany, and removes that
			// company's whole backup folder with everything in it.
			string deleteShortName = (string) context["deleteCompany.shortName"];
			string backupFile = app.resMgr.resolve(
        Cmn.pathCombine("$BaseBackupStore$", deleteShortName));
			

			if (!Cmn.IsEmpty(deleteShortName) && Directory.Exists(backupFile))
				Directory.Delete(backupFile, true);
		}
	}
}
