/*
 * Turns rule query results into one chart response in one of four formats: chart XML (XML and
 * DATA), CSV, or spreadsheet XML rows (XLS). Reading Response first decides whether a single rule
 * returned several tables, then dispatches to toXML, toCSV or toXLS. Each of these reads Header,
 * then Categories, which builds the categories_ DataTable with one row per time bucket, or one row
 * per rule or table when not grouping by time. Then getDatasets adds the counts from Datasets into
 * that table and turns its columns into per-series set lines. Callers must assign Rules,
 * RulesInQuery, Datasets, Type, UnitType, StartTime and EndTime before reading Response, and
 * Categories must run before getDatasets because getDatasets only fills rows that getCategories
 * created.
 */
using System;
using System.Collections;
using System.Data;
using System.Security;
using System.Text;
using System.Xml;
using CardioLog.API;

namespace CardioLog.Data
{
	/// <summary>
	/// Takes its inputs as public fields and produces output through Response. The private state
	/// (categories_, multipleTablesInRule) is filled in during that read, and later steps depend on
	/// it.
	/// </summary>
	public class Chart
	{
		#region Help classes

		/// <summary>
		/// A date span for week and quarter buckets. To is six days after From for weeks and the
		/// last day of a quarter, so callers test membership with value &gt;= From and value &lt;=
		/// To.
		/// </summary>
		public class Range
		{
			public DateTime From;
			public DateTime To;

			public Range(DateTime from, DateTime to)
			{
				From = from;
				To = to;
			}
		}

		#endregion


		#region Variables

		public Call          Call;
		public string        Title;
		public string        Subtitle;
		/// <summary>
		/// Used only in the XLS header's title row.
		/// </summary>
		public string        FullTitle;
		/// <summary>
		/// The overall period of the chart. getCategory and getCategories switch on UnitType and
		/// use Type to choose the label style inside each case.
		/// </summary>
		public PeriodType    Type;
		/// <summary>
		/// The size of one bucket, for example HOUR buckets within a DAY period.
		/// </summary>
		public PeriodType    UnitType;
		public string        Prefs = string.Empty;
		public string        Error = string.Empty;
		/// <summary>
		/// Response tests Rules.Length == 1 for the multi-table layout, and getDatasets walks the
		/// active entries of Rules to order the series columns.
		/// </summary>
		public CardioLog.API.Rule[]        Rules;
		/// <summary>
		/// Parallel to Datasets: DataSet t belongs to RulesInQuery[t]. Entries may be null, and
		/// addCategory and getCategories skip those.
		/// </summary>
		public CardioLog.API.Rule[]        RulesInQuery;
		public bool          Dual;
		/// <summary>
		/// Holds DataSet objects whose tables have a "count" column, plus a "startTime" column when
		/// TimestampGrouping is on.
		/// </summary>
		public ArrayList     Datasets;
		public bool          Cached;
		/// <summary>
		/// True splits counts into time buckets, one column per series. False gives one total per
		/// rule or table in a single "value" column.
		/// </summary>
		public bool          TimestampGrouping;
		/// <summary>
		/// getCategories may move this one minute forward for DAY periods in minute units.
		/// getCategory uses it as the base for offsets and week grids.
		/// </summary>
		public DateTime      StartTime = DateTime.MinValue;
		public DateTime      EndTime   = DateTime.MinValue;
		
		/// <summary>
		/// Rows are buckets. The first column is "category", followed by one column per rule id or
		/// table name, or a single "value" column when there is no time grouping.
		/// </summary>
		private DataTable	 categories_;
		private string       header;
		private string       footer;
		private string       response = string.Empty;
		private Call.ParseType parseType;
		/// <summary>
		/// Set by Response before formatting. It selects whether series come from the tables of
		/// Datasets[0] or from one DataSet per rule.
		/// </summary>
		private bool		 multipleTablesInRule;
		private int			 columns;

		#endregion

		#region Constructors

		/// <summary>
		/// Sets only the call, the format and the titles, with empty strings when the call lacks
		/// those params. Every other field must be assigned before Response is read.
		/// </summary>
		public Chart(Call call, Call.ParseType type)
		{
			Call      = call;
			parseType = type;

			Title     = call.GetParam("title",     "");
			Subtitle  = call.GetParam("subtitle",  "");
			categories_ = new DataTable();
		}

		#endregion

		#region Methods

		//CSV
		private string toCSV()
		{
			StringBuilder xml = new StringBuilder();

			xml.Append(this.Header);
			// Categories returns no text for CSV, but the call is still needed because it builds
			// the categories_ rows that getDatasets and the row loop below read.
			xml.Append(this.Categories);

			// The set strings are not written for CSV. The call adds the counts into categories_,
			// and its Count gives the number of series headings.
			ArrayList result = getDatasets();

			// The heading line starts with a comma, which leaves the category column's heading
			// empty. For example, two series named A and B give ",A,B".
			for (int j = 0; j < result.Count; j++)
			{
				xml.Append(","+FlexChart.csvField(seriesTitle(j)));
			}

			xml.AppendFormat("\n");

			DataRowCollection rows = categories_.Rows;
			for (int i = 0; i < rows.Count; i++)
			{
				// Each line writes the category first, then every series column in column order,
				// each passed through FlexChart.csvField.
				for (int j = 0; j < categories_.Columns.Count; j++)
				{				
					xml.Append((j!=0?",":"")+FlexChart.csvField(Convert.ToString(rows[i][categories_.Columns[j].ColumnName])));
				}
				xml.AppendFormat("\n");
			}
			response = xml.ToString();	

			return response;	
		}

