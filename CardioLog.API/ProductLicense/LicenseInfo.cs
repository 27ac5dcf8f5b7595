using System;
using System.Collections;
using Licensing;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// The installed licence as the licensing runtime reports it: edition, version, features, bundles and reports.
	/// </summary>
	public class LicenseInfo
	{
		#region Types

		/// <summary>
		/// The product editions a licence can be for.
		/// </summary>
		public enum CardioLogProductEdition
		{
			None,
			Trial,
			Evaluation,
			Lite
		}

		#endregion

		#region Members

		private string m_ProductEdition;
		private string m_ProductVersion;
		private bool m_IsEnterpriseTrialVersion;
		private Hashtable m_ValidFeatures;
		private Hashtable m_ValidBundles;
		private Hashtable m_ValidReports;

		#endregion

		#region Ctor

		/// <summary>
		/// Reads the installed licence.
		/// </summary>
		public LicenseInfo()
		{
			m_ProductEdition = LicenseRuntime.GetLicensedValue("ProductEdition") ?? string.Empty;
			m_ProductVersion = LicenseRuntime.GetLicensedValue("ProductVersion") ?? string.Empty;
			m_IsEnterpriseTrialVersion = LicenseRuntime.IsFeatureValid("EnterpriseTrial");
			m_ValidFeatures = Items("Features");
			m_ValidBundles = Items("Bundles");
			m_ValidReports = Items("Reports");
		}

		#endregion

		#region Props

		/// <summary>
		/// The licensed edition ("CardioLog Lite", ...), empty without a licence.
		/// </summary>
		public string ProductEdition
		{
			get { return m_ProductEdition; }
		}

		public string ProductVersion
		{
			get { return m_ProductVersion; }
		}

		public bool IsEnterpriseTrialVersion
		{
			get { return m_IsEnterpriseTrialVersion; }
		}

		/// <summary>
		/// The licensed features, keyed by name.
		/// </summary>
		public IDictionary ValidFeatures
		{
			get { return m_ValidFeatures; }
		}

		/// <summary>
		/// The licensed bundles, keyed "Bundles - name".
		/// </summary>
		public IDictionary ValidBundles
		{
			get { return m_ValidBundles; }
		}

		/// <summary>
		/// The licensed report packs, keyed "Reports - name".
		/// </summary>
		public IDictionary ValidReports
		{
			get { return m_ValidReports; }
		}

		/// <summary>
		/// The path of the licensing runtime's licence administration tool.
		/// </summary>
		public string LicAdminExePath
		{
			get { return LicenseRuntime.AdminToolPath; }
		}

		#endregion

		#region Methods

		private static Hashtable Items(string kind)
		{
			Hashtable items = new Hashtable();
			foreach (string item in LicenseRuntime.GetLicensedItems(kind))
				items[item] = null;
			return items;
		}

		#endregion
	}
}
