/*
 * Loads the states of one country: execute takes a connection, builds a SELECT of shortName and
 * name filtered by the countryCode value in info, and hands the open reader to the nested
 * formatter, which builds a CountryState list. The formatter starts a new list on each format call
 * and folds consecutive rows sharing a shortName into one business object. A "General network
 * error" is retried on a fresh connection up to the connection's retry count.
 */
using System;
using System.Text;
using System.Data;

using Swaf;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;
using Swaf.BizObj;

namespace Swaf.DataAccess
{
	public class GetCountryStatesDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get { return m_formatter; }
		}

		protected CountryStateFormatter m_formatter = new CountryStateFormatter();

		public GetCountryStatesDataAccess()
		{
		}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;
			SqlDbType paramType;
			IDbDataParameter param;
			object val;
			int retries = 0;
			int tries = 0;

			sqql = "";
			System.Data.SqlClient.SqlCommand cmd = null;

			while (true) // execute will either return or throw an exception
			{
				try
				{
					// The connection is looked up under the resolved name, scoped to the
					// _transaction entry when info has one, otherwise to info itself.
					connItem = App.appData.get(App.resMgr.resolve("DB.$ContactsDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info)) as IConnectionItem;
					if (connItem == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ContactsDBConnection$.");

					// Read on every attempt, so the limit comes from the connection just obtained.
					retries = connItem.retryCount;

					cmd = connItem.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = connItem.ConnectionTrans as System.Data.SqlClient.SqlTransaction;

					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;

					// The SQL text is written back only when the caller already put an _sqql field
					// in info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add("@countryCode", paramType, 0);
					val = info.get("countryCode", "externalTrusted");
					// Business objects and lists are passed as their XML text; a null value
					// becomes DBNull.
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else if (val is IBizObjList)
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					try
					{
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}

					catch (Exception exc1)
					{
						// Network errors release the connection and loop for another attempt; with
						// retryCount 2, attempts one and two continue and the third failure makes
						// tries 3 > 2 and throws, so at most retries + 1 attempts run.
						if (exc1.Message.StartsWith("General network error"))
						{
							connItem.release();
							// Nulled after release so the finally block does not release it a
							// second time.
							connItem = null;
							++tries;
							if (tries > retries)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, exc1);
							else
								continue;
						}
						throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, exc1);
					}
				}

				catch (Exception exc)
				{
					// Any exception leaving the try block, including those raised by the inner
					// handler, is wrapped again here.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, exc);
				}

				finally
				{
					// Runs on every pass, including the continue path, so each attempt disposes
					// its own command.
					if (cmd != null)
						cmd.Dispose();
					if (connItem != null)
						connItem.release();
				}
			}
		}

		/// <summary>
		/// Adds "@" + dbName with the SQL type named by paramTypeStr and the same value conversion
		/// as execute.
		/// </summary>
		protected void addParameter(System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);

			object val = info.get(name, "externalTrusted");
			if (val is IBizObj)
				val = ((IBizObj)val).Xml;
			else if (val is IBizObjList)
				val = ((IBizObjList)val).Xml;
			param.Value = val == null ? DBNull.Value : val;
		}

		protected string createSql(INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj criteria = null;

			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			sb.Append(@"
		SELECT shortName, name FROM CountryStates
		Where 
			countryCode = @countryCode
	");
			// Macros in the SQL text are resolved against the fields of info.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}

		public class CountryStateFormatter : AdoNetFormatter
		{
			private IBizObjList m_list = null;

			protected override NodeInfoDictionary ChildNodes
			{
				get { return m_childNodes; }
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

			protected IBizObjDefinition m_bizObjDefinition = null;

			public CountryStateFormatter()
			{
				m_bizObjType = "{0}";
			}

			public object format(INameAddressSupport info, IDataReader reader)
			{
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int)info.get("_maxRows");


				bool firstTime = false;
				m_list = App.bizObjMgr.createList("CountryState");
				if (m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;

				// maxRows of 0 or less means no limit; with maxRows 5 the loop breaks when i
				// reaches 4, after the fifth row.
				for (int i = 0; reader.Read(); i++)
				{
					if (!firstTime)
					{
						// Column positions are mapped once from the first row's schema, before any
						// row is turned into an object.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						firstTime = true;
					}
					if (!populateBizObj(reader, false, info))
						break;

					if (maxRows > 0 && i >= maxRows - 1)
						break;
				}

				return m_list;
			}

			protected override bool RequiresParentName
			{
				get
				{
					return false;
				}
			}

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// With no mapped columns the row is skipped but reading continues.
				if (m_dataReaderFields.Count == 0) return true;

				IComparable myKey = makeNodeKey(reader);

				// A row starts a new object when there is no previous key, the parent changed, or
				// its shortName differs; rows with the same shortName as the previous one add
				// nothing new.
				bool isNew = LastNodeKey == null || parentKeyChanged || (myKey != null && myKey.CompareTo(LastNodeKey) != 0);

				if (isNew)
				{
					if (myKey != null)
					{
						LastNodeKey = myKey;
						m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				}

				if (m_currentBizObj != null)
				{
					foreach (AdoNetFormatter child in ChildNodes.Values)
						child.populateBizObj(reader, isNew, info);
				}

				if (isNew && m_currentBizObj != null)
					m_list.Add(m_currentBizObj);

				// Marks the freshly loaded object as clean and not new, so loading does not count
				// as an edit.
				if (isNew && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader)
			{
				// The SHORTNAME column is converted with its field's factory type; a DBNull result
				// gives a null key.
				object ret = reader.GetValue(getField("SHORTNAME").ReaderIndex);
				ret = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("SHORTNAME").FieldType.FactoryType, ret);
				if (ret is DBNull) return null;
				return (IComparable)ret;
			}

			protected override string UpperName
			{
				get { return "COUNTRYSTATE"; }
			}

			protected override IBizObjDefinition BizObjType
			{
				get 
				{
					// Resolved lazily when format has not already set it from the list's type.
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("CountryState");
					return m_bizObjDefinition; 
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
				// use this method to massage/convert data that you needed in the SQL but don't want in the BizObj
			}

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				// use this method to create some other default overriden bizObj if needed
				IBizObj ret = null;
				ret = App.bizObjMgr.create("CountryState");
				return ret;
			}
		}
	}
}
