/*
 * Maps name-addressable input to a single result object.
 */
using Swaf.Container;

namespace Swaf.Mapping
{
	public interface IMapper
	{
		object execute(INameAddressSupport info);
	}
}
