using System;
using System.Globalization;

namespace CardioLog.API
{
	/// <summary>
	/// The "no value" values of the product's types.
	/// </summary>
	public static class Types
	{
		#region Null values

		/// <summary>
		/// No id.
		/// </summary>
		public static readonly Guid NullGuid = Guid.Empty;

		/// <summary>
		/// No date: earlier than any real one.
		/// </summary>
		public static readonly DateTime NullDateTime = DateTime.MinValue;

		/// <summary>
		/// No text.
		/// </summary>
		public static readonly string NullString = string.Empty;

		#endregion

		#region Periods

		/// <summary>
		/// The period of a rule's timeFrame code; a negative code is the previous full period.
		/// </summary>
		public static PeriodType GetPeriodType(long timeFrame)
		{
			return (PeriodType)timeFrame;
		}

		/// <summary>
		/// The bucket unit of a rule's timeInterval code (a timeFrame code gives its period's unit).
		/// </summary>
		public static PeriodType GetTimeInterval(long timeInterval)
		{
			return (PeriodType)Math.Abs(timeInterval);
		}

		/// <summary>
		/// A timeFrame_start/timeFrame_end value: "today" or a date written dd/MM/yyyy (or any invariant form).
		/// </summary>
		public static DateTime GetTimeFrame(string value)
		{
			DateTime date;
			if (value.Equals("today"))
				return DateTime.Today;
			if (DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return date;
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		#endregion
	}
}
