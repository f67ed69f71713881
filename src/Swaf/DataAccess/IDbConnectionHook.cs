/*
 * Receives a database connection at open and at close.
 */
using System.Data;

namespace Swaf.DataAccess
{
    public interface IDbConnectionHook
    {
        void processOpen( IDbConnection db );
        void processClose( IDbConnection db );
    }
}
