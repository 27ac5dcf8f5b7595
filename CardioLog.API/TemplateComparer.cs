using System;
using System.Collections;

namespace CardioLog.API
{
	/// <summary>
	/// Orders tree items by their template (icon) name, then by their friendly name, ignoring case.
	/// </summary>
	public class TemplateComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			int byTemplate = string.Compare(((SharePointItem)x).Template, ((SharePointItem)y).Template, true);
			return byTemplate != 0 ? byTemplate : new NameComparer().Compare(x, y);
		}
	}
}
