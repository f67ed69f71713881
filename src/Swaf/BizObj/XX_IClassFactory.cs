/*
 * Delegate taking no arguments and returning an IBizObj.
 */
namespace Swaf.BizObj
{
    public delegate IBizObj CreateBlankBase();
}
