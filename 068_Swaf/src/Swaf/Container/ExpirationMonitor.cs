/*
 * Declares an expiration callback with a ref cancel flag and a contract for an expirable node.
 */
namespace Swaf.Container
{
	public delegate void ExpirationNotification( object contents, ref bool cancel );

	public interface IExpireNode{
		void clear();
		void check();

		INameAddressSupport container{ get; set;}
		bool isExpired{ get; }
	}



}
