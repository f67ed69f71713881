/*
 * Holds several separate pieces of an article-based application: a product-management business
 * process and a payment-method process for the eCom GUI, blog business rules that create and move
 * blog articles for users and companies, static helpers for backup and restore, and simple form
 * field validators. The product process builds on article management. It sets its own rule names
 * and tree name, and adds a SetAsChildArticle action whose trigger is setAsChild. It also keeps a
 * placeholder new product at the end of its list, and that product's id stays in session state
 * under newInsertedId until the product is updated. Each blog rule takes a resultValue and returns
 * it, either unchanged or with a template name appended. The validators return null for a valid
 * value and a short message otherwise.
 */
namespace eCom.Gui {
    using System;
    using System.Collections;
    using Swaf;
    using Swaf.Container;
    using Swaf.BizObj;
    using Swaf.Gui;
    using Swaf.Security;
    using Articles.Gui;

    /// <summary>
    /// Product management process that fetches, updates and deletes products through the rule names
    /// set in setupRuleNames.
    /// </summary>
    public class eComProductBizProc : ArticleManagementBizProc {
        /// <summary>
        /// Compared with CurrentEditPrivilege when the action is created, so the action's third
        /// argument is true only for privileges above 6.
        /// </summary>
        private const int SetAsChildPrivilegeLevel = 6;
        /// <summary>
        /// These two availabilities are chosen by updateActionState according to CanEdit.
        /// </summary>
        private const ActionAvailability EditableAvailability = (ActionAvailability)3;
        private const ActionAvailability ReadOnlyAvailability = (ActionAvailability)1;

        public eComProductBizProc(ActiveBizProc procState) : base(procState) {
            m_canChangeDetailsBizRule = false;
        }

        protected override void setupRuleNames() {
            base.setupRuleNames();
            m_getBizObjListRule = "getProducts";
            m_getBizObjDetailsRule = "getProductDetail";
            m_updateBizObjRule = "updateProduct";
            m_deleteBizObjRule = "deleteProduct";
            // A missing or empty objectTreeName in the process state defaults to eComProd, the
            // same tree name that createNewBizObj puts on new products.
            string treeName = m_procState.get("objectTreeName") as string;
            if (treeName == null || treeName.Length == 0)
                m_procState.put("objectTreeName", "eComProd");
        }

        /// <summary>
        /// The details rule runs only when the first parameter, as built by
        /// getDetailsBizRuleParameters, is non-null; a null array also skips it.
        /// </summary>
        protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams) {
            return ruleParams != null && ruleParams[0] != null;
        }

        /// <summary>
        /// Links the current product to an article by running createArticleAssociation with a map
        /// of the product id, the given article info and the association name eComProd. With no
        /// current product or a null artInfo, it adds an error message instead.
        /// </summary>
        public void setAsChild(object artInfo) {
            IBizObj product = CurrentBizObj;
            if (product != null && artInfo != null) {
                FlexiMap association = new FlexiMap();
                association.put("relatedItemId", product.get("id"));
                association.put("articleId", artInfo);
                association.put("associationName", "eComProd");
                App.ruleMgr.execute("createArticleAssociation", new object[] { association });
            }
            else
                m_procState.BPC.Messenger.add("Error-ArticleAssociationException", (INameAddressSupport)null);
        }

        protected override void setupActions() {
            base.setupActions();
            // The trigger is setAsChild, with no parameters. The enabled flag is fixed here at
            // setup from the edit privilege, while updateActionState refreshes the availability on
            // each call.
            Actions.addAction(new GenericAction("SetAsChildArticle", true, (int)CurrentEditPrivilege > SetAsChildPrivilegeLevel, this, new ActionParamTrigger(setAsChild), new IActionParameter[0]));
        }

        public override void updateActionState() {
            // After the base refresh, the SetAsChildArticle action's availability follows CanEdit.
            base.updateActionState();
            ((GenericAction)Actions["SetAsChildArticle"]).Availability = CanEdit ? EditableAvailability : ReadOnlyAvailability;
        }

        /// <summary>
        /// The product and payment method processes both use the current principal's privilege on
        /// the ManageProducts app function.
        /// </summary>
        public override Privileges CurrentEditPrivilege {
            get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
        }

        public override IBizObj createNewBizObj() {
            // Dirty flags are cleared after treeName is set, so the new object starts with no
            // modified fields.
            IBizObj product = setupNewBizObj(App.bizObjMgr.create(BizObjTypeName));
            product.put("treeName", "eComProd");
            product.clearDirtyFlags();
            return product;
        }

