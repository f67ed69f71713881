/*
 * Wraps one XmlElement from the config file with a context dictionary and its source line and
 * position. It reads attributes and child text, with or without a default value.
 */
using System.Collections;
using System.Xml;

namespace Swaf.Config
{
    public interface IConfigElement
    {
        IDictionary Context { get; }
        XmlElement Element { get; }

        int LineNumber { get; }

        int LinePosition { get; }

        string getAttribute( string name );

        string getAttribute( string name, string defaultValue );

        string getChildText();

        string getChildText( string defaultValue );
        void checkIllegalAttributes( string[] legalAttributes );
        /// <summary>
        /// Unlike checkIllegalAttributes, this returns a list rather than nothing.
        /// </summary>
        IList checkUnknownAttributes( string[] legalAttributes );
    }
}
