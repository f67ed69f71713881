/*
 * Sets one company's themeName by id with a parameterized UPDATE, using a connection from
 * application data or from the caller's "_transaction" entry. execute gets the connection, builds
 * the text with createSql, binds @id and @themeName from info, and runs the command. A failure
 * whose message starts with "General network error" makes the loop try again until the
 * connection's retryCount is passed. addParameter binds one value the same way but execute does
 * not call it.
 */
using System;
using System.Data;
using System.Text;

using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

using Swaf;

namespace Swaf.DataAccess
{
	public class UpdateCompanyThemeDataAccess : AdoNetDataAccess
	{
		public UpdateCompanyThemeDataAccess()
		{
		}

		public override object execute( INameAddressSupport info, out string sqql, out IDbCommand cmdx )
		{
			IConnectionItem dbConnection = null;

			int retryCount = 0;
			int retries = 0;
			sqql = "";

			System.Data.SqlClient.SqlCommand cmd = null;

			while (true)
			{
			try
			{
				// When info has a "_transaction" field, that value is the lookup context, so the
				// command can join the caller's transaction.
				dbConnection = App.appData.get( App.resMgr.resolve("DB.$AlroniaDBConnection$"), info.containsField( "_transaction" ) ? info.get( "_transaction" ) : info) as IConnectionItem ;
				if ( dbConnection == null )
					throw new DataRequestException( "Unable to retrieve IConnectionItem " + @"DB.$AlroniaDBConnection$" + ".", null);
				// The connection decides how many network retries are allowed.
				retryCount = dbConnection.retryCount;
				cmd = dbConnection.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
				cmdx = cmd;

				// The command times out after 10 seconds.
				cmd.CommandTimeout = 10;
				cmd.Transaction = (System.Data.SqlClient.SqlTransaction)dbConnection.ConnectionTrans;

				//build sql statement
				sqql = createSql(info, cmd);
				cmd.CommandText = sqql;

				// The generated SQL is written back only when the caller already put a "_sqql"
				// field in info.
				if ( info.containsField( "_sqql" ) )
					info.put("_sqql", sqql);

				// add parameters
				SqlDbType sqlDbType;
				IDbDataParameter parameter;
				object value;

				//Add parameter
				sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName( "UniqueIdentifier" );
				parameter = cmd.Parameters.Add("@id", sqlDbType, 0);
				// Business objects and lists are sent as their Xml, and null becomes DBNull.
				value = info.get("id", "externalTrusted" );
				if ( value is IBizObj )
					value = ((IBizObj)value).Xml;
				else
				if ( value is IBizObjList )
					value = ((IBizObjList)value).Xml;

				parameter.Value = value == null ? System.DBNull.Value : value ;

				//Add parameter
				sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName( "UnicodeVarChar" );
				parameter = cmd.Parameters.Add("@themeName", sqlDbType, 0);
				value = info.get("settings.themeName", "externalTrusted" );
				if ( value is IBizObj )
					value = ((IBizObj)value).Xml;
				else
				if ( value is IBizObjList )
					value = ((IBizObjList)value).Xml;

				parameter.Value = value == null ? System.DBNull.Value : value ;

				try
				{
					// The boxed row count from ExecuteNonQuery is returned.
					return cmd.ExecuteNonQuery();
				}
				catch ( Exception ex)
				{
					// Error on connection convert into a DataReqeustException.
					if ( ! ex.Message.StartsWith("General network error") )
						throw new DataRequestException( this.GetType().Name, "Error executing data command" + sqql , ex);

					// With retryCount 2, the third network failure makes retries 3, which is more
					// than 2, so it throws. Otherwise continue runs the finally block and the loop
					// gets the connection again.
					dbConnection.release();
					retries++;

					if (retries > retryCount)
						throw new DataRequestException( this.GetType().Name, "General network error executing data command" + sqql , ex);
					continue;
				}
			}
			catch ( Exception e )
			{
				// Any exception from the try block is wrapped here, including the
				// DataRequestExceptions thrown above.
				throw new DataRequestException( this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
			}
			finally
			{
				cmd.Dispose();
				dbConnection.release();
			}
			} // while cond
		}

		/**
		 * This method is used to build the parameter of a command and set it value
		 */
		protected void addParameter( System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info			)
		{
			// The type nickname is mapped through the factory, and unlike in execute no size is
			// given.
			System.Data.SqlDbType sqlDbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName( paramTypeStr );
			IDbDataParameter parameter = cmd.Parameters.Add("@" + dbName, sqlDbType);

			object value = info.get( name, "externalTrusted" );
			if ( value is IBizObj )
				value = ((IBizObj)value).Xml;
			else
			if ( value is IBizObjList )
				value = ((IBizObjList)value).Xml;

			parameter.Value = value == null ? System.DBNull.Value : value ;
		}

		/**
		 * Creates the sql to execute.
		 */
		protected string createSql( INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd	)
		{
			StringBuilder sb = new StringBuilder(512);

			IBizObj criteria = null;
			if ( info.containsField("criteria") )
				criteria = info.get("criteria") as IBizObj;

			sb.Append(@"
		UPDATE Companies SET themeName=@themeName WHERE id= @id;
	");

			// The SQL text is resolved against info, wrapped as a dictionary, before it is
			// returned.
			return App.resMgr.resolve( sb.ToString(), new NameAddressSupportDictionaryWrapper(info) );
		}
	}
}
