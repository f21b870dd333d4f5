/*
 * Holds a start and end time, set once by the constructor; nothing requires the start to precede
 * the end.
 */
using System;

namespace TELRAVIK.VLM.LoggingEngine
{
    class TimePeriod
    {
        public TimePeriod (DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
    }
}
