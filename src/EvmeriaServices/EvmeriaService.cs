using Evmeria.AltatecWeb.Logging;
using System;
using System.ServiceProcess;
using System.Threading;

namespace EvmeriaServices.API
{
    /// <summary>
    /// Windows service that runs DoWork at once when started, then again TimerInterval ms after each run ends
    /// </summary>
    public abstract class EvmeriaService : ServiceBase
    {
        private Timer m_Timer;

        /// <summary>
        /// Gets or sets the time in ms between the end of one DoWork and the start of the next.
        /// </summary>
        public int TimerInterval { get; set; } = 60000;

        protected override void OnStart(string[] args)
        {
            m_Timer = new Timer(OnTimer, null, 0, Timeout.Infinite);
        }

        protected override void OnStop()
        {
            lock (this)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }

        /// <summary>
        /// The service's work, run on each timer tick
        /// </summary>
        protected virtual void DoWork()
        {
        }

        private void OnTimer(object state)
        {
            try
            {
                DoWork();
            }
            catch (Exception e)
            {
                Logger.LogError(this.ToString(), e.Message, false);
            }
            lock (this)
            {
                if (m_Timer != null) { m_Timer.Change(TimerInterval, Timeout.Infinite); }
            }
        }
    }
}
