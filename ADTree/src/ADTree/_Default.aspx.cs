/*
 * Builds an XML list of directory users, or only tests the directory connection, for one page
 * request. Page_Load takes the connection string, credentials, OU list and alias property either
 * from request parameters or from appSettings, as the getRequestParams setting picks. A normal
 * request goes Page_Load → createTree → getNodes, and getNodes runs one LDAP user search per OU
 * through Connect and CreatePath. The xml_writer field is shared: createTree must create it before
 * getNodes writes to it, and Page_Load closes it. Any failure is logged and returned as a
 * <log><status id='-1'> document.
 */
using System;
using System.Text;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security.Principal;
using System.Configuration;


using Collections = System.Collections;
using Configuration = System.Configuration;
using Data = System.Data;
using Diag = System.Diagnostics;

namespace ADTree
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Whether the tree is written to a file instead of the response.
        /// </summary>
        private bool outputTreeToFile = true;

        /// <summary>
        /// Created by createTree and filled by getNodes; Page_Load closes it in both its catch and
        /// finally. It stays null in test mode and when createTree fails before creating it.
        /// </summary>
        private XmlTextWriter xml_writer;
        /// <summary>
        /// Dotted domain string such as "a.b", which the path builders split on '.' into dc= parts;
        /// an empty value makes Page_Load stop with an error.
        /// </summary>
        private string connStr;
        /// <summary>
        /// Each of these fields is an empty string when its source value is missing or empty.
        /// createTree gets them as arguments, but the impersonation check in getNodes reads
        /// userPassword and userDomain straight from these fields.
        /// </summary>
        private string userDomain;
        private string userName;
        private string userPassword;
        /// <summary>
        /// Semicolon-separated OU names; getNodes runs one search per entry, and an empty entry
        /// searches the whole directory.
        /// </summary>
        private string userDNs;
        /// <summary>
        /// Name of an extra directory property loaded for each user and written into the userAlias
        /// element.
        /// </summary>
        private string userAlias;

        /// <summary>
        /// Page_Load event.  Determines if output to XML file or return result as stream.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        protected void Page_Load(object sender, System.EventArgs e)
        {

            try
            {

                // Loads the enabled log levels once, so every later LogTypes.Contains check on
                // this page tests against them.
                CardioLog.API.ErrorLoggers.Log.LogTypes = CardioLog.API.ErrorLoggers.Log.GetLogTypes();

                // The AppSettings indexer returns null for a missing key, so ToString throws and
                // the request ends in the outer catch with an error document.
                bool getRequestParams = ConfigurationManager.AppSettings["getRequestParams"].ToString() == "true";

                if (getRequestParams)
                {
                    //ad connstr param
                    connStr = !string.IsNullOrEmpty(Request.Params["connstr"]) ? Request.Params["connstr"] : "";

                    // Request keys d, u, p, dn and alias map to domain, user name, password, OU
                    // list and alias property, the same keys the appSettings branch reads.
                    userDomain = !string.IsNullOrEmpty(Request.Params["d"]) ? Request.Params["d"] : "";
                    userName = !string.IsNullOrEmpty(Request.Params["u"]) ? Request.Params["u"] : "";
                    userPassword = !string.IsNullOrEmpty(Request.Params["p"]) ? Request.Params["p"] : "";
                    userDNs = !string.IsNullOrEmpty(Request.Params["dn"]) ? Request.Params["dn"] : "";
                    userAlias = !string.IsNullOrEmpty(Request.Params["alias"]) ? Request.Params["alias"] : "";

                }
                else
                {
                    //ad connstr param
                    connStr = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["adConnstr"]) ? ConfigurationManager.AppSettings["adConnstr"] : "";

                    userDomain = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["d"]) ? ConfigurationManager.AppSettings["d"] : "";
                    userName = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["u"]) ? ConfigurationManager.AppSettings["u"] : "";
                    userPassword = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["p"]) ? ConfigurationManager.AppSettings["p"] : "";
                    userDNs = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["dn"]) ? ConfigurationManager.AppSettings["dn"] : "";                    
                    userAlias = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["alias"]) ? ConfigurationManager.AppSettings["alias"] : "";
                    
                }

                // Checked before any output or directory work, so a missing connection string
                // always produces the error document.
                if (connStr == "")
                {
                    throw new ApplicationException("Missing active directory connection string parameter");
                }

                // Any output value other than "file", including no value, streams the XML into the
                // response; "file" leaves outputTreeToFile true and writes to the configured file.
                if(!(Request.Params["output"] == "file"))
                {
                    outputTreeToFile = false;
                    Response.ContentEncoding = Encoding.UTF8;
                    Response.ContentType = "text/xml";
                    // With buffering on, the Response.Clear in the catch can drop a partly written
                    // tree before the error document is written.
                    Response.Buffer = true;
                }
                else
                {
                    Response.Buffer = false;
                }

                // Test mode only runs a single search and reports status 0 or -1; no tree is built
                // and xml_writer stays null.
                if (Request.Params["mode"] == "test")
                {
                    try
                    {
                        Test(connStr, userDomain, userName, userPassword);
                        Response.Write("<log><status id='0'><![CDATA[Test connection for " + cdata(connStr) + " finished successfully.]]></status></log>");
                    }
                    catch (Exception ex)
                    { 
                        // This inner catch keeps a failed test out of the outer catch, so it is
                        // reported but not written to the error log.
                        Response.Write("<log><status id='-1'><![CDATA[" + cdata(ex.Message) + "]]></status></log>");
                    }
                }
                else
                {
                    createTree(connStr, userDomain, userName, userPassword, userAlias, userDNs);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The empty catch around logging makes sure a failing log write does not stop
                    // the error document from being sent.
                    if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error))
                    {
                        WriteLog(ex.Message, CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Failure, ex.StackTrace);
                    }
                }
                catch { }
                
                // the tree written so far goes out before the response is cleared, not after the error
                if (xml_writer != null)
                {
                    xml_writer.Close();
                    xml_writer = null;
                }
                // Clears only what is still buffered; in file mode, with buffering off, nothing
                // written earlier can be taken back.
                Response.Clear();
                // cdata keeps a "]]>" inside the message from ending the section early.
                Response.Write("<log><status id='-1'><![CDATA[" + cdata(ex.Message) + "]]></status></log>");
            }
            finally
            {
                //Clean up.
                if (xml_writer != null)
                {
                    // The catch has already closed and nulled the writer, so this close only runs
                    // on success; it flushes the finished document to the file or the response.
                    xml_writer.Close();
                }
            }
        }
        /// <summary>
        /// Creates a tree document.
        /// </summary>
        /// <param name="connStr">Ldap connection string.</param>
        /// <param name="domainName">Domain name</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="userAlias">Property used as the user alias.</param>
        /// <param name="userOUs">Semicolon separated list of Organizational Units.</param>
        private void createTree(string connStr, string domainName, string userName,
                                string password, string userAlias, string userOUs)
        {
            try
            {                
                if (outputTreeToFile)
                {
                    // XmlTextWriter creates or overwrites the file at outputFilePath; a missing
                    // setting throws here before any XML is written.
                    xml_writer = new XmlTextWriter(ConfigurationManager.AppSettings["outputFilePath"].ToString(), Encoding.UTF8);
                }
                else
                {
                    xml_writer = new XmlTextWriter(Response.OutputStream, Encoding.UTF8);
                }

                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                {
                    WriteLog("Start write document", CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                }

                // The document is <tree><users><user>…</user></users></tree>; getNodes writes the
                // users element and everything inside it.
                xml_writer.WriteStartDocument();
                xml_writer.WriteStartElement("tree");

                getNodes(connStr, domainName, userName, password, userAlias, userOUs);

                xml_writer.WriteEndElement();
                xml_writer.WriteEndDocument();

                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                {
                    WriteLog("End write document", CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                }
            }
            catch (Exception ex)
            {
                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error))
                {
                    WriteLog(ex.Message, CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Failure, ex.StackTrace);
                }
                // Rethrown so Page_Load can send the error document; with Error logging on, the
                // same failure is logged by getNodes, here, and again in Page_Load.
                throw ex;
            }

        }
        /// <summary>
        /// Reads logFilePath on every call; any failure is rethrown to the caller, which is why
        /// Page_Load's catch wraps its own call in an empty catch.
        /// </summary>
        public static void WriteLog(string entry, CardioLog.API.ErrorLoggers.Log.LogLevelTypes logLevel, CardioLog.API.ErrorLoggers.Log.LogStatusTypes logStatus, string stackTrace)
        {
            try
            {
                //Gets the path of the log file from the web.config.
                string filepath = ConfigurationManager.AppSettings["logFilePath"].ToString();
                CardioLog.API.ErrorLoggers.Log.WriteLog(entry, logLevel, logStatus, stackTrace, filepath);
            }
            catch (Exception ex) { throw ex; }
        }
        /// <summary>
        /// Creates the Ldap Connection path.
        /// </summary>
        /// <param name="directory">Directory string.  ie. MYSERVER</param>
        /// <param name="OU">Organizational Unit string.  ie. BAC</param>
        /// <returns></returns>
        private string CreatePath(string directory, string OU)
        {
            StringBuilder path = new StringBuilder("LDAP://" + ConfigurationManager.AppSettings["adServer"]);
            bool isFirst = true;

            //This step creates the path to the OU
            if (!string.IsNullOrEmpty(OU))
            {
                // This is the first component, so isFirst is always true here and no comma goes
                // before the ou= part.
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    path.Append(",");
                }
                path.AppendFormat("ou={0}", OU);
            }

            //Fills the path with ou=XXX and dc=XXX
            //loops through sections of the Ldap connection string
            foreach (string dc in directory.Split('.'))
            {
                //Lose the starting comma (,)
                if (isFirst)
                {
                    isFirst = false;
                }
                //However put it in otherwise
                else
                {
                    path.Append(",");
                }
                path.AppendFormat("dc={0}", dc);
            }
            return path.ToString();
        }

        public string CreateConfigurationPath(string directory)
        {
            StringBuilder path = new StringBuilder("LDAP://" + (ConfigurationManager.AppSettings["adServer"] ?? directory + "/"));
            bool isFirst = true;
            
            
                //Lose the starting comma (,)
                if (isFirst)
                {
                    // isFirst is cleared by the fixed cn= part, so every dc= part that follows
                    // gets a leading comma.
                    isFirst = false;
                }
                //However put it in otherwise
                else
                {
                    path.Append(",");
                }
                path.AppendFormat("cn=partitions,cn=configuration");
            
            //Fills the path with ou=XXX and dc=XXX
            //loops through sections of the Ldap connection string
            foreach (string dc in directory.Split('.'))
            {
                //Lose the starting comma (,)
                if (isFirst)
                {
                    isFirst = false;
                }
                //However put it in otherwise
                else
                {
                    path.Append(",");
                }
                path.AppendFormat("dc={0}", dc);
            }
            return path.ToString();
        }
        private string CreateDomainDN(string directory)
        {
            StringBuilder path = new StringBuilder();
            bool isFirst = true;

            //Fills the path with dc=XXX
            //loops through sections of the Ldap connection string
            foreach (string dc in directory.Split('.'))
            {
                //Lose the starting comma (,)
                if (isFirst)
                {
                    isFirst = false;
                }
                //However put it in otherwise
                else
                {
                    path.Append(",");
                }
                path.AppendFormat("dc={0}", dc);
            }

            

            return path.ToString();
        }
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                // Each filter special character becomes a backslash and its two hex digits, e.g.
                // "a*(b)" becomes "a\2a\28b\29", so a value cannot change the filter's structure.
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        // text for a CDATA section: a "]]>" in it is split across two sections
        private static string cdata(string text)
        {
            // Example: "x]]>y" becomes "x]]]]><![CDATA[>y". The first section ends after "x]]" and
            // a new one starts with ">y", so the reader gets back the original text.
            return text.Replace("]]>", "]]]]><![CDATA[>");
        }
        private string GetDomainName(string connStr, string domainName, string userName,
                                string password)
        {
            try
            {

                System.DirectoryServices.DirectoryEntry entry = null;
                // Searches the configuration partition, where each crossRef object links a
                // domain's naming context to its NetBIOS name.
                string path = CreateConfigurationPath(connStr);

                if (string.IsNullOrEmpty(userName))
                {
                    entry = new DirectoryEntry(path);
                }
                else
                {
                    // Unlike Connect, the user name is passed without a DOMAIN\ prefix.
                    entry = new DirectoryEntry(path, userName, password);
                }

                System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(entry);
                searcher.Filter = "(&(objectCategory=crossref)" +
                    "(nCname=" + EscapeLdapFilterValue(CreateDomainDN(connStr)) + "))";
                searcher.PropertiesToLoad.Add("nETBIOSName");
                
                // FindOne returns null when no crossRef matches; the next line then throws, and
                // the catch supplies the fallback name.
                System.DirectoryServices.SearchResult sr = searcher.FindOne();
                System.DirectoryServices.DirectoryEntry de = sr.GetDirectoryEntry();
                
                // The value is read through a new DirectoryEntry, not from the loaded search
                // properties, so a missing nETBIOSName also ends in the fallback.
                return (de.Properties["nETBIOSName"].Value.ToString());
            }
            catch (System.Exception)
            {
                // Any failure falls back to the domain of the account the process or impersonated
                // thread is running as.
                return Environment.UserDomainName;
            }
        }
        /// <summary>
        /// Connects to the AD
        /// </summary>
        /// <param name="connStr">Directory string.  ie. MYSERVER</param>
        /// <param name="domainName">Domain name</param>
        /// <param name="userName">Username</param>
        /// <param name="password">Password</param>
        /// <param name="OU">Organizational Unit string.  ie. BAC</param>
        /// <returns></returns>
        private DirectoryEntry Connect(string connStr, string domainName, string userName,
                                string password, string OU)
        {
            try
            {
                System.DirectoryServices.DirectoryEntry entry = null;
                // No server is contacted yet; DirectoryEntry binds on first use, so bind failures
                // mostly show up at the search and not in this catch.
                string path = CreatePath(connStr, OU);

                if (string.IsNullOrEmpty(userName))
                {
                    entry = new DirectoryEntry(path);
                }
                else
                {
                    entry = new DirectoryEntry(path, domainName.ToUpper() + "\\" + userName, password);
                }
                
                return entry;

            }
            catch (System.Exception ex)
            {
                throw new ApplicationException("Failed to connect to Active Directory '" + connStr + "'. Server error: " + ex.Message);
            }
        }

        private void Test(string connStr, string domainName, string userName,
                                string password)
        {
            try
            {
                System.DirectoryServices.DirectoryEntry entry = Connect(connStr, domainName, userName, password, "");
                DirectorySearcher searcher = new DirectorySearcher(entry);
                searcher.Filter = "(objectCategory=user)";
                searcher.PropertiesToLoad.Add("displayName");
                // The result is ignored; FindOne only forces a bind and one search, and any error
                // is rethrown with the "Test connection failed" prefix.
                searcher.FindOne();
                
            }
            catch (System.Exception ex)
            {
                throw new ApplicationException("Test connection failed with error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Gets name identifying a user's primary group
        /// </summary>
        private string GetPrimaryGroup(SearchResult result)
        {
            // Obtain DirectoryEntry for the SearchResult.
            DirectoryEntry directoryEntry = result.GetDirectoryEntry();

            // If the property cannot be found, return null.
            if (directoryEntry == null ||
                directoryEntry.Properties["primaryGroupId"] == null ||
                directoryEntry.Properties["primaryGroupId"].Count == 0)
            {
                // Null here and for unknown IDs makes getNodes write an empty first entry in the
                // memberOf list.
                return null;
            }

            // Obtain primaryGroupID from the user object.
            int primaryGroupID = int.Parse(directoryEntry.Properties["primaryGroupId"][0].ToString());

            // Determine the name based on the primaryGroupID.
            switch (primaryGroupID)
            {
                // Only these four primaryGroupID values map to names; any other ID gives null.
                case 513: return "Domain Users";
                case 514: return "Domain Guests";
                case 515: return "Domain Computers";
                case 516: return "Domain Controllers";
                default: return null;
            }
        }

        /// <summary>
        /// Gets the nodes from from the AD and output it to the XML.
        /// </summary>
        /// <param name="connStr">Directory string.  ie. MYSERVER</param>
        /// <param name="domainName">Domain name</param>
        /// <param name="userName">Username</param>
        /// <param name="password">Password</param>
        /// <param name="userAlias">Property used as the user alias</param>
        /// <param name="userOUs">semicolon separated list of OU</param>
        private void getNodes(string connStr, string domainName, string userName,
                    string password, string userAlias, string userOUs)
        {
            DirectoryEntry entry = null;
            DirectorySearcher searcher = null;
            SearchResultCollection result = null;

            try
            {
                // One <users> element holds the users of every OU; it is closed after the loop.
                xml_writer.WriteStartElement("users");

                bool impersonate = ConfigurationManager.AppSettings["impersonate"].ToString() == "true";

                //support impersonation of the worker thread
                if (impersonate && !(userName == "") && !(userPassword == "") && !(userDomain == ""))
                {
                    ChangeExeAcctUtil impUtil = new ChangeExeAcctUtil();
                    // When the logon succeeds the current thread runs as that account from here
                    // on, and currentUser below reports it; when it fails, Impersonate returns
                    // null and the thread keeps its account.
                    impUtil.Impersonate(userName, userPassword, userDomain);
                }

                string currentUser = WindowsIdentity.GetCurrent().Name;

                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                {
                    WriteLog("Start loading users from AD (with the user account " + currentUser+ " credentials)", CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                }
                                
                //could be also empty for a full directory search
                string[] AD_OUs = userOUs.Split(';');

                foreach(string OU in AD_OUs)
                {
                    if (OU != "")
                    {
                        if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                        {
                            WriteLog("Start loading from OU: " + OU, CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                        }
                    }
                    else
                    {
                        if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                        {
                            WriteLog("Start loading from entire directory", CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                        }
                    }

                    // The NetBIOS name is looked up only while domainName is empty, so normally
                    // once, and it prefixes every account and group name written below.
                    if (domainName == string.Empty)
                    {
                        domainName = GetDomainName(connStr, domainName, userName, password);
                    }

                    // entry and searcher are replaced on each OU pass; the finally block works on
                    // whatever objects the last pass left.
                    entry = Connect(connStr, domainName, userName, password, OU);
                    searcher = new DirectorySearcher(entry);
                    /* The Filter property can accept any valid LDAP filter, including queries
                           for particular attributes or patterns of attributes, or custom extended
                           queries.*/
                    searcher.PageSize = CardioLog.API.Util.ADServerPageSize;
                    // Paging values come from CardioLog.API.Util; a page size above zero makes
                    // FindAll fetch the results in pages.
                    searcher.ServerPageTimeLimit = System.TimeSpan.FromSeconds(CardioLog.API.Util.ADServerPageTimeLimit);
                    // Matches every user object; the loaded properties shape the search results,
                    // while most values below are read through each result's own DirectoryEntry.
                    searcher.Filter = "(objectCategory=user)";
                    searcher.PropertiesToLoad.Add("displayName");
                    searcher.PropertiesToLoad.Add("mail");

                    if (userAlias != null && userAlias != "")
                    {
                        searcher.PropertiesToLoad.Add(userAlias);
                    }
                    searcher.PropertiesToLoad.Add("memberOf");

                    // The using disposes each OU's result collection; the finally block disposes
                    // the last one again.
                    using (result = searcher.FindAll())
                    {
                        // Iterate through every result and create the XML nodes.
                        foreach (SearchResult entryResult in result)
                        {
                            DirectoryEntry child = entryResult.GetDirectoryEntry();
                            try
                            {
                                /* Verify a user exists before adding it to the xml*/
                                if (child.Properties["samaccountname"] == null || child.Properties["samaccountname"].Count == 0)
                                {
                                    // Entries without a sAMAccountName are skipped and write no
                                    // element.
                                    continue;
                                }
                                string userDisplayName = "";

                                if (child.Properties["displayname"].Value == null || child.Properties["displayname"].Count == 0)
                                {
                                    // Name is the relative name, e.g. "CN=Some User"; removing the
                                    // first three characters gives "Some User".
                                    userDisplayName = child.Name.Remove(0, 3);
                                }
                                else
                                {
                                    userDisplayName = child.Properties["displayname"].Value.ToString();
                                }

                                // An empty display name gets the same fallback as a missing one.
                                if (userDisplayName == "")
                                {
                                    userDisplayName = child.Name.Remove(0, 3);
                                }

                                string userCustomAlias = "";
                                // A missing alias or mail value is written as an empty string.
                                if (child.Properties[userAlias].Value != null)
                                {
                                    userCustomAlias = child.Properties[userAlias].Value.ToString();
                                }
                                string userMail = "";
                                if (child.Properties["mail"].Value != null)
                                {
                                    userMail = child.Properties["mail"].Value.ToString();
                                }

                                string userMemberOf = "";

                                StringBuilder userMemberOfBuilder = new StringBuilder();

                                string primaryGroup = "";
                                //primary group
                                primaryGroup = GetPrimaryGroup(entryResult);
                                if (!string.IsNullOrEmpty(primaryGroup))
                                {
                                    // Example: primary group "Domain Users" in domain DOM becomes
                                    // "DOM\Domain Users".
                                    primaryGroup = domainName + "\\" + primaryGroup;
                                }
                                // Always appends, so a null primary group leaves a leading ";" and
                                // the builder is never empty.
                                userMemberOfBuilder.AppendFormat("{0};", primaryGroup);
                                //groups that the users is member of
                                if (entryResult.Properties["memberOf"] != null)
                                {
                                    int totalCount = entryResult.Properties["memberOf"].Count;                                    
                                    for (int x = 0; x < totalCount; x++)
                                    {
                                        string group = (string)entryResult.Properties["memberOf"][x];
                                        int indexEqual = group.IndexOf("=", 1);
                                        int indexComma = group.IndexOf(",", 1);
                                        if (-1 == indexEqual)
                                        {
                                            break;
                                        }
                                        // Takes the first RDN value. Example: "CN=Sales
                                        // Team,OU=Groups,DC=a,DC=b" has '=' at 2 and ',' at 13, so
                                        // Substring(3, 10) gives "Sales Team". A value with no '='
                                        // ends the loop and drops the groups after it.
                                        string groupName = group.Substring(indexEqual + 1, (indexComma - indexEqual) - 1);
                                        // Single quotes in group names are written as double
                                        // quotes.
                                        groupName = groupName.Replace("'", "\"");
                                        groupName = domainName + "\\" + groupName;
                                        userMemberOfBuilder.AppendFormat("{0};", groupName);                                      
                                    }
                                }

                                    if (userMemberOfBuilder.Length > 0)
                                    {
                                        // Drops the trailing ";". Examples: null primary group
                                        // with groups A and B gives ";DOM\A;DOM\B"; null primary
                                        // group with no groups gives "".
                                        userMemberOfBuilder.Remove(userMemberOfBuilder.Length - 1, 1);
                                        userMemberOf = userMemberOfBuilder.ToString();
                                    }

                                //write the all of the node attributes
                                xml_writer.WriteStartElement("user");
                                                                
                                xml_writer.WriteStartElement("accountName");
                                // The account name is written as DOMAIN\sAMAccountName, using the
                                // looked-up NetBIOS name.
                                xml_writer.WriteCData(domainName + "\\" + child.Properties["samaccountname"][0].ToString());
                                xml_writer.WriteEndElement();
                                
                                xml_writer.WriteStartElement("displayName");
                                xml_writer.WriteCData(userDisplayName);
                                xml_writer.WriteEndElement();

                                xml_writer.WriteStartElement("userAlias");
                                xml_writer.WriteCData(userCustomAlias);
                                xml_writer.WriteEndElement();
                                                                
                                xml_writer.WriteStartElement("userMail");
                                xml_writer.WriteCData(userMail);
                                xml_writer.WriteEndElement();
                                                                
                                xml_writer.WriteStartElement("memberOf");
                                xml_writer.WriteCData(userMemberOf);
                                xml_writer.WriteEndElement();

                                xml_writer.WriteEndElement();
                            }
                            catch (COMException)
                            {
                            }                                    
                            catch (InvalidOperationException)
                            {
                            }
                            catch (NotSupportedException )
                            {
                            }
                            catch (Exception ex)
                            {
                                // Any exception other than the three silently skipped types stops
                                // the whole tree: every readable property and the original
                                // exception go into an ApplicationException that the outer catch
                                // logs and rethrows.
                                string ldapEntryReport = "";
                                try
                                {
                                    ldapEntryReport = "UserEntry: " + child.ToString() + "\nName:      " + child.Name + "\nProps:\n";
                                    Collections.IEnumerator pie = child.Properties.PropertyNames.GetEnumerator();
                                    while (pie.MoveNext())
                                    {
                                        if (pie.Current is string)
                                        {
                                            // Just in case another type can get added
                                            ldapEntryReport += (pie.Current) + " = " + child.Properties[(string)pie.Current].Value.ToString() + "\n";
                                        }
                                    }
                                }
                                catch
                                {
                                    // A property that cannot be read stops the listing but keeps
                                    // the report text gathered so far.
                                    ldapEntryReport += "Failed to enumerate properties\n";
                                }
                                ldapEntryReport += "\n\n" + ex.ToString();
                                throw new ApplicationException(ldapEntryReport
                                    + Environment.NewLine + " Stack Trace: " + ex.StackTrace);
                            }
                            finally
                            {
                                // not closed: Mono gives every result the search's own connection, which Close() would end
                            }
                        }
                    }
                }

                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info))
                {
                    WriteLog("End loading execution", CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Info, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Success, null);
                }


                // Closes <users>; createTree then closes <tree> and the document.
                xml_writer.WriteEndElement();
                
            }
            catch (Exception ex)
            {
                if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error))
                {
                    WriteLog(ex.Message, CardioLog.API.ErrorLoggers.Log.LogLevelTypes.Error, CardioLog.API.ErrorLoggers.Log.LogStatusTypes.Failure, ex.StackTrace);
                }
                // Rethrown so createTree and Page_Load can log it and send the error document.
                throw ex;
            }
            finally
            {
                // Releases the directory objects left by the last OU pass, even when the search
                // failed.
                if (entry != null)
                {
                    entry.Close();
                }
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (result != null)
                {
                    result.Dispose();
                }
            }
        }
    }

}
