using System;
using System.Collections.Generic;

namespace CardioLog.API
{
	/// <summary>
	/// The texts the pages show, by key ("$Key$").
	/// </summary>
	public static class Localization
	{
		#region Members

		private static readonly Dictionary<string, string> m_Texts = new Dictionary<string, string>
		{
			{ "You have reached", "You have reached {0}% of your page views quota ({1}) for " },
			{ "You have exceeded your license limit", "You have exceeded your license limit of {0} page views per month for {1}.{2}Usage events are being quarantined and are not displayed in reports." }
		};

		#endregion

		#region Methods

		/// <summary>
		/// The text of the key without its '$' marks; a key with no text of its own is its own text.
		/// </summary>
		public static string getText(string key)
		{
			string name = key.Trim('$');
			string text;
			return m_Texts.TryGetValue(name, out text) ? text : name;
		}

		#endregion
	}
}
