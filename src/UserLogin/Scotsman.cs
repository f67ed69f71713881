/*
 * Fills product records from an Amazon ECS item search. getAmazonInfoForProducts gets the ids of a
 * product and its whole subtree from the "getProducts" rule. It loads full detail for each, passes
 * it through getAmazonProductInfo, and saves it with "updateProduct". getAmazonProductInfo matches
 * a product by manufacturer part number, optionally narrowed by brand. Depending on flags in the
 * "amazonGatherOptions" bizobj, it copies package weight and dimensions, builds an HTML body, and
 * downloads the large image into a media cache. The ECS client, a manufacturer cache and the media
 * cache id are stored in the rule context, so calls sharing one context reuse them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;

using Amazon.ECS;
using Amazon.ECS.Model;
using Amazon.ECS.Query;

using Articles;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Alronia;

using Guid = Swaf.BGuid.Guid;
using Security = Swaf.Security.Privileges;

//===================================================================
namespace UserLogin
{
    public class CompanyUserDisplayTemplateBizRules : BaseBizRules
    {
        #region Implim. of getUserSettingsDisplayTemplate
        public string getUserSettingsDisplayTemplate(IApplication app, IRuleContext context, IBizObj bizObj, Security editPriv, string parentBPIds, string pageName)
        {
            StringBuilder tmpl = new StringBuilder();
            return tmpl.ToString();
        }
        #endregion
    }
}

//===================================================================
namespace AmazonEcs
{
    public class AmazonEcsBizRules : BaseDataScarfBizRules
    {
        /// <summary>
        /// Matches runs of non-word characters so they can be stripped from company names in image
        /// paths; "Acme Tools, Inc." becomes "AcmeToolsInc".
        /// </summary>
        protected static Regex s_nonChar = new Regex(@"\W+");

        public void getAmazonInfoForProducts(IApplication app, IRuleContext context, Guid productId)
        {
            IBizObj options = app.appData["amazonGatherOptions"] as IBizObj;

            // IncludeSelf plus EntireTree make the list cover the given product and every
            // descendant. idOnly keeps this query small, since full detail is loaded per item
            // below.
            ArticleListOptions incOpts = new ArticleListOptions();
            incOpts.ParentId = productId;
            incOpts.Details = DetailLevel.idOnly;
            incOpts.IncludeSelf = true;
            incOpts.EntireTree = true;

            IResults res = app.ruleMgr.execute("getProducts", incOpts, null);
            IBizObjList products = res.CallResults as IBizObjList;
            // If the rule returns no list, no product is touched.
            if (products != null)
            {
                foreach (IBizObj p in products)
                {
                    // A failure on one product is swallowed so the remaining products are still
                    // processed. This covers the detail load, the Amazon call and the update.
                    try
                    {
						// need to get full product detail here
                        res = app.ruleMgr.execute("getProductDetail", p["id"], null, false, DetailLevel.fullDetails, false, true);
                        IBizObj product = res.CallResults as IBizObj;
                        // The same product object comes back, changed or not, and is saved either
                        // way.
                        product = this.getAmazonProductInfo(app, context, product, options);

                        app.ruleMgr.execute("updateProduct", product);
                    }
                    catch (Exception) { }
                }
            }
        }

        public IBizObj getAmazonProductInfo(IApplication app, IRuleContext context, IBizObj product, IBizObj options)
        {
            // Products without a manufacturer id are returned untouched.
            if (product != null && product["manufacturer.id"] != null)
            {
                string awsID = "YOUR_AWS_ACCESS_KEY_ID";
                string awsSecKey = "YOUR_AWS_SECRET_KEY";
                string assocTag = "YOUR_ASSOCIATE_TAG";

                // One ECS client is kept under "amazon" in the context and reused for every
                // product in the run.
                AmazonECSQuery ecs = context["amazon"] as AmazonECSQuery;
                if (ecs == null)
                    context.put("amazon", ecs = new AmazonECSQuery(awsID, assocTag, awsSecKey));

                // Manufacturer contacts are cached by id for the context's lifetime. A lookup that
                // returns nothing is not cached, so it is retried for the next product with that
                // manufacturer.
                Dictionary<Guid, IBizObj> cache = context["manus"] as Dictionary<Guid, IBizObj>;
                if (cache == null)
                    context.put("manus", cache = new Dictionary<Guid, IBizObj>());

                IBizObj man = null;
                if (!cache.TryGetValue((Guid)product["manufacturer.id"], out man))
                {
                    IResults res = app.ruleMgr.execute("getContactDetail", product["manufacturer.id"]);
                    man = res.CallResults as IBizObj;
                    if (man != null)
                        cache[(Guid)product["manufacturer.id"]] = man;
                }

                // With no manufacturer contact, no search is made and the product is returned
                // unchanged.
                if (man != null)
                {
                    ItemSearchRequest request = new ItemSearchRequest();
                    // The keywords are always the manufacturer part id, and the brand filter is
                    // added only when useManufacturerName is set. The search index defaults to
                    // "Blended" unless amazonCategory names another.
                    if (Cmn.IsTrue(options["useManufacturerName"]))
                        request.Brand = (string)man["companyName"];
                    request.Keywords = (string)product["manufacturerPartId"];
                    request.SearchIndex = "Blended";
                    if (!Cmn.IsEmpty(options["amazonCategory"]))
                        request.SearchIndex = (string)options["amazonCategory"];

                    // These response groups request the attributes, image and review data read
                    // below.
                    request.ResponseGroup.Add("ItemAttributes");
                    request.ResponseGroup.Add("Medium");

                    ItemSearchResponse response = ecs.ItemSearch(request);
                    // Only the first item of the first result set is considered.
                    if (response.Items.Count >= 1)
                    {
                        Item item = response.Items[0].Item[0];
                        // The hit is accepted only if its MPN equals the part id, ignoring case.
                        // For example, a search for "AB-100" that returns an "AB-1000" item leaves
                        // the product unchanged.
                        if (String.Compare(item.ItemAttributes.MPN, request.Keywords, true) == 0)
                        {
                            // Weight is copied on its own, while the size fields are copied only
                            // when width, length and height are all present.
                            if (Cmn.IsTrue(options["getDimensions"]) && item.ItemAttributes.PackageDimensions != null)
                            {
                                DecimalWithUnits dwu = item.ItemAttributes.PackageDimensions.Weight;
                                if (dwu != null)
                                {
                                    product.put("weight.amount", dwu.Value);
                                    product.put("weight.unit", dwu.Units);
                                }

                                if (item.ItemAttributes.PackageDimensions.Width != null &&
                                    item.ItemAttributes.PackageDimensions.Length != null &&
                                    item.ItemAttributes.PackageDimensions.Height != null)
                                {
                                    product.put("dimensions.width.amount", item.ItemAttributes.PackageDimensions.Width.Value);
                                    product.put("dimensions.width.unit", item.ItemAttributes.PackageDimensions.Width.Units);
                                    product.put("dimensions.length.amount", item.ItemAttributes.PackageDimensions.Length.Value);
                                    product.put("dimensions.length.unit", item.ItemAttributes.PackageDimensions.Length.Units);
                                    // Amazon's package height is stored as the product's depth.
                                    product.put("dimensions.depth.amount", item.ItemAttributes.PackageDimensions.Height.Value);
                                    product.put("dimensions.depth.unit", item.ItemAttributes.PackageDimensions.Height.Units);
                                }
                            }

                            // The body is replaced whenever getBody is set. It becomes an empty
                            // string when the item has neither features nor editorial reviews.
                            if (Cmn.IsTrue(options["getBody"]))
                            {
                                StringBuilder body = new StringBuilder();
                                if (item.ItemAttributes.Feature != null && item.ItemAttributes.Feature.Count > 0)
                                {
                                    // Features become an HTML bullet list, followed by one
                                    // paragraph per editorial review.
                                    body.AppendLine("<h2>Features:</h2><ul>");
                                    foreach (var f in item.ItemAttributes.Feature)
                                    {
                                        body.AppendFormat("<li>{0}</li>\r\n", f);
                                    }
                                    body.Append("</ul>\r\n");
                                }

                                if (item.EditorialReviews != null && item.EditorialReviews.EditorialReview != null)
                                {
                                    foreach (var erw in item.EditorialReviews.EditorialReview)
                                    {
                                        body.AppendFormat("<p>{0}</p>\r\n", erw.Content);
                                    }
                                }

                                product.put("body", body.ToString());
                            }

                            // An image is fetched only when getImage is set and the item actually
                            // has a large image.
                            if (Cmn.IsTrue(options["getImage"]) && item.IsSetLargeImage())
                            {
                                string url = item.LargeImage.URL;
                                string mediaCache = context["mediaCache"] as string;
                                // The company's default media cache id is looked up once per
                                // context. If the rule returns nothing, the id stays null and is
                                // looked up again for the next product.
                                if (mediaCache == null)
                                {
                                    IResults res = app.ruleMgr.execute("getCompanyDefaultMediaCache");
                                    IBizObj mc = res.CallResults as IBizObj;
                                    if (mc != null) context.put("mediaCache", mediaCache = (string)mc["id"]);
                                }

                                // The extension is the URL's last three characters. A company
                                // "Acme Tools, Inc.", part "AB-100" and an image URL ending in
                                // ".jpg" give "Products/AcmeToolsInc/AB-100.jpg".
                                string name = string.Format("Products/{0}/{1}.{2}",
                                    s_nonChar.Replace((string)man["companyName"], ""),
                                    product["manufacturerPartId"],
                                    url.Substring(url.Length - 3));
                                product.put("primaryPicture.name", name);

                                // The download uses the same name just stored as
                                // primaryPicture.name, so the product refers to the cached file.
                                downloadImageIntoCache(app, null, mediaCache, url, name, true);
                            }
                        }
                    }
                }
            }
            // The caller receives the same product instance that was passed in, whether or not any
            // field was changed.
            return product;
        }
    }
}
