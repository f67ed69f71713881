/*
 * Inserts one PayPal payment record into the eComPaymentInfo_PayPal table, taking its seven column
 * values from the fields of the caller's info container. execute gets a connection item from
 * application data, builds the INSERT text through createSql, binds one typed parameter per column
 * and runs the command. If the error message starts with "General network error", it releases the
 * connection and starts again on a new one, up to the connection's retry count. Any other failure
 * is wrapped in a DataRequestException.
 */
namespace Swaf.DataAccess
{
    public class AddPayPalPaymentInfoDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
    {
        public AddPayPalPaymentInfoDataAccess() : base()
        {
        }

        /// <summary>
        /// Returns the boxed row count from ExecuteNonQuery. sqql and cmdx hand the final SQL text
        /// and the command back to the caller, but the command has already been disposed by the
        /// finally block when execute returns.
        /// </summary>
        public override object execute(Swaf.Container.INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
        {
            Swaf.DataAccess.IConnectionItem connItem = null;
            System.Data.SqlDbType sqlDbType;
            System.Data.IDbDataParameter parm;
            System.Object data;
            // retryCount comes from the connection item on each pass. currentRetry lasts across
            // passes and counts the network failures seen so far.
            int retryCount = 0;
            int currentRetry = 0;
            sqql = "";
            System.Data.SqlClient.SqlCommand cmd = null;
            while(true)
            {
                try
                {
                    // The connection name is passed through the resource manager before lookup. If
                    // info has a "_transaction" field, that value is the lookup context, so the
                    // command can join an existing transaction. Otherwise info itself is used.
                    connItem = (Swaf.DataAccess.IConnectionItem)this.App.appData.get(this.App.resMgr.resolve("DB.$eComDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
                    if(connItem == null)
                    {
                        throw new Swaf.DataAccess.DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.", (System.Exception)null);
                    }
                    // Read again on every pass, because each retry fetches a fresh connection
                    // item.
                    retryCount = connItem.retryCount;
                    cmd = connItem.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
                    cmdx = cmd;
                    // Sets a fixed ten-second limit on the command, whatever the connection is
                    // configured for.
                    cmd.CommandTimeout = 10;
                    // Enlists the command in the connection item's transaction. SqlClient rejects
                    // a command that is not enlisted while its connection has an open transaction.
                    cmd.Transaction = (System.Data.SqlClient.SqlTransaction)connItem.ConnectionTrans;
                    sqql = this.createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // Copies the SQL back into info only when the caller already has a "_sqql"
                    // field.
                    if(info.containsField("_sqql"))
                        info.put("_sqql", sqql);
                    // The SqlDbType enum value is built from the nickname "Guid" by the
                    // application's type factory. The later parameters use "String" the same way.
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("Guid" );
                    // A size of 0 leaves the parameter's length to be inferred from its value.
                    parm = cmd.Parameters.Add("@id", sqlDbType, 0);
                    data = info.get("id", "externalTrusted");
                    // Nested business objects, or lists of them, are bound as their Xml text
                    // rather than as the objects themselves.
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    // Missing values become DBNull, because a parameter whose Value is null counts
                    // as not supplied and the command fails.
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@paymentStatus", sqlDbType, 0);
                    data = info.get("paymentStatus", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@paymentType", sqlDbType, 0);
                    data = info.get("paymentType", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@orderTime", sqlDbType, 0);
                    data = info.get("orderTime", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@transactionId", sqlDbType, 0);
                    data = info.get("transactionId", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@transactionType", sqlDbType, 0);
                    data = info.get("transactionType", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName("String" );
                    parm = cmd.Parameters.Add("@pendingReason", sqlDbType, 0);
                    data = info.get("pendingReason", "externalTrusted");
                    if(data is Swaf.BizObj.IBizObj)
                        data = ((Swaf.Container.INameAddressSupport)data).Xml;
                    else if(data is Swaf.BizObj.IBizObjList)
                        data = ((Swaf.BizObj.IBizObjList)data).Xml;
                    parm.Value = (data == null ? (object)System.DBNull.Value : data);
                    try
                    {
                        // Success returns at once, but the finally block still disposes the
                        // command and releases the connection.
                        return cmd.ExecuteNonQuery();
                    }
                    catch(System.Exception e)
                    {
                        // Only this message prefix leads to a retry. Example: with retryCount 2,
                        // the first and second network failures set currentRetry to 1 and 2 and
                        // retry; the third sets it to 3, which is above 2, and throws, so there
                        // are three attempts at most.
                        if( e.Message.StartsWith( "General network error" ) )
                        {
                            connItem.release();
                            currentRetry++;
                            if( currentRetry > retryCount )
                            {
                                throw new Swaf.DataAccess.DataRequestException( this.GetType().Name, "General network error executing data command" + sqql, e );
                            }
                            // continue runs the finally block first, disposing this command before
                            // the loop gets a new connection and builds the parameters again.
                            continue;
                        }
                        throw new Swaf.DataAccess.DataRequestException( this.GetType().Name, "Error executing data command" + sqql, e );
                    }
                }
                catch(System.Exception e)
                {
                    // Any exception thrown in the try, including the DataRequestExceptions from
                    // the inner catch, ends up here and is wrapped once more with the SQL text.
                    throw new Swaf.DataAccess.DataRequestException( this.GetType().Name, "Failure setting up parameters for query: " + sqql, e );
                }
                finally
                {
                    // Runs on every exit from a pass, whether return, continue or throw, so each
                    // pass frees its own command and connection item.
                    if(cmd != null)
                        cmd.Dispose();
                    if(connItem != null)
                        connItem.release();
                }
            }
        }

        /// <summary>
        /// Binds a single named info field as "@" plus dbName, with the type given by nickname. It
        /// uses the same rules as execute: business objects become Xml and null becomes DBNull. No
        /// size is given here, unlike in execute.
        /// </summary>
        protected void addParameter(System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, Swaf.Container.INameAddressSupport info)
        {
            System.Data.SqlDbType sqlDbType = (System.Data.SqlDbType)this.App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr );
            System.Data.IDbDataParameter parm = cmd.Parameters.Add( "@" + dbName, sqlDbType );
            System.Object data = info.get(name, "externalTrusted");
            if(data is Swaf.BizObj.IBizObj)
                data = ((Swaf.Container.INameAddressSupport)data).Xml;
            else if(data is Swaf.BizObj.IBizObjList)
                data = ((Swaf.BizObj.IBizObjList)data).Xml;
            parm.Value = (data == null ? (object)System.DBNull.Value : data);
        }

        /// <summary>
        /// Builds the INSERT statement. The parameter names in the VALUES list must match the names
        /// that execute adds.
        /// </summary>
        protected string createSql(Swaf.Container.INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            Swaf.BizObj.IBizObj criteria = null;
            if(info.containsField("criteria"))
                    criteria = info.get("criteria") as Swaf.BizObj.IBizObj;
sb.Append("\r\n"
+"		INSERT INTO eComPaymentInfo_PayPal\r\n"
+"		(id, paymentStatus, paymentType, orderTime, transactionId, transactionType, pendingReason)\r\n"
+"		VALUES\r\n"
+"		(@id, @paymentStatus, @paymentType, @orderTime, @transactionId, @transactionType, @pendingReason)\r\n"
+"	");
            // The SQL text goes through the resource manager with info wrapped as a dictionary, so
            // the returned text can differ from the literal above.
            return this.App.resMgr.resolve( 
                                            sb.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
        }
    }
}
