namespace Articles
{
	using System;
	using System.Text;
	using System.Data;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using Swaf;
	using Swaf.Container;
	using Swaf.BizObj;
	using Swaf.BGuid;
	using Guid = Swaf.BGuid.Guid;
	using Swaf.BizRule;
	using Swaf.Logging;
	using Alronia;
	using System.IO;
	using System.Web;
	using System.Xml;
	using ICSharpCode.SharpZipLib.Zip;
	using MediaCache;
	/// <summary>
	/// This class contains methods that add articles to an object tree.
	/// </summary>
	public class ArticleAdminBizRules : BaseBizRules
	{
		#region constants

		public static string s_objectTreeName = "Articles";

		#endregion constants

		#region instance and class variables

        private static Regex s_nonAlphaNumeric = new Regex(@"[^a-zA-Z_0-9\\]");
		
		#endregion instance and class variables

		#region member functions

		/// <summary>
		/// this function is used to add a new article.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="paths"></param>
		/// <param name="articleId"></param>
		/// <returns></returns>
		public IBizObj createArticleFromUniqueId( IApplication app, IRuleContext context, string treeName,
			string parentUniqueId, string articleId, string defaultBaseParentUniqueId )
		{
			IBizObj article = null;
			IBizObj tempArticle = null;

			Guid tempId = null;
			string [] paths = new string[0];

			int i = 0;

			// lets find the parent to attach this new article to
			if ( !Cmn.IsEmpty( parentUniqueId ) )
			{
				// The parent path is split on '/' and searched from the deepest segment upward. i
				// stops on the first segment that exists, or at -1 when none exist.
				paths = parentUniqueId.Split( '/' );

				i = paths.Length - 1;
				for ( ; i >= 0; i-- )
				{
					tempId = getArticleId( paths[i], treeName );

					if ( tempId != null )
						break;
				}
			}

			// if this is a new base article, make sure the base id is assigned
			if ( tempId == null && paths.Length <= 1 && !Cmn.IsEmpty( defaultBaseParentUniqueId ) )
			{
				tempId = getArticleId( defaultBaseParentUniqueId, treeName );

				// if no default base parent article exists yet then create one
				if ( tempId == null )
				{
					tempArticle = createArticleFromUniqueTitle( app, defaultBaseParentUniqueId, treeName, null, true );
					tempId = (Guid)tempArticle[ "id" ];
				}
			}

			// loop and add the new articles if there are missing ones in the path
			if ( paths.Length > 1 )
			{
				// Every segment below the deepest existing one is created and saved in order, each
				// one parented to the one before it.
				for( int p = i + 1; p < paths.Length; p++)
				{
					tempArticle = createArticleFromUniqueTitle( app, paths[p], treeName, tempId, true);
					tempId = (Guid)tempArticle[ "id" ];
				}
			}
	
			// The leaf article is only built, not saved. The caller must persist it.
			article = createArticleFromUniqueTitle( app, articleId, treeName, tempId, false);

			return article;
		} // createArticleFromUniqueId

		/// <summary>
		/// This function returns an Guid of the id for the given uniqueTitle and treeName.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="uniqueTitle"></param>
		/// <param name="treeName"></param>
		/// <returns></returns>
		protected Guid getArticleId( string uniqueTitle, string treeName )
		{
			IResults results = App.ruleMgr.execute( "getArticleIdFromUniqueTitle", uniqueTitle, treeName );
			return results.CallResults as Guid;
		}

		/// <summary>The id of the active company's article with the given unique title in the tree (default Articles), or null.</summary>
		public Guid getArticleIdFromUniqueTitle( IApplication app, IRuleContext context, string uniqueTitle, string treeName )
		{
			FlexiMap info = new FlexiMap();
			info.put( "companyId", ActiveCompanyId );
			info.put( "uniqueTitle", uniqueTitle );
			info.put( "treeName", treeName ?? s_objectTreeName );
			IBizObj article = app.appData.get( "DA.Articles.GetArticleIdByUniqueTitle", info ) as IBizObj;
			return article == null ? null : article[ "id" ] as Guid;
		}

		/// <summary>An article of the active company by id, or by unique title when articleId is a string.</summary>
		public IBizObj getArticleDetail( IApplication app, IRuleContext context, object articleId, string treeName,
			bool includeTranslations, DetailLevel details, bool incrementCount, bool stripLeading, string bizObjType )
		{
			FlexiMap info = new FlexiMap();
			info.put( "companyId", ActiveCompanyId );
			info.put( articleId is string ? "uniqueTitle" : "articleId", articleId );
			info.put( "details", details );
			info.put( "includeBody", true );
			info.put( "includeTranslations", includeTranslations );
			info.put( "stripLeading", stripLeading );
			info.put( "BizObjType", bizObjType );
			return app.appData.get( "DA.Articles.GetArticleDetails", info ) as IBizObj;
		}

		/// <summary>An article of the active company as the options ask for (ArticleDetailOptions).</summary>
		public IBizObj getArticleDetailsFromInfo( IApplication app, IRuleContext context, INameAddressSupport options )
		{
			if ( options.get( "companyId" ) == null )
				options.put( "companyId", ActiveCompanyId );
			options.put( "includeBody", true );
			return app.appData.get( "DA.Articles.GetArticleDetails", options ) as IBizObj;
		}

		/// <summary>
		/// The articles the options ask for (ArticleListOptions), in the active company and the Articles tree unless
		/// they name others; a parentId given as a unique title is looked up first.
		/// </summary>
		public IBizObjList getArticles( IApplication app, IRuleContext context, INameAddressSupport options, IBizObj filterSortOptions )
		{
			if ( options.get( "companyId" ) == null )
				options.put( "companyId", ActiveCompanyId );
			if ( options.get( "parentId" ) is string )
				options.put( "parentId", getArticleIdFromUniqueTitle( app, context, (string)options.get( "parentId" ), null ) ?? Guid.Empty );
			// An empty tree name lists the parent's tree.
			if ( "".Equals( options.get( "objectTreeName" ) ) && options.get( "parentId" ) != null )
			{
				IBizObj parent = getArticleDetail( app, context, options.get( "parentId" ), null, false, DetailLevel.idAndTitle, false, false, null );
				options.put( "objectTreeName", parent == null ? null : parent[ "treeName" ] );
			}
			if ( !( options.get( "objectTreeName" ) is string ) )
				options.put( "objectTreeName", s_objectTreeName );
			// A paged list with no page asked for is its first page, of everything.
			if ( Cmn.IsTrue( options.get( "isPaging" ) ) && options.get( "currentPage" ) == null )
			{
				options.put( "currentPage", 1 );
				options.put( "pageSize", int.MaxValue );
			}
			options.put( "criteria", filterSortOptions );
			return app.appData.get( "DA.Articles.GetArticles", options ) as IBizObjList;
		}

		/// <summary>A page of what getArticles lists, for the virtual lists built on it (getProducts).</summary>
		public IBizObjList getChunkOfArticles( IApplication app, IRuleContext context, int pageSize, int currentPage,
			INameAddressSupport options, IBizObj filterSortOptions )
		{
			options.put( "isPaging", true );
			options.put( "pageSize", pageSize );
			options.put( "currentPage", currentPage );
			return getArticles( app, context, options, filterSortOptions );
		}

