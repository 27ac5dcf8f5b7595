using System;
using System.Diagnostics;
using System.Threading;

namespace CardioLog.API
{
	/// <summary>
	/// Readings of the machine the program runs on.
	/// </summary>
	public static class SystemManager
	{
		#region Types

		/// <summary>
		/// One reading of a performance counter.
		/// </summary>
		public class Usage
		{
			private double m_Current;

			public Usage(double current)
			{
				m_Current = current;
			}

			/// <summary>
			/// The value read.
			/// </summary>
			public double Current
			{
				get { return m_Current; }
			}
		}

		#endregion

		#region Members

		private static PerformanceCounter m_CPUCounter;
		private static readonly object m_Lock = new object();

		#endregion

		#region Methods

		/// <summary>
		/// The total CPU usage in percent (counter Processor / % Processor Time / _Total) since the previous call; the
		/// first call measures over one second.
		/// </summary>
		public static Usage CPUUsage()
		{
			lock (m_Lock)
			{
				if (m_CPUCounter == null)
				{
					m_CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
					m_CPUCounter.NextValue();
					Thread.Sleep(1000);
				}
				return new Usage(m_CPUCounter.NextValue());
			}
		}

		#endregion
	}
}
