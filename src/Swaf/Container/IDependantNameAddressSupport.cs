using Swaf.Container;

namespace Swaf.Container
{
    /// <summary>
    /// Name/address access carried out on behalf of a parent object that is passed in.
    /// </summary>
    public interface IDependantNameAddressSupport
    {
        /// <summary>
        /// Stores val under nameAddress on the parent.
        /// </summary>
        void put(object parent, string nameAddress, object val);
        /// <summary>
        /// The extraInfo value is passed along with the value.
        /// </summary>
        void put(object parent, string nameAddress, object val, object extraInfo);

        /// <summary>
        /// Reads the value at nameAddress on the parent.
        /// </summary>
        object get(object parent, string nameAddress, params object[] infoArgs);
        /// <summary>
        /// Reads with one extra argument.
        /// </summary>
        object get(object parent, string nameAddress, object oneArg);
        /// <summary>
        /// Reads with no extra arguments.
        /// </summary>
        object get(object parent, string nameAddress);

        /// <summary>
        /// True when the named field on the parent is read-only.
        /// </summary>
        bool getIsGetOnly(object parent, string name);
        /// <summary>
        /// How the named field on the parent is written to XML.
        /// </summary>
        Swaf.Container.XmlSerializationSupport getSerializationSupport(object parent, string name);

        ///<summary>
        ///This method should return the Xml that represents this nameAddress
        ///The option string can be used to allow the implementing object to assist
        ///in formating the resulting string.
        ///</summary>
        string getXml(object parent, string name, string options );

        ///<summary>Gets a value indicating if a specific field exist.  Unlike get, this method
        /// returns even if a subclass does not implement a property.  It is used to help in 
        /// limiting the name/add pairs so that we are not returning all fields for a particular
        /// implementation.  We also can filter things like password fields if needed.
        bool containsField( object parent, string name, string nameAddress );
    }
}
