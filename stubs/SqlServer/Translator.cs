// A stand-in for SQL Server, for this project's development and tests only: T-SQL tokens, statements,
// and the translation to SQLite of the T-SQL constructs this project's SQL uses (nothing more).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServer
{
	internal enum TokenKind { Word, Quoted, String, Number, Hex, Variable, Operator, LParen, RParen, Comma, Dot, Semicolon }

	internal class Token
	{
		public TokenKind Kind;
		public string Text;

		public Token(TokenKind kind, string text)
		{
			Kind = kind;
			Text = text;
		}

		public bool Is(string word)
		{
			return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
		}

		public bool IsOp(string op)
		{
			return Kind == TokenKind.Operator && Text == op;
		}

		public bool IsName
		{
			get { return Kind == TokenKind.Quoted || (Kind == TokenKind.Word && !Translator.IsKeyword(Text)); }
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>A statement of a batch: Kind is the first keyword (or BLOCK, IF, WHILE, SQL).</summary>
	internal class Statement
	{
		public string Kind;
		public List<Token> Tokens = new List<Token>();
		public List<Statement> Body;
		public Statement Else;
	}

	internal class Translation
	{
		public string Sql;
		public List<string> Variables = new List<string>();
		public List<string> Hints;
		public List<string> Assignments;
	}

	internal class Translator
	{
		#region Keywords
		static readonly HashSet<string> s_Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASE", "CHECK", "CLUSTERED", "COLLATE",
			"COMMIT", "CONSTRAINT", "CREATE", "CROSS", "DECLARE", "DEFAULT", "DELETE", "DESC", "DISTINCT", "DROP", "ELSE", "END",
			"ESCAPE", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "FOREIGN", "FROM", "FULL", "GO", "GRANT", "GROUP", "HAVING", "IF", "IN",
			"INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "NOT", "NULL", "ON", "OR", "ORDER",
			"OUTER", "PRIMARY", "PRINT", "PROC", "PROCEDURE", "REFERENCES", "RETURN", "RIGHT", "ROLLBACK", "SELECT", "SET", "TABLE",
			"THEN", "TOP", "TRAN", "TRANSACTION", "TRUNCATE", "UNION", "UNIQUE", "UPDATE", "VALUES", "VIEW", "WHEN", "WHERE", "WHILE",
			"WITH", "RAISERROR", "USE", "NONCLUSTERED", "IDENTITY", "DENY", "REVOKE", "OUTPUT", "OUT"
		};

		static readonly HashSet<string> s_StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "TRUNCATE", "IF", "ELSE", "BEGIN", "END", "DECLARE",
			"SET", "RETURN", "EXEC", "EXECUTE", "WHILE", "PRINT", "COMMIT", "ROLLBACK", "RAISERROR", "USE", "GRANT", "DENY", "REVOKE", "KILL"
		};

		static readonly HashSet<string> s_ListEnd = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR"
		};

		static readonly HashSet<string> s_TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"NOLOCK", "READUNCOMMITTED", "READPAST", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "READCOMMITTED", "SERIALIZABLE"
		};

		public static bool IsKeyword(string word)
		{
			return s_Keywords.Contains(word);
		}
		#endregion

		#region Tokenizer
		public static List<Token> Tokenize(string sql)
		{
			List<Token> tokens = new List<Token>();
			int i = 0, n = sql.Length;
			while (i < n)
			{
				char c = sql[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '-' && i + 1 < n && sql[i + 1] == '-')
				{
					while (i < n && sql[i] != '\n') i++;
					continue;
				}
				if (c == '/' && i + 1 < n && sql[i + 1] == '*')
				{
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? n : end + 2;
					continue;
				}
				if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
				{
					if (c != '\'') i++;
					StringBuilder sb = new StringBuilder();
					i++;
					while (i < n)
					{
						if (sql[i] == '\'')
						{
							if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
							break;
						}
						sb.Append(sql[i++]);
					}
					i++;
					tokens.Add(new Token(TokenKind.String, sb.ToString()));
					continue;
				}
				if (c == '[' || c == '"')
				{
					char close = c == '[' ? ']' : '"';
					StringBuilder sb = new StringBuilder();
					i++;
					while (i < n)
					{
						if (sql[i] == close)
						{
							if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
							break;
						}
						sb.Append(sql[i++]);
					}
					i++;
					tokens.Add(new Token(TokenKind.Quoted, sb.ToString()));
					continue;
				}
				if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
				{
					int start = i + 2;
					i = start;
					while (i < n && Uri.IsHexDigit(sql[i])) i++;
					tokens.Add(new Token(TokenKind.Hex, sql.Substring(start, i - start)));
					continue;
				}
				if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
				{
					int start = i;
					while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
					if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
					{
						i += 2;
						while (i < n && char.IsDigit(sql[i])) i++;
					}
					tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
					continue;
				}
				if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
				{
					int start = i;
					i++;
					while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
					string word = sql.Substring(start, i - start);
					tokens.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, word));
					continue;
				}
				if (c == '(') { tokens.Add(new Token(TokenKind.LParen, "(")); i++; continue; }
				if (c == ')') { tokens.Add(new Token(TokenKind.RParen, ")")); i++; continue; }
				if (c == ',') { tokens.Add(new Token(TokenKind.Comma, ",")); i++; continue; }
				if (c == '.') { tokens.Add(new Token(TokenKind.Dot, ".")); i++; continue; }
				if (c == ';') { tokens.Add(new Token(TokenKind.Semicolon, ";")); i++; continue; }
				string two = i + 1 < n ? sql.Substring(i, 2) : string.Empty;
				if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>")
				{
					tokens.Add(new Token(TokenKind.Operator, two));
					i += 2;
					continue;
				}
				tokens.Add(new Token(TokenKind.Operator, c.ToString()));
				i++;
			}
			return tokens;
		}

		/// <summary>Index of the parenthesis closing the one at open.</summary>
		public static int Match(List<Token> t, int open)
		{
			int depth = 0;
			for (int i = open; i < t.Count; i++)
			{
				if (t[i].Kind == TokenKind.LParen) depth++;
				else if (t[i].Kind == TokenKind.RParen && --depth == 0) return i;
			}
			throw new TsqlException(102, "Incorrect syntax: missing ')'.");
		}

		static int MatchEnd(List<Token> t, int caseAt, int b)
		{
			int depth = 0;
			for (int i = caseAt; i < b; i++)
			{
				if (t[i].Kind == TokenKind.LParen) { i = Match(t, i); continue; }
				if (t[i].Is("CASE")) depth++;
				else if (t[i].Is("END") && --depth == 0) return i;
			}
			throw new TsqlException(102, "Incorrect syntax: CASE without END.");
		}

		/// <summary>Splits t[a..b) at the commas of its own level.</summary>
		public static List<int[]> Split(List<Token> t, int a, int b)
		{
			List<int[]> parts = new List<int[]>();
			int start = a;
			for (int i = a; i < b; i++)
			{
				if (t[i].Kind == TokenKind.LParen) i = Match(t, i);
				else if (t[i].Kind == TokenKind.Comma)
				{
					parts.Add(new int[] { start, i });
					start = i + 1;
				}
			}
			if (b > start) parts.Add(new int[] { start, b });
			return parts;
		}
		#endregion

		#region Statements
		/// <summary>Parses a batch into statements.</summary>
		public static List<Statement> Parse(List<Token> t)
		{
			List<Statement> list = new List<Statement>();
			int i = 0;
			while (i < t.Count)
			{
				Statement s = ParseStatement(t, ref i);
				if (s != null) list.Add(s);
			}
			return list;
		}

		static Statement ParseStatement(List<Token> t, ref int i)
		{
			while (i < t.Count && t[i].Kind == TokenKind.Semicolon) i++;
			if (i >= t.Count) return null;
			Token first = t[i];
			string kind = first.Kind == TokenKind.Word ? first.Text.ToUpperInvariant() : "SQL";
			Statement s = new Statement { Kind = kind };
			if (kind == "BEGIN" && i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")))
			{
				s.Kind = "BEGINTRAN";
				i += 2;
				SkipName(t, ref i);
				return s;
			}
			if ((kind == "COMMIT" || kind == "ROLLBACK"))
			{
				i++;
				if (i < t.Count && (t[i].Is("TRAN") || t[i].Is("TRANSACTION") || t[i].Is("WORK"))) i++;
				SkipName(t, ref i);
				return s;
			}
			if (kind == "BEGIN")
			{
				s.Kind = "BLOCK";
				s.Body = new List<Statement>();
				i++;
				while (true)
				{
					while (i < t.Count && t[i].Kind == TokenKind.Semicolon) i++;
					if (i >= t.Count) throw new TsqlException(102, "Incorrect syntax: BEGIN without END.");
					if (t[i].Is("END")) { i++; break; }
					s.Body.Add(ParseStatement(t, ref i));
				}
				return s;
			}
			if (kind == "IF" || kind == "WHILE")
			{
				i++;
				s.Tokens = Collect(t, ref i, "IF");
				s.Body = new List<Statement> { ParseStatement(t, ref i) };
				while (i < t.Count && t[i].Kind == TokenKind.Semicolon) i++;
				if (kind == "IF" && i < t.Count && t[i].Is("ELSE"))
				{
					i++;
					s.Else = ParseStatement(t, ref i);
				}
				return s;
			}
			if ((kind == "CREATE" || kind == "ALTER") && i + 1 < t.Count && (t[i + 1].Is("PROC") || t[i + 1].Is("PROCEDURE")))
			{
				s.Kind = "CREATEPROC";
				s.Tokens = t.GetRange(i, t.Count - i);
				i = t.Count;
				return s;
			}
			if (kind == "ELSE" || kind == "END") throw new TsqlException(156, "Incorrect syntax near the keyword '" + kind + "'.");
			s.Tokens = Collect(t, ref i, kind);
			if (!s_StatementWords.Contains(kind) && kind != "WITH") s.Kind = "SQL";
			return s;
		}

		static void SkipName(List<Token> t, ref int i)
		{
			if (i < t.Count && (t[i].Kind == TokenKind.Variable || (t[i].Kind == TokenKind.Word && !s_StatementWords.Contains(t[i].Text)) || t[i].Kind == TokenKind.Quoted)) i++;
		}

		/// <summary>Collects the tokens of one simple statement (or an IF condition), starting at i.</summary>
		static List<Token> Collect(List<Token> t, ref int i, string kind)
		{
			List<Token> r = new List<Token>();
			int caseDepth = 0;
			bool setSeen = false, selectSeen = false, asSeen = false;
			bool firstToken = kind != "IF";
			while (i < t.Count)
			{
				Token k = t[i];
				if (k.Kind == TokenKind.Semicolon) { if (kind != "IF") i++; break; }
				if (k.Kind == TokenKind.LParen)
				{
					int j = Match(t, i);
					r.AddRange(t.GetRange(i, j - i + 1));
					i = j + 1;
					firstToken = false;
					continue;
				}
				if (k.Kind == TokenKind.Word && !firstToken)
				{
					string w = k.Text.ToUpperInvariant();
					if (w == "CASE") caseDepth++;
					else if (w == "END" && caseDepth > 0) { caseDepth--; r.Add(k); i++; continue; }
					else if (w == "ELSE" && caseDepth > 0) { r.Add(k); i++; continue; }
					else if (w == "AS") asSeen = true;
					else if (w == "VALUES") selectSeen = true;
					if (s_StatementWords.Contains(w))
					{
						Token prev = r.Count > 0 ? r[r.Count - 1] : null;
						bool go = false;
						if (w == "SELECT" && prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) go = true;
						else if (kind == "INSERT" && !selectSeen && (w == "SELECT" || w == "EXEC" || w == "EXECUTE")) { go = true; selectSeen = true; }
						else if (kind == "UPDATE" && !setSeen && w == "SET") { go = true; setSeen = true; }
						else if (kind == "CREATE" && asSeen && !selectSeen && w == "SELECT") { go = true; selectSeen = true; }
						else if ((kind == "GRANT" || kind == "DENY" || kind == "REVOKE") && r.Count == 1) go = true;
						else if (kind == "SET" && prev != null && prev.Is("TRANSACTION")) go = true;
						else if (kind == "DELETE" && prev != null && prev.Is("ON")) go = true;
						if (!go) break;
					}
				}
				firstToken = false;
				r.Add(k);
				i++;
			}
			return r;
		}
		#endregion

		#region Translation
		readonly Session m_Session;
		Translation m_Result;
		string m_Limit;
		bool m_HintsTaken;

		public Translator(Session session)
		{
			m_Session = session;
		}

		/// <summary>Translates a statement, an expression or a search condition to SQLite.</summary>
		public Translation Translate(List<Token> t, int a, int b)
		{
			m_Result = new Translation();
			m_HintsTaken = false;
			m_Result.Sql = Level(t, a, b);
			return m_Result;
		}

		public Translation Translate(List<Token> t)
		{
			return Translate(t, 0, t.Count);
		}

		string Level(List<Token> t, int a, int b)
		{
			StringBuilder sb = new StringBuilder();
			string outerLimit = m_Limit;
			m_Limit = null;
			int i = a;
			while (i < b)
			{
				if (t[i].Is("SELECT"))
				{
					i = Select(t, i, b, sb);
					continue;
				}
				int j = i;
				while (j < b && !t[j].Is("SELECT"))
				{
					if (t[j].Kind == TokenKind.LParen) j = Match(t, j);
					j++;
				}
				sb.Append(Expr(t, i, j)).Append(' ');
				i = j;
			}
			if (m_Limit != null) sb.Append(" LIMIT ").Append(m_Limit);
			m_Limit = outerLimit;
			return sb.ToString().Trim();
		}

		int Select(List<Token> t, int i, int b, StringBuilder sb)
		{
			bool outer = !m_HintsTaken;
			m_HintsTaken = true;
			sb.Append("SELECT ");
			i++;
			if (i < b && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) sb.Append(t[i++].Text.ToUpperInvariant()).Append(' ');
			if (i < b && t[i].Is("TOP"))
			{
				i++;
				if (t[i].Kind == TokenKind.LParen)
				{
					int j = Match(t, i);
					m_Limit = "(" + Level(t, i + 1, j) + ")";
					i = j + 1;
				}
				else m_Limit = Expr(t, i, ++i);
				if (i < b && t[i].Is("PERCENT")) throw new TsqlException(50000, "TOP PERCENT is not supported by the stand-in.");
			}
			int end = i;
			while (end < b && !(t[end].Kind == TokenKind.Word && s_ListEnd.Contains(t[end].Text)))
			{
				if (t[end].Kind == TokenKind.LParen) end = Match(t, end);
				end++;
			}
			List<int[]> items = Split(t, i, end);
			if (outer) m_Result.Hints = new List<string>();
			for (int k = 0; k < items.Count; k++)
			{
				int x = items[k][0], y = items[k][1];
				if (k > 0) sb.Append(", ");
				if (y - x >= 3 && t[x].Kind == TokenKind.Variable && t[x + 1].IsOp("=") && outer)
				{
					if (m_Result.Assignments == null) m_Result.Assignments = new List<string>();
					m_Result.Assignments.Add(t[x].Text.ToLowerInvariant());
					x += 2;
					sb.Append(Expr(t, x, y));
				}
				else if (y - x >= 3 && (t[x].IsName || t[x].Kind == TokenKind.String) && t[x + 1].IsOp("="))
				{
					sb.Append(Expr(t, x + 2, y)).Append(" AS ").Append(Quote(t[x].Text));
					x += 2;
				}
				else if (IsColumn(t, x, y)) sb.Append(Expr(t, x, y)).Append(" AS ").Append(Quote(t[y - 1].Text));
				else if (HasAlias(t, x, y) || t[y - 1].IsOp("*")) sb.Append(Expr(t, x, y));
				else sb.Append(Expr(t, x, y)).Append(" AS \"\"");
				if (outer) m_Result.Hints.Add(Hint(t, x, y));
			}
			sb.Append(' ');
			return end;
		}

		/// <summary>True for a select item that is a bare column (a.b.c): SQL Server names it as written, SQLite as declared.</summary>
		static bool IsColumn(List<Token> t, int x, int y)
		{
			if ((y - x) % 2 == 0) return false;
			for (int i = x; i < y; i++)
				if ((i - x) % 2 == 0 ? !t[i].IsName : t[i].Kind != TokenKind.Dot) return false;
			return true;
		}

		/// <summary>True for a select item ending in an alias (expr AS a, expr a); SQL Server leaves the others unnamed.</summary>
		static bool HasAlias(List<Token> t, int x, int y)
		{
			if (y - x < 2 || !(t[y - 1].IsName || t[y - 1].Kind == TokenKind.String)) return false;
			Token k = t[y - 2];
			return k.Is("AS") || k.Is("END") || k.Is("NULL") || k.IsName || k.Kind == TokenKind.RParen || k.Kind == TokenKind.String
				|| k.Kind == TokenKind.Number || k.Kind == TokenKind.Hex || k.Kind == TokenKind.Variable;
		}

		/// <summary>The T-SQL type of a select item when its form says it (a cast, a date function, a variable).</summary>
		string Hint(List<Token> t, int x, int y)
		{
			for (int i = x; i < y; i++)
				if (t[i].IsOp("*")) return "*";
			if (y - x == 1 && t[x].Kind == TokenKind.Variable)
			{
				string name = t[x].Text.ToLowerInvariant();
				if (name == "@@identity") return "numeric(38,0)";
				return name.StartsWith("@@") ? "int" : m_Session.VariableType(name);
			}
			if (t[x].Is("CASE") && t[y - 1].Is("END"))
			{
				// a CASE has its branches' type: text when the first branch (THEN/ELSE) that says a type is text or holds a string
				for (int i = x + 1, depth = 0; i < y - 1; i++)
				{
					if (t[i].Kind == TokenKind.LParen) { i = Match(t, i); continue; }
					if (t[i].Is("CASE")) depth++;
					else if (t[i].Is("END")) depth--;
					if (depth > 0 || !(t[i].Is("THEN") || t[i].Is("ELSE"))) continue;
					int j = i + 1;
					for (int d = 0; j < y - 1 && (d > 0 || !(t[j].Is("WHEN") || t[j].Is("ELSE"))); j++)
						if (t[j].Kind == TokenKind.LParen) j = Match(t, j);
						else if (t[j].Is("CASE")) d++;
						else if (t[j].Is("END")) d--;
					string hint = Hint(t, i + 1, j);
					bool text = hint != null && hint.Contains("char");
					for (int k = i + 1; k < j; k++) text |= t[k].Kind == TokenKind.String;
					if (text) return "nvarchar(4000)";
					if (hint != null) return hint;
				}
				return null;
			}
			if (t[x].Kind != TokenKind.Word || x + 1 >= y || t[x + 1].Kind != TokenKind.LParen || Match(t, x + 1) + 1 < y)
			{
				// expr AS alias / expr alias
				if (y - x >= 3 && t[y - 2].Is("AS")) return Hint(t, x, y - 2);
				if (y - x >= 2 && t[y - 1].IsName && t[y - 2].Kind == TokenKind.RParen) return Hint(t, x, y - 1);
				return null;
			}
			switch (t[x].Text.ToLowerInvariant())
			{
				case "getdate": case "getutcdate": case "dateadd": return "datetime";
				case "count": case "datediff": case "datepart": case "len": case "year": case "month": case "day": case "charindex": return "int";
				case "newid": return "uniqueidentifier";
				case "scope_identity": return "numeric(38,0)";
				case "cast":
					int close = Match(t, x + 1);
					for (int i = x + 2; i < close; i++)
					{
						if (t[i].Kind == TokenKind.LParen) i = Match(t, i);
						else if (t[i].Is("AS")) return TypeName(t, i + 1, close);
					}
					return null;
				case "convert":
					List<int[]> args = Split(t, x + 2, Match(t, x + 1));
					return TypeName(t, args[0][0], args[0][1]);
			}
			return null;
		}

		/// <summary>A T-SQL type name as text, e.g. nvarchar(50), decimal(18,2), nvarchar(max).</summary>
		public static string TypeName(List<Token> t, int a, int b)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = a; i < b; i++)
			{
				if (t[i].Kind == TokenKind.Dot) { sb.Length = 0; continue; }
				sb.Append(t[i].Text.ToLowerInvariant());
			}
			return sb.ToString();
		}

		public static string Quote(string name)
		{
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}

		public static string Literal(string s)
		{
			return "'" + s.Replace("'", "''") + "'";
		}

		class Item
		{
			public string Sql;
			public int Kind; // 0 other, 1 operand, 2 arithmetic operator
			public bool IsString;
			public string Value;
		}

		/// <summary>Translates a run of tokens with no SELECT of its own level.</summary>
		string Expr(List<Token> t, int a, int b)
		{
			List<Item> items = new List<Item>();
			for (int i = a; i < b; i++)
			{
				Token k = t[i];
				switch (k.Kind)
				{
					case TokenKind.LParen:
						int j = Match(t, i);
						bool hint = j > i + 1 && t[i + 1].Kind == TokenKind.Word && s_TableHints.Contains(t[i + 1].Text);
						if (hint)
						{
							// A table hint such as WITH (NOLOCK) is dropped together with its
							// WITH, so it has no effect on locking. SQL Server applies such hints.
							if (items.Count > 0 && items[items.Count - 1].Sql == "WITH") items.RemoveAt(items.Count - 1);
						}
						else items.Add(new Item { Kind = 1, Sql = "(" + Level(t, i + 1, j) + ")" });
						i = j;
						break;
					case TokenKind.String:
						items.Add(new Item { Kind = 1, Sql = Literal(k.Text), IsString = true, Value = k.Text });
						break;
					case TokenKind.Number:
						items.Add(new Item { Kind = 1, Sql = k.Text });
						break;
					case TokenKind.Hex:
						items.Add(new Item { Kind = 1, Sql = "X'" + (k.Text.Length % 2 == 1 ? "0" : string.Empty) + k.Text + "'" });
						break;
					case TokenKind.Variable:
						items.Add(new Item { Kind = 1, Sql = Variable(k.Text) });
						break;
					case TokenKind.Operator:
						if (k.Text == "+" || k.Text == "-" || k.Text == "*" || k.Text == "/" || k.Text == "%") items.Add(new Item { Kind = 2, Sql = k.Text });
						else items.Add(new Item { Sql = k.Text == "!<" ? ">=" : k.Text == "!>" ? "<=" : k.Text });
						break;
					case TokenKind.Comma:
						items.Add(new Item { Sql = "," });
						break;
					case TokenKind.Semicolon:
						break;
					case TokenKind.Dot:
						items.Add(new Item { Sql = "." });
						break;
					default:
						i = Name(t, i, b, items);
						break;
				}
			}
			for (int i = 0; i < items.Count; i++)
			{
				if (!items[i].IsString) continue;
				bool compared = (i > 0 && IsComparison(items[i - 1].Sql)) || (i + 1 < items.Count && IsComparison(items[i + 1].Sql))
					|| (i > 0 && items[i - 1].Sql == "BETWEEN") || (i > 2 && items[i - 1].Sql == "AND" && items[i - 3].Sql == "BETWEEN");
				DateTime d;
				if (compared && Functions.TryParseDate(items[i].Value, out d)) items[i].Sql = Literal(Functions.FormatDate(d));
			}
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < items.Count; )
			{
				bool termStart = items[i].Kind == 1 || (items[i].Kind == 2 && (items[i].Sql == "-" || items[i].Sql == "+") && (i == 0 || items[i - 1].Kind != 1));
				if (termStart)
				{
					string acc;
					int p = Term(items, i, out acc);
					if (p > i)
					{
						while (p < items.Count && items[p].Kind == 2 && (items[p].Sql == "+" || items[p].Sql == "-"))
						{
							string next;
							int q = Term(items, p + 1, out next);
							if (q <= p + 1) break;
							acc = items[p].Sql == "+" ? "tsql_add(" + acc + ", " + next + ")" : "(" + acc + " - " + next + ")";
							p = q;
						}
						sb.Append(acc).Append(' ');
						i = p;
						continue;
					}
				}
				sb.Append(items[i].Sql).Append(' ');
				i++;
			}
			return sb.ToString().Replace(" . ", ".").Trim();
		}

		static bool IsComparison(string op)
		{
			return op == "=" || op == "<" || op == ">" || op == "<=" || op == ">=" || op == "<>" || op == "!=";
		}

		static int Term(List<Item> items, int p, out string sql)
		{
			StringBuilder sb = new StringBuilder();
			sql = null;
			while (true)
			{
				while (p < items.Count && items[p].Kind == 2 && (items[p].Sql == "-" || items[p].Sql == "+")) sb.Append(items[p++].Sql);
				if (p >= items.Count || items[p].Kind != 1) return -1;
				sb.Append(items[p++].Sql);
				if (p + 1 < items.Count && items[p].Kind == 2 && (items[p].Sql == "*" || items[p].Sql == "/" || items[p].Sql == "%"))
				{
					sb.Append(' ').Append(items[p++].Sql).Append(' ');
					continue;
				}
				sql = sb.ToString();
				return p;
			}
		}

		string Variable(string name)
		{
			string v = name.ToLowerInvariant();
			switch (v)
			{
				case "@@rowcount": v = "@__rowcount"; break;
				case "@@identity": v = "@__identity"; break;
				case "@@trancount": v = "@__trancount"; break;
				case "@@error": v = "@__error"; break;
				case "@@spid": return m_Session.Spid.ToString();
				// @@VERSION gives a fixed text here and @@SERVERNAME a fixed name, not the
				// server's real version string and name.
				case "@@version": return "'SQL Server stand-in (SQLite)'";
				case "@@servername": return "'127.0.0.1'";
				default:
					// Any other @@ function, for example @@FETCH_STATUS, raises error 50000 here,
					// while SQL Server supports it.
					if (v.StartsWith("@@")) throw new TsqlException(50000, name + " is not supported by the stand-in.");
					break;
			}
			if (!m_Result.Variables.Contains(v)) m_Result.Variables.Add(v);
			return v;
		}

		/// <summary>A word, a bracketed name, a dotted name or a function call starting at t[i]; returns the last index used.</summary>
		int Name(List<Token> t, int i, int b, List<Item> items)
		{
			Token k = t[i];
			if (k.Kind == TokenKind.Word && k.Is("CASE"))
			{
				int end = MatchEnd(t, i, b);
				items.Add(new Item { Kind = 1, Sql = "CASE " + Level(t, i + 1, end) + " END" });
				return end;
			}
			if (k.Kind == TokenKind.Word && IsKeyword(k.Text) && !(k.Is("LEFT") || k.Is("RIGHT")) || (k.Kind == TokenKind.Word && (k.Is("LEFT") || k.Is("RIGHT")) && !(i + 1 < b && t[i + 1].Kind == TokenKind.LParen)))
			{
				string w = k.Text.ToUpperInvariant();
				if (w == "NULL") items.Add(new Item { Kind = 1, Sql = w });
				else items.Add(new Item { Sql = w });
				return i;
			}
			if (k.Is("CURRENT_TIMESTAMP"))
			{
				items.Add(new Item { Kind = 1, Sql = Functions.Now });
				return i;
			}
			List<string> parts = new List<string> { k.Text };
			int p = i;
			while (p + 1 < b && t[p + 1].Kind == TokenKind.Dot)
			{
				if (p + 2 < b && (t[p + 2].Kind == TokenKind.Word || t[p + 2].Kind == TokenKind.Quoted)) { parts.Add(t[p + 2].Text); p += 2; }
				else if (p + 2 < b && t[p + 2].IsOp("*")) { parts.Add("*"); p += 2; }
				else if (p + 2 < b && t[p + 2].Kind == TokenKind.Dot) { parts.Add(string.Empty); p += 1; }
				else break;
			}
			for (int s = parts.Count - 2; s >= 0; s--)
			{
				if (parts[s] == string.Empty || parts[s].Equals("dbo", StringComparison.OrdinalIgnoreCase))
				{
					parts.RemoveRange(0, s + 1);
					break;
				}
			}
			if (parts.Count == 3 && m_Session.IsDatabase(parts[0])) parts.RemoveAt(0);
			bool hint = p + 2 < b && t[p + 2].Kind == TokenKind.Word && s_TableHints.Contains(t[p + 2].Text);
			if (p + 1 < b && t[p + 1].Kind == TokenKind.LParen && k.Kind == TokenKind.Word && !hint)
			{
				int close = Match(t, p + 1);
				items.Add(new Item { Kind = 1, Sql = Function(parts[parts.Count - 1], t, p + 2, close) });
				return close;
			}
			StringBuilder sb = new StringBuilder();
			foreach (string part in parts)
			{
				if (sb.Length > 0) sb.Append('.');
				sb.Append(part == "*" ? "*" : Quote(part));
			}
			items.Add(new Item { Kind = 1, Sql = sb.ToString() });
			return p;
		}

		string Function(string name, List<Token> t, int a, int b)
		{
			List<int[]> args = Split(t, a, b);
			string lower = name.ToLowerInvariant();
			Func<int, string> arg = n => {
				if (n >= args.Count) throw new TsqlException(174, "The " + name + " function requires more arguments.");
				return Level(t, args[n][0], args[n][1]);
			};
			switch (lower)
			{
				case "getdate": case "sysdatetime": return Functions.Now;
				case "getutcdate": case "sysutcdatetime": return "strftime('%Y-%m-%d %H:%M:%f','now')";
				case "isnull": return "ifnull(" + arg(0) + ", " + arg(1) + ")";
				case "len": return "length(rtrim(" + arg(0) + "))";
				case "datalength": return "length(CAST(" + arg(0) + " AS BLOB))";
				case "substring": return "substr(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")";
				case "left": return "substr(" + arg(0) + ", 1, " + arg(1) + ")";
				case "right": return "tsql_right(" + arg(0) + ", " + arg(1) + ")";
				case "charindex":
					if (args.Count > 2) return "tsql_charindex(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")";
					return "instr(" + arg(1) + ", " + arg(0) + ")";
				case "dateadd": case "datediff": case "datepart":
					return "tsql_" + lower + "('" + TypeName(t, args[0][0], args[0][1]) + "', " + arg(1) + (lower == "datepart" ? string.Empty : ", " + arg(2)) + ")";
				case "year": case "month": case "day":
					return "tsql_datepart('" + lower + "', " + arg(0) + ")";
				case "cast":
					for (int i = a; i < b; i++)
					{
						if (t[i].Kind == TokenKind.LParen) i = Match(t, i);
						else if (t[i].Is("AS")) return "tsql_cast(" + Level(t, a, i) + ", '" + TypeName(t, i + 1, b) + "', NULL)";
					}
					throw new TsqlException(102, "Incorrect syntax near 'CAST'.");
				case "convert":
					return "tsql_cast(" + arg(1) + ", '" + TypeName(t, args[0][0], args[0][1]) + "', " + (args.Count > 2 ? arg(2) : "NULL") + ")";
				case "newid": return "tsql_newid()";
				case "scope_identity": return Variable("@@identity");
				case "ident_current": return "(SELECT seq FROM sqlite_sequence WHERE name = " + arg(0) + ")";
				case "object_id":
					// object_id accepts only a single string literal here and drops any schema or
					// database prefix from it. It yields 1 when a table, view or procedure of that
					// name exists and NULL otherwise, not the object's id as in SQL Server, so
					// only tests against NULL behave alike.
					string obj = args.Count > 0 && args[0][1] - args[0][0] == 1 && t[args[0][0]].Kind == TokenKind.String ? t[args[0][0]].Text : null;
					if (obj == null) throw new TsqlException(50000, "object_id takes a literal name in the stand-in.");
					string[] objParts = obj.Split('.');
					string objName = objParts[objParts.Length - 1].Trim('[', ']');
					if (objName.StartsWith("#")) return "(SELECT 1 FROM sqlite_temp_master WHERE type = 'table' AND name = " + Literal(objName) + ")";
					return "(SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = " + Literal(objName) + " COLLATE NOCASE UNION ALL SELECT 1 FROM __procedures WHERE name = " + Literal(objName) + " LIMIT 1)";
				case "db_name": return Literal(m_Session.Database);
			}
			StringBuilder sb = new StringBuilder(lower == "ceiling" ? "ceil" : lower);
			sb.Append('(');
			sb.Append(Level(t, a, b));
			sb.Append(')');
			return sb.ToString();
		}
		#endregion
	}

	/// <summary>An error with a SQL Server error number.</summary>
	internal class TsqlException : Exception
	{
		public int Number;
		public byte Class;

		public TsqlException(int number, string message) : base(message)
		{
			Number = number;
			// Duplicate-key errors 2627 and 2601 get severity 14, as in SQL Server. Every other
			// number gets 16 here, though SQL Server gives each error its own level, for instance
			// 15 to the syntax errors 102 and 156.
			Class = (byte)(number == 2627 || number == 2601 ? 14 : 16);
		}
	}
}
