/*
 * Builds the checkout wizard step lists for a sales order. Pre-checkout steps come from company
 * data, and getCheckoutWizardSteps_MoreSteps adds fixed steps chosen from the order's contents and
 * company settings. getSalesOrderWizardProducts adds one step per unit of each product that has
 * its own wizard page. Every step copies display fields from an article found by unique title,
 * using s_articleFieldsToCopy. getDefinedEComProductWizards lists the wizard pages found on disk
 * for a drop-down, with ids that stay the same between calls.
 */
#region Using directives

using System;

using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Logging;
using Swaf.Resource;

using System.IO;
using Swaf.BGuid;
using System.Collections.Generic;
using Alronia;
using Swaf.Config;
using Swaf.Security;
using Articles;
using Guid = Swaf.BGuid.Guid;

#endregion Using directives

namespace eCom
{
	public partial class eComBizRules : BaseBizRules
	{
        /// <summary>
        /// preCheckoutSteps is set only when getPreCheckOutWizardSteps returns a list.
        /// </summary>
        public IBizObj getCheckOutWizard(IApplication app, IRuleContext context)
        {
            IBizObj result = app.bizObjMgr.create("eComCheckoutWizardOptions");
            IBizObjList preStepsList = context.RuleGroup.execute(context, "getPreCheckOutWizardSteps").CallResults as IBizObjList;
            if (preStepsList != null)
                result["preCheckoutSteps"] = preStepsList;
            return result;
        }

        public IBizObjList getPreCheckOutWizardSteps(IApplication app, IRuleContext context)
        {
            FlexiMap input = new FlexiMap();
            input["companyId"] = ActiveCompanyId;
            IBizObjList preSteps = app.appData["DA.eCom.GetPreCheckOutWizardSteps", input] as IBizObjList;
            // A null list from the data call throws here. Example: viewName "Terms.aspx" is stored
            // as "<sitePath>/Terms.aspx", and its article is looked up by the title
            // "TermsCheckWizardStep".
            foreach (IBizObj step in preSteps)
            {
                string viewName = (string)step["viewName"];
                step["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$") + "/" + viewName;
                // The stored viewName keeps the full path, while only the local copy loses ".aspx"
                // (5 characters) before it is used as the article title.
                if (viewName.EndsWith(".aspx", StringComparison.CurrentCultureIgnoreCase))
                    viewName = viewName.Substring(0, viewName.Length - 5);

                setupWizardStepArticleContent(step, viewName);
            }
            return preSteps;
        }

        public void addPreCheckOutWizard(IApplication app, IRuleContext context, IBizObj step)
        {
            // Adds the step through the AddPreCheckOutWizardStep data call, with the step object
            // as both input and value.
            app.appData["DA.eCom.AddPreCheckOutWizardStep", step] = step;
        }

        public void deletePreCheckOutWizard(IApplication app, IRuleContext context, IBizObj step)
        {
            // Removes the step through the DeletePreCheckOutWizardStep data call, with the step
            // object as both input and value.
            app.appData["DA.eCom.DeletePreCheckOutWizardStep", step] = step;
        }