        protected override string BizObjTypeName {
            get { return "eComProduct"; }
        }

        /// <summary>
        /// The update rule receives only the business object itself.
        /// </summary>
        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj) {
            return new object[] { bizObj };
        }

        /// <summary>
        /// Drops the last parameter that the base class supplies while keeping the order of the
        /// rest; for example a base array of [key, x, y] becomes [key, x].
        /// </summary>
        protected override object[] getDetailsBizRuleParameters(object bizObjKey) {
            object[] baseParams = base.getDetailsBizRuleParameters(bizObjKey);
            object[] ruleParams = new object[baseParams.Length - 1];
            Array.Copy(baseParams, ruleParams, ruleParams.Length);
            return ruleParams;
        }

        /// <summary>
        /// The autoAddMode value in the process state turns on appending a blank product after a
        /// list load whose last item is not already new.
        /// </summary>
        protected bool InAutoAddMode {
            get { return Cmn.IsTrue(m_procState.get("autoAddMode")); }
        }

        protected override void getBizObjList() {
            base.getBizObjList();
            // A placeholder is appended when the list is empty, or in auto-add mode when the last
            // element is not new. For example, with three saved products and auto-add on, a fourth
            // new product is added; if the last item is already new, none is added.
            if (m_bizobjs != null && (m_bizobjs.numElements == 0 || (InAutoAddMode && !m_bizobjs[m_bizobjs.numElements - 1].isNew))) {
                IBizObj newProduct = createNewBizObj();
                // Reuses the id stored in session state under newInsertedId, so repeated list
                // loads give the placeholder the same id; a new Guid is created and stored only
                // when none exists.
                Swaf.BGuid.Guid newId = State.State.get("newInsertedId") as Swaf.BGuid.Guid;
                if (newId == null)
                    State.State.put("newInsertedId", newId = new Swaf.BGuid.Guid());
                newProduct.put("id", newId);
                // Clears the dirty flag set by putting the id, so the placeholder appears
                // unmodified.
                newProduct.clearDirtyFlags();
                ((IList)m_bizobjs).Add(newProduct);
                // When the placeholder is the only item, its id is also stored as id in the
                // process state.
                if (m_bizobjs.numElements == 1)
                    m_procState.put("id", newId);
            }
        }

        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate) {
            // Updating the placeholder clears newInsertedId, so the next list load makes a fresh
            // Guid. Updating any other product leaves the stored id in place.
            Swaf.BGuid.Guid newId = State.State.get("newInsertedId") as Swaf.BGuid.Guid;
            if (newId != null && newId.CompareTo(obj.get("id")) == 0)
                State.State.put("newInsertedId", (object)null);
            return base.updateBizObj(obj, callAfterUpdate);
        }

        /// <summary>
        /// The message gets the updated product under the key product, so the message text can
        /// refer to it.
        /// </summary>
        protected override void showUpdateSuccessfulMessage(IBizObj bizObj) {
            FlexiMap messageInfo = new FlexiMap();
            messageInfo["product"] = bizObj;
            m_procState.BPC.Messenger.add("Info-ProductUpdatedSuccessfully", messageInfo);
        }
    }

    /// <summary>
    /// Payment method process that names only the list, details and update rules. Unlike the
    /// product process, its setupRuleNames does not call base.
    /// </summary>
    public class eComPaymentMethodBizProc : BaseBusinessProcess {
        public eComPaymentMethodBizProc(ActiveBizProc procState) : base(procState) {
        }

        public override Privileges CurrentEditPrivilege {
            get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
        }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getPaymentMethods";
            m_getBizObjDetailsRule = "getPaymentMethodDetails";
            m_updateBizObjRule = "updatePaymentMethods";
        }

        /// <summary>
        /// Adds no actions beyond those of the base process.
        /// </summary>
        protected override void setupActions() {
            base.setupActions();
        }
    }
}

namespace Blog {
    using System;
    using Swaf;
    using Swaf.Container;
    using Swaf.BizObj;
    using Swaf.BizRule;
    using Alronia;

