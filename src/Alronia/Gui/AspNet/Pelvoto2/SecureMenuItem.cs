/*
 * A menu item whose visibility depends on the current principal.
 */
using Swaf;
using Swaf.Gui.AspNet2;
using Swaf.Security;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public class SecureMenuItem : MenuItem
	{
        protected string m_securityAppFunction;
        public string AppFunction
        {
            get { return m_securityAppFunction; }
            set { m_securityAppFunction = value; }
        }
        /// <summary>
        /// The default demands Delete, the level compared against when AppFunction is set.
        /// </summary>
        protected Privileges m_privLevel = Privileges.Delete;
        public Privileges PrivilegeLevel
        {
            get { return m_privLevel; }
            set { m_privLevel = value; }
        }

        protected bool m_mustBeAuthenticated = false;
        public bool MustBeAuthenticated
        {
            get { return m_mustBeAuthenticated; }
            set { m_mustBeAuthenticated = value; }
        }

        /// <summary>
        /// The check runs on each read. With AppFunction set, the principal's privilege for it must
        /// be at least PrivilegeLevel. With MustBeAuthenticated, an "authenticated" value that
        /// Cmn.IsFalse accepts hides the item even when the privilege passes.
        /// </summary>
        public override bool Visible 
        {
            get
            {
                bool tmp = true;
                if (!Cmn.IsEmpty(AppFunction))
                {
                    Privileges privLevel = Application.currentApp.securityMgr.currentPrincipal.getPrivilege(AppFunction);
                    tmp = privLevel >=  PrivilegeLevel;
                }
                if (MustBeAuthenticated && Cmn.IsFalse(Application.currentApp.securityMgr.currentPrincipal.additionalInfo.get("authenticated")))
                {
                    tmp = false;
                }
                return tmp;
            }
        }

		public SecureMenuItem()
		{
		}
	}
}