		/// <summary>How many articles getArticles lists for the options, unpaged.</summary>
		public int getArticleCount( IApplication app, IRuleContext context, INameAddressSupport options, IBizObj filterSortOptions )
		{
			object paging = options.get( "isPaging" );
			options.put( "isPaging", false );
			IBizObjList all = getArticles( app, context, options, filterSortOptions );
			options.put( "isPaging", paging );
			return all == null ? 0 : all.numElements;
		}

		/// <summary>
		/// This function creates a new article.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="context"></param>
		/// <param name="uniqueTitle"></param>
		/// <param name="treeName"></param>
		/// <param name="parentId"></param>
		/// <param name="insertIntoDb"></param>
		/// <returns></returns>
		protected IBizObj createArticleFromUniqueTitle( IApplication app, string uniqueTitle, string treeName, 
			Guid parentId, bool insertIntoDb )
		{
			IBizObj articleBizObj = App.bizObjMgr.create("Article");
			
			articleBizObj.put( "treeName",			treeName );
			// A fresh Guid is assigned, and artId is set to the same value.
			articleBizObj.put( "id",				new Guid() );
			articleBizObj.put( "artId",				articleBizObj[ "id" ] );
			articleBizObj.put( "uniqueTitle",		uniqueTitle );
			articleBizObj.put( "title",				uniqueTitle );
			articleBizObj.put( "parentId",			parentId );

			IResults results = null;
			
			if ( insertIntoDb )
				results = App.ruleMgr.execute( "updateArticle", articleBizObj );
			
			return articleBizObj;
		}

		public void updateArticleTranslation( IApplication app, IRuleContext context, IBizObj article,
			Guid translationId )
		{
			IBizObjList translations = context.RuleGroup.execute( context, "getAllTranslations" ).CallResults as IBizObjList;
			IBizObj translation = translations == null ? null : translations.search( "id", translationId );
			// The stored translations of the other languages are kept: an edit not carrying them reads them first.
			if ( !article.isNew && !article.isFieldSet( "translatedTitles" ) )
			{
				IBizObj stored = getArticleDetail( app, context, article[ "id" ], null, true, DetailLevel.fullDetails, false, false, null );
				foreach ( string f in new string[] { "translatedTitles", "translatedSummaries", "translatedBodies", "translatedCaptions", "translationDetails" } )
					article.put( f, stored[ f ] );
			}
			calcArticleLangTranslation( ref article, translation );
			if ( !article.isNew )
				app.appData.put( "DA.ArticlesAdmin.UpdateArticleTranslation", article );
		}

        public IBizObj canCreateArticle( IApplication app, IRuleContext context )
        {
            return null;
        }

		public void addPrimaryMedia( IApplication app, IRuleContext context, string mediaName, Guid articleId )
		{
			try
			{
				FlexiMap articleMap = new FlexiMap();

				articleMap.put( "articleId", articleId );
				articleMap.put( "primaryMediaName", mediaName );
				articleMap.put( "dateUpdated", DateTime.Now.ToUniversalTime() );

				// pass this new article to be added/updated to the data store.
				app.appData.put( "DA.ArticlesAdmin.SetPrimaryPicture", articleMap ); 
			}
			catch ( Exception )
			{
			}
		}

		public void moveArticlesToNewParent( IApplication app, IRuleContext context, object parentId,
            IBizObjList articles )
		{
			// parentId may be a Guid or a string that parses as one. Any other value is logged and
			// leaves the articles unmoved.
			Guid tempId = parentId as Guid;

			if ( tempId == null )
				tempId = Guid.TryParse( (string)parentId );

			// parent id must be valid before proceeding.
			if ( tempId != null )
			{
				foreach ( IBizObj article in articles )
				{
					IResults results = context.RuleGroup.execute( context, "getArticleDetail",
								article[ "id" ],
								article[ "treeName" ],
								false /* isSearch */,
								DetailLevel.fullDetails /* detailLevel */ ,
								false /* withRelated */,
								false /* onlyRelated */,
								null
								);

					IBizObj articleToMove = results.CallResults as IBizObj;

					if ( articleToMove != null )
					{
						app.Log.println(LoggingLevels.Low, "moveArticlesToNewParent bizrule - Moving article: {0} - {1}", article[ "id" ], article[ "title" ] );

						articleToMove.put( "parentId", tempId );
					
						results = app.ruleMgr.execute( context, "moveBizObjInTree", articleToMove, true );
					}
					else
						app.Log.println(LoggingLevels.Low, "moveArticlesToNewParent bizrule - Invalid article id: {0}", article[ "id" ] );
				}
			}
			else
				app.Log.println(LoggingLevels.Low, "moveArticlesToNewParent bizrule - Invalid parent id: {0}", parentId );
		} // moveArticlesToNewParent

        public string updateArticlePictureFromUrl( IApplication app, IRuleContext context, IBizObj article,
            List<string> imageUrls )
        {
            string mediaItemFriendlyName = null;
            bool downloadSucceeded = false;

            // get the company default cache from the database
            IResults fetchResults = context.RuleGroup.execute(context, "getCompanyDefaultMediaCache");

            IBizObj companyMediaCacheBizObj = fetchResults.CallResults as IBizObj;

            if (companyMediaCacheBizObj != null)
            {
                string url = imageUrls[0];
                // generate the name of the media item that we want to store
                fetchResults = context.RuleGroup.execute(context, "calculateArticleImageNameFromDownload", article, url);
                string tempMediaItemFriendlyName = fetchResults.CallResults as string;

                // get the extension so we know what kind of file we're downloading 
                string extension = url.Substring(url.LastIndexOf('.') + 1);
                int indexOfQueryString = extension.IndexOf('?');

                if (indexOfQueryString != -1)
                    extension = extension.Substring(0, indexOfQueryString);
                mediaItemFriendlyName = String.Format("{0}.{1}", tempMediaItemFriendlyName, extension);

                // save the image from the web server to a local file
                BaseDataScarfBizRules helper = new BaseDataScarfBizRules();
                downloadSucceeded = helper.downloadImageIntoCache(app, null,
                    (string)companyMediaCacheBizObj["id"], url, mediaItemFriendlyName, true);
                if (downloadSucceeded)
                {
                    fetchResults = context.RuleGroup.execute(context, "addPrimaryMedia", mediaItemFriendlyName, article["id"]);
                }
                else
                    mediaItemFriendlyName = null;
            }

            return mediaItemFriendlyName;
        }


        public string calculateArticleImageNameFromDownload(IApplication app, IRuleContext context, IBizObj article,
            string imageUrl)
        {
            // Carriage-return separators in keyName become '\\', and other non-alphanumeric
            // characters are stripped. '_' and '\\' survive.
            string tempMediaItemFriendlyName = article["keyName"].ToString().Replace('\r','\\');

            tempMediaItemFriendlyName = s_nonAlphaNumeric.Replace(tempMediaItemFriendlyName, "");

            return tempMediaItemFriendlyName;
        }

