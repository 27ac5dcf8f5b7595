using System;
using System.Collections.Specialized;

namespace CardioLog.API
{
	/// <summary>
	/// Stores the usage events the collector receives (from the browser agent, SendEvent and the offsite agent).
	/// </summary>
	public static class HandleEvent
	{
		#region Methods

		/// <summary>
		/// Checks one event and writes it to tab_temp_event_log. Keys: t, et (the event type, required and numeric),
		/// u (the page, URL-encoded), RI (the referring event's id), X, Y (URL-encoded), AlterEvent (the id of the
		/// event this one alters), username, session, browser, ip, P3; other keys are ignored. Returns the stored
		/// event and sets error to "", or returns null and sets error to the reason.
		/// </summary>
		public static EventLog HandleLog(NameValueCollection eventParams, out string error)
		{
			error = string.Empty;
			try
			{
				string eventType = eventParams["et"];
				if (!Util.IsNumeric(eventType))
					throw new ApplicationException("Invalid event type '" + eventType + "'");

				string url = Decode(eventParams["u"]);
				string location = url;
				if (location != null && location.IndexOfAny(new char[] { '?', '#' }) >= 0)
					location = location.Substring(0, location.IndexOfAny(new char[] { '?', '#' }));

				return EventLog.Insert(Convert.ToInt32(eventType), Number(eventParams["t"]), url, location,
					Number(eventParams["RI"]), Number(eventParams["AlterEvent"]), Decode(eventParams["X"]), Decode(eventParams["Y"]),
					null, eventParams["username"], eventParams["session"], eventParams["browser"], eventParams["ip"],
					eventParams["P3"], null, null);
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return null;
			}
		}

		private static string Decode(string value)
		{
			return value == null ? null : Uri.UnescapeDataString(value);
		}

		private static object Number(string value)
		{
			long number;
			return long.TryParse(value, out number) ? (object)number : null;
		}

		#endregion
	}
}
