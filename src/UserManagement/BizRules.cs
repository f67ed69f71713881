using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Logging;
using Alronia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement
{
	public class BizRules : BaseBizRules
	{
        #region BackupRestore support rules

        public void backupCompanyUserUserGroups(IApplication app, IRuleContext context, string treeName, IBizObj deployInfo,
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream zOut)
        {
            try
            {
                if (deployInfo == null) throw new UserManagementException(
                    "required parameter is missing. error executing createUserUserGroupBackup bizrule.");

                bool doBackupSince = deployInfo.get("backupSince") != null;
                DateTime backupSince = DateTime.MinValue;
                if (doBackupSince) backupSince = (DateTime)deployInfo.get("backupSince");

                FlexiMap param = new FlexiMap();
                foreach (IBizObj company in deployInfo.get("backupCompanies") as IBizObjList)
                {
                    // get user groups and make a backup
                    IResults res = context.RuleGroup.execute(context, "getCompanyUserGroups", company.get("id"));
                    IBizObjList userGroups = res.CallResults as IBizObjList;
                    if (userGroups != null)
                    {
                        TextWriter zipWriter = (TextWriter)context.get("zipWriter");
                        zOut.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(String.Format("data{0}{1}{0}CompanyUserGroups.xml", Path.DirectorySeparatorChar, company.get("shortName"))));
                        userGroups.getXml("setOnly", zipWriter);
                        zipWriter.Flush();

                        // get users and make a backup
                        context.put("UserListFullDetails", true);

                        IBizObj filterSortCriteria = null;
                        if (doBackupSince)
                        {
                            filterSortCriteria = app.bizObjMgr.create("FilterSortOptions");
                            IBizObj filter = (filterSortCriteria.get("filterOptions") as IBizObjList).insertNew();
                            filter.put("field", "dateUpdated");
                            filter.put("criteria", ">");
                            filter.put("value", backupSince);
                        }

                        res = context.RuleGroup.execute(context, "getCompanyUserList", company.get("id"), filterSortCriteria);
                        IBizObjList users = res.CallResults as IBizObjList;
                        if (users != null)
                        {
                            zOut.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(String.Format("data{0}{1}{0}CompanyUsers.xml", Path.DirectorySeparatorChar, company.get("shortName"))));
                            users.getXml("setOnly", zipWriter);
                            zipWriter.Flush();
                        }

                    }
                }
            }
            catch (UserManagementException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new UserManagementException("error executing backupCompanyUserUserGroups bizrule.", e);
            }
        }

        // take this function out if you don't plane to enable restoring of users/user groups
        public void postExtendUserUserGroupexecuteCompanyBackup(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            try
            {
                INameAddressSupport deployInfo = inputParams[2] as INameAddressSupport;
                if (Cmn.IsTrue(deployInfo.get("fullCompanyBackup")) || Cmn.IsTrue(deployInfo.get("includeUsers")))
                {
                    ICSharpCode.SharpZipLib.Zip.ZipOutputStream zOut = inputParams[3] as ICSharpCode.SharpZipLib.Zip.ZipOutputStream;
                    IResults res = app.ruleMgr.execute(context, "backupCompanyUserUserGroups", "UserUserGroups", deployInfo, zOut);
                    if (res.ExceptionInfo != null) throw res.ExceptionInfo;
                } //if (Cmn.IsTrue(deployInfo.get("fullCompanyBackup"))...
            }
            catch (Exception e)
            {
                throw new UserManagementException("error executing postExtendProductCreateDeployment.", e);
            }
        }

        public void postExtendUserUserGroupexecuteCompanyRestore(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            try
            {
                INameAddressSupport parentBkInfo = inputParams[2] as INameAddressSupport;
                if (BackupRestoreDeploy.BackupHelper.shouldPerform(parentBkInfo, "includeUsers"))
                {
                    ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = inputParams[3] as ICSharpCode.SharpZipLib.Zip.ZipFile;
                    IResults res = app.ruleMgr.execute(context, "restoreCompanyUserUserGroups", parentBkInfo, zipFile);
                    if (res.ExceptionInfo != null) throw res.ExceptionInfo;
                }
            }
            catch (Exception e)
            {
                throw new UserManagementException("error executing postExtendProductCreateDeployment.", e);
            } //try-catch
        }

        public void restoreCompanyUserUserGroups(IApplication app, IRuleContext context, 
            IBizObj bkInfo, ICSharpCode.SharpZipLib.Zip.ZipFile zipFile)
        {
            IBizObjList restoreCompanies = (IBizObjList)bkInfo.get("restoreCompanies");
            IBizObjList backedupCompanies = (IBizObjList)bkInfo.get("backupCompanies");

            Guid origCompanyId = ActiveCompanyId;
            try
            {
                for (int i = 0; i < restoreCompanies.numElements; ++i)
                {
                    IBizObj restoreCompany = restoreCompanies[i];
                    IBizObj backedupCompany = backedupCompanies.numElements == 1 ? backedupCompanies[0] : backedupCompanies[i];

                    bool doUpdate = !restoreCompany.isNew;
                    ActiveCompanyId = restoreCompany.get("id") as Guid;

                    IResults res = null;

                    IBizObj adminUserGroup = null; // save off admin user group id so can use for additional users

                    if (Cmn.IsTrue(bkInfo.get("includeBasicCompanyInfo")))
                    {
                        IBizObj currentCompany = context.RuleGroup.execute(context, "getCompany", restoreCompany.get("id")).CallResults as IBizObj;
                        if (currentCompany != null)
                        {
                            currentCompany.put("name", backedupCompany.get("name"));
                            currentCompany.put("settings", backedupCompany.get("settings"));
                            context.RuleGroup.execute(context, "updateCompany", currentCompany);
                        }
                    }

                    try
                    {
                        {
                            int cntUsersRestored = 0;
                            Dictionary<Guid, Guid> savedIdMap = context.get("IdMap" + restoreCompany.get("shortName")) as Dictionary<Guid, Guid>;
                            if (savedIdMap == null) context.put("IdMap" + restoreCompany.get("shortName"), savedIdMap = new Dictionary<Guid, Guid>());

                            String userGroupEntryName =
                                String.Format("data{0}{1}{0}CompanyUserGroups.xml", Path.DirectorySeparatorChar, backedupCompany.get("shortName"));
                            String userEntryName =
                                String.Format("data{0}{1}{0}CompanyUsers.xml", Path.DirectorySeparatorChar, backedupCompany.get("shortName"));

                            foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zipFile)
                            {
                                string zipEntryName = ze.Name;
                                Boolean restoreUserGroups = false;
                                if ((ze.IsFile && (restoreUserGroups = (zipEntryName.CompareTo(userGroupEntryName) == 0))) ||
                                    zipEntryName.CompareTo(userEntryName) == 0)
                                {
                                    StreamReader sr = new StreamReader(zipFile.GetInputStream(ze));
                                    string xml = sr.ReadToEnd();
                                    IBizObjList bizObjList = app.bizObjMgr.createList(SourceType.XmlSource, xml, restoreUserGroups ? "UserGroup" : "User", null);

                                    foreach (IBizObj userOrUserGroup in bizObjList)
                                    {
                                        if (!doUpdate)
                                        {
                                            Guid newGuid = null;
                                            if (!savedIdMap.TryGetValue(userOrUserGroup.get("id") as Guid, out newGuid))
                                                savedIdMap.Add(userOrUserGroup.get("id") as Guid, newGuid = new Guid());

                                            userOrUserGroup.put("id", newGuid);
                                        }

                                        userOrUserGroup.put("companyId", ActiveCompanyId);
                                        if (restoreUserGroups)
                                        {
                                            int systemType = (int)userOrUserGroup.get("systemType");
                                            if (systemType == 1) adminUserGroup = userOrUserGroup;

                                            res = context.RuleGroup.execute(context, "updateGroup", userOrUserGroup);
                                        }
                                        else
                                        {
                                            if (userOrUserGroup.get("contact.id") != null)
                                            {
                                                userOrUserGroup.put("contact.companyId", ActiveCompanyId); //use contact's company id
                                                userOrUserGroup.put("contact.id", userOrUserGroup.get("id")); // use same id across. do not want duplicate contact entries for user
                                            } //if (userOrUserGroup.get("contact.id")...

                                            IBizObjList groups = (IBizObjList)userOrUserGroup.get("groups");
                                            for (int gId = 0; gId < groups.numElements; gId++)
                                            {
                                                IBizObj group = groups[gId];
                                                group.put("companyId", ActiveCompanyId);

                                                Guid key = (group.get("id") as Guid);
                                                if (savedIdMap.ContainsKey(key)) group.put("id", savedIdMap[key]);
                                                else if (!doUpdate) groups.removeAt(gId--);
                                            }

                                            userOrUserGroup.put("dateUpdated", userOrUserGroup.get("dateUpdated"));
                                            userOrUserGroup.put("dateCreated", userOrUserGroup.get("dateCreated"));
                                            IResults tmp = context.RuleGroup.execute(context, "deleteUser", userOrUserGroup.get("userName"));
                                            tmp = context.RuleGroup.execute(context, "updateUserInfo", userOrUserGroup);
                                            tmp = context.RuleGroup.execute(context, "setUserUserGroupMembership", 
                                                userOrUserGroup.get("id"), null, userOrUserGroup.get("groups"));
                                            if ((Boolean)userOrUserGroup.get("isCompanyDefaultAnonymousUser"))
                                            {
                                                //update company info to reference this user for anonymous id
                                                restoreCompany.put("anonymousId", userOrUserGroup.get("id"));
                                                app.appData.put("DA.UserManagement.SetCompanyAnonymousId", restoreCompany);
                                            }
                                        }
                                    }

                                    if (++cntUsersRestored == 2) break; // 2 - 1 for user groups and 1 for users

                                } //If (ze.IsFile && zipEntryName.CompareTo...
                            } //foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zipFile

                            IBizObjList additionalUsers = bkInfo.get("restoreAdditionalUsers") as IBizObjList;
                            if (additionalUsers != null)
                            {
                                foreach (IBizObj additionalUser in additionalUsers)
                                {
                                    additionalUser.put("id", new Guid());
                                    additionalUser.put("companyId", restoreCompany.get("id"));
                                    ((IList)(IBizObjList)additionalUser.get("groups")).Add(adminUserGroup);
                                    IResults tmp = context.RuleGroup.execute(context, "setupUserProfile", additionalUser);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new UserManagementException("error executing restoreBackUpOnUserUserGroups", e);
                    }
                } // for (int i = 0; i < restoreCompanyList.numElements; ++i)
            }
            finally
            {
                ActiveCompanyId = origCompanyId;
            }
        }

        #endregion

        /**
        * <i>canAutoCreate --</i>
        * This method returns a <code>true</code> if the company and/or user can be created automatically.
        * @param app 		This is a reference to IASPApplication object.
        * @param context	This is a reference to IRuleContext object provided by the rule system.
        * @param checkCompany	If <code>true</code> then this BizRule returns true if the company can be
        * created, otherwise it will return true is the user can be created.
        * @return boolean
        */
        public bool canAutoCreate(IApplication app, IRuleContext context, bool checkCompany)
        {
            try
            {
                FlexiMap param = new FlexiMap();
                param["companyId"] = ActiveCompanyId;

                IBizObj company = app.appData.get("DA.UserLogin.GetCompany", param) as IBizObj;
                if (company != null)
                    return (Boolean)company.get("enable") &&
                        (checkCompany ? (Boolean)company.get("autoCreateCompany") : (Boolean)company.get("autoCreateUser"));
                else
                    return false;
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error executing canAutoCreate bizrule.", e);
            }
        }

        /**
		* <i>getUserGroupFromName -- </i>
        * Retrieves the information for a user group of the active company based on the group's Name field value.
		* @param app 		This is a reference to IASPApplication object.
		* @param context	This is a reference to IRuleContext object provided by the rule system.
		* @param userGroupName	This is the name of the user group.
		* @return BizObj containing the user group record.
		*/
        public IBizObj getUserGroupFromName(IApplication app, IRuleContext context, string userGroupName)
        {
            FlexiMap param = new FlexiMap();
            param["companyId"] = ActiveCompanyId;
            param["name"] = userGroupName;

            IBizObj userGroup = app.appData.get("DA.UserManagement.GetUserGroupByName", param) as IBizObj;

            return userGroup;
        }

        public Boolean isShortNameUnique(IApplication app, IRuleContext context, string shortName)
        {
            FlexiMap param = new FlexiMap();
            param["shortName"] = shortName;

            IBizObj company = app.appData.get("DA.UserLogin.GetCompanyByShortName", param) as IBizObj;

            if (company == null) return true;
            else return false;

        } //isShortNameUnique(

		/// <summary>
		///  <code>checkRootCompany</code> - creates the root record for the company/user/group hierarchy/
		///  <p>This method checks to see whether or not the root node in the company/user/group hierarchy exists.  If
		///  not, this method will create a record for the root node.
		/// </summary>
		/// <param name="app"><i>IASPApplication</i> - An instance of the application object.</param>
		/// <param name="context"><i>IRuleContext</i> - An instance of the rule context.</param> 
		public void checkRootCompany(IApplication app, IRuleContext context) {

			try {
                    //check whether root id exists
                    Debug.Assert(app.appData.get("userLoginOptions.rootCompanyId") != null);
                    FlexiMap param = new FlexiMap();
                    param["companyId"] = app.appData.get("userLoginOptions.rootCompanyId");
                    IBizObj company = app.appData.get("DA.UserLogin.GetCompany", param) as IBizObj;
                    if (company == null)
                    {
                        IResults res = app.ruleMgr.execute("createCompany", new object[6]);
                        if (res.ExceptionInfo != null) throw new UserManagementException("Error creating root company.", res.ExceptionInfo);
                    }
            }
            catch (UserManagementException)
            {
                throw;
            }
            catch (Exception e) {
                throw new UserManagementException("Error  while looking for root company.", e);
            } //try
        }

        /// <summary>
        /// addGroup bizrule to add an user group
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="userGroup"></param>
        public void addGroup(IApplication app, IRuleContext context, IBizObj userGroup) 
        {            
            if (userGroup == null) throw new UserManagementException("userGroup cannot be null.");

            try 
            {
                userGroup.put("companyId", ActiveCompanyId);
                userGroup.put("dateCreated", DateTime.Now.ToUniversalTime());
                userGroup.put("createdBy", CurrentUser.get("id"));
                if (!userGroup.isFieldSet("id")) userGroup.put("id", Guid.NewGuid());

                // check if the user group name is already in the table for this company
				IBizObjList userGroupChecks = app.appData.get("Data.UserManagement.ValidateCompanyUserGroup", userGroup) as IBizObjList;
                Debug.Assert(userGroupChecks != null);

                //Check if record was found, found name will be different from Template
                if (userGroupChecks.numElements > 0 &&
                    ((object)userGroupChecks[0].get("name") != (object)userGroupChecks[0].type.getField("name", true).SampleValue))
                    throw new UserManagementException("Record Not Saved. User Group Already Exist.");

                // update group information
				app.appData.put("Data.UserManagement.AddGroup", userGroup);
                setUserGroupPrivileges(app, userGroup);

			}
			catch (UserManagementException) {
				throw;
			} 
			catch (Exception e) {
				throw new UserManagementException("Error executing appData.get(Data.Adm-AddGroup)", e);
			}

		}

		public void updateUserGroupAppFunctions(IApplication app, IRuleContext context, Guid groupId, IBizObj priv)
		{
            try
            {
				IResults res = context.RuleGroup.execute(context, "getUserGroupDetails", groupId);
				IBizObj userGroup = res.CallResults as IBizObj;
				if (userGroup == null) {
					userGroup = app.bizObjMgr.create("UserGroup");
					userGroup.put("id", groupId);
					userGroup.isNew = false;
					userGroup.clearDirtyFlags();
				}

				IBizObj curr = ((IBizObjList)userGroup.get("appPrivileges")).search("id", priv.get("id").ToString());
				if (curr == null) curr = ((IBizObjList)userGroup.get("appPrivileges")).insertNew();
				curr.put("id",priv.get("id"));
				curr.put("privilege",priv.get("privilege"));

				res = app.ruleMgr.execute(context, "updateGroup", userGroup);
				if (res.ExceptionInfo != null) throw new UserManagementException("error executing updatGroup from updateUserGroupAppFunctions.", res.ExceptionInfo);
			}
			catch (Exception e) 
			{
				throw new UserManagementException("error executing updateUserGroupAppFunctions bizrule.", e);
			}

		}

        /// <summary>
        /// updateGroup BizRule updates user group information
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="userGroup"></param>
        public void updateGroup(IApplication app, IRuleContext context, IBizObj userGroup) 
        {
            if (userGroup == null) throw new UserManagementException("userGroup cannot be null.");

            try 
            {
                if (userGroup.isNew) addGroup(app, context, userGroup);
                else {
                    if (userGroup.isDirty())
                    {
                        userGroup.put("dateUpdated", DateTime.Now);
                        userGroup.put("updatedBy", CurrentUser.get("id"));
                        app.appData.get("Data.UserManagement.UpdateGroup", userGroup);
                    }

                    setUserGroupPrivileges(app, userGroup);
                    LoginMgr.userGroupUpdated(userGroup);
                }
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error executing appData.get(Data.Adm-UpdateGroup)", e);
            }

        }

        public void deleteCompany(IApplication app, IRuleContext context, Guid companyId)
        {
            // get company
            IResults res = context.RuleGroup.execute("getCompany", companyId); // should not be null
            IBizObj company = res.CallResults as IBizObj;

            if (company.get("parentId") != null)
            {
                context.put("deleteCompany", company);
                context.put("companyId", companyId);
                res = context.RuleGroup.execute(context, "internalDeleteCompany", companyId);
                app.appData.put("DA.UserManagement.DeleteCompany", context);  // need to call as datarequest since this requires multiple delete records

                // delete file suspace
                if (!Cmn.IsEmpty(company.get("settings.sitePath")))
                {
                    String sitesBase = app.resMgr.resolve("$ConfigParam1$");
                    String siteRoot = Cmn.pathCombine(sitesBase, (string)company.get("settings.sitePath"));
                    if (isPathUnderBase(sitesBase, siteRoot) && Directory.Exists(siteRoot)) Directory.Delete(siteRoot, true);
                }
            }
        }

        private static bool isPathUnderBase(string baseDir, string path)
        {
            char[] seps = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string fullBase = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(seps) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(seps) + Path.DirectorySeparatorChar;
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        public void internalDeleteCompany(IApplication app, IRuleContext context, Guid companyId)
        {
        }

        /// <summary>
        /// deleteGroup BizRule deletes a gset of user group related records
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="userGroupId"></param>
        public void deleteGroup(IApplication app, IRuleContext context, object userGroupId) 
        {
            if (userGroupId == null) throw new UserManagementException("userGroupId param cannot be null");
            try 
            {
                if (userGroupId is string)
                {
                    // lookup the user group for this user group name
                    FlexiMap param = new FlexiMap();
                    param["companyId"] = ActiveCompanyId;
                    param["name"] = userGroupId;

                    IBizObj userGroup = app.appData.get("DA.UserLogin.GetUserGroupIdFromUserGroupName", param) as IBizObj;
                    if (userGroup == null) return;
                    userGroupId = userGroup.get("id");
                }

                IBizObj userGroupObj = app.bizObjMgr.create("UserGroup");
                userGroupObj.put("id", userGroupId);

                app.appData.get("Data.UserManagement.ClearGroupPrivileges", userGroupObj);
				app.appData.get("DA.UserManagement.DeleteUserGroupLink", userGroupObj);
				app.appData.get("Data.UserManagement.DeleteGroup", userGroupObj);

                LoginMgr.userGroupDeleted(userGroupObj);
			}
            catch (Exception e) {
                throw new UserManagementException("Error executing appData.get(Data.UserManagement.DeleteGroup)", e);
			}
		}

        public void setupUserProfile(IApplication app, IRuleContext context, IBizObj user) {
			if (user == null) throw new UserManagementException("The user param cannot be null.");
			try {
                IBizObj existingUser = (IBizObj)app.appData.get("DA.UserLogin.GetUserByLogin", user);
                if (existingUser == null)
                {
                    DateTime time = DateTime.UtcNow;
                    if (!user.isDirty("dateCreated")) user.put("dateCreated", time);
                    if (!user.isDirty("dateUpdated")) user.put("dateUpdated", time);

                    app.appData.put("DA.UserManagement.CreateUser", user);
                    IBizObjList usrGroups = user.get("groups") as IBizObjList;
                    if (usrGroups.numElements > 0)
                    {
                        // user group may be going to be used by more than one user
                        FlexiMap param = new FlexiMap();
                        foreach (IBizObj userGroup in usrGroups)
                        {
                            param["id"] = userGroup.get("id");
                            IBizObjList list = (IBizObjList)app.appData.get("Data.UserLogin.GetUserGroup", param);
                            if (list.Count == 0)
                            {
                                app.appData.put("Data.UserManagement.AddGroup", userGroup);
                                setUserGroupPrivileges(app, userGroup);
                            }
                        }

                        // add the user to the user/user group table
                        user.put("groups", usrGroups);
                        setUserUserGroupMembership(app, context, (Guid)user.get("id"), null, usrGroups);
                    }
                } //if (existingUser == null)
                else 
                    throw new UserAlreadyExists(user.get("userName"));
            }
            catch (UserManagementException e) {
                throw e;
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing initializedDefaultUserProfile", e);
			}
		}

        public void deleteUser(IApplication app, IRuleContext context, object id)
        {
            try
            {
                FlexiMap param = new FlexiMap();
                if (id is string)
                {
                    // lookup the user login for this user
                    param["companyId"] = ActiveCompanyId;
                    param["userName"] = id;

                    IBizObj user = app.appData.get("DA.UserLogin.GetUserByLogin", param) as IBizObj;
                    if (user == null) return;
                    id = user.get("id");
                }

                param["id"] = id;
                app.appData.put("DA.UserManagement.ClearUserUserGroupLink", param);

                app.appData.put("DA.UserManagement.DeleteUser", param);
                context.RuleGroup.execute(context, "deleteContact", id);
            }
            catch (Exception e)
            {
                throw new UserManagementException("deleteUser bizRule error.", e);
            }
        }

        private static Regex s_onlyChars = new Regex(@"\W*");
        public String calculateUniqueUserName(IApplication app, IRuleContext context, String userName)
        {
            if (Cmn.IsEmpty(userName)) return null;

            // remove all special characters -- allowing only characters and numbers
            userName = s_onlyChars.Replace(userName, "");

            FlexiMap param = new FlexiMap();
            param["companyId"] = ActiveCompanyId;
            param["userName"] = userName + '%';
            IBizObjList list = app.appData.get("DA.UserManagement.GetUsersWithLikeUserName", param) as IBizObjList;
            if (list != null && list.numElements > 0)
            {
                IBizObj user = list.search("userName", userName);
                if (user != null)
                {
                    // to not worry about letter-case and to handle padded spaces, use string base indexing instead of db indexing
                    for (int i = 2; i < 100; ++i)
                    {
                        string tmpUserName = userName + i.ToString();
                        if (list.search("userName", tmpUserName) == null)
                        {
                            userName = tmpUserName;
                            break;
                        }
                    }
                }
            }

            // if we didn't find a record, or we did find one but couldn't come up with a unique user name - just use the original user name
            return userName;
        }

        public IBizObj createCompany(IApplication app, IRuleContext context, string companyName, Guid parentId, string adminUserName,
				string adminPassword, string anonUserName, string anonPassword){
			IBizObj company = app.bizObjMgr.create("Company");
			company.put("parentId", parentId);

			// the admin user info
			IBizObj rootUser = app.bizObjMgr.create("User");
            IBizObj anonUser = app.bizObjMgr.create("User"); // will be ignore for current use case. It's for future use case.
	        rootUser.put("userName", adminUserName);
	        rootUser.put("password", adminPassword);
            anonUser.put("userName", adminUserName);
            anonUser.put("password", adminPassword);
            anonUser.put("userName", anonUserName);
            anonUser.put("password", anonPassword);
            return newCompanySignUp(app, context, company, rootUser, anonUser, false);
        }

        /// newCompanySignUp - creates a new company profile and default values
		/// <param name="app">The application object</param>
		/// <param name="context">The rule context object</param>
		/// <param name="company">The company information</param>
		/// <param name="rootUser">The admin user account information</param>
		/// <param name="anonUser">The anonymous user account information</param>
		/// <param name="isSignUp">Whether the company is created from a sign up</param>
		/// <returns>IBizObj - the newly created company</returns>
		public IBizObj newCompanySignUp(IApplication app, IRuleContext context, IBizObj company, IBizObj rootUser, IBizObj anonUser, bool isSignUp)
        {
			try {
                // Create the company with a null parent id if one does not already exist
                if (company == null) return null;
                if (company.get("parentId") == null)
                {
                    if ((bool)app.appData.get("userLoginOptions.autoPopulateBlankDataSource"))
                    {
                        // do not allow another company to be created with a null parent
                        IBizObjList defCompanies = (IBizObjList)app.appData.get("Data.UserLogin.GetDefaultCompany", new FlexiMap());
                        if (defCompanies.numElements > 0) throw new UserManagementException("Error creating company with null parent id. Default company already exist in the database.");

                        return defineNewCompanyProfile(app, null, null, null, null, null, null);
                    }
                    else
                    {
                        throw new Exception("Current App Config does not allow autoPopulateBlankDataSource");
                    }
                }

                if (true.Equals(((INameAddressSupport)ActiveCompany).get("limits.canCreateChildCompanies")))
                {
                    if (isSignUp)
                    {
                        return defineNewCompanyProfileFromSignUp(app, company, rootUser, anonUser);
                    }
                    else
                    {
                        string companyName = company.get("name").ToString();
                        string uname = rootUser.get("userName").ToString();
                        string pwd = rootUser.get("password").ToString();
                        string gname = anonUser.get("userName").ToString();
                        string gpwd = anonUser.get("password").ToString();
                         Guid parentId = company.get("parentId") as Guid;
                        // make sure that you check the id that was sent in is a parent of this current users company
                        if (canUserManageCompany(app, parentId))
                            return defineNewCompanyProfile(app, parentId, companyName, uname, pwd, gname, gpwd);
                    }
                }

                return null;
			}
			catch (UserManagementException) {
				throw;
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing createCompany.", e);
			}
		}

        protected void setupDefaultUsers(out IBizObj adminUser, out IBizObj anonUser)
        {
            // none of the fields in these user objects are required. fields added to mimic addCompanyUI
            adminUser = BaseBizRule.App.bizObjMgr.create("User");
            adminUser.put("id", new Guid());
            adminUser.put("userName", "admin");
            adminUser.put("password", BaseBizRule.App.appData.get("userLoginOptions.defaultAdminPassword"));

            anonUser = BaseBizRule.App.bizObjMgr.create("User");
            anonUser.put("id", new Guid());
            anonUser.put("userName", "anon");
        }

        /// <summary>
        /// updateCompany bizrule updates a company.
        /// <p>Updates data for one specific record of data</p>
        /// </summary> 
		/// <param name="app"><i>IASPApplication</i> - An instance of the application object.</param>
		/// <param name="context"><i>IRuleContext</i> - An instance of the rule context.</param> 
		/// <param name="company"><i>IBizObj</i> - Company record to update</param>
        public void updateCompany(IApplication app, IRuleContext context, IBizObj company) 
		{
			if (company == null) throw new UserManagementException("The company param cannot be null.");
			try {
                // If company is new create profile
                if (company.isNew)
                {
                    // none of the fields in these user objects are required. fields added to mimic addCompanyUI
                    IBizObj rootUser = null;
                    IBizObj anonUser = null;
                    setupDefaultUsers(out rootUser, out anonUser);

                    newCompanySignUp(app, context, company, rootUser, anonUser, true);
                }
                else
                {
                    // update the name field in the company record
                    app.appData.get("DA.UserManagement.UpdateCompany", company);
                    // and its settings, in the columns the modules name (getCompanySettingsDbFields)
                    IBizObj settings = (IBizObj)company.get("settings");
                    settings.put("id", company.get("id"));
                    app.appData.put("DA.UserLogin.UpdateCompanySettings", settings);
                    company.put("treeName", "company");
                    IResults res = app.ruleMgr.execute(context, "renameBizObjInTree", company, "");
                    if (res.ExceptionInfo != null) throw new Exception("Error executing renameBizOjbInTree bizrule from updateCompany", res.ExceptionInfo);

                    // Currently cached so clear the cache so that it will be refreshed when the user next enters
                    if (ActiveCompanyId != null)
                        app.ruleMgr.execute("clearCachedCompanyInfo", ActiveCompanyId);

                    // update contact info
                    app.ruleMgr.execute("updateContact", company.get("contact"), false);
                }
			}
			catch (UserManagementException) {
				throw;
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing updateCompany bizRule.", e);
			}
		}
        
        /// <summary>
        /// defineNewCompanyProfileFromSignUp creates a company together with its admin and anonymous users.
        /// </summary> 
		/// <param name="app"><i>IASPApplication</i> - An instance of the application object.</param>
		/// <param name="company"><i>IBizObj</i> - the company to create</param>
		/// <param name="rootUser"><i>IBizObj</i> - the admin user</param>
		/// <param name="anonUser"><i>IBizObj</i> - the anonymous user</param>
		protected IBizObj defineNewCompanyProfileFromSignUp(IApplication app, IBizObj company, IBizObj rootUser, IBizObj anonUser) {

			try {
                // do not generate id if one already exists
                if (!company.isDirty("id"))  // make sure root id
                    company.put("id", (company.get("parentId") == null ? app.appData.get("userLoginOptions.rootCompanyId") : Guid.NewGuid()));

                company.put("enable", true);

                IBizObj defaultAdminUserGroup = null;
                IBizObj defaultAnonUserGroup = null;
                if (rootUser != null)
                {
                    defaultAdminUserGroup = (IBizObj)((IBizObj)app.appData.get("userLoginOptions.defaultAdminUserGroup")).Clone();

                    rootUser.put("id", Guid.NewGuid());
                    rootUser.put("companyId", company.get("id"));
                    rootUser.put("enable", true);

                    defaultAdminUserGroup.put("id", Guid.NewGuid());
                    defaultAdminUserGroup.put("companyId", company.get("id"));
                    defaultAdminUserGroup.put("dateCreated", DateTime.Now);
                    defaultAdminUserGroup.put("createdBy", rootUser.get("id"));

                    IBizObjList list = app.bizObjMgr.createList("UserGroup");
                    ((IList)list).Add(defaultAdminUserGroup);
                    rootUser.put("groups", list);

                    IResults userRes = app.ruleMgr.execute("setupUserProfile", rootUser);
                    if (userRes.ExceptionInfo != null) throw new UserManagementException("error executing setupUserProfile for admin user.", userRes.ExceptionInfo);
                }

                if (anonUser != null)
                {
                    defaultAnonUserGroup = (IBizObj)((IBizObj)app.appData.get("userLoginOptions.defaultAnonymousUserGroup")).Clone();

                    anonUser.put("id", Guid.NewGuid());
                    anonUser.put("companyId", company.get("id"));
                    anonUser.put("enable", true);

                    defaultAnonUserGroup.put("id", Guid.NewGuid());
                    defaultAnonUserGroup.put("companyId", company.get("id"));
                    defaultAnonUserGroup.put("dateCreated", DateTime.Now);
                    defaultAnonUserGroup.put("createdBy", rootUser.get("id"));

                    IBizObjList list = app.bizObjMgr.createList("UserGroup");
                    ((IList)list).Add(defaultAnonUserGroup);
                    anonUser.put("groups", list);

                    IResults userRes = app.ruleMgr.execute("setupUserProfile", anonUser);
                    if (userRes.ExceptionInfo != null) throw new UserManagementException("error executing setupUserProfile for anonymous user.", userRes.ExceptionInfo);

                    company.put("anonymousId", anonUser.get("id"));
                }

                app.appData.put("DA.UserManagement.CreateCompany", company);
                
                if (company.get("parentId") == null) company.put("parentId",company.get("id"));   
                company.put("treeName", "company");
                IResults res = app.ruleMgr.execute("insertBizObjIntoTree", company, true, true);
                if (res.ExceptionInfo != null) throw new UserManagementException(String.Format("error executing insertBizObjIntoTree for createNewAccount.{0}", company.Xml), res.ExceptionInfo);

				return company;
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing defineNewCompanyProfileFromSignUp bizrule", e);
			}
        }

        /// <summary>
        /// defineNewCompanyProfile creates a company from the configured default profiles.
        /// </summary> 
		/// <param name="app"><i>IASPApplication</i> - An instance of the application object.</param>
		/// <param name="parentId"><i>Guid</i> - guid of the parent system</param>
		/// <param name="companyName"><i>String</i> company name</param>
		/// <param name="adminUserName"><i>String</i> - admin user name</param>
		/// <param name="adminPassword"><i>String</i> password</param>
		/// <param name="anonUserName"><i>String</i> anonymous user name</param>
		/// <param name="anonPassword"><i>String</i> anonymous password</param>
        protected IBizObj defineNewCompanyProfile(IApplication app, Guid parentId,
				String companyName, String adminUserName, String adminPassword, String anonUserName, String anonPassword)
		{           
			try {
                // get profile templates
                IBizObj company = (IBizObj)((IBizObj)app.appData.get("userLoginOptions.defaultCompany")).Clone();
                IBizObj adminUser = (IBizObj)((IBizObj)app.appData.get("userLoginOptions.defaultAdminUser")).Clone();
                IBizObj anonUser = (IBizObj)((IBizObj)app.appData.get("userLoginOptions.defaultAnonymousUser")).Clone();
                IBizObj defaultAnonUserGroup = (IBizObj)app.appData.get("userLoginOptions.defaultAnonymousUserGroup");
                IBizObj defaultAdminUserGroup = (IBizObj)app.appData.get("userLoginOptions.defaultAdminUserGroup");

                // overwrite defaults with those provided by the user
				company.put("parentId", parentId);
                if(companyName !=null && companyName.Length!=0)company.put("name", companyName);
                if(anonUserName !=null && anonUserName.Length!=0)anonUser.put("userName", anonUserName);
                if (anonPassword != null && anonPassword.Length!=0)anonUser.put("password", anonPassword);
                if (adminUserName != null && adminUserName.Length != 0) adminUser.put("userName", adminUserName);
                if (adminPassword != null && adminPassword.Length!=0)adminUser.put("password", adminPassword);

                // call rule to do the rest of the work
                return defineNewCompanyProfileFromSignUp(app, company, adminUser, anonUser);
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing setupDefaultCompanyProfile bizrule", e);
			}
		}

		/// <summary>
		/// <i>updateUserPassword -- </i>
		/// This DAR updates the user password.
		/// The DataAccessRule updates the password in the database for the specific user.
		/// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <param name="newPassword">This is <i>String</i> the new password for the user profile.</param>
		/// <param name="user">This is <i>IBizObj</i> bizobject containing username inforamtion.</param>
		/// <returns>Nothing</returns>
		public void updateUserPassword(IApplication app, IRuleContext context, string newPassword, IBizObj user) {
            if (user == null || newPassword == null) throw new UserManagementException("The user and newPassword params cannot be null."); 
			try {
				user.put("password", newPassword);
				app.appData.get("Data.UserManagement.ChangePassword", user);
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing appData.get(Data.Adm-ChangePassword DAR", e);
			}
		}

        /// <summary>
        /// <i>updateUserInfo</i> -- 
        /// This bizrule updates the user information for the specific user.
        /// </summary>
        /// <param name="app">This is a reference to IASPApplication object.</param>
        /// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
        /// <param name="user">This is IBizObj bizobject containing user information.</param>
        /// <returns>Nothing</returns>
        public void updateUserInfo(IApplication app, IRuleContext context, IBizObj user)
        {
app.Log.println(LoggingLevels.Low, "UU: u0");
            if (user == null) throw new UserManagementException("The user param cannot be null.");

            try
            {
app.Log.println(LoggingLevels.Low, "UU: u1");
                user.put("dateUpdated", DateTime.Now.ToUniversalTime());
                if (user.isNew)
                {
app.Log.println(LoggingLevels.Low, "UU: u2");
                    if (!user.isFieldSet("id"))
                        user.put("id", Guid.NewGuid());
                    if (!user.isFieldSet("companyId"))
                        user.put("companyId", ActiveCompanyId);
                    if (!user.isDirty("dateCreated"))
                        user.put("dateCreated", DateTime.Now.ToUniversalTime());

app.Log.println(LoggingLevels.Low, "UU: u3");
                    app.appData.put("DA.UserManagement.CreateUser", user);
                }
                else
                {
app.Log.println(LoggingLevels.Low, "UU: u4");
                    app.appData.put("DA.UserManagement.UpdateUser", user);
                }
app.Log.println(LoggingLevels.Low, "UU: u5");

                // update contact information flags
                if (user.get("contact.id") != null)
                {
                    IResults res = context.RuleGroup.execute(context, "updateContact", user.get("contact"), false);
app.Log.println(LoggingLevels.Low, "UU: u6");
                    if (res.ExceptionInfo != null) throw res.ExceptionInfo;
app.Log.println(LoggingLevels.Low, "UU: u7");
                }

                // update current user
                if (((Guid)user.get("id")).CompareTo(BaseBizRules.CurrentUser.get("id")) == 0) BaseBizRules.CurrentUser.put("settings", user.get("settings"));

            }
            catch (Exception e)
            {
app.Log.println(LoggingLevels.Low, "UU: u8");
                throw new UserManagementException("Error executing appData.get(Data.Adm-UpdateUser)", e);
            }
app.Log.println(LoggingLevels.Low, "UU: u9");
        }

        /// <summary>
        /// <i>getUserCompanyId bizrule -- </i>
        /// This bizrule method returns the company id of user given
        /// a user id.
        /// </summary>
        /// <param name="app">This is a reference to IASPApplication object.</param>
        /// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
        /// <returns>Guid - company id</returns>
        public Guid getUserCompanyId(IApplication app, IRuleContext context, Guid userId)
        {
            FlexiMap param = new FlexiMap();
            param["userId"] = userId;

            IBizObj company = app.appData.get("DA.UserLogin.GetUserCompanyId", param) as IBizObj;
            return company == null ? null : company.get("id") as Guid;
        }

		/// <summary>
		/// <i>getUserGroupDetails bizrule -- </i>
		/// This bizrule method returns the information about the group in an <i>IBizObj</i> object.
		/// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <returns>BizObj containing the user group details.</returns>
		public IBizObj getUserGroupDetails(IApplication app, IRuleContext context, Guid userGroupId) {
			if (userGroupId == null) throw new UserManagementException("Invalid value passed for userGroupId");
			try {
				FlexiMap param = new FlexiMap();
				param["userGroupId"] = userGroupId;
				
				return app.appData.get("DA.UserManagement.GetUserGroupDetails", param) as IBizObj;
			}
			catch (Exception e) {
				throw new UserManagementException("Error executing getUseruserGroupList", e);
			}

		}

		/// <summary>
		/// <i>getCompanyUserGroups bizrule -- </i>
        /// This bizrule method returns all user groups for the company the user belongs to in an <i>IBizObjList</i> object.
		/// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <returns>Bizlist containing the company's user groups.</returns>
		public IBizObjList getCompanyUserGroups(IApplication app, IRuleContext context, Guid companyId)
        {
            if (companyId == null) companyId = ActiveCompanyId;

			FlexiMap param = new FlexiMap();
			param["companyId"] = companyId;
				
			return (IBizObjList)app.appData.get("DA.UserManagement.GetCompanyUserGroups", param);
		}
        
        public IBizObjList getCompanyUserGroupList(IApplication app, IRuleContext context)
        {
            return getCompanyUserGroups(app, context, ActiveCompanyId);
        }

		/// <summary>
		/// <i>getUserUserGroups bizrule -- </i>
        /// This bizrule method returns the list of user groups a user belongs to in an <i>IBizObjList</i> object.
		/// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <param name="id">This is the user id of the user.</param>
		/// <returns>Bizlist containing the user's user groups.</returns>
        public IBizObjList getUserUserGroups(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap param = new FlexiMap();
                param["userId"] = id;
                return (IBizObjList)app.appData.get("DA.UserLogin.GetUserUserGroups", param);
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error executing getUserUserGroups", e);
            }
        }
        
        /// <summary>
		/// <i>getCompleteUserGroupListWithUserMembership bizrule -- </i>
        /// This bizrule method returns the list of user groups a user belongs to in an <i>IBizObjList</i> object.
        /// This will return all user groups that a user CAN belong to, marking which ones it does convientiently
        /// with a "checked" property.
        /// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <param name="userId">This is the user id of the user.</param>
		/// <returns>List of user group objects.</returns>
        public IBizObjList getCompleteUserGroupListWithUserMembership(IApplication app, IRuleContext context, Guid companyId, Guid userId)
        {
            IRuleGroup ruleGroup = app.ruleMgr.executeAsync(context, "getCompanyUserGroups", null, "", (object)new object[] { companyId });
            ruleGroup.executeAsync(context, "getUserUserGroups", null, "", new object[] { userId });

            ruleGroup.waitForCompletion(true);

            if (ruleGroup.getCallResults(0) is IBizObjList && ruleGroup.getCallResults(1) is IBizObjList)
            {
                IBizObjList companyUserGroup = ruleGroup.getCallResults(0) as IBizObjList;
                IBizObjList userUserGroup = ruleGroup.getCallResults(1) as IBizObjList;
                foreach (IBizObj ugInfo in userUserGroup)
                {
                    IBizObj cur = companyUserGroup.search("id", ugInfo.get("id") as Guid);
                    if (cur != null) cur.put("checked", true);
                }

                return companyUserGroup;
            }
            else
            {
                if (ruleGroup.getExceptionInfo(0) != null) throw ruleGroup.getExceptionInfo(0);
                if (ruleGroup.getExceptionInfo(1) != null) throw ruleGroup.getExceptionInfo(1);
                throw new UserManagementException("Unable to retriever user or company user group information");
            }
        }

        /// <summary>
		/// <i>getCompanyUserList bizrule -- </i>
        /// This bizrule method returns a list of users that belongs to a particular company in an <i>IBizObjList</i> object.
		/// </summary>
		/// <param name="app">This is a reference to IASPApplication object.</param>
		/// <param name="context">This is a reference to IRuleContext object provided by the rule system.</param>
		/// <param name="companyId">This is the id of the company whose users the call is to retrieve</param>
        /// <returns>BizObj or bizlist containing user and contact info</returns>
        public IBizObjList getCompanyUserList(IApplication app, IRuleContext context, Guid companyId, IBizObj criteria)
        {
            if (companyId == null) throw new UserManagementException("The companyId param cannot be null.");

            try
            {
                bool useFullUserInfo = context.get("UserListFullDetails") is bool ? (bool)context.get("UserListFullDetails") : false;
                DetailLevel detailLevel = useFullUserInfo ? DetailLevel.fullDetails : DetailLevel.basicDetails;

                FlexiMap param = new FlexiMap();
                param["companyId"] = companyId;
                param["detailLevel"] = detailLevel;
                IResults res = context.RuleGroup.execute(context, "getContacts", param, app.appData.get("CompanyUserContactsFilter"));
                IBizObjList contacts = res.CallResults as IBizObjList;

                param["criteria"] = criteria;
                IBizObjList users = app.appData.get(useFullUserInfo ? "DA.UserLogin.GetCompanyUsersWithFullDetail" : "DA.UserLogin.GetCompanyUsers", param) as IBizObjList;

                res = context.RuleGroup.execute("getCachedCompanyInfo", companyId);
                IBizObj cachedCompanyInfo = res.CallResults as IBizObj;
                Guid anonUserId = cachedCompanyInfo.get("anonymousId") as Guid;
                foreach (IBizObj user in users)
                {
                    IBizObj contact = contacts.search("id", user.KeyValue);
                    if (contact != null) user.put("contact", contact);
                    if (anonUserId == (Guid)user.get("id")) user.put("isCompanyDefaultAnonymousUser", true);

                    // don't set dirty flags
                    user.clearDirtyFlags();
                    user.isNew = false;
                }

                return users; // .../users/user
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error executing getUseruserGroupList", e);
            }
        }

        public IBizObjList filterCompanyUserGroupAppFunction(IApplication app, IBizObj userGroup, IBizObj filterSortCriteria)
        {
            try
            {
                if (userGroup == null) throw new Exception("required parameter companyId is null");
                FlexiMap param = new FlexiMap();
                param["criteria"] = String.Format("g.companyId = '{0}'", userGroup.get("companyId"));

                if (filterSortCriteria != null)
                {
                    IBizObjList filterOptions = filterSortCriteria.get("filterOptions") as IBizObjList;
                    foreach (IBizObj option in filterOptions)
                    {
                        if (option.get("field").ToString().ToUpper() == "ALL") break;

                        // filter by user group name
                        if ("usergroup".Equals(option.get("field").ToString().ToLower()))
                        {
                            String username = option.get("value").ToString().Replace("'", "''");
                            int criteria = Convert.ToInt16(option.get("criteria"));
                            if (criteria == 1) param["criteria"] = String.Format("g.name='{0}'", username);
                            else if (criteria == 2) param["criteria"] = String.Format("g.name like '%{0}%'", username);
                            else if (criteria == 3) param["criteria"] = String.Format("g.name like '{0}%'", username);
                            else if (criteria == 4) param["criteria"] = String.Format("g.name like '%{0}'", username);
                        }
                    }

                }
                return (IBizObjList)app.appData.get("Data.UserManagement.GetCompanyUserGroups", param);
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error executing filterCompanyUserGroupAppFunction bizrule.", e);
            }
        }

        protected void setUserGroupPrivileges(IApplication app, IBizObj userGrp)
		{
			FlexiMap param = new FlexiMap();
			IBizObjList privList = (IBizObjList)userGrp.get("appPrivileges");
			if (privList.numElements > 0) {
				// remove privs before updating them
				app.appData.get("Data.UserManagement.ClearGroupPrivileges", userGrp);
				for (int j = 0; j < privList.numElements; j++) {
                    IBizObj priv = privList[j];
                    if (!"-1".Equals(priv.get("privilege").ToString()))
                    {
                        param["albumId"] = priv.get("id").ToString();
                        param["privilege"] = priv.get("privilege");
                        param["groupId"] = userGrp.get("id");
                        app.appData.get("Data.UserManagement.SetPrivilegeLevel", param);
                    }
                    else privList.removeAt(j--);
				}
			}
		}

        public void setUserUserGroupMembership(IApplication app, IRuleContext context, Guid userId, IBizObjList groupsToRemove, IBizObjList groupsToAdd)
        {
            try
            {
                if (userId != null)
                {
                    FlexiMap param = new FlexiMap();
                    param["userId"] = userId;
                    if (groupsToRemove != null)
                    {
                        foreach (IBizObj group in groupsToRemove)
                        {
                            param["userGroupId"] = group.get("id");
                            app.appData.put("DA.UserManagement.DeleteUserGroupLinkFromUser", param);
                        }
                    }
                    if (groupsToAdd != null)
                    {
                        foreach (IBizObj group in groupsToAdd)
                        {
							param["id"] = new Guid();
                            param["userGroupId"] = group.get("id");
                            param["userId"] = userId;
							param["name"] = group.get("name");
                            app.appData.put("DA.UserManagement.AddUserToGroup", param);
                        }
                    }
                    // send notification of the update
                    IBizObj user = app.appData.get("DA.UserLogin.GetUserDetails", param) as IBizObj;
                    if (user == null) throw new UserManagementException("Unable to find user with provided id");
                    LoginMgr.userUpdated(user, user.get("groups") as IBizObjList);
                }
            }
            catch (Exception e)
            {
                throw new UserManagementException("Error exexuting setUserUserGroupMembership.", e);
            }
        }
        protected Boolean canUserManageCompany(IApplication app, Guid companyId)
        {
            Debug.Assert(companyId != null);
            Guid userCompanyId = (Guid)app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
            Debug.Assert(userCompanyId != null);

            FlexiMap param = new FlexiMap();
            param["id"] = companyId;
            param["companyId"] = companyId;
            param["parentHostId"] = userCompanyId;

            IBizObjList list = (IBizObjList)app.appData.get("Data.UserManagement.GetUserManageCompanyInfo", param);
            IBizObj company = app.appData.get("DA.UserLogin.GetCompany", param) as IBizObj;

            // must be an entry in the matching table and the parent of the company must be able to create child companies
            return (list.numElements == 0 || !(Boolean)company.get("limits.canCreateChildCompanies")) ? false : true;
        }

        protected Boolean canCompanyCreateChildCompanies(IApplication app, Guid companyId)
		{
            try
            {
                if (companyId == null) return false;

                // call query to see if the parent company for this user id has the ability to create new companies
                FlexiMap param = new FlexiMap();
                param["companyid"] = companyId;

                IBizObj company = app.appData.get("DA.UserManagement.GetCompanyCanHaveChildren", param) as IBizObj;
                return ((int)company.get("limits.canCreateChildCompanies") == 0) ? false : true;
            }
            catch (Exception e)
            {
                throw new UserManagementException("Invalid company Id. No record found in the Company table for id: " + companyId.ToString(), e);
            }
		} //canCompanyCreateChildCompanies(...)

		protected void InsertCompanyRelations(IApplication app, Guid parentId, Guid companyId) 
		{
			try {
				// get the link to the company table
				FlexiMap param = new FlexiMap();
				param["companyId"] = companyId;
				param["parentId"] = parentId != null ? parentId : companyId;

				IBizObjList list = (IBizObjList)app.appData.get("Data.UserLogin.GetCompanyParentPath", param);
				foreach(IBizObj rec in list) {
					param["parentHostId"] = rec.get("parentHostId");
					app.appData.get("Data.UserManagement.InsertCompanyRelations", param);
				}
				param["parentHostId"] = companyId;
				app.appData.get("Data.UserManagement.InsertCompanyRelations", param);
			}
			catch (Exception e) {
				throw new UserManagementException("Error exexuting InsertCompanyRelations.", e);
			}
		}

        /// <summary>
        /// generateUserId generates a unique user id for the new user based on firstname, lastname and middlename.
        /// <p>If the generated user id already exists, an incremental integer is added to make it unique.</p>
        /// </summary> 
		/// <param name="app"><i>IASPApplication</i> - An instance of the application object.</param>
		/// <param name="context"><i>IRuleContext</i> - An instance of the rule context.</param> 
        /// <param name="appId"><i>String</i> - application id</param>
		/// <param name="user"><i>IBizObj</i> - Object containing user information</param>
        /// <returns> 
        /// String - Newly generated unique user id.
        /// </returns>
        public string generateUserId(IApplication app, IRuleContext context, string appId, IBizObj user)
        {
            decimal clientId = 0;
            decimal userAccountId = -1;
            try
            {
                if (user == null) throw new UserManagementException("user is null.");
                clientId = Convert.ToDecimal(user.get("client.id"));
                userAccountId = Convert.ToDecimal(user.get("userAccountId"));
                
                //first.last#
                String lname = user.get("lastName").ToString().Trim();
                String fname = user.get("firstName").ToString();
                String mname = user.get("middleName") == null ? "" : user.get("middleName").ToString().Trim(); //middle name is optional

                string userId = String.Format("{0}.{1}{2}", fname, mname.Length > 0 ? mname.Substring(0, 1) + "." : "", lname);       
                
                //remove special characters
                userId = userId.Replace(" ", "");
                userId = userId.Replace("<", "");
                userId = userId.Replace(">", "");
                userId = userId.Replace("&", "");
                userId = userId.Replace("[", "");
                userId = userId.Replace("]", "");
                userId = userId.Replace("%", "");
                userId = userId.Replace("!", "");

                MatchCollection matches = new Regex(app.appData["InvalidUserIdRegex"].ToString()).Matches(userId);
                foreach (Match match in matches)
                {
                    if (match.Success) userId = userId.Replace(match.Groups[0].Value, "");
                }

                // minimum of 6 characters - if less, pad with 0s
                if (userId.Length < 7) userId = String.Format("{0}{1}", userId.PadRight(6, '0'), 1);

                user.put("newUserId", String.Format("{0}%", userId));
                IBizObjList list = (IBizObjList)app.appData.get("Data.ClientManagement.GetClientUserIds", user);
                if (list.numElements > 0)
                {
                    // need to find the largest id that matches the new user name
                    IBizObj oldUserInfo = list[0];
                    String oldId = oldUserInfo.get("userId").ToString();
                    oldId.Trim();

                    Match match = new Regex(".*?(\\d+).*").Match(oldId);
                    if (match.Success)
                    {
                        int id = Convert.ToInt32(match.Groups[1].Value);
                        userId = String.Format("{0}{1}", oldId.Substring(0, oldId.IndexOf(id.ToString())), ++id); // need to preserve the underscores
                    }
                    else userId = String.Format("{0}{1}", userId, 1);

                }

                return userId;
            }
            catch (UserManagementException)
            {
                throw;
            }
            catch (Exception e)
            {
                string errMsg = String.Format("An error occurred executing {0}. Error and Stack Message: {1} {2}", 
                    "generateUserId", e.Message, e.StackTrace);
                BaseBizRule.App.Log.println(LoggingLevels.Low, errMsg);
                throw;
            }

        }
    }

}
