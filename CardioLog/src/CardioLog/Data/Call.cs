/*
 * Turns one dashboard control request into rendered output or raw datasets. A constructor reads
 * the control id, action, type and preferences XML, and init loads the stored control, may push or
 * save new preferences, and derives the period, time interval and relative-day settings from the
 * control's first rule. Parse computes the time window, merges per-rule overrides found in the
 * preferences with the control's stored rules, resolves the target entities and asks the control
 * for datasets. It then hands them to a Report, Chart, FlexChart or Meter renderer and appends the
 * result under a caller-supplied HTML element. GetResultDatasets runs the same preparation but
 * returns the datasets unrendered. The period fields, daysAgo, the Rules table and the user and
 * category fields are shared state written by init and Parse and read by the time and user-info
 * helpers, so init must complete before any of them is used.
 */
using System;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Xml;
using System.Data.SqlClient;
using System.Data;

namespace CardioLog.Data
{
	/// <summary>
	/// Carries one call's identity, preferences and derived time settings; the two constructors
	/// differ in error handling, since only the XML-node one catches failures.
	/// </summary>
	public class Call
	{
		public int Id;
		public CallType Type;
		/// <summary>
		/// Created empty only by the XML-node constructor; the string constructor leaves it null.
		/// </summary>
		public Hashtable parameters;
		/// <summary>
		/// Preferences document searched by GetParam and GetNodes; init copies its outer XML into
		/// the control whenever the action is not get.
		/// </summary>
		public XmlDocument Prefs;
		public string ActionType;
		public bool IgnoreCache;

        /// <summary>
        /// Zero when the width or height attribute is absent or empty.
        /// </summary>
        public int ControlWidth;
		public int ControlHeight;
		public bool ControlSkin;
		/// <summary>
		/// When true, Parse leaves DataXml untouched after rendering a FlexChart.
		/// </summary>
		public bool ControlCache;
		
		/// <summary>
		/// Holds the FlexChart data node from the last Parse, or the supplied cached node; null
		/// until a FlexChart is parsed.
		/// </summary>
		public XmlNode DataXml;
		public bool HideError;
		/// <summary>
		/// Looked up from the absolute value of the first rule's timeFrame; renderers receive it as
		/// their Type.
		/// </summary>
		private CardioLog.API.PeriodType period;
		/// <summary>
		/// Looked up from the signed timeFrame; every start and end time method switches on this
		/// field, not on period.
		/// </summary>
		private CardioLog.API.PeriodType realPeriod;
		/// <summary>
		/// Renderers receive it as UnitType, and AlignEndTime uses it to push the default end time
		/// forward.
		/// </summary>
		private CardioLog.API.PeriodType timeInterval;
		private DateTime timeFrameStart;
		private DateTime timeFrameEnd;
		/// <summary>
		/// Number of days for an interval ending today, or -1 when explicit dates sit in
		/// timeFrameStart and timeFrameEnd; stays 0 when the control has no rules.
		/// </summary>
		private int daysAgo;
		private string userGroup = "";
		private string userUser = "";

		private CardioLog.API.CLControl control;
		/// <summary>
		/// Per-rule overrides parsed from rule elements in the control prefs, keyed by rule id;
		/// entries persist across Parse calls on the same instance.
		/// </summary>
		private Hashtable Rules = new Hashtable();
		private DateTime startTime;
		private DateTime endTime;
		private bool isAggregated;
		private XmlNodeList categories;
		public XmlNode CallNode;
		/// <summary>
		/// Empty after a successful init; holds the exception message when the XML-node constructor
		/// fails.
		/// </summary>
		public string Error;
		/// <summary>
		/// Set to true only as the last step of init, so false after construction means something
		/// threw.
		/// </summary>
		public bool Ready;
		/// <summary>
		/// On a data retrieval failure, true gives a fixed or prefixed message and false gives the
		/// raw exception message.
		/// </summary>
		public bool CatchErrors = true;
		/// <summary>
		/// MinValue means read the clock; any other value replaces the current time in most start
		/// and end time branches.
		/// </summary>
		public DateTime ArtificialCurrentDate = DateTime.MinValue;

		/// <summary>
		/// Parse renders Report, Chart, FlexChart and Meter; for Details, DundasChart and
		/// Hierarchial its switch has no case and the data element stays empty.
		/// </summary>
		public enum CallType
		{
			Chart,
			Meter,
			Report,
			Details,
			DundasChart,
			Hierarchial,
			FlexChart
		}

		/// <summary>
		/// Passed through to the renderers; Parse itself branches only on XLS, which yields a
		/// Worksheet element instead of a call element.
		/// </summary>
		public enum ParseType
		{
			XML,
			CSV,
			HTML,
			DATA,
			XLS
		}

		/// <summary>
		/// Builds a call from explicit values. Every ampersand is replaced before parsing,
		/// including one that already starts an entity, so &amp;amp; turns into &amp;amp;amp;.
		/// Malformed XML, and any failure in init, throws out of this constructor.
		/// </summary>
		public Call(int id, string actionType, CallType callType, string prefs)
		{
			Id = id;
			ActionType = actionType;
			Type = callType;
			Prefs = new XmlDocument();
			prefs = Regex.Replace(prefs, "&", "&amp;");
			Prefs.LoadXml(prefs);
			DataXml = null;

			init();
		}

		/// <summary>
		/// Builds a call from a call element: the controlId and controlType attributes and a prefs
		/// child are required, action defaults to get, and ignoreCache, skin and cache are true
		/// only for the exact string true. Any exception here or in init is caught whatever
		/// CatchErrors holds, leaving Ready false and Error set to the message.
		/// </summary>
		public Call(XmlNode node, bool catchErrors)
		{
			CatchErrors = catchErrors;
			try
			{
				CallNode = node;
				Id = Convert.ToInt32(node.Attributes["controlId"].Value);
				ActionType = ((node.Attributes["action"] != null) && !node.Attributes["action"].Value.Equals("")) ? node.Attributes["action"].Value : "get";
                this.IgnoreCache = (node.Attributes["ignoreCache"] != null && node.Attributes["ignoreCache"].Value.Equals("true")) ? true : false;
                parameters = new Hashtable();

                // Enum.Parse is case-sensitive in this overload, so the attribute must match a
                // CallType name exactly, for example FlexChart.
                Type = (CallType)Enum.Parse(typeof(CallType), node.Attributes["controlType"].Value);
				Prefs = new XmlDocument();
				// The prefs element's inner XML becomes the whole document, so it must hold
				// exactly one root element.
				Prefs.LoadXml(node.SelectSingleNode("prefs").InnerXml);
				ControlHeight = ((node.Attributes["height"] != null) && !node.Attributes["height"].Value.Equals("")) ? Convert.ToInt32(node.Attributes["height"].Value) : 0;
				ControlWidth = ((node.Attributes["width"] != null) && !node.Attributes["width"].Value.Equals("")) ? Convert.ToInt32(node.Attributes["width"].Value) : 0;
				ControlSkin = (node.Attributes["skin"] != null && node.Attributes["skin"].Value.Equals("true")) ? true : false;
				ControlCache = (node.Attributes["cache"] != null && node.Attributes["cache"].Value.Equals("true")) ? true : false;

				init();
			}
			catch(Exception e)
			{
				
				Ready = false;
				Error = e.Message;
			}
		}

