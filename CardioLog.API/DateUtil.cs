using System;

namespace CardioLog.API
{
	/// <summary>
	/// Date helpers.
	/// </summary>
	public static class DateUtil
	{
		#region Methods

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
