namespace Swaf.BizObj
{
    public enum SourceType
    {
        /// <summary>
        /// Tells whether the business object data comes from XML or from a basic source.
        /// </summary>
        XmlSource,
        BasicSource,
        Xml = XmlSource,
        XML = XmlSource,
        xml = XmlSource,
        xmlText = XmlSource,
        XmlString = XmlSource,
        XmlRaw = XmlSource,
        SourceXml = XmlSource,
        String = XmlSource,
        ByValue = XmlSource,
        Canonical = BasicSource,
        Results = BasicSource,
        AppMemory = BasicSource
    }
}
