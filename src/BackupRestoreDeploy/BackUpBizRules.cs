using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;


namespace BackupRestoreDeploy
{
  	/// <summary>
	/// Underlying business rules.
	/// </summary>
	public class BackUpBizRules : BaseBizRules 
	{
		#region Memberes
		private static string[] s_systemDirs = new string[] {"App_ThemeMasters", "App_Themes",
			"BaseCode", "bin", "configFiles", "ckeditor", "GenBin", 
			"js", "PeltarenStyles", "obj","Properties", "styles", "SyntaxHighlighter", "jquery.mbContainerPlus.2.0"};
		private static string[] s_pageOnlyFileFilters = new string[] { "*.aspx", "*.cs", "*.inc", "*.htm", "*.html", "*.inc", "*.txt", "*.ascx" };
		#endregion

		/// <summary>
		/// Executes the create deployment by adding all of the 'pages' to the stream.
		/// </summary>
		/// <param name="app">The app.</param>
		/// <param name="context">The context.</param>
		/// <param name="dInfo">The dInfo.</param>
		/// <param name="zOut">The z out.</param>
		public void executeCompanyBackup (IApplication app, IRuleContext context, IBizObj dInfo, ZipOutputStream zOut)
		{
			try
			{
				// set the scope to backup, so that any overrided of non-scope bizrules can  provide the proper  backup  source
				// e.g. by default is  SqlBackRestoreConfigBizRules, the override cares, but can't  know  unles there is  some state
				app.sessionData ["InBackup"] = true;
				Debug.Assert(zOut != null && dInfo != null);
				// option to zip from file system, which is likely the most efficient
				string configParam = app.resMgr.resolve("$ConfigParam1$");
				string compressComment = dInfo["comments"].ToString();
				string rawHostName = "";
				// DeploymentInfo.xml is always the first entry, and getCompanyBackupDetails reads
				// it back by this name.
				zOut.PutNextEntry(new ZipEntry(BackupManagementBizRules.DeploymentInfoFileName));
				// The writer is flushed but not disposed, because disposing it would close zOut
				// before the page entries are written.
				TextWriter sw = new StreamWriter(zOut);
				sw.Write(dInfo.Xml);
				sw.Flush();
				context["zipWriter"] = sw;
				
				if (configParam.StartsWith("file://"))
					configParam = configParam.Substring(7);
				// When backupSince is set, only files written at or after that time are added;
				// DateTime.MinValue means no date filter.
				bool isIncremental = dInfo["backupSince"] != null;
				DateTime lastBackupDt = DateTime.MinValue;
				if (isIncremental)
					lastBackupDt = (DateTime)dInfo["backupSince"];
				// iterate over each company
				foreach (IBizObj company in dInfo["backupCompanies"] as IBizObjList)
				{
					rawHostName = company["shortName"].ToString();
					string folderName = app.resMgr.getMacro("BackupRestoreFileStore");

					// $BackupRestoreFileStore$/<shortName>
					folderName = Cmn.pathCombine(folderName, rawHostName);
					// $ConfigParam1$\$BackupRestoreFileStore$\<shortName>
					folderName = Cmn.pathCombine(configParam, folderName);
					
					// The zip has one archive comment, so each pass over a company sets the same
					// value again.
					zOut.SetComment(compressComment);


					// add the folder to the stream
					if (BackupHelper.shouldPerform(dInfo, "includeSitePages", "excludeSitePages"))
					{
						List<string> excludedDirs = new  List<string>();
						excludedDirs.AddRange(s_systemDirs);

						// The site folders of child companies are excluded so a parent backup does
						// not also take in its children's pages.
						IBizObjList siteCompanies = app.ruleMgr.execute(context, "getChildCompanies", company["id"], false).CallResults as IBizObjList;
						foreach(IBizObj siteCompany in siteCompanies)
						{
							if (!Cmn.IsEmpty(siteCompany["settings.sitePath"]))
							{
								excludedDirs.Add((string)siteCompany["settings.sitePath"]);
							}
						}
						// A company with a parent keeps its pages in a subfolder named by its
						// shortName; a top company uses the config root itself.
						string rootDir = company["parentId"] != null?
							Cmn.pathCombine(configParam, rawHostName) : 
							configParam;

					
						processDirsAndFiles(zOut,rootDir, "", s_pageOnlyFileFilters, rawHostName, true, excludedDirs, lastBackupDt);

					}
				}
		
			}
			catch(Exception ex)
			{
				throw new BackupRestoreDeployException("error executing createDeployment.", ex);
			}
		}
		
