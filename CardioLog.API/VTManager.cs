using System;

namespace CardioLog.API
{
	/// <summary>
	/// A user's personal ("virtual") tree of items and reports. The virtual trees are the reports' part of the
	/// product and are not written yet: making one throws, so the personal tree is not shown.
	/// </summary>
	public class VTManager
	{
		internal VTManager(string username, string connectedUsername)
		{
			throw new NotImplementedException("Personal trees (VTManager) are not available yet.");
		}

		/// <summary>
		/// The item with the id, null when there is none.
		/// </summary>
		public SharePointItem this[Guid id]
		{
			get { return null; }
		}
	}
}