		/// <summary>
		/// Creates the control for Id, applies the action, and derives the time settings from the
		/// control's first rule before marking the call ready.
		/// </summary>
		private void init()
		{		
			control = new CardioLog.API.CLControl(Id);
			// Any action other than get replaces the control's prefs in memory; only save persists
			// them through Update.
			if(!ActionType.Equals("get"))
			{
				control.Prefs = Prefs.OuterXml;
				if(ActionType.Equals("save"))
					control.Update();
			}

			// Only the first rule's prefs drive aggregation and the period fields; a control
			// without rules gets DAILY with a REALTIME interval.
			if(control.Rules.Length > 0)
			{
				isAggregated = control.Rules[0].Pref("isAggregated").Equals("true") ? true : false;

				// Both lookups read the same timeFrame pref; realPeriod keeps its sign and period
				// drops it, so the time methods and the renderers can see different values for a
				// negative timeFrame.
				realPeriod       = CardioLog.API.Types.GetPeriodType(Convert.ToInt64(control.Rules[0].Pref("timeFrame")));
				period           = CardioLog.API.Types.GetPeriodType(Math.Abs(Convert.ToInt64(control.Rules[0].Pref("timeFrame"))));
				timeInterval     = CardioLog.API.Types.GetTimeInterval(Convert.ToInt64(control.Rules[0].Pref("timeInterval", control.Rules[0].Pref("timeFrame"))));

				if(period == CardioLog.API.PeriodType.TIMEINTERVAL)
				{
					string strTimeFrameEnd   = control.Rules[0].Pref("timeFrame_end");
					string strTimeFrameStart = control.Rules[0].Pref("timeFrame_start");
					// An interval ending today is stored as a day count taken from the leading
					// digits of the start, so a start of 7d gives daysAgo 7. A start with no
					// leading digits becomes an empty string and Convert.ToInt32 throws.
					if (strTimeFrameEnd.Equals("today"))
					{
						string strType = Regex.Replace(strTimeFrameStart, "^[0-9]*([a-z]*)$", "$1");
						daysAgo = Convert.ToInt32(Regex.Replace(strTimeFrameStart, "^([0-9]*)[a-z]*$", "$1"));
					}
					else
					{
						// The -1 marker tells checkIfOneDayTimeFrame and the time methods to use
						// the explicit start and end dates.
						daysAgo = -1;
						timeFrameStart = CardioLog.API.Types.GetTimeFrame(control.Rules[0].Pref("timeFrame_start"));
						timeFrameEnd = CardioLog.API.Types.GetTimeFrame(control.Rules[0].Pref("timeFrame_end"));
					}
				}
			}
			else
			{
				period = CardioLog.API.PeriodType.DAILY;
				timeInterval = CardioLog.API.PeriodType.REALTIME;
			}
			// A FlexChart covering one day has its type element set to Column in Prefs and in the
			// control's prefs, without calling Update.
			if (Type == CallType.FlexChart)
			{
				if (checkIfOneDayTimeFrame())
				{
					if (Prefs.SelectSingleNode(".//type") != null)
						Prefs.SelectSingleNode(".//type").InnerText = "Column";
					control.Prefs = Prefs.OuterXml;
				}
			}
			Error = string.Empty;
			Ready = true;
		}

		/// <summary>
		/// Formats the user filter as adusers, adgroups and comma-joined categories: user u, group
		/// g and categories x and y give adusers:u;adgroups:g;categories:x,y;. categories must
		/// already be set by GetNodes, and each category node needs a value attribute.
		/// </summary>
		private string buildUserInfo()
		{
			string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
			for(int i=0; i<categories.Count; i++)
				userInfo += (i > 0 ? "," : "") + categories[i].Attributes["value"].Value;
			userInfo += ";";

			return userInfo;
		}

		/// <summary>
		/// Reads rule overrides from the control prefs into the Rules table.
		/// </summary>
		private void initRules()
		{
			// Only self-closing rule elements match the pattern, case-insensitively; a rule
			// written with a separate closing tag is not picked up.
			MatchCollection matches = new Regex("<rule [^>]*\\/>", RegexOptions.IgnoreCase).Matches(control.Prefs);
			for(int i=0; i<matches.Count; i++)
			{
				// Each Rule is built with the current startTime and endTime, so callers assign
				// those first; i is the rule's position among the matches.
				Rule rule = new Rule(matches[i].Value, startTime, endTime, period, timeInterval, i, GetParam("ldates", "false") == "true" ? true : false);
				// A repeated rule id keeps the later element.
				if(Rules.ContainsKey(rule.Id))
					Rules[rule.Id] = rule;
				else
					Rules.Add(rule.Id, rule);
			}
		}

		/// <summary>
		/// Renders with CDATA wrapping, no worksheet title prefix and no cached data.
		/// </summary>
		public void Parse(string username, Guid entityId, int treeType, ParseType parse, HtmlGenericControl root)
		{
			Parse(username, entityId, treeType, parse, root, true, string.Empty, null);
		}

		/// <summary>
		/// Renders without cached data.
		/// </summary>
		public void Parse(string username, Guid entityId, int treeType, ParseType parse, HtmlGenericControl root, bool wrapdata, string titlePrefix)
		{
			Parse(username, entityId, treeType, parse, root, wrapdata, titlePrefix, null);
		}

