namespace CardioLog.API
{
	/// <summary>
	/// The kind of a usage event (the collector's "et" key, column eventtype): one canonical instance per kind.
	/// </summary>
	public class EventType
	{
		#region Instances

		/// <summary>A page navigation (et=0); the page views the licence quota counts.</summary>
		public static readonly EventType PageView = new EventType(0, "Page View");
		/// <summary>The server's average CPU usage over ten minutes, written by the CPUAgent handler.</summary>
		public static readonly EventType CPU = new EventType(100, "CPU Usage");

		private static readonly EventType[] m_All = { PageView, CPU };

		#endregion

		#region Members

		private int m_Id;
		private string m_Description;

		#endregion

		private EventType(int id, string description)
		{
			m_Id = id;
			m_Description = description;
		}

		#region Props

		public int Id
		{
			get { return m_Id; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		#endregion

		/// <summary>
		/// Every kind of event, by id.
		/// </summary>
		public static EventType[] GetTypes()
		{
			return (EventType[])m_All.Clone();
		}
	}
}
