/*
 * Builds and runs one SQL Server query that lists articles from an object tree, then turns the
 * result rows into a business-object list. execute gets a connection, asks createSql for the
 * statement text, binds four shared parameters and passes the open reader to the nested
 * ArticleFormatter. createSql assembles the column list, joins and WHERE clause from flags in the
 * request, binds any filter and tree-name parameters itself, and picks a temp-table paging query
 * or a plain, optionally TOP-limited query. ArticleFormatter folds consecutive rows that share an
 * article id into one object, and its primaryPictureFormatter child fills that object's
 * primaryPicture sub-object from the same rows.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Data access for article lists. It plugs the ArticleFormatter below into the AdoNetDataAccess
	/// base through the Formatter override.
	/// </summary>
	public class GetArticlesDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get{return m_formatter;}
		}

		/// <summary>
		/// One formatter instance lives as long as this data access object, so its once-only
		/// settings and first-depth value carry over from one execute call to the next.
		/// </summary>
		protected ArticleFormatter m_formatter = new ArticleFormatter();

		#region constructors
		public GetArticlesDataAccess()
		{
			
		}
		#endregion

		#region sql based data access
		/// <summary>
		/// Returns the list built by m_formatter. sqql and cmdx hand back the generated SQL and the
		/// command. The loop runs again only after a "General network error" whose retry count is
		/// still within the connection's retryCount; any other outcome returns or throws.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
		{
			IConnectionItem conItem=null;
			int retryCount=0;
			int retryTimes=0;
			sqql="";
			SqlCommand cmd=null;
			while(true)
			{
				try
				{
					// The connection name is resolved through the resource manager; when the
					// request carries a "_transaction" field, that value is passed to the lookup
					// instead of the request itself.
					conItem=(IConnectionItem)App.appData.@get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction")?info.@get("_transaction"):info);
					if(conItem==null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.",null);
					// The retry limit comes from the connection item. Zero means a network error
					// fails on the first occurrence.
					retryCount=conItem.retryCount;
					cmd=conItem.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
					cmdx=cmd;
					// The timeout is in seconds, as SqlCommand defines it.
					cmd.CommandTimeout=130;
					cmd.Transaction=conItem.ConnectionTrans as System.Data.SqlClient.SqlTransaction;

					// createSql may already add filter and treeName parameters to cmd, so it must
					// run before the fixed parameters below are added.
					sqql=createSql(info, cmd);
					cmd.CommandText=sqql;

					// The generated SQL is written back only when the caller has already put a
					// "_sqql" field in the request.
					if(info.containsField("_sqql"))info.put("_sqql",sqql);

					#region Parameterss
					System.Data.SqlDbType type;
					System.Data.IDbDataParameter parameter;
					object o;

					// All four parameters are bound on every call, even when the SQL does not use
					// them. A missing value becomes DBNull. Size 0 leaves the length to the type.
					type=(System.Data.SqlDbType)
						App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parameter = cmd.Parameters.Add("@parentId",type,0);

					o=info.@get("parentId","externalTrusted");
					// A business object or list given as a value is sent as its XML text, not as
					// the object.
					if(o is IBizObj){o=((IBizObj)o).Xml;}
					else if(o is IBizObjList){o=((IBizObjList)o).Xml;}
					parameter.Value= (o==null? DBNull.Value:o);

					type=(System.Data.SqlDbType)
						App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parameter = cmd.Parameters.Add("@companyId",type,0);

					o=info.@get("companyId","externalTrusted");
					if(o is IBizObj){o=((IBizObj)o).Xml;}
					else if(o is IBizObjList){o=((IBizObjList)o).Xml;}
					parameter.Value= (o==null? DBNull.Value:o);

					type=(System.Data.SqlDbType)
						App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
					parameter = cmd.Parameters.Add("@pageSize",type,0);

					o=info.@get("pageSize","externalTrusted");
					if(o is IBizObj){o=((IBizObj)o).Xml;}
					else if(o is IBizObjList){o=((IBizObjList)o).Xml;}
					parameter.Value= (o==null? DBNull.Value:o);

					type=(System.Data.SqlDbType)
						App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
					parameter = cmd.Parameters.Add("@currentPage",type,0);

					o=info.@get("currentPage","externalTrusted");
					if(o is IBizObj){o=((IBizObj)o).Xml;}
					else if(o is IBizObjList){o=((IBizObjList)o).Xml;}
					parameter.Value= (o==null? DBNull.Value:o);
					#endregion

					// The reader is disposed before the result returns, so format must read
					// everything it needs inside this call.
					try
					{
						using (System.Data.IDataReader reader=cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch(Exception e)
					{
						// A network error releases the connection and nulls it so the finally
						// block does not release it twice. The outer try then ends normally, the
						// command is disposed, and the while loop fetches a fresh connection.
						// Example: with retryCount 2, the third network error throws.
						if(e.Message.StartsWith("General network error"))
						{
							conItem.release();
							conItem = null;
							retryTimes++;
							if(retryTimes>retryCount)
								throw new DataRequestException(this.GetType().Name,"General network error executing data command"+sqql,e);
							//retries
						}
						else
							throw new DataRequestException(this.GetType().Name,"Error executing data command"+sqql,e);
					}
				}
				catch(Exception e)
				{
					// Any exception from setup, SQL building or the inner handler arrives here and
					// is wrapped once more with the SQL text.
					throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: "+ sqql, e);
				}
				finally
				{
					// This runs on every pass, including retries, so each loop iteration starts
					// with a new command.
					if(cmd!=null)cmd.Dispose();
					if(conItem!=null)conItem.release();
				}
			}
		}

		/// <summary>
		/// Binds one request value as "@"+dbName, using the same XML and DBNull conversion as
		/// execute. Unlike execute, it adds the parameter without a size.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			System.Data.SqlDbType type=(System.Data.SqlDbType)
				App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			System.Data.IDbDataParameter parameter = cmd.Parameters.Add("@"+dbName,type);

			object o=info.@get(name,"externalTrusted");
			if(o is IBizObj){o=((IBizObj)o).Xml;}
			else if(o is IBizObjList){o=((IBizObjList)o).Xml;}
			parameter.Value= (o==null? DBNull.Value:o);
		}

		/// <summary>
		/// Accepts one identifier made of word characters, dots and square brackets, with optional
		/// surrounding whitespace. "a.baseTitle" and "[nc].[depth]" pass; anything with a space
		/// inside, a quote or a semicolon fails.
		/// </summary>
		private static bool isSqlName(string s)
		{
			return s!=null && Regex.IsMatch(s,@"^\s*[\w\.\[\]]+\s*$");
		}

		/// <summary>
		/// Accepts only the comparison operators listed, LIKE or NOT LIKE, in any case.
		/// </summary>
		private static bool isSqlOperator(string s)
		{
			return s!=null && Regex.IsMatch(s,@"^\s*(=|<>|!=|<=|>=|<|>|(not\s+)?like)\s*$",RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Accepts a comma list of identifiers, each with an optional ASC or DESC. For example,
		/// "a.baseTitle DESC, nc.depth" passes.
		/// </summary>
		private static bool isOrderByList(string s)
		{
			return s!=null && Regex.IsMatch(s,@"^\s*[\w\.\[\]]+(\s+(asc|desc))?\s*(,\s*[\w\.\[\]]+(\s+(asc|desc))?\s*)*$",RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Returns the full statement text. Filter values and the tree name go into cmd as
		/// parameters, while field names and orderBy text are spliced in only after the regex
		/// checks above. listDetailLevel is cast without a check, so the request must supply it.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder mySql=new StringBuilder(512);

			#region set field variables to search on
			IBizObj listOptions=null;
			if(info.containsField("criteria"))listOptions=info.@get("criteria") as IBizObj;
			DetailLevel listDetail=(DetailLevel)info.@get("listDetailLevel");
			bool isPaging=false;
			// Paging turns on only when isPaging holds an actual bool; a string "true" leaves it
			// off.
			if(info.@get("isPaging") is bool)isPaging=(bool)info.@get("isPaging");
			bool partitionByTree=true;

			// orderBy is the ORDER BY text. selectOrderBy holds the same columns without
			// directions and is used by the numbered-paging SQL.
			string orderBy="nc.keyName";
			StringBuilder selectOrderBy=new StringBuilder(orderBy);
			{
				string orderByKey=(string)info.@get("orderBy");
				// sortOptions are used only when no orderBy key is given. Example: fields title
				// (isAsc false) and depth give "title DESC,depth", and selectOrderBy becomes
				// "title,depth".
				if(Cmn.IsEmpty(orderByKey) && listOptions!=null && ((IBizObjList)listOptions.@get("sortOptions")).numElements!=0)
				{
					StringBuilder tmp=new StringBuilder(512);
					selectOrderBy.Length=0;
					foreach(IBizObj listOption in (IEnumerable)(listOptions.@get("sortOptions") as IBizObjList))
					{
						if(tmp.Length>0){tmp.Append(",");selectOrderBy.Append(",");}
						tmp.Append(listOption.@get("field"));
						selectOrderBy.Append(listOption.@get("field"));
						if(Cmn.IsFalse(listOption.@get("isAsc")))tmp.Append(" DESC");
					}
					orderByKey=tmp.ToString();
				}
				else if(orderByKey!=null && string.Compare("keyname",orderByKey,true)!=0)
				{
					selectOrderBy.Length=0;
					// "lastChildUpdated" is matched case-insensitively. Any other key except
					// "keyname" is used as given.
					if(0==String.Compare("lastChildUpdated",orderByKey,true))
					{
						orderBy="nc.lastChildUpdated ";
						selectOrderBy.Append("nc.lastchildUpdated");
					}
					else
					{
						orderBy=orderByKey;
						selectOrderBy.Append(orderByKey);
					}
				}
				// Every non-empty key, including one built from sortOptions, must pass
				// isOrderByList before it becomes orderBy. A failure throws instead of reaching
				// SQL.
				if(!Cmn.IsEmpty(orderByKey) && !isOrderByList(orderByKey))
					throw new DataRequestException("Invalid orderBy value.",null);
				if(!Cmn.IsEmpty(orderByKey))orderBy=orderByKey;
				string sortDir=info.@get("sortDir")==null?null:info.@get("sortDir").ToString().Trim();
				// sortDir is appended only when it trims to ASC or DESC in any case; any other
				// value is ignored.
				if(0==string.Compare(sortDir,"ASC",true) || 0==string.Compare(sortDir,"DESC",true))orderBy+=" "+sortDir;
			}
			#endregion

			#region fields and table names
			// Each column block ends with a comma so blocks can be added in any combination. The
			// final tree columns close the list without one.
			StringBuilder entireResultSql=new StringBuilder(1024);

			entireResultSql.Append(@"a.id,a.isSystem,");
			// Detail levels add columns cumulatively: above 0 titles, above 1 summary, author and
			// picture columns, above 3 the body.
			if(listDetail>0)
				entireResultSql.Append(@"a.baseTitle,a.uniqueTitle,a.readMoreJump,");
			if((int)listDetail>1)
			{
				// primaryPictureId repeats a.id, so the picture child formatter keys on the
				// article id.
				entireResultSql.Append(@"
				a.summary AS baseSummary, a.keyword, a.publishAuthorName, a.publishDate, nc.dateUpdated AS counts_dateUpdated, nc.dateCreated AS counts_dateCreated, a.metaType AS suggestedDisplayType,
				u.lastName AS counts_author_lastName, u.id AS counts_author_id, u.firstName AS counts_author_firstName, u.userName AS counts_author_userName, 
				u.dateCreated AS counts_author_dateCreated, a.id AS primaryPictureId,
				a.primaryMediaName AS primaryPictureName, a.primaryMediaName AS primaryPictureFileName, a.caption AS primaryPictureCaption, 
			");
				// At this level the flag is tested with Cmn.IsTrue, while the body translations
				// below require a boxed bool true.
				if (Cmn.IsTrue(info.@get("includeTranslations")))
					entireResultSql.Append(@"a.translatedTitles,a.translatedSummaries,a.translationDetails,a.translatedCaptions,");
			}


			if((int)listDetail>3)
			{
				entireResultSql.Append("a.body AS baseBody,");
				if(true.Equals(info.@get("includeTranslations")))
					entireResultSql.Append("a.translatedBodies,");
			}

			#region E-Commerce
			// The e-commerce columns need the inner join to eComProducts added further down, so
			// articles without a product row are dropped.
			if(Cmn.IsTrue(info.@get("includeECom")))
			{
				entireResultSql.Append(@"ec.partId,");

				if((int)listDetail>1)
					entireResultSql.Append(@"ec.avgCostPrice,ec.listPrice,ec.sellPrice,ec.sellPriceDescription,");

				if((int)listDetail>3)
					entireResultSql.Append(@"ec.supplierPartId,ec.supplierId,
					ec.weight AS weightamount,weightUnit,
					ec.width AS [dimensions_width_amount],ec.widthUnit AS [dimensions_width_unit],
					ec.length AS [dimensions_length_amount],ec.lengthUnit AS [dimensions_length_unit],
					ec.depth AS [dimensions_depth_amount],ec.depthUnit AS [dimensions_depth_unit],
					ec.pricingId,");
			}
			#endregion

			#region Contact Detail
			// The contact join refers to alias u, which exists only when listDetail is above 1.
			if(Cmn.IsTrue(info.@get("includeAuthorContactDetail")))
			{
				entireResultSql.Append(@"con.avitarImage AS counts_author_contact_avitarImage, con.location AS counts_author_contact_location,");
			}
			#endregion

			#region Calendar
			// includeCal and includeCalEvt both use alias cal. includeCal wins when both are set,
			// matching the join chain below.
			if(Cmn.IsTrue(info.@get("includeCal")))
				entireResultSql.Append(@"cal.calendarType,");
			else if(Cmn.IsTrue(info.@get("includeCalEvt")))
			{
				entireResultSql.Append("cal.extraContentId AS extraContent_id, cal.startTime,cal.endTime,cal.eventTypeId AS type_id, cal.allDayEvent, cal.maxCapacity, ");
				entireResultSql.Append("calEv.backColor AS type_backColor, calEv.foreColor AS type_forColor, calEv.allowEnrollment AS type_allowEnrollment, calEv.useColorForDateArea AS type_useColorForDateArea, ");
				entireResultSql.Append("calEv.mapImageName AS type_mapImageName, calEv.cacheName AS type_cacheName, ");
				entireResultSql.Append("ea.baseTitle as type_baseTitle, ");

				#region Locations
				if(Cmn.IsTrue(info.@get("includeLocations")))
				{
					entireResultSql.Append("ad.id AS location_id,ad.street1 as location_street1, ");
					entireResultSql.Append("ad.city as location_city,ad.stateProvince as location_stateProvince,ad.zipCode as location_zipCode, ");
					entireResultSql.Append("countries.code as location_country_regionCode,countries.englishName as location_country_englishName, ");
					entireResultSql.Append("ad.latitude as location_latitude,ad.longitude as location_longitude ,at.id as location_type_id, ");
					entireResultSql.Append("at.mapImageName as location_type_mapImageName,at.currentMapImageName as location_type_currentMapImageName, ");
					entireResultSql.Append("at.cacheName as location_type_cacheName,aa.baseTitle as location_type_baseTitle, ");
				}
				#endregion
			}
			#endregion

			#region CalendarEventTypes

			// These columns are also aliased cal. The CalendarEventTypes join is added only when
			// neither includeCal nor includeCalEvt is set.
			if(Cmn.IsTrue(info.@get("includeCalEType")))
			{
				entireResultSql.Append(@"cal.backColor, cal.foreColor, cal.useColorForDateArea, cal.allowEnrollment, cal.calendarId, ");
				entireResultSql.Append(@"cal.mapImageName, cal.cacheName, ");
			}
			#endregion

			#region AddressTypes
			if(Cmn.IsTrue(info.@get("includeAdrType")))
				entireResultSql.Append(@"adr.id, adr.mapImageName, adr.currentMapImageName, adr.cacheName, ");
			#endregion

			// The counts columns pair with the lu join added below under the same flag.
			if(Cmn.IsTrue(info.@get("includeCounts")))
				entireResultSql.Append(@"nc.totalL1 AS counts_totalL1, nc.totalL2 AS counts_totalL2, nc.totalL3 AS counts_totalL3,
				nc.totalL4 AS counts_totalL4, nc.totalViews AS counts_totalViews, nc.lastViewed AS counts_lastViewed,
				nc.lastChildUpdated AS counts_lastChildUpdated, lu.userName AS counts_lastChildUpdatedBy_userName, ");

			entireResultSql.Append(@"t.objectId, t.parentId, t.parentHostId, nc.keyName, nc.depth, nc.rootId, nc.treeName ");

			// Articles, tree nodes and tree counts are always inner-joined, so an article missing
			// a node or count row is never listed.
			StringBuilder tables=new StringBuilder(1024);
			tables.Append(@"Articles AS a 
		JOIN	ObjectTreeNodes AS t ON a.id = t.objectId
		JOIN ObjectTreeCounts as nc on nc.objectId = a.id ");

			// The Users join is a left join, so an article without an author row still appears.
			if((int)listDetail>1)
				tables.Append(@"
				LEFT OUTER JOIN	Users AS u ON u.id = nc.authorId 
			");

			if(Cmn.IsTrue(info.@get("includeCounts")))
				tables.Append(" LEFT OUTER JOIN Users AS lu ON lu.id = nc.lastChildUpdatedByUserId ");

			#region ECommerce Join
			// This join and the calendar and address-type joins have no leading space and rely on
			// the previous fragment ending in a space.
			if(Cmn.IsTrue(info.@get("includeECom")))
				tables.Append(@"JOIN eComProducts AS ec ON ec.id = a.id ");
			#endregion

			#region Contact Detail Join
			if(Cmn.IsTrue(info.@get("includeAuthorContactDetail")))
			{
				tables.Append(" LEFT OUTER JOIN Contacts AS con ON con.id = u.id ");
			}
			#endregion

			#region Calendar Join
			if(Cmn.IsTrue(info.@get("includeCal")))
				tables.Append(@"JOIN Calendars AS cal on cal.id = a.id ");
			else if(Cmn.IsTrue(info.@get("includeCalEvt")))
			{
				tables.Append(@"JOIN CalendarEvents AS cal on cal.id = a.id ");
				tables.Append(@"LEFT OUTER JOIN CalendarEventTypes AS calEv on calEv.id = cal.eventTypeId ");
				tables.Append(@"LEFT OUTER JOIN Articles AS ea on ea.id = cal.eventTypeId ");
				if(Cmn.IsTrue(info.@get("includeLocations")))
				{
					tables.Append(@"LEFT OUTER JOIN Addresses AS ad on cal.locationId = ad.id ");
					tables.Append(@"LEFT OUTER JOIN Countries on countries.code = ad.countryCode ");
					tables.Append(@"LEFT OUTER JOIN AddressTypes AS at on at.id = ad.typeId ");
					tables.Append(@"LEFT OUTER JOIN Articles AS aa on ad.id = aa.id ");
				}
			}
			else if(Cmn.IsTrue(info.@get("includeCalEType")))
				tables.Append(@"JOIN CalendarEventTypes AS cal on cal.id = a.id ");
			#endregion

			#region AddressType Join
			if(Cmn.IsTrue(info.@get("includeAdrType")))
				tables.Append("JOIN AddressTypes as adr on adr.id = a.id ");
			#endregion

			StringBuilder whereClause=new StringBuilder(1024);

			// Tracks whether the parent or root clause wrote something that needs an AND before
			// the next condition.
			bool whereAdded=true;
			bool entireTree=Convert.ToBoolean(info.@get("entireTree"));
			bool includeSelf=Convert.ToBoolean(info.@get("includeSelf"));
			bool parentIdSet=!Cmn.IsEmpty(info.@get("parentId"));
			// With entireTree, the match is on parentHostId, which is every node hosted under the
			// parent. Without it, the match is on parentId, the direct children only. includeSelf
			// adds or excludes the parent's own row.
			if(parentIdSet)
			{
				if(entireTree && includeSelf)whereClause.Append(@"t.parentHostId = @parentId");
				else if(entireTree && !includeSelf)whereClause.Append(@"(t.parentHostId = @parentId AND t.id <> @parentId)");
				else if(!entireTree && includeSelf)whereClause.Append(@"(t.parentId = @parentId OR t.id = @parentId)");
				else if(!entireTree && !includeSelf)whereClause.Append(@"t.parentId = @parentId AND t.id <> @parentId");
			}
			else
			{
				// With no parent and no entireTree, only root nodes are returned; with entireTree
				// nothing restricts the tree here.
				if(!entireTree) whereClause.Append("t.id = nc.rootId");
				else whereAdded=false;
			}	

			// Every later block ends in " AND ", and the tree-name clause or " 1=1 " closes the
			// chain, so the WHERE never ends on a dangling AND.
			if(whereAdded) whereClause.Append(" AND ");

			#region Depth
			// Depth bounds count only as boxed ints. Equal bounds give an exact match, two
			// different bounds give an inclusive range, and a single bound adds no depth filter.
			int startDepth=(info.@get("startDepth") is int)?(int)info.@get("startDepth"):-1;
			int endDepth=(info.@get("endDepth") is int)?(int)info.@get("endDepth"):-1;
			if(startDepth!=-1 && startDepth==endDepth) whereClause.Append("nc.depth = ")
					.Append(startDepth).Append(" AND ");
			else if(startDepth!=-1 && endDepth!=-1)
				whereClause.AppendFormat("nc.depth >= {0} AND nc.depth <= {1} AND ",startDepth,endDepth);
			#endregion

			#region Add ListOptions filter, if needed
			bool filterSet=false;
			string prependChar="";
			string appendChar="";
			string criteria="x";
			int filterIndex=0;
			// Opens a group for the filter options. Each accepted filter appends " AND" or "  OR",
			// both four characters long, so the last joiner can be cut off afterwards.
			if(listOptions!=null && ((IBizObjList)listOptions.@get("filterOptions")).numElements!=0)
			{
				whereClause.Append("(");
				foreach(IBizObj listOption in (IEnumerable)(listOptions.@get("filterOptions") as IBizObjList))
				{
					prependChar=appendChar="";
					criteria=listOption.@get("criteria") as string;
						// Criteria "s" puts % before the value, "e" after it, and "c" on both
						// sides. Example: "c" with value "news" binds "%news%". Any other criteria
						// text is used as the operator itself.
						if(0==string.Compare(criteria,"s",true))
							prependChar="%";
					else if(0==string.Compare(criteria,"e",true))
						appendChar="%";
					else if(0==string.Compare(criteria,"c",true))
						prependChar=appendChar="%";

					// Any added wildcard forces LIKE, overriding the criteria letter.
					if(prependChar.Length>0 || appendChar.Length>0)criteria="like";

					if(listOption.@get("field")!=null && (string)listOption.@get("field")!="")
					{
						// Options with an empty field are skipped, but a non-empty field or
						// operator that fails the checks rejects the whole request.
						if(!isSqlName((string)listOption.@get("field")) || !isSqlOperator(criteria))
							throw new DataRequestException("Invalid filter option.",null);
						filterSet=true;
						string filterParamName="@filterValue"+filterIndex++;
						whereClause.AppendFormat(" {0} {1} {2}",
							listOption.@get("field"),
							criteria,
							filterParamName);
						// Each value gets its own numbered parameter, @filterValue0, @filterValue1
						// and so on, so values never appear in the SQL text.
						cmd.Parameters.AddWithValue(filterParamName, prependChar+listOption.@get("value")+appendChar);
						whereClause.Append(((object)listOptions.@get("filterIsAnd")).Equals(true)?" AND":"  OR");
					}
				}
				// With no accepted filter, only the opening parenthesis is removed, leaving the
				// preceding " AND " to be closed by the tree-name clause.
				if(filterSet)
				{
					whereClause.Remove(whereClause.Length-4,4);
					whereClause.Append(") AND ");
				}
				else
					whereClause.Remove(whereClause.Length-1,1);
			}
			#endregion

			#region ObjectTreeName restriction added here
			// The tree name is bound through addParameter as @treeName.
			if(info.@get("objectTreeName") is string)
			{
				whereClause.Append(" nc.treeName = @treeName ");
				addParameter(cmd,"objectTreeName","treeName","VarChar",info);
			}
			else
				whereClause.Append(" 1=1 ");
			#endregion

			// Unless a whole subtree under a parent was requested, only rows where the node is its
			// own host are kept.
			if(!(parentIdSet && entireTree))
				whereClause.Append(" AND t.objectId = t.parentHostId ");

			#region limit to search company
			// @companyId is bound in execute and is always required. A null companyId binds
			// DBNull, and the equality then matches no rows.
			whereClause.Append(" AND a.companyId = @companyId ");
			#endregion


			#endregion

			// Paged query: numbers every matching row by orderBy into a temp table, indexes
			// rownum, then selects one page. Example: currentPage 3 and pageSize 20 give rows 41
			// through 60.
			if(isPaging && partitionByTree)
			{
				mySql.Append("SELECT ROW_NUMBER() OVER(ORDER BY ");
				mySql.Append(orderBy);
				mySql.Append(") AS rownum,");
				mySql.Append(entireResultSql);
				mySql.Append("\r\nINTO #tmp_tbl_client\r\n");

				//retrieve paged results
				mySql.Append("\r\nFROM\r\n").Append(tables);
				mySql.Append("\r\nWHERE\r\n").Append(whereClause);

				mySql.Append(" CREATE UNIQUE CLUSTERED INDEX idx_uc_rownum ON #tmp_tbl_client(rownum)"
					+" SELECT rownum, ");
				// The second SELECT reads from the temp table, so each column expression is
				// reduced to its output name. Text after " AS " is kept, otherwise text after the
				// first dot. Example: "a.summary AS baseSummary" gives "baseSummary", and "a.id"
				// gives "id".
				string[] allFields=entireResultSql.ToString().Split(',');
				entireResultSql=new StringBuilder(1024);
				foreach(string aFld in allFields)
				{
					int idx=aFld.IndexOf(" AS ");
					if(idx!=-1)
						entireResultSql.Append(aFld.Substring(idx+4));
					else if((idx=aFld.IndexOf('.'))!=-1)
						entireResultSql.Append(aFld.Substring(idx+1));
					else
						entireResultSql.Append(aFld);
					entireResultSql.Append(",");
				}


				// Drops the comma added after the last field.
				string tmpSql=entireResultSql.ToString(0,entireResultSql.Length-1);
				mySql.Append(tmpSql);
				mySql.Append(" FROM #tmp_tbl_client WHERE\nrownum BETWEEN (@currentPage-1)*@pageSize+1 AND @currentPage*@pageSize ");
			}
				//get query for numbered paging only
			else if (isPaging && !partitionByTree)
			{
				mySql.Append("declare @sort varchar(430)\r\n");
				mySql.Append("declare @poss int\r\n");
				mySql.Append("set @poss = (@currentPage -1)*@pageSize +1\r\n");
				mySql.Append("SET rowcount @poss\r\n");
				mySql.Append("select @sort = ");
				mySql.Append(selectOrderBy);
				mySql.Append("\r\nFROM\r\n").Append(tables);
				mySql.Append("\r\nWHERE\r\n").Append(whereClause);
				mySql.Append("\r\nORDER BY ").Append(orderBy).Append(";\r\n");

				//clear filter
				mySql.Append("set rowcount @pageSize\r\n");


				mySql.Append("SELECT ").Append(entireResultSql);
				mySql.Append("\r\nFROM\r\n").Append(tables);
				mySql.Append("\r\nWHERE\r\n").Append(whereClause);

				//retrieve paged results
				mySql.Append(" AND " ).Append(selectOrderBy).Append(" >= @sort");
				mySql.Append("\r\nORDER BY ").Append(orderBy);
			}
			else
			{
				// Unpaged query: a positive maxElements becomes TOP(n). An empty value, zero or a
				// negative number returns every match. A non-numeric value makes int.Parse throw.
				int maxRows=-1;
				if(!Cmn.IsEmpty(info.@get("maxElements")))
					maxRows=int.Parse(info.@get("maxElements").ToString());
				if(maxRows>0)
					mySql.Append("SELECT TOP(").Append(maxRows).Append(") ").Append(entireResultSql);
				else
					mySql.Append("SELECT ").Append(entireResultSql);
				mySql.Append("\r\nFROM\r\n").Append(tables);
				mySql.Append("\r\nWHERE\r\n").Append(whereClause);
				mySql.Append("\r\nORDER BY ").Append(orderBy);
			}
			mySql.Append(";\r\n\t");

			// resolve to filter out any addtional vars embedded
			return App.resMgr.resolve(mySql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		#endregion

		#region innner class to handle populating a bizObjList in a read-once stream - WHEW!

		/// <summary>
		/// Streams reader rows into a business-object list. Consecutive rows with the same ID
		/// produce one object, and registered child formatters see every row so they can fill
		/// sub-objects.
		/// </summary>
		public class ArticleFormatter : AdoNetFormatter
		{
			IBizObjList m_list;

			protected override NodeInfoDictionary ChildNodes
			{
				get{return m_childNodes;}
			}
			protected NodeInfoDictionary m_childNodes=new NodeInfoDictionary();
		
			/// <summary>
			/// These settings are read once per instance, guarded by setup. firstDepth is set by
			/// the first object seen with resetDepth on and is never cleared.
			/// </summary>
			private int firstDepth=-1;
			private bool resetDepth=false;
			private bool stripLeading=true;
			private bool setup=false;

			/// <summary>
			/// The primaryPicture child runs for every row the article formatter sees.
			/// </summary>
			public ArticleFormatter()
			{
				this.m_bizObjType="{0}";

				m_childNodes["primaryPicture"]=new primaryPictureFormatter(this);
			}
			
			protected IBizObjDefinition m_bizObjDefinition=null;

			#region Create the actual BizObjList to be returned
			/// <summary>
			/// The list type comes from BizObjType in the request, defaulting to "Article". The
			/// field mapping is built from the schema of the first row only, so an empty result
			/// returns an empty list without mapping.
			/// </summary>
			public object format(INameAddressSupport info, System.Data.IDataReader reader)
			{
				int maxRows=-1;
				// _maxRows caps the rows read, not the objects built; several rows folded into one
				// object each count.
				if(info.containsField("_maxRows"))maxRows=(int)info.@get("_maxRows");

				bool schemaDone=false;

				m_list=base.App.bizObjMgr.createList(info.@get("BizObjType")!=null?info.@get("BizObjType").ToString():"Article");
				if(m_bizObjDefinition==null)
					m_bizObjDefinition=m_list.objectType;

				int count=0;
				while(reader.Read())
				{ 
					if(!schemaDone)
					{
						mapFieldsFromDataReader(reader.GetSchemaTable());
						schemaDone=true;
					}
					bool keepReading=populateBizObj(reader,false,info);
					if(!keepReading)break;
					count++;
					if(maxRows>0 && count>=maxRows)break;
				}
				return m_list;
			}
			#endregion

			#region Don't depend on a unique name
			protected override bool RequiresParentName
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Rows are grouped by ID. Example: IDs A, A, B create an object on the first row and
			/// on the third, and the second row only feeds the child formatters. A null ID creates
			/// nothing, so a later row is then added to the current object.
			/// </summary>
			public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				if(m_dataReaderFields.Count==0)return true;
				IComparable key=makeNodeKey(reader);
				bool thisIsNew=(LastNodeKey!=null && !parentKeyChanged)?key!=null && key.CompareTo(LastNodeKey)!=0:true;
				if(thisIsNew)
				{
					if(key!=null)
					{
						LastNodeKey=key;
						m_currentBizObj=createBizObj(info, reader);
						processFields(reader);
					}
				}
			
				if(m_currentBizObj!=null)
				{
					foreach(AdoNetFormatter formatter in ChildNodes.Values)
						formatter.populateBizObj(reader, thisIsNew,info);
				}

				if(thisIsNew)
				{
					try
					{
						// stripLeading defaults to true. Only a bool false or a string equal to
						// "False" in any case turns it off. resetDepth needs the string "true",
						// not a bool.
						if(!setup)
						{
							if(info.@get("stripLeading") is bool)
								stripLeading=(bool)info.@get("stripLeading");
							else if(info.@get("stripLeading") is string)
								stripLeading=(0!=string.Compare((string)info.@get("stripLeading"),"False",true))?true:false;

							resetDepth=(info.@get("resetDepth") is string && 0==string.Compare((string)info.@get("resetDepth"),"true",true));

							setup=true;
						}

						// Exceptions in this block are swallowed, so a missing mediaCacheName or
						// title skips the adjustment instead of failing the read.
						if(CurrentBizObj.@get("mediaCacheName").ToString().Length==0)
							CurrentBizObj.put("mediaCacheName", info.@get("defaultCacheName"));

						// Keeps only the text after the first "~!". Example: "01~!Home" becomes
						// "Home".
						if(stripLeading)
						{
							string title=(string)CurrentBizObj.@get("baseTitle");
							int idx=title.IndexOf("~!");
							if(idx!=-1)CurrentBizObj.put("baseTitle",title.Substring(idx+2));
						}
					}
					catch(Exception){}

					try
					{
						// Depths are shifted so the first object becomes 0. Example: 3, 4, 4
						// become 0, 1, 1.
						if(resetDepth)
						{
							if(firstDepth==-1)
								firstDepth=(int)CurrentBizObj.@get("depth");
							CurrentBizObj.put("depth",((int)CurrentBizObj.@get("depth")-firstDepth));
						}
					}
					catch(Exception){}
				}

				// An object is added only on its first row, after the child formatters have run.
				// Its dirty flags are then cleared, so it reads as loaded, not new.
				if(thisIsNew && m_currentBizObj!=null)
					m_list.Add(m_currentBizObj);
				if(thisIsNew && m_currentBizObj!=null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew=false;
				}
				return true;
			}


			/// <summary>
			/// Converts the ID column through the field factory so keys compare by value. A DBNull
			/// ID yields null.
			/// </summary>
			protected IComparable makeNodeKey(System.Data.IDataReader reader)
			{
				return
					reader.GetValue(getField("ID").ReaderIndex) is DBNull
					?null
					:(IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(
					 this.getField("ID").FieldType.FactoryType,
					 reader.GetValue(getField("ID").ReaderIndex));
			}
			#endregion

			#region Customization
			protected override string UpperName
			{
				get
				{
					return "ARTICLE";
				}
			}

			protected override IBizObjDefinition BizObjType
			{
				get
				{
					if(m_bizObjDefinition==null)m_bizObjDefinition=base.App.bizObjMgr.getDefinition("Article");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader)
			{
					
			}

			/// <summary>
			/// Creates the object type named in the request, matching the list type chosen in
			/// format.
			/// </summary>
			protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader)
			{
				IBizObj bizObj = null;
				bizObj = base.App.bizObjMgr.create(info.@get("BizObjType")!=null?info.@get("BizObjType").ToString():"Article");
				return bizObj;
			}
			#endregion

			#region inner class for handling the primary media child object
			/// <summary>
			/// Fills the article's primaryPicture sub-object from the primaryPicture columns of the
			/// article rows, keyed by PRIMARYPICTUREID.
			/// </summary>
			public class primaryPictureFormatter : AdoNetFormatter
			{
				ArticleFormatter m_parent;

				protected override NodeInfoDictionary ChildNodes
				{
					get{return m_childNodes;}
				}
				protected NodeInfoDictionary m_childNodes=new NodeInfoDictionary();

				public primaryPictureFormatter(ArticleFormatter parent)
				{
					this.m_bizObjType="{0}";
					m_parent=parent;
				}

				protected IBizObjDefinition m_bizObjDefinition=null;

				#region Create the actual BizObjList to be returned
				/// <summary>
				/// Standalone reading path that builds one Picture from the first row and returns
				/// it, or null when the reader has no rows.
				/// </summary>
				public object format(INameAddressSupport info, System.Data.IDataReader reader)
				{
					int maxRows=-1;
					if(info.containsField("_maxRows"))maxRows=(int)info.@get("_maxRows");

					bool schemaDone=false;

					int count=0;
					while(reader.Read())
					{ 
						if(!schemaDone)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj=createBizObj(info, reader);
							if(m_bizObjDefinition==null)
								m_bizObjDefinition=m_currentBizObj.type;
							schemaDone=true;
						}
						bool keepReading=populateBizObj(reader,false,info);
						if(!keepReading)break;
						count++;
						if(maxRows>0 && count>=maxRows)break;
					}
					return count>0?m_currentBizObj:null;
				}
				#endregion

				#region Don't depend on a unique name
				protected override bool RequiresParentName
				{
					get
					{
						return true;
					}
				}

				/// <summary>
				/// Creates no object of its own. On a new key it targets the parent's current
				/// primaryPicture sub-object, so the parent must have set CurrentBizObj for the row
				/// first.
				/// </summary>
				public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if(m_dataReaderFields.Count==0)return true;
					IComparable key=makeNodeKey(reader);
					// parentKeyChanged is true whenever the article formatter starts a new
					// article, which forces a fresh picture even if the key repeats.
					bool thisIsNew=(LastNodeKey!=null && !parentKeyChanged)?key!=null && key.CompareTo(LastNodeKey)!=0:true;
					if(thisIsNew)
					{
						if(m_parent!=null)m_currentBizObj=m_parent.CurrentBizObj.@get("primaryPicture") as IBizObj;
						LastNodeKey=key;
						processFields(reader);
					}
			
					if(m_currentBizObj!=null)
					{
						foreach(AdoNetFormatter formatter in ChildNodes.Values)
							formatter.populateBizObj(reader, thisIsNew,info);
					}

					if(thisIsNew && m_currentBizObj!=null)
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew=false;
					}
					return true;
				}


				/// <summary>
				/// Like the article key, but read from the PRIMARYPICTUREID column; DBNull yields
				/// null.
				/// </summary>
				protected IComparable makeNodeKey(System.Data.IDataReader reader)
				{
					return
						reader.GetValue(getField("PRIMARYPICTUREID").ReaderIndex) is DBNull
						?null
						:(IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(
						this.getField("PRIMARYPICTUREID").FieldType.FactoryType,
						reader.GetValue(getField("PRIMARYPICTUREID").ReaderIndex));
				}
				#endregion

				#region Customization
				protected override string UpperName
				{
					get
					{
						return "PRIMARYPICTURE";
					}
				}

				protected override IBizObjDefinition BizObjType
				{
					get
					{
						// The definition is resolved once, on first use, and then cached in
						// m_bizObjDefinition.
						if(m_bizObjDefinition==null)m_bizObjDefinition=base.App.bizObjMgr.getDefinition("Picture");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader)
				{
					
				}

				protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader)
				{
					IBizObj bizObj = null;
					bizObj = base.App.bizObjMgr.create("Picture");
					return bizObj;
				}
				#endregion
			}
			#endregion
		}
		#endregion
	}
}