    /// <summary>
    /// Rule handlers that keep blog articles in step with the blogEnabled settings of users and
    /// companies, and that add blog displays to template lists.
    /// </summary>
    public class BlogBizRules : BaseBizRules {
        /// <summary>
        /// Privilege given for a user's own newly created blog article.
        /// </summary>
        private const int BlogOwnerPrivilege = 8;
        /// <summary>
        /// Privilege given to company groups on new Blogs and DisabledBlogs articles; it is also
        /// the ceiling at or below which a group's privilege is set to this value.
        /// </summary>
        private const int BlogReaderPrivilege = 3;
        private const DetailLevel BlogArticleDetailLevel = (DetailLevel)4;

        /// <summary>
        /// Reads the user from inputParams[2]. When the user's blogEnabled is true, it makes sure a
        /// Blog article exists; a new one gets privilege 8 for the user, and an existing one is
        /// moved back under the Blogs group if needed. When blogEnabled is false, the user's blog
        /// article is moved under DisabledBlogs. The return is always resultValue.
        /// </summary>
        public System.Object checkForUserBlogArticleSet(IApplication app, IRuleContext context, System.Object resultValue, System.Object[] inputParams) {
            FlexiMap titleInfo = new FlexiMap();
            titleInfo.put("companyId", ActiveCompanyId);
            titleInfo.put("treeName", "Articles");
            IBizObj user = inputParams[2] as IBizObj;
            if (user != null) {
                // The article's title comes from the user's key (a key of jsmith gives "jsmith
                // Blog"), and getArticleDetail looks the article up by that title; the display
                // name uses userName instead.
                string blogTitle = user.KeyValue.ToString() + " Blog";
                if (true.Equals(user.get("settings.blogEnabled"))) {
                    IResults rc = app.ruleMgr.execute(context, "checkForAssociatedArticleCreateIfNeeded", new object[] {
                        "Blog", user.get("id"), string.Format("{0} Blog", user.get("userName")), blogTitle, "Blogs" });
                    IBizObj blog = rc.CallResults as IBizObj;
                    if (blog != null) {
                        if (blog.isNew) {
                            IBizObj appFunction = app.bizObjMgr.create("AppFunction");
                            appFunction.put("id", blog.get("id").ToString());
                            appFunction.put("privilege", BlogOwnerPrivilege);
                            app.ruleMgr.execute(context, "updateUserGroupAppFunctions", new object[] { user.get("id"), appFunction });
                        }
                        else {
                            titleInfo.put("uniqueTitle", "Blogs");
                            IBizObj blogsGroup = app.appData.get("DA.Articles.GetArticleIdByUniqueTitle", titleInfo) as IBizObj;
                            // A blog whose parent is not the Blogs group, such as one moved under
                            // DisabledBlogs by the branch below, is fetched again and moved back
                            // under Blogs.
                            if (((IComparable)blog.get("parentId")).CompareTo(blogsGroup.get("id")) != 0) {
                                IBizObj article = context.RuleGroup.execute(context, "getArticleDetail", new object[] {
                                    blogTitle, null, false, BlogArticleDetailLevel, false, false, null }).CallResults as IBizObj;
                                article.put("parentId", blogsGroup.get("id"));
                                context.RuleGroup.execute(context, "updateBizObjTreeNode", new object[] {
                                    article, true, article.get("counts.dateUpdated"), article.get("counts.author.id") });
                            }
                        }
                    }
                }
                else {
                    IBizObj article = context.RuleGroup.execute(context, "getArticleDetail", new object[] {
                        blogTitle, null, false, BlogArticleDetailLevel, false, false, null }).CallResults as IBizObj;
                    // Nothing changes when the user has no blog article or the company has no
                    // DisabledBlogs group.
                    if (article != null) {
                        titleInfo.put("uniqueTitle", "DisabledBlogs");
                        IBizObj disabledGroup = app.appData.get("DA.Articles.GetArticleIdByUniqueTitle", titleInfo) as IBizObj;
                        if (disabledGroup != null) {
                            article.put("parentId", disabledGroup.get("id"));
                            context.RuleGroup.execute(context, "updateBizObjTreeNode", new object[] {
                                article, true, article.get("counts.dateUpdated"), article.get("counts.author.id") });
                        }
                    }
                }
            }
            return resultValue;
        }

