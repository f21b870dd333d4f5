using TELRAVIK.VLM.DatabaseCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace TELRAVIK.VLM.LoggingEngine
{
    //Disable warning for complexity on this class
    #pragma warning disable S1541 
    //Disable warning for too much code in this class
    #pragma warning disable S1448

    /// <summary>
    /// Provides access to the logging database accessable through <see cref="IAgreementDataReader"/>
    /// </summary>
    internal class AgreementDataReader : UsageDataReader, IAgreementDataReader
    {
        private readonly Version fileVersion;
        private readonly SQLiteUtils.DatabaseType type;
        private readonly DateTime oldestDate;
        private readonly DateTime newestDate;

        /// <summary>
        /// Initializes a new instance of the AgreementDataReader class with the specified file path
        /// </summary>
        /// <param name="filePath">The path of the local usage log to read from</param>
        public AgreementDataReader(string filePath)
            : base(filePath)
        {
            // Runs before the file is opened, so a rejected caller never touches the database.
            CallerVerification.ThrowIfCallingAssemblyIsNotLicensing();
            try
            {
                using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT VlmVersion, Type, OldestEndDateInDatabase, NewestEndDateInDatabase
                                        FROM DatabaseInfo";

                        // Single() requires exactly one DatabaseInfo row. An empty or duplicated
                        // table raises InvalidOperationException, which the SQLiteException
                        // handler below does not catch or log. Both dates are stored as DateTime
                        // ticks.
                        var dbInfo = command.ExecuteReaderAsEnumerator((item) => new
                        {
                            FileVersion = item.GetString(0),
                            Type = item.GetByte(1),
                            OldestDate = new DateTime(item.GetInt64(2)),
                            NewestDate = new DateTime(item.GetInt64(3))
                        }).Single();

                        // A malformed version string makes the Version constructor throw, and the
                        // SQLiteException handler does not catch that either.
                        fileVersion = new Version(dbInfo.FileVersion);
                        type = (SQLiteUtils.DatabaseType)dbInfo.Type;
                        oldestDate = dbInfo.OldestDate;
                        newestDate = dbInfo.NewestDate;
                    }
                }
            }
            catch (SQLiteException e)
            {
                Logger.LogException("The specified file is not a valid database", e);
                throw new InvalidOperationException("The specified file is not a valid database", e);
            }
            // Checked outside the try, so a readable SQLite file of another database type gets its
            // own logged error instead of the "not a valid database" one.
            if (type != SQLiteUtils.DatabaseType.Agreement)
            {
                string errorMessage = "The specified database is not an agreement database";
                Logger.LogError("Error in the constructor of AgreementDataReader. Error message : {0}. Database file : {1}", errorMessage, filePath);
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Gets the agreement administrator's info
        /// </summary>
        public AdminInfo AdminInfo
        {
            get
            {
                using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT Name, Email, Phone, Url
                                        FROM AdminInfo";

                        // Each read opens a new connection and requires exactly one AdminInfo row.
                        return command.ExecuteReaderAsEnumerator((item) => new AdminInfo(
                            item.GetString(0), item.GetString(1), item.GetString(2), item.GetString(3))).Single();
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of the fields that were defined in the custom fields element at the time the server generated the agreement file 
        /// </summary>
        /// <returns>A collection of FieldDefinitions describing the custom fields configured in the database</returns>
        public IEnumerable<CustomFieldInfo> GetCustomFieldInfo()
        {
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT Id, FieldName, SpecialCustomField
                                    FROM CustomField";

                    // ToList materializes the rows while the connection is still open. A lazy
                    // sequence would be enumerated only after the command and connection were
                    // disposed.
                    return command.ExecuteReaderAsEnumerator((row) =>
                        new CustomFieldInfo(row.GetInt32(0), row.GetString(1), (SpecialCustomField)row.GetByte(2))).ToList();
                }
            }
        }

        /// <summary>
        /// Gets a list of clients found in the database
        /// </summary>
        /// <returns>The list of clients found in the database</returns>
        public IEnumerable<Client> GetClients()
        {
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT Client.ClientName, Client.IsUser, Client.ComputerId, CustomField.Id, CustomFieldData.Value
                                    FROM CustomFieldData
                                        INNER JOIN Client ON CustomFieldData.Client_GUID = Client.Client_GUID
                                        INNER JOIN CustomField ON CustomFieldData.CustomField_GUID = CustomField.CustomField_GUID";

                    // The inner joins leave out clients that have no custom field data at all.
                    // Rows are grouped by name, IsUser and ComputerId together, so a NULL
                    // ComputerId becomes its own key value null.
                    return command.ExecuteReaderAsEnumerator()
                        .GroupBy((row) => new { ClientName = row.GetString(0), IsUser = row.GetBoolean(1), ComputerId = (row.IsDBNull(2)) ? null : row.GetString(2) },
                        (row) => new CustomFieldValue(row.GetInt32(3), row.GetString(4)))
                        .Select((clientValues) => new Client
                       (
                           clientValues.Key.ClientName,
                           clientValues.Key.IsUser,
                           clientValues.Key.ComputerId,
                           clientValues
                       )).ToList();
                }
            }
        }

        /// <summary>
        /// Gets a list of the licenses in the logging database
        /// </summary>
        /// <returns>A collection of LicenseInfo describing the licenses in the database</returns>
        public IEnumerable<LicenseInfo> GetLicenses()
        {
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The sum yields 0 to 3 when both flags are set. For example, IsUser 1 and
                    // IsConcurrent 1 gives 1 + 2 = 3. If either column is NULL, the sum is NULL
                    // and COALESCE turns it into 4. The cast relies on these numbers matching
                    // LicenseModel.
                    command.CommandText = @"SELECT PackageName, DisplayName, COALESCE(IsUser + (IsConcurrent * 2), 4), SerialNumber
                                        FROM LicenseInfo";

                    return command.ExecuteReaderAsEnumerator((row) =>
                        new LicenseInfo(row.GetString(0), row.GetString(1), (LicenseModel)row.GetInt32(2), row.GetString(3))).ToList();
                }
            }
        }

        /// <summary>
        /// Gets lists of permissioned clients and excluded clients currently in the logging database
        /// </summary>
        /// <returns>A collection of PermissionAssignment describing the current license permissions in the database</returns>
        public IEnumerable<PermissionAssignment> GetCurrentPermissions()
        {
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    //return a PermissionAssignment for every Client, null value PackageName represents default permissions
                    command.CommandText = @"SELECT PermissionCurrent.PackageName, Client.ClientName, Client.IsUser
                                        FROM Client
                                            LEFT OUTER JOIN PermissionCurrent ON Client.ClientName = PermissionCurrent.ClientName AND Client.IsUser = PermissionCurrent.IsUser";

                    // The left join yields one assignment with a null PackageName for a client
                    // with no PermissionCurrent rows. It yields one assignment per row for a
                    // client with several.
                    return command.ExecuteReaderAsEnumerator((item) => new PermissionAssignment(
                        item.IsDBNull(0) ? null : item.GetString(0),
                        item.GetString(1),
                        item.GetBoolean(2))).ToList();
                }
            }
        }

        /// <summary>
        /// Gets a list of the detached packages existing in the database (including named users, named hosts, and any exchanged detached packages)
        /// </summary>
        /// <returns>The detached packages listed in USAGELOG file</returns>
        public IEnumerable<DetachedPackageInfo> GetAllDetachedPackages()
        {
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT DetachedPackage_GUID, PackageName, ClientName, IsUser, ExpirationDate, IsHomeLicense, HostIdLockedTo, StartTime, NULL AS EndTime, NULL   AS EndSource
                                        FROM DetachedPackageCurrent";

                    // Current rows get NULL EndTime and EndSource so both queries return the same
                    // ten columns for Union. Column 0 is never passed to DetachedPackageInfo, but
                    // it is part of every row that Union compares.
                    List<UniqueRow> currentDetached = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    command.CommandText = @"SELECT DetachedPackage_GUID, PackageName, ClientName, IsUser, ExpirationDate, IsHomeLicense, HostIdLockedTo, StartTime, EndTime, EndSource
                                        FROM DetachedPackageDuration";

                    // Times are stored as ticks. Convert.ToInt64 accepts whichever integer type
                    // the reader returns. StartTime must be present, while a NULL expiration, end
                    // time or end source becomes null.
                    return currentDetached.Union(command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow)).ToList()
                        .Select((item) => new DetachedPackageInfo(item.GetString(1), item.GetString(2), item.GetBoolean(3), item.IsDBNull(4) ? (DateTime?)null : new DateTime(Convert.ToInt64(item[4])), item.GetBoolean(5), item.GetString(6), new DateTime(Convert.ToInt64(item[7])), item.IsDBNull(8) ? (DateTime?)null : new DateTime(Convert.ToInt64(item[8])), item.IsDBNull(9) ? (DetachedPackageEndSource?)null : (DetachedPackageEndSource)item.GetByte(9)));
                }
            }
        }

        /// <summary>
        /// Calculates the maximum number of seats purchased for a specified package during a specified time period
        /// </summary>
        /// <param name="packageName">The name of the package being queried</param>
        /// <param name="startTime">The start time of the specified time period</param>
        /// <param name="endTime">The end time of the specified time period</param>
        /// <param name="timeZone">The time zone of the specified time period, defaults to the local time zone</param>
        /// <returns>Returns the total number of seats purchased for the specified package during the specified time period</returns>
        public int GetMaxTotalSeats(string packageName, DateTime startTime, DateTime endTime, TimeZoneInfo timeZone)
        {
            // A null time zone means local time. ConvertTimeToUtc throws if the DateTime's Kind
            // conflicts with the zone, for example a Utc value paired with a non-UTC zone.
            timeZone = timeZone ?? TimeZoneInfo.Local;
            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // For each LicenseCount period that overlaps the window, the query adds the
                    // largest positive seat differential. That differential must come from an
                    // assignment overlapping both the window and that period. The answer is the
                    // largest of these totals. For example, a count of 10 plus differentials of 2
                    // and 5 gives 15. A second period of 12 with no assignments gives 12, so the
                    // result is 15.
                    command.CommandText = @"SELECT MAX(TotalSeat)
                                        FROM (
                                              SELECT L.AgreementCount + COALESCE(MAX(S.AgreementSeatDifferential), 0) AS TotalSeat
                                              FROM LicenseCount AS L
                                                  LEFT OUTER JOIN SeatAssignmentCount AS S ON S.AgreementSeatDifferential > 0 AND S.StartTime < @EndTime AND (S.EndTime IS NULL OR  S.EndTime > @StartTime) AND L.PackageName = S.PackageName AND (S.EndTime IS NULL OR S.EndTime > L.StartTime) AND (L.EndTime IS NULL OR    L.EndTime > S.StartTime)
                                              WHERE L.PackageName = @PackageName AND L.StartTime < @EndTime AND (L.EndTime IS NULL OR L.EndTime > @StartTime)
                                              GROUP BY L.LicenseCount_GUID, L.AgreementCount
                                             ) AS TotalSeats";

                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;

                    object result = command.ExecuteScalar();
                    // If no license period overlaps the window, MAX over an empty set returns
                    // NULL, and that is reported as -1.
                    return (result == null || result is DBNull) ? -1 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Queries the local usage log for component activity
        /// </summary>
        /// <param name="startTime">The start time used to query component activity</param>
        /// <param name="endTime">The end time used to the component activity</param>
        /// <param name="timeZone">The time zone used for the query, defaults to the local time zone</param>
        /// <returns>Returns a list of component activity occurring between the specified times</returns>
        public IEnumerable<Activity> GetComponentActivity(DateTime startTime, DateTime endTime, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;
            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            // The comparison happens after conversion, so an empty or inverted window is judged in
            // UTC.
            if (startTime >= endTime)
                throw new ArgumentException("endTime must be greater than startTime");
            
            using (SQLiteConnection connection = SQLiteUtils.GetNewConnection(filePath))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Parameters are bound once and reused by both queries run on this command.
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    // These are confirmed checkouts that are still open. The start is clipped to
                    // @StartTime and the end is fixed at @EndTime because there is no checkin yet.
                    // Only IsUser = FALSE selects ComputerName. A NULL IsUser falls to Username
                    // and is reported as a user.
                    command.CommandText = @"SELECT CheckoutComponent_GUID, CheckoutComponent.ComponentName, CASE WHEN CheckoutCurrent.CheckoutTime < @StartTime THEN @StartTime ELSE    CheckoutCurrent.CheckoutTime END, @EndTime, CASE WHEN LicenseInfo.IsUser = FALSE THEN CheckoutCurrent.ComputerName ELSE CheckoutCurrent.Username END AS  ClientName, COALESCE(LicenseInfo.IsUser, TRUE)
                                        FROM CheckoutComponent
                                            INNER JOIN CheckoutCurrent ON CheckoutComponent.Checkout_GUID = CheckoutCurrent.Checkout_GUID
                                            INNER JOIN LicenseInfo ON CheckoutCurrent.PackageName = LicenseInfo.PackageName
                                        WHERE CheckoutCurrent.CheckoutTime < @EndTime AND CheckoutCurrent.ConfirmedCheckout = TRUE";

                    List<UniqueRow> durations = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();
                    // These are finished checkouts that overlap the window with CheckoutResult 0,
                    // clipped to the window at both ends.
                    command.CommandText = @"SELECT CheckoutComponent_GUID, CheckoutComponent.ComponentName, CASE WHEN CheckoutDuration.CheckoutTime < @StartTime THEN @StartTime ELSE   CheckoutDuration.CheckoutTime END, CASE WHEN CheckoutDuration.CheckinTime > @EndTime THEN @EndTime ELSE CheckoutDuration.CheckinTime END, CASE WHEN   LicenseInfo.IsUser = FALSE THEN CheckoutDuration.ComputerName ELSE CheckoutDuration.Username END AS ClientName, COALESCE(LicenseInfo.IsUser, TRUE)
                                        FROM CheckoutComponent
                                            INNER JOIN CheckoutDuration ON CheckoutComponent.Checkout_GUID = CheckoutDuration.Checkout_GUID
                                            INNER JOIN LicenseInfo ON CheckoutDuration.PackageName = LicenseInfo.PackageName
                                        WHERE CheckoutDuration.CheckoutTime < @EndTime AND CheckoutDuration.CheckinTime > @StartTime AND CheckoutDuration.CheckoutResult = 0";

                    // Union merges open and finished checkouts and drops rows that compare equal.
                    durations = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(durations).ToList();

                    // With a window of 09:00–17:00, a checkout from 08:00 to 10:30 counts as
                    // 09:00–10:30, which is 1.5 hours. Client names are grouped upper-cased with
                    // the invariant culture, so "alice" and "ALICE" add up together. The name
                    // reported is taken from the group's first record.
                    return durations.Select((item) => new
                    {
                        ComponentName = item.GetString(1),
                        CheckoutTime = new DateTime(Convert.ToInt64(item[2])),
                        CheckinTime = new DateTime(Convert.ToInt64(item[3])),
                        ClientName = item.GetString(4),
                        IsUser = item.GetBoolean(5)
                    })
                    .GroupBy(durationRecord => new
                    {
                        clientName = durationRecord.ClientName.ToUpper(CultureInfo.InvariantCulture),
                        durationRecord.IsUser,
                        durationRecord.ComponentName
                    })
                    .Select(groupedDuration => new
                    {
                        groupedDuration,
                        clientName = groupedDuration.First().ClientName
                    })
                    .Select(i => new Activity(startTime, i.groupedDuration.Key.ComponentName, i.clientName, i.groupedDuration.Key.IsUser, i.groupedDuration.Select((item) => (item.CheckinTime - item.CheckoutTime)).Sum(timespan => timespan.TotalHours))).ToList();
                }
            }
        }
    }
}