		//XML
		private string toXML()
		{
			StringBuilder xml = new StringBuilder();

			xml.Append(this.Header);
			xml.Append(this.Categories);

			// result[j] holds the set lines for series j, already summed in categories_.
			ArrayList result = getDatasets();

			for (int j = 0; j < result.Count; j++)
			{

                // With one rule returning several tables, every series takes its rule id, type and
                // axis from RulesInQuery[0]. The name is the table's name when grouping by time,
                // except for Table1, which uses the rule title.
                if (multipleTablesInRule)
                {
                    string seriesname = SecurityElement.Escape((TimestampGrouping) && !((DataSet)Datasets[0]).Tables[j].TableName.Equals("Table1") ?
                        ((DataSet)Datasets[0]).Tables[j].TableName :
                        RulesInQuery[0].Title);

                    // {0} receives the set lines and {1} the escaped name. Dual adds
                    // yaxis='Secondary' to put the series on the second axis.
                    xml.AppendFormat("<dataset ruleId='" + RulesInQuery[0].RuleId + "' " +
                                "seriesname='{1}' " +
                                "type='" + RulesInQuery[0].SeriesType + "'" + (RulesInQuery[0].Dual ? " yaxis='Secondary'" : "") + ">\n{0}</dataset>\n", result[j], seriesname);
                }
                else
                {
                    // Otherwise series j maps to RulesInQuery[j]. Without time grouping,
                    // getDatasets returns a single entry, so only RulesInQuery[0] is used, and it
                    // is named by the chart Title.
                    string seriesname = SecurityElement.Escape(TimestampGrouping ? RulesInQuery[j].Title : Title);

                    xml.AppendFormat("<dataset ruleId='" + RulesInQuery[j].RuleId + "' " +
                                "seriesname='{1}' " +
                                "type='" + RulesInQuery[j].SeriesType + "'" + (RulesInQuery[j].Dual ? " yaxis='Secondary'" : "") + ">\n{0}</dataset>\n", result[j], seriesname);
                }
			}
			// Only the XML format gets the time range and rule count. DATA shares toXML but omits
			// them.
			if (parseType == CardioLog.Data.Call.ParseType.XML)
			{
				xml.AppendFormat("<startTime>{0}</startTime><endTime>{1}</endTime><rules>{2}</rules>", StartTime, EndTime, Rules.Length);
			}

			// Closes the graph element for XML. The footer is empty for DATA.
			xml.Append(this.Footer);

			response = xml.ToString();	

			return response;
		}

		private string toXLS()
		{
			StringBuilder xml = new StringBuilder();

			// Categories is read before Header here, unlike the other formats. The only
			// requirement is that it runs before getDatasets.
			string       cat  = this.Categories;
			ArrayList result  = getDatasets();

			// Stores the series count, which is also the number of heading cells written next.
			columns = result.Count;

			xml.Append(this.Header);
			xml.Append(cat);

			// The heading row has an empty cell above the category column, then one cell per
			// series name, using the same names as toXML.
			xml.Append("\t<Row>\n");
			xml.Append("\t\t<Cell ss:StyleID='s31'><Data ss:Type='String'></Data></Cell>\n");
			for (int j = 0; j < result.Count; j++)
			{
				xml.Append("\t\t<Cell ss:StyleID='s31'><Data ss:Type='String'>"+SecurityElement.Escape(seriesTitle(j))+"</Data></Cell>\n");
			}
			xml.Append("\t</Row>\n");
			
			DataRowCollection rows = categories_.Rows;
			for (int i = 0; i < rows.Count; i++)
			{
				xml.Append("\t<Row>\n");
				for (int j = 0; j < categories_.Columns.Count; j++)
				{
					
					// Only column 0 can be typed DateTime. For example, '12345678' in column 0 is
					// DateTime but Number in a series column, and '07:00' or 'Sun.' are String.
					string type = getXlsType(rows[i][categories_.Columns[j].ColumnName].ToString(), j == 0);
					
					// DateTime cells take a different style id from other data cells.
					string StyleID = (type == "DateTime") ? "s34" : "s32";

					// The value is reformatted for its type first and then escaped for XML text.
					string value = SecurityElement.Escape(formatValue(rows[i][categories_.Columns[j].ColumnName].ToString(),type));
					
					xml.AppendFormat("\t\t<Cell ss:StyleID='{0}'><Data ss:Type='{1}'>{2}</Data></Cell>\n",StyleID,type,value);
				}
				xml.Append("\t</Row>\n");
			}
			xml.Append(this.Footer);

			response = xml.ToString();
			return response;
		}