        /// <summary>
        /// Adds the user blog settings display to a comma-separated list of templates only when the
        /// company has blogs enabled and the current user may enable a blog. For example, "A"
        /// becomes "A,Blog.Gui.AspNet.UserBlogSettingsDisplay" and an empty value becomes just the
        /// name; otherwise the incoming value is returned as a string.
        /// </summary>
        public System.String getBlogUserSettingsTemplate(IApplication app, IRuleContext context, System.Object resultValue, System.Object[] inputParams) {
            if (true.Equals(ActiveCompany.get("settings.blogEnabled")) && true.Equals(CurrentUser.get("limits.canEnableBlog")))
                return Cmn.IsEmpty(resultValue) ? "Blog.Gui.AspNet.UserBlogSettingsDisplay" : resultValue + ",Blog.Gui.AspNet.UserBlogSettingsDisplay";
            else
                return Convert.ToString(resultValue);
        }

        /// <summary>
        /// Like the settings template above, but only the company's blogEnabled setting is checked.
        /// </summary>
        public System.String getBlogUserLimitsTemplate(IApplication app, IRuleContext context, System.Object resultValue, System.Object[] inputParams) {
            if (true.Equals(ActiveCompany.get("settings.blogEnabled")))
                return Cmn.IsEmpty(resultValue) ? "Blog.Gui.AspNet.UserBlogLimitsDisplay" : resultValue + ",Blog.Gui.AspNet.UserBlogLimitsDisplay";
            else
                return Convert.ToString(resultValue);
        }

        /// <summary>
        /// Appends without checking the incoming value, so an empty or null resultValue gives a
        /// string that starts with a comma.
        /// </summary>
        public System.String getBlogCompanySettingsTemplate(IApplication app, IRuleContext context, System.Object resultValue, System.Object[] inputParams) {
            return resultValue + ",Blog.Gui.AspNet.CompanyBlogSettingsDisplay";
        }

        /// <summary>
        /// Reads the company from inputParams[2]. When its blogs are enabled, it makes sure the
        /// Blogs and DisabledBlogs articles exist; checkForUserBlogArticleSet later finds these by
        /// their unique titles. Each article is then passed to setupBlogSecurity.
        /// </summary>
        public System.Object checkToCreateBlogArticleGroup(IApplication app, IRuleContext context, System.Object resultValue, System.Object[] inputParams) {
            IBizObj company = inputParams[2] as IBizObj;
            if (company != null && true.Equals(company.get("settings.blogEnabled"))) {
                IResults rc = app.ruleMgr.execute(context, "checkForAssociatedArticleCreateIfNeeded", new object[] {
                    "Blogs", company.get("id"), string.Format("{0} Blogs", company.get("name")), "Blogs", null });
                setupBlogSecurity(app, context, rc.CallResults as IBizObj);
                rc = app.ruleMgr.execute(context, "checkForAssociatedArticleCreateIfNeeded", new object[] {
                    "DisabledBlogs", company.get("id"), string.Format("{0} Disabled Blogs", company.get("name")), "DisabledBlogs", null });
                setupBlogSecurity(app, context, rc.CallResults as IBizObj);
            }
            return resultValue;
        }

        /// <summary>
        /// Acts only on a newly created article and gives reader privilege on it to every group of
        /// the active company whose privilege is low or missing.
        /// </summary>
        private void setupBlogSecurity(IApplication app, IRuleContext context, IBizObj blogArticle) {
            if (blogArticle != null && blogArticle.isNew) {
                IBizObjList groups = app.ruleMgr.execute(context, "getCompanyUserGroups", new object[] { ActiveCompanyId }).CallResults as IBizObjList;
                // A single AppFunction is reused for every group, and its id and privilege are set
                // again before each rule call.
                IBizObj appFunction = BaseBizRule.App.bizObjMgr.create("AppFunction");
                foreach (IBizObj group in groups) {
                    // Uses the group's ManageArticles privilege, or DefaultPrivilege when that is
                    // missing. Groups with no int privilege, or with one of 3 or less, get 3 on
                    // this article; for example a group at 1 gets 3, and a group at 6 is left as
                    // it is.
                    object privilege = group.get("appPrivileges.ManageArticles.privilege");
                    if (privilege == null)
                        privilege = group.get("appPrivileges.DefaultPrivilege.privilege");
                    if (privilege == null || !(privilege is int) || (int)privilege <= BlogReaderPrivilege) {
                        appFunction.put("id", blogArticle.get("id").ToString());
                        appFunction.put("privilege", BlogReaderPrivilege);
                        app.ruleMgr.execute(context, "updateUserGroupAppFunctions", new object[] { group.get("id"), appFunction });
                    }
                }
            }
        }
    }
}

