/*
 * Manages a company's file storage on disk and in data records. Cache records go through appData
 * requests stamped with the active company id. Directories and files live under a per-company
 * folder resolved from "$BaseFileSysStore$", or from "$BaseBackupStore$" for the "_sitebackups"
 * cache. Callers name a location by cache name plus a colon-separated relative key; colons become
 * directory separators, and checkInCompanyStore throws when the resulting path lands outside the
 * company folder. Chunked uploads write their parts into a ".temp" file and count finished parts
 * in a ".uploadInfo" file under one static lock, then swap the temp file into place when the count
 * reaches the total.
 */
using System;
using System.IO;
using System.Threading;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Resource;

namespace Alronia
{
    public class FileSysBizRules : BaseBizRules
    {
        /// <summary>
        /// Returns the active company's caches; the "as" cast yields null when the request returns
        /// anything other than a list.
        /// </summary>
        public IBizObjList getFileSysCaches(IApplication app, IRuleContext context)
        {
            FlexiMap fmInParams = new FlexiMap();
            fmInParams.put("companyId", BaseBizRules.ActiveCompanyId);
            return app.appData.get("DA.FileSys.GetCompanyCaches", fmInParams) as IBizObjList;
        }

        /// <summary>
        /// Looks up a cache by name within the active company. When none exists and
        /// createIfNotFound is set, a new FileSysCache with a fresh id is built and saved;
        /// otherwise a missing cache returns null. Any cache that is returned gets baseLocation
        /// filled in.
        /// </summary>
        public IBizObj getFileSysCacheDetailsFromName(IApplication app, IRuleContext context, string cacheName, bool createIfNotFound)
        {
            FlexiMap fmInParams = new FlexiMap();
            fmInParams.put("name", cacheName);
            fmInParams.put("companyId", BaseBizRules.ActiveCompanyId);
            IBizObj outParams = app.appData.get("DA.FileSys.GeCacheDetailsFromName", fmInParams) as IBizObj;

            if (outParams == null && createIfNotFound)
            {
                outParams = app.bizObjMgr.create("FileSysCache");
                outParams.put("name", cacheName);
                outParams.put("id", new Swaf.BGuid.Guid());
                outParams.put("companyId", BaseBizRules.ActiveCompanyId);

                // Saving goes through the rule group's "updateFileSysCache" rule, which restamps
                // companyId and picks the add or update request by isNew.
                context.RuleGroup.execute("updateFileSysCache", outParams);
            }

            // baseLocation is derived on every call rather than read from the record: with
            // shortName "abc" and cacheName "docs", it is the resolved form of
            // "$BaseFileSysStore$" combined with "abc" and "docs".
            if (outParams != null)
                outParams.put("baseLocation", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, cacheName)));

