/*
 * Turns rule query results into a chart payload. The payload is either an XML document with a
 * categories list and one dataset element of set values per series, or the same counts as CSV text
 * inside a data element. Reading Response first decides whether the tables of a single rule form
 * the series. Then toXML or toCSV writes the header, builds the categories table, fills it with
 * summed counts in getDatasets and appends the footer. With TimestampGrouping, getCategory maps
 * each row's startTime to a label that getCategories must also have produced for the same Type and
 * UnitType; without it, each table or rule is one category holding its total count.
 */
using System;
using System.Data;
using System.Xml;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Collections;
using System.Security;
using System.Data.SqlClient;
using CardioLog.API;

namespace CardioLog.Data {
	public class FlexChart {

		/// <summary>
		/// Span used for weeks and quarters. For a week, To is From plus six days; for a quarter,
		/// To is its last day. getCategory tests a value against both ends inclusively.
		/// </summary>
		public class Range {
			public DateTime From;
			public DateTime To;
			public Range(DateTime from, DateTime to) {
				From = from;
				To = to;
			}
		}
		public Call Call;
		public string Title = null;
		public string Subtitle = null;
		public string FullTitle = null;
		/// <summary>
		/// Type is the overall chart period and UnitType the bucket size. Each pair picks one
		/// labelling branch in getCategories and the matching branch in getCategory.
		/// </summary>
		public PeriodType Type;
		public PeriodType UnitType;
		/// <summary>
		/// Rules gives the rule count written in XML output, and its active rules fill the series
		/// when grouping several rules by time. RulesInQuery is indexed in step with Datasets and
		/// gives each series its RuleId, title, series type and secondary-axis flag.
		/// </summary>
		public CardioLog.API.Rule[] Rules;
		public CardioLog.API.Rule[] RulesInQuery;
		public bool Dual = false;
		/// <summary>
		/// Written into the cached attribute of the data element as True or False.
		/// </summary>
		public bool Cached = false;
		public string Prefs = string.Empty;
		/// <summary>
		/// Working table with a category column plus either one string column per series (a RuleId
		/// or a table name) or a single value column when not grouping by timestamp. It has one row
		/// per label.
		/// </summary>
		private DataTable categories;
		private string header;
		private string footer;
		public string Error = string.Empty;
		private Call.ParseType parseType;
		private string response = string.Empty;
		/// <summary>
		/// Each entry is cast to DataSet, and its rows need a count column, plus a startTime column
		/// when grouping by timestamp.
		/// </summary>
		public ArrayList Datasets;
		public bool TimestampGrouping = false;
		/// <summary>
		/// Set by Response before any output. It is true when there is one rule and one DataSet
		/// with at least one table; then each table of that DataSet becomes a series or category
		/// instead of each rule.
		/// </summary>
		private bool multipleTablesInRule;
		/// <summary>
		/// Bounds of the chart that label ranges are derived from. getCategories moves StartTime
		/// forward one minute for minute buckets over a day.
		/// </summary>
		public DateTime StartTime = DateTime.MinValue;
		public DateTime EndTime = DateTime.MinValue;
		/// <summary>
		/// Title and Subtitle default to empty when the call has no title or subtitle parameter.
		/// </summary>
		public FlexChart(Call call, Call.ParseType type) {
			this.Call = call;
			parseType = type;
			Title = call.GetParam("title", "");
			Subtitle = call.GetParam("subtitle", "");
			categories = new DataTable();
		}

		/// <summary>
		/// toXML and toCSV read this right after Header. getCategories adds columns and rows to the
		/// shared categories table, so the read must come before getDatasets fills the table, and
		/// only once per instance, since the columns are added again on each read.
		/// </summary>
		public string Categories {
			get {
				return getCategories();
			}
		}

		public string Header {
			get {
				return getHeader();
			}
		}

		public string Footer {
			get {
				return getFooter();
			}
		}