namespace BackupRestoreDeploy {
    using System;
    using System.Collections.Generic;
    using Swaf;
    using Swaf.Container;
    using Swaf.BizObj;
    using Swaf.BizRule;

    /// <summary>
    /// Static helpers for backup and restore: flag checks, company matching, id remapping and the
    /// restore-in-progress flag.
    /// </summary>
    public class BackupHelper {
        /// <summary>
        /// True when the backup is a full company backup or the named flag is set.
        /// </summary>
        public static bool shouldPerform(INameAddressSupport backup, string specific) {
            return Cmn.IsTrue(backup.get("fullCompanyBackup")) || Cmn.IsTrue(backup.get(specific));
        }

        /// <summary>
        /// The exclude flag takes priority; for example a full backup with the exclude flag set
        /// gives false.
        /// </summary>
        public static bool shouldPerform(INameAddressSupport backup, string specificInclude, string specificExclude) {
            return (Cmn.IsTrue(backup.get("fullCompanyBackup")) || Cmn.IsTrue(backup.get(specificInclude))) && !Cmn.IsTrue(backup.get(specificExclude));
        }

        /// <summary>
        /// Compares the short names of the backup company and the restore company at restoreCoIndex
        /// with string.Compare, which is culture-sensitive and case-sensitive. When there is a
        /// single backup company, that one company is used for every index.
        /// </summary>
        public static bool isRestoreToSameCompany(IBizObj bkInfo, int restoreCoIndex) {
            IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies");
            IBizObjList backupCompanies = (IBizObjList)bkInfo.get("backupCompanies");
            IBizObj restoreCompany = restoreCompanies[restoreCoIndex];
            IBizObj backupCompany = backupCompanies.numElements == 1 ? backupCompanies[0] : backupCompanies[restoreCoIndex];
            return string.Compare((string)backupCompany.get("shortName"), (string)restoreCompany.get("shortName")) == 0;
        }

        /// <summary>
        /// Maps an old id to a new one. The first time an old id is seen, a new Guid is created and
        /// remembered, so every later reference to that id gets the same new id. A null or non-Guid
        /// input returns null and leaves the dictionary unchanged.
        /// </summary>
        public static Swaf.BGuid.Guid getNewId(System.Collections.Generic.Dictionary<Swaf.BGuid.Guid,Swaf.BGuid.Guid> idDict, System.Object oldIdObj) {
            Swaf.BGuid.Guid oldId = oldIdObj as Swaf.BGuid.Guid;
            Swaf.BGuid.Guid newId = null;
            if (oldId != null && !idDict.TryGetValue(oldId, out newId))
                idDict[oldId] = newId = new Swaf.BGuid.Guid();
            return newId;
        }

        /// <summary>
        /// Reads the flag from the context of the rule running on the current thread, under the
        /// same key that setInRestoreOperation writes.
        /// </summary>
        public static bool InRestoreOperation {
            get { return Cmn.IsTrue(((IRuleManagerEx)Application.currentApp.ruleMgr).CurrentThreadRunningRule["inDataRestoreOperation"]); }
        }

        public static void setInRestoreOperation(IRuleContext context) {
            context.put("inDataRestoreOperation", true);
        }
    }
}

namespace Articles {
    using System;

    /// <summary>
    /// Validators return null when the value passes and a message otherwise; the meaning of
    /// validationInfo depends on the validator.
    /// </summary>
    public interface IFormFieldValidator {
        string validate(string fieldVal, string validationInfo);
    }

    public class FieldLengthValidator : IFormFieldValidator {
        /// <summary>
        /// validationInfo is read as a length, and the value must be strictly longer than it. For
        /// example, with "3", "abc" is Too Short and "abcd" passes; non-numeric info skips the
        /// check.
        /// </summary>
        public string validate(string fieldVal, string validationInfo) {
            int minLength = 0;
            if (int.TryParse(validationInfo, out minLength))
                if (!(fieldVal.Length > minLength))
                    return "Too Short";
            return null;
        }
    }

    public class EmailValidator : IFormFieldValidator {
        protected static System.Text.RegularExpressions.Regex s_emailRegex = new System.Text.RegularExpressions.Regex("^[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,4}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public string validate(string fieldVal, string validationInfo) {
            if (!s_emailRegex.Match(fieldVal).Success)
                return "Invalid email";
            else
                return null;
        }
    }
}