		public void updateArticle( IApplication app, IRuleContext context, IBizObj article )
		{
			bool doingArticleRestore = context["doingArticleRestore"] is bool
				&& (bool)context["doingArticleRestore"];

			if ( article == null )
				throw new ArticlesException( "The article bizobj must not be null" );

			if ( article.isFieldSet( "titleTranslation" ) || article.isFieldSet( "summaryTranslation" )
				|| article.isFieldSet( "bodyTranslation" ) )
			{
				updateArticleTranslation( app, context, article, (Guid)article[ "translationId" ] );

				// Translation-only edits of an existing article stop here. New articles go on to
				// be inserted.
				if ( !article.isNew )
					return;
			}

			// if we don't have all the fields then we need to fetch it first
			// otherwise when we save it we'll lose data fields.
			if ( Cmn.IsFalse( article[ "isFullyPopulated" ] ) && !article.isNew )
			{
				IResults results = context.RuleGroup.execute( context, "getArticleDetail", article[ "id" ], null,
					false, DetailLevel.fullDetails /* detailLevel */ , false /* withRelated */,
					 false /* onlyRelated */, null );

				IBizObj fullArticle = results.CallResults as IBizObj;

				if ( fullArticle != null )
				{
					foreach( IBizObjField field in fullArticle.type.FieldList )
						if ( article.isDirty( field.Name ) )
							fullArticle.put( field.Name, article[ field.Name ] );

					article = fullArticle;
				}
			}

			// Changing the lock needs a privilege level above 3. The lock itself then blocks any
			// rename or reparent while it is set.
			if ( article.isDirty( "reparentEditLocked" )
                && (int)CurrentPrincipal.getPrivilege("AppFunctions.ChangeArticleReparentingLock") <= 3)
					throw new ArticleCantChangeReparentLockException();

			if ( Cmn.IsTrue( article[ "reparentEditLocked" ] )
				&& ( article.isDirty( "uniqueTitle" ) || article.isDirty( "parentId" ) ) )
					throw new ArticleReparentLockedException();

			if ( Cmn.IsEmpty( article[ "treeName" ] ) )
				article.put( "treeName", s_objectTreeName );

			try
			{
				FlexiMap articleMap = new FlexiMap( );

				// if our parent id isn't an object id then we're lookign for a string
                // unique title which we have to now use to verify it is a valid
                // parent id.
				object temp = article[ "parentId" ];

				// A string parentId is resolved as a unique title in the active company. The
				// resolved id is written back to the article.
				if ( temp is string )
				{
					articleMap.put("uniqueTitle", temp);

					articleMap.put("companyId", ActiveCompanyId );
	
                    IBizObj parentPictureObj = app.appData["DA.Articles.GetArticleIdByUniqueTitle", articleMap] as IBizObj;
    				
					if ( parentPictureObj != null )
					{
						temp = parentPictureObj["id"];
						article.put( "parentId", temp );
					}
				}

				// sets the companyId if there is no company Id field set and there ins't one set in the
				// article already.
				if ( !article.isFieldSet( "companyId" ) && article[ "companyId" ] == null ) // current company
					article.put( "companyId", ActiveCompanyId );

				// A restore keeps the backed-up dates and unique title. A normal save stamps
				// dateUpdated, fills a missing dateCreated, and recomputes uniqueTitle from a new or
				// changed title.
				if ( !doingArticleRestore )
				{
					// lets ensure these are set
					article.put( "counts.dateUpdated", DateTime.UtcNow );

					// we need to be sure that the date created is set on articles the first time they're saved.
					// we'll use the date the bizobj was created as a rough estimate.
					if ( ( article.isNew || DateTime.MinValue.CompareTo( article[ "counts.dateCreated" ] ) == 0
						|| article[ "counts.dateCreated" ] == null ) )
						article.put( "counts.dateCreated", DateTime.UtcNow );

					// calculate the uniqueTitle from the title:
					if ( article.isNew || article.isDirty( "title" ) )
					{
						string tempStringUniqueTitle = app.ruleMgr.execute( "calculateUniqueTitleFromTitle", article[ "title" ] ).CallResults as string;

						if ( tempStringUniqueTitle != null )
							article.put( "uniqueTitle", tempStringUniqueTitle);
					}

				}

				// if the parentId is the top level null out the parent id in the bizojb
				// before it's sent to the database
				if ( article[ "parentId" ] != null
					&& ( article[ "parentId" ].Equals( app.appData[ "ArticleParentDropDown-Root.id" ] )
					|| article[ "parentId" ].Equals( Guid.Empty ) ) )
				{
					article.put( "parentId", null );
				}

				// clear the "-" from suggestedDisplayType if that is what is set.
				if ( "-".CompareTo( article[ "suggestedDisplayType" ] ) == 0 )
					article.put( "suggestedDisplayType", "" );

				// pass this new article to be added/updated to the data store.
				app.appData.put( String.Format("DA.ArticlesAdmin.{0}", article.isNew ? "AddArticle"
					: "UpdateArticle" ), article );

				if(doingArticleRestore)
				{
					app.appData.put("DA.ArticlesAdmin.UpdateArticleTranslation", article);
				}

                bool hasReparentingPrivs = ((int)CurrentPrincipal.getPrivilege("AppFunctions.ReparentArticles") > 3);

				// lets update the cache for the unique titles
				if ( !Cmn.IsEmpty( article[ "uniqueTitle" ] ) )
				{
					// This keeps the per-company unique-title cache in step with the new title. It
					// is skipped quietly when no cache exists for the company.
					FlexiMap uniqueTitleCache = app.appData[ "cachedUniqueTitles" ] as FlexiMap;

					if ( uniqueTitleCache != null )
					{
						FlexiMap companyUniqueTitles = uniqueTitleCache[ ActiveCompanyId.ToString() ] as FlexiMap;

						if ( companyUniqueTitles != null )
							companyUniqueTitles[ article[ "uniqueTitle" ].ToString() ] = article[ "id" ];
					}
				}

				// I don't really know why we're doing this date checking. It seems like it should
				// be unnecessary since we do it above.
				if ( (DateTime)article[ "counts.dateCreated" ] == DateTime.MinValue )
					article.put( "counts.dateCreated", DateTime.UtcNow );

				if ( (DateTime)article[ "counts.dateUpdated" ] == DateTime.MinValue )
					article.put( "counts.dateUpdated", DateTime.UtcNow );

				if ( (DateTime)article[ "counts.lastChildUpdated" ] == DateTime.MinValue )
					article.put( "counts.lastChildUpdated", DateTime.UtcNow );

				if ( (DateTime)article[ "counts.lastViewed" ] == DateTime.MinValue )
					article.put( "counts.lastViewed", DateTime.UtcNow );
				
				// and this is the bulk of the work. Where the article is
				// inserted into the object tree.
				context.RuleGroup.execute( context, "updateBizObjTreeNode", article, 
					hasReparentingPrivs, article[ "counts.dateUpdated" ], article[ "counts.author.id" ] );
			}
			catch ( Exception e )
			{
				// Every failure inside is rethrown wrapped, so callers see one exception type.
				throw new ArticlesException( "Error executing updatePictureInfo bizRule", e );
			}
		}

