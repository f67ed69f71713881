/*
 * Adds parameters to ODBC commands and reads their values back. Parameter names get an "@" prefix,
 * and the type text is parsed case-insensitively into OdbcType, so an unknown name makes
 * Enum.Parse throw. Direction is set only when it is not Input, and commands of other types are
 * ignored. Null values are sent as DBNull, and Guid parameter values are wrapped in
 * Swaf.BGuid.Guid when read.
 */
using System;
using System.Data;
using System.Data.Odbc;

using Swaf;
using Swaf.BizObj;

#pragma warning disable 618

namespace Swaf.DataAccess
{
	public class ODBCHelper : IAdoNetHelper
	{
		#region IAdoNetHelper Members

		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir)
		{
			if (cmd is OdbcCommand)
			{
				OdbcCommand sqlCmd = (OdbcCommand)cmd;
				IDataParameter parm = sqlCmd.Parameters.Add("@" + name, (OdbcType)Enum.Parse(typeof(OdbcType), type, true), size);
				if (dir != ParameterDirection.Input)
				{
					parm.Direction = dir;
				}
			}
		}

		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir, object val)
		{
			if (cmd is OdbcCommand)
			{
				OdbcCommand sqlCmd = (OdbcCommand)cmd;
				IDataParameter parm = sqlCmd.Parameters.Add("@" + name, (OdbcType)Enum.Parse(typeof(OdbcType), type, true), size);

				parm.Value = val == null ? DBNull.Value : val;

				if (dir != ParameterDirection.Input)
				{
					parm.Direction = dir;
				}
			}
		}

		public object getParamValue(IDataParameterCollection parameters, string paramName)
		{
			object val = ((OdbcParameter)parameters["@" + paramName]).Value;

			if (val.GetType() == typeof(Guid))
			{
				val = new Swaf.BGuid.Guid((Guid)val);
			}

			return val;
		}
		#endregion

		public ODBCHelper()
		{
		}

		#region IAdoNetHelper Members

		public bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName)
		{
			// Every output parameter may be mapped, whatever its name.
			return true;
		}

		#endregion
	}
}
