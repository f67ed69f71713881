/*
 * Fetches the SessionState row for one session id and turns it into a SessionStateInfo business
 * object. execute gets a connection item named by the resolved DB.$SessionStateDBConnection$
 * resource, builds the SELECT with createSql and binds @sessionId. It then passes the open reader
 * to the nested formatter, which maps columns on the first row and fills one object per distinct
 * SESSIONID. On an exception whose message starts with "General network error", execute releases
 * the connection and loops to try again, up to the connection item's retryCount.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf;


#region Using Clauses

using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

#endregion

namespace Swaf.DataAccess
{
	public class GetSessionStateDataAccess:AdoNetDataAccess
	{

		#region Class SessionStateInfoFormatter

		/// <summary>
		/// Builds SessionStateInfo objects from reader rows. Its child node dictionary starts
		/// empty, so populateBizObj builds no nested objects unless entries are added to it.
		/// </summary>
		public class SessionStateInfoFormatter:AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes
			{
				get{return m_childNodes;}
			}

			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;

			public SessionStateInfoFormatter()
			{
				m_bizObjType = "{0}";
			}
			public object format(INameAddressSupport info,IDataReader reader)
			{
				// -1 means no limit, and only a positive _maxRows stops early; with _maxRows set
				// to 1, the loop ends after the first populated row.
				int maxRows = -1;
				if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");

				bool gotRows = false;
				int count = 0;

				while (reader.Read())
				{
					// We're doing a bulk fetch, so when we find the first row, we need to map the
					// fields since any attempt to call GetOrdinal is going to result in a new query
					// being issued with a WHERE clause of "1=0" due to knowledge that's built into
					// SqlDataRecord.
					if (!gotRows)
					{
						mapFieldsFromDataReader(reader.GetSchemaTable());

						// Created once, on the first row; later rows fill this same instance.
						m_currentBizObj = createBizObj(info,reader);
						if (m_bizObjDefinition == null) 
							m_bizObjDefinition = m_currentBizObj.type;

						gotRows = true;
					}
					// The override below returns true on every path, so the loop ends only when
					// rows run out or maxRows is reached.
					if (!populateBizObj(reader,false,info)) break;
					count++;
					if ((maxRows > 0) && (count >= maxRows)) break;
				}
				// Null when the reader had no rows, for example when no row matches the session
				// id.
				return (count > 0) ? m_currentBizObj : null;
			}

			protected override bool RequiresParentName
			{
				get
				{
					return false;
				}
			}

			public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,INameAddressSupport info)
			{
				// With no mapped columns there is nothing to read, so the row counts as handled.
				if (m_dataReaderFields.Count == 0) return true;	// no columns specified, nothing to do.

				// Determine key of this node to see if we are doing the "same" node or a new one
				IComparable key = makeNodeKey(reader);
				
				// parentKeyChanged - means that last time a child was processed and only
				// partially populated, so we need to redo all of our fields, but not
				// change up the m_currentBizObj and lastNodeKey variables.
				bool newBizObj = ((LastNodeKey == null)||(parentKeyChanged))||((key != null)&&(key.CompareTo(LastNodeKey) != 0));
				// Trace: on the first row LastNodeKey is null, so fields are read; a second row
				// with the same SESSIONID compares 0 and skips processFields. A null key after a
				// non-null LastNodeKey is also treated as the same node.
				if (newBizObj)
				{
					LastNodeKey = key;
					// We're on a new row - set values from reader...
					processFields(reader);
				}

				// build child objects...
				if (m_currentBizObj != null)
					foreach (AdoNetFormatter formatter in ChildNodes.Values)
						formatter.populateBizObj(reader,newBizObj,info);
				
				// We're done processing this row, clear the dirty flags, isNew flag...
				if (newBizObj && (m_currentBizObj != null))
				{
					// Values just loaded from the database are marked as unchanged and not new, so
					// they don't appear as pending edits.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;
			}
			protected IComparable makeNodeKey(IDataReader reader)
			{
				// Reads the column index recorded by mapFieldsFromDataReader and converts the
				// value through the field's factory type, so CompareTo compares typed values;
				// DBNull gives a null key.
				object key = reader.GetValue(getField("SESSIONID").ReaderIndex);
				return key is DBNull
					? null
                    : (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(getField("SESSIONID").FieldType.FactoryType,key);
			}

			protected override string UpperName
			{
				get{return "SESSIONSTATEINFO";}
			}
			protected override IBizObjDefinition BizObjType
			{
				get
				{
					// Looked up by name on first use and cached; format may also set this field
					// from the first created object's type.
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("SessionStateInfo");
					return m_bizObjDefinition;
				}
			}
			protected void customProcessBizObj(IBizObj obj,IDataReader reader)
			{
			}
			protected IBizObj createBizObj(INameAddressSupport info,IDataReader reader)
			{
				IBizObj retVal = null;
				// Ignores info and reader; every row feeds the same kind of object.
				retVal = App.bizObjMgr.create("SessionStateInfo");
				return retVal;
			}
		}
		#endregion

		protected override AdoNetFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
		}
		/// <summary>
		/// A single formatter per data access instance, so values it caches, such as
		/// m_bizObjDefinition, carry over between execute calls.
		/// </summary>
		protected SessionStateInfoFormatter m_formatter = new SessionStateInfoFormatter();

		public GetSessionStateDataAccess() : base()
		{
		}

		public override object execute(INameAddressSupport info,out string sqql,out IDbCommand cmdx)
		{
			#region Initialization
			IConnectionItem connItem	= null;
			SqlDbType paramType;
			IDbDataParameter param;
			object paramValue;

			int retryCount			= 0;
			int retryCounter		= 0;
			sqql					= "";
			SqlCommand dbCommand	= null;
			#endregion

			#region Retry Loop Code
			while (true)
			{
				try
				{
					#region try/catch for General network error
					try
					{
						// Uses the _transaction value as the lookup context when the caller
						// supplied one, so the query can join that transaction; otherwise info
						// itself is the context.
						connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$SessionStateDBConnection$"),info.containsField("_transaction")
							? info.get("_transaction")
							: info);
						if (connItem == null)
							throw new DataRequestException("Unable to retrieve IConnectionItem DB.$SessionStateDBConnection$.",null);

						retryCount = connItem.retryCount;

						dbCommand = connItem.Connection.CreateCommand() as SqlCommand;
						cmdx = dbCommand;
						#region Setup dbCommand

						// ADO.NET measures CommandTimeout in seconds.
						dbCommand.CommandTimeout = 130;
						dbCommand.Transaction = (SqlTransaction)connItem.ConnectionTrans;
						sqql = createSql(info,dbCommand);
						dbCommand.CommandText = sqql;
						// The generated SQL is copied back only when the caller already placed a
						// _sqql field in info.
						if (info.containsField("_sqql"))
							info.put("_sqql",sqql);

						#region Transfer Params

						paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
						// The name has to match @sessionId in the text from createSql; a business
						// object or list value is sent as its XML.
						param = dbCommand.Parameters.Add("@sessionId",paramType,0);
						paramValue = info.get("sessionId","externalTrusted");
						if (paramValue is IBizObj) paramValue = ((IBizObj)paramValue).Xml; else
							if (paramValue is IBizObjList) 	paramValue = ((IBizObjList)paramValue).Xml;
						param.Value = (paramValue == null) ? (object)DBNull.Value : paramValue;
						#endregion


						#endregion
						IDataReader reader = null;
						try
						{
							reader = dbCommand.ExecuteReader();
							return m_formatter.format(info,reader);
						}
						catch (Exception reException)
						{
							// Only this message prefix is retried. Trace: with retryCount 2, the
							// third such failure makes retryCounter 3, which is above 2, so it
							// throws.
							if (reException.Message.StartsWith("General network error"))
							{
								// Set to null so the outer finally does not release it a second
								// time before the loop continues.
								connItem.release();		// release the connection
								connItem = null;
								retryCounter++;
								if (retryCounter > retryCount) 
									throw new DataRequestException(GetType().Name,"General network error executing data command" + sqql, reException);
								continue;
							}
							else
								throw new DataRequestException(GetType().Name,"Error executing data command" + sqql, reException);
						}
						finally
						{
							if (reader != null)
								reader.Dispose();
						}
					}
					catch(Exception exParms)
					{
						throw new DataRequestException(GetType().Name,"Failure setting up parameters for query: " + sqql, exParms);
					}
					#endregion
				}
				finally
				{
					// Runs on every pass, including the continue path, so each attempt disposes
					// its command before the next one creates another.
					if (dbCommand != null)
						dbCommand.Dispose();
					if (connItem != null)
						connItem.release();
				}
			}
			#endregion
		}
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@"+ dbName,paramType);
			object val = info.get(name,"externalTrusted");
			if (val is IBizObj) 
				val = ((IBizObj)val).Xml; 
			else if (val is IBizObjList) 
				val = ((IBizObjList)val).Xml;
			param.Value = (val == null) ? DBNull.Value : val;
		}
		protected string createSql(INameAddressSupport info,SqlCommand cmd)
		{
			StringBuilder sqlPart = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) 
				criteria = info.get("criteria") as IBizObj;
			#region sql setup

			sqlPart.Append("\r\n\t\tSELECT\r\n\t\tsessionId,userName,lastUpdated,sessionState\r\n\t\tFROM\r\n\t\tSessionState\r\n\t\tWHERE \r\n\t\t\tsessionId = @sessionId;\r\n\t");
			#endregion
			// The text goes through resMgr.resolve with info wrapped as the lookup source, so
			// placeholders can be filled from info fields; the session id itself still arrives
			// only through the @sessionId parameter.
			return App.resMgr.resolve(sqlPart.ToString(),new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