		/// <summary>
		/// Rewrites an eight-digit key into the ISO form used for DateTime cells, for example
		/// 12345678 becomes 1234-56-78T00:00:00.000. Values of other types pass through unchanged.
		/// </summary>
		private string formatValue(string value,string type)
		{
			if (type == "DateTime")
			{
				return System.Text.RegularExpressions.Regex.Replace(value,"([0-9]{4})([0-9]{2})([0-9]{2})", "$1-$2-$3T00:00:00.000");
			}
			return value;
		}

		/// <summary>
		/// Only a category (the first column) of eight digits is a day; counts and hours (ten digits) are numbers.
		/// </summary>
		private string getXlsType(string value, bool category)
		{
			if (category && System.Text.RegularExpressions.Regex.Match(value,"^[0-9]{8}$").Success)
			{
				return "DateTime";
			}
			// Any character other than a digit, comma or dot makes the value a String. An empty
			// value contains no such character, so it is typed Number.
			if (System.Text.RegularExpressions.Regex.Match(value, @"[^\d\,\.]").Success)
			{
				return "String";
			}
			return "Number";
		}

		/// <summary>
		/// The name of series j as toXML gives it: with one rule returning several tables over time, the table's name
		/// (Table1 takes the rule's title); else rule j's title.
		/// </summary>
		private string seriesTitle(int j)
		{
			if (multipleTablesInRule && TimestampGrouping && !((DataSet)Datasets[0]).Tables[j].TableName.Equals("Table1"))
				return ((DataSet)Datasets[0]).Tables[j].TableName;
			return RulesInQuery[multipleTablesInRule ? 0 : j].Title;
		}

         /// <summary>
		/// Zwraca tablice zdanami reguly
		/// regula: set value='value' 
		/// </summary>
		private ArrayList getDatasets()
		{
			// set gets one entry per series: per table or per DataSet when grouping by time, and a
			// single entry otherwise. Entries start empty and receive set lines in the second
			// phase below.
			ArrayList set = new ArrayList();

            // First phase: add each source row's count into the categories_ cell for its bucket
            // and series.
            if (TimestampGrouping)
            {
                if (multipleTablesInRule)
                {
                    for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                    {
                        DataRowCollection rows = ((DataSet)Datasets[0]).Tables[t].Rows;
                        for (int i = 0; i < rows.Count; i++)
                        {
                            // The label is built the way getCategories built the rows, so both
                            // must produce the same text for counts to land. A row whose label
                            // matches no category row is dropped.
                            string category = getCategory(DateTime.Parse(Convert.ToString(rows[i]["startTime"])));
                            DataRow[] current = categories_.Select("category='" + category + "'");

                            if (current.Length > 0)
                            {
                                string currentValue = current[0][((DataSet)Datasets[0]).Tables[t].TableName].ToString();

                                // A cell still holding "0" is replaced by the row's count.
                                // Otherwise both are parsed as Int32 and summed, so 3 then 4 gives
                                // 7, and a parse failure is rethrown with a prefix.
                                if (!currentValue.Equals("0"))
                                {
                                    try
                                    {
                                        int cv = Convert.ToInt32(currentValue);
                                        current[0][((DataSet)Datasets[0]).Tables[t].TableName] = (cv + Convert.ToInt32(rows[i]["count"].ToString()));
                                    }
                                    catch (Exception e)
                                    {
                                        throw new Exception("currentValue not empty - " + e.Message);
                                    }
                                }
                                else
                                {
                                    current[0][((DataSet)Datasets[0]).Tables[t].TableName] = rows[i]["count"];
                                }
                            }
                        }
                        // One empty entry per table, filled in the second phase.
                        set.Add(string.Empty);
                    }
                }
                else
                {
                    for (int t = 0; t < Datasets.Count; t++)
                    {
                        DataRowCollection rows = ((DataSet)Datasets[t]).Tables[0].Rows;
                        for (int i = 0; i < rows.Count; i++)
                        {
                            // Each rule's rows are shifted by StartTime minus the rule's own start
                            // before labelling. For example, a rule starting seven days before
                            // StartTime has its rows moved seven days forward, so they line up on
                            // the chart's buckets.
                            string category = getCategory(DateTime.Parse(Convert.ToString(rows[i]["startTime"])),RulesInQuery[t].StartTime);
                            DataRow[] current = categories_.Select("category='" + category + "'");

                            if (current.Length > 0)
                            {
                                string currentValue = current[0][RulesInQuery[t].RuleId.ToString()].ToString();

                                if (!currentValue.Equals("0"))
                                {
                                    try
                                    {
                                        int cv = Convert.ToInt32(currentValue);
                                        current[0][RulesInQuery[t].RuleId.ToString()] = (cv + Convert.ToInt32(rows[i]["count"].ToString()));
                                    }
                                    catch (Exception e)
                                    {
                                        throw new Exception("currentValue not empty - " + e.Message);
                                    }
                                }
                                else
                                {
                                    current[0][RulesInQuery[t].RuleId.ToString()] = rows[i]["count"];
                                }
                            }
                        }
                        set.Add(string.Empty);
                    }
                }
            }
            else
            {
                // Without time grouping there is a single series. Each table's or rule's counts
                // are added to the row named by its table name or rule title, with single quotes
                // doubled so the name fits inside the Select filter.
                set.Add(string.Empty);
                if (multipleTablesInRule)
                {
                    for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                    {
                        DataRowCollection rows = ((DataSet)Datasets[0]).Tables[t].Rows;
                        for (int i = 0; i < rows.Count; i++)
                        {
                            
                            string category = ((DataSet)Datasets[0]).Tables[t].TableName;
                            DataRow[] current = categories_.Select("category='" + (category ?? string.Empty).Replace("'", "''") + "'");

                            if (current.Length > 0)
                            {
                                // The stored value is always parsed and added here, since
                                // addValueCategory starts it at 0. Rules with the same title add
                                // into the first matching row.
                                int cv = Convert.ToInt32(current[0]["value"].ToString());
                                cv = cv + Convert.ToInt32(rows[i]["count"].ToString());
                                current[0]["value"] = cv;
                            }
                        }
                    }
                }
                else
                {
                    for (int t = 0; t < Datasets.Count; t++)
                    {
                        DataRowCollection rows = ((DataSet)Datasets[t]).Tables[0].Rows;
                        for (int i = 0; i < rows.Count; i++)
                        {

                            string category = RulesInQuery[t].Title;
                            DataRow[] current = categories_.Select("category='" + (category ?? string.Empty).Replace("'", "''") + "'");

                            if (current.Length > 0)
                            {
                                int cv = Convert.ToInt32(current[0]["value"].ToString());
                                cv = cv + Convert.ToInt32(rows[i]["count"].ToString());
                                current[0]["value"] = cv;
                            }
                        }
                    }
                }
            }

			// Second phase: walk the buckets in row order and append one set line per series, so
			// set lines stay in the same order as the categories.
			DataRowCollection rows_values = categories_.Rows;

			for (int i = 0; i < rows_values.Count; i++)
			{
				int iSet = 0;

                if (TimestampGrouping)
                {
                    if (multipleTablesInRule)
                    {                        
                        for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                        {
                            // In the multi-table layout, series t reads the column named by table
                            // t.
                            set[iSet] = set[iSet] + "\t<set value='" + rows_values[i][((DataSet)Datasets[0]).Tables[t].TableName] + "' />\n";
                            iSet++;
                        }
                    }
                    else
                    {
                        // Series are read in the order of the active Rules, by rule-id column.
                        // iSet counts how many series this row has filled so far.
                        for (int j = 0; j < Rules.Length; j++)
                        {
                            if (Rules[j].IsActive)
                            {
                                if (set.Count <= (iSet))
                                {
                                    return set;
                                }
                                set[iSet] = set[iSet] + "\t<set value='" + rows_values[i][Rules[j].RuleId.ToString()] + "' />\n";
                                iSet++;
                            }
                        }
                    }
                }
                else
                {
                    // The single series reads each row's "value" column.
                    set[0] = set[0] + "\t<set value='" + rows_values[i]["value"] + "' />\n";
                }
			}

			return set;
		}

