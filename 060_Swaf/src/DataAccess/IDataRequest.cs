using System.Collections;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for IDataRequest.
	/// </summary>
	public interface IDataRequest
	{
		/// <summary>
		/// IDictionary and name-address overloads accept the same kind of request data.
		/// </summary>
		IDataResponse execute(IDictionary info);
		IDataResponse execute(INameAddressSupport info);
	}
}