		/// <summary>
		/// This function returns a title less any prefixed numbers and ~! along with an error holding
		/// the prob edit warning.
		/// </summary>
		/// <param name="parent"></param>
		/// <returns></returns>
		public string calculateUniqueTitleFromTitle( IApplication app, IRuleContext context, string title )
		{
			// A leading ordering prefix such as "44~!Home" is removed, leaving "Home".
			Match titlematch = s_titlematcher.Match( title );

			if ( titlematch.Success )
				title = titlematch.Groups[ 1 ].Value;

			// replace all white space with '-'
			string tempStringUniqueTitle =  Regex.Replace( title, @"\s+", "-" );

			// then take out all unwanted characters
			tempStringUniqueTitle = Regex.Replace( tempStringUniqueTitle, @"[^\w|\-]+", "" );

			// starting out we prefer that there are no duplicate unique titles
			// in otherwords, that they are unique as the names implies. However,
			// in the event there is one used already here we will at one in a
			// loop and then if one is still unavailable we'll either let 
			// the save continue.
			if ( !Cmn.IsEmpty( tempStringUniqueTitle ) )
			{
				// build the bizobj/map to travel to the sql
				FlexiMap articleMap = new FlexiMap();

				articleMap[ "companyId" ] = ActiveCompanyId;
				// The query fetches every title starting with the candidate, so the suffix search
				// below runs in memory against that one list.
				articleMap[ "likeTitle" ] = tempStringUniqueTitle + "%";

				IBizObjList detailList = app.appData[ "DA.Articles.GetArticlesFromUniqueTitleStartingWith", articleMap] as IBizObjList;
				
				if ( detailList != null && detailList.numElements > 0 )
				{
					bool found = false;

					if ( detailList.search( "uniqueTitle", tempStringUniqueTitle ) == null )
						found = true;

					if ( !found )
					{
						// this will iterator names like "Article-Title-2, Article-Title-3"
						// etc.
						for ( int i = 2; i < 20; i++ )
						{
							string nextTitle = tempStringUniqueTitle + i;

							if ( detailList.search( "uniqueTitle", nextTitle ) == null )
							{
								found = true;
								tempStringUniqueTitle = nextTitle;
								break;
							}
						}

						// this means that there were now here so we'll null out the value
						// (it will give an problem warning if left generated).
						if ( !found )
							tempStringUniqueTitle = "";
					}
				}
			}
			
			return tempStringUniqueTitle;
		}

		/// <summary>
		/// This rule is responsible for creating a article structure out of medadata
		/// generated from a list of media items.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="context"></param>
		/// <param name="parentObjId">The parentObjId can be a string or a Guid which tells the type of parent id
		/// that is being given to us.</param>
		/// <param name="mediaList"></param>
		public void generateArticleFromMedia( IApplication app, IRuleContext context, object parentObjId, 
			IBizObjList mediaList )
		{
			FlexiMap pictureMap = new FlexiMap();

			// if our parent id isn't an object id then we're lookign for a string
            // unique title which we have to now use to verify it is a valid
            // parent id.
			Guid parentId = parentObjId as Guid;
			string parentIdTemp = parentObjId as string;

			if ( parentId == null )
				parentId = Guid.TryParse( parentIdTemp );

			if ( parentId == null )
			{
                pictureMap.put("uniqueTitle", parentIdTemp);

                pictureMap.put("companyId", ActiveCompanyId);

                pictureMap.put("listDetailLevel", DetailLevel.idOnly);

                pictureMap.put("treeName", s_objectTreeName);

                IBizObj parentBizObj = app.appData["DA.Articles.GetArticleIdByUniqueTitle", pictureMap] as IBizObj;

				if ( parentBizObj != null )
					parentId = parentBizObj[ "id" ] as Guid;
			}

			if ( parentId != null )
			{
				// One Article object is reused for every media item. Only id, title and picture
				// are reset on each pass, so all the articles share the parent and tree.
				IBizObj article = app.bizObjMgr.create( "Article" );

				article.put( "parentId", parentId );
				article.put( "treeName", s_objectTreeName );
				
				// loop through each media item
				foreach( IBizObj pictureMedia in mediaList )
				{
					// now we can second guess the bizobj and change it as we please
					// for this process.
					article.put ("id", new Guid() );
					article.put ("title", pictureMedia[ "name" ] );		
					article.put( "primaryPicture.name", pictureMedia[ "name" ] );

					// pass this new article to be added/updated to the data store.
					IResults results = app.ruleMgr.execute( "updateArticle", article );
				} // foreach
			} // if
		}
		
		/// <summary>
		/// This rule is responsible for creating a article structure out of the
		/// directory structure and files within a media location. 
		/// </summary>
		/// <param name="app"></param>
		/// <param name="context"></param>
		/// <param name="path"></param>
		/// <param name="parentId"></param>
		public void generateArticleFromMediaDirectory( IApplication app, IRuleContext context, string cacheName, 
			object parentId, string path )
		{
			FlexiMap args = new FlexiMap();
			// A null parentId marks the top level, where no folder article is created for the
			// path.
			bool isTopLevel = parentId == null;

			// get the details of the child
			args.put( "parentId" , parentId );
			args.put( "includeSelf", true /* includeSelf */ );
			args.put( "listDetailLevel", DetailLevel.idAndTitlePlus /* detailLevel */ );

			// The three lookups run together in one asynchronous group. Results are read by call
			// order: 0 is articles, 1 is files, 2 is subdirectories.
			IRuleGroup childPicsRuleGroup = app.ruleMgr.executeAsync( "getArticles",
				null /* callback*/, null /* optional data */, new object[] { args, null } );

            childPicsRuleGroup.execute( "getMediaItemsFromDirectory", null, null,
				new object[] { cacheName, MediaCache.ImageListType.filesOnly, path } );

			childPicsRuleGroup.execute( "getMediaLocationDirectories", null, null,
				new object[] { cacheName, true /* onlyOnePath */, path } );

			childPicsRuleGroup.waitForCompletion( false );

			IBizObjList parentPics = childPicsRuleGroup.getCallResults( 0 ) as IBizObjList;
			IBizObjList mediaItems = childPicsRuleGroup.getCallResults( 1 ) as IBizObjList;
			IBizObjList mediaLocs = childPicsRuleGroup.getCallResults( 2 ) as IBizObjList;

			if ( parentPics != null )
			{
				IBizObj parentPicture = parentPics.search( "primaryPicture.name", path );

				IResults results = null;

				if ( parentPicture == null )
				{
					if ( !isTopLevel )
					{
						Guid newId = new Guid();

						parentPicture = parentPics.insertNew();

						// make sure the object is initialized to new data
						parentPicture.put( "id", newId );

						parentPicture.put( "parentId", parentId );

						parentPicture.put( "title", path );		

						parentPicture.put( "uniqueTitle", path );		

						parentPicture.put( "primaryPicture.name", path );		

						parentPicture.put( "parentId", parentId );

						parentPicture.put( "treeName", s_objectTreeName );

						results = app.ruleMgr.execute( "updateArticle", parentPicture );

						parentId = newId;
					}
				}
				else
					parentId = parentPicture[ "id" ];

				if ( mediaItems != null )
				{
					string friendlyName = "";

					foreach( IBizObj bizObj in mediaItems )
					{
						friendlyName = bizObj[ "name" ].ToString();

						// Files that already have an article with the same picture name are
						// skipped, so rerunning the rule does not add duplicates.
						if ( parentPics.search( "primaryPicture.name", friendlyName ) == null )
						{
							IBizObj articleObj = App.bizObjMgr.create("Article");

							articleObj.put("id", new Guid() );

							articleObj.put( "title", bizObj[ "name" ] );

							articleObj.put( "uniqueTitle", bizObj[ "name" ] );

							articleObj.put( "primaryPicture.name", bizObj[ "name" ] );

							articleObj.put("parentId", parentId );

							articleObj.put( "treeName", s_objectTreeName );

							results = app.ruleMgr.execute( "updateArticle", articleObj );

							if ( results.ExceptionInfo != null )
								throw new ArticlesException( String.Format( "error adding article {0}",
									articleObj.Xml ), results.ExceptionInfo );
						}
					}

					if ( mediaLocs.numElements > 0 )
					{
						IBizObjList childDirs = mediaLocs[ 0 ][ "childDirs" ] as IBizObjList;

						// Each subdirectory is handed to "generateArticleFromImages" with the path
						// joined by '/', and the current folder article becomes its parent.
						foreach( IBizObj bizObj in childDirs )
							context.RuleGroup.execute( "generateArticleFromImages", null, null,
								new object[] { cacheName, parentId, 
								String.Format( "{0}/{1}", path, bizObj[ "name" ] ) } );
					}
				}
			}
		}