		/// <summary>
		/// Adds a row for the layout without time grouping: a name and a total of zero.
		/// </summary>
		private void addValueCategory(string value)
		{
			DataRow row       = categories_.NewRow();

			row["category"] = value;
			row["value"  ]  = 0;

			categories_.Rows.Add(row);
		}
        
		/// <summary>
		/// Adds a bucket row with every series column at 0, which is the value getDatasets tests
		/// for before a first count replaces it. Null rule slots get no column value.
		/// </summary>
		private void addCategory(string value,string hoverText)
		{
			DataRow row       = categories_.NewRow();

			row["category"] = value;

            if (multipleTablesInRule)
            {
                for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                {
                    row[((DataSet)Datasets[0]).Tables[t].TableName] = 0;
                }
            }
            else
            {
                for (int t = 0; t < RulesInQuery.Length; t++)
                {
                    if (RulesInQuery[t] != null)
                    {
                        row[RulesInQuery[t].RuleId.ToString()] = 0;
                    }
                }
            }

			categories_.Rows.Add(row);
		}

		private void addCategory(string value)
		{
			addCategory(value,value);
		}

		/// <summary>
		/// Pads a one-character value with a leading zero, so 7 becomes 07. Longer values and empty
		/// strings are returned unchanged.
		/// </summary>
		private string lpad(string value)
		{
			if (value.Length == 1)
			{
				return "0"+value;
			}
			return value;
		}

		/// <summary>
		/// Moves value by the gap between the chart's StartTime and the given start, then labels
		/// it. When the two starts are equal, the label is unchanged.
		/// </summary>
		private string getCategory(DateTime value, DateTime startTime)
		{
			return getCategory(value.AddTicks(StartTime.Subtract(startTime).Ticks));
		}

