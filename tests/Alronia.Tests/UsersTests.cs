/*
 * Exercises the users modules end to end by executing their named rules on the shared application
 * from TestSite, then checking results, stored rows and the current security principal. Almost
 * every step goes through run, which turns a rule's ExceptionInfo into a thrown exception so a
 * failing rule fails the test with its cause. The login helper builds a User bizobj with only
 * userName and password and runs loginUser, which changes App.securityMgr.currentPrincipal for
 * every later rule, so many tests log in again before acting. Tests that need their own session
 * create a session application, make it Application.currentApp and put App back in a finally
 * block. Rows the rules can't create are inserted or read with TestSite.Query, and fresh Guids
 * keep each run's records apart from earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Gui;
using Swaf.Security;
using UserLogin;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The users modules (UserLogin, UserManagement, sessions, localization, ...) through their rules.</summary>
	[Collection("database")]
	public class UsersTests
	{
		/// <summary>
		/// Every test in the class shares the one application that TestSite creates on first use,
		/// together with its database and its current principal.
		/// </summary>
		static IApplication App { get { return TestSite.App; } }
		/// <summary>
		/// The id of the company whose short name is main, as the company tests check; principal
		/// info and company ids are compared against it throughout.
		/// </summary>
		static readonly BGuid.Guid Main = new BGuid.Guid("c0000000-0000-4000-8000-000000000001");

		[Fact]
		public void AUserLogsInWithItsPasswordOnlyAndLogsOffToTheAnonymousUser()
		{
			// A wrong password gives InvalidUserPassword; the principal is only inspected after
			// the successful login below.
			Assert.Equal(UserLoginResult.InvalidUserPassword, login("admin@main", "nope").UserLoginResultInfo);

			// The part after @ names the company; the principal that results carries the bare user
			// name and Main as its activeCompanyId.
			Assert.Equal(UserLoginResult.ValidUserPassword, login("admin@main", "admin").UserLoginResultInfo);
			ISecurityPrincipal principal = App.securityMgr.currentPrincipal;
			Assert.Equal("admin", principal.userName);
			Assert.Equal(Main, principal.additionalInfo.get("activeCompanyId"));
			// getPrivilege gives the granted level for a known app function and None for a name
			// with no grant at all.
			Assert.Equal(Privileges.Delete, principal.getPrivilege("AppFunctions.ManageArticles"));
			Assert.Equal(Privileges.None, principal.getPrivilege("AppFunctions.NoSuchFunction"));

			// After logoffUser the current principal is the anonymous user, which holds no
			// privilege on the same function.
			run("logoffUser", false);
			Assert.Equal("anon", App.securityMgr.currentPrincipal.userName);
			Assert.Equal(Privileges.None, App.securityMgr.currentPrincipal.getPrivilege("AppFunctions.ManageArticles"));
		}

		[Fact]
		public void APrincipalsXmlKeepsItsUserNameAlsoAfterABinaryCopy()
		{
			// The User is built in memory only and never stored; createPrincipal wraps it under
			// the same user name with null as its third argument.
			IBizObj user = App.bizObjMgr.create("User");
			user.put("id", new BGuid.Guid("a0000000-0000-4000-8000-000000000001"));
			// The apostrophe checks that the written Xml gives back the exact name when read as an
			// attribute value.
			user.put("userName", "o'brien");
			user.put("companyId", Main);
			user.put("activeCompanyId", Main);
			ISecurityPrincipal p = App.securityMgr.createPrincipal("o'brien", user, null);
			// The previous principal is kept so the finally block can put it back and later tests
			// don't run as this unsaved user.
			ISecurityPrincipal before = App.securityMgr.currentPrincipal;
			// The resource sets are filled for the current principal when the xml is written.
			App.securityMgr.currentPrincipal = p;
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// LoadXml throws on markup that isn't well formed, so this step also checks the
				// Xml itself.
				doc.LoadXml(p.Xml);
				Assert.Equal("o'brien", doc.DocumentElement.GetAttribute("userName"));

				MemoryStream stream = new MemoryStream();
				new BinaryFormatter().Serialize(stream, p);
				// The stream is rewound because Deserialize reads from the current position, which
				// Serialize left at the end.
				stream.Position = 0;
				ISecurityPrincipal copy = (ISecurityPrincipal)new BinaryFormatter().Deserialize(stream);
				doc.LoadXml(copy.Xml);
				// The copy must still write a SecurityPrincipal root element with the same user
				// name.
				Assert.Equal("SecurityPrincipal", doc.DocumentElement.Name);
				Assert.Equal("o'brien", doc.DocumentElement.GetAttribute("userName"));
			}
			finally
			{
				App.securityMgr.currentPrincipal = before;
			}
		}

		[Fact]
		public void AResourcesXmlHoldsItsChildResourcesInsideItsElement()
		{
			// A parent resource with one child put into its resources map under the child's name.
			TestResource parent = new TestResource("Reports", Privileges.ReadOnly);
			parent.resources.put("Sales", new TestResource("Sales", Privileges.Delete));
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(parent.Xml);
			Assert.Equal("Reports", doc.DocumentElement.GetAttribute("name"));
			// The first child of the parent's element is a Resources element, so children are
			// written inside the parent rather than beside it.
			Assert.Equal("Resources", doc.DocumentElement.FirstChild.Name);
		}

		[Fact]
		public void AResourceKeepsItsBizObjNameThroughABinaryCopy()
		{
			// Reading App creates the shared application if no earlier test did, so the resource
			// below is built while it runs.
			Assert.NotNull(App);
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			// The bizObj attribute is what the XmlNode constructor stores in bizObjName, which
			// BizObjName exposes.
			doc.LoadXml("<Test name=\"Reports\" bizObj=\"ReportResource\"/>");
			MemoryStream stream = new MemoryStream();
			// Deserialize rebuilds the object through the private serialization constructor of
			// TestResource.
			new BinaryFormatter().Serialize(stream, new TestResource(doc.DocumentElement));
			stream.Position = 0;
			Assert.Equal("ReportResource", ((TestResource)new BinaryFormatter().Deserialize(stream)).BizObjName);
		}

		[Fact]
		public void ARuleWhoseSecurityNamesAnInputIsRefusedWhenCalledWithoutInputs()
		{
			// The decorator value holds a {0} placeholder while NoInputsRule has null inputParams;
			// Record.Exception returns null when nothing is thrown, which makes IsAssignableFrom
			// fail, so preRuleExecution must throw a BaseSecurityException or a subtype.
			DynSecurityRuleDecorator deco = new DynSecurityRuleDecorator("security", "Reports{0}", null);
			Assert.IsAssignableFrom<BaseSecurityException>(Record.Exception(() => deco.preRuleExecution(new NoInputsRule())));
		}

		/// <summary>
		/// A minimal concrete ResourceBase: Serializable plus the serialization constructor let
		/// BinaryFormatter rebuild it, newInstance makes the base create children of the same type,
		/// and BizObjName reads the protected bizObjName.
		/// </summary>
		[Serializable]
		class TestResource : ResourceBase
		{
			public TestResource(string name, Privileges privilege) : base(name, privilege) { }
			public TestResource(System.Xml.XmlNode node) : base(node) { }
			TestResource(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
			public string BizObjName { get { return bizObjName; } }
			protected override IResource newInstance(string name, Privileges privilege) { return new TestResource(name, privilege); }
		}

		/// <summary>
		/// An IRunningRule with no info, parent or inputs; its decoratorValue overloads give null
		/// or the supplied default, and it exists only to be handed to the decorator.
		/// </summary>
		class NoInputsRule : IRunningRule
		{
			public long UniqueId { get { return 1; } }
			public IRuleInfo Info { get { return null; } }
			public object this[string name] { get { return null; } set { } }
			public IRunningRule Parent { get { return null; } }
			public string decoratorValue(string decoratorName) { return null; }
			public string decoratorValue(string decoratorName, string defaultValue) { return defaultValue; }
			public object[] inputParams { get { return null; } }
		}

		[Fact]
		public void TheCompanyIsFoundByDomainShortNameAndId()
		{
			Assert.Equal("main", ((IBizObj)run("getCompany", Main)).get("shortName"));
			// The host of localhost resolves to the root company, which has no parentId and
			// exposes its settings and limits through dotted paths.
			CompanyDomainInfo byHost = (CompanyDomainInfo)run("getCompanyFromDomainName", new Uri("http://localhost/"));
			Assert.Equal(Main, byHost.Company.get("id"));
			Assert.Null(byHost.Company.get("parentId"));
			// Assert.Equal here compares boxed values with Equals, so the stored values must be an
			// int and a bool, not other numeric or text types.
			Assert.Equal(30, byHost.Company.get("settings.rememberMeTimoutInDays"));
			Assert.Equal(true, byHost.Company.get("limits.canCreateChildCompanies"));
			// an unknown host gets the root company
			Assert.Equal(Main, ((CompanyDomainInfo)run("getCompanyFromDomainName", new Uri("http://unknown.example:8080/"))).Company.get("id"));

			Assert.Equal("Localhost Site", ((IBizObj)run("getCompanyByShortName", "main")).get("name"));
			// An unknown short name yields null rather than an exception.
			Assert.Null(run("getCompanyByShortName", "nosuchcompany"));
			Assert.Equal("main", ((IBizObj)run("getCompany", Main)).get("shortName"));
			// Assert.Same needs both calls to return the very same object, so the company info
			// comes from a cache rather than being rebuilt each call.
			Assert.Same(run("getCachedCompanyInfo", Main), run("getCachedCompanyInfo", Main));
			login("admin@main", "admin");
			// The two view checks leave the current principal as the anonymous user, as the next
			// assert shows, even though admin logged in just before.
			Assert.Equal(false, run("checkCurrentUserAgainstUiViewName", "main_Page_View"));
			Assert.Equal(true, run("checkCurrentUserAgainstUiViewName", "newgui_Page_View"));
			Assert.Equal("anon", App.securityMgr.currentPrincipal.userName);

			// With false the child list still includes Main itself, since the search finds it and
			// reads its null parentId.
			IBizObjList children = (IBizObjList)run("getChildCompanies", Main, false);
			Assert.Null(children.search("id", Main).get("parentId"));
		}

		[Fact]
		public void SessionStateIsSavedAndRestored()
		{
			// A unique session key so the stored state row read below belongs to this run only.
			string key = "s" + Guid.NewGuid().ToString("N");
			Hashtable start = new Hashtable();
			start["testval"] = "kept";
			// The start map seeds the session's values; testval is read back from the stored state
			// below.
			IApplication sApp = ((ISessionAppManagement)App).createSessionApplication(key, false, start);
			try
			{
				// Rules run through sApp see it as the current application until the finally block
				// restores App.
				Application.currentApp = sApp;
				Assert.Equal(UserLoginResult.ValidUserPassword, ((LoginResult)run(sApp, "loginUser", user("admin@main", "admin"))).UserLoginResultInfo);
				// With true the session state is written to the database, where the data access
				// call below reads it by sessionId.
				run(sApp, "updateSessionState", true);

				IBizObj state = (IBizObj)App.appData.get("DA.Alronia.GetSessionState", map("sessionId", key));
				Assert.Equal("admin", state.get("userName"));
				// The sessionState column holds the bytes of a BinaryFormatter-serialized IMap.
				IMap restored = (IMap)new BinaryFormatter().Deserialize(new MemoryStream((byte[])state.get("sessionState")));
				Assert.Equal("kept", restored.get("testval"));
			}
			finally
			{
				Application.currentApp = App;
			}
		}

		[Fact]
		public void UrlRemappingsAreStoredWithTheCompany()
		{
			login("admin@main", "admin");
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj mapping = App.bizObjMgr.create("PageUrlMapping");
			mapping.put("id", id);
			mapping.put("mappedUrl", "/m" + id);
			mapping.put("siteUrl", "/page.aspx?id=1");
			// The cached info of Main is cleared after each change so the following read doesn't
			// return the company info cached before it.
			run("updateCompanyUrlRemappings", mapping);
			run("clearCachedCompanyInfo", Main);
			Assert.Equal("/m" + id, ((IBizObjList)run("getCompanyUrlRemappings")).search("id", id).get("mappedUrl"));

			run("deleteCompanyUrlRemapping", id);
			run("clearCachedCompanyInfo", Main);
			// search returns null when no element has the id, which proves the delete.
			Assert.Null(((IBizObjList)run("getCompanyUrlRemappings")).search("id", id));
		}

		[Fact]
		public void APageListedAsSecureIsSecureUntilDeleted()
		{
			login("admin@main", "admin");
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj page = App.bizObjMgr.create("SecurePage");
			page.put("id", id);
			page.put("pageName", "/" + id + ".aspx");
			run("updateSecurePage", page);
			// Only the exact stored page name is secure; another path on the same site is not.
			Assert.Equal(true, run("isSecurePage", "/" + id + ".aspx"));
			Assert.Equal(false, run("isSecurePage", "/other.aspx"));
			// The page was sent without a companyId yet is listed with Main's, the company of the
			// admin logged in above.
			Assert.Equal(Main, ((IBizObjList)run("getSecurePages")).search("id", id).get("companyId"));

			run("deleteSecurePage", id);
			Assert.Null(((IBizObjList)run("getSecurePages")).search("id", id));
		}

		[Fact]
		public void AFileIsStoredInACompanyCacheAndReadBack()
		{
			login("admin@main", "admin");
			// A random eight-character cache name so each run uses a new cache.
			string cache = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// With true a name not seen before is returned and then listed, so the call registered
			// the cache.
			Assert.Equal(cache, ((IBizObj)run("getFileSysCacheDetailsFromName", cache, true)).get("name"));
			Assert.NotNull(((IBizObjList)run("getFileSysCaches")).search("name", cache));

			IBizObj file = App.bizObjMgr.create("FileSysFile");
			file.put("name", "note.txt");
			file.put("cacheName", cache);
			file.put("parentName", "docs");
			// The three bytes are the text the assertion below reads back from the written file.
			file.put("data", new Binary(new byte[] { 65, 66, 67 }));
			// updateFileSysFile returns the full path of the file it wrote.
			string path = (string)run("updateFileSysFile", file);
			Assert.Equal("ABC", File.ReadAllText(path));

			IBizObj info = App.bizObjMgr.create("FileSysFile");
			info.put("cacheName", cache);
			info.put("baseDirectory", "docs");
			info.put("name", "note.txt");
			info.put("includeBinary", true);
			// The file is found by cache, directory and name; size comes back as a long, hence 3L.
			IBizObj details = (IBizObj)run("getFileSysFileDetails", info);
			Assert.Equal(3L, details.get("size"));
			// The file URL is built from /filesys/, the company short name, the cache, the
			// directory and the file name.
			Assert.Equal("/filesys/main/" + cache + "/docs/note.txt", ((IBizObjList)run("getFileSysFiles", info))[0].get("fileUrl"));

			run("deleteFileSysFiles", "docs", run("getFileSysFiles", info), cache);
			Assert.False(File.Exists(path));
			// Two levels above the file is the cache directory, removed with its contents so the
			// run leaves nothing behind.
			Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);
		}

		[Fact]
		public void AChildCompanyIsSignedUpRenamedAndDeletedWithItsContacts()
		{
			login("admin@main", "admin");
			string shortName = "c" + Guid.NewGuid().ToString("N").Substring(0, 10);
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj company = App.bizObjMgr.create("Company");
			company.put("id", id);
			company.put("parentId", Main);
			company.put("name", "Child " + shortName);
			company.put("shortName", shortName);
			// A new id with Main as parentId makes updateCompany sign up a child company rather
			// than change one.
			run("updateCompany", company);

			// the sign-up made its admin (default password) with the default admin group
			Assert.Equal(UserLoginResult.ValidUserPassword, login("admin@" + shortName, "p@ssword").UserLoginResultInfo);
			// The child's admin has Delete on ManageUsers and the child company starts with two
			// user groups.
			Assert.Equal(Privileges.Delete, App.securityMgr.currentPrincipal.getPrivilege("AppFunctions.ManageUsers"));
			Assert.Equal(2, ((IBizObjList)run("getCompanyUserGroups", id)).numElements);
			Assert.Equal(id, ((IBizObjList)run("getChildCompanies", Main, true)).search("shortName", shortName).get("id"));

			// Main's admin logs in again because the child's admin is the current principal after
			// the login above.
			login("admin@main", "admin");
			IBizObj stored = (IBizObj)run("getCompany", id);
			stored.put("name", "Renamed " + shortName);
			run("updateCompany", stored);
			Assert.Equal("Renamed " + shortName, ((IBizObj)run("getCompanyByShortName", shortName)).get("name"));

			// The BGuid becomes a System.Guid because TestSite.Query passes its value straight to
			// the database parameter.
			Guid rawId = (Guid)id.ToType(typeof(Guid), null);
			// A contact is inserted directly for the child company so its removal by deleteCompany
			// can be checked.
			TestSite.Query("INSERT INTO Contacts (id, companyId, firstName) VALUES (newid(), @p, 'Dee')", rawId);
			run("deleteCompany", id);
			Assert.Null(run("getCompany", id));
			// count(*) comes back as an int, so it compares equal to the boxed 0.
			Assert.Equal(0, TestSite.Query("SELECT count(*) FROM Contacts WHERE companyId = @p", rawId));
			// The deleted company's admin can no longer log in.
			Assert.Equal(UserLoginResult.InvalidUserPassword, login("admin@" + shortName, "p@ssword").UserLoginResultInfo);
			// the root company is not deleted, nor its contacts
			login("admin@main", "admin");
			// run would throw if the rule failed, so deleting the root completes without error yet
			// the company stays.
			run("deleteCompany", Main);
			Assert.NotNull(run("getCompany", Main));
		}

		[Fact]
		public void AGroupIsAddedGivenAppFunctionsAndDeleted()
		{
			login("admin@main", "admin");
			// The seeded group with this id is named Administrators.
			Assert.Equal("Administrators", ((IBizObjList)run("getCompanyUserGroups", Main)).search("id", new BGuid.Guid("b0000000-0000-4000-8000-000000000001")).get("name"));

			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj group = App.bizObjMgr.create("UserGroup");
			group.put("id", id);
			group.put("name", "Editors " + id);
			// insertNew adds a new privilege entry to the group's own appPrivileges list before it
			// is stored.
			IBizObj priv = ((IBizObjList)group.get("appPrivileges")).insertNew();
			priv.put("id", "ManageArticles");
			// Privileges are stored as the enum's int value and read back as int below.
			priv.put("privilege", (int)Privileges.Edit);
			run("updateGroup", group);

			IBizObj grant = App.bizObjMgr.create("AppFunction");
			grant.put("id", "ManageUsers");
			grant.put("privilege", (int)Privileges.ReadOnly);
			// Granting ManageUsers keeps the earlier ManageArticles entry, as both asserts below
			// show.
			run("updateUserGroupAppFunctions", id, grant);
			IBizObjList privileges = (IBizObjList)((IBizObj)run("getUserGroupDetails", id)).get("appPrivileges");
			Assert.Equal((int)Privileges.Edit, privileges.search("id", "ManageArticles").get("privilege"));
			Assert.Equal((int)Privileges.ReadOnly, privileges.search("id", "ManageUsers").get("privilege"));

			run("deleteGroup", id);
			Assert.Null(run("getUserGroupDetails", id));
		}

		[Fact]
		public void GroupsWithNoAppFunctionsAreListedWithNoneBeforeAndAfterOthers()
		{
			login("admin@main", "admin");
			// the list comes in group id order: one new group before the seeded ones, one after
			string tail = "-0000-4000-8000-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			foreach (string head in new[] { "00000000", "ffffffff" })
			{
				IBizObj group = App.bizObjMgr.create("UserGroup");
				group.put("id", new BGuid.Guid(head + tail));
				group.put("name", "Empty " + head + tail);
				run("updateGroup", group);
			}
			IBizObjList groups = (IBizObjList)run("getCompanyUserGroups", Main);
			// A group with no app functions has an empty list, not null, which the cast and
			// numElements would fail on.
			Assert.Equal(0, ((IBizObjList)groups.search("id", new BGuid.Guid("00000000" + tail)).get("appPrivileges")).numElements);
			// Each listed group must have as many privileges as its own details, so the empty
			// groups at both ends neither take nor lose entries from the others.
			foreach (IBizObj group in groups)
				Assert.Equal(((IBizObjList)((IBizObj)run("getUserGroupDetails", group.get("id"))).get("appPrivileges")).numElements, ((IBizObjList)group.get("appPrivileges")).numElements);
		}

		[Fact]
		public void ARegisteredUserCanResetItsPassword()
		{
			login("admin@main", "admin");
			// A random user name and an email address built from it.
			string name = "r" + Guid.NewGuid().ToString("N").Substring(0, 10), email = name + "@example.com";
			BGuid.Guid regId = new BGuid.Guid(Guid.NewGuid());
			IBizObj reg = App.bizObjMgr.create("UserRegistration");
			reg.put("id", regId);
			reg.put("userName", name);
			reg.put("password", "first");
			reg.put("email", email);
			// Validation returns null when neither the name nor the email is in use.
			Assert.Null(run("validateUserRegistration", reg));
			run("setupUserRegistration", reg);
			// Reading the registration back only has to run without error.
			run("getUserRegistration", regId);
			Assert.Equal(UserLoginResult.ValidUserPassword, login(name + "@main", "first").UserLoginResultInfo);
			// Once registered, the same data gives both error keys, name first and email second.
			Assert.Equal(new[] { "Error-UserIdAlreadyInUse", "Error-EmailAddressAlreadyInUse" }, (List<string>)run("validateUserRegistration", reg));

			IBizObj request = App.bizObjMgr.create("UserPasswordResetRequest");
			request.put("email", email);
			run("updateResetPasswordRequest", request);
			// The rule's result isn't used; the request's id is read from its table by email.
			BGuid.Guid requestId = new BGuid.Guid((Guid)TestSite.Query("SELECT id FROM UserPasswordResetRequests WHERE email = @p", email));
			IBizObj open = (IBizObj)run("getResetPasswordRequest", requestId);
			open.put("password", "second");
			// Storing the open request with a password completes it and sets the user's password.
			run("updateResetPasswordRequest", open);

			Assert.Equal(UserLoginResult.InvalidUserPassword, login(name + "@main", "first").UserLoginResultInfo);
			Assert.Equal(UserLoginResult.ValidUserPassword, login(name + "@main", "second").UserLoginResultInfo);
			Assert.NotNull(((IBizObj)run("getResetPasswordRequest", requestId)).get("dateCompleted"));
			// a completed request changes nothing any more
			open.put("password", "third");
			run("updateResetPasswordRequest", open);
			// The login with the third password fails, so the earlier password is unchanged.
			Assert.Equal(UserLoginResult.InvalidUserPassword, login(name + "@main", "third").UserLoginResultInfo);
		}

		[Fact]
		public void ASessionIsListedWithItsDetailsAndArticleViews()
		{
			string key = "v" + Guid.NewGuid().ToString("N");
			Hashtable start = new Hashtable();
			start["browserInfo"] = "TestBrowser";
			// The start values become the session's browser info and IP, read back from the
			// session detail.
			start["userIP"] = "10.9.8.7";
			IApplication sApp = ((ISessionAppManagement)App).createSessionApplication(key, false, start);
			try
			{
				Application.currentApp = sApp;
				// Logging in within the session application records a login under this session
				// key.
				run(sApp, "loginUser", user("admin@main", "admin"));
			}
			finally
			{
				Application.currentApp = App;
			}
			// An article view is inserted directly for the same session key.
			TestSite.Query("INSERT INTO ArticleViews (id, sessionId, viewTime) VALUES (newid(), @p, GetDate())", key);

			login("admin@main", "admin");
			// The list may hold null elements, so each one is checked before reading its
			// sessionId.
			IBizObjList sessions = (IBizObjList)run("getUserSessions", new FlexiMap(), null);
			bool listed = false;
			for (int i = 0; i < sessions.numElements; i++)
				listed |= sessions[i] != null && key.Equals(sessions[i].get("sessionId"));
			Assert.True(listed);
			IBizObj detail = (IBizObj)run("getUserSessionDetail", key);
			// The detail reaches the login and its user through dotted paths.
			Assert.Equal("TestBrowser", detail.get("userLogin.browserInfo"));
			Assert.Equal("admin", detail.get("userLogin.user.userName"));
			Assert.Equal(1, ((IBizObjList)run("getUserSessionArticleViews", key)).numElements);
		}

		[Fact]
		public void ATranslationIsCreatedRenamedGivenUiTextsAndRemoved()
		{
			login("admin@main", "admin");
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj translation = App.bizObjMgr.create("Translation");
			translation.put("id", id);
			translation.put("name", "Spanish " + id);
			// The seeded language with this id has the English name Spanish, as checked below.
			translation.put("language.id", new BGuid.Guid("d0000000-0000-4000-8000-000000000002"));
			run("createUpdateTranslation", translation);
			IBizObj stored = ((IBizObjList)run("getAllTranslations")).search("id", id);
			Assert.Equal("Spanish", stored.get("language.englishName"));
			stored.put("name", "Castellano " + id);
			// The same rule creates a translation and updates an existing one.
			run("createUpdateTranslation", stored);
			Assert.Equal("Castellano " + id, ((IBizObjList)run("getAllTranslations")).search("id", id).get("name"));

			string view = "view" + Guid.NewGuid().ToString("N");
			// A control field row is inserted directly with a new text id for a unique view name.
			TestSite.Query("INSERT INTO UiControlFields (viewName, fieldName, textId) VALUES (@p, 'title', newid())", view);
			IBizObj field = ((IBizObjList)run("getUiViewControlFields", view))[0];
			// The field's textId is taken from its native.textId before the translated text is
			// set.
			field.put("textId", field.get("native.textId"));
			field.put("trans.translationId", id);
			field.put("trans.text", "Hola");
			run("updateUiViewTranslationText", field);
			field.put("trans.text", "Buenos dias");
			// The second call replaces the text; ExecuteScalar reads the first row for the
			// translation, which must hold the second text.
			run("updateUiViewTranslationText", field);
			Assert.Equal("Buenos dias", TestSite.Query("SELECT text FROM TranslationTexts WHERE translationId = @p", (Guid)id.ToType(typeof(Guid), null)));

			run("deleteTranslation", id);
			Assert.Null(((IBizObjList)run("getAllTranslations")).search("id", id));
		}

		[Fact]
		public void ANotificationObserverIsAddedChangedAndDeleted()
		{
			login("admin@main", "admin");
			// The seeded event list contains userRegisteredWithSite, which the observer subscribes
			// to.
			Assert.NotNull(((IBizObjList)run("getNotificationEvents")).search("name", "userRegisteredWithSite"));
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj observer = App.bizObjMgr.create("NotificationObserver");
			observer.put("id", id);
			observer.put("eventId", "userRegisteredWithSite");
			observer.put("emailFrom", "site@localhost");
			observer.put("emailTo", "first@localhost");
			run("updateNotifyObserver", observer);
			IBizObj stored = ((IBizObjList)run("getNotificationObservers")).search("id", id);
			stored.put("emailTo", "second@localhost");
			run("updateNotifyObserver", stored);
			// The changed address is found through the per-event list as well.
			Assert.Equal("second@localhost", ((IBizObjList)run("getNotificationObserversForEvent", "userRegisteredWithSite")).search("id", id).get("emailTo"));

			run("deleteNotifyObserver", id);
			Assert.Null(((IBizObjList)run("getNotificationObservers")).search("id", id));
		}

		[Fact]
		public void TheThemesAreTheThemeFoldersAndTheUserPicksOne()
		{
			login("admin@main", "admin");
			string baseDir = Path.Combine(Path.GetTempPath(), "themes" + Guid.NewGuid().ToString("N"));
			// Of the three folders the .svn one is not a theme, so two themes are expected.
			foreach (string dir in new[] { "DarkBlue2", "nostyle", ".svn" })
				Directory.CreateDirectory(Path.Combine(baseDir, "App_Themes", dir));
			// baseDir in the application data is pointed at the temporary tree and put back in the
			// finally block.
			object oldBaseDir = App.appData.get("baseDir");
			try
			{
				App.appData.put("baseDir", baseDir);
				IBizObjList themes = (IBizObjList)run("getCompanyThemes");
				Assert.Equal(2, themes.numElements);
				// The display name splits the folder name before capitals and digits: DarkBlue2
				// gives Dark Blue 2.
				Assert.Equal("Dark Blue 2", themes.search("id", "DarkBlue2").get("name"));
			}
			finally
			{
				App.appData.put("baseDir", oldBaseDir);
				Directory.Delete(baseDir, true);
			}
			// The theme is chosen by display name but stored in the principal's settings by folder
			// name.
			run("setUserCurrentTheme", "Dark Blue 2");
			Assert.Equal("DarkBlue2", App.securityMgr.currentPrincipal.additionalInfo.get("settings.themeName"));
		}

		[Fact]
		public void AContentTemplateIsFilledFromAListAndARule()
		{
			// Two users in an unsaved list, given to the template under the name users.
			IBizObjList users = App.bizObjMgr.createList("User");
			users.insertNew().put("userName", "ann");
			users.insertNew().put("userName", "bob");
			FlexiMap ns = map("users", users);
			// The foreach block writes each user name in brackets, then the var line runs
			// getCompanyByShortName with main and $c.name$ prints the result's name.
			string body = "<!-- foreach (u in users) { -->[$u.userName$]<!-- } --> <!-- var c = getCompanyByShortName(main); -->$c.name$";
			string done = (string)run("processContent", ns, body);
			Assert.StartsWith("[ann][bob] ", done);
			Assert.EndsWith("Localhost Site", done);
		}

		[Fact]
		public void TheLogsAreZippedIntoACompanyCache()
		{
			login("admin@main", "admin");
			string path = (string)run("generateZipFileFromCurrentLogs", "diag" + Guid.NewGuid().ToString("N").Substring(0, 8), "zips");
			// The archive isn't opened; the text only has to appear somewhere in its raw bytes.
			Assert.Contains("logInfo", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path)));
			// Two levels above the zip is its cache directory, removed with its contents.
			Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);
		}

		[Fact]
		public void TheIpAddressOfALoginIsLocatedByTheGeoService()
		{
			Random rnd = new Random();
			// A random address in the 10.77 range and a unique session key keep this login apart
			// from others.
			string ip = "10.77." + rnd.Next(256) + "." + rnd.Next(256), key = "g" + Guid.NewGuid().ToString("N");
			string data = Path.GetTempFileName();
			// One data line for the address, holding the city and time offset checked below.
			File.WriteAllText(data, ip + ",CA,Canada,ON,Ontario,Toronto,-05:00,43.7,-79.4\n");
			System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			// Listening on port 0 lets the system pick a free port, which is read and released for
			// the helper program.
			int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			// The helper program runs under mono on that port with the data file; its output is
			// redirected so the test can wait for it.
			var psi = new System.Diagnostics.ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --data \"{2}\"",
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeoByteStandIn.exe"), port, data));
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			var geo = System.Diagnostics.Process.Start(psi);
			IBizObj config = (IBizObj)App.appData.get("GeoByteConfig");
			object oldUrl = config.get("locatorUrl");
			try
			{
				// ReadLine blocks until the helper's first line, so the rules below only start
				// once it listens.
				Assert.StartsWith("listening", geo.StandardOutput.ReadLine());
				// The locator URL is aimed at the helper and restored in the finally block.
				config.put("locatorUrl", string.Format("http://127.0.0.1:{0}/IpLocator.htm", port));
				Hashtable start = new Hashtable();
				start["browserInfo"] = "TestBrowser";
				start["userIP"] = ip;
				IApplication sApp = ((ISessionAppManagement)App).createSessionApplication(key, false, start);
				try
				{
					Application.currentApp = sApp;
					run(sApp, "loginUser", user("admin@main", "admin"));
				}
				finally
				{
					Application.currentApp = App;
				}

				// The first scheduled rule marks this login's addresses as validated.
				run("scheduledCheckForUnvalidatedUserLoginIps");
				Assert.Equal(true, TestSite.Query("SELECT ipsValidated FROM UserLogins WHERE sessionId = @p", key));
				// The second scheduled rule fetches and stores the location for the validated
				// address.
				run("scheduledCheckForIpAddressGeoInfo");
				IBizObj located = (IBizObj)run("getIpAddressGeoInfo", "Alronia", ip);
				Assert.Equal("Toronto", located.get("city"));
				// The stored time zone keeps only the hours of the -05:00 offset.
				Assert.Equal("-05", located.get("timezone"));
				Assert.Equal("Canada", ((IBizObjList)((IBizObj)run("getUserSessionDetail", key)).get("geoInformations"))[0].get("country"));
			}
			finally
			{
				config.put("locatorUrl", oldUrl);
				// The helper is killed and awaited so the port and data file are free before the
				// file is deleted.
				geo.Kill();
				geo.WaitForExit();
				File.Delete(data);
			}
		}

		[Fact]
		public void AUserIsCreatedChangedAndSwitchedToFromAnotherSession()
		{
			login("admin@main", "admin");
			string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj user = App.bizObjMgr.create("User");
			user.put("id", id);
			user.put("userName", name);
			user.put("password", "pw1");
			// The new user is stored with no companyId and gets Main's, the company of the admin
			// logged in.
			run("updateUserInfo", user);
			IBizObj stored = (IBizObj)run("getUser", id);
			Assert.Equal(Main, stored.get("companyId"));
			stored.put("password", "pw2");
			run("updateUserInfo", stored);
			Assert.Equal(UserLoginResult.ValidUserPassword, login(name + "@main", "pw2").UserLoginResultInfo);
			// The new user's login replaced admin as current principal, so admin logs in again
			// before disabling it.
			login("admin@main", "admin");
			stored.put("enable", false);
			run("updateUserInfo", stored);
			Assert.Equal(UserLoginResult.UserAccountDisabled, login(name + "@main", "pw2").UserLoginResultInfo);

			IBizObj option = App.bizObjMgr.create("CompanySwitchOptions");
			option.put("id", new BGuid.Guid(Guid.NewGuid()));
			option.put("companyShortName", "main");
			option.put("userId", "admin");
			option.put("password", "admin");
			run("updateActiveCompanyOption", option);
			Assert.NotNull(((IBizObjList)run("getActiveCompanySwitchOptions")).search("id", option.get("id")));
			// Activating the option logs in with its stored credentials, leaving admin as current
			// principal.
			run("setActiveCompanyOption", option);
			Assert.Equal("admin", App.securityMgr.currentPrincipal.userName);
			run("deleteActiveCompanyOption", option.get("id"));
			Assert.Null(((IBizObjList)run("getActiveCompanySwitchOptions")).search("id", option.get("id")));
			// The options are kept in a file under DynamicConfigHome, deleted so later runs start
			// without it.
			File.Delete(App.resMgr.resolve("$DynamicConfigHome$/ActiveCompanySwitchOptions.xml"));
		}

		[Fact]
		public void ASwitchToACompanyWhoseOptionCannotLogInFails()
		{
			login("admin@main", "admin");
			IBizObj option = App.bizObjMgr.create("CompanySwitchOptions");
			option.put("companyShortName", "main");
			option.put("userId", "admin");
			option.put("password", "wrong");
			// execute is called directly since run would throw; the failed login must show up in
			// ExceptionInfo.
			Assert.NotNull(App.ruleMgr.execute("setActiveCompanyOption", option).ExceptionInfo);
		}

		[Fact]
		public void TheGroupEditorGetsTheModulesAppFunctionsAndThePrivilegeLevels()
		{
			login("admin@main", "admin");
			IBizObjList functions = (IBizObjList)run("getCompanyAppFunctions");
			Assert.Equal("Manage articles", functions.search("id", "ManageArticles").get("description"));
			Assert.NotNull(functions.search("id", "ManageSalesOrders"));
			Assert.NotNull(((IBizObjList)run("getSpecificCompanyAppFunctions", Main, null)).search("id", "ManageUsers"));

			IBizObjList levels = (IBizObjList)run("getPrivilegeLevels");
			List<string> names = new List<string>();
			foreach (IBizObj level in levels)
				names.Add((string)level.get("name"));
			// The levels come in a fixed order from None to Delete.
			Assert.Equal(new[] { "None", "ReadOnly", "Edit", "Add", "Delete" }, names);
		}

		[Fact]
		public void TheLoginTotalsCountTheSessionsOfEachDay()
		{
			// A random day within about 13.7 years from 1990 keeps this run's logins apart from
			// other rows.
			DateTime day = new DateTime(1990, 1, 1).AddDays(new Random().Next(5000));
			// Two authenticated logins and one anonymous one, all at nine on that day.
			foreach (string anon in new[] { "0", "1", "0" })
				TestSite.Query("INSERT INTO UserLogins (sessionId, anonUser, loginTime, lastAccessTime) VALUES (newid(), " + anon + ", @p, @p)", day.AddHours(9));
			IBizObjList totals = (IBizObjList)run("getUserLoginTotals", map("startDate", day, "endDate", day.AddDays(1)));
			Assert.Equal(1, totals.numElements);
			// The total is keyed by the day at midnight, the same value as day.
			Assert.Equal(day, totals[0].get("date"));
			Assert.Equal(2, totals[0].get("totalAuthenticatedSessions"));
			Assert.Equal(1, totals[0].get("totalAnonymousSessions"));
		}

		[Fact]
		public void CompaniesAreSearchedByNameInTheActiveCompanysTree()
		{
			login("admin@main", "admin");
			IBizObj search = App.bizObjMgr.create("FilterSortOptions");
			// With no filter the search finds Main in the active company's tree.
			Assert.NotNull(((IBizObjList)run("getCompanySearchResult", search, true)).search("id", Main));
			IBizObj filter = ((IBizObjList)search.get("filterOptions")).insertNew();
			filter.put("field", "Company");
			// Criteria codes are passed as strings; with 2 the partial text matches Localhost
			// Site, and with 3 the same text matches nothing.
			filter.put("criteria", "2");
			filter.put("value", "host Si");
			Assert.Equal(Main, ((IBizObjList)run("getCompanySearchResult", search, true))[0].get("id"));
			filter.put("criteria", "3");
			Assert.Equal(0, ((IBizObjList)run("getCompanySearchResult", search, true)).numElements);
		}

		[Fact]
		public void TheAdminsGroupIsFoundByNameAndCheckedInTheCompanysGroups()
		{
			login("admin@main", "admin");
			BGuid.Guid admins = new BGuid.Guid("b0000000-0000-4000-8000-000000000001");
			// A group is found by its name, and an unknown name gives null.
			Assert.Equal(admins, ((IBizObj)run("getUserGroupFromName", "Administrators")).get("id"));
			Assert.Null(run("getUserGroupFromName", "No such group"));

			// Each group carries a checked flag telling whether the given user belongs to it.
			IBizObjList groups = (IBizObjList)run("getCompleteUserGroupListWithUserMembership", Main, new BGuid.Guid("a0000000-0000-4000-8000-000000000001"));
			Assert.Equal(true, groups.search("id", admins).get("checked"));
			Assert.Equal(false, groups.search("id", new BGuid.Guid("b0000000-0000-4000-8000-000000000002")).get("checked"));
		}

		[Fact]
		public void AnInvitedContactRegistersAsAUser()
		{
			login("admin@main", "admin");
			string name = "i" + Guid.NewGuid().ToString("N").Substring(0, 10), email = name + "@example.com";
			BGuid.Guid contactId = new BGuid.Guid(Guid.NewGuid());
			// The invitation is stored as a registration for the email; its id is read from the
			// table by email.
			run("createUserRegistrationInvitation", contactId, email);

			BGuid.Guid regId = new BGuid.Guid((Guid)TestSite.Query("SELECT id FROM UserRegistrations WHERE email = @p", email));
			IBizObj invitation = (IBizObj)run("getUserRegistration", regId);
			Assert.Equal(contactId, invitation.get("contactId"));
			invitation.put("userName", name);
			invitation.put("password", "pw");
			// Completing the invitation with a name and password creates the user.
			run("setupUserRegistration", invitation);
			Assert.Equal(UserLoginResult.ValidUserPassword, login(name + "@main", "pw").UserLoginResultInfo);
			// The new user's id is the invited contact's id.
			Assert.Equal(contactId, App.securityMgr.currentPrincipal.additionalInfo.get("id"));
		}

		[Fact]
		public void AMembershipsArticleLimitsAreSavedAndReadBack()
		{
			login("admin@main", "admin");
			BGuid.Guid id = new BGuid.Guid(Guid.NewGuid());
			IBizObj membership = App.bizObjMgr.create("CompanyMembership");
			membership.put("id", id);
			membership.put("name", "Gold " + id);
			run("addNewCompanyMembership", membership);

			// The new membership's limits are read from its detail.
			IBizObj limits = (IBizObj)((IBizObj)run("getCompanyMembershipDetail", membership)).get("limits");
			limits.put("maxTotalArticles", 25);
			limits.put("maxImages", 7);
			// the update also renames the membership's group and stores its costs
			membership.put("name", "Platinum " + id);
			IBizObj cost = ((IBizObjList)membership.get("costs")).insertNew();
			cost.put("id", new BGuid.Guid(Guid.NewGuid()));
			cost.put("cost", 9.5m);
			cost.put("timeLength", 12);
			cost.put("timeType", "M");
			run("updateCompanyMembership", membership);

			IBizObj stored = ((IBizObjList)run("getCompanyMemberships", Main, null)).search("id", id);
			Assert.Equal(25, ((IBizObj)run("getCompanyMembershipDetail", stored)).get("limits.maxTotalArticles"));
			Assert.Equal(7, stored.get("limits.maxImages"));
			// The membership's group shares its id, so the rename shows in the group details and
			// deleteGroup below uses the same id.
			Assert.Equal("Platinum " + id, ((IBizObj)run("getUserGroupDetails", id)).get("name"));
			Assert.Equal(12, ((IBizObjList)run("getMembershipCosts", id))[0].get("timeLength"));
			IBizObj added = App.bizObjMgr.create("MembershipCost");
			added.put("id", new BGuid.Guid(Guid.NewGuid()));
			added.put("timeLength", 1);
			added.put("timeType", "Y");
			// A second cost is added for the membership by its id.
			run("updateMembershipCost", added, id);
			Assert.Equal(2, ((IBizObjList)run("getMembershipCosts", id)).numElements);
			// removing the last cost clears the stored ones
			((IBizObjList)membership.get("costs")).removeAt(0);
			run("updateCompanyMembership", membership);
			Assert.Equal(0, ((IBizObjList)run("getMembershipCosts", id)).numElements);
			run("deleteGroup", id);
			run("deleteCompanyMembership", id);
		}

		[Fact]
		public void ARememberedBrowserSignsInAgainUntilTheUserLogsOff()
		{
			IBizObj admin = user("admin@main", "admin");
			// setupRememberMe asks the login for an id that expires more than 29 days ahead.
			admin.put("setupRememberMe", true);
			LoginResult first = (LoginResult)run("loginUser", admin);
			Assert.False(string.IsNullOrEmpty(first.RememberMeId));
			Assert.True(first.RememberMeExpiresOn > DateTime.Now.AddDays(29));
			// The admin id is kept to delete its remembered ids after the logoff.
			BGuid.Guid adminId = (BGuid.Guid)App.securityMgr.currentPrincipal.additionalInfo.get("id");
			run("logoffUser", false);

			// A new session with no start values signs in only through the remembered id.
			IApplication sApp = ((ISessionAppManagement)App).createSessionApplication("m" + Guid.NewGuid().ToString("N"), false, new Hashtable());
			try
			{
				Application.currentApp = sApp;
				Assert.Equal(UserLoginResult.ValidUserPassword, ((LoginResult)run(sApp, "loginUserWithRememberMeId", first.RememberMeId)).UserLoginResultInfo);
				Assert.Equal("admin", sApp.securityMgr.currentPrincipal.userName);
				Assert.True((bool)sApp.securityMgr.currentPrincipal.additionalInfo.get("authenticated"));

				run(sApp, "deleteRememberMeId", adminId);
				// After its ids are deleted the same id no longer signs in.
				Assert.Equal(UserLoginResult.InvalidUserPassword, ((LoginResult)run(sApp, "loginUserWithRememberMeId", first.RememberMeId)).UserLoginResultInfo);
			}
			finally
			{
				Application.currentApp = App;
			}
		}

		[Fact]
		public void ASiteAnalysisLoadsTheSitesPageAndSavesItsFigures()
		{
			System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port + "/";
			// The port is found as in the location test, then taken by the HttpListener.
			free.Stop();
			System.Net.HttpListener site = new System.Net.HttpListener();
			site.Prefixes.Add(url);
			site.Start();
			// The callback is registered once and not again, so only the first request is
			// answered.
			site.BeginGetContext(ar =>
			{
				System.Net.HttpListenerContext c = site.EndGetContext(ar);
				// The page is 42 bytes of UTF-8, the total byte count expected below.
				byte[] page = System.Text.Encoding.UTF8.GetBytes("<html><a href='/next.html'>next</a></html>");
				c.Response.OutputStream.Write(page, 0, page.Length);
				c.Response.Close();
			}, null);
			string saved = Path.GetTempFileName();
			try
			{
				IBizObj options = App.bizObjMgr.create("SiteAnalysisOptions");
				options.put("id", "site");
				options.put("baseSiteUrl", url);
				options.put("saveRuntimeLocation", saved);
				((IBizObjList)options.get("linkTypes")).insertNew().put("pattern", "href='(?<url>[^']+)'");
				run("processSiteAnalysis", options);

				// One page is downloaded and counted.
				Assert.Equal(1, options.get("runtime.totalPagesDownloaded"));
				Assert.Equal(42L, options.get("runtime.totalBytesDownloaded"));
				// The saved runtime file holds the byte total.
				Assert.Contains("42", File.ReadAllText(saved));
			}
			finally
			{
				site.Close();
				File.Delete(saved);
			}
		}

		/// <summary>
		/// Returns the login result; a successful login becomes App's current principal for all
		/// later rules.
		/// </summary>
		static LoginResult login(string userName, string password)
		{
			return (LoginResult)run("loginUser", user(userName, password));
		}

		/// <summary>
		/// A User bizobj with only name and password, where the name holds the company short name
		/// after the @.
		/// </summary>
		static IBizObj user(string userName, string password)
		{
			IBizObj user = App.bizObjMgr.create("User");
			user.put("userName", userName);
			user.put("password", password);
			return user;
		}

		/// <summary>
		/// Runs the rule on the shared application.
		/// </summary>
		static object run(string rule, params object[] args)
		{
			return run(App, rule, args);
		}

		/// <summary>Runs a rule and returns its result; a rule's exception fails the test with its stack.</summary>
		static object run(IApplication app, string rule, params object[] args)
		{
			// A rule failure is rethrown with its exception as inner cause, so the test fails with
			// the rule's name and stack.
			IResults rc = app.ruleMgr.execute(rule, args);
			if (rc.ExceptionInfo != null)
				throw new Exception(rule + " failed", rc.ExceptionInfo);
			return rc.CallResults;
		}

		static FlexiMap map(params object[] namesAndValues)
		{
			var m = new FlexiMap();
			// Arguments are name, value pairs; an odd count makes the last pair's value index run
			// past the array and throw.
			for (int i = 0; i < namesAndValues.Length; i += 2)
				m.put((string)namesAndValues[i], namesAndValues[i + 1]);
			return m;
		}
	}
}
