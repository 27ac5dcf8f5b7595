/*
 * Lets an administrator view and change how often a background service runs. On first load it
 * fills the schedule radio list and reads the stored schedule type and interval for the service id
 * in the query string. It then shows the interval in seconds along with a computed next run time.
 * Service id 1010 is read from and written to the appSettings of the monitoring service's own
 * .exe.config file. Every other id is read through HandlersInstances and HandlersParams, and its
 * edited values are handed to the opener window's callback rather than stored here. Page fields
 * are not kept between requests, so the save postback takes the id from the hidden txtServiceId
 * field.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Text.RegularExpressions;
using CardioLog.API;
using System.Collections.Generic;
using CardioLog.API.SystemSettings;

namespace CardioLog.Management.Services
{
	public partial class editService : System.Web.UI.Page
	{
		// input params

		private int m_serviceId;
		// output params

		private int m_scheduleType;
		/// <summary>
		/// Interval length in milliseconds; the page shows and accepts it in whole seconds, so
		/// 90000 is displayed as 90.
		/// </summary>
		private long m_miliseconds;

		public int serviceId
		{
			get{return m_serviceId;}
			set{m_serviceId = value;}
		}

		public int scheduleType
		{
			get{return m_scheduleType;}
			set{m_scheduleType = value;}
		}

		public long miliseconds
		{
			get{return m_miliseconds;}
			set{m_miliseconds = value;}
		}

		/// <summary>
		/// checks a text to be a number.
		/// </summary>
		/// <param name="strNum">text to test.</param>
		/// <returns>true if text is a number.</returns>
		public bool isNumeric(string strNum)
		{ 
			Regex nonNumberPattern = new Regex("[^0-9]");   
			Regex numberPattern = new Regex("^[0-9]+$"); 
			// Accepts only a non-empty run of ASCII digits: "120" passes, while "-5", "1.5", " 60"
			// and "" fail. Length is not limited, so a digit string beyond Int64 range passes here
			// and the callers' Convert.ToInt64 throws OverflowException.
			return (strNum != null && strNum != @"" && !nonNumberPattern.IsMatch(strNum) && numberPattern.IsMatch(strNum));
		} 

        /// <summary>
        /// Kept as the text "1" or "0" because updateService inserts it verbatim into the callback
        /// script.
        /// </summary>
        private string m_verbose = "0";
        public string verbose
        {
            get { return m_verbose; }
            set { m_verbose = value; }
        }

        /// <summary>
        /// True for the five handler names listed below, which makes Page_Load relabel the save
        /// button "Next"; any other name keeps the default label.
        /// </summary>
        private bool serviceParams(int serviceId)
        {
            bool retVal = false;
            switch (Handlers.GetHandlerNameByID(serviceId))
            {
                case "OMAgent":
                case "ADAgent":
                case "CategoryAgent":
                case "CardioLogScheduler":
                case "OffsiteAgent":
                    retVal = true;
                    break;
                default:
                    retVal = false;
                    break;
            }
            return retVal;

		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Setup runs only on the first GET. On postbacks the list items and text boxes come
			// back from view state, and the fields set here stay at their defaults.
			if (!IsPostBack) 
			{
				// Each item's zero-based index is the stored scheduleType (0 Interval, 1 Hourly up
				// to 5 Yearly), so reordering these lines changes what stored values mean.
				rbScheduleList.Items.Add("Interval");
				rbScheduleList.Items.Add("Hourly");
				rbScheduleList.Items.Add("Daily");
				rbScheduleList.Items.Add("Weekly");
                rbScheduleList.Items.Add("Monthly");
				rbScheduleList.Items.Add("Yearly");

				chkEnableLogging.Visible = true;

				// A missing serviceId parameter converts to 0, and non-numeric text throws
				// FormatException.
				serviceId = Convert.ToInt32(Request.Params["serviceId"]);
				// Id 1010 keeps its schedule in the monitoring service's config file and has no
				// logging setting, so the checkbox is hidden and the method returns before the
				// verbose lookup.
				if (serviceId == 1010) 
				{
					chkEnableLogging.Visible = false;
					string configFile = Util.MonitoringServicePath + "CardioLog.System.Monitoring.Services.exe.config";
					WebConfig c = new WebConfig(configFile);

					Dictionary<string, string> parameters = c.GetAppSettings();
					// The indexer throws KeyNotFoundException if the config file lacks the
					// scheduleType key.
					scheduleType = Convert.ToInt32(parameters["scheduleType"]);
					rbScheduleList.SelectedIndex = scheduleType;
					miliseconds = Convert.ToInt64(parameters["miliseconds"]);
					// Integer division drops sub-second remainders: 90500 ms shows as 90 s, and
					// saving it then writes 90000.
					txtSeconds.Text = (miliseconds/1000).ToString();
					lblNextRunTime.Text = "Service next runtime is at " +
						Util.CalculateNextRuntime(scheduleType, miliseconds/1000);
					return;
				}
				else 
				{
					HandlersInstances hi = new HandlersInstances(serviceId);
					scheduleType = hi.ScheduleType;
					rbScheduleList.SelectedIndex = scheduleType;
					miliseconds = hi.Miliseconds;
					txtSeconds.Text = (miliseconds/1000).ToString();

					lblNextRunTime.Text = "Service next runtime is at " +
						Util.CalculateNextRuntime(scheduleType, miliseconds/1000);
				}
				// For handler services, only a verbose value of exactly "1" checks the logging
				// box; any other value leaves it cleared.
				HandlersParams hp = new HandlersParams(serviceId, "verbose");
				if (hp.Val == "1")
				{
					verbose = "1";
					chkEnableLogging.Checked = true;
				}
				else
				{
					verbose = "0";
					chkEnableLogging.Checked = false;
				}

				if (this.serviceParams(serviceId))
				{
					btnSave.Text = "Next";
				}
			}
		}
		/// <summary>
		/// Validates the form, then either writes the monitoring service's config (id 1010) or
		/// emits a script that closes the dialog and passes serviceId, scheduleType, milliseconds,
		/// verbose and the friendly name to the opener's callback. A failed check leaves an alert
		/// in jscript and sets retval false, which blocks both outcomes.
		/// </summary>
		public void updateService() 
		{
			bool retval = true;
			string jscript = "";
		
			// get friendlyName 
			string serviceFriendlyName = "";
			if (serviceId == 1010)
			{
				serviceFriendlyName = Util.GetMonitoringServiceName();
			}
			else 
			{
				serviceFriendlyName = Handlers.GetHandlerFriendlyNameByID(serviceId);
			}

			// With nothing selected, scheduleType keeps its default of 0 on this postback, so the
			// interval rule below applies.
			if (rbScheduleList.SelectedItem != null) 
			{
				scheduleType = rbScheduleList.SelectedIndex;
			}

			if (txtSeconds.Text != null && txtSeconds.Text != "") 
			{

				if (isNumeric(txtSeconds.Text)) 
				{
                    long inputSeconds = Convert.ToInt64(txtSeconds.Text);                    

					// Interval (index 0) needs at least 60 seconds, and every other schedule
					// rejects only 0. For example, 30 fails under Interval but is accepted under
					// Daily.
					switch (scheduleType.ToString())
					{
						case "0":
							if (inputSeconds < 60) 
							{
								jscript = @"<script>alert('Time offset in seconds is not valid, please enter a value larger than 60 seconds');</script>";
                                retval = false;
							}
							break;
						default:
				            if (inputSeconds == 0)
                            {
                                jscript = @"<script>alert('Time offset in seconds is not valid, please enter a value larger than 0 seconds');</script>";
                                retval = false;
                            }
							break;
					}
	                
					// Runs even when a range check failed, but retval then keeps the value from
					// being saved or sent.
					miliseconds = inputSeconds * 1000;
				}
				else
				{
					jscript = @"<script>alert('Time offset in seconds is not valid, please enter numeric value');</script>";
					retval = false;
				}
			}
			else 
			{
				jscript = @"<script>alert('Please fill out the time offset in seconds');</script>";
				retval = false;
			}

			// If validation failed for id 1010, control falls to the else branch, and only the
			// alert in jscript is written.
			if (serviceId == 1010 && retval) 
			{
				string configFile = Util.MonitoringServicePath + "CardioLog.System.Monitoring.Services.exe.config";
				Dictionary<string,string> parameters = new Dictionary<string,string>();
			
				parameters.Add("scheduleType", scheduleType.ToString());
				parameters.Add("miliseconds", miliseconds.ToString());

				WebConfig c = new WebConfig(configFile);
				c.Modify(null, parameters);

				Response.Write("<script>alert('Service parameters updated successfully, please restart it for changes to take affect');self.close();</script>");
				return;
			}
			else 
			{
				// getting verbose
				if (chkEnableLogging.Checked)
				{
					verbose = "1";
				}
				else 
				{
					verbose = "0";
				}

				if (retval) 
				{

					// The numeric arguments and verbose are written as bare literals; only the
					// friendly name is quoted.
					jscript = "<script>self.close(); if (dialogArguments.callback) dialogArguments.callback(" 
						+ serviceId + "," 
						+ scheduleType+ ","
						+ miliseconds+ ","
						+ verbose + ", '"
						+ serviceFriendlyName + "');</script>";
				}

			}
			Response.Write(jscript);
		}
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}

		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			// The id is read again from the hidden field because the value set in Page_Load is
			// gone on this request.
			serviceId = Convert.ToInt32(txtServiceId.Value);
			updateService();
		}

		protected void btnCancel_Click(object sender, System.EventArgs e)
        {
            Response.Write("<script>self.close();</script>");
		}

		protected void btnCalc_Click(object sender, System.EventArgs e)
		{
			if (isNumeric(txtSeconds.Text))
			{
				// Previews the next run from the current selection and seconds without saving;
				// with nothing selected, SelectedIndex is -1 and is passed on as is.
				lblNextRunTime.Text = "Service next runtime is at " + Util.CalculateNextRuntime (rbScheduleList.SelectedIndex, Convert.ToInt64(txtSeconds.Text) );
			}
			else 
			{
				Response.Write(@"<script>alert('Time offset in seconds is not valid, please enter numeric value');</script>");
			}
		}
	}
}
