using System;

namespace CardioLog.API
{
	/// <summary>
	/// How a rule counts the events of its users: every event, or each user once per bucket.
	/// </summary>
	public enum UserLogMethod : int
	{
		ALL = 0,
		UNIQUE = 1
	}
}
