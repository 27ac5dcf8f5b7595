using System;
using System.IO;
using System.Xml;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// A web application (virtual directory) of the product's web site: the component of that name (tab_management),
	/// with the authentication IIS 7 keeps in its web.config (system.webServer/security/authentication; anonymous on
	/// and the others off when it says nothing).
	/// </summary>
	public class VirtualDirectory
	{
		#region Members

		private int m_AuthFlag;

		#endregion

		/// <summary>
		/// The virtual directory of the site on the server; throws when no component has its name.
		/// </summary>
		public VirtualDirectory(string serverName, string siteName, string name)
		{
			string directory = null;
			foreach (Management.ComponentType type in Enum.GetValues(typeof(Management.ComponentType)))
				foreach (Management component in Management.Get(type))
					if (string.Equals(component.Name, name, StringComparison.OrdinalIgnoreCase))
						directory = component.Directory;
			if (directory == null)
				throw new ApplicationException("No virtual directory " + name + " on " + serverName);
			XmlDocument config = new XmlDocument();
			config.Load(new WebConfig(Path.Combine(directory, "web.config")).FilePath);
			m_AuthFlag = (Enabled(config, "anonymousAuthentication", true) ? 1 : 0) | (Enabled(config, "basicAuthentication", false) ? 2 : 0)
				| (Enabled(config, "windowsAuthentication", false) ? 4 : 0);
		}

		#region Props

		/// <summary>
		/// The metabase's AuthFlags: 1 anonymous, 2 basic, 4 integrated Windows (NTLM), added together.
		/// </summary>
		public int AuthFlag
		{
			get { return m_AuthFlag; }
		}

		#endregion

		private static bool Enabled(XmlDocument config, string method, bool byDefault)
		{
			XmlElement element = (XmlElement)config.SelectSingleNode("/configuration/system.webServer/security/authentication/" + method);
			return element == null || element.GetAttribute("enabled") == string.Empty ? byDefault : element.GetAttribute("enabled").ToLower() == "true";
		}
	}
}
