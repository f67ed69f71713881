using System.Collections;

namespace Swaf.Crypto
{
    /// <summary>Interface for key information management.</summary>
    public interface IKeyMaster
    {
        /// <summary>
        /// All known keys.
        /// </summary>
        IDictionary Keys { get; }

        ///<summary>Retrieves the associated Key with the specified name.</summary>
        IKeyInfo getKeyInfo( string name );

        ///<summary>Removes the associated Key with the specified name.</summary>
        void removeKeyInfo( string name, bool persist );

        ///<summary>Generates a new key and adds it to the crypto manager.</summary>
        void generateKeyInfo( string name, string type, bool persist );

        ///<summary>Generates a new key and adds it to the crypto manager.</summary>
        void generateKeyInfo( string name, string type, int numRandomKeys, bool persist);
    }
}
