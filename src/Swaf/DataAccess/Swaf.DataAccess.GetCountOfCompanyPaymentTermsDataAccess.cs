/*
 * Counts the eComCompanyPaymentTerms rows for one company and returns the total as a "Counter"
 * business object. execute gets a connection item through App.appData, builds the SQL with
 * createSql, binds @companyId and passes the open reader to the nested CounterFormatter, which
 * creates the Counter from the first row and fills it. When the error message starts with "General
 * network error", the connection is released and the loop runs again with a new connection and
 * command, up to the item's retry count.
 */
#region Using Directives

using System;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

#endregion

namespace Swaf.DataAccess
{
   public class GetCountOfCompanyPaymentTermsDataAccess : AdoNetDataAccess
   {
	  protected override AdoNetFormatter Formatter
	  {
		 get
		 {
			return m_formatter;
		 }
	  }

	  protected CounterFormatter m_formatter = new CounterFormatter();

	  public GetCountOfCompanyPaymentTermsDataAccess()
	  {
	  }


	  /// <summary>
	  /// The SQL text goes out through sqql and the command through cmdx, so callers can inspect
	  /// them after the call.
	  /// </summary>
	  public override object execute(INameAddressSupport info,
		 out string sqql, out System.Data.IDbCommand cmdx)
	  {
		 IConnectionItem connItem = null;
		 SqlDbType paramType;
		 IDbDataParameter param;
		 object paramVal;
		 int _retryCount = 0;
		 int _failCount = 0;

		 sqql = "";  //init the out parameter

		 // contains sql command instance
		 SqlCommand cmd = null;

		 while (true)
		 {
			try
			{
			   // obtain db connection
			   connItem = (IConnectionItem)App.appData.get(
				  App.resMgr.resolve("DB.$ArticleDBConnection$"),
				  info.containsField("_transaction") ? info.get("_transaction") : info);
				if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
			   // The retry limit is read again from each connection item on every pass of the
			   // loop.
			   _retryCount = connItem.retryCount;

			   cmd = connItem.Connection.CreateCommand() as SqlCommand;
			   cmdx = cmd;
			   cmd.CommandTimeout = 130;  // 130 secconds for the command execution timeout

			   // Binding the connection item's transaction lets the count run inside any
			   // transaction the caller passed in through the "_transaction" field.
			   cmd.Transaction = connItem.ConnectionTrans as SqlTransaction;

			   sqql = createSql(info, cmd);
			   cmd.CommandText = sqql;
			   // _sqql is overwritten only when the caller has already placed that field in info.
			   if (info.containsField("_sqql")) info.put("_sqql", sqql);  //stick the query back in info

       paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
       param = cmd.Parameters.Add("@companyId", paramType);
       paramVal = info.get("companyId", "externalTrusted");
       // A business object or list is sent as its Xml; a null value becomes DBNull so the
       // parameter is always set.
       paramVal = (paramVal is IBizObj) ? ((IBizObj)paramVal).Xml : paramVal;
       paramVal = (paramVal is IBizObjList) ? ((IBizObjList)paramVal).Xml : paramVal;
       param.Value = paramVal ?? DBNull.Value;

			   try
			   {
				  using (IDataReader reader = cmd.ExecuteReader())
					 return m_formatter.format(info, reader);
			   }
			   catch (Exception ex)
			   {
				  // Transient failures are recognised only by the prefix of the exception message.
				  if (ex.Message.StartsWith("General network error"))
				  {
					 // release the connection and try to aquire a new connection
					 // before retrying
					 connItem.release();
					 // Setting this to null keeps the finally block from releasing the same
					 // connection a second time.
					 connItem = null;
					 _failCount++;
					 // With retryCount 2, the first and second failures loop again, and the third
					 // (failCount 3 > 2) throws.
					 if (_failCount > _retryCount)
					 {
						throw new DataRequestException(
						   GetType().Name,
						   "General network error executing data command" + sqql,
						   ex);
					 }
					 // A new connection and a new command are built on the next pass, because the
					 // finally block disposes this command before the loop repeats.
					 continue;
				  }
				  else
				  {
					 // caught an exception that we don't know how to handle
					 throw new DataRequestException(
						GetType().Name,
						"Error executing data command" + sqql,
						ex);
				  }
			   }
			}
			catch (Exception ex)
			{
			   // Any exception from the setup or from the inner handler is wrapped here before it
			   // leaves execute.
			   throw new DataRequestException(
				  GetType().Name,
				  "Failure setting up parameters for query: " + sqql,
				  ex);
			}
			finally
			{
			   if (cmd != null) cmd.Dispose();
			   // this will either release the connection or decrement the retain count
			   if (connItem != null) connItem.release();
			}
		 }
	  }

