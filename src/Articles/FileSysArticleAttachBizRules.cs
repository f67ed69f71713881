/*
 * Business rules for article attachment groups, which are sets of file-system files tied to an
 * article, each with an authorized and an unauthorized display article. Every read and write is a
 * named data request on app.appData, passed a FlexiMap or the business object itself.
 * getArticleAttachmentGroupsWithFiles enriches each file with a privilege flag, a size text, an
 * icon URL and a download URL. It then picks one display article per group, based on whether every
 * file in that group passed the privilege check. When a file comes in with an empty group id,
 * addArticleAttachmentGroupFile first creates a group through the updateArticleAttachmentGroup
 * rule, so the attachment row always gets a group id.
 */
using System;
using System.Text;
using Swaf;
using Swaf.Container;

namespace Articles
{
    using Swaf.BGuid;
    using Swaf.BizObj;
    using Swaf.BizRule;

    public class FileSysArticleAttachBizRules : Alronia.BaseBizRules
    {
        /// <summary>
        /// Returns the article's groups exactly as the data request gives them, or null if that
        /// result is not an IBizObjList.
        /// </summary>
        public Swaf.BizObj.IBizObjList getArticleAttachmentGroups(Swaf.IApplication app, IRuleContext context,
            Swaf.BGuid.Guid articleId)
        {
            FlexiMap fMap = new FlexiMap();
            fMap.put("articleId", articleId);


            return app.appData.get("DA.Articles.GetArticleAttachmentGroups", fMap) as IBizObjList;
        }

        public Swaf.BizObj.IBizObjList getArticleAttachmentGroupsWithFiles(Swaf.IApplication app, IRuleContext context,
            Swaf.BGuid.Guid articleId)
        {
            FlexiMap fMap = new FlexiMap();
            fMap.put("articleId", articleId);

            IBizObjList list = app.appData.get("DA.Articles.GetArticleAttachmentGroupsWithFiles", fMap) as IBizObjList;
            if (list != null)
            {
                // A single query object is reused for every file; cacheName and name are
                // overwritten on each pass before getFileSysFileDetails runs.
                IBizObj fileSysQuery = app.bizObjMgr.create("FileSysFile");
                foreach (IBizObj group in list)
                {
                    // Reset to true for each group and set to false if any file in the group fails
                    // the check; files that pass get authorized=true, and files that fail are left
                    // without that field.
                    bool authorized = true;
                    foreach (IBizObj file in ((IBizObjList)group.get("files")))
                    {
                        // The privilege name is "AppFunctions.FileSysCache-", then the active
                        // company id, then the file's cache name, joined with no separator.
                        if (!CurrentPrincipal.hasPrivilege(
                            new StringBuilder(100).Append("AppFunctions.FileSysCache-").Append(
                            ActiveCompanyId).Append((string)file.get("fileCacheName")).ToString()))
                            authorized = false;
                        else
                            file.put("authorized", true);

                        /* compute the size and fileExtension properties */
                        fileSysQuery.put("cacheName", file.get("fileCacheName"));
                        fileSysQuery.put("name", file.get("filePathName"));
                        Swaf.IResults fsFileResults = context.RuleGroup.execute(context, "getFileSysFileDetails", fileSysQuery);
                        IBizObj fsFileInfo = fsFileResults.CallResults as IBizObj;
                        // If the details rule returns no object, the file's size field stays
                        // unset.
                        if (fsFileInfo != null)
                            file.put("size", calculateSizeString((long)fsFileInfo.get("size")));
                        // The extension is the text after the last '.'; a name with no dot yields
                        // -1 + 1 = 0, so "readme" becomes "readme.image".
                        string fileName = (string)file.get("filePathName");
                        file.put("fileImageUrl",
                            String.Format("/img/{0}/FsSize/FileTypeImages/{1}.image",
                                ActiveCompany.get("settings.defaultMediaCatalogName"),
                                fileName.Substring(fileName.LastIndexOf('.') + 1)));
                        // The leading slash gives fileUrl the form
                        // /filesys/{shortName}/{cacheName}/{filePathName}.
                        string shortName = "/" + (string)ActiveCompany.get("shortName");
                        file.put("fileUrl", String.Format("/filesys{0}/{1}/{2}",
                            shortName,
                            file.get("fileCacheName"),
                            fileName));
                    }
                    // now let's get the presentation article for this attachment group
                    Swaf.IResults results = context.RuleGroup.execute(context, "getArticleDetail",
                        group.get(authorized ? "authorizedArticleId" : "unauthorizedArticleId"), null,
                        !app.resMgr.UsingBuiltInCulture, Swaf.DetailLevel.fullDetails, true, true, null);

                    // displayArticle is null when getArticleDetail returns no business object.
                    IBizObj result = results.CallResults as IBizObj;
                    group.put("displayArticle", result);
                }
            }
            return list;
        }

        /// <summary>
        /// Under 1000 the value is shown in bytes, under 1,000,000 it is divided by 1024, and
        /// otherwise by 1024000, each with one decimal; for example 1500 gives 1.46, shown as "1.5
        /// KB", and 2048000 gives "2.0 MB".
        /// </summary>
        protected string calculateSizeString(long size)
        {
            if (size < 1000) // strictly speaking, 1000 isn't a K
                return size + " Bytes";
            if (size < 1000000)
                return string.Format("{0:N01} KB", (decimal)size / 1024);

            return string.Format("{0:N01} MB", (decimal)size / 1024000);
        }

