/*
 * Runs a data request from either a dictionary or a name-address container, yielding an
 * IDataResponse.
 */
using System.Collections;

using Swaf.Container;
using Swaf.DataAccess;

namespace Swaf.DataAccess
{
    public interface IDataRequest
    {
        IDataResponse execute( IDictionary info );
        IDataResponse execute( INameAddressSupport info );
    }
}
