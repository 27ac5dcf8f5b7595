/*
 * Runs one pass of scheduled report delivery. After a license check it removes day-old files from
 * the temp images folder, clears the controls cache and asks for the due report ids. It then
 * requests each report from the configured report web service, emails its recipients a link, and
 * stores the finish time as the LastRun setting. InitParameters must run first, because
 * ActivateService, DeleteTempImages and SendMail read m_Params and the SMTP fields it fills. A
 * failure on one report is logged and the loop moves on; any other failure ends the pass before
 * LastRun is written, and the log file is clipped in every case.
 */
using System;
using System.Net;
using System.IO;

namespace CardioLog.Services.SystemServices
{
	public class CardioLogScheduler : Handler
	{
		/// <summary>
		/// An empty server name turns email off: SendMail then returns without sending anything.
		/// </summary>
		private string m_SMTPMailServer = "";
        private string m_SMTPUser = "";
        private string m_SMTPPassword = "";
        private int m_SMTPPort = 25;
        private string m_SMTPMailSubject = "";
        private string m_SMTPMailFrom = "";
		private bool m_Verbose;
		private System.Collections.Specialized.NameValueCollection m_Params;
        private bool m_SMTPUseSSL;

        /// <summary>
        /// Milliseconds, applied as the HttpWebRequest timeout of each report request; the default
        /// is 4 hours (14,400,000 / 3,600,000).
        /// </summary>
        private int m_WebRequestTimeout = 14400000;

		public CardioLogScheduler()
		{
		}

		public override void InitParameters(System.Collections.Specialized.NameValueCollection parametersList)
		{
			m_Params = parametersList;
			// Convert.ToInt32 turns a missing value into 0, so verbose logging is on only when the
			// parameter is exactly 1; a non-numeric value throws FormatException.
			m_Verbose = ( Convert.ToInt32(parametersList["verbose"]) == 1 ) ? true : false;

            // Each SMTP key below replaces its field's default only when present and non-empty, so
            // a blank entry keeps the initial value.
            if (parametersList["SMTPMailServer"] != null && parametersList["SMTPMailServer"] != "")
            {
                m_SMTPMailServer = m_Params["SMTPMailServer"];
            }
            if (parametersList["SMTPUser"] != null && parametersList["SMTPUser"] != "")
            {
                m_SMTPUser = m_Params["SMTPUser"];
            }
            if (parametersList["SMTPPassword"] != null && parametersList["SMTPPassword"] != "")
            {
                m_SMTPPassword = m_Params["SMTPPassword"];
            }
            if (parametersList["SMTPMailSubject"] != null && parametersList["SMTPMailSubject"] != "")
            {
                m_SMTPMailSubject = m_Params["SMTPMailSubject"];
            }
            else
            {
                m_SMTPMailSubject = "You've recieved a new report from CardioLog";
            }
            if (parametersList["SMTPMailFrom"] != null && parametersList["SMTPMailFrom"] != "")
            {
                m_SMTPMailFrom = m_Params["SMTPMailFrom"];
            }
            else
            {
                m_SMTPMailFrom = "CardioLog_Reports@mail.example";
            }
            if (parametersList["SMTPPort"] != null && parametersList["SMTPPort"] != "")
            {
                m_SMTPPort = Convert.ToInt32(m_Params["SMTPPort"]);
            }
            if (parametersList["SMTPUseSSL"] != null && parametersList["SMTPUseSSL"] != "")
            {
                // Only the value 1 enables SSL; any other number leaves it off.
                m_SMTPUseSSL = (Convert.ToInt32(parametersList["SMTPUseSSL"]) == 1) ? true : false;
            }

            if (m_Params["webRequestTimeout"] != null)
            {
                m_WebRequestTimeout = Convert.ToInt32(m_Params["webRequestTimeout"]);
            }
		}

		protected override void ActivateService()
		{
			try
			{
				if (! API.ProductLicense.ProductFeatures.IsValidReportScheduling)
				{
					throw new Exception("Your product license does not support User Report Scheduling.");
				}

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Start Scheduler");
				}

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Deleting Temp Images");
				}

				DeleteTempImages();

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Deleting Controls Cache");
				}

				// Problems come back as text rather than as an exception; an empty string means
				// none, and the text is logged only in verbose mode.
				string errorsOnDeletingControlsCache = API.Util.DeleteControlsCache();

