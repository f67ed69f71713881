using System;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Alronia;
using Swaf.Security;
using System.IO;
using System.Text.RegularExpressions;
using Guid = Swaf.BGuid.Guid;

namespace eCom {
	/// <summary>BizRules used in relation to eComUserMembership classes and tasks.</summary>
	internal class eComSignUpBizRules : BaseBizRules {

		protected static Regex s_yellowPageProductKey = new Regex("^yp-(.*)", RegexOptions.IgnoreCase);
		protected static Regex s_newUserSignupProductKey = new Regex("^um-(.*)", RegexOptions.IgnoreCase);
		protected static Regex s_newCommunityChildCompanyProductKey = new Regex("^ccm-([^-]+)-([^-]+)-([^-]+)-([^-]+)-([^-]+)-([^-]+)-([^-]+)-([^-]+)", RegexOptions.IgnoreCase);


		/// <summary>Processes a new yellow page signup.</summary>
		public SignUpResult processNewYellowPageEntrySignUp(IApplication app, IRuleContext context, IBizObj newYellowPageAd, IBizObj signUp) {
			SignUpResult sur = new SignUpResult();
			sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;

			// check for anything
			if (signUp != null) {
				Match m = s_yellowPageProductKey.Match((string)signUp["productKey"]);
				if (m.Success) {
					string options = m.Groups[1].Value;
				}
			}
			return sur;
		}


		/// <summary>Get's all allowed user signup types.</summary>
		public IBizObjList getCreateNewUserStyles(IApplication app, IRuleContext context) {
			return app.appData["eComUserMembershipCreationTypes"] as IBizObjList;
		}


		/// <summary>Processes a new user signup.</summary>
		public SignUpResult processNewUserSignUp(IApplication app, IRuleContext context, IBizObj signUp, Uri usersFirstUrlOnSite, bool reallyLogin) {
				try {
					CreateNewUserStyle createNewUserStyle = CreateNewUserStyle.createAndLogin;
					SignUpResult sur = new SignUpResult();
					sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;

					// check for null or invalid(empty, or no "-" character)
					if (signUp != null) {
						string productKey = signUp["productKey"].ToString();
						if (productKey == null || !productKey.Contains("-"))
							return sur;

						// split the user signup product key "um-.???(separated by '_', for future needs)?.planName"
						string[] keyParts = productKey.Split(new char[] { '-' });
						string userSignupType = keyParts[0];
						// make sure we are a user signup product key
						if (!userSignupType.StartsWith("UM", true, null))
							return sur;

						// check for just "UM" which means this is a user signup with default settings
						if (userSignupType.Length == 2)
							userSignupType = (string)ActiveCompany["settings.defaultCreateNewUser"];
						else
							userSignupType = userSignupType.Substring(2);

						if (!Cmn.IsEmpty(userSignupType))
							createNewUserStyle = (CreateNewUserStyle)Enum.Parse(typeof(CreateNewUserStyle), userSignupType, true);
						
						IResults results = null;
						IBizObj user = signUp["rootUserInfo"] as IBizObj;
						user["id"] = new Guid(); // set the new user's id

						// set the company id
						FlexiMap fm = new FlexiMap();
						fm.put("companyId", ActiveCompanyId);
						string userGroupName = keyParts[1];
						fm.put("name", userGroupName);
						IBizObj group = app.appData["DA.UserManagement.GetUserGroupByName", fm] as IBizObj;
						if (group != null) {
							results = app.ruleMgr.execute(context, "getUserGroupDetails", group["id"] as Guid);
							if (results.ExceptionInfo == null && results.CallResults is IBizObj)
								((IBizObjList)user["groups"]).Add(results.CallResults);
						}

						Guid contactInfoId = signUp["contactInfo.id"] as Guid;
						if (contactInfoId == null)
							contactInfoId = new Guid();
						user["id"] = contactInfoId;
						user["companyId"] = ActiveCompanyId;
						user["enable"] = !(createNewUserStyle == CreateNewUserStyle.createDisabled); // save the enable/disable flag

						bool isProfessional = true;
						if (keyParts.Length > 2 && string.Compare(keyParts[2], "nb", true) == 0)
							isProfessional = false;
						user["limits.canEnableBlog"] = isProfessional; // per signup differences.

						// save the user's profile now
						results = app.ruleMgr.execute("setupUserProfile", user);

						if (results.ExceptionInfo == null) {
							sur.EComSignUpResultInfo = eComSignUpResult.Success;
							if (createNewUserStyle == CreateNewUserStyle.createAndLogin
								&& reallyLogin == true)
								app.ruleMgr.execute("loginUser", user);

							if (createNewUserStyle == CreateNewUserStyle.createDisabled) {
								// create verification
								IBizObj emailVal = app.bizObjMgr.create("UserEmailVerification");
								emailVal["id"] = new Guid();
								emailVal["completeBizRule"] = "activateUserSignup"; // what to call when they come back with the code
								emailVal["activateData"] = null; // pass any data that was needed on return activation

								results = context.RuleGroup.execute(context, "createUserEmailVerification", emailVal);
								fm.put("emailValidationUrlParams", results.CallResults);
							}

							// notify observers for updating UserManagementGroup's and any necessary sandbox's
							IRuleGroup taskResults2 = context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "ecomUserCreated_" + ActiveCompany["settings.defaultCreateNewUser"], fm });

							// notify observers for opening checkouts and adding products to checkout
							string ocTaskName = "ecomNewUserCreated";
							if (createNewUserStyle == CreateNewUserStyle.createDisabled)
								ocTaskName = "ecomNewDisabledUserCreated";
							else
								ocTaskName = "ecomNewAutoUserCreated";

							IRuleGroup taskResults3 = context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { ocTaskName, signUp });
						}
						else
							sur.EComSignUpResultInfo = eComSignUpResult.InvalidNewUserAccount;
					}

