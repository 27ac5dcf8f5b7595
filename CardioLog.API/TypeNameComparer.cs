using System;
using System.Collections;

namespace CardioLog.API
{
	/// <summary>
	/// Orders tree items by their kind, then by their friendly name, ignoring case.
	/// </summary>
	public class TypeNameComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			int byType = ((SharePointItem)x).Type.Id.CompareTo(((SharePointItem)y).Type.Id);
			return byType != 0 ? byType : new NameComparer().Compare(x, y);
		}
	}
}