		/// <summary>
		/// Helper method to recurse add directories/files to the zip strea,.
		/// </summary>
		/// <param name="zOut">The z out.</param>
		/// <param name="curDir">The cur dir.</param>
		/// <param name="excludedDirs">The excluded dirs.</param>
		protected  void processDirsAndFiles (ZipOutputStream zOut, string rootDir, string curDir, string[] filters, string shortName, bool includeChildDirs, List<string> excludedDirs, DateTime dateSince)
		{
			try
			{
				string curDirFull = Cmn.pathCombine(rootDir, curDir);
				// files
				if (filters == null)
				{
					string[] filesInDir = Directory.GetFiles(curDirFull);
					for (int i = 0; i < filesInDir.Length; i++)
					{
			
						// skip any system files
						FileAttributes fileAttrs = File.GetAttributes(filesInDir[i]);
						bool isSystemFile =
							((fileAttrs & FileAttributes.System) == FileAttributes.System ||
							(fileAttrs & FileAttributes.Hidden) == FileAttributes.Hidden);
						if (!isSystemFile && !filesInDir[i].EndsWith(".scc", StringComparison.OrdinalIgnoreCase))
						{
							string entryName = Cmn.pathCombine(curDir, filesInDir[i].Substring(filesInDir[i].LastIndexOf(Path.DirectorySeparatorChar) + 1));
							zipOutHelper(zOut,filesInDir[i],entryName, shortName);
						}
					}
				}
				else
				{
					for (int i = 0; i < filters.Length; i++)
					{
						string[] filesInDir = Directory.GetFiles(curDirFull, filters[i]);
						for(int j = 0; j < filesInDir.Length; j++)
						{
							// The date is compared with the UTC write time, while dateCreated is
							// stored in UTC, so the two values line up.
							if (dateSince == DateTime.MinValue || File.GetLastWriteTimeUtc(filesInDir[j]) >= dateSince)
							{
								string entryName = Cmn.pathCombine(curDir, filesInDir[j].Substring(filesInDir[j].LastIndexOf(Path.DirectorySeparatorChar) + 1));
								zipOutHelper(zOut, filesInDir[j],entryName, shortName);
							}
						}
					}
				}
				if (includeChildDirs)
				{
					// iterate over the child directories
					string[] directories = Directory.GetDirectories(curDirFull);
					for (int i = 0; i < directories.Length; i++)
					{
						string dirName = directories[i];
						// skip any system files
						FileAttributes dirAttrs = File.GetAttributes(dirName);
						bool isSystemFile =
							((dirAttrs & FileAttributes.System) == FileAttributes.System ||
							(dirAttrs & FileAttributes.Hidden) == FileAttributes.Hidden);
						if (!isSystemFile)
						{
							DirectoryInfo subDirInfo = new DirectoryInfo(dirName);
							// Exclusion is by folder name and applies only at the root level:
							// recursive calls pass null, so a nested folder named "bin" is still
							// included.
							if (excludedDirs == null || !excludedDirs.Contains(subDirInfo.Name))
								processDirsAndFiles(zOut, rootDir, dirName.Substring(rootDir.Length), filters, shortName, includeChildDirs, null, dateSince);
						}
					}
				}
			}
			catch(Exception ex)
			{
				throw new BackupRestoreDeployException("error executing processDirsAndFiles.", ex);
			}
		}


		/// <summary>
		/// Helper method to execute the out for/out and attach the input stream to the passed-in out stream
		/// </summary>
		/// <param name="zOut">The ZipOutputStream.</param>
		/// <param name="filePath">The file path.</param>
		/// <param name="entryName">The relative path and file name that  will comprise the zip file.</param>
		protected void zipOutHelper(ZipOutputStream zOut, string filePath, string entryName, string shortName)
		{
			try
			{
				if (File.Exists(filePath))
				{
					// point in folder heirarchy which distinguishes company database backup files from zip files
					string mappedEntryName = shortName != null ? Cmn.pathCombine("bu", shortName, entryName) : Cmn.pathCombine("bu", entryName);
					zOut.PutNextEntry(new ZipEntry(mappedEntryName));
					using (FileStream fs = File.OpenRead(filePath))
					{
						int byteRead;
						// The file is copied one byte at a time; a buffered copy would give the
						// same result with fewer calls.
						while ((byteRead = fs.ReadByte()) != -1)
						{
							zOut.WriteByte((byte)byteRead);
						}
					}
					
				}
			}
			catch(Exception ex)
			{
				throw new BackupRestoreDeployException("error executing zipOutHelper.", ex);
			}
		} 
		
	}
}
