using System;

namespace CardioLog.API
{
	/// <summary>
	/// A control's time frame and bucket unit. The value is the rule's timeFrame/timeInterval code: a positive code is the
	/// period up to now, its negative the previous full period. The other names are the same periods as the renderers
	/// call them.
	/// </summary>
	public enum PeriodType : int
	{
		REALTIME = 0,
		HOURLY = 1,
		DAILY = 2,
		WEEKLY = 3,
		MONTHLY = 4,
		QUARTERLY = 5,
		YEARLY = 6,
		TIMEINTERVAL = 7,
		MINUTE = 8,

		XIDLE = -1,
		XYESTERDAY = -2,
		XLASTWEEK = -3,
		XLASTMONTH = -4,
		XLASTQUARTER = -5,
		XLASTYEAR = -6,

		HOUR = HOURLY,
		DAY = DAILY,
		WEEK = WEEKLY,
		MONTH = MONTHLY,
		QUARTER = QUARTERLY,
		YEAR = YEARLY,

		Hour = HOURLY,
		Day = DAILY,
		Week = WEEKLY,
		Month = MONTHLY,
		Quarter = QUARTERLY,
		Year = YEARLY,
		FreeTime = TIMEINTERVAL,

		Lsecond = REALTIME,
		Lminute = MINUTE,
		Lhour = HOURLY,
		Lday = DAILY,
		Lweek = WEEKLY
	}
}
