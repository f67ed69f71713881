/*
 * Hooks before a data request, after it, and after formatting; each passes its values by ref so
 * the decorator may replace them.
 */
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for IDarDecorator.
	/// </summary>
	public interface IDarDecorator : IDecorator
	{
		void preExecute(ref INameAddressSupport info);
		void postExecute(ref INameAddressSupport info, ref IDataResponse resp);
		void postFormat(ref object formatedValue);
	}
}
