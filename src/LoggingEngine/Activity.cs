using System;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Represents an instance of component activity for a client
    /// </summary>
    public class Activity
    {
        /// <summary>
        /// Initializes a new instance of the Activity class with the specified activity details
        /// </summary>
        /// <param name="time">Activity timestamp</param>
        /// <param name="packageName">Name of the component</param>
        /// <param name="clientName">Name of the client</param>
        /// <param name="isUser">Whether the client identifies a user or host</param>
        /// <param name="hoursUsed">Number of component hours used</param>
        public Activity(DateTime time, string packageName, string clientName, bool isUser, double hoursUsed)
        {
            // Values are stored as given, without validation, and the private setters keep an
            // Activity read-only after construction. When GetComponentActivity builds one, Time is
            // the UTC start of the query window rather than a checkout time. HoursUsed is the
            // total of the clipped checkout durations for one client and component.
            Time = time;
            PackageName = packageName;
            ClientName = clientName;
            IsUser = isUser;
            HoursUsed = hoursUsed;
        }

        /// <summary>
        /// Gets the activity timestamp
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// Gets the name of the component
        /// </summary>
        public string PackageName { get; private set; }

        /// <summary>
        /// Gets the name of the client
        /// </summary>
        public string ClientName { get; private set; }

        /// <summary>
        /// Gets whether the client identifies a user or host
        /// </summary>
        public bool IsUser { get; private set; }

        /// <summary>
        /// Gets the number of component hours used
        /// </summary>
        public double HoursUsed { get; private set; }
    }
}
