using System;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>
	/// Site sync between this process's application (the local site) and a second site started by
	/// tools/site.sh with its own database (the remote site), through its webrm.rem and /filesys.
	/// </summary>
	[Collection("database")]
	public class SiteSyncTests : AdminRuleTests, IClassFixture<SiteFixture>
	{
		readonly SiteFixture m_remote;

		public SiteSyncTests(SiteFixture remote)
		{
			m_remote = remote;
			// Mono's remoting client holds a connection per remote call: the 2 allowed to a host are too few.
			System.Net.ServicePointManager.FindServicePoint(new Uri(Remote)).ConnectionLimit = 100;
		}

		string Host { get { return "127.0.0.1:" + m_remote.Port; } }
		string Remote { get { return "http://" + Host + "/webrm.rem"; } }

		static IBizObj newContact(string last)
		{
			IBizObj c = App.bizObjMgr.create("Contact");
			c.put("id", new BGuid.Guid());
			c.put("companyId", Main);
			c.put("firstName", "Syd");
			c.put("lastName", last);
			c.put("fileAs", "Syd " + last);
			IBizObj a = ((IBizObjList)c.get("addresses")).insertNew();
			a.put("city", "Twin Peaks");
			a.put("isPrimary", true);
			return c;
		}

		object remote(string rule, params object[] p)
		{
			IResults rc = App.ruleMgr.remoteExecute(rule, Remote, p);
			if (rc.ExceptionInfo != null)
				throw new Exception(rule + " failed on the remote site", rc.ExceptionInfo);
			return rc.CallResults;
		}

		IBizObj newSync(string direction, bool primary)
		{
			IBizObj sync = App.bizObjMgr.create("SiteSync");
			sync.put("name", "Sync " + Guid.NewGuid().ToString("N").Substring(0, 6));
			sync.put("serverUrl", Host);
			sync.put("direction", direction);
			sync.put("syncMode", "Manual");
			sync.put("localCompanyId", Main);
			sync.put("dataOptions.includeContacts", true);
			sync.put("isPrimarySync", primary);
			run("updateSiteSync", sync);
			return sync;
		}

		/// <summary>doDataSyncWithPrimarySyncSettings and doDataSync (a remote backup downloaded and restored here; one made here uploaded and restored there).</summary>
		[Fact]
		public void ContactsAreDownloadedFromAndUploadedToTheRemoteSite()
		{
			Assert.NotNull(((IBizObjList)run("getRemoteSiteCompaniesForDataSync", Remote)).search("shortName", "main"));

			// A contact made on the remote site comes here with a download.
			string last = "Remote" + Guid.NewGuid().ToString("N").Substring(0, 6);
			IBizObj there = newContact(last);
			remote("updateContact", there, false);
			IBizObj sync = newSync("Download", true);
			Assert.True(((BackupRestoreDeploy.SyncStatusInfo)run("doDataSyncWithPrimarySyncSettings")).IsCompleted);
			Assert.Equal(last, ((IBizObj)run("getContactDetail", there.get("id"))).get("lastName"));
			Assert.NotNull(((IBizObj)run("getSiteSyncDetail", sync.get("id"))).get("lastGoodSync"));
			run("deleteSiteSync", sync.get("id"));

			// One made here goes there with an upload.
			last = "Local" + Guid.NewGuid().ToString("N").Substring(0, 6);
			IBizObj here = newContact(last);
			run("updateContact", here, false);
			sync = newSync("Upload", false);
			run("doDataSync", sync.get("id"));
			run("deleteSiteSync", sync.get("id"));
			// The remote site restores the uploaded backup while the sync returns.
			for (int i = 0; i < 60 && !last.Equals(((IBizObj)remote("getContactDetail", here.get("id"))).get("lastName")); i++)
				System.Threading.Thread.Sleep(500);
			Assert.Equal(last, ((IBizObj)remote("getContactDetail", here.get("id"))).get("lastName"));
		}

		/// <summary>A rule this site does not register is still sent to the remote site, whose answer comes back.</summary>
		[Fact]
		public void ARuleNotRegisteredHereIsAskedOfTheRemoteSite()
		{
			IResults rc = App.ruleMgr.remoteExecute("ruleOnlyOnTheRemoteSite", Remote);
			// The remote site's own answer: it does not know the rule either.
			Assert.Contains(Remote, rc.ExceptionInfo.Message);
		}

		/// <summary>The download of a sync (Swaf.Net.WebClient.downloadFile) of a backup the remote site does not have.</summary>
		[Fact]
		public void ADownloadOfAMissingRemoteBackupFailsInsteadOfRetryingForever()
		{
			string file = System.IO.Path.GetTempFileName();
			Exception failure = null;
			var download = new System.Threading.Thread(() =>
			{
				try { Swaf.Net.WebClient.downloadFile("http://" + Host + "/filesys/main/_sitebackups/nosuch" + Guid.NewGuid().ToString("N"), file); }
				catch (Exception e) { failure = e; }
			});
			download.IsBackground = true;
			try
			{
				download.Start();
				Assert.True(download.Join(60000), "the download still retries after 60 s");
				Assert.NotNull(failure);
			}
			finally
			{
				System.IO.File.Delete(file);
			}
		}

		/// <summary>Runs SQL on a database of this process's stand-in; the result is the first value of the first row.</summary>
		static object sql(string db, string text, params object[] values)
		{
			using (var con = new System.Data.SqlClient.SqlConnection(App.resMgr.resolve("Data Source=$SqlServerHost$,$SqlServerPort$;Initial Catalog=")
				+ db + ";User ID=sa;Password=sa;Encrypt=false"))
			using (var cmd = new System.Data.SqlClient.SqlCommand(text, con))
			{
				for (int i = 0; i < values.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, values[i]);
				con.Open();
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>setupNewLocalSite: the user checked on the main site (validateUserLogin through its webrm.rem), a starter
		/// backup restored into a new database that only the setup's session uses, its root company renamed, the main site
		/// sync made there and the main site's data downloaded into it.</summary>
		[Fact]
		public void ANewLocalSiteIsMadeFromAStarterBackupAndTheMainSite()
		{
			IApplication current = Application.currentApp;
			IBizObj site = App.bizObjMgr.create("CompanySwitchOptions");
			site.put("siteSyncUrl", "http://" + Host);
			site.put("userId", "admin");
			site.put("password", "wrong");
			string bak = null;
			try
			{
				Exception e = Assert.Throws<Exception>(() => run("setupNewLocalSite", site));
				Assert.Equal(BackupRestoreDeploy.SiteSyncSetupFailure.FailureType.SiteUserIdPasswordFailure,
					((BackupRestoreDeploy.SiteSyncSetupFailure)e.InnerException).FailureReason);

				site.put("password", "admin");
				System.IO.Directory.CreateDirectory(App.resMgr.resolve("$DbBackupLocation$"));
				e = Assert.Throws<Exception>(() => run("setupNewLocalSite", site));
				Assert.Equal(BackupRestoreDeploy.SiteSyncSetupFailure.FailureType.CannotFindStarterSiteDbBackupFile,
					((BackupRestoreDeploy.SiteSyncSetupFailure)e.InnerException).FailureReason);
				Assert.Equal("main", site.get("companyShortName"));

				// The starter: a fresh database (db/schema.sql and db/seed.sql) whose root company has a placeholder short name.
				string version = "1." + new Random().Next(1000, 9999), starter = "starter" + Guid.NewGuid().ToString("N");
				bak = System.IO.Path.Combine(App.resMgr.resolve("$DbBackupLocation$"), "Starter_" + version + ".bak");
				sql(starter, "UPDATE Companies SET shortName = 'starter' WHERE id = @p0", Main.ToString());
				sql(starter, "BACKUP DATABASE " + starter + " TO DISK = @p0", bak);
				string last = "Main" + Guid.NewGuid().ToString("N").Substring(0, 6);
				IBizObj there = newContact(last);
				remote("updateContact", there, false);

				run("setupNewLocalSite", site);
				string db = "main_" + version;
				Assert.Equal(db, site.get("dbInfo"));
				Assert.Equal("main", sql(db, "SELECT shortName FROM Companies WHERE id = @p0", Main.ToString()));
				Assert.Equal(last, sql(db, "SELECT lastName FROM Contacts WHERE id = @p0", there.get("id").ToString()));
				Assert.Equal("Both", sql(db, "SELECT direction FROM SiteSyncSettings WHERE name = 'Main Site Sync'"));
				// This process's own sessions stay on its database.
				Application.currentApp = current;
				Assert.Null(((IBizObjList)run("getSiteSyncs")).search("name", "Main Site Sync"));
			}
			finally
			{
				Application.currentApp = current;
				if (bak != null)
					System.IO.File.Delete(bak);
				System.IO.File.Delete(App.resMgr.resolve("$DynamicConfigHome$/ActiveCompanySwitchOptions.xml"));
			}
		}
	}
}
