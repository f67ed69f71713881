/*
 * Runs one query for the notification observers of an event and company, and returns them as a
 * list of NotificationObserver business objects. execute gets a connection item, builds the SQL
 * through createSql and binds @eventId and @companyId from the request fields. It then hands the
 * open reader to the nested formatter, which builds the list row by row. If a read fails with a
 * message starting "General network error", the attempt is released and repeated, up to the
 * connection item's retryCount. The formatter keeps its list, current object and last key as
 * instance state, and format resets the list and key on each call.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Swaf;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.DataAccess
{
	public class GetNotificationObserversDataAccess : AdoNetDataAccess
	{
		protected NotificationObserverFormatter m_formatter = new NotificationObserverFormatter();

		protected override AdoNetFormatter Formatter
		{
			get { return m_formatter; }
		}

		public GetNotificationObserversDataAccess()
		{
		}

		public override object execute( INameAddressSupport info , out string sqql , out System.Data.IDbCommand cmdx )
		{
			IConnectionItem connectionItem = null;
			System.Data.IDbDataParameter param;


			object val;
			int retryCount= 0;

			int retry = 0;
			sqql = "";

			SqlCommand cmd = null;

			while( true )
			{
				try{

					// The connection item is looked up under the resolved name, keyed by the
					// request's "_transaction" value when present or by the request itself, so
					// calls sharing a transaction get the same connection.
					connectionItem = (IConnectionItem) App.appData.get(App.resMgr.resolve( "DB.$NotificationDBConnection$" ),
						info.containsField( "_transaction" ) ? info.get( "_transaction" ) : info);

					if( connectionItem == null )
						throw new DataRequestException( "Unable to retrieve IConnectionItem DB.$NotificationDBConnection$." , null );

					// Taken from the connection on each pass. For example, with retryCount 2,
					// retries 1 and 2 loop again, and a third network failure makes retry 3, which
					// exceeds 2 and throws, so there are at most three attempts.
					retryCount = connectionItem.retryCount;

					cmd = connectionItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					// The command joins the connection's current transaction, so the read sees
					// that transaction's uncommitted work.
					cmd.Transaction = (SqlTransaction) connectionItem.ConnectionTrans;

					sqql = createSql( info , cmd );

					cmd.CommandText = sqql;

					// The final SQL is written back only when the caller already put a "_sqql"
					// field in the request.
					if( info.containsField( "_sqql" ) ) info.put("_sqql", sqql);

					System.Data.SqlDbType paramType = (System.Data.SqlDbType) App.factories[ "System.Data.SqlDbType" ].createFromNickName( "VarChar" );
					param = cmd.Parameters.Add("@" + "eventId", paramType, 0 );

					val = info.get( "eventId" , "externalTrusted" );
					if( val is IBizObj ) val = ((IBizObj) val).Xml;
					else if( val is IBizObjList ) val = ((IBizObjList) val).Xml;

					// A missing value is sent as DBNull, so the matching equality in the WHERE
					// clause finds no rows.
					param.Value = (val == null ) ? System.DBNull.Value : val;
					paramType = (System.Data.SqlDbType) App.factories[ "System.Data.SqlDbType" ].createFromNickName( "UniqueIdentifier" );
					param = cmd.Parameters.Add("@" + "companyId", paramType, 0 );
					val = info.get( "companyId", "externalTrusted" );
					if( val is IBizObj ) val = ((IBizObj) val).Xml;
					else if( val is IBizObjList ) val = ((IBizObjList) val).Xml;

					param.Value = (val == null ) ? System.DBNull.Value : val;

					System.Data.IDataReader reader;
					try
					{
						reader = cmd.ExecuteReader();
						try
						{
							// Returning from here still runs both finally blocks, so the reader,
							// the command and the connection item are released after formatting.
							return m_formatter.format( info, reader );
						}
						finally
						{
							reader.Dispose();
						}
					}
					catch( Exception e )
					{
						// swallow and retry on socket read error..
						if( e.Message.StartsWith( "General network error" ) )
						{
							connectionItem.release();
							// Cleared after release so the outer finally does not release the same
							// item a second time before the loop retries.
							connectionItem = null;
							retry++;
							if( retry > retryCount ) throw new DataRequestException( this.GetType().Name, 
								"General network error executing data command" + sqql, e );
							continue;
						}
						throw new DataRequestException( this.GetType().Name, "Error executing data command" + ( sqql ), e );
					}
				}
				catch( Exception e )
				{
					throw new DataRequestException( this.GetType().Name, "Failure setting up parameters for query: " + ( sqql ), e );
				}
				finally
				{
					// Runs on every exit from a pass, including return, continue and throw, so
					// each attempt disposes its own command.
					if( cmd != null ) cmd.Dispose();
					if( connectionItem != null ) connectionItem.release();
				}
			}
		}

		/// <summary>
		/// Binds one named parameter, using the same conversion as execute: business objects and
		/// lists become their Xml, and null becomes DBNull.
		/// </summary>
		protected void addParameter( SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info )
		{
			
				System.Data.SqlDbType paramType = (System.Data.SqlDbType) App.factories[ "System.Data.SqlDbType" ].createFromNickName( paramTypeStr );
				System.Data.IDbDataParameter param = cmd.Parameters.Add( "@" +dbName, paramType );
				object val = info.get( name, "externalTrusted" );
				if( val is IBizObj ) val = ((IBizObj) val).Xml;
				else if( val is IBizObjList ) val = ((IBizObjList) val).Xml;

				param.Value = (val == null ) ? System.DBNull.Value : val;
		}

		protected string createSql( INameAddressSupport info, SqlCommand cmd )
		{
			StringBuilder sqql = new StringBuilder( 512 );
				
			IBizObj c = null;

			if( info.containsField( "criteria" ) ) c = info.get( "criteria" ) as IBizObj;

			sqql.Append(@"
		SELECT
			id, eventId, emailFrom, emailTo, articleId
		FROM
			EventNotifications
		WHERE
			eventId = @eventId and companyId = @companyId;
	" );

			// The text is passed through the resource manager's resolve, with the request fields
			// wrapped as a dictionary, and the resolved string is what the command runs.
			return App.resMgr.resolve( sqql.ToString(), new NameAddressSupportDictionaryWrapper( info ) );
		}
        
		
		// This class creates parents and primary keyed children of a root BizObjList.
		public class NotificationObserverFormatter : AdoNetFormatter
		{
			private IBizObjList m_list = null;

			protected IBizObjDefinition m_bizObjDefinition = null;

			protected override NodeInfoDictionary ChildNodes{ get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
        
			public NotificationObserverFormatter()
			{
				m_bizObjType = "{0}";
			}

			public object format( INameAddressSupport info, System.Data.IDataReader reader )
			{				
				int maxRows = -1;
				// A positive "_maxRows" caps the number of reader rows consumed, and zero or a
				// negative value means no cap. For example, 5 stops the loop after the fifth row.
				if( info.containsField( "_maxRows" ) ) maxRows = (int) info.get( "_maxRows" );
				
				bool firstRow = false;

				m_list = App.bizObjMgr.createList("NotificationObserver");
				LastNodeKey = null;

				// The definition is cached from the first list's object type and reused on later
				// calls.
				if( m_bizObjDefinition == null ) m_bizObjDefinition = m_list.objectType;

				int rows = 0;
					while( reader.Read() )
				{
					if( !firstRow )
					{
						// Columns are mapped from the schema once, on the first row, and the
						// mapping is reused for the rest of the result.
						mapFieldsFromDataReader( reader.GetSchemaTable() );
						firstRow = true;
					}

					if( !populateBizObj( reader, false, info ) ) break;

					rows++;

					// explicit maximum
					if( maxRows > 0 && rows >= maxRows ) break;
				}

				return m_list;
			}

			protected override bool RequiresParentName { get { return false; } }

			public override bool populateBizObj( System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info )
			{
				// "NotificationObserver" object is template, just return.
				if( m_dataReaderFields.Count == 0 ) return true;

				System.IComparable newKey = makeNodeKey( reader );
				// A new object starts when there is no previous key, when the parent key changed,
				// or when a non-null key differs from the last one. For example, IDs 1, 1, 2 give
				// two objects, since the second row matches key 1.
				bool newCurrent = ( LastNodeKey == null || parentKeyChanged ) || ( newKey != null && newKey.CompareTo( LastNodeKey ) != 0 );

				if( newCurrent )
				{
					if( newKey != null )
					{
						LastNodeKey = newKey;

						m_currentBizObj = createBizObj( info, reader );

						processFields( reader );
					}
				}

				//
				// Process children.
				//
				if( m_currentBizObj != null )
					foreach( AdoNetFormatter f in ChildNodes.Values )
						f.populateBizObj( reader, newCurrent, info );

				// Only a newly started object is added, so rows that repeat a key add nothing more
				// to the list.
				if( newCurrent && m_currentBizObj != null ) m_list.Add( m_currentBizObj );

				if( newCurrent && m_currentBizObj != null )
				{
					// The object is marked clean and not new, so values loaded from the database
					// do not count as pending changes.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
		

            
			protected System.IComparable makeNodeKey( System.Data.IDataReader reader )
			{
				// The key comes from the column mapped as "ID" and is converted by the field
				// factory to that field's type, so keys compare by value rather than as raw reader
				// objects.
				object obj = reader.GetValue( getField( "ID" ).ReaderIndex );
				// coerce value to utilize IComparable interface.
				obj = BaseBizObj.BizObjFieldFactory.createFromNickName( getField( "ID" ).FieldType.FactoryType, obj );

				//
				// If the content is DBNull.Value, make the newKey null to
				// prevent all NULL rows from being considered "the same".
				//
				return  ( obj is System.DBNull ) ? null : (System.IComparable) obj;
			}

			protected override string UpperName
			{
				get { return "NOTIFICATIONOBSERVER"; }
			}

			protected override IBizObjDefinition BizObjType
			{
				get
				{
					if( m_bizObjDefinition == null ) m_bizObjDefinition = App.bizObjMgr.getDefinition( "NotificationObserver" );
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj( IBizObj obj, System.Data.IDataReader reader )
			{
			}

			protected IBizObj createBizObj( INameAddressSupport info, System.Data.IDataReader reader )
			{
				IBizObj rval = null;

				rval = App.bizObjMgr.create( "NotificationObserver" );
				return rval;
			}
		}
	}
}
