/*
 * Adds OleDb command parameters whose type comes from the application's OleDbDbTypes factory by
 * nickname, naming each with an @ prefix, and reads parameter values back. Commands that are not
 * OleDbCommand are ignored by both addCommandParam overloads.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace Swaf.DataAccess
{
    public class OleDbHelper : IAdoNetHelper
    {
        public OleDbHelper()
        {
        }

        #region IAdoNetHelper Members

        public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir)
        {
            if (cmd is OleDbCommand)
            {
                OleDbCommand oracleCommand = (OleDbCommand)cmd;

                OleDbType typeEnum = (OleDbType)app.factories["OleDbDbTypes"].createFromNickName(type);

                // Direction is set only when it differs from Input, the default for new
                // parameters.
                IDbDataParameter parameter = oracleCommand.Parameters.Add("@" + name, typeEnum, size);
                if (dir != ParameterDirection.Input)
                {
                    parameter.Direction = dir;
                }
            }
        }

        public void addCommandParam(IApplication app, IDbCommand cmd, string name, string type, int size, ParameterDirection dir, object val)
        {
            if (cmd is OleDbCommand)
            {
                app.factories["OleDbDbTypes"].createFromNickName(type);

                OleDbCommand oracleCommand = (OleDbCommand)cmd;

                OleDbType typeEnum = (OleDbType)app.factories["OleDbDbTypes"].createFromNickName(type);

                IDbDataParameter parameter = oracleCommand.Parameters.Add("@" + name, typeEnum, size);
                // A null value becomes DBNull.Value so the parameter carries a database null.
                parameter.Value = val == null ? System.DBNull.Value : val;
                if (dir != ParameterDirection.Input)
                {
                    parameter.Direction = dir;
                }
            }
        }
        
        public object getParamValue(IDataParameterCollection parameters, string paramName)
        {
            // The name gets the same @ prefix that addCommandParam gave it; a System.Guid value is
            // wrapped in the BGuid Guid type, and a null value throws at GetType.
            OleDbParameter param = (OleDbParameter)parameters["@" + paramName];
            object val = param.Value;
            System.Type valType = val.GetType();
            if (valType == typeof(Guid))
            {
                val = new Swaf.BGuid.Guid((Guid)val);
            }
            return val;
        }

        /// <summary>
        /// Every parameter is allowed output mapping.
        /// </summary>
        public bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName)
        {
            return true;
        }
        #endregion
    }
}
