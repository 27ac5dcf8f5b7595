using System;

namespace CardioLog.API
{
	/// <summary>
	/// The "no value" values of the product's types.
	/// </summary>
	public static class Types
	{
		#region Null values

		/// <summary>
		/// No id.
		/// </summary>
		public static readonly Guid NullGuid = Guid.Empty;

		/// <summary>
		/// No date: earlier than any real one.
		/// </summary>
		public static readonly DateTime NullDateTime = DateTime.MinValue;

		/// <summary>
		/// No text.
		/// </summary>
		public static readonly string NullString = string.Empty;

		#endregion
	}
}
