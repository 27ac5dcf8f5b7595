// A stand-in for SQL Server, for this project's development and tests only: one client connection's
// session. It runs T-SQL batches, procedures and bulk loads against the database's SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServer
{
	internal class Variable
	{
		public string Type;
		public object Value;
	}

	internal class Parameter
	{
		public string Name;
		public Column Type;
		public object Value;
		public bool Output;
	}

	internal class ResultSet
	{
		public List<Column> Columns = new List<Column>();
		public List<object[]> Rows = new List<object[]>();
	}

	internal class Procedure
	{
		public string Name;
		public List<Parameter> Parameters = new List<Parameter>();
		public List<List<Token>> Defaults = new List<List<Token>>();
		public List<Statement> Body;
	}

	internal class Session
	{
		const int c_Done = 0xFD, c_DoneProc = 0xFE, c_DoneInProc = 0xFF;
		const int c_More = 0x01, c_Error = 0x02, c_Count = 0x10;
		static readonly Dictionary<string, Procedure> s_Procedures = new Dictionary<string, Procedure>();
		static long s_TransactionId;

		readonly string m_DataFolder;
		readonly TdsWriter m_Out;
		string m_LoginDatabase;
		SqliteConnection m_Db;
		Dictionary<string, Variable> m_Vars = new Dictionary<string, Variable>();
		int m_ProcDepth;
		bool m_Returned;
		object m_ReturnValue;
		bool m_NoCount, m_FmtOnly, m_Browse;
		int m_TranCount;
		long m_TranId;
		object m_Identity;
		long m_RowCount;
		string m_BulkTable;
		volatile SqliteCommand m_Running;

		public string Database;
		public int Spid;

		public Session(string dataFolder, TdsWriter output)
		{
			m_DataFolder = dataFolder;
			m_Out = output;
		}

		#region Databases
		/// <summary>The SQLite file of a database: &lt;data folder&gt;/&lt;name in lower case&gt;.db</summary>
		public string FileOf(string database)
		{
			return Path.Combine(m_DataFolder, database.ToLowerInvariant() + ".db");
		}

		public bool IsDatabase(string name)
		{
			return File.Exists(FileOf(name));
		}

		/// <summary>Opens a database, creating its file when absent.</summary>
		public void Use(string database)
		{
			if (string.IsNullOrEmpty(database)) database = "master";
			if (m_LoginDatabase == null) m_LoginDatabase = database;
			if (m_Db != null) m_Db.Dispose();
			// SQL Server answers a login or USE naming an unknown database with an error. Here any
			// name opens, because SQLite creates the file when it is absent. Names differ only in
			// case map to the same file, so they reach the same database.
			m_Db = new SqliteConnection("Data Source=" + FileOf(database) + ";Version=3;Default Timeout=30");
			m_Db.Open();
			Exec(
				"CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT); " +
				"CREATE TABLE IF NOT EXISTS __identity (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, PRIMARY KEY (tbl, col))");
			Database = database;
			m_TranCount = 0;
		}

		/// <summary>The reset a pooled connection asks for: the login database again, no temp tables, variables or open transaction.</summary>
		public void Reset()
		{
			m_Vars = new Dictionary<string, Variable>();
			m_NoCount = m_FmtOnly = m_Browse = false;
			m_Identity = null;
			Use(m_LoginDatabase);
		}

		public void Close()
		{
			if (m_Db != null) m_Db.Dispose();
		}

		/// <summary>Cancels the running command (from another connection's KILL): its next row is not read.</summary>
		public void Cancel()
		{
			SqliteCommand running = m_Running;
			if (running != null) running.Cancel();
		}

		int Exec(string sql)
		{
			using (SqliteCommand cmd = new SqliteCommand(sql, m_Db))
				return cmd.ExecuteNonQuery();
		}

		object Scalar(string sql, params object[] args)
		{
			using (SqliteCommand cmd = new SqliteCommand(sql, m_Db))
			{
				for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@a" + i, args[i] ?? DBNull.Value);
				object v = cmd.ExecuteScalar();
				return v is DBNull ? null : v;
			}
		}

		string IdentityColumn(string table, out string type)
		{
			type = null;
			using (SqliteCommand cmd = new SqliteCommand("SELECT col, type FROM __identity WHERE tbl = @t", m_Db))
			{
				cmd.Parameters.AddWithValue("@t", table);
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					if (!r.Read()) return null;
					type = r.GetString(1);
					return r.GetString(0);
				}
			}
		}

		/// <summary>The columns of a table: name and declared type.</summary>
		List<string[]> ColumnsOf(string table)
		{
			List<string[]> cols = new List<string[]>();
			using (SqliteCommand cmd = new SqliteCommand("PRAGMA table_info(" + Translator.Quote(table) + ")", m_Db))
			using (SqliteDataReader r = cmd.ExecuteReader())
				while (r.Read()) cols.Add(new string[] { r.GetString(1), r.GetString(2) });
			if (cols.Count == 0) throw new TsqlException(208, "Invalid object name '" + table + "'.");
			return cols;
		}
		#endregion

		#region Batches
		/// <summary>Runs a SQL batch and writes its results, ending with DONE.</summary>
		public void Batch(string sql)
		{
			bool failed = false;
			try
			{
				Run(Translator.Parse(Translator.Tokenize(sql)));
			}
			catch (Exception ex)
			{
				Error(ex);
				failed = true;
			}
			m_Returned = false;
			m_Out.Done(c_Done, failed ? c_Error : 0, 0, 0);
		}

		/// <summary>Writes an error as an ERROR token carrying the SQL Server error number.</summary>
		public void Error(Exception ex)
		{
			// SQL Server reports each failure under its own error number. Here every failure not
			// mapped below is sent as 50000, so client code that branches on specific numbers sees
			// only the few mapped ones.
			int number = 50000;
			string message = ex.Message;
			TsqlException tex = ex as TsqlException;
			if (tex == null && ex.InnerException is TsqlException) tex = (TsqlException)ex.InnerException;
			if (tex != null)
			{
				number = tex.Number;
				message = tex.Message;
			}
			else if (ex is SqliteException)
			{
				string m = ex.Message;
				int at = m.IndexOf(':');
				string what = at >= 0 ? m.Substring(at + 1).Trim() : string.Empty;
				if (m.Contains("UNIQUE constraint failed"))
				{
					number = 2627;
					// SQL Server's message names the violated PRIMARY KEY or UNIQUE KEY constraint
					// and the duplicate key values. This text always says UNIQUE KEY, gives no
					// constraint name, and lists the column names from SQLite's message in place
					// of the values.
					message = "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo." + what.Split('.')[0] + "'. The duplicate key is on (" + what + ").";
				}
				else if (m.Contains("no such table"))
				{
					number = 208;
					message = "Invalid object name '" + what + "'.";
				}
				else if (m.Contains("no such column"))
				{
					number = 207;
					message = "Invalid column name '" + what + "'.";
				}
				else if (m.Contains("NOT NULL constraint failed"))
				{
					number = 515;
					message = "Cannot insert the value NULL into column '" + what + "'; column does not allow nulls.";
				}
				else
				{
					string[] lines = m.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					message = lines[lines.Length - 1];
					if (message.Contains("syntax error")) number = 102;
				}
			}
			else if (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException) message = ex.Message;
			else message = ex.GetType().Name + ": " + ex.Message;
			if (message.StartsWith("Conversion failed")) number = 245;
			Console.Error.WriteLine("[" + Database + "] error " + number + ": " + message);
			// RAISERROR with severity 11 or higher also passes through here. It is sent with
			// severity 16, whereas SQL Server keeps the severity the statement gave.
			m_Out.Error(number, (byte)(number == 2627 ? 14 : 16), message, null, 1);
		}

		void Done(int status, int command, long count)
		{
			if (m_NoCount) status &= ~c_Count;
			m_Out.Done(m_ProcDepth > 0 ? c_DoneInProc : c_Done, status | c_More, command, count);
		}

		void Run(List<Statement> list)
		{
			foreach (Statement s in list)
			{
				Run(s);
				if (m_Returned) return;
			}
		}

		void Run(Statement s)
		{
			List<Token> t = s.Tokens;
			switch (s.Kind)
			{
				case "BLOCK": Run(s.Body); return;
				case "IF":
					if (Condition(t)) Run(s.Body[0]);
					else if (s.Else != null) Run(s.Else);
					return;
				case "WHILE":
					for (int guard = 0; Condition(t); guard++)
					{
						// SQL Server puts no limit on WHILE iterations. Here a loop stops with
						// error 50000 after about a million passes.
						if (guard > 1000000) throw new TsqlException(50000, "WHILE ran a million times.");
						Run(s.Body[0]);
						if (m_Returned) return;
					}
					return;
				case "BEGINTRAN": BeginTransaction(); return;
				case "COMMIT": CommitTransaction(); return;
				case "ROLLBACK": RollbackTransaction(); return;
				case "DECLARE": Declare(t); return;
				case "SET": Set(t); return;
				case "RETURN":
					m_ReturnValue = t.Count > 1 ? Evaluate(t, 1, t.Count) : null;
					m_Returned = true;
					return;
				case "EXEC": case "EXECUTE": Execute(t); return;
				// SQL Server sends PRINT text to the client as an informational message, and
				// GRANT, DENY and REVOKE change permissions. Here all four do nothing and send
				// nothing.
				case "PRINT": case "GRANT": case "DENY": case "REVOKE": return;
				case "KILL": Connection.Kill(int.Parse(t[1].Text)); return;
				case "RAISERROR":
					List<int[]> args = Translator.Split(t, 2, Translator.Match(t, 1));
					object message = Evaluate(t, args[0][0], args[0][1]);
					int severity = args.Count > 1 ? Convert.ToInt32(Evaluate(t, args[1][0], args[1][1])) : 16;
					// SQL Server sends an informational message for severity 10 or lower. Here
					// such a RAISERROR is dropped without any message.
					if (severity > 10) throw new TsqlException(50000, Convert.ToString(message, CultureInfo.InvariantCulture));
					return;
				case "USE":
					Use(t[1].Text);
					m_Out.EnvChange(1, Database, Database);
					return;
				case "CREATEPROC": CreateProcedure(t); return;
				case "CREATE": Create(t); return;
				case "DROP": Drop(t); return;
				case "ALTER": Alter(t); return;
				case "TRUNCATE":
					string table = Name(t, 2);
					if (m_FmtOnly) return;
					Exec("DELETE FROM " + Translator.Quote(table));
					if (Scalar("SELECT 1 FROM sqlite_master WHERE name = 'sqlite_sequence'") != null)
						Exec("DELETE FROM sqlite_sequence WHERE name = " + Translator.Literal(table));
					Done(0, 0, 0);
					return;
				default: Statement(t); return;
			}
		}

		bool Condition(List<Token> t)
		{
			Translation tr = new Translator(this).Translate(t);
			object v = Scalar(tr, "SELECT CASE WHEN " + tr.Sql + " THEN 1 ELSE 0 END");
			return Convert.ToInt64(v) == 1;
		}

		object Evaluate(List<Token> t, int a, int b)
		{
			Translation tr = new Translator(this).Translate(t, a, b);
			return Scalar(tr, "SELECT " + tr.Sql);
		}

		object Scalar(Translation tr, string sql)
		{
			using (SqliteCommand cmd = Command(tr, sql))
			{
				object v = cmd.ExecuteScalar();
				return Functions.ToSqlite(v);
			}
		}

		SqliteCommand Command(Translation tr, string sql)
		{
			SqliteCommand cmd = new SqliteCommand(sql, m_Db);
			m_Running = cmd;
			foreach (string name in tr.Variables)
			{
				object value;
				switch (name)
				{
					case "@__rowcount": value = m_RowCount; break;
					case "@__identity": value = m_Identity; break;
					case "@__trancount": value = (long)m_TranCount; break;
					// @@ERROR is always 0 here, whereas SQL Server gives the error number of the
					// previous statement.
					case "@__error": value = 0L; break;
					default:
						Variable v;
						if (!m_Vars.TryGetValue(name, out v)) throw new TsqlException(137, "Must declare the scalar variable \"" + name + "\".");
						value = v.Value;
						break;
				}
				cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
			}
			return cmd;
		}

		public string VariableType(string name)
		{
			Variable v;
			return m_Vars.TryGetValue(name, out v) ? v.Type : null;
		}

		void Assign(string name, object value)
		{
			Variable v;
			if (!m_Vars.TryGetValue(name, out v)) throw new TsqlException(137, "Must declare the scalar variable \"" + name + "\".");
			v.Value = Coerce(v.Type, value);
		}

		static object Coerce(string type, object value)
		{
			value = Functions.ToSqlite(value);
			if (value == null || type == null) return value;
			if (type.IndexOf('(') < 0 && (type == "varchar" || type == "nvarchar" || type == "char" || type == "nchar")) type += "(1)";
			return Functions.Cast(value, type, null);
		}

		void Declare(List<Token> t)
		{
			foreach (int[] part in Translator.Split(t, 1, t.Count))
			{
				int i = part[0], end = part[1];
				string name = t[i++].Text.ToLowerInvariant();
				if (t[i].Is("AS")) i++;
				if (t[i].Is("TABLE")) throw new TsqlException(50000, "Table variables are not supported by the stand-in.");
				int typeEnd = i;
				while (typeEnd < end && !t[typeEnd].IsOp("=")) typeEnd++;
				Variable v = new Variable { Type = Translator.TypeName(t, i, typeEnd) };
				m_Vars[name] = v;
				if (typeEnd < end) v.Value = Coerce(v.Type, Evaluate(t, typeEnd + 1, end));
			}
		}

		void Set(List<Token> t)
		{
			if (t.Count > 1 && t[1].Kind == TokenKind.Variable)
			{
				if (t.Count < 4 || !t[2].IsOp("=")) throw new TsqlException(102, "Incorrect syntax near '" + t[1].Text + "'.");
				Assign(t[1].Text.ToLowerInvariant(), Evaluate(t, 3, t.Count));
				m_RowCount = 1;
				return;
			}
			if (t.Count < 3) return;
			bool on = t[t.Count - 1].Is("ON");
			switch (t[1].Text.ToUpperInvariant())
			{
				case "NOCOUNT": m_NoCount = on; break;
				case "FMTONLY": m_FmtOnly = on; break;
				case "NO_BROWSETABLE": m_Browse = on; break;
			}
		}
		#endregion

		#region Statements
		/// <summary>The name at t[i] (dotted, bracketed, dbo. dropped); the index after it is left in i.</summary>
		static string Name(List<Token> t, int i)
		{
			return Name(t, ref i);
		}

		static string Name(List<Token> t, ref int i)
		{
			string name = t[i].Text;
			i++;
			while (i < t.Count && t[i].Kind == TokenKind.Dot)
			{
				i++;
				if (i < t.Count && t[i].Kind == TokenKind.Dot) i++;
				if (i < t.Count && (t[i].Kind == TokenKind.Word || t[i].Kind == TokenKind.Quoted)) name = t[i++].Text;
			}
			return name;
		}

		static int Find(List<Token> t, int from, int to, string word)
		{
			for (int i = from; i < to; i++)
			{
				if (t[i].Kind == TokenKind.LParen) i = Translator.Match(t, i);
				else if (t[i].Is(word)) return i;
			}
			return -1;
		}

		void Statement(List<Token> t)
		{
			if (t.Count == 0) return;
			string kind = t[0].Text.ToUpperInvariant();
			if (m_FmtOnly && kind != "SELECT") return;
			if (kind == "SELECT")
			{
				int from = Find(t, 1, t.Count, "FROM");
				int into = Find(t, 1, from < 0 ? t.Count : from, "INTO");
				if (into > 0)
				{
					SelectInto(t, into);
					return;
				}
			}
			if (kind == "INSERT")
			{
				if (t.Count > 1 && t[1].Is("BULK"))
				{
					m_BulkTable = Name(t, 2);
					Done(0, 0, 0);
					return;
				}
				t = Insert(t);
			}
			else if (kind == "UPDATE") t = Update(t);
			else if (kind == "DELETE") t = Delete(t);
			Translation tr = new Translator(this).Translate(t);
			using (SqliteCommand cmd = Command(tr, tr.Sql))
			using (SqliteDataReader r = cmd.ExecuteReader())
			{
				if (r.FieldCount == 0)
				{
					m_RowCount = Math.Max(r.RecordsAffected, 0);
					// SQL Server leaves @@IDENTITY and SCOPE_IDENTITY unchanged or NULL after an
					// insert into a table without an identity column. Here they take SQLite's
					// rowid of the last inserted row for any table.
					if (kind == "INSERT" && m_RowCount > 0) m_Identity = Scalar("SELECT last_insert_rowid()");
					Done(c_Count, kind == "INSERT" ? 0xC3 : kind == "DELETE" ? 0xC4 : 0xC5, m_RowCount);
					return;
				}
				ResultSet rs = Read(r, tr.Hints, !m_FmtOnly);
				m_RowCount = rs.Rows.Count;
				if (tr.Assignments != null)
				{
					if (rs.Rows.Count > 0)
					{
						object[] last = rs.Rows[rs.Rows.Count - 1];
						for (int i = 0; i < tr.Assignments.Count; i++) Assign(tr.Assignments[i], last[i]);
					}
					return;
				}
				Send(rs);
			}
		}

		void Send(ResultSet rs)
		{
			m_Out.ColumnMetadata(rs.Columns);
			if (m_Browse) m_Out.BrowseInfo(rs.Columns);
			foreach (object[] row in rs.Rows) m_Out.Row(rs.Columns, row);
			Done(c_Count, 0xC1, rs.Rows.Count);
		}

		/// <summary>Reads a result set, typing each column by its declared T-SQL type, the select item's form, or its values.</summary>
		ResultSet Read(SqliteDataReader r, List<string> hints, bool rows)
		{
			ResultSet rs = new ResultSet();
			int n = r.FieldCount;
			bool schema = m_Browse || m_FmtOnly;
			for (int i = 0; i < n; i++)
			{
				string decl = r.GetDataTypeName(i);
				Column c = decl == "INTEGER" ? null : Column.FromType(decl);
				if (c == null && decl != "INTEGER" && hints != null && hints.Count == n && hints[i] != null && hints[i] != "*") c = Column.FromType(hints[i]);
				if (decl == "INTEGER") schema = true;
				if (c == null) c = new Column();
				c.Name = r.GetName(i);
				rs.Columns.Add(c);
			}
			if (schema)
			{
				DataTable st = r.GetSchemaTable();
				for (int i = 0; i < n; i++)
				{
					DataRow row = st.Rows[i];
					Column c = rs.Columns[i];
					string table = row["BaseTableName"] as string, column = row["BaseColumnName"] as string;
					if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column)) { c.Expression = true; continue; }
					c.BaseTable = table;
					c.BaseColumn = column;
					c.Key = row["IsKey"] is bool && (bool)row["IsKey"];
					c.Nullable = !(row["AllowDBNull"] is bool) || (bool)row["AllowDBNull"];
					if (r.GetDataTypeName(i) == "INTEGER")
					{
						string type;
						string ident = IdentityColumn(table, out type);
						Column typed = Column.FromType(ident != null && ident.Equals(column, StringComparison.OrdinalIgnoreCase) ? type : "bigint");
						typed.Name = c.Name; typed.BaseTable = table; typed.BaseColumn = column; typed.Key = c.Key; typed.Nullable = c.Nullable;
						typed.Identity = ident != null;
						rs.Columns[i] = typed;
					}
				}
			}
			if (rows)
			{
				while (r.Read())
				{
					object[] values = new object[n];
					for (int i = 0; i < n; i++)
					{
						object v = r.GetValue(i);
						values[i] = v is DBNull ? null : v;
					}
					rs.Rows.Add(values);
				}
			}
			for (int i = 0; i < n; i++)
				if (rs.Columns[i].SqlType == null) Infer(rs, i);
			return rs;
		}

		static void Infer(ResultSet rs, int i)
		{
			bool anyLong = false, anyDouble = false, anyString = false, anyBlob = false, allDates = true, big = false;
			int longest = 0;
			foreach (object[] row in rs.Rows)
			{
				object v = row[i];
				if (v == null) continue;
				if (v is long) { anyLong = true; big |= (long)v > int.MaxValue || (long)v < int.MinValue; }
				else if (v is double) anyDouble = true;
				else if (v is byte[]) { anyBlob = true; longest = Math.Max(longest, ((byte[])v).Length); }
				else
				{
					string s = Convert.ToString(v, CultureInfo.InvariantCulture);
					anyString = true;
					allDates &= Functions.IsStoredDate(s);
					longest = Math.Max(longest, s.Length);
				}
			}
			string type;
			// SQL Server types an expression column from the expression itself. Here a column
			// whose type SQLite does not report is typed from the rows returned. The same query
			// can therefore report different types for different data; with no rows, or only
			// NULLs, such a column is reported as int.
			if (anyString) type = allDates && !anyLong && !anyDouble && !anyBlob ? "datetime" : longest <= 4000 ? "nvarchar(4000)" : "nvarchar(max)";
			else if (anyBlob) type = longest <= 8000 ? "varbinary(8000)" : "varbinary(max)";
			else if (anyDouble) type = "float";
			else type = big ? "bigint" : "int";
			Column c = Column.FromType(type);
			Column old = rs.Columns[i];
			c.Name = old.Name;
			c.Expression = old.Expression;
			rs.Columns[i] = c;
		}

		/// <summary>INSERT gets INTO, the column list without the identity column when it has none, and datetime literals in VALUES in the stored form.</summary>
		List<Token> Insert(List<Token> t)
		{
			List<Token> r = new List<Token>(t);
			int i = 1;
			if (!r[i].Is("INTO")) r.Insert(i, new Token(TokenKind.Word, "INTO"));
			i = 2;
			string table = Name(r, ref i);
			if (i < r.Count && (r[i].Is("EXEC") || r[i].Is("EXECUTE"))) throw new TsqlException(50000, "INSERT ... EXEC is not supported by the stand-in.");
			if (i >= r.Count || r[i].Is("DEFAULT")) return r;
			List<string[]> columns = ColumnsOf(table);
			Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string[] c in columns) types[c[0]] = c[1];
			List<string> target = new List<string>();
			if (r[i].Kind == TokenKind.LParen)
			{
				int close = Translator.Match(r, i);
				foreach (int[] part in Translator.Split(r, i + 1, close)) target.Add(r[part[1] - 1].Text);
				i = close + 1;
			}
			else
			{
				string type;
				string ident = IdentityColumn(table, out type);
				List<Token> list = new List<Token> { new Token(TokenKind.LParen, "(") };
				foreach (string[] c in columns)
				{
					if (c[0].Equals(ident, StringComparison.OrdinalIgnoreCase)) continue;
					if (list.Count > 1) list.Add(new Token(TokenKind.Comma, ","));
					list.Add(new Token(TokenKind.Quoted, c[0]));
					target.Add(c[0]);
				}
				list.Add(new Token(TokenKind.RParen, ")"));
				if (ident != null) { r.InsertRange(i, list); i += list.Count; }
			}
			if (i >= r.Count || !r[i].Is("VALUES")) return r;
			foreach (int[] row in Translator.Split(r, i + 1, r.Count))
			{
				if (r[row[0]].Kind != TokenKind.LParen) continue;
				List<int[]> values = Translator.Split(r, row[0] + 1, Translator.Match(r, row[0]));
				for (int k = 0; k < values.Count && k < target.Count; k++)
				{
					Token v = r[values[k][0]];
					string type;
					DateTime d;
					if (values[k][1] - values[k][0] == 1 && v.Kind == TokenKind.String && types.TryGetValue(target[k], out type) && type.Contains("date") && Functions.TryParseDate(v.Text, out d))
						r[values[k][0]] = new Token(TokenKind.String, Functions.FormatDate(d));
				}
			}
			return r;
		}

		/// <summary>UPDATE x SET ... FROM t x JOIN u ON c WHERE w  becomes  UPDATE t AS x SET ... FROM u WHERE c AND (w).</summary>
		List<Token> Update(List<Token> t)
		{
			int set = Find(t, 1, t.Count, "SET");
			int from = set < 0 ? -1 : Find(t, set, t.Count, "FROM");
			if (from < 0) return t;
			int where = Find(t, from, t.Count, "WHERE");
			int end = where < 0 ? t.Count : where;
			int i = 1;
			string target = Name(t, ref i);
			int j = from + 1;
			string table = Name(t, ref j);
			string alias = table;
			if (j < end && t[j].Is("AS")) j++;
			if (j < end && t[j].IsName) alias = t[j++].Text;
			if (!target.Equals(alias, StringComparison.OrdinalIgnoreCase) && !target.Equals(table, StringComparison.OrdinalIgnoreCase))
				throw new TsqlException(50000, "UPDATE ... FROM is supported by the stand-in only with the updated table first in FROM.");
			List<Token> r = new List<Token>();
			r.Add(t[0]);
			r.Add(new Token(TokenKind.Quoted, table));
			r.Add(new Token(TokenKind.Word, "AS"));
			r.Add(new Token(TokenKind.Quoted, alias));
			for (int k = set; k < from; k++)
			{
				if ((t[k - 1].Is("SET") || t[k - 1].Kind == TokenKind.Comma) && k + 2 < from && t[k + 1].Kind == TokenKind.Dot) k += 2;
				r.Add(t[k]);
			}
			List<Token> condition = new List<Token>();
			if (j < end && t[j].Kind == TokenKind.Comma) j++;
			else if (j < end)
			{
				if (t[j].Is("INNER")) j++;
				if (!t[j].Is("JOIN")) throw new TsqlException(50000, "UPDATE ... FROM is supported by the stand-in with INNER JOIN or a comma.");
				j++;
				int on = Find(t, j, end, "ON");
				int next = end;
				for (int k = on + 1; k < end; k++)
				{
					if (t[k].Kind == TokenKind.LParen) k = Translator.Match(t, k);
					else if (t[k].Is("JOIN") || t[k].Is("INNER") || t[k].Is("LEFT") || t[k].Is("CROSS")) { next = k; break; }
				}
				r.Add(new Token(TokenKind.Word, "FROM"));
				r.AddRange(t.GetRange(j, on - j));
				r.AddRange(t.GetRange(next, end - next));
				condition = t.GetRange(on + 1, next - on - 1);
				j = end;
			}
			if (j < end)
			{
				r.Add(new Token(TokenKind.Word, "FROM"));
				r.AddRange(t.GetRange(j, end - j));
			}
			if (condition.Count > 0 || where >= 0)
			{
				r.Add(new Token(TokenKind.Word, "WHERE"));
				if (condition.Count > 0)
				{
					r.Add(new Token(TokenKind.LParen, "("));
					r.AddRange(condition);
					r.Add(new Token(TokenKind.RParen, ")"));
					if (where >= 0) r.Add(new Token(TokenKind.Word, "AND"));
				}
				if (where >= 0)
				{
					r.Add(new Token(TokenKind.LParen, "("));
					r.AddRange(t.GetRange(where + 1, t.Count - where - 1));
					r.Add(new Token(TokenKind.RParen, ")"));
				}
			}
			return r;
		}

		/// <summary>DELETE t WHERE ... gets its FROM; DELETE x FROM t x JOIN ... deletes the rows of t that the join finds.</summary>
		List<Token> Delete(List<Token> t)
		{
			List<Token> r = new List<Token>(t);
			if (!r[1].Is("FROM")) r.Insert(1, new Token(TokenKind.Word, "FROM"));
			int i = 2;
			string target = Name(r, ref i);
			if (i >= r.Count || !r[i].Is("FROM")) return r;
			int j = i + 1;
			string table = Name(r, ref j);
			string alias = table;
			if (j < r.Count && r[j].Is("AS")) j++;
			if (j < r.Count && r[j].IsName) alias = r[j].Text;
			if (!target.Equals(alias, StringComparison.OrdinalIgnoreCase)) alias = target;
			List<Token> d = Translator.Tokenize("DELETE FROM [" + table.Replace("]", "]]") + "] WHERE rowid IN (SELECT [" + alias.Replace("]", "]]") + "].rowid");
			d.AddRange(r.GetRange(i, r.Count - i));
			d.Add(new Token(TokenKind.RParen, ")"));
			return d;
		}

		void SelectInto(List<Token> t, int into)
		{
			int after = into + 1;
			string table = Name(t, ref after);
			List<Token> select = t.GetRange(0, into);
			select.AddRange(t.GetRange(after, t.Count - after));
			Translation tr = new Translator(this).Translate(select);
			ResultSet rs;
			using (SqliteCommand cmd = Command(tr, tr.Sql))
			using (SqliteDataReader r = cmd.ExecuteReader())
				rs = Read(r, tr.Hints, true);
			StringBuilder sb = new StringBuilder(table.StartsWith("#") ? "CREATE TEMP TABLE " : "CREATE TABLE ");
			sb.Append(Translator.Quote(table)).Append(" (");
			StringBuilder insert = new StringBuilder("INSERT INTO " + Translator.Quote(table) + " VALUES (");
			for (int i = 0; i < rs.Columns.Count; i++)
			{
				Column c = rs.Columns[i];
				if (i > 0) { sb.Append(", "); insert.Append(", "); }
				sb.Append(Translator.Quote(c.Name)).Append(' ').Append(DeclaredType(c.TypeName()));
				insert.Append("@p").Append(i);
			}
			Exec(sb.Append(")").ToString());
			using (SqliteCommand cmd = new SqliteCommand(insert.Append(")").ToString(), m_Db))
			{
				foreach (object[] row in rs.Rows)
				{
					cmd.Parameters.Clear();
					for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("@p" + i, Functions.ToSqlite(row[i]) ?? DBNull.Value);
					cmd.ExecuteNonQuery();
				}
			}
			m_RowCount = rs.Rows.Count;
			Done(c_Count, 0xC3, rs.Rows.Count);
		}

		/// <summary>The SQLite declared type for a T-SQL type: the T-SQL name itself (max written as -1), text case-insensitive as SQL Server compares it.</summary>
		static string DeclaredType(string type)
		{
			type = type.Replace("(max)", "(-1)");
			string b = type.Split('(')[0];
			// SQL Server compares text by the column's declared collation or the database's
			// collation. Here every text column compares case-insensitively; a COLLATE clause on a
			// column is skipped by ColumnDefinition and has no effect.
			if (b.EndsWith("char") || b.EndsWith("text") || b == "sysname" || b == "uniqueidentifier" || b == "xml") type += " COLLATE NOCASE";
			return type;
		}
		#endregion

		#region Schema
		void Create(List<Token> t)
		{
			int i = 1;
			bool unique = false;
			while (i < t.Count && (t[i].Is("UNIQUE") || t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")))
				unique |= t[i++].Is("UNIQUE");
			if (t[i].Is("TABLE")) { CreateTable(t, i + 1); return; }
			if (t[i].Is("VIEW"))
			{
				i++;
				string view = Name(t, ref i);
				int sel = Find(t, i, t.Count, "SELECT");
				Translation tr = new Translator(this).Translate(t, sel, t.Count);
				Exec("CREATE VIEW " + Translator.Quote(view) + " AS " + tr.Sql);
				return;
			}
			if (t[i].Is("INDEX"))
			{
				i++;
				string index = t[i++].Text;
				i++;
				string table = Name(t, ref i);
				int close = Translator.Match(t, i);
				StringBuilder cols = new StringBuilder();
				foreach (int[] part in Translator.Split(t, i + 1, close))
				{
					if (cols.Length > 0) cols.Append(", ");
					cols.Append(Translator.Quote(t[part[0]].Text));
					if (part[1] - part[0] > 1 && t[part[0] + 1].Is("DESC")) cols.Append(" DESC");
				}
				Exec("CREATE " + (unique ? "UNIQUE " : string.Empty) + "INDEX " + Translator.Quote(table + "." + index) + " ON " + Translator.Quote(table) + " (" + cols + ")");
				return;
			}
			throw new TsqlException(50000, "CREATE " + t[i].Text + " is not supported by the stand-in.");
		}

		static bool IsTableConstraint(Token k)
		{
			return k.Is("CONSTRAINT") || k.Is("PRIMARY") || k.Is("UNIQUE") || k.Is("FOREIGN") || k.Is("CHECK") || k.Is("INDEX");
		}

		void CreateTable(List<Token> t, int i)
		{
			string table = Name(t, ref i);
			bool temp = table.StartsWith("#");
			int close = Translator.Match(t, i);
			List<int[]> defs = Translator.Split(t, i + 1, close);
			string identity = null, identityType = null;
			long seed = 1;
			foreach (int[] d in defs)
			{
				if (IsTableConstraint(t[d[0]])) continue;
				int at = Find(t, d[0], d[1], "IDENTITY");
				if (at < 0) continue;
				identity = t[d[0]].Text;
				identityType = TypeOf(t, d[0] + 1, out at);
				int id = Find(t, d[0], d[1], "IDENTITY");
				// SQL Server honours both the seed and the increment of IDENTITY(seed, increment).
				// Here the increment is ignored and values always step by 1. The seed is applied
				// only to permanent tables, so a temp table's identity starts at 1.
				if (id + 1 < d[1] && t[id + 1].Kind == TokenKind.LParen) seed = long.Parse(t[id + 2].Text, CultureInfo.InvariantCulture);
			}
			StringBuilder sb = new StringBuilder(temp ? "CREATE TEMP TABLE " : "CREATE TABLE ");
			sb.Append(Translator.Quote(table)).Append(" (");
			bool first = true;
			foreach (int[] d in defs)
			{
				string def = IsTableConstraint(t[d[0]]) ? TableConstraint(t, d[0], d[1], identity) : ColumnDefinition(t, d[0], d[1], identity != null);
				if (def == null) continue;
				if (!first) sb.Append(", ");
				sb.Append(def);
				first = false;
			}
			sb.Append(')');
			Exec(sb.ToString());
			if (identity != null)
			{
				Exec("INSERT OR REPLACE INTO __identity (tbl, col, type) VALUES (" + Translator.Literal(table) + ", " + Translator.Literal(identity) + ", " + Translator.Literal(identityType) + ")");
				if (seed != 1 && !temp) Exec("INSERT INTO sqlite_sequence (name, seq) VALUES (" + Translator.Literal(table) + ", " + (seed - 1) + ")");
			}
		}

		static string TypeOf(List<Token> t, int i, out int end)
		{
			end = i + 1;
			while (end < t.Count && t[end].Kind == TokenKind.Dot) end += 2;
			if (end < t.Count && t[end].Kind == TokenKind.LParen) end = Translator.Match(t, end) + 1;
			return Translator.TypeName(t, i, end);
		}

		string ColumnDefinition(List<Token> t, int a, int b, bool tableHasIdentity)
		{
			string name = t[a].Text;
			int i;
			string type = TypeOf(t, a + 1, out i);
			bool isIdentity = Find(t, a, b, "IDENTITY") >= 0;
			StringBuilder sb = new StringBuilder(Translator.Quote(name));
			sb.Append(' ').Append(isIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : DeclaredType(type));
			while (i < b)
			{
				Token k = t[i];
				if (k.Is("IDENTITY"))
				{
					i++;
					if (i < b && t[i].Kind == TokenKind.LParen) i = Translator.Match(t, i) + 1;
				}
				else if (k.Is("NOT") && i + 1 < b && t[i + 1].Is("NULL")) { sb.Append(" NOT NULL"); i += 2; }
				else if (k.Is("NOT") && i + 2 < b && t[i + 1].Is("FOR")) i += 3;
				else if (k.Is("NULL")) { sb.Append(" NULL"); i++; }
				else if (k.Is("CONSTRAINT")) { sb.Append(" CONSTRAINT ").Append(Translator.Quote(t[i + 1].Text)); i += 2; }
				else if (k.Is("DEFAULT"))
				{
					int e = ++i;
					while (e < b && !(t[e].Is("NOT") || t[e].Is("NULL") || t[e].Is("CONSTRAINT") || t[e].Is("PRIMARY") || t[e].Is("UNIQUE") || t[e].Is("CHECK") || t[e].Is("REFERENCES")))
					{
						if (t[e].Kind == TokenKind.LParen) e = Translator.Match(t, e);
						e++;
					}
					Translation tr = new Translator(this).Translate(t, i, e);
					sb.Append(" DEFAULT (").Append(tr.Sql).Append(')');
					i = e;
				}
				else if (k.Is("PRIMARY"))
				{
					if (!isIdentity) sb.Append(tableHasIdentity ? " UNIQUE" : " PRIMARY KEY");
					i += 2;
				}
				else if (k.Is("UNIQUE")) { sb.Append(" UNIQUE"); i++; }
				else if (k.Is("REFERENCES") || k.Is("CHECK"))
				{
					int e = i + 1;
					while (e < b && !(t[e].Is("NOT") || t[e].Is("NULL") || t[e].Is("CONSTRAINT") || t[e].Is("DEFAULT") || t[e].Is("PRIMARY") || t[e].Is("UNIQUE")))
					{
						if (t[e].Kind == TokenKind.LParen) e = Translator.Match(t, e);
						e++;
					}
					// SQLite checks REFERENCES only when foreign key enforcement is switched on,
					// and the connection string in Use does not switch it on. Unlike SQL Server,
					// rows that break a foreign key are therefore accepted.
					sb.Append(' ').Append(new Translator(this).Translate(t, i, e).Sql);
					i = e;
				}
				else if (k.Is("COLLATE")) i += 2;
				else i++;
			}
			return sb.ToString();
		}

		string TableConstraint(List<Token> t, int a, int b, string identity)
		{
			StringBuilder sb = new StringBuilder();
			int i = a;
			if (t[i].Is("CONSTRAINT")) { sb.Append("CONSTRAINT ").Append(Translator.Quote(t[i + 1].Text)).Append(' '); i += 2; }
			// SQL Server creates an index declared inline in CREATE TABLE. Here such an INDEX
			// clause is dropped and no index is created.
			if (t[i].Is("INDEX")) return null;
			bool primary = t[i].Is("PRIMARY");
			if (primary || t[i].Is("UNIQUE"))
			{
				while (t[i].Kind != TokenKind.LParen) i++;
				int close = Translator.Match(t, i);
				List<string> cols = new List<string>();
				foreach (int[] part in Translator.Split(t, i + 1, close)) cols.Add(Translator.Quote(t[part[0]].Text));
				if (primary && identity != null && cols.Count == 1 && cols[0] == Translator.Quote(identity)) return null;
				sb.Append(primary && identity == null ? "PRIMARY KEY (" : "UNIQUE (").Append(string.Join(", ", cols)).Append(')');
				return sb.ToString();
			}
			int end = b;
			for (int k = i; k < b; k++)
				if (t[k].Is("ON") && k + 1 < b && !(t[k + 1].Is("DELETE") || t[k + 1].Is("UPDATE"))) { end = k; break; }
			sb.Append(new Translator(this).Translate(t, i, end).Sql);
			return sb.ToString();
		}

		void Drop(List<Token> t)
		{
			string what = t[1].Text.ToUpperInvariant();
			int i = 2;
			bool ifExists = t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS");
			if (ifExists) i = 4;
			if (what == "PROC" || what == "PROCEDURE")
			{
				string proc = Name(t, i);
				using (SqliteCommand cmd = new SqliteCommand("DELETE FROM __procedures WHERE name = @n", m_Db))
				{
					cmd.Parameters.AddWithValue("@n", proc);
					if (cmd.ExecuteNonQuery() == 0 && !ifExists) throw new TsqlException(3701, "Cannot drop the procedure '" + proc + "', because it does not exist or you do not have permission.");
				}
				return;
			}
			if (what == "INDEX")
			{
				int j = i;
				string first = t[j++].Text;
				string table = first, index = first;
				if (j < t.Count && t[j].Kind == TokenKind.Dot) index = t[j + 1].Text;
				else if (j < t.Count && t[j].Is("ON")) table = Name(t, j + 1);
				Exec("DROP INDEX IF EXISTS " + Translator.Quote(table + "." + index));
				return;
			}
			if (what != "TABLE" && what != "VIEW") throw new TsqlException(50000, "DROP " + what + " is not supported by the stand-in.");
			foreach (int[] part in Translator.Split(t, i, t.Count))
			{
				string name = Name(t, part[0]);
				Exec("DROP " + what + (ifExists ? " IF EXISTS " : " ") + Translator.Quote(name));
				if (what == "TABLE") Exec("DELETE FROM __identity WHERE tbl = " + Translator.Literal(name));
			}
		}

		void Alter(List<Token> t)
		{
			int i = 2;
			if (!t[1].Is("TABLE")) throw new TsqlException(50000, "ALTER " + t[1].Text + " is not supported by the stand-in.");
			string table = Name(t, ref i);
			if (!t[i].Is("ADD") || IsTableConstraint(t[i + 1])) throw new TsqlException(50000, "Only ALTER TABLE ... ADD column is supported by the stand-in.");
			foreach (int[] part in Translator.Split(t, i + 1, t.Count))
				Exec("ALTER TABLE " + Translator.Quote(table) + " ADD COLUMN " + ColumnDefinition(t, part[0], part[1], false));
		}
		#endregion

		#region Procedures
		void CreateProcedure(List<Token> t)
		{
			int i = 2;
			string name = Name(t, ref i);
			StringBuilder sb = new StringBuilder();
			foreach (Token k in t) sb.Append(k.Kind == TokenKind.String ? Translator.Literal(k.Text) : k.Kind == TokenKind.Quoted ? "[" + k.Text.Replace("]", "]]") + "]" : k.Kind == TokenKind.Hex ? "0x" + k.Text : k.Text).Append(' ');
			Parse(sb.ToString());
			using (SqliteCommand cmd = new SqliteCommand("INSERT OR REPLACE INTO __procedures (name, definition) VALUES (@n, @d)", m_Db))
			{
				cmd.Parameters.AddWithValue("@n", name);
				cmd.Parameters.AddWithValue("@d", sb.ToString());
				cmd.ExecuteNonQuery();
			}
		}

		static Procedure Parse(string definition)
		{
			lock (s_Procedures)
			{
				Procedure cached;
				if (s_Procedures.TryGetValue(definition, out cached)) return cached;
			}
			List<Token> t = Translator.Tokenize(definition);
			int i = 2;
			Procedure p = new Procedure { Name = Name(t, ref i) };
			int start = i, end = i;
			while (end < t.Count && !(t[end].Is("AS") && t[end - 1].Kind != TokenKind.Variable))
			{
				if (t[end].Kind == TokenKind.LParen) end = Translator.Match(t, end);
				end++;
			}
			if (end >= t.Count) throw new TsqlException(102, "Incorrect syntax: CREATE PROCEDURE without AS.");
			int body = end + 1;
			int with = Find(t, start, end, "WITH");
			if (with >= 0) end = with;
			if (start < end && t[start].Kind == TokenKind.LParen && Translator.Match(t, start) == end - 1) { start++; end--; }
			foreach (int[] part in Translator.Split(t, start, end))
			{
				int a = part[0], b = part[1];
				Parameter prm = new Parameter { Name = t[a].Text.ToLowerInvariant() };
				a++;
				if (t[a].Is("AS")) a++;
				int e = a;
				while (e < b && !t[e].IsOp("=") && !t[e].Is("OUT") && !t[e].Is("OUTPUT") && !t[e].Is("READONLY") && !t[e].Is("VARYING")) e++;
				prm.Type = Column.FromType(Translator.TypeName(t, a, e)) ?? Column.FromType("nvarchar(max)");
				prm.Value = Translator.TypeName(t, a, e);
				List<Token> def = null;
				if (e < b && t[e].IsOp("="))
				{
					int d = e + 1;
					while (d < b && !t[d].Is("OUT") && !t[d].Is("OUTPUT") && !t[d].Is("READONLY")) d++;
					def = t.GetRange(e + 1, d - e - 1);
					e = d;
				}
				for (; e < b; e++) if (t[e].Is("OUT") || t[e].Is("OUTPUT")) prm.Output = true;
				p.Parameters.Add(prm);
				p.Defaults.Add(def);
			}
			p.Body = Translator.Parse(t.GetRange(body, t.Count - body));
			lock (s_Procedures) s_Procedures[definition] = p;
			return p;
		}

		/// <summary>Runs a stored procedure with its arguments (by name, or by position when unnamed); returns its return status.</summary>
		int Call(string name, List<Parameter> args)
		{
			string definition = Scalar("SELECT definition FROM __procedures WHERE name = @a0", name) as string;
			if (definition == null) throw new TsqlException(2812, "Could not find stored procedure '" + name + "'.");
			Procedure p = Parse(definition);
			Dictionary<string, Variable> vars = new Dictionary<string, Variable>();
			Dictionary<string, Parameter> bound = new Dictionary<string, Parameter>();
			for (int k = 0; k < args.Count; k++)
			{
				Parameter arg = args[k];
				string key = string.IsNullOrEmpty(arg.Name) ? (k < p.Parameters.Count ? p.Parameters[k].Name : null) : arg.Name.ToLowerInvariant();
				if (key == null || !p.Parameters.Exists(x => x.Name == key))
					throw new TsqlException(8145, (key ?? "Argument " + (k + 1)) + " is not a parameter for procedure " + name + ".");
				bound[key] = arg;
			}
			for (int k = 0; k < p.Parameters.Count; k++)
			{
				Parameter prm = p.Parameters[k];
				string type = (string)prm.Value;
				Parameter arg;
				object value;
				if (bound.TryGetValue(prm.Name, out arg) && !(arg.Value is DefaultValue)) value = arg.Value;
				else if (p.Defaults[k] != null) value = Evaluate(p.Defaults[k], 0, p.Defaults[k].Count);
				else throw new TsqlException(201, "Procedure or function '" + name + "' expects parameter '" + prm.Name + "', which was not supplied.");
				vars[prm.Name] = new Variable { Type = type, Value = Coerce(type, value) };
			}
			object result = RunScope(vars, p.Body);
			foreach (KeyValuePair<string, Parameter> kv in bound)
				if (kv.Value.Output) kv.Value.Value = vars[kv.Key].Value;
			return result == null ? 0 : Convert.ToInt32(result);
		}

		object RunScope(Dictionary<string, Variable> vars, List<Statement> body)
		{
			Dictionary<string, Variable> saved = m_Vars;
			bool noCount = m_NoCount;
			m_Vars = vars;
			m_ProcDepth++;
			try
			{
				m_ReturnValue = null;
				Run(body);
				return m_ReturnValue;
			}
			finally
			{
				m_Returned = false;
				m_ReturnValue = null;
				m_ProcDepth--;
				m_Vars = saved;
				m_NoCount = noCount;
			}
		}

		internal class DefaultValue { }

		/// <summary>EXEC name args, EXEC (@sql), EXEC sp_executesql, and the sp_tablecollations_100 query of SqlBulkCopy.</summary>
		void Execute(List<Token> t)
		{
			if (m_FmtOnly && !(t.Count > 1 && t[t.Count - 2].Text.EndsWith("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))) return;
			int i = 1;
			string status = null;
			if (t[i].Kind == TokenKind.Variable && t[i + 1].IsOp("=")) { status = t[i].Text.ToLowerInvariant(); i += 2; }
			if (t[i].Kind == TokenKind.LParen)
			{
				object sql = Evaluate(t, i, t.Count);
				Run(Translator.Parse(Translator.Tokenize(Convert.ToString(sql, CultureInfo.InvariantCulture))));
				return;
			}
			string name = Name(t, ref i);
			List<Parameter> args = new List<Parameter>();
			List<string> outputs = new List<string>();
			foreach (int[] part in Translator.Split(t, i, t.Count))
			{
				int a = part[0], b = part[1];
				Parameter arg = new Parameter();
				if (b - a > 2 && t[a].Kind == TokenKind.Variable && t[a + 1].IsOp("=")) { arg.Name = t[a].Text; a += 2; }
				if (t[b - 1].Is("OUTPUT") || t[b - 1].Is("OUT")) { arg.Output = true; b--; }
				if (b - a == 1 && t[a].Is("DEFAULT")) arg.Value = new DefaultValue();
				else arg.Value = Evaluate(t, a, b);
				outputs.Add(arg.Output && b - a == 1 && t[a].Kind == TokenKind.Variable ? t[a].Text.ToLowerInvariant() : null);
				args.Add(arg);
			}
			if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
			{
				TableCollations(Convert.ToString(args[0].Value, CultureInfo.InvariantCulture));
				return;
			}
			if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				ExecuteSql(args, false);
				return;
			}
			int result = Call(name, args);
			for (int k = 0; k < args.Count; k++)
				if (outputs[k] != null) Assign(outputs[k], args[k].Value);
			if (status != null) Assign(status, (long)result);
			m_Out.ReturnStatus(result);
			m_Out.Done(c_DoneProc, c_More, 0, 0);
		}

		/// <summary>sp_executesql: the statement, its parameter declarations, then the parameters.</summary>
		void ExecuteSql(List<Parameter> args, bool rpc)
		{
			string sql = Convert.ToString(args[0].Value, CultureInfo.InvariantCulture);
			Dictionary<string, Variable> vars = new Dictionary<string, Variable>();
			Dictionary<string, string> declared = new Dictionary<string, string>();
			if (args.Count > 1 && args[1].Value is string)
			{
				List<Token> d = Translator.Tokenize((string)args[1].Value);
				foreach (int[] part in Translator.Split(d, 0, d.Count))
				{
					int e = part[1];
					while (e > part[0] && (d[e - 1].Is("OUTPUT") || d[e - 1].Is("OUT"))) e--;
					declared[d[part[0]].Text.ToLowerInvariant()] = Translator.TypeName(d, part[0] + 1, e);
				}
			}
			for (int k = 2; k < args.Count; k++)
			{
				string name = args[k].Name.ToLowerInvariant();
				string type;
				if (!declared.TryGetValue(name, out type)) type = args[k].Type != null ? args[k].Type.TypeName() : null;
				vars[name] = new Variable { Type = type, Value = Coerce(type, args[k].Value) };
			}
			RunScope(vars, Translator.Parse(Translator.Tokenize(sql)));
			for (int k = 2; k < args.Count; k++)
				if (args[k].Output) args[k].Value = vars[args[k].Name.ToLowerInvariant()].Value;
			if (!rpc)
			{
				m_Out.ReturnStatus(0);
				m_Out.Done(c_DoneProc, c_More, 0, 0);
			}
		}

		void TableCollations(string table)
		{
			string[] parts = table.Split('.');
			string name = parts[parts.Length - 1].Trim().Trim('[', ']', '"');
			ResultSet rs = new ResultSet();
			rs.Columns.Add(Named(Column.FromType("int"), "colid"));
			rs.Columns.Add(Named(Column.FromType("nvarchar(128)"), "name"));
			rs.Columns.Add(Named(Column.FromType("varbinary(5)"), "tds_collation_100"));
			rs.Columns.Add(Named(Column.FromType("nvarchar(128)"), "collation_100"));
			List<string[]> cols = ColumnsOf(name);
			// SQL Server returns each column's collation in the last two columns. Here they are
			// always NULL.
			for (int i = 0; i < cols.Count; i++) rs.Rows.Add(new object[] { (long)(i + 1), cols[i][0], null, null });
			m_ProcDepth++;
			Send(rs);
			m_ProcDepth--;
			m_Out.ReturnStatus(0);
			m_Out.Done(c_DoneProc, c_More, 0, 0);
		}

		static Column Named(Column c, string name)
		{
			c.Name = name;
			return c;
		}

		/// <summary>An RPC request: sp_executesql or a stored procedure by name; writes its results, return status, output parameters and DONEPROC.</summary>
		public void Rpc(string name, List<Parameter> args)
		{
			bool failed = false;
			int status = 0;
			try
			{
				m_ProcDepth = 0;
				if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) ExecuteSql(args, true);
				else
				{
					int dot = name.LastIndexOf('.');
					status = Call(dot >= 0 ? name.Substring(dot + 1).Trim('[', ']') : name.Trim('[', ']'), args);
				}
			}
			catch (Exception ex)
			{
				Error(ex);
				failed = true;
			}
			m_ProcDepth = 0;
			m_Returned = false;
			if (!failed)
			{
				m_Out.ReturnStatus(status);
				for (int k = 0; k < args.Count; k++)
				{
					Parameter p = args[k];
					if (!p.Output) continue;
					p.Type.Name = p.Name;
					p.Type.Nullable = true;
					m_Out.ReturnValue(k, p.Type, p.Value);
				}
			}
			m_Out.Done(c_DoneProc, failed ? c_Error : 0, 0, 0);
		}
		#endregion

		#region Transactions and bulk load
		public void BeginTransaction()
		{
			if (m_TranCount++ > 0) return;
			// SQL Server locks only the rows and pages it touches. BEGIN IMMEDIATE takes SQLite's
			// write lock on the whole database file, so writes from other connections wait until
			// commit or rollback. They fail once the 30-second timeout set in Use runs out.
			Exec("BEGIN IMMEDIATE");
			m_TranId = System.Threading.Interlocked.Increment(ref s_TransactionId);
			m_Out.EnvChangeBinary(8, BitConverter.GetBytes(m_TranId), new byte[0]);
		}

		public void CommitTransaction()
		{
			if (m_TranCount == 0) throw new TsqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			if (--m_TranCount > 0) return;
			Exec("COMMIT");
			m_Out.EnvChangeBinary(9, new byte[0], BitConverter.GetBytes(m_TranId));
		}

		public void RollbackTransaction()
		{
			if (m_TranCount == 0) throw new TsqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			m_TranCount = 0;
			Exec("ROLLBACK");
			m_Out.EnvChangeBinary(10, new byte[0], BitConverter.GetBytes(m_TranId));
		}

		/// <summary>The BULK LOAD packet after INSERT BULK: COLMETADATA, ROWs, DONE.</summary>
		public void BulkLoad(TdsReader r)
		{
			int count = 0;
			bool failed = false;
			bool own = m_TranCount == 0;
			try
			{
				if (m_BulkTable == null) throw new TsqlException(4804, "BULK LOAD without INSERT BULK.");
				List<Column> cols = new List<Column>();
				if (r.Byte() != 0x81) throw new TsqlException(4804, "BULK LOAD without COLMETADATA.");
				int n = r.UShort();
				for (int i = 0; i < n; i++)
				{
					r.Int();
					int flags = r.UShort();
					Column c = r.TypeInfo();
					if (c.Type == Column.Text || c.Type == Column.NText || c.Type == Column.Image)
						for (int parts = r.Byte(), p = 0; p < parts; p++) r.Unicode(r.UShort());
					c.Name = r.BVarChar();
					cols.Add(c);
				}
				StringBuilder sql = new StringBuilder("INSERT INTO " + Translator.Quote(m_BulkTable) + " (");
				StringBuilder values = new StringBuilder();
				for (int i = 0; i < n; i++)
				{
					if (i > 0) { sql.Append(", "); values.Append(", "); }
					sql.Append(Translator.Quote(cols[i].Name));
					values.Append("@p").Append(i);
				}
				sql.Append(") VALUES (").Append(values).Append(')');
				if (own) Exec("BEGIN IMMEDIATE");
				using (SqliteCommand cmd = new SqliteCommand(sql.ToString(), m_Db))
				{
					while (!r.AtEnd)
					{
						int token = r.Byte();
						if (token != 0xD1) break;
						cmd.Parameters.Clear();
						for (int i = 0; i < n; i++) cmd.Parameters.AddWithValue("@p" + i, Functions.ToSqlite(r.Value(cols[i])) ?? DBNull.Value);
						cmd.ExecuteNonQuery();
						count++;
					}
				}
				if (own) Exec("COMMIT");
			}
			catch (Exception ex)
			{
				if (own && m_Db.State == ConnectionState.Open) { try { Exec("ROLLBACK"); } catch (SqliteException) { } }
				Error(ex);
				failed = true;
			}
			m_BulkTable = null;
			m_Out.Done(c_Done, failed ? c_Error : c_Count, 0, failed ? 0 : count);
		}
		#endregion
	}
}
