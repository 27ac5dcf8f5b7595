using System;
using System.Collections.Generic;
using System.Xml;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// Another component's web.config file.
	/// </summary>
	public class WebConfig
	{
		#region Members

		private string m_Path;

		#endregion

		public WebConfig(string path)
		{
			m_Path = path;
		}

		#region Methods

		/// <summary>
		/// The file's appSettings, key to value.
		/// </summary>
		public Dictionary<string, string> GetAppSettings()
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			XmlDocument doc = new XmlDocument();
			doc.Load(m_Path);
			foreach (XmlElement add in doc.SelectNodes("/configuration/appSettings/add"))
				settings[add.GetAttribute("key")] = add.GetAttribute("value");
			return settings;
		}

		#endregion
	}
}
