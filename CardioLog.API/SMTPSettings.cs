namespace CardioLog.API
{
	/// <summary>
	/// The administrator's mail settings: the SMTP parameters of the report scheduler handler (CardioLogScheduler).
	/// </summary>
	public class SMTPSettings
	{
		#region Members

		private string m_SMTPMailServer;
		private string m_SMTPUser;
		private string m_SMTPPassword;
		private string m_SMTPRecipients;

		#endregion

		/// <summary>
		/// Loads the settings; a missing one is null.
		/// </summary>
		public SMTPSettings()
		{
			int handlerId = Handlers.GetHandlerIDByName("CardioLogScheduler");
			m_SMTPMailServer = HandlersParams.Get(handlerId, "SMTPMailServer");
			m_SMTPUser = HandlersParams.Get(handlerId, "SMTPUser");
			m_SMTPPassword = HandlersParams.Get(handlerId, "SMTPPassword");
			m_SMTPRecipients = HandlersParams.Get(handlerId, "SMTPRecipients");
		}

		#region Props

		/// <summary>The server, "host" or "host:port".</summary>
		public string SMTPMailServer
		{
			get { return m_SMTPMailServer; }
		}

		public string SMTPUser
		{
			get { return m_SMTPUser; }
		}

		public string SMTPPassword
		{
			get { return m_SMTPPassword; }
		}

		/// <summary>The administrators' addresses, separated by ';'.</summary>
		public string SMTPRecipients
		{
			get { return m_SMTPRecipients; }
		}

		#endregion
	}
}
