/*
 * Runs a login and logoff business process. The in-progress "User" bizobj collects credentials.
 * updateBizObj runs the "loginUser" rule and turns its LoginResult into messages. deleteBizObj
 * runs "logoffUser" and clears the remember-me data. When nobody is logged in, initialize first
 * tries a "remMe" environment variable through the "loginUserWithRememberMeId" rule. Logged-in
 * status is read fresh from CurrentUser's "authenticated" field each time, so the enabled actions
 * and visible widgets follow that flag after every rule call.
 */
using System;
using System.Web;
using System.Web.SessionState;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.Xml;

using Security = Swaf.Security.Privileges;

//==================================================================================
namespace UserLogin.Gui
{
    //==================================================================================
    public class UserLoginBizProc : BaseBusinessProcess
    {
        protected bool m_showUserLoginOptions;

        public UserLoginBizProc(ActiveBizProc procState)
            : base(procState)
        { }

        public override void initialize()
        {
            base.initialize();

            // create new bizobj if null
            if (base.State.InProgressAddBizObj == null)
                base.State.InProgressAddBizObj = base.App.bizObjMgr.create("User");

            // The remember-me value is tried only when no authenticated user exists, so an already
            // logged-in session never triggers a second login.
            if (!this.UserLoggedIn)
            {
                // check for remember me cookie
                string rememberMeId = m_procState.BPC.HostView.getEnvironmentVariable("remMe");
                // A missing or empty id skips the rule, and the user simply stays logged out.
                if (!Cmn.IsEmpty(rememberMeId))
                {
                    // call rule to log the user in
                    base.App.ruleMgr.execute("loginUserWithRememberMeId", rememberMeId);
                }
            }

            // Action state is computed last so it reflects any login the remember-me rule just
            // performed.
            this.updateActionState();

        }

        protected override void setupRuleNames()
        {
            // These names route the base class's save and delete paths: saving the bizobj logs the
            // user in, and deleting it logs the user off.
            m_updateBizObjRule = "loginUser";
            m_deleteBizObjRule = "logoffUser";
        }


        //-----------------------------------------------------------
        public override void updateActionState()
        {
            // Exactly one of the two actions is available at a time: DeleteBizObj (logoff) only
            // while logged in, UpdateBizObj (login) only while logged out. Display-type child
            // widgets are shown only while logged out.
            base.updateActionState();

            ((GenericAction)Actions["DeleteBizObj"]).Availability = (UserLoggedIn ? ActionAvailability.enabled : ActionAvailability.none);
            ((GenericAction)Actions["UpdateBizObj"]).Availability = (!UserLoggedIn ? ActionAvailability.enabled : ActionAvailability.none);

            this.setChildTypeVisibility(BizProcWidgetType.disp, !UserLoggedIn);
        }


        //-----------------------------------------------------------
        #region BizProc implimentation

        public override IBizObj CurrentBizObj { get { return (this.CurrentUser != null && (bool)this.CurrentUser["authenticated"]) ? this.CurrentUser : base.State.InProgressAddBizObj; } }

        //-----------------------------------------------------------------
        public override Security CurrentEditPrivilege { get { return ((this.UserLoggedIn) ? Security.ReadOnly : Security.Edit); } }

        protected override bool UsingEditModeForEdits { get { return false; } }

        //---------------------------------------------------------------------------
        protected override bool validateBizObj(IBizObj obj)
        {
            // Every bizobj passes validation here; wrong or disabled credentials are reported from
            // the login rule's result instead.
            return true;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Logs the user in and reports the login result.  On success the remember me id is
        /// stored, dependent child processes are cleared and a requested redirect is followed.
        /// </summary>
        public override IResults updateBizObj(IBizObj user, bool callAfterUpdate)
        {
            // Whatever callAfterUpdate the caller passes, the base is always called with true.
            IResults res = base.updateBizObj(user, true);

            // A rule exception is reported as Error-CannotLogin, and the LoginResult is then not
            // inspected at all.
            if (res.ExceptionInfo != null)
                displayMessageFromBizRuleException("Error-CannotLogin", res.ExceptionInfo);
            else
            {
                LoginResult loginRes = res.CallResults as LoginResult;

                // Check login result
                switch (loginRes.UserLoginResultInfo)
                {
                    // Each failure case adds its own message key and changes no other state, so
                    // the user stays on the login form.
                    case UserLoginResult.InvalidUserPassword:
                        m_procState.BPC.Messenger.add("Error-InvalidUserPassword");
                        break;
                    case UserLoginResult.UserAccountDisabled:
                        m_procState.BPC.Messenger.add("Error-UserAccountDisabled");
                        break;
                    case UserLoginResult.UserCompanyDisabled:
                        m_procState.BPC.Messenger.add("Error-UserCompanyDisabled");
                        break;
                    case UserLoginResult.ValidUserPassword:
                        m_procState.BPC.Messenger.add("Info-ValidUserPassword", CurrentUser);
                        // The remember-me cookie is written only when the rule issued an id. It
                        // carries the rule's expiry date.
                        m_retrievedCurrentBizObj = true;

                        // If the LoginResult returns a remember me id, store it in the host view
                        // so the user is remembered until it expires
                        if (!Cmn.IsEmpty(loginRes.RememberMeId))
                            m_procState.BPC.HostView.addEnvironmentVariable("remMe", loginRes.RememberMeId, loginRes.RememberMeExpiresOn);

                        // we just logged in so we need to go back to Start
                        this.clearDependentChildBizProcs();

                        // check for redirect
                        string redirView = base.App.sessionData["RedirectAfterLogin"] as string;
                        // The redirect is followed only when the session holds a non-empty
                        // "RedirectAfterLogin" view name; the entry is not removed here.
                        if (!Cmn.IsEmpty(redirView))
                            m_procState.BPC.HostView.gotoView(redirView);
                        break;

                }
            }
            return res;
        }

        //------------------------------------------------
        public override void deleteBizObj(object key, bool refreshDisplays)
        {
            // Logoff does nothing when no authenticated user exists.
            if (UserLoggedIn)
            {
                // The id is captured before the delete, because afterward CurrentUser need no
                // longer be that authenticated user.
                object userId = this.CurrentUser["id"];

                base.deleteBizObj(key, refreshDisplays);

                // Cleanup runs only if the logoff rule really cleared authentication. It adds a
                // message and overwrites "remMe" with null and a DateTime.MinValue expiry. Then it
                // deletes the stored remember-me id for the captured user id by rule.
                if (!this.UserLoggedIn)
                {
                    m_procState.BPC.Messenger.add("Info-UserLoggedOff");
                    m_procState.BPC.HostView.addEnvironmentVariable("remMe", null, DateTime.MinValue);
                    this.App.ruleMgr.execute("deleteRememberMeId", userId);
                }
            }
        }

        #endregion

        //------------------------------------
        public bool UserLoggedIn { get { return (this.CurrentUser != null && (bool)this.CurrentUser["authenticated"]); } }
    }
}