        /// <summary>
        /// Starts from the pre-checkout steps and appends review, optional registration, contact,
        /// optional shipping and payment steps, then the completion step, and finally numbers every
        /// step.
        /// </summary>
        public IBizObjList getCheckoutWizardSteps_MoreSteps(IApplication app, IRuleContext context, Guid salesOrderId)
        {
            IResults pcoWizardStepsResults = context.RuleGroup.execute(context, "getPreCheckOutWizardSteps");
            IBizObjList checkOutSteps = pcoWizardStepsResults.CallResults as IBizObjList;

            bool product_has_cost = false;
            bool pickup_from_office = false;
            FlexiMap input = new FlexiMap();
            input["orderId"] = salesOrderId;
            IBizObjList salesOrderItems = app.appData["DA.eCom.GetSalesOrderItemsWithProductDetails", input] as IBizObjList;
            // product_has_cost is set when any item's total is above 0. pickup_from_office is set
            // when any item's shippingBoxOption is not NotShippable. The scan stops early once
            // both are set.
            foreach (IBizObj itm in salesOrderItems)
            {
                if ((decimal)itm["total"] > 0) product_has_cost = true;
                if ((int)itm["product.shippingBoxOption"] != (int)ShippingBoxOption.NotShippable) pickup_from_office = true;
                if (product_has_cost && pickup_from_office) break;
            }

            // The review step is always added and is the only added step marked optional.
            IBizObj wizStep = checkOutSteps.insertNew();
            wizStep["completeOption"] = WizStepOptions.optional;
			wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutReview.aspx");
            setupWizardStepArticleContent(wizStep, "CheckoutReview");

            bool hasAuthenticatedUser = Cmn.IsTrue(CurrentUser["authenticated"]);
            bool requireAuthenticatedUserToCheckout = Cmn.IsTrue(ActiveCompany["settings.requireAuthenticatedUserToCheckout"]);
            // The registration step is added only for a user who is not authenticated at a company
            // that requires login to check out.
            if (!hasAuthenticatedUser && requireAuthenticatedUserToCheckout)
            {
                wizStep = checkOutSteps.insertNew();
                wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/UserRegistration.aspx");
                setupWizardStepArticleContent(wizStep, "UserRegistration");
            }

            wizStep = checkOutSteps.insertNew();
            wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
			wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutContactInfo.aspx");
            setupWizardStepArticleContent(wizStep, "CheckoutContactInfo");

            // The shipping step needs both flags, which can come from different items: one item
            // that costs money and one that ships.
            if (pickup_from_office && product_has_cost)
            {
                wizStep = checkOutSteps.insertNew();
                wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutShippingOptions.aspx");
                setupWizardStepArticleContent(wizStep, "CheckoutShippingOptions");
            }

            // No steps are added for NoPaymentTerms. A count above OnePaymentTerm adds the payment
            // options step and then payment info, and exactly one term adds only payment info.
            int numPaymentTerms = (int)ActiveCompany["settings.numPaymentTerms"];
            if (product_has_cost && numPaymentTerms != (int)CompanysNumPaymentTerms.NoPaymentTerms)
            {
                if (numPaymentTerms > (int)CompanysNumPaymentTerms.OnePaymentTerm)
                {
                    wizStep = checkOutSteps.insertNew();
                    wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                    wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutPaymentOptions.aspx");
                    setupWizardStepArticleContent(wizStep, "CheckoutPaymentOptions");                
                }

                wizStep = checkOutSteps.insertNew();
                wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutPaymentInfo.aspx");
                setupWizardStepArticleContent(wizStep, "CheckoutPaymentInfo");
            }

            // The completion step is always added last and has no completeOption set.
            wizStep = checkOutSteps.insertNew();
            wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/CheckoutComplete.aspx");
            setupWizardStepArticleContent(wizStep, "CheckoutComplete");
            
            // Numbering starts at 1 and covers the pre-checkout steps too. Two pre-steps plus
            // review, contact and complete give 1 to 5.
            for (int i = 0; i < checkOutSteps.numElements; i++)
                checkOutSteps[i]["index"] = i + 1;

            return checkOutSteps;
        }

        protected void setupWizardStepArticleContent(IBizObj wizStep, string wizStepArticleUniqueTitle)
        {
            // Example: "CheckoutReview" is looked up as "CheckoutReviewCheckWizardStep". A system
            // message article with that title is created when none exists, and fields are copied
            // only if an article is obtained.
            wizStepArticleUniqueTitle += "CheckWizardStep";
            IBizObj tmpWizSetpArt = App.ruleMgr.execute("getArticleDetail",
                wizStepArticleUniqueTitle, null, false, DetailLevel.idAndTitle, false, true, null).CallResults as IBizObj;
            if (tmpWizSetpArt == null)
                tmpWizSetpArt = App.ruleMgr.execute("createSystemMessageArticleFromUniqueTitle", wizStepArticleUniqueTitle).CallResults as IBizObj;
            if (tmpWizSetpArt != null)
            {
                foreach (string propertyName in s_articleFieldsToCopy)
                    wizStep[propertyName] = tmpWizSetpArt[propertyName];
            }
        }

