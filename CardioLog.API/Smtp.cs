using System;
using System.Net;
using System.Net.Sockets;

namespace CardioLog.API
{
	/// <summary>
	/// An SMTP server to send mails through (System.Net.Mail).
	/// </summary>
	public class Smtp
	{
		#region Members

		private string m_SmtpServer = string.Empty;
		private string m_SmtpUser = string.Empty;
		private string m_SmtpPassword = string.Empty;
		private int m_SmtpPort = 25;
		private bool m_SmtpUseSSL;

		#endregion

		#region Props

		/// <summary>
		/// The server's host, or "host:port" (the port then wins over SmtpPort).
		/// </summary>
		public string SmtpServer
		{
			get { return m_SmtpServer; }
			set { m_SmtpServer = value; }
		}

		/// <summary>
		/// The user to log in as; none when empty.
		/// </summary>
		public string SmtpUser
		{
			get { return m_SmtpUser; }
			set { m_SmtpUser = value; }
		}

		public string SmtpPassword
		{
			get { return m_SmtpPassword; }
			set { m_SmtpPassword = value; }
		}

		public int SmtpPort
		{
			get { return m_SmtpPort; }
			set { m_SmtpPort = value; }
		}

		public bool SmtpUseSSL
		{
			get { return m_SmtpUseSSL; }
			set { m_SmtpUseSSL = value; }
		}

		private string Host
		{
			get { return m_SmtpServer.Split(':')[0]; }
		}

		private int Port
		{
			get { return m_SmtpServer.IndexOf(':') > -1 ? Convert.ToInt32(m_SmtpServer.Split(':')[1]) : m_SmtpPort; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sends the mail; throws when the server refuses it or cannot be reached.
		/// </summary>
		public void SendEmail(MailMessage message)
		{
			using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
			{
				mail.From = new System.Net.Mail.MailAddress(message.EmailFrom);
				foreach (string email in message.EmailTo)
					mail.To.Add(email);
				mail.Subject = message.EmailSubject;
				mail.Body = message.EmailMessage;
				mail.IsBodyHtml = message.EmailMessageType == MessageType.HTML;
				System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(Host, Port);
				client.EnableSsl = m_SmtpUseSSL;
				if (m_SmtpUser != string.Empty)
					client.Credentials = new NetworkCredential(m_SmtpUser, m_SmtpPassword);
				client.Send(mail);
			}
		}

		/// <summary>
		/// True when the server answers on its port.
		/// </summary>
		public bool isValid()
		{
			try
			{
				using (TcpClient client = new TcpClient(Host, Port))
					return client.Connected;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion
	}
}
