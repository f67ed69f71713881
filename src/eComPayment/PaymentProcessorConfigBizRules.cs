/*
 * Provides business rules that merge the system-wide payment processor definitions with the active
 * company's own processor settings. The definitions come from a config partner held in application
 * data, and the company settings are read through eComPayment data requests. Read rules overlay
 * the company values onto a clone of each definition, or attach a fresh empty configuration
 * object. Write rules upsert or delete a company's processor, can return an external registration
 * URL, and then resync the company's hasPaymentTerms and numPaymentTerms settings from the count
 * rule. User group links for a processor are added and removed with one request per group.
 */
using System;
using System.Collections;
using System.Linq;
using Swaf;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Security;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace eComPayment
{
/// <summary>
/// BizRules for accessing Payment Processor information
/// </summary>
public class PaymentProcessorConfigBizRules : BaseBizRules
{
	/// <summary>
	/// Gets a list of all company Payment Processors as a Biz Object list. If a particular
	/// Payment Processor isn't being used by the company, then it is returned with appropriate
	/// values indicating that it is not currently being used by the company.
	/// </summary>
	/// <param name="app">Application interface</param>
	/// <returns>Returns BizObjList containing Payment Processor information</returns>
    public IBizObjList getAvailablePaymentProcessors (IApplication app, IRuleContext context)
	{
		// The partner is looked up by key in application data on each call and supplies the full
		// list of processors known to the system.
		PaymentProcessorConfigPartner configPartner = (PaymentProcessorConfigPartner) ((IDictionary)app.appData) ["sysObjs-PaymentProcessors"];

		FlexiMap fm = new FlexiMap ();
		fm ["companyId"] = ActiveCompanyId;
		
		IBizObjList procList = app.appData.get ("DA.eComPayment.GetCompanyPaymentProcessors", fm) as IBizObjList;

		IBizObjList returnList = app.bizObjMgr.createList ("PaymentProcessor");

		// Each system processor is added to the result once, in the partner's order, whether or
		// not the company has configured it.
		foreach (IBizObj processor in configPartner.PaymentProcessors) {
			// Company values are written to a clone rather than to the partner's own entry.
			IBizObj modProcessor = (IBizObj) processor.Clone ();
			
			// A match by id means the company has a stored record, so its usage flags and
			// configuration replace the definition's values and beingUsedByCmp is set.
			IBizObj  procObj = procList.search ("id", processor ["id"]);
			if (procObj != null) {
				modProcessor ["beingUsedByCmp"] = true;
				modProcessor ["inUse"] = procObj ["inUse"];
				modProcessor ["usingSandbox"] = procObj ["usingSandbox"];
				modProcessor ["authorizedOption"] = procObj ["authorizedOption"];
				modProcessor ["companyConfiguration"] = procObj ["companyConfiguration"];
			} else if (!Cmn.IsEmpty(modProcessor["configBizObjType"])) {
				// An unconfigured processor that names a configBizObjType gets a new empty object
				// of that type, so an edit form has fields to fill.
				modProcessor ["companyConfiguration"] = app.bizObjMgr.create (((string)modProcessor ["configBizObjType"]));
			}
			
			returnList.Add(modProcessor);
		}

		return returnList;
	}

	/// <summary>
	/// Gets the number of active company Payment Processors
	/// </summary>
	/// <param name="app">Application interface</param>
	/// <returns>Returns count of active Payment Processors</returns>
    public int getNumberOfActivePaymentProcessors (IApplication app, IRuleContext context)
	{
		int retVal = 0;
		FlexiMap parms = new FlexiMap ();
		parms ["companyId"] = ActiveCompanyId;
		IBizObj sqlval = app.appData.get ("DA.eComPayment.GetCountOfActiveCompanyPaymentTerms", parms) as IBizObj;
		// A missing result leaves the count at zero; otherwise the count field is cast to int.
		if (sqlval != null) retVal = (int)sqlval ["count"];
		return retVal;
	}

	/// <summary>
	/// Gets a specific payment processor configuration/details
	/// </summary>
	/// <param name="app">Application interface</param>
	/// <param name="id">The configuration payment processor id</param>
	/// <returns>Returns a Payment Processor biz object</returns>
    public IBizObj getPaymentProcessorDetails (IApplication app, IRuleContext context, Guid id)
	{
		PaymentProcessorConfigPartner configPartner = (PaymentProcessorConfigPartner) ((IDictionary)app.appData) ["sysObjs-PaymentProcessors"];
		
		//get processor details
		IBizObj procObj = (IBizObj) configPartner.getPaymentProcessor (id).Clone ();

		//get company processor configuration details if any
		FlexiMap fm = new FlexiMap ();
		fm ["id"] = id;
		fm ["companyId"] = ActiveCompanyId;

		// This applies the same overlay as the list rule, for one processor; a null result means
		// the company has no record for it.
		IBizObj compProcObj = app.appData.get ("DA.eComPayment.GetCompanyPaymentProcessorDetails", fm) as IBizObj;
		if (compProcObj != null) {
			procObj ["beingUsedByCmp"] = true;
			procObj ["inUse"] = compProcObj ["inUse"];
			procObj ["usingSandbox"] = compProcObj ["usingSandbox"];
			procObj ["authorizedOption"] = compProcObj ["authorizedOption"];
			procObj ["companyConfiguration"] = compProcObj ["companyConfiguration"];
		} else if (!Cmn.IsEmpty(procObj ["configBizObjType"])) {
			procObj ["companyConfiguration"] = app.bizObjMgr.create (((string) procObj ["configBizObjType"]));
		}
 
		
		return procObj;
	}

	public string updateCompanyPaymentProcessor (IApplication app, IRuleContext context, IBizObj paymentProcessor)
	{
		string urlString = null;
		paymentProcessor["companyId"] = ActiveCompanyId;
		// This works as an upsert: an update result of zero is taken to mean no matching row, and
		// only then is the add request run.
		int result = (int) app.appData  ["DA.eComPayment.UpdateCompanyPaymentProcessor", paymentProcessor];
		if (result == 0)
			result = (int) app.appData  ["DA.eComPayment.AddCompanyPaymentProcessor", paymentProcessor];

		//now see if we need to start the external setup process
		if (Cmn.IsTrue(paymentProcessor ["usesExternalRegistration"])
			&& (Cmn.IsTrue(paymentProcessor ["inUse"]) || ((IBizObj)paymentProcessor["companyConfiguration"]).isDirty())) {

			// External setup runs only when the processor uses external registration and is either
			// in use or has a changed company configuration. The URL comes from a processor object
			// created from the id; otherwise the returned string stays null.
			PaymentProcessorConfigPartner configPartner = (PaymentProcessorConfigPartner) ((IDictionary)app.appData) ["sysObjs-PaymentProcessors"];
	
			IPaymentProcessor procBase = configPartner.createProcessor (paymentProcessor ["id"]);
			urlString = procBase.getExternalConfigurationUrl(paymentProcessor);
		}

		// This runs after each save so the company's payment term settings follow the new active
		// count.
		setupCompanyHasPaymentTerms (app);

		return urlString;
	}

	public void deleteCompanyPaymentProcessor (IApplication app, IRuleContext context, Guid processorId)
	{
		FlexiMap fm = new FlexiMap ();
		fm ["id"] = processorId;
		fm ["companyId"] = ActiveCompanyId;

		int result = (int) app.appData  ["DA.eComPayment.DeleteCompanyPaymentProcessor", fm];
		
		// The same resync follows a delete, so removing the last active processor clears
		// hasPaymentTerms.
		setupCompanyHasPaymentTerms (app);
	}
	
	
	protected void setupCompanyHasPaymentTerms (IApplication app)
	{
		// Going through the count rule means both settings come from one active count. For
		// example, a count of 2 against stored values true and 1 changes numPaymentTerms to 2, and
		// a count of 0 against true sets false and 0.
		int numActiveProcessors = (int) app.ruleMgr.execute ("getNumberOfActivePaymentProcessors").CallResults;
		bool hasPaymentTerms = (numActiveProcessors > 0);

		//Get the current hasPaymentTerms setting from the ActiveCompany
		bool currHasPaymentTerms = (bool)ActiveCompany["settings.hasPaymentTerms"];
		int currNumPaymentTerms = (int)ActiveCompany["settings.numPaymentTerms"];
		// The company is saved only when either setting differs from the new values, so no
		// updateCompany call is made when nothing changed.
		if (currHasPaymentTerms != hasPaymentTerms || currNumPaymentTerms != numActiveProcessors) {
			ActiveCompany["settings.numPaymentTerms"] = numActiveProcessors;
			ActiveCompany["settings.hasPaymentTerms"] = hasPaymentTerms;
			IResults results = app.ruleMgr.execute ("updateCompany", ActiveCompany );
		}
	}

	public string getPaymentProcessorConfigDisplayTemplate (IApplication app, IRuleContext context, IBizObj paymentProcessor, Privileges editPriv, string parentBPIds, string pageName)
	{
		// Returns the processor's configTemplate field, or an empty string when no processor is
		// given.
		string retVal = "";
		if (paymentProcessor != null)
			retVal = (string) paymentProcessor ["configTemplate"];
		
		return retVal;
	}

	public IBizObjList getValidUserGroupsForPaymentProcessor (IApplication app, IRuleContext context, Guid processorId)
	{
		FlexiMap fm = new FlexiMap();
		fm.put("processorId", processorId);
		fm.put("companyId", ActiveCompanyId);
		
		return (IBizObjList) app.appData["DA.eComPayment.GetProcessorUserGroups", fm];
	}
	
	public void setPaymentProcessorUserGroups (IApplication app, IRuleContext context, Guid processorId, IBizObjList groupsToRemove, IBizObjList groupsToAdd)
	{
		int result = 0;
		// One map is reused for every request, and only userGroupId changes from group to group.
		FlexiMap fm = new FlexiMap ();
		fm ["companyId"] = ActiveCompanyId;
		fm ["processorId"] = processorId;
		
		// Adds run before removes, so for a group present in both lists the delete request is
		// issued last.
		if (groupsToAdd != null) {
			foreach (IBizObj addGroup in groupsToAdd) {
				fm ["userGroupId"] = addGroup ["id"];
				result = (int) app.appData ["DA.eComPayment.AddProcessUserGroup", fm];
			}
		}
		
		if (groupsToRemove != null) {
			foreach (IBizObj removeGroup in groupsToRemove) {
				fm ["userGroupId"] = removeGroup ["id"];
				result = (int) app.appData  ["DA.eComPayment.DeleteProcessUserGroup", fm];
			}
		}
	}
}
}
