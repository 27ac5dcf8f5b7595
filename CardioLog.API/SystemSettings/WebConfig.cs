using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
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

		/// <summary>
		/// The file at the path; its name is matched without regard to case, as on Windows (Web.config, web.config).
		/// </summary>
		public WebConfig(string path)
		{
			m_Path = path;
			string full = Path.GetFullPath(path);
			if (!File.Exists(full) && Directory.Exists(Path.GetDirectoryName(full)))
				foreach (string file in Directory.GetFiles(Path.GetDirectoryName(full)))
					if (string.Equals(Path.GetFileName(file), Path.GetFileName(full), StringComparison.OrdinalIgnoreCase))
						m_Path = file;
		}

		#region Props

		/// <summary>
		/// The file's path.
		/// </summary>
		public string FilePath
		{
			get { return m_Path; }
		}

		/// <summary>
		/// Whether the application runs under its caller's identity (system.web/identity impersonate="true").
		/// </summary>
		public bool IsIdentityImpersonated
		{
			get
			{
				XmlElement identity = (XmlElement)Load().SelectSingleNode("/configuration/system.web/identity");
				return identity != null && identity.GetAttribute("impersonate").ToLower() == "true";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The file's appSettings, key to value.
		/// </summary>
		public Dictionary<string, string> GetAppSettings()
		{
			return Get("appSettings", "key", "value");
		}

		/// <summary>
		/// The file's connection strings, name to connection string.
		/// </summary>
		public Dictionary<string, string> GetConnectionStrings()
		{
			return Get("connectionStrings", "name", "connectionString");
		}

		/// <summary>
		/// One value (e.g. Password) of one of the file's connection strings, or an empty string.
		/// </summary>
		public string GetConnectionStringValue(string name, string key)
		{
			object value;
			new DbConnectionStringBuilder { ConnectionString = GetConnectionStrings()[name] }.TryGetValue(key, out value);
			return Convert.ToString(value);
		}

		/// <summary>
		/// Adds or replaces the connection strings and appSettings and saves the file; null leaves that section as it is.
		/// </summary>
		public void Modify(Dictionary<string, string> connectionStrings, Dictionary<string, string> appSettings)
		{
			XmlDocument doc = Load();
			Set(doc, "connectionStrings", "name", "connectionString", connectionStrings);
			Set(doc, "appSettings", "key", "value", appSettings);
			doc.Save(m_Path);
		}

		/// <summary>
		/// Copies the file beside itself as &lt;name&gt;.&lt;yyyyMMddTHHmmss&gt;.bak.
		/// </summary>
		public void Backup()
		{
			File.Copy(m_Path, m_Path + "." + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".bak", true);
		}

		private XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.Load(m_Path);
			return doc;
		}

		private Dictionary<string, string> Get(string section, string keyAttr, string valueAttr)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			foreach (XmlElement add in Load().SelectNodes("/configuration/" + section + "/add"))
				settings[add.GetAttribute(keyAttr)] = add.GetAttribute(valueAttr);
			return settings;
		}

		private static void Set(XmlDocument doc, string section, string keyAttr, string valueAttr, Dictionary<string, string> values)
		{
			if (values == null)
				return;
			XmlNode parent = doc.SelectSingleNode("/configuration/" + section);
			if (parent == null)
				parent = doc.DocumentElement.AppendChild(doc.CreateElement(section));
			foreach (KeyValuePair<string, string> pair in values)
			{
				XmlElement add = (XmlElement)parent.SelectSingleNode("add[@" + keyAttr + "='" + pair.Key + "']");
				if (add == null)
				{
					add = (XmlElement)parent.AppendChild(doc.CreateElement("add"));
					add.SetAttribute(keyAttr, pair.Key);
				}
				add.SetAttribute(valueAttr, pair.Value);
			}
		}

		#endregion
	}
}
