/*
 * Lists timer kinds: a fixed interval, or hourly through yearly periods.
 */
namespace CardioLog.Services.SystemServices
{
    public enum TimerType
    {
        Interval,
        Hourly,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
