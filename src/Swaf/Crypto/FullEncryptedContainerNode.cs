using System.Collections.Generic;
using System.Collections;
using Swaf.Container;

namespace Swaf.Crypto
{
    /// <summary>
    /// Container for data that itself wants to store some of its data in encrypted format.
    /// Generally, data is not undesirably encrypted this way, (as in the sense that it being encrypted is "undesirable.) Instead, this class is 
    /// used for data whose intent is to be encrypted in the future, eventually, but the security context required to do so is not yet available 
    /// at the outset.
    /// </summary>
    public class FullEncryptedContainerNode : Swaf.Container.INameAddressSupport, IEnumerable
    {
        public FullEncryptedContainerNode()
        {
        }

        /// <summary>
        /// No field is ever reported, so every address counts as absent.
        /// </summary>
        public bool containsField(string nameAddress)
        {
            return false;
        }

        /// <summary>
        /// Reports itself as writable, so callers may call put.
        /// </summary>
        public bool isGetOnly
        {
            get
            {
                return false;
            }
        }

        public Swaf.Container.XmlSerializationSupport SerializationSupport
        {
            get
            {
                return Swaf.Container.XmlSerializationSupport.None;
            }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {
        }

        /// <summary>
        /// Explicit implementation, reachable only through an INameAddressSupport reference; the
        /// public put takes the extra info argument.
        /// </summary>
        void Swaf.Container.INameAddressSupport.put(string nameAddress, object val)
        {
        }

        public string getXml(string options)
        {
            return null;
        }

        public object @get(string nameAddress)
        {
            return null;
        }

        /// <summary>
        /// This overload and the params one below are explicit implementations, callable only
        /// through INameAddressSupport.
        /// </summary>
        object Swaf.Container.INameAddressSupport.@get(string nameAddress, object oneArg)
        {
            return null;
        }

        object Swaf.Container.INameAddressSupport.@get(string nameAddress, params object[] infoArgs)
        {
            return null;
        }

        public string Xml
        {
            get
            {
                return null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return null;
        }
    }
}
