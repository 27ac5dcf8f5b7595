using System;
using System.IO;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// Where the product is installed.
	/// </summary>
	public static class InstallPath
	{
		#region Methods

		/// <summary>
		/// The install folder, ending with '\': the folder above the running program's folder (a web part's site root).
		/// </summary>
		public static string GetLocalInstallPath()
		{
			return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")).TrimEnd('/', '\\') + "\\";
		}

		#endregion
	}
}
