/*
 * Helpers for ADO.NET commands. They add a named parameter with a type given as a string, a size
 * and a direction, with or without an initial value. They also read a parameter's value back and
 * check whether its output may be mapped.
 */
using System.Data;

namespace Swaf.DataAccess
{
    public interface IAdoNetHelper
    {
        void addCommandParam( IApplication app, IDbCommand cmd, string name, string type, int size,
                              ParameterDirection dir );

        void addCommandParam( IApplication app, IDbCommand cmd, string name, string type, int size,
                              ParameterDirection dir, object val );

        object getParamValue( IDataParameterCollection parameters, string paramName );
        bool allowParamOutputMapping( IDataParameterCollection parameters, string paramName );
    }
}