		/// <summary>
		/// Writes a line of series names, then one line per category row with its label and each
		/// series count, joined by commas. Each field is CSV-quoted and then XML-escaped because
		/// the text becomes the content of the data element that is loaded as XML. Categories
		/// returns nothing for CSV, so it only builds the table here.
		/// </summary>
		private string toCSV() {
			StringBuilder res = new StringBuilder();
			res.Append(Header);
			res.Append(Categories);
			ArrayList datasets = getDatasets();
			for (int i = 0; i < datasets.Count; i++) {
				// Each series is named as in toXML: with one rule returning several tables over time,
				// by its table (Table1 by the rule's title).
				string key = (multipleTablesInRule && TimestampGrouping && ((DataSet)Datasets[0]).Tables[i].TableName.Equals("Table1") == false) ?
					((DataSet)Datasets[0]).Tables[i].TableName : RulesInQuery[multipleTablesInRule ? 0 : i].Title;
				res.Append("," + xmlEscape(csvField(key)));
			}
			res.AppendFormat("\n");
			// The column order of the categories table sets the row layout: category first, then
			// the series columns in the order getCategories added them.
			DataRowCollection rows = categories.Rows;
			for (int i = 0; i < rows.Count; i++) {
				for (int j = 0; j < categories.Columns.Count; j++) {
					res.Append((j != 0 ? "," : "") + xmlEscape(csvField(rows[i][categories.Columns[j].ColumnName].ToString())));
				}
				res.AppendFormat("\n");
			}
			res.Append(Footer);
			response = res.ToString();
			return response;
		}

		/// <summary>
		/// Writes the categories, then one dataset element per series wrapping the set lines that
		/// getDatasets built.
		/// </summary>
		private string toXML() {
			StringBuilder res = new StringBuilder();
			res.Append(Header);
			res.Append(Categories);
			ArrayList datasets = getDatasets();
			for (int i = 0; i < datasets.Count; i++) {
				// When the tables of one rule are the series, they all share that rule's id, type
				// and axis; only the name varies by table.
				if (multipleTablesInRule) {
					string key = (TimestampGrouping && ((DataSet)Datasets[0]).Tables[i].TableName.Equals("Table1") == false) ?
						((DataSet)Datasets[0]).Tables[i].TableName : RulesInQuery[0].Title;
					res.AppendFormat("<dataset ruleId='{0}' seriesname='{1}' type='{2}'{3}>\n{4}</dataset>\n",
						xmlEscape(Convert.ToString(RulesInQuery[0].RuleId)), xmlEscape(key), xmlEscape(Convert.ToString(RulesInQuery[0].SeriesType)),
						(RulesInQuery[0].Dual ? " yaxis='Secondary'" : ""), datasets[i]);
				} else {
					// Without TimestampGrouping there is a single series, index 0, named by the
					// chart Title and carrying the first rule's id.
					string key = TimestampGrouping ? RulesInQuery[i].Title : Title;
					res.AppendFormat("<dataset ruleId='{0}' seriesname='{1}' type='{2}'{3}>\n{4}</dataset>\n",
						xmlEscape(Convert.ToString(RulesInQuery[i].RuleId)), xmlEscape(key), xmlEscape(Convert.ToString(RulesInQuery[i].SeriesType)),
						(RulesInQuery[i].Dual ? " yaxis='Secondary'" : ""), datasets[i]);
				}
			}
			// Only XML, not DATA, gets the time bounds and the count of all Rules.
			if (parseType == Call.ParseType.XML) {
				res.AppendFormat("<startTime>{0}</startTime><endTime>{1}</endTime><rules>{2}</rules>", StartTime, EndTime, Rules.Length);
			}
			res.Append(Footer);
			response = res.ToString();
			return response;
		}