        /// <summary>
        /// Starts with an initial step, adds a payment info step when it applies, then one step per
        /// unit of each item with a checkout wizard. It may insert a default membership step at
        /// insertProdWizardStepIndex.
        /// </summary>
        public IBizObjList getSalesOrderWizardProducts(IApplication app, IRuleContext context, Guid salesOrderId)
        {
            bool requireUMAccountProduct = false;
            IBizObjList steps = app.bizObjMgr.createList("eComCheckoutWizardStep");
            Dictionary<string, IBizObj> viewNameToWizStepArt = new Dictionary<string, IBizObj>();
            // Starts at 1, right after the initial step, and moves past the payment info step when
            // that is added, so an inserted membership step lands after both.
            int insertProdWizardStepIndex = 1;

            IBizObj wizStep = steps.insertNew();
            wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;

            // The initial step takes its text from the "InitialCheckoutWizard" article and has no
            // viewName.
            IBizObj wizStepArt = app.ruleMgr.execute(context, "getArticleDetail",
    "InitialCheckoutWizard", null, false, DetailLevel.idAndTitle, false, true, null).CallResults as IBizObj;
            if (wizStepArt != null)
            {
                foreach (string propertyName in s_articleFieldsToCopy)
                    wizStep[propertyName] = wizStepArt[propertyName];
            }

            bool product_has_cost = false;

            FlexiMap input = new FlexiMap();
            input["orderId"] = salesOrderId;
            IBizObjList orderItems = app.appData["DA.eCom.GetSalesOrderItemsWithProductDetails", input] as IBizObjList;
            foreach (IBizObj itm in orderItems)
            {
                if ((decimal)itm["total"] > 0)
                {
                    product_has_cost = true;
                    break;
                }
            }

            // IF HAS PAYMENT TERMS AND HAS ITEMS THAT COST MONEY ADD THE ACCOUNT INFO PAGE
            if ((bool)ActiveCompany["settings.hasPaymentTerms"])
            {
                // The payment info step is added only when settings.hasPaymentTerms is true and at
                // least one item costs money.
                if (product_has_cost)
                {
                    wizStep = steps.insertNew();
                    wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
					wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$/std/PaymentInfo.aspx");
                    wizStepArt = app.ruleMgr.execute(context, "getArticleDetail",
                        "PaymentInfoWizard", null, false, DetailLevel.idAndTitle, false, true, null).CallResults as IBizObj;
                    if (wizStepArt != null)
                    {
                        foreach (string propertyName in s_articleFieldsToCopy)
                            wizStep[propertyName] = wizStepArt[propertyName];
                    }
                    insertProdWizardStepIndex++;
                }
            }

            //Since there isnt an extended field on the company object, there is no safe way to determine
            //whether 'Calculated' or 'Selectable' is the newest option selected, thus using string comparison
            //thus if it is not "createCalculated" (the old default) then it is the default "createUser"
            bool userMembershipProductIsCreateCalculated = true;
            // userMembershipProductIsCreateCalculated is false exactly when
            // settings.defaultCreateNewUser is "createCalculated", and true otherwise. A null
            // setting throws at ToString.
            if (((string)ActiveCompany["settings.defaultCreateNewUser"]).ToString().CompareTo("createCalculated") == 0)
                userMembershipProductIsCreateCalculated = false;

            // Each unit gets its own step. Quantity 3 gives three steps with indexInQuantity 0, 1
            // and 2. A unit whose product.id text starts with "um" in any case is skipped while
            // the flag is false.
            foreach (IBizObj itm in orderItems)
            {
                if (!Cmn.IsEmpty((string)itm["product.checkoutWizard"]))
                {
                    int qty = (int)itm["quantity"];
                    // ADD A SEPARATE STEP FOR EACH ITEM                                  
                    for (int j = 0; j < qty; j++)
                    {
                        string partId = itm["product.id"].ToString();
                        bool isUserMembershipProduct = partId.ToLower().StartsWith("um");
                        if (isUserMembershipProduct && !userMembershipProductIsCreateCalculated)
                            continue;

                        wizStep = steps.insertNew();
                        wizStep["product.partId"] = itm["product.partId"];
                        wizStep["product.id"] = itm["product.id"];
                        wizStep["salesOrderItemId"] = itm["id"];
                        wizStep["orderItemCombinedPartId"] = itm["calculatedProductPartId"];
                        wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                        wizStep["indexInQuantity"] = j;
                        string checkoutWizard = (string)itm["product.checkoutWizard"];
                        // The viewName is the resolved site path followed by the product's
                        // checkoutWizard path, with no separator added.
                        wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$") + checkoutWizard;

                        if (((string)wizStep["product.partId"]).ToLower().StartsWith("um"))
                            requireUMAccountProduct = true;
                        // Lookups are cached per checkoutWizard path, including null results, so
                        // each distinct page's article is fetched at most once per call.
                        if (!viewNameToWizStepArt.TryGetValue(checkoutWizard, out wizStepArt))
                            viewNameToWizStepArt[checkoutWizard] = wizStepArt = app.ruleMgr.execute(context, "getArticleDetail",
                                checkoutWizard, null, false, DetailLevel.idAndTitle, false, true, null).CallResults as IBizObj;
                        if (wizStepArt != null)
                        {
                            foreach (string propertyName in s_articleFieldsToCopy)
                                wizStep[propertyName] = wizStepArt[propertyName];
                        }
                    }
                }
            }

            // if the user is not logged in and there is no um account product in his cart
            // and the users membership product is a registered one
            if (!((bool)CurrentUser["authenticated"] || requireUMAccountProduct) && userMembershipProductIsCreateCalculated)
            {
                // see if there is a default user membership product setup
                string productPartIdDefaultMemebershipIdPrefix = ActiveCompany["settings.defaultUserMembershipProductPartId"] as string;
                // Runs only when the user is not authenticated, no step for a part id starting
                // with "um" was added, and the flag is true. It then uses the default membership
                // product set in the company settings.
                if (!Cmn.IsEmpty(productPartIdDefaultMemebershipIdPrefix))
                {
                    IResults pdr = context.RuleGroup.execute(context, "getProductDetailsFromPartId",
                        productPartIdDefaultMemebershipIdPrefix);
                    IBizObj productDetails = pdr.CallResults as IBizObj;
                    if (productDetails != null)
                    {
                        wizStep = app.bizObjMgr.create("eComCheckoutWizardStep");
                        wizStep["product.partId"] = productDetails["partId"];
                        wizStep["product.id"] = productDetails["id"];

                        string checkoutWizard = (string)productDetails["checkoutWizard"];
                        wizStep["viewName"] = BaseBizRule.App.resMgr.resolve("$CmpSetting(sitePath)$") + checkoutWizard;
                        wizStep["completeOption"] = WizStepOptions.mustCompleteBeforeMoveForward;
                        // The article title is the file name after the last slash or backslash,
                        // for example "/CheckOutWizards/Member.aspx" gives "Member.aspx".
                        int index = checkoutWizard.LastIndexOfAny(new char[] { '/', '\\' });
                        if (index != -1)
                            checkoutWizard = checkoutWizard.Substring(index + 1);
                        wizStepArt = app.ruleMgr.execute(context, "getArticleDetail",
                            checkoutWizard, null, false, DetailLevel.idAndTitle, false, true, null).CallResults as IBizObj;
                        if (wizStepArt != null)
                        {
                            foreach (string propertyName in s_articleFieldsToCopy)
                                wizStep[propertyName] = wizStepArt[propertyName];
                        }

                        // The step is created outside the list and then inserted at the computed
                        // index, not appended at the end.
                        steps.Insert(insertProdWizardStepIndex, wizStep);
                    }
                    else
                    {
                        // Reached when a membership part id is configured but the product lookup
                        // returns no object. pdr.ExceptionInfo may be null.
                        throw new eComException("There is a default user membership setup, but an exception occurred while getting it",
                            pdr.ExceptionInfo);
                    }
                }
            }

            return steps;
        }

