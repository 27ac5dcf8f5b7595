/*
 * Builds a chart series description from an attribute-style rule string, reading id, status,
 * period, title, dual, type and isAggregated values into public fields that otherwise keep their
 * defaults. Each attribute is found by an anchored regex that spans the whole string, so
 * Regex.Replace with "$1" returns just the captured value. A numeric period then moves the time
 * window back that many units of the given PeriodType and appends the shifted window to Title.
 * Otherwise showDates can append the unshifted window through GetPeriod, which is also callable on
 * its own.
 */
using System;
using System.Text.RegularExpressions;
using CardioLog.API;

namespace CardioLog.Data
{
    public class Rule
    {
        /// <summary>
        /// Int32.MinValue stays when the rule has no matching id attribute.
        /// </summary>
        public int Id = Int32.MinValue;
        public bool Status = true;
        public DateTime StartTime;
        public DateTime EndTime;
        public string ParallelPeriod = string.Empty;
        public int Order;
        public string Title = string.Empty;
        public string Dual = string.Empty;
        public string SeriesType = "Column";
        public bool IsAggregated = true;

        public Rule(string rule, DateTime startTime, DateTime endTime, PeriodType period, PeriodType timeInterval, int order)
            : this(rule, startTime, endTime, period, timeInterval, order, false)
        {
        }
        /// <summary>
        /// Attribute names match case-insensitively, and quotes may be single or double, even
        /// repeated. Because the leading [^$]* is greedy, the last occurrence wins when a name
        /// appears twice. A rule text containing a '$' character matches no attribute at all.
        /// </summary>
        public Rule(string rule, DateTime startTime, DateTime endTime, PeriodType period, PeriodType timeInterval, int order, bool showDates)
        {
            this.StartTime = startTime;
            this.EndTime = endTime;
            this.Order = order;
            if (Regex.Match(rule, "^[^$]*id=['\"]+([0-9]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                // The id must hold digits: id="" still matches with an empty group, and
                // Convert.ToInt32 throws FormatException on it.
                this.Id = Convert.ToInt32(Regex.Replace(rule, "^[^$]*id=['\"]+([0-9]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase));
            }
            if (Regex.Match(rule, "^[^$]*status=['\"]+([onf]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                // Only lowercase "on" gives true, so "off", "ON" or an empty value give false. A
                // value with letters outside o, n and f does not match and leaves Status true.
                this.Status = Regex.Replace(rule, "^[^$]*status=['\"]+([onf]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase).Equals("on") ? true : false;
            }
            if (Regex.Match(rule, "^[^$]*period=['\"]+([0-9a-z]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                this.ParallelPeriod = Regex.Replace(rule, "^[^$]*period=['\"]+([0-9a-z]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
            }
            if (Regex.Match(rule, "^[^$]*title=['\"]+([\\w-\\/\\\\ ]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                this.Title = Regex.Replace(rule, "^[^$]*title=['\"]+([\\w-\\/\\\\ ]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
            }
            if (Regex.Match(rule, "^[^$]*dual=['\"]+([a-z]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                this.Dual = Regex.Replace(rule, "^[^$]*dual=['\"]+([a-z]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
            }
            if (Regex.Match(rule, "^[^$]*type=['\"]+([a-z]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                this.SeriesType = Regex.Replace(rule, "^[^$]*type=['\"]+([a-z]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
            }
            if (Regex.Match(rule, "^[^$]*isAggregated=['\"]+([a-z]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success)
            {
                // Only exact lowercase "true" gives true; "True" or "yes" give false.
                this.IsAggregated = Regex.Replace(rule, "^[^$]*isAggregated=['\"]+([truefals]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase).Equals("true") ? true : false;
            }
            // A non-numeric period is kept in ParallelPeriod but shifts nothing and falls through
            // to the showDates branch.
            if (!this.ParallelPeriod.Equals("") && Regex.Match(this.ParallelPeriod, "^[0-9]+$", RegexOptions.IgnoreCase).Success)
            {
                int per = Convert.ToInt32(Regex.Match(this.ParallelPeriod, "^[0-9]+$", RegexOptions.IgnoreCase).ToString());
                // Period values without a case here, such as FreeTime, leave the window and Title
                // as passed in.
                switch (period)
                {
                    case PeriodType.Hour:
                        // Example: per=3 moves the start three hours back, and the window covers
                        // one hour from there. A Title of "Visits" becomes "Visits - " plus the
                        // new start in dd/MM/yyyy HH:00 form.
                        this.StartTime = startTime.AddHours(-per);
                        this.EndTime = this.StartTime.AddHours(1);
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("dd/MM/yyyy HH:00");
                        break;

                    case PeriodType.Day:
                        this.StartTime = startTime.AddDays(-per);
                        this.EndTime = this.StartTime.AddDays(1);
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("dd/MM/yyyy");
                        break;

                    case PeriodType.Week:
                        // Unlike the other cases, the end is the passed endTime moved by the same
                        // number of weeks, so a window of any length keeps its length.
                        this.StartTime = startTime.AddDays(-1 * 7 * per);
                        this.EndTime = endTime.AddDays(-1 * 7 * per);
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("dd/MM") + "-" + this.EndTime.ToString("dd/MM");
                        break;

                    case PeriodType.Month:
                        this.StartTime = startTime.AddMonths(-per);
                        this.EndTime = this.StartTime.AddMonths(1);
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("MM/yyyy");
                        break;

                    case PeriodType.Quarter:
                        this.StartTime = startTime.AddMonths(-per * 3);
                        this.EndTime = this.StartTime.AddMonths(3);
                        // The label shows the start month and the month before the exclusive end,
                        // so a quarter starting in month 01 reads 01-03 followed by the year.
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("MM") + "-" + this.EndTime.AddMonths(-1).ToString("MM/yyyy");
                        break;

                    case PeriodType.Year:
                        this.StartTime = startTime.AddYears(-per);
                        this.EndTime = this.StartTime.AddMonths(12);
                        this.Title += (!this.Title.Equals("") ? " - " : "") + this.StartTime.ToString("yyyy");
                        break;
                }
            }
            else if (showDates)
            {
                // The local Title, which still holds any parsed title, is the prefix.
                this.Title = GetPeriod(period, Title, startTime, endTime);
            }

        }

        /// <summary>
        /// Formats a period label, prefixed by prefix and " - " when prefix is non-empty. A
        /// PeriodType without a case returns only that prefix part, which is empty for an empty
        /// prefix. The "/" in these custom formats is the current culture's date separator.
        /// </summary>
        public static string GetPeriod(PeriodType period, string prefix, DateTime startTime, DateTime endTime)
        {
            string ret = !prefix.Equals("") ? prefix + " - " : "";
            switch (period)
            {
                case PeriodType.Hour:
                    ret += startTime.ToString("dd/MM/yyyy HH:00");
                    break;

                case PeriodType.Day:
                    ret += startTime.ToString("dd/MM/yyyy");
                    break;

                case PeriodType.Week:
                    ret += startTime.ToString("dd/MM") + "-" + endTime.ToString("dd/MM");
                    break;

                case PeriodType.Month:
                    ret += startTime.ToString("MM/yyyy");
                    break;

                case PeriodType.Quarter:
                    ret += startTime.ToString("MM") + "-" + endTime.AddMonths(-1).ToString("MM/yyyy");
                    break;

                case PeriodType.Year:
                    ret += startTime.ToString("yyyy");
                    break;
                case PeriodType.FreeTime:
                    ret += startTime.ToString("dd/MM/yyyy") + "-" + endTime.ToString("dd/MM/yyyy");
                    break;
            }
            return ret;
        }
    }
}