		public void undeleteArticle( IApplication app, IRuleContext context, Guid articleId )
		{
			IResults results = context.RuleGroup.execute( context, "getArticleDetail", articleId,
				null,
				false /* isSearch */,
				DetailLevel.basicDetails /* detailLevel */ ,
				false /* withRelated */,
				false /* onlyRelated */,
				null
				);

			IBizObj article = results.CallResults as IBizObj;

			if ( article != null )
			{
                string currentTreeName = ( string )article[ "treeName" ];

                // Only articles whose tree name starts with "Deleted" are restored. For any other
                // article, this does nothing.
                if ( currentTreeName.StartsWith( "Deleted" ) )
                {
                    string newTreeName = currentTreeName.Substring( "Deleted".Length );

                    // why are we going through this?
                    FlexiMap articleMap = new FlexiMap();

                    articleMap[ "id" ] = articleId;

                    articleMap[ "deletedTreeName" ] = "Deleted" + newTreeName;

                    articleMap[ "dateUpdated" ] = DateTime.UtcNow;

                    int updateCount = ( int )app.appData[ "DA.Articles.UpdateArticlesRemoveDeleteFromTreeName", articleMap ];

                    context.RuleGroup.execute( context, "incrementParentNodeCounts",
                        article[ "id" ],
                        article[ "counts.lastChildUpdated" ],
                        article[ "counts.lastChildUpdatedBy.id" ]
                    );
                }
			}
		}

		/// <summary>
		/// This bizrule is responsible for deleting the pictures under the given parent
		/// whether it be a list of picturea or directories containing more pictures.<br />
		/// 
		/// If the article being deleted is already in a deleted tree, the the pictures
		/// leaf node are removed entirely from the database. If the article is being deleted
		/// for the first time it is moved to a deleted tree and set invisible. It can be recovered
		/// easily still by undeleting the article.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="articleId"></param>
		public void deleteArticle( IApplication app, IRuleContext context, Guid articleId )
		{
			try 
			{
				// get the details of the child
				IResults results = context.RuleGroup.execute( context, "getArticleDetail",
					articleId,
					null,
					false /* isSearch*/,
					DetailLevel.basicDetails /* detailLevel*/, 
					false , /* withRelated */
					false /* onlyRelated */,
					null
					);

				IBizObj bizObj = results.CallResults as IBizObj;

				if ( bizObj != null )
				{
					string currentTreeName = ( string )bizObj[ "treeName" ];

					// if the tree is deleted then remove it completely
					if ( currentTreeName.StartsWith( "Deleted" ) )
					{
						// we have to pass the id to the node remover to successfully remove the 
						// nodes.
						FlexiMap deleteMap = new FlexiMap();

						deleteMap.put("id", articleId);
						app.appData.put( "DA.ArticlesAdmin.DeleteArticleDeeply", deleteMap );

						results = app.ruleMgr.execute( context, "removeBizObjFromTree", articleId, true, false );

						if ( results.ExceptionInfo != null )
							throw results.ExceptionInfo;
					}
					else
					{
						// mark the article as deleted, in the database
						// this basically moves it out of the regular listing.
						// the purging of the actual files is reserved for later processes.
						FlexiMap articleMap = new FlexiMap();

						articleMap[ "id" ] = articleId;

						articleMap["dateUpdated"] = DateTime.UtcNow;

						int updateCount = ( int )app.appData[ "DA.Articles.UpdateArticlesAddDeleteToTreeName", articleMap ];

						// finally decrement all our parent counts.
						results = context.RuleGroup.execute( context, "decrecrementParentNodeCounts", articleId );
					}
				}
			}
			catch ( Exception e ) 
			{
				throw new ArticlesException( "Error executing deleteArticle bizRule.", e );
			}
		}

		public void deleteArticles( IApplication app, IRuleContext context, IBizObjList articles )
		{
			if ( articles == null )
				throw new ArticlesException( "The pictures bizobjlist must not be null" );

			try 
			{
				// loop through each pictures objects hosted in the pictures array
				foreach ( IBizObj bizObj in articles )
					app.ruleMgr.execute( "deleteArticle", bizObj[ "id" ] );
			}
			catch ( Exception e ) 
			{
				throw new ArticlesException( "Error executing deleteArticles bizRule.", e );
			}
		}

