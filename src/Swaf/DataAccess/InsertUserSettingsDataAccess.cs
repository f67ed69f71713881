/*
 * Inserts one row into UserBasicSettings whose setting columns are decided at run time. execute
 * gets a connection and its transaction and creates a command. It then has createSql build the
 * INSERT text, and createSql calls addParameter once per setting to bind a value. Finally execute
 * binds @id and runs the command. Setting definitions come from the getUserSettingsDbFields rule,
 * each giving bizObjName, dbName and dbType. A general network error retries the whole sequence on
 * a fresh connection.
 */
using System;
using System.Data;
using System.CodeDom;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;


namespace Swaf.DataAccess
{
    public class InsertUserSettingsDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
    {


        public InsertUserSettingsDataAccess()
        {
            
        }



        /// <summary>
        /// Returns the row count from ExecuteNonQuery, and sqql receives the generated SQL text.
        /// </summary>
        public override object execute(Swaf.Container.INameAddressSupport info, out String sqql, out System.Data.IDbCommand cmdx)
        {
            IConnectionItem connItem = null;
            System.Data.SqlDbType paramType;
            IDbDataParameter paramx;
            object val;
            // counter is declared above the retry label, so it keeps counting across jumps, while
            // retryCount is re-read from each new connection.
            int retryCount = 0;
            int counter = 0;
            sqql = "";


            System.Data.SqlClient.SqlCommand cmd = null;

        retry:
            try
            {
			   // Get the DB Conn.
               connItem = (IConnectionItem)App.appData[App.resMgr.resolve("DB.$UserLoginDBConnection$"),
				  (info.containsField("_transaction") ? info.get("_transaction") : info)];

              // The connection is looked up with info's _transaction field when present, otherwise
              // with info itself.
              if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);
              retryCount = connItem.retryCount;
               

                cmd = (IDbCommand)connItem.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
                cmdx = cmd;

                cmd.CommandTimeout = 10;
                cmd.Transaction = (System.Data.SqlClient.SqlTransaction)connItem.ConnectionTrans;
               	// This must follow command creation because createSql adds the setting parameters
               	// directly to cmd.
               	sqql = createSql(info, cmd);

				cmd.CommandText = sqql;
				// The generated SQL is written back only when the caller already supplied a _sqql
				// field.
				if (info.containsField("_sqql")) info.put("_sqql", sqql);
			   
                paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                paramx = cmd.Parameters.Add("@id", paramType, 0);
                // Business objects and lists are sent as their XML text, and null becomes DBNull.
                val = info.get( "id", "externalTrusted" );
		        if (val is IBizObj) val = ((IBizObj)val).Xml;
		        else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
                paramx.Value = (val == null) ? DBNull.Value : val;

                try
                {
                    return cmd.ExecuteNonQuery();
                }
                catch (Exception e) 
                {
                    if (e.Message.StartsWith("General network error"))
                    {
                       connItem.release();
                       connItem = null;
                       // The connection is nulled after release so the finally block does not
                       // release it again. With retryCount 2, counter reaches 3 on the third
                       // failure and throws, giving three attempts in all.
                       counter ++;
                       if (counter > retryCount)   throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
                        goto retry;
                    }
                    throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);

                }

            }
            catch (Exception e)
            {
                throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
            }
            finally
            {
                // Always release the DB conn.
				if (cmd != null) cmd.Dispose();
                if (connItem != null) connItem.release();
            }

        }



        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
            SqlDbType paramType;
            IDbDataParameter paramx;
            object val;
            paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
		
            paramx = cmd.Parameters.Add("@" + dbName, paramType);

            val = info.get(name, "externalTrusted");

		    if (val is IBizObj) val = ((IBizObj)val).Xml;
		    else if (val is IBizObjList) val = ((IBizObjList)val).Xml;

            paramx.Value = (val == null) ? DBNull.Value : val;
        }

        protected string createSql(INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd)
        {
			StringBuilder sql = new StringBuilder(512);
            IBizObj criteria = null;
			IBizObjList userSettings;

			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

			sql.Append(@"
		INSERT INTO UserBasicSettings 		
		(userId
		");

			// A null result inserts only userId.
			userSettings = App.ruleMgr.execute("getUserSettingsDbFields").CallResults as IBizObjList;
            if (userSettings != null)
            {
                foreach (IBizObj userSetting in userSettings)
                {
                    sql.AppendFormat(",{0}", userSetting["dbName"]);
                    addParameter(cmd, (string)userSetting["bizObjName"], (string)userSetting["dbName"], (string)userSetting["dbType"], info);
                }
            }
			sql.Append(@"
		) VALUES(@id
		");

            // Placeholders follow the same order as the column loop, so with dbNames theme and
            // lang the text becomes (userId,theme,lang) VALUES(@id,@theme,@lang).
            if (userSettings != null)
            {
                foreach (IBizObj userSetting in userSettings)
                {
		            sql.AppendFormat(",@{0}", userSetting["dbName"]);
                }
            }

			sql.Append(@"
		)");


            // The text is resolved through App.resMgr with info as the lookup source before it is
            // returned.
            return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));

        }



    }
}
