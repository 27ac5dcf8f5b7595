/*
 * Pulls usage events from one or more remote collector endpoints into the local store when the
 * service is activated. InitParameters keeps the settings, and ActivateService checks the license
 * and then runs TransferEvents. For each collector, TransferEvents asks for a count and the lowest
 * waiting id, then fetches events block by block over HTTP. It hands each event to
 * HandleEvent.HandleLog and tells the collector which ids were received. One XmlDocument is shared
 * by every request, so the error handler in ActivateService inspects whatever response was loaded
 * last. After all collectors are done, the run time is saved as the LastRun global setting.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using CardioLog.API;

namespace CardioLog.Services.SystemServices
{
	public class OffsiteAgent : Handler 
	{
		/// <summary>
		/// Splits offsiteUrl and bulkSize into lists matched by position; for example, "a*b" with
		/// "100*50" gives collector b a bulk size of 50.
		/// </summary>
		private const char C_SEPERATOR = '*';

		private NameValueCollection m_Params = null;
		private bool m_Verbose;
		private bool m_StatusVerbose;
		private string m_OffsiteUrl = "";
		private string m_BulkSize = "";

		public OffsiteAgent() 
		{
		}

		#region IService Members

		public override void InitParameters(System.Collections.Specialized.NameValueCollection parametersList)
		{
			m_Params = parametersList;
			// Convert.ToInt32 returns 0 for a missing (null) entry, so an absent flag means off; a
			// non-numeric value throws FormatException.
			m_Verbose = (Convert.ToInt32(parametersList["verbose"]) == 1);
			m_StatusVerbose = (Convert.ToInt32(parametersList["statusVerbose"]) == 1);

			if (parametersList["offsiteUrl"] != null)
				m_OffsiteUrl = parametersList["offsiteUrl"];

			if (parametersList["bulkSize"] != null)
				m_BulkSize =  parametersList["bulkSize"];
		}

		protected override void ActivateService()
		{

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				if ( ! API.ProductLicense.ProductFeatures.IsValidRemoteUsageDataProcessing)
				{
					throw new Exception("Your product license does not support Remote Usage Data Processing.");
				}
				TransferEvents(doc);
			}
			catch(Exception exp)
			{
				// If the last loaded document has a log root, its status text is logged instead of
				// the exception.
				if (doc != null && doc["log"] != null)
					LogService.WriteToLog(this.ServiceId, doc["log"]["status"].InnerText, true);
				else LogService.WriteToLog(this.ServiceId, "Exception: " + exp.Message + ", Stack Trace: " + exp.StackTrace, true);
			}
            finally
            {                
                // Clipping runs after every activation, whether it succeeded or not; a failure
                // here is swallowed so it cannot replace the outcome logged above.
                try
                { LogService.ClipLogFile(this.ServiceId); }
                catch //try to clip, if it fails continue
                { }                
            }
		}

		/// <summary>
		/// The run behind the licence check: the events waiting at each offsite collector, in blocks of its bulk size,
		/// each block stored and then deleted at the collector; then LastRun.
		/// </summary>
		private void TransferEvents(XmlDocument doc)
		{
			if (m_StatusVerbose)
				LogService.WriteToLog(this.ServiceId , "In extended logs mode");

			if (m_OffsiteUrl != "")
			{
				string[] offsiteUrls = m_OffsiteUrl.Split(C_SEPERATOR);
				string[] bulkSizes = m_BulkSize.Split(C_SEPERATOR);
				for (int cnt = 0; cnt < offsiteUrls.Length; cnt++)
				{
					if (offsiteUrls[cnt] != "")
					{
						if (m_Verbose)
							LogService.WriteToLog(this.ServiceId, "Offsite url is " + offsiteUrls[cnt] + " and bulk size is " + bulkSizes[cnt]);

						//Get count
						LoadFromUrl(doc, offsiteUrls[cnt] + "?requestType=count");
						// The count response has an offsite root holding count and, when count is
						// above zero, min, the lowest waiting id.
						int count = Convert.ToInt32(doc["offsite"]["count"].InnerText);

						if (m_Verbose)
							LogService.WriteToLog(this.ServiceId, "Offsite count is " + count.ToString());

						//check if there's new events
						if (count > 0)
						{
							int minId = Convert.ToInt32(doc["offsite"]["min"].InnerText);
							if (m_Verbose)
								LogService.WriteToLog(this.ServiceId, "Starting event transfer...");

							//initialize referrers fixing hashTable
							Hashtable referrersIdFix = new Hashtable();
							// referrersIdFix, declared above, maps each collector EventLogId to
							// the local id that HandleLog returned. It lives across all blocks of
							// this collector, so RI and AlterEvent values that point at earlier
							// events can be rewritten to local ids.
							string currentId = "";

							if (Convert.ToInt32(bulkSizes[cnt]) <= 0)
								bulkSizes[cnt] = "1";
							
							// The number of blocks is count divided by bulk size, rounded to even
							// at .5, plus one because of the <=. For example, with count 250 and
							// bulk 100, Round(2.5) is 2, so blocks i = 0, 1 and 2 run.
							for (int i = 0; i <= (int)(Math.Round(Convert.ToDouble(count) / Convert.ToDouble(Convert.ToInt32(bulkSizes[cnt])),0)); i++)
							{
								string from, to;

								string localFrom = (i * Convert.ToInt32(bulkSizes[cnt])).ToString();
								string localTo = ((i+1) * Convert.ToInt32(bulkSizes[cnt])).ToString(); 

								// Requested ranges are offsets from minId; with minId 1000 and
								// bulk 100, block 1 asks for 1100 to 1200. localFrom and localTo
								// are the same offsets counted from zero and appear only in log
								// lines.
								from = (minId + i * Convert.ToInt32(bulkSizes[cnt])).ToString();
								to = (minId + (i+1) * Convert.ToInt32(bulkSizes[cnt])).ToString();

								// Both bounds start at the extremes so the first stored id
								// replaces them. If no event in the block is stored, they keep the
								// Int32 bounds and are sent unchanged in the received request.
								long minIdFromOffsite = Int32.MaxValue;
								long maxIdFromOffsite = Int32.MinValue;

								Hashtable eventLogHashTable = new Hashtable();

								try
								{
									//Request Events
									if (m_StatusVerbose)
										LogService.WriteToLog(this.ServiceId, "Requesting events...");
									HttpWebRequest request = (HttpWebRequest)WebRequest.Create(offsiteUrls[cnt] + "?requestType=retrieve&from=" + from + "&to=" + to);

									// The request goes out with the process's default Windows
									// credentials.
									request.Credentials = CredentialCache.DefaultCredentials;
									request.Accept = "text/xml";

									HttpWebResponse response = (HttpWebResponse) request.GetResponse();
									StreamReader breader = new StreamReader(response.GetResponseStream());

									//Load Events XML
									if (m_StatusVerbose)
										LogService.WriteToLog(this.ServiceId, "Loading events xml...");
									// The body is HTML-decoded before parsing, so entity-encoded
									// markup in the response becomes real XML.
									doc.LoadXml(HttpUtility.HtmlDecode(breader.ReadToEnd()));
									response.Close();
									if (m_StatusVerbose)
										LogService.WriteToLog(this.ServiceId, "Events " + from + " to " + to + " retrieved");

									// Each child of offsite is one event, and each of that event's
									// children is one parameter, named by its element name.
									if (doc["offsite"].ChildNodes != null && doc["offsite"].InnerXml != "")
									{
										foreach(XmlNode node in doc["offsite"])
										{
											NameValueCollection eventParams = new NameValueCollection();
											foreach (XmlNode parameterNode in node)
											{
												if (parameterNode.Name.ToLower() == "ri")
												{
													// An unknown referrer id is logged, and RI is left
													// out rather than passing the collector's id
													// through.
													if (referrersIdFix[parameterNode.InnerText] == null)
														LogService.WriteToLog(this.ServiceId, "Error while fixing referrer event Ids", true);
													else											
														eventParams["RI"] = referrersIdFix[parameterNode.InnerText].ToString();
												}
												else if (parameterNode.Name.ToLower() == "alterevent")
												{
													if (referrersIdFix[parameterNode.InnerText] == null)
														LogService.WriteToLog(this.ServiceId, "Error while fixing alter event Ids", true);
													else											
														eventParams["AlterEvent"] = referrersIdFix[parameterNode.InnerText].ToString();
												}
												else
													eventParams.Add(parameterNode.Name, parameterNode.InnerText);

											}

											// If EventLogId is absent, the access throws and the
											// rest of the block goes to the catch below.
											currentId = eventParams["EventLogId"].ToString();
											if (m_StatusVerbose)
												LogService.WriteToLog(this.ServiceId, "After processing event id " + currentId);

											//Insert Event to DB
											string error;
											EventLog el = HandleEvent.HandleLog(eventParams, out error);

											if (m_StatusVerbose)
												LogService.WriteToLog(this.ServiceId, "After inserting event id " + currentId);

											// Only events stored without error are mapped and set
											// the bounds of the range to delete. Hashtable.Add
											// throws on a repeated EventLogId, which sends the
											// rest of the block to the catch.
											if (error == "")
											{
												referrersIdFix.Add(currentId, el.Id);
												eventLogHashTable.Add(currentId, el.Id);
											}
											else if (m_Verbose)
												LogService.WriteToLog(this.ServiceId, "Failed to handle event id " + currentId + " , Error: " + error, true);
											
										}
										
										//Calculate Min and Max id from offsite
										if (m_StatusVerbose)
											LogService.WriteToLog(this.ServiceId, "Processing events hashtable");
										
										foreach(string key in eventLogHashTable.Keys)
										{
											long eventId = Convert.ToInt64(key);
											if (minIdFromOffsite > eventId)
												minIdFromOffsite = eventId;
											if (maxIdFromOffsite < eventId)
												maxIdFromOffsite = eventId;
										}


										if (m_Verbose)
											LogService.WriteToLog(this.ServiceId, "Events from " + localFrom + " to " + localTo + " transfered successfully, deleting from Offsite event id from " + minIdFromOffsite + " to " + maxIdFromOffsite);
										//Delete events from offsite
										LoadFromUrl(doc, offsiteUrls[cnt] + "?requestType=received&from=" + minIdFromOffsite.ToString() + "&to=" + maxIdFromOffsite.ToString());

										// The received response has a status root; a value other
										// than success is reported only in verbose mode, and the
										// run carries on.
										if (m_Verbose && doc["status"].InnerText != "success")
											LogService.WriteToLog(this.ServiceId, "Deleting from Offsite failed");

										if (m_StatusVerbose)
											LogService.WriteToLog(this.ServiceId, "Events " + minIdFromOffsite.ToString() + " to " + maxIdFromOffsite.ToString() + " deleted");
									}
									eventLogHashTable.Clear();
								}
								catch(Exception exp)
								{
									// A failed block is logged and skipped; later blocks still
									// run, and no received request is sent for the failed one.
									LogService.WriteToLog(this.ServiceId, exp.Message, true);
									LogService.WriteToLog(this.ServiceId, "Failed to transfer events from " + localFrom + " to " + localTo, true);
								}
							}
							if (m_Verbose)
								LogService.WriteToLog(this.ServiceId, "Done.");
						}
						else if (m_Verbose)
							LogService.WriteToLog(this.ServiceId, "No events to transfer.");
					}
				}
				// LastRun is written once per activation, after all collectors, as local time in
				// sortable "s" format. It is skipped if an exception escapes outside the per-block
				// handler.
				GlobalSettings offsiteAgentGS = new GlobalSettings("OffsiteAgent","LastRun");
				offsiteAgentGS.Value = System.DateTime.Now.ToString("s");
				offsiteAgentGS.Update();
				
			}
			else if (m_Verbose)
				LogService.WriteToLog(this.ServiceId, "Parameter offsiteUrl is missing");
		}

		/// <summary>
		/// Loads a collector response straight from the URL into the shared document. DTDs are
		/// parsed, but with no resolver set, external ones are not fetched.
		/// </summary>
		private static void LoadFromUrl(XmlDocument doc, string url)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Parse;
			settings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(url, settings))
			{
				doc.Load(reader);
			}
		}

		#endregion
	}
}
