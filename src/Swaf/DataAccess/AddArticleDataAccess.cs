/*
 * Inserts one article row through a parameterized SQL INSERT, with a retry loop for network
 * failures. execute gets a pooled connection item, builds the command text through createSql,
 * binds each parameter from the caller's name-address data, and runs the command. Business-object
 * values are bound as their Xml text and nulls as DBNull. A "General network error" releases the
 * connection and starts the loop over until the item's retryCount is used up. Every other failure
 * is wrapped in a DataRequestException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.DataAccess 
{
	/// <summary>
	/// Data-access command whose execute writes a single row to the Articles table, with every
	/// value taken from the supplied INameAddressSupport.
	/// </summary>
	public class AddArticleDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
	{

		public AddArticleDataAccess()
		{
		}


		/// <summary>
		/// Returns the boxed ExecuteNonQuery count, which is the rows affected. The generated SQL
		/// and the command are also handed back through sqql and cmdx, and cmdx refers to a command
		/// that the finally block has already disposed.
		/// </summary>
		override public object execute( INameAddressSupport info, out String sqql, out IDbCommand cmdx )
		{
			IConnectionItem ci = null;
			SqlDbType paramType;
			IDbDataParameter param;
			object pValue;
			// retries is the limit read from the connection item, and retryTimes counts network
			// failures seen so far across iterations of the loop.
			int retries = 0;
			int retryTimes = 0;
			sqql = "";
			SqlCommand localCmd = null;
			while( true )
			{
				try
				{
					// The connection key is resolved through resMgr first. The lookup's second
					// argument is the "_transaction" entry when info has one, and info itself
					// otherwise.
					ci = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), (info.containsField("_transaction"))?info.get("_transaction"):info );
					if( ci == null )
						throw new DataRequestException( "Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null );
					// The limit is read again on every pass, because each pass fetches a fresh
					// connection item.
					retries = ci.retryCount;
					// The cast uses "as", so a non-SqlClient connection leaves localCmd null and
					// the next line throws. The outer catch then reports that as a parameter setup
					// failure.
					cmdx = ( localCmd = ci.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand );
					// SqlCommand.CommandTimeout is in seconds, so the insert gets up to 10
					// seconds.
					localCmd.CommandTimeout = 10;
					// The cast requires ConnectionTrans to be a SqlTransaction or null; any other
					// type throws InvalidCastException.
					localCmd.Transaction = (SqlTransaction) ci.ConnectionTrans;
					sqql = createSql( info, localCmd );
					localCmd.CommandText = sqql;
					// "_sqql" is overwritten only when the caller has already put that key in
					// info, which lets the caller see the generated text.
					if( info.containsField("_sqql") )
						info.put("_sqql", sqql);

					// Each parameter repeats the same pattern as addParameter: map a type nickname
					// to SqlDbType, add "@name", read the value as "externalTrusted", and convert
					// it.
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = localCmd.Parameters.Add( "@id", paramType );
					pValue = info.get("id", "externalTrusted" );
					// A business object or list is stored as its Xml string, so a nested object
					// can fill a Text or varchar column.
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					// A missing or null field becomes DBNull.Value, because ADO.NET does not
					// accept a plain null here.
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = localCmd.Parameters.Add( "@companyId", paramType );
					pValue = info.get("companyId", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@baseTitle", paramType );
					pValue = info.get("baseTitle", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@baseBody", paramType );
					pValue = info.get("baseBody", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@baseSummary", paramType );
					pValue = info.get("baseSummary", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@uniqueTitle", paramType );
					pValue = info.get("uniqueTitle", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@keyword", paramType );
					pValue = info.get("keyword", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@suggestedDisplayType", paramType );
					pValue = info.get("suggestedDisplayType", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@publishAuthorName", paramType );
					pValue = info.get("publishAuthorName", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@readMoreJump", paramType );
					pValue = info.get("readMoreJump", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					// Dotted addresses read a field of the nested primaryPicture object; its name
					// and caption fill the @mediaName and @caption parameters.
					param = localCmd.Parameters.Add( "@mediaName", paramType );
					pValue = info.get("primaryPicture.name", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					param = localCmd.Parameters.Add( "@caption", paramType );
					pValue = info.get("primaryPicture.caption", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@translatedTitles", paramType );
					pValue = info.get("translatedTitles", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@translatedSummaries", paramType );
					pValue = info.get("translatedSummaries", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@translatedBodies", paramType );
					pValue = info.get("translatedBodies", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@translatedCaptions", paramType );
					pValue = info.get("translatedCaptions", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Text");
					param = localCmd.Parameters.Add( "@translationDetails", paramType );
					pValue = info.get("translationDetails", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;
					// The Boolean nickname maps to SqlDbType.Bit, so isSystem should hold a bool
					// or something SqlClient can convert to one.
					paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Boolean");
					param = localCmd.Parameters.Add( "@isSystem", paramType );
					pValue = info.get("isSystem", "externalTrusted" );
					if( pValue is IBizObj )
						pValue = ((IBizObj)pValue).Xml;
					else if( pValue is IBizObjList )
						pValue = ((IBizObjList)pValue).Xml;
					param.Value = (pValue==null)?DBNull.Value:pValue;

					try 
					{
						// The return still runs the finally block, so the command is disposed and
						// the connection released after success.
						return (localCmd.ExecuteNonQuery());
					}
					catch( System.Exception ex  )
					{
						// The match is on message text, so only errors whose message starts with
						// "General network error" are retried. With retryCount 2, the insert runs
						// at most three times.
						if( ex.Message.StartsWith( "General network error" ) ) 
						{
							// The item is released and nulled here so the finally block, which
							// runs on continue, does not release it a second time.
							ci.release();
							ci = null;
							retryTimes ++;
							if( retryTimes > retries )
								throw new DataRequestException( this.GetType().Name, "General network error executing data command" + sqql, ex );
							else
								continue;
						}
						else
						{
							// This DataRequestException, like the one thrown when retries run out,
							// is caught by the outer handler below and wrapped again.
							throw new DataRequestException( this.GetType().Name, "Error executing data command" + sqql, ex );
						}
					}
				}
				catch( System.Exception e  )
				{
					// The outer catch takes any exception from the try, including those thrown by
					// the inner handler, so callers see this message with the real cause nested
					// inside.
					throw new DataRequestException( this.GetType().Name, "Failure setting up parameters for query: " + sqql, e );
				}
				finally
				{
					// The finally runs on return, on throw, and on each continue, so every pass
					// disposes its own command before the next one creates another.
					if( localCmd != null )
						localCmd.Dispose();
					if( ci != null )
						ci.release();
				}
			}
		}


		/// <summary>
		/// Binds one parameter named "@"+dbName. Its value is read from info at name and converted
		/// just as in execute: Xml for business objects, DBNull for null.
		/// </summary>
		protected void addParameter( SqlCommand cmd, String name, String dbName, String paramTypeStr, INameAddressSupport info )
		{
			SqlDbType paramType;
			IDbDataParameter param;
			object pValue;

			paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add( "@" + dbName, paramType );
			pValue = info.get(name, "externalTrusted" );
			if( pValue is IBizObj )
				pValue = ((IBizObj)pValue).Xml;
			else if( pValue is IBizObjList )
				pValue = ((IBizObjList)pValue).Xml;
			param.Value = (pValue==null)?DBNull.Value:pValue;
		}


		/// <summary>
		/// Returns the fixed INSERT text after running it through resMgr.resolve, so the resource
		/// manager can substitute values from info into it.
		/// </summary>
		protected String createSql( INameAddressSupport info, SqlCommand cmd )
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj sqlTemplate = null;

			if( info.containsField("criteria") )
				sqlTemplate = info.get("criteria") as IBizObj;

			// Column and parameter names differ in places: body takes @baseBody, summary takes
			// @baseSummary, primaryMediaName takes @mediaName and metaType takes
			// @suggestedDisplayType. Every placeholder here must match a parameter added in
			// execute.
			sb.Append( @"
		INSERT INTO Articles
			(id,companyId, baseTitle,body,summary, publishAuthorName,
			 uniqueTitle,primaryMediaName,caption,metaType,keyword, isSystem,readMoreJump,
			 translatedTitles,translatedSummaries, translatedBodies, translatedCaptions, translationDetails)
		VALUES
			(@id,@companyId,@baseTitle,@baseBody,@baseSummary,@publishAuthorName,
			 @uniqueTitle,@mediaName,@caption,@suggestedDisplayType,@keyword, @isSystem, @readMoreJump,
			 @translatedTitles,@translatedSummaries, @translatedBodies, @translatedCaptions, @translationDetails)
	");
			// info is wrapped so the resolver can read its fields by name while expanding the
			// text.
			return (App.resMgr.resolve(sb.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper( info )));
		}
	}
}
