using System;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Class to encapsulate information related to number of seats of a network licensed product.
    /// </summary>
    public class  SeatCount
    {
        /// <summary>
        /// Both values are stored as given. Count is not checked, and Time keeps the caller's
        /// DateTimeKind.
        /// </summary>
        public SeatCount(DateTime time, int count)
        {
            Time = time;
            Count = count;
        }

        /// <summary>
        /// Represents the time at which the seat count has changed.
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// Represents number of seats.
        /// </summary>
        public int Count { get; private set; }
    }
}
