using System;

namespace CardioLog.API
{
	/// <summary>
	/// The trees the console navigates: the shared portal tree, a user's personal tree, and the views over them.
	/// </summary>
	public enum NavigatorType
	{
		Shared = 0,
		Personal = 1,
		Explorer = 2,
		NavigatorReports = 3,
		SP = 4,
		VT = 5,
		ENTITY = 6,
		GROUP = 7
	}
}
