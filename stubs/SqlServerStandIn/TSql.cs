// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: T-SQL tokens, statement splitting and control flow (IF, BEGIN ... END).
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
	enum TokKind { Ident, Quoted, Str, Num, Var, Op, Hex, Raw }

	/// <summary>One T-SQL token. Raw tokens carry SQLite text produced by the translator.</summary>
	sealed class Tok
	{
		public readonly TokKind Kind;
		public readonly string Text;

		public Tok(TokKind kind, string text)
		{
			Kind = kind;
			Text = text;
		}

		public static Tok Raw(string sql) { return new Tok(TokKind.Raw, sql); }
		public static Tok Op(string op) { return new Tok(TokKind.Op, op); }
		public static Tok Word(string w) { return new Tok(TokKind.Ident, w); }

		public bool IsWord(string w) { return Kind == TokKind.Ident && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase); }
		public bool IsOp(string o) { return Kind == TokKind.Op && Text == o; }
		public bool IsName { get { return Kind == TokKind.Ident || Kind == TokKind.Quoted; } }
		public string Upper { get { return Kind == TokKind.Ident ? Text.ToUpperInvariant() : ""; } }

		/// <summary>True for a token that can end an operand (so a following + or - is binary).</summary>
		public bool EndsOperand
		{
			get
			{
				return Kind == TokKind.Quoted || Kind == TokKind.Str || Kind == TokKind.Num || Kind == TokKind.Var
					|| Kind == TokKind.Hex || Kind == TokKind.Raw || IsOp(")")
					|| (Kind == TokKind.Ident && !TSql.IsOperatorWord(Text));
			}
		}

		public string ToSql()
		{
			switch (Kind)
			{
				case TokKind.Ident: return TSql.IsPlainName(Text) ? Text : "\"" + Text.Replace("\"", "\"\"") + "\"";
				case TokKind.Quoted: return "\"" + Text.Replace("\"", "\"\"") + "\"";
				case TokKind.Str: return "'" + Text.Replace("'", "''") + "'";
				case TokKind.Var: return Text.ToLowerInvariant();
				case TokKind.Hex: return "X'" + (Text.Length % 2 == 1 ? "0" : "") + Text + "'";
				default: return Text;
			}
		}

		public override string ToString() { return ToSql(); }
	}

	abstract class Stmt { }

	sealed class SimpleStmt : Stmt
	{
		public List<Tok> Toks;
	}

	sealed class IfStmt : Stmt
	{
		public List<Tok> Cond;
		public Stmt Then;
		public Stmt Else;
	}

	sealed class BlockStmt : Stmt
	{
		public List<Stmt> Body = new List<Stmt>();
	}

	static class TSql
	{
		static readonly HashSet<string> OperatorWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"AND", "OR", "NOT", "LIKE", "IN", "IS", "BETWEEN", "SELECT", "WHERE", "ON", "THEN", "WHEN", "ELSE",
			"CASE", "RETURN", "AS", "BY", "SET", "VALUES", "EXISTS", "ESCAPE", "HAVING", "TOP", "DISTINCT", "ALL",
			"ANY", "SOME", "FROM", "JOIN", "UNION", "ORDER", "GROUP", "LIMIT", "INTO", "WITH",
		};

		public static bool IsOperatorWord(string w) { return OperatorWords.Contains(w); }

		public static bool IsPlainName(string s)
		{
			if (s.Length == 0 || !(char.IsLetter(s[0]) || s[0] == '_'))
				return false;
			foreach (char c in s)
				if (!(char.IsLetterOrDigit(c) || c == '_'))
					return false;
			return true;
		}

		static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_' || c == '#'; }
		static bool IsIdentChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }

		public static List<Tok> Tokenize(string s)
		{
			var list = new List<Tok>();
			int i = 0, n = s.Length;
			while (i < n)
			{
				char c = s[i];
				if (char.IsWhiteSpace(c))
				{
					i++;
					continue;
				}
				if (c == '-' && i + 1 < n && s[i + 1] == '-')
				{
					while (i < n && s[i] != '\n')
						i++;
					continue;
				}
				if (c == '/' && i + 1 < n && s[i + 1] == '*')
				{
					int depth = 0;
					while (i < n)
					{
						if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
						else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
						else i++;
					}
					continue;
				}
				if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
				{
					if (c != '\'')
						i++;
					list.Add(new Tok(TokKind.Str, ReadDelimited(s, ref i, '\'')));
					continue;
				}
				if (c == '[')
				{
					list.Add(new Tok(TokKind.Quoted, ReadDelimited(s, ref i, ']')));
					continue;
				}
				if (c == '"')
				{
					list.Add(new Tok(TokKind.Quoted, ReadDelimited(s, ref i, '"')));
					continue;
				}
				if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
				{
					int j = i + 2;
					while (j < n && Uri.IsHexDigit(s[j]))
						j++;
					list.Add(new Tok(TokKind.Hex, s.Substring(i + 2, j - i - 2)));
					i = j;
					continue;
				}
				if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
				{
					int j = i;
					while (j < n && char.IsDigit(s[j]))
						j++;
					if (j < n && s[j] == '.')
					{
						j++;
						while (j < n && char.IsDigit(s[j]))
							j++;
					}
					if (j < n && (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || ((s[j + 1] == '+' || s[j + 1] == '-') && j + 2 < n && char.IsDigit(s[j + 2]))))
					{
						j += 2;
						while (j < n && char.IsDigit(s[j]))
							j++;
					}
					list.Add(new Tok(TokKind.Num, s.Substring(i, j - i)));
					i = j;
					continue;
				}
				if (c == '@')
				{
					int j = i + 1;
					while (j < n && IsIdentChar(s[j]))
						j++;
					list.Add(new Tok(TokKind.Var, s.Substring(i, j - i)));
					i = j;
					continue;
				}
				if (IsIdentStart(c))
				{
					int j = i + 1;
					while (j < n && IsIdentChar(s[j]))
						j++;
					list.Add(new Tok(TokKind.Ident, s.Substring(i, j - i)));
					i = j;
					continue;
				}
				if (i + 1 < n)
				{
					string two = s.Substring(i, 2);
					if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "||"
						|| two == "+=" || two == "-=" || two == "*=" || two == "/=")
					{
						list.Add(Tok.Op(two == "!=" ? "<>" : two == "!<" ? ">=" : two == "!>" ? "<=" : two));
						i += 2;
						continue;
					}
				}
				list.Add(Tok.Op(c.ToString()));
				i++;
			}
			return list;
		}

		static string ReadDelimited(string s, ref int i, char close)
		{
			var sb = new StringBuilder();
			i++;
			while (i < s.Length)
			{
				if (s[i] == close)
				{
					if (i + 1 < s.Length && s[i + 1] == close)
					{
						sb.Append(close);
						i += 2;
						continue;
					}
					i++;
					return sb.ToString();
				}
				sb.Append(s[i++]);
			}
			throw new TSqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
		}

		public static string ToSql(IList<Tok> toks, int start = 0, int end = -1)
		{
			if (end < 0)
				end = toks.Count;
			var sb = new StringBuilder();
			for (int i = start; i < end; i++)
			{
				var t = toks[i];
				if (sb.Length > 0 && !(t.IsOp(",") || t.IsOp(")") || t.IsOp(".")) && !(toks[i - 1].IsOp("(") || toks[i - 1].IsOp("."))
					&& !(t.IsOp("(") && toks[i - 1].Kind == TokKind.Ident))
					sb.Append(' ');
				sb.Append(t.ToSql());
			}
			return sb.ToString();
		}

		/// <summary>Index of the parenthesis matching the one at open, or -1.</summary>
		public static int MatchParen(IList<Tok> t, int open)
		{
			int depth = 0;
			for (int i = open; i < t.Count; i++)
			{
				if (t[i].IsOp("("))
					depth++;
				else if (t[i].IsOp(")"))
				{
					depth--;
					if (depth == 0)
						return i;
				}
			}
			return -1;
		}

		// ---------------------------------------------------------------- statements

		/// <summary>Splits a batch into statements, with IF / ELSE and BEGIN ... END blocks.</summary>
		public static List<Stmt> Parse(string sql)
		{
			var p = new StmtParser(Tokenize(sql));
			var list = p.ParseList(false);
			if (!p.AtEnd)
				throw new TSqlError(156, "Incorrect syntax near the keyword '" + p.Current.Text + "'.");
			return list;
		}

		sealed class StmtParser
		{
			readonly List<Tok> t;
			int p;

			public StmtParser(List<Tok> toks) { t = toks; }

			public bool AtEnd { get { return p >= t.Count; } }
			public Tok Current { get { return t[p]; } }

			public List<Stmt> ParseList(bool inBlock)
			{
				var list = new List<Stmt>();
				while (true)
				{
					while (p < t.Count && t[p].IsOp(";"))
						p++;
					if (p >= t.Count)
						break;
					if (t[p].IsWord("END") || t[p].IsWord("ELSE"))
					{
						if (inBlock && t[p].IsWord("END"))
							break;
						throw new TSqlError(156, "Incorrect syntax near the keyword '" + t[p].Text + "'.");
					}
					list.Add(ParseOne());
				}
				return list;
			}

			Stmt ParseOne()
			{
				while (p < t.Count && t[p].IsOp(";"))
					p++;
				if (p >= t.Count)
					throw new TSqlError(102, "Incorrect syntax near the end of the batch.");
				if (t[p].IsWord("IF"))
				{
					p++;
					var st = new IfStmt { Cond = Collect(true) };
					if (st.Cond.Count == 0)
						throw new TSqlError(102, "Incorrect syntax near 'IF'.");
					st.Then = ParseOne();
					int save = p;
					while (p < t.Count && t[p].IsOp(";"))
						p++;
					if (p < t.Count && t[p].IsWord("ELSE"))
					{
						p++;
						st.Else = ParseOne();
					}
					else
						p = save;
					return st;
				}
				if (t[p].IsWord("BEGIN") && !(p + 1 < t.Count && (t[p + 1].IsWord("TRAN") || t[p + 1].IsWord("TRANSACTION") || t[p + 1].IsWord("DISTRIBUTED"))))
				{
					p++;
					var block = new BlockStmt { Body = ParseList(true) };
					if (p >= t.Count || !t[p].IsWord("END"))
						throw new TSqlError(102, "Incorrect syntax: BEGIN without END.");
					p++;
					return block;
				}
				if (t[p].IsWord("WHILE"))
					throw new TSqlError(40000, "WHILE loops are not supported by the SQL Server stand-in.");
				return new SimpleStmt { Toks = Collect(false) };
			}

			/// <summary>Collects the tokens of one simple statement, or of an IF condition.</summary>
			List<Tok> Collect(bool condition)
			{
				var cur = new List<Tok>();
				var nest = new Stack<char>();
				while (p < t.Count)
				{
					var tk = t[p];
					if (nest.Count == 0)
					{
						if (tk.IsOp(";") || tk.IsWord("ELSE") || tk.IsWord("END"))
							break;
						if (condition ? IsStarter(tk) : (cur.Count > 0 && StartsNew(cur, tk, p)))
							break;
					}
					if (tk.IsOp("("))
						nest.Push('(');
					else if (tk.IsOp(")") && nest.Count > 0 && nest.Peek() == '(')
						nest.Pop();
					else if (tk.IsWord("CASE"))
						nest.Push('C');
					else if (tk.IsWord("END") && nest.Count > 0 && nest.Peek() == 'C')
						nest.Pop();
					cur.Add(tk);
					p++;
				}
				if (!condition)
					while (p < t.Count && t[p].IsOp(";"))
						p++;
				return cur;
			}

			static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				"SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "CREATE", "DROP", "ALTER", "TRUNCATE",
				"BEGIN", "COMMIT", "ROLLBACK", "SAVE", "IF", "WHILE", "PRINT", "EXEC", "EXECUTE", "USE", "RETURN",
				"GO", "WITH",
			};

			bool IsStarter(Tok tk)
			{
				if (tk.Kind != TokKind.Ident || !Starters.Contains(tk.Text))
					return false;
				return !tk.IsWord("WITH") || IsCteStart(p);
			}

			/// <summary>WITH starts a statement only as "WITH name [(cols)] AS (".</summary>
			bool IsCteStart(int i)
			{
				int j = i + 1;
				if (j >= t.Count || !t[j].IsName)
					return false;
				j++;
				if (j < t.Count && t[j].IsOp("("))
				{
					j = MatchParen(t, j);
					if (j < 0)
						return false;
					j++;
				}
				return j < t.Count && t[j].IsWord("AS");
			}

			bool StartsNew(List<Tok> cur, Tok tk, int i)
			{
				if (!IsStarter(tk))
					return false;
				string first = cur[0].Upper;
				Tok prev = cur[cur.Count - 1];
				switch (tk.Upper)
				{
					case "SELECT":
						if (prev.IsOp("(") || prev.IsWord("UNION") || prev.IsWord("ALL") || prev.IsWord("EXCEPT") || prev.IsWord("INTERSECT") || prev.IsWord("AS"))
							return false;
						if ((first == "INSERT" || first == "WITH") && !HasTopLevel(cur, "SELECT", "VALUES"))
							return false;
						return true;
					case "INSERT":
					case "UPDATE":
					case "DELETE":
						return !prev.IsWord("ON") && !(first == "WITH" && !HasTopLevel(cur, "SELECT", "INSERT", "UPDATE", "DELETE"));
					case "SET":
						if (prev.IsWord("DELETE") || prev.IsWord("UPDATE") || first == "ALTER")
							return false;
						return !(first == "UPDATE" && !HasTopLevel(cur, "SET"));
					case "DROP":
						return first != "ALTER";
					case "BEGIN":
						return true;
					case "WITH":
						return first != "CREATE" && first != "ALTER";
					case "EXEC":
					case "EXECUTE":
						return first != "INSERT";
					default:
						return true;
				}
			}

			static bool HasTopLevel(List<Tok> cur, params string[] words)
			{
				int depth = 0;
				foreach (var tk in cur)
				{
					if (tk.IsOp("("))
						depth++;
					else if (tk.IsOp(")"))
						depth--;
					else if (depth == 0)
						foreach (var w in words)
							if (tk.IsWord(w))
								return true;
				}
				return false;
			}
		}

		/// <summary>Splits a script at lines holding only GO.</summary>
		public static List<string> SplitGo(string script)
		{
			var batches = new List<string>();
			var sb = new StringBuilder();
			foreach (var rawLine in script.Replace("\r\n", "\n").Split('\n'))
			{
				// The SQL Server tools also accept GO followed by a repeat count; such a line is
				// no separator here and stays in the batch.
				if (rawLine.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					batches.Add(sb.ToString());
					sb.Length = 0;
				}
				else
					sb.Append(rawLine).Append('\n');
			}
			batches.Add(sb.ToString());
			return batches;
		}
	}
}
