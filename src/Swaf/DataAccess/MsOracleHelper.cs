using System;
using System.Data;
using System.Data.OracleClient;

using Swaf.Call;
using Swaf.Container;
using Swaf.BGuid;

namespace Swaf.DataAccess
{
	/// <summary>
	/// ADO.NET helper for the Microsoft Oracle data provider
	/// </summary>
	public class MsOracleHelper : IAdoNetHelper
	{
		public MsOracleHelper()
		{
		}

		/// <param name="app"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		/// <param name="cmd"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		/// <param name="name"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		/// <param name="type"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		/// <param name="size"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		/// <param name="dir"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection)"/></param>
		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir)
		{
			// Commands of any other provider are ignored without error.
			if(cmd is OracleCommand)
			{
				OracleCommand oraCmd = (OracleCommand)cmd;
				// The configured type nickname is mapped to an OracleType through the
				// "MsOracleDbTypes" factory. A result of any other type makes this cast throw.
				OracleType dbType = (OracleType)app.factories["MsOracleDbTypes"].createFromNickName(type);
				IDbDataParameter parm = oraCmd.Parameters.Add(name, dbType, size);
				// Input is the parameter default, so the direction is set only for other values.
				if(dir != ParameterDirection.Input) parm.Direction = dir;
			}
		}

		/// <param name="app"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="cmd"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="name"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="type"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="size"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="dir"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		/// <param name="val"><see cref="IAdoNetHelper.addCommandParam(IApplication, IDbCommand, string, string, int, ParameterDirection, object)"/></param>
		public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir, Object val)
		{
			if(cmd is OracleCommand)
			{
				OracleCommand oraCmd = (OracleCommand)cmd;
				OracleType dbType = (OracleType)app.factories["MsOracleDbTypes"].createFromNickName(type);
				IDbDataParameter parm = oraCmd.Parameters.Add(name, dbType, size);
				parm.Value = val;
				if(dir != ParameterDirection.Input) parm.Direction = dir;
			}
		}

		/// <param name="parameters"><see cref="IAdoNetHelper.getParamValue(IDataParameterCollection, string)"/></param>
		/// <param name="paramName"><see cref="IAdoNetHelper.getParamValue(IDataParameterCollection, string)"/></param>
		/// <returns><see cref="IAdoNetHelper.getParamValue(IDataParameterCollection, string)"/></returns>
		public object getParamValue(IDataParameterCollection parameters, string paramName)
		{
			object val = null;
			val = ((OracleParameter)(parameters[paramName])).Value;
			// A null Value throws here. DBNull and other non-Guid values are returned unchanged.
			if(val.GetType() == typeof(System.Guid))
			{
				// System.Guid values are wrapped so callers always see the framework Guid type.
				val = new Swaf.BGuid.Guid((System.Guid)val);
			}
			return val;
		}

		/// <param name="parameters"><see cref="IAdoNetHelper.allowParamOutputMapping(IDataParameterCollection, string)"/></param>
		/// <param name="paramName"><see cref="IAdoNetHelper.allowParamOutputMapping(IDataParameterCollection, string)"/></param>
		/// <returns><see cref="IAdoNetHelper.allowParamOutputMapping(IDataParameterCollection, string)"/></returns>
		public bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName)
		{
			OracleType dbtype = ((OracleParameter)(parameters[paramName])).OracleType;
			// Cursor parameters carry a result set rather than a single value, so they are
			// excluded from output value mapping.
			return dbtype != OracleType.Cursor;
		}
	}
}
