/*
 * Works out the shipping boxes for a sales order and a delivery provider, one unit of quantity at
 * a time. A product that is its own box becomes one box, and a product with custom boxes adds
 * copies of them. Products shipped with others are gathered as loose boxes, which a
 * ShipmentCalculator packs into the provider's shipping boxes. The result mixes all three kinds,
 * and loose products are dropped when the provider has no usable boxes.
 */
using System.Collections;
using System.Collections.Generic;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using eCom;

namespace ShipBoxCalc
{
    public class SalesOrderShippingBoxCalculator
    {
        public static IBizObjList calcShippingBoxes(IBizObj order, Guid providerId)
        {
            IApplication app = Application.currentApp;
            IBizObjList ret = app.bizObjMgr.createList("ShippingBox");
            List<Box> productBoxes = new List<Box>();
            foreach (IBizObj item in (IBizObjList)order["items"])
            {
                // An order read back holds its items' products without weight and size: their details bring them.
                IFlexiMap productParams = new FlexiMap();
                productParams["product"] = item["product"];
                app.appData.get("DA.eCom.GetProductDetails", productParams);
                ShippingBoxOption shippingBoxOption = (ShippingBoxOption)item["product.shippingBoxOption"];
                // Each unit is handled on its own, so a quantity of 3 gives three boxes, three
                // copies of the custom set or three loose boxes; a quantity of 0 adds nothing.
                int qty = (int)item["quantity"];
                for (int i = 0; i < qty; ++i)
                {
                    switch (shippingBoxOption)
                    {
                        case ShippingBoxOption.ProductIsShippingBox:
                            // product is a box object
                            IBizObj box = ret.insertNew();
                            box["id"] = new Guid();
                            // Cloned, so later changes to this box's weight or dimensions don't
                            // reach the product or the other boxes.
                            box["maxWeight"] = ((IBizObj)item["product.weight"]).Clone();
                            box["dimensions"] = ((IBizObj)item["product.dimensions"]).Clone();
                            ((IList)box["products"]).Add((IBizObj)item["product"]);
                            break;
                        case ShippingBoxOption.CustomShippingBoxes:
                            // product contains one or more shipping boxes
                            IFlexiMap dataParams = new FlexiMap();
                            // The product's own boxes are fetched by its id and copied into the
                            // result once per unit.
                            dataParams["productId"] = item["product.id"];
                            IBizObjList productSpecificBoxes =
                                app.appData["DA.eCom.GetProductSpecificBoxes", dataParams] as IBizObjList;

                            foreach (IBizObj customBox in productSpecificBoxes)
                                ret.insertNewMakeCopy(customBox);
                            break;
                        case ShippingBoxOption.ShipWithOtherProducts:
                            // product is going to be packed with the other products in the cart, so add it to that list
                            IBizObj productBox = app.bizObjMgr.create("Box");
                            // The loose box takes the product id as its id, so every unit of one
                            // product shares that id.
                            productBox["id"] = item["product.id"];
                            productBox["dimensions"] = item["product.dimensions"];
                            productBox["maxWeight"] = item["product.weight"];
                            Box box2 = Box.createFromBizObj(productBox);
                            // A null from createFromBizObj leaves that unit out of both packing
                            // and the result.
                            if (box2 != null)
                                productBoxes.Add(box2);
                            break;
                    }
                }
            }
            // pack the loose boxes into the provider shipping boxes
            if (productBoxes.Count > 0)
            {
                List<ShipBox> shippingBoxes = new List<ShipBox>();
                bool activeOnly = false;
                IResults res = app.ruleMgr.execute("getProviderShippingBoxes", providerId, activeOnly);
                IBizObjList availableShippingBoxes = res.CallResults as IBizObjList;
                if (availableShippingBoxes != null)
                {
                    foreach (IBizObj availableBox in availableShippingBoxes)
                    {
                        ShipBox shipBox = ShipBox.createFromBizObj(availableBox);
                        if (shipBox != null)
                            shippingBoxes.Add(shipBox);
                    }
                }
                if (shippingBoxes.Count > 0)
                {
                    // Units are read from the first available box, even one that createFromBizObj
                    // skipped, and are used for every packed box.
                    string linearUnits = (string)availableShippingBoxes[0]["dimensions.width.unit"];
                    string weightUnits = (string)availableShippingBoxes[0]["maxWeight.unit"];

                    // The suggested boxes are converted back to ShippingBox objects and added
                    // after the fixed and custom boxes.
                    ShipmentCalculator shipCalc = new ShipmentCalculator(shippingBoxes, productBoxes);
                    List<ShipBox> shipCalcBoxes = shipCalc.SuggestedShipmentBoxes;
                    foreach (ShipBox shipCalcBox in shipCalcBoxes)
                    {
                        ShipBox envelopeBox = shipCalcBox;
                        ret.Add(envelopeBox.createBoxBizObj(linearUnits, weightUnits));
                    }
                }
            }
            return ret;
        }
    }
}
