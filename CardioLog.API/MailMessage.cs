using System;
using System.Collections;

namespace CardioLog.API
{
	/// <summary>
	/// A mail to send through Smtp: sender, recipients, subject and body.
	/// </summary>
	public class MailMessage
	{
		#region Members

		private string m_EmailFrom = string.Empty;
		private ArrayList m_EmailTo = new ArrayList();
		private MessageType m_EmailMessageType = MessageType.SimpleMessage;
		private string m_EmailMessage = string.Empty;
		private string m_EmailSubject = string.Empty;

		#endregion

		#region Props

		public string EmailFrom
		{
			get { return m_EmailFrom; }
			set { m_EmailFrom = value; }
		}

		/// <summary>
		/// The recipients' addresses.
		/// </summary>
		public string[] EmailTo
		{
			get { return (string[])m_EmailTo.ToArray(typeof(string)); }
		}

		/// <summary>
		/// HTML sends the body as HTML, any other type as plain text.
		/// </summary>
		public MessageType EmailMessageType
		{
			get { return m_EmailMessageType; }
			set { m_EmailMessageType = value; }
		}

		public string EmailMessage
		{
			get { return m_EmailMessage; }
			set { m_EmailMessage = value; }
		}

		public string EmailSubject
		{
			get { return m_EmailSubject; }
			set { m_EmailSubject = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Adds a recipient.
		/// </summary>
		public void AddEmailTo(string email)
		{
			m_EmailTo.Add(email);
		}

		#endregion
	}
}
