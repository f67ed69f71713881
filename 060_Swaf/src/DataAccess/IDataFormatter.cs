/*
 * A single format call that produces an untyped result.
 */
namespace Swaf.DataAccess
{
	public interface IDataFormatter 
	{
		object format();
	}
}