		/// <summary>
		/// Works in two passes. The first adds each source row's count into the matching category
		/// row and column; the second turns each category row into one set line per series. Returns
		/// one string per series, in table or dataset order. Rows whose label has no category row
		/// are dropped.
		/// </summary>
		private ArrayList getDatasets() {
			ArrayList datasets = new ArrayList();
			if (TimestampGrouping) {
				if (multipleTablesInRule) {
					for (int dstbl = 0; dstbl < ((DataSet)Datasets[0]).Tables.Count; dstbl++) {
						DataRowCollection rows = ((DataSet)Datasets[0]).Tables[dstbl].Rows;
						for (int i = 0; i < rows.Count; i++) {
							// Labels each row by its own time, with no shift, since all the tables
							// come from one rule.
							string category = getCategory(DateTime.Parse(Convert.ToString(rows[i]["startTime"])));
							DataRow[] d = categories.Select("category='" + category + "'");
							if (d.Length > 0) {
								string currentValue = d[0][((DataSet)Datasets[0]).Tables[dstbl].TableName].ToString();
								// Cells start as the string 0 from addCategory, so 0 means empty
								// and the count is copied in; otherwise it is added, e.g. 3 then 4
								// gives 7. A non-integer cell or count is rethrown with a prefix.
								if (currentValue.Equals("0") == false) {
									try {
										int num = Convert.ToInt32(currentValue);
										d[0][((DataSet)Datasets[0]).Tables[dstbl].TableName] = num + Convert.ToInt32(rows[i]["count"].ToString());
									} catch (Exception exc) {
										throw new Exception("currentValue not empty - " + exc.Message);
									}
								} else {
									d[0][((DataSet)Datasets[0]).Tables[dstbl].TableName] = rows[i]["count"];
								}
							}
						}
						// Placeholder for the set lines of this series, filled in the second pass.
						datasets.Add(string.Empty);
					}
				} else {
					for (int dst = 0; dst < Datasets.Count; dst++) {
						DataRowCollection rows = ((DataSet)Datasets[dst]).Tables[0].Rows;
						for (int i = 0; i < rows.Count; i++) {
							// Shifts the row's time by the gap between the chart's StartTime and
							// the rule's own StartTime, so a rule over an earlier period lands on
							// the same labels. For example, rows of a rule starting seven days
							// before the chart move forward seven days.
							string category = getCategory(DateTime.Parse(Convert.ToString(rows[i]["startTime"])), RulesInQuery[dst].StartTime);
							DataRow[] d = categories.Select("category='" + category + "'");
							if (d.Length > 0) {
								string currentValue = d[0][RulesInQuery[dst].RuleId.ToString()].ToString();
								if (currentValue.Equals("0") == false) {
									try {
										int num = Convert.ToInt32(currentValue);
										d[0][RulesInQuery[dst].RuleId.ToString()] = num + Convert.ToInt32(rows[i]["count"].ToString());
									} catch (Exception exc) {
										throw new Exception("currentValue not empty - " + exc.Message);
									}
								} else {
									d[0][RulesInQuery[dst].RuleId.ToString()] = rows[i]["count"];
								}
							}
						}
						datasets.Add(string.Empty);
					}
				}
			} else {
				// There is only one series here, and each category row is one table or rule
				// holding its total.
				datasets.Add(string.Empty);
				if (multipleTablesInRule) {
					for (int dstbl = 0; dstbl < ((DataSet)Datasets[0]).Tables.Count; dstbl++) {
						DataRowCollection rows = ((DataSet)Datasets[0]).Tables[dstbl].Rows;
						for (int i = 0; i < rows.Count; i++) {
							string category = ((DataSet)Datasets[0]).Tables[dstbl].TableName;
							// Single quotes are doubled so the name is a valid literal in a
							// DataTable filter.
							DataRow[] d = categories.Select("category='" + (category ?? string.Empty).Replace("'", "''") + "'");
							if (d.Length > 0) {
								int num = Convert.ToInt32(d[0]["value"].ToString());
								// The count must be non-empty and digits only; a minus sign or a
								// decimal point throws.
								if (rows[i]["count"].ToString().Equals(string.Empty)) {
									throw new Exception("Invalid value in count column: value is null");
								}
								if (System.Text.RegularExpressions.Regex.Match(rows[i]["count"].ToString(), "[^0-9]").Success) {
									throw new Exception("Invalid value in count column: " + rows[i]["count"].ToString());
								}
								num += Convert.ToInt32(rows[i]["count"].ToString());
								d[0]["value"] = num;
							}
						}
					}
				} else {
					for (int dst = 0; dst < Datasets.Count; dst++) {
						DataRowCollection rows = ((DataSet)Datasets[dst]).Tables[0].Rows;
						for (int i = 0; i < rows.Count; i++) {
							// Each dataset's rows go to the category named by its rule's title;
							// rules with equal titles add into the first such row.
							string category = RulesInQuery[dst].Title;
							DataRow[] d = categories.Select("category='" + (category ?? string.Empty).Replace("'", "''") + "'");
							if (d.Length > 0) {
								int num = Convert.ToInt32(d[0]["value"].ToString());
								if (rows[i]["count"].ToString().Equals(string.Empty)) {
									throw new Exception("Invalid value in count column: value is null");
								}
								if (System.Text.RegularExpressions.Regex.Match(rows[i]["count"].ToString(), "[^0-9]").Success) {
									throw new Exception("Invalid value in count column: " + rows[i]["count"].ToString());
								}
								num += Convert.ToInt32(rows[i]["count"].ToString());
								d[0]["value"] = num;
							}
						}
					}
				}
			}

			// Second pass: category rows, in label order, each append one set line to every
			// series.
			DataRowCollection categs = categories.Rows;
			for (int c = 0; c < categs.Count; c++) {
				int j = 0;
				if (TimestampGrouping) {
					if (multipleTablesInRule) {
						for (int dstbl = 0; dstbl < ((DataSet)Datasets[0]).Tables.Count; dstbl++) {
							datasets[j] = datasets[j] + "\t<set value='" + categs[c][((DataSet)Datasets[0]).Tables[dstbl].TableName] + "' />\n";
							j++;
						}
					} else {
						// Walks Rules, not RulesInQuery, and counts only active rules; the column
						// of the j-th active rule fills the j-th series.
						for (int dst = 0; dst < Rules.Length; dst++) {
							if (Rules[dst].IsActive) {
								if (datasets.Count <= j)
									return datasets;
								datasets[j] = datasets[j] + "\t<set value='" + categs[c][Rules[dst].RuleId.ToString()] + "' />\n";
								j++;
							}
						}
					}
				} else {
					datasets[0] = datasets[0] + "\t<set value='" + categs[c]["value"] + "' />\n";
				}
			}
			return datasets;
		}

