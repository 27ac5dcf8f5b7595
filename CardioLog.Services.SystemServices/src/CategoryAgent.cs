/*
 * Builds an XML file of user categories, then runs the category manager's Persist and records
 * LastRun. GetXml writes a <categories> root to the file named by two global settings and adds one
 * fragment per source; sources come from the handler's stored webServiceUrl and webMethodName
 * values, split on '*' and paired by position. URLs containing ".asmx" are called as SOAP methods
 * through WebServiceProxy; others are first sent an encrypted challenge by
 * getUserCategoryServiceName to learn which license feature they need, then fetched by GET. Any
 * source failure aborts GetXml, so Persist and LastRun are skipped.
 */
using System;
using CardioLog.API;
using ProductLicense = CardioLog.API.ProductLicense;
using System.Collections.Specialized;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CardioLog.Services.SystemServices
{
	public class CategoryAgent: Handler
	{
		private bool m_Verbose;
        /// <summary>
        /// Splits both source lists and also the two parts of a challenge reply.
        /// </summary>
        private const char C_SEPERATOR = '*';
        private const string C_USER_CATEGORIES = "Custom User Categories";
        private const string C_AD_CATEGORIES = "AD Categories";
        private const string C_MOSS_SSP_PROFILES = "MOSS SSP Profiles";
		/// <summary>
		/// Web method called on an .asmx source whose slot in webMethodName is empty.
		/// </summary>
		private string C_DEFAULT_METHOD = "GetCategories";
		private System.Collections.Specialized.NameValueCollection m_Params;
        /// <summary>
        /// Used for the SOAP calls through WebServiceProxy as well as the challenge and GET
        /// requests; a webRequestTimeout parameter overrides it.
        /// </summary>
        private int m_WebRequestTimeout = 360 * 60 * 1000; //6 hours in milliseconds

		public CategoryAgent()
		{
		}
 
		public override void InitParameters(System.Collections.Specialized.NameValueCollection parametersList)
		{
			m_Params = parametersList;
			// A missing verbose value converts to 0, so logging stays quiet unless the value is 1.
			m_Verbose = ( Convert.ToInt32(parametersList["verbose"]) == 1 ) ? true : false;

            if (m_Params["webRequestTimeout"] != null)
            {
                m_WebRequestTimeout = Convert.ToInt32(m_Params["webRequestTimeout"]);
            }
		}

		protected override void ActivateService()
		{
			try
			{
				// The run needs at least one of the three features; each source is checked again
				// against its own feature inside GetXml, where a missing one aborts the whole run.
				if (!ProductLicense.ProductFeatures.IsValidUserCategoriesUpdates
                    && !ProductLicense.ProductFeatures.IsValidADCategories
                    && !ProductLicense.ProductFeatures.IsValidMossProfiles)
				{
					throw new Exception("Your product license does not support User Categories Updates.");
				}
				// GetXml must return without throwing before the category manager is created; a
				// failure skips Persist and the LastRun update.
				GetXml();
			
				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId, "Creating category manager");
				}
				CardioLog.API.CategoryManagerXml cm = new CardioLog.API.CategoryManagerXml();

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Persisting");
				}
				// The returned message is logged only when it is non-empty and verbose is on,
				// after LastRun has been written.
				string returnedMessage = cm.Persist();

				// update last run
				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Updating last run global setting");
				}
				GlobalSettings categoryAgentGS = new GlobalSettings("CategoryAgent", "LastRun");
				categoryAgentGS.Value = System.DateTime.Now.ToString("s");
				categoryAgentGS.Update();


				if (m_Verbose && returnedMessage != "")
				{
                    LogService.WriteToLog(ServiceId, returnedMessage);
				}

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Persist finished.");
				}
			}
			catch(Exception ex)
			{
				LogService.WriteToLog(ServiceId, ex.Message, true);
			}
			finally
			{
				try 
				{
					LogService.ClipLogFile(ServiceId);
				}
				catch{}
			}
		}

		private void GetXml()
		{
			GlobalSettings logFilesPathGS = new GlobalSettings("Maintenance", "LogFilesPath");
			GlobalSettings xmlTreeFileNameGS = new GlobalSettings("CategoryAgent", "XmlTreeFileName");
			// The two settings are joined with no separator, so LogFilesPath must end with a path
			// separator. The writer is created, replacing any existing file, before the try block,
			// so an invalid path leaves GetXml without being wrapped.
			XmlTextWriter writer = new XmlTextWriter(logFilesPathGS.Value.Trim() + xmlTreeFileNameGS.Value.Trim(), Encoding.UTF8);
			
			try
			{
				int handlerID = CardioLog.API.Handlers.GetHandlerIDByName("CategoryAgent");
				// Sources are read from the handler's stored parameters, looked up by handler
				// name, not from m_Params.
				string webServicesUrls =  CardioLog.API.HandlersParams.Get(handlerID,"webServiceUrl");
				string webMethodsNames =  CardioLog.API.HandlersParams.Get(handlerID,"webMethodName");

				writer.WriteStartElement("categories");
				if((webServicesUrls != null) && (webServicesUrls != ""))
				{

					string[] urlNames = null;
					// The i-th method name belongs to the i-th URL: with "a.asmx*b.aspx" and
					// "GetList*", a.asmx is called with GetList and b.aspx is fetched by GET, its
					// empty method slot ignored.
					urlNames = webServicesUrls.Split(C_SEPERATOR);
					string[] methodNames = null;
					methodNames = webMethodsNames.Split(C_SEPERATOR);

					for (int i = 0; i < urlNames.Length; i++)
					{
						// Empty entries, such as one after a trailing '*', are skipped.
						if (urlNames[i] != "")
						{
							// The test is case-insensitive and matches ".asmx" anywhere in the
							// URL, query string included.
							if(urlNames[i].ToLower().IndexOf(".asmx") != -1)
							{
                                if (!ProductLicense.ProductFeatures.IsValidUserCategoriesUpdates)
                                {
                                    throw new Exception("Your product license does not support importing custom user categories.");
                                }

								string methodName = C_DEFAULT_METHOD;

								if (methodNames[i] != null && methodNames[i] != "")
								{
									methodName = methodNames[i];
								}

								if (m_Verbose)
								{
									LogService.WriteToLog(ServiceId,"Loading from: " + urlNames[i] + "/" + methodName);
								}

								// Constructing the proxy already downloads the service's WSDL, so
								// an unreachable service can fail here before the method is
								// called.
								WebServiceProxy service = new WebServiceProxy(urlNames[i], methodName, m_WebRequestTimeout);
								string generatedListFromWebMethod = service.CallWebMethod();						
								// CallWebMethod returns the Result element's inner markup, where a
								// string holding XML is still escaped. For a returned string "<c
								// n='R&D'/>" the markup is "&lt;c n='R&amp;D'/&gt;"; decoding
								// gives "<c n='R&D'/>" and the replace turns it into "<c
								// n='R&amp;D'/>".
								generatedListFromWebMethod = System.Web.HttpUtility.HtmlDecode(generatedListFromWebMethod);
								generatedListFromWebMethod = generatedListFromWebMethod.Replace("&" , "&amp;");
								// WriteRaw adds the text unchecked, so a fragment that is not
								// well-formed makes the whole written file not well-formed.
								writer.WriteRaw(generatedListFromWebMethod);
							}
							else
							{
                                if (m_Verbose)
                                {
                                    LogService.WriteToLog(ServiceId, "Loading from: " + urlNames[i]);
                                }

								// The source is classified by its challenge reply; the switch's
								// default covers C_USER_CATEGORIES and any unrecognised name.
								string ch = getUserCategoryServiceName(urlNames[i]);
                                
								switch (ch.Trim())
								{
									case C_AD_CATEGORIES:
                                        if (m_Verbose)
                                        {
                                            LogService.WriteToLog(ServiceId, urlNames[i] + " is an 'AD Categories' web application.");
                                        }
                                        if (!ProductLicense.ProductFeatures.IsValidADCategories)
                                        {
                                            throw new Exception("Your product license does not support the AD Categories web application (AD user attributes).");
                                        }
										break;
									case C_MOSS_SSP_PROFILES:
                                        if (m_Verbose)
                                        {
                                            LogService.WriteToLog(ServiceId, urlNames[i] + " is a 'MOSS SSP Profiles' web application.");
                                        }
                                        if (!ProductLicense.ProductFeatures.IsValidMossProfiles)
                                        {
                                            throw new Exception("Your product license does not support the MOSS SSP Profiles web application.");
                                        }
										break;
									default:
                                        if (m_Verbose)
                                        {
                                            LogService.WriteToLog(ServiceId, urlNames[i] + " is a 'Custom User Categories' web application.");
                                        }
                                        if (!ProductLicense.ProductFeatures.IsValidUserCategoriesUpdates)
                                        {
                                            throw new Exception("Your product license does not support Custom User Categories.");
                                        }
										break;
								}   

								HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlNames[i]);
								request.Credentials = CredentialCache.DefaultCredentials;
								request.Accept = "text/xml";
                                request.Timeout = m_WebRequestTimeout;

								HttpWebResponse response = (HttpWebResponse)request.GetResponse();
								Stream receiveStream = response.GetResponseStream();

								XmlTextReader tempReader = new XmlTextReader(receiveStream);
								// With no resolver the reader fetches no external DTDs or entities
								// named in the response.
								tempReader.XmlResolver = null;

								try
								{
									// Whitespace-only nodes are dropped so they are not copied
									// into the file.
									tempReader.WhitespaceHandling = WhitespaceHandling.None;
					
									// MoveToContent skips any declaration, comments and whitespace
									// to the document element, and WriteNode copies that element
									// with its whole subtree under <categories>.
									tempReader.MoveToContent();
									do
									{
										writer.WriteNode(tempReader, false);
									}
									while(tempReader.Read());
								}
								catch(System.Xml.XmlException xmlEx)
								{
									// XML errors are reported with the line and position where
									// parsing stopped; any other error while copying is rewrapped
									// with its message, and both then pass through the outer catch
									// of GetXml.
									throw new Exception("Web service " + urlNames[i] + " returned an error: Exception object Line, pos: (" + xmlEx.LineNumber + "," + xmlEx.LinePosition + ")");				
								}
								catch(Exception webEx)
								{
									throw new Exception("Web service " + urlNames[i] + " returned an error: " + webEx.Message);
								}
								finally
								{
									// Reader and response are closed on every path, including
									// after a copy error.
									tempReader.Close();
									response.Close();
								}
							}
						}
					}
				}

				writer.WriteEndElement();
				writer.Flush();
			}
			catch(Exception ex)
			{
                // Every failure inside the try, license exceptions included, reaches the caller as
                // an ApplicationException carrying only the message text; the original type and
                // stack trace are dropped.
                throw new ApplicationException("Error catched in GetXml(): " + ex.Message);
			}
			finally
			{
				// The writer is closed on every path, including after a failure.
				writer.Close();
			}
		}

		private static double NextChallenge(RandomNumberGenerator rng)
		{
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            // The four random bytes become a uint, which is divided by uint.MaxValue to give 0..1
            // and multiplied by 1000, so the result is a whole number from 0 to 1000; half of
            // uint.MaxValue yields 500.
            return Math.Round((BitConverter.ToUInt32(bytes, 0) / (double)uint.MaxValue) * 1000);
		}

		private string getUserCategoryServiceName(string url)
		{
            double dgt;
            string encryptedKey;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                dgt = NextChallenge(rng);
                encryptedKey = Crypto.Encrypt(dgt.ToString());
                while (encryptedKey.IndexOf("+") > -1) // make sure there's no "+" in the encrypted key (we don't want the webmethod to turn it into a space), we don't handle spaces.
                {
                    dgt = NextChallenge(rng);
                    encryptedKey = Crypto.Encrypt(dgt.ToString());
                }
            }

            // Uri throws for a relative URL here, outside the try below, so such a URL aborts
            // GetXml rather than falling back to the default name.
            Uri webMethodUrl = new Uri(url);
            string urlToOurWebMethod = url;
            // A URL without a query gains "?key=<k>", while one ending in "?x=1" gains "&key=<k>".
            urlToOurWebMethod += (webMethodUrl.Query == string.Empty) ? "?" : "&";
            urlToOurWebMethod += "key=" + encryptedKey;

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlToOurWebMethod);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = m_WebRequestTimeout;

            string response;

            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        response = reader.ReadToEnd();
                    }
                }

                // A valid reply is "<encrypted answer>*<name>", exactly two parts, where the
                // answer decrypts to seven times the challenge: for a challenge of 143 it must
                // decrypt to 1001. Only then is the name returned.
                string[] ws_response = response.Split(C_SEPERATOR);

                if (ws_response.Length == 2 && (int.Parse(Crypto.Decrypt(ws_response[0])) == (dgt * 7)))
                {
                    return ws_response[1];
                }
                else
                {
                    return C_USER_CATEGORIES;
                }
            }
            catch (System.Net.WebException ex)
            {
                // Transport failures stop the run: they become an ApplicationException and leave
                // GetXml.
                throw new System.ApplicationException(ex.Message);
            }
            catch (Exception)
            {
                // Any other failure, such as a reply that does not decrypt or parse as an integer,
                // counts the source as a custom user categories source.
                return C_USER_CATEGORIES;
            }
		}
	}
}
