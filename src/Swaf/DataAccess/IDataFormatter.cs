/*
 * A formatter producing one object; IDataResponse.formatResults can take one.
 */
namespace Swaf.DataAccess
{
    public interface IDataFormatter
    {
        object format();
    }
}