		/// <summary>
		/// Row for one table or rule when not grouping by time; its total starts at 0.
		/// </summary>
		private void addValueCategory(string value) {
			DataRow dr = categories.NewRow();
			dr["category"] = value;
			dr["value"] = 0;
			categories.Rows.Add(dr);
		}

		/// <summary>
		/// Adds a label row with 0 in each series column. The column names must match those
		/// getCategories added, either RuleId strings or table names. Null rules are skipped
		/// because they have no column.
		/// </summary>
		private void addCategory(string value, string hoverText) {
			DataRow dr = categories.NewRow();
			dr["category"] = value;
			if (multipleTablesInRule) {
				for (int i = 0; i < ((DataSet)Datasets[0]).Tables.Count; i++) {
					dr[((DataSet)Datasets[0]).Tables[i].TableName] = 0;
				}
			} else {
				for (int i = 0; i < RulesInQuery.Length; i++) {
					if (RulesInQuery[i] != null) {
						dr[RulesInQuery[i].RuleId.ToString()] = 0;
					}
				}
			}
			categories.Rows.Add(dr);
		}

		private void addCategory(string value) {
			addCategory(value, value);
		}

		/// <summary>
		/// Null becomes empty; otherwise the five XML special characters become entities, so the
		/// value fits in both attributes and text.
		/// </summary>
		private static string xmlEscape(string value) {
			return value == null ? string.Empty : SecurityElement.Escape(value);
		}

