/*
 * Adapts ADO.NET parameter handling to the System.Data.OracleClient provider. When a parameter is
 * added, its type nickname is turned into an OracleType through the MsOracleDbTypes factory.
 * Values read back are converted where needed, and cursor parameters are kept out of output
 * mapping.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using Swaf;

namespace Swaf.DataAccess
{
	/// <summary>Handles <c>MsOracle</c> DbProvider nuances for parameter creation, value passing and such.</summary>
	public class MsOracleHelper : IAdoNetHelper
	{

        // parameter direction:  one of Input | InputOutput | Out
        // size is byte size for blobs - not occurrences
        //  usage:
        // app.dbFactory.createCommand("...", connection)
        // addCommandParam(app, cmd, ("parm1",  "String", 20,  "Input"))
        public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir) 
        {
            // A command that is not an OracleCommand is left untouched, without error.
            if (cmd is OracleCommand) {
                OracleCommand ole = (OracleCommand)cmd;
                OracleType thisType = (OracleType)app.factories["MsOracleDbTypes"].createFromNickName(type);
                IDbDataParameter param = ole.Parameters.Add(name, thisType, size);
                // New parameters default to Input, so the direction is assigned only for the other
                // directions.
                if (dir != ParameterDirection.Input) {
                    param.Direction = dir;
                }
            }                            
        }

        public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir, object val)
        {
            if (cmd is OracleCommand) {
                OracleCommand ole = (OracleCommand)cmd;
                OracleType thisType = (OracleType)app.factories["MsOracleDbTypes"].createFromNickName(type);
                IDbDataParameter param = ole.Parameters.Add(name, thisType, size);
                param.Value = val;
                if (dir != ParameterDirection.Input) {
                    param.Direction = dir;
                }
            }
        }

		public object getParamValue(IDataParameterCollection parameters, string paramName) 
        {
			object val = null;
           val = ((OracleParameter)parameters[paramName]).Value;
            // A System.Guid from the provider is wrapped in Swaf.BGuid.Guid; every other value is
            // returned as the provider gave it.
            if (val.GetType() == typeof(Guid))
                val = new Swaf.BGuid.Guid((Guid)val);

            return val;
		}

		public bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName)
		{
            OracleType type = ((OracleParameter)parameters[paramName]).OracleType;
            // Parameters of type Cursor return false and so are excluded from output mapping;
            // every other type is allowed.
            return type != OracleType.Cursor;
		}
	}
}
