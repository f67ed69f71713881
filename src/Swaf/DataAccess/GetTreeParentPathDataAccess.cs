/*
 * Runs a SQL query that returns the ancestor tree nodes of one object, given by the Guid "id", and
 * turns the rows into a list of TreeNode BizObjs. execute gets a connection item from app data,
 * builds the text with createSql, binds @id as a UniqueIdentifier and passes the reader to the
 * nested TreeNodeFormatter. The formatter maps reader columns on the first row, then
 * populateBizObj starts a new TreeNode whenever the ID/PARENTHOSTID key changes, may trim a
 * leading prefix ending in "~!" from its name, and adds it to the list. A "General network error"
 * message leads to a rerun with a fresh connection, up to the connection item's retry count.
 */
using System;
using System.Text;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Data;
using System.Data.SqlClient;

namespace Swaf.DataAccess {

  public class GetTreeParentPathDataAccess:AdoNetDataAccess {

    /// <summary>
    /// Builds TreeNode BizObjs from reader rows; its list, definition and strip setting are
    /// instance fields kept between format calls.
    /// </summary>
    public class TreeNodeFormatter:AdoNetFormatter {

      protected override NodeInfoDictionary ChildNodes {
        get {
          return m_childNodes;
        }
      }
      /// <summary>
      /// Child formatters fed by populateBizObj; the shown code adds none itself.
      /// </summary>
      protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

      private IBizObjList m_list;

      /// <summary>
      /// Defaults to trimming; the "stripLeading" field in info can change this, read once per
      /// formatter instance.
      /// </summary>
      private bool stripLeading = true;

      /// <summary>
      /// Set after the first new row so the stripLeading field is not read again on later rows or
      /// later format calls.
      /// </summary>
      private bool setup = false;

      protected IBizObjDefinition m_bizObjDefinition = null;

      public TreeNodeFormatter() {
        m_bizObjType = "{0}";
      }

      /// <summary>
      /// Format returned rows into BizObjs, which are then contained
      /// in the returned object (which can then be used as appData for
      /// a query).
      /// </summary>
      /// <param name="info">Request parameters.</param>
      /// <param name="reader">Reader for building bizObjects.</param>
      /// <returns>Object containing the resulting BizObjs. (Usually
      /// a BizObjList</returns>
      public object format(INameAddressSupport info, IDataReader reader) {
        // -1 means no limit; only a positive _maxRows stops the loop, counted in reader rows, so
        // _maxRows 5 stops after the fifth row even if those rows formed fewer BizObjs.
        int maxRows = -1;
        if (info.containsField("_maxRows"))
          maxRows = (int)info.get("_maxRows");
                bool fieldsMapped = false;
        // populateBizObj appends to this field, so each format call starts with a fresh list and
        // must run before rows are populated.
        m_list = (IBizObjList)App.bizObjMgr.createList("TreeNode");

        if (m_bizObjDefinition == null)
          m_bizObjDefinition = m_list.objectType;

        int rows = 0;
        while (reader.Read()) {
          // Columns are mapped from the schema on the first row only; with no rows nothing is
          // mapped and an empty list is returned.
          if (!fieldsMapped) {
            mapFieldsFromDataReader(reader.GetSchemaTable());
            fieldsMapped = true;
          }
          // populateBizObj here always returns true, so the loop ends only at reader end or the
          // row limit.
          if (!populateBizObj(reader, false, info))
            break;
          ++rows;
          if (maxRows > 0 && rows >= maxRows)
            break;
        }
        return m_list;
      }

      protected override bool RequiresParentName 
{ get { return false;}}