		/// <summary>
		/// A CSV field: in quotes, its quotes doubled, when it holds a comma, a quote or a line break.
		/// </summary>
		internal static string csvField(string value) {
			return value == null || value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Returns two-symbolic value, e.g.: '1' -> '01', '12' -> '12'
		/// </summary>
		private string lpad(string value) {
			return (value.Length == 1 ? "0" : "") + value;
		}

		/// <summary>
		/// Adds StartTime minus startTime to value before labelling; the shift is zero when the
		/// rule starts with the chart.
		/// </summary>
		private string getCategory(DateTime value, DateTime startTime) {
			return getCategory(value.AddTicks(StartTime.Subtract(startTime).Ticks));
		}

		/// <summary>
		/// Labels a point in time. Each branch must give exactly the text getCategories used for
		/// the same Type and UnitType, or the row finds no category and is dropped.
		/// </summary>
		private string getCategory(DateTime value) {
			switch (UnitType) {
				case PeriodType.MINUTE:
					if (Type == PeriodType.HOUR) {
						// e.g. minute 7 gives 07.
						return lpad(value.Minute.ToString());
					} else {
						return value.ToString("HH:mm");
					}
				case PeriodType.HOUR:
					if (Type == PeriodType.DAY) {
						return value.ToString("HH:00");
					} else if (Type == PeriodType.HOUR) {
						return value.ToString("HH:00");
					} else {
						// Uses the same 24-hour test as getCategories, so longer spans put the
						// date in the label to keep the same hour on different days apart.
						if (EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour <= 24) {
							return value.ToString("HH:00");
						} else {
							return value.ToString("yyyyMMddHH");
						}
					}
				case PeriodType.DAY:
					if (Type == PeriodType.WEEK) {
						// First three letters of the DayOfWeek name plus a dot, e.g. Mon.
						return value.DayOfWeek.ToString().Substring(0, 3) + ".";
					} else {
						return value.ToString("yyyyMMdd");
					}
				case PeriodType.WEEK:
					if (Type == PeriodType.MONTH) {
						// Uses the weeks of the chart's month. A time before their first week is
						// matched among the weeks of its own month instead, and the week at the
						// same index in the chart's month names it.
						ArrayList weeks = getWeeks(StartTime);
						ArrayList result = getWeeks(value >= ((Range)weeks[0]).From ? StartTime : value);
						for (int i = 0; i < result.Count; i++) {
							Range r = (Range)result[i];
							if (value >= r.From && value <= r.To && weeks.Count > i) {
								Range w = (Range)weeks[i];
								return lpad(w.From.Day.ToString()) + "/" +
									lpad(w.From.Month.ToString()) + "-" +
									lpad(w.To.Day.ToString()) + "/" +
									lpad(w.To.Month.ToString());
							}
						}
						// When no week matches, returns the day of the month, which matches no
						// week label.
						return value.Day.ToString();
					} else {
						ArrayList weeks = getWeeksInRange(StartTime, EndTime);
						for (int i = 0; i < weeks.Count; i++) {
							if ((value >= ((Range)weeks[i]).From && value <= ((Range)weeks[i]).To)) {
								Range w = (Range)weeks[i];
								return lpad(w.From.Day.ToString()) + "/" +
									lpad(w.From.Month.ToString()) + "-" +
									lpad(w.To.Day.ToString()) + "/" +
									lpad(w.To.Month.ToString());
							}
						}
						return value.Day.ToString();
					}
				case PeriodType.MONTH:
					return lpad(value.Month.ToString()) + "/" + value.Year;
				case PeriodType.QUARTER:
					// Labels the quarter holding value, e.g. any day of May gives 04-06/ followed
					// by the year.
					Range quarter = AlignDateToQuarter(value);
					return
						lpad(quarter.From.Month.ToString()) + "-" +
						lpad(quarter.To.Month.ToString()) + "/" +
						quarter.From.Year;
				default: return string.Empty;
			}
		}

		/// <summary>
		/// Builds the categories table and, for XML and DATA, the categories element listing each
		/// label in row order.
		/// </summary>
		private string getCategories() {
			categories.Columns.Add("category");
			if (TimestampGrouping) {
				if (multipleTablesInRule) {
					for (int i = 0; i < ((DataSet)Datasets[0]).Tables.Count; i++) {
						categories.Columns.Add(((DataSet)Datasets[0]).Tables[i].TableName);
					}
				} else {
					for (int i = 0; i < RulesInQuery.Length; i++) {
						if (RulesInQuery[i] != null)
							categories.Columns.Add(RulesInQuery[i].RuleId.ToString());
					}
				}

				switch (UnitType) {
					case PeriodType.MINUTE:
						if (Type == PeriodType.HOUR) {
							for (int i = 0; i < 60; i++) {
								addCategory(lpad(i.ToString()));
							}
						} else {
							// For a day of minutes, StartTime moves forward one minute; later
							// labelling and the XML startTime use the changed field.
							if (Type == PeriodType.DAY) {
								StartTime = StartTime.AddMinutes(1);
							}
							// One row per whole minute from StartTime, with the end excluded.
							for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerMinute; i++) {
								DateTime dt = StartTime.AddMinutes(i);
								addCategory(dt.ToString("HH:mm"));
							}
						}
						break;
					case PeriodType.HOUR:
						if (Type == PeriodType.DAY) {
							// 24 fixed labels, 00:00 to 23:00.
							for (int i = 0; i < 24; i++) {
								addCategory(lpad(i.ToString()) + ":00");
							}
						} else {
							// Up to 24 hours the label is the hour of day; longer spans add the
							// date, matching getCategory.
							if (EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour <= 24) {
								for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour; i++) {
									DateTime dt = StartTime.AddHours(i);
									addCategory(dt.ToString("HH:00"));
								}
							} else {
								for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour; i++) {
									DateTime dt = StartTime.AddHours(i);
									addCategory(dt.ToString("yyyyMMddHH"));
								}
							}
						}
						break;
					case PeriodType.DAY:
						if (Type == PeriodType.DAY) {
							// Includes the end day: a span of two whole days gives three rows.
							for (int i = 0; i <= EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerDay; i++) {
								DateTime dt = StartTime.AddDays(i);
								addCategory(dt.ToString("yyyyMMdd"));
							}
						} else if (Type == PeriodType.WEEK) {
							// DayOfWeek 0 is Sunday, so the rows run Sun. to Sat.
							for (int i = 0; i < 7; i++) {
								addCategory(((DayOfWeek)i).ToString().Substring(0, 3) + ".");
							}
						} else if (Type == PeriodType.MONTH) {
							// One row per day, counted from StartTime, up to the day of the month
							// of EndTime; e.g. an end on the 30th gives 30 rows.
							for (int i = 0; i < EndTime.Day; i++) {
								DateTime r = StartTime.AddDays(i);
								addCategory(r.ToString("yyyyMMdd"));
							}
						} else {
							for (int i = 0; i <= EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerDay; i++) {
								DateTime dt = StartTime.AddDays(i);
								addCategory(dt.ToString("yyyyMMdd"));
							}
						}
						break;
					case PeriodType.WEEK:
						if (Type == PeriodType.MONTH) {
							ArrayList weeks = getWeeks(StartTime);
							for (int i = 0; i < weeks.Count; i++) {
								Range w = (Range)weeks[i];
								addCategory(
									lpad(w.From.Day.ToString()) + "/" +
									lpad(w.From.Month.ToString()) + "-" +
									lpad(w.To.Day.ToString()) + "/" +
									lpad(w.To.Month.ToString())
									);
							}
						} else {
							DateTime endt = EndTime;
							// For a quarter, the weeks run to the last day of the three months
							// starting at StartTime's month, e.g. a start in April ends on June
							// 30.
							if (Type == PeriodType.QUARTER) {
								DateTime startDate = new DateTime(StartTime.Year, StartTime.Month, 1, 0, 0, 0);
								DateTime endDate = startDate.AddMonths(3);
								endt = endDate.AddDays(-1);
							}
							ArrayList weeks = getWeeksInRange(StartTime, endt);
							for (int i = 0; i < weeks.Count; i++) {
								Range w = (Range)weeks[i];
								addCategory(
									lpad(w.From.Day.ToString()) + "/" +
									lpad(w.From.Month.ToString()) + "-" +
									lpad(w.To.Day.ToString()) + "/" +
									lpad(w.To.Month.ToString())
									);
							}
						}
						break;
					case PeriodType.MONTH:
						// Twelve labels, 01 to 12, each with StartTime's year.
						if (Type == PeriodType.YEAR) {
							for (int i = 1; i < 13; i++) {
								addCategory(lpad(i.ToString()) + "/" + StartTime.Year);
							}
						} else if (Type == PeriodType.QUARTER) {
							// Three months from StartTime, all labelled with StartTime's year.
							for (int i = 0; i < 3; i++) {
								DateTime stDate = StartTime.AddMonths(i);
								int month = stDate.Month;
								addCategory(lpad(month.ToString()) + "/" + StartTime.Year);
							}
						} else {
							// The span's ticks, read as a date from year 1, give a month count.
							// For example, a 45-day span is the 15th of February of year 1, so i
							// runs 0 to 2 and three months are added from StartTime's month.
							DateTime span = new DateTime(EndTime.Subtract(StartTime).Ticks);
							for (int i = 0; i <= ((span.Year - 1) * 12) + span.Month; i++) {
								addCategory(lpad((StartTime.AddMonths(i)).Month.ToString()) + "/" + (StartTime.AddMonths(i)).Year);
							}
						}
						break;
					case PeriodType.QUARTER:
						if (Type == PeriodType.YEAR) {
							// Four labels from StartTime in steps of three months, each paired
							// with its third month; e.g. a January start gives 01-03, 04-06, 07-09
							// and 10-12.
							for (int i = 0; i < 4; i++) {
								addCategory(
									lpad((StartTime.AddMonths(i * 3)).Month.ToString()) + "-" +
									lpad((StartTime.AddMonths((i * 3) + 2)).Month.ToString()) + "/" +
									(StartTime.Year));
							}
						} else {
							// The label year is that of the quarter's third month, which equals
							// the year of its first month because quarters start in January,
							// April, July or October.
							ArrayList quarters = getQuartersInRange(StartTime, EndTime);
							for (int i = 0; i < quarters.Count; i++) {
								Range w = (Range)quarters[i];
								addCategory(
									lpad(w.From.Month.ToString()) + "-" +
									lpad(w.From.AddMonths(2).Month.ToString()) + "/" +
									w.From.AddMonths(2).Year
									);
							}
						}
						break;
				}
			} else {
				// When not grouping by time, there is one row per table or rule name, holding its
				// total.
				categories.Columns.Add("value");
				if (multipleTablesInRule) {
					for (int i = 0; i < ((DataSet)Datasets[0]).Tables.Count; i++) {
						addValueCategory(((DataSet)Datasets[0]).Tables[i].TableName);
					}
				} else {
					for (int i = 0; i < RulesInQuery.Length; i++) {
						if (RulesInQuery[i] != null)
							addValueCategory(RulesInQuery[i].Title);
					}
				}
			}

