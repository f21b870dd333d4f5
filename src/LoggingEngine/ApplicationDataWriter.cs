/*
 * Records license-server activity into a SQLite database: license files and config XML,
 * permissions granted and removed, seat and license counts, detached (offline) packages with their
 * disconnected checkouts, backup and overdraft events. It also has an import that merges another
 * database file into this one. The constructor opens one connection and builds one long-lived
 * command per statement. Every public member runs its work through SerializeAction, which takes a
 * single lock, reopens the connection and re-prepares the commands if it was closed, and turns any
 * exception into a logged error plus a default return value. All timestamps are stored as DateTime
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using TELRAVIK.VLM.DatabaseCommon;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Writer bound to one database file. It owns its connection and every command built on it, and
    /// releases them in Dispose.
    /// </summary>
    sealed class ApplicationDataWriter : IApplicationDataWriter, IDisposable
    {
        /// <summary>
        /// Fixed Event_GUID of the single Event row that holds the last backup time.
        /// SetLastBackupTimeAsNow writes this row in this database, and ImportAllData looks it up
        /// in the imported file.
        /// </summary>
        static readonly Guid LastBackupEvent = new Guid("{0AA4BAF9-5B92-407F-B154-263779EAAA0C}");

        /// <summary>
        /// Guards the connection and every cmd field below. The commands are shared instances whose
        /// parameters are filled in just before execution, so two calls running at once would
        /// overwrite each other's values. SerializeAction takes this lock around all such work.
        /// </summary>
        readonly object connectionLock = new object();

        /// <summary>
        /// Receives every inconsistency the methods report and every exception caught in
        /// SerializeAction. It is built on the same connection as the writer.
        /// </summary>
        readonly ErrorLogger errorLogger;

        /// <summary>
        /// Single connection for the lifetime of the writer. A failure in SerializeAction or a call
        /// to DeleteAllData closes it, and it is reopened on the next SerializeAction call.
        /// </summary>
        readonly SQLiteConnection connection;
        /// <summary>
        /// Prepared commands, one per statement, created once in the constructor. Their parameter
        /// collections persist between calls, so each method sets every parameter it relies on
        /// before executing. A command added here must also be prepared in the constructor and in
        /// SerializeAction, and disposed in Dispose.
        /// </summary>
        readonly SQLiteCommand cmdUpdateFileDatastore;
        readonly SQLiteCommand cmdReadFileDatastore;
        readonly SQLiteCommand cmdInsertPermissionCurrent;
        readonly SQLiteCommand cmdDeletePermissionCurrent;
        readonly SQLiteCommand cmdInsertPermissionDuration;
        readonly SQLiteCommand cmdReadDetachedPackageCurrent;
        readonly SQLiteCommand cmdInsertDetachedPackageDuration;
        readonly SQLiteCommand cmdDeleteDetachedPackageCurrent;
        readonly SQLiteCommand cmdInsertCheckoutDuration;
        readonly SQLiteCommand cmdDeleteCheckoutCurrentViaDisconnection;
        readonly SQLiteCommand cmdInsertSeatAssignmentCount;
        readonly SQLiteCommand cmdUpdateSeatAssignmentCount;
        readonly SQLiteCommand cmdReadPermissionCurrent;
        readonly SQLiteCommand cmdUpdatePermissionCurrentAsOverdraft;
        readonly SQLiteCommand cmdInsertGlobalOverdraftChangedEvent;
        readonly SQLiteCommand cmdInsertRestoredFromBackupEvent;
        readonly SQLiteCommand cmdInsertDetachedPackageCurrent;
        readonly SQLiteCommand cmdInsertCheckoutCurrentViaDisconnection;
        readonly SQLiteCommand cmdInsertInstallNewLicenseFileEvent;
        readonly SQLiteCommand cmdReadContractPeriod;
        readonly SQLiteCommand cmdInsertContractPeriod;
        readonly SQLiteCommand cmdUpdateKnownValue;
        readonly SQLiteCommand cmdUpdateLicenseInfo;
        readonly SQLiteCommand cmdInsertLicenseInfo;
        readonly SQLiteCommand cmdInsertLicenseCount;
        readonly SQLiteCommand cmdUpdateLicenseCount;
        readonly SQLiteCommand cmdReadDatabaseInfo;
        readonly SQLiteCommand cmdReadCurrentlyInUseLicenses;
        readonly SQLiteCommand cmdUpdateEvent;
        readonly SQLiteCommand cmdInsertEvent;

        /// <summary>
        /// The caller check runs first, so a rejected caller gets no database created and no
        /// connection. Every command is then created and prepared against the connection. The same
        /// commands are prepared again in SerializeAction whenever the connection has been
        /// reopened.
        /// </summary>
        public ApplicationDataWriter(string filePath)
        {
            CallerVerification.ThrowIfCallingAssemblyIsNotLicensing();

            if (!SQLiteUtils.IsPrimaryDatabaseExists)
            {
                // An empty primary database is created when none exists yet, before the connection
                // below is made.
                SQLiteUtils.CreateEmptyPrimaryDatabase(null, null);
            }

            // GetNewConnection is also how ImportAllData opens the other file it merges from.
            connection = SQLiteUtils.GetNewConnection(filePath);
            errorLogger = new ErrorLogger(GetType().Name, connection);

            cmdReadDatabaseInfo = connection.CreateCommand();
            // DatabaseInfo is expected to hold a single row. ExecuteScalar in DatabaseId takes the
            // first column of the first row it returns.
            cmdReadDatabaseInfo.CommandText = @"SELECT DatabaseInfo_GUID FROM DatabaseInfo";
            cmdReadDatabaseInfo.Prepare();

            // These two commands come with their SQL preset by extension methods. Their @ID,
            // @Contents and @LastModified parameters are filled by SetConfigXml,
            // SetVendorDaemonConfigXml, NewLicenseFileInstalled and the two file-contents
            // properties.
            cmdReadFileDatastore = connection.CreateCommand().ReadFileDatastore();
            cmdUpdateFileDatastore = connection.CreateCommand().UpdateFileDatastore();

            cmdInsertPermissionCurrent = connection.CreateCommand();
            // GrantTime is stored as ticks and GrantSource as the PermissionChangeSource value.
            // IsOverdraftSeat is not set by this insert; UpdateLicenseAssignmentCounts marks rows
            // as overdraft later.
            cmdInsertPermissionCurrent.CommandText = @"INSERT INTO PermissionCurrent (Permission_GUID, PackageName, PackageVersion, IsUser, ClientName, GrantTime, GrantSource)
                                                            VALUES (@Permission_GUID, @PackageName, @PackageVersion, @IsUser, @ClientName, @GrantTime, @GrantSource)";
            cmdInsertPermissionCurrent.Parameters.Add("@Permission_GUID", DbType.String);
            cmdInsertPermissionCurrent.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertPermissionCurrent.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdInsertPermissionCurrent.Parameters.Add("@IsUser", DbType.Int64);
            cmdInsertPermissionCurrent.Parameters.Add("@ClientName", DbType.String, 64);
            cmdInsertPermissionCurrent.Parameters.Add("@GrantTime", DbType.Int64);
            cmdInsertPermissionCurrent.Parameters.Add("@GrantSource", DbType.Int64);
            cmdInsertPermissionCurrent.Prepare();

            cmdInsertPermissionDuration = connection.CreateCommand();
            // Copies the matching PermissionCurrent rows into PermissionDuration in one statement
            // and adds the removal time and source. The row count it returns tells
            // PermissionRemoved how many current rows matched. Its four-column key (client,
            // package, version, IsUser) is the same one cmdDeletePermissionCurrent uses, so the
            // copy and the delete address the same rows.
            cmdInsertPermissionDuration.CommandText = @"INSERT INTO PermissionDuration (Permission_GUID, PackageName, PackageVersion, IsUser, ClientName, GrantTime, GrantSource, IsOverdraftSeat, RemovalTime, RemovalSource)
                                                             SELECT Permission_GUID, PackageName, PackageVersion, IsUser, ClientName, GrantTime, GrantSource, IsOverdraftSeat, @RemovalTime, @RemovalSource
                                                             FROM PermissionCurrent
                                                             WHERE ClientName = @ClientName AND PackageName = @PackageName AND PackageVersion = @PackageVersion AND IsUser = @IsUser";
            cmdInsertPermissionDuration.Parameters.Add("@RemovalTime", DbType.Int64);
            cmdInsertPermissionDuration.Parameters.Add("@RemovalSource", DbType.Int64);
            cmdInsertPermissionDuration.Parameters.Add("@ClientName", DbType.String, 64);
            cmdInsertPermissionDuration.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertPermissionDuration.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdInsertPermissionDuration.Parameters.Add("@IsUser", DbType.Int64);
            cmdInsertPermissionDuration.Prepare();

            cmdDeletePermissionCurrent = connection.CreateCommand();
            cmdDeletePermissionCurrent.CommandText = @"DELETE FROM PermissionCurrent
                                                            WHERE ClientName = @ClientName AND PackageName = @PackageName AND PackageVersion = @PackageVersion AND IsUser = @IsUser";
            cmdDeletePermissionCurrent.Parameters.Add("@ClientName", DbType.String, 64);
            cmdDeletePermissionCurrent.Parameters.Add("@PackageName", DbType.String, 64);
            cmdDeletePermissionCurrent.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdDeletePermissionCurrent.Parameters.Add("@IsUser", DbType.Int64);
            cmdDeletePermissionCurrent.Prepare();

            cmdReadDetachedPackageCurrent = connection.CreateCommand();
            // When @IgnorePackageName is true the PackageName test is skipped. ClientAttached uses
            // this to get every package of a client, while PermissionRemoved passes false to get
            // one package. EndDetachedPackageCurrent reads the selected columns by ordinal 0 to 9
            // in this order, so the SELECT list and that helper must change together.
            cmdReadDetachedPackageCurrent.CommandText = @"SELECT DetachedPackage_GUID, PackageName, PackageVersion, ClientName, IsUser, ExpirationDate, IsHomeLicense, HostIdLockedTo, StartTime, StartSource
                                                               FROM DetachedPackageCurrent
                                                               WHERE (@IgnorePackageName = TRUE OR PackageName = @PackageName) AND ClientName = @ClientName AND IsUser = @IsUser AND IsHomeLicense = @IsHomeLicense";
            cmdReadDetachedPackageCurrent.Parameters.Add("@IgnorePackageName", DbType.Int64);
            cmdReadDetachedPackageCurrent.Parameters.Add("@PackageName", DbType.String, 64);
            cmdReadDetachedPackageCurrent.Parameters.Add("@ClientName", DbType.String, 64);
            cmdReadDetachedPackageCurrent.Parameters.Add("@IsUser", DbType.Int64);
            cmdReadDetachedPackageCurrent.Parameters.Add("@IsHomeLicense", DbType.Int64);
            cmdReadDetachedPackageCurrent.Prepare();

            cmdUpdateSeatAssignmentCount = connection.CreateCommand();
            // Closes the open period of a package, the row whose EndTime is NULL. Paired with the
            // insert below, this keeps a history in which each package normally has one open row;
            // callers report it when more than one row was closed.
            cmdUpdateSeatAssignmentCount.CommandText = @"UPDATE SeatAssignmentCount
                                                              SET EndTime = @EndTime
                                                              WHERE PackageName = @PackageName AND EndTime IS NULL";
            cmdUpdateSeatAssignmentCount.Parameters.Add("@EndTime", DbType.Int64);
            cmdUpdateSeatAssignmentCount.Parameters.Add("@PackageName", DbType.String, 64);
            cmdUpdateSeatAssignmentCount.Prepare();

            cmdInsertSeatAssignmentCount = connection.CreateCommand();
            // The new row starts open, with EndTime left NULL, at StartTime.
            cmdInsertSeatAssignmentCount.CommandText = @"INSERT INTO SeatAssignmentCount (SeatAssignmentCount_GUID, PackageName, AgreementSeatDifferential, StartTime)
                                                              VALUES (@SeatAssignmentCount_GUID, @PackageName, @AgreementSeatDifferential, @StartTime)";
            cmdInsertSeatAssignmentCount.Parameters.Add("@SeatAssignmentCount_GUID", DbType.String);
            cmdInsertSeatAssignmentCount.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertSeatAssignmentCount.Parameters.Add("@AgreementSeatDifferential", DbType.Int64);
            cmdInsertSeatAssignmentCount.Parameters.Add("@StartTime", DbType.Int64);
            cmdInsertSeatAssignmentCount.Prepare();

            cmdReadPermissionCurrent = connection.CreateCommand();
            // Reads every current permission of one package version for the overdraft pass. There
            // is no ORDER BY, so rows arrive in whatever order SQLite returns them.
            cmdReadPermissionCurrent.CommandText = @"SELECT Permission_GUID, GrantTime, IsOverdraftSeat
                                                          FROM PermissionCurrent
                                                          WHERE PackageName = @PackageName AND PackageVersion = @PackageVersion";
            cmdReadPermissionCurrent.Parameters.Add("@PackageName", DbType.String, 64);
            cmdReadPermissionCurrent.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdReadPermissionCurrent.Prepare();

            cmdUpdatePermissionCurrentAsOverdraft = connection.CreateCommand();
            // Marks one permission as an overdraft seat by its GUID. In this class the flag is
            // only ever set to TRUE, never cleared.
            cmdUpdatePermissionCurrentAsOverdraft.CommandText = @"UPDATE PermissionCurrent
                                                                       SET IsOverdraftSeat = TRUE
                                                                       WHERE Permission_GUID = @ID";
            cmdUpdatePermissionCurrentAsOverdraft.Parameters.Add("@ID", DbType.String);
            cmdUpdatePermissionCurrentAsOverdraft.Prepare();

            cmdInsertInstallNewLicenseFileEvent = connection.CreateCommand();
            cmdInsertInstallNewLicenseFileEvent.CommandText = @"INSERT INTO InstallNewLicenseFileEvent (InstallNewLicenseFileEvent_GUID, EventTime, LicenseFileContents)
                                                                     VALUES (@ID, @EventTime, @LicenseFileContents)";
            cmdInsertInstallNewLicenseFileEvent.Parameters.Add("@ID", DbType.String);
            cmdInsertInstallNewLicenseFileEvent.Parameters.Add("@EventTime", DbType.Int64);
            cmdInsertInstallNewLicenseFileEvent.Parameters.Add("@LicenseFileContents", DbType.String);
            cmdInsertInstallNewLicenseFileEvent.Prepare();

            cmdReadContractPeriod = connection.CreateCommand();
            // The second OR branch lets a NULL expiration match a NULL parameter, because in SQL
            // NULL = NULL is not true. Without it, a contract with no expiry would never be found,
            // and each install would add another ContractPeriod row.
            cmdReadContractPeriod.CommandText = @"SELECT ContractPeriod_GUID
                                                       FROM ContractPeriod
                                                       WHERE ContractId = @ContractId AND (ContractExpiration = @ContractExpiration OR (ContractExpiration IS NULL AND @ContractExpiration IS NULL))";
            cmdReadContractPeriod.Parameters.Add("@ContractId", DbType.String, 64);
            cmdReadContractPeriod.Parameters.Add("@ContractExpiration", DbType.Int64);
            cmdReadContractPeriod.Prepare();

            cmdInsertContractPeriod = connection.CreateCommand();
            cmdInsertContractPeriod.CommandText = @"INSERT INTO ContractPeriod (ContractPeriod_GUID, ContractId, ContractExpiration, InstallNewLicenseFileEvent_GUID)
                                                         VALUES (@ID, @ContractId, @ContractExpiration, @InstallNewLicenseFileEvent_GUID)";
            cmdInsertContractPeriod.Parameters.Add("@ID", DbType.String);
            cmdInsertContractPeriod.Parameters.Add("@ContractId", DbType.String, 64);
            cmdInsertContractPeriod.Parameters.Add("@ContractExpiration", DbType.Int64);
            cmdInsertContractPeriod.Parameters.Add("@InstallNewLicenseFileEvent_GUID", DbType.String);
            cmdInsertContractPeriod.Prepare();

            // Preset command that writes a value under a KnownValues key. NewLicenseFileInstalled
            // uses it for KnownValues.CurrentContractPeriod.
            cmdUpdateKnownValue = connection.CreateCommand().UpdateKnownValue();

            cmdUpdateLicenseInfo = connection.CreateCommand();
            // A LicenseInfo row is identified by package name, IsUser and IsConcurrent. IsUser may
            // be NULL, hence the null-aware comparison. An update changes only the display name
            // and serial number.
            cmdUpdateLicenseInfo.CommandText = @"UPDATE LicenseInfo
                                                      SET DisplayName = @DisplayName, SerialNumber = @SerialNumber 
                                                      WHERE PackageName = @PackageName AND (IsUser = @IsUser OR (IsUser IS NULL AND @IsUser IS NULL)) AND IsConcurrent = @IsConcurrent";
            cmdUpdateLicenseInfo.Parameters.Add("@DisplayName", DbType.String, 256);
            cmdUpdateLicenseInfo.Parameters.Add("@SerialNumber", DbType.String, 64);
            cmdUpdateLicenseInfo.Parameters.Add("@PackageName", DbType.String, 64);
            cmdUpdateLicenseInfo.Parameters.Add("@IsUser", DbType.Int64);
            cmdUpdateLicenseInfo.Parameters.Add("@IsConcurrent", DbType.Int64);
            cmdUpdateLicenseInfo.Prepare();

            cmdInsertLicenseInfo = connection.CreateCommand();
            cmdInsertLicenseInfo.CommandText = @"INSERT INTO LicenseInfo (LicenseInfo_GUID, PackageName, DisplayName, IsUser, IsConcurrent, SerialNumber)
                                                      VALUES (@LicenseInfo_GUID, @PackageName, @DisplayName, @IsUser, @IsConcurrent, @SerialNumber)";
            cmdInsertLicenseInfo.Parameters.Add("@LicenseInfo_GUID", DbType.String);
            cmdInsertLicenseInfo.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertLicenseInfo.Parameters.Add("@DisplayName", DbType.String, 256);
            cmdInsertLicenseInfo.Parameters.Add("@IsUser", DbType.Int64);
            cmdInsertLicenseInfo.Parameters.Add("@IsConcurrent", DbType.Int64);
            cmdInsertLicenseInfo.Parameters.Add("@SerialNumber", DbType.String, 64);
            cmdInsertLicenseInfo.Prepare();

            cmdUpdateLicenseCount = connection.CreateCommand();
            // Same open-row pattern as SeatAssignmentCount: sets EndTime on the row of the package
            // that does not have one yet.
            cmdUpdateLicenseCount.CommandText = @"UPDATE LicenseCount
                                                       SET EndTime = @EndTime
                                                       WHERE PackageName = @PackageName AND EndTime IS NULL";
            cmdUpdateLicenseCount.Parameters.Add("@PackageName", DbType.String, 64);
            cmdUpdateLicenseCount.Parameters.Add("@EndTime", DbType.Int64);
            cmdUpdateLicenseCount.Prepare();

            cmdInsertLicenseCount = connection.CreateCommand();
            cmdInsertLicenseCount.CommandText = @"INSERT INTO LicenseCount (LicenseCount_GUID, PackageName, AgreementCount, StartTime)
                                                       VALUES (@LicenseCount_GUID, @PackageName, @AgreementCount, @StartTime)";
            cmdInsertLicenseCount.Parameters.Add("@LicenseCount_GUID", DbType.String);
            cmdInsertLicenseCount.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertLicenseCount.Parameters.Add("@AgreementCount", DbType.Int64);
            cmdInsertLicenseCount.Parameters.Add("@StartTime", DbType.Int64);
            cmdInsertLicenseCount.Prepare();

            cmdInsertRestoredFromBackupEvent = connection.CreateCommand();
            cmdInsertRestoredFromBackupEvent.CommandText = @"INSERT INTO RestoredFromBackupEvent (RestoredFromBackupEvent_GUID, EventTime)
                                                                  VALUES (@RestoredFromBackupEvent_GUID, @EventTime)";
            cmdInsertRestoredFromBackupEvent.Parameters.Add("@RestoredFromBackupEvent_GUID", DbType.String);
            cmdInsertRestoredFromBackupEvent.Parameters.Add("@EventTime", DbType.Int64);
            cmdInsertRestoredFromBackupEvent.Prepare();

            // Preset update and insert on the Event table, both keyed by @ID and carrying @Time.
            // SetLastBackupTimeAsNow uses them together as an upsert.
            cmdUpdateEvent = connection.CreateCommand().UpdateEvent();
            cmdInsertEvent = connection.CreateCommand().InsertEvent();

            cmdInsertGlobalOverdraftChangedEvent = connection.CreateCommand();
            // GlobalOverdraftPercentage and IsPayAsYouGo receive NULL when overdraft is disabled;
            // see GlobalOverdraftSettingsChanged.
            cmdInsertGlobalOverdraftChangedEvent.CommandText = @"INSERT INTO GlobalOverdraftChangedEvent (GlobalOverdraftChangedEvent_GUID, EventTime, GlobalOverdraftPercentage, IsPayAsYouGo)
                                                                      VALUES (@GlobalOverdraftChangedEvent_GUID, @EventTime, @GlobalOverdraftPercentage, @IsPayAsYouGo)";
            cmdInsertGlobalOverdraftChangedEvent.Parameters.Add("@GlobalOverdraftChangedEvent_GUID", DbType.String);
            cmdInsertGlobalOverdraftChangedEvent.Parameters.Add("@EventTime", DbType.Int64);
            cmdInsertGlobalOverdraftChangedEvent.Parameters.Add("@GlobalOverdraftPercentage", DbType.Int64);
            cmdInsertGlobalOverdraftChangedEvent.Parameters.Add("@IsPayAsYouGo", DbType.Int64);
            cmdInsertGlobalOverdraftChangedEvent.Prepare();

            cmdInsertDetachedPackageCurrent = connection.CreateCommand();
            // StartTime and StartSource record when and why a package was detached.
            // EndDetachedPackageCurrent later reads them back and copies them into
            // DetachedPackageDuration.
            cmdInsertDetachedPackageCurrent.CommandText = @"INSERT INTO DetachedPackageCurrent (DetachedPackage_GUID, PackageName, PackageVersion, ClientName, IsUser, ExpirationDate, IsHomeLicense, HostIdLockedTo, StartTime, StartSource)
                                                                 VALUES (@DetachedPackage_GUID, @PackageName, @PackageVersion, @ClientName, @IsUser, @ExpirationDate, @IsHomeLicense, @HostIdLockedTo, @StartTime, @StartSource)";
            cmdInsertDetachedPackageCurrent.Parameters.Add("@DetachedPackage_GUID", DbType.String);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@DetachedPackage", DbType.String);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@ClientName", DbType.String, 64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@IsUser", DbType.Int64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@ExpirationDate", DbType.Int64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@IsHomeLicense", DbType.Int64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@HostIdLockedTo", DbType.String, 64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@StartTime", DbType.Int64);
            cmdInsertDetachedPackageCurrent.Parameters.Add("@StartSource", DbType.Int64);
            cmdInsertDetachedPackageCurrent.Prepare();

            // Preset insert that ClientDetached uses to record a checkout for each non-home
            // package it detaches.
            cmdInsertCheckoutCurrentViaDisconnection = connection.CreateCommand().InsertCheckoutCurrentViaDisconnection();

            cmdInsertDetachedPackageDuration = connection.CreateCommand();
            // Written by EndDetachedPackageCurrent: the values of the current row plus the EndTime
            // and EndSource that the helper computes.
            cmdInsertDetachedPackageDuration.CommandText = @"INSERT INTO DetachedPackageDuration (DetachedPackage_GUID, PackageName, PackageVersion, ClientName, IsUser, ExpirationDate, IsHomeLicense, HostIdLockedTo, StartTime, StartSource, EndTime, EndSource)
                                                                  VALUES (@ID, @PackageName, @PackageVersion, @ClientName, @IsUser, @ExpirationDate, @IsHomeLicense, @HostIdLockedTo, @StartTime, @StartSource, @EndTime, @EndSource)";
            cmdInsertDetachedPackageDuration.Parameters.Add("@ID", DbType.String);
            cmdInsertDetachedPackageDuration.Parameters.Add("@PackageName", DbType.String, 64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@PackageVersion", DbType.String, 32);
            cmdInsertDetachedPackageDuration.Parameters.Add("@ClientName", DbType.String, 64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@IsUser", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@ExpirationDate", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@IsHomeLicense", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@HostIdLockedTo", DbType.String, 64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@StartTime", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@StartSource", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@EndTime", DbType.Int64);
            cmdInsertDetachedPackageDuration.Parameters.Add("@EndSource", DbType.Int64);
            cmdInsertDetachedPackageDuration.Prepare();

            cmdDeleteDetachedPackageCurrent = connection.CreateCommand();
            cmdDeleteDetachedPackageCurrent.CommandText = @"DELETE FROM DetachedPackageCurrent
                                                                 WHERE DetachedPackage_GUID = @ID";
            cmdDeleteDetachedPackageCurrent.Parameters.Add("@ID", DbType.String);
            cmdDeleteDetachedPackageCurrent.Prepare();

            // Preset commands that EndDetachedPackageCurrent uses to move the checkout created by
            // ClientDetached into history. They are matched by package name and by Username or
            // ComputerName.
            cmdInsertCheckoutDuration = connection.CreateCommand().InsertCheckoutDurationFromDisconnection();

            cmdDeleteCheckoutCurrentViaDisconnection = connection.CreateCommand().DeleteCheckoutCurrentViaDisconnection();

            // Preset query with a @PackageName parameter. GetCurrentlyInUse maps its four columns
            // to LicenseInUse.
            cmdReadCurrentlyInUseLicenses = connection.CreateCommand().ReadCurrentlyInUseLicenses();
        }

        /// <summary>
        /// Database GUID written as 32 hex digits without hyphens (format "N"). The scalar is
        /// parsed through its string form, so a missing row or a value that is not a GUID throws
        /// inside SerializeAction, and the property then returns null.
        /// </summary>
        public string DatabaseId
        {
            get
            {
                return SerializeAction(() => 
                    {
                        var dbId = new Guid(cmdReadDatabaseInfo.ExecuteScalar().ToString());
                        return dbId.ToString("N", CultureInfo.InvariantCulture);
                    },
                null);
            }
        }

        /// <summary>
        /// Path of the file behind the connection, or null if reading it throws.
        /// </summary>
        public string DatabaseFilePath
        {
            get { return SerializeAction(() => connection.FileName, null); }
        }

        /// <summary>
        /// License file text stored under KnownValues.CurrentLicenseFile, the key
        /// NewLicenseFileInstalled writes. A missing row, a NULL or a non-string value each give an
        /// empty string, and so does any failure.
        /// </summary>
        public string CurrentLicenseFileContents
        {
            get
            {
                return SerializeAction(() =>
                {
                    // The shared read command's @ID is overwritten on each call. The lock in
                    // SerializeAction keeps this property and CurrentConfigXml from racing on it.
                    cmdReadFileDatastore.Parameters["@ID"].Value = KnownValues.CurrentLicenseFile;
                    return cmdReadFileDatastore.ExecuteScalar() as string ?? string.Empty;
                }, 
                string.Empty);
            }
        }

        /// <summary>
        /// Same lookup as CurrentLicenseFileContents, but under KnownValues.MainConfig, the key
        /// SetConfigXml writes.
        /// </summary>
        public string CurrentConfigXml
        {
            get
            {
                return SerializeAction(() =>
                {
                    cmdReadFileDatastore.Parameters["@ID"].Value = KnownValues.MainConfig;
                    return cmdReadFileDatastore.ExecuteScalar() as string ?? string.Empty;
                },
                string.Empty);
            }
        }

        /// <summary>
        /// Starts a SQLite transaction on the shared connection and wraps it in a Transaction
        /// together with this writer's SerializeAction. The other methods accept that wrapper as
        /// their transaction argument and take their timestamp from its TransactionStartTime.
        /// Returns null if beginning the transaction throws.
        /// </summary>
        public Transaction BeginTransaction()
        {
            return SerializeAction(() =>
                new Transaction(connection.BeginTransaction(), SerializeAction),
            null);
        }

        /// <summary>
        /// Overwrites the main configuration XML in the file datastore and sets LastModified to the
        /// timestamp in ticks.
        /// </summary>
        public void SetConfigXml(string contents, Transaction transaction)
        {
            // Taken before SerializeAction, so it is the time of the call and not the time the
            // lock is obtained. Every method that takes a Transaction derives its timestamp this
            // way, so all rows written under one caller transaction share one time.
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                // Every write method follows this shape: bind each command to local, fill the
                // parameters, execute, then CommitIfLocal inside the using block. An exception
                // therefore skips the commit and leaves SerializeAction to log it.
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateFileDatastore.Transaction = local;
                    cmdUpdateFileDatastore.Parameters["@ID"].Value = KnownValues.MainConfig;
                    cmdUpdateFileDatastore.Parameters["@Contents"].Value = contents;
                    cmdUpdateFileDatastore.Parameters["@LastModified"].Value = transactionStartTime.Ticks;
                    cmdUpdateFileDatastore.ExecuteNonQuery();
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Same as SetConfigXml except for the datastore key, KnownValues.VendorDaemonConfig.
        /// </summary>
        public void SetVendorDaemonConfigXml(string contents, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateFileDatastore.Transaction = local;
                    cmdUpdateFileDatastore.Parameters["@ID"].Value = KnownValues.VendorDaemonConfig;
                    cmdUpdateFileDatastore.Parameters["@Contents"].Value = contents;
                    cmdUpdateFileDatastore.Parameters["@LastModified"].Value = transactionStartTime.Ticks;
                    cmdUpdateFileDatastore.ExecuteNonQuery();
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Inserts a PermissionCurrent row with a fresh GUID, stamped with the timestamp and the
        /// source.
        /// </summary>
        public void PermissionAdded(string packageName, string packageVersion, string clientName, bool isUser, PermissionChangeSource source, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertPermissionCurrent.Transaction = local;
                    cmdInsertPermissionCurrent.Parameters["@Permission_GUID"].Value = Guid.NewGuid().ToString();
                    cmdInsertPermissionCurrent.Parameters["@PackageName"].Value = packageName;
                    cmdInsertPermissionCurrent.Parameters["@PackageVersion"].Value = packageVersion;
                    cmdInsertPermissionCurrent.Parameters["@IsUser"].Value = isUser;
                    cmdInsertPermissionCurrent.Parameters["@ClientName"].Value = clientName;
                    cmdInsertPermissionCurrent.Parameters["@GrantTime"].Value = transactionStartTime.Ticks;
                    cmdInsertPermissionCurrent.Parameters["@GrantSource"].Value = source;
                    // The insert runs through ExecuteNonQueryAndIgnoreExceptions with
                    // SQLITE_CONSTRAINT. Any result other than one row is reported as an existing
                    // permission, and the method still reaches CommitIfLocal.
                    var rowsChanged = cmdInsertPermissionCurrent.ExecuteNonQueryAndIgnoreExceptions(SQLiteUtils.SqliteNativeError.SQLITE_CONSTRAINT);
                    if (rowsChanged != 1)
                    {
                        errorLogger.Report("PermissionAdded", "A permission already exists for: PackageName={0}, PackageVersion={1}, ClientName={2}, IsUser={3}, Source={4}", packageName, packageVersion, clientName, isUser, source);
                    }
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Moves one permission from PermissionCurrent to PermissionDuration, then ends that
        /// client's non-home detached copies of the package. Nothing is deleted unless exactly one
        /// row was copied.
        /// </summary>
        public void PermissionRemoved(string packageName, string packageVersion, string clientName, bool isUser, PermissionChangeSource source, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                // The parameters are filled before the using block; only binding the commands to
                // the transaction has to wait until local exists.
                cmdInsertPermissionDuration.Parameters["@RemovalTime"].Value = transactionStartTime.Ticks;
                cmdInsertPermissionDuration.Parameters["@RemovalSource"].Value = source;
                cmdInsertPermissionDuration.Parameters["@ClientName"].Value = clientName;
                cmdInsertPermissionDuration.Parameters["@PackageName"].Value = packageName;
                cmdInsertPermissionDuration.Parameters["@PackageVersion"].Value = packageVersion;
                cmdInsertPermissionDuration.Parameters["@IsUser"].Value = isUser;

                cmdDeletePermissionCurrent.Parameters["@ClientName"].Value = clientName;
                cmdDeletePermissionCurrent.Parameters["@PackageName"].Value = packageName;
                cmdDeletePermissionCurrent.Parameters["@PackageVersion"].Value = packageVersion;
                cmdDeletePermissionCurrent.Parameters["@IsUser"].Value = isUser;

                // False restricts the read to this package. IsHomeLicense false limits it to
                // non-home detachments, so home-license detachments are not ended when a
                // permission is removed.
                cmdReadDetachedPackageCurrent.Parameters["@IgnorePackageName"].Value = false;
                cmdReadDetachedPackageCurrent.Parameters["@PackageName"].Value = packageName;
                cmdReadDetachedPackageCurrent.Parameters["@ClientName"].Value = clientName;
                cmdReadDetachedPackageCurrent.Parameters["@IsUser"].Value = isUser;
                cmdReadDetachedPackageCurrent.Parameters["@IsHomeLicense"].Value = false;

                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertPermissionDuration.Transaction = local;
                    cmdDeletePermissionCurrent.Transaction = local;
                    cmdReadDetachedPackageCurrent.Transaction = local;

                    // The copy must run before the delete because it selects from
                    // PermissionCurrent; in the reverse order it would copy nothing.
                    var rowsInserted = cmdInsertPermissionDuration.ExecuteNonQuery();
                    // Exactly one copied row means the four-column key matched one current
                    // permission. Zero or several rows skip the delete and the detached-package
                    // step and are reported instead.
                    if (rowsInserted == 1)
                    {
                        cmdDeletePermissionCurrent.ExecuteNonQuery();
                        // The removal source decides how the detached packages are ended.
                        // LicenseFileMigration and Restore map to the end source of the same name;
                        // every other source becomes PermissionRemoved.
                        var endSource = DetachedPackageEndSource.PermissionRemoved;
                        if (source == PermissionChangeSource.LicenseFileMigration)
                        {
                            endSource = DetachedPackageEndSource.LicenseFileMigration;
                        }
                        else if (source == PermissionChangeSource.Restore)
                        {
                            endSource = DetachedPackageEndSource.Restore;
                        }
                        // Passes the matching DetachedPackageCurrent rows, the same timestamp and
                        // the same transaction to EndDetachedPackageCurrent, which moves each row
                        // into DetachedPackageDuration.
                        EndDetachedPackageCurrent(cmdReadDetachedPackageCurrent.ExecuteReaderAsEnumerator(), transactionStartTime, endSource, local);
                    }
                    else
                    {
                        errorLogger.Report("PermissionRemoved", "There was not a PermissionCurrent to update for: PackageName={0}, PackageVersion={1}, ClientName={2}, IsUser={3}, Source={4}", packageName, packageVersion, clientName, isUser, source);
                    }
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Starts a new SeatAssignmentCount period for the package. When the differential is
        /// positive, it also makes sure at least that many current permissions of the package
        /// version are marked as overdraft seats.
        /// </summary>
        public void UpdateLicenseAssignmentCounts(string packageName, string packageVersion, int agreementSeatDifferential, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                // The EndTime of the old period and the StartTime of the new one are the same
                // tick, so consecutive periods join without a gap.
                cmdUpdateSeatAssignmentCount.Parameters["@EndTime"].Value = transactionStartTime.Ticks;
                cmdUpdateSeatAssignmentCount.Parameters["@PackageName"].Value = packageName;

                cmdInsertSeatAssignmentCount.Parameters["@PackageName"].Value = packageName;
                cmdInsertSeatAssignmentCount.Parameters["@SeatAssignmentCount_GUID"].Value = Guid.NewGuid().ToString();
                cmdInsertSeatAssignmentCount.Parameters["@AgreementSeatDifferential"].Value = agreementSeatDifferential;
                cmdInsertSeatAssignmentCount.Parameters["@StartTime"].Value = transactionStartTime.Ticks;

                cmdReadPermissionCurrent.Parameters["@PackageName"].Value = packageName;
                cmdReadPermissionCurrent.Parameters["@PackageVersion"].Value = packageVersion;

                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateSeatAssignmentCount.Transaction = local;
                    cmdInsertSeatAssignmentCount.Transaction = local;
                    cmdReadPermissionCurrent.Transaction = local;
                    cmdUpdatePermissionCurrentAsOverdraft.Transaction = local;

                    // When more than one open row exists, all of them are closed and the count is
                    // reported. The new period is inserted in every case.
                    var updatedRows = cmdUpdateSeatAssignmentCount.ExecuteNonQuery();
                    if (updatedRows > 1)
                    {
                        errorLogger.Report("UpdateLicenseAssignmentCounts", "There were mulitple current seat assignment count records: PackageName={0}", packageName);
                    }
                    cmdInsertSeatAssignmentCount.ExecuteNonQuery();

                    // A zero or negative differential only records the new period and leaves every
                    // permission unchanged.
                    if (agreementSeatDifferential > 0)
                    {
                        // Counts the overdraft rows and keeps the others together with their grant
                        // time. The loop stops as soon as enough overdraft rows are found; in that
                        // case no conversion follows, so the partly filled list is never used.
                        int overdraftSeats = 0;
                        var nonOverdraftSeats = new List<Tuple<Guid, DateTime>>();
                        // Convert.ToInt64 takes the stored tick value, whatever integer type the
                        // reader returns, before it is turned into a DateTime.
                        foreach (var row in cmdReadPermissionCurrent.ExecuteReaderAsEnumerator(item =>
                            new { PermissionGuid = item.GetGuid(0), GrantTime = new DateTime(Convert.ToInt64(item[1])), IsOverdraftSeat = item.GetBoolean(2) }))
                        {
                            if (row.IsOverdraftSeat)
                            {
                                overdraftSeats++;
                                if (overdraftSeats >= agreementSeatDifferential)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                nonOverdraftSeats.Add(Tuple.Create(row.PermissionGuid, row.GrantTime));
                            }
                        }

                        // Example: differential 3 with rows A (plain, granted 10:00), B
                        // (overdraft), C (plain, 12:00) and D (plain, 11:00). The loop ends with
                        // one overdraft row, so 2 rows must be converted. Sorting by grant time
                        // descending picks C, then D, the most recent grants, and A stays plain.
                        // With differential 1 and B read first, the loop stops at B and nothing is
                        // converted.
                        if (agreementSeatDifferential > overdraftSeats)
                        {
                            int convertToOverdraftCount = agreementSeatDifferential - overdraftSeats;

                            // Take returns fewer items when the list is short. In that case every
                            // remaining plain permission is converted and the shortfall is
                            // reported below.
                            foreach (var toConvert in nonOverdraftSeats.OrderByDescending(tuple => tuple.Item2).Take(convertToOverdraftCount))
                            {
                                cmdUpdatePermissionCurrentAsOverdraft.Parameters["@ID"].Value = toConvert.Item1;
                                cmdUpdatePermissionCurrentAsOverdraft.ExecuteNonQuery();
                            }

                            if (convertToOverdraftCount > nonOverdraftSeats.Count)
                            {
                                errorLogger.Report(
                                    "UpdateLicenseUsageCounts",
                                    "Not enough non-overdraft permission to convert to overdraft permissions: PackageName={0}, PackageVersion={1}, AgreementSeatDifferential={2}",
                                    packageName, packageVersion, agreementSeatDifferential);
                            }
                        }
                    }

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Records a license file installation in four writes, all stamped with one time. First an
        /// InstallNewLicenseFileEvent row with the full contents. Then the ContractPeriod matching
        /// contract id and expiration, created and tied to this event if it is new. Then
        /// KnownValues.CurrentContractPeriod, pointed at that period. Finally the datastore entry,
        /// replaced with the new contents.
        /// </summary>
        public void NewLicenseFileInstalled(string contents, string contractId, DateTime? contractExpirationDateUtc, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                // The event GUID is generated first because a new ContractPeriod row references
                // it.
                var installNewLicenseFileEventId = Guid.NewGuid();
                cmdInsertInstallNewLicenseFileEvent.Parameters["@ID"].Value = installNewLicenseFileEventId;
                cmdInsertInstallNewLicenseFileEvent.Parameters["@EventTime"].Value = transactionStartTime.Ticks;
                cmdInsertInstallNewLicenseFileEvent.Parameters["@LicenseFileContents"].Value = contents;

                cmdReadContractPeriod.Parameters["@ContractId"].Value = contractId;
                cmdReadContractPeriod.Parameters["@ContractExpiration"].Value = contractExpirationDateUtc.AsDBNullable();

                cmdInsertContractPeriod.Parameters["@ContractId"].Value = contractId;
                cmdInsertContractPeriod.Parameters["@ContractExpiration"].Value = contractExpirationDateUtc.AsDBNullable();
                cmdInsertContractPeriod.Parameters["@InstallNewLicenseFileEvent_GUID"].Value = installNewLicenseFileEventId;

                cmdUpdateFileDatastore.Parameters["@ID"].Value = KnownValues.CurrentLicenseFile;
                cmdUpdateFileDatastore.Parameters["@Contents"].Value = contents;
                cmdUpdateFileDatastore.Parameters["@LastModified"].Value = transactionStartTime.Ticks;

                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertInstallNewLicenseFileEvent.Transaction = local;
                    cmdReadContractPeriod.Transaction = local;
                    cmdInsertContractPeriod.Transaction = local;
                    cmdUpdateKnownValue.Transaction = local;
                    cmdUpdateFileDatastore.Transaction = local;

                    cmdInsertInstallNewLicenseFileEvent.ExecuteNonQuery();

                    // SingleOrDefault throws if more than one period matches. SerializeAction then
                    // catches and logs the exception, and CommitIfLocal is not reached. No match
                    // gives Guid.Empty, the default value tested next.
                    var existingContractId = cmdReadContractPeriod.ExecuteReaderAsEnumerator(item => item.GetGuid(0)).SingleOrDefault();
                    // An existing period is reused. Reinstalling a file with the same contract id
                    // and expiration therefore keeps the period tied to the install event that
                    // first created it.
                    if (existingContractId == default(Guid))
                    {
                        existingContractId = Guid.NewGuid();
                        cmdInsertContractPeriod.Parameters["@ID"].Value = existingContractId;
                        cmdInsertContractPeriod.ExecuteNonQuery();
                    }

                    cmdUpdateKnownValue.Parameters["@ID"].Value = KnownValues.CurrentContractPeriod;
                    cmdUpdateKnownValue.Parameters["@Value"].Value = existingContractId;
                    cmdUpdateKnownValue.ExecuteNonQuery();

                    // The datastore entry is written after the event and period rows.
                    // CurrentLicenseFileContents reads this entry.
                    cmdUpdateFileDatastore.ExecuteNonQuery();

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Records or refreshes a license's descriptive row, then starts a new LicenseCount period
        /// with the agreement count and closes the open one at the same tick. isUserBased may be
        /// null; the update's WHERE has a branch for a NULL IsUser.
        /// </summary>
        public void LicenseAdded(string packageName, string displayName, string serialNumber, bool? isUserBased, bool isConcurrent, int agreementCount, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                cmdUpdateLicenseInfo.Parameters["@DisplayName"].Value = displayName;
                cmdUpdateLicenseInfo.Parameters["@SerialNumber"].Value = serialNumber;
                cmdUpdateLicenseInfo.Parameters["@PackageName"].Value = packageName;
                cmdUpdateLicenseInfo.Parameters["@IsUser"].Value = isUserBased.AsDBNullable();
                cmdUpdateLicenseInfo.Parameters["@IsConcurrent"].Value = isConcurrent;

                // A new LicenseInfo GUID is generated on every call, although it is used only when
                // the update below matches nothing.
                cmdInsertLicenseInfo.Parameters["@LicenseInfo_GUID"].Value = Guid.NewGuid();
                cmdInsertLicenseInfo.Parameters["@PackageName"].Value = packageName;
                cmdInsertLicenseInfo.Parameters["@DisplayName"].Value = displayName;
                cmdInsertLicenseInfo.Parameters["@IsUser"].Value = isUserBased.AsDBNullable();
                cmdInsertLicenseInfo.Parameters["@IsConcurrent"].Value = isConcurrent;
                cmdInsertLicenseInfo.Parameters["@SerialNumber"].Value = serialNumber;

                cmdUpdateLicenseCount.Parameters["@PackageName"].Value = packageName;
                cmdUpdateLicenseCount.Parameters["@EndTime"].Value = transactionStartTime.Ticks;

                cmdInsertLicenseCount.Parameters["@LicenseCount_GUID"].Value = Guid.NewGuid().ToString();
                cmdInsertLicenseCount.Parameters["@PackageName"].Value = packageName;
                cmdInsertLicenseCount.Parameters["@AgreementCount"].Value = agreementCount;
                cmdInsertLicenseCount.Parameters["@StartTime"].Value = transactionStartTime.Ticks;

                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateLicenseInfo.Transaction = local;
                    cmdInsertLicenseInfo.Transaction = local;
                    cmdUpdateLicenseCount.Transaction = local;
                    cmdInsertLicenseCount.Transaction = local;

                    // The update is tried first, and the insert runs only when the update did not
                    // change exactly one row. An insert that does not add one row is reported, and
                    // the count period is still written after it.
                    var rowsUpdated = cmdUpdateLicenseInfo.ExecuteNonQuery();
                    if (rowsUpdated != 1)
                    {
                        var rowsInserted = cmdInsertLicenseInfo.ExecuteNonQueryAndIgnoreExceptions(SQLiteUtils.SqliteNativeError.SQLITE_CONSTRAINT);
                        if (rowsInserted != 1)
                        {
                            errorLogger.Report(
                                "LicenseAdded",
                                "Cound not insert into LicenseInfo because license model changed for a specific package name: PackageName={0}, DisplayName={1}, SerialNumber={2}, IsUserBased={3}, IsConcurrent={4}, AgreementCount={5}",
                                packageName, displayName, serialNumber, isUserBased, isConcurrent, agreementCount);
                        }
                    }

                    // As in UpdateLicenseAssignmentCounts, extra open rows are reported but still
                    // closed before the new row is added.
                    var updatedRows = cmdUpdateLicenseCount.ExecuteNonQuery();
                    if (updatedRows > 1)
                    {
                        errorLogger.Report("LicenseAdded", "There were multiple current license count records: PackageName={0}", packageName);
                    }
                    cmdInsertLicenseCount.ExecuteNonQuery();

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Closes the open LicenseCount and SeatAssignmentCount periods of the package at the
        /// timestamp and opens no new ones, so the package is left with no open period. LicenseInfo
        /// and permissions are not touched.
        /// </summary>
        public void LicenseRemoved(string packageName, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                cmdUpdateLicenseCount.Parameters["@PackageName"].Value = packageName;
                cmdUpdateLicenseCount.Parameters["@EndTime"].Value = transactionStartTime.Ticks;

                cmdUpdateSeatAssignmentCount.Parameters["@PackageName"].Value = packageName;
                cmdUpdateSeatAssignmentCount.Parameters["@EndTime"].Value = transactionStartTime.Ticks;

                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateLicenseCount.Transaction = local;
                    cmdUpdateSeatAssignmentCount.Transaction = local;

                    // Each count above one is reported separately; zero rows, when there was no
                    // open period, passes silently.
                    if (cmdUpdateLicenseCount.ExecuteNonQuery() > 1)
                    {
                        errorLogger.Report("LicenseRemoved", "There were multiple current license count records: PackageName={0}", packageName);
                    }
                    if (cmdUpdateSeatAssignmentCount.ExecuteNonQuery() > 1)
                    {
                        errorLogger.Report("LicenseRemoved", "There were multiple current seat assignement count records: PackageName={0}", packageName);
                    }

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Appends a RestoredFromBackupEvent row with a new GUID and the timestamp.
        /// </summary>
        public void RestoredFromBackup(Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertRestoredFromBackupEvent.Transaction = local;
                    cmdInsertRestoredFromBackupEvent.Parameters["@RestoredFromBackupEvent_GUID"].Value = Guid.NewGuid().ToString();
                    cmdInsertRestoredFromBackupEvent.Parameters["@EventTime"].Value = transactionStartTime.Ticks;
                    cmdInsertRestoredFromBackupEvent.ExecuteNonQuery();
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Stores the current UTC time on the fixed LastBackupEvent row. Unlike the other write
        /// methods, it uses DateTime.UtcNow even when a transaction is passed.
        /// </summary>
        public void SetLastBackupTimeAsNow(Transaction transaction)
        {
            var currentTime = DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdUpdateEvent.Transaction = local;
                    cmdUpdateEvent.Parameters["@ID"].Value = LastBackupEvent;
                    cmdUpdateEvent.Parameters["@Time"].Value = currentTime.Ticks;

                    cmdInsertEvent.Parameters["@ID"].Value = LastBackupEvent;
                    cmdInsertEvent.Parameters["@Time"].Value = currentTime.Ticks;

                    // Upsert: the update changes the existing row, and if it did not touch exactly
                    // one row, a row with the same id and time is inserted. The first call on a
                    // fresh database therefore inserts, and later calls update.
                    if (cmdUpdateEvent.ExecuteNonQuery() != 1)
                    {
                        cmdInsertEvent.ExecuteNonQuery();
                    }

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Appends one GlobalOverdraftChangedEvent. The enabled flag itself is not stored: when it
        /// is false, the percentage and the pay-as-you-go flag are both stored as NULL and the
        /// values passed are ignored. Example: (false, 20, true) stores NULL and NULL, while (true,
        /// 20, false) stores 20 and false.
        /// </summary>
        public void GlobalOverdraftSettingsChanged(bool enabled, int overdraftPercentage, bool payAsYouGo, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertGlobalOverdraftChangedEvent.Transaction = local;
                    cmdInsertGlobalOverdraftChangedEvent.Parameters["@GlobalOverdraftChangedEvent_GUID"].Value = Guid.NewGuid().ToString();
                    cmdInsertGlobalOverdraftChangedEvent.Parameters["@EventTime"].Value = transactionStartTime.Ticks;
                    cmdInsertGlobalOverdraftChangedEvent.Parameters["@GlobalOverdraftPercentage"].Value = enabled ? overdraftPercentage : (object)DBNull.Value;
                    cmdInsertGlobalOverdraftChangedEvent.Parameters["@IsPayAsYouGo"].Value = enabled ? payAsYouGo : (object)DBNull.Value;
                    cmdInsertGlobalOverdraftChangedEvent.ExecuteNonQuery();
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Records that a client took packages offline. Each package gets a DetachedPackageCurrent
        /// row with its own fresh GUID. For non-home licenses, a CheckoutCurrentViaDisconnection
        /// row is also added. An empty package list writes nothing, and the transaction is still
        /// committed.
        /// </summary>
        public void ClientDetached(string clientName, bool isUser, bool isHomeLicense, DateTime? expirationDateUtc, IEnumerable<Package> packages, string hostIdLockedTo, ClientDetachSource source, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdInsertDetachedPackageCurrent.Transaction = local;
                    cmdInsertCheckoutCurrentViaDisconnection.Transaction = local;
                
                    foreach (var package in packages)
                    {
                        cmdInsertDetachedPackageCurrent.Parameters["@DetachedPackage_GUID"].Value = Guid.NewGuid().ToString();
                        cmdInsertDetachedPackageCurrent.Parameters["@PackageName"].Value = package.PackageName;
                        cmdInsertDetachedPackageCurrent.Parameters["@PackageVersion"].Value = package.Version;
                        cmdInsertDetachedPackageCurrent.Parameters["@ClientName"].Value = clientName;
                        cmdInsertDetachedPackageCurrent.Parameters["@IsUser"].Value = isUser;
                        cmdInsertDetachedPackageCurrent.Parameters["@ExpirationDate"].Value = expirationDateUtc.AsDBNullable();
                        cmdInsertDetachedPackageCurrent.Parameters["@IsHomeLicense"].Value = isHomeLicense;
                        cmdInsertDetachedPackageCurrent.Parameters["@HostIdLockedTo"].Value = hostIdLockedTo;
                        cmdInsertDetachedPackageCurrent.Parameters["@StartTime"].Value = transactionStartTime.Ticks;
                        cmdInsertDetachedPackageCurrent.Parameters["@StartSource"].Value = source;

                        // A result other than one row skips the checkout for that package without
                        // any report, and the loop moves on to the next package.
                        var rowsChanged = cmdInsertDetachedPackageCurrent.ExecuteNonQueryAndIgnoreExceptions(SQLiteUtils.SqliteNativeError.SQLITE_CONSTRAINT);
                        if (rowsChanged == 1 && !isHomeLicense)
                        {
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@Checkout_GUID"].Value = Guid.NewGuid().ToString();
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@PackageName"].Value = package.PackageName;
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@PackageVersion"].Value = package.Version;
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@IsUser"].Value = isUser;
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@ClientName"].Value = clientName;
                            // The checkout time and the initial disconnection time both equal the
                            // timestamp of the detach.
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@CheckoutTime"].Value = transactionStartTime.Ticks;
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@InitialDisconnectionTime"].Value = transactionStartTime.Ticks;
                            cmdInsertCheckoutCurrentViaDisconnection.Parameters["@ExpirationDate"].Value = expirationDateUtc.AsDBNullable();
                            cmdInsertCheckoutCurrentViaDisconnection.ExecuteNonQuery();
                        }
                    }
                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Ends every current detachment of the client with matching IsUser and IsHomeLicense,
        /// whatever the package, using the end source Reconnection.
        /// </summary>
        public void ClientAttached(string clientName, bool isUser, bool isHomeLicense, Transaction transaction)
        {
            var transactionStartTime = transaction != null ? transaction.TransactionStartTime : DateTime.UtcNow;

            SerializeAction(() =>
            {
                using (var local = new SmartTransaction(connection, transaction))
                {
                    cmdReadDetachedPackageCurrent.Transaction = local;
                    cmdReadDetachedPackageCurrent.Parameters["@ClientName"].Value = clientName;
                    cmdReadDetachedPackageCurrent.Parameters["@IgnorePackageName"].Value = true;
                    // Set to an empty string because the true flag above makes the PackageName
                    // test irrelevant; this also replaces any value left by an earlier call.
                    cmdReadDetachedPackageCurrent.Parameters["@PackageName"].Value = string.Empty;
                    cmdReadDetachedPackageCurrent.Parameters["@IsUser"].Value = isUser;
                    cmdReadDetachedPackageCurrent.Parameters["@IsHomeLicense"].Value = isHomeLicense;

                    // EndDetachedPackageCurrent deletes each row it moves while it iterates over
                    // these rows.
                    var rows = cmdReadDetachedPackageCurrent.ExecuteReaderAsEnumerator();
                    EndDetachedPackageCurrent(rows, transactionStartTime, DetachedPackageEndSource.Reconnection, local);

                    local.CommitIfLocal();
                }
            });
        }

        /// <summary>
        /// Lists the licenses in use for a package as LicenseInUse values: a tick time, two strings
        /// and a flag from the preset query. ToList pulls every row while the lock is still held.
        /// On failure an empty sequence is returned.
        /// </summary>
        public IEnumerable<LicenseInUse> GetCurrentlyInUse(string packageName)
        {
            return SerializeAction(() =>
            {
                cmdReadCurrentlyInUseLicenses.Parameters["@PackageName"].Value = packageName;

                return cmdReadCurrentlyInUseLicenses.ExecuteReaderAsEnumerator(row =>
                    new LicenseInUse(new DateTime(Convert.ToInt64(row[0])), row.GetString(1), row.GetString(2), row.GetBoolean(3))).ToList();
            }, Enumerable.Empty<LicenseInUse>());
        }

        /// <summary>
        /// Merges the database at primaryFilePath into this one inside one transaction on this
        /// connection. History tables are copied as they are. Current state in the other file
        /// becomes closed history: checkouts, permissions, seat counts and license counts. Start
        /// and disconnection times of detached and disconnected rows are taken over, DatabaseInfo
        /// takes the other file's identity, and linked archive files are copied next to this
        /// database. Returns true after the commit, false if any step throws.
        /// </summary>
        public bool ImportAllData(string primaryFilePath)
        {
            return SerializeAction(() =>
            {
                using (var cmdWrite = connection.CreateCommand())
                using (var archiveTransaction = connection.BeginTransaction())
                {
                    cmdWrite.Transaction = archiveTransaction;
                    using (var archiveConnection = SQLiteUtils.GetNewConnection(primaryFilePath))
                    using (var cmdRead = archiveConnection.CreateCommand())
                    {
                        // nowTicks is the earliest license install time in this database; it
                        // serves as the end time for the other file's open periods and
                        // permissions. If this database has no install event, MIN returns NULL,
                        // the cast fails, and the import returns false without committing.
                        cmdWrite.CommandText = @"SELECT MIN(EventTime) FROM InstallNewLicenseFileEvent";
                        var nowTicks = (long)cmdWrite.ExecuteScalar();

                        cmdRead.CommandText = @"SELECT Time FROM Event WHERE Event_GUID = @ID";
                        cmdRead.Parameters.Clear();
                        cmdRead.Parameters.Add("@ID", DbType.String).Value = LastBackupEvent;
                        // The other file's last backup time becomes the check-in time of its
                        // confirmed checkouts. When that file has no backup row, nowTicks is used.
                        var existingTimeAsTicks = cmdRead.ExecuteScalar() as long?;
                        var existingTimeTicks = existingTimeAsTicks ?? nowTicks;

                        // These twelve tables are copied row for row, in this order, through
                        // InsertDataRecord.
                        List<string> tables = new List<string>
                        {
                            "CheckoutComponent", "CheckoutDuration", "ContractPeriod", "DetachedPackageDuration", "ErrorEvent", "Event", "GlobalOverdraftChangedEvent", "InstallNewLicenseFileEvent", "LicenseInfo", "LinkedDatabase", "PermissionDuration", 
                            "RestoredFromBackupEvent"
                        };
                        foreach (var table in tables)
                        {
                            cmdRead.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0}", table);
                            // The write command's text is cleared before every InsertDataRecord
                            // loop in this method.
                            cmdWrite.CommandText = null;
                            foreach (var row in cmdRead.ExecuteReaderAsEnumerator())
                            {
                                cmdWrite.InsertDataRecord(table, row);
                            }
                        }

                        //convert checked out to checked in
                        cmdRead.CommandText =
                            @"SELECT Checkout_GUID, PackageName, PackageVersion, Username, ComputerName, CheckoutTime, @CheckoutResult, @CheckinTime, @CheckinSource
                                                      FROM CheckoutCurrent
                                                      WHERE ConfirmedCheckout = TRUE";
                        cmdWrite.CommandText = null;
                        // The parameters of the previous read are cleared, so only the three
                        // constants below are bound.
                        cmdRead.Parameters.Clear();
                        // The parameters in the SELECT list become constant columns. Each
                        // confirmed checkout is therefore written as a CheckoutDuration row with
                        // result Success, the check-in time chosen above and the source
                        // ArchiveByAdministrator. Unconfirmed checkouts are not carried over.
                        cmdRead.Parameters.Add("@CheckoutResult", DbType.Int64).Value = SQLiteUtils.CheckoutResult.Success;
                        cmdRead.Parameters.Add("@CheckinTime", DbType.Int64).Value = existingTimeTicks;
                        cmdRead.Parameters.Add("@CheckinSource", DbType.Int64).Value = SQLiteUtils.CheckinSource.ArchiveByAdministrator;
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator())
                        {
                            cmdWrite.InsertDataRecord("CheckoutDuration", row);
                        }

                        //update disconnected checkout times
                        cmdRead.CommandText = @"SELECT PackageName, IsUser, ClientName, CheckoutTime, InitialDisconnectionTime FROM CheckoutCurrentViaDisconnection";
                        // For each disconnected checkout in the other file, the matching row in
                        // this database (same package, IsUser and client) gets the other file's
                        // CheckoutTime and InitialDisconnectionTime. Rows with no match here
                        // change nothing.
                        cmdWrite.CommandText =
                            @"UPDATE CheckoutCurrentViaDisconnection 
                                                      SET CheckoutTime = @CheckoutTime, InitialDisconnectionTime = @InitialDisconnectionTime
                                                      WHERE PackageName = @PackageName AND IsUser = @IsUser AND ClientName = @ClientName";
                        // cmdWrite is reused for a parameterised UPDATE, so its parameters are
                        // rebuilt and it is prepared again for this statement.
                        cmdWrite.Parameters.Clear();
                        cmdWrite.Parameters.Add("@CheckoutTime", DbType.Int64);
                        cmdWrite.Parameters.Add("@InitialDisconnectionTime", DbType.Int64);
                        cmdWrite.Parameters.Add("@PackageName", DbType.String, 64);
                        cmdWrite.Parameters.Add("@IsUser", DbType.Int64);
                        cmdWrite.Parameters.Add("@ClientName", DbType.String, 64);
                        cmdWrite.Prepare();
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator(item =>
                            new { PackageName = item.GetString(0), IsUser = item.GetBoolean(1), ClientName = item.GetString(2), CheckoutTime = new DateTime(Convert.ToInt64(item[3])), InitialDisconnectionTime = new DateTime(Convert.ToInt64(item[4])) }))
                        {
                            cmdWrite.Parameters["@CheckoutTime"].Value = row.CheckoutTime.Ticks;
                            cmdWrite.Parameters["@InitialDisconnectionTime"].Value = row.InitialDisconnectionTime.Ticks;
                            cmdWrite.Parameters["@PackageName"].Value = row.PackageName;
                            cmdWrite.Parameters["@IsUser"].Value = row.IsUser;
                            cmdWrite.Parameters["@ClientName"].Value = row.ClientName;
                            cmdWrite.ExecuteNonQuery();
                        }

                        //update Detached StartTime
                        cmdRead.CommandText = @"SELECT PackageName, IsUser, ClientName, IsHomeLicense, StartTime FROM DetachedPackageCurrent";
                        // Same for detached packages: StartTime is taken from the other file,
                        // matched on package, IsUser, client and home-license flag.
                        cmdWrite.CommandText =
                            @"UPDATE DetachedPackageCurrent 
                                                      SET StartTime = @StartTime
                                                      WHERE PackageName = @PackageName AND IsUser = @IsUser AND ClientName = @ClientName AND IsHomeLicense = @IsHomeLicense";
                        cmdWrite.Parameters.Clear();
                        cmdWrite.Parameters.Add("@StartTime", DbType.Int64);
                        cmdWrite.Parameters.Add("@PackageName", DbType.String, 64);
                        cmdWrite.Parameters.Add("@IsUser", DbType.Int64);
                        cmdWrite.Parameters.Add("@ClientName", DbType.String, 64);
                        cmdWrite.Parameters.Add("@IsHomeLicense", DbType.Int64);
                        cmdWrite.Prepare();
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator(item =>
                            new { PackageName = item.GetString(0), IsUser = item.GetBoolean(1), ClientName = item.GetString(2), IsHomeLicense = item.GetBoolean(3), StartTime = new DateTime(Convert.ToInt64(item[4])) }))
                        {
                            cmdWrite.Parameters["@StartTime"].Value = row.StartTime.Ticks;
                            cmdWrite.Parameters["@PackageName"].Value = row.PackageName;
                            cmdWrite.Parameters["@IsUser"].Value = row.IsUser;
                            cmdWrite.Parameters["@ClientName"].Value = row.ClientName;
                            cmdWrite.Parameters["@IsHomeLicense"].Value = row.IsHomeLicense;
                            cmdWrite.ExecuteNonQuery();
                        }

                        //move current permissions to permission durations
                        cmdRead.CommandText = 
                            @"SELECT Permission_GUID, PackageName, PackageVersion, ClientName, IsUser, GrantTime, GrantSource, IsOverdraftSeat, @RemovalTime, @RemovalSource
                                                      FROM PermissionCurrent";
                        cmdWrite.CommandText = null;
                        cmdRead.Parameters.Clear();
                        // Every current permission in the other file becomes a PermissionDuration
                        // row that ends at nowTicks with the source InitialDatabaseCreation.
                        cmdRead.Parameters.Add("@RemovalTime", DbType.Int64).Value = nowTicks;
                        cmdRead.Parameters.Add("@RemovalSource", DbType.Int64).Value = PermissionChangeSource.InitialDatabaseCreation;
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator())
                        {
                            cmdWrite.InsertDataRecord("PermissionDuration", row);
                        }

                        // COALESCE closes open periods at nowTicks, and rows that are already
                        // closed keep their EndTime. Example: a period starting at 100 with a NULL
                        // EndTime is copied as 100 to 500 when nowTicks is 500.
                        cmdRead.CommandText = 
                            @"SELECT SeatAssignmentCount_GUID, PackageName, AgreementSeatDifferential, StartTime, COALESCE(EndTime, @EndTime) AS EndTime
                                                      FROM SeatAssignmentCount";
                        cmdWrite.CommandText = null;
                        cmdRead.Parameters.Clear();
                        cmdRead.Parameters.Add("@EndTime", DbType.Int64).Value = nowTicks;
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator())
                        {
                            cmdWrite.InsertDataRecord("SeatAssignmentCount", row);
                        }

                        // License counts get the same treatment as seat counts above: open periods
                        // end at nowTicks.
                        cmdRead.CommandText = 
                            @"SELECT LicenseCount_GUID, PackageName, AgreementCount, StartTime, COALESCE(EndTime, @EndTime) AS EndTime
                                                      FROM LicenseCount";
                        cmdWrite.CommandText = null;
                        cmdRead.Parameters.Clear();
                        cmdRead.Parameters.Add("@EndTime", DbType.Int64).Value = nowTicks;
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator())
                        {
                            cmdWrite.InsertDataRecord("LicenseCount", row);
                        }

                        //update DatabaseInfo
                        cmdRead.CommandText = @"SELECT DatabaseInfo_GUID, OldestEndDateInDatabase FROM DatabaseInfo";
                        // The UPDATE has no WHERE, so it rewrites every DatabaseInfo row here with
                        // the other file's GUID and oldest end date. With the expected single row,
                        // this gives this database the other file's identity; any other row count
                        // is reported.
                        cmdWrite.CommandText =
                            @"UPDATE DatabaseInfo
                                                      SET DatabaseInfo_GUID = @DatabaseInfo_GUID, OldestEndDateInDatabase = @OldestEndDateInDatabase";
                        cmdWrite.Parameters.Clear();
                        cmdWrite.Parameters.Add("@DatabaseInfo_GUID", DbType.String);
                        cmdWrite.Parameters.Add("@OldestEndDateInDatabase", DbType.Int64);
                        cmdWrite.Prepare();
                        // A NULL OldestEndDateInDatabase makes Convert.ToInt64 throw, which aborts
                        // the whole import.
                        foreach (var row in cmdRead.ExecuteReaderAsEnumerator(item => new { DatabaseInfoGuid = item.GetGuid(0), OldestDateInDatabase = new DateTime(Convert.ToInt64(item[1])) }))
                        {
                            cmdWrite.Parameters["@DatabaseInfo_GUID"].Value = row.DatabaseInfoGuid;
                            cmdWrite.Parameters["@OldestEndDateInDatabase"].Value = row.OldestDateInDatabase.Ticks;
                            if (cmdWrite.ExecuteNonQuery() != 1)
                            {
                                errorLogger.Report("ImportAllData", "There should be only one record in the DatabaseInfo table");
                            }
                        }

                        //remove checkout components without a matching checkout duration
                        cmdWrite.CommandText = @"DELETE FROM CheckoutComponent
                                                      WHERE NOT EXISTS (SELECT * FROM CheckoutDuration WHERE CheckoutDuration.Checkout_GUID = CheckoutComponent.Checkout_GUID)";
                        // Drops components whose checkout has no CheckoutDuration row in this
                        // database once the copies above are done.
                        cmdWrite.ExecuteNonQuery();

                        // Each archive linked from the other file is copied into this database's
                        // folder under its own file name, overwriting any file with that name. The
                        // copies run before Commit: a failed copy rolls back the data import, but
                        // files already copied stay in place.
                        foreach (var archivePath in archiveConnection.GetLinkedArchiveDatabases().Select(archive => archive.FilePath))
                        {
                            var newArchivePath = Path.Combine(Path.GetDirectoryName(connection.FileName), Path.GetFileName(archivePath));
                            File.Copy(archivePath, newArchivePath, true);
                        }
                    }

                    archiveTransaction.Commit();
                }
                return true;
            }, false);
        }

        /// <summary>
        /// File paths of the archives linked from this database, or an empty sequence if the lookup
        /// throws.
        /// </summary>
        public IEnumerable<string> GetAllLinkedDatabasesFilePaths()
        {
            return SerializeAction(() => connection.GetLinkedArchiveDatabases().Select(archive => archive.FilePath), Enumerable.Empty<string>());
        }

        /// <summary>
        /// Closes the connection and has SQLiteUtils recreate the tables of the file. The next
        /// SerializeAction call finds the connection closed, reopens it and prepares every command
        /// again.
        /// </summary>
        public void DeleteAllData()
        {
            this.SerializeAction(() =>
            {
                // The path is read before Close so it is still at hand for recreating the tables.
                string connectionFilePath = connection.FileName;
                connection.Close();
                SQLiteUtils.RecreatePrimaryDatabaseTables(connectionFilePath);
            });
        }

        /// <summary>
        /// Disposes every command and then the connection. A command field added to the class must
        /// be added to this list as well.
        /// </summary>
        public void Dispose()
        {
            cmdUpdateFileDatastore.Dispose();
            cmdReadFileDatastore.Dispose();
            cmdInsertPermissionCurrent.Dispose();
            cmdDeletePermissionCurrent.Dispose();
            cmdInsertPermissionDuration.Dispose();
            cmdReadDetachedPackageCurrent.Dispose();
            cmdInsertDetachedPackageDuration.Dispose();
            cmdDeleteDetachedPackageCurrent.Dispose();
            cmdInsertCheckoutDuration.Dispose();
            cmdDeleteCheckoutCurrentViaDisconnection.Dispose();
            cmdInsertSeatAssignmentCount.Dispose();
            cmdUpdateSeatAssignmentCount.Dispose();
            cmdReadPermissionCurrent.Dispose();
            cmdUpdatePermissionCurrentAsOverdraft.Dispose();
            cmdInsertGlobalOverdraftChangedEvent.Dispose();
            cmdInsertRestoredFromBackupEvent.Dispose();
            cmdInsertDetachedPackageCurrent.Dispose();
            cmdInsertCheckoutCurrentViaDisconnection.Dispose();
            cmdInsertInstallNewLicenseFileEvent.Dispose();
            cmdReadContractPeriod.Dispose();
            cmdInsertContractPeriod.Dispose();
            cmdUpdateKnownValue.Dispose();
            cmdUpdateLicenseInfo.Dispose();
            cmdInsertLicenseInfo.Dispose();
            cmdInsertLicenseCount.Dispose();
            cmdUpdateLicenseCount.Dispose();
            cmdReadDatabaseInfo.Dispose();
            cmdReadCurrentlyInUseLicenses.Dispose();
            cmdUpdateEvent.Dispose();
            cmdInsertEvent.Dispose();

            connection.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs function under connectionLock and returns its result. If the connection is not
        /// open, it is opened and all commands are prepared again first; this is how the writer
        /// recovers after DeleteAllData or after an earlier failure closed it. Any exception is
        /// reported, the connection is closed and defaultValue is returned instead of the exception
        /// being rethrown. Callers therefore see null, false, an empty value or nothing when
        /// something fails.
        /// </summary>
        T SerializeAction<T>(Func<T> function, T defaultValue)
        {
            try
            {
                lock (this.connectionLock)
                {
                    // HasFlag tests only the Open bit, so both the Closed and the Broken state
                    // lead to a reopen.
                    if (!this.connection.State.HasFlag(ConnectionState.Open))
                    {
                        this.connection.Open();
                        // The same commands as in the constructor, prepared again on the reopened
                        // connection.
                        this.cmdUpdateFileDatastore.Prepare();
                        this.cmdReadFileDatastore.Prepare();
                        this.cmdInsertPermissionCurrent.Prepare();
                        this.cmdDeletePermissionCurrent.Prepare();
                        this.cmdInsertPermissionDuration.Prepare();
                        this.cmdReadDetachedPackageCurrent.Prepare();
                        this.cmdInsertDetachedPackageDuration.Prepare();
                        this.cmdDeleteDetachedPackageCurrent.Prepare();
                        this.cmdInsertCheckoutDuration.Prepare();
                        this.cmdDeleteCheckoutCurrentViaDisconnection.Prepare();
                        this.cmdInsertSeatAssignmentCount.Prepare();
                        this.cmdUpdateSeatAssignmentCount.Prepare();
                        this.cmdReadPermissionCurrent.Prepare();
                        this.cmdUpdatePermissionCurrentAsOverdraft.Prepare();
                        this.cmdInsertGlobalOverdraftChangedEvent.Prepare();
                        this.cmdInsertRestoredFromBackupEvent.Prepare();
                        this.cmdInsertDetachedPackageCurrent.Prepare();
                        this.cmdInsertCheckoutCurrentViaDisconnection.Prepare();
                        this.cmdInsertInstallNewLicenseFileEvent.Prepare();
                        this.cmdReadContractPeriod.Prepare();
                        this.cmdInsertContractPeriod.Prepare();
                        this.cmdUpdateKnownValue.Prepare();
                        this.cmdUpdateLicenseInfo.Prepare();
                        this.cmdInsertLicenseInfo.Prepare();
                        this.cmdInsertLicenseCount.Prepare();
                        this.cmdUpdateLicenseCount.Prepare();
                        this.cmdReadDatabaseInfo.Prepare();
                        this.cmdReadCurrentlyInUseLicenses.Prepare();
                        this.cmdUpdateEvent.Prepare();
                        this.cmdInsertEvent.Prepare();
                    }
                    return function();
                }
            }
            catch (Exception ex)
            {
                errorLogger.Report("General Exception", "{0}", ex);
                // Closing means the next call starts from a freshly opened connection with its
                // commands prepared again.
                this.connection.Close();
            }
            return defaultValue;
        }

        /// <summary>
        /// Overload for work without a result: wraps function so it returns null and discards that
        /// null.
        /// </summary>
        void SerializeAction(Action function)
        {
            SerializeAction<object>(() =>
            {
                function();
                return null;
            },
            null);
        }

        /// <summary>
        /// Moves each given DetachedPackageCurrent row into DetachedPackageDuration and deletes it.
        /// For non-home licenses, it also moves the matching disconnected checkout into checkout
        /// history. It runs inside the caller's lock and transaction and commits nothing itself.
        /// </summary>
        void EndDetachedPackageCurrent(IEnumerable<IDataRecord> detachedPackages, DateTime timeUtc, DetachedPackageEndSource source, SQLiteTransaction transaction)
        {
            cmdInsertDetachedPackageDuration.Transaction = transaction;
            cmdDeleteDetachedPackageCurrent.Transaction = transaction;
            cmdInsertCheckoutDuration.Transaction = transaction;
            cmdDeleteCheckoutCurrentViaDisconnection.Transaction = transaction;

            // Rows are read by ordinal in the order of cmdReadDetachedPackageCurrent's SELECT.
            // HostIdLockedTo and StartSource are passed through as raw values, and a NULL
            // expiration stays null.
            foreach (var detachedPackage in detachedPackages.Select(
                item =>
                    new
                    {
                        DetachedPackageGuid = item.GetGuid(0),
                        PackageName = item.GetString(1),
                        PackageVersion = item.GetString(2),
                        ClientName = item.GetString(3),
                        IsUser = item.GetBoolean(4),
                        ExpirationDate = item.IsDBNull(5) ? null :
                            (DateTime?)new DateTime(Convert.ToInt64(item[5])),
                        IsHomeLicense = item.GetBoolean(6),
                        HostIdLockedTo = item.GetValue(7),
                        StartTime = new DateTime(Convert.ToInt64(item[8])),
                        StartSource = item.GetValue(9)
                    }))
            {
                cmdInsertDetachedPackageDuration.Parameters["@ID"].Value = detachedPackage.DetachedPackageGuid;
                cmdInsertDetachedPackageDuration.Parameters["@PackageName"].Value = detachedPackage.PackageName;
                cmdInsertDetachedPackageDuration.Parameters["@PackageVersion"].Value = detachedPackage.PackageVersion;    
                cmdInsertDetachedPackageDuration.Parameters["@ClientName"].Value = detachedPackage.ClientName;
                cmdInsertDetachedPackageDuration.Parameters["@IsUser"].Value = detachedPackage.IsUser;
                // A missing expiration is written back as a database NULL, as it was read.
                cmdInsertDetachedPackageDuration.Parameters["@ExpirationDate"].Value = detachedPackage.ExpirationDate.HasValue
                    ? detachedPackage.ExpirationDate.Value.Ticks : (object)DBNull.Value;
                cmdInsertDetachedPackageDuration.Parameters["@IsHomeLicense"].Value = detachedPackage.IsHomeLicense;
                cmdInsertDetachedPackageDuration.Parameters["@HostIdLockedTo"].Value = detachedPackage.HostIdLockedTo;
                cmdInsertDetachedPackageDuration.Parameters["@StartTime"].Value = detachedPackage.StartTime.Ticks;
                cmdInsertDetachedPackageDuration.Parameters["@StartSource"].Value = detachedPackage.StartSource;
                // EndTime is the earlier of the expiration and timeUtc. Example: an expiration at
                // tick 100 with timeUtc 150 gives 100, so a package that expired earlier is closed
                // at its expiry. An expiration at 200 gives 150, and no expiration gives 150.
                cmdInsertDetachedPackageDuration.Parameters["@EndTime"].Value = detachedPackage.ExpirationDate.HasValue
                    && detachedPackage.ExpirationDate.Value.Ticks < timeUtc.Ticks
                        ? detachedPackage.ExpirationDate.Value.Ticks : timeUtc.Ticks;
                cmdInsertDetachedPackageDuration.Parameters["@EndSource"].Value = source;
                cmdDeleteDetachedPackageCurrent.Parameters["@ID"].Value = detachedPackage.DetachedPackageGuid;

                // The check-in uses timeUtc and the result SuccessDisconnect, not the capped
                // EndTime computed above.
                cmdInsertCheckoutDuration.Parameters["@CheckoutResult"].Value = SQLiteUtils.CheckoutResult.SuccessDisconnect;
                cmdInsertCheckoutDuration.Parameters["@CheckinTime"].Value = timeUtc.Ticks;
                cmdInsertCheckoutDuration.Parameters["@CheckinSource"].Value = SQLiteUtils.CheckinSource.Normal;
                cmdInsertCheckoutDuration.Parameters["@PackageName"].Value = detachedPackage.PackageName;
                // The client name goes into Username for user-based entries and into ComputerName
                // otherwise, with the other field empty. The insert and the delete use the same
                // pair, so both address the same checkout.
                cmdInsertCheckoutDuration.Parameters["@Username"].Value = detachedPackage.IsUser ? detachedPackage.ClientName : string.Empty;
                cmdInsertCheckoutDuration.Parameters["@ComputerName"].Value = detachedPackage.IsUser ? string.Empty : detachedPackage.ClientName;
                cmdDeleteCheckoutCurrentViaDisconnection.Parameters["@PackageName"].Value = detachedPackage.PackageName;
                cmdDeleteCheckoutCurrentViaDisconnection.Parameters["@Username"].Value = detachedPackage.IsUser ? detachedPackage.ClientName : string.Empty;
                cmdDeleteCheckoutCurrentViaDisconnection.Parameters["@ComputerName"].Value = detachedPackage.IsUser ? string.Empty : detachedPackage.ClientName;

                cmdInsertDetachedPackageDuration.ExecuteNonQuery();
                cmdDeleteDetachedPackageCurrent.ExecuteNonQuery();
                // Home-license detachments have no disconnected checkout to move; ClientDetached
                // creates one only when isHomeLicense is false.
                if (!detachedPackage.IsHomeLicense)
                {
                    cmdInsertCheckoutDuration.ExecuteNonQuery();
                    cmdDeleteCheckoutCurrentViaDisconnection.ExecuteNonQuery();
                }
            }
        }
    }
}
