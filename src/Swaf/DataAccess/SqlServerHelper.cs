/*
 * Adds SQL Server command parameters and reads their values back. Each name is prefixed with "@",
 * and a type nickname is mapped to SqlDbType through the application's "SqlServerDbTypes" factory.
 */
using System;
using System.Data;
using Swaf;
using db=System.Data.SqlClient;

namespace Swaf.DataAccess
{
	public class SqlServerHelper : IAdoNetHelper
	{
		public SqlServerHelper()
		{
		}
		
		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, System.Data.ParameterDirection dir) 
		{
			// Commands that are not SqlCommand are left unchanged.
			if(cmd is db.SqlCommand) 
			{
				db.SqlCommand sqlCmd = (db.SqlCommand) cmd;
				SqlDbType mappedType = (SqlDbType)app.factories["SqlServerDbTypes"].createFromNickName(type);
				IDbDataParameter idbParam = sqlCmd.Parameters.Add("@" + name, mappedType, size);
				// New parameters default to Input, so the direction is only set for other kinds.
				if(dir != ParameterDirection.Input) 
				{
					idbParam.Direction = dir;
				}
			}
		}

		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, System.Data.ParameterDirection dir, object val) 
		{
			if(cmd is db.SqlCommand) 
			{
				db.SqlCommand sqlCmd = (db.SqlCommand) cmd;
				SqlDbType mappedType = (SqlDbType)app.factories["SqlServerDbTypes"].createFromNickName(type);
				IDbDataParameter idbParam = sqlCmd.Parameters.Add("@" + name, mappedType, size);
				// A null value is sent as DBNull.Value, so the parameter is passed as SQL NULL.
				idbParam.Value = val == null ? DBNull.Value : val;
				if(dir != ParameterDirection.Input) 
				{
					idbParam.Direction = dir;
				}
			}
		}

		public object getParamValue(IDataParameterCollection parameters, string paramName) 
		{
			object val = null;
			val = ((db.SqlParameter) parameters["@" + paramName]).Value;
			// A System.Guid result is wrapped in Swaf.BGuid.Guid; other values are returned as
			// stored.
			if(val.GetType() == typeof(System.Guid)) 
			{
				val = new Swaf.BGuid.Guid((System.Guid) val);
			}
			return val;
		}
		public bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName) 
		{
			return true;
		}
	}
}
