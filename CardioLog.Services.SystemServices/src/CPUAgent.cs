/*
 * Samples the current CPU usage on each activation and keeps a running average. Roughly every ten
 * minutes it writes that average as a CPU event to the event log and starts a new average.
 * Failures are written to the service log under the service id and are not thrown.
 */
using System;
using System.Collections.Specialized;
using CardioLog.API;

namespace CardioLog.Services.SystemServices
{
	/// <summary>
	/// Summary description for CPUAgent.
	/// </summary>
	public class CPUAgent : Handler
	{
		#region Members

		private bool m_Verbose;
		private NameValueCollection m_Params;
        private DateTime m_LastCommitTime = Types.NullDateTime;
        private DateTime m_LastCPUPersistTime = DateTime.Now;
        private bool m_IsRunningCPU;
        private double m_CPU = 0;
        private long m_Counts = 0;

		#endregion

		#region Construct

		/// <summary>
		/// CPUAgent
		/// </summary>
		public CPUAgent()
		{}

		public override void InitParameters(NameValueCollection parametersList)
		{
			m_Params			= parametersList;
			// A missing "verbose" key converts to 0, so verbosity stays off unless the value is
			// exactly 1.
			m_Verbose			= Convert.ToInt32(parametersList["verbose"]) == 1;
		}

		#endregion

		#region Override Methods

		protected override void ActivateService()
		{
			try
			{
                // This is an incremental mean. With an average of 20 over 3 samples and a new
                // reading of 40, the next line gives (20*3 + 40)/4 = 25, and the count becomes 4.
                double currentCPU = SystemManager.CPUUsage().Current;

                // calculate the average CPU since update start 
                m_CPU = (m_CPU * m_Counts + currentCPU) / (m_Counts + 1);
                m_Counts++;

                // commit the average CPU every 10 minutes
                if (DateTime.Now.Subtract(m_LastCommitTime) >= new TimeSpan(0, 10, 0))
                {
                    // The average is copied and the window reset before the event is written, so
                    // the next sample starts a fresh average.
                    double cpu = m_CPU;
                    m_LastCommitTime = DateTime.Now;
                    m_CPU = 0;
                    m_Counts = 0;

                    EventLog.New(Types.NullGuid, EntityType.Null,
                        EventType.CPU, string.Empty, string.Empty, string.Empty, cpu.ToString(),
                        string.Empty, string.Empty, string.Empty, 0L, string.Empty, -1, -1, string.Empty, string.Empty);
                }
  
			}
			catch(Exception ex)
			{
				LogService.WriteToLog(this.ServiceId, ex.Message, true);
			}
		}

		#endregion
	}
}
