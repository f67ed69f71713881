/*
 * Declares a helper that is bound to a document context, names the rules used to get, update, add
 * and delete business objects, and exposes the object, list and type it holds. Fetches are started
 * through the start methods, optionally with a callback object and method name. Listeners of two
 * delegate types can be registered: BizObjRuleDataAvailable, which receives a cursor and an
 * object, and BizObjRuleUpdateComplete, which receives IResults.
 */
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IBizObjRules.
	/// </summary>
	public delegate void BizObjRuleDataAvailable(IBizObjRules r, IBizObjCursor bizObjList, IBizObj bizObj);
	public delegate void BizObjRuleUpdateComplete(IBizObjRules r, IResults rs);

	public interface IBizObjRules
	{
		void defineDocumentContext(IApplication app, INameAddressSupport docModel);

		string GetBizObjListRule {get;}
		string GetDetailedBizObjRule {get;}
		string UpdateBizObjRule {get;}
		string UpdateBizObjListRule {get;}
		string AddNewBizObjRule {get;}
		string DeleteBizObjRule {get;}
		IBizObjDefinition BizObjType {get;}
		IBizObj BizObj {get;}
		IBizObjList BizObjList {get;}

		object BizObjListRuleParams {get;set;}
		object BizObjDetailRuleParams {get;set;}

		void startGetBizObjList(object ruleParam);
		void startGetBizObjList(object ruleParam, object callback, string callbackMethod );
		void startGetDetailedBizObj(object ruleParam);
		void startGetDetailedBizObj(object ruleParam, object callback, string callbackMethod );

		void addBizObjChangedListener(BizObjRuleDataAvailable listener);
		void addBizObjListChangedListener(BizObjRuleDataAvailable listener);

		void addBizObjUpdateCompleteListener(BizObjRuleUpdateComplete listener);
		void addBizObjAddNewCompleteListener(BizObjRuleUpdateComplete listener);
		void addBizObjDeleteCompleteListener(BizObjRuleUpdateComplete listener);
	}
}
