/*
 * Relays an agent's events to an event collector web application and writes its reply back, either
 * as raw XML or, when format is JS, as a JavaScript assignment built by convertToJs. The collector
 * address is read from AgentEmbed.aspx on every request. A static table shared by all requests
 * holds, per address, a time before which no call is made. It is filled when a request ends
 * without a recorded response and cleared once that time has passed. Every failure is written in
 * the same status XML shape, with id -1, so the JS conversion handles it like a normal reply.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Net;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace SPSAgent
{
    public partial class tunnel : System.Web.UI.Page
    {
        /// <summary>
        /// Maps a collector address to the time until which calls to it are skipped; being static,
        /// it is shared by every request in the application.
        /// </summary>
        private static Hashtable EventCollectorTimeouts= new Hashtable();

        private void Page_Load(object sender, EventArgs e)
        {
            String unParam = "";
            if (Request.Params["un"] != null)
                unParam = Request.Params["un"];

            String username = "";

            if (Request.ServerVariables["LOGON_USER"] != null)
                username = Request.ServerVariables["LOGON_USER"];

            // The un value replaces the logged-on user when there is none, or when un is non-empty
            // and overwriteConnectedUser is "true"; e.g. a logged-on user with un "b" gives "b"
            // only under that setting.
            if (username.Equals("") || (!unParam.Equals("") && ConfigurationSettings.AppSettings["overwriteConnectedUser"] != null
                && ConfigurationSettings.AppSettings["overwriteConnectedUser"] == "true"))
                username = unParam;

            DateTime curTime = DateTime.Now;
            // Stays at MaxValue unless a reply body is fully read; the finally block uses that to
            // decide whether to start a skip period.
            DateTime responseTime = DateTime.MaxValue;
            // the event collector the agent's script names (the wizard writes it there), which the script passes as u
            String serverAddr = Regex.Match(File.ReadAllText(Server.MapPath("AgentEmbed.aspx")), "element.EventCollectorPath = \"([^\"]*)\"").Groups[1].Value;
            
            // Both settings are milliseconds: the first is the HTTP timeout, the second the skip
            // period added to the failure time.
            int requestTimeOut = Convert.ToInt32(ConfigurationSettings.AppSettings["requestTimeOut"]);
            long serverResponseTimeOut = Convert.ToInt64(ConfigurationSettings.AppSettings["serverResponseTimeOut"]);
            bool sendRequest = true;
            
            bool calledFromJs = (Request.Params["format"] != null && Request.Params["format"] == "JS");


            try
            {
                if (!calledFromJs)
                    Response.ContentType = "text/xml";

                if (!Page.IsPostBack)
                {
                    // A future entry blocks the call, and an expired one is dropped just below, so
                    // that a new failure can store a fresh time; the finally block only adds when
                    // no entry exists.
                    if (EventCollectorTimeouts.ContainsKey(serverAddr))
                    {
                        DateTime cacheTimeout = ((DateTime)EventCollectorTimeouts[serverAddr]);
                        if (cacheTimeout.CompareTo(curTime) > 0)
                        {
                            //Do not call the server
                            sendRequest = false;
                        }
                    }
                    if (EventCollectorTimeouts.ContainsKey(serverAddr))
                    {
                        DateTime cacheTimeout = ((DateTime)EventCollectorTimeouts[serverAddr]);
                        if (cacheTimeout.CompareTo(curTime) <= 0)
                        {
                            EventCollectorTimeouts.Remove(serverAddr);
                        }
                    }
                    if (sendRequest)
                    {
                        // Only the events value is URL-encoded; the other values are appended as
                        // received.
                        String vars = 
                            "?browserType=" + Request.Params["browserType"] +
                            "&session=" + Request.Params["sessionId"] + 
                            "&username=" + username + 
                            "&P3=" + Request.Params["P3"] + 
                            "&events=" + HttpUtility.UrlEncode(Request.Params["events"]);


                        HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(
                            serverAddr + vars);
                        wr.Timeout = requestTimeOut;
                        // Authenticates to the collector with the default credentials of the
                        // identity the page runs under.
                        wr.Credentials = CredentialCache.DefaultCredentials;

                        String result;
                        using (HttpWebResponse response = (HttpWebResponse)wr.GetResponse())
                        {
                            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                            {
                                result = sr.ReadToEnd();
                            }
                        }
                        // Reached only after a complete read; a timeout or HTTP error status
                        // throws from GetResponse first and leaves responseTime at MaxValue.
                        responseTime = DateTime.Now;

                        if (calledFromJs)
                            result = convertToJs(result);

                        Response.Write(result);
                    }
                    else
                    {
                        // The entry must exist here, because sendRequest is false only when a
                        // future entry was found, and only expired entries are removed.
                        String errorMessage = ("<xml><status id='-1'><![CDATA[" +
                            "Error catched in Tunnel: The EventCollector web application " +
                            "is not responding, next attempt to connect will be on " + 
                            ((DateTime)EventCollectorTimeouts[serverAddr]).ToShortDateString()
                            + " " + ((DateTime)EventCollectorTimeouts[serverAddr]).ToLongTimeString() + "]]></status></xml>");

                        if (calledFromJs)
                            errorMessage = convertToJs(errorMessage);

                        Response.Write(errorMessage);
                    }
                }
            }
            catch (System.Net.WebException webException)
            {
                //Specific case of problem trying to call the EventCollector application (often not installed or not responding)
                string excResponse = ("<xml><status id='-1'><![CDATA[" +
                    "Error catched in Tunnel: " + webException.Status + ": " + webException.Message + "]]></status></xml>");

                // Timeouts, refused connections and error statuses from the collector land here,
                // with the status enum and message placed in the CDATA.
                if (calledFromJs)
                    excResponse = convertToJs(excResponse);

                Response.Write(excResponse);
            }
            catch (Exception ex)
            {
                // Other exceptions, including one from convertToJs on a reply without a status
                // element, are reported the same way; in that case responseTime is already set, so
                // no skip period starts.
                String excResponse = ("<xml><status id='-1'><![CDATA[" +
                    "Error catched in Tunnel: " + ex.Message + "]]></status></xml>");

                if (calledFromJs)
                    excResponse = convertToJs(excResponse);

                Response.Write(excResponse);
            }
            finally
            {
                //Only remember the time out of the web-collector is has not response
                if (responseTime.CompareTo(DateTime.MaxValue) == 0)
                {
                    //Check if key exists
                    if (! EventCollectorTimeouts.ContainsKey(serverAddr))
                    {
                        // Example: with serverResponseTimeOut 60000 and a failure at 10:00:00,
                        // calls to this address are skipped until 10:01:00.
                        DateTime now = DateTime.Now;
                        DateTime serverTimeoutDate = now.AddMilliseconds(serverResponseTimeOut);
                        EventCollectorTimeouts.Add(serverAddr, serverTimeoutDate);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a status XML reply into a JavaScript statement. It needs a status element with a
        /// numeric id attribute, or an exception is thrown, and adds the event id when one is
        /// present. Example: &lt;xml&gt;&lt;status id='-1'&gt;x&lt;/status&gt;&lt;/xml&gt; becomes
        /// element.document.currentResponse = {statusId:-1, statusText:"x"}.
        /// </summary>
        private string convertToJs(string result)
        {
            String eventIdStr = null;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);
            String statusId = xmlDoc.SelectSingleNode("//status/@id").Value;
            String statusText = HttpUtility.JavaScriptStringEncode(xmlDoc.SelectSingleNode("//status").InnerText);
            if (xmlDoc.SelectSingleNode("//event/@id") != null)
                eventIdStr = xmlDoc.SelectSingleNode("//event/@id").Value;

            String jsMessage = "element.document.currentResponse = {statusId:" + Convert.ToInt64(statusId) +
                ", statusText:\"" + statusText + "\"";
            if (eventIdStr != null)
                jsMessage += ", eventId:" + Convert.ToInt64(eventIdStr);

            jsMessage += "}";

            return jsMessage;
        }

        /// <summary>
        /// Attaches Page_Load to the Load event through InitializeComponent before base.OnInit
        /// runs.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        ///		Required method for the designer support - do not modify
        ///		the content of the method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}
