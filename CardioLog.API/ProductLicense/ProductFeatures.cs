/*
 * Reports which features the installed licence grants and its monthly page-view quota. Each
 * property asks the licensing runtime again on every read, and the class keeps no state of its
 * own, so callers see whatever licence the runtime holds at that moment.
 */
using System;
using Licensing;

namespace CardioLog.API.ProductLicense
{
	/// <summary>
	/// The features of the installed licence, as the licensing runtime reports them.
	/// </summary>
	public static class ProductFeatures
	{
		#region Features

		/// <summary>
		/// Each feature property passes its feature name, as written here, to the runtime's
		/// validity check.
		/// </summary>
		public static bool IsValidADCategories
		{
			get { return LicenseRuntime.IsFeatureValid("ADCategories"); }
		}

		public static bool IsValidAnalysisCenter
		{
			get { return LicenseRuntime.IsFeatureValid("AnalysisCenter"); }
		}

		public static bool IsValidCustomAdaptors
		{
			get { return LicenseRuntime.IsFeatureValid("CustomAdaptors"); }
		}

		public static bool IsValidMOSS2007Adaptor
		{
			get { return LicenseRuntime.IsFeatureValid("MOSS2007Adaptor"); }
		}

		public static bool IsValidMossProfiles
		{
			get { return LicenseRuntime.IsFeatureValid("MossProfiles"); }
		}

		public static bool IsValidMultipleAdaptors
		{
			get { return LicenseRuntime.IsFeatureValid("MultipleAdaptors"); }
		}

		public static bool IsValidMultiplePortals
		{
			get { return LicenseRuntime.IsFeatureValid("MultiplePortals"); }
		}

		public static bool IsValidProductLicense
		{
			get { return LicenseRuntime.IsFeatureValid("ProductLicense"); }
		}

		public static bool IsValidRemoteUsageDataProcessing
		{
			get { return LicenseRuntime.IsFeatureValid("RemoteUsageDataProcessing"); }
		}

		public static bool IsValidReportScheduling
		{
			get { return LicenseRuntime.IsFeatureValid("ReportScheduling"); }
		}

		public static bool IsValidSPS2003Adaptor
		{
			get { return LicenseRuntime.IsFeatureValid("SPS2003Adaptor"); }
		}

		public static bool IsValidSendEvent
		{
			get { return LicenseRuntime.IsFeatureValid("SendEvent"); }
		}

		public static bool IsValidUserCategoriesUpdates
		{
			get { return LicenseRuntime.IsFeatureValid("UserCategoriesUpdates"); }
		}

		#endregion

		#region Values

		/// <summary>
		/// The licensed monthly page views; 0 when the licence sets none.
		/// </summary>
		public static int PageViewsQuota
		{
			get
			{
				int quota;
				// TryParse gives 0 for a null, empty, non-numeric or out-of-range value; the
				// PageViewsQuota class then reports 0 percent, while any page view this month
				// counts as over the quota.
				return int.TryParse(LicenseRuntime.GetLicensedValue("PageViewsQuota"), out quota) ? quota : 0;
			}
		}

		#endregion
	}
}
