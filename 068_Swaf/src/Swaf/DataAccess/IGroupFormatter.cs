/*
 * Contract that formats an ADO.NET data response and reports whether it merges.
 */
namespace Swaf.DataAccess
{	
	public interface IGroupFormatter{
		object format(AdoNetDataResponse response);
		bool IsMerge { get; }
	}
}
