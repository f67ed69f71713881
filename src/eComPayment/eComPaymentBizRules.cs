using System;
using Swaf;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace eComPayment
{
  public class eComPaymentBizRules : BaseBizRules
  {

    #region Add/Update/Delete Methods


    /// <summary>
    /// Insert/Update a company payment term.
    /// </summary>
    public void updateCompanyPaymentTerm( IApplication app, IRuleContext context, Guid companyId, IBizObj term )
    {
      FlexiMap args = new FlexiMap();
      args.put( "companyId", companyId );
      args.put( "termId", term["id"] );

      // An existing term is deleted first, so the add below acts as a replace and does not leave a
      // duplicate row for the same company and term.
      if ( term.isNew == false )
        context.RuleGroup.execute( context, "deleteCompanyPaymentTerm", companyId, term["id"] );

      app.appData["DA.eCom.AddCompanyPaymentTerm"] = args;
    }


    /// <summary>
    /// Delete a company payment term.
    /// </summary>
    public void deleteCompanyPaymentTerm( IApplication app, IRuleContext context, Guid companyId, Guid termId )
    {
      FlexiMap args = new FlexiMap();
      args.put( "companyId", companyId );
      args.put( "termId", termId );
      app.appData["DA.eCom.DeleteCompanyPaymentTerm"] = args;
    }


    /// <summary>
    /// Insert/Update a users payment terms.
    /// </summary>
    public void updateUserPaymentTerm( IApplication app, IRuleContext context, IBizObj term )
    {
      // An existing term is removed before being added again, so saving the same user term twice
      // leaves one row.
      if ( term.isNew == false )
        context.RuleGroup.execute( context, "deleteUserPaymentTerm", term["userId"], term["id"] );
      app.appData["DA.eCom.AddUserPaymentTerm"] = term;
    }


    /// <summary>
    /// Delete a users payment terms
    /// </summary>
    public void deleteUserPaymentTerm( IApplication app, IRuleContext context, Guid userId, Guid termId )
    {
      FlexiMap args = new FlexiMap();
      args.put( "userId", userId );
      args.put( "termId", termId );
      app.appData["DA.eCom.DeleteUserPaymentTerm"] = args;
    }


    #endregion


    #region Retrieval methods



    /// <summary>
    /// Get all users' payment terms for a company.
    /// </summary>
    public IBizObjList getAllUsersPaymentTerms( IApplication app, IRuleContext context, Guid companyId )
    {
      FlexiMap args = new FlexiMap();
      args.put( "companyId", companyId );

      return app.appData["DA.eCom.GetAllUsersPaymentTerms", args] as IBizObjList;
    }


    public IBizObjList getCompanyPaymentTerms( IApplication app, IRuleContext context, Guid companyId )
    {
      FlexiMap args = new FlexiMap();
      args.put( "companyId", companyId );
      return app.appData["DA.eCom.GetCompanyPaymentTerms", args] as IBizObjList;
    }


    /// <summary>
    /// Get the payment terms for a user.  Will also return company payment terms available to the user.
    /// </summary>
    public IBizObjList getUserPaymentTerms( IApplication app, IRuleContext context, Guid userId, IBizObj salesOrder )
    {
      IBizObjList retval = null;

      // See if we are going to use any terms.
      bool hasPrice = false;
      // Terms are only needed when at least one item costs more than zero; an all-free order gets
      // an empty term list.
      foreach ( IBizObj item in (IBizObjList)salesOrder["items"] )
      {
        if ( (decimal)item["product.sellPrice"] > 0m )
        {
          hasPrice = true;
          break;
        }
      }


      if ( hasPrice == false )
        retval = app.bizObjMgr.createList( "eComPaymentTerm" );
      else
      {

        FlexiMap args = new FlexiMap();
        args.put( "userId", userId );

        retval = app.appData["DA.eCom.GetUserPaymentTerms", args] as IBizObjList;
        // A user with no terms of their own falls back to the terms set up for the active
        // company's anonymous user.
        if ( retval == null || retval.numElements == 0 )
        {
          args.put( "userId", ActiveCompany["anonymousId"] );
          retval = app.appData["DA.eCom.GetUserPaymentTerms", args] as IBizObjList;
        }

        IBizObjList methods = null;
        {
          // Load the methods that we use to figure out which methods are enabled.
          INameAddressSupport criteria = new FlexiMap();
          criteria.put( "parentId", "sys_eComPaymentMethods" );
          criteria.put( "listDetailLevel", DetailLevel.idAndTitlePlus );

          IBizObj extraCriteria = null;

          IResults result = context.RuleGroup.execute( context, "getArticles", criteria, extraCriteria );
          methods = result.CallResults as IBizObjList;

          // Each term is matched to the method article whose unique title is "sys_" plus the
          // term's business object type name; a term with no match gets no article.
          if ( methods != null )
          {
            foreach ( IBizObj term in retval )
            {
              foreach ( IBizObj article in methods )
              {
                // Search for the matching method for the term.
                if ( string.Compare( (string)article["uniqueTitle"], "sys_" + term.type.Name ) == 0 )
                {
                  term.put( "article", article );
                  break;
                }
              }
            }
          }

        }

      }

      return retval;
    }



    /// <summary>
    /// Get valid processor options that a user can use along with the info about the payment types that they can use.
    /// </summary>
    public IBizObjList getUserPaymentProcessorOptions( IApplication app, IRuleContext context, Guid userId, IBizObj salesOrder )
    {
      PaymentProcessorConfigPartner procConfigPartner = (PaymentProcessorConfigPartner)app.appData["sysObjs-PaymentProcessors"];

      FlexiMap args = new FlexiMap();
      args.put("customerId", userId);

      IBizObjList procUserConfigs = app.appData["DA.eComPayment.GetUserPaymentTerms", args] as IBizObjList;

      IBizObjList list = app.bizObjMgr.createList("PaymentProcessor");
      // Only processors the customer has a configuration for are returned, and each is a clone, so
      // setting the user's flags here leaves the shared processor list unchanged.
      foreach (IBizObj procConfig in procConfigPartner.PaymentProcessors)
      {
        IBizObj config = procUserConfigs.search("id", procConfig["id"]);
        if (config != null)
        {
          IBizObj item = (IBizObj)procConfig.Clone();
          item["beingUsedByCmp"] = true;
          item["inUse"] = config["inUse"];
          item["usingSandbox"] = config["usingSandbox"];
          item["authorizedOption"] = config["authorizedOption"];
          // A processor that names a payment business object type gets a new empty instance of it
          // for the buyer to fill in.
          if (Cmn.IsEmpty(item["paymentBizObjType"]) == false)
            item["paymentInfo"] = app.bizObjMgr.create((string)item["paymentBizObjType"]);
          item["companyConfiguration"] = config["companyConfiguration"];
          list.Add(item);
        }
      }

      return list;

    }



    /// <summary>
    /// Update a sales order with the data from the payment terms object.
    /// </summary>
    public IBizObj updateSalesOrderPaymentTermInfo( IApplication app, IRuleContext context, IBizObj order, IBizObj paymentInfo, bool inCheckoutView )
    {
      IBizObj result = null;

      // Create payment processor based on the type.
      string processorClass = (string)paymentInfo["processorClass"];
      IPaymentProcessor proc = Cmn.callCtor( processorClass, new Type[] { typeof( IApplication ) }, new object[] { app } ) as IPaymentProcessor;
      // Outside checkout every processor is run; inside checkout only processors that handle
      // payment externally are run, and the others return null.
      if (inCheckoutView == false || (inCheckoutView && proc.IsExternalProcessing))
      {
        result = proc.processSalesOrderPayment(order, paymentInfo);
        // A payment is recorded only after a successful run outside checkout; checkout runs are
        // never stored here.
        if (inCheckoutView == false && Cmn.IsTrue(result["paymentSuccessful"]))
        {
          IBizObj paymentResult = (IBizObj)result["paymentResults"];
          // Each recorded payment gets a new id and a UTC timestamp, so repeated payments on one
          // order are stored as separate rows.
          paymentResult["id"] = new Guid();
          paymentResult["paymentProcessor.id"] = paymentInfo["id"];
          paymentResult["orderId"] = order["id"];
          paymentResult["date"] = DateTime.UtcNow;
          int rows = (int)app.appData["DA.eComPayment.AddSalesOrderPayment", paymentResult];
        }
      }
      return result;
    }

    /// <summary>
    /// Complete an external payment and record it for the sales order.
    /// </summary>
    public void completeExternalPaymentInfo(IApplication app, IRuleContext context, IBizObj order, IBizObj paymentInfo )
    {
      // The processor class is read from the nested payment type here, not from the top level as
      // in updateSalesOrderPaymentTermInfo.
      string processorClass = (string)paymentInfo["paymentType.processorClass"];
      IPaymentProcessor proc = Cmn.callCtor(processorClass, new Type[] { typeof(IApplication) }, new object[] { app }) as IPaymentProcessor;
      // A payment the gateway declines is not recorded and the rule fails; an earlier attempt's
      // decline does not count against this one.
      paymentInfo["error.code"] = null;
      IBizObj result = proc.completeExternalPayment(order, paymentInfo);
      if (!Cmn.IsEmpty(result["error.code"]))
        throw new eCom.eComException("External payment declined: " + result["error.longMessage"]);
      IBizObj paymentResult = (IBizObj)result["paymentResults"];
      paymentResult["id"] = new Guid();
      paymentResult["orderId"] = order["id"];
      paymentResult["date"] = DateTime.UtcNow;
      paymentResult["paymentProcessor.id"] = paymentInfo["paymentType.id"];
      int rows = (int)app.appData["DA.eComPayment.AddSalesOrderPayment", paymentResult];
    }

    /// <summary>
    /// Update a sales order with the data from the payment terms object.
    /// </summary>
    public IBizObj updateeComCreditCardPaymentInfoSalesOrderPayment(IApplication app, IRuleContext context, string returnUrl, IBizObj salesOrder, IBizObj paymentTerm )
    {
      IBizObj result = app.bizObjMgr.create( "eComPaymentControlInfo" );

      DateTime date = (DateTime)paymentTerm["expireDate"];
      // A missing expiry date is set to today's UTC date so the stored payment info always has a
      // date.
      if (date == DateTime.MinValue)
        paymentTerm["expireDate"] = DateTime.Now.ToUniversalTime().Date;

      FlexiMap args = new FlexiMap();
      args.put( "order", salesOrder );
      args.put( "payment", paymentTerm );
      // Delete, add, then update the order's terms id: any earlier payment info for the order is
      // replaced rather than added to.
      app.appData["DA.eCom.DeleteSalesOrderPaymentInfo"] = args;
      app.appData["DA.eCom.AddSalesOrderPaymentInfo"] = args;
      app.appData["DA.eCom.UpdateSalesOrderPaymentTermsId"] = args;

      result["paymentSuccessful"] = true;

      return result;
    }

    /// <summary>
    /// Get the payments recorded for a sales order.
    /// </summary>
    public IBizObjList getSalesOrderPayments( IApplication app, IRuleContext context, Guid orderId )
    {
      PaymentProcessorConfigPartner procConfigPartner = (PaymentProcessorConfigPartner)app.appData["sysObjs-PaymentProcessors"];
      FlexiMap args = new FlexiMap();
      args["orderId"] = orderId;

      IBizObjList list = app.appData["DA.eComPayment.GetSalesOrderPayments", args] as IBizObjList;
      if (list != null)
      {
        // Each stored payment is given its full processor object, looked up by the id that was
        // saved with it.
        foreach (IBizObj item in list)
          item.put("paymentProcessor", procConfigPartner.getPaymentProcessor(item["paymentProcessor.id"]));
      }

      return list;
    }

    /// <summary>
    /// Get the creditCard input object
    /// </summary>
    public IBizObj geteComCreditCardPaymentInfoPaymentDetails( IApplication app, IRuleContext context, Guid salesOrderId )
    {
      FlexiMap args = new FlexiMap();
      args.put( "id", salesOrderId );

      IBizObj paymentInfo = app.appData["DA.eCom.GetBasicCreditCardPaymentInfo", args] as IBizObj;

      return paymentInfo;
    }

    #endregion
  }
}
