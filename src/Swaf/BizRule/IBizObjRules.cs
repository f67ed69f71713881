using Swaf.BizObj;

namespace Swaf.BizRule
{
    /// <summary>
    /// Contract for a set of named rules that fetch, update, add and delete one business object
    /// type and its list.
    /// </summary>
    public interface IBizObjRules
    {
        ///<summary>Attaches context objects to the rules to be executed.</summary>
        void defineDocumentContext(IApplication app, Swaf.Container.INameAddressSupport docModel);

        /// <summary>
        /// Each of these properties holds the name of the rule to run for that operation.
        /// </summary>
        string GetBizObjListRule { get; }
        string GetDetailedBizObjRule { get; }
        string UpdateBizObjRule { get; }
        string UpdateBizObjListRule { get; }
        string AddNewBizObjRule { get; }
        string DeleteBizObjRule { get; }

        IBizObjDefinition BizObjType { get; }
        IBizObj BizObj { get; }
        IBizObjList BizObjList { get; }
        /// <summary>
        /// Parameters passed to the list rule when it runs.
        /// </summary>
        object BizObjListRuleParams { get; set; }
        /// <summary>
        /// Parameters passed to the detail rule when it runs.
        /// </summary>
        object BizObjDetailRuleParams { get; set; }

        /// <summary>Request the retrieval of the biz obj list.</summary>
        void startGetBizObjList( object ruleParam );

        /// <summary>
        /// Same request, with the named method on the callback object invoked when the list is
        /// available.
        /// </summary>
        void startGetBizObjList( object ruleParam, object callback, string callbackMethod); 

        /// <summary>Request the retrieval of the detailed biz obj.</summary>
        void startGetDetailedBizObj( object ruleParam );

        /// <summary>
        /// Same request, with the named method on the callback object invoked when the detailed
        /// object is available.
        /// </summary>
        void startGetDetailedBizObj( object ruleParam, object callback, string callbackMethod);

        /// <summary>Attaches an implicitly typed handler to occure when the item is changed.</summary>
        void addBizObjChangedListener( BizObjRuleDataAvailable listener );

        /// <summary>Attaches an implicitly typed handler to occure when the list is changed.</summary>
        void addBizObjListChangedListener( BizObjRuleDataAvailable listener );

        /// <summary>Attaches an implicitly typed handler to occure when the item is changed.</summary>
        void addBizObjUpdateCompleteListener( BizObjRuleUpdateComplete listener );

        /// <summary>Attaches an implicitly typed handler to occure when the item is added.</summary>
        void addBizObjAddNewCompleteListener( BizObjRuleUpdateComplete listener );

        /// <summary>Attaches an implicitly typed handler to occure when the item is deleted.</summary>
        void addBizObjDeleteCompleteListener( BizObjRuleUpdateComplete listener );   
    }
}
