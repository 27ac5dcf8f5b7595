/*
 * Triggers report generation by sending an HTTP GET to data/GenerateReports.aspx under the
 * CardioLogRoot app setting. GenerateReport does the work. The other web methods turn their date
 * input into DateTime ticks and delegate to it. Outcomes come back as status or error strings
 * rather than exceptions.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Net;
using System.Web.Configuration;
using System.Configuration;
using System.IO;
using CardioLog.API;
using System.Data.SqlClient;
using System.Globalization;

namespace CardioLog.Data
{
	public class GenerateReports1 : System.Web.Services.WebService
	{
		public GenerateReports1()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components = null;
				
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion
		
		[WebMethod]
		public string GenerateReport(string username, string password, long executionDate, string reportId)
		{
			// reportDate is sent as a raw tick count. reportId is URL-encoded and appended only
			// when non-empty; a null reportId throws here, outside the try.
			string url = ConfigurationSettings.AppSettings["CardioLogRoot"] + "data/GenerateReports.aspx?reportDate=" +executionDate +(!reportId.Equals("")? "&reportId=" + HttpUtility.UrlEncode(reportId) : "");
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
			// The request authenticates with the credentials of the process running the service,
			// not with the username and password it is given.
			webRequest.Credentials = CredentialCache.DefaultCredentials;
			try
			{
				// The response body is never read. Success only means GetResponse returned:
				// HttpWebRequest raises a WebException for error statuses, and that exception is
				// caught below.
				using(HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse())
				{
					DateTime d = new DateTime(executionDate);
					return "Report for "+ d.ToString("dd/MM/yyyy HH:mm") + " was created";
				}
			}
			catch (Exception ex) 
			{
				return "Error creating report: " + ex.Message;
			}
		}
		
		[WebMethod]
		public string GenerateCurrentReport(string username, string password, string reportId)
		{
			return GenerateReport(username, password, DateTime.Now.Ticks, reportId);
		}
		
		[WebMethod]
		public ArrayList GenerateReports(string username, string password, int days, string reportId)
		{
			ArrayList results = new ArrayList();
			DateTime now = DateTime.Now;
			// A days value of zero or less returns an empty list. With days = 3, reports are made
			// for now, one day ago and two days ago, each at the current time of day.
			for (int i = 0; i < days; i++)
			{
				results.Add(GenerateReport(username, password, now.AddDays(-i).Ticks, reportId));
			}
			return results;
		}

		[WebMethod]
		public string GenerateReportByDate(string username, string password, string executionDate, string reportId)
		{
			IFormatProvider format = new CultureInfo("he-IL", false);
			try{
			// executionDate must match yyyyMMddHHmmss exactly under the he-IL culture. On a parse
			// failure, only the exception message is returned, without the "Error creating report"
			// prefix.
			DateTime d = DateTime.ParseExact(executionDate, "yyyyMMddHHmmss",format);
			return GenerateReport(username, password, d.Ticks, reportId);
			}
			catch (Exception ex)	{
			return ex.Message;
			}
		}

	}
}
