/*
 * Backs up and restores a company's contacts and contact types through a zip archive. The two
 * post-extension hooks run after a company backup or restore and, when contacts are included, call
 * backupCompanyContacts or restoreCompanyContacts. Backup writes contacts in XML batches of 200
 * and the contact types as one XML entry per company, optionally limited to items updated after a
 * given time. Restore reads those entries back, maps ids to new ones when restoring into a
 * different company, and saves each item through the update rules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Alronia;
using Swaf;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Container;
using BackupRestoreDeploy;
using ICSharpCode.SharpZipLib.Zip;
using Guid = Swaf.BGuid.Guid;

namespace Contacts
{
    public class ContactBackupRestoreBizRules : BaseBizRules
    {
        /// <summary>
        /// inputParams[2] holds the backup options and inputParams[3] the zip stream being written.
        /// A backupSince value makes the backup incremental; without one, DateTime.MinValue is
        /// passed and everything is written.
        /// </summary>
        public void postExtendContactexecuteCompanyBackup(IApplication app, IRuleContext context, object returnValue,
                 object[] inputParams)
        {
            INameAddressSupport data = inputParams[2] as INameAddressSupport;
            ZipOutputStream zOut = inputParams[3] as ZipOutputStream;
            if (BackupHelper.shouldPerform(data, "includeContacts"))
            {
                bool isIncremental = (data.get("backupSince") != null);
                DateTime backupSince = DateTime.MinValue;
                if (isIncremental)
                    backupSince = (DateTime)data.get("backupSince");

                IResults results = app.ruleMgr
                                .execute(context, "backupCompanyContacts", backupSince,
                                        data.get("backupCompanies") as IBizObjList, zOut);
            }
        }

        /// <summary>
        /// Same input layout as the backup hook, with inputParams[3] holding the zip file being
        /// read.
        /// </summary>
        public void postExtendContactexecuteCompanyRestore(IApplication app, IRuleContext context, object returnValue,
                 object[] inputParams)
        {
            INameAddressSupport data = inputParams[2] as INameAddressSupport;
            if (BackupHelper.shouldPerform(data, "includeContacts"))
            {
                ZipFile zipFile = inputParams[3] as ZipFile;
                IResults results = app.ruleMgr
                                .execute(context, "restoreCompanyContacts", data, zipFile);
            }
        }

        /// <summary>
        /// Every contact page and the contact types go into the archive through the TextWriter
        /// stored in the context under zipWriter. It is flushed after each entry so the text is
        /// written before the next entry starts.
        /// </summary>
        public void backupCompanyContacts(IApplication app, IRuleContext context, DateTime backupSince, 
                 IBizObjList companies, ZipOutputStream zOut)
        {
            int pageSize = 200;
            FlexiMap listOptions = new FlexiMap();
            listOptions["listDetailLevel"] = DetailLevel.fullDetails;
            listOptions["pagesize"] = pageSize;

            IBizObj filterSortOptions = null;
            IBizObj filterOption = null;
            // An incremental backup filters on c.dateUpdated greater than backupSince; a full
            // backup passes no filter.
            if (backupSince != DateTime.MinValue)
            {
                filterSortOptions = app.bizObjMgr.create("FilterSortOptions");
                IBizObjList filterOptions = filterSortOptions.get("filterOptions") as IBizObjList;
                filterOption = filterOptions.insertNew();
                filterOption.put("field", "c.dateUpdated");
                filterOption.put("criteria", ">");
                filterOption.put("value", backupSince);
            }

            foreach (IBizObj company in companies)
            {
                listOptions["companyId"] = company.get("id");
                IResults results = context.RuleGroup.execute(context, "getContacts", listOptions, filterSortOptions);
                IBizObjList contacts = results.CallResults as IBizObjList;
                if (contacts != null && contacts.numElements > 0)
                {
                    IBizObjCursor cursor = contacts.createCursor();
                    int numElements = contacts.numElements;
                    // Pages are cut from a single cursor. For example, 450 contacts give
                    // Math.Ceiling(450 / 200) = 3 entries, Batch1.xml to Batch3.xml, holding 200,
                    // 200 and 50 contacts.
                    int pageCount = (int)Math.Ceiling((double)numElements / pageSize);
                    for (int page = 1; page <= pageCount; page++)
                    {
                        IBizObjList contactsPage = app.bizObjMgr.createList("Contact");
                        for (int i = 0; i < pageSize && !cursor.eof; i++, cursor.moveNext())
                            contactsPage.Add(cursor.currentElement);
                        // The entry path is data, the company short name, Contacts and the batch
                        // file, joined by the platform separator.
                        zOut.PutNextEntry(new ZipEntry(String.Format("data{0}{1}{0}Contacts{0}Batch{2}.xml",
                                Path.DirectorySeparatorChar, company.get("shortName"), page)));
                        TextWriter tWriter = context.get("zipWriter") as TextWriter;
                        contactsPage.getXml("setOnly", tWriter);
                        tWriter.Flush();
                    }
                }
                // The contact types query uses the field name without the c. prefix, so the shared
                // filter is rewritten before that query runs.
                if (filterOption != null)
                    filterOption.put("field", "dateUpdated");

                results = context.RuleGroup.execute(context, "getContactTypesWithCriteria", filterSortOptions);
                IBizObjList contactTypes = results.CallResults as IBizObjList;
                // Contact types are written only when some are found, so an incremental backup may
                // leave out ContactTypes.xml.
                if (contactTypes != null && contactTypes.numElements > 0)
                {
                    zOut.PutNextEntry(new ZipEntry(String.Format("data{0}{1}{0}ContactTypes.xml", 
                                Path.DirectorySeparatorChar, company.get("shortName"))));
                    TextWriter tWriter = context.get("zipWriter") as TextWriter;
                    contactTypes.getXml("setOnly", tWriter);
                    tWriter.Flush();
                }
            }// end of foreach
        }

        /// <summary>
        /// Restores each target in restoreCompanies from a source in backupCompanies. A single
        /// backup company feeds every target; otherwise the source at the same index is used.
        /// ActiveCompanyId points at the target while its entries are read.
        /// </summary>
        public void restoreCompanyContacts(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
        {
            IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies");
            IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies");
            Guid activeCompanyId = BaseBizRules.ActiveCompanyId;
            try
            {
                //Backup multiple companies and restore to multiple companies
                for (int companyIdx = 0; companyIdx < restoreCompanies.numElements; companyIdx++)
                {
                    IBizObj restCompany = restoreCompanies[companyIdx];
                    IBizObj backupCompany = (backupCompanies.numElements == 1) ? backupCompanies[0] : backupCompanies[companyIdx];
                    bool sameCompanyRestore = BackupHelper.isRestoreToSameCompany(bkInfo, companyIdx);
                    BaseBizRules.ActiveCompanyId = restCompany.get("id") as Guid;
                    // The old-to-new id map is kept in the rule context under IdMap plus the
                    // target's short name. Later calls that share the context and that key reuse
                    // the same mapping.
                    Dictionary<Guid, Guid> idMap = 
                            context.get("IdMap" + restCompany.get("shortName")) as Dictionary<Guid, Guid>;
                    if (idMap == null)
                        context.put("IdMap" + restCompany.get("shortName"), idMap = new Dictionary<Guid, Guid>());

                    String batchPath = String.Format("data{0}{1}{0}Contacts{0}",
                            Path.DirectorySeparatorChar, backupCompany.get("shortName"));
                    String contactTypePath = String.Format("data{0}{1}{0}ContactTypes.xml",
                            Path.DirectorySeparatorChar, backupCompany.get("shortName"));

                    foreach (ZipEntry entry in zipFile)
                    {
                        // Zip entries may use '/'. They are normalised to Path.DirectorySeparatorChar
                        // so they compare against the paths built with it.
                        string entryName = entry.Name.Replace('/', Path.DirectorySeparatorChar);

                        // Any file under the source's Contacts folder is treated as a contact
                        // batch, while the contact types file must match its path exactly.
                        if (entry.IsFile && entryName.StartsWith(batchPath))
                        {
                            string contactsText = null;
                            using (StreamReader reader = new StreamReader(zipFile.GetInputStream(entry)))
                            {
                                contactsText = reader.ReadToEnd();
                            }
                            IBizObjList contacts = app.bizObjMgr.createList(SourceType.XmlSource, contactsText, "Contact", null);
                            foreach (IBizObj contact in contacts)
                            {
                                // Contacts keep their ids when restored to the same company and
                                // get mapped ids through the target's map otherwise.
                                if (!sameCompanyRestore)
                                {
                                    //generate new contact id
                                    contact.put("id", BackupHelper.getNewId(idMap, contact.get("id")));
                                }
                                // Contacts and their addresses are marked as not new, and
                                // dateUpdated is marked dirty, before updateContact saves them.
                                contact.isNew = false;
                                contact.setDirtyFlag("dateUpdated", true);
                                foreach (IBizObj address in contact.get("addresses") as IBizObjList)
                                    address.isNew = false;
                                context.RuleGroup.execute(context, "updateContact", contact, false);
                            }
                        }
                        else if (entry.IsFile && entryName.CompareTo(contactTypePath) == 0) 
                        {
                            string contactTypeText = null;
                            using (StreamReader reader = new StreamReader(zipFile.GetInputStream(entry)))
                            {
                                contactTypeText = reader.ReadToEnd();
                            }
                            IBizObjList types = app.bizObjMgr.createList(SourceType.XmlSource, contactTypeText, "ContactType", null);
                            foreach (IBizObj type in types)
                            {
                                if (!sameCompanyRestore)
                                {
                                    //generate new contact id
                                    type.put("id", BackupHelper.getNewId(idMap, type.get("id")));
                                }
                                type.isNew = false;
                                Object lastUpd = type.get("dateUpdated");
                                // dateUpdated is marked dirty only when it holds a DateTime other
                                // than DateTime.MinValue.
                                if (lastUpd != null && lastUpd is DateTime && (DateTime)lastUpd != DateTime.MinValue)
                                        type.setDirtyFlag("dateUpdated", true);

                                context.RuleGroup.execute(context, "updateContactType", type);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Always runs, including after an exception. Exceptions thrown during the restore
                // are passed on to the caller.
                BaseBizRules.ActiveCompanyId = activeCompanyId;
            }
        }

        /// <summary>
        /// Appends the template name to the incoming result. Null or empty gives just the name, and
        /// "A" gives "A,Contacts.Gui.AspNet.ContactDeploymentOptions".
        /// </summary>
        public object getContactBackupRestoreTemplate(IApplication app, IRuleContext context, object resultValue, 
                                object[] inputParams)
        {
            string contactTemplates = "Contacts.Gui.AspNet.ContactDeploymentOptions";
            if (resultValue != null)
                return (resultValue.ToString().Length == 0) ? contactTemplates :
                            new StringBuilder(50).Append(resultValue.ToString()).Append(",").Append(contactTemplates).ToString();
            else
                return contactTemplates;
        }
    }
}
