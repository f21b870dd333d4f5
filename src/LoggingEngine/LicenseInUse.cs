/*
 * Describes one use of a license: when it happened, which user and computer held it, and whether
 * the record came from a disconnection.
 */
using System;

namespace TELRAVIK.VLM.LoggingEngine
{
    public class LicenseInUse
    {
        /// <summary>
        /// Stores the arguments as given, with no null or range checks.
        /// </summary>
        public LicenseInUse (DateTime time, string username, string computerName, bool isFromDisconnection)
        {
            Time = time;
            Username = username;
            ComputerName = computerName;
            IsFromDisconnection = isFromDisconnection;
        }

        public DateTime Time { get; private set; }
        public string Username { get; private set; }
        public string ComputerName { get; private set; }
        public bool IsFromDisconnection { get; private set; }
    }
}
