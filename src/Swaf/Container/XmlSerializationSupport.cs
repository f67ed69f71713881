using Swaf.Container;

namespace Swaf.Container
{
    /// <summary>
    /// How a value is written to XML.
    /// </summary>
    public enum XmlSerializationSupport
    {
        /// <summary>
        /// The value is not written.
        /// </summary>
        None,
        /// <summary>
        /// Written as an attribute of the parent element.
        /// </summary>
        AsAttribute,
        /// <summary>
        /// Written as a child element of the parent.
        /// </summary>
        AsElement,
        none = None,
        Nothing = None,
        NoSupport = None,
        noSupport = None,
        notSupported = None,
        SupportsNoSerialization = None,
        SerializeAsValue = AsAttribute,
        BuilderAndVisitor = AsAttribute,
        SerializeAsElement = AsElement,
        Elements = AsElement,
        Nodes = AsElement,
        NodeSupport = AsElement,
        SaveNode = AsElement,
        Full = AsElement,
        CompleteSupport = AsElement,
        SupportsFullSerialization = AsElement,
        readWrite = AsElement,
        Special = AsElement,
        Set = AsElement
    }
}
