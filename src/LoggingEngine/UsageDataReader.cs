/*
 * Answers license usage reports from a SQLite log database and, for the range-based queries, from
 * each linked archive database whose NewestEndDate is not before the requested start. Those
 * methods convert the caller's bounds from the given zone (local when null) to UTC ticks and run
 * parameterized commands on the main connection. They then rerun each command's last statement,
 * with all its parameters, on every qualifying archive. Rows with a GUID in column 0 are wrapped
 * in UniqueRow, so Union merges them by GUID alone. The merged rows become per-interval hours
 * through IntervalAccumulator, peak counts per interval, or event lists with times converted back
 * into the caller's zone.
 */
using TELRAVIK.VLM.DatabaseCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Implements IUsageDataReader over one database file. Each query method opens and disposes its
    /// own connections and commands, so an instance keeps no per-call state beyond the path.
    /// </summary>
    class UsageDataReader : IUsageDataReader
    {
        /// <summary>
        /// Path of the main database file that the query methods pass to
        /// SQLiteUtils.GetNewConnection, except GetCurrentlyInUse, which uses the overload without
        /// a path. The parameterless constructor leaves it null.
        /// </summary>
        protected readonly string filePath;
        
        internal UsageDataReader()
        {
        }

        /// <summary>
        /// Derived readers supply the main database path through this constructor.
        /// </summary>
        protected UsageDataReader(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Reports, for one package, the hours each client held it in each local day or month of
        /// the range. The client is the user name or the computer name, as chosen by isUser.
        /// Checkout rows give spans per client, while clients that appear only in permission rows
        /// get an entry with zero hours in every interval. All queries finish before return, so
        /// enumerating the result runs no database work.
        /// </summary>
        public IEnumerable<Activity> GetLicenseActivity(string packageName, bool isUser, DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            // A null zone means the machine's local zone, both for reading startTime and endTime
            // and for laying out the output intervals.
            timeZone = timeZone ?? TimeZoneInfo.Local;

            // Conversion happens before validation, so the range check compares instants. The
            // tables store UTC ticks, which is why the parameters below use the Ticks of these
            // converted values.
            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            // Equal or reversed bounds throw here, before any connection is opened.
            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> checkouts;
            List<string> checkoutsOrPermissions;
            // Permission queries return only a name in column 0, so they skip UniqueRow and are
            // merged by plain string Union, which compares ordinally and case-sensitively.
            Func<IDataRecord, string> convertRecordToString = (row) => row.GetString(0);
            // Both commands outlive the main connection. After the first block they keep their
            // last CommandText and every parameter added so far, and the archive loop reattaches
            // them to each archive connection to run those same last statements.
            using (SQLiteCommand command = new SQLiteCommand(), permissionCommand = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;
                    permissionCommand.Connection = dbConnection;

                    // Running checkouts always add something to the istribution, even if in progress / abandoned (more likely) before overlapping with start time
                    // query that matches our packageName and meets certain date criteria catches two cases:
                    // a) checked out before end time AND without firstCheckinTime / doesn't have an checkinTime at all
                    // b) checked out before end time, checked out after startTime, and is in CheckoutCurrentViaDisconnection
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, @Now, " + (isUser ? "Username" : "ComputerName") + @"
                                                FROM CheckoutCurrent
                                                WHERE CheckoutTime < @EndTime AND PackageName = @PackageName AND ConfirmedCheckout = TRUE";
                    // @Now, the current UTC tick count, stands in as the end of checkouts that are
                    // still running. An open checkout therefore counts up to the moment of the
                    // query, and IntervalAccumulator later clips it to endTime.
                    command.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    // The package name is always bound as a parameter. Only the client column is
                    // concatenated into the SQL, and it is one of two fixed literals picked by
                    // isUser.
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    // Cancellation is checked only between queries, so a query that is already
                    // executing runs to completion.
                    cancelToken.ThrowIfCancellationRequested();
                    // UniqueRow copies every column of each row into its own array, so the list
                    // stays usable after this connection is disposed.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    // For disconnected checkouts, the end is the earlier of @Now and
                    // ExpirationDate: an expiration already past ends the span there, while a
                    // future one ends it at @Now. Column 3 here is ClientName filtered by IsUser,
                    // not the Username/ComputerName choice of the previous query.
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CASE WHEN @Now > ExpirationDate THEN ExpirationDate ELSE @Now END, ClientName
                                                FROM CheckoutCurrentViaDisconnection
                                                WHERE CheckoutTime < @EndTime AND PackageName = @PackageName AND IsUser = @IsUser";
                    // @IsUser stays in this command's parameter collection for the later
                    // statements too.
                    command.Parameters.Add("@IsUser", DbType.Int64).Value = isUser;
                    cancelToken.ThrowIfCancellationRequested();
                    // New rows are placed first in Union, so when a GUID appears in both result
                    // sets, the row from this query is kept and the earlier one is dropped.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    // Completed / abandoned checkouts will have checkout event with check in result OR failed checkout that eventually succeeded (NetworkDrop)
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CheckinTime, " + (isUser ? "Username" : "ComputerName") + @"
                                                FROM CheckoutDuration
                                                WHERE CheckoutTime < @EndTime AND CheckinTime > @StartTime AND PackageName = @PackageName";
                    // @StartTime is needed only from this query on. CheckinTime > @StartTime keeps
                    // completed checkouts that end after the range begins, while the current-table
                    // queries above have no start bound.
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Because this query's rows come first in the Union, a checkout found both
                    // here and in a current table keeps its recorded CheckinTime rather than @Now
                    // or its expiration.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    // running / in progress / abandoned grant that will run indefinitely
                    permissionCommand.CommandText = @"SELECT ClientName
                                                  FROM PermissionCurrent
                                                  WHERE GrantTime < @EndTime AND PackageName = @PackageName AND IsUser = @IsUser";
                    // permissionCommand is a separate command object, so it needs its own copies
                    // of the parameters already bound on command.
                    permissionCommand.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    permissionCommand.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    permissionCommand.Parameters.Add("@IsUser", DbType.Int64).Value = isUser;
                    cancelToken.ThrowIfCancellationRequested();
                    // PermissionCurrent rows are used only for their names, which decide which
                    // clients appear with zero hours.
                    checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).ToList();

                    permissionCommand.CommandText = @"SELECT DISTINCT ClientName
                                                  FROM PermissionDuration
                                                  WHERE GrantTime < @EndTime AND RemovalTime > @StartTime AND PackageName = @PackageName AND IsUser = @IsUser";
                    permissionCommand.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Union both merges the two name sources and removes duplicate names, compared
                    // ordinally and case-sensitively.
                    checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).Union(checkoutsOrPermissions).ToList();

                    // Only archives whose NewestEndDate is not before startTime can hold rows
                    // overlapping the range, so older archives are skipped.
                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                // Each archive runs only the last statement given to each command, here the
                // CheckoutDuration and PermissionDuration queries. The parameter values are
                // unchanged, including the @Now taken before the main queries.
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        permissionCommand.Connection = innerDbConnection;

                        cancelToken.ThrowIfCancellationRequested();
                        // Archive rows come first in the Union, so a GUID present both in an
                        // archive and in the rows merged so far keeps the archive's values.
                        checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                        cancelToken.ThrowIfCancellationRequested();
                        checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).Union(checkoutsOrPermissions).ToList();
                    }
                }
            }

            // Client names are grouped case-insensitively, so HOST1 and host1 share one
            // accumulator, and the output key is the first spelling seen.
            var allClientDurations = new Dictionary<string, IntervalAccumulator>(comparer: StringComparer.OrdinalIgnoreCase);
            // Columns 1 and 2 hold tick counts. Convert.ToInt64 accepts whatever numeric type the
            // provider boxed, and IntervalAccumulator reads the resulting DateTimes as UTC.
            foreach (var checkout in checkouts.Select((row) => new { CheckoutTime = new DateTime(Convert.ToInt64(row[1])), CheckinTime = new DateTime(Convert.ToInt64(row[2])), ClientName = row.GetString(3) }))
            {
                IntervalAccumulator clientActivity;
                if (!allClientDurations.TryGetValue(checkout.ClientName, out clientActivity))
                {
                    // Every accumulator is built over the same range and interval mode, so every
                    // client later yields the same list of interval start dates.
                    clientActivity = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
                    allClientDurations.Add(checkout.ClientName, clientActivity);
                }
                // AddDuration clips the span to the range, so a checkout that began before
                // startTime adds only its part inside the range.
                clientActivity.AddDuration(checkout.CheckoutTime, checkout.CheckinTime);
            }
            // This accumulator never receives a duration, so every client mapped to it reports 0
            // hours in each interval. One instance can serve all such clients because it stays all
            // zeros.
            var sharedClientActivity = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
            foreach (string clientName in checkoutsOrPermissions)
            {
                // Clients that already have checkout hours keep them. Because keys ignore case, a
                // permission name that differs only in case does not add a second entry.
                if (!allClientDurations.ContainsKey(clientName))
                {
                    allClientDurations.Add(clientName, sharedClientActivity);
                }
            }

            // Each client expands to one Activity per interval, so the row count is clients times
            // intervals. For example, 3 clients over seven whole local days in daily mode give 21
            // rows.
            return allClientDurations.SelectMany(
                                    clientActivity => clientActivity.Value.GetIntervalDataInTimeZone(),
                                    (clientActivity, clientInterval) => new Activity(clientInterval.IntervalStartDate, packageName, clientActivity.Key, isUser, clientInterval.Hours));
        }

        public IEnumerable<Activity> GetClientActivity(string clientName, bool isUser, DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> checkouts;
            List<string> checkoutsOrPermissions;
            Func<IDataRecord, string> convertRecordToString = (row) => row.GetString(0);
            using (SQLiteCommand command = new SQLiteCommand(), permissionCommand = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;
                    permissionCommand.Connection = dbConnection;

                    // Running checkouts always add something to the istribution, even if in progress / abandoned (more likely) before overlapping with start time
                    // query that matches our clientName and meets certain date criteria catches two cases:
                    // a) checked out before end time AND without firstCheckinTime / doesn't have an checkinTime at all
                    // b) checked out before end time, checked out after startTime, and is in CheckoutCurrentViaDisconnection
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, @Now, PackageName
                                                FROM CheckoutCurrent
                                                WHERE CheckoutTime < @EndTime AND " + (isUser ? "Username" : "ComputerName") + @" = @ClientName AND ConfirmedCheckout = TRUE";
                    command.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    // Only the column compared with @ClientName is concatenated into the SQL, and
                    // it is one of two fixed literals. The name itself stays a parameter.
                    command.Parameters.Add("@ClientName", DbType.String, 64).Value = clientName;
                    cancelToken.ThrowIfCancellationRequested();
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    // Disconnected checkouts are matched on ClientName plus IsUser instead of the
                    // Username/ComputerName column. Their end is the earlier of @Now and
                    // ExpirationDate.
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CASE WHEN @Now > ExpirationDate THEN ExpirationDate ELSE @Now END, PackageName
                                                FROM CheckoutCurrentViaDisconnection
                                                WHERE CheckoutTime < @EndTime AND ClientName = @ClientName AND IsUser = @IsUser";
                    command.Parameters.Add("@IsUser", DbType.Int64).Value = isUser;
                    cancelToken.ThrowIfCancellationRequested();
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    // Completed / abandoned checkouts will have checkout event with check in result OR failed checkout that eventually succeeded (NetworkDrop)
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CheckinTime, PackageName
                                                FROM CheckoutDuration
                                                WHERE CheckoutTime < @EndTime AND CheckinTime > @StartTime AND " + (isUser ? "Username" : "ComputerName") + @" = @ClientName";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Completed-checkout rows come first in the Union, so they replace
                    // current-table rows that have the same Checkout_GUID.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    // running / in progress / abandoned grant that will run indefinitely
                    permissionCommand.CommandText = @"SELECT PackageName
                                                  FROM PermissionCurrent
                                                  WHERE GrantTime < @EndTime AND ClientName = @ClientName AND IsUser = @IsUser";
                    permissionCommand.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    permissionCommand.Parameters.Add("@ClientName", DbType.String, 64).Value = clientName;
                    permissionCommand.Parameters.Add("@IsUser", DbType.Int64).Value = isUser;
                    cancelToken.ThrowIfCancellationRequested();
                    checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).ToList();

                    permissionCommand.CommandText = @"SELECT DISTINCT PackageName
                                                  FROM PermissionDuration
                                                  WHERE GrantTime < @EndTime AND RemovalTime > @StartTime AND ClientName = @ClientName AND IsUser = @IsUser";
                    permissionCommand.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).Union(checkoutsOrPermissions).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                // The archive pass runs only the CheckoutDuration and PermissionDuration
                // statements, the last ones set on each command.
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        permissionCommand.Connection = innerDbConnection;

                        cancelToken.ThrowIfCancellationRequested();
                        checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                        cancelToken.ThrowIfCancellationRequested();
                        checkoutsOrPermissions = permissionCommand.ExecuteReaderAsEnumerator(convertRecordToString).Union(checkoutsOrPermissions).ToList();
                    }
                }
            }

            // Keys here are package names, compared case-insensitively, each with its own
            // accumulator.
            var allLicenseDurations = new Dictionary<string, IntervalAccumulator>(comparer: StringComparer.OrdinalIgnoreCase);
            foreach (var checkout in checkouts.Select((row) => new { CheckoutTime = new DateTime(Convert.ToInt64(row[1])), CheckinTime = new DateTime(Convert.ToInt64(row[2])), PackageName = row.GetString(3) }))
            {
                IntervalAccumulator licenseActivity;
                if (!allLicenseDurations.TryGetValue(checkout.PackageName, out licenseActivity))
                {
                    licenseActivity = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
                    allLicenseDurations.Add(checkout.PackageName, licenseActivity);
                }
                licenseActivity.AddDuration(checkout.CheckoutTime, checkout.CheckinTime);
            }
            // Packages seen only in permission rows share this accumulator, which is never filled,
            // so they report 0 hours for each interval.
            var sharedLicenseActivity = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
            foreach (string licenseName in checkoutsOrPermissions)
            {
                if (!allLicenseDurations.ContainsKey(licenseName))
                {
                    allLicenseDurations.Add(licenseName, sharedLicenseActivity);
                }
            }

            // Each Activity takes its package from the dictionary key and its client from the
            // requested clientName as given, so the client is spelled as the caller spelled it,
            // not as the database stores it.
            return allLicenseDurations.SelectMany(
                                    licenseActivity => licenseActivity.Value.GetIntervalDataInTimeZone(),
                                    (licenseActivity, licenseInterval) => new Activity(licenseInterval.IntervalStartDate, licenseActivity.Key, clientName, isUser, licenseInterval.Hours));
        }

        public IEnumerable<SeatCount> GetMaxSeatAssignments(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> permissions;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;
                    command.CommandText = @"SELECT Permission_GUID, GrantTime, @Now
                                                FROM PermissionCurrent
                                                WHERE GrantTime < @EndTime AND PackageName = @PackageName";
                    // Open grants are treated as lasting until query time, so a grant that is
                    // still open counts in every interval from its grant time onward.
                    command.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    cancelToken.ThrowIfCancellationRequested();
                    permissions = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    command.CommandText = @"SELECT Permission_GUID, GrantTime, RemovalTime
                                                FROM PermissionDuration
                                                WHERE GrantTime < @EndTime AND RemovalTime > @StartTime AND PackageName = @PackageName";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Rows from PermissionDuration take precedence over PermissionCurrent rows
                    // with the same GUID.
                    permissions = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(permissions).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                // Archives contribute only PermissionDuration rows, since that is this command's
                // last statement.
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        permissions = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(permissions).ToList();
                    }
                }
            }

            // No clipping happens here. The SQL already limits grants to those starting before
            // endTime, and GetMaxCountsFromIntervals counts only at instants from startTimeUtc
            // onward.
            return GetMaxCountsFromIntervals(startTime, endTime, intervalMode, permissions.Select((row) => new Interval(new DateTime(Convert.ToInt64(row[1])), new DateTime(Convert.ToInt64(row[2])))), timeZone);
        }

        /// <summary>
        /// Reports the largest agreement seat count in force during each local interval. Each
        /// LicenseCount row that overlaps the range is read as a step: from its StartTime the count
        /// becomes AgreementCount until a later row replaces it.
        /// </summary>
        public IEnumerable<SeatCount> GetMaxAgreementSeats(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> licenseCounts;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;
                    command.CommandText = @"SELECT LicenseCount_GUID, StartTime, AgreementCount
                                              FROM LicenseCount
                                              WHERE StartTime < @EndTime AND COALESCE(EndTime, @EndTime) > @StartTime AND PackageName = @PackageName";
                    // A row with a null EndTime is treated as open through COALESCE to @EndTime,
                    // so it overlaps the range whenever it started before endTime.
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    cancelToken.ThrowIfCancellationRequested();
                    licenseCounts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Archives rerun the same LicenseCount query, and a GUID already merged
                        // takes the archive's values.
                        licenseCounts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(licenseCounts).ToList();
                    }
                }
            }

            // Only StartTime and AgreementCount are passed on. A row's EndTime matters only to the
            // SQL filter, so a count ends only when a later-starting row takes over.
            return GetMaxCountFromEvents(startTime, endTime, intervalMode, licenseCounts.Select((row) => new CountChangeEvent(new DateTime(Convert.ToInt64(row[1])), Convert.ToInt32(row[2]))), timeZone);
        }

        /// <summary>
        /// Lists each overdraft-seat grant of the package whose GrantTime falls in [startTime,
        /// endTime), as a time in the caller's zone plus the client name. Both current and
        /// completed permissions are searched.
        /// </summary>
        public IEnumerable<ClientEvent> GetOverdraftEvents(string packageName, DateTime startTime, DateTime endTime, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> overdraftSeats;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    command.CommandText = @"SELECT Permission_GUID, GrantTime, ClientName
                                        FROM PermissionCurrent
                                        WHERE GrantTime >= @StartTime AND GrantTime < @EndTime AND PackageName = @PackageName AND IsOverdraftSeat = TRUE";
                    // Both statements on this command use the same three parameters, so they are
                    // bound once before either runs.
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    cancelToken.ThrowIfCancellationRequested();
                    overdraftSeats = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    command.CommandText = @"SELECT Permission_GUID, GrantTime, ClientName
                                        FROM PermissionDuration
                                        WHERE GrantTime >= @StartTime AND GrantTime < @EndTime AND PackageName = @PackageName AND IsOverdraftSeat = TRUE";
                    cancelToken.ThrowIfCancellationRequested();
                    overdraftSeats = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(overdraftSeats).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Archives add only PermissionDuration matches, since that is the
                        // command's last statement.
                        overdraftSeats = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(overdraftSeats).ToList();
                    }
                }
            }

            // The list is not sorted here. Each grant time is converted from stored UTC ticks into
            // the caller's zone.
            return overdraftSeats.Select((row) => new ClientEvent(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(row[1])), timeZone), row.GetString(2)));
        }

        /// <summary>
        /// Reports the peak number of simultaneous checkouts of the package in each local interval.
        /// It uses the same current, disconnected and completed sources as GetLicenseActivity, but
        /// selects no client column.
        /// </summary>
        public IEnumerable<SeatCount> GetMaxCheckoutCounts(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> checkouts;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, @Now
                                                FROM CheckoutCurrent
                                                WHERE CheckoutTime < @EndTime AND PackageName = @PackageName AND ConfirmedCheckout = TRUE";
                    command.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    cancelToken.ThrowIfCancellationRequested();
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    // Disconnected checkouts end at the earlier of @Now and ExpirationDate. Unlike
                    // the activity reports, this query has no IsUser filter, so both user and
                    // computer disconnections count.
                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CASE WHEN @Now > ExpirationDate THEN ExpirationDate ELSE @Now END
                                                FROM CheckoutCurrentViaDisconnection
                                                WHERE CheckoutTime < @EndTime AND PackageName = @PackageName";
                    cancelToken.ThrowIfCancellationRequested();
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, CheckinTime
                                                FROM CheckoutDuration
                                                WHERE CheckoutTime < @EndTime AND CheckinTime > @StartTime AND PackageName = @PackageName";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Completed checkouts come first in the Union, so their CheckinTime replaces
                    // the provisional end of a matching current row.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Only the CheckoutDuration statement runs against archives.
                        checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();
                    }
                }
            }

            // Each merged row becomes one UTC interval from CheckoutTime to its end, for the
            // peak-count sweep.
            return GetMaxCountsFromIntervals(startTime, endTime, intervalMode, checkouts.Select((row) => new Interval(new DateTime(Convert.ToInt64(row[1])), new DateTime(Convert.ToInt64(row[2])))), timeZone);
        }

        /// <summary>
        /// Lists checkouts of the package started in [startTime, endTime) whose CheckoutResult
        /// equals -4. Each is returned as a local time plus the user or computer name chosen by
        /// isUser. Only CheckoutDuration is searched, in the main database and in qualifying
        /// archives.
        /// </summary>
        public IEnumerable<ClientEvent> GetDeniedCheckoutEvents(string packageName, bool isUser, DateTime startTime, DateTime endTime, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> deniedCheckouts;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    command.CommandText = @"SELECT Checkout_GUID, CheckoutTime, " + (isUser ? "Username" : "ComputerName") + @"
                                        FROM CheckoutDuration
                                        WHERE CheckoutTime >= @StartTime AND CheckoutTime < @EndTime AND PackageName = @PackageName AND CheckoutResult = -4";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;
                    cancelToken.ThrowIfCancellationRequested();
                    deniedCheckouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        deniedCheckouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(deniedCheckouts).ToList();
                    }
                }
            }

            // Times are converted from stored UTC ticks into the caller's zone, and the order is
            // whatever the merged list holds.
            return deniedCheckouts.Select((row) => new ClientEvent(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(row[1])), timeZone), row.GetString(2)));
        }

        /// <summary>
        /// Builds hours per client, package and interval for every package that LicenseInfo marks
        /// as non-concurrent, from permission grants. Each package also gets one null-client row
        /// per interval for seats not assigned to anyone. Those seat-hours come from
        /// SeatAssignmentCount rows, weighted by the number of unassigned seats, and are joined to
        /// the permission activity in AggregatePackageClientDurations.
        /// </summary>
        public IEnumerable<Activity> GetNonConcurrentLicenseActivity(DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> permissions, seatAssignmentCounts;
            using (SQLiteCommand permissionCommand = new SQLiteCommand(), seatAssignmentCountCommand = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    permissionCommand.Connection = dbConnection;
                    seatAssignmentCountCommand.Connection = dbConnection;

                    permissionCommand.CommandText = @"SELECT PermissionCurrent.Permission_GUID, PermissionCurrent.GrantTime, @EndTime, PermissionCurrent.ClientName, LicenseInfo.PackageName, LicenseInfo.IsUser
                                                FROM PermissionCurrent
                                                    INNER JOIN LicenseInfo ON LicenseInfo.PackageName = PermissionCurrent.PackageName
                                                WHERE PermissionCurrent.GrantTime < @EndTime AND LicenseInfo.IsConcurrent = FALSE";
                    // Open grants end at @EndTime here, not at query time, so a grant that is
                    // still open counts through endTime even when endTime lies in the future.
                    permissionCommand.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    permissions = permissionCommand.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    permissionCommand.CommandText = @"SELECT PermissionDuration.Permission_GUID, PermissionDuration.GrantTime, PermissionDuration.RemovalTime, PermissionDuration.ClientName, LicenseInfo.PackageName, LicenseInfo.IsUser
                                                FROM PermissionDuration
                                                    INNER JOIN LicenseInfo ON LicenseInfo.PackageName = PermissionDuration.PackageName
                                                WHERE PermissionDuration.GrantTime < @EndTime AND PermissionDuration.RemovalTime > @StartTime AND LicenseInfo.IsConcurrent = FALSE";
                    // Completed grants must also end after startTime to overlap. Current grants
                    // need no such check because they run to @EndTime.
                    permissionCommand.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    permissions = permissionCommand.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(permissions).ToList();

                    // An open SeatAssignmentCount row (null EndTime) runs to @EndTime, both in the
                    // filter and in the returned end column.
                    seatAssignmentCountCommand.CommandText = @"SELECT SeatAssignmentCount.SeatAssignmentCount_GUID, SeatAssignmentCount.StartTime, COALESCE(SeatAssignmentCount.EndTime, @EndTime), SeatAssignmentCount.AgreementSeatDifferential, LicenseInfo.PackageName
                                                  FROM SeatAssignmentCount
                                                      INNER JOIN LicenseInfo ON LicenseInfo.PackageName = SeatAssignmentCount.PackageName
                                                  WHERE SeatAssignmentCount.StartTime < @EndTime AND COALESCE(SeatAssignmentCount.EndTime, @EndTime) > @StartTime AND LicenseInfo.IsConcurrent = FALSE";
                    // This command needs its own parameter objects. Their values match the
                    // permission command's.
                    seatAssignmentCountCommand.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    seatAssignmentCountCommand.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    seatAssignmentCounts = seatAssignmentCountCommand.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        permissionCommand.Connection = innerDbConnection;
                        seatAssignmentCountCommand.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Each archive reruns the PermissionDuration statement and the seat-count
                        // statement. Archive rows override rows with the same GUID that were
                        // already merged.
                        permissions = permissionCommand.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(permissions).ToList();
                        cancelToken.ThrowIfCancellationRequested();
                        seatAssignmentCounts = seatAssignmentCountCommand.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(seatAssignmentCounts).ToList();
                    }
                }
            }

            // Keyed by package name with the default case-sensitive comparer, which matches the
            // case-sensitive GroupBy in AggregatePackageClientDurations.
            var allUnassignedLicenseActivity = new Dictionary<string, IntervalAccumulator>();
            // Each seat-count row turns its AgreementSeatDifferential into a count of unassigned
            // seats by negating it and flooring at zero. A differential of -3 gives 3 seats, while
            // 0 or +2 gives 0. The rows are then grouped by package name.
            foreach (var packageGroup in seatAssignmentCounts.Select((row) => new
                                                                                {
                                                                                    unassignedCount = new
                                                                                        {
                                                                                            StartTime = new DateTime(Convert.ToInt64(row[1])),
                                                                                            EndTime = new DateTime(Convert.ToInt64(row[2])),
                                                                                            UnassignedSeats = Math.Max(0, -(row.GetInt32(3))),
                                                                                            PackageName = row.GetString(4)
                                                                                        }
                                                                                })
                                                                .GroupBy((i) => i.unassignedCount.PackageName, (i) => i.unassignedCount))
            {
                // One accumulator per package collects seat-hours: each span adds its hours times
                // its unassigned seats, so a 10-hour span with 3 seats adds 30. Spans with 0 seats
                // are skipped by AddDuration.
                var packageActivity = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
                foreach (var count in packageGroup)
                {
                    packageActivity.AddDuration(count.StartTime, count.EndTime, count.UnassignedSeats);
                }
                // GroupBy keys are distinct, so each package is stored once.
                allUnassignedLicenseActivity[packageGroup.Key] = packageActivity;
            }

            // Column 5 (LicenseInfo.IsUser) goes through Convert.ToBoolean. Packages that have
            // seat-count rows but no permission rows produce no output, because the aggregation
            // walks only permission groups.
            return AggregatePackageClientDurations(startTime, endTime, intervalMode, timeZone, permissions.Select((row) => new DurationRecord(new DateTime(Convert.ToInt64(row[1])), new DateTime(Convert.ToInt64(row[2])), row.GetString(3), row.GetString(4), Convert.ToBoolean(row[5]))), allUnassignedLicenseActivity);
        }

        /// <summary>
        /// Builds hours per client, package and interval for every concurrent package whose
        /// LicenseInfo.IsUser is not null. It uses current checkouts, ending at query time, and
        /// completed checkouts. The client column is Username or ComputerName, chosen row by row
        /// from each package's IsUser.
        /// </summary>
        public IEnumerable<Activity> GetManagedConcurrentLicenseActivity(DateTime startTime, DateTime endTime, TimeInterval intervalMode, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> checkouts;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    // Running checkouts always add something to the distribution, even if in progress / abandoned (more likely) before overlapping with start time.
                    //
                    // We currently don't grab CheckoutCurrentViaDisconnection results for concurrent checkouts. We should consider that there may be cases where
                    // a concurrent checkout was disconnected and then reconnected and then the server didn't know that the disconnection happened due to missing
                    // a subsequent health check event. In addition, the server that hosts the floating license may not have been able to acquire a new connection
                    // to update the database for a while. This extra padding would help extend the window for the waiting server to make a connection to update this
                    // event. At the time of this writing, we only plan to display grants for unmanaged concurrent checkouts, so these may be the only results that
                    // are impacted.
                    command.CommandText = @"SELECT CheckoutCurrent.Checkout_GUID, CheckoutCurrent.CheckoutTime, @Now, CASE WHEN LicenseInfo.IsUser = TRUE THEN CheckoutCurrent.Username ELSE CheckoutCurrent.ComputerName END, LicenseInfo.PackageName, LicenseInfo.IsUser
                                                FROM CheckoutCurrent
                                                        INNER JOIN LicenseInfo ON LicenseInfo.PackageName = CheckoutCurrent.PackageName
                                                WHERE CheckoutCurrent.CheckoutTime < @EndTime AND LicenseInfo.IsConcurrent = TRUE AND LicenseInfo.IsUser IS NOT NULL";
                    // @Now ends running checkouts at query time, and AddDuration later clips them
                    // to the range.
                    command.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    command.CommandText = @"SELECT CheckoutDuration.Checkout_GUID, CheckoutDuration.CheckoutTime, CheckoutDuration.CheckinTime, CASE WHEN LicenseInfo.IsUser = TRUE THEN CheckoutDuration.Username ELSE CheckoutDuration.ComputerName END, LicenseInfo.PackageName, LicenseInfo.IsUser
                                                FROM CheckoutDuration
                                                        INNER JOIN LicenseInfo ON LicenseInfo.PackageName = CheckoutDuration.PackageName
                                                WHERE CheckoutDuration.CheckoutTime < @EndTime AND CheckoutDuration.CheckinTime > @StartTime AND LicenseInfo.IsConcurrent = TRUE AND LicenseInfo.IsUser IS NOT NULL";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Completed rows take precedence over current rows with the same
                    // Checkout_GUID.
                    checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Archives contribute only the CheckoutDuration statement, the last one
                        // set.
                        checkouts = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(checkouts).ToList();
                    }
                }
            }

            // No unassigned-seat dictionary is passed, so no null-client rows are produced for
            // these packages.
            return AggregatePackageClientDurations(startTime, endTime, intervalMode, timeZone, checkouts.Select((row) => new DurationRecord(new DateTime(Convert.ToInt64(row[1])), new DateTime(Convert.ToInt64(row[2])), row.GetString(3), row.GetString(4), row.GetBoolean(5))));
        }

        /// <summary>
        /// Returns how many hours of the range fall into each local day or month, by adding the
        /// whole range as one duration to an accumulator. Uses no database. Partial days and clock
        /// changes show in the counts: a daily range starting at 18:00 local gives 6 for its first
        /// day, and a day on which clocks move forward one hour gives 23.
        /// </summary>
        public IEnumerable<IntervalHours> GetHoursPerInterval(DateTime startTime, DateTime endTime, TimeInterval intervalMode, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            var acc = new IntervalAccumulator(startTime, endTime, intervalMode, timeZone);
            acc.AddDuration(startTime, endTime);
            return acc.GetIntervalDataInTimeZone();
        }

        /// <summary>
        /// Lists the distinct package, user name and computer name triples found in checkouts of
        /// user-based, non-concurrent packages that overlap the range. Duplicates are removed
        /// case-insensitively across the main database and the archives.
        /// </summary>
        public IEnumerable<ClientAssociationViaCheckout> GetManagedUserAssociationsViaCheckouts(DateTime startTime, DateTime endTime, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            startTime = TimeZoneInfo.ConvertTimeToUtc(startTime, timeZone);
            endTime = TimeZoneInfo.ConvertTimeToUtc(endTime, timeZone);

            if (startTime >= endTime)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<ClientAssociationViaCheckout> clientAssociations;
            // These queries return no GUID column, so rows map straight to
            // ClientAssociationViaCheckout and are deduplicated by checkoutComparer instead of by
            // UniqueRow.
            Func<IDataRecord, ClientAssociationViaCheckout> convertRecordToItem = (row) => new ClientAssociationViaCheckout(row.GetString(0), row.GetString(1), row.GetString(2));
            IEqualityComparer<ClientAssociationViaCheckout> checkoutComparer = new CompareClientAssociationWithoutCase();
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    // Running checkouts only being from managed licenses that are non-concurrent
                    command.CommandText = @"SELECT DISTINCT CheckoutCurrent.PackageName, CheckoutCurrent.Username, CheckoutCurrent.ComputerName
                                        FROM CheckoutCurrent
                                            INNER JOIN LicenseInfo ON CheckoutCurrent.PackageName = LicenseInfo.PackageName
                                        WHERE CheckoutCurrent.CheckoutTime < @EndTime AND CheckoutCurrent.ConfirmedCheckout = TRUE AND LicenseInfo.IsUser = TRUE AND LicenseInfo.IsConcurrent = FALSE";
                    command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    clientAssociations = command.ExecuteReaderAsEnumerator(convertRecordToItem).ToList();

                    // Completed checkouts need CheckoutResult = 0 and a CheckinTime at or after
                    // @StartTime. This bound is inclusive, unlike the strict > in the other report
                    // queries.
                    command.CommandText = @"SELECT DISTINCT CheckoutDuration.PackageName, CheckoutDuration.Username, CheckoutDuration.ComputerName
                                        FROM CheckoutDuration
                                            INNER JOIN LicenseInfo ON CheckoutDuration.PackageName = LicenseInfo.PackageName
                                        WHERE CheckoutDuration.CheckoutTime < @EndTime AND CheckoutDuration.CheckinTime >= @StartTime AND CheckoutResult = 0 AND LicenseInfo.IsUser = TRUE AND LicenseInfo.IsConcurrent = FALSE";
                    command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                    cancelToken.ThrowIfCancellationRequested();
                    // Union with checkoutComparer keeps the first spelling seen of each triple and
                    // drops later ones that differ only in case.
                    clientAssociations = command.ExecuteReaderAsEnumerator(convertRecordToItem).Union(clientAssociations, checkoutComparer).ToList();

                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => archiveDatabase.NewestEndDate >= startTime)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // Archives run only the CheckoutDuration statement, the last one set on
                        // the command.
                        clientAssociations = command.ExecuteReaderAsEnumerator(convertRecordToItem).Union(clientAssociations, checkoutComparer).ToList();
                    }
                }
            }

            return clientAssociations;
        }

        /// <summary>
        /// Returns the in-use records for a package, as read by the statement that
        /// SqliteCommonCommands.ReadCurrentlyInUseLicenses sets up, with the column 0 ticks
        /// converted from UTC into the caller's zone. This method connects through the
        /// parameterless GetNewConnection overload rather than filePath, and it does not consult
        /// archives.
        /// </summary>
        public IEnumerable<LicenseInUse> GetCurrentlyInUse(string packageName, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;

            using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection())
            using (SQLiteCommand command = dbConnection.CreateCommand())
            {
                SqliteCommonCommands.ReadCurrentlyInUseLicenses(command);
                // The shared command setup must already define @PackageName; only its value is set
                // here.
                command.Parameters["@PackageName"].Value = packageName;

                // ToList reads every row while the connection and command are still open. A lazy
                // sequence returned from here would be read only after both are disposed.
                return command.ExecuteReaderAsEnumerator((row) => new LicenseInUse(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(row[0])), timeZone), row.GetString(1), row.GetString(2), row.GetBoolean(3))).ToList();
            }
        }

        /// <summary>
        /// Looks up the display name, license model and serial number for a package, returning a
        /// placeholder when no LicenseInfo row exists.
        /// </summary>
        public LicenseInfo GetLicenseInfo(string packageName)
        {
            using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
            using (SQLiteCommand command = dbConnection.CreateCommand())
            {
                // The model code is IsUser + 2 × IsConcurrent, so the flag pairs 0/0, 1/0, 0/1 and
                // 1/1 give 0, 1, 2 and 3. If either flag is NULL, the sum is NULL and COALESCE
                // yields 4. The integer is then cast straight to LicenseModel.
                command.CommandText = @"SELECT DisplayName, COALESCE(IsUser + (IsConcurrent * 2), 4), SerialNumber
                                            FROM LicenseInfo
                                            WHERE PackageName = @PackageName";
                command.Parameters.Add("@PackageName", DbType.String, 64).Value = packageName;

                var information = command.ExecuteReaderAsEnumerator((row) => new LicenseInfo(packageName, row.GetString(0), (LicenseModel)row.GetInt32(1), row.GetString(2))).ToList();
                // Even with no row, the caller gets a LicenseInfo: its display name includes the
                // package name, its model is UnmanagedConcurrent and its serial number is empty.
                if (information.Count == 0)
                {
                    return new LicenseInfo(packageName, "MISSING LICENSING INFORMATION for " + packageName, LicenseModel.UnmanagedConcurrent, String.Empty);
                }
                else
                {
                    // Single throws if more than one row matches the package name.
                    return information.Single();
                }
            }
        }

        /// <summary>
        /// Turns each component row of a checkout with CheckoutResult 0 into two events, one at the
        /// checkout time and one at the check-in time. Either bound may be null. A given start
        /// keeps checkouts that began at or after it, and a given end keeps those checked in before
        /// it, so with both bounds only checkouts wholly inside the range are returned.
        /// </summary>
        public IEnumerable<ComponentCheckInOrOutEvent> GetComponentCheckInAndOutEvents(DateTime? startTime, DateTime? endTime, CancellationToken cancelToken, TimeZoneInfo timeZone)
        {
            timeZone = timeZone ?? TimeZoneInfo.Local;
            // Only bounds that are present are converted; a null bound stays null and turns off
            // its filter.
            startTime = startTime.HasValue ? TimeZoneInfo.ConvertTimeToUtc(startTime.Value, timeZone) : startTime;
            endTime = endTime.HasValue ? TimeZoneInfo.ConvertTimeToUtc(endTime.Value, timeZone) : endTime;

            // The order check applies only when both bounds are given.
            if (startTime.HasValue && endTime.HasValue && startTime.Value >= endTime.Value)
            {
                throw new ArgumentException("endTime must be greater than startTime");
            }
            List<UniqueRow> componentEvents;
            using (SQLiteCommand command = new SQLiteCommand())
            {
                IEnumerable<string> linkedArchiveDatabasesToQuery;
                using (SQLiteConnection dbConnection = SQLiteUtils.GetNewConnection(this.filePath))
                {
                    command.Connection = dbConnection;

                    // Each present bound adds both its parameter and an AND clause. With neither,
                    // the query returns every component row of a checkout with CheckoutResult 0.
                    var conditions = new List<string>(2);
                    if (startTime.HasValue)
                    {
                        command.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Value.Ticks;
                        conditions.Add(" AND CheckoutDuration.CheckoutTime >= @StartTime");
                    }
                    if (endTime.HasValue)
                    {
                        command.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Value.Ticks;
                        conditions.Add(" AND CheckoutDuration.CheckinTime < @EndTime");
                    }

                    command.CommandText = @"SELECT CheckoutComponent.CheckoutComponent_GUID, CheckoutComponent.ComponentName, CheckoutComponent.ComponentVersionRequested, CheckoutDuration.PackageName, CheckoutDuration.PackageVersion, CheckoutDuration.Username, CheckoutDuration.ComputerName, CheckoutDuration.CheckoutTime, CheckoutDuration.CheckinTime
                                                          FROM CheckoutComponent
                                                              INNER JOIN CheckoutDuration ON CheckoutDuration.Checkout_GUID = CheckoutComponent.Checkout_GUID
                                                          WHERE CheckoutDuration.CheckoutResult = 0" + String.Concat(conditions);
                    cancelToken.ThrowIfCancellationRequested();
                    componentEvents = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).ToList();

                    // With no start bound, every linked archive is searched.
                    linkedArchiveDatabasesToQuery = SQLiteUtils.GetLinkedArchiveDatabases(dbConnection)
                                                                        .Where((archiveDatabase) => !startTime.HasValue || archiveDatabase.NewestEndDate >= startTime.Value)
                                                                        .Select((i) => i.FilePath);
                }
                foreach (string archiveDatabaseFilePath in linkedArchiveDatabasesToQuery)
                {
                    using (SQLiteConnection innerDbConnection = SQLiteUtils.GetNewConnection(archiveDatabaseFilePath))
                    {
                        command.Connection = innerDbConnection;
                        cancelToken.ThrowIfCancellationRequested();
                        // The deduplication key is CheckoutComponent_GUID, so one checkout with
                        // several components yields several rows.
                        componentEvents = command.ExecuteReaderAsEnumerator(UniqueRow.ConvertFromRow).Union(componentEvents).ToList();
                    }
                }
            }

            // SelectMany is deferred, so the events, and their conversion into the caller's zone,
            // are produced only when the caller enumerates the result.
            return componentEvents
                    .SelectMany(row => ConvertComponentDurationIntoComponentEvents(row, timeZone));
        }

        /// <summary>
        /// Turns a series of step changes into the largest count in force during each local
        /// interval of the range. The last event before startTimeUtc sets the starting count. Each
        /// interval's maximum is the count carried into it or any count set inside it. For example,
        /// a step to 5 before the start, then steps to 8 and 6 within the first interval, give 8
        /// for that interval and 6 for the next. With no events, every interval reports 0.
        /// </summary>
        static IEnumerable<SeatCount> GetMaxCountFromEvents(DateTime startTimeUtc, DateTime endTimeUtc, TimeInterval intervalMode, IEnumerable<CountChangeEvent> unorderedCountsUtc, TimeZoneInfo timeZone)
        {
            // OrderBy is stable, so events with equal times keep their input order, and the later
            // one sets the carried count.
            List<CountChangeEvent> orderedCounts = new List<CountChangeEvent>(unorderedCountsUtc.OrderBy((item) => item.EventTime));
            int currentCountIndex = 0;
            int previousCount = 0;

            // Discard all counts prior to startTimeUtc, but pay attention to the most-recently-ending count.
            while (currentCountIndex < orderedCounts.Count && orderedCounts[currentCountIndex].EventTime < startTimeUtc)
            {
                previousCount = orderedCounts[currentCountIndex].Count;
                ++currentCountIndex;
            }

            // The first interval begins at the local boundary at or before startTimeUtc. Events
            // between that boundary and startTimeUtc were already folded into previousCount by the
            // loop above.
            foreach (var interval in Intervals.GetIntervalsInUtc(startTimeUtc, endTimeUtc, intervalMode, timeZone))
            {
                // Start with the count that has been in effect for the entirety of this interval (may be 0).
                int maxCount = previousCount;
                // Override with any subsequent change in seat count that has a later end time within this interval.
                while (currentCountIndex < orderedCounts.Count && orderedCounts[currentCountIndex].EventTime < interval.End)
                {
                    maxCount = Math.Max(maxCount, orderedCounts[currentCountIndex].Count);
                    // previousCount follows the latest event, so a drop late in one interval
                    // carries into the next even though this interval reports the higher peak.
                    previousCount = orderedCounts[currentCountIndex].Count;
                    ++currentCountIndex;
                }

                // maxCount is the maximum from [start, end) of this interval
                yield return new SeatCount(TimeZoneInfo.ConvertTimeFromUtc(interval.Start, timeZone), maxCount);
            }
        }

        /// <summary>
        /// Computes, for each local interval of the range, the largest number of UTC spans
        /// overlapping at one instant; a span counts at t when Start ≤ t &lt; End. Overlap can only
        /// rise at a span start, so the code checks the count at the interval's first instant and
        /// at every span start inside the interval. For spans [1,5), [3,8) and [4,6), the counts at
        /// their starts are 1, 2 and 3, so the interval reports 3.
        /// </summary>
        static IEnumerable<SeatCount> GetMaxCountsFromIntervals(DateTime startTimeUtc, DateTime endTimeUtc, TimeInterval intervalMode, IEnumerable<Interval> unorderedCheckoutsUtc, TimeZoneInfo timeZone)
        {
            // The spans are copied into a linked list so that GetCountAtTime can drop spans that
            // have ended as the sweep moves forward.
            LinkedList<Interval> orderedDurations = new LinkedList<Interval>(unorderedCheckoutsUtc.OrderBy((checkout) => checkout.Start));
            LinkedListNode<Interval> currentTimeSlice = orderedDurations.First;
            foreach (var durationInterval in Intervals.GetIntervalsInUtc(startTimeUtc, endTimeUtc, intervalMode, timeZone))
            {
                // The first interval can begin at a local boundary before startTimeUtc, so its
                // first probe moves to startTimeUtc. A daily range starting at 09:00 probes at
                // 09:00, not midnight.
                var timeInDuration = durationInterval.Start > startTimeUtc ? durationInterval.Start : startTimeUtc;
                int maxCount = GetCountAtTime(orderedDurations, timeInDuration);
                // Spans that start at or before the probe were counted by the call above, so the
                // cursor moves past them.
                while (currentTimeSlice != null && currentTimeSlice.Value.Start <= timeInDuration)
                {
                    currentTimeSlice = currentTimeSlice.Next;
                }
                while (currentTimeSlice != null && currentTimeSlice.Value.Start < durationInterval.End)
                {
                    // A zero-length span never counts at its own start, so it is not used as a
                    // probe point.
                    if (currentTimeSlice.Value.Start != currentTimeSlice.Value.End)
                    {
                        maxCount = Math.Max(maxCount, GetCountAtTime(orderedDurations, currentTimeSlice.Value.Start));
                    }
                    currentTimeSlice = currentTimeSlice.Next;
                }
                // Each result is labeled with the interval's start converted back into the
                // caller's zone.
                yield return new SeatCount(TimeZoneInfo.ConvertTimeFromUtc(durationInterval.Start, timeZone), maxCount);
            }
        }

        /// <summary>
        /// Counts the spans in the start-ordered list that cover timeUtc, scanning only up to the
        /// first span that starts after it. As a side effect, it removes spans that ended at or
        /// before timeUtc. That holds only because each call uses a time no earlier than the
        /// previous call's: probes rise within an interval and stay below the next interval's
        /// start.
        /// </summary>
        static int GetCountAtTime(LinkedList<Interval> orderedDurationsUtc, DateTime timeUtc)
        {
            int count = 0;
            LinkedListNode<Interval> currentNode = orderedDurationsUtc.First;
            while (currentNode != null && currentNode.Value.Start <= timeUtc)
            {
                if (currentNode.Value.End > timeUtc)
                {
                    ++count;
                    currentNode = currentNode.Next;
                }
                else
                {
                    // Remove nodes which are no longer going to be relevant for our sliding window.
                    // This will prevent us from accidentally re-enumerating items too many times.
                    var nodeToRemove = currentNode;
                    currentNode = currentNode.Next;
                    orderedDurationsUtc.Remove(nodeToRemove);
                }
            }
            return count;
        }

        /// <summary>
        /// Groups duration records by package (case-sensitive) and, within each package, by client
        /// (case-insensitive), then accumulates each client's hours per interval and emits one
        /// Activity per client per interval. When unassignedLicenseActivities is given, every
        /// package also gets one null-client Activity per interval, holding that package's
        /// unassigned seat-hours if present and 0 otherwise. The accumulators are filled before
        /// return; only the concatenation is lazy.
        /// </summary>
        static IEnumerable<Activity> AggregatePackageClientDurations(DateTime startTimeUtc, DateTime endTimeUtc, TimeInterval intervalMode, TimeZoneInfo timeZone, IEnumerable<DurationRecord> allDurationRecordsUtc, IDictionary<string, IntervalAccumulator> unassignedLicenseActivities = null)
        {
            IEnumerable<Activity> allActivities = Enumerable.Empty<Activity>();

            foreach (var packageGroup in allDurationRecordsUtc.GroupBy((durationRecord) => durationRecord.PackageName))
            {
                string packageName = packageGroup.Key;
                // isUser for the whole package comes from its first record; both callers read it
                // from the joined LicenseInfo row.
                bool isUser = packageGroup.First().IsUser;
                var allClientDurations = new Dictionary<string, IntervalAccumulator>(StringComparer.OrdinalIgnoreCase);
                foreach (var durationRecord in packageGroup)
                {
                    IntervalAccumulator clientActivity;
                    if (!allClientDurations.TryGetValue(durationRecord.ClientName, out clientActivity))
                    {
                        clientActivity = new IntervalAccumulator(startTimeUtc, endTimeUtc, intervalMode, timeZone);
                        allClientDurations.Add(durationRecord.ClientName, clientActivity);
                    }
                    clientActivity.AddDuration(durationRecord.Start, durationRecord.End);
                }

                // packageName and isUser are declared inside the loop, so each deferred lambda
                // captures its own package's values when the sequence is read later.
                allActivities = allActivities.Concat(allClientDurations
                                    .SelectMany(
                                     clientActivity => clientActivity.Value.GetIntervalDataInTimeZone(),
                                     (clientActivity, clientInterval) => new Activity(clientInterval.IntervalStartDate, packageName, clientActivity.Key, isUser, clientInterval.Hours)));

                // Need to add activity entries for seats with no interval activity as well.
                if (unassignedLicenseActivities != null)
                {
                    IntervalAccumulator unassignedActivity;
                    if (unassignedLicenseActivities.TryGetValue(packageName, out unassignedActivity))
                    {
                        // Unassigned rows carry null as the client name and the seat-hours
                        // accumulated for that package.
                        allActivities = allActivities.Concat(unassignedActivity.GetIntervalDataInTimeZone().Select((unassignedInterval) => new Activity(unassignedInterval.IntervalStartDate, packageName, null, isUser, unassignedInterval.Hours)));
                    }
                    else
                    {
                        // A package with no seat-count rows still gets one zero-hour, null-client
                        // row per local interval, so every package has the same interval layout
                        // whether or not it has assignment data.
                        allActivities = allActivities.Concat(Intervals.GetIntervalsInTimeZone(startTimeUtc, endTimeUtc, intervalMode, timeZone).Select((unassignedInterval) => new Activity(unassignedInterval.Start, packageName, null, isUser, 0)));
                    }
                }
            }
            return allActivities;
        }

        /// <summary>
        /// Yields two events for one component row: first the checkout time from column 7 with
        /// true, then the check-in time from column 8 with false, both converted from UTC ticks
        /// into the given zone. Columns 1 to 6 are passed in the order the component query selects
        /// them; column 0, the GUID, is not used.
        /// </summary>
        static IEnumerable<ComponentCheckInOrOutEvent> ConvertComponentDurationIntoComponentEvents(IDataRecord row, TimeZoneInfo timeZone)
        {
            yield return new ComponentCheckInOrOutEvent(
                                        row.GetString(1),
                                        row.GetString(2),
                                        row.GetString(3),
                                        row.GetString(4),
                                        row.GetString(5),
                                        row.GetString(6),
                                        TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(row[7])), timeZone),
                                        true
                                        );

            yield return new ComponentCheckInOrOutEvent(
                                        row.GetString(1),
                                        row.GetString(2),
                                        row.GetString(3),
                                        row.GetString(4),
                                        row.GetString(5),
                                        row.GetString(6),
                                        TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(row[8])), timeZone),
                                        false
                                        );
        }

        #region Internal "intervals" classes

        /// <summary>
        /// Splits a UTC range into consecutive whole local days or months of the given zone.
        /// </summary>
        static class Intervals
        {
            /// <summary>
            /// Starts at the local midnight or first of month at or before the start, and continues
            /// while a boundary lies before the local end, so the last interval may run past it.
            /// For example, a local range from the 15th of one month to the 2nd of the next, in
            /// monthly mode, yields both months in full.
            /// </summary>
            public static IEnumerable<Interval> GetIntervalsInTimeZone(DateTime startUtc, DateTime endUtc, TimeInterval intervalMode, TimeZoneInfo timeZone)
            {
                if (startUtc >= endUtc)
                {
                    throw new ArgumentException("start must be less than end");
                }

                // ConvertTime follows the input's Kind. Callers pass values produced by
                // ConvertTimeToUtc, which are marked as UTC.
                var startTime = TimeZoneInfo.ConvertTime(startUtc, timeZone);
                var endTime = TimeZoneInfo.ConvertTime(endUtc, timeZone);
                DateTime currentIntervalStart;
                switch (intervalMode)
                {
                    case TimeInterval.Daily:
                        currentIntervalStart = startTime.Date;
                        break;
                    case TimeInterval.Monthly:
                        currentIntervalStart = new DateTime(startTime.Year, startTime.Month, 1);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown intervalMode");
                }
                while (currentIntervalStart < endTime)
                {
                    DateTime nextIntervalStart;
                    switch (intervalMode)
                    {
                        case TimeInterval.Daily:
                            // AddDays and AddMonths step wall-clock values, so a daily interval is
                            // always one calendar day regardless of clock changes, and monthly
                            // starts stay on day 1.
                            nextIntervalStart = currentIntervalStart.AddDays(1);
                            break;
                        case TimeInterval.Monthly:
                            nextIntervalStart = currentIntervalStart.AddMonths(1);
                            break;
                        default:
                            throw new InvalidOperationException("Unknown intervalMode");
                    }
                    yield return new Interval(currentIntervalStart, nextIntervalStart);
                    currentIntervalStart = nextIntervalStart;
                }
            }

            /// <summary>
            /// Converts each local boundary back to UTC, so on a day when clocks shift by one hour
            /// the interval spans 23 or 25 real hours.
            /// </summary>
            public static IEnumerable<Interval> GetIntervalsInUtc(DateTime startUtc, DateTime endUtc, TimeInterval intervalMode, TimeZoneInfo timeZone)
            {
                foreach (var localInterval in GetIntervalsInTimeZone(startUtc, endUtc, intervalMode, timeZone))
                {
                    yield return new Interval(TimeZoneInfo.ConvertTimeToUtc(localInterval.Start, timeZone), TimeZoneInfo.ConvertTimeToUtc(localInterval.End, timeZone));
                }
            }
        }

        /// <summary>
        /// Treats two associations as equal when user name, computer name and package name all
        /// match ignoring case. The hash XORs the three case-insensitive hashes, so equal items
        /// hash alike.
        /// </summary>
        class CompareClientAssociationWithoutCase : IEqualityComparer<ClientAssociationViaCheckout>
        {
            public bool Equals(ClientAssociationViaCheckout x, ClientAssociationViaCheckout y)
            {
                IEqualityComparer<string> equalityComparer = StringComparer.OrdinalIgnoreCase;
                return equalityComparer.Equals(x.Username, y.Username) && equalityComparer.Equals(x.ComputerName, y.ComputerName) && equalityComparer.Equals(x.PackageName, y.PackageName);
            }

            public int GetHashCode(ClientAssociationViaCheckout obj)
            {
                IEqualityComparer<string> equalityComparer = StringComparer.OrdinalIgnoreCase;
                return equalityComparer.GetHashCode(obj.Username) ^ equalityComparer.GetHashCode(obj.ComputerName) ^ equalityComparer.GetHashCode(obj.PackageName);
            }
        }

        /// <summary>
        /// Keeps one bin of hours per local day or month covering [start, end) in a given zone.
        /// AddDuration spreads a UTC span across the bins, splitting it at local boundaries, and
        /// GetIntervalDataInTimeZone reports each bin with its local start. Hours are measured
        /// between absolute instants, so clock changes show up as 23- or 25-hour days.
        /// </summary>
        class IntervalAccumulator
        {
            public IntervalAccumulator(DateTime startUtc, DateTime endUtc, TimeInterval intervalMode, TimeZoneInfo timeZone)
            {
                // Start and end are kept as DateTimeOffset values in the target zone; the zero
                // offset makes the incoming ticks read as UTC.
                this.start = TimeZoneInfo.ConvertTime(new DateTimeOffset(startUtc, TimeSpan.Zero), timeZone);
                this.end = TimeZoneInfo.ConvertTime(new DateTimeOffset(endUtc, TimeSpan.Zero), timeZone);
                this.intervalMode = intervalMode;
                this.timeZone = timeZone;

                // An empty range has no bins, so it is rejected.
                if (start >= end)
                {
                    throw new ArgumentException("endTime must be greater than startTime");
                }
                switch (intervalMode)
                {
                    case TimeInterval.Daily:
                        // The first bin begins at the local midnight (or first of month) on or
                        // before start, with the zone's offset at that moment. It may therefore
                        // begin before start: a start at 09:00 gives a bin from 00:00 whose first
                        // nine hours never receive time.
                        this.firstIntervalStart = new DateTimeOffset(start.Date, this.timeZone.GetUtcOffset(start.Date));
                        break;
                    case TimeInterval.Monthly:
                        var monthStart = new DateTime(start.Year, start.Month, 1);
                        this.firstIntervalStart = new DateTimeOffset(monthStart, this.timeZone.GetUtcOffset(monthStart));
                        break;
                    default:
                        throw new InvalidOperationException("Unknown intervalMode");
                }
                // The bins run from the first interval through the one that holds end. If end
                // falls exactly on a boundary, that extra bin stays empty and is not reported: a
                // range of two whole local days makes three bins and reports two.
                hoursBin = new double[GetBinIndex(end) + 1];
            }

            /// <summary>
            /// Adds the span's hours, times multiplier, to each bin the span overlaps, after
            /// clipping it to [start, end). A span outside the range, an empty span or a multiplier
            /// of zero or less adds nothing. In daily mode, a span from 22:00 to 02:00 local adds 2
            /// hours to each of two days, or 6 and 6 with multiplier 3.
            /// </summary>
            public void AddDuration(DateTime startDurationUtc, DateTime endDurationUtc, int multiplier = 1)
            {
                DateTimeOffset startDuration = new DateTimeOffset(startDurationUtc, TimeSpan.Zero);
                if (startDuration < start)
                {
                    startDuration = start;
                }
                DateTimeOffset endDuration = new DateTimeOffset(endDurationUtc, TimeSpan.Zero);
                if (endDuration > end)
                {
                    endDuration = end;
                }
                if (startDuration >= endDuration || multiplier <= 0)
                {
                    return;
                }
                // Add hours to series that falls within the bounds
                int beginIndex = GetBinIndex(startDuration);
                int endIndex = GetBinIndex(endDuration);
                // Each step fills from the current point to the next local boundary and then moves
                // to that boundary; whatever remains after the last boundary goes into the end
                // bin.
                for (int index = beginIndex; index < endIndex; ++index)
                {
                    DateTimeOffset nextIntervalStart = GetStartOfNextInterval(startDuration);
                    hoursBin[index] += (nextIntervalStart - startDuration).TotalHours * multiplier;
                    startDuration = nextIntervalStart;
                }
                hoursBin[endIndex] += (endDuration - startDuration).TotalHours * multiplier;
            }

            /// <summary>
            /// Yields one entry per bin whose start lies before end, labeled with the bin's local
            /// wall-clock start. Bins that were never touched report 0.
            /// </summary>
            public IEnumerable<IntervalHours> GetIntervalDataInTimeZone()
            {
                // Convert the data back into a collection of duration mapped to their start date.
                int index = 0;
                DateTimeOffset current = firstIntervalStart;
                while (current < end)
                {
                    yield return new IntervalHours(current.DateTime, hoursBin[index++]);
                    current = GetStartOfNextInterval(current);
                }
            }

            /// <summary>
            /// Finds the next local midnight or first of month after time and gives it the zone's
            /// offset for that wall-clock moment, so boundaries on either side of a clock change
            /// carry the right offset. In monthly mode, AddMonths followed by day 1 maps a date
            /// such as the 31st to the first of the following month.
            /// </summary>
            private DateTimeOffset GetStartOfNextInterval(DateTimeOffset time)
            {
                // Working in local time makes AddDays and Date land on local midnights, not UTC
                // ones.
                time = TimeZoneInfo.ConvertTime(time, timeZone);
                DateTime nextIntervalStart;

                switch (intervalMode)
                {
                    case TimeInterval.Daily:
                        nextIntervalStart = time.AddDays(1).Date;
                        break;
                    case TimeInterval.Monthly:
                        var nextMonth = time.AddMonths(1);
                        nextIntervalStart = new DateTime(nextMonth.Year, nextMonth.Month, 1);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown intervalMode");
                }
                return new DateTimeOffset(nextIntervalStart, this.timeZone.GetUtcOffset(nextIntervalStart));
            }

            /// <summary>
            /// Maps a moment to its bin by comparing local wall-clock values with the first bin's
            /// start. Daily mode counts whole days elapsed, so 2 days and 5 hours gives 2. Monthly
            /// mode counts months: a first bin in month 11 and a time in month 2 of the next year
            /// give 12 × 1 + (2 − 11) = 3.
            /// </summary>
            private int GetBinIndex(DateTimeOffset time)
            {
                time = TimeZoneInfo.ConvertTime(time, timeZone);
                switch (intervalMode)
                {
                    case TimeInterval.Daily:
                        return (time.DateTime - firstIntervalStart.DateTime).Days;
                    case TimeInterval.Monthly:
                        return (12 * (time.Year - firstIntervalStart.Year)) + (time.Month - firstIntervalStart.Month);
                    default:
                        throw new InvalidOperationException("Unknown intervalMode");
                }
            }

            /// <summary>
            /// Local start of bin 0; every bin index is counted from it.
            /// </summary>
            readonly DateTimeOffset firstIntervalStart;
            readonly DateTimeOffset start, end;
            readonly TimeInterval intervalMode;
            readonly TimeZoneInfo timeZone;
            /// <summary>
            /// Hours per bin, with index 0 at firstIntervalStart; the size is fixed in the
            /// constructor.
            /// </summary>
            readonly double[] hoursBin;
        }

        /// <summary>
        /// A [Start, End) pair. Depending on where it is built, it holds either UTC spans or local
        /// interval boundaries.
        /// </summary>
        class Interval
        {
            public Interval(DateTime start, DateTime end)
            {
                this.Start = start;
                this.End = end;
            }

            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }
        }

        /// <summary>
        /// A step change: from EventTime on, the count is Count until the next event.
        /// </summary>
        class CountChangeEvent
        {
            public CountChangeEvent(DateTime eventTime, int count)
            {
                this.EventTime = eventTime;
                this.Count = count;
            }

            public DateTime EventTime { get; private set; }
            public int Count { get; private set; }
        }

        /// <summary>
        /// One span of use by a client of a package, with UTC start and end and whether the package
        /// counts by user.
        /// </summary>
        class DurationRecord
        {
            public DurationRecord(DateTime start, DateTime end, string clientName, string packageName, bool isUser)
            {
                this.Start = start;
                this.End = end;
                this.ClientName = clientName;
                this.PackageName = packageName;
                this.IsUser = isUser;
            }

            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }
            public string ClientName { get; private set; }
            public string PackageName { get; private set; }
            public bool IsUser { get; private set; }
        }
        #endregion

        /// <summary>
        /// A snapshot of one reader row whose identity is the GUID parsed from column 0. It lets
        /// Union merge rows from several queries and databases by GUID alone. Every query read
        /// through ConvertFromRow must therefore return a GUID string first, or Guid.Parse throws.
        /// </summary>
        internal class UniqueRow : IDataRecord
        {
            public UniqueRow(IDataRecord row)
            {
                uniqueKey = Guid.Parse(row.GetString(0));
                values = new Object[row.FieldCount];
                // GetValues copies every column value into the array, so the row stays readable
                // after the reader moves on or closes.
                row.GetValues(values);
            }

            public int FieldCount
            {
                get
                {
                    return values.Length;
                }
            }

            public object this[int i]
            {
                get
                {
                    return values[i];
                }
            }

            /// <summary>
            /// Lookup by column name is not supported; callers read by ordinal.
            /// </summary>
            public object this[string name]
            {
                get
                {
                    throw new NotSupportedException();
                }
            }

            public static UniqueRow ConvertFromRow(IDataRecord row)
            {
                return new UniqueRow(row);
            }

            // Groups all rows from multiple result GUIDs, downloaded from multiple databases into a single query. Hashes GUID and none of the other fields.
            public override int GetHashCode()
            {
                return uniqueKey.GetHashCode();
            }

            // Groups all rows from multiple result GUIDs, downloaded from multiple databases into a single query. Eqauls GUID and none of the other fields.
            public override bool Equals(object obj)
            {
                UniqueRow other = obj as UniqueRow;
                return other != null && this.uniqueKey == other.uniqueKey;
            }

            /// <summary>
            /// Uses Convert, so a stored integer 0 or 1, the form SQLite uses for booleans, reads
            /// as false or true.
            /// </summary>
            public bool GetBoolean(int i)
            {
                return Convert.ToBoolean(values[i]);
            }

            /// <summary>
            /// This accessor and the Int16, Int32 and String ones below cast the stored object
            /// directly, so each succeeds only when the boxed value has exactly that type.
            /// </summary>
            public byte GetByte(int i)
            {
                return (byte)values[i];
            }

            public Guid GetGuid(int i)
            {
                return Guid.Parse((string)values[i]);
            }

            public short GetInt16(int i)
            {
                return (short)values[i];
            }

            public int GetInt32(int i)
            {
                return (int)values[i];
            }

            public string GetString(int i)
            {
                return (string)values[i];
            }

            public object GetValue(int i)
            {
                return values[i];
            }

            public bool IsDBNull(int i)
            {
                return values[i] is DBNull;
            }

            /// <summary>
            /// Reads the stored value as a tick count; the result is not marked as UTC or local.
            /// </summary>
            public DateTime GetDateTime(int i)
            {
                return new DateTime((long)values[i]);
            }

            /// <summary>
            /// This member and the ones after it throw NotSupportedException, so only the ordinal
            /// accessors above can be used.
            /// </summary>
            public int GetValues(object[] values)
            {
                throw new NotSupportedException();
            }

            public long GetInt64(int i)
            {
                throw new NotSupportedException();
            }

            public string GetName(int i)
            {
                throw new NotSupportedException();
            }

            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
            {
                throw new NotSupportedException();
            }

            public char GetChar(int i)
            {
                throw new NotSupportedException();
            }

            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
            {
                throw new NotSupportedException();
            }

            public IDataReader GetData(int i)
            {
                throw new NotSupportedException();
            }

            public string GetDataTypeName(int i)
            {
                throw new NotSupportedException();
            }

            public decimal GetDecimal(int i)
            {
                throw new NotSupportedException();
            }

            public double GetDouble(int i)
            {
                throw new NotSupportedException();
            }

            public Type GetFieldType(int i)
            {
                throw new NotSupportedException();
            }

            public float GetFloat(int i)
            {
                throw new NotSupportedException();
            }

            public int GetOrdinal(string name)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// GUID parsed from column 0; the only input to Equals and GetHashCode.
            /// </summary>
            readonly Guid uniqueKey;
            readonly Object[] values;
        }
    }
}