		public void backupCompanyArticles( IApplication app, IRuleContext context, string treeName, BackupArticleTypes articleTypes,
			DateTime backupSince, IBizObjList companies, ZipOutputStream zOut )
		{
			try 
			{
			    Dictionary<string, int> nodeNames = new Dictionary<string,int>();

			    Debug.Assert( zOut != null );

			    // cmpOnly excludes system articles, sysOnly excludes company ones, and all or none
			    // includes both.
			    bool includeSystem = ( articleTypes != BackupArticleTypes.cmpOnly );
			    bool includeCmp = ( articleTypes != BackupArticleTypes.sysOnly );
			    bool usingBackupSince = ( backupSince != DateTime.MinValue );

			    if( treeName == null )
			        treeName = "Articles";
			    bool deletedTree = treeName.StartsWith( "Deleted" );
			    foreach( IBizObj obj  in  companies )
			    {
			        ArticleListOptions options = new ArticleListOptions();
			        options.CompanyId = obj[ "id" ] as Guid;
			        options.ObjectTreeName = treeName;
			        options.Details = DetailLevel.fullDetails;
			        options.StripLeading = false;
			        options.IncludeTranslations = true;
					options.DefaultMediaCacheName = (string)obj[ "settings.defaultMediaCache" ];
			        options.IncludeSelf = true;
			        options.EntireTree = true;

			        // Deleted trees and incremental backups are written as one entry per company
			        // and tree. The incremental filter is applied server-side on nc.dateUpdated.
			        if( deletedTree || usingBackupSince )
			        {
			            // do the backup in one fell swoop
			            IBizObj filterSortOptions = null;

			            if( usingBackupSince )
			            {
			                filterSortOptions = app.bizObjMgr.create( "FilterSortOptions" );
			                IBizObjList filterOptionsList = (IBizObjList )filterSortOptions[ "filterOptions" ];
			                IBizObj filterOptions = filterOptionsList.insertNew();
			                filterOptions[ "field" ] = "nc.dateUpdated";
			                filterOptions[ "criteria" ] = ">";
			                filterOptions[ "value" ] = backupSince;
			            }

			            IResults results = app.ruleMgr.execute( "getArticles", options, filterSortOptions );
			            IBizObjList list = results.CallResults as IBizObjList;

			            if( list != null && list.numElements > 0 )
			            {
			                ZipEntry tempEntry = new ZipEntry( 
			                    String.Format( "data{0}{1}{0}Articles{0}{2}.xml", Path.DirectorySeparatorChar, obj[ "shortName" ], treeName ) ); 
			                zOut.PutNextEntry( tempEntry );

			                // The caller must already have placed a TextWriter over zOut in the
			                // context under "zipWriter". Without it, nothing reaches the entry
			                // just opened.
			                TextWriter tw = (TextWriter )context[ "zipWriter" ];

			                list.getXml( "setOnly", tw );
			                tw.Flush();
			            }
			        }
			        else
			        {
			            // do the backup one article at a time
			            options.EntireTree = false;
			            options.Details = DetailLevel.idOnly;

			            IResults listResults = app.ruleMgr.execute( "getArticles", options, null );
			            IBizObjList tempList = listResults.CallResults as IBizObjList;

			            if ( tempList != null )
			            {
			                foreach ( IBizObj articleObj in tempList )
			                {
			                    options.Details = DetailLevel.fullDetails;
			                    options.ParentId = articleObj[ "id" ];
			                    options.EntireTree = true;

			                    listResults = app.ruleMgr.execute( "getArticles", options, null );
			                    IBizObjList list = listResults.CallResults as IBizObjList;

			                    IBizObjList templist = app.bizObjMgr.createList( "Article" );

			                    if ( list != null )
			                    {
			                        foreach ( IBizObj bizObj in list )
			                        {
			                            // Without a since-date every node is kept. With one, only
			                            // nodes whose dateUpdated is later than it are kept, and a
			                            // null date is skipped.
			                            if( ! usingBackupSince || bizObj[ "counts.dateUpdated" ] != null && 
			                                ( DateTime )bizObj[ "counts.dateUpdated" ] > backupSince )
			                                templist.Add( bizObj );
			                        }

			                        if ( templist.numElements > 0 )
			                        {
			                            // The entry name is the subtree root's id and title. A
			                            // repeated name gets a count suffix, so the first "X"
			                            // stays "X" and the second becomes "X-2". This keeps zip
			                            // entry names distinct.
			                            string nodeName = String.Format( "{0}-{1}",
			                                templist[ 0 ][ "id" ], templist[ 0 ][ "title" ] );

			                            int numNodesTemp = 0;

			                            nodeNames.TryGetValue( nodeName, out numNodesTemp );
			                            nodeNames[ nodeName ] = numNodesTemp += 1;

			                            if( numNodesTemp > 1 )
			                                nodeName += "-" + numNodesTemp;

			                            ZipEntry tempEntry = new ZipEntry( 
			                                String.Format( "data{0}{1}{0}Articles{0}{2}.xml", 
			                                    Path.DirectorySeparatorChar, obj[ "shortName" ], nodeName ) ); 
			                            zOut.PutNextEntry( tempEntry );

			                            TextWriter tw = (TextWriter )context[ "zipWriter" ];
			                            tw.Write( templist.getXml( "setOnly" ).ToString() );
			                            tw.Flush();

			                        }
			                    }
			                }
			            }
			        }
			    }
			}
			catch ( Exception e ) 
			{
				throw new ArticlesException( "error executing createTemplateDataBackup.", e );
			}
		}

		
		public void postExtendArticleexecuteCompanyBackup( IApplication app, IRuleContext context, object returnValue,
			object[] inputParams )
		{
			try 
			{
				// get options passed to us
				INameAddressSupport setOptions = inputParams[ 2 ] as INameAddressSupport;
				ZipOutputStream zOut = inputParams[ 3 ] as ZipOutputStream;

				BackupArticleTypes articleTypes = BackupArticleTypes.all;
				bool fullCompanyBackup = (bool)setOptions.get( "fullCompanyBackup" );
				string backupLevel = ( string )setOptions.get( "articleLevel" );

				// nothing to do
				if( ! fullCompanyBackup && String.Compare( 
				    backupLevel, "none", true ) == 0 )
					return;

				if ( !Cmn.IsEmpty ( backupLevel ) )
					articleTypes = (BackupArticleTypes)Enum.Parse( typeof(BackupArticleTypes),
						backupLevel );

				bool useBackupSince = setOptions.get( "backupSince" ) != null ;

				DateTime backupSince = DateTime.MinValue;
					
				if ( useBackupSince )
					backupSince = (DateTime)setOptions.get( "backupSince" );

				IResults results = app.ruleMgr.execute( context, "backupCompanyArticles", "Articles",
					articleTypes, backupSince, setOptions.get( "backupCompanies" ) as IBizObjList, zOut );
				
				// do the deleted article setups
				results = app.ruleMgr.execute( context, "backupCompanyArticles", "DeletedArticles",
					articleTypes, backupSince, setOptions.get( "backupCompanies" ) as IBizObjList, zOut );
			}
			catch ( Exception e ) 
			{
				throw new ArticlesException( "error executing postExtendProductCreateDeployment.", e );
			}			
		}

		public void postExtendArticleexecuteCompanyRestore( IApplication app, IRuleContext context, object returnValue, 
			object[] inputParams )
		{
			INameAddressSupport restoreOptions = inputParams[ 2 ] as INameAddressSupport;
			bool fullCompanyBackup = Cmn.IsTrue( restoreOptions.get( "fullCompanyBackup" ) );
			string backupLevel = ( string )restoreOptions.get( "articleLevel" );

			if( ! fullCompanyBackup && String.Compare 
			( backupLevel , "none", true ) == 0 )
				return;

			ZipFile zipFile = inputParams[ 3 ] as ZipFile;
			
			// assign all orphaned products
			IResults results = app.ruleMgr.execute( context, "restoreCompanyArticles", restoreOptions, zipFile );

			if ( results.ExceptionInfo != null )
				throw results.ExceptionInfo;
		}

		/// <summary>
		/// Data product needs to look up the company data object when deleting a company so it can find all
		/// orphaned product data to assign and delete objects and production cache. This function positions
		/// that look up opportunity as an <i>after</i> extension.
		/// </summary>
		/// <param name="app">The Scarf application object.</param>
		/// <param name="context">Rule context object.</param>
		/// <param name="returnValue">Value to return.</param>
		/// <param name="inputParams">An array of function parameters.</param>
		public void postExtendArticleDeleteCompany( IApplication app, IRuleContext context, object returnValue,
			object[] inputParams)
		{
			app.appData.put( "DA.Articles.DeleteAllCompanyArticleData", context );
		}

		/// <summary>
		/// The article is looked up by id first and then by unique title. Only when both fail and
		/// doGeneralFind is set does it fall back to a looser lookup by any id field.
		/// </summary>
		public IBizObj findArticle( IApplication app, IRuleContext context, Guid companyId, Guid articleId, 
            string uniqueTitle, string keyName, string treeName, bool doGeneralFind )
		{
			FlexiMap searchMap = new FlexiMap();

			searchMap.put( "companyId", companyId );
			searchMap.put( "articleId", articleId );
			
			if ( !Cmn.IsEmpty( uniqueTitle ) )
				searchMap.put( "uniqueTitle", uniqueTitle );

			searchMap.put( "keyName", keyName );
			searchMap.put( "treeName", treeName );

			searchMap.put( "details", DetailLevel.idAndTitle );

			IBizObj tempArticle = app.appData[ "DA.Articles.GetArticleDetails", searchMap] as IBizObj; 

			if ( tempArticle == null )
			{
				tempArticle = app.appData[ "DA.Articles.GetArticleIdByUniqueTitle", searchMap ] as IBizObj;

				if ( tempArticle != null )
				{
					searchMap[ "articleId" ] = tempArticle[ "id" ];
					tempArticle = app.appData[ "DA.Articles.GetArticleDetails", searchMap] as IBizObj; 
				}
				else if ( doGeneralFind )
					tempArticle = app.appData[ "DA.Articles.FindArticleIdByOneOfId", searchMap] as IBizObj; 
			}
			
			return tempArticle;
		}
			
