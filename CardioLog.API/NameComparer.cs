using System;
using System.Collections;

namespace CardioLog.API
{
	/// <summary>
	/// Orders tree items by their friendly name, ignoring case.
	/// </summary>
	public class NameComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			return string.Compare(((SharePointItem)x).FriendlyName, ((SharePointItem)y).FriendlyName, true);
		}
	}
}
