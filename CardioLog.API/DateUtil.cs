using System;

namespace CardioLog.API
{
	/// <summary>
	/// Date helpers.
	/// </summary>
	public static class DateUtil
	{
		/// <summary>
		/// The ways the console writes dates.
		/// </summary>
		public enum CardioLogDateFormat
		{
			/// <summary>dd/MM/yyyy, as the start and end of a date range.</summary>
			CARDIOLOG_START_END
		}

		#region Methods

		/// <summary>
		/// The date written dd/MM/yyyy.
		/// </summary>
		public static DateTime ConvertToGreatBritainDate(string date)
		{
			return DateTime.ParseExact(date, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The first day of the date's month, at 00:00.
		/// </summary>
		public static DateTime GetMonthFloor(DateTime date)
		{
			return new DateTime(date.Year, date.Month, 1);
		}

		#endregion
	}
}