		/// <summary>
		/// Builds one element for this call and appends it to root. The call element carries
		/// controlTitle, title, prefs and data children, or an Excel Worksheet element when parse
		/// is XLS. The switch sets the time window, merges rule overrides, queries datasets and
		/// writes the renderer output into the data node. Errors from data retrieval are mostly
		/// turned into error text inside the data node; anything escaping the switch becomes an
		/// error element on the call node.
		/// </summary>
		public void Parse(string username, Guid entityId, int treeType, ParseType parse, HtmlGenericControl root, bool wrapdata, string titlePrefix, XmlNode cachedData)
		{
			string chartTitle = string.Empty;
			string text = control.Title;
			string fullTitle = string.Empty;
			string prefsXml = control.Prefs;
			XmlDocument tmpPrefs = new XmlDocument();
			tmpPrefs.LoadXml(prefsXml);

			XmlNodeList optionNodes = tmpPrefs.SelectNodes(".//grouping/option");

			string response = string.Empty;

			HtmlGenericControl callNode = null;
			HtmlGenericControl typeNode = null;
			HtmlGenericControl titleNode = null;
			HtmlGenericControl prefsNode = null;
			HtmlGenericControl dataNode = null;

			// The chart title comes from the first ctitle element anywhere in the prefs; without
			// one it stays empty.
			if(tmpPrefs.SelectSingleNode(".//ctitle") != null)
				chartTitle = tmpPrefs.SelectSingleNode(".//ctitle").InnerText;
			// fullTitle is filled only in the XLS branch, so other renderers receive an empty
			// FullTitle.
			if(parse != ParseType.XLS)
			{
				callNode = new HtmlGenericControl("call");
				callNode.Attributes.Add("controlId", Id.ToString());
				callNode.Attributes.Add("action", ActionType);

				string controlType = string.Empty;
				// Only FlexChart and Report get a controlType value; Chart and Meter calls carry
				// an empty attribute.
				if(Type == CallType.FlexChart)
					controlType = "Chart";
				else if(Type == CallType.Report)
					controlType = "Report";
				callNode.Attributes.Add("controlType", controlType);

				typeNode = new HtmlGenericControl("controlTitle");
				typeNode.InnerText = text;
				callNode.Controls.Add(typeNode);

				titleNode = new HtmlGenericControl("title");
				titleNode.InnerText = chartTitle;
				callNode.Controls.Add(titleNode);

				prefsNode = new HtmlGenericControl("prefs");
				// InnerHtml is used instead of InnerText so the prefs markup is emitted as
				// elements rather than escaped text.
				prefsNode.InnerHtml = tmpPrefs.InnerXml;
				callNode.Controls.Add(prefsNode);

				dataNode = new HtmlGenericControl("data");
			}
			else
			{
				callNode = new HtmlGenericControl("Worksheet");

				fullTitle = text + " - " + chartTitle;
				string worksheetName = titlePrefix + fullTitle;
				// Long names are cut to 31 characters: a 40-character name becomes its first 28
				// characters followed by three dots.
				if(worksheetName.Length > 31)
					worksheetName = worksheetName.Substring(0, 28) + "...";

				callNode.Attributes.Add("ss:Name", worksheetName);
				// The worksheet is its own data node, which is why the final append is skipped
				// when both are the same object.
				dataNode = callNode;
				// Type is changed on the instance, so later calls on this Call also take the Chart
				// path.
				if(Type == CallType.FlexChart)
					Type = CallType.Chart;
			}
	
			StringBuilder result = new StringBuilder(string.Empty);
			string serviceErrorMessage = string.Empty;
			bool cached = false;
			try
			{	
				Report report;
				int i = 0;
				switch(Type)
				{
					case CallType.Report:
						report = new Report(this, parse);
						report.Prefs = control.Prefs;
						report.Rules = control.Rules;
						report.RulesInQuery = new CardioLog.API.Rule[report.Rules.Length];
						report.Type = period;

						// The window must be set before initRules, which copies startTime and
						// endTime into every Rule it builds.
						startTime = GetStartTime();
						endTime = GetEndTime();
						report.StartTime = startTime;
						report.EndTime = endTime;

						initRules();
						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");
						i = 0;
						// Merges overrides into the stored rules. A rule with an override takes
						// its active flag, window and title from it; RulesInQuery is filled from
						// index 0 with active rules only, and slots past i stay null.
						for(int j=0; j < report.Rules.Length; j++)
						{
							if(Rules.ContainsKey(report.Rules[j].RuleId))
							{
								Rule tempRule = (Rule)Rules[report.Rules[j].RuleId];
								report.Rules[j].IsActive = tempRule.Status;
								report.Rules[j].StartTime = tempRule.StartTime;
								report.Rules[j].EndTime = tempRule.EndTime;
								report.Rules[j].Title = tempRule.Title;
								report.Rules[j].Cached = IgnoreCache;

								report.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								report.Rules[j].UserInfo = buildUserInfo();

								if(tempRule.Status)
								{
									report.RulesInQuery[i] = report.Rules[j];
									i++;
								}
							}
							else
							{
								// A rule without an override is always active and uses the call's
								// own window.
								report.Rules[j].IsActive = true;
								report.Rules[j].StartTime = startTime;
								report.Rules[j].EndTime = endTime;

								report.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								report.Rules[j].UserInfo = buildUserInfo();
								report.Rules[j].Cached = IgnoreCache;

								report.RulesInQuery[i] = report.Rules[j];
								i++;
							}
						}
						try
						{
							// Entities marked for discard are sent separately so the query can
							// exclude them.
							ArrayList entities = getEntities(treeType, entityId);
							ArrayList included = new ArrayList();
							ArrayList discarded = new ArrayList();
							for(int j=0; j<entities.Count; j++)
							{
								if(((Entity)entities[j]).Discard)
									discarded.Add(entities[j]);
								else
									included.Add(entities[j]);
							}
							// The navigator type comes from the first included entity; with none
							// included, the value 2 is used.
							CardioLog.API.NavigatorType type = (CardioLog.API.NavigatorType)(included.Count > 0 ? ((Entity)included[0]).Type : 2);
							Guid[] discardedEntities = new Guid[discarded.Count];
							for(int j=0; j<discarded.Count; j++)
								discardedEntities[j] = ((Entity)discarded[j]).Id;
							Guid[] entityIds = new Guid[included.Count];
							string[] entityUrls = new string[included.Count];
							for(int j=0; j<included.Count; j++)
							{
								entityIds[j] = ((Entity)included[j]).Id;
								entityUrls[j] = ((Entity)included[j]).Url;
							}
							// The full Rules array is passed, not RulesInQuery; inactive rules
							// travel with IsActive set to false.
							report.Datasets = control.ResultDatasets(report.Rules, username, type, entityIds, entityUrls, discardedEntities, new string[] {});

							
							// A true Kill flag throws inside this try, so the catch below either
							// retries against the root or records the cancellation as the report
							// error.
							if(checkIfKilled(report.Datasets)) throw new Exception("Operation was cancelled by the user");

							// Kill is checked before Cache; each check removes its own table from
							// the datasets so the renderer never sees it.
							report.Cached = checkIfCached(report.Datasets);
						}
						catch(Exception e2)
						{
							// With HideError the query is repeated for the root as a GROUP; a
							// failure or cancellation there escapes to the outer catch, which adds
							// an error element.
							if(HideError)
							{
								report.Datasets = control.ResultDatasets(report.Rules, username, CardioLog.API.NavigatorType.GROUP, new Guid[] { CardioLog.API.Util.SPManager.Root.Id }, new string[] { "http://dummyurl/" }, new Guid[] {}, new string[] { });
								if(checkIfKilled(report.Datasets)) throw new Exception("Operation was cancelled by the user");
								report.Cached = checkIfCached(report.Datasets);
							}
							else
							{
								// With CatchErrors the exception text follows a fixed prefix;
								// otherwise the raw message is used.
								report.Error = (CatchErrors ? "Could not retrieve report data: " + e2.Message : e2.Message);
								report.Datasets = new ArrayList();
							}
						}						
						report.FullTitle = fullTitle;
						try
						{
							// Response is read only when no error is recorded; an exception while
							// producing it becomes the error and empties the response.
							if(report.Error != string.Empty)
								response = "";
							else
								response = report.Response;
						}
						catch(Exception e2)
						{
							report.Error = e2.Message;
							response = string.Empty;
						}
						// Output goes inside CDATA when wrapdata is set; an empty response yields
						// an error element carrying the call id and the report error.
						if(response != string.Empty)
							dataNode.InnerHtml = (wrapdata ? "<![CDATA[" + response + "]]>" : response);
						else
							dataNode.InnerHtml = "<error callId='" + Id + "'><![CDATA[" + report.Error + "]]></error>";
						cached = report.Cached;
						break;
					case CallType.Chart:
						// Chart follows the report flow but adds Dual and SeriesType handling,
						// applies timestamp grouping and inserts its output without CDATA.
						Chart chart = new Chart(this, parse);
						chart.Title = text;
						chart.Prefs = control.Prefs;
						if(control.ViewerType.Equals("DualChart"))
							chart.Dual = true;
						chart.Rules = control.Rules;
						chart.RulesInQuery = new CardioLog.API.Rule[chart.Rules.Length];
						chart.UnitType = timeInterval;
						chart.Type = period;

						startTime = GetStartTime();
						endTime = GetEndTime();
						chart.StartTime = startTime;
						chart.EndTime = endTime;
						initRules();

						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");

						i = 0;
						// Same merge as the report case, with Dual and SeriesType copied and the
						// Cached flag always false; user info is built inline in the buildUserInfo
						// format.
						for(int j=0; j < chart.Rules.Length; j++)
						{
							if(Rules.ContainsKey(chart.Rules[j].RuleId))
							{
								Rule tempRule = (Rule)Rules[chart.Rules[j].RuleId];
								chart.Rules[j].IsActive = tempRule.Status;
								chart.Rules[j].StartTime = tempRule.StartTime;
								chart.Rules[j].EndTime = tempRule.EndTime;
								chart.Rules[j].Title = tempRule.Title;
								chart.Rules[j].Dual = tempRule.Dual == "true" ? true : false;
								chart.Rules[j].SeriesType = tempRule.SeriesType;
								chart.Rules[j].Cached = false;
								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								chart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								chart.Rules[j].UserInfo = userInfo;

								if(tempRule.Status)
								{
									chart.RulesInQuery[i] = chart.Rules[j];
									i++;
								}
							}
							else
							{
								chart.Rules[j].IsActive = true;
								chart.Rules[j].StartTime = startTime;
								chart.Rules[j].EndTime = endTime;
								// Series type comes from the type pref and falls back to Column.
								chart.Rules[j].SeriesType = GetParam("type", "Column");
								chart.Rules[j].Cached = false;
								if(chart.Rules[j].Title.Equals(string.Empty))
									chart.Rules[j].Title = control.Title;
								// With ldates set to true, Rule.GetPeriod rewrites the title from
								// the period and window.
								if(GetParam("ldates", "false") == "true")
									chart.Rules[j].Title = Rule.GetPeriod(period, chart.Rules[j].Title, startTime, endTime);
								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								chart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								chart.Rules[j].UserInfo = userInfo;

								chart.RulesInQuery[i] = chart.Rules[j];
								i++;
							}
						}

						try
						{
							ArrayList entities = getEntities(treeType, entityId);
							ArrayList included = new ArrayList();
							ArrayList discarded = new ArrayList();
							for(int j=0; j<entities.Count; j++)
							{
								if(((Entity)entities[j]).Discard)
									discarded.Add(entities[j]);
								else
									included.Add(entities[j]);
							}
							CardioLog.API.NavigatorType type = (CardioLog.API.NavigatorType)(included.Count > 0 ? ((Entity)included[0]).Type : 2);
							Guid[] discardedEntities = new Guid[discarded.Count];
							for(int j=0; j<discarded.Count; j++)
								discardedEntities[j] = ((Entity)discarded[j]).Id;
							Guid[] entityIds = new Guid[included.Count];
							string[] entityUrls = new string[included.Count];
							for(int j=0; j<included.Count; j++)
							{
								entityIds[j] = ((Entity)included[j]).Id;
								entityUrls[j] = ((Entity)included[j]).Url;
							}
							chart.Datasets = control.ResultDatasets(chart.Rules, username, type, entityIds, entityUrls, discardedEntities, new string[] {});
							if(checkIfKilled(chart.Datasets)) throw new Exception("Operation was cancelled by the user");
							chart.Cached = checkIfCached(chart.Datasets);
						}
						catch(Exception e2)
						{
							// Chart failures have no HideError retry; with CatchErrors the message
							// is fixed and leaves out the exception text.
							chart.Error = CatchErrors ? "Could not retrieve chart data" : e2.Message;
							chart.Datasets = new ArrayList();
						}
						// Grouping follows the first option whose selected attribute is true: a
						// missing value or timestamp gives timestamp grouping, and any other value
						// turns it off.
						if(optionNodes.Count > 0)
						{
							for(int optionNodeCounter=0; optionNodeCounter < optionNodes.Count; optionNodeCounter++)
							{
								if((optionNodes[optionNodeCounter].Attributes["selected"] != null) && 
									(optionNodes[optionNodeCounter].Attributes["selected"].Value == "true"))
								{
									if((optionNodes[optionNodeCounter].Attributes["value"] == null) || (optionNodes[optionNodeCounter].Attributes["value"].Value == "timestamp"))
										chart.TimestampGrouping = true;
									else
										chart.TimestampGrouping = false;
									// Only the first selected option counts; when options exist
									// but none is selected, TimestampGrouping is not assigned
									// here.
									break;
								}
							}
						}
						else
							chart.TimestampGrouping = true;
						chart.FullTitle = fullTitle;
						// The local cached flag is never updated in this case, so the call element
						// reports False for charts.
						response = chart.Response;
						dataNode.InnerHtml = response;
						break;
					case CallType.FlexChart:
						// FlexChart follows the chart flow but can reuse cachedData, uses
						// HideError, and keeps its data node in DataXml.
						FlexChart flexChart = new FlexChart(this, parse);
						flexChart.Title = text;
						flexChart.Prefs = control.Prefs;

						if(control.ViewerType.Equals("DualChart"))
							flexChart.Dual = true;
						flexChart.Rules = control.Rules;
						flexChart.RulesInQuery = new CardioLog.API.Rule[flexChart.Rules.Length];
						flexChart.UnitType = timeInterval;
						flexChart.Type = period;

						startTime = GetStartTime();
						endTime = GetEndTime();
						flexChart.StartTime = startTime;
						flexChart.EndTime = endTime;
						initRules();

						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");

						i = 0;
						for(int j=0; j < flexChart.Rules.Length; j++)
						{
							if(Rules.ContainsKey(flexChart.Rules[j].RuleId))
							{
								Rule tempRule = (Rule)Rules[flexChart.Rules[j].RuleId];
								flexChart.Rules[j].IsActive = tempRule.Status;
								flexChart.Rules[j].StartTime = tempRule.StartTime;
								flexChart.Rules[j].EndTime = tempRule.EndTime;
								flexChart.Rules[j].Title = tempRule.Title;
								flexChart.Rules[j].Dual = tempRule.Dual == "true" ? true : false;
								flexChart.Rules[j].SeriesType = tempRule.SeriesType;
								// Unlike Chart, FlexChart rules take their Cached flag from
								// IgnoreCache.
								flexChart.Rules[j].Cached = IgnoreCache;

								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								flexChart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								flexChart.Rules[j].UserInfo = userInfo;

								if(tempRule.Status)
								{
									flexChart.RulesInQuery[i] = flexChart.Rules[j];
									i++;
								}
							}
							else
							{
								flexChart.Rules[j].IsActive = true;
								flexChart.Rules[j].StartTime = startTime;
								flexChart.Rules[j].EndTime = endTime;
								flexChart.Rules[j].SeriesType = GetParam("type", "Column");
								flexChart.Rules[j].Cached = IgnoreCache;
								if(flexChart.Rules[j].Title.Equals(string.Empty))
									flexChart.Rules[j].Title = control.Title;
								if(GetParam("ldates", "false") == "true")
									flexChart.Rules[j].Title = Rule.GetPeriod(period, flexChart.Rules[j].Title, startTime, endTime);
								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								flexChart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								flexChart.Rules[j].UserInfo = userInfo;

								flexChart.RulesInQuery[i] = flexChart.Rules[j];
								i++;
							}
						}
						try
						{
							ArrayList entities = getEntities(treeType, entityId);
							ArrayList included = new ArrayList();
							ArrayList discarded = new ArrayList();
							for(int j=0; j<entities.Count; j++)
							{
								if(((Entity)entities[j]).Discard)
									discarded.Add(entities[j]);
								else
									included.Add(entities[j]);
							}
							CardioLog.API.NavigatorType type = (CardioLog.API.NavigatorType)(included.Count > 0 ? ((Entity)included[0]).Type : 2);
							Guid[] discardedEntities = new Guid[discarded.Count];
							for(int j=0; j<discarded.Count; j++)
								discardedEntities[j] = ((Entity)discarded[j]).Id;
							Guid[] entityIds = new Guid[included.Count];
							string[] entityUrls = new string[included.Count];
							for(int j=0; j<included.Count; j++)
							{
								entityIds[j] = ((Entity)included[j]).Id;
								entityUrls[j] = ((Entity)included[j]).Url;
							}
							// Supplied cachedData skips the dataset query and marks the chart
							// cached; entities are still resolved above, so a bad entity pref can
							// still fail.
							if(cachedData == null)
							{
								flexChart.Datasets = control.ResultDatasets(flexChart.Rules, username, type, entityIds, entityUrls, discardedEntities, new string[] {});
								if(checkIfKilled(flexChart.Datasets)) throw new Exception("Operation was cancelled by the user");
								flexChart.Cached = checkIfCached(flexChart.Datasets);
							}
							else
								flexChart.Cached = true;
						}
						catch(Exception e2)
						{
							if(HideError)
							{
								// The HideError retry here uses ENTITY as the navigator type,
								// while the report retry uses GROUP.
								flexChart.Datasets = control.ResultDatasets(flexChart.Rules, username, CardioLog.API.NavigatorType.ENTITY, new Guid[] { CardioLog.API.Util.SPManager.Root.Id }, new string[] { "http://dummy/" }, new Guid[] {}, new string [] {});
								if(checkIfKilled(flexChart.Datasets)) throw new Exception("Operation was cancelled by the user");
								flexChart.Cached = checkIfCached(flexChart.Datasets);
							}
							else
							{
								flexChart.Error = CatchErrors ? "Could not retrieve chart data: " + e2.Message : e2.Message;
								flexChart.Datasets = new ArrayList();
							}
						}
						if(optionNodes.Count > 0)
						{
							for(int optionNodeCounter=0; optionNodeCounter < optionNodes.Count; optionNodeCounter++)
							{
								if((optionNodes[optionNodeCounter].Attributes["selected"] != null) && 
									(optionNodes[optionNodeCounter].Attributes["selected"].Value == "true"))
								{
									if((optionNodes[optionNodeCounter].Attributes["value"] == null) || (optionNodes[optionNodeCounter].Attributes["value"].Value == "timestamp"))
										flexChart.TimestampGrouping = true;
									else
										flexChart.TimestampGrouping = false;
									break;
								}
							}
						}
						else
							flexChart.TimestampGrouping = true;
						flexChart.FullTitle = fullTitle;

						XmlNode cacheNode;
						// Supplied cachedData replaces the rendered response entirely, and the
						// call is reported as cached.
						if(cachedData != null)
						{
							cacheNode = cachedData;
							cached = true;
                        }
						else
						{
							try
							{	
								if(flexChart.Error != string.Empty)
									cacheNode = null;
								else
									cacheNode = flexChart.Response;
							}
							catch(Exception e2)
							{
								flexChart.Error = e2.Message;
								cacheNode = null;
							}
							cached = flexChart.Cached;
						}
						// DataXml keeps the node, which may be null after an error, unless
						// ControlCache is set.
						if(!ControlCache)
							DataXml = cacheNode;
						if(cacheNode != null)
						{
							// The data element's cached attribute is the string True or False.
							dataNode.Attributes.Add("cached", flexChart.Cached ? "True" : "False");
							dataNode.InnerHtml = cacheNode.FirstChild.InnerXml;
						}
						else
							dataNode.InnerHtml = "<error callId='" + Id + "'><![CDATA[" + flexChart.Error + "]]></error>";
						break;
					case CallType.Meter:
						Meter meter = new Meter(this, parse);
						meter.Prefs = control.Prefs;
						meter.Rules = control.Rules;
						meter.Type = period;

						chartTitle  = meter.GetTitle();
						// Meters use their own start and end methods and skip the override merge,
						// so every rule is active over the same window.
						startTime = GetMeterStartTime();
						endTime = GetMeterEndTime();
						meter.StartTime = startTime;
						meter.EndTime = endTime;
						
						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");
						for(int j=0; j < meter.Rules.Length; j++)
						{
							meter.Rules[j].IsActive = true;
							meter.Rules[j].StartTime = startTime;
							meter.Rules[j].EndTime = endTime;

							meter.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
							meter.Rules[j].UserInfo = buildUserInfo();
							meter.Rules[j].Cached = IgnoreCache;
						}
						try
						{
							ArrayList entities = getEntities(treeType, entityId);
							ArrayList included = new ArrayList();
							ArrayList discarded = new ArrayList();
							for(int j=0; j<entities.Count; j++)
							{
								if(((Entity)entities[j]).Discard)
									discarded.Add(entities[j]);
								else
									included.Add(entities[j]);
							}
							CardioLog.API.NavigatorType type = (CardioLog.API.NavigatorType)(included.Count > 0 ? ((Entity)included[0]).Type : 2);
							Guid[] discardedEntities = new Guid[discarded.Count];
							for(int j=0; j<discarded.Count; j++)
								discardedEntities[j] = ((Entity)discarded[j]).Id;
							Guid[] entityIds = new Guid[included.Count];
							string[] entityUrls = new string[included.Count];
							for(int j=0; j<included.Count; j++)
							{
								entityIds[j] = ((Entity)included[j]).Id;
								entityUrls[j] = ((Entity)included[j]).Url;
							}
							meter.Datasets = control.ResultDatasets(meter.Rules, username, type, entityIds, entityUrls, discardedEntities, new string[] {});
							
							if(checkIfKilled(meter.Datasets)) throw new Exception("Operation was cancelled by the user");

							meter.Cached = checkIfCached(meter.Datasets);
						}
						catch(Exception e2)
						{
							meter.Error = CatchErrors ? "Could not retrieve meter data" : e2.Message;
							meter.Datasets = new ArrayList();
						}
						meter.FullTitle = fullTitle;
						response = meter.Response;
						// Meter output is wrapped in CDATA when wrapdata is set, like the report
						// output.
						dataNode.InnerHtml = (wrapdata ? "<![CDATA[" + response + "]]>" : response);
						cached = meter.Cached;
						break;
				}
			}
			catch(Exception e)
			{
				// Any exception escaping the switch, including a cancellation thrown from a
				// HideError retry, becomes an error element on the call element.
				serviceErrorMessage = e.Message;
			}

			if(!serviceErrorMessage.Equals(string.Empty))
			{
				HtmlGenericControl perror = new HtmlGenericControl("error");
				perror.Attributes.Add("callId", Id.ToString());
				perror.InnerText = serviceErrorMessage;
				callNode.Controls.Add(perror);
				perror.Dispose();
			}
			
			// For XLS the data node is the worksheet itself, so it is not appended to itself.
			if(callNode != dataNode)
				callNode.Controls.Add(dataNode);
			root.Controls.Add(callNode);
			
			dataNode.Dispose();
			if(prefsNode != null) prefsNode.Dispose();
			if(titleNode != null) titleNode.Dispose();
			if(typeNode != null)  typeNode.Dispose();

			// bool.ToString writes True or False.
			callNode.Attributes["cached"] = cached.ToString();

			if(callNode != null) callNode.Dispose();
		}

