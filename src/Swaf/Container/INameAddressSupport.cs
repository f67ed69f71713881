using System.Collections;
using Swaf.Container;

namespace Swaf.Container
{
    /// <summary>
    /// A container whose values are read and written by name or address.
    /// </summary>
    public interface INameAddressSupport : System.Collections.IEnumerable
    {
        ///<summary>Returns the value associated with name.</summary>
        object get(string name);

        ///<summary>Returns the value associated with name, with extra information defined in oneArg.</summary>
        object get(string name, object oneArg);

        ///<summary>Returns the value associated with name, with extra information defined in p.</summary>
        object get(string name, params object[] p);

        ///<summary>
        ///Sets the container element specified by nameAddress by assigning val as the new element value.
        ///</summary>
        void put(string name, object newValue);
        /// <summary>
        /// The extraInfo value is passed along with the value.
        /// </summary>
        void put(string nameAddress, object val, object extraInfo);

        ///<summary>
        ///Returns a value indicating whether the name is read only (true) or whether
        ///the corresponding name/address variables are writeable.
        ///</summary
        bool isGetOnly { get; }

        /// <summary>Indicates whether the element returned by <see cref="Swaf.Container.INameAddressSupport.get(string)"/> 
        /// should be xml serialized as an element or attribute of a parent element.</summary>
        Swaf.Container.XmlSerializationSupport SerializationSupport { get; }

        /// <summary>
        /// This value should be used as the serialization of the Boundary.
        /// By default all elements of the boundary are converted
        ///</summary>
        string Xml { get; }

        ///<summary>
        ///This method should return the Xml that represents this nameAddress
        ///The option string can be used to allow the implementing object to assist
        ///in formating the resulting string.
        ///</summary>
        string getXml(string options);

        ///<summary>Gets a value indicating if a specific field exist.  Unlike get, this method
        /// returns even if a subclass does not implement a property.  It is used to help in 
        /// limiting the name/add pairs so that we are not returning all fields for a particular
        /// implementation.  We also can filter things like password fields if needed.
        bool containsField( string nameAddress );
    }

    /// <summary>
    /// get(name) as a T: null gives default(T), a value of another type is converted.
    /// </summary>
    public static class NameAddressSupportExtensions
    {
        public static T get<T>(this INameAddressSupport container, string name, params object[] p)
        {
            object val = p.Length == 0 ? container.get(name) : p.Length == 1 ? container.get(name, p[0]) : container.get(name, p);
            if (val == null)
                return default(T);
            if (val is T)
                return (T)val;
            return (T)System.Convert.ChangeType(val, typeof(T));
        }
    }
}
