/*
 * Choices for SerializationSupport: none, as an XML attribute, or as an element.
 */
using Swaf.Container;

namespace Swaf.Container
{
    public enum XmlSerializationSupport
    {
        None,
        AsAttribute,
        AsElement,
    }
}
