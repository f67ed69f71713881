using System;

namespace Swaf.Crypto
{
    /// <summary>Provider of key information for running a crypto session.</summary>
    public interface IKeyInfo
    {        
        ///<summary>Gets the name of this key entry.</summary>
        string Name { get; }

        ///<summary>Gets the type of the key.</summary>
        string Type { get; }

        ///<summary>Gets the value array used to initialize the crypto object.</summary>
        object[] Key { get; }
	}
}
