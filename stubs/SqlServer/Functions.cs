// A stand-in for SQL Server, for this project's development and tests only: the T-SQL functions and the
// `+` operator given to SQLite as functions, and the conversions between T-SQL types and SQLite values.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
	internal static class Functions
	{
		public const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
		const string c_DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		static readonly Regex s_DateLike = new Regex(@"^\s*(\d{4}-\d{1,2}-\d{1,2}([ T]\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?)?|\d{1,2}/\d{1,2}/\d{4}( \d{1,2}:\d{2}(:\d{2}(\.\d+)?)?( ?[AaPp][Mm])?)?|\d{8})\s*$");
		static readonly Regex s_Stored = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d{1,3})?$");

		public static void Register()
		{
			SqliteFunction.RegisterFunction(typeof(AddFunction));
			SqliteFunction.RegisterFunction(typeof(CastFunction));
			SqliteFunction.RegisterFunction(typeof(DateAddFunction));
			SqliteFunction.RegisterFunction(typeof(DateDiffFunction));
			SqliteFunction.RegisterFunction(typeof(DatePartFunction));
			SqliteFunction.RegisterFunction(typeof(NewIdFunction));
			SqliteFunction.RegisterFunction(typeof(RightFunction));
			SqliteFunction.RegisterFunction(typeof(CharIndexFunction));
		}

		#region Dates
		public static string FormatDate(DateTime d)
		{
			return d.ToString(c_DateFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>Reads a date written as SQL Server reads string literals (ISO, yyyyMMdd, or US m/d/yyyy).</summary>
		public static bool TryParseDate(string s, out DateTime d)
		{
			d = DateTime.MinValue;
			if (s == null || !s_DateLike.IsMatch(s)) return false;
			s = s.Trim();
			if (s.Length == 8 && s.IndexOf('-') < 0 && s.IndexOf('/') < 0)
				return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
			return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
		}

		/// <summary>True for text in the form datetime values are kept in.</summary>
		public static bool IsStoredDate(string s)
		{
			return s_Stored.IsMatch(s);
		}

		public static DateTime ToDate(object v)
		{
			if (v is DateTime) return (DateTime)v;
			if (v is long || v is double || v is int) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
			DateTime d;
			if (TryParseDate(v as string, out d)) return d;
			throw new FormatException("Conversion failed when converting date and/or time from character string.");
		}

		static string Part(object p)
		{
			switch (p.ToString().ToLowerInvariant())
			{
				case "yy": case "yyyy": case "year": return "year";
				case "qq": case "q": case "quarter": return "quarter";
				case "mm": case "m": case "month": return "month";
				case "dy": case "y": case "dayofyear": return "dayofyear";
				case "dd": case "d": case "day": return "day";
				case "wk": case "ww": case "week": return "week";
				case "dw": case "w": case "weekday": return "weekday";
				case "hh": case "hour": return "hour";
				case "mi": case "n": case "minute": return "minute";
				case "ss": case "s": case "second": return "second";
				case "ms": case "millisecond": return "millisecond";
			}
			throw new ArgumentException("'" + p + "' is not a recognized datepart option.");
		}

		public static long DatePart(string part, DateTime d)
		{
			switch (Part(part))
			{
				case "year": return d.Year;
				case "quarter": return (d.Month - 1) / 3 + 1;
				case "month": return d.Month;
				case "dayofyear": return d.DayOfYear;
				case "day": return d.Day;
				case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
				case "weekday": return (int)d.DayOfWeek + 1;
				case "hour": return d.Hour;
				case "minute": return d.Minute;
				case "second": return d.Second;
				default: return d.Millisecond;
			}
		}

		public static DateTime DateAdd(string part, long n, DateTime d)
		{
			switch (Part(part))
			{
				case "year": return d.AddYears((int)n);
				case "quarter": return d.AddMonths((int)n * 3);
				case "month": return d.AddMonths((int)n);
				case "week": return d.AddDays(n * 7);
				case "hour": return d.AddHours(n);
				case "minute": return d.AddMinutes(n);
				case "second": return d.AddSeconds(n);
				case "millisecond": return d.AddMilliseconds(n);
				default: return d.AddDays(n);
			}
		}

		/// <summary>The number of part boundaries crossed between a and b, as DATEDIFF counts them.</summary>
		public static long DateDiff(string part, DateTime a, DateTime b)
		{
			switch (Part(part))
			{
				case "year": return b.Year - a.Year;
				case "quarter": return (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3;
				case "month": return (b.Year - a.Year) * 12 + b.Month - a.Month;
				case "week": return (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
				case "hour": return (long)Math.Floor((Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours);
				case "minute": return (long)Math.Floor((Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes);
				case "second": return (long)Math.Floor((Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds);
				case "millisecond": return (long)Math.Floor((Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)).TotalMilliseconds);
				default: return (long)(b.Date - a.Date).TotalDays;
			}
		}

		static DateTime Trunc(DateTime d, long ticks)
		{
			return new DateTime(d.Ticks - d.Ticks % ticks);
		}
		#endregion

		#region Values
		/// <summary>A value as SQLite keeps it: long, double, string, byte[] or null.</summary>
		public static object ToSqlite(object v)
		{
			if (v == null || v is DBNull) return null;
			if (v is bool) return (bool)v ? 1L : 0L;
			if (v is int || v is short || v is byte || v is sbyte || v is ushort || v is uint) return Convert.ToInt64(v);
			if (v is decimal || v is float) return Convert.ToDouble(v);
			if (v is DateTime) return FormatDate((DateTime)v);
			if (v is Guid) return ((Guid)v).ToString("D");
			if (v is char[]) return new string((char[])v);
			return v;
		}

		/// <summary>Converts a SQLite value to a T-SQL type (the type's name, e.g. nvarchar(50)), as CAST does.</summary>
		public static object Cast(object v, string type, object style)
		{
			if (v == null || v is DBNull) return null;
			string baseType = type;
			int paren = type.IndexOf('(');
			if (paren >= 0) baseType = type.Substring(0, paren);
			switch (baseType)
			{
				case "int": case "bigint": case "smallint": case "tinyint": case "integer":
					if (v is string)
					{
						long l;
						if (!long.TryParse(((string)v).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
							throw new FormatException("Conversion failed when converting the varchar value '" + v + "' to data type " + baseType + ".");
						return l;
					}
					if (v is double) return (long)Math.Truncate((double)v);
					return Convert.ToInt64(v);
				case "bit":
					// A string other than "true" or "1" gives 0 in this stub, so "2" and "abc"
					// both give 0. SQL Server gives 1 for "2" and raises a conversion error for
					// "abc".
					if (v is string) return ((string)v).Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || ((string)v).Trim() == "1" ? 1L : 0L;
					return Convert.ToDouble(v) != 0 ? 1L : 0L;
				case "float": case "real":
					return Convert.ToDouble(v, CultureInfo.InvariantCulture);
				case "decimal": case "numeric": case "money": case "smallmoney":
					double dv = Convert.ToDouble(v, CultureInfo.InvariantCulture);
					int scale = baseType.EndsWith("money") ? 4 : 0;
					if (paren >= 0)
					{
						string[] ps = type.Substring(paren + 1).TrimEnd(')').Split(',');
						scale = ps.Length > 1 ? int.Parse(ps[1], CultureInfo.InvariantCulture) : 0;
					}
					return Math.Round(dv, scale, MidpointRounding.AwayFromZero);
				case "datetime": case "smalldatetime": case "date": case "datetime2":
					DateTime d = ToDate(v);
					// The date type is kept in this stub as a full datetime text at midnight, such
					// as "yyyy-MM-dd 00:00:00.000". SQL Server's date has no time part.
					return FormatDate(baseType == "date" ? d.Date : d);
				case "uniqueidentifier":
					// The text here is in lower case ("D" format). SQL Server writes
					// uniqueidentifier values in upper case. The same holds for tsql_newid below.
					return new Guid(v.ToString()).ToString("D");
				case "varbinary": case "binary": case "image":
					if (v is string) return Encoding.Unicode.GetBytes((string)v);
					return v;
			}
			string s;
			if (v is string)
			{
				s = (string)v;
				DateTime d;
				if (style != null && IsStoredDate(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) s = FormatStyle(d, Convert.ToInt32(style));
			}
			else if (v is double) s = ((double)v).ToString("0.######", CultureInfo.InvariantCulture);
			else if (v is byte[]) s = Encoding.Unicode.GetString((byte[])v);
			else s = Convert.ToString(v, CultureInfo.InvariantCulture);
			int length = 30;
			if (paren >= 0)
			{
				string len = type.Substring(paren + 1).TrimEnd(')');
				length = len == "max" ? int.MaxValue : int.Parse(len, CultureInfo.InvariantCulture);
			}
			if (baseType.EndsWith("text")) length = int.MaxValue;
			return s.Length > length ? s.Substring(0, length) : s;
		}

		static string FormatStyle(DateTime d, int style)
		{
			switch (style)
			{
				case 101: return d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
				case 103: return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
				case 112: return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
				case 23: return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				case 108: return d.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
				case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				case 121: case 21: return FormatDate(d);
				case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
				default: return d.ToString("MMM d yyyy h:mmtt", CultureInfo.InvariantCulture);
			}
		}

		/// <summary>T-SQL `+`: adds numbers, joins strings and binaries, adds days to a date.</summary>
		public static object Add(object a, object b)
		{
			if (a == null || a is DBNull || b == null || b is DBNull) return null;
			if (a is string && b is string) return (string)a + (string)b;
			if (a is byte[] && b is byte[])
			{
				byte[] r = new byte[((byte[])a).Length + ((byte[])b).Length];
				((byte[])a).CopyTo(r, 0);
				((byte[])b).CopyTo(r, ((byte[])a).Length);
				return r;
			}
			if (a is string && IsStoredDate((string)a)) return FormatDate(ToDate(a).AddDays(Convert.ToDouble(b)));
			a = Number(a);
			b = Number(b);
			if (a is long && b is long) return (long)a + (long)b;
			return Convert.ToDouble(a) + Convert.ToDouble(b);
		}

		static object Number(object v)
		{
			string s = v as string;
			if (s == null) return v;
			long l;
			if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
			double d;
			// Text such as "1.5" is read here as a double, so '1.5' + 1 gives 2.5. SQL Server
			// converts the text to int and raises a conversion error.
			if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
			throw new FormatException("Conversion failed when converting the varchar value '" + s + "' to data type int.");
		}
		#endregion
	}

	#region SQLite functions
	[SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
	public class AddFunction : SqliteFunction
	{
		public override object Invoke(object[] args) { return Functions.Add(args[0], args[1]); }
	}

	[SqliteFunction(Name = "tsql_cast", Arguments = 3, FuncType = FunctionType.Scalar)]
	public class CastFunction : SqliteFunction
	{
		public override object Invoke(object[] args) { return Functions.Cast(args[0], (string)args[1], args[2] is DBNull ? null : args[2]); }
	}

	[SqliteFunction(Name = "tsql_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
	public class DateAddFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args[1] is DBNull || args[2] is DBNull) return null;
			return Functions.FormatDate(Functions.DateAdd((string)args[0], Convert.ToInt64(args[1]), Functions.ToDate(args[2])));
		}
	}

	[SqliteFunction(Name = "tsql_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
	public class DateDiffFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args[1] is DBNull || args[2] is DBNull) return null;
			return Functions.DateDiff((string)args[0], Functions.ToDate(args[1]), Functions.ToDate(args[2]));
		}
	}

	[SqliteFunction(Name = "tsql_datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
	public class DatePartFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args[1] is DBNull) return null;
			return Functions.DatePart((string)args[0], Functions.ToDate(args[1]));
		}
	}

	[SqliteFunction(Name = "tsql_newid", Arguments = 0, FuncType = FunctionType.Scalar)]
	public class NewIdFunction : SqliteFunction
	{
		public override object Invoke(object[] args) { return Guid.NewGuid().ToString("D"); }
	}

	[SqliteFunction(Name = "tsql_right", Arguments = 2, FuncType = FunctionType.Scalar)]
	public class RightFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args[0] is DBNull || args[1] is DBNull) return null;
			string s = args[0].ToString();
			int n = Convert.ToInt32(args[1]);
			// A negative length gives an empty string in this stub. SQL Server's RIGHT raises an
			// invalid length error.
			return n >= s.Length ? s : s.Substring(s.Length - Math.Max(n, 0));
		}
	}

	[SqliteFunction(Name = "tsql_charindex", Arguments = 3, FuncType = FunctionType.Scalar)]
	public class CharIndexFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			if (args[0] is DBNull || args[1] is DBNull) return null;
			int start = Math.Max(Convert.ToInt32(args[2]), 1) - 1;
			string s = args[1].ToString();
			if (start > s.Length) return 0L;
			return (long)(s.IndexOf(args[0].ToString(), start, StringComparison.OrdinalIgnoreCase) + 1);
		}
	}
	#endregion
}
