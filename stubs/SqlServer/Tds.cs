// A stand-in for SQL Server, for this project's development and tests only: the TDS 7.4 packets, tokens
// and data types that Mono's System.Data.SqlClient sends and reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServer
{
	/// <summary>A column of a result set, a parameter or a bulk-load column, with its TDS type.</summary>
	internal class Column
	{
		public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, MoneyN = 0x6E, DateTimeN = 0x6F,
			Guid = 0x24, NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD,
			Text = 0x23, NText = 0x63, Image = 0x22, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B;
		/// <summary>
		/// Every nvarchar column and parameter is described with this one fixed collation, whereas
		/// SQL Server sends each column's own collation.
		/// </summary>
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public string Name = string.Empty;
		public string SqlType;
		public byte Type;
		public int Length;
		public byte Precision, Scale;
		public bool Nullable = true, Identity, Key, Expression, Output;
		public string BaseTable, BaseColumn;

		public bool Plp
		{
			get { return (Type == NVarChar || Type == VarBinary || Type == VarChar || Type == NChar || Type == Char || Type == Binary) && Length == 0xFFFF; }
		}

		/// <summary>The column for a T-SQL type name (e.g. nvarchar(50)); null for a name it does not know.</summary>
		public static Column FromType(string type)
		{
			if (string.IsNullOrEmpty(type)) return null;
			type = type.Trim().ToLowerInvariant();
			string name = type, args = null;
			int paren = type.IndexOf('(');
			if (paren >= 0)
			{
				name = type.Substring(0, paren).Trim();
				args = type.Substring(paren + 1).TrimEnd(')', ' ');
			}
			int size = -1;
			if (args != null && args != "max" && !int.TryParse(args.Split(',')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) size = -1;
			Column c = new Column { SqlType = name };
			switch (name)
			{
				case "int": case "integer": c.SqlType = "int"; c.Type = IntN; c.Length = 4; break;
				case "bigint": c.Type = IntN; c.Length = 8; break;
				case "smallint": c.Type = IntN; c.Length = 2; break;
				case "tinyint": c.Type = IntN; c.Length = 1; break;
				case "bit": c.Type = BitN; c.Length = 1; break;
				case "float": case "double": c.SqlType = "float"; c.Type = FltN; c.Length = 8; break;
				case "real": c.Type = FltN; c.Length = 4; break;
				case "decimal": case "numeric":
					c.SqlType = "decimal"; c.Type = DecimalN; c.Length = 17;
					c.Precision = (byte)(size > 0 ? size : 18);
					c.Scale = (byte)(args != null && args.Contains(",") ? int.Parse(args.Split(',')[1], CultureInfo.InvariantCulture) : 0);
					break;
				// smallmoney is returned here as 8-byte money, where SQL Server uses the 4-byte
				// money form.
				case "money": case "smallmoney": c.SqlType = "money"; c.Type = MoneyN; c.Length = 8; break;
				// date, datetime2 and smalldatetime all become an 8-byte datetime here, so they
				// take datetime's range and precision. SQL Server keeps each as its own type, with
				// its own TDS type.
				case "datetime": case "smalldatetime": case "date": case "datetime2": c.SqlType = "datetime"; c.Type = DateTimeN; c.Length = 8; break;
				case "uniqueidentifier": c.Type = Guid; c.Length = 16; break;
				case "nvarchar": case "varchar": case "nchar": case "char": case "sysname": case "ntext": case "text": case "xml":
					if (name == "sysname") size = 128;
					if (name == "char" || name == "nchar" || name == "varchar" || name == "nvarchar") { if (args == null) size = 1; }
					// varchar, char, text and xml columns are all returned as nvarchar here, with
					// the length doubled to bytes (nvarchar(50) or varchar(50) gives 100). SQL
					// Server returns varchar and char as single-byte types and xml as its own
					// type.
					c.SqlType = "nvarchar"; c.Type = NVarChar;
					c.Length = size > 0 && size <= 4000 && !name.EndsWith("text") && name != "xml" ? size * 2 : 0xFFFF;
					break;
				case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
					if (name == "timestamp" || name == "rowversion") size = 8;
					if (args == null && (name == "varbinary" || name == "binary")) size = 1;
					c.SqlType = "varbinary"; c.Type = VarBinary;
					c.Length = size > 0 && size <= 8000 && name != "image" ? size : 0xFFFF;
					break;
				default: return null;
			}
			return c;
		}

		/// <summary>The T-SQL type name of a TDS type read from the client.</summary>
		public string TypeName()
		{
			switch (Type)
			{
				case IntN: return Length == 8 ? "bigint" : Length == 2 ? "smallint" : Length == 1 ? "tinyint" : "int";
				case BitN: return "bit";
				case FltN: return Length == 4 ? "real" : "float";
				case DecimalN: case NumericN: return "decimal(" + Precision + "," + Scale + ")";
				case MoneyN: return "money";
				// Incoming date, datetime2 and datetimeoffset parameters are typed as datetime
				// here. Fractions finer than datetime's and any offset are lost, while SQL Server
				// keeps each parameter's own type.
				case DateTimeN: case DateN: case DateTime2N: case DateTimeOffsetN: return "datetime";
				case Guid: return "uniqueidentifier";
				case VarBinary: case Binary: case Image: return Plp || Type == Image ? "varbinary(max)" : "varbinary(" + Length + ")";
				case NVarChar: case NChar: return Plp ? "nvarchar(max)" : "nvarchar(" + Length / 2 + ")";
				case VarChar: case Char: return Plp ? "varchar(max)" : "varchar(" + Length + ")";
				default: return "nvarchar(max)";
			}
		}
	}

	/// <summary>Writes tokens into a response.</summary>
	internal class TdsWriter
	{
		readonly MemoryStream m_Buffer = new MemoryStream();
		static readonly DateTime s_Base = new DateTime(1900, 1, 1);

		public int Length { get { return (int)m_Buffer.Length; } }

		public byte[] ToArray()
		{
			byte[] data = m_Buffer.ToArray();
			m_Buffer.SetLength(0);
			return data;
		}

		public void Byte(int b) { m_Buffer.WriteByte((byte)b); }
		public void Bytes(byte[] b) { m_Buffer.Write(b, 0, b.Length); }
		public void UShort(int v) { Byte(v); Byte(v >> 8); }
		public void Int(int v) { UShort(v); UShort(v >> 16); }
		public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }

		public void BVarChar(string s)
		{
			s = s ?? string.Empty;
			Byte(s.Length);
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void USVarChar(string s)
		{
			UShort(s.Length);
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void EnvChange(int type, string newValue, string oldValue)
		{
			byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
			Byte(0xE3);
			UShort(3 + n.Length + o.Length);
			Byte(type);
			Byte(newValue.Length); Bytes(n);
			Byte(oldValue.Length); Bytes(o);
		}

		public void EnvChangeBinary(int type, byte[] newValue, byte[] oldValue)
		{
			Byte(0xE3);
			UShort(3 + newValue.Length + oldValue.Length);
			Byte(type);
			Byte(newValue.Length); Bytes(newValue);
			Byte(oldValue.Length); Bytes(oldValue);
		}

		public void LoginAck()
		{
			string prog = "Microsoft SQL Server";
			// The login acknowledgment always carries these same interface, TDS version and server
			// version bytes, whatever the client asked for. SQL Server reports the version it
			// agreed on with the client and its own build.
			Byte(0xAD);
			UShort(1 + 4 + 1 + prog.Length * 2 + 4);
			Byte(1);
			Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			BVarChar(prog);
			Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
		}

		public void Done(int token, int status, int command, long count)
		{
			Byte(token);
			UShort(status);
			UShort(command);
			Long(count);
		}

		public void Error(int number, byte cls, string message, string proc, int line)
		{
			byte[] m = Encoding.Unicode.GetBytes(message), s = Encoding.Unicode.GetBytes("127.0.0.1"), p = Encoding.Unicode.GetBytes(proc ?? string.Empty);
			Byte(0xAA);
			UShort(4 + 1 + 1 + 2 + m.Length + 1 + s.Length + 1 + p.Length + 4);
			Int(number);
			// The error state is always 1 here and the server name is always the same fixed text.
			// SQL Server sends each error's own state and its instance name.
			Byte(1);
			Byte(cls);
			USVarChar(message);
			BVarChar("127.0.0.1");
			BVarChar(proc ?? string.Empty);
			Int(line);
		}

		public void ReturnStatus(int value)
		{
			Byte(0x79);
			Int(value);
		}

		public void ReturnValue(int ordinal, Column c, object value)
		{
			Byte(0xAC);
			UShort(ordinal);
			BVarChar(c.Name);
			Byte(1);
			Int(0);
			UShort(c.Nullable ? 1 : 0);
			TypeInfo(c);
			Value(c, value);
		}

		public void ColumnMetadata(List<Column> cols)
		{
			Byte(0x81);
			UShort(cols.Count);
			foreach (Column c in cols)
			{
				Int(0);
				int flags = (c.Nullable ? 0x01 : 0) | (c.Expression || c.Identity ? 0 : 0x08) | (c.Identity ? 0x10 : 0);
				UShort(flags);
				TypeInfo(c);
				BVarChar(c.Name);
			}
		}

		/// <summary>TABNAME and COLINFO tokens, as SQL Server sends them in browse mode (NO_BROWSETABLE ON).</summary>
		public void BrowseInfo(List<Column> cols)
		{
			List<string> tables = new List<string>();
			foreach (Column c in cols)
				if (c.BaseTable != null && !tables.Contains(c.BaseTable)) tables.Add(c.BaseTable);
			Byte(0xA4);
			int lenAt = Length;
			UShort(0);
			foreach (string t in tables)
			{
				Byte(1);
				USVarChar(t);
			}
			Patch(lenAt, Length - lenAt - 2);
			Byte(0xA5);
			lenAt = Length;
			UShort(0);
			for (int i = 0; i < cols.Count; i++)
			{
				Column c = cols[i];
				Byte(i + 1);
				Byte(c.BaseTable == null ? 0 : tables.IndexOf(c.BaseTable) + 1);
				bool renamed = c.BaseColumn != null && c.BaseColumn != c.Name;
				Byte((c.BaseTable == null ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (renamed ? 0x20 : 0));
				if (renamed) BVarChar(c.BaseColumn);
			}
			Patch(lenAt, Length - lenAt - 2);
		}

		void Patch(int at, int value)
		{
			long pos = m_Buffer.Position;
			m_Buffer.Position = at;
			UShort(value);
			m_Buffer.Position = pos;
		}

		/// <summary>The fixed-length type SQL Server sends for a NOT NULL column of c's type (the client expects it), or 0.</summary>
		static byte Fixed(Column c)
		{
			if (c.Nullable) return 0;
			switch (c.Type)
			{
				case Column.IntN: return (byte)(c.Length == 1 ? 0x30 : c.Length == 2 ? 0x34 : c.Length == 4 ? 0x38 : 0x7F);
				case Column.BitN: return 0x32;
				case Column.FltN: return (byte)(c.Length == 4 ? 0x3B : 0x3E);
				case Column.MoneyN: return 0x3C;
				case Column.DateTimeN: return 0x3D;
			}
			return 0;
		}

		public void TypeInfo(Column c)
		{
			byte fixedType = Fixed(c);
			if (fixedType != 0)
			{
				Byte(fixedType);
				return;
			}
			Byte(c.Type);
			switch (c.Type)
			{
				case Column.DecimalN:
					Byte(17); Byte(c.Precision); Byte(c.Scale);
					break;
				case Column.NVarChar:
					UShort(c.Length); Bytes(Column.Collation);
					break;
				case Column.VarBinary:
					UShort(c.Length);
					break;
				default:
					Byte(c.Length);
					break;
			}
		}

		public void Row(List<Column> cols, object[] values)
		{
			Byte(0xD1);
			for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
		}

		/// <summary>Writes a value (a .NET value, or a SQLite one) as the column's type.</summary>
		public void Value(Column c, object v)
		{
			bool isNull = v == null || v is DBNull;
			if (Fixed(c) != 0)
			{
				if (isNull) throw new InvalidOperationException("NULL in NOT NULL column " + c.Name);
				// the nullable form less its length byte
				int at = Length;
				Value(new Column { Type = c.Type, Length = c.Length }, v);
				byte[] buffer = m_Buffer.GetBuffer();
				int end = Length;
				Array.Copy(buffer, at + 1, buffer, at, end - at - 1);
				m_Buffer.SetLength(end - 1);
				return;
			}
			switch (c.Type)
			{
				case Column.IntN:
					if (isNull) { Byte(0); return; }
					long l = v is string ? long.Parse((string)v, CultureInfo.InvariantCulture) : v is double ? (long)(double)v : Convert.ToInt64(v);
					Byte(c.Length);
					if (c.Length == 1) Byte((int)l);
					else if (c.Length == 2) UShort((int)l);
					else if (c.Length == 4) Int((int)l);
					else Long(l);
					return;
				case Column.BitN:
					if (isNull) { Byte(0); return; }
					Byte(1);
					Byte(v is bool ? ((bool)v ? 1 : 0) : v is string ? (((string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase)) ? 1 : 0) : (Convert.ToDouble(v) != 0 ? 1 : 0));
					return;
				case Column.FltN:
					if (isNull) { Byte(0); return; }
					double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
					Byte(c.Length);
					if (c.Length == 4) Bytes(BitConverter.GetBytes((float)d));
					else Bytes(BitConverter.GetBytes(d));
					return;
				case Column.DecimalN:
					if (isNull) { Byte(0); return; }
					decimal m = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), c.Scale, MidpointRounding.AwayFromZero);
					decimal whole = decimal.Truncate(Math.Abs(m) * Pow10(c.Scale));
					int[] bits = decimal.GetBits(whole);
					Byte(17);
					Byte(m < 0 ? 0 : 1);
					Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
					return;
				case Column.MoneyN:
					if (isNull) { Byte(0); return; }
					long money = (long)Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * 10000m);
					Byte(8);
					Int((int)(money >> 32));
					Int((int)money);
					return;
				case Column.DateTimeN:
					if (isNull) { Byte(0); return; }
					DateTime dt = Functions.ToDate(v);
					int days = (int)(dt.Date - s_Base).TotalDays;
					long ticks = (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
					if (ticks >= 25920000) { days++; ticks = 0; }
					Byte(8);
					Int(days);
					Int((int)ticks);
					return;
				case Column.Guid:
					if (isNull) { Byte(0); return; }
					Guid g = v is Guid ? (Guid)v : v is byte[] ? new Guid((byte[])v) : new Guid(v.ToString());
					Byte(16);
					Bytes(g.ToByteArray());
					return;
				case Column.NVarChar:
				case Column.VarBinary:
					byte[] data = null;
					if (!isNull)
					{
						if (c.Type == Column.VarBinary) data = v is byte[] ? (byte[])v : v is Guid ? ((Guid)v).ToByteArray() : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
						else data = Encoding.Unicode.GetBytes(Text(v));
					}
					if (!c.Plp)
					{
						if (data == null) { UShort(0xFFFF); return; }
						int max = c.Length;
						UShort(Math.Min(data.Length, max));
						m_Buffer.Write(data, 0, Math.Min(data.Length, max));
						return;
					}
					if (data == null) { Long(-1); return; }
					Long(data.Length);
					if (data.Length > 0) { Int(data.Length); Bytes(data); }
					Int(0);
					return;
			}
			throw new InvalidOperationException("type " + c.Type + " is not written by the stand-in");
		}

		static string Text(object v)
		{
			if (v is string) return (string)v;
			if (v is DateTime) return Functions.FormatDate((DateTime)v);
			if (v is bool) return (bool)v ? "1" : "0";
			if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		static decimal Pow10(int n)
		{
			decimal r = 1;
			for (int i = 0; i < n; i++) r *= 10;
			return r;
		}
	}

	/// <summary>Reads a request's payload.</summary>
	internal class TdsReader
	{
		readonly byte[] m_Data;
		int m_Pos;
		static Encoding s_Ansi;

		public TdsReader(byte[] data, int pos)
		{
			m_Data = data;
			m_Pos = pos;
		}

		public bool AtEnd { get { return m_Pos >= m_Data.Length; } }
		public int Position { get { return m_Pos; } set { m_Pos = value; } }

		public byte Byte() { return m_Data[m_Pos++]; }
		public int UShort() { int v = m_Data[m_Pos] | (m_Data[m_Pos + 1] << 8); m_Pos += 2; return v; }
		public int Int() { int v = BitConverter.ToInt32(m_Data, m_Pos); m_Pos += 4; return v; }
		public long Long() { long v = BitConverter.ToInt64(m_Data, m_Pos); m_Pos += 8; return v; }

		public byte[] Bytes(int n)
		{
			byte[] b = new byte[n];
			Array.Copy(m_Data, m_Pos, b, 0, n);
			m_Pos += n;
			return b;
		}

		public string Unicode(int chars)
		{
			string s = Encoding.Unicode.GetString(m_Data, m_Pos, chars * 2);
			m_Pos += chars * 2;
			return s;
		}

		public string BVarChar() { return Unicode(Byte()); }

		/// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction request.</summary>
		public void SkipHeaders()
		{
			int total = BitConverter.ToInt32(m_Data, m_Pos);
			m_Pos += total;
		}

		static Encoding Ansi
		{
			get
			{
				if (s_Ansi == null)
				{
					try { s_Ansi = Encoding.GetEncoding(1252); }
					catch (Exception) { s_Ansi = Encoding.GetEncoding(28591); }
				}
				return s_Ansi;
			}
		}

		public Column TypeInfo()
		{
			Column c = new Column();
			c.Type = Byte();
			switch (c.Type)
			{
				case 0x30: c.Type = Column.IntN; c.Length = 1; c.Nullable = false; break;
				case 0x34: c.Type = Column.IntN; c.Length = 2; c.Nullable = false; break;
				case 0x38: c.Type = Column.IntN; c.Length = 4; c.Nullable = false; break;
				case 0x7F: c.Type = Column.IntN; c.Length = 8; c.Nullable = false; break;
				case 0x32: c.Type = Column.BitN; c.Length = 1; c.Nullable = false; break;
				case 0x3B: c.Type = Column.FltN; c.Length = 4; c.Nullable = false; break;
				case 0x3E: c.Type = Column.FltN; c.Length = 8; c.Nullable = false; break;
				case 0x3C: c.Type = Column.MoneyN; c.Length = 8; c.Nullable = false; break;
				case 0x7A: c.Type = Column.MoneyN; c.Length = 4; c.Nullable = false; break;
				case 0x3D: c.Type = Column.DateTimeN; c.Length = 8; c.Nullable = false; break;
				case 0x3A: c.Type = Column.DateTimeN; c.Length = 4; c.Nullable = false; break;
				case Column.IntN: case Column.BitN: case Column.FltN: case Column.MoneyN: case Column.DateTimeN: case Column.Guid:
					c.Length = Byte();
					break;
				case Column.DecimalN: case Column.NumericN:
					c.Length = Byte(); c.Precision = Byte(); c.Scale = Byte();
					break;
				case Column.DateN:
					break;
				case Column.TimeN: case Column.DateTime2N: case Column.DateTimeOffsetN:
					c.Scale = Byte();
					break;
				case Column.VarBinary: case Column.Binary:
					c.Length = UShort();
					break;
				case Column.NVarChar: case Column.NChar: case Column.VarChar: case Column.Char:
					c.Length = UShort();
					// The five collation bytes are skipped here, so varchar and text values are
					// decoded with one fixed code page (see Ansi) whatever collation the client
					// sent. SQL Server decodes them with that collation.
					m_Pos += 5;
					break;
				case Column.Text: case Column.NText:
					c.Length = Int();
					m_Pos += 5;
					break;
				case Column.Image:
					c.Length = Int();
					break;
				default:
					// Types outside this list, such as xml, sql_variant and table-valued
					// parameters, raise error 50000 here, while SQL Server accepts them.
					throw new TsqlException(50000, "TDS type 0x" + c.Type.ToString("X2") + " is not read by the stand-in.");
			}
			return c;
		}

		/// <summary>Reads a value of the column's type as a .NET value (null for NULL).</summary>
		public object Value(Column c)
		{
			if (!c.Nullable)
				return Fixed(c, c.Length);
			switch (c.Type)
			{
				case Column.IntN: case Column.BitN: case Column.FltN: case Column.MoneyN: case Column.DateTimeN: case Column.Guid:
				case Column.DecimalN: case Column.NumericN:
					int len = Byte();
					return len == 0 ? null : Fixed(c, len);
				case Column.DateN:
					return Byte() == 0 ? (object)null : new DateTime(1, 1, 1).AddDays(ThreeBytes());
				case Column.TimeN: case Column.DateTime2N: case Column.DateTimeOffsetN:
					int n = Byte();
					if (n == 0) return null;
					int timeLen = c.Scale <= 2 ? 3 : c.Scale <= 4 ? 4 : 5;
					long time = 0;
					for (int i = 0; i < timeLen; i++) time |= (long)Byte() << (8 * i);
					for (int i = c.Scale; i < 7; i++) time *= 10;
					if (c.Type == Column.TimeN) return new DateTime(1900, 1, 1).AddTicks(time);
					DateTime dt = new DateTime(1, 1, 1).AddDays(ThreeBytes()).AddTicks(time);
					// The two offset bytes of a datetimeoffset are skipped, so the value keeps
					// only the date and time as sent, without its offset. SQL Server keeps the
					// offset.
					if (c.Type == Column.DateTimeOffsetN) m_Pos += 2;
					return dt;
				case Column.Text: case Column.NText: case Column.Image:
					int total = Int();
					if (total == -1) return null;
					return Decode(c, Bytes(total));
				default:
					if (c.Plp)
					{
						long size = Long();
						if (size == -1) return null;
						MemoryStream ms = new MemoryStream();
						while (true)
						{
							int chunk = Int();
							if (chunk == 0) break;
							ms.Write(m_Data, m_Pos, chunk);
							m_Pos += chunk;
						}
						return Decode(c, ms.ToArray());
					}
					int l = UShort();
					if (l == 0xFFFF) return null;
					return Decode(c, Bytes(l));
			}
		}

		int ThreeBytes()
		{
			return Byte() | (Byte() << 8) | (Byte() << 16);
		}

		static object Decode(Column c, byte[] b)
		{
			switch (c.Type)
			{
				case Column.NVarChar: case Column.NChar: case Column.NText: return Encoding.Unicode.GetString(b);
				case Column.VarChar: case Column.Char: case Column.Text: return Ansi.GetString(b);
				default: return b;
			}
		}

		object Fixed(Column c, int len)
		{
			switch (c.Type)
			{
				case Column.IntN:
					if (len == 1) return (long)Byte();
					if (len == 2) return (long)(short)UShort();
					if (len == 4) return (long)Int();
					return Long();
				case Column.BitN: return Byte() != 0;
				case Column.FltN:
					if (len == 4) { float f = BitConverter.ToSingle(m_Data, m_Pos); m_Pos += 4; return (double)f; }
					double d = BitConverter.ToDouble(m_Data, m_Pos); m_Pos += 8; return d;
				case Column.MoneyN:
					if (len == 4) return Int() / 10000m;
					long hi = (long)Int() << 32;
					long lo = (uint)Int();
					return (hi | lo) / 10000m;
				case Column.DateTimeN:
					if (len == 4) { int days4 = UShort(); int mins = UShort(); return new DateTime(1900, 1, 1).AddDays(days4).AddMinutes(mins); }
					int days = Int();
					uint ticks = (uint)Int();
					return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
				case Column.Guid: return new Guid(Bytes(16));
				case Column.DecimalN: case Column.NumericN:
					bool positive = Byte() == 1;
					int[] parts = new int[4];
					for (int i = 0; i < (len - 1) / 4; i++) parts[i] = Int();
					decimal m = new decimal(parts[0], parts[1], parts[2], !positive, c.Scale);
					return m;
			}
			throw new TsqlException(50000, "TDS type 0x" + c.Type.ToString("X2") + " is not read by the stand-in.");
		}
	}
}
