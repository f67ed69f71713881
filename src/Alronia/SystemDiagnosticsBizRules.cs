/*
 * Builds downloadable zip archives in a file-system cache folder: one holds the current log files,
 * the other a fresh backup of the active company's SQL Server database. Both methods look up the
 * cache's base folder through the getFileSysCacheDetailsFromName rule and create a subfolder named
 * by parentName. They stream file contents into a ZipOutputStream through a 4096-byte buffer and
 * return the zip's full path. The using blocks close the zip stream, which writes the archive's
 * end, before the path is returned.
 */
using System;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf;
using System.Security.Cryptography;
using System.IO;
using System.Web;
using System.Net.Mail;

//SharpZipLib
using ICSharpCode.SharpZipLib.Zip;

namespace Alronia {
    public class SystemDiagnosticsBizRules : BaseBizRules {

        public string generateZipFileFromCurrentLogs(IApplication app, IRuleContext context, string cacheName, string parentName)
        {
            DateTime now = DateTime.UtcNow;
            string downloadFilePath = null;

            IResults results = context.RuleGroup.execute(context, "getFileSysCacheDetailsFromName", cacheName, true);
            // If the rule's result is not an IBizObj, this is null and the indexer on the next
            // line throws NullReferenceException.
            IBizObj fileSysCacheDetails = results.CallResults as IBizObj;

            downloadFilePath = Cmn.pathCombine(fileSysCacheDetails["baseLocation"] as string, parentName);
            Directory.CreateDirectory(downloadFilePath);
            // The name carries the UTC time to the second (yyyyMMdd_HHmmss), so two calls within
            // one second target the same file, and File.Create overwrites it.
            downloadFilePath = Cmn.pathCombine(downloadFilePath, "Logs_" + now.ToString("yyyyMMdd_HHmmss") + ".zip");

            using (FileStream zipFileToCreate = System.IO.File.Create(downloadFilePath))
            using (ZipOutputStream zipOutStream = new ZipOutputStream(zipFileToCreate)) {
                byte[] readBuffer = new byte[4096];

                string logsDirPath = app.resMgr.resolve(@"$BaseAppData$\Logs");
                // Only logInfo*.txt files in the resolved Logs folder are taken, each as a flat
                // entry named by its file name; with no matches the zip is valid but empty.
                string[] currentLogFiles = Directory.GetFiles(logsDirPath, "logInfo*.txt");
                foreach (string logFilePath in currentLogFiles) {
                    FileInfo fileInfo = new FileInfo(logFilePath);
                    ZipEntry entry = new ZipEntry(fileInfo.Name);
                    // The entry time is the file's creation time, not its last write time.
                    entry.DateTime = fileInfo.CreationTimeUtc;
                    
                    zipOutStream.PutNextEntry(entry);
                    using (Stream inputStream = fileInfo.OpenRead()) {
                        int sourceBytes;
                        // Read returns 0 at end of file, which ends the copy; a log is never held
                        // in memory whole.
                        while ((sourceBytes = inputStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                            zipOutStream.Write(readBuffer, 0, sourceBytes);
                    }
                }
            }

            return downloadFilePath;
        }

        public string generateZipFileFromDatabaseBackup(IApplication app, IRuleContext context, string cacheName, string parentName)
        {
            DateTime now = DateTime.UtcNow;
            string downloadFilePath = null;

            IResults results = context.RuleGroup.execute(context, "getFileSysCacheDetailsFromName", cacheName, true);
            IBizObj fileSysCacheDetails = results.CallResults as IBizObj;

            downloadFilePath = Cmn.pathCombine(fileSysCacheDetails["baseLocation"] as string, parentName);
            Directory.CreateDirectory(downloadFilePath);

            IBizObj sqlCredInfo = app.bizObjMgr.create("SqlServerDbInfo");
            string dbName = app.resMgr.resolve(@"$ActiveCompanyDbName$");
            // The .bak goes into the same cache subfolder, named after the database, e.g. database
            // Main gives Main.bak.
            string backupLoc = Cmn.pathCombine(downloadFilePath, dbName + ".bak");
            sqlCredInfo.put("dbName", dbName);
            sqlCredInfo.put("backupLocation", backupLoc);
            results = context.RuleGroup.execute(context, "backupSqlServerDb", sqlCredInfo);
            // If backupSqlServerDb did not write the file, OpenRead below throws
            // FileNotFoundException.
            FileInfo fileInfo = new FileInfo(backupLoc);

            // D and B are not DateTime format specifiers, so they pass through as literal text,
            // giving DB_ plus the UTC timestamp.
            downloadFilePath = Cmn.pathCombine(downloadFilePath, now.ToString("DB_yyyyMMdd_HHmmss") + ".zip");

            using (FileStream zipFileToCreate = System.IO.File.Create(downloadFilePath))
            using (ZipOutputStream zipOutStream = new ZipOutputStream(zipFileToCreate)) {
                byte[] readBuffer = new byte[4096];

                ZipEntry entry = new ZipEntry(fileInfo.Name);
                entry.DateTime = fileInfo.CreationTimeUtc;

                zipOutStream.PutNextEntry(entry);
                using (Stream inputStream = fileInfo.OpenRead()) {
                    int sourceBytes;
                    while ((sourceBytes = inputStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                        zipOutStream.Write(readBuffer, 0, sourceBytes);
                }
            }

            // The delete runs after the zip is closed, leaving only the zip in the folder; an
            // exception while zipping skips it and the .bak stays.
            fileInfo.Delete();
            return downloadFilePath;
        }
    }
}
