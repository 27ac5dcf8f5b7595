using System;

namespace CardioLog.API
{
	/// <summary>
	/// The tree an entity is picked from.
	/// </summary>
	public enum NavigatorType : int
	{
		GROUP = 1,
		ENTITY = 2
	}
}
