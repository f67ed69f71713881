/*
 * Keeps product customization forms as articles in the "ProdUserForms" tree. Product-specific
 * settings and the link from each product to its form are handled through eComUserForm data calls.
 * Reading a form merges the article with its product settings. Saving a form may fork it into a
 * new form when other products share it.
 */
using System;
using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace eComUserForm
{
    public class ProductUserFormBizRules : BaseBizRules
    {
        /// <summary>
        /// Lists only the top-level articles of the tree at basic detail.
        /// </summary>
        public IBizObjList getProductUserForms(IApplication app, IRuleContext context)
        {
            IFlexiMap criteria = new FlexiMap();
            criteria["objectTreeName"] = "ProdUserForms";
            criteria["parentId"] = null;
            criteria["entireTree"] = false;
            criteria["listDetailLevel"] = DetailLevel.basicDetails;
            IResults results = context.RuleGroup.execute(context,"getArticles",criteria, null);
            IBizObjList list = results.CallResults as IBizObjList;
            IBizObj emptyBizObj = app.bizObjMgr.create("Article");
            // The placeholder at index 0 has the empty id, so choosing it means the product has no
            // form.
            emptyBizObj["id"] = Guid.Empty;
            emptyBizObj["title"] = "-No Customization Form-";
            list.Insert(0, emptyBizObj);
            return list;
        }

        public IBizObj getProductUserForm(IApplication app, IRuleContext context, Guid id, Guid productId)
        {
            IBizObj productUserFormQueryResults = null;
            IFlexiMap criteria = new FlexiMap();
            // When a product is given and has a linked form, that form's id replaces the id
            // argument.
            if (productId != null)
            {
                criteria["productId"] = productId;
                productUserFormQueryResults = app.appData["DA.eComUserForm.GetProductUserFormFromProductId", criteria] as IBizObj;

                if (productUserFormQueryResults != null) id = (Guid)productUserFormQueryResults["id"];
            }
            // Loads the article at full detail; a missing article makes the method return null.
            IResults results = context.RuleGroup.execute(context, "getArticleDetail", id, null, false, DetailLevel.fullDetails, false, false, "ProductUserForm");

            IBizObj userForm = results.CallResults as IBizObj;
            if (userForm != null)
            {
                // With no product record, the form's own settings are merged in through the "art"
                // criteria entry; otherwise the five settings are copied from the product's
                // record.
                if (productUserFormQueryResults == null)
                {
                    criteria["art"] = userForm;
                    app.appData.get("DA.eComUserForm.MergeGetProductUserForm", criteria);
                }
                else
                {
                    userForm["pricingBizRule"] = productUserFormQueryResults["pricingBizRule"];
                    userForm["checkoutBizRule"] = productUserFormQueryResults["checkoutBizRule"];
                    userForm["mustHaveFormPerQuantity"] = productUserFormQueryResults["mustHaveFormPerQuantity"];
                    userForm["isOptional"] = productUserFormQueryResults["isOptional"];
                    userForm["optionsChangePricing"] = productUserFormQueryResults["optionsChangePricing"];
                }
            }
            return userForm;
        }

        public void updateProductUserForm( IApplication app, IRuleContext context, IBizObj userForm)
        {
            // A selectedTitle that parses as a Guid is taken as the id of an existing form and
            // keeps the form's title; any other text is treated as a new title.
            string title = userForm["selectedTitle"].ToString();
            Guid selectedId;
            if (!Guid.TryParse(title, out selectedId))
            {
                IBizObj countOfProductUsingForm = app.appData["DA.eComUserForm.GetCountOfProductUsingForm", userForm] as IBizObj;
                int count = (int)countOfProductUsingForm["count"];
                // When more than one product uses this form, renaming it would change the others
                // too, so it becomes a new form with a new id and the title is set on that copy;
                // with a count of one it is renamed in place.
                if (count > 1)
                {
                    userForm.isNew = true;
                    userForm["id"] = new Guid();
                }
                userForm["title"] = title;
            }

            // The article is saved first; then the form's own row is added or updated according to
            // isNew.
            IResults results = context.RuleGroup.execute(context, "updateArticle", userForm);

            int val = 0;
            if (userForm.isNew)
                val = (int)app.appData["DA.eComUserForm.AddProductUserForm", userForm];
            else
                val = (int)app.appData["DA.eComUserForm.UpdateProductUserForm", userForm];

            // Finally points the product at this form's id.
            val = (int)app.appData["DA.eComUserForm.UpdateProductsUserFormId", userForm];
        }

        /// <summary>
        /// Links the product to an existing form by writing the form id onto the product.
        /// </summary>
        public void associateProductToExistingUserForm(IApplication app, IRuleContext context, 
            Guid id, Guid productId)
        {
            IFlexiMap criteria = new FlexiMap();
            criteria["id"] = id;
            criteria["productId"] = productId;
            int val = (int)app.appData["DA.eComUserForm.UpdateProductsUserFormId", criteria];
        }

        /// <summary>
        /// Only clears the product's link by setting its form id to null; the form itself stays,
        /// and nothing happens when productId is null.
        /// </summary>
        public void deleteProductUserForm(IApplication app, IRuleContext context, Guid id, Guid productId)
        {
            IFlexiMap criteria = new FlexiMap();
            int val = 0;

            if (productId != null)
            {
                criteria["productId"] = productId;
                criteria["id"] = null;
                val = (int)app.appData["DA.eComUserForm.UpdateProductsUserFormId", criteria];
            }
        }
    }
}
