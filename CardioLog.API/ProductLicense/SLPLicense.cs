using System;
using Licensing;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// Installs licence files into the licensing runtime and prepares its licence store.
	/// </summary>
	public static class SLPLicense
	{
		#region Methods

		/// <summary>
		/// Installs the licence file; throws when the runtime refuses it.
		/// </summary>
		public static void InstallLicense(string licenseFilePath)
		{
			LicenseRuntime.InstallLicenseFile(licenseFilePath);
		}

		/// <summary>
		/// Prepares the licence store for the running account; throws on failure.
		/// </summary>
		public static void ConfigureLicenses()
		{
			LicenseRuntime.ConfigureLicenseStore();
		}

		#endregion
	}
}
