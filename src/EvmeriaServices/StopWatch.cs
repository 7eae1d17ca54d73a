using System.Diagnostics;

namespace EvmeriaServices.API.Diagnostics
{
    /// <summary>
    /// Stop watch that times laps in ms
    /// </summary>
    public class StopWatch
    {
        private readonly Stopwatch m_Watch = new Stopwatch();
        private long m_LastLap;

        public void Start()
        {
            m_LastLap = 0;
            m_Watch.Restart();
        }

        /// <summary>
        /// Returns the ms since Start or the last Lap.
        /// </summary>
        public long Lap()
        {
            long now = m_Watch.ElapsedMilliseconds;
            long lap = now - m_LastLap;
            m_LastLap = now;
            return lap;
        }

        public void Stop()
        {
            m_Watch.Stop();
        }
    }
}