	  // Helper method to add parameter to the sql command object contain Xml string passed in
	  protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr,
		 INameAddressSupport info)
	  {
		 // Binds a value from info to "@" + dbName in the same way execute binds companyId:
		 // business objects become Xml and null becomes DBNull.
		 SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
		 IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
		 object val = info.get(name, "externalTrusted");
		 val = (val is IBizObj) ? ((IBizObj)val).Xml : val;
		 val = (val is IBizObjList) ? ((IBizObjList)val).Xml : val;
		 param.Value = val ?? DBNull.Value;
	  }

	  protected string createSql(INameAddressSupport info, SqlCommand cmd)
	  {
		 StringBuilder sqql = new StringBuilder(512);
		 IBizObj criteria = null;

		 if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
		 sqql.Append("\r\n\t\tSELECT COUNT(id) as count\r\n\t\tFROM\r\n\t\teComCompanyPaymentTerms\r\n\t\t\tWHERE companyId=@companyId;\r\n\t");

		 // The text is passed through the same resource resolver used for the connection name,
		 // with info wrapped as a dictionary.
		 return App.resMgr.resolve(sqql.ToString(), new NameAddressSupportDictionaryWrapper(info));
	  }

	  #region Reader

	  /// <summary>
	  /// Maps the single COUNT row of the reader onto a "Counter" business object.
	  /// </summary>
	  public class CounterFormatter : AdoNetFormatter
	  {
		 protected override NodeInfoDictionary ChildNodes
		 {
			get { return m_childNodes; }
		 }

		 protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
		 protected Swaf.BizObj.IBizObjDefinition m_bizObjDefinition = null;

		 public CounterFormatter()
		 {
			m_bizObjType = "{0}";
		 }

		 /// <summary>
		 /// A _maxRows of zero or less, or no _maxRows field, means no row limit; with _maxRows 1,
		 /// reading stops after the first row.
		 /// </summary>
		 public object format(INameAddressSupport info, IDataReader reader)
		 {
			int maxRows = -1;

			if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");

			bool gotRows = false;
			int count = 0;
			while (reader.Read())
			{
			   if (!gotRows)
			   {
				  // Field mapping and object creation run only on the first row, so every later
				  // row fills the same object.
				  mapFieldsFromDataReader(reader.GetSchemaTable());
				  m_currentBizObj = createBizObj(info, reader);

				  // The definition is cached from the first created object, so BizObjType does not
				  // need to look it up again.
				  if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;

				  gotRows = true;
			   }

			   if (!populateBizObj(reader, false, info)) break;

			   count++;
			   if (maxRows > 0 && count >= maxRows) break;
			}

			// When the reader returns no rows, the result is null rather than an empty Counter.
			return (count > 0) ? m_currentBizObj : null;
		 }

		 protected override bool RequiresParentName
		 {
			get { return false; }
		 }

		 public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
		 {
			// With no mapped fields, the row is skipped and reading continues.
			if (m_dataReaderFields.Count == 0) return true;  // if we don't care about this level's fields, then return

			IComparable nodeKey = makeNodeKey(reader);

			// A row starts a new node when there is no previous key, the parent key changed, or
			// the COUNT value differs from the previous one (for example 3 after 5).
			bool newObj = LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

			if (newObj)
			{
			   LastNodeKey = nodeKey;
				processFields(reader);
			}

			if (m_currentBizObj != null)
			{
			   foreach (var formatter in ChildNodes.Values)
			   {
				  formatter.populateBizObj(reader, newObj, info);
			   }
			}

			// Once a node is filled, its dirty flags are cleared and it is marked as not new, so
			// it looks freshly loaded.
			if (newObj && m_currentBizObj != null)
			{
			   // The current reader now points at the next Node - so all
			   // fields associated with this node have been read.
			   m_currentBizObj.clearDirtyFlags();
			   m_currentBizObj.isNew = false;
			}

			return true;
		 }

		 protected IComparable makeNodeKey(IDataReader reader)
		 {
			// The node key is the COUNT column, converted by its field type's factory; a DBNull
			// value gives a null key.
			object val = reader.GetValue(getField("COUNT").ReaderIndex);
			return val is DBNull ? null : (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(getField("COUNT").FieldType.FactoryType, val);
		 }

		 protected override string UpperName
		 {
			get { return "COUNTER"; }
		 }

		 protected override IBizObjDefinition BizObjType
		 {
			get
			{
			   // Looked up lazily on first use and then cached.
			   if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("Counter");
			   return m_bizObjDefinition;
			}
		 }

		 protected void customProcessBizObj(IBizObj obj, IDataReader reader)
		  {
		  }

		  protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		  {
			 IBizObj ret = null;

				ret = App.bizObjMgr.create("Counter");

			 return ret;
		  }
	  }
	  #endregion
   }
}
