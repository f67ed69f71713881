using System;
using System.Collections;

namespace Swaf.Crypto
{
	/// <summary>
	/// Base of the key masters that the CryptoManager creates from its configured KeyMaster class.
	/// It hands out the crypto handler for a key type from the "CryptoHandlers" class factory.
	/// </summary>
	public abstract class BaseKeyMaster : IKeyMaster
	{
		public abstract IDictionary Keys { get; }
		public abstract IKeyInfo getKeyInfo(string name);
		public abstract void removeKeyInfo(string name, bool persist);
		public abstract void generateKeyInfo(string name, string type, bool persist);
		public abstract void generateKeyInfo(string name, string type, int numRandomKeys, bool persist);

		/// <summary>
		/// The handler for the given key type, or null when no handler is registered for it.
		/// </summary>
		public virtual ICryptoHandler getHandler(string type)
		{
			IClassFactory factory = Application.currentApp.factories["CryptoHandlers"];
			return factory == null ? null : factory.createFromNickName(type) as ICryptoHandler;
		}
	}
}
