using System.Collections;

namespace Swaf.Container
{
	/// <summary>
	/// A name/address container that is also a dictionary, such as FlexiMap, the
	/// application's appData and sessionData.
	/// </summary>
	public interface IMap : INameAddressSupport, IDictionary
	{
	}
}
