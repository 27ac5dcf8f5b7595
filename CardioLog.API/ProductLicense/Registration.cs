using System;
using System.Text.RegularExpressions;
using Licensing;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// The product's registration (activation) code, 8 groups of 4 letters or digits ("XXXX-XXXX-...-XXXX"),
	/// kept in the setting License/RegistrationCode.
	/// </summary>
	public static class Registration
	{
		#region Props

		/// <summary>
		/// The built-in administrator's code, as the licensing runtime holds it (null when it holds none).
		/// </summary>
		public static string AdminCode
		{
			get { return LicenseRuntime.GetLicensedValue("AdminCode"); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The stored registration code, empty when there is none.
		/// </summary>
		public static string GetRegistrationCode()
		{
			return GlobalSettings.Get("License", "RegistrationCode");
		}

		/// <summary>
		/// Stores the registration code.
		/// </summary>
		public static void SetRegistrationCode(string code)
		{
			GlobalSettings.Set("License", "RegistrationCode", code);
		}

		/// <summary>
		/// Whether the code has the registration code's form: 8 groups of 4 letters or digits joined by '-'.
		/// </summary>
		public static bool IsValidRegistrationCode(string code)
		{
			return code != null && Regex.IsMatch(code, @"^[0-9A-Za-z]{4}(-[0-9A-Za-z]{4}){7}$");
		}

		/// <summary>
		/// Whether the manual activation code activates the registration code, as the licensing runtime judges it.
		/// </summary>
		public static bool IsValidManualCode(string registrationCode, string manualCode)
		{
			return IsValidRegistrationCode(registrationCode) && LicenseRuntime.IsValidManualCode(registrationCode, manualCode);
		}

		/// <summary>
		/// A new activation code from the licensing runtime.
		/// </summary>
		public static string NewActivationCode()
		{
			return LicenseRuntime.NewActivationCode();
		}

		#endregion
	}
}
