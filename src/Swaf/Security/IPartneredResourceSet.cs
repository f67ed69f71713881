using Swaf.Container;
using Swaf.Call;

namespace Swaf.Security
{
	/// <summary>
	/// Describes a resource set that is a partner to the security model...
	/// </summary>
	public interface IPartneredResourceSet :  IResourceSet
	{
		/// <summary>
		/// Replaces the resources in the set.
		/// </summary>
		void resetResources(INameAddressSupport newResources);
	}
}
