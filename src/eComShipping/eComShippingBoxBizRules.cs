using System;
using Swaf;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using Alronia;
using Guid = Swaf.BGuid.Guid;


namespace eComShipping
{
  ///<summary>
  /// Shipping box business rules for the eCommerce objects.
  ///</summary>
  public class eComShippingBoxBizRules : BaseBizRules
  {
    /// <summary>
    ///   Get all shipping boxes for this company.
    /// </summary>
    /// <param name="app">  A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <returns>  The shipping boxes. </returns>
    public IBizObjList getShippingBoxes(IApplication app, IRuleContext context)
    {
      FlexiMap prmContainer = new FlexiMap();
      prmContainer.put("companyId", ActiveCompanyId);

      return app.appData["DA.eComShipping.GetShippingBoxes", prmContainer] as IBizObjList;
    }

    /// <summary>
    ///   Gets providers shipping box option.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <param name="boxId">    The box identifier. </param>
    /// <returns>  The providers shipping box option. </returns>
    public IBizObjList getProvidersShippingBoxOption(IApplication app, IRuleContext context, Guid boxId)
    {
      FlexiMap prmContainer = new FlexiMap();
      prmContainer.put("boxId", boxId);

      IBizObjList rc = app.appData["DA.eComShipping.GetShippingBoxProviderOption", prmContainer] as IBizObjList;
      // A provider option counts as in use only when it has a maximum weight unit.
      foreach (IBizObj opt in rc)
        opt.put("useBox", !Cmn.IsEmpty(opt["maxWeight.unit"]));
      return rc;
    }

    /// <summary>
    ///   Get all boxes that this provider can ship in (which is a subset of boxes that could be shipped 
    ///   in).
    /// </summary>
    /// <param name="app">            A reference to the SWAF application instance. </param>
    /// <param name="context">        The context. </param>
    /// <param name="providerId"> Identifier for the parent serviceProvider. </param>
    /// <param name="includeAllBoxes"> Whether or not to include all boxes (if a provider does not or
    /// does not currently carry a specific box option, s/he can fill it in/set it up inline). </param>
    /// <returns>
    ///   The provider shipping boxes.
    /// </returns>
    public IBizObjList getProviderShippingBoxes(IApplication app, IRuleContext context, Guid providerId, bool includeAllBoxes)
    {
      FlexiMap prmContainer = new FlexiMap();
      prmContainer.put("providerId", providerId);
      prmContainer.put("includeAllBoxes", includeAllBoxes);
      prmContainer.put("companyId", ActiveCompanyId);

      IBizObjList rc = app.appData["DA.eComShipping.GetProviderShippingBoxes", prmContainer] as IBizObjList;
      // When all boxes are included, boxes the provider has not set up come back too, so only rows
      // with a priority are marked as usable.
      if (includeAllBoxes)
      {
        // Mark all boxes with a priority as valid.
        foreach (IBizObj opt in rc)
          if (opt.isFieldSet("priority"))
            opt.put("useBox", true);
      }
      return rc;
    }

    /// <summary>
    ///   Update box options by provider.
    /// </summary>
    /// <param name="app">              A reference to the SWAF application instance. </param>
    /// <param name="context">          The context. </param>
    /// <param name="boxOption">   The box option. </param>
    public void updateProviderShippingBoxOption(IApplication app, IRuleContext context, IBizObj boxOption)
    {
      // The option row is always deleted first; it is only re-added when useBox is set, so
      // clearing useBox removes the provider's option.
      int cnt = (int)app.appData["DA.eComShipping.DeleteProviderShippingBoxOption", boxOption];
      bool useBox = (bool)boxOption["useBox"];
      if (useBox)
      {
        // A missing optionId gets a new Guid so the re-added row has a key.
        if (boxOption["optionId"] == null)
          boxOption.put("optionId", new Guid());
        cnt = (int)app.appData["DA.eComShipping.AddProviderShippingBoxOption", boxOption];
      }
    }

    /// <summary>
    ///   Gets unit of dimension.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <returns>  The unit of dimension. </returns>
    public IBizObjList getUnitOfDimension(IApplication app, IRuleContext context)
    {
      return app.appData["UnitOfDimension"] as IBizObjList;
    }

    /// <summary>
    ///   Gets unit of weight.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <returns>  The unit of weight. </returns>
    public IBizObjList getUnitOfWeight(IApplication app, IRuleContext context)
    {
      return app.appData["UnitOfWeight"] as IBizObjList;
    }

