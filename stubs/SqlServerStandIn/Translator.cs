// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: translation of one T-SQL statement into SQLite's dialect.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
	/// <summary>What the translator needs to know about the database and the batch.</summary>
	interface ISchemaInfo
	{
		/// <summary>Declared T-SQL type of a column of that name in any table, or null.</summary>
		string ColumnType(string column);

		/// <summary>T-SQL type of a variable or parameter (name with @), or null.</summary>
		string VarType(string name);
	}

	sealed class Translation
	{
		public string Sql = "";
		public string Verb = "";
		public string IntoTable;                 // SELECT ... INTO target
		public List<string> AssignVars;          // SELECT @a = x, @b = y ...
		public List<string> Params = new List<string>();
		public string[] ColumnHints;             // per select item: a T-SQL type known from the expression, or null
		public bool[] ColumnUnnamed;             // per select item: an expression without alias
		public string CreatedTable;              // CREATE TABLE target
		public string DefaultTable;              // ALTER TABLE t ADD DEFAULT expr FOR column
		public string DefaultColumn;
		public string DefaultExpr;
		public bool IsDdl;
		public HashSet<string> DateParams = new HashSet<string>();   // string parameters compared with a date column
	}

	static class Translator
	{
		public const string NowLocal = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
		public const string NowUtc = "(strftime('%Y-%m-%d %H:%M:%f','now'))";
		public const string NewGuid = "(lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)),2) || '-' || "
			+ "substr('89ab', 1 + (abs(random()) % 4), 1) || substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))))";

		static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"SELECT", "FROM", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "AND", "OR",
			"NOT", "GROUP", "ORDER", "BY", "HAVING", "UNION", "EXCEPT", "INTERSECT", "AS", "SET", "VALUES", "INTO",
			"WITH", "LIMIT", "OPTION", "WINDOW", "APPLY", "IS", "NULL", "LIKE", "IN", "BETWEEN", "CASE", "WHEN",
			"THEN", "ELSE", "END", "DISTINCT", "TOP", "ALL", "FOR", "OUTPUT",
		};

		static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "SUBSTRING", "SUBSTR", "REPLACE", "LEFT", "RIGHT", "CHAR",
			"NCHAR", "SPACE", "STR", "STUFF", "REVERSE", "CONCAT", "REPLICATE", "QUOTENAME", "FORMAT", "DB_NAME",
		};

		static readonly HashSet<string> TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"NOLOCK", "READUNCOMMITTED", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "NOWAIT", "READPAST", "TABLOCK", "TABLOCKX",
			"PAGLOCK", "XLOCK", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "READCOMMITTEDLOCK",
		};

		public static Translation Translate(List<Tok> input, ISchemaInfo schema, int rowCount)
		{
			var t = new List<Tok>(input);
			var tr = new Translation();
			if (t.Count == 0)
				return tr;
			StripDbo(t);
			CanonicalGuids(t);
			SystemVariables(t);
			Concatenation(t, schema);
			Functions(t);
			RemoveTableHints(t);
			DateCompares(t, schema, tr);
			tr.Verb = t[0].Upper;
			switch (tr.Verb)
			{
				case "SELECT":
				case "WITH":
					tr.Verb = "SELECT";
					SelectList(t, tr, schema);
					break;
				case "INSERT":
					if (t.Count > 1 && !t[1].IsWord("INTO"))
						t.Insert(1, Tok.Word("INTO"));
					break;
				case "UPDATE":
					RewriteUpdateFrom(t);
					break;
				case "DELETE":
					RewriteDeleteFrom(t);
					break;
				case "TRUNCATE":
					if (t.Count == 3 && t[1].IsWord("TABLE"))
					{
						// TRUNCATE becomes a plain DELETE, so an AUTOINCREMENT counter keeps
						// counting, unlike SQL Server, where TRUNCATE TABLE reseeds the identity.
						t = new List<Tok> { Tok.Word("DELETE"), Tok.Word("FROM"), t[2] };
						tr.Verb = "DELETE";
					}
					break;
				case "CREATE":
					tr.IsDdl = true;
					Create(t, tr);
					break;
				case "DROP":
					tr.IsDdl = true;
					if (t.Count >= 3 && t[1].IsWord("INDEX"))
						t = DropIndex(t);
					break;
				case "ALTER":
					tr.IsDdl = true;
					if (!AlterTable(t, tr))
						return tr;
					break;
			}
			TopToLimit(t, tr.Verb == "SELECT" ? rowCount : 0);
			NestedJoins(t);
			foreach (var tk in t)
				if (tk.Kind == TokKind.Var && !tr.Params.Contains(tk.Text.ToLowerInvariant()))
					tr.Params.Add(tk.Text.ToLowerInvariant());
			tr.Sql = TSql.ToSql(t);
			return tr;
		}

		static bool IsKeyword(Tok t) { return t.Kind == TokKind.Ident && Keywords.Contains(t.Text); }

		// ------------------------------------------------------------ small passes

		static void StripDbo(List<Tok> t)
		{
			for (int i = 0; i + 2 < t.Count; i++)
			{
				if (t[i].IsName && t[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].IsOp(".") && t[i + 2].IsName
					&& !(i > 0 && t[i - 1].IsOp(".")))
					t.RemoveRange(i, 2);
			}
		}

		static readonly System.Text.RegularExpressions.Regex GuidText = new System.Text.RegularExpressions.Regex(
			@"^\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?$");

		/// <summary>GUID literals are stored and compared in canonical form (lower case, no braces).</summary>
		static void CanonicalGuids(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
				if (t[i].Kind == TokKind.Str && t[i].Text.Length >= 36 && t[i].Text.Length <= 38 && GuidText.IsMatch(t[i].Text))
					t[i] = new Tok(TokKind.Str, t[i].Text.Trim('{', '}').ToLowerInvariant());
		}

		static void SystemVariables(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
			{
				if (t[i].Kind != TokKind.Var || !t[i].Text.StartsWith("@@"))
					continue;
				switch (t[i].Text.ToUpperInvariant())
				{
					case "@@IDENTITY": t[i] = Tok.Raw("last_insert_rowid()"); break;
					case "@@ROWCOUNT": t[i] = new Tok(TokKind.Var, "@__rowcount"); break;
					case "@@TRANCOUNT": t[i] = new Tok(TokKind.Var, "@__trancount"); break;
					case "@@SPID": t[i] = new Tok(TokKind.Var, "@__spid"); break;
					// @@ERROR is always 0, unlike SQL Server, where it holds the error number of
					// the previous statement.
					case "@@ERROR": t[i] = new Tok(TokKind.Num, "0"); break;
					case "@@VERSION": t[i] = new Tok(TokKind.Str, "Microsoft SQL Server stand-in on SQLite"); break;
					case "@@SERVERNAME": t[i] = new Tok(TokKind.Str, "localhost"); break;
					default: throw new TSqlError(137, "The stand-in does not know the system variable " + t[i].Text + ".");
				}
			}
		}

		static void RemoveTableHints(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
			{
				if (!t[i].IsOp("(") || i == 0)
					continue;
				int close = TSql.MatchParen(t, i);
				if (close < 0 || close == i + 1)
					continue;
				bool allHints = true;
				for (int k = i + 1; k < close && allHints; k++)
					allHints = t[k].IsOp(",") || (t[k].Kind == TokKind.Ident && TableHints.Contains(t[k].Text));
				if (!allHints)
					continue;
				int from = t[i - 1].IsWord("WITH") ? i - 1 : i;
				t.RemoveRange(from, close - from + 1);
				i = from - 1;
			}
		}

		// ------------------------------------------------------------ dates compared with strings

		static readonly HashSet<string> CompareOps = new HashSet<string> { "=", "<>", "<", ">", "<=", ">=" };

		static bool IsDateType(string type)
		{
			type = (type ?? "").ToLowerInvariant();
			return type.StartsWith("date") || type.StartsWith("smalldatetime");
		}

		/// <summary>Marks the string parameters compared with a date column: SQL Server converts them to the column's
		/// type (datetime outranks nvarchar), so their values are bound as dates.</summary>
		static void DateCompares(List<Tok> t, ISchemaInfo schema, Translation tr)
		{
			for (int i = 1; i + 1 < t.Count; i++)
			{
				if (t[i].Kind != TokKind.Op || !CompareOps.Contains(t[i].Text))
					continue;
				int j = i + 1;
				while (j + 2 < t.Count && t[j + 1].IsOp(".") && t[j + 2].IsName)
					j += 2;
				Tok v = t[i - 1].Kind == TokKind.Var ? t[i - 1] : t[i + 1].Kind == TokKind.Var ? t[i + 1] : null;
				Tok column = v == t[i - 1] ? t[j] : t[i - 1];
				if (v != null && column.IsName && IsStringType(schema.VarType(v.Text)) && IsDateType(schema.ColumnType(column.Text)))
					tr.DateParams.Add(v.Text.ToLowerInvariant());
			}
		}

		// ------------------------------------------------------------ string concatenation

		static bool IsStringType(string type)
		{
			if (string.IsNullOrEmpty(type))
				return false;
			type = type.ToLowerInvariant();
			return type.StartsWith("nvarchar") || type.StartsWith("varchar") || type.StartsWith("nchar") || type.StartsWith("char")
				|| type.StartsWith("ntext") || type.StartsWith("text") || type.StartsWith("sysname") || type.StartsWith("xml");
		}

		/// <summary>Turns + into || where one operand is a string, as T-SQL does.</summary>
		static void Concatenation(List<Tok> t, ISchemaInfo schema)
		{
			for (int i = 1; i + 1 < t.Count; i++)
			{
				if (!t[i].IsOp("+") || !t[i - 1].EndsOperand)
					continue;
				if (StringBefore(t, i - 1, schema) || StringAfter(t, i + 1, schema))
					t[i] = Tok.Op("||");
			}
		}

		static bool StringBefore(List<Tok> t, int j, ISchemaInfo schema)
		{
			var tk = t[j];
			switch (tk.Kind)
			{
				case TokKind.Str: return true;
				case TokKind.Var: return IsStringType(schema.VarType(tk.Text));
				case TokKind.Ident:
				case TokKind.Quoted:
					return IsStringType(schema.ColumnType(tk.Text));
			}
			if (tk.IsOp(")"))
			{
				int open = MatchBack(t, j);
				if (open > 0 && t[open - 1].Kind == TokKind.Ident && !IsKeyword(t[open - 1]))
					return StringFunction(t, open - 1, open, j, schema);
				if (open >= 0)
					return GroupIsString(t, open + 1, j, schema);
			}
			return false;
		}

		static bool StringAfter(List<Tok> t, int j, ISchemaInfo schema)
		{
			var tk = t[j];
			switch (tk.Kind)
			{
				case TokKind.Str: return true;
				case TokKind.Var: return IsStringType(schema.VarType(tk.Text));
			}
			if (tk.IsOp("("))
			{
				int close = TSql.MatchParen(t, j);
				return close > 0 && GroupIsString(t, j + 1, close, schema);
			}
			if (tk.IsName)
			{
				if (tk.Kind == TokKind.Ident && j + 1 < t.Count && t[j + 1].IsOp("("))
				{
					int close = TSql.MatchParen(t, j + 1);
					return close > 0 && StringFunction(t, j, j + 1, close, schema);
				}
				while (j + 2 < t.Count && t[j + 1].IsOp(".") && t[j + 2].IsName)
					j += 2;
				return IsStringType(schema.ColumnType(t[j].Text));
			}
			return false;
		}

		static bool GroupIsString(List<Tok> t, int from, int to, ISchemaInfo schema)
		{
			if (from >= to)
				return false;
			for (int k = from; k < to; k++)
				if (t[k].IsOp("||"))
					return true;
			return StringAfter(t, from, schema);
		}

		static bool StringFunction(List<Tok> t, int name, int open, int close, ISchemaInfo schema)
		{
			string fn = t[name].Text.ToUpperInvariant();
			if (StringFunctions.Contains(fn))
				return true;
			var args = Args(t, open, close);
			switch (fn)
			{
				case "CONVERT":
				case "TRY_CONVERT":
					return args.Count > 0 && args[0].Count > 0 && IsStringType(args[0][0].Text);
				case "CAST":
				case "TRY_CAST":
					for (int k = close - 1; k > open; k--)
						if (t[k].IsWord("AS"))
							return k + 1 < close && IsStringType(t[k + 1].Text);
					return false;
				case "ISNULL":
				case "IFNULL":
				case "COALESCE":
				case "NULLIF":
					foreach (var a in args)
						if (a.Count > 0 && StringAfter(a, 0, schema))
							return true;
					return false;
			}
			return false;
		}

		static int MatchBack(List<Tok> t, int close)
		{
			int depth = 0;
			for (int i = close; i >= 0; i--)
			{
				if (t[i].IsOp(")"))
					depth++;
				else if (t[i].IsOp("("))
				{
					depth--;
					if (depth == 0)
						return i;
				}
			}
			return -1;
		}

		/// <summary>The tokens strictly between open and close (usually parentheses), split at top-level commas.</summary>
		static List<List<Tok>> Args(List<Tok> t, int open, int close)
		{
			var args = new List<List<Tok>>();
			var cur = new List<Tok>();
			int depth = 0;
			for (int i = open + 1; i < close; i++)
			{
				if (t[i].IsOp("("))
					depth++;
				else if (t[i].IsOp(")"))
					depth--;
				if (depth == 0 && t[i].IsOp(","))
				{
					args.Add(cur);
					cur = new List<Tok>();
					continue;
				}
				cur.Add(t[i]);
			}
			if (cur.Count > 0 || args.Count > 0)
				args.Add(cur);
			return args;
		}

		// ------------------------------------------------------------ functions

		static void Functions(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
			{
				if (t[i].Kind != TokKind.Ident || (i > 0 && t[i - 1].IsOp(".")))
					continue;
				string fn = t[i].Text.ToUpperInvariant();
				if (fn == "CURRENT_TIMESTAMP")
				{
					t[i] = Tok.Raw(NowLocal);
					continue;
				}
				if (i + 1 >= t.Count || !t[i + 1].IsOp("("))
					continue;
				int close = TSql.MatchParen(t, i + 1);
				if (close < 0)
					continue;
				var a = Args(t, i + 1, close);
				List<Tok> repl = null;
				switch (fn)
				{
					case "GETDATE": case "SYSDATETIME":
						repl = R(NowLocal);
						break;
					case "GETUTCDATE": case "SYSUTCDATETIME":
						repl = R(NowUtc);
						break;
					// NEWSEQUENTIALID gives the same random GUID as NEWID, not the increasing
					// values SQL Server produces.
					case "NEWID": case "NEWSEQUENTIALID":
						repl = R(NewGuid);
						break;
					// IDENT_CURRENT ignores its table argument and gives this connection's last
					// rowid. SQL Server returns the last identity of the named table from any
					// session.
					case "SCOPE_IDENTITY": case "IDENT_CURRENT":
						repl = R("last_insert_rowid()");
						break;
					case "ISNULL":
						t[i] = Tok.Word("ifnull");
						break;
					case "SUBSTRING":
						t[i] = Tok.Word("substr");
						break;
					case "COUNT_BIG":
						t[i] = Tok.Word("count");
						break;
					case "LEN":
						repl = Cat(R("length(rtrim("), Arg(a, 0), R("))"));
						break;
					case "DATALENGTH":
						repl = Cat(R("length(CAST("), Arg(a, 0), R(" AS BLOB))"));
						break;
					case "CHARINDEX":
						// A third, start-position argument is dropped, so the search always starts
						// at the first character, unlike SQL Server.
						repl = Cat(R("instr("), Arg(a, 1), R(","), Arg(a, 0), R(")"));
						break;
					case "LEFT":
						repl = Cat(R("substr("), Arg(a, 0), R(", 1, "), Arg(a, 1), R(")"));
						break;
					case "RIGHT":
						repl = Cat(R("substr("), Arg(a, 0), R(", -("), Arg(a, 1), R("))"));
						break;
					case "SPACE":
						repl = Cat(R("printf('%*s', "), Arg(a, 0), R(", '')"));
						break;
					case "CONVERT": case "TRY_CONVERT":
						// The style argument of CONVERT is ignored, so dates and numbers keep
						// SQLite's text form rather than the requested style.
						repl = Cast(Arg(a, 1), Arg(a, 0));
						break;
					case "CAST": case "TRY_CAST":
						{
							var arg = Arg(a, 0);
							int asAt = -1, depth = 0;
							for (int k = 0; k < arg.Count; k++)
							{
								if (arg[k].IsOp("(")) depth++;
								else if (arg[k].IsOp(")")) depth--;
								else if (depth == 0 && arg[k].IsWord("AS")) asAt = k;
							}
							if (asAt < 0)
								throw new TSqlError(102, "Incorrect syntax near 'CAST'.");
							repl = Cast(arg.GetRange(0, asAt), arg.GetRange(asAt + 1, arg.Count - asAt - 1));
							break;
						}
					case "YEAR": repl = Cat(R("CAST(strftime('%Y', "), Arg(a, 0), R(") AS INTEGER)")); break;
					case "MONTH": repl = Cat(R("CAST(strftime('%m', "), Arg(a, 0), R(") AS INTEGER)")); break;
					case "DAY": repl = Cat(R("CAST(strftime('%d', "), Arg(a, 0), R(") AS INTEGER)")); break;
					case "DATEPART":
						repl = DatePart(DatePartName(a), Arg(a, 1));
						break;
					case "DATEADD":
						repl = DateAdd(DatePartName(a), Arg(a, 1), Arg(a, 2));
						break;
					case "DATEDIFF":
						repl = DateDiff(DatePartName(a), Arg(a, 1), Arg(a, 2));
						break;
					case "OBJECT_ID":
						{
							var arg = Arg(a, 0);
							if (arg.Count != 1 || arg[0].Kind != TokKind.Str)
								throw new TSqlError(40000, "OBJECT_ID needs a literal name in the stand-in.");
							string name = arg[0].Text.Replace("[", "").Replace("]", "");
							int dot = name.LastIndexOf('.');
							if (dot >= 0)
								name = name.Substring(dot + 1);
							string lit = "'" + name.Replace("'", "''") + "'";
							// This yields 1 or NULL rather than an object id, and ignores the
							// schema and any object type argument, unlike SQL Server.
							repl = R("(SELECT 1 FROM sqlite_master WHERE name = " + lit + " COLLATE NOCASE UNION ALL SELECT 1 FROM sqlite_temp_master WHERE name = "
								+ lit + " COLLATE NOCASE LIMIT 1)");
							break;
						}
				}
				if (repl != null)
				{
					t.RemoveRange(i, close - i + 1);
					t.InsertRange(i, repl);
				}
			}
		}

		static List<Tok> R(string sql) { return new List<Tok> { Tok.Raw(sql) }; }

		static List<Tok> Cat(params List<Tok>[] parts)
		{
			var all = new List<Tok>();
			foreach (var p in parts)
				all.AddRange(p);
			return all;
		}

		static List<Tok> Arg(List<List<Tok>> args, int i)
		{
			if (i >= args.Count || args[i].Count == 0)
				throw new TSqlError(174, "A function was called with too few arguments.");
			return args[i];
		}

		static List<Tok> Cast(List<Tok> expr, List<Tok> type)
		{
			if (type.Count == 0 || expr.Count == 0)
				throw new TSqlError(102, "Incorrect syntax in CAST/CONVERT.");
			string tn = type[0].Text.ToLowerInvariant();
			switch (tn)
			{
				case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "xml":
				case "uniqueidentifier":
					return Cat(R("CAST("), expr, R(" AS TEXT)"));
				case "int": case "bigint": case "smallint": case "tinyint": case "bit":
					return Cat(R("CAST("), expr, R(" AS INTEGER)"));
				case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real":
					// Decimal and money become REAL, so arithmetic on them is floating point
					// rather than the exact decimal arithmetic of SQL Server.
					return Cat(R("CAST("), expr, R(" AS REAL)"));
				case "date":
					return Cat(R("date("), expr, R(")"));
				case "varbinary": case "binary": case "image":
					return Cat(R("CAST("), expr, R(" AS BLOB)"));
				default:
					return Cat(R("("), expr, R(")"));
			}
		}

		static string DatePartName(List<List<Tok>> a)
		{
			var p = Arg(a, 0);
			string part = p[0].Text.ToLowerInvariant();
			switch (part)
			{
				case "yy": case "yyyy": case "year": return "year";
				case "qq": case "q": case "quarter": return "quarter";
				case "mm": case "m": case "month": return "month";
				case "dy": case "y": case "dayofyear": return "dayofyear";
				case "dd": case "d": case "day": return "day";
				case "wk": case "ww": case "week": return "week";
				case "dw": case "weekday": return "weekday";
				case "hh": case "hour": return "hour";
				case "mi": case "n": case "minute": return "minute";
				case "ss": case "s": case "second": return "second";
				case "ms": case "millisecond": return "millisecond";
			}
			throw new TSqlError(155, "'" + part + "' is not a recognized datepart option.");
		}

		static List<Tok> DatePart(string part, List<Tok> d)
		{
			string fmt;
			switch (part)
			{
				case "year": fmt = "%Y"; break;
				case "month": fmt = "%m"; break;
				case "day": fmt = "%d"; break;
				case "dayofyear": fmt = "%j"; break;
				case "hour": fmt = "%H"; break;
				case "minute": fmt = "%M"; break;
				case "second": fmt = "%S"; break;
				// Sunday is always 1, which matches SQL Server only with its default DATEFIRST of
				// 7; SET DATEFIRST has no effect here.
				case "weekday": return Cat(R("(CAST(strftime('%w', "), d, R(") AS INTEGER) + 1)"));
				case "quarter": return Cat(R("((CAST(strftime('%m', "), d, R(") AS INTEGER) + 2) / 3)"));
				default: throw new TSqlError(40000, "DATEPART(" + part + ") is not supported by the stand-in.");
			}
			return Cat(R("CAST(strftime('" + fmt + "', "), d, R(") AS INTEGER)"));
		}

		static List<Tok> DateAdd(string part, List<Tok> n, List<Tok> d)
		{
			string unit, scale = "";
			switch (part)
			{
				case "year": unit = "years"; break;
				case "quarter": unit = "months"; scale = " * 3"; break;
				case "month": unit = "months"; break;
				case "week": unit = "days"; scale = " * 7"; break;
				case "hour": unit = "hours"; break;
				case "minute": unit = "minutes"; break;
				case "second": unit = "seconds"; break;
				case "millisecond": unit = "seconds"; scale = " / 1000.0"; break;
				default: unit = "days"; break;
			}
			return Cat(R("strftime('%Y-%m-%d %H:%M:%f', "), d, R(", (("), n, R(")" + scale + ") || ' " + unit + "')"));
		}

		static List<Tok> DateDiff(string part, List<Tok> a, List<Tok> b)
		{
			switch (part)
			{
				case "year":
					return Cat(R("(CAST(strftime('%Y', "), b, R(") AS INTEGER) - CAST(strftime('%Y', "), a, R(") AS INTEGER))"));
				case "month":
					return Cat(R("((CAST(strftime('%Y', "), b, R(") AS INTEGER) - CAST(strftime('%Y', "), a, R(") AS INTEGER)) * 12 + CAST(strftime('%m', "),
						b, R(") AS INTEGER) - CAST(strftime('%m', "), a, R(") AS INTEGER))"));
				case "week":
				case "day":
				case "dayofyear":
				case "weekday":
					// Weeks are whole days divided by 7 and cut toward zero, unlike SQL Server,
					// which counts the Sunday boundaries crossed.
					return Cat(R("CAST(round(julianday(date("), b, R(")) - julianday(date("), a, R(")))" + (part == "week" ? " / 7" : "") + " AS INTEGER)"));
				case "hour":
					return Cat(R("CAST(round((julianday(strftime('%Y-%m-%d %H:00:00', "), b, R(")) - julianday(strftime('%Y-%m-%d %H:00:00', "), a, R("))) * 24) AS INTEGER)"));
				case "minute":
					return Cat(R("CAST(round((julianday(strftime('%Y-%m-%d %H:%M:00', "), b, R(")) - julianday(strftime('%Y-%m-%d %H:%M:00', "), a, R("))) * 1440) AS INTEGER)"));
				case "second":
					return Cat(R("CAST(round((julianday(strftime('%Y-%m-%d %H:%M:%S', "), b, R(")) - julianday(strftime('%Y-%m-%d %H:%M:%S', "), a, R("))) * 86400) AS INTEGER)"));
				case "millisecond":
					return Cat(R("CAST(round((julianday("), b, R(") - julianday("), a, R(")) * 86400000) AS INTEGER)"));
			}
			throw new TSqlError(40000, "DATEDIFF(" + part + ") is not supported by the stand-in.");
		}

		// ------------------------------------------------------------ SELECT

		static int FindTop(List<Tok> t, int from, params string[] words)
		{
			int depth = 0;
			for (int i = from; i < t.Count; i++)
			{
				if (t[i].IsOp("("))
					depth++;
				else if (t[i].IsOp(")"))
					depth--;
				else if (depth == 0)
					foreach (var w in words)
						if (t[i].IsWord(w))
							return i;
			}
			return -1;
		}

		/// <summary>Handles the select list of the main SELECT: variable assignment, alias = expr, INTO, column hints.</summary>
		/// <summary>The T-SQL type of a one-token select item whose SQLite column has no declared type.</summary>
		static string ExprHint(Tok t, ISchemaInfo schema)
		{
			if (t.Kind == TokKind.Var)
				return schema.VarType(t.Text);
			if (t.Kind == TokKind.Raw && (t.Text == NowLocal || t.Text == NowUtc))
				return "datetime";
			if (t.Kind == TokKind.Raw && t.Text == NewGuid)
				return "uniqueidentifier";
			return null;
		}

		/// <summary>MIN/MAX/ISNULL/COALESCE of a column have the column's type; SUM/AVG keep money and decimal.</summary>
		static string AggregateHint(List<Tok> e, ISchemaInfo schema)
		{
			if (e.Count < 4 || e[0].Kind != TokKind.Ident || !e[1].IsOp("(") || TSql.MatchParen(e, 1) != e.Count - 1)
				return null;
			string fn = e[0].Text.ToUpperInvariant();
			if (fn != "MIN" && fn != "MAX" && fn != "IFNULL" && fn != "COALESCE" && fn != "SUM" && fn != "AVG")
				return null;
			int k = 2;
			if (e[k].IsWord("DISTINCT"))
				k++;
			while (k + 2 < e.Count && e[k].IsName && e[k + 1].IsOp(".") && e[k + 2].IsName)
				k += 2;
			if (!e[k].IsName || !(e[k + 1].IsOp(")") || e[k + 1].IsOp(",")))
				return null;
			string type = schema.ColumnType(e[k].Text);
			if (type == null || fn == "SUM" || fn == "AVG")
			{
				string b = (type ?? "").ToLowerInvariant();
				return b.StartsWith("money") || b.StartsWith("smallmoney") || b.StartsWith("decimal") || b.StartsWith("numeric") ? type : null;
			}
			return type;
		}

		static void SelectList(List<Tok> t, Translation tr, ISchemaInfo schema)
		{
			int sel = FindTop(t, 0, "SELECT");
			if (sel < 0)
				return;
			int start = sel + 1;
			if (start < t.Count && (t[start].IsWord("DISTINCT") || t[start].IsWord("ALL")))
				start++;
			if (start < t.Count && t[start].IsWord("TOP"))
			{
				start++;
				if (start < t.Count && t[start].IsOp("("))
					start = TSql.MatchParen(t, start) + 1;
				else
					start++;
				if (start < t.Count && t[start].IsWord("PERCENT"))
					start++;
				if (start + 1 < t.Count && t[start].IsWord("WITH") && t[start + 1].IsWord("TIES"))
					start += 2;
			}
			int end = FindTop(t, start, "FROM", "INTO", "WHERE", "GROUP", "ORDER", "UNION", "EXCEPT", "INTERSECT", "HAVING", "OPTION");
			if (end < 0)
				end = t.Count;

			// split the items
			var items = new List<int[]>();
			int depth = 0, itemStart = start;
			for (int i = start; i <= end; i++)
			{
				if (i < end && t[i].IsOp("("))
					depth++;
				else if (i < end && t[i].IsOp(")"))
					depth--;
				else if (i == end || (depth == 0 && t[i].IsOp(",")))
				{
					items.Add(new[] { itemStart, i });
					itemStart = i + 1;
				}
			}

			bool assignment = items.Count > 0 && items[0][1] - items[0][0] >= 3 && t[items[0][0]].Kind == TokKind.Var && t[items[0][0] + 1].IsOp("=");
			var rebuilt = new List<Tok>();
			var vars = new List<string>();
			var unnamed = new List<bool>();
			bool star = false;
			for (int n = 0; n < items.Count; n++)
			{
				int a = items[n][0], b = items[n][1];
				if (n > 0)
					rebuilt.Add(Tok.Op(","));
				if (assignment)
				{
					if (b - a < 3 || t[a].Kind != TokKind.Var || !t[a + 1].IsOp("="))
						throw new TSqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
					(tr.AssignVars ?? (tr.AssignVars = new List<string>())).Add(t[a].Text.ToLowerInvariant());
					rebuilt.AddRange(t.GetRange(a + 2, b - a - 2));
					continue;
				}
				if (b - a >= 3 && t[a].IsName && t[a + 1].IsOp("=") && !IsKeyword(t[a]))
				{
					// T-SQL's "alias = expression"
					rebuilt.AddRange(t.GetRange(a + 2, b - a - 2));
					rebuilt.Add(Tok.Word("AS"));
					rebuilt.Add(t[a]);
					vars.Add(null);
					unnamed.Add(false);
					continue;
				}
				var item = t.GetRange(a, b - a);
				rebuilt.AddRange(item);
				if (item.Count > 0 && item[item.Count - 1].IsOp("*"))
					star = true;
				bool hasAlias = item.Count >= 2 && (item[item.Count - 1].IsName || item[item.Count - 1].Kind == TokKind.Str)
					&& (item[item.Count - 2].IsWord("AS") || (item[item.Count - 2].EndsOperand && !item[item.Count - 2].IsOp(".")))
					&& !IsKeyword(item[item.Count - 1]);
				bool simpleColumn = (item.Count == 1 && item[0].IsName) || (item.Count == 3 && item[0].IsName && item[1].IsOp(".") && item[2].IsName);
				int exprLen = !hasAlias ? item.Count : item[item.Count - 2].IsWord("AS") ? item.Count - 2 : item.Count - 1;
				vars.Add(exprLen == 1 ? ExprHint(item[0], schema) : AggregateHint(item.GetRange(0, exprLen), schema));
				unnamed.Add(!hasAlias && !simpleColumn);
			}
			t.RemoveRange(start, end - start);
			t.InsertRange(start, rebuilt);
			end = start + rebuilt.Count;
			if (!assignment && !star)
			{
				tr.ColumnHints = vars.ToArray();
				tr.ColumnUnnamed = unnamed.ToArray();
			}
			if (end < t.Count && t[end].IsWord("INTO"))
			{
				if (end + 1 >= t.Count || !t[end + 1].IsName)
					throw new TSqlError(102, "Incorrect syntax near 'INTO'.");
				tr.IntoTable = t[end + 1].Text;
				t.RemoveRange(end, 2);
			}
		}

		/// <summary>TOP (n) becomes LIMIT n at the end of the same SELECT; SET ROWCOUNT limits the main SELECT.</summary>
		static void TopToLimit(List<Tok> t, int rowCount)
		{
			bool mainDone = false;
			for (int i = 0; i < t.Count; i++)
			{
				if (!t[i].IsWord("SELECT"))
					continue;
				int j = i + 1;
				if (j < t.Count && (t[j].IsWord("DISTINCT") || t[j].IsWord("ALL")))
					j++;
				List<Tok> limit = null;
				if (j + 1 < t.Count && t[j].IsWord("TOP"))
				{
					int k = j + 1;
					if (t[k].IsOp("("))
					{
						int c = TSql.MatchParen(t, k);
						limit = t.GetRange(k, c - k + 1);
						k = c + 1;
					}
					else
					{
						limit = new List<Tok> { t[k] };
						k++;
					}
					if (k < t.Count && t[k].IsWord("PERCENT"))
						throw new TSqlError(40000, "TOP ... PERCENT is not supported by the stand-in.");
					// WITH TIES is dropped, so rows tied with the last one are not added as SQL
					// Server would add them.
					if (k + 1 < t.Count && t[k].IsWord("WITH") && t[k + 1].IsWord("TIES"))
						k += 2;
					t.RemoveRange(j, k - j);
				}
				if (!mainDone && Depth(t, i) == 0)
				{
					mainDone = true;
					if (rowCount > 0)
						limit = limit == null ? new List<Tok> { new Tok(TokKind.Num, rowCount.ToString()) }
							: Cat(R("min("), limit, R(", " + rowCount + ")"));
				}
				if (limit == null)
					continue;
				int end = ScopeEnd(t, i);
				t.Insert(end, Tok.Word("LIMIT"));
				t.InsertRange(end + 1, limit);
			}
		}

		static int Depth(List<Tok> t, int upTo)
		{
			int depth = 0;
			for (int i = 0; i < upTo; i++)
			{
				if (t[i].IsOp("("))
					depth++;
				else if (t[i].IsOp(")"))
					depth--;
			}
			return depth;
		}

		static int ScopeEnd(List<Tok> t, int from)
		{
			int depth = 0;
			for (int i = from + 1; i < t.Count; i++)
			{
				if (t[i].IsOp("("))
					depth++;
				else if (t[i].IsOp(")"))
				{
					if (depth == 0)
						return i;
					depth--;
				}
			}
			return t.Count;
		}

		// ------------------------------------------------------------ joins

		static bool IsJoinStart(List<Tok> r, int p)
		{
			if (p >= r.Count || r[p].Kind != TokKind.Ident)
				return false;
			if (r[p].IsWord("JOIN"))
				return true;
			if (r[p].IsWord("INNER") || r[p].IsWord("CROSS"))
				return p + 1 < r.Count && r[p + 1].IsWord("JOIN");
			if (r[p].IsWord("LEFT") || r[p].IsWord("RIGHT") || r[p].IsWord("FULL"))
				return p + 1 < r.Count && (r[p + 1].IsWord("JOIN") || (r[p + 1].IsWord("OUTER") && p + 2 < r.Count && r[p + 2].IsWord("JOIN")));
			return false;
		}

		static List<Tok> ReadJoinOp(List<Tok> r, ref int p)
		{
			var op = new List<Tok>();
			while (!r[p].IsWord("JOIN"))
				op.Add(r[p++]);
			op.Add(r[p++]);
			return op;
		}

		static List<Tok> ReadUntilJoin(List<Tok> r, ref int p)
		{
			var list = new List<Tok>();
			int depth = 0;
			while (p < r.Count)
			{
				if (depth == 0 && (IsJoinStart(r, p) || r[p].IsWord("ON") || r[p].IsOp(",")))
					break;
				if (r[p].IsOp("("))
					depth++;
				else if (r[p].IsOp(")"))
					depth--;
				list.Add(r[p++]);
			}
			return list;
		}

		/// <summary>
		/// T-SQL lets a join's right side be another join whose ON comes first
		/// ("A LEFT JOIN B RIGHT JOIN C ON c1 ON c2"); SQLite needs parentheses around it.
		/// </summary>
		static void NestedJoins(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
			{
				if (!t[i].IsWord("FROM"))
					continue;
				int start = i + 1, end = start, depth = 0;
				for (; end < t.Count; end++)
				{
					if (t[end].IsOp("("))
						depth++;
					else if (t[end].IsOp(")"))
					{
						if (depth == 0)
							break;
						depth--;
					}
					else if (depth == 0 && t[end].Kind == TokKind.Ident && (t[end].IsWord("WHERE") || t[end].IsWord("GROUP") || t[end].IsWord("ORDER")
						|| t[end].IsWord("HAVING") || t[end].IsWord("UNION") || t[end].IsWord("EXCEPT") || t[end].IsWord("INTERSECT")
						|| t[end].IsWord("LIMIT") || t[end].IsWord("WINDOW") || t[end].IsWord("OPTION")))
						break;
				}
				var region = t.GetRange(start, end - start);
				bool nested = false;
				int p = 0;
				var rebuilt = JoinSource(region, ref p, ref nested);
				if (nested && p == region.Count)
				{
					t.RemoveRange(start, end - start);
					t.InsertRange(start, rebuilt);
				}
			}
		}

		static List<Tok> JoinSource(List<Tok> r, ref int p, ref bool nested)
		{
			var left = ReadUntilJoin(r, ref p);
			while (p < r.Count)
			{
				if (r[p].IsOp(","))
				{
					left.Add(r[p++]);
					left.AddRange(ReadUntilJoin(r, ref p));
					continue;
				}
				if (!IsJoinStart(r, p))
					break;
				var op = ReadJoinOp(r, ref p);
				left.AddRange(op);
				if (op[0].IsWord("CROSS"))
				{
					left.AddRange(ReadUntilJoin(r, ref p));
					continue;
				}
				left.AddRange(RightOperand(r, ref p, ref nested));
				if (p < r.Count && r[p].IsWord("ON"))
				{
					left.Add(r[p++]);
					left.AddRange(ReadUntilJoin(r, ref p));
				}
			}
			return left;
		}

		static List<Tok> RightOperand(List<Tok> r, ref int p, ref bool nested)
		{
			var prim = ReadUntilJoin(r, ref p);
			bool inner = false;
			while (p < r.Count && IsJoinStart(r, p))
			{
				var op = ReadJoinOp(r, ref p);
				prim.AddRange(op);
				if (op[0].IsWord("CROSS"))
				{
					prim.AddRange(ReadUntilJoin(r, ref p));
					inner = true;
					continue;
				}
				prim.AddRange(RightOperand(r, ref p, ref nested));
				if (p < r.Count && r[p].IsWord("ON"))
				{
					prim.Add(r[p++]);
					prim.AddRange(ReadUntilJoin(r, ref p));
				}
				inner = true;
			}
			if (!inner)
				return prim;
			nested = true;
			prim.Insert(0, Tok.Op("("));
			prim.Add(Tok.Op(")"));
			return prim;
		}

		// ------------------------------------------------------------ UPDATE / DELETE with FROM

		/// <summary>Finds the table that target names in a FROM list, either by name or by alias.</summary>
		static bool ResolveTarget(List<Tok> region, string target, out Tok table, out Tok alias)
		{
			table = alias = null;
			int depth = 0;
			for (int k = 0; k < region.Count; k++)
			{
				if (region[k].IsOp("("))
					depth++;
				else if (region[k].IsOp(")"))
					depth--;
				if (depth != 0 || !region[k].IsName)
					continue;
				if (!(k == 0 || region[k - 1].IsWord("JOIN") || region[k - 1].IsOp(",")))
					continue;
				Tok a = null;
				int n = k + 1;
				if (n < region.Count && region[n].IsWord("AS"))
					n++;
				if (n < region.Count && region[n].IsName && !IsKeyword(region[n]))
					a = region[n];
				bool byName = region[k].Text.Equals(target, StringComparison.OrdinalIgnoreCase);
				bool byAlias = a != null && a.Text.Equals(target, StringComparison.OrdinalIgnoreCase);
				if (byName || byAlias)
				{
					table = region[k];
					alias = a;
					return true;
				}
			}
			return false;
		}

		static List<Tok> RowidSubquery(Tok table, Tok alias, List<Tok> from, List<Tok> where)
		{
			var q = new List<Tok> { Tok.Word("WHERE"), Tok.Word("rowid"), Tok.Word("IN"), Tok.Op("("), Tok.Word("SELECT"), alias ?? table, Tok.Op("."), Tok.Word("rowid"), Tok.Word("FROM") };
			q.AddRange(from);
			q.AddRange(where);
			q.Add(Tok.Op(")"));
			return q;
		}

		/// <summary>
		/// UPDATE t SET c = expr FROM t JOIN u ... WHERE w becomes
		/// UPDATE t AS __upd SET c = (SELECT expr FROM t JOIN u ... WHERE w AND t.rowid = __upd.rowid)
		/// WHERE rowid IN (SELECT t.rowid FROM t JOIN u ... WHERE w), so expr may read the joined tables.
		/// </summary>
		static void RewriteUpdateFrom(List<Tok> t)
		{
			int set = FindTop(t, 1, "SET");
			if (set < 2)
				return;
			int from = FindTop(t, set + 1, "FROM");
			if (from < 0)
				return;
			int where = FindTop(t, from + 1, "WHERE", "OPTION");
			if (where < 0)
				where = t.Count;
			var region = t.GetRange(from + 1, where - from - 1);
			Tok table, alias;
			if (!ResolveTarget(region, t[set - 1].Text, out table, out alias))
				return;   // the target is not in FROM: SQLite's own UPDATE ... FROM handles that form
			var cond = t.GetRange(where, t.Count - where);
			if (cond.Count > 0 && cond[0].IsWord("WHERE"))
				cond.RemoveAt(0);
			var target = alias ?? table;
			var outer = Tok.Word("__upd");
			var result = new List<Tok> { Tok.Word("UPDATE"), table, Tok.Word("AS"), outer, Tok.Word("SET") };
			var assigns = Args(t, set, from);   // the items between SET and FROM
			for (int n = 0; n < assigns.Count; n++)
			{
				var a = assigns[n];
				int eq = a.FindIndex(x => x.IsOp("="));
				if (eq < 1)
					throw new TSqlError(102, "Incorrect syntax in UPDATE ... SET.");
				if (n > 0)
					result.Add(Tok.Op(","));
				result.Add(a[eq - 1]);   // the column, without a table prefix
				result.Add(Tok.Op("="));
				result.Add(Tok.Op("("));
				result.Add(Tok.Word("SELECT"));
				result.AddRange(a.GetRange(eq + 1, a.Count - eq - 1));
				result.Add(Tok.Word("FROM"));
				result.AddRange(region);
				result.Add(Tok.Word("WHERE"));
				if (cond.Count > 0)
				{
					result.Add(Tok.Op("("));
					result.AddRange(cond);
					result.Add(Tok.Op(")"));
					result.Add(Tok.Word("AND"));
				}
				result.AddRange(new[] { target, Tok.Op("."), Tok.Word("rowid"), Tok.Op("="), outer, Tok.Op("."), Tok.Word("rowid"), Tok.Op(")") });
			}
			result.AddRange(RowidSubquery(table, alias, region, t.GetRange(where, t.Count - where)));
			t.Clear();
			t.AddRange(result);
		}

		/// <summary>DELETE [FROM] t FROM t JOIN ... becomes DELETE FROM t WHERE rowid IN (SELECT ...); DELETE t becomes DELETE FROM t.</summary>
		static void RewriteDeleteFrom(List<Tok> t)
		{
			int targetAt = t.Count > 1 && t[1].IsWord("FROM") ? 2 : 1;
			if (targetAt == 1)
				t.Insert(1, Tok.Word("FROM"));
			targetAt = 2;
			if (targetAt >= t.Count)
				return;
			int from = FindTop(t, targetAt + 1, "FROM");
			if (from < 0)
				return;
			int where = FindTop(t, from + 1, "WHERE", "OPTION");
			if (where < 0)
				where = t.Count;
			var region = t.GetRange(from + 1, where - from - 1);
			Tok table, alias;
			if (!ResolveTarget(region, t[targetAt].Text, out table, out alias))
				throw new TSqlError(40000, "DELETE ... FROM whose target is not in the FROM list is not supported by the stand-in.");
			var result = new List<Tok> { Tok.Word("DELETE"), Tok.Word("FROM"), table };
			result.AddRange(RowidSubquery(table, alias, region, t.GetRange(where, t.Count - where)));
			t.Clear();
			t.AddRange(result);
		}

		// ------------------------------------------------------------ DDL

		static bool IsTextType(string type)
		{
			return IsStringType(type) || type.Equals("uniqueidentifier", StringComparison.OrdinalIgnoreCase);
		}

		static void Create(List<Tok> t, Translation tr)
		{
			int k = 1;
			if (k < t.Count && t[k].IsWord("TABLE"))
			{
				CreateTable(t, tr);
				return;
			}
			if (k < t.Count && (t[k].IsWord("PROCEDURE") || t[k].IsWord("PROC") || t[k].IsWord("FUNCTION") || t[k].IsWord("TRIGGER")))
				throw new TSqlError(40000, "CREATE " + t[k].Text.ToUpperInvariant() + " is not supported by the SQL Server stand-in.");
			int idx = FindTop(t, 1, "INDEX");
			if (idx < 0 || idx > 4)
				return;   // CREATE VIEW and the like pass through
			// CREATE [UNIQUE] [CLUSTERED|NONCLUSTERED] INDEX name ON table (cols) [INCLUDE (...)] [WHERE ...] [WITH (...)] [ON filegroup]
			for (int i = 1; i < idx; i++)
				if (t[i].IsWord("CLUSTERED") || t[i].IsWord("NONCLUSTERED"))
				{
					t.RemoveAt(i);
					i--;
					idx--;
				}
			int on = FindTop(t, idx, "ON");
			if (on < 0 || on + 2 >= t.Count)
				return;
			int open = on + 2;
			if (!t[open].IsOp("("))
				return;
			int close = TSql.MatchParen(t, open);
			for (int i = close + 1; i < t.Count; i++)
			{
				if ((t[i].IsWord("INCLUDE") || t[i].IsWord("WITH")) && i + 1 < t.Count && t[i + 1].IsOp("("))
				{
					t.RemoveRange(i, TSql.MatchParen(t, i + 1) - i + 1);
					i--;
				}
				else if (t[i].IsWord("ON") && i + 1 < t.Count)
				{
					t.RemoveRange(i, t.Count - i);
					break;
				}
			}
		}

		static void CreateTable(List<Tok> t, Translation tr)
		{
			if (t.Count < 5 || !t[2].IsName || !t[3].IsOp("("))
				throw new TSqlError(102, "Incorrect syntax in CREATE TABLE.");
			var name = t[2];
			tr.CreatedTable = name.Text;
			int close = TSql.MatchParen(t, 3);
			if (close < 0)
				throw new TSqlError(102, "Incorrect syntax in CREATE TABLE.");
			var items = Args(t, 3, close);

			// find an IDENTITY column: it becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT
			string identity = null;
			foreach (var item in items)
				if (item.Count > 1 && !IsTableConstraint(item) && item.Any(x => x.IsWord("IDENTITY")))
					identity = item[0].Text;

			var outItems = new List<List<Tok>>();
			foreach (var item in items)
			{
				if (item.Count == 0)
					continue;
				var o = IsTableConstraint(item) ? TableConstraint(item, identity) : ColumnDef(item, identity);
				if (o != null)
					outItems.Add(o);
			}
			var result = new List<Tok> { Tok.Word("CREATE") };
			if (name.Text.StartsWith("#"))
				result.Add(Tok.Word("TEMP"));
			result.Add(Tok.Word("TABLE"));
			result.Add(name);
			result.Add(Tok.Op("("));
			for (int i = 0; i < outItems.Count; i++)
			{
				if (i > 0)
					result.Add(Tok.Op(","));
				result.AddRange(outItems[i]);
			}
			result.Add(Tok.Op(")"));
			t.Clear();
			t.AddRange(result);
		}

		static bool IsTableConstraint(List<Tok> item)
		{
			var f = item[0];
			return f.IsWord("CONSTRAINT") || f.IsWord("PRIMARY") || f.IsWord("UNIQUE") || f.IsWord("FOREIGN") || f.IsWord("CHECK") || f.IsWord("INDEX");
		}

		static List<Tok> TableConstraint(List<Tok> item, string identity)
		{
			int k = item[0].IsWord("CONSTRAINT") ? 2 : 0;
			// CHECK, INDEX and DEFAULT table constraints are left out, so none of them is
			// enforced, unlike in SQL Server.
			if (k >= item.Count || item[k].IsWord("CHECK") || item[k].IsWord("INDEX") || item[k].IsWord("DEFAULT"))
				return null;
			var o = new List<Tok>();
			for (int i = 0; i < item.Count; i++)
			{
				var x = item[i];
				if (x.IsWord("CLUSTERED") || x.IsWord("NONCLUSTERED"))
					continue;
				if (x.IsWord("WITH") && i + 1 < item.Count && item[i + 1].IsOp("("))
				{
					i = TSql.MatchParen(item, i + 1);
					continue;
				}
				if (x.IsWord("ON") && i + 1 < item.Count && !(item[i + 1].IsWord("DELETE") || item[i + 1].IsWord("UPDATE")))
				{
					i++;
					continue;
				}
				if (x.IsWord("NOT") && i + 1 < item.Count && item[i + 1].IsWord("FOR"))
				{
					i += 2;
					continue;
				}
				o.Add(x);
			}
			if (identity != null && item[k].IsWord("PRIMARY"))
			{
				int open = o.FindIndex(x => x.IsOp("("));
				var cols = o.Skip(open + 1).Where(x => x.IsName && !x.IsWord("ASC") && !x.IsWord("DESC")).ToList();
				if (cols.Count == 1 && cols[0].Text.Equals(identity, StringComparison.OrdinalIgnoreCase))
					return null;
			}
			return o;
		}

		static List<Tok> ColumnDef(List<Tok> item, string identity)
		{
			// A computed column is left out of the table entirely, whereas SQL Server keeps it and
			// computes its value.
			if (item.Count >= 2 && item[1].IsWord("AS"))
				return null;   // computed column
			var o = new List<Tok> { item[0] };
			int i = 1;
			string type = "";
			if (i < item.Count && item[i].IsName && !IsConstraintWord(item[i]))
			{
				type = item[i].Text;
				i++;
				string args = "";
				if (i < item.Count && item[i].IsOp("("))
				{
					int close = TSql.MatchParen(item, i);
					var parts = new List<string>();
					for (int k = i + 1; k < close; k++)
						if (!item[k].IsOp(","))
							parts.Add(item[k].IsWord("MAX") ? "-1" : item[k].Text);
					args = "(" + string.Join(",", parts) + ")";
					i = close + 1;
				}
				bool isIdentity = identity != null && item[0].Text.Equals(identity, StringComparison.OrdinalIgnoreCase);
				o.Add(Tok.Raw(isIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type.ToLowerInvariant() + args));
			}
			string collate = IsTextType(type) ? "NOCASE" : null;
			for (; i < item.Count; i++)
			{
				var x = item[i];
				if (x.IsWord("IDENTITY"))
				{
					if (i + 1 < item.Count && item[i + 1].IsOp("("))
						i = TSql.MatchParen(item, i + 1);
					continue;
				}
				if (x.IsWord("ROWGUIDCOL") || x.IsWord("SPARSE") || x.IsWord("FILESTREAM") || x.IsWord("CLUSTERED") || x.IsWord("NONCLUSTERED"))
					continue;
				if (x.IsWord("NOT") && i + 1 < item.Count && item[i + 1].IsWord("FOR"))
				{
					i += 2;
					continue;
				}
				if (x.IsWord("COLLATE") && i + 1 < item.Count)
				{
					string c = item[++i].Text.ToUpperInvariant();
					collate = c.Contains("_CS") || c.Contains("_BIN") ? "BINARY" : "NOCASE";
					continue;
				}
				if (x.IsWord("PRIMARY") && identity != null && item[0].Text.Equals(identity, StringComparison.OrdinalIgnoreCase))
				{
					i++;   // PRIMARY KEY is already part of the identity column
					continue;
				}
				if ((x.IsWord("CHECK") || x.IsWord("WITH")) && i + 1 < item.Count && item[i + 1].IsOp("("))
				{
					if (o.Count >= 2 && o[o.Count - 2].IsWord("CONSTRAINT"))
						o.RemoveRange(o.Count - 2, 2);
					i = TSql.MatchParen(item, i + 1);
					continue;
				}
				if (x.IsWord("ON") && i + 1 < item.Count && !(item[i + 1].IsWord("DELETE") || item[i + 1].IsWord("UPDATE")))
				{
					i++;
					continue;
				}
				o.Add(x);
			}
			if (collate != null)
				o.Insert(2, Tok.Raw("COLLATE " + collate));
			return o;
		}

		static bool IsConstraintWord(Tok t)
		{
			return t.IsWord("NOT") || t.IsWord("NULL") || t.IsWord("PRIMARY") || t.IsWord("CONSTRAINT") || t.IsWord("DEFAULT")
				|| t.IsWord("UNIQUE") || t.IsWord("IDENTITY") || t.IsWord("REFERENCES") || t.IsWord("CHECK") || t.IsWord("COLLATE");
		}

		static List<Tok> DropIndex(List<Tok> t)
		{
			// DROP INDEX table.name | DROP INDEX name ON table
			Tok name = t.Count >= 5 && t[3].IsOp(".") ? t[4] : t[2];
			// IF EXISTS lets dropping a missing index succeed, where SQL Server raises an error.
			return new List<Tok> { Tok.Word("DROP"), Tok.Word("INDEX"), Tok.Word("IF"), Tok.Word("EXISTS"), name };
		}

		/// <summary>
		/// ALTER TABLE t ADD column ... is kept; ADD DEFAULT ... FOR column is handed to the engine;
		/// an added PRIMARY KEY or UNIQUE constraint becomes a unique index; other constraint changes
		/// are dropped. Returns false when tr is complete.
		/// </summary>
		static bool AlterTable(List<Tok> t, Translation tr)
		{
			if (t.Count < 5 || !t[1].IsWord("TABLE"))
				return true;
			int add = FindTop(t, 3, "ADD");
			if (add > 0 && add + 1 < t.Count)
			{
				int k = add + 1;
				string constraint = null;
				if (t[k].IsWord("CONSTRAINT") && k + 2 < t.Count)
				{
					constraint = t[k + 1].Text;
					k += 2;
				}
				if (t[k].IsWord("DEFAULT"))
				{
					int forAt = FindTop(t, k + 1, "FOR");
					if (forAt > k + 1 && forAt + 1 < t.Count)
					{
						tr.DefaultTable = t[2].Text;
						tr.DefaultColumn = t[forAt + 1].Text;
						tr.DefaultExpr = TSql.ToSql(t, k + 1, forAt);
					}
					return false;
				}
				if (constraint != null && (t[k].IsWord("PRIMARY") || t[k].IsWord("UNIQUE")))
				{
					int open = t.FindIndex(k, x => x.IsOp("("));
					int close = open < 0 ? -1 : TSql.MatchParen(t, open);
					if (close > open)
						tr.Sql = "CREATE UNIQUE INDEX IF NOT EXISTS " + new Tok(TokKind.Quoted, constraint).ToSql() + " ON " + t[2].ToSql()
							+ TSql.ToSql(t, open, close + 1);
					return false;
				}
			}
			if (t[3].IsWord("ADD") && !t[4].IsWord("CONSTRAINT") && !IsTableConstraint(new List<Tok> { t[4] }))
			{
				var cols = Args(new List<Tok>(new[] { Tok.Op("(") }.Concat(t.Skip(4)).Concat(new[] { Tok.Op(")") })), 0, t.Count - 4 + 1);
				var stmts = new List<string>();
				foreach (var col in cols)
				{
					var def = ColumnDef(col, null);
					if (def != null)
						stmts.Add("ALTER TABLE " + t[2].ToSql() + " ADD COLUMN " + TSql.ToSql(def));
				}
				tr.Sql = string.Join("; ", stmts);
				tr.CreatedTable = t[2].Text;
				return false;
			}
			if (t[3].IsWord("DROP") && t[4].IsWord("COLUMN"))
				return true;
			if (t[3].IsWord("ALTER") || t[3].IsWord("ADD") || t[3].IsWord("DROP") || t[3].IsWord("WITH") || t[3].IsWord("CHECK") || t[3].IsWord("NOCHECK"))
				return false;
			return true;
		}
	}
}
