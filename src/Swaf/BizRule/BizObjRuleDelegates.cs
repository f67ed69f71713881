using Swaf.BizObj;

namespace Swaf.BizRule
{
    /// <summary>
    /// A callback for when the IBizObjRules has some data ready to be delivered.
    /// </summary>
    public delegate void BizObjRuleDataAvailable(IBizObjRules r, IBizObjCursor bizObjList, IBizObj bizObj);

    /// <summary>
    /// A callback for when the IBizObjRules has finished its work.
    /// </summary>
    public delegate void BizObjRuleUpdateComplete(IBizObjRules r, IResults rs);
}