		/// <summary>
		/// Runs the same rule preparation as Parse but returns the datasets instead of rendering
		/// them. It queries only the given entityId as ENTITY with no URLs or discards, so entity
		/// prefs are ignored, and Kill and Cache tables are neither checked nor removed.
		/// </summary>
		public ArrayList GetResultDatasets(string username, Guid entityId, int treeType, ParseType parse)
		{
			string serviceErrorMessage = string.Empty;
			string text = control.Title;
			string prefsXml = control.Prefs;

			XmlDocument tmpPrefs = new XmlDocument();
			tmpPrefs.LoadXml(prefsXml);
			XmlNodeList optionNodes = tmpPrefs.SelectNodes(".//grouping/option");

			string chartTitle = string.Empty;
			string response = string.Empty;

			if(tmpPrefs.SelectSingleNode(".//ctitle") != null)
				chartTitle = tmpPrefs.SelectSingleNode(".//ctitle").InnerText;
			string fullTitle = string.Empty;

			try
			{
				Report report;
				int i = 0;
				// Only Report, FlexChart and Meter produce datasets; Chart and every other type
				// return an empty list.
				switch(Type)
				{
					case CallType.Report:
						report = new Report(this, parse);
						report.Prefs = control.Prefs;
						report.Rules = control.Rules;
						report.RulesInQuery = new CardioLog.API.Rule[report.Rules.Length];
						report.Type = period;

						startTime = GetStartTime();
						endTime = GetEndTime();

						initRules();
						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");
						i = 0;
						for(int j=0; j < report.Rules.Length; j++)
						{
							if(Rules.ContainsKey(report.Rules[j].RuleId))
							{
								Rule tempRule = (Rule)Rules[report.Rules[j].RuleId];
								report.Rules[j].IsActive = tempRule.Status;
								report.Rules[j].StartTime = tempRule.StartTime;
								report.Rules[j].EndTime = tempRule.EndTime;
								report.Rules[j].Title = tempRule.Title;

								report.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								report.Rules[j].UserInfo = buildUserInfo();

								if(tempRule.Status)
								{
									report.RulesInQuery[i] = report.Rules[j];
									i++;
								}
							}
							else
							{
								report.Rules[j].IsActive = true;
								report.Rules[j].StartTime = startTime;
								report.Rules[j].EndTime = endTime;

								report.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								report.Rules[j].UserInfo = buildUserInfo();

								report.RulesInQuery[i] = report.Rules[j];
								i++;
							}
						}						
						try
						{
							// A failure here is turned into an error on the renderer object, which
							// is discarded, so the caller only sees the empty list.
							report.Datasets = control.ResultDatasets(report.Rules, username, CardioLog.API.NavigatorType.ENTITY, new Guid[] { entityId }, new string[] { }, new Guid[] {}, new string [] {});
						}
						catch(Exception e2)
						{
							// A failure in this HideError retry escapes to the outer catch and
							// yields an empty list.
							if(HideError)
								report.Datasets = control.ResultDatasets(report.Rules, username, CardioLog.API.NavigatorType.GROUP, new Guid[] { CardioLog.API.Util.SPManager.Root.Id }, new string[] { "http://dummyurl/" }, new Guid[] {}, new string [] {});
							else
							{
								report.Error = (CatchErrors ? "Could not retrieve report data" : e2.Message);
								report.Datasets = new ArrayList();
							}
						}
						return report.Datasets;
					case CallType.FlexChart:
						FlexChart flexChart = new FlexChart(this, parse);
						flexChart.Title = text;
						flexChart.Prefs = control.Prefs;
						flexChart.Rules = control.Rules;
						flexChart.RulesInQuery = new CardioLog.API.Rule[flexChart.Rules.Length];
						flexChart.UnitType = timeInterval;
						flexChart.Type = period;

						startTime = GetStartTime();
						endTime = GetEndTime();
						flexChart.StartTime = startTime;
						flexChart.EndTime = endTime;
						initRules();

						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");

						i = 0;
						for(int j=0; j < flexChart.Rules.Length; j++)
						{
							if(Rules.ContainsKey(flexChart.Rules[j].RuleId))
							{
								Rule tempRule = (Rule)Rules[flexChart.Rules[j].RuleId];
								flexChart.Rules[j].IsActive = tempRule.Status;
								flexChart.Rules[j].StartTime = tempRule.StartTime;
								flexChart.Rules[j].EndTime = tempRule.EndTime;
								flexChart.Rules[j].Title = tempRule.Title;
								flexChart.Rules[j].Dual = tempRule.Dual == "true" ? true : false;
								flexChart.Rules[j].SeriesType = tempRule.SeriesType;

								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								flexChart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								flexChart.Rules[j].UserInfo = userInfo;

								if(tempRule.Status)
								{
									flexChart.RulesInQuery[i] = flexChart.Rules[j];
									i++;
								}
							}
							else
							{
								flexChart.Rules[j].IsActive = true;
								flexChart.Rules[j].StartTime = startTime;
								flexChart.Rules[j].EndTime = endTime;
								flexChart.Rules[j].SeriesType = GetParam("type", "Column");
								if(flexChart.Rules[j].Title.Equals(string.Empty))
									flexChart.Rules[j].Title = control.Title;
								if(GetParam("ldates", "false") == "true")
									flexChart.Rules[j].Title = Rule.GetPeriod(period, flexChart.Rules[j].Title, startTime, endTime);
								string userInfo = "adusers:" + userUser + ";adgroups:" + userGroup + ";categories:";
								for(int k=0; k<categories.Count; k++)
									userInfo += (k > 0 ? "," : "") + categories[k].Attributes["value"].Value;
								userInfo += ";";
								flexChart.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
								flexChart.Rules[j].UserInfo = userInfo;


								flexChart.RulesInQuery[i] = flexChart.Rules[j];
								i++;
							}
						}
						try
						{
							flexChart.Datasets = control.ResultDatasets(flexChart.Rules, username, CardioLog.API.NavigatorType.ENTITY, new Guid[] { entityId }, new string[] { }, new Guid[] {}, new string [] {});
						}
						catch(Exception e2)
						{
							if(HideError)
								flexChart.Datasets = control.ResultDatasets(flexChart.Rules, username, CardioLog.API.NavigatorType.ENTITY, new Guid[] { CardioLog.API.Util.SPManager.Root.Id }, new string[] { "http://dummy/" }, new Guid[] {}, new string [] {});
							else
							{
								flexChart.Error = CatchErrors ? "Could not retrieve chart data: " + e2.Message : e2.Message;
								flexChart.Datasets = new ArrayList();
							}
						}
						return flexChart.Datasets;
					case CallType.Meter:
						Meter meter = new Meter(this, parse);
						meter.Prefs = control.Prefs;
						meter.Rules = control.Rules;
						meter.Type = period;

						meter.GetTitle();
						startTime = GetMeterStartTime();
						endTime = GetMeterEndTime();
						meter.StartTime = startTime;
						meter.EndTime = endTime;
						
						userGroup = GetParam("adgroup","");
						userUser = GetParam("aduser","");
						categories = GetNodes("category");
						for(int j=0; j < meter.Rules.Length; j++)
						{
							meter.Rules[j].IsActive = true;
							meter.Rules[j].StartTime = startTime;
							meter.Rules[j].EndTime = endTime;

							meter.Rules[j].UserLogMethod = CardioLog.API.UserLogMethod.ALL;
							meter.Rules[j].UserInfo = buildUserInfo();
						}
						try
						{
							meter.Datasets = control.ResultDatasets(meter.Rules, username, CardioLog.API.NavigatorType.ENTITY, new Guid[] { entityId }, new string[] { }, new Guid[] {}, new string [] {});
						}
						catch(Exception e2)
						{
							meter.Error = CatchErrors ? "Could not retrieve meter data" : e2.Message;
							meter.Datasets = new ArrayList();
						}
						return meter.Datasets;
					default:
						return new ArrayList();
				}
			}
			catch(Exception)
			{
                // Any exception, such as a missing category value attribute or a failing time
                // calculation, returns an empty list rather than propagating.
                return new ArrayList();
			}
		}