    /// <summary>
    ///   Gets unit of distance.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <returns>  The unit of distance. </returns>
    public IBizObjList getUnitOfDistance(IApplication app, IRuleContext context)
    {
      return app.appData["UnitOfDistance"] as IBizObjList;
    }

    /// <summary>
    ///   update a shipping box.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <param name="shippingBox">    The shipping box. </param>
    public void updateShippingBox(IApplication app, IRuleContext context, IBizObj shippingBox)
    {
      // Calculate box volume.
      string unit = (string)shippingBox[("unitOfDimension")];
      // All three sides are converted to hundredths of an inch, so the volume is in cubic
      // hundredths of an inch whatever unit was entered.
      int widthCubic = ShipBoxCalc.Measure.convertToHundredthsOfInch((decimal)shippingBox["dimensions.width.amount"], unit);
      int lengthCubic = ShipBoxCalc.Measure.convertToHundredthsOfInch((decimal)shippingBox["dimensions.length.amount"], unit);
      int depthCubic = ShipBoxCalc.Measure.convertToHundredthsOfInch((decimal)shippingBox["dimensions.depth.amount"], unit);

      // The sides are widened to long before multiplying; for example, 20 inch sides are 2000
      // each, and 2000 cubed is 8,000,000,000, which is beyond int range.
      shippingBox[("boxVolume")] = (long)widthCubic * (long)lengthCubic * (long)depthCubic;

      if (shippingBox.isNew)
      {
        // An id set by the caller is kept; a new Guid is only made when the id was not changed.
        if (!shippingBox.isDirty("id"))
          shippingBox.put("id", new Guid());

        app.appData.put("DA.eComShipping.AddShippingBox", shippingBox);
      }
      else
        app.appData.put("DA.eComShipping.UpdateShippingBox", shippingBox);
    }

    /// <summary>
    ///   Delete a shipping box.
    /// </summary>
    /// <param name="app">    A reference to the SWAF application instance. </param>
    /// <param name="context">    The context. </param>
    /// <param name="boxId">    The shipping box id. </param>
    public void deleteShippingBox(IApplication app, IRuleContext context, Guid boxId)
    {
      FlexiMap criteria = new FlexiMap();
      criteria["boxId"] = boxId;
      // The provider options for the box are deleted before the box itself.
      int rowsAffected = (int)app.appData["DA.eComShipping.DeleteAllProviderForShippingBox", criteria];
      rowsAffected = (int)app.appData["DA.eComShipping.DeleteShippingBox", criteria];
    }

    /// <summary>
    /// Get the suggested shipping boxes stored with the sales order.
    /// </summary>
    /// <param name="app">  A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <param name="soId">  Identifier for a sales order. </param>
    /// <returns>
    /// The suggested shipping boxes.
    /// </returns>
    public IBizObjList getSuggestedShippingBoxes(IApplication app, IRuleContext context, object soId)
    {
      FlexiMap criteria = new FlexiMap();
      // The id is accepted as any object and converted through its string form, so it must print
      // as a valid Guid.
      criteria.put("orderId", new Guid(soId.ToString()));

      return app.appData["DA.eComShipping.GetSOSuggestedShippingBox", criteria] as IBizObjList;
    }

    /// <summary>
    /// Gets a suggested shipping boxes contents.
    /// </summary>
    /// <param name="app">  A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <param name="id">  A suggested shipping box Key. </param>
    /// <returns>
    /// The suggested shipping box items.
    /// </returns>
    public IBizObjList getSuggestedShippingBoxItems(IApplication app, IRuleContext context, object id)
    {
      FlexiMap criteria = new FlexiMap();
      criteria.put("boxId", new Guid(id.ToString()));

      return app.appData["DA.eComShipping.GetSuggestedShippingBoxItems", criteria] as IBizObjList;
    }

    #region Deprecated business rules

    /// <summary>
    ///   Get all shippers for this company.
    /// </summary>
    /// <param name="app">  A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <returns>  The shipping companies. </returns>
    public IBizObjList getShippingCompanies(IApplication app, IRuleContext context)
    {
      IBizObj filter = app.appData["eComShippingCmpContactFilter"] as IBizObj;

      FlexiMap criteria = new FlexiMap();
      criteria.put("listDetailLevel", DetailLevel.idOnly);
      criteria.put("companyId", ActiveCompanyId);

      IResults rc = context.RuleGroup.execute("getContacts", criteria, filter);

      return rc.CallResults as IBizObjList;
    }

    #endregion
  }
}
