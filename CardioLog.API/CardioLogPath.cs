using System;
using CardioLog.API.SystemSettings;

namespace CardioLog.API
{
	/// <summary>
	/// Where the product's components are.
	/// </summary>
	public static class CardioLogPath
	{
		/// <summary>
		/// The components' folders on this machine.
		/// </summary>
		public static class Physical
		{
			/// <summary>
			/// The folder of the SharePoint 2007 portal-tree adaptor (the SP2007Tree web application).
			/// </summary>
			public static string SP2007Tree
			{
				get { return Management.Get(Management.ComponentType.SP2007Adaptor)[0].Directory; }
			}
		}
	}
}