		/// <summary>
		/// Uses daysAgo as init leaves it. With explicit dates, true only when the end is exactly
		/// one day after the start, to the tick; with a relative interval, true only when daysAgo
		/// is 1.
		/// </summary>
		private bool checkIfOneDayTimeFrame()
		{
			if (daysAgo == -1)
			{
				if (timeFrameEnd.AddDays(-1).CompareTo(timeFrameStart) == 0)
					return true;
			}
			else if (daysAgo == 1)
				return true;
			return false;
		}

		/// <summary>
		/// Returns true if any dataset's Cache table has a first row whose first cell is true;
		/// every Cache table found is removed, even when it reports false.
		/// </summary>
		private bool checkIfCached(ArrayList datasets)
		{
			bool cached = false;
			for(int i=0; i<datasets.Count; i++)
			{
				// The cast assumes every list item is a DataSet and the flag cell holds a bool.
				DataTable table = ((DataSet)datasets[i]).Tables["Cache"];
				if(table != null)
				{
					if((table.Rows.Count > 0) && ((bool)table.Rows[0][0]))
						cached = true;
					((DataSet)datasets[i]).Tables.Remove(table);
				}
			}
			
			return cached;
		}
		
		/// <summary>
		/// Returns true if any dataset's Kill table has a true first cell, removing every Kill
		/// table it finds; Parse throws a cancellation when it returns true.
		/// </summary>
		private bool checkIfKilled(ArrayList datasets)
		{
			bool killed = false;
			for(int i=0; i<datasets.Count; i++)
			{
				DataTable table = ((DataSet)datasets[i]).Tables["Kill"];
				if(table != null)
				{
					if((table.Rows.Count > 0) && ((bool)table.Rows[0][0]))
						killed = true;
					((DataSet)datasets[i]).Tables.Remove(table);
				}
			}
			
			return killed;
		}

