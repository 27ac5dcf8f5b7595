/*
 * Runs the portal tree update. Each activation checks the license, builds an XML tree file from
 * every configured portal URL, runs OMLoader's load, log-shrink, refresh and inventory steps, and
 * repairs lost events from the earliest LastRun of all registered handlers. It then checks the
 * tree, invalidates the tree web service cache, records the service account and stores its own
 * LastRun. Each portal's adaptor is identified by a keyed request and checked against license
 * limits, with m_adaptors collecting the names seen. Any failure is logged and ends the run, and
 * log files are clipped in every case.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using CardioLog.API;

namespace CardioLog.Services.SystemServices
{
	/// <summary>
	/// Summary description for OMAgent.
	/// </summary>
	public class OMAgent : Handler
    {
        /// <summary>
        /// Separates entries in the URL and web method lists and the two parts of an adaptor reply.
        /// </summary>
        const char C_SEPERATOR = '*';
        const string C_DEFAULT_METHOD = "GetTree";
        const string C_CUSTOM_ADAPTOR = "Custom Adaptor";
        const string C_MOSS2007_ADAPTOR = "MOSS 2007 Adaptor";
        const string C_SHAREPOINT2010_ADAPTOR = "SharePoint 2010 Adaptor";
        const string C_SP2003_ADAPTOR = "SharePoint 2003 Adaptor";

		#region Members
		
		private NameValueCollection	m_Params;
		private bool				m_Verbose;
        private bool                m_StatusVerbose;
        private DateTime            m_logEntryDate;
        /// <summary>
        /// Nothing in GetXml or ActivateService clears this list, so adaptor names from earlier
        /// runs of this instance still count for the multiple-adaptor check.
        /// </summary>
        private ArrayList           m_adaptors = new ArrayList();
        private string              m_treeWebServiceUrl = "";
        private string              m_customTreeXmlPath = "";
        /// <summary>
        /// Applied to the adaptor probe, every tree request and the custom adaptor proxy; the
        /// webRequestTimeout key overrides it.
        /// </summary>
        private int                 m_WebRequestTimeout = 14400000; //4 hours
        /// <summary>
        /// Holds the adaptor name from the latest getAdaptorName call, so later checks in the same
        /// loop iteration use the current portal's adaptor.
        /// </summary>
        private string              m_adaptorName = "";

		#endregion

		#region Construct

		public OMAgent()
		{
		}

        public override void InitParameters(NameValueCollection parametersList)
        {
            m_Params = parametersList;
            // A missing key converts to 0, so verbose stays off unless it is set to 1. A
            // non-numeric value throws FormatException here.
            m_Verbose = Convert.ToInt32(parametersList["verbose"]) == 1;
            if (parametersList["statusVerbose"] != null)
            {
                m_StatusVerbose = Convert.ToInt32(parametersList["statusVerbose"]) == 1;
            }

            if (parametersList["treeWebServiceUrl"] != null)
            {
                m_treeWebServiceUrl = m_Params["treeWebServiceUrl"];
            }

            if (parametersList["customTreeXmlPath"] != null)
            {
                m_customTreeXmlPath = m_Params["customTreeXmlPath"];
            }

            // Each optional key is read only when present, so otherwise the field initializers
            // remain as defaults.
            if (m_Params["webRequestTimeout"] != null)
            {
                m_WebRequestTimeout = Convert.ToInt32(m_Params["webRequestTimeout"]); 
            }
        }

		#endregion

		#region Override Methods

		protected override void ActivateService()
		{
			try
			{
                // The exception falls to the catch below, which logs it, and the finally block
                // still clips the log files.
                if (!API.ProductLicense.ProductFeatures.IsValidProductLicense)
                {
                    throw new Exception("Missing or invalid product license.");
                }

                // GetXml must succeed before any loader step runs. A failure there arrives as an
                // ApplicationException and ends the run.
                GetXml();
                
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Get Tree: Success", false);
                }

				if(m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Loading Xml to DB...", false);
                }
				
				OMLoader loader = new OMLoader();
				loader.LoadXmlToDB();

                if(m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Load Xml to DB: Success", false);
                }
                // Duplicate URLs are listed only when verbose logging is on and the LogDupUrls
                // setting reads true in any letter case.
                if (m_Verbose && GlobalSettings.Get("OMAgent", "LogDupUrls").ToLower() == "true")
                {
                    LogService.WriteToLog(ServiceId, loader.GetDupUrls(), false);
                }

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Shrinking SQL Log File...", false);
                }
                string message = "";
                // With shrinking disabled, message stays empty, and the verbose log below writes
                // that empty line.
                if (GlobalSettings.Get("OMAgent", "ShrinkLogFile").ToLower() == "true")
                {
                    loader.ShrinkLogFile(out message);
                }
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, message, false);
                }

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Refreshing OM Tree...", false);
                }
                
                loader.UpdateTree();
                    
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Refresh OM Tree: Success", false);
                }

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Counting Inventory", false);
                }

                loader.SendInventoryEvents();

                //The BIScheduler uses UpdateLogs to calculate monthly/weekly usage summary.
                //For that, the OMAgent Last Run must use the earliest lastrun from all other register services,
                // including it self.

                DateTime lastrun = DateTime.Now;
                // Each handler with no LastRun counts as a year ahead, so it never lowers the
                // result. Example: at 10:00, LastRun values of 08:00 and 09:30 give 08:00.
                // DateTime.Parse throws on a malformed value, which ends the run before the repair
                // and before this service's LastRun is written.
                foreach (HandlersInstances ins in HandlersInstances.All())
                {
                    Handlers regservice = new Handlers(ins.HandlerId);
                    DateTime servicelastrun = string.IsNullOrEmpty(GlobalSettings.Get(regservice.HandlerName, "LastRun")) ? DateTime.Now.AddYears(1) : DateTime.Parse(GlobalSettings.Get(regservice.HandlerName, "LastRun"));
                    if (servicelastrun.CompareTo(lastrun) < 0)
                    {
                        lastrun = servicelastrun;
                    }
                }

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Fixing lost events and cached data...", false);
                }
                // Lost events are repaired over the span from that earliest LastRun to now.
                API.EventLog.FixLostEvents(lastrun, DateTime.Now, out message);
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, message, false);
                }

                // CheckTree always runs; its list of lost URLs is only logged in verbose mode.
                string lostUrls = loader.CheckTree();
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Finding lost branches", false);
                    LogService.WriteToLog(ServiceId, lostUrls, false);
                }

                // Cache invalidation is optional and its errors stay local: a failing call is
                // logged even without verbose mode, and the run goes on.
                if (m_treeWebServiceUrl != "")
                {
                    try {
                        TreeWS treeWS = new TreeWS(m_treeWebServiceUrl);
                        treeWS.Credentials = CredentialCache.DefaultCredentials;
                        // The log tells the two failure cases apart. A false result points at the
                        // cache directory; an exception points at the URL.
                        bool pass = treeWS.Invalidate();
                        if (m_Verbose)
                        {
                            if (pass)
                            {
                                LogService.WriteToLog(ServiceId, "Clean CardioLog tree cache", false);
                            }
                            else
                            {
                                LogService.WriteToLog(ServiceId, "Failed to clean CardioLog tree cache, check cache directory path", false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        LogService.WriteToLog(ServiceId, "Failed to clean CardioLog tree cache, check the tree web service url", false);
                    }
                }
 
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Updating service account name in global settings.", false);
                }

                // Failures while storing the scheduling service's start account are swallowed and
                // only logged in verbose mode.
                try
                {
                    GlobalSettings serviceAccount = new GlobalSettings("CardioLog", "Service Account");
                    serviceAccount.Value = API.SystemSettings.WinService.GetServiceStartName(
                        API.Util.GetSchedulingServiceName());
                    serviceAccount.Update();

                }
                catch (Exception ex)
                {
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, API.Util.ConvertExceptionToString(ex), false);
                    }
                }


                // since last run end time is determined by the earliest lastrun of all other regsited services
                // when it's time to get this service last run, we will overwrite it
                // the earliest lastrun of all other services is calculated again
                // so that we get an even longer period to calculate the usage reports
                GlobalSettings ls = new GlobalSettings("OMAgent", "LastRun");
                
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Updating last run global settings.", false);
                }
                // The sortable "s" pattern is what the LastRun scan in ActivateService parses on
                // later runs, for this and other services.
                ls.Value = DateTime.Now.ToString("s");
                ls.Update();

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "OMAgent run complete.", false);
                }

			}
			catch(Exception ex)
			{
                // Every failure in the run ends here, logged with its stack trace, so no exception
                // leaves the timer callback; Handler then re-arms the timer.
                LogService.WriteToLog(ServiceId, "Exception: " + ex.Message + ", Stack Trace: " + ex.StackTrace, true);
			}
			finally
			{
                // clip OM agent log file
                try
                {
                    // Each clip sits in its own empty catch, so a clipping failure neither hides
                    // the run's outcome nor stops the other clip.
                    LogService.ClipLogFile(ServiceId);
                }
                catch { }

                // clip the tree API log file too, if a separate one is configured
                try
                {
                    // Uses the first Tree component record's Web.config. A missing record or a
                    // missing logFilePath key throws, and the catch ignores it.
                    API.SystemSettings.Management[] mcol = API.SystemSettings.Management.Get(API.SystemSettings.Management.ComponentType.Tree);
                    API.SystemSettings.WebConfig wc = new API.SystemSettings.WebConfig(mcol[0].Directory + @"\Web.config");
                    Dictionary<string, string> webconfigcol = wc.GetAppSettings();
                    if (webconfigcol["logFilePath"].Length > 0) // "" mean no separate API log file
                    {
                        LogService.ClipLogFile(ServiceId, webconfigcol["logFilePath"]);
                    }
                }
                catch { }
			}
		}
        #endregion

        #region Utilities

        private void validateMultipleAdaptors(string adaptorName)
        {
            // Scans the known names for one that differs from the new name. On the first such
            // name, the multi-adaptor license lets the loop stop; without that license it throws.
            // Example: with MOSS 2007 already known, adding Custom Adaptor needs that license,
            // while adding MOSS 2007 again needs none.
            foreach(string s in m_adaptors)
            {
                if(s != adaptorName)
                {
                    if(true == API.ProductLicense.ProductFeatures.IsValidMultipleAdaptors)
                    {
                        break;
                    }
                    else
                    {
                        throw new Exception("Your product license does not support multiple adaptors.");
                    }
                }

            }

            // The name is recorded only after the check passes, and addAdaptor stores each name
            // only once.
            addAdaptor(adaptorName);
        }

        private void addAdaptor(string adaptorName)
        {
            if(!m_adaptors.Contains(adaptorName))
            {
                m_adaptors.Add(adaptorName);
            }
        }

        private string getAdaptorName(string url)
        {
            // get random ID and encrypt it
            Random rnd = new Random();
            // A whole number from 0 to 1000 that is sent encrypted and checked in the reply. With
            // 123 sent, the first reply part must decrypt to 861.
            double ran = Math.Round(rnd.NextDouble() * 1000);

            // we don't want to have "+" that sharepoint replaced it with spaces
            // so we keep trying while there is a "+"
            string cr = Crypto.Encrypt(ran.ToString());
            while (cr.IndexOf("+") > -1)
            {
                ran = Math.Round(rnd.NextDouble() * 1000);
                cr = Crypto.Encrypt(ran.ToString());
            }

            // determining whether we have a '?' or not so that we know if we should
            // use '?' or '&'
            Uri S_uri = new Uri(url);
            string adaptorException = url;
            // A URL that already has a query gets "&key=..." and one without gets "?key=...". The
            // Uri is built outside the try below, so a malformed URL throws out of this method and
            // out of GetXml.
            if (S_uri.Query != string.Empty)
            {
                adaptorException += "&";
            }
            else
            {
                adaptorException += "?";
            }

            // add adaptor exception parameters
            adaptorException += "key=" + cr;

            // open a web request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(adaptorException);
            // The probe runs under the service's own Windows credentials and the configured
            // timeout.
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = m_WebRequestTimeout;

            // read response
            string response;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                using (StreamReader stream = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    response = stream.ReadToEnd();

                // decrypt response
                string[] adaptorExp = response.Split(C_SEPERATOR);
                // A reply counts only when it has exactly two '*'-separated parts and the first
                // decrypts to seven times the sent number. In that case the second part is the
                // adaptor name; otherwise the endpoint is treated as a custom adaptor.
                if (adaptorExp.Length == 2 && 
                    int.Parse(Crypto.Decrypt(adaptorExp[0])) == ran * 7)
                    return adaptorExp[1];

                //If we are in this case, it means that we have a custom adaptor 
                //for which we can't generate a Q&P file
                return C_CUSTOM_ADAPTOR;
            }
            catch (WebException wEx)
            {
                // Network failures keep only their message and propagate, failing the whole tree
                // build. Any other error, such as an unparsable or undecryptable reply, falls to
                // the next catch and yields Custom Adaptor.
                throw new ApplicationException(wEx.Message);
            }
            catch (Exception)
            {
                return C_CUSTOM_ADAPTOR;
            }
            
        }

        private void GetXml()
        {
            // The file path is the two trimmed settings joined with nothing between them, so
            // LogFilesPath must end with a directory separator.
            GlobalSettings dirSetting = new GlobalSettings("Maintenance", "LogFilesPath");
            GlobalSettings fileSetting = new GlobalSettings("OMAgent", "XmlTreeFileName");
            
            XmlTextWriter textWriter = new XmlTextWriter(dirSetting.Value.Trim() + fileSetting.Value.Trim(), Encoding.UTF8);
            
            try
            {
                //Loads the list of URLs to be used when building the xml to be handed to the DB
				int handlerId = Handlers.GetHandlerIDByName("OMAgent");
                string S_urlList = HandlersParams.Get(handlerId, "webServiceUrl");
                string S_webMethodsList = HandlersParams.Get(handlerId, "webMethodName");

                // Every portal tree is nested inside the items element of one fixed root item
                // titled All. The three WriteEndElement calls at the end close items, item and
                // tree.
                textWriter.WriteStartElement("tree");
                textWriter.WriteStartElement("item");
                textWriter.WriteElementString("url", "http://Root/");
                textWriter.WriteElementString("title", "All");
                textWriter.WriteElementString("entitytype", "5");
                textWriter.WriteElementString("owner", "CardioLog");
                textWriter.WriteElementString("version", "1");
                textWriter.WriteElementString("created", "01/01/1901 00:00:00");
                textWriter.WriteElementString("modified", "01/01/1901 00:00:00");
                textWriter.WriteStartElement("items");

                if(S_urlList != null)
                {
                    string[] urlList = S_urlList.Split(C_SEPERATOR);
                    // The count includes empty entries, so a list with a trailing '*' already
                    // needs the multiple-portals license, even though empty entries are skipped
                    // below.
                    if(urlList.Length > 1 && !API.ProductLicense.ProductFeatures.IsValidMultiplePortals)
                    {
                        throw new Exception("Your product license does not support multiple portals. Make sure you have only " +
                            "one 'tree web service url' in your 'Portal Tree Updates' service settings.");
                    }

                    string[] webMethodsArr = null;
                    // Web method names are matched to URLs by position; without a method list,
                    // every .asmx URL uses GetTree.
                    if (S_webMethodsList != null)
                    {
                        webMethodsArr = S_webMethodsList.Split(C_SEPERATOR);
                    }
                    
                    for(int index = 0; index < urlList.Length; index++)
                    {
                        if (urlList[index] != "")
                        {
                            //If we are hitting this statement, it means that we are working with 
                            //a webservice (Most likely a CustomAdaptor) the situation is that this webservice 
                            //does not include the Q&Rerror stuff on its webmethod and therfore we are 
                            //required to call it as a normal webservice not through an http request.
                            if (urlList[index].ToLower().IndexOf(".asmx") != -1)
                            {
                                if(m_Verbose)
                                {
                                    LogService.WriteToLog(ServiceId, urlList[index] + " is a 'Custom Adaptor'.", false);
                                }

                                // The adaptor count is checked before the custom adaptor license,
                                // so either limit can stop the run first.
                                validateMultipleAdaptors(C_CUSTOM_ADAPTOR);

                                //validate against the product license
                                if (!API.ProductLicense.ProductFeatures.IsValidCustomAdaptors)
                                {
                                    throw new Exception("Your product license does not support custom adaptors.");
                                }

                                string webServicemethod = C_DEFAULT_METHOD;
                                if (webMethodsArr != null)
                                {
                                    // An empty method entry at this position keeps GetTree. The
                                    // method list must reach this index, or the lookup throws and
                                    // the build fails.
                                    if (webMethodsArr[index] != "")
                                        webServicemethod = webMethodsArr[index];
                                }
                                if (m_Verbose)
                                {
                                    LogService.WriteToLog(ServiceId, "Loading from: " + urlList[index] + "/" + webServicemethod, false);
                                }
                                try
                                {
                                    WebServiceProxy svc = new WebServiceProxy(urlList[index], webServicemethod, m_WebRequestTimeout);
                                    // The proxy's string result is HTML-decoded and written raw
                                    // into the items element, so it must already be well-formed
                                    // tree XML. The continue skips the adaptor probe and the HTTP
                                    // request below.
                                    string resultTree = svc.CallWebMethod(new object[0]);
                                    resultTree = HttpUtility.HtmlDecode(resultTree);
                                    textWriter.WriteRaw(resultTree);
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Web service " + urlList[index] + " returned an error: " + ex.Message);
                                }
                            }
                            if(m_Verbose)
                            {
                                LogService.WriteToLog(ServiceId, "Loading from: " + urlList[index], false);
                            }

                            //Catch other unknown exceptions early and deal with them as a CustomAdaptor for the 
                            //time being. This is done to make sure that something new isn't configured in the web.config 
                            //file that is not being accounted for and will cause the entire app to error out.
                            //If the product license does not support custom adaptors, then error out as planned if we run into 
                            //some unaccounted for adaptor types  
                            string adaptor = getAdaptorName(urlList[index]);
                            // Kept in the field so the empty-tree and MOSS 2007 checks later in
                            // this iteration see the current portal's adaptor.
                            m_adaptorName = adaptor;
                            validateMultipleAdaptors(adaptor);
                            // Only the MOSS 2007 and SharePoint 2003 names get their own license
                            // check. Every other name, including the SharePoint 2010 name and the
                            // fallback Custom Adaptor, needs the custom adaptor license.
                            switch (adaptor.Trim())
                            {
                                case C_MOSS2007_ADAPTOR:
                                    if (m_Verbose)
                                    {
                                        LogService.WriteToLog(ServiceId, urlList[index] + " is a 'MOSS 2007 Adaptor'.", false);
                                    }
                                    if (!API.ProductLicense.ProductFeatures.IsValidMOSS2007Adaptor)
                                    {
                                        throw new Exception("Your product license does not support the MOSS 2007 Adaptor.");
                                    }
                                    break;

                                case C_SP2003_ADAPTOR:
                                    if(m_Verbose)
                                    {
                                        LogService.WriteToLog(ServiceId, urlList[index] + " is a 'SharePoint 2003 Adaptor'.", false);
                                    }
                                    if (!API.ProductLicense.ProductFeatures.IsValidSPS2003Adaptor)
                                    {
                                        throw new Exception("Your product license does not support the SharePoint 2003 Adaptor.");
                                    }
                                    break;

                                default:
                                    if(m_Verbose)
                                    {
                                        LogService.WriteToLog(ServiceId, urlList[index] + " is a 'Custom Adaptor'.", false);
                                    }
                                    //validate against the product license
                                    if (!API.ProductLicense.ProductFeatures.IsValidCustomAdaptors)
                                    {
                                        throw new Exception("Your product license does not support custom adaptors.");
                                    }
                                    break;
                            }

                            //I am doing my own http request using the HTTPWebRequest here instead of making an
                            //XMLTextReader go out to a url. I am doing this because in a cartoon scenario, the 
                            //XMLTextReader was hiding actual error messages, therfore, I didn't know WHAT was giving me
                            //an error. Now that I am doing my own request, the error messages are a bit more descriptive.
                            HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(urlList[index]);
                            hwr.Credentials = CredentialCache.DefaultCredentials;
                            hwr.Accept = "text/xml";
                            // The tree request asks for XML and is bounded by the same timeout as
                            // the probe.
                            hwr.Timeout = m_WebRequestTimeout;
                            
                            // Taken before any request, so the MOSS 2007 log cleanup after the
                            // request knows when this tree fetch started.
                            m_logEntryDate = DateTime.Now;
                            
                            try
                            {
                                //send C_MOSS2007_ADAPTOR an execute command
                                if (adaptor.Trim() == C_MOSS2007_ADAPTOR && (hwr.RequestUri.ToString().IndexOf("api=1") > -1 && hwr.RequestUri.ToString().IndexOf("apiAsync=1") == -1))
                                {
                                    // Only a MOSS 2007 URL with api=1 and without apiAsync=1 gets
                                    // here. The console program is run and its output checked
                                    // before the tree is requested below.
                                    string profile = string.Empty;

                                    //get profile name
                                    string query = hwr.RequestUri.Query.TrimStart('?');
                                    string[] requestParams = query.Split('&');
                                    foreach (string param in requestParams)
                                    {
                                        if (param.StartsWith("profile"))
                                        {
                                            string[] profileArray = param.Split('=');
                                            // The first query parameter starting with profile
                                            // selects prefixed keys. For example, profile=A makes
                                            // the key profile_A_includedWebApps; with no such
                                            // parameter, the plain includedWebApps key is used.
                                            profile = "profile_" + profileArray[1] + "_";
                                            break;
                                        }
                                    }

                                    string webconfigPath = CardioLogPath.Physical.SP2007Tree + @"\Web.config";
                                    API.SystemSettings.WebConfig wf = new API.SystemSettings.WebConfig(webconfigPath);
                                    Dictionary<string, string> webConfigValues = wf.GetAppSettings();

                                    string apiExeFilePath = webConfigValues["ApiConsolePath"];
                                    string includedWebApps = webConfigValues[profile + "includedWebApps"];
                                    string apiOutputDir = webConfigValues["ApiOutputDir"];
                                    // The arguments are the included web applications and the
                                    // output directory, separated by one space. A missing key
                                    // throws when it is read from the dictionary.
                                    string apiArgs = includedWebApps + " " + apiOutputDir;

                                    try
                                    {
                                        if (m_Verbose)
                                        {
                                            LogService.WriteToLog(ServiceId, "Start Running " + apiExeFilePath + " " + apiArgs, false);
                                        }

                                        string result = API.SystemSettings.WinProcess.RunProcess(apiExeFilePath, apiArgs, Environment.NewLine + "Exit" + Environment.NewLine);
                                        // Success means the output, lowercased, is exactly
                                        // working..., a newline, done, and a newline. Any other
                                        // output is reported with the Working... text removed.
                                        if (result.ToLower() != "working..." + Environment.NewLine + "done" + Environment.NewLine)
                                        {
                                            result = result.Replace("Working...", string.Empty);
                                            throw new Exception("Cannot run process " + apiExeFilePath + " " + apiArgs + ": " + result);
                                        }

                                        if (m_Verbose)
                                        {
                                            LogService.WriteToLog(ServiceId, "End Running " + apiExeFilePath + " " + apiArgs, false);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // This also catches the throw above, so that message
                                        // arrives wrapped in a second Cannot run process prefix.
                                        throw new Exception("Cannot run process " + apiExeFilePath + " " + apiArgs + ": " + ex.Message);
                                    }
                                }

                                // Unless the URL asks for output=file, the response body is the
                                // tree XML and is copied straight into the items element.
                                if (hwr.RequestUri.ToString().IndexOf("output=file") < 0)
                                {
                                    using (HttpWebResponse res = (HttpWebResponse)hwr.GetResponse())
                                    using (XmlTextReader responseReader = new XmlTextReader(res.GetResponseStream()))
                                    {
                                        // The reader resolves no external resources and returns no
                                        // whitespace nodes. MoveToContent skips the declaration,
                                        // so WriteNode copies the root element with its subtree.
                                        responseReader.XmlResolver = null;
                                        responseReader.WhitespaceHandling = WhitespaceHandling.None;
                                        responseReader.MoveToContent();
                                        do
                                        {
                                            textWriter.WriteNode(responseReader, false);
                                        } while (responseReader.Read());

                                        if ((m_adaptorName == C_MOSS2007_ADAPTOR || m_adaptorName == C_SP2003_ADAPTOR) &&
                                            responseReader.LineNumber == 1 && 
                                            responseReader.LinePosition < GlobalSettings.SP2007TreeMinLength)
                                        {
                                            textWriter.WriteElementString("error", m_adaptorName + " has returned an empty portal tree.");
                                        }

                                    } // end using
                                }

                                if (hwr.RequestUri.ToString().IndexOf("logFilePath") > -1)
                                {
                                    string requestUrl = hwr.RequestUri.ToString();

                                    int urlIndex = requestUrl.IndexOf("logFilePath=");
                                    // Everything after the 12 characters of logFilePath= is taken
                                    // as the path, so that parameter must be last in the query.
                                    string logFilePath = requestUrl.Substring(urlIndex + 12);

                                    using (HttpWebResponse res = (HttpWebResponse)hwr.GetResponse())
                                    {
                                        // DO NOT TOUCH res, OTHERWISE IT WILL EMBED LOG INFO IN TREE FILE
                                    }

                                    // The tree is then read from that local file, then copied and
                                    // checked for emptiness the same way as a direct response.
                                    using (XmlTextReader responseReader = new XmlTextReader(logFilePath))
                                    {
                                        responseReader.XmlResolver = null;
                                        responseReader.WhitespaceHandling = WhitespaceHandling.None;
                                        responseReader.MoveToContent();
                                        do
                                        {
                                            textWriter.WriteNode(responseReader, false);
                                        } while (responseReader.Read());

                                        if ((m_adaptorName == C_MOSS2007_ADAPTOR || m_adaptorName == C_SP2003_ADAPTOR) && 
                                            responseReader.LineNumber == 1 && 
                                            responseReader.LinePosition < GlobalSettings.SP2007TreeMinLength)
                                        {
                                            textWriter.WriteElementString("error", m_adaptorName + " has returned an empty portal tree.");
                                        }
                                    }
                                }
                            }
                            catch(XmlException XMLEx)
                            {
                                // XML errors report only the line and position. This catch and the
                                // one below rethrow with the portal URL, and the outer catch ends
                                // the whole build, so one failing portal stops every later portal
                                // and all loader steps.
                                throw new Exception("Web service " + urlList[index] + " returned an error: " + "Exception object Line, pos: (" +
                                    XMLEx.LineNumber + "," + XMLEx.LinePosition + ")");
                            }
                            catch(Exception ex)
                            {
                                throw new Exception("Web service " + urlList[index] + " returned an error: " + ex.Message);
                            }

                            // Reached only after the tree request succeeded, since any failure
                            // above has already thrown.
                            if (m_adaptorName == C_MOSS2007_ADAPTOR)
                            {
                                string webconfigPath = CardioLogPath.Physical.SP2007Tree + @"\Web.config";
                                API.SystemSettings.WebConfig wf = new API.SystemSettings.WebConfig(webconfigPath);
                                Dictionary<string, string> webConfigValues = wf.GetAppSettings();

                                //Remove cached log files that have been excluded by the Q&P Tree XML file
                                // to avoid missing information when loading log files
                                API.ErrorLoggers.Log.CheckLastLogEntry(webConfigValues["logFilePath"], m_logEntryDate, false);
                            }
                        } // end if
                    }
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndElement();
                textWriter.WriteEndElement();
                // Flushing writes the closed tree. The Close in finally also runs on failure,
                // which can leave a partial file behind.
                textWriter.Flush();
			}
			catch(Exception Ex)
			{
                // Wrapped again with the GetXml prefix; ActivateService's catch then adds the
                // stack trace when logging.
                throw new ApplicationException("Error catched in GetXml(): " + Ex.Message);   
			}
			finally
			{
				textWriter.Close();
			}
        }
        #endregion

	}
}
