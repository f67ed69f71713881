/*
 * Three display options: mlOnly, blOnly, or both blended together.
 */
namespace Swaf.BizObj
{
    public enum MasterBaseBizObjListDisplayOption
    {
        mlOnly,
        blOnly,
        blended,
    }
}
