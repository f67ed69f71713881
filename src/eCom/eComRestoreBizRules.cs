using System;
using System.Collections.Generic;

using Swaf;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;

using Alronia;

using ICSharpCode.SharpZipLib.Zip;

using Guid = Swaf.BGuid.Guid;

namespace eCom
{
/// <summary>
/// Restore rules that run after a company restore. They re-import eCom data from the backup zip and
/// remap identifiers through a per-company id map that is shared in the rule context.
/// </summary>
public class eComRestoreBizRules : Alronia.BaseBizRules
{
    //restore company products
    public void restoreCompanyProducts(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
    {
        //Get the backup and restore companies collections
        IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies"); //ID's in current database
        // With a single backup company, every restore company is fed from it. Otherwise the lists
        // are paired by index, so they must be the same length and in the same order.
        IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies"); //ID's from backupfile

        // The active company is switched per target company and is always put back in the finally
        // block, even on failure.
        Guid savedActiveCompanyId = ActiveCompanyId;
        try
        {
            //foreach company, restore all products
            for (int i = 0; i < restoreCompanies.numElements; i++)
            {
                IBizObj rCo = restoreCompanies[i];

                // For example, with one backup and three restore companies, all three copy from
                // backupCompanies[0].
                IBizObj bCo = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[i];

                // find if we are restoring to the company we backed up..
                bool sameCompany = string.Compare((string)bCo.get("shortName"), (string)rCo.get("shortName")) == 0;


                // Rules called below act on the active company, so it must be set before any
                // lookup or update.
                ActiveCompanyId = rCo.get("id") as Guid;

                try 
	            {
                    // The map is keyed by the target short name and stored in the context. Later
                    // restore steps for the same company then see the product ids mapped here.
                    Dictionary<Guid, Guid> idMap = context.get(string.Format("IdMap{0}", rCo.get("shortName"))) as Dictionary<Guid, Guid>;
                    if (idMap == null)
                        context.put(string.Format("IdMap{0}", rCo.get("shortName")), idMap = new Dictionary<Guid, Guid>());

                    // Each file under data/<shortName>/Products/ in the backup company's folder is
                    // treated as a product list.
                    string productLookup = string.Format("data{0}{1}{0}Products{0}",
                        System.IO.Path.DirectorySeparatorChar, bCo.get("shortName"));

                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        string name = zipEntry.Name;
                        // StartsWith also matches nested paths under Products; directory entries
                        // are skipped.
                        if (zipEntry.IsFile && name.StartsWith(productLookup))
                        {
                            string textData = null;
                            using (System.IO.StreamReader rd = new System.IO.StreamReader(zipFile.GetInputStream(zipEntry)))
                            {
                                textData = rd.ReadToEnd();
                            }
                            // Each file is XML text holding a list of eComProduct objects.
                            IBizObjList rtnList = app.bizObjMgr.createList(SourceType.XmlSource, textData, "eComProduct", null);


                            int idx = 0;

                            foreach (IBizObj obj in rtnList)
                            {
                                object parentId = null;
                                idx++;
                                // now find the object by its path name to update the existing one or create it.
                                IBizObj findObj = context.RuleGroup.execute(context, "findArticle",
                                    rCo.get("id"), obj.get("id"), obj.get("uniqueTitle"), obj.get("keyName"), obj.get("treeName"), !sameCompany).CallResults as IBizObj;

                                IBizObj parentObj = null;
                                // No match was found by id, title or key path, so the item's
                                // position in the tree is rebuilt from its key path.
                                if (findObj == null)
                                {
                                    string parentPathName = (string)obj.get("keyName");
                                    
                                    // here we need to pick out the id for the root due to the context being present, need to replace it
                                    parentId = obj.get("parentId");
                                    // A parent restored earlier in this run is looked up by its
                                    // new id, so the source needs parents to come before children.
                                    if (idMap.ContainsKey((Guid)parentId))
                                        parentId = idMap[(Guid)parentId];

                                    // find the parent..
                                    int lastPos;
                                    // Key names are '\r'-separated paths. Segments are removed
                                    // from the end until an ancestor is found. For example,
                                    // "A\rB\rC" tries "A\rB" and then "A".
                                    while ((lastPos = parentPathName.LastIndexOf('\r')) != -1 && parentObj == null)
                                    {
                                        parentObj = context.RuleGroup.execute(context, "findArticle", rCo.get("id"), parentId, null, 
                                            parentPathName = parentPathName.Substring(0, lastPos), obj.get("treeName"), true).CallResults as IBizObj;
                                    }
                                    // With an ancestor found, the item is looked up again under
                                    // that ancestor's path plus its own name.
                                    if (parentObj != null)
                                    {
                                        findObj = context.RuleGroup.execute(context, "findArticle",
                                            rCo.get("id"), obj.get("id"), obj.get("uniqueTitle"), 
                                            string.Format("{0}\r{1}", parentPathName, obj.get("name")), obj.get("treeName"), !sameCompany).CallResults as IBizObj;
                                    }
                                }

                                // Every field is marked dirty so that the update writes them all.
                                // parentId and title are then unmarked if they are unchanged.
                                obj.setAllFieldsDirty();
                                // The parent is the existing item's parent when one matched,
                                // otherwise the ancestor found, otherwise null. The cast at the
                                // parentId map entry below throws when it is null.
                                parentId = (findObj == null) ? (parentObj == null ? null : parentObj.get("id")) : findObj.get("parentId");
                                //put the new ids into the map
                                if (!idMap.ContainsKey((Guid)obj.get("id")))
                                    idMap.Add((Guid)obj.get("id"), (Guid)(findObj != null ? findObj.get("id") : sameCompany ? obj.get("id") : new Guid()));
                                // Only the first mapping of each source id wins. A later item with
                                // the same parentId reuses the earlier mapping.
                                if (!idMap.ContainsKey((Guid)obj.get("parentId")))
                                    idMap.Add((Guid)obj.get("parentId"), (Guid)parentId);
                                if (!idMap.ContainsKey((Guid)obj.get("objectId")))
                                    idMap.Add((Guid)obj.get("objectId"), (Guid)(findObj == null ? idMap[(Guid)obj.get("id")] : findObj.get("objectId")));
                                if (!idMap.ContainsKey((Guid)obj.get("parentHostId")))
                                    idMap.Add((Guid)obj.get("parentHostId"), (Guid)(findObj == null ? parentObj == null ? idMap[(Guid)obj.get("id")] : parentObj.get("parentHostId") : findObj.get("parentHostId")));
                                if (obj.get("rootId") != null && !idMap.ContainsKey((Guid)obj.get("rootId")))
                                    idMap.Add((Guid)obj.get("rootId"), (Guid)(findObj == null ? parentObj == null ? idMap[(Guid)obj.get("id")] : parentObj.get("rootId") : findObj.get("rootId")));

                                // Every id field is rewritten through the map. All keys were added
                                // just above, so these lookups cannot miss.
                                obj.put("id", idMap[(Guid)obj.get("id")]);
                                obj.put("parentId", idMap[(Guid)obj.get("parentId")]);
                                obj.put("objectId", idMap[(Guid)obj.get("objectId")]);
                                obj.put("parentHostId", idMap[(Guid)obj.get("parentHostId")]);
                                if (obj.get("rootId") != null)
                                    obj.put("rootId", idMap[(Guid)obj.get("rootId")]);
                                obj.put("companyId", rCo.get("id"));
                                // The item is inserted when nothing matched; otherwise the
                                // existing record is updated.
                                obj.isNew = findObj == null;

                                // An unchanged parent is not flagged, so the update does not treat
                                // it as a move.
                                if (findObj != null && parentId != null && ((IComparable)parentId).CompareTo(findObj.get("parentId")) == 0)
                                    obj.setDirtyFlag("parentId", false);

                                if (findObj != null && ((IComparable)obj.get("title")).CompareTo(findObj.get("title")) == 0)
                                    obj.setDirtyFlag("title", false);

                                // These flags tell updateProduct that it runs as part of a restore
                                // and that translation work is deferred.
                                context.put("doingArticleRestore", true);
                                // okay update the business object..
                                context.put("delayTranslations", true);

                                context.RuleGroup.execute(context, "updateProduct", obj);
                            }
                        }
                    }
	            }
	            catch(Exception ex)
	            {
		            // Wraps the failure for one company. The finally block still restores the
		            // active company.
		            throw new eComException("error executing restoreCompanyProducts", ex);
	            }
            }
        }
        finally
        {
            ActiveCompanyId = savedActiveCompanyId;
        }
    }

