/*
 * Renders tabular report results as an XML/DATA table fragment, an Excel XML table or CSV text,
 * picked by the parse type given at construction. The constructor reads title and subtitle from
 * the call, and paging and sort options from the call node's attributes. The caller fills Prefs,
 * Datasets and the other public fields before reading Response. Response dispatches to a to*
 * method, which reads Header first, because getHeader parses the column tags in Prefs into
 * Columns. It then calls getDatasets, which emits one row block per dataset using those columns;
 * Footer closes the table for XML and XLS.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Security;
using System.Text.RegularExpressions;
using CardioLog.API;

namespace CardioLog.Data
{
	public class Report
	{
		/// <summary>
		/// Non-empty text is written verbatim inside an error element at the top of the XML/DATA
		/// header.
		/// </summary>
		public string Error = string.Empty;
		public PeriodType Type;
		/// <summary>
		/// Last string built by a to* method; Response rebuilds it on each read.
		/// </summary>
		private string response = string.Empty;
		/// <summary>
		/// Holds the last header built; getHeader overwrites it on every read of Header.
		/// </summary>
		private string header;
		private string footer;
		/// <summary>
		/// Selects the output format; fixed at construction and checked at every render step.
		/// </summary>
		private Call.ParseType parseType;
		public Call Call;
		public string Title;
		public string Subtitle;
		/// <summary>
		/// Used only as the escaped title cell of the XLS header; the constructor does not set it.
		/// </summary>
		public string FullTitle;
		/// <summary>
		/// Filled by getHeader from the column tags in Prefs and read by getDatasets to pick and
		/// format each cell, so it is empty until Header has been read.
		/// </summary>
		public ArrayList Columns;
		/// <summary>
		/// Each entry must be a DataSet; only its first table supplies rows.
		/// </summary>
		public ArrayList Datasets;
		/// <summary>
		/// Start and end times are written into the XML output after the rows.
		/// </summary>
		public DateTime StartTime = DateTime.MinValue;
		public DateTime EndTime = DateTime.MinValue;
		/// <summary>
		/// Zero-based index of the first row emitted; rows before it are skipped.
		/// </summary>
		public int From = 0;
		/// <summary>
		/// Exclusive end row index; int.MaxValue means up to the last row. For From 10, To 20 and
		/// 50 rows, rows 10 to 19 are emitted.
		/// </summary>
		public int To = int.MaxValue;
		/// <summary>
		/// -1 sorts descending and any other value ascending; it is applied only when Sort is set.
		/// </summary>
		public int Direction = -1;
		/// <summary>
		/// Column name passed to DataTable.Select as the sort key; empty keeps the table's order
		/// and leaves each column's sorted flag as given in Prefs.
		/// </summary>
		public string Sort = string.Empty;
		/// <summary>
		/// Only its Length is used here, as the rules count in the XML output, so it must be set
		/// before an XML or DATA render.
		/// </summary>
		public CardioLog.API.Rule[] Rules;
		public CardioLog.API.Rule[] RulesInQuery;
		/// <summary>
		/// Markup containing self-closing column tags; for XML and DATA it is also copied into the
		/// header as is.
		/// </summary>
		public string Prefs;
		/// <summary>
		/// Written as the cache attribute of the XML table element.
		/// </summary>
		public bool Cached = false;
		

		/// <summary>
		/// Attribute values go through Convert.ToInt32, so a non-numeric from, to or direction
		/// throws FormatException; with no call node the field defaults stand.
		/// </summary>
		public Report(Call call, Call.ParseType type)
		{			
			this.Call = call;
			this.parseType = type;
			// load properties
			this.Title = call.GetParam("title", "");
			this.Subtitle = call.GetParam("subtitle", "");
			this.Columns = new ArrayList();
			// load call times
			if(this.Call.CallNode != null)
			{
				// next, we search for 'from' and 'to' parameters and we apply the filter.
				if(this.Call.CallNode.Attributes["from"] != null)
				{
					this.From = Convert.ToInt32(this.Call.CallNode.Attributes["from"].Value);
				}
				if(this.Call.CallNode.Attributes["to"] != null)
				{
					this.To = Convert.ToInt32(this.Call.CallNode.Attributes["to"].Value);
				}
				if(this.Call.CallNode.Attributes["direction"] != null)
				{
					this.Direction = Convert.ToInt32(this.Call.CallNode.Attributes["direction"].Value);
				}
				if(this.Call.CallNode.Attributes["sort"] != null)
				{
					this.Sort = this.Call.CallNode.Attributes["sort"].Value;
				}
			}
			
		}

		/// <summary>
		/// CSV output is the comma-joined titles from the header, a newline, then every dataset's
		/// rows; no footer is added.
		/// </summary>
		private string toCSV()
		{
			StringBuilder sb = new StringBuilder();
			ArrayList rows;
			sb.Append(this.Header);
			sb.Append("\n");

			// get DS's
			rows = this.getDatasets();

			for(int i=0; i < rows.Count;i++) 
			{
				sb.Append(rows[i].ToString());
			}
			
			response = sb.ToString();
			return response;
		}

		/// <summary>
		/// Excel XML output is a Table element with title, spacer and column-title rows, then the
		/// data rows, then the closing tag.
		/// </summary>
		private string toXLS()
		{
			StringBuilder sb = new StringBuilder();
			ArrayList rows;
			sb.Append(this.Header);

			// get DS's
			rows = this.getDatasets();

			for(int i=0; i < rows.Count;i++) 
			{
				sb.Append(rows[i].ToString());
			}
			sb.Append(Footer);							
			response = sb.ToString();
			return response;
		}

		private string toXML()
		{
			StringBuilder sb = new StringBuilder();
			ArrayList rows;
			sb.Append(this.Header);
			
			// get DS's
			rows = this.getDatasets();

			// check if the API canceled the query
			if(this.Datasets.Count > 0 && ((DataSet)this.Datasets[0]).Tables["kill"] != null && ((DataSet)this.Datasets[0]).Tables["kill"].Rows[0][0].ToString() == "true")
			{
				// A first dataset carrying a kill table whose first cell is "true" marks a
				// canceled query; the error element goes before the rows, which are still written.
				sb.Append("<error reason='killed'></error>");
			}

			
			

			for(int i=0; i < rows.Count;i++) 
			{
				sb.Append(rows[i].ToString());
			}
			// DateTime values here use the current culture's default formatting.
			sb.AppendFormat("<startTime>{0}</startTime><endTime>{1}</endTime><rules>{2}</rules>", this.StartTime, this.EndTime, this.Rules.Length);
			sb.Append(Footer);		
					
			response = sb.ToString();
			return response;
		}

		/// <summary>
		/// returns an array list with the json information of the datasets
		/// </summary>
		/// <returns></returns>
		private ArrayList getDatasets()
		{
			// Returns one string per dataset, each holding that dataset's whole row block.
			ArrayList json = new ArrayList();
			StringBuilder row = new StringBuilder(string.Empty);
			int j = 0;
			
			for(int i=0; i < this.Datasets.Count; i++)
			{
				// The builder is reused, so it is cleared before each dataset.
				row.Length = 0;
				// perform a selection using the order parameter
				DataRow[] dsrows = ((DataSet)this.Datasets[i]).Tables[0].Select("", (this.Sort.Equals(string.Empty) ? "" : this.Sort + (this.Direction == -1 ? " desc" : " asc")));
				
				// For Sort "hits" and Direction -1 the order string is "hits desc". The clamp
				// keeps the loop inside the row array, while the total attribute still counts all
				// rows.
				int to = Math.Min(this.To, dsrows.Length);

				// add the tbody
				if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA)
					row.AppendFormat("\t<tbody from='{0}' to='{1}' total='{2}'>\n", this.From.ToString(), to.ToString(), dsrows.Length);

				// The loop runs from zero and skips indexes below From instead of starting at
				// From.
				for(j = 0; j < to; j++) 
				{
					if(this.From <= j)
					{
						// add the row
						if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
						{
							row.Append("\t<tr>\n");
						} 
						else if(this.parseType == Call.ParseType.XLS) 
						{
							row.Append("\t<Row>\n");
						}
						// add each value to the row
						for(int h=0; h<this.Columns.Count; h++) 
						{
							if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
							{
								row.Append("\t\t<td>");
							}
							else if(this.parseType == Call.ParseType.XLS)
							{
								// The XLS Data type comes from the column type via getXlsType.
								row.Append("\t\t<Cell ss:StyleID='s32'><Data ss:Type='" + this.getXlsType(((Column)this.Columns[h]).Type) + "'>");
							}
							// Date columns in XML/DATA are written by Column.Format as a compact
							// numeric timestamp; this branch is outside the try, so the cell value
							// must be a DateTime.
							if(((Column)this.Columns[h]).Type == "date" && (this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA))
							{
								row.Append(((Column)this.Columns[h]).Format((System.DateTime)dsrows[j][((Column)this.Columns[h]).Id]));
							}
							else 
							{
								try 
								{
									// A missing or null column id throws here and is caught,
									// leaving the cell empty. Values are XML-escaped in every
									// format, CSV included.
									string val = dsrows[j][((Column)this.Columns[h]).Id].ToString();
									// %28number type for .XLS export
									if(this.parseType == Call.ParseType.XLS && Regex.Match(val, "\\%").Success && ((Column)this.Columns[h]).Type.Equals("number"))
									{
										// XLS number cells must hold plain numbers, so percent
										// signs are stripped: "45%" becomes "45".
										val = Regex.Replace(val, "\\%", "");
									}
									// escape the value for XML
									row.Append(SecurityElement.Escape(val));
								} 
								catch(Exception e1) 
								{
									row.Append("");
								}
							}
							if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
							{
								row.Append("</td>\n");
							}
							else if(this.parseType == Call.ParseType.XLS)
							{
								row.Append("</Data></Cell>\n");
							}
							else if(this.parseType == Call.ParseType.CSV)
							{
								// CSV cells are separated by commas, and the last cell ends the
								// line; values are not quoted.
								if(h != this.Columns.Count-1)
									row.Append(",");
								else
									row.Append("\n");
							}
						}
						if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
						{
							row.Append("\t</tr>\n");
						} 
						else if(this.parseType == Call.ParseType.XLS) 
						{
							row.Append("\t</Row>\n");
						}
					}
				}
				if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA)
					row.Append("\t</tbody>\n");

				json.Add(row.ToString());
			}
			return json;
		}

		// transform int values to 2 digits
		public static string lpad(string value)
		{
			// Pads only one-character values: "7" becomes "07", and "12" is returned unchanged.
			if (value.Length == 1) return "0" + value; else return value;
		}

		/// <summary>
		/// Builds the opening markup and column titles, and appends a Column to Columns for each
		/// column tag; each to* method reads it once, before getDatasets.
		/// </summary>
		private string getHeader()
		{
			// extraction of the columns
			MatchCollection columns = Regex.Matches(this.Prefs, "<column [^>]*\\/>", RegexOptions.IgnoreCase);
			StringBuilder row = new StringBuilder(string.Empty);

			if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
			{
				// Cached prints as True or False, Boolean's ToString form.
				row.Append("<table cache='" + this.Cached +"'>\n");
				if(!this.Error.Equals(string.Empty))
				{
					row.Append("<error>" + this.Error + "</error>\n");
				}
				row.Append("\t" + this.Prefs + "\n");
				row.Append("\t<thead>\n");
			} 
			else if(this.parseType == Call.ParseType.XLS)
			{
				row.Append("<Table>\n");
				row.Append("\t<Row>\n");
				// MergeAcross 10 makes the title cell span eleven columns; the next row is a blank
				// spacer before the column titles.
				row.Append("\t\t<Cell ss:MergeAcross='10' ss:StyleID='s30'><Data ss:Type='String'>" + SecurityElement.Escape(this.FullTitle) + "</Data></Cell>\n");
				row.Append("\t</Row>\n");
				row.Append("\t<Row>\n");
				row.Append("\t\t<Cell ss:StyleID='s33'><Data ss:Type='String'></Data></Cell>\n");
				row.Append("\t</Row>\n");
				row.Append("\t<Row>\n");
			}

			for(int i = 0; i < columns.Count; i++)
			{
				Column c = new Column(columns[i].Value);
				// apply the sorting properties to the column
				if(!this.Sort.Equals(""))
				{
					if(this.Sort.Equals(c.Id))
					{
						c.Sorted = true;
						c.Direction = this.Direction;
					}
					else
					{
						c.Sorted = false;
					}
				}
				// add the tags to the datarows if xml
				if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
				{
					// The sorted and direction attributes appear only on a sorted column.
					row.Append("\t\t<td type='" + c.Type + "' width='" + c.Width + "'" + (c.Sorted ? " sorted='true' direction='"+c.Direction+"'" : "") + " id='" + c.Id + "'>" + c.Title + "</td>\n");
				}
				// or concat them 
				else if(this.parseType == Call.ParseType.XLS)
				{
					row.Append("\t\t<Cell ss:StyleID='s31'><Data ss:Type='String'>" + c.Title + "</Data></Cell>\n");
				}
				else
				{
					// The CSV header is the titles joined by commas; toCSV adds the newline.
					row.Append( (i!=0 ? "," : "") + c.Title );
				}
				// add the column to the arraylist
				this.Columns.Add(c);
			}
			
			if(this.parseType == Call.ParseType.XML || this.parseType == Call.ParseType.DATA) 
			{
				row.Append("\t</thead>\n");
			} 
			else if(this.parseType == Call.ParseType.XLS)
			{
				row.Append("\t</Row>\n");
			}

			this.header = row.ToString();
			return this.header;
		}

		private string getXlsType(string type)
		{
			// Matching ignores case, so "Int" maps to Number; any unlisted type, such as date,
			// falls back to String.
			switch(type.ToLower())
			{
				case "string":
				case "text":
					return "String";
				case "number":
				case "int":
					return "Number";
			}
			return "String";
		}

		private string getFooter()
		{
			// CSV output never reads the footer.
			if(this.parseType == Call.ParseType.XLS)
				this.footer = "</Table>";
			else
				this.footer = "</table>";

			return this.footer;
		}

		#region Properties

		public string Header
		{ get { return this.getHeader(); } }

		public string Footer
		{ get { return this.getFooter(); } }

		public string Response
		{ 
			// Each read rebuilds the whole output. XML and DATA share toXML and produce the same
			// markup; any other parse type gives an empty string.
			get 
			{ 
				switch(this.parseType) 
				{
					case Call.ParseType.XML:
						return this.toXML();
					case Call.ParseType.CSV:
						return this.toCSV();
					case Call.ParseType.DATA:
						return this.toXML();
					case Call.ParseType.XLS:
						return this.toXLS();
					default:
						return string.Empty;
				}
			} 
		}

		#endregion

		#region Inner classes
		/// <summary>
		/// One column definition parsed from a column tag; Id names the DataTable column each cell
		/// is read from.
		/// </summary>
		public class Column
		{
			public string Id;
			public string Title;
			public string Width;
			public bool Sorted;
			public string Type;
			public int Direction = -1;
			/// <summary>
			/// Each attribute is taken with a whole-string regex replace that keeps only the
			/// captured value; either quote character is accepted.
			/// </summary>
			public Column(string xml)
			{
				// Each attribute value may contain only letters and digits, plus a percent sign
				// for width and any character but a quote for title; any other value leaves that
				// field unset.
				if(Regex.Match(xml, "^[^$]*id=['\"]+([a-z0-9]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success) 
				{
					Id = Regex.Replace(xml, "^[^$]*id=['\"]+([a-z0-9]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
				}
				if(Regex.Match(xml, "^[^$]*title=['\"]+([^'\"]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success) 
				{
					Title = Regex.Replace(xml, "^[^$]*title=['\"]+([^'\"]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
				}
				if(Regex.Match(xml, "^[^$]*width=['\"]+([a-z0-9%]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success) 
				{
					Width = Regex.Replace(xml, "^[^$]*width=['\"]+([a-z0-9%]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
				}
				string s=String.Empty;
				if(Regex.Match(xml, "^[^$]*sorted=['\"]+([a-z0-9]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success) 
				{
					s = Regex.Replace(xml, "^[^$]*sorted=['\"]+([a-z0-9]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
				}
				// Any sorted value other than empty or "false" counts as sorted, so "0" or "no"
				// still marks the column.
				Sorted = !s.Equals("") && !s.Equals("false");
				if(Regex.Match(xml, "^[^$]*type=['\"]+([a-z0-9]*)['\"]+[^$]*$", RegexOptions.IgnoreCase).Success) 
				{
					Type = Regex.Replace(xml, "^[^$]*type=['\"]+([a-z0-9]*)['\"]+[^$]*$", "$1", RegexOptions.IgnoreCase);
				} 
				else 
				{
					// Columns without a type attribute render as text.
					Type = "text";
				}
			}
			/// <summary>
			/// Here any non-empty sorted string, "false" included, marks the column sorted, and a
			/// null sorted throws.
			/// </summary>
			public Column(string id, string title, string width, string sorted, string type)
			{
				Id = id;
				Title = title;
				Width = width;
				Sorted = !sorted.Equals("");
				Type = type;
			}

			/// <summary>
			/// Returns the year, then month, day, hour, minute and second, each padded to two
			/// digits; a four-digit year gives a 14-character string.
			/// </summary>
			public string Format(DateTime value)
			{			
				// yyyy mm dd hh mm ss
				return value.Year + Report.lpad(value.Month.ToString()) + Report.lpad(value.Day.ToString()) + Report.lpad(value.Hour.ToString()) + Report.lpad(value.Minute.ToString()) + Report.lpad(value.Second.ToString());
			}
		}

		/// <summary>
		/// Plain pair of start and end times.
		/// </summary>
		public class Range
		{
			public DateTime From;
			public DateTime To;

			public Range(DateTime from, DateTime to)
			{
				this.From = from;
				this.To = to;
			}
		}
		#endregion
	}
}