      public override bool populateBizObj(IDataReader reader,bool parentKeyChanged, INameAddressSupport info) {
        // With no mapped columns no BizObj is built and the row is skipped.
        if (m_dataReaderFields.Count == 0)
          return true;

        /* Generate an id based on the primary key of this type.
        Any non-null id indicates we've hit a new row.  Let base class
        hold the value for comparison next row.*/
        IComparable keyId = makeNodeKey(reader);
        // A row starts a new BizObj on the first row, when the parent key changed, or when its
        // non-null key differs from the last one; a null key on a later row is not new.
        bool newRow = (LastNodeKey == null || parentKeyChanged || (keyId!=null && keyId.CompareTo(LastNodeKey) != 0));
        if (newRow) {
          // A new row with a null key keeps the previous m_currentBizObj and builds nothing.
          if (keyId != null) {
            LastNodeKey = keyId;
            m_currentBizObj = createBizObj(info, reader);
            processFields(reader);
          }
        }
        if (m_currentBizObj != null) {
          // Children receive newRow as their parentKeyChanged flag so they restart in step with
          // this object.
          foreach (AdoNetFormatter child in ChildNodes.Values) {
            child.populateBizObj(reader, newRow,info);
          }
        }
        if (newRow) {
                try {
                    // A bool is used as is; a string turns trimming off only when it equals
                    // "False" in any case, so "yes" or "" keep it on; any other value leaves the
                    // current setting.
                    if (!setup) {
                        if (info.get("stripLeading") is bool)
                            stripLeading = (bool)info.get("stripLeading");
                        else if (info.get("stripLeading") is string)
                            stripLeading = string.Compare((string)info.get("stripLeading"), "False", true) != 0;
                        setup = true;
                    }

                    if (stripLeading) {
                        string name = (string)CurrentBizObj.get("name");
                        // The first "~!" is used: "Root~!Child" becomes "Child" and "a~!b~!c"
                        // becomes "b~!c"; names without it stay unchanged.
                        int pos = name.IndexOf("~!");
                        if (pos != -1)
                            CurrentBizObj.put("name", name.Substring(pos + 2));
                    }
                }
                catch (Exception) {
                }
        }
        // Rows repeating the same key add nothing, so duplicates collapse into one BizObj.
        if (newRow && m_currentBizObj != null)
          m_list.Add(m_currentBizObj);
        if (newRow && m_currentBizObj != null) {
          // Marks the object as loaded rather than edited or new.
          m_currentBizObj.clearDirtyFlags();
          m_currentBizObj.isNew = false;
        }

        return true;
      }

      /// <summary>
      /// Since more than one row can match the base
      /// object we need a means of determining if
      /// a new row is actually a new bizObj or not.
      /// </summary>
      /// <param name="reader"></param>
      /// <returns></returns>
      protected IComparable makeNodeKey(IDataReader reader) {
        // Key is the pair (ID, PARENTHOSTID) with DBNull turned into null; it is null only when
        // both are null, so ID 5 with no parent still gives the key (5, null).
        CompositeComparable compositeKey = new CompositeComparable(true);
        bool hasNull = true;
        object o = reader.GetValue(getField("ID").ReaderIndex);
        if (!(o is DBNull) && o != null)
          hasNull = false;
        compositeKey.Add(o is DBNull ? null : o);

        o = reader.GetValue(getField("PARENTHOSTID").ReaderIndex);
        if (!(o is DBNull) && o != null)
          hasNull = false;
        compositeKey.Add(o is DBNull ? null : o);
        return hasNull ? null : compositeKey;
      }

      protected override string UpperName {
        get {
          return "TREENODE";
        }
      }

      /// <summary>
      /// Loads the TreeNode definition on first use and caches it in the same field format fills.
      /// </summary>
      protected override IBizObjDefinition BizObjType {
        get {
          if (m_bizObjDefinition == null)
            m_bizObjDefinition = App.bizObjMgr.getDefinition("TreeNode");
          return m_bizObjDefinition;
        }
      }

      protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
      }