		/// <summary>
		/// Searches descendants for the tag as given and, when none exists, for its upper-case
		/// form, so category falls back to CATEGORY; the returned list can be empty but is not
		/// null.
		/// </summary>
		public XmlNodeList GetNodes(string tagName)
		{
			XmlNodeList nodeList;
			if (Prefs.SelectSingleNode(".//" + tagName) != null)
			{
				nodeList = Prefs.SelectNodes(".//" + tagName);
			}
			else
			{
				nodeList = Prefs.SelectNodes(".//" + tagName.ToUpper());
			}
			return nodeList;
		}

		/// <summary>
		/// Reads the text of a pref element by pattern matching the prefs XML, for example type
		/// holding Line gives Line, and a missing element gives defaultValue.
		/// </summary>
		public string GetParam(string tagName, string defaultValue)
		{
			string param = string.Empty;
			// [^$] matches any character except a dollar sign, so prefs containing $ never match
			// and the default is returned. The greedy prefix makes the last occurrence of the tag
			// win. The tag name is placed into the pattern as written, and an element with child
			// markup does not match because of [^<]*.
			if(Regex.Match(Prefs.InnerXml, "^[^$]*<" + tagName + ">([^<]*)<\\/" + tagName + ">[^$]*$", RegexOptions.IgnoreCase).Success)
				param = Regex.Replace(Prefs.InnerXml, "^[^$]*<" + tagName + ">([^<]*)<\\/" + tagName + ">[^$]*$", "$1", RegexOptions.IgnoreCase);

			// An element that is present but empty also returns the default.
			if(param.Equals(string.Empty))
				return defaultValue;
			else
				return param;
		}
		/// <summary>
		/// Returns the preferences as XML text, including any changes init made to the type
		/// element.
		/// </summary>
		public string GetArgs()
		{
			return Prefs.OuterXml;
		}
		