			StringBuilder res = new StringBuilder(string.Empty);
			// CSV skips this element; its labels are written from the table rows instead.
			if (parseType == Call.ParseType.XML || parseType == Call.ParseType.DATA) {
				res.AppendFormat("<categories>\n");
				DataRowCollection rows = categories.Rows;
				for (int i = 0; i < rows.Count; i++) {
					res.Append("\t<category name='" + xmlEscape(Convert.ToString(rows[i]["category"])) + "'/>\n");
				}
				res.AppendFormat("</categories>\n");
			}
			return res.ToString();
		}

		/// <summary>
		/// m - (m - 1) % 3 is the first month of the quarter, e.g. 5 - 1 = 4. The end is the day
		/// before three months later, June 30 for April.
		/// </summary>
		private Range AlignDateToQuarter(DateTime value) {
			int m = value.Month;
			DateTime startDate = new DateTime(value.Year, m - (m - 1) % 3, 1, 0, 0, 0);
			DateTime endDate = startDate.AddMonths(3).AddDays(-1);
			return new Range(startDate, endDate);
		}

		/// <summary>
		/// Starts at the quarter holding start and adds each quarter whose first day is before end;
		/// e.g. a start in February and an end at midnight on July 1 give only the January and
		/// April quarters.
		/// </summary>
		private ArrayList getQuartersInRange(DateTime start, DateTime end) {
			ArrayList res = new ArrayList();
			int m = start.Month;
			DateTime startDate = new DateTime(start.Year, m - (m - 1) % 3, 1, 0, 0, 0);
			while (startDate < end) {
				DateTime qs = startDate.AddMonths(3);
				DateTime qe = qs.AddDays(-1);
				res.Add(new Range(startDate, qe));
				startDate = startDate.AddMonths(3);
			}
			return res;
		}

		/// <summary>
		/// Sunday-to-Saturday weeks covering start through end: start moves back to its Sunday and
		/// end forward to its Saturday, and each From keeps start's time of day.
		/// </summary>
		private ArrayList getWeeksInRange(DateTime start, DateTime end) {
			ArrayList res = new ArrayList();
			DateTime sdate = start.AddDays(-(int)start.DayOfWeek);
			DateTime edate = end.AddDays(6 - (int)end.DayOfWeek);
			while (sdate < edate) {
				DateTime weekend = sdate.AddDays(6);
				res.Add(new Range(sdate, weekend));
				sdate = sdate.AddDays(7);
			}
			return res;
		}

		/// <summary>
		/// Sunday-started weeks, from the one holding the month's first day to the last week
		/// starting in that month. The second condition lets January begin with a week starting in
		/// December of the year before.
		/// </summary>
		private ArrayList getWeeks(DateTime now) {
			ArrayList res = new ArrayList();
			DateTime sdate = new DateTime(now.Year, now.Month, 1);
			sdate = sdate.AddDays(-(int)sdate.DayOfWeek);
			while ((sdate.Month <= now.Month && sdate.Year == now.Year)
					|| (sdate.Month > now.Month && sdate.Year < now.Year)) {
				DateTime weekend = sdate.AddDays(6);
				res.Add(new Range(sdate, weekend));
				sdate = sdate.AddDays(7);
			}
			return res;
		}

		private string getHeader() {
			// A bool formats as True or False.
			header = "<data cached='" + Cached + "'>";
			return header;
		}

		private string getFooter() {
			footer = "</data>";
			return footer;
		}

		/// <summary>
		/// Builds the output document on each read. multipleTablesInRule must be set first, since
		/// the categories, series and names all branch on it. Unknown parse types give an empty
		/// element.
		/// </summary>
		public XmlNode Response {
			get {
				XmlDocument xdoc = new XmlDocument();
				// Tables.Count > 0 is enough, so one rule with a single table also takes the table
				// path.
				if ((Rules.Length == 1) && (Datasets.Count == 1) && (((DataSet)Datasets[0]).Tables.Count > 0)) {
					multipleTablesInRule = true;
				} else {
					multipleTablesInRule = false;
				}
				switch (parseType) {
					case Call.ParseType.XML:
						xdoc.LoadXml(toXML());
						break;
					case Call.ParseType.CSV:
						xdoc.LoadXml(toCSV());
						break;
					case Call.ParseType.DATA:
						xdoc.LoadXml(toXML());
						break;
					default:
						xdoc.LoadXml("<empty/>");
						break;
				}
				// Returns the node for the document itself.
				return xdoc.SelectSingleNode(".");
			}
		}

		public static string ToExcel(XmlDocument xml) {
			StringBuilder sb = new StringBuilder(string.Empty);
			return sb.ToString();
		}
	}
}
