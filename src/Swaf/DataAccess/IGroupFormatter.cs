/*
 * Formats an AdoNetDataResponse into one object and reports whether it merges.
 */
namespace Swaf.DataAccess
{
    public interface IGroupFormatter
    {
        object format(AdoNetDataResponse response);
        bool IsMerge
        {
            get;            
        }
    }
}
