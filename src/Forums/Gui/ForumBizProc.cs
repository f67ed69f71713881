/*
 * Specializes the article-management process for forum trees and for user comments attached to
 * other objects. getAppFunctionNameForPost picks one function name from the associated object's
 * metaType or the current item's depth. CurrentEditPrivilege and updateActionState both read the
 * principal's privilege on that name. When that privilege is read-only or lower, both fall back to
 * the CreateForumPosts function for items at depth 2 or more. updateBizObj tags anonymous comment
 * authors before the base save, and a TranslateAllChildren action runs a thread translation rule
 * for the current key.
 */
using System.Text;
using Swaf.DataAccess;
using Articles;
using Articles.Gui;
using Swaf.BizObj;
using Swaf;
using Swaf.Gui;
using Swaf.Security;
using Swaf.Container;

namespace Forums.Gui
{
    public class ForumBizProc : ArticleManagementBizProc
    {
        public ForumBizProc(Swaf.Gui.ActiveBizProc procState )
            : base( procState ) {}

		public override bool CanEdit
		{
			// An add in progress counts as editable even when the base rules deny editing;
			// updateActionState relies on this, because it reads depth only while CanEdit is
			// false.
			get{ return base.CanEdit || State.InProgressAddBizObj != null; }
		}


		/// <summary>
		/// Defaults to group management. In comment mode, an associated object with a metaType
		/// field names the function instead, e.g. metaType Article yields
		/// AppFunctions.ArticleUserComment. Otherwise a current item at depth 2 or more maps to
		/// forum posts.
		/// </summary>
		protected virtual string getAppFunctionNameForPost()
		{
			string postAppFunc = "AppFunctions.ManageForumGroups";
			if ( UsingAsUserComments )
			{
				// Return a app function dependant on the meta type of the associated object
				IBizObj assoc = m_procState["associated"] as IBizObj;
				if (assoc != null && assoc.containsField("metaType") )
				{
                    string metaDataType = assoc["metaType"].ToString();

                    StringBuilder strBuilder = new StringBuilder(100);
                    postAppFunc = strBuilder.Append("AppFunctions.").Append(metaDataType).Append("UserComment").ToString();
				}
			}
			else
			{
				if ( m_currentBizObj != null )
				{
					// Depth below 2 is treated as group level and depth 2 and above as posts; the
					// cast requires the field to hold a boxed int.
					int depth = (int)m_currentBizObj["depth"];
					if ( depth >= 2 )
						postAppFunc = "AppFunctions.ManageForumPosts";
				}
			}
			return postAppFunc;
		}

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                Privileges priv = CurrentPrincipal.getPrivilege( getAppFunctionNameForPost() );
                // The CreateForumPosts check applies only when the primary function gives
                // read-only or less. Any higher privilege is returned unchanged, even if
                // CreateForumPosts would grant more.
                if ( priv <= Privileges.ReadOnly )
                {
                    // With no current item, the parent in process state supplies the depth, so
                    // adding under a depth-2 parent still qualifies for the post fallback.
                    IBizObj toTest = m_currentBizObj;
                    if ( toTest == null )
                        toTest = m_procState["parent"] as IBizObj;

                    int depth = 0;
                    if ( toTest != null )
                        depth = (int)toTest["depth"];

                    // Special case if adding threads, check CreateForumPosts app function
                    if ( ( State.InProgressAddBizObj != null || depth >= 2 ) && 
                            CurrentPrincipal.getPrivilege( "AppFunctions.CreateForumPosts" ) >= Privileges.Add )
                        priv = CurrentPrincipal.getPrivilege( "AppFunctions.CreateForumPosts" );
                }
                return priv;
            }
        }

		protected override string ArticleTreeName
		{
			get { return "Forum"; }
		}

        public override string UseAssociationName
        {
            get
            {
                string name = base.UseAssociationName;
                // Prefixes the base association names with the two forum associations, e.g.
                // Comments becomes AssociatedForums,GeneralForum,Comments; an empty name is
                // returned unchanged.
                if ( !Cmn.IsEmpty( name ) )
                {
                    StringBuilder strBuilder = new StringBuilder( name.Length + 25 );
                    name = strBuilder.Append( "AssociatedForums,GeneralForum," ).Append( name ).ToString();
                }
                return name;
            }
        }

		public virtual bool UsingAsUserComments
		{
			// Comment mode depends only on a non-empty useAssociationName in the process state.
			get { return !Cmn.IsEmpty(State.State["useAssociationName"]); }
		}

        protected override  bool CreateParentsIfNoExist 
        { 
		    get { return true; }
        }
        protected override void getBizObjList()
        {
            base.getBizObjList();
        }

		public override IResults updateBizObj( IBizObj obj, bool callAfterUpdate )
		{
			if ( UsingAsUserComments )
			{
				// Rewrites the author name only when it changed and the user's authenticated flag
				// is false. The name first goes through the filterAllHtml rule, and the raw text
				// is kept if that rule returns no string. The result is then wrapped, e.g. Guest
				// becomes anonymous as <b>Guest</b>.
				if ( obj.isDirty ( "publishAuthorName" ) )
				{	// if passing an author name to go before the user name
					if ( Cmn.IsFalse(CurrentUser["authenticated"]) )
					{	// limit the input so its not too long and has proper HTML entities
						string userName = (string)obj["publishAuthorName"];
					    IResults results = App.ruleMgr.execute( "filterAllHtml", userName );
					    if ( results.CallResults is string )
						    userName = (string)results.CallResults;

						obj.put( "publishAuthorName", string.Format( "anonymous as <b>{0}</b>", userName ) );
					}
				}
			}

			return base.updateBizObj( obj, callAfterUpdate );
		}

        protected override object[] getDetailsBizRuleParameters(object bizObjKey)
        {
            object[] parms = base.getDetailsBizRuleParameters(bizObjKey);

			// Only a four-element parameter array is altered. Its fourth slot becomes false when
			// incrementCounts in process state is false, and true in every other case.
			if ( parms != null && parms.Length == 4 )
			{
				if ( Cmn.IsFalse( m_procState["incrementCounts"] ) )
					parms[3] = false;
				else
					parms[3] = true;
			}
            return parms;
        }

        /// <summary>
        /// Setup macros used in object nav id path
        /// </summary>
        protected override void setupGetArticleListMacros( ArticleListOptions options )
        {
            options.ObjectTreeName = ArticleTreeName;
        }

		/// <summary>
		/// Retrieved data is kept for forums, and the flag is ignored.
		/// </summary>
		public override void clearRetrievedData( bool includingCurrentSelected )
		{
		}

		public override void updateActionState()
		{
			base.updateActionState();

			// Depth stays 0 whenever CanEdit is true, so the forum-post fallback below applies
			// only to principals who cannot edit.
			IBizObj toTest = CurrentBizObj;
			if ( toTest == null )
				toTest = m_procState["parent"] as IBizObj;

			int depth = 0;
			if ( toTest != null && !CanEdit )
				depth = (int)toTest["depth"];

			// With read-only access, no edit rights and depth 2 or more, CreateForumPosts alone
			// can enable Add. Otherwise Add needs a privilege above read-only, not exactly Edit,
			// and no add already in progress. In comment mode, a privilege below Edit shows
			// SwitchEdit as disabled.
			Privileges priv = CurrentPrincipal.getPrivilege( getAppFunctionNameForPost() );

			// Add post action should always be available if allowed to create forum posts
			if ( priv <= Privileges.ReadOnly && !CanEdit && depth >= 2 &&
					CurrentPrincipal.getPrivilege( "AppFunctions.CreateForumPosts" ) >= Privileges.Add )
				((GenericAction)Actions["AddBizObj"]).Availability = ActionAvailability.enabled;
			else
			{
				// if not already doing add, enable add button
				if ( priv > Privileges.ReadOnly && priv != Privileges.Edit && State.InProgressAddBizObj == null )
					((GenericAction)Actions["AddBizObj"]).Availability = ActionAvailability.enabled;

				// if using as user comments without edit rights, show edit switch but not enabled
				if ( priv < Privileges.Edit && UsingAsUserComments )
					((GenericAction)Actions["SwitchEdit"]).Availability = ActionAvailability.disabled;
			}

			// Same availability as delete
			((GenericAction)Actions["TranslateAllChildren"]).Availability = ((GenericAction)Actions["DeleteBizObj"]).Availability;
		}

        protected override void setupActions()
        {
            base.setupActions();
            // Registered with false as its second argument; updateActionState then copies
            // DeleteBizObj's availability onto this action on every refresh.
            Actions.addAction( new GenericAction("TranslateAllChildren", false, new ActionTrigger(translateAllChildren), this ) );
        }

        public void translateAllChildren()
        {
            // Passes only the current key; the translateForumThread rule does the translation
            // work.
            App.ruleMgr.execute("translateForumThread", CurrentBizObjKeyValue );
        }

		protected override bool shouldCallGetBizObjListRule( object parentBizObjId )
		{
			return base.shouldCallGetBizObjListRule( parentBizObjId );
		}
    }
}
