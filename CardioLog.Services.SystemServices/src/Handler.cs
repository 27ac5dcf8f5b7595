/*
 * Base for timed services. A System.Threading.Timer given through HandlerTimer calls TimerElapsed,
 * which stops the timer, runs the subclass's ActivateService and re-arms the timer for the next
 * slot, computed from HandlerTimerType and TimerMiliseconds. A timer due time cannot exceed
 * 4294967294 ms, so TimerWait cuts long waits into pieces and keeps the unspent remainder in
 * m_WaitLeft. A wake that still has a remainder only re-arms the timer and skips the service.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using CardioLog.API;

namespace CardioLog.Services.SystemServices
{
	public abstract class Handler
	{
		#region Members

        private Timer       m_Timer;
        private int         m_InstanceId;
        private int         m_ServiceId;
        private IService    m_LogService;
        private string      m_LogFileFullPath;
        private TimerType   m_TimerType;
        /// <summary>
        /// For TimerType.Interval this is the interval length. For the calendar types it is an
        /// offset past the hour, day, week, month or year boundary. In every case it is also the
        /// period given to Timer.Change.
        /// </summary>
        private long        m_TimerMiliseconds;
        /// <summary>
        /// Milliseconds still owed after the timer's present due time; 0 means the next wake runs
        /// the service.
        /// </summary>
        private long        m_WaitLeft;

		#endregion
        
        #region Abstract

        protected abstract void ActivateService();
        public abstract void InitParameters(NameValueCollection parametersList);

        #endregion

        #region Props

        public Timer HandlerTimer 
        {
            get { return m_Timer;  }
            set { m_Timer = value; }
        }

        public int InstanceId
        {
            get { return m_InstanceId;  }
            set { m_InstanceId = value; }
        }

        public int ServiceId
        {
            get { return m_ServiceId;  }
            set { m_ServiceId = value; }
        }

        public IService LogService
        {
            get { return m_LogService;  }
            set { m_LogService = value; }
        }

        public string LogFileFullPath
        {
            get { return m_LogFileFullPath;  }
            set { m_LogFileFullPath = value; }
        }

        public TimerType HandlerTimerType
        {
            get{return m_TimerType;}
            set{m_TimerType = value;}
        }
        
        public long TimerMiliseconds
        {
            get{return m_TimerMiliseconds;}
            set{m_TimerMiliseconds = value;}
        }
        
        #endregion

        #region Core

        public void TimerElapsed(object sender)
        {
            // A due time of -1 disarms the timer, so no further callback starts while this one
            // works.
            if(m_Timer != null) m_Timer.Change(-1, 0);
            // A wake before the whole wait is over (see TimerWait) only waits on.
            if (m_Timer != null && m_WaitLeft > 0)
            {
                m_Timer.Change(TimerWait(m_WaitLeft), m_TimerMiliseconds);
                return;
            }
            try
            {
                ActivateService();
            }
            finally
            {
                // Re-arming in finally keeps the schedule going even when ActivateService throws.
                if (m_Timer != null)
                    m_Timer.Change(TimerWait(CalculateNextTimeInterval()), m_TimerMiliseconds);
            }
        }

        /// <summary>
        /// Returns the part of a wait that a timer takes, at most 4294967294 ms (about 49.7 days, less than a
        /// yearly wait), and keeps the rest for the wakes after it.
        /// </summary>
        public long TimerWait(long wait)
        {
            // A wait of 5,000,000,000 ms returns 4294967294 and leaves 705,032,706 for the next
            // wake; that wake returns 705,032,706 and leaves 0. A wait at or below the cap is
            // returned whole and leaves 0.
            m_WaitLeft = wait - Math.Min(wait, 4294967294);
            return wait - m_WaitLeft;
        }

        private long CalculateNextTimeInterval()
        {
            DateTime now = DateTime.Now;
            switch (m_TimerType)
            {
                case TimerType.Interval:
                    return m_TimerMiliseconds;

                case TimerType.Hourly:
                    DateTime nextHour = now.AddHours(1);
                    // Hourly example: at 10:20 with an offset of 300000 ms, 11:20 is cut to 11:00,
                    // and adding 5 minutes gives 11:05, a wait of 2,700,000 ms.
                    nextHour = new DateTime(nextHour.Year, nextHour.Month, nextHour.Day, nextHour.Hour, 0, 0);
                    nextHour = nextHour.AddMilliseconds(m_TimerMiliseconds);
                    TimeSpan hourInterval = nextHour - now;
                    // Clamping at 0 keeps a negative due time away from Timer.Change, and
                    // Convert.ToInt64 rounds the fractional milliseconds.
                    return Convert.ToInt64(Math.Max(hourInterval.TotalMilliseconds, 0));

                case TimerType.Daily:
                    DateTime nextDay = now.AddDays(1);
                    nextDay = nextDay.Date;
                    nextDay = nextDay.AddMilliseconds(m_TimerMiliseconds);
                    TimeSpan dayInterval = nextDay - now;
                    return Convert.ToInt64(Math.Max(dayInterval.TotalMilliseconds, 0));

                case TimerType.Weekly:
                    DateTime nextWeek = now.AddDays(7);
                    // DayOfWeek counts from Sunday as 0, so this steps back to the Sunday that
                    // starts the week seven days ahead. From a Wednesday it lands on the Sunday
                    // four days later; from a Sunday it lands on the next Sunday.
                    nextWeek = nextWeek.Date.AddDays((int)(nextWeek.DayOfWeek) * -1).Date;
                    nextWeek = nextWeek.AddMilliseconds(m_TimerMiliseconds);
                    TimeSpan weekInterval = nextWeek - now;
                    return Convert.ToInt64(Math.Max(weekInterval.TotalMilliseconds, 0));

                case TimerType.Monthly:
                    DateTime nextMonth = now.AddMonths(1);
                    // This is midnight on the first day of next month. AddMonths clamps a late day
                    // to the shorter month's end, but only the year and month are kept.
                    nextMonth = new DateTime(nextMonth.Year, nextMonth.Month, 1);
                    nextMonth = nextMonth.AddMilliseconds(m_TimerMiliseconds);
                    TimeSpan monthInterval = nextMonth - now;
                    return Convert.ToInt64(Math.Max(monthInterval.TotalMilliseconds, 0));

                case TimerType.Yearly:
                    DateTime nextYear = now.AddYears(1);
                    nextYear = new DateTime(nextYear.Year, 1, 1);
                    nextYear = nextYear.AddMilliseconds(m_TimerMiliseconds);
                    return Convert.ToInt64(Math.Max((nextYear - now).TotalMilliseconds, 0));

                default:
                    // Any other timer type yields long.MaxValue, which TimerWait spreads over
                    // repeated maximum waits, so in practice the service does not run again.
                    return long.MaxValue;
            }

        }

        #endregion

	}
}
