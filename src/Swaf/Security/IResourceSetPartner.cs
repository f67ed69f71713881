/*
 * Updates a partnered resource set for a given security principal.
 */
namespace Swaf.Security
{
	public interface IResourceSetPartner
	{

		void updateResources(IPartneredResourceSet resourceSet, ISecurityPrincipal principal);
	}
}
