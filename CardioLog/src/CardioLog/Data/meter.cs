/*
 * Builds the output for one meter call, either as a <meter> XML element or as a spreadsheet XML
 * table, depending on the parse type passed in. Callers set Datasets, StartTime, EndTime, Rules
 * and, for the table, FullTitle before reading Response, which rebuilds header, value and footer
 * on every read.
 */
using System;
using System.Collections;
using System.Data;
using System.Security;
using System.Text;
using CardioLog.API;

namespace CardioLog.Data {
	public class Meter {

		public Call Call;
		public string Title;
		public string Subtitle;
		public string FullTitle;
		public PeriodType Type;
		public CardioLog.API.Rule[] Rules;

		public bool Cached = false;
		public string Prefs = string.Empty;
		public string Error = string.Empty;
		string response = string.Empty;
		string header;
		string footer;

		public DateTime StartTime;
		public DateTime EndTime;
		public ArrayList Datasets;
		Call.ParseType parseType;

		public Meter(Call call, Call.ParseType type) {
			this.Call = call;
			this.parseType = type;
			this.Title = call.GetParam("title", "");
			this.Subtitle = call.GetParam("subtitle", "");
			// A non-numeric type string makes Convert.ToInt32 throw.
			this.Type = (PeriodType)Convert.ToInt32(call.GetParam("type", "1"));
			this.response = string.Empty;
		}

		public string GetTitle() {
            switch (this.Type) {
				case PeriodType.Lsecond:
					return "in the last second";
				case PeriodType.Lminute:
					return "in the last minute";
				case PeriodType.Lhour:
					return "in the last hour";
				case PeriodType.Lday:
					return "in the last day";
				case PeriodType.Lweek:
					return "in the last week";
				default:
					return "in the last unknown period...";
			}
        }

		/// <summary>
		/// Only one-character strings get a leading zero, e.g. "7" becomes "07".
		/// </summary>
		string lpad(string value) {
			if (value.Length == 1)
				return "0"+value;
			return value;
		}

		/// <summary>
		/// Gives a grouping key per period type: Lsecond uses "00:mm", Lminute "hh:00", Lhour the
		/// weekday name, Lday the date of the preceding Sunday, Lweek the month number; other types
		/// give an empty key.
		/// </summary>
		string getPeriod(DateTime value) {
			switch (this.Type) {
				case PeriodType.Lsecond:
					return "00:"+lpad(value.Minute.ToString());
				case PeriodType.Lminute:
					return lpad(value.Hour.ToString())+":00";
				case PeriodType.Lhour:
					return value.DayOfWeek.ToString();
				case PeriodType.Lday:
                    // Example: a Wednesday the 10th has DayOfWeek 3, so it steps back to Sunday
                    // the 7th and returns "7".
                    return (value.AddDays(-(int)value.DayOfWeek).Day).ToString();
				case PeriodType.Lweek:
					return value.Month.ToString();
			}
			return "";
		}

		/// <summary>
		/// Scans the first table of the first dataset for rows whose startTime has the same period
		/// key as StartTime. A double count column sums matching counts, blanks as 0; any other
		/// type keeps only the last matching count. No match leaves "0".
		/// </summary>
		string getValue(bool stripped) {
			StringBuilder output = new StringBuilder();
			string response = "0";
			string combinedResponse = string.Empty;
			string periodKey = string.Empty;
			string prevPeriodKey = string.Empty;

			// An empty dataset list returns zero in the requested form without touching any table.
			if (this.Datasets.Count == 0) {
				if (!stripped)
					return "<value>0</value>\n";
				else
					return "0";
			}

			periodKey = this.getPeriod(this.StartTime);
			bool sumType = false;

			DataRowCollection rows = ((DataSet)this.Datasets[0]).Tables[0].Rows;
			
			for (int i=0; i<rows.Count; i++) {
				string currentPeriodKey = this.getPeriod(DateTime.Parse(Convert.ToString(rows[i]["startTime"])));
				if (periodKey == currentPeriodKey) {
					sumType = (((DataSet)this.Datasets[0]).Tables[0].Columns["count"].DataType.FullName.Equals("System.Double"));
					if (sumType)
					{
						// E.g. a running total of "2.5" plus a cell of "1" gives "3.5".
						response = (Convert.ToDouble(response) + Convert.ToDouble((rows[i]["count"].ToString().Equals(string.Empty)) ? "0" : rows[i]["count"].ToString())).ToString();
					}
					else 
					{
						response = (((rows[i]["count"].ToString().Equals(string.Empty)) ? "0" : rows[i]["count"].ToString()));
					}
				}
			}
			return combinedResponse+((stripped) ? response : "<value>"+response+"</value>\n");
		}

