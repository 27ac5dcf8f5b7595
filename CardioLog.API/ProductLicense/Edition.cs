using System;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// The edition of the installed licence.
	/// </summary>
	public static class Edition
	{
		#region Methods

		/// <summary>
		/// The licensed edition ("CardioLog Lite" is Lite); None without a licence or for an edition not known here.
		/// </summary>
		public static LicenseInfo.CardioLogProductEdition GetProductEdition()
		{
			string name = new LicenseInfo().ProductEdition.Replace("CardioLog", string.Empty).Trim();
			LicenseInfo.CardioLogProductEdition edition;
			if (name == string.Empty || !Enum.TryParse(name, true, out edition) || !Enum.IsDefined(typeof(LicenseInfo.CardioLogProductEdition), edition))
				return LicenseInfo.CardioLogProductEdition.None;
			return edition;
		}

		#endregion
	}
}