		/// <summary>
		/// Maps a timestamp to the label text getCategories uses for its rows, chosen by UnitType
		/// and then by Type. Unit types without a case return an empty string, which matches no
		/// row.
		/// </summary>
		private string getCategory(DateTime value)
		{
			switch (UnitType)
			{
				//hour
				case PeriodType.MINUTE:
					
					// Within an hour, minutes become two-digit labels such as 05. Other periods
					// use HH:mm.
					if (Type.Equals(PeriodType.HOUR))
					{
						return lpad(value.Minute.ToString());
					}
					return value.ToString("HH:mm");
					
				//day
				case PeriodType.HOUR:
					
					if (Type.Equals(PeriodType.DAY))
					{
						return value.ToString("HH:00");
					}
					if (Type.Equals(PeriodType.HOUR))
					{
						return value.ToString("HH:00");
					}
					// Hour buckets spanning more than 24 hours need the date in the label so the
					// same hour on different days stays separate. For example, a 36-hour span uses
					// yyyyMMddHH labels.
					if (EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour <= 24)
					{
						return value.ToString("HH:00");
					}
					return value.ToString("yyyyMMddHH");
					
				//week
				case PeriodType.DAY:
					
					if (Type.Equals(PeriodType.WEEK))
					{
						// Week views use the first three letters of the DayOfWeek enum name plus a
						// dot, for example "Mon.".
						return value.DayOfWeek.ToString().Substring(0,3)+".";
					}
					return value.ToString("yyyyMMdd");
					
				//month
				case PeriodType.WEEK:
					
					// In a month view, value is matched to a week in a Sunday-started grid. The
					// label is taken from the week at the same index in StartTime's grid, so an
					// earlier value maps its i-th week onto the chart month's i-th week.
					if (Type.Equals(PeriodType.MONTH))
					{
						System.Collections.ArrayList weeks       = getWeeks(StartTime);
						System.Collections.ArrayList weeks_align = getWeeks((value >= ((Range)weeks[0]).From ? StartTime : value));
						
						for (int i = 0; i < weeks_align.Count; i++)
						{
							Range w       = (Range)weeks_align[i];

							if (value >=  w.From  && value <= w.To && weeks.Count > i)
							{
								Range w_align = (Range)weeks[i];
								return lpad(w_align.From.Day.ToString())+"/"+lpad(w_align.From.Month.ToString())+"-"+lpad(w_align.To.Day.ToString())+"/"+lpad(w_align.To.Month.ToString());
							}
						}

						// If no week contains value, the bare day number is returned.
						return value.Day.ToString();
					}
					
					// Other periods find the Sunday-started week from getWeeksInRange that
					// contains value, falling back to the day number if none does.
					System.Collections.ArrayList weeksInRange = getWeeksInRange(StartTime,EndTime);

					for (int i = 0; i < weeksInRange.Count; i++)
					{
						if (value >=  ((Range)weeksInRange[i]).From  && value <= ((Range)weeksInRange[i]).To)
						{
							Range w       = (Range)weeksInRange[i];
							return lpad(w.From.Day.ToString())+"/"+lpad(w.From.Month.ToString())+"-"+lpad(w.To.Day.ToString())+"/"+lpad(w.To.Month.ToString());
						}
					}

					return value.Day.ToString();
					
				//quarter
				case PeriodType.MONTH:
					// Month labels are MM/yyyy. Quarter labels give the first and last month and
					// the year, for example 04-06/yyyy.
					return lpad(value.Month.ToString())+"/"+value.Year;
				case PeriodType.QUARTER:
					Range quarter = AlignDateToQuarter(value);
					return lpad(quarter.From.Month.ToString())+"-"+lpad(quarter.To.Month.ToString())+"/"+quarter.From.Year;
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Builds the categories_ columns and bucket rows, then returns &lt;categories&gt; XML for
		/// the XML and DATA formats. Other formats get an empty string but still rely on the table.
		/// </summary>
		private string getCategories()
		{
			// Columns are added afresh on each call, so the table is built once per Chart.
			categories_.Columns.Add("category");
				

            // Series columns are named by table name or rule id, which is how getDatasets and
            // addCategory address them.
            if (TimestampGrouping)
            {
                if (multipleTablesInRule)
                {
                    for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                    {
                        categories_.Columns.Add(((DataSet)Datasets[0]).Tables[t].TableName);
                    }
                }
                else
                {
                    for (int t = 0; t < RulesInQuery.Length; t++)
                    {
                        if (RulesInQuery[t] != null)
                        {
                            categories_.Columns.Add(RulesInQuery[t].RuleId.ToString());
                        }
                    }
                }

                switch (UnitType)
                {
                    //hour
                    case PeriodType.MINUTE:

                        if (Type.Equals(PeriodType.HOUR))
                        {
                            // Sixty rows labelled 00 to 59, matching getCategory's two-digit
                            // minutes.
                            for (int i = 0; i < 60; i++)
                            {
                                addCategory(lpad(i.ToString()));
                            }
                        }
                        else
                        {
                            // For a DAY period, StartTime moves one minute later before the rows
                            // are made. The change stays in the field and affects later
                            // getCategory offsets.
                            if (Type.Equals(PeriodType.DAY))
                            {
                                StartTime = StartTime.AddMinutes(1);
                            }
                            // One row per whole minute between StartTime and EndTime, so a
                            // 90-minute span gives 90 HH:mm rows.
                            for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerMinute; i++)
                            {
                                addCategory(StartTime.AddMinutes(i).ToString("HH:mm"));
                            }
                        }
                        break;

                    //day
                    case PeriodType.HOUR:

                        if (Type.Equals(PeriodType.DAY))
                        {
                            // Twenty-four rows labelled 00:00 to 23:00.
                            for (int i = 0; i < 24; i++)
                            {
                                addCategory(lpad(i.ToString()) + ":00");
                            }
                        }
                        else
                        {

                            // Spans of up to 24 hours use HH:00 and longer spans use yyyyMMddHH.
                            // This is the same test getCategory applies.
                            if (EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour <= 24)
                            {
                                for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour; i++)
                                {
                                    addCategory(StartTime.AddHours(i).ToString("HH:00"));
                                }
                            }
                            else
                            {
                                for (int i = 0; i < EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerHour; i++)
                                {
                                    addCategory(StartTime.AddHours(i).ToString("yyyyMMddHH"));
                                }
                            }
                        }
                        break;

                    //week
                    case PeriodType.DAY:
                        if (Type.Equals(PeriodType.DAY))
                        {
                            // The <= includes the end day, so StartTime and EndTime three days
                            // apart give four rows.
                            for (int i = 0; i <= EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerDay; i++)
                            {
                                addCategory(StartTime.AddDays(i).ToString("yyyyMMdd"));
                            }
                        }
                        else if (Type.Equals(PeriodType.WEEK))
                        {
                            // Seven rows from Sun. to Sat., in DayOfWeek order starting at Sunday.
                            for (int i = 0; i < 7; i++)
                            {
                                addCategory(((DayOfWeek)i).ToString().Substring(0, 3) + ".");
                            }
                        }
                        else if (Type.Equals(PeriodType.MONTH))
                        {
                            // A month view makes EndTime.Day daily rows counted from StartTime, so
                            // an EndTime on day 30 gives 30 rows.
                            for (int i = 0; i < EndTime.Day; i++)
                            {
                                DateTime dt = StartTime.AddDays(i);
                                addCategory(dt.ToString("yyyyMMdd"));
                            }
                        }
                        else
                        {
                            for (int i = 0; i <= EndTime.Subtract(StartTime).Ticks / TimeSpan.TicksPerDay; i++)
                            {
                                DateTime dt = StartTime.AddDays(i);
                                addCategory(dt.ToString("yyyyMMdd"));
                            }
                        }
                        break;

                    //month
                    case PeriodType.WEEK:

                        // Rows are the Sunday-started weeks of StartTime's month from getWeeks,
                        // labelled dd/MM-dd/MM.
                        if (Type.Equals(PeriodType.MONTH))
                        {
                            System.Collections.ArrayList weeks = getWeeks(StartTime);

                            for (int i = 0; i < weeks.Count; i++)
                            {
                                Range w = (Range)weeks[i];

                                string[] value = { 
										lpad(w.From.Day.ToString()),
										"/",
										lpad(w.From.Month.ToString()),
										"-",
										lpad(w.To.Day.ToString()),
										"/",
										lpad(w.To.Month.ToString())};

                                addCategory(string.Concat(value));
                            }
                        }
                        else
                        {
                            DateTime end = EndTime;
                            // For a quarter, the end is the last day of the third month counted
                            // from the first of StartTime's month.
                            if (Type.Equals(PeriodType.QUARTER))
                            {
                                DateTime start = new DateTime(StartTime.Year, StartTime.Month, 1, 0, 0, 0);
                                DateTime startTemp = start.AddMonths(3);
                                end = new DateTime(startTemp.AddDays(-1).Ticks);
                            }

                            System.Collections.ArrayList weeksInRange = getWeeksInRange(StartTime, end);

                            for (int i = 0; i < weeksInRange.Count; i++)
                            {
                                Range w = (Range)weeksInRange[i];

                                string[] value = { 
										lpad(w.From.Day.ToString()),
										"/",
										lpad(w.From.Month.ToString()),
										"-",
										lpad(w.To.Day.ToString()),
										"/",
										lpad(w.To.Month.ToString())};

                                addCategory(string.Concat(value));
                            }
                        }
                        break;

                    //quarter
                    case PeriodType.MONTH:

                        if (Type.Equals(PeriodType.YEAR))
                        {
                            for (int i = 1; i < 13; i++)
                            {
                                addCategory(lpad(i.ToString()) + "/" + StartTime.Year);
                            }
                        }
                        else if (Type.Equals(PeriodType.QUARTER))
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                DateTime d = StartTime.AddMonths(i);
                                int month = d.Month;
                                addCategory(lpad(month.ToString()) + "/" + StartTime.Year);
                            }
                        }
                        else
                        {
                            // The span is turned into a DateTime counted from year 1. For example,
                            // a 40-day span lands in month 2 of year 1, so (1-1)*12+2 = 2 and the
                            // loop makes three rows, i = 0 to 2.
                            TimeSpan ts = EndTime.Subtract(StartTime);

                            DateTime dt = new DateTime(ts.Ticks);

                            for (int i = 0; i <= (dt.Year - 1) * 12 + dt.Month; i++)
                            {
                                addCategory(lpad(StartTime.AddMonths(i).Month.ToString()) + "/" + StartTime.AddMonths(i).Year);
                            }
                        }
                        break;

                    case PeriodType.QUARTER:

                        // Four rows from StartTime, each labelled with its first and third month.
                        // A January StartTime gives 01-03, 04-06, 07-09 and 10-12, all with
                        // StartTime's year.
                        if (Type.Equals(PeriodType.YEAR))
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                string[] value = { 
									lpad(StartTime.AddMonths(i*3).Month.ToString()),
									"-",
									lpad(StartTime.AddMonths(i*3+2).Month.ToString()),
									"/",
									StartTime.Year+""
									};

                                addCategory(string.Concat(value));
                            }
                        }
                        else
                        {
                            // A quarter's year comes from its last month, so a quarter ending in
                            // the next year takes that year.
                            System.Collections.ArrayList quartersInrange = getQuartersInRange(StartTime, EndTime);

                            for (int i = 0; i < quartersInrange.Count; i++)
                            {
                                Range q = (Range)quartersInrange[i];
                                string[] value = { 
                                                    lpad(q.From.Month.ToString()),
                                                    "-",
                                                    lpad(q.From.AddMonths(2).Month.ToString()),
													"/",
													q.From.AddMonths(2).Year+""
										  };

                                addCategory(string.Concat(value));
                            }
                        }
                        break;
                }

            }
            else
            {
                // Without time grouping there is one "value" column and one row per table name or
                // rule title.
                categories_.Columns.Add("value");

                if (multipleTablesInRule)
                {
                    for (int t = 0; t < ((DataSet)Datasets[0]).Tables.Count; t++)
                    {
                        addValueCategory(((DataSet)Datasets[0]).Tables[t].TableName);
                    }
                }
                else
                {
                    for (int t = 0; t < RulesInQuery.Length; t++)
                    {
                        if (RulesInQuery[t] != null)
                        {
                            addValueCategory(RulesInQuery[t].Title);
                        }
                    }
                }
            }

			StringBuilder xml = new StringBuilder(string.Empty);

			if (parseType == CardioLog.Data.Call.ParseType.XML || parseType == CardioLog.Data.Call.ParseType.DATA)
			{
				xml.AppendFormat("<categories>\n");
				DataRowCollection rows = categories_.Rows;
				for (int i=0; i < rows.Count; i++)
				{
					// Names are escaped with SecurityElement.Escape so they are valid inside the
					// quoted attribute.
					xml.Append("\t<category name='" + SecurityElement.Escape(Convert.ToString(rows[i]["category"])) + "'/>\n");
				}
				xml.AppendFormat("</categories>\n");
			}

			return xml.ToString();
		}

		/// <summary>
		/// Snaps value to its quarter: m-(m-1)%3 gives the first month, so month 5 gives 5-1 = 4.
		/// The end is the day before the next quarter starts.
		/// </summary>
		private Range AlignDateToQuarter(DateTime value)
		{
			int  m       = value.Month;
			DateTime start  = new DateTime(value.Year, m-(m - 1)%3, 1, 0, 0, 0);
			DateTime temp   = start.AddMonths(3);
			DateTime end    = new DateTime(temp.AddDays(-1).Ticks);
			
			return new Range(start, end);
		}

		/// <summary>
		/// Lists quarters starting from the one containing start, while each quarter's first day is
		/// before end. A start in month 2 and an end after the first of month 7 give quarters
		/// starting in months 1, 4 and 7.
		/// </summary>
		private ArrayList getQuartersInRange(DateTime start,DateTime end)
		{
			ArrayList list = new ArrayList();

            int m = start.Month;
			DateTime dtStart      = new DateTime(start.Year, m-(m-1)%3, 1, 0, 0, 0);
			
			for (;dtStart < end; dtStart = dtStart.AddMonths(3))
			{
				DateTime from    = dtStart;
				DateTime t1      = dtStart.AddMonths(3);
				
				DateTime to      =  t1.AddDays(-1);

				list.Add(new Range(from,to));
			}

			return list;
		}

		private ArrayList getWeeksInRange(DateTime start, DateTime end)
		{
			ArrayList list = new ArrayList();
			
			// Weeks begin on the Sunday on or before start, keeping its time of day, and continue
			// while before the Saturday of end's week. A Wednesday start (DayOfWeek 3) begins
			// three days earlier.
			for (DateTime dt = start.AddDays(-(int)start.DayOfWeek), te = end.AddDays(6-(int)end.DayOfWeek); dt < te; dt = dt.AddDays(7))
			{
				DateTime from = dt;
				DateTime to   = dt.AddDays(6);
				list.Add(new Range(from,to));
			}
			return list;
		}

		/// <summary>
		/// Lists Sunday-started weeks from the Sunday on or before the first of now's month. The
		/// loop continues while a week start falls in the previous year's December for a January
		/// month, or in the same year at or before now's month.
		/// </summary>
		private ArrayList getWeeks(DateTime now)
		{
			ArrayList weeks   = new ArrayList();
			

			DateTime firstDay = new DateTime(now.Year,now.Month,1);

			for (DateTime day = firstDay.AddDays(-(int)firstDay.DayOfWeek);
				(day.Month > now.Month && day.Year < now.Year) || (day.Month <= now.Month && day.Year == now.Year);
				day = day.AddDays(7))
			{
				DateTime from = day;
				DateTime to   = day.AddDays(6);
				weeks.Add(new Range(from,to));
			}

			return weeks;
		}

		private string getHeader()
		{	
			if (parseType == CardioLog.Data.Call.ParseType.XML)
			{
				// Opens the graph element from the call params, with animation defaulting to "0"
				// and fixed colours and options. SyAxisName is written only for Dual charts, and
				// getFooter closes the element.
				header = "<graph animation='"+SecurityElement.Escape(Call.GetParam("animation","0"))+"'\n " + 
				"\tcaption='"+SecurityElement.Escape(Call.GetParam("title",""))+"'\n " + 
				"\tsubCaption='"+SecurityElement.Escape(Call.GetParam("subtitle",""))+"'\n " + 
				"\txAxisName='"+SecurityElement.Escape(Call.GetParam("XAXIS",""))+"'\n " + 
				"\tyAxisName='"+SecurityElement.Escape(Call.GetParam("YAXIS",""))+"'\n " +
				(Dual ? "\tSyAxisName='"+SecurityElement.Escape(Call.GetParam("SYAXIS",""))+"'\n " : "") +
				"\trotateNames='1'\n " + 
				"\tcanvasBgColor='F6DFD9'\n " + 
				"\tcanvasBaseColor='FE6E54'\n " + 
				"\thovercapbgColor='FFECAA'\n " + 
				"\thovercapborder='F47E00'\n " + 
				"\tdivlinecolor='F47E00'\n " + 
				"\tcanvasBgDepth='1'\n " + 
				"\tcanvasBaseDepth='5'\n " + 
				"\tshowAnchors='1'\n " +
				"\tanchorRadius='2'\n " + 
				"\tanchorBorderThickness='0'\n " + 
				"\tshowColumnShadow='1'\n " + 
				"\tyaxismaxvalue='1'\n " + 
				"\tPYAxisMaxValue='1'>\n";
			}
			else if (parseType == CardioLog.Data.Call.ParseType.XLS)
			{
				// The XLS header is a title row holding FullTitle and a blank row, each merged
				// across eleven cells, since MergeAcross='10' adds ten cells to the first. CSV and
				// DATA get no header.
				header = "<Table>\n" +
					"\t<Row>\n"+
					"\t\t<Cell ss:MergeAcross='10' ss:StyleID='s30'><Data ss:Type='String'>" + SecurityElement.Escape(FullTitle) + "</Data></Cell>\n"+
					"\t</Row>\n"+
					"\t<Row>\n"+
					"\t\t<Cell ss:MergeAcross='10' ss:StyleID='s33'><Data ss:Type='String'></Data></Cell>\n"+
					"\t</Row>\n";
			}
			else
			{
				header = string.Empty;
			}	

			return header;
		}

		/// <summary>
		/// Closes what getHeader opened for the same format and returns an empty string otherwise.
		/// </summary>
		private string getFooter()
		{	
			if (parseType == CardioLog.Data.Call.ParseType.XML)
			{
				footer = "</graph>";
			}
			else if (parseType == CardioLog.Data.Call.ParseType.XLS)
			{
				footer = "</Table>\n";
			}
			else
			{
				footer = string.Empty;
			}	

			return footer;		
		}

		#endregion

		#region Properties

		/// <summary>
		/// Each read rebuilds categories_ through getCategories, so it is read once per Chart,
		/// before getDatasets.
		/// </summary>
		public string Categories
		{
			get
			{
				return getCategories();
			}
		}

		public string Header
		{
			get
			{
				return getHeader();
			}
		}

		public string Footer
		{
			get
			{
				return getFooter();
			}
		}


		public string Response
		{
			get
			{
				// A single rule with a single DataSet holding any table counts as the multi-table
				// layout, even when that DataSet has only one table.
				if (Rules.Length == 1 && Datasets.Count == 1 && ((DataSet)Datasets[0]).Tables.Count > 0)
				{
					multipleTablesInRule = true;
				}
				else
				{
					multipleTablesInRule = false;
				}

				switch (parseType)
				{
					case CardioLog.Data.Call.ParseType.XML:  
						return toXML();

					case CardioLog.Data.Call.ParseType.CSV:  
						return toCSV();

					// DATA goes through toXML, but its header, footer and time-range block are
					// empty, leaving only the categories and datasets.
					case CardioLog.Data.Call.ParseType.DATA:  
						return toXML();

					case CardioLog.Data.Call.ParseType.XLS :  
						return toXLS();


					default:
						return string.Empty;
				}
			}
		}

		#endregion


		public static string ToExcel(XmlDocument xml)
		{
			StringBuilder	ss		  = new StringBuilder(string.Empty);

			return ss.ToString();
		}
	}
}
