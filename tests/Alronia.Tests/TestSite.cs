using System;
using System.IO;
using Swaf;
using Swaf.Container;

namespace Alronia.Tests
{
	/// <summary>
	/// Starts the application once per test run the way AspNetGlobal.Application_Start does,
	/// from the site root 001_std/src and its configFiles/LDCWebApplication.xml.
	/// </summary>
	public static class TestSite
	{
		static readonly object s_lock = new object();
		static IApplication s_app;

		public static string RepoRoot
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "Alronia.slnx")))
					dir = Path.GetDirectoryName(dir.TrimEnd('/'));
				return dir;
			}
		}

		public static string SiteRoot
		{
			get { return Path.Combine(RepoRoot, "001_std", "src") + "/"; }
		}

		public static readonly string MediaStore = Path.Combine(Path.GetTempPath(), "alronia-media-" + Guid.NewGuid().ToString("N"));

		public static IApplication App
		{
			get
			{
				lock (s_lock)
				{
					if (s_app == null)
					{
						string baseDir = "file://" + SiteRoot;
						s_app = Application.create(baseDir + @"\configFiles\LDCWebApplication.xml", baseDir, SiteRoot);
						// Media libraries, backups and the sales order id file of the tests are kept out of the site's App_Data.
						Swaf.Resource.ResourceManager resMgr = (Swaf.Resource.ResourceManager)s_app.resMgr;
						resMgr.defineMacro("MediaStore", MediaStore);
						resMgr.defineMacro("BaseBackupStore", Path.Combine(MediaStore, "backups"));
						resMgr.defineMacro("DbBackupLocation", Path.Combine(MediaStore, "dbbackups"));
						resMgr.defineMacro("SalesOrderIdFile", Path.Combine(MediaStore, "SalesOrderIdFile.txt"));
						Directory.CreateDirectory(MediaStore);
					}
					return s_app;
				}
			}
		}

		/// <summary>The first value of a one-parameter query against the site database.</summary>
		public static object Query(string sql, object p)
		{
			Swaf.DataAccess.IConnectionItem conn = (Swaf.DataAccess.IConnectionItem)App.appData.get("DB.$DefaultDbConnection$", new FlexiMap());
			try
			{
				using (System.Data.IDbCommand cmd = conn.Connection.CreateCommand())
				{
					cmd.CommandText = sql;
					System.Data.IDbDataParameter param = cmd.CreateParameter();
					param.ParameterName = "@p";
					param.Value = p;
					cmd.Parameters.Add(param);
					return cmd.ExecuteScalar();
				}
			}
			finally
			{
				conn.release();
			}
		}
	}
}
