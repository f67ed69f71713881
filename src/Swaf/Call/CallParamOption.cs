/*
 * Values for ICall.ParamHandling, selecting how call parameters are handled.
 */
namespace Swaf.Call
{
    public enum CallParamOption
    {
        specifiedOnly,
        passedOnly,
        combine,
        overridable,
    }
}
