/*
 * Collects user accounts from one or more Active Directory domains into a single XML file and then
 * loads that file into the database. ActivateService splits each '*'-separated parameter into
 * parallel per-directory lists. For each directory it either queries LDAP through createTree and
 * getNodes, or calls a web service through buildXml. All of these write into the shared xmlWriter
 * inside one root <ad> element. Once the writer is closed, the nested ADLoader validates the file
 * against an embedded schema, bulk-copies the users into tab_users_load and runs a stored
 * procedure. The agent then records the run time, and it relies on InitParameters having filled
 * m_Params first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Schema;
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using System.Reflection;

namespace CardioLog.Services.SystemServices
{
    /// <summary>
    /// AD Agent basic info
    /// </summary>
    public class ADAgent : Handler
    {
        #region Consts

        // seperator between buckets of connection strings
        private const char C_SEPERATOR = '*';

        #endregion

        /// <summary>
        /// When true, progress messages go to the service log; most LogService calls in this class
        /// are gated on it. A missing "verbose" parameter converts to 0, so it is off.
        /// </summary>
        private bool m_Verbose;
        private bool m_StatusVerbose;
        /// <summary>
        /// Name of an extra directory attribute that is read as each user's alias; it is also
        /// passed to the web service as the alias parameter.
        /// </summary>
        private string m_userAlias;
        /// <summary>
        /// Raw parameter list kept from InitParameters; ActivateService reads the connection, DN,
        /// credential and domain lists from it directly.
        /// </summary>
        System.Collections.Specialized.NameValueCollection m_Params;
        /// <summary>
        /// '*'-separated list of web service URLs that lines up by index with the connection
        /// strings. An empty or missing entry makes that directory load over LDAP instead.
        /// </summary>
        private string m_ADWebServiceUrl = "";
        /// <summary>
        /// HTTP timeout in milliseconds: 3,600,000 × 6 = 21,600,000 ms, which is six hours, unless
        /// webRequestTimeout overrides it.
        /// </summary>
        private int m_WebRequestTimeout=3600000*6;
        /// <summary>
        /// Set to true by buildXml when any directory is loaded through a web service.
        /// </summary>
        private bool m_LoadFromXml = false;

        /// <summary>
        /// Output writer shared by ActivateService, createTree, getNodes and buildXml. It is opened
        /// once per activation on the XML tree file and must stay open until every directory has
        /// written its part.
        /// </summary>
        private XmlTextWriter xmlWriter;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ADAgent()
            : base()
        {

        }

        /// <summary>
        /// Initializes parameters.
        /// </summary>
        /// <param name="parametersList">Name-value list of parameters.</param>
        public override void InitParameters(System.Collections.Specialized.NameValueCollection parametersList)
        {
            // Each optional value below is copied only when present, so fields keep their defaults
            // when a parameter is missing. Convert.ToInt32 on a null string yields 0, so a missing
            // "verbose" reads as false.
            m_Params = parametersList;
            m_Verbose = (Convert.ToInt32(m_Params["verbose"]) == 1);
            if (parametersList["statusVerbose"] != null)
            {
                m_StatusVerbose = (Convert.ToInt32(parametersList["statusVerbose"]) == 1);
            }
            if (m_Params["userAlias"] != null)
            {
                m_userAlias = m_Params["userAlias"];
            }
            if (m_Params["ADWebServiceUrl"] != null)
            {
                m_ADWebServiceUrl = m_Params["ADWebServiceUrl"];
            }
            if (m_Params["webRequestTimeout"] != null)
            {
                // Converts the timeout text directly, so a non-numeric value throws here during
                // initialization.
                m_WebRequestTimeout = Convert.ToInt32(m_Params["webRequestTimeout"]);
            }
        }

        /// <summary>
        /// Service activation.
        /// </summary>
        protected override void ActivateService()
        {
            string xmlFilePath = string.Empty;
            try
            {
                // The license check comes before any file is created, so an invalid license only
                // produces the logged exception in the catch below.
                if (!API.ProductLicense.ProductFeatures.IsValidProductLicense)
                {
                    throw new Exception("Missing or invalid product license.");
                }
                GlobalSettings Settings = new GlobalSettings("Maintenance", "LogFilesPath");
                GlobalSettings moduleSettings = new GlobalSettings("ADAgent","XmlTreeFileName");
                // The output path is the maintenance log folder joined to the configured file name
                // with no separator added. The folder setting must therefore end with its own path
                // separator.
                xmlFilePath = Settings.Value.Trim() + moduleSettings.Value.Trim();

                // Creating the writer truncates or creates the file, so the previous tree file is
                // replaced on every activation.
                xmlWriter = new XmlTextWriter(xmlFilePath, System.Text.Encoding.UTF8);

                string[] webServiceUrls = null;
              
                if (m_Params["activeDirectoryConnectionString"] != "")
                {

                    string strConn = m_Params["activeDirectoryConnectionString"].ToString();
                    // Every list is split on '*' and matched by position. For example, connection
                    // strings "a.local*b.local" with ADUserName "u1*u2" pair u1 with a.local and
                    // u2 with b.local. The DN, user, password and domain lists are indexed with
                    // the same i as the connection strings.
                    string[] connectionStrings = strConn.Split(C_SEPERATOR);
                    string strUserDN = m_Params["usersDN"].ToString();
                    string[] usersDNs = strUserDN.Split(C_SEPERATOR);

                    string[] strUsers = null;
                    if (m_Params["ADUserName"] != null)
                    {
                        string strUser = m_Params["ADUserName"];
                        strUsers = strUser.Split(C_SEPERATOR);
                    }

                    string[] strPWDs = null;
                    if (m_Params["ADUserPassword"] != null)
                    {
                        string strPwd = m_Params["ADUserPassword"];
                        strPWDs = strPwd.Split(C_SEPERATOR);
                    }
                    string[] strDomainNames = null;
                    if (m_Params["ADDomainName"] != null)
                    {
                        string strDNs = m_Params["ADDomainName"];
                        strDomainNames = strDNs.Split(C_SEPERATOR);
                    }
                    if (m_ADWebServiceUrl != "")
                    {
                        webServiceUrls = m_ADWebServiceUrl.Split(C_SEPERATOR);
                    }
                    // Single root element that wraps every directory's output, so the loader sees
                    // one well-formed document.
                    xmlWriter.WriteStartElement("ad");
                    for (int i = 0; i < connectionStrings.Length; i++)
                    {
                        // Empty entries, such as those produced by a trailing '*', are skipped,
                        // but they still use up their index in the parallel lists.
                        if (connectionStrings[i] != "")
                        {
                            if (m_Verbose)
                            {
                                LogService.WriteToLog(ServiceId, "Loading directory: " + connectionStrings[i]);
                            }
                            // The web service path is chosen only when the URL list is long enough
                            // to have an entry at i and that entry is non-empty; otherwise the
                            // directory is read directly over LDAP.
                            if (webServiceUrls != null && webServiceUrls.Length > i && webServiceUrls[i] != "")
                            {
                                if (m_Verbose)
                                {
                                    LogService.WriteToLog(ServiceId, "Loading from web service: " + webServiceUrls[i]);
                                }
                                buildXml(webServiceUrls[i], connectionStrings[i], strDomainNames[i], strUsers[i], strPWDs[i], usersDNs[i]);
                            }
                            else
                            {
                                createTree(connectionStrings[i], strDomainNames[i], strUsers[i], strPWDs[i], m_userAlias, usersDNs[i]);
                            }
                        }
                    }
                    // The root must be closed and the file flushed and closed before ADLoader
                    // opens the same path for reading.
                    xmlWriter.WriteEndElement();
                    xmlWriter.Flush();
                    xmlWriter.Close();
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Loading Xml to db...");
                    }
                    ADLoader loader = new ADLoader();
                    // Load truncates tab_users_load and refills it from the file; Refresh
                    // afterwards applies that staging data, so the two calls must run in this
                    // order.
                    loader.Load(xmlFilePath);
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Load Xml to DB: Success");
                    }

                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Refreshing users and groups");
                    }
                    loader.Refresh();
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Refreshing users and groups: Success");
                    }
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Updating last run global setting");
                    }
                    GlobalSettings globalSetting = new GlobalSettings("ADAgent", "LastRun");
                    // The "s" format writes the local time as sortable yyyy-MM-ddTHH:mm:ss text.
                    globalSetting.Value = DateTime.Now.ToString("s");
                    globalSetting.Update();

                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Done");
                    }
                }
                else
                {
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Parameter Active Directory connection string is missing", true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in the run ends here and is only logged as an error; the exception
                // is not passed on to the caller.
                LogService.WriteToLog(ServiceId, "Exception: " + ex.Message + ", Stack Trace: " + ex.StackTrace, true);
            }
            finally
            {
                if (xmlWriter != null)
                {
                    // Closes the writer on the failure paths as well, so the file handle is
                    // released even when loading stopped partway.
                    xmlWriter.Close();
                }
                try
                {
                    // Log clipping runs after every activation, and its own failures are ignored
                    // so they cannot hide the result of the run.
                    LogService.ClipLogFile(ServiceId);
                }
                catch
                {
                }
                
            }
        }

        /// <summary>
        /// Wraps one directory's LDAP output in a &lt;tree&gt; element; getNodes writes the
        /// &lt;users&gt; list inside it.
        /// </summary>
        private void createTree(string connStr, string domainName, string userName, string password, string userAlias, string userOUs)
        {
            try
            {
                xmlWriter.WriteStartElement("tree");
                getNodes(connStr, domainName, userName, password, userAlias, userOUs);
                xmlWriter.WriteEndElement();
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Fetches one directory's user XML from a web service and copies it into the shared
        /// writer, making up to three attempts. A successful attempt leaves the loop through break.
        /// A failed attempt waits RetryCallWebServiceInterval and tries again, and the third
        /// failure throws, which ends ActivateService's run. The URL decides how the XML is
        /// obtained: streamed in the response, read from a file path named in the query, or read
        /// from a sibling file of the page.
        /// </summary>
        private void buildXml(string webServiceUrl, string connStr, string userDomain, string userName, string userPassword, string usersDNs)
        {
            m_LoadFromXml = true;
            for (int i = 1; i < 4; i++)
            {
                // the password goes in the body (out of the URL and its logs); only the page's own URL is lower-cased
                string strParams = "connstr=" + System.Web.HttpUtility.UrlEncode(connStr) + "&d=" + System.Web.HttpUtility.UrlEncode(userDomain) + "&u=" + System.Web.HttpUtility.UrlEncode(userName) +
                       "&alias=" + System.Web.HttpUtility.UrlEncode(m_userAlias) + "&dn=" + System.Web.HttpUtility.UrlEncode(usersDNs);

                // The base URL is lower-cased, so the output=file, outputfilepath and
                // outputfilename markers tested below are matched in lower case only.
                string fullURL = webServiceUrl.ToLower();
                // The directory parameters are appended with '&' when the URL already has a query
                // string and with '?' otherwise.
                if (fullURL.Contains("?"))
                {
                    fullURL = fullURL + '&' + strParams;
                }
                else
                {
                    fullURL = fullURL + '?' + strParams;
                }
                System.Net.HttpWebRequest myRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(fullURL);
                // The request authenticates as the account the service runs under.
                myRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;
                myRequest.Accept = "text/xml";
                myRequest.Timeout = m_WebRequestTimeout;
                myRequest.Method = "POST";
                myRequest.ContentType = "application/x-www-form-urlencoded";
                try
                {
                    using (System.IO.StreamWriter body = new System.IO.StreamWriter(myRequest.GetRequestStream()))
                    {
                        body.Write("p=" + System.Web.HttpUtility.UrlEncode(userPassword));
                    }
                    // Without output=file, the response body itself is the XML and is copied node
                    // by node into the shared writer.
                    if (myRequest.RequestUri.ToString().IndexOf("output=file") < 0)
                    {
                        using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)myRequest.GetResponse())
                        using (XmlTextReader reader = new XmlTextReader(response.GetResponseStream()))
                        {
                            // DTDs are refused, and whitespace-only nodes are dropped so they are
                            // not copied into the output file.
                            reader.DtdProcessing = DtdProcessing.Prohibit;
                            reader.WhitespaceHandling = WhitespaceHandling.None;
                            // Starts at the root element of the response; its whole subtree is
                            // written as a child of the current <ad> element.
                            reader.MoveToContent();
                            do
                            {
                                xmlWriter.WriteNode(reader, false);
                            } while (reader.Read());
                            // Leaves the retry loop after a complete copy.
                            break;
                        }
                    }
                    else
                    {
                        if (myRequest.RequestUri.ToString().IndexOf("outputfilepath") > -1)
                        {
                            string strURI = myRequest.RequestUri.ToString();
                            // Takes the text after "outputfilepath=" up to the next '&'. Because
                            // the directory parameters are always appended after the page URL, an
                            // '&' follows even when outputfilepath is the last original parameter.
                            string strFilePath = strURI.Substring(strURI.IndexOf("outputfilepath=") + "outputfilepath=".Length);
                            strFilePath = strFilePath.Substring(0, strFilePath.IndexOf("&"));
                            // The response is read and discarded, so the service has produced the
                            // file before it is opened from that path.
                            using (System.Net.HttpWebResponse rep = (System.Net.HttpWebResponse)myRequest.GetResponse()) { }
                            using (XmlTextReader reader = new XmlTextReader(strFilePath))
                            {
                                reader.DtdProcessing = DtdProcessing.Prohibit;
                                reader.WhitespaceHandling = WhitespaceHandling.None;
                                reader.MoveToContent();
                                do
                                {
                                    xmlWriter.WriteNode(reader, false);
                                } while (reader.Read());
                                break;
                            }
                        }
                        else
                        {
                            if (myRequest.RequestUri.ToString().IndexOf("outputfilename") > -1)
                            {
                                string strURI = myRequest.RequestUri.ToString();
                                int fileNameIndex = strURI.IndexOf("outputfilename=");
                                string strFileName = strURI.Substring(fileNameIndex + "outputfilename=".Length);
                                // For a page URL ending
                                // default.aspx?output=file&outputfilename=tree.xml, the file name
                                // read is tree.xml. The lines after this drop the query and
                                // replace default.aspx with tree.xml, so the XML is read from the
                                // same folder as the page.
                                strFileName = strFileName.Substring(0, strFileName.IndexOf("&"));
                                strURI = strURI.Substring(0, strURI.IndexOf("?"));
                                strURI = strURI.Replace("default.aspx", strFileName);
                                using (System.Net.HttpWebResponse rep = (System.Net.HttpWebResponse)myRequest.GetResponse()) { }
                                using (XmlTextReader reader = new XmlTextReader(strURI))
                                {
                                    // The resolver carries the service account's credentials so
                                    // that the reader can fetch the XML from the web server.
                                    XmlUrlResolver res = new XmlUrlResolver();
                                    res.Credentials = System.Net.CredentialCache.DefaultCredentials;
                                    reader.XmlResolver = res;
                                    reader.DtdProcessing = DtdProcessing.Prohibit;
                                    reader.WhitespaceHandling = WhitespaceHandling.None;
                                    reader.MoveToContent();
                                    do
                                    {
                                        xmlWriter.WriteNode(reader, false);
                                    } while (reader.Read());
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (XmlException e)
                {
                    // XML parse errors are handled on their own, so the final message can report
                    // the line and position where the returned document broke.
                    if (m_Verbose) { LogService.WriteToLog(ServiceId, "(Round #" + i + "): Web service " + webServiceUrl + " returned an error: " + e.Message, true); }
                    if (i < 3)
                    {
                        // The first two failures only pause before the next attempt; nothing is
                        // written for a failed attempt except what WriteNode had already copied.
                        System.Threading.Thread.Sleep(API.Util.RetryCallWebServiceInterval);
                    }
                    else
                    {
                        throw new Exception("Web service " + webServiceUrl + " returned an error: Exception object Line, pos: (" + e.LineNumber + "," + e.LinePosition + ")");
                    }
                }
                catch (Exception ex)
                {
                    if (m_Verbose) { LogService.WriteToLog(ServiceId, "(Round #" + i + "): Web service " + webServiceUrl + " returned an error: " + ex.Message, true); }
                    if (i < 3)
                    {
                        System.Threading.Thread.Sleep(API.Util.RetryCallWebServiceInterval);
                    }
                    else
                    {
                        // The third general failure ends the loop with an exception carrying the
                        // last error message.
                        throw new Exception("Web service " + webServiceUrl + " returned an error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the LDAP path for a directory and an optional OU.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        private string CreatePath(string directory, string OU)
        {
            StringBuilder sb = new StringBuilder("LDAP://" + System.Configuration.ConfigurationManager.AppSettings["adServer"]);
            bool first = true;
            if (!string.IsNullOrEmpty(OU))
            {
                // The first flag keeps a comma from appearing in front of the first DN component,
                // whether that is the OU or the first dc= part.
                if (first) { first = false; }
                else { sb.Append(","); }
                sb.AppendFormat("ou={0}", OU);
            }
            foreach (string part in directory.Split('.'))
            {
                if (first) { first = false; }
                else { sb.Append(","); }
                sb.AppendFormat("dc={0}", part);
            }

            return sb.ToString();
        }

        public string CreateConfigurationPath(string directory)
        {
            StringBuilder sb = new StringBuilder("LDAP://" + (System.Configuration.ConfigurationManager.AppSettings["adServer"] ?? directory + "/"));
            bool first = true;
            // The flag is always true here, so no comma goes before the cn= part, and each dc=
            // part that follows gets a comma.
            if (first) { first = false; }
            else { sb.Append(","); }
            sb.AppendFormat("cn=partitions,cn=configuration");
            
            foreach (string part in directory.Split('.'))
            {
                if (first) { first = false; }
                else { sb.Append(","); }
                sb.AppendFormat("dc={0}", part);
            }

            return sb.ToString();
        }

        private string CreateDomainDN(string directory)
        {
            // Turns a dotted domain name into a DN, for example "corp.local" into
            // "dc=corp,dc=local". GetDomainName uses it to match the domain's crossRef entry.
            StringBuilder sb = new StringBuilder();
            bool first = true;

            foreach (string part in directory.Split('.'))
            {
                if (first) { first = false; }
                else { sb.Append(","); }
                sb.AppendFormat("dc={0}", part);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Looks up the domain's NetBIOS name by searching the partitions container for the
        /// crossRef whose nCName is the domain DN. Any failure in that lookup, including no match,
        /// falls back to the domain of the account running the process.
        /// </summary>
        private string GetDomainName(string connStr, string domainName, string userName, string password)
        {
            try
            {
                System.DirectoryServices.DirectoryEntry entry = null;
                string strPath = CreateConfigurationPath(connStr);
                // Without a user name the bind uses the process identity; with one, the name is
                // passed as given, unlike Connect, which prefixes the domain.
                if (string.IsNullOrEmpty(userName))
                {
                    entry = new System.DirectoryServices.DirectoryEntry(strPath);
                }
                else
                {
                    entry = new System.DirectoryServices.DirectoryEntry(strPath, userName, password);
                }

                System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(entry);
                // The filter text is built straight from the connection string, for example
                // (&(objectCategory=crossref)(nCname=dc=corp,dc=local)).
                searcher.Filter = "(&(objectCategory=crossref)(nCname=" + CreateDomainDN(connStr) + "))";
                searcher.PropertiesToLoad.Add("nETBIOSName");
                System.DirectoryServices.SearchResult domainInfo = searcher.FindOne();
                System.DirectoryServices.DirectoryEntry domain = domainInfo.GetDirectoryEntry();
                return domain.Properties["nETBIOSName"].Value.ToString();
            }
            catch (Exception)
            {
                return System.Environment.UserDomainName;
            }
            
   

        }

        /// <summary>
        /// Returns an unbound DirectoryEntry for the domain or OU. The constructor does not contact
        /// the server, so bind errors appear later, at the first search, rather than in this catch.
        /// </summary>
        private System.DirectoryServices.DirectoryEntry Connect(string connStr, string domainName, string userName, string password, string OU)
        {
            try
            {
                System.DirectoryServices.DirectoryEntry entry = null;
                string strPath = CreatePath(connStr, OU);
                if (string.IsNullOrEmpty(userName))
                {
                    entry = new System.DirectoryServices.DirectoryEntry(strPath);
                }
                else
                {
                    entry = new System.DirectoryServices.DirectoryEntry(strPath, domainName.ToUpper() + "\\" + userName, password);
                }
          
                return entry;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to connect to Active Directory '" + connStr + "'. Server error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the user's primaryGroupId, which memberOf does not list, and maps four values to
        /// fixed group names: 513 Domain Users, 514 Domain Guests, 515 Domain Computers and 516
        /// Domain Controllers. Any other ID, or a missing attribute, yields null, and getNodes then
        /// adds no primary group.
        /// </summary>
        private string GetPrimaryGroup(System.DirectoryServices.SearchResult result)
        {
            System.DirectoryServices.DirectoryEntry entry = result.GetDirectoryEntry();
            if (entry == null || entry.Properties["primaryGroupId"] == null || entry.Properties["primaryGroupId"].Count == 0)
            {
                return null;
            }

            // Parses the first value as an integer; a value that does not parse throws, and
            // getNodes turns that into the detailed error path for this user.
            int iPrimaryID = Int32.Parse(entry.Properties["primaryGroupId"][0].ToString());

            // processing domain ID's here
            switch (iPrimaryID)
            {
                case 513: return "Domain Users"; ;
                case 514: return "Domain Guests";
                case 515: return "Domain Computers";
                case 516: return "Domain Controllers";
                default: return null;
            }
        }

        /// <summary>
        /// Writes a &lt;users&gt; element with one &lt;user&gt; per account that has a
        /// sAMAccountName. It searches each ';'-separated OU of one directory in turn, or the whole
        /// directory for an empty OU. Every user is written with accountName, displayName,
        /// userAlias, userMail and memberOf as CDATA. Errors of three known kinds skip only the
        /// affected user. Any other error throws with a dump of the user's properties, which stops
        /// the whole directory.
        /// </summary>
        private void getNodes(string connStr, string domainName, string userName, string password, string userAlias, string userOUs)
        {
            System.DirectoryServices.DirectoryEntry entry=null;
            System.DirectoryServices.DirectorySearcher searcher=null;
            System.DirectoryServices.SearchResultCollection searchResults=null;


            try
            {
                xmlWriter.WriteStartElement("users");

                // Only used to show in the log which Windows account the LDAP queries run under.
                string currentWindowsIdentityName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Loading users from AD (with the user account " + currentWindowsIdentityName + " credentials)");
                }
                /// get all users in selected OUs
                string[] strSplittedUserDNs = userOUs.Split(';'); /// semi colon as delimiter
                // An OU list such as "OU1;OU2" runs two separate searches. Users found under both
                // are written twice, since results are not de-duplicated here.
                foreach (string OU in strSplittedUserDNs)
                    {
                        if (OU != "")
                        {
                            if (m_Verbose)
                            {
                                LogService.WriteToLog(ServiceId, "Loading from OU: " + OU);
                            }
                        }
                        else if (m_Verbose)
                        {
                            LogService.WriteToLog(ServiceId, "Loading from entire directory");
                        }

                        //Get Domain
                        if (domainName == string.Empty)
                        {
                            // The domain is looked up only once, on the first OU; the parameter is
                            // reassigned, so later OUs and every user reuse the resolved name.
                            domainName = GetDomainName(connStr, domainName, userName, password);
                        }


                        entry = Connect(connStr, domainName, userName, password, OU);
                        searcher = new System.DirectoryServices.DirectorySearcher(entry);

                        // Paging lets FindAll return more results than the server's per-query size
                        // limit, fetched Util.ADServerPageSize at a time.
                        searcher.PageSize = Util.ADServerPageSize;
                        searcher.ServerPageTimeLimit = TimeSpan.FromSeconds(Util.ADServerPageTimeLimit);

                        searcher.Filter = "(objectCategory=user)";

                        searcher.PropertiesToLoad.Add("displayName");
                        searcher.PropertiesToLoad.Add("mail");
                        if (userAlias != null && userAlias != "")
                        {
                            // The configured alias attribute is fetched along with the fixed ones;
                            // with no alias configured, the alias column is written empty.
                            searcher.PropertiesToLoad.Add(userAlias);
                        }
                        searcher.PropertiesToLoad.Add("memberOf");

                        // FindAll runs the query when it is enumerated; the using disposes the
                        // result collection once this OU is finished.
                        using (searchResults = searcher.FindAll())
                        {

                            foreach (System.DirectoryServices.SearchResult result in searchResults)
                            {
                                System.DirectoryServices.DirectoryEntry resultEntry = result.GetDirectoryEntry();
                                try
                                {
                                    // processing users list here
                                    /*
                                     * account name
                                     * display name
                                     * user alias
                                     * user email
                                     * user groups
                                     */

                                    //Skip user if this user does not have an account name.
                                    if (resultEntry.Properties["samaccountname"] == null || resultEntry.Properties["samaccountname"].Count == 0)
                                    {
                                        continue;
                                    }

                                    //Getting user display name.
                                    string displayName = "";
                                    // Falls back to the relative name without its "CN=" prefix, so
                                    // "CN=User1" becomes "User1". The same fallback covers a
                                    // display name that is present but empty.
                                    if (resultEntry.Properties["displayname"].Value == null || resultEntry.Properties["displayname"].Count == 0)
                                    {
                                        //If the display name does not exist, we use the entry.Name which contains the user name and exclude the first 3 chars: "CN=".
                                        displayName = resultEntry.Name.Remove(0, 3);
                                    }
                                    else
                                    {
                                        displayName = resultEntry.Properties["displayname"].Value.ToString();
                                    }
                                    if (displayName == "")
                                    {
                                        displayName = resultEntry.Name.Remove(0, 3);
                                    }

                                    //Getting user alias
                                    string alias = "";
                                    // Only a null alias name skips the lookup; an empty alias name
                                    // indexes Properties with "".
                                    if (userAlias != null && resultEntry.Properties[userAlias].Value != null)
                                    {
                                        alias = resultEntry.Properties[userAlias].Value.ToString();
                                    }

                                    //Getting user email
                                    string mail = "";
                                    if (resultEntry.Properties["mail"].Value != null)
                                    {
                                        mail = resultEntry.Properties["mail"].Value.ToString();
                                    }

                                    //Getting user member of groups
                                    string memberOf = "";
                                    System.Text.StringBuilder strBld = new System.Text.StringBuilder();
                                    string userPrimaryGroup = "";
                                    // The primary group always comes first. Because "{0};" is
                                    // appended even for a null group, a user without a mapped
                                    // primary group gets a leading empty entry, such as
                                    // ";CORP\Sales Team".
                                    userPrimaryGroup = GetPrimaryGroup(result);
                                    if (!string.IsNullOrEmpty(userPrimaryGroup))
                                    {
                                        userPrimaryGroup = domainName + '\\' + userPrimaryGroup;
                                    }
                                    strBld.AppendFormat("{0};", userPrimaryGroup);
                                    if (result.Properties["memberOf"] != null)
                                    {
                                        int groupsCount = 0;
                                        groupsCount = result.Properties["memberOf"].Count;
                                        for (int j = 0; j < groupsCount; j++)
                                        {
                                            string strEntry = (string)result.Properties["memberOf"][j];
                                            // Keeps only the first RDN value. For "CN=Sales
                                            // Team,OU=Groups,DC=corp,DC=local", '=' is at 2 and
                                            // ',' at 13, so Substring(3, 10) gives "Sales Team",
                                            // which becomes "CORP\Sales Team".
                                            int iFirstEqual = strEntry.IndexOf("=", 1);
                                            int iFirstComma = strEntry.IndexOf(",", 1);


                                            if (-1 == iFirstEqual)
                                            {
                                                // A group DN with no '=' stops the loop, so any
                                                // later groups of this user are not recorded.
                                                break;
                                            }

                                            strEntry = strEntry.Substring(iFirstEqual + 1, iFirstComma - iFirstEqual - 1);
                                            // Single quotes in group names are stored as double
                                            // quotes.
                                            strEntry = strEntry.Replace("'", "\"");
                                            strEntry = domainName + '\\' + strEntry;
                                            strBld.AppendFormat("{0};", strEntry);
                                        }
                                    }

                                        if (strBld.Length > 0)
                                        {
                                            // Drops the trailing ';', so "CORP\Domain
                                            // Users;CORP\Sales Team;" is stored as "CORP\Domain
                                            // Users;CORP\Sales Team".
                                            strBld.Remove(strBld.Length - 1, 1);
                                            memberOf = strBld.ToString();
                                        }
                                    xmlWriter.WriteStartElement("user");
                                    xmlWriter.WriteStartElement("accountName");
                                    // The account name is stored as DOMAIN\samaccountname, using
                                    // the same domain prefix as the groups.
                                    xmlWriter.WriteCData(domainName + '\\' + resultEntry.Properties["samaccountname"][0].ToString());
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("displayName");
                                    xmlWriter.WriteCData(displayName);
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("userAlias");
                                    xmlWriter.WriteCData(alias);
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("userMail");
                                    xmlWriter.WriteCData(mail);
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("memberOf");
                                    xmlWriter.WriteCData(memberOf);
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();

                                }
                                catch (System.Runtime.InteropServices.COMException)
                                {
                                    continue;
                                }
                                catch (System.InvalidOperationException)
                                {
                                    continue;
                                }
                                catch (System.NotSupportedException)
                                {
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    string errorMsg = "";
                                    try
                                    {
                                        // Builds a dump of the user's name and every string-keyed
                                        // property value so that the error identifies the entry
                                        // that failed. A failure while dumping is noted in the
                                        // message instead of replacing the original error.
                                        errorMsg += "UserEntry: " + resultEntry.ToString() + "\nName:      " + resultEntry.Name + "\nProps:\n";
                                        var propsEnum = resultEntry.Properties.PropertyNames.GetEnumerator();
                                        while (propsEnum.MoveNext())
                                        {
                                            if (propsEnum.Current is string)
                                            {
                                                errorMsg += propsEnum.Current.ToString() + " = " + resultEntry.Properties[propsEnum.Current.ToString()].Value.ToString() + "\n";
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        errorMsg += "Failed to enumerate properties\n";
                                    }
                                    errorMsg += "\n\n" + ex.ToString();
                                    // This escapes the per-user loop and the OU loop, so the
                                    // directory's <users> element is left unclosed and
                                    // ActivateService logs the error.
                                    throw new ApplicationException(errorMsg + Environment.NewLine + " Stack Trace: " + ex.StackTrace);
                                }
                                finally
                                {
                                    // not closed: Mono gives every result the search's own connection, which Close() would end
                                }
                            }
                        }
                    }

                // Closes <users> after every OU has been searched, so all OUs of a directory share
                // one list.
                xmlWriter.WriteEndElement();

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Releases the entry and searcher of the last OU processed; entry, searcher and
                // searchResults are reassigned on each OU.
                if(entry!=null)
                entry.Close();
                if(searcher!=null)
                searcher.Dispose();
                if(searchResults!=null)
                searchResults.Dispose();
            }
        }

        #region ADLoader class
        /// <summary>
        /// Moves the users from the XML tree file into tab_users_load and then calls the procedure
        /// that applies them. Load must be called before Refresh: Load builds an empty table with
        /// the staging schema, truncates the staging table and streams the validated file into it
        /// in batches.
        /// </summary>
        private class ADLoader
        {
            /// <summary>
            /// WHERE 1=0 returns no rows, so Fill creates only an empty table with these five
            /// columns in this order for the rows built from the XML.
            /// </summary>
            private const string C_SQL_LOAD_SELECT = "SELECT userAccountName, userName, userAlias, " +
                                                      "userMail, memberOf FROM tab_users_load WHERE 1=0";
            private const string C_SQL_DELETE_TAB_USERS_LOAD = "TRUNCATE TABLE tab_users_load";

            /// <summary>
            /// The element names are added to the reader's name table in loadXmltoDB and then
            /// compared with each node's name.
            /// </summary>
            string usersKey;
            string accountNameKey;
            string displayNameKey;
            string userAliasKey;
            string userMailKey;
            string memberOfKey;
            string userKey;
            /// <summary>
            /// Counts user boundaries since the last bulk export and triggers a flush once it
            /// passes 50,000.
            /// </summary>
            int m_ItemCount;
            private string m_xmlFile = string.Empty;

            DataSet m_DataSetLoader;
            SqlDataAdapter m_DataAdaptLoader;
            SqlCommandBuilder m_CmdBldrLoader;
            SqlConnection m_Conn;
            SqlCommand m_SqlCmdLoader;

            XmlTextReader xmlReader = null;
            XmlNameTable xnt = null;

            internal ADLoader()
            {
                // Loads the active log levels once; each WriteLog call in this class checks them
                // first.
                Log.LogTypes = Log.GetLogTypes();
            }
            internal void Load(string xmlFile)
            {
                m_xmlFile = xmlFile;
                m_ItemCount = 0;

                // Each Load builds fresh ADO.NET objects on Util.ConnectionString; exportDataSet
                // later reuses m_Conn, opening and closing it around each bulk copy.
                m_DataSetLoader = new DataSet();
                m_DataAdaptLoader = new SqlDataAdapter();
                m_Conn = new SqlConnection(Util.ConnectionString);
                m_SqlCmdLoader = new SqlCommand(C_SQL_LOAD_SELECT, m_Conn);
                m_DataAdaptLoader.SelectCommand = m_SqlCmdLoader;
                m_SqlCmdLoader.CommandTimeout = Util.SQLCommandLoaderTimeout;
                m_DataAdaptLoader.SelectCommand.CommandTimeout = Util.SQLDataAdapterLoaderTimeout;
                m_CmdBldrLoader = new SqlCommandBuilder(m_DataAdaptLoader);

                try
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                    {
                        Util.WriteLog("Start Persist.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                    }
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                    {
                        Util.WriteLog("Truncate tab_users_load.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                    }
                    m_Conn.Open();
               
                    // The truncate runs through Util on its own connection before the table schema
                    // is read, so staging starts empty on every run.
                    Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
                                                       C_SQL_DELETE_TAB_USERS_LOAD,Util.SQLCommandLoaderTimeout);
            
                    m_DataAdaptLoader.Fill(m_DataSetLoader);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }

                try
                {
                    // Parsing and bulk copying happen here; on failure the error is logged at
                    // Error level and rethrown to ActivateService.
                    loadXmltoDB();
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                    {
                        Util.WriteLog("End Persist.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                    }
                }
                catch (Exception ex)
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    {
                        Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Error, ex.StackTrace);
                    }
                    throw ex;
                }
                finally
                {
                    // Closes the reader that loadXmltoDB last assigned and releases the in-memory
                    // table.
                    xmlReader.Close();
                    m_DataSetLoader.Dispose();
                }
            }

            private void loadXmltoDB()
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                {
                    Util.WriteLog("Start LoadXmlToDB.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                }

                string accountName = "";
                string displayName = "";
                string userAlias = "";
                string userMail = "";
                string memberOf = "";
             
                try
                {
                    // The first reader is consumed by validate, so the file is opened a second
                    // time below for the actual parse. Parsing happens only after the whole file
                    // has passed the schema check.
                    xmlReader = new XmlTextReader(m_xmlFile);
                    xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                    xmlReader.MoveToContent();
                    if (validate(xmlReader))
                    {
                        xmlReader = new XmlTextReader(m_xmlFile);
                        xnt = xmlReader.NameTable;
                        usersKey = xnt.Add("users");
                        accountNameKey = xnt.Add("accountName");
                        displayNameKey = xnt.Add("displayName");
                        userAliasKey = xnt.Add("userAlias");
                        userMailKey = xnt.Add("userMail");
                        memberOfKey = xnt.Add("memberOf");
                        userKey = xnt.Add("user");

                        xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                        xmlReader.MoveToContent();

                        while (xmlReader.Read())
                        {
                            // Once a <users> element is found, the inner loop reads to the end of
                            // the document, so later <tree><users> blocks are handled by the same
                            // loop. Their <users> start tags match none of the field names and are
                            // ignored.
                            if (xmlReader.Name == usersKey)
                            {
                                while (xmlReader.Read())
                                {
                                    // Field elements store their text content, which ReadString
                                    // returns for CDATA as well; values build up until the next
                                    // user boundary.
                                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name != userKey)
                                    {
                                        if (xmlReader.Name == accountNameKey)
                                        {
                                            accountName = xmlReader.ReadString();
                                        }

                                        else if (xmlReader.Name == displayNameKey)
                                        {
                                            displayName = xmlReader.ReadString();
                                        }

                                        else if (xmlReader.Name == userAliasKey)
                                        {
                                            userAlias = xmlReader.ReadString();
                                        }

                                        else if (xmlReader.Name == userMailKey)
                                        {
                                            userMail = xmlReader.ReadString();
                                        }

                                        else if (xmlReader.Name == memberOfKey)
                                        {
                                            memberOf = xmlReader.ReadString();
                                        }
                                    }

                                    else if ((xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == userKey)
                                         || (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == usersKey))
                                    {
                                        if (accountName != string.Empty)
                                        {
                                            // Rows without an account name are not added, though
                                            // the counter below still counts the boundary.
                                            addItemToDataSet(m_DataSetLoader, accountName, userAlias, displayName, userMail, memberOf);
                                        }
                                        m_ItemCount = m_ItemCount + 1;
                                       

                                        // Flushes the in-memory rows to the server after more than
                                        // 50,000 boundaries, keeping memory bounded for large
                                        // directories.
                                        if (m_ItemCount > 50000)
                                        {
                                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                                            {
                                                Util.WriteLog("Adding 10,000 items to tab_users_load.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                                            }
                                            exportDataSet();
                                            m_ItemCount = 0;
                                        }
                                        
                                        accountName = "";
                                        displayName = "";
                                        userAlias = "";
                                        userMail = "";
                                        memberOf = "";
                                    }
                                }
                            }
                        }



                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                        {
                            Util.WriteLog("Adding left overs to tab_users_load.", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                        }
                        // Sends the rows left over since the last batch; exporting an empty table
                        // is harmless.
                        exportDataSet();

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                        {
                            Util.WriteLog("Total users: " + m_ItemCount, Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Runs stp_users_persist over the staged rows with its own timeout; errors are logged
            /// and rethrown.
            /// </summary>
            internal void Refresh()
            {
                try
                {
                    Util.ExecuteNonQuery(Util.ConnectionString, CommandType.StoredProcedure,
                                 "stp_users_persist",Util.SQLCommandPersistTimeout);

                }
                catch (Exception ex)
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    {
                        Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Error, ex.StackTrace);
                    }
                    throw ex;
                }
            }

            private void addItemToDataSet(DataSet ds, string accountName, string userAlias, string displayName, string userMail, string memberOf)
            {
                // Values are added by position, so this order must match the SELECT column order:
                // account name, display name, alias, mail, memberOf.
                ds.Tables[0].Rows.Add(accountName,
                                       displayName,
                                       userAlias,
                                       userMail,
                                       memberOf);
            }

            private void exportDataSet()
            {
                try
                {
                    m_Conn.Open();

                    // With no column mappings, SqlBulkCopy matches columns by position, so the
                    // DataTable's column order must match tab_users_load's.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_Conn))
                    {
                        bulkCopy.DestinationTableName = "tab_users_load";
                        bulkCopy.BulkCopyTimeout = Util.SQLCommandLoaderTimeout;
                        bulkCopy.WriteToServer(m_DataSetLoader.Tables[0]);
                        bulkCopy.Close();

                    }
                    // Clearing the rows after a successful copy keeps the next batch from sending
                    // them again.
                    m_DataSetLoader.Tables[0].Clear();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    m_Conn.Close();
                }
            }

            
            /// <summary>
            /// Reads the whole document through a schema-validating reader that uses the
            /// ADXmlSchema.xsd resource embedded in this assembly. It either returns true or
            /// throws, because ValidationHandler turns the first schema error into an exception.
            /// </summary>
            private bool validate(XmlTextReader ADXmlReader)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Full))
                {
                    Util.WriteLog("Validating ADTree.xml", Log.LogLevelTypes.Full, Log.LogStatusTypes.Info);
                }
              
                XmlValidatingReader validReader=null;
                XmlTextReader xmlADSchemaReader = null;
                Assembly a = null;
                try
                {
                     validReader = new XmlValidatingReader(ADXmlReader);
                    XmlSchemaCollection schemaCol = new XmlSchemaCollection();
                    a = Assembly.GetExecutingAssembly();

                    // The resource name must match the embedded resource exactly;
                    // GetManifestResourceStream returns null for an unknown name.
                    xmlADSchemaReader = new XmlTextReader((a.GetManifestResourceStream("SystemServices.Resources.ADXmlSchema.xsd")));
                    
                    schemaCol.Add(null, xmlADSchemaReader);
                    validReader.ValidationType = ValidationType.Schema;
                    validReader.Schemas.Add(schemaCol);
                    validReader.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
                    while (validReader.Read()) ;

                    return true;
                }
                catch (Exception ex)
                {
                    // When the failure stops on a <log> element, the text of a <status> element
                    // that directly follows it is reported as the loading error. Any other failure
                    // reports the validation message.
                    if (validReader.Name == "log")
                    {
                        validReader.Read();
                        if (validReader.Name == "status")
                        {
                            throw new ApplicationException("Loading AD xml failed with error:" + validReader.ReadString());
                        }
                        else { throw new ApplicationException("Validating AD xml failed with error:" + ex.Message); } //errors including full log
                    }
                    else { throw new ApplicationException("Validating AD xml failed with error:" + ex.Message); } //probably XML parsing errors
                }
                finally
                {
                    // Closing the validating reader also ends the reader it wraps, which is why
                    // loadXmltoDB reopens the file.
                    xmlADSchemaReader.Close();
                    validReader.Close();
                }
            }
            public static void ValidationHandler(object sender, ValidationEventArgs args)
            {
                // Throwing from the handler makes any schema error stop validation at once and
                // reach validate's catch.
                throw new Exception(args.Message);  // do not swallow errors
            }

        }
        #endregion
    }


}
