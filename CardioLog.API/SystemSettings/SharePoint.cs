using System;
using Microsoft.Win32;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// A SharePoint 2007 server's installation, read from its registry (HKLM\SOFTWARE\Microsoft\Shared Tools\Web Server
	/// Extensions\12.0 for WSS 3.0, HKLM\SOFTWARE\Microsoft\Office Server\12.0 for MOSS 2007).
	/// </summary>
	public static class SharePoint
	{
		#region Members

		private const string m_WSSKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0";
		private const string m_MOSSKey = @"SOFTWARE\Microsoft\Office Server\12.0";

		#endregion

		#region Methods

		/// <summary>
		/// Whether MOSS 2007 or WSS 3.0 is installed on the machine; false when its registry cannot be read.
		/// </summary>
		public static bool Is_MOSS_Or_WSS30_Server(string machineName)
		{
			try
			{
				return GetValue(machineName, m_WSSKey, "SharePoint") == "Installed";
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The local path of the TEMPLATE folder of MOSS 2007 on the machine; throws when MOSS is not installed.
		/// </summary>
		public static string GetSharePoint2007TemplatePath(string machineName)
		{
			GetValue(machineName, m_MOSSKey, "InstallPath");
			return GetWSSTemplatePath(machineName);
		}

		/// <summary>
		/// The local path of the TEMPLATE folder of WSS 3.0 on the machine (its Location + TEMPLATE); throws when WSS is
		/// not installed.
		/// </summary>
		public static string GetWSSTemplatePath(string machineName)
		{
			string location = GetValue(machineName, m_WSSKey, "Location");
			return location + (location.EndsWith(@"\") ? string.Empty : @"\") + "TEMPLATE";
		}

		/// <summary>
		/// The connection string of the farm's configuration database (the dsn of 12.0\Secure\ConfigDb).
		/// </summary>
		public static string GetSharePointConnectionString(string machineName)
		{
			return GetValue(machineName, m_WSSKey + @"\Secure\ConfigDb", "dsn");
		}

		/// <summary>
		/// A value of HKEY_LOCAL_MACHINE on the machine (this one's own registry when it is this machine); throws when the
		/// key or the value is not there.
		/// </summary>
		private static string GetValue(string machineName, string keyName, string valueName)
		{
			RegistryKey hive = string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
				? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
			using (RegistryKey key = hive.OpenSubKey(keyName))
			{
				object value = key == null ? null : key.GetValue(valueName);
				if (value == null)
					throw new ApplicationException("No registry value " + keyName + @"\" + valueName + " on " + machineName);
				return value.ToString();
			}
		}

		#endregion
	}
}
