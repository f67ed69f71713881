/*
 * Loads one RssFeed business object for a given id from SQL Server, with its root Article nested
 * inside it and that article's primary Picture nested inside the Article. execute gets a
 * connection item, builds the query text through createSql, binds the id as a UniqueIdentifier
 * parameter and hands the reader to RssFeedFormatter. The formatter maps columns on the first row
 * and creates the RssFeed object. It then calls populateBizObj for each row, which fills the
 * RssFeed's own fields and passes the row down to rootArticleFormatter and from there to
 * primaryPictureFormatter. Each child writes into the object its parent already holds under the
 * child's key, so a parent must process a row before its children do.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;

using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;
using Swaf.Container;

// generated file not expected to be editted.
// Please make subclass.

namespace Swaf.DataAccess
{
  /// <summary>
  /// Runs the RSS feed lookup query and turns its result set into business objects through the
  /// nested formatter classes below.
  /// </summary>
  public class GetRssFeedDataAccess : AdoNetDataAccess
  {

    #region Properties ================

    /// <summary>
    /// One formatter instance is created per data-access object and reused by every execute call;
    /// Formatter exposes it to the base class.
    /// </summary>
    protected RssFeedFormatter m_formatter = new RssFeedFormatter();
    protected override AdoNetFormatter Formatter {
      get {
        return m_formatter;
      }
    }

    #endregion

    #region Methods ==========

    /// <summary>
    /// Returns the formatted RssFeed object, or null when the query returns no rows. sqql receives
    /// the final SQL text and cmdx the command. The loop repeats only for exceptions whose message
    /// starts with "General network error".
    /// </summary>
    public override object execute(INameAddressSupport info,out string sqql,out IDbCommand cmdx) {

      IConnectionItem conItem = null;
      // numRetries is read from the connection item on each pass, and currentRetry counts failed
      // attempts across passes. With retryCount 2, attempts 1 and 2 fail and continue; attempt 3
      // fails with currentRetry 3 > 2 and throws, so at most three attempts run.
      int numRetries = 0;
      int currentRetry = 0;
      sqql = "";
      SqlCommand cmd = null;
      while (true) {
        try {

          // When info carries a _transaction field, that value is passed as the context for the
          // connection lookup; otherwise info itself is passed. The item's ConnectionTrans is then
          // attached to the command.
          conItem = (IConnectionItem)App.appData.get(
            App.resMgr.resolve("DB.$ArticleDBConnection$"),info.containsField("_transaction")? info.get("_transaction"):info);
          if (conItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.",null);
          numRetries = conItem.retryCount;

          // setup sql and IDbCommand
          cmd = conItem.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;
          // SqlCommand timeouts are in seconds, so a query running past 10 seconds fails into the
          // error handling below.
          cmd.CommandTimeout = 10;
          cmd.Transaction = (SqlTransaction) conItem.ConnectionTrans;

          sqql = createSql(info,cmd);

          cmd.CommandText = sqql;
          // The generated SQL is written back into info only if the caller already placed a _sqql
          // field there.
          if (info.containsField("_sqql")) info.put("_sqql",sqql);

          // Add sql parameterz

          SqlDbType typeParam;
          IDbDataParameter param;
          object val;

          typeParam = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@id",typeParam,0);

          // A business object or list is sent as its Xml string, and a missing value is sent as
          // DBNull. Under the default ANSI_NULLS setting, r.articleId = NULL then matches no rows.
          val = info.get("id","externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
          param.Value = val == null? System.DBNull.Value : val;

          // Execute query

          IDataReader reader;
          try {
            reader = cmd.ExecuteReader();
            
            // The using block disposes the reader once format returns, whether it returns an
            // object or null. The finally below still runs after this return.
            using (reader)
              return m_formatter.format(info, reader);
          }
          catch (Exception exc_0) {
            // On a network failure the connection is released and conItem is set to null, so the
            // finally does not release it a second time. The finally still disposes this command,
            // and the next pass builds a fresh command on a newly fetched connection item.
            if (exc_0.Message.StartsWith("General network error")) {
              // release current connection
              conItem.release();
              conItem = null;

              currentRetry++;
              if (currentRetry > numRetries) {
                throw new DataRequestException(this.GetType().Name,"General network error executing data command" + sqql,exc_0);
              }
              continue;
            }

            // Any other execution error is wrapped with the SQL text appended.
            throw new DataRequestException(this.GetType().Name,"Error executing data command" + sqql,exc_0);
          }
        }
        catch (Exception exc_1) {
          // This handler catches everything raised inside the try, including the
          // DataRequestException thrown above, and wraps it again with this setup message.
          throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: " + sqql,exc_1);
        }
        finally {
          // Runs on every exit from a pass, including continue. Each attempt's command is
          // therefore disposed and its connection item released before the next attempt or the
          // return.
          if (cmd != null)
            cmd.Dispose();

          // Release connection
          if (conItem != null)
            conItem.release();
        }

      }
    }

    protected void addParameter(SqlCommand cmd,string name,string dbName,string paramTypeStr,INameAddressSupport info) {
      SqlDbType typeParam = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
      IDbDataParameter param = cmd.Parameters.Add("@" + dbName,typeParam);
      object val = info.get(name,"externalTrusted");
      if (val is IBizObj) val = ((IBizObj) val).Xml;
      else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
      param.Value = val == null? System.DBNull.Value : val;
    }

    /// <summary>
    /// The column aliases carry the prefixes rootArticle and primaryPicture, the same keys under
    /// which the child formatters are registered. The text is passed through App.resMgr.resolve
    /// with info wrapped as a dictionary, so the returned SQL is the resolved form.
    /// </summary>
    protected string createSql(INameAddressSupport info,SqlCommand cmd) {

      StringBuilder sql = new StringBuilder(512);

      IBizObj criteria = null;
      if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

      // produce sql
      sql.Append(@"
    SELECT   
      r.id, r.companyId, r.includePodCastAttribs, r.useBodyAsDescription, r.useLastUpdateAsFeedDate,
      r.entireTree, r.leafNodes, r.articleId as rootArticleid,
      a.uniqueTitle as rootArticleuniqueTitle, a.baseTitle as rootArticlebaseTitle, 
      a.translatedTitles as rootArticletranslatedTitles,
      a.summary AS rootArticlebaseSummary, 
      a.translatedSummaries as rootArticletranslatedSummaries,
      a.id AS primaryPictureId, a.primaryMediaName AS primaryPictureName
    FROM
      CompanyRssFeeds AS r
      LEFT OUTER JOIN	Articles AS a ON r.articleId = a.id
    WHERE
      r.articleId = @id
  ");

      return App.resMgr.resolve(sql.ToString(),new NameAddressSupportDictionaryWrapper(info));
    }


    #endregion

    /// <summary>
    /// Root formatter for the RssFeed object; its constructor registers rootArticleFormatter as its
    /// single child under rootArticle.
    /// </summary>
    public class RssFeedFormatter : AdoNetFormatter
    {
      public RssFeedFormatter() {
        m_bizObjType = "{0}";
        m_childNodes["rootArticle"] = new rootArticleFormatter(this);
      }

      protected override NodeInfoDictionary ChildNodes {
        get {
          return m_childNodes;
        }
      }
      protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

      /// <summary>
      /// Reads rows until the reader is exhausted, populateBizObj returns false, or a positive
      /// _maxRows is reached. A missing _maxRows, or one of 0 or less, means no limit. Example:
      /// with _maxRows 1, the first row sets index to 1, and 1 &gt;= 1 stops the loop. Returns null
      /// when no row was read.
      /// </summary>
      public object format(INameAddressSupport info,IDataReader reader) {

        int maxRows = -1;
        if (info.containsField("_maxRows"))
          maxRows = (int) info.get("_maxRows");

        bool gotRows = false;
        int index = 0;
        while (reader.Read()) {
          if (! gotRows) {
            // Field mapping and object creation happen only on the first row; later rows reuse the
            // same mapping and the same RssFeed object.
            mapFieldsFromDataReader(reader.GetSchemaTable());
            m_currentBizObj = createBizObj(info,reader);
            
            if (m_bizObjDefinition == null)
              m_bizObjDefinition = m_currentBizObj.type;

            gotRows = true;
          }

          if (! populateBizObj(reader,false,info))
            break;
          
          ++index;

          if (maxRows > 0 && index >= maxRows)
            break;
        }

        return index > 0? m_currentBizObj : null;
      }

      #region PopulateBizObj ========================

      protected override bool RequiresParentName {
        get {
          return false;
        }
      }
      /// <summary>
      /// Returns true without doing any work if no reader columns were mapped.
      /// </summary>
      public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,
        INameAddressSupport info) {

        if (m_dataReaderFields.Count == 0)
          return true;

        // Process the current bizobj's fields from the reader
        IComparable nodeKey = makeNodeKey(reader);
        // True when no key has been seen yet, when the parent reports a key change, or when a
        // non-null key differs from the last one. Example: on the first row, LastNodeKey is null,
        // giving true; a second row with the same ID and parentKeyChanged false gives false, so
        // its fields are not reprocessed.
        bool nodeKeyChanged = (! (LastNodeKey != null && ! parentKeyChanged) || 
          (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0));
        if (nodeKeyChanged) {
          LastNodeKey = nodeKey;

          processFields(reader);
        }

        // Children get every row and receive nodeKeyChanged as their parentKeyChanged, so they
        // re-read their fields whenever this node moves to a new key.
        if (m_currentBizObj != null) {
          // Each child will process their instance of their field data
          foreach (AdoNetFormatter child in ChildNodes.Values) {
            child.populateBizObj(reader,nodeKeyChanged,info);
          }
        }

        // Dirty flags and isNew are reset only after this row's fields and all children have been
        // applied, and only on a key change.
        if (nodeKeyChanged && m_currentBizObj != null) {
          m_currentBizObj.clearDirtyFlags();
          m_currentBizObj.isNew = false;
        }

        return true;
      }

      /// <summary>
      /// Reads the mapped ID column, converts it with the ID field's factory type, and turns DBNull
      /// into null, so a null key is never compared against LastNodeKey.
      /// </summary>
      protected IComparable makeNodeKey(IDataReader reader) {
        object key = reader.GetValue(getField("ID").ReaderIndex);
        key = BaseBizObj.BizObjFieldFactory.createFromNickName(
          getField("ID").FieldType.FactoryType,key);
        return key is System.DBNull ? null : (IComparable) key;
      }

      protected override string UpperName {
        get {
          return "RSSFEED";
        }
      }

      #endregion

      #region Biz Obj Creation Methods ===============

      /// <summary>
      /// Loads the RssFeed definition on first use; format may already have set it from the created
      /// object's type.
      /// </summary>
      protected override IBizObjDefinition BizObjType {
        get {
          if (m_bizObjDefinition == null)
            m_bizObjDefinition = App.bizObjMgr.getDefinition("RssFeed");
          return m_bizObjDefinition;
        }
      }
      protected IBizObjDefinition m_bizObjDefinition = null;

      protected void customProcessBizObj(IBizObj obj, IDataReader reader)
      {
      }

      /// <summary>
      /// Always returns a new RssFeed object from the business-object manager; info and reader are
      /// not consulted.
      /// </summary>
      protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {

        IBizObj bizObj = null;
      
        if (bizObj == null) {
          bizObj = App.bizObjMgr.create("RssFeed");
        }

        return bizObj;
      }

      #endregion

      #region Child Formatters ==================

      /// <summary>
      /// Child formatter for the Article under rootArticle. It keeps its parent so it can reach the
      /// RssFeed's nested Article, and it registers primaryPictureFormatter as its own child.
      /// </summary>
      public class rootArticleFormatter : AdoNetFormatter
      {
        private RssFeedFormatter m_parent = null;
        public rootArticleFormatter(RssFeedFormatter parent) {
          m_bizObjType = "{0}";
          m_childNodes["primaryPicture"] = new primaryPictureFormatter(this);
          m_parent = parent;
        }

        protected override NodeInfoDictionary ChildNodes {
          get {
            return m_childNodes;
          }
        }
        protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

        /// <summary>
        /// Same row loop as RssFeedFormatter.format, but it creates an Article.
        /// </summary>
        public object format(INameAddressSupport info,IDataReader reader) {

          int maxRows = -1;
          if (info.containsField("_maxRows"))
            maxRows = (int) info.get("_maxRows");

          bool gotRows = false;
          int index = 0;
          while (reader.Read()) {
            if (! gotRows) {
              mapFieldsFromDataReader(reader.GetSchemaTable());
              m_currentBizObj = createBizObj(info,reader);
              
              if (m_bizObjDefinition == null)
                m_bizObjDefinition = m_currentBizObj.type;

              gotRows = true;
            }

            if (! populateBizObj(reader,false,info))
              break;
            
            ++index;

            if (maxRows > 0 && index >= maxRows)
              break;
          }

          return index > 0? m_currentBizObj : null;
        }

        #region PopulateBizObj ========================

        protected override bool RequiresParentName {
          get {
            return true;
          }
        }
        public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,
          INameAddressSupport info) {

          if (m_dataReaderFields.Count == 0)
            return true;

          // Process the current bizobj's fields from the reader
          IComparable nodeKey = makeNodeKey(reader);
          bool nodeKeyChanged = (! (LastNodeKey != null && ! parentKeyChanged) || 
            (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0));
          if (nodeKeyChanged) {

            // On a key change this formatter switches to the Article stored under rootArticle on
            // the parent's current RssFeed, so the parent must have handled the row first. If that
            // value is absent or not an IBizObj, m_currentBizObj becomes null and the children are
            // skipped.
            if (m_parent != null)
              m_currentBizObj = m_parent.CurrentBizObj.get("rootArticle") as IBizObj;

            LastNodeKey = nodeKey;

            processFields(reader);
          }

          if (m_currentBizObj != null) {
            // Each child will process their instance of their field data
            foreach (AdoNetFormatter child in ChildNodes.Values) {
              child.populateBizObj(reader,nodeKeyChanged,info);
            }
          }

          if (nodeKeyChanged && m_currentBizObj != null) {
            m_currentBizObj.clearDirtyFlags();
            m_currentBizObj.isNew = false;
          }

          return true;
        }

        protected IComparable makeNodeKey(IDataReader reader) {
          object key = reader.GetValue(getField("ID").ReaderIndex);
          key = BaseBizObj.BizObjFieldFactory.createFromNickName(
            getField("ID").FieldType.FactoryType,key);
          return key is System.DBNull ? null : (IComparable) key;
        }

        protected override string UpperName {
          get {
            return "ROOTARTICLE";
          }
        }

        #endregion

        #region Biz Obj Creation Methods ===============

        /// <summary>
        /// Loads the Article definition on first use.
        /// </summary>
        protected override IBizObjDefinition BizObjType {
          get {
            if (m_bizObjDefinition == null)
              m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
            return m_bizObjDefinition;
          }
        }
        protected IBizObjDefinition m_bizObjDefinition = null;

        protected void customProcessBizObj(IBizObj obj, IDataReader reader)
        {
        }

        /// <summary>
        /// Always returns a new Article object.
        /// </summary>
        protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {

          IBizObj bizObj = null;
        
          if (bizObj == null) {
            bizObj = App.bizObjMgr.create("Article");
          }

          return bizObj;
        }

        #endregion

        #region Child Formatters ==================

        /// <summary>
        /// Leaf formatter for the Picture under primaryPicture on the root Article. It registers no
        /// children, so the child loop in populateBizObj does nothing.
        /// </summary>
        public class primaryPictureFormatter : AdoNetFormatter
        {
          private rootArticleFormatter m_parent = null;
          public primaryPictureFormatter(rootArticleFormatter parent) {
            m_bizObjType = "{0}";
            m_parent = parent;
          }

          protected override NodeInfoDictionary ChildNodes {
            get {
              return m_childNodes;
            }
          }
          protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

          public object format(INameAddressSupport info,IDataReader reader) {

            int maxRows = -1;
            if (info.containsField("_maxRows"))
              maxRows = (int) info.get("_maxRows");

            bool gotRows = false;
            int index = 0;
            while (reader.Read()) {
              if (! gotRows) {
                mapFieldsFromDataReader(reader.GetSchemaTable());
                m_currentBizObj = createBizObj(info,reader);
                
                if (m_bizObjDefinition == null)
                  m_bizObjDefinition = m_currentBizObj.type;

                gotRows = true;
              }

              if (! populateBizObj(reader,false,info))
                break;
              
              ++index;

              if (maxRows > 0 && index >= maxRows)
                break;
            }

            return index > 0? m_currentBizObj : null;
          }

          #region PopulateBizObj ========================

          protected override bool RequiresParentName {
            get {
              return true;
            }
          }
          public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,
            INameAddressSupport info) {

            if (m_dataReaderFields.Count == 0)
              return true;

            // Process the current bizobj's fields from the reader
            IComparable nodeKey = makeNodeKey(reader);
            bool nodeKeyChanged = (! (LastNodeKey != null && ! parentKeyChanged) || 
              (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0));
            if (nodeKeyChanged) {

              // Takes the Picture held under primaryPicture on the parent's current Article, so
              // the fields are written into that nested object.
              if (m_parent != null)
                m_currentBizObj = m_parent.CurrentBizObj.get("primaryPicture") as IBizObj;

              LastNodeKey = nodeKey;

              processFields(reader);
            }

            if (m_currentBizObj != null) {
              // Each child will process their instance of their field data
              foreach (AdoNetFormatter child in ChildNodes.Values) {
                child.populateBizObj(reader,nodeKeyChanged,info);
              }
            }

            if (nodeKeyChanged && m_currentBizObj != null) {
              m_currentBizObj.clearDirtyFlags();
              m_currentBizObj.isNew = false;
            }

            return true;
          }

          protected IComparable makeNodeKey(IDataReader reader) {
            object key = reader.GetValue(getField("ID").ReaderIndex);
            key = BaseBizObj.BizObjFieldFactory.createFromNickName(
              getField("ID").FieldType.FactoryType,key);
            return key is System.DBNull ? null : (IComparable) key;
          }

          protected override string UpperName {
            get {
              return "PRIMARYPICTURE";
            }
          }

          #endregion

          #region Biz Obj Creation Methods ===============

          /// <summary>
          /// Loads the Picture definition on first use.
          /// </summary>
          protected override IBizObjDefinition BizObjType {
            get {
              if (m_bizObjDefinition == null)
                m_bizObjDefinition = App.bizObjMgr.getDefinition("Picture");
              return m_bizObjDefinition;
            }
          }
          protected IBizObjDefinition m_bizObjDefinition = null;

          protected void customProcessBizObj(IBizObj obj, IDataReader reader)
          {
          }

          /// <summary>
          /// Always returns a new Picture object.
          /// </summary>
          protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {

            IBizObj bizObj = null;
          
            if (bizObj == null) {
              bizObj = App.bizObjMgr.create("Picture");
            }

            return bizObj;
          }

          #endregion

        }

        #endregion
      }

      #endregion
    }

  }

}