        /// <summary>
        /// Fixed ids handed out in order: the first goes to the "No Checkout Wizard" entry and the
        /// rest go to the first wizard files found.
        /// </summary>
        private static Guid[] s_madeupWizardStepIdsForDropDown = new Guid[]
        {
            new Guid("24C60059-2932-478f-8756-90EBB082A9A5"),
            new Guid("0F7EB53D-C952-44f1-9DBE-5A71E4CADB38"),
            new Guid("D180ECCB-A8FD-4b77-A6A3-FEBA3AE1E563"),
            new Guid("E99C519C-2A5D-4cf7-8DA9-28DB07158DC6"),
            new Guid("E8E874E9-E805-40ca-BBA0-FB8E14A5F836"),
            new Guid("D36887EF-D64B-4706-84F8-CF39132BBABA")
        };

        /// <summary>
        /// Lists a "no wizard" entry followed by one entry for each .aspx file in the company's
        /// CheckOutWizards folder, giving each a title, a viewName and an id for the drop-down.
        /// </summary>
        public IBizObjList getDefinedEComProductWizards(IApplication app, IRuleContext context)
        {
            IBizObjList result = app.bizObjMgr.createList("eComCheckoutWizardStep");

            IBizObj wizStep;
            wizStep = result.insertNew();
            wizStep["title"] = "- No Checkout Wizard -";
            int stepCount = 0;
            wizStep["id"] = s_madeupWizardStepIdsForDropDown[stepCount++];

            string aspxCheckoutWizardFolderPath = "CheckOutWizards";
            // prepend the sitepath if any to make it 'ours'
            string sitePath = ((string)ActiveCompany["settings.sitePath"]).ToString();
            if (sitePath.Length > 0) aspxCheckoutWizardFolderPath = Cmn.pathCombine( sitePath.Substring(1),
                aspxCheckoutWizardFolderPath );
            string aspxCheckoutWizardFolder = app.resMgr.resolve("$ConfigParam1$" + aspxCheckoutWizardFolderPath);
            if (aspxCheckoutWizardFolder.StartsWith("file://"))
                aspxCheckoutWizardFolder = aspxCheckoutWizardFolder.Substring(7);
            if (Directory.Exists(aspxCheckoutWizardFolder))
            {
                string[] wizardAspxFiles = Directory.GetFiles(aspxCheckoutWizardFolder, "*.aspx");
                foreach (string wizardAspxFile in wizardAspxFiles)
                {
                    FileInfo fileInfo = new FileInfo(wizardAspxFile);

                    wizStep = result.insertNew();
                    // The first five files take the remaining fixed ids. Later files get a Guid
                    // built from the MD5 hash of the file name, so the same name maps to the same
                    // id on every call. Directory.GetFiles does not promise an order, so which
                    // files take the fixed ids follows enumeration order.
                    wizStep["id"] = stepCount < s_madeupWizardStepIdsForDropDown.Length
                        ? s_madeupWizardStepIdsForDropDown[stepCount++]
                        : new Guid(new System.Guid(System.Security.Cryptography.MD5.Create().ComputeHash(
                            System.Text.Encoding.UTF8.GetBytes(fileInfo.Name))).ToString());
                    // The title drops ".aspx", so "Member.aspx" becomes "Member". viewName is
                    // "/CheckOutWizards/Member.aspx", without the site path.
                    wizStep["title"] = fileInfo.Name.Substring(0, fileInfo.Name.Length - 5);
                    wizStep["viewName"] = string.Format("/CheckOutWizards/{0}", fileInfo.Name);
                }
            }

            return result;
        }
	}
}