				if (m_Verbose && errorsOnDeletingControlsCache != string.Empty)
				{
					LogService.WriteToLog(ServiceId,"Error Deleting Controls Cache: " + errorsOnDeletingControlsCache ,true);
				}

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Getting scheduled reports");
				}
                            
				Guid[] ids = API.CLReport.DueReportItems("CARDIOLOG_REPORTS");

				if (m_Verbose && (ids.Length == 0))
				{
					LogService.WriteToLog(ServiceId,"No scheduled reports to run.");
				}

				// Each report has its own try block, so a failing report is logged and the rest
				// still run; a failed report gets no email.
				foreach (Guid id in ids)
				{
					try
					{ 
						// The id and auto=1 are appended after a "?", so reportWebService must not
						// already carry a query string: a base of "srv/app/Data/Run.aspx" is
						// requested as "srv/app/Data/Run.aspx?reportId=<id>&auto=1".
						HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Params["reportWebService"]+ "?reportId="+ id.ToString() +"&auto=1");
						request.Method = "GET";
						request.UserAgent = "Java1.2.2";
						request.Timeout = m_WebRequestTimeout; 
						// DefaultCredentials sends the identity the service process runs under.
						request.Credentials = CredentialCache.DefaultCredentials;

						// HttpWebRequest throws a WebException for an error status or a timeout,
						// which lands in the per-report catch and skips the email.
						HttpWebResponse response = (HttpWebResponse)request.GetResponse();
					
					
						// The response body is read to the end only in verbose mode, before the
						// success message is logged.
						if(m_Verbose)
						{
							StreamReader streamReader = new StreamReader(response.GetResponseStream());
							string result = streamReader.ReadToEnd();
						
							if (m_Verbose)
							{
								LogService.WriteToLog(ServiceId,"Report Id: " + id.ToString() + " was generated successfully.");
							}

						}
						response.Close();
						//there is always mail to send
						SendMail(id.ToString());
					}
					catch(Exception ex)
					{
						LogService.WriteToLog(ServiceId,"Report Id: " + id.ToString() + " failed. Exception: " + ex.Message + ", Stack Trace: " + ex.StackTrace,true);
					}
				}
				// update last run
				API.GlobalSettings schedulerGS = new API.GlobalSettings("CardioLogScheduler", "LastRun");

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Updating last run global setting");
				}
                
				// The "s" format writes local time as yyyy-MM-ddTHH:mm:ss, and the value changes
				// only when the whole pass got this far.
				schedulerGS.Value = System.DateTime.Now.ToString("s");
				schedulerGS.Update();
				
				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"End Scheduler");
				}
			}
			catch(Exception ex)
			{
				LogService.WriteToLog(ServiceId,"Exception: " + ex.Message + ", Stack Trace: " + ex.StackTrace,true);
			}
			finally
			{
				try
				{
					// Errors while clipping are swallowed, so the finally block never throws out
					// of the handler.
					LogService.ClipLogFile(ServiceId);
				}
				catch{}
			}
            
		}

		private void DeleteTempImages()
		{
			
			// Only files directly in tempImagesDir are listed; a missing folder or parameter
			// throws, and the outer catch in ActivateService then ends the pass before any report
			// runs.
			string [] files = Directory.GetFiles(m_Params["tempImagesDir"]);

			foreach (string fileName in files)
			{
				// A file created 30 hours ago gives creation + 24 hours = 6 hours ago, which is
				// before now, so it is deleted; one created 20 hours ago is kept.
				DateTime fileTime = File.GetCreationTime(fileName);

				// Delete Files older the one day.
				if (fileTime.AddDays(1) < DateTime.Now)
				{
					// Clearing the attributes lets File.Delete remove files marked read-only.
					File.SetAttributes(fileName,FileAttributes.Normal);
					File.Delete(fileName);
				}
			}
			
		}

        private void SendMail(string reportId)
        {
            try
            {                
                if (m_SMTPMailServer != "")
                {
                    // Recipients arrive as one semicolon-separated string; null or empty means no
                    // email for this report.
                    string recipients = API.CLReport.GetReportRecipients(reportId);

                    if (recipients != null && recipients != "")
                    {
                        API.MailMessage msg = new API.MailMessage();
                        msg.EmailFrom = m_SMTPMailFrom;

                        string[] recipientsArray = recipients.Split(';');

                        foreach (string email in recipientsArray)
                        {
                            if (email.Length > 0 && email != "")
                            {
                                // Each address is trimmed and lower-cased; empty entries, such as
                                // the one after a trailing ";", are skipped.
                                msg.AddEmailTo(email.Trim().ToLower());
                            }
                        }

                        string baseUrl = m_Params["reportWebService"].ToString();
                        
                        // The link base is cut just after the slash that starts the last "/data/",
                        // found case-insensitively: "srv/app/Data/Run.aspx" has it at index 7, so
                        // apos is 8 and baseUrl becomes "srv/app/". Without "/data/", LastIndexOf
                        // gives -1, apos is 0 and the link is the relative
                        // "clreport/index.aspx?entityId=<id>".
                        int apos = baseUrl.ToLower().LastIndexOf("/data/") + 1;
                        baseUrl = baseUrl.Substring(0, apos);
                        string location = baseUrl + "clreport/index.aspx?entityId=" + reportId;
                    
                        string body = "";
                        System.Data.DataRow dr = API.CLReport.GetSpecificReportDetails(reportId);

                        // Without report details the mail is still sent, with an empty body;
                        // otherwise the body is the report name, a line break and the link.
                        if (dr != null)
                        {
                            body = (string)dr["name"] + Environment.NewLine + location;
                        }
                        msg.EmailMessageType = API.MessageType.SimpleMessage;
                        msg.EmailMessage = body;
                        msg.EmailSubject = m_SMTPMailSubject;

                        API.Smtp smtp = new API.Smtp();
                        smtp.SmtpServer = m_SMTPMailServer;
                        // User and password are assigned only when configured; otherwise those
                        // properties are not set at all.
                        if (m_SMTPUser != "")
                            smtp.SmtpUser = m_SMTPUser;
                        if (m_SMTPPassword != "")
                        smtp.SmtpPassword = m_SMTPPassword;
                        smtp.SmtpPort = m_SMTPPort;
                        smtp.SmtpUseSSL = m_SMTPUseSSL;
                        smtp.SendEmail(msg);

                        if (m_Verbose)
                            LogService.WriteToLog(ServiceId,"Mail sent to: " + recipients);
                    }
                }
            }
            catch(Exception ex)
            {
                // Mail errors are logged and not rethrown, so the report still counts as processed
                // and the report loop continues.
                LogService.WriteToLog(ServiceId,"Send Mail Exception: " + ex.Message + ", Stack Trace: " + ex.StackTrace, true);
            }
        }        
	}
}