            return outParams;
        }

        /// <summary>
        /// companyId is overwritten with the active company before saving, so whatever the caller
        /// put there is ignored; isNew alone decides between the add and update requests.
        /// </summary>
        public void updateFileSysCache(IApplication app, IRuleContext context, IBizObj cacheInfo)
        {
            cacheInfo.put("companyId", BaseBizRules.ActiveCompanyId);

            if (cacheInfo.isNew)
                app.appData.put("DA.FileSys.AddCache", cacheInfo);
            else
                app.appData.put("DA.FileSys.UpdateCache", cacheInfo);
        }

        /// <summary>
        /// Only the cache record is removed; this rule leaves the cache's folder and files on disk
        /// in place.
        /// </summary>
        public void deleteFileSysCache(IApplication app, IRuleContext context, string cacheName)
        {
            // Remove the row.
            FlexiMap inParams = new FlexiMap();
            inParams.put("cacheName", cacheName);
            inParams.put("companyId", BaseBizRules.ActiveCompanyId);
            app.appData.put("DA.FileSys.DeleteCache", inParams);
        }
    
        public IBizObjList getFileSysCacheAppFunctions(IApplication app, IRuleContext context, string specifierId)
        {
            try
            {
                FlexiMap inParams = new FlexiMap();
                // A null specifierId falls back to "FileSysCacheAppFunctions"; any failure in the
                // block is rethrown as BaseException with the original as the inner exception.
                if (specifierId == null)
                    specifierId = "FileSysCacheAppFunctions";
                inParams.put("specifierId", specifierId);

                inParams.put("companyId", BaseBizRules.ActiveCompanyId);
                return (IBizObjList)app.appData.get("DA.FileSys.GetFileSysCacheAppFunctions", inParams);
            }
            catch (Exception ex)
            {
                throw new BaseException("Error executing getArticleGroupAppFunctions bizRule.", ex);
            }
        }

        /// <summary>
        /// Returns an empty list when info is null. Otherwise the cache's root folder is created if
        /// missing, a "- root -" entry with the root's file count is added first, and every
        /// subdirectory follows in depth-first order.
        /// </summary>
        public IBizObjList getFileSysDirectories(IApplication app, IRuleContext context, IBizObj info)
        {
            IBizObjList outParams = app.bizObjMgr.createList("FileSysDirectory");

            if (info != null)
            {
                // The path is checked against the company folder before CreateDirectory can create
                // anything.
                string fullPath = checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, info.get("cacheName") as string)));
                var rootDir = System.IO.Directory.CreateDirectory(fullPath);
                // The root's FullName is used from here on so that its length matches the prefix
                // of the FullName values of the child DirectoryInfo objects; getChildDirectories
                // cuts that many characters off each child path to get its relative key.
                fullPath = rootDir.FullName;

                IBizObj newBizObj;
                newBizObj = outParams.insertNew();
                // The root entry gets no keyName, parentName or depth.
                newBizObj.put("name", "- root -");
                newBizObj.put("cacheName", info.get("cacheName"));
                newBizObj.put("fileCount", rootDir.GetFiles().Length);

                // Start function to recursively read the directories of the content folder..
                getChildDirectories(fullPath, outParams, fullPath.Length, info.get("cacheName") as string, 0);
            }

            return outParams;
        }

        /// <summary>
        /// Always returns null; nothing is read.
        /// </summary>
        public IBizObj getFileSysDirectoryDetails(IApplication app, IRuleContext context, IBizObj info)
        {
            return null;
        }

        /// <summary>
        /// keyName gives the directory's current location, and parentName plus name give its wanted
        /// location, all colon-separated and relative to the cache. A new entry creates the
        /// directory at the wanted location and throws if one already exists. An existing entry is
        /// moved or renamed from the old location, and nothing happens when the old directory is
        /// missing.
        /// </summary>
        public void updateFileSysDirectory(IApplication app, IRuleContext context, IBizObj dirInfo)
        {
            var oldResolvedLocation = app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, dirInfo.get("cacheName") as string, ((string)dirInfo.get("keyName")).Replace(':', Path.DirectorySeparatorChar)));
            var newResolvedLocation = app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, dirInfo.get("cacheName") as string, ((string)dirInfo.get("parentName")).Replace(':', Path.DirectorySeparatorChar), dirInfo.get("name") as string));
            checkInCompanyStore(app, "$BaseFileSysStore$", newResolvedLocation);
            // The old location only matters for existing entries, so it is checked only then; both
            // checks run before any change on disk.
            if (!dirInfo.isNew)
                checkInCompanyStore(app, "$BaseFileSysStore$", oldResolvedLocation);

            if (dirInfo.isNew)
            {
                var newDirInfo = new System.IO.DirectoryInfo(newResolvedLocation);

                if (!newDirInfo.Exists)
                    newDirInfo.Create();
                else
                    throw new BaseException("Directory already exists");
            }
            else
            {
                var origDirInfo = new System.IO.DirectoryInfo(oldResolvedLocation);
                if (origDirInfo.Exists)
                    origDirInfo.MoveTo(newResolvedLocation);
            }
        }

        public void deleteFileSysDirectory(IApplication app, IRuleContext context, IBizObj info)
        {
            var dirInfo = new System.IO.DirectoryInfo(checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, info.get("cacheName") as string, info.get("keyName").ToString().Replace(':', Path.DirectorySeparatorChar)))));
            // DirectoryInfo.Delete without the recursive flag throws when the directory still
            // holds files or subdirectories, so only empty directories can be removed here.
            dirInfo.Delete();
        }

        /// <summary>
        /// Both paths are made absolute, stripped of trailing separators and given exactly one,
        /// then compared case-insensitively by prefix. The added separator keeps a sibling from
        /// passing: with company folder ".../abc/", a target ".../abcd/x/" fails, while ".../abc"
        /// itself and ".../abc/x" pass. The caller's unnormalised fullPath is returned so the check
        /// can be used inline.
        /// </summary>
        private string checkInCompanyStore(IApplication app, string store, string fullPath)
        {
            string basePath = Path.GetFullPath(app.resMgr.resolve(Cmn.pathCombine(store, ActiveCompany.get("shortName") as string)))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new BaseException("Path is outside of the company storage area");
            return fullPath;
        }

        /// <summary>
        /// Adds one entry per subdirectory of path, each before its own children, recursing to any
        /// depth. curDepth is incremented on entry, so the cache's direct subdirectories get depth
        /// 1, theirs depth 2, and so on. pos is the length of the cache root path and stays fixed
        /// through the recursion.
        /// </summary>
        protected IBizObjList getChildDirectories(string path, IBizObjList list, int pos, string cacheName, int curDepth)
        {
            var di = new System.IO.DirectoryInfo(path);
            IBizObj newBizObj;
            curDepth++;

            foreach (var directory in di.GetDirectories())
            {
                // ".svn" folders, matched case-insensitively, are skipped together with everything
                // beneath them.
                if (string.Compare(directory.Name, ".svn", true) == 0)
                    continue;

                newBizObj = list.insertNew();

                // The part of the path after the root, with separators turned into colons, is the
                // key that the other rules turn back into a path; parentName is everything before
                // the last colon, or null when the key has none.
                var newKeyName = directory.FullName.Substring(pos).Replace(Path.DirectorySeparatorChar, ':');
                var iPos = newKeyName.LastIndexOf(':');

                if (iPos != -1)
                    newBizObj.put("parentName", newKeyName.Substring(0, iPos));
                else
                    newBizObj.put("parentName", null);

                newBizObj.put("name", directory.Name);
                newBizObj.put("keyName", newKeyName);
                newBizObj.put("depth", curDepth);
                newBizObj.put("cacheName", cacheName);
                newBizObj.put("fileCount", directory.GetFiles().Length);
                // Marking entries clean and not new makes a later updateFileSysDirectory treat
                // them as existing directories to move rather than new ones to create.
                newBizObj.clearDirtyFlags();
                newBizObj.isNew = false;

                getChildDirectories(directory.FullName, list, pos, cacheName, curDepth);
            }

            return list;
        }

        /// <summary>
        /// Lists only the files directly in baseDirectory, not those in its subdirectories. Each
        /// entry's id is the file name, and parentName holds baseDirectory with its colons already
        /// turned into separators.
        /// </summary>
        public IBizObjList getFileSysFiles(IApplication app, IRuleContext context, IBizObj info)
        {
            IBizObjList outParams = app.bizObjMgr.createList("FileSysFile");
            var baseDirectory = info.get("baseDirectory").ToString().Replace(':', Path.DirectorySeparatorChar);
            var cacheName = info.get("cacheName") as string;

            string fullPath = checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, cacheName, baseDirectory)));
            var directory = new System.IO.DirectoryInfo(fullPath);
            var files = directory.GetFiles();

            foreach (var file in files)
            { 
                var newBizObj = outParams.insertNew();

                newBizObj.put("id", file.Name);
                newBizObj.put("name", file.Name);
                newBizObj.put("cacheName", cacheName);
                newBizObj.put("parentName", baseDirectory);
                newBizObj.put("dateCreated", file.CreationTimeUtc);
                newBizObj.put("size", file.Length);
                // The image URL uses the extension without its dot, so "a.png" maps to a
                // "png.image" entry.
                newBizObj.put("fileImageUrl", string.Format("/img/{0}/FsSize/FileTypeImages/{1}.image", ActiveCompany.get("settings.defaultMediaCatalogName"), file.Extension.TrimStart('.')));
                var shortName = ActiveCompany.get("shortName") as string;
                if (!Cmn.IsEmpty(shortName))
                    shortName = "/" + shortName;
                var pathOffset = "";
                if (!Cmn.IsEmpty(baseDirectory))
                    pathOffset = baseDirectory + "/";
                // With shortName "abc", cacheName "docs", baseDirectory "img" and file "a.png",
                // fileUrl is "/filesys/abc/docs/img/a.png"; an empty shortName drops the "/abc"
                // segment and an empty baseDirectory drops "img/".
                newBizObj.put("fileUrl", String.Format("/filesys{0}/{1}/{2}{3}", shortName, cacheName, pathOffset, file.Name));
            }

            return outParams;
        }

        /// <summary>
        /// The "_sitebackups" cache reads straight from the company's backup folder by name and
        /// ignores baseDirectory; any other cache reads from the file store. The entry gets a fresh
        /// id on every call, unlike the list where id is the file name, and parentName is the full
        /// directory on disk.
        /// </summary>
        public IBizObj getFileSysFileDetails(IApplication app, IRuleContext context, IBizObj info)
        {
            IBizObj outParams = Application.currentApp.bizObjMgr.create("FileSysFile");
            string fullPath = null;
            string cacheName = (string)info.get("cacheName");

            if (cacheName.CompareTo("_sitebackups") == 0)
                fullPath = checkInCompanyStore(app, "$BaseBackupStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseBackupStore$", ActiveCompany.get("shortName") as string, info.get("name") as string)));
            else
                fullPath = checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, info.get("cacheName") as string, ((string)info.get("baseDirectory")).Replace(':', Path.DirectorySeparatorChar), info.get("name") as string)));

            // includeBinary is unboxed to bool only when the file exists, so it must be set in
            // that case.
            var fullFile = new System.IO.FileInfo(fullPath);

            // If you need the data parameter also.
            if (fullFile.Exists && (bool)info.get("includeBinary"))
            {
                // The opened stream is not closed here; it travels inside the MediaStream put into
                // data.
                Stream newcontent = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                MediaStream mc = new MediaStream(Path.GetExtension(fullPath), newcontent, fullPath);

                outParams.put("data", mc);
            }

            outParams.put("id", new Swaf.BGuid.Guid());
            outParams.put("name", Path.GetFileName(fullPath));
            outParams.put("parentName", Path.GetDirectoryName(fullPath));
            outParams.put("cacheName", info.get("cacheName"));
            outParams.put("fileImageUrl", string.Format("/img/{0}/FsSize/FileTypeImages/{1}.image", ActiveCompany.get("settings.defaultMediaCatalogName"), fullFile.Extension.TrimStart('.')));

            // Size and creation time are only filled in for an existing file; for a missing one
            // the other fields are still returned.
            if (fullFile.Exists)
            {
                // UTC creation time, as the file list uses.
                outParams.put("dateCreated", fullFile.CreationTimeUtc);
                outParams.put("size", fullFile.Length);
            }

            return outParams;
        }

        /// <summary>
        /// "report.pdf" keeps its upload progress in "report.pdf.uploadInfo" beside it.
        /// </summary>
        protected string getUploadInfoFileName(string fullFileName)
        {
            return fullFileName + ".uploadInfo";
        }

        /// <summary>
        /// Sidecar reads and writes are tried up to s_maxAttempts times, s_waitBetweenAttempts
        /// milliseconds apart; s_uploadLock is static, so one lock serialises part bookkeeping for
        /// all uploads in the process.
        /// </summary>
        protected static int s_maxAttempts = 4;
        protected static int s_waitBetweenAttempts = 100;
        protected static string s_uploadLock = "";

        /// <summary>
        /// Reads the sidecar's "total,count" text: "5,2" gives totalParts 5 and returns 2. Without
        /// a sidecar it returns 0 with totalParts -1. A field that fails to parse becomes 0. An
        /// exception, including one from a missing second field, triggers a retry, and after the
        /// last attempt the values read so far are returned.
        /// </summary>
        protected int getNumPartsUploaded(string fullFileName, out int totalParts)
        {
            int numParts = 0;
            int curAttempt = 0;

            totalParts = -1;
            var uploadInfoFile = getUploadInfoFileName(fullFileName);
            if (System.IO.File.Exists(uploadInfoFile))
            {
                bool readSuccessful = false;
                while (!readSuccessful)
                {
                    try
                    {
                        var infoFileContent = System.IO.File.ReadAllText(uploadInfoFile);
                        var parts = infoFileContent.Split(',');

                        int.TryParse(parts[0], out totalParts);
                        int.TryParse(parts[1], out numParts);
                        readSuccessful = true;
                    }
                    catch (Exception)
                    {
                        if (++curAttempt == s_maxAttempts)
                            break;

                        Thread.Sleep(s_waitBetweenAttempts);
                    }
                }
            }

            return numParts;
        }

        /// <summary>
        /// Rewrites the sidecar from scratch as "total,count" with an exclusive handle, retrying
        /// while another writer holds it; after the last failed attempt it returns without writing.
        /// </summary>
        protected void writeNumPartsUploaded(string fullFileName, int numParts, int totalParts)
        {
            int curAttempt = 0;
            var uploadInfoFile = getUploadInfoFileName(fullFileName);
            bool writoutSuccessful = false;

            while (!writoutSuccessful)
            {
                var fileInfo = new System.IO.FileInfo(uploadInfoFile);

                try
                {
                    using (FileStream fs = fileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        tw.Write(string.Format("{0},{1}", totalParts, numParts));
                        writoutSuccessful = true;
                    }
                }
                catch (Exception)
                {
                    if (++curAttempt == s_maxAttempts)
                        return;         // We're out of luck.

                    // Wait and try again.
                    Thread.Sleep(s_waitBetweenAttempts);
                }
            }
        }

        /// <summary>
        /// Assumes every part is as long as this one: 10000 bytes in parts of 4096 (startPos 0,
        /// endPos 4096) give ceil(2.44) = 3. A zero-length part yields 0.
        /// </summary>
        protected int calculateNumberOfPartsToFile(long totalBytes, long startPos, long endPos)
        {
            int numParts = 0;
            long fileStreamLen = endPos - startPos;
            if (fileStreamLen != 0)
                numParts = (int)Math.Ceiling((double)totalBytes / fileStreamLen);

            return numParts;
        }

        /// <summary>
        /// Saves the uploaded data and returns the target path, or null when file, data or name is
        /// missing. A whole upload overwrites the target directly. A multipart upload writes its
        /// part into the ".temp" file at partStartPos and updates the sidecar count, and the part
        /// that completes the count moves the temp file over the target.
        /// </summary>
        public string updateFileSysFile(IApplication app, IRuleContext context, IBizObj file)
        {
            string fullFileName = null;

            if (file != null && file.get("data") != null && !Cmn.IsEmpty(file.get("name")))
            {
                bool isPartial = Cmn.IsTrue(file.get("multipart"));
                long startPos = -1, endPos = -1;
                if (isPartial)
                {
                    // partStartPos and partEndPos must be boxed longs; other numeric types fail
                    // the cast.
                    startPos = (long)file.get("partStartPos");
                    endPos = (long)file.get("partEndPos");
                }

                var cacheName = file.get("cacheName") as string;
                if (cacheName.CompareTo("_sitebackups") == 0)
                    fullFileName = checkInCompanyStore(app, "$BaseBackupStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseBackupStore$", ActiveCompany.get("shortName") as string, file.get("name") as string)));
                else
                    fullFileName = checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, file.get("cacheName") as string, ((string)file.get("parentName")).Replace(':', Path.DirectorySeparatorChar), file.get("name") as string)));

                // Any missing folders on the way to the target are created.
                Directory.CreateDirectory(Path.GetDirectoryName(fullFileName));
                var saveFileName = fullFileName;
                if (isPartial) saveFileName += ".temp";
                var tempFile = new System.IO.FileInfo(saveFileName);

                // OpenOrCreate keeps bytes already written by other parts, and FileShare.ReadWrite
                // lets parts of the same file be written at the same time, each in its own range.
                var fileMode = isPartial ? FileMode.OpenOrCreate : FileMode.Create;
                var iFile = tempFile.Open(fileMode, FileAccess.Write, FileShare.ReadWrite);

                if (isPartial)
                {
                    if (startPos > 0)
                        iFile.Seek(startPos, SeekOrigin.Begin);
                }

                Binary mc = (Binary)file.get("data");

                Stream content = mc.DataStream;
                byte[] buffer = new byte[4096];
                int read;

                try
                {
                    // Copies in 4096-byte blocks until the source stream returns 0.
                    while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
                        iFile.Write(buffer, 0, read);
                }
                finally
                {
                    iFile.Dispose();
                    mc.Dispose();
                    if (isPartial)
                    {
                        bool lockTaken = false;
                        object syncLock = s_uploadLock;

                        try
                        {
                            // Holding the lock makes the read, increment and write of the sidecar
                            // one step, so two parts finishing together cannot both read the same
                            // count.
                            Monitor.Enter(syncLock = s_uploadLock, ref lockTaken);

                            int totalParts;
                            int numParts = getNumPartsUploaded(fullFileName, out totalParts) + 1;
                            // Only the part at offset 0 knows the total, and parts may finish in
                            // any order. For 3 parts, if the part at 4096 ends first it finds no
                            // sidecar and writes "-1,1". The part at 0 then reads 1, sets the
                            // total to 3 and writes "3,2". The last part reads total 3, counts 3
                            // and finishes the file.
                            if (startPos == 0)
                                totalParts = calculateNumberOfPartsToFile((long)file.get("size"), startPos, endPos);

                            if (numParts == totalParts)
                            {
                                // The old target is deleted first because File.Move fails when the
                                // destination exists; File.Delete does nothing for a missing file.
                                System.IO.File.Delete(getUploadInfoFileName(fullFileName));
                                System.IO.File.Delete(fullFileName);
                                System.IO.File.Move(saveFileName, fullFileName);
                            }
                            else
                                writeNumPartsUploaded(fullFileName, numParts, totalParts);
                        }
                        finally
                        {
                            if (lockTaken)
                                Monitor.Exit(syncLock);
                        }
                    }
                }
            }

            return fullFileName;
        }

        /// <summary>
        /// Moves each named file from origDir to newDir within one cache, checking both paths
        /// first. Files are moved one by one, so an exception stops the loop with the earlier files
        /// already moved.
        /// </summary>
        public void moveFilesToDirectory(IApplication app, IRuleContext context, string newDir, IBizObjList files, string origDir, string cacheName)
        {
            foreach (IBizObj file in files)
            {
                var fullOrigFile = app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, cacheName, origDir.Replace(':', Path.DirectorySeparatorChar), file.get("name") as string));
                var fullMovedFile = app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, cacheName, newDir.Replace(':', Path.DirectorySeparatorChar), file.get("name") as string));
                checkInCompanyStore(app, "$BaseFileSysStore$", fullOrigFile);
                checkInCompanyStore(app, "$BaseFileSysStore$", fullMovedFile);

                var tempFile = new System.IO.FileInfo(fullOrigFile);
                tempFile.MoveTo(fullMovedFile);
            }
        }

        /// <summary>
        /// Deletes each named file in origDir; FileInfo.Delete does not throw for a file that is
        /// already gone.
        /// </summary>
        public void deleteFileSysFiles(IApplication app, IRuleContext context, string origDir, IBizObjList files, string cacheName)
        {
            foreach (IBizObj file in files)
            {
                var fullOrigFile = checkInCompanyStore(app, "$BaseFileSysStore$", app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", ActiveCompany.get("shortName") as string, cacheName, origDir.Replace(':', Path.DirectorySeparatorChar), file.get("name") as string)));

                var tempFile = new System.IO.FileInfo(fullOrigFile);
                tempFile.Delete();
            }
        }

        /// <summary>
        /// Runs after a company is deleted. The short name is read from the context under
        /// "deleteCompany.shortName", that company's file store folder is removed with everything
        /// in it, and the file-system records are deleted with the context passed as parameters.
        /// </summary>
        public void postExtendFileSysDeleteCompany(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            string deleteShortName = (string)context.get("deleteCompany.shortName");
            string fullPath = app.resMgr.resolve(Cmn.pathCombine("$BaseFileSysStore$", deleteShortName));
            // The emptiness check keeps the recursive delete from running when no short name was
            // supplied.
            if (!Cmn.IsEmpty(deleteShortName) && Directory.Exists(fullPath))
                Directory.Delete(fullPath, true);

            app.appData.put("DA.FileSys.DeleteAllCompanyFileSysData", context);
        }

    }
}
