/*
 * Runs a SQL query that returns, for one company, each article that is the root of a named object
 * tree, and turns the rows into a list of ArticleAppFunction business objects. execute gets a
 * pooled connection from application data and builds the SQL through createSql, which resolves
 * $...$ macros against the request. It then binds @companyId and @treeName from the request and
 * passes the reader to the nested formatter. An exception whose message starts with "General
 * network error" releases the connection and loops to try again. The formatter maps columns once
 * from the first row's schema and groups consecutive rows by their ID column into objects.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Xml;

using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;
using Swaf.Container;

namespace Swaf.DataAccess
{
  public class GetArticleAppFunctionsDataAccess : AdoNetDataAccess
  {
    protected override AdoNetFormatter Formatter
    {
      get { return m_formatter; }
    }

    /// <summary>
    /// One formatter instance serves every execute call on this object, and format replaces its
    /// result list on each call.
    /// </summary>
    protected ArticleAppFunctionFormatter m_formatter =
      new ArticleAppFunctionFormatter();



    public GetArticleAppFunctionsDataAccess() 
    {
    }

    public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
    {
      IConnectionItem connection = null;
      IDbDataParameter parm;
      SqlDbType sqlType;
      object value;
      int retryCount = 0;
      int retry = 0;
      sqql = "";
      SqlCommand cmd = null;

      while (true)
      {
        try
        {
          // When the request carries a _transaction field, that value is passed in place of the
          // request itself, so the connection lookup can return the item bound to that
          // transaction.
          connection = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),
            info.containsField("_transaction") ? info.get("_transaction") : info);

          if (connection == null)
            throw new DataRequestException("Unable to retrieve IConnectionItem " +
              "DB.$ArticleDBConnection$.", null);

          // Read on every attempt, so the retry limit always comes from the connection currently
          // in use.
          retryCount = connection.retryCount;

          cmd = connection.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;
          cmd.CommandTimeout = 130;
          cmd.Transaction = (SqlTransaction)connection.ConnectionTrans;

          sqql = createSql(info, cmd);
          cmd.CommandText = sqql;

          // The final SQL is written back only when the caller has already placed a _sqql field,
          // which lets callers ask to see the query.
          if (info.containsField("_sqql"))
            info.put("_sqql", sqql);

          sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          parm = cmd.Parameters.Add("@companyId", sqlType, 0);

          // Business objects and lists are bound as their XML, and a null becomes DBNull.Value so
          // the parameter is sent as SQL NULL.
          value = info.get("companyId", "externalTrusted");
          if (value is IBizObj)
            value = ((IBizObj)value).Xml;
          else if (value is IBizObjList)
            value = ((IBizObjList)value).Xml;

          parm.Value = value == null ? DBNull.Value : value;

          sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
          parm = cmd.Parameters.Add("@treeName", sqlType, 0);
					value = info.get("treeName", "externalTrusted");
					if (value is IBizObj)
						value = ((IBizObj)value).Xml;
					else if (value is IBizObjList)
						value = ((IBizObjList)value).Xml;
					parm.Value = value == null ? DBNull.Value : value;
          try
          {
            // Disposing the reader when formatting returns frees the connection for the release in
            // finally.
            using (IDataReader reader = cmd.ExecuteReader())
              return m_formatter.format(info, reader);
          }
          catch (Exception sqlExp)
          {
            // With retryCount 2, the first and second network failures retry, and the third makes
            // ++retry equal 3, which is greater than 2, so it throws.
            if (sqlExp.Message.StartsWith("General network error"))
            {
              connection.release();
              // Nulling the connection stops the finally block from releasing it a second time.
              connection = null;
              if (++retry > retryCount)
                throw new DataRequestException(GetType().Name, 
                  "General network error executing data command" + sqql, sqlExp);
              else
                continue;   // retry.
            }
            else
              throw new DataRequestException(GetType().Name, 
                "Error executing data command" + sqql, sqlExp);
          }
        }
        catch (Exception exp)
        {
          throw new DataRequestException(GetType().Name, 
            "Failure setting up parameters for query: " + sqql, exp);
        }
        finally
        {
          // Runs on every pass, including retries, so each attempt builds a fresh command on a
          // freshly fetched connection.
          if (cmd != null)
            cmd.Dispose();
          if (connection != null)
            connection.release();
        }
      }
    }

    protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
    {
      SqlDbType sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
      IDbDataParameter parm = cmd.Parameters.Add("@" + dbName, sqlType);
      object value = info.@get(name, "externalTrusted");
      if (value is IBizObj)
        value = ((IBizObj)value).Xml;
      else if (value is IBizObjList)
        value = ((IBizObjList)value).Xml;

      parm.Value = value == null ? DBNull.Value : value;
    }
    
    protected string createSql(INameAddressSupport info, SqlCommand cmd)
    {
      StringBuilder sb = new StringBuilder(512);
      IBizObj criteria = null;
      if (info.containsField("criteria"))
        criteria = info.@get("criteria") as IBizObj;
      
      // Matching objectId to rootId keeps only tree roots; $specifierId$ is a macro filled in by
      // resolve below.
      sb.Append(@"
      SELECT 
        '$specifierId$' as specifierId,
        convert(nvarchar(510),a.id) as id,
        baseTitle as description
      FROM
        Articles as a
        INNER JOIN ObjectTreeCounts as tc on tc.objectId = a.id
      WHERE
		tc.objectId = tc.rootId AND tc.treeName = @treeName AND
        CompanyId = @companyId;
  ");
      // Macros are replaced with values looked up in the request through the dictionary wrapper.
      return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
    }

    public class ArticleAppFunctionFormatter : AdoNetFormatter
    {
      private IBizObjList m_list;

      protected override NodeInfoDictionary ChildNodes
      {
        get { return m_childNodes; }
      }
      
      protected NodeInfoDictionary m_childNodes =
          new NodeInfoDictionary();

      protected IBizObjDefinition m_bizObjDefinition = null;
    
      public ArticleAppFunctionFormatter() 
      {
        m_bizObjType = "{0}";
      }

      public object format(INameAddressSupport info, System.Data.IDataReader reader)
      {
        // -1 means no limit, and so does 0 because of the maxRows > 0 test; with _maxRows 5,
        // reading stops after the fifth row.
        int maxRows = -1;
        if (info.containsField("_maxRows"))
          maxRows = (int)info.get("_maxRows");

        bool fieldsSet = false;
        m_list = App.bizObjMgr.createList("ArticleAppFunction");
        if (m_bizObjDefinition == null)
          m_bizObjDefinition = m_list.objectType;

        int row = 0;
        while (reader.Read())
        {             
          if (!fieldsSet)
          {
            // Columns are mapped only once, from the first row, so an empty result returns an
            // empty list.
            mapFieldsFromDataReader(reader.GetSchemaTable());
            fieldsSet = true;
          }
    
          if (!populateBizObj(reader, false, info))
            break;
          
          if (++row == maxRows && maxRows > 0)
            break;   // 'Hit row limit.
        }

        return m_list;
      }

      protected override bool RequiresParentName
      {
        get { return false; }
      }

      public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
      {
        if  (m_dataReaderFields.Count == 0) 
          return true;

        IComparable thisKey = makeNodeKey(reader);
        // A new object starts on the first row, on a parent change, or when the ID differs from
        // the previous row; consecutive rows with the same ID only feed child nodes.
        bool newBizObj = LastNodeKey == null || parentKeyChanged ||
            (thisKey != null && thisKey.CompareTo(LastNodeKey) != 0);

        if (newBizObj)
        {
          // A row whose ID is null creates no object, but the current object's children still
          // receive it.
          if (thisKey != null)
          {
            LastNodeKey = thisKey;
            m_currentBizObj = createBizObj(info, reader);
            processFields(reader);
          }
        }
        
        if (m_currentBizObj != null)
        {
          foreach (AdoNetFormatter af in ChildNodes.Values)
            af.populateBizObj(reader, newBizObj, info);
        }

        if (newBizObj && m_currentBizObj != null)
          m_list.Add(m_currentBizObj);

        if (newBizObj && m_currentBizObj != null)
        {
          // Loaded objects are marked clean and not new so they are treated as already persisted.
          m_currentBizObj.clearDirtyFlags();
          m_currentBizObj.isNew = false;
        }
        return true;
      }
    
      protected IComparable makeNodeKey(System.Data.IDataReader reader)
      {
        // The raw ID is converted by the field factory into the typed comparable value that is
        // compared to LastNodeKey; DBNull gives null.
        object idValue = reader.GetValue(getField("ID").ReaderIndex);
        return idValue is System.DBNull ? null :
          (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(
          getField("ID").FieldType.FactoryType, idValue);
      }

      protected override string UpperName
      {
        get { return "ARTICLEAPPFUNCTION"; }
      }

      protected override IBizObjDefinition BizObjType
      {
        get 
        {
          // The definition is looked up once and cached, unless format has already set it from the
          // list.
          if (m_bizObjDefinition == null)
            m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleAppFunction");
          return m_bizObjDefinition;
        }
      }

      protected void customProcessBizObj(IBizObj obj, IDataReader reader)
      {}
      
      /// <summary>
      /// Creates an empty object; processFields fills its values from the current row afterwards.
      /// </summary>
      protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
      {
        IBizObj obj = null;
        obj = App.bizObjMgr.create("ArticleAppFunction");
        return obj;
      }
    }
  }
}
