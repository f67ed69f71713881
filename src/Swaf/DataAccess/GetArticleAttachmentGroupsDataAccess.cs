/*
 * Loads the ArticleFileGroups rows for one article id and returns them as a list of
 * "ArticleAttachmentGroup" business objects. execute gets a connection item, builds the SQL with
 * createSql, binds @articleId and passes the open reader to the nested formatter, which turns rows
 * into objects. A "General network error" causes the connection to be released and the whole
 * attempt to be repeated, up to the connection item's retry count; any other failure is wrapped in
 * a DataRequestException.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;


/// Swaf Namespace
namespace Swaf.DataAccess {
  /// GetArticleAttachmentGroupsDataAccess
  public class GetArticleAttachmentGroupsDataAccess : AdoNetDataAccess {
 	protected override AdoNetFormatter Formatter { get { return m_formatter; } }
   
 	protected ArticleAttachmentGroupFormatter m_formatter = new ArticleAttachmentGroupFormatter();
    
    /// default constructor
    public GetArticleAttachmentGroupsDataAccess() : base() {
    }
    
    
    /// execute
    public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
      IConnectionItem connItem = null;
      SqlDbType sType;
      IDbDataParameter sParam;
      object nullValue;
      int retryCount = 0;
      int retryIndex = 0;
      sqql = "";
      SqlCommand cmd = null;
      
      while (true) {
        try {
          // The connection is looked up by the resolved name, using the caller's "_transaction"
          // value as the lookup context when present so the query joins that transaction,
          // otherwise info itself.
          connItem = (IConnectionItem)((App.appData as INameAddressSupport).get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info));
          if (connItem == null)
            throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
          // Read again on every attempt, so a reacquired connection item supplies its own limit.
          retryCount = connItem.retryCount;
          
          cmd = connItem.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;
          // SqlCommand timeouts are in seconds, so a query running past ten seconds fails.
          cmd.CommandTimeout = 10;
          cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;
          
          sqql = createSql(info, cmd);
          cmd.CommandText = sqql;
          // The SQL text is written back only if the caller already put a "_sqql" field in info.
          if (info.containsField("_sqql")) info.put("_sqql", sqql);
          
          

          // The parameter type comes from the factory by nickname; size 0 is passed for the
          // UniqueIdentifier parameter.
          sType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          sParam = cmd.Parameters.Add("@articleId", sType, 0);
          nullValue = info.get("articleId", "externalTrusted");
          // Business objects and lists are sent as their Xml text; a null value becomes DBNull, so
          // the query matches no rows.
          if (nullValue is IBizObj) nullValue = ((IBizObj)nullValue).Xml;
          else if (nullValue is IBizObjList) nullValue = ((IBizObjList)nullValue).Xml;
          sParam.Value = nullValue == null ? DBNull.Value : (Object)nullValue;
          

          try {
            // format reads the rows before returning, so the reader can be disposed as soon as it
            // returns.
            using (IDataReader reader = cmd.ExecuteReader())
              return m_formatter.format(info, reader);
          } catch (Exception e) {
            // Example with retryCount 2: the first and second network failures raise retryIndex to
            // 1 and 2 and loop, and the third makes it 3, which is over 2, so it throws after
            // three attempts in all.
            if (e.Message.StartsWith("General network error")) {
              // Cleared after release, so the finally block does not release it a second time.
              connItem.release();
              connItem = null;
              if (++retryIndex > retryCount)
                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);
              else
                continue;
            } else
              throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e);
          }
        } catch (Exception e) {
          // Every exception leaving the outer try, including the DataRequestException thrown by
          // the inner handler, is wrapped again here with the setup message.
          throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
        } finally {
          // The finally block runs on return, throw and continue, so each attempt disposes its own
          // command.
          if (cmd != null) cmd.Dispose();
          if (connItem != null) connItem.release();
        }
      }
    }
    
    /// addParameter
    protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
      // Binds one named value from info the same way execute binds @articleId, with "@" prefixed
      // to the database name and no size given.
      SqlDbType sType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
      IDbDataParameter sParam = cmd.Parameters.Add("@"+dbName, sType);
      object nullValue = info.get(name, "externalTrusted");
      if (nullValue is IBizObj) nullValue = ((IBizObj)nullValue).Xml;
      else if (nullValue is IBizObjList) nullValue = ((IBizObjList)nullValue).Xml;
      sParam.Value = nullValue == null ? DBNull.Value : (Object)nullValue;
    }
    
    /// createSql
    protected string createSql(INameAddressSupport info, SqlCommand cmd) {
      StringBuilder sql = new StringBuilder(512);
      IBizObj crit = null;
      
      if (info.containsField("criteria")) crit = info.get("criteria") as IBizObj;
      
      sql.Append(@"
	  SELECT
	  id, articleId, authorizedArticleId, unauthorizedArticleId
	  FROM
	  ArticleFileGroups
	  WHERE
	  articleId = @articleId;
  ");
      
      // The SQL text is passed through the resource manager's resolver, with info wrapped as a
      // dictionary, before it is used.
      return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
    }
    
    
    /// ArticleAttachmentGroupFormatter inner class
    /// ArticleAttachmentGroupFormatter
    public class ArticleAttachmentGroupFormatter : AdoNetFormatter {
      protected NodeInfoDictionary        m_childNodes = new NodeInfoDictionary();
      protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
      
      private IBizObjList     m_list;
      protected IBizObjDefinition m_bizObjDefinition = null;
      
      
      /// default constructor
      public ArticleAttachmentGroupFormatter() {
        m_bizObjType = "{0}";
      }
      
      /// format
      public object format(INameAddressSupport info, IDataReader reader) {
        // -1 is the default; only a positive "_maxRows" limits how many rows are loaded.
        int maxRows = -1;
        if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
        
        bool firstTime = false;
        
        // Each call starts a new list, but the list is held in an instance field that
        // populateBizObj appends to.
        m_list = App.bizObjMgr.createList("ArticleAttachmentGroup");
        if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;
        
        int rowsLoaded = 0;
        while (reader.Read()) {
          if (!firstTime) {
            // build metadata
            mapFieldsFromDataReader(reader.GetSchemaTable());
            firstTime = true;
          }
          
          // The shown override always returns true, so the loop ends only at the end of the data
          // or at maxRows.
          if (!populateBizObj(reader, false, info)) break;
          rowsLoaded++;
          
          // quit if we need to
          if (maxRows > 0 && rowsLoaded >= maxRows) break;
        }
        return m_list;
      }
      
      protected override bool RequiresParentName { get { return false; } }
      
      /// override populateBizObj
      public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
        // we need to quit if there are nothing to select, but we must still allow iteration through children
        if (m_dataReaderFields.Count == 0) return true;
        
        // Example with rows whose IDs are A, A, B: rows one and three start new objects, while row
        // two only feeds child formatters.
        IComparable nodeKey = makeNodeKey(reader);
        
        // make sure that node has changed - or that parent key has changed, or that this is the first time call
        bool bizObjValuesChanged = LastNodeKey == null
              || parentKeyChanged
              || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0)
              ? true : false;
        
        if (bizObjValuesChanged) {
          // A row whose ID is DBNull yields a null key and creates no object.
          if (nodeKey != null) {
            LastNodeKey = nodeKey;
          
            m_currentBizObj = createBizObj(info, reader);
          
          
            // populate node
            processFields(reader);
          }
        }
        
        
        if (m_currentBizObj != null) {
          // populate children
          foreach (AdoNetFormatter childNode in ChildNodes.Values) {
            childNode.populateBizObj(reader, bizObjValuesChanged, info);
          }
        }
        
        
        
        // end of data & children, add single object and mark clean
        // add
        if (bizObjValuesChanged && m_currentBizObj != null) m_list.Add(m_currentBizObj);
        
        // mark clean
        if (bizObjValuesChanged && m_currentBizObj != null) {
          // Cleared flags and isNew false make the loaded object look unchanged and already
          // stored.
          m_currentBizObj.clearDirtyFlags();
          m_currentBizObj.isNew = false;
        }
        
        return true;
      }
      
      /// makeNodeKey
      protected IComparable makeNodeKey(IDataReader reader) {
        // The key comes from the "ID" column and is converted with that field's factory type.
        Object tmp = reader.GetValue(getField("ID").ReaderIndex);
        tmp = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, tmp);
        return tmp is DBNull ? null : (IComparable)tmp;
      }
      
      /// UpperName
      protected override string UpperName { get { return "ARTICLEATTACHMENTGROUP"; } }
      /// BizObjType
      protected override IBizObjDefinition BizObjType { get {
        // The definition is loaded on first use; format may already have set it from the list's
        // object type.
        if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleAttachmentGroup");
        return m_bizObjDefinition;
      } }
      
      
      /// customProcessBizObj
      protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
      }
      /// createBizObj
      protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
        IBizObj outObj = null;
        // A new empty object is created for each new key, and processFields then fills it from the
        // reader.
        outObj = App.bizObjMgr.create("ArticleAttachmentGroup");
        return outObj;
      }
    }
  }
}
