/*
 * Loads one user's settings row by user id and returns it as a UserSettings business object.
 * execute gets a connection item from application data, builds the query with createSql, binds
 * @userId and passes the reader to the nested formatter. The formatter maps reader columns on the
 * first row, creates the object, and fills it from rows while the ID key changes. Errors whose
 * message starts with "General network error" are retried with a fresh connection, up to the
 * connection item's retryCount. The command and connection item are released after every attempt.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
namespace Swaf.DataAccess {
public class GetUserSettingsDataAccess : AdoNetDataAccess {

    protected override AdoNetFormatter Formatter {
    
        get {
    
            return m_formatter;
        }
    }
    /// <summary>
    /// The same formatter instance serves every execute call on this object, and the Formatter
    /// property hands it to the base class.
    /// </summary>
    protected UserSettingsFormatter m_formatter = new UserSettingsFormatter();

    public GetUserSettingsDataAccess() {
    
    }
    #region IDataAccess Members

    /// <summary>
    /// Returns the formatter's result, which is a UserSettings object or null when no row matched;
    /// sqql and cmdx give the caller the executed text and command.
    /// </summary>
    public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
    
        IConnectionItem connectionItem = null;
        SqlDbType paramType;
        IDbDataParameter param;
        object paramValue;
        int retryCount =0;
        int retryCounter=0;
        sqql="";
        SqlCommand cmd = null;
        while(true) {
    
            try {
    
                // When info has a "_transaction" field, that value is the lookup context instead
                // of info itself.
                connectionItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$UserLoginDBConnection$"),info.containsField("_transaction") ? info.get("_transaction") : info);
                if(connectionItem==null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.",null);
                retryCount=connectionItem.retryCount;
                cmd = connectionItem.Connection.CreateCommand() as SqlCommand;cmdx=cmd;
                cmd.CommandTimeout = 130;
                // The command joins whatever transaction the connection item currently holds.
                cmd.Transaction = (SqlTransaction)connectionItem.ConnectionTrans;
                sqql = createSql(info,cmd);
                cmd.CommandText = sqql;
                // The generated SQL is written back only if the caller already supplied a "_sqql"
                // field.
                if(info.containsField("_sqql")) info.put("_sqql",sqql);
                paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                param = cmd.Parameters.Add("@userId", paramType, 0);
                paramValue = info.get("userId", "externalTrusted");
                if(paramValue is IBizObj)
                    paramValue=((IBizObj)paramValue).Xml;
                else if(paramValue is IBizObjList)
                    paramValue=((IBizObjList)paramValue).Xml;
                // A null user id is bound as DBNull so the parameter is sent as SQL NULL rather
                // than left without a value.
                param.Value=paramValue==null?DBNull.Value:paramValue;
                try {
                    // The using block disposes the reader first; the return still passes through
                    // the outer finally, which disposes the command.
                    using (IDataReader reader=cmd.ExecuteReader())
                        return m_formatter.format(info, reader);
                } catch (Exception e) {
                    // Only errors whose message starts with this text are retried; any other error
                    // is wrapped and thrown at once.
                    if(e.Message.StartsWith("General network error")) {
                        // The item is released here and set to null so the finally block does not
                        // release it a second time; the next loop pass fetches a new one.
                        connectionItem.release();
                        connectionItem = null;
                        retryCounter++;
                        // retryCounter counts failed attempts, so with retryCount 2 the command
                        // runs at most three times before the error is thrown.
                        if(retryCounter>retryCount) throw new DataRequestException(GetType().Name,"General network error executing data command" + sqql,e);
                    }
                    else throw new DataRequestException(GetType().Name,"Error executing data command" + sqql,e);
                }

            } catch (Exception e) {
            
                // Any failure, including a DataRequestException thrown by the inner catch, is
                // wrapped again with this message.
                throw new DataRequestException(GetType().Name,"Failure setting up parameters for query: " + sqql,e);

            } finally {
            
                // This runs after every attempt, so each retry builds a new command.
                if(cmd!=null) cmd.Dispose();
                if(connectionItem!=null) connectionItem.release();
            }
        }
    }
    #endregion
    protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
    
        SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
        IDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
        object paramValue = info.get(name, "externalTrusted");
        if(paramValue is IBizObj)
            paramValue=((IBizObj)paramValue).Xml;
        else if(paramValue is IBizObjList)
            paramValue=((IBizObjList)paramValue).Xml;
        param.Value=paramValue==null?DBNull.Value:paramValue;
    }
    protected string createSql(INameAddressSupport info, SqlCommand cmd) {
    
        StringBuilder sql = new StringBuilder(512);
        IBizObj criteria=null;
        if(info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
        sql.Append("\r\n\t\tSELECT\r\n\t\t");
        // If the rule result is not a list, the query selects only userId as id.
        IBizObjList fields=((ISimpleRuleExecutor)App.ruleMgr).execute("getUserSettingsDbFields").CallResults as IBizObjList;
        if(fields!=null) {
            foreach (IBizObj field in fields) {
                sql.AppendFormat("{0} as {1},",field.get("dbName"),field.get("aliasName"));
            }
        }
        sql.Append("\r\n\t\tuserId as id\r\n\t\tFROM UserBasicSettings\r\n\t\tWHERE userId=@userId\r\n\t");
        // The text passes through the resource manager with info wrapped as a dictionary, so the
        // returned string can differ from the built one.
        return App.resMgr.resolve(sql.ToString(),new NameAddressSupportDictionaryWrapper(info));
    }
    #region internal classes

    public class UserSettingsFormatter : AdoNetFormatter {
    
        protected override NodeInfoDictionary ChildNodes {
        
            get {
        
                return m_childNodes;
            }
        }
        protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
        protected IBizObjDefinition m_bizObjDefinition = null;
        public UserSettingsFormatter() {
        
            m_bizObjType = "{0}";
        }
        /// <summary>
        /// With no "_maxRows" field, or a value of zero or less, every row is read; with a
        /// "_maxRows" value of 1 the loop stops after the first row.
        /// </summary>
        public object format(INameAddressSupport info, IDataReader reader) {
        
            int maxRows = -1;
            if(info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
            bool gotRows = false;
            int count=0;
            while(reader.Read()) {
            
                if(!gotRows) {
                
                    // Columns are mapped from the schema once, on the first row, before any
                    // population.
                    mapFieldsFromDataReader(reader.GetSchemaTable());
                    m_currentBizObj = createBizObj(info, reader);
                    if(m_bizObjDefinition==null) m_bizObjDefinition=m_currentBizObj.type;
                    gotRows=true;
                }
                if(!populateBizObj(reader,false,info)) break;
                count++;
                if(maxRows > 0 && count>=maxRows) break;
            }
            // Every row fills the one object created on the first row, which is returned; no rows
            // gives null.
            return count > 0 ? m_currentBizObj : null;
        }
        protected override bool RequiresParentName {
        
            get {
        
                return false;
            }
        }
        public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
        
            if(m_dataReaderFields.Count==0) return true;
            IComparable currentNodeKey = makeNodeKey(reader);
            // The first row populates because LastNodeKey is null; a later row with the same id
            // skips field processing, and a different id overwrites the fields on the same object.
            bool doPopulate=(LastNodeKey == null || parentKeyChanged || (currentNodeKey != null && currentNodeKey.CompareTo(LastNodeKey)!=0) );
            if(doPopulate) {
            
                LastNodeKey = currentNodeKey;
                processFields(reader);
            }
            if(m_currentBizObj!=null) {
            
                // Each child gets doPopulate as its parentKeyChanged flag.
                foreach (AdoNetFormatter child in ChildNodes.Values) {
                
                    child.populateBizObj(reader,doPopulate, info);
                }
            }
            if(doPopulate && m_currentBizObj!=null) {
            
                // Clearing dirty flags and isNew makes the loaded object read as unmodified and
                // already stored.
                m_currentBizObj.clearDirtyFlags();
                m_currentBizObj.isNew = false;
            }
            return true;
        }

        protected IComparable makeNodeKey(IDataReader reader) {
        
            // Reads the column mapped as ID, which the query fills from userId.
            object id =  reader.GetValue(getField("ID").ReaderIndex);
            if(!(id is DBNull)) {
                // The raw value goes through the field factory so keys are compared as the field's
                // own type.
                return (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,id);
            }
            return null;
    }
        protected override string UpperName {
        
            get {
        
                return "USERSETTINGS";
            }
        }
        protected override IBizObjDefinition BizObjType {
        
            get {
        
                // The "UserSettings" definition is looked up once and then cached.
                if(m_bizObjDefinition==null) m_bizObjDefinition = App.bizObjMgr.getDefinition("UserSettings");
                return m_bizObjDefinition;
            }
        }
        protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
        
        }
        /// <summary>
        /// Ignores info and reader and creates a new "UserSettings" object on every call.
        /// </summary>
        protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
        
            IBizObj obj=null;
        
            obj = App.bizObjMgr.create("UserSettings");
            return obj;
        }

    }

    #endregion

}}
