/*
 * Business rules for user form responses attached to sales order items, where each response row
 * covers some quantity of its item. Every create, update and delete goes through DA.eComUserForm
 * calls. Each then shifts the item quantity by a delta through UpdateOrderItemAddToQuantity, so
 * item and response quantities move together. The product's form template comes from
 * getProductUserForm and is expanded by processContent with the sales order and order item, then
 * attached to responses as article. Pricing runs a per-form rule, defaulting to
 * validateAndPriceResponse.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;


namespace eComUserForm
	{
	public class OrderItemUserResponsesBizRules : BaseBizRules
		{
		/// <summary>
		/// Marks a form attribute value as a product reference; the text after it is parsed as a
		/// product Guid.
		/// </summary>
		protected static string	s_prodTag = "Product:";


		/// <summary>
		/// Saves a blank response with quantity 1 and adds 1 to the item quantity, passing null
		/// description and price. The template is attached as article only after the save. When the
		/// product has no form, validated is never set and article is null.
		/// </summary>
		public IBizObj createNewUserResponseForm(IApplication app, IRuleContext context, IBizObj salesOrder, IBizObj orderItem)
			{
			IResults	r = context.RuleGroup.execute(context, "getProductUserForm", null, orderItem.get("product.id"));
			IBizObj		productUserForm = r.CallResults as IBizObj;
			if (productUserForm != null)
				{
				// Pre-Process the form template
				FlexiMap	items = new FlexiMap();
				items["salesOrder"] = salesOrder;
				items["orderItem"] = orderItem;
				// The sales order and order item are passed as named items for the template. The
				// body is replaced only when processContent returns a string.
				r = context.RuleGroup.execute("processContent", items, productUserForm.get("body"));
				string		preppedBody = r.CallResults as string;
				if (preppedBody != null)
					productUserForm.put("body", preppedBody);
				}

			IBizObj		responseForm = app.bizObjMgr.create("OrderItemFormResponse");
			responseForm.put("id", new Swaf.BGuid.Guid());
			responseForm.put("orderItemId", orderItem.get("id"));
			responseForm.put("quantity", 1);
			responseForm.put("productTitle", orderItem.get("product.calculatedShortTitle"));
			responseForm.put("itemBasePrice", orderItem.get("product.sellPrice"));
			responseForm.put("dateCreated", DateTime.UtcNow);
			if (productUserForm != null)
				responseForm.put("validated", productUserForm.get("isOptional"));	// These follow the form's 'isOptional' flag

			// Save the blank response
			int	ret = (int)app.appData.get("DA.eComUserForm.AddOrderItemResponse", responseForm);

			// Update the SO Item quantity, the description will come from the first form response
			FlexiMap	parms = new FlexiMap();
			parms["id"] = orderItem.get("id");
			parms["quantity"] = 1;
			parms["description"] = parms["price"] = null;
			ret = (int)app.appData.get("DA.eComUserForm.UpdateOrderItemAddToQuantity", parms);

			responseForm.put("article", productUserForm);
			return responseForm;
			}

		/// <summary>
		/// Compares the sum of saved response quantities (n) with the item's stored count (ns) and
		/// creates saved blank responses for any shortfall.
		/// </summary>
		public IBizObjList getOrderItemOptionFormResponses(IApplication app, IRuleContext context, IBizObj salesOrder, IBizObj orderItem)
			{
			FlexiMap	filter = new FlexiMap();
			filter["orderItemId"] = orderItem.get("id");
			IBizObj		counts = app.appData.get("DA.eComUserForm.GetOrderItemQuantity", filter) as IBizObj;
			int			ns = (int)counts.get("count");

			IResults	r = context.RuleGroup.execute(context, "getProductUserForm", null, orderItem.get("product.id"));
			IBizObj		productUserForm = r.CallResults as IBizObj;
			if (productUserForm != null)
				{
				// Pre-Process the form template
				FlexiMap	items = new FlexiMap();
				items["salesOrder"] = salesOrder;
				items["orderItem"] = orderItem;
				r = context.RuleGroup.execute("processContent", items, productUserForm.get("body"));
				string		preppedBody = r.CallResults as string;
				if (preppedBody != null)
					productUserForm.put("body", preppedBody);
				}

			int			n = 0;
			IBizObjList	responses = app.appData.get("DA.eComUserForm.GetOrderItemResponses", orderItem) as IBizObjList;
			foreach (IBizObj response in responses)
				{
				n += (int)response.get("quantity");
				response.put("article", productUserForm);
				response.put("productTitle", orderItem.get("product.calculatedShortTitle"));
				response.put("itemBasePrice", orderItem.get("product.sellPrice"));
				}

			// Example: ns = 5 and n = 2. If the form requires one form per unit, three responses
			// of quantity 1 are added. Otherwise, including when there is no form, a single
			// response of quantity 3 is added.
			if (n < ns)
				{
				bool	mustHaveFormPerQuantity = productUserForm != null && (bool)productUserForm.get("mustHaveFormPerQuantity");
				int		quantityMissing = ns - n;
				if (!mustHaveFormPerQuantity)
					quantityMissing = 1;
				for (int i = 0; i < quantityMissing; i++)
					{
					IBizObj		responseForm = responses.insertNew();
					responseForm.put("id", new Swaf.BGuid.Guid());
					responseForm.put("orderItemId", orderItem.get("id"));
					responseForm.put("quantity", (mustHaveFormPerQuantity ? 1 : ns - n));
					if (productUserForm != null)
						responseForm.put("validated", productUserForm.get("isOptional"));	// These follow the form's 'isOptional' flag
					responseForm.put("dateCreated", DateTime.UtcNow);
					responseForm.put("productTitle", orderItem.get("product.calculatedShortTitle"));
					responseForm.put("itemBasePrice", orderItem.get("product.sellPrice"));
	
					// Save the blank response
					int		ret = (int)app.appData.get("DA.eComUserForm.AddOrderItemResponse", responseForm);

					responseForm.put("article", productUserForm);
					}
				}
			else if (n > ns)
				{
				// Someone is messing with us
				}

			return responses;
			}

		/// <summary>
		/// When the response holds a parsed form, this runs the form's pricing rule and rewrites
		/// the description entry keyed userForm-&lt;response id&gt;. It then stores the form XML
		/// back into formData. Next, the stored row is deleted if the new quantity is 0 and updated
		/// otherwise. Finally the item receives the quantity change, its description and the
		/// response's pricePerItem.
		/// </summary>
		public void updateOrderItemOptionFormResponse(IApplication app, IRuleContext context, IBizObj response, IBizObj salesOrder, IBizObj orderItem)
			{
			// Validate the response form
			FlexiMap	filter = new FlexiMap();
			filter["id"] = orderItem.get("product.userFormId");
			IBizObj		productUserForm = app.appData.get("DA.eComUserForm.GetProductUserForm", filter) as IBizObj;
			XmlElement	form = response.get("form") as XmlElement;
			if (form != null)
				{
				string	pricingBizRule = (string)productUserForm.get("pricingBizRule");
				if (Cmn.IsEmpty(pricingBizRule))
					pricingBizRule = "validateAndPriceResponse";
				IResults r = context.RuleGroup.execute(context, pricingBizRule, null, response, salesOrder, orderItem, productUserForm);

				// update description to reflect form values
				orderItem.get("description.replaceItem", "userForm-" + response.get("id").ToString(), generateTextDescriptionFromUserForm((int)response.get("quantity"), form));

				// Re-serialize the form after validation
				response.put("formData", form.OuterXml);
				}

			// Prices into the child record for storage, calculate entire SO Item descritpion, update
			int		ret = 0;
			// Update/Delete the response
			IBizObj		priorResponse = app.appData.get("DA.eComUserForm.GetOrderItemResponse", response) as IBizObj;
			// The stored row is read before the update. For example, stored 3 and new 1 gives -2
			// added to the item quantity.
			int			quantityDiff = (int)response.get("quantity") - (int)priorResponse.get("quantity");
			if ((int)response.get("quantity") == 0)
				ret = (int)app.appData.get("DA.eComUserForm.DeleteOrderItemResponse", response);
			else
				ret = (int)app.appData.get("DA.eComUserForm.UpdateOrderItemResponse", response);

			decimal	priorItemPrice = (decimal)priorResponse.get("pricePerItem");
			decimal	currentItemPrice = (decimal)response.get("pricePerItem");

			FlexiMap	parms = new FlexiMap();
			parms["id"] = response.get("orderItemId");
			parms["quantity"] = quantityDiff;
			parms["description"] = orderItem.get("description");
			parms["price"] = currentItemPrice;
			ret = (int)app.appData.get("DA.eComUserForm.UpdateOrderItemAddToQuantity", parms);
			}

		/// <summary>
		/// Builds an HTML fragment with one encoded "name: value" line per attribute, skipping
		/// names ending in .title. For example, quantity 2 with color="red" gives Options
		/// (Quantity:2)&lt;br /&gt;color: red&lt;br /&gt;.
		/// </summary>
		protected string generateTextDescriptionFromUserForm(int quantity, XmlElement form)
			{
			StringBuilder	sb = new StringBuilder();
			sb.Append("Options (Quantity:").Append(quantity).Append(")<br />");
			foreach (XmlAttribute attr in form.Attributes)
				if (!attr.Name.EndsWith(".title"))
					sb.Append(WebUtility.HtmlEncode(attr.Name)).Append(": ").Append(WebUtility.HtmlEncode(attr.Value)).Append("<br />");
			return sb.ToString();
			}

		/// <summary>
		/// The response is read before deletion because its quantity and orderItemId are needed
		/// afterwards. The filter map is reused, so its id is overwritten with the order item id
		/// before the quantity is reduced.
		/// </summary>
		public void deleteOrderItemOptionFormResponse(IApplication app, IRuleContext context, Swaf.BGuid.Guid responseId, IBizObj orderItem)
			{
			int	ret = 0;

			// First get the response...
			FlexiMap	filter = new FlexiMap();
			filter["id"] = responseId;
			IBizObj		response = app.appData.get("DA.eComUserForm.GetOrderItemResponse", filter) as IBizObj;

			// then delete it...
			ret = (int)app.appData.get("DA.eComUserForm.DeleteOrderItemResponse", filter);

			// then update the item...
			// remove response description from item collection
			orderItem.get("description.removeItem", "userForm-" + responseId.ToString());
			int quantityOffset = -(int)response.get("quantity");
			filter["id"] = response.get("orderItemId");
			filter["quantity"] = quantityOffset;
			filter["description"] = orderItem.get("description");
			filter["price"] = null;
			ret = (int)app.appData.get("DA.eComUserForm.UpdateOrderItemAddToQuantity", filter);
			}

		/// <summary>
		/// Each attribute value starting with Product: adds that product's sellPrice. addOnPrice is
		/// added once when any attribute is non-empty and the response is customized. For example,
		/// products priced 5 and 3 plus an addOnPrice of 2 give a perItemPriceDiff of 10.
		/// </summary>
		public void validateAndPriceResponse(IApplication app, IRuleContext context, IBizObj response, IBizObj salesOrder, IBizObj orderItem, IBizObj userForm)
			{
			decimal		offsetAmount = 0.0M;
			bool		hasData = false;
			// validate the Response and calculate the per item fee changes
			XmlElement	form = response.get("form") as XmlElement;
			if (form != null)
				{
				foreach (XmlAttribute attr in form.Attributes)
					{
					if (attr.Value.StartsWith(s_prodTag))
						{
						Swaf.BGuid.Guid	prodId = new Swaf.BGuid.Guid(attr.Value.Substring(s_prodTag.Length));
						IResults	r = context.RuleGroup.execute(context, "getProductDetail", prodId, null, false, DetailLevel.basicDetails, false, true);
						IBizObj		product = r.CallResults as IBizObj;
						offsetAmount += (decimal)product.get("sellPrice");
						}
					if (!Cmn.IsEmpty(attr.Value))
						hasData = true;
					}
				}
			// Only assess the permote response price if it is no empty
			// Also if the Form is empty, don't assess
			if (hasData && Cmn.IsTrue(response.get("customized")))
				offsetAmount += (decimal)userForm.get("addOnPrice");
			response.put("perItemPriceDiff", offsetAmount);
			}

		public void processUserFormOnCheckout(IApplication app, IRuleContext context, IBizObj orderItem)
			{
			}

		public void prodUserFormPreExtendUpdateSalesOrderItem(IApplication app, IRuleContext context, IApplication app2, IRuleContext context2, IBizObj orderItem)
			{
			decimal		itemPrice = (decimal)orderItem.get("product.sellPrice");
			IBizObjList	responses = app.appData.get("DA.eComUserForm.GetOrderItemResponses", orderItem) as IBizObjList;
			foreach (IBizObj response in responses)
				{
				}
			}
		}
	}
