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

		/// <summary>
		/// Sets the connection strings (name to connection string) and the appSettings (key to value) given, adding those
		/// not in the file, and saves it; null leaves that section as it is.
		/// </summary>
		public void Modify(Dictionary<string, string> connectionStrings, Dictionary<string, string> appSettings)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(m_Path);
			Set(doc, "connectionStrings", "name", "connectionString", connectionStrings);
			Set(doc, "appSettings", "key", "value", appSettings);
			doc.Save(m_Path);
		}

		private static void Set(XmlDocument doc, string section, string keyName, string valueName, Dictionary<string, string> values)
		{
			if (values == null)
				return;
			XmlElement parent = (XmlElement)doc.DocumentElement.SelectSingleNode(section);
			if (parent == null)
				parent = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement(section));
			foreach (KeyValuePair<string, string> pair in values)
			{
				XmlElement add = (XmlElement)parent.SelectSingleNode("add[@" + keyName + "='" + pair.Key + "']");
				if (add == null)
				{
					add = (XmlElement)parent.AppendChild(doc.CreateElement("add"));
					add.SetAttribute(keyName, pair.Key);
				}
				add.SetAttribute(valueName, pair.Value);
			}
		}

		#endregion
	}
}
