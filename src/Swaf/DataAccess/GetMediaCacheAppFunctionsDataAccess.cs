/*
 * Runs one SQL Server query that lists a company's media libraries and turns the rows into a list
 * of MediaCacheAppFunction business objects. execute gets a connection item from app data, builds
 * the SQL with createSql, binds @companyId and passes the open reader to the nested formatter. The
 * formatter maps the reader's columns once, on the first row, then starts a new business object
 * whenever the ID value changes and adds it to its list. Network failures are retried on a fresh
 * connection item up to that item's retryCount.
 */
using System;
using System.Xml;
using System.Text;

using Swaf;
using Swaf.Logging;
using Swaf.Container;

using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data;

namespace Swaf.DataAccess
{
  /// <summary>
  /// GetMediaCacheAppFunctionsDataAccess Data Access Object
  /// </summary>

  public class GetMediaCacheAppFunctionsDataAccess
    : AdoNetDataAccess
  {
    #region Fields

    #endregion // Fields

    #region Properties
    override protected AdoNetFormatter Formatter
    {
      get
      {
        return m_formatter;
      }
    }
    /// <summary>
    /// One formatter per data access object; format replaces its m_list on every call, so the
    /// returned list belongs to the caller.
    /// </summary>
    protected GetMediaCacheAppFunctionsDataAccess.MediaCacheAppFunctionFormatter m_formatter = new GetMediaCacheAppFunctionsDataAccess.MediaCacheAppFunctionFormatter();
    #endregion // Properties

    #region Constructors
    public GetMediaCacheAppFunctionsDataAccess()
    {
    }
    #endregion // Constructors

    #region Methods

    /// <summary>
    /// Each loop pass is one attempt; only the network-error branch below reaches continue, and
    /// every other exit returns or throws.
    /// </summary>
    public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
    {
      IConnectionItem connItem = null;
      System.Data.SqlDbType psqlType;

      IDbDataParameter prm;
      object value;

      int retryCount = 0;
      int failCount = 0;
      sqql = "";

      SqlCommand cmd = null;

      while (true)
      {
        IDataReader rdr;

        try
        {
          // The lookup context is the request's "_transaction" value when present, otherwise the
          // request itself.
          connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),
                                                      (info.containsField("_transaction")) ? info.get("_transaction") : info);
          if (connItem == null)
            throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);

          // Read on every pass, so a retry uses the limit of the connection item it just got.
          retryCount = connItem.retryCount;

          cmd = connItem.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;

          // CommandTimeout is in seconds.
          cmd.CommandTimeout = 130;

          // When ConnectionTrans is null, the command runs outside any transaction.
          cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;

          sqql = createSql(info, cmd);
          cmd.CommandText = sqql;

          // The SQL text is written back only when the caller already put a "_sqql" field in the
          // request.
          if (info.containsField("_sqql"))
            info.put("_sqql", sqql);

          psqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          // The size of 0 comes from the UniqueIdentifier type, which has a fixed length.
          prm = cmd.Parameters.Add("@companyId", psqlType, 0);

          value = info.get("companyId", "externalTrusted");
          if (value is IBizObj)
            value = ((IBizObj)value).Xml;
          else if (value is IBizObjList)
            value = ((IBizObjList)value).Xml;

          // With a null Value, SqlClient treats the parameter as not supplied, so a missing
          // companyId is sent as DBNull instead.
          prm.Value = (value == null) ? (object)System.DBNull.Value : value;

          try
          {
            // The using block disposes the reader before the finally block disposes the command.
            using (rdr = cmd.ExecuteReader())
              return m_formatter.format(info, rdr);
          }
          catch (Exception e)
          {
            // Releasing the connection item and nulling it keeps finally from releasing it twice.
            // With retryCount 2, failures 1 and 2 continue and failure 3 throws (3 > 2), so there
            // are three attempts in all.
            if (e.Message.StartsWith("General network error"))
            {
              connItem.release();
              connItem = null;
              failCount++;
              if (failCount > retryCount)
                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);

              else
                continue;
            }
            throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e);
          }
        }
        catch (Exception e)
        {
          throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
        }
        finally
        {
          // Runs on return, on throw and on continue, so each attempt disposes its own command.
          if (cmd != null)
            cmd.Dispose();
          if (connItem != null)
            connItem.release();
        }
      }
    }

    /// <summary>
    /// Binds "@" + dbName to the request field called name, with the same XML and DBNull
    /// conversions that execute applies to companyId.
    /// </summary>
    protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
    {
      System.Data.SqlDbType psqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);

      IDbDataParameter prm = cmd.Parameters.Add("@" + dbName, psqlType);
      object value;

      value = info.get(name, "externalTrusted");
      if (value is IBizObj)
        value = ((IBizObj)value).Xml;
      else if (value is IBizObjList)
        value = ((IBizObjList)value).Xml;

      prm.Value = (value == null) ? (object)System.DBNull.Value : value;
    }

    protected string createSql(INameAddressSupport info, SqlCommand cmd)
    {

      StringBuilder sb = new StringBuilder(512);

      IBizObj bizObj = null;
      if (info.containsField("criteria"))
        bizObj = info.get("criteria") as IBizObj;

      // '$specifierId$' is not a SQL parameter; it stays in the text until the resolve call below.
      sb.Append(@"
      SELECT 
        '$specifierId$' as specifierId,
        id,
        libraryName as description
      FROM
        CompanyMediaLibraries
      WHERE
        CompanyId = @companyId;
  ");

      // App.resMgr.resolve gets the query text together with the request, wrapped as a dictionary.
      return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
    }

    public class MediaCacheAppFunctionFormatter
      : AdoNetFormatter
     {
       #region Fields
      override protected NodeInfoDictionary ChildNodes
      {
        get
        {
          return m_childNodes;
        }
      }
      protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

      private IBizObjList m_list;
      #endregion // Fields

      #region Methods
      public MediaCacheAppFunctionFormatter()
      {
        m_bizObjType = "{0}";
      }

      /// <summary>
      /// maxRows stays -1, meaning no limit, unless the caller sets "_maxRows". With 10, the loop
      /// stops after 10 reader rows, which can be fewer than 10 objects when rows share an ID. An
      /// empty reader returns an empty list, and no fields are mapped.
      /// </summary>
      public object format(INameAddressSupport info, IDataReader reader)
      {
        int maxRows = -1;
        if (info.containsField("_maxRows"))
          maxRows = (int)info.get("_maxRows");

        bool gotRows = false;
        // Prepare bizObj for population
        m_list = App.bizObjMgr.createList("MediaCacheAppFunction");

        // The definition from the first list is cached and reused by later calls.
        if (m_bizObjDefinition == null)
          m_bizObjDefinition = m_list.objectType;

        int rowCount = 0;

        while (reader.Read())
        {
          if (!gotRows)
          {
            mapFieldsFromDataReader(reader.GetSchemaTable());
            gotRows = true;
          }

          if (!populateBizObj(reader, false, info))
            break;

          rowCount++;

          if (maxRows > 0 && rowCount >= maxRows)
            break;
        }

        return m_list;
      }

      override protected bool RequiresParentName
      {
        get
        {
          return false;
        }
      }

      /// <summary>
      /// Rows with the same ID in a row build one object, while child formatters still see every
      /// row. Returning true keeps format reading.
      /// </summary>
      override public bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
      {
        // No fields were mapped, so nothing can be read from the row.
        if (m_dataReaderFields.Count == 0)
          return true;

        IComparable nodeKey = this.makeNodeKey(reader);

        bool nodeKeyDifferent = (LastNodeKey == null || parentKeyChanged)
          || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

        // Use CompareTo rather than Equals - it avoids Equals being overriden, or that "==" is really not ==
        if (nodeKeyDifferent)
        {
          // Is it a new node, create a bizObj
          if (nodeKey != null)
          {
            LastNodeKey = nodeKey;

            m_currentBizObj = createBizObj(info, reader);
            processFields(reader);
          }
        }

        if (m_currentBizObj != null)
          foreach (AdoNetFormatter formatter in ChildNodes.Values)
            formatter.populateBizObj(reader, nodeKeyDifferent, info);

        // Only a new object is added, so a repeated key never adds the same object twice.
        if (nodeKeyDifferent && m_currentBizObj != null)
          m_list.Add(m_currentBizObj);

        if (nodeKeyDifferent && m_currentBizObj != null)
        {
          // Objects loaded from the database start with no dirty flags and are not marked new.
          m_currentBizObj.clearDirtyFlags();
          m_currentBizObj.isNew = false;
        }

        return true;
      }

      /// <summary>
      /// Converts the raw ID column through the field factory for the ID field's type, so keys
      /// compare by typed value. A DBNull ID gives null.
      /// </summary>
      protected IComparable makeNodeKey(IDataReader reader)
      {
        object val = reader.GetValue(this.getField("ID").ReaderIndex);
        if (!(val is DBNull))
          return (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);

        else
          return null;
      }

      override protected string UpperName
      {
        get
        {
          return "MEDIACACHEAPPFUNCTION";
        }
      }

      protected IBizObjDefinition m_bizObjDefinition = null;
      /// <summary>
      /// The definition is loaded on first use and cached.
      /// </summary>
      override protected IBizObjDefinition BizObjType
      {
        get
        {
          if (m_bizObjDefinition == null)
            m_bizObjDefinition = App.bizObjMgr.getDefinition("MediaCacheAppFunction");
          return m_bizObjDefinition;
        }
      }

      protected void customProcessBizObj(IBizObj obj, IDataReader reader)
      {

      }

      /// <summary>
      /// Returns a fresh, empty object each time; processFields fills it from the current row.
      /// </summary>
      protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
      {
        IBizObj bizObj = null;
              bizObj = App.bizObjMgr.create("MediaCacheAppFunction");


        return bizObj;

      }

      #endregion // Methods

    }

    #endregion // Methods
  }
}
