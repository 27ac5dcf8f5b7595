/*
 * Receives batches of client-side events and hands each one to
 * CardioLog.API.HandleEvent.HandleLog, then answers with a small XML status document. handleLog
 * splits the "events" parameter on "<event>" tags and parses each piece with GetEventValues. It
 * adds the request-wide username, session, browser, ip and P3 values to each parsed event, using
 * IPNetworking to find an address when no ip is supplied. If the forwardEventsUrl setting is
 * present, the raw event text is also sent on to that address by GET.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Configuration;
using System.Net;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using CardioLog.API;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace ValvaRo
{
    public partial class monitor : System.Web.UI.Page
    {
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get
            {
                return (System.Web.Profile.DefaultProfile)Context.Profile;
            }
        }

        protected new System.Web.HttpApplication ApplicationInstance
        {
            get
            {
                return Context.ApplicationInstance;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        

        /// <summary>
        /// Parses "k=v&amp;" pairs after a CDATA opener. For "&lt;![CDATA[a=1&amp;b=2&amp;]]&gt;",
        /// it reads a=1, then b=2, and stops at "]]&gt;" because no '=' is left.
        /// </summary>
        NameValueCollection GetEventValues(string eventLine)
        {
            NameValueCollection nv = new NameValueCollection();

            // The first nine characters are dropped without checking that they are actually
            // "<![CDATA[".
            eventLine = eventLine.Substring("<![CDATA[".Length);

            int index = 0,
                lastIndex = 0;

            while(index!=-1)
                {
                index = eventLine.IndexOf('=');

                if (index == -1)
                {
                    return nv;

                }

                string key = eventLine.Substring(0, index);

                // Every value must end with '&'. If a pair has no '&' after it, the length becomes
                // negative and Substring throws, and handleLog's catch turns that into an error
                // reply.
                lastIndex = eventLine.IndexOf('&');

                string value = eventLine.Substring((index + 1), lastIndex - (index + 1));
                nv.Add(key, value);

                    eventLine = eventLine.Substring(lastIndex + 1);
            }
            return nv;
        }

        public void handleLog()
        {
            try
            {
                long minId = 0;

                String eventNodeString = Request.Params["events"];
               
                // Element 0 is the text before the first "<event>" tag, so the loop below starts
                // at index 1. A missing "events" parameter makes Split throw, which produces the
                // error reply.
                String[] events = Regex.Split(eventNodeString, "<event>", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                String username = Types.NullString,
                       session = Types.NullString,
                       browserType = Types.NullString,
                       ip = Types.NullString,
                       P3 = Types.NullString;

                string usernameStr = Request.Params["username"];
                if (usernameStr != null)
                {
                    username = usernameStr;
                }

                string sessionStr = Request.Params["session"];
                if (sessionStr != null)
                {
                    session = sessionStr;
                }

                string browserTypeStr = Request.Params["browserType"];
                if (browserTypeStr != null)
                {
                    browserType = browserTypeStr;
                }



                string ipStr = Request.Params["ip"];
                if (ipStr != null)
                {
                    ip = ipStr;
                }
                else
                {
                    // If the client address is not given, the first IPv4 address found by
                    // IPNetworking is used, and the raw UserHostAddress is used only when that
                    // lookup returns an empty string.
                    ip = IPNetworking.GetIP4Address();
                    if (ip == string.Empty)
                        ip = Request.UserHostAddress;
                }

                string P3Str = Request.Params["P3"];
                if (P3Str != null)
                {
                    P3 = P3Str;
                }



                for (int i = 1; i < events.Length; i++)
                {
                    NameValueCollection nv = GetEventValues(events[i]);

                    // NameValueCollection.Add appends, so if an event already contains one of
                    // these names, the two values are kept together and read back comma-joined.
                    nv.Add("username", username);
                    nv.Add("session", session);
                    nv.Add("browser", browserType);
                    nv.Add("ip", ip);
                    nv.Add("P3", P3);

                    string message;
                    EventLog evLog=CardioLog.API.HandleEvent.HandleLog(nv, out message);

                    // A non-empty message stops the batch at this event. Events handled before it
                    // are not undone, and the reply becomes the error status.
                    if (message != "")
                        throw new Exception(message);


                    // Holds the Id of the first event that returned a log entry, and this Id is
                    // echoed in the reply. It stays 0 if no event returned one.
                    if (minId == 0 && evLog!=null)
                        minId = evLog.Id;
                    
                }

                string forwardUrl = System.Configuration.ConfigurationSettings.AppSettings["forwardEventsUrl"];

                if (forwardUrl != null && forwardUrl != "")
                {
                    try
                    {
                        // Only the events text is URL-encoded here; the other fields are added as
                        // they are, and P3 is not sent.
                        string urlParams = "?browserType=" + browserType +
                                         "&session=" + session +
                                         "&username=" + username +
                                         "&ip=" + ip +
                                         "&events=" + HttpUtility.UrlEncode(eventNodeString);
                        
                        System.Net.HttpWebRequest objRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(forwardUrl+urlParams);


                        // The request uses the credentials of the process running this page.
                        objRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

                        // Get response   
                        System.Net.HttpWebResponse objResponse = (System.Net.HttpWebResponse)objRequest.GetResponse();

                        // Get the response stream   
                        StreamReader objReader = new StreamReader(objResponse.GetResponseStream());

                        // The forwarded response is read and then ignored. Any failure in
                        // forwarding is swallowed by the empty catch, so it never changes the
                        // reply to the client.
                        string content = objReader.ReadToEnd();
                        objResponse.Close();

                    }
                    catch (Exception)
                    { }
                }


                
                Response.Write("<log><status id='0'>OK</status><event id='" + minId.ToString()+ "'/></log>");
            }
            catch (Exception ex)
            {
                // The exception text is wrapped in CDATA so that markup characters in it do not
                // break the XML reply.
                Response.Write("<log><status id='-1'><![CDATA[Error catched in EventCollector: " + ex.Message + "]]></status></log>");
            }
        }

        private bool isAdmin(string username)
        {
            // The comparison ignores case through ToLower, and a null username throws.
            if (!username.ToLower().Equals("administrator"))
                  return false;
          return true;

        }

        /// <summary>
        /// Normalises the URL with AnalyzeUrl, then rewrites MySite pages into personal-site paths.
        /// "[^$]*$" replaces everything from "/MySite/" to the end of the URL, including any query
        /// string.
        /// </summary>
        private string HandleUrl(string url,string username)
        { 
             url = CardioLog.API.Util.AnalyzeUrl(url);

            if (Regex.Match(url,@"/MySite/default.aspx", RegexOptions.IgnoreCase).Success)
            {
                url = Regex.Replace(url,@"/MySite/[^$]*$","/personal/" + username + "/default.aspx", RegexOptions.IgnoreCase);                                                   

            }
            else
                if (Regex.Match(url,@"/MySite/Public.aspx", RegexOptions.IgnoreCase).Success)
                {
                   
                    string realUserName =
                        Regex.Replace(url, @"^.*accountname=.*\\([^&]*).*$", "$1", RegexOptions.IgnoreCase);

                    url = Regex.Replace(url, @"/MySite/[^$]*$",
                                                "/personal/" + realUserName + "/public.aspx", RegexOptions.IgnoreCase);                   
                }
                
            return url;
           
        }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

        }
        #endregion
    }
	
	public class IPNetworking {
		/// <summary>
		/// Resolves the client's host address and returns its first IPv4 ("InterNetwork") entry. If
		/// there is none, it returns the first IPv4 address of this server's own host name, and it
		/// returns an empty string when neither has one.
		/// </summary>
		public static string GetIP4Address()
        {
            string IP4Address = String.Empty;

            foreach (IPAddress IPA in Dns.GetHostAddresses(HttpContext.Current.Request.UserHostAddress))
            {
                if (IPA.AddressFamily.ToString() == "InterNetwork")
                {
                    IP4Address = IPA.ToString();
                    break;
                }
            }

            if (IP4Address != String.Empty)
            {
                return IP4Address;
            }

            foreach (IPAddress IPA in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (IPA.AddressFamily.ToString() == "InterNetwork")
                {
                    IP4Address = IPA.ToString();
                    break;
                }
            }

            return IP4Address;
        }
    }
}