      /// <summary>
      /// Create a new bizObj to populate.
      /// </summary>
      /// <param name="info">Provides leading/trailing characters.</param>
      /// <param name="reader">Provides database information.</param>
      /// <returns></returns>
      protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
        // info and reader are not used; each call gives a fresh TreeNode.
        IBizObj bizObj = null;
        // Create a fresh one.
        bizObj = App.bizObjMgr.create("TreeNode");
        return bizObj;
      }
    } // TreeNodeFormatter


        /// <summary>
        /// One formatter serves every execute call on this object, so its list and strip setting
        /// are shared across calls.
        /// </summary>
        protected TreeNodeFormatter m_formatter = new TreeNodeFormatter();

    protected override AdoNetFormatter Formatter {
      get {
        return m_formatter;
      }
    }


    /// <summary>
    /// Retrieves the Tree Node information needed to build the parent part of a tree for
    /// a single TreeControl.Node.
    /// </summary>
    /// <param name="info">
    /// Request parameters.
    /// After creating command it calls the formatter to actually do the
    /// work.  Parameters:
    ///   id -- Guid from entityId of node to find the parents for.
    /// </param>
    /// <returns>
    /// Should either be a BizObj or BizObjList.
    /// </returns>
    /// <exception cref="Swaf.DataAccess.DataRequestException">
    /// Failed to obtain connection or error executing command.
    /// </exception>
    public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
      IConnectionItem ci = null;
      int retry = 0;
      int count = 0;
      sqql = "";
      SqlCommand cmd = null;
      while (true) {
        try {
          // The connection item is looked up with the _transaction value as context when present,
          // otherwise with info itself.
          ci = (IConnectionItem)App.appData.get(
               App.resMgr.resolve("DB.$AlroniaDBConnection$"),
               info.containsField("_transaction") ? info.get("_transaction") : info);
          if (ci == null)
            throw new DataRequestException("Unable to retrieve IConnectionItem " +
                  "DB.$AlroniaDBConnection$.", null);

          // Taken from the connection item on each pass, it caps reruns after network errors.
          retry = ci.retryCount;

          cmd = ci.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
          cmd.CommandTimeout = 10;
          cmd.Transaction = (SqlTransaction)ci.ConnectionTrans;
          sqql = createSql(info, cmd);
          cmd.CommandText = sqql;
          // The final SQL is echoed back only when the caller already placed a _sqql field.
          if (info.containsField("_sqql"))
            info.put("_sqql", sqql);

          SqlDbType paramType;
          IDbDataParameter param;
                      // A BizObj or list is sent as its Xml, and a missing id as DBNull.
                      object p = info.get("id", "externalTrusted");
          paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@id", paramType);
          if (p is IBizObj)
            p = ((IBizObj)p).Xml;
          else if (p is IBizObjList)
            p = ((IBizObjList)p).Xml;
          param.Value = p == null ? DBNull.Value : p;

          IDataReader reader = null;
          try {
            reader = cmd.ExecuteReader();
            return m_formatter.format(info, reader);
          }
          catch (Exception e) {
            // Network errors are spotted by message prefix; the item is released and nulled so the
            // outer finally does not release it again. With retry 2, the first two failures rerun
            // and the third throws.
            if (e.Message.StartsWith("General network error")) {
              ci.release();
              ci = null;
              ++count;
              if (count > retry)
                throw new DataRequestException(this.GetType().Name, "General network error " +
                "executing data command" + sqql, e);
              continue;
            }
            throw new DataRequestException(this.GetType().Name, "Error " +
                  "executing data command" + sqql, e);
          }
          finally {
            // The reader is disposed only after format has read every row it needs into the list.
            if (reader != null)
              reader.Dispose();
          }
        }
        catch (Exception ex) {
          throw new DataRequestException(this.GetType().Name, "Failure " +
                "setting up parameters for query: " + sqql, ex);
        }
        finally {
          // Runs on every pass, including reruns, so each attempt gets a new command and
          // connection item.
          if (cmd != null)
            cmd.Dispose();
          if (ci != null)
            ci.release();
        }
      }
    }

    protected void addParameter(SqlCommand cmd, string name, string dbName,
          string paramTypeStr, INameAddressSupport info) {
      SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
      IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
      object o = info.get(name,"externalTrusted");
      if (o is IBizObj)
        o = ((IBizObj)o).Xml;
      else if (o is IBizObjList)
        o = ((IBizObjList)o).Xml;
      param.Value = o == null ? DBNull.Value : o;
    }

    /// <summary>
    /// Selects each parent node (t1) of the object's nodes (t2) with its counts, ordered by depth.
    /// </summary>
    protected string createSql(INameAddressSupport info, SqlCommand cmd) {
      StringBuilder sql = new StringBuilder(512);
      IBizObj criteria = null;
      if (info.containsField("criteria"))
        criteria = info.get("criteria") as IBizObj;
      sql.Append(@"
SELECT DISTINCT t1.id, c.name, c.depth, c.keyName, t2.parentHostId, c.lastChildUpdated as counts_lastChildUpdated, c.lastChildUpdatedByUserId as counts_lastChildUpdatedBy_id 
FROM            ObjectTreeNodes AS t2 INNER JOIN
                         ObjectTreeNodes AS t1 ON t2.parentHostId = t1.id INNER JOIN
                         ObjectTreeCounts AS c ON t1.objectId = c.objectId
WHERE        (t2.objectId = @id)
ORDER BY c.depth ");
    // Convert.ToString gives "" for a missing dir, so only ASC or DESC in any case is appended and
    // anything else keeps the default order.
    string dir = Convert.ToString(info.get("dir")).Trim();
    if (string.Compare(dir, "ASC", true) == 0 || string.Compare(dir, "DESC", true) == 0)
      sql.Append(dir);
    // The resolved text, not the raw builder output, is what execute runs and echoes into _sqql.
    return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
    }
  }
}
