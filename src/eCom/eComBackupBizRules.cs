/*
 * Writes per-company eCom data into a zip stream as XML entries under data/<company shortName>/.
 * postExtendEComexecuteCompanyBackup reads the flags in deployInfo and, for a full backup or for
 * each flag that is set, calls the product, checkout-wizard, tax/discount and sales-order backup
 * rules through the rule group. Each backup opens a zip entry with PutNextEntry, writes XML
 * through the TextWriter held in context["zipWriter"], then flushes it before the next entry is
 * opened. The product backup changes the shared ActiveCompanyId for each company and restores it
 * afterwards; the other backups set context["companyId"] for the rules they call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.Gui;
using Articles;
using Alronia;
using ICSharpCode.SharpZipLib.Zip;


namespace eCom
{
	/// <summary>
	/// This class defines the business rules for the eCom's backup/restore component.
	/// </summary>
	public class eComBackupBizRules : BaseBizRules
	{
        public void backupCompanyProducts(IApplication app, IRuleContext context, string treeName,
            IBizObj deployInfo, ZipOutputStream zOut)
        {
            // deployInfo is required because it supplies the company list and the optional
            // backupSince date.
            if ( null == deployInfo )
                throw new eComException("required parameter is missing. " +
                    "error executing backupCompanyProducts bizrule.");
            // get all parameters needed to perform the backup
            Dictionary<string, int> duplicateChecker = new Dictionary<string, int>();
            // When a backupSince value is present, only products updated after that date are
            // exported.
            bool filterDate = null == deployInfo["backupSince"] ? false : true; 
            DateTime earliestDate = DateTime.MinValue;
            if ( filterDate )
                earliestDate = (DateTime)deployInfo["backupSince"];

            // With no tree name given, the product tree "eComProd" is backed up.
            if ( null == treeName )
                treeName = "eComProd";

            // A tree whose name starts with "Deleted" takes the single-file path below, just as a
            // date-filtered backup does.
            bool useDeletedNodesTree = treeName.StartsWith("Deleted");
            System.Diagnostics.Debug.Assert(zOut != null);
            
            // now fetch the product info, and related things for each company in the
            // given business object list.
            Swaf.BGuid.Guid savedActiveCompanyId = BaseBizRules.ActiveCompanyId;
            try
            {
                // Each entry in backupCompanies is a company object whose id, shortName and
                // settings drive the export.
                foreach (IBizObj activeCompany in deployInfo["backupCompanies"] as IBizObjList)
                {
                    // getProducts and the rules it calls see this company as active; the finally
                    // block puts back the previous value.
                    BaseBizRules.ActiveCompanyId = activeCompany["id"] as Swaf.BGuid.Guid;
                    ArticleListOptions options = new ArticleListOptions();
                    options.CompanyId = activeCompany["id"] as Swaf.BGuid.Guid;
                    options.ObjectTreeName = treeName;
                    options.Details = DetailLevel.fullDetails;
                    options.StripLeading = false;
                    options.IncludeTranslations = true;
                    options.DefaultMediaCacheName = activeCompany["settings.defaultMediaCache"] as String;
                    options.IncludeSelf = true;
                    // The whole tree goes into one entry named after the tree; otherwise the
                    // export writes one entry per top-level product.
                    if (useDeletedNodesTree || filterDate)
                    {
                        options.EntireTree = true;
                        IBizObj filterSort = null;
                        if (filterDate)
                        {
                            // The filter keeps rows whose nc.dateUpdated is later than
                            // backupSince.
                            filterSort = app.bizObjMgr.create("FilterSortOptions");
                            IBizObjList filters = filterSort["filterOptions"] as IBizObjList;
                            IBizObj filter = filters.insertNew();
                            filter["field"] = "nc.dateUpdated";
                            filter["criteria"] = ">";
                            filter["value"] = earliestDate;
                        }
                        // filterSort stays null for a deleted-nodes backup without a date, so
                        // getProducts is called unfiltered.
                        IResults result = app.ruleMgr.execute("getProducts", options, filterSort);
                        IBizObjList items = result.CallResults as IBizObjList;
                        if (items != null && items.numElements > 0)
                        {
                            // The path is built with the platform separator: company "shop1" and
                            // tree "eComProd" give data/shop1/Products/eComProd.xml on a '/'
                            // system.
                            zOut.PutNextEntry(new ZipEntry(
                                string.Format("data{0}{1}{0}Products{0}{2}.xml",
                                    System.IO.Path.DirectorySeparatorChar,
                                    activeCompany["shortName"],
                                    treeName)));
                            // The flush pushes buffered XML out before another entry can be
                            // opened.
                            TextWriter tw = (TextWriter)context["zipWriter"];
                            items.getXml("setOnly", tw);
                            tw.Flush();
                        }
                    }
                    else
                    {
                        // The first call fetches only top-level products; each one is then
                        // refetched with its whole subtree.
                        options.EntireTree = false;
                        IResults result = app.ruleMgr.execute("getProducts", options, null);
                        IBizObjList toplevel = result.CallResults as IBizObjList;
                        if (toplevel != null)
                        {
                            foreach (IBizObj parent in toplevel)
                            {
                                // The same options object is reused, and EntireTree stays true
                                // after the first parent.
                                options["parentId"] = parent["id"];
                                options.EntireTree = true;
                                result = app.ruleMgr.execute("getProducts", options, null);
                                IBizObjList items = result.CallResults as IBizObjList;
                                if (items != null)
                                {
                                    // The entry is named after the parent product's title.
                                    string srcFileName = (string)parent["title"];
                                    int duplicateFiles = 0;

                                    // Insure here that the filename is a unique one.  If we have products with identical Titles
                                    // we can get this error when trying to back up:
                                    //
                                    //             {System.ArgumentException: The File Already Exists
                                    //  at ICSharpCode.SharpZipLib.Zip.ZipOutputStream.CloseEntry()
                                    //  at ICSharpCode.SharpZipLib.Zip.ZipOutputStream.PutNextEntry(ZipEntry entry)
                                    //  at ePlatform.Modules.eCom.eComBackupBizRules.backupCompanyProducts(IApplication app, 
                                    //             IRuleContext context, String treeName, IBizObj deployInfo, ZipOutputStream zOut)}

                                    duplicateChecker.TryGetValue(srcFileName, out duplicateFiles);
                                    // The counter is shared across all companies, so titles
                                    // "Shirts", "Shirts", "Shirts" become Shirts, Shirts-2 and
                                    // Shirts-3, even when they sit in different company folders.
                                    duplicateChecker[srcFileName] = ++duplicateFiles;
                                    if (duplicateFiles > 1) srcFileName += "-" + duplicateFiles;

                                    zOut.PutNextEntry(new ZipEntry(
                                        string.Format("data{0}{1}{0}Products{0}{2}.xml",
                                            System.IO.Path.DirectorySeparatorChar,
                                            activeCompany["shortName"],
                                            srcFileName)));
                                    TextWriter tw = (TextWriter)context["zipWriter"];
                                    items.getXml("setOnly", tw);
                                    tw.Flush();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the loop is wrapped, but the finally block still restores the
                // active company.
                throw new eComException("error executing backupCompanyProducts.",e);
            }
            finally
            {
                // Restoring the saved id keeps the caller's active company unchanged after the
                // backup.
                BaseBizRules.ActiveCompanyId = savedActiveCompanyId;
            }
        }

        /// <summary>
        /// Writes one PreCheckoutWizardSteps.xml entry per company.
        /// </summary>
        public void backupCheckoutWizards(IApplication app, IRuleContext context,
            IBizObj deployInfo, ZipOutputStream zOut)
        {
            try
            {
                foreach (IBizObj activeCompany in deployInfo["backupCompanies"] as IBizObjList)
                {
                    // The app-data lookup below reads the company from context, so the id must be
                    // set before the lookup.
                    context["companyId"] = activeCompany["id"];
                    IBizObjList cwdata = app.appData["DA.eCom.GetPreCheckOutWizardSteps", context] as IBizObjList;
                    zOut.PutNextEntry(new ZipEntry(
                        string.Format("data{0}{1}{0}PreCheckoutWizardSteps.xml",
                            System.IO.Path.DirectorySeparatorChar,
                            activeCompany["shortName"])));
                    TextWriter tw = (TextWriter)context["zipWriter"];
                    // This entry is written from the list's whole Xml string rather than with
                    // getXml("setOnly").
                    tw.Write(cwdata.Xml.ToString());
                    tw.Flush();
                }
            }
            catch (Exception e)
            {
                throw new eComException("error executing backupCheckoutWizards.", e);
            } 
        }

        /// <summary>
        /// Writes up to two entries per company, one for company payment terms and one for all
        /// users' payment terms; each entry is skipped when its rule returns no list.
        /// </summary>
        public void backupPaymentProcessors(IApplication app, IRuleContext context,
            IBizObj deployInfo, ZipOutputStream zOut)
        {
            try
            {
                foreach (IBizObj activeCompany in deployInfo["backupCompanies"] as IBizObjList)
                {
                    context["companyId"] = activeCompany["id"];

                    // The rule runs in the same rule group and context, with the company id as its
                    // argument.
                    IResults r = context.RuleGroup.execute(context, "getCompanyPaymentTerms", activeCompany["id"]);
                    IBizObjList data = r.CallResults as IBizObjList;
                    if (data != null)
                    {
                        zOut.PutNextEntry(new ZipEntry(
                            string.Format("data{0}{1}{0}CompanyPaymentProcessors.xml",
                                System.IO.Path.DirectorySeparatorChar,
                                activeCompany["shortName"])));
                        TextWriter tw = (TextWriter)context["zipWriter"];
                        data.getXml("setOnly", tw);
                        tw.Flush();
                    }
                    r = context.RuleGroup.execute(context, "getAllUsersPaymentTerms", activeCompany["id"]);
                    data = r.CallResults as IBizObjList;
                    if (data != null)
                    {
                        zOut.PutNextEntry(new ZipEntry(
                            string.Format("data{0}{1}{0}UserPaymentTerms.xml",
                                System.IO.Path.DirectorySeparatorChar,
                                activeCompany["shortName"])));
                        TextWriter tw = (TextWriter)context["zipWriter"];
                        data.getXml("setOnly", tw);
                        tw.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                throw new eComException("error executing backupPaymentProcessors.", e);
            }
        }

        /// <summary>
        /// Writes TaxDefinitions.xml and QuantityDiscounts.xml per company, each only when its rule
        /// returns a list.
        /// </summary>
        public void backupTaxesDiscounts(IApplication app, IRuleContext context,
            IBizObj deployInfo, ZipOutputStream zOut)
        {
            try
            {
                foreach (IBizObj activeCompany in deployInfo["backupCompanies"] as IBizObjList)
                {
                    context["companyId"] = activeCompany["id"];

                    // The rule receives the company id, and context["companyId"] also holds it for
                    // this iteration.
                    IResults r = context.RuleGroup.execute(context, "getTaxDefinitions", activeCompany["id"]);
                    IBizObjList data = r.CallResults as IBizObjList;
                    if (data != null)
                    {
                        zOut.PutNextEntry(new ZipEntry(
                            string.Format("data{0}{1}{0}TaxDefinitions.xml",
                                System.IO.Path.DirectorySeparatorChar,
                                activeCompany["shortName"])));
                        TextWriter tw = (TextWriter)context["zipWriter"];
                        data.getXml("setOnly", tw);
                        tw.Flush();
                    }
                    // The quantity discounts go into their own entry after the tax definitions, so
                    // within a company the entries keep that order.
                    r = context.RuleGroup.execute(context, "getQuantityDiscounts", activeCompany["id"]);
                    IBizObjList qd = r.CallResults as IBizObjList;
                    if (qd != null)
                    {
                        zOut.PutNextEntry(new ZipEntry(
                            string.Format("data{0}{1}{0}QuantityDiscounts.xml",
                                System.IO.Path.DirectorySeparatorChar,
                                activeCompany["shortName"])));
                        TextWriter tw = (TextWriter)context["zipWriter"];
                        qd.getXml("setOnly", tw);
                        tw.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                throw new eComException("error executing backupTaxesDiscounts.", e);
            }
        }

        public void backupSalesOrders(IApplication app, IRuleContext context,
            IBizObj deployInfo, ZipOutputStream zOut)
        {
        }

        // subscribe this method to the app and component extensions: eCom.executeCompanyBackup
        public void postExtendEComexecuteCompanyBackup(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            // Any failure, including a missing flag, is rethrown as an eComException naming this
            // rule.
            try
            {
                // The deploy info arrives as the third input parameter and the open zip stream as
                // the fourth.
                INameAddressSupport deployInfo = inputParams[2] as INameAddressSupport;
                ZipOutputStream zOut = inputParams[3] as ZipOutputStream;

                IResults result = null;
                // Each flag is unboxed as bool, so a missing flag fails here and lands in the
                // catch below.
                bool performFullBackup = (bool)deployInfo.get("fullCompanyBackup");

                // The product backup always uses the "eComProd" tree here, not a deleted-nodes
                // tree.
                if (performFullBackup || (bool)deployInfo.get("backupCompanyProducts"))
                    result = context.RuleGroup.execute(context, "backupCompanyProducts",
                        "eComProd", deployInfo, zOut);

                // The checkout wizard steps are written after the products, so a full backup's
                // entries follow the order of these checks.
                if (performFullBackup || (bool)deployInfo.get("backupCheckoutWizards"))
                    result = context.RuleGroup.execute(context, "backupCheckoutWizards",
                        deployInfo, zOut);

                // The tax and quantity-discount entries come after the checkout wizard steps.
                if (performFullBackup || (bool)deployInfo.get("backupTaxesDiscounts"))
                    result = context.RuleGroup.execute(context, "backupTaxesDiscounts",
                        deployInfo, zOut);

                // The sales-order backup is called last, with the same deploy info and zip stream.
                if (performFullBackup || (bool)deployInfo.get("backupSalesOrders"))
                    result = context.RuleGroup.execute(context, "backupSalesOrders",
                        deployInfo, zOut);

            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception.
                throw new eComException("error executing postExtendEComexecuteCompanyBackup.", e);
            }
        }

    }
}