		/// <summary>
		/// Since data product owns the logic for deleting legacy data records  that are keyed
		/// to a company id, data product is responsible for cleaning up after companies when they
		/// are deleted.
		/// </summary>
		/// <param name="app">The Scarf application object.</param>
		/// <param name="context">Rule context object.</param>
		/// <param name="companyId">Company id to delete.</param>
		public void deleteAllCompanyArticles( IApplication app, IRuleContext context, Guid companyId )
		{
		}

		public void restoreCompanyArticles( IApplication app, IRuleContext context, IBizObj bkInfo,
			ZipFile zipFile )
		{
			IBizObjList restoreCompanies = (IBizObjList)bkInfo[ "restoreCompanies" ];
			IBizObjList backupCompanies = (IBizObjList)bkInfo[ "backupCompanies" ];

			// The active company is switched per restored company, and the finally block always
			// puts the original back, even when a restore throws.
			Guid oldCompanyId = ActiveCompanyId;

			try
			{
				for ( int i = 0; i < restoreCompanies.numElements; i++ )
				{
					IBizObj restoreCompany = restoreCompanies[ i ];
					// A single backup company is restored into every target company. Otherwise
					// backup and restore lists are paired by index, and the backup list must be at
					// least as long.
					IBizObj backupCompany = backupCompanies.numElements == 1 ? backupCompanies[ 0 ] : backupCompanies[ i ];
					bool companyIdsMatch = String.Compare( (string)backupCompany[ "shortName" ],
						(string)restoreCompany[ "shortName" ] ) == 0;

					ActiveCompanyId = restoreCompany[ "id" ] as Guid;

					bool deleteExistingArticles = (bool)bkInfo[ "deleteExistingArticles" ];

					try
					{
						Dictionary<Guid, Guid> idMap = context[ "IdMap" + restoreCompany[ "shortName" ] ] as Dictionary<Guid,Guid>;

						if ( idMap == null )
							context[ "IdMap" + restoreCompany[ "shortName" ] ] = idMap = 
								new Dictionary<Guid, Guid>();

						// hand off balling of FS restore with zip  file
						string wwwRootPath = bkInfo[ "filePath" ].ToString();
						string startString = String.Format( "data{0}{1}{0}Articles{0}",
							Path.DirectorySeparatorChar, backupCompany[ "shortName" ] );
						 
						foreach( ZipEntry ze in zipFile )
						{
							// Zip names use '/'; they are normalised to the separator startString was built with.
							string wName = ze.Name.Replace( '/', Path.DirectorySeparatorChar );

							if( ze.IsFile && wName.StartsWith( startString ) )
							{
								string xml = null;

								using( StreamReader sr = new StreamReader( zipFile.GetInputStream( ze ) ) )
								{
									xml = sr.ReadToEnd();
								}
								
								IBizObjList tempList = app.bizObjMgr.createList( SourceType.XmlSource, xml, "Article", null );
								int iCount = 0;
								foreach ( IBizObj bizObj in tempList )
								{
									Guid oldParentId = (Guid)bizObj[ "parentId" ];
									Guid oldId = (Guid)bizObj[ "id" ];

									++iCount;

									// see if the article with this unique main id  exists.
									// if the article is still there just in another tree
									// we want to move it in phone with updating it.
									IResults tempResults = context.RuleGroup.execute( context, "findArticle",
										restoreCompany[ "id" ], oldId, bizObj[ "uniqueTitle" ],
										bizObj[ "keyName" ], bizObj[ "treeName" ], !companyIdsMatch	);

									IBizObj fullArticle = tempResults.CallResults as IBizObj;
									IBizObj bestMatch = null;

									// note whether this article was created before the backup time.
									bool createdBeforeBackupSince = false;

									if ( bkInfo[ "backupSince" ] != null && bizObj[ "counts.dateCreated" ] != null )
									{
										DateTime dt = (DateTime)bkInfo[ "backupSince" ];

										if ( (DateTime)bizObj[ "counts.dateCreated" ] < dt )
											createdBeforeBackupSince = true;
									}

									// use a keyName to find a potiental match or one that is better than the 
									// the one we had
									string tempUniqueTitle = (string)bizObj[ "keyName" ];

									// An article whose parent was the drop-down root (or none) is pointed at
									// itself here. Only the mapped id is then used as the parent
									// below.
									if ( oldParentId == null || oldParentId.CompareTo( app.appData[ "ArticleParentDropDown-Root.id" ] ) == 0 )
									{
										oldParentId = oldId;
										bizObj.put( "parentId", oldParentId );
									}
									else if ( idMap.ContainsKey( oldParentId ) )
										oldParentId = idMap[ oldParentId ];

									// Walks the carriage-return separated keyName from its deepest
									// segment upward, trimming one segment per pass, until some
									// ancestor is found under the remapped parent. A keyName with
									// no '\r' skips the loop and leaves bestMatch null.
									while ( ( tempUniqueTitle.LastIndexOf('\r') != -1 ) && bestMatch == null )
									{
										int killIndex = tempUniqueTitle.LastIndexOf('\r' );

										tempUniqueTitle = tempUniqueTitle.Substring( 0, killIndex );

										bestMatch = context.RuleGroup.execute( context, "findArticle",
											restoreCompany[ "id" ], 
											oldParentId, null, tempUniqueTitle,
											bizObj[ "treeName" ], true	).CallResults as IBizObj;
									}

									if ( bestMatch != null && fullArticle == null )
									{
										fullArticle = context.RuleGroup.execute( context, "findArticle",
											restoreCompany[ "id" ], oldId,
											bizObj[ "uniqueTitle" ],
											tempUniqueTitle + "\r" + bizObj[ "name" ],
											bizObj[ "treeName" ], !companyIdsMatch	).CallResults as IBizObj;
									}

									// All fields are marked dirty so updateArticle writes the
									// whole restored record. The two checks below then clear
									// parentId and title again when they already equal the stored
									// article.
									bizObj.setAllFieldsDirty();

									Guid newParentId = null;

									if ( bestMatch != null )
										newParentId = (Guid)bestMatch[ "id" ];

									if ( !idMap.ContainsKey( oldId ) )
										idMap.Add( oldId, fullArticle == null ? ( !companyIdsMatch ? new Guid() : oldId ) : (Guid)fullArticle[ "id" ] );

									// Records that the backed-up parent id now resolves to the
									// found ancestor, so later entries in the same company reuse
									// it. The map is kept in the context per shortName, so it
									// survives across zip entries.
									if ( newParentId != null && newParentId != oldId &&	!idMap.ContainsKey( (Guid)bizObj[ "parentId" ] ) )
										idMap.Add( bizObj[ "parentId" ] as Guid, newParentId );

									// Every id was put in idMap just above, so this lookup cannot
									// miss. A company restored under a different shortName gets a
									// fresh Guid, and a matching shortName keeps the backed-up id.
									bizObj[ "id" ] = idMap[ bizObj[ "id" ] as Guid ];
									bizObj[ "parentId" ] = newParentId;	

									bizObj[ "companyId" ] = restoreCompany[ "id" ];
									bizObj.isNew = fullArticle == null;

									// if the articles are identical in parent include the field in the sql
									// because it doesn't need to be here.
									if ( fullArticle != null && newParentId != null && 
										((IComparable)newParentId).CompareTo( fullArticle[ "parentId" ] ) == 0 )
											bizObj.setDirtyFlag( "parentId", false );

                                    if (fullArticle != null && ((IComparable)bizObj["title"]).CompareTo(fullArticle["title"]) == 0)
                                        bizObj.setDirtyFlag("title", false);

									// These flags make updateArticle keep the restored dates and
									// unique title instead of recalculating them, and write the
									// translation fields as well.
									context.put( "doingArticleRestore", true );
									context.put( "delayTranslations", true );

									context.RuleGroup.execute( context, "updateArticle", bizObj );
								}
							}
						}
					}
					catch ( Exception e ) 
					{
						throw new ArticlesException( "error executing restoreBackUpOnArticles", e );
					}
				}
			}
			finally
			{
				ActiveCompanyId = oldCompanyId;
			}
		}

