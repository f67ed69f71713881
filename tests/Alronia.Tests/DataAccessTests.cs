using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Xunit;

namespace Alronia.Tests
{
	/// <summary>
	/// Runs the SQL Server stand-in on a free port with a fresh database made from db/schema.sql and
	/// db/seed.sql, and points the site's $SqlServerPort$ at it.
	/// </summary>
	public class StandInDatabase : IDisposable
	{
		/// <summary>
		/// Each run gets its own data directory, so a leftover one from an earlier run is never
		/// reused; Dispose deletes it.
		/// </summary>
		readonly Process m_server;
		readonly string m_dataDir = Path.Combine(Path.GetTempPath(), "alronia-db-" + Guid.NewGuid().ToString("N"));

		public StandInDatabase()
		{
			var resMgr = (Swaf.Resource.ResourceManager)TestSite.App.resMgr;
			string db = Path.Combine(TestSite.RepoRoot, "db");
			var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" --port 0 --data \"{1}\" --init \"{2}\" --init \"{3}\"",
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStandIn.exe"), m_dataDir,
				Path.Combine(db, "schema.sql"), Path.Combine(db, "seed.sql")));
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			m_server = Process.Start(psi);
			// ReadLine blocks until the server writes its first line. Null (the process ended
			// first) becomes "", so the error below shows an empty line.
			string line = m_server.StandardOutput.ReadLine() ?? "";
			if (!line.StartsWith("listening on "))
			{
				// A throwing constructor returns no object that xUnit could dispose, so the
				// process and data directory are cleaned up here.
				Dispose();
				throw new InvalidOperationException("SQL Server stand-in did not start: " + line);
			}
			resMgr.defineMacro("SqlServerPort", line.Substring(line.LastIndexOf(':') + 1));
		}

		public void Dispose()
		{
			if (!m_server.HasExited)
				m_server.Kill();
			// Waits for the process to end before the directory it uses is deleted.
			m_server.WaitForExit();
			if (Directory.Exists(m_dataDir))
				Directory.Delete(m_dataDir, true);
		}
	}

	[CollectionDefinition("database")]
	public class DatabaseCollection : ICollectionFixture<StandInDatabase>
	{
	}

	/// <summary>The generated data-access classes, reached through the DA catalog of the site.</summary>
	[Collection("database")]
	public class DataAccessTests
	{
		static IApplication App { get { return TestSite.App; } }

		[Fact]
		public void SessionStateIsWrittenAndReadBack()
		{
			// The row is inserted with plain SQL, so only the update and the read go through the
			// generated classes.
			string id = addSessionRow("first");
			// The update returns the number of rows changed; 1 means it found the row for this id.
			Assert.Equal(1, App.appData.get("DA.Alronia.UpdateSessionState", sessionInfo(id, "second", new byte[] { 1, 2, 3 })));

			// map() drops null values, so only sessionId is passed to the read.
			IBizObj state = (IBizObj)App.appData.get("DA.Alronia.GetSessionState", sessionInfo(id, null, null));
			Assert.Equal("second", state.get("userName"));
			Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])state.get("sessionState"));
		}

		[Fact]
		public void AWriteInARolledBackTransactionIsUndone()
		{
			string id = addSessionRow("first");
			var trans = new Transaction();
			// DA calls given this same Transaction as "_transaction" take their connection from
			// it, so the read and the update below run inside the begun transaction.
			IConnectionItem conn = (IConnectionItem)App.appData.get("DB.$SessionStateDBConnection$", trans);
			conn.beginTrans();
			FlexiMap read = sessionInfo(id, null, null);
			read.put("_transaction", trans);
			Assert.Equal("first", ((IBizObj)App.appData.get("DA.Alronia.GetSessionState", read)).get("userName"));
			FlexiMap info = sessionInfo(id, "second", new byte[0]);
			info.put("_transaction", trans);
			Assert.Equal(1, App.appData.get("DA.Alronia.UpdateSessionState", info));
			conn.rollback();
			conn.forceClose();

			// This read carries no transaction, so it sees only what is committed.
			IBizObj state = (IBizObj)App.appData.get("DA.Alronia.GetSessionState", sessionInfo(id, null, null));
			Assert.Equal("first", state.get("userName"));
		}

		[Fact]
		public void GetArticlesPagesThroughMoreRowsThanOnePage()
		{
			Guid company = Guid.NewGuid(), root = Guid.NewGuid();
			// 25 articles: i = 0 is the root, 1..24 are its children. The zero-padded key names
			// k00..k24 sort in insert order, so with 10 rows a page (pages counted from 1), page 2
			// holds articles 11..20 and page 3 holds 21..24.
			for (int i = 0; i <= 24; i++)
			{
				Guid id = i == 0 ? root : Guid.NewGuid();
				App.appData.put("DA.ArticlesAdmin.AddArticle", map("id", id, "companyId", company, "baseTitle", "Article " + i, "isSystem", false));
				// For the root, map() drops the null parentId.
				App.appData.put("DA.Alronia.InsertTreeRelationship", map("id", id, "parentId", i == 0 ? null : (object)root, "parentHostId", id, "objectId", id));
				App.appData.put("DA.Alronia.AddNodeChildCount", map("objectId", id, "rootId", root, "treeName", "Articles", "keyName", "k" + i.ToString("00"), "name", "a" + i, "depth", i == 0 ? 0 : 1));
			}

			FlexiMap query = map("companyId", company, "parentId", root, "objectTreeName", "Articles", "listDetailLevel", DetailLevel.basicDetails,
				"isPaging", true, "pageSize", 10, "currentPage", 2);
			IBizObjList page2 = (IBizObjList)App.appData.get("DA.Articles.GetArticles", query);
			// Only the page changes; every other query value is reused.
			query.put("currentPage", 3);
			IBizObjList page3 = (IBizObjList)App.appData.get("DA.Articles.GetArticles", query);

			Assert.Equal(10, page2.numElements);
			Assert.Equal("Article 11", page2[0].get("baseTitle"));
			Assert.Equal(4, page3.numElements);
			Assert.Equal("Article 24", page3[3].get("baseTitle"));
		}

		[Fact]
		public void GetArticlesWithoutATreeNameListsTheChildren()
		{
			Guid company = Guid.NewGuid();
			Guid root = addArticleTree(company, "Root", "Apple", "Apple pie");

			// No objectTreeName is given, yet both children of the root must be listed.
			IBizObjList list = (IBizObjList)App.appData.get("DA.Articles.GetArticles", map("companyId", company, "parentId", root,
				"listDetailLevel", DetailLevel.basicDetails));

			Assert.Equal(2, list.numElements);
		}

		[Fact]
		public void GetArticlesUsesWildcardsOnlyForTheFilterThatAsksForThem()
		{
			Guid company = Guid.NewGuid();
			Guid root = addArticleTree(company, "Root", "Apple", "Apple pie", "Big Apple");
			// "pp" with "c" (contains) matches all three children, while "=" "Apple" matches only
			// one. A single result shows that the filters combine and that the "=" value gets no
			// wildcards; otherwise "Apple pie" and "Big Apple" would also pass.
			IBizObj criteria = App.bizObjMgr.create("FilterSortOptions");
			IBizObj contains = ((IBizObjList)criteria.get("filterOptions")).insertNew();
			contains.put("field", "a.baseTitle");
			contains.put("criteria", "c");
			contains.put("value", "pp");
			IBizObj exact = ((IBizObjList)criteria.get("filterOptions")).insertNew();
			exact.put("field", "a.baseTitle");
			exact.put("criteria", "=");
			exact.put("value", "Apple");

			IBizObjList list = (IBizObjList)App.appData.get("DA.Articles.GetArticles", map("companyId", company, "parentId", root,
				"objectTreeName", "Articles", "listDetailLevel", DetailLevel.basicDetails, "criteria", criteria));

			Assert.Equal(1, list.numElements);
			Assert.Equal("Apple", list[0].get("baseTitle"));
		}

		[Fact]
		public void ACommittedTransactionLeavesTheConnectionUsableWithoutIt()
		{
			string id = addSessionRow("first");
			var trans = new Transaction();
			IConnectionItem conn = (IConnectionItem)App.appData.get("DB.$SessionStateDBConnection$", trans);
			conn.beginTrans();
			FlexiMap info = sessionInfo(id, "second", new byte[0]);
			info.put("_transaction", trans);
			Assert.Equal(1, App.appData.get("DA.Alronia.UpdateSessionState", info));
			conn.commit();
			// A rollback after the commit must not undo the committed update; the read inside the
			// transaction still sees "second".
			conn.rollback();
			FlexiMap read = sessionInfo(id, null, null);
			read.put("_transaction", trans);
			Assert.Equal("second", ((IBizObj)App.appData.get("DA.Alronia.GetSessionState", read)).get("userName"));
			conn.forceClose();

			// The read without a transaction after forceClose must see the committed value too.
			Assert.Equal("second", ((IBizObj)App.appData.get("DA.Alronia.GetSessionState", sessionInfo(id, null, null))).get("userName"));
		}

		[Fact]
		public void ASqlErrorReachesTheCallerAsDataRequestException()
		{
			// The same map is added twice, so the second insert fails in SQL. The SqlException
			// must be the innermost cause of the DataRequestException.
			FlexiMap article = map("id", Guid.NewGuid(), "companyId", Guid.NewGuid(), "baseTitle", "twice", "isSystem", false);
			App.appData.put("DA.ArticlesAdmin.AddArticle", article);
			var ex = Assert.Throws<DataRequestException>(() => App.appData.put("DA.ArticlesAdmin.AddArticle", article));
			Assert.IsType<System.Data.SqlClient.SqlException>(ex.GetBaseException());
		}

		/// <summary>A root article in the Articles tree with one child per title; returns the root id.</summary>
		static Guid addArticleTree(Guid company, string rootTitle, params string[] childTitles)
		{
			Guid root = Guid.NewGuid();
			// The loop runs childTitles.Length + 1 times: i = 0 is the root, and child i takes
			// childTitles[i - 1].
			for (int i = 0; i <= childTitles.Length; i++)
			{
				Guid id = i == 0 ? root : Guid.NewGuid();
				App.appData.put("DA.ArticlesAdmin.AddArticle", map("id", id, "companyId", company, "baseTitle", i == 0 ? rootTitle : childTitles[i - 1], "isSystem", false));
				App.appData.put("DA.Alronia.InsertTreeRelationship", map("id", id, "parentId", i == 0 ? null : (object)root, "parentHostId", id, "objectId", id));
				App.appData.put("DA.Alronia.AddNodeChildCount", map("objectId", id, "rootId", root, "treeName", "Articles", "keyName", "k" + i.ToString("00"), "name", "a" + i, "depth", i == 0 ? 0 : 1));
			}
			return root;
		}

		/// <summary>A session row as AddSessionState would write it.</summary>
		static string addSessionRow(string userName)
		{
			string id = Guid.NewGuid().ToString();
			// An empty map carries no transaction. The connection must be given back by release in
			// the finally block, even when the insert fails.
			IConnectionItem conn = (IConnectionItem)App.appData.get("DB.$SessionStateDBConnection$", new FlexiMap());
			try
			{
				using (IDbCommand cmd = conn.Connection.CreateCommand())
				{
					// Only sessionId and userName are set; sessionState stays empty.
					cmd.CommandText = "INSERT INTO SessionState (sessionId, userName) VALUES (@id, @userName)";
					addParam(cmd, "@id", id);
					addParam(cmd, "@userName", userName);
					cmd.ExecuteNonQuery();
				}
			}
			finally
			{
				conn.release();
			}
			return id;
		}

		static void addParam(IDbCommand cmd, string name, object val)
		{
			IDbDataParameter p = cmd.CreateParameter();
			p.ParameterName = name;
			p.Value = val;
			cmd.Parameters.Add(p);
		}

		static FlexiMap sessionInfo(string id, string userName, byte[] state)
		{
			return map("sessionId", id, "userName", userName, "lastUpdated", DateTime.Now, "sessionState", state);
		}

		static FlexiMap map(params object[] namesAndValues)
		{
			var m = new FlexiMap();
			// Names and values alternate, so the array length must be even. A null value skips its
			// pair, leaving the key absent rather than mapped to null.
			for (int i = 0; i < namesAndValues.Length; i += 2)
				if (namesAndValues[i + 1] != null)
					m.put((string)namesAndValues[i], namesAndValues[i + 1]);
			return m;
		}

		/// <summary>Holds the connections of one transaction for the DA calls given it as "_transaction".</summary>
		class Transaction : ITransactionManager
		{
			readonly Hashtable m_connections = new Hashtable();
			public IConnectionItem getConnection(string key) { return (IConnectionItem)m_connections[key]; }
			/// <summary>
			/// A second connection under the same key replaces the first.
			/// </summary>
			public void addConnection(string key, IConnectionItem conn) { m_connections[key] = conn; }
			/// <summary>
			/// No participants and no votes: this transaction only holds connections.
			/// </summary>
			public int Participants { get { return 0; } }
			public void addParticipant(object p) { }
			public void removeParticipant(object p) { }
			public bool hasIdentityVoted(object id) { return false; }
		}
	}
}
