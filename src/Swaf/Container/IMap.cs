using System.Collections;

namespace Swaf.Container
{
	/// <summary>
	/// A name/address container that is also a dictionary, such as FlexiMap, the
	/// application's appData and sessionData.
	/// </summary>
	public interface IMap : INameAddressSupport, IDictionary
	{
		/// <summary>get(nameAddress, oneArg); setting it is put(nameAddress, value).</summary>
		object this[string nameAddress, object oneArg] { get; set; }
	}

	/// <summary>The map type FlexiMap implements.</summary>
	public interface IFlexiMap : IMap
	{
	}
}
