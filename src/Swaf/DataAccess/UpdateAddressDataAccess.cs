/*
 * Runs a parameterised UPDATE of one row in the Addresses table, using the values of an address
 * business object. execute gets a pooled connection, builds the SQL through createSql, and binds
 * one typed parameter per column. It then runs the command and returns the affected-row count. A
 * network-level failure releases the connection and retries, up to the connection's own retry
 * count. addParameter repeats the per-field binding steps for a single named field.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Swaf.Container;
using Swaf.BizObj;
using Swaf;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess {

	public class UpdateAddressDataAccess : AdoNetDataAccess {
		public UpdateAddressDataAccess() {
		}

		/// <summary>
		/// Returns the ExecuteNonQuery row count boxed as object, and hands back the SQL text and
		/// command through sqql and cmdx for callers that trace.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql,out IDbCommand cmdx) {
			IConnectionItem	cnn = null;
			SqlDbType       parmType;
			IDbDataParameter    parm;
			object          val;
			// retries counts network failures in this call, and cnnRetries is the limit read from
			// the connection; with a retryCount of 2, the third failure gives 3 > 2 and throws, so
			// there are at most three attempts.
			int             retries = 0;
			int             cnnRetries=0;
			sqql = "";
			SqlCommand   cmd = null;
			while(true) {
				try {
					// If info carries a "_transaction" field, that value is the lookup context, so
					// the update shares the caller's transactional connection; otherwise info
					// itself is the context.
					cnn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ContactsDBConnection$"),info.containsField("_transaction") ? info.get("_transaction") : info);
					if(cnn== null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ContactsDBConnection$.",null);
					cnnRetries = cnn.retryCount;
					cmd = cnn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout =10;
					// The command must use the connection's open transaction, if any, or SqlClient
					// rejects commands on a connection with a pending transaction.
					cmd.Transaction = (SqlTransaction)cnn.ConnectionTrans;
					sqql = createSql(info,cmd);
					cmd.CommandText = sqql;
					//add sql string if tracing
					if(info.containsField("_sqql")) info.put("_sqql",sqql);
					// The SqlDbType is produced from a nickname by the application factory rather
					// than named directly, so the mapping lives in that factory.
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parm = cmd.Parameters.Add("@id",parmType);
					val = info.get("id","externalTrusted");
					// A nested business object or list is sent as its XML text instead of the
					// object itself.
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					// ADO.NET needs DBNull.Value, not null, to send SQL NULL, so empty fields
					// clear the column.
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parm = cmd.Parameters.Add("@typeId",parmType);
					val = info.get("type.id","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@street1",parmType);
					val = info.get("street1","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@street2",parmType);
					val = info.get("street2","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@street3",parmType);
					val = info.get("street3","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@city",parmType);
					val = info.get("city","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@stateProvince",parmType);
					val = info.get("stateProvince","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@zipCode",parmType);
					val = info.get("zipCode","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					parm = cmd.Parameters.Add("@countryCode",parmType);
					// countryCode takes its value from the nested path country.regionCode, and its
					// nickname is UnicodeVarChar rather than String.
					val = info.get("country.regionCode","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@longitude",parmType);
					val = info.get("longitude","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					parmType =(SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					parm = cmd.Parameters.Add("@latitude",parmType);
					val = info.get("latitude","externalTrusted");
					if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
					else 
						if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
					parm.Value = val == null ? DBNull.Value : val;
					try {
						return cmd.ExecuteNonQuery();
					} catch(System.Exception ex) {
						//See if database hiccup?
						if(ex.Message.StartsWith("General network error")) {
							// The connection is released and set to null here so the finally block
							// does not release it a second time; the loop then asks for a fresh
							// connection.
							cnn.release();
							cnn = null;
							retries++;
							if(retries > cnnRetries) throw new DataRequestException(GetType().Name,"General network error executing data command" + sqql,ex);
						} else
							throw new DataRequestException(GetType().Name,"Error executing data command" + sqql,ex);
					}					
				} catch(System.Exception ex) {
					throw new DataRequestException(GetType().Name,"Failure setting up parameters for query: "+ sqql,ex);
				}
				finally {
					// Runs on every pass, including the retry pass, so each attempt disposes its
					// own command before a new one is created.
					if(cmd != null) cmd.Dispose();				
					if(cnn != null) cnn.release();
				}					
			}
		}


		/// <summary>
		/// Binds one field: name is the path read from info, dbName the parameter name without its
		/// "@", and paramTypeStr the factory nickname for the SqlDbType; null and business-object
		/// values are converted as in execute.
		/// </summary>
		protected	void addParameter(SqlCommand cmd,string name,string dbName,string paramTypeStr,INameAddressSupport info) {
			SqlDbType       parmType;
			IDbDataParameter    parm;
			object          val;
			parmType= (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			parm = cmd.Parameters.Add("@"+dbName,parmType);
			val = info.get(name,"externalTrusted");
			if(val is IBizObj) val = ((INameAddressSupport)val).Xml;
			else 
				if(val is IBizObjList) val = ((IBizObjList)val).Xml;					
			parm.Value = val == null ? DBNull.Value : val;
		}

		/// <summary>
		/// createSql - constructs the UPDATE statement from the INameAddressSupport object we are updating values for
		/// </summary>
		protected string createSql(INameAddressSupport info,SqlCommand cmd) {
			StringBuilder   sb = new StringBuilder(512);
			IBizObj originalCriteria = null;
			if(info.containsField("criteria")) originalCriteria = info.get("criteria") as IBizObj;
			sb.Append(@"
		UPDATE Addresses
		SET typeId=@typeId,street1=@street1,street2=@street2,street3=@street3,city=@city,stateProvince=@stateProvince,zipCode=@zipCode,countryCode=@countryCode,
		longitude=@longitude, latitude=@latitude
		WHERE id=@id
	");

			// The literal text is passed through the resource manager with info wrapped as a
			// dictionary, so the returned SQL can depend on info's fields as well as on the text
			// above.
			return App.resMgr.resolve(sb.ToString(),new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
