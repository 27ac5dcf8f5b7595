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
		/// The licensed items of a kind ("Features", "Bundles", "Reports"): none, as no licence is installed.
		/// </summary>
		public static string[] GetLicensedItems(string kind)
		{
			return new string[0];
		}

		/// <summary>
		/// The path of the runtime's licence administration tool: none, as this stand-in has no such tool.
		/// </summary>
		public static string AdminToolPath
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// Whether the manual activation code activates the registration code: never.
		/// </summary>
		public static bool IsValidManualCode(string registrationCode, string manualCode)
		{
			return false;
		}

		/// <summary>
		/// A new activation code from the runtime: always refused.
		/// </summary>
		public static string NewActivationCode()
		{
			throw new InvalidOperationException("The activation was refused by the licensing runtime.");
		}

		/// <summary>
		/// Prepares the runtime's licence store for the running account: there is no store to prepare.
		/// </summary>
		public static void ConfigureLicenseStore()
		{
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
