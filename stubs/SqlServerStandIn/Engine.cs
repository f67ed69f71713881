// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: running translated statements on SQLite and turning the results into tokens.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>A T-SQL variable or parameter: its T-SQL type and a value SQLite can bind.</summary>
	sealed class Variable
	{
		public string Type;
		public object Value;

		public Variable(string type, object value)
		{
			Type = type;
			Value = value;
		}
	}

	/// <summary>One connection's state: the SQLite connection, transaction, SET options.</summary>
	sealed class Engine : ISchemaInfo
	{
		/// <summary>
		/// Dates keep only milliseconds. SQL Server's datetime2 keeps 100-nanosecond ticks.
		/// </summary>
		const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		static long lastDescriptor;

		readonly SqliteConnection conn;
		readonly ushort spid;
		readonly string database;
		bool scriptMode;
		public int TranCount;
		long descriptor;
		bool noCount;
		bool fmtOnly;
		int rowCountLimit;
		long lastRowCount;
		Dictionary<string, string> columnTypes;
		Dictionary<string, Variable> vars;
		TdsWriter w;
		byte doneToken;

		sealed class ReturnSignal : Exception { }

		public Engine(SqliteConnection conn, ushort spid, string database)
		{
			this.conn = conn;
			this.spid = spid;
			this.database = database;
		}

		// ------------------------------------------------------------ requests

		/// <summary>
		/// Runs a batch (or the text of sp_executesql) and writes its tokens. Errors become ERROR
		/// tokens unless throwErrors is set (used for the init scripts).
		/// </summary>
		public void Execute(string sql, Dictionary<string, Variable> parameters, TdsWriter writer, bool isRpc, bool throwErrors = false, bool more = false)
		{
			w = writer;
			scriptMode = throwErrors;
			columnTypes = null;   // another connection may have changed the schema
			vars = parameters ?? new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
			doneToken = isRpc ? TdsWriter.TokDoneInProc : TdsWriter.TokDone;
			HashSet<string> tempsBefore = isRpc ? TempTables() : null;
			bool savedNoCount = noCount;
			int savedRowCount = rowCountLimit;
			bool failed = false;
			try
			{
				foreach (var stmt in TSql.Parse(sql))
					Run(stmt);
			}
			catch (ReturnSignal)
			{
			}
			catch (Exception e)
			{
				if (throwErrors)
					throw;
				failed = true;
				var err = ToError(e);
				w.Message(true, err.Number, 1, err.Severity, err.Message);
				if (!(e is TSqlError) && !(e is SqliteException))
					Console.Error.WriteLine("stand-in: " + e);
			}
			finally
			{
				if (isRpc)
				{
					// SET options made inside sp_executesql end with it, as in SQL Server
					noCount = savedNoCount;
					rowCountLimit = savedRowCount;
				}
				if (tempsBefore != null)
				{
					// and so do the temporary tables made inside it
					foreach (var name in TempTables())
						if (!tempsBefore.Contains(name))
							NonQuery("DROP TABLE temp.\"" + name.Replace("\"", "\"\"") + "\"");
					columnTypes = null;
				}
			}
			if (isRpc)
			{
				w.ReturnStatus(failed ? -6 : 0);
				w.Done(TdsWriter.TokDoneProc, (failed ? TdsWriter.DoneError : 0) | (more ? TdsWriter.DoneMore : 0), 0xE0, 0);
			}
			else
				w.Done(TdsWriter.TokDone, failed ? TdsWriter.DoneError : 0, 0, 0);
		}

		public static TSqlError ToError(Exception e)
		{
			var t = e as TSqlError;
			if (t != null)
				return t;
			var s = e as SqliteException;
			if (s == null)
				return new TSqlError(50000, "Stand-in failure: " + e.Message);
			string msg = s.Message.Replace("\r\n", " ").Replace('\n', ' ');
			if (msg.Contains("UNIQUE constraint failed") || msg.Contains("PRIMARY KEY") && msg.Contains("constraint"))
				return new TSqlError(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. (" + msg + ")");
			if (msg.Contains("NOT NULL constraint failed"))
				return new TSqlError(515, "Cannot insert the value NULL into a column that does not allow nulls. (" + msg + ")");
			if (msg.Contains("no such table"))
				return new TSqlError(208, "Invalid object name. (" + msg + ")");
			if (msg.Contains("no such column"))
				return new TSqlError(207, "Invalid column name. (" + msg + ")");
			if (msg.Contains("syntax error"))
				return new TSqlError(102, "Incorrect syntax. (" + msg + ")");
			if (msg.Contains("already exists"))
				return new TSqlError(2714, "There is already an object with that name in the database. (" + msg + ")");
			if (msg.Contains("locked") || msg.Contains("busy"))
				return new TSqlError(1222, "Lock request time out period exceeded. (" + msg + ")");
			return new TSqlError(50000, msg);
		}

		/// <summary>What sp_reset_connection does: roll back, drop temporary tables, reset options.</summary>
		public void Reset()
		{
			if (TranCount > 0)
			{
				NonQuery("ROLLBACK");
				TranCount = 0;
				savepoints.Clear();
			}
			foreach (var name in TempTables())
				NonQuery("DROP TABLE temp.\"" + name.Replace("\"", "\"\"") + "\"");
			noCount = false;
			fmtOnly = false;
			rowCountLimit = 0;
			columnTypes = null;
		}

		HashSet<string> TempTables()
		{
			var set = new HashSet<string>();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT name FROM sqlite_temp_master WHERE type = 'table'";
				using (var r = cmd.ExecuteReader())
					while (r.Read())
						set.Add(r.GetString(0));
			}
			return set;
		}

		void NonQuery(string sql)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		// ------------------------------------------------------------ transactions

		static byte[] Descriptor(long d) { return BitConverter.GetBytes(d); }

		public void BeginTran(TdsWriter writer)
		{
			if (TranCount == 0)
			{
				// BEGIN IMMEDIATE locks the whole SQLite database for writing. While it is held,
				// another connection's BEGIN TRAN or write waits, or fails as lock time-out 1222.
				// SQL Server locks only the rows and pages touched.
				NonQuery("BEGIN IMMEDIATE");
				descriptor = Interlocked.Increment(ref lastDescriptor);
				writer.EnvChange(8, Descriptor(descriptor), null);
			}
			TranCount++;
		}

		readonly HashSet<string> savepoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public void CommitTran(TdsWriter writer, bool all)
		{
			if (TranCount == 0)
				throw new TSqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			TranCount = all ? 0 : TranCount - 1;
			if (TranCount == 0)
			{
				savepoints.Clear();
				NonQuery("COMMIT");
				writer.EnvChange(9, null, Descriptor(descriptor));
			}
		}

		public void RollbackTran(TdsWriter writer, string savepoint)
		{
			if (TranCount == 0)
				throw new TSqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			// Here a name that is not a known savepoint rolls back the whole transaction. SQL
			// Server does that only for the outermost transaction's name and raises an error for
			// other names.
			if (!string.IsNullOrEmpty(savepoint) && savepoints.Contains(savepoint))
			{
				NonQuery("ROLLBACK TO \"" + savepoint.Replace("\"", "\"\"") + "\"");
				return;
			}
			savepoints.Clear();
			NonQuery("ROLLBACK");
			TranCount = 0;
			writer.EnvChange(10, null, Descriptor(descriptor));
		}

		public void SaveTran(string name)
		{
			if (TranCount == 0)
				throw new TSqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
			NonQuery("SAVEPOINT \"" + name.Replace("\"", "\"\"") + "\"");
			savepoints.Add(name);
		}

		// ------------------------------------------------------------ statements

		void Run(Stmt stmt)
		{
			var block = stmt as BlockStmt;
			if (block != null)
			{
				foreach (var s in block.Body)
					Run(s);
				return;
			}
			var ifs = stmt as IfStmt;
			if (ifs != null)
			{
				var cond = new List<Tok> { Tok.Word("CASE"), Tok.Word("WHEN") };
				cond.AddRange(ifs.Cond);
				cond.AddRange(new[] { Tok.Word("THEN"), new Tok(TokKind.Num, "1"), Tok.Word("ELSE"), new Tok(TokKind.Num, "0"), Tok.Word("END") });
				if (Convert.ToInt64(Eval(cond) ?? 0L) != 0)
					Run(ifs.Then);
				else if (ifs.Else != null)
					Run(ifs.Else);
				return;
			}
			var t = ((SimpleStmt)stmt).Toks;
			if (t.Count == 0)
				return;
			switch (t[0].Upper)
			{
				case "SET": Set(t); return;
				case "DECLARE": Declare(t); return;
				// PRINT and GO are ignored here. SQL Server sends PRINT text to the client as an
				// informational message, and it rejects GO as a syntax error because only client
				// tools treat GO as a batch separator.
				case "PRINT": case "GO": return;
				case "RETURN": throw new ReturnSignal();
				case "BEGIN":
					BeginTran(w);
					Done(0, 0);
					return;
				case "COMMIT":
					CommitTran(w, false);
					Done(0, 0);
					return;
				case "ROLLBACK":
					{
						string name = t.Count > 1 && !t[t.Count - 1].IsWord("TRAN") && !t[t.Count - 1].IsWord("TRANSACTION") && !t[t.Count - 1].IsWord("WORK")
							? t[t.Count - 1].Text : null;
						RollbackTran(w, name);
						Done(0, 0);
						return;
					}
				case "SAVE":
					SaveTran(t[t.Count - 1].Text);
					return;
				case "USE":
					// scripts written for SQL Server start with USE; another database than the
					// connection's cannot be switched to
					if (!scriptMode && !(t.Count == 2 && t[1].Text.Equals(database, StringComparison.OrdinalIgnoreCase)))
						throw new TSqlError(40000, "USE of another database is not supported by the SQL Server stand-in; name the database in the connection string.");
					return;
				case "BACKUP":
				case "RESTORE":
					BackupRestore(t);
					Done(0, 0);
					return;
				case "EXEC":
				case "EXECUTE":
					throw new TSqlError(2812, "Could not find stored procedure '" + (t.Count > 1 ? t[1].Text : "") + "'.");
			}
			Sql(t);
		}

		void Done(int curCmd, long count, bool hasCount = false)
		{
			int status = TdsWriter.DoneMore;
			if (hasCount && !noCount)
				status |= TdsWriter.DoneCount;
			w.Done(doneToken, status, curCmd, count);
		}

		void Set(List<Tok> t)
		{
			if (t.Count >= 3 && t[1].Kind == TokKind.Var)
			{
				string name = t[1].Text.ToLowerInvariant();
				Variable v;
				if (!vars.TryGetValue(name, out v))
					throw new TSqlError(137, "Must declare the scalar variable \"" + t[1].Text + "\".");
				var expr = t.GetRange(3, t.Count - 3);
				string op = t[2].Text;
				if (op.Length == 2)
				{
					// SET @x += expr
					expr.Insert(0, t[1]);
					expr.Insert(1, Tok.Op(op.Substring(0, 1)));
				}
				else if (op != "=")
					throw new TSqlError(102, "Incorrect syntax near '" + op + "'.");
				v.Value = Coerce(Eval(expr), v.Type);
				return;
			}
			if (t.Count >= 3 && t[1].IsWord("NOCOUNT"))
			{
				noCount = t[2].IsWord("ON");
				return;
			}
			if (t.Count >= 3 && t[1].IsWord("FMTONLY"))
			{
				// sent for CommandBehavior.SchemaOnly: describe result sets, run nothing
				fmtOnly = t[2].IsWord("ON");
				return;
			}
			if (t.Count >= 3 && t[1].IsWord("ROWCOUNT"))
			{
				rowCountLimit = Convert.ToInt32(Eval(t.GetRange(2, t.Count - 2)) ?? 0L);
				return;
			}
			// other SET options (ANSI_NULLS, XACT_ABORT, TRANSACTION ISOLATION LEVEL, ...) change nothing here
		}

		void Declare(List<Tok> t)
		{
			int depth = 0, start = 1;
			for (int i = 1; i <= t.Count; i++)
			{
				if (i < t.Count && t[i].IsOp("("))
					depth++;
				else if (i < t.Count && t[i].IsOp(")"))
					depth--;
				else if (i == t.Count || (depth == 0 && t[i].IsOp(",")))
				{
					DeclareOne(t.GetRange(start, i - start));
					start = i + 1;
				}
			}
		}

		void DeclareOne(List<Tok> d)
		{
			if (d.Count < 2 || d[0].Kind != TokKind.Var)
				throw new TSqlError(102, "Incorrect syntax in DECLARE.");
			int k = d[1].IsWord("AS") ? 2 : 1;
			int eq = d.FindIndex(x => x.IsOp("="));
			int typeEnd = eq < 0 ? d.Count : eq;
			if (k >= typeEnd)
				throw new TSqlError(102, "Incorrect syntax in DECLARE.");
			if (d[k].IsWord("TABLE") || d[k].IsWord("CURSOR"))
				throw new TSqlError(40000, "Table variables and cursors are not supported by the SQL Server stand-in.");
			string type = TSql.ToSql(d, k, typeEnd).Replace(" ", "").ToLowerInvariant();
			object value = eq < 0 ? null : Coerce(Eval(d.GetRange(eq + 1, d.Count - eq - 1)), type);
			vars[d[0].Text.ToLowerInvariant()] = new Variable(type, value);
		}

		/// <summary>
		/// "BACKUP DATABASE db TO DISK = file" copies the database file (SQLite's VACUUM INTO) to the file;
		/// "RESTORE DATABASE db FROM DISK = file [WITH ...]" makes a new database of such a copy (WITH is ignored:
		/// no data/log file placement here). db and file may be @variables.
		/// </summary>
		void BackupRestore(List<Tok> t)
		{
			int disk = t.FindIndex(x => x.IsWord("DISK"));
			int with = t.FindIndex(x => x.IsWord("WITH"));
			if (t.Count < 6 || !t[1].IsWord("DATABASE") || disk < 0 || !t[disk + 1].IsOp("="))
				throw new TSqlError(102, "The SQL Server stand-in takes only BACKUP/RESTORE DATABASE db TO/FROM DISK = file.");
			string db = t[2].Kind == TokKind.Var ? Convert.ToString(Eval(new List<Tok> { t[2] })) : t[2].Text;
			string file = Convert.ToString(Eval(t.GetRange(disk + 2, (with < 0 ? t.Count : with) - disk - 2)));
			string dir;
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT file FROM pragma_database_list WHERE name = 'main'";
				dir = Path.GetDirectoryName((string)cmd.ExecuteScalar());
			}
			if (t[0].IsWord("BACKUP"))
			{
				if (!db.Equals(database, StringComparison.OrdinalIgnoreCase))
					throw new TSqlError(40000, "The SQL Server stand-in backs up only the connection's database.");
				if (File.Exists(file))
					File.Delete(file);
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "VACUUM INTO @f";
					cmd.Parameters.AddWithValue("@f", file);
					cmd.ExecuteNonQuery();
				}
			}
			else
			{
				if (!File.Exists(file))
					throw new TSqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
				string target = Path.Combine(dir, db + ".sqlite");
				if (db.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Directory.GetFiles(dir, "*.sqlite").Any(f => Path.GetFileNameWithoutExtension(f).Equals(db, StringComparison.OrdinalIgnoreCase)))
					throw new TSqlError(3154, "The backup set holds a backup of a database other than the existing '" + db + "' database.");
				File.Copy(file, target);
			}
		}

		/// <summary>Evaluates a scalar expression (it may hold a subquery) and returns its raw value.</summary>
		object Eval(List<Tok> expr)
		{
			var toks = new List<Tok> { Tok.Word("SELECT") };
			toks.AddRange(expr);
			var tr = Translator.Translate(toks, this, 0);
			using (var cmd = Command(tr))
			using (var r = cmd.ExecuteReader())
				return r.Read() ? RawValue(r, 0) : null;
		}

		void Sql(List<Tok> toks)
		{
			var tr = Translator.Translate(toks, this, rowCountLimit);
			if (tr.IsDdl)
				columnTypes = null;
			if (tr.DefaultTable != null)
				SetDefault(tr.DefaultTable, tr.DefaultColumn, tr.DefaultExpr);
			if (tr.Sql.Length == 0)
			{
				Done(0, 0);
				return;
			}
			if (fmtOnly && (tr.Verb != "SELECT" || tr.IntoTable != null || tr.AssignVars != null))
			{
				Done(0, 0);
				return;
			}
			if (tr.IntoTable != null)
			{
				SelectInto(tr);
				return;
			}
			if (tr.IsDdl)
			{
				// DDL returns no rows and may be several SQLite statements (ALTER TABLE ... ADD a, b)
				using (var cmd = Command(tr))
					cmd.ExecuteNonQuery();
				lastRowCount = 0;
				Done(0, 0);
				return;
			}
			using (var cmd = Command(tr))
			using (var r = cmd.ExecuteReader())
			{
				if (tr.AssignVars != null)
				{
					long rows = 0;
					while (r.Read())
					{
						rows++;
						for (int i = 0; i < tr.AssignVars.Count && i < r.FieldCount; i++)
						{
							Variable v;
							if (!vars.TryGetValue(tr.AssignVars[i], out v))
								throw new TSqlError(137, "Must declare the scalar variable \"" + tr.AssignVars[i] + "\".");
							v.Value = Coerce(RawValue(r, i), v.Type);
						}
					}
					lastRowCount = rows;
					Done(0xC1, rows, true);
					return;
				}
				if (r.FieldCount > 0)
				{
					SendResult(r, tr);
					return;
				}
				r.Close();
				long count = Math.Max(0, r.RecordsAffected);
				switch (tr.Verb)
				{
					case "INSERT": lastRowCount = count; Done(0xC3, count, true); break;
					case "UPDATE": lastRowCount = count; Done(0xC5, count, true); break;
					case "DELETE": lastRowCount = count; Done(0xC4, count, true); break;
					default: lastRowCount = 0; Done(0, 0); break;
				}
			}
		}

		/// <summary>SELECT ... INTO t: creates t with the declared types of the selected columns, then fills it.</summary>
		void SelectInto(Translation tr)
		{
			var cols = new List<string>();
			using (var cmd = Command(tr))
			using (var r = cmd.ExecuteReader())
			{
				for (int i = 0; i < r.FieldCount; i++)
				{
					string decl = r.GetDataTypeName(i) ?? "";
					if (decl.Length == 0 && tr.ColumnHints != null && i < tr.ColumnHints.Length && tr.ColumnHints[i] != null)
						decl = tr.ColumnHints[i];
					string col = "\"" + r.GetName(i).Replace("\"", "\"\"") + "\" " + decl;
					if (IsText(decl))
						col += " COLLATE NOCASE";
					cols.Add(col);
				}
			}
			bool temp = tr.IntoTable.StartsWith("#");
			string table = "\"" + tr.IntoTable.Replace("\"", "\"\"") + "\"";
			NonQuery("CREATE " + (temp ? "TEMP " : "") + "TABLE " + table + " (" + string.Join(", ", cols) + ")");
			columnTypes = null;
			long count;
			using (var cmd = Command(tr))
			{
				cmd.CommandText = "INSERT INTO " + table + " " + tr.Sql;
				count = cmd.ExecuteNonQuery();
			}
			lastRowCount = count;
			Done(0xC3, count, true);
		}

		/// <summary>
		/// Changes the DEFAULT of a column by editing the table's CREATE statement in the schema, the
		/// way SQLite documents for changing defaults (SQLite has no ALTER COLUMN).
		/// </summary>
		void SetDefault(string table, string column, string expr)
		{
			string sql;
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE";
				cmd.Parameters.Add(new SqliteParameter("@t", table));
				sql = cmd.ExecuteScalar() as string;
			}
			if (sql == null)
				throw new TSqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist.");
			var t = TSql.Tokenize(sql);
			int open = t.FindIndex(x => x.IsOp("("));
			int close = TSql.MatchParen(t, open);
			int start = open + 1, depth = 0;
			bool found = false;
			for (int i = open + 1; i <= close && !found; i++)
			{
				if (i < close && t[i].IsOp("("))
					depth++;
				else if (i < close && t[i].IsOp(")"))
					depth--;
				else if (i == close || (depth == 0 && t[i].IsOp(",")))
				{
					if (t[start].IsName && t[start].Text.Equals(column, StringComparison.OrdinalIgnoreCase))
					{
						found = true;
						// drop an existing DEFAULT (and its CONSTRAINT name), then add the new one
						for (int k = start; k < i; k++)
						{
							if (!t[k].IsWord("DEFAULT"))
								continue;
							int end = k + 1 < i && t[k + 1].IsOp("(") ? TSql.MatchParen(t, k + 1) : k + 1 < i && t[k + 1].IsOp("-") ? k + 2 : k + 1;
							int from = k >= 2 && t[k - 2].IsWord("CONSTRAINT") ? k - 2 : k;
							t.RemoveRange(from, end - from + 1);
							i -= end - from + 1;
							break;
						}
						t.InsertRange(i, new[] { Tok.Word("DEFAULT"), Tok.Raw("(" + expr + ")") });
					}
					start = i + 1;
				}
			}
			if (!found)
				throw new TSqlError(1752, "Column '" + column + "' does not exist in table '" + table + "'.");
			long version;
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "PRAGMA schema_version";
				version = Convert.ToInt64(cmd.ExecuteScalar());
			}
			NonQuery("PRAGMA writable_schema = ON");
			try
			{
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "UPDATE sqlite_master SET sql = @sql WHERE type = 'table' AND name = @t COLLATE NOCASE";
					cmd.Parameters.Add(new SqliteParameter("@sql", TSql.ToSql(t)));
					cmd.Parameters.Add(new SqliteParameter("@t", table));
					cmd.ExecuteNonQuery();
				}
				NonQuery("PRAGMA schema_version = " + (version + 1));
			}
			finally
			{
				NonQuery("PRAGMA writable_schema = OFF");
			}
		}

		static bool IsText(string decl)
		{
			string d = decl.ToLowerInvariant();
			return d.Contains("char") || d.Contains("text") || d == "uniqueidentifier" || d == "sysname" || d == "xml";
		}

		SqliteCommand Command(Translation tr)
		{
			var cmd = conn.CreateCommand();
			cmd.CommandText = tr.Sql;
			foreach (var p in tr.Params)
			{
				object value;
				switch (p)
				{
					case "@__rowcount": value = lastRowCount; break;
					case "@__trancount": value = (long)TranCount; break;
					case "@__spid": value = (long)spid; break;
					default:
						Variable v;
						if (!vars.TryGetValue(p, out v))
						{
							cmd.Dispose();
							throw new TSqlError(137, "Must declare the scalar variable \"" + p + "\".");
						}
						value = ToSqlite(tr.DateParams.Contains(p) && v.Value is string ? ParseDate((string)v.Value) : v.Value);
						break;
				}
				cmd.Parameters.Add(new SqliteParameter(p, value ?? DBNull.Value));
			}
			return cmd;
		}

		// ------------------------------------------------------------ values

		/// <summary>The value as SQLite stores it: GUIDs and dates as text, bit as 0/1, numbers as long/double.</summary>
		public static object ToSqlite(object v)
		{
			if (v == null || v is DBNull)
				return null;
			if (v is Guid)
				return ((Guid)v).ToString("D");
			if (v is DateTime)
				return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
			if (v is TimeSpan)
				return ((TimeSpan)v).ToString("c", CultureInfo.InvariantCulture);
			if (v is bool)
				return (bool)v ? 1L : 0L;
			if (v is decimal)
				return (double)(decimal)v;
			if (v is float)
				return (double)(float)v;
			if (v is int || v is short || v is byte || v is sbyte || v is ushort || v is uint)
				return Convert.ToInt64(v);
			return v;
		}

		/// <summary>A value assigned to a variable, converted to the variable's T-SQL type.</summary>
		static object Coerce(object v, string type)
		{
			if (v == null || v is DBNull)
				return null;
			string t = BaseType(type);
			try
			{
				switch (t)
				{
					case "int": case "bigint": case "smallint": case "tinyint": case "bit":
						// This differs from SQL Server in two ways. A double is rounded to the
						// nearest even integer rather than truncated, so 1.5 and 2.5 both become 2
						// where SQL Server gives 1 and 2. A bit variable keeps any number, where
						// SQL Server turns non-zero into 1.
						return v is string ? long.Parse((string)v, CultureInfo.InvariantCulture) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
					case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney":
						// decimal, numeric, money and smallmoney variables are held as double, so
						// they lose exact digits that SQL Server keeps.
						return Convert.ToDouble(v, CultureInfo.InvariantCulture);
					case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
						// Text is not cut to the declared length as in SQL Server. A varchar(3)
						// variable keeps all of 'abcdef' here, where SQL Server stores 'abc'.
						return AsText(v);
				}
			}
			catch (FormatException)
			{
				throw new TSqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + type + ".");
			}
			return ToSqlite(v);
		}

		static string AsText(object v)
		{
			if (v is string)
				return (string)v;
			if (v is DateTime)
				return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
			if (v is Guid)
				return ((Guid)v).ToString("D").ToUpperInvariant();
			if (v is bool)
				return (bool)v ? "1" : "0";
			if (v is byte[])
				return Encoding.UTF8.GetString((byte[])v);
			if (v is double)
				return ((double)v).ToString("R", CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		static object RawValue(SqliteDataReader r, int i)
		{
			if (r.IsDBNull(i))
				return null;
			try
			{
				var v = r.GetValue(i);
				return v is DBNull ? null : v;
			}
			catch (Exception)
			{
				// Mono.Data.Sqlite converts by declared type and fails on text it cannot parse
				return r.GetString(i);
			}
		}

		static string BaseType(string decl)
		{
			if (decl == null)
				return "";
			decl = decl.Trim().ToLowerInvariant();
			int p = decl.IndexOf('(');
			return (p < 0 ? decl : decl.Substring(0, p)).Trim();
		}

		static int[] TypeArgs(string decl)
		{
			int p = decl.IndexOf('('), q = decl.IndexOf(')');
			if (p < 0 || q < p)
				return new int[0];
			var list = new List<int>();
			foreach (var s in decl.Substring(p + 1, q - p - 1).Split(','))
			{
				int n;
				if (int.TryParse(s.Trim(), out n))
					list.Add(n);
				else if (s.Trim().Equals("max", StringComparison.OrdinalIgnoreCase))
					list.Add(-1);
			}
			return list.ToArray();
		}

		/// <summary>The column sent for a declared T-SQL (or SQLite) type; null when the type says nothing.</summary>
		static ColumnInfo ColumnFor(string decl)
		{
			string b = BaseType(decl);
			int[] a = TypeArgs(decl ?? "");
			var c = new ColumnInfo();
			switch (b)
			{
				case "uniqueidentifier": c.Kind = ColKind.Guid; break;
				case "int": case "integer": c.Kind = ColKind.Int4; break;
				case "bigint": c.Kind = ColKind.Int8; break;
				case "smallint": c.Kind = ColKind.Int2; break;
				case "tinyint": c.Kind = ColKind.Int1; break;
				case "bit": case "boolean": c.Kind = ColKind.Bit; break;
				case "float": case "double": c.Kind = ColKind.Float; break;
				case "real": c.Kind = ColKind.Real; break;
				case "money": c.Kind = ColKind.Money; break;
				case "smallmoney": c.Kind = ColKind.SmallMoney; break;
				case "decimal": case "numeric":
					c.Kind = ColKind.Decimal;
					c.Precision = (byte)(a.Length > 0 && a[0] > 0 && a[0] <= 38 ? a[0] : 18);
					c.Scale = (byte)(a.Length > 1 && a[1] >= 0 && a[1] <= c.Precision ? a[1] : 0);
					break;
				case "datetime": case "smalldatetime": c.Kind = ColKind.DateTime; break;
				case "date": c.Kind = ColKind.Date; break;
				case "datetime2": c.Kind = ColKind.DateTime2; break;
				case "nvarchar": case "varchar": case "nchar": case "char": case "sysname":
					c.Kind = ColKind.NVarChar;
					c.Size = b == "sysname" ? 128 : a.Length > 0 && a[0] > 0 && a[0] <= 4000 ? a[0] : -1;
					break;
				case "ntext": case "text": case "xml": case "time": case "datetimeoffset":
					c.Kind = ColKind.NVarChar;
					c.Size = -1;
					break;
				case "varbinary": case "binary":
					c.Kind = ColKind.VarBinary;
					c.Size = a.Length > 0 && a[0] > 0 && a[0] <= 8000 ? a[0] : -1;
					break;
				case "image": case "blob": case "timestamp": case "rowversion":
					c.Kind = ColKind.VarBinary;
					c.Size = -1;
					break;
				default:
					return null;
			}
			return c;
		}

		/// <summary>The column for values of an expression without a declared type.</summary>
		static ColumnInfo ColumnFromValues(List<object[]> rows, int i)
		{
			bool anyString = false, anyDouble = false, anyLong = false, anyBlob = false, bigLong = false;
			foreach (var row in rows)
			{
				object v = row[i];
				if (v == null)
					continue;
				if (v is string || v is Guid || v is DateTime) anyString = true;
				else if (v is byte[]) anyBlob = true;
				else if (v is double || v is float || v is decimal) anyDouble = true;
				else
				{
					anyLong = true;
					long l = Convert.ToInt64(v);
					if (l > int.MaxValue || l < int.MinValue)
						bigLong = true;
				}
			}
			if (anyString || (anyBlob && (anyLong || anyDouble)))
				return new ColumnInfo { Kind = ColKind.NVarChar, Size = -1 };
			if (anyBlob)
				return new ColumnInfo { Kind = ColKind.VarBinary, Size = -1 };
			if (anyDouble)
				return new ColumnInfo { Kind = ColKind.Float };
			if (anyLong)
				return new ColumnInfo { Kind = bigLong ? ColKind.Int8 : ColKind.Int4 };
			return new ColumnInfo { Kind = ColKind.Int4 };
		}

		static DateTime ParseDate(string s)
		{
			DateTime d;
			string[] formats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm" };
			if (DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				return d;
			return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
		}

		/// <summary>Converts a stored value to the CLR type the column kind sends.</summary>
		static object ToKind(object v, ColKind kind)
		{
			var inv = CultureInfo.InvariantCulture;
			switch (kind)
			{
				case ColKind.Guid:
					if (v is Guid) return v;
					if (v is byte[] && ((byte[])v).Length == 16) return new Guid((byte[])v);
					return Guid.Parse(Convert.ToString(v, inv).Trim());
				case ColKind.Int1: return Convert.ToByte(v is string ? decimal.Parse((string)v, inv) : v, inv);
				case ColKind.Int2: return Convert.ToInt16(v is string ? decimal.Parse((string)v, inv) : v, inv);
				case ColKind.Int4: return Convert.ToInt32(v is string ? decimal.Parse((string)v, inv) : v, inv);
				case ColKind.Int8: return Convert.ToInt64(v is string ? decimal.Parse((string)v, inv) : v, inv);
				case ColKind.Bit:
					if (v is bool) return v;
					if (v is string)
					{
						string s = ((string)v).Trim();
						if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
						if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
						return decimal.Parse(s, inv) != 0;
					}
					return Convert.ToDouble(v, inv) != 0;
				case ColKind.Real: return (float)Convert.ToDouble(v, inv);
				case ColKind.Float: return Convert.ToDouble(v, inv);
				case ColKind.Money:
				case ColKind.SmallMoney:
				case ColKind.Decimal:
					if (v is string) return decimal.Parse((string)v, NumberStyles.Float, inv);
					if (v is double) return (decimal)(double)v;
					return Convert.ToDecimal(v, inv);
				case ColKind.DateTime:
				case ColKind.Date:
				case ColKind.DateTime2:
					if (v is DateTime) return v;
					return ParseDate(Convert.ToString(v, inv));
				case ColKind.NVarChar:
					return AsText(v);
				case ColKind.VarBinary:
					if (v is byte[]) return v;
					if (v is Guid) return ((Guid)v).ToByteArray();
					return Encoding.UTF8.GetBytes(AsText(v));
			}
			return v;
		}

		void SendResult(SqliteDataReader r, Translation tr)
		{
			int n = r.FieldCount;
			var cols = new ColumnInfo[n];
			var decls = new string[n];
			for (int i = 0; i < n; i++)
			{
				decls[i] = r.GetDataTypeName(i);
				if (string.IsNullOrEmpty(decls[i]) && tr.ColumnHints != null && i < tr.ColumnHints.Length)
					decls[i] = tr.ColumnHints[i];
			}
			var rows = new List<object[]>();
			while (!fmtOnly && r.Read())
			{
				var row = new object[n];
				for (int i = 0; i < n; i++)
					row[i] = RawValue(r, i);
				rows.Add(row);
			}
			for (int i = 0; i < n; i++)
			{
				var c = ColumnFor(decls[i]) ?? ColumnFromValues(rows, i);
				c.Name = tr.ColumnUnnamed != null && i < tr.ColumnUnnamed.Length && tr.ColumnUnnamed[i] ? "" : r.GetName(i);
				if (!ConvertColumn(rows, i, c) && !(c.Kind == ColKind.Int4 && ConvertColumn(rows, i, Widen(c))))
				{
					// values that do not fit the declared type are sent as text rather than failing
					c.Kind = ColKind.NVarChar;
					c.Size = -1;
					ConvertColumn(rows, i, c);
				}
				cols[i] = c;
			}
			// built aside, so that a value that cannot be encoded leaves no half-written result
			var part = new TdsWriter();
			part.ColMetadata(cols);
			foreach (var row in rows)
				part.Row(cols, row);
			w.Append(part);
			lastRowCount = rows.Count;
			Done(0xC1, rows.Count, true);
		}

		static ColumnInfo Widen(ColumnInfo c)
		{
			c.Kind = ColKind.Int8;
			return c;
		}

		static bool ConvertColumn(List<object[]> rows, int i, ColumnInfo c)
		{
			var converted = new object[rows.Count];
			try
			{
				for (int k = 0; k < rows.Count; k++)
					converted[k] = rows[k][i] == null ? null : ToKind(rows[k][i], c.Kind);
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
			{
				return false;
			}
			for (int k = 0; k < rows.Count; k++)
			{
				object v = converted[k];
				if (v == null)
					continue;
				if (c.Kind == ColKind.NVarChar && c.Size > 0 && ((string)v).Length > c.Size)
					c.Size = -1;
				if (c.Kind == ColKind.VarBinary && c.Size > 0 && ((byte[])v).Length > c.Size)
					c.Size = -1;
				if (c.Kind == ColKind.Decimal)
				{
					try
					{
						SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)v), c.Precision, c.Scale);
					}
					catch (Exception)
					{
						c.Precision = 38;
					}
				}
			}
			for (int k = 0; k < rows.Count; k++)
				rows[k][i] = converted[k];
			return true;
		}

		// ------------------------------------------------------------ ISchemaInfo

		public string ColumnType(string column)
		{
			if (columnTypes == null)
			{
				columnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var master in new[] { "sqlite_master", "sqlite_temp_master" })
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = "SELECT p.name, p.type FROM " + master + " m, pragma_table_info(m.name) p WHERE m.type = 'table'";
						using (var r = cmd.ExecuteReader())
							while (r.Read())
							{
								string name = r.GetString(0), type = r.IsDBNull(1) ? "" : r.GetString(1);
								string known;
								if (!columnTypes.TryGetValue(name, out known) || !IsText(known))
									columnTypes[name] = type;
							}
					}
				}
			}
			string t;
			return columnTypes.TryGetValue(column, out t) ? t : null;
		}

		public string VarType(string name)
		{
			Variable v;
			return vars != null && vars.TryGetValue(name, out v) ? v.Type : null;
		}
	}
}