					return sur;
				}
				catch (Exception e) {
					throw new eComException("error executing processNewUserSignUp.", e);
				}
		}


		/// <summary>Processes a request for a new child community to be created and restored.</summary>
		public SignUpResult processNewChildCompanySignUp(IApplication app, IRuleContext context, IBizObj signUp) {
			try {
				if (signUp != null) {
					SignUpResult sur = new SignUpResult();

					// check to see if our company is allowed to create child communities
					if (false.Equals(ActiveCompany["limits.canCreateChildCompanies"])) {
						sur.EComSignUpResultInfo = eComSignUpResult.ParentCannotCreateChildCompany;
						return sur;
					}

					string productKey = signUp["productKey"].ToString();
					// check for null or invalid(empty, or no "-" character)
					if (productKey == null || !productKey.Contains("-")) {
						sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;
						return sur;
					}

					string[] keyParts = signUp["productKey"].ToString().Split(new char[] { '-' });
					// make sure the signup is a child conmmunity signup, and gather the information
					if (keyParts.Length < 8) {
						sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;
						return sur;
					}

					string childCompanyShortName = keyParts[0].Trim().ToUpper();   // "CCM" || "ECM"
					string shortName = keyParts[1];

					// the remaining info we get directly
					string childCompanyTheme = keyParts[2].Replace('_', '-');
					int childCanCreateCommunities = Convert.ToInt16(keyParts[3]);
					int childAutoCreateUsers = Convert.ToInt16(keyParts[4]);
					int childAutoCreateCompanies = Convert.ToInt16(keyParts[5]);
					int childMaxArticles = Convert.ToInt16(keyParts[6]);
					int childMaxMedia = Convert.ToInt16(keyParts[7]);

					// make sure what we expect is what we got
					if (childCompanyShortName != "CCM" && childCompanyShortName != "ECM") {
						sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;
						return sur;						
					}

					// fill in the childCompanyInfoWeCant (if we could have).
					IBizObj companyInfo = signUp["companyInfo"] as IBizObj;
					companyInfo["id"] = new Guid();
					companyInfo["limits.canCreateChildCompanies"] = (childCanCreateCommunities > 0) ? 1 : 0;
					companyInfo["autoCreateUser"] = (childAutoCreateUsers > 0) ? 1 : 0;
					companyInfo["autoCreateCompany"] = (childAutoCreateCompanies > 0) ? 1 : 0;
					companyInfo["parentId"] = ActiveCompanyId;
					companyInfo["settings.themeName"] = childCompanyTheme;
					companyInfo["settings.sitePath"] = companyInfo["shortName"];
					companyInfo["limits.maxUser"] = childAutoCreateUsers;
					companyInfo["limits.maxChildCompany"] = childCanCreateCommunities; // 0 or greater
					IBizObj limits = companyInfo["limits"] as IBizObj;
					limits["id"] = companyInfo["id"];
					limits["maxTotalArticles"] = childMaxArticles; // freebie
					limits["maxImages"] = childMaxMedia; // freebie
					limits["maxImageSize"] = 1000; // freebie

					// get the company to copy from. if it's missing, bail out.
					IResults results = app.ruleMgr.execute("getCompanyByShortName", shortName);
					IBizObj company = results.CallResults as IBizObj;
					if (results.ExceptionInfo != null || company == null) {
						sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;
						return sur;						
					}


					// set the 'from' backup name
					string rootRestorePath = app.resMgr.resolve("$ConfigParam1$");
					if (rootRestorePath.StartsWith("file://"))
						rootRestorePath = rootRestorePath.Substring(7);
					string restoreBackupFile = Cmn.pathCombine(rootRestorePath, app.resMgr.getMacro("BackupRestoreFileStore") + Path.DirectorySeparatorChar + shortName + ".zip");
					string backupFolder = Path.GetFullPath(Cmn.pathCombine(rootRestorePath, app.resMgr.getMacro("BackupRestoreFileStore")))
						.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
					if (!Path.GetFullPath(restoreBackupFile).StartsWith(backupFolder, StringComparison.OrdinalIgnoreCase)) {
						sur.EComSignUpResultInfo = eComSignUpResult.InvalidProductKey;
						return sur;
					}


					// create a company backup bizobj to pass into the backup & restore bizrules
					IBizObj cb = app.bizObjMgr.create("CompanyBackup");
					// add the company from which to make the backup.
					IBizObj restoreFromCompanies = ((IBizObjList)cb["backupCompanies"]).insertNew();
					restoreFromCompanies["shortName"] = shortName;
					restoreFromCompanies["id"] = company["id"];
					restoreFromCompanies["parentId"] = company["parentId"];
					// now add the restore information necessary to create a child company
					cb["fullCompanyBackup"] = true;
					((IBizObjList)cb["restoreAdditionalUsers"]).Add(signUp["rootUserInfo"] as IBizObj); // the inital user for the child community
					// create the company backup
					using (FileStream file = File.Create(restoreBackupFile))
					using (Stream outputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(file)) {
						results = app.ruleMgr.execute("executeCompanyBackup", cb, outputStream);
					}
					cb["filePath"] = restoreBackupFile;

					// *** THIS IS THE INFO THAT CHANGES ACROSS CALL/INVOKES
					((IBizObjList)cb["restoreCompanies"]).Add(companyInfo);
					// restore the backup to the child company
					results = app.ruleMgr.execute("executeCompanyRestore", cb);
					if (results.ExceptionInfo != null)
						throw new eComException("error calling restoreBackupForCompany bizrule from processNewChildCompanySignUp.", results.ExceptionInfo);

					sur.EComSignUpResultInfo = eComSignUpResult.Success;

					IRuleGroup group2 = context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "ecomNewCommunityCreated", signUp });

					return sur;
				}
				return null;
			}
			catch (Exception e) {
				throw new eComException("error executing processNewChildCompanySignUp.", e);
			}
		}
	}

	/// <summary>The result of a eCom (bizrule) signup transaction/process</summary>
	[Serializable]
	public class SignUpResult {
		/// <summary>The result of a signup method call</summary>
		protected eComSignUpResult m_signUpResult;
		/// <summary>The result of a signup method call</summary>
		public eComSignUpResult EComSignUpResultInfo {
			get {return m_signUpResult;}
			set {m_signUpResult = value;}
		}
	}


	
	/// <summary>Implements an experimental iterator used for User Signup's from the Checkout Framework</summary>
	public class UserSignupCheckoutIterator : IBizObjIterator {

		/// <summary>Provides the ability (knows how) to modify the current iteration item.</summary>
		/// <param name="context">The rule's context.</param>
		/// <param name="baseList">The original/base IBizObjList.</param>
		/// <param name="item">The current item in an iteration.</param>
		public void iterate(IRuleContext context, IBizObjList baseList, IBizObj item) {
			string partId = (string)item["product.partId"];
			if (partId.ToLower().StartsWith("um")) {
			}
		}


		/// <summary>Provides the ability(knows how) to modify the IBizObjList after iteration has performed.</summary>
		/// <param name="context">The rule's context.</param>
		/// <param name="baseList">The original/base IBizObjList.</param>
		public void postIteration(IRuleContext context, ref IBizObjList baseList) {}

		/// <summary>Provides the ability (knows how) to modify the IBizObjList before iteration has performed.</summary>
		/// <param name="context">The rule's context.</param>
		/// <param name="baseList">The original/base IBizObjList.</param>
		public void preIteration(IRuleContext context, ref IBizObjList baseList) {}
	}

}
