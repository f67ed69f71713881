// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: the self-test, which drives an in-process server with System.Data.SqlClient.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	static class SelfTest
	{
		static int passed, failed;
		static string connString;

		// The schema and seed rows are given to the server as an --init script, with GO separators.
		const string InitScript = @"
CREATE TABLE [dbo].[Articles] (
	[id] [uniqueidentifier] NOT NULL CONSTRAINT [PK_Articles] PRIMARY KEY CLUSTERED,
	[companyId] [uniqueidentifier] NOT NULL,
	[isSystem] [bit] NOT NULL DEFAULT ((0)),
	[baseTitle] [nvarchar](200) NULL,
	[uniqueTitle] [nvarchar](200) NULL,
	[readMoreJump] [nvarchar](50) NULL,
	[summary] [ntext] NULL,
	[keyword] [nvarchar](100) NULL,
	[publishAuthorName] [nvarchar](100) NULL,
	[publishDate] [datetime] NULL,
	[metaType] [nvarchar](50) NULL,
	[primaryMediaName] [nvarchar](100) NULL,
	[caption] [nvarchar](200) NULL,
	[translatedTitles] [ntext] NULL,
	[translationDetails] [ntext] NULL
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
GO
CREATE TABLE dbo.ObjectTreeNodes (
	id uniqueidentifier NOT NULL PRIMARY KEY NONCLUSTERED,
	parentId uniqueidentifier NULL,
	parentHostId uniqueidentifier NULL,
	objectId uniqueidentifier NOT NULL
)
CREATE TABLE dbo.ObjectTreeCounts (
	objectId uniqueidentifier NOT NULL,
	treeName nvarchar(100) NOT NULL,
	keyName nvarchar(100) NULL,
	name nvarchar(100) NULL,
	rootId uniqueidentifier NULL,
	depth int NOT NULL CONSTRAINT DF_depth DEFAULT 0,
	totalL1 int NOT NULL DEFAULT 0, totalL2 int NOT NULL DEFAULT 0, totalL3 int NOT NULL DEFAULT 0, totalL4 int NOT NULL DEFAULT 0,
	totalViews int NOT NULL DEFAULT 0,
	lastViewed datetime NULL,
	lastChildUpdated datetime NULL,
	lastChildUpdatedByUserId uniqueidentifier NULL,
	dateUpdated datetime NOT NULL DEFAULT (getdate()),
	dateCreated datetime NOT NULL DEFAULT (getdate()),
	authorId uniqueidentifier NULL,
	CONSTRAINT PK_ObjectTreeCounts PRIMARY KEY CLUSTERED (objectId ASC) WITH (PAD_INDEX = OFF) ON [PRIMARY]
)
GO
CREATE TABLE Users (id uniqueidentifier NOT NULL PRIMARY KEY, userName nvarchar(50) NOT NULL, lastName nvarchar(50) NULL,
	firstName nvarchar(50) NULL, dateCreated datetime NULL, companyId uniqueidentifier NULL)
CREATE TABLE Contacts (id uniqueidentifier NOT NULL PRIMARY KEY, lastName nvarchar(50) NULL, firstName nvarchar(50) NULL)
CREATE TABLE eComSalesOrders (id uniqueidentifier NOT NULL PRIMARY KEY, createdDate datetime NOT NULL, statusId uniqueidentifier NULL,
	seqNumber int NULL, companyId uniqueidentifier NOT NULL, userId uniqueidentifier NULL, contactId uniqueidentifier NULL)
CREATE TABLE LogEntries (seq int IDENTITY(1,1) NOT NULL, message nvarchar(max) NULL, CONSTRAINT PK_Log PRIMARY KEY (seq))
CREATE NONCLUSTERED INDEX IX_Counts_tree ON ObjectTreeCounts (treeName ASC) WITH (FILLFACTOR = 90) ON [PRIMARY]
GO
ALTER TABLE [dbo].[Users] ADD CONSTRAINT [DF_Users_dateCreated] DEFAULT (getdate()) FOR [dateCreated]
GO
ALTER TABLE Contacts ADD phone nvarchar(20) NULL, email nvarchar(100) NULL
ALTER TABLE [dbo].[Contacts] WITH CHECK ADD CONSTRAINT [FK_Contacts_Users] FOREIGN KEY([id]) REFERENCES [dbo].[Users] ([id])
ALTER TABLE [dbo].[Contacts] CHECK CONSTRAINT [FK_Contacts_Users]
ALTER TABLE [dbo].[Users] ADD CONSTRAINT [UQ_Users_userName] UNIQUE NONCLUSTERED ([userName] ASC)
GO
INSERT INTO Users (id, userName, lastName, firstName, dateCreated, companyId)
VALUES ('AAAAAAAA-0000-0000-0000-000000000001', N'admin', N'Smith', N'Ann', '2009-01-02 03:04:05', 'CCCCCCCC-0000-0000-0000-000000000001')
INSERT Contacts (id, lastName, firstName) VALUES ('aaaaaaaa-0000-0000-0000-000000000001', N'Smith', N'Ann')
GO
";

		static readonly Guid Company = new Guid("cccccccc-0000-0000-0000-000000000001");
		static readonly Guid Admin = new Guid("aaaaaaaa-0000-0000-0000-000000000001");
		static readonly Guid Root = new Guid("dddddddd-0000-0000-0000-000000000000");

		public static int Run()
		{
			string dir = Path.Combine(Path.GetTempPath(), "standin-selftest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string init = Path.Combine(dir, "init.sql");
			File.WriteAllText(init, InitScript);
			var server = new Server(dir, new[] { init });
			server.Start(0);
			Console.WriteLine("self-test: server on 127.0.0.1:" + server.Port + ", data in " + dir);
			connString = "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=SelfTest;User ID=sa;Password=x;Encrypt=false;Connect Timeout=10";
			try
			{
				Tests();
			}
			finally
			{
				SqlConnection.ClearAllPools();
				server.Stop();
				try { Directory.Delete(dir, true); } catch (IOException) { }
			}
			Console.WriteLine(passed + " passed, " + failed + " failed");
			return failed == 0 ? 0 : 1;
		}

		static void Check(string name, Action test)
		{
			try
			{
				test();
				passed++;
				Console.WriteLine("ok   " + name);
			}
			catch (Exception e)
			{
				failed++;
				Console.WriteLine("FAIL " + name + ": " + e);
			}
		}

		static void Eq(object expected, object actual, string what)
		{
			bool same = expected is byte[] && actual is byte[]
				? ((byte[])expected).SequenceEqual((byte[])actual)
				: Equals(expected, actual);
			if (!same)
				throw new Exception(what + ": expected " + Show(expected) + ", got " + Show(actual));
		}

		static string Show(object v)
		{
			if (v == null) return "null";
			if (v is byte[]) return "byte[" + ((byte[])v).Length + "]";
			string s = v.ToString();
			return (s.Length > 60 ? s.Substring(0, 60) + "..." : s) + " (" + v.GetType().Name + ")";
		}

		static SqlConnection Open()
		{
			var c = new SqlConnection(connString);
			c.Open();
			return c;
		}

		static SqlCommand Cmd(SqlConnection c, string sql, params object[] nameTypeValue)
		{
			var cmd = c.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; i < nameTypeValue.Length; i += 3)
				cmd.Parameters.Add((string)nameTypeValue[i], (SqlDbType)nameTypeValue[i + 1]).Value = nameTypeValue[i + 2] ?? DBNull.Value;
			return cmd;
		}

		static List<object[]> Rows(SqlCommand cmd)
		{
			var rows = new List<object[]>();
			using (var r = cmd.ExecuteReader())
				while (r.Read())
				{
					var row = new object[r.FieldCount];
					r.GetValues(row);
					rows.Add(row);
				}
			return rows;
		}

		static void Tests()
		{
			Check("connect: login, database and version", () =>
			{
				using (var c = Open())
				{
					Eq("SelfTest", c.Database, "database");
					Eq(true, c.ServerVersion.StartsWith("11."), "server version " + c.ServerVersion);
					Eq(1, Cmd(c, "SELECT 1").ExecuteScalar(), "SELECT 1");
				}
			});

			Check("init script: tables and seed rows (GO, dbo., [brackets], N'', INSERT without INTO)", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(Cmd(c, "SELECT userName, dateCreated, companyId FROM dbo.[Users]"));
					Eq(1, rows.Count, "users");
					Eq("admin", rows[0][0], "userName");
					Eq(new DateTime(2009, 1, 2, 3, 4, 5), rows[0][1], "dateCreated");
					Eq(Company, rows[0][2], "companyId");
					Eq("Ann", Cmd(c, "SELECT firstName FROM Contacts WHERE id = @id", "@id", SqlDbType.UniqueIdentifier, Admin).ExecuteScalar(), "contact by GUID");
				}
			});

			Check("init script: ALTER TABLE ... ADD DEFAULT FOR, ADD columns, ADD UNIQUE", () =>
			{
				using (var c = Open())
				{
					var id = Guid.NewGuid();
					Cmd(c, "INSERT INTO Users (id, userName) VALUES (@id, 'guest')", "@id", SqlDbType.UniqueIdentifier, id).ExecuteNonQuery();
					var created = Cmd(c, "SELECT dateCreated FROM Users WHERE id = @id", "@id", SqlDbType.UniqueIdentifier, id).ExecuteScalar();
					Eq(typeof(DateTime), created.GetType(), "default from ALTER TABLE");
					Eq(1, Cmd(c, "UPDATE Contacts SET phone = '555', email = 'a@b.c'").ExecuteNonQuery(), "added columns");
					try
					{
						Cmd(c, "INSERT INTO Users (id, userName) VALUES (newid(), 'GUEST')").ExecuteNonQuery();
						throw new Exception("no exception");
					}
					catch (SqlException e)
					{
						Eq(2627, e.Number, "unique constraint, without case");
					}
					Cmd(c, "DELETE FROM Users WHERE id = @id", "@id", SqlDbType.UniqueIdentifier, id).ExecuteNonQuery();
				}
			});

			TypeTests();
			TransactionTests();
			BatchTests();
			ProjectSqlTests();
			ArticlesTests();
			ConnectionTests();
		}

		// ------------------------------------------------------------ types

		static readonly Guid RowId = Guid.NewGuid();
		static readonly string LongText = new string('x', 5000) + "\u00e9\u4e2d";
		static readonly byte[] LongBytes = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
		static readonly DateTime When = new DateTime(2011, 5, 6, 7, 8, 9, 120);

		static void TypeTests()
		{
			Check("CREATE TABLE with T-SQL types", () =>
			{
				using (var c = Open())
					Cmd(c, @"CREATE TABLE [dbo].[TypeTest] (
						[id] [uniqueidentifier] NOT NULL CONSTRAINT PK_TypeTest PRIMARY KEY CLUSTERED,
						[name] nvarchar(50) NOT NULL DEFAULT (N''), [notes] nvarchar(max) NULL, [memo] ntext NULL, [code] varchar(20) NULL,
						[txt] text NULL, [i] int NULL, [big] bigint NULL, [small] smallint NULL, [tiny] tinyint NULL,
						[flag] bit NOT NULL DEFAULT ((0)), [created] datetime NOT NULL DEFAULT (getdate()), [price] money NULL,
						[amount] decimal(18, 4) NULL, [ratio] float NULL, [pic] image NULL, [bin] varbinary(max) NULL,
						[d2] datetime2 NULL, [day] date NULL, [lbl] nchar(3) NULL, [small_money] smallmoney NULL, [num] numeric(10, 2) NULL
					) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]").ExecuteNonQuery();
			});

			Check("INSERT with parameters of each type (incl. PLP nvarchar(max) and varbinary(max))", () =>
			{
				using (var c = Open())
				{
					var cmd = Cmd(c, @"INSERT INTO TypeTest (id, name, notes, memo, code, txt, i, big, small, tiny, flag, price, amount, ratio, pic, bin, d2, day, lbl, small_money, num)
						VALUES (@id, @name, @notes, @memo, @code, @txt, @i, @big, @small, @tiny, @flag, @price, @amount, @ratio, @pic, @bin, @d2, @day, @lbl, @sm, @num)",
						"@id", SqlDbType.UniqueIdentifier, RowId,
						"@name", SqlDbType.NVarChar, "Caf\u00e9 one",
						"@notes", SqlDbType.NVarChar, LongText,
						"@memo", SqlDbType.NText, "memo text",
						"@code", SqlDbType.VarChar, "C-1",
						"@txt", SqlDbType.Text, "plain text",
						"@i", SqlDbType.Int, 42,
						"@big", SqlDbType.BigInt, 1L << 40,
						"@small", SqlDbType.SmallInt, (short)-7,
						"@tiny", SqlDbType.TinyInt, (byte)200,
						"@flag", SqlDbType.Bit, true,
						"@price", SqlDbType.Money, 12.3456m,
						"@amount", SqlDbType.Decimal, 1234.5678m,
						"@ratio", SqlDbType.Float, 0.25,
						"@pic", SqlDbType.Image, new byte[] { 1, 2, 3 },
						"@bin", SqlDbType.VarBinary, LongBytes,
						"@d2", SqlDbType.DateTime2, When,
						"@day", SqlDbType.Date, When.Date,
						"@lbl", SqlDbType.NChar, "abc",
						"@sm", SqlDbType.SmallMoney, 3.5m,
						"@num", SqlDbType.Decimal, 99.5m);
					cmd.Parameters["@notes"].Size = -1;
					cmd.Parameters["@bin"].Size = -1;
					cmd.Parameters["@amount"].Precision = 18;
					cmd.Parameters["@amount"].Scale = 4;
					Eq(1, cmd.ExecuteNonQuery(), "rows inserted");
				}
			});

			Check("INSERT NULLs of each type", () =>
			{
				using (var c = Open())
				{
					var cmd = Cmd(c, @"INSERT INTO TypeTest (id, name, notes, memo, code, txt, i, big, small, tiny, price, amount, ratio, pic, bin, d2, day, lbl)
						VALUES (@id, @name, @notes, @memo, @code, @txt, @i, @big, @small, @tiny, @price, @amount, @ratio, @pic, @bin, @d2, @day, @lbl)",
						"@id", SqlDbType.UniqueIdentifier, Guid.NewGuid(), "@name", SqlDbType.NVarChar, "nulls",
						"@notes", SqlDbType.NVarChar, null, "@memo", SqlDbType.NText, null, "@code", SqlDbType.VarChar, null, "@txt", SqlDbType.Text, null,
						"@i", SqlDbType.Int, null, "@big", SqlDbType.BigInt, null, "@small", SqlDbType.SmallInt, null, "@tiny", SqlDbType.TinyInt, null,
						"@price", SqlDbType.Money, null, "@amount", SqlDbType.Decimal, null, "@ratio", SqlDbType.Float, null,
						"@pic", SqlDbType.Image, null, "@bin", SqlDbType.VarBinary, null, "@d2", SqlDbType.DateTime2, null,
						"@day", SqlDbType.Date, null, "@lbl", SqlDbType.NChar, null);
					cmd.Parameters["@notes"].Size = -1;
					cmd.Parameters["@bin"].Size = -1;
					Eq(1, cmd.ExecuteNonQuery(), "rows inserted");
					var cmd2 = Cmd(c, "INSERT INTO TypeTest (id, name, d2) VALUES (@id, @name, @when)", "@id", SqlDbType.UniqueIdentifier, Guid.NewGuid(),
						"@name", SqlDbType.NVarChar, "null guid", "@when", SqlDbType.DateTime, null);
					Eq(1, cmd2.ExecuteNonQuery(), "row with a datetime NULL");
					var r = Rows(Cmd(c, "SELECT notes, i, amount, pic, d2 FROM TypeTest WHERE name = @n", "@n", SqlDbType.NVarChar, "nulls"));
					Eq(1, r.Count, "null row");
					foreach (var v in r[0])
						Eq(DBNull.Value, v, "null value");
				}
			});

			Check("SELECT gives back the .NET types and values", () =>
			{
				using (var c = Open())
				using (var r = Cmd(c, "SELECT * FROM TypeTest WHERE id = @id", "@id", SqlDbType.UniqueIdentifier, RowId).ExecuteReader())
				{
					Eq(true, r.Read(), "row");
					Eq(RowId, r.GetGuid(r.GetOrdinal("id")), "GetGuid");
					Eq(RowId, r["id"], "id");
					Eq("Caf\u00e9 one", r["name"], "nvarchar");
					Eq(LongText, r["notes"], "nvarchar(max)");
					Eq("memo text", r["memo"], "ntext");
					Eq("C-1", r["code"], "varchar");
					Eq("plain text", r["txt"], "text");
					Eq(42, r["i"], "int");
					Eq(1L << 40, r["big"], "bigint");
					Eq((short)-7, r["small"], "smallint");
					Eq((byte)200, r["tiny"], "tinyint");
					Eq(true, r["flag"], "bit");
					Eq(true, r.GetBoolean(r.GetOrdinal("flag")), "GetBoolean");
					Eq(12.3456m, r["price"], "money");
					Eq(1234.5678m, r["amount"], "decimal(18,4)");
					Eq(0.25, r["ratio"], "float");
					Eq(new byte[] { 1, 2, 3 }, r["pic"], "image");
					Eq(LongBytes, r["bin"], "varbinary(max)");
					Eq(When, r["d2"], "datetime2");
					Eq(When.Date, r["day"], "date");
					Eq("abc", r["lbl"], "nchar");
					Eq(3.5m, r["small_money"], "smallmoney");
					Eq(99.5m, r["num"], "numeric(10,2)");
					var created = r.GetDateTime(r.GetOrdinal("created"));
					Eq(true, Math.Abs((DateTime.Now - created).TotalMinutes) < 5, "DEFAULT (getdate()) gave " + created);
					Eq(typeof(Guid), r.GetFieldType(r.GetOrdinal("id")), "field type of id");
					Eq("uniqueidentifier", r.GetDataTypeName(r.GetOrdinal("id")), "type name of id");
					Eq(typeof(decimal), r.GetFieldType(r.GetOrdinal("price")), "field type of money");
					var schema = r.GetSchemaTable();
					Eq("id", schema.Rows[0]["ColumnName"], "schema column name");
					Eq(0, schema.Rows[0]["ColumnOrdinal"], "schema column ordinal");
				}
			});

			Check("datetime parameter round trip and comparison", () =>
			{
				using (var c = Open())
				{
					var id = Guid.NewGuid();
					Cmd(c, "INSERT INTO TypeTest (id, name, created) VALUES (@id, 'dt', @when)", "@id", SqlDbType.UniqueIdentifier, id,
						"@when", SqlDbType.DateTime, When).ExecuteNonQuery();
					Eq(When, Cmd(c, "SELECT created FROM TypeTest WHERE id = @id", "@id", SqlDbType.UniqueIdentifier, id).ExecuteScalar(), "datetime");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM TypeTest WHERE created BETWEEN @a AND @b AND id = @id", "@a", SqlDbType.DateTime, When.AddDays(-1),
						"@b", SqlDbType.DateTime, When.AddDays(1), "@id", SqlDbType.UniqueIdentifier, id).ExecuteScalar(), "between");
				}
			});

			Check("GUIDs and strings compare without case", () =>
			{
				using (var c = Open())
				{
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM TypeTest WHERE id = '" + RowId.ToString().ToUpperInvariant() + "'").ExecuteScalar(), "upper-case GUID literal");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM TypeTest WHERE name = @n", "@n", SqlDbType.NVarChar, "CAF\u00c9 ONE".ToLowerInvariant().Replace("caf\u00e9", "CAF\u00e9")).ExecuteScalar(), "name, other case");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM TypeTest WHERE code LIKE 'c-%'").ExecuteScalar(), "LIKE without case");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM Users WHERE companyId = @c", "@c", SqlDbType.UniqueIdentifier, Company).ExecuteScalar(), "seeded upper-case GUID vs parameter");
				}
			});

			Check("AddWithValue parameters (nvarchar, int, Guid, DateTime, decimal, bool, byte[])", () =>
			{
				using (var c = Open())
				{
					var cmd = c.CreateCommand();
					cmd.CommandText = "SELECT @s AS s, @i AS i, @g AS g, @d AS d, @m AS m, @b AS b, @bytes AS bytes";
					cmd.Parameters.AddWithValue("@s", "text");
					cmd.Parameters.AddWithValue("@i", 7);
					cmd.Parameters.AddWithValue("@g", RowId);
					cmd.Parameters.AddWithValue("@d", When);
					cmd.Parameters.AddWithValue("@m", 2.75m);
					cmd.Parameters.AddWithValue("@b", false);
					cmd.Parameters.AddWithValue("@bytes", new byte[] { 9, 8 });
					var row = Rows(cmd)[0];
					Eq("text", row[0], "string");
					Eq(7, row[1], "int");
					Eq(RowId, row[2], "guid");
					Eq(When, row[3], "datetime");
					Eq(2.75m, row[4], "decimal");
					Eq(false, row[5], "bool");
					Eq(new byte[] { 9, 8 }, row[6], "bytes");
				}
			});
		}

		// ------------------------------------------------------------ transactions

		static long CountLog(SqlConnection c, SqlTransaction tx = null)
		{
			var cmd = Cmd(c, "SELECT COUNT(*) FROM LogEntries");
			cmd.Transaction = tx;
			return Convert.ToInt64(cmd.ExecuteScalar());
		}

		static void TransactionTests()
		{
			Check("IDENTITY column and SCOPE_IDENTITY()", () =>
			{
				using (var c = Open())
				{
					var id1 = Cmd(c, "INSERT INTO LogEntries (message) VALUES (@m); SELECT SCOPE_IDENTITY()", "@m", SqlDbType.NVarChar, "one").ExecuteScalar();
					var id2 = Cmd(c, "INSERT INTO LogEntries (message) VALUES (@m); SELECT @@IDENTITY", "@m", SqlDbType.NVarChar, "two").ExecuteScalar();
					Eq(Convert.ToInt64(id1) + 1, Convert.ToInt64(id2), "identity increments");
					Eq(typeof(int), Cmd(c, "SELECT seq FROM LogEntries WHERE message = 'one'").ExecuteScalar().GetType(), "identity column type");
				}
			});

			Check("SqlTransaction rollback undoes the writes", () =>
			{
				using (var c = Open())
				{
					long before = CountLog(c);
					using (var tx = c.BeginTransaction())
					{
						var cmd = Cmd(c, "INSERT INTO LogEntries (message) VALUES (@m)", "@m", SqlDbType.NVarChar, "rolled back");
						cmd.Transaction = tx;
						Eq(1, cmd.ExecuteNonQuery(), "insert in transaction");
						Eq(before + 1, CountLog(c, tx), "visible inside the transaction");
						tx.Rollback();
					}
					Eq(before, CountLog(c), "after rollback");
				}
			});

			Check("SqlTransaction commit keeps the writes; Dispose without commit rolls back", () =>
			{
				using (var c = Open())
				{
					long before = CountLog(c);
					using (var tx = c.BeginTransaction())
					{
						var cmd = Cmd(c, "INSERT INTO LogEntries (message) VALUES ('committed')");
						cmd.Transaction = tx;
						cmd.ExecuteNonQuery();
						tx.Commit();
					}
					Eq(before + 1, CountLog(c), "after commit");
					using (var tx = c.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						var cmd = Cmd(c, "INSERT INTO LogEntries (message) VALUES ('disposed')");
						cmd.Transaction = tx;
						cmd.ExecuteNonQuery();
					}
					Eq(before + 1, CountLog(c), "after dispose");
				}
			});

			Check("BEGIN TRAN / ROLLBACK / COMMIT as T-SQL text, @@TRANCOUNT", () =>
			{
				using (var c = Open())
				{
					long before = CountLog(c);
					Cmd(c, "BEGIN TRAN; INSERT INTO LogEntries (message) VALUES ('text tx'); ROLLBACK TRAN").ExecuteNonQuery();
					Eq(before, CountLog(c), "after text rollback");
					Cmd(c, "BEGIN TRANSACTION; INSERT INTO LogEntries (message) VALUES ('text tx')").ExecuteNonQuery();
					Eq(1, Cmd(c, "SELECT @@TRANCOUNT").ExecuteScalar(), "@@TRANCOUNT inside");
					Cmd(c, "COMMIT TRANSACTION").ExecuteNonQuery();
					Eq(0, Cmd(c, "SELECT @@TRANCOUNT").ExecuteScalar(), "@@TRANCOUNT after");
					Eq(before + 1, CountLog(c), "after text commit");
				}
			});

			Check("SAVE TRAN and ROLLBACK TRAN to a savepoint", () =>
			{
				using (var c = Open())
				{
					long before = CountLog(c);
					Cmd(c, @"BEGIN TRAN outer_tx
						INSERT INTO LogEntries (message) VALUES ('kept')
						SAVE TRAN sp1
						INSERT INTO LogEntries (message) VALUES ('undone')
						ROLLBACK TRAN sp1
						COMMIT TRAN outer_tx").ExecuteNonQuery();
					Eq(before + 1, CountLog(c), "rows");
				}
			});

			Check("a second connection sees only committed rows", () =>
			{
				using (var a = Open())
				using (var b = Open())
				{
					long before = CountLog(b);
					using (var tx = a.BeginTransaction())
					{
						var cmd = Cmd(a, "INSERT INTO LogEntries (message) VALUES ('isolated')");
						cmd.Transaction = tx;
						cmd.ExecuteNonQuery();
						Eq(before, CountLog(b), "other connection during the transaction");
						tx.Commit();
					}
					Eq(before + 1, CountLog(b), "other connection after commit");
				}
			});
		}

		// ------------------------------------------------------------ batches and errors

		static void BatchTests()
		{
			Check("SQL error raises SqlException (number, class) and the connection stays usable", () =>
			{
				using (var c = Open())
				{
					try
					{
						Cmd(c, "SELECT * FROM NoSuchTable").ExecuteReader().Dispose();
						throw new Exception("no exception");
					}
					catch (SqlException e)
					{
						Eq(208, e.Number, "error number");
						Eq((byte)16, e.Class, "error class");
					}
					try
					{
						Cmd(c, "INSERT INTO Users (id, userName) VALUES (@id, 'dup')", "@id", SqlDbType.UniqueIdentifier, Admin).ExecuteNonQuery();
						throw new Exception("no exception");
					}
					catch (SqlException e)
					{
						Eq(2627, e.Number, "duplicate key number");
					}
					try
					{
						Cmd(c, "SELECT @undeclared").ExecuteScalar();
						throw new Exception("no exception");
					}
					catch (SqlException e)
					{
						Eq(137, e.Number, "undeclared variable");
					}
					Eq(1, Cmd(c, "SELECT 1").ExecuteScalar(), "after errors");
				}
			});

			Check("batch with two result sets and SET NOCOUNT ON", () =>
			{
				using (var c = Open())
				using (var r = Cmd(c, "SET NOCOUNT ON; SELECT userName FROM Users; SELECT 2 AS two, 'x' AS x, NULL AS n").ExecuteReader())
				{
					Eq(true, r.Read(), "first set");
					Eq("admin", r.GetString(0), "first value");
					Eq(false, r.Read(), "first set ends");
					Eq(true, r.NextResult(), "second set");
					Eq(true, r.Read(), "second set row");
					Eq(2, r["two"], "int literal");
					Eq("x", r["x"], "string literal");
					Eq(DBNull.Value, r["n"], "NULL literal");
					Eq(false, r.NextResult(), "no third set");
				}
			});

			Check("ExecuteNonQuery row counts for INSERT, UPDATE, DELETE; -1 with NOCOUNT", () =>
			{
				using (var c = Open())
				{
					Eq(2, Cmd(c, "INSERT INTO LogEntries (message) VALUES ('n1'), ('n2')").ExecuteNonQuery(), "insert");
					Eq(2, Cmd(c, "UPDATE LogEntries SET message = message + '!' WHERE message IN ('n1', 'n2')").ExecuteNonQuery(), "update");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM LogEntries WHERE message = 'n1!'").ExecuteScalar(), "string + became ||");
					Eq(2, Cmd(c, "DELETE FROM LogEntries WHERE message LIKE @p", "@p", SqlDbType.NVarChar, "n_!").ExecuteNonQuery(), "delete");
					Eq(0, Cmd(c, "DELETE LogEntries WHERE 1 = 0").ExecuteNonQuery(), "delete none");
					Eq(-1, Cmd(c, "SET NOCOUNT ON; UPDATE LogEntries SET message = message WHERE 1 = 0").ExecuteNonQuery(), "nocount");
				}
			});

			Check("CommandBehavior.SchemaOnly (SET FMTONLY) describes without running", () =>
			{
				using (var c = Open())
				{
					long before = CountLog(c);
					using (var r = Cmd(c, "INSERT INTO LogEntries (message) VALUES ('fmt'); SELECT seq, message FROM LogEntries").ExecuteReader(CommandBehavior.SchemaOnly))
					{
						Eq(2, r.FieldCount, "columns");
						Eq("message", r.GetName(1), "name");
						Eq(false, r.Read(), "no rows");
					}
					Eq(before, CountLog(c), "nothing inserted");
				}
			});

			Check("TOP(n), TOP n and TOP (@n)", () =>
			{
				using (var c = Open())
				{
					Eq(2, Rows(Cmd(c, "SELECT TOP(2) seq FROM LogEntries ORDER BY seq DESC")).Count, "TOP(2)");
					Eq(1, Rows(Cmd(c, "SELECT TOP 1 seq FROM LogEntries")).Count, "TOP 1");
					Eq(3, Rows(Cmd(c, "SELECT TOP (@n) seq FROM LogEntries", "@n", SqlDbType.Int, 3)).Count, "TOP (@n)");
					Eq(1, Rows(Cmd(c, "SELECT seq FROM LogEntries WHERE seq IN (SELECT TOP 1 seq FROM LogEntries ORDER BY seq)")).Count, "TOP in a subquery");
				}
			});

			Check("functions: isnull, len, convert, newid, getdate, dateadd, charindex, substring, left, upper", () =>
			{
				using (var c = Open())
				{
					var row = Rows(Cmd(c, @"SELECT isnull(NULL, 'd') AS a, len('abc  ') AS b, convert(nvarchar(10), 123) AS c, newid() AS d, GetDate() AS e,
						DATEADD(day, 1, '2020-01-31') AS f, CHARINDEX('c', 'abcd') AS g, SUBSTRING('abcdef', 2, 3) AS h, LEFT('abc', 2) AS i,
						UPPER(N'x') + RIGHT('xyz', 1) AS j, CAST('5' AS int) + 1 AS k, DATEDIFF(day, '2020-01-01', '2020-01-31') AS l"))[0];
					Eq("d", row[0], "isnull");
					Eq(3, row[1], "len");
					Eq("123", row[2], "convert");
					Eq(typeof(Guid), row[3].GetType(), "newid type");
					Eq(typeof(DateTime), row[4].GetType(), "getdate type");
					Eq("2020-02-01 00:00:00.000", row[5], "dateadd");
					Eq(3, row[6], "charindex");
					Eq("bcd", row[7], "substring");
					Eq("ab", row[8], "left");
					Eq("Xz", row[9], "upper + right");
					Eq(6, row[10], "cast + 1");
					Eq(30, row[11], "datediff");
				}
			});

			Check("IF / ELSE, BEGIN ... END, DECLARE and SET @var", () =>
			{
				using (var c = Open())
				{
					var v = Cmd(c, @"DECLARE @n int, @s nvarchar(20) = N'x'
						SET @n = (SELECT COUNT(*) FROM Users)
						IF @n > 0
						BEGIN
							SET @s = @s + N'y'
							SELECT @s AS s
						END
						ELSE
							SELECT 'none' AS s").ExecuteScalar();
					Eq("xy", v, "result");
					Eq("t", Cmd(c, "IF OBJECT_ID('dbo.Users') IS NOT NULL SELECT 't' ELSE SELECT 'f'").ExecuteScalar(), "OBJECT_ID");
					Eq("f", Cmd(c, "IF NOT EXISTS (SELECT * FROM Users WHERE userName = 'admin') SELECT 't' ELSE SELECT 'f'").ExecuteScalar(), "EXISTS");
				}
			});
		}

		// ------------------------------------------------------------ SQL shapes of the data-access classes

		static readonly Guid Article1 = new Guid("a0000000-0000-0000-0000-000000000001");

		static void Seed(SqlConnection c)
		{
			// three articles under one root in tree "Main", one in a "deleted" tree
			var rootCmd = Cmd(c, @"INSERT INTO Articles (id, companyId, baseTitle, uniqueTitle, isSystem) VALUES (@id, @c, N'Root', N'root', 0);
				INSERT INTO ObjectTreeNodes (id, parentId, parentHostId, objectId) VALUES (@id, NULL, @id, @id);
				INSERT INTO ObjectTreeCounts (objectId, treeName, keyName, name, rootId, depth) VALUES (@id, 'Main', '0000', N'Root', @id, 0)",
				"@id", SqlDbType.UniqueIdentifier, Root, "@c", SqlDbType.UniqueIdentifier, Company);
			Eq(3, rootCmd.ExecuteNonQuery(), "root rows");
			for (int i = 1; i <= 5; i++)
			{
				var id = new Guid("a0000000-0000-0000-0000-00000000000" + i);
				var cmd = Cmd(c, @"
		INSERT INTO Articles
			(id,companyId, baseTitle,summary, publishAuthorName, uniqueTitle, isSystem, publishDate)
		VALUES
			(@id,@companyId,@baseTitle,@baseSummary,@publishAuthorName, @uniqueTitle, @isSystem, @publishDate)
		INSERT INTO ObjectTreeNodes(id,parentId,parentHostId,objectId)
		VALUES(@id,@parentId,@parentHostId,@objectId)
		INSERT INTO ObjectTreeCounts
		(objectId, treeName, keyName, name, rootId, depth, totalL1, totalL2, totalL3, totalL4, totalViews, lastViewed, lastChildUpdated, lastChildUpdatedByUserId,
			dateUpdated, dateCreated, authorId)
		VALUES
		(@objectId, @treeName, @keyName, @name, @rootId, @depth, @totalL1, @totalL2, @totalL3, @totalL4, @totalViews, GetDate(), @lastChildUpdated, @luById,
			@dateUpdated, @dateCreated, @authorId)",
					"@id", SqlDbType.UniqueIdentifier, id, "@companyId", SqlDbType.UniqueIdentifier, Company,
					"@baseTitle", SqlDbType.NVarChar, "Article " + i + (i == 2 ? " about Cats" : ""), "@baseSummary", SqlDbType.NText, "Summary " + i,
					"@publishAuthorName", SqlDbType.NVarChar, "Ann", "@uniqueTitle", SqlDbType.NVarChar, "article-" + i,
					"@isSystem", SqlDbType.Bit, false, "@publishDate", SqlDbType.DateTime, When.AddDays(i),
					"@parentId", SqlDbType.UniqueIdentifier, Root, "@parentHostId", SqlDbType.UniqueIdentifier, Root,
					"@objectId", SqlDbType.UniqueIdentifier, id, "@treeName", SqlDbType.NVarChar, i == 5 ? "deleted:Main" : "Main",
					"@keyName", SqlDbType.NVarChar, "0000." + (10 - i).ToString("0000"), "@name", SqlDbType.NVarChar, "Article " + i,
					"@rootId", SqlDbType.UniqueIdentifier, Root, "@depth", SqlDbType.Int, 1,
					"@totalL1", SqlDbType.Int, 0, "@totalL2", SqlDbType.Int, 0, "@totalL3", SqlDbType.Int, 0, "@totalL4", SqlDbType.Int, 0,
					"@totalViews", SqlDbType.Int, i * 10, "@lastChildUpdated", SqlDbType.DateTime, null, "@luById", SqlDbType.UniqueIdentifier, null,
					"@dateUpdated", SqlDbType.DateTime, When, "@dateCreated", SqlDbType.DateTime, When, "@authorId", SqlDbType.UniqueIdentifier, Admin);
				Eq(3, cmd.ExecuteNonQuery(), "article rows");
			}
			Cmd(c, @"INSERT INTO eComSalesOrders (id, createdDate, statusId, seqNumber, companyId, userId, contactId)
				VALUES (newid(), '2012-01-01', @status, 1, @c, @u, NULL), (newid(), '2012-02-01', @status, 2, @c, NULL, @u)",
				"@status", SqlDbType.UniqueIdentifier, Article1, "@c", SqlDbType.UniqueIdentifier, Company, "@u", SqlDbType.UniqueIdentifier, Admin).ExecuteNonQuery();
		}

		static void ProjectSqlTests()
		{
			Check("seed rows with the INSERT shapes of 009/022/069 (GetDate() in VALUES)", () =>
			{
				using (var c = Open())
					Seed(c);
			});

			Check("003: LIKE '%' + @search + '%' with LEFT OUTER JOINs", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(Cmd(c, "\r\n\t\tSELECT\r\n\t\t\tArticles.id, baseTitle, translatedTitles, translationDetails, c.keyName\r\n\t\tFROM\r\n\t\t\tArticles\r\n\t\t\tLEFT OUTER JOIN ObjectTreeNodes t ON t.objectId = Articles.id\r\n\t\t\tLEFT OUTER JOIN ObjectTreeCounts c on t.objectId = c.objectId\r\n\t\tWHERE\r\n\t\t\tcompanyId = @companyId AND treeName = @treeName AND\r\n\t\t\tbaseTitle like '%' + @search + '%'\r\n\t\tORDER BY\r\n\t\t\tc.keyName\r\n\t",
						"@companyId", SqlDbType.UniqueIdentifier, Company, "@treeName", SqlDbType.NVarChar, "main", "@search", SqlDbType.NVarChar, "CATS"));
					Eq(1, rows.Count, "matches");
					Eq(new Guid("a0000000-0000-0000-0000-000000000002"), rows[0][0], "id");
				}
			});

			Check("011/036: @id AS id keeps the parameter type; COUNT(id) AS count is int", () =>
			{
				using (var c = Open())
				{
					var row = Rows(Cmd(c, "\r\n\t\tSELECT @id AS id, 0 AS autoNotify, id AS appPrivilegesid FROM Users AS p\r\n\t\tWHERE (id =  @id)\r\n\t",
						"@id", SqlDbType.UniqueIdentifier, Admin))[0];
					Eq(Admin, row[0], "@id AS id");
					Eq(0, row[1], "0 AS autoNotify");
					Eq(5, Cmd(c, "\r\n\t\tSELECT COUNT(id) as count\r\n\t\tFROM\r\n\t\tObjectTreeNodes\r\n\t\t\tWHERE parentId=@companyId;\r\n\t",
						"@companyId", SqlDbType.UniqueIdentifier, Root).ExecuteScalar(), "count");
				}
			});

			Check("023: convert(nvarchar(510), a.id) gives a string", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(Cmd(c, @"
      SELECT 
        'x' as specifierId,
        convert(nvarchar(510),a.id) as id,
        baseTitle as description
      FROM
        Articles as a
        INNER JOIN ObjectTreeCounts as tc on tc.objectId = a.id
      WHERE
		tc.objectId = tc.rootId AND tc.treeName = @treeName AND
        CompanyId = @companyId;
  ", "@treeName", SqlDbType.NVarChar, "Main", "@companyId", SqlDbType.UniqueIdentifier, Company));
					Eq(1, rows.Count, "roots");
					Eq(typeof(string), rows[0][1].GetType(), "type");
					Eq(Root, new Guid((string)rows[0][1]), "value");
				}
			});

			Check("043: totalL1 = totalL1 +1 stays numeric", () =>
			{
				using (var c = Open())
				{
					Eq(1, Cmd(c, @"
		UPDATE ObjectTreeCounts SET 
				totalL1 = totalL1 +1,
				lastChildUpdated = @lastChildUpdated,
				lastchildUpdatedByUserId = @lastChildUpdatedByUserId
		WHERE objectId=@id
	", "@lastChildUpdated", SqlDbType.DateTime, When, "@lastChildUpdatedByUserId", SqlDbType.UniqueIdentifier, Admin, "@id", SqlDbType.UniqueIdentifier, Root).ExecuteNonQuery(), "updated");
					Eq(1, Cmd(c, "SELECT totalL1 FROM ObjectTreeCounts WHERE objectId = @id", "@id", SqlDbType.UniqueIdentifier, Root).ExecuteScalar(), "value");
				}
			});

			Check("058: UPDATE ... SET ... FROM t INNER JOIN ...", () =>
			{
				using (var c = Open())
				{
					Eq(1, Cmd(c, @"
		UPDATE ObjectTreeCounts SET
			treeName = SUBSTRING(treeName, 9,1000)
		FROM ObjectTreeCounts
			INNER JOIN  ObjectTreeNodes ON ObjectTreeCounts.objectId = ObjectTreeNodes.objectId
		WHERE
			treeName = @deletedTreeName and
			(ObjectTreeNodes.parentHostId = @id)
	", "@deletedTreeName", SqlDbType.NVarChar, "deleted:Main", "@id", SqlDbType.UniqueIdentifier, Root).ExecuteNonQuery(), "rows updated");
					Eq(6, Cmd(c, "SELECT COUNT(*) FROM ObjectTreeCounts WHERE treeName = 'Main'").ExecuteScalar(), "renamed");
				}
			});

			Check("UPDATE alias SET ... = joined column FROM ... JOIN; DELETE alias FROM ... LEFT JOIN", () =>
			{
				using (var c = Open())
				{
					Eq(1, Cmd(c, "UPDATE c SET c.lastName = u.userName + '!' FROM Contacts c INNER JOIN Users u ON u.id = c.id WHERE u.userName = @n",
						"@n", SqlDbType.NVarChar, "admin").ExecuteNonQuery(), "updated");
					Eq("admin!", Cmd(c, "SELECT lastName FROM Contacts").ExecuteScalar(), "value from the joined table");
					Cmd(c, "UPDATE Contacts SET lastName = N'Smith'").ExecuteNonQuery();
					Cmd(c, "INSERT INTO Contacts (id, lastName) VALUES (newid(), 'orphan')").ExecuteNonQuery();
					Eq(1, Cmd(c, "DELETE c FROM Contacts c LEFT JOIN Users u ON u.id = c.id WHERE u.id IS NULL").ExecuteNonQuery(), "deleted orphans");
					Eq(1, Cmd(c, "SELECT COUNT(*) FROM Contacts").ExecuteScalar(), "contacts left");
				}
			});

			Check("078: nested RIGHT OUTER JOIN ... ON ... ON", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(Cmd(c, @"
		SELECT        
			eComSalesOrders.id, eComSalesOrders.createdDate, eComSalesOrders.statusId, eComSalesOrders.seqNumber,
			Users.id AS customerid, Users.userName AS customeruserName,
			Contacts.id AS contactid, Contacts.lastName AS contactlastName, Contacts.firstName AS contactfirstName, Articles.baseTitle AS statusbaseTitle,
			Articles.uniqueTitle AS statusuniqueTitle, Articles.translatedTitles, Articles.id AS statusid,
			Contacts_1.id AS orderContactid, Contacts_1.lastName as orderContactlastName,	Contacts_1.firstName as orderContactfirstName
		FROM
			Contacts AS Contacts_1 RIGHT OUTER JOIN
		eComSalesOrders ON Contacts_1.id = eComSalesOrders.contactId LEFT OUTER JOIN
		Articles ON eComSalesOrders.statusId = Articles.id LEFT OUTER JOIN
		Contacts RIGHT OUTER JOIN
		Users ON Contacts.id = Users.id ON eComSalesOrders.userId = Users.id
		WHERE        (eComSalesOrders.companyId = @companyId) 
			AND Articles.uniqueTitle <> 'ecom_sysStatus_Open'
		 AND ( seqNumber > @filter0 )
		ORDER BY createdDate desc
	", "@companyId", SqlDbType.UniqueIdentifier, Company, "@filter0", SqlDbType.Int, 0));
					Eq(2, rows.Count, "orders");
					Eq(2, rows[0][3], "newest first");
					Eq(DBNull.Value, rows[0][4], "no customer");
					Eq(Admin, rows[0][13], "order contact");
					Eq(Admin, rows[1][4], "customer");
					Eq("Ann", rows[1][8], "customer's contact");
				}
			});

			Check("044: RIGHT OUTER JOIN with an ON condition holding OR", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(Cmd(c, @"
		SELECT t1.objectId, t2.objectId AS other
		FROM ObjectTreeNodes AS t2 RIGHT OUTER JOIN
		ObjectTreeNodes AS t1 ON t2.id = t1.parentId AND (t2.id = @x OR
		t2.id IS NULL)
		WHERE (t1.objectId = @root)", "@x", SqlDbType.UniqueIdentifier, Root, "@root", SqlDbType.UniqueIdentifier, Root));
					Eq(1, rows.Count, "rows");
					Eq(DBNull.Value, rows[0][1], "no parent");
				}
			});
		}

		// ------------------------------------------------------------ 073 GetArticles

		/// <summary>The SQL GetArticlesDataAccess.createSql builds for listDetailLevel 2, a parent, the whole tree and a tree name.</summary>
		static string ArticlesSql(bool paging, int maxRows)
		{
			string orderBy = "nc.keyName";
			var entire = new StringBuilder();
			entire.Append(@"a.id,a.isSystem,");
			entire.Append(@"a.baseTitle,a.uniqueTitle,a.readMoreJump,");
			entire.Append(@"
				a.summary AS baseSummary, a.keyword, a.publishAuthorName, a.publishDate, nc.dateUpdated AS counts_dateUpdated, nc.dateCreated AS counts_dateCreated, a.metaType AS suggestedDisplayType,
				u.lastName AS counts_author_lastName, u.id AS counts_author_id, u.firstName AS counts_author_firstName, u.userName AS counts_author_userName, 
				u.dateCreated AS counts_author_dateCreated, a.id AS primaryPictureId,
				a.primaryMediaName AS primaryPictureName, a.primaryMediaName AS primaryPictureFileName, a.caption AS primaryPictureCaption, 
			");
			entire.Append(@"t.objectId, t.parentId, t.parentHostId, nc.keyName, nc.depth, nc.rootId, nc.treeName ");
			var tables = new StringBuilder(@"Articles AS a 
		JOIN	ObjectTreeNodes AS t ON a.id = t.objectId
		JOIN ObjectTreeCounts as nc on nc.objectId = a.id ");
			tables.Append(@"
				LEFT OUTER JOIN	Users AS u ON u.id = nc.authorId 
			");
			var where = new StringBuilder(@"(t.parentHostId = @parentId AND t.id <> @parentId)");
			where.Append(" AND ");
			where.Append(" nc.treeName = @treeName ");
			where.Append(" AND a.companyId = @companyId ");
			var sql = new StringBuilder();
			if (paging)
			{
				sql.Append("SELECT ROW_NUMBER() OVER(ORDER BY ").Append(orderBy).Append(") AS rownum,").Append(entire);
				sql.Append("\r\nINTO #tmp_tbl_client\r\n");
				sql.Append("\r\nFROM\r\n").Append(tables);
				sql.Append("\r\nWHERE\r\n").Append(where);
				sql.Append(" CREATE UNIQUE CLUSTERED INDEX idx_uc_rownum ON #tmp_tbl_client(rownum)" + " SELECT rownum, ");
				var stripped = new StringBuilder();
				foreach (string field in entire.ToString().Split(','))
				{
					int idx = field.IndexOf(" AS ");
					if (idx != -1)
						stripped.Append(field.Substring(idx + 4));
					else if ((idx = field.IndexOf('.')) != -1)
						stripped.Append(field.Substring(idx + 1));
					else
						stripped.Append(field);
					stripped.Append(",");
				}
				sql.Append(stripped.ToString(0, stripped.Length - 1));
				sql.Append(" FROM #tmp_tbl_client WHERE\nrownum BETWEEN (@currentPage-1)*@pageSize+1 AND @currentPage*@pageSize ");
			}
			else
			{
				if (maxRows > 0)
					sql.Append("SELECT TOP(").Append(maxRows).Append(") ").Append(entire);
				else
					sql.Append("SELECT ").Append(entire);
				sql.Append("\r\nFROM\r\n").Append(tables);
				sql.Append("\r\nWHERE\r\n").Append(where);
				sql.Append("\r\nORDER BY ").Append(orderBy);
			}
			sql.Append(";\r\n\t");
			return sql.ToString();
		}

		static SqlCommand ArticlesCmd(SqlConnection c, string sql)
		{
			var cmd = c.CreateCommand();
			cmd.CommandText = sql;
			cmd.Parameters.Add("@parentId", SqlDbType.UniqueIdentifier).Value = Root;
			cmd.Parameters.Add("@companyId", SqlDbType.UniqueIdentifier).Value = Company;
			cmd.Parameters.Add("@treeName", SqlDbType.VarChar).Value = "Main";
			return cmd;
		}

		static void ArticlesTests()
		{
			Check("073 GetArticles: SELECT TOP(n) ... ORDER BY", () =>
			{
				using (var c = Open())
				{
					var rows = Rows(ArticlesCmd(c, ArticlesSql(false, 3)));
					Eq(3, rows.Count, "rows");
					Eq("article-5", rows[0][3], "first by keyName");
					Eq("Smith", rows[0][12], "author joined");
				}
			});

			Check("073 GetArticles: paging batch (ROW_NUMBER, SELECT INTO #tmp, index, BETWEEN), twice on one connection", () =>
			{
				using (var c = Open())
				{
					for (int page = 1; page <= 3; page++)
					{
						var cmd = ArticlesCmd(c, ArticlesSql(true, 0));
						cmd.Parameters.Add("@currentPage", SqlDbType.Int).Value = page;
						cmd.Parameters.Add("@pageSize", SqlDbType.Int).Value = 2;
						using (var r = cmd.ExecuteReader())
						{
							var titles = new List<string>();
							while (r.Read())
							{
								Eq((long)titles.Count + 1 + (page - 1) * 2, Convert.ToInt64(r["rownum"]), "rownum");
								Eq(typeof(Guid), r["id"].GetType(), "id type from the temp table");
								Eq(typeof(DateTime), r["publishDate"].GetType(), "publishDate type from the temp table");
								Eq(typeof(bool), r["isSystem"].GetType(), "isSystem type");
								Eq(Admin, r["counts_author_id"], "author id");
								titles.Add((string)r["uniqueTitle"]);
							}
							Eq(page == 3 ? 1 : 2, titles.Count, "page " + page + " size");
							if (page == 1)
								Eq("article-5,article-4", string.Join(",", titles), "page 1 order");
						}
					}
				}
			});

			Check("073 GetArticles: declare @sort / SET ROWCOUNT paging shape", () =>
			{
				using (var c = Open())
				{
					var sql = new StringBuilder();
					sql.Append("declare @sort varchar(430)\r\n");
					sql.Append("declare @poss int\r\n");
					sql.Append("set @poss = (@currentPage -1)*@pageSize +1\r\n");
					sql.Append("SET rowcount @poss\r\n");
					sql.Append("select @sort = nc.keyName");
					sql.Append("\r\nFROM\r\n").Append("Articles AS a JOIN ObjectTreeNodes AS t ON a.id = t.objectId JOIN ObjectTreeCounts as nc on nc.objectId = a.id ");
					sql.Append("\r\nWHERE\r\n").Append("t.parentHostId = @parentId AND t.id <> @parentId AND a.companyId = @companyId ");
					sql.Append("\r\nORDER BY ").Append("nc.keyName").Append(";\r\n");
					sql.Append("set rowcount @pageSize\r\n");
					sql.Append("SELECT a.uniqueTitle, nc.keyName");
					sql.Append("\r\nFROM\r\n").Append("Articles AS a JOIN ObjectTreeNodes AS t ON a.id = t.objectId JOIN ObjectTreeCounts as nc on nc.objectId = a.id ");
					sql.Append("\r\nWHERE\r\n").Append("t.parentHostId = @parentId AND t.id <> @parentId AND a.companyId = @companyId ");
					sql.Append(" AND ").Append("nc.keyName").Append(" >= @sort");
					sql.Append("\r\nORDER BY ").Append("nc.keyName");
					var cmd = ArticlesCmd(c, sql.ToString());
					cmd.Parameters.Add("@currentPage", SqlDbType.Int).Value = 2;
					cmd.Parameters.Add("@pageSize", SqlDbType.Int).Value = 2;
					var titles = Rows(cmd).Select(r => (string)r[0]).ToList();
					Eq("article-3,article-2", string.Join(",", titles), "page 2");
					Eq(5, Rows(Cmd(c, "SELECT id FROM ObjectTreeNodes WHERE parentId IS NOT NULL")).Count, "ROWCOUNT is reset for the next request");
				}
			});
		}

		// ------------------------------------------------------------ connections

		static void ConnectionTests()
		{
			Check("pooled connection reuse resets an abandoned transaction and temp tables", () =>
			{
				long before;
				using (var c = Open())
				{
					before = CountLog(c);
					Cmd(c, "BEGIN TRAN; INSERT INTO LogEntries (message) VALUES ('abandoned'); CREATE TABLE #scratch (x int)").ExecuteNonQuery();
				}
				using (var c = Open())
				{
					Eq(before, CountLog(c), "rows after reuse");
					Cmd(c, "CREATE TABLE #scratch (x int); DROP TABLE #scratch").ExecuteNonQuery();
				}
			});

			Check("concurrent connections on threads", () =>
			{
				var errors = new List<Exception>();
				var threads = Enumerable.Range(0, 4).Select(n => new Thread(() =>
				{
					try
					{
						using (var c = Open())
							for (int i = 0; i < 20; i++)
							{
								Cmd(c, "INSERT INTO LogEntries (message) VALUES (@m)", "@m", SqlDbType.NVarChar, "thread " + n).ExecuteNonQuery();
								Rows(Cmd(c, "SELECT TOP 5 * FROM LogEntries ORDER BY seq DESC"));
							}
					}
					catch (Exception e)
					{
						lock (errors)
							errors.Add(e);
					}
				})).ToList();
				threads.ForEach(t => t.Start());
				threads.ForEach(t => t.Join());
				if (errors.Count > 0)
					throw errors[0];
				using (var c = Open())
					Eq(80, Cmd(c, "SELECT COUNT(*) FROM LogEntries WHERE message LIKE 'thread %'").ExecuteScalar(), "rows from all threads");
			});
		}
	}
}
