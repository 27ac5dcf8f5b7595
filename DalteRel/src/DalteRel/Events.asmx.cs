/*
 * Exposes a SOAP method that records one client event by forwarding it to an event collector over
 * HTTP GET. SendEvent first checks a licence flag kept in the application cache, filling it on
 * first use through setSendEventLicenseStatus. It then builds the event in SendToCollector and
 * returns the collector's reply. Any exception, including a refused licence, is turned into a
 * log/status XML string with id -1 that carries the message, so callers get text back rather than
 * a SOAP fault.
 */
namespace DalteRel
{
    using System;
    using System.ComponentModel;
    using System.Web;
    using System.Web.Services;
	using System.Configuration;
	using System.Net;
	using System.IO;
	using CardioLog.API;

	public class Events : System.Web.Services.WebService
	{
		private IContainer components = null;

		public Events()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        [WebMethod(EnableSession=true)]
		public string SendEvent(string userName, string sessionId, string eventType, string url, string param1, string param2, string userAgent, string clientIP)
		{
			try
			{

                // The flag is computed once and shared by every later request until the cache
                // drops it, so a licence change is only seen after eviction.
                if (Context.Cache["isValidSendEventLicense"] == null)
                {
                    setSendEventLicenseStatus();
                }

                
                
                if ((bool)Context.Cache["isValidSendEventLicense"] == false)
                {                    
                    throw new Exception("Your product license does not support the 'Send Event' API web method.");
                }
                                                
                return SendToCollector(userName, sessionId, eventType, url, param1, param2, userAgent, clientIP);
			}

			catch (Exception e)
			{
				// The message is wrapped in CDATA so that markup characters in it need no
				// escaping.
				return "<log><status id='-1'><![CDATA[" + e.Message + "]]></status></log>";			
			}
		}

		/// <summary>
		/// The call behind the licence check: the event, as the browser agent writes one, sent to the event collector;
		/// returns the collector's answer.
		/// </summary>
		private string SendToCollector(string userName, string sessionId, string eventType, string url, string param1, string param2, string userAgent, string clientIP)
		{
            string eventCollectorUrl = System.Configuration.ConfigurationSettings.AppSettings["EventCollectorUrl"].ToString();				
			// An empty userName falls back to the authenticated identity of the current request;
			// null does not equal "" and skips this fallback.
			if (userName == "")
			{
				userName = System.Web.HttpContext.Current.User.Identity.Name;
			}
			if (sessionId == "")
			{
				throw new ApplicationException("missing session id");
			}
				// The payload has the agent format: t=-2, then et and the parameters as query
				// pairs, closed by a trailing '&'. For example, eventType "0", param1 "12", param2
				// "7" and url "/a" give t=-2&et=0&RI=12&X=7&u=/a&.
				string eventsValue = "<events><event><![CDATA[t=-2";
				if (eventType != "")
				{
					eventsValue = eventsValue + "&et=" + eventType;
				}					
				// For page navigation, param1 goes into RI only when it is numeric, and param2
				// goes into X. Every other type puts param1 into X and param2 into Y.
				if (eventType == "0") //page navigation, parms must be a reportId and seId
				{
					if (param1 != "" && Util.IsNumeric(param1))
					{
						eventsValue = eventsValue + "&RI=" + param1;
					}
					if (param2 != "")
					{
						eventsValue = eventsValue + "&X=" + param2;
					}						
				}					
				else
				{
					if (param1 != "")
					{
						eventsValue = eventsValue + "&X=" + param1;
					}
					if (param2 != "")
					{
						eventsValue = eventsValue + "&Y=" + param2;
					}						
				}
				if (url != "")
				{
					eventsValue = eventsValue + "&u=" + url;                                                                        
				}
                eventsValue += "&]]></event></events>";                                        					

			// Only the events value is URL-encoded; browserType, session, username and ip are
			// appended exactly as given.
			string paramlist = "?browserType="+ userAgent + "&session=" + sessionId + "&username=" + userName +"&ip="+clientIP+"&events=" + HttpUtility.UrlEncode(eventsValue);								
			
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventCollectorUrl + paramlist);
							
			// The collector is called with the application's default credentials.
			request.Credentials = System.Net.CredentialCache.DefaultCredentials;
			HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
			StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream());
			string responseString = responseReader.ReadToEnd();					
			httpResponse.Close();
								      
			return responseString;   						
		}

        /// <summary>
        /// Writes true or false under the shared cache key that SendEvent reads and casts to bool.
        /// </summary>
        private void setSendEventLicenseStatus()
        {
            
            if (CardioLog.API.ProductLicense.ProductFeatures.IsValidSendEvent)
            {
                Context.Cache["isValidSendEventLicense"] = true;                
            }
            else
            {
                Context.Cache["isValidSendEventLicense"] = false;                
            }

        }
	}
}
