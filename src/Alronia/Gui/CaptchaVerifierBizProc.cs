/*
 * Shows a captcha image and checks the typed answer against a key kept in the process state and in
 * the session. Each display picks a new image name and runs the shouldShowUserVerification rule,
 * and that rule's string result becomes the expected answer. A null result means no check is
 * needed: the edit privilege drops to ReadOnly and the VerifyUser action succeeds without reading
 * any input. A wrong answer sets a flag that changes the rule input on the next reset.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Container;
using System.Net.Mail;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Drawing.Imaging;

namespace Alronia.Gui
{
    public class CaptchaVerifierBizProc : BaseBusinessProcess
    {
         /// <summary>
         /// Key used for the expected answer in both State.State and App.sessionData.
         /// </summary>
         public static string SessionKey = "LastCaptchaKey";
        /// <summary>
        /// Set after a wrong answer; it stops isHiddenForEdit from hiding the edit case for the
        /// rest of this instance's life.
        /// </summary>
        protected bool m_failedVerification = false;
        public CaptchaVerifierBizProc(ActiveBizProc procState) : base(procState) 
        {
            m_currentBizObj = createNewBizObj();
            m_retrievedCurrentBizObj = true;
        }

        /// <summary>
        /// The rule result is stored even when it is null, which clears any earlier key and turns
        /// off verification.
        /// </summary>
        protected void resetCaptchaKey()
        {
            IBizObj userVerifyClientInfo = App.bizObjMgr.create("UserVerifyClientInfo");
            userVerifyClientInfo["privilegeName"] = "AppFunctions.ManageForumPosts";
            string usage = (string)m_procState["usage"];
            string captchaKey = null;

            //this is so secure(bad) pages don't load UserVerification gui info and then generate secret number we haven't seen yet.
            if (!isHiddenForEdit(usage))
                userVerifyClientInfo["canEdit"] = true;
            IResults results = App.ruleMgr.execute("shouldShowUserVerification", usage, userVerifyClientInfo);
            captchaKey = results.CallResults as string;
            State.State[SessionKey] = captchaKey;
            App.sessionData[SessionKey] = captchaKey;
        }

        /// <summary>
        /// Returns true only when usage equals "canedit" (case ignored), no answer has failed yet
        /// and the parent bizproc registered under "pid" cannot edit.
        /// </summary>
        protected bool isHiddenForEdit(string usage)
        {
            bool retVal = false;
            if (String.Compare(usage, "canedit", true) == 0 && m_failedVerification == false)
            {
                ActiveBizProc parentProc = m_procState.getParentBizProc("pid");
                retVal = !parentProc.BizProc.CanEdit;
            }
            return retVal;
        }

        /// <summary>
        /// The image name is random and the key is reset on every display, so an answer typed
        /// against an earlier image no longer matches.
        /// </summary>
        public override void showData(ForceLevel level)
        {
            RandomStringGenerator r = new RandomStringGenerator(3, 4, null, false);
            m_currentBizObj["imageName"] = r.generateRandomString();
            resetCaptchaKey();
            m_procState.ForceShowBizObj = true;
            base.showData(level);
        }

        protected override void setupRuleNames()
        { }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                string captchaKey = (string)State.State[SessionKey];
                // A present key grants Delete so the input field stays editable; a missing key
                // means nothing is to be entered.
                return   captchaKey == null ? Privileges.ReadOnly : Privileges.Delete;
            }
        }

        /// <summary>
        /// Needs showData to have stored a key first; the answer must match that key exactly, with
        /// case counting.
        /// </summary>
        public bool verifyUser()
        {
            string captchaKey = (string)State.State[SessionKey];
            if (captchaKey == null)
                return true; //the 0 edit case

            bool retVal = false;
            updateBizObj();
            string userInput = (string)m_currentBizObj["captchaInput"];
            if (userInput != captchaKey)
            {
               m_failedVerification = true;
               m_procState.BPC.Messenger.add("Error-CaptchaResponseWrong", null);
            }
            else
                retVal = true;

            // Clears the typed answer whether it matched or not, so it cannot be reused on the
            // next post.
            m_currentBizObj["captchaInput"] = "";
            return retVal;
        }

        protected override string BizObjTypeName
        {
            get { return "UserVerification"; }
        }

        protected override void setupActions()
        {
            base.setupActions();
            // Wires the VerifyUser action to verifyUser, which returns the action's outcome as a
            // bool.
            Actions.addAction(new GenericAction("VerifyUser", true, true, new BoolActionTrigger(verifyUser), this));
        }

        /// <summary>
        /// Left empty and the base version is not called, so the bizobj built in the constructor
        /// stays in place.
        /// </summary>
        public override void clearRetrievedData(bool includingCurrentSelected)
        {
        }
    }
}
