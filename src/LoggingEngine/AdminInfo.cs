namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Represents the admin information record in the logging database
    /// </summary>
    public class AdminInfo
    {
        /// <summary>
        /// Initializes a new instance of the AdminInfo class with the specified information
        /// </summary>
        /// <param name="name">Name of the administrator</param>
        /// <param name="email">Contact email address</param>
        /// <param name="phone">Contact phone number</param>
        /// <param name="url">Administrator website URL</param>
        public AdminInfo(string name, string email, string phone, string url)
        {
            // Values are stored exactly as given, without validation, and the private setters keep
            // the record read-only once built. AgreementDataReader fills it from the single row of
            // the AdminInfo table, reading all four columns as strings.
            Name = name;
            Email = email;
            Phone = phone;
            Url = url;
        }

        /// <summary>
        /// Gets the administrator name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the administrator email
        /// </summary>
        public string Email { get; private set; }

        /// <summary>
        /// Gets the administrator phone number
        /// </summary>
        public string Phone { get; private set; }

        /// <summary>
        /// Gets the administrator URL
        /// </summary>
        public string Url { get; private set; }
    }
}