        //restoreTemplateOptions
		public object getArticleBackupRestoreTemplate( IApplication app, IRuleContext context, 
			object resultValue, object[] inputParams )
		{
			string template = "Articles.Gui.AspNet.BaseDeploymentOptions";

			// The template name is added to any earlier extension's result as a comma-separated
			// list. An empty earlier result gives just this template.
			if ( resultValue != null )
				return resultValue.ToString().Length == 0 ? template : 
					new StringBuilder( 50 ).Append( resultValue.ToString() ).Append( "," ).Append( 
					template  ).ToString();
			else
				return template;
		}

		protected void calcArticleLangTranslation( ref IBizObj article, IBizObj translation )
		{
			string [] bizobjPathes = new string[]
				{
					"translatedTitles", "translatedSummaries", "translatedBodies"
				};

			string [] translationPropNames = new string[]
				{
					"titleTranslation", "summaryTranslation", "bodyTranslation"
				};

			for ( int i = 0; i < bizobjPathes.Length; i++ )
			{
				IBizObjList list = article[ bizobjPathes[ i ] ] as IBizObjList;

				if ( list != null )
				{
					// Translations are matched by id. A missing one gets a new entry with creation
					// stamps, and every entry gets update stamps and the new value.
					IBizObj bizObj = list.search( "i", translation[ "id" ] );

					if ( bizObj == null )
					{
						bizObj = ( (IBizObjList)article[ bizobjPathes[ i ] ] ).insertNew();

						bizObj.put( "i",   translation[ "id" ] );
						bizObj.put( "l",   translation[ "language.id" ] );
						bizObj.put( "r",   translation[ "language.regionCode" ] );
						bizObj.put( "cd",  DateTime.Now.ToUniversalTime() );
						bizObj.put( "ci",  BaseBizRules.CurrentUser[ "id" ] );
					}

					bizObj.put( "ud",  DateTime.Now.ToUniversalTime() );
					bizObj.put( "ui",  BaseBizRules.CurrentUser[ "id" ] );
					bizObj.put( "v", article[ translationPropNames[ i ] ] );
				}
			}
		}

		public IBizObjList getArticleBackupOptions( IApplication app, IRuleContext context )
		{
			return app.appData[ "ArticleBackupOptions" ] as IBizObjList;
		}

        public IBizObj createSystemMessageArticleFromUniqueTitle(IApplication app, IRuleContext context, string uniqueTitle)
        {
            // create article and populate
            IBizObj article = App.bizObjMgr.create("Article");

            // find the system message parent
            Guid parentId = null;
            string specificParent = "SystemMessages";

            // The prefix, compared case-insensitively, chooses the parent group. For example,
            // "ErrorLogin" goes under SystemErrorMessages and anything else goes under
            // SystemMessages.
            if (uniqueTitle.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
                specificParent = "SystemErrorMessages";
            else if (uniqueTitle.StartsWith("Warning", StringComparison.OrdinalIgnoreCase))
                specificParent = "SystemWarningMessages";
            else if (uniqueTitle.StartsWith("Info", StringComparison.OrdinalIgnoreCase))
                specificParent = "SystemInfoMessages";

            IResults parentResults = app.ruleMgr.execute("getArticleIdFromUniqueTitle", specificParent, null);
            parentId = parentResults.CallResults as Guid;

            // find the message in the systems app data
            IBizObj uniqueArticle = app.appData[uniqueTitle] as IBizObj;
            // When no app-data template exists, the title is prefixed with "!!!" and a placeholder
            // summary is used, so the new message stands out for editing.
            object title = (uniqueArticle == null) ? string.Format("!!!{0}", uniqueTitle)
                    : uniqueArticle["title"];
            object summary = (uniqueArticle == null) ? string.Format("System message {0} not found. New one created. Please edit.", uniqueTitle)
                : uniqueArticle["summary"];
            object body = (uniqueArticle == null) ? "" : uniqueArticle["body"];

            article.put("parentId", parentId);
            article.put("id", new Guid());
            article.put("title", title);
            article.put("uniqueTitle", uniqueTitle);
            article.put("summary", summary);
            article.put("body", body);
            article.put("treeName", "Articles");

            IResults results = app.ruleMgr.execute("updateArticle", article);
            return article;
        }

        /// <summary>
        /// The active company's article named by each message (made as a system message when it has none),
        /// with the message's replacement values filled into its $Name$ macros.
        /// </summary>
        public IBizObjList getArticlesFromUserMessages(IApplication app, IRuleContext context, List<Swaf.Gui.UserMessage> messages)
        {
            IBizObjList articles = app.bizObjMgr.createList("Article");
            foreach (Swaf.Gui.UserMessage msg in messages)
            {
                IBizObj article = getArticleDetail(app, context, msg.ArticleId, null, false, DetailLevel.fullDetails, false, true, null);
                if (article == null)
                    article = app.ruleMgr.execute("createSystemMessageArticleFromUniqueTitle", msg.ArticleId).CallResults as IBizObj;
                NameAddressSupportDictionaryWrapper macros = new NameAddressSupportDictionaryWrapper(msg.ReplacementMacros);
                foreach (string field in new string[] { "title", "summary", "body" })
                    article.put(field, app.resMgr.resolve(article[field] as string, macros));
                articles.Add(article);
            }
            return articles;
        }

		public enum BackupArticleTypes
		{
			none,
			sysOnly,
			cmpOnly,
			all
		}

		#endregion member functions

		/// <summary>
		///  this regular expression matches for <i>random order</i> indexes placed
		///  infront of a unique title to set its place in the hierarchy of a navigation 
		///  taxonomy 
		///  i.e. 44~!Home -- unique title would end up as Home.
		/// </summary>
		private static Regex s_titlematcher = new Regex( "^\\d+~!(.*)" );
	} // class ArticleAdminBizRules
} // namespace Articles