		/// <summary>
		/// One header row and one data row; the date formats write zeros for the time part, and
		/// Count is getValue's bare number.
		/// </summary>
		string toXLS() {
			StringBuilder output = new StringBuilder();

			output.Append(this.Header);

			output.Append("	<Row>\n		<Cell ss:StyleID='s35'><Data ss:Type='String'>Start</Data></Cell>"
					+ "		<Cell ss:StyleID='s35'><Data ss:Type='String'>End</Data></Cell>"
					+ "		<Cell ss:StyleID='s35'><Data ss:Type='String'>Count</Data></Cell>"
					+ "	</Row>\n");

			output.Append("	<Row>\n");
			output.Append("		<Cell ss:StyleID='s34'><Data ss:Type='DateTime'>"+this.StartTime.ToString("yyyy-MM-ddT00:00:00.000")+"</Data></Cell>\n");
			output.Append("		<Cell ss:StyleID='s34'><Data ss:Type='DateTime'>"+this.EndTime.ToString("yyyy-MM-ddT00:00:00.000")+"</Data></Cell>\n");
			output.Append("		<Cell ss:StyleID='s33'><Data ss:Type='Number'>"+this.getValue(true)+"</Data></Cell>\n");
			output.Append("	</Row>\n");

			output.Append(this.Footer);

			this.response = output.ToString();
			return this.response;
		}

		/// <summary>
		/// Includes the raw Prefs text and the rule count, so Rules must be set before reading
		/// Response.
		/// </summary>
		string toXML() {
			this.response = this.Header;
			this.response = this.response+"	"+this.getValue(false)+"\n"+this.Prefs+"\n";
			this.response = this.response+"	<startTime>"+this.StartTime+"</startTime>\n	<endTime>"+this.EndTime+
				"</endTime>\n" +
				"	<rules>"+this.Rules.Length+"</rules>\n";
			this.response = this.response + this.Footer;
			return this.response;
		}

		/// <summary>
		/// The title row merges across eleven cells; SecurityElement.Escape keeps XML special
		/// characters in FullTitle valid.
		/// </summary>
		string getHeader() {
			if (this.parseType == Call.ParseType.XLS) {
				StringBuilder header = new StringBuilder(string.Empty);
				header.Append("<Table>\n");
				header.Append("	<Row>\n");
				header.Append("		<Cell ss:MergeAcross='10' ss:StyleID='s30'><Data ss:Type='String'>"+SecurityElement.Escape(this.FullTitle)+"</Data></Cell>\n");
				header.Append("	</Row>\n");
				this.header = header.ToString();
			}
			else {
				this.header = "<meter>\n";
			}
			return this.header;
		}

		string getFooter() {
			if (this.parseType == Call.ParseType.XLS)
				this.footer = "</Table>";
			else
				this.footer = "</meter>";
			return this.footer;
		}

		public string Header {
			get { return this.getHeader(); }
		}

		public string Footer {
			get { return this.getFooter(); }
		}

		public string Response {
			get {
				switch (this.parseType) {
					case Call.ParseType.XLS:
						return this.toXLS();
					default:
						return this.toXML();
				}
			}
		}
	}
}