        public IBizObj updateArticleAttachmentGroup(Swaf.IApplication app, IRuleContext context, IBizObj group)
        {
            // New groups get the value of new Guid() as their id before the add request; the same
            // object is returned, which is how addArticleAttachmentGroupFile reads the new id.
            if (group.isNew)
            {
                group.put("id", new Guid());
                app.appData.put("DA.Articles.AddArticleAttachmentGroup", group);
            }
            else
            {
                app.appData.put("DA.Articles.UpdateArticleAttachmentGroup", group);
            }
            return group;
        }

        /// <summary>
        /// Attachments go first, then the group, and both requests share the same groupId map.
        /// </summary>
        public void deleteArticleAttachmentGroup(Swaf.IApplication app, IRuleContext context, Guid groupId)
        {
            FlexiMap fMap = new FlexiMap();
            fMap.put("groupId", groupId);
            app.appData.put("DA.Articles.DeleteAllArticleAttachments", fMap);
            app.appData.put("DA.Articles.DeleteArticleAttachmentGroup", fMap);
        }

        /// <summary>
        /// Builds a dropdown list for the company's "Articles" tree: the "- Select Article -" entry
        /// ends up first and the root category entry second, because each is inserted at index 0 in
        /// turn.
        /// </summary>
        public IBizObjList getAllCompanyArticlesForFileGroup(Swaf.IApplication app, IRuleContext context)
        {
            FlexiMap namedValues = new FlexiMap();

            namedValues.put("companyId", Alronia.BaseBizRules.ActiveCompanyId);
            namedValues.put("treeName", "Articles");

            IBizObjList results = app.appData.get("DA.Articles.GetAllCompanyArticleIdTitle", namedValues) as IBizObjList;

            // add in the category articles
            results.Insert(0, app.appData.get("ArticleParentDropDown-Root") as IBizObj);

            // add in the "Select" article
            IBizObj selectArticle = app.bizObjMgr.create("Article");
            // The select entry carries an id built from System.Guid.Empty, which marks that
            // nothing was chosen.
            selectArticle.put("id", new Swaf.BGuid.Guid(System.Guid.Empty));
            selectArticle.put("title", "- Select Article -");
            results.Insert(0, selectArticle);

            return results;
        }

        /// <summary>
        /// Adds only fileImageUrl, built the same way as in getArticleAttachmentGroupsWithFiles; no
        /// privilege check, size or download URL is computed here.
        /// </summary>
        public IBizObjList getArticleAttachmentGroupFiles(Swaf.IApplication app, IRuleContext context, Guid groupId)
        {
            FlexiMap fMap = new FlexiMap();
            fMap.put("groupId", groupId);

            IBizObjList list = app.appData.get("DA.Articles.GetArticleAttachments", fMap) as IBizObjList;
            foreach (IBizObj file in list)
            {
                string fileName = (string)file.get("filePathName");
                file.put("fileImageUrl",
                    String.Format("/img/{0}/FsSize/FileTypeImages/{1}.image",
                        ActiveCompany.get("settings.defaultMediaCatalogName"),
                        fileName.Substring(fileName.LastIndexOf('.') + 1)));
            }
            return list;
        }

        public void addArticleAttachmentGroupFile(Swaf.IApplication app, IRuleContext context, IBizObj fileInfo)
        {
            // An empty group id means no group was chosen, so a new group for the file's article
            // is created, with the root dropdown entry as both of its display articles.
            if (((Guid)fileInfo.get("fileGroupId")).CompareTo(System.Guid.Empty) == 0)
            {
                // if they didn't select a category, add an ArticleGroup so they can reuse the association
                IBizObj articleGroup = app.bizObjMgr.create("ArticleAttachmentGroup");
                articleGroup.put("articleId", fileInfo.get("articleId"));
                articleGroup.put("authorizedArticleId", app.appData.get("ArticleParentDropDown-Root.id"));
                articleGroup.put("unauthorizedArticleId", app.appData.get("ArticleParentDropDown-Root.id"));
                // The group is saved through the rule group, and the saved object it returns
                // supplies the id written into fileGroupId.
                IResults results = context.RuleGroup.execute(context, "updateArticleAttachmentGroup", articleGroup);
                articleGroup = results.CallResults as IBizObj;
                fileInfo.put("fileGroupId", articleGroup.get("id"));
            }

            app.appData.put("DA.Articles.AddArticleAttachment", fileInfo);
        }

        /// <summary>
        /// Sends the whole fileInfo object to the update request unchanged.
        /// </summary>
        public void updateArticleAttachmentGroupFile(Swaf.IApplication app, IRuleContext context, IBizObj fileInfo)
        {
            app.appData.put("DA.Articles.UpdateArticleAttachment", fileInfo);
        }

        /// <summary>
        /// Deletes a single attachment by its id and leaves its group in place.
        /// </summary>
        public void deleteArticleAttachmentGroupFile(Swaf.IApplication app, IRuleContext context, Guid fileId)
        {
            FlexiMap fMap = new FlexiMap();
            fMap.put("id", fileId);
            app.appData.put("DA.Articles.DeleteArticleAttachment", fMap);
        }
    }
}
