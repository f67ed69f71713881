/*
 * Shipping box rules: global box options come from application data, and per-product boxes are
 * listed, added, updated or deleted through data access calls keyed by product or box id.
 */
using System;
using Swaf;
using Swaf.BizRule;
using Alronia;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace eCom
{
  public class eComShippingBizRules : BaseBizRules
  {

    public IBizObjList getProductShippingBoxOptions(Swaf.IApplication app, IRuleContext context)
    {
      return (IBizObjList)app.appData.get("eComProductShippingBoxOptions");
    }

    public IBizObjList getProductSpecificShippingBoxes(Swaf.IApplication app, IRuleContext context, Guid productId)
    {
      FlexiMap p = new FlexiMap();
      p["productId"] = productId;

      return app.appData.get("DA.eCom.GetProductSpecificBoxes", p) as IBizObjList;
    }

    public void updateProductSpecificShippingBox(Swaf.IApplication app, IRuleContext context, IBizObj productBox)
    {
      int result = 0;
      if (productBox.isNew)
      {
        // A caller-supplied id is kept; a new Guid is assigned only when id was never set.
        if (!productBox.isDirty("id"))
          productBox.put("id", new Guid());
        // New boxes are added and existing ones updated, chosen by isNew, and each call's result
        // is cast to int.
        result = (int)(app.appData.get("DA.eCom.AddProductSpecificBox", productBox));

      } 
      else
        result = (int)(app.appData.get("DA.eCom.UpdateProductSpecificBox", productBox));
    }

    public void deleteProductSpecificShippingBox(Swaf.IApplication app, IRuleContext context, Guid customBoxId)
    {
      FlexiMap p = new FlexiMap();
      p["id"] = customBoxId;

      int result = (int)(app.appData.get("DA.eCom.DeleteProductSpecificBox", p));
    }
    
  }
}
