/*
 * Runs one maintenance pass after checking the product license. It combines the blacklist filter
 * with the monitored-sources filter, archives events, checks the monthly page-view quota and
 * collects SQL statistics. For one edition it also deletes temp reports; it then migrates
 * temporary events through the combined filter and stores LastRun. Quota emails and statistics
 * collection fail quietly, while a failure in archiving, the quota check or migration ends the
 * pass before LastRun is written.
 */
using System;
using CardioLog.API;

namespace CardioLog.Services.SystemServices
{
	public class Maintenance : Handler
	{
		public Maintenance()
		{}

		private System.Collections.Specialized.NameValueCollection m_Params;
		private bool m_Verbose;
        /// <summary>
        /// Kept across activations of this handler instance, so the quota is rebuilt only when the
        /// date test in verifyPageViewsQuota fails.
        /// </summary>
        private PageViewsQuota pvq;

		public override void InitParameters(System.Collections.Specialized.NameValueCollection parametersList)
		{
			m_Params = parametersList;
			m_Verbose = ( Convert.ToInt32(parametersList["verbose"]) == 1 ) ? true : false;
		}

        private void collectSQLStatistics()
        {
            try
            {
                // Statistics are optional: a failure is logged only in verbose mode and the pass
                // carries on.
                SQLStats.CollectSQLStatistics();
            }
            catch (Exception ex)
            {
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId,
                    "Failed to collect SQL statistics. (Exception: " + ex.Message + ")");
                }
            }
        }   

        private void verifyPageViewsQuota()
        {
            // The cached pvq is reused only when decrypting its QueryDate gives GetYearMonth of
            // now followed by ConvertToDoubleDigit of today's day, so a quota built on an earlier
            // day is replaced at the next pass.
            DateTime now;
            // Refreshes the page views quota when it is missing or outdated.
            if (pvq == null || pvq.PageViewsByMonth == null || pvq.QueryDate == null || Crypto.Decrypt(pvq.QueryDate.ToString()) != (CardioLog.API.Util.GetYearMonth(DateTime.Now) + Util.ConvertToDoubleDigit(DateTime.Now.Day.ToString())))
            {
                // Creates a new page views quota for the current month.
                now = DateTime.Now;
                // The new quota spans DateUtil.GetMonthFloor(now) to now.
                pvq = new PageViewsQuota(DateUtil.GetMonthFloor(now), now);
            }
            // Exceeded is tested first, so at most one alert goes out per pass; nothing records a
            // sent alert, so every pass that finds the limit exceeded emails again.
            if (pvq.IsQuotaExceededThisMonth())
            {
                string message = "You have exceeded your license limit of " + pvq.GetQuota() + " page views per month for " + DateTime.Now.ToString("MMMM") + " " + DateTime.Now.Year + ". Usage events are being quarentined and are not displayed in reports.";

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, message);
                }

                try
                {
                    // Server, credentials and recipients come from SMTPSettings, not from this
                    // handler's parameters.
                    SMTPSettings settings = new SMTPSettings();

                    Util.SendMail(settings.SMTPMailServer, settings.SMTPUser, settings.SMTPPassword, "CardioLog_Services@mail.example",
                    settings.SMTPRecipients, "CardioLog Warning: Page Views Limit Exceeded", message, MessageType.SimpleMessage);
                }
                catch (Exception ex)
                {
                    // A failed email is logged only in verbose mode and does not stop the
                    // quarantine below.
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId,
                        "Failed to send an email alert to the system administrator. (Exception: " + ex.Message + ")", true);
                    }
                }
                // Quarantines the usage events.
                EventLog.QuarentineEvents();

            }
            else if (pvq.IsQuotaAlmostExceededThisMonth())
            {
                // Nearing the limit only warns: events are not quarantined in this branch.
                string message = "You have reached " + pvq.PageViewsThisMonthPercentage + "% of your page views quota (" + pvq.GetQuota() + ") for " + DateTime.Now.ToString("MMMM") + " " + DateTime.Now.Year + ".";

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, message);
                }

                try
                {
                    SMTPSettings settings = new SMTPSettings();

                    Util.SendMail(settings.SMTPMailServer, settings.SMTPUser, settings.SMTPPassword, "CardioLog_Services@mail.example",
                    settings.SMTPRecipients, "CardioLog Warning: High Page Views Usage: " + pvq.PageViewsThisMonthPercentage + "%", message, MessageType.SimpleMessage);
                }
                catch (Exception ex)
                {
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId,
                        "Failed to send an email alert to the system administrator. (Exception: " + ex.Message + ")", true);
                    }
                }
            }
        }

		protected override void ActivateService()
		{
			try
			{
                // Without a valid license nothing runs; the message is logged as an error.
                if (!API.ProductLicense.ProductFeatures.IsValidProductLicense)
                {
                    throw new Exception("Missing or invalid product license.");
                }

                string blacklistFilter = CardioLog.API.BlackList.BlackList.GetBlackListFilter();

                string monitoredSourcesFilter = API.SystemSettings.MonitoredSources.GetMonitoredSourcesFilter();

                // With both filters the result is "<blacklist> OR <sources>"; with only monitored
                // sources it is that filter; a lone blacklist filter is kept; with neither, the
                // empty or null value goes to MigrateTempEvents as it is.
                if (monitoredSourcesFilter != "" && monitoredSourcesFilter != null)
                {
                    if (blacklistFilter != "" && blacklistFilter != null)
                    {
                        blacklistFilter = blacklistFilter + " OR " + monitoredSourcesFilter;
                    }
                    else
                    {
                        blacklistFilter = monitoredSourcesFilter;
                    }
                }

				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Starting");
				}

				// Archives the events.
				if (m_Verbose)
				{
					LogService.WriteToLog(ServiceId,"Archiving events...");
				}

				// Archiving runs before the quota check and migration; if it throws, the pass ends
				// here.
				CardioLog.API.EventLog.ArchiveEvents();

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Archiving successful.");
                }
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Verifying page views monthly quota...");
                }
                verifyPageViewsQuota();
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Collecting SQL statistics...");
                }
                collectSQLStatistics();

                // The extra cleanup runs only when the License/ProductName setting matches the
                // lite edition name, compared case-insensitively.
                string productName = CardioLog.API.GlobalSettings.Get("License", "ProductName");

                if (!String.IsNullOrEmpty(productName) && productName.ToLower() == "cardiolog lite")
                {
                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, "Deleting temp reports...");
                    }
                    
                    string resultString = string.Empty;
                    // DeleteTempReports hands back its outcome text through resultString, which is
                    // logged in verbose mode after the refresh.
                    EventLog.DeleteTempReports(out resultString);

                    Util.Refresh("CONTEXT_BASED");

                    if (m_Verbose)
                    {
                        LogService.WriteToLog(ServiceId, resultString);
                    }
                }

                if (m_Verbose && blacklistFilter != "" && blacklistFilter != null) 
				{
					LogService.WriteToLog(ServiceId,"Black List SQL Filter: " + blacklistFilter );
				}

				// Migration comes after the quota check, so it runs after any quarantine done in
				// this pass.
				CardioLog.API.EventLog.MigrateTempEvents(blacklistFilter);

                // update last run
                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Updating last run global setting");
                }

                // LastRun is written only if every step above returned normally.
                GlobalSettings maintenanceGS = new GlobalSettings("Maintenance", "LastRun");

                maintenanceGS.Value = System.DateTime.Now.ToString("s");
                maintenanceGS.Update();

                if (m_Verbose)
                {
                    LogService.WriteToLog(ServiceId, "Finished");
                }
			}
			catch(Exception ex)
			{
				// Errors are logged in every mode, as the other handlers log theirs.
				LogService.WriteToLog(ServiceId,ex.Message, true);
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
	}
}
