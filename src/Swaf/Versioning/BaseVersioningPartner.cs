using System;
using System.Collections.Generic;
using Swaf.Config;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Security;
using System.Diagnostics;

namespace Swaf.Versioning {
/**
 * The base versioning partner.  Can be extended to provide a way for
 * modifying the key based on orientation to the active company, langugage, permissions etc.
 */
public class BaseVersioningPartner : IConfigPartner {
	/// <summary>
	/// Separates key from company short name, e.g. key "menu" with short name "abc" resolves to
	/// "menu::abc".
	/// </summary>
	public const string VERSION_DELIMITER = "::";
	protected IApplication m_app;
	protected bool m_IsConfigLoading = false;


	public BaseVersioningPartner(IApplication app) {
		m_app = app;
	}


	//=========================================================
	// IConfigPartner stuff
	//=========================================================

	public void registerForConfig(IConfigManager config) {
		// Loading is flagged from registration until checkConfigStatus clears it.
		m_IsConfigLoading = true;
	}

	public void checkConfigStatus() {
		m_IsConfigLoading = false;
	}

	public bool IsConfigLoading {
		get { return m_IsConfigLoading; }
	}

	//=========================================================
	// resolver methods
	//=========================================================
	/**
	 * Appends the short name of the active company to the key.
	 */
	public virtual String resolve(String key) {

		// Without an established user there is no active company, so the key is returned
		// unversioned.
		if (CurrentUser == null) {
			//we can't do gui stuff before current user is established; e.g., during login
			return key;
		}

		//version string should look like:
		// key::ActiveCompanyShortName
		return String.Format(
			"{0}{1}{2}",
			key,
			VERSION_DELIMITER,
			ActiveCompany.get("shortName")
		);
	}

	/// <summary>
	/// Base behaviour leaves the path unchanged; subclasses may version it.
	/// </summary>
	public virtual string resolvePath(string basePath) {
		return basePath;
	}

	public virtual System.Collections.IList getVersionInfo(IApplication app, string key, string basePath, string callContext) {
		return null;
	}


	//=========================================================
	// private methods
	//=========================================================

	protected static IApplication App {
		get {
			return Application.currentApp;
		}
	}

	protected static ISecurityPrincipal CurrentPrincipal {
		get {
			Debug.Assert(App.securityMgr.currentPrincipal != null);
			return App.securityMgr.currentPrincipal;
		}
	}


	protected static IBizObj CurrentUser {
		get {
			Debug.Assert(App.securityMgr.currentPrincipal.additionalInfo != null);
			Debug.Assert(App.securityMgr.currentPrincipal.additionalInfo is IBizObj);
			return (IBizObj) CurrentPrincipal.additionalInfo;
		}
	}

	protected static Swaf.BGuid.Guid CurrentCompanyId {
		get {
			Debug.Assert(CurrentUser.get("companyId") != null);
			Debug.Assert(CurrentUser.get("companyId") is Swaf.BGuid.Guid);
			return (Swaf.BGuid.Guid) CurrentUser.get("companyId");
		}
	}

	protected static Swaf.BGuid.Guid ActiveCompanyId {
		get {
			Debug.Assert(CurrentUser.get("activeCompanyId") != null);
			Debug.Assert(CurrentUser.get("activeCompanyId") is Swaf.BGuid.Guid);
			return (Swaf.BGuid.Guid) CurrentUser.get("activeCompanyId");
		}
		set {
			// Writes into the current user's bizobj, so later ActiveCompany lookups and resolved
			// keys follow the new id.
			CurrentUser.put("activeCompanyId", value);
		}
	}

	protected static IBizObj ActiveCompany {
		get {
			// Runs the getCachedCompanyInfo rule on every access; yields null when the result is
			// not an IBizObj.
			return App.ruleMgr.execute("getCachedCompanyInfo", ActiveCompanyId).CallResults as IBizObj;
		}
	}
}
}
