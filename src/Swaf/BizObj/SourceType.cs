/*
 * Two source kinds, XmlSource and BasicSource, as plain enum values.
 */
namespace Swaf.BizObj
{
    public enum SourceType
    {
        XmlSource,
        BasicSource,
    }
}
