// Stand-in for the licensing runtime that the product's licence checks ask (not available here).
// It holds no licence: no feature is valid, no value is licensed, and every licence file or activation is refused.
using System;

namespace Licensing
{
	public static class LicenseRuntime
	{
		/// <summary>
		/// Whether the installed licence holds the feature: never, as no licence is installed.
		/// </summary>
		public static bool IsFeatureValid(string feature)
		{
			return false;
		}

		/// <summary>
		/// A licensed value (such as a quota) by name: none, as no licence is installed.
		/// </summary>
		public static string GetLicensedValue(string name)
		{
			return null;
		}

		/// <summary>
		/// Installs a licence file: always refused.
		/// </summary>
		public static void InstallLicenseFile(string path)
		{
			throw new InvalidOperationException("The licence file was refused by the licensing runtime.");
		}
	}
}
