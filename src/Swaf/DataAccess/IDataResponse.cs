/*
 * Result of a data request, formatted either by default or by a given IDataFormatter.
 */
namespace Swaf.DataAccess
{
    public interface IDataResponse
    {
        object formatResults();
        object formatResults( IDataFormatter format );
    }
}
