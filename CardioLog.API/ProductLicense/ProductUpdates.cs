using System;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// What the vendor's update page answered (the latest version, and the version that mends a known error in the
	/// versions before it, each with its 32- and 64-bit download), judged against the installed version.
	/// </summary>
	public class ProductUpdates
	{
		#region Members

		private string m_LatestVersion;
		private string m_LatestUrl32;
		private string m_LatestUrl64;
		private string m_ErrorVersion;
		private string m_ErrorUrl32;
		private string m_ErrorUrl64;
		private bool m_IsConnected;
		private bool m_IsUpdateAvailable;
		private bool m_IsRequired;
		private string m_UpgradePathx32 = string.Empty;
		private string m_UpgradePathx64 = string.Empty;

		#endregion

		#region Ctor

		/// <summary>
		/// The vendor's answer; checkUpdates is "1" when the vendor's page could be reached.
		/// </summary>
		public ProductUpdates(string latestVersion, string latestUrl32, string latestUrl64, string errorVersion, string errorUrl32, string errorUrl64, string checkUpdates)
		{
			m_LatestVersion = latestVersion;
			m_LatestUrl32 = latestUrl32;
			m_LatestUrl64 = latestUrl64;
			m_ErrorVersion = errorVersion;
			m_ErrorUrl32 = errorUrl32;
			m_ErrorUrl64 = errorUrl64;
			m_IsConnected = checkUpdates == "1";
		}

		#endregion

		#region Props

		public bool IsUpdateAvailable { get { return m_IsUpdateAvailable; } }

		/// <summary>
		/// The version to update to.
		/// </summary>
		public string LatestVersion { get { return m_LatestVersion; } }

		public string UpgradePathx32 { get { return m_UpgradePathx32; } }

		public string UpgradePathx64 { get { return m_UpgradePathx64; } }

		/// <summary>
		/// Whether the update mends a known error of the installed version.
		/// </summary>
		public bool IsRequired { get { return m_IsRequired; } }

		public bool IsConnected { get { return m_IsConnected; } }

		/// <summary>
		/// Whether the user is to be sent to the updates page: an update is available and the vendor was reached.
		/// </summary>
		public bool Alert { get { return m_IsUpdateAvailable && m_IsConnected; } }

		#endregion

		#region Methods

		/// <summary>
		/// Compares the installed version of the product with the vendor's: older than the error version makes
		/// that version a required update, else older than the latest makes the latest an optional one.
		/// </summary>
		public void CheckAvailableUpdates(string productName, string currentVersion)
		{
			if (CompareVersions(currentVersion, m_ErrorVersion) < 0)
			{
				m_IsUpdateAvailable = m_IsRequired = true;
				m_LatestVersion = m_ErrorVersion;
				m_UpgradePathx32 = m_ErrorUrl32;
				m_UpgradePathx64 = m_ErrorUrl64;
			}
			else if (CompareVersions(currentVersion, m_LatestVersion) < 0)
			{
				m_IsUpdateAvailable = true;
				m_IsRequired = false;
				m_UpgradePathx32 = m_LatestUrl32;
				m_UpgradePathx64 = m_LatestUrl64;
			}
		}

		private static int CompareVersions(string a, string b)
		{
			Version va, vb;
			if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
				return va.CompareTo(vb);
			return 0;
		}

		#endregion
	}
}