    //restore check out wizards
    public void restoreCheckoutWizards(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
    {
        //Get the backup and restore companies collections
        IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies"); //ID's in current database
        // Pairs backup and restore companies the same way as the product restore.
        IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies"); //ID's from backupfile

        Guid savedActiveCompanyId = ActiveCompanyId;
        try
        {
            //foreach company, restore all precheckout wizards
            for (int i = 0; i < restoreCompanies.numElements; i++)
            {
                IBizObj rCo = restoreCompanies[i];

                IBizObj bCo = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[i];

                // find if we are restoring to the company we backed up..
                bool sameCompany = string.Compare((string)bCo.get("shortName"), (string)rCo.get("shortName")) == 0;

                // Reuses the id map filled in by the product restore, so it must run after
                // restoreCompanyProducts.
                Dictionary<Guid, Guid> idMap = context.get(string.Format("IdMap{0}", rCo.get("shortName"))) as Dictionary<Guid, Guid>;
                if (idMap == null)
                    context.put(string.Format("IdMap{0}", rCo.get("shortName")), idMap = new Dictionary<Guid, Guid>());

                // Only one file per company holds the wizard steps:
                // data/<shortName>/PreCheckoutWizardSteps.xml.
                string wizardLookup = string.Format("data{0}{1}{0}PreCheckoutWizardSteps.xml",
                    System.IO.Path.DirectorySeparatorChar, (string)bCo.get("shortName"));

                foreach (ZipEntry zipEntry in zipFile)
                {
                    string name = zipEntry.Name;

                    //we only need to proccess the checkoutwizard xml file
                    //all others we can ignore
                    if (zipEntry.IsFile &&
                        name.CompareTo(wizardLookup) == 0)
                    {
                        string textData = null;
                        using (System.IO.StreamReader rd = new System.IO.StreamReader(zipFile.GetInputStream(zipEntry)))
                        {
                            textData = rd.ReadToEnd();
                        }
                        IBizObjList rtnList = app.bizObjMgr.createList(SourceType.XmlSource, textData, "eComCheckoutWizardStep", null);

                        foreach (IBizObj obj in rtnList)
                        {
                            // Always replace the company
                            obj.put("companyId", rCo.get("id"));
                            // Conditionally replace the product id
                            if (idMap.ContainsKey(obj.get("product.id") as Guid))
                                obj.put("product.id", idMap[obj.get("product.id") as Guid]);

                            // Delete the checkout.                                
                            context.RuleGroup.execute(context, "deletePreCheckOutWizard", obj);

                            // Conditionally replace the id
                            if (idMap.ContainsKey(obj.get("id") as Guid))
                                obj.put("id", idMap[obj.get("id") as Guid]);

                            // The step is deleted and then added, so a repeated restore replaces
                            // it and does not duplicate it. The delete uses the step's id before
                            // remapping.
                            context.RuleGroup.execute(context, "addPreCheckOutWizard", obj);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new eComException("error executing restoreCompanyProducts", ex);
        }
    }

    //restore payment terms
    public void restorePaymentTerms(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
    {
        //Get the backup and restore companies collections
        IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies"); //ID's in current database
        IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies"); //ID's from backupfile

        Guid savedActiveCompanyId = ActiveCompanyId;
        try
        {
            //foreach company, restore all payment terms
            for (int i = 0; i < restoreCompanies.numElements; i++)
            {
                IBizObj rCo = restoreCompanies[i];

                // Pairs backup and restore companies by index, or all to the single backup
                // company.
                IBizObj bCo = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[i];

                // find if we are restoring to the company we backed up..
                bool sameCompany = string.Compare((string)bCo.get("shortName"), (string)rCo.get("shortName")) == 0;

                Dictionary<Guid, Guid> idMap = context.get(string.Format("IdMap{0}", rCo.get("shortName"))) as Dictionary<Guid, Guid>;
                if (idMap == null)
                    context.put(string.Format("IdMap{0}", rCo.get("shortName")), idMap = new Dictionary<Guid, Guid>());

                // This holds the company-level payment terms file, despite the variable's name.
                string productLookup = string.Format("data{0}{1}{0}CompanyPaymentTerms.xml",
                    System.IO.Path.DirectorySeparatorChar, bCo.get("shortName"));

                string userPaymentTermLookup = string.Format("data{0}{1}{0}UserPaymentTerms.xml",
                    System.IO.Path.DirectorySeparatorChar, bCo.get("shortName"));


                foreach (ZipEntry zipEntry in zipFile)
                {
                    string name = zipEntry.Name;

                    //only one of these files will exist based on context,
                    //so the other one will cause it to drop out.
                    if (zipEntry.IsFile &&
                        name.CompareTo(productLookup) == 0)
                    {
                        //process the company payment terms
                        string textData = null;
                        using (System.IO.StreamReader rd = new System.IO.StreamReader(zipFile.GetInputStream(zipEntry)))
                        {
                            textData = rd.ReadToEnd();
                        }
                        IBizObjList rtnList = app.bizObjMgr.createList(SourceType.XmlSource, textData, "eComPaymentTerm", null);

                        foreach (IBizObj obj in rtnList)
                        {
                            //all we need to do here is update one. If it exists, the lookup on just the name and title will
                            //pull it back. There should only be three records... no chance of duplicates. If for some reason
                            //one is accidently removed, it will get restored here...
                            obj.isNew = false;
                            context.RuleGroup.execute(context, "updateCompanyPaymentTerm", rCo.get("id"), obj);
                        }
                    }
                    else if (zipEntry.IsFile &&
                        name.CompareTo(userPaymentTermLookup) == 0)
                    {
                        //process the user payment terms
                        string textData = null;
                        using (System.IO.StreamReader rd = new System.IO.StreamReader(zipFile.GetInputStream(zipEntry)))
                        {
                            textData = rd.ReadToEnd();
                        }
                        IBizObjList rtnList = app.bizObjMgr.createList(SourceType.XmlSource, textData, "eComPaymentTerm", null);

                        foreach (IBizObj obj in rtnList)
                        {
                            // Within the same company, user ids are kept. Otherwise each source
                            // user maps to one new Guid, which is shared across repeated records.
                            if (!sameCompany)
                            {
                                Guid newId = null;
                                // TryGetValue leaves newId at default on a miss. A fresh Guid is
                                // then stored, so the same user maps the same way on later
                                // records.
                                if (!idMap.TryGetValue(obj.get("userId") as Guid, out newId))
                                    idMap.Add(obj.get("userId") as Guid, newId = new Guid());
                                obj.put("userId", newId);
                            }

                            //all we need to do here is update one. If it exists, the lookup on just the name and title will
                            //pull it back. If the user doesn't exists, we'll generate a new fake user (dummy) so that the
                            //record can be done without server constraints...
                            obj.isNew = false;
                            context.RuleGroup.execute(context, "updateUserPaymentTerm", obj);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new eComException("error executing restoreCompanyProducts", ex);
        }
    }

    //restore taxes and discounts
    public void restoreTaxesDiscounts(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
    {
        //Get the backup and restore companies collections
        IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies"); //ID's in current database
        IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies"); //ID's from backupfile

        Guid savedActiveCompanyId = ActiveCompanyId;
        try
        {
            //foreach company, restore all taxes and discounts
            for (int i = 0; i < restoreCompanies.numElements; i++)
            {
                IBizObj rCo = restoreCompanies[i];

                IBizObj bCo = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[i];

                // find if we are restoring to the company we backed up..
                bool sameCompany = string.Compare((string)bCo.get("shortName"), (string)rCo.get("shortName")) == 0;
            }
        }
        catch (Exception ex)
        {
            throw new eComException("error executing restoreCompanyProducts", ex);
        }
    }

    //restore sales orders
    public void restoreSalesOrders(IApplication app, IRuleContext context, IBizObj bkInfo, ZipFile zipFile)
    {
        //Get the backup and restore companies collections
        IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies"); //ID's in current database
        IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies"); //ID's from backupfile

        Guid savedActiveCompanyId = ActiveCompanyId;
        try
        {
            //foreach company, restore all sales orders
            for (int i = 0; i < restoreCompanies.numElements; i++)
            {
                IBizObj rCo = restoreCompanies[i];

                IBizObj bCo = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[i];

                // find if we are restoring to the company we backed up..
                bool sameCompany = string.Compare((string)bCo.get("shortName"), (string)rCo.get("shortName")) == 0;
            }
        }
        catch (Exception ex)
        {
            throw new eComException("error executing restoreCompanyProducts", ex);
        }
    }

    /// <summary>
    /// Restore company information, after the company has been backed up.
    /// This is called after the BizRule.restoreCompany and it passes in the 
    /// zipFile that contains all the backup information for the database.
    /// </summary>
    /// <param name="app">The App Context.</param>
    /// <param name="context">Ruleset Context</param>
    /// <param name="returnValue">null</param>
    /// <param name="inputParams">Method input parameters.</param>
    public void postExtendEComexecuteCompanyRestore(IApplication app, IRuleContext context, Object returnValue, object[] inputParams)
    {
        // Execute each restore rule in turn.
        try
        {
            // inputParams[2] is the restore info carrying restoreCompanies and backupCompanies;
            // inputParams[3] is the backup archive.
            INameAddressSupport preCompanies = inputParams[2] as INameAddressSupport;

            ZipFile zipFile = inputParams[3] as ZipFile;


            IResults results = null;

            // The order matters. Products fill the id map that the checkout wizards and payment
            // terms rely on.
            results = context.RuleGroup.execute(context, "restoreCompanyProducts", preCompanies, zipFile);
            // A rule failure comes back in the results and is rethrown here, so later restore
            // steps do not run.
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;

            results = context.RuleGroup.execute(context, "restoreCheckoutWizards", preCompanies, zipFile);
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;

            results = context.RuleGroup.execute(context, "restorePaymentTerms", preCompanies, zipFile);
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;

            results = context.RuleGroup.execute(context, "restoreTaxesDiscounts", preCompanies, zipFile);
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;

            results = context.RuleGroup.execute(context, "restoreSalesOrders", preCompanies, zipFile);
            if (results.ExceptionInfo != null) throw results.ExceptionInfo;
        }
        catch (Exception ex)
        {
            throw new eComException("error executing postExtendEComexecuteCompanyRestore.", ex);
        }
    }
}
}