		/// <summary>
		/// End of the meter window for realPeriod. It reads the real clock directly;
		/// ArtificialCurrentDate only affects the default branch.
		/// </summary>
		private DateTime GetMeterEndTime()
		{
			DateTime now = DateTime.Now;
			switch(realPeriod)
			{
				case CardioLog.API.PeriodType.HOURLY:
					return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
				case CardioLog.API.PeriodType.XIDLE:
					// XIDLE, DAILY and WEEKLY end at the last second of the previous hour: at
					// 14:20 the end is 13:59:59.
					return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.DAILY:
					return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.XYESTERDAY:
					// Yesterday at 23:59:59.
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.WEEKLY:
					return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.XLASTWEEK:
				{
					DateTime end = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
					// DayOfWeek counts Sunday as 0, so adding 6 minus it reaches this week's
					// Saturday; a Wednesday moves forward three days, and subtracting seven gives
					// last week's Saturday at 23:59:59.
					DateTime newEnd = end.AddDays(6-(int)end.DayOfWeek);
					return newEnd.AddDays(-7);
				}
				case CardioLog.API.PeriodType.MONTHLY:
					// MONTHLY, QUARTERLY and YEARLY windows all end at yesterday 23:59:59.
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTMONTH:
				{
					// The first of this month at 23:59:59, minus one day, gives the last day of
					// the previous month at 23:59:59.
					DateTime newEnd = new DateTime(now.Year, now.Month, 1, 23, 59, 59);
					return newEnd.AddDays(-1);
				}
				case CardioLog.API.PeriodType.QUARTERLY:
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTQUARTER:
				{
					// The quarter start month is three times the zero-based quarter plus one:
					// month 5 gives floor(4/3) = 1, then 1*3+1 = 4, so the end is April 1 at
					// 00:00:00.
					DateTime newEnd = new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0);
					return newEnd;
				}
				case CardioLog.API.PeriodType.YEARLY:
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTYEAR:
				{
					// December 31 of the previous year at 23:59:59.
					DateTime newEnd = new DateTime(now.Year, 1, 1, 23, 59, 59);
					return newEnd.AddDays(-1);
				}
				// A relative interval ends today at 23:59:59; explicit dates end the day before
				// timeFrameEnd at 23:59:59. An end later than now is pulled back to the last full
				// hour: at 10:15 the end becomes 09:59:59.
				case CardioLog.API.PeriodType.TIMEINTERVAL:
				{
					DateTime newEnd;
					if(daysAgo != -1)
						newEnd = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
					else
						newEnd = new DateTime(timeFrameEnd.Year, timeFrameEnd.Month, timeFrameEnd.Day, 23, 59, 59).AddDays(-1);

					if (newEnd > now)
						return new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59).AddHours(-1);
					else
						return newEnd;
				}
				// Without an artificial date the end is now pushed forward by AlignEndTime. An
				// artificial date earlier than now ends at 23:59:59 on that day; one not earlier
				// is used as is.
				default:
				{
					if (ArtificialCurrentDate == DateTime.MinValue)
						return AlignEndTime(now);
					else if (ArtificialCurrentDate < now)
						return new DateTime(ArtificialCurrentDate.Year, ArtificialCurrentDate.Month, ArtificialCurrentDate.Day, 23, 59, 59);
					else
						return ArtificialCurrentDate;
				}
			}
		}

		/// <summary>
		/// Start of the meter window for realPeriod, using ArtificialCurrentDate when set. It
		/// mirrors GetStartTime except that the relative TIMEINTERVAL case counts back the full
		/// daysAgo from the real clock and the default truncates to the minute.
		/// </summary>
		private DateTime GetMeterStartTime()
		{
			DateTime now = ArtificialCurrentDate == DateTime.MinValue ? DateTime.Now : ArtificialCurrentDate;
			switch(realPeriod)
			{
				case CardioLog.API.PeriodType.HOURLY:
					// HOURLY starts at the top of the current hour and XIDLE one hour earlier.
					now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
					break;
				case CardioLog.API.PeriodType.XIDLE:
					now = (new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0)).AddHours(-1);
					break;
				case CardioLog.API.PeriodType.DAILY:
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					break;
				case CardioLog.API.PeriodType.XYESTERDAY:
					now = (new DateTime(now.Year, now.Month, now.Day, 00, 00, 00)).AddDays(-1);
					break;
				case CardioLog.API.PeriodType.WEEKLY:
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					// DayOfWeek counts Sunday as 0, so subtracting it lands on Sunday midnight; a
					// Wednesday goes back three days.
					now = now.AddDays(-(int)now.DayOfWeek);
					break;
				case CardioLog.API.PeriodType.XLASTWEEK:
				{
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					DateTime temp = now.AddDays(-(int)now.DayOfWeek);
					// Sunday of the previous week, matching the Saturday end in the end methods.
					now = temp.AddDays(-7);
					break;
				}
				case CardioLog.API.PeriodType.MONTHLY:
					now = new DateTime(now.Year, now.Month, 1, 00, 00, 00);
					break;
				case CardioLog.API.PeriodType.XLASTMONTH:
					// AddMonths crosses the year boundary, so January gives December 1 of the
					// previous year.
					now = (new DateTime(now.Year, now.Month, 1, 00, 00, 00)).AddMonths(-1);
					break;
				case CardioLog.API.PeriodType.QUARTERLY:
					now = new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0);
					break;
				case CardioLog.API.PeriodType.XLASTQUARTER:
					// The current quarter's first day minus three months: month 2 gives January 1,
					// then October 1 of the previous year.
					now = (new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0)).AddMonths(-3);
					break;
				case CardioLog.API.PeriodType.YEARLY:
					now = new DateTime(now.Year, 1, 1, 0, 0, 0);
					break;
				case CardioLog.API.PeriodType.XLASTYEAR:
					now = (new DateTime(now.Year, 1, 1, 0, 0, 0)).AddYears(-1);
					break;
				case CardioLog.API.PeriodType.TIMEINTERVAL:
				{
					if(daysAgo != -1)
					{
						DateTime temp = DateTime.Now;
						now = new DateTime(temp.Year, temp.Month, temp.Day);
						// With daysAgo 7 the start is midnight seven days before today.
						now = now.AddDays(-daysAgo);
					}
					else
						now = new DateTime(timeFrameStart.Year, timeFrameStart.Month, timeFrameStart.Day, timeFrameStart.Hour, timeFrameStart.Minute, timeFrameStart.Second);
					break;
				}
				default:
					// Any other period starts at the current minute with seconds cleared.
					now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
					break;
			}
			return now;
		}

		/// <summary>
		/// Start of the window used by Report, Chart and FlexChart, based on realPeriod and on
		/// ArtificialCurrentDate when set; the branches match GetMeterStartTime apart from the
		/// relative interval and the default.
		/// </summary>
		public DateTime GetStartTime()
		{
			DateTime now = ArtificialCurrentDate == DateTime.MinValue ? DateTime.Now : ArtificialCurrentDate;
			switch(realPeriod)
			{
				case CardioLog.API.PeriodType.HOURLY:
					now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
					break;
				case CardioLog.API.PeriodType.XIDLE:
					now = (new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0)).AddHours(-1);
					break;
				case CardioLog.API.PeriodType.DAILY:
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					break;
				case CardioLog.API.PeriodType.XYESTERDAY:
					now = (new DateTime(now.Year, now.Month, now.Day, 00, 00, 00)).AddDays(-1);
					break;
				case CardioLog.API.PeriodType.WEEKLY:
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					now = now.AddDays(-(int)now.DayOfWeek);
					break;
				case CardioLog.API.PeriodType.XLASTWEEK:
				{
					now = new DateTime(now.Year, now.Month, now.Day, 00, 00, 00);
					DateTime temp = now.AddDays(-(int)now.DayOfWeek);
					now = temp.AddDays(-7);
					break;
				}
				case CardioLog.API.PeriodType.MONTHLY:
					now = new DateTime(now.Year, now.Month, 1, 00, 00, 00);
					break;
				case CardioLog.API.PeriodType.XLASTMONTH:
					now = (new DateTime(now.Year, now.Month, 1, 00, 00, 00)).AddMonths(-1);
					break;
				case CardioLog.API.PeriodType.QUARTERLY:
					now = new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0);
					break;
				case CardioLog.API.PeriodType.XLASTQUARTER:
					now = (new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0)).AddMonths(-3);
					break;
				case CardioLog.API.PeriodType.YEARLY:
					now = new DateTime(now.Year, 1, 1, 0, 0, 0);
					break;
				case CardioLog.API.PeriodType.XLASTYEAR:
					now = (new DateTime(now.Year, 1, 1, 0, 0, 0)).AddYears(-1);
					break;
				case CardioLog.API.PeriodType.TIMEINTERVAL:
				{
					// The relative case decrements the daysAgo field itself before subtracting it:
					// with daysAgo 7 the start is midnight six days before the current date, so
					// the window counts today as its seventh day, and the field keeps the value 6
					// afterwards.
					if(daysAgo != -1)
					{
						DateTime temp = now;
						now = new DateTime(temp.Year, temp.Month, temp.Day);
						daysAgo--;
						now = now.AddDays(-daysAgo);
					}
					else
						now = new DateTime(timeFrameStart.Year, timeFrameStart.Month, timeFrameStart.Day, timeFrameStart.Hour, timeFrameStart.Minute, timeFrameStart.Second);
					break;
				}
				// Any other period starts at the top of the current hour.
				default:
					now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
					break;
			}
			return now;
		}

		/// <summary>
		/// Moves a default end time forward by one unit of timeInterval: one day for DAILY, one
		/// hour for HOURLY, otherwise unchanged.
		/// </summary>
		public DateTime AlignEndTime(DateTime value)
		{
			switch(timeInterval)
			{
				case CardioLog.API.PeriodType.DAILY:
					return value.AddDays(1);
				case CardioLog.API.PeriodType.HOURLY:
					return value.AddHours(1);
				default:
					return value;
			}
		}
		
		/// <summary>
		/// End of the window for Report, Chart and FlexChart, based on realPeriod. It matches
		/// GetMeterEndTime except for the graph branches and the use of ArtificialCurrentDate as
		/// now.
		/// </summary>
		public DateTime GetEndTime()
		{
			DateTime now = ArtificialCurrentDate == DateTime.MinValue ? DateTime.Now : ArtificialCurrentDate;
			switch(realPeriod)
			{
				case CardioLog.API.PeriodType.HOURLY:
					// For a graph control the hourly end is the real current time plus one hour,
					// whatever ArtificialCurrentDate holds; other controls end at the current
					// minute.
					if(control.Type == "graph")
					{
						DateTime date=DateTime.Now;
						return date.AddHours(1);
					}
					else
						return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
				case CardioLog.API.PeriodType.XIDLE:
					// For a graph control XIDLE ends at the real current time; otherwise at the
					// last second of the previous hour.
					if(control.Type == "graph")
						return DateTime.Now;
					else
						return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.DAILY:
					return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.XYESTERDAY:
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.WEEKLY:
					return (new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59)).AddHours(-1);
				case CardioLog.API.PeriodType.XLASTWEEK:
				{
					DateTime end = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
					DateTime newEnd = end.AddDays(6-(int)end.DayOfWeek);
					return newEnd.AddDays(-7);
				}
				case CardioLog.API.PeriodType.MONTHLY:
					// MONTHLY, QUARTERLY and YEARLY windows end at yesterday 23:59:59 of the
					// current or artificial date.
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTMONTH:
				{
					DateTime newEnd = new DateTime(now.Year, now.Month, 1, 23, 59, 59);
					return newEnd.AddDays(-1);
				}
				case CardioLog.API.PeriodType.QUARTERLY:
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTQUARTER:
				{
					// Ends at midnight on the first day of the current quarter, where the
					// last-month and last-year cases end at 23:59:59.
					DateTime newEnd = new DateTime(now.Year, (Convert.ToInt32(Math.Floor(((now.Month-1) / 3.0)) * 3) + 1), 1, 0, 0, 0);
					return newEnd;
				}
				case CardioLog.API.PeriodType.YEARLY:
					return (new DateTime(now.Year, now.Month, now.Day, 23, 59, 59)).AddDays(-1);
				case CardioLog.API.PeriodType.XLASTYEAR:
				{
					DateTime newEnd = new DateTime(now.Year, 1, 1, 23, 59, 59);
					return newEnd.AddDays(-1);
				}
				case CardioLog.API.PeriodType.TIMEINTERVAL:
				{
					DateTime newEnd;
					if(daysAgo != -1)
						newEnd = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
					else
						newEnd = new DateTime(timeFrameEnd.Year, timeFrameEnd.Month, timeFrameEnd.Day, 23, 59, 59).AddDays(-1);
					// The future check uses the real clock even when ArtificialCurrentDate is set.
					now = DateTime.Now;
					if (newEnd > now)
						return new DateTime(now.Year, now.Month, now.Day, now.Hour, 59, 59).AddHours(-1);
					else
						return newEnd;
				}
				default:
				{
					// Same rule as the meter default: no artificial date aligns now forward, an
					// earlier artificial date ends at 23:59:59 that day, and a later one is used
					// as is.
					if (ArtificialCurrentDate == DateTime.MinValue)
						return AlignEndTime(now);
					else if (ArtificialCurrentDate < now)
						return new DateTime(ArtificialCurrentDate.Year, ArtificialCurrentDate.Month, ArtificialCurrentDate.Day, 23, 59, 59);
					else
						return ArtificialCurrentDate;
				}
			}
		}

		private ArrayList getDiscardedEntities()
		{
			ArrayList entities = new ArrayList();
			string discardedEntitiesValue = GetParam("discardedEntities","");
			if(!discardedEntitiesValue.Equals(string.Empty))
			{
				if(Regex.Match(discardedEntitiesValue, "^[0-9]*:").Success)
				{
					string[] list = discardedEntitiesValue.Split(",".ToCharArray());
					for (int i = 0; i < list.Length; i++)
					{
						if (list[i].Equals(""))
						{
							continue;
						}
						int type = Convert.ToInt32(Regex.Match(list[i],"^[0-9]*").ToString());
						string idValue = Regex.Replace(list[i],"^[0-9]*:(.*)$","$1");
						entities.Add(new Guid(idValue));
					}
                }
			}
			return entities;
		}

		/// <summary>
		/// Resolves the entities to query from the entityId and entityUrl prefs, falling back to
		/// the arguments. A list entityId yields one Entity per item; otherwise exactly one Entity
		/// is returned.
		/// </summary>
		private ArrayList getEntities(int treeType, Guid entityId)
		{
			ArrayList entities = new ArrayList();
			string entityIdValue = GetParam("entityId","");
			string entityUrlValue = GetParam("entityUrl","");
			// The list form is comma-separated items of an optional true: prefix, a type number, a
			// colon and a Guid; empty items, such as the one after a trailing comma, are skipped.
			if(!entityIdValue.Equals(string.Empty) && Regex.Match(entityIdValue, "^(true:)?[0-9]*:").Success)
			{
				string[] list = entityIdValue.Split(",".ToCharArray());
				for (int i = 0; i < list.Length; i++)
				{
					if (list[i].Equals(""))
					{
						continue;
					}
					// The true: prefix marks an item for discard: an item such as true:1: followed
					// by a Guid becomes a discarded entity of type 1.
					bool isDiscard = Regex.Match(list[i], "^true:").Success;
					string value = Regex.Replace(list[i], "^(true:)?", "");
					int type = Convert.ToInt32(Regex.Match(value, "^[0-9]*").ToString());
					// A malformed Guid makes new Guid throw, which Parse's inner catch turns into
					// an error or a HideError retry.
					string idValue = Regex.Replace(list[i],"^(?:true:)?[0-9]*:(.*)$","$1");
					// Each entity's URL is looked up by id and is empty when no item is found.
					CardioLog.API.SharePointItem item = CardioLog.API.Util.SPManager.Object(new Guid(idValue));
					entities.Add(new Entity(new Guid(idValue), type, item != null ? item.Url : "", isDiscard));
				}
			}
			else
			{
				// Type priority: the treeType argument, then the entityTree pref when entityId is
				// set, and 2 whenever entityUrl is set.
				int type = treeType;
				if(!entityIdValue.Equals(string.Empty))
				{
					type = Convert.ToInt32(GetParam("entityTree",treeType.ToString()));
				}
				if(!entityUrlValue.Equals(string.Empty))
				{
					type = 2;
				}
				// An empty entityId pref or the value static selects the entityId argument.
				Guid id = (entityIdValue.Equals(string.Empty) || entityIdValue.Equals("static")) ? entityId : new Guid(entityIdValue);
				// A URL given in the pref is used as is; otherwise it is looked up by id and left
				// empty when no item is found.
				if(entityUrlValue.Equals(string.Empty))
				{
					CardioLog.API.SharePointItem item = CardioLog.API.Util.SPManager.Object(id);
					entityUrlValue = item != null ? item.Url : "";
				}
				entities.Add(new Entity(id, type, entityUrlValue));
			}
			return entities;
		}

		/// <summary>
		/// Target of a dataset query: its id, a numeric navigator type, its URL and whether it is
		/// to be excluded.
		/// </summary>
		public class Entity
		{
			public Guid Id;
			public int  Type;
			public string Url;
			public bool Discard;

			public Entity() {}
			public Entity(Guid id, int type, string url, bool discard)
			{
				Id = id;
				Type = type;
				Url = url;
				Discard = discard;
			}
			public Entity(Guid id, int type, string url)
			{
				Id = id;
				Type = type;
				Url = url;
				Discard = false;
			}
			/// <summary>
			/// This overload leaves Url null, while the other constructors set it.
			/// </summary>
			public Entity(Guid id, int type)
			{
				Id = id;
				Type = type;
				Discard = false;
			}
		}
	}
}
